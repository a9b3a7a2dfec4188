/*
 * Adapts a palette to a chosen button style. Colors are parsed into RGB, mixed, and text colors
 * are nudged until they reach a WCAG contrast ratio of 4.5 against their surface. Raised keeps the
 * accent and shades the light and dark stops. Filled, soft and outline set one flat color for all
 * three stops and choose readable text against it.
 */
using OblaRo.App;
using System;

namespace OblaRo.Wpf;

internal static class OriginalButtonStyle
{
    internal const string PreferenceKey="design-button-style";
    /// <summary>
    /// Any unrecognized value, including null, becomes "original".
    /// </summary>
    public static string Normalize(string? value) => value is "filled" or "soft" or "outline" or "raised"
        ? value : "original";
    public static bool Supported(PosAppearance theme) => !theme.Kiosk && !theme.SuperLite && !theme.NativeControls;
    public static PosButtonColors Apply(PosButtonColors palette, string? style,
        PosAppearance theme)
    {
        style = Normalize(style);
        // Original, unsupported themes and lite palettes pass through unchanged.
        if (style == "original" || !Supported(theme) || PosAppearance.IsLitePalette(palette))
            return palette;
        var accent = Rgb.Parse(palette.Middle);
        if (style == "raised")
        {
            var ink = Readable(Rgb.Parse(palette.Foreground), accent);
            // This starts at the given mix strength and steps down by 0.01 until the ink stays
            // readable on the mixed color. If no strength works, it keeps the plain accent.
            Rgb Stop(Rgb target, double strength)
            {
                for (var strengthStep = strength; strengthStep > 0; strengthStep -= .01)
                {
                    var candidate = accent.Mix(target, strengthStep);
                    if (Contrast(ink, candidate) >= 4.5) return candidate;
                }
                return accent;
            }
            return new(Stop(new(255, 255, 255), .14).Hex, accent.Hex,
                Stop(new(0, 0, 0), .12).Hex, palette.Edge, ink.Hex);
        }
        var background = Rgb.Parse(theme.PanelBottom);
        // Soft mixes 22% of the accent into the panel background. Outline and any other style use
        // the bare background.
        var target = style switch
        {
            "filled" => accent,
            "soft" => background.Mix(accent, 0.22),
            _ => background
        };
        var surface = Readable(style == "filled"
            ? Rgb.Parse(palette.Foreground) : accent, target);
        var fill = target.Hex;
        // Only filled uses the fill as its edge; the other styles draw the edge in the text color.
        return new PosButtonColors(fill, fill, fill,
            style == "filled" ? fill : surface.Hex, surface.Hex);
    }
    private static Rgb Readable(Rgb ink, Rgb surface)
    {
        // When the ink is too faint, it is moved in 1% steps toward white or black, whichever
        // contrasts more with the surface.
        if (Contrast(ink, surface) >= 4.5) return ink;
        var extremes = new[] { new Rgb(255, 255, 255), new Rgb(0, 0, 0) };
        var extreme = Contrast(extremes[0], surface) >= Contrast(extremes[1], surface)
            ? extremes[0] : extremes[1];
        for (var step = 1; step <= 100; step++)
        {
            var candidate = ink.Mix(extreme, step / 100.0);
            if (Contrast(candidate, surface) >= 4.5) return candidate;
        }
        return extreme;
    }
    private static double Contrast(Rgb a, Rgb b)
        => (Math.Max(a.Luminance, b.Luminance) + .05)
           / (Math.Min(a.Luminance, b.Luminance) + .05);
    private readonly record struct Rgb(int R, int G, int B)
    {
        /// <summary>
        /// Expects "#RRGGBB" and reads two hex digits per channel.
        /// </summary>
        public static Rgb Parse(string value) => new(Convert.ToInt32(value.Substring(1, 2), 16),
            Convert.ToInt32(value.Substring(3, 2), 16), Convert.ToInt32(value.Substring(5, 2), 16));
        public string Hex => $"#{R:X2}{G:X2}{B:X2}";
        /// <summary>
        /// Channels are interpolated and rounded. For example, black mixed toward white by 0.14
        /// gives 35.7, which rounds to 36.
        /// </summary>
        public Rgb Mix(Rgb other, double amount) => new(
            (int)Math.Round(R + (other.R - R) * amount),
            (int)Math.Round(G + (other.G - G) * amount),
            (int)Math.Round(B + (other.B - B) * amount));
        private static double Linear(int channel)
        {
            var normalized = channel / 255.0;
            // This is the sRGB transfer curve, which converts an 8-bit channel to linear light
            // before luminance is weighted.
            return normalized <= .04045 ? normalized / 12.92 : Math.Pow((normalized + .055) / 1.055, 2.4);
        }
        public double Luminance => Linear(R) * .2126 + Linear(G) * .7152 + Linear(B) * .0722;
    }
}
