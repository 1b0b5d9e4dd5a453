/*
 * Draws wing-thruster exhaust and tracks boost fuel. BastionThrusterVisual binds one plume and one
 * airflow trail to each wing_ or vane_ bone of the controller's model. Each LateUpdate it derives
 * a smoothed strength, exhaust direction and length from the body's velocity and passes them to
 * every plume's Update. A plume is three crossed quads in two layers whose UVs step through an 8×4
 * flipbook atlas. The two layers are cross-faded by vertex alpha, and glow and fleck particles are
 * placed by hand. BastionThrusterReserve is separate state that drains fuel at one unit per second
 * while boosting and refills after a recovery delay.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace IvoryBastion
{
    /// <summary>
    /// Stateless math for the plume: phase advance, atlas frame choice, quad vertex and UV
    /// positions, and fleck motion. A single phase value per plume drives all of it.
    /// </summary>
    internal static class BastionThrusterGeometry
    {
        /// <summary>
        /// Frames must equal Columns times Rows, the atlas layout that UV reads.
        /// </summary>
        internal const int Frames = 32, Columns = 8, Rows = 4, Planes = 3, Flecks = 14;
        /// <summary>
        /// Tile size in pixels. It is used only to inset UVs by half a texel, so sampling never
        /// reaches a neighbouring tile.
        /// </summary>
        internal const int TileWidth = 256, TileHeight = 512;
        static float Frac(float v) => v - (float)Math.Floor(v);
        /// <summary>
        /// Clamps dt to [0, 0.1] and power to [0, 1], so the phase moves 0.72 to 1.16 cycles per
        /// second and wraps into [0, 1). Example: phase 0.95, dt 0.1, power 1 gives 1.066, which
        /// wraps to 0.066.
        /// </summary>
        internal static float Advance(float phase, float deltaTime, float power)
        { float dt = Math.Max(0f, Math.Min(0.1f, deltaTime)), p = Math.Max(0f, Math.Min(1f, power)); return Frac(phase + dt * (0.72f + 0.44f * p)); }
        /// <summary>
        /// The seed shifts each plume's phase so plumes animate out of step. The integer part picks
        /// the frame and the fraction becomes blend toward the next frame. Example: phase 0.5, seed
        /// 31 gives frac(5.869) × 32 = 27.82, so frame 27 with blend ≈ 0.82.
        /// </summary>
        internal static int Frame(float phase, int seed, out float blend)
        { float f = Frac(phase + seed * 0.173205f) * Frames; int a = (int)f; blend = f - a; return a; }
        /// <summary>
        /// Plane i is rotated i × 60° about Y. Corners 0 and 3 sit at lateral −0.5 and corners 1
        /// and 2 at +0.5. Corners 0 and 1 are at height 0 and corners 2 and 3 at height 1, so each
        /// quad spans a unit-tall plume rising along +Y from its base.
        /// </summary>
        internal static Vector3 Vertex(int plane, int corner)
        { float angle = plane * Mathf.PI / Planes, lateral = corner is 0 or 3 ? -0.5f : 0.5f; return new Vector3((float)Math.Cos(angle) * lateral, corner >= 2 ? 1f : 0f, (float)Math.Sin(angle) * lateral); }
        /// <summary>
        /// The column is frame % 8 and the row is counted from the top, because v is flipped.
        /// Example: frame 10 gives column 2 and v row 4 − 1 − 1 = 2, so corner 0 maps to ((2 +
        /// 0.5/256)/8, (2 + 0.5/512)/4).
        /// </summary>
        internal static Vector2 UV(int corner, int frame)
        { float u = corner is 0 or 3 ? 0.5f / TileWidth : (TileWidth - 0.5f) / TileWidth, v = corner >= 2 ? (TileHeight - 0.5f) / TileHeight : 0.5f / TileHeight; return new Vector2((frame % Columns + u) / Columns, (Rows - 1 - frame / Columns + v) / Rows); }
        /// <summary>
        /// Each fleck loops a progress p in [0, 1) at rate 1.15, 1.30 or 1.45 by index % 3, offset
        /// by index and seed. It rises from height 0.12 to 0.98 while its radius grows from 0.08 to
        /// 0.26, and odd indices are mirrored. Alpha is sin²(πp), so it is zero at the loop seam.
        /// Results are in unit plume space and the caller scales them.
        /// </summary>
        internal static Vector3 Fleck(int index, int seed, float time, out float alpha, out float size)
        { float p = Frac(time * (1.15f + index % 3 * 0.15f) + index * 0.618034f + seed * 0.137f), angle = index * 2.399963f + seed + time * 0.45f, radius = (0.08f + 0.18f * p) * (index % 2 == 0 ? 1f : -1f); alpha = (float)Math.Pow(Math.Sin(p * Math.PI), 2) * (0.18f + index % 3 * 0.045f); size = 0.045f + 0.06f * p; return new Vector3((float)Math.Cos(angle) * radius, 0.12f + p * 0.86f, (float)Math.Sin(angle) * radius); }
    }

    internal sealed class BastionThrusterPlume
    {
        /// <summary>
        /// Shared by every plume and built lazily on first use.
        /// </summary>
        static Material gasMaterial, vaporMaterial, glowMaterial;
        readonly GameObject root; readonly Mesh mesh;
        /// <summary>
        /// 24 entries, one for each vertex the constructor builds (3 planes × 2 layers × 4
        /// corners). The arrays are reused every frame to avoid allocation.
        /// </summary>
        readonly Vector2[] uv = new Vector2[BastionThrusterGeometry.Planes * BastionThrusterGeometry.Rows * 2];
        readonly Color[] colors = new Color[BastionThrusterGeometry.Planes * BastionThrusterGeometry.Rows * 2];
        /// <summary>
        /// Index 0 sits at the nozzle and index 1 slightly further down the axis.
        /// </summary>
        readonly ParticleSystem.Particle[] glowParticles = new ParticleSystem.Particle[2];
        readonly ParticleSystem.Particle[] fleckParticles = new ParticleSystem.Particle[BastionThrusterGeometry.Flecks];
        /// <summary>
        /// lastFrame starts at −1 so the first live Update always uploads UVs.
        /// </summary>
        readonly ParticleSystem glow, flecks; readonly int seed; float phase; int lastFrame = -1;
        /// <summary>
        /// Additive materials use destination blend One; the others use OneMinusSrcAlpha.
        /// </summary>
        static Material Material(string name, string asset, bool additive)
        {
            // Copies BastionFx.LineMaterial so it inherits that shader and its settings, then
            // swaps in the atlas texture. The blend and boost properties are set only if the
            // shader exposes them.
            Material result = new Material(BastionFx.LineMaterial);
            result.name = name; result.renderQueue = 3098;
            result.SetTexture("_MainTex", BastionContent.Icon(asset).texture);
            if (result.HasProperty("_DstBlend")) result.SetFloat("_DstBlend", (float)(additive ? BlendMode.One : BlendMode.OneMinusSrcAlpha));
            if (result.HasProperty("_Boost")) result.SetFloat("_Boost", 1f);
            return result;
        }
        /// <summary>
        /// A destroyed Unity material tests false, so these getters rebuild the material instead of
        /// returning a dead reference.
        /// </summary>
        internal static Material VaporMaterial => vaporMaterial = vaporMaterial ? vaporMaterial : Material("Seraph soft thruster vapor", "thruster_vapor", false);
        static Material GasMaterial => gasMaterial = gasMaterial ? gasMaterial : Material("Seraph flowing blue plasma", "thruster_plume", true);
        static Material GlowMaterial => glowMaterial = glowMaterial ? glowMaterial : Material("Seraph nozzle radiance", "thruster_glow", true);
        internal static BastionThrusterPlume Create(Transform parent, string name, int seed) { return new BastionThrusterPlume(parent, name, seed); }
        /// <summary>
        /// Builds the same quad geometry twice. Layer 0 (vertices 0–11) shows the current frame and
        /// layer 1 (vertices 12–23) shows the next one. The vertex base is (row × 3 + plane) × 4,
        /// with triangles 0-1-2 and 0-2-3.
        /// </summary>
        BastionThrusterPlume(Transform parent, string name, int seed)
        {
            this.seed = seed;
            root = new GameObject(name); root.transform.SetParent(parent, false);
            Vector3[] vertices = new Vector3[BastionThrusterGeometry.Planes * 8]; int[] triangles = new int[BastionThrusterGeometry.Planes * 12];
            for (int plane = 0; plane < BastionThrusterGeometry.Planes; plane++) for (int row = 0; row < 2; row++)
            {
                int first = (row * BastionThrusterGeometry.Planes + plane) * 4, sliceTriangle = (row * BastionThrusterGeometry.Planes + plane) * 6;
                for (int corner = 0; corner < 4; corner++) vertices[first + corner] = BastionThrusterGeometry.Vertex(plane, corner);
                triangles[sliceTriangle] = first; triangles[sliceTriangle + 1] = first + 1; triangles[sliceTriangle + 2] = first + 2;
                triangles[sliceTriangle + 3] = first; triangles[sliceTriangle + 4] = first + 2; triangles[sliceTriangle + 5] = first + 3;
            }
            mesh = new Mesh(); mesh.name = "Seraph layered exhaust volume"; mesh.vertices = vertices; mesh.triangles = triangles; mesh.uv = uv; mesh.colors = colors;
            // Vertices never move, so fixed bounds covering the unit plume (height 0 to 1) replace
            // recalculation. Only the UVs and colours change, hence MarkDynamic.
            mesh.RecalculateNormals(); mesh.MarkDynamic(); mesh.bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(1.1f, 1.1f, 1.1f));
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = root.AddComponent<MeshRenderer>(); renderer.sharedMaterial = GasMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false; renderer.lightProbeUsage = LightProbeUsage.Off; renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Both particle systems use the additive glow material and are children of root, so
            // they hide and show with it.
            glow = Particles(root.transform, "Nozzle glow", GlowMaterial, glowParticles.Length); flecks = Particles(root.transform, "Flowing plasma flecks", GlowMaterial, fleckParticles.Length);
            // The plume starts hidden. Update activates it only when its visibility thresholds
            // pass.
            root.SetActive(false);
        }
        static ParticleSystem Particles(Transform parent, string name, Material material, int count)
        {
            GameObject go = new GameObject(name); go.transform.SetParent(parent, false); ParticleSystem system = go.AddComponent<ParticleSystem>();
            // Emission and shape are turned off. Particles exist only through SetParticles in
            // Update, which is why maxParticles equals the fixed array length and the simulation
            // space is World.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main; main.playOnAwake = false; main.loop = true; main.maxParticles = count; main.simulationSpace = ParticleSystemSimulationSpace.World; main.scalingMode = ParticleSystemScalingMode.Shape; main.startSpeed = 0f;
            ParticleSystem.EmissionModule emission = system.emission; emission.enabled = false;
            ParticleSystem.ShapeModule shape = system.shape; shape.enabled = false;
            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = material; renderer.renderMode = ParticleSystemRenderMode.Billboard; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false; renderer.lightProbeUsage = LightProbeUsage.Off; renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return system;
        }
        internal void Update(Vector3 origin, Vector3 axis, float length, float width, float strength, float ignition, bool visible)
        {
            // A plume counts as live only if it is visible and its length, width and strength each
            // exceed a small minimum. Anything below that is treated as off.
            if (!root) return; bool live = visible && length > 0.025f && width > 0.005f && strength > 0.01f;
            if (root.activeSelf != live)
            {
                root.SetActive(live);
                // Play and Clear run only when the active state flips, so the particle systems are
                // not restarted every frame.
                if (live) { glow.Play(); flecks.Play(); } else { glow.Clear(); flecks.Clear(); }
            }
            if (!live) return;
            // A near-zero axis falls back to straight down so FromToRotation gets a valid
            // direction.
            axis = axis.sqrMagnitude > 0.001f ? axis.normalized : Vector3.down;
            Quaternion rotation = Quaternion.FromToRotation(Vector3.up, axis); root.transform.SetPositionAndRotation(origin, rotation);
            Vector3 parentScale = root.transform.parent ? root.transform.parent.lossyScale : Vector3.one;
            // Divides by the parent's lossy scale so the plume's world size equals width × length
            // × width. The 0.001 floor prevents division by zero.
            root.transform.localScale = new Vector3(width / Mathf.Max(.001f, Mathf.Abs(parentScale.x)), length / Mathf.Max(.001f, Mathf.Abs(parentScale.y)), width / Mathf.Max(.001f, Mathf.Abs(parentScale.z)));
            float power = Mathf.Clamp01(strength), spike = Mathf.Clamp01(ignition);
            phase = BastionThrusterGeometry.Advance(phase, Time.deltaTime, power);
            int frame = BastionThrusterGeometry.Frame(phase, seed, out float blend);
            // UVs are rewritten only when the integer frame changes. Blending between frames is
            // done through colours.
            if (frame != lastFrame)
            {
                lastFrame = frame;
                for (int plane = 0; plane < BastionThrusterGeometry.Planes; plane++) for (int corner = 0; corner < 4; corner++)
                    { uv[plane * 4 + corner] = BastionThrusterGeometry.UV(corner, frame); uv[(BastionThrusterGeometry.Planes + plane) * 4 + corner] = BastionThrusterGeometry.UV(corner, (frame + 1) % BastionThrusterGeometry.Frames); }
                mesh.uv = uv;
            }
            // Base alpha runs from 0.32 to 0.48 with power, and ignition adds up to 16%. Example:
            // power 1, spike 1 gives 0.48 × 1.16 ≈ 0.557.
            float alpha = (0.32f + power * 0.16f) * (1f + spike * 0.16f);
            // The first half (layer 0) fades out as blend rises while the second half fades in.
            // Example: blend 0.82 leaves layer 0 at 18% and layer 1 at 82% of alpha.
            for (int i = 0; i < colors.Length; i++) colors[i] = new Color(1f, 1f, 1f, alpha * (i < colors.Length / 2 ? 1f - blend : blend));
            mesh.colors = colors;
            // Particles are rebuilt each frame with a one-second lifetime, so they never expire
            // between updates.
            for (int i = 0; i < glowParticles.Length; i++) glowParticles[i] = new ParticleSystem.Particle { position = origin + axis * (i == 0 ? 0.012f : length * 0.035f), startSize = width * (i == 0 ? .68f : .35f) * (1f + spike * .25f), startColor = new Color(0.6f, 0.88f, 1f, (i == 0 ? .65f : .45f) * (.4f + power * .6f)), startLifetime = 1f, remainingLifetime = 1f };
            glow.SetParticles(glowParticles, glowParticles.Length);
            // Fleck positions are in world space. The plume rotation is applied here and width and
            // length are multiplied directly rather than through the transform scale.
            for (int i = 0; i < fleckParticles.Length; i++) { Vector3 p = BastionThrusterGeometry.Fleck(i, seed, Time.time, out float a, out float s); fleckParticles[i] = new ParticleSystem.Particle { position = origin + rotation * new Vector3(p.x * width, p.y * length, p.z * width), startSize = width * s, startColor = new Color(0.3f, 0.65f, 1f, a * power), startLifetime = 1f, remainingLifetime = 1f }; }
            flecks.SetParticles(fleckParticles, fleckParticles.Length);
        }
        /// <summary>
        /// The mesh is destroyed separately because it was created in code and is not destroyed
        /// along with the GameObject.
        /// </summary>
        internal void Dispose() { if (root) UnityEngine.Object.Destroy(root); if (mesh) UnityEngine.Object.Destroy(mesh); }
    }

    /// <summary>
    /// Boost fuel measured in seconds of boosting. It is drained by Tick while boosting is held and
    /// refilled in proportion to Capacity.
    /// </summary>
    internal sealed class BastionThrusterReserve
    {
        internal int Capacity = BastionBalance.Int(BastionSetting.BoostFuel);
        /// <summary>
        /// Fuel starts full at the configured capacity.
        /// </summary>
        internal float Fuel = BastionBalance.Int(BastionSetting.BoostFuel), Recovery;
        internal bool Active, Exhausted;
        /// <summary>
        /// At least 0.25 seconds of fuel is needed to begin a boost, and never while Exhausted.
        /// </summary>
        internal bool CanStart => Fuel >= 0.25f && !Exhausted;
        internal float Fraction => Math.Max(0f, Math.Min(1f, Fuel / Capacity));
        internal void Resize(int capacity)
        {
            // The floor of 1 keeps Fraction's divisor nonzero. Fuel is clipped to a smaller
            // capacity but not raised for a larger one.
            Capacity = Math.Max(1, capacity); Fuel = Math.Min(Fuel, Capacity);
        }
        internal void Restore(float seconds)
        {
            if (float.IsNaN(seconds) || seconds <= 0f) return;
            Fuel = Math.Min(Capacity, Fuel + seconds);
        }
        /// <summary>
        /// Ignores non-positive, NaN or infinite dt so a bad frame cannot corrupt Fuel.
        /// </summary>
        internal void Tick(float dt, bool held, bool available, float refillSeconds, float overdrive)
        {
            if (dt <= 0f || float.IsNaN(dt) || float.IsInfinity(dt)) return;
            // Exhausted clears only once the button is released, so after running dry the player
            // must press again.
            if (!held) Exhausted = false;
            Active = held && available && !Exhausted && Fuel > 0f;
            // Every active tick resets Recovery to the full delay. Reaching zero fuel ends the
            // boost and sets Exhausted.
            if (Active) { Fuel = Math.Max(0, Fuel - dt); Recovery = BastionBalance.Get(BastionSetting.BoostRecovery); if (Fuel <= 0) { Active = false; Exhausted = true; } return; }
            // The recovery delay consumes dt first, and only the rest refills. Example: Recovery
            // 0.04 and dt 0.1 leave a refill of 0.06.
            float recovering = Math.Min(dt, Math.Max(0f, Recovery)); Recovery = Math.Max(0, Recovery - dt); float refill = dt - recovering;
            // For the part of the refill time that falls inside the overdrive window after
            // recovery, the rate is multiplied by ShiftRefillMultiplier.
            refill += (BastionBalance.Get(BastionSetting.ShiftRefillMultiplier) - 1f) * Math.Min(refill, Math.Max(0f, overdrive - recovering));
            // Scaled so that an empty reserve fills in refillSeconds, with a floor of 0.05.
            // Example: Capacity 4, refillSeconds 8, refill 0.06 adds 0.03 fuel.
            Restore(refill * Capacity / Math.Max(.05f, refillSeconds));
        }
    }

    /// <summary>
    /// A high execution order runs this LateUpdate after components with lower order values.
    /// </summary>
    [DefaultExecutionOrder(12100)]
    public sealed class BastionThrusterVisual : MonoBehaviour
    {
        BastionController controller; BastionAnimation boundModel; Transform[] ports; BastionThrusterPlume[] plumes; TrailRenderer[] airflow;
        /// <summary>
        /// ignited starts at −99, so Time.time − ignited is at least 99 before the first Ignite.
        /// </summary>
        float strength, airStrength, ignited = -99f; Vector3 lastPosition;
        readonly Gradient gradient = new Gradient();
        readonly GradientColorKey[] colours = { new GradientColorKey(new Color(.83f,.95f,1f),0), new GradientColorKey(new Color(.14f,.53f,1f),1) };
        readonly GradientAlphaKey[] alpha = new GradientAlphaKey[4];
        /// <summary>
        /// −1 forces the first LateUpdate to build the trail gradient.
        /// </summary>
        float lastAlpha = -1f;
        void Start() { controller = GetComponent<BastionController>(); lastPosition = transform.position; }
        internal void Ignite() { ignited = Time.time; }
        internal static Vector3 PetalTip(Transform port)
        {
            // Prefers a child named tip_ plus the port name. Otherwise it estimates a local
            // offset, mirrored for names ending in "l" and set higher for wing_ bones.
            Transform exact = port.Find("tip_" + port.name); if (exact) return exact.position;
            float side = port.name.EndsWith("l") ? -1f : 1f; bool wing = port.name.StartsWith("wing_");
            return port.TransformPoint(new Vector3(side * .32f, wing ? .56f : -.275f, -.12f));
        }
        void Bind()
        {
            // Rebinding first disposes old plumes and destroys old trails so the model swap leaves
            // nothing behind.
            if (plumes != null) foreach (BastionThrusterPlume plume in plumes) plume?.Dispose();
            if (airflow != null) foreach (TrailRenderer trail in airflow) if (trail) Destroy(trail.gameObject);
            BastionAnimation model = controller.Model; boundModel = model;
            if (!model) { ports = null; return; }
            // Only bones whose names start with wing_ or vane_ get a plume and a trail, at
            // matching indices.
            ports = model.MobileBones.Where(b => b.name.StartsWith("wing_") || b.name.StartsWith("vane_")).ToArray();
            plumes = new BastionThrusterPlume[ports.Length]; airflow = new TrailRenderer[ports.Length]; lastAlpha = -1f;
            for (int i = 0; i < ports.Length; i++)
            {
                // Seeds start at 31 and rise by one per port, offsetting each plume's flipbook
                // phase.
                plumes[i] = BastionThrusterPlume.Create(transform, "Seraph wing plasma plume " + i, i + 31);
                GameObject go = new GameObject("Seraph wingtip airflow"); go.transform.SetParent(transform, false);
                TrailRenderer trail = go.AddComponent<TrailRenderer>(); airflow[i] = trail;
                trail.sharedMaterial = BastionFx.LineMaterial; trail.time = 0.18f; trail.minVertexDistance = 0.06f; trail.emitting = false; trail.autodestruct = false;
                trail.numCapVertices = 2; trail.numCornerVertices = 2;
                trail.widthCurve = new AnimationCurve(new Keyframe(0, .3f), new Keyframe(.15f, 1f), new Keyframe(1, 0f));
                trail.shadowCastingMode = ShadowCastingMode.Off;
                trail.receiveShadows = false; trail.lightProbeUsage = LightProbeUsage.Off; trail.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }
        }
        void LateUpdate()
        {
            if (Application.isBatchMode || !controller || !controller.Body) return;
            // Rebinds when there are no ports yet, when the controller's model changed, or when
            // any bound bone was destroyed.
            if (ports == null || boundModel != controller.Model || ports.Any(p => !p)) { Bind(); if (ports == null) return; }
            // dt is capped at 0.05 so a long frame cannot jump the smoothing or fade steps.
            CharacterBody body = controller.Body; Vector3 velocity = body.characterMotor ? body.characterMotor.velocity : Vector3.zero; float speed = velocity.magnitude; float dt = Mathf.Min(0.05f, Time.deltaTime);
            bool live = !controller.Sieged && controller.Alive && controller.Model && controller.Model.Mobile.gameObject.activeSelf;
            float spike = BastionEffectGeometry.Ignition(Time.time - ignited);
            // The pulse servos between an idle glow and a saturated boost exhaust. Its height and
            // ignition flare are separate, but both originate at this owner velocity.
            strength = Mathf.Lerp(strength, controller.Boosting ? 1f : 0.16f + Mathf.Min(speed, 20f) * 0.012f, 1f - Mathf.Exp(-12f * dt));
            // Exhaust points against velocity above speed 2. Otherwise it points against the aim
            // direction while boosting, or falls back to straight down.
            Vector3 exhaust = speed > 2f ? -velocity / speed : controller.Boosting && body.inputBank ? -body.inputBank.aimDirection : Vector3.down;
            if (exhaust.sqrMagnitude < 0.001f) exhaust = Vector3.down; exhaust.Normalize();
            // Example: speed 20, strength 1, no spike gives (0.55 + 0.64) × 1 = 1.19. Speed stops
            // counting at 45.
            float exhaustLength = (0.55f + Mathf.Min(speed, 45f) * 0.032f) * strength * (1f + spike * 0.15f);
            // The trail target goes from 0 at speed 5 to 1 at speed 28. It drops to 0 at once when
            // not boosting.
            bool air = live && controller.Boosting; float targetAir = air ? Mathf.InverseLerp(5f, 28f, speed) : 0f;
            airStrength = air ? Mathf.MoveTowards(airStrength, targetAir, dt * 5f) : 0f;
            // Movement beyond max(6, three frames of travel) counts as a teleport. Example: speed
            // 30 and dt 0.05 give 4.5, so the threshold is 6.
            bool teleported = (transform.position - lastPosition).sqrMagnitude > Mathf.Pow(Mathf.Max(6f, speed * dt * 3f), 2f);
            lastPosition = transform.position;
            // The gradient is rebuilt and reassigned only when airStrength has moved more than
            // 0.015 since the last build.
            if (Mathf.Abs(airStrength - lastAlpha) > 0.015f)
            {
                lastAlpha = airStrength; alpha[0] = new GradientAlphaKey(0f, 0f); alpha[1] = new GradientAlphaKey(0.48f * airStrength, 0.14f); alpha[2] = new GradientAlphaKey(0.16f * airStrength, 0.7f); alpha[3] = new GradientAlphaKey(0f, 1f);
                gradient.SetKeys(colours, alpha); foreach (TrailRenderer trail in airflow) trail.colorGradient = gradient;
            }
            for (int i = 0; i < ports.Length; i++)
            {
                // The plume origin sits slightly behind each port along its local −Z axis.
                Vector3 origin = ports[i].TransformPoint(new Vector3(0, 0, -0.045f));
                // Width runs from 0.09 at zero strength to 0.22 at full strength, and ignition
                // adds up to 20%.
                plumes[i].Update(origin, exhaust, exhaustLength, (.09f + .13f * strength) * (1f + spike * .2f), strength, spike, live);
                TrailRenderer trail = airflow[i];
                trail.transform.position = PetalTip(ports[i]);
                trail.widthMultiplier = .015f + .025f * airStrength;
                // Trail time shrinks as speed rises, clamped to [0.05, 0.25]. Example: speed 20
                // gives (1.4 + 1.1)/20 = 0.125.
                trail.time = Mathf.Clamp((1.4f + Mathf.Min(speed, 40f) * 0.055f) / Mathf.Max(speed, 1f), .05f, .25f);
                // Clears on a teleport or when not boosting. It also clears just before emission
                // resumes, so a new trail never links to an old stale segment.
                bool emit = air && speed > 5f && !teleported; trail.enabled = air && !teleported; bool clear = !air || teleported; if (clear) trail.Clear(); else if (emit && !trail.emitting) trail.Clear(); trail.emitting = emit;
            }
        }
        void OnDisable()
        {
            // Calling Update with visible false hides each plume and clears its particles without
            // destroying it.
            if (plumes != null) foreach (BastionThrusterPlume plume in plumes) plume?.Update(Vector3.zero, Vector3.down, 0, 0, 0, 0, false);
            if (airflow != null) foreach (TrailRenderer trail in airflow) if (trail) { trail.emitting = false; trail.Clear(); trail.enabled = false; }
        }
        void OnDestroy()
        {
            if (plumes != null) foreach (BastionThrusterPlume plume in plumes) plume?.Dispose();
            if (airflow != null) foreach (TrailRenderer trail in airflow) if (trail) Destroy(trail.gameObject);
        }
    }
}
