/*
 * A modal point-of-sale screen where the operator searches the product catalogue by one of four
 * criteria, pages through the results and picks one product, which the Answer task reports.
 * Searching, paging and barcode scans all go through Find, which calls the injected lookup and
 * binds the returned page to the table. The busy, closing, page and hasMore flags are shared by
 * every handler, and Enable turns them into button states after each change. Select and Close go
 * through Finish, while OnClosed covers a dismissal that did not pass through Finish; either way
 * Answer completes exactly once.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Core;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace OblaRo.App;

// POS product search screen. The product itself is chosen from the table,
// never a card grid.
internal sealed class ProductSearchPage : PosModalView, IPosBarcodeReceiver
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Answer from running inline inside Finish
    /// or OnClosed; both use TrySetResult, so only the first result is kept.
    /// </summary>
    private readonly TaskCompletionSource<PosProduct?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cancelled by Finish and OnClosed; each search links its timeout to this token, so a pending
    /// lookup is abandoned when the page goes away.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Called with the search text, the criterion, the zero-based page index and a cancellation
    /// token.
    /// </summary>
    private readonly Func<string, PosProductSearchMode, int, CancellationToken, Task<PosProductSearchPage>> lookup;
    /// <summary>
    /// Passed to Presentation when a row is bound, to choose which price the table shows.
    /// </summary>
    private readonly int priceLevel;
    private readonly Entry search;
    private readonly CollectionView list;
    private readonly Label status, range;
    private readonly Button find, previous, next, choose, keyboardButton;
    private readonly Button[] criteria;
    private readonly Grid resultsStage;
    private readonly ContentView keyboardFrame;
    private PosTextKeyboard? keyboard;
    /// <summary>
    /// Starts on Barcode, matching the first criterion tab and the initial placeholder text.
    /// </summary>
    private PosProductSearchMode mode = PosProductSearchMode.Barcode;
    /// <summary>
    /// busy is true while a lookup is awaited; closing is set once the page is finishing or closed,
    /// after which handlers leave the UI alone; hasMore comes from the last result and gates Next.
    /// </summary>
    private bool busy, closing, hasMore;
    /// <summary>
    /// Zero-based index of the page currently shown.
    /// </summary>
    private int page;

    public Task<PosProduct?> Answer => answer.Task;

    public ProductSearchPage(
        Func<string, PosProductSearchMode, int, CancellationToken, Task<PosProductSearchPage>> lookup,
        int priceLevel)
    {
        this.lookup = lookup;
        this.priceLevel = priceLevel;
        var outer = new Grid
        {
            Padding = 20,
            RowSpacing = 8,
            BackgroundColor = CatalogItemVisuals.Surface
        };
        // Seven rows: title, criteria tabs, search box, status, results (taking the remaining
        // height), pager and footer.
        outer.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        outer.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        outer.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        outer.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        outer.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        outer.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        outer.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        outer.Add(CatalogItemVisuals.Label("Search products", 28, true, false));

        var criteriaRow = new Grid { ColumnSpacing = 6 };
        string[] criteriaText = ["UPC / AUX / ID", "Starting With", "Reference", "Containing"];
        criteria = new Button[criteriaText.Length];
        for (var i = 0; i < criteriaText.Length; i++)
        {
            // The loop variable is shared by every iteration, so without this copy each lambda
            // would see the final value 4.
            var index = i;
            criteriaRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // The tab index is cast straight to the search mode, and PaintCriteria compares
            // against the same cast, so tab order must match the enum order.
            criteria[i] = CatalogItemVisuals.Button(criteriaText[i], () => SelectMode((PosProductSearchMode)index), "neutral", 16);
            criteria[i].HeightRequest = 46;
            criteria[i].Padding = new Thickness(6, 0);
            criteriaRow.Add(criteria[i], i, 0);
        }

        outer.Add(criteriaRow, 0, 1);

        search = new Entry
        {
            Placeholder = "UPC, alternate barcode or item ID",
            FontSize = 22,
            MaxLength = 60,
            ReturnType = ReturnType.Search,
            TextColor = CatalogItemVisuals.Ink,
            PlaceholderColor = CatalogItemVisuals.Muted
        };
        var searchRow = new Grid { ColumnSpacing = 10 };
        searchRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        searchRow.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(140)));
        searchRow.Add(CatalogItemVisuals.Input(search));
        // Find's task is discarded; Find catches its own exceptions.
        find = CatalogItemVisuals.Button("Search", () => Find(), "primary", 19);
        searchRow.Add(find, 1, 0);
        outer.Add(searchRow, 0, 2);

        status = CatalogItemVisuals.Label("Choose a criterion and press Search.", 15, false, true);
        outer.Add(status, 0, 3);

        // The action row is outside and below this whole results container, so
        // it never moves or disappears when the results are replaced.
        var table = new Grid();
        table.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        table.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        var header = Columns();
        header.HeightRequest = 38;
        header.BackgroundColor = CatalogItemVisuals.Header;
        string[] headers = ["UPC / BARCODE", "DESCRIPTION", "REFERENCE", "PRICE"];
        for (var i = 0; i < headers.Length; i++)
        {
            var label = CatalogItemVisuals.Label(headers[i], 12, true, false);
            label.TextColor = CatalogItemVisuals.HeaderText;
            if (i == 3) label.HorizontalTextAlignment = TextAlignment.End;
            header.Add(label, i, 0);
        }

        table.Add(header);
        list = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            VerticalScrollBarVisibility = ScrollBarVisibility.Default,
            EmptyView = CatalogItemVisuals.Label("No matching products.", 20, false, true),
            ItemTemplate = new DataTemplate(ProductRow)
        };
        // Re-evaluates Select, which needs a selected row.
        list.SelectionChanged += (_, _) => Enable();
        table.Add(list, 0, 1);

        // The results card owns its own bounded rectangle. The keyboard mounts
        // inside that rectangle and shrinks only the results area; the action
        // row below it remains at a fixed position.
        keyboardFrame = new ContentView { IsVisible = false, HeightRequest = 250 };
        // Keeps the keyboard's own layout in step with whatever height its frame ends up with.
        keyboardFrame.SizeChanged += (_, _) => keyboard?.FitToHeight(keyboardFrame.Height);
        resultsStage = new Grid { RowSpacing = 8 };
        resultsStage.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        resultsStage.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        resultsStage.Add(table);
        resultsStage.Add(keyboardFrame, 0, 1);
        resultsStage.SizeChanged += (_, _) => ResizeKeyboard();
        outer.Add(resultsStage, 0, 4);

        var pager = new Grid { ColumnSpacing = 8 };
        pager.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(130)));
        pager.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        pager.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(130)));
        // Find rejects a negative page and any forward step when hasMore is false.
        previous = CatalogItemVisuals.Button("Previous", () => Find(page - 1), "neutral", 16);
        previous.HeightRequest = 46;
        next = CatalogItemVisuals.Button("Next", () => Find(page + 1), "neutral", 16);
        next.HeightRequest = 46;
        range = CatalogItemVisuals.Label("0 products · Page 1", 16, false, true);
        range.HorizontalTextAlignment = TextAlignment.Center;
        pager.Add(previous);
        pager.Add(range, 1, 0);
        pager.Add(next, 2, 0);
        outer.Add(pager, 0, 5);

        var footer = new Grid { ColumnSpacing = 10 };
        footer.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        footer.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        footer.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        keyboardButton = CatalogItemVisuals.Button("Keyboard", () => ShowKeyboard(!keyboardFrame.IsVisible), "neutral", 18);
        choose = CatalogItemVisuals.Button("Select", () =>
        {
            // Ignores a tap that lands while a search is replacing the rows.
            if (!busy && list.SelectedItem is PosProductSearchRow row) Finish(row.Product);
        }, "primary", 19);
        footer.Add(keyboardButton);
        footer.Add(choose, 1, 0);
        footer.Add(CatalogItemVisuals.Button("Close", () => Finish(null), "red", 19), 2, 0);
        outer.Add(footer, 0, 6);

        search.Completed += (_, _) => Find();
        // Any edit, including keyboard input, a scan or SelectMode clearing the text, drops the
        // shown results so they never belong to a different query than the one in the box.
        search.TextChanged += (_, _) => ClearResults();
        PaintCriteria();
        Enable();
        AppAppearance.Preserve(outer);
        SetCard(outer, 1120, 840, true);
    }

    /// <summary>
    /// Shared by the header and every row so their cells line up: 165 fixed for the barcode, 3 and
    /// 1.2 star for description and reference, 110 fixed for the price.
    /// </summary>
    private static Grid Columns()
    {
        var row = new Grid { Padding = new Thickness(12, 0), ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(165)));
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(3, GridUnitType.Star)));
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1.2, GridUnitType.Star)));
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(110)));
        return row;
    }

    /// <summary>
    /// Rows may be reused by the CollectionView, so the labels are filled whenever the binding
    /// context changes rather than once at creation.
    /// </summary>
    private View ProductRow()
    {
        var row = Columns();
        row.HeightRequest = 56;
        row.Margin = new Thickness(0, 0, 0, 1);
        Label[] labels =
        [
            CatalogItemVisuals.Label(string.Empty, 16, false, false),
            CatalogItemVisuals.Label(string.Empty, 18, true, false),
            CatalogItemVisuals.Label(string.Empty, 15, false, false),
            CatalogItemVisuals.Label(string.Empty, 21, true, false)
        ];
        for (var i = 0; i < labels.Length; i++)
        {
            labels[i].LineBreakMode = LineBreakMode.TailTruncation;
            labels[i].MaxLines = 1;
            if (i == 3) labels[i].HorizontalTextAlignment = TextAlignment.End;
            row.Add(labels[i], i, 0);
        }

        row.BindingContextChanged += (_, _) =>
        {
            // A context that is not a search row leaves the previous text in place.
            if (row.BindingContext is not PosProductSearchRow result) return;
            labels[0].Text = result.Product.Barcode;
            labels[1].Text = result.Product.Name;
            // An empty reference shows a dash, while the screen-reader description below gets the
            // raw value.
            labels[2].Text = result.Reference.Length == 0 ? "—" : result.Reference;
            // Invariant two-decimal format, so a price of 3.5 shows as "3.50" whatever the device
            // culture.
            labels[3].Text = result.Product.Presentation(priceLevel).Price.ToString("0.00", CultureInfo.InvariantCulture);
            SemanticProperties.SetDescription(labels[0], $"{result.Product.Barcode} · ID {result.Product.Id}");
            SemanticProperties.SetDescription(labels[1], result.Product.Name);
            SemanticProperties.SetDescription(labels[2], result.Reference);
        };

        // The Normal and Selected states give rows their background and their selection highlight.
        var states = new VisualStateGroup { Name = "CommonStates" };
        foreach (var (name, color) in new (string, Color)[] { ("Normal", CatalogItemVisuals.Panel), ("Selected", CatalogItemVisuals.AccentSoft) })
        {
            var state = new VisualState { Name = name };
            state.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = color });
            states.States.Add(state);
        }

        AppAppearance.Preserve(row);
        VisualStateManager.SetVisualStateGroups(row, [states]);
        AppAppearance.ThemeSelection(row);
        return row;
    }

    private void SelectMode(PosProductSearchMode selected)
    {
        // Choosing the current mode again is ignored, so it does not wipe the typed text.
        if (busy || closing || mode == selected) return;
        mode = selected;
        // Setting the text fires TextChanged, which also clears the results.
        search.Text = string.Empty;
        ClearResults();
        PaintCriteria();
        search.Placeholder = mode switch
        {
            PosProductSearchMode.Barcode => "UPC, alternate barcode or item ID",
            PosProductSearchMode.StartingWith => "Description starts with",
            PosProductSearchMode.Reference => "Reference starts with",
            _ => "Description contains"
        };
        search.Focus();
    }

    private void PaintCriteria()
    {
        for (var i = 0; i < criteria.Length; i++)
            CatalogItemVisuals.Tab(criteria[i], i == (int)mode);
    }

    /// <summary>
    /// Returns paging to its start, so Previous and Next are disabled until a new search.
    /// </summary>
    private void ClearResults()
    {
        list.SelectedItem = null;
        list.ItemsSource = null;
        page = 0;
        hasMore = false;
        range.Text = "0 products · Page 1";
        status.Text = "Press Search to display matching products.";
        Enable();
    }

    /// <summary>
    /// The single place where enabled states are derived; call it after any change to busy,
    /// closing, page, hasMore or the selection.
    /// </summary>
    private void Enable()
    {
        find.IsEnabled = search.IsEnabled = keyboardButton.IsEnabled = !busy && !closing;
        foreach (var button in criteria) button.IsEnabled = !busy && !closing;
        previous.IsEnabled = !busy && !closing && page > 0;
        next.IsEnabled = !busy && !closing && hasMore;
        choose.IsEnabled = !busy && !closing && list.SelectedItem is PosProductSearchRow;
    }

    private async Task Find(int targetPage = 0)
    {
        // && binds tighter than ||, so only forward moves need hasMore: from page 2 with hasMore
        // false, Find(3) returns, but Find(1) and a new Find(0) proceed.
        if (busy || closing || targetPage < 0 || targetPage > page && !hasMore) return;
        // Hiding the keyboard gives the results their full height back.
        ShowKeyboard(false);
        busy = true;
        Enable();
        status.Text = "Searching…";
        try
        {
            // The 15-second timeout is linked to lifetime; either one cancelling raises
            // OperationCanceledException below.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            var result = await lookup(search.Text ?? "", mode, targetPage, timeout.Token);
            // The page may have been closed while the lookup was awaited; in that case the UI is
            // left untouched.
            if (closing) return;
            list.SelectedItem = null;
            list.ItemsSource = result.Items;
            page = targetPage;
            hasMore = result.HasMore;
            // Assumes ten items per page: page index 2 with 7 items shows "21–27 · Page 3".
            range.Text = result.Items.Count == 0
                ? $"0 products · Page {page + 1}"
                : $"{page * 10 + 1}–{page * 10 + result.Items.Count} · Page {page + 1}";
            status.Text = result.Items.Count == 0 ? "No products match this search." : "Choose a product, then press Select.";
        }
        catch (OperationCanceledException)
        {
            // Both the timeout and closing land here; when closing, no message is shown.
            if (!closing) status.Text = "The search timed out. Try again.";
        }
        catch (Exception exception)
        {
            if (!closing) status.Text = CatalogItemDiagnostics.Describe(exception, "Searching products");
        }
        finally
        {
            // busy is cleared even while closing, but the UI is only refreshed if the page is
            // still open.
            busy = false;
            if (!closing)
            {
                Enable();
                search.Focus();
            }
        }
    }

    private void ShowKeyboard(bool visible)
    {
        // Showing is refused during a search, but hiding is always allowed unless closing.
        if (closing || visible && busy) return;
        if (visible && keyboard is null)
            keyboardFrame.Content = keyboard = new PosTextKeyboard(search);
        keyboardFrame.IsVisible = visible;
        keyboardButton.Text = visible ? "Hide keyboard" : "Keyboard";
        ResizeKeyboard();
        if (visible) search.Focus();
    }

    private void ResizeKeyboard()
    {
        if (!keyboardFrame.IsVisible || resultsStage.Height <= 0) return;
        var available = Math.Max(0, resultsStage.Height - resultsStage.RowSpacing);
        // The keyboard takes 55% of the stage, clamped to 170–250 but never more than is
        // available: 400 gives 220, 600 gives 250, and 150 gives 150.
        var height = Math.Min(250, Math.Min(available, Math.Max(170, available * 0.55)));
        keyboardFrame.HeightRequest = height;
        keyboard?.FitToHeight(height);
    }

    public bool ReceiveBarcode(string code)
    {
        // Rejected scans return false: while busy or closing, when longer than the entry's
        // 60-character limit, or when they contain control characters.
        if (busy || closing || code.Length is < 1 or > 60 || code.Any(char.IsControl)) return false;
        // Switching to barcode mode clears the text, so the scan replaces any typed query.
        SelectMode(PosProductSearchMode.Barcode);
        search.Text = code;
        // Not awaited; the scan is reported as accepted before the search finishes.
        Find();
        return true;
    }

    protected override void OnOpened()
    {
        search.Focus();
        // Open directly on the live catalogue: the operator can type a narrower
        // search or scroll, instead of making page 1 a dead placeholder.
        Find();
    }

    /// <summary>
    /// Sets closing before awaiting, so repeated Select or Close taps are ignored, and cancels any
    /// pending search. The answer is set only after dismissal, and because closing is already true,
    /// OnClosed will not replace it with null.
    /// </summary>
    private async Task Finish(PosProduct? product)
    {
        if (closing) return;
        closing = true;
        lifetime.Cancel();
        await DismissAsync();
        answer.TrySetResult(product);
    }

    protected override void OnClosed()
    {
        // Covers closing paths that bypass Finish; cancelling again after Finish is harmless.
        lifetime.Cancel();
        // CollectionView's item handlers observe the collection; without
        // detaching here the page remains rooted by that source.
        list.ItemsSource = null;
        // Drops the keyboard together with its reference to the search entry.
        keyboardFrame.Content = null;
        keyboard = null;
        // Closed without Finish, for example dismissed by its host: the operator chose nothing, so
        // Answer completes with null.
        if (!closing)
        {
            closing = true;
            answer.TrySetResult(null);
        }
    }
}
