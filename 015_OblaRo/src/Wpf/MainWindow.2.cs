using System;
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
    void BuildMain()
    {
        Ui.Put(_main, BuildMenu(), 0, 0, 1, 1);
        Ui.Put(_main, BuildCheckoutNotice(), 1, 0, 1, 1);
        var lower = _controls;
        var right = Ui.Grid("65*,70*,70*,70*,85*", "*,*,*", 7, -1);
        Ui.Put(right, Ui.Button("Del", () => EnterKey("Backspace"), "red", null, 22), 0, 0);
        Ui.Put(right, BuildMainEntry(), 0, 1, 1, 2);
        var keys = new[] { "7","8","9","4","5","6","1","2","3","/","0","Enter" };
        for (var index = 0; index < keys.Length; index++)
        {
            var key = keys[index];
            var enter = key == "Enter";
            // Keys fill three per row below the Del/entry row: index 10 ("0") gives row 10/3+1 = 4
            // and column 10%3 = 1. Enter gets a smaller font so its longer label fits a key.
            Ui.Put(right, Ui.Button(key, () => EnterKey(key), enter ? "blue" : "slate", null, enter ? 21 : 30), index / 3 + 1, index % 3);
        }
        Ui.Put(lower, right, 0, 0);
        var tenders = _tenders = Ui.Grid("130*,80*,80*", "*", 7, -1);
        var tenderPrimary = _tenderPrimary = Ui.Grid("*", "*,*,*", 7, -1);
        Button? cash = null, credit = null;
        // The lambda captures the local `cash`, which is assigned by the time any click can
        // happen, so the handler passes the button itself as the payment origin. The same pattern
        // is used for every tender button below.
        cash = Ui.Button("Cash", () => OpenPayment(_cash, cash!), "green", "cash", 21);
        credit = Ui.Button("Credit & Debit", () => OpenPayment(_credit, credit!), "red", "card", 16);
        // Each tender button is registered with its kind so ApplyTenderVisibility can hide or
        // recaption it from the installation settings.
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
        _horizontalTenders.Add(wic);
        _horizontalTenders.Add(debit);
        Ui.Put(tenderStack, wic, 0, 0);
        Ui.Put(tenderStack, debit, 1, 0);
        Ui.Put(tenderPrimary, tenderStack, 0, 2);
        Ui.Put(tenders, tenderPrimary, 0, 0);
        var tenderSecond = _tenderSecond = Ui.Grid("*", "*,*,*", 7, -1);
        var second = (new[] { ("Check", "yellow", "check"), ("EBT Food", "blue", "card"), ("EBT Cash", "blue", "card") });
        for (var index = 0; index < second.Length; index++)
        {
            var (label, tone, icon) = second[index];
            Button? button = null;
            var panel = index == 0 ? _check : index == 1 ? _ebtFood : _ebtCash;
            button = Ui.Button(label, () => OpenPayment(panel, button!), tone, icon, 14);
            _tenderButtons[button] = index == 0 ? TenderKind.Check : index == 1 ? TenderKind.EbtFood : TenderKind.EbtCash;
            _horizontalTenders.Add(button);
            Ui.Put(tenderSecond, button, 0, index);
        }
        Ui.Put(tenders, tenderSecond, 1, 0);
        var tenderThird = _tenderThird = Ui.Grid("*", "*,*,*", 7, -1);
        var reward = Ui.Button("Point Reward", ShowLoyaltyMember, "silver", "gift", 12);
        // The button is built disabled and dimmed, and the help text gives assistive tools the
        // reason it can't be pressed.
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
        custom = Ui.Button("ORDER", () =>
        {
            // "ORDER" is compared exactly, which matches the default caption. "WIC" ignores case.
            // Any other caption opens the custom payment panel.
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
    void ShowMain()
    {
        // While a modal is open, screen switches are ignored so the payment or detail overlay
        // stays in front.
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
    void PreparePayment(PaymentPanel panel, string initialDigits = "",
        CustomerScreenCheckoutRequest? customerRequest = null, CustomerScreenCheckoutResult? customerResult = null)
    {
        _paymentCustomerRequest = customerRequest;
        _paymentCustomerResult = customerResult;
        var sale = _cart.Current;
        if (panel.Kind == TenderKind.Wic)
        {
            // The suggested WIC amount is negated for transaction type 2, the return mode shown by
            // RefreshSaleMode, so refunds go out as negative amounts.
            panel.Prepare(ExternalWicPayments.SuggestedAmount(sale) * (sale.Header.TransactionType == 2 ? -1 : 1),
                DualPricing.TotalForTender(sale, TenderKind.Wic), sale.Header.Tenders?.Active, initialDigits, "WIC");
            panel.SetBenefitSale(sale, true);
        }
        else panel.Prepare(sale, initialDigits, false, panel.Kind == TenderKind.Custom ? CustomTenderCaption : null);
        // The submit delegates capture the sale id and revision from the moment of preparation. A
        // payment is therefore tied to the snapshot the panel shows, not to whatever the cart
        // holds when the payment is submitted.
        panel.SubmitPaymentAsync = (operation, kind, amount, progress) =>
            _cart.PayAsync(operation, kind, amount, sale.Header.SaleId, sale.Header.Revision, progress,
                customerRequest, customerResult);
        // Only card and EBT kinds get a terminal submit path. For every other kind the delegate is
        // null.
        panel.SubmitTerminalPaymentAsync = panel.Kind is TenderKind.Credit or TenderKind.Debit
            or TenderKind.EbtCash or TenderKind.EbtFood
            ? (operation, kind, amount, progress, setCancel, cancellation) =>
                _cart.PayJalreraAsync(operation, kind, amount, sale.Header.SaleId, sale.Header.Revision,
                    progress, setCancel, cancellation, customerRequest, customerResult)
            : null;
        // A tip is prefilled only for cash, and only when the customer accepted with a positive
        // tip. Card tips travel in customerResult through the submit delegates instead.
        if (panel.Kind == TenderKind.Cash && customerResult is { Accepted: true, Tip: > 0m })
            panel.ApplyCustomerTip(customerResult.Tip);
    }
    /// <summary>
    /// Restaurant split dues apply only to cash and generic card. Every other tender, and every
    /// sale without a split, uses the dual-pricing due.
    /// </summary>
    internal static decimal PaymentEntryDue(SaleSnapshot sale, TenderKind kind) =>
        sale.Header.RestaurantSplit is not null
        && (kind is TenderKind.Cash or TenderKind.Credit)
            ? RestaurantSplitPayments.Due(sale, kind)
            : DualPricing.Due(sale, kind);
    async void OpenPayment(PaymentPanel panel, Button origin)
    {
        if (_modal || _working || !_cart.Ready) return;
        ClearPaymentCustomerCheckout();
        if (_cart.Settled) { await FinishSavedPayment(); return; }
        if (_original.Installation.PaymentVisibility.Hidden(panel.Kind))
        { Notice("This payment method is hidden in Setup."); return; }
        // Before a card or EBT panel opens, any unfinished terminal result is resolved. If it was
        // handled, it is either completed or reported, and the panel is never shown.
        if (panel.Kind is TenderKind.Credit or TenderKind.Debit or TenderKind.EbtCash or TenderKind.EbtFood)
        { var pending = null as PracticeSaleWorkspace.WpfPendingJalreraResult;
          if (!await RunSaleCommand(async () => pending = await _cart.ContinuePendingJalreraOnEntryAsync(_lifetime.Token), forceRefresh:false))
              return;
          if (pending is { Handled: true })
          { if (pending.Completion is not null) Complete(pending.Completion); else Notice(pending.Message); return;} }
        if (_cart.Current.Header.Status is not ("Open" or "Tendering"))
        { Notice("Use Next sale to finish the saved receipt first."); return; }
        if (DepartmentCash.HasActive(_cart.Current) && panel.Kind != TenderKind.Cash)
        { Notice("Use Cash to confirm department cash movements."); return; }
        // With nothing due, Cash still confirms pending department cash or coupon movements. Every
        // other case is refused.
        if (PaymentEntryDue(_cart.Current, panel.Kind) == 0)
        {
            if (panel.Kind == TenderKind.Cash && (DepartmentCash.HasActive(_cart.Current) || DepartmentCoupons.HasActive(_cart.Current)))
                await RunSaleCommand(ConfirmDepartmentBalance, forceRefresh:false);
            else Notice("Add items with a balance before entering a payment.");
            return;
        }
        CustomerScreenCheckoutRequest? customerRequest = null;
        CustomerScreenCheckoutResult? customerResult = null;
        var paymentSale = _cart.Current;
        // The customer tip screen is offered only for a fresh sale: transaction type 1, status
        // Open, no restaurant split, and nothing yet received in tenders or cash.
        if ((panel.Kind == TenderKind.Cash || panel.Kind is TenderKind.Credit or TenderKind.Debit) &&
            CustomerCheckoutAvailable && paymentSale.Header.TransactionType == 1 &&
            paymentSale.Header.Status == "Open" && paymentSale.Header.RestaurantSplit is null &&
            (paymentSale.Header.Tenders?.Received ?? 0m) == 0 && (paymentSale.Header.Cash?.Received ?? 0m) == 0)
        {
            var requested = customerRequest = new CustomerScreenCheckoutRequest(
                Guid.NewGuid(), paymentSale.Header.SaleId, paymentSale.Header.Revision, panel.Kind, SaleTips.Base(paymentSale),
                Math.Abs(PaymentEntryDue(paymentSale, panel.Kind)), false);
            // The linked source is cancelled along with the window lifetime. Its Cancel is also
            // handed to the customer screen so the customer can abort.
            using var customerCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            var progress = new Progress<CustomerScreenCheckoutProgress>(_customerCheckout.Update);
            _customerCheckout.Begin(requested, Math.Abs(PaymentEntryDue(paymentSale, TenderKind.Cash)),
                Math.Abs(PaymentEntryDue(paymentSale, TenderKind.Credit)), customerCancellation.Cancel);
            Present(_customerCheckout);
            if (!await RunSaleCommand(async () => customerResult = await RequestCustomerCheckoutAsync(requested, customerCancellation.Token, progress), forceRefresh:false))
            { ShowMain(); return; }
            // A null or cancelled result means no payment was sent, so the flow returns to the
            // main screen without opening the panel.
            if (customerResult is null || customerResult.Cancelled)
            { ShowMain(); Notice("Customer tip was aborted · No payment was sent."); return; }
            _customerCheckout.Completed(customerResult);
        }
        _lastTender = origin;
        // Scanned digits are read before ClearScan erases them, then passed on as the panel's
        // initial entry.
        var digits = PosCodeInput.PaymentDigits(_scanDigits);
        ClearScan();
        PreparePayment(panel, digits, customerRequest, customerResult);
        // The window is locked before the panel is presented so the side panel and header actions
        // can't be used during payment.
        Lock();
        Present(panel);
        panel.Focus();
        Notice($"{panel.Kind} payment");
    }
    string CustomTenderCaption
    {
        get
        {
            // An empty or whitespace setting falls back to "ORDER". Any other value is trimmed
            // before use.
            return string.IsNullOrWhiteSpace(_original?.Installation.CustomTender) ? "ORDER"
                : _original!.Installation.CustomTender.Trim();
        }
    }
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
        var configuration = caption + "|" + icon;
        // The caption and icon are applied only when they change. The key is "caption|icon", for
        // example "eWIC|card".
        if (_configuredCaptions.GetValueOrDefault(button) == configuration) return;
        _configuredCaptions[button] = configuration;
        Ui.Button(caption, () => { }, tone, icon, button.FontSize);
        if (button.Content is Panel content)
        {
            foreach (var label in content.Children.OfType<TextBlock>()) label.Text = caption;
            foreach (var picture in content.Children.OfType<Image>())
                picture.SetResourceReference(Image.SourceProperty, "ButtonIcon." + icon + "." + tone);
        }
        AutomationProperties.SetName(button, caption);
    }
    void RefreshTenderLayout(double factor)
    {
        if (_tenders is null || _tenderPrimary is null || _tenderStack is null || _tenderSecond is null || _tenderThird is null) return;
        _tenderStack.Visibility = ThreeColumn(_tenderStack) ? Visibility.Visible : Visibility.Collapsed;
        _tenderSecond.Visibility = ThreeColumn(_tenderSecond) ? Visibility.Visible : Visibility.Collapsed;
        // The gap never drops below 5. For example, a factor of 0.5 gives max(5, 3.5) = 5.
        var gap = Math.Max(5, 7 * factor); const double lower = 5;
        // The layout key combines every tender button's visibility with the gap, written in
        // invariant round-trip form. For example, a factor of 1.2 gives a gap of 8.4.
        var layout = string.Join(",", _tenderButtons.Keys.Select(button => button.Visibility)) + "|" + gap.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        // Spacing is reapplied on every call, but rebalancing happens only when the key changes.
        _tenderStack.SetSpacing(0, lower); _tenderPrimary.SetSpacing(gap, 0);
        _tenderSecond.SetSpacing(gap, 0); _tenderThird.SetSpacing(gap, 0); _tenders.SetSpacing(0, gap);
        if (layout == _tenderLayoutKey) return; _tenderLayoutKey = layout;
        Balance(_tenderStack, true, lower); Balance(_tenderPrimary, false, gap);
        Balance(_tenderSecond, false, gap); Balance(_tenderThird, false, gap);
        Balance(_tenders, true, gap, TenderRowExtent);
    }
    void RefreshSaleMode()
    {
        var returning = _cart.Ready && _cart.Current.Header.TransactionType == 2;
        _saleModeText.Text = returning ? "** RETURN **" : _refundNext ? "** REFUND NEXT ITEM **" : "** DRAFT SALE **";
        _saleModeText.Foreground = Ui.Brush(returning || _refundNext ? "#FF5C71" : "#00E770");
    }
    async void ClosePayment()
    {
        // Once the payment is settled, closing finishes the saved sale instead of cancelling it.
        if (_cart.Settled) { await FinishSavedPayment(); return; }
        ClearPaymentCustomerCheckout();
        ReturnFromPayment("Payment canceled · Sale and product page retained");
    }
    async Task FinishSavedPayment()
    {
        var saleId = _cart.Current.Header.SaleId;
        CompletedSale? saved = null;
        if (await RunSaleCommand(async () => saved = await _cart.FinishSavedPaymentAsync(saleId)) && saved is not null)
        { Lock(); Complete(saved); }
    }
    void ReturnFromPayment(string message)
    {
        ClearPaymentCustomerCheckout();
        Unlock(); if (_onProducts) ShowProducts(); else ShowMain();
        QueueSaleFocus(); Notice(message);
    }
    void ShowDetail(PreviewProduct product)
    {
        // The detail overlay may open over a modal only when the modifier panel is showing. The
        // prior modal state is remembered so closing doesn't unlock it.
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
        // The generation is bumped and the pending request cancelled before the product is
        // cleared, so a photo load still running belongs to an outdated generation.
        _detailGeneration++; _detailRequest?.Cancel();
        _detailProduct = null; _detail.Visibility = Visibility.Hidden;
        _detailImage.Source = null; _layers.IsEnabled = true;
        _productViewport.IsEnabled = true;
        _modifierPanel?.SetDetailOpen(false);
        // If a modal was open before the detail, focus goes back to the modifier panel and the
        // window stays locked.
        if (!_detailRetainedModal) { Unlock(); QueueSaleFocus(); }
        else _modifierPanel?.RestoreFocus();
        _detailRetainedModal = false;
    }
    void Complete(CompletedSale payment)
    {
        var saleId = _cart.Current.Header.SaleId;
        // Each completion step runs in its own try block, so one failure is recorded without
        // stopping the completed view from appearing.
        void Report(Exception error) => _cart.RecordSaleFailure("paid-sale.completed-view", error,
            "Payment is confirmed locally; restoring the saved result and Next Sale independently.", saleId);
        try { RetireCompletedRestaurantCheck(); } catch (Exception error) { Report(error); }
        try { ClearPaymentCustomerCheckout(); } catch (Exception error) { Report(error); }
        try { _complete.Bind(payment, "", false, saleId); } catch (Exception error) { Report(error); }
        if (TechnicalAlerts.Notice.Length > 0) Notice("Payment saved");
        try { Present(_complete); }
        catch (Exception error)
        { Report(error);
          // If Present fails, the completed layer is shown by setting visibilities directly and
          // forcing it enabled and hit-testable.
          foreach (FrameworkElement child in _layers.Children) child.Visibility = child == _complete ? Visibility.Visible : Visibility.Hidden;
          _complete.IsEnabled = _complete.IsHitTestVisible = true; }
    }
    void ClearPaymentCustomerCheckout()
    { _paymentCustomerRequest = null; _paymentCustomerResult = null; }
    void Lock()
    {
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
            // Per-sale entry state is reset only when a different sale id appears, not on every
            // revision of the same sale.
            if (_displayedSale != _cart.Current.Header.SaleId)
            {
                _displayedSale = _cart.Current.Header.SaleId;
                _verifiedAge = 0; _pendingQuantity = 0; _refundNext = false; _menuNotes.Clear(); ClearScan();
            }
        }
        RefreshSaleTotals(); RefreshCheckoutNotice();
        RefreshSaleMode(); ApplyTenderVisibility();
        _empty.Visibility = _cart.Lines.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshRestaurantCart(); PublishOriginalDevices();
    }
    void Notice(string message)
    {
        message = TechnicalAlerts.Include(message);
        RefreshSaleMode(); _status.Text = message; _restaurantScene?.SetStatus(message);
    }
    async void OpenAccountPayment(Button origin)
    {
        if (_working || _modal || !_cart.Ready) return;
        if (_cart.Current.Header.TransactionType != 1 || !_cart.Current.Lines.Any(line => line.Borrador == 0))
        { Notice("On Account is available for a sale with items."); return; }
        if (_cart.Current.Header.Customer is null)
        {
            var before = _cart.Current;
            var choice = await ChooseCustomer(); if (choice is null) return;
            // The chooser awaits user input. If the sale id or revision moved meanwhile, the
            // choice is discarded instead of being applied to a different state.
            if (before.Header.SaleId != _cart.Current.Header.SaleId ||
                before.Header.Revision != _cart.Current.Header.Revision)
            { Notice("The sale changed. Choose the customer again."); return; }
            if (!await RunSaleCommand(() => _cart.SelectCustomerAsync(choice.Search, choice.Customer,
                (_cartGrid.SelectedItem as PreviewLine)?.Calculated.LineId), forceRefresh:false)) return;
        }
        OpenPayment(_account, origin);
    }
    async void ShowCustomerSelection()
    {
        if (_working || _modal || !_cart.Ready) return;
        var original = _original; var before = _cart.Current;
        // The selected line is read before any await, so the customer is applied to the line that
        // was selected when the command started.
        var selectedLine = (_cartGrid.SelectedItem as PreviewLine)?.Calculated.LineId;
        await RunSaleCommand(async () =>
        {
            _cart.RequireEditable(); var chosen = await ChooseCustomer();
            if (chosen is null) return;
            // A change of installation, a window closing, or a sale change during the chooser
            // raises a conflict, which RunSaleCommand receives instead of the customer being
            // selected.
            if (original != _original || _closing || before.Header.SaleId != _cart.Current.Header.SaleId ||
                before.Header.Revision != _cart.Current.Header.Revision)
                throw new SaleConflictException("The sale changed. Choose the customer again.");
            await _cart.SelectCustomerAsync(chosen.Search, chosen.Customer, selectedLine);
            Notice("Customer · " + chosen.Customer.Name);
        }, forceRefresh:false);
    }
}
