/*
 * Shows a touch-oriented restaurant menu: a search field with an optional on-screen keyboard, a
 * scrolling grid of item tiles, a vertical section rail and a department rail. It loads no data
 * itself; it raises FilterRequested and PageRequested, and the host answers with Bind or
 * ReportPageFailure, tagging each reply with a generation number so older replies are dropped.
 * Bind stores pages of up to 16 products by page number, updates the estimated item count and
 * trims pages far from view. RenderItems then creates tiles only for rows near the viewport,
 * places them on a Canvas, shows placeholders for products not yet loaded and asks for the topmost
 * missing page. Rendering and menu reveal run as coalesced Dispatcher callbacks at Loaded
 * priority, and tile presses go through ModifierDetailPress, which chooses between selecting an
 * item and opening its detail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.Core;

namespace OblaRo.Wpf;

/// <summary>
/// After Dispose, Bind, ReportPageFailure, the queued render and reveal callbacks and all button
/// actions return early.
/// </summary>
internal sealed class RestaurantCatalogPanel : UserControl, IDisposable
{
    static readonly FontFamily RestaurantFont = new("Segoe UI");
    /// <summary>
    /// Built once and shared by every button that MenuButton creates: menu rails, keyboard keys,
    /// retry and item tiles.
    /// </summary>
    static readonly ControlTemplate StableCatalogButton = CreateStableCatalogButton();
    /// <summary>
    /// Used as the spacing both between tile columns and between tile rows.
    /// </summary>
    private const double TileGap = 8;
    /// <summary>
    /// Subtracted from the viewport width so tiles do not run under the always-visible scrollbar;
    /// it is also the outer margin of the root grid.
    /// </summary>
    private const double ScrollbarGap = 10;
    private const double MinimumTileHeight = 92;
    /// <summary>
    /// Sets the column count: each column needs this width plus one TileGap.
    /// </summary>
    private const double MinimumTileWidth = 150;
    /// <summary>
    /// Only grows while the item set stays the same, so tiles keep one height as pages arrive; it
    /// drops back to MinimumTileHeight whenever items are reset.
    /// </summary>
    private double _tileHeight = MinimumTileHeight;
    /// <summary>
    /// NaN forces a measurement on the next render.
    /// </summary>
    private double _measuredTileWidth = double.NaN;
    /// <summary>
    /// Set whenever a page arrives, so the next render measures the new product names.
    /// </summary>
    private bool _measureTileNames = true;
    /// <summary>
    /// Arguments are department, section and search text.
    /// </summary>
    public event Action<int, int, string>? FilterRequested;
    /// <summary>
    /// Arguments are generation, the page wanted, and the first and last pages currently in view.
    /// </summary>
    public event Action<long, int, int, int>? PageRequested;
    public event Action<PosProduct>? ProductSelected;
    public event Action<PosProduct>? ItemDetailRequested;
    public event Action<RestaurantCatalogAction>? PlacementRequested;
    /// <summary>
    /// If this is null or returns null, Price falls back to the product's unit price with two
    /// decimals in invariant culture.
    /// </summary>
    public Func<PosProduct, string>? PriceText { get; set; }

    /// <summary>
    /// Returns false while loading or while tiles still await replacement, so a press on a stale
    /// tile is not confirmed; a match needs both id and barcode in some cached page.
    /// </summary>
    public bool ContainsProduct(int id, string barcode)
    {
        return !_disposed && !_loading && !_replaceTiles &&
            _pages.Values.SelectMany(page => page.Products)
                .Any(product => product.Id == id && product.Barcode == barcode);
    }

    /// <summary>
    /// Same as Ui.Text but in the restaurant font.
    /// </summary>
    private static TextBlock Text(string value, double size = 14, bool bold = false,
        string resource = "Ink")
    {
        var text = Ui.Text(value, size, bold, resource);
        text.FontFamily = RestaurantFont;
        return text;
    }
    /// <summary>
    /// Also sets the font on TextBlocks that are direct children of a panel content, which would
    /// otherwise keep their own font.
    /// </summary>
    private static Button Button(string caption, Action action, string tone = "slate",
        string? icon = null, double size = 14)
    {
        var button = Ui.Button(caption, action, tone, icon, size);
        button.FontFamily = RestaurantFont;
        if (button.Content is Panel content)
            foreach (var item in content.Children.OfType<TextBlock>())
                item.FontFamily = RestaurantFont;
        return button;
    }

    /// <summary>
    /// Builds a Grid holding a RoundedSurface named "Surface" around the content, with a thin
    /// indeterminate progress bar laid over its bottom edge that shows only while
    /// Ui.WorkingProperty is true.
    /// </summary>
    private static ControlTemplate CreateStableCatalogButton()
    {
        var surface = new FrameworkElementFactory(typeof(RoundedSurface), "Surface");
        // The "(0)" path with the attached property as parameter reads Ui.CornerRadiusProperty
        // from the button the template is applied to.
        surface.SetBinding(Border.CornerRadiusProperty,
            new Binding { RelativeSource = RelativeSource.TemplatedParent,
                Path = new PropertyPath("(0)", Ui.CornerRadiusProperty) });
        // Each Border property is bound by name, which works because Control has properties of the
        // same names.
        foreach (var property in new[] { Border.BackgroundProperty, Border.BorderBrushProperty,
            Border.BorderThicknessProperty, Border.PaddingProperty })
            surface.SetBinding(property, new Binding(property.Name)
                { RelativeSource = RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetBinding(ContentPresenter.ContentProperty,
            new Binding("Content") { RelativeSource = RelativeSource.TemplatedParent });
        presenter.SetBinding(ContentPresenter.HorizontalAlignmentProperty,
            new Binding("HorizontalContentAlignment")
            { RelativeSource = RelativeSource.TemplatedParent });
        presenter.SetBinding(ContentPresenter.VerticalAlignmentProperty,
            new Binding("VerticalContentAlignment")
            { RelativeSource = RelativeSource.TemplatedParent });
        presenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        surface.AppendChild(presenter);
        var frame = new FrameworkElementFactory(typeof(Grid));
        frame.AppendChild(surface);
        var progress = new FrameworkElementFactory(typeof(ProgressBar), "ActionProgress");
        progress.SetValue(VisibilityProperty, Visibility.Collapsed);
        progress.SetValue(ProgressBar.IsIndeterminateProperty, true);
        progress.SetValue(HeightProperty, 4.0);
        progress.SetValue(MarginProperty, new Thickness(5));
        progress.SetValue(VerticalAlignmentProperty, VerticalAlignment.Bottom);
        // Not hit-testable, so presses on the bar still reach the button.
        progress.SetValue(IsHitTestVisibleProperty, false);
        progress.SetBinding(Control.ForegroundProperty,
            new Binding("Foreground") { RelativeSource = RelativeSource.TemplatedParent });
        progress.SetValue(AutomationProperties.NameProperty, "Processing");
        frame.AppendChild(progress);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = frame };
        // Keyboard focus and pressing both turn the surface border to the accent colour; the
        // trigger setter replaces the bound border brush while it holds.
        foreach (var property in new[] { UIElement.IsKeyboardFocusedProperty,
            ButtonBase.IsPressedProperty })
        {
            var trigger = new Trigger { Property = property, Value = true };
            trigger.Setters.Add(new Setter(Border.BorderBrushProperty,
                RestaurantPalette.Accent, "Surface"));
            template.Triggers.Add(trigger);
        }
        var working = new Trigger { Property = Ui.WorkingProperty, Value = true };
        working.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible,
            "ActionProgress"));
        template.Triggers.Add(working);
        return template;
    }

    /// <summary>
    /// MaxLength 60 matches the cap the touch keyboard applies, since MaxLength limits only typed
    /// input, not text set from code.
    /// </summary>
    private readonly TextBox _search = new()
    { MaxLength = 60, FontSize = 14, BorderThickness = new Thickness(0),
      Background = Brushes.Transparent, Foreground = RestaurantPalette.Ink,
      Padding = new Thickness(4), VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Its Height is set in RenderItems from the item count, which gives the scroll viewer its full
    /// extent even though only nearby tiles exist.
    /// </summary>
    private readonly Canvas _items = new() { VerticalAlignment = VerticalAlignment.Top };
    private readonly ScrollViewer _viewport;
    private readonly ScrollViewer _sectionsViewport;
    private readonly ScrollViewer _departmentsViewport;
    private readonly StackPanel _sections = new();
    private readonly StackPanel _keyboard = new();
    private readonly Grid _departments = new() { HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// Rows are given first, then columns; the second column's width of 150 is replaced by
    /// SizeMenus.
    /// </summary>
    private readonly PosGrid _catalog = Ui.Grid("Auto,*", "*,150", TileGap, -1);
    private readonly PosGrid _retry = Ui.Grid("Auto", "*,Auto", TileGap, -1);
    private readonly ModifierDetailPress _press;
    private readonly TextBlock _failure = Text("Items could not be loaded.", 12, resource: "Ink");
    private readonly TextBlock _empty = Text("No items in this menu.", 16, resource: "Muted");
    /// <summary>
    /// Item index = page × 16 + position within the page.
    /// </summary>
    private readonly Dictionary<int, RestaurantProductPage> _pages = [];
    /// <summary>
    /// Keyed by item index and holding only tiles near the viewport.
    /// </summary>
    private readonly Dictionary<int, Tile> _tiles = [];
    /// <summary>
    /// Both maps are filled by CreateTile and emptied per button by RemoveTile.
    /// </summary>
    private readonly Dictionary<Button, PosProduct> _products = [];
    private readonly Dictionary<Button, TextBlock> _prices = [];
    private readonly Button _menuAdd, _sectionAdd, _itemAdd;
    private RestaurantCatalogTree _tree =
        new([], []);
    /// <summary>
    /// _span is the number of item slots laid out: the exact count once the last page is known,
    /// otherwise one page beyond the highest page seen. _columns is the column count of the
    /// previous layout.
    /// </summary>
    private int _department, _section, _columns = 1, _span;
    /// <summary>
    /// Pages covering the rendered range, set by RenderItems and used by Bind to decide which pages
    /// to keep.
    /// </summary>
    private int _firstPage, _lastPage;
    /// <summary>
    /// _end is the exact item count once a page without HasMore arrives; _pending is a requested
    /// page not yet answered; _failed is a page whose load failed, which blocks automatic requests
    /// for it until Retry or a successful Bind.
    /// </summary>
    private int? _end, _pending, _failed;
    /// <summary>
    /// Stays -1 until the first reply, which also stops RequestFilter from skipping an unchanged
    /// filter before any data has come.
    /// </summary>
    private long _generation = -1;
    private string _query = "";
    private bool _canAdd, _loading, _queued, _menusQueued, _replaceTiles, _disposed;
    /// <summary>
    /// Shape of the department grid last built, so its row and column definitions are rebuilt only
    /// on change.
    /// </summary>
    private int _menuRows = -1, _menuColumns = -1;
    private double _menuButtonWidth = double.NaN;

    public RestaurantCatalogPanel()
    {
        RestaurantPalette.Apply(this); FontFamily = RestaurantFont; UseLayoutRounding = true; SnapsToDevicePixels = true;
        // Rows from top: search field, touch keyboard, catalog, retry line, department rail.
        var search = Ui.Grid("Auto,Auto,*,Auto,Auto", "*",
            0, 8); search.Margin = new Thickness(ScrollbarGap);
        var field = Ui.Grid("Auto", "Auto,*,Auto,Auto", 6);
        var glass = Text("⌕", 25, resource: "Ink");
        glass.Foreground = RestaurantPalette.Muted;
        Ui.Put(field, glass, 0, 0);
        AutomationProperties.SetName(_search, "Search menu"); Ui.Put(field, _search, 0, 1);
        var find = SearchButton("Search", Search); Ui.Put(field, find, 0, 2);
        var toggle = SearchButton("⌨", ToggleKeyboard);
        AutomationProperties.SetName(toggle, "Show or hide touch keyboard");
        Ui.Put(field, toggle, 0, 3);
        Ui.Put(search, new Border
        { Child = field, Background = RestaurantPalette.Column,
          CornerRadius = new CornerRadius(24), Padding = new Thickness(14,3,5,3) }, 0);
        // Enter sends the search; Escape only clears the text and sends no filter request.
        _search.PreviewKeyDown += (_, e) =>
        { if (e.Key == Key.Enter) { Search(); e.Handled = true; }
          else if (e.Key == Key.Escape) { _search.Clear(); e.Handled = true; } };
        BuildKeyboard(); _keyboard.Visibility = Visibility.Collapsed;
        Ui.Put(search, _keyboard, 1);
        // CanContentScroll false gives pixel offsets, which RenderItems divides by row pitch; the
        // scrollbar is always shown so the usable width does not jump when content grows.
        _viewport = new ScrollViewer { Content = _items, VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            PanningMode = PanningMode.VerticalOnly, CanContentScroll = false };
        _viewport.Focusable = true;
        _viewport.VerticalContentAlignment = VerticalAlignment.Top;
        AutomationProperties.SetName(_viewport, "Menu items. Scroll with mouse or touch.");
        Ui.Put(_catalog, _viewport, 1);
        Ui.Put(search, _catalog, 2);
        _failure.Foreground = Ui.Brush("#FFABB5");
        // Clearing both _failed and _pending lets the next render request the missing page again.
        Ui.Put(_retry, _failure, 0, 0); Ui.Put(_retry, MenuButton("Retry",
            () => { _failed = null; _pending = null; QueueRender(); }, false), 0, 1);
        _retry.Visibility = Visibility.Collapsed;
        Ui.Put(search, _retry, 3);
        _sectionsViewport = MenuViewport(_sections, "Sections", vertical: true);
        _departmentsViewport = MenuViewport(_departments, "Departments");
        Ui.Put(_catalog, new Border
        { Child = _sectionsViewport, BorderThickness = new Thickness(1,0,0,0),
          BorderBrush = RestaurantPalette.Edge,
          Padding = new Thickness(6,0,0,0) }, 1, 1);
        _menuAdd = PlacementButton("Choose an existing menu / department",
            RestaurantCatalogAction.ShowDepartment);
        _sectionAdd = PlacementButton("Choose an existing section", RestaurantCatalogAction.ShowSection);
        _itemAdd = PlacementButton("Move an existing item into this menu / section",
            RestaurantCatalogAction.MoveItem);
        _menuAdd.Visibility = _sectionAdd.Visibility = _itemAdd.Visibility = Visibility.Collapsed;
        Ui.Put(_catalog, PlacementHeading("ITEMS", _itemAdd), 0);
        Ui.Put(_catalog, PlacementHeading("SECTIONS", _sectionAdd), 0, 1);
        var menuRail = new StackPanel();
        menuRail.Children.Add(PlacementHeading("MENU", _menuAdd));
        menuRail.Children.Add(_departmentsViewport);
        Ui.Put(search, menuRail, 4);
        Content = search;
        // The predicate is true whenever the panel is disposed, loading, not accepting additions,
        // disabled or hidden; OpenDetail and DetailReady are the callbacks it is given.
        _press = new ModifierDetailPress(_viewport,
            () => _disposed || _loading || !_canAdd || !IsEnabled || !IsVisible,
            OpenDetail, DetailReady);
        // Scrolling and resizing both re-render, which also loads pages as they come into view.
        _viewport.ScrollChanged += (_, _) => QueueRender();
        _viewport.SizeChanged += (_, _) => QueueRender();
        // Only viewport height changes re-reveal the selected section; ordinary user scrolls do
        // not.
        _sectionsViewport.ScrollChanged += (_, e) =>
        { if (e.ViewportHeightChange != 0) RevealMenus(); };
        SizeChanged += (_, _) => { SizeMenus(); SizeKeyboard(); RevealMenus(); QueueRender(); };
        // Disabling cancels any press in progress, and the re-render disables the tile buttons.
        IsEnabledChanged += (_, _) => { if (!IsEnabled) _press.Cancel(); QueueRender(); };
        IsVisibleChanged += (_, _) => { if (!IsVisible) _press.Cancel(); else QueueRender(); };
    }

    /// <summary>
    /// Showing or hiding the keyboard changes the catalog's height, so keys are resized and items
    /// re-rendered.
    /// </summary>
    private void ToggleKeyboard()
    {
        _press.Cancel();
        _keyboard.Visibility = _keyboard.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
        SizeKeyboard(); QueueRender();
    }

    /// <summary>
    /// Takes one page for the given filter; further pages for the same filter arrive as repeat
    /// calls with the same generation.
    /// </summary>
    public void Bind(RestaurantMenuPage data, int department, int section, string query,
        long generation, bool canAdd = true)
    {
        // Older generations are stale replies; an equal generation is another page of the current
        // result.
        if (_disposed || generation < _generation) return;
        // Any change of generation or filter discards cached pages and tiles.
        var resetItems = generation != _generation || department != _department || section != _section
            || query != _query;
        // Menus are rebuilt only when a different tree object arrives, not when equal content is
        // sent again.
        var rebuildMenus = !ReferenceEquals(_tree, data.Tree);
        _tree = data.Tree;
        (_department, _section, _query, _generation, _canAdd, _loading) =
            (department, section, query, generation, canAdd, false);
        if (resetItems)
        {
            _press.Clear(); _pages.Clear(); _products.Clear(); _prices.Clear();
            // Tiles are cleared on the next render rather than here; until then item hit-testing
            // is off and ContainsProduct returns false.
            _replaceTiles = true; _span = 0; _end = _pending = _failed = null;
            _tileHeight = MinimumTileHeight; _measuredTileWidth = double.NaN;
            _search.Text = query;
            _viewport.ScrollToTop();
        }
        // Page numbers must lie in 0..10000 and a page may hold at most 16 products.
        if (data.Page.Page is < 0 or > 10000 || data.Page.Products.Count > 16)
            throw new ArgumentException("Invalid restaurant product page.");
        _pages[data.Page.Page] = data.Page;
        _measureTileNames = true;
        // Index one past this page's last product; for example page 2 with 5 products gives 37.
        var through = data.Page.Page * 16 + data.Page.Products.Count;
        if (!data.Page.HasMore) _end = through;
        // Without a known end, one page of placeholders past the newest page keeps scrolling able
        // to reach it: a full page 0 with HasMore gives 32; a later page 1 with 10 products and no
        // more sets both _end and _span to 26.
        _span = _end ?? Math.Max(_span, through + 16);
        if (_pending == data.Page.Page) _pending = null;
        if (_failed == data.Page.Page) _failed = null;
        // The keep window is the rendered range widened to include this page; for example view
        // pages 3–5 with page 9 arriving (span 176) gives 3..9.
        var first = Math.Clamp(_firstPage, 0, data.Page.Page);
        var last = Math.Clamp(_lastPage, data.Page.Page, Math.Min(10000, Math.Max(data.Page.Page, (_span - 1) / 16)));
        // At least 8 pages are kept even when fewer are in view.
        var limit = Math.Max(8, last - first + 1);
        while (_pages.Count > limit)
        {
            // Pages farthest outside the window go first, ties broken by distance from the page
            // just received; that page is at distance zero on both counts, so it always survives.
            var evicted = _pages.Keys.OrderByDescending(p =>
                p < first ? first - p : p > last ? p - last : 0)
                .ThenByDescending(p => Math.Abs(p - data.Page.Page)).First();
            _pages.Remove(evicted);
        }
        // Re-enables the controls and recomputes item hit-testing.
        SetLoading(false);
        if (resetItems | rebuildMenus) RenderMenus();
        QueueRender();
    }

    /// <summary>
    /// Hosts call this with true while a request is running; it disables search, keyboard, rails
    /// and placement buttons and cancels any press.
    /// </summary>
    public void SetLoading(bool loading)
    {
        _loading = loading;
        if (loading) _press.Cancel();
        _search.IsEnabled = _keyboard.IsEnabled = _sections.IsEnabled
            = _departments.IsEnabled = _menuAdd.IsEnabled = _sectionAdd.IsEnabled
            = _itemAdd.IsEnabled = !loading;
        _items.IsHitTestVisible = !loading && !_replaceTiles;
        QueueRender();
    }

    /// <summary>
    /// A newer generation means a new filter whose first reply failed, so the cached items are
    /// reset as Bind would; department, section and query are left unchanged.
    /// </summary>
    public void ReportPageFailure(long generation, int page, string error)
    {
        if (generation < _generation || _disposed) return;
        if (generation > _generation)
        {
            _generation = generation; _press.Clear(); _pages.Clear();
            _products.Clear(); _prices.Clear(); _replaceTiles = true;
            _tileHeight = MinimumTileHeight; _measuredTileWidth = double.NaN;
            _measureTileNames = true;
            // Lays out placeholders at least through the failed page, so RenderItems finds it
            // missing and matching _failed and shows the retry line; a failed page 0 gives 16
            // slots.
            _span = Math.Max(16, (page + 1) * 16);
            _end = null; _viewport.ScrollToTop();
        }
        // Setting _failed stops RenderItems from requesting that page again until Retry.
        _pending = null; _loading = false; _failed = page;
        _failure.Text = string.IsNullOrWhiteSpace(error) ? "Items could not be loaded." : error;
        SetLoading(false); QueueRender();
    }

    /// <summary>
    /// The action is ignored while loading or after dispose.
    /// </summary>
    private Button SearchButton(string caption, Action action)
    {
        var button = Button(caption, () => { if (!_loading && !_disposed) action(); },
            "slate", size: 12);
        button.MinHeight = 32; button.Padding = new Thickness(12,5,12,5);
        button.Margin = new Thickness(0);
        button.Background = RestaurantPalette.ButtonFill("slate");
        button.Foreground = RestaurantPalette.ButtonText("slate");
        button.BorderBrush = RestaurantPalette.Edge;
        Ui.SetCornerRadius(button, new CornerRadius(18));
        return button;
    }

    /// <summary>
    /// A "+" button that raises PlacementRequested with the given action; name becomes its tooltip
    /// and accessible name.
    /// </summary>
    private Button PlacementButton(string name, RestaurantCatalogAction action)
    {
        var button = SearchButton("+", () => PlacementRequested?.Invoke(action));
        button.MinWidth = button.Width = 34; button.MinHeight = button.Height = 32;
        button.Padding = new Thickness(0);
        button.Margin = new Thickness(5,0,0,0);
        button.FontSize = 22; button.ToolTip = name;
        AutomationProperties.SetName(button, name);
        return button;
    }

    private static PosGrid PlacementHeading(string caption, Button add)
    {
        var grid = Ui.Grid("Auto", "*,Auto", 5);
        grid.Margin = new Thickness(0,0,0,5);
        var label = Text(caption, 10, true, "Muted");
        label.VerticalAlignment = VerticalAlignment.Center;
        Ui.Put(grid, label, 0); Ui.Put(grid, add, 0, 1);
        return grid;
    }

    /// <summary>
    /// A fixed 2-pixel border means selection changes only the border colour, never the layout;
    /// MaxHeight 30 fits two 14.4-pixel lines of caption.
    /// </summary>
    private Button MenuButton(string caption, Action action, bool selected = false)
    {
        var button = Button(caption, () => { if (!_loading && !_disposed) action(); },
            "slate", size: 12);
        button.MinHeight = 47; button.Padding = new Thickness(9,7,9,7);
        button.Margin = new Thickness(0,0,5,0);
        button.Template = StableCatalogButton;
        button.Background = RestaurantPalette.ButtonFill("slate");
        button.Foreground = RestaurantPalette.Ink;
        button.BorderBrush = selected ? RestaurantPalette.Accent : RestaurantPalette.Edge;
        button.BorderThickness = new Thickness(2);
        Ui.SetCornerRadius(button, new CornerRadius(3));
        var content = Text(caption, 12, true);
        content.MaxHeight = 30; content.LineHeight = 14.4;
        content.TextTrimming = TextTrimming.CharacterEllipsis;
        button.Content = content;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        AutomationProperties.SetItemStatus(button, selected ? "Selected" : "");
        return button;
    }

    /// <summary>
    /// vertical selects a rail that scrolls up and down; otherwise it scrolls sideways.
    /// </summary>
    private static ScrollViewer MenuViewport(Panel content, string name, bool vertical = false)
    {
        var viewport = new ScrollViewer
        { Content = content,
          HorizontalScrollBarVisibility = vertical ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto,
          VerticalScrollBarVisibility = vertical ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
          PanningMode = vertical ? PanningMode.VerticalOnly : PanningMode.HorizontalOnly,
          CanContentScroll = false, HorizontalContentAlignment = HorizontalAlignment.Stretch,
          VerticalContentAlignment = VerticalAlignment.Top,
          Padding = new Thickness(0,0,0,6) };
        AutomationProperties.SetName(viewport, name);
        // On a sideways rail the mouse wheel scrolls horizontally, by the wheel delta in pixels,
        // unless Ctrl is held or there is nothing to scroll.
        viewport.PreviewMouseWheel += (_, e) =>
        {
            if (vertical || Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ||
                viewport.ScrollableWidth <= 0) return;
            var offset = viewport.HorizontalOffset;
            viewport.ScrollToHorizontalOffset(offset - e.Delta);
            e.Handled = true;
        };
        return viewport;
    }

    /// <summary>
    /// Sections are limited to the chosen department unless department 0 is selected; choosing a
    /// section keeps the department, while choosing a department resets the section to 0.
    /// </summary>
    private void RenderMenus()
    {
        ReconcileMenus(_sections,
            _tree.Sections.Where(s => _department == 0 || s.DepartmentId == _department),
            _section, id => RequestFilter(_department, id, _query));
        ReconcileMenus(_departments,
            _tree.Departments.Where(d => d.Id != 0).Append(new RestaurantCatalogGroup(0, "ALL", 0)),
            _department, id => RequestFilter(id, 0, _query));
        SizeMenus(); RevealMenus();
    }

    /// <summary>
    /// Reuses buttons by the id stored in Tag, so focus and the existing press actions survive a
    /// refresh; retained buttons keep their original click action, which passes the same id.
    /// </summary>
    private void ReconcileMenus(Panel panel, IEnumerable<RestaurantCatalogGroup> groups,
        int selected, Action<int> select)
    {
        var buttons = new Dictionary<int, Button>();
        foreach (var child in panel.Children.OfType<Button>())
            if (child.Tag is int id) buttons[id] = child;
        var ordered = new List<Button>();
        foreach (var group in groups)
        {
            var id = group.Id;
            if (!buttons.TryGetValue(id, out var button))
                button = MenuButton(group.Name, () => select(id));
            else if (button.Content is TextBlock content && content.Text != group.Name)
                content.Text = group.Name;
            AutomationProperties.SetName(button, group.Name);
            AutomationProperties.SetItemStatus(button, id == selected ? "Selected" : "");
            button.BorderBrush = id == selected
                ? RestaurantPalette.Accent : RestaurantPalette.Edge;
            button.Tag = id;
            ordered.Add(button);
        }
        // Buttons whose ids are gone are removed first, then the rest are moved into the group
        // order with as few inserts as possible.
        var retained = ordered.ToHashSet();
        foreach (var child in panel.Children.OfType<Button>().Where(b => !retained.Contains(b)).ToArray())
            panel.Children.Remove(child);
        for (var i = 0; i < ordered.Count; i++)
        {
            var button = ordered[i];
            if (i >= panel.Children.Count || !ReferenceEquals(panel.Children[i], button))
            { panel.Children.Remove(button); panel.Children.Insert(i, button); }
        }
    }

    /// <summary>
    /// Coalesces reveal requests; Loaded priority runs after layout, so TranslatePoint sees the
    /// arranged positions.
    /// </summary>
    private void RevealMenus()
    {
        if (_disposed || _menusQueued) return;
        _menusQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            _menusQueued = false;
            if (_disposed) return;
            Reveal(_sectionsViewport, _sections, _section, true);
            Reveal(_departmentsViewport, _departments, _department);
        });
    }

    /// <summary>
    /// With no matching button the rail scrolls back to its start.
    /// </summary>
    private static void Reveal(ScrollViewer viewport, Panel panel, int selection,
        bool vertical = false)
    {
        var selected = panel.Children.OfType<Button>()
            .FirstOrDefault(b => b.Tag is int id && id == selection);
        if (selected is null) { if (vertical) viewport.ScrollToTop(); else viewport.ScrollToLeftEnd(); return; }
        if (vertical)
        {
            // Scrolls by the smallest amount that shows the button; one above the top or taller
            // than the viewport is aligned to the top, one below is aligned to the bottom:
            // viewport 300, top 280, height 47 scrolls down by 27.
            var top = selected.TranslatePoint(new Point(), viewport).Y;
            if (top < 0 || selected.ActualHeight >= viewport.ViewportHeight)
                viewport.ScrollToVerticalOffset(viewport.VerticalOffset + top);
            else if (top + selected.ActualHeight > viewport.ViewportHeight)
                viewport.ScrollToVerticalOffset(viewport.VerticalOffset + top
                    + selected.ActualHeight - viewport.ViewportHeight);
        }
        else
        {
            var left = selected.TranslatePoint(new Point(), viewport).X;
            if (left < 0) viewport.ScrollToHorizontalOffset(viewport.HorizontalOffset + left);
            else if (left + selected.ActualWidth > viewport.ViewportWidth)
                viewport.ScrollToHorizontalOffset(viewport.HorizontalOffset + left
                    + selected.ActualWidth - viewport.ViewportWidth);
        }
    }

    /// <summary>
    /// Subtracts 20 for the two ScrollbarGap margins; the section column gets 18% of the width,
    /// clamped to 112–180.
    /// </summary>
    private void SizeMenus()
    {
        var width = Math.Max(1, ActualWidth - 20);
        _catalog.SetColumn(1, new GridLength(Math.Clamp(width * 0.18, 112, 180)));
        foreach (var button in _sections.Children.OfType<Button>())
        {
            button.Width = double.NaN; button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.Margin = new Thickness(0,0,0,6);
        }
        var departments = _departments.Children.OfType<Button>().ToArray();
        // How many department buttons fit in one row, using 130 plus a 6-pixel gap each; more
        // departments than that wrap into two rows.
        var capacity = Math.Max(1, (int)Math.Floor((width + 6) / 136));
        var rows = departments.Length > capacity ? 2 : 1;
        var columns = Math.Max(1, (departments.Length + rows - 1) / rows);
        var shown = Math.Min(columns, capacity);
        // Example: width 980 and 10 departments gives capacity 7, 2 rows, 5 columns and a width of
        // (980 − 24) / 5 = 191.2, clamped to 190; with more columns than fit, the grid becomes
        // wider than the rail and scrolls sideways.
        var ideal = Math.Clamp((width - 6 * (shown - 1)) / shown, 72, 190);
        if (rows != _menuRows || columns != _menuColumns || ideal != _menuButtonWidth)
        {
            _menuRows = rows; _menuColumns = columns; _menuButtonWidth = ideal;
            _departments.RowDefinitions.Clear();
            _departments.ColumnDefinitions.Clear();
            // Every row and column except the last carries the 6-pixel gap inside its own size.
            for (var i = 0; i < rows; i++)
                _departments.RowDefinitions.Add(new RowDefinition
                    { Height = new GridLength(47 + (i + 1 < rows ? 6 : 0)) });
            for (var i = 0; i < columns; i++)
                _departments.ColumnDefinitions.Add(new ColumnDefinition
                    { Width = new GridLength(ideal + (i + 1 < columns ? 6 : 0)) });
        }
        _departments.Width = columns * ideal + (columns - 1) * 6;
        _departments.Height = departments.Length == 0 ? 0 : rows * 47 + (rows - 1) * 6;
        for (var i = 0; i < departments.Length; i++)
        {
            var button = departments[i];
            button.Width = ideal; button.Height = 47;
            button.HorizontalAlignment = HorizontalAlignment.Left;
            button.VerticalAlignment = VerticalAlignment.Top;
            button.Margin = new Thickness(0);
            // Buttons fill the grid row by row in their Children order.
            Grid.SetRow(button, i / columns);
            Grid.SetColumn(button, i % columns);
        }
    }

    /// <summary>
    /// Forced, so searching the same text again still sends a request.
    /// </summary>
    private void Search() => RequestFilter(_department, _section, _search.Text.Trim(), true);

    /// <summary>
    /// An unchanged filter is skipped unless forced, no data has arrived yet, or a page has failed.
    /// </summary>
    private void RequestFilter(int department, int section, string query, bool force = false)
    {
        if (_loading || _disposed ||
            (!force && _generation >= 0 && _failed is null && department == _department &&
                section == _section && query == _query)) return;
        _press.Cancel();
        FilterRequested?.Invoke(department, section, query);
    }

    /// <summary>
    /// Five rows of keys built from MenuButton, so they share the catalog styling and the loading
    /// guard.
    /// </summary>
    private void BuildKeyboard()
    {
        _keyboard.Background = RestaurantPalette.Panel;
        _keyboard.Margin = new Thickness(0,0,0,2);
        Button key(string label, Action action)
        {
            var button = MenuButton(label, action); button.Padding = new Thickness(6,0,6,0);
            button.Margin = new Thickness(2); return button;
        }
        void KeyRow(string[] keys)
        {
            var row = new UniformGrid { Rows = 1, Columns = keys.Length,
                HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (var value in keys)
            {
                var button = key(value,
                    () =>
                    {
                        // Command keys are matched by caption; every other key appends its own
                        // single character.
                        if (value == "Search") { Search(); return; }
                        _search.Text = value == "Clear" ? "" : value == "Delete"
                            ? (_search.Text.Length == 0 ? ""
                                : _search.Text[..^1])
                            : _search.Text + (value == "Space" ? " " : value);
                        // Keeps the same 60-character limit as the TextBox.
                        if (_search.Text.Length > 60) _search.Text = _search.Text[..60];
                        _search.CaretIndex = _search.Text.Length;
                    });
                row.Children.Add(button);
            }
            _keyboard.Children.Add(row);
        }
        foreach (var source in new[] { "1234567890", "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM" })
            KeyRow(source.Select(c => c.ToString()).ToArray());
        KeyRow(["Clear", "Space", "Delete", "Search"]);
        SizeKeyboard();
    }

    private void SizeKeyboard()
    {
        // Key height is a fifth of the height left after 300 pixels, clamped to 36–60; before
        // layout 560 is assumed, giving 52 and font 18, while an 800-pixel panel gives 60 and font
        // 20.
        var key = Math.Clamp(((ActualHeight > 0 ? ActualHeight : 560) - 300) / 5, 36, 60);
        var font = key >= 56 ? 20 : key >= 48 ? 18 : 16;
        foreach (var row in _keyboard.Children.OfType<Panel>())
            foreach (var button in row.Children.OfType<Button>())
            {
                button.Height = button.MinHeight = key; button.FontSize = font;
                if (button.Content is TextBlock content)
                {
                    content.FontSize = font; content.LineHeight = font * 1.2;
                    content.MaxHeight = font * 1.2;
                    content.TextWrapping = TextWrapping.NoWrap;
                }
            }
    }

    /// <summary>
    /// At most one render is queued at a time; later requests fold into it.
    /// </summary>
    private void QueueRender()
    {
        if (_disposed || _queued) return;
        _queued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            _queued = false; if (!_disposed) RenderItems();
        });
    }

    private void RenderItems()
    {
        // Before layout the width is zero and nothing is drawn; the later SizeChanged queues
        // another render.
        var viewport = Math.Max(0, _viewport.ViewportWidth);
        var width = Math.Max(0, viewport - ScrollbarGap); if (width <= 0) return;
        if (_replaceTiles)
        {
            _tiles.Clear();
            _items.Children.Clear();
            _replaceTiles = false;
        }
        // Example: width 700 gives floor(708 / 158) = 4 columns, each (700 − 24) / 4 = 169 wide.
        var columns = Math.Max(1, (int)Math.Floor((width + TileGap) / (MinimumTileWidth + TileGap)));
        var oldPitch = _tileHeight + TileGap;
        var offset = _viewport.VerticalOffset;
        // Records the first item of the top row and the fraction of that row scrolled past, using
        // the previous layout, so the same items stay at the top after a change.
        var oldFirst = (int)Math.Floor(offset / oldPitch) * _columns;
        var oldResidue = offset % oldPitch / oldPitch;
        var tileWidth = Math.Max(0, (width - TileGap * (columns - 1)) / columns);
        // Remeasures when new pages arrived or the tile width moved by more than a tenth of a
        // pixel.
        if (_measureTileNames || !double.IsFinite(_measuredTileWidth)
            || Math.Abs(tileWidth - _measuredTileWidth) > .1)
        {
            _tileHeight = Math.Max(_tileHeight, MeasureTileHeight(tileWidth));
            _measuredTileWidth = tileWidth; _measureTileNames = false;
        }
        var pitch = _tileHeight + TileGap;
        var widthChanged = columns != _columns || pitch != oldPitch;
        // Example: 4 columns, pitch 100, offset 250 gives item 8 with half a row scrolled; with 2
        // columns of the same pitch the new offset is (4 + 0.5) × 100 = 450.
        if (widthChanged) offset = (Math.Floor(oldFirst / (double)columns) + oldResidue) * pitch;
        _columns = columns;
        var rows = (int)Math.Ceiling(_span / (double)columns);
        // Height covers every slot in _span without a trailing gap.
        _items.Height = Math.Max(0, rows * pitch - TileGap); _items.Width = viewport;
        if (widthChanged) _viewport.ScrollToVerticalOffset(offset);
        // Two extra rows above and below the viewport are kept built to soften scrolling.
        var visibleFirst = Math.Max(0, (int)Math.Floor(offset / pitch) - 2);
        var visibleLast = Math.Min(rows, (int)Math.Ceiling((offset + _viewport.ViewportHeight) / pitch) + 2);
        var firstIndex = visibleFirst * columns;
        var lastIndex = Math.Min(_span, visibleLast * columns);
        // With no items lastIndex is 0 and (−1) / 16 truncates to 0, so both pages become 0.
        _firstPage = firstIndex / 16; _lastPage = Math.Max(_firstPage, (lastIndex - 1) / 16);
        // Once any tile leaves the range, all press registrations are dropped and every button in
        // range is registered again below.
        var tileSetChanged = _tiles.Keys.Any(i => i < firstIndex || i >= lastIndex);
        if (tileSetChanged) _press.Clear();
        foreach (var key in _tiles.Keys.Where(i => i < firstIndex || i >= lastIndex).ToArray()) RemoveTile(key);
        if (_span == 0)
        {
            _items.Height = 80;
            if (!_items.Children.Contains(_empty)) _items.Children.Add(_empty);
            _empty.Text = _query.Length > 0 ? "No items match this search." : "No items in this menu.";
            _empty.Margin = new Thickness(12, 20, 12, 0);
        }
        else _items.Children.Remove(_empty);
        // Ends as the topmost page in range that has no loaded product for some slot.
        int? missingPage = null;
        for (var index = firstIndex; index < lastIndex; index++)
        {
            PosProduct? product = null;
            if (_pages.TryGetValue(index / 16, out var page) && index % 16 < page.Products.Count)
                product = page.Products[index % 16];
            else missingPage ??= index / 16;
            // A tile is rebuilt when the product for its slot differs, such as a placeholder whose
            // page has arrived.
            if (_tiles.TryGetValue(index, out var existing) && existing.Product != product)
            { RemoveTile(index); existing = null; }
            existing ??= CreateTile(product); _tiles[index] = existing;
            if (!_items.Children.Contains(existing.Element)) _items.Children.Add(existing.Element);
            existing.Element.Width = tileWidth; existing.Element.Height = _tileHeight;
            // Left = column × (tile width + gap), top = row × pitch.
            Canvas.SetLeft(existing.Element, index % columns * (existing.Element.Width + TileGap));
            Canvas.SetTop(existing.Element, index / columns * pitch);
            if (existing.Element is Button button)
            {
                button.IsEnabled = _canAdd && !_loading;
                if (tileSetChanged) _press.Register(button);
            }
        }
        // The retry line shows only when the topmost missing page is the failed one.
        _retry.Visibility = missingPage is not null && missingPage == _failed
            ? Visibility.Visible : Visibility.Collapsed;
        _items.IsHitTestVisible = !_loading;
        // One page is requested at a time, and only while the panel is visible, enabled, not
        // loading and observed; _pending is set before the host is called.
        if (missingPage is not null && missingPage != _failed && _pending is null &&
            !_loading && IsEnabled && IsVisible && PageRequested is not null)
            PageRequested(_generation, (_pending = missingPage).Value, _firstPage,
                _lastPage);
    }

    /// <summary>
    /// Drops the tile and its button mappings together so no stale button stays mapped to a
    /// product.
    /// </summary>
    private void RemoveTile(int index)
    {
        var tile = _tiles[index]; _items.Children.Remove(tile.Element);
        if (tile.Element is Button button) { _products.Remove(button); _prices.Remove(button); }
        _tiles.Remove(index);
    }
    private string Price(PosProduct product) =>
        PriceText?.Invoke(product) ?? product.Presentation(1).Price.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// A fixed line height with wrapping and no trimming gives full names a height
    /// MeasureTileHeight can predict.
    /// </summary>
    private static TextBlock ProductName(string value)
    {
        var text = Text(value, 14, true);
        text.LineHeight = 16.8; text.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        text.TextWrapping = TextWrapping.Wrap;
        text.TextTrimming = TextTrimming.None; text.VerticalAlignment = VerticalAlignment.Top;
        return text;
    }

    /// <summary>
    /// The 22 is MenuButton's 9 + 9 padding plus 2 + 2 border; the 20 added to the text heights
    /// includes the 7 + 7 padding and 2 + 2 border. The tallest name among cached products wins,
    /// never below MinimumTileHeight.
    /// </summary>
    private double MeasureTileHeight(double width)
    {
        var textWidth = Math.Max(1, width - 22);
        var height = MinimumTileHeight;
        var price = Text("0.00", 13);
        price.TextWrapping = TextWrapping.NoWrap;
        price.Measure(new Size(textWidth, double.PositiveInfinity));
        foreach (var product in _pages.Values.SelectMany(page => page.Products))
        {
            var name = ProductName(product.Name);
            name.Measure(new Size(textWidth, double.PositiveInfinity));
            height = Math.Max(height, Math.Ceiling(
                name.DesiredSize.Height + price.DesiredSize.Height + 20));
        }
        return height;
    }

    private sealed record Tile(FrameworkElement Element, PosProduct? Product, TextBlock? Price);

    /// <summary>
    /// Products not yet loaded get a plain bordered placeholder that is not a button, so it cannot
    /// be pressed or registered.
    /// </summary>
    private Tile CreateTile(PosProduct? product)
    {
        if (product is null)
            return new(new Border { Background = RestaurantPalette.ButtonFill("slate"),
                BorderBrush = RestaurantPalette.Edge, BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(3) }, null, null);
        // Declared before assignment so the click handler can refer to its own button.
        Button? button = null;
        button = MenuButton(product.Name, () =>
        { if (button is not null && _canAdd && _press.AllowPress(button)
              && _products.TryGetValue(button, out var current) && current == product
              && ContainsProduct(current.Id, current.Barcode)) ProductSelected?.Invoke(current); });
        button.Margin = new Thickness(0); button.MinHeight = 0;
        button.VerticalContentAlignment = VerticalAlignment.Stretch;
        var content = Ui.Grid("*,Auto", "*", 0, 2);
        var name = ProductName(product.Name);
        var price = Text(Price(product), 13);
        price.Foreground = RestaurantPalette.Muted;
        price.TextWrapping = TextWrapping.NoWrap;
        Ui.Put(content, name, 0); Ui.Put(content, price, 1);
        button.Content = content;
        _products[button] = product; _prices[button] = price; _press.Register(button);
        AutomationProperties.SetName(button, product.Name + ", " + price.Text);
        return new(button, product, price);
    }

    /// <summary>
    /// Raises ItemDetailRequested only while adding is allowed, not loading, and the button still
    /// maps to a product.
    /// </summary>
    private void OpenDetail(Button button)
    {
        if (_canAdd && !_loading && _products.TryGetValue(button, out var product))
            ItemDetailRequested?.Invoke(product);
    }

    /// <summary>
    /// While ready, the tile shows an amber border and "Item detail" in place of its price; both
    /// are restored after.
    /// </summary>
    private void DetailReady(Button button, bool ready)
    {
        button.BorderBrush = ready ? Ui.Brush("#F59E0B") : RestaurantPalette.Edge;
        if (_prices.TryGetValue(button, out var price)
            && _products.TryGetValue(button, out var product))
            price.Text = ready ? "Item detail" : Price(product);
    }

    /// <summary>
    /// Safe to call more than once; event subscribers are left attached.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _press.Dispose(); _pages.Clear(); _tiles.Clear();
        _products.Clear(); _prices.Clear(); _items.Children.Clear();
    }
}

/// <summary>A border whose content is clipped to its rounded inner edge, so photos and scrolled
/// content do not show past the corners.</summary>
internal sealed class RoundedSurface : Border
{
    /// <summary>
    /// The child is arranged inside border and padding, so a rectangle starting at minus the
    /// padding, sized to the inner area, covers exactly the space within the border.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        var arranged = base.ArrangeOverride(finalSize);
        if (Child is { } child)
        {
            var border = BorderThickness;
            var padding = Padding;
            var width = Math.Max(0, arranged.Width - border.Left - border.Right);
            var height = Math.Max(0, arranged.Height - border.Top - border.Bottom);
            // The radius is reduced by half the thicker border so the clip follows the inner
            // curve; corner radius 3 with a 2-pixel border gives 2, and a 190×47 tile with padding
            // 9,7 is clipped to (−9, −7, 186, 43).
            var radius = Math.Max(0, CornerRadius.TopLeft - Math.Max(border.Left, border.Top) / 2);
            child.Clip = new RectangleGeometry(new Rect(-padding.Left, -padding.Top, width, height), radius, radius);
        }
        return arranged;
    }
}
