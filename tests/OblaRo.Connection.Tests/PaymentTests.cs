namespace OblaRo.Connection.Tests;

/// <summary>
/// Vendor 3 and customer 40 exist for every test. The customer starts with a zero balance and no
/// invoices.
/// </summary>
public sealed class PaymentTests : IAsyncLifetime
{
    readonly FirebirdDatabases databases = new();
    public async Task InitializeAsync()
    {
        await databases.InitializeAsync();
        await Store.SeedAsync(databases);
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO VENDOR(ID,DESCRIP) VALUES(3,'ACME')");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO CUSTOMER(ID,DESCRIP) VALUES(40,'JOHN DOE')");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO CUSTOMER_BAL(ID,BALANCE) VALUES(40,0)");
    }
    public Task DisposeAsync() => databases.DisposeAsync();

    /// <summary>
    /// Drops sub-second ticks so the time matches what a seconds-precision column keeps, for
    /// example 10:15:30.734 becomes 10:15:30.
    /// </summary>
    static DateTime Now { get { var ticks = DateTime.Now.Ticks; return new(ticks - ticks % TimeSpan.TicksPerSecond, DateTimeKind.Unspecified); } }

    /// <summary>
    /// Vendor 3 ACME matches the seeded row. Department 1 must still carry the given name, or
    /// publishing is refused.
    /// </summary>
    PaidOutRecord PaidOut(FirebirdSaleGateway gateway, decimal amount, string department = "GROCERY") =>
        new(new PaidOutRequest(Guid.NewGuid(), gateway.TargetId, Guid.NewGuid(), Store.Station, Store.Cashier,
            new PaidOutParty(3, "ACME"), new PaidOutParty(1, department), amount, Now));

    [Fact]
    public async Task A_paid_out_is_written_once_even_when_published_again()
    {
        var gateway = Store.Gateway(databases);
        var record = PaidOut(gateway, 12.50m);
        var id = await gateway.PublishPaidOutAsync(record, _ => { });
        // Publishing the same record again returns the id of the row already written.
        Assert.Equal(id, await gateway.PublishPaidOutAsync(record, _ => { }));
        Assert.Equal(12.50m, Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT AMOUNT FROM PAIDOUT WHERE ID=@p0", id)));
        Assert.Equal(1, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COUNT(*) FROM PAIDOUT")));
        // A published paid out can no longer be cancelled as unsent.
        await Assert.ThrowsAsync<SaleConflictException>(() => gateway.CancelUnpostedPaidOutAsync(record, () => { }));
    }

    [Fact]
    public async Task A_paid_out_to_a_renamed_department_is_refused()
    {
        var gateway = Store.Gateway(databases);
        // Department 1 is stored as GROCERY, so a paid out naming it PRODUCE is stale and nothing
        // is written.
        await Assert.ThrowsAsync<SaleConflictException>(() => gateway.PublishPaidOutAsync(PaidOut(gateway, 5m, "PRODUCE"), _ => { }));
        Assert.Equal(0, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COUNT(*) FROM PAIDOUT")));
    }

    async Task<AccountPaymentRecord> AccountPayment(FirebirdSaleGateway gateway, decimal payment)
    {
        var account = await gateway.ReadCustomerAccountAsync(40);
        // Single() requires exactly one open invoice, the one created by OpenInvoiceAsync.
        var invoice = account.Invoices.Single();
        return new AccountPaymentRecord(new AccountPaymentRequest(Guid.NewGuid(), gateway.TargetId, Guid.NewGuid(), Store.Station, Store.Cashier,
            account, [new AccountAllocation(invoice, payment)], payment, 0m, Now));
    }

    async Task OpenInvoiceAsync(decimal amount)
    {
        await FirebirdDatabases.ExecuteAsync(databases.Main,
            "INSERT INTO DETFACLI(NUMCLI,NUMFAC,FECHA,DEBITO,CREDITO,VALPEN,TIPO,NUMREC,DESCUENTO,FACAMP,BALANCE) VALUES(40,'A0100000001',CURRENT_DATE,0,@p0,@p0,1,0,0,'',@p0)", amount);
    }

    [Fact]
    public async Task An_account_payment_lowers_the_invoice_and_the_customer_balance()
    {
        await OpenInvoiceAsync(100m);
        var gateway = Store.Gateway(databases);
        Assert.Equal(100m, (await gateway.ReadCustomerAccountAsync(40)).Balance);
        var record = await AccountPayment(gateway, 40m);
        AccountPaymentAttempt? prepared = null;
        // The callback receives the same attempt that is finally returned.
        var attempt = await gateway.PublishAccountPaymentAsync(record, x => prepared = x);
        Assert.Equal(attempt, prepared);
        Assert.Equal(1, attempt.Receipt);
        var after = await gateway.ReadCustomerAccountAsync(40);
        // 100 owed minus 40 paid leaves 60 on both the invoice and the customer.
        Assert.Equal(60m, after.Balance);
        Assert.Equal(60m, after.Invoices.Single().Outstanding);
        // A retry of the committed attempt returns it without paying twice.
        Assert.Equal(attempt, await gateway.PublishAccountPaymentAsync(record with { Attempt = attempt }, _ => { }));
        Assert.Equal(60m, (await gateway.ReadCustomerAccountAsync(40)).Balance);
    }

    [Fact]
    public async Task An_account_payment_against_a_changed_invoice_is_refused()
    {
        await OpenInvoiceAsync(100m);
        var gateway = Store.Gateway(databases);
        var record = await AccountPayment(gateway, 40m);
        // The record was built against a pending 100. Changing it to 90 makes the allocation
        // stale.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE DETFACLI SET VALPEN=90 WHERE TIPO=1");
        await Assert.ThrowsAsync<SaleConflictException>(() => gateway.PublishAccountPaymentAsync(record, _ => { }));
        // No TIPO=2 payment row may exist after the refusal.
        Assert.Equal(0, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COUNT(*) FROM DETFACLI WHERE TIPO=2")));
    }
}
