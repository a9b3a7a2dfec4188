/*
 * Builds the main sale screen's keypad and tender buttons, switches which layer of the window is
 * shown, and runs payment entry from a tender tap up to the completed sale. A tender tap goes to
 * OpenPayment, OpenWicPayment or OpenAccountPayment. These check the sale's state and may first
 * run a checkout on the customer screen. PreparePayment then wires the panel to the cart, and Lock
 * with Present shows it. A finished payment ends in Complete, while a canceled one goes back
 * through ClosePayment and ReturnFromPayment. The _modal flag, set by Lock and cleared by Unlock,
 * keeps most entry points closed while a panel is open. UpdateCart refreshes the totals, the sale
 * mode, and tender visibility and layout after each cart change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Lays out the main page: a menu row, the checkout notice, and a lower area holding the keypad
    /// and three rows of tender buttons. Every tender button is registered in _tenderButtons, so
    /// ApplyTenderVisibility can later hide or recaption it and RefreshTenderLayout can rebalance
    /// the rows around it.
    /// </summary>
    void BuildMain()
    {
        Ui.Put(_main, BuildMenu(), 0, 0, 1, 1);
        Ui.Put(_main, BuildCheckoutNotice(), 1, 0, 1, 1);
        // The lower area reuses the existing _controls grid; the keypad and the tender block are
        // both placed into it further down.
        var lower = _controls;
        var right = Ui.Grid("65*,70*,70*,70*,85*", "*,*,*", 7, -1);
        Ui.Put(right, Ui.Button("Del", () => EnterKey("Backspace"), "red", null, 22), 0, 0);
        Ui.Put(right, BuildMainEntry(), 0, 1, 1, 2);
        // The twelve keys are placed at (index / 3 + 1, index % 3), below the Del/entry row, in
        // reading order of three per row. For example, "/" at index 9 lands at (4, 0) and "Enter"
        // at index 11 at (4, 2).
        var keys = new[] { "7","8","9","4","5","6","1","2","3","/","0","Enter" };
        for (var index = 0; index < keys.Length; index++)
        {
            // A fresh local per iteration, so each click lambda captures its own key. Capturing
            // the shared loop counter would make every key send the value left after the loop.
            var key = keys[index];
            var enter = key == "Enter";
            Ui.Put(right, Ui.Button(key, () => EnterKey(key), enter ? "blue" : "slate", null, enter ? 21 : 30), index / 3 + 1, index % 3);
        }
        Ui.Put(lower, right, 0, 0);
        var tenders = _tenders = Ui.Grid("130*,80*,80*", "*", 7, -1);
        var tenderPrimary = _tenderPrimary = Ui.Grid("*", "*,*,*", 7, -1);
        // The buttons are declared before they are built so each click lambda can pass its own
        // button as the payment origin. The lambda only runs after assignment, which is why the
        // null-forgiving operator holds.
        Button? cash = null, credit = null;
        cash = Ui.Button("Cash", () => OpenPayment(_cash, cash!), "green", "cash", 21);
        credit = Ui.Button("Credit & Debit", () => OpenPayment(_credit, credit!), "red", "card", 16);
        // _tenderButtons maps each button to its TenderKind; ApplyTenderVisibility and
        // RefreshTenderLayout walk this map.
        _tenderButtons[cash] = TenderKind.Cash;
        _tenderButtons[credit] = TenderKind.Credit;
        Ui.Put(tenderPrimary, cash, 0, 0);
        Ui.Put(tenderPrimary, credit, 0, 1);
        var tenderStack = _tenderStack = Ui.Grid("*,*", "*", 7, -1);
        var wic = Ui.Button("eWIC", OpenWicPayment, "yellow", "card", 12);
        Button? debit = null;
        debit = Ui.Button("Debit Swipe", () => OpenPayment(_debit, debit!), "red", "card", 12);
        _tenderButtons[wic] = TenderKind.Wic;
        _tenderButtons[debit] = TenderKind.Debit;
        // _horizontalTenders collects every tender button except Cash and Credit.
        _horizontalTenders.Add(wic);
        _horizontalTenders.Add(debit);
        Ui.Put(tenderStack, wic, 0, 0);
        Ui.Put(tenderStack, debit, 1, 0);
        Ui.Put(tenderPrimary, tenderStack, 0, 2);
        Ui.Put(tenders, tenderPrimary, 0, 0);
        var tenderSecond = _tenderSecond = Ui.Grid("*", "*,*,*", 7, -1);
        // The second row is matched by index: 0 is Check, 1 is EBT Food and 2 is EBT Cash. The
        // same mapping is used for the panel and for the TenderKind, so reordering this array
        // means changing both ternaries below.
        var second = (new[] { ("Check", "yellow", "check"), ("EBT Food", "blue", "card"), ("EBT Cash", "blue", "card") });
        for (var index = 0; index < second.Length; index++)
        {
            var (label, tone, icon) = second[index];
            // Per-iteration locals, so each lambda keeps its own button and panel.
            Button? button = null;
            var panel = index == 0 ? _check : index == 1 ? _ebtFood : _ebtCash;
            button = Ui.Button(label, () => OpenPayment(panel, button!), tone, icon, 14);
            _tenderButtons[button] = index == 0 ? TenderKind.Check : index == 1 ? TenderKind.EbtFood : TenderKind.EbtCash;
            _horizontalTenders.Add(button);
            Ui.Put(tenderSecond, button, 0, index);
        }
        Ui.Put(tenders, tenderSecond, 1, 0);
        var tenderThird = _tenderThird = Ui.Grid("*", "*,*,*", 7, -1);
        // Point Reward is built disabled at reduced opacity, with accessible help text. It is
        // still registered for visibility and layout like the other tenders.
        var reward = Ui.Button("Point Reward", ShowLoyaltyMember, "silver", "gift", 12);
        reward.IsEnabled = false;
        reward.Opacity = .45;
        AutomationProperties.SetHelpText(reward, "Point Reward is disabled");
        _tenderButtons[reward] = TenderKind.Reward;
        _horizontalTenders.Add(reward);
        Ui.Put(tenderThird, reward, 0, 0);
        Button? account = null;
        account = Ui.Button("On Account", () => OpenAccountPayment(account!), "purple", "account_payment", 12);
        _tenderButtons[account] = TenderKind.Account;
        _horizontalTenders.Add(account);
        Ui.Put(tenderThird, account, 0, 1);
        Button? custom = null;
        // The custom tender decides at click time from CustomTenderCaption. The default "ORDER"
        // opens the original order menu, and a caption of "WIC" in any letter case takes the WIC
        // route. Any other caption opens the custom payment panel.
        custom = Ui.Button("ORDER", () =>
        {
            if (CustomTenderCaption == "ORDER")
            {
                ShowOriginalOrderMenu();
                return;
            }
            if (string.Equals(CustomTenderCaption, "WIC", StringComparison.OrdinalIgnoreCase))
            {
                OpenWicPayment();
                return;
            }
            OpenPayment(_custom, custom!);
        },
                "slate", "receipt", 12);
        _tenderButtons[custom] = TenderKind.Custom;
        _horizontalTenders.Add(custom);
        Ui.Put(tenderThird, custom, 0, 2);
        Ui.Put(tenders, tenderThird, 2, 0);
        Ui.Put(lower, tenders, 0, 1);
        Ui.Put(_main, lower, 2, 0);
    }
    /// <summary>
    /// Before switching, support capture is blocked and cart interactions are reset. A restaurant
    /// page is handled by PresentRestaurantPage, and the product viewport is then hidden. Otherwise
    /// every child of _layers except the page is set to Hidden, and the product viewport is shown
    /// only for the product page.
    /// </summary>
    void Present(FrameworkElement page)
    {
        BlockSupportCapture();
        ResetCartInteractions();
        if (PresentRestaurantPage(page))
        {
            _productViewport.SetShown(false);
            return;
        }
        foreach (FrameworkElement child in _layers.Children)
            child.Visibility = child == page ? Visibility.Visible : Visibility.Hidden;
        _productViewport.SetShown(page == _products);
    }
    /// <summary>
    /// Does nothing while a modal panel is open, which is why ReturnFromPayment unlocks first.
    /// Clearing _onProducts makes later returns from payment come back here. The product prefetch
    /// and the pager gesture are stopped before the page switches.
    /// </summary>
    void ShowMain()
    {
        if (_modal) return;
        if (ShowRestaurantMain()) return;
        _onProducts = false;
        CancelProductPrefetch();
        _pager.CancelGesture();
        Present(_main);
        _normalHeader.Visibility = Visibility.Visible;
        _productHeader.Visibility = Visibility.Hidden;
        Notice("Ready");
        QueueSaleFocus();
    }
    /// <summary>
    /// Sets _onProducts so a closed payment returns to the product page. It cancels any category
    /// gesture and refreshes the sections before presenting, then selects products and runs the
    /// entrance.
    /// </summary>
    void ShowProducts()
    {
        if (_modal) return;
        if (ShowRestaurantProducts()) return;
        _onProducts = true;
        _categories.CancelGesture();
        RefreshProductSections();
        Present(_products);
        _normalHeader.Visibility = Visibility.Hidden;
        _productHeader.Visibility = Visibility.Visible;
        Notice("Produce List · Swipe photos · Hold 1.5 seconds and release for Item detail");
        EnsureSelectedProducts();
        CompleteProductEntrance();
        QueueSaleFocus();
    }
    /// <summary>
    /// Stores the customer-screen request and result, then captures the current sale snapshot. Both
    /// submit delegates carry that snapshot's SaleId and Revision, plus the same customer request
    /// and result. A payment submitted later therefore still refers to the sale as it stood when
    /// the panel opened.
    /// </summary>
    void PreparePayment(PaymentPanel panel, string initialDigits = "",
        CustomerScreenCheckoutRequest? customerRequest = null, CustomerScreenCheckoutResult? customerResult = null)
    {
        _paymentCustomerRequest = customerRequest;
        _paymentCustomerResult = customerResult;
        var sale = _cart.Current;
        if (panel.Kind == TenderKind.Wic)
        {
            // The suggested WIC amount is negated for transaction type 2, the return mode shown by
            // RefreshSaleMode, so the panel shows it as a refund.
            panel.Prepare(ExternalWicPayments.SuggestedAmount(sale) * (sale.Header.TransactionType == 2 ? -1 : 1),
                DualPricing.TotalForTender(sale, TenderKind.Wic), sale.Header.Tenders?.Active, initialDigits, "WIC");
            panel.SetBenefitSale(sale, true);
        }
        else panel.Prepare(sale, initialDigits, false, panel.Kind == TenderKind.Custom ? CustomTenderCaption : null);
        // When PayAsync returns null, the completed sale is read from the cart's current sale
        // instead.
        panel.SubmitPaymentAsync = async (operation, kind, amount, progress) =>
            await _cart.PayAsync(operation, kind, amount, _lifetime.Token, progress, sale.Header.SaleId, null,
                sale.Header.Revision, customerRequest, customerResult) ?? CompletedSale.Read(_cart.Current);
        // Only Credit, Debit, EBT Cash and EBT Food get a terminal submitter; every other kind
        // gets null.
        panel.SubmitTerminalPaymentAsync = panel.Kind is TenderKind.Credit or TenderKind.Debit
            or TenderKind.EbtCash or TenderKind.EbtFood
            ? (operation, kind, amount, progress, setCancel, cancellation) =>
                _cart.PayJalreraAsync(operation, kind, amount, sale.Header.SaleId, sale.Header.Revision,
                    progress, setCancel, cancellation, customerRequest, customerResult)
            : null;
        // A tip is applied only on the cash panel, and only when the customer accepted on the
        // customer screen with a tip above zero.
        if (panel.Kind == TenderKind.Cash && customerResult is { Accepted: true, Tip: > 0m })
            panel.ApplyCustomerTip(customerResult.Tip);
    }
    /// <summary>
    /// Restaurant split sales use the split's due amount, but only for Cash and Credit. Any other
    /// kind, or a sale without a split, uses DualPricing.Due. For example, paying a split sale by
    /// Check still takes DualPricing.Due.
    /// </summary>
    internal static decimal PaymentEntryDue(SaleSnapshot sale, TenderKind kind) =>
        sale.Header.RestaurantSplit is not null
        && (kind is TenderKind.Cash or TenderKind.Credit)
            ? RestaurantSplitPayments.Due(sale, kind)
            : DualPricing.Due(sale, kind);
    /// <summary>
    /// Runs the guards in a fixed order: busy or modal state, a settled sale, hidden tender,
    /// pending terminal result, sale status, department cash, and nothing due. Only then does it
    /// run the optional customer-screen checkout and open the panel.
    /// </summary>
    async void OpenPayment(PaymentPanel panel, Button origin)
    {
        if (_modal || _working || !_cart.Ready) return;
        ClearPaymentCustomerCheckout();
        // A settled sale finishes its saved payment instead of opening a new panel.
        if (_cart.Settled) { await FinishSavedPayment(); return; }
        if (_original.Installation.PaymentVisibility.Hidden(panel.Kind))
        { Notice("This payment method is hidden in Setup."); return; }
        // For terminal kinds, a pending terminal result is resolved before any new entry. If the
        // cart handled it, the sale completes or its message is shown, and no panel opens. A
        // failed command also stops here.
        if (panel.Kind is TenderKind.Credit or TenderKind.Debit or TenderKind.EbtCash or TenderKind.EbtFood)
        { var pending = null as PracticeSaleWorkspace.WpfPendingJalreraResult;
          if (!await RunSaleCommand(async () => pending = await _cart.ContinuePendingJalreraOnEntryAsync(_lifetime.Token)))
              return;
          if (pending is { Handled: true })
          { if (pending.Completion is not null) Complete(pending.Completion); else Notice(pending.Message); return;} }
        // Only sales in status Open or Tendering accept a new tender.
        if (_cart.Current.Header.Status is not ("Open" or "Tendering"))
        { Notice("Use Next sale to finish the saved receipt first."); return; }
        // Active department cash movements can only be settled by the Cash tender.
        if (DepartmentCash.HasActive(_cart.Current) && panel.Kind != TenderKind.Cash)
        { Notice("Use Cash to confirm department cash movements."); return; }
        // With nothing due, a Cash tap on a sale with department cash or coupons confirms them
        // through a zero cash tender. Any other tender just shows a notice.
        if (PaymentEntryDue(_cart.Current, panel.Kind) == 0)
        {
            if (panel.Kind == TenderKind.Cash && (DepartmentCash.HasActive(_cart.Current) || DepartmentCoupons.HasActive(_cart.Current)))
                await RunSaleCommand(ConfirmDepartmentBalance);
            else Notice("Add items with a balance before entering a payment.");
            return;
        }
        CustomerScreenCheckoutRequest? customerRequest = null;
        CustomerScreenCheckoutResult? customerResult = null;
        var paymentSale = _cart.Current;
        // The customer screen is used only for Cash, Credit or Debit, and only when the station
        // reports it available. The sale must also have transaction type 1, status Open and no
        // restaurant split, with nothing received yet on tenders or cash. A sale that already
        // holds a partial tender skips this step.
        if ((panel.Kind == TenderKind.Cash || panel.Kind is TenderKind.Credit or TenderKind.Debit) &&
            _stationDevices?.CustomerCheckoutAvailable == true && paymentSale.Header.TransactionType == 1 &&
            paymentSale.Header.Status == "Open" && paymentSale.Header.RestaurantSplit is null &&
            (paymentSale.Header.Tenders?.Received ?? 0m) == 0 && (paymentSale.Header.Cash?.Received ?? 0m) == 0)
        {
            // The request carries a new id, the sale's id and revision, the tender kind, the tip
            // base, and the absolute due. For example, a due of -12.50 is sent as 12.50. The
            // checkout panel is also given both the cash and the credit dues.
            var requested = customerRequest = new CustomerScreenCheckoutRequest(
                Guid.NewGuid(), paymentSale.Header.SaleId, paymentSale.Header.Revision, panel.Kind, SaleTips.Base(paymentSale),
                Math.Abs(PaymentEntryDue(paymentSale, panel.Kind)), false);
            // Linked to the window lifetime. Its Cancel is handed to the checkout panel, so the
            // panel can stop the pending request. The source is disposed when the method leaves.
            using var customerCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            var progress = new Progress<CustomerScreenCheckoutProgress>(_customerCheckout.Update);
            _customerCheckout.Begin(requested, Math.Abs(PaymentEntryDue(paymentSale, TenderKind.Cash)),
                Math.Abs(PaymentEntryDue(paymentSale, TenderKind.Credit)), customerCancellation.Cancel);
            Present(_customerCheckout);
            // If the command fails, or the customer cancels or nothing is returned, the main page
            // comes back and no payment is sent.
            if (!await RunSaleCommand(async () => customerResult = await _stationDevices!.RequestCustomerCheckoutAsync(requested, customerCancellation.Token, progress)))
            { ShowMain(); return; }
            if (customerResult is null || customerResult.Cancelled)
            { ShowMain(); Notice("Customer tip was aborted · No payment was sent."); return; }
            _customerCheckout.Completed(customerResult);
        }
        // Keeps the tapped button as the last tender.
        _lastTender = origin;
        // Digits typed before the tender tap become the panel's starting amount, and the scan
        // buffer is cleared so they are not used twice.
        var digits = PosCodeInput.PaymentDigits(_scanDigits);
        ClearScan();
        PreparePayment(panel, digits, customerRequest, customerResult);
        // Lock sets _modal before the panel is shown, so the main and product pages stay closed
        // while it is open.
        Lock();
        Present(panel);
        panel.Focus();
        Notice($"{panel.Kind} payment");
    }
    /// <summary>
    /// Gives the trimmed installation value, or "ORDER" when the value is blank or _original is
    /// null.
    /// </summary>
    string CustomTenderCaption
    {
        get
        {
            return string.IsNullOrWhiteSpace(_original?.Installation.CustomTender) ? "ORDER"
                : _original!.Installation.CustomTender.Trim();
        }
    }
    /// <summary>
    /// Collapses hidden tenders and recaptions Credit from the dual-pricing state, WIC from the
    /// eWIC setting, and the custom tender from its caption. It also updates the repeat button,
    /// then rebalances the rows for the current viewport factor.
    /// </summary>
    void ApplyTenderVisibility()
    {
        foreach (var entry in _tenderButtons)
        {
            var button = entry.Key; var kind = entry.Value;
            button.Visibility = _original?.Installation.PaymentVisibility.Hidden(kind) == true
                ? Visibility.Collapsed : Visibility.Visible;
            if (kind == TenderKind.Credit)
                ConfigureCaption(button, DualActive ? "Credit Card" : "Credit & Debit", "card", "red");
            else if (kind == TenderKind.Wic)
                ConfigureCaption(button, _original?.Installation.PaymentVisibility.EwicEnabled == true ? "eWIC" : "Wic",
                    "card", "yellow");
            else if (kind == TenderKind.Custom)
                ConfigureCaption(button, CustomTenderCaption, CustomTenderCaption == "ORDER" ? "receipt" : "card", "slate");
        }
        if (_repeatButton is not null)
        {
            var customer = _original?.Installation.CustomerButton == true;
            ConfigureCaption(_repeatButton, customer ? "Customer" : "Repeat Items", customer ? "receipt" : "refresh", "green");
        }
        RefreshTenderLayout(MainLayoutMetrics.ForViewport(ActualWidth, ActualHeight).Factor);
    }
    void ConfigureCaption(Button button, string caption, string icon, string tone)
    {
        // Each button's last caption and icon are cached in _configuredCaptions, so repeated
        // refreshes leave the content alone when nothing changed.
        var configuration = caption + "|" + icon;
        if (_configuredCaptions.GetValueOrDefault(button) == configuration) return;
        _configuredCaptions[button] = configuration;
        Ui.Button(caption, () => { }, tone, icon, button.FontSize);
        // Updates the text and images inside the button's content panel in place. The image
        // resource key joins the icon and tone, for example "ButtonIcon.card.red".
        if (button.Content is Panel content)
        {
            foreach (var label in content.Children.OfType<TextBlock>()) label.Text = caption;
            foreach (var picture in content.Children.OfType<Image>())
                picture.SetResourceReference(Image.SourceProperty, "ButtonIcon." + icon + "." + tone);
        }
        AutomationProperties.SetName(button, caption);
    }
    /// <summary>
    /// Returns until BuildMain has created every group. Groups with no visible button are
    /// collapsed. Spacing is set on every call because the gap follows the viewport factor: factor
    /// 0.5 gives max(5, 3.5) = 5, and factor 2 gives 14. Balance reruns only when the key of button
    /// visibilities plus the gap changes.
    /// </summary>
    void RefreshTenderLayout(double factor)
    {
        if (_tenders is null || _tenderPrimary is null || _tenderStack is null || _tenderSecond is null || _tenderThird is null) return;
        _tenderStack.Visibility = ThreeColumn(_tenderStack) ? Visibility.Visible : Visibility.Collapsed;
        _tenderSecond.Visibility = ThreeColumn(_tenderSecond) ? Visibility.Visible : Visibility.Collapsed;
        var gap = Math.Max(5, 7 * factor); const double lower = 5;
        var layout = string.Join(",", _tenderButtons.Keys.Select(button => button.Visibility)) + "|" + gap.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        _tenderStack.SetSpacing(0, lower); _tenderPrimary.SetSpacing(gap, 0);
        _tenderSecond.SetSpacing(gap, 0); _tenderThird.SetSpacing(gap, 0); _tenders.SetSpacing(0, gap);
        if (layout == _tenderLayoutKey) return; _tenderLayoutKey = layout;
        Balance(_tenderStack, true, lower); Balance(_tenderPrimary, false, gap);
        Balance(_tenderSecond, false, gap); Balance(_tenderThird, false, gap);
        Balance(_tenders, true, gap, TenderRowExtent);
    }
    /// <summary>A tender group stays in the layout while any of its buttons is shown.</summary>
    static bool ThreeColumn(Panel group) => group.Children.OfType<UIElement>().Any(child => child.Visibility == Visibility.Visible);
    /// <summary>Row weights of the three tender rows (130*, 80*, 80*).</summary>
    static double TenderRowExtent(int row) => row == 0 ? 130 : 80;
    /// <summary>
    /// Gives each shown track its star share (1, or the extent) and collapses hidden tracks with
    /// the gaps beside them, so the shown buttons fill the group.
    /// </summary>
    static void Balance(PosGrid grid, bool vertical, double gap, Func<int, double>? extent = null)
    {
        // Content tracks sit at even indices with gap tracks between them, so n content tracks
        // make 2n-1 tracks. (tracks + 1) / 2 gives n back; for example, 5 tracks give 3 groups.
        var tracks = vertical ? grid.RowDefinitions.Count : grid.ColumnDefinitions.Count;
        var shown = new bool[(tracks + 1) / 2];
        foreach (UIElement child in grid.Children)
        {
            // Halving the child's row or column index gives its content index.
            var index = (vertical ? Grid.GetRow(child) : Grid.GetColumn(child)) / 2;
            if (child.Visibility != Visibility.Collapsed && index < shown.Length) shown[index] = true;
        }
        // A gap gets its width only when some earlier track is shown and this one is shown too.
        // For example, shown [false, true, true] gives track 0 = 0, gap 1 = 0, track 2 = star, gap
        // 3 = gap, and track 4 = star. Hidden tracks and the gaps next to them get zero length.
        var earlier = false;
        for (var index = 0; index < shown.Length; index++)
        {
            if (index > 0) Set(index * 2 - 1, new GridLength(earlier && shown[index] ? gap : 0));
            Set(index * 2, shown[index] ? new GridLength(extent?.Invoke(index) ?? 1, GridUnitType.Star) : new GridLength(0));
            earlier |= shown[index];
        }
        void Set(int track, GridLength length)
        {
            if (vertical) grid.RowDefinitions[track].Height = length;
            else grid.ColumnDefinitions[track].Width = length;
        }
    }
    /// <summary>
    /// With nothing due, a zero cash tender confirms the pending department cash or coupon
    /// movements through the tender ledger and completes the sale.
    /// </summary>
    async Task ConfirmDepartmentBalance()
    {
        // Sends a zero cash tender against the current sale's id and revision. Only a non-null
        // completed sale locks the window and shows completion.
        var sale = _cart.Current;
        var completed = await _cart.PayAsync(Guid.NewGuid(), TenderKind.Cash, 0m, _lifetime.Token, null,
            sale.Header.SaleId, null, sale.Header.Revision);
        if (completed is not null) { Lock(); Complete(completed); }
    }
    void RefreshSaleMode()
    {
        // Return mode, meaning transaction type 2, outranks the refund-next-item flag. Both show
        // in red, and a draft sale shows in green.
        var returning = _cart.Ready && _cart.Current.Header.TransactionType == 2;
        _saleModeText.Text = returning ? "** RETURN **" : _refundNext ? "** REFUND NEXT ITEM **" : "** DRAFT SALE **";
        _saleModeText.Foreground = Ui.Brush(returning || _refundNext ? "#FF5C71" : "#00E770");
    }
    async void ClosePayment()
    {
        // A settled sale goes to its saved result instead of back to the sale.
        if (_cart.Settled) { await FinishSavedPayment(); return; }
        ClearPaymentCustomerCheckout();
        ReturnFromPayment("Payment canceled · Sale and product page retained");
    }
    async Task FinishSavedPayment()
    {
        var saleId = _cart.Current.Header.SaleId;
        CompletedSale? saved = null;
        // Completes only when the command succeeded and a saved sale came back.
        if (await RunSaleCommand(async () => saved = await _cart.FinishSavedPaymentAsync(saleId)) && saved is not null)
        { Lock(); Complete(saved); }
    }
    void ReturnFromPayment(string message)
    {
        ClearPaymentCustomerCheckout();
        // Unlock has to come first, because ShowMain and ShowProducts return early while _modal is
        // set. Which page comes back follows _onProducts.
        Unlock(); if (_onProducts) ShowProducts(); else ShowMain();
        QueueSaleFocus(); Notice(message);
    }
    void ShowDetail(PreviewProduct product)
    {
        // Opens only when the detail view is closed, and not over a modal unless that modal is the
        // modifier panel. _detailRetainedModal records whether a modal was already open, so
        // CloseDetail knows whether to unlock. The layers and the product viewport are disabled
        // while the detail view is shown.
        if (_detail.Visibility == Visibility.Visible || (_modal && _modifierPanel is null)) return;
        _detailRetainedModal = _modal;
        _detailProduct = product;
        _detailTitle.Text = product.Name;
        _detailImage.Source = null;
        AutomationProperties.SetName(_detailImage, product.Name);
        _modifierPanel?.SetDetailOpen(true);
        Lock();
        _layers.IsEnabled = false;
        _productViewport.IsEnabled = false;
        _detail.Visibility = Visibility.Visible;
        _detailViewport?.ScrollToTop();
        LoadDetailPhoto(product);
        _detailCloseButton?.Focus();
    }
    void CloseDetail()
    {
        // Bumps the detail generation and cancels any pending detail request before clearing the
        // view.
        _detailGeneration++; _detailRequest?.Cancel();
        _detailProduct = null; _detail.Visibility = Visibility.Hidden;
        _detailImage.Source = null; _layers.IsEnabled = true;
        _productViewport.IsEnabled = true;
        _modifierPanel?.SetDetailOpen(false);
        // If the detail view opened over the modifier panel, the window stays locked and focus
        // goes back to that panel.
        if (!_detailRetainedModal) { Unlock(); QueueSaleFocus(); }
        else _modifierPanel?.RestoreFocus();
        _detailRetainedModal = false;
    }
    void Complete(CompletedSale payment)
    {
        // The sale id is read before any step, so every error is recorded against the paid sale.
        var saleId = _cart.Current.Header.SaleId;
        void Report(Exception error) => _cart.RecordSaleFailure("paid-sale.completed-view", error,
            "Payment is confirmed locally; restoring the saved result and Next Sale independently.", saleId);
        // Each step runs in its own try block, so a failure in one still lets the others run and
        // is recorded as a sale failure.
        try { RetireCompletedRestaurantCheck(); } catch (Exception error) { Report(error); }
        try { ClearPaymentCustomerCheckout(); } catch (Exception error) { Report(error); }
        try { _complete.Bind(payment, "", false, saleId); } catch (Exception error) { Report(error); }
        // "Payment saved" is noted only when TechnicalAlerts has a notice to add.
        if (TechnicalAlerts.Notice.Length > 0) Notice("Payment saved");
        try { Present(_complete); }
        catch (Exception error)
        { Report(error);
          // If Present throws, the completion layer is shown directly and enabled so Next Sale can
          // still be reached.
          foreach (FrameworkElement child in _layers.Children) child.Visibility = child == _complete ? Visibility.Visible : Visibility.Hidden;
          _complete.IsEnabled = _complete.IsHitTestVisible = true; }
    }
    void ClearPaymentCustomerCheckout()
    { _paymentCustomerRequest = null; _paymentCustomerResult = null; }
    void Lock()
    {
        // Sets _modal, stops pager and category gestures, disables the left pane and hides the
        // header actions. Unlock reverses the flag, the pane and the header.
        BlockSupportCapture();
        ResetCartInteractions();
        _modal = true; _pager.CancelGesture(); _categories.CancelGesture();
        _left.IsEnabled = false; _headerActions.Visibility = Visibility.Hidden; SetCommandInteraction();
    }
    void Unlock()
    {
        _modal = false; _left.IsEnabled = true; _headerActions.Visibility = Visibility.Visible; SetCommandInteraction();
    }
    void UpdateCart()
    {
        if (_cart.Ready)
        {
            // When a different sale is shown, the per-sale state is reset: verified age, pending
            // quantity, the refund flag, menu notes and the scan buffer.
            if (_displayedSale != _cart.Current.Header.SaleId)
            {
                _displayedSale = _cart.Current.Header.SaleId;
                _verifiedAge = 0; _pendingQuantity = 0; _refundNext = false; _menuNotes.Clear(); ClearScan();
            }
        }
        RefreshSaleTotals(); RefreshCheckoutNotice();
        RefreshSaleMode(); ApplyTenderVisibility();
        // The empty placeholder is shown only when the cart has no lines.
        _empty.Visibility = _cart.Lines.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshRestaurantCart(); PublishOriginalDevices();
    }
    /// <summary>
    /// Plain WIC payments use an ordinary payment panel, while integrated eWIC uses its own panel.
    /// </summary>
    private readonly PaymentPanel _wic = new(TenderKind.Wic, "WIC");
    private readonly EwicPaymentPanel _ewic = new();
    /// <summary>
    /// WIC: a saved eWIC operation resumes first; otherwise the payment interface decides between
    /// an external WIC payment (no interface) and the integrated eWIC workflow (interface 3).
    /// </summary>
    async void OpenWicPayment()
    {
        // The invoking button is read before the awaited lookup below.
        var origin = Ui.InvokingButton;
        if (_modal || _working || !_cart.Ready) return;
        var sale = _cart.Current;
        // A saved eWIC operation resumes first. A saved terminal payment blocks WIC until it is
        // reviewed.
        if (EwicPayments.Pending(sale) is not null) { OpenEwicPayment(); return; }
        if (JalreraPayments.Pending(sale) is not null) { Notice("Review the saved PINPAD payment before entering WIC."); return; }
        if (_original.Installation.PaymentVisibility.Hidden(TenderKind.Wic)) { Notice("WIC is hidden in Setup."); return; }
        var typeServer = 0;
        if (!await RunSaleCommand(async () =>
        {
            // The interface lookup is linked to the window lifetime and cut off after 15 seconds.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            typeServer = await _cart.ReadWicPaymentInterfaceAsync(timeout.Token);
        })) return;
        // An interface reported as none opens the plain WIC panel, and interface 3 opens eWIC. Any
        // other value only shows a notice.
        if (ExternalCardPayments.NoInterface(typeServer)) OpenPayment(_wic, origin!);
        else if (typeServer == 3) OpenEwicPayment();
        else Notice("Select None to record an external WIC payment, or PINPAD Payment for integrated eWIC.");
    }
    void OpenEwicPayment()
    {
        if (_cart.Settled) return;
        // Wires the eWIC panel to the cart on each open.
        _ewic.PrepareAsync = _cart.PrepareEwicAsync;
        _ewic.SubmitAsync = (preparation, review, progress, setCancel, cancellation) =>
            _cart.PayEwicAsync(preparation, review, progress, setCancel, cancellation);
        // Each handler is removed before it is added, so repeated opens keep exactly one
        // subscription.
        _ewic.Completed -= EwicCompleted; _ewic.Completed += EwicCompleted;
        _ewic.PaymentRecorded -= EwicRecorded; _ewic.PaymentRecorded += EwicRecorded;
        _ewic.CancelRequested -= EwicCancelled; _ewic.CancelRequested += EwicCancelled;
        // Keeps the previous last tender when no button invoked this call.
        _lastTender = Ui.InvokingButton ?? _lastTender;
        Lock();
        Present(_ewic);
        _ewic.Begin(_cart.Current);
        _ewic.Focus();
        Notice("eWIC payment");
    }
    /// <summary>
    /// A finished eWIC sale locks and completes. A recorded partial payment returns to the sale for
    /// the rest of the balance, and a cancel returns without payment.
    /// </summary>
    void EwicCompleted(CompletedSale sale) { Lock(); Complete(sale); }
    void EwicRecorded() => ReturnFromPayment("eWIC payment saved · Choose a payment for the remaining balance.");
    void EwicCancelled() => ReturnFromPayment("eWIC canceled · Sale and product page retained");
    private readonly CustomerCheckoutPanel _customerCheckout = new();
    /// <summary>
    /// Key of the totals layout built last; null until the first refresh.
    /// </summary>
    string? _totalsShape;
    /// <summary>
    /// Rebuilds the totals panel when its shape (configured taxes, dual pricing, deposit row)
    /// changes, then writes the current sale's figures into it.
    /// </summary>
    void RefreshSaleTotals()
    {
        // taxes lists the indices among the five configured rates that are nonzero. The shape key
        // looks like "0,2|True|False", and the panel is rebuilt only when that key changes. This
        // also runs when the cart is not ready.
        var rates = ConfiguredRates();
        var taxes = Enumerable.Range(0, 5).Where(index => rates[index] != 0).ToArray();
        var shape = string.Join(",", taxes) + "|" + DualActive + "|" + HasSaleDeposit;
        if (shape != _totalsShape) { _totalsShape = shape; BuildTotalsShape(taxes); }
        if (!_cart.Ready) return;
        var sale = _cart.Current;
        void Set(string key, decimal value, decimal? reference = null)
        {
            // Keys without a cell are skipped. The second, reference cell is filled only when the
            // cell has one and a reference value is given.
            if (!_summaryValues.TryGetValue(key, out var cell)) return;
            cell.Value.Text = Ui.Money(value);
            if (cell.Reference is { } other && reference is { } second) other.Text = Ui.Money(second);
        }
        // Each rate's exact tax (with gratuity taxes) is truncated to cents, and the pennies lost
        // go to the shown rates with the largest truncation so the rows add up to the total tax.
        decimal[] DisplayTaxes(IReadOnlyList<DetailLine> rows, decimal total)
        {
            var exact = new[] { rows.Sum(x => x.Taxvalue1), rows.Sum(x => x.Taxvalue2), rows.Sum(x => x.Taxvalue3), rows.Sum(x => x.Taxvalue4), rows.Sum(x => x.Taxvalue5) };
            var gratuity = RestaurantGratuity.Quote(sale, Pos01Calculator.UnpaidTotals(rows));
            for (var index = 0; index < 5; index++) exact[index] += gratuity.Taxes[index];
            // Example: exact [1.237, 0.456] with total 1.70 truncate to [1.23, 0.45], which sum to
            // 1.68, a remainder of 2 cents. Index 0 lost 0.007 and index 1 lost 0.006, so each
            // gets a cent in that order, giving [1.24, 0.46]. A negative remainder flips the sort
            // and subtracts. Only shown rates receive cents, cycling when there are more cents
            // than rates.
            var shown = exact.Select(x => decimal.Truncate(x * 100) / 100).ToArray();
            var remainder = (int)((total - shown.Sum()) * 100);
            var order = taxes.OrderByDescending(index => Math.Sign(remainder) * (exact[index] - shown[index])).ToArray();
            for (var cent = 0; cent < Math.Abs(remainder) && order.Length != 0; cent++) shown[order[cent % order.Length]] += Math.Sign(remainder) / 100m;
            return shown;
        }
        Set("EBT", sale.Lines.Sum(x => x.Fsvalue));
        Set("WIC", sale.Lines.Sum(x => x.Wicvalue));
        // Received tenders take precedence over the cash amount received; cash figures count
        // only once the sale has left Open.
        var cash = sale.Header.Status == "Open" ? null : sale.Header.Cash;
        var tenders = sale.Header.Tenders is { Received: > 0 } received ? received : null;
        // Under dual pricing, every row has a cash and a credit figure. Paid comes from received
        // tenders, then cash received, then zero.
        if (DualActive)
        {
            var quote = DualPricing.Quote(sale, sale.Header.ValueFeeC);
            Set("Subtotal", quote.Cash.Subtotal, quote.Credit.Subtotal);
            Set("Discount", quote.Cash.Discount, quote.Credit.Discount);
            Set("Deposit", quote.Cash.Deposit, quote.Credit.Deposit);
            var cashTaxes = DisplayTaxes(quote.CashLines, quote.Cash.Tax);
            var creditTaxes = DisplayTaxes(quote.CreditLines, quote.Credit.Tax);
            foreach (var index in taxes) Set("Tax" + index, cashTaxes[index], creditTaxes[index]);
            var paid = sale.Header.Tenders?.Received ?? sale.Header.Cash?.Received ?? 0;
            Set("Balance", DualPricing.Remaining(quote, TenderKind.Cash, paid), DualPricing.Remaining(quote, TenderKind.Credit, paid));
            return;
        }
        var totals = SaleTips.Include(sale, Pos01Calculator.UnpaidTotals(sale.Lines));
        Set("Subtotal", totals.Subtotal);
        var shownTaxes = DisplayTaxes(sale.Lines, totals.Tax);
        foreach (var index in taxes) Set("Tax" + index, shownTaxes[index]);
        Set("Tax", totals.Tax);
        Set("Discount", totals.Discount);
        Set("Deposit", totals.Deposit);
        // With received tenders, a remaining amount shows the signed balance and none shows the
        // change. Without tenders, an Open sale shows its total, and otherwise the cash balance
        // shows when positive, else the change.
        Set("Balance", tenders is not null
            ? tenders.Remaining > 0 ? tenders.SignedBalance : tenders.Change
            : cash is null ? totals.Total : cash.Balance > 0 ? cash.Balance : cash.Change);
        // The caption reads "Refund complete" when tenders are settled on a negative sale total.
        // It reads "Change" when tenders are settled on a positive total, or when cash shows a
        // zero balance.
        if (_balanceCaption is not null)
            _balanceCaption.Text = tenders is not null && tenders.Remaining == 0
                ? tenders.SaleTotal < 0 ? "Refund complete" : "Change"
                : cash is null || cash.Balance != 0 ? "Balance" : "Change";
    }
    /// <summary>Sends the sale to the pole display and the customer screen.</summary>
    void PublishOriginalDevices()
    {
        if (_cart.Ready) _stationDevices?.Publish(_cart.Current, _cart.Totals);
    }
    void Notice(string message)
    {
        // Every message passes through TechnicalAlerts.Include and also goes to the restaurant
        // scene when one exists.
        message = TechnicalAlerts.Include(message);
        RefreshSaleMode(); _status.Text = message; _restaurantScene?.SetStatus(message);
    }
    async void OpenAccountPayment(Button origin)
    {
        if (_working || _modal || !_cart.Ready) return;
        // On Account needs transaction type 1 and at least one line whose Borrador is 0.
        if (_cart.Current.Header.TransactionType != 1 || !_cart.Current.Lines.Any(line => line.Borrador == 0))
        { Notice("On Account is available for a sale with items."); return; }
        if (_cart.Current.Header.Customer is null)
        {
            // The sale is captured before the customer picker awaits. If its id or revision
            // changed while the picker was open, the choice is dropped.
            var before = _cart.Current;
            var choice = await ChooseCustomer(); if (choice is null) return;
            if (before.Header.SaleId != _cart.Current.Header.SaleId ||
                before.Header.Revision != _cart.Current.Header.Revision)
            { Notice("The sale changed. Choose the customer again."); return; }
            // The customer is assigned with the selected cart line's id, which is null when no
            // line is selected, before the panel opens.
            if (!await RunSaleCommand(() => _cart.SelectCustomerAsync(choice.Search, choice.Customer,
                (_cartGrid.SelectedItem as PreviewLine)?.Calculated.LineId))) return;
        }
        OpenPayment(_account, origin);
    }
    /// <summary>
    /// Customer search card: a name search with an optional on-screen keyboard. Completes with the
    /// chosen customer and the search it came from, or null when the card closes.
    /// </summary>
    Task<CustomerChoice?> ChooseCustomer()
    {
        // With RunContinuationsAsynchronously, the caller's continuation does not run inside the
        // TrySetResult calls in Choose and Closed.
        var answer = new TaskCompletionSource<CustomerChoice?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancelled in Closed, so a search still running stops when the card closes.
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // The compact layout is used at 1100 wide or less, or 800 high or less, and shrinks fonts,
        // margins and heights.
        var compact = ActualWidth <= 1100 || ActualHeight <= 800;
        bool busy = false, closed = false;
        PracticeCustomerSearch? result = null;
        // A placeholder until ShowEmbeddedCard returns the real close action. The Cancel lambda
        // calls close through the closure, so it uses the later value.
        Action close = () => { };
        Button? search = null, toggle = null, choose = null;
        ListBox? list = null;
        TextBlock? message = null;
        PosGrid? keyboard = null;
        // The six row sizes match the rows 0 to 5 used below: title, search row, message, results
        // list, keyboard, and buttons.
        var body = Ui.Grid("Auto,54,Auto,*,Auto,54", "*", 0, compact ? 6 : 9);
        body.Margin = new Thickness(compact ? 10 : 16);
        body.Height = BodyHeight();
        Ui.Put(body, Ui.Text("Customer", compact ? 23 : 27, true, "Ink"), 0, 0);
        var searchRow = Ui.Grid("54", "*,130,130", 8);
        // MaxLength 64 matches the limit that Insert enforces for on-screen keys.
        var query = new TextBox { FontSize = compact ? 17 : 19, MaxLength = 64 };
        PaintEditor(query);
        Ui.SetCornerRadius(query, new CornerRadius(7));
        AutomationProperties.SetName(query, "Customer name");
        search = Ui.Button("Search", Search, "blue", "search", 16);
        toggle = Ui.Button("Keyboard", ToggleKeyboard, "slate", null, 15);
        Ui.Put(searchRow, query, 0, 0); Ui.Put(searchRow, search, 0, 1); Ui.Put(searchRow, toggle, 0, 2);
        Ui.Put(body, searchRow, 1, 0);
        message = Ui.Text("Enter a name and press Search.", 14, false, "Muted");
        Ui.Put(body, message, 2, 0);
        list = new ListBox { BorderThickness = new Thickness(0), Background = Ui.Brush("#00000000"), HorizontalContentAlignment = HorizontalAlignment.Stretch };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        Ui.Put(body, list, 3, 0);
        keyboard = Ui.Grid("*,*,*,*", "*", 4, 4);
        keyboard.Visibility = Visibility.Collapsed;
        foreach (var (keys, rowIndex) in new[] { ("1234567890", 0), ("QWERTYUIOP", 1), ("ASDFGHJKL'", 2) })
        {
            var row = Ui.Grid("*", string.Join(",", keys.Select(_ => "*")), 4);
            for (var index = 0; index < keys.Length; index++)
            {
                var key = keys[index].ToString();
                var button = Ui.Button(key, () => Insert(key), "slate", null, 16);
                // Key buttons are not focusable, so a tap leaves keyboard focus and the caret
                // selection in the query box.
                button.Focusable = false;
                Ui.Put(row, button, 0, index);
            }
            Ui.Put(keyboard, row, rowIndex, 0);
        }
        // The letters Z to M take columns 0 to 6, Space takes the double-width column 7, and
        // backspace takes column 8.
        var last = Ui.Grid("*", "*,*,*,*,*,*,*,2*,*", 4);
        var lastKeys = "ZXCVBNM";
        for (var index = 0; index < lastKeys.Length; index++)
        {
            var key = lastKeys[index].ToString();
            var button = Ui.Button(key, () => Insert(key), "slate", null, 16);
            button.Focusable = false;
            Ui.Put(last, button, 0, index);
        }
        foreach (var (caption, action, tone, column) in new (string, Action, string, int)[] {
            ("Space", InsertSpace, "slate", 7), ("⌫", Backspace, "purple", 8) })
        {
            var button = Ui.Button(caption, action, tone, null, 15);
            button.Focusable = false;
            Ui.Put(last, button, 0, column);
        }
        Ui.Put(keyboard, last, 3, 0);
        Ui.Put(body, keyboard, 4, 0);
        // Keyboard height is 30% of the body when compact, otherwise 35%, clamped to 145..180 or
        // 120..230. A 720 body gives 252, clamped to 230, and a compact 500 body gives 150.
        keyboard.Height = Math.Max(compact ? 145 : 120, Math.Min(compact ? 180 : 230, body.Height * (compact ? 0.3 : 0.35)));
        var buttons = Ui.Grid("54", "*,*,*", 8);
        choose = Ui.Button("Choose", Choose, "green", null, 18);
        Ui.Put(buttons, choose, 0, 0);
        Ui.Put(buttons, Ui.Button("Clear", ClearQuery, "slate", null, 18), 0, 1);
        Ui.Put(buttons, Ui.Button("Cancel", () => close(), "red", null, 18), 0, 2);
        Ui.Put(body, buttons, 5, 0);
        query.TextChanged += QueryChanged;
        query.KeyDown += QueryKeyDown;
        list.SelectionChanged += (_, _) => UpdateButtons();
        list.MouseDoubleClick += (_, _) => Choose();
        // Removed again in Closed.
        SizeChanged += Resize;
        close = ShowEmbeddedCard(body, compact ? 760 : 900, Closed);
        UpdateButtons();
        query.Focus();
        return answer.Task;

        // The body is the window height minus 120 when compact, otherwise minus 100, clamped to
        // 500..620 or 320..720. A non-compact 900 height gives 800, clamped to 720.
        double BodyHeight() =>
            Math.Max(compact ? 500 : 320, Math.Min(compact ? 620 : 720, ActualHeight - (compact ? 120 : 100)));

        void UpdateButtons()
        {
            bool enabled = !busy && !closed;
            toggle.IsEnabled = keyboard.IsEnabled = enabled;
            search.IsEnabled = enabled;
            query.IsEnabled = enabled;
            // Choose needs a finished search and a selected item tagged with a customer.
            choose.IsEnabled = !busy && !closed && result is not null && list.SelectedItem is ListBoxItem selected && selected.Tag is PosCustomer;
        }

        async Task SearchAsync()
        {
            if (busy || closed) return;
            string text = query.Text.Trim();
            // Old results are cleared before anything else, so an empty query leaves an empty
            // list.
            list.SelectedItem = null;
            list.Items.Clear();
            result = null;
            if (text.Length == 0)
            {
                message.Text = "Enter a name and press Search.";
                UpdateButtons();
                query.Focus();
                return;
            }
            // busy disables the controls while the search runs. After the await, a closed card
            // stops any further UI updates.
            busy = true;
            UpdateButtons();
            Ui.SetWorking(search, true);
            message.Text = "Searching…";
            try
            {
                PracticeCustomerSearch found = await _cart.FindCustomersAsync(text, lifetime.Token);
                if (closed) return;
                result = found;
                foreach (PosCustomer customer in found.Customers)
                {
                    StackPanel content = new StackPanel { Margin = new Thickness(compact ? 10 : 14) };
                    content.Children.Add(Ui.Text(customer.Name, compact ? 18 : 21, true, "Ink"));
                    TextBlock details = Ui.Text($"#{customer.Id}  ·  {customer.Address}  ·  Discount {customer.DiscountPercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}%", compact ? 13 : 16, false, "Muted");
                    details.Margin = new Thickness(0, compact ? 3 : 6, 0, 0);
                    content.Children.Add(details);
                    Border frame = new Border
                    {
                        Child = content,
                        Background = Ui.Brush("#102A3E"),
                        BorderBrush = Ui.Brush("#36546D"),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(9),
                        Margin = new Thickness(0, 0, 0, 6)
                    };
                    ListBoxItem item = new ListBoxItem { Tag = customer, Content = frame, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch };
                    item.Selected += (_, _) => frame.Background = Ui.Brush("#24587C");
                    item.Unselected += (_, _) => frame.Background = Ui.Brush("#102A3E");
                    list.Items.Add(item);
                }
                // The count message treats 80 or more matches as a separate case.
                message.Text = found.Customers.Count == 0 ? "No matches found." : found.Customers.Count >= 80 ? "80 or more matches · Refine the search if needed." : found.Customers.Count.ToString() + " match(es) · Select one to continue.";
                if (list.Items.Count > 0) list.ScrollIntoView(list.Items[0]);
            }
            catch (OperationCanceledException)
            {
                // Closing the card also cancels the search, so the message is written only while
                // the card is still open.
                if (!closed) message.Text = "The search timed out. Try again.";
            }
            catch (Exception error)
            {
                if (!closed) message.Text = OblaRo.App.UserFacingMessages.Text(error.Message);
            }
            finally
            {
                busy = false;
                Ui.SetWorking(search, false);
                if (!closed)
                {
                    UpdateButtons();
                    query.Focus();
                }
            }
        }

        void Search() => _ = SearchAsync();

        void Choose()
        {
            // TrySetResult succeeds only once, so the card closes on the first successful choice.
            if (!busy && result is not null && list.SelectedItem is ListBoxItem selected && selected.Tag is PosCustomer customer && answer.TrySetResult(new CustomerChoice(result, customer)))
                close();
        }

        void ToggleKeyboard()
        {
            keyboard.Visibility = keyboard.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            query.Focus();
        }

        void Insert(string value)
        {
            // Refuses input that would pass 64 characters after replacing the selection. For
            // example, 64 characters with 2 selected plus 1 key gives 63, which is allowed.
            if (busy || closed || query.Text.Length - query.SelectionLength + value.Length > 64) return;
            int start = query.SelectionStart;
            query.Text = query.Text.Remove(start, query.SelectionLength).Insert(start, value);
            query.Focus();
            query.Select(start + value.Length, 0);
        }

        void ClearQuery()
        {
            if (!busy) query.Clear();
        }

        void InsertSpace() => Insert(" ");

        void Backspace()
        {
            // A selection is deleted by inserting nothing. Otherwise the character before the
            // caret is selected and deleted, and at the start nothing happens.
            if (query.SelectionLength > 0)
            {
                Insert("");
                return;
            }
            if (query.SelectionStart > 0)
            {
                int start = query.SelectionStart;
                query.Select(start - 1, 1);
                Insert("");
            }
        }

        void QueryChanged(object sender, TextChangedEventArgs e)
        {
            if (closed) return;
            // Any edit drops the results, so Choose cannot pick from a list made for older text.
            list.SelectedItem = null;
            list.Items.Clear();
            result = null;
            UpdateButtons();
        }

        void QueryKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                e.Handled = true;
                // Enter runs a search, but held-key repeats are ignored.
                if (!e.IsRepeat) _ = SearchAsync();
            }
        }

        void Resize(object sender, SizeChangedEventArgs e)
        {
            body.Height = BodyHeight();
            keyboard.Height = Math.Max(compact ? 145 : 120, Math.Min(compact ? 180 : 230, body.Height * (compact ? 0.3 : 0.35)));
        }

        void Closed()
        {
            // Marks the card closed, cancels any search, unhooks Resize and gives back null. The
            // null has no effect when a customer was already chosen.
            closed = true;
            lifetime.Cancel();
            SizeChanged -= Resize;
            answer.TrySetResult(null);
        }
    }
    async void ShowCustomerSelection()
    {
        if (_working || _modal || !_cart.Ready) return;
        // The installation, the sale and the selected line are captured before the picker opens.
        // If any of them changed, or the window is closing, a SaleConflictException is thrown
        // instead of assigning the customer.
        var original = _original; var before = _cart.Current;
        var selectedLine = (_cartGrid.SelectedItem as PreviewLine)?.Calculated.LineId;
        await RunSaleCommand(async () =>
        {
            // RequireEditable runs before the picker opens.
            _cart.RequireEditable(); var chosen = await ChooseCustomer();
            if (chosen is null) return;
            if (original != _original || _closing || before.Header.SaleId != _cart.Current.Header.SaleId ||
                before.Header.Revision != _cart.Current.Header.Revision)
                throw new SaleConflictException("The sale changed. Choose the customer again.");
            await _cart.SelectCustomerAsync(chosen.Search, chosen.Customer, selectedLine);
            Notice("Customer · " + chosen.Customer.Name);
        });
    }
}
