/*
 * Spawns a detonation object with one child particle system per explosion layer. Emission is off,
 * and each frame the particles are rewritten from BastionExplosionGeometry at the current age
 * instead of being simulated. Materials are built once per layer from embedded PNG resources and
 * shared through a static array. A static counter limits the flash lights. The object destroys
 * itself when the tier's lifetime has passed, and OnDestroy returns its light slot.
 */
namespace IvoryBastion;

using System;
using System.IO;
using System.Reflection;
using UnityEngine;

public sealed class BastionFireExplosion : MonoBehaviour
{
    /// <summary>
    /// Incremented in Build and decremented in OnDestroy, and only for instances that set
    /// countedLight.
    /// </summary>
    private static int lightCount;
    /// <summary>
    /// Indexed by layer values 0–3, matching the four-slot loops in Build and RenderParticles.
    /// </summary>
    private static readonly Material[] materials = new Material[4];
    private readonly ParticleSystem[] systems = new ParticleSystem[4];
    /// <summary>
    /// Per-layer buffers sized to each layer's particle count; RenderParticles packs the visible
    /// particles at the front every frame.
    /// </summary>
    private readonly ParticleSystem.Particle[][] particles = new ParticleSystem.Particle[4][];
    private Light flash;
    private bool countedLight;
    private float age;
    private float radius;
    private float duration;
    private int tier;
    private int seed;

    /// <summary>Spawns the warhead detonation: four particle layers whose particles are set
    /// from the elapsed time on every frame.</summary>
    internal static void Spawn(Vector3 at, int tier, float radius)
    {
        // Batch-mode runs get no visuals, and a non-positive radius would only produce empty
        // samples.
        if (Application.isBatchMode || radius <= 0f) return;
        var go = new GameObject("Seraph combustion detonation") { transform = { position = at } };
        var explosion = go.AddComponent<BastionFireExplosion>();
        explosion.tier = Mathf.Clamp(tier, 0, 2);
        explosion.radius = radius;
        // The seed comes from the spawn position, so explosions at the same rounded weighted
        // position share one particle pattern.
        explosion.seed = Mathf.RoundToInt(at.x * 31f + at.y * 17f + at.z * 7f);
        explosion.Build();
    }

    private static Material MaterialFor(BastionExplosionLayer layer)
    {
        var index = (int)layer;
        // The check uses Unity's object truth test, so a destroyed material is rebuilt instead of
        // being reused.
        if (materials[index]) return materials[index];
        var name = layer == BastionExplosionLayer.Flash ? "missile_flash"
            : layer == BastionExplosionLayer.Smoke ? "missile_smoke"
            : layer == BastionExplosionLayer.Fireball ? "missile_bluefire"
            : "missile_ember";
        // LoadImage resizes this texture to the decoded PNG; its true argument marks the texture
        // as non-readable.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        // A missing resource throws FileNotFoundException naming the texture, before anything is
        // cached.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("IvoryBastion.assets." + name + ".png")
            ?? throw new FileNotFoundException(name))
        using (var reader = new BinaryReader(stream))
        {
            ImageConversion.LoadImage(texture, reader.ReadBytes((int)stream.Length), true);
        }
        var additive = layer == BastionExplosionLayer.Flash || layer == BastionExplosionLayer.Spark;
        // Additive layers use queue 3101, one after smoke and fireball, so they draw later.
        var mat = new Material(BastionFx.LineMaterial) { name = "Seraph " + name, renderQueue = additive ? 3101 : 3100 };
        mat.SetTexture("_MainTex", texture);
        // Blend and boost values are set only when the shader copied from the line material
        // exposes them.
        if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        // A destination factor of One makes flash and spark additive; the others use
        // OneMinusSrcAlpha for alpha blending.
        if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", (float)(additive ? UnityEngine.Rendering.BlendMode.One : UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha));
        if (mat.HasProperty("_Boost")) mat.SetFloat("_Boost", 1f);
        materials[index] = mat;
        return mat;
    }

    private void Build()
    {
        duration = BastionExplosionGeometry.Lifetime(tier);
        for (var layerIndex = 0; layerIndex < systems.Length; layerIndex++)
        {
            var layer = (BastionExplosionLayer)layerIndex;
            var child = new GameObject("Detonation " + layer);
            child.transform.SetParent(transform, false);
            var system = child.AddComponent<ParticleSystem>();
            // Stops and clears the new system; with emission and shape disabled below, its only
            // particles are the ones written through SetParticles.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            systems[layerIndex] = system;
            particles[layerIndex] = new ParticleSystem.Particle[BastionExplosionGeometry.Count(layer, tier)];
            var main = system.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = duration;
            main.maxParticles = particles[layerIndex].Length;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.simulationSpeed = 1f;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var emission = system.emission; emission.enabled = false;
            var shape = system.shape; shape.enabled = false;
            var rend = child.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = MaterialFor(layer);
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.maxParticleSize = 1f;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.sortingFudge = layer == BastionExplosionLayer.Smoke ? -0.1f : 0f;
            if (layer == BastionExplosionLayer.Fireball)
            {
                var sheet = system.textureSheetAnimation;
                // The fireball plays its 8 by 4 sheet once per particle life, with frameOverTime
                // running linearly from the first frame to the last.
                sheet.enabled = true; sheet.numTilesX = 8; sheet.numTilesY = 4;
                sheet.animation = ParticleSystemAnimationType.WholeSheet; sheet.cycleCount = 1;
                sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
            }
            system.Play();
        }
        // Heavier detonations get a short flash light; at most four such lights exist at once.
        if (tier > 0 && lightCount < 4)
        {
            flash = gameObject.AddComponent<Light>();
            flash.type = LightType.Point;
            flash.color = new Color(0.18f, 0.48f, 1f);
            flash.range = radius * 1.25f;
            flash.intensity = 4f;
            flash.shadows = LightShadows.None;
            lightCount++;
            countedLight = true;
        }
        // Renders at age zero so the detonation is visible on its spawn frame.
        RenderParticles();
    }

    private void RenderParticles()
    {
        for (var layerIndex = 0; layerIndex < systems.Length; layerIndex++)
        {
            var layer = (BastionExplosionLayer)layerIndex;
            var values = particles[layerIndex];
            // Visible samples are packed to the front, and SetParticles with this count drops the
            // rest.
            var highestIndex = 0;
            for (var particleIndex = 0; particleIndex < values.Length; particleIndex++)
            {
                var sample = BastionExplosionGeometry.At(layer, particleIndex, tier, radius, age, seed);
                if (sample.Alpha <= 0f || sample.Remaining <= 0f) continue;
                var color = layer == BastionExplosionLayer.Flash ? new Color(0.72f, 0.9f, 1f, sample.Alpha)
                    : layer == BastionExplosionLayer.Spark ? new Color(0.18f, 0.57f, 1f, sample.Alpha)
                    : new Color(1f, 1f, 1f, sample.Alpha);
                // A fixed randomSeed per index keeps each particle's identity stable between
                // frames.
                values[highestIndex++] = new ParticleSystem.Particle {
                    position = sample.Position, startSize = sample.Size, rotation = sample.Rotation,
                    startColor = color, startLifetime = sample.Life, remainingLifetime = sample.Remaining,
                    randomSeed = (uint)(particleIndex + 1)
                };
            }
            systems[layerIndex].SetParticles(values, highestIndex);
        }
    }

    private void Update()
    {
        age += Time.deltaTime;
        // The light fades linearly to zero over 0.18 s; for example, intensity is 2 at 0.09 s.
        if (flash) flash.intensity = 4f * Mathf.Clamp01(1f - age / 0.18f);
        // Destruction comes once age reaches the tier's lifetime, for example 2.8 s for tier 2.
        if (age >= duration) { UnityEngine.Object.Destroy(gameObject); return; }
        RenderParticles();
    }

    private void OnDestroy()
    {
        // Only an instance that claimed a slot releases one, and the clamp keeps the counter from
        // going negative.
        if (countedLight) lightCount = Mathf.Max(0, lightCount - 1);
    }
}
