/*
 * Works out how a floor plan with a fixed logical width of 1000 is zoomed to fit the viewport and
 * how tall the scrollable floor should be. It then grows or shrinks that height in steps of 200.
 * Shrinking stops at the visible minimum, and no result goes above the 20,000 cap.
 */
using System;

namespace OblaRo.Wpf;

// Physical resolution changes only the rendering zoom, never saved coordinates.
internal readonly record struct RestaurantFloorViewport(double Scale, double Height, double MinimumHeight)
{
    internal const double LogicalWidth = 1000;
    internal const double MinimumScale = .8;
    internal const double MaximumSavedHeight = 20_000;

    internal static RestaurantFloorViewport Measure(
        double viewportWidth, double viewportHeight, double savedHeight)
    {
        var width = double.IsFinite(viewportWidth) && viewportWidth > 0 ? viewportWidth : 0;
        var height = double.IsFinite(viewportHeight) && viewportHeight > 0 ? viewportHeight : 0;
        var saved = double.IsFinite(savedHeight) && savedHeight >= 400 ? savedHeight : 400;
        // Example: a 1600×900 viewport gives scale 1.6 and physical height 900/1.6 = 562.5, while
        // a 600-wide viewport is held at scale 0.8; physical height never drops below 400.
        var scale = Math.Max(MinimumScale, width / LogicalWidth);
        var physical = Math.Max(400, height / scale);

        // Keep the saved floor height, with a minimum of remaining usable visible area.
        return new(scale, Math.Max(saved, physical), physical);
    }

    internal double MoreSpace(double currentHeight) =>
        Math.Min(MaximumSavedHeight,
            Math.Ceiling(Math.Max(currentHeight, MinimumHeight)) + 200);

    /// <summary>
    /// Shrinking stops at whichever is larger, the visible minimum or the content minimum, rounded
    /// up.
    /// </summary>
    internal double LessSpace(double currentHeight, double contentMinimum) =>
        Math.Min(MaximumSavedHeight,
            Math.Max(Math.Ceiling(Math.Max(MinimumHeight, contentMinimum)),
                currentHeight - 200));
}
