/*
 * Converts MAUI colours and brushes to CSS strings and provides a starfield that can be drawn on a
 * canvas or exported for a web view. The stars are fixed when the starfield is built from a seeded
 * generator, so the same colours always give the same layout. The caller advances Seconds, and
 * each Draw call reads it to place every star.
 */
namespace OblaRo.App;

static class StartupWebColors
{
    /// <summary>
    /// Channels are scaled from 0–1 to 0–255 and rounded, while alpha stays fractional. Invariant
    /// formatting keeps decimal points. For example, Red 0.5 becomes Math.Round(127.5), which is
    /// 128.
    /// </summary>
    internal static string Color(Color color) =>
        FormattableString.Invariant($"rgba({Math.Round(color.Red*255)},{Math.Round(color.Green*255)},{Math.Round(color.Blue*255)},{color.Alpha})");

    internal static string Brush(Brush brush)
    {
        if (brush is SolidColorBrush solid) return Color(solid.Color);
        // Brushes that are neither solid nor gradient render as fully transparent.
        if (brush is not GradientBrush gradient) return "transparent";
        string stops = string.Join(",", gradient.GradientStops.Select(s => Color(s.Color) + FormattableString.Invariant($" {s.Offset * 100}%")));
        if (brush is RadialGradientBrush radial) return FormattableString.Invariant($"radial-gradient(ellipse {radial.Radius * 100}% {radial.Radius * 100}% at {radial.Center.X * 100}% {radial.Center.Y * 100}%,{stops})");
        var linear = (LinearGradientBrush)brush;
        // Atan2(dx, dy) measures from the downward axis. A start of (0,0) and end of (0,1) gives
        // 180deg (top to bottom). An end of (1,0) gives 90deg (left to right).
        double angle = 180 - Math.Atan2(linear.EndPoint.X - linear.StartPoint.X, linear.EndPoint.Y - linear.StartPoint.Y) * 180 / Math.PI;
        return FormattableString.Invariant($"linear-gradient({angle}deg,{stops})");
    }
}

/// <summary>Repeatable starfield animation drawn on the startup screen.</summary>
sealed class StartupStarfield : IDrawable
{
    readonly record struct Star(float X, float Y, double Offset, double Speed, float Size, Color Color);
    readonly Star[] stars;

    public StartupStarfield(Color foreground, Color accent) => stars = CreateStars(foreground, accent);
    public double Seconds { get; set; }

    /// <summary>
    /// Exports the same star data with the colour already converted to a CSS string.
    /// </summary>
    internal object[] PresentationStars => stars.Select(x => new { x.X, x.Y, x.Offset, x.Speed, x.Size, Color = StartupWebColors.Color(x.Color) }).ToArray();

    static Star[] CreateStars(Color foreground, Color accent)
    {
        var random = new Random(201471);
        // Stars cycle through three layers by index, which set the base speed and the size (0.65,
        // 1.15, 1.65). Each speed is jittered by ±15%, and every fourth star takes the accent
        // colour.
        var result = new Star[108];
        for (int i = 0; i < result.Length; i++)
        {
            double angle = random.NextDouble() * Math.PI * 2;
            int layer = i % 3;
            double speed = new[] { 0.025, 0.075, 0.210 }[layer];
            result[i] = new((float)Math.Cos(angle), (float)Math.Sin(angle), random.NextDouble(),
                speed * (0.85 + random.NextDouble() * 0.3), 0.65f + layer * 0.5f, i % 4 == 0 ? accent : foreground);
        }
        return result;
    }

    public void Draw(ICanvas canvas, RectF rect)
    {
        if (rect.Width <= 0 || rect.Height <= 0) return;
        canvas.SaveState();
        canvas.Antialias = true;
        // For example, a 450-pixel short side gives 0.5, which is clamped up to 0.7.
        float scale = Math.Clamp(Math.Min(rect.Width, rect.Height) / 900f, 0.7f, 1.6f);
        foreach (Star star in stars)
        {
            // The offset staggers the stars, and the modulo wraps each one back to the centre once
            // its progress reaches 1.
            float progress = (float)((star.Offset + Seconds * star.Speed) % 1);
            float depth = 0.24f + progress * 0.95f;
            float vectorX = star.X * rect.Width * 0.72f;
            float vectorY = star.Y * rect.Height * 0.78f;
            float x = rect.Center.X + vectorX * depth;
            float y = rect.Center.Y + vectorY * depth;
            // Fades in over the first seventh of the cycle and out over the last sixth. For
            // example, a progress of 0.9 gives min(6.3, 0.6) = 0.6.
            float fade = Math.Clamp(Math.Min(progress * 7, (1 - progress) * 6), 0, 1);
            canvas.Alpha = fade * (0.30f + progress * 0.40f);
            canvas.FillColor = star.Color;
            float size = star.Size * scale * (0.70f + progress * 0.40f);
            // Only the fastest layer can pass this test (0.21 × 0.85 ≈ 0.18). The slower layers
            // reach at most about 0.086.
            if (star.Speed > 0.15)
            {
                canvas.StrokeColor = star.Color;
                canvas.StrokeSize = Math.Max(0.6f, size * 0.65f);
                float trail = 0.007f + progress * 0.019f;
                canvas.DrawLine(x - vectorX * trail, y - vectorY * trail, x, y);
            }
            canvas.FillCircle(x, y, size);
        }
        canvas.RestoreState();
    }
}
