/*
 * Adds six lift thrusters to the model's siege part. Each has a hollow nozzle housing, a glow
 * ring, a downward plume and a ground-wash particle system. LateUpdate rebinds whenever the model
 * changes or a port is gone, releasing the old set first. While the owner is alive and sieged, it
 * probes the ground on a timer, eases a shared Strength toward a hover value and drives every
 * port's effects from it. Housings join the model's siege renderer list so character-model
 * material handling covers them. Release removes them again and destroys everything built here.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace IvoryBastion;

/// <summary>
/// A high execution order runs this LateUpdate after default-order scripts, so port positions read
/// here include their updates for the frame.
/// </summary>
[DefaultExecutionOrder(12110)]
public sealed class BastionSiegeThrusters : MonoBehaviour
{
    BastionController owner;
    BastionAnimation model;
    CharacterModel characterModel;
    Transform[] ports;
    Renderer[] housings;
    LineRenderer[] glow;
    BastionThrusterPlume[] plumes;
    ParticleSystem[] wash;
    Mesh nozzleMesh;
    readonly bool[] washing = new bool[6];
    readonly float[] washAt = new float[6];
    readonly int[] washSequence = new int[6];
    readonly RaycastHit[] contacts = new RaycastHit[6];
    readonly bool[] ground = new bool[6];
    float probeAt;
    float targetStrength;

    internal float Strength { get; private set; }

    void Start() => owner = GetComponent<BastionController>();

    void Build()
    {
        nozzleMesh = Nozzle();
        ports = new Transform[6];
        housings = new Renderer[6];
        glow = new LineRenderer[6];
        plumes = new BastionThrusterPlume[6];
        wash = new ParticleSystem[6];
        characterModel = model.GetComponent<CharacterModel>();
        CharacterModel.RendererInfo[] nozzleRenderers = new CharacterModel.RendererInfo[6];
        for (int i = 0; i < 6; i++)
        {
            // Ports sit every 60° starting at 30°, on a 0.64 radius, with angle 0 along local +z.
            float angle = (i + .5f) * Mathf.PI / 3f;
            GameObject port = new("Seraph lift thruster " + i);
            ports[i] = port.transform;
            port.transform.SetParent(model.Siege, false);
            port.transform.localPosition = new(Mathf.Sin(angle) * 0.64f, .16f, Mathf.Cos(angle) * 0.64f);
            port.AddComponent<MeshFilter>().sharedMesh = nozzleMesh;
            MeshRenderer housing = port.AddComponent<MeshRenderer>();
            housings[i] = housing;
            housing.sharedMaterial = BastionModel.Material("LiftHousing", BastionModel.Black, 0f, .55f);
            housing.shadowCastingMode = ShadowCastingMode.On;
            nozzleRenderers[i] = new()
            {
                renderer = housing,
                defaultMaterial = housing.sharedMaterial,
                defaultShadowCastingMode = ShadowCastingMode.On,
                ignoreOverlays = false
            };
            glow[i] = BastionFx.Line(transform, 33, .018f, BastionModel.Blue, true);
            plumes[i] = BastionThrusterPlume.Create(transform, "Seraph siege lift plume " + i, 173 + i * 29);
            wash[i] = BuildWash(i);
        }
        // Appends the housings to any existing siege renderers. When already sieged, the new list
        // is applied at once so the housings take part immediately.
        model.SiegeRenderers = (model.SiegeRenderers ?? new CharacterModel.RendererInfo[0]).Concat(nozzleRenderers).ToArray();
        if (characterModel && owner && owner.Sieged)
            BastionVisualSizing.SetRenderers(characterModel, model.SiegeRenderers);
    }

    ParticleSystem BuildWash(int index)
    {
        GameObject root = new("Seraph soft groundwash " + index);
        root.transform.SetParent(transform, false);
        ParticleSystem system = root.AddComponent<ParticleSystem>();
        // Emission and shape stay off, so particles come only from Emit in GroundWash. World space
        // keeps each puff where it was emitted as the body moves.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = system.main;
        main.playOnAwake = false; main.loop = true; main.duration = 1f;
        main.maxParticles = 10;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = .48f; main.startSpeed = 0f;
        main.gravityModifier = 0f; main.scalingMode = ParticleSystemScalingMode.Shape;
        ParticleSystem.EmissionModule emission = system.emission; emission.enabled = false;
        ParticleSystem.ShapeModule shape = system.shape; shape.enabled = false;
        ParticleSystem.ColorOverLifetimeModule color = system.colorOverLifetime; color.enabled = true;
        color.color = new Gradient
        {
            colorKeys = new[]
            {
                new GradientColorKey(new Color(.50f, .65f, .80f), 0),
                new GradientColorKey(new Color(.26f, .36f, .48f), 1)
            },
            alphaKeys = new[]
            {
                new GradientAlphaKey(0, 0), new GradientAlphaKey(.16f, .2f),
                new GradientAlphaKey(.09f, .55f), new GradientAlphaKey(0, 1)
            }
        };
        ParticleSystem.SizeOverLifetimeModule size = system.sizeOverLifetime; size.enabled = true;
        size.size = new(1f, new AnimationCurve(new Keyframe(0, .55f), new Keyframe(.45f, 1f),
            new Keyframe(1f, 1.5f)));
        ParticleSystemRenderer render = system.GetComponent<ParticleSystemRenderer>();
        render.sharedMaterial = BastionThrusterPlume.VaporMaterial;
        render.renderMode = ParticleSystemRenderMode.Billboard;
        render.shadowCastingMode = ShadowCastingMode.Off; render.receiveShadows = false;
        render.lightProbeUsage = LightProbeUsage.Off; render.reflectionProbeUsage = ReflectionProbeUsage.Off;
        // A fixed seed per port keeps each system's randomness repeatable.
        system.useAutoRandomSeed = false; system.randomSeed = (uint)(501 + index * 37);
        return system;
    }

    void GroundWash(int index, bool visible)
    {
        ParticleSystem system = wash[index];
        if (!system) return;
        // Stops and clears only if the system was running, and resets the timer so the next
        // visible frame emits at once.
        if (!visible)
        {
            if (washing[index]) system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            washing[index] = false; washAt[index] = 0;
            return;
        }
        if (!washing[index]) { system.Play(); washing[index] = true; }
        if (Time.time < washAt[index]) return;
        // The interval shortens with Strength: 0.24 s at 0, 0.19 s at 0.5, 0.14 s at 1.
        washAt[index] = Time.time + Mathf.Lerp(.24f, .14f, Strength);
        RaycastHit contact = contacts[index];
        Vector3 normal = contact.normal;
        // Builds a frame on the hit surface. The helper axis switches to right when the normal
        // lies nearly along z, so the cross product does not vanish.
        Vector3 tangent = Vector3.Cross(normal, Mathf.Abs(normal.z) > .8f ? Vector3.right : Vector3.forward).normalized;
        Vector3 bitangent = Vector3.Cross(normal, tangent);
        int sequence = washSequence[index]++;
        // Each puff advances the angle by a fixed step plus a per-port offset, so successive puffs
        // land at different bearings around the contact.
        float angle = sequence * 2.399963f + index * 1.7f;
        Vector3 radial = tangent * Mathf.Cos(angle) + bitangent * Mathf.Sin(angle);
        // Spread and fade follow ground distance capped at 3.2; e.g. 2 m gives offset 0.31 and
        // fade 0.375. Alpha is Strength times that fade.
        float distance = .09f + Mathf.Min(contact.distance, 3.2f) * .11f;
        float contactFade = 1f - Mathf.Clamp01(contact.distance / 3.2f);
        system.Emit(new ParticleSystem.EmitParams
        {
            position = contact.point + normal * .075f + radial * distance,
            velocity = radial * (.45f + Strength * .6f) +
                normal * .22f,
            startSize = .26f + distance * .65f,
            startLifetime = .38f + sequence % 4 * .045f,
            rotation = angle * Mathf.Rad2Deg,
            startColor = new Color(1, 1, 1, Strength * contactFade)
        }, 1);
    }

    bool NeedsBind(BastionAnimation current)
    {
        // Rebinding is needed when the model object changed, nothing is built yet, or any port
        // object has been destroyed.
        if (current != model || ports == null) return true;
        for (int i = 0; i < ports.Length; i++) if (!ports[i]) return true;
        return false;
    }

    void LateUpdate()
    {
        if (Application.isBatchMode || !owner) return;
        var current = owner.Model;
        if (NeedsBind(current))
        {
            // Release runs before model is replaced, so the housings leave the old model's
            // renderer lists.
            Release();
            model = current;
            if (!model || !model.Siege) return;
            Build();
        }
        if (!model || ports == null) return;
        bool visible = owner.Alive && owner.Sieged && model.Siege.gameObject.activeInHierarchy;
        if (visible && Time.time >= probeAt)
        {
            // Probes run every 0.12 s. The centre ray starts 0.25 m higher, which is subtracted
            // from the hit distance before computing hover strength.
            probeAt = Time.time + .12f;
            Vector3 center = model.Siege.TransformPoint(new Vector3(0, .04f, 0)) + Vector3.up * .25f;
            bool grounded = Physics.Raycast(center, Vector3.down, out var contact, 100f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            targetStrength = BastionVisualRules.HoverStrength(grounded ? contact.distance - .25f : 0f, grounded);
            for (int i = 0; i < 6; i++)
            {
                // Per-port rays reach 12 m, and contacts[i] is only read where ground[i] is true.
                ground[i] = Physics.Raycast(ports[i].position + Vector3.up * .03f,
                    Vector3.down, out contacts[i], 12f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            }
        }
        // Clearing probeAt makes the first visible frame probe immediately.
        if (!visible) { targetStrength = 0; probeAt = 0; }
        // Strength moves at most 3.5 per second, so 0 to 1 takes about 0.29 s.
        Strength = Mathf.MoveTowards(Strength, targetStrength, Time.deltaTime * 3.5f);
        for (int i = 0; i < 6; i++)
        {
            bool active = visible && Strength > .015f;
            glow[i].enabled = active;
            // Wash appears only with ground closer than 3.2 m, the same range GroundWash fades
            // over.
            GroundWash(i, active && ground[i] && contacts[i].distance < 3.2f);
            Vector3 port = ports[i].position;
            float flicker = 1f + .055f * Mathf.Sin(Time.time * 19f + i * 1.7f);
            // Plume length runs from 1.3 to 2.6, times a ±5.5% flicker, and is clipped 0.07 above
            // the ground. E.g. Strength 1, flicker 1 and ground at 1 m give 0.93.
            float requested = (1.3f +
                Strength * 1.3f) * flicker;
            float drop = ground[i]
                ? Mathf.Min(requested, Mathf.Max(0, contacts[i].distance - .07f))
                : requested;
            plumes[i].Update(port, Vector3.down, drop, .62f + Strength * .22f, Strength, 0f, active);
            if (active) Ring(glow[i], port, Vector3.up, .165f, .42f * Strength);
        }
    }

    static void Ring(LineRenderer line, Vector3 at, Vector3 normal, float radius, float alpha)
    {
        Vector3 u = Vector3.Cross(normal, Mathf.Abs(normal.z) > .8f ? Vector3.right : Vector3.forward).normalized;
        Vector3 v = Vector3.Cross(normal, u);
        Color color = BastionModel.Blue; color.a = alpha;
        line.startColor = line.endColor = color;
        // Writes indices 0 to 32 in steps of π/16, so the line needs 33 positions. The last point
        // equals the first, closing the circle.
        for (int i = 0; i <= 32; i++)
        {
            float a = i * Mathf.PI / 16f;
            line.SetPosition(i, at + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * radius);
        }
    }

    static Mesh Nozzle()
    {
        Vector3[] vertices = new Vector3[4 * 24];
        int[] triangles = new int[4 * 24 * 6];
        float[] radii = { .18f, .17f, .11f, .09f };
        float[] heights = { .12f, 0f, 0f, .11f };
        int t = 0;
        // Four rings of 24 vertices trace a closed profile: outer top, outer base, inner base,
        // inner top. Using (ring + 1) % 4 joins the last ring back to the first, making a hollow
        // lip. Each segment adds two triangles, 576 indices in all.
        for (int ring = 0; ring < 4; ring++) for (int segment = 0; segment < 24; segment++)
        {
            float angle = segment * Mathf.PI * 2 / 24;
            int index = ring * 24 + segment;
            vertices[index] = new(Mathf.Cos(angle) * radii[ring], heights[ring], Mathf.Sin(angle) * radii[ring]);
            int next = ring * 24 + (segment + 1) % 24;
            int lowerRing = (ring + 1) % 4 * 24 + segment;
            int lowerNext = (ring + 1) % 4 * 24 + (segment + 1) % 24;
            triangles[t++] = index; triangles[t++] = next; triangles[t++] = lowerRing;
            triangles[t++] = next; triangles[t++] = lowerNext; triangles[t++] = lowerRing;
        }
        Mesh m = new()
        {
            name = "Seraph hollow lift nozzles",
            vertices = vertices,
            triangles = triangles
        };
        m.RecalculateNormals(); m.RecalculateBounds(); return m;
    }

    void Release()
    {
        if (housings != null)
        {
            // Collects the housings built here so they can be filtered out of both the siege list
            // and the character model's active renderers.
            System.Collections.Generic.HashSet<Renderer> owned = new(housings.Where(r => r is not null));
            if (model && model.SiegeRenderers != null)
                model.SiegeRenderers = model.SiegeRenderers.Where(info => !owned.Contains(info.renderer)).ToArray();
            if (characterModel && characterModel.baseRendererInfos != null)
            {
                CharacterModel.RendererInfo[] retained = characterModel.baseRendererInfos
                    .Where(info => !owned.Contains(info.renderer)).ToArray();
                // SetRenderers runs only when an entry was actually removed.
                if (retained.Length != characterModel.baseRendererInfos.Length)
                    BastionVisualSizing.SetRenderers(characterModel, retained);
            }
        }
        if (plumes != null) foreach (var p in plumes) p?.Dispose();
        if (glow != null) foreach (var g in glow) if (g) Destroy(g.gameObject);
        if (wash != null) foreach (var w in wash)
        {
            if (!w) continue;
            w.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            Destroy(w.gameObject);
        }
        if (ports != null) foreach (var p in ports) if (p) Destroy(p.gameObject);
        if (nozzleMesh) Destroy(nozzleMesh);
        // Null ports make NeedsBind return true, so the next LateUpdate rebuilds for the current
        // model.
        ports = null; housings = null; glow = null; plumes = null; wash = null; model = null;
        characterModel = null; nozzleMesh = null;
        Strength = targetStrength = 0; probeAt = 0;
        for (int i = 0; i < ground.Length; i++)
        { ground[i] = washing[i] = false; washAt[i] = 0; washSequence[i] = 0; }
    }

    /// <summary>
    /// Disabling releases everything; re-enabling rebuilds through NeedsBind on the next
    /// LateUpdate.
    /// </summary>
    void OnDisable() => Release();
    void OnDestroy() => Release();
}
