/*
 * Builds the mesh data for a faceted dome laid over a squashed ellipsoid with radii 3.45, 2.6 and
 * 3.85. The dome is a grid of 5 rows by 12 tiles, and each tile has a centre vertex, three rings
 * of 32 points that trace an octagon, and a rim of thin quads. Each vertex also records a normal,
 * a normalized height, a kind byte and an edge weight, all in parallel arrays.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace IvoryBastion;

/// <summary>
/// All per-vertex arrays share one index, so Triangles can index any of them.
/// </summary>
internal sealed class BastionAegisGeometry {
    internal Vector3[] Vertices, Normals;
    internal int[] Triangles;
    internal byte[] Kinds;
    internal float[] Heights, EdgeWeights;

    internal static BastionAegisGeometry Build() {
        var vertices = new List<Vector3>(); var normals = new List<Vector3>();
        var triangles = new List<int>(); var kinds = new List<byte>();
        var heights = new List<float>(); var weights = new List<float>();
        // The octagon's clipped corners sit at 0.72 in a tile space running from -1 to 1.
        var outline = new[] { new Vector2(-.72f,-1f), new Vector2(.72f,-1f), new Vector2(1f,-.72f), new Vector2(1f,.72f), new Vector2(.72f,1f), new Vector2(-.72f,1f), new Vector2(-1f,.72f), new Vector2(-1f,-.72f) };

        for (int row = 0; row < 5; row++) for (int n = 0; n < 12; n++) {
            float yaw = (n + .5f) * Mathf.PI * 2f / 12f;
            // Row centres span -1.232 to 1.232 radians of latitude.
            float lat = -1.54f + (row + .5f) * 3.08f / 5f;
            int Add(Vector2 p, byte kind, float edge, float lift = 0f) {
                // Tile edges that face a pole are stretched more (1.095 against 0.915) than inner
                // edges.
                bool polarEdge = row == 0 && p.y < 0 || row == 4 && p.y > 0;
                float az = yaw + p.x * Mathf.PI / 12f * .925f;
                float el = lat + p.y * 1.54f / 5f * (polarEdge ? 1.095f : .915f);
                // The cosine is clamped to zero or more, and the sign-preserving powers flatten
                // the sphere toward a boxier profile.
                float c = (float)Math.Pow(Math.Max(0d, Math.Cos(el)), .45), vertical = (float)(Math.Sign(el) * Math.Pow(Math.Abs(Math.Sin(el)), .85));
                var v = new Vector3((float)Math.Sin(az) * 3.45f * c, vertical * 2.6f, (float)Math.Cos(az) * 3.85f * c) * (1f + lift);
                int index = vertices.Count; vertices.Add(v);
                // The normal is the ellipsoid gradient, each axis divided by its radius squared,
                // and height is scaled to -1..1.
                normals.Add(new Vector3(v.x / (3.45f*3.45f), v.y / (2.6f*2.6f), v.z / (3.85f*3.85f)).normalized); heights.Add(v.y / 2.6f); kinds.Add(kind); weights.Add(edge); return index;
            }
            // Gives 32 outline points, 4 per octagon edge, at fractions 0, 0.25, 0.5 and 0.75.
            Vector2 Point(int i) { int seg = i / 4; float t = (i % 4) / 4f; return Vector2.Lerp(outline[seg], outline[(seg + 1) % 8], t); }
            // Central boss, three smooth radial bands, then the hard-edged facets.
            int center = Add(Vector2.zero, 0, 0.25f); int previousRing = vertices.Count;
            for (int band = 1; band <= 3; band++) for (int point = 0; point < 32; point++) Add(Point(point) * (band / 3f), 0, band / 3f);
            for (int point = 0; point < 32; point++) {
                int next = (point + 1) % 32;
                triangles.AddRange(new[] { center, previousRing + point, previousRing + next });
                for (int band = 0; band < 2; band++) {
                    int a = previousRing + band * 32 + point, bnext = previousRing + band * 32 + next;
                    int c = a + 32, d = bnext + 32;
                    triangles.AddRange(new[] { a, c, bnext, bnext, c, d });
                }
                // Points 12 to 23 lie on octagon edges 3 to 5 and get kind 2; the others get kind
                // 1.
                byte kind = (byte)(point >= 12 && point < 24 ? 2 : 1);
                // The rim quad runs from the outline to a 97.5% inset and is lifted 0.15% outward
                // so it sits just above the outer band.
                int baseFace = Add(Point(point), kind, 1f, 0.0015f); Add(Point(next), kind, 1f, 0.0015f);
                Add(Point(next) * 0.975f, kind, 1f, 0.0015f); Add(Point(point) * 0.975f, kind, 1f, 0.0015f);
                triangles.AddRange(new[] { baseFace, baseFace + 1, baseFace + 2, baseFace, baseFace + 2, baseFace + 3 });
            }
        }
        return new BastionAegisGeometry { Vertices = vertices.ToArray(), Normals = normals.ToArray(), Triangles = triangles.ToArray(), Kinds = kinds.ToArray(), Heights = heights.ToArray(), EdgeWeights = weights.ToArray() };
    }
}
