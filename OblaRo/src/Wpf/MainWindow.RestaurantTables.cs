/*
 * Restaurant mode of the main window, plus a paged register picker card. EnsureRestaurantScene
 * builds the restaurant scene once and wires its cart, floor, checks and catalog events to
 * handlers here. InitializeRestaurantAsync and RefreshRestaurantData read tables, checks and
 * layout into _restaurantView and _restaurantLayout, and BindRestaurantPanels pushes that state
 * into the panels. The string _restaurantMode picks the page to show. Async work stamps generation
 * counters and compares them, and _original, after each await, so late results from an earlier
 * session or read are dropped. ClearRestaurantSession bumps every counter and puts borrowed pages
 * back into _layers.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.DatabaseUpgrade;
using OblaRo.Sync;
using System.Media;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    private void OpenRegisterPicker(IReadOnlyList<CommercialRegister> registers)
    {
        // close starts as a no-op and is replaced at the end of the method by the closer that
        // ShowEmbeddedCard returns.
        var list = new RegisterList { owner = this, registers = registers, close = () => { } };
        // Reads list.close when invoked, not when created, so the Back button calls the final
        // closer rather than the placeholder.
        var close = new Action(() => list.close());
        var body = Ui.Grid("Auto,Auto,*,Auto", "*", 0, 8);
        body.Margin = new(16);
        // Card height follows the window but is clamped to 330–720. For example, ActualHeight 600
        // gives 555, and ActualHeight 300 gives 255, which is raised to 330.
        body.Height = Math.Max(330, Math.Min(720, ActualHeight - 45));
        var top = Ui.Grid("Auto", "*,100", 12, -1);
        var heading = new StackPanel();
        heading.Children.Add(Ui.Text("Station register", 26, true));
        heading.Children.Add(Ui.Text("Select a register to view its report", 14, false, "Accent"));
        Ui.Put(top, heading, 0, 0);
        var back = Ui.Button("Back", () => close(), "red", null, 17);
        back.Height = 48;
        Ui.Put(top, back, 0, 1);
        Ui.Put(body, top, 0, 0);

        // Six columns matching headerNames; the last, 18-wide column has an empty heading.
        var headings = Ui.Grid("32", "30,1.1*,1.15*,.8*,1*,18", 10, -1);
        string[] headerNames = ["#", "REGISTER", "OPENED ON", "TIME", "STATUS", ""];
        for (var i = 0; i < headerNames.Length; i++)
        {
            // Only the STATUS heading (index 4) is centred.
            var text = Ui.Text(headerNames[i], 12, true, "Accent"); if (i == 4) { text.TextAlignment = TextAlignment.Center; }
            Ui.Put(headings, text, 0, i);
        }
        Ui.Put(body, headings, 1, 0);

        var rows = new StackPanel();
        var scroll = new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, PanningMode = PanningMode.VerticalOnly };
        Ui.Put(body, scroll, 2);

        var footer = Ui.Grid("48", "132,*,132", 12, -1);
        Button? previous = null, next = null;

        var range = Ui.Text("", 16, true); var pageLabel = Ui.Text("", 13, false, "Accent");
        range.TextAlignment = pageLabel.TextAlignment = TextAlignment.Center;
        var center = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        center.Children.Add(range); center.Children.Add(pageLabel);
        previous = Ui.Button("← Previous", list.ShowPrevious, "slate", null, 16);
        next = Ui.Button("Next →", list.ShowNext, "blue", null, 16);
        Ui.Put(footer, previous, 0, 0); Ui.Put(footer, center, 0, 1); Ui.Put(footer, next, 0, 2); Ui.Put(body, footer, 3, 0);

        // The list object receives every control it pages through, so ShowPage, ShowPrevious and
        // ShowNext can refill rows and update the footer.
        list.rows = rows; list.scroll = scroll; list.body = body;
        list.range = range; list.pageLabel = pageLabel; list.previous = previous; list.next = next;
        // The handler is kept in list.resize so the same delegate instance is available later, for
        // example to detach it.
        list.resize = list.ResizeBody; SizeChanged += list.resize;
        list.close = ShowEmbeddedCard(body, 880, list.Detach, true);
        // Starts on the first page after all controls are assigned, since the list writes into
        // them.
        list.ShowPage(0);
        back.Focus();
    }

    void OpenRegisterPreview(CommercialRegister selected) => ShowRegisterReport(selected);

    bool RestaurantActive => _original?.Installation.Restaurant == true;
    /// <summary>
    /// Builds and wires the scene on the first call and returns the cached one afterwards.
    /// StartRestaurantKitchenProgress runs on every call, before the early return.
    /// </summary>
    RestaurantScene EnsureRestaurantScene()
    {
        StartRestaurantKitchenProgress();
        if (_restaurantScene is not null) return _restaurantScene;
        var scene = _restaurantScene = new RestaurantScene();
        // Configuration changes are marshalled through Dispatch. They always mark the central
        // layout as changed, so the next RefreshRestaurantData rereads it, but they re-evaluate
        // interaction only once restaurant mode is ready.
        _cart.RestaurantConfigurationChanged += () => Dispatch(() =>
        {
            _restaurantCentralChanged = true;
            if (RestaurantActive && _restaurantReady) SetRestaurantInteraction();
        });
        // Table names are resolved from the current view, so this yields null before any data has
        // been read or for an unknown id.
        scene.Cart.ResolveTableName = id => _restaurantView?.Tables.FirstOrDefault(x => x.Id == id)?.Name;
        scene.TablesRequested += () =>
        {
            if (_modal || _working || _restaurantLayoutEditing) return;
            ShowRestaurantTables();
        };
        scene.QuickSaleRequested += StartRestaurantQuickSale;
        scene.OptionsRequested += ShowOptions;
        scene.LogoutRequested += TryLogOff;
        scene.Cart.HoldRequested += HoldRestaurantCheck;
        scene.Cart.ReprintRequested += ShowRestaurantGuestReceipt;
        scene.Cart.SendRequested += SendRestaurantCheck;
        scene.Cart.SplitRequested += ShowRestaurantSplit;
        scene.Cart.TransferRequested += BeginRestaurantGuestTransfer;
        scene.Cart.GuestNameEditRequested += RenameRestaurantGuest;
        scene.Cart.GuestDragEnded += () =>
        {
            ClearRestaurantTransferGesture();
            // After a guest drag ends, the floor is reshown only if the Tables page is the current
            // mode.
            if (_restaurantMode == "tables") scene.Show(_restaurantFloor);
        };
        scene.Cart.ChecksRequested += () => ShowRestaurantChecks(_cart.Ready ? _cart.Current.Header.Restaurant?.TableId : null);
        scene.Cart.GuestSelected += guest => _ = RunSaleCommand(() => ChangeRestaurantGuest(guest));
        scene.Cart.AddGuestRequested += () =>
        {
            if (!_restaurantReady || _modal || _working || _restaurantLayoutEditing || !_cart.Ready) return;
            // Guest numbers in use are taken only from live lines: draft (Borrador ≠ 0) and
            // edit-removed modifier lines are ignored.
            var used = _cart.Current.Lines.Where(x => x.Borrador == 0 && !x.ModifierRemovedByEdit)
                .Select(x => x.RestaurantGuest).ToHashSet();
            // Picks the lowest free guest number in 1–99. For example, used {1,2,4} gives 3.
            // FirstOrDefault returns 0 when all 99 are taken, which the next line treats as full.
            var next = Enumerable.Range(1, 99).FirstOrDefault(x => !used.Contains(x));
            if (next == 0) { Notice("This check already has 99 guests."); return; }
            _ = RunSaleCommand(() => ChangeRestaurantGuest(next));
        };
        scene.Cart.LineSelected += id =>
        {
            if (_working || _modal) return;
            // Selecting a line cancels any pending guest transfer.
            _restaurantTransfer = null; scene.Cart.ActiveTransferGuest = null;
            // Lines are matched by id among live lines only, and selecting one also switches the
            // active guest to that line's guest.
            var line = _cart.Lines.FirstOrDefault(x => x.Calculated.LineId == id
                && x.Calculated.Borrador == 0 && !x.Calculated.ModifierRemovedByEdit);
            if (line == null) return;
            _restaurantGuest = line.Calculated.RestaurantGuest;
            _cartGrid.SelectedItem = line;
            RefreshRestaurantCart();
        };
        scene.Cart.LineActionRequested += (id, action) => _ = RunSaleCommand(() => ApplyRestaurantLineAction(id, action));
        scene.Cart.PayRequested += ShowRestaurantTenderChoices;
        _restaurantFloor.TableSelected += SelectRestaurantTable;
        _restaurantFloor.AreaSelected += area =>
        {
            // While busy or editing the layout, the area change is rejected and the panels are
            // rebound so the floor shows the previous area again.
            if (_modal || _working || _restaurantLayoutEditing) { BindRestaurantPanels(); return; }
            if (!_restaurantReady || area == _restaurantArea) return;
            _restaurantArea = area; _restaurantSelectedTable = null; BindRestaurantPanels();
        };
        _restaurantFloor.EditingChanged += editing =>
        {
            _restaurantLayoutEditing = editing;
            SetRestaurantInteraction();
        };
        _restaurantFloor.SaveLayoutRequested += SaveRestaurantLayout;
        _restaurantChecks.CheckSelected += OpenRestaurantCheck;
        _restaurantChecks.RenameRequested += RenameRestaurantCheck;
        _restaurantChecks.CurrentSelected += () => ShowRestaurantProducts();
        _restaurantChecks.CurrentRenameRequested += RenameCurrentRestaurantCheck;
        _restaurantChecks.AreaFilterChanged += area =>
        {
            // While busy, the checks panel is reset to the current area instead of accepting the
            // filter change.
            if (_modal || _working) { _restaurantChecks.SetArea(_restaurantArea); return; }
            _restaurantArea = area; _restaurantSelectedTable = null; if (_restaurantView is not null) _restaurantChecks.Bind(_restaurantView.Areas, _restaurantView.Tables, _restaurantView.Checks);
        };
        _restaurantChecks.TableFilterChanged += id =>
        {
            if (_modal || _working) { if (_restaurantView is not null) _restaurantChecks.Bind(_restaurantView.Areas, _restaurantView.Tables, _restaurantView.Checks, _restaurantSelectedTable); return; }
            // Choosing a table also moves the area to that table's area; an unknown id still sets
            // the table filter but leaves the area unchanged.
            if (_restaurantView?.Tables.FirstOrDefault(x => x.Id == id) is { } x) _restaurantArea = x.AreaId; _restaurantSelectedTable = id;
            if (_restaurantView is not null) _restaurantChecks.Bind(_restaurantView.Areas, _restaurantView.Tables, _restaurantView.Checks, id);
        };
        _restaurantChecks.StatusFilterChanged += status => ReadRestaurantHistory(false);
        _restaurantChecks.HistoryMoreRequested += () => ReadRestaurantHistory(true);
        _restaurantChecks.HistoryRetryRequested += () => ReadRestaurantHistory(false);
        _restaurantChecks.HistorySelected += OpenRestaurantReceipt;
        _restaurantCatalog.FilterRequested += (department, section, search) =>
        {
            if (_modal || _working) return;
            _restaurantDepartment = department; _restaurantSection = section; _restaurantQuery = search;
            // Each search takes a new generation, so page reads of an earlier search are set apart.
            _restaurantCatalogGeneration++;
            _ = ReadRestaurantCatalogPage(_restaurantCatalogGeneration, 0, true);
        };
        // Passes along the generation the catalog supplied, so pages requested for an earlier
        // search carry its older number.
        _restaurantCatalog.PageRequested += (generation, page, windowStart, windowEnd) => _ = ReadRestaurantCatalogPage(generation, page, false);
        _restaurantCatalog.ProductSelected += AddRestaurantProduct;
        _restaurantCatalog.ItemDetailRequested += ShowRestaurantProductDetail;
        _restaurantCatalog.PlacementRequested += action => _ = ShowRestaurantPlacementAsync(action, 0, 0, false);
        // When the sale header has a positive ValueFeeC, the first presentation's price is shown;
        // otherwise the installation's price level is used, defaulting to level 1.
        _restaurantCatalog.PriceText = product => Ui.Money(_cart.Ready && _cart.Current.Header.ValueFeeC > 0m
            ? product.Presentations[0].Price
            : product.Presentation(_original?.Installation.PriceLevel ?? 1).Price);
        MountRestaurantScene(scene);
        return scene;
    }
    /// <summary>
    /// Preview uses the installation price level (default 1). The photo path falls back to an empty
    /// string when no installation is loaded.
    /// </summary>
    PreviewProduct RestaurantProduct(PosProduct product) =>
        new(product.Id, product.Name, product.Presentation(_original?.Installation.PriceLevel ?? 1).Price, _original?.PhotoPath(product.Image) ?? "", product.Name) { Code = product.Barcode };
    async Task InitializeRestaurantAsync()
    {
        if (!RestaurantActive) return;
        var generation = ++_restaurantGeneration;
        var original = _original!;
        var scene = EnsureRestaurantScene();
        // Resets navigation, guest, filters and search, and bumps the catalog generation so
        // catalog pages still in flight from before are told apart.
        _restaurantReady = false; _restaurantMode = "tables"; _restaurantGuest = 0; _restaurantSelectedTable = null; _restaurantSection = _restaurantDepartment = 0; _restaurantQuery = ""; _restaurantCatalogGeneration++;
        scene.Visibility = Visibility.Visible;
        scene.SetIdentity(original.Cashier.Name);
        // The scene is marked busy until data arrives.
        scene.SetStatus("Reading tables and saved checks…"); scene.SetInteraction(true, false, false, false);
        var data = await _cart.ReadRestaurantAsync();
        var layout = await _cart.ReadRestaurantLayoutAsync();
        // Abandons the result if the window is closing, the installation changed, or a newer
        // initialization began during the two reads.
        if (_closing || _original != original || generation != _restaurantGeneration) return;
        _restaurantView = data; _restaurantLayout = layout;
        // Defaults to the first area, or an empty id when there are no areas.
        _restaurantArea = data.Areas.FirstOrDefault()?.Id ?? "";
        _restaurantReady = true;
        BindRestaurantPanels();
        scene.Show(_restaurantFloor); RefreshRestaurantCart(); SetRestaurantInteraction();
        scene.SetStatus("Tables");
    }
    /// <summary>
    /// Does nothing until data and layout are both loaded. An area id that no longer exists falls
    /// back to the first area, so a deleted area does not leave the floor blank.
    /// </summary>
    void BindRestaurantPanels()
    {
        if (!_restaurantReady || _restaurantView is not { } view || _restaurantLayout is null) return;
        if (!view.Areas.Any(x => x.Id == _restaurantArea)) _restaurantArea = view.Areas.FirstOrDefault()?.Id ?? "";
        _restaurantFloor.CurrentSale = _cart.Ready ? _cart.Current : null;
        _restaurantFloor.Bind(view.Areas, view.Tables, view.Checks, _restaurantLayout, _restaurantArea, _restaurantSelectedTable);
        _restaurantChecks.Bind(view.Areas, view.Tables, view.Checks, _restaurantSelectedTable);
        _restaurantChecks.SetArea(_restaurantArea);
        _restaurantChecks.BindCurrent(_cart.Ready ? _cart.Current : null);
    }
    /// <summary>
    /// Once the current sale is completed, the view's open checks are updated locally from the
    /// sale, without rereading from the store.
    /// </summary>
    void RetireCompletedRestaurantCheck()
    {
        if (!_restaurantReady || !_cart.Ready || _restaurantView is not { } view || !RestaurantOpenCheckState.IsCompleted(_cart.Current)) return;
        // Bumping the read counter makes any refresh already in flight drop its result, so stale
        // data cannot bring back the completed check.
        _restaurantReadGeneration++;
        _restaurantView = view with { Checks = RestaurantOpenCheckState.AfterCompletion(view.Checks, _cart.Current), Sale = _cart.Current };
        BindRestaurantPanels();
    }
    async Task RefreshRestaurantData(bool quiet = false)
    {
        // Each refresh takes a new request number; only the newest one in flight may apply its
        // data.
        var request = ++_restaurantReadGeneration;
        var generation = _restaurantGeneration;
        var original = _original;
        // The sale id is captured up front so a failure is recorded against the sale that was
        // current when the refresh began.
        var saleId = _cart.Ready ? _cart.Current.Header.SaleId : Guid.Empty;
        // Read the saved tables/checks without switching away from the visible Tables page.
        // The caller owns navigation; local cashier edits disable background replacement.
        try
        {
            var data = await _cart.ReadRestaurantAsync();
            // The layout is reread only after a central configuration change has been signalled;
            // otherwise the loaded layout is kept.
            var layout = _restaurantCentralChanged ? await _cart.ReadRestaurantLayoutAsync() : null;
            // Besides staleness checks, a quiet (background) refresh is skipped while a command or
            // modal is active so it does not replace state under the cashier.
            if (_closing || original != _original || generation != _restaurantGeneration || request != _restaurantReadGeneration || quiet && (_working || _modal)) return;
            // The changed flag is cleared only once a reread layout is actually applied, so a
            // discarded refresh leaves it set.
            if (layout is not null) { _restaurantLayout = layout; _restaurantCentralChanged = false; }
            _restaurantView = data;
            BindRestaurantPanels();
            RefreshRestaurantCart();
            SetRestaurantInteraction();
        }
        catch (Exception error) { if (original == _original && generation == _restaurantGeneration && request == _restaurantReadGeneration) { _cart.RecordSaleFailure("restaurant.open-check-refresh", error, "Open-check refresh pending; saved checks and cashier input preserved.", saleId); if (!quiet) Notice("The saved table list could not be refreshed. Your saved check was preserved."); } }
    }
    /// <summary>
    /// Pushes the current sale and its supporting data into the scene's cart and checks panel, then
    /// refreshes payment and interaction state.
    /// </summary>
    void RefreshRestaurantCart()
    {
        if (!RestaurantActive || !_restaurantReady || _restaurantScene is null || !_cart.Ready) return;
        // Re-derives the selected guest from the sale so it stays valid after lines change.
        _restaurantGuest = RestaurantGuestSelection.ForEntry(_cart.Current, _restaurantGuest);
        PrepareRestaurantTracks();
        _restaurantScene.Cart.ModifierCatalogs = _restaurantTracks;
        _restaurantScene.Cart.KitchenSentLineIds = _cart.RestaurantKitchenSentLineIds;
        _restaurantScene.Cart.KitchenVoidProtectionReady =
            _cart.RestaurantKitchenVoidProtectionReady;
        // Without a receipt format in the installation, a default format with zero values and
        // labels TAX 1 to TAX 5 is used.
        _restaurantScene.Cart.ReceiptFormat = _original!.Installation.ReceiptFormat ?? new(0, 0, 0, "TAX 1", "TAX 2", "TAX 3", "TAX 4", "TAX 5", 0, "");
        _restaurantScene.Cart.MotionEnabled = Ui.MotionEnabled;
        // Payment is offered when at least one of cash, credit or debit is not hidden.
        _restaurantScene.Cart.PaymentAvailable = new[] { TenderKind.Cash, TenderKind.Credit, TenderKind.Debit }.Any(kind => !_original.Installation.PaymentVisibility.Hidden(kind));
        _restaurantScene.Cart.Bind(_cart.Current, _restaurantGuest, _cart.Current.Header.Order is not null);
        _restaurantChecks.BindCurrent(_cart.Current);
        _restaurantScene.Cart.SelectedLine = (_cartGrid.SelectedItem as PreviewLine)?.Calculated.LineId;
        RefreshRestaurantPayment();
        SetRestaurantInteraction();
    }
    /// <summary>
    /// Recomputes which controls are enabled from the busy, modal, ready, layout-editing and mode
    /// state; handlers call it after any of these change.
    /// </summary>
    void SetRestaurantInteraction()
    {
        if (_restaurantScene is null || !RestaurantActive) return;
        var table = _cart.Ready ? _cart.Current.Header.Restaurant : null;
        // A sale counts as a quick sale when its table's name, trimmed and compared
        // case-insensitively, is "Quick Sale". The name comes from the current view, or from the
        // name stored on the sale when the table is not in the view.
        var quick = table is not null && (string.Equals((_restaurantView?.Tables.FirstOrDefault(x => x.Id == table.TableId)?.Name ?? table.TableName).Trim(), "Quick Sale", StringComparison.OrdinalIgnoreCase));
        // A blank cart is a quick sale or a sale with no table, no order and no lines.
        var blank = _cart.Ready && (quick || (_cart.Current.Header.Restaurant is null && _cart.Current.Header.Order is null && _cart.Current.Lines.Count == 0));
        // Flags passed: busy (working or not ready), modal (modal open or payment page shown),
        // blank while not editing the layout, and bound to a real table that is not the quick-sale
        // table.
        _restaurantScene.SetInteraction(_working || !_restaurantReady, _modal || _restaurantMode == "payment", blank && !_restaurantLayoutEditing, _cart.Ready && _cart.Current.Header.Restaurant is not null && !quick);
        _restaurantPayment.SetBusy(_working || _modal || !_restaurantReady || _restaurantPaymentReading);
        var split = _restaurantSplit; var setup = _restaurantSetup;
        // Panels are enabled only when ready and neither working nor showing a modal.
        setup.IsEnabled = split.IsEnabled = _restaurantChecks.IsEnabled = _restaurantFloor.IsEnabled = _restaurantCatalog.IsEnabled = !_working && !_modal && _restaurantReady;
        TryRefreshRestaurantPlacement();
    }
    /// <summary>
    /// Shows the page for the current _restaurantMode and returns false when restaurant mode is not
    /// active or not ready.
    /// </summary>
    bool ShowRestaurantMain()
    {
        if (!RestaurantActive || !_restaurantReady) return false;
        // An order page with no table, order or lines has nothing to show, so the mode falls back
        // to tables.
        if (_cart.Ready && _cart.Current.Header.Restaurant is null && _cart.Current.Header.Order is null && _cart.Current.Lines.Count == 0 && _restaurantMode == "order") _restaurantMode = "tables";
        _onProducts = false;
        // The split page is shown with ShowFull instead of Show and skips the catalog and payment
        // refreshes below.
        if (_restaurantMode == "split") { EnsureRestaurantScene().ShowFull(_restaurantSplit); SetRestaurantInteraction(); return true; }
        var scene = EnsureRestaurantScene();
        scene.Show(_restaurantMode == "payment" ? _restaurantPayment : _restaurantMode == "checks" ? _restaurantChecks : _restaurantMode == "setup" ? _restaurantSetup : _restaurantMode == "order" ? _restaurantCatalog : _restaurantFloor);
        SetRestaurantInteraction(); if (_restaurantMode == "order") EnsureRestaurantCatalog(); if (_restaurantMode == "payment") RefreshRestaurantPayment();
        return true;
    }
    bool ShowRestaurantProducts()
    {
        if (!RestaurantActive || !_restaurantReady) return false;
        ClearRestaurantTransferGesture();
        _restaurantMode = "order"; _onProducts = false;
        EnsureRestaurantScene().Show(_restaurantCatalog);
        EnsureRestaurantCatalog();
        return true;
    }
    /// <summary>
    /// The main and products pages map to restaurant equivalents; any other page is moved into the
    /// scene.
    /// </summary>
    bool PresentRestaurantPage(FrameworkElement page)
    {
        if (!RestaurantActive || !_restaurantReady || _restaurantScene is null) return false;
        if (ReferenceEquals(page, _main)) return ShowRestaurantMain();
        if (ReferenceEquals(page, _products)) return ShowRestaurantProducts();
        // Record a visible layer's original sibling slot so its former rendering order
        // can be restored when the restaurant session is cleared.
        if (_layers.Children.Contains(page)) { _restaurantBorrowed.TryAdd(page, _layers.Children.IndexOf(page)); _layers.Children.Remove(page); }
        _restaurantScene.Show(page); SetRestaurantInteraction();
        return true;
    }
    /// <summary>
    /// Ends the restaurant session. Raising every generation counter makes any in-flight
    /// initialization, refresh, history or catalog read discard its result when it returns.
    /// </summary>
    void ClearRestaurantSession()
    {
        _restaurantKitchenFailed = false;
        ReleaseRestaurantTracks();
        _restaurantGeneration++;
        _restaurantReadGeneration++;
        _restaurantHistoryGeneration++;
        _restaurantCatalogGeneration++;
        _restaurantReady = false;
        _restaurantCachedCatalog = null;
        _restaurantCachedCatalogGeneration = -1;
        _restaurantPageReads.Clear();
        _restaurantHistory.Clear();
        _restaurantTransfer = null;
        _restaurantDrag.Cancel();
        _restaurantFloor.ResetSession();
        _restaurantLayoutEditing = false;
        ClearRestaurantSplitSession();
        ClearRestaurantPaymentSession();
        if (_restaurantScene is not null) _restaurantScene.Cart.ActiveTransferGuest = null;
        _restaurantScene?.Clear();
        // Borrowed pages are reinserted in ascending original index, clamped to the current child
        // count, so earlier slots are filled first and the relative order is kept. Pages that
        // already have a parent are only hidden.
        foreach (var borrowed in _restaurantBorrowed.OrderBy(x => x.Value))
        {
            borrowed.Key.Visibility = Visibility.Hidden;
            if (borrowed.Key.Parent is null) _layers.Children.Insert(Math.Min(borrowed.Value, _layers.Children.Count), borrowed.Key);
        }
        _restaurantBorrowed.Clear(); if (_restaurantScene is not null) _restaurantScene.Visibility = Visibility.Hidden;
        _restaurantView = null; _restaurantLayout = null; _restaurantGuest = 0;
    }
    void ShowRestaurantTables()
    {
        if (!_restaurantReady || _modal || _working) return;
        _restaurantMode = "tables";
        BindRestaurantPanels();
        _restaurantScene!.Show(_restaurantFloor);
        SetRestaurantInteraction();
    }
    void ShowRestaurantChecks(string? table)
    {
        if (!_restaurantReady || _modal || _working || _restaurantLayoutEditing) return;
        ClearRestaurantTransferGesture();
        _restaurantSelectedTable = table;
        // Filtering by table also moves the area filter to that table's area.
        if (table is not null && _restaurantView?.Tables.FirstOrDefault(x => x.Id == table) is { } tableRow) _restaurantArea = tableRow.AreaId;
        _restaurantMode = "checks";
        BindRestaurantPanels();
        _restaurantScene!.Show(_restaurantChecks);
        ReadRestaurantHistory(false);
    }
    async void SelectRestaurantTable(RestaurantTable table)
    {
        if (_working || _modal || !_restaurantReady || _restaurantView is null) return;
        // A pending guest transfer or quick-sale move takes priority and consumes the tap.
        if (TryRestaurantTransferToTable(table) || TryRestaurantQuickSaleToTable(table)) return;
        var checks = _restaurantView.Checks.Where(x => x.Restaurant.TableId == table.Id).ToArray();
        _restaurantSelectedTable = table.Id;
        // The cart counts as a check on this table only when it is bound to the table and has an
        // order or at least one live line.
        var current = _cart.Current.Header.Restaurant?.TableId == table.Id &&
            (_cart.Current.Header.Order is not null || _cart.Current.Lines.Any(x => x.Borrador == 0 && !x.ModifierRemovedByEdit));
        // More than one check, counting the cart, opens the checks list. For example, one saved
        // check plus a non-empty cart on this table gives 2.
        if (checks.Length + (current ? 1 : 0) > 1) { ShowRestaurantChecks(table.Id); return; }
        // The cart is already on this table and is either the only check or the table has no saved
        // checks: continue ordering in it.
        if (_cart.Current.Header.Restaurant?.TableId == table.Id && (current || checks.Length == 0)) { ShowRestaurantProducts(); return; }
        // A single saved check and no live cart check on the table: recall that check.
        if (checks.Length == 1) { OpenRestaurantCheck(checks[0].Order); return; }
        var before = _cart.Current;
        var original = _original;
        await RunSaleCommand(async () =>
        {
            // No check exists, so a new one is bound, named from the local time (for example
            // "Check 143005"). The id and revision of the sale present before the command are
            // passed along.
            await _cart.BindRestaurantTableAfterHoldAsync(table, "Check " + DateTime.Now.ToString("HHmmss", System.Globalization.CultureInfo.InvariantCulture), before.Header.SaleId, before.Header.Revision);
            // Each await is followed by a check that the same installation is still loaded before
            // touching the UI.
            if (_original != original) return;
            await RefreshRestaurantData();
            if (_original == original) ShowRestaurantProducts();
        });
    }
    async void OpenRestaurantCheck(NamedOrderLink order)
    {
        if (_working || _modal || !_restaurantReady) return;
        var before = _cart.Current;
        var original = _original;
        await RunSaleCommand(async () =>
        {
            await _cart.RecallRestaurantCheckAsync(order, before.Header.SaleId, before.Header.Revision);
            if (_original != original) return;
            await RefreshRestaurantData();
            if (_original != original) return;
            // Returns to the products page if it was showing before; otherwise shows the page for
            // the current mode.
            if (_onProducts) ShowRestaurantProducts();
            else ShowRestaurantMain();
        });
    }
    async void RenameCurrentRestaurantCheck()
    {
        // Needs a ready cart bound to a table, and that table must exist in the current view.
        if (_working || _modal || !_restaurantReady || !_cart.Ready || _cart.Current.Header.Restaurant is not { } current) return;
        if (_restaurantView?.Tables.FirstOrDefault(x => x.Id == current.TableId) is not { } table) return;
        var before = _cart.Current;
        var original = _original;
        await RunSaleCommand(async () =>
        {
            var name = await ReadRestaurantCheckName(current.CheckName);
            // A null name means the prompt was cancelled; nothing is changed.
            if (name is null || _original != original) return;
            await _cart.BindRestaurantTableAsync(table, name, before.Header.SaleId, before.Header.Revision);
            await RefreshRestaurantData(false);
        });
    }
    async void StartRestaurantQuickSale()
    {
        if (_working || _modal || !_restaurantReady) return;
        var before = _cart.Current; var original = _original;
        await RunSaleCommand(async () =>
        {
            await _cart.StartRestaurantQuickSaleAsync(before.Header.SaleId, before.Header.Revision);
            if (_original != original) return;
            await RefreshRestaurantData();
            if (_original == original) ShowRestaurantProducts();
        });
    }
    async void HoldRestaurantCheck()
    {
        if (_working || _modal || !_restaurantReady) return;
        var before = _cart.Current; var original = _original;
        await RunSaleCommand(async () =>
        {
            await _cart.SaveRestaurantCheckAsync(before.Header.SaleId, before.Header.Revision);
            if (_original != original) return;
            // Guest selection is reset because the held check is no longer in the cart.
            _restaurantGuest = 0; await RefreshRestaurantData();
            if (_original != original) return;
            _restaurantMode = "tables"; _restaurantScene!.Show(_restaurantFloor);
            Notice("Check held · No kitchen order sent.");
        });
    }
    /// <summary>
    /// Cancels any drag and pending guest transfer, so the next floor tap is not taken as a
    /// transfer target.
    /// </summary>
    void ClearRestaurantTransferGesture()
    {
        _restaurantDrag.Cancel();
        _restaurantTransfer = null;
        if (_restaurantScene is not null)
            _restaurantScene.Cart.ActiveTransferGuest = null;
    }

    /// <summary>
    /// True only for a ready cart with no order and no lines that is bound to the table named
    /// "Quick Sale", matched as in SetRestaurantInteraction.
    /// </summary>
    bool EmptyRestaurantQuickSale()
    {
        if (!_cart.Ready || _cart.Current.Header.Order is not null || _cart.Current.Lines.Count != 0 || _cart.Current.Header.Restaurant is not { } table) return false;
        return string.Equals((_restaurantView?.Tables.FirstOrDefault(x => x.Id == table.TableId)?.Name ?? table.TableName).Trim(), "Quick Sale", StringComparison.OrdinalIgnoreCase);
    }
}
