/*
 * Runs a modal page where one cashier records instant-game tickets into a sales batch, voids them,
 * receives new books, views inventory reports and closes the batch. Every button press and barcode
 * submission goes through Act, which allows one action at a time and disables the controls while
 * it runs. Store calls run on a worker thread. The batch returned by each store call replaces the
 * `batch` field, and Refresh then redraws the list and the total. Once `closing` is set, no
 * further action runs.
 */
using OblaRo.Core;
using OblaRo.Storage;

namespace OblaRo.App;

internal sealed class LotteryPage : PosModalView {
    readonly SqliteLotteryStore stock;
    readonly int cashier;
    readonly Func<Task<LotteryBook?>> receive;
    readonly Func<string, Task> report;
    readonly Entry barcode;
    readonly CollectionView list;
    readonly Label amount;
    readonly Label feedback;
    readonly Grid actions;
    /// <summary>
    /// Replaced by the batch each store call returns. Act also checks that its Cashier still
    /// matches `cashier`.
    /// </summary>
    LotteryBatch batch;
    /// <summary>
    /// busy blocks a second action while one is awaiting. Nothing in this class clears closing once
    /// it is set.
    /// </summary>
    bool busy;
    bool closing;

    public LotteryPage(SqliteLotteryStore stock, LotteryBatch batch, int cashier, Func<Task<LotteryBook?>> receive, Func<string, Task> report) {
        this.stock = stock;
        this.batch = batch;
        this.cashier = cashier;
        this.receive = receive;
        this.report = report;
        Grid root = new() { Padding = 24, RowSpacing = 12, RowDefinitions = { new RowDefinition(Microsoft.Maui.GridLength.Auto), new RowDefinition(Microsoft.Maui.GridLength.Auto), new RowDefinition(Microsoft.Maui.GridLength.Auto), new RowDefinition(Microsoft.Maui.GridLength.Star), new RowDefinition(Microsoft.Maui.GridLength.Auto), new RowDefinition(Microsoft.Maui.GridLength.Auto), new RowDefinition(Microsoft.Maui.GridLength.Auto) } };
        root.Add(PosTheme.Text("Instant games", 28, "#FFFFFF", true));
        root.Add(PosTheme.Text("Track sold tickets here. Record the payment in your POS sale.", 17, "#A8C8DE", false), 0, 1);
        barcode = new Entry { Placeholder = "Scan ticket barcode", MaxLength = 17, Keyboard = Keyboard.Numeric, TextColor = Colors.White, BackgroundColor = PosTheme.C("#18374F"), FontSize = 26, MinimumHeightRequest = 58 };
        // Pressing Enter or a scanner's terminating key submits the scan through Act, just like
        // the Mark sold button.
        barcode.Completed += (_, _) => Act(Scan);
        root.Add(barcode, 0, 2);
        list = new CollectionView { SelectionMode = SelectionMode.Single, VerticalScrollBarVisibility = ScrollBarVisibility.Always };
        list.ItemTemplate = new DataTemplate(() => {
            Grid row = new() { Padding = new Thickness(12, 10), ColumnDefinitions = { new ColumnDefinition(Microsoft.Maui.GridLength.Star), new ColumnDefinition(Microsoft.Maui.GridLength.Auto) } };
            Label code = PosTheme.Text("", 20, "#FFFFFF", false);
            code.SetBinding(Label.TextProperty, nameof(LotteryTicket.Label));
            row.Add(code);
            Label value = PosTheme.Text("", 20, "#79D7FF", true);
            value.SetBinding(Label.TextProperty, nameof(LotteryTicket.Value), stringFormat: "{0:0.00}");
            row.Add(value, 1, 0);
            VisualStateManager.SetVisualStateGroups(row, new VisualStateGroupList { new VisualStateGroup { Name = "CommonStates", States = {
                new VisualState { Name = "Normal", Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = PosTheme.C("#0C2335") } } },
                new VisualState { Name = "Selected", Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = PosTheme.C("#1B527A") } } }
            } } });
            return row;
        });
        root.Add(list, 0, 3);
        amount = PosTheme.Text("", 25, "#FFFFFF", true);
        root.Add(amount, 0, 4);
        feedback = PosTheme.Text("Scan each ticket once. Void restores the selected ticket to inventory.", 16, "#A8C8DE", false);
        root.Add(feedback, 0, 5);
        actions = new Grid { RowSpacing = 8, ColumnSpacing = 8, RowDefinitions = { new RowDefinition(Microsoft.Maui.GridLength.Auto), new RowDefinition(Microsoft.Maui.GridLength.Auto), new RowDefinition(Microsoft.Maui.GridLength.Auto) }, ColumnDefinitions = { new ColumnDefinition(Microsoft.Maui.GridLength.Star), new ColumnDefinition(Microsoft.Maui.GridLength.Star) } };
        Button("Mark sold", "green", Scan, 0, 0);
        Button("Void ticket", "red", Void, 1, 0);
        Button("Receive book", "blue", ShowReceive, 0, 1);
        Button("Today / inventory", "slate", () => ShowReport(false), 1, 1);
        Button("Last 7 days", "slate", () => ShowReport(true), 0, 2);
        Button("Done", "gold", Done, 1, 2);
        root.Add(actions, 0, 6);
        SetCard(root, 760, 850, false);
        Refresh();
    }

    /// <summary>
    /// Every button routes its handler through Act, so each one gets the same locking and error
    /// handling.
    /// </summary>
    void Button(string title, string tone, Func<Task> action, int column, int row) => actions.Add(new PosButton(title, tone, null, 19, () => Act(action)) { HeightRequest = 58 }, column, row);

    async Task Scan() {
        string code = barcode.Text ?? "";
        // Each attempt gets a new Guid. If Scan throws, the lines below are skipped and the
        // scanned text stays in the entry for another try.
        batch = await Task.Run(() => stock.Scan(Guid.NewGuid(), batch.Id, cashier, code, DateTime.Today));
        barcode.Text = "";
        Refresh();
        feedback.Text = "Ticket marked sold · " + LotteryInventory.Barcode(code);
    }

    async Task Void() {
        // This exception is caught by Act and shown to the user as feedback, not treated as a
        // failure.
        if (list.SelectedItem is not LotteryTicket chosen) throw new InvalidOperationException("Select a ticket to void.");
        batch = await Task.Run(() => stock.Void(Guid.NewGuid(), batch.Id, cashier, chosen.Code));
        Refresh();
    }

    async Task ShowReceive() {
        LotteryBook? book = await receive();
        // A null result means the receive dialog was dismissed, so nothing is stored. Receiving a
        // book does not change the batch, so no Refresh follows.
        if (book is null) return;
        await Task.Run(() => stock.ReceiveBook(Guid.NewGuid(), book));
        feedback.Text = "Book received · " + book.Game + "-" + book.Book;
    }

    async Task ShowReport(bool weekly) {
        LotteryStock data = await Task.Run(stock.ReadStock);
        DateTime day = DateTime.Today;
        // The weekly range includes both ends. For example, if today is the 10th, the range runs
        // from the 4th to the 10th, seven days.
        await report(LotteryInventory.Report(data, weekly ? day.AddDays(-6) : day, day));
    }

    async Task Done() {
        // closing is set only after CloseBatch succeeds. If CloseBatch throws, Act reloads the
        // batch and the page stays open.
        await Task.Run(() => stock.CloseBatch(batch.Id, cashier));
        closing = true;
        await DismissAsync();
    }

    void Refresh() {
        list.ItemsSource = batch.Tickets;
        // Selecting the newest ticket highlights the latest scan and makes it the default target
        // for Void. On an empty batch the selection is null.
        list.SelectedItem = batch.Tickets.LastOrDefault();
        // The total uses the invariant culture, so 12.5 always shows as "$12.50" whatever the
        // device locale.
        amount.Text = $"{batch.Tickets.Count} tickets · ${batch.Total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}";
        if (list.SelectedItem is object selected) list.ScrollTo(selected, position: ScrollToPosition.End, animate: false);
    }

    async Task Act(Func<Task> action) {
        // Requests are dropped silently while another action runs, after closing, or when the
        // batch belongs to a different cashier.
        if (busy || closing || batch.Cashier != cashier) return;
        busy = true;
        actions.IsEnabled = barcode.IsEnabled = false;
        try { await action(); }
        catch (Exception error) {
            // Only these known exception types have their message passed to the user. Any other
            // error gets a generic warning instead.
            feedback.Text = error is IOException or InvalidOperationException or ArgumentException or SaleConflictException
                ? UserFacingMessages.Text(error.Message)
                : "The ticket action was not confirmed. Reopen Instant games to check the saved inventory.";
            // After any failure the batch is reloaded from the store so the screen matches what
            // was saved. If the reload also fails, closing is set and the controls stay disabled,
            // because the finally block re-enables them only when not closing.
            try { batch = await Task.Run(() => stock.OpenBatch(batch.Station, cashier)); Refresh(); }
            catch { closing = true; feedback.Text = "Inventory could not be read. Close and reopen OblaRo before changing tickets."; }
        }
        finally { busy = false; if (!closing) { actions.IsEnabled = barcode.IsEnabled = true; FocusCode(); } }
    }

    /// <summary>
    /// Focus is deferred through the dispatcher and the flags are checked again when it runs, so a
    /// page that closed in the meantime is not refocused.
    /// </summary>
    void FocusCode() => Dispatcher.Dispatch(() => { if (!closing && !busy) barcode.Focus(); });
    protected override void OnOpened() => FocusCode();
    /// <summary>
    /// Marks the page closed so queued focus calls and any later Act requests do nothing.
    /// </summary>
    protected override void OnClosed() => closing = true;
}
