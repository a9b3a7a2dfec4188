/*
 * Runs a modal point-of-sale dialog that looks up a past invoice from a typed or scanned
 * reference, lists its sale lines ten per page with checkboxes, and passes the chosen lines to a
 * caller-supplied accept callback before closing. Find reads the receipt from the catalog and the
 * local return usage from history, then wraps each line in a ReceiptChoice; lines already returned
 * here, with no positive quantity or with a negative total are shown but cannot be chosen. Each
 * checkbox change calls back into UpdateSelection, which recomputes the count, the subtotal and
 * the button states through Enable. The busy, accepting, selecting and closing flags keep a
 * search, a bulk selection, an accept and a close from overlapping, and Answer completes once,
 * with either the selection or null.
 */
using System.ComponentModel;
using System.Globalization;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace OblaRo.App;

internal sealed class ReceiptReturnPage : PosModalView, IPosBarcodeReceiver
{
    /// <summary>
    /// Bindable wrapper for one sale line; the returned flag and the changed callback are fixed at
    /// construction, and changed is invoked after every real change of Selected.
    /// </summary>
    private sealed class ReceiptChoice(OblaRo.Core.ReceiptSaleLine sold, bool returned, Action changed) : INotifyPropertyChanged
    {
        private bool selected;
        public OblaRo.Core.ReceiptSaleLine Sold { get; } = sold;
        /// <summary>
        /// A line is selectable only if it was not returned here, its quantity is above zero and
        /// its total is not negative; for example, a line with a total of -2.00 stays visible but
        /// stays unchecked.
        /// </summary>
        public bool Available => !returned && Sold.Quantity > 0m && Sold.Total >= 0m;
        /// <summary>
        /// When SoldDeli is positive, the shown value is InventoryQuantity (or Quantity if that is
        /// null) with " lb", so 1.25 shows "1.25 lb"; otherwise it is Quantity, so 2.0000 shows
        /// "2". The 0.#### format drops trailing zeros and keeps up to four decimals.
        /// </summary>
        public string Quantity => (Sold.SoldDeli is > 0 ? Sold.InventoryQuantity ?? Sold.Quantity : Sold.Quantity).ToString("0.####", CultureInfo.InvariantCulture) + (Sold.SoldDeli is > 0 ? " lb" : "");
        public string Price => Sold.Price.ToString("0.00", CultureInfo.InvariantCulture);
        public string Total => Sold.Total.ToString("0.00", CultureInfo.InvariantCulture);
        /// <summary>
        /// There are three cases: returned lines show "Already returned here", unavailable lines
        /// show "Not returnable", and available lines show the barcode, plus an inventory count
        /// when SoldDeli is zero and InventoryQuantity differs from Quantity. For example, quantity
        /// 1 with inventory 12 shows "· 12 inventory units".
        /// </summary>
        public string Detail => returned ? Sold.Barcode + " · Already returned here" : Available ? Sold.Barcode + (Sold.InventoryQuantity is { } inventory && Sold.SoldDeli == 0 && inventory != Sold.Quantity ? " · " + inventory.ToString("0.####", CultureInfo.InvariantCulture) + " inventory units" : "") : Sold.Barcode + " · Not returnable";
        public bool Selected
        {
            get => selected;
            set
            {
                // The value is forced to false for unavailable lines, so a checkbox cannot leave
                // them selected, and nothing is raised unless the stored value actually changes.
                var next = value && Available;
                if (selected == next) return;
                selected = next;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
                // During SelectAll this reaches UpdateSelection while selecting is set, so it
                // returns at once and the totals are computed only once at the end.
                changed();
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Rows shown per page; ShowPage, RenderPage and Enable all compute page bounds from this.
    /// </summary>
    private const int PageSize = 10;
    private readonly OblaRo.Core.IPosReturnCatalog catalog;
    private readonly OblaRo.Core.ILocalReceiptReturnStore history;
    private readonly int station;
    private readonly string? initialInvoice;
    /// <summary>
    /// Receives the selection and a token that cancels after 20 seconds or when the page closes;
    /// the page finishes with the selection only if this completes without throwing.
    /// </summary>
    private readonly Func<ReceiptReturnSelection, CancellationToken, Task> accept;
    private readonly Grid content, resultsStage;
    private readonly Entry receipt;
    private readonly Label message, invoiceLabel, pageLabel, selectedLabel, subtotalLabel;
    private readonly CollectionView list;
    private readonly ContentView keyboardFrame;
    private readonly PosButton find, choose, keyboardButton;
    private readonly Button previous, next, selectAll, clearSelection;
    /// <summary>
    /// Cancelled by Finish and OnClosed, which also cancels the linked timeout of any search or
    /// accept still running.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Answer does not run inline inside
    /// TrySetResult while Finish or OnClosed is still executing.
    /// </summary>
    private readonly TaskCompletionSource<ReceiptReturnSelection?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private PosTextKeyboard? keyboard;
    private ReceiptChoice[] choices = [];
    private OblaRo.Core.ReturnReceipt? sourceReceipt;
    /// <summary>
    /// Empty means no invoice is loaded; SelectAll, Enable and AcceptSelection use this as their
    /// "nothing loaded" test.
    /// </summary>
    private string loadedReference = "";
    /// <summary>
    /// busy covers a running search or accept, accepting marks the accept in progress so Cancel is
    /// refused, closing is set once and never cleared, and selecting batches SelectAll.
    /// </summary>
    private bool busy, accepting, closing, selecting;
    /// <summary>
    /// Zero-based index of the page being shown.
    /// </summary>
    private int page;

    public Task<ReceiptReturnSelection?> Answer => answer.Task;

    public ReceiptReturnPage(
        OblaRo.Core.IPosReturnCatalog catalog,
        OblaRo.Core.ILocalReceiptReturnStore history,
        int station,
        Func<ReceiptReturnSelection, CancellationToken, Task> accept,
        string? initialInvoice = null)
    {
        this.catalog = catalog;
        this.history = history;
        this.station = station;
        this.accept = accept;
        this.initialInvoice = initialInvoice;

        content = new Grid
        {
            Padding = 20,
            RowSpacing = 10,
            BackgroundColor = CatalogItemVisuals.Surface,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            }
        };
        var title = new Grid { ColumnSpacing = 12, ColumnDefinitions = { new ColumnDefinition(new GridLength(42)), new ColumnDefinition(GridLength.Star) } };
        title.Add(new Image { Source = AppAppearance.IsLight ? "pos_receipt_dark.png" : "pos_receipt.png", HeightRequest = 38, WidthRequest = 38 });
        title.Add(new VerticalStackLayout
        {
            Spacing = 2,
            Children = { CatalogItemVisuals.Label("Return by invoice", 28, true), CatalogItemVisuals.Label("Choose the items from the original invoice.", 16, false, true) }
        }, 1, 0);
        content.Add(title);
        // MaxLength 64 also bounds what ReceiveBarcode will accept.
        receipt = new Entry { Placeholder = "Invoice number or receipt barcode", FontSize = 22, MaxLength = 64, Keyboard = Keyboard.Numeric, ReturnType = ReturnType.Search };
        receipt.Completed += (_, _) => _ = Find();
        // Editing the text discards the loaded invoice, so the listed items always belong to a
        // completed search; this is skipped while busy.
        receipt.TextChanged += (_, _) => { if (!busy) ClearResults(); };
        var search = new Grid { ColumnSpacing = 10, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(150)) } };
        search.Add(CatalogItemVisuals.Input(receipt));
        find = new PosButton("Search", "blue", "search", 18, () => _ = Find(), true) { HeightRequest = 54 };
        search.Add(find, 1, 0);
        content.Add(search, 0, 1);

        var actionsHeader = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(118)), new ColumnDefinition(new GridLength(118)) } };
        invoiceLabel = CatalogItemVisuals.Label("No invoice selected", 17, true);
        actionsHeader.Add(invoiceLabel);
        selectAll = CatalogItemVisuals.Button("Select all", () => SelectAll(true), "neutral", 15);
        selectAll.HeightRequest = 40;
        clearSelection = CatalogItemVisuals.Button("Deselect all", () => SelectAll(false), "neutral", 15);
        clearSelection.HeightRequest = 40;
        actionsHeader.Add(selectAll, 1, 0);
        actionsHeader.Add(clearSelection, 2, 0);
        content.Add(actionsHeader, 0, 2);

        var stage = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        // header: true adds 24 units of right padding on top of the rows' 10, so the header
        // columns are set slightly narrower than the data rows.
        var itemHeader = Columns(header: true);
        itemHeader.HeightRequest = 38;
        itemHeader.BackgroundColor = CatalogItemVisuals.Header;
        // Pairs each caption with its grid column; columns 2 to 4 hold numbers and are
        // right-aligned to match the row labels.
        foreach (var (caption, index) in new[] { ("", 0), ("ITEM / UPC", 1), ("SOLD QTY", 2), ("PRICE", 3), ("AMOUNT", 4) })
        {
            var label = CatalogItemVisuals.Label(caption, 12, true);
            label.TextColor = CatalogItemVisuals.HeaderText;
            if (index >= 2) label.HorizontalTextAlignment = TextAlignment.End;
            itemHeader.Add(label, index, 0);
        }
        stage.Add(itemHeader);
        var empty = new VerticalStackLayout
        {
            Spacing = 12,
            Padding = 20,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Children =
            {
                new Image { Source = AppAppearance.IsLight ? "pos_receipt_dark.png" : "pos_receipt.png", WidthRequest = 64, HeightRequest = 64, Opacity = .6 },
                CatalogItemVisuals.Label("Search an invoice to see its items and prices.", 18, false, true)
            }
        };
        list = new CollectionView
        {
            SelectionMode = SelectionMode.None,
            VerticalScrollBarVisibility = ScrollBarVisibility.Default,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            EmptyView = empty,
            ItemTemplate = new DataTemplate(ItemRow)
        };
        stage.Add(list, 0, 1);
        keyboardFrame = new ContentView
        {
            IsVisible = false,
            HeightRequest = 280,
            WidthRequest = 560,
            MaximumWidthRequest = 560,
            HorizontalOptions = LayoutOptions.Center
        };
        // Refits the lazily created keyboard whenever the frame changes size; before the first
        // show, keyboard is null and nothing happens.
        keyboardFrame.SizeChanged += (_, _) => keyboard?.FitToHeight(keyboardFrame.Height);
        var document = new Grid { RowSpacing = 8, RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        document.Add(stage);
        document.Add(keyboardFrame, 0, 1);
        resultsStage = document;
        // Resizing the whole results area recomputes the keyboard frame so the list keeps room
        // beside it.
        resultsStage.SizeChanged += (_, _) => ResizeKeyboard();
        content.Add(document, 0, 3);

        var footer = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition(new GridLength(120)), new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(120)) } };
        previous = CatalogItemVisuals.Button("Previous", () => ShowPage(page - 1), "neutral", 16);
        previous.HeightRequest = 42;
        next = CatalogItemVisuals.Button("Next", () => ShowPage(page + 1), "neutral", 16);
        next.HeightRequest = 42;
        pageLabel = CatalogItemVisuals.Label("0 items", 16, false, true);
        pageLabel.HorizontalTextAlignment = TextAlignment.Center;
        footer.Add(previous);
        footer.Add(pageLabel, 1, 0);
        footer.Add(next, 2, 0);
        content.Add(footer, 0, 4);

        var summary = new Grid { ColumnSpacing = 14, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) } };
        selectedLabel = CatalogItemVisuals.Label("0 items selected", 19, true);
        summary.Add(selectedLabel);
        subtotalLabel = CatalogItemVisuals.Label("Subtotal $0.00", 23, true);
        subtotalLabel.HorizontalTextAlignment = TextAlignment.End;
        summary.Add(subtotalLabel, 1, 0);
        message = CatalogItemVisuals.Label("Enter an invoice number or scan its barcode.", 15, false, true);
        summary.Add(message, 0, 1);
        Grid.SetColumnSpan(message, 2);
        content.Add(CatalogItemVisuals.Card(summary, new Thickness(14, 10)), 0, 5);
        var actions = new Grid { ColumnSpacing = 10, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(180)), new ColumnDefinition(new GridLength(150)) } };
        choose = new PosButton("Return selected", "green", "sale_return", 19, () => _ = AcceptSelection(), true) { HeightRequest = 56 };
        keyboardButton = new PosButton("Keyboard", "slate", null, 18, () => ShowKeyboard(!keyboardFrame.IsVisible)) { HeightRequest = 56 };
        actions.Add(choose);
        actions.Add(keyboardButton, 1, 0);
        actions.Add(new PosButton("Cancel", "red", null, 18, () => _ = Finish(null)) { HeightRequest = 56 }, 2, 0);
        content.Add(actions, 0, 6);
        // Gives the initial "0 item(s) selected" and "Subtotal $0.00" text and disables the
        // actions that need a loaded invoice.
        UpdateSelection();
        AppAppearance.Preserve(content);
        SetCard(content, 1160, 840);
    }

    /// <summary>
    /// A shared five-column layout (checkbox, description, quantity, price and amount) keeps the
    /// header and every row aligned.
    /// </summary>
    private static Grid Columns(bool header = false) => new Grid
    {
        Padding = new Thickness(10, 0, 10 + (header ? 24 : 0), 0),
        ColumnSpacing = 10,
        ColumnDefinitions =
        {
            new ColumnDefinition(new GridLength(42)),
            new ColumnDefinition(GridLength.Star),
            new ColumnDefinition(new GridLength(90)),
            new ColumnDefinition(new GridLength(100)),
            new ColumnDefinition(new GridLength(110))
        }
    };

    /// <summary>
    /// Builds one list row bound to a ReceiptChoice; the CollectionView calls it for each item it
    /// creates.
    /// </summary>
    private View ItemRow()
    {
        var row = Columns();
        row.HeightRequest = 70;
        row.Margin = new Thickness(0, 0, 0, 3);
        row.BackgroundColor = CatalogItemVisuals.Panel;
        var selection = new CheckBox { Color = CatalogItemVisuals.Accent, VerticalOptions = LayoutOptions.Center };
        // The TwoWay binding lets the checkbox write Selected, and the setter can refuse the value
        // for unavailable lines.
        selection.SetBinding(CheckBox.IsCheckedProperty, nameof(ReceiptChoice.Selected), BindingMode.TwoWay);
        selection.SetBinding(VisualElement.IsEnabledProperty, nameof(ReceiptChoice.Available));
        row.Add(selection);
        var itemStack = new VerticalStackLayout { Spacing = 3, VerticalOptions = LayoutOptions.Center };
        var itemLabel = CatalogItemVisuals.Label("", 18, true);
        itemLabel.MaxLines = 1;
        itemLabel.LineBreakMode = LineBreakMode.TailTruncation;
        itemLabel.SetBinding(Label.TextProperty, $"{nameof(ReceiptChoice.Sold)}.{nameof(OblaRo.Core.ReceiptSaleLine.Description)}");
        itemLabel.SetBinding(SemanticProperties.DescriptionProperty, $"{nameof(ReceiptChoice.Sold)}.{nameof(OblaRo.Core.ReceiptSaleLine.Description)}");
        itemStack.Add(itemLabel);
        var detailLabel = CatalogItemVisuals.Label("", 14, false, true);
        detailLabel.MaxLines = 1;
        detailLabel.LineBreakMode = LineBreakMode.TailTruncation;
        detailLabel.SetBinding(Label.TextProperty, nameof(ReceiptChoice.Detail));
        detailLabel.SetBinding(SemanticProperties.DescriptionProperty, nameof(ReceiptChoice.Detail));
        itemStack.Add(detailLabel);
        row.Add(itemStack, 1, 0);
        var quantity = CatalogItemVisuals.Label("", 17);
        quantity.SetBinding(Label.TextProperty, nameof(ReceiptChoice.Quantity));
        var price = CatalogItemVisuals.Label("", 18);
        price.SetBinding(Label.TextProperty, nameof(ReceiptChoice.Price));
        var total = CatalogItemVisuals.Label("", 21, true);
        total.SetBinding(Label.TextProperty, nameof(ReceiptChoice.Total));
        foreach (var (label, index) in new[] { (quantity, 0), (price, 1), (total, 2) })
        {
            label.HorizontalTextAlignment = TextAlignment.End;
            row.Add(label, index + 2, 0);
        }
        // The triggers tint selected rows and fade unavailable rows to half opacity, both driven
        // by the bound properties.
        var selectedRow = new DataTrigger(typeof(Grid)) { Binding = new Binding(nameof(ReceiptChoice.Selected)), Value = true };
        AppAppearance.TrackSelection(row);
        selectedRow.Setters.Add(new Setter { Property = AppAppearance.SelectedRowProperty, Value = true });
        selectedRow.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = CatalogItemVisuals.AccentSoft });
        row.Triggers.Add(selectedRow);
        var unavailableRow = new DataTrigger(typeof(Grid)) { Binding = new Binding(nameof(ReceiptChoice.Available)), Value = false };
        unavailableRow.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = .5 });
        row.Triggers.Add(unavailableRow);
        // Tapping the description text also toggles the line, but not during a search or accept
        // and never for an unavailable line.
        var toggle = new TapGestureRecognizer { Command = new Command(() =>
        {
            if (!busy && row.BindingContext is ReceiptChoice choice && choice.Available) choice.Selected = !choice.Selected;
        }) };
        itemStack.GestureRecognizers.Add(toggle);
        AppAppearance.Preserve(row);
        return row;
    }

    /// <summary>
    /// Resets every piece of state tied to a loaded invoice; the empty ItemsSource makes the list
    /// show its EmptyView.
    /// </summary>
    private void ClearResults()
    {
        loadedReference = "";
        sourceReceipt = null;
        choices = [];
        page = 0;
        list.ItemsSource = choices;
        invoiceLabel.Text = "No invoice selected";
        pageLabel.Text = "0 items";
        message.Text = "Press Search to load this invoice.";
        UpdateSelection();
    }

    private async Task Find()
    {
        if (busy || closing) return;
        ShowKeyboard(false);
        // Clearing happens before busy is set, so the old invoice cannot be accepted while the new
        // lookup runs.
        ClearResults();
        busy = true;
        Enable();
        message.Text = "Finding invoice…";
        try
        {
            // The linked source cancels after 20 seconds or as soon as lifetime is cancelled by
            // closing.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            // The entered text (empty if null) and this station number are turned into the
            // reference the catalog reads.
            var reference = OblaRo.Core.ReceiptReturn.ReferenceAtStation(receipt.Text ?? "", station);
            var result = await catalog.ReadReceiptAsync(reference, timeout.Token);
            // The page may have closed during the await; stopping here avoids writing to a
            // dismissed view.
            if (closing) return;
            // Task.Run keeps the local history read off the UI thread; the token only stops it if
            // it is cancelled before the work starts.
            var usage = await Task.Run(() => history.ReadReceiptReturnUsage(result.Reference), timeout.Token);
            if (closing) return;
            // Gives the row identifiers already returned, and each line is matched against them by
            // its Row value.
            var returned = OblaRo.Core.ReceiptReturnTracking.ReturnedRows(result, usage);
            loadedReference = result.Reference;
            sourceReceipt = result;
            // Every choice gets UpdateSelection as its change callback, so checkbox edits refresh
            // the totals.
            choices = result.Lines.Select(line => new ReceiptChoice(line, returned.Contains(line.Row), UpdateSelection)).ToArray();
            invoiceLabel.Text = "Invoice " + result.Reference;
            RenderPage();
            // A receipt with no lines is reported as not found; otherwise the message depends on
            // how many lines are already returned.
            message.Text = choices.Length == 0 ? "Invoice not found. Check the number and try again."
                : returned.Count == 0 ? "Select the items to return. Their original prices and amounts are retained."
                : returned.Count + " line(s) already returned at this station. Select the remaining items.";
        }
        catch (OperationCanceledException) when (closing) { }
        catch (Exception exception)
        {
            // A cancellation while closing is swallowed by the clause above; lifetime is only
            // cancelled when closing, so any other cancellation is reported as the 20-second
            // timeout.
            if (!closing) message.Text = exception is OperationCanceledException ? "The invoice search timed out. Try again." : UserFacingMessages.Text(exception.Message);
        }
        finally
        {
            // busy is always cleared, even on failure, so the page does not stay locked; the UI is
            // refreshed only if the page is still open.
            busy = false;
            if (!closing)
            {
                UpdateSelection();
                receipt.Focus();
            }
        }
    }

    /// <summary>
    /// Rejects pages whose first row is past the end; with 23 lines, pages 0 to 2 are valid and
    /// ShowPage(3) fails because 30 &gt;= 23.
    /// </summary>
    private void ShowPage(int value)
    {
        if (busy || closing || value < 0 || (value * PageSize) >= choices.Length) return;
        page = value;
        RenderPage();
        Enable();
    }

    private void RenderPage()
    {
        // The page slice is copied to an array, so the list does not re-read choices lazily.
        list.ItemsSource = choices.Skip(page * PageSize).Take(PageSize).ToArray();
        // With 23 lines on page 2, this reads "21–23 of 23 · Page 3 of 3"; the page count is the
        // ceiling division (23 + 9) / 10 = 3.
        pageLabel.Text = choices.Length == 0 ? "0 items" : $"{page * PageSize + 1}–{Math.Min((page + 1) * PageSize, choices.Length)} of {choices.Length} · Page {page + 1} of {(choices.Length + PageSize - 1) / PageSize}";
        // Each new page starts scrolled to its first row.
        if (choices.Length > 0) list.ScrollTo(0, position: ScrollToPosition.Start, animate: false);
    }

    private void SelectAll(bool selected)
    {
        if (busy || closing || loadedReference.Length == 0) return;
        selecting = true;
        // selecting stops each choice from recomputing totals; the finally block clears it and
        // recomputes once, even if a setter throws.
        try { foreach (var choice in choices) choice.Selected = selected && choice.Available; }
        finally { selecting = false; UpdateSelection(); }
    }

    private void UpdateSelection()
    {
        if (selecting) return;
        // For example, two selected lines totalling 3.50 and 1.25 give "2 item(s) selected" and
        // "Subtotal $4.75".
        var selected = choices.Where(x => x.Selected && x.Available).ToArray();
        selectedLabel.Text = selected.Length + " item(s) selected";
        subtotalLabel.Text = "Subtotal $" + selected.Sum(x => x.Sold.Total).ToString("0.00", CultureInfo.InvariantCulture);
        Enable();
    }

    /// <summary>
    /// Derives every control's enabled state from the flags, the loaded reference, the current
    /// selection and the page position; it is called after each state change.
    /// </summary>
    private void Enable()
    {
        var idle = !busy && !closing;
        find.IsEnabled = keyboardButton.IsEnabled = list.IsEnabled = receipt.IsEnabled = idle;
        // Return needs a loaded invoice and at least one selected available line, and it is dimmed
        // to 0.45 opacity when disabled.
        choose.IsEnabled = idle && loadedReference.Length > 0 && choices.Any(x => x.Selected && x.Available);
        choose.Opacity = choose.IsEnabled ? 1 : .45;
        selectAll.IsEnabled = idle && choices.Any(x => x.Available && !x.Selected);
        clearSelection.IsEnabled = idle && choices.Any(x => x.Selected);
        previous.IsEnabled = idle && page > 0;
        next.IsEnabled = idle && (page + 1) * PageSize < choices.Length;
    }

    private void ShowKeyboard(bool visible)
    {
        // The keyboard can always be hidden, but it is not shown during a search or accept or
        // after closing has begun.
        if (closing || (visible && busy)) return;
        if (visible && keyboard is null)
        {
            // Created once on first show and then reused; it edits the receipt entry, checks the
            // idle predicate, and its search key runs Find.
            keyboardFrame.Content = keyboard = new PosTextKeyboard(receipt, PosKeyboardMode.Invoice, 52, () => !busy && !closing, () => _ = Find());
        }
        keyboardFrame.IsVisible = visible;
        keyboardButton.Caption = visible ? "Hide keyboard" : "Keyboard";
        ResizeKeyboard();
        if (visible) receipt.Focus();
    }

    private void ResizeKeyboard()
    {
        // Skipped while hidden or before the results area has been laid out.
        if (!keyboardFrame.IsVisible || resultsStage.Height <= 0) return;
        if (resultsStage.Width > 0) keyboardFrame.WidthRequest = Math.Min(560, resultsStage.Width);
        // For example, an area 300 high with 8 row spacing gives min(280, 300 - 8 - 38) = 254; a
        // small area is clamped to 0.
        var height = Math.Max(0, Math.Min(280, resultsStage.Height - resultsStage.RowSpacing - 38));
        keyboardFrame.HeightRequest = height;
        keyboard?.FitToHeight(height);
    }

    private async Task AcceptSelection()
    {
        // Requires a loaded receipt, and the selection is snapshotted before any await so later
        // checkbox changes cannot alter it.
        if (busy || closing || loadedReference.Length == 0 || sourceReceipt is null) return;
        var lines = choices.Where(x => x.Selected && x.Available).Select(x => x.Sold).ToArray();
        if (lines.Length == 0) return;
        var selection = new ReceiptReturnSelection(sourceReceipt, lines);
        // accepting makes Finish(null) ignore Cancel until the callback returns, and disabling
        // content blocks all input meanwhile.
        busy = accepting = true;
        content.IsEnabled = false;
        Enable();
        message.Text = "Loading selected return items…";
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            await accept(selection, timeout.Token);
            // The page finishes with the selection only after accept succeeds; if accept throws,
            // the page stays open with the selection intact.
            await Finish(selection);
        }
        catch (OperationCanceledException) when (closing) { }
        catch (Exception exception)
        {
            if (!closing) message.Text = exception is OperationCanceledException ? "The lookup timed out. Your selection is still here; try again." : UserFacingMessages.Text(exception.Message);
        }
        finally
        {
            // Flags are always reset, and input is re-enabled only if the page did not close
            // during the accept.
            busy = accepting = false;
            if (!closing)
            {
                content.IsEnabled = true;
                Enable();
            }
        }
    }

    /// <summary>
    /// Focuses the entry and, when an invoice was supplied, searches for it immediately.
    /// </summary>
    protected override void OnOpened()
    {
        receipt.Focus();
        if (initialInvoice is not null)
        {
            receipt.Text = initialInvoice;
            _ = Find();
        }
    }

    public bool ReceiveBarcode(string code)
    {
        // Returns false without changing anything while busy or closing, or for an empty code, a
        // code longer than 64 characters, or a code with control characters.
        if (busy || closing || code.Length == 0 || code.Length > receipt.MaxLength || code.Any(char.IsControl)) return false;
        // Setting the text triggers TextChanged, which clears old results because busy is false,
        // and then Find starts the lookup.
        receipt.Text = code;
        _ = Find();
        return true;
    }

    /// <summary>
    /// Runs only once; setting closing before any await makes pending searches and accepts stop,
    /// and Answer is completed before the dismissal is awaited.
    /// </summary>
    private async Task Finish(ReceiptReturnSelection? value)
    {
        if (closing || (accepting && value is null)) return;
        closing = true;
        lifetime.Cancel();
        answer.TrySetResult(value);
        await DismissAsync();
    }

    /// <summary>
    /// Covers dismissals that bypass Finish: the page is cancelled, and Answer gets null unless
    /// Finish already completed it.
    /// </summary>
    protected override void OnClosed()
    {
        lifetime.Cancel();
        if (!closing) answer.TrySetResult(null);
        closing = true;
    }
}
