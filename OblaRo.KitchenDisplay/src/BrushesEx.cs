/*
 * Turns color strings into WPF brushes, converting each distinct string once (exact,
 * case-sensitive match) and returning that cached brush on later calls.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace OblaRo.KitchenDisplay;

internal static class BrushesEx
{
    private static readonly Dictionary<string, Brush> Cache = new(StringComparer.Ordinal);

    public static Brush Get(string color)
    {
        if (!Cache.TryGetValue(color, out Brush? brush))
        {
            brush = (Brush)new BrushConverter().ConvertFromString(color)!;
            // Freezing makes the brush read-only, so one instance can be shared.
            brush.Freeze();
            Cache.Add(color, brush);
        }

        return brush;
    }
}
