/*
 * Maintains the cashier's numeric entry buffer on the sale screen and builds the kiosk catalog.
 * Digits, a single slash separating quantity from a price in cents, Enter and Backspace all reach
 * the buffer through EnterKey, and PreviewKeyDown routes physical keys there. `_scanDigits` is the
 * real buffer; `_scan` only shows a formatted copy, and ClearScan resets both together. Pointer
 * and activation handlers track pressed mouse and touch state so QueueSaleFocus can return focus
 * to the scan or search box once input settles. Kiosk setup pages products per configured category
 * and wires shell events to cart calls that carry the current sale id and revision.
 */
using OblaRo.Core;
using OblaRo.Storage;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// `_focusQueued` collapses repeated requests into one pending dispatcher callback, and the
    /// callback clears it first so a later event can queue again. Focus is not moved in several
    /// cases: while a mouse button or touch is down, while a modal or work is in progress, while
    /// the cart is not ready, or while the window is inactive. This keeps a tap or drag on another
    /// control from being interrupted.
    /// </summary>
    private void QueueSaleFocus()
    {
        if (_focusQueued || _closing || RestaurantActive) return;
        _focusQueued = true;
        // If scheduling throws, the callback that would clear `_focusQueued` never runs, so the
        // outer catch resets it or no later focus request could be queued.
        try { Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            _focusQueued = false;
            try
            {
                if (_closing || RestaurantActive || !IsActive || !_root.IsVisible || _modal || _working || !_cart.Ready || _mouseDown || _pressedTouches.Count != 0 || Mouse.LeftButton == MouseButtonState.Pressed) return;
                // The products view takes focus in the search box; every other view takes it in
                // the scan box.
                var target = _onProducts ? _search : _scan;
                if (target.IsVisible && target.IsEnabled && !target.IsKeyboardFocusWithin) target.Focus();
            }
            catch (Exception ex) { _cart.RecordSaleFailure("scanner.focus", ex, "Focus recovery failed; input state remains available for another attempt."); }
        }); }
        catch (Exception ex) { _focusQueued = false; _cart.RecordSaleFailure("scanner.focus-schedule", ex, "Focus request retained no busy flag; cashier input remains available."); }
    }

    /// <summary>
    /// EnterKey rebuilds `_scan.Text` from `_scanDigits`, so clearing only one of them would bring
    /// old text back on the next key.
    /// </summary>
    private void ClearScan()
    {
        _scanDigits = "";
        _scan.Clear();
    }

    /// <summary>
    /// Parses a complete "Q/P" entry: Q is 1 to 99, there is exactly one slash, and P is 1 to 7
    /// digits read as cents. For example, "3/250" gives quantity 3 and price 2.50. A leading zero
    /// in the price is allowed only with exactly three digits other than "000", so "3/050" gives
    /// 0.50 while "3/05" is rejected.
    /// </summary>
    private static bool TryQuantityPrice(string value, out decimal quantity, out decimal price)
    {
        price = quantity = 0m;
        var slash = value.IndexOf('/');
        // A slash at index 1 or 2 limits the quantity to one or two characters, and the
        // LastIndexOf check rejects a second slash. A trailing slash means no price has been typed
        // yet and is left to TryQuantityPrefix.
        if (slash is < 1 or > 2 || slash != value.LastIndexOf('/') || slash == value.Length - 1) return false;
        var quantityText = value[..slash];
        var priceText = value[(slash + 1)..];
        if (!int.TryParse(quantityText, out var number) || number is < 1 or > 99) return false;
        if (priceText.Length is 0 or > 7 || !priceText.All(char.IsDigit) || (priceText[0] == '0' && (priceText.Length != 3 || priceText == "000"))) return false;
        quantity = number;
        if (quantity <= 0) return false;
        // "1999" becomes 19.99, and the 7-digit limit caps the price at 99999.99.
        price = decimal.Parse(priceText, CultureInfo.InvariantCulture) / 100m;
        return price > 0;
    }

    /// <summary>
    /// Accepts only "N/" with N from 1 to 99: "12/" gives 12, while "123/" fails the length check
    /// and "0/" fails the range check.
    /// </summary>
    private static bool TryQuantityPrefix(string value, out decimal quantity)
    {
        quantity = 0;
        if (value.Length is < 2 or > 3 || value[^1] != '/' || value.IndexOf('/') != value.Length - 1) return false;
        return int.TryParse(value[..^1], out var number) && number is >= 1 and <= 99 && (quantity = number) > 0;
    }

    /// <summary>
    /// Text up to and including the slash is shown as typed, and only the price digits go through
    /// PosCodeInput.Display. For example, "3/" shows "3/" and Display is never called on an empty
    /// string.
    /// </summary>
    private static string MainEntryDisplay(string value)
    {
        var slash = value.IndexOf('/');
        if (slash < 0) return PosCodeInput.Display(value);
        var price = value[(slash + 1)..];
        return value[..(slash + 1)] + (price.Length == 0 ? "" : PosCodeInput.Display(price));
    }

    /// <summary>
    /// The slash is appended only when the buffer is a whole number from 1 to 99 with no slash yet.
    /// An empty buffer fails the parse and shows the notice. EnterKey ignores the returned flag.
    /// </summary>
    private bool TryAppendQuantityPriceSeparator()
    {
        if (_scanDigits.Contains('/')) return false;
        if (!int.TryParse(_scanDigits, out var quantity) || quantity is < 1 or > 99)
        {
            Notice("Quantity before / must be from 1 to 99.");
            return false;
        }
        _scanDigits += "/";
        return true;
    }

    /// <summary>
    /// Precedence runs full "Q/P" first, then "Q/", then the plain buffer. Explicit is true only
    /// when the quantity came from the buffer rather than pendingQuantity. Plain digits take their
    /// price from PosCodeInput.RequestedPrice.
    /// </summary>
    private (decimal Quantity, decimal? Price, bool Explicit) ReadMainEntry(decimal pendingQuantity)
    {
        if (TryQuantityPrice(_scanDigits, out var quantity, out var price)) return (quantity, price, true);
        if (TryQuantityPrefix(_scanDigits, out quantity)) return (quantity, null, true);
        return (pendingQuantity, PosCodeInput.RequestedPrice(_scanDigits), false);
    }

    private void EnterKey(string key)
    {
        if (_modal || _working || !_cart.Ready) return;
        if (key == "Enter")
        {
            // A quantity/price entry cannot be submitted as a code, so Enter refuses it and keeps
            // the buffer for the cashier to choose an item.
            if (_scanDigits.Contains('/')) { Notice("Choose an item to apply quantity and price."); return; }
            var entered = _scanDigits;
            // The buffer is emptied before Add so nothing typed remains whatever Add does. An
            // empty buffer makes Enter a no-op.
            ClearScan();
            // The typed text serves as both name and code, with id 0 and zero price.
            if (entered.Length > 0) Add(new PreviewProduct(0, entered, 0m, "", "") { Code = entered }, null, false, true, false);
            return;
        }
        else if (key == "Backspace")
        {
            if (_scanDigits.Length > 0) _scanDigits = _scanDigits[..^1];
        }
        else if (key == "/")
        {
            TryAppendQuantityPriceSeparator();
        }
        else if (key.Length == 1 && char.IsDigit(key[0]))
        {
            // Without a slash, up to 17 code digits are kept. After a slash, up to 7 price digits
            // are kept, matching TryQuantityPrice, so an eighth digit after "2/1234567" is
            // dropped.
            var at = _scanDigits.IndexOf('/');
            if ((at < 0 && _scanDigits.Length < 17) ||
                (at >= 0 && _scanDigits.Length - at - 1 < 7))
                _scanDigits += key;
        }
        // The display is refreshed for every accepted key type, including Backspace and a rejected
        // slash.
        _scan.Text = MainEntryDisplay(_scanDigits);
        if (!RestaurantActive) _scan.Focus();
    }

    /// <summary>
    /// Handlers pass handledEventsToo = true so presses on controls that mark events handled still
    /// update `_pressedTouches` and `_mouseDown`. Mouse events promoted from a stylus are ignored
    /// because touches are tracked by device id instead.
    /// </summary>
    private void BindScanKeys()
    {
        AddHandler(PreviewTouchDownEvent, new EventHandler<TouchEventArgs>((_, e) => _pressedTouches.Add(e.TouchDevice.Id)), true);
        AddHandler(PreviewTouchUpEvent, new EventHandler<TouchEventArgs>((_, e) => { _pressedTouches.Remove(e.TouchDevice.Id); QueueSaleFocus(); }), true);
        // Losing capture drops a touch only when its device is no longer active, so a touch still
        // held down keeps blocking focus recovery.
        AddHandler(LostTouchCaptureEvent, new EventHandler<TouchEventArgs>((_, e) => { if (!e.TouchDevice.IsActive) _pressedTouches.Remove(e.TouchDevice.Id); QueueSaleFocus(); }), true);
        AddHandler(PreviewMouseDownEvent, new MouseButtonEventHandler((_, e) => { if (e.StylusDevice is null && e.ChangedButton == MouseButton.Left) _mouseDown = true; }), true);
        AddHandler(PreviewMouseUpEvent, new MouseButtonEventHandler((_, e) => { if (e.StylusDevice is null && e.ChangedButton == MouseButton.Left) { _mouseDown = false; QueueSaleFocus(); } }), true);
        Activated += (_, _) => QueueSaleFocus();
        // Release events may never reach an inactive window, so deactivation forgets all pressed
        // state and cancels gestures that would otherwise stay stuck.
        Deactivated += (_, _) => { _pressedTouches.Clear(); _mouseDown = false; _pager.CancelGesture(); _categories.CancelGesture(); _restaurantDrag.Cancel(); };
        PreviewKeyDown += (_, e) =>
        {
            // Shortcuts with Ctrl, Alt or Windows pass through untouched.
            if (e.Handled || !_root.IsVisible || _modal || _working || !_cart.Ready || (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0) return;
            if (RestaurantActive)
            {
                // In restaurant mode, keys are captured only while taking an order, with no text
                // box or combo focused and no drag in progress. Only digits and the slash key are
                // taken in every case; Back and Enter are taken only while the buffer has content.
                // Enter on an empty buffer therefore reaches other handlers.
                if (_restaurantMode != "order" || Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase or ComboBox || _restaurantDrag.IsDragging) return;
                var main = ((e.Key is >= Key.D0 and <= Key.D9 && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) || e.Key is >= Key.NumPad0 and <= Key.NumPad9);
                var quantityKey = e.Key == Key.Divide || (e.Key == Key.OemQuestion && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
                if (!main && !quantityKey && (e.Key is not (Key.Back or Key.Enter) || _scanDigits.Length == 0)) return;
            }
            // On the products view, the only key handled is Escape, which closes an open à la
            // carte panel.
            if (_onProducts)
            {
                if (e.Key == Key.Escape && _alaCarte.Open) { BackAlaCarte(); e.Handled = true; }
                return;
            }
            // The digit is the key's offset from D0, so D7 minus D0 gives "7". Shift is excluded
            // so shifted symbols are not read as digits.
            if (e.Key is >= Key.D0 and <= Key.D9 && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) EnterKey(((int)e.Key - (int)Key.D0).ToString());
            else if (e.Key is >= Key.NumPad0 and <= Key.NumPad9) EnterKey(((int)e.Key - (int)Key.NumPad0).ToString());
            else if (e.Key == Key.Divide || (e.Key == Key.OemQuestion && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))) EnterKey("/");
            else if (e.Key == Key.Enter) EnterKey("Enter");
            else if (e.Key == Key.Back) EnterKey("Backspace");
            else if (e.Key == Key.Up) MoveCartSelection(-1);
            else if (e.Key == Key.Down) MoveCartSelection(1);
            else if (e.Key != Key.Escape) return;
            // Escape is marked handled without action so it stops here. Other unhandled keys have
            // already returned above.
            e.Handled = true;
        };
    }

    /// <summary>
    /// An empty buffer opens the quantity editor instead. Otherwise the buffer becomes the quantity
    /// for the next item if it is 1 to 99, so "5" sets `_pendingQuantity` to 5. The buffer is
    /// cleared even when rejected, for example "3/".
    /// </summary>
    private void QuantityKey()
    {
        if (_modal || _working || !_cart.Ready) return;
        if (_scanDigits.Length == 0)
        {
            EditQuantity();
            return;
        }
        if (int.TryParse(_scanDigits, out var quantity) && quantity is > 0 and <= 99)
        {
            _pendingQuantity = quantity;
            Notice($"Next item quantity: {quantity}");
        }
        else Notice("Quantity must be from 1 to 99.");
        ClearScan();
        if (!RestaurantActive) _scan.Focus();
    }

    private void RepeatItem()
    {
        // Repeat needs a selected cart line and no modal or work in progress.
        if (_modal || _working || !_cart.Ready || _cartGrid.SelectedItem is not PreviewLine line) return;
        var source = line.Calculated;
        // Repeat is refused for several kinds of line: those with nonzero Borrador, Deal or Deli,
        // department cash movements, and department coupons. It is also refused whenever the
        // sale's EwicSale is nonzero.
        if (source.Borrador != 0 || source.Deal != 0 || source.Deli != 0 || DepartmentCash.IsMovement(source) || source.DepartmentCoupon || _cart.Current.Header.EwicSale != 0)
        {
            Notice("This line does not allow Repeat Items."); return;
        }
        // The product is added again with Menu set to null.
        Add(line.Product with { Menu = null }, null, false, true, true);
    }

    private void OpenItemSearch() => ShowItemSearch();

    private async void ShowItemSearch()
    {
        if (_modal || _working || _original is null || !_cart.Ready) return;
        // The session and sale id are captured so every check after an await can tell whether
        // either one changed.
        var original = _original; var sale = _cart.Current.Header.SaleId;
        // Waits for any sale command still running before opening the panel. The checks below
        // stop if the session or sale changed while awaiting.
        if (!await RunSaleCommand(() => Task.CompletedTask)) return;
        if (_modal || _closing || !ReferenceEquals(_original, original) || !_cart.Ready || _cart.Current.Header.SaleId != sale) return;
        // RunContinuationsAsynchronously keeps the code after `await answer.Task` from running
        // inside whichever handler calls TrySetResult.
        var answer = new TaskCompletionSource<PosProduct?>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var panel = new ItemSearchPanel((text, mode, page, token) => original.Catalog.SearchPageAsync(text, mode, page, null, token), original.Installation.PriceLevel, _lifetime.Token, PracticeDimDialogBackground);
        Action closeUtility = () => { };
        var closed = false;
        // The closed flag ensures closeUtility runs only once, whether close is triggered by the
        // panel or by the finally block.
        Action<PosProduct?> close = point =>
        {
            if (!closed) { closed = true; closeUtility(); answer.TrySetResult(point); }
        };
        panel.CloseRequested += close;
        try
        {
            // ShowUtility returns the action that removes the panel. Its dismissal callback
            // completes the answer with null, which means nothing is added.
            closeUtility = ShowUtility("", panel, () => answer.TrySetResult(null), 1050, mobile: false, keyboardOverlay: false);
            var product = await answer.Task;
            // A chosen product is added only if the window is not closing and the same session and
            // sale are still current and ready.
            if (product is not null && !_closing && ReferenceEquals(_original, original) && _cart.Ready && _cart.Current.Header.SaleId == sale)
                Add(new PreviewProduct(product.Id, product.Name, product.Presentation(original.Installation.PriceLevel).Price, original.PhotoPath(product.Image), product.Name) { Code = product.Barcode }, null, false, false, false);
        }
        finally { close(null); }
    }

    /// <summary>
    /// Each configured category is read and empty ones are skipped. Products are also indexed by id
    /// so one appearing in several categories is listed once, with the last read winning. If no
    /// category yields anything, a read with no section fills key 0. Key int.MinValue always holds
    /// the combined name-ordered "All items" list.
    /// </summary>
    private async Task InitializeKioskAsync(OriginalPosSession original, CancellationToken cancellation)
    {
        if (_kioskShell is null) throw new InvalidOperationException("The Kiosk presentation is unavailable.");
        AttachKioskEvents();
        _kioskProducts.Clear();
        _kioskSelectedMenu = null;
        _kioskShell.AskOrderName = original.Installation.KioskAskOrderName;
        var configured = ConfiguredKioskCategories(original);
        var visible = new List<KioskCategoryItem>();
        var all = new Dictionary<int, KioskProductItem>();
        foreach (var category in configured)
        {
            cancellation.ThrowIfCancellationRequested();
            var products = await ReadKioskCategoryAsync(original, category.Id, cancellation);
            if (products.Count == 0) continue;
            _kioskProducts[category.Id] = products;
            foreach (var product in products) all[product.Product.Id] = product;
            // Negative ids are negated menu ids from ConfiguredKioskCategories, so their photo
            // comes from that menu. Section categories get an empty photo.
            var photo = category.Id < 0
                ? original.Installation.Menu?.FirstOrDefault(x => x.Id == -category.Id)?.Image
                : "";
            visible.Add(new KioskCategoryItem(category.Id, category.Name, original.PhotoPath(photo ?? "")));
        }
        if (all.Count == 0)
        {
            var legacy = await ReadKioskCategoryAsync(original, null, cancellation);
            foreach (var product in legacy) all[product.Product.Id] = product;
            _kioskProducts[0] = legacy;
        }
        _kioskProducts[int.MinValue] = all.Values.OrderBy(x => x.Name).ToList();
        _kioskShell.LoadCategories(visible);
        _kioskShell.LoadProducts(_kioskProducts[int.MinValue], "All items");
        _kioskShell.LoadCatalog(visible, _kioskProducts);
        _kioskShell.BindSale(_cart.Current, _cart.Lines);
        RefreshKioskNetworkStatus();
    }

    /// <summary>
    /// A menu qualifies if it is not a lottery and either has a List or is a code-less parent of at
    /// least one coded menu. Ids are negated to keep them apart from section ids. If no menu
    /// qualifies, the installation sections are used instead.
    /// </summary>
    private static IReadOnlyList<PosSection> ConfiguredKioskCategories(OriginalPosSession original)
    {
        var menus = original.Installation.Menu ?? Array.Empty<PosMenu>();
        var configured = menus.Where(x => !x.Lottery && (x.List > 0 || (x.Code.Length == 0 && menus.Any(c => c.Parent == x.Id && c.Code.Length > 0)))).Select(x => new PosSection(-x.Id, x.Name)).ToArray();
        return configured.Length == 0 ? original.Installation.Sections ?? Array.Empty<PosSection>() : configured;
    }

    /// <summary>
    /// At most 100 pages are read. Rows rejected by KioskCatalogRules.Allowed are skipped, and
    /// duplicates by id keep the last row. When ValueFeeC is positive the first presentation's
    /// price is used; otherwise the price-level presentation's price is used.
    /// </summary>
    private async Task<List<KioskProductItem>> ReadKioskCategoryAsync(OriginalPosSession original, int? section, CancellationToken cancellation)
    {
        var result = new Dictionary<int, KioskProductItem>();
        for (var page = 0; page < 100; page++)
        {
            cancellation.ThrowIfCancellationRequested();
            var batch = await ReadKioskPageAsync(original, section, page, cancellation);
            foreach (var row in batch.Items)
            {
                var product = row.Product;
                if (!KioskCatalogRules.Allowed(product, original.Installation)) continue;
                var presentation = original.Installation.ValueFeeC > 0 ? product.Presentations[0] : product.Presentation(original.Installation.PriceLevel);
                result[product.Id] = new KioskProductItem { Product = product, Code = product.Barcode, Name = product.Name, Price = presentation.Price, Photo = original.PhotoPath(product.Image), CategoryId = section ?? 0 };
            }
            if (!batch.HasMore) break;
        }
        return result.Values.OrderBy(x => x.Name).ToList();
    }

    private static async Task<PosProductSearchPage> ReadKioskPageAsync(OriginalPosSession original, int? section, int page, CancellationToken cancellation)
    {
        // Only a negative section maps to a menu. Null, positive or unknown sections fall back to
        // an empty-text catalog search.
        var selected = section is < 0 ? original.Installation.Menu?.SingleOrDefault(x => x.Id == -section.Value) : null;
        if (selected is null) return await original.Catalog.SearchPageAsync("", PosProductSearchMode.Containing, page, section, cancellation);
        PosMenuPage selections;
        if (selected.List > 0 && original.Catalog is IPosMenuPageCatalog pages)
            selections = await pages.MenuPageAsync(selected.List, original.Installation.SectionTouch, page, cancellation);
        else
        {
            var all = selected.List > 0
                ? await original.Catalog.MenuItemsAsync(selected.List, original.Installation.SectionTouch, cancellation)
                : (original.Installation.Menu ?? Array.Empty<PosMenu>()).Where(x => x.Parent == selected.Id && x.Code.Length > 0 && !x.Lottery).ToArray();
            // Without a paging catalog, the full list is paged here in blocks of 12. Page 1 covers
            // items 12 to 23, and HasMore holds when there are more than 24.
            selections = new PosMenuPage(all.Skip(page * 12).Take(12).ToArray(), all.Count > (page + 1) * 12);
        }
        var products = new List<PosProductSearchRow>();
        foreach (var item in selections.Items)
        {
            // Codes that FindAsync cannot resolve are dropped, so a page can hold fewer than 12
            // products. A non-blank menu item image replaces the product image.
            var product = await original.Catalog.FindAsync(item.Code, original.Installation, cancellation);
            if (product is not null) products.Add(new PosProductSearchRow(product with { Image = string.IsNullOrWhiteSpace(item.Image) ? product.Image : item.Image }, ""));
        }
        return new PosProductSearchPage(products, selections.HasMore);
    }

    private void AttachKioskEvents()
    {
        // The flag keeps handlers from being attached twice when the kiosk is initialized again.
        if (_kioskEventsAttached || _kioskShell is null) return;
        _kioskEventsAttached = true;
        _kioskShell.CategoryRequested += async category =>
        {
            // Selecting a category reloads it from the catalog and replaces its cached list.
            var products = await ReadKioskCategoryAsync(_original!, category.Id, _lifetime.Token);
            _kioskProducts[category.Id] = products;
            _kioskShell.LoadProducts(products, category.Name);
        };
        _kioskShell.ProductRequested += AddKioskProductAsync;
        // The sale id and revision are read from `_cart.Current` at the moment each event fires.
        _kioskShell.QuantityRequested += (item, quantity) => { var s = _cart.Current; return _cart.ChangeKioskQuantityAsync(item.Source.Calculated.LineId, quantity, s.Header.SaleId, s.Header.Revision); };
        _kioskShell.RemoveRequested += item => { var s = _cart.Current; return _cart.RemoveKioskLineAsync(item.Source.Calculated.LineId, s.Header.SaleId, s.Header.Revision); };
        _kioskShell.ClearRequested += () => { var s = _cart.Current; return _cart.ClearKioskOrderAsync(s.Header.SaleId, s.Header.Revision); };
        _kioskShell.ServiceRequested += service => { var s = _cart.Current; return _cart.ChangeServiceAsync(service, s.Header.SaleId, s.Header.Revision); };
        _kioskShell.OrderNameRequested += _cart.SetKioskOrderNameAsync;
        _kioskShell.PaymentRequested += PayKioskAsync;
        // A new order is started only after the current sale is settled.
        _kioskShell.NewOrderRequested += async () => { if (_cart.Settled) await _cart.NextAsync(); };
        _kioskShell.StaffRequested += OpenKioskStaff;
        _kioskShell.LogoutRequested += ShowLogin;
        // The kiosk is hidden and the root content shown before the order menu opens over it.
        _kioskShell.SavedOrdersRequested += () => { HideKiosk(); _root.Visibility = Visibility.Visible; ShowOriginalOrderMenu(); };
        _kioskShell.RegisterReportRequested += () => { HideKiosk(); _root.Visibility = Visibility.Visible; ShowPracticeRegisterReport(); };
        _cart.Changed += UpdateKioskCart;
    }
}
