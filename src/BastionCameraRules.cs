/*
 * Holds pure helpers for the siege view. Opacity maps own-siege status, obstruction, hit distance,
 * upward aim and ray coverage to a value from 0.08 to 1. Coverage turns a five-ray hit mask into a
 * fraction. Approach moves an opacity toward its target at a capped rate. RayBox is a slab test of
 * a ray against a box.
 */
using System;
using UnityEngine;

namespace IvoryBastion;

/// <summary>Native-part presentation for Seraph's siege eye view.</summary>
internal static class BastionCameraRules
{
    /// <summary>Opacity for Seraph's native skinned parts. Missing/non-finite data never hides the body.</summary>
    internal static float Opacity(bool ownSiege, bool obstructing, float hitDistance, float upwardAim,
        float coverage = 1f)
    {
        // For example, a hit at distance 0.15 gives (1.25 - 0.15) / 1.1 = 1, so the result is 1 -
        // 0.92 = 0.08. Hits at 1.25 or farther add nothing through distance.
        if (!ownSiege || !obstructing || !float.IsFinite(hitDistance)) return 1;
        if (!float.IsFinite(upwardAim)) upwardAim = 0;
        if (!float.IsFinite(coverage)) coverage = 0;
        // The upward term is zero at aim 0.14 or below and full at 0.5. The downward term reaches
        // full at an aim of -0.75.
        float high = Smooth((upwardAim - .14f) / .36f);
        float low = Smooth((-upwardAim - .45f) / .3f);
        float verticalCoverage = Mathf.Max(high, low) * Clamp(coverage);
        float distance = Smooth((1.25f - hitDistance) / 1.1f);
        return 1 - .92f * Mathf.Max(distance, verticalCoverage);
    }

    private static float Clamp(float value) => Math.Max(0, Math.Min(1, value));
    private static float Smooth(float value)
    {
        value = Clamp(value);
        return value * value * (3 - 2 * value);
    }
    internal static float Coverage(int hitMask)
    {
        // A centre hit means full coverage. Otherwise each side ray adds 0.2; for example, mask
        // 0b00110 gives 0.4.
        if ((hitMask & 1) != 0) return 1;
        int count = 0; for (int i = 1; i <= 4; i++) if ((hitMask & 1 << i) != 0) count++;
        return count * .2f;
    }

    internal static float Approach(float current, float target, float deltaTime)
    {
        if (!float.IsFinite(current)) current = 1;
        if (!float.IsFinite(target)) target = 1;
        current = Clamp(current); target = Clamp(target);
        if (!float.IsFinite(deltaTime) || deltaTime <= 0) return current;
        // Opacity fades out at 12 per second and back in at 6, with each step capped at 0.1 of
        // time. Going from 1 to 0.08 takes about 0.077 seconds.
        float maximum = Math.Min(deltaTime, .1f) * (target < current ? 12 : 6);
        return current < target ? Math.Min(target, current + maximum) : Math.Max(target, current - maximum);
    }

    /// <summary>Intersects a ray with an axis-aligned box; the distance is the entry point along the ray.</summary>
    internal static bool RayBox(Vector3 origin, Vector3 direction, Vector3 minimum,
        Vector3 maximum, out float distance)
    {
        distance = 0;
        float exit = float.PositiveInfinity;
        if (!float.IsFinite(direction.sqrMagnitude) || direction.sqrMagnitude < 1e-12f) return false;
        for (int axis = 0; axis < 3; axis++)
        {
            float value = origin[axis], step = direction[axis];
            if (!float.IsFinite(value)) return false;
            // A ray parallel to an axis can hit only when its origin already lies inside that
            // slab.
            if (Math.Abs(step) < 1e-7f) { if (value < minimum[axis] || value > maximum[axis]) return false; continue; }
            float first = (minimum[axis] - value) / step;
            float second = (maximum[axis] - value) / step;
            distance = Math.Max(distance, Math.Min(first, second));
            exit = Math.Min(exit, Math.Max(first, second));
            if (distance > exit) return false;
        }
        // A box wholly behind the origin is rejected. An origin inside the box leaves the distance
        // at 0.
        return exit >= 0;
    }
}
