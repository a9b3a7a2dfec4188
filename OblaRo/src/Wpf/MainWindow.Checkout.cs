/*
 * Runs the checkout notice bar and a few sale-screen actions. RefreshCheckoutNotice picks what the
 * bar shows from the cart snapshot, and OpenCheckoutAction, wired to the bar's button, follows the
 * same order: a pending card cancellation first, then the entered payments. Entered payments can
 * be removed one at a time, while resuming a cancellation first needs master authorization.
 * CheckPrice and ToggleRefund share the same modal, working and ready guards.
 */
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
    /// <summary>
    /// Each call adds another Click handler to the shared action button, so a second call would
    /// open the action twice per click.
    /// </summary>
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
    void RefreshCheckoutNotice()
    {
        // The bar stays hidden until the cart is ready.
        if (!_cart.Ready) { _checkoutNotice.Visibility = Visibility.Collapsed; return; }
        var snapshot = _cart.Current;
        // A pending card cancellation takes priority over the tender totals, so an unresolved void
        // is never hidden behind them.
        var responseLost = Core.JalreraPaymentVoids.Pending(snapshot);
        if (responseLost is not null)
        {
            _checkoutMessage.Text = responseLost.State == Core.JalreraVoidState.Approved
                ? "Card cancellation approved · Finish its saved local update"
                : "Card cancellation unconfirmed · Keep the original payment until reviewed";
            SetCheckoutCaption("Review cancellation");
            _checkoutNotice.Visibility = Visibility.Visible;
            return;
        }
        // Totals show only while tendering with some amount received, for example a ledger with 30
        // received and 70 remaining.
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
        // Replaces the first TextBlock inside the button's StackPanel content. The automation name
        // is set in every case, so assistive tools read the new caption.
        if (_checkoutAction.Content is StackPanel panel && panel.Children.OfType<TextBlock>().FirstOrDefault() is { } caption)
            caption.Text = value;
        AutomationProperties.SetName(_checkoutAction, value);
    }
    async void OpenCheckoutAction()
    {
        if (_modal || _working || !_cart.Ready) return;
        if (Core.JalreraPaymentVoids.Pending(_cart.Current) is not null)
        {
            // A refused authorization returns and leaves the saved cancellation as it was.
            if (!await AuthorizePaymentCancellation()) return;
            await RunSaleCommand(async () => Notice(await _cart.ResumeJalreraVoidAsync(Notice, _lifetime.Token)));
            return;
        }
        ShowEnteredPayments();
    }
    void ShowEnteredPayments()
    {
        // A snapshot of the active tenders; with none, no card is shown.
        var captured = _cart.Current.Header.Tenders?.Active.ToArray() ?? [];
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
                // A removal the tender ledger refuses (eWIC, applied PINPAD, completed sale) fails
                // in the command with the ledger's message and keeps the tender.
                _ = RunSaleCommand(() => _cart.RemoveTenderAsync(entry), true);
                // The card closes straight away, without waiting for the removal to finish.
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
        // Master authorization needs a catalog implementing IPosMasterAccess. Without one, the
        // cancellation is refused with a notice.
        var master = _original?.Catalog as Core.IPosMasterAccess;
        if (master is null)
        {
            Notice("The Store Setup Master PIN could not be verified. The payment was kept.");
            return System.Threading.Tasks.Task.FromResult(false);
        }
        // The PIN check runs on the thread pool with the prompt's token.
        return RequestMasterAuthorization("Cancel payment", (code, token) => System.Threading.Tasks.Task.Run(() => master.AuthorizeMasterAsync(code, token), token));
    }
    private async void CheckPrice()
    {
        if (_modal || _working || !_cart.Ready) return;
        // Prices can be checked only while the transaction is Open or Held.
        if (_cart.Current.Header.Status is not ("Open" or "Held"))
        {
            Notice("Finish or void this transaction before checking prices.");
            return;
        }
        if (_original is null) return;
        // The price check screen looks codes up in the original catalog; a code chosen there goes
        // through the normal scan path, with all of its checks.
        var code = await ShowOriginalPosClient(_original);
        if (code is not null) Add(new PreviewProduct(0, code, 0m, "", "") { Code = code }, null, false, true, false);
    }
    async void ToggleRefund()
    {
        if (_modal || _working || !_cart.Ready) return;
        await RunSaleCommand(async () =>
        {
            _cart.RequireEditable();
            // Refunding the next item needs TransactionType 1 and a zero EwicSale; anything else
            // throws inside the command.
            if (_cart.Current.Header.TransactionType != 1 || _cart.Current.Header.EwicSale != 0)
                throw new InvalidOperationException("Refund next item is available in an ordinary sale.");
            // Authorization is requested only when turning refund mode on; turning it off needs
            // none.
            if (!_refundNext) await _cart.RequireAuthorizationAsync(Core.PosOperation.Void);
            _refundNext = !_refundNext;
            Notice(_refundNext ? "Scan the item to refund · The next item only" : "Sale mode · Next item will be added normally");
            QueueSaleFocus();
        }, true, false);
    }
}
