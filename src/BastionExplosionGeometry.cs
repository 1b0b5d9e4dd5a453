/*
 * Tier sets durations and counts: 2 is largest, 1 is medium, and any other value behaves like 0.
 * At turns a layer, index, tier, radius, age and seed into a Sample through a seeded hash, so the
 * same inputs reproduce the same particle. Fireball and flash are single sprites at the origin.
 * Smoke and spark particles travel outward along unit directions and are pulled back inside the
 * radius.
 */
namespace IvoryBastion;

using System;
using UnityEngine;

/// <summary>
/// The detonation's spawn and motion rules: every particle is computed from its index and age alone,
/// with no per-frame physics.
/// </summary>
internal static class BastionExplosionGeometry
{
internal static float Lifetime(int tier) => tier == 2 ? 2.8f : tier == 1 ? 2.1f : 1.35f;
internal static float FireTime(int tier) => tier == 2 ? 1.6f : tier == 1 ? 1.2f : 0.85f;
internal static float ExpansionTime(int tier) => tier == 2 ? 0.22f : tier == 1 ? 0.18f : 0.12f;
/// <summary>
/// Spark and smoke counts grow with tier; every other layer gets a single particle.
/// </summary>
internal static int Count(BastionExplosionLayer layer, int tier)
    => layer == BastionExplosionLayer.Spark
        ? (tier == 2 ? 32 : tier == 1 ? 22 : 12)
        : layer == BastionExplosionLayer.Smoke
            ? (tier == 2 ? 9 : tier == 1 ? 6 : 4)
            : 1;

private static float Clamp(float v) => Math.Max(0f, Math.Min(1f, v));
/// <summary>
/// Cubic ease-out that starts fast and settles at 1; for example, 0.5 maps to 0.875.
/// </summary>
private static float Ease(float t) { t = Clamp(t); return 1f - (1f - t) * (1f - t) * (1f - t); }
/// <summary>
/// Hashes an index and a salt into a value in [0,1]; different salts give separate rolls for the
/// same particle.
/// </summary>
private static float Unit(int i, int salt)
{
    var h = i * 73856093 + salt * 19349663;
    return ((uint)((h ^ (int)((uint)h >> 13)) * 1274126177) & 0xFFFF) / (float)0xFFFF;
}

internal struct Sample
{
    internal UnityEngine.Vector3 Position;
    internal float Size;
    internal float Alpha;
    internal float Rotation;
    internal float Life;
    internal float Remaining;
}

internal static Sample At(BastionExplosionLayer layer, int i, int tier, float radius, float age, int seed)
{
    var sample = default(Sample);
    // A non-positive radius or a negative age yields an all-zero sample, which renderers skip
    // because its alpha is zero.
    if (radius <= 0f || age < 0f) return sample;
    var fire = FireTime(tier);
    var life = Lifetime(tier);
    var roll = Unit(i, seed + 17);
    var spin = Unit(i, seed + 29);
    sample.Rotation = spin * 360f;

    if (layer == BastionExplosionLayer.Fireball)
    {
        sample.Life = fire;
        sample.Remaining = fire - age;
        var body = Clamp(age / fire);
        sample.Size = 2f * radius * (0.06f + 0.94f * Ease(age / ExpansionTime(tier)));
        // The fireball holds 0.94 alpha through the first 30% of the fire time, then fades
        // linearly to zero at its end.
        sample.Alpha = 0.94f * (1f - Clamp((body - 0.3f) / 0.7f));
        sample.Rotation = (spin - 0.5f) * 35f;
    }
    else if (layer == BastionExplosionLayer.Flash)
    {
        sample.Life = 0.12f;
        sample.Remaining = sample.Life - age;
        sample.Size = radius * (0.3f + Ease(age / 0.05f));
        sample.Alpha = 0.9f * (1f - Clamp(age / sample.Life));
    }
    else
    {
        var smoke = layer == BastionExplosionLayer.Smoke;
        // Smoke waits 20% of the fire time before appearing, and its life is shortened by that
        // wait; roll then trims each particle's life to 80–100%.
        var wait = smoke ? fire * 0.2f : 0f;
        sample.Life = (smoke ? life - wait : fire * 0.85f) * (0.8f + 0.2f * roll);
        sample.Remaining = sample.Life - (age - wait);
        if (age < wait) { sample.Alpha = 0f; return sample; }
        var s = Clamp((age - wait) / sample.Life);
        var height = smoke ? -0.15f + 0.95f * roll : -0.6f + 1.6f * roll;
        var bearing = i * 2.399963f + spin * 1.2f;
        // Spread makes the direction a unit vector whose vertical part is height; for example,
        // height -0.6 gives a spread of 0.8.
        var spread = (float)Math.Sqrt(1f - height * height);
        var direction = new UnityEngine.Vector3((float)Math.Cos(bearing) * spread, height, (float)Math.Sin(bearing) * spread);
        if (smoke)
        {
            sample.Size = radius * (0.42f + 0.22f * Ease(s)) * (0.8f + 0.2f * spin);
            sample.Position = direction * (radius * (0.12f + 0.48f * Ease(s))) + UnityEngine.Vector3.up * (radius * 0.12f * s);
            sample.Alpha = 0.42f * Clamp(s / 0.16f) * (1f - Clamp((s - 0.25f) / 0.75f));
            sample.Rotation += s * (spin - 0.5f) * 34f;
        }
        else
        {
            sample.Size = Math.Min(0.35f, radius * 0.045f) * (1f - 0.65f * s);
            sample.Position = direction * (radius * 0.94f * Ease(s)) - UnityEngine.Vector3.up * (radius * 0.18f * s * s);
            sample.Alpha = (1f - s) * (1f - s);
            sample.Rotation = -bearing * Mathf.Rad2Deg;
        }
        var from = sample.Position.magnitude;
        var cap = Math.Max(0f, radius - sample.Size * 0.5f);
        // Pulls the particle back so that half its size stays inside the radius; for example,
        // radius 10 and size 2 cap the distance at 9.
        if (from > cap && from > 0f) sample.Position *= cap / from;
    }
    if (sample.Remaining <= 0f) sample.Alpha = 0f;
    return sample;
}
}
