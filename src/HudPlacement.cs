/*
 * Computes the axis-aligned bounds of rotated HUD panels and places a panel beside the skill bar
 * inside the viewport.
 */
using System;

namespace IvoryBastion;

internal static class HudPlacement {
	internal const float CombatWidth = 336f, CombatHeight = 132f, FactoryWidth = 224f, FactoryHeight = 94f, FactoryScale = .72f, ModuleGap = 12f;
	internal struct Box { internal float Left, Bottom, Right, Top; internal Box(float left, float bottom, float right, float top) { Left = left; Bottom = bottom; Right = right; Top = top; } }
	internal static Box Bounds(float x, float y, float width, float height, float degrees) {
		double angle = degrees * Math.PI / 180d;
		// These are the half extents of the rotated rectangle: at 90° width and height swap, and
		// at 45° a 100 by 50 box spans about 106 each way.
		float horizontal = (float)(Math.Abs(Math.Cos(angle)) * width + Math.Abs(Math.Sin(angle)) * height) * .5f, vertical = (float)(Math.Abs(Math.Sin(angle)) * width + Math.Abs(Math.Cos(angle)) * height) * .5f;
		return new Box(x - horizontal, y - vertical, x + horizontal, y + vertical);
	}
	internal static void AboveSkills(Box viewport, Box skills, float width, float height, float angle, out float x, out float y) {
		Box footprint = Bounds(0f, 0f, width, height, angle); float half = footprint.Right, drop = footprint.Top;
		x = skills.Right - half; y = skills.Top + 18f + drop;
		// If the panel's top would pass the viewport top less the gap, it moves left of the skills
		// with its bottom level with theirs, and either way it is then clamped inside the
		// viewport.
		if (y + drop > viewport.Top - ModuleGap) { x = skills.Left - 18f - half; y = skills.Bottom + drop; }
		x = Math.Max(viewport.Left + ModuleGap + half, Math.Min(viewport.Right - ModuleGap - half, x));
		y = Math.Max(viewport.Bottom + ModuleGap + drop, Math.Min(viewport.Top - ModuleGap - drop, y));
	}
}
