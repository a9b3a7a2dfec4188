/*
 * Shows restaurant checks as grouped cards or list rows, filtered by area, table and status. Open
 * checks come from Bind, the in-progress sale from BindCurrent, and paid or cancelled checks from
 * SetHistory. Any filter change rebuilds the area tabs and control strip, then Render turns Rows
 * into group headers and card grids, and Reflow sets their columns from the scroll viewer's width.
 * The panel loads no data itself: it raises events and waits for the host to call Bind or
 * SetHistory again. History paging runs through QueueMore, which asks for the next page when the
 * list is scrolled near its end.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using OblaRo.Core;
using OblaRo.Storage;
using FontFamily = System.Windows.Media.FontFamily;
using TextBox = System.Windows.Controls.TextBox;

namespace OblaRo.Wpf;

/// <summary>
/// Users must call Bind before any checks appear; until then all lists are empty and only the
/// current sale from BindCurrent can show.
/// </summary>
internal sealed class RestaurantChecksPanel : UserControl
{
    /// <summary>
    /// Sale passed to BindCurrent; OpenRows adds it as a "current:" row only when it passes the
    /// checks there.
    /// </summary>
    private SaleSnapshot? _current;
    private IReadOnlyList<RestaurantArea> _areas = [];
    private IReadOnlyList<RestaurantTable> _tables = [];
    private IReadOnlyList<RestaurantCheckSummary> _checks = [];
    /// <summary>
    /// Holds only "paid" and "cancellation" rows, because SetHistory drops every other status.
    /// </summary>
    private IReadOnlyList<RestaurantHistoryCheck> _history = [];
    private readonly WrapPanel _areaTabs = new();
    private readonly WrapPanel _controls = new();
    private readonly ComboBox _table = new() { MinWidth = 150, MaxWidth = 240, MinHeight = 38, FontSize = 13, DisplayMemberPath = "Content" };
    private readonly StackPanel _groups = new();
    private readonly ScrollViewer _scroll = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        PanningMode = PanningMode.VerticalOnly,
        CanContentScroll = false
    };
    /// <summary>
    /// One grid per rendered group, refilled by Render so Reflow can rearrange the cards without
    /// rebuilding them.
    /// </summary>
    private readonly List<Grid> _cardGrids = [];
    private string? _area;
    private string? _selectedTable;
    private string? _historyError;
    /// <summary>
    /// One of "open", "paid", "cancellation" or "all", set by the status buttons in BuildControls.
    /// </summary>
    private string _status = "open";
    /// <summary>
    /// Status filter in effect when the current history arrived; Count shows "…" for any status
    /// this value does not cover.
    /// </summary>
    private string _historyStatus = "open";
    /// <summary>
    /// _binding mutes the table combo handler while BuildControls refills it; _narrow records
    /// whether the width was at most 760 at the last Render.
    /// </summary>
    private bool _binding, _list, _byStatus, _loaded, _more, _narrow;
    private int _columns = 1;
    /// <summary>
    /// Incremented on every Render; card click handlers capture it and ignore clicks once a newer
    /// render has replaced their card.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Keeps at most one QueueMore callback pending on the dispatcher.
    /// </summary>
    private bool _moreQueued;
    /// <summary>
    /// Holds "area|status|historyCount" from the last HistoryMoreRequested, so the same page is not
    /// requested twice.
    /// </summary>
    private string? _moreRequestKey;

    public event Action<NamedOrderLink>? CheckSelected;
    public event Action<RestaurantCheckSummary>? RenameRequested;
    public event Action<string?>? TableFilterChanged;
    public event Action<string>? StatusFilterChanged;
    public event Action<string?>? AreaFilterChanged;
    public event Action<RestaurantHistoryCheck>? HistorySelected;
    public event Action? HistoryMoreRequested;
    public event Action? HistoryRetryRequested;
    public event Action? CurrentSelected;
    public event Action? CurrentRenameRequested;

    public string StatusFilter => _status;
    public string? SelectedArea => _area;
    public string? SelectedTable => _selectedTable;

    /// <summary>
    /// Builds four rows: area tabs, the control strip, the scrolling group list in the star row,
    /// and a fixed hint line.
    /// </summary>
    public RestaurantChecksPanel()
    {
        RestaurantPalette.Apply(this);
        Tag = "FixedScale";
        FontFamily = new FontFamily("Segoe UI");
        Background = RestaurantPalette.Background;
        MainWindow.PaintEditor(_table);
        var root = new Grid();
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _areaTabs.Margin = new Thickness(0, 0, 0, 10); Ui.Put(root, _areaTabs, 0);
        _controls.Margin = new Thickness(0, 0, 0, 10); Ui.Put(root, _controls, 1);
        _scroll.Content = _groups; Ui.Put(root, _scroll, 2);
        var hint = Label("All dates · Paid and cancelled checks open as saved receipts.", 12, RestaurantPalette.Theme.Muted);
        hint.Margin = new Thickness(0, 10, 0, 0); Ui.Put(root, hint, 3);
        Content = root;
        // A table pick filters locally, re-renders, returns to the top, and only then tells the
        // host through TableFilterChanged.
        _table.SelectionChanged += (_, _) =>
        {
            // BuildControls clears and refills the combo, which raises SelectionChanged; without
            // this guard that would overwrite _selectedTable and re-render midway.
            if (_binding) return;
            _selectedTable = (_table.SelectedItem as ComboBoxItem)?.Tag as string;
            Render();
            _scroll.ScrollToTop();
            TableFilterChanged?.Invoke(_selectedTable);
        };
        // The column count comes from the scroll viewer's width, so both the control's size and
        // the viewer's size trigger Reflow.
        SizeChanged += (_, _) => Reflow();
        _scroll.SizeChanged += (_, _) => Reflow();
        // Scrolling, becoming visible or becoming enabled can each make a history page request
        // possible, so each one re-checks.
        _scroll.ScrollChanged += (_, _) => QueueMore();
        IsVisibleChanged += (_, _) => QueueMore();
        IsEnabledChanged += (_, _) => QueueMore();
    }

    /// <summary>
    /// Copies the lists, keeps the current area if it still exists or else takes the first area
    /// (null when there are none), and keeps the history as it is.
    /// </summary>
    public void Bind(IReadOnlyList<RestaurantArea> areas, IReadOnlyList<RestaurantTable> tables,
        IReadOnlyList<RestaurantCheckSummary> checks, string? selectedTable = null)
    {
        _areas = areas.ToArray(); _tables = tables.ToArray(); _checks = checks.ToArray();
        if (_area is null || !_areas.Any(x => x.Id == _area)) _area = _areas.FirstOrDefault()?.Id;
        _selectedTable = selectedTable is not null && _tables.Any(x => x.Id == selectedTable) ? selectedTable : null;
        // A kept table pulls the area along: if table "t5" is in area "patio" while "bar" was
        // selected, the area becomes "patio".
        if (_selectedTable is not null) _area = _tables.First(x => x.Id == _selectedTable).AreaId;
        BuildAreas(); BuildControls(); Render();
    }

    /// <summary>
    /// An unknown id becomes null, meaning all areas. An unchanged area returns before anything
    /// resets; otherwise the table pick and the loaded history are dropped, because they belong to
    /// the old filter.
    /// </summary>
    public void SetArea(string? areaId)
    {
        var next = areaId is not null && _areas.Any(x => x.Id == areaId) ? areaId : null;
        if (next == _area) return;
        _area = next; _selectedTable = null;
        ClearHistory();
        BuildAreas(); BuildControls(); Render(); _scroll.ScrollToTop();
    }

    /// <summary>
    /// Controls are rebuilt as well as cards because the "open" button's count includes the current
    /// sale.
    /// </summary>
    public void BindCurrent(SaleSnapshot? sale)
    {
        _current = sale;
        BuildControls();
        Render();
    }

    /// <summary>
    /// Records _status as _historyStatus, so Count knows which statuses these rows cover.
    /// </summary>
    public void SetHistory(IReadOnlyList<RestaurantHistoryCheck> checks, bool loaded, string? error = null, bool hasMore = false)
    {
        _history = checks.Where(x => x.Status is "paid" or "cancellation").ToArray();
        _historyStatus = _status; _loaded = loaded; _historyError = error; _more = hasMore;
        BuildControls(); Render();
    }

    /// <summary>
    /// Resetting _moreRequestKey matters: after a clear, a new load can produce the same key again,
    /// such as "bar|paid|0", and would otherwise be skipped.
    /// </summary>
    private void ClearHistory()
    {
        _history = [];
        _loaded = false;
        _historyError = null;
        _more = false;
        _moreRequestKey = null;
    }

    /// <summary>
    /// Each tab shows the number of tables in its area, not the number of checks. A click calls
    /// SetArea and then raises AreaFilterChanged, even when SetArea returned early because the area
    /// was already selected.
    /// </summary>
    private void BuildAreas()
    {
        _areaTabs.Children.Clear();
        foreach (var x in _areas)
        {
            string id = x.Id;
            var tab = ActionButton($"{x.Name}  {_tables.Count(t => t.AreaId == id)}", () => { SetArea(id); AreaFilterChanged?.Invoke(id); }, _area == id);
            _areaTabs.Children.Add(tab);
        }
    }

    /// <summary>
    /// Rebuilds the table combo for the current area, the status buttons with their counts, and the
    /// grouping and view toggles; _binding is held true for the whole rebuild.
    /// </summary>
    private void BuildControls()
    {
        _binding = true;
        // _table is reused across rebuilds, and a WPF element can have only one logical parent, so
        // it must leave its old StackPanel before it joins a new one.
        if (_table.Parent is Panel old) old.Children.Remove(_table);
        _controls.Children.Clear(); _table.Items.Clear();
        _table.Items.Add(new ComboBoxItem { Content = "All", Tag = null });
        foreach (var x in _tables.Where(x => _area is null || x.AreaId == _area))
            _table.Items.Add(new ComboBoxItem { Content = x.Name, Tag = x.Id });
        // Falls back to "All" when the selected table is not among the listed tables.
        _table.SelectedItem = _table.Items.Cast<ComboBoxItem>().FirstOrDefault(x => x.Tag as string == _selectedTable) ?? _table.Items[0];
        var tableControl = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 6) };
        var tableLabel = Label("Table", 12, RestaurantPalette.Theme.Muted);
        tableLabel.VerticalAlignment = System.Windows.VerticalAlignment.Center; tableLabel.Margin = new Thickness(0, 0, 8, 0);
        tableControl.Children.Add(tableLabel); tableControl.Children.Add(_table);
        _controls.Children.Add(tableControl);
        // Clicking the active status does nothing. Any other status clears the history, because it
        // was loaded for the old status, re-renders, and then raises StatusFilterChanged.
        foreach (var key in new[] { "open", "paid", "cancellation", "all" })
        {
            string selected = key, count = Count(key);
            _controls.Children.Add(ActionButton($"{Caption(key)}  {count}", () =>
            {
                if (_status == selected) return;
                _status = selected;
                ClearHistory();
                BuildControls();
                Render();
                _scroll.ScrollToTop();
                StatusFilterChanged?.Invoke(selected);
            }, _status == key));
        }
        var grouping = Label("Group by", 12, RestaurantPalette.Theme.Muted);
        grouping.Margin = new Thickness(10, 10, 6, 0);
        _controls.Children.Add(grouping);
        // Grouping and view toggles change only the local layout and raise no event.
        _controls.Children.Add(ActionButton("Table", () => { _byStatus = false; BuildControls(); Render(); }, !_byStatus));
        _controls.Children.Add(ActionButton("Status", () => { _byStatus = true; BuildControls(); Render(); }, _byStatus));
        _controls.Children.Add(ActionButton("▦", () => { _list = false; BuildControls(); Render(); }, !_list, "Grid view"));
        _controls.Children.Add(ActionButton("☷", () => { _list = true; BuildControls(); Render(); }, _list, "List view"));
        _binding = false;
    }

    private bool InScope(string area, string table) =>
        (_area is null || area == _area) && (_selectedTable is null || table == _selectedTable);

    /// <summary>
    /// The open count is always known. Other counts show "…" until history has loaded without error
    /// under a covering status. With history loaded for "paid", both Count("cancellation") and
    /// Count("all") give "…". With 3 open and 5 closed rows under "all" and more pages pending, the
    /// result is "8+".
    /// </summary>
    private string Count(string status)
    {
        var open = OpenRows().Count();
        if (status == "open") return open.ToString(CultureInfo.InvariantCulture);
        if (!_loaded || !string.IsNullOrEmpty(_historyError) || (_historyStatus != "all" && _historyStatus != status))
            return "…";
        var closed = _history.Count(x => InScope(CurrentArea(x.Restaurant), x.Restaurant.TableId) && (status == "all" || x.Status == status));
        return ((status == "all" ? open : 0) + closed).ToString(CultureInfo.InvariantCulture) + (_more ? "+" : "");
    }

    /// <summary>
    /// Open rows appear for "open" and "all"; history rows are added for any other status once
    /// loaded. A history key is prefixed with its status, such as "paid:" plus the id.
    /// </summary>
    private IEnumerable<Row> Rows()
    {
        if (_status is "open" or "all")
            foreach (var row in OpenRows()) yield return row;
        if (_loaded && _status != "open")
            foreach (var x in _history.Where(x => InScope(CurrentArea(x.Restaurant), x.Restaurant.TableId)
                                                  && (_status == "all" || x.Status == _status)))
                yield return new Row(x.Status + ":" + x.Id, x.Status, x.Restaurant.TableId, TableName(x.Restaurant),
                    CurrentArea(x.Restaurant), x.Restaurant.CheckName, x.Items, x.Total, x.At, null, x);
    }

    /// <summary>
    /// The current sale counts only when its header status is "Open", it has restaurant info and is
    /// in scope, and it has a line with Borrador 0 not removed by edit, or an attached order.
    /// </summary>
    private IEnumerable<Row> OpenRows()
    {
        var current = _current;
        var included = current?.Header.Status == "Open"
            && current.Header.Restaurant is { } currentTable
            && InScope(CurrentArea(currentTable), currentTable.TableId)
            && (current.Lines.Any(x => x.Borrador == 0 && !x.ModifierRemovedByEdit) || current.Header.Order is not null);
        // Its total is SaleTips.Include applied to Pos01Calculator.UnpaidTotals of its lines; its
        // time is the order's creation time, or the sale header's when there is no order.
        if (included && current?.Header.Restaurant is { } restaurant)
            yield return new Row("current:" + current.Header.SaleId, "open", restaurant.TableId,
                TableName(restaurant), CurrentArea(restaurant), restaurant.CheckName,
                current.Lines.Count(x => x.Borrador == 0 && !x.ModifierRemovedByEdit),
                SaleTips.Include(current, Pos01Calculator.UnpaidTotals(current.Lines)).Total,
                current.Header.Order?.CreatedAt ?? current.Header.CreatedAt, null, null);
        // When the current sale is shown, a summary with the same order id is skipped so the check
        // appears once. With no attached order, the id compared is null and every summary is kept.
        foreach (var x in _checks.Where(x => InScope(CurrentArea(x.Restaurant), x.Restaurant.TableId)
                                             && (!included || x.Order.Id != current?.Header.Order?.Id)))
            yield return new Row("open:" + x.Order.Id, "open", x.Restaurant.TableId, TableName(x.Restaurant),
                CurrentArea(x.Restaurant), x.Restaurant.CheckName, x.ItemCount, x.Total, x.Order.CreatedAt, x, null);
    }

    /// <summary>
    /// The area from the latest table list takes precedence over the one stored on the order, so a
    /// moved table shows under its new area; the stored value is used only for unknown tables.
    /// </summary>
    private string CurrentArea(RestaurantOrderInfo table) => _tables.FirstOrDefault(x => x.Id == table.TableId)?.AreaId ?? table.AreaId;

    private string TableName(RestaurantOrderInfo table) => _tables.FirstOrDefault(x => x.Id == table.TableId)?.Name ?? table.TableName;

    /// <summary>
    /// Each call starts a new generation, so clicks on cards from earlier renders are ignored.
    /// Status groups are sorted open, paid, then others. Table groups are keyed by table id, or by
    /// stored table name when the id is empty, and sorted by name, ignoring case.
    /// </summary>
    private void Render()
    {
        _generation++;
        _groups.Children.Clear(); _cardGrids.Clear();
        _narrow = AvailableWidth <= 760;
        var rows = Rows().ToArray();
        if (_list && !_narrow) _groups.Children.Add(ListColumns());
        foreach (var group in _byStatus
            ? rows.GroupBy(x => x.Status).OrderBy(x => x.Key == "open" ? 0 : x.Key == "paid" ? 1 : 2)
            : rows.GroupBy(x => x.TableId.Length > 0 ? "table:" + x.TableId : "unassigned:" + x.TableName).OrderBy(x => x.First().TableName, StringComparer.CurrentCultureIgnoreCase))
        {
            var first = group.First();
            string heading = _byStatus ? Caption(first.Status) : first.TableName;
            var panel = new DockPanel();
            var count = Label($"{group.Count()} checks", 12, RestaurantPalette.Theme.Muted);
            count.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; DockPanel.SetDock(count, Dock.Right);
            panel.Children.Add(count);
            panel.Children.Add(Label(heading + (_byStatus ? "" : "  · " + (_areas.FirstOrDefault(a => a.Id == first.AreaId)?.Name ?? "")), 14, RestaurantPalette.Theme.Text, true));
            _groups.Children.Add(new Border { Child = panel, Background = RestaurantPalette.Panel, BorderBrush = RestaurantPalette.Edge, BorderThickness = new Thickness(3, 0, 0, 0), CornerRadius = new CornerRadius(3), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 10) });
            var grid = new Grid(); foreach (var row in group) grid.Children.Add(CheckCard(row)); _cardGrids.Add(grid); _groups.Children.Add(grid);
        }
        // The empty message appears only when the result is final: for "open", or when history has
        // fully loaded with no error. For example, "paid" with a table picked gives "No paid
        // checks in this table."
        if (rows.Length == 0 && (_status == "open" || (_loaded && !_more && string.IsNullOrEmpty(_historyError))))
            _groups.Children.Add(Label("No " + (_status == "all" ? "" : Caption(_status).ToLowerInvariant() + " ") + "checks in this " + (_selectedTable is null ? "area." : "table."), 15, RestaurantPalette.Theme.Muted));
        // For history statuses, an error shows with a Retry button; otherwise "Loading checks…"
        // stays while nothing has loaded or more pages remain.
        if (_status != "open")
        {
            if (!string.IsNullOrEmpty(_historyError))
            {
                _groups.Children.Add(Label(_historyError, 15, "#FFBDC8"));
                _groups.Children.Add(ActionButton("Retry", () => HistoryRetryRequested?.Invoke()));
            }
            else if (!_loaded || _more)
                _groups.Children.Add(Label("Loading checks…", 15, RestaurantPalette.Theme.Muted));
        }
        // QueueMore runs after the cards are built, because a short list may already leave the end
        // in view and need the next page.
        Reflow();
        QueueMore();
    }

    /// <summary>
    /// Requests are combined into one callback at Loaded priority, which runs after layout, so the
    /// scroll measurements reflect the new content.
    /// </summary>
    private void QueueMore()
    {
        if (_moreQueued) return;
        _moreQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            _moreQueued = false;
            if (!IsVisible || !IsEnabled || !_loaded || !_more || _status == "open" || !string.IsNullOrEmpty(_historyError)
                || HistoryMoreRequested is null) return;
            // Requests only within 150 px of the end: offset 400 plus viewport 500 plus 150 is
            // 1050, which is not below an extent of 1000, so it requests.
            if (_scroll.VerticalOffset + _scroll.ViewportHeight + 150 < _scroll.ExtentHeight) return;
            // The key includes the history count, so a new page with more rows allows the next
            // request, while a repeat at the same count is skipped.
            string request = _area + "|" + _status + "|" + _history.Count;
            if (_moreRequestKey == request) return;
            _moreRequestKey = request;
            HistoryMoreRequested();
        });
    }

    /// <summary>
    /// Clamped to at least 1 so the column math stays positive before the viewer has been measured.
    /// </summary>
    private double AvailableWidth => Math.Max(1, _scroll.ActualWidth - SystemParameters.VerticalScrollBarWidth - 2);

    /// <summary>
    /// List mode uses different card layouts for narrow and wide widths, so crossing 760 px needs a
    /// full Render. Render stores _narrow before calling back here, so this does not loop.
    /// </summary>
    private void Reflow()
    {
        bool narrow = AvailableWidth <= 760;
        if (_list && narrow != _narrow) { Render(); return; }
        // Cards take 220 px including a 10 px gap that the last column drops. At 650 px, floor(660
        // / 220) gives 3 columns.
        _columns = _list ? 1 : Math.Max(1, (int)Math.Floor((AvailableWidth + 10) / 220));
        foreach (var grid in _cardGrids)
        {
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();
            for (int i = 0; i < _columns; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Rounds the row count up: 7 cards in 3 columns need 3 rows.
            for (int i = 0; i < (grid.Children.Count + _columns - 1) / _columns; i++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < grid.Children.Count; i++)
            {
                // Cards fill the grid row by row. Every column except the last keeps a 10 px right
                // margin, so the gaps come out even.
                Grid.SetRow(grid.Children[i], i / _columns);
                Grid.SetColumn(grid.Children[i], i % _columns);
                ((FrameworkElement)grid.Children[i]).Margin = new Thickness(0, 0, i % _columns == _columns - 1 ? 0 : 10, 10);
            }
        }
    }

    /// <summary>
    /// Both list modes, and actionable cards (open summaries and the current sale), reserve 52 px
    /// on the right. That space holds the rename button and lines list rows up with the ListColumns
    /// header.
    /// </summary>
    private UIElement CheckCard(Row row)
    {
        var generation = _generation;
        var outer = new Grid();
        bool actionable = row.Open is not null || row.Key.StartsWith("current:", StringComparison.Ordinal);
        var grid = new Grid { Margin = new Thickness(12, 12, _list || actionable ? 52 : 12, 12) };
        var status = StatusBadge(row.Status);
        var info = new StackPanel();
        info.Children.Add(Label(row.Name, 16, RestaurantPalette.Theme.Text, true));
        info.Children.Add(Label(row.TableName, 12, RestaurantPalette.Theme.Muted));
        var timeStack = new StackPanel();
        timeStack.Children.Add(Label(row.Status == "open" ? "Created" : row.Status == "paid" ? "Paid" : "Cancelled", 11, RestaurantPalette.Theme.Muted));
        // A default timestamp shows "Date unavailable"; any other is shown in local time in a
        // fixed invariant format.
        timeStack.Children.Add(Label(row.At != default ? row.At.ToLocalTime().ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture) : "Date unavailable", 12, RestaurantPalette.Theme.Muted));
        var items = Label($"{row.Items} items", 11, RestaurantPalette.Theme.Muted);
        var total = Label(Ui.Money(row.Total), 18, RestaurantPalette.Theme.Text, true);
        var action = Label(row.Status == "open" ? "Open check" : "View receipt", 11, RestaurantPalette.Theme.ColorsFor("blue").Edge);
        if (_list && !_narrow)
        {
            AddListColumns(grid);
            UIElement[] cells = [status, info, timeStack, items, total, action];
            for (int i = 0; i < cells.Length; i++) { Ui.Put(grid, cells[i], 0, i); ((FrameworkElement)cells[i]).Margin = new Thickness(0, 0, 12, 0); if (i >= 3) ((FrameworkElement)cells[i]).HorizontalAlignment = System.Windows.HorizontalAlignment.Right; }
        }
        else if (_list)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int i = 0; i < 3; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Ui.Put(grid, status, 0, 0); Ui.Put(grid, total, 0, 1);
            Ui.Put(grid, info, 1, 0); Ui.Put(grid, items, 1, 1);
            Ui.Put(grid, timeStack, 2, 0); Ui.Put(grid, action, 2, 1);
        }
        else
        {
            for (int i = 0; i < 6; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            UIElement[] cells = [status, info, timeStack, items, total, action];
            for (int i = 0; i < cells.Length; i++) { Ui.Put(grid, cells[i], i, 0); ((FrameworkElement)cells[i]).Margin = new Thickness(0, 0, 0, 6); }
        }
        // Ignores a click from a card a newer Render has replaced, then raises the event matching
        // the row kind: summary, history, or current sale.
        void PerformCardAction()
        {
            if (generation != _generation) return;
            if (row.Open is { } open) CheckSelected?.Invoke(open.Order);
            else if (row.Closed is { } history) HistorySelected?.Invoke(history);
            else if (row.Key.StartsWith("current:", StringComparison.Ordinal)) CurrentSelected?.Invoke();
        }
        var button = PlainButton(grid, PerformCardAction);
        // The card is disabled when nobody listens to the event its click would raise.
        button.IsEnabled = row.Open is not null ? CheckSelected is not null : row.Closed is not null ? HistorySelected is not null : CurrentSelected is not null;
        button.MinHeight = _list ? 88 : 202;
        AutomationProperties.SetName(button, row.Name + ", " + row.TableName
            + (row.Key.StartsWith("current:", StringComparison.Ordinal) ? ", Current" : "") + ", " + Caption(row.Status));
        outer.Children.Add(button);
        // The rename icon is a separate button laid over the card's top right, so clicking it does
        // not reach the card's own button.
        if (row.Open is not null || row.Key.StartsWith("current:", StringComparison.Ordinal))
        {
            var rename = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M15,5 L19,9 M4,20 L8,19 L20,7 C22,3 18,1 16,3 L4,15 Z"),
                Stroke = RestaurantPalette.Ink, StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round, Width = 21, Height = 21, Stretch = Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // Rechecks the generation like the card click, then renames either the summary or the
            // current sale.
            void PerformRename()
            {
                if (generation != _generation) return;
                if (row.Open is not null) RenameRequested?.Invoke(row.Open);
                else CurrentRenameRequested?.Invoke();
            }
            var renameButton = PlainButton(rename, PerformRename);
            renameButton.IsEnabled = row.Open is not null ? RenameRequested is not null : CurrentRenameRequested is not null;
            renameButton.Width = 36; renameButton.Height = 36;
            renameButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            renameButton.VerticalAlignment = _list ? System.Windows.VerticalAlignment.Center : System.Windows.VerticalAlignment.Top;
            renameButton.Margin = new Thickness(0, 8, 8, 0);
            AutomationProperties.SetName(renameButton, "Change name of " + row.Name);
            outer.Children.Add(renameButton);
        }
        return outer;
    }

    /// <summary>
    /// Header row built with the same column widths and the same 12 px and 52 px side margins as
    /// wide list cards, so the headers sit over their cells.
    /// </summary>
    private static UIElement ListColumns()
    {
        var grid = new Grid { Margin = new Thickness(12, 8, 52, 10) };
        AddListColumns(grid);
        var headers = new[] { "Status", "Check / Table", "Date & time", "Items", "Total", "Action" };
        for (int i = 0; i < headers.Length; i++) Ui.Put(grid, Label(headers[i], 12, RestaurantPalette.Theme.Muted, true), 0, i);
        return grid;
    }

    private static void AddListColumns(Grid grid)
    {
        // Six columns: fixed widths for status, date, items and action, with two star columns
        // sharing the rest.
        foreach (var width in new[] { new GridLength(92), new GridLength(1, GridUnitType.Star), new GridLength(156), new GridLength(62), new GridLength(1, GridUnitType.Star), new GridLength(85) })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
    }

    /// <summary>
    /// Any value other than the three named statuses is captioned "All".
    /// </summary>
    private static string Caption(string status) => status switch
    {
        "open" => "Open", "paid" => "Paid", "cancellation" => "Cancellation", _ => "All"
    };

    private static TextBlock Label(string text, double size, string color, bool bold = false) => new()
    {
        Text = text, FontFamily = new FontFamily("Segoe UI"), FontSize = size,
        Foreground = Ui.Brush(color), FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap, VerticalAlignment = System.Windows.VerticalAlignment.Center
    };

    /// <summary>
    /// Any status other than "paid" or "cancellation" gets the open colors.
    /// </summary>
    private static Border StatusBadge(string status) => new()
    {
        Child = Label(Caption(status), 11, status == "paid" ? "#A5EBC9" : status == "cancellation" ? "#FFBDC8" : "#A9E5FF", true),
        Padding = new Thickness(8, 3, 8, 3), CornerRadius = new CornerRadius(12),
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        Background = Ui.Brush(status == "paid" ? "#163D30" : status == "cancellation" ? "#513139" : "#183F54")
    };

    /// <summary>
    /// The accessible name replaces the caption for symbol-only buttons, such as the grid and list
    /// view toggles.
    /// </summary>
    private static Button ActionButton(string caption, Action action, bool selected = false, string? accessible = null)
    {
        var text = Label(caption, 13, RestaurantPalette.Theme.Text, true);
        text.Margin = new Thickness(12, 6, 12, 6);
        var button = PlainButton(text, action);
        button.MinHeight = 38; button.Margin = new Thickness(0, 0, 6, 6);
        if (selected) { button.Background = RestaurantPalette.Selection; button.BorderBrush = Ui.Brush(RestaurantPalette.Theme.ColorsFor("blue").Edge); }
        AutomationProperties.SetName(button, accessible ?? caption);
        return button;
    }

    /// <summary>
    /// Replaces the default template with a Border named "Surface". Its background, brush and
    /// thickness are bound to the button's own values, so values set on the button, such as
    /// ActionButton's selection color, still show.
    /// </summary>
    private static Button PlainButton(UIElement content, Action action)
    {
        var button = new Button
        {
            Content = content,
            FontFamily = new FontFamily("Segoe UI"), Background = Ui.Brush(RestaurantPalette.Theme.Keys.Middle),
            BorderBrush = RestaurantPalette.Edge, BorderThickness = new Thickness(1), Padding = new Thickness(0),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch
        };
        var visual = new FrameworkElementFactory(typeof(Border)) { Name = "Surface" };
        visual.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        foreach (var property in new[] { Border.BackgroundProperty, Border.BorderBrushProperty, Border.BorderThicknessProperty })
            visual.SetBinding(property, new System.Windows.Data.Binding(property.Name) { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        visual.AppendChild(presenter);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = visual };
        // The pressed trigger comes after the hover trigger, so it wins while both are true and a
        // pressed button shows the selection color.
        foreach (var trigger in new[] { (UIElement.IsMouseOverProperty, RestaurantPalette.Theme.ColumnBottom),
                (System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, RestaurantPalette.Theme.Selection) })
        {
            var t = new Trigger { Property = trigger.Item1, Value = true };
            t.Setters.Add(new Setter(Border.BackgroundProperty, Ui.Brush(trigger.Item2), "Surface"));
            template.Triggers.Add(t);
        }
        // Keyboard focus gives a 2 px blue border, because the custom template has no default
        // focus visual.
        var focusTrigger = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focusTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, Ui.Brush(RestaurantPalette.Theme.ColorsFor("blue").Edge), "Surface"));
        focusTrigger.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "Surface"));
        template.Triggers.Add(focusTrigger);
        button.Template = template;
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Open is set only for summary rows and Closed only for history rows; the current sale has
    /// neither and is known by its "current:" key prefix.
    /// </summary>
    private record Row(string Key, string Status, string TableId, string TableName, string AreaId,
        string Name, int Items, decimal Total, DateTimeOffset At, RestaurantCheckSummary? Open,
        RestaurantHistoryCheck? Closed);
}
