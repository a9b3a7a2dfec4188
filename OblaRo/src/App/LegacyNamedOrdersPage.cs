/*
 * Shows saved named orders in a modal list that the user can search by name prefix, page through
 * ten at a time and step through with arrow buttons. Typing or clearing the search runs Filter,
 * which resets to the first page; RefreshPage then rebuilds the visible slice, restores a
 * selection and calls DescribeSelection and Enable to sync the status text and buttons. The busy,
 * closing and refreshing flags are shared by every handler so that reads, paging and closing
 * cannot overlap. Choose reads the full order for the selected row, checks it against its summary,
 * and then returns it, prints it or shows it. Answer completes once, through Finish or OnClosed,
 * and CreateNewRequested tells a null answer from a request for a new order.
 */
using System.Globalization;
using OblaRo.Core;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace OblaRo.App;

internal sealed class LegacyNamedOrdersPage : PosModalView
{
    /// <summary>
    /// Index is the order's position in the incoming list and serves as the last sort key, so rows
    /// that tie on every other key keep a fixed order. The property names are the binding paths
    /// used by the item template.
    /// </summary>
    private sealed record Row(LegacyNamedOrderSummary Order, int Index)
    {
        public string Name => Order.Name;
        public string Date => Order.Date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        public string Time => Order.Time;
        /// <summary>
        /// Formats with two decimals in the invariant culture, so a total of 12.5 shows as
        /// "$12.50".
        /// </summary>
        public string Amount => "$" + Order.Total.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private const int PageSize = 10;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Answer does not run inline inside
    /// TrySetResult while Finish or OnClosed is still executing.
    /// </summary>
    private readonly TaskCompletionSource<LegacyNamedOrder?> answer = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Func<string, Task<LegacyNamedOrder>> read;
    /// <summary>
    /// May hold null when no print delegate is passed; Enable and Choose both check for null before
    /// it is used.
    /// </summary>
    private readonly Func<LegacyNamedOrder, Task<string>> printOrder;
    private readonly bool addingItems;
    private readonly bool allowNew;
    private readonly Row[] orders;
    private readonly CollectionView list;
    private readonly Entry search;
    private readonly PosTextKeyboard keyboard;
    private readonly PosButton select;
    private readonly PosButton view;
    private readonly PosButton print;
    private readonly PosButton create;
    private readonly PosButton exit;
    private readonly PosButton previous;
    private readonly PosButton next;
    private readonly PosButton up;
    private readonly PosButton down;
    private readonly PosButton clear;
    private readonly PosButton keyboardButton;
    private readonly Label status;
    private readonly Label range;
    private readonly Label empty;
    /// <summary>
    /// filtered holds the search matches in sorted order, and visible holds the current page's
    /// slice of filtered; page is a zero-based index into filtered.
    /// </summary>
    private Row[] filtered = [];
    private Row[] visible = [];
    private int page;
    /// <summary>
    /// busy is set while a saved order is being read; closing is set once dismissal starts and is
    /// never cleared; refreshing hides selection events raised while RefreshPage swaps the items.
    /// </summary>
    private bool busy;
    private bool closing;
    private bool refreshing;

    public Task<LegacyNamedOrder?> Answer => answer.Task;
    public bool CreateNewRequested { get; private set; }

    public LegacyNamedOrdersPage(
        IReadOnlyList<LegacyNamedOrderSummary> orders, Func<string, Task<LegacyNamedOrder>> read,
        bool addingItems = false, Func<LegacyNamedOrder, Task<string>>? printOrder = null,
        bool allowNew = false)
    {
        this.read = read;
        this.printOrder = printOrder!;
        this.addingItems = addingItems;
        this.allowNew = allowNew;
        // Sorts by name ignoring case, then date, time compared ordinally, order number, and
        // original index.
        this.orders = orders.Select((order, index) => new Row(order, index))
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Order.Date)
            .ThenBy(x => x.Time, StringComparer.Ordinal).ThenBy(x => x.Order.Number)
            .ThenBy(x => x.Index).ToArray();

        var root = new Grid { Padding = 18, RowSpacing = 8 };
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.Add(PosTheme.Text("Orders", 27, "#FFFFFF", true));

        var searchRow = new Grid { ColumnSpacing = 8, HeightRequest = 45 };
        searchRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        searchRow.ColumnDefinitions.Add(new ColumnDefinition(110));
        search = new Entry { Placeholder = "Search by name", MaxLength = 20, FontSize = 21,
            TextColor = Colors.White, PlaceholderColor = PosTheme.C("#A8C6DB"),
            BackgroundColor = PosTheme.C("#163149"), ReturnType = ReturnType.Search };
        // Setting the text to empty raises TextChanged, which runs Filter and shows all orders
        // again.
        clear = new PosButton("Clear", "orange", null, 17, () =>
        {
            search.Text = "";
            search.Focus();
        }, true);
        searchRow.Add(search);
        searchRow.Add(clear, 1, 0);
        root.Add(searchRow, 0, 1);

        var headings = Columns();
        headings.BackgroundColor = PosTheme.C("#173B56");
        headings.HeightRequest = 32;
        foreach (var heading in new[] { ("NAME", 0), ("DATE", 1), ("TIME", 2), ("TOTAL", 3) })
        {
            var label = PosTheme.Text(heading.Item1, 15, "#DDEFFF", true);
            label.VerticalTextAlignment = TextAlignment.Center;
            label.HorizontalTextAlignment = heading.Item2 == 3
                ? TextAlignment.End
                : TextAlignment.Start;
            headings.Add(label, heading.Item2);
        }
        root.Add(headings, 0, 2);

        list = new CollectionView { SelectionMode = SelectionMode.Single,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never };
        list.ItemTemplate = new DataTemplate(() =>
        {
            var grid = Columns();
            grid.HeightRequest = 47;
            grid.Margin = new Thickness(0, 0, 0, 2);
            // Each tuple gives the bound Row property, the column and the font size; the name and
            // amount columns are bold, and the amount column is right-aligned and tinted.
            foreach (var cell in new[] { ("Name", 0, 20.0), ("Date", 1, 17.0), ("Time", 2, 17.0), ("Amount", 3, 24.0) })
            {
                var label = PosTheme.Text("", cell.Item3,
                    cell.Item2 == 3 ? "#D9F4FF" : "#FFFFFF", cell.Item2 is 0 or 3);
                label.SetBinding(Label.TextProperty, cell.Item1);
                label.LineBreakMode = LineBreakMode.TailTruncation;
                label.MaxLines = 1;
                label.VerticalTextAlignment = TextAlignment.Center;
                label.HorizontalTextAlignment = cell.Item2 == 3
                    ? TextAlignment.End
                    : TextAlignment.Start;
                grid.Add(label, cell.Item2);
            }

            // The Selected state gives the chosen row's grid a lighter background, and Normal
            // restores the default.
            var group = new VisualStateGroup { Name = "CommonStates" };
            foreach (var state in new[] { ("Normal", "#132E43"), ("Selected", "#24587C") })
            {
                var item = new VisualState { Name = state.Item1 };
                item.Setters.Add(new Setter
                {
                    Property = VisualElement.BackgroundColorProperty,
                    Value = PosTheme.C(state.Item2),
                });
                group.States.Add(item);
            }

            VisualStateManager.SetVisualStateGroups(grid, new VisualStateGroupList { group });
            return grid;
        });
        empty = PosTheme.Text("No named orders are waiting.", 20, "#AEC9DE");
        empty.HorizontalOptions = LayoutOptions.Center;
        empty.VerticalOptions = LayoutOptions.Center;
        var listPlace = new Grid();
        listPlace.Add(list);
        // The empty label shares a cell with the list and overlays it; RefreshPage shows it only
        // when the current page has no rows.
        listPlace.Add(empty);
        root.Add(listPlace, 0, 3);
        status = PosTheme.Text("", 15, "#AEC9DE");
        status.LineBreakMode = LineBreakMode.WordWrap;
        root.Add(status, 0, 4);

        var pager = new Grid { ColumnSpacing = 6, HeightRequest = 37 };
        pager.ColumnDefinitions.Add(new ColumnDefinition(100));
        pager.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        pager.ColumnDefinitions.Add(new ColumnDefinition(100));
        pager.ColumnDefinitions.Add(new ColumnDefinition(48));
        pager.ColumnDefinitions.Add(new ColumnDefinition(48));
        previous = new PosButton("Previous", "slate", null, 16, () => ChangePage(-1), true);
        next = new PosButton("Next", "slate", null, 16, () => ChangePage(1), true);
        up = new PosButton("▲", "gold", null, 22, () => MoveSelection(-1), true);
        down = new PosButton("▼", "gold", null, 22, () => MoveSelection(1), true);
        range = PosTheme.Text("", 15, "#AEC9DE");
        range.HorizontalTextAlignment = TextAlignment.Center;
        range.VerticalTextAlignment = TextAlignment.Center;
        pager.Add(previous);
        pager.Add(range, 1, 0);
        pager.Add(next, 2, 0);
        pager.Add(up, 3, 0);
        pager.Add(down, 4, 0);
        root.Add(pager, 0, 5);
        // The on-screen keyboard types into the search entry and stays hidden until the Keyboard
        // button toggles it.
        keyboard = new PosTextKeyboard(search, false, 32) { IsVisible = false };
        root.Add(keyboard, 0, 6);

        var bottom = new Grid { RowSpacing = 7 };
        bottom.RowDefinitions.Add(new RowDefinition(new GridLength(50)));
        bottom.RowDefinitions.Add(new RowDefinition(new GridLength(45)));
        var actions = new Grid { ColumnSpacing = 8 };
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        actions.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Star)));
        actions.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1.3, GridUnitType.Star)));
        select = new PosButton(addingItems ? "Add items" : "Select", "green", null, 19,
            () => Choose(true), true);
        create = new PosButton("New order save by name", "blue", null, 17, () => RequestNew(), true);
        print = new PosButton("Print order", "gold", "receipt", 17,
            () => Choose(false, true), true);
        actions.Add(select);
        actions.Add(create, 1, 0);
        actions.Add(print, 2, 0);
        bottom.Add(actions);

        var secondary = new Grid { ColumnSpacing = 8 };
        secondary.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        secondary.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        secondary.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        keyboardButton = new PosButton("Keyboard", "slate", null, 16,
            () =>
            {
                keyboard.IsVisible = !keyboard.IsVisible;
                search.Focus();
            }, true);
        view = new PosButton("View items", "slate", null, 16, () => Choose(false), true);
        exit = new PosButton("Exit", "red", null, 18, () => Finish(null), true);
        secondary.Add(keyboardButton);
        secondary.Add(view, 1, 0);
        secondary.Add(exit, 2, 0);
        bottom.Add(secondary, 0, 1);
        root.Add(bottom, 0, 7);

        list.SelectionChanged += (_, _) =>
        {
            // During RefreshPage the status is left alone because RefreshPage describes the
            // selection itself once the new items are in place; Enable still runs so the buttons
            // follow the selection.
            if (!refreshing && !busy) DescribeSelection();
            Enable();
        };
        search.TextChanged += (_, _) =>
        {
            if (!busy && !closing) Filter();
        };
        search.Completed += (_, _) =>
        {
            if (!busy && !closing) Filter();
        };
        // Fills the first page before the card is shown.
        Filter();
        SetCard(root, 980, 720, false);
    }

    private static Grid Columns()
    {
        var grid = new Grid { Padding = new Thickness(12, 0), ColumnSpacing = 9 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2.7, GridUnitType.Star)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1.2, GridUnitType.Star)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1.4, GridUnitType.Star)));
        return grid;
    }

    private void Filter()
    {
        // An empty or blank search gives an empty prefix, and StartsWith with an empty prefix
        // matches every name, so all orders are listed.
        var prefix = search.Text?.Trim() ?? "";
        filtered = orders.Where(x => x.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        page = 0;
        RefreshPage();
    }

    private void RefreshPage(int selectAt = 0)
    {
        refreshing = true;
        // For example, with 23 matches on page 2 this skips 20 and takes the last 3 rows.
        visible = filtered.Skip(page * PageSize).Take(PageSize).ToArray();
        // Clearing the selection before the items are replaced keeps a row from the previous page
        // from staying selected.
        list.SelectedItem = null;
        list.ItemsSource = visible;
        // selectAt is clamped to the page, so a request for row 7 on a three-row page selects row
        // 2.
        if (visible.Length > 0) list.SelectedItem = visible[Math.Clamp(selectAt, 0, visible.Length - 1)];
        empty.IsVisible = visible.Length == 0;
        // Tells an empty order list apart from a search that matched nothing.
        empty.Text = orders.Length == 0
            ? "No named orders are waiting."
            : "No orders match this name.";
        // With 23 matches on page 2 this reads "21–23 of 23 · Page 3/3"; the page count rounds up,
        // (23 + 9) / 10 = 3.
        range.Text = filtered.Length == 0 ? "0 orders"
            : $"{page * PageSize + 1}–{page * PageSize + visible.Length} of {filtered.Length} · " +
              $"Page {page + 1}/{(filtered.Length + PageSize - 1) / PageSize}";
        refreshing = false;
        DescribeSelection();
        Enable();
        // The scroll is deferred to a later dispatch and runs only if the page is still open and
        // the same row is still selected.
        if (list.SelectedItem is Row selected)
            Dispatcher.Dispatch(() =>
            {
                if (!closing && list.SelectedItem == selected) list.ScrollTo(selected, position: Microsoft.Maui.Controls.ScrollToPosition.Start);
            });
    }

    private void DescribeSelection()
    {
        status.Text = list.SelectedItem is Row row
            ? $"Order {row.Order.Number} · {row.Order.Rows} items" +
              (addingItems ? " · Add the current items to this order." : "")
            : "Choose a saved order.";
    }

    private void Enable()
    {
        var open = !busy && !closing;
        var selected = list.SelectedItem is Row;
        select.IsEnabled = view.IsEnabled = open && selected;
        print.IsEnabled = open && selected && printOrder is not null;
        create.IsEnabled = open && allowNew;
        search.IsEnabled = list.IsEnabled = clear.IsEnabled =
            keyboardButton.IsEnabled = keyboard.IsEnabled = exit.IsEnabled = open;
        previous.IsEnabled = open && page > 0;
        next.IsEnabled = open && (page + 1) * PageSize < filtered.Length;
        // Converts the selected row into its absolute position in filtered, or -1 when nothing is
        // selected, so the arrows stop at the first and last match across all pages.
        var index = list.SelectedItem is Row row ? page * PageSize + Array.IndexOf(visible, row) : -1;
        up.IsEnabled = open && filtered.Length > 0 && index > 0;
        down.IsEnabled = open && filtered.Length > 0 && index < filtered.Length - 1;
    }

    private void ChangePage(int direction)
    {
        if (busy || closing) return;
        var target = page + direction;
        // A page is valid only if its first row exists; with 20 matches, moving from page 1 to
        // page 2 is refused because 20 >= 20.
        if (target < 0 || target * PageSize >= filtered.Length) return;
        page = target;
        RefreshPage();
    }

    private void MoveSelection(int direction)
    {
        if (busy || closing || filtered.Length == 0) return;
        var current = list.SelectedItem is Row row ? page * PageSize + Array.IndexOf(visible, row) : -1;
        // With no selection the first match is chosen. Otherwise the step is clamped to the match
        // range; for example, from absolute row 9 on page 0, down gives 10, so page 1 loads with
        // its first row selected.
        var target = Math.Clamp(current < 0 ? 0 : current + direction, 0, filtered.Length - 1);
        if (target / PageSize != page) { page = target / PageSize; RefreshPage(target % PageSize); }
        else list.SelectedItem = filtered[target];
        list.ScrollTo(filtered[target], position: Microsoft.Maui.Controls.ScrollToPosition.MakeVisible);
    }

    private async Task Choose(bool load, bool printCopy = false)
    {
        // Print is refused when no print delegate was given, even though the button is already
        // disabled in that case.
        if (busy || closing || list.SelectedItem is not Row selected ||
            (printCopy && printOrder is null)) return;
        busy = true;
        Enable();
        status.Text = "Reading saved items…";
        try
        {
            // The order is read by name alone, so the result is compared field by field with the
            // selected summary, and its line totals must add up to the summary total; any mismatch
            // is reported as a conflict instead of being used.
            var order = await read(selected.Name);
            // If the page closed during the read, the result is dropped.
            if (closing) return;
            LegacyNamedOrders.ValidateOrigin(order.Origin);
            if (order.Origin.Name != selected.Name || order.Origin.Number != selected.Order.Number ||
                order.Origin.Date != selected.Order.Date || order.Origin.Time != selected.Order.Time ||
                order.Origin.Rows != selected.Order.Rows || order.Lines.Count != selected.Order.Rows ||
                order.Lines.Sum(x => x.Priceext) != selected.Order.Total)
                throw new SaleConflictException(
                    "This order changed. Close and reopen the list to see its current items.");
            // busy is cleared first because Finish does nothing while busy is set.
            if (load) { busy = false; await Finish(order); return; }
            if (printCopy)
            {
                status.Text = await printOrder(order);
                return;
            }
            // The view path shows the formatted order in a child dialog and afterwards puts the
            // selection text back in the status line.
            await ShowChildDialogAsync(new PosTextReportPage(
                selected.Name, order.Format(), null, "Print receipt", false));
            DescribeSelection();
        }
        catch (Exception exception) when (exception is IOException or
            InvalidOperationException or ArgumentException or SaleConflictException)
        {
            // Known exception types are turned into text for the user through UserFacingMessages;
            // any other failure gets the generic message below.
            status.Text = UserFacingMessages.Text(exception.Message);
        }
        catch
        {
            status.Text = "The saved order could not be read or printed.";
        }
        finally { busy = false; Enable(); }
    }

    /// <summary>
    /// Closes with a null answer but sets CreateNewRequested first, so the caller can tell a
    /// new-order request from a plain exit.
    /// </summary>
    private async Task RequestNew()
    {
        if (busy || closing || !allowNew) return;
        CreateNewRequested = true;
        await Finish(null);
    }

    private async Task Finish(LegacyNamedOrder? result)
    {
        // The closing flag makes Finish run at most once; Enable then disables every control while
        // the page is dismissed, and the answer is set only after DismissAsync completes.
        if (closing || busy) return;
        closing = true;
        Enable();
        await DismissAsync();
        answer.TrySetResult(result);
    }

    /// <summary>
    /// Focus is deferred to a later dispatch and skipped if the page is already closing.
    /// </summary>
    protected override void OnOpened() =>
        Dispatcher.Dispatch(() => { if (!closing) search.Focus(); });
    protected override void OnClosed()
    {
        // Covers a close that does not go through Finish: the answer becomes null, and
        // TrySetResult does nothing if Finish already set it.
        if (!closing) { closing = true; answer.TrySetResult(null); }
    }
}
