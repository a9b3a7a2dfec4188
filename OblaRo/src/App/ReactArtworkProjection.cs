/*
 * Matches a view against three artwork types and produces an anonymous object with a kind field
 * and the colours or state that artwork needs to draw. Any other view gives null and false.
 */
using OblaRo.Core;
using Microsoft.Maui.Controls;

namespace OblaRo.App;

// Translates existing artwork controls into plain data objects.
internal static class ReactArtworkProjection
{
    internal static bool TryProject(View view, out object? artwork)
    {
        artwork = view switch
        {
            AccessArtwork access => new
            {
                kind = "access",
                panelTop = AppAppearance.Current.PanelTop,
                border = AppAppearance.Current.Border,
                accent = StartupWebColors.Color(AppAppearance.Accent),
                muted = StartupWebColors.Color(AppAppearance.Muted)
            },
            GraphicsView { Drawable: StartupHealthPanel.PeripheralIcon icon } => new
            {
                kind = "peripheral",
                artwork = icon.Kind,
                color = StartupWebColors.Color(icon.Color),
                fallback = AppAppearance.Current.PanelBottom
            },
            KioskPinpadArtwork pinpad => new
            {
                kind = "pinpad",
                operation = pinpad.PresentationOperation,
                state = pinpad.PresentationState,
                amount = pinpad.DisplayAmount.ToString("$#,##0.00",
                    System.Globalization.CultureInfo.InvariantCulture),
                size = pinpad.DisplayAmount >= 100000 ? 62 : 82,
                contactless = pinpad.ContactlessActive
            },
            _ => null
        };
        // False exactly when the view matched none of the patterns.
        return artwork != null;
    }
}
