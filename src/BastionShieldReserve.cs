/*
 * Tracks a pool's capacity and charge, and treats non-finite or negative capacities and amounts as
 * 0. A recharging flag lets Recharge report only the start of a refill.
 */
using System;

namespace IvoryBastion
{
    internal sealed class BastionShieldReserve
    {
        internal float Capacity { get; private set; }
        internal float Charge { get; private set; }
        private bool recharging;

        internal void Resize(float capacity)
        {
            capacity = Positive(capacity);
            // Growth adds its increase to the charge, while shrinking only clamps: capacity 100
            // with charge 40 becomes charge 90 when resized to 150 and charge 30 when resized to
            // 30.
            Charge = Math.Min(capacity, Charge + Math.Max(0f, capacity - Capacity));
            Capacity = capacity;
            if (Charge >= Capacity) recharging = false;
        }

        internal float Restore(float amount)
        {
            float replenished = Math.Min(Math.Max(0f, Capacity - Charge), Positive(amount));
            Charge += replenished;
            if (Charge >= Capacity) recharging = false;
            return replenished;
        }

        /// <summary>
        /// Returns true only when this call starts a refill, meaning something was restored and no
        /// refill was already under way. Absorb clears the flag, so the next refill is reported
        /// again.
        /// </summary>
        internal bool Recharge(float amount)
        {
            bool wasRecharging = recharging;
            if (Restore(amount) <= 0f) return false;
            recharging = Charge < Capacity;
            return !wasRecharging;
        }

        internal float Absorb(float damage, float reduction)
        {
            if (float.IsNaN(damage) || float.IsInfinity(damage) || damage <= 0f || Charge <= 0f) return damage;
            recharging = false;
            reduction = float.IsNaN(reduction) || float.IsInfinity(reduction)
                ? 0f : Math.Max(0f, Math.Min(0.95f, reduction));
            // Each absorbed point costs 1 - reduction of charge: charge 30 with reduction 0.5
            // against damage 100 absorbs 60 and returns 40.
            double cost = 1.0 - reduction;
            double absorbed = Math.Min(damage, Charge / cost);
            Charge = (float)Math.Max(0.0, Charge - absorbed * cost);
            return (float)Math.Max(0.0, damage - absorbed);
        }

        internal void Receive(float capacity, float charge)
        {
            Capacity = Positive(capacity);
            Charge = Math.Min(Capacity, Positive(charge));
            recharging = false;
        }

        private static float Positive(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(0f, value);
        }
    }
}
