namespace IvoryBastion;

using System;
using UnityEngine;

/// <summary>
/// Pure geometry of the Bastion FX: every point is computed from its indices and age alone.
/// </summary>
internal static class BastionEffectGeometry
{
private static float Clamp(float x) => Math.Max(0f, Math.Min(1f, x));
/// <summary>
/// Smoothstep, clamped to 0..1, so every envelope built from it stays in that range.
/// </summary>
private static float Ease(float x) { x = Clamp(x); return x * x * (3f - 2f * x); }

/// <summary>Opacity envelope: rises over 25ms, fades from 70ms over 240ms.</summary>
internal static float Ignition(float age)
    => age < 0f ? 0f : Ease(age / 0.025f) * (1f - Ease((age - 0.07f) / 0.24f));

/// <summary>Full opacity for 150ms, then a smooth fade over 570ms.</summary>
internal static float LanceFade(float age) => 1f - Ease((age - 0.15f) / 0.57f);

/// <summary>A crown spoke point: the spokes grow over the first 280ms while their outer points sink backwards.</summary>
internal static UnityEngine.Vector3 LanceCrown(int spoke, int point, float age)
{
    // Spokes sit 60 degrees apart, giving six around the lance.
    var angle = spoke * Mathf.PI / 3f;
    var bloom = Ease(age / 0.28f);
    var t = point / 3f;
    // Radius rises from 0.08 to 1.03 as the crown blooms, scaled by how far out along the spoke
    // the point is.
    var r = (0.08f + bloom * 0.95f) * t;
    // The backward sink grows with the square of t, so the outer points bend back most.
    return new UnityEngine.Vector3(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r, -t * t * (0.1f + bloom * 0.32f));
}

/// <summary>Corner 0 sits on the axis, corner 2 just past the tip, the other corners flare to either side.</summary>
internal static UnityEngine.Vector3 Feather(
    UnityEngine.Vector3 origin, UnityEngine.Vector3 tip, UnityEngine.Vector3 side,
    float release, int layer, int corner)
{
    var axis = (tip - origin).normalized;
    // Layer 0 is the wide outer feather; other layers flare about a third as far.
    var flare = layer == 0 ? 0.055f + release * 0.15f : 0.018f + release * 0.045f;
    var feather = release * (layer == 0 ? 0.66f : 0.79f);
    if (corner == 0) return origin + (tip - origin) * (layer == 0 ? 0.32f : 0.5f);
    if (corner == 2) return tip + axis * feather;
    return origin + (tip - origin) * 0.78f + axis * feather * 0.16f
        + side * flare * (corner == 1 ? 1f : -1f);
}

/// <summary>Segments 0-5 are chevrons, later segments ring arcs; both spread outward as the deployment opens.</summary>
internal static UnityEngine.Vector3 Deployment(int segment, int point, float open)
{
    // Both kinds map to six headings offset by half a step, so segment 6 lies on segment 0's
    // bearing.
    var angle = (segment % 6 + 0.5f) * Mathf.PI / 3f;
    var heading = new UnityEngine.Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
    var lateral = new UnityEngine.Vector3(-heading.z, 0f, heading.x);
    if (segment < 6)
    {
        var stretch = 0.42f + open * 2.05f;
        var side = point == 0 || point == 4 ? -0.3f : point == 2 ? 0.12f : 0f;
        // Points 0 to 4 trace one chevron: both ends sit back and to the sides, point 2 pokes
        // forward on the axis.
        var offset = point == 3 ? 0.15f : point == 2 ? 0f : point == 1 ? -0.15f : point == 0 ? -0.15f : 0.15f;
        return heading * (stretch + side) + lateral * offset + UnityEngine.Vector3.up * (-0.54f + open * 0.06f);
    }
    // Each arc spans 0.32 radians centred on its heading, as point runs from 0 to 4.
    var angular = angle + (point / 4f - 0.5f) * 0.32f;
    var radial = 0.42f + open * 1.94f;
    return new UnityEngine.Vector3(Mathf.Cos(angular) * radial, -0.55f + open * 0.06f, Mathf.Sin(angular) * radial);
}

/// <summary>A corner of the arrow in one of four sectors, scaled by the radius.</summary>
internal static UnityEngine.Vector3 SkyfallArrow(int sector, int corner, float radius)
{
    // Four sectors, one per 90 degrees, each centred half a sector off the axes.
    var angle = (sector + 0.5f) * Mathf.PI / 2f;
    var heading = new UnityEngine.Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
    var lateral = new UnityEngine.Vector3(-heading.z, 0f, heading.x);
    var barb = radius * 0.82f;
    var tip = radius * 0.94f;
    if (corner == 0) return heading * barb;
    if (corner == 2) return heading * (barb + radius * 0.045f);
    return heading * tip + lateral * radius * 0.035f * (corner == 1 ? 1f : -1f);
}

/// <summary>
/// Widths along the exhaust trail; the final zero closes it to a point.
/// </summary>
internal static readonly float[] ExhaustWidths =
{
    0.34f, 0.83f, 0.43f, 1f, 0.35f, 0.73f,
    0.25f, 0.48f, 0.15f, 0.28f, 0.1f, 0.12f, 0f,
};
}
