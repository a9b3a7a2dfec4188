/*
 * Shows one restaurant sale as a touch-driven, virtualized list of Guest headers and item lines,
 * above a totals block and command buttons. Bind flattens the sale into slots: one header per
 * displayed Guest, then that Guest's lines. MeasureRows gives each slot a fixed top and height on
 * a Canvas, and RenderRows creates elements only for slots near the viewport and removes the rest.
 * Rows change nothing themselves; they raise the panel's public events, and a generation number
 * captured at creation makes callbacks from rows or menus built for an earlier Bind do nothing.
 * Drags go through an optional RestaurantDragCoordinator, while the nested RestaurantTouchRow
 * turns taps, vertical pans and horizontal swipes into selection, scrolling and revealed edit or
 * Void actions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using OblaRo.App;
using OblaRo.Core;
using Control = System.Windows.Controls.Control;
using Panel = System.Windows.Controls.Panel;
using UserControl = System.Windows.Controls.UserControl;

namespace OblaRo.Wpf;

/// <summary>Touch-first virtualized Restaurant cart for the POS 01 ticket column.</summary>
internal sealed partial class RestaurantCartPanel : UserControl
{
    /// <summary>One item row or one Guest header in a Guest-grouped check.</summary>
    private sealed record CartSlot(
        int Guest, DetailLine? Line, CartModifierTreeInfo Tree)
    { public double Top; public double Height; }

    /// <summary>
    /// Raised by the heading and bottom command buttons; RefreshEnabled keeps each of these buttons
    /// disabled while its event has no subscriber.
    /// </summary>
    public event Action? HoldRequested;
    public event Action? SendRequested;
    public event Action? AddGuestRequested;
    public event Action? PayRequested;
    public event Action? SplitRequested;
    public event Action? ChecksRequested;
    /// <summary>
    /// Carries a Guest number from a header tap, or from the click action handed to the drag
    /// coordinator for a header press.
    /// </summary>
    public event Action<int>? GuestSelected;
    /// <summary>
    /// Raised from a Guest drag's activation callback. That callback succeeds only if
    /// ActiveTransferGuest equals the Guest right after the event returns, so a handler must set
    /// the property synchronously.
    /// </summary>
    public event Action<int>? TransferRequested;
    /// <summary>
    /// Raised by a header's edit button, which exists only for Guest numbers of zero or more.
    /// </summary>
    public event Action<int>? GuestNameEditRequested;
    public event Action? GuestDragEnded;
    public event Action<Guid>? LineSelected;
    /// <summary>
    /// The string is "quantity", "price", "modify" or "void" from the swipe buttons. It is raised
    /// only after the line passes RestaurantKitchenLocks.CanEdit against the sale bound at tap
    /// time.
    /// </summary>
    public event Action<Guid, string>? LineActionRequested;
    /// <summary>
    /// Null asks for the whole order; a number asks for that Guest's items only, as chosen in the
    /// reprint menu.
    /// </summary>
    public event Action<int?>? ReprintRequested;
    /// <summary>
    /// Assigning the coordinator already in use does nothing, so it does not cancel a running drag.
    /// A replaced coordinator has its drag cancelled, its event unhooked and this panel removed as
    /// owner. Drop regions are registered only in Bind, so a coordinator set after binding learns
    /// them at the next Bind.
    /// </summary>
    public RestaurantDragCoordinator? DragCoordinator
    {
        get => _drag;
        set
        {
            if (ReferenceEquals(_drag, value)) return;
            _drag?.Cancel();
            if (_drag != null) _drag.GuestActivationEnded -= GuestActivationEnded;
            _drag?.RemoveOwner(this);
            _drag = value;
            if (_drag != null)
                _drag.GuestActivationEnded += GuestActivationEnded;
            _drag?.RegisterViewport(this, _scroll, true);
        }
    }
    private void GuestActivationEnded() => GuestDragEnded?.Invoke();
    /// <summary>
    /// Non-null while a Guest's items are being moved. Item rows, + Guest, name edits and every
    /// other Guest header are then disabled, and that Guest's header shows " · Drag". Setting a
    /// different value closes an open swipe and refreshes enabled states; setting the same value
    /// does nothing.
    /// </summary>
    public int? ActiveTransferGuest
    {
        get => _activeTransferGuest;
        set
        {
            if (_activeTransferGuest == value) return;
            _activeTransferGuest = value;
            CloseSwipe();
            RefreshEnabled();
        }
    }
    /// <summary>
    /// There is no equality check, so setting the current value again still repaints highlights and
    /// scrolls the line's modifier group into view. Bind clears it when the line no longer has a
    /// slot.
    /// </summary>
    public Guid? SelectedLine
    {
        get => _selectedLine;
        set
        {
            _selectedLine = value;
            RefreshSelection();
            RevealSelection();
        }
    }
    /// <summary>
    /// Only the five tax captions are read here, by RenderTotals; a blank caption is shown as "Tax
    /// n".
    /// </summary>
    public ReceiptFormatProfile ReceiptFormat { get; set; }
        = new(0, 0, 0, "TAX 1", "TAX 2", "TAX 3", "TAX 4", "TAX 5", 0, "");
    /// <summary>
    /// Used only inside Bind for line grouping, so a change shows at the next Bind.
    /// </summary>
    public IReadOnlyDictionary<int, PosModifierCatalog>? ModifierCatalogs { get; set; }
    /// <summary>
    /// Maps a table id to its display name; when unset or returning null, the header's TableName is
    /// used. The Quick Sale checks compare against this resolved name.
    /// </summary>
    public Func<string, string>? ResolveTableName { get; set; }
    public bool PaymentAvailable { get; set; } = true;
    /// <summary>
    /// These kitchen-lock inputs are read when a row is created, when a swipe action runs and when
    /// a drag is validated. Rows already realized keep the Configure result from their creation
    /// until the next Bind or until they are realized again.
    /// </summary>
    public IReadOnlySet<Guid> KitchenSentLineIds { get; set; } = new HashSet<Guid>();
    public bool KitchenVoidProtectionReady { get; set; }
    /// <summary>
    /// Read through each row's MotionAllowed every time Reveal runs, together with the system
    /// client-area animation setting.
    /// </summary>
    public bool MotionEnabled { get; set; } = true;

    /// <summary>
    /// Last bound snapshot; it is assigned only in Bind. While it is null, RenderRows, ShowReprint
    /// and drags do nothing.
    /// </summary>
    private SaleSnapshot? _sale;
    /// <summary>
    /// Guest whose header RefreshSelection highlights.
    /// </summary>
    private int _guest;
    /// <summary>
    /// Incremented by each Bind. Row, edit and menu callbacks capture it and return early once it
    /// has moved on, so an element from an earlier binding raises nothing for the current sale.
    /// </summary>
    private int _generation;
    private bool _busy;
    /// <summary>
    /// Bind's transferEnabled flag; Guest-header drags validate only while it is true.
    /// </summary>
    private bool _transfer;
    private Guid? _selectedLine;
    private readonly Grid _root;
    /// <summary>
    /// Rows are placed here absolutely by slot Top. MeasureRows sets its Height so the ScrollViewer
    /// sees the full extent even though most slots have no element.
    /// </summary>
    private readonly Canvas _items = new();
    private readonly ScrollViewer _scroll = new();
    private readonly TextBlock _table = new(), _name = new();
    private readonly StackPanel _totals = new();
    private readonly Button _hold, _send, _add, _pay, _split, _checks, _reprint;
    /// <summary>
    /// Flat display order with Top increasing slot by slot, which the binary search in RenderRows
    /// depends on.
    /// </summary>
    private readonly List<CartSlot> _slots = new();
    /// <summary>
    /// Maps a slot index to the element currently on the canvas. Indices only mean something
    /// against the current _slots, and Bind clears both together.
    /// </summary>
    private readonly Dictionary<int, FrameworkElement> _realized = new();
    private readonly List<RestaurantTouchRow> _rows = new();
    /// <summary>
    /// Header buttons of realized Guest slots only; RenderRows prunes them when their header leaves
    /// the canvas.
    /// </summary>
    private readonly List<(int Guest, Button Select, Button? Edit)> _guestButtons = new();
    /// <summary>
    /// One invisible, non-hit-testable Border per Guest, spanning that Guest's slots and registered
    /// with the coordinator as that Guest's drop target.
    /// </summary>
    private readonly List<(int Guest, Border Region)> _dropRegions = new();
    /// <summary>
    /// Blocks nested RenderRows calls while one is changing the canvas. The finally clears it even
    /// if row creation throws.
    /// </summary>
    private bool _rendering;
    private double _contentHeight;
    /// <summary>
    /// The row whose swipe pane is open. A row that opens while another is recorded closes the
    /// other first, so at most one is tracked.
    /// </summary>
    private RestaurantTouchRow? _openRow;
    private RestaurantDragCoordinator? _drag;
    private int? _activeTransferGuest;
    /// <summary>
    /// True only when the resolved table name, trimmed, equals "Quick Sale" ignoring case. It is
    /// false when there is no sale or no restaurant info.
    /// </summary>
    internal bool IsQuickSale => string.Equals(CurrentTableName?.Trim(), "Quick Sale", StringComparison.OrdinalIgnoreCase);
    private string? CurrentTableName => _sale?.Header.Restaurant is { } info
        ? ResolveTableName?.Invoke(info.TableId) ?? info.TableName
        : null;

    /// <summary>
    /// Builds a four-row layout: a heading with table and check names plus Hold and Send, the
    /// scrolling item canvas, the totals block, and a grid of Split, Check, Re-Print and a
    /// full-width Pay. Hold is collapsed here, and RefreshEnabled only changes its IsEnabled. The +
    /// Guest button is configured here but placed on the canvas by Bind.
    /// </summary>
    public RestaurantCartPanel()
    {
        RestaurantPalette.Apply(this);
        Tag = "FixedScale";
        Width = 306;
        MinWidth = 0;
        FontFamily = new("Segoe UI");
        Background = RestaurantPalette.Panel;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;

        _root = new();
        _root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        _root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new() { Height = GridLength.Auto });

        var heading = Ui.Grid("Auto", "*,Auto", 6);
        heading.Margin = new(10, 9, 10, 9);
        var labels = new StackPanel();
        labels.Children.Add(_table);
        labels.Children.Add(_name);
        Ui.Put(heading, labels, 0, 0);
        var controls = new StackPanel { Orientation = Orientation.Horizontal };
        _hold = Command("Hold", () => HoldRequested?.Invoke());
        _send = Command("Send", () => SendRequested?.Invoke(), radius: 3);
        _send.Margin = new(5, 0, 0, 0);
        controls.Children.Add(_hold);
        controls.Children.Add(_send);
        Ui.Put(heading, controls, 0, 1);
        _hold.Visibility = Visibility.Collapsed;
        Ui.Put(_root, new Border { Child = heading, Background = RestaurantPalette.Column }, 0, 0);

        _items.Margin = new(8, 0, 8, 0);
        _scroll.Content = _items;
        Ui.Put(_root, _scroll, 1, 0);
        // Any vertical movement closes an open swipe; every change, including extent or viewport
        // changes, runs virtualization again.
        _scroll.ScrollChanged += (_, e) =>
        {
            if (e.VerticalChange != 0) CloseSwipe();
            RenderRows();
        };
        // A new viewport height changes which slots fall inside the realized band.
        _scroll.SizeChanged += (_, _) => RenderRows();

        _totals.Margin = new(11, 5, 11, 5);
        // Makes the "Cash" and "Credit" shared-size columns of the separate total-row grids line
        // up with each other.
        Grid.SetIsSharedSizeScope(_totals, true);
        Ui.Put(_root, new Border
        {
            Child = _totals, BorderThickness = new(0, 1, 0, 0),
            BorderBrush = RestaurantPalette.Edge
        }, 2, 0);

        // Two button rows, 44 and 48 px high; Pay spans all three columns of the second row.
        var commands = Ui.Grid("44,48", "*,*,*", 4, 4);
        commands.Margin = new(8, 3, 8, 8);
        _split = Command("Split check", () => SplitRequested?.Invoke(), radius: 3);
        _checks = Command("Check", () => ChecksRequested?.Invoke(), radius: 3);
        // Opens a per-Guest menu instead of raising ReprintRequested directly.
        _reprint = Command("Re-Print\nOrder", ShowReprint, radius: 3);
        RestaurantReprintStyle.SetButtonContent(_reprint);
        _pay = Command("Pay", () => PayRequested?.Invoke(), true, 3);
        _pay.FontSize = 18;
        Ui.Put(commands, _split, 0, 0);
        Ui.Put(commands, _checks, 0, 1);
        Ui.Put(commands, _reprint, 0, 2);
        Ui.Put(commands, _pay, 1, 0, 1, 3);
        Ui.Put(_root, commands, 3, 0);

        // Add Guest is an action, not a Guest: it lives after the last Guest's
        // content. A leading header gave it the same heavy identity as Guest
        // subtotals and dominated short Restaurant checks.
        _add = Command("+ Guest", () => AddGuestRequested?.Invoke(), radius: 14);
        _add.MinHeight = 28; _add.FontSize = 11;
        _add.Padding = new(12, 4, 12, 4);
        _add.HorizontalAlignment = HorizontalAlignment.Center;
        _add.Margin = new(0, 7, 0, 10);
        _table.TextWrapping = _name.TextWrapping = TextWrapping.NoWrap;
        _table.TextTrimming = _name.TextTrimming = TextTrimming.CharacterEllipsis;
        // Disabling the panel from outside also cancels a drag in progress.
        IsEnabledChanged += (_, _) => { if (!IsEnabled) _drag?.Cancel(); };
        // An unloaded panel does not keep a swipe open or a drag running.
        Unloaded += (_, _) => { CloseSwipe(); _drag?.Cancel(); };
        _name.Margin = new(0, 3, 0, 0);
        Content = new Border
        {
            Child = _root, BorderThickness = new(0, 0, 5, 0),
            BorderBrush = RestaurantPalette.Background
        };
    }

    /// <summary>
    /// Rebuilds the panel for a snapshot in this order: cancel an outdated drag, advance the
    /// generation, filter and group the lines, recreate slots and drop regions, measure, draw
    /// totals, adjust scrolling, then realize visible rows. Changes to the sale reach the panel
    /// only through another call here.
    /// </summary>
    public void Bind(SaleSnapshot sale, int selectedGuest, bool transferEnabled)
    {
        // Rebinding to another sale or revision cancels an active drag.
        if (_sale?.Header.SaleId != sale.Header.SaleId || _sale?.Header.Revision != sale.Header.Revision)
            _drag?.Cancel();
        // Null when the same sale is rebound (only its revision or content changed), which keeps
        // the scroll position. The first Bind sees a null _sale and counts as a new sale.
        Guid? newSale = _sale?.Header.SaleId == sale.Header.SaleId ? null : sale.Header.SaleId;
        _sale = sale; _guest = selectedGuest; _transfer = transferEnabled;
        _generation++;
        // An open swipe belongs to the rows about to be discarded, so it is closed first.
        CloseSwipe();
        _table.Text = CurrentTableName ?? "Tables";
        _name.Text = sale.Header.Restaurant?.CheckName ?? sale.Header.Order?.Name ?? "Choose a table";
        // Lines with Borrador not zero, and modifiers removed by an edit, get no slot. They are
        // therefore never drawn, selected or dragged here.
        var lines = CartDisplayOrder.Group(sale.Lines, ModifierCatalogs)
            .Where(x => x.Borrador == 0 && !x.ModifierRemovedByEdit).ToArray();
        // A selection whose line has no slot would highlight nothing, so it is dropped.
        if (_selectedLine is { } selection && !lines.Any(x => x.LineId == selection)) _selectedLine = null;
        // Old drop regions are unregistered before the lists that hold them are cleared.
        _drag?.ClearTargets(this);
        _items.Children.Clear(); _rows.Clear(); _guestButtons.Clear();
        _realized.Clear(); _slots.Clear(); _dropRegions.Clear();
        // Tree info is looked up by each line's Noline; a line missing from the result is drawn as
        // a plain, non-modifier row.
        var trees = CartModifierTree.Build(lines);
        // The Guest order returned by DisplayGuests fixes the slot order. It is given the sale,
        // the Guests used by lines, and the selected Guest.
        foreach (int guest in RestaurantGuestPayments.DisplayGuests(sale,
            lines.Select(x => x.RestaurantGuest), selectedGuest))
        {
            // Every Guest owns an identity row even when no item is assigned yet.
            _slots.Add(new(guest, null, CartModifierTreeInfo.Plain));
            foreach (var line in lines.Where(x => x.RestaurantGuest == guest))
                _slots.Add(new(guest, line, trees.GetValueOrDefault(line.Noline, CartModifierTreeInfo.Plain)));
            // Regions are added before any row, so the rows RenderRows adds later draw above them.
            var region = new Border { IsHitTestVisible = false };
            _dropRegions.Add((guest, region));
            _items.Children.Add(region);
            _drag?.RegisterTarget(this, region, new(null, guest, null, null), GuestName(guest));
        }
        // Added after every region and before any row; MeasureRows puts it below the last slot.
        _items.Children.Add(_add);
        // Slot tops must exist before the header scroll below reads header.Top.
        MeasureRows(); RenderTotals(sale);
        // A new sale starts at the top. Otherwise, a selected Guest above zero with no live items
        // has its header scrolled to the top edge, since RevealSelection only brings lines into
        // view.
        if (newSale is not null) _scroll.ScrollToTop();
        else if (selectedGuest > 0 && !lines.Any(x => x.RestaurantGuest == selectedGuest && x.Borrador == 0)
            && _slots.FirstOrDefault(x => x.Guest == selectedGuest && x.Line is null) is { } header)
            _scroll.ScrollToVerticalOffset(header.Top);
        // Rows are realized after scrolling, so elements are built for the final viewport band.
        RenderRows(); RevealSelection(); RefreshEnabled();
    }

    /// <summary>
    /// Lays slots out top to bottom. Modifier lines are half height (19.5) unless their row is the
    /// open swipe, which needs the full 39 for its buttons. Example: a header, an item and two
    /// modifiers get tops 0, 39, 78 and 97.5, content 117 and a canvas of 162.
    /// </summary>
    private void MeasureRows()
    {
        double y = 0;
        foreach (var slot in _slots)
        {
            slot.Top = y;
            slot.Height = slot.Line is not null && slot.Tree.Modifier
                && _openRow?.Line.LineId != slot.Line.LineId
                ? 19.5 : 39;
            y += slot.Height;
        }
        _contentHeight = y;
        // The extra 45 px below the last slot holds the + Guest button.
        _items.Height = y + 45;
        foreach (var (guest, region) in _dropRegions)
        {
            // Every Guest built a header slot, so each region finds at least one row.
            var rows = _slots.Where(x => x.Guest == guest).ToArray();
            if (rows.Length == 0) continue;
            Canvas.SetTop(region, rows[0].Top);
            // A region runs from its header's top to its last slot's bottom, and the last Guest's
            // region also takes the 45 px + Guest strip. Example: final-Guest slots at 0 (39 high)
            // and 39 (19.5 high) give 58.5 + 45 = 103.5.
            region.Height = rows[^1].Top + rows[^1].Height - rows[0].Top +
                (rows[^1] == _slots.LastOrDefault() ? 45 : 0);
        }
        Canvas.SetTop(_add, y);
        PositionRows();
    }
    /// <summary>
    /// Applies width and top to regions and realized rows only; unrealized slots have no element to
    /// place.
    /// </summary>
    private void PositionRows()
    {
        // The 16 px removed matches the canvas's 8 px left and right margins.
        double width = Math.Max(0, _scroll.ViewportWidth - 16);
        // A non-finite width leaves positions unchanged until a later call.
        if (!double.IsFinite(width)) return;
        foreach (var region in _dropRegions) region.Region.Width = width;
        foreach (var (index, row) in _realized)
        {
            Canvas.SetTop(row, _slots[index].Top);
            row.Width = width;
        }
        // Measured with unlimited width to get its natural width for centering. With width 274 and
        // a desired width of 80, its left edge is 97.
        _add.Measure(new(double.PositiveInfinity, 45));
        Canvas.SetLeft(_add, Math.Max(0, (width - _add.DesiredSize.Width) / 2));
    }

    /// <summary>
    /// Realizes slots that overlap the viewport plus 117 px above and below, and removes other
    /// elements unless a pointer is still down on them. Afterwards every realized element is
    /// repositioned and its selection and enabled state refreshed.
    /// </summary>
    private void RenderRows()
    {
        if (_rendering || _sale is null) return;
        _rendering = true;
        try
        {
            double first = _scroll.VerticalOffset - 117, last = _scroll.VerticalOffset + Math.Max(1, _scroll.ViewportHeight) + 117;
            int start = 0, end = _slots.Count;
            // Binary search for the first slot whose bottom reaches the band's top. Example: 39 px
            // slots, offset 300, viewport 400 give a band of 183 to 817. The search starts at slot
            // 4 (bottom 195), and slots 4 through 20 are kept because slot 21 starts at 819.
            while (start < end)
            {
                int middle = (start + end) / 2;
                if (_slots[middle].Top + _slots[middle].Height < first) start = middle + 1;
                else end = middle;
            }
            var keep = new HashSet<int>();
            for (int i = start; i < _slots.Count && _slots[i].Top <= last; i++) keep.Add(i);
            foreach (int index in _realized.Keys.Where(x => !keep.Contains(x)).ToArray())
            {
                var element = _realized[index];
                // A row still under a finger or the mouse stays realized off-screen so its gesture
                // and capture can finish. Its GestureEnded schedules another pass, which then
                // removes it.
                if (element is RestaurantTouchRow { HasActivePointer: true }) continue;
                if (element is RestaurantTouchRow realized)
                {
                    // Close resets the slide and releases capture before removal; a removed row
                    // must not stay recorded as the open row.
                    realized.Close();
                    _rows.Remove(realized);
                    if (ReferenceEquals(_openRow, realized)) _openRow = null;
                }
                _items.Children.Remove(element); _realized.Remove(index);
            }
            foreach (int index in keep)
                if (!_realized.ContainsKey(index))
                {
                    var row = CreateRow(_slots[index]);
                    _realized.Add(index, row);
                    _items.Children.Add(row);
                }
            // Drops header entries whose select button is no longer in a realized grid, so
            // RefreshEnabled and RefreshSelection only touch live headers.
            _guestButtons.RemoveAll(x => !_realized.Values.OfType<Grid>()
                .Any(g => g.Children.Contains(x.Select)));
            PositionRows(); RefreshSelection(); RefreshEnabled();
        }
        finally { _rendering = false; }
    }
    /// <summary>
    /// A header slot becomes a plain grid; an item slot becomes a RestaurantTouchRow whose
    /// callbacks lead to panel events and whose buttons are configured from the sale bound now.
    /// </summary>
    private FrameworkElement CreateRow(CartSlot slot)
    {
        // Virtualized slots are holders, not long-lived identities. Capture the
        // Guest id and current generation for the row's callbacks.
        int guestId = slot.Guest;
        int generation = _generation;
        var line = slot.Line;
        // The quantity, modifier and lock checks below use this snapshot; the swipe action checks
        // again against the sale bound when it is tapped.
        var current = _sale;
        if (line is null)
        {
            var guest = Ui.Grid("39", "*,Auto", 5);
            var select = Command(GuestName(guestId), () =>
            {
                // Header taps do nothing during a transfer or after a rebind.
                if (generation == _generation && ActiveTransferGuest is null)
                    GuestSelected?.Invoke(guestId);
            });
            select.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            select.Margin = new(0, 5, 0, 5); select.MinHeight = 29;
            select.Content = GuestLabel(GuestName(guestId));
            AutomationProperties.SetName(select, GuestName(guestId));
            Ui.Put(guest, select, 0, 0);
            AutomationProperties.SetHelpText(select,
                "Tap to select. Hold or drag to move unsent Guest items.");
            Button? edit = null;
            // Only Guest numbers of zero or more get a name-edit button.
            if (guestId >= 0)
            {
                edit = Command("", () =>
                    {
                        if (generation == _generation && !_busy && ActiveTransferGuest is null)
                            GuestNameEditRequested?.Invoke(guestId);
                    });
                edit.Content = new TextBlock
                {
                    Text = "\uE70F", FontFamily = new("Segoe MDL2 Assets"),
                    FontSize = 15, VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                edit.Width = 34; edit.MinHeight = 29; edit.Padding = new(5);
                edit.Margin = new(0, 5, 0, 5);
                AutomationProperties.SetName(edit,
                    "Edit name for " + RestaurantGuestPayments.Caption(guestId));
                Ui.Put(guest, edit, 0, 1);
            }
            _guestButtons.Add((guestId, select, edit));
            // Pressing and dragging the header starts a Guest drag through AttachDrag.
            AttachDrag(select, null, guestId, GuestName(guestId));
            return guest;
        }
        // MotionAllowed is evaluated every time the row settles, so later changes to MotionEnabled
        // reach existing rows.
        var row = new RestaurantTouchRow(line, slot.Tree, _scroll)
        { MotionAllowed = () => MotionEnabled && SystemParameters.ClientAreaAnimation };
        // Stale taps and taps while busy are ignored. Otherwise the SelectedLine setter highlights
        // and reveals the line before LineSelected is raised.
        row.Selected = () =>
        {
            if (generation != _generation || _busy) return;
            SelectedLine = line.LineId;
            LineSelected?.Invoke(line.LineId);
        };
        // Opening this row closes any other open row first.
        row.Opened = () => { if (!ReferenceEquals(_openRow, row)) CloseSwipe(); };
        // An open modifier row grows from 19.5 to 39, which moves every later slot, so the layout
        // is measured again.
        row.ExpansionChanged = active =>
        {
            if (active) _openRow = row;
            else if (ReferenceEquals(_openRow, row)) _openRow = null;
            MeasureRows();
        };
        row.Action = action =>
        {
            if (generation != _generation || _busy || _sale is not { } sale ||
                !RestaurantKitchenLocks.CanEdit(sale, line,
                    KitchenVoidProtectionReady, KitchenSentLineIds)) return;
            CloseSwipe();
            LineActionRequested?.Invoke(line.LineId, action);
        };
        // RenderRows runs after the current input handler returns, so a row kept realized only
        // because it was pressed can then be removed.
        row.GestureEnded = () =>
            Dispatcher.BeginInvoke(new Action(RenderRows));
        // Quantity edits need a top-level line (no modifier parent), Deal and Deli both zero, and
        // a Splitprice without '/'. Lines in a modifier tree also need PosModifierEditing's
        // permission.
        bool quantityEdit = line.ModifierParentId == Guid.Empty && line.Deal == 0 && line.Deli == 0
            && !line.Splitprice.Contains('/')
            && (line.ModifierRootId == Guid.Empty
                || PosModifierEditing.CanChangeQuantity(current, line.LineId));
        // Modify needs the line to belong to a modifier tree whose root PosModifierEditing allows
        // editing.
        bool modifier = line.ModifierRootId != Guid.Empty
            && PosModifierEditing.CanEdit(current, line.ModifierRootId);
        bool sent = RestaurantKitchenLocks.IsSent(current, line, KitchenSentLineIds);
        bool editable = RestaurantKitchenLocks.CanEdit(current, line,
            KitchenVoidProtectionReady, KitchenSentLineIds);
        // The action buttons stay disabled unless something subscribes to LineActionRequested.
        row.Configure(quantityEdit, modifier, LineActionRequested is not null, editable, sent);
        _rows.Add(row);
        // Only non-modifier rows have a handle, so modifier lines are not dragged on their own.
        if (row.DragHandle is { } handle)
            AttachDrag(handle, line.LineId, guestId, CartModifierTree.DisplayDescription(line));
        return row;
    }
    /// <summary>
    /// Scrolls the least amount needed to show the selected line's modifier group: its root and
    /// every line sharing that root. Example: a group from 400 to 520 in a 200 px viewport at
    /// offset 0 scrolls to 320. A group taller than the viewport shows only its first row. Nothing
    /// happens while busy, while dragging, or before the viewport has height.
    /// </summary>
    private void RevealSelection()
    {
        if (_busy || _drag?.IsDragging == true || _selectedLine is not { } id || _scroll.ViewportHeight <= 0) return;
        var row = _slots.FirstOrDefault(x => x.Line?.LineId == id);
        if (row?.Line is not { } line) return;
        var root = line.ModifierRootId != Guid.Empty ? line.ModifierRootId : line.LineId;
        var all = _slots.Where(x => x.Line?.LineId == root || x.Line?.ModifierRootId == root).ToArray();
        // If the root itself has no slot, the selected line's own slot bounds the group.
        var first = all.FirstOrDefault() ?? row;
        var last = all.LastOrDefault() ?? row;
        double top = first.Top, bottom = last.Top + last.Height;
        // Long groups keep their first row visible.
        if (bottom - top > _scroll.ViewportHeight) { top = first.Top; bottom = top + first.Height; }
        if (top < _scroll.VerticalOffset) _scroll.ScrollToVerticalOffset(top);
        else if (bottom > _scroll.VerticalOffset + _scroll.ViewportHeight)
            _scroll.ScrollToVerticalOffset(bottom - _scroll.ViewportHeight);
    }

    /// <summary>
    /// Becoming busy cancels a drag and closes an open swipe; either value refreshes enabled
    /// states.
    /// </summary>
    public void SetBusy(bool value) { _busy = value; if (value) { _drag?.Cancel(); CloseSwipe(); } RefreshEnabled(); }
    /// <summary>
    /// Sends mouse and touch presses on a header button or drag handle to the coordinator. The
    /// Validate function handed over rejects the drag once the panel is busy or disabled, is
    /// rebound to another sale or revision, or the sale is no longer Open.
    /// </summary>
    private void AttachDrag(FrameworkElement handle, Guid? lineId, int guest, string caption)
    {
        // Mouse and touch must enter the same drag implementation.
        handle.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Touch promoted to mouse carries a StylusDevice and is skipped, since the
            // PreviewTouchDown handler below takes the same press.
            if (e.StylusDevice is not null) return;
            Begin(e.GetPosition(_scroll), null);
            // The press is marked handled only when a drag really started, so an ordinary tap
            // still reaches the button's Click.
            if (_drag?.IsDragging == true) e.Handled = true;
        };
        handle.PreviewTouchDown += (_, e) =>
        {
            Begin(e.GetTouchPoint(_scroll).Position, e.TouchDevice);
            if (_drag?.IsDragging == true) e.Handled = true;
        };
        void Begin(Point point, TouchDevice? touch)
        {
            if (_drag is null || _sale is not { } current) return;
            // The payload records the sale id and revision at press time; Validate compares them
            // with the sale bound when it runs.
            var payload = new RestaurantDragPayload(
                current.Header.SaleId, current.Header.Revision, lineId, guest, null);
            bool Validate()
            {
                var sale = _sale;
                if (_busy || !IsEnabled || sale is null || sale.Header.Status != "Open"
                    || sale.Header.SaleId != payload.SourceSaleId
                    || sale.Header.Revision != payload.SourceRevision
                    || sale.Header.Restaurant is null) return false;
                // Guest drags need transfer permission, no other Guest in transfer, an Order on
                // the header, and RestaurantKitchenLocks.CanMoveGuest.
                if (lineId is null)
                    return _transfer && (ActiveTransferGuest is null || ActiveTransferGuest == guest)
                        && sale.Header.Order is not null
                        && RestaurantKitchenLocks.CanMoveGuest(sale, guest,
                            KitchenVoidProtectionReady, KitchenSentLineIds);
                // Line drags need no active transfer, and a top-level line with this id that still
                // passes CanEdit.
                return ActiveTransferGuest is null && sale.Lines.Any(x =>
                    x.LineId == lineId && x.ModifierParentId == Guid.Empty
                    && RestaurantKitchenLocks.CanEdit(sale, x,
                        KitchenVoidProtectionReady, KitchenSentLineIds));
            }
            if (!Validate()) return;
            CloseSwipe();
            // Only Guest drags get an activation step. It requests the transfer when needed and
            // reports whether this Guest is now the active one.
            var activate = lineId is null ? new Func<bool>(() =>
            {
                if (ActiveTransferGuest != guest) TransferRequested?.Invoke(guest);
                return ActiveTransferGuest == guest;
            }) : null;
            // The action given to the coordinator for a press treated as a click: it selects the
            // line, or the Guest for a header.
            var click = lineId is not null ? new Action(() =>
            {
                SelectedLine = lineId;
                LineSelected?.Invoke(lineId.Value);
            }) : new Action(() => GuestSelected?.Invoke(guest));
            _drag.Begin(payload, caption, current.Header.Restaurant?.TableId ?? "",
                _scroll, point, touch, Validate, click, handle, activate);
        }
    }
    /// <summary>
    /// Recomputes enabled state for all commands, realized headers and item rows from busy state,
    /// sale status, restaurant info, transfer state and event subscribers.
    /// </summary>
    private void RefreshEnabled()
    {
        // "open" needs the panel not busy, Status "Open" and restaurant info; most commands depend
        // on it.
        bool open = !_busy && _sale?.Header.Status == "Open" && _sale.Header.Restaurant is not null;
        // Quick Sale has no real table, so Hold requires a table other than Quick Sale.
        bool realTable = open && !string.Equals(CurrentTableName?.Trim(), "Quick Sale",
            StringComparison.OrdinalIgnoreCase);
        _hold.IsEnabled = realTable && HoldRequested is not null;
        // Quick Sale has no physical place; Send lets it choose a destination table.
        _send.Visibility = Visibility.Visible;
        // For Quick Sale, Send also needs at least one live line. _sale is non-null here because
        // open was true.
        _send.IsEnabled = open && SendRequested is not null
            && (realTable || _sale!.Lines.Any(x => x.Borrador == 0 && !x.ModifierRemovedByEdit));
        _send.ToolTip = IsQuickSale ? "Choose an area and destination table" : "Save this table's check";
        _add.IsEnabled = open && ActiveTransferGuest is null && _drag?.IsDragging != true && AddGuestRequested is not null;
        // Pay also accepts "Tendering" status, but not a sale with CompletedAt set, and not while
        // PaymentAvailable is false.
        _pay.IsEnabled = !_busy && PaymentAvailable && _sale is { Header.Restaurant: not null, Header.CompletedAt: null } && _sale.Header.Status is "Open" or "Tendering"
            && PayRequested is not null;
        _split.IsEnabled = open && SplitRequested is not null;
        // Checks needs only an idle panel and a subscriber, not a bound sale.
        _checks.IsEnabled = !_busy && ChecksRequested is not null;
        // Re-Print needs an Open or Tendering sale with at least one live line.
        _reprint.IsEnabled = !_busy && _sale?.Header.Restaurant is not null
            && _sale.Header.Status is "Open" or "Tendering"
            && _sale.Lines.Any(x => x.Borrador == 0 && !x.ModifierRemovedByEdit)
            && ReprintRequested is not null;
        foreach (var (guest, select, edit) in _guestButtons)
        {
            // transfer() is true when no transfer is active and someone handles GuestSelected, or
            // when this is the Guest being moved. During a transfer only that Guest's header stays
            // enabled.
            select.IsEnabled = open && transfer();
            string caption = GuestName(guest) + (ActiveTransferGuest == guest ? " · Drag" : "");
            // GuestLabel built the content as a TextBlock, so the caption is updated in place.
            if (select.Content is TextBlock label) label.Text = caption;
            AutomationProperties.SetName(select, caption);
            if (edit is not null) edit.IsEnabled = open && ActiveTransferGuest is null
                && _drag?.IsDragging != true && GuestNameEditRequested is not null;
            bool transfer() => ActiveTransferGuest is null && GuestSelected is not null || ActiveTransferGuest == guest;
        }
        // Item rows are disabled during any transfer, and whenever the sale is not open by the
        // rule above.
        foreach (var row in _rows)
            row.IsEnabled = open && row.Line.Borrador == 0 && ActiveTransferGuest is null;
    }
    /// <summary>
    /// Highlights the selected Guest's header and the selected line's modifier group; the exact
    /// line gets a different fill through SetSelected's second argument.
    /// </summary>
    private void RefreshSelection()
    {
        foreach (var (guest, select, _) in _guestButtons)
            select.Background = guest == _guest ? RestaurantPalette.Selection
                : RestaurantPalette.ButtonFill("slate");
        // Looks the selection up in the unfiltered sale lines; a line removed by an edit selects
        // nothing.
        var target = _sale?.Lines.FirstOrDefault(x => x.LineId == _selectedLine && !x.ModifierRemovedByEdit);
        // Selecting a modifier highlights its root line and every line sharing that root, not just
        // the modifier.
        var root = target is null ? Guid.Empty : target.ModifierRootId != Guid.Empty ? target.ModifierRootId : target.LineId;
        foreach (var row in _rows)
        {
            bool member = root != Guid.Empty && (row.Line.LineId == root || row.Line.ModifierRootId == root);
            row.SetSelected(member, row.Line.LineId == _selectedLine);
        }
    }
    private void CloseSwipe()
    {
        if (_openRow is null) return;
        _openRow.Close(); _openRow = null;
        // Never leave a closed modifier at the widened height until another
        // virtualization pass.
        MeasureRows();
    }
    /// <summary>
    /// Opens a menu above Re-Print with "Print order" for the whole check, followed by one entry
    /// per Guest with live lines, in ascending Guest order.
    /// </summary>
    private void ShowReprint()
    {
        if (_sale is null || ReprintRequested is null) return;
        var generation = _generation;
        var menu = new ContextMenu
        {
            Background = RestaurantPalette.Column, Foreground = RestaurantPalette.Ink,
            BorderBrush = RestaurantPalette.Edge, BorderThickness = new(1), Padding = new(5)
        };
        RestaurantReprintStyle.Apply(menu);
        void Add(string caption, int? guest)
        {
            var item = new MenuItem { Header = caption, Icon = RestaurantReprintStyle.PrintIcon() };
            item.Click += (_, _) =>
            {
                // Each click checks generation and busy again, so a menu left open across a Bind
                // does nothing.
                if (generation == _generation && !_busy) ReprintRequested?.Invoke(guest);
            };
            menu.Items.Add(item);
        }
        Add("Print order", null);
        // Distinct Guests that still have live lines.
        int[] guests = _sale.Lines.Where(x => x.Borrador == 0 && !x.ModifierRemovedByEdit)
            .Select(x => x.RestaurantGuest).Distinct().Order().ToArray();
        foreach (int guest in guests)
            Add("Print order · " + GuestName(guest), guest);
        RestaurantPalette.Apply(menu);
        menu.PlacementTarget = _reprint;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Rebuilds the totals block. With ValueFeeC above zero, DualPricing gives separate Cash and
    /// Credit columns under a heading row; otherwise there is one amount column. The rows are
    /// Subtotal, each tax with a non-zero rate, Discount, Deposit and service charge only when
    /// non-zero, and a bold Balance.
    /// </summary>
    private void RenderTotals(SaleSnapshot sale)
    {
        _totals.Children.Clear();
        // Unpaid line totals with tips added give the single-price figures.
        var draft = Pos01Calculator.UnpaidTotals(sale.Lines);
        var total = SaleTips.Include(sale, draft);
        // DualPricing.Quote is asked only when ValueFeeC is above zero.
        var quote = sale.Header.ValueFeeC > 0 ? DualPricing.Quote(sale, sale.Header.ValueFeeC) : null;
        if (quote is not null)
        {
            var heading = Ui.Grid("Auto", "*,Auto,Auto", 8);
            // Two sibling Grids own the columns. Their shared Auto widths must
            // agree, or Cash/Credit amounts fall on different visual lines.
            heading.ColumnDefinitions[2].SharedSizeGroup = "Cash";
            heading.ColumnDefinitions[4].SharedSizeGroup = "Credit";
            Ui.Put(heading, Label("Cash", 11), 0, 1);
            Ui.Put(heading, Label("Credit", 11), 0, 2);
            _totals.Children.Add(heading);
        }
        void Row(string caption, decimal cash, decimal? credit = null, bool balance = false)
        {
            var row = Ui.Grid("Auto", quote is null ? "*,Auto" : "*,Auto,Auto", 8);
            row.ColumnDefinitions[2].SharedSizeGroup = "Cash";
            if (quote is not null) row.ColumnDefinitions[4].SharedSizeGroup = "Credit";
            row.Margin = new(0, 2, 0, 0);
            Ui.Put(row, Label(caption, balance ? 20 : 12, balance), 0, 0);
            var cashText = Label(Ui.Money(cash), balance ? 20 : 12, balance); cashText.TextAlignment = TextAlignment.Right;
            Ui.Put(row, cashText, 0, 1);
            if (quote is not null)
            {
                // Without a credit figure, the cash amount fills the credit column.
                var creditText = Label(Ui.Money(credit ?? cash), balance ? 20 : 12, balance);
                creditText.TextAlignment = TextAlignment.Right;
                Ui.Put(row, creditText, 0, 2);
            }
            _totals.Children.Add(row);
        }
        Row("Subtotal", quote?.Cash.Subtotal ?? total.Subtotal, quote?.Credit.Subtotal);
        var rates = new[] { sale.Header.Taxes.Rate1, sale.Header.Taxes.Rate2, sale.Header.Taxes.Rate3,
            sale.Header.Taxes.Rate4, sale.Header.Taxes.Rate5 };
        var names = new[] { ReceiptFormat.TaxName1, ReceiptFormat.TaxName2, ReceiptFormat.TaxName3,
            ReceiptFormat.TaxName4, ReceiptFormat.TaxName5 };
        // Truncates each tax to cents, then adds the cents still needed to reach the given total
        // one at a time. They go to taxes with non-zero rates, largest truncation loss first,
        // cycling when there are more cents than taxes. Example: exact 1.238 and 0.455 with total
        // 1.70 show 1.23 and 0.45, remainder 2, ending at 1.24 and 0.46.
        decimal[] taxValues(IReadOnlyList<DetailLine> lines, decimal total)
        {
            // The gratuity's taxes for these same lines are added to the line taxes before
            // rounding.
            var circulatingGratuity = RestaurantGratuity.Quote(sale,
                Pos01Calculator.UnpaidTotals(lines));
            var exact = new[]
            {
                lines.Sum(x => x.Taxvalue1) + circulatingGratuity.Taxes[0],
                lines.Sum(x => x.Taxvalue2) + circulatingGratuity.Taxes[1],
                lines.Sum(x => x.Taxvalue3) + circulatingGratuity.Taxes[2],
                lines.Sum(x => x.Taxvalue4) + circulatingGratuity.Taxes[3],
                lines.Sum(x => x.Taxvalue5) + circulatingGratuity.Taxes[4]
            };
            decimal[] shown = exact.Select(x => decimal.Truncate(x * 100) / 100).ToArray();
            // The cast drops any fraction of a cent in the difference.
            int remainder = (int)((total - shown.Sum()) * 100);
            // A negative remainder flips the ordering through its sign, and each step then
            // subtracts a cent.
            int[] priority = Enumerable.Range(0, 5).Where(i => rates[i] != 0)
                .OrderByDescending(i => Math.Sign(remainder) * (exact[i] - shown[i])).ToArray();
            for (int n = 0; n < Math.Abs(remainder) && priority.Length > 0; n++)
                shown[priority[n % priority.Length]] += Math.Sign(remainder) * .01m;
            return shown;
        }
        // With dual pricing the cash taxes use the cash lines and cash tax total; otherwise they
        // use the sale lines and the overall tax.
        var shownTaxes = taxValues(quote?.CashLines ?? sale.Lines, quote?.Cash.Tax ?? total.Tax);
        // Without dual pricing no credit column is drawn, so the cash values are reused.
        var creditTaxes = quote is null ? shownTaxes : taxValues(quote.CreditLines, quote.Credit.Tax);
        for (int i = 0; i < 5; i++) if (rates[i] != 0)
            Row(string.IsNullOrWhiteSpace(names[i]) ? "Tax " + (i + 1) : names[i],
                shownTaxes[i], creditTaxes[i]);
        Row("Discount", quote?.Cash.Discount ?? total.Discount, quote?.Credit.Discount);
        // The test uses the single-price deposit, even when dual pricing supplies the values
        // shown.
        if (total.Deposit != 0) Row("Deposit", quote?.Cash.Deposit ?? total.Deposit, quote?.Credit.Deposit);
        var gratuity = RestaurantGratuity.Quote(sale,
            Pos01Calculator.UnpaidTotals(quote?.CashLines ?? sale.Lines));
        // The row uses the gratuity quoted on cash lines; under dual pricing a second quote on
        // credit lines fills the credit column.
        if (gratuity.Amount != 0) Row(RestaurantServiceCharge.Caption(sale),
            gratuity.Amount, quote is null ? default(decimal?) : RestaurantGratuity.Quote(
                sale, Pos01Calculator.UnpaidTotals(quote.CreditLines)).Amount);
        // Without a tender ledger, the legacy Cash settlement supplies the received amount.
        decimal cashReceived = sale.Header.Tenders is { } ledger ? ledger.Received
            : sale.Header.Cash?.Received ?? 0;
        // A tender ledger counts as partial only once something has been received.
        var partial = sale.Header.Tenders is { Received: > 0 } ledger2 ? ledger2 : null;
        // When a partial payment leaves nothing remaining, the caption reads "Change", or "Refund
        // complete" for a negative sale total; otherwise it reads "Balance".
        string zeroBalanceCaption = partial is { Remaining: 0 }
            ? partial.SaleTotal < 0 ? "Refund complete" : "Change" : "Balance";
        // Single price: a partial with remaining above zero shows its signed balance, no partial
        // shows the total, and a settled partial shows its change. Dual pricing: each column shows
        // what remains for that tender given the cash received.
        Row(quote is null ? zeroBalanceCaption : "Balance",
            quote is null ? partial?.Remaining > 0 ? partial.SignedBalance
                : partial is null ? total.Total : partial.Change
            : DualPricing.Remaining(quote, TenderKind.Cash, cashReceived),
            quote is null ? default(decimal?) : DualPricing.Remaining(quote, TenderKind.Credit, cashReceived),
            true);
    }
    /// <summary>
    /// Uses the bound sale's Guest naming when there is a sale, else the plain Guest caption.
    /// </summary>
    private string GuestName(int guest) => _sale is { } sale
        ? RestaurantGuestNaming.Display(sale, guest)
        : RestaurantGuestPayments.Caption(guest);
    /// <summary>
    /// Header content is a TextBlock so RefreshEnabled can rewrite its text and long names trim
    /// with an ellipsis.
    /// </summary>
    private static TextBlock GuestLabel(string caption) => new()
    {
        Text = caption, TextWrapping = TextWrapping.NoWrap,
        TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
    };

    private static TextBlock Label(string value, double size, bool bold = false) => new()
    {
        Text = value, FontFamily = new("Segoe UI"), FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = RestaurantPalette.Ink, TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Builds a button with its own template. A Border named "Surface" takes Background,
    /// BorderBrush, BorderThickness and Padding from the button, and the content is vertically
    /// centered and horizontally placed by HorizontalContentAlignment. A pressed trigger recolors
    /// Surface, a disabled trigger mutes the foreground, and the action runs on Click.
    /// </summary>
    private static Button Command(string caption, Action action, bool primary = false, double radius = 3)
    {
        var button = new Button
        {
            Content = caption, FontFamily = new("Segoe UI"), FontSize = 12, MinHeight = 34,
            Padding = new(9, 5, 9, 5), Foreground = RestaurantPalette.ButtonText(primary ? "blue" : "slate"),
            Background = RestaurantPalette.ButtonFill(primary ? "blue" : "slate"),
            BorderBrush = RestaurantPalette.ButtonEdge(primary ? "blue" : "slate"),
            BorderThickness = new(1)
        };
        // Template the corner radius and edges explicitly instead of using the
        // stock theme style.
        var surface = new FrameworkElementFactory(typeof(Border)) { Name = "Surface" };
        surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        foreach (var property in new DependencyProperty[]
        {
            Border.BackgroundProperty, Border.BorderBrushProperty, Border.BorderThicknessProperty
        })
            surface.SetBinding(property, new System.Windows.Data.Binding(property.Name)
            { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        surface.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding")
        { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetBinding(HorizontalAlignmentProperty, new System.Windows.Data.Binding("HorizontalContentAlignment")
        { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        surface.AppendChild(content);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = surface };
        var pressed = new Trigger { Property = Button.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(Border.BackgroundProperty,
            primary ? RestaurantPalette.ButtonFill("blue") : RestaurantPalette.Selection, "Surface"));
        template.Triggers.Add(pressed);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(Control.ForegroundProperty, RestaurantPalette.Muted));
        template.Triggers.Add(disabled);
        button.Template = template;
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>One Guest Book check line.</summary>
    private sealed partial class RestaurantTouchRow : Grid
    {
        /// <summary>
        /// One pointer at a time drives a gesture: Begin on press, Move with a 10 px dead zone and
        /// axis lock, End on release, and Close to cancel or reset. The front slides on a
        /// TranslateTransform; right to 198 uncovers the Qty/Price/Modify pane, left to -90
        /// uncovers Void. The panel assigns these callbacks in CreateRow.
        /// </summary>
        public Action? Selected, Opened, GestureEnded;
        public Action<bool>? ExpansionChanged;
        public Func<bool>? MotionAllowed;
        public Action<string>? Action;
        public DetailLine Line { get; }
        public FrameworkElement? DragHandle { get; }
        /// <summary>True while a finger or the mouse pressed on this row has not been released.</summary>
        public bool HasActivePointer => _down;
        /// <summary>
        /// Slides horizontally; its offset decides which action pane is visible.
        /// </summary>
        private readonly Border _front;
        private readonly TranslateTransform _position = new();
        private readonly Button _void, _qty, _price, _modify;
        private readonly TextBlock _lockIcon;
        private readonly Grid _edit;
        /// <summary>
        /// Press point of the current gesture; _initial and _scrollOrigin hold the slide and scroll
        /// offsets at that press.
        /// </summary>
        private Point _start;
        /// <summary>
        /// _moved marks passing the 10 px dead zone; _horizontal and _vertical record the locked
        /// axis.
        /// </summary>
        private bool _down, _horizontal, _vertical, _moved;
        /// <summary>
        /// Set while this row releases its own captures, so the lost-capture handlers do not treat
        /// that release as a cancel.
        /// </summary>
        private bool _releasing;
        private bool _editable;
        private double _initial, _scrollOrigin;
        /// <summary>
        /// Touch device id of the gesture, or null for a mouse gesture.
        /// </summary>
        private int? _touch;
        private readonly ScrollViewer _scroll;
        private Window? _window;
        private TouchDevice? _capturedTouch;

        public RestaurantTouchRow(DetailLine line, CartModifierTreeInfo tree, ScrollViewer scroll)
        {
            Line = line; _scroll = scroll;
            // The same heights MeasureRows assigns, so element and slot agree.
            Height = tree.Modifier ? 19.5 : 39; ClipToBounds = true; Focusable = true;
            _edit = Ui.Grid("*", "*,*,*", 3);
            // The 198 px pane width equals the right-swipe stop.
            _edit.Width = 198; _edit.HorizontalAlignment = HorizontalAlignment.Left;
            _edit.Visibility = Visibility.Hidden;
            _qty = Command("Qty", () => Invoke("quantity"));
            _price = Command("Price", () => Invoke("price"));
            _modify = Command("Modify", () => Invoke("modify"));
            Ui.Put(_edit, _qty, 0, 0); Ui.Put(_edit, _price, 0, 1); Ui.Put(_edit, _modify, 0, 2);
            Children.Add(_edit);
            _void = Command("Void", () => Invoke("void")); _void.Width = 90;
            _void.HorizontalAlignment = HorizontalAlignment.Right;
            _void.Background = Ui.Brush("#b42335"); _void.BorderBrush = Ui.Brush("#d64a59"); _void.Visibility = Visibility.Hidden;
            Children.Add(_void);
            foreach (var action in new[] { _qty, _price, _modify, _void })
            {
                action.Height = action.MinHeight = 34; action.Margin = new(2);
                action.VerticalAlignment = VerticalAlignment.Center;
            }
            // Final Void width; the left stop at -90 uncovers it.
            _void.Width = 86;
            var front = Ui.Grid("*", "24,*,Auto", 6);
            front.Margin = new(2, 3, 2, 3);
            // Quantity with up to four decimals in invariant format, for example 1.5 or 2.
            Ui.Put(front, Label(line.Cant.ToString("0.####", CultureInfo.InvariantCulture), 11), 0, 0);
            // Linked modifiers get ├, or └ for the last sibling; unlinked modifiers get two
            // spaces.
            var description = Label((tree.Modifier
                ? tree.Linked ? tree.LastSibling ? "└ " : "├ " : "  " : "") + CartModifierTree.DisplayDescription(line), 12);
            // Indent is 10 px per depth level beyond the first, so depth 3 gives 20 px.
            description.Margin = new(tree.Modifier ? Math.Max(0, tree.Depth - 1) * 10 : 0, 0, 0, 0);
            description.MaxHeight = 30;
            if (line.Borrador != 0) description.TextDecorations = TextDecorations.Strikethrough;
            Ui.Put(front, description, 0, 1);
            Ui.Put(front, Label(Ui.Money(line.Priceext), 12, true), 0, 2);
            var frontLayout = new DockPanel();
            if (!tree.Modifier)
            {
                // Explicit drag standoff: children must not underlap it if the
                // Guest Book column shrinks.
                var glyph = Label("⠿", 17);
                glyph.TextAlignment = TextAlignment.Center;
                var handle = new Border
                {
                    Width = 34, Background = RestaurantPalette.Panel,
                    Child = glyph,
                    Cursor = Cursors.SizeAll, VerticalAlignment = VerticalAlignment.Stretch
                };
                AutomationProperties.SetName(handle, "Drag " + CartModifierTree.DisplayDescription(line));
                DragHandle = handle;
                DockPanel.SetDock(handle, Dock.Left);
                frontLayout.Children.Add(handle);
            }
            _lockIcon = new TextBlock
            {
                Text = "\uE72E", FontFamily = new("Segoe MDL2 Assets"), FontSize = 12,
                Foreground = RestaurantPalette.Muted, VerticalAlignment = VerticalAlignment.Center,
                Margin = new(0, 0, 6, 0), Visibility = Visibility.Collapsed
            };
            // Only modifier rows carry this lock glyph; for top-level rows Configure swaps the
            // handle glyph instead.
            if (tree.Modifier) { DockPanel.SetDock(_lockIcon, Dock.Left); frontLayout.Children.Add(_lockIcon); }
            frontLayout.Children.Add(front);
            _front = new()
            {
                Child = frontLayout, Background = RestaurantPalette.Panel, BorderBrush = RestaurantPalette.Edge,
                BorderThickness = new(0, 0, 0, 1), RenderTransform = _position
            };
            Children.Add(_front);
            AutomationProperties.SetName(this, line.Cant + " " + CartModifierTree.DisplayDescription(line) + ", " + Ui.Money(line.Priceext));
            // Presses on the drag handle are left to the panel's drag wiring.
            _front.PreviewMouseLeftButtonDown += (_, e) =>
            {
                // Touch also surfaces here as compatibility mouse input.
                if (e.StylusDevice is not null) return;
                if (OverHandle(e.GetPosition(DragHandle as UIElement ?? this))) return;
                Begin(e.GetPosition(this), null);
            };
            // With the mouse, capture starts only once the gesture locks horizontal; a vertical
            // mouse pan does not scroll.
            _front.PreviewMouseMove += (_, e) => { if (e.StylusDevice is not null || !_down) return; Move(e.GetPosition(this)); if (_horizontal) { Mouse.Capture(_front); e.Handled = true; } };
            _front.PreviewMouseLeftButtonUp += (_, e) => { if (e.StylusDevice is not null || !_down) return; End(); if (Mouse.Captured == _front) Mouse.Capture(null); e.Handled = true; };
            _front.PreviewTouchDown += RowTouchDown;
            // Losing the gesture's touch capture outside ReleasePointers cancels it.
            LostTouchCapture += (_, e) =>
            {
                if (!_releasing && _down && _touch == e.TouchDevice.Id) Close();
            };
            // Losing mouse capture cancels only a horizontal mouse swipe, the only time this row
            // takes mouse capture.
            LostMouseCapture += (_, _) =>
            {
                if (!_releasing && _down && _touch is null && _horizontal) Close();
            };
            Loaded += AttachInputWindow;
            Unloaded += DetachInputWindow;
            // Left opens Void, Right opens the edit pane, Escape closes, and Enter or Space
            // selects; key repeats are ignored.
            PreviewKeyDown += (_, e) =>
            {
                if (e.IsRepeat) return;
                if (e.Key == Key.Left) { Reveal(-90); e.Handled = true; }
                else if (e.Key == Key.Right) { Reveal(198); e.Handled = true; }
                else if (e.Key == Key.Escape) { Close(); e.Handled = true; }
                else if (e.Key is Key.Enter or Key.Space) { Selected?.Invoke(); e.Handled = true; }
            };
            // Disabling, hiding, or a width change outside a swipe resets the row.
            IsEnabledChanged += (_, _) => { if (!IsEnabled) Close(); };
            IsVisibleChanged += (_, _) => { if (!IsVisible) Close(); };
            SizeChanged += (_, e) => { if (e.WidthChanged && !_horizontal) Close(); };
        }
        // Touch move, up and additional touches are observed on the containing
        // window, subscribed once per window.
        void AttachInputWindow(object? sender, RoutedEventArgs e)
        {
            // Each row subscribes once per loaded window; the true argument delivers events even
            // after something else handled them.
            if (_window is not null) return;
            var current = Window.GetWindow(this);
            if (current is null) return;
            _window = current;
            current.AddHandler(PreviewTouchMoveEvent,
                (EventHandler<TouchEventArgs>)RowTouchMove, true);
            current.AddHandler(PreviewTouchUpEvent,
                (EventHandler<TouchEventArgs>)RowTouchUp, true);
            current.AddHandler(PreviewTouchDownEvent,
                (EventHandler<TouchEventArgs>)AdditionalTouch, true);
            // Losing window activation cancels any gesture.
            current.Deactivated += Deactivate;
        }
        void DetachInputWindow(object? sender, RoutedEventArgs e)
        {
            // Closing first releases captures and resets the slide before the handlers are
            // removed.
            Close();
            var current = _window;
            if (current is null) return;
            current.RemoveHandler(PreviewTouchMoveEvent,
                (EventHandler<TouchEventArgs>)RowTouchMove);
            current.RemoveHandler(PreviewTouchUpEvent,
                (EventHandler<TouchEventArgs>)RowTouchUp);
            current.RemoveHandler(PreviewTouchDownEvent,
                (EventHandler<TouchEventArgs>)AdditionalTouch);
            current.Deactivated -= Deactivate;
            _window = null;
        }
        void Deactivate(object? sender, EventArgs e) => Close();
        // A second finger cancels this row's gesture.
        void AdditionalTouch(object? sender, TouchEventArgs e)
        {
            // Window preview handlers run before the row's own PreviewTouchDown, so for the first
            // finger _down is still false and nothing is cancelled.
            if (_down && _touch != e.TouchDevice.Id) Close();
        }
        void RowTouchDown(object? sender, TouchEventArgs e)
        {
            // A touch on the drag handle belongs to the panel's drag wiring.
            if (OverHandle(e.GetTouchPoint(DragHandle as IInputElement ?? this).Position)) return;
            // A press while a gesture is active, or more than one touch over the window, cancels
            // instead of starting.
            if (_down || (_window?.TouchesOver.Take(2).Count() ?? 0) > 1) { Close(); return; }
            // Points are taken in window coordinates, as in RowTouchMove, so a vertical pan that
            // scrolls the row does not shift the reference point.
            Begin(e.GetTouchPoint(_window ?? (IInputElement)this).Position, e.TouchDevice.Id);
            if (!_down) return;
            _capturedTouch = e.TouchDevice;
            // If the touch cannot be captured, the gesture is cancelled.
            if (!e.TouchDevice.Capture(this)) { Close(); return; }
            e.Handled = true;
        }
        void RowTouchMove(object? sender, TouchEventArgs e)
        {
            if (!_down || _touch != e.TouchDevice.Id) return;
            Move(e.GetTouchPoint(_window ?? (IInputElement)this).Position);
            e.Handled = true;
        }
        void RowTouchUp(object? sender, TouchEventArgs e)
        {
            if (!_down || _touch != e.TouchDevice.Id) return;
            End(); e.Handled = true;
        }
        /// <summary>
        /// The point is relative to the handle; true when it lies inside the handle's rendered
        /// bounds.
        /// </summary>
        private bool OverHandle(Point point) => DragHandle is { } h
            && point.X >= 0 && point.Y >= 0 && point.X <= h.ActualWidth && point.Y <= h.ActualHeight;
        /// <summary>
        /// Only editable rows accept actions or swipes. Sent rows show the lock glyph on the handle
        /// or modifier, and the automation text explains why editing is blocked.
        /// </summary>
        public void Configure(bool quantity, bool modify, bool actions, bool editable,
            bool sent)
        { _editable = editable;
            _qty.IsEnabled = actions && editable && quantity;
            _modify.IsEnabled = actions && editable && modify;
            _price.IsEnabled = actions && editable; _void.IsEnabled = actions && editable;
            _lockIcon.Visibility = sent ? Visibility.Visible : Visibility.Collapsed;
            if (DragHandle is Border border && border.Child is TextBlock icon)
            {
                icon.Text = sent ? "\uE72E" : "⠿";
                icon.FontFamily = new(sent ? "Segoe MDL2 Assets" : "Segoe UI");
                icon.FontSize = sent ? 15 : 17;
                border.Cursor = editable ? Cursors.SizeAll : Cursors.Arrow;
                AutomationProperties.SetName(border,
                    (sent ? "Sent to kitchen · locked "
                        : editable ? "Drag " : "Kitchen history unavailable · ")
                    + CartModifierTree.DisplayDescription(Line));
            }
            AutomationProperties.SetHelpText(this, sent
                ? "Sent to kitchen. Quantity, price, modifiers, removal and Guest movement are locked."
                : editable ? "" : "Kitchen history is unavailable. Item changes are temporarily unavailable.");
            // A row that is no longer editable does not keep a pane open.
            if (!editable) Close();
        }
        /// <summary>
        /// Group members and the exact line get different fills, and text switches to the
        /// background brush while selected.
        /// </summary>
        public void SetSelected(bool selected, bool exact)
        {
            if (DragHandle is Border target)
            {
                target.Background = selected ? Ui.Brush(exact ? "#f59e0b" : "#bd7b17") : RestaurantPalette.Panel;
                if (target.Child is TextBlock icon) icon.Foreground = selected ? RestaurantPalette.Background : RestaurantPalette.Ink;
            }
            _lockIcon.Foreground = selected ? RestaurantPalette.Background : RestaurantPalette.Muted;
            _front.Background = selected ? Ui.Brush(exact ? "#f59e0b" : "#bd7b17") : RestaurantPalette.Panel;
            if (_front.Child is DockPanel layout && layout.Children.OfType<Grid>().FirstOrDefault() is { } front)
                foreach (var text in front.Children.OfType<TextBlock>())
                    text.Foreground = selected ? RestaurantPalette.Background : RestaurantPalette.Ink;
        }
        /// <summary>
        /// Disabled or non-editable rows ignore the action buttons; the pane closes before the
        /// action is raised.
        /// </summary>
        private void Invoke(string action) { if (!_editable || !IsEnabled) return; Close(); Action?.Invoke(action); }
        private void Begin(Point point, int? touch)
        {
            if (!IsEnabled) return;
            // Stop any running animation but keep the currently shown offset.
            double committed = _position.X;
            _position.BeginAnimation(TranslateTransform.XProperty, null);
            _position.X = committed;
            // Clears the axis and movement flags for the new gesture.
            _start = point; _touch = touch; _down = true; _horizontal = _vertical = _moved = false;
            // Starting from the current offset lets a swipe continue from an already open pane.
            _initial = _position.X; _scrollOrigin = _scroll.VerticalOffset;
        }
        /// <summary>
        /// Locks the axis once movement passes 10 px: horizontal needs |dx| above 1.25 × |dy| and
        /// an editable row, and vertical needs the reverse. Example: dx 15, dy 10 locks horizontal
        /// (15 &gt; 12.5); dx 12, dy 11 locks neither and is checked again on later moves.
        /// </summary>
        private void Move(Point point)
        {
            if (!_down) return;
            if (!IsEnabled) { Close(); return; }
            double dx = point.X - _start.X, dy = point.Y - _start.Y;
            if (!_horizontal && !_vertical)
            {
                if (Math.Max(Math.Abs(dx), Math.Abs(dy)) < 10) return;
                _moved = true;
                if (Math.Abs(dx) > Math.Abs(dy) * 1.25)
                {
                    if (_editable) { _horizontal = true; Opened?.Invoke(); ExpansionChanged?.Invoke(true); }
                }
                else if (Math.Abs(dy) > Math.Abs(dx) * 1.25) _vertical = true;
            }
            // Only a touch pan scrolls the list, from the offset at press time.
            if (_vertical) { if (_touch is not null) _scroll.ScrollToVerticalOffset(Math.Max(0, _scrollOrigin - dy)); return; }
            if (!_horizontal) return;
            // A swiping modifier row takes full height for the buttons.
            Height = 39;
            // Example past the stops: raw 248 becomes 198 + 50 × 0.18 = 207, and raw -140 becomes
            // -99.
            double value = _initial + dx;
            // Rubber-band past the action travel.
            value = value > 198 ? 198 + (value - 198) * .18 : value < -90 ? -90 + (value + 90) * .18 : value;
            _position.X = value; ShowActions();
        }
        /// <summary>
        /// Snaps a horizontal release to -90 at or beyond -48, to 198 at or beyond 48, otherwise to
        /// 0. A press that never passed the dead zone is a tap: the row resets and raises Selected.
        /// GestureEnded is raised in every case.
        /// </summary>
        private void End()
        {
            bool horizontal = _horizontal, click = !_moved; _down = false;
            ReleasePointers();
            if (horizontal) Reveal(_position.X <= -48 ? -90 : _position.X >= 48 ? 198 : 0);
            else if (click) { Close(); Selected?.Invoke(); }
            else Close();
            GestureEnded?.Invoke();
        }
        /// <summary>
        /// Releases any capture this row holds and clears pointer and axis state; _releasing
        /// suppresses the lost-capture handlers meanwhile.
        /// </summary>
        private void ReleasePointers()
        {
            _releasing = true;
            try
            {
                if (_capturedTouch?.Captured == this) _capturedTouch.Capture(null);
                if (Mouse.Captured == _front) Mouse.Capture(null);
            }
            finally
            {
                _capturedTouch = null; _touch = null; _horizontal = _vertical = false;
                _releasing = false;
            }
        }
        /// <summary>
        /// Moves the front to a stop; non-editable rows close instead. The base value is set to the
        /// target first, so ShowActions and later reads see the destination while the optional 250
        /// ms spline plays from the old offset.
        /// </summary>
        private void Reveal(double value)
        {
            if (!_editable) { Close(); return; }
            Opened?.Invoke(); double from = _position.X;
            _position.BeginAnimation(TranslateTransform.XProperty, null);
            _position.X = value;
            if (from != value && (MotionAllowed?.Invoke() ?? false))
            {
                var animation = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(250) };
                animation.KeyFrames.Add(new LinearDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                // cubic-bezier(.1,.9,.2,1), 250ms.
                animation.KeyFrames.Add(new SplineDoubleKeyFrame(value,
                    KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(250)), new(.1, .9, .2, 1)));
                _position.BeginAnimation(TranslateTransform.XProperty, animation);
            }
            ShowActions();
            // Open rows are full height; closed rows return to 19.5 for lines with a modifier
            // parent, otherwise 39.
            Height = value == 0 ? Line.ModifierParentId == Guid.Empty ? 39 : 19.5 : 39;
            // Tells the panel whether the row is open, so it can track the open row and measure
            // again.
            ExpansionChanged?.Invoke(value != 0);
        }
        private void ShowActions()
        {
            // Reads the base value, so pane visibility follows the target offset rather than the
            // position partway through the animation.
            double offset = (double)_position.GetAnimationBaseValue(TranslateTransform.XProperty);
            _edit.Visibility = offset > 0 ? Visibility.Visible : Visibility.Hidden;
            _void.Visibility = offset < 0 ? Visibility.Visible : Visibility.Hidden;
        }
        /// <summary>
        /// Cancels or resets without animation: it returns to 0, hides the panes and restores the
        /// closed height. A collapse is reported only if a pane was open or a swipe was active, and
        /// GestureEnded is raised only when a press was in progress.
        /// </summary>
        public void Close()
        {
            bool gesture = _down, activePane = _horizontal || _position.X != 0; _down = false;
            ReleasePointers();
            _position.BeginAnimation(TranslateTransform.XProperty, null); _position.X = 0; ShowActions();
            Height = Line.ModifierParentId == Guid.Empty ? 39 : 19.5;
            if (activePane) ExpansionChanged?.Invoke(false);
            if (gesture) GestureEnded?.Invoke();
        }
    }
}
