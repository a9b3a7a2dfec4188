/*
 * Opens the account payment page for one customer with a single 500.00 open invoice and keys 12345
 * into its amount entry. It then waits for the page to show $123.45 selected, so the keyed digits
 * are read as cents. The payment and card callbacks both throw, so entering an amount must take no
 * payment and charge no card.
 */
using OblaRo.App;
using OblaRo.Storage;

namespace OblaRo.Kiosk.Tests;

/// <summary>Pay Account (AccountPaymentPage as the sale screen opens it for a customer's open invoices).</summary>
public sealed class AccountPaymentTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("oblaro-kiosk-").FullName;
    readonly Headless host = new();

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task AnAmountWithCentsIsAppliedToTheInvoices()
    {
        var account = new CustomerAccount(42, "ROSA", 500m, [new AccountInvoice("1001", DateTime.Today.AddDays(-30), 500m, 500m)]);
        var page = new AccountPaymentPage(account, new SqliteSaleStore(Path.Combine(folder, "journal.sqlite")), "kiosk-tests",
            _ => throw new InvalidOperationException("No payment is taken here"), (_, _, _, _) => throw new InvalidOperationException("No card is charged here"),
            new PosTenderVisibility());
        _ = host.Show(page);
        host.Tap("Add amount");
        NumericEntryDialog? entry = null;
        // The dialog is found by polling for an opened NumericEntryDialog, and the assignment
        // inside the lambda keeps it for the taps below.
        await Headless.Until(() => (entry = Headless.Descendants(host).OfType<NumericEntryDialog>().FirstOrDefault(Headless.Opened)) is not null, "amount entry");
        foreach (var key in "12345") Headless.Tap(entry!, key.ToString());
        Headless.Tap(entry!, "Enter");
        await Headless.Until(() => host.Texts.Any(x => x.StartsWith("Selected $123.45")), "amount applied", 5000);
    }
}
