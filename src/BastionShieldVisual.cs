/*
 * Draws a shield shell around the body. The mesh object is built on first need and follows the
 * owner each frame. It fades in while the ability shield is active and flashes briefly after hits.
 * Impact stores up to four recent hit directions, each with per-vertex angular distances.
 * LateUpdate sums their ripples into vertex colours and a small outward push. Transforming starts
 * a timed blend between the two stances, which sets the shell's radius and centre.
 */
using RoR2;
using UnityEngine;

namespace IvoryBastion;

public sealed class BastionShieldVisual : MonoBehaviour
{
    GameObject field;
    Mesh mesh;
    Material material;
    BastionController owner;
    BastionShieldGeometry geometry;
    Vector3[] vertices;
    Color[] colors;
    readonly float[] hitTimes = new[] { -99f, -99f, -99f, -99f };
    readonly float[] strengths = new float[4];
    readonly float[][] distances = new float[4][];
    int nextHit;
    float visibility;
    float transformStarted = -99f;
    float transformDuration;
    float transformFrom;
    float transformTo;

    float DeploymentBlend
    {
        get
        {
            float elapsed = Time.time - transformStarted;
            // The timed blend holds until 0.3 s after the duration, or longer while the owner is
            // still deploying toward the same stance. SmoothStep clamps, so past the duration it
            // stays at the target. With no transition it snaps to the current stance.
            if (transformDuration > 0f && (elapsed < transformDuration + .3f ||
                (owner && owner.Deploying && owner.TransformTargetSiege == transformTo > 0f)))
                return Mathf.Lerp(transformFrom, transformTo, Mathf.SmoothStep(0f, 1f,
                    elapsed / transformDuration));
            return owner && owner.Sieged ? 1f : 0f;
        }
    }

    internal float CurrentRadius => BastionShieldGeometry.FormRadius(DeploymentBlend);

    /// <summary>
    /// Shifts the core position by half the gap between the blended height and the current stance's
    /// height, scaled by body size. The offset is zero once the blend matches the stance.
    /// </summary>
    internal Vector3 Center => owner.Body.corePosition +
        Vector3.up * ((Mathf.Lerp(BastionVisualRules.Height(false), BastionVisualRules.Height(true),
            DeploymentBlend) - BastionVisualRules.Height(owner.Sieged)) * .5f * owner.Body.currentScale);

    internal void Transforming(float duration)
    {
        if (!owner) owner = GetComponent<BastionController>();
        transformFrom = DeploymentBlend;
        // The sign of duration gives the direction: zero or positive blends toward siege, negative
        // blends back; e.g. -1.2 blends to 0 over 1.2 s. Starting from the current blend lets a
        // mid-transition reversal continue without a jump.
        transformTo = duration >= 0f ? 1 : 0;
        transformStarted = Time.time;
        transformDuration = Mathf.Abs(duration);
    }

    void Start() => owner = GetComponent<BastionController>();

    void Build()
    {
        geometry = BastionShieldGeometry.Build();
        vertices = (Vector3[])geometry.Normals.Clone();
        colors = new Color[vertices.Length];
        for (int i = 0; i < distances.Length; i++) distances[i] = new float[vertices.Length];
        mesh = new()
        {
            name = "Seraph continuous shield surface",
            vertices = vertices,
            normals = geometry.Normals,
            triangles = geometry.Triangles,
            colors = colors
        };
        mesh.MarkDynamic();
        // Fixed bounds are set because vertices are rewritten every frame without recalculating
        // them.
        mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2.15f);
        material = new(BastionFx.LineMaterial)
        {
            name = "Seraph continuous blue shield", renderQueue = 3090
        };
        if (material.HasProperty("_Cull")) material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
        // The shell is a separate root object, so it is placed in world space each frame and
        // destroyed explicitly in OnDestroy.
        field = new("Seraph innate blue shield");
        field.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = field.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
    }

    internal void Impact(Vector3 direction, float strength)
    {
        if (Application.isBatchMode) return;
        if (!owner) owner = GetComponent<BastionController>();
        if (!owner || !owner.Alive) return;
        if (!field) Build();
        direction = direction.sqrMagnitude > .001f ? direction.normalized : Vector3.forward;
        // Four-slot ring buffer: a fifth hit overwrites the oldest.
        int hit = nextHit++ % hitTimes.Length;
        hitTimes[hit] = Time.time;
        strengths[hit] = Mathf.Clamp(strength, .4f, 1f);
        for (int i = 0; i < vertices.Length; i++)
            distances[hit][i] = Mathf.Acos(Mathf.Clamp(Vector3.Dot(geometry.Normals[i], direction), -1f, 1f));
        visibility = Mathf.Max(visibility, .65f);
    }

    void LateUpdate()
    {
        if (Application.isBatchMode || !owner) return;
        bool active = owner.AbilityShieldActive;
        // (nextHit + 3) % 4 is the slot written last: after one hit nextHit is 1, giving slot 0.
        bool impact = !active && owner.Alive && Time.time - hitTimes[(nextHit + 3) % 4] < .24f;
        float target = active ? 1 : impact ? .35f : 0;
        visibility = Mathf.MoveTowards(visibility, target,
            Time.deltaTime * (active ? 5 : 7));
        if (visibility <= 0f || !owner.Alive)
        {
            if (field) field.SetActive(false);
            return;
        }
        if (!field) Build();
        field.SetActive(true);
        field.transform.position = Center;
        field.transform.rotation = Quaternion.identity;
        field.transform.localScale = Vector3.one * (CurrentRadius *
            owner.Body.currentScale * Mathf.Lerp(.96f, 1f, visibility));

        Camera camera = Camera.main;
        Vector3 outside = (camera ? camera.transform.position - field.transform.position :
            -owner.Body.inputBank.aimDirection).normalized;
        float now = Time.time;
        for (int v = 0; v < vertices.Length; v++)
        {
            float ripple = 0f;
            for (int h = 0; h < hitTimes.Length; h++)
            {
                float age = now - hitTimes[h];
                if (age < BastionShieldGeometry.RippleDuration)
                    ripple += BastionShieldGeometry.Ripple(distances[h][v], age, strengths[h]);
            }
            // Overlapping ripples are capped at 1.25, so a vertex moves out by at most 2.25% (1.25
            // × 0.018).
            ripple = Mathf.Min(1.25f, ripple);
            colors[v] = BastionShieldGeometry.Tint(geometry.Normals[v], outside, now, ripple, visibility);
            vertices[v] = geometry.Normals[v] * (1f + .018f * ripple);
        }
        mesh.vertices = vertices;
        mesh.colors = colors;
    }

    void OnDestroy()
    {
        if (field) Destroy(field);
        if (mesh) Destroy(mesh);
        if (material) Destroy(material);
    }
}
