/*
 * Shows fingerprint reader health as a tappable card with an icon tile, a title, a status line
 * with a mark, and guidance text. Set maps a StationHealth tone to colors, the mark glyph,
 * guidance, border and icon tint, then raises PresentationChanged; Presentation snapshots those
 * visible values, with colors converted by StartupWebColors, for any listener. ApplySizing
 * rescales every dimension within fixed bounds. A tap reports only in the Error tone, passing
 * Detail to the showError callback.
 */
namespace OblaRo.App;

using OblaRo.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

internal sealed class FingerprintStatusBadge : ContentView
{
    private readonly Image fingerprint;
    private readonly Border iconTile;
    private readonly Border panel;
    private readonly Grid body;
    private readonly Label title = PosTheme.Text("Fingerprint", 18, "#F2F6FF", true);
    private readonly Label value = PosTheme.Text("Checking", 14, "#F2F6FF", true);
    private readonly Label mark = PosTheme.Text("•", 18, "#F2F6FF", true);
    private readonly Label guidance = PosTheme.Text("Connecting to the reader…", 12, "#F2F6FF");
    /// <summary>
    /// The initial Working tone shows the accent color and "Connecting to the reader…" until the
    /// first Set from outside.
    /// </summary>
    private StationHealth state = new("Checking", "Checking fingerprint configuration.", StationHealthTone.Working);

    public FingerprintStatusBadge(Action<string> showError)
    {
        // Super-lite uses no image, and the light appearance uses the dark icon variant.
        fingerprint = new Image
        {
            Source = AppAppearance.IsSuperLite ? null : AppAppearance.IsLight ? "pos_fingerprint_dark.png" : "pos_fingerprint.png",
            Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
        };
        iconTile = new Border
        {
            Content = fingerprint, StrokeThickness = 0, VerticalOptions = LayoutOptions.Center,
            StrokeShape = new RoundRectangle { CornerRadius = 14 },
        };
        title.TextColor = AppAppearance.Text;
        guidance.TextColor = AppAppearance.Muted;
        // Title and value stay on a single unwrapped line, while guidance may wrap to two lines.
        title.MaxLines = value.MaxLines = 1;
        title.LineBreakMode = value.LineBreakMode = LineBreakMode.NoWrap;
        guidance.MaxLines = 2;
        guidance.LineBreakMode = LineBreakMode.WordWrap;
        var statusLine = new HorizontalStackLayout { Spacing = 6, Children = { mark, value } };
        mark.VerticalTextAlignment = value.VerticalTextAlignment = TextAlignment.Center;
        var copy = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        copy.Children.Add(title);
        copy.Children.Add(statusLine);
        copy.Children.Add(guidance);
        body = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
        };
        // In super-lite the icon tile and mark are hidden; the text column stays in column 1.
        iconTile.IsVisible = !AppAppearance.IsSuperLite;
        mark.IsVisible = !AppAppearance.IsSuperLite;
        body.Add(iconTile);
        Grid.SetColumn(copy, 1);
        body.Add(copy);
        panel = new Border
        {
            Content = body, StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            Background = AppAppearance.IsLight
                ? PosTheme.Gradient("#EAF5FB", "#DCECF7")
                : PosTheme.Gradient("#113653", "#0D2236"),
        };
        Content = panel;
        AppAppearance.Preserve(this);
        var tap = new TapGestureRecognizer();
        // Taps in any tone other than Error do nothing.
        tap.Command = new Command(() =>
        {
            if (state.Tone == StationHealthTone.Error)
                showError(state.Detail);
        });
        GestureRecognizers.Add(tap);
        // Base sizes and the initial tone are applied here so the badge is complete before any
        // outside call.
        ApplySizing(1, 1);
        Set(state);
    }

    internal event Action PresentationChanged;
    internal StationHealth PresentationState => state;
    /// <summary>
    /// Each read builds a fresh snapshot; Interactive follows the same Error rule as the tap, and
    /// BorderColor falls back to the value color when the stroke is not a SolidColorBrush.
    /// </summary>
    internal object Presentation => new
    {
        Visible = IsVisible,
        Text = value.Text,
        Mark = mark.Text,
        Guidance = guidance.Text,
        Interactive = state.Tone == StationHealthTone.Error,
        TextColor = StartupWebColors.Color(value.TextColor),
        Background = StartupWebColors.Brush(panel.Background),
        BorderColor = StartupWebColors.Color(panel.Stroke is SolidColorBrush brush ? brush.Color : value.TextColor),
        IconBackground = StartupWebColors.Color(iconTile.BackgroundColor),
        Light = AppAppearance.IsLight,
    };

    public void ApplySizing(double scale, double fontScale)
    {
        // Scale 1 gives a 62 tile with a 44.64 image; scale 2 clamps the tile to 84, and scale 0.5
        // raises it to 52.
        double icon = Math.Clamp(62 * scale, 52, 84);
        iconTile.WidthRequest = iconTile.HeightRequest = icon;
        fingerprint.WidthRequest = fingerprint.HeightRequest = icon * .72;
        panel.Padding = Math.Clamp(12 * scale, 10, 18);
        body.ColumnSpacing = Math.Clamp(14 * scale, 10, 18);
        // Font scale 1.5 gives title 27 clamped to 25, value 21 clamped to 20, and guidance 17.25
        // clamped to 16.
        title.FontSize = Math.Clamp(18 * fontScale, 16, 25);
        value.FontSize = Math.Clamp(14 * fontScale, 12, 20);
        mark.FontSize = Math.Clamp(18 * fontScale, 16, 25);
        guidance.FontSize = Math.Clamp(11.5 * fontScale, 10.5, 16);
    }

    public void Set(StationHealth next)
    {
        state = next;
        value.Text = next.Text;
        // Any tone other than Good, Warning or Error, such as Working, uses the accent color.
        mark.TextColor = value.TextColor = next.Tone switch
        {
            StationHealthTone.Good => AppAppearance.Success,
            StationHealthTone.Warning => AppAppearance.Warning,
            StationHealthTone.Error => AppAppearance.Danger,
            _ => AppAppearance.Accent,
        };
        // Error shows "×", Good "✓", and all other tones "•".
        mark.Text = next.Tone == StationHealthTone.Error ? "×" : next.Tone == StationHealthTone.Good ? "✓" : "•";
        guidance.Text = next.Tone switch
        {
            StationHealthTone.Good => "Touch the reader to sign in.",
            StationHealthTone.Warning or StationHealthTone.Error => "Use your access key below.",
            _ => "Connecting to the reader…",
        };
        // Border and tile tint derive from the value color set above, so they must come after the
        // tone mapping: 55% alpha for the border, 10% (light) or 14% (dark) for the tile.
        panel.Stroke = value.TextColor.WithAlpha(.55F);
        iconTile.BackgroundColor = value.TextColor.WithAlpha(AppAppearance.IsLight ? .1F : .14F);
        SemanticProperties.SetDescription(this, "Fingerprint: " + next.Text);
        // Raised last, so listeners that read Presentation see the fully updated state.
        PresentationChanged?.Invoke();
    }
}
