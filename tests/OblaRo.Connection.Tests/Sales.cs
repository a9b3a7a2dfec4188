namespace OblaRo.Connection.Tests;

/// <summary>Builds a completed cash sale of catalog products through the till's own cart.</summary>
public static class Sales
{
    sealed class MemoryStore : ISaleStore
    {
        public SaleSnapshot LoadOrCreate(int station, int cashier, TaxRates initialRates) => SaleSnapshot.Create(station, cashier, initialRates);
        public void Commit(SaleSnapshot previous, SaleSnapshot next, Guid operationId) { }
    }

    public static async Task<SaleSnapshot> CashSaleAsync(FirebirdDatabases databases, params (string Code, decimal Quantity)[] lines) =>
        PaidInCash(await OpenSaleAsync(databases, lines));

    /// <summary>The sale completed with its total in cash.</summary>
    public static SaleSnapshot PaidInCash(SaleSnapshot sale) =>
        CashCheckout.Accept(sale, Guid.NewGuid(), DualPricing.SettlementTotals(sale).Total, DateTimeOffset.Now);

    /// <summary>A completed sale charged to the customer's account.</summary>
    public static async Task<SaleSnapshot> AccountSaleAsync(FirebirdDatabases databases, PosCustomer customer, params (string Code, decimal Quantity)[] lines)
    {
        var sale = await OpenSaleAsync(databases, lines);
        sale = sale with { Header = sale.Header with { Customer = customer } };
        return TenderCheckout.AcceptManual(sale, Guid.NewGuid(), TenderKind.Account, DualPricing.SettlementTotals(sale).Total, DateTimeOffset.Now);
    }

    /// <summary>A completed cash sale of one product with the named modifier options, as the kiosk adds it.</summary>
    public static async Task<SaleSnapshot> CashSaleWithModifiersAsync(FirebirdDatabases databases, string code, params string[] options)
    {
        var (catalog, installation, cart) = await CartAsync(databases);
        var product = await catalog.FindAsync(code, installation);
        var modifiers = await catalog.LoadModifiersAsync(product.Id);
        await cart.AddKioskConfiguredProductsAsync(product.Line(1m, product.Presentations[0].Price, product.Presentations[0]),
            modifiers, modifiers.Groups.SelectMany(x => x.Options).Where(x => options.Contains(x.Name)).Select(x => x.Key).ToArray(), 1);
        return PaidInCash(cart.Current);
    }

    /// <summary>An unpaid sale holding the given products.</summary>
    public static async Task<SaleSnapshot> OpenSaleAsync(FirebirdDatabases databases, params (string Code, decimal Quantity)[] lines)
    {
        var (catalog, installation, cart) = await CartAsync(databases);
        foreach (var (code, quantity) in lines)
        {
            var product = await catalog.FindAsync(code, installation);
            await cart.AddAsync(product.Line(quantity, product.Presentations[0].Price, product.Presentations[0]) with { LineId = Guid.NewGuid() });
        }
        return cart.Current;
    }

    /// <summary>An empty cart of the store's station and cashier, with the catalog and installation it sells from.</summary>
    static async Task<(FirebirdPosCatalog Catalog, PosInstallation Installation, CartSession Cart)> CartAsync(FirebirdDatabases databases)
    {
        var catalog = Store.Catalog(databases);
        var installation = await catalog.LoadAsync(Store.Station);
        return (catalog, installation, new CartSession(new MemoryStore(), SaleSnapshot.Create(Store.Station, Store.Cashier, installation.Taxes)));
    }

    /// <summary>The invoice is the station and the receipt sequence: station 1, sequence 42 is "01-00000042".</summary>
    public static CommercialSalePosting Posting(string targetId, SaleSnapshot sale, int sequence) =>
        new(new CommercialReceipt(targetId, $"{Store.Station:00}-{sequence:00000000}", 1, sequence, DateTimeOffset.Now),
            SaleFinalization.Create(sale), SalePostingState.Ready, 1);
}
