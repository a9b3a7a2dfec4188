/*
 * Builds the brush, edge colour and text colour used to paint one POS button of a given tone.
 * Current gathers the inputs from the active appearance and from stored preferences, then hands
 * off to Create. Create checks the restaurant, kiosk and lite cases first, each returning a flat
 * finish. Otherwise it fills in a built-in palette by tone, restyles that palette through
 * PosButtonStyle.Apply, and produces either a vertical three-stop gradient for raised buttons or a
 * solid brush.
 */
using System;

namespace OblaRo.App;

internal sealed record PosButtonFinish(Microsoft.Maui.Controls.Brush Background, Microsoft.Maui.Graphics.Color Edge, Microsoft.Maui.Graphics.Color Foreground, bool Raised = false)
{
    internal Microsoft.Maui.Controls.Brush PressedBackground() => Background;

    public static PosButtonFinish Current(string tone)
    {
        var theme = AppAppearance.Current;
        var thinLogin = Microsoft.Maui.Storage.Preferences.Default.Get("pos-login-buttons", false);
        // With "pos-login-buttons" set, the login colours for the tone are used, soft is forced
        // off and centerLight forced on. Without it, the theme's tone colours and the
        // "design-soft-buttons" and "pos-center-light" preferences decide.
        return Create(tone, thinLogin ? PosAppearance.LoginButtonColors(tone) : theme.ColorsFor(tone), !thinLogin && Microsoft.Maui.Storage.Preferences.Default.Get("design-soft-buttons", true), thinLogin || Microsoft.Maui.Storage.Preferences.Default.Get("pos-center-light", theme.LoginColors));
    }

    /// <summary>
    /// Restaurant beats kiosk, and kiosk beats lite. A lite palette passed in is kept as is;
    /// otherwise a super-lite appearance supplies its own colours for the tone.
    /// </summary>
    public static PosButtonFinish Create(string tone, PosButtonColors colors, bool soft, bool centerLight, bool? flatColors = null, string buttonStyle = null, PosAppearance appearance = null)
    {
        appearance ??= AppAppearance.Current;
        if (appearance.Restaurant)
        {
            var restaurant = PosAppearance.RestaurantColors(tone);
            return new PosButtonFinish(new Microsoft.Maui.Controls.SolidColorBrush(Microsoft.Maui.Graphics.Color.FromArgb(restaurant.Middle)), Microsoft.Maui.Graphics.Color.FromArgb(restaurant.Edge), Microsoft.Maui.Graphics.Color.FromArgb(restaurant.Foreground), false);
        }
        if (appearance.Kiosk)
        {
            var kiosk = PosAppearance.KioskColors(tone);
            return new PosButtonFinish(new Microsoft.Maui.Controls.SolidColorBrush(Microsoft.Maui.Graphics.Color.FromArgb(kiosk.Middle)), Microsoft.Maui.Graphics.Color.FromArgb(kiosk.Edge), Microsoft.Maui.Graphics.Color.FromArgb(kiosk.Foreground), false);
        }
        if (appearance.SuperLite || PosAppearance.IsLitePalette(colors))
        {
            var superLite = PosAppearance.IsLitePalette(colors) ? colors : appearance.ColorsFor(tone);
            return new PosButtonFinish(
                new Microsoft.Maui.Controls.SolidColorBrush(Microsoft.Maui.Graphics.Color.FromArgb(superLite.Middle)),
                Microsoft.Maui.Graphics.Color.FromArgb(superLite.Edge),
                Microsoft.Maui.Graphics.Color.FromArgb(superLite.Foreground), false);
        }
        // A null palette is replaced by the built-in set for the tone. Any unrecognised tone gets
        // the final default entry.
        colors ??= (tone switch
        {
            "green" => new("#13D95D", "#107C41", "#007233", "#30DE75", "#FFFFFF"),
            "red" => new("#FF4152", "#C50F1F", "#AB0018", "#FF5968", "#FFFFFF"),
            "purple" => new("#A553FF", "#7322DB", "#420098", "#B674FF", "#FFFFFF"),
            "gold" => new("#F4BE29", "#8A5700", "#855302", "#F2C14D", "#FFFFFF"),
            "yellow" => new("#FFE951", "#FFD510", "#EFB200", "#FFED7A", "#231A00"),
            "orange" => new("#FFA817", "#BC4B09", "#9F5000", "#FFB743", "#FFFFFF"),
            "silver" => new("#8D98AB", "#586477", "#3E4759", "#A2ADBB", "#FFFFFF"),
            "slate" => new("#374454", "#253141", "#111D2B", "#455365", "#FFFFFF"),
            "black" => new("#252D38", "#121B26", "#080F18", "#47617A", "#FFFFFF"),
            _ => new("#129FFF", "#007DA6", "#0040B5", "#35ABFF", "#FFFFFF")
        });
        // An explicit buttonStyle wins over the stored preference, and both are normalised before
        // use.
        var style = PosButtonStyle.Normalize(buttonStyle ?? PosButtonStyle.Current);
        colors = PosButtonStyle.Apply(colors, style, appearance);
        // flatColors, when given, overrides the app-wide reduce-effects setting. A raised style
        // with effects reduced still keeps the restyled colours from Apply but is drawn as a solid
        // Middle brush.
        if (style == "raised" && PosButtonStyle.Supported(appearance) && !(flatColors ?? AppAppearance.ReduceEffects))
        {
            return new PosButtonFinish(
                new Microsoft.Maui.Controls.LinearGradientBrush(new Microsoft.Maui.Controls.GradientStopCollection
                {
                    new(Microsoft.Maui.Graphics.Color.FromArgb(colors.Light), 0f),
                    new(Microsoft.Maui.Graphics.Color.FromArgb(colors.Middle), .48f),
                    new(Microsoft.Maui.Graphics.Color.FromArgb(colors.Dark), 1f)
                }, new(0, 0), new(0, 1)),
                Microsoft.Maui.Graphics.Color.FromArgb(colors.Edge),
                Microsoft.Maui.Graphics.Color.FromArgb(colors.Foreground), true);
        }
        // Every non-raised style ends here, with Raised left at its default of false.
        return new(new Microsoft.Maui.Controls.SolidColorBrush(Microsoft.Maui.Graphics.Color.FromArgb(colors.Middle)), Microsoft.Maui.Graphics.Color.FromArgb(colors.Edge), Microsoft.Maui.Graphics.Color.FromArgb(colors.Foreground));
    }
}
