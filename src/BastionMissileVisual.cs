/*
 * Runs one flying missile visual per owner:id key, kept in a static registry so a repeated effect
 * message re-aims the existing visual instead of spawning a second one. Create builds the rig and
 * exhaust and fires the launch flash. Each frame, Update steps the position toward the loft
 * waypoint or the target's current aim point, turns it along its motion and redraws the exhaust.
 * End or the lifetime limit destroys the object, and OnDestroy drops the registry entry and
 * detaches the trails so they can fade out.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
namespace IvoryBastion
{
// The armored defense warhead in flight: a rigged hardware silhouette with
// a bright blue exhaust. It rides the target's live aim point and is
// visually removed when its warhead ends.
public sealed class BastionMissileVisual : MonoBehaviour
{
    string key;
    CharacterBody target;
    Vector3 destination;
    Vector3 waypoint;
    bool heavy;
    bool loft;
    float age;
    float scale;
    TrailRenderer[] trails;
    LineRenderer exhaust;
    LineRenderer core;
    /// <summary>
    /// Keyed "owner:id". A destroyed entry tests false, so Create replaces it rather than reusing
    /// it.
    /// </summary>
    static readonly Dictionary<string, BastionMissileVisual> live =
        new Dictionary<string, BastionMissileVisual>();

    internal static bool Create(BastionEffect message, CharacterBody target)
    {
        var key = message.Owner.Value + ":" + message.Id;
        // A duplicate message only moves and re-targets the live visual and returns false; heavy
        // and scale keep their first values.
        if (live.TryGetValue(key, out var existing) && existing)
        {
            existing.target = target;
            existing.destination = message.B;
            existing.waypoint = message.B;
            existing.loft = message.Value > 0.5f;
            existing.transform.position = message.A;
            return false;
        }
        var go = new GameObject("Ivory armored seeking missile");
        go.transform.SetPositionAndRotation(message.A,
            Quaternion.LookRotation(Vector3.up));
        var visual = go.AddComponent<BastionMissileVisual>();
        visual.key = key;
        visual.target = target;
        visual.destination = message.B;
        visual.waypoint = message.B;
        // Value acts as a flag: 1 sets loft, 0 clears it.
        visual.loft = message.Value > 0.5f;
        visual.heavy = message.Kind == BastionFxKind.HeavyMissile;
        // This scale multiplies the trail offset, every width and the exhaust length, so a heavy
        // missile is drawn 1.8 times larger throughout.
        visual.scale = visual.heavy ? 1.8f : 1f;
        live[key] = visual;
        BastionModel.Rig(go, visual.heavy ? "warhead" : "missile",
            1f, new List<CharacterModel.RendererInfo>(), out _);
        visual.BuildExhaust();
        BastionMissileFx.Launch(message.A, visual.heavy);
        return true;
    }

    void BuildExhaust()
    {
        // Widths combine the per-missile scale with the battery width factor; for a heavy missile
        // the factor is multiplied by 1.8.
        var s = scale * BastionFlightGeometry.BatteryVisualWidthScale;
        // Two short persistent trails: a blue wake and a white core, both
        // cooling to blue and fading out.
        trails = new TrailRenderer[2];
        for (var i = 0; i < 2; i++)
        {
            var g = new GameObject(i == 0 ? "Blue missile wake" : "White exhaust core");
            g.transform.SetParent(transform, false);
            g.transform.localPosition = Vector3.back * 0.55f * scale;
            var tr = g.AddComponent<TrailRenderer>();
            tr.sharedMaterial = BastionMissileFx.Glow;
            tr.time = heavy ? 0.24f : 0.16f; tr.minVertexDistance = 0.13f;
            tr.widthMultiplier = (i == 0 ? 0.16f : 0.045f) * s; tr.numCapVertices = 2; tr.numCornerVertices = 2;
            tr.widthCurve = AnimationCurve.Linear(0, 1, 1, 0);
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tr.receiveShadows = false; tr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            tr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            var tint = i == 0 ? BastionModel.Blue : Color.white;
            tr.colorGradient = new Gradient
            {
                colorKeys = new[] { new GradientColorKey(tint, 0), new GradientColorKey(BastionModel.Blue, 1) },
                alphaKeys = new[] { new GradientAlphaKey(0.9f, 0), new GradientAlphaKey(0, 1) }
            };
            trails[i] = tr;
        }
        exhaust = BastionFx.Line(transform, BastionMissileFx.ExhaustPoints,
            0.23f * s, BastionModel.Blue, false);
        exhaust.sharedMaterial = BastionMissileFx.Glow;
        core = BastionFx.Line(transform, BastionMissileFx.ExhaustPoints,
            0.065f * s, Color.white, false);
        core.sharedMaterial = BastionMissileFx.Glow;
        exhaust.widthCurve = BastionMissileFx.ExhaustShape();
        core.widthCurve = AnimationCurve.Linear(0, 1, 1, 0);
        exhaust.endColor = new Color(0.06f, 0.2f, 1f, 0f);
        core.endColor = new Color(0.5f, 0.82f, 1f, 0f);
    }

    internal static void End(uint owner, uint id)
    {
        // An id of 0 is never looked up, so End with a zero id does nothing.
        if (id != 0 && live.TryGetValue(owner + ":" + id, out var visual) && visual)
            Destroy(visual.gameObject);
    }

    void Update()
    {
        age += Time.deltaTime;
        if (age > BastionFlightGeometry.MissileLifetime)
            // The missile's lifetime is over; the visual ends with it.
            { Destroy(gameObject); return; }
        if (target) destination = BastionCombat.AimPoint(target);
        var before = transform.position;
        var heading = loft ? waypoint : destination;
        transform.position = BastionFlightGeometry.Step(before, heading,
            heavy, Time.deltaTime);
        // The squared threshold of 0.0001 means 0.01 units of movement; it keeps LookRotation from
        // receiving a zero vector when the missile has not moved.
        if (transform.position - before is var motion && motion.sqrMagnitude > 0.0001f)
            transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.LookRotation(motion), 1f - Mathf.Exp(-24f * Time.deltaTime));
        // Within 0.1 units of the waypoint the loft ends, and later frames head for the
        // destination.
        if (loft && (transform.position - waypoint).sqrMagnitude < 0.01f)
            loft = false;
        // The jet length oscillates between 0.575 and 0.665 times scale, so a heavy missile's jet
        // runs from about 1.04 to 1.20.
        var flicker = (0.62f + 0.045f * Mathf.Sin(age * 53f)) * scale;
        BastionMissileFx.Exhaust(exhaust, core, Vector3.back * 0.55f * scale,
            Vector3.back, flicker);
    }

    void OnDestroy()
    {
        if (key != null) live.Remove(key);
        if (trails == null) return;
        foreach (var trail in trails)
            if (trail)
            {
                trail.emitting = false;
                // Unparenting in world space lets each trail outlive the missile; it is destroyed
                // after its own fade time plus 0.05 s.
                trail.transform.SetParent(null, true);
                Destroy(trail.gameObject, trail.time + 0.05f);
            }
    }
}
}
