/*
 * Shows six coloured station tiles in a column, each an icon under a transparent button that
 * passes a title and detail text to the optional details callback. State arrives only through Set
 * and SetDisplayDetected. They store it in the seven-entry states array and call Refresh, which
 * maps a state index to its tile slot through visibleStates, picks the colour with StatusColor and
 * updates the icon and accessibility description. State index 3 has no tile: when customerDisplay
 * is on, it is merged into the printer tile's colour and detail.
 */
using OblaRo.Core;

namespace OblaRo.App;

// Six read-only, content-sized station squares: internet/cloud, sync, printer,
// barcode scanner tiers and currently connected scale, fingerprint reader.
// No polling or I/O here;
// the caller feeds already-probed state into these squares.
internal sealed class PosStationStatusPanel : ContentView
{
    /// <summary>
    /// Indexed by state number, not tile slot: 0–2 and 4–6 back the visible tiles and 3 holds the
    /// customer display. Every entry starts as the Working "Checking" state, so StatusColor gives
    /// each tile the attention colour until real state arrives.
    /// </summary>
    private readonly StationHealth[] states = Enumerable.Repeat(new StationHealth("Checking", "Reading local status…", StationHealthTone.Working), 7).ToArray();
    /// <summary>
    /// buttons, tiles and images are indexed by tile slot, which is the position of a state index
    /// within visibleStates.
    /// </summary>
    private readonly Button[] buttons = new Button[6];
    private readonly Border[] tiles = new Border[6];
    private readonly Image[] images = new Image[6];
    private readonly bool customerDisplay;
    /// <summary>
    /// Used in the printer detail title. It is set from the constructor, then replaced by any
    /// non-blank DeviceName passed to Set for index 2.
    /// </summary>
    private string? printerName;
    private bool displayDetected;
    // Customer display is a child of the printer station, not a separate tile.
    private static readonly int[] visibleStates = { 0, 1, 2, 4, 5, 6 };

    // Icon asset names, with dark variants for the attention colour.
    private static readonly string[] icons = { "internet", "refresh", "printer", "barcode", "scale", "fingerprint" };

    internal IReadOnlyList<Button> StatusButtons => buttons;
    internal IReadOnlyList<Border> StatusTiles => tiles;
    private static readonly Color readyColor = Color.FromArgb("#00A651");
    private static readonly Color attentionColor = Color.FromArgb("#F2C94C");
    private static readonly Color missingColor = Color.FromArgb("#D62828");
    /// <summary>
    /// Status texts that count as missing hardware, compared after trimming and ignoring case; any
    /// other text falls through to the tone check in StatusColor.
    /// </summary>
    private static readonly HashSet<string> missingStates = new(StringComparer.OrdinalIgnoreCase)
    {
        "Offline", "No response", "No port", "Unavailable",
        "Disconnected", "Not detected", "Display error"
    };

    // Compact, opaque, semantically colored station squares. There is no leading
    // or trailing label: colour, icon and accessibility metadata carry meaning.
    public PosStationStatusPanel(double factor, Action<string, string>? details = null, string? printerName = null, bool customerDisplay = false)
    {
        this.printerName = string.IsNullOrWhiteSpace(printerName) ? null : printerName.Trim();
        this.customerDisplay = customerDisplay;
        // Fit the menu bar exactly, including the nested icon grid and padding.
        var square = Math.Clamp(36 * factor, 26, 44);
        var gap = Math.Clamp(3 * factor, 2, 4);
        var icon = Math.Min(24, square - 6);
        WidthRequest = square + 8;
        // With factor 1 this gives square 36, gap 3, icon 24, width 44 and height 6·36 + 5·3 + 8 =
        // 239. With factor 0.5 the clamps give square 26, gap 2 and icon 20.
        HeightRequest = visibleStates.Length * square + (visibleStates.Length - 1) * gap + 8;
        AppAppearance.Preserve(this);
        var stack = new Grid { RowSpacing = gap, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Center };
        stack.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        for (var row = 0; row < visibleStates.Length; row++)
        {
            var index = visibleStates[row];
            var image = new Image { WidthRequest = icon, HeightRequest = icon, Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, InputTransparent = true };
            images[row] = image;
            var holder = new Grid();
            holder.Add(image);
            var button = new Button
            {
                Style = new Style(typeof(Button)), Text = "", BackgroundColor = Colors.Transparent,
                TextColor = Colors.Transparent, BorderWidth = 0, CornerRadius = 8, Padding = 0,
                MinimumHeightRequest = 0, MinimumWidthRequest = 0
            };
            // index is declared inside the loop, so each handler keeps its own state index, and
            // Title and Detail are read at click time with the latest state.
            button.Clicked += (_, _) => details?.Invoke(Title(index), Detail(index));
            buttons[row] = button; holder.Add(button);
            var tile = new Border
            {
                Content = holder, HorizontalOptions = LayoutOptions.Fill, HeightRequest = square,
                Padding = 0, StrokeThickness = 0, Stroke = Colors.Transparent,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 }
            };
            tiles[row] = tile;
            stack.RowDefinitions.Add(new RowDefinition(new GridLength(square)));
            stack.Add(tile, 0, row);
        }

        Content = new Border
        {
            Content = stack, Padding = 3, Stroke = Color.FromArgb(AppAppearance.Current.Border), StrokeThickness = 1,
            Background = PosTheme.Gradient(AppAppearance.Current.PanelTop, AppAppearance.Current.PanelBottom),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 9 }
        };
        for (var index = 0; index < visibleStates.Length; index++) Refresh(visibleStates[index]);
    }

    public void Set(int index, StationHealth state)
    {
        if (index < 0 || index >= states.Length) return;
        if (index == 2 && !string.IsNullOrWhiteSpace(state.DeviceName)) printerName = state.DeviceName;
        states[index] = state;
        // A customer display update (index 3) redraws the printer tile, because that tile carries
        // both states.
        Refresh(index == 3 ? 2 : index);
    }

    public void SetDisplayDetected(bool detected)
    {
        if (displayDetected == detected) return;
        displayDetected = detected;
        if (customerDisplay) Refresh(2);
    }

    // Lets UI components choose the same semantic colour from health state.
    internal static Color StatusColor(StationHealth state)
        => missingStates.Contains(state.Text.Trim()) ? missingColor : state.Tone != StationHealthTone.Good ? attentionColor : readyColor;

    private void Refresh(int index)
    {
        var slot = Array.IndexOf(visibleStates, index);
        if (slot < 0) return;
        var color = StatusColor(states[index]);
        if (index == 2 && customerDisplay)
        {
            var display = StatusColor(states[3]);
            // Missing wins over everything, ready needs both devices ready, and any other mix
            // gives attention. For example, a ready printer with a display still in Checking state
            // shows the attention colour.
            color = color == missingColor || display == missingColor ? missingColor : color == readyColor && display == readyColor ? readyColor : attentionColor;
        }
        tiles[slot].BackgroundColor = color;
        // The dark icon variant is used only on the attention background; for slot 2 this builds
        // "pos_printer.png" or "pos_printer_dark.png".
        var icon = "pos_" + icons[slot] + (color == attentionColor ? "_dark.png" : ".png");
        // Reassigns the source only when the file name differs, so repeated refreshes with the
        // same colour do not reload the image.
        if (images[slot].Source is not FileImageSource source || source.File != icon) images[slot].Source = icon;
        var detail = Detail(index);
        // The button and the tile get the same text that the click callback receives, including
        // the merged customer display part.
        SemanticProperties.SetDescription(buttons[slot], detail); SemanticProperties.SetDescription(tiles[slot], detail);
    }

    private string Title(int index) => index switch { 0 => "Internet", 1 => "Synchronization", 2 => customerDisplay ? "Printer and customer display" : "Printer", 4 => "Scanner/scale", 5 => string.IsNullOrWhiteSpace(states[5].DeviceName) ? "Scale" : "Scale · " + states[5].DeviceName, 6 => "Fingerprint", _ => "Station status" };
    private string Detail(int index)
    {
        var state = states[index];
        // Uses the known device name when there is one, so both the popup and the accessibility
        // text read "Printer · name" instead of the generic title.
        var title = index == 2 && printerName != null ? "Printer · " + printerName : Title(index);
        var detail = $"{title}\nStatus: {state.Text}\n{state.Detail}";
        if (index == 2 && customerDisplay)
        {
            var display = states[3];
            detail += $"\n\nCustomer display{(displayDetected ? " · Detected" : "")}\nStatus: {display.Text}\n{display.Detail}";
        }
        return detail;
    }
}
