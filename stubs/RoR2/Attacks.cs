// Stand-in for the game's (RoR2) attacks: layers, hurt boxes, BulletAttack and BlastAttack.
// Hits are found by testing hurt box collider bounds; the world is queried through Physics.
using System;
using System.Collections.Generic;
using UnityEngine;
namespace RoR2 {
public partial struct LayerIndex {
    public int intVal; public int mask => 1 << intVal;
    public static readonly LayerIndex world = new() { intVal = 11 }, entityPrecise = new() { intVal = 14 };
    public static class CommonMasks { public static readonly int bullet = world.mask | entityPrecise.mask; }
}
// A damageable collider (on LayerIndex.entityPrecise) that points back to its HealthComponent.
public partial class HurtBox : MonoBehaviour {
    internal static readonly List<HurtBox> live = new();
    public HealthComponent healthComponent;
    public Collider collider { get { Collider first = null; foreach (var c in GetComponents<Collider>()) { if (c.enabled) return c; first ??= c; } return first; } }
    void Awake() { for (var t = transform; t && !healthComponent; t = t.parent) healthComponent = t.GetComponent<HealthComponent>(); }
    void OnEnable() => live.Add(this);
    void OnDisable() => live.Remove(this);
    internal bool Usable(int layerMask, out Collider c) {
        c = collider; return c && c.enabled && healthComponent && (layerMask & 1 << gameObject.layer) != 0;
    }
}
public partial class HurtBoxGroup : MonoBehaviour { public HurtBox mainHurtBox; }
public enum AttackerFiltering { Default, NeverHitSelf, AlwaysHitSelf }

public partial class BulletAttack {
    public enum FalloffModel { None, DefaultBullet }
    public struct BulletHit { public Vector3 direction, point; public float distance; public Collider collider; public HurtBox hitHurtBox; }
    public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);
    public GameObject owner, weapon; public Vector3 origin, aimVector; public uint bulletCount = 1;
    public float damage = 1, force, maxDistance = 200, minSpread, maxSpread, radius, procCoefficient = 1;
    public bool isCrit, smartCollision; public int hitMask = LayerIndex.CommonMasks.bullet, stopperMask = LayerIndex.CommonMasks.bullet;
    public FalloffModel falloffModel = FalloffModel.DefaultBullet; public ProcChainMask procChainMask;
    public HitCallback hitCallback = defaultHitCallback;
    // Damages another team's hurt box; returns whether the bullet goes on: past the shooter's own team, else it stops on
    // anything in stopperMask.
    public static readonly HitCallback defaultHitCallback = (BulletAttack b, ref BulletHit hit) => {
        var hc = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
        if (hc && TeamComponent.GetObjectTeam(hc.gameObject) == TeamComponent.GetObjectTeam(b.owner)) return true;
        if (hc) {
            var info = new DamageInfo { attacker = b.owner, inflictor = b.weapon, damage = b.damage, crit = b.isCrit, position = hit.point,
                force = hit.direction * b.force, procCoefficient = b.procCoefficient, procChainMask = b.procChainMask };
            GlobalEventManager.ServerHit(hc, info);
        }
        return !hit.collider || (b.stopperMask & 1 << hit.collider.gameObject.layer) == 0;
    };
    // One ray (spread and distance falloff are not modelled): the first world surface in hitMask, and the nearest
    // hurt box of each other body within radius of the ray (not one the ray starts inside, as engine rays), taken in
    // order of distance until a hit stops the bullet.
    public void Fire() {
        Vector3 dir = aimVector.normalized; var hits = new List<BulletHit>();
        int surfaces = hitMask & ~LayerIndex.entityPrecise.mask;
        if (surfaces != 0 && Physics.Raycast(origin, dir, out RaycastHit w, maxDistance, surfaces, QueryTriggerInteraction.Ignore))
            hits.Add(new BulletHit { direction = dir, point = w.point, distance = w.distance, collider = w.collider });
        var nearest = new Dictionary<HealthComponent, BulletHit>();
        foreach (var hb in HurtBox.live) {
            if (!hb.Usable(hitMask, out var c) || hb.healthComponent.gameObject == owner || !Enter(c.bounds, dir, out float t) || t <= 0f || t > maxDistance) continue;
            if (nearest.TryGetValue(hb.healthComponent, out var o) && o.distance <= t) continue;
            nearest[hb.healthComponent] = new BulletHit { direction = dir, point = origin + dir * t, distance = t, collider = c, hitHurtBox = hb };
        }
        hits.AddRange(nearest.Values); hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        for (int i = 0; i < hits.Count; i++) { var h = hits[i]; if (!hitCallback(this, ref h)) break; }
    }
    // Distance along the ray at which it enters the box grown by the bullet radius (slab test).
    bool Enter(Bounds b, Vector3 dir, out float t) {
        Vector3 min = b.min - Vector3.one * radius, max = b.max + Vector3.one * radius;
        float near = 0f, far = float.MaxValue; t = 0f;
        for (int i = 0; i < 3; i++) {
            if (Mathf.Abs(dir[i]) < 1e-8f) { if (origin[i] < min[i] || origin[i] > max[i]) return false; continue; }
            float a = (min[i] - origin[i]) / dir[i], c = (max[i] - origin[i]) / dir[i];
            near = Mathf.Max(near, Mathf.Min(a, c)); far = Mathf.Min(far, Mathf.Max(a, c)); if (near > far) return false;
        }
        t = near; return true;
    }
}

public partial class BlastAttack {
    public enum FalloffModel { None, Linear }
    public struct BlastAttackFilterStruct { public HealthComponent healthComponent; public Vector3 hitPosition; public float distance; }
    public GameObject attacker, inflictor; public TeamIndex teamIndex; public Vector3 position;
    public float radius, baseDamage, baseForce, procCoefficient = 1; public bool crit; public ProcChainMask procChainMask;
    public FalloffModel falloffModel = FalloffModel.Linear; public AttackerFiltering attackerFiltering;
    public Func<BlastAttackFilterStruct, bool> filterCallback; // applied on top of the team and self filter
    // Each body with a hurt box in the radius takes one hit at its nearest hurt box point; its own team is spared.
    public void Fire() {
        var nearest = new Dictionary<HealthComponent, BlastAttackFilterStruct>();
        foreach (var hb in HurtBox.live) {
            if (!hb.Usable(LayerIndex.entityPrecise.mask, out var c)) continue;
            Vector3 p = Closest(c.bounds, position); float d = (p - position).magnitude;
            if (d > radius || nearest.TryGetValue(hb.healthComponent, out var o) && o.distance <= d) continue;
            nearest[hb.healthComponent] = new BlastAttackFilterStruct { healthComponent = hb.healthComponent, hitPosition = p, distance = d };
        }
        foreach (var hit in nearest.Values) {
            var hc = hit.healthComponent; bool self = attacker && hc.gameObject == attacker;
            if (self && attackerFiltering == AttackerFiltering.NeverHitSelf) continue;
            if (TeamComponent.GetObjectTeam(hc.gameObject) == teamIndex && !(self && attackerFiltering == AttackerFiltering.AlwaysHitSelf)) continue;
            if (filterCallback != null && !filterCallback(hit) || !hc.alive) continue;
            float scale = falloffModel == FalloffModel.Linear ? Mathf.Clamp01(1f - hit.distance / Mathf.Max(radius, 1e-4f)) : 1f;
            var info = new DamageInfo { attacker = attacker, inflictor = inflictor, damage = baseDamage * scale, crit = crit, position = hit.hitPosition,
                force = (hit.hitPosition - position).normalized * baseForce * scale, procCoefficient = procCoefficient, procChainMask = procChainMask };
            GlobalEventManager.ServerHit(hc, info);
        }
    }
    static Vector3 Closest(Bounds b, Vector3 p) { Vector3 min = b.min, max = b.max; return new Vector3(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z)); }
}
}
