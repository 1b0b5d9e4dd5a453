/*
 * Places a fixed-height gauge just above a health box, raising it past any obstacle that overlaps
 * both its column and its band.
 */
namespace IvoryBastion;

using System;
using System.Collections.Generic;

internal static class BastionDefenseGaugeLayout
{
    internal const float Height = 30f;
    internal const float Gap = 6f;
    internal const float ReservedSpace = Height + Gap;

    internal static HudPlacement.Box AboveHealth(HudPlacement.Box health, IReadOnlyList<HudPlacement.Box> obstacles)
    {
        var width = Math.Max(0f, health.Right - health.Left);
        var top = health.Top + Gap;
        // Each pass moves past at most one obstacle and then rescans, so obstacles.Count + 1
        // passes bound the loop even when boxes keep colliding.
        for (var attempt = 0; attempt <= obstacles.Count; attempt++)
        {
            var moved = false;
            foreach (var box in obstacles)
            {
                var horizontal = box.Right > health.Left && box.Left < health.Left + width;
                var vertical = box.Top > top && box.Bottom < top + Height;
                if (!horizontal || !vertical) continue;

                top = box.Top + Gap;
                moved = true;
                break;
            }

            if (!moved) break;
        }
        return new HudPlacement.Box(health.Left, top, health.Left + width, top + Height);
    }
}
