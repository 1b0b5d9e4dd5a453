/*
 * Supplies the math for a spherical shield effect and hides the game's own shield overlay on
 * bodies that carry a BastionController. BastionShieldGeometry builds a unit-sphere mesh once and
 * offers per-point ripple and tint functions that keep no state of their own. BastionShieldOverlay
 * rewrites CharacterModel.UpdateOverlays through an IL hook that Install adds and Remove takes
 * away.
 */
using System;
using System.Linq;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using UnityEngine;
using RoR2;

namespace IvoryBastion
{
    internal sealed class BastionShieldGeometry
    {
        internal const int Columns = 112;
        internal const int Rows = 72;
        internal const float Radius = 1.22f;

        /// <summary>
        /// Linear blend from Radius to SiegeRadius, with deployed clamped to [0, 1]; deployed 0.5
        /// gives 1.22 + 2.98·0.5 = 2.71.
        /// </summary>
        internal static float FormRadius(float deployed)
        {
            return Radius + (SiegeRadius - Radius) * Math.Max(0f, Math.Min(1f, deployed));
        }

        internal const float SiegeRadius = 4.2f;
        internal const float FortificationGap = 0.22f;
        internal const float RippleDuration = 0.85f;
        internal Vector3[] Normals;
        internal int[] Triangles;

        /// <summary>
        /// Latitude-longitude sphere with 73·113 points: rows run from the +Y pole (phi 0) to the
        /// -Y pole, columns go around Y, and the last column repeats the first so the seam closes.
        /// Each cell makes two triangles, except that row 0 skips a-b-c and the last row skips
        /// b-d-c, because at a pole those corners coincide.
        /// </summary>
        internal static BastionShieldGeometry Build()
        {
            var normals = new Vector3[(Rows + 1) * (Columns + 1)];
            var triangles = new int[Rows * Columns * 6];
            int t = 0;
            for (int row = 0; row <= Rows; row++)
            {
                double phi = Math.PI * row / Rows;
                for (int column = 0; column <= Columns; column++)
                {
                    double theta = Math.PI * 2 * column / Columns;
                    normals[row * (Columns + 1) + column] = new Vector3(
                        (float)(Math.Sin(phi) * Math.Cos(theta)), (float)Math.Cos(phi), (float)(Math.Sin(phi) * Math.Sin(theta)));
                    if (row == Rows || column == Columns) continue;
                    int a = row * (Columns + 1) + column, b = a + 1, c = a + Columns + 1, d = c + 1;
                    if (row != 0) { triangles[t++] = a; triangles[t++] = b; triangles[t++] = c; }
                    if (row != Rows - 1) { triangles[t++] = b; triangles[t++] = d; triangles[t++] = c; }
                }
            }
            return new BastionShieldGeometry { Normals = normals, Triangles = triangles };
        }

        /// <summary>
        /// Wave strength at an angular distance from the hit at a given age; it is zero outside [0,
        /// RippleDuration). A main pulse of width 0.12 moves outward at 5.8 per unit of age, a
        /// weaker one trails 0.24 behind it, and an impact spot at angle 0 fades quickly. The sum
        /// is scaled by a falloff that reaches 0 at RippleDuration. At age 0.1 and angle 0.58 this
        /// gives (1 + 0.054 + ~0)·0.85 ≈ 0.90 times strength.
        /// </summary>
        internal static float Ripple(float angle, float age, float strength)
        {
            if (age < 0f || age >= RippleDuration) return 0f;
            float front = age * 5.8f;
            double broad = Math.Exp(-Math.Pow((angle - front) / 0.12f, 2));
            double trailing = 0.32 * Math.Exp(-Math.Pow((angle - front + 0.24f) / 0.18f, 2));
            double impact = Math.Exp(-(angle * angle) / 0.025f) * Math.Exp(-age * 16f);
            return (float)((broad + trailing + impact) * Math.Pow(1f - age / RippleDuration, 1.3) * strength);
        }

        /// <summary>
        /// Color for a sphere point seen along view, given unit vectors. Points seen edge-on
        /// brighten through the edge and rim terms, a sine band drifting with time and a fixed
        /// upward highlight add faint detail, and ripple pushes toward white and opaque. Facing the
        /// viewer with no ripple, alpha is 0.009 plus the band and highlight; edge-on it is at
        /// least 0.204, with red 0.44 and green 0.76. Blue is always 1, and alpha is capped at 0.8
        /// before visibility scales it.
        /// </summary>
        internal static Color Tint(Vector3 normal, Vector3 view, float time, float ripple, float visibility)
        {
            float facing = Vector3.Dot(normal, view);
            float edge = (float)Math.Pow(1 - Math.Abs(facing), 4);
            float rim = (float)Math.Pow(1 - Math.Abs(facing), 18);
            float current = (float)Math.Pow(0.5 + 0.5 * Math.Sin(normal.x * 9 + normal.y * 13 + normal.z * 6 - time * 1.1), 9);
            float upward = (float)Math.Pow(Math.Max(0, normal.y * 0.65f - normal.x * 0.35f + normal.z * 0.2f), 16) * 0.16f;
            float flash = Math.Min(1f, ripple);
            float red = Math.Min(1f, 0.12f + 0.8f * flash + 0.2f * edge + 0.12f * rim);
            float green = Math.Min(1f, 0.46f + 0.49f * flash + 0.18f * edge + 0.12f * rim);
            float alpha = Math.Min(0.8f, 0.009f + 0.12f * edge + 0.075f * rim + 0.008f * current + upward + 0.64f * flash);
            return new Color(red, green, 1f, alpha * visibility);
        }
    }

    internal static class BastionShieldOverlay
    {
        internal static void Install()
        {
            IL.RoR2.CharacterModel.UpdateOverlays += UpdateOverlays;
        }

        internal static void Remove()
        {
            IL.RoR2.CharacterModel.UpdateOverlays -= UpdateOverlays;
        }

        private static void UpdateOverlays(ILContext context)
        {
            // The patch needs exactly two "shield > 0" tests, each an ldfld of
            // HealthComponent.shield followed by ldc.r4 0 and cgt; short-circuiting means the
            // operand is cast to float only after its opcode has matched. Any other layout logs a
            // warning and leaves the method unchanged.
            var loads = context.Body.Instructions.Where(i => i.MatchLdfld<HealthComponent>("shield")).ToArray();
            if (loads.Length != 2 || loads.Any(i => i.Next == null || i.Next.Next == null
                || i.Next.OpCode != OpCodes.Ldc_R4 || (float)i.Next.Operand != 0f || i.Next.Next.OpCode != OpCodes.Cgt))
            {
                BastionPlugin.Log.LogWarning("Ivory Bastion: native shield overlay layout changed; leaving its presentation intact.");
                return;
            }
            var cursor = new ILCursor(context);
            // After each shield load, ldarg.0 pushes the model and the delegate replaces the
            // loaded value, so for Bastion bodies both comparisons see 0 and fail.
            foreach (var load in loads)
            {
                cursor.Goto(load, MoveType.After);
                cursor.Emit(OpCodes.Ldarg_0);
                cursor.EmitDelegate<Func<float, CharacterModel, float>>(VisibleNativeShield);
            }
        }

        private static float VisibleNativeShield(float shield, CharacterModel model)
        {
            return model && model.body && model.body.GetComponent<BastionController>() ? 0f : shield;
        }
    }
}
