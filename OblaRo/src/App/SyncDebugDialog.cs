/*
 * Lets an operator page through the synchronization attempt history and the station's pending
 * maintenance queue, and drill into a single attempt. SyncDebugDialog reads attempts from a SQLite
 * file in the current sync process's working directory, filtered by the search text, and each
 * attempt card opens SyncDebugDetailsDialog. Its maintenance button opens SyncMaintenanceDialog,
 * which reads queue rows from the current sale store file. Both list dialogs share one refresh
 * pattern: the inputs are captured, the file is read inside Task.Run, and after the await the row
 * cards are rebuilt. A busy flag and an ended flag govern when a refresh runs and whether its
 * result is applied.
 */
namespace OblaRo.App;

internal sealed class SyncDebugDialog : PosModalView
{
    readonly Microsoft.Maui.Controls.Entry find;
    readonly Microsoft.Maui.Controls.Label status;
    readonly Microsoft.Maui.Controls.VerticalStackLayout rows;
    readonly PosButton previous;
    readonly PosButton next;
    /// <summary>
    /// Opened lazily on the first refresh that finds the database file, then reused for later
    /// reads; while the file is absent it stays null, so every refresh checks for the file again.
    /// </summary>
    OblaRo.Sync.SyncDebugStore? store;
    /// <summary>
    /// One-based page requested from the store; after each read it is replaced by the page number
    /// the result reports.
    /// </summary>
    int page = 1;
    /// <summary>
    /// Set while a refresh is running, so a second click or Enter during a read is ignored rather
    /// than starting an overlapping read.
    /// </summary>
    bool busy;
    /// <summary>
    /// Set when the dialog closes, so a read still in flight does not touch controls of a dismissed
    /// dialog.
    /// </summary>
    bool ended;

    public SyncDebugDialog()
    {
        find = new Microsoft.Maui.Controls.Entry
        {
            Placeholder = "Transaction, invoice, table or field…", FontSize = 18
        };
        status = PosTheme.Text("", 16, "#A8C6DB", false);
        rows = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 10 };

        var content = new Microsoft.Maui.Controls.Grid
        {
            Padding = 22, RowSpacing = 10,
            RowDefinitions =
            {
                new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Auto),
                new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Auto),
                new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Auto),
                new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Star),
                new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Auto)
            }
        };
        content.Add(PosTheme.Text("Synchronization · Transaction history", 25, "#FFFFFF"));
        var search = new Microsoft.Maui.Controls.Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star),
                new Microsoft.Maui.Controls.ColumnDefinition(new Microsoft.Maui.GridLength(140))
            }
        };
        search.Add(find);
        // A new search text can change the total, so both Search and Enter restart from the first
        // page.
        search.Add(new PosButton("Search", "blue", "search", 17, () =>
        {
            page = 1;
            Refresh();
        }), 1, 0);
        find.Completed += (_, _) =>
        {
            page = 1;
            Refresh();
        };
        content.Add(search, 0, 1);
        content.Add(status, 0, 2);
        content.Add(new Microsoft.Maui.Controls.ScrollView { Content = rows }, 0, 3);
        var paging = new Microsoft.Maui.Controls.Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star),
                new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star),
                new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star),
                new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star)
            }
        };
        // Previous and Next change page first and then refresh; Refresh enables them only when a
        // neighbouring page exists.
        previous = new PosButton("Previous", "slate", null, 17, () =>
        {
            page--;
            Refresh();
        });
        next = new PosButton("Next", "slate", null, 17, () =>
        {
            page++;
            Refresh();
        });
        paging.Add(previous);
        paging.Add(next, 1, 0);
        paging.Add(new PosButton("Pending maintenance", "slate", null, 16,
            () => ShowChildDialogAsync(new SyncMaintenanceDialog())), 2, 0);
        paging.Add(new PosButton("Close", "red", null, 17, () => DismissAsync()), 3, 0);
        content.Add(paging, 0, 4);
        SetCard(content, 1060, 760, false);
    }

    protected override void OnOpened() => Refresh();
    protected override void OnClosed() => ended = true;

    async System.Threading.Tasks.Task Refresh()
    {
        if (busy || ended) return;
        busy = true;
        // Any failure in the read or the rendering shows a retry message, and finally clears busy
        // so the next search can run.
        try
        {
            // The process, filter and page are captured on the calling thread, so the background
            // read works from a fixed snapshot of them.
            var current = SyncProcessManager.Current;
            string filter = find.Text ?? "";
            int requested = page;
            var result = await System.Threading.Tasks.Task.Run(() =>
            {
                string? database = current is null ? null
                    : System.IO.Path.Combine(current.WorkingDirectory, "sync-debug.sqlite");
                // Opening happens inside the background task, so the first file open does not
                // block the dialog.
                if (store is null && database is not null && System.IO.File.Exists(database))
                    store = OblaRo.Sync.SyncDebugStore.OpenExisting(database);
                // With no process or no file yet, an empty page 1 with total 0 is produced, which
                // renders the no-match message.
                return store?.Read(requested, filter) ??
                    new OblaRo.Sync.SyncDebugPage(Array.Empty<OblaRo.Sync.SyncDebugAttempt>(), 1, 0);
            });
            // The dialog may have closed during the await, so the result is dropped without
            // touching the controls.
            if (ended) return;
            page = result.Page;
            rows.Clear();
            foreach (var item in result.Rows)
            {
                var card = new Microsoft.Maui.Controls.VerticalStackLayout
                {
                    Padding = 12, Spacing = 5,
                    BackgroundColor = PosTheme.C("#163149")
                };
                string headline = item.Started.ToLocalTime().ToString("MM/dd HH:mm:ss") +
                    " · " + item.Kind + " · " + item.State;
                // These three states are drawn in orange to stand out from the other attempts.
                bool attention = item.State is "Skipped" or "Review" or "Retry";
                card.Add(PosTheme.Text(headline, 18, attention ? "#FFAA72" : "#DBEEFF"));
                // An empty Field is left out, so table Sales with field Total shows "Sales.Total"
                // and with no field just "Sales"; station 3 is padded to "03".
                card.Add(PosTheme.Text(item.Operation + "\n" +
                    item.Role + " · Station " + item.Station.ToString("00") +
                    " · Attempt " + item.Attempt + " · " + item.Table +
                    (item.Field == "" ? "" : "." + item.Field) + " · " +
                    UserFacingMessages.Text(item.Code), 14, "#A8C6DB", false));
                // Each button captures its own attempt, so details open for the card that was
                // tapped.
                card.Add(new PosButton("Details / SQL", "slate", "search", 16,
                    () => ShowChildDialogAsync(new SyncDebugDetailsDialog(item))));
                rows.Add(card);
            }
            if (result.Total == 0)
                rows.Add(PosTheme.Text("No synchronization history matches this search.", 18, "#A8C6DB", false));
            status.Text = "Page " + page + " · " + result.Total +
                " attempts · 10 per page · Skipped does not mean applied";
            previous.IsEnabled = page > 1;
            // Assumes ten rows per page: with 25 attempts, page 2 gives 20 < 25 and Next stays
            // enabled, while page 3 gives 30 and disables it.
            next.IsEnabled = page * 10 < result.Total;
        }
        catch { status.Text = "The history is temporarily unavailable. Search again to refresh."; }
        finally { busy = false; }
    }
}

internal sealed class SyncDebugDetailsDialog : PosModalView
{
    /// <summary>
    /// Shows one attempt as a single scrollable block of text, with no paging or refresh.
    /// </summary>
    public SyncDebugDetailsDialog(OblaRo.Sync.SyncDebugAttempt item)
    {
        var content = new Microsoft.Maui.Controls.Grid
        {
            Padding = 22, RowSpacing = 12,
            RowDefinitions =
            {
                new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Auto),
                new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Star),
                new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Auto)
            }
        };
        content.Add(PosTheme.Text(item.Kind + " · " + item.State + " · Attempt " + item.Attempt,
            23, "#FFFFFF"));
        // The block holds the operation, code and field, then the diagnosis, then one paragraph
        // per detail stage separated by blank lines. Each stage line omits an empty field and adds
        // its statement only when one is present, and the whole text is passed through
        // UserFacingMessages.Text.
        var details = PosTheme.Text(UserFacingMessages.Text(item.Operation + "\n" + item.Code + " " + item.Field + "\n\n" +
            OblaRo.Sync.SyncTransactionDiagnosis.Explain(item) + "\n\n" +
            string.Join("\n\n", item.Details.Select(x => x.Stage + " · " + x.Table +
                (x.Field == "" ? "" : "." + x.Field) + "\n" + x.Message +
                (x.Statement == "" ? "" : "\n" + x.Statement)))), 16, "#DBEEFF", false);
        // A monospaced font keeps the SQL statements and stage lines aligned.
        details.FontFamily = "Consolas";
        content.Add(new Microsoft.Maui.Controls.ScrollView { Content = details }, 0, 1);
        content.Add(new PosButton("Close", "red", null, 18, () => DismissAsync()), 0, 2);
        SetCard(content, 1050, 730, false);
    }
}

/// <summary>
/// Follows the same busy/ended refresh pattern as SyncDebugDialog but has no search filter and
/// keeps no open store between refreshes.
/// </summary>
internal sealed class SyncMaintenanceDialog : PosModalView
{
    readonly Microsoft.Maui.Controls.VerticalStackLayout rows;
    readonly Microsoft.Maui.Controls.Label status;
    readonly PosButton previous;
    readonly PosButton next;
    int page = 1;
    bool busy;
    bool ended;

    public SyncMaintenanceDialog()
    {
        rows = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 8 };
        status = PosTheme.Text("", 16, "#A8C6DB", false);
        var content = new Microsoft.Maui.Controls.Grid
        {
            Padding = 22, RowSpacing = 12,
            RowDefinitions =
            {
                new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Auto),
                new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Auto),
                new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Star),
                new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Auto)
            }
        };
        content.Add(PosTheme.Text("Station · Pending maintenance", 25, "#FFFFFF"));
        content.Add(status, 0, 1);
        content.Add(new Microsoft.Maui.Controls.ScrollView { Content = rows }, 0, 2);
        var paging = new Microsoft.Maui.Controls.Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star),
                new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star),
                new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star),
                new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star)
            }
        };
        previous = new PosButton("Previous", "slate", null, 17, () => { page--; Refresh(); });
        next = new PosButton("Next", "slate", null, 17, () => { page++; Refresh(); });
        paging.Add(previous);
        paging.Add(next, 1, 0);
        // Reloads the current page, picking up queue changes made since the last read.
        paging.Add(new PosButton("Refresh", "blue", null, 17, () => Refresh()), 2, 0);
        paging.Add(new PosButton("Close", "red", null, 17, () => DismissAsync()), 3, 0);
        content.Add(paging, 0, 3);
        SetCard(content, 1000, 730, false);
    }

    /// <summary>
    /// The first read starts when the dialog opens, not in the constructor.
    /// </summary>
    protected override void OnOpened() => Refresh();
    protected override void OnClosed() => ended = true;

    async System.Threading.Tasks.Task Refresh()
    {
        if (busy || ended) return;
        busy = true;
        try
        {
            // The path is taken from the process current at each refresh, so a process that starts
            // later is found on the next Refresh.
            string? path = SyncProcessManager.Current?.SaleStorePath;
            int requested = page;
            // A missing or empty path, or a file not yet created, yields an empty page 1 with
            // total 0 instead of an error.
            var result = await System.Threading.Tasks.Task.Run(() =>
                !string.IsNullOrEmpty(path) && System.IO.File.Exists(path)
                    ? new OblaRo.Storage.SqliteSaleStore(path).ReadMaintenanceQueue(requested)
                    : new OblaRo.Storage.MaintenanceQueuePage(Array.Empty<OblaRo.Storage.MaintenanceQueueRow>(), 1, 0));
            if (ended) return;
            page = result.Page;
            rows.Clear();
            foreach (var item in result.Rows)
            {
                var row = new Microsoft.Maui.Controls.VerticalStackLayout
                {
                    Padding = 12, Spacing = 5,
                    BackgroundColor = PosTheme.C("#163149")
                };
                // Rows in the Review state are highlighted in orange.
                row.Add(PosTheme.Text($"#{item.Sequence} · {item.State} · Attempts {item.Attempts}", 18,
                    item.State == "Review" ? "#FFAA72" : "#DBEEFF"));
                // The item number is appended only when ItemId is positive, so a value of 0 leaves
                // the line with just the operation id.
                row.Add(PosTheme.Text(item.OperationId + (item.ItemId > 0 ? $" · Item {item.ItemId}" : "") +
                    "\n" + item.Code, 14, "#A8C6DB", false));
                rows.Add(row);
            }
            // The status line explains that Ready rows are saved locally and that Committed needs
            // server confirmation.
            status.Text = $"Page {page} · {result.Total} pending · Ready means saved locally; Committed requires server confirmation";
            if (result.Total == 0)
                rows.Add(PosTheme.Text("No station maintenance is pending.", 18, "#A8C6DB", false));
            previous.IsEnabled = page > 1;
            // Uses the same ten-per-page rule as the history dialog: page 1 with 10 pending
            // disables Next, and 11 pending enables it.
            next.IsEnabled = page * 10 < result.Total;
        }
        catch
        {
            // A failed read keeps the rows from the previous refresh and only changes the status
            // text.
            status.Text = "The local queue is temporarily unavailable. Refresh to try again.";
        }
        finally { busy = false; }
    }
}
