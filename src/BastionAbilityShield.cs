/*
 * Adds a server-side ability shield to bodies that carry a BastionController, using two hooks on
 * CharacterBody.RecalculateStats and one on HealthComponent.TakeDamageProcess. The IL stats hook
 * records maxHealth just before the native shield value is stored, then turns that record into
 * AbilityShieldBase once set_maxShield has run. The On hook then resizes the shield from those
 * values, guarded by ShieldStatDepth. The damage hook sends each hit through Absorb, which drains
 * the Aegis barrier and then the ability shield, and writes the remainder back into the damage
 * local. Tick recharges the shield after hits stop, and BastionAccentFx draws client-side line
 * accents and spark bursts.
 */
using MonoMod.Cil;
using Mono.Cecil.Cil;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using System;

namespace IvoryBastion;

internal static class BastionAbilityShield {
    /// <summary>
    /// Remove detaches these same three handlers, so calling Install twice without Remove would
    /// attach each one twice.
    /// </summary>
    internal static void Install() {
        IL.RoR2.CharacterBody.RecalculateStats += ShieldStat;
        On.RoR2.CharacterBody.RecalculateStats += Recalculate;
        IL.RoR2.HealthComponent.TakeDamageProcess += DamageLayer;
    }

    internal static void Remove() {
        IL.RoR2.CharacterBody.RecalculateStats -= ShieldStat;
        On.RoR2.CharacterBody.RecalculateStats -= Recalculate;
        IL.RoR2.HealthComponent.TakeDamageProcess -= DamageLayer;
    }

    static void Recalculate(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody body) {
        // GetComponent only runs on the server, so on clients the controller is null and the stats
        // pass runs unchanged.
        var controller = NetworkServer.active ? body.GetComponent<BastionController>() : null;
        // A positive depth means this is a nested call made while an outer call is still running,
        // so the refresh is skipped to avoid recursing.
        if (!controller || !body.healthComponent || controller.ShieldStatDepth > 0) {
            orig(body);
            return;
        }

        // The decrement sits in finally so that an exception cannot leave the depth raised, which
        // would make every later call skip the refresh.
        controller.ShieldStatDepth++;
        try {
            orig(body);
            // This runs after orig so that maxHealth and the AbilityShieldBase written by the
            // ShieldStat delegates are already current.
            RefreshCapacity(controller, body);
            // The flag is a one-shot request: it refills the shield to the capacity just computed,
            // then clears itself.
            if (controller.RestoreFlightShield) {
                controller.AbilityShield.Restore(controller.AbilityShield.Capacity);
                controller.RestoreFlightShield = false;
            }
        } finally {
            controller.ShieldStatDepth--;
        }
    }

    static void ShieldStat(ILContext context) {
        var c = new ILCursor(context);
        // Finds the first read of baseMaxShield, then the next store to a local in any stloc form;
        // the cursor stays before that store.
        if (!c.TryGotoNext(MoveType.After, (Instruction i) => i.MatchLdfld<CharacterBody>("baseMaxShield"))
                || !c.TryGotoNext((Instruction i) => i.OpCode.Code == Code.Stloc || i.OpCode.Code == Code.Stloc_S || i.OpCode.Code == Code.Stloc_0 || i.OpCode.Code == Code.Stloc_1 || i.OpCode.Code == Code.Stloc_2 || i.OpCode.Code == Code.Stloc_3)) {
            // The exception escapes from Install, so a missing pattern stops installation instead
            // of running without the snapshot.
            throw new InvalidOperationException("Ivory Bastion: Seraph Shield capacity observation site was not found.");
        }

        // The float about to be stored is already on the stack; the delegate takes it together
        // with the body and returns it unchanged, so the store is unaffected.
        c.Emit(OpCodes.Ldarg_0);
        c.EmitDelegate<Func<float, CharacterBody, float>>((nativeShield, body) => {
            var controller = body.GetComponent<BastionController>();
            if (controller) controller.AbilityShieldBase = body.maxHealth;
            return nativeShield;
        });

        // set_maxShield returns void, so the stack is empty here and the injected Action consumes
        // only the body it loads.
        if (!c.TryGotoNext(MoveType.After, (Instruction i) => i.MatchCallOrCallvirt<CharacterBody>("set_maxShield"))) {
            throw new InvalidOperationException("Ivory Bastion: native health conversion observation site was not found.");
        }

        c.Emit(OpCodes.Ldarg_0);
        c.EmitDelegate<Action<CharacterBody>>(body => {
            var controller = body.GetComponent<BastionController>();
            // Replaces the maxHealth snapshot taken before the native shield store with a value
            // computed from that snapshot and the current maxHealth.
            if (controller) controller.AbilityShieldBase = BastionDefenseRules.HealthConversionRatio(controller.AbilityShieldBase, body.maxHealth);
        });
    }

    static void RefreshCapacity(BastionController c, CharacterBody body) {
        // A non-positive base falls back to 1. For example, maxHealth 200 with base 0 passes 200,
        // and with base 0.5 it passes 100.
        c.AbilityShield.Resize(BastionDefenseRules.ShieldCapacity(body.maxHealth * (c.AbilityShieldBase > 0f ? c.AbilityShieldBase : 1f), c.Sieged, c.Bank.ShieldCapacityMultiplier));
    }

    static void DamageLayer(ILContext context) {
        // Ldarg_0 is the HealthComponent instance and Ldarg_1 the DamageInfo, matching the
        // delegate signature. Dup leaves the reduced value for the instruction that follows the
        // load and also stores it back into the local, so later reads see it.
        BastionShieldDamageSite.Locate(context.Method, out Instruction damageLoad, out VariableDefinition damageLocal);
        var c = new ILCursor(context);
        c.Goto(damageLoad, MoveType.After);
        c.Emit(OpCodes.Ldarg_0);
        c.Emit(OpCodes.Ldarg_1);
        c.EmitDelegate<Func<float, HealthComponent, DamageInfo, float>>(Absorb);
        c.Emit(OpCodes.Dup);
        c.Emit(OpCodes.Stloc, damageLocal);
    }

    static float Absorb(float damage, HealthComponent hp, DamageInfo info) {
        // Client calls, non-positive, NaN, infinite and rejected damage, and a missing body all
        // pass through unchanged.
        if (!NetworkServer.active || damage <= 0f || float.IsNaN(damage) || float.IsInfinity(damage) || info.rejected || !hp.body) return damage;
        var c = hp.body.GetComponent<BastionController>();
        if (!c || !c.Alive) return damage;

        float reduction = c.Bank.ShieldReduction(c.Sieged);
        // The barrier absorbs first, and the reduction applies only while the ability shield still
        // holds charge.
        damage = c.AegisBarrier.Absorb(damage, c.AbilityShield.Charge > 0f ? reduction : 0f);
        if (c.AegisBarrier.Charge <= 0f) c.Body.SetBuffCount(BastionContent.AegisBarrier.buffIndex, 0);
        // A hit that the barrier fully absorbs returns before LastShieldHit is set, so it does not
        // delay the recharge.
        if (damage <= 0f) return 0f;

        // Tick measures the recharge delay from this timestamp.
        c.LastShieldHit = Time.time;
        float before = c.AbilityShield.Charge;
        float overflow = c.AbilityShield.Absorb(damage, reduction);
        // The break effect fires only when the shield goes from positive to empty, not on every
        // hit against an empty shield.
        if (before > 0f && c.AbilityShield.Charge <= 0f) c.Emit(BastionFxKind.ShieldBreak, c.Body.corePosition, Vector3.zero);
        if (c.AbilityShield.Charge <= 0f) c.Body.SetBuffCount(BastionContent.FlightShield.buffIndex, 0);
        // The part the shield could not hold goes on as the damage dealt to health.
        return overflow;
    }

    /// <summary>
    /// Capacity is refreshed every tick, so it follows changes to Sieged and to the bank multiplier
    /// between stat passes.
    /// </summary>
    internal static void Tick(BastionController c, float delta) {
        if (!NetworkServer.active || !c.Alive) return;
        RefreshCapacity(c, c.Body);
        float multiplier = BastionDefenseRules.RechargeStep(Time.time - c.LastShieldHit, delta, c.Sieged);
        // A step of zero or less means no recharge is due on this tick.
        if (multiplier <= 0f) return;
        // The refill setting divides capacity. For example, capacity 300, setting 5 and multiplier
        // 0.02 add 1.2 charge.
        bool changed = c.AbilityShield.Recharge(c.AbilityShield.Capacity / BastionBalance.Get(c.Sieged ? BastionSetting.SiegeShieldRefill : BastionSetting.MobileShieldRefill) * multiplier);
        // The buff is reapplied whenever charge is positive, even if Recharge changed nothing.
        if (c.AbilityShield.Charge > 0f) c.Body.SetBuffCount(BastionContent.FlightShield.buffIndex, 1);
        if (changed) c.Emit(BastionFxKind.ShieldRecharge, c.Body.corePosition, Vector3.zero);
    }

    /// <summary>
    /// Restoring charge neither resets LastShieldHit nor plays the recharge effect.
    /// </summary>
    internal static void Restore(BastionController c, float amount) {
        if (!NetworkServer.active || !c.Alive) return;
        c.AbilityShield.Restore(amount);
        if (c.AbilityShield.Charge > 0f) c.Body.SetBuffCount(BastionContent.FlightShield.buffIndex, 1);
    }
}

/// <summary>
/// Animates a ring of line renderers around a point for a fixed duration, then destroys its own
/// GameObject.
/// </summary>
public sealed class BastionAccentFx : MonoBehaviour {
    BastionFxKind kind;
    CharacterBody owner;
    float age, duration;
    /// <summary>
    /// Set when Create receives a negative value; it makes the reveal run from full to empty.
    /// </summary>
    bool packing;
    LineRenderer[] lines;
    /// <summary>
    /// The material is built on the first Sparks call and shared by every later burst.
    /// </summary>
    static Material sparkMaterial;

    internal static void Create(BastionFxKind kind, Vector3 at, CharacterBody owner = null, float value = 0f) {
        // Only three kinds draw anything, and nothing is created in batch mode, where no rendering
        // takes place.
        if (Application.isBatchMode || kind is not (BastionFxKind.Transform or BastionFxKind.Saturation or BastionFxKind.Upgrade)) return;
        var go = new GameObject("Seraph " + kind + " articulation light");
        go.transform.position = at;
        var fx = go.AddComponent<BastionAccentFx>();
        fx.kind = kind; fx.owner = owner; fx.packing = value < 0f;
        // Transform lasts max(0.3, |value|) + 0.25 seconds, so a value of -1 gives 1.25 seconds
        // and a packing reveal.
        fx.duration = kind == BastionFxKind.Saturation ? 1.2f : kind == BastionFxKind.Transform ? Mathf.Max(.3f, Mathf.Abs(value)) + .25f : .85f;
        int lineCount = kind == BastionFxKind.Saturation ? 10 : kind == BastionFxKind.Transform ? 12 : 6;
        fx.lines = new LineRenderer[lineCount];
        for (int i = 0; i < lineCount; i++) {
            // Each line has 5 points, matching the inner loop in Render.
            fx.lines[i] = BastionFx.Line(go.transform, 5, .035f, BastionModel.Blue, false);
            fx.lines[i].widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.3f), new Keyframe(0.25f, 1f),
                new Keyframe(0.75f, 1f), new Keyframe(1f, 0.3f));
        }
        // Only the owner's yaw is copied, so the ring stays level.
        if (owner) go.transform.rotation = Quaternion.Euler(0f, owner.transform.eulerAngles.y, 0f);
        // Rendering here sets the line positions before the first frame, so lines do not appear at
        // their default positions.
        fx.Render();
    }

    void Update() {
        age += Time.deltaTime;
        if (age >= duration) { Destroy(gameObject); return; }
        // Transform stays where it spawned, while the other kinds follow the owner's core.
        if (owner && kind != BastionFxKind.Transform) transform.position = owner.corePosition;
        Render();
    }

    void Render() {
        float p = Mathf.Clamp01(age / duration);
        float pulse = Mathf.Sin(p * Mathf.PI);
        // Reveal saturates once p reaches 1/1.8, about 0.56 of the duration, while pulse peaks at
        // p 0.5.
        float reveal = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(p * 1.8f));
        if (packing) reveal = 1f - reveal;
        for (int l = 0; l < lines.Length; l++) {
            // Every third line is white and the rest are blue.
            var col = l % 3 == 0 ? BastionModel.White : BastionModel.Blue;
            col.a = pulse * (kind == BastionFxKind.Transform ? 0.52f : 0.7f); lines[l].startColor = col;
            col.a *= kind == BastionFxKind.Transform ? 0.8f : 0.22f; lines[l].endColor = col;
            // Lines are evenly spread around the circle; with 12 lines they are 30 degrees apart.
            float yaw = (float)l / lines.Length * Mathf.PI * 2f;
            var outward = new Vector3(Mathf.Cos(yaw), 0, Mathf.Sin(yaw));
            for (int i = 0; i < 5; i++) {
                float t = i / 4f;
                Vector3 sample;
                if (kind == BastionFxKind.Transform) {
                    sample = BastionEffectGeometry.Deployment(l, i, reveal);
                } else if (kind == BastionFxKind.Saturation) {
                    // Each line starts 0.024 of the progress later than the one before, and the
                    // radius varies between 1.92 and 2.28.
                    float span = Mathf.Clamp01((p - l * .024f) * 1.6f), radius = 2.1f + Mathf.Sin(yaw * 2f) * .18f;
                    sample = outward * (radius - t * .18f) + Vector3.up * (.45f + span * 2.7f + t * .8f);
                    lines[l].widthMultiplier = .035f + .025f * Mathf.Sin(span * Mathf.PI);
                } else {
                    // Reached only by Upgrade, the last kind Create allows.
                    float side = .6f + Mathf.Sin(t * Mathf.PI) * .5f;
                    sample = outward * side + Vector3.up * (-.65f + p * 1.7f + t * .5f);
                }
                lines[l].SetPosition(i, sample);
            }
        }
    }

    internal static void Sparks(Vector3 at, Vector3 direction, bool impact, float scale = 1f) {
        if (Application.isBatchMode) return;
        // A near-zero direction is replaced with up so that Normalize and the cross products below
        // have a usable axis.
        if (direction.sqrMagnitude < .001f) direction = Vector3.up;
        direction.Normalize();
        if (!sparkMaterial) {
            sparkMaterial = new Material(BastionFx.LineMaterial) { name = "Seraph needle scintillation" };
            sparkMaterial.SetTexture("_MainTex", BastionContent.Icon("missile_flash").texture);
            if (sparkMaterial.HasProperty("_DstBlend")) sparkMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
        }

        var go = new GameObject(impact ? "Needle impact sparks" : "Needle muzzle flash");
        go.transform.position = at;
        var sys = go.AddComponent<ParticleSystem>();
        // Emission and shape are disabled, so the only particles come from the manual Emit calls.
        sys.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = sys.main;
        main.playOnAwake = false;
        main.loop = false;
        main.duration = .35f;
        main.startLifetime = .24f;
        main.startSize = .1f * scale;
        main.gravityModifier = impact ? .35f : 0f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 8;
        var emission = sys.emission; emission.enabled = false;
        var shape = sys.shape; shape.enabled = false;

        var colour = sys.colorOverLifetime;
        colour.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(BastionModel.Blue, .4f) },
                         new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        colour.color = gradient;
        var size = sys.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));

        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = sparkMaterial;
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        renderer.velocityScale = .045f;
        renderer.lengthScale = impact ? 2.4f : 3.3f;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

        // Forward is used as the reference axis when the direction is nearly vertical, where a
        // cross product with up would be close to zero.
        var side = Vector3.Cross(direction, Mathf.Abs(direction.y) > .95f ? Vector3.forward : Vector3.up).normalized;
        var up = Vector3.Cross(direction, side);
        sys.Play();
        int count = impact ? 7 : 4;
        for (int i = 0; i < count; i++) {
            // Stepping by the golden angle, about 137.5 degrees, spreads the wobble directions
            // evenly around the axis.
            float angle = i * 2.399963f;
            var wobble = side * Mathf.Cos(angle) + up * Mathf.Sin(angle);
            // The first spark is larger and serves as the core flash.
            var spark = new ParticleSystem.EmitParams {
                position = at,
                velocity = (direction * (impact ? 1.6f : 4.2f) + wobble * (impact ? 2.4f : .38f)) * scale,
                startSize = (i == 0 ? .22f : .07f) * scale,
                startLifetime = impact ? .2f + i * .015f : .075f + i * .01f,
                startColor = Color.white
            };
            sys.Emit(spark, 1);
        }
        // Half a second outlasts both the 0.35-second system duration and the longest spark
        // lifetime of 0.29 seconds.
        UnityEngine.Object.Destroy(go, .5f);
    }
}
