/*
 * Exercises SqliteSaleStore together with CartSession: an open sale persisting across store
 * instances, completion into the completed, finalized and archived reads, the revision rules of
 * Commit, and suspending and recalling sales. Each test works on a fresh database file in its own
 * temp folder.
 */
using OblaRo.Core;

namespace OblaRo.Storage.Tests;

public sealed class SaleJobTests
{
    [Fact]
    public async Task SaleIsSavedCompletedAndReadBack()
    {
        using var folder = new TempFolder();
        var path = folder.File("station.sqlite");
        var store = new SqliteSaleStore(path);
        // Bread is added with tax 0, so only the milk line is taxed in the totals checked below.
        var session = await Shop.PracticeSale(store, 3, 5, Shop.Item(11, "MILK", 2.50m), Shop.Item(12, "BREAD", 3.00m, tax: 0));

        // The open sale survives a new store instance over the same file.
        var reopened = new SqliteSaleStore(path).LoadOrCreate(3, 5, Shop.Rates);
        Assert.Equal(session.Current.Header.SaleId, reopened.Header.SaleId);
        Assert.Equal(["MILK", "BREAD"], reopened.Lines.Select(x => x.Descrip));

        var saleId = session.Current.Header.SaleId;
        // The read window starts a minute back and ends a minute ahead so the completion time
        // falls inside it.
        var before = DateTimeOffset.UtcNow.AddMinutes(-1);
        await session.AcceptCashAsync(Guid.NewGuid(), 10m);
        Assert.Equal("CashSettled", session.Current.Header.Status);
        // Settling with 10 in cash leaves the sale CashSettled; starting the next sale gives a new
        // id and no lines.
        await session.StartNextCashSaleAsync();
        Assert.NotEqual(saleId, session.Current.Header.SaleId);
        Assert.Empty(session.Current.Lines);

        var completed = Assert.Single(store.ReadCompleted(3, before, DateTimeOffset.UtcNow.AddMinutes(1)));
        Assert.Equal(saleId, completed.Header.SaleId);
        var totals = CompletedSale.Read(completed).Totals;
        // The item prices sum to 5.50; the remaining 0.18 comes from the rates applied to the
        // taxed milk line.
        Assert.Equal(5.68m, totals.Total);
        Assert.Equal(saleId, store.ReadFinalization(saleId)!.Snapshot.Header.SaleId);
        Assert.Equal(saleId, store.ReadArchived(saleId)!.Header.SaleId);
        // Completed sales are read per station id, so id 4 sees none of station 3's.
        Assert.Empty(store.ReadCompleted(4, before, DateTimeOffset.UtcNow.AddMinutes(1)));
    }

    [Fact]
    public async Task CommitsMustFollowTheStoredRevision()
    {
        using var folder = new TempFolder();
        var store = new SqliteSaleStore(folder.File("station.sqlite"));
        var session = await Shop.PracticeSale(store, 3, 5, Shop.Item(11, "MILK", 2.50m));
        var current = session.Current;
        // A valid commit moves the revision by exactly one from the stored snapshot.
        var next = current with { Header = current.Header with { Revision = current.Header.Revision + 1 } };
        var operation = Guid.NewGuid();
        store.Commit(current, next, operation);
        // The same operation with the same content is a retry; with other content it is refused.
        store.Commit(current, next, operation);
        var other = next with { Lines = [] };
        Assert.Throws<SaleConflictException>(() => store.Commit(current, other, operation));
        // A stale snapshot cannot overwrite the saved one, and revisions move by exactly one.
        Assert.Throws<SaleConflictException>(() => store.Commit(current, next, Guid.NewGuid()));
        // Committing next onto next does not advance the revision and is rejected as an argument
        // error.
        Assert.Throws<ArgumentException>(() => store.Commit(next, next, Guid.NewGuid()));
    }

    [Fact]
    public async Task SuspendedSaleIsRecalledIntoTheEmptySale()
    {
        using var folder = new TempFolder();
        var store = new SqliteSaleStore(folder.File("station.sqlite"));
        var session = await Shop.PracticeSale(store, 3, 5, Shop.Item(11, "MILK", 2.50m));
        var held = await session.SuspendAsync("table four");
        Assert.Empty(session.Current.Lines);
        // The hold's name is stored upper-cased.
        Assert.Equal(["TABLE FOUR"], (await session.ListSuspendedAsync()).Select(x => x.Name));
        Assert.Equal(held.Id, (await session.FindSuspendedAsync(held.Reference))!.Id);

        // A second hold cannot take a name that is still open.
        await session.ScanAsync(Shop.Item(12, "BREAD", 3m), false);
        // Names are compared without case, so "Table Four" clashes with the open hold; recall is
        // refused while the sale holds BREAD.
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.SuspendAsync("Table Four"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.RecallAsync(held.Id));

        // An unnamed hold is listed under its reference.
        var unnamed = await session.SuspendAsync(null!);
        Assert.Equal(unnamed.Reference, unnamed.Name);
        await session.RecallAsync(held.Id);
        Assert.Equal(["MILK"], session.Current.Lines.Select(x => x.Descrip));
        Assert.Equal([unnamed.Id], store.ListSuspended(3).Select(x => x.Id));
        // Recalling the same hold into the same sale again is a retry that returns that sale.
        var replay = store.Recall(session.Current with { Lines = [] }, held.Id);
        Assert.Equal(session.Current.Header, replay.Header);
    }
}
