/*
 * Draws a horizontal fill bar as coloured quads in a UI graphic. Set stores the fill fraction,
 * resource kind and cell count, and marks the mesh dirty only when one of them changes.
 * OnPopulateMesh then rebuilds the geometry: evenly spaced cells with a shaded body, a thin top
 * highlight, and a bright seam at the fill edge. BastionResourcePalette supplies the base colour
 * for each kind.
 */
namespace IvoryBastion;
using UnityEngine;
using UnityEngine.UI;

// one allocation-light mesh covers the whole visible resource
public sealed class BastionResourceBar : MaskableGraphic
{
    float fraction;
    BastionResourceKind kind;
    int segments = 1;
    internal void Set(float value, BastionResourceKind resource, int cells = 1)
    {
        // Non-finite values draw as empty, and cells are kept within 1–64.
        value = float.IsNaN(value) || float.IsInfinity(value) ? 0f : Mathf.Clamp01(value);
        cells = Mathf.Clamp(cells, 1, 64);
        // An unchanged state skips the mesh rebuild.
        if (Mathf.Abs(value - fraction) < .00001f && resource == kind && segments == cells) return;
        fraction = value; kind = resource; segments = cells; SetVerticesDirty();
    }
    static void Quad(VertexHelper mesh, Rect rect, float left, float right, float bottom, float top,
                       Color low, Color high)
    {
        // Empty or inverted spans add no vertices. Offsets are measured from the rect's
        // bottom-left corner.
        if (right <= left || top <= bottom) return;
        int a = mesh.currentVertCount;
        mesh.AddVert(new Vector3(rect.xMin + left, rect.yMin + bottom), low, Vector2.zero);
        mesh.AddVert(new Vector3(rect.xMin + right, rect.yMin + bottom), low, Vector2.zero);
        mesh.AddVert(new Vector3(rect.xMin + right, rect.yMin + top), high, Vector2.zero);
        mesh.AddVert(new Vector3(rect.xMin + left, rect.yMin + top), high, Vector2.zero);
        // The two triangles share vertices a and a+2. The low colour sits at the bottom and the
        // high colour at the top, giving a vertical gradient.
        mesh.AddTriangle(a, a + 1, a + 2); mesh.AddTriangle(a, a + 2, a + 3);
    }
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        var r = GetPixelAdjustedRect();
        float fill = r.width * fraction;
        if (fill <= 0f || r.height <= 0f) return;
        Color color = BastionResourcePalette.Tint(kind);
        var highlight = Color.Lerp(color, Color.white, .18f);
        var shadow = new Color(color.r * .75f, color.g * .75f, color.b * .75f, 1f);
        float step = r.width / segments;
        // Example: width 100 and 4 cells give step 25 and gap min(0.8, 3.75) = 0.8.
        float gap = segments > 1 ? Mathf.Min(.8f, step * .15f) : 0f;
        for (int i = 0; i < segments; i++)
        {
            float left = step * i;
            // Cells starting at or past the fill are skipped, and the last partly filled cell is
            // cut at the fill edge.
            if (left >= fill) break;
            float right = Mathf.Min(fill, left + step - gap);
            Quad(mesh, r, left, right, 0f, r.height, shadow, color);
            Quad(mesh, r, left, right, Mathf.Max(0f, r.height - .65f), r.height, highlight, highlight);
        }
        var seam = Color.Lerp(color, Color.white, .4f);
        Quad(mesh, r, Mathf.Max(0f, fill - .8f), fill, 0f, r.height, seam, seam);
    }
}
internal static class BastionResourcePalette
{
    internal static Color32 Tint(BastionResourceKind kind) =>
        kind == BastionResourceKind.Missiles ? new(238, 99, 105, 255) :
        kind == BastionResourceKind.Heavy ? new(255, 159, 67, 255) :
        kind == BastionResourceKind.Fabrication ? new(145, 215, 102, 255) : new(51, 220, 203, 255);
}
