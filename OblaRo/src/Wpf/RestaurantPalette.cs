/*
 * Builds the restaurant theme brushes once, when the class is first used, and copies them into an
 * element's resource dictionary under fixed keys. The ten tones each get fill, text and edge
 * brushes, and an unknown tone falls back to "slate". Apply also copies "ButtonIcon." entries from
 * the application resources, each recoloured with the foreground of the tone named in its key.
 */
namespace OblaRo.Wpf;
using System.Windows.Media;
using OblaRo.App;
using System.Windows;

internal static class RestaurantPalette
{
    internal static readonly PosAppearance Theme = PosAppearance.RestaurantTheme;
    /// <summary>
    /// Accent uses a fixed colour; every other brush here comes from the theme.
    /// </summary>
    internal static readonly Brush Background = Ui.Brush(Theme.Background), Panel = Ui.Brush(Theme.PanelBottom), PanelTop = Ui.Brush(Theme.PanelTop), Column = Ui.Brush(Theme.ColumnBottom), Edge = Ui.Brush(Theme.Border), Ink = Ui.Brush(Theme.Text), Muted = Ui.Brush(Theme.Muted), Selection = Ui.Brush(Theme.Selection), SelectionInk = Ui.Brush(Theme.SelectionText), Accent = Ui.Brush("#8EAFF6");
    private static readonly string[] Tones = ["slate", "green", "red", "purple", "blue", "gold", "yellow", "orange", "silver", "black"];
    /// <summary>
    /// The `is var` pattern always matches, so the default branch is never taken.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (Brush Middle, Brush Ink, Brush Edge)> Buttons = Tones.ToDictionary(
        tone => tone,
        tone => PosAppearance.RestaurantColors(tone) is var colors ? (Ui.Brush(colors.Middle), Ui.Brush(colors.Foreground), Ui.Brush(colors.Edge)) : default);

    /// <summary>
    /// Lookup is case-sensitive, so "Red" gets slate's brushes.
    /// </summary>
    internal static Brush ButtonFill(string tone) => Buttons.TryGetValue(tone, out var colors) ? colors.Middle : Buttons["slate"].Middle;
    internal static Brush ButtonText(string tone) => Buttons.TryGetValue(tone, out var colors) ? colors.Ink : Buttons["slate"].Ink;
    internal static Brush ButtonEdge(string tone) => Buttons.TryGetValue(tone, out var colors) ? colors.Edge : Buttons["slate"].Edge;

    internal static void Apply(FrameworkElement element)
    {
        var resources = element.Resources;
        // RowEven and RowOdd get new brushes on each call. ColumnInk reuses Ink, and Chrome reuses
        // Background.
        foreach (var (key, value) in new[] { ("Background", Background), ("Panel", Panel), ("PanelTop", PanelTop), ("Ink", Ink), ("Muted", Muted), ("Key", ButtonFill("slate")), ("Edge", Edge), ("Accent", Accent), ("Column", Column), ("ColumnInk", Ink), ("RowEven", Ui.Brush(Theme.RowEven)), ("RowOdd", Ui.Brush(Theme.RowOdd)), ("Selection", Selection), ("SelectionInk", SelectionInk), ("Chrome", Background) })
        {
            resources[key] = value;
        }
        foreach (var tone in Tones)
        {
            // Every tone is marked as not raised.
            resources[$"Button.{tone}.Raised"] = false;
            resources[$"Button.{tone}.Fill"] = ButtonFill(tone);
            resources[$"Button.{tone}.Text"] = ButtonText(tone);
            resources[$"Button.{tone}.Edge"] = ButtonEdge(tone);
        }
        // With no current application, no icons are copied.
        if (Application.Current is { } application)
        {
            // ToArray takes a snapshot of the matching keys before the loop runs.
            foreach (var key in application.Resources.Keys.OfType<string>().Where(key => key.StartsWith("ButtonIcon.", StringComparison.Ordinal)).ToArray())
            {
                var split = key.LastIndexOf('.');
                // A key reads "ButtonIcon.<name>.<tone>", split at its last dot; for example,
                // "ButtonIcon.print.red" gives name "print" and tone "red". The split must lie
                // past the 11-character prefix, so "ButtonIcon.red" is skipped. A null icon is
                // also skipped.
                if (split > "ButtonIcon.".Length && Ui.ReadIcon(key["ButtonIcon.".Length..split], PosAppearance.RestaurantColors(key[(split + 1)..]).Foreground) is { } icon)
                {
                    resources[key] = icon;
                }
            }
        }
    }
}
