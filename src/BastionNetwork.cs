/*
 * Runs server-side drone units that a Bastion owner summons, and tracks numbered transform
 * requests and their replies. BastionTransformSync issues nonzero, wrap-safe request ids and keeps
 * only the newest reply, so a caller can tell when its own request has been answered.
 * BastionUnit.Spawn summons a drone near its owner, derives its stats from the owner's body and
 * adds it to owner.Units. FixedUpdate then runs the drone's role on timers and sends
 * BastionUnitStats to clients once per second. It docks the drone, storing its health fraction,
 * once the owner stops sieging or the lifetime ends. BastionUnitRules maps each kind to balance
 * settings, and BastionUnitVisual animates the rig that BuildModel attaches.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using R2API.Networking.Interfaces;

namespace IvoryBastion {
	internal sealed class BastionTransformSync {
		internal uint ReplyId { get; private set; }
		internal BastionTransformResult Result { get; private set; }
		internal const float Timeout = 8f;
		private uint sequence;
		/// <summary>
		/// Siege true means entering siege, so it reads the deploy duration; false reads the pack
		/// duration.
		/// </summary>
		internal static float Duration(bool siege) => BastionBalance.Get(siege ? BastionSetting.DeployDuration : BastionSetting.PackDuration);
		/// <summary>
		/// Wrap-safe ordering: the signed difference is positive when a is ahead of b. For example,
		/// a = 1 and b = uint.MaxValue gives 2, so 1 counts as newer after the wrap, while equal
		/// ids give 0 and are not newer.
		/// </summary>
		private static bool Newer(uint a, uint b) => unchecked((int)(a - b) > 0);
		/// <summary>
		/// Catches up to the last reply id first, so a new request is never numbered at or behind
		/// an id that has already been answered. Zero is skipped because ReceiveReply and HasReply
		/// treat 0 as "no id". For example, uint.MaxValue + 1 wraps to 0 and becomes 1.
		/// </summary>
		internal uint NextRequest() {
			if (Newer(ReplyId, sequence)) sequence = ReplyId;
			sequence++;
			if (sequence == 0) sequence = 1;
			return sequence;
		}
		internal void ReceiveReply(uint id, BastionTransformResult result) {
			// Ignores id 0, None and any result value past Interrupted, so only a final, known
			// outcome is stored.
			if (id == 0 || result == BastionTransformResult.None || result > BastionTransformResult.Interrupted) return;
			// Once a reply is stored, duplicates and older ids are dropped. While ReplyId is still
			// 0, the first valid reply is taken whatever its id.
			if (ReplyId != 0 && (id == ReplyId || !Newer(id, ReplyId))) return;
			ReplyId = id;
			Result = result;
		}
		internal bool HasReply(uint id) => id != 0 && ReplyId == id && Result != BastionTransformResult.None;
		/// <summary>
		/// A reply that is not Applied releases at once. An Applied reply releases only after the
		/// body's real siege state matches the one requested: with requested true and actual still
		/// false, this stays false until the state flips.
		/// </summary>
		internal bool CanRelease(uint id, bool requestedSiege, bool actualSiege) =>
			HasReply(id) && (Result != BastionTransformResult.Applied || requestedSiege == actualSiege);
		/// <summary>
		/// Turns a failure result into HUD text. Any other result gives an empty string. "0.#"
		/// drops a trailing zero, so 3 prints as "3" and 2.5 prints as "2.5".
		/// </summary>
		internal static string Notice(BastionTransformResult result) {
			switch (result) {
				case BastionTransformResult.Cooldown: return "TRANSFORM RECHARGING";
				case BastionTransformResult.TooHigh: return "TOO HIGH: DEPLOY WITHIN " + BastionBalance.Get(BastionSetting.DeployHeight).ToString("0.#") + "m OF SOLID GROUND";
				case BastionTransformResult.Blocked: return "NO CLEAR SPACE WITHIN " + BastionBalance.Get(BastionSetting.DeployHeight).ToString("0.#") + "m OF GROUND";
				case BastionTransformResult.Interrupted: return "TRANSFORMATION INTERRUPTED";
				case BastionTransformResult.Unavailable: return "TRANSFORMATION UNAVAILABLE";
				default: return "";
			}
		}
	}
public sealed class BastionUnit : MonoBehaviour {
	internal BastionController Owner;
	public BastionUnitKind Kind; internal int Slot = -1;
	/// <summary>
	/// expires of 0 means no lifetime. attack, pulse and sync are next-action times compared with
	/// Time.time. docking makes Dock run once and tells OnDestroy that the removal was planned.
	/// </summary>
	private CharacterBody body; private float expires, attack, pulse, sync; private bool docking;
	internal static void Spawn(BastionController owner, int slot, BastionUnitKind kind, float health, float lifetime = 0) {
		if (!NetworkServer.active || !owner || !owner.Alive) return;
		// Places the drone at slot * 120 + 50 degrees around the owner, 4 m out and 2 m up. Slots
		// 0, 1 and 2 land at 50, 170 and 290 degrees, evenly spread.
		var position = owner.Body.corePosition + Quaternion.Euler(0, slot * 120 + 50, 0) * Vector3.forward * 4 + Vector3.up * 2;
		var master = new MasterSummon {
			masterPrefab = BastionContent.UnitMasters[(byte)kind], position = position, rotation = owner.transform.rotation,
			summonerBodyObject = owner.gameObject, teamIndexOverride = owner.Body.teamComponent.teamIndex, ignoreTeamMemberLimit = true, useAmbientLevel = false
		}.Perform();
		if (!master) return;
		var body = master.GetBody(); if (!body) return;
		var unit = body.GetComponent<BastionUnit>(); unit.Owner = owner; unit.Slot = slot;
		unit.expires = lifetime > 0 ? Time.time + lifetime : 0;
		owner.Units.Add(unit);
		// Max health is the owner's max health times the kind multiplier. Level growth and regen
		// are zeroed, so stats come only from these values.
		body.baseMaxHealth = owner.Body.maxHealth * BastionUnitRules.HealthMultiplier(kind);
		body.levelMaxHealth = 0; body.baseDamage = owner.Body.damage; body.levelDamage = 0; body.baseRegen = 0; body.levelRegen = 0;
		body.baseArmor = BastionUnitRules.Armor(kind); body.levelArmor = 0;
		// health is a fraction clamped to 0.01–1, so a drone never spawns dead or above full. A
		// docked fraction of 0.4 on a 500 max-health body gives 200 HP.
		body.RecalculateStats(); body.healthComponent.Networkhealth = body.maxHealth * Mathf.Clamp(health, 0.01f, 1);
	}
	private void Start() {
		body = GetComponent<CharacterBody>();
		// Batch mode renders nothing, so the procedural model is skipped there.
		if (!Application.isBatchMode) BuildModel();
	}
	/// <summary>
	/// Fallback for a body whose Owner is unset: it follows the minion ownership to the owner
	/// master's body and takes its BastionController.
	/// </summary>
	private void Resolve() {
		if (Owner || !body || !body.master || !body.master.minionOwnership) return;
		var master = body.master.minionOwnership.ownerMaster;
		if (master && master.GetBody()) Owner = master.GetBody().GetComponent<BastionController>();
	}
	// Record each drone's HP on re-siege and deploy: without a store, a rebuild would hand back a full
	// fleet and the injured-drone logistics would have no persistence between continuous deploys.
	internal void Dock() {
		if (!NetworkServer.active || docking) return; docking = true;
		if (Owner) {
			if (Slot >= 0 && Owner.Ledger && body && body.healthComponent.alive)
				Owner.Ledger.DockedHealth[Slot] = body.healthComponent.health / body.healthComponent.fullHealth;
			Owner.Units.Remove(this);
		}
		var master = body ? body.master : null;
		// Destroys the summoned master as well, so no master is left behind without its body.
		NetworkServer.Destroy(gameObject); if (master) NetworkServer.Destroy(master.gameObject);
	}
	private void FixedUpdate() {
		if (!NetworkServer.active || !body) return;
		// Docks when the owner is missing, dead or out of siege. Because && binds tighter than ||,
		// the lifetime is checked only when expires > 0.
		Resolve(); if (!Owner || !Owner.Alive || !Owner.Sieged || expires > 0 && Time.time >= expires) { Dock(); return; }
		if (!body.healthComponent.alive) return;
		// Once per second the server sends the drone's base stats, so clients apply the same
		// level-free health and damage.
		if (Time.time >= sync) {
			sync = Time.time + 1;
			new BastionUnitStats { Unit = body.netId, Owner = Owner.Body.netId, Health = body.baseMaxHealth,
				Damage = body.baseDamage, Slot = Slot }.Send(R2API.Networking.NetworkDestination.Clients);
		}
		var delta = Owner.Body.corePosition - transform.position;
		// Leash: past 30 m (compared squared, 900), the rigidbody is sent straight back toward the
		// owner at 12 m/s.
		if (delta.sqrMagnitude > 30 * 30 && body.rigidbody) body.rigidbody.velocity = delta.normalized * 12;
		if (Time.time >= attack) {
			// Interceptors get 1 second here, but a successful Intercept overwrites attack with
			// InterceptorCooldown.
			attack = Time.time + BastionUnitRules.ShotInterval(Kind);
			if (Kind == BastionUnitKind.Repair) {
				var range = BastionBalance.Get(BastionSetting.RepairRange);
				// Picks the ally in range with the lowest health fraction. RepairPriority returns
				// infinity for full, zero or invalid health, which removes those allies. 30/100
				// (0.3) wins over 80/100 (0.8).
				var patient = CharacterBody.readOnlyInstancesList
					.Where(b => b && b.teamComponent && b.teamComponent.teamIndex == body.teamComponent.teamIndex &&
						b.healthComponent && b.healthComponent.alive && (b.corePosition - body.corePosition).sqrMagnitude < range * range &&
						BastionUnitRules.RepairPriority(b.healthComponent.health, b.healthComponent.fullHealth) < float.PositiveInfinity)
					.OrderBy(b => BastionUnitRules.RepairPriority(b.healthComponent.health, b.healthComponent.fullHealth)).FirstOrDefault();
				if (patient && patient.healthComponent.health < patient.healthComponent.fullHealth && BastionBalance.Get(BastionSetting.RepairHealing) > 0) {
					// RoleSummary shows RepairHealing as a per-second percentage. Multiplying by
					// RepairInterval scales it to one pulse, so a 2 s interval heals twice the
					// per-second amount.
					patient.healthComponent.Heal(patient.maxHealth * BastionBalance.Fraction(BastionSetting.RepairHealing) * BastionBalance.Get(BastionSetting.RepairInterval), default, true);
					Owner.Emit(BastionFxKind.Repair, body.corePosition, patient.corePosition);
				}
			} else if (Kind == BastionUnitKind.Interceptor) Intercept();
			else {
				var range = BastionUnitRules.ShotRange(Kind);
				// Targets the nearest enemy within ShotRange that passes the visibility check.
				var target = BastionCombat.Enemies(body, body.corePosition, range).Where(b => BastionCombat.Visible(body.corePosition, b)).OrderBy(b => (b.corePosition - body.corePosition).sqrMagnitude).FirstOrDefault();
				if (target) {
					var origin = body.corePosition;
					// No falloff, so damage is the owner's damage times the kind's ratio at any
					// distance. Crits are rolled from the owner's body.
					new BulletAttack { owner = gameObject, weapon = gameObject, origin = origin, aimVector = (target.corePosition - origin).normalized,
						damage = Owner.Body.damage * BastionUnitRules.ShotDamage(Kind), maxDistance = range,
						procCoefficient = BastionBalance.Get(BastionSetting.DroneProc), radius = .3f, hitMask = LayerIndex.CommonMasks.bullet,
						stopperMask = LayerIndex.CommonMasks.bullet, isCrit = Owner.Body.RollCrit(), falloffModel = BulletAttack.FalloffModel.None }.Fire();
					Owner.Emit(BastionFxKind.UnitShot, origin, target.corePosition);
				}
			}
		}
		// Guardians pulse on their own timer, separate from attack, so they also shoot through the
		// bullet branch above. The scan uses the larger of pull radius and taunt range, so one
		// query serves both effects.
		if (Kind == BastionUnitKind.Guardian && Time.time >= pulse) {
			pulse = Time.time + BastionBalance.Get(BastionSetting.BulwarkPulse); Owner.Emit(BastionFxKind.Guardian, body.corePosition, Vector3.up);
			foreach (var enemy in BastionCombat.Enemies(body, body.corePosition, Mathf.Max(BastionBalance.Get(BastionSetting.BulwarkPullRadius), BastionBalance.Get(BastionSetting.BulwarkTauntRange))).ToArray()) {
				if (!BastionCombat.Visible(body.corePosition, enemy)) continue;
				// Bosses are not pulled, but they can still be stunned inside the pull radius.
				if ((enemy.corePosition - body.corePosition).sqrMagnitude < BastionBalance.Get(BastionSetting.BulwarkPullRadius) * BastionBalance.Get(BastionSetting.BulwarkPullRadius)) {
					if (!enemy.isBoss) {
						var pull = (body.corePosition - enemy.corePosition).normalized * BastionBalance.Get(BastionSetting.BulwarkPullForce);
						// Motor-driven enemies get velocity added. Physics-only enemies get an
						// instant velocity change instead.
						if (enemy.characterMotor) enemy.characterMotor.velocity += pull; else if (enemy.rigidbody) enemy.rigidbody.AddForce(pull, ForceMode.VelocityChange);
					}
					var stun = enemy.GetComponent<SetStateOnHurt>(); if (stun && stun.canBeStunned && BastionBalance.Get(BastionSetting.BulwarkStun) > 0) stun.SetStun(BastionBalance.Get(BastionSetting.BulwarkStun));
				}
				// Taunt: every BaseAI on the enemy's master is pointed at this drone and held for
				// BulwarkTauntDuration.
				if (enemy.master && BastionBalance.Get(BastionSetting.BulwarkTauntDuration) > 0 && (enemy.corePosition - body.corePosition).sqrMagnitude <= BastionBalance.Get(BastionSetting.BulwarkTauntRange) * BastionBalance.Get(BastionSetting.BulwarkTauntRange))
					foreach (var ai in enemy.master.GetComponents<RoR2.CharacterAI.BaseAI>()) { ai.currentEnemy.gameObject = gameObject; ai.currentEnemy.bestHurtBox = body.mainHurtBox; ai.enemyAttention = BastionBalance.Get(BastionSetting.BulwarkTauntDuration); }
			}
		}
	}
	/// <summary>
	/// Destroys the nearest deletable projectile of another team within InterceptorRange. The
	/// longer cooldown applies only when a projectile was actually removed; otherwise the 1 s retry
	/// set in FixedUpdate stands.
	/// </summary>
	private void Intercept() {
		var candidates = GameObject.FindObjectsOfType<RoR2.Projectile.ProjectileController>(); float range = BastionBalance.Get(BastionSetting.InterceptorRange);
		var projectile = candidates.Where(p => p && p.teamFilter && p.teamFilter.teamIndex != body.teamComponent.teamIndex && !p.cannotBeDeleted && ((p.transform.position - body.corePosition).sqrMagnitude < range * range)).OrderBy(p => (p.transform.position - body.corePosition).sqrMagnitude).FirstOrDefault();
		if (projectile) { Owner.Emit(BastionFxKind.Intercept, body.corePosition, projectile.transform.position); NetworkServer.Destroy(projectile.gameObject); attack = Time.time + BastionBalance.Get(BastionSetting.InterceptorCooldown); }
	}
	/// <summary>
	/// Hides every existing renderer and builds the drone rig. The CharacterModel is pointed at the
	/// new renderer infos with item displays stripped. BastionUnitVisual keeps the hidden renderers
	/// off each frame.
	/// </summary>
	private void BuildModel() {
		var locator = body.modelLocator; if (!locator || !locator.modelTransform) return; var modelBase = locator.modelTransform;
		var originChild = modelBase.GetComponent<CharacterModel>(); var hidden = modelBase.GetComponentsInChildren<Renderer>();
		foreach (var r in hidden) r.enabled = false; var infos = new List<CharacterModel.RendererInfo>();
		var rig = BastionModel.Rig(modelBase.gameObject, "unit_" + Kind.ToString().ToLowerInvariant(), 1, infos, out var bones);
		if (originChild) { originChild.baseRendererInfos = infos.ToArray(); originChild.itemDisplayRuleSet = null; originChild.DisableAllItemDisplays(); }
		var visual = gameObject.AddComponent<BastionUnitVisual>(); visual.Rig = rig; visual.Bones = bones; visual.Hidden = hidden;
	}
	/// <summary>
	/// A drone destroyed without Dock, such as a killed one, raises Owner.Bank.Construction to at
	/// least DroneRebuild. Max keeps any larger value already there.
	/// </summary>
	private void OnDestroy() { if (NetworkServer.active && Owner) { Owner.Units.Remove(this); if (!docking && Slot >= 0) Owner.Bank.Construction = Mathf.Max(Owner.Bank.Construction, BastionBalance.Get(BastionSetting.DroneRebuild)); } }
}
internal static class BastionUnitRules {
	// Data-driven stats: unit kinds keep their identity, while every health, armour, damage, range or
	// cadence variant resolves through the balance registry.
	internal static float HealthMultiplier(BastionUnitKind kind) => BastionBalance.Get(kind == BastionUnitKind.Guardian ? BastionSetting.BulwarkHealth : kind == BastionUnitKind.Gunner ? BastionSetting.GunnerHealth : kind == BastionUnitKind.Interceptor ? BastionSetting.InterceptorHealth : BastionSetting.RepairHealth);
	internal static float Armor(BastionUnitKind kind) => BastionBalance.Get(kind == BastionUnitKind.Guardian ? BastionSetting.BulwarkArmor : kind == BastionUnitKind.Gunner ? BastionSetting.GunnerArmor : kind == BastionUnitKind.Interceptor ? BastionSetting.InterceptorArmor : BastionSetting.RepairArmor);
	/// <summary>
	/// Interceptors fall through to 1 second, their retry interval while no projectile is in range.
	/// </summary>
	internal static float ShotInterval(BastionUnitKind kind) => kind == BastionUnitKind.Gunner ? BastionBalance.Get(BastionSetting.GunnerInterval) : kind == BastionUnitKind.Repair ? BastionBalance.Get(BastionSetting.RepairInterval) : kind == BastionUnitKind.Guardian ? BastionBalance.Get(BastionSetting.BulwarkInterval) : 1;
	/// <summary>
	/// Repair and Interceptor drones fire no bullets, so their ratio is 0.
	/// </summary>
	internal static float ShotDamage(BastionUnitKind kind) => kind == BastionUnitKind.Gunner ? BastionBalance.Fraction(BastionSetting.GunnerDamage) : kind == BastionUnitKind.Guardian ? BastionBalance.Fraction(BastionSetting.BulwarkDamage) : 0;
	internal static float ShotRange(BastionUnitKind kind) => kind == BastionUnitKind.Gunner ? BastionBalance.Get(BastionSetting.GunnerRange) : kind == BastionUnitKind.Guardian ? BastionBalance.Get(BastionSetting.BulwarkRange) : 0;
	/// <summary>
	/// Returns health / maximum only for strictly partial, finite health, so 50/200 gives 0.25.
	/// Full, zero, negative or non-finite values give infinity, which marks the body as not needing
	/// repair.
	/// </summary>
	internal static float RepairPriority(float health, float maximum) =>
		float.IsNaN(health) || float.IsInfinity(health) || float.IsNaN(maximum) || float.IsInfinity(maximum) ? float.PositiveInfinity :
		maximum > 0 && health > 0 && health < maximum ? health / maximum : float.PositiveInfinity;
	internal static string RoleSummary(BastionUnitKind kind) {
		switch (kind) {
			case BastionUnitKind.Guardian: return "DEFENSE / PULL + STUN";
			// Shows damage divided by interval, so a damage of 60 every 0.5 s displays as "120".
			case BastionUnitKind.Gunner: return "DAMAGE / " + (BastionBalance.Get(BastionSetting.GunnerDamage) / BastionBalance.Get(BastionSetting.GunnerInterval)).ToString("0.#") + "% PER SEC / " + BastionBalance.Get(BastionSetting.GunnerRange).ToString("0.#") + "m";
			case BastionUnitKind.Interceptor: return "PROJECTILE DEFENSE / " + BastionBalance.Get(BastionSetting.InterceptorRange).ToString("0.#") + "m";
			default: return "HEALING / " + BastionBalance.Get(BastionSetting.RepairHealing).ToString("0.#") + "% PER SEC / " + BastionBalance.Get(BastionSetting.RepairRange).ToString("0.#") + "m";
		}
	}
}
public sealed class BastionUnitStats : INetMessage {
	public NetworkInstanceId Unit, Owner; public float Health, Damage; public int Slot;
	/// <summary>
	/// Serialize and Deserialize must keep the same field order and types, or every later field is
	/// misread.
	/// </summary>
	public void Serialize(NetworkWriter w) { w.Write(Unit); w.Write(Owner); w.Write(Health); w.Write(Damage); w.Write(Slot); }
	public void Deserialize(NetworkReader r) { Unit = r.ReadNetworkId(); Owner = r.ReadNetworkId(); Health = r.ReadSingle(); Damage = r.ReadSingle(); Slot = r.ReadInt32(); }
	public void OnReceived() {
		// A host is the server and already holds the real values, so only pure clients apply the
		// message.
		if (NetworkServer.active) return; var unitObject = Util.FindNetworkObject(Unit); var ownerObject = Util.FindNetworkObject(Owner);
		var body = unitObject ? unitObject.GetComponent<CharacterBody>() : null; var unit = unitObject ? unitObject.GetComponent<BastionUnit>() : null; var owner = ownerObject ? ownerObject.GetComponent<BastionController>() : null;
		// Recalculates only when a value differs, so the once-per-second message does not force
		// RecalculateStats every time.
		if (!body || !unit) return; if (body.baseMaxHealth != Health || body.baseDamage != Damage) { body.baseMaxHealth = Health; body.levelMaxHealth = 0; body.baseDamage = Damage; body.levelDamage = 0; body.baseRegen = 0; body.levelRegen = 0; body.RecalculateStats(); }
		unit.Slot = Slot;
		// Attaches the drone to its owner's list on the client. Contains prevents a duplicate
		// entry from repeated messages.
		if (owner) { unit.Owner = owner; if (!owner.Units.Contains(unit)) owner.Units.Add(unit); }
	}
}
// Procedural drone motion: layered banking, breathing and scanner motion.
public sealed class BastionUnitVisual : MonoBehaviour {
	/// <summary>
	/// Registry of enabled visuals that Cue searches.
	/// </summary>
	private static readonly List<BastionUnitVisual> live = new List<BastionUnitVisual>();
	internal Transform Rig; internal Transform[] Bones; internal Renderer[] Hidden;
	private CharacterBody body; private Vector3 lastPosition; private float born, recoil, activity;
	private Vector3 velocity;
	private void OnEnable() { live.Add(this); born = Time.time; lastPosition = transform.position; body = GetComponent<CharacterBody>(); }
	private void OnDisable() { live.Remove(this); }
	/// <summary>
	/// Kicks the nearest drone within 2 m (best = 4 is a squared distance) by setting its recoil
	/// and activity to 1.
	/// </summary>
	internal static void Cue(Vector3 at) {
		BastionUnitVisual nearest = null; float best = 4;
		foreach (var unit in live) if (unit && unit.body && (unit.body.corePosition - at).sqrMagnitude < best) { best = (unit.body.corePosition - at).sqrMagnitude; nearest = unit; }
		if (nearest) { nearest.recoil = 1; nearest.activity = 1; }
	}
	private void LateUpdate() {
		if (!Rig) return; foreach (var r in Hidden) if (r) r.enabled = false;
		// Delta is capped at 0.05 so a frame hitch cannot overshoot the smoothing. deploy eases
		// from 0 to 1 over 0.55 s after enabling.
		float delta = Mathf.Min(.05f, Time.deltaTime), age = Time.time - born; float deploy = Mathf.SmoothStep(0, 1, age / .55f);
		var velocity = (transform.position - lastPosition) / Mathf.Max(.001f, delta); lastPosition = transform.position;
		// 1 - exp(-k·dt) gives frame-rate-independent smoothing. Velocity is clamped to 25 and
		// turned into local space, so z drives pitch and x drives roll.
		this.velocity = Vector3.Lerp(this.velocity, transform.InverseTransformDirection(Vector3.ClampMagnitude(velocity, 25)), 1 - Mathf.Exp(-5 * delta));
		// Recoil decays exponentially, while activity falls linearly to 0 over one second.
		recoil = Mathf.Lerp(recoil, 0, 1 - Mathf.Exp(-12 * delta));
		activity = Mathf.MoveTowards(activity, 0, delta);
		// Bobs ±0.025 and starts 0.18 higher, settling as deploy reaches 1. Recoil nudges the rig
		// backward.
		Rig.localPosition = Vector3.up * (Mathf.Sin(Time.time * 2.2f) * .025f + (1 - deploy) * .18f) + Vector3.back * recoil * .06f;
		Rig.localRotation = Quaternion.Slerp(Rig.localRotation, Quaternion.Euler(Mathf.Clamp(this.velocity.z * .7f, -12, 12) - recoil * 5, 0, -Mathf.Clamp(this.velocity.x * 1.1f, -16, 16)), 1 - Mathf.Exp(-8 * delta));
		// Wing bones ending in "l" get mirrored angles and fold in by 42° before deploy. The
		// sensor sweep shrinks as activity rises.
		foreach (var bone in Bones) if (bone.name.StartsWith("wing_")) { float side = bone.name.EndsWith("l") ? -1 : 1; bone.localRotation = Quaternion.Euler(-Mathf.Min(this.velocity.magnitude, 20) * .3f, side * (1 - deploy) * 42, side * (Mathf.Sin(Time.time * 2) * 2 + activity * 9 + recoil * 6)); } else if (bone.name == "sensor") bone.localRotation = Quaternion.Euler(Mathf.Sin(Time.time * .7f) * 6 - activity * 5, Mathf.Sin(Time.time * .55f) * 28 * (1 - activity), 0);
	}
}
}
