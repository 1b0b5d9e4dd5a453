/*
 * Builds a 2D mesh for a horizontal gauge: up to the fill fraction it draws a solid bar with a
 * honeycomb of hexagon outlines on it, then a thin base line and a bright cap at the fill edge.
 * Each Update rebuilds the three output lists from scratch. Every shape goes through Polygon,
 * which clips it to the filled rectangle and fan-triangulates what remains. Coordinates start at
 * (0,0) in the bottom-left corner, so a caller offsets them into its own rect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IvoryBastion
{
    /// <summary>
    /// Builds a filled gauge overlaid with a honeycomb of hexagon outlines,
    /// clipped to the filled part of the gauge.
    /// </summary>
    internal sealed class BastionShieldGaugeGeometry
    {
        /// <summary>
        /// Output mesh: vertex positions, one color per vertex, and index triples into Vertices;
        /// the capacities only presize the lists, which grow if exceeded.
        /// </summary>
        internal readonly List<Vector2> Vertices = new List<Vector2>(16000);
        internal readonly List<Color32> Colors = new List<Color32>(16000);
        internal readonly List<int> Triangles = new List<int>(24000);
        /// <summary>
        /// Scratch buffers shared by every shape. The polygon array holds the shape being emitted,
        /// and clipA and clipB take turns as the input and output of each clipping pass; a quad
        /// gains at most one vertex per clip edge, so it never needs more than 8 of the 16 slots.
        /// </summary>
        private readonly Vector2[] polygon = new Vector2[4];
        private readonly Vector2[] clipA = new Vector2[16];
        private readonly Vector2[] clipB = new Vector2[16];
        /// <summary>
        /// Sizes of the current Update; Distance reads height and filled as the clip bounds.
        /// </summary>
        private float width;
        private float height;
        private float filled;

        internal void Update(float w, float h, float fraction, bool aegis = false)
        {
            Vertices.Clear();
            Colors.Clear();
            Triangles.Clear();
            // Non-finite or non-positive sizes leave the lists empty.
            if (!Finite(w) || !Finite(h) || w <= 0 || h <= 0)
            {
                return;
            }
            width = Math.Min(w, 8192f);
            height = Math.Min(h, 1024f);
            // A NaN or infinite fraction counts as empty; for example, width 300 and fraction 0.5
            // give filled 150.
            fraction = Finite(fraction) ? Math.Max(0f, Math.Min(1f, fraction)) : 0f;
            filled = width * fraction;
            if (filled <= 0f)
            {
                return;
            }
            Quad(0f, 0f, filled, height, aegis ? new Color32(255, 205, 55, 255) : new Color32(237, 246, 255, 245));
            // Hexagon circumradius: height 9 and width 300 give max(1.29, max(3, 2)) = 3, so
            // halfHeight ≈ 2.6 and stroke = max(0.65, 0.48) = 0.65.
            float size = Math.Max(height / 7f, Math.Max(3f, width / 150f));
            float halfHeight = (float)Math.Sqrt(3d) * size * 0.5f;
            float stroke = Math.Max(0.65f, size * 0.16f);
            // Flat-topped hexagons repeat every 2·halfHeight vertically and every 1.5·size
            // horizontally. The +2 and the loops starting at -1 add cells that lie partly past
            // each edge, so clipping leaves no bare border. With the numbers above and filled 150,
            // rows = min(9, 2 + 2) = 4 and columns = min(104, 34 + 2) = 36.
            int rows = Math.Min(9, (int)Math.Ceiling(height / (halfHeight * 2f)) + 2);
            int columns = Math.Min(104, (int)Math.Ceiling(filled / (size * 1.5f)) + 2);
            for (int column = -1; column < columns; column++)
            {
                for (int row = -1; row < rows; row++)
                {
                    float x = column * size * 1.5f;
                    // Odd columns shift up by halfHeight so that neighbouring columns interlock.
                    float y = row * halfHeight * 2f + ((column & 1) == 0 ? 0f : halfHeight);
                    // Each side is a trapezoid between the outer radius and that radius minus
                    // stroke, so the six sides together form the hexagon's outline ring.
                    for (int side = 0; side < 6; side++)
                    {
                        double start = side * Math.PI / 3d;
                        double end = (side + 1) * Math.PI / 3d;
                        polygon[0] = new Vector2(x + (float)Math.Cos(start) * size, y + (float)Math.Sin(start) * size);
                        polygon[1] = new Vector2(x + (float)Math.Cos(end) * size, y + (float)Math.Sin(end) * size);
                        polygon[2] = new Vector2(x + (float)Math.Cos(end) * (size - stroke), y + (float)Math.Sin(end) * (size - stroke));
                        polygon[3] = new Vector2(x + (float)Math.Cos(start) * (size - stroke), y + (float)Math.Sin(start) * (size - stroke));
                        Polygon(polygon, 4, aegis ? new Color32(21, 23, 29, 245) : new Color32(35, 112, 221, 230));
                    }
                }
            }
            // These quads are drawn after the hexagons so they sit on top of them: a base line at
            // most 1 unit tall, then a 1.5-wide cap ending at the filled edge.
            Quad(0f, 0f, filled, Math.Min(1f, height * 0.1f), aegis ? new Color32(30, 25, 16, 255) : new Color32(20, 83, 175, 255));
            Quad(Math.Max(0f, filled - 1.5f), 0f, filled, height, aegis ? new Color32(255, 239, 160, 255) : new Color32(34, 130, 255, 255));
        }

        private void Quad(float left, float bottom, float right, float top, Color32 color)
        {
            polygon[0] = new Vector2(left, bottom);
            polygon[1] = new Vector2(right, bottom);
            polygon[2] = new Vector2(right, top);
            polygon[3] = new Vector2(left, top);
            Polygon(polygon, 4, color);
        }

        /// <summary>
        /// Sutherland–Hodgman clipping against the four half-planes given by Distance, which bound
        /// the rectangle from (0,0) to (filled, height). The points are copied into clipA first, so
        /// the caller's array is left unchanged and subject and result can swap after each pass.
        /// </summary>
        private void Polygon(Vector2[] points, int count, Color32 color)
        {
            Array.Copy(points, clipA, count);
            Vector2[] subject = clipA, result = clipB;
            for (int edge = 0; edge < 4; edge++)
            {
                int next = 0;
                // A shape that is clipped away entirely emits nothing.
                if (count == 0) return;
                Vector2 previous = subject[count - 1];
                float previousDistance = Distance(previous, edge);
                for (int i = 0; i < count; i++)
                {
                    Vector2 current = subject[i];
                    float currentDistance = Distance(current, edge);
                    // When an edge crosses the boundary, its intersection point is added; the
                    // divisor cannot be zero because the two distances have different signs here.
                    if ((currentDistance >= 0) != (previousDistance >= 0))
                    {
                        result[next++] = previous + (current - previous) * (previousDistance / (previousDistance - currentDistance));
                    }
                    if (currentDistance >= 0)
                    {
                        result[next++] = current;
                    }
                    previous = current;
                    previousDistance = currentDistance;
                }
                count = next;
                Vector2[] temporary = subject;
                subject = result;
                result = temporary;
            }
            if (count < 3) return;
            int first = Vertices.Count;
            for (int i = 0; i < count; i++)
            {
                Vertices.Add(subject[i]);
                Colors.Add(color);
            }
            // The clipped shape stays convex, so a fan from its first vertex yields count-2
            // triangles; indices are offset by first, the vertex count before this shape.
            for (int i = 1; i < count - 1; i++)
            {
                Triangles.Add(first);
                Triangles.Add(first + i);
                Triangles.Add(first + i + 1);
            }
        }

        /// <summary>
        /// Signed distance to edges 0 to 3 (left, right, bottom, top); a non-negative value means
        /// the point is inside.
        /// </summary>
        private float Distance(Vector2 p, int edge)
        {
            switch (edge)
            {
                case 0: return p.x;
                case 1: return filled - p.x;
                case 2: return p.y;
                default: return height - p.y;
            }
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
