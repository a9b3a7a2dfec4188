using OblaRo.Connection.Tests;
using OblaRo.Storage;

namespace OblaRo.Till.Tests;

/// <summary>
/// A return paid back at the till, through the parts the sale workspace joins (its journal, cart session, register
/// numbers and Firebird gateway; the workspace itself opens only under the WPF App's station ownership). The payment
/// panel hands the workspace the amount as entered, above zero; Core takes the refund's sign from the sale's due.
/// </summary>
public sealed class RefundTests : IAsyncLifetime
{
    const string Honey = "000000000030";
    readonly FirebirdDatabases databases = new();
    /// <summary>
    /// Removed in DisposeAsync.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("oblaro-till-").FullName;

    public async Task InitializeAsync()
    {
        await databases.InitializeAsync();
        await Store.SeedAsync(databases);
        await Store.AddItemAsync(databases, 30, Honey, "HONEY JAR", 7.16m);
    }

    public async Task DisposeAsync()
    {
        await databases.DisposeAsync();
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task AReturnedLinePaidBackInCashPostsItsReturn()
    {
        var gateway = Store.Gateway(databases);
        var sold = Sales.Posting(gateway.TargetId, await Sales.CashSaleAsync(databases, (Honey, 1m)), 1);
        // The header and then the detail are each committed, so the sale exists in both databases
        // before it is returned.
        await using (var header = await gateway.BeginAsync(sold, SalePostingPart.Main)) await header.CommitAsync();
        await using (var details = await gateway.BeginAsync(sold, SalePostingPart.Detail)) await details.CommitAsync();

        var catalog = Store.Catalog(databases);
        var installation = await catalog.LoadAsync(Store.Station);
        var store = new SqliteSaleStore(Path.Combine(folder, "journal.sqlite"));
        // The session takes the installation's discounts, mix-and-match, fee and taxes, as the
        // till does.
        var session = new CartSession(store, store.LoadCommercialSale(gateway.TargetId, Store.Station, Store.Cashier, installation.Taxes),
            installation.DepartmentDiscounts, installation.MixMatch, installation.ValueFeeC, installation.Taxes);
        var seed = new CommercialNumberSeed(gateway.TargetId, Store.Station, 1, 0, 100m, DateTimeOffset.UtcNow);
        var numbers = new CommercialNumberStore(Path.Combine(folder, "numbers.sqlite"));
        var register = store.OpenCommercialRegister(numbers.ReserveCloseout(Guid.NewGuid(), seed), Store.Cashier, 100m);

        // Return mode must be on before the return line is added.
        await session.SetReturnModeAsync(true);
        var receipt = await catalog.ReadReceiptAsync(ReceiptReturn.ReferenceAtStation("1", Store.Station));
        var products = await catalog.FindReturnProductsAsync([30]);
        await session.AddReceiptReturnAsync(receipt.Reference, [(receipt.Lines[0], products[30])], receipt);
        // The due is negative: the shop pays out 7.16.
        Assert.Equal(-7.16m, DualPricing.Due(session.Current, TenderKind.Cash));
        store.AssignCommercialReceipt(session.Current,
            numbers.ReserveReceipt(session.Current.Header, register.Number, seed, DateTimeOffset.Now), null);

        // A negative amount is refused, because Core takes the sign from the due, not from the
        // tender.
        var refused = await Assert.ThrowsAsync<ArgumentException>(() => session.AcceptTenderAsync(Guid.NewGuid(), TenderKind.Cash, -7.16m));
        Assert.Equal("Enter an amount from 0.01 to 999999.99 with two decimal places.", refused.Message);
        // The refund is tendered as the positive amount entered.
        await session.AcceptTenderAsync(Guid.NewGuid(), TenderKind.Cash, 7.16m);
        var id = session.Current.Header.SaleId;
        // Hands off the paid receipt before the publisher reads it.
        store.EnsurePaidReceiptHandoff(id);
        var posted = await new CommercialSalePublisher(store, gateway).PublishAsync(id);

        // The posted header carries TYPETRANS 2 with a negative total and cash, and the detail
        // quantity is -1.
        Assert.Equal(SalePostingState.Completed, posted.State);
        var invoice = posted.Receipt.Invoice;
        Assert.Equal("2 -7.16 -7.16", await FirebirdDatabases.ScalarAsync(databases.Main,
            "SELECT TYPETRANS || ' ' || CAST(TOTAL AS NUMERIC(18,2)) || ' ' || CAST(VCASH AS NUMERIC(18,2)) FROM HEADSALE WHERE NUMINV=@p0", invoice));
        Assert.Equal(-1m, Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(databases.Sales,
            "SELECT CANT FROM DETSALE WHERE NUMINV=@p0", invoice)));
    }
}
