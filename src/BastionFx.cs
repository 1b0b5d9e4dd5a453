/*
 * Builds and plays the client-side visuals for Bastion effect messages. LineMaterial lazily builds
 * one shared alpha-blended material. Line, Part, Pulse and Beam create ribbons, collider-free
 * primitives, expanding rings and fading beams. Play resolves the message's owner and target
 * network objects to bodies, forwards the cue to the owner's model, then switches on the effect
 * kind to spawn visuals here or in other visual classes, and finally plays at most one shared
 * audio event at point A. The helper components BastionFade, BastionPulse and BastionWake animate
 * themselves in Update and destroy their own GameObject once their time runs out.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace IvoryBastion
{
    internal static class BastionFx
    {

        /// <summary>
        /// Cached result of LineMaterial. It stays null until first access, and a destroyed
        /// material also tests false, so the getter would build it again.
        /// </summary>
        private static Material lineMaterial;
        internal static Material LineMaterial
        {
            // Builds the material once, then overwrites its textures, colours and flags so that
            // the LineRenderer vertex colour decides each ribbon's look. Every property is set
            // only when the shader declares it, so missing properties are skipped.
            get
            {
                if (lineMaterial)
                {
                    return lineMaterial;
                }

                // Constructing from the loaded material copies it, so the edits below stay on this
                // copy and leave the loaded asset untouched.
                lineMaterial = new Material(BastionContent.Load<Material>("RoR2/Base/Common/VFX/matTracerBrightTransparent.mat"))
                {
                    name = "IvoryEnergy",
                    renderQueue = 3100
                };
                // White textures multiply by one, leaving the start and end colours set on each
                // LineRenderer as the colour source.
                string[] textures = { "_MainTex", "_RemapTex", "_Cloud1Tex", "_Cloud2Tex" };
                for (int i = 0; i < textures.Length; i++)
                {
                    if (lineMaterial.HasProperty(textures[i]))
                    {
                        lineMaterial.SetTexture(textures[i], Texture2D.whiteTexture);
                    }
                }

                string[] colors = { "_Color", "_TintColor" };
                for (int i = 0; i < colors.Length; i++)
                {
                    if (lineMaterial.HasProperty(colors[i]))
                    {
                        lineMaterial.SetColor(colors[i], Color.white);
                    }
                }

                // Each of these floats that the shader declares is set to 1. The three keywords
                // after this loop are enabled without any HasProperty check.
                string[] floats = { "_AlphaBoost", "_Boost", "_VertexAlphaOn", "_VertexColorOn", "_DisableRemapOn" };
                for (int i = 0; i < floats.Length; i++)
                {
                    if (lineMaterial.HasProperty(floats[i]))
                    {
                        lineMaterial.SetFloat(floats[i], 1f);
                    }
                }

                lineMaterial.EnableKeyword("VERTEXALPHA");
                lineMaterial.EnableKeyword("VERTEXCOLOR");
                lineMaterial.EnableKeyword("DISABLEREMAP");
                // Source alpha and one-minus-source-alpha give ordinary alpha blending, so
                // lowering a colour's alpha fades the ribbon, which BastionFade, BastionPulse and
                // BastionWake rely on.
                if (lineMaterial.HasProperty("_SrcBlend"))
                {
                    lineMaterial.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                }

                if (lineMaterial.HasProperty("_DstBlend"))
                {
                    lineMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                }

                // Without depth writes, overlapping transparent ribbons do not hide one another,
                // and turning culling off keeps flat ribbons visible from either side.
                if (lineMaterial.HasProperty("_ZWrite"))
                {
                    lineMaterial.SetFloat("_ZWrite", 0f);
                }

                if (lineMaterial.HasProperty("_Cull"))
                {
                    lineMaterial.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
                }

                return lineMaterial;
            }
        }

        // Build a beam out of alpha-blended energy ribbons.
        internal static LineRenderer Line(Transform parent, int count, float width, Color color, bool world = true)
        {
            // The holder is parented without keeping world position, so it sits at the parent's
            // origin. With world false the positions are local to it; BastionPulse uses this so
            // its rings move with the pulse object. The caller must fill all count positions.
            GameObject holder = new GameObject("Ivory energy ribbon");
            holder.transform.SetParent(parent, false);
            LineRenderer line = holder.AddComponent<LineRenderer>();
            line.sharedMaterial = LineMaterial;
            line.positionCount = count;
            line.widthMultiplier = width;
            line.useWorldSpace = world;
            // Both ends share one colour, and the fading components later rewrite both ends
            // together.
            line.startColor = line.endColor = color;
            line.numCapVertices = 3;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        // Opaque primitive used by weapon hardware, without a collider.
        internal static GameObject Part(Transform parent, PrimitiveType type, Vector3 position, Vector3 size, Material material)
        {
            // CreatePrimitive adds a collider. It is disabled before Destroy because Destroy only
            // takes effect at the end of the frame, and disabling stops it from taking part right
            // away.
            GameObject part = GameObject.CreatePrimitive(type);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localScale = size;
            Collider collider = part.GetComponent<Collider>();
            if (collider)
            {
                collider.enabled = false;
                UnityEngine.Object.Destroy(collider);
            }

            // Assigning sharedMaterial uses the given material directly instead of a per-renderer
            // instance.
            part.GetComponent<Renderer>().sharedMaterial = material;
            return part;
        }

        // Expanding, fading field. Full domes are drawn as stacked latitude and
        // longitude rings so their lifetime remains visible without burying the
        // character inside a solid transparent ball.
        internal static void Pulse(Vector3 at, float radius, float duration, Color color, bool dome = false, Transform follow = null)
        {
            // The holder is placed at the world position first. With follow set, SetParent keeps
            // that world position and the pulse then moves with follow.
            GameObject holder = new GameObject("Ivory pulse");
            holder.transform.position = at;
            if (follow)
            {
                holder.transform.SetParent(follow, true);
            }

            // BastionPulse reads Dome and Color in Start, which runs after these fields are
            // assigned in the same call.
            BastionPulse pulse = holder.AddComponent<BastionPulse>();
            pulse.Radius = radius;
            pulse.Duration = duration;
            pulse.Color = color;
            pulse.Dome = dome;
        }

        // Fading two-point line used for shots, repair beams and similar
        // short effects.
        internal static void Beam(Vector3 a, Vector3 b, float width, float duration, Color color)
        {
            // The holder stays at the world origin, but the line uses world-space positions, so a
            // and b land where given. BastionFade later destroys the holder together with its
            // child ribbon.
            GameObject holder = new GameObject("Ivory beam");
            LineRenderer line = Line(holder.transform, 2, width, color, true);
            line.SetPosition(0, a);
            line.SetPosition(1, b);
            BastionFade fade = holder.AddComponent<BastionFade>();
            fade.Line = line;
            fade.Duration = duration;
            fade.Color = color;
        }

        /// <summary>
        /// Owner or target may fail to resolve. Cases that need the owner's body test it first,
        /// while position-only cases still draw at A and B.
        /// </summary>
        internal static void Play(BastionEffect m)
        {
            GameObject ownerObject = Util.FindNetworkObject(m.Owner);
            CharacterBody owner = ownerObject ? ownerObject.GetComponent<CharacterBody>() : null;
            GameObject targetObject = Util.FindNetworkObject(m.Target);
            CharacterBody target = targetObject ? targetObject.GetComponent<CharacterBody>() : null;
            if (owner)
            {
                // Every kind is first cued on the owner's model. The null-conditionals skip this
                // when the controller or model is absent.
                owner.GetComponent<BastionController>()?.Model?.Cue(m.Kind, m.Value, m.A, m.Id);
            }

            string audioEvent = null;
            switch (m.Kind)
            {
                case BastionFxKind.ShieldHit:
                    if (owner)
                    {
                        owner.GetComponent<BastionShieldVisual>()?.Impact(m.A, m.Value);
                        // Only the client with effective authority over the owner stops the shield
                        // recharge sound, the same check used by ShieldBreak and ShieldRecharge.
                        if (owner.hasEffectiveAuthority)
                        {
                            BastionAudio.StopShieldRecharge();
                        }
                    }
                    break;
                case BastionFxKind.AegisHit:
                    if (owner)
                    {
                        owner.GetComponent<BastionAegisVisual>()?.Impact(m.A);
                    }
                    break;
                case BastionFxKind.ShieldBreak:
                    if (owner && owner.hasEffectiveAuthority)
                    {
                        BastionAudio.StopShieldRecharge();
                        BastionAudio.Cue("shieldbreak", owner.corePosition, 0.48f, 1f, false);
                    }
                    break;
                case BastionFxKind.ShieldRecharge:
                    if (owner && owner.hasEffectiveAuthority)
                    {
                        BastionAudio.BeginShieldRecharge(owner.corePosition);
                    }
                    break;
                case BastionFxKind.Pistol:
                    // The outer ribbon gives the thin blade; the smaller
                    // inner ribbon supplies the bright core.
                    Beam(m.A, m.B, 0.055f, 0.12f, BastionModel.Blue);
                    Beam(m.A, m.B, 0.018f, 0.08f, BastionModel.White);
                    // One burst sits at the muzzle and points along the shot, the other sits at
                    // the hit point and points back toward the muzzle; the flag differs between
                    // them.
                    BastionAccentFx.Sparks(m.A, m.B - m.A, false, 1f);
                    BastionAccentFx.Sparks(m.B, m.A - m.B, true, 1f);
                    audioEvent = "pistol";
                    break;
                case BastionFxKind.UnitShot:
                    BastionUnitVisual.Cue(m.A);
                    BastionAccentFx.Sparks(m.A, m.B - m.A, false, 0.65f);
                    Beam(m.A, m.B, 0.035f, 0.12f, BastionModel.Blue);
                    audioEvent = "pistol";
                    break;
                case BastionFxKind.Laser:
                    BastionLanceVisual.Create(m.A, m.B);
                    audioEvent = "laser";
                    break;
                case BastionFxKind.LaserImpact:
                    BastionFireExplosion.Spawn(m.A, 1, BastionBank.LaserBlastRadius);
                    BastionAudio.Cue("impact", m.A, 0.8f, 1f, false);
                    break;
                case BastionFxKind.Missile:
                case BastionFxKind.HeavyMissile:
                    // The missile sound plays only when Create returns true, so a missile with no
                    // visual stays silent.
                    if (BastionMissileVisual.Create(m, target))
                    {
                        audioEvent = m.Kind == BastionFxKind.HeavyMissile ? "heavy" : "missile";
                    }
                    break;
                case BastionFxKind.Impact:
                case BastionFxKind.HeavyImpact:
                {
                    // The in-flight missile visual matching this owner and Id is closed before the
                    // explosion is spawned at A.
                    BastionMissileVisual.End(m.Owner.Value, m.Id);
                    bool heavy = m.Kind == BastionFxKind.HeavyImpact;
                    BastionMissileFx.Explosion(m.A, heavy);
                    audioEvent = heavy ? "explosion" : "impact";
                    break;
                }
                case BastionFxKind.Protocol:
                    // A Value above 0.5 adds the voice line, while the Aegis trigger and the sound
                    // play in every case.
                    if (m.Value > 0.5f)
                    {
                        BastionVoice.Request(owner, "voice_aegis");
                    }
                    if (owner)
                    {
                        owner.GetComponent<BastionAegisVisual>()?.Trigger();
                    }
                    audioEvent = "protocol";
                    break;
                case BastionFxKind.Dash:
                    if (owner)
                    {
                        // The wake is a separate unparented object starting at A, and BastionWake
                        // samples the owner's position on its own from then on.
                        GameObject wake = new GameObject("Slipstream wake");
                        wake.transform.position = m.A;
                        wake.AddComponent<BastionWake>().Follow = owner.transform;
                    }
                    audioEvent = "dash";
                    break;
                case BastionFxKind.Boost:
                    if (owner)
                    {
                        owner.GetComponent<BastionThrusterVisual>()?.Ignite();
                    }
                    audioEvent = "dash";
                    break;
                case BastionFxKind.Transform:
                    // The broadcast reaches everyone; retarget only the Bastion
                    // so the new silhouette appears immediately, then layer a
                    // short flare over the completed Shield presentation.
                    if (owner)
                    {
                        owner.GetComponent<BastionShieldVisual>()?.Transforming(m.Value);
                    }
                    // The accent flare is created even when the owner did not resolve, and the
                    // owner is passed through as is.
                    BastionAccentFx.Create(m.Kind, m.A, owner, m.Value);
                    audioEvent = "transform";
                    break;
                case BastionFxKind.Redline:
                    BastionVoice.Request(owner, "voice_mobile");
                    BastionBlueShiftVisual.Create(owner);
                    audioEvent = "blueshift";
                    break;
                case BastionFxKind.Saturation:
                    BastionVoice.Request(owner, "voice_siege");
                    BastionAccentFx.Create(m.Kind, m.A, owner, 0f);
                    audioEvent = "barrage";
                    break;
                case BastionFxKind.Upgrade:
                    BastionAccentFx.Create(m.Kind, m.A, owner, 0f);
                    audioEvent = "upgrade";
                    break;
                case BastionFxKind.MissileEnd:
                    // Unlike Impact, this only closes the missile visual, with no explosion or
                    // sound.
                    BastionMissileVisual.End(m.Owner.Value, m.Id);
                    break;
                case BastionFxKind.SiegeWarhead:
                    BastionWarheadVisual.Create(m);
                    BastionAudio.Cue("siege_launch", m.A, 0.7f, 1f, false);
                    break;
                case BastionFxKind.SiegeWarheadImpact:
                    BastionWarheadVisual.End(m.Owner.Value, m.Id);
                    BastionMissileFx.SiegeExplosion(m.A);
                    BastionAudio.Cue("siege_impact", m.A, 0.8f, 1f, false);
                    break;
                case BastionFxKind.SiegeWarheadEnd:
                    BastionWarheadVisual.End(m.Owner.Value, m.Id);
                    break;
                case BastionFxKind.Guardian:
                    BastionUnitVisual.Cue(m.A);
                    // The ring radius is read from the current balance setting each time, so a
                    // changed pull radius resizes the ring.
                    Pulse(m.A, BastionBalance.Get(BastionSetting.BulwarkPullRadius), 0.65f, BastionModel.Blue);
                    audioEvent = "guardian";
                    break;
                case BastionFxKind.Repair:
                    BastionUnitVisual.Cue(m.A);
                    Beam(m.A, m.B, 0.055f, 0.4f, BastionModel.Blue);
                    break;
                case BastionFxKind.Intercept:
                    BastionUnitVisual.Cue(m.A);
                    Beam(m.A, m.B, 0.045f, 0.15f, BastionModel.White);
                    BastionAccentFx.Sparks(m.B, m.A - m.B, true, 0.7f);
                    break;
            }

            // A single cue at A at volume 1. Cases that play their own sound, or none, leave
            // audioEvent null so nothing plays twice.
            if (audioEvent != null)
            {
                BastionAudio.Cue(audioEvent, m.A, 1f, 1f, false);
            }
        }
    }

    /// <summary>
    /// Fades a beam's alpha linearly to zero over Duration, then destroys the holder.
    /// </summary>
    public sealed class BastionFade : MonoBehaviour
    {
        internal LineRenderer Line;
        internal float Duration;
        internal Color Color;
        private float age;
        private void Update()
        {
            age += Time.deltaTime;
            if (age >= Duration)
            {
                Destroy(gameObject);
                return;
            }

            Color faded = Color;
            // For example, with Duration 0.12 at age 0.06 the alpha is halved. A Duration of 0 is
            // caught by the check above on the first frame, before this division.
            faded.a *= 1f - age / Duration;
            Line.startColor = Line.endColor = faded;
        }
    }

    /// <summary>
    /// Draws either a flat expanding ground ring or a wire dome of rings, then removes itself after
    /// Duration.
    /// </summary>
    public sealed class BastionPulse : MonoBehaviour
    {
        internal float Radius;
        internal float Duration;
        internal Color Color;
        internal bool Dome;
        private float age;
        private LineRenderer[] lines;

        private void Start()
        {
            // Domes use three latitude bands plus four longitude meridians.
            // Non-dome pulses retain one ground ring.
            lines = new LineRenderer[Dome ? 7 : 1];
            for (int ring = 0; ring < lines.Length; ring++)
            {
                // Each ring has 65 points, and point 64 lands on point 0 to close the loop.
                // Positions are local so the rings follow the holder.
                lines[ring] = BastionFx.Line(transform, 65, Dome ? 0.025f : 0.065f, Color, false);
            }
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= Duration)
            {
                Destroy(gameObject);
                return;
            }

            float progress = age / Duration;
            // The ground ring eases out along a quarter sine and reaches Radius when progress is
            // 1. The dome reaches full size after 0.2 s and then holds.
            float ease = Dome ? Mathf.Min(1f, age * 5f) : Mathf.Sin(progress * Mathf.PI * 0.5f);
            float y = Radius * ease;
            Color fading = Color;
            // Every shape fades out over its last 0.25 s. The ground ring also fades linearly,
            // while the dome holds at 0.52 of its alpha. For example, a ground ring with Duration
            // 0.65 at age 0.5 gives 0.6 × 0.231 ≈ 0.14.
            fading.a *= Mathf.Min(1f, (Duration - age) * 4f) * (Dome ? 0.52f : 1f - progress);
            for (int line = 0; line < lines.Length; line++)
            {
                lines[line].startColor = lines[line].endColor = fading;
                for (int point = 0; point < 65; point++)
                {
                    float angle = point / 64f * Mathf.PI * 2f;
                    Vector3 position;
                    if (!Dome)
                    {
                        // Multiplying by y also scales the small lift, so the ring sits 0.03 × y
                        // above the holder.
                        position = new Vector3(Mathf.Cos(angle), 0.03f, Mathf.Sin(angle)) * y;
                    }
                    else if (line < 3)
                    {
                        float slice = (line - 1) * 0.48f;
                        float radialHeight = Mathf.Sqrt(1f - slice * slice);
                        position = new Vector3(Mathf.Cos(angle) * radialHeight, slice, Mathf.Sin(angle) * radialHeight) * y;
                    }
                    else
                    {
                        // The four meridians sit at 0°, 45°, 90° and 135°. Each is a full circle
                        // through both poles, so together they cross the dome every 45°.
                        float meridian = (line - 3) * Mathf.PI / 4f;
                        position = new Vector3(Mathf.Cos(angle) * Mathf.Cos(meridian), Mathf.Sin(angle), Mathf.Cos(angle) * Mathf.Sin(meridian)) * y;
                    }

                    lines[line].SetPosition(point, position);
                }
            }
        }
    }

    // A short wake trailing the character during the Slipstream burst.
    public sealed class BastionWake : MonoBehaviour
    {
        internal Transform Follow;
        private float age;
        private LineRenderer line;
        private readonly System.Collections.Generic.List<Vector3> points = new System.Collections.Generic.List<Vector3>();

        private void Start()
        {
            // The 2 here is only a starting count, because Update sets positionCount from the
            // sampled points every frame.
            line = BastionFx.Line(transform, 2, 0.22f, BastionModel.Blue);
        }

        private void Update()
        {
            age += Time.deltaTime;
            // The wake lasts 0.6 s and also ends as soon as the followed transform is destroyed.
            if (age > 0.6f || !Follow)
            {
                Destroy(gameObject);
                return;
            }

            // Positions are sampled only during the first 0.3 s, after which the trail stays
            // frozen while it fades.
            if (age < 0.3f)
            {
                points.Add(Follow.position);
            }

            line.positionCount = points.Count;
            line.SetPositions(points.ToArray());
            Color fading = BastionModel.Blue;
            // The alpha falls linearly from 1 to 0 over 0.6 s; at age 0.3 it is 0.5.
            fading.a = 1f - age / 0.6f;
            line.startColor = line.endColor = fading;
        }
    }
}
