/*
 * Turns balance settings into shield, recharge and deployment rules; every property reads its
 * setting on each access, so nothing is cached.
 */
namespace IvoryBastion;

using System;

internal static class BastionDefenseRules
{
internal static float MobileShieldFraction => BastionBalance.Fraction(BastionSetting.MobileShield);
internal static float MobileShieldReduction => BastionBalance.Fraction(BastionSetting.MobileShieldDR);
internal static float SiegeShieldFraction => BastionBalance.Fraction(BastionSetting.SiegeShield);
internal static float SiegeShieldReduction => BastionBalance.Fraction(BastionSetting.SiegeShieldDR);
internal static float MobileRechargeDelay => BastionBalance.Get(BastionSetting.MobileShieldDelay);
internal static float SiegeRechargeDelay => BastionBalance.Get(BastionSetting.SiegeShieldDelay);
internal static float ModeSwitchCooldown => BastionBalance.Get(BastionSetting.SwitchCooldown);
internal static float DeploymentHeight => BastionBalance.Get(BastionSetting.DeployHeight);

/// <summary>
/// Non-finite health yields no shield and negative health is clamped to zero; for example, health
/// 200 with a 0.25 fraction gives 50 before the multiplier.
/// </summary>
internal static float ShieldCapacity(float health, bool siege, float multiplier = 1f)
    => float.IsNaN(health) || float.IsInfinity(health) ? 0f
        : Math.Max(0f, health) * (siege ? SiegeShieldFraction : MobileShieldFraction) * multiplier;

/// <summary>
/// Any non-finite or non-positive input returns a neutral 1, which avoids dividing by zero.
/// </summary>
internal static float HealthConversionRatio(float before, float after)
    => float.IsNaN(before) || float.IsInfinity(before) || float.IsNaN(after) || float.IsInfinity(after) || before <= 0f || after <= 0f
        ? 1f
        : before / after;

internal static bool ShieldActive(float shield) => shield > 0f;

/// <summary>
/// Recharge time granted this tick is zero until the delay has passed and then at most delta; for
/// example, delay 3, 3.1 s since hurt and delta 0.5 give 0.1.
/// </summary>
internal static float RechargeStep(float secondsSinceHurt, float delta, bool siege)
    => Math.Max(0f, Math.Min(delta, secondsSinceHurt - (siege ? SiegeRechargeDelay : MobileRechargeDelay)));

internal static bool CanDeploy(float distance, bool hit, float normalY)
    => hit && !float.IsNaN(distance) && !float.IsInfinity(distance)
       && distance >= -0.2f && distance <= DeploymentHeight && normalY > 0.15f;
}
