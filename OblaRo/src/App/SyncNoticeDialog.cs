/*
 * A modal panel reads the local sync worker's health and diagnostic channels off the UI thread,
 * turns the health text into recovery guidance through SyncNoticePresentation.From, and reads
 * again every five seconds while it is open. OnOpened runs the first read and starts the timer.
 * OnClosed sets closed and detaches the timer, and each async path checks closed after its await
 * so that late results leave the view alone. A shared reading flag keeps Refresh and StartWorker
 * from overlapping, and both worker actions end with a fresh read.
 */
using System;
using System.Threading.Tasks;

using OblaRo.Core;

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace OblaRo.App;

/// <summary>
/// Presentation for reported local background synchronization states.
/// </summary>
internal sealed record SyncNoticePresentation(bool Visible, string Automatic, string Manual)
{
    /// <summary>
    /// Visible is true for a Warning or Error tone or for the text "Unknown" or "Unavailable",
    /// except for "Active", which is always hidden. For example, "Stopped" with any other tone
    /// gives Visible false but still carries the stopped guidance.
    /// </summary>
    internal static SyncNoticePresentation From(StationHealth health)
    {
        var abnormal = health.Tone is StationHealthTone.Warning or StationHealthTone.Error
            || health.Text is "Unknown" or "Unavailable";
        // The match uses the exact health text, so any text not listed, including "Unknown" and
        // "Unavailable", falls to the default guidance.
        return health.Text switch
        {
            "Pending" => new(
                abnormal,
                "The worker reports waiting or retrying. Temporary connection failures are retried in the background; saved operations remain queued.",
                "Check the server and network connection. Open Tools / queues to see which channel is waiting. Invalid settings need correction before delivery can resume."),
            "Stopped" => new(
                abnormal,
                "The worker is not running; this notice does not restart it automatically.",
                "Use Start worker when available, then Check again. If it stops again, open Tools / queues and review the reported cause."),
            "Paused" => new(
                abnormal,
                "Delivery is paused. This notice does not remove a pause or release operations under review.",
                "Open Tools / queues, review the affected operation and use the existing recovery controls after its cause is corrected."),
            "Active" => new(
                false,
                "The worker reports active background synchronization. This does not certify that every queue is empty.",
                "Tools / queues shows the individual channels and saved operations."),
            "Checking" or "Working" => new(
                abnormal,
                "Status is still being checked. No recovery has been confirmed.",
                "Use Check again to read the latest local worker reports."),
            _ => new(
                abnormal,
                "Automatic recovery has not been confirmed for this condition. The notice keeps checking local status without changing your sale.",
                "Follow the reported cause below. Tools / queues is available when the station configuration is readable. For a protected-access problem, an administrator must restore this station\u0027s synchronization access; connection settings are available from login after saving the current sale."),
        };
    }
}

/// <summary>
/// The action buttons are fields because Refresh and StartWorker switch their IsEnabled state.
/// </summary>
internal sealed class SyncNoticeDialog : PosModalView
{
    readonly PosButton refresh;
    readonly PosButton start;
    readonly PosButton tools;
    /// <summary>
    /// The panel shows "Checking" until the first read replaces it.
    /// </summary>
    readonly Label state = PosTheme.Text("Checking", 23, "#F2F6FF", true);
    readonly Label cause = PosTheme.Text("Reading local synchronization status…", 17, "#F2F6FF", false);
    readonly Label automatic = PosTheme.Text("", 16, "#F2F6FF", false);
    readonly Label manual = PosTheme.Text("", 16, "#F2F6FF", false);
    readonly Label channels = PosTheme.Text("", 15, "#F2F6FF", false);
    readonly Label checkedAt = PosTheme.Text("", 13, "#F2F6FF", false);
    readonly Label feedback = PosTheme.Text("", 15, "#F2F6FF", false);
    /// <summary>
    /// The timer exists only between OnOpened and OnClosed.
    /// </summary>
    IDispatcherTimer? timer;
    /// <summary>
    /// Refresh and StartWorker share this flag, so a timer tick that arrives during a read or a
    /// start request returns without doing anything.
    /// </summary>
    bool reading;
    /// <summary>
    /// Once set, this flag is never cleared, so a closed dialog stays inert.
    /// </summary>
    bool closed;

    public SyncNoticeDialog()
    {
        var root = new Grid { Padding = 22, RowSpacing = 12 };
        root.RowDefinitions.Add(new(GridLength.Auto));
        root.RowDefinitions.Add(new(GridLength.Star));
        root.RowDefinitions.Add(new(GridLength.Auto));
        root.Add(PosTheme.Text("Synchronization details", 26, "#F2F6FF", true));
        var content = new VerticalStackLayout { Spacing = 12 };
        content.Add(state);
        content.Add(PosTheme.Text("CAUSE", 14, "#F2F6FF", true));
        content.Add(cause);
        content.Add(PosTheme.Text("AUTOMATIC RECOVERY", 14, "#F2F6FF", true));
        content.Add(automatic);
        content.Add(PosTheme.Text("WHAT YOU CAN DO", 14, "#F2F6FF", true));
        content.Add(manual);
        content.Add(PosTheme.Text("SERVER AND CLIENT CHANNELS", 14, "#F2F6FF", true));
        content.Add(channels);
        content.Add(checkedAt);
        content.Add(feedback);
        content.Add(PosTheme.Text(
            "Close this panel to return to your sale. Reading this status does not change items, payments or queued operations.",
            14, "#F2F6FF", false));
        root.Add(new ScrollView { Content = content }, 0, 1);
        var actions = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        actions.ColumnDefinitions.Add(new(GridLength.Star));
        actions.ColumnDefinitions.Add(new(GridLength.Star));
        actions.RowDefinitions.Add(new(GridLength.Auto));
        actions.RowDefinitions.Add(new(GridLength.Auto));
        refresh = new("Check again", "slate", "refresh", 16,
            () => Refresh()) { HeightRequest = 48 };
        // Start worker stays disabled until a read reports "Stopped" and a current process manager
        // exists.
        start = new("Start worker", "blue", "refresh", 16,
            () => StartWorker()) { HeightRequest = 48, IsEnabled = false };
        tools = new("Tools / queues", "slate", "search", 16,
            () => OpenTools()) { HeightRequest = 48, IsEnabled = false };
        actions.Add(refresh);
        actions.Add(start, 1, 0);
        actions.Add(tools, 0, 1);
        actions.Add(new PosButton("Close", "slate", "cancel", 16,
            () => DismissAsync()) { HeightRequest = 48 }, 1, 1);
        root.Add(actions, 0, 2);
        SetCard(root, 860, 720);
    }

    /// <summary>
    /// The panel reads once right away instead of waiting for the first five-second tick.
    /// </summary>
    protected override void OnOpened()
    {
        Refresh();
        timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(5);
        timer.Tick += Tick;
        timer.Start();
    }

    void Tick(object? sender, EventArgs e)
    {
        // The task is discarded. Refresh catches its own read failures, and a tick during a read
        // is skipped by the reading guard.
        _ = Refresh();
    }

    protected override void OnClosed()
    {
        // The flag is set first so that any read still awaiting drops its result instead of
        // writing to a closed view.
        closed = true;
        if (timer is not null)
        {
            timer.Stop();
            timer.Tick -= Tick;
            timer = null;
        }
    }

    private async Task Refresh()
    {
        // This guard drops overlapping calls instead of queuing them.
        if (reading || closed) return;
        reading = true;
        refresh.IsEnabled = false;
        try
        {
            // Both reports run together on the thread pool, so a failure in either one leads to
            // the catch block.
            var (health, diagnostics) = await Task.Run(() => (
                SyncProcessManager.ReadHealth(), SyncProcessManager.ReadDiagnosticChannels()));
            // The dialog may have closed while the reports were read.
            if (closed) return;
            var presentation = SyncNoticePresentation.From(health);
            state.Text = health.Text;
            cause.Text = UserFacingMessages.Text(health.Detail);
            automatic.Text = presentation.Automatic;
            manual.Text = presentation.Manual;
            channels.Text = diagnostics;
            checkedAt.Text = "Checked " + DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt");
            // Both reads use SyncProcessManager.Current, so each button reflects the state at the
            // time of this read.
            start.IsEnabled = health.Text == "Stopped"
                && SyncProcessManager.Current is not null;
            tools.IsEnabled = SyncProcessManager.Current is not null;
        }
        catch
        {
            // On failure only state, cause and the two buttons change, so guidance and channel
            // text from an earlier read stay visible.
            if (!closed)
            {
                state.Text = "Status unavailable";
                cause.Text = "The local status report could not be read. Use Check again. Your sale has not been changed.";
                start.IsEnabled = false;
                tools.IsEnabled = false;
            }
        }
        finally
        {
            reading = false;
            // The refresh button is re-enabled only while the dialog is open.
            if (!closed)
                refresh.IsEnabled = true;
        }
    }

    private async Task StartWorker()
    {
        // Health is read again on the calling thread because the enabled button can be up to five
        // seconds out of date.
        if (reading || closed || SyncProcessManager.Current is null
            || SyncProcessManager.ReadHealth().Text != "Stopped") return;
        // Setting this flag keeps timer reads from running alongside the start request.
        reading = true;
        start.IsEnabled = false;
        try
        {
            await Task.Run(() => SyncProcessManager.Start(false));
            if (!closed)
                feedback.Text = "Start requested. A new worker status report is required to confirm recovery.";
        }
        catch
        {
            if (!closed)
                feedback.Text = "The worker could not be started. Review Tools / queues; saved operations remain unchanged.";
        }
        finally
        {
            // The flag must be cleared before the closing Refresh, otherwise its guard would
            // return at once. The start button stays off until that read enables it again.
            reading = false;
        }
        await Refresh();
    }

    private async Task OpenTools()
    {
        // After the child dialog closes, the status is read again so that any changes made there
        // appear.
        if (closed || SyncProcessManager.Current is null) return;
        await ShowChildDialogAsync(new SyncAdminDialog(true));
        await Refresh();
    }
}
