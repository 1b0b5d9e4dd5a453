/*
 * Describes one balance setting, its section, limits, kind and default, and turns any incoming
 * value into one that is valid for it.
 */
using System;
using BepInEx.Configuration;

namespace IvoryBastion;

internal sealed class BastionBalanceSpec
{
    internal readonly BastionSetting Key;
    internal readonly string Category, Name, Description;
    internal readonly float Default, Minimum, Maximum, Step;
    internal readonly BastionBalanceKind Kind;

    internal BastionBalanceSpec(BastionSetting key, string category, string name, float value, float minimum, float maximum, float step, BastionBalanceKind kind, string description)
    { Key=key; Category=category; Name=name; Default=value; Minimum=minimum; Maximum=maximum; Step=step; Kind=kind; Description=description; }

    /// <summary>
    /// Non-finite input returns the default. Other values are clamped into the range, and Int or
    /// Bool kinds are rounded away from zero, so 2.5 becomes 3.
    /// </summary>
    internal float Sanitize(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value)) return Default;
        value=Math.Max(Minimum,Math.Min(Maximum,value));
        return Kind!=BastionBalanceKind.Float?(float)Math.Round(value,MidpointRounding.AwayFromZero):value;
    }
}
