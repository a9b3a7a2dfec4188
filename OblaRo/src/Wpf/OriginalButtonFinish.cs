/*
 * Turns a theme, tone and style into button colors, a background brush and a drop-shadow effect.
 * Restaurant, kiosk and native themes return their own palettes first. The remaining themes take
 * the login or tone palette, keep lite palettes as they are, fill a missing palette from a fixed
 * tone table, and then pass the palette through the style adapter. The raised test decides whether
 * the fill becomes a gradient.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using OblaRo.App;
using System.Windows.Media.Effects;

namespace OblaRo.Wpf;

internal static class OriginalButtonFinish
{
    internal static PosButtonColors Colors(PosAppearance theme, string tone, bool login,
        string style)
    {
        if (theme.Restaurant) return PosAppearance.RestaurantColors(tone);
        if (theme.Kiosk) return PosAppearance.KioskColors(tone);
        // A native dark theme reuses the theme's key colors, and a native light theme uses one
        // fixed gray palette for every tone.
        if (theme.NativeControls)
            return theme.NativeDark
                ? theme.Keys
                : new PosButtonColors("#F2F2F2", "#FDFDFD", "#E7E7E7", "#B8B8B8", "#1A1A1A");
        var palette = login ? PosAppearance.LoginButtonColors(tone) : theme.ColorsFor(tone);
        // On a super-lite theme with a non-lite palette, even a login button falls back to the
        // theme's tone colors.
        if (theme.SuperLite || PosAppearance.IsLitePalette(palette))
            return PosAppearance.IsLitePalette(palette) ? palette : theme.ColorsFor(tone);
        // The fixed table is used only when no palette was found. Any unknown tone, for example
        // "teal", gets the last, blue entry.
        palette ??= tone switch
        {
            "green" => new PosButtonColors("#13D95D", "#107C41", "#007233", "#30DE75", "#FFFFFF"),
            "red" => new PosButtonColors("#FF4152", "#C50F1F", "#AB0018", "#FF5968", "#FFFFFF"),
            "purple" => new PosButtonColors("#A553FF", "#7322DB", "#420098", "#B674FF", "#FFFFFF"),
            "gold" => new PosButtonColors("#F4BE29", "#8A5700", "#855302", "#F2C14D", "#FFFFFF"),
            "yellow" => new PosButtonColors("#FFE951", "#FFD510", "#EFB200", "#FFED7A", "#231A00"),
            "orange" => new PosButtonColors("#FFA817", "#BC4B09", "#9F5000", "#FFB743", "#FFFFFF"),
            "silver" => new PosButtonColors("#8D98AB", "#586477", "#3E4759", "#A2ADBB", "#FFFFFF"),
            "slate" => new PosButtonColors("#374454", "#253141", "#111D2B", "#455365", "#FFFFFF"),
            "black" => new PosButtonColors("#252D38", "#121B26", "#080F18", "#47617A", "#FFFFFF"),
            _ => new PosButtonColors("#129FFF", "#007DA6", "#0040B5", "#35ABFF", "#FFFFFF")
        };
        return OriginalButtonStyle.Apply(palette, style, theme);
    }
    /// <summary>
    /// Raised needs the raised style, a theme that supports styles, a non-restaurant theme, effects
    /// left on and a non-lite palette.
    /// </summary>
    internal static bool IsRaised(PosButtonColors colors, PosAppearance theme,
        string style, bool reduceEffects)
        => style == "raised" && OriginalButtonStyle.Supported(theme)
           && !theme.Restaurant && !reduceEffects && !PosAppearance.IsLitePalette(colors);
    internal static DropShadowEffect Relief(bool pressed)
    {
        // The shadow points straight down, and a pressed button gets a shallower, fainter shadow
        // so it looks pushed in.
        var effect = new DropShadowEffect
        {
            Color = System.Windows.Media.Colors.Black, Opacity = pressed ? 0.14 : 0.22,
            BlurRadius = pressed ? 1 : 2, Direction = 270, ShadowDepth = pressed ? 1 : 3
        };
        // Freezing makes the effect immutable, so WPF can share it and use it on other threads.
        effect.Freeze();
        return effect;
    }
    internal static Brush Fill(PosButtonColors colors, PosAppearance theme,
        string style, bool reduceEffects)
    {
        if (!IsRaised(colors, theme, style, reduceEffects)) return Ui.Brush(colors.Middle);
        // A vertical gradient runs from light at the top, through middle at 48%, to dark at the
        // bottom.
        var brush = new LinearGradientBrush(
            new GradientStopCollection
            {
                new GradientStop((Color)ColorConverter.ConvertFromString(colors.Light), 0),
                new GradientStop((Color)ColorConverter.ConvertFromString(colors.Middle), .48),
                new GradientStop((Color)ColorConverter.ConvertFromString(colors.Dark), 1)
            }) { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        brush.Freeze();
        return brush;
    }
}
