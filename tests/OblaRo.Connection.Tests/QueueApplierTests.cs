namespace OblaRo.Connection.Tests;

public sealed class QueueApplierTests : IAsyncLifetime
{
    readonly FirebirdDatabases databases = new();
    const string ClientId = "C1C1C1C1C1C1C1C1C1C1C1C1C1C1C1C1C1C1C1C1C1C1C1C1C1C1C1C1C1C1C1C1";
    const string StationTarget = "5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A";

    public async Task InitializeAsync()
    {
        await databases.InitializeAsync();
        await Store.SeedAsync(databases);
        await Store.AddItemAsync(databases, 1, "000000000017", "MILK", 2.50m, 10m);
    }
    public Task DisposeAsync() => databases.DisposeAsync();

    /// <summary>
    /// The applier accepts only envelopes addressed to StationTarget and writes through the
    /// gateway's target.
    /// </summary>
    FirebirdSaleQueueApplier SaleApplier() =>
        new(databases.Main, databases.Sales, databases.Credentials, StationTarget, Store.Gateway(databases).TargetId);

    [Fact]
    public async Task A_queued_sale_is_applied_once_and_confirmed_on_redelivery()
    {
        var applier = SaleApplier();
        await applier.EnsureSchemaAsync();
        // Receipt 5 is stored under NUMINV '01-00000005'.
        var envelope = CommercialSaleQueueRules.Create(Sales.Posting(StationTarget, await Sales.CashSaleAsync(databases, ("000000000017", 2m)), 5), ClientId);

        var first = await applier.ApplyOrConfirmAsync(envelope);
        // Redelivery must report the same outcome without writing a second header, detail or stock
        // move.
        var again = await applier.ApplyOrConfirmAsync(envelope);

        Assert.Equal(first.Outcome, again.Outcome);
        Assert.Equal(1, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COUNT(*) FROM HEADSALE WHERE NUMINV='01-00000005'")));
        Assert.Equal(1, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Sales, "SELECT COUNT(*) FROM DETSALE WHERE NUMINV='01-00000005'")));
        // 10 in stock minus 2 sold, applied once, leaves 8.
        Assert.Equal(8m, Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT BALANCE FROM ITEMS_BAL WHERE ID=1")));
        // Each part is acknowledged in the database it was written to.
        Assert.Equal(1, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COUNT(*) FROM GALAXY_SYNC_SALE_ACK")));
        Assert.Equal(1, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Sales, "SELECT COUNT(*) FROM GALAXY_SYNC_SALE_ACK")));
    }

    [Fact]
    public async Task A_sale_for_another_paired_destination_is_refused()
    {
        var applier = SaleApplier();
        await applier.EnsureSchemaAsync();
        // An envelope for any target other than StationTarget is refused before anything reaches
        // HEADSALE.
        var other = new string('B', 64);
        var envelope = CommercialSaleQueueRules.Create(Sales.Posting(other, await Sales.CashSaleAsync(databases, ("000000000017", 1m)), 6), ClientId);
        await Assert.ThrowsAsync<CloseoutQueueConflictException>(() => applier.ApplyOrConfirmAsync(envelope));
        Assert.Equal(0, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COUNT(*) FROM HEADSALE")));
    }

    FirebirdCloseoutQueueApplier CloseApplier() =>
        new(databases.Main, databases.Sales, databases.Credentials, StationTarget, Store.Gateway(databases).TargetId);

    async Task<CommercialCloseoutEnvelope> CloseAsync(int closeout)
    {
        var sale = await Sales.CashSaleAsync(databases, ("000000000017", 2m));
        // Register opened an hour ago with 100 and closed with 105. The single sale of 2 × 2.50
        // makes T_SALE 5.00 and Q_SALE 1.
        var opened = DateTimeOffset.Now.AddHours(-1);
        var register = new CommercialRegister(new CommercialCloseoutNumber(Guid.NewGuid(), StationTarget, Store.Station, closeout),
            Store.Cashier, 1, opened, 100m, CommercialRegisterState.Closed);
        var close = new CommercialRegisterClose(Guid.NewGuid(), new CommercialRegisterReport(register, new RegisterJournal([sale], [])),
            Store.Cashier, DateTimeOffset.Now, 105m);
        var names = new CloseoutDepartmentNames([new CloseoutDepartmentName(1, "GROCERY")], [new CloseoutSectionName(1, 1, "DRY GOODS")]);
        // The annex built from department and section names is attached before the envelope is
        // created.
        return CommercialCloseoutQueueRules.Create(close with { Annex = CommercialCloseoutAnnexRules.Create(close, names) }, ClientId);
    }

    [Fact]
    public async Task A_register_closeout_is_applied_once_and_confirmed_on_redelivery()
    {
        var applier = CloseApplier();
        await applier.EnsureSchemaAsync();
        // Both schemas must exist before the first apply.
        await applier.EnsureCreditSettlementSchemaAsync();
        var envelope = await CloseAsync(3);

        await applier.ApplyOrConfirmAsync(envelope);
        await applier.ApplyOrConfirmAsync(envelope);

        Assert.Equal(1, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COUNT(*) FROM CLOSE_OUT WHERE NUMCLOSE='01-00000003'")));
        Assert.Equal(5.00m, Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT T_SALE FROM CLOSE_OUT WHERE NUMCLOSE='01-00000003'")));
        Assert.Equal(1, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT Q_SALE FROM CLOSE_OUT WHERE NUMCLOSE='01-00000003'")));
    }
}
