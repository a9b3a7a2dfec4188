using OblaRo.Core;

namespace OblaRo.Storage.Tests;

public sealed class PracticeJobTests
{
    [Fact]
    public async Task NamedOrderIsSavedListedAndRecalled()
    {
        using var folder = new TempFolder();
        var store = new SqliteSaleStore(folder.File("station.sqlite"));
        var session = await Shop.PracticeSale(store, 3, 5, Shop.Item(11, "MILK", 2.50m));
        // The name is given in lower case and listed upper case, and saving empties the current
        // sale.
        var saved = await session.SaveOrderAsync("smith");
        Assert.Empty(session.Current.Lines);
        var listed = Assert.Single(await session.ListOrdersAsync());
        Assert.Equal((saved.Order, "SMITH", 1), (listed.Order, listed.Order.Name, listed.ItemCount));
        Assert.Equal(["MILK"], (await session.ReadOrderAsync(listed.Order)).Lines.Select(x => x.Descrip));

        // Items rung up later can be added to the saved order.
        await session.ScanAsync(Shop.Item(12, "BREAD", 3m), false);
        var appended = await session.AppendToOrderAsync(listed.Order);
        // The count of 2 is MILK plus BREAD; appending produces a newer version, so the listed
        // copy goes stale.
        Assert.Equal(2, appended.ItemCount);
        Assert.Empty(session.Current.Lines);
        // A stale version of the order is refused.
        await Assert.ThrowsAsync<SaleConflictException>(() => session.RecallOrderAsync(listed.Order));

        await session.OpenOrderAsync(appended.Order);
        Assert.Equal(["MILK", "BREAD"], session.Current.Lines.Select(x => x.Descrip));
        Assert.NotNull(session.Current.Header.Order);
        // An order in use cannot be suspended as a plain sale.
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.SuspendAsync("X"));
    }

    [Fact]
    public async Task PracticeRegisterOpensCountsCashOutAndCloses()
    {
        using var folder = new TempFolder();
        var store = new SqliteSaleStore(folder.File("station.sqlite"));
        var session = await Shop.PracticeSale(store, 3, 5, Shop.Item(11, "MILK", 2.50m));
        // The opening cash is 50 for station 3, register 5; only one opening is accepted while it
        // stays open.
        var opened = store.SetOpeningCash(new OpeningCashCommand(Guid.NewGuid(), 3, 5, null, 0, 50m));
        Assert.Equal(opened.Id, store.ReadOpenRegister(3, 5)!.Id);
        Assert.Throws<SaleConflictException>(() => store.SetOpeningCash(new OpeningCashCommand(Guid.NewGuid(), 3, 5, null, 0, 60m)));

        await session.AcceptCashAsync(Guid.NewGuid(), 5m);
        await session.StartNextCashSaleAsync();
        var cashOut = store.RecordPracticeCashOut(new CashOutRequest(Guid.NewGuid(), 3, 5, 20m));
        // The same operation id with another amount is refused, and so is a cash out for 3, 6,
        // where nothing was opened.
        Assert.Throws<SaleConflictException>(() => store.RecordPracticeCashOut(cashOut.Request with { Amount = 21m }));
        Assert.Throws<SaleConflictException>(() => store.RecordPracticeCashOut(new CashOutRequest(Guid.NewGuid(), 3, 6, 1m)));

        var register = store.ReadOpenRegister(3, 5)!;
        // 32.68 counted is 50 opening plus the 2.68 sale, less the 20 cash out.
        var report = store.CloseRegister(new CloseRegisterCommand(Guid.NewGuid(), register.Id, register.Revision, 32.68m));
        Assert.Single(report.Journal.Sales);
        Assert.Equal(20m, report.CashOut);
        Assert.Null(store.ReadOpenRegister(3, 5));
        Assert.Equal([register.Id], store.ListRegisters(3, 5).Select(x => x.Id));
        // Once closed, the same revision cannot close it again.
        Assert.Throws<SaleConflictException>(() => store.CloseRegister(new CloseRegisterCommand(Guid.NewGuid(), register.Id, register.Revision, 1m)));
    }
}
