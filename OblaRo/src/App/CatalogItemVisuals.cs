/*
 * Static helpers that build themed .NET MAUI controls: labels, buttons, tab states, bordered cards
 * and text inputs. Each colour property re-reads AppAppearance.Current on every access, so a
 * control picks up whichever appearance is active when it is built. Buttons, cards and inputs then
 * go through AppAppearance.Preserve.
 */
namespace OblaRo.App;

internal static class CatalogItemVisuals
{
    /// <summary>
    /// Expression-bodied properties return a fresh lookup each time, so nothing is cached across
    /// appearance changes.
    /// </summary>
    public static Color Surface => PosTheme.C(AppAppearance.Current.PanelBottom); public static Color Panel => PosTheme.C(AppAppearance.Current.PanelTop);
    public static Color Stroke => PosTheme.C(AppAppearance.Current.Border); public static Color Ink => AppAppearance.Text;
    public static Color Muted => AppAppearance.Muted; public static Color Accent => AppAppearance.Accent;
    public static Color AccentSoft => PosTheme.C(AppAppearance.Current.Selection); public static Color SelectionText => PosTheme.C(AppAppearance.Current.SelectionText); public static Color Header => PosTheme.C(AppAppearance.Current.ColumnBottom); public static Color HeaderText => PosTheme.C(AppAppearance.Current.ColumnText); public static Color Danger => AppAppearance.Danger;
    public static Label Label(string text, double size = 16, bool bold = false, bool muted = false) => new() { Text = text, FontSize = size, TextColor = muted ? Muted : Ink, FontFamily = bold ? "OpenSansSemibold" : "OpenSansRegular", VerticalTextAlignment = TextAlignment.Center };
    public static Button Button(string text, Action action, string tone = "neutral", double size = 16)
    {
        // The button's text can override the requested tone. "Clear" is always orange, and
        // "Cancel" or any text starting with "Cancel " is always red. Otherwise "primary" maps to
        // blue and "neutral" to slate, and any other tone passes through unchanged. For example,
        // Button("Cancel sale", a, "primary") comes out red.
        tone = text.Equals("Clear", StringComparison.OrdinalIgnoreCase) ? "orange" : text.Equals("Cancel", StringComparison.OrdinalIgnoreCase) || text.StartsWith("Cancel ", StringComparison.OrdinalIgnoreCase) ? "red" : tone == "primary" ? "blue" : tone == "neutral" ? "slate" : tone;
        var button = new Button { Style = new(typeof(Button)), Text = text, FontSize = size, FontFamily = "OpenSansSemibold", HeightRequest = 52, MinimumWidthRequest = 44, CornerRadius = 10, BorderWidth = 1, Padding = new(16, 8) };
        PosTheme.PaintButton(button, tone); AppAppearance.Preserve(button); button.Clicked += (_, _) => action(); return button;
    }
    /// <summary>
    /// The slate paint runs first so an unselected tab loses any earlier highlight. A selected tab
    /// then gets the selection background, accent border and selection text on top.
    /// </summary>
    public static void Tab(Button button, bool selected) { PosTheme.PaintButton(button, "slate"); if (!selected) return; button.Background = new SolidColorBrush(AccentSoft); button.BorderColor = Accent; button.TextColor = SelectionText; }
    public static Border Card(View content, Thickness? padding = null)
    {
        // Input fields get no padding, no stroke, no corner radius and a transparent background,
        // so the entry's own styling shows. Other content gets a 1-pixel bordered panel with 18
        // padding unless a padding is given.
        var input = PosTheme.IsInputField(content);
        if (input) AppAppearance.Apply(content);
        var border = new Border { Content = content, Padding = input ? 0 : padding ?? new(18), Stroke = Stroke, StrokeThickness = input ? 0 : 1, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = input ? 0 : 14 }, BackgroundColor = input ? Colors.Transparent : Panel };
        AppAppearance.Preserve(border); return border;
    }
    public static Border Input(Entry entry)
    {
        // Read-only entries use the muted text colour so they look disabled while still showing
        // their value.
        entry.FontSize = 17; entry.MinimumHeightRequest = 48; entry.BackgroundColor = Panel; entry.TextColor = entry.IsReadOnly ? Muted : Ink; entry.PlaceholderColor = Muted;
        return Card(entry, new Thickness(0));
    }
}
