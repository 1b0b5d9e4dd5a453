namespace IvoryBastion
{
    /// <summary>Semantic input required by the network and the local state machine.</summary>
    public enum BastionAction : byte { Pistol, Laser, Missile, Boost, Protocol, Transform, Redline, Saturation }

    /// <summary>Authoritative request code traveling from input owner to server owner.</summary>
    internal enum BastionRequestKind : byte { Pistol, Laser, Missile, Aegis, Redline, Skyfall, Transform, Boost, Purchase, Loadout }

    /// <summary>Generated combat resource.</summary>
    internal enum BastionResourceKind { Fuel, Missiles, Heavy, Fabrication }

    /// <summary>Drone unit currently unlocked by the purchased protocol.</summary>
    public enum BastionUnitKind : byte { Guardian, Gunner, Interceptor, Repair }

    /// <summary>Hostile class recognized by the warhead's declared response multipliers.</summary>
    internal enum BastionWarheadTargetKind { Ordinary, Elite, Boss, Horde }

    /// <summary>Material color and brightness layer in a generated pyrotechnic flipbook.</summary>
    enum BastionExplosionLayer { Fireball, Smoke, Spark, Flash }

    /// <summary>Server transaction outcome that selects the single transform cue source.</summary>
    internal enum BastionTransformResult : byte { None, Applied, Cooldown, TooHigh, Blocked, Unavailable, Interrupted }

    /// <summary>Primitive editor control shape of a Bastion balance value.</summary>
    enum BastionBalanceKind { Float, Int, Bool }

    /// <summary>Stable identity of a rebalance control.</summary>
    enum BastionSetting {
        /// <summary>
        /// Members take implicit values counting up from zero in declaration order. Inserting or
        /// reordering an entry shifts the value of every later one. Add new controls at the end if
        /// these values are ever stored or compared as numbers.
        /// </summary>
        BaseHealth, HealthGrowth, BaseDamage, DamageGrowth, BaseRegen, RegenGrowth, BaseArmor, MoveSpeed, SprintSpeed,
        BaseAttackSpeed, BaseCrit, NeedleDamage, NeedleRate, NeedleRange, NeedleProc, NeedleAmmo, BoostSpeed, BoostFuel,
        BoostRefill, BoostRecovery, ShiftCooldown, ShiftDuration, ShiftAttackSpeed, ShiftMoveSpeed, ShiftRefillMultiplier, ShiftRestore,
        DeployDuration, PackDuration, SwitchCooldown, DeployHeight, PackRefillsShield, MobileShield, SiegeShield,
        MobileShieldDR, SiegeShieldDR, MobileShieldDelay, SiegeShieldDelay, MobileShieldRefill, SiegeShieldRefill,
        /// <summary>
        /// The missile and heavy settings appear as separate Damage, Radius and Proc entries, so
        /// each can be tuned on its own. A change to one never carries over to the other.
        /// </summary>
        SiegeRepair, SiegeRepairDelay, MissileDamage, MissileRadius, MissileProc, HeavyDamage, HeavyRadius, HeavyProc,
        HeavyEvery, MissileRate, MissileRange, MissileCapacity, MissileStartingAmmo, SiegeReload, MobileReload, MissileSpeed,
        HeavySpeed, MissileLifetime, LaserDamage, LaserCooldown, LaserRange, LaserRadius, LaserProc, AegisCooldown,
        AegisDuration, AegisBarrier, AegisDR, AegisHealing, AegisReload, AegisGuardian, SkyfallCooldown, SkyfallCount,
        SkyfallDamage, SkyfallRadius, SkyfallRange, SkyfallProc, SkyfallSpacing, SkyfallCluster, IdleFabrication,
        /// <summary>
        /// CostOne, CostTwo and CostThree are three independent controls. Nothing in the enum ties
        /// them together or orders their values, so any ordering between them must come from the
        /// code that reads them.
        /// </summary>
        CombatFabrication, KillReward, EliteReward, BossReward, RewardRange, AllyKillsReward, CostOne, CostTwo, CostThree,
        UpgradedCapacity, UpgradedReload, UpgradedHeavyEvery, UpgradedLaserDamage, UpgradedLaserCooldown, ShieldUpgradeOne,
        ShieldUpgradeTwo, UpgradedBarrier, UpgradedHealing, HardeningBonus, HardeningDR, RenewalRestore, RenewalHealing,
        UpgradeFlight, UpgradedFuel, UpgradedShiftDuration, RicochetDamage, RicochetRange, RicochetProc, BaseSlots,
        SecondSlots, ThirdSlots, FirstDroneDelay, DroneRebuild, DroneProc, BulwarkHealth, BulwarkArmor, BulwarkDamage,
        BulwarkInterval, BulwarkRange, BulwarkPulse, BulwarkPullRadius, BulwarkPullForce, BulwarkStun, BulwarkTauntRange,
        BulwarkTauntDuration, GunnerHealth, GunnerArmor, GunnerDamage, GunnerInterval, GunnerRange, InterceptorHealth,
        InterceptorArmor, InterceptorRange, InterceptorCooldown, RepairHealth, RepairArmor, RepairRange, RepairHealing,
        /// <summary>
        /// The trailing comma is legal in C#, so a new member can be appended here without editing
        /// this line.
        /// </summary>
        RepairInterval,
    }

    /// <summary>Kind of a networked visual event.</summary>
    public enum BastionFxKind : byte { Pistol, Laser, Missile, HeavyMissile, Impact, HeavyImpact, Protocol, Dash, Transform, Redline, Saturation, Upgrade, Drone, Guardian, Repair, Intercept, UnitShot, Boost, MissileEnd, DroneShot, SiegeWarhead, SiegeWarheadImpact, SiegeWarheadEnd, ShieldHit, LaserImpact, AegisHit, ShieldBreak, ShieldRecharge }
}
