/*
 * Starts an account payment. PrepareAccountPaymentAsync runs as a sale command; when it returns a
 * saved draft, that draft's account is reused and the customer search is skipped. Otherwise the
 * chosen customer is read again from the store with a 12-second limit. The payment card opens only
 * for an account with invoices, and a saved record brings a notice and its receipt.
 */
using Core = OblaRo.Core;
using OblaRo.App;
using System.Threading;
using System.Windows;

namespace OblaRo.Wpf;

sealed partial class MainWindow
{
    async void ShowPayAccount()
    {
        if (_working || _modal || !_cart.Ready) return;
        PracticeSaleWorkspace.WpfAccountPaymentStart? start = null;
        if (!await RunSaleCommand(async () => start = await _cart.PrepareAccountPaymentAsync())) return;
        Core.CustomerAccount? account;
        if (start!.Draft is { } restored) account = restored.Request.Account;
        else
        {
            var chosen = await ChooseAccountCustomer();
            if (chosen is null) return;
            using var customerTimeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            customerTimeout.CancelAfter(TimeSpan.FromSeconds(12));
            try { account = await _cart.ReadAccountCustomerAsync(chosen.CustomerId, customerTimeout.Token); }
            catch (Exception error) { Notice(UserFacingMessages.Text(error.Message)); return; }
        }
        if (account!.Invoices.Count == 0) { Notice("This customer has no locally outstanding invoices."); return; }
        var record = await OpenAccountPayment(account, start.Draft, start.ClientId);
        if (record is not null) { Notice("Account payment saved · Receipt " + record.Request.LocalReceipt); ShowAccountPaymentReceipt(record); }
    }
}
