/*
 * Turns siege repair and protocol healing into absolute health that accumulates and is paid out in
 * lumps at most once per 0.25 s of accumulated time. Leaving siege, or a step with no healing,
 * flushes whatever is pending at once and resets the timer.
 */
using System;
namespace IvoryBastion {
// Converts siege regeneration (fraction of full health per second) and protocol
// healing into absolute health. Remainders persist between frames and are paid
// out once per Interval.
internal sealed class BastionRepair {
    internal const float Interval = 0.25f;
    private double pending, elapsed;
    internal float Tick(float dt, bool siege, float maxHealth, float sinceDamage,
        bool repairDuringCombat, float protocolSeconds, float protocolFraction) {
        if (!siege) return Flush();
        if (float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0f) return 0f;
        float regenTime = repairDuringCombat ? dt
            : Math.Min(dt, Math.Max(0f, sinceDamage - BastionBalance.Get(BastionSetting.SiegeRepairDelay)));
        float protocolTime = Math.Min(dt, Math.Max(0f, protocolSeconds));
        float fraction = regenTime * BastionBalance.Fraction(BastionSetting.SiegeRepair)
            + protocolTime * protocolFraction / BastionBalance.Get(BastionSetting.AegisDuration);
        if (maxHealth > 0 && !float.IsNaN(maxHealth) && !float.IsInfinity(maxHealth))
            pending += maxHealth * fraction;
        elapsed += dt;
        if (fraction <= 0f) return Flush();
        // The 1e-6 slack stops rounding in summed dt from delaying a payout. After paying, elapsed
        // keeps only the remainder past whole intervals, so 0.3 becomes 0.05.
        if (elapsed + 1.0e-6 >= Interval) {
            elapsed = Math.Max(0.0, elapsed - Math.Floor((elapsed + 1.0e-6) / Interval)*Interval);
            float amount = (float)pending; pending = 0.0; return amount;
        }
        return 0f;
    }
    internal float Flush() { float amount = (float)pending; pending = elapsed = 0.0; return amount; }
}
}
