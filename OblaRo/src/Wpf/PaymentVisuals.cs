/*
 * Changes button captions and judges whether the current styling is light. The two caption methods
 * restyle the TextBlocks held directly in a button's Panel content. The two light checks score a
 * solid brush by its weighted luminance.
 */
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OblaRo.Wpf;

internal static class PaymentVisuals
{
    /// <summary>
    /// Only TextBlocks that are direct children of the panel change; nested ones keep their
    /// settings. The text is kept to one centred line with no ellipsis.
    /// </summary>
    internal static void SingleLineCaption(Button button)
    {
        // A button whose content is plain text or any non-Panel element is left untouched.
        if (button.Content is not Panel panel)
        {
            return;
        }

        foreach (var text in panel.Children.OfType<TextBlock>())
        {
            text.TextWrapping = TextWrapping.NoWrap;
            text.TextTrimming = TextTrimming.None;
            text.TextAlignment = TextAlignment.Center;
        }
    }

    /// <summary>
    /// The counterpart of SingleLineCaption for long option captions: they wrap onto further lines
    /// instead of being cut.
    /// </summary>
    internal static void LongCaption(Button button)
    {
        if (button.Content is not Panel panel)
        {
            return;
        }

        foreach (var text in panel.Children.OfType<TextBlock>())
        {
            text.TextWrapping = TextWrapping.Wrap;
            text.TextTrimming = TextTrimming.None;
        }
    }

    /// <summary>
    /// Reads the "Panel" resource as seen from owner. If it is missing or not a solid brush, the
    /// global check below answers instead.
    /// </summary>
    internal static bool IsLightFor(FrameworkElement owner)
    {
        if (owner.TryFindResource("Panel") is not SolidColorBrush color)
        {
            return IsLight;
        }

        // Rec. 709 weights: white scores 255 → 1.0 (light). Grey 128 → about 0.502 (light), while
        // grey 127 → about 0.498 (dark).
        var luminance = (color.Color.R * 0.2126) + (color.Color.G * 0.7152) + (color.Color.B * 0.0722);
        return luminance / 255.0 > 0.5;
    }

    internal static bool IsLight
    {
        get
        {
            var color = ((SolidColorBrush)Ui.Brush(Ui.Appearance.PanelBottom)).Color;
            var luminance = (color.R * 0.2126) + (color.G * 0.7152) + (color.B * 0.0722);
            return luminance / 255.0 > 0.5;
        }
    }
}
