/*
 * Draws a restaurant's areas, tables, chairs and floor objects as a scaled canvas or as a list,
 * and lets staff edit the layout of the selected area as an in-memory draft. Bind supplies areas,
 * tables, checks and the stored layout. Plan resolves to the draft when one exists and to the
 * saved layout otherwise, and every drawing step reads positions from it. Mouse, touch and
 * arrow-key gestures rewrite the draft through RestaurantFloorLayout. Save raises
 * SaveLayoutRequested, and the draft becomes the saved layout only when ReportSaveResult reports
 * success. Kitchen stages, open-check balances and elapsed-time captions are painted onto the same
 * table buttons.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OblaRo.Core;
using OblaRo.Kitchen;

namespace OblaRo.Wpf;

/// <summary>Owns only the transient Restaurant floor drawing. All changes remain drafts until Save.</summary>
internal sealed class RestaurantFloorPanel : UserControl
{
    /// <summary>
    /// Applied through the Text and Button helpers below to every text block and button this panel
    /// creates, so the whole floor shares one typeface.
    /// </summary>
    private static readonly FontFamily RestaurantFont = new("Segoe UI");
    /// <summary>
    /// Wraps Ui.Text and then overrides its font; size, weight and colour resource are passed
    /// through unchanged.
    /// </summary>
    private static TextBlock Text(string value, double size = 14, bool bold = false, string resource = "Ink")
    {
        var text = Ui.Text(value, size, bold, resource);
        text.FontFamily = RestaurantFont;
        return text;
    }
    /// <summary>
    /// Builds through Ui.Button, then sets the font on the button and on each TextBlock sitting
    /// directly in a panel content, so icon-and-caption buttons use it too.
    /// </summary>
    private static Button Button(string caption, Action action, string tone = "slate", string? icon = null, double size = 14)
    {
        var button = Ui.Button(caption, action, tone, icon, size);
        button.FontFamily = RestaurantFont;
        if (button.Content is Panel content)
        {
            foreach (var text in content.Children.OfType<TextBlock>())
            {
                text.FontFamily = RestaurantFont;
            }
        }
        return button;
    }
    /// <summary>
    /// Identifies one floor element: a table when Chair is null and Object is false, one of that
    /// table's chairs by index, or a floor object when Object is true. Record value equality lets
    /// it key _nodes and be compared with _selected.
    /// </summary>
    private sealed record Selection(string Id, int? Chair = null, bool Object = false);
    /// <summary>
    /// One drawn element: Frame is what the canvas positions and transforms, Ring is the highlight
    /// border inside it, and Caption is set only for floor objects so a label edit can update the
    /// text without a rebuild.
    /// </summary>
    private sealed record Node(Selection Key, Grid Frame, Button Button, Border Ring, TextBlock? Caption = null);
    /// <summary>
    /// A drag in progress. Before is a draft copy taken at the start, so each move is computed from
    /// the original position plus the total pointer offset, and a cancel can restore it. Touch is
    /// null for mouse drags and names the finger otherwise.
    /// </summary>
    private sealed record Gesture(
        Selection Key,
        Point Start,
        RestaurantAreaLayout Before,
        UIElement Target,
        TouchDevice? Touch);
    /// <summary>
    /// Holds one button per area, rebuilt by RenderAreas and sized by SizeAreas.
    /// </summary>
    private readonly StackPanel _areasBar = new()
    {
        Orientation = Orientation.Horizontal
    };
    /// <summary>
    /// Horizontal-only scroller for the area strip; the wheel handler in the constructor maps
    /// vertical wheel turns onto it.
    /// </summary>
    private readonly ScrollViewer _areaScroll = new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        PanningMode = PanningMode.HorizontalOnly,
        CanContentScroll = false
    };
    /// <summary>
    /// Editing tools row, shown only while a draft exists.
    /// </summary>
    private readonly WrapPanel _tools = new();
    /// <summary>
    /// Tables, Checks and Setup mode buttons, disabled during editing and saving.
    /// </summary>
    private readonly WrapPanel _modes = new();
    /// <summary>
    /// Floor plan and table list toggle.
    /// </summary>
    private readonly WrapPanel _views = new();
    /// <summary>
    /// Holds the area caption and is placed beside or under the other toolbar groups by
    /// ArrangeToolbar.
    /// </summary>
    private readonly StackPanel _layoutActions = new()
    {
        Orientation = Orientation.Horizontal,
        VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Floor surface in layout units. Its width is always 1000, and ResizeWorld sets its height and
    /// scale from the viewport. Element X and Y values are centre points in this space.
    /// </summary>
    private readonly Canvas _world = new()
    {
        Width = 1000,
        ClipToBounds = false,
        VerticalAlignment = VerticalAlignment.Top
    };
    /// <summary>
    /// Scrolls either _worldHost or _list, depending on the view mode; RenderWorld swaps its
    /// content.
    /// </summary>
    private readonly ScrollViewer _scroll;
    private readonly Grid _toolbar;
    /// <summary>
    /// Top-left aligned so the scaled canvas starts at the scroll origin. This is what lets
    /// AddObject read scroll offsets divided by the scale as canvas coordinates.
    /// </summary>
    private readonly Grid _worldHost = new()
    {
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top
    };
    private readonly StackPanel _list = new() { Margin = new Thickness(12) };
    private readonly TextBlock _message = Text("", 13, false, "Muted");
    /// <summary>
    /// Every element drawn by the latest floor render, keyed by selection; UpdatePositions walks it
    /// to place each frame.
    /// </summary>
    private readonly Dictionary<Selection, Node> _nodes = new();
    /// <summary>
    /// Latest table-to-stage map from SetKitchenProgress. Bind and ResetSession replace it with an
    /// empty map, which clears the tints until the next update.
    /// </summary>
    private IReadOnlyDictionary<string, KitchenStage> _kitchenProgress = new Dictionary<string, KitchenStage>();
    /// <summary>
    /// Table buttons that receive kitchen tints, from either the floor or the list view; rebuilt on
    /// each render.
    /// </summary>
    private readonly Dictionary<string, Button> _kitchenButtons = new();
    /// <summary>
    /// Each elapsed-time caption paired with the start time it counts from; null means there is
    /// nothing to count.
    /// </summary>
    private readonly List<(TextBlock Text, DateTimeOffset? Since)> _elapsedLabels = new();
    private readonly System.Windows.Threading.DispatcherTimer _elapsedTimer;
    private IReadOnlyList<RestaurantArea> _areas = Array.Empty<RestaurantArea>();
    private IReadOnlyList<RestaurantTable> _tables = Array.Empty<RestaurantTable>();
    private IReadOnlyList<RestaurantCheckSummary> _checks = Array.Empty<RestaurantCheckSummary>();
    /// <summary>
    /// Empty document used until Bind supplies one. Its Revision is what Save sends back and what
    /// Bind compares to detect a new layout.
    /// </summary>
    private RestaurantLayoutDocument _document = new(1, "new", new Dictionary<string, RestaurantAreaLayout>());
    /// <summary>
    /// Layout as last bound or saved for the current area; a height of 600 is used before any Bind.
    /// </summary>
    private RestaurantAreaLayout _saved = new(600, Array.Empty<RestaurantTablePosition>());
    /// <summary>
    /// Unsaved edits. It is non-null exactly while editing and is the source of Plan.
    /// </summary>
    private RestaurantAreaLayout? _draft;
    private Selection? _selected;
    private Gesture? _gesture;
    /// <summary>
    /// Null until the first ArrangeToolbar call, so that call always builds the grid; later calls
    /// rebuild only when the narrow state flips.
    /// </summary>
    private bool? _toolbarNarrow;
    /// <summary>
    /// Generation counter for RenderAreas, so a deferred sizing pass from an older render does
    /// nothing.
    /// </summary>
    private int _areaRender;
    /// <summary>
    /// Id of the shown area; empty means none.
    /// </summary>
    private string _area = "";
    /// <summary>
    /// Id of the table that gets the highlight ring outside editing.
    /// </summary>
    private string? _current;
    /// <summary>
    /// True between Save and ReportSaveResult; blocks edits, gestures, area switches and table
    /// opening.
    /// </summary>
    private bool _saving;
    private bool _listMode;
    private Button? _lessSpace, _moreSpace;
    /// <summary>
    /// Re-entrancy guard for ResizeWorld, because its own size changes raise the events that call
    /// it.
    /// </summary>
    private bool _resizingWorld;
    private Window? _window;
    private RestaurantDragCoordinator? _drag;
    /// <summary>
    /// Separate owner key for the area-strip drop targets, so they can be cleared and registered
    /// apart from the table targets owned by the panel itself.
    /// </summary>
    private readonly object _areaDropOwner = new();

    /// <summary>
    /// Stores the stage map and repaints the existing buttons at once, without a full render.
    /// </summary>
    public void SetKitchenProgress(IReadOnlyDictionary<string, KitchenStage> states)
    {
        _kitchenProgress = states;
        PaintKitchenProgress();
    }

    /// <summary>
    /// For each registered table button, picks a fill from the table's kitchen stage and whether it
    /// has open checks. When RestaurantKitchenProgress.TableFill gives no tint, the button falls
    /// back to the same open or available fill the floor nodes use.
    /// </summary>
    private void PaintKitchenProgress()
    {
        foreach (var (tableId, button) in _kitchenButtons)
        {
            var state = _kitchenProgress.GetValueOrDefault(tableId);
            // GetValueOrDefault yields the enum default for a missing table, so presence is
            // checked separately and turned into null.
            var stageKey = _kitchenProgress.ContainsKey(tableId) ? state : (KitchenStage?)null;
            var tint = RestaurantKitchenProgress.TableFill(stageKey, TableBalance(tableId).Open > 0);
            if (tint != null)
            {
                button.Background = Ui.Brush(tint);
            }
            else
            {
                button.Background = Ui.Brush(TableBalance(tableId).Open > 0 ? "#293F4F" : "#2B343D");
            }

            // Set after Background, so it overrides the foreground that
            // RestaurantTableTextContrast picked on the background change. Only the two listed
            // tints get dark text; every other fill gets white.
            button.Foreground = Ui.Brush(tint is "#F2A7A7" or "#E985B3" ? "#141414" : "#FFFFFF");
            // No tint means no confirmed stage. With a tint, any stage other than New or Preparing
            // is described as Ready.
            var tooltip = tint == null
                ? "Kitchen status not confirmed"
                : state switch
                {
                    KitchenStage.New => "Kitchen received · Printer acceptance does not confirm physical paper",
                    KitchenStage.Preparing => "Preparing · Items remain to prepare",
                    _ => "Ready · All current items prepared"
                };
            button.ToolTip = tooltip;
            // Mirrors the tooltip as the automation item status, so assistive tools report the
            // same kitchen state.
            AutomationProperties.SetItemStatus(button, tooltip);
        }
    }

    /// <summary>
    /// Draft while editing, saved layout otherwise; all drawing and editing read from this.
    /// </summary>
    private RestaurantAreaLayout Plan => _draft ?? _saved;
    /// <summary>
    /// Recomputed on every access from the current scroll viewport size and the plan height.
    /// </summary>
    private RestaurantFloorViewport Viewport => RestaurantFloorViewport.Measure(_scroll.ViewportWidth, _scroll.ViewportHeight, Plan.Height);
    /// <summary>
    /// The smaller of the viewport height and 20000. It is passed to RestaurantFloorLayout as the
    /// vertical limit for moves and fits.
    /// </summary>
    private double EditableHeight => Math.Min(20000, Viewport.Height);

    /// <summary>True while an unsaved layout draft is open.</summary>
    internal bool IsEditing => _draft != null;

    /// <summary>Shell-owned physical pointer orchestration and drop-target registry.</summary>
    public RestaurantDragCoordinator? DragCoordinator
    {
        get => _drag;
        set
        {
            // Assigning the same coordinator again does nothing, so it is not registered twice.
            if (ReferenceEquals(_drag, value)) return;
            // Both owners are removed from the old coordinator before switching, so it keeps no
            // targets from this panel.
            _drag?.RemoveOwner(this);
            _drag?.RemoveOwner(_areaDropOwner);
            _drag = value;
            _drag?.RegisterViewport(this, _scroll, false);
            _drag?.RegisterViewport(_areaDropOwner, _areaScroll, false);
            // Render registers the table and area drop targets again with the new coordinator.
            Render();
        }
    }

    /// <summary>Active sale, counted in the balance of the table it belongs to.</summary>
    public SaleSnapshot? CurrentSale { get; set; }
    public event Action? ChecksRequested;
    public event Action? SetupRequested;
    public event Action<RestaurantTable>? TableSelected;
    public event Action<string>? AreaSelected;
    public event Action<string, string, RestaurantAreaLayout>? SaveLayoutRequested;
    public event Action<bool>? EditingChanged;

    public RestaurantFloorPanel()
    {
        // Background priority keeps caption refreshes behind input and layout work. The 30-second
        // interval bounds how stale a caption can get.
        _elapsedTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        _elapsedTimer.Tick += (_, _) => RefreshElapsedLabels();
        RestaurantPalette.Apply(this);
        FontFamily = RestaurantFont;
        Focusable = true; UseLayoutRounding = true; SnapsToDevicePixels = true;
        var root = new Grid();
        // Rows, in order: area strip, toolbar, editing tools, message line, floor taking the
        // remaining height, and legend.
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
        {
            root.RowDefinitions.Add(new RowDefinition { Height = height });
        }
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _areaScroll.Margin = new Thickness(0, 0, 0, 8);
        _areaScroll.Content = _areasBar;
        AutomationProperties.SetName(_areaScroll, "Restaurant areas. Scroll horizontally to see more sections.");
        _areaScroll.SizeChanged += (_, _) => SizeAreas();
        // Vertical wheel turns scroll the area strip sideways. With Ctrl held, or nothing to
        // scroll, the event passes on. Subtracting Delta means a turn of +120 moves the strip 120
        // units left.
        _areaScroll.PreviewMouseWheel += (_, e) =>
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ||
                _areaScroll.ScrollableWidth <= 0) return;

            _areaScroll.ScrollToHorizontalOffset(_areaScroll.HorizontalOffset - e.Delta);
            e.Handled = true;
        };
        // Arrow, Home and End keys move focus between area buttons, clamped at both ends. This
        // acts only when an area button has focus and no edit or save is in progress.
        _areaScroll.PreviewKeyDown += (_, e) =>
        {
            if (IsEditing || _saving) return;
            var buttons = _areasBar.Children.OfType<Button>().ToArray();
            var index = Array.IndexOf(buttons, Keyboard.FocusedElement as Button);
            if (index < 0) return;
            var target = e.Key switch
            {
                Key.Left => Math.Max(0, index - 1),
                Key.Right => Math.Min(buttons.Length - 1, index + 1),
                Key.Home => 0,
                Key.End => buttons.Length - 1,
                _ => -1
            };
            if (target < 0) return;
            buttons[target].Focus();
            buttons[target].BringIntoView();
            e.Handled = true;
        };
        Ui.Put(root, _areaScroll, 0, 0);
        _toolbar = new Grid { Margin = new Thickness(12, 0, 12, 8) };
        _toolbar.Children.Add(_modes);
        _toolbar.Children.Add(_views);
        _toolbar.Children.Add(_layoutActions);
        Ui.Put(root, _toolbar, 1, 0);
        Ui.Put(root, _tools, 2, 0);
        // Tables is the active mode, so its action does nothing and it is styled as selected.
        var tables = Tool("Tables", () => { }, true, "a_la_carte");
        tables.Background = RestaurantPalette.Selection;
        tables.BorderBrush = Ui.Brush(RestaurantPalette.Theme.ColorsFor("blue").Edge);
        _modes.Children.Add(tables);
        _modes.Children.Add(Tool("Checks", () => ChecksRequested?.Invoke(), true, "receipt"));
        _modes.Children.Add(Tool("Setup", () => SetupRequested?.Invoke(), true, "tool"));
        // Gives the mode buttons a uniform right gap, replacing the margin Tool sets.
        foreach (var button in _modes.Children.OfType<Button>())
        {
            button.Margin = new Thickness(0, 0, 8, 0);
        }
        _message.Visibility = Visibility.Collapsed; _message.Margin = new Thickness(0, 0, 0, 8);
        // The polite live setting lets assistive tools announce message changes without
        // interrupting.
        AutomationProperties.SetLiveSetting(_message, AutomationLiveSetting.Polite);
        Ui.Put(root, _message, 3, 0);
        // The dotted tile background scales with the canvas as the floor grows.
        _world.Background = Dots();
        _worldHost.Children.Add(_world);
        _scroll = new ScrollViewer
        {
            Content = _worldHost,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            PanningMode = PanningMode.Both,
            CanContentScroll = false,
            Focusable = true
        };
        AutomationProperties.SetName(_scroll, "Table floor plan. Scroll to see more tables.");
        var scroll = new RoundedSurface
        {
            Child = _scroll,
            CornerRadius = new CornerRadius(12),
            BorderBrush = RestaurantPalette.Edge,
            BorderThickness = new Thickness(1),
            Background = RestaurantPalette.Panel
        };
        Ui.Put(root, scroll, 4, 0);
        var legend = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        Legend(legend, "Available", "#91A4B5"); Legend(legend, "Open checks", "#78C6E7"); Legend(legend, "Selected", "#F59E0B");
        Legend(legend, "Kitchen received", "#E985B3"); Legend(legend, "Preparing", "#EF4444"); Legend(legend, "Ready", "#43B979");
        Ui.Put(root, legend, 5, 0);
        // Runs once now so the toolbar grid has rows before the first layout; later runs come from
        // size changes and Loaded.
        ArrangeToolbar();
        Content = root;
        // Any resize cancels a drag in progress, because the floor scale can change under the
        // pointer.
        SizeChanged += (_, _) => { ArrangeToolbar(); CancelGesture(); ResizeWorld(); };
        _scroll.SizeChanged += (_, _) => ResizeWorld();
        // ScrollChanged also fires for plain scrolling; only a change in viewport size needs a
        // rescale.
        _scroll.ScrollChanged += (_, e) => { if (e.ViewportWidthChange != 0 || e.ViewportHeightChange != 0) ResizeWorld(); };
        // Disabling the panel abandons both a local layout drag and any coordinator drag.
        IsEnabledChanged += (_, _) =>
        {
            if (!IsEnabled)
            {
                CancelGesture();
                _drag?.Cancel();
            }
        };
        Loaded += (_, _) =>
        {
            // Unhooks the previous window first, so reloading into the same or another window
            // never leaves a double subscription.
            if (_window != null) _window.Deactivated -= WindowDeactivated;
            _window = Window.GetWindow(this);
            if (_window != null) _window.Deactivated += WindowDeactivated;
            ArrangeToolbar();
            ResizeWorld();
            UpdateElapsedClock();
        };
        // Stops the clock and drops the window hook, so an unloaded panel does no timed work and
        // keeps no handler on the window.
        Unloaded += (_, _) =>
        {
            _elapsedTimer.Stop();
            CancelGesture();
            if (_window != null) _window.Deactivated -= WindowDeactivated;
            _window = null;
        };
        IsVisibleChanged += (_, _) => UpdateElapsedClock();
        // Escape during a drag restores the position the element had when the drag started.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && _gesture != null)
            {
                CancelGesture();
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Takes a fresh data snapshot. A draft survives only when both the area and the layout
    /// revision are unchanged; otherwise it is discarded and EditingChanged(false) is raised.
    /// Kitchen tints are cleared here and must be sent again through SetKitchenProgress.
    /// </summary>
    public void Bind(
        IReadOnlyList<RestaurantArea> areas,
        IReadOnlyList<RestaurantTable> tables,
        IReadOnlyList<RestaurantCheckSummary> checks,
        RestaurantLayoutDocument layout,
        string selectedArea,
        string? selectedTable)
    {
        // Computed before the fields are overwritten, so it compares the old area and revision
        // with the new ones. Example: same area, but another save advanced the revision, so the
        // draft is dropped.
        var areaChanged = _area != selectedArea || _document.Revision != layout.Revision;
        _kitchenProgress = new Dictionary<string, KitchenStage>();
        // A drag against the old data cannot be finished, so it is cancelled, restoring the draft,
        // before the new data arrive.
        CancelGesture();
        _areas = areas; _tables = tables; _checks = checks; _document = layout; _area = selectedArea; _current = selectedTable;
        if (areaChanged)
        {
            _draft = null; _selected = null; _saving = false; SetMessage("");
            EditingChanged?.Invoke(false);
        }
        // The saved layout is rebuilt on each bind from the area's tables and its stored entry.
        // GetValueOrDefault gives null when the document has no entry for this area.
        _saved = RestaurantFloorLayout.Initial(tables.Where(t => t.AreaId == _area).ToArray(), layout.Areas.GetValueOrDefault(_area));
        Render();
    }

    /// <summary>
    /// Returns the panel to its unbound state: clears drags, draft, data, drop targets and scroll
    /// positions, and tells the host that editing ended.
    /// </summary>
    public void ResetSession()
    {
        _drag?.Cancel();
        CancelGesture();
        _draft = null; _selected = null; _saving = false;
        _kitchenProgress = new Dictionary<string, KitchenStage>();
        _kitchenButtons.Clear();
        _areas = Array.Empty<RestaurantArea>(); _tables = Array.Empty<RestaurantTable>(); _checks = Array.Empty<RestaurantCheckSummary>();
        _area = ""; _current = null; CurrentSale = null;
        _document = new RestaurantLayoutDocument(1, "new", new Dictionary<string, RestaurantAreaLayout>());
        _saved = new RestaurantAreaLayout(600, Array.Empty<RestaurantTablePosition>()); _listMode = false;
        _drag?.ClearTargets(this);
        _drag?.ClearTargets(_areaDropOwner);
        SetMessage(""); Render();
        _areaScroll.ScrollToLeftEnd();
        _scroll.ScrollToTop(); _scroll.ScrollToLeftEnd();
        EditingChanged?.Invoke(false);
    }

    /// <summary>
    /// Completes a Save. A null or empty error commits the draft into _saved and leaves editing.
    /// Any other text is shown, and the draft is kept so the user can retry or cancel.
    /// </summary>
    public void ReportSaveResult(string? error)
    {
        _saving = false;
        if (string.IsNullOrEmpty(error))
        {
            if (_draft != null) _saved = RestaurantFloorLayout.Copy(_draft);
            _draft = null; _selected = null;
            EditingChanged?.Invoke(false);
        }
        SetMessage(error ?? "");
        Render();
    }

    private void WindowDeactivated(object? sender, EventArgs e)
    {
        CancelGesture();
    }

    /// <summary>
    /// Below a width of 900 the toolbar uses two rows: modes and views on the first, the area
    /// caption across the second. Wider, it is one row of five columns, with a 12-unit gap after
    /// the modes and a star column pushing the caption to the right.
    /// </summary>
    private void ArrangeToolbar()
    {
        var narrow = ActualWidth < 900;
        if (_toolbarNarrow == narrow) return;
        _toolbarNarrow = narrow;
        _toolbar.RowDefinitions.Clear();
        _toolbar.ColumnDefinitions.Clear();
        _toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _modes.HorizontalAlignment = HorizontalAlignment.Left;
        if (narrow)
        {
            _toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(_modes, 0);
            Grid.SetColumn(_views, 1);
            Grid.SetColumn(_layoutActions, 0);
            Grid.SetColumnSpan(_layoutActions, 2);
            Grid.SetRow(_layoutActions, 1);
            _views.HorizontalAlignment = HorizontalAlignment.Right;
            _layoutActions.Margin = new Thickness(0, 8, 0, 0);
        }
        else
        {
            foreach (var width in new[] { GridLength.Auto, new GridLength(12), GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            {
                _toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            }
            Grid.SetColumn(_modes, 0);
            Grid.SetColumn(_views, 2);
            Grid.SetColumn(_layoutActions, 4);
            Grid.SetColumnSpan(_layoutActions, 1);
            Grid.SetRow(_layoutActions, 0);
            _views.HorizontalAlignment = HorizontalAlignment.Left;
            _layoutActions.Margin = new Thickness(0);
        }
        _layoutActions.HorizontalAlignment = HorizontalAlignment.Right;
    }

    /// <summary>
    /// Empty text collapses the line so it takes no space.
    /// </summary>
    private void SetMessage(string value)
    {
        _message.Text = value;
        _message.Visibility = value.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// Builds a 24×24 tile with one dot of radius 1 at its centre, repeated in absolute units so
    /// the spacing stays fixed as the canvas grows. Freezing makes the brush read-only.
    /// </summary>
    private static Brush Dots()
    {
        var brush = new DrawingBrush(new System.Windows.Media.GeometryDrawing(Ui.Brush("#34414C"), null, new System.Windows.Media.EllipseGeometry(new Point(12, 12), 1, 1)))
        {
            TileMode = System.Windows.Media.TileMode.Tile, ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, 24, 24), ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, 24, 24)
        };
        brush.Freeze(); return brush;
    }
    /// <summary>
    /// Adds a small round swatch and its caption to the legend.
    /// </summary>
    private static void Legend(Panel panel, string label, string color)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 16, 0) };
        row.Children.Add(new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = Ui.Brush(color), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        row.Children.Add(Text(label, 11, false, "Muted"));
        panel.Children.Add(row);
    }
    /// <summary>
    /// Common toolbar button. It is disabled whenever _saving is set at creation time, so buttons
    /// built before a save keep their state until rebuilt; this is why Save renders the tools and
    /// areas again.
    /// </summary>
    private Button Tool(string caption, Action action, bool enabled = true, string? icon = null)
    {
        var button = Button(caption, action, "slate", null, 13);
        button.MinHeight = 40; button.Margin = new Thickness(0, 0, 8, 6); button.Padding = new Thickness(12, 7, 12, 7);
        button.Background = Ui.Brush(RestaurantPalette.Theme.Keys.Middle);
        button.BorderBrush = RestaurantPalette.Edge; button.Foreground = RestaurantPalette.Ink; button.IsEnabled = enabled && !_saving;
        if (icon != null)
        {
            RestaurantNavigationIcon.Apply(button, icon);
        }
        Ui.SetCornerRadius(button, new CornerRadius(5));
        return button;
    }

    /// <summary>
    /// Rebuilds all three regions from the current state. Selection-only changes call RenderTools
    /// and UpdatePositions instead, which leaves the floor controls alive.
    /// </summary>
    private void Render()
    {
        RenderAreas(); RenderTools(); RenderWorld();
    }

    /// <summary>
    /// Rebuilds the area strip and the floor/list toggle. Area buttons show the area name and its
    /// table count, are disabled while editing, and become drag drop targets only when not editing
    /// or saving.
    /// </summary>
    private void RenderAreas()
    {
        _drag?.ClearTargets(_areaDropOwner);
        _areasBar.Children.Clear();
        // Captured before any deferred work, so the callback below can tell whether a newer render
        // has replaced these buttons.
        var generation = ++_areaRender;
        Button? selected = null;
        foreach (var area in _areas)
        {
            var name = area.Name;
            const string gap = "  ";
            var button = Tool(name + gap + _tables.Count(t => t.AreaId == area.Id), () =>
            {
                if (!IsEditing) AreaSelected?.Invoke(area.Id);
            }, !IsEditing);
            button.ClipToBounds = true;
            button.MinWidth = 120; button.MinHeight = 40;
            // A 5-unit gap after every button but the last, matching the (count - 1) * 5 that
            // SizeAreas subtracts.
            button.Margin = new Thickness(0, 0, _areasBar.Children.Count < _areas.Count - 1 ? 5 : 0, 0);
            button.Padding = new Thickness(10, 7, 10, 7);
            if (button.Content is Panel content)
            {
                foreach (var text in content.Children.OfType<TextBlock>())
                {
                    text.TextWrapping = TextWrapping.NoWrap;
                    text.TextTrimming = TextTrimming.CharacterEllipsis;
                    text.FontWeight = FontWeights.Medium;
                }
            }
            if (area.Id == _area)
            {
                selected = button;
                button.Background = RestaurantPalette.Selection;
                button.BorderBrush = Ui.Brush(RestaurantPalette.Theme.ColorsFor("blue").Edge);
            }
            _areasBar.Children.Add(button);
            if (!IsEditing && !_saving)
            {
                // The drop callback checks the state again, because editing, saving or the area
                // may change between registration and the drop. Dropping on the current area does
                // nothing.
                _drag?.RegisterArea(_areaDropOwner, button, area.Id, () =>
                {
                    if (IsEnabled && !IsEditing && !_saving && _area != area.Id)
                        AreaSelected?.Invoke(area.Id);
                });
            }
        }
        SizeAreas();
        // Widths depend on a viewport measured after layout, so sizing runs again at Loaded
        // priority and the selected area is scrolled into view. A later RenderAreas or an unload
        // makes this pass skip.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            if (generation != _areaRender || !IsLoaded) return;
            SizeAreas();
            selected?.BringIntoView();
        }));
        var plan = Tool("Floor plan", () => SetList(false), !IsEditing, "floor-plan");
        var list = Tool("Table list", () => SetList(true), !IsEditing, "table-list");
        plan.Margin = new Thickness(0, 0, 8, 0); list.Margin = new Thickness(0);
        AutomationProperties.SetName(plan, "Floor plan view");
        AutomationProperties.SetName(list, "Table list view");
        var selectedView = _listMode ? list : plan;
        selectedView.BorderBrush = Ui.Brush(RestaurantPalette.Theme.ColorsFor("blue").Edge);
        selectedView.Background = RestaurantPalette.Selection;
        AutomationProperties.SetItemStatus(selectedView, "Selected");
        _views.Children.Clear(); _views.Children.Add(plan); _views.Children.Add(list);
    }

    /// <summary>
    /// Shares the viewport width among all area buttons after the gaps, with no button below 120.
    /// Example: 800 wide with 4 areas gives (800 - 15) / 4 = 196.25; with 10 areas, (800 - 45) / 10
    /// = 75.5 is raised to 120 and the strip scrolls.
    /// </summary>
    private void SizeAreas()
    {
        var count = _areasBar.Children.Count;
        if (count == 0) return;
        var width = Math.Max(120, (_areaScroll.ViewportWidth - (count - 1) * 5) / count);
        foreach (var button in _areasBar.Children.OfType<Button>())
        {
            button.Width = width;
            if (button.Content is Panel content)
            {
                foreach (var text in content.Children.OfType<TextBlock>())
                {
                    // Caps each caption at 22 units less than the button width, never below zero,
                    // so long names trim with an ellipsis.
                    text.MaxWidth = Math.Max(0, width - 22);
                }
            }
        }
    }
    /// <summary>
    /// Switching views cancels any drag first, then rebuilds everything for the new mode.
    /// </summary>
    private void SetList(bool list) { CancelGesture(); _listMode = list; Render(); }

    /// <summary>
    /// Rebuilds the editing tools and the area caption. In list mode, or when not editing, only the
    /// caption appears. While editing, the tools follow the selection: name, size, rotate and
    /// remove for an object; shape and size for a table; size alone for a chair.
    /// </summary>
    private void RenderTools()
    {
        _tools.Children.Clear(); _layoutActions.Children.Clear(); _lessSpace = _moreSpace = null;
        _tools.Visibility = IsEditing ? Visibility.Visible : Visibility.Collapsed;
        foreach (var button in _modes.Children.OfType<Button>())
        {
            button.IsEnabled = !IsEditing && !_saving;
        }
        var areaName = _areas.FirstOrDefault(a => a.Id == _area)?.Name ?? "Tables";
        var area = Text(areaName.ToUpperInvariant(), 12, false, "Muted");
        area.Margin = new Thickness(0, 0, 12, 0);
        area.MaxWidth = 120;
        area.TextWrapping = TextWrapping.NoWrap;
        area.TextTrimming = TextTrimming.CharacterEllipsis;
        area.VerticalAlignment = VerticalAlignment.Center;
        _layoutActions.Children.Add(area);
        if (_listMode) { return; }
        if (!IsEditing) return;
        var instructions = Text("Drag to position · Arrow keys move the selection", 11, false, "Muted");
        instructions.Margin = new Thickness(0, 8, 12, 8);
        _tools.Children.Add(instructions);
        MenuTool("+ Add object", new[] { ("Rectangle", "rectangle"), ("Square", "square"), ("Circle", "circle"), ("Capsule", "capsule"), ("Wall", "wall") }, AddObject,
            Plan.Objects.Length < 200);
        var key = _selected;
        if (key?.Object == true)
        {
            var item = Plan.Objects.FirstOrDefault(o => o.Id == key.Id);
            if (item != null)
            {
                var labelBox = new TextBox { Text = item.Label, MaxLength = 40, Width = 170, Height = 35, Margin = new Thickness(0, 0, 8, 6), Padding = new Thickness(7), Background = RestaurantPalette.Panel, Foreground = RestaurantPalette.Ink, BorderBrush = RestaurantPalette.Edge, IsEnabled = !_saving };
                AutomationProperties.SetName(labelBox, "Object name");
                // Edits apply without a render, because a render would rebuild this text box and
                // take the user's focus; the canvas caption is updated directly instead. Control
                // characters are stripped first. The object is looked up again each time because
                // earlier keystrokes have replaced it.
                labelBox.TextChanged += (_, _) =>
                {
                    var value = new string(labelBox.Text.Where(c => !char.IsControl(c)).ToArray());
                    var current = Plan.Objects.FirstOrDefault(o => o.Id == item.Id);
                    if (current != null) Replace(current with { Label = value }, false);
                    if (_nodes.TryGetValue(key, out var node) && node.Caption != null) node.Caption.Text = value;
                };
                _tools.Children.Add(labelBox);
                SizeTools("Object size", item.Scale);
                _tools.Children.Add(Tool("Rotate 90°", Rotate));
                _tools.Children.Add(Tool("Remove object", () =>
                {
                    // Removal filters the object out of Plan and clears the selection, since the
                    // selected object no longer exists.
                    _draft = Plan with { Objects = Plan.Objects.Where(o => o.Id != item.Id).ToArray() };
                    _selected = null; Render();
                }));
            }
        }
        else if (key != null)
        {
            var table = Plan.Tables.FirstOrDefault(t => t.Id == key.Id);
            if (table != null)
            {
                // Shape choices exist only for the table itself, not for a selected chair. A shape
                // that would not fit within the editable height is refused with a message instead
                // of applied.
                if (key.Chair == null) MenuTool("Shape: " + (table.Rectangle ? "Rectangular" : table.Round ? "Round" : "Square"),
                    new[] { ("Square", "square"), ("Round", "round"), ("Rectangular", "rectangle") }, shape =>
                {
                    var candidate = RestaurantFloorLayout.Shape(table, shape);
                    if (RestaurantFloorLayout.Fits(candidate, EditableHeight)) Replace(candidate);
                    else SetMessage("Move the table away from the edge before changing its shape.");
                });
                // The size controls target the chair's own scale when a chair is selected,
                // otherwise the table's.
                SizeTools(key.Chair == null ? "Table size" : "Chair size",
                    key.Chair is int index ? table.Chairs[index].Scale : table.Scale);
            }
        }
        // Both space buttons step the plan height through the viewport's rules. Less space is also
        // bounded by the smallest height that still holds every element.
        _lessSpace = Tool("Less space", () =>
        {
            _draft = Plan with { Height = Viewport.LessSpace(Plan.Height, RestaurantFloorLayout.MinimumHeight(Plan)) };
            Render();
        });
        _tools.Children.Add(_lessSpace);
        _moreSpace = Tool("More space", () =>
        {
            _draft = Plan with { Height = Viewport.MoreSpace(Plan.Height) };
            Render();
        });
        _tools.Children.Add(_moreSpace);
        // Enables each space button only when its step would actually change the height.
        UpdateSpaceButtons();
        var save = Tool("Save", Save);
        save.Background = Ui.Brush(RestaurantPalette.Theme.ColorsFor("blue").Edge);
        save.Foreground = RestaurantPalette.Background;
        _tools.Children.Add(save);
        // Cancel discards the whole draft, not just the last change.
        _tools.Children.Add(Tool("Cancel", () =>
        {
            CancelGesture();
            _draft = null; _selected = null; SetMessage("");
            EditingChanged?.Invoke(false);
            Render();
        }));
    }

    /// <summary>
    /// A menu button. A fresh context menu is built on each click and anchored below the button.
    /// The variable is declared first so the click lambda can refer to the button it belongs to.
    /// </summary>
    private void MenuTool(string caption, (string Label, string Value)[] choices, Action<string> choose, bool enabled = true)
    {
        Button? button = null;
        button = Tool(caption + "  ▾", () =>
        {
            var menu = new ContextMenu { FontFamily = RestaurantFont, PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                Background = RestaurantPalette.Panel, Foreground = RestaurantPalette.Ink, BorderBrush = RestaurantPalette.Edge };
            foreach (var choice in choices)
            {
                var item = new MenuItem { Header = choice.Label, MinHeight = 40, Padding = new Thickness(14, 8, 14, 8) };
                item.Click += (_, _) => choose(choice.Value);
                menu.Items.Add(item);
            }
            RestaurantPalette.Apply(menu);
            button!.ContextMenu = menu;
            menu.IsOpen = true;
        }, enabled);
        _tools.Children.Add(button);
    }

    /// <summary>
    /// Size stepper in steps of 10 %. Minus is enabled above 20 % and plus below 200 %, matching
    /// the clamp in ResizeSelection. The label is scale × 100 rounded, so 1.2 shows 120%.
    /// </summary>
    private void SizeTools(string label, double scale)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 8, 6) };
        var caption = Text(label, 11, false, "Muted");
        caption.Margin = new Thickness(4, 0, 8, 0);
        panel.Children.Add(caption);
        var smaller = Tool("−", () => ResizeSelection(-0.1), scale > 0.2);
        smaller.Margin = new Thickness(0);
        panel.Children.Add(smaller);
        var percent = Text(Math.Round(scale * 100) + "%", 12, false, "Ink");
        percent.MinWidth = 48;
        percent.TextAlignment = TextAlignment.Center;
        panel.Children.Add(percent);
        var larger = Tool("+", () => ResizeSelection(0.1), scale < 2);
        larger.Margin = new Thickness(0);
        panel.Children.Add(larger);
        _tools.Children.Add(new Border
        {
            Child = panel,
            Background = RestaurantPalette.Panel,
            BorderBrush = RestaurantPalette.Edge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(3)
        });
    }

    /// <summary>
    /// Validates the draft, then hands a copy, the area and the document revision to the host.
    /// Failures of the two caught exception types are shown as a message and editing continues.
    /// With no subscriber nothing is sent, and _saving stays false.
    /// </summary>
    private void Save()
    {
        if (_saving || _draft == null) return;
        try
        {
            RestaurantFloorLayout.Validate(_draft);
            if (SaveLayoutRequested == null)
            {
                SetMessage("The floor layout store is not ready.");
                return;
            }
            CancelGesture();
            // Set before re-rendering, so the rebuilt tools and areas come out disabled. The
            // canvas is disabled directly rather than rebuilt.
            _saving = true;
            SetMessage("");
            RenderTools();
            RenderAreas();
            _world.IsEnabled = false;
            SaveLayoutRequested(_area, _document.Revision, RestaurantFloorLayout.Copy(_draft));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            _saving = false;
            SetMessage(ex.Message);
            Render();
        }
    }

    /// <summary>
    /// Adds a floor object at the centre of the visible area, converting scroll offsets to layout
    /// units by dividing by the scale. Example: offset 0, viewport 800 wide, scale 0.8 gives X =
    /// 400 / 0.8 = 500. Shapes not listed take the 240×90 size.
    /// </summary>
    private void AddObject(string shape)
    {
        if (_draft == null || _saving || Plan.Objects.Length >= 200) return;
        var (width, height) = shape switch
        {
            "square" => (120d, 120d),
            "circle" => (100d, 100d),
            "capsule" => (220d, 76d),
            "wall" => (300d, 16d),
            _ => (240d, 90d)
        };
        var scale = Viewport.Scale;
        // The id is a new GUID written as 32 hex digits; the label starts empty, the angle at 0
        // and the scale at 1.
        var item = new RestaurantFloorObject(Guid.NewGuid().ToString("N"), shape, "",
            (_scroll.HorizontalOffset + _scroll.ViewportWidth / 2) / scale,
            (_scroll.VerticalOffset + _scroll.ViewportHeight / 2) / scale,
            width, height, 0, 1);
        // A zero move passes the new object through the same limits that drags use.
        item = RestaurantFloorLayout.Move(item, 0, 0, EditableHeight);
        _draft = Plan with { Objects = Plan.Objects.Append(item).ToArray() };
        // Lengthens the draft when the object's lower edge lies below the current height.
        IncludeDraftContent(item.Y + RestaurantFloorLayout.ObjectMargins(item).Y);
        // Selects the new object so its tools appear at once.
        _selected = new Selection(item.Id, Object: true);
        Render();
    }

    /// <summary>
    /// Rotates the selected object by 90°, wrapping 270 back to 0. If the rotated half-extents,
    /// doubled, exceed the 1000 width or the 20000 height limit, the object cannot fit at all and
    /// the rotation is refused.
    /// </summary>
    private void Rotate()
    {
        if (_draft == null || _selected is not { Object: true } key) return;
        var item = Plan.Objects.FirstOrDefault(o => o.Id == key.Id);
        if (item == null) return;
        var rotated = item with { Angle = (item.Angle + 90) % 360 };
        var (horizontal, vertical) = RestaurantFloorLayout.ObjectMargins(rotated);
        if (horizontal * 2 > 1000 || vertical * 2 > 20000)
        {
            SetMessage("Make this object smaller before rotating it across the floor.");
            return;
        }
        // The height first grows to hold the rotated object's full vertical span; a vertical
        // margin of 160.4, for example, needs at least 321. The object is then moved back inside
        // the bounds.
        _draft = Plan with { Height = Math.Max(Plan.Height, Math.Ceiling(vertical * 2)) };
        Replace(RestaurantFloorLayout.Move(rotated, 0, 0, EditableHeight));
    }

    /// <summary>
    /// Changes the selected element's scale by delta, clamped to 0.2–2 and rounded to one decimal
    /// so repeated steps do not drift: 0.3 - 0.1 gives exactly 0.2, and 1.95 + 0.1 clamps to 2. A
    /// result that would not fit is refused with a message.
    /// </summary>
    private void ResizeSelection(double delta)
    {
        if (_draft == null || _selected is not { } key) return;
        if (key.Object)
        {
            var item = Plan.Objects.FirstOrDefault(o => o.Id == key.Id);
            if (item != null)
            {
                var candidate = item with { Scale = Math.Round(Math.Clamp(item.Scale + delta, .2, 2), 1) };
                if (RestaurantFloorLayout.Fits(candidate, EditableHeight)) Replace(candidate);
                else SetMessage("Move the object away from the edge before increasing its size.");
                return;
            }
        }
        var table = Plan.Tables.FirstOrDefault(t => t.Id == key.Id);
        if (table == null) return;
        // A chair resize copies the chair array with only the indexed chair changed.
        var candidate2 = key.Chair is int index
            ? table with { Chairs = table.Chairs.Select((c, i) => i != index ? c : c with { Scale = Math.Round(Math.Clamp(c.Scale + delta, .2, 2), 1) }).ToArray() }
            : table with { Scale = Math.Round(Math.Clamp(table.Scale + delta, .2, 2), 1) };
        if (RestaurantFloorLayout.Fits(candidate2, EditableHeight)) Replace(candidate2);
        else SetMessage("Move the selection away from the edge before increasing its size.");
    }

    /// <summary>
    /// Swaps in a table by id and lengthens the draft to hold the lowest point of the table and its
    /// chairs. Chair positions are offsets from the table centre, and an empty chair list
    /// contributes 0. Callers pass render false during drags and typing to update positions without
    /// rebuilding controls.
    /// </summary>
    private void Replace(RestaurantTablePosition table, bool render = true)
    {
        if (_draft == null) return;
        _draft = Plan with { Tables = Plan.Tables.Select(t => t.Id == table.Id ? table : t).ToArray() };
        IncludeDraftContent(Math.Max(
            table.Y + RestaurantFloorLayout.TableMargin(table),
            table.Chairs.Select(c => table.Y + c.Y + RestaurantFloorLayout.ChairMargin(c)).DefaultIfEmpty().Max()));
        if (render) Render();
    }

    /// <summary>
    /// Object counterpart of the table overload: swaps the object in by id and grows the height to
    /// its lower edge.
    /// </summary>
    private void Replace(RestaurantFloorObject item, bool render = true)
    {
        if (_draft == null) return;
        _draft = Plan with { Objects = Plan.Objects.Select(o => o.Id == item.Id ? item : o).ToArray() };
        IncludeDraftContent(item.Y + RestaurantFloorLayout.ObjectMargins(item).Y);
        if (render) Render();
    }

    /// <summary>
    /// Only ever grows the draft height, rounding up: content reaching 625.2 on a 600-high draft
    /// makes it 626. Shrinking is left to Less space.
    /// </summary>
    private void IncludeDraftContent(double minimum)
    {
        if (_draft != null && minimum > _draft.Height)
            _draft = _draft with { Height = Math.Ceiling(minimum) };
    }

    /// <summary>
    /// Rebuilds the floor or the list from Plan. It first clears the timer, elapsed labels, drop
    /// targets and node maps, so nothing from the previous render survives. Canvas children are
    /// added objects first, then chairs, then tables, so tables draw on top. Positions, scale,
    /// tints and the elapsed clock are refreshed at the end.
    /// </summary>
    private void RenderWorld()
    {
        _elapsedTimer.Stop();
        _elapsedLabels.Clear();
        _drag?.ClearTargets(this);
        _world.IsEnabled = !_saving;
        _nodes.Clear(); _kitchenButtons.Clear(); _world.Children.Clear(); _list.Children.Clear();
        _scroll.Content = _listMode ? _list : _worldHost;
        if (_listMode)
        {
            RenderList();
            PaintKitchenProgress();
            UpdateElapsedClock();
            return;
        }
        foreach (var item in Plan.Objects)
        {
            var label = Text(item.Label, 14, true, "Ink");
            label.TextWrapping = TextWrapping.NoWrap;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.TextAlignment = TextAlignment.Center;
            // Circles and capsules get a radius of 999 for fully round ends; walls get 2 and other
            // objects 7.
            var node = CreateNode(new Selection(item.Id, Object: true), label, item.Width, item.Height,
                item.Shape is "circle" or "capsule" ? 999 : item.Shape == "wall" ? 2 : 7,
                item.Shape == "wall" ? "#77818A" : "#52606A",
                item.Shape == "wall" ? "#A1A9AF" : "#85919A", 2);
            // Objects take pointer input only while editing; otherwise clicks pass through to
            // whatever lies beneath.
            node.Button.IsHitTestVisible = IsEditing;
            // Replaces the entry CreateNode added, so the node carries its caption for live
            // renaming and upright text.
            _nodes[node.Key] = node with { Caption = label };
            AutomationProperties.SetName(node.Button, "Move object " + (item.Label.Length > 0 ? item.Label : item.Shape));
        }
        foreach (var position in Plan.Tables)
        {
            var table = _tables.FirstOrDefault(t => t.Id == position.Id);
            // Positions whose id has no matching table record are not drawn.
            if (table == null) continue;
            for (var index = 0; index < position.Chairs.Length; index++)
            {
                // Chairs are drawn larger while editing (36×22 rather than 30×11) and take pointer
                // input only then.
                var key = CreateNode(new Selection(table.Id, index), null, IsEditing ? 36 : 30, IsEditing ? 22 : 11,
                    3, IsEditing ? "#425D71" : "#394B5A", IsEditing ? "#91B1CA" : "#72899C", IsEditing ? 2 : 1);
                key.Button.IsHitTestVisible = IsEditing;
                AutomationProperties.SetName(key.Button, $"Move chair {index + 1} at {table.Name}");
            }
            // Open count and total include the active sale when it belongs to this table.
            var balance = TableBalance(table.Id);
            var open = balance.Open;
            var total = balance.Total;
            var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            AddCopy(copy, table.Name, 20, true);
            AddCopy(copy, table.Seats + " seats" + (open > 0 ? " · " + open + " open" : ""), 12);
            // Open tables show the elapsed caption and the total with two decimals in invariant
            // culture; other tables show Available.
            if (open > 0)
            {
                copy.Children.Add(ElapsedLabel(table.Id));
                AddCopy(copy, total.ToString("0.00", CultureInfo.InvariantCulture), 14, true);
            }
            else
            {
                AddCopy(copy, "Available", 12);
            }
            foreach (var label in copy.Children.OfType<TextBlock>())
            {
                label.Margin = new Thickness(0, 1, 0, 1);
            }
            // Before scaling, rectangular tables are 200×112, round ones 126×126 and square ones
            // 130×112.
            var node = CreateNode(new Selection(table.Id), copy,
                position.Rectangle ? 200 : position.Round ? 126 : 130,
                position.Round ? 126 : 112,
                position.Round ? 999 : position.Rectangle ? 14 : 18,
                open > 0 ? "#293F4F" : "#2B343D",
                open > 0 ? "#6DA7C6" : "#627282", 1.5);
            // Tables are drop targets only outside editing and saving.
            if (!IsEditing && !_saving)
            {
                _drag?.RegisterTarget(this, node.Button, new RestaurantDropTarget(table.Id, null), table.Name);
            }
            // Registered for kitchen tinting, which PaintKitchenProgress applies at the end of
            // this render.
            _kitchenButtons[table.Id] = node.Button;
            // Opening a table is blocked while editing or saving; while editing, the click handler
            // from CreateNode selects the table instead.
            node.Button.Click += (_, _) => { if (!IsEditing && !_saving && IsEnabled) TableSelected?.Invoke(table); };
            AutomationProperties.SetName(node.Button, $"{(IsEditing ? "Move table" : "Open table")} {table.Name}, {table.Seats} seats, {open} open checks");
        }
        UpdatePositions();
        ResizeWorld();
        PaintKitchenProgress();
        UpdateElapsedClock();
    }

    private static void AddCopy(Panel copy, string text, double size, bool bold = false)
    {
        var block = Text(text, size, bold, "Ink");
        block.TextAlignment = TextAlignment.Center;
        block.TextWrapping = TextWrapping.NoWrap;
        block.TextTrimming = TextTrimming.CharacterEllipsis;
        block.Margin = new Thickness(0, 2, 0, 2);
        copy.Children.Add(block);
    }

    /// <summary>
    /// Creates and registers one element: a frame of the given size, a hidden highlight ring 7
    /// units outside it, and a button filling it. Dictionary.Add throws if the same selection is
    /// added twice in one render. The button handles selection on click, mouse and touch drags, and
    /// arrow-key moves, each acting only while editing.
    /// </summary>
    private Node CreateNode(Selection key, UIElement? content, double width, double height, double radius, string background, string edge, double border)
    {
        var frame = new Grid { Width = width, Height = height, RenderTransformOrigin = new Point(.5, .5) };
        var ring = new Border { CornerRadius = new CornerRadius(radius + 6), BorderThickness = new Thickness(3),
            BorderBrush = Ui.Brush("#F59E0B"), Margin = new Thickness(-7), IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        frame.Children.Add(ring);
        var button = Button("", () => { });
        button.Content = content;
        button.MinHeight = button.MinWidth = 0; button.Margin = new Thickness(0);
        // Only table nodes get inner padding for their text; chairs and objects fill edge to edge.
        button.Padding = new Thickness(key is { Chair: null, Object: false } ? 9 : 0);
        button.Background = Ui.Brush(background); button.Foreground = RestaurantPalette.Ink; button.BorderBrush = Ui.Brush(edge); button.BorderThickness = new Thickness(border);
        Ui.SetCornerRadius(button, new CornerRadius(radius));
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        frame.Children.Add(button);
        // Automatic text contrast is bound to tables only, since their fill changes with kitchen
        // state.
        if (!key.Object && key.Chair == null)
            RestaurantTableTextContrast.Bind(button);
        var node = new Node(key, frame, button, ring);
        _nodes.Add(key, node); _world.Children.Add(frame);
        button.Click += (_, _) =>
        {
            if (IsEditing && !_saving)
            {
                // A selection change rebuilds only the tools and positions, leaving the floor
                // controls in place.
                _selected = key; RenderTools(); UpdatePositions();
            }
        };
        button.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Mouse events that come from a stylus or touch are ignored here. Touch drags go
            // through the touch handlers, so one contact never starts two gestures.
            if (e.StylusDevice != null || !IsEditing) return;
            Start(key, e.GetPosition(this), button, null); e.Handled = true;
        };
        button.PreviewMouseMove += (_, e) =>
        {
            // Only a mouse gesture follows mouse moves, and only while the left button is held.
            if (_gesture is { Touch: null } && e.LeftButton == MouseButtonState.Pressed) { Move(e.GetPosition(this)); e.Handled = true; }
        };
        button.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (_gesture is { Touch: null }) { FinishGesture(e.GetPosition(this)); e.Handled = true; }
        };
        // Losing capture mid-drag, for example to another window, reverts the drag. ReleaseGesture
        // clears _gesture before releasing capture, so its own release does not trigger this.
        button.LostMouseCapture += (_, _) => { if (_gesture is { Touch: null }) CancelGesture(); };
        button.PreviewTouchDown += (_, e) =>
        {
            if (!IsEditing) return;
            Start(key, e.GetTouchPoint(this).Position, button, e.TouchDevice); e.Handled = true;
        };
        button.PreviewTouchMove += (_, e) =>
        {
            // Touch events must match the device that started the gesture, so a second finger is
            // ignored.
            if (_gesture?.Touch == e.TouchDevice) { Move(e.GetTouchPoint(this).Position); e.Handled = true; }
        };
        button.PreviewTouchUp += (_, e) =>
        {
            if (_gesture?.Touch == e.TouchDevice) { FinishGesture(e.GetTouchPoint(this).Position); e.Handled = true; }
        };
        button.LostTouchCapture += (_, e) => { if (_gesture?.Touch == e.TouchDevice) CancelGesture(); };
        button.PreviewKeyDown += (_, e) => MoveKey(key, e);
        return node;
    }

    /// <summary>
    /// List view: one button per table in the current area, showing name, seats, open count, total
    /// and elapsed time. The current table gets the highlighted border. Buttons are drop targets
    /// outside editing and saving, and join the kitchen tint set.
    /// </summary>
    private void RenderList()
    {
        foreach (var table in _tables.Where(t => t.AreaId == _area))
        {
            var balance = TableBalance(table.Id);
            var (open, total) = balance;
            var copy = Ui.Grid("Auto,Auto,Auto", "*,Auto", 10, 4);
            Ui.Put(copy, Text(table.Name, 18, true, "Ink"), 0, 0);
            Ui.Put(copy, Text(table.Seats + " seats", 12, false, "Ink"), 0, 1);
            Ui.Put(copy, Text(open > 0 ? open + " checks open" : "Available", 12, false, "Ink"), 1, 0);
            if (open > 0) Ui.Put(copy, Text(total.ToString("0.00", CultureInfo.InvariantCulture), 14, true, "Ink"), 1, 1);
            if (open > 0) Ui.Put(copy, ElapsedLabel(table.Id), 2, 0);
            var button = Tool(table.Name, () => TableSelected?.Invoke(table));
            if (!IsEditing && !_saving)
            {
                _drag?.RegisterTarget(this, button, new RestaurantDropTarget(table.Id, null), table.Name);
            }
            button.Content = copy;
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.MinHeight = 78;
            button.Padding = new Thickness(15);
            button.Margin = new Thickness(0, 0, 0, 8);
            button.Background = Ui.Brush(open > 0 ? "#293F4F" : "#2B343D");
            button.BorderBrush = Ui.Brush(table.Id == _current ? "#F59E0B" : open > 0 ? "#6DA7C6" : "#627282");
            Ui.SetCornerRadius(button, new CornerRadius(10));
            RestaurantTableTextContrast.Bind(button);
            _list.Children.Add(button);
            _kitchenButtons[table.Id] = button;
        }
    }

    /// <summary>
    /// Caption for how long the table's checks have been open. The active sale counts only when it
    /// is open on this table, using its order's creation time. RestaurantElapsedTime.OldestSavedAt
    /// combines that time with the saved checks' creation times.
    /// </summary>
    private TextBlock ElapsedLabel(string tableId)
    {
        DateTimeOffset? savedSince = CurrentSale is { Header.Status: "Open" } sale
            && sale.Header.Restaurant?.TableId == tableId
            ? sale.Header.Order?.CreatedAt : null;
        var since = RestaurantElapsedTime.OldestSavedAt(
            _checks.Where(c => c.Restaurant.TableId == tableId).Select(c => c.Order.CreatedAt), savedSince);
        var label = Text(RestaurantElapsedTime.Caption(since, DateTimeOffset.UtcNow), 11, false, "Muted");
        label.TextAlignment = _listMode ? TextAlignment.Left : TextAlignment.Center;
        label.TextWrapping = TextWrapping.NoWrap;
        // No durable check start → the caption stays out of the layout entirely.
        if (since is null) label.Visibility = Visibility.Collapsed;
        // Kept so RefreshElapsedLabels can update the text later.
        _elapsedLabels.Add((label, since));
        return label;
    }

    /// <summary>
    /// The timer runs only while the panel is loaded and visible and at least one caption has a
    /// start time. Starting it also refreshes at once, so captions are current without waiting 30
    /// seconds.
    /// </summary>
    private void UpdateElapsedClock()
    {
        if (IsLoaded && IsVisible && _elapsedLabels.Any(l => l.Since != null))
        {
            RefreshElapsedLabels();
            _elapsedTimer.Start();
        }
        else
        {
            _elapsedTimer.Stop();
        }
    }

    /// <summary>
    /// Recomputes every caption against one shared current time and writes only those that changed.
    /// </summary>
    private void RefreshElapsedLabels()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var (label, since) in _elapsedLabels)
        {
            var caption = RestaurantElapsedTime.Caption(since, now);
            if (label.Text != caption) label.Text = caption;
        }
    }

    /// <summary>
    /// Counts and sums a table's checks. Saved checks always count. The active sale adds one more
    /// when it is open on this table and either has an order or has a line with Borrador 0 that is
    /// not ModifierRemovedByEdit; its amount is the unpaid line totals passed through
    /// SaleTips.Include. Example: saved checks of 12.50 and 7.00 plus a qualifying sale of 5.00
    /// give (3, 24.50).
    /// </summary>
    private (int Open, decimal Total) TableBalance(string tableId)
    {
        var savedChecks = _checks.Where(c => c.Restaurant.TableId == tableId).ToArray();
        var displayed = CurrentSale?.Header.Status == "Open"
            && CurrentSale.Header.Restaurant?.TableId == tableId
            && (CurrentSale.Header.Order != null
                || CurrentSale.Lines.Any(line => line.Borrador == 0 && !line.ModifierRemovedByEdit));
        var open = savedChecks.Length + (displayed ? 1 : 0);
        var total = savedChecks.Sum(c => c.Total)
            + (displayed
                ? SaleTips.Include(CurrentSale!, Pos01Calculator.UnpaidTotals(CurrentSale!.Lines)).Total
                : 0m);
        return (open, total);
    }

    /// <summary>
    /// Applies the viewport scale to the canvas as a LayoutTransform, so the scroll extents follow
    /// the scaled size, and sets the canvas height. Each is assigned only when it differs by more
    /// than a millionth, which avoids layout passes that would re-enter through the size events.
    /// </summary>
    private void ResizeWorld()
    {
        if (_listMode || _resizingWorld) return;
        _resizingWorld = true;
        try
        {
            var viewport = Viewport;
            if (Math.Abs(_world.LayoutTransform.Value.M11 - viewport.Scale) > .000001)
                _world.LayoutTransform = new ScaleTransform(viewport.Scale, viewport.Scale);
            if (double.IsNaN(_world.Height) || Math.Abs(_world.Height - viewport.Height) > .000001)
                _world.Height = viewport.Height;
            UpdateSpaceButtons();
        }
        finally
        {
            _resizingWorld = false;
        }
    }

    /// <summary>
    /// Both buttons are disabled during a save. Otherwise each is enabled only when its step
    /// changes the height; Less space is off when LessSpace returns no smaller height than the
    /// current one.
    /// </summary>
    private void UpdateSpaceButtons()
    {
        var viewport = Viewport;
        if (_lessSpace != null) _lessSpace.IsEnabled = !_saving && viewport.LessSpace(Plan.Height, RestaurantFloorLayout.MinimumHeight(Plan)) < Plan.Height;
        if (_moreSpace != null) _moreSpace.IsEnabled = !_saving && viewport.MoreSpace(Plan.Height) > Plan.Height;
    }

    /// <summary>
    /// Places every node on the canvas from Plan. X and Y are centre points, so the frame's
    /// top-left is the centre minus half its size. A chair adds its offset to the table centre and
    /// uses its own scale and angle. Scale and then rotation are applied about the frame centre.
    /// </summary>
    private void UpdatePositions()
    {
        foreach (var node in _nodes.Values)
        {
            double x, y, scale; int angle = 0;
            if (node.Key.Object)
            {
                var item = Plan.Objects.First(o => o.Id == node.Key.Id);
                x = item.X; y = item.Y; scale = item.Scale; angle = item.Angle;
                if (node.Caption != null)
                {
                    node.Caption.RenderTransformOrigin = new Point(.5, .5);
                    // Object captions are rotated back by the object's angle so the text stays
                    // upright.
                    node.Caption.RenderTransform = new System.Windows.Media.RotateTransform(-angle);
                }
            }
            else
            {
                var table = Plan.Tables.First(t => t.Id == node.Key.Id);
                x = table.X; y = table.Y; scale = table.Scale;
                if (node.Key.Chair is int chairIndex)
                {
                    var chair = table.Chairs[chairIndex]; x += chair.X; y += chair.Y; scale = chair.Scale; angle = chair.Angle;
                }
            }
            Canvas.SetLeft(node.Frame, x - node.Frame.Width / 2);
            Canvas.SetTop(node.Frame, y - node.Frame.Height / 2);
            var transform = new TransformGroup();
            transform.Children.Add(new ScaleTransform(scale, scale));
            transform.Children.Add(new System.Windows.Media.RotateTransform(angle));
            node.Frame.RenderTransform = transform;
            // Outside editing, only the current table's ring shows; while editing, only the
            // selected element's ring shows.
            node.Ring.Visibility = !IsEditing
                ? node.Key.Object || node.Key.Chair != null || node.Key.Id != _current ? Visibility.Collapsed : Visibility.Visible
                : node.Key == _selected ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Begins a drag only while editing with no save or other drag in progress. The draft copy
    /// taken here is what Move offsets from and what a cancel restores. Focus moves to the element
    /// so arrow keys follow it. If capture fails, the gesture is dropped.
    /// </summary>
    private void Start(Selection key, Point point, UIElement target, TouchDevice? touch)
    {
        if (_saving || _draft == null || _gesture != null) return;
        _selected = key; _gesture = new Gesture(key, point, RestaurantFloorLayout.Copy(_draft), target, touch);
        target.Focus();
        if (touch == null ? !target.CaptureMouse() : !target.CaptureTouch(touch)) { _gesture = null; return; }
        RenderTools(); UpdatePositions();
    }

    /// <summary>
    /// Moves the dragged element by the total pointer offset since Start, converted from panel
    /// units to layout units by the canvas scale. Example: 80 units right at scale 0.8 is 100
    /// layout units. The position is always derived from Before, so rounding from earlier moves
    /// does not accumulate.
    /// </summary>
    private void Move(Point point)
    {
        var gesture = _gesture;
        if (gesture == null || _draft == null || _saving) return;
        var scale = _world.LayoutTransform.Value.M11;
        var dx = (point.X - gesture.Start.X) / scale;
        var dy = (point.Y - gesture.Start.Y) / scale;
        if (gesture.Key.Object)
        {
            var item = gesture.Before.Objects.First(o => o.Id == gesture.Key.Id);
            Replace(RestaurantFloorLayout.Move(item, dx, dy, EditableHeight), false);
        }
        else
        {
            var table = gesture.Before.Tables.First(t => t.Id == gesture.Key.Id);
            Replace(RestaurantFloorLayout.Move(table, dx, dy, EditableHeight, gesture.Key.Chair), false);
        }
        UpdatePositions();
    }

    /// <summary>
    /// Converts the release point to canvas units. Releasing outside 0–1000 across or
    /// 0–EditableHeight down reverts the drag; releasing anywhere else keeps the draft as moved.
    /// </summary>
    private void FinishGesture(Point point)
    {
        point = TranslatePoint(point, _world);
        if (point.X < 0 || point.X > 1000 || point.Y < 0 || point.Y > EditableHeight)
        {
            CancelGesture();
            return;
        }
        ReleaseGesture();
    }

    /// <summary>
    /// Clears _gesture before releasing capture, so the LostMouseCapture and LostTouchCapture
    /// handlers find no gesture and do not cancel it.
    /// </summary>
    private void ReleaseGesture()
    {
        var gesture = _gesture; _gesture = null;
        if (gesture == null) return;
        if (gesture.Touch == null) gesture.Target.ReleaseMouseCapture();
        else gesture.Target.ReleaseTouchCapture(gesture.Touch);
    }

    /// <summary>
    /// Ends a drag and restores the draft to its copy from the start of the gesture; with no
    /// gesture it does nothing.
    /// </summary>
    private void CancelGesture()
    {
        var gesture = _gesture;
        if (gesture == null) return;
        ReleaseGesture();
        if (_draft != null)
        {
            _draft = gesture.Before;
            UpdatePositions(); ResizeWorld();
        }
    }

    /// <summary>
    /// Arrow keys move the focused element by 10 units, or 1 with Shift, from its current position;
    /// Escape reverts a drag. Only the tools and positions are rebuilt afterwards, so the focused
    /// button survives for the next key press.
    /// </summary>
    private void MoveKey(Selection key, KeyEventArgs e)
    {
        if (!IsEditing || _saving) return;
        if (e.Key == Key.Escape) { CancelGesture(); e.Handled = true; return; }
        var direction = e.Key switch { Key.Left => (-1, 0), Key.Right => (1, 0), Key.Up => (0, -1), Key.Down => (0, 1), _ => (0, 0) };
        if (direction == (0, 0)) return;
        e.Handled = true;
        _selected = key;
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 1 : 10;
        if (key.Object)
        {
            var item = Plan.Objects.First(o => o.Id == key.Id);
            Replace(RestaurantFloorLayout.Move(item, direction.Item1 * step, direction.Item2 * step, EditableHeight), false);
        }
        else
        {
            var table = Plan.Tables.First(t => t.Id == key.Id);
            Replace(RestaurantFloorLayout.Move(table, direction.Item1 * step, direction.Item2 * step, EditableHeight, key.Chair), false);
        }
        UpdatePositions(); RenderTools();
    }
}

/// <summary>Keeps a table button's text dark on light fills and white on dark fills whenever its background changes.</summary>
internal static class RestaurantTableTextContrast
{
    /// <summary>
    /// Descriptor used to observe Background changes on any Control.
    /// </summary>
    private static readonly System.ComponentModel.DependencyPropertyDescriptor BackgroundChange =
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(Control.BackgroundProperty, typeof(Control));

    /// <summary>
    /// Sets Foreground from the background's luminance now and on every later Background change.
    /// Only solid brushes are judged; other brushes leave the foreground unchanged.
    /// </summary>
    internal static void Bind(Control button)
    {
        void Apply(object? sender, EventArgs args)
        {
            if (button.Background is not SolidColorBrush { Color: var color }) return;
            // Converts an sRGB channel to linear light, using the linear segment for dark values
            // and the 2.4 power curve above it.
            static double Linear(byte channel)
            {
                var normalized = channel / 255.0;
                return normalized <= .04045 ? normalized / 12.92 : Math.Pow((normalized + .055) / 1.055, 2.4);
            }
            // Relative luminance from weighted linear channels. Example: the fill #2B343D gives
            // about 0.033, below 0.179, so its text is white; pure white gives 1 and dark text.
            var luminance = .2126 * Linear(color.R) + .7152 * Linear(color.G) + .0722 * Linear(color.B);
            button.Foreground = Ui.Brush(luminance > .179 ? "#141414" : "#FFFFFF");
        }
        BackgroundChange.AddValueChanged(button, Apply);
        // Runs once immediately, so the current background is judged without waiting for a change.
        Apply(null, EventArgs.Empty);
    }
}
