/*
 * Lays out a horizontally scrolling strip of check cards, one for the current sale and one for
 * each saved check that passes the table filter, plus a trailing card for opening a new check, and
 * turns a picked line or guest into a MoveRequested event. Bind installs a view and bumps a
 * generation counter, and RenderCards rebuilds every card, the Move target list and the drag
 * targets from it. Saved checks show a loading placeholder until SetPreview supplies their
 * snapshot, which is asked for through CheckItemsRequested when a card nears the viewport. The
 * shared pick is fed by grip buttons, guest headers and drags, and read by the Move buttons and
 * drops. While a drag is active, preview installs, card layout and target refreshes are held back
 * and replayed after DraggingChanged reports the drag ended.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using OblaRo.App;
using OblaRo.Core;

namespace OblaRo.Wpf;

// Touch-friendly editor for moving items, Hosts, and Guests between restaurant
// checks, either by dragging a grip or by selecting and using Move.
internal sealed class RestaurantSplitPanel : UserControl
{
    // Guests added on each check before any item has been moved to them.
    private readonly RestaurantSplitGuestDrafts _guestDrafts = new();
    // Display catalogs supplied with each check's read result, keyed by order.
    public IReadOnlyDictionary<Guid, IReadOnlyDictionary<int, PosModifierCatalog>> SavedModifierCatalogs { get; set; } =
        new Dictionary<Guid, IReadOnlyDictionary<int, PosModifierCatalog>>();
    /// <summary>
    /// Reads held back while a drag is active, keyed by order; a second read for the same order
    /// overwrites the first, and FlushPreviews drains the map after the drag ends.
    /// </summary>
    private readonly Dictionary<NamedOrderLink, (SaleSnapshot Sale, IReadOnlyDictionary<int, PosModifierCatalog> Tracks)> _deferredPreviews = [];

    public event Action? CancelRequested;
    public event Action? DoneRequested;
    public event Action<int>? CurrentGuestAdded;
    public event Action<NamedOrderLink>? CheckItemsRequested;
    public event Action<NamedOrderLink>? RenameCheckRequested;
    public event Action<RestaurantTable, string>? CreateRequested;
    public event Action<RestaurantSplitSelection?>? SelectionChanged;
    public event Action<string>? NameInputRequested;
    /// <summary>
    /// Carries the pick, the destination, and the current sale id and revision as they were when
    /// raised; the final flag is true when raised from a Move button and false when raised by a
    /// drop.
    /// </summary>
    public event Action<RestaurantSplitSelection, RestaurantSplitDestination, Guid, long, bool>? MoveRequested;
    // Display catalogs for the current check.
    public IReadOnlyDictionary<int, PosModifierCatalog>? ModifierCatalogs { get; set; }
    /// <summary>
    /// Snapshots of saved checks keyed by order id; SetPreview copies it into a new dictionary
    /// before adding an entry, so the dictionary handed to Bind is never written to.
    /// </summary>
    private IReadOnlyDictionary<Guid, SaleSnapshot> _previews = new Dictionary<Guid, SaleSnapshot>();
    /// <summary>
    /// The card strip; its children are the check cards in render order followed by the new-check
    /// card, which ApplyCardLayout may move to another index.
    /// </summary>
    private readonly StackPanel _cards = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Only cards appended to the strip are listed here, keyed by their order id, or for the
    /// current sale by its saved order id or else its sale id; cards built by SetPreview with
    /// append off never enter.
    /// </summary>
    private readonly Dictionary<Border, Guid> _cardKeys = [];
    private readonly ScrollViewer _scroll = new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        PanningMode = PanningMode.HorizontalOnly,
        CanContentScroll = false
    };
    private readonly ComboBox _filter = new() { MinWidth = 180, MaxWidth = 260, MinHeight = 44 };
    private readonly ComboBox _target = new() { MinWidth = 200, MaxWidth = 340, MinHeight = 44 };
    private readonly TextBlock _selection = Ui.Text(
        "Drag the grip to a check or Guest, or select an item and use Move.",
        13, false, "Ink");
    private readonly TextBox _newName = new() { MaxLength = 40, MinHeight = 44, FontSize = 14 };
    private readonly ComboBox _newTable = new() { MinHeight = 44 };
    private readonly Button _move;
    private readonly Button _clear;
    /// <summary>
    /// Cards still showing "Loading items…", mapped to the order they wait for; SetPreview removes
    /// an entry once it moves the loaded content into that card.
    /// </summary>
    private readonly Dictionary<FrameworkElement, NamedOrderLink> _readCards = [];
    private readonly List<Button> _moveButtons = [];
    /// <summary>
    /// Orders whose read failed; RequestVisible skips them so scrolling past a failed card does not
    /// ask again until Retry removes the order.
    /// </summary>
    private readonly HashSet<NamedOrderLink> _failedReads = [];
    private Border? _newCard;
    private Guid? _selectedCard;
    /// <summary>
    /// Set when a layout pass was skipped because a drag was active or the pointer had to stay over
    /// its card; QueuePreviewFlush and StartDrag run the pass later.
    /// </summary>
    private bool _cardLayoutPending;
    /// <summary>
    /// Asks the next layout pass to scroll so the selected card and the new-check card are both
    /// visible; RenderCards also skips restoring its old scroll offset while it is set.
    /// </summary>
    private bool _revealCardPair;
    /// <summary>
    /// Counts layout passes so a deferred reveal scroll only runs if no later pass has started
    /// since.
    /// </summary>
    private int _cardLayoutVersion;
    private SelectionDrag? _selectionDrag;
    private bool _flushQueued;
    private readonly RestaurantDragCoordinator _drag = new()
    {
        DropHint = "Drop on a check or Host/Guest",
        DetailHint = "Products and modifiers stay together",
        ReleaseHint = "Release to move · "
    };
    /// <summary>
    /// Drop ids registered with the drag coordinator, each the count of targets at registration
    /// time, so ids run 0, 1, 2 and so on per refresh.
    /// </summary>
    private readonly Dictionary<string, RestaurantSplitDestination> _dropTargets = [];
    private readonly List<ScrollViewer> _dragViewports = [];
    private RestaurantSplitSelection? _pick;
    private string? _tableFilter;
    private int _guest;
    /// <summary>
    /// Incremented by every Bind; card buttons and drags capture it and do nothing when it has
    /// moved on, so controls from a previous view cannot act on the new one.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Incremented by RenderCards and ReturnToFirst; the deferred offset restore in RenderCards
    /// only applies when its captured value is still current, so an explicit scroll to the start is
    /// not undone.
    /// </summary>
    private int _scrollRestore;
    /// <summary>
    /// True while Bind repopulates the table filter, so the filter's SelectionChanged handler does
    /// not clear the pick and re-render mid-bind.
    /// </summary>
    private bool _binding;
    /// <summary>
    /// Whether the current sale got its own card in the last render.
    /// </summary>
    private bool _showCurrent;
    /// <summary>
    /// Every item row built in the last render with its check, line and guest, so PaintSelection
    /// can recolor them without walking the visual tree.
    /// </summary>
    private readonly List<(Border Border, NamedOrderLink? Order, Guid Line, int Guest)> _selectionRows = [];

    /// <summary>
    /// Builds the three-row layout of header with filter and Cancel/Done, the card strip, and an
    /// action bar with status text, target list, Move and Clear, then wires drag, filter, scroll,
    /// size and lifetime events.
    /// </summary>
    public RestaurantSplitPanel()
    {
        RestaurantPalette.Apply(this);
        Tag = "FixedScale";
        FontFamily = new FontFamily("Segoe UI");
        Background = RestaurantPalette.Background;
        // The editors get the panel's palette explicitly, and the combo boxes are additionally
        // painted by MainWindow.
        foreach (var editor in new Control[] { _filter, _target, _newName, _newTable })
        {
            editor.Background = RestaurantPalette.Panel;
            editor.Foreground = RestaurantPalette.Ink;
            editor.BorderBrush = RestaurantPalette.Edge;
        }
        foreach (var combo in new[] { _filter, _target, _newTable })
        {
            MainWindow.PaintEditor(combo);
        }

        var root = Ui.Grid("Auto,*,Auto", "*", gap: 0, rowGap: 10);
        root.Margin = new Thickness(16);
        var header = Ui.Grid("Auto", "*,Auto", gap: 8, rowGap: -1);
        var case_ = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = Ui.Text("Split checks & items", 21, true, "Ink");
        title.Margin = new Thickness(0, 0, 14, 0);
        case_.Children.Add(title);
        case_.Children.Add(Ui.Text("Table", 12, false, "Ink"));
        _filter.Margin = new Thickness(8, 0, 14, 0);
        case_.Children.Add(_filter);
        var headerActions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        // Cancel drops the typed name, guest drafts, pick and target before telling the owner, so
        // a later bind starts with no leftover draft.
        var cancel = Command("Cancel", () =>
        {
            ClearDraft();
            CancelRequested?.Invoke();
        }, "slate");
        cancel.MinWidth = 100;
        var done = Command("Done", () => DoneRequested?.Invoke(), "blue");
        done.MinWidth = 110;
        headerActions.Children.Add(cancel);
        headerActions.Children.Add(done);
        Ui.Put(header, case_, 0, 0);
        Ui.Put(header, headerActions, 0, 1);
        Ui.Put(root, header, 0, 0);

        _scroll.Content = _cards;
        Ui.Put(root, _scroll, 1, 0);
        // The outer strip is registered as a drag viewport; each card's own item scroller is
        // registered separately in RefreshDragTargets.
        _drag.RegisterViewport(this, _scroll, false);
        // A drop resolves its target from the DropDestination context; a null value marks the
        // new-check card, whose destination is built from the table chosen at drop time, and
        // nothing happens if no table is chosen.
        _drag.DropRequested += (payload, target) =>
        {
            _selectionDrag = null;
            if (payload.Context is not SelectionDrag drag || target.Context is not DropDestination destination) return;
            var value = destination.Value ?? NewDestination();
            if (value is not null) AcceptDrag(drag, value);
        };
        // When a drag ends, previews and layout that were held back are replayed once on the
        // dispatcher.
        _drag.DraggingChanged += active =>
        {
            if (!active) QueuePreviewFlush();
        };

        var actions = new WrapPanel();
        _selection.MaxWidth = 360;
        _selection.Margin = new Thickness(0, 0, 10, 0);
        actions.Children.Add(_selection);
        actions.Children.Add(_target);
        _move = Command("Move", () =>
        {
            // The action-bar Move uses whichever destination is chosen in the target list.
            if (_target.SelectedItem is DestinationChoice c) Move(c.Destination, true);
        }, "blue");
        _clear = Command("Clear", ClearSelection, "slate");
        actions.Children.Add(_move);
        actions.Children.Add(_clear);
        Ui.Put(root, actions, 2, 0);

        Content = root;
        // Changing the table filter clears the pick, re-renders only matching cards and scrolls
        // back to the first card.
        _filter.SelectionChanged += (_, _) =>
        {
            if (_binding) return;
            _tableFilter = (_filter.SelectedItem as ComboBoxItem)?.Tag as string;
            ClearSelection();
            RenderCards();
            ReturnToFirst();
        };
        _target.SelectionChanged += (_, _) => EnableMove();
        // Scrolling or resizing can bring loading cards near the viewport, so both lead to
        // RequestVisible; a resize also recomputes card widths first.
        _scroll.ScrollChanged += (_, _) => RequestVisible();
        _scroll.SizeChanged += (_, _) => SizeCards();
        // Disabling the panel cancels any drag in progress, and enabling it again asks for reads
        // of visible loading cards.
        IsEnabledChanged += (_, _) =>
        {
            if (!IsEnabled) ReleaseTouch();
            else RequestVisible();
        };
        Unloaded += (_, _) => ReleaseTouch();
        Loaded += (_, _) => RequestVisible();
        // A click on the name box hands its current text to the owner, which can write a value
        // back through SetName.
        _newName.PreviewMouseLeftButtonUp += (_, _) =>
        {
            if (IsEnabled) NameInputRequested?.Invoke(_newName.Text);
        };
    }

    /// <summary>
    /// Installs a new view and selected guest; held-back reads belong to the old view and are
    /// dropped, and guest drafts are kept only for the checks listed in the view and the current
    /// sale.
    /// </summary>
    public void Bind(RestaurantWorkspaceView view, int guest,
        IReadOnlyDictionary<Guid, SaleSnapshot> previews)
    {
        _deferredPreviews.Clear();
        _view = view;
        _guest = guest;
        _previews = previews;
        _generation++;
        ClearSelection();
        _guestDrafts.Retain(view.Checks.Select(x =>
            new RestaurantSplitGuestKey(x.Order.Id, true)).Append(GuestKey(null, view.Sale)));
        _binding = true;
        _filter.Items.Clear();
        _filter.Items.Add(new ComboBoxItem { Content = "All", Tag = null });
        foreach (var table in view.Tables)
            {
                var area = view.Areas.FirstOrDefault(x => x.Id == table.AreaId)?.Name;
                _filter.Items.Add(new ComboBoxItem
                {
                    Content = (area is null ? "" : area + " · ") + table.Name,
                    Tag = table.Id
                });
            }
        // Keeps the previous table filter if that table still exists; otherwise falls back to
        // "All", whose null tag also matches a null filter.
        _filter.SelectedItem = _filter.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(x => x.Tag as string == _tableFilter) ?? _filter.Items[0];
        _tableFilter = (_filter.SelectedItem as ComboBoxItem)?.Tag as string;
        _binding = false;
        RenderCards();
    }

    /// <summary>
    /// Installs a read result for a saved check; reads for orders no longer in the view are
    /// ignored, which drops late answers for a previous view.
    /// </summary>
    public void SetPreview(NamedOrderLink expected, SaleSnapshot sale,
        IReadOnlyDictionary<int, PosModifierCatalog> tracks)
    {
        if (_view is not { } view ||
            !view.Checks.Any(x => x.Order == expected)) return;
        if (_drag.IsDragging)
        {
            // A read that arrives during a drag must not replace the card
            // under the pointer; it is kept until the drag ends and then
            // installed once.
            _deferredPreviews[expected] = (sale, tracks);
            return;
        }
        // Adds this order's catalogs to a copy of the map; when it grows past 48 entries one entry
        // of another order is removed, so starting from 48 entries a new order leaves the count at
        // 48.
        var allTracks = new Dictionary<Guid,
            IReadOnlyDictionary<int, PosModifierCatalog>>(SavedModifierCatalogs)
        {
            [expected.Id] = tracks
        };
        if (allTracks.Count > 48)
        {
            allTracks.Remove(allTracks.Keys.First(x => x != expected.Id));
        }
        SavedModifierCatalogs = allTracks;
        _previews = new Dictionary<Guid, SaleSnapshot>(_previews) { [expected.Id] = sale };
        _failedReads.Remove(expected);
        var summary = _view.Checks.First(x => x.Order == expected);
        // For each waiting card, builds a full card without appending it, then moves its content
        // into the waiting border, so that border keeps its strip position, key, tap handlers and
        // drop tag; the content must be detached from the temporary border first because an
        // element can have only one parent.
        foreach (var kv in _readCards.Where(x => x.Value == expected).ToArray())
        {
            if (kv.Key is Border oldBorder)
            {
                var replacement = AddCard(expected, sale,
                    summary.Restaurant.CheckName, summary.Restaurant.TableName,
                    summary.Total, false);
                var detail = replacement.Child;
                replacement.Child = null;
                oldBorder.Child = detail;
                _readCards.Remove(oldBorder);
            }
        }
        // The loaded guest headers and empty-guest zones are new drop targets, so the
        // registrations are rebuilt, and the now-known lines can make the current pick valid.
        RefreshDragTargets();
        EnableMove();
    }

    // Replaces a check's loading placeholder with the read error and a Retry,
    // keeping its total and Move target in place.
    public void ShowPreviewError(NamedOrderLink expected, string message)
    {
        // Removes the row-1 content of the card grid, which is the item list or placeholder, and
        // puts the message and Retry there; the card stays in the waiting map so a later
        // SetPreview can still fill it.
        foreach (var kv in _readCards.Where(x => x.Value == expected).ToArray())
        {
            if (kv.Key is not Border { Child: Grid grid }) continue;
            foreach (var child in grid.Children.OfType<UIElement>()
                .Where(x => Grid.GetRow(x) == 1).ToArray()) grid.Children.Remove(child);
            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(Ui.Text(message, 12, false, "Ink"));
            panel.Children.Add(Command("Retry", () =>
            {
                _failedReads.Remove(expected);
                CheckItemsRequested?.Invoke(expected);
            }, "slate"));
            Ui.Put(grid, panel, 1, 0);
            _failedReads.Add(expected);
        }
    }

    public void SetName(string value) => _newName.Text = value;

    /// <summary>
    /// Clears everything typed or reserved in this panel without touching the bound view.
    /// </summary>
    public void ClearDraft()
    {
        _newName.Clear();
        _guestDrafts.Clear();
        ClearSelection();
        _target.SelectedItem = null;
    }

    /// <summary>
    /// Bumping the counter cancels any offset restore still queued by RenderCards, which would
    /// otherwise scroll back after this.
    /// </summary>
    public void ReturnToFirst()
    {
        _scrollRestore++;
        _scroll.ScrollToLeftEnd();
    }

    /// <summary>
    /// Clears the pick, tells the owner the selection is gone, repaints rows and restores the hint
    /// text.
    /// </summary>
    private void ClearSelection()
    {
        _pick = null;
        SelectionChanged?.Invoke(null);
        PaintSelection();
        _selection.Text = "Drag the grip to a check or Guest, or select an item and use Move.";
        EnableMove();
    }

    /// <summary>
    /// Builds a touch-sized button; the captions listed in the switch also get a leading glyph, but
    /// only when the button's content is a StackPanel.
    /// </summary>
    private static Button Command(string caption, Action action, string tone = "slate")
    {
        var button = Ui.Button(caption, action, tone, null, 14);
        button.MinHeight = 44;
        button.Margin = new Thickness(4, 0, 0, 0);
        button.Padding = new Thickness(12, 8, 12, 8);
        var glyph = caption switch
        {
            "Cancel" => "‹",
            "Done" => "✓",
            "Move" or "Move selected here" => "→",
            "Clear" => "×",
            "Open check" => "+",
            _ => null
        };
        if (glyph is not null && button.Content is StackPanel content)
        {
            content.Orientation = Orientation.Horizontal;
            var icon = Ui.Text(glyph, 18, true, "Ink");
            icon.Margin = new Thickness(0, 0, 8, 0);
            content.Children.Insert(0, icon);
        }
        return button;
    }

    /// <summary>
    /// Rebuilds the whole strip from the bound view; any drag is cancelled and held-back reads are
    /// installed first, so the rebuild uses the newest snapshots.
    /// </summary>
    private void RenderCards()
    {
        var offset = _scroll.HorizontalOffset;
        // When a reveal scroll is pending, the old offset is not restored because ApplyCardLayout
        // will position the strip instead.
        var restoreOffset = !_revealCardPair;
        var restore = ++_scrollRestore;
        ReleaseTouch();
        // Every per-render collection is emptied here, so the failed-read marks and Move targets
        // only ever describe the cards of this render.
        _cards.Children.Clear();
        _cardKeys.Clear();
        _newCard = null;
        _readCards.Clear();
        _selectionRows.Clear();
        _failedReads.Clear();
        _moveButtons.Clear();
        _target.Items.Clear();
        if (_view is null) return;
        var current = _view.Sale;
        // The current sale gets a card when it has at least one live line or is already saved as
        // an order, and, with a filter set, only when its table matches.
        _showCurrent = (current.Lines.Any(x => x.Borrador == 0 && !x.ModifierRemovedByEdit) ||
                current.Header.Order is not null) &&
            (_tableFilter is null || current.Header.Restaurant?.TableId == _tableFilter);
        if (_showCurrent)
        {
            AddCard(null, current,
                current.Header.Restaurant?.CheckName ?? "Current check",
                current.Header.Restaurant?.TableName ?? "Current",
                SaleTips.Include(current, Pos01Calculator.UnpaidTotals(current.Lines)).Total);
        }
        // A saved check that is the same order as the current sale is skipped while the current
        // card is shown, so one order never appears twice.
        foreach (var check in _view.Checks.Where(x =>
            (_tableFilter is null || x.Restaurant.TableId == _tableFilter) &&
            (!_showCurrent || x.Order.Id != current.Header.Order?.Id)))
        {
            // A check with no snapshot yet gets a null sale, which builds a loading card.
            AddCard(check.Order, _previews.GetValueOrDefault(check.Order.Id),
                check.Restaurant.CheckName, check.Restaurant.TableName, check.Total);
        }
        AddNewCard();
        ApplyCardLayout();
        RefreshDragTargets();
        EnableMove();
        SizeCards();
        // Clearing the children resets the strip's extent, so the old offset is reapplied after
        // layout; it is skipped if another render or ReturnToFirst ran in between or a drag is
        // active.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (restoreOffset && restore == _scrollRestore && !_drag.IsDragging)
                _scroll.ScrollToHorizontalOffset(offset);
        }));
    }

    /// <summary>
    /// Builds one check card with a header, an item list grouped by guest and a footer with total
    /// and Move button; order is null for the current sale. Registers the card's Move targets and,
    /// when append is on, adds it to the strip with tap selection.
    /// </summary>
    private Border AddCard(NamedOrderLink? order, SaleSnapshot? sale, string name, string table,
        decimal total, bool append = true)
    {
        var current = order is null;
        // Buttons on this card compare this value with the live generation, so a card left over
        // from an earlier Bind does nothing.
        var generation = _generation;
        var cardKey = order?.Id ?? _view!.Sale.Header.Order?.Id ?? _view.Sale.Header.SaleId;
        var grid = Ui.Grid("Auto,*,Auto", "*", gap: 0, rowGap: -1);
        var head = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
        var rename = Command(name, () =>
        {
            if (IsEnabled && generation == _generation)
            {
                SelectCard(cardKey);
                RenameCheckRequested?.Invoke(order);
            }
        }, "slate");
        rename.Margin = new Thickness(0, 0, 0, 6);
        rename.Padding = new Thickness(0, 4, 0, 4);
        rename.Background = Brushes.Transparent;
        rename.BorderThickness = new Thickness(0);
        rename.HorizontalContentAlignment = HorizontalAlignment.Left;
        if (rename.Content is Panel renameContent)
        {
            foreach (var text in renameContent.Children.OfType<TextBlock>())
            {
                text.FontSize = 17;
                text.FontWeight = FontWeights.SemiBold;
                text.TextWrapping = TextWrapping.Wrap;
            }
        }
        RestaurantNavigationIcon.Apply(rename, "edit");
        // The rename button is always enabled for saved checks, but for the current sale only when
        // its header already carries restaurant details.
        rename.IsEnabled = !current || sale?.Header.Restaurant is not null;
        AutomationProperties.SetName(rename, "Edit check name " + name);
        head.Children.Add(rename);
        var tableRow = Ui.Grid("Auto", "*,Auto", gap: 8, rowGap: -1);
        var tableText = Ui.Text(table, 20, true, "Ink");
        tableText.FontWeight = FontWeights.SemiBold;
        tableText.TextWrapping = TextWrapping.Wrap;
        tableText.VerticalAlignment = VerticalAlignment.Center;
        Ui.Put(tableRow, tableText, 0, 0);
        var addGuest = Command("+ Guest", () =>
        {
            if (generation == _generation)
            {
                SelectCard(cardKey);
                AddGuest(order);
            }
        }, "slate");
        // A guest can only be added once the card's lines are known.
        addGuest.IsEnabled = sale is not null;
        AutomationProperties.SetName(addGuest, "Add Guest to " + name);
        Ui.Put(tableRow, addGuest, 0, 1);
        head.Children.Add(tableRow);
        Ui.Put(grid, new Border { Background = RestaurantPalette.Column, Child = head }, 0, 0);

        var items = new StackPanel { Margin = new Thickness(5, 0, 5, 0) };
        var itemScroll = new ScrollViewer
        {
            Content = items,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            PanningMode = PanningMode.VerticalOnly
        };
        Ui.Put(grid, itemScroll, 1, 0);
        // The destination for the whole card; its guest, table and name are null, and guest rows
        // derive from it with only the guest changed.
        var destination = new RestaurantSplitDestination(current, order, null, null, null);
        AddTarget(name + " · This check", destination);
        if (sale is null)
        {
            items.Children.Add(Ui.Text("Loading items…", 12, false, "Ink"));
        }
        else
        {
            // The current sale uses the panel's own catalogs, and saved checks use those stored
            // from their read.
            var catalogs = current ? ModifierCatalogs : SavedModifierCatalogs.GetValueOrDefault(order!.Id);
            var lines = CartDisplayOrder.Group(sale.Lines, catalogs)
                .Where(x => x.Borrador == 0 && !x.ModifierRemovedByEdit).ToArray();
            var tree = CartModifierTree.Build(lines);
            // Host is always listed, then every guest used by a live line, any draft guests and,
            // for the current sale, the selected guest, without repeats and in ascending order;
            // for lines on 0 and 2, a draft 3 and selected guest 1 this gives Host, Guest 1, Guest
            // 2, Guest 3.
            var guests = lines.Select(x => x.RestaurantGuest).Append(0)
                .Concat(_guestDrafts.For(GuestKey(order, sale)))
                .Concat(current ? new[] { _guest } : Array.Empty<int>())
                .Distinct().Order();
            foreach (var guest in guests)
            {
                var guestDestination = destination with { Guest = guest };
                AddTarget(name + " · " + GuestLabel(guest), guestDestination);
                // The guest header both picks all of that guest's items on click and acts as a
                // drag handle and drop target for that guest.
                var guestButton = Command("⠿  " + GuestLabel(guest), () =>
                    Pick(new RestaurantSplitSelection(order, null, guest), GuestLabel(guest) + " · all items"), "slate");
                guestButton.Background = RestaurantPalette.Column;
                guestButton.HorizontalContentAlignment = HorizontalAlignment.Left;
                guestButton.Margin = new Thickness(0, 5, 0, 5);
                guestButton.Height = 44;
                AttachDrag(guestButton, new RestaurantSplitSelection(order, null, guest), GuestLabel(guest) + " · all items");
                AttachDrop(guestButton, guestDestination);
                items.Children.Add(guestButton);
                foreach (var line in lines.Where(x => x.RestaurantGuest == guest))
                {
                    // Columns are a 44-wide grip, a 30-wide quantity, the wrapping description and
                    // the right-aligned price.
                    var row = Ui.Grid("Auto", "44,30,*,Auto", gap: 6, rowGap: -1);
                    row.MinHeight = line.ModifierParentId == Guid.Empty ? 52 : 26;
                    // Only top-level lines get a grip; modifier rows are shorter and cannot be
                    // picked alone, since a pick must name a top-level line.
                    if (line.ModifierParentId == Guid.Empty)
                    {
                        var grip = Command("⠿", () =>
                            Pick(new RestaurantSplitSelection(order, line.LineId, null), line.Descrip), "slate");
                        grip.Padding = new Thickness(0);
                        grip.MinHeight = 44;
                        grip.Margin = new Thickness(0);
                        AttachDrag(grip, new RestaurantSplitSelection(order, line.LineId, null), line.Descrip);
                        Ui.Put(row, grip, 0, 0);
                    }
                    Ui.Put(row, Ui.Text(line.Cant.ToString("0.####"), 13, false, "Ink"), 0, 1);
                    var description = CartModifierTree.DisplayDescription(line);
                    var info = tree.GetValueOrDefault(line.Noline);
                    // Linked modifiers are drawn as a tree under their parent, with the last
                    // sibling getting the closing branch.
                    if (info?.Linked == true)
                        description = (info.LastSibling ? "└ " : "├ ") + description;
                    var descriptionText = Ui.Text(description, 13, false, "Ink");
                    descriptionText.TextWrapping = TextWrapping.Wrap;
                    descriptionText.VerticalAlignment = VerticalAlignment.Center;
                    Ui.Put(row, descriptionText, 0, 2);
                    var price = Ui.Text(Ui.Money(line.Priceext), 13, false, "Ink");
                    price.TextAlignment = TextAlignment.Right;
                    Ui.Put(row, price, 0, 3);
                    var rowBorder = new Border
                    {
                        Child = row,
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        BorderBrush = RestaurantPalette.Edge
                    };
                    _selectionRows.Add((rowBorder, order, line.LineId, guest));
                    items.Children.Add(rowBorder);
                }
                // A guest with no lines on this card, such as a draft guest, gets a drop zone
                // instead of rows.
                if (!lines.Any(x => x.RestaurantGuest == guest))
                {
                    var empty = new Border
                    {
                        Child = Ui.Text("Drop items here", 12, false, "Ink"),
                        Padding = new Thickness(14, 10, 14, 14),
                        MinHeight = 48,
                        Background = RestaurantPalette.Panel
                    };
                    AttachDrop(empty, guestDestination);
                    items.Children.Add(empty);
                }
            }
        }

        var footer = new StackPanel { Margin = new Thickness(12) };
        var totalRow = Ui.Grid("Auto", "*,Auto", gap: 8, rowGap: -1);
        Ui.Put(totalRow, Ui.Text("Total", 13, false, "Ink"), 0, 0);
        Ui.Put(totalRow, Ui.Text(Ui.Money(total), 18, true, "Ink"), 0, 1);
        footer.Children.Add(totalRow);
        // Moves the current pick to this card's check with no guest named.
        var moveHere = Command("Move selected here", () => Move(destination, true), "slate");
        moveHere.Margin = new Thickness(0, 8, 0, 0);
        footer.Children.Add(moveHere);
        _moveButtons.Add(moveHere);
        Ui.Put(grid, footer, 2, 0);
        var border = new Border
        {
            Child = grid,
            Background = RestaurantPalette.Panel,
            BorderBrush = RestaurantPalette.Edge,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        // The whole card is a drop target for its check; inner guest headers and drop zones carry
        // their own guest destinations.
        AttachDrop(border, destination);
        if (append)
        {
            _cards.Children.Add(border);
            _cardKeys[border] = cardKey;
            AttachCardSelection(border, cardKey);
        }
        // A saved check without a snapshot is remembered so RequestVisible can ask for it and
        // SetPreview can fill it in.
        if (order is not null && sale is null) _readCards[border] = order;
        return border;
    }

    /// <summary>
    /// Saved orders are keyed by order id; an unsaved current sale is keyed by its sale id with the
    /// flag off, so its drafts are kept apart from saved orders.
    /// </summary>
    private static RestaurantSplitGuestKey GuestKey(NamedOrderLink? order, SaleSnapshot sale)
    {
        if (order is not null) return new RestaurantSplitGuestKey(order.Id, true);
        return sale.Header.Order is { } saved
            ? new RestaurantSplitGuestKey(saved.Id, true)
            : new RestaurantSplitGuestKey(sale.Header.SaleId, false);
    }

    /// <summary>
    /// Reserves the next free guest number on a check and selects it as the Move target. A missing
    /// or unusable snapshot of a saved check leads to a new read request instead, and for the
    /// current sale the new number also becomes the selected guest and is reported to the owner.
    /// </summary>
    private void AddGuest(NamedOrderLink? order)
    {
        if (!IsEnabled || _view is null || _drag.IsDragging) return;
        var sale = order is null
            ? _view.Sale
            : _view.Checks.Any(x => x.Order == order) ? _previews.GetValueOrDefault(order.Id) : null;
        if (sale is null)
        {
            if (order is not null) CheckItemsRequested?.Invoke(order);
            return;
        }
        var key = order is null ? GuestKey(null, _view.Sale) : new RestaurantSplitGuestKey(order.Id, true);
        // The expected version comes from the view's check or the sale revision; for a saved check
        // the snapshot's order version is compared, using -1 when the snapshot carries no order.
        var expected = order?.Version ?? _view.Sale.Header.Revision;
        var actual = order is not null ? sale.Header.Order?.Version ?? -1 : sale.Header.Revision;
        if (!RestaurantSplitGuestDrafts.CanUseSnapshot(key, expected, GuestKey(null, sale), actual,
            sale.Header.Status == "Open"))
        {
            if (order is not null) CheckItemsRequested?.Invoke(order);
            return;
        }
        // Numbers already taken by live lines, plus the selected guest for the current sale, are
        // passed so the reservation does not reuse them; a null result is reported as the check
        // being full.
        var used = sale.Lines.Where(x => x.Borrador == 0 && !x.ModifierRemovedByEdit)
            .Select(x => x.RestaurantGuest);
        if (order is null) used = used.Append(_guest);
        if (_guestDrafts.Reserve(GuestKey(order, sale), used) is not { } guest)
        {
            _selection.Text = "This check already has 99 guests.";
            return;
        }
        if (order is null) _guest = guest;
        // The card is rebuilt so the new guest header appears before it is chosen in the target
        // list.
        RenderCards();
        PaintSelection();
        _target.SelectedItem = _target.Items.Cast<DestinationChoice>().FirstOrDefault(x =>
            x.Destination.Current == (order is null) && x.Destination.Check == order &&
            x.Destination.Guest == guest);
        if (order is null) CurrentGuestAdded?.Invoke(guest);
    }

    /// <summary>
    /// Builds the new-check card; the name box and table list are reused across renders, so they
    /// are detached from the previous card first, since an element can have only one parent.
    /// </summary>
    private void AddNewCard()
    {
        if (_view is null) return;
        (_newName.Parent as Panel)?.Children.Remove(_newName);
        (_newTable.Parent as Panel)?.Children.Remove(_newTable);
        var tableId = (_newTable.SelectedItem as ComboBoxItem)?.Tag as string;
        _newTable.Items.Clear();
        foreach (var table in _view.Tables)
        {
            _newTable.Items.Add(new ComboBoxItem { Content = table.Name, Tag = table.Id });
        }
        // Keeps the previously chosen table, else the filtered table, else the current sale's
        // table, else the first table listed.
        _newTable.SelectedItem = _newTable.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(x => x.Tag as string == (tableId ?? _tableFilter ?? _view.Sale.Header.Restaurant?.TableId))
            ?? _newTable.Items.Cast<ComboBoxItem>().FirstOrDefault();

        var panel = new StackPanel { Margin = new Thickness(18) };
        var heading = Ui.Text("+  New check", 21, true, "Ink");
        heading.Margin = new Thickness(0, 0, 0, 8);
        panel.Children.Add(heading);
        var hint = Ui.Text("Choose a table. Open a check or drop the selected items here.", 13, false, "Ink");
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Margin = new Thickness(0, 0, 0, 16);
        panel.Children.Add(hint);
        panel.Children.Add(Ui.Text("Check name", 13, false, "Ink"));
        _newName.Margin = new Thickness(0, 6, 0, 12);
        panel.Children.Add(_newName);
        panel.Children.Add(Ui.Text("Table", 13, false, "Ink"));
        _newTable.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(_newTable);
        var open = Command("Open check", () =>
        {
            if (NewDestination()?.NewTable is { } table) CreateRequested?.Invoke(table, _newName.Text);
        }, "blue");
        open.Margin = new Thickness(0, 12, 0, 8);
        panel.Children.Add(open);
        var moveHere = Command("Move selected here", () =>
        {
            if (NewDestination() is { } destination) Move(destination, true);
        }, "slate");
        panel.Children.Add(moveHere);
        _moveButtons.Add(moveHere);
        var newCard = new Border
        {
            Child = panel,
            Background = RestaurantPalette.Panel,
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(12),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 12, 0),
            Tag = "new"
        };
        _newCard = newCard;
        _cards.Children.Add(newCard);
        // The "New check" target is only listed when a table resolves.
        if (NewDestination() is { } target) AddTarget("New check", target);
    }

    /// <summary>
    /// Reads the chosen table and typed name at call time, so callers get the latest values; null
    /// means no table is selected.
    /// </summary>
    private RestaurantSplitDestination? NewDestination()
    {
        var id = (_newTable.SelectedItem as ComboBoxItem)?.Tag as string;
        var table = _view?.Tables.FirstOrDefault(x => x.Id == id);
        return table is null ? null : new RestaurantSplitDestination(false, null, table, null, _newName.Text);
    }

    /// <summary>
    /// Destinations are compared by value, so rebuilding a card in SetPreview does not list the
    /// same target twice.
    /// </summary>
    private void AddTarget(string caption, RestaurantSplitDestination destination)
    {
        if (!_target.Items.Cast<DestinationChoice>().Any(x => x.Destination == destination))
            _target.Items.Add(new DestinationChoice(caption, destination));
    }

    /// <summary>
    /// Makes a line or guest the active pick and selects its card; with preservePointer the card
    /// layout pass is deferred so the card does not move under a pointer that is starting a drag.
    /// </summary>
    private void Pick(RestaurantSplitSelection selection, string caption, bool preservePointer = false)
    {
        if (!IsEnabled) return;
        _pick = selection;
        SelectCard(selection.Check?.Id ?? _view?.Sale.Header.Order?.Id ?? _view?.Sale.Header.SaleId,
            preservePointer);
        SelectionChanged?.Invoke(selection);
        PaintSelection();
        _selection.Text = caption;
        EnableMove();
    }

    /// <summary>
    /// The card Move buttons only need a valid pick, while the action-bar Move also needs a chosen
    /// target; Clear only needs a pick.
    /// </summary>
    private void EnableMove()
    {
        var valid = IsEnabled && ValidSelection();
        _move.IsEnabled = valid && _target.SelectedItem is DestinationChoice;
        _clear.IsEnabled = _pick is not null;
        foreach (var button in _moveButtons) button.IsEnabled = valid;
    }

    /// <summary>
    /// Raises MoveRequested for the pick. Moving within one check only goes ahead when a different
    /// guest is named: a line on Guest 2 dropped on its own card, or on its own Guest 2 header,
    /// does nothing, while Guest 3 goes ahead.
    /// </summary>
    private void Move(RestaurantSplitDestination destination, bool first)
    {
        if (!IsEnabled || _pick is null || _view is null || !ValidSelection()) return;
        var sameCheck = destination.NewTable is null &&
            ((_pick.Check is null && destination.Current) ||
             (_pick.Check is not null && _pick.Check == destination.Check));
        if (sameCheck)
        {
            var sourceGuest = _pick.Guest ??
                SourceSale()?.Lines.FirstOrDefault(x => x.LineId == _pick.LineId)?.RestaurantGuest;
            if (destination.Guest is null || destination.Guest == sourceGuest) return;
        }
        // A new-check destination stored in the target list may hold an old name or table, so it
        // is rebuilt from the current inputs when possible.
        if (destination.NewTable is not null) destination = NewDestination() ?? destination;
        MoveRequested?.Invoke(_pick, destination, _view.Sale.Header.SaleId, _view.Sale.Header.Revision, first);
    }

    /// <summary>
    /// A guest pick highlights every row of that guest, modifier rows included; a line pick
    /// highlights only the row with that line id.
    /// </summary>
    private void PaintSelection()
    {
        foreach (var row in _selectionRows)
        {
            var selected = _pick is not null && _pick.Check == row.Order &&
                (_pick.Guest is { } guest ? guest == row.Guest : _pick.LineId == row.Line);
            row.Border.Background = selected ? RestaurantPalette.Selection : RestaurantPalette.Panel;
            if (row.Border.Child is Panel panel)
            {
                foreach (var text in panel.Children.OfType<TextBlock>()) text.Foreground = RestaurantPalette.Ink;
            }
        }
    }

    /// <summary>
    /// The snapshot the pick comes from: a saved check's preview, or the current sale when no check
    /// is named.
    /// </summary>
    private SaleSnapshot? SourceSale() =>
        _pick?.Check is { } check ? _previews.GetValueOrDefault(check.Id) : _view?.Sale;

    /// <summary>
    /// A guest pick needs at least one live line on that guest, and a line pick needs a live
    /// top-level line with that id, so loading checks and lines that have vanished give no valid
    /// pick.
    /// </summary>
    private bool ValidSelection()
    {
        if (_pick is null) return false;
        var lines = SourceSale()?.Lines;
        if (lines is null) return false;
        if (_pick.Guest is { } guest)
            return lines.Any(x => x.Borrador == 0 && !x.ModifierRemovedByEdit && x.RestaurantGuest == guest);
        return lines.Any(x => x.Borrador == 0 && !x.ModifierRemovedByEdit &&
            x.ModifierParentId == Guid.Empty && x.LineId == _pick.LineId);
    }

    /// <summary>
    /// Keys not on the strip, for example checks hidden by the filter, are ignored; during a drag
    /// or when the pointer must stay put only the borders are repainted and the layout waits.
    /// </summary>
    private void SelectCard(Guid? key, bool preservePointer = false)
    {
        if (!IsEnabled || key is null || !_cardKeys.Values.Contains(key.Value)) return;
        _selectedCard = key;
        _revealCardPair = true;
        PaintCardBorders();
        if (preservePointer || _drag.IsDragging)
        {
            _cardLayoutPending = true;
            return;
        }
        ApplyCardLayout();
    }

    private void PaintCardBorders()
    {
        foreach (var (border, key) in _cardKeys)
        {
            var selected = key == _selectedCard;
            border.BorderBrush = selected ? Ui.Brush("#F59E0B") : RestaurantPalette.Edge;
            AutomationProperties.SetItemStatus(border, selected ? "Selected" : "");
        }
    }

    /// <summary>
    /// Settles the selected card, moves the new-check card to the index chosen for it and repaints
    /// borders and drop targets; during a drag the whole pass is deferred.
    /// </summary>
    private void ApplyCardLayout()
    {
        if (_drag.IsDragging)
        {
            _cardLayoutPending = true;
            return;
        }
        _cardLayoutPending = false;
        var version = ++_cardLayoutVersion;
        var keys = _cards.Children.OfType<Border>().Where(_cardKeys.ContainsKey)
            .Select(x => _cardKeys[x]).ToArray();
        // The selection is resolved against the keys now on the strip, with the current sale's key
        // passed as fallback.
        _selectedCard = RestaurantSplitCardLayout.Selected(keys, _selectedCard,
            _view?.Sale.Header.Order?.Id ?? _view?.Sale.Header.SaleId ?? Guid.Empty);
        if (_newCard is { } newCard)
        {
            _cards.Children.Remove(newCard);
            _cards.Children.Insert(RestaurantSplitCardLayout.NewCardIndex(keys, _selectedCard), newCard);
        }
        PaintCardBorders();
        RefreshDragTargets();
        if (!_revealCardPair) return;
        // The reveal runs after layout so card positions are measured. If the pair is wider than
        // the viewport or the selected card starts left of it, the selected card is aligned left;
        // otherwise the view scrolls just enough to show the new card's right edge. With left 600,
        // right 1500, offset 400 and width 1000, it scrolls to 500.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (version != _cardLayoutVersion || _drag.IsDragging || _newCard is null) return;
            _revealCardPair = false;
            var selected = _cardKeys.FirstOrDefault(x => x.Value == _selectedCard).Key;
            if (selected is null || _scroll.ViewportWidth <= 0) return;
            var left = selected.TranslatePoint(default, _cards).X;
            var right = _newCard.TranslatePoint(default, _cards).X + _newCard.ActualWidth;
            var offset = _scroll.HorizontalOffset;
            var width = _scroll.ViewportWidth;
            if (right - left > width || left < offset)
            {
                _scroll.ScrollToHorizontalOffset(Math.Max(0, left));
                return;
            }
            if (right > offset + width) _scroll.ScrollToHorizontalOffset(Math.Max(0, right - width));
        }));
    }

    /// <summary>
    /// Selects the card on a tap of its background. Mouse events that come from a stylus are
    /// ignored so a touch is handled only by the touch handlers, a press that starts on a control
    /// is not tracked, and a touch only counts when it lifts with the same device id it went down
    /// with.
    /// </summary>
    private void AttachCardSelection(Border border, Guid key)
    {
        Point? mouseStart = null;
        Point? touchStart = null;
        int? touchId = null;
        border.PreviewMouseLeftButtonDown += (_, e) =>
        {
            mouseStart = e.StylusDevice is not null || InteractiveCardChild(e.OriginalSource, border)
                ? null
                : e.GetPosition(border);
        };
        border.MouseLeftButtonUp += (_, e) =>
        {
            var start = mouseStart;
            mouseStart = null;
            if (e.StylusDevice is null && start is { } origin &&
                RestaurantSplitCardLayout.BackgroundTap(InteractiveCardChild(e.OriginalSource, border),
                    _drag.IsDragging, (e.GetPosition(border) - origin).Length))
            {
                SelectCard(key);
            }
        };
        border.PreviewTouchDown += (_, e) =>
        {
            touchStart = InteractiveCardChild(e.OriginalSource, border)
                ? null
                : e.GetTouchPoint(border).Position;
            touchId = e.TouchDevice.Id;
        };
        border.TouchUp += (_, e) =>
        {
            var start = touchStart;
            touchStart = null;
            if (touchId == e.TouchDevice.Id && start is { } origin &&
                RestaurantSplitCardLayout.BackgroundTap(InteractiveCardChild(e.OriginalSource, border),
                    _drag.IsDragging, (e.GetTouchPoint(border).Position - origin).Length))
            {
                SelectCard(key);
            }
            touchId = null;
        };
    }

    /// <summary>
    /// Walks up from the event source to the card, using the visual parent for visuals and the
    /// logical parent otherwise, such as for text runs, and reports whether any step is a button,
    /// text box, password box, selector, scroll bar or thumb.
    /// </summary>
    private static bool InteractiveCardChild(object source, DependencyObject border)
    {
        for (var node = source as DependencyObject; node is not null && node != border;
            node = node is Visual or Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
        {
            if (node is ButtonBase or TextBoxBase or PasswordBox or Selector or ScrollBar or Thumb) return true;
        }
        return false;
    }

    /// <summary>
    /// Fits one to four cards per viewport: with 1000 available, 1000/320 gives 3 cards, each (1000
    /// - 24)/3, about 325 wide; widths are held between 280 and 420, and heights come from the
    /// viewport height less the scroll bar.
    /// </summary>
    private void SizeCards()
    {
        var available = Math.Max(280, _scroll.ActualWidth);
        var count = Math.Clamp((int)(available / 320), 1, 4);
        var width = Math.Clamp((available - 12 * (count - 1)) / count, 280, 420);
        foreach (FrameworkElement card in _cards.Children)
        {
            card.Width = width;
            card.VerticalAlignment = VerticalAlignment.Top;
            card.Height = RestaurantSplitCardLayout.Height(_scroll.ActualHeight, SystemParameters.HorizontalScrollBarHeight);
        }
        RequestVisible();
    }

    /// <summary>
    /// Asks for reads of loading cards that overlap the viewport widened by 220 on each side; it
    /// may ask again on each scroll until SetPreview removes the card, and failed reads are
    /// skipped.
    /// </summary>
    private void RequestVisible()
    {
        if (!IsVisible || !IsEnabled || _drag.IsDragging) return;
        foreach (var (card, order) in _readCards.ToArray())
        {
            if (_failedReads.Contains(order)) continue;
            var position = card.TranslatePoint(default, _cards);
            if (position.X + card.ActualWidth >= _scroll.HorizontalOffset - 220 &&
                position.X <= _scroll.HorizontalOffset + _scroll.ViewportWidth + 220)
            {
                CheckItemsRequested?.Invoke(order);
            }
        }
    }

    private static string GuestLabel(int guest) => guest == 0 ? "Host" : "Guest " + guest;

    /// <summary>
    /// The destination is stored in the element's Tag, which RefreshDragTargets scans for; any
    /// previous Tag is replaced.
    /// </summary>
    private void AttachDrop(FrameworkElement target, RestaurantSplitDestination destination)
    {
        target.Tag = destination;
    }

    /// <summary>
    /// Drops from a drag started under another bind, sale or revision are ignored; a current one
    /// re-picks its selection and moves it as a drop.
    /// </summary>
    private void AcceptDrag(SelectionDrag drag, RestaurantSplitDestination destination)
    {
        if (!IsEnabled || _view is null || drag.Generation != _generation ||
            drag.Sale != _view.Sale.Header.SaleId || drag.Revision != _view.Sale.Header.Revision) return;
        Pick(drag.Selection, drag.Caption);
        Move(destination, false);
    }

    /// <summary>
    /// Checks that a drag still belongs to the bound view and that its source line or guest still
    /// exists; the drag coordinator also calls it while dragging.
    /// </summary>
    private bool ValidDrag(SelectionDrag drag)
    {
        if (!IsEnabled || _view is null || drag.Generation != _generation ||
            drag.Sale != _view.Sale.Header.SaleId || drag.Revision != _view.Sale.Header.Revision) return false;
        var sale = drag.Selection.Check is { } check ? _previews.GetValueOrDefault(check.Id) : _view.Sale;
        if (sale is null) return false;
        if (drag.Selection.Guest is { } guest)
            return sale.Lines.Any(x => x.Borrador == 0 && !x.ModifierRemovedByEdit && x.RestaurantGuest == guest);
        return sale.Lines.Any(x => x.Borrador == 0 && !x.ModifierRemovedByEdit &&
            x.ModifierParentId == Guid.Empty && x.LineId == drag.Selection.LineId);
    }

    /// <summary>
    /// Turns a grip or guest header into a drag handle; a started drag marks the press handled, and
    /// when no drag starts the press goes on to the button's click, which picks the item.
    /// </summary>
    private void AttachDrag(Button handle, RestaurantSplitSelection selection, string caption)
    {
        void StartDrag(Point point, TouchDevice? touch)
        {
            if (!IsEnabled || _view is null || _drag.IsDragging) return;
            var pending = new SelectionDrag(selection, _view.Sale.Header.SaleId, _view.Sale.Header.Revision,
                _generation, caption);
            if (!ValidDrag(pending)) return;
            _selectionDrag = pending;
            Pick(selection, caption, true);
            // The payload carries the guest being moved: the picked guest, or the guest of the
            // picked line, or Host when neither is known.
            var guest = selection.Guest ??
                SourceSale()?.Lines.FirstOrDefault(x => x.LineId == selection.LineId)?.RestaurantGuest ?? 0;
            var payload = new RestaurantDragPayload(pending.Sale, pending.Revision, selection.LineId, guest, pending);
            _drag.Begin(payload, caption, "", _scroll, point, touch, () => ValidDrag(pending), null, handle, null);
            // Pick deferred the card layout to keep the handle under the pointer; if the
            // coordinator did not start a drag, that layout is applied now.
            if (!_drag.IsDragging)
            {
                _selectionDrag = null;
                ApplyCardLayout();
            }
        }

        handle.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Mouse presses produced by a stylus are left to the touch handler, so one touch does
            // not start two drags.
            if (e.StylusDevice is not null) return;
            StartDrag(e.GetPosition(_scroll), null);
            if (_drag.IsDragging) e.Handled = true;
        };
        handle.PreviewTouchDown += (_, e) =>
        {
            StartDrag(e.GetTouchPoint(_scroll).Position, e.TouchDevice);
            if (_drag.IsDragging) e.Handled = true;
        };
    }

    /// <summary>
    /// Re-registers every inner item scroller as a drag viewport and every tagged element as a drop
    /// target, skipped during a drag so targets do not change under the pointer.
    /// </summary>
    private void RefreshDragTargets()
    {
        if (_drag.IsDragging) return;
        _drag.ClearTargets(this);
        foreach (var viewport in _dragViewports) _drag.RemoveOwner(viewport);
        _dragViewports.Clear();
        _dropTargets.Clear();
        foreach (var element in LogicalElements(_cards))
        {
            if (element is ScrollViewer viewport)
            {
                _drag.RegisterViewport(viewport, viewport, true);
                _dragViewports.Add(viewport);
            }
            var destination = element.Tag as RestaurantSplitDestination;
            var isNew = element.Tag as string == "new";
            if (destination is null && !isNew) continue;
            var id = _dropTargets.Count.ToString(CultureInfo.InvariantCulture);
            _dropTargets.Add(id, destination);
            var check = destination?.Check;
            // Labels use the check name from the view, with "Current check" or "Check" when no
            // name is found, followed by the guest when the target has one.
            var checkName = check is null
                ? _view?.Sale.Header.Restaurant?.CheckName ?? "Current check"
                : _view?.Checks.FirstOrDefault(x => x.Order == check)?.Restaurant.CheckName ?? "Check";
            var label = isNew
                ? "New check"
                : destination!.Guest is { } guest ? checkName + " · " + GuestLabel(guest) : checkName;
            _drag.RegisterTarget(this, element, new RestaurantDropTarget(null, null, id, new DropDestination(destination)), label);
        }
    }

    /// <summary>
    /// Yields the root and then every logical descendant that is a framework element, depth first
    /// with each parent before its children.
    /// </summary>
    private static IEnumerable<FrameworkElement> LogicalElements(DependencyObject root)
    {
        if (root is FrameworkElement element) yield return element;
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            foreach (var descendant in LogicalElements(child)) yield return descendant;
        }
    }

    /// <summary>
    /// Coalesces several end-of-drag signals into one dispatcher callback at background priority,
    /// which checks again that no new drag started before installing reads and any deferred layout.
    /// </summary>
    private void QueuePreviewFlush()
    {
        if (_flushQueued) return;
        _flushQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            _flushQueued = false;
            if (_drag.IsDragging) return;
            _selectionDrag = null;
            FlushPreviews();
            if (_cardLayoutPending) ApplyCardLayout();
        }));
    }

    /// <summary>
    /// Cancels the drag and forgets its selection, then by default installs held-back reads.
    /// </summary>
    private void ReleaseTouch(bool flush = true)
    {
        _drag.Cancel();
        _selectionDrag = null;
        if (flush) FlushPreviews();
    }

    /// <summary>
    /// Copies and clears the held-back reads before installing them, so each is installed once and
    /// the map is not changed while it is being enumerated.
    /// </summary>
    private void FlushPreviews()
    {
        if (_drag.IsDragging) return;
        var pending = _deferredPreviews.ToArray();
        _deferredPreviews.Clear();
        foreach (var item in pending) SetPreview(item.Key, item.Value.Sale, item.Value.Tracks);
    }

    /// <summary>
    /// The bound view; null until the first Bind, and most methods return early while it is null.
    /// </summary>
    private RestaurantWorkspaceView? _view;

    /// <summary>
    /// A Move target list entry; the override supplies the text the combo box shows.
    /// </summary>
    private sealed record DestinationChoice(string Label, RestaurantSplitDestination Destination)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Drop-target context; a null value stands for the new-check card, resolved when the drop
    /// happens.
    /// </summary>
    private sealed record DropDestination(RestaurantSplitDestination? Value);

    /// <summary>
    /// Captures the sale id, revision and generation at drag start so a drop after the view changed
    /// can be recognized and ignored.
    /// </summary>
    private sealed record SelectionDrag(RestaurantSplitSelection Selection, Guid Sale, long Revision,
        int Generation, string Caption);
}
