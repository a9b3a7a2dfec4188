namespace OblaRo.App;

/// <summary>
/// Region in client pixels for an HTML modal that escapes the hybrid host tree. The bounds may
/// be negative: desktop dialogs can extend beyond the viewport and have their visible part
/// clipped by <see cref="Constrain"/> rather than being discarded.
/// </summary>
internal readonly record struct ReactModalBounds(double X, double Y, double Width, double Height)
{
    /// <summary>The native field's host Grid supplies the outer 8 px around every WebView.</summary>
    internal const double ChromeInset = 8;

    /// <summary>
    /// Geometry reported by the web process may lag one frame after a zoom/resize. The full
    /// rendered documents prevent an old picture from receiving focus in the current window.
    /// </summary>
    internal static bool MatchesViewport(
        double width,
        double height,
        double paintedWidth,
        double paintedHeight)
    {
        // Both painted dimensions must be finite and positive, and each may differ from the live
        // size by at most 1 px, so a 1024x768 window accepts a 1023.5x768 paint but rejects
        // 1020x768.
        return
            double.IsFinite(paintedWidth) &&
            double.IsFinite(paintedHeight) &&
            paintedWidth > 0 &&
            paintedHeight > 0 &&
            Math.Abs(width - paintedWidth) <= 1 &&
            Math.Abs(height - paintedHeight) <= 1;
    }

    /// <summary>Intersects positive WebView2 geometry with the host and the optional viewport.</summary>
    internal static ReactModalBounds? Constrain(
        ReactModalBounds target,
        ReactModalBounds? viewport,
        double hostWidth,
        double hostHeight)
    {
        // A non-finite or empty target or host yields null rather than a zero-sized region.
        if (!Valid(target) ||
            !double.IsFinite(hostWidth) ||
            !double.IsFinite(hostHeight) ||
            hostWidth <= 0 ||
            hostHeight <= 0)
            return null;

        // Negative origins are clipped to the host here; a target at X = -40 with Width 200 keeps
        // left 0 and right 160.
        var left = Math.Max(0, target.X);
        var top = Math.Max(0, target.Y);
        var right = Math.Min(hostWidth, target.X + target.Width);
        var bottom = Math.Min(hostHeight, target.Y + target.Height);
        if (viewport is { } projectedViewport)
        {
            // Boundary cases legitimately produce tiny float overshoots; impossible geometry
            // disables containment instead of punching an unbounded hole.
            if (!Valid(projectedViewport))
                return null;
            // The viewport can only shrink the region further, never widen it beyond the host
            // edges.
            left = Math.Max(left, projectedViewport.X);
            top = Math.Max(top, projectedViewport.Y);
            right = Math.Min(right, projectedViewport.X + projectedViewport.Width);
            bottom = Math.Min(bottom, projectedViewport.Y + projectedViewport.Height);
        }
        // Disjoint or edge-touching inputs produce no region instead of a zero or negative size.
        if (right <= left || bottom <= top)
            return null;
        return new ReactModalBounds(left, top, right - left, bottom - top);
    }

    private static bool Valid(ReactModalBounds value) =>
        double.IsFinite(value.X) &&
        double.IsFinite(value.Y) &&
        double.IsFinite(value.Width) &&
        double.IsFinite(value.Height) &&
        value.Width > 0 &&
        value.Height > 0;
}
