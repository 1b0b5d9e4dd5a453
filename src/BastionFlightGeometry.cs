namespace IvoryBastion;

using System;
using UnityEngine;

internal static class BastionFlightGeometry
{
internal const float BatteryVisualWidthScale = 0.8f;
/// <summary>
/// Skyfall draws narrower than a battery missile.
/// </summary>
internal const float SkyfallVisualWidthScale = 0.5833333f;
internal static float MissileLifetime => BastionBalance.Get(BastionSetting.MissileLifetime);

internal static float Speed(bool heavy)
    => BastionBalance.Get(heavy ? BastionSetting.HeavySpeed : BastionSetting.MissileSpeed);

/// <summary>Advance one simulation tick toward the destination at the constant missile speed.</summary>
internal static Vector3 Step(Vector3 from, Vector3 destination, bool heavy, float dt)
    => Vector3.MoveTowards(from, destination, Speed(heavy) * Mathf.Max(0f, dt));

/// <summary>Swept sphere: tests the whole path of one step against the target.</summary>
internal static bool CrossesTarget(Vector3 from, Vector3 to, Vector3 target, float radius)
{
    var d = to - from;
    var len2 = d.sqrMagnitude;
    // t is the nearest point on the step to the target; a zero-length step tests only its start.
    var t = len2 > 0f ? Mathf.Clamp01(Vector3.Dot(target - from, d) / len2) : 0f;
    return (from + d * t - target).sqrMagnitude <= radius * radius;
}

/// <summary>First fit for the body, rising above the feet, then a ring starting behind the facing.
/// The optional ground predicate rejects positions too far from the ground.</summary>
internal static bool FindAnchor(
    Vector3 foot, Vector3 facing, Func<Vector3, bool> fits, out Vector3 anchor,
    Func<Vector3, bool> nearGround = null)
{
    // A foot too far from the ground rejects every candidate outright.
    if (nearGround != null && !nearGround(foot))
    {
        anchor = Vector3.zero;
        return false;
    }
    // Candidates start 2.08 above the feet and rise in steps of 0.75, nine tries in all.
    var root = foot + Vector3.up * 2.08f;
    for (var rise = 0; rise <= 8; rise++)
    {
        anchor = root + Vector3.up * (rise * 0.75f);
        // Each candidate is tested for ground 2 below its centre.
        if (nearGround != null && !nearGround(anchor - Vector3.up * 2f)) continue;
        if (fits(anchor)) return true;
    }
    var back = -Vector3.ProjectOnPlane(facing, Vector3.up).normalized;
    // A facing that is straight up or down has no horizontal part, so the ring falls back to world
    // back.
    if (back.sqrMagnitude < 0.01f) back = Vector3.back;
    for (var rise = 0; rise <= 4; rise++)
    {
        for (var step = 0; step < 8; step++)
        {
            // Eight spots at 45 degree steps on a radius-2 ring, starting directly behind the
            // facing.
            var angle = step * Mathf.PI * 0.25f;
            var ring = Vector3.Cross(Vector3.up, back);
            anchor = root + Vector3.up * (rise * 0.75f)
                     + (back * Mathf.Cos(angle) + ring * Mathf.Sin(angle)) * 2f;
            if (nearGround != null && !nearGround(anchor - Vector3.up * 2f)) continue;
            if (fits(anchor)) return true;
        }
    }
    anchor = Vector3.zero;
    return false;
}
}
