/*
 * A modal browser for the receipts saved at one station. Filter edits are only staged; Search,
 * Clear, Enter or opening the page runs Load, which queries the store off the UI thread and then
 * copies the applied filters into the loaded fields so the page buttons reuse them. A single busy
 * flag keeps async actions from overlapping, and Enable recomputes every control's state from
 * busy, closed, filtersDirty and the selection. Tapping a row selects it and marks it for return.
 * Print, Vouchers and Return act on that selection, and a successful return sets ReturnInvoice and
 * dismisses the page.
 */
using System.Globalization;
using OblaRo.Core;
using OblaRo.Storage;
using Microsoft.Maui.Controls.Shapes;

namespace OblaRo.App;

/// <summary>
/// Callers read ReturnInvoice after the page is dismissed. Everything else is driven by the page's
/// own buttons and its open and close hooks.
/// </summary>
internal sealed class PosTicketsPage : PosModalView
{
    private readonly SqliteSaleStore store;
    private readonly int station;
    private readonly string targetId;
    /// <summary>
    /// Prints a saved receipt document and returns the text shown in the status label. It is used
    /// for every kind except Sale.
    /// </summary>
    private readonly Func<ReceiptDocument, Task<string>> printDocument;
    /// <summary>
    /// Prints a sale by its sale id and returns the status text. Print and the vouchers dialog use
    /// it for Sale documents.
    /// </summary>
    private readonly Func<Guid, Task<string>> printSale;
    private readonly Entry invoice;
    private readonly Entry amount;
    private readonly DatePicker date;
    private readonly CheckBox allDates;
    private readonly Picker documentType;
    private readonly PosTextKeyboard keyboard;
    private readonly VerticalStackLayout rows = new() { Spacing = 4 };
    /// <summary>
    /// Pairs each row's document with its Border so that Select can restyle every row when the
    /// selection moves.
    /// </summary>
    private readonly List<(ReceiptDocument Document, Border Tile)> tiles = [];
    private readonly PosDocumentPreview preview;
    private readonly Label status;
    private readonly Label pageLabel;
    private readonly PosButton find;
    private readonly PosButton clear;
    private readonly PosButton previous;
    private readonly PosButton next;
    private readonly PosButton print;
    private readonly PosButton vouchers;
    private readonly PosButton keyboardButton;
    private readonly PosButton other;
    private readonly PosButton exit;
    private readonly PosButton returnSale;
    /// <summary>
    /// Holds the highlighted document. Load resets it to the first row of the page, or to null when
    /// the page is empty.
    /// </summary>
    private ReceiptDocument? selected;
    /// <summary>
    /// pageSize starts at 10 but is replaced by the store's page size after each successful load.
    /// Enable uses it with page and total to decide whether the next button is enabled.
    /// </summary>
    private int page, total, pageSize = 10;
    /// <summary>
    /// filtersDirty means the controls differ from the filters that produced the visible rows.
    /// selectedForReturn is true only after a row tap.
    /// </summary>
    private bool busy, closed, filtersDirty, selectedForReturn;
    /// <summary>
    /// These fields hold the filters applied by the last successful load, so paging with search
    /// false repeats that query and ignores unapplied edits.
    /// </summary>
    private string? loadedInvoice = "";
    private DateOnly? loadedDate;
    private decimal? loadedAmount;
    private ReceiptDocumentKind? loadedKind;
    /// <summary>
    /// Remembers the last focused entry so the Keyboard button can refocus it.
    /// </summary>
    private Entry? keyboardInput;

    /// <summary>
    /// Set only in ReturnSelected, after every check has passed and just before the page is
    /// dismissed. It stays null if the page closes any other way.
    /// </summary>
    public string? ReturnInvoice { get; private set; }

    /// <summary>
    /// otherReceipts is called on each press of "Other receipts", so every press builds a new
    /// dialog.
    /// </summary>
    public PosTicketsPage(
        SqliteSaleStore store,
        int station,
        string targetId,
        Func<ReceiptDocument, Task<string>> printDocument,
        Func<Guid, Task<string>> printSale,
        Func<PosModalView> otherReceipts)
    {
        this.store = store;
        this.station = station;
        this.targetId = targetId;
        this.printDocument = printDocument;
        this.printSale = printSale;

        var root = new Grid { Padding = 18, RowSpacing = 10 };
        root.RowDefinitions.Add(new(GridLength.Auto));
        root.RowDefinitions.Add(new(GridLength.Star));
        root.RowDefinitions.Add(new(GridLength.Auto));
        root.RowDefinitions.Add(new(GridLength.Auto));
        var header = new Grid { ColumnSpacing = 10 };
        header.ColumnDefinitions.Add(new(GridLength.Star));
        header.ColumnDefinitions.Add(new(GridLength.Auto));
        header.ColumnDefinitions.Add(new(GridLength.Auto));
        header.Add(PosTheme.Text("Ticket", 27, "#FFFFFF", true));
        other = new("Other receipts", "slate", null, 15, async () =>
        {
            // Uses the shared busy flag so the child dialog cannot open over a running load, print
            // or return.
            if (busy || closed) return;
            busy = true;
            Enable();
            try { await ShowChildDialogAsync(otherReceipts()); }
            finally
            {
                busy = false;
                if (!closed) Enable();
            }
        }, false) { HeightRequest = 46, WidthRequest = 145 };
        // Exit is ignored while an operation is running. The dismiss task is discarded because the
        // handler is synchronous.
        exit = new("Exit", "red", null, 17, () => { if (!busy) _ = DismissAsync(); }, false) { HeightRequest = 46, WidthRequest = 90 };
        header.Add(other, 1, 0);
        header.Add(exit, 2, 0);
        root.Add(header);
        var body = new Grid { ColumnSpacing = 14 };
        body.ColumnDefinitions.Add(new(new GridLength(1.12, GridUnitType.Star)));
        body.ColumnDefinitions.Add(new(GridLength.Star));

        var left = new Grid { RowSpacing = 8 };
        left.RowDefinitions.Add(new(GridLength.Auto));
        left.RowDefinitions.Add(new(GridLength.Auto));
        left.RowDefinitions.Add(new(GridLength.Auto));
        left.RowDefinitions.Add(new(GridLength.Star));
        left.RowDefinitions.Add(new(GridLength.Auto));
        var search = new Grid { ColumnSpacing = 6 };
        search.ColumnDefinitions.Add(new(GridLength.Star));
        search.ColumnDefinitions.Add(new(GridLength.Auto));
        search.ColumnDefinitions.Add(new(GridLength.Auto));
        invoice = new()
        {
            Placeholder = "# Invoice",
            FontSize = 20,
            MaxLength = 11,
            MinimumHeightRequest = 48,
            TextColor = Colors.White,
            PlaceholderColor = PosTheme.C("#A8C8DE"),
            BackgroundColor = PosTheme.C("#163149"),
        };
        // Search passes search true so that Load reads the controls. The page buttons pass false
        // and reuse the loaded filters.
        find = new("Search", "blue", null, 15, () => Load(0, true), false) { WidthRequest = 82, HeightRequest = 48 };
        clear = new("Clear", "orange", "broom", 15, ClearFilters, true) { WidthRequest = 90, HeightRequest = 48 };
        search.Add(invoice);
        search.Add(find, 1, 0);
        search.Add(clear, 2, 0);
        left.Add(search);

        var filters = new Grid { ColumnSpacing = 8 };
        filters.ColumnDefinitions.Add(new(GridLength.Star));
        filters.ColumnDefinitions.Add(new(new GridLength(.85, GridUnitType.Star)));
        filters.ColumnDefinitions.Add(new(new GridLength(1.2, GridUnitType.Star)));
        date = new() { Date = DateTime.Today, Format = "MM/dd/yyyy", FontSize = 15, MinimumHeightRequest = 44 };
        // All dates starts checked, so Enable keeps the date picker disabled until it is
        // unchecked.
        allDates = new() { IsChecked = true };
        var allDatesLabel = new HorizontalStackLayout { Spacing = 0, Children = { allDates, PosTheme.Text("All dates", 12, "#AEC9DE") } };
        filters.Add(new VerticalStackLayout { Spacing = 0, Children = { allDatesLabel, date } });
        amount = new() { Placeholder = "All amounts", FontSize = 17, MaxLength = 16, MinimumHeightRequest = 44, TextColor = Colors.White, PlaceholderColor = PosTheme.C("#AEC9DE"), BackgroundColor = PosTheme.C("#163149") };
        filters.Add(new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.End, Children = { PosTheme.Text("AMOUNT", 12, "#AEC9DE", true), amount } }, 1, 0);
        documentType = new Picker
        {
            Title = "Document type",
            FontSize = 15,
            MinimumHeightRequest = 44,
            ItemsSource = new[] { "All types", "Sale / return", "Cancellation", "Account payment (RP)", "PINPAD response" },
            SelectedIndex = 0
        };
        filters.Add(new VerticalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.End,
            Children = { PosTheme.Text("DOCUMENT TYPE", 12, "#AEC9DE", true), documentType }
        }, 2, 0);
        left.Add(filters, 0, 1);
        // Every filter edit only marks the filters dirty. Nothing reloads until a search runs, and
        // paging and actions are disabled until then.
        allDates.CheckedChanged += (_, _) => FiltersChanged();
        date.DateSelected += (_, _) => FiltersChanged();
        documentType.SelectedIndexChanged += (_, _) => FiltersChanged();
        invoice.TextChanged += (_, _) => FiltersChanged();
        amount.TextChanged += (_, _) => FiltersChanged();

        var headers = TicketGrid();
        foreach (var (text, column) in new[] { ("INVOICE", 0), ("DATE", 1), ("TIME", 2), ("TOTAL", 3), ("TYPE", 4) })
        {
            var label = PosTheme.Text(text, 11, "#A8C8DE", true);
            label.VerticalOptions = LayoutOptions.Center;
            if (column >= 3) label.HorizontalTextAlignment = TextAlignment.End;
            headers.Add(label, column, 0);
        }
        left.Add(headers, 0, 2);
        left.Add(new ScrollView { Content = rows, Orientation = ScrollOrientation.Vertical }, 0, 3);
        var pager = new Grid { ColumnSpacing = 6 };
        pager.ColumnDefinitions.Add(new(GridLength.Auto));
        pager.ColumnDefinitions.Add(new(GridLength.Star));
        pager.ColumnDefinitions.Add(new(GridLength.Auto));
        // On the first page this asks for page -1, which Load rejects. Enable also disables the
        // button when page is 0.
        previous = new("◀", "slate", null, 19, () => Load(page - 1), false) { WidthRequest = 56, HeightRequest = 48 };
        next = new("▶", "blue", null, 19, () => Load(page + 1), false) { WidthRequest = 56, HeightRequest = 48 };
        pageLabel = PosTheme.Text("", 13, "#AEC9DE");
        pageLabel.HorizontalTextAlignment = TextAlignment.Center;
        pageLabel.VerticalOptions = LayoutOptions.Center;
        pager.Add(previous);
        pager.Add(pageLabel, 1, 0);
        pager.Add(next, 2, 0);
        left.Add(pager, 0, 4);
        body.Add(left);

        var preview = new Grid { RowSpacing = 8 };
        preview.RowDefinitions.Add(new(GridLength.Auto));
        preview.RowDefinitions.Add(new(GridLength.Star));
        preview.RowDefinitions.Add(new(GridLength.Auto));
        preview.Add(PosTheme.Text("Receipt preview", 18, "#FFFFFF", true));
        this.preview = new("Select a ticket to view its receipt.", 16);
        preview.Add(PosTheme.Panel(this.preview, 0, "#102238"), 0, 1);

        var actions = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        actions.RowDefinitions.Add(new(GridLength.Auto));
        actions.RowDefinitions.Add(new(GridLength.Auto));
        actions.ColumnDefinitions.Add(new(GridLength.Star));
        actions.ColumnDefinitions.Add(new(GridLength.Star));
        vouchers = new("Vouchers", "purple", "card", 16, () => ShowVouchers(), true) { HeightRequest = 48 };
        print = new("Print", "green", "printer", 17, () => Print(), true) { HeightRequest = 48 };
        returnSale = new("Return by invoice", "blue", "sale_return", 18, () => ReturnSelected(), true) { HeightRequest = 50 };
        actions.Add(vouchers);
        actions.Add(print, 1, 0);
        actions.Add(returnSale, 0, 1);
        Grid.SetColumnSpan(returnSale, 2);
        preview.Add(actions, 0, 2);
        body.Add(preview, 1, 0);
        root.Add(body, 0, 1);

        var footer = new Grid { ColumnSpacing = 10 };
        footer.ColumnDefinitions.Add(new(GridLength.Star));
        footer.ColumnDefinitions.Add(new(GridLength.Auto));
        status = PosTheme.Text("Reading saved tickets…", 14, "#AEC9DE");
        status.VerticalOptions = LayoutOptions.Center;
        // The keyboard starts attached to the invoice entry. The Focused handlers below move it to
        // whichever entry gets focus.
        keyboard = new PosTextKeyboard(invoice) { IsVisible = false };
        keyboardButton = new("Keyboard", "slate", null, 16, () =>
        {
            if (busy) return;
            keyboard.IsVisible = !keyboard.IsVisible;
            (keyboardInput ?? invoice).Focus();
        }, false) { WidthRequest = 130, HeightRequest = 46 };
        footer.Add(status);
        footer.Add(keyboardButton, 1, 0);
        root.Add(footer, 0, 2);
        root.Add(keyboard, 0, 3);
        // Pressing Enter in either entry applies all the filters as a new search from page 0.
        invoice.Completed += (_, _) => Load(0, true);
        amount.Completed += (_, _) => Load(0, true);
        invoice.Focused += (_, _) => { keyboardInput = invoice; keyboard.SetInput(invoice); };
        amount.Focused += (_, _) => { keyboardInput = amount; keyboard.SetInput(amount); };
        SetCard(root, 1220, 770, true);
        Enable();
    }

    /// <summary>
    /// Builds one column layout shared by the header and every row so their columns line up. The
    /// fifth column, for the two-letter type code, has a fixed width of 34.
    /// </summary>
    private static Grid TicketGrid()
    {
        var grid = new Grid { Padding = new Thickness(10, 0), ColumnSpacing = 6 };
        grid.ColumnDefinitions.Add(new(new GridLength(1.1, GridUnitType.Star)));
        grid.ColumnDefinitions.Add(new(new GridLength(1.15, GridUnitType.Star)));
        grid.ColumnDefinitions.Add(new(new GridLength(.9, GridUnitType.Star)));
        grid.ColumnDefinitions.Add(new(new GridLength(.95, GridUnitType.Star)));
        grid.ColumnDefinitions.Add(new(new GridLength(34)));
        return grid;
    }

    /// <summary>
    /// The first load uses search true, so the initial control values (empty invoice, all dates,
    /// all amounts, all types) become the loaded filters.
    /// </summary>
    protected override void OnOpened() => Load(0, true);
    /// <summary>
    /// Every async method checks this after each await so it does not touch the UI once the page is
    /// gone.
    /// </summary>
    protected override void OnClosed() => closed = true;

    /// <summary>
    /// Resetting the controls fires FiltersChanged for each change. The Load that follows applies
    /// the cleared filters and turns filtersDirty off again.
    /// </summary>
    private void ClearFilters()
    {
        if (busy || closed) return;
        invoice.Text = "";
        amount.Text = "";
        allDates.IsChecked = true;
        documentType.SelectedIndex = 0;
        Load(0, true);
    }

    /// <summary>
    /// Edits also drop the return mark, so Return stays disabled until a fresh search and another
    /// row tap.
    /// </summary>
    private void FiltersChanged()
    {
        if (busy || closed) return;
        filtersDirty = true;
        selectedForReturn = false;
        status.Text = "Press Search to apply invoice, date, amount and document type.";
        Enable();
    }

    /// <summary>
    /// Example for next: with page 1, pageSize 10 and total 25, (1+1)*10 = 20 &lt; 25, so next is
    /// enabled. On page 2, 30 &lt; 25 is false, so it is disabled.
    /// </summary>
    private void Enable()
    {
        invoice.IsEnabled = amount.IsEnabled = allDates.IsEnabled = documentType.IsEnabled = find.IsEnabled = clear.IsEnabled = rows.IsEnabled = keyboard.IsEnabled = keyboardButton.IsEnabled = other.IsEnabled = exit.IsEnabled = !busy;
        date.IsEnabled = !busy && !allDates.IsChecked;
        previous.IsEnabled = !busy && !filtersDirty && page > 0;
        next.IsEnabled = !busy && !filtersDirty && (page + 1) * pageSize < total;
        print.IsEnabled = !busy && !filtersDirty && selected != null;
        vouchers.IsEnabled = !busy && !filtersDirty && selected?.Kind is ReceiptDocumentKind.Sale or ReceiptDocumentKind.AccountPayment;
        // Return needs an explicit row tap and a Sale with a non-negative total whose EntryRemoved
        // flag is false. ReturnSelected repeats these same checks.
        returnSale.IsEnabled = !busy && !closed && !filtersDirty && selectedForReturn && selected is { Kind: ReceiptDocumentKind.Sale, Total: >= 0, EntryRemoved: false };
    }

    /// <summary>
    /// Runs a query for a page. Search true reads the controls, and search false reuses the loaded
    /// filters. It clamps a page past the end and commits the new state only after the store read
    /// succeeds.
    /// </summary>
    private async Task Load(int requestedPage, bool search = false)
    {
        if (busy || closed || requestedPage < 0) return;
        busy = true;
        Enable();
        status.Text = "Reading saved tickets…";
        try
        {
            var query = search ? invoice.Text?.Trim() ?? "" : loadedInvoice;
            // If All dates is unchecked and the picker has no date, it throws an
            // ArgumentException, which the catch below shows as the status text.
            var queryDate = search ? allDates.IsChecked ? (DateOnly?)null : date.Date is { } parsed ? DateOnly.FromDateTime(parsed) : throw new ArgumentException("Choose a date or select All dates.") : loadedDate;
            var queryAmount = loadedAmount;
            if (search)
            {
                queryAmount = null;
                if (!string.IsNullOrWhiteSpace(amount.Text))
                {
                    // Parses with en-US rules, allowing separators and a currency symbol, so
                    // "$1,234.50" gives 1234.50. "12.345" fails because rounding to two places
                    // changes it.
                    if (!decimal.TryParse(amount.Text.Trim(), NumberStyles.Number | NumberStyles.AllowCurrencySymbol, CultureInfo.GetCultureInfo("en-US"), out var parsedAmount)
                        || decimal.Round(parsedAmount, 2) != parsedAmount) throw new ArgumentException("Enter an amount with up to two decimal places.");
                    queryAmount = parsedAmount;
                }
            }
            // The indexes follow the order of the picker's ItemsSource. Index 0, or no selection,
            // gives null, which means every type.
            var queryKind = search ? documentType.SelectedIndex switch
            {
                1 => ReceiptDocumentKind.Sale,
                2 => ReceiptDocumentKind.Cancellation,
                3 => ReceiptDocumentKind.AccountPayment,
                4 => ReceiptDocumentKind.Card,
                _ => (ReceiptDocumentKind?)null
            } : loadedKind;
            // The store is read on a worker thread so the UI stays responsive while busy blocks
            // other actions.
            var browser = await Task.Run(() => store.ReadReceiptBrowser(station, targetId, query, requestedPage, queryDate, queryAmount, queryKind));
            if (closed) return;
            // Example: total 25 with pageSize 10 gives (24)/10 = 2, so pages 0 to 2. A total of 0
            // gives -1/10 = 0 under integer division, so page 0.
            var lastPage = Math.Max(0, (browser.Total - 1) / browser.PageSize);
            // A page beyond the end, for example after the number of matching tickets shrinks, is
            // replaced by the last page and read once more.
            if (requestedPage > lastPage)
            {
                requestedPage = lastPage;
                browser = await Task.Run(() => store.ReadReceiptBrowser(station, targetId, query, requestedPage, queryDate, queryAmount, queryKind));
            }
            if (closed) return;
            // These values are committed only here, so a failed query leaves the previously loaded
            // filters and paging untouched.
            page = requestedPage;
            total = browser.Total;
            pageSize = browser.PageSize;
            loadedInvoice = query;
            loadedDate = queryDate;
            loadedAmount = queryAmount;
            loadedKind = queryKind;
            filtersDirty = false;
            // The first row is auto-selected through Select, which leaves selectedForReturn false.
            // Auto-selection therefore never enables Return.
            rows.Children.Clear(); tiles.Clear(); selected = null; selectedForReturn = false;
            foreach (var ticket in browser.Tickets) AddRow(ticket);
            Select(browser.Tickets.FirstOrDefault());
            // Example: page 1 with pageSize 10, 5 tickets and total 15 shows "11–15 of 15" and
            // "Page 2 of 2".
            pageLabel.Text = total == 0 ? "No tickets" : $"{page * pageSize + 1}–{page * pageSize + browser.Tickets.Count} of {total}\nPage {page + 1} of {lastPage + 1}";
            status.Text = total == 0 ? "No saved ticket matches these filters." : "SA: Sale / return     **: Cancellation";
        }
        catch (Exception error)
        {
            // Marking the filters dirty disables paging, actions and row taps until a later search
            // succeeds. The old rows stay visible but cannot be selected.
            filtersDirty = true;
            selected = null;
            preview.Text = "";
            // Only the listed exception types show their own message. Any other failure shows a
            // generic text.
            status.Text = error is IOException or InvalidOperationException or ArgumentException or SaleConflictException
                ? UserFacingMessages.Text(error.Message)
                : "Saved tickets could not be read.";
        }
        finally
        {
            busy = false;
            if (!closed) Enable();
        }
    }

    /// <summary>
    /// Builds one tappable row. A transparent button lies over the values grid, and the tile is
    /// registered in tiles for selection styling.
    /// </summary>
    private void AddRow(ReceiptDocument document)
    {
        var colors = AppAppearance.Current;
        var grid = TicketGrid();
        // Shows the eight digits after position 3 only for an 11-character invoice with '-' at
        // index 2 and only digits after it. For example, "AB-12345678" becomes "12345678". Any
        // other invoice shows "LOCAL".
        var invoice = document.Invoice.Length == 11 && document.Invoice[2] == '-' && document.Invoice.AsSpan(3).IndexOfAnyExceptInRange('0', '9') < 0
            ? document.Invoice[3..] : "LOCAL";
        string[] values =
        [
            invoice,
            document.CreatedAt.LocalDateTime.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
            document.CreatedAt.LocalDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            document.Total.ToString("0.00", CultureInfo.InvariantCulture),
            document.Kind == ReceiptDocumentKind.Cancellation ? "**" : document.Kind == ReceiptDocumentKind.AccountPayment ? "RP" : document.Kind == ReceiptDocumentKind.Card ? "PX" : "SA"
        ];
        for (var column = 0; column < values.Length; column++)
        {
            // The invoice and total columns use a larger, bold font.
            var label = PosTheme.Text(values[column], column is 0 or 3 ? 15 : 13, colors.Text, column is 0 or 3);
            label.VerticalOptions = LayoutOptions.Center;
            label.LineBreakMode = LineBreakMode.NoWrap;
            if (column >= 3) label.HorizontalTextAlignment = TextAlignment.End;
            grid.Add(label, column, 0);
        }
        var surface = new Grid();
        surface.Add(grid);
        var tile = new Border
        {
            Content = surface,
            HeightRequest = 46,
            BackgroundColor = PosTheme.C(colors.PanelTop),
            Stroke = PosTheme.C(colors.Border),
            StrokeShape = new RoundRectangle { CornerRadius = 8 }
        };
        AppAppearance.Preserve(tile);
        AppAppearance.TrackSelection(tile);
        // An explicit empty Style keeps the overlay from picking up an implicit Button style, so
        // it stays invisible while covering the whole tile.
        var target = new Button { Style = new Style(typeof(Button)), Text = "", BackgroundColor = Colors.Transparent, TextColor = Colors.Transparent, BorderWidth = 0, Padding = 0, MinimumHeightRequest = 0, CornerRadius = 8 };
        // Gives screen readers the row's values, since the button itself has no text.
        SemanticProperties.SetDescription(target, "Invoice " + string.Join(", ", values));
        target.Clicked += (_, _) =>
        {
            // Taps count only when the visible rows match the current filters. The flag is set
            // after Select because Select clears it.
            if (!busy && !filtersDirty)
            {
                Select(document);
                // Select clears this flag, so setting it here marks the row as a deliberate user
                // choice for return.
                selectedForReturn = true;
                Enable();
            }
        };
        surface.Add(target);
        tiles.Add((document, tile));
        rows.Add(tile);
    }

    /// <summary>
    /// Compares each tile's document Id with the chosen one to set the selected-row property, the
    /// background and the stroke. Passing null clears every highlight and shows the placeholder
    /// preview.
    /// </summary>
    private void Select(ReceiptDocument? document)
    {
        selected = document;
        // Select always clears the return flag. Only a row tap sets it again afterwards.
        selectedForReturn = false;
        preview.Text = document is null ? "Select a ticket to view its receipt." : ReceiptDocuments.DisplayText(document);
        var colors = AppAppearance.Current;
        foreach (var tile in tiles)
        {
            tile.Tile.SetValue(AppAppearance.SelectedRowProperty, tile.Document.Id == document?.Id);
            tile.Tile.BackgroundColor = PosTheme.C(tile.Document.Id == document?.Id ? colors.Selection : colors.PanelTop);
            tile.Tile.Stroke = tile.Document.Id == document?.Id ? AppAppearance.Accent : PosTheme.C(colors.Border);
        }
    }

    /// <summary>
    /// Sale documents are reprinted by sale id and every other kind by the document itself. The
    /// callback's returned text becomes the status.
    /// </summary>
    private async Task Print()
    {
        if (busy || filtersDirty || selected is not { } document) return;
        busy = true;
        Enable();
        status.Text = "Sending the saved receipt…";
        try { status.Text = document.Kind == ReceiptDocumentKind.Sale ? await printSale(document.SaleId) : await printDocument(document); }
        catch (Exception error) { status.Text = error is IOException or InvalidOperationException or ArgumentException or SaleConflictException ? UserFacingMessages.Text(error.Message) : "Print was not confirmed. Check the printer before requesting another copy."; }
        finally { busy = false; if (!closed) Enable(); }
    }

    /// <summary>
    /// Repeats Enable's return checks because the button state may be stale. It then checks the
    /// stored posting before handing the invoice to the caller.
    /// </summary>
    private async Task ReturnSelected()
    {
        if (busy || closed || filtersDirty || !selectedForReturn || selected is not { Kind: ReceiptDocumentKind.Sale, Total: >= 0, EntryRemoved: false } document) return;
        busy = true;
        Enable();
        try
        {
            var posting = await Task.Run(() => store.ReadPosting(document.SaleId));
            // After the worker read, the return is dropped if the page closed, the filters were
            // edited, or a different document is now selected.
            if (closed || filtersDirty || !ReferenceEquals(selected, document)) return;
            // The document and its posting must both belong to this target and station, the
            // invoices must match, and the header's transaction type must be 1. Anything else
            // counts as a conflict.
            if (document.TargetId != targetId || document.Station != station || posting is null
                || posting.Receipt.TargetId != targetId || posting.Receipt.Invoice != document.Invoice
                || posting.Sale.Snapshot.Header.TransactionType != 1)
                throw new SaleConflictException("Select an original sale invoice from this station.");
            if (posting.Sale.Snapshot.Header.EwicSale != 0) throw new InvalidOperationException("eWIC supports Void only. Use eWIC Reversal review.");
            // ReturnInvoice is set before dismissing so the caller can read it once the page
            // closes.
            ReturnInvoice = document.Invoice;
            await DismissAsync();
        }
        catch (Exception error) { if (!closed) status.Text = UserFacingMessages.Text(error.Message); }
        finally { busy = false; if (!closed) Enable(); }
    }

    /// <summary>
    /// Reads every saved document for the selected sale, drops cancellations, and orders the rest
    /// by kind for the vouchers dialog. The dialog gets printDocument for single vouchers and a
    /// reprint callback for the selected document.
    /// </summary>
    private async Task ShowVouchers()
    {
        if (busy || filtersDirty || selected?.Kind is not (ReceiptDocumentKind.Sale or ReceiptDocumentKind.AccountPayment)) return;
        var document = selected;
        busy = true;
        Enable();
        try
        {
            var saved = (await Task.Run(() => store.ReadReceiptDocuments(document!.SaleId)))
                .Where(x => x.Kind != ReceiptDocumentKind.Cancellation)
                .OrderBy(x => x.Kind).ToArray();
            // Any document saved for another target or station rejects the whole set before the
            // dialog opens.
            if (saved.Any(x => x.TargetId != targetId || x.Station != station))
                throw new SaleConflictException("The saved receipts belong to another station.");
            await ShowChildDialogAsync(new PosSavedReceiptDialog(saved, printDocument,
                document!.Kind == ReceiptDocumentKind.Sale ? () => printSale(document.SaleId) : () => printDocument(document)));
        }
        catch (Exception) { status.Text = "The saved payment vouchers could not be read."; }
        finally { busy = false; if (!closed) Enable(); }
    }
}
