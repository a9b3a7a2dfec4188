using Core = OblaRo.Core;
using OblaRo.App;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace OblaRo.Wpf;

sealed partial class MainWindow
{
    System.Windows.UIElement BuildCheckoutNotice()
    {
        var row = Ui.Grid("50", "*,225", 10);
        _checkoutMessage.VerticalAlignment = VerticalAlignment.Center;
        Ui.Put(row, _checkoutMessage, 0, 0, 1, 1);
        Ui.Put(row, _checkoutAction, 0, 1, 1, 1);
        _checkoutAction.Click += (_, _) => OpenCheckoutAction();
        _checkoutNotice.Child = row;
        _checkoutNotice.SetResourceReference(Border.BackgroundProperty, "Panel");
        _checkoutNotice.SetResourceReference(Border.BorderBrushProperty, "Edge");
        return _checkoutNotice;
    }
    /// <summary>
    /// A pending card cancellation takes priority over the payments summary. The notice is hidden
    /// when neither applies.
    /// </summary>
    void RefreshCheckoutNotice()
    {
        if (!_cart.Ready) { _checkoutNotice.Visibility = Visibility.Collapsed; return; }
        var snapshot = _cart.Current;
        var responseLost = Core.JalreraPaymentVoids.Pending(snapshot);
        if (responseLost is not null)
        {
            // An approved cancellation still needs its local update. Any other state keeps the
            // original payment.
            _checkoutMessage.Text = responseLost.State == Core.JalreraVoidState.Approved
                ? "Card cancellation approved · Finish its saved local update"
                : "Card cancellation unconfirmed · Keep the original payment until reviewed";
            SetCheckoutCaption("Review cancellation");
            _checkoutNotice.Visibility = Visibility.Visible;
            return;
        }
        // The summary shows only while tendering and once some amount has been received.
        if (snapshot.Header.Status == "Tendering" && snapshot.Header.Tenders is { Received: > 0 } ledger)
        {
            _checkoutMessage.Text = $"Entered ${Ui.Money(ledger.Received)} · Remaining ${Ui.Money(ledger.Remaining)}";
            SetCheckoutCaption("Payments");
            _checkoutNotice.Visibility = Visibility.Visible;
            return;
        }
        _checkoutNotice.Visibility = Visibility.Collapsed;
    }
    void SetCheckoutCaption(string value)
    {
        if (_checkoutAction.Content is StackPanel panel && panel.Children.OfType<TextBlock>().FirstOrDefault() is { } caption)
            caption.Text = value;
        AutomationProperties.SetName(_checkoutAction, value);
    }
    async void OpenCheckoutAction()
    {
        if (_modal || _working || !_cart.Ready) return;
        // A pending cancellation needs master authorization before it is resumed.
        if (Core.JalreraPaymentVoids.Pending(_cart.Current) is not null)
        {
            if (!await AuthorizePaymentCancellation()) return;
            await RunSaleCommand(async () => Notice(await _cart.ResumeJalreraVoidAsync(Notice, _lifetime.Token)));
            return;
        }
        ShowEnteredPayments();
    }
    void ShowEnteredPayments()
    {
        var captured = _cart.Current.Header.Tenders?.Active.ToArray() ?? [];
        // With no active tenders, nothing is shown.
        if (captured.Length == 0) return;
        var grid = Ui.Grid("Auto,*,52", "*", 0, 10);
        grid.Height = Math.Min(620, ActualHeight - 70);
        Ui.Put(grid, Ui.Text("Entered payments", 26, true, "Ink"), 0, 0, 1, 1);
        var rows = new StackPanel();
        Action close = () => { };
        foreach (var entry in captured)
        {
            var row = Ui.Button(entry.Description + "   $" + Ui.Money(entry.Amount), () =>
            {
                var edit = _cart.Current.Header.Tenders?.RemovalDecision(entry);
                // A removal the tender ledger blocks switches to refund-next mode and clears the
                // entry field instead of removing the tender.
                if (edit is not null)
                {
                    var changeOwing = PasswordLockoutGuard.IsPasswordSuppressed(edit);
                    Notice(UserFacingMessages.Tendering.RemovalBlocked(changeOwing));
                    _refundNext = true;
                    close();
                    _sku.Text = "";
                    QueueSaleFocus();
                    return;
                }
                _ = RunSaleCommand(() => _cart.RemoveTenderAsync(entry), true);
                close();
            }, "slate", size: 17);
            row.Height = 58; row.Margin = new Thickness(0, 0, 0, 6);
            rows.Children.Add(row);
        }
        Ui.Put(grid, new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 1, 0, 1, 1);
        var keep = Ui.Button("Keep payments", () => { close(); }, "red", size: 17);
        Ui.Put(grid, keep, 2, 0, 1, 1);
        close = ShowEmbeddedCard(grid, 620);
        keep.Focus();
    }
    System.Threading.Tasks.Task<bool> AuthorizePaymentCancellation()
    {
        // Without master access the cancellation is refused and the payment is kept.
        var master = _original?.Catalog as Core.IPosMasterAccess;
        if (master is null)
        {
            Notice("The Store Setup Master PIN could not be verified. The payment was kept.");
            return System.Threading.Tasks.Task.FromResult(false);
        }
        return RequestMasterAuthorization("Cancel payment", (code, token) => System.Threading.Tasks.Task.Run(() => master.AuthorizeMasterAsync(code, token), token));
    }
    private async void CheckPrice()
    {
        if (_modal || _working || !_cart.Ready) return;
        // Prices can be checked only on an open or held sale.
        if (_cart.Current.Header.Status is not ("Open" or "Held"))
        {
            Notice("Finish or void this transaction before checking prices.");
            return;
        }
        string code = _sku.Text.Trim();
        int quantity = 1;
        string weightText = "";
        if (code.Contains('*', StringComparison.Ordinal))
        {
            var parts = code.Split('*');
            // "q*w" needs a whole quantity from 1 to 999 before the star. For example, "3*5" gives
            // quantity 3 and code "*5".
            if (parts.Length != 2 || parts[0].Trim().Length == 0 || parts[1].Trim().Length == 0 || !decimal.TryParse(parts[0].Trim(), out decimal decimalQuantity) || decimalQuantity < 1 || decimal.Round(decimalQuantity) != decimalQuantity || decimalQuantity > 999)
            {
                Notice("Enter a whole quantity from 1 to 999 in front of *, or leave * with no number before it.");
                return;
            }
            quantity = decimal.ToInt32(decimalQuantity);
            weightText = parts[1].Trim();
            code = "*" + weightText;
        }
        if (code.Length == 0) return;
        await RunSaleCommand(async () =>
        {
            string detail;
            if (code.StartsWith('*'))
            {
                decimal pounds;
                try { pounds = Core.ScaleWeightCodes.PriceLookupPounds(weightText); }
                catch (ArgumentOutOfRangeException) { throw new InvalidOperationException("Enter a weighed-item code such as *5, *5.5, or *.5 pounds."); }
                // Weights above the terminal's set maximum are refused before any price lookup.
                if (pounds > _cart.Posting.Settings.MaximumScaleWeightPounds)
                    throw new InvalidOperationException("That weighed-item price is outside this terminal's setup limit.");
                var match = await _cart.CalculateByPriceCodeAsync(pounds, CancellationToken.None);
                var weighed = match as ByPriceMatch.WeightedItem ?? throw new InvalidOperationException("That price code is not set up for a single weighed item — check Layout Studio.");
                var option = await ChooseWeightedCodePriceOption(weighed, "Price *" + weightText);
                if (option == WeightedCodePriceOption.Cancel) return;
                match = option == WeightedCodePriceOption.EntireSale ? await _cart.CalculateEntireSaleWeightCodeAsync(pounds, CancellationToken.None) : ByPriceMatch.WeightedItem.LocalWeightCode(weighed.ProductCode, weighed.Description, pounds, weighed.Price);
                var title = match is ByPriceMatch.EntireSaleTotal ? "Calculated total" : match is ByPriceMatch.WeighedPackPluTotal wp ? wp.PluCode : match is ByPriceMatch.WeightedItem w ? w.ProductCode : "Item lookup";
                if (match is ByPriceMatch.EntireSaleTotal) { await ShowWeightCodePriceCheck(title, match.Description, match.Price); return; }
                await AddLookupToSale(match, "Price *" + weightText, quality: ScanQuality.Good);
                return;
            }
            var found = await _cart.FindAsync(code, quantity);
            switch (found)
            {
                case SaleFind.Single single:
                    // StoredSplit items are added to the sale. Every other pricing mode only shows
                    // the price.
                    if (single.Product.SalePricing.Mode == Core.ProductCatalog.ProductPricingMode.StoredSplit)
                        await AddLookupToSale(new ByPriceMatch.ExactCatalogItem(single.Product), "Price " + code, quantity, quality: ScanQuality.Good);
                    else
                        await ShowPriceCheck(single.Product.Sku, single.Product.Description, single.Product.Part, single.Product.StartsAt, single.Product.ExpiresAt, single.Product.Soh, single.Product.ItemCategoryRule, single.Product.ItemPromotion);
                    break;
                case SaleFind.PriceCheck priceCheck:
                    await ShowPriceCheck(priceCheck.Title, priceCheck.Description, priceCheck.Identifier, priceCheck.StartsAt, priceCheck.ExpiresAt, null);
                    break;
                case SaleFind.None:
                    await RunWithChargeAsSold(_sku.Text);
                    break;
            }
        }, true, false);
    }
    async void ToggleRefund()
    {
        if (_modal || _working || !_cart.Ready) return;
        await RunSaleCommand(async () =>
        {
            _cart.RequireEditable();
            // Refund next item is allowed only in an ordinary sale (type 1, not an eWIC sale).
            if (_cart.Current.Header.TransactionType != 1 || _cart.Current.Header.EwicSale != 0)
                throw new InvalidOperationException("Refund next item is available in an ordinary sale.");
            // Authorization is asked only when turning refund mode on. Turning it off needs none.
            if (!_refundNext) await _cart.RequireAuthorizationAsync(Core.PosOperation.Void);
            _refundNext = !_refundNext;
            Notice(_refundNext ? "Scan the item to refund · The next item only" : "Sale mode · Next item will be added normally");
            QueueSaleFocus();
        }, true, false);
    }
}
