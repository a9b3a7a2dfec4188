using OblaRo.Core;

namespace OblaRo.Storage.Tests;

public sealed class ReceiptJobTests
{
    [Fact]
    public async Task PaidSaleHasItsReceiptDocument()
    {
        using var folder = new TempFolder();
        var station = CommercialStation.Open(folder);
        var saleId = await station.SellAsync(10m, Shop.Item(11, "MILK", 2.50m));

        var documents = station.Store.ReadReceiptDocuments(saleId);
        var ticket = Assert.Single(documents);
        // The 2.50 item totals 2.68 under the test rates, and this first sale takes invoice
        // 03-00000001.
        Assert.Equal((ReceiptDocumentKind.Sale, "03-00000001", 2.68m), (ticket.Kind, ticket.Invoice, ticket.Total));
        Assert.Contains("MILK", ticket.Text);
        // Reading again returns the stored document, not a new one.
        Assert.Equal(ticket.Id, Assert.Single(station.Store.ReadReceiptDocuments(saleId)).Id);
        Assert.Equal("03-00000001", station.Store.ReadCommercialReceipt(saleId)!.Invoice);
        // The receipt browser finds it by invoice number, and not at another station.
        var page = station.Store.ReadReceiptBrowser(3, Shop.Target, "03-00000001", 0);
        Assert.Equal((1, ticket.Id), (page.Total, Assert.Single(page.Tickets).Id));
        // Station 4 may not browse this target's receipts, even with an empty search.
        Assert.Throws<SaleConflictException>(() => station.Store.ReadReceiptBrowser(4, Shop.Target, "", 0));
    }

    [Fact]
    public async Task ReceiptOutputIsClaimedOnceAndConfirmedWithItsJob()
    {
        using var folder = new TempFolder();
        var station = CommercialStation.Open(folder);
        var store = station.Store;
        var saleId = await station.SellAsync(10m, Shop.Item(11, "MILK", 2.50m));
        var posting = store.ReadPosting(saleId)!;
        var device = new ReceiptDevice("RECEIPT", 0, 0, true, "", "");
        var plan = ReceiptOutputs.Create(posting, device, paper: true, drawer: false, paperBytes: "RECEIPT\n"u8.ToArray(), savedInQueue: true);

        // The first claim wins. A second claim of the same plan returns false rather than printing
        // twice.
        Assert.True(store.TryBeginReceiptOutput(plan));
        Assert.False(store.TryBeginReceiptOutput(plan));
        Assert.Equal(ReceiptOutputState.Started, store.ReadReceiptOutput(saleId, ReceiptOutputChannel.Receipt)!.State);
        // A job id of 0 is refused. Confirming 7 again is a replay, while 8 conflicts with the
        // recorded job.
        Assert.Throws<ArgumentException>(() => store.ConfirmReceiptOutput(plan, 0));
        store.ConfirmReceiptOutput(plan, 7);
        store.ConfirmReceiptOutput(plan, 7);
        Assert.Throws<SaleConflictException>(() => store.ConfirmReceiptOutput(plan, 8));
        var output = store.ReadReceiptOutput(saleId, ReceiptOutputChannel.Receipt)!;
        Assert.Equal((ReceiptOutputState.Spooled, 7u), (output.State, output.JobId));

        // The drawer has its own channel and its own single claim.
        var drawerPlan = new ReceiptOutputPlan(saleId, posting.Receipt.TargetId, posting.Receipt.Invoice, device,
            [.. ReceiptDeviceCommands.Drawer(device)], false, true, ReceiptOutputChannel.CashDrawer);
        Assert.True(store.TryBeginReceiptOutput(drawerPlan));
        Assert.False(store.TryBeginReceiptOutput(drawerPlan));
        // A sale with no output reads as null, not as an error.
        Assert.Null(store.ReadReceiptOutput(Guid.NewGuid(), ReceiptOutputChannel.Receipt));
    }

    [Fact]
    public void PostingAndDeliveryLeasesAreExclusive()
    {
        using var folder = new TempFolder();
        var store = new SqliteSaleStore(folder.File("station.sqlite"));
        // While a posting lease is held, a second one is refused. After disposal it can be taken
        // again.
        using (store.AcquirePostingLease())
            Assert.Throws<SaleConflictException>(() => store.AcquirePostingLease());
        store.AcquirePostingLease().Dispose();
        using (store.AcquireSaleDeliveryLease())
            Assert.ThrowsAny<IOException>(() => store.AcquireSaleDeliveryLease());
    }
}
