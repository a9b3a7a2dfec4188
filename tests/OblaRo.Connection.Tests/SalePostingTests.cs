namespace OblaRo.Connection.Tests;

/// <summary>
/// Each test starts with item 1, MILK, at 2.50 with 10 in stock.
/// </summary>
public sealed class SalePostingTests : IAsyncLifetime
{
    readonly FirebirdDatabases databases = new();
    public async Task InitializeAsync()
    {
        await databases.InitializeAsync();
        await Store.SeedAsync(databases);
        await Store.AddItemAsync(databases, 1, "000000000017", "MILK", 2.50m, 10m);
    }
    public Task DisposeAsync() => databases.DisposeAsync();

    [Fact]
    public async Task A_sale_is_posted_to_headsale_and_detsale_with_its_stock_effect()
    {
        var gateway = Store.Gateway(databases);
        var posting = Sales.Posting(gateway.TargetId, await Sales.CashSaleAsync(databases, ("000000000017", 3m)), 1);
        // The Main part writes HEADSALE and the stock in the main database. The Detail part writes
        // DETSALE in the sales database.
        await using (var header = await gateway.BeginAsync(posting, SalePostingPart.Main)) await header.CommitAsync();
        await using (var details = await gateway.BeginAsync(posting, SalePostingPart.Detail)) await details.CommitAsync();

        Assert.Equal(posting.Sale.Totals.Total, Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT TOTAL FROM HEADSALE WHERE NUMINV='01-00000001'")));
        Assert.Equal(3m, Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(databases.Sales, "SELECT CANT FROM DETSALE WHERE NUMINV='01-00000001' AND ID=1")));
        // 10 in stock minus 3 sold leaves 7.
        Assert.Equal(7m, Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT BALANCE FROM ITEMS_BAL WHERE ID=1")));
    }
}

/// <summary>
/// Same fixture as SalePostingTests, used for the posting rules: repeats, refusals, account sales
/// and modifiers.
/// </summary>
public sealed class SalePostingRuleTests : IAsyncLifetime
{
    readonly FirebirdDatabases databases = new();
    public async Task InitializeAsync()
    {
        await databases.InitializeAsync();
        await Store.SeedAsync(databases);
        await Store.AddItemAsync(databases, 1, "000000000017", "MILK", 2.50m, 10m);
    }
    public Task DisposeAsync() => databases.DisposeAsync();

    /// <summary>
    /// Posts the header part before the detail part, each committed before the next begins.
    /// </summary>
    async Task PostAsync(FirebirdSaleGateway gateway, CommercialSalePosting posting)
    {
        await using (var header = await gateway.BeginAsync(posting, SalePostingPart.Main)) await header.CommitAsync();
        await using (var details = await gateway.BeginAsync(posting, SalePostingPart.Detail)) await details.CommitAsync();
    }

    [Fact]
    public async Task Posting_the_same_receipt_again_neither_duplicates_it_nor_moves_stock_twice()
    {
        var gateway = Store.Gateway(databases);
        var posting = Sales.Posting(gateway.TargetId, await Sales.CashSaleAsync(databases, ("000000000017", 3m)), 2);
        await PostAsync(gateway, posting);
        // The repeat posting writes nothing. Stock stays at 7, not 4.
        await PostAsync(gateway, posting);
        Assert.Equal(1, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COUNT(*) FROM HEADSALE")));
        Assert.Equal(1, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Sales, "SELECT COUNT(*) FROM DETSALE")));
        Assert.Equal(7m, Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT BALANCE FROM ITEMS_BAL WHERE ID=1")));
    }

    [Fact]
    public async Task A_receipt_of_a_disabled_cashier_is_refused_and_nothing_is_written()
    {
        var gateway = Store.Gateway(databases);
        var posting = Sales.Posting(gateway.TargetId, await Sales.CashSaleAsync(databases, ("000000000017", 3m)), 3);
        // POS=0 disables the cashier after the sale was built. The refusal comes from BeginAsync,
        // before any row or stock change.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE EMPLOYEE SET POS=0 WHERE ID=@p0", Store.Cashier);
        await Assert.ThrowsAsync<InvalidOperationException>(() => gateway.BeginAsync(posting, SalePostingPart.Main));
        Assert.Equal(0, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COUNT(*) FROM HEADSALE")));
        // Stock is still the seeded 10, so the refusal moved nothing.
        Assert.Equal(10m, Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT BALANCE FROM ITEMS_BAL WHERE ID=1")));
    }

    [Fact]
    public async Task A_sale_on_account_opens_the_invoice_and_raises_the_customer_balance()
    {
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO CUSTOMER(ID,DESCRIP) VALUES(40,'JOHN DOE')");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO CUSTOMER_BAL(ID,BALANCE) VALUES(40,10)");
        var gateway = Store.Gateway(databases);
        var posting = Sales.Posting(gateway.TargetId, await Sales.AccountSaleAsync(databases, new PosCustomer(40, "JOHN DOE", "", 0m), ("000000000017", 2m)), 4);
        await PostAsync(gateway, posting);
        var account = await gateway.ReadCustomerAccountAsync(40);
        // The starting balance of 10 grows by the sale total, and the invoice is open for the full
        // total.
        Assert.Equal(10m + posting.Sale.Totals.Total, account.Balance);
        Assert.Equal(posting.Sale.Totals.Total, account.Invoices.Single(x => x.Number == "01-00000004").Outstanding);
    }

    [Fact]
    public async Task A_customer_sale_paid_in_cash_posts_with_an_empty_invoice_and_leaves_the_balance()
    {
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO CUSTOMER(ID,DESCRIP) VALUES(40,'JOHN DOE')");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO CUSTOMER_BAL(ID,BALANCE) VALUES(40,10)");
        var gateway = Store.Gateway(databases);
        var sale = await Sales.OpenSaleAsync(databases, ("000000000017", 2m));
        // A customer is attached, but the sale is paid in cash.
        sale = sale with { Header = sale.Header with { Customer = new PosCustomer(40, "JOHN DOE", "", 0m) } };
        await PostAsync(gateway, Sales.Posting(gateway.TargetId, Sales.PaidInCash(sale), 5));
        Assert.Equal(1, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COUNT(*) FROM HEADSALE WHERE NUMINV='01-00000005'")));
        // An invoice row is still written for the customer, with CREDITO 0.
        Assert.Equal(0m, Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT CREDITO FROM DETFACLI WHERE NUMCLI=40 AND NUMFAC='01-00000005' AND TIPO=1")));
        // The customer balance stays at the seeded 10.
        Assert.Equal(10m, (await gateway.ReadCustomerAccountAsync(40)).Balance);
    }

    [Fact]
    public async Task A_modifier_without_a_stock_row_is_recorded_for_review_and_the_sale_posts()
    {
        // VARMOD=1 lets item 1 take modifiers from group 20.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE ITEMS SET VARMOD=1 WHERE ID=1");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO MODIFIER(ID,DESCRIP,MINSELECT,MAXSELECT,OPTIONBOX,JUMPGMS,XACTIVE,XSORT) VALUES(20,'SPREAD',0,1,1,0,1,1)");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO ITEMS_MODI(IDITEM,IDMODIFIER,DESCRIP) VALUES(1,20,'SPREAD')");
        // BUTTER is menu entry 52. It has no ITEMS_BAL row, so its stock cannot be moved.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO TOMODIFIER(IDMENU,DESCRIP,CMD,IMG,PRICE,COST,XCHECK,CKAWAL,TAX1,TAX2,TAX3,MODI,CODMENU,XACTIVE,XSORT) VALUES(52,'BUTTER','BUT','',0.30,0.10,0,0,1,0,0,0,20,1,1)");
        var gateway = Store.Gateway(databases);
        await PostAsync(gateway, Sales.Posting(gateway.TargetId, await Sales.CashSaleWithModifiersAsync(databases, "000000000017", "BUTTER"), 6));
        Assert.Equal(1, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COUNT(*) FROM HEADSALE WHERE NUMINV='01-00000006'")));
        // Only the milk moves stock: 10 minus 1 leaves 9.
        Assert.Equal(9m, Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT BALANCE FROM ITEMS_BAL WHERE ID=1")));
        // The unstocked modifier is recorded with quantity 1 instead of blocking the sale.
        Assert.Equal(1m, Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT QTY FROM GALAXY_SYNC_INV_OMIT WHERE ITEM_ID=52")));
    }
}

/// <summary>
/// Pure adaptation checks that need no database.
/// </summary>
public sealed class CompatibleInsertTests
{
    static FirebirdDestinationField Text(string name, int length) => new(name, 37, 0, 0, 0, length, false, false, false);
    static FirebirdDestinationField Money(string name) => new(name, 16, 0, 2, 12, 8, false, false, false);
    /// <summary>
    /// NOTE holds only 5 characters and TOTAL keeps 2 decimals.
    /// </summary>
    static readonly FirebirdDestinationField[] Destination = [Text("NUMINV", 11), Text("NOTE", 5), Money("TOTAL")];
    /// <summary>
    /// GONE is a column the destination does not have. NOTE is sent with a declared length of 40.
    /// </summary>
    static SaleSqlInsert Row(string note, decimal total) => new("HEADSALE",
        [new("NUMINV", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar, "01-00000001", 11), new("NOTE", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar, note, 40),
         new("TOTAL", FirebirdSql.Data.FirebirdClient.FbDbType.Decimal, total, 0, 12, 2), new("GONE", FirebirdSql.Data.FirebirdClient.FbDbType.Integer, 1)]);

    [Theory]
    [InlineData(16)]   // NUMERIC(12,2) is stored as BIGINT
    [InlineData(8)]    // NUMERIC(9,2) of an older release is stored as INTEGER
    public void Columns_the_destination_lacks_are_dropped_and_values_take_its_types(int moneyType)
    {
        var adapted = FirebirdCompatibleInsert.Adapt(Row("OK", 1.5m),
            [Text("NUMINV", 11), Text("NOTE", 5), new("TOTAL", moneyType, 0, 2, moneyType == 8 ? 9 : 12, 8, false, false, false)], "NUMINV");
        // GONE is dropped and the remaining columns keep their order.
        Assert.Equal(["NUMINV", "NOTE", "TOTAL"], adapted.Values.Select(x => x.Column));
        // 1.5 fits two decimals and is kept unchanged whatever the storage type.
        Assert.Equal(1.5m, adapted.Values.Single(x => x.Column == "TOTAL").Value);
    }

    [Theory]
    [InlineData("TOO LONG", 1.5)]   // text longer than the field
    [InlineData("OK", 1.505)]       // more decimals than the field keeps
    public void A_value_that_does_not_fit_fails_a_direct_insert(string note, decimal total) =>
        Assert.Throws<CloseoutQueueApplyException>(() => FirebirdCompatibleInsert.Adapt(Row(note, total), Destination, "NUMINV"));

    [Fact]
    public void A_queued_value_that_does_not_fit_is_emptied_and_reported()
    {
        var reported = new List<string>();
        // The queued path empties the value instead of throwing and reports the column name
        // through the callback.
        var adapted = FirebirdCompatibleInsert.AdaptQueued(Row("TOO LONG", 1.5m), Destination, reported.Add, "NUMINV");
        Assert.Equal("", adapted.Values.Single(x => x.Column == "NOTE").Value);
        Assert.Equal(["NOTE"], reported);
    }

    [Fact]
    public void A_missing_identity_is_never_filled_with_a_default() =>
        Assert.Throws<CloseoutQueueApplyException>(() =>
            FirebirdCompatibleInsert.Adapt(new SaleSqlInsert("HEADSALE", [new("NOTE", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar, "OK", 5)]), Destination, "NUMINV"));
}
