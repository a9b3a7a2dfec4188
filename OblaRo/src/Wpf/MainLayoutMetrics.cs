/*
 * Derives layout sizes from the viewport size. One scale factor, relative to a 1640×920 reference
 * and clamped to 0.72–1.50, drives every size, and a compact flag set for widths up to 1200
 * switches several of them to fixed small values.
 */
using System;

namespace OblaRo.Wpf;

internal readonly record struct MainLayoutMetrics(double Factor, bool Compact)
{
    internal static MainLayoutMetrics ForViewport(double width, double height)
    {
        const double referenceWidth = 1640;
        const double referenceHeight = 920;
        // The tighter axis wins. Example: 1230×690 gives min(0.75, 0.75) = 0.75.
        var factor = Math.Clamp(Math.Min(width / referenceWidth, height / referenceHeight), 0.72, 1.50);
        return new MainLayoutMetrics(factor, width <= 1200);
    }

    internal double OuterX => Math.Max(10, 14 * Factor);
    internal double OuterY => Math.Max(8, 10 * Factor);
    internal double MainGap => Math.Max(6, 12 * Factor);
    internal double HeaderInset => Math.Max(12, 18 * Factor);
    internal double WeightWidth => Math.Clamp(268 * Factor, 196, 340);
    internal double RailGap => Compact ? 5 : Math.Clamp(6 * Factor, 5, 8);
    internal double KeypadShare => Compact ? .36 : .42;

    internal double RailWidth(double height, int count = 7)
    {
        // A non-positive height or count gives a fallback width instead of dividing.
        if (height <= 0 || count <= 0)
            return Compact ? 64 : Math.Clamp(100 * Factor, 100, 144);
        // The height is split among the rails after the gaps. Example: height 740, factor 1, gap 6
        // gives (740 − 36) / 7 ≈ 100.6, which stays inside the range of 100 to 160.
        var natural = Math.Max(0, (height - RailGap * (count - 1)) / count);
        return Compact
            ? Math.Min(64, natural)
            : Math.Clamp(natural, Math.Clamp(100 * Factor, 100, 120), Math.Max(120, 160 * Factor));
    }

    internal double[] CartColumnWeights => Compact
        ? [38, 361, 0, 0, 0, 60, 100, 110, 0]
        : [38, 435, 0, 0, 0, 60, 65, 75, 0];
}
