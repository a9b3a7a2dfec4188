namespace OblaRo.App;

/// <summary>
/// Scales the login window's chrome so it uses its real height on any screen.
/// The reference shape is a 480 x 1000 card.
/// </summary>
/// <param name="Stacked">Logo above the form instead of beside it.</param>
/// <param name="Scale">1.0 at the reference card; 0.6 small floor.</param>
/// <param name="FontScale">Readable text multiplier at or above the reference.</param>
/// <param name="Padding">Window and panel padding, kept proportionate when small.</param>
/// <param name="CardWidth">The full white card's width.</param>
/// <param name="CardHeight">The full white card's height.</param>
/// <param name="LogoWidth">Width reserved for the logo panel.</param>
public sealed record LoginSizing(
    bool Stacked,
    double Scale,
    double FontScale,
    double Padding,
    double CardWidth,
    double CardHeight,
    double LogoWidth)
{
    /// <summary>
    /// Measures the sizing for a window of the given size. Non-finite or
    /// non-positive geometry is a caller bug, not a screen size.
    /// </summary>
    public static LoginSizing Measure(double width, double height, double statusHeight = 0)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));

        // Narrow windows, or portrait ones taller than 1.15 times their width, stack the logo
        // above the form.
        var stacked = width < 900 || height > width * 1.15;
        // Padding is 2.4% of the shorter side within 12 to 40; a 1920 by 1080 window gives 25.92.
        var padding = Math.Clamp(Math.Min(width, height) * 0.024, 12, 40);
        var availableWidth = stacked ? width : width * 0.52;
        availableWidth -= 2 * padding;
        // 66 is the vertical chrome reserved outside the card.
        var availableHeight = height - 66 - 2 * padding - statusHeight;
        // A stacked layout is bounded by width only, capped at 1.15.
        var scale = stacked
            ? Math.Min(availableWidth / 480, 1.15)
            : Math.Min(availableWidth / 480, availableHeight / 1000);
        // The 0.6 floor means the card can exceed small windows; for example, width 600 stacked
        // gives 0.6 after clamping.
        scale = Math.Clamp(scale, 0.6, 2.35);
        var logoWidth = stacked ? Math.Min(width * 0.5, 280) : Math.Min(width * 0.48 * 0.86, height * 0.78);
        // Below 1, font scale moves only a third of the way down, so scale 0.7 gives 0.8; the
        // result is clamped to 0.78 to 1.9.
        return new(stacked, scale, Math.Clamp(scale < 1 ? (scale * 2 + 1) / 3 : scale, 0.78, 1.9), padding, 480 * scale, 1000 * scale, logoWidth);
    }
}
