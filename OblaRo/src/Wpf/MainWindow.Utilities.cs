/*
 * Holds dialogs the main window opens: a browser for the payment terminal's transaction history, a
 * customer account picker, an on-screen keyboard attached to a host grid, and small formatting and
 * parsing helpers. The history browser keeps all of its state in locals captured by local
 * functions and button handlers: a busy flag, a closed flag, a lazily opened client, a paging
 * cursor and the current record number. Terminal calls run through `Task.Run`, and each one checks
 * `closed` after awaiting because the dialog may have been closed meanwhile. The account picker
 * awaits a `TaskCompletionSource` that resolves on a choice, or to null on cancellation.
 */
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
using OblaRo.App;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow
{
    /// <summary>
    /// `review` is passed to the terminal connection; `returnToPayment` runs once the dialog has
    /// closed.
    /// </summary>
    private void ShowJalreraHistory(TerminalPaymentReview? review = null, Action? returnToPayment = null)
    {
        // `searchMode` indexes `searchLabels` and selects which argument a search fills: 0 the
        // terminal reference, 1 the POS reference, 2 the record number. Only the context menu
        // changes it.
        var searchMode = 0;
        var searchLabels = new[] { "Reference / RRN", "POS reference", "Terminal record" };
        var searchBy = Ui.Button($"{searchLabels[0]} ▾", () => { }, "secondary");
        var choices = new ContextMenu();
        for (var i = 0; i < searchLabels.Length; i++)
        {
            // The copy gives each handler its own index; capturing `i` directly would leave every
            // handler seeing 3, past the end of `searchLabels`.
            var index = i;
            var choice = new MenuItem { Header = searchLabels[i] };
            choice.Click += (_, _) =>
            {
                searchMode = index;
                searchBy.Content = searchLabels[index] + " ▾";
            };
            choices.Items.Add(choice);
        }
        // The button's own action is empty; clicking it opens the mode menu below the button.
        searchBy.Click += (_, _) => { choices.PlacementTarget = searchBy; choices.Placement = PlacementMode.Bottom; choices.IsOpen = true; };

        var reference = new TextBox();
        var status = Ui.Text("Ready · Show all or search.", 14, false, "Muted");
        var progress = new ProgressBar { IsIndeterminate = true, Height = 18, Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
        var details = new StackPanel();
        // `busy` blocks overlapping terminal calls; `closed` is set once and makes pending work
        // stop touching the UI; `listing` is true while the page list is shown and decides whether
        // "More" continues paging.
        var busy = false; var closed = false; var listing = false;
        IJalreraHistoryClient? client = null;
        JalreraHistoryCursor? nextPage = null;
        int? currentRecord = null;
        // Cancelled when the dialog closes, which stops an in-flight connect or read.
        var lifetime = new CancellationTokenSource();
        // Replaced with the action returned by `ShowUtility` further down; the Close button calls
        // whatever it holds.
        Action close = () => { };
        Button? searchButton = null, all = null, older = null, previous = null, latest = null, next = null, closeButton = null;

        void SetBusy(bool value)
        {
            busy = value; progress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            // Close stays enabled while busy, so the dialog can be left during a slow terminal
            // read.
            foreach (var button in new[] { searchButton, all, older, previous, latest, next, closeButton })
                if (button is not null) button.IsEnabled = !value || button == closeButton;
        }
        async Task OpenAsync()
        {
            // The connection is made on the first read and reused for every later one.
            if (client is not null) return;
            var updates = new Progress<string>(text => { if (!closed) status.Text = text; });
            // The 20-second limit covers only the connect, because the linked source is disposed
            // when `OpenAsync` returns; closing the dialog also cancels it.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            client = await Task.Run(() => _cart.ConnectJalreraHistoryAsync(updates, timeout.Token, review));
        }
        async Task CloseClientAsync()
        {
            // The field is cleared before disposal, so a later `OpenAsync` reconnects and a second
            // call finds nothing to dispose. Errors from disposal are ignored.
            var local = client; client = null;
            if (local is not null) { try { await Task.Run(local.Dispose); } catch (Exception) { } }
        }
        async Task Search(bool first)
        {
            if (busy || closed) return;
            // "More" pressed while a single record is shown starts over from the newest page.
            if (!first && !listing) first = true;
            // A null cursor after a listing means the terminal returned its last page.
            if (!first && nextPage is null) { status.Text = "End of the history retained by this terminal."; return; }
            // If the dialog closes during the read, the Close handler skips disposal because
            // `busy` is true, and the `finally` below disposes the client instead.
            SetBusy(true);
            try
            {
                await OpenAsync(); if (closed) return; status.Text = "Reading transactions · Newest first…";
                // A null cursor asks for the first, newest page; otherwise the stored cursor
                // continues from the last page read.
                var result = await Task.Run(() => client!.ReadHistoryPageAsync(first ? null : nextPage, lifetime.Token));
                if (closed) return;
                details.Children.Clear(); listing = true; nextPage = result.Next;
                foreach (var entry in result.Items) AddTransactionChoice(entry);
                status.Text = $"{result.Items.Count} shown · {result.TotalRecords} retained in PINPAD · Newest first";
                // An empty page replaces the count line with this message.
                if (result.Items.Count == 0) status.Text = "No records are retained in the terminal.";
            }
            catch (OperationCanceledException) { if (!closed) status.Text = "History lookup cancelled."; }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException) { if (!closed) status.Text = OblaRo.App.UserFacingMessages.Text(ex.Message); }
            catch (Exception) { if (!closed) status.Text = "The terminal history could not be read."; }
            finally { SetBusy(false); if (closed) await CloseClientAsync(); }
        }
        async Task Read(bool last = false, bool searchRequested = false, int step = 0)
        {
            // `&&` binds tighter than `||`, so Previous/Next need a current record while a search
            // or Last record does not.
            if (busy || closed || step != 0 && !currentRecord.HasValue) return;
            SetBusy(true);
            try
            {
                await OpenAsync(); if (closed) return; status.Text = "Reading PINPAD history…";
                var inputValue = reference.Text.Trim();
                // Returning here still runs the `finally`, which clears the busy state.
                if (searchRequested && inputValue.Length == 0) { status.Text = "Enter a reference to search."; return; }
                // Stepping sends the current record plus the step, clamped to 0..9999, e.g. record
                // 0 with Previous sends "0"; a record-number search sends the typed text;
                // otherwise the record is empty. At most one of record, POS reference and terminal
                // reference is filled for any call.
                var record = step == 0 ? searchRequested && searchMode == 2 ? inputValue : "" : Math.Clamp(currentRecord!.Value + step, 0, 9999).ToString();
                var ecr = searchRequested && searchMode == 1 ? inputValue : "";
                var terminal = searchRequested && searchMode == 0 ? inputValue : "";
                var entry = await Task.Run(() => client!.ReadHistoryAsync(record, ecr, terminal, last));
                if (closed) return; details.Children.Clear(); listing = false;
                // When a step lands on nothing, the current record still moves to the requested
                // number so further steps continue from there.
                if (entry is null) { if (step != 0 && int.TryParse(record, out var requested)) currentRecord = requested; status.Text = "No matching transaction was found in the terminal."; return; }
                // A non-numeric record number leaves `currentRecord` null, which blocks
                // Previous/Next until another record is read.
                currentRecord = int.TryParse(entry.Record, out var current) ? current : null;
                var data = entry.Payment;
                Detail("Amount", $"${data.ApprovedAmount:0.00}");
                Detail("Transaction", $"{entry.Transaction} · {entry.Tender}");
                Detail("Status", entry.Status);
                Detail("Date / time", FormatDateTime(entry.DateTime));
                Detail("PINPAD reference", data.Reference);
                Detail("POS reference", data.EcrReference);
                Detail("Authorization", data.Authorization);
                // The masked last four digits are appended only when the terminal sent some.
                Detail("Card", $"{data.CardType}{(data.LastFour.Length > 0 ? " · **** " + data.LastFour : "")}");
                Detail("Entry mode", data.EntryMode);
                Detail("Batch", data.Batch);
                Detail("Cashback", $"${data.Cashback:0.00}");
                Detail("Tip", $"${data.Tip:0.00}");
                Detail("Terminal serial", data.TerminalSerial);
                status.Text = $"Record {entry.Record} · Matching records: {entry.Matches}";
            }
            catch (OperationCanceledException) { if (!closed) status.Text = "History lookup cancelled."; }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException) { if (!closed) status.Text = OblaRo.App.UserFacingMessages.Text(ex.Message); }
            catch (Exception) { if (!closed) status.Text = "PINPAD history is unavailable. Check the connection and try again."; }
            finally { SetBusy(false); if (closed) await CloseClientAsync(); }
        }
        void Detail(string title, string value)
        {
            // Blank values are shown as a dash so every row keeps its place.
            var row = Ui.Grid("Auto", "180,*", 20); Ui.Put(row, Ui.Text(title, 17, false, "Muted"), 0, 0); Ui.Put(row, Ui.Text(string.IsNullOrWhiteSpace(value) ? "—" : value, 20, true, "Ink"), 0, 1); row.Margin = new Thickness(0, 0, 0, 10); details.Children.Add(row);
        }
        void AddTransactionChoice(JalreraHistoryItem entry)
        {
            var data = entry.Payment;
            // The text label is superseded when `Content` is replaced by the grid below; the click
            // action still opens the detail view.
            var button = Ui.Button($"${data.ApprovedAmount.ToString("0.00", CultureInfo.InvariantCulture)}  ·  {entry.Transaction}  ·  {entry.Tender}\n{FormatDateTime(entry.DateTime)}  ·  Ref {data.Reference}\nAuth {data.Authorization}  ·  **** {data.LastFour}", () => ShowTransactionDetail(entry), "slate", null, 16);
            button.MinHeight = 84; button.Padding = new Thickness(12, 9, 12, 9); button.Margin = new Thickness(0, 0, 0, 8); button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // Three rows by two columns: type and amount, date and reference, then authorization
            // and card with a chevron.
            var grid = Ui.Grid("Auto,Auto,Auto", "*,Auto", 12, 3);
            Ui.Put(grid, Ui.Text($"{entry.Transaction} · {entry.Tender}", 17, true, "Ink"), 0, 0); Ui.Put(grid, Ui.Text($"${data.ApprovedAmount.ToString("0.00", CultureInfo.InvariantCulture)}", 22, true, "Ink"), 0, 1); Ui.Put(grid, Ui.Text(FormatDateTime(entry.DateTime), 14, false, "Muted"), 1, 0); Ui.Put(grid, Ui.Text($"Ref {data.Reference}", 14, false, "Muted"), 1, 1); Ui.Put(grid, Ui.Text($"Auth {data.Authorization}  ·  **** {data.LastFour}", 13, false, "Muted"), 2, 0); Ui.Put(grid, Ui.Text("›", 19, false, "Muted"), 2, 1);
            button.Content = grid; details.Children.Add(button);
        }
        void ShowTransactionDetail(JalreraHistoryItem entry)
        {
            var data = entry.Payment;
            var text = $"Record: {entry.Record}\nDate / time: {FormatDateTime(entry.DateTime)}\nTransaction: {entry.Transaction}\nTender: {entry.Tender}\nStatus: {entry.Status}\nAmount: ${data.ApprovedAmount:0.00}\nPINPAD reference: {data.Reference}\nPOS reference: {data.EcrReference}\nAuthorization: {data.Authorization}\nCard: {data.CardType} **** {data.LastFour}\nEntry mode: {data.EntryMode}\nBatch: {data.Batch}\nCashback: ${data.Cashback:0.00}\nTip: ${data.Tip:0.00}\nTerminal serial: {data.TerminalSerial}";
            var panel = Ui.Grid("*,52", "*", 0, 10);
            var box = new TextBox { Text = text, IsReadOnly = true, FontSize = 18, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Ui.Put(panel, box, 0, 0);
            // `done` starts empty and is set to the close action returned by `ShowUtility` before
            // the button can be pressed.
            Action done = () => { };
            var close = Ui.Button("Close", () => done(), "red", null, 18);
            Ui.Put(panel, close, 1, 0);
            done = ShowUtility("PINPAD transaction", panel, null);
            close.Focus();
        }

        // The returned tasks are discarded; `Read` and `Search` catch their own exceptions and
        // report them in the status line.
        searchButton = Ui.Button("Search", () => { _ = Read(searchRequested: true); }, "red");
        all = Ui.Button("Show all", () => { _ = Search(true); }, "secondary", ActionIcons.List);
        older = Ui.Button("More", () => { _ = Search(false); }, "secondary", ActionIcons.ChevronLeft);
        previous = Ui.Button("Previous record", () => { _ = Read(step: -1); }, "secondary", ActionIcons.ChevronLeft);
        latest = Ui.Button("Last record", () => { _ = Read(true); }, "secondary", ActionIcons.Last);
        next = Ui.Button("Next record", () => { _ = Read(step: 1); }, "secondary", ActionIcons.ChevronRight);
        // While a read is running, disposing the client is left to that read's `finally`.
        closeButton = Ui.Button("Close", () => { if (closed) return; closed = true; lifetime.Cancel(); close(); if (!busy) _ = CloseClientAsync(); }, "red");

        var searchRow = Ui.Grid("Auto", "Auto,*,Auto", 10);
        Ui.Put(searchRow, searchBy, 0, 0); Ui.Put(searchRow, reference, 0, 1); Ui.Put(searchRow, searchButton, 0, 2);
        var navigation = Ui.Grid("Auto", "*,*,*,*,*,*", 10);
        Ui.Put(navigation, all, 0, 0); Ui.Put(navigation, older, 0, 1); Ui.Put(navigation, previous, 0, 2); Ui.Put(navigation, latest, 0, 3); Ui.Put(navigation, next, 0, 4); Ui.Put(navigation, closeButton, 0, 5);
        var layout = Ui.Grid("Auto,Auto,Auto,*,Auto", "*", 0, 10);
        Ui.Put(layout, searchRow, 0, 0); Ui.Put(layout, status, 1, 0); Ui.Put(layout, progress, 2, 0);
        Ui.Put(layout, new ScrollViewer { Content = details, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 3, 0);
        Ui.Put(layout, navigation, 4, 0);
        // The callback runs however the dialog closes; the `closed` guard skips repeating what the
        // Close button already did, and `lifetime` is disposed only here.
        close = ShowUtility("Transaction history", layout, () =>
        {
            if (!closed)
            {
                closed = true;
                lifetime.Cancel();
                if (!busy) _ = CloseClientAsync();
            }
            lifetime.Dispose();
            returnToPayment?.Invoke();
        });
    }

    /// <summary>
    /// Resolves to the chosen account, or to null if `cancel` fires while the dialog is open;
    /// throws before showing anything when the first lookup finds no account.
    /// </summary>
    private async Task<CustomerAccount?> ChooseCustomerAccountAsync(CancellationToken cancel)
    {
        _receiptNeeded = false;
        // An empty search text loads the first 50 accounts.
        var customers = (await _cart.FindAccountCustomersAsync("", cancel)).Take(50).ToList();
        cancel.ThrowIfCancellationRequested();
        if (customers.Count == 0) throw new InvalidOperationException("No customer account is available.");
        // Continuations run asynchronously so the awaiting caller does not resume inside the click
        // or cancellation handler that sets the result.
        var answer = new TaskCompletionSource<CustomerAccount?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var list = new ListBox { FontSize = 18, MaxWidth = 560, MinWidth = 500, MinHeight = 220, BorderBrush = FindResource("Line") as System.Windows.Media.Brush, Background = FindResource("Surface") as System.Windows.Media.Brush };
        foreach (var customer in customers)
        {
            var item = new ListBoxItem { Tag = customer };
            item.Content = new StackPanel { Children = { Ui.Text(customer.CustomerId.ToString(CultureInfo.InvariantCulture), 19, true), Ui.Text(customer.Name, 15, false, "Muted") } };
            list.Items.Add(item);
        }
        // The first account is preselected so Choose is enabled at once.
        list.SelectedIndex = 0;
        var query = new TextBox();
        query.MinHeight = 64;
        // 50 matches the fetch limit; a full first page suggests there are more accounts, so a
        // search hint is shown over the empty box. It is not the box's text, so it is never searched.
        var hint = Ui.Text(customers.Count >= 50 ? "Search by matricule or name" : "", query.FontSize, false, "Muted");
        // The hint sits over the text box; not being hit-testable lets taps reach the box
        // underneath.
        hint.Margin = new Thickness(12, 0, 0, 0); hint.VerticalAlignment = VerticalAlignment.Center; hint.IsHitTestVisible = false;
        query.TextChanged += (_, _) => UpdateHint(query, hint);
        // Both actions are empty here; their `Click` handlers are attached below.
        var search = Ui.Button("Search", () => { }, "red");
        var choose = Ui.Button("Choose", () => { }, "red");
        var message = Ui.Text("Select one active customer.", 14, false, "Muted");
        // The hint shares the query's cell so it overlays the box; the keyboard is later added as
        // a further row.
        var grid = Ui.Grid("64,*,Auto,Auto,Auto", "*", 0, 10); Ui.Put(grid, query, 0, 0); Ui.Put(grid, hint, 0, 0); Ui.Put(grid, list, 1, 0); Ui.Put(grid, message, 2, 0); Ui.Put(grid, search, 3, 0); Ui.Put(grid, choose, 4, 0);
        var closed = false;
        var busy = false;
        Action close = () => { };
        close = ShowUtility("Customer account required", grid, null, mobile: true, keyboardOverlay: true, persistent: false);
        void UpdateChoose()
        {
            // Everything is disabled while busy or closed, and Choose also needs a selected item
            // tagged with an account.
            search.IsEnabled = list.IsEnabled = query.IsEnabled = !busy && !closed;
            choose.IsEnabled = !busy && !closed && list.SelectedItem is ListBoxItem { Tag: CustomerAccount };
        }
        async Task SearchAsync()
        {
            if (busy || closed) return;
            busy = true;
            search.IsEnabled = query.IsEnabled = list.IsEnabled = false;
            UpdateChoose();
            message.Text = "Searching customers…";
            try
            {
                var text = query.Text.Trim();
                // The search is capped at 50 results like the first load, and its results replace
                // the whole list.
                var found = (await _cart.FindAccountCustomersAsync(text, cancel)).Take(50).ToList();
                cancel.ThrowIfCancellationRequested();
                // Results arriving after the dialog closed are dropped.
                if (closed) return;
                list.Items.Clear();
                foreach (var customer in found)
                {
                    var item = new ListBoxItem { Tag = customer };
                    item.Content = new StackPanel { Children = { Ui.Text(customer.CustomerId.ToString(CultureInfo.InvariantCulture), 19, true), Ui.Text(customer.Name, 15, false, "Muted") } };
                    list.Items.Add(item);
                }
                if (list.Items.Count > 0) list.SelectedIndex = 0;
                message.Text = list.Items.Count == 0 ? "No active customer matches this search." : "Select one active customer.";
            }
            catch (OperationCanceledException) { if (!closed) message.Text = "Search cancelled."; }
            catch (Exception ex) when (ex is IOException or DataException or InvalidOperationException or ArgumentException or UnauthorizedAccessException) { if (!closed) message.Text = UserFacingMessages.Text(ex.Message); }
            catch (Exception) { if (!closed) message.Text = "Customer search is unavailable."; }
            finally { busy = false; if (!closed) { search.IsEnabled = query.IsEnabled = list.IsEnabled = true; UpdateChoose(); query.Focus(); } }
        }
        list.SelectionChanged += (_, _) => UpdateChoose();
        list.MouseDoubleClick += (_, _) => ChooseListed();
        search.Click += (_, _) => { _ = SearchAsync(); };
        choose.Click += (_, _) => ChooseListed();
        void ChooseListed()
        {
            // Double-clicks or Choose with no account selected, or during a search, are ignored.
            if (busy || !(list.SelectedItem is ListBoxItem { Tag: CustomerAccount customer })) return;
            // `closed` is set before closing so a running search no longer updates the list or
            // message.
            closed = true;
            close();
            // `TrySetResult` keeps whichever result came first, so a late cancellation cannot
            // overwrite a choice.
            answer.TrySetResult(customer);
        }
        // The cancellation callback may run on another thread, so it is marshalled to the
        // dispatcher; the `using` unregisters it once a result has been awaited.
        using var registration = cancel.Register(() => Dispatcher.Invoke(() =>
        {
            closed = true;
            close();
            answer.TrySetResult(null);
        }));
        UpdateChoose();
        ActivateBillingKeyboard(grid, query);
        list.Focus();
        return await answer.Task;
    }

    /// <summary>
    /// Adds an on-screen keyboard as a new last row of the host grid; its keys type into the input
    /// (Clear empties it, Delete removes the character before the caret).
    /// </summary>
    private static void ActivateBillingKeyboard(Grid host, TextBox input)
    {
        // 40 keys laid out ten per row: row is index / 10 and column is index % 10, e.g. 'Q' at
        // index 10 goes to row 1, column 0, and the trailing space at index 39 to row 3, column 9,
        // labelled ␣.
        const string keys = "1234567890QWERTYUIOPASDFGHJKL-ZXCVBNM,. ";
        // Four rows for the character keys and a fifth for Clear, Space and Delete, which span 3 +
        // 4 + 3 = 10 columns.
        var keyboard = Ui.Grid("42,42,42,42,42", "*,*,*,*,*,*,*,*,*,*", 4, 4);
        void Type(string text)
        {
            // Typing replaces any selection and puts the caret after the inserted text, e.g. caret
            // at 2 in "AB" and "C" typed gives "ABC" with the caret at 3.
            var start = input.SelectionStart;
            input.Text = input.Text.Remove(start, input.SelectionLength).Insert(start, text);
            input.Focus();
            input.Select(start + text.Length, 0);
        }
        for (var index = 0; index < keys.Length; index++)
        {
            var key = keys[index].ToString();
            Ui.Put(keyboard, Ui.Button(key == " " ? "␣" : key, () => Type(key), "slate", null, 16), index / 10, index % 10, 1, 1);
        }
        Ui.Put(keyboard, Ui.Button("Clear", () => { input.Clear(); input.Focus(); }, "red", null, 14), 4, 0, 1, 3);
        Ui.Put(keyboard, Ui.Button("Space", () => Type(" "), "slate", null, 14), 4, 3, 1, 4);
        Ui.Put(keyboard, Ui.Button("Delete", () =>
        {
            var start = input.SelectionStart;
            // With a selection, Delete removes it; otherwise it removes one character before the
            // caret and does nothing at the start.
            if (input.SelectionLength > 0) Type("");
            else if (start > 0) { input.Text = input.Text.Remove(start - 1, 1); input.Focus(); input.Select(start - 1, 0); }
        }, "purple", null, 14), 4, 7, 1, 3);
        // A `PosGrid` host first gets a spacer row of its design gap, so the keyboard keeps the
        // host's spacing.
        if (host is PosGrid spaced) host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(spaced.DesignRowGap) });
        host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Taken after the rows are added, so the keyboard lands in the new last row.
        Grid.SetRow(keyboard, host.RowDefinitions.Count - 1);
        host.Children.Add(keyboard);
    }

    /// <summary>Names of the button icons (Assets/Icons/pos_*.svg) used by the history navigation.</summary>
    private static class ActionIcons
    {
        internal const string List = "list";
        internal const string ChevronLeft = "chevron_left";
        internal const string ChevronRight = "chevron_right";
        internal const string Last = "last";
    }

    /// <summary>
    /// The terminal history's time stamp (yyyyMMddHHmmss) as shown on the till; any other text is
    /// shown as the terminal sent it.
    /// </summary>
    private static string FormatDateTime(string value)
        => DateTime.TryParseExact(value?.Trim(), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            ? at.ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture) : value ?? "";

    // Relation editor fields (MainWindow.Chrome): a blank number is zero; other text must be an
    // invariant number, else the parse error is shown on the card.
    private static int ParseInt(string text)
        => string.IsNullOrWhiteSpace(text) ? 0 : int.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
    /// <summary>
    /// `NumberStyles.Number` accepts thousands separators and a decimal point, e.g. " 1,234.50 "
    /// gives 1234.50, while `ParseInt` accepts only an optional sign and digits.
    /// </summary>
    private static decimal ParseDecimal(string text)
        => string.IsNullOrWhiteSpace(text) ? 0m : decimal.Parse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture);
}
