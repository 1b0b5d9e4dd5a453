// Stand-in for the game's (RoR2) bodies: CharacterBody, HealthComponent, damage, teams, buffs, global events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using R2API;
namespace RoR2 {
public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster }
public partial class TeamComponent : MonoBehaviour {
    public TeamIndex teamIndex = TeamIndex.Neutral;
    public static TeamIndex GetObjectTeam(GameObject go) { var t = go ? go.GetComponent<TeamComponent>() : null; return t ? t.teamIndex : TeamIndex.None; }
}
public enum BuffIndex { None = -1 }
public partial class BuffDef : ScriptableObject {
    public BuffIndex buffIndex = BuffIndex.None; // given by the content registry (ContentAddition.AddBuffDef)
    public Color buffColor = Color.white; public Sprite iconSprite;
}
public partial struct ProcChainMask { }
public partial class DamageInfo {
    public GameObject attacker, inflictor; public float damage, procCoefficient = 1f; public bool crit, rejected;
    public Vector3 position, force; public ProcChainMask procChainMask;
}
public partial class DamageReport {
    public DamageInfo damageInfo; public HealthComponent victim; public CharacterBody victimBody, attackerBody; public GameObject attacker;
    public float damageDealt; public bool victimIsBoss, victimIsElite;
    public DamageReport(DamageInfo info, HealthComponent victim, float damageDealt) {
        damageInfo = info; this.victim = victim; this.damageDealt = damageDealt;
        attacker = info.attacker; attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
        victimBody = victim ? victim.body : null; if (victimBody) { victimIsBoss = victimBody.isBoss; victimIsElite = victimBody.isElite; }
    }
}
// What clients are told of a hit (the host is also a client).
public partial class DamageDealtMessage { public GameObject victim, attacker; public float damage; public Vector3 position; }
public partial class GlobalEventManager : MonoBehaviour {
    static GlobalEventManager _instance;
    // Made on first use, and again after the scene is reset.
    public static GlobalEventManager instance { get { if (!_instance) _instance = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>(); return _instance; } }
    public static event Action<DamageReport> onCharacterDeathServer, onServerDamageDealt;
    public static event Action<DamageDealtMessage> onClientDamageNotified;
    // Item procs live here in the game; no items exist in this stand-in, so a hit has nothing more to trigger.
    public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
    public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    internal static void ServerDamageDealt(DamageReport r) {
        onServerDamageDealt?.Invoke(r);
        onClientDamageNotified?.Invoke(new DamageDealtMessage { victim = r.victim ? r.victim.gameObject : null, attacker = r.attacker, damage = r.damageDealt, position = r.damageInfo.position });
    }
    // A server-side hit by an attack: the damage, then the item procs of the hit.
    internal static void ServerHit(HealthComponent victim, DamageInfo info) { victim.TakeDamage(info); var events = instance; events.OnHitEnemy(info, victim.gameObject); events.OnHitAll(info, victim.gameObject); }
    internal static void CharacterDeath(DamageReport r) => onCharacterDeathServer?.Invoke(r);
}
public static partial class Util {
    static readonly System.Random rng = new();
    public static bool CheckRoll(float percentChance, CharacterMaster effectiveMaster = null) => percentChance > 0 && rng.NextDouble() * 100.0 < percentChance;
    public static GameObject FindNetworkObject(NetworkInstanceId id) => NetworkServer.FindLocalObject(id);
}

public partial class CharacterBody : MonoBehaviour {
    static readonly List<CharacterBody> instances = new();
    public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;
    public string baseNameToken, subtitleNameToken; public Texture portraitIcon; public Color bodyColor = Color.white;
    public float baseMaxHealth = 100, levelMaxHealth, baseMaxShield, levelMaxShield, baseRegen, levelRegen, baseMoveSpeed = 7, levelMoveSpeed,
        baseAcceleration = 80, baseJumpPower = 15, levelJumpPower, baseDamage = 12, levelDamage, baseAttackSpeed = 1, levelAttackSpeed,
        baseCrit = 1, levelCrit, baseArmor, levelArmor, sprintingSpeedMultiplier = 1.45f;
    public int baseJumpCount = 1; public bool autoCalculateLevelStats;
    public float level = 1; public bool isSprinting, isChampion, isBoss, isElite;
    public GameObject masterObject; public Transform aimOriginTransform;
    public float maxHealth { get; private set; } public float maxShield { get; private set; }
    public float regen { get; private set; } public float moveSpeed { get; private set; } public float acceleration { get; private set; }
    public float jumpPower { get; private set; } public int maxJumpCount { get; private set; } public float damage { get; private set; }
    public float attackSpeed { get; private set; } public float crit { get; private set; } public float armor { get; private set; }
    public float barrierDecayRate { get; private set; }
    public bool statsDirty = true; bool recalculating;
    readonly Dictionary<BuffIndex, int> buffs = new();
    public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
    public Inventory inventory => masterObject ? masterObject.GetComponent<Inventory>() : null;
    public HealthComponent healthComponent => GetComponent<HealthComponent>();
    public TeamComponent teamComponent => GetComponent<TeamComponent>();
    public SkillLocator skillLocator => GetComponent<SkillLocator>();
    public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
    public InputBankTest inputBank => GetComponent<InputBankTest>();
    public ModelLocator modelLocator => GetComponent<ModelLocator>();
    public Rigidbody rigidbody => GetComponent<Rigidbody>();
    public HurtBoxGroup hurtBoxGroup => GetComponentInChildren<HurtBoxGroup>();
    public HurtBox mainHurtBox { get { var g = hurtBoxGroup; return g && g.mainHurtBox ? g.mainHurtBox : GetComponentInChildren<HurtBox>(); } }
    public NetworkInstanceId netId { get { var id = GetComponent<NetworkIdentity>(); return id ? id.netId : NetworkInstanceId.Invalid; } }
    // The example is the host: it simulates every body.
    public bool hasEffectiveAuthority => NetworkServer.active;
    public Vector3 corePosition => transform.position;
    // The body's position is its capsule centre; the feet are half the capsule height below.
    public Vector3 footPosition { get { var m = characterMotor; return transform.position - Vector3.up * (m && m.Motor ? m.Motor.CapsuleHeight * .5f : radius); } }
    public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;
    float baseRadius { get; set; } = .5f; float baseHeight { get; set; } = 1.8f; // src sets both by reflection
    public float radius { get; private set; } = .5f; public float currentScale { get; private set; } = 1f;
    void UpdateSizeProperties() { currentScale = transform.localScale.y; radius = baseRadius * currentScale; }

    void Awake() {
        // Auto level stats derive the per-level growth from the base values once.
        if (autoCalculateLevelStats) { levelMaxHealth = baseMaxHealth * .3f; levelMaxShield = baseMaxShield * .3f; levelRegen = baseRegen * .2f; levelDamage = baseDamage * .2f; }
        UpdateSizeProperties();
    }
    void OnEnable() => instances.Add(this);
    void OnDisable() => instances.Remove(this);
    void Start() => RecalculateStats();
    void FixedUpdate() { if (statsDirty) RecalculateStats(); }
    public void MarkAllStatsDirty() => statsDirty = true;

    public int GetBuffCount(BuffIndex i) => buffs.TryGetValue(i, out int n) ? n : 0;
    public int GetBuffCount(BuffDef def) => def ? GetBuffCount(def.buffIndex) : 0;
    public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;
    public void SetBuffCount(BuffIndex i, int count) { if (i == BuffIndex.None || GetBuffCount(i) == count) return; buffs[i] = Math.Max(0, count); statsDirty = true; }

    public bool RollCrit() => Util.CheckRoll(crit, master);

    // On hooks wrap the whole method; the inner orig re-enters it with the flag set and runs the body below,
    // so IL hooks on RecalculateStats see the stat code. NoInlining keeps a patched body in use.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RecalculateStats() {
        if (!recalculating) {
            On.RoR2.CharacterBody.RunRecalculateStats(this, s => { s.recalculating = true; try { s.RecalculateStats(); } finally { s.recalculating = false; } });
            var hc = healthComponent; if (hc) hc.OnStatsRecalculated();
            return;
        }
        statsDirty = false;
        float lvl = level - 1f;
        var args = new RecalculateStatsAPI.StatHookEventArgs(); RecalculateStatsAPI.Invoke(this, args);
        maxHealth = baseMaxHealth + levelMaxHealth * lvl;
        // Shield is worked out after max health (a conversion would read the health here).
        float shield = baseMaxShield + levelMaxShield * lvl;
        if (shield < 0f) shield = 0f;
        maxShield = shield;
        regen = baseRegen + levelRegen * lvl;
        float speed = (baseMoveSpeed + levelMoveSpeed * lvl) * (1f + args.moveSpeedMultAdd);
        if (isSprinting) speed *= sprintingSpeedMultiplier;
        moveSpeed = args.moveSpeedRootCount > 0 ? 0f : Mathf.Max(0f, speed);
        acceleration = baseAcceleration; jumpPower = baseJumpPower + levelJumpPower * lvl; maxJumpCount = baseJumpCount;
        damage = baseDamage + levelDamage * lvl;
        attackSpeed = (baseAttackSpeed + levelAttackSpeed * lvl) * (1f + args.attackSpeedMultAdd);
        crit = baseCrit + levelCrit * lvl; armor = baseArmor + levelArmor * lvl;
        barrierDecayRate = (maxHealth + maxShield) / 30f;
        var skills = skillLocator; if (skills) foreach (var s in skills.allSkills) if (s) s.RecalculateValues();
    }

    // Live temporary effects by prefab with the radius asked for, so all of them can be refreshed (e.g. on a size change).
    readonly Dictionary<GameObject, (TemporaryVisualEffect effect, float radius, string child)> tempEffects = new();
    public void UpdateSingleTemporaryVisualEffect(ref TemporaryVisualEffect tempEffect, GameObject obj, float effectRadius, bool active, string childLocatorOverride = "") {
        On.RoR2.CharacterBody.RunUpdateSingleTemporaryVisualEffect(this, ref tempEffect, obj, effectRadius, active, childLocatorOverride, OrigUpdateSingleTemporaryVisualEffect);
        if (!obj) return; if (tempEffect) tempEffects[obj] = (tempEffect, effectRadius, childLocatorOverride); else tempEffects.Remove(obj);
    }
    static void OrigUpdateSingleTemporaryVisualEffect(CharacterBody self, ref TemporaryVisualEffect e, GameObject obj, float r, bool active, string child) {
        if (active && !e && obj) {
            var go = Instantiate(obj, self.corePosition, Quaternion.identity);
            e = go.GetComponent<TemporaryVisualEffect>() ?? go.AddComponent<TemporaryVisualEffect>(); e.parentTransform = self.transform;
        }
        if (!active && e) { e.visualState = TemporaryVisualEffect.VisualState.Exit; e = null; }
        if (e) e.radius = r;
    }
    public void UpdateAllTemporaryVisualEffects() {
        foreach (var (obj, (effect, r, child)) in tempEffects.ToArray()) { var e = effect; UpdateSingleTemporaryVisualEffect(ref e, obj, r, e, child); }
    }
}

public partial class HealthComponent : MonoBehaviour {
    public float health, shield, barrier; public bool godMode;
    bool filled; float lastHitTime = float.NegativeInfinity, regenAccumulator;
    public CharacterBody body => GetComponent<CharacterBody>();
    public float Networkhealth { get => health; set { health = value; filled = true; } }
    public float Networkshield { get => shield; set => shield = value; }
    public float Networkbarrier { get => barrier; set => barrier = value; }
    public float fullHealth { get { var b = body; return b ? b.maxHealth : 0f; } }
    public float fullShield { get { var b = body; return b ? b.maxShield : 0f; } }
    public float fullCombinedHealth => fullHealth + fullShield;
    public float fullBarrier => fullCombinedHealth;
    public float combinedHealth => health + shield;
    public bool alive => health > 0f;
    // A body starts full once its first stats are known (unless someone set its health already).
    internal void OnStatsRecalculated() {
        if (!filled && fullHealth > 0f) { filled = true; health = fullHealth; shield = fullShield; }
        health = Mathf.Min(health, fullHealth); shield = Mathf.Min(shield, fullShield);
    }

    public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.RunTakeDamage(this, damageInfo, (s, i) => s.TakeDamageProcess(i));

    // Armour, then barrier, then shield, then health. The mod's IL hook (BastionShieldDamageSite) needs exactly two
    // `call set_Networkbarrier` before the first `call set_Networkshield`: the first right after `ldloc <float damage local>; sub`,
    // the second followed by `ldloc` of that same local, after which it inserts its shield layer. NoInlining keeps a patched body in use.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamageProcess(DamageInfo damageInfo) {
        if (!alive || godMode || damageInfo.rejected) { damageInfo.rejected = true; return; }
        var victim = body;
        float before = combinedHealth + barrier;
        float damage = damageInfo.damage;
        if (damageInfo.crit) damage *= 2f;
        float armor = victim ? victim.armor : 0f;
        damage *= armor >= 0f ? 1f - armor / (armor + 100f) : 2f - 100f / (100f - armor);
        if (damage > 0f && barrier > 0f) {
            if (damage <= barrier) { Networkbarrier = barrier - damage; damage = 0f; }
            else { damage -= barrier; Networkbarrier = 0f; }
        }
        if (damage > 0f && shield > 0f) {
            if (damage <= shield) { Networkshield = shield - damage; damage = 0f; }
            else { damage -= shield; Networkshield = 0f; }
        }
        if (damage > 0f) Networkhealth = Mathf.Max(0f, health - damage);
        lastHitTime = Time.time;
        // Knockback: the force pushes the body (its motor, or its rigidbody).
        var motor = GetComponent<CharacterMotor>(); var rb = GetComponent<Rigidbody>();
        if (motor) motor.velocity += damageInfo.force / motor.mass; else if (rb) rb.AddForce(damageInfo.force, ForceMode.Impulse);
        var report = new DamageReport(damageInfo, this, before - (combinedHealth + barrier));
        GlobalEventManager.ServerDamageDealt(report);
        if (!alive) Die(report);
    }
    void Die(DamageReport report) {
        var death = GetComponent<CharacterDeathBehavior>(); if (death) death.OnDeath();
        GlobalEventManager.CharacterDeath(report);
    }

    public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true) {
        if (!alive || amount <= 0f) return 0f;
        float before = health; Networkhealth = Mathf.Min(fullHealth, health + amount); return health - before;
    }

    void FixedUpdate() {
        var b = body; if (!alive || !b) return; float dt = Time.fixedDeltaTime;
        // Regen heals in whole hit points as it accumulates; barrier decays; shield refills after 7 s unhurt.
        regenAccumulator += b.regen * dt;
        if (regenAccumulator >= 1f) { float whole = Mathf.Floor(regenAccumulator); regenAccumulator -= whole; Heal(whole, default, false); }
        if (barrier > 0f) Networkbarrier = Mathf.Max(0f, barrier - b.barrierDecayRate * dt);
        if (shield < fullShield && Time.time - lastHitTime >= 7f) Networkshield = Mathf.Min(fullShield, shield + fullShield * .5f * dt);
    }
}
}
