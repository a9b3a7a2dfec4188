/*
 * Two modal dialogs show Z-OUT closeout synchronization data in pages of 10. One lists connection
 * events from the server inbox database. The other lists closeout queue records from either this
 * station's sale store or the server inbox. Each dialog starts a 5-second dispatcher timer when
 * opened and stops it on close, and the timer and the buttons all call one Refresh method. Refresh
 * reads through SyncProcessManager.Current on a background task, opens its database handle the
 * first time the file exists, keeps it for later refreshes, then rebuilds the rows; a busy flag
 * keeps refreshes from overlapping.
 */
using OblaRo.Core;
using OblaRo.Storage;
using OblaRo.Sync;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using System.Collections.Immutable;

namespace OblaRo.App;

/// <summary>
/// Read-only, auto-refreshing list of connection events stored in closeout-inbox.sqlite under the
/// sync working directory.
/// </summary>
internal sealed class SyncCloseoutEventsDialog : PosModalView
{
    private readonly Label status;
    private readonly VerticalStackLayout rows;
    private readonly PosButton previous;
    private readonly PosButton next;
    /// <summary>
    /// Opened on the first refresh that finds the inbox file and reused afterwards; it stays null
    /// while the file is absent.
    /// </summary>
    private SyncCloseoutInbox? inbox;
    private IDispatcherTimer? timer;
    /// <summary>
    /// One-based page set by the buttons; Previous can push it below 1, so Refresh clamps the
    /// request and then takes the page the reader returned.
    /// </summary>
    private int page;
    /// <summary>
    /// Set while a refresh runs so that timer ticks and clicks arriving meanwhile are dropped
    /// instead of starting a second, overlapping read.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set on close; Refresh checks it before starting and again after the background read so a
    /// closed dialog is not updated.
    /// </summary>
    private bool ended;
    public SyncCloseoutEventsDialog()
    {
        status = PosTheme.Text("", 16, "#C4D7E8");
        rows = new VerticalStackLayout { Spacing = 10 };
        page = 1;
        var shell = new Grid { Padding = 22, RowSpacing = 10 };
        shell.RowDefinitions.Add(new(GridLength.Auto));
        shell.RowDefinitions.Add(new(GridLength.Auto));
        shell.RowDefinitions.Add(new(GridLength.Star));
        shell.RowDefinitions.Add(new(GridLength.Auto));
        shell.Add(PosTheme.Text("SSocket · Connections and events", 25, "#FFFFFF", true));
        shell.Add(status, 0, 1);
        shell.Add(new ScrollView { Content = rows }, 0, 2);
        var controls = new Grid { ColumnSpacing = 8 };
        controls.ColumnDefinitions.Add(new(GridLength.Star));
        controls.ColumnDefinitions.Add(new(GridLength.Star));
        controls.ColumnDefinitions.Add(new(GridLength.Star));
        previous = new PosButton("Previous", "slate", clicked: () => { page--; _ = Refresh(); });
        next = new PosButton("Next", "slate", clicked: () => { page++; _ = Refresh(); });
        controls.Add(previous);
        controls.Add(next, 1, 0);
        controls.Add(new PosButton("Close", "red", clicked: () => DismissAsync()), 2, 0);
        shell.Add(controls, 0, 3);
        SetCard(shell, 980, 730);
    }
    /// <summary>
    /// Loads once immediately, then again every 5 seconds until OnClosed stops the timer.
    /// </summary>
    protected override void OnOpened()
    {
        _ = Refresh();
        timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(5);
        timer.Tick += Tick;
        timer.Start();
    }
    protected override void OnClosed()
    {
        ended = true;
        if (timer is not null)
        {
            timer.Stop();
            // Unhooking the handler keeps any later tick from reaching Refresh after the dialog is
            // gone.
            timer.Tick -= Tick;
        }
    }
    private void Tick(object? sender, EventArgs args) => _ = Refresh();
    private async Task Refresh()
    {
        if (busy || ended) return;
        busy = true;
        try
        {
            SyncBootstrap? current = SyncProcessManager.Current;
            // A page of 0 or below is requested as page 1.
            int requested = Math.Max(1, page);
            // Database work runs off the UI thread; the code after the await updates controls.
            SyncCloseoutEventPage readPage = await Task.Run(() =>
            {
                string? inboxPath = current is null ? "" : Path.Combine(current.WorkingDirectory, "closeout-inbox.sqlite");
                if (inbox is null && inboxPath is not null && File.Exists(inboxPath))
                    inbox = new SyncCloseoutInbox(inboxPath);
                // Without an inbox, an empty first page with a total of zero is shown.
                return inbox?.ReadEvents(requested, 10) ?? new SyncCloseoutEventPage([], 1, 10, 0);
            });
            if (ended) return;
            page = readPage.Page;
            rows.Clear();
            foreach (SyncCloseoutServerEvent item in readPage.Rows)
                rows.Add(PosTheme.Text($"{item.At.ToLocalTime():MM/dd/yyyy HH:mm:ss} · Station {item.Station:00} · {item.Address} · {item.State}{(item.OperationId is null ? "" : $"\nOperation {item.OperationId}")}", 17, item.State == "Committed" ? "#8BEEB0" : "#DBEEFF"));
            if (readPage.Total == 0)
                rows.Add(PosTheme.Text("No closeout connection events recorded yet.", 18, "#A8C6DB"));
            status.Text = $"Page {page} · {readPage.Total} recent events · 10 per page · Last 500 retained";
            previous.IsEnabled = page > 1;
            // Next stays enabled while rows remain past this page: on page 2 with 25 events, 20 <
            // 25 enables it, while on page 3, 30 < 25 disables it.
            next.IsEnabled = page * 10 < readPage.Total;
        }
        catch
        {
            // A failed read keeps the rows already shown and only replaces the status text; the
            // next tick tries again.
            status.Text = "Events are temporarily unavailable. Refreshing automatically.";
        }
        finally { busy = false; }
    }
}
/// <summary>
/// Z-OUT queue viewer that switches between this station's records and, for the ssocket role, the
/// records the server received.
/// </summary>
internal sealed class SyncCloseoutQueueDialog : PosModalView
{
    private readonly Label status;
    private readonly Label paging;
    private readonly VerticalStackLayout rows;
    private readonly PosButton previous;
    private readonly PosButton next;
    private SqliteSaleStore? store;
    private SyncCloseoutInbox? inbox;
    private IDispatcherTimer? timer;
    private int page;
    /// <summary>
    /// True when the server inbox is the selected source, false for this station's sale store.
    /// </summary>
    private bool server;
    private bool busy;
    private bool ended;
    /// <summary>
    /// When controls is true, the refresh button also calls SyncProcessManager.Retry before
    /// reloading.
    /// </summary>
    public SyncCloseoutQueueDialog(bool controls = false)
    {
        status = PosTheme.Text("", 16, "#C4D7E8");
        paging = PosTheme.Text("", 16, "#A8C6DB");
        rows = new VerticalStackLayout { Spacing = 7 };
        page = 1;
        var shell = new Grid { Padding = 22, RowSpacing = 10 };
        shell.RowDefinitions.Add(new(GridLength.Auto)); shell.RowDefinitions.Add(new(GridLength.Auto));
        shell.RowDefinitions.Add(new(GridLength.Auto)); shell.RowDefinitions.Add(new(GridLength.Star));
        shell.RowDefinitions.Add(new(GridLength.Auto)); shell.RowDefinitions.Add(new(GridLength.Auto));
        shell.Add(PosTheme.Text("Z-OUT queue", 26, "#FFFFFF", true));
        shell.Add(status, 0, 1);
        var switches = new HorizontalStackLayout { Spacing = 8 };
        // Switching source always returns to page 1.
        switches.Add(new PosButton("This station", "blue", null, 16, clicked: () => { server = false; page = 1; _ = Refresh(); }));
        // The server source and server events buttons are added only when the process role is
        // ssocket.
        if (SyncProcessManager.Role == "ssocket")
            switches.Add(new PosButton("Server received", "gold", null, 16, clicked: () => { server = true; page = 1; _ = Refresh(); }));
        if (SyncProcessManager.Role == "ssocket")
            switches.Add(new PosButton("Server events", "slate", null, 16, clicked: () => _ = ShowChildDialogAsync(new SyncCloseoutEventsDialog())));
        shell.Add(switches, 0, 2);
        shell.Add(new ScrollView { Content = rows }, 0, 3);
        var pager = new Grid { ColumnSpacing = 8 };
        pager.ColumnDefinitions.Add(new(GridLength.Star)); pager.ColumnDefinitions.Add(new(GridLength.Star)); pager.ColumnDefinitions.Add(new(GridLength.Star));
        previous = new PosButton("Previous", "slate", null, 16, clicked: () => { page--; _ = Refresh(); });
        next = new PosButton("Next", "slate", null, 16, clicked: () => { page++; _ = Refresh(); });
        paging.HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center;
        paging.VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center;
        pager.Add(previous); pager.Add(paging, 1, 0); pager.Add(next, 2, 0);
        shell.Add(pager, 0, 4);
        var buttons = new Grid { ColumnSpacing = 8 };
        buttons.ColumnDefinitions.Add(new(GridLength.Star)); buttons.ColumnDefinitions.Add(new(GridLength.Star));
        buttons.Add(new PosButton(controls ? "Refresh / retry connection" : "Refresh", "blue", "refresh", 16, clicked: () => { if (controls) SyncProcessManager.Retry(); _ = Refresh(); }));
        buttons.Add(new PosButton("Close", "red", clicked: () => DismissAsync()), 1, 0);
        shell.Add(buttons, 0, 5);
        SetCard(shell, 1020, 760);
    }
    protected override void OnOpened()
    {
        _ = Refresh();
        timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(5);
        timer.Tick += Tick;
        timer.Start();
    }
    protected override void OnClosed()
    {
        ended = true;
        if (timer is not null)
        {
            timer.Stop();
            timer.Tick -= Tick;
        }
    }
    private void Tick(object? sender, EventArgs args) => _ = Refresh();
    private async Task Refresh()
    {
        if (busy || ended) return;
        busy = true;
        // Source and page are captured before the await so a click during the read does not change
        // what this refresh loads.
        bool readServer = server;
        int requested = Math.Max(1, page);
        try
        {
            SyncBootstrap? current = SyncProcessManager.Current;
            (CloseoutQueuePage value, string caption) = await Task.Run(() =>
            {
                // Without a current connection, either source shows an empty page with an
                // explanatory caption.
                if (current is null) return (new CloseoutQueuePage([], 1, 10, 0), "No verified synchronization connection.");
                if (readServer)
                {
                    string? inboxPath = Path.Combine(current.WorkingDirectory, "closeout-inbox.sqlite");
                    if (inbox is null && File.Exists(inboxPath)) inbox = new SyncCloseoutInbox(inboxPath);
                    return (inbox?.ReadSummaries(requested, 10) ?? new CloseoutQueuePage([], 1, 10, 0), "SERVER RECEIVED · " + Counts(inbox?.ReadStateCounts()));
                }
                // The sale store is opened only once its file exists, then reused by later
                // refreshes.
                if (store is null && File.Exists(current.SaleStorePath)) store = new SqliteSaleStore(current.SaleStorePath);
                return (store?.ReadCloseoutSummaries(requested, 10) ?? new CloseoutQueuePage([], 1, 10, 0), "THIS STATION · " + Counts(store?.ReadCloseoutStateCounts()));
            });
            if (ended) return;
            page = value.Page;
            // Process status follows the source that was read: closeout status for server data,
            // uploader status for this station.
            SyncProcessStatus? status = readServer ? SyncProcessManager.ReadCloseoutStatus() : SyncProcessManager.ReadCloseoutUploaderStatus();
            this.status.Text = caption + (status is null ? "" : $"\n{status.State} · {status.Message}");
            rows.Clear();
            foreach (CloseoutQueueSummary item in value.Rows)
            {
                // Ignored and ProcessedWithOmissions are final outcomes, drawn grey with a
                // no-retry note; Acknowledged and Committed are green, and every other state is
                // amber.
                bool ignored = item.State is "Ignored" or "ProcessedWithOmissions";
                string color = ignored ? "#A8C6DB" : item.State is "Acknowledged" or "Committed" ? "#8BEEB0" : "#FFD28A";
                var outer = new VerticalStackLayout { Padding = 12, Spacing = 4, BackgroundColor = PosTheme.C("#163149") };
                outer.Add(PosTheme.Text($"{item.Number} · {StateCaption(item.State)} · Attempts {item.Attempts}", 18, color, true));
                if (ignored)
                    outer.Add(PosTheme.Text(item.State == "Ignored" ? "Not applied · Final result · No retry scheduled." :
                        "Applied with omissions · Final result · No retry scheduled.", 14, "#A8C6DB"));
                // Client ids longer than 12 characters are cut to their first 12; shorter ids are
                // shown whole.
                outer.Add(PosTheme.Text($"{item.UpdatedAt.ToLocalTime():MM/dd/yyyy HH:mm:ss} · Client {item.ClientId[..Math.Min(12, item.ClientId.Length)]}\nOperation {item.OperationId}", 14, "#A8C6DB"));
                // The error line appears only when an error code is set, and it adds the field
                // after the table only when a field is named.
                if (item.ErrorCode.Length > 0) outer.Add(PosTheme.Text($"{item.ErrorCode} · {item.Stage} · {item.Table}{(item.Field.Length == 0 ? "" : "." + item.Field)}", 15, ignored ? "#A8C6DB" : "#FFAA72"));
                rows.Add(outer);
            }
            if (value.Total == 0) rows.Add(PosTheme.Text("No Z-OUT records in this queue yet.", 18, "#A8C6DB"));
            // The range comes from the page: page 3 with 25 records gives (3-1)*10+1 = 21 to
            // min(30, 25) = 25, shown as 21–25 of 25.
            paging.Text = value.Total == 0 ? "0 records" : $"{(page - 1) * 10 + 1}–{Math.Min(page * 10, value.Total)} of {value.Total} · Page {page}";
            previous.IsEnabled = page > 1;
            next.IsEnabled = page * 10 < value.Total;
        }
        catch
        {
            // Rows already shown stay in place; only the caption changes.
            status.Text = "The queue is temporarily unavailable. Saved records are preserved; refresh to retry.";
        }
        finally
        {
            busy = false;
            // If the source was switched while this refresh ran, the refresh started by that click
            // was dropped by the busy check, so another run loads the newly selected source.
            if (!ended && readServer != server) _ = Refresh();
        }
    }
    /// <summary>
    /// Labels the two final states as history; other states show as stored.
    /// </summary>
    private static string StateCaption(string state) => state switch
    {
        "Ignored" => "Ignored (history)",
        "ProcessedWithOmissions" => "Processed with omissions (history)",
        _ => state
    };
    /// <summary>
    /// Joins per-state counts into the caption, for example Committed 4 · Ignored (history) 1; null
    /// or empty counts read as 0 records.
    /// </summary>
    private static string Counts(IReadOnlyDictionary<string, int>? counts) =>
        counts is null || counts.Count == 0 ? "0 records" : string.Join(" · ", counts.Select(x => $"{StateCaption(x.Key)} {x.Value}"));
}
