/*
 * Tracks one player's combat resources: missile ammo and a barrage reserve, fabrication currency,
 * upgrade ranks and choices, and charge-based ability cooldowns. Tick advances all of it each
 * frame: ammo refills faster while DefenseTime remains in siege, fabrication accrues only in
 * siege, and timers count down, with Recharge restoring one charge per interval. Buy spends
 * fabrication to raise Ranks, and most derived properties read Ranks and Choices to pick which
 * balance setting applies. Spend, Restock and Advance consume, refund or fast-forward single
 * abilities. Ammo is capped at Capacity minus Reserved, so missiles moved into a barrage by
 * ReserveBarrage still count against capacity.
 */
namespace IvoryBastion;

internal sealed class BastionBank
{
    /// <summary>
    /// Starting ammo is clamped to missile capacity, so a larger starting setting never overfills
    /// the magazine.
    /// </summary>
    internal float Ammo = System.Math.Min(BastionBalance.Int(BastionSetting.MissileCapacity), BastionBalance.Int(BastionSetting.MissileStartingAmmo));
    /// <summary>
    /// Construction starts at the first-drone delay, and Tick counts it down only while in siege.
    /// </summary>
    internal float Fabrication,
        Construction = BastionBalance.Get(BastionSetting.FirstDroneDelay), Laser, Protocol, Redline, Saturation, Toggle;
    internal float DefenseTime, RedlineTime;
    internal readonly BastionThrusterReserve Thruster = new();
    internal int ProtocolCapacity = 1, SpecialCapacity = 1;
    internal int ProtocolCharges = 1, RedlineCharges = 1, SaturationCharges = 1;
    /// <summary>
    /// Ranks and Choices are indexed by upgrade branch 0–3. A Choices entry is only written by Buy
    /// when that branch reaches rank 3. Loadout holds one unit kind per slot.
    /// </summary>
    internal readonly int[] Ranks = new int[4], Choices = new int[4], Loadout = new int[3];
    /// <summary>
    /// The two sequence counters pick which missiles are heavy, one for normal fire and one per
    /// barrage. Reserved counts whole missiles set aside for a barrage.
    /// </summary>
    internal int MissileSequence, BarrageSequence, Reserved;
    internal static int IdleFabricationPerMinute => BastionBalance.Int(BastionSetting.IdleFabrication);
    internal static int CombatFabricationPerMinute => BastionBalance.Int(BastionSetting.CombatFabrication);
    /// <summary>
    /// Converts the per-minute setting to per second, for example 120 per minute gives 2 per
    /// second.
    /// </summary>
    internal static float IdleFabrication => IdleFabricationPerMinute / 60f;
    internal static float CombatFabrication => CombatFabricationPerMinute / 60f;
    internal static float NeedleDamage => BastionBalance.Fraction(BastionSetting.NeedleDamage);
    internal static float NeedleAmmoPerHit => BastionBalance.Get(BastionSetting.NeedleAmmo);
    internal static float NeedleFireRate => BastionBalance.Get(BastionSetting.NeedleRate);
    internal static float MissileFireRate => BastionBalance.Get(BastionSetting.MissileRate);
    internal static float PrimaryFireInterval(BastionAction action, float attackSpeed)
    {
        float rate = action == BastionAction.Missile ? MissileFireRate : NeedleFireRate;
        // Attack speed is floored at 0.2. For example, rate 2 with attack speed 0.1 gives 1 / (2 ×
        // 0.2) = 2.5 seconds instead of 5.
        return 1f / (rate * System.Math.Max(.2f, attackSpeed));
    }
    internal static float KillFabrication(bool boss, bool elite) =>
        boss ? BastionBalance.Get(BastionSetting.BossReward) : elite ? BastionBalance.Get(BastionSetting.EliteReward) : BastionBalance.Get(BastionSetting.KillReward);
    internal void AwardKillFabrication(bool siege, bool timerRunning, bool boss, bool elite)
    {
        // Kill rewards are only paid while sieged with the timer running, and the total is capped
        // at 99999.
        if (!siege || !timerRunning) return;
        Fabrication = System.Math.Min(99999f, Fabrication + KillFabrication(boss, elite));
    }
    internal static float MissileRadius(bool heavy) => BastionBalance.Get(heavy ? BastionSetting.HeavyRadius : BastionSetting.MissileRadius);
    internal static float LaserBlastRadius => BastionBalance.Get(BastionSetting.LaserRadius);
    internal static float MissileDamage(bool heavy, bool ultimate) =>
        BastionBalance.Fraction(heavy ? BastionSetting.HeavyDamage : BastionSetting.MissileDamage) * (ultimate ? 1.25f : 1f);
    /// <summary>
    /// From branch 0 rank 1 onward, the larger of base and upgraded capacity is used, so the
    /// upgrade never lowers capacity.
    /// </summary>
    internal int Capacity => Ranks[0] >= 1
        ? System.Math.Max(BastionBalance.Int(BastionSetting.MissileCapacity), BastionBalance.Int(BastionSetting.UpgradedCapacity))
        : BastionBalance.Int(BastionSetting.MissileCapacity);
    /// <summary>
    /// Each tier takes the maximum of itself and the lower tiers, so buying further ranks never
    /// reduces slots.
    /// </summary>
    internal int Slots => Ranks[2] >= 3
        ? System.Math.Max(System.Math.Max(BastionBalance.Int(BastionSetting.BaseSlots), BastionBalance.Int(BastionSetting.SecondSlots)), BastionBalance.Int(BastionSetting.ThirdSlots))
        : Ranks[2] >= 1
            ? System.Math.Max(BastionBalance.Int(BastionSetting.BaseSlots), BastionBalance.Int(BastionSetting.SecondSlots))
            : BastionBalance.Int(BastionSetting.BaseSlots);
    /// <summary>
    /// Choice 1 on branch 0 at rank 3 swaps in the upgraded laser cooldown, and the next property
    /// does the same for laser damage.
    /// </summary>
    internal float LaserInterval => BastionBalance.Get(Ranks[0] == 3 && Choices[0] == 1 ? BastionSetting.UpgradedLaserCooldown : BastionSetting.LaserCooldown);
    internal float LaserDamage => BastionBalance.Fraction(Ranks[0] == 3 && Choices[0] == 1 ? BastionSetting.UpgradedLaserDamage : BastionSetting.LaserDamage);
    internal int ThrusterBaseCapacity => Ranks[3] >= 2
        ? System.Math.Max(BastionBalance.Int(BastionSetting.BoostFuel), BastionBalance.Int(BastionSetting.UpgradedFuel))
        : BastionBalance.Int(BastionSetting.BoostFuel);
    internal float FlightMultiplier => Ranks[3] < 1 ? 1 : 1 + BastionBalance.Fraction(BastionSetting.UpgradeFlight);
    /// <summary>
    /// Choice 0 on branch 0 at rank 3 makes heavies more frequent. SpendMissile tests the sequence
    /// modulo this value, so with 5 the 5th, 10th and later multiples are heavy.
    /// </summary>
    internal int HeavyEvery(bool barrage) => Ranks[0] == 3 && Choices[0] == 0
        ? barrage ? 4 : BastionBalance.Int(BastionSetting.UpgradedHeavyEvery)
        : barrage ? 5 : BastionBalance.Int(BastionSetting.HeavyEvery);
    /// <summary>
    /// Per-second reload rate, multiplied by the aegis factor while sieged with DefenseTime left.
    /// Tick computes the same rate but applies the aegis factor only to the defended part of dt.
    /// </summary>
    internal float AmmoRate(bool siege) => (siege
        ? BastionBalance.Get(Ranks[0] >= 2 ? BastionSetting.UpgradedReload : BastionSetting.SiegeReload)
        : BastionBalance.Get(BastionSetting.MobileReload)) *
        (siege && DefenseTime > 0 ? BastionBalance.Get(BastionSetting.AegisReload) : 1);
    internal float ShieldCapacityMultiplier => Ranks[1] >= 2
        ? 1 + BastionBalance.Fraction(BastionSetting.ShieldUpgradeTwo)
        : Ranks[1] >= 1 ? 1 + BastionBalance.Fraction(BastionSetting.ShieldUpgradeOne) : 1;
    internal bool HardenedShield => Ranks[1] == 3 && Choices[1] == 0;
    internal bool RenewalShield => Ranks[1] == 3 && Choices[1] == 1;
    /// <summary>
    /// The total reduction is capped at 0.95, so a shielded hit always deals at least 5% damage.
    /// </summary>
    internal float ShieldReduction(bool siege) => System.Math.Min(.95f,
        (siege ? BastionDefenseRules.SiegeShieldReduction : BastionDefenseRules.MobileShieldReduction) +
        (HardenedShield ? BastionBalance.Fraction(BastionSetting.HardeningBonus) : 0));
    internal float AegisReduction => BastionBalance.Fraction(HardenedShield ? BastionSetting.HardeningDR : BastionSetting.AegisDR);
    internal float BarrierFraction => BastionBalance.Fraction(Ranks[1] >= 1 ? BastionSetting.UpgradedBarrier : BastionSetting.AegisBarrier);
    internal float DefenseHealFraction => BastionBalance.Fraction(RenewalShield ? BastionSetting.RenewalHealing : Ranks[1] >= 2 ? BastionSetting.UpgradedHealing : BastionSetting.AegisHealing);
    /// <summary>
    /// The rank argument is the current rank, and the result is the cost of the next one. Rank 3 or
    /// higher yields int.MaxValue, which no fabrication total can meet.
    /// </summary>
    internal static int Cost(int rank) => rank == 0
        ? BastionBalance.Int(BastionSetting.CostOne) : rank == 1
            ? BastionBalance.Int(BastionSetting.CostTwo)
            : rank == 2 ? BastionBalance.Int(BastionSetting.CostThree) : int.MaxValue;
    internal float LoadNeedleHit(bool damagedEnemy)
    {
        if (!damagedEnemy) return 0;
        float before = Ammo;
        // A damaging hit refills ammo up to Capacity minus Reserved, and the method returns the
        // gain actually made, never negative. Example: capacity 10, reserved 3, ammo 6.5 and 1 per
        // hit give ammo 7 and a return of 0.5.
        Ammo = System.Math.Min(Capacity - Reserved, Ammo + NeedleAmmoPerHit);
        return System.Math.Max(0, Ammo - before);
    }
    internal bool Buy(int branch, int choice, bool siege)
    {
        // Purchases require siege, a branch of 0–3, a choice of 0 or 1, and a rank below 3.
        if (!siege || branch < 0 || branch >= 4 || choice is < 0 or > 1 || Ranks[branch] >= 3) return false;
        int cost = Cost(Ranks[branch]);
        if (Fabrication < cost) return false;
        Fabrication -= cost; Ranks[branch]++;
        // Only the third purchase records the choice; earlier calls ignore it.
        if (Ranks[branch] == 3) Choices[branch] = choice;
        return true;
    }
    internal bool SetUnit(int slot, int kind, bool siege)
    {
        // The slot must be below the current Slots count, and any kind above 0 needs branch 2 at
        // rank 2 or more.
        if (!siege || slot < 0 || slot >= Slots || kind is < 0 or > 3 || kind > 0 && Ranks[2] < 2) return false;
        Loadout[slot] = kind;
        return true;
    }
    internal void Tick(float dt, bool siege, bool combat, float protocolInterval = 18f,
                       float redlineInterval = 40f, float saturationInterval = 60f,
                       float productionSeconds = 0)
    {
        // A zero, negative or non-finite dt makes the whole tick a no-op.
        if (dt <= 0 || float.IsNaN(dt) || float.IsInfinity(dt)) return;
        // This is the part of dt still covered by DefenseTime. It must be taken before DefenseTime
        // is decremented further down.
        float defended = System.Math.Min(dt, System.Math.Max(0, DefenseTime));
        float reload = siege ? BastionBalance.Get(Ranks[0] >= 2 ? BastionSetting.UpgradedReload : BastionSetting.SiegeReload) :
            BastionBalance.Get(BastionSetting.MobileReload);
        // Defended seconds count at the aegis multiplier. Example: reload 1, dt 0.5, defended 0.2,
        // aegis 2 give 1 × (0.5 + 1 × 0.2) = 0.7 ammo.
        Ammo = System.Math.Min(Capacity - Reserved, Ammo + reload * (dt +
            (siege ? (BastionBalance.Get(BastionSetting.AegisReload) - 1f) * defended : 0)));
        // Fabrication uses productionSeconds rather than dt, so the default of 0 grants nothing.
        // The combat or idle rate is chosen by the combat flag.
        if (siege && productionSeconds > 0 && !float.IsNaN(productionSeconds) && !float.IsInfinity(productionSeconds))
            Fabrication = System.Math.Min(99999f,
                Fabrication + productionSeconds * (combat ? CombatFabrication : IdleFabrication));
        Laser = System.Math.Max(0, Laser - dt);
        Toggle = System.Math.Max(0, Toggle - dt);
        DefenseTime = System.Math.Max(0, DefenseTime - dt);
        RedlineTime = System.Math.Max(0, RedlineTime - dt);
        // Protocol has its own capacity, while Redline and Saturation share SpecialCapacity.
        Recharge(ref ProtocolCharges, ProtocolCapacity, ref Protocol, dt, protocolInterval);
        Recharge(ref RedlineCharges, SpecialCapacity, ref Redline, dt, redlineInterval);
        Recharge(ref SaturationCharges, SpecialCapacity, ref Saturation, dt, saturationInterval);
        if (siege) Construction = System.Math.Max(0, Construction - dt);
    }
    static void Recharge(ref int stock, int capacity, ref float remaining, float elapsed, float interval)
    {
        // At or above capacity, the stock is clamped and the timer cleared, so nothing accrues
        // while full.
        if (stock >= capacity) { stock = capacity; remaining = 0; return; }
        remaining -= elapsed;
        // One large elapsed value can grant several charges, and the 0.05 floor keeps the loop
        // finite. Example: capacity 3, stock 0, remaining 1, elapsed 20, interval 8 steps
        // remaining through −19, −11 and −3 to stock 3, then clears the timer.
        while (remaining <= 0 && stock < capacity)
        {
            if (++stock < capacity) remaining += System.Math.Max(.05f, interval);
        }
        if (stock == capacity) remaining = 0;
    }
    /// <summary>
    /// Reports the charges for the three charge abilities and the whole units of thruster fuel.
    /// Laser and Transform report 1 when ready and 0 otherwise, and any other action reports 1.
    /// </summary>
    internal int Stock(BastionAction a) => a switch
    {
        BastionAction.Saturation => SaturationCharges,
        BastionAction.Redline => RedlineCharges,
        BastionAction.Protocol => ProtocolCharges,
        BastionAction.Boost => (int)System.Math.Floor(Thruster.Fuel),
        _ => a is BastionAction.Transform ? Toggle <= 0 ? 1 : 0 :
             a is BastionAction.Laser ? Laser <= 0 ? 1 : 0 : 1 };
    // apply approved capacity bonuses without discarding ready charges or in-
    // flight recharge progress; existing reserves are never granted as credit
    internal void Capacities(int secondaryBonus, int specialBonus, float protocol, float redline, float saturation)
    {
        // Negative bonuses count as zero, and the secondary bonus also enlarges thruster capacity.
        int pc = 1 + System.Math.Max(0, secondaryBonus);
        int sc = 1 + System.Math.Max(0, specialBonus);
        Thruster.Resize(ThrusterBaseCapacity + System.Math.Max(0, secondaryBonus));
        // Recharge leaves the timer at 0 when a stock is full, so growing capacity from full
        // starts the timer at the supplied interval. A partly charged stock keeps its progress,
        // and shrinking capacity clamps charges below.
        if (pc > ProtocolCapacity && ProtocolCharges == ProtocolCapacity) Protocol = protocol;
        if (sc > SpecialCapacity)
        {
            if (RedlineCharges == SpecialCapacity) Redline = redline;
            if (SaturationCharges == SpecialCapacity) Saturation = saturation;
        }
        ProtocolCapacity = pc; SpecialCapacity = sc;
        ProtocolCharges = System.Math.Min(ProtocolCharges, pc);
        RedlineCharges = System.Math.Min(RedlineCharges, sc);
        SaturationCharges = System.Math.Min(SaturationCharges, sc);
    }
    /// <summary>
    /// Only the three charge-based actions can be spent; every other action returns false.
    /// </summary>
    internal bool Spend(BastionAction a, float interval) => a switch
    {
        BastionAction.Protocol => SpendStock(ref ProtocolCharges, ProtocolCapacity, ref Protocol, interval),
        BastionAction.Redline => SpendStock(ref RedlineCharges, SpecialCapacity, ref Redline, interval),
        BastionAction.Saturation => SpendStock(ref SaturationCharges, SpecialCapacity, ref Saturation, interval),
        _ => false
    };
    static bool SpendStock(ref int stock, int capacity, ref float timer, float interval)
    {
        if (stock <= 0) return false;
        // The timer starts only when spending from full; otherwise the recharge already in
        // progress continues.
        if (stock == capacity) timer = interval;
        stock--; return true;
    }
    internal void Restock(BastionAction a, bool all = false)
    {
        switch (a)
        {
            // Boost restores one unit of fuel, or full capacity when all is set.
            case BastionAction.Boost: Thruster.Restore(all ? Thruster.Capacity : 1); break;
            case BastionAction.Protocol: ProtocolCharges = all ? ProtocolCapacity : System.Math.Min(ProtocolCapacity, ProtocolCharges + 1);
                if (ProtocolCharges == ProtocolCapacity) Protocol = 0; break;
            case BastionAction.Redline: RedlineCharges = all ? SpecialCapacity : System.Math.Min(SpecialCapacity, RedlineCharges + 1);
                if (RedlineCharges == SpecialCapacity) Redline = 0; break;
            case BastionAction.Saturation: SaturationCharges = all ? SpecialCapacity : System.Math.Min(SpecialCapacity, SaturationCharges + 1);
                if (SaturationCharges == SpecialCapacity) Saturation = 0; break;
            case BastionAction.Laser: Laser = 0; break;
            case BastionAction.Transform: Toggle = 0; break;
        }
    }
    internal void Advance(BastionAction a, float elapsed, float interval)
    {
        // Advances a single action by elapsed time. Boost restores elapsed / interval of full
        // capacity, for example elapsed 1, capacity 4, interval 2 gives 2 fuel.
        if (float.IsNaN(elapsed) || float.IsInfinity(elapsed) || elapsed <= 0) return;
        switch (a)
        {
            case BastionAction.Boost: Thruster.Restore(elapsed * Thruster.Capacity / System.Math.Max(.05f, interval)); break;
            case BastionAction.Protocol: Recharge(ref ProtocolCharges, ProtocolCapacity, ref Protocol, elapsed, interval); break;
            case BastionAction.Redline: Recharge(ref RedlineCharges, SpecialCapacity, ref Redline, elapsed, interval); break;
            case BastionAction.Saturation: Recharge(ref SaturationCharges, SpecialCapacity, ref Saturation, elapsed, interval); break;
            case BastionAction.Laser: Laser = System.Math.Max(0, Laser - elapsed); break;
            case BastionAction.Transform: Toggle = System.Math.Max(0, Toggle - elapsed); break;
        }
    }
    /// <summary>
    /// Scales and reduces the interval, floors it at 0.5 and never lets it exceed the original,
    /// then adds the penalty, which may push it past. Example: interval 10, scale 0.8, flat 3 gives
    /// 5, and scale 0.1 gives 0.5.
    /// </summary>
    internal static float RechargeSeconds(float interval, float scale, float flat, float penalty = 0) =>
        System.Math.Min(interval, System.Math.Max(.5f, interval * scale - flat)) + penalty;
    // barrage is limited by reserved munitions, not current ammo
    internal bool SpendMissile(bool barrage, out bool heavy)
    {
        // Heavy stays false whenever nothing is fired.
        heavy = false;
        if (barrage)
        {
            if (Reserved <= 0) return false;
            Reserved--;
            // BarrageSequence is reset by ReserveBarrage, so heavy spacing restarts with each
            // barrage.
            heavy = ++BarrageSequence % HeavyEvery(true) == 0;
        }
        else
        {
            if (Ammo < 1) return false;
            Ammo--;
            heavy = ++MissileSequence % HeavyEvery(false) == 0;
        }
        return true;
    }
    internal int ReserveBarrage()
    {
        // the fractional remainder stays in ammo and keeps accruing
        int whole = (int)System.Math.Floor(Ammo);
        // Example: ammo 3.7 moves 3 into Reserved and leaves 0.7.
        Ammo -= whole; Reserved += whole; BarrageSequence = 0; return whole;
    }
    /// <summary>
    /// The refund is capped at Capacity, with Reserved cleared so the full magazine is available
    /// again.
    /// </summary>
    internal void RefundBarrage() { Ammo = System.Math.Min(Capacity, Ammo + Reserved); Reserved = 0; }
    /// <summary>
    /// The two reductions multiply. For example, a shield reduction of 0.3 and an aegis reduction
    /// of 0.5 give 0.7 × 0.5 = 0.35.
    /// </summary>
    internal float DamageMultiplier(bool siege, float abilityShield = 0) =>
        (BastionDefenseRules.ShieldActive(abilityShield) ? 1 - ShieldReduction(siege) : 1) *
        (siege && DefenseTime > 0 ? 1 - AegisReduction : 1);
    /// <summary>
    /// Armor 50 gives 100/150 ≈ 0.667 of the damage. Armor −50 gives 2 − 100/150 ≈ 1.333, so
    /// negative armor amplifies damage.
    /// </summary>
    internal static float PredictedDamage(float damage, float armor) =>
        damage * (armor >= 0 ? 100f / (100 + armor) : 2 - 100f / (100 - armor));
}
