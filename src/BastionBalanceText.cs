/*
 * Builds the player-facing text from the live balance values: upgrade card captions, the
 * rank-three choice labels and the skill description tokens. Card text is built once on load and
 * rebuilt by Refresh. Refresh also registers every description token again through LanguageAPI, so
 * text follows whatever values are live at that moment. Numbers use the "0.#" format, with "0.##"
 * where finer values are expected.
 */
using System;
using R2API;

namespace IvoryBastion;

internal static class BastionBalanceText
{
    /// <summary>
    /// Indexed by branch row and rank column. The value is replaced whole on Refresh, so a card
    /// read earlier keeps its old text.
    /// </summary>
    internal static string[,] UpgradeCards { get; private set; } = Cards();
    /// <summary>
    /// Branch 0 gives the ordnance choices; any other branch gives the Aegis choices. Choice 0
    /// picks the first option and any other number picks the second. Values are read at call time,
    /// so the text reflects the current table without a Refresh.
    /// </summary>
    internal static string UpgradeChoice(int branch, int choice) => branch==0
        ? choice==0 ? $"III  WARHEAD SYSTEM\nHeavy missile every {BastionBalance.Int(BastionSetting.UpgradedHeavyEvery)} shots"
          : $"III  ION LANCE\n{BastionBalance.Get(BastionSetting.UpgradedLaserDamage):0.#}% damage / {BastionBalance.Get(BastionSetting.UpgradedLaserCooldown):0.#}s recharge"
        : choice==0 ? $"III  HARDENING\nShield DR +{BastionBalance.Get(BastionSetting.HardeningBonus):0.#} points; Aegis {BastionBalance.Get(BastionSetting.HardeningDR):0.#}%"
          : $"III  RENEWAL\nRefill {BastionBalance.Get(BastionSetting.RenewalRestore):0.#}% shield; healing {BastionBalance.Get(BastionSetting.RenewalHealing):0.#}%";

    /// <summary>
    /// Four branches by three ranks. The Math.Max calls show the upgraded capacity, slot counts and
    /// fuel as never below the earlier value. For example, a base capacity of 40 with an upgraded
    /// capacity of 30 displays 40 -&gt; 40.
    /// </summary>
    private static string[,] Cards() => new[,]
    {
        { $"I  MAGAZINE\n{BastionBalance.Int(BastionSetting.MissileCapacity)} -> {Math.Max(BastionBalance.Int(BastionSetting.MissileCapacity),BastionBalance.Int(BastionSetting.UpgradedCapacity))} missiles",
          $"II  ASSEMBLY\nReload {BastionBalance.Get(BastionSetting.SiegeReload):0.#} -> {BastionBalance.Get(BastionSetting.UpgradedReload):0.#}/s",
          $"III  SPECIALIZATION\nHeavy every {BastionBalance.Int(BastionSetting.UpgradedHeavyEvery)} shots, or laser {BastionBalance.Get(BastionSetting.UpgradedLaserDamage):0.#}% / {BastionBalance.Get(BastionSetting.UpgradedLaserCooldown):0.#}s" },
        { $"I  CAPACITORS\nShield +{BastionBalance.Get(BastionSetting.ShieldUpgradeOne):0.#}%; barrier {BastionBalance.Get(BastionSetting.UpgradedBarrier):0.#}%",
          $"II  RECOVERY\nShield +{BastionBalance.Get(BastionSetting.ShieldUpgradeTwo):0.#}% total; healing {BastionBalance.Get(BastionSetting.UpgradedHealing):0.#}%",
          "III  SPECIALIZATION\nStronger reduction, or shield refill" },
        { $"I  SECOND HANGAR\n{Math.Max(BastionBalance.Int(BastionSetting.BaseSlots),BastionBalance.Int(BastionSetting.SecondSlots))} autonomous unit slots",
          "II  BLUEPRINTS\nGunner, Interceptor and Repair",
          $"III  THIRD HANGAR\n{Math.Max(Math.Max(BastionBalance.Int(BastionSetting.BaseSlots),BastionBalance.Int(BastionSetting.SecondSlots)),BastionBalance.Int(BastionSetting.ThirdSlots))} configurable unit slots" },
        { $"I  AIRFRAME\nFlight speed +{BastionBalance.Get(BastionSetting.UpgradeFlight):0.#}%",
          $"II  THRUSTER TANK\n{BastionBalance.Int(BastionSetting.BoostFuel)} -> {Math.Max(BastionBalance.Int(BastionSetting.BoostFuel),BastionBalance.Int(BastionSetting.UpgradedFuel))} seconds of reserve",
          $"III  BLUE SHIFT\n{BastionBalance.Get(BastionSetting.UpgradedShiftDuration):0.#}s duration; Needlefire ricochets" }
    };

    /// <summary>
    /// Must run after the live table changes; Applied and End call it, so clients see the host's
    /// numbers once a profile is applied.
    /// </summary>
    internal static void Refresh()
    {
        UpgradeCards=Cards();
        LanguageAPI.Add("BASTION_PASSIVE_DESCRIPTION", $"Fly freely in mobile form. Innate shield: <style=cIsHealing>{BastionBalance.Get(BastionSetting.MobileShield):0.#}% max health mobile / {BastionBalance.Get(BastionSetting.SiegeShield):0.#}% siege</style>, reducing damage by {BastionBalance.Get(BastionSetting.MobileShieldDR):0.#}% / {BastionBalance.Get(BastionSetting.SiegeShieldDR):0.#}% while it remains. Recharges after {BastionBalance.Get(BastionSetting.MobileShieldDelay):0.#}s / {BastionBalance.Get(BastionSetting.SiegeShieldDelay):0.#}s without damage reaching shield or health. Earn Fabrication while deployed; press the Engineering key to buy run upgrades.");
        LanguageAPI.Add("BASTION_NEEDLE_DESCRIPTION", $"Agile. Fire {BastionBalance.Get(BastionSetting.NeedleRate):0.#} shots/s for <style=cIsDamage>{BastionBalance.Get(BastionSetting.NeedleDamage):0.#}% damage</style> each. Each damaging hit loads <style=cIsUtility>{BastionBalance.Get(BastionSetting.NeedleAmmo):0.##} missiles</style>. {BastionBalance.Get(BastionSetting.NeedleRange):0.#}m range.");
        LanguageAPI.Add("BASTION_BOOST_DESCRIPTION", $"Hold secondary for <style=cIsUtility>+{BastionBalance.Get(BastionSetting.BoostSpeed):0.#}% movement speed</style> while steering and firing. {BastionBalance.Int(BastionSetting.BoostFuel)}s base reserve; refills in {BastionBalance.Get(BastionSetting.BoostRefill):0.##}s after {BastionBalance.Get(BastionSetting.BoostRecovery):0.##}s without boosting. Release after exhausting the tank.");
        LanguageAPI.Add("BASTION_DEPLOY_DESCRIPTION", $"Unfold into an immobile fortress <style=cIsUtility>within {BastionBalance.Get(BastionSetting.DeployHeight):0.#}m of solid ground</style>. {BastionBalance.Get(BastionSetting.DeployDuration):0.##}s deployment; {BastionBalance.Get(BastionSetting.SwitchCooldown):0.#}s shared mode-switch cooldown. Aim freely while producing Fabrication.");
        LanguageAPI.Add("BASTION_PACK_DESCRIPTION", $"Retract in {BastionBalance.Get(BastionSetting.PackDuration):0.##}s. Preserve health, missiles, units and upgrades. {(BastionBalance.Enabled(BastionSetting.PackRefillsShield)?"Instantly restore the mobile Seraph Shield. ":"")}{BastionBalance.Get(BastionSetting.SwitchCooldown):0.#}s mode-switch cooldown.");
        LanguageAPI.Add("BASTION_REDLINE_DESCRIPTION", $"For {BastionBalance.Get(BastionSetting.ShiftDuration):0.#}s gain <style=cIsDamage>{BastionBalance.Get(BastionSetting.ShiftAttackSpeed):0.#}% attack speed</style>, {BastionBalance.Get(BastionSetting.ShiftMoveSpeed):0.#}% flight speed and {BastionBalance.Get(BastionSetting.ShiftRefillMultiplier):0.#}x fuel recharge. Restore {BastionBalance.Get(BastionSetting.ShiftRestore):0.#}% of the tank. Mobile only; {BastionBalance.Get(BastionSetting.ShiftCooldown):0.#}s cooldown.");
        LanguageAPI.Add("BASTION_LANCE_DESCRIPTION", $"Tap primary: lock onto a visible enemy within <style=cIsUtility>{BastionBalance.Get(BastionSetting.LaserRange):0.#}m</style> and fire a piercing beam for <style=cIsDamage>{BastionBalance.Get(BastionSetting.LaserDamage):0.#}% damage</style>, with an {BastionBalance.Get(BastionSetting.LaserRadius):0.#}m impact blast. Each enemy is hit once. No target preserves the shot. {BastionBalance.Get(BastionSetting.LaserCooldown):0.#}s recharge. Hold primary to fire missiles.");
        // Combined reduction of two independent multipliers. At defaults, 1 - (1 - 0.5)(1 - 0.35)
        // = 0.675, shown as 67.5%.
        float surge=100*(1-(1-BastionBalance.Fraction(BastionSetting.SiegeShieldDR))*(1-BastionBalance.Fraction(BastionSetting.AegisDR)));
        // The Bulwark sentence appears only when the guardian lifetime is above zero, matching
        // that setting's rule that zero disables the summon.
        LanguageAPI.Add("BASTION_PROTOCOL_DESCRIPTION", $"Gain <style=cIsHealing>{BastionBalance.Get(BastionSetting.AegisBarrier):0.#}% max health as barrier</style>. For {BastionBalance.Get(BastionSetting.AegisDuration):0.#}s, heal {BastionBalance.Get(BastionSetting.AegisHealing):0.#}% max health, <style=cIsHealing>reduce damage by {BastionBalance.Get(BastionSetting.AegisDR):0.#}%</style> ({surge:0.#}% with the base siege shield) and multiply missile production by {BastionBalance.Get(BastionSetting.AegisReload):0.#}. {(BastionBalance.Get(BastionSetting.AegisGuardian)>0?$"Deploy a {BastionBalance.Get(BastionSetting.AegisGuardian):0.#}s Bulwark. ":"")}{BastionBalance.Get(BastionSetting.AegisCooldown):0.#}s cooldown.");
        LanguageAPI.Add("BASTION_SATURATION_DESCRIPTION", $"Launch <style=cIsDamage>{BastionBalance.Int(BastionSetting.SkyfallCount)} sky-diving warheads</style>, each dealing {BastionBalance.Get(BastionSetting.SkyfallDamage):0.#}% damage in a {BastionBalance.Get(BastionSetting.SkyfallRadius):0.#}m radius. Prioritize clusters of {BastionBalance.Int(BastionSetting.SkyfallCluster)}+, then bosses, elites and ordinary enemies within {BastionBalance.Get(BastionSetting.SkyfallRange):0.#}m. Uses its own ammunition. {BastionBalance.Get(BastionSetting.SkyfallCooldown):0.#}s cooldown.");
    }
}
