/*
 * Records a cash drawer sensor calibration: a reading taken with the drawer closed, then one taken
 * open, saved through a client that is created when the dialog opens. A one-second timer runs
 * Refresh, which shows the sensor state and enables the buttons only while the signal is fresh and
 * no save is running. The save button also needs a recorded closed reading. Closing stops the
 * timer and the client and sets a flag so that a save finishing later leaves the labels alone.
 */
using OblaRo.Connection;

namespace OblaRo.App;

internal sealed class CashDrawerSetupDialog : PosModalView
{
    /// <summary>
    /// Called on each open; if it throws, client stays null and Refresh keeps both buttons
    /// disabled.
    /// </summary>
    private readonly Func<CashDrawerClient> create;
    private readonly PosButton closedButton, openButton;
    private readonly Label status = PosTheme.Text("Connect a drawer to verify its sensor.", 18);
    private readonly Label feedback = PosTheme.Text("");
    private CashDrawerClient? client;
    private OblaRo.Core.CashDrawerSignal? closedSignal;
    private IDispatcherTimer? timer;
    private bool saving;
    private bool closed;

    public CashDrawerSetupDialog(Func<CashDrawerClient> create)
    {
        this.create = create;
        var content = new VerticalStackLayout { Padding = 24, Spacing = 16 };
        content.Add(PosTheme.Text("Cash drawer sensor", 26, "#F2F6FF", true));
        content.Add(PosTheme.Text("With the drawer connected, record both positions to enable its status on the completed sale. This screen never opens the drawer.", 17));
        content.Add(status); content.Add(feedback);
        closedButton = new PosButton("1 · Drawer closed", "blue", "drawer", 18, () =>
        {
            // A press without a fresh signal is ignored, so a stale reading is never stored as the
            // closed position.
            if (client is null || saving || !OblaRo.Core.CashDrawerStatus.Fresh(client.Signal, DateTimeOffset.UtcNow)) return;
            closedSignal = client.Signal;
            feedback.Text = "Closed position recorded. Open the drawer manually, then record Open.";
        });
        openButton = new PosButton("2 · Drawer open / Save", "green", "drawer", 18, () => _ = Save());
        content.Add(closedButton);
        content.Add(openButton);
        content.Add(new PosButton("Close", "red", null, 18, () => _ = DismissAsync(), false));
        SetCard(content, 680);
    }

    private async Task Save()
    {
        if (client is null || closedSignal is null || saving) return;
        // Setting saving before Refresh disables both buttons for the whole await, blocking a
        // second overlapping save.
        saving = true; Refresh(null, EventArgs.Empty);
        try
        {
            await client.SaveCalibrationAsync(closedSignal, client.Signal);
            if (!closed) feedback.Text = "Sensor verified and saved. Drawer status will appear after each sale.";
        }
        catch (Exception ex) { if (!closed) feedback.Text = UserFacingMessages.Text(ex.Message); }
        finally { saving = false; if (!closed) Refresh(null,EventArgs.Empty); }
    }

    protected override void OnOpened()
    {
        try { client = create(); }
        catch (Exception ex) { feedback.Text = UserFacingMessages.Text(ex.Message); }
        timer = Dispatcher.CreateTimer(); timer.Interval = TimeSpan.FromSeconds(1); timer.Tick += Refresh; timer.Start();
        Refresh(null, EventArgs.Empty);
    }
    private void Refresh(object? sender, EventArgs args)
    {
        var fresh = client is not null && OblaRo.Core.CashDrawerStatus.Fresh(client.Signal, DateTimeOffset.UtcNow);
        // A fresh signal with the client's unavailable text shows a verification prompt instead; a
        // stale signal or missing client shows unavailable.
        status.Text = fresh ? client!.State.Text == "Drawer status unavailable" ? "Sensor responding · verify both positions" : client.State.Text : "Drawer status unavailable";
        closedButton.IsEnabled = fresh && !saving;
        openButton.IsEnabled = fresh && !saving && closedSignal is not null;
    }
    protected override void OnClosed()
    {
        // Set first so that a Save still awaiting skips its label updates.
        closed = true;
        if (timer is not null) { timer.Stop(); timer.Tick -= Refresh; }
        client?.Stop();
    }
}
