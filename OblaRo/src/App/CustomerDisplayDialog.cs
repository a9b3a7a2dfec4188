/*
 * Shows a modal card for the customer display. While the card is open, it polls a caller-supplied
 * state reader once a second and turns each reading into a status line, detail text, a colour and
 * whether the test button is enabled. The constructor only builds the layout and wires the detect,
 * test and close buttons to the delegates it receives. Polling starts in OnOpened and stops in
 * OnClosed, so the reader is not called before the dialog opens. The detail label is shared:
 * detect writes progress or error text there, and the next refresh overwrites it.
 */
using OblaRo.Connection;
using OblaRo.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using System;
using System.Threading.Tasks;

namespace OblaRo.App;

internal sealed class CustomerDisplayDialog : PosModalView
{
    /// <summary>
    /// Called on every refresh, once when the dialog opens and then at each timer tick.
    /// </summary>
    private readonly Func<CustomerDisplayState> read;
    /// <summary>
    /// Placeholder until the first Refresh replaces it with the health text.
    /// </summary>
    private readonly Label status = PosTheme.Text("Searching…", 21, "#FFFFFF", true);
    private readonly Label detail = PosTheme.Text("", 15, "#A8C6DB");
    private readonly Label connection = PosTheme.Text("RP-F10 → DSP-A01", 16, "#77D1F1");
    private readonly GlossyButton testButton;
    /// <summary>
    /// Created in OnOpened, so it stays null until then; OnClosed checks for that.
    /// </summary>
    private IDispatcherTimer? timer;
    /// <summary>
    /// Set for the whole detect call so that repeated taps are ignored. Because
    /// ConfigureAwait(true) resumes on the captured UI context, the flag is only touched from that
    /// thread.
    /// </summary>
    private bool busy;

    public CustomerDisplayDialog(
        Func<CustomerDisplayState> read,
        Func<Task<bool>> detect,
        Action test)
    {
        this.read = read;
        VerticalStackLayout content = new()
        {
            Padding = 22,
            Spacing = 14
        };
        HorizontalStackLayout header = new() { Spacing = 12 };
        // Under the light appearance the icon is pos_terminal_dark.png; otherwise it is
        // pos_terminal.png.
        header.Add(new Image
        {
            Source = "pos_terminal" + (AppAppearance.IsLight ? "_dark.png" : ".png"),
            WidthRequest = 38,
            HeightRequest = 38
        });
        header.Add(PosTheme.Text("Customer display", 25, "#FFFFFF", true));
        content.Add(header);
        content.Add(connection);
        content.Add(status);
        content.Add(detail);
        content.Add(PosTheme.Text(
            "Connect the screen to the printer's USB port. OblaRo detects and configures it automatically with station printer type 2.",
            16,
            "#DBEEFF"));
        content.Add(PosTheme.Text(
            "The customer sees the item, total, amount due and change. Sales continue while the screen reconnects.",
            15,
            "#A8C6DB"));
        Grid buttons = new() { ColumnSpacing = 10 };
        buttons.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        buttons.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        PosButton detectButton = new("Detect", "blue", "refresh",
            16, async () =>
            {
                if (busy) return;
                busy = true;
                try
                {
                    // The progress message appears only when detect reports that detection
                    // started. The next tick may replace it with health detail.
                    bool started = await detect().ConfigureAwait(true);
                    if (started)
                        detail.Text = "Detecting in the background…";
                }
                catch (Exception error)
                {
                    // Errors become user-facing text instead of escaping the async button handler.
                    detail.Text = UserFacingMessages.Text(error.Message);
                }
                finally { busy = false; }
            });
        buttons.Add(detectButton);
        // Kept in a field so that Refresh can enable it only while health is Good.
        testButton = new PosButton(
            "Display test", "green", "terminal", 16, test);
        Grid.SetColumn(testButton, 1);
        buttons.Add(testButton);
        content.Add(buttons);
        content.Add(PosTheme.Text("The test only displays a message. It does not create a sale or print a receipt.", 14, "#A8C6DB"));
        content.Add(new PosButton("Close", "red", null, 17, () => DismissAsync()));
        SetCard(content, 700);
    }

    protected override void OnOpened()
    {
        Refresh();
        // A dispatcher timer ticks on the UI thread, so Refresh can write to the labels directly.
        timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += Tick;
        timer.Start();
    }

    protected override void OnClosed()
    {
        if (timer is not null)
        {
            timer.Stop();
            // Unhooking the handler stops any further state reads after close. A later open
            // creates a fresh timer.
            timer.Tick -= Tick;
        }
    }

    private void Tick(object? sender, EventArgs args) => Refresh();

    private void Refresh()
    {
        CustomerDisplayState state = read();
        StationHealth health = StationHealthRules.CustomerDisplay(
            state.State, state.Detail, state.At, DateTimeOffset.UtcNow);
        status.Text = health.Text;
        detail.Text = health.Detail;
        // Good maps to the success colour, Error to danger, and any other tone to muted.
        status.TextColor = health.Tone == StationHealthTone.Good
            ? AppAppearance.Success
            : health.Tone == StationHealthTone.Error
                ? AppAppearance.Danger
                : AppAppearance.Muted;
        testButton.IsEnabled = health.Tone == StationHealthTone.Good;
        // Appends the port when one is known; for example, a port of COM3 gives the base text
        // followed by " · COM3". A null or empty port leaves the base text unchanged.
        connection.Text = "RP-F10 → DSP-A01" + (
            string.IsNullOrEmpty(state.PrinterPort) ? "" : " · " + state.PrinterPort);
    }
}
