/*
 * Turns a stored button-style preference into adjusted button colours, and stores whether catalog
 * photos are shown. PosButtonStyle.Apply takes a five-colour palette and either returns it
 * unchanged or rebuilds it for the "raised", "filled", "soft" or "outline" look. The raised look
 * keeps the accent hue and makes one lighter and one darker gradient stop from it. The other looks
 * work out one fill from the accent and the theme's bottom panel colour. Every text colour passes
 * through Readable, so it keeps a WCAG contrast ratio of at least 4.5 against its fill.
 */
using System;

namespace OblaRo.App;

internal static class PosButtonStyle
{
    internal const string PreferenceKey = "design-button-style";
    /// <summary>
    /// Any value outside the four known styles, null included, becomes "original", so callers only
    /// ever compare against five strings.
    /// </summary>
    public static string Normalize(string value) => value is "filled" or "soft" or "outline" or "raised" ? value : "original";
    public static string Current => Normalize(
        Microsoft.Maui.Storage.Preferences.Default.Get(PreferenceKey, "original"));
    public static bool Supported(PosAppearance theme) =>
        !theme.Kiosk && !theme.SuperLite && !theme.NativeControls;
    public static PosButtonColors Apply(PosButtonColors palette, string style, PosAppearance theme)
    {
        style = Normalize(style);
        // The palette comes back untouched for "original", for kiosk, super-lite or native-control
        // themes, and for palettes that are already lite.
        if (style == "original" || !Supported(theme) || PosAppearance.IsLitePalette(palette)) return palette;
        var accent = Rgb.Parse(palette.Middle);
        if (style == "raised")
        {
            var raisedInk = Readable(Rgb.Parse(palette.Foreground), accent);
            // Keep the original hue while one shared gradient and one matching edge make
            // the keycap unmistakably lifted instead of a semitransparent overlay.
            static Rgb Stop(Rgb target, Rgb ink, Rgb accentColor, double strength)
            {
                // Starts at the full strength and backs off by 0.01 until the ink is still
                // readable on the mixed colour. If no amount works, it falls back to the plain
                // accent.
                for (var amount = strength; amount > 0; amount -= .01)
                {
                    var color = accentColor.Mix(target, amount);
                    if (Contrast(ink, color) >= 4.5) return color;
                }
                return accentColor;
            }
            // For an accent of #129FFF, 14% toward white gives red 18 + 237 × 0.14 = 51.18, which
            // rounds to 51.
            var raisedHigh = Stop(new(255, 255, 255), raisedInk, accent, .14);
            var raisedLow = Stop(new(0, 0, 0), raisedInk, accent, .12);
            return new(raisedHigh.Hex, accent.Hex, raisedLow.Hex, palette.Edge, raisedInk.Hex);
        }
        var theme_bottom = Rgb.Parse(theme.PanelBottom);
        var fill = style switch
        {
            "filled" => accent,
            "soft" => theme_bottom.Mix(accent, .22),
            _ => theme_bottom
        };
        // A filled button keeps the palette's own text colour on the accent. Soft and outline
        // buttons use the accent itself as the text colour over the panel-derived fill.
        var ink = Readable(style == "filled" ? Rgb.Parse(palette.Foreground) : accent, fill);
        var hex = fill.Hex;
        // The edge equals the fill for filled buttons. For soft and outline buttons it takes the
        // ink colour, which draws a visible outline.
        return new(hex, hex, hex, style == "filled" ? hex : ink.Hex, ink.Hex);
    }
    private readonly record struct Rgb(int R, int G, int B)
    {
        /// <summary>
        /// Expects "#RRGGBB". A shorter string throws from Substring, and non-hex digits make
        /// Convert.ToInt32 throw.
        /// </summary>
        public static Rgb Parse(string value) => new(Convert.ToInt32(value.Substring(1, 2), 16),
            Convert.ToInt32(value.Substring(3, 2), 16), Convert.ToInt32(value.Substring(5, 2), 16));
        public string Hex => $"#{R:X2}{G:X2}{B:X2}";
        public Rgb Mix(Rgb other, double amount) => new((int)Math.Round(R + (other.R - R) * amount),
            (int)Math.Round(G + (other.G - G) * amount), (int)Math.Round(B + (other.B - B) * amount));
        private static double Linear(int channel)
        {
            var value = channel / 255d;
            // Applies the sRGB transfer curve, so that Luminance uses the WCAG relative-luminance
            // weights on linear channels.
            return value <= .04045 ? value / 12.92 : Math.Pow((value + .055) / 1.055, 2.4);
        }
        public double Luminance => Linear(R) * .2126 + Linear(G) * .7152 + Linear(B) * .0722;
    }
    private static Rgb Readable(Rgb ink, Rgb surface)
    {
        // When the ink fails the contrast check, it moves toward white or black, whichever
        // contrasts more with the surface, in 1% steps. It stops at the first step that reaches
        // 4.5, and uses pure white or black if no step does.
        if (Contrast(ink, surface) >= 4.5) return ink;
        var white = new Rgb(255,255,255); var black = new Rgb(0,0,0);
        var target = Contrast(white, surface) >= Contrast(black, surface) ? white : black;
        for (var step = 1; step <= 100; step++)
        {
            var candidate = ink.Mix(target, step / 100d);
            if (Contrast(candidate, surface) >= 4.5) return candidate;
        }
        return target;
    }
    private static double Contrast(Rgb a, Rgb b) => (Math.Max(a.Luminance, b.Luminance) + .05) / (Math.Min(a.Luminance, b.Luminance) + .05);
}

internal static class PosCatalogPhotoPreference
{
    private const string Key = "pos-catalog-show-photos";
    internal static bool ShowPhotos
    {
        // When no value has been stored, photos default to shown.
        get => Microsoft.Maui.Storage.Preferences.Default.Get(Key, true);
        set => Microsoft.Maui.Storage.Preferences.Default.Set(Key, value);
    }
}
