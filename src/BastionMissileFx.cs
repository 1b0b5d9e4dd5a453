using System;
using UnityEngine;
namespace IvoryBastion
{
// Missile visual effects: the plasma material, the continuous exhaust jet,
// and the two burst kinds — the quiet launcher discharge and the
// detonation's fireball.
internal static class BastionMissileFx
{
    static Material glow;
    static Material puff;
    static Material smoke;
    // The exhaust is ONE persistent object drawn as a jet polyline:
    // authored widths along a fixed 13-point spine.
    internal const int ExhaustPoints = 13;
    /// <summary>
    /// Builds one key per spine point, so ExhaustWidths must hold at least ExhaustPoints entries or
    /// indexing throws.
    /// </summary>
    internal static AnimationCurve ExhaustShape()
    {
        // One key per spine point, evenly spaced over 0..1.
        var keys = new Keyframe[ExhaustPoints];
        for (var i = 0; i < keys.Length; i++)
            keys[i] = new Keyframe((float)i / (keys.Length - 1), BastionEffectGeometry.ExhaustWidths[i]);
        return new AnimationCurve(keys);
    }
    /// <summary>
    /// Both renderers must already have ExhaustPoints positions; SetPosition past their count
    /// fails.
    /// </summary>
    internal static void Exhaust(LineRenderer outer, LineRenderer core, Vector3 origin, Vector3 axis, float length)
    {
        // Same normalized spine as the width curve.
        for (var i = 0; i < ExhaustPoints; i++)
        {
            // Normalized position along the spine, 0 at the first point and 1 at the last,
            // matching the width curve's key times.
            var u = i / (float)(ExhaustPoints - 1);
            outer.SetPosition(i, origin + axis * length * u);
            // The core spans 72% of the outer jet, so with length 0.62 it ends at about 0.45 and
            // stays inside the blue flame.
            core.SetPosition(i, origin + axis * length * u * 0.72f);
        }
    }
    internal static Material Glow
    {
        get
        {
            // Cached after the first build so every trail and exhaust shares one material
            // instance.
            if (glow) return glow;
            // Color keys carry the flame; the material adds additive punch.
            glow = new Material(BastionFx.LineMaterial) { name = "Ivory missile plasma", renderQueue = 3101 };
            // A destination blend factor of 1 (One) makes the glow add onto the scene instead of
            // covering it.
            if (glow.HasProperty("_DstBlend")) glow.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            if (glow.HasProperty("_Boost")) glow.SetFloat("_Boost", 1.5f);
            return glow;
        }
    }
    static Material ParticleMaterial(bool dark)
    {
        // Each variant is built once and cached; later calls reuse the same material and texture.
        if (dark && smoke) return smoke;
        if (!dark && puff) return puff;
        var m = new Material(dark ? BastionFx.LineMaterial : Glow) { name = dark ? "Ivory blast vapor" : "Ivory blast flare" };
        var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        var px = new Color[64 * 64];
        for (var y = 0; y < 64; y++)
            for (var x = 0; x < 64; x++)
            {
                // Maps pixel centers to -1..1 around the texture center, so the four middle pixels
                // sit at equal distance.
                var dx = (x - 31.5f) / 31.5f;
                var dy = (y - 31.5f) / 31.5f;
                var r = Mathf.Sqrt(dx * dx + dy * dy);
                // Radial falloff: full alpha at the center, zero at radius 1 and beyond, so the
                // corners stay transparent.
                var a = Mathf.Pow(Mathf.Clamp01(1 - r), 1.6f);
                px[y * 64 + x] = new Color(1, 1, 1, a);
            }
        tex.SetPixels(px);
        // Passing true for makeNoLongerReadable frees the CPU copy after upload; the pixels cannot
        // be read back later.
        tex.Apply(false, true);
        m.SetTexture("_MainTex", tex);
        if (dark) smoke = m; else puff = m;
        return m;
    }
    // A small spherical puff of particles (point quads), color fading to
    // blue so the ignition reads as one coordinated detonation.
    internal static void Burst(Transform parent, int count, float size, float speed,
        float lifetime, bool dark)
    {
        var go = new GameObject(dark ? "Missile vapor" : "Missile ion burst");
        go.transform.SetParent(parent, false);
        var psys = go.AddComponent<ParticleSystem>();
        // Stopped before configuring, since some main-module settings can't be changed while the
        // system plays.
        psys.Stop(true);
        var main = psys.main;
        main.playOnAwake = false;
        main.loop = false;
        main.duration = lifetime;
        main.maxParticles = count;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var emission = psys.emission;
        emission.enabled = false;                          // Emit() only
        var shape = psys.shape;
        shape.enabled = false;                             // we set directions
        var rend = psys.GetComponent<ParticleSystemRenderer>();
        rend.sharedMaterial = ParticleMaterial(dark);
        rend.renderMode = ParticleSystemRenderMode.Billboard;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;
        rend.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        rend.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        var col = psys.colorOverLifetime;
        col.enabled = true;
        var gradient = new Gradient();
        // Ignition fades to saturated blue; vapor reads as dark smoke
        // (cool-blue so the palette holds).
        var startColor = dark ? new Color(0.55f, 0.65f, 0.78f) : Color.white;
        var endColor = dark ? new Color(0.025f, 0.035f, 0.055f) : BastionModel.Blue;
        gradient.colorKeys = new[]
        {
            new GradientColorKey(startColor, 0f),
            new GradientColorKey(endColor, 0.65f)
        };
        gradient.alphaKeys = new[]
        {
            new GradientAlphaKey(dark ? 0.4f : 1f, 0f),
            new GradientAlphaKey(dark ? 0.25f : 0.7f, 0.3f),
            new GradientAlphaKey(0f, 1f)
        };
        col.color = new ParticleSystem.MinMaxGradient(gradient);
        var sizeOverLifetime = psys.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0,
            dark ? 0.4f : 1f, 1, dark ? 2.8f : 0.08f)); // vapor expands; flare shrinks
        psys.Play();
        for (var i = 0; i < count; i++)
        {
            // Fibonacci sphere: evenly spread directions on the whole
            // surface, so no empty wedge no matter the burst size.
            var phi = 1f - 2f * (i + 0.5f) / count;
            // Stepping by the golden angle in radians keeps neighboring points from lining up in
            // columns.
            var theta = i * 2.39996322f;       // golden angle
            var sp = Mathf.Sqrt(1 - phi * phi);
            var u = new Vector3(Mathf.Cos(theta) * sp, phi, Mathf.Sin(theta) * sp);
            // Vapor drifts upward.
            psys.Emit(new ParticleSystem.EmitParams
            {
                position = parent.position,
                velocity = u * speed + Vector3.up * (dark ? 0.9f : 0f),
                startLifetime = lifetime * (0.75f + 0.25f * (i % 3) / 2f),
                startSize = size * (0.8f + 0.4f * (i % 4) / 3f),
                startColor = Color.white
            }, 1);
        }
    }
    // The quiet launcher discharge: a small blue sphere flash at the tube
    // plus a tiny drifting vapor puff — light but unmistakable.
    internal static void Launch(Vector3 at, bool heavy, bool skyfall = false)
    {
        if (Application.isBatchMode) return;            // no particles in batch mode
        var go = new GameObject("Ivory launcher discharge") { transform = { position = at } };
        // Skyfall's discharge is scaled down further than the ordinary one.
        var scale = skyfall ? BastionFlightGeometry.SkyfallVisualWidthScale : BastionFlightGeometry.BatteryVisualWidthScale;
        // With heavy and no skyfall, the flare gets 6 particles of size 0.384 at speed 2.0.
        Burst(go.transform, heavy ? 6 : 3, (heavy ? 0.48f : 0.25f) * scale, (heavy ? 2.5f : 1.5f) * scale, 0.18f, false);
        Burst(go.transform, heavy ? 4 : 2, (heavy ? 0.4f : 0.22f) * scale, (heavy ? 1.25f : 0.75f) * scale, 0.48f, true);
        // Outlives the longest particle, whose vapor lifetime is 0.48, by a small margin before
        // the holder object is removed.
        UnityEngine.Object.Destroy(go, 0.55f);
    }
    // The detonation: an ordinary missile's fireball radius IS its
    // mechanical blast radius (BastionBank.MissileRadius), so the visual
    // never drifts from the damage it represents.
    internal static void Explosion(Vector3 at, bool heavy) =>
        BastionFireExplosion.Spawn(at, heavy ? 1 : 0,
            BastionBank.MissileRadius(heavy));

    // The Skyfall siege detonation — same machinery at the siege
    // warhead's own radius, so its fireball matches its blast.
    internal static void SiegeExplosion(Vector3 at) =>
        BastionFireExplosion.Spawn(at, 2, BastionWarheadGeometry.Radius);
}
}
