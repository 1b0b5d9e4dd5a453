/*
 * Runs one character that switches between a mobile mode and a stationary siege mode, with the
 * server owning almost all of the state. Init links the body's master to a BastionLedger and
 * adopts that ledger's bank. FixedUpdate then ticks cooldowns, the thruster, shields, barrier and
 * repair, pins a sieged body to Anchor, keeps siege units in their slots and sends status to
 * clients every 0.2 s. The action entry points (SetSiege, Shoot, ActivateSecondary,
 * ActivateSpecial) act only on the server, after checks on Ready or the bank. SetSiege finds a
 * deployment spot by raycasts and capsule checks, and ApplyMode reshapes the capsule, hurtbox,
 * model, camera and skills for the new mode. Effects go through Emit, which applies them on the
 * server and forwards them to clients.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace IvoryBastion {
    public sealed class BastionController : MonoBehaviour {
        /// <summary>
        /// Static registry shared by every controller: Start adds this one and OnDestroy removes
        /// it.
        /// </summary>
        internal static readonly List<BastionController> Instances = new List<BastionController>();
        internal BastionLedger Ledger;
        /// <summary>
        /// Clients keep this local bank. On the server, Init swaps it for the bank held by the
        /// master's ledger, so server-side charges and cooldowns live on the master, not on this
        /// body.
        /// </summary>
        internal BastionBank Bank = new BastionBank();
        internal readonly BastionTransformSync TransformSync = new BastionTransformSync();
        internal CharacterBody Body;
        internal bool Sieged, Deploying;
        float sync;
        /// <summary>
        /// Starting at -99 keeps time-since checks such as Time.time - LastCombat &lt; 8 false
        /// until a real event sets them.
        /// </summary>
        internal float LastHurt = -99f, LastCombat = -99f;
        int pistolSequence;
        uint shotId;
        internal bool BoostRequested;
        internal string Notice = "";
        internal readonly BastionShieldReserve AbilityShield = new BastionShieldReserve();
        internal readonly BastionAegisReserve AegisBarrier = new BastionAegisReserve();
        internal float LastAegisImpact = -99f, LastShieldImpact = -99f, LastShieldHit = -99f;
        internal Vector3 Anchor;
        readonly BastionRepair repairPulse = new BastionRepair();
        readonly BastionProductionClock productionClock = new BastionProductionClock();
        internal readonly List<BastionUnit> Units = new List<BastionUnit>();
        internal readonly Dictionary<HealthComponent, float> Reservations = new Dictionary<HealthComponent, float>();
        internal bool TransformTargetSiege;
        internal float NoticeUntil;
        internal float AbilityShieldBase;
        internal int ShieldStatDepth;
        internal bool RestoreFlightShield;
        /// <summary>
        /// The default text matches the Blocked result below. TryDeploymentAnchor rewrites the
        /// message and the result together, so they stay in step.
        /// </summary>
        internal string DeploymentFailure = $"NO CLEAR SPACE WITHIN {BastionBalance.Get(BastionSetting.DeployHeight):0.#}m OF GROUND";
        BastionTransformResult deploymentResult = BastionTransformResult.Blocked;
        /// <summary>
        /// GetComponent runs on every access. The result is null if the body, model locator or
        /// model transform is missing.
        /// </summary>
        internal BastionAnimation Model => Body && Body.modelLocator && Body.modelLocator.modelTransform ? Body.modelLocator.modelTransform.GetComponent<BastionAnimation>() : null;
        bool initialized, lastRed, lastBoost;
        internal bool Boosting => Alive && !Sieged && !Deploying && Bank.Thruster.Active;

        void Awake() { Body = GetComponent<CharacterBody>(); BastionBodyStates.Bind(gameObject); }
        /// <summary>
        /// Forgetting the run makes the next SampleProductionTime treat the run as new and reset
        /// the clock, so time spent disabled is not counted.
        /// </summary>
        void OnDisable() { productionClock.Reset(); productionRun = null; }
        /// <summary>
        /// Creates the aim origin 0.25 above the root, then sizes the body for its current mode
        /// without moving it.
        /// </summary>
        void Start() {
            Instances.Add(this);
            Transform anchor = new GameObject("IvoryAimOrigin").transform;
            anchor.SetParent(transform, false);
            anchor.localPosition = Vector3.up * 0.25f;
            Body.aimOriginTransform = anchor;
            ApplyMode(false);
        }
        /// <summary>
        /// Returns early until a master exists, and FixedUpdate calls it every tick until then.
        /// Clients also set initialized but never look up a ledger, so Ledger stays null on
        /// clients.
        /// </summary>
        void Init() {
            if (initialized || Body.master == null) return;
            initialized = true;
            if (NetworkServer.active) {
                Ledger = Body.master.GetComponent<BastionLedger>() ?? Body.master.gameObject.AddComponent<BastionLedger>();
                Bank = Ledger.Bank;
                Bank.RefundBarrage();
                Body.MarkAllStatsDirty();
            }
        }
        internal bool Alive => Body && Body.healthComponent && Body.healthComponent.alive;
        internal bool AbilityShieldActive => Alive && BastionDefenseRules.ShieldActive(AbilityShield.Charge);
        internal static bool RunTimerAdvancing => Run.instance && !Run.instance.isRunStopwatchPaused;
        /// <summary>
        /// Laser and Missile need siege plus either a finished laser cooldown, or at least one ammo
        /// with nothing reserved. Example: sieged, Bank.Laser 0.3, Ammo 2, Reserved 0 gives true.
        /// Saturation also needs Reserved == 0. Any action not listed gives false.
        /// </summary>
        internal bool Ready(BastionAction a) => Alive && !Deploying && (a == BastionAction.Pistol ? !Sieged : a == BastionAction.Laser || a == BastionAction.Missile ? Sieged && (Bank.Laser <= 0 || Bank.Ammo >= 1 && Bank.Reserved == 0) : a == BastionAction.Transform ? Bank.Toggle <= 0 : a == BastionAction.Boost ? (!Sieged && Bank.Thruster.CanStart) : a == BastionAction.Protocol ? Sieged && Bank.ProtocolCharges > 0 : a == BastionAction.Redline ? !Sieged && Bank.RedlineCharges > 0 : a == BastionAction.Saturation && Sieged && Bank.SaturationCharges > 0 && Bank.Reserved == 0);
        /// <summary>
        /// Boost has no single timer. Its remaining time is the empty part of the thruster times
        /// the full refill time as the secondary slot scales it, plus any recovery delay. Example:
        /// fraction 0.25 with a refill of 8 s and recovery 1 s gives 0.75 * 8 + 1 = 7 s.
        /// </summary>
        internal float Cooldown(BastionAction a) => a == BastionAction.Saturation ? Bank.Saturation : a == BastionAction.Redline ? Bank.Redline : a == BastionAction.Transform ? Bank.Toggle : a == BastionAction.Protocol ? Bank.Protocol : a == BastionAction.Boost ? (1f - Bank.Thruster.Fraction) * Recharge(BastionBalance.Get(BastionSetting.BoostRefill), Body.skillLocator.secondary) + Bank.Thruster.Recovery : a == BastionAction.Laser ? Bank.Laser : 0;
        /// <summary>
        /// Gives the unscaled base length of each cooldown, without Recharge's slot modifiers.
        /// Laser is the exception and uses the bank's current LaserInterval.
        /// </summary>
        internal float Interval(BastionAction a) => a == BastionAction.Saturation ? BastionBalance.Get(BastionSetting.SkyfallCooldown) : a == BastionAction.Redline ? BastionBalance.Get(BastionSetting.ShiftCooldown) : a == BastionAction.Transform ? BastionDefenseRules.ModeSwitchCooldown : a == BastionAction.Protocol ? BastionBalance.Get(BastionSetting.AegisCooldown) : a == BastionAction.Boost ? BastionBalance.Get(BastionSetting.BoostRefill) : a == BastionAction.Laser ? Bank.LaserInterval : 0;
        /// <summary>
        /// A positive cooldownOverride on the slot replaces the base seconds. The slot's scale,
        /// flat reduction and temporary penalty then go to BastionBank.RechargeSeconds. With no
        /// slot, the base seconds come back unchanged.
        /// </summary>
        internal float Recharge(float seconds, GenericSkill slot) => slot ? BastionBank.RechargeSeconds(slot.cooldownOverride > 0f ? slot.cooldownOverride : seconds, slot.cooldownScale, slot.flatCooldownReduction, slot.temporaryCooldownPenalty) : seconds;
        internal bool CanDeploy() => TryDeploymentAnchor(out _);
        /// <summary>
        /// The ray starts 0.15 above the foot and reaches 0.15 further, and the hit distance drops
        /// that 0.15, so the measurement is from the foot. When nothing is hit, the rules get
        /// distance 0, hit false and normal 0.
        /// </summary>
        bool NearGround(Vector3 foot) {
            Vector3 origin = foot + Vector3.up * 0.15f;
            bool hit = Physics.Raycast(origin, Vector3.down, out RaycastHit ground, BastionDefenseRules.DeploymentHeight + 0.15f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            return BastionDefenseRules.CanDeploy(hit ? ground.distance - 0.15f : 0f, hit, hit ? ground.normal.y : 0f);
        }
        /// <summary>
        /// Each check's failure message and result are set before that check runs. SetSiege can
        /// then return the reason of whichever check failed: TooHigh when the foot is not near
        /// ground, Blocked when FindAnchor finds no spot.
        /// </summary>
        bool TryDeploymentAnchor(out Vector3 destination) {
            if (Body == null) { destination = Vector3.zero; return false; }
            DeploymentFailure = $"TOO HIGH: DEPLOY WITHIN {BastionBalance.Get(BastionSetting.DeployHeight):0.#}m OF SOLID GROUND";
            deploymentResult = BastionTransformResult.TooHigh;
            if (!NearGround(Body.footPosition)) { destination = Vector3.zero; return false; }
            DeploymentFailure = $"NO CLEAR SPACE WITHIN {BastionBalance.Get(BastionSetting.DeployHeight):0.#}m OF GROUND";
            deploymentResult = BastionTransformResult.Blocked;
            // A candidate centre must leave a 1.5-radius capsule, spanning 0.5 above and below it,
            // free of world geometry. A 0.23-radius sphere swept from the current position to the
            // centre must also hit nothing, and a path under about 0.03 long counts as clear.
            return BastionFlightGeometry.FindAnchor(Body.footPosition, Body.inputBank.aimDirection, center => {
                Vector3 top = center + Vector3.up * 0.5f, bottom = center - Vector3.up * 0.5f;
                if (Physics.CheckCapsule(top, bottom, 1.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
                Vector3 lateral = center - transform.position;
                return lateral.sqrMagnitude < 0.001f || !Physics.SphereCast(transform.position, 0.18f + 0.05f, lateral.normalized, out _, lateral.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            }, out destination, NearGround);
        }
        /// <summary>
        /// Order matters here. Only the server can switch, and only while the body is alive. Asking
        /// for the current mode returns Applied without starting a cooldown, a running Toggle
        /// blocks the switch, and an anchor is needed only when entering siege.
        /// </summary>
        internal BastionTransformResult SetSiege(bool value) {
            if (!NetworkServer.active || !Alive) return BastionTransformResult.Unavailable;
            if (Sieged == value) return BastionTransformResult.Applied;
            if (Bank.Toggle > 0) return BastionTransformResult.Cooldown;
            Vector3 deploymentAnchor = Vector3.zero;
            if (value && !TryDeploymentAnchor(out deploymentAnchor)) return deploymentResult;
            // Leaving siege refunds the barrage and docks every unit before the body is reshaped.
            Sieged = value; Deploying = false; if (!value) { Bank.RefundBarrage(); DockUnits(); }
            Body.SetBuffCount(BastionContent.Anchored.buffIndex, value ? 1 : 0);
            ApplyMode(true, value ? deploymentAnchor : default(Vector3?));
            // The switch cooldown is scaled by the utility slot and starts after every successful
            // switch, in both directions.
            Bank.Toggle = Recharge(BastionDefenseRules.ModeSwitchCooldown, Body.skillLocator.utility);
            // Set only when leaving siege with PackRefillsShield enabled. Entering siege clears
            // it.
            RestoreFlightShield = !value && BastionBalance.Enabled(BastionSetting.PackRefillsShield);
            Body.RecalculateStats();
            return BastionTransformResult.Applied;
        }
        internal void ApplyMode(bool relocate, Vector3? deploymentAnchor = null) {
            if (!Body) return;
            float height = BastionVisualRules.Height(Sieged), radius = BastionVisualRules.Radius(Sieged);
            var motor = Body.characterMotor;
            // With no anchor, the capsule centre goes half its height above the foot, so the
            // bottom rests on the ground.
            Vector3 ground = Body.footPosition, destination = deploymentAnchor ?? ground + Vector3.up * (height * 0.5f);
            if (motor && motor.Motor) {
                motor.Motor.SetCapsuleDimensions(radius, height, 0f);
                // Only the server or the owning client moves the body. ForceUnground keeps the
                // motor from snapping back to the old ground during the move.
                if (relocate && (NetworkServer.active || Body.hasEffectiveAuthority)) {
                    motor.Motor.ForceUnground(0.1f);
                    motor.Motor.SetPosition(destination, true);
                    motor.velocity = Vector3.zero;
                }
            }
            var hurt = Body.mainHurtBox;
            if (hurt) {
                // The hurtbox is pinned to the root with an identity transform, so the capsule
                // centred at zero lines up with the motor capsule.
                var t = hurt.transform; t.SetParent(transform, false); t.localPosition = Vector3.zero; t.localRotation = Quaternion.identity; t.localScale = Vector3.one;
                // Any collider there is disabled first. If that collider is itself a
                // CapsuleCollider, the next GetComponent returns it and it is re-enabled with the
                // new size.
                var col = t.GetComponent<Collider>(); if (col) col.enabled = false;
                var capsule = t.GetComponent<CapsuleCollider>() ?? t.gameObject.AddComponent<CapsuleCollider>();
                capsule.enabled = true; capsule.isTrigger = false; capsule.center = Vector3.zero; capsule.radius = radius; capsule.height = height; capsule.direction = 1;
            }
            if (Body.modelLocator && Body.modelLocator.modelTransform) {
                // Lowers the model by half the height so its origin sits at the capsule bottom.
                var m = Body.modelLocator.modelTransform; m.localPosition = new Vector3(m.localPosition.x, -height * 0.5f, m.localPosition.z);
            }
            BastionVisualSizing.SetBodySize(Body, Sieged);
            // After leaving siege, repair stored by repairPulse is paid out as one heal.
            if (!Sieged && NetworkServer.active && Alive) {
                float gain = repairPulse.Flush();
                if (gain > 0) Body.healthComponent.Heal(gain, default(ProcChainMask), true);
            }
            // FixedUpdate holds a sieged body at this point. That is the destination after a move,
            // or the current position otherwise.
            Anchor = relocate ? destination : transform.position;
            Body.MarkAllStatsDirty();
            if (cameraTarget == null) cameraTarget = GetComponent<CameraTargetParams>();
            // The old camera override is removed before the new one is added, so only one is ever
            // active. Siege pulls the camera back to -11 and raises the pivot to 1.0, against -6
            // and 0.25 when mobile.
            if (cameraTarget != null) { cameraTarget.RemoveParamsOverride(cameraOverride, .35f); cameraOverride = cameraTarget.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest { priority = 1, cameraParamsData = new CharacterCameraParamsData { idealLocalCameraPos = new Vector3(0, 0, Sieged ? -11 : -6), pivotVerticalOffset = Sieged ? 1.0f : 0.25f } }, .35f); }
            // Each of the four slots takes BastionContent.Siege at the same index while sieged and
            // drops it otherwise. The override is keyed to this controller, so unsetting removes
            // only its own.
            var skills = Body.skillLocator; if (skills) { var originals = new[] { skills.primary, skills.secondary, skills.utility, skills.special }; for (int i = 0; i < 4; i++) if (originals[i]) { if (Sieged) originals[i].SetSkillOverride(this, BastionContent.Siege[i], GenericSkill.SkillOverridePriority.Replacement); else originals[i].UnsetSkillOverride(this, BastionContent.Siege[i], GenericSkill.SkillOverridePriority.Replacement); } }
        }
        CameraTargetParams cameraTarget; CameraTargetParams.CameraParamsOverrideHandle cameraOverride;
        /// <summary>
        /// With a model, each call advances pistolSequence, giving successive shots successive
        /// indices. Without one, the aim origin is used and the counter stays put.
        /// </summary>
        Vector3 Muzzle(bool laser) { var a = Model; return a ? a.Muzzle(laser, pistolSequence++) : Body.inputBank.aimOrigin; }
        /// <summary>
        /// Asks for the port of shotId + 1, the id the next Launch assigns through ++shotId. The
        /// core position is used instead when the way out of the port is blocked, or when no
        /// missile route reaches the given target.
        /// </summary>
        internal Vector3 MissileOrigin(CharacterBody target = null) { var a = Model; Vector3 origin = a ? a.MissilePort(shotId + 1u) : Body.corePosition; return BastionCombat.ClearFlight(Body.corePosition, origin) && (!target || BastionCombat.TryMissileRoute(origin, target, out _, out _)) ? origin : Body.corePosition; }

        /// <summary>
        /// Only the aim direction is taken from the caller; the origin is always replaced by the
        /// body's aim origin. A non-finite direction is dropped, and LastCombat updates only when a
        /// shot is actually fired.
        /// </summary>
        internal void Shoot(BastionAction a, Ray aim) {
            if (!NetworkServer.active || !Alive || Deploying) return;
            aim.origin = Body.inputBank.aimOrigin; if (!BastionCombat.Finite(aim.direction)) return; aim.direction.Normalize();
            if (a == BastionAction.Laser) {
                if (!Sieged || Bank.Laser > 0) return;
                CharacterBody target = BastionLaserTracker.Find(this, aim.direction); if (!target) return;
                // The laser cooldown, scaled by the primary slot, starts only after a tracked
                // target is found and before the bullet fires.
                Bank.Laser = Recharge(Bank.LaserInterval, Body.skillLocator.primary);
                Vector3 point = BastionCombat.Bullet(this, aim, Bank.LaserDamage, BastionLaserRules.Range, BastionBalance.Get(BastionSetting.LaserProc), true, out _, target);
                Emit(BastionFxKind.Laser, Muzzle(true), point);
            } else if (a == BastionAction.Pistol) {
                if (Sieged) return;
                Vector3 point = BastionCombat.Bullet(this, aim, BastionBank.NeedleDamage, BastionBalance.Get(BastionSetting.NeedleRange), BastionBalance.Get(BastionSetting.NeedleProc), false, out bool damagedEnemy);
                // Whether the needle damaged an enemy goes to the bank, hit or miss.
                Bank.LoadNeedleHit(damagedEnemy);
                Emit(BastionFxKind.Pistol, Muzzle(false), point);
            } else if (a == BastionAction.Missile) {
                if (!Sieged || Bank.Reserved > 0) return;
                CharacterBody target = BastionCombat.Select(this, BastionBalance.Get(BastionSetting.MissileRange), aim.direction);
                // No missile is spent unless a target was selected first.
                if (!target || !Bank.SpendMissile(false, out bool heavy)) return;
                Launch(target, heavy, false);
            } else return;
            LastCombat = Time.time; }

        /// <summary>
        /// Only siege mode does anything here. In mobile mode this just sends status.
        /// </summary>
        internal void ActivateSecondary() {
            if (!NetworkServer.active || !Alive) return;
            if (Sieged) {
                if (!Bank.Spend(BastionAction.Protocol, Recharge(BastionBalance.Get(BastionSetting.AegisCooldown), Body.skillLocator.secondary))) return;
                Bank.DefenseTime = BastionBalance.Get(BastionSetting.AegisDuration);
                AegisBarrier.Grant(Body.maxHealth * Bank.BarrierFraction, Body.healthComponent.fullBarrier);
                if (Bank.RenewalShield) BastionAbilityShield.Restore(this, AbilityShield.Capacity * BastionBalance.Fraction(BastionSetting.RenewalRestore));
                if (BastionBalance.Get(BastionSetting.AegisGuardian) > 0) BastionUnit.Spawn(this, -1, BastionUnitKind.Guardian, 1f, BastionBalance.Get(BastionSetting.AegisGuardian));
                // Init makes sure the ledger is linked. The voice cue is rate-limited to once per
                // 30 s per ledger and travels to clients in the effect's value as 1 or 0.
                Init(); bool voice = Ledger && Time.time >= Ledger.NextAegisVoice; if (voice) Ledger.NextAegisVoice = Time.time + 30f; Emit(BastionFxKind.Protocol, Body.corePosition, Vector3.up, value: voice ? 1f : 0f);
            }
            SendStatus();
        }

        internal void ActivateSpecial() {
            if (!NetworkServer.active || !Alive) return;
            if (Sieged) {
                // Nothing is spent unless an enemy is within warhead range.
                if (!Ready(BastionAction.Saturation) || !BastionCombat.Enemies(Body, Body.corePosition, BastionWarheadGeometry.Range).Any()) return;
                if (!Bank.Spend(BastionAction.Saturation, Recharge(BastionBalance.Get(BastionSetting.SkyfallCooldown), Body.skillLocator.special))) return;
                // If no warhead launches, the spent charge is restocked and clients are told at
                // once.
                if (!BastionWarheads.Launch(this, ref shotId)) { Bank.Restock(BastionAction.Saturation, false); SendStatus(); return; }
                LastCombat = Time.time; Emit(BastionFxKind.Saturation, Body.corePosition, Vector3.up);
            } else {
                if (!Ready(BastionAction.Redline)) return;
                // At rank 3 in the fourth upgrade track, the Redline buff lasts for the upgraded Shift
                // duration instead.
                Bank.Spend(BastionAction.Redline, Recharge(BastionBalance.Get(BastionSetting.ShiftCooldown), Body.skillLocator.special)); Bank.RedlineTime = BastionBalance.Get(Bank.Ranks[3] == 3 ? BastionSetting.UpgradedShiftDuration : BastionSetting.ShiftDuration);
                // Refills the thruster by a set fraction of its capacity.
                Bank.Thruster.Restore(Bank.Thruster.Capacity * BastionBalance.Fraction(BastionSetting.ShiftRestore));
                Emit(BastionFxKind.Redline, Body.corePosition, Vector3.up);
            }
            Body.MarkAllStatsDirty(); SendStatus();
        }
        /// <summary>
        /// Pre-incrementing gives each launched missile a new id, the same one MissileOrigin looked
        /// ahead to.
        /// </summary>
        void Launch(CharacterBody target, bool heavy, bool ultimate) => BastionCombat.Launch(this, target, MissileOrigin(target), heavy, ultimate, ++shotId);
        Run productionRun;
        /// <summary>
        /// The clock resets when the run changes or no run exists. It is fed the run stopwatch,
        /// whether that stopwatch is running, and whether the body is alive and sieged.
        /// </summary>
        float SampleProductionTime() {
            Run run = Run.instance;
            if (run != productionRun) { productionClock.Reset(); productionRun = run; }
            if (!run) { productionClock.Reset(); return 0f; }
            return productionClock.Sample(run.GetRunStopwatch(), !run.isRunStopwatchPaused, Alive && Sieged);
        }
        /// <summary>
        /// Production is sampled before the alive check, so the clock keeps following the stopwatch
        /// while the body is dead. Cooldown lengths are recomputed every tick, so changes to the
        /// slots apply at once.
        /// </summary>
        void FixedUpdate() {
            Init();
            float production = NetworkServer.active ? SampleProductionTime() : 0f;
            // beforeDefense records DefenseTime before Bank.Tick, so repairPulse can see its value
            // from the start of this tick.
            if (!Alive) return; float dt = Time.fixedDeltaTime; float beforeDefense = Bank.DefenseTime; float boostSeconds = Recharge(BastionBalance.Get(BastionSetting.BoostRefill), Body.skillLocator.secondary), aegisSeconds = Recharge(BastionBalance.Get(BastionSetting.AegisCooldown), Body.skillLocator.secondary), shiftSeconds = Recharge(BastionBalance.Get(BastionSetting.ShiftCooldown), Body.skillLocator.special), skyfallSeconds = Recharge(BastionBalance.Get(BastionSetting.SkyfallCooldown), Body.skillLocator.special);
            if (NetworkServer.active) Bank.Capacities(Body.skillLocator.secondary.bonusStockFromBody, Body.skillLocator.special.bonusStockFromBody, aegisSeconds, shiftSeconds, skyfallSeconds);
            // The owning client ticks the thruster as well as the server. Boost can run only while
            // mobile, and RedlineTime is passed as 0 in siege.
            if (NetworkServer.active || Body.hasEffectiveAuthority) Bank.Thruster.Tick(dt, BoostRequested, !Sieged && !Deploying, boostSeconds, Sieged ? 0f : Bank.RedlineTime);
            // Counts as in combat for 8 s after the last shot or missile launch.
            Bank.Tick(dt, Sieged, Time.time - LastCombat < 8, aegisSeconds, shiftSeconds, skyfallSeconds, production);
            // Stats are marked dirty only when boosting or redline changes, not on every tick.
            bool boosting = Boosting; if (boosting != lastBoost) { lastBoost = boosting; Body.MarkAllStatsDirty(); if (NetworkServer.active) SendStatus(); }
            bool red = !Sieged && Bank.RedlineTime > 0; if (red != lastRed) { lastRed = red; Body.MarkAllStatsDirty(); }
            // Holds a sieged body still at Anchor on both the server and the owning client.
            if (Sieged && Body.characterMotor) { if (Body.hasEffectiveAuthority || NetworkServer.active) { Body.characterMotor.velocity = Vector3.zero; Body.characterMotor.moveDirection = Vector3.zero; Body.characterMotor.Motor.SetPosition(Anchor, true); } }
            if (!NetworkServer.active) return;
            BastionAbilityShield.Tick(this, dt);
            AegisBarrier.Tick(dt, Body.healthComponent.fullBarrier);
            // Each buff mirrors the matching state, 1 when active and 0 otherwise.
            Body.SetBuffCount(BastionContent.AegisBarrier.buffIndex, AegisBarrier.Charge > 0f ? 1 : 0);
            Body.SetBuffCount(BastionContent.Overcharged.buffIndex, Sieged && Bank.DefenseTime > 0 ? 1 : 0);
            Body.SetBuffCount(BastionContent.Redline.buffIndex, red ? 1 : 0);
            Body.SetBuffCount(BastionContent.FlightShield.buffIndex, AbilityShieldActive ? 1 : 0);
            // The final false argument and Bank.DefenseHealFraction are passed through to
            // repairPulse as they are.
            float repair = repairPulse.Tick(dt, Sieged, Body.maxHealth, Time.time - LastHurt, false, beforeDefense, Bank.DefenseHealFraction);
            if (repair > 0) Body.healthComponent.Heal(repair, default(ProcChainMask), true);
            if (Sieged) ManageUnits();
            // Status goes out every 0.2 s, in addition to the sends after each action.
            if ((sync -= dt) <= 0) { sync = 0.2f; SendStatus(); }
        }
        /// <summary>
        /// Destroyed units are pruned first. A unit whose kind no longer matches its slot's loadout
        /// is docked. An empty slot is refilled first from the health stored when its unit was
        /// docked, which is then cleared. Otherwise a fresh unit is built only when Construction
        /// has run out, and the rebuild timer restarts after the build.
        /// </summary>
        void ManageUnits() {
            if (!Ledger) return; Units.RemoveAll(u => !u);
            for (int slot = 0; slot < Bank.Slots; slot++) {
                var unit = Units.Find(u => u.Slot == slot); var kind = (BastionUnitKind)Bank.Loadout[slot];
                if (unit && unit.Kind != kind) { unit.Dock(); unit = null; }
                if (!unit) {
                    if (Ledger.DockedHealth[slot] > 0) { BastionUnit.Spawn(this, slot, kind, Ledger.DockedHealth[slot]); Ledger.DockedHealth[slot] = 0; }
                    else if (Bank.Construction <= 0) { BastionUnit.Spawn(this, slot, kind, 1f); Bank.Construction = BastionBalance.Get(BastionSetting.DroneRebuild); }
                }
            }
        }
        /// <summary>
        /// Docks from a copy of the list, then clears the list.
        /// </summary>
        void DockUnits() { foreach (var unit in Units.ToArray()) if (unit) unit.Dock(); Units.Clear(); }
        /// <summary>
        /// The server applies the effect itself and then sends it to clients, so the host sees it
        /// without a round trip.
        /// </summary>
        internal void Emit(BastionFxKind kind, Vector3 a, Vector3 b, CharacterBody target = null, uint id = 0, float value = 0) {
            if (!NetworkServer.active) return;
            var effect = new BastionEffect { Owner = Body.netId, Target = target ? target.netId : NetworkInstanceId.Invalid, Kind = kind, A = a, B = b, Id = id, Value = value };
            effect.Apply(); effect.Send(NetworkDestination.Clients); }
        internal void SendStatus() { if (NetworkServer.active && Body) new BastionStatus(this).Send(NetworkDestination.Clients); }
        /// <summary>
        /// The model is destroyed with the body after its CharacterModel is disabled. On the
        /// server, the barrage is refunded and units are docked, as when leaving siege.
        /// </summary>
        void OnDestroy() {
            Instances.Remove(this);
            if (Body && Body.modelLocator && Body.modelLocator.modelTransform) { var model = Body.modelLocator.modelTransform; var characterModel = model.GetComponent<CharacterModel>(); if (characterModel) characterModel.enabled = false; Destroy(model.gameObject); }
            if (NetworkServer.active) { Bank.RefundBarrage(); DockUnits(); }
        }
        /// <summary>
        /// Fills in Body if it is still missing, then reports whether Init has run. The result
        /// stays false until the body has a master.
        /// </summary>
        internal BastionRequests Requests => GetComponent<BastionRequests>(); internal bool EnsureInitialized() { if (!Body) Body = GetComponent<CharacterBody>(); if (!Body) return false; Init(); return initialized; }
    }
}
