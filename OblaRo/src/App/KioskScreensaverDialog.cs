/*
 * Runs a modal dialog for one station's kiosk screensaver. The constructor loads the stored
 * settings through KioskScreenFiles, and Choose replaces the settings field with the result of
 * importing a picked local image. Save checks the typed interval, writes it together with the
 * toggle state on top of that field, and then dismisses. Answer completes with true only after a
 * successful save and dismissal. Cancel or any other close gives false. The busy and closing flags
 * stop clicks from overlapping and stop work that finishes after the dialog has started to close.
 */
using OblaRo.Core;
using OblaRo.Storage;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace OblaRo.App;

internal sealed class KioskScreensaverDialog : PosModalView
{
    private readonly KioskScreenFiles files;
    /// <summary>
    /// Running continuations asynchronously keeps code that awaits Answer from running inline
    /// inside TrySetResult in Finish or OnClosed.
    /// </summary>
    private readonly TaskCompletionSource<bool> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Switch enabled = new();
    /// <summary>
    /// MaxLength only caps the field at two characters, so Save still parses and range-checks the
    /// text.
    /// </summary>
    private readonly Entry interval = new()
    {
        Keyboard = Keyboard.Numeric, MaxLength = 2,
        TextColor = Color.FromArgb("#202A35"), BackgroundColor = Color.FromArgb("#edf4f7")
    };
    private readonly Label message = PosTheme.Text("", 16, "#475969");
    private readonly Button choose, save, cancel;
    /// <summary>
    /// Starts as the stored record and is replaced by Import. Save never reads the toggle or the
    /// field until it runs.
    /// </summary>
    private KioskScreenSettings settings;
    /// <summary>
    /// When closing is set, it is never cleared, so once dismissal starts every later handler
    /// returns early.
    /// </summary>
    private bool busy, closing;

    internal Task<bool> Answer => answer.Task;

    internal KioskScreensaverDialog(int station)
    {
        files = new(station);
        settings = files.Read();
        enabled.IsToggled = settings.Enabled;
        interval.Text = settings.IdleMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var display = Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo;
        var root = new VerticalStackLayout { Padding = 24, Spacing = 14 };
        root.Add(PosTheme.Text("Kiosk screensaver", 28, "#202A35", true));
        root.Add(PosTheme.Text(
            $"Recommended: {display.Width:0} × {display.Height:0} pixels ({(display.Height > display.Width ? "portrait" : "landscape")}).", 18, "#007DA6", true));
        root.Add(PosTheme.Text("Use the screen's full pixel resolution, even at 200% Windows scale. PNG or high-quality JPG, up to 20 MB. Images fill the screen; different proportions crop the edges.", 16, "#475969"));
        root.Add(PosTheme.Text("Touch to start your order", 22, "#202A35", true));
        root.Add(PosTheme.Text("Shows first, then Dining Option when touched. After inactivity on any kiosk screen, clears an unpaid order and returns here. Touch to start a new order. Pending payments remain protected.", 16, "#475969"));
        var toggle = new HorizontalStackLayout { Spacing = 12 };
        toggle.Add(enabled);
        toggle.Add(PosTheme.Text("Enable screensaver", 18, "#202A35"));
        root.Add(toggle);
        root.Add(PosTheme.Text("Inactivity interval (minutes)", 18, "#202A35", true));
        SemanticProperties.SetDescription(interval, "Inactivity interval in minutes, from 1 to 60");
        root.Add(interval);
        root.Add(PosTheme.Text("Default: 1 minute. Touching, typing or scrolling restarts the timer.", 15, "#475969"));
        choose = PosTheme.Button("Choose local image", "blue", 18);
        choose.Clicked += async (_, _) => await Choose();
        root.Add(choose); root.Add(message); Describe(display.Width, display.Height);
        root.Add(PosTheme.Text("Image and settings are saved only on this computer. No database storage.", 15, "#475969"));
        save = PosTheme.Button("Save", "blue", 18);
        save.Clicked += async (_, _) => await Save();
        root.Add(save);
        cancel = PosTheme.Button("Cancel", "slate", 18);
        cancel.Clicked += async (_, _) => await Finish(false);
        root.Add(cancel);
        SetCard(new ScrollView { Content = root }, 680);
    }

    /// <summary>
    /// Compares the image's oriented size with the display. For example, a 1920 × 1080 image on a
    /// 1080 × 1920 screen fails on height (1080 &lt; 1920), so a larger original is suggested.
    /// </summary>
    private void Describe(double width, double height) =>
        message.Text = settings.Image.Length == 0
            ? "Built-in screensaver image included by OblaRo Setup."
            : $"Selected image: {settings.Width} × {settings.Height} pixels." +
                (settings.Width < width || settings.Height < height ? " A larger original is recommended for a sharp full-screen image." : " Full-resolution original preserved.");
    private void SetBusy(bool value)
    {
        busy = value;
        // Cancel is disabled as well, so the dialog's buttons cannot close it in the middle of an
        // import or save.
        choose.IsEnabled = save.IsEnabled = cancel.IsEnabled = enabled.IsEnabled = interval.IsEnabled = !value;
    }
    private async Task Choose()
    {
        if (busy || closing) return; SetBusy(true);
        try
        {
            var file = await FilePicker.Default.PickAsync(new PickOptions {
                PickerTitle = "Choose screensaver image",
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>> {
                    [DevicePlatform.WinUI] = [".jpg", ".jpeg", ".png"]
                })
            });
            // The dialog may have closed while the picker was open, and in that case nothing is
            // imported.
            if (file is null || closing) return;
            // Import always returns one idle minute, so `with` carries over the interval from the
            // current record. Import also marks the result enabled, and the switch is turned on to
            // match.
            settings = await files.Import(file.FullPath) with { IdleMinutes = settings.IdleMinutes };
            enabled.IsToggled = true;
            var display = Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo;
            Describe(display.Width, display.Height);
        }
        catch { message.Text = "Could not open this image. Choose a local PNG or JPG up to 20 MB and 36 megapixels."; }
        finally { SetBusy(false); }
    }
    private async Task Save()
    {
        if (busy || closing) return;
        // NumberStyles.None rejects signs and whitespace, so "+5" and " 5" fail, while "05" parses
        // as 5.
        if (!int.TryParse(interval.Text, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var idleMinutes) || idleMinutes is < 1 or > 60)
        {
            message.Text = "Enter a whole number from 1 to 60 minutes."; return;
        }
        SetBusy(true);
        // Finish runs only after the file write succeeds. If the save throws, the dialog stays
        // open with an error.
        try { await files.Save(settings with { Enabled = enabled.IsToggled, IdleMinutes = idleMinutes }); await Finish(true); }
        catch { message.Text = "Could not save. Choose a local image and try again."; }
        finally { SetBusy(false); }
    }
    private async Task Finish(bool saved)
    {
        // Setting closing before the await means a repeated click during dismissal cannot complete
        // Answer a second time.
        if (closing) return; closing = true; await DismissAsync(); answer.TrySetResult(saved);
    }
    /// <summary>
    /// If Finish has already set true, this TrySetResult(false) has no effect.
    /// </summary>
    protected override void OnClosed() { closing = true; answer.TrySetResult(false); }
}
