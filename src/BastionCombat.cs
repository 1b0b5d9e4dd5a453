/*
 * Server-side combat helpers for the Bastion character: team checks, target search, line-of-sight
 * and missile route tests, hitscan and laser shots, homing missiles and the skill definition that
 * reflects the controller's state. Select scores enemies and reads the controller's Reservations
 * map, which BastionDamageReservation fills as missiles are assigned, so several missiles in
 * flight spread over targets instead of overkilling one. Launch builds a BastionServerMissile, and
 * Begin reserves its damage and plots a route. Each physics tick FixedUpdate steers toward a
 * direct aim point or a lofted waypoint and re-plans or retargets when blocked. Bullet fires
 * either a narrow bullet that can ricochet or a wide piercing laser that ends in an area blast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
namespace IvoryBastion
{
    internal static class BastionCombat
    {
        /// <summary>
        /// Besides rejecting NaN and infinity, this rejects vectors of length 0.1 or less, so
        /// near-zero directions count as not finite.
        /// </summary>
        internal static bool Finite(Vector3 p) => !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z) && p.sqrMagnitude > .01f;

        /// <summary>
        /// Neutral-team bodies are never treated as opponents, even though they differ from the
        /// owner's team.
        /// </summary>
        internal static bool OpposingTeams(CharacterBody a, CharacterBody b) => a && b && a.teamComponent && b.teamComponent && a.teamComponent.teamIndex != b.teamComponent.teamIndex && b.teamComponent.teamIndex != TeamIndex.Neutral;

        internal static bool Enemy(CharacterBody a, CharacterBody b) => OpposingTeams(a, b) && b.healthComponent && b.healthComponent.alive;

        /// <summary>
        /// Distance is measured to each candidate's corePosition and compared as squared lengths,
        /// so radius 10 accepts sqrMagnitude up to 100.
        /// </summary>
        internal static IEnumerable<CharacterBody> Enemies(CharacterBody owner, Vector3 center, float radius)
        {
            float r2 = radius * radius;
            foreach (CharacterBody candidate in CharacterBody.readOnlyInstancesList)
                if (Enemy(owner, candidate) && (candidate.corePosition - center).sqrMagnitude <= r2)
                    yield return candidate;
        }

        internal static Vector3 AimPoint(CharacterBody body) => body.mainHurtBox ? body.mainHurtBox.transform.position : body.corePosition;

        /// <summary>
        /// Only world geometry blocks sight; other bodies in between do not.
        /// </summary>
        internal static bool Visible(Vector3 from, CharacterBody b) => !Physics.Linecast(from, AimPoint(b), LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

        /// <summary>
        /// A swept sphere of radius 0.12 approximates the missile. The start point is tested on its
        /// own first, because a sphere cast that begins inside a collider does not report it.
        /// </summary>
        internal static bool ClearFlight(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            if (Physics.CheckSphere(from, .12f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
            // A near-zero segment would give a meaningless normalized direction, so an unblocked
            // start point is enough.
            if (delta.sqrMagnitude < .001f) return true;
            return !Physics.SphereCast(from, .12f, delta.normalized, out _, delta.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Tries a direct line first, then vertical lifts of 2, 4 and 8 units above the start. Each
        /// lift is accepted only if both the climb and the leg from the lift to the target are
        /// clear. On failure the out waypoint is left at the 8-unit lift, and callers ignore it in
        /// that case.
        /// </summary>
        internal static bool TryMissileRoute(Vector3 from, CharacterBody target, out Vector3 waypoint, out bool loft)
        {
            waypoint = AimPoint(target); loft = false;
            if (ClearFlight(from, waypoint)) return true;
            for (int lift = 2; lift <= 8; lift *= 2)
            {
                waypoint = from + Vector3.up * lift;
                if (ClearFlight(from, waypoint) && ClearFlight(waypoint, AimPoint(target))) { loft = true; return true; }
            }
            return false;
        }

        /// <summary>
        /// Score = 10000 when reserved damage still leaves the enemy alive, plus up to ±100 for how
        /// closely it lies along the aim, minus its distance. For example, an unreserved enemy 20
        /// units straight ahead scores 10000 + 100 - 20 = 10080, which beats a fully reserved one
        /// anywhere. With avoidOverkill, fully reserved enemies are skipped outright.
        /// </summary>
        internal static CharacterBody Select(BastionController c, float radius, Vector3 aim, bool avoidOverkill = false, Vector3? source = null)
        {
            CharacterBody best = null;
            float score = float.MinValue;
            Vector3 origin = source ?? c.MissileOrigin(null);
            foreach (CharacterBody possible in Enemies(c.Body, c.Body.corePosition, radius))
            {
                // A target with no reservation reads as zero reserved damage.
                c.Reservations.TryGetValue(possible.healthComponent, out float reserved);
                float remaining = possible.healthComponent.combinedHealth + possible.healthComponent.barrier - reserved;
                if (avoidOverkill && remaining <= 0) continue;
                float candidate = (remaining > 0 ? 10000 : 0) + Vector3.Dot(aim.normalized, (AimPoint(possible) - origin).normalized) * 100 - (AimPoint(possible) - origin).magnitude;
                // The route test runs only for candidates that beat the current best, so ties keep
                // the first found. With an explicit source, such as a missile in flight, only that
                // origin counts. Otherwise a route from the body's core is also accepted when the
                // missile origin is blocked.
                if (candidate <= score || (!TryMissileRoute(origin, possible, out _, out _) && (source.HasValue || !TryMissileRoute(c.Body.corePosition, possible, out _, out _)))) continue;
                score = candidate; best = possible;
            }
            return best;
        }

        /// <summary>
        /// With pierce the shot acts as a laser: wider radius, stronger force, and only world
        /// geometry stops it, so it passes through bodies. It records every enemy it damages and
        /// the nearest impact point for a follow-up blast. Without pierce it stops at the first hit
        /// and may ricochet. The returned end is the last stopping hit point, or the full-range
        /// point if nothing stopped it.
        /// </summary>
        internal static Vector3 Bullet(BastionController c, Ray aim, float coefficient, float range, float proc, bool pierce, out bool damagedEnemy, CharacterBody lockedTarget = null)
        {
            damagedEnemy = false;
            // A locked laser target overrides the player's aim and points the ray straight at the
            // tracker's point on that body.
            if (pierce && lockedTarget) aim.direction = (BastionLaserTracker.Point(lockedTarget) - aim.origin).normalized;
            Vector3 end = aim.origin + aim.direction * range;
            CharacterBody struck = null;
            bool dealt = false;
            HashSet<HealthComponent> laserVictims = pierce ? new HashSet<HealthComponent>() : null;
            Vector3 impact = end; float nearestImpact = float.PositiveInfinity; bool hitSurface = false;
            BulletAttack attack = new BulletAttack { owner = c.gameObject, weapon = c.gameObject, origin = aim.origin, aimVector = aim.direction, bulletCount = 1, damage = c.Body.damage * coefficient, force = pierce ? 600 : 30, maxDistance = range, minSpread = 0, maxSpread = 0, radius = pierce ? .55f : .28f, procCoefficient = proc, isCrit = c.Body.RollCrit(), smartCollision = true, hitMask = LayerIndex.CommonMasks.bullet, stopperMask = pierce ? LayerIndex.world.mask : LayerIndex.CommonMasks.bullet, falloffModel = BulletAttack.FalloffModel.None };
            attack.hitCallback = delegate (BulletAttack bullet, ref BulletAttack.BulletHit hit)
            {
                HealthComponent victim = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
                bool enemy = victim && BastionCombat.Enemy(c.Body, victim.body);
                // Health plus barrier is captured before the default callback applies damage, so a
                // drop afterward shows this hit actually hurt the enemy.
                float before = victim ? victim.combinedHealth + victim.barrier : 0;
                // Friendly bodies are skipped here, so only enemy or world hits can become the
                // laser's impact point.
                if (pierce && (enemy || !victim))
                {
                    float rangeSqr = (hit.point - aim.origin).sqrMagnitude;
                    if (rangeSqr < nearestImpact) { nearestImpact = rangeSqr; impact = hit.point; hitSurface = true; }
                    if (enemy) laserVictims.Add(victim);
                }
                bool continues = BulletAttack.defaultHitCallback(bullet, ref hit);
                // For a piercing shot end moves only when the bullet is stopped, which happens
                // only on world geometry.
                if (!continues || !pierce) end = hit.point;
                if (enemy && victim && victim.combinedHealth + victim.barrier < before)
                {
                    dealt = true;
                    if (!struck) struck = victim.body;
                }
                return continues;
            };
            attack.Fire();
            // If the bullet missed the locked target, the shared rules can decide to apply the
            // laser's damage directly. The direct hit also fires the global on-hit events, so item
            // effects still trigger.
            if (pierce && lockedTarget)
            {
                HealthComponent victim = lockedTarget.healthComponent;
                Vector3 pierceTo = BastionLaserTracker.Point(lockedTarget);
                if (BastionLaserRules.NeedsFallback(Enemy(c.Body, lockedTarget), laserVictims.Contains(victim), !Physics.Linecast(aim.origin, pierceTo, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)))
                {
                    float before = victim.combinedHealth + victim.barrier;
                    DamageInfo damage = new DamageInfo { attacker = c.gameObject, inflictor = c.gameObject, damage = c.Body.damage * coefficient, crit = attack.isCrit, position = pierceTo, force = aim.direction * 600, procCoefficient = proc, procChainMask = default };
                    victim.TakeDamage(damage);
                    if (GlobalEventManager.instance) { GlobalEventManager.instance.OnHitEnemy(damage, victim.gameObject); GlobalEventManager.instance.OnHitAll(damage, victim.gameObject); }
                    // Adding the victim here keeps the area blast below from damaging it a second
                    // time.
                    laserVictims.Add(victim); dealt |= victim.combinedHealth + victim.barrier < before;
                    float rangeSqr = (pierceTo - aim.origin).sqrMagnitude;
                    if (rangeSqr < nearestImpact) { nearestImpact = rangeSqr; impact = pierceTo; hitSurface = true; }
                }
            }
            damagedEnemy = dealt;
            // The area blast runs only on the server and only when the laser struck something. Its
            // filter excludes every enemy the beam already damaged, so the beam and the blast
            // never double-hit a victim.
            if (pierce && hitSurface && NetworkServer.active)
            {
                new BlastAttack { attacker = c.gameObject, inflictor = c.gameObject, teamIndex = c.Body.teamComponent.teamIndex, position = impact, radius = BastionBank.LaserBlastRadius, baseDamage = c.Body.damage * coefficient, baseForce = 600, procCoefficient = proc, crit = attack.isCrit, falloffModel = BlastAttack.FalloffModel.None, attackerFiltering = AttackerFiltering.NeverHitSelf, filterCallback = delegate (BlastAttack.BlastAttackFilterStruct hit) { return !laserVictims.Contains(hit.healthComponent); } }.Fire();
                c.Emit(BastionFxKind.LaserImpact, impact, Vector3.up, null, 0, 0);
            }
            // Ricochet needs a non-laser shot that damaged an enemy, rank 3 in the fourth upgrade
            // slot and an active redline timer. It picks the first other enemy near the struck one
            // that is visible from it.
            if (!pierce && struck && c.Bank.Ranks[3] == 3 && c.Bank.RedlineTime > 0)
            {
                CharacterBody target = Enemies(c.Body, struck.corePosition, BastionBalance.Get(BastionSetting.RicochetRange)).FirstOrDefault(x => x != struck && Visible(struck.corePosition, x));
                if (target)
                {
                    new BulletAttack { owner = c.gameObject, origin = struck.corePosition, aimVector = (target.corePosition - struck.corePosition).normalized, damage = c.Body.damage * BastionBalance.Fraction(BastionSetting.RicochetDamage), maxDistance = BastionBalance.Get(BastionSetting.RicochetRange), procCoefficient = BastionBalance.Get(BastionSetting.RicochetProc), hitMask = LayerIndex.CommonMasks.bullet, stopperMask = LayerIndex.CommonMasks.bullet, radius = .2f, smartCollision = true }.Fire();
                    c.Emit(BastionFxKind.Pistol, struck.corePosition, target.corePosition, null, 0, 0);
                }
            }
            return end;
        }

        /// <summary>
        /// All fields are set before Begin, because Begin reserves damage and plots the course
        /// using them.
        /// </summary>
        internal static void Launch(BastionController owner, CharacterBody target, Vector3 at, bool heavy, bool ultimate, uint id)
        {
            var projectile = new GameObject("BastionServerMissile") { transform = { position = at } };
            var home = projectile.AddComponent<BastionServerMissile>(); home.Owner = owner; home.Target = target; home.Heavy = heavy; home.Id = id; home.Damage = owner.Body.damage * BastionBank.MissileDamage(heavy, ultimate);
            home.Begin();
        }

        /// <summary>
        /// Blasts have no falloff, so every body in the radius takes full damage. Crit is rolled
        /// once per blast from the owner's body.
        /// </summary>
        internal static void Blast(GameObject attacker, CharacterBody owner, Vector3 at, float damage, float radius, float proc)
        {
            new BlastAttack { attacker = attacker, inflictor = attacker, teamIndex = owner.teamComponent.teamIndex, position = at, radius = radius, baseDamage = damage, baseForce = 250, procCoefficient = proc, crit = owner.RollCrit(), falloffModel = BlastAttack.FalloffModel.None, attackerFiltering = AttackerFiltering.NeverHitSelf }.Fire();
        }
    }

    /// <summary>
    /// Holds at most one damage reservation. Assign releases any previous one first, so
    /// re-targeting never leaves stale reserved damage on the old target.
    /// </summary>
    internal sealed class BastionDamageReservation
    {
        private BastionController owner;
        private HealthComponent target;
        private float damage;

        internal void Assign(BastionController source, CharacterBody victim, float amount)
        {
            Release();
            if (!source || !victim || !victim.healthComponent) return;
            owner = source; target = victim.healthComponent;
            // Armor is applied up front so Select compares reserved damage against the target's
            // health and barrier.
            damage = BastionBank.PredictedDamage(amount, victim.armor);
            owner.Reservations.TryGetValue(target, out float reserved);
            owner.Reservations[target] = reserved + damage;
        }

        internal void Release()
        {
            // Subtracts only this instance's share, because several missiles may reserve the same
            // target. Example: 50 reserved in total, this one 30, leaves 20. A remainder below
            // 0.01 removes the entry so float leftovers do not linger.
            if (owner && target != null && owner.Reservations.TryGetValue(target, out float reserved))
            {
                float restored = Mathf.Max(0, reserved - damage);
                if (restored < .01f) owner.Reservations.Remove(target); else owner.Reservations[target] = restored;
            }
            target = null; owner = null; damage = 0;
        }
    }

    /// <summary>
    /// Exists only on the server: Launch creates it, and visuals reach clients only through
    /// Owner.Emit calls keyed by Id.
    /// </summary>
    public sealed class BastionServerMissile : MonoBehaviour
    {
        internal BastionController Owner; internal CharacterBody Target; internal bool Heavy; internal uint Id; internal float Damage;
        private readonly BastionDamageReservation reservation = new BastionDamageReservation();
        /// <summary>
        /// loft means the missile is heading to waypoint rather than to the target. routeCheck
        /// counts down to the next line-of-sight recheck. impacted suppresses the end effect when
        /// the missile explodes.
        /// </summary>
        private float age, routeCheck; private Vector3 waypoint; private bool loft, impacted;
        internal void Begin() { reservation.Assign(Owner, Target, Damage); Course(true); }

        /// <summary>
        /// Returns false if the target is gone or no route exists. Every successful call re-emits
        /// the flight effect, so clients redraw the path after each re-plan. At launch, a target
        /// farther than 8 units (squared distance over 64) with a clear direct line still gets a
        /// 1.5-unit climb when both legs are clear.
        /// </summary>
        private bool Course(bool launch)
        {
            if (!Target || !BastionCombat.TryMissileRoute(transform.position, Target, out waypoint, out loft)) return false;
            if (launch && !loft && (BastionCombat.AimPoint(Target) - transform.position).sqrMagnitude > 64)
            {
                Vector3 climb = transform.position + Vector3.up * 1.5f;
                if (BastionCombat.ClearFlight(transform.position, climb) && BastionCombat.ClearFlight(climb, BastionCombat.AimPoint(Target))) { waypoint = climb; loft = true; }
            }
            Owner.Emit(Heavy ? BastionFxKind.HeavyMissile : BastionFxKind.Missile, transform.position, loft ? waypoint : BastionCombat.AimPoint(Target), Target, Id, loft ? 1 : 0);
            return true;
        }

        /// <summary>
        /// Range is the missile range plus 10. The reservation is released before selecting so this
        /// missile's own share does not count against its current target. A target that others have
        /// not already doomed is preferred, with any reachable enemy as a fallback.
        /// </summary>
        private bool Retarget()
        {
            float range = BastionBalance.Get(BastionSetting.MissileRange) + 10;
            reservation.Release();
            Target = BastionCombat.Select(Owner, range, Owner.Body.inputBank.aimDirection, true, transform.position) ?? BastionCombat.Select(Owner, range, Owner.Body.inputBank.aimDirection, false, transform.position);
            if (!Target) return false;
            reservation.Assign(Owner, Target, Damage);
            return Course(false);
        }

        private void FixedUpdate()
        {
            // The lifetime limit and the owner's death both end the missile without an impact.
            float dt = Time.fixedDeltaTime; age += dt;
            if (!Owner || !Owner.Alive || age > BastionFlightGeometry.MissileLifetime) { Destroy(gameObject); return; }
            if (!BastionCombat.Enemy(Owner.Body, Target) && !Retarget()) { Destroy(gameObject); return; }
            Vector3 from = transform.position, aim = BastionCombat.AimPoint(Target); routeCheck -= dt;
            // While flying direct, the route is rechecked every 0.15 s. A blocked line first tries
            // a new course, which may loft, and then a new target. Aim is re-read because either
            // step can change the target.
            if (routeCheck <= 0 && !loft) { routeCheck = .15f; if (!BastionCombat.ClearFlight(from, aim) && !Course(false) && !Retarget()) { Destroy(gameObject); return; } aim = BastionCombat.AimPoint(Target); }
            Vector3 to = BastionFlightGeometry.Step(from, loft ? waypoint : aim, Heavy, dt);
            // Passing within 0.9 of the aim point snaps the step onto it, so a fast step cannot
            // overshoot the target.
            bool touchesAim = BastionFlightGeometry.CrossesTarget(from, to, aim, .9f);
            if (touchesAim) to = aim;
            // On hitting world geometry the missile stays in place this tick if it can re-plan. It
            // explodes at the hit point only when both re-plan and retarget fail.
            if (Physics.Linecast(from, to, out RaycastHit hit, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) { if (Course(false) || Retarget()) return; Impact(hit.point); return; }
            transform.position = to;
            if (touchesAim) { Impact(aim); return; }
            // Reaching within 0.1 of the waypoint ends the loft, and the next tick steers at the
            // target.
            if (loft && (to - waypoint).sqrMagnitude < .01f) loft = false;
        }

        private void Impact(Vector3 at) { impacted = true; BastionCombat.Blast(Owner.gameObject, Owner.Body, at, Damage, BastionBank.MissileRadius(Heavy), BastionBalance.Get(Heavy ? BastionSetting.HeavyProc : BastionSetting.MissileProc)); Owner.Emit(Heavy ? BastionFxKind.HeavyImpact : BastionFxKind.Impact, at, Vector3.up, null, Id, 0); Destroy(gameObject); }
        /// <summary>
        /// Runs on every destroy path, so the reservation is always released. A missile that ends
        /// without exploding tells clients to remove its visual.
        /// </summary>
        private void OnDestroy() { reservation.Release(); if (!impacted && Owner && NetworkServer.active) Owner.Emit(BastionFxKind.MissileEnd, transform.position, Vector3.zero, null, Id, 0); }
    }

    public sealed class BastionSkillDef : SkillDef
    {
        public BastionAction Action;
        /// <summary>
        /// A skill is ready when the controller allows the action now, or when its request buffer
        /// still accepts input for it.
        /// </summary>
        public override bool IsReady(GenericSkill s)
        {
            BastionController c = s.characterBody ? s.characterBody.GetComponent<BastionController>() : null;
            return c && (c.Ready(Action) || (c.Requests?.AllowInput(Action) ?? false));
        }
        public override bool CanExecute(GenericSkill s) => IsReady(s) && base.CanExecute(s);
        public override void OnFixedUpdate(GenericSkill s, float dt)
        {
            BastionController c = s.characterBody ? s.characterBody.GetComponent<BastionController>() : null;
            if (!c) return;
            // Boost's maximum stock follows the thruster's current capacity, which can differ from
            // the base value GetMaxStock reports.
            if (Action == BastionAction.Boost) s.OverrideMaxStock(c.Bank.Thruster.Capacity);
            // Laser shows one charge exactly when it is ready. Other actions mirror the bank's own
            // stock.
            s.stock = Action == BastionAction.Laser ? (IsReady(s) ? 1 : 0) : c.Bank.Stock(Action);
            // A buffered input counts as one charge so the skill can still execute.
            if (s.stock == 0 && (c.Requests?.AllowInput(Action) ?? false)) s.stock = 1;
            // The stopwatch is the interval minus the controller's remaining cooldown, so the HUD
            // shows the real progress. With an 8 s interval and 3 s left, it shows 5 s elapsed.
            s.rechargeStopwatch = Mathf.Max(0, s.CalculateFinalRechargeInterval() - c.Cooldown(Action));
        }
        /// <summary>
        /// Falls back to 3 when the body or controller is missing.
        /// </summary>
        public override int GetMaxStock(GenericSkill s) => Action == BastionAction.Boost ? (s.characterBody ? s.characterBody.GetComponent<BastionController>()?.Bank.ThrusterBaseCapacity ?? 3 : 3) : base.GetMaxStock(s);
        public override float GetRechargeInterval(GenericSkill s) { BastionController c = s.characterBody ? s.characterBody.GetComponent<BastionController>() : null; return c ? c.Interval(Action) : baseRechargeInterval; }
    }
}
