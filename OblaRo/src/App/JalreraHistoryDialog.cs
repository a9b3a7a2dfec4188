using System.Globalization;
using Microsoft.Maui.Controls;
using OblaRo.Connection;

namespace OblaRo.App;

internal sealed class JalreraHistoryDialog : PosModalView
{
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Answer never runs inline inside Close or
    /// OnClosed while they are still changing state.
    /// </summary>
    private readonly TaskCompletionSource<bool> answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Func<IProgress<string>, CancellationToken, Task<IJalreraHistoryClient>> connect;
    private readonly Entry reference;
    private readonly Picker searchBy;
    private readonly Label? status;
    private readonly VerticalStackLayout details;
    private readonly Grid navigation;
    private readonly ProgressBar progress;
    /// <summary>
    /// Created lazily by EnsureConnected and shared by all reads until the dialog closes.
    /// ReleaseClient sets it back to null.
    /// </summary>
    private IJalreraHistoryClient? client;
    /// <summary>
    /// Null until a record has been shown, or when the terminal's record number is not an integer.
    /// Previous and Next do nothing while it is null.
    /// </summary>
    private int? currentRecord;
    /// <summary>
    /// Only one terminal read runs at a time. Clicks that arrive while a read is running are
    /// dropped, not queued.
    /// </summary>
    private bool busy;
    private bool closed;
    /// <summary>
    /// True while the details area shows a page list rather than a single record. Only then does
    /// nextPage continue what is on screen.
    /// </summary>
    private bool listing;
    /// <summary>
    /// Cursor for the next older page. Null means the terminal reported no further page.
    /// </summary>
    private JalreraHistoryCursor? nextPage;

    public Task Answer
    {
        get { return answer.Task; }
    }

    public JalreraHistoryDialog(Func<IProgress<string>, CancellationToken, Task<IJalreraHistoryClient>> connect)
    {
        this.connect = connect;
        var content = new VerticalStackLayout { Padding = 24, Spacing = 14 };
        content.Add(PosTheme.Text("PINPAD · Terminal history", 28, "#FFFFFF", true));
        status = PosTheme.Text("Transactions stored in this station's PINPAD terminal", 17, "#C4D7E8", false);
        content.Add(status);
        progress = new ProgressBar { IsVisible = false, ProgressColor = AppAppearance.Accent, HeightRequest = 8 };
        // The MAUI ProgressBar has no indeterminate mode. The WinUI control is switched to
        // indeterminate once its native handler exists.
        progress.HandlerChanged += (_, _) =>
        {
#if WINDOWS
            if (progress.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.ProgressBar platform)
            {
                platform.IsIndeterminate = true;
            }
#endif
        };
        content.Add(progress);

        var searchRow = new Grid { ColumnSpacing = 10 };
        searchRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        searchRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        searchRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        searchBy = new Picker
        {
            Title = "Find by",
            ItemsSource = new[] { "PINPAD reference", "POS reference", "Record number" },
            SelectedIndex = 0,
            WidthRequest = 170,
        };
        reference = new Entry { Placeholder = "Enter reference", FontSize = 21, MaxLength = 32 };
        searchRow.Add(searchBy);
        searchRow.Add(reference, 1, 0);
        searchRow.Add(new PosButton("Search", "blue", null, 18, () => { _ = Load(search: true); }) { WidthRequest = 100 }, 2, 0);
        content.Add(searchRow);
        details = new VerticalStackLayout { Spacing = 10, Padding = new Thickness(8, 8, 24, 8) };
        content.Add(new ScrollView { Content = details, HeightRequest = 330 });
        var loadRow = new Grid { ColumnSpacing = 10 };
        loadRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        loadRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        loadRow.Add(new PosButton("All transactions", "blue", null, 18, () => _ = LoadPage(true)) { HeightRequest = 55 });
        loadRow.Add(new PosButton("Older transactions", "slate", null, 18, () => _ = LoadPage(false)), 1, 0);
        content.Add(loadRow);

        navigation = new Grid { ColumnSpacing = 10 };
        navigation.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        navigation.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        navigation.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        navigation.Add(new PosButton("Previous", "slate", null, 18, () => _ = Load(step: -1)) { HeightRequest = 55 });
        navigation.Add(new PosButton("Latest", "blue", null, 18, () => _ = Load(last: true)), 1, 0);
        navigation.Add(new PosButton("Next", "slate", null, 18, () => _ = Load(step: 1)), 2, 0);
        content.Add(navigation);
        content.Add(new PosButton("Close", "red", null, 18, Close) { HeightRequest = 55 });
        SetCard(content, 810);
    }

    protected override void OnOpened()
    {
        _ = LoadPage(true);
    }

    /// <summary>
    /// Connects only once. A connection attempt is abandoned after 20 seconds or when the dialog
    /// closes, whichever comes first.
    /// </summary>
    private async Task EnsureConnected()
    {
        if (client is not null)
        {
            return;
        }

        // Progress<T> reports on the context it was created on, here the UI thread, so the label
        // can be set directly. Reports that arrive after closing are ignored.
        var updates = new Progress<string>(text =>
        {
            if (!closed && status is not null)
            {
                status.Text = text;
            }
        });
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        // The connect delegate runs on the thread pool, so a blocking terminal handshake cannot
        // freeze the UI.
        client = await Task.Run(() => connect(updates, timeout.Token));
    }

    /// <summary>
    /// Clears the field before disposing, so a later EnsureConnected opens a fresh client. Errors
    /// from Dispose are swallowed because the dialog is already going away.
    /// </summary>
    private async Task ReleaseClient()
    {
        var current = client;
        client = null;
        if (current is null)
        {
            return;
        }

        try
        {
            await Task.Run(current.Dispose);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// first = true restarts at the newest page. first = false continues from nextPage.
    /// </summary>
    private async Task LoadPage(bool first)
    {
        if (busy || closed)
        {
            return;
        }

        if (!first && !listing)
        {
            first = true; // A transaction detail is not part of the page cursor.
        }

        // Paging stopped because the terminal gave no further cursor. The list on screen is left
        // as it is.
        if (!first && nextPage is null)
        {
            if (status is not null)
            {
                status.Text = "End of the history retained by this terminal.";
            }
            return;
        }

        busy = true;
        navigation.IsEnabled = false;
        progress.IsVisible = true;
        try
        {
            await EnsureConnected();
            if (closed)
            {
                return;
            }

            if (status is not null)
            {
                status.Text = "Reading transactions · Newest first…";
            }
            var next = first ? null : nextPage;
            var page = await Task.Run(() => client!.ReadHistoryPageAsync(next, lifetime.Token));
            if (closed)
            {
                return;
            }

            // Clear only after a successful read; a timeout cannot erase shown records.
            details.Clear();
            listing = true;
            nextPage = page.Next;
            foreach (var item in page.Items)
            {
                var selected = item;
                var row = new PosButton("$" + selected.Payment.ApprovedAmount.ToString("0.00") + "  ·  " + selected.Transaction + "  ·  " + selected.Tender
                    + "\n" + FormatTime(selected.DateTime) + "  ·  Ref " + selected.Payment.Reference
                    + "\nAuth " + selected.Payment.Authorization + "  ·  **** " + selected.Payment.LastFour, "slate", null, 16, () => _ = ShowRecord(selected))
                { MinimumHeightRequest = 106 };
                row.AlignCaptionLeft();
                details.Add(row);
            }
            if (status is not null)
            {
                // For example, "25 shown · 140 retained in PINPAD · Newest first".
                status.Text = page.Items.Count + " shown · " + page.TotalRecords + " retained in PINPAD · Newest first";
            }
            // An empty page replaces the count message.
            if (page.Items.Count == 0 && status is not null)
            {
                status.Text = "No records are retained in the terminal.";
            }
        }
        catch (OperationCanceledException)
        {
            if (!closed && status is not null)
            {
                status.Text = "History lookup cancelled.";
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or ArgumentException)
        {
            if (!closed && status is not null)
            {
                status.Text = UserFacingMessages.Text(exception.Message);
            }
        }
        catch (Exception)
        {
            if (!closed && status is not null)
            {
                status.Text = "The terminal history could not be read.";
            }
        }
        finally
        {
            // Close and OnClosed skip releasing the client while busy is set, so a read that was
            // still running releases it here instead.
            busy = false;
            if (closed)
            {
                await ReleaseClient();
            }
            else
            {
                navigation.IsEnabled = true;
                progress.IsVisible = false;
            }
        }
    }

    private Task ShowRecord(JalreraHistoryItem item)
    {
        var response = item.Payment;
        var text = "Record: " + item.Record + "\nDate / time: " + FormatTime(item.DateTime) + "\nTransaction: " + item.Transaction + "\nTender: " + item.Tender
            + "\nStatus: " + item.Status + "\nAmount: $" + response.ApprovedAmount.ToString("0.00")
            + "\nPINPAD reference: " + response.Reference + "\nPOS reference: " + response.EcrReference + "\nAuthorization: " + response.Authorization
            + "\nCard: " + response.CardType + " **** " + response.LastFour + "\nEntry mode: " + response.EntryMode + "\nBatch: " + response.Batch
            + "\nCashback: $" + response.Cashback.ToString("0.00") + "\nTip: $" + response.Tip.ToString("0.00") + "\nTerminal serial: " + response.TerminalSerial;
        return ShowChildDialogAsync(new PosTextReportPage("PINPAD transaction", text, null, "Print receipt", false, null, null, "Close"));
    }

    /// <summary>
    /// Exactly one mode applies. step ±1 moves from currentRecord, last asks for the newest record,
    /// search uses the typed reference, and no flags at all sends three empty criteria.
    /// </summary>
    private async Task Load(bool last = false, bool search = false, int step = 0)
    {
        // Stepping needs a known current record to move from.
        if (busy || closed || (step != 0 && currentRecord is null))
        {
            return;
        }

        busy = true;
        navigation.IsEnabled = false;
        progress.IsVisible = true;
        try
        {
            await EnsureConnected();
            if (closed)
            {
                return;
            }
            if (status is not null)
            {
                status.Text = "Reading PINPAD history…";
            }

            // A step is clamped to the range 0 to 9999. For example, Previous from record 0 asks
            // for "0" again, and Next from 9999 asks for "9999". When not stepping, the record
            // criterion is empty unless searching by record number.
            var record = step == 0 ? (search && searchBy.SelectedIndex == 2 ? reference.Text?.Trim() ?? "" : "") : Math.Clamp(currentRecord!.Value + step, 0, 9999).ToString();
            // Only the criterion that matches the picker's choice is filled in. The other two are
            // sent empty.
            var ecr = search && searchBy.SelectedIndex == 1 ? reference.Text?.Trim() ?? "" : "";
            var terminalReference = search && searchBy.SelectedIndex == 0 ? reference.Text?.Trim() ?? "" : "";
            // This check comes after EnsureConnected, so an empty search still connects before it
            // returns.
            if (search && string.IsNullOrEmpty(reference.Text?.Trim()))
            {
                if (status is not null)
                {
                    status.Text = "Enter a reference to search.";
                }
                return;
            }

            var item = await Task.Run(() => client!.ReadHistoryAsync(record, ecr, terminalReference, last));
            if (closed)
            {
                return;
            }
            if (item is null)
            {
                // On a failed step, currentRecord becomes the number that was requested. Pressing
                // the same button again continues past it.
                if (step != 0 && int.TryParse(record, out var previousRecord))
                {
                    currentRecord = previousRecord;
                }
                if (status is not null)
                {
                    status.Text = "No matching transaction was found in the terminal.";
                }
                return;
            }

            currentRecord = int.TryParse(item.Record, out var foundRecord) ? foundRecord : null;
            // A single record is now shown, so Older transactions starts a fresh list instead of
            // using the old cursor.
            listing = false;
            details.Clear();
            var response = item.Payment;
            void Row(string title, string value)
            {
                var row = new Grid { ColumnSpacing = 20 };
                row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(180)));
                row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                row.Add(PosTheme.Text(title, 17, "#A8C8DE", false));
                // Blank terminal fields are shown as a dash, so that rows keep their height.
                row.Add(PosTheme.Text(string.IsNullOrWhiteSpace(value) ? "—" : value, 20, "#FFFFFF", true), 1, 0);
                details.Add(row);
            }
            Row("Amount", "$" + response.ApprovedAmount.ToString("0.00"));
            Row("Transaction", item.Transaction + " · " + item.Tender);
            Row("Status", item.Status);
            Row("Date / time", FormatTime(item.DateTime));
            Row("PINPAD reference", response.Reference);
            Row("POS reference", response.EcrReference);
            Row("Authorization", response.Authorization);
            Row("Card", response.CardType + (response.LastFour.Length > 0 ? " · **** " + response.LastFour : ""));
            Row("Entry mode", response.EntryMode);
            Row("Batch", response.Batch);
            Row("Cashback", "$" + response.Cashback.ToString("0.00"));
            Row("Tip", "$" + response.Tip.ToString("0.00"));
            Row("Terminal serial", response.TerminalSerial);
            // Applied after all rows are added, because the rows are created here rather than
            // through the themed builders.
            AppAppearance.Apply(details);
            if (status is not null)
            {
                status.Text = "Record " + item.Record + " · Matching records: " + item.Matches;
            }
        }
        catch (OperationCanceledException)
        {
            if (!closed && status is not null)
            {
                status.Text = "History lookup cancelled.";
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or ArgumentException)
        {
            if (!closed && status is not null)
            {
                status.Text = UserFacingMessages.Text(exception.Message);
            }
        }
        catch (Exception)
        {
            if (!closed && status is not null)
            {
                status.Text = "PINPAD history is unavailable. Check the connection and try again.";
            }
        }
        finally
        {
            busy = false;
            if (closed)
            {
                await ReleaseClient();
            }
            else
            {
                navigation.IsEnabled = true;
                progress.IsVisible = false;
            }
        }
    }

    /// <summary>
    /// Terminal times are formatted as yyyyMMddHHmmss, for example a 14-digit value such as
    /// 20000101143000, and are shown as MM/dd/yyyy hh:mm:ss tt. Any other text is returned
    /// unchanged.
    /// </summary>
    private static string FormatTime(string value)
    {
        if (!DateTime.TryParseExact(value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            return value;
        }
        return parsed.ToString("MM/dd/yyyy hh:mm:ss tt");
    }

    /// <summary>
    /// Safe to call more than once. Cancelling lifetime stops the connect and page reads that were
    /// given its token.
    /// </summary>
    private void Close()
    {
        if (closed)
        {
            return;
        }
        closed = true;
        lifetime.Cancel();
        _ = DismissAsync();
        answer.TrySetResult(true);
        // While a read is running, its finally block releases the client. Releasing it here too
        // would dispose it underneath that read.
        if (!busy)
        {
            _ = ReleaseClient();
        }
    }

    /// <summary>
    /// Covers dismissal by a route other than the Close button. It repeats the Close steps, except
    /// for dismissing the view again.
    /// </summary>
    protected override void OnClosed()
    {
        closed = true;
        lifetime.Cancel();
        answer.TrySetResult(true);
        if (!busy)
        {
            _ = ReleaseClient();
        }
    }
}
