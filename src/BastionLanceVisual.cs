/*
 * Draws a brief beam between two points: three stacked line layers, two braided filaments,
 * expanding rings at both ends, six corona spokes at the far end, sparks and a point light. Create
 * spawns a GameObject and Build sets everything up once. Each frame Update advances age and Render
 * recomputes colors, widths and vertex positions from it, until Duration (0.72 s) passes and the
 * object destroys itself. All renderers share one static material that is created on first use.
 */
using UnityEngine;

namespace IvoryBastion
{
    public sealed class BastionLanceVisual : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance and built once from BastionFx.LineMaterial.
        /// </summary>
        private static Material material;
        private readonly LineRenderer[] layers = new LineRenderer[3];
        /// <summary>
        /// Indexed in parallel with layers and colors: a wide translucent glow, a middle band and a
        /// thin white core.
        /// </summary>
        private readonly float[] widths = { 1.8f, 0.9f, 0.3f };
        private readonly Color[] colors = { new Color(0.1f, 0.36f, 1f, 0.32f), new Color(0.15f, 0.7f, 1f, 0.95f), Color.white };
        private readonly LineRenderer[] filaments = new LineRenderer[2];
        private readonly LineRenderer[] corona = new LineRenderer[6];
        private LineRenderer muzzleRing, impactRing;
        private Light flash;
        private Vector3 start, end, across, up;
        private float age;
        private const float Duration = 0.72f;

        internal static void Create(Vector3 start, Vector3 end)
        {
            if (Application.isBatchMode) return;
            var g = new GameObject("Ivory ion lance discharge");
            var v = g.AddComponent<BastionLanceVisual>();
            v.start = start; v.end = end; g.transform.position = start; v.Build();
        }

        private void Build()
        {
            if (!material)
            {
                material = new Material(BastionFx.LineMaterial) { name = "Ivory luminous lance", renderQueue = 3101 };
                // When the shader exposes these properties, the SrcAlpha and One blend factors
                // make the lines add light onto the scene.
                if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
                if (material.HasProperty("_Boost")) material.SetFloat("_Boost", 2f);
            }
            // A zero-length beam normalizes to a zero vector, so forward is used to keep the frame
            // below defined.
            Vector3 axis = (end - start).normalized; if (axis.sqrMagnitude < .01f) axis = Vector3.forward;
            // The reference axis is switched to forward when the beam is within about 18 degrees
            // of vertical (|y| > 0.95), so the cross product cannot collapse. across and up then
            // form a frame perpendicular to the beam for the rings, filaments and corona.
            across = Vector3.Cross(axis, Mathf.Abs(axis.y) > .95f ? Vector3.forward : Vector3.up).normalized;
            up = Vector3.Cross(across, axis).normalized;
            for (int i = 0; i < layers.Length; i++)
            {
                var r = BastionFx.Line(transform, 2, widths[i], colors[i], true);
                r.sharedMaterial = material;
                // The width along the line goes from 0.72 at the muzzle to full by 2.5% of its
                // length, holds until 96%, then tapers to 0.65 at the end.
                r.widthCurve = new AnimationCurve(new Keyframe(0, Duration), new Keyframe(.025f, 1f),
                    new Keyframe(.96f, 1f), new Keyframe(1, .65f));
                r.SetPosition(0, start); r.SetPosition(1, end); layers[i] = r;
            }
            // The rings use 49 vertices so that vertex 48 lands back on phase 2π and closes the
            // loop.
            muzzleRing = BastionFx.Line(transform, 49, .11f, BastionModel.Blue, true);
            muzzleRing.sharedMaterial = material;
            impactRing = BastionFx.Line(transform, 49, .08f, BastionModel.Blue, true);
            impactRing.sharedMaterial = material;
            for (int i = 0; i < 2; i++)
            {
                filaments[i] = BastionFx.Line(transform, 33, .045f, BastionModel.White, true);
                filaments[i].sharedMaterial = material;
            }
            for (int i = 0; i < corona.Length; i++)
            {
                corona[i] = BastionFx.Line(transform, 4, .065f, BastionModel.White, true);
                corona[i].sharedMaterial = material;
                corona[i].widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            }
            // Sparks burst at the impact point, facing back toward the muzzle.
            BastionAccentFx.Sparks(end, -axis, true, 2f);
            flash = gameObject.AddComponent<Light>();
            flash.color = new Color(.35f, .75f, 1f); flash.type = LightType.Point; flash.range = 8f;
            flash.intensity = 4f; flash.shadows = LightShadows.None;
            Render();
        }

        private void Update()
        {
            age += Time.deltaTime;
            // The object is destroyed on the frame age reaches Duration, and Render is skipped on
            // that frame.
            if (age >= Duration) { Destroy(gameObject); return; }
            Render();
        }

        private void Render()
        {
            // e scales both alpha and width, and width never falls below 55% of its base: e = 0
            // gives 0.55 and e = 1 gives 1.
            float e = BastionEffectGeometry.LanceFade(age);
            for (int i = 0; i < layers.Length; i++)
            {
                Color c = colors[i]; c.a *= e; layers[i].startColor = layers[i].endColor = c;
                layers[i].widthMultiplier = widths[i] * (.55f + .45f * e);
            }
            // The rings fade linearly over 0.5 s and grow from radii 0.3 and 0.18 at 2.2 and 3
            // units/s. At age 0.5 the radii are 1.4 and 1.68 and the alpha is 0.
            float caustic = Mathf.Clamp01(1f - age / .5f);
            Color ringColor = BastionModel.Blue; ringColor.a = caustic;
            muzzleRing.startColor = muzzleRing.endColor = impactRing.startColor = impactRing.endColor = ringColor;
            for (int vertex = 0; vertex < 49; vertex++)
            {
                float phase = vertex / 48f * Mathf.PI * 2f;
                Vector3 side = across * Mathf.Cos(phase) + up * Mathf.Sin(phase);
                muzzleRing.SetPosition(vertex, start + side * (.3f + age * 2.2f));
                impactRing.SetPosition(vertex, end + side * (.18f + age * 3f));
            }
            // The two strands have opposite phase around the beam axis.
            for (int strand = 0; strand < 2; strand++)
            {
                Color braidColor = BastionModel.White; braidColor.a = e * .7f;
                filaments[strand].startColor = filaments[strand].endColor = braidColor;
                for (int vertex = 0; vertex < 33; vertex++)
                {
                    float amount = vertex / 32f;
                    // Each strand twists 10 radians along the beam and scrolls at 18 rad/s.
                    float side = amount * 10f - age * 18f + strand * Mathf.PI;
                    // A Gaussian bulge of width 0.13 travels from the muzzle to the impact point
                    // over the first 0.15 s. At age 0.075 it is centred at mid-beam.
                    float waist = Mathf.Exp(-Mathf.Pow((amount - Mathf.Clamp01(age / .15f)) / .13f, 2f));
                    // sin(amount·π) pins both ends to the beam axis. The peak radius at the bulge
                    // is (0.075 + 0.13) · e.
                    float radius = Mathf.Sin(amount * Mathf.PI) * (.075f + .13f * waist) * e;
                    filaments[strand].SetPosition(vertex, Vector3.Lerp(start, end, amount) +
                        (across * Mathf.Cos(side) + up * Mathf.Sin(side)) * radius);
                }
            }
            Vector3 forward = (end - start).normalized;
            Color coronaColor = BastionModel.White;
            // The spokes fade from alpha 0.88 to 0 over 0.36 s, and their blue tails carry 20% of
            // that alpha.
            coronaColor.a = Mathf.Clamp01(1f - age / .36f) * .88f;
            for (int spoke = 0; spoke < corona.Length; spoke++)
            {
                corona[spoke].startColor = coronaColor;
                Color tail = BastionModel.Blue; tail.a = coronaColor.a * .2f;
                corona[spoke].endColor = tail;
                for (int vertex = 0; vertex < 4; vertex++)
                {
                    Vector3 crown = BastionEffectGeometry.LanceCrown(spoke, vertex, age);
                    // LanceCrown's x, y and z are offsets along across, up and the beam direction,
                    // measured from the impact point.
                    corona[spoke].SetPosition(vertex, end + across * crown.x + up * crown.y + forward * crown.z);
                }
            }
            // The light dims linearly from intensity 4 to 0 over 0.3 s.
            flash.intensity = 4f * Mathf.Clamp01(1f - age / .3f);
        }
    }
}
