/*
 * Holds the survivor's balance: a fixed table of setting specs and one live array of values that
 * gameplay code reads by setting key. The live array starts from the table defaults. Apply swaps
 * in a validated, clamped copy, and Reset rebuilds the defaults. Both replace the whole array in
 * one assignment rather than editing it in place. Get reads the value at the key's integer
 * position, so each spec must sit at the index equal to its Key's integer value for a key to read
 * its own entry. The typed accessors Fraction, Int and Enabled all go through that lookup.
 */
using System;
using RoR2;
using UnityEngine;

namespace IvoryBastion
{
    /// <summary>
    /// Process-wide static state: every reader shares the one active array, so a successful Apply
    /// or a Reset changes what every accessor returns from then on.
    /// </summary>
    internal static class BastionBalance
    {
        /// <summary>
        /// Sent inside each balance profile; a client drops any profile whose schema number differs
        /// from this constant, so a table whose layout has changed is never applied out of
        /// alignment.
        /// </summary>
        internal const int Schema = 1;

        /// <summary>
        /// Argument order is key, config section, display name, default, minimum, maximum, step,
        /// kind, description. Section and Key.ToString() become the config entry's location, and
        /// the description is prefixed and shown with it. Percent settings store the percentage
        /// itself and are read through Fraction, so 50 becomes 0.5. Int and Bool kinds are rounded
        /// to whole numbers by Sanitize. Bool entries use the range 0 to 1 and are read through
        /// Enabled. Position matters: Get, Defaults, Apply and Capture all pair index i with this
        /// entry.
        /// </summary>
        internal static readonly BastionBalanceSpec[] Specs =
        {
            new(BastionSetting.BaseHealth, "Balance - Survivor", "Base health", 100, 1, 1000, 1, BastionBalanceKind.Float,
                "Maximum health at level 1."),
            new(BastionSetting.HealthGrowth, "Balance - Survivor", "Health per level", 30, 0, 300, 1, BastionBalanceKind.Float,
                "Additional maximum health for each level after the first."),
            new(BastionSetting.BaseDamage, "Balance - Survivor", "Base damage", 12f, 0.1f, 100, 0.1f, BastionBalanceKind.Float,
                "Damage stat used by abilities at level 1."),
            new(BastionSetting.DamageGrowth, "Balance - Survivor", "Damage per level", 2.4f, 0, 30, 0.1f, BastionBalanceKind.Float,
                "Additional damage stat per level."),
            new(BastionSetting.BaseRegen, "Balance - Survivor", "Health regeneration per second", 1f, 0, 25, 0.1f, BastionBalanceKind.Float,
                "Level-1 health regenerated each second, before difficulty and items."),
            new(BastionSetting.RegenGrowth, "Balance - Survivor", "Regeneration per level", 0.2f, 0, 5, 0.05f, BastionBalanceKind.Float,
                "Additional health regeneration per second per level."),
            new(BastionSetting.BaseArmor, "Balance - Survivor", "Base armor", 0, -100, 500, 1, BastionBalanceKind.Float,
                "Flat armor in both forms, independent of innate shield reduction."),
            new(BastionSetting.MoveSpeed, "Balance - Survivor", "Flight speed", 14f, 1, 60, 0.5f, BastionBalanceKind.Float,
                "Mobile movement speed in meters per second, before items and abilities."),
            new(BastionSetting.SprintSpeed, "Balance - Survivor", "Sprint speed", 20f, 1, 100, 0.5f, BastionBalanceKind.Float,
                "Mobile sprint speed before items and abilities."),
            new(BastionSetting.BaseAttackSpeed, "Balance - Survivor", "Attack speed multiplier", 1f, 0.2f, 5f, 0.05f, BastionBalanceKind.Float,
                "Starting attack speed; affects primary attacks."),
            new(BastionSetting.BaseCrit, "Balance - Survivor", "Critical chance (%)", 1f, 0, 100, 1f, BastionBalanceKind.Float,
                "Starting critical strike chance."),

            new(BastionSetting.NeedleDamage, "Balance - Needlefire", "Damage per shot (%)", 90, 0, 2000, 5, BastionBalanceKind.Float,
                "Each Needlefire bullet deals this percentage of your damage stat."),
            new(BastionSetting.NeedleRate, "Balance - Needlefire", "Shots per second", 6f, 0.2f, 30f, 0.1f, BastionBalanceKind.Float,
                "Primary firing rate at 1x attack speed."),
            new(BastionSetting.NeedleRange, "Balance - Needlefire", "Range (m)", 45, 5, 250, 1, BastionBalanceKind.Float,
                "Maximum Needlefire range."),
            new(BastionSetting.NeedleProc, "Balance - Needlefire", "Proc coefficient", 0.6f, 0, 2f, 0.05f, BastionBalanceKind.Float,
                "Item proc scaling for each bullet."),
            new(BastionSetting.NeedleAmmo, "Balance - Needlefire", "Missiles loaded per hit", 0.5f, 0, 10, 0.1f, BastionBalanceKind.Float,
                "Stockpile ammunition earned by a directly damaging Needlefire hit."),

            new(BastionSetting.BoostSpeed, "Balance - Thrusters", "Movement speed bonus (%)", 100, 0, 400, 5, BastionBalanceKind.Float,
                "Additive movement speed bonus while boosting."),
            new(BastionSetting.BoostFuel, "Balance - Thrusters", "Base fuel (seconds)", 3, 1, 20, 1, BastionBalanceKind.Int,
                "Base thruster reserve. Each extra secondary stock adds one second."),
            new(BastionSetting.BoostRefill, "Balance - Thrusters", "Full refill time (seconds)", 2f, 0.25f, 30, 0.25f, BastionBalanceKind.Float,
                "Time to refill an empty tank after the recovery delay, before cooldown items."),
            new(BastionSetting.BoostRecovery, "Balance - Thrusters", "Recovery delay (seconds)", 0.25f, 0, 5, 0.05f, BastionBalanceKind.Float,
                "Time after boosting before fuel starts recharging."),

            new(BastionSetting.ShiftCooldown, "Balance - Blue Shift", "Cooldown (seconds)", 40, 1, 180, 1, BastionBalanceKind.Float,
                "Base recharge for mobile special."),
            new(BastionSetting.ShiftDuration, "Balance - Blue Shift", "Duration (seconds)", 8f, 0.5f, 30, 0.5f, BastionBalanceKind.Float,
                "Base duration of Blue Shift."),
            new(BastionSetting.ShiftAttackSpeed, "Balance - Blue Shift", "Attack speed bonus (%)", 60, 0, 300, 5, BastionBalanceKind.Float,
                "Additive attack speed bonus while Blue Shift is active in mobile form."),
            new(BastionSetting.ShiftMoveSpeed, "Balance - Blue Shift", "Movement speed bonus (%)", 30, 0, 200, 5, BastionBalanceKind.Float,
                "Additive flight speed bonus during Blue Shift."),
            new(BastionSetting.ShiftRefillMultiplier, "Balance - Blue Shift", "Fuel recharge multiplier", 2f, 1, 5, 0.1f, BastionBalanceKind.Float,
                "Multiplies fuel recharge while Blue Shift is active in mobile form."),
            new(BastionSetting.ShiftRestore, "Balance - Blue Shift", "Instant fuel restore (%)", 50, 0, 100, 5, BastionBalanceKind.Float,
                "Percentage of the tank restored on activation."),

            new(BastionSetting.DeployDuration, "Balance - Deployment", "Deploy time (seconds)", 0.8f, 0.1f, 3, 0.05f, BastionBalanceKind.Float,
                "Time to unfold into siege mode."),
            new(BastionSetting.PackDuration, "Balance - Deployment", "Pack time (seconds)", 0.25f, 0.1f, 3, 0.05f, BastionBalanceKind.Float,
                "Time to return to mobile mode."),
            new(BastionSetting.SwitchCooldown, "Balance - Deployment", "Mode switch cooldown (seconds)", 6f, 0.5f, 30, 0.5f, BastionBalanceKind.Float,
                "Shared cooldown after a completed form change."),
            new(BastionSetting.DeployHeight, "Balance - Deployment", "Maximum ground clearance (m)", 6f, 1, 30, 0.5f, BastionBalanceKind.Float,
                "Both the starting position and final footprint must be within this distance of solid ground."),
            new(BastionSetting.PackRefillsShield, "Balance - Deployment", "Packing refills mobile shield", 1, 0, 1, 1, BastionBalanceKind.Bool,
                "Instantly restore the innate mobile shield when packing. Item shields are unaffected."),

            new(BastionSetting.MobileShield, "Balance - Shields", "Mobile capacity (% max health)", 15, 0, 200, 1, BastionBalanceKind.Float,
                "Capacity of the independent mobile Seraph Shield."),
            new(BastionSetting.SiegeShield, "Balance - Shields", "Siege capacity (% max health)", 50, 0, 300, 1, BastionBalanceKind.Float,
                "Capacity of the independent siege Seraph Shield."),
            new(BastionSetting.MobileShieldDR, "Balance - Shields", "Mobile damage reduction (%)", 50, 0, 95, 1, BastionBalanceKind.Float,
                "Reduction for mobile Seraph Shield and, while Seraph has charge, Aegis Barrier. Does not protect item barrier, item shields or damage overflowing into health."),
            new(BastionSetting.SiegeShieldDR, "Balance - Shields", "Siege damage reduction (%)", 50, 0, 95, 1, BastionBalanceKind.Float,
                "Reduction for siege Seraph Shield and, while Seraph has charge, Aegis Barrier. Does not protect item barrier, item shields or damage overflowing into health."),
            new(BastionSetting.MobileShieldDelay, "Balance - Shields", "Mobile recharge delay (seconds)", 7f, 0, 30, 0.25f, BastionBalanceKind.Float,
                "Required time without damage reaching shield or health. Barrier-only hits do not reset it."),
            new(BastionSetting.SiegeShieldDelay, "Balance - Shields", "Siege recharge delay (seconds)", 4f, 0, 30, 0.25f, BastionBalanceKind.Float,
                "Required time without damage reaching shield or health in siege mode."),
            new(BastionSetting.MobileShieldRefill, "Balance - Shields", "Mobile refill time (seconds)", 2f, 0.25f, 20, 0.25f, BastionBalanceKind.Float,
                "Time to refill the mobile innate shield after its delay."),
            new(BastionSetting.SiegeShieldRefill, "Balance - Shields", "Siege refill time (seconds)", 2f, 0.25f, 20, 0.25f, BastionBalanceKind.Float,
                "Time to refill the siege innate shield after its delay."),
            new(BastionSetting.SiegeRepair, "Balance - Shields", "Passive siege healing (% per second)", 1f, 0, 20, 0.25f, BastionBalanceKind.Float,
                "Percentage of maximum health healed each second after the repair delay. Zero disables it."),
            new(BastionSetting.SiegeRepairDelay, "Balance - Shields", "Passive repair delay (seconds)", 3f, 0, 30, 0.25f, BastionBalanceKind.Float,
                "Time without taking damage before passive siege healing starts."),

            new(BastionSetting.MissileDamage, "Balance - Missile Battery", "Normal damage (%)", 130, 0, 5000, 10, BastionBalanceKind.Float,
                "Damage per regular missile."),
            new(BastionSetting.MissileRadius, "Balance - Missile Battery", "Normal blast radius (m)", 5f, 0.5f, 60, 0.5f, BastionBalanceKind.Float,
                "Damage and visual radius of regular missile explosions."),
            new(BastionSetting.MissileProc, "Balance - Missile Battery", "Normal proc coefficient", 0.6f, 0, 2f, 0.05f, BastionBalanceKind.Float,
                "Item proc scaling for a regular missile impact."),
            new(BastionSetting.HeavyDamage, "Balance - Missile Battery", "Heavy damage (%)", 450, 0, 10000, 25, BastionBalanceKind.Float,
                "Damage per heavy battery missile."),
            new(BastionSetting.HeavyRadius, "Balance - Missile Battery", "Heavy blast radius (m)", 10f, 0.5f, 80, 0.5f, BastionBalanceKind.Float,
                "Damage and visual radius of heavy battery explosions."),
            new(BastionSetting.HeavyProc, "Balance - Missile Battery", "Heavy proc coefficient", 1f, 0, 2f, 0.05f, BastionBalanceKind.Float,
                "Item proc scaling for a heavy missile impact."),
            new(BastionSetting.HeavyEvery, "Balance - Missile Battery", "Heavy missile every N shots", 8, 1, 30, 1, BastionBalanceKind.Int,
                "Every Nth battery shot is a heavy missile. It still costs one missile."),
            new(BastionSetting.MissileRate, "Balance - Missile Battery", "Shots per second", 5f, 0.2f, 30f, 0.1f, BastionBalanceKind.Float,
                "Battery firing rate at 1x attack speed."),
            new(BastionSetting.MissileRange, "Balance - Missile Battery", "Targeting range (m)", 90, 10, 250, 1, BastionBalanceKind.Float,
                "Maximum enemy search distance for the battery."),
            new(BastionSetting.MissileCapacity, "Balance - Missile Battery", "Base capacity", 40, 1, 300, 1, BastionBalanceKind.Int,
                "Maximum stockpile before the magazine upgrade."),
            new(BastionSetting.MissileStartingAmmo, "Balance - Missile Battery", "Starting ammunition", 30, 0, 300, 1, BastionBalanceKind.Int,
                "Ammunition for a new run, clamped to the base capacity."),
            new(BastionSetting.SiegeReload, "Balance - Missile Battery", "Siege reload per second", 1f, 0, 20, 0.1f, BastionBalanceKind.Float,
                "Passive ammunition production while deployed."),
            new(BastionSetting.MobileReload, "Balance - Missile Battery", "Mobile reload per second", 0.25f, 0, 10, 0.05f, BastionBalanceKind.Float,
                "Passive ammunition production in mobile form."),
            new(BastionSetting.MissileSpeed, "Balance - Missile Battery", "Normal flight speed (m per second)",
                60, 5, 200, 1, BastionBalanceKind.Float,
                "Travel speed of normal homing missiles."),
            new(BastionSetting.HeavySpeed, "Balance - Missile Battery", "Heavy flight speed (m per second)",
                50, 5, 200, 1, BastionBalanceKind.Float,
                "Travel speed of heavy battery missiles."),
            new(BastionSetting.MissileLifetime, "Balance - Missile Battery", "Flight lifetime (seconds)",
                8f, 1, 30, 0.5f, BastionBalanceKind.Float,
                "Maximum lifetime before a battery missile expires."),

            new(BastionSetting.LaserDamage, "Balance - Ion Lance", "Damage (%)", 900, 0, 15000, 25, BastionBalanceKind.Float,
                "Damage for the piercing beam and its impact blast. Each victim is hit once."),
            new(BastionSetting.LaserCooldown, "Balance - Ion Lance", "Cooldown (seconds)", 5f, 0.25f, 60, 0.25f, BastionBalanceKind.Float,
                "Base Ion Lance recharge."),
            new(BastionSetting.LaserRange, "Balance - Ion Lance", "Lock-on range (m)", 120, 10, 300, 1, BastionBalanceKind.Float,
                "Maximum range for visible enemy lock-on."),
            new(BastionSetting.LaserRadius, "Balance - Ion Lance", "Impact radius (m)", 8f, 0.5f, 60, 0.5f, BastionBalanceKind.Float,
                "Damage and visual radius of the laser impact blast."),
            new(BastionSetting.LaserProc, "Balance - Ion Lance", "Proc coefficient", 1f, 0, 2f, 0.05f, BastionBalanceKind.Float,
                "Item proc scaling for the beam and blast."),

            new(BastionSetting.AegisCooldown, "Balance - Aegis", "Cooldown (seconds)", 18, 1, 180, 1, BastionBalanceKind.Float,
                "Base recharge of Aegis Protocol."),
            new(BastionSetting.AegisDuration, "Balance - Aegis", "Duration (seconds)", 6f, 0.5f, 30, 0.5f, BastionBalanceKind.Float,
                "Duration of Aegis reduction, healing and reload boost."),
            new(BastionSetting.AegisBarrier, "Balance - Aegis", "Barrier (% max health)", 40, 0, 100, 1, BastionBalanceKind.Float,
                "Instant barrier on activation, subject to the game's barrier cap and decay."),
            new(BastionSetting.AegisDR, "Balance - Aegis", "Damage reduction (%)", 35, 0, 95, 1, BastionBalanceKind.Float,
                "Independent reduction that stacks with the innate shield while deployed."),
            new(BastionSetting.AegisHealing, "Balance - Aegis", "Total healing (% max health)", 18, 0, 200, 1, BastionBalanceKind.Float,
                "Total health restored across the Aegis duration."),
            new(BastionSetting.AegisReload, "Balance - Aegis", "Missile reload multiplier", 2f, 1, 10, 0.1f, BastionBalanceKind.Float,
                "Multiplies deployed ammunition production while Aegis lasts."),
            new(BastionSetting.AegisGuardian, "Balance - Aegis", "Temporary Bulwark lifetime (seconds)", 8f, 0, 60, 0.5f, BastionBalanceKind.Float,
                "Lifetime of the temporary defensive drone. Zero disables this summon."),

            new(BastionSetting.SkyfallCooldown, "Balance - Skyfall", "Cooldown (seconds)", 60, 1, 300, 1, BastionBalanceKind.Float,
                "Base recharge of siege special."),
            new(BastionSetting.SkyfallCount, "Balance - Skyfall", "Warheads per cast", 10, 1, 40, 1, BastionBalanceKind.Int,
                "Number of independent sky-diving warheads. Never consumes stockpile ammunition."),
            new(BastionSetting.SkyfallDamage, "Balance - Skyfall", "Damage per warhead (%)", 800, 0, 20000, 25, BastionBalanceKind.Float,
                "Damage of each Skyfall explosion."),
            new(BastionSetting.SkyfallRadius, "Balance - Skyfall", "Blast radius (m)", 15f, 0.5f, 100, 0.5f, BastionBalanceKind.Float,
                "Damage, targeting coverage and visual radius per warhead."),
            new(BastionSetting.SkyfallRange, "Balance - Skyfall", "Targeting range (m)", 90, 10, 300, 1, BastionBalanceKind.Float,
                "Maximum range for selecting Skyfall targets."),
            new(BastionSetting.SkyfallProc, "Balance - Skyfall", "Proc coefficient", 1f, 0, 2f, 0.05f, BastionBalanceKind.Float,
                "Item proc scaling for Skyfall impacts."),
            new(BastionSetting.SkyfallSpacing, "Balance - Skyfall", "Time between launches (seconds)",
                0.18f, 0.05f, 1, 0.01f, BastionBalanceKind.Float,
                "Launch spacing between successive warheads."),
            new(BastionSetting.SkyfallCluster, "Balance - Skyfall", "Enemies needed for cluster priority", 3, 2, 20, 1, BastionBalanceKind.Int,
                "A group this large inside one blast outranks bosses in target selection."),

            new(BastionSetting.IdleFabrication, "Balance - Fabrication", "Idle production per minute", 14, 0, 600, 1, BastionBalanceKind.Int,
                "Currency produced each minute while deployed outside combat."),
            new(BastionSetting.CombatFabrication, "Balance - Fabrication", "Combat production per minute", 35, 0, 1200, 1, BastionBalanceKind.Int,
                "Currency produced each minute while deployed in combat."),
            new(BastionSetting.KillReward, "Balance - Fabrication", "Normal enemy reward", 0.25f, 0, 100, 0.05f, BastionBalanceKind.Float,
                "Fabrication for a normal enemy killed within the reward range."),
            new(BastionSetting.EliteReward, "Balance - Fabrication", "Elite reward", 0.75f, 0, 200, 0.05f, BastionBalanceKind.Float,
                "Fabrication for an elite kill."),
            new(BastionSetting.BossReward, "Balance - Fabrication", "Boss reward", 2.5f, 0, 500, 0.1f, BastionBalanceKind.Float,
                "Fabrication for a boss kill."),
            new(BastionSetting.RewardRange, "Balance - Fabrication", "Kill reward range (m)", 60, 5, 250, 1, BastionBalanceKind.Float,
                "Kills within this distance of the deployed survivor can award currency."),
            new(BastionSetting.AllyKillsReward, "Balance - Fabrication", "Ally kills award currency", 1, 0, 1, 1, BastionBalanceKind.Bool,
                "Count nearby ally kills as well as your own and your drones' kills."),

            new(BastionSetting.CostOne, "Balance - Upgrades", "Rank I cost", 60, 0, 5000, 1, BastionBalanceKind.Int,
                "Fabrication cost of the first rank in each branch."),
            new(BastionSetting.CostTwo, "Balance - Upgrades", "Rank II cost", 140, 0, 10000, 1, BastionBalanceKind.Int,
                "Fabrication cost of the second rank."),
            new(BastionSetting.CostThree, "Balance - Upgrades", "Rank III cost", 300, 0, 20000, 1, BastionBalanceKind.Int,
                "Fabrication cost of the final rank."),
            new(BastionSetting.UpgradedCapacity, "Balance - Ordnance Upgrades", "Upgraded magazine capacity", 60, 1, 500, 1, BastionBalanceKind.Int,
                "Capacity after Ordnance I, at least the base capacity."),
            new(BastionSetting.UpgradedReload, "Balance - Ordnance Upgrades", "Upgraded siege reload per second", 1.5f, 0, 30, 0.1f, BastionBalanceKind.Float,
                "Deployed reload after Ordnance II, before the Aegis multiplier."),
            new(BastionSetting.UpgradedHeavyEvery, "Balance - Ordnance Upgrades", "Upgraded heavy missile every N shots", 6, 1, 30, 1, BastionBalanceKind.Int,
                "Heavy-missile frequency with Warhead System."),
            new(BastionSetting.UpgradedLaserDamage, "Balance - Ordnance Upgrades", "Upgraded laser damage (%)", 1200, 0, 20000, 25, BastionBalanceKind.Float,
                "Ion Lance damage with the laser specialization."),
            new(BastionSetting.UpgradedLaserCooldown, "Balance - Ordnance Upgrades", "Upgraded laser cooldown (seconds)", 4f, 0.25f, 60, 0.25f, BastionBalanceKind.Float,
                "Ion Lance recharge with its specialization."),
            new(BastionSetting.ShieldUpgradeOne, "Balance - Aegis Upgrades", "Rank I shield capacity bonus (%)", 20, 0, 300, 5, BastionBalanceKind.Float,
                "Bonus to innate capacity after Aegis I."),
            new(BastionSetting.ShieldUpgradeTwo, "Balance - Aegis Upgrades", "Rank II total capacity bonus (%)", 40, 0, 500, 5, BastionBalanceKind.Float,
                "Total innate capacity bonus after Aegis II."),
            new(BastionSetting.UpgradedBarrier, "Balance - Aegis Upgrades", "Upgraded barrier (% max health)", 50, 0, 100, 1, BastionBalanceKind.Float,
                "Instant Aegis barrier after the first defensive upgrade."),
            new(BastionSetting.UpgradedHealing, "Balance - Aegis Upgrades", "Upgraded total healing (%)", 30, 0, 300, 1, BastionBalanceKind.Float,
                "Total Aegis healing after the second defensive upgrade."),
            new(BastionSetting.HardeningBonus, "Balance - Aegis Upgrades", "Hardening shield reduction bonus (points)", 5, 0, 50, 1, BastionBalanceKind.Float,
                "Adds percentage points to shield reduction, capped at 95% total."),
            new(BastionSetting.HardeningDR, "Balance - Aegis Upgrades", "Hardening Aegis reduction (%)", 40, 0, 95, 1, BastionBalanceKind.Float,
                "Aegis reduction with Hardening."),
            new(BastionSetting.RenewalRestore, "Balance - Aegis Upgrades", "Renewal instant shield restore (%)", 50, 0, 100, 5, BastionBalanceKind.Float,
                "Percentage of innate capacity restored when Renewal Aegis activates."),
            new(BastionSetting.RenewalHealing, "Balance - Aegis Upgrades", "Renewal total healing (%)", 35, 0, 400, 1, BastionBalanceKind.Float,
                "Total healing across Aegis with Renewal."),
            new(BastionSetting.UpgradeFlight, "Balance - Skirmisher Upgrades", "Flight speed bonus (%)", 15, 0, 100, 1, BastionBalanceKind.Float,
                "Additive movement bonus from Skirmisher I."),
            new(BastionSetting.UpgradedFuel, "Balance - Skirmisher Upgrades", "Upgraded fuel (seconds)", 5, 1, 30, 1, BastionBalanceKind.Int,
                "Thruster reserve after Thruster Tank, at least the base reserve."),
            new(BastionSetting.UpgradedShiftDuration, "Balance - Skirmisher Upgrades", "Upgraded Blue Shift duration (seconds)", 10f, 0.5f, 45, 0.5f, BastionBalanceKind.Float,
                "Blue Shift duration with the final Skirmisher upgrade."),
            new(BastionSetting.RicochetDamage, "Balance - Skirmisher Upgrades", "Ricochet damage (%)", 25, 0, 500, 5, BastionBalanceKind.Float,
                "Damage of the extra Needlefire ricochet during upgraded Blue Shift."),
            new(BastionSetting.RicochetRange, "Balance - Skirmisher Upgrades", "Ricochet range (m)", 12f, 1, 60, 1, BastionBalanceKind.Float,
                "Search radius around the initial victim for a ricochet."),
            new(BastionSetting.RicochetProc, "Balance - Skirmisher Upgrades", "Ricochet proc coefficient", 0.3f, 0, 2f, 0.05f, BastionBalanceKind.Float,
                "Item proc scaling for the ricochet."),

            new(BastionSetting.BaseSlots, "Balance - Legion", "Starting drone slots", 1, 0, 3, 1, BastionBalanceKind.Int,
                "Number of permanent drone slots before Legion upgrades."),
            new(BastionSetting.SecondSlots, "Balance - Legion", "Drone slots after Legion I", 2, 0, 3, 1, BastionBalanceKind.Int,
                "Permanent slots after the first Legion upgrade, at least the starting count."),
            new(BastionSetting.ThirdSlots, "Balance - Legion", "Drone slots after Legion III", 3, 0, 3, 1,
                BastionBalanceKind.Int, "Permanent slots with the final Legion upgrade, at least the earlier count."),
            new(BastionSetting.FirstDroneDelay, "Balance - Legion", "Initial build delay (seconds)", 2f, 0.1f, 60, 0.1f, BastionBalanceKind.Float,
                "Delay before the first permanent drone is constructed."),
            new(BastionSetting.DroneRebuild, "Balance - Legion", "Replacement build delay (seconds)", 15f, 0.5f, 120, 0.5f, BastionBalanceKind.Float,
                "Shared build delay between replacing vacant slots."),
            new(BastionSetting.DroneProc, "Balance - Legion", "Drone bullet proc coefficient", 0.5f, 0, 2f, 0.05f, BastionBalanceKind.Float,
                "Item proc scaling for Bulwark and Gunner bullets."),
            new(BastionSetting.BulwarkHealth, "Balance - Bulwark", "Health multiplier", 4f, 0.25f, 20, 0.25f, BastionBalanceKind.Float,
                "Drone maximum health as a multiple of the survivor's health when built."),
            new(BastionSetting.BulwarkArmor, "Balance - Bulwark", "Armor", 40, -100, 500, 1, BastionBalanceKind.Float,
                "Flat armor on permanent and temporary Bulwarks."),
            new(BastionSetting.BulwarkDamage, "Balance - Bulwark", "Bullet damage (%)", 25, 0, 2000, 5, BastionBalanceKind.Float,
                "Damage per Bulwark bullet."),
            new(BastionSetting.BulwarkInterval, "Balance - Bulwark", "Shot interval (seconds)", 1f, 0.1f, 10, 0.1f, BastionBalanceKind.Float,
                "Time between Bulwark shots."),
            new(BastionSetting.BulwarkRange, "Balance - Bulwark", "Gun range (m)", 15f, 1, 100, 1, BastionBalanceKind.Float,
                "Maximum range of the defensive drone's gun."),
            new(BastionSetting.BulwarkPulse, "Balance - Bulwark", "Control pulse cooldown (seconds)", 6f, 0.25f, 30, 0.25f, BastionBalanceKind.Float,
                "Time between pull, stun and taunt pulses."),
            new(BastionSetting.BulwarkPullRadius, "Balance - Bulwark", "Pull and stun radius (m)", 12f, 0, 60, 0.5f, BastionBalanceKind.Float,
                "Radius for susceptible enemies to be pulled and stunned."),
            new(BastionSetting.BulwarkPullForce, "Balance - Bulwark", "Pull strength", 8, 0, 40, 0.5f, BastionBalanceKind.Float,
                "Velocity change toward the drone. Zero disables pulling; bosses remain exempt."),
            new(BastionSetting.BulwarkStun, "Balance - Bulwark", "Stun duration (seconds)", 0.75f, 0, 5, 0.05f, BastionBalanceKind.Float,
                "Stun duration on eligible enemies. Zero disables stun."),
            new(BastionSetting.BulwarkTauntRange, "Balance - Bulwark", "Taunt range (m)", 18, 0, 100, 1, BastionBalanceKind.Float,
                "Radius in which the drone draws AI attention."),
            new(BastionSetting.BulwarkTauntDuration, "Balance - Bulwark", "Taunt duration (seconds)", 3f, 0, 15, 0.25f, BastionBalanceKind.Float,
                "AI attention duration. Zero disables taunting."),

            new(BastionSetting.GunnerHealth, "Balance - Gunner", "Health multiplier", 1.5f, 0.25f, 20, 0.25f, BastionBalanceKind.Float,
                "Gunner maximum health as a multiple of the survivor's health when built."),
            new(BastionSetting.GunnerArmor, "Balance - Gunner", "Armor", 0, -100, 500, 1, BastionBalanceKind.Float,
                "Flat Gunner armor."),
            new(BastionSetting.GunnerDamage, "Balance - Gunner", "Bullet damage (%)", 80, 0, 3000, 5, BastionBalanceKind.Float,
                "Damage per Gunner bullet. At defaults, 80% every 0.4s equals 200% per second."),
            new(BastionSetting.GunnerInterval, "Balance - Gunner", "Shot interval (seconds)", 0.4f, 0.1f, 10, 0.05f, BastionBalanceKind.Float,
                "Time between Gunner shots."),
            new(BastionSetting.GunnerRange, "Balance - Gunner", "Gun range (m)", 50f, 1, 200, 1, BastionBalanceKind.Float,
                "Maximum Gunner firing range."),
            new(BastionSetting.InterceptorHealth, "Balance - Interceptor", "Health multiplier", 2f, 0.25f, 20, 0.25f, BastionBalanceKind.Float,
                "Interceptor maximum health relative to the survivor at construction."),
            new(BastionSetting.InterceptorArmor, "Balance - Interceptor", "Armor", 20, -100, 500, 1, BastionBalanceKind.Float,
                "Flat Interceptor armor."),
            new(BastionSetting.InterceptorRange, "Balance - Interceptor", "Protection radius (m)", 15f, 1, 80, 0.5f, BastionBalanceKind.Float,
                "Radius for finding eligible hostile projectiles."),
            new(BastionSetting.InterceptorCooldown, "Balance - Interceptor", "Intercept cooldown (seconds)", 2f, 0.1f, 15, 0.1f, BastionBalanceKind.Float,
                "Cooldown after successfully deleting a projectile. Hitscan and undeletable projectiles remain excluded."),
            new(BastionSetting.RepairHealth, "Balance - Repairer", "Health multiplier", 2f, 0.25f, 20, 0.25f, BastionBalanceKind.Float,
                "Repairer maximum health relative to the survivor at construction."),
            new(BastionSetting.RepairArmor, "Balance - Repairer", "Armor", 20, -100, 500, 1, BastionBalanceKind.Float,
                "Flat Repairer armor."),
            new(BastionSetting.RepairRange, "Balance - Repairer", "Healing range (m)", 20f, 1, 100, 1, BastionBalanceKind.Float,
                "Radius for selecting the ally with the lowest injured health fraction."),
            new(BastionSetting.RepairHealing, "Balance - Repairer", "Healing per second (% max health)", 2f, 0, 25, 0.25f, BastionBalanceKind.Float,
                "Percentage of the selected ally's maximum health restored each second."),
            new(BastionSetting.RepairInterval, "Balance - Repairer", "Healing pulse interval (seconds)", 1f, 0.25f, 5, 0.25f, BastionBalanceKind.Float,
                "Time between healing pulses. Each pulse scales with this interval to preserve the configured healing per second."),
        };

        /// <summary>
        /// Must stay below Specs: static field initializers run in textual order, so Defaults()
        /// here can read a Specs array that is already built. If this line came first, Specs would
        /// still be null and type initialization would throw. The array is only ever replaced
        /// whole, never written element by element, so anyone holding an earlier array sees it
        /// unchanged.
        /// </summary>
        private static float[] active = Defaults();

        /// <summary>
        /// Returns a new array on every call, one value per spec in table order, so callers may
        /// overwrite it freely; Capture relies on this and fills it in place. Values are copied
        /// from Default without passing through Sanitize.
        /// </summary>
        internal static float[] Defaults()
        {
            // Sized from Specs, so its length always matches what Apply demands of incoming
            // arrays.
            var values = new float[Specs.Length];
            // Index i takes the default of Specs[i]; there is no lookup by Key, which is why table
            // position must agree with each key's integer value.
            for (int i = 0; i < values.Length; i++) values[i] = Specs[i].Default;
            // The caller owns the result; nothing else keeps a reference to it.
            return values;
        }

        /// <summary>
        /// Plain index into the live array with no bounds or key check; a key whose integer value
        /// is outside the table length throws IndexOutOfRangeException.
        /// </summary>
        internal static float Get(BastionSetting key) => active[(int)key];
        /// <summary>
        /// Converts a percentage setting to a multiplier, for example an Aegis DR of 35 gives 0.35
        /// and a siege shield DR of 50 gives 0.5.
        /// </summary>
        internal static float Fraction(BastionSetting key) => Get(key) / 100f;
        /// <summary>
        /// Casts toward zero, so a Float-kind value of 2.9 would read as 2. Int-kind values are
        /// already whole after Sanitize rounding, so for them the cast is exact.
        /// </summary>
        internal static int Int(BastionSetting key) => (int)Get(key);
        /// <summary>
        /// Bool-kind values are stored as 0 or 1 after Sanitize, and the 0.5 threshold turns them
        /// back into false or true.
        /// </summary>
        internal static bool Enabled(BastionSetting key) => Get(key) > 0.5f;

        /// <summary>
        /// Clone gives the caller its own copy, so edits to the returned array never reach the live
        /// values.
        /// </summary>
        internal static float[] Snapshot() => (float[])active.Clone();

        /// <summary>
        /// Validates and installs a full value set, returning false and keeping the current values
        /// when the input is unusable. Each value is clamped by the spec at the same index. For
        /// example, a needle rate of 50 becomes the maximum 30, a heavy-every value of 7.5 rounds
        /// away from zero to 8, and NaN or infinity falls back to that setting's default. The
        /// caller's array is not kept, so later changes to it have no effect.
        /// </summary>
        internal static bool Apply(float[] values)
        {
            // An array of the wrong length is rejected outright rather than partly applied; a
            // shorter or longer profile would pair values with the wrong specs.
            if (values == null || values.Length != Specs.Length) return false;
            // Values are built in a separate array so the live table is never half old and half
            // new while the loop runs.
            var normalized = new float[values.Length];
            // Sanitization is per index, using the limits and kind of Specs[i].
            for (int i = 0; i < normalized.Length; i++) normalized[i] = Specs[i].Sanitize(values[i]);
            // A single reference assignment publishes the whole new set at once.
            active = normalized;
            // True tells the caller the values are now live; Receive only marks a client confirmed
            // on this result.
            return true;
        }

        /// <summary>
        /// Discards any applied profile or host capture by building a fresh defaults array; used at
        /// run end and whenever a client must wait for the host's values.
        /// </summary>
        internal static void Reset() => active = Defaults();
    }
}
