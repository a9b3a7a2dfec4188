using OblaRo.Core;

namespace OblaRo.Storage.Tests;

public sealed class RestaurantJobTests
{
    /// <summary>
    /// Sets up station 3, register 5 with one area, Patio, and two tables, T1 (4) and T2 (2).
    /// </summary>
    private static async Task<(SqliteSaleStore Store, CartSession Session, RestaurantTable Table, RestaurantTable Other)> Floor(TempFolder folder)
    {
        var store = new SqliteSaleStore(folder.File("station.sqlite"));
        var session = new CartSession(store, store.LoadOrCreate(3, 5, Shop.Rates));
        var area = await session.CreateRestaurantAreaAsync("Patio");
        var table = await session.CreateRestaurantTableAsync(area.Id, "T1", 4);
        var other = await session.CreateRestaurantTableAsync(area.Id, "T2", 2);
        return (store, session, table, other);
    }

    [Fact]
    public async Task AreasAndTablesAreKeptPerStation()
    {
        using var folder = new TempFolder();
        var (store, session, table, _) = await Floor(folder);
        var area = Assert.Single(await session.ListRestaurantAreasAsync());
        Assert.Equal(["T1", "T2"], (await session.ListRestaurantTablesAsync()).Select(x => x.Name).Order());
        // "PATIO" clashes with the existing "Patio", so area names are compared without case.
        Assert.Throws<InvalidOperationException>(() => store.CreateRestaurantArea(3, "PATIO"));
        // 0 is refused for the table's last argument.
        Assert.Throws<ArgumentException>(() => store.CreateRestaurantTable(3, area.Id, "T3", 0));
        // Station 4 does not see station 3's areas.
        Assert.DoesNotContain(store.ListRestaurantAreas(4), x => x.Id == area.Id);

        await session.UpdateRestaurantAreaAsync(area, "Terrace");
        Assert.Equal("Terrace", Assert.Single(store.ListRestaurantAreas(3)).Name);
        // A stale copy of the area is refused.
        Assert.Throws<SaleConflictException>(() => store.UpdateRestaurantArea(3, area, "Garden"));
        Assert.Equal(table.AreaId, area.Id);
    }

    [Fact]
    public async Task CheckIsBoundSplitByGuestSavedAndPrintedForTheKitchen()
    {
        using var folder = new TempFolder();
        var (store, session, table, _) = await Floor(folder);
        // Kitchen 1 routes these items to the kitchen ticket.
        var soup = Shop.Item(21, "SOUP", 4.00m) with { Kitchen = 1 };
        var steak = Shop.Item(22, "STEAK", 12.00m) with { Kitchen = 1 };
        await session.ScanAsync(soup, false);
        await session.ScanAsync(steak, false);
        await session.BindRestaurantTableAsync(table, "Smith");
        Assert.Equal(("T1", "Smith"), (session.Current.Header.Restaurant!.TableName, session.Current.Header.Restaurant.CheckName));

        var steakLine = session.Current.Lines.Single(x => x.Descrip == "STEAK").LineId;
        await session.AssignRestaurantGuestAsync(steakLine, 2);
        Assert.Equal(2, session.Current.Lines.Single(x => x.LineId == steakLine).RestaurantGuest);
        // Moving the guest's products inside the same check keeps them on this check.
        await session.TransferRestaurantItemsAsync(new RestaurantSplitSelection(null!, steakLine, null),
            new RestaurantSplitDestination(true, null!, null, 3));
        Assert.Equal(3, session.Current.Lines.Single(x => x.LineId == steakLine).RestaurantGuest);

        var saved = await session.SaveRestaurantCheckAsync(sendToKitchen: true);
        Assert.Empty(session.Current.Lines);
        var check = Assert.Single(await session.ListRestaurantChecksAsync());
        // The saved check keeps both lines and the bound check name.
        Assert.Equal((saved.Order.Id, "Smith", 2), (check.Order.Id, check.Restaurant.CheckName, check.ItemCount));

        // Saving for the kitchen queued one ticket for the new lines; it is printed once.
        Assert.Equal("Kitchen printer: queued · Waiting for connection", store.ReadRestaurantPrintNotice(3));
        var work = Assert.Single(store.ReadRestaurantPrintWork(3, 20));
        Assert.Equal(["SOUP", "STEAK"], work.Sale.Lines.Select(x => x.Descrip));
        var device = new ReceiptDevice("KITCHEN", 0, 0, true, "", "");
        // Only one claim of the work item succeeds, so the ticket is sent once.
        Assert.True(store.BeginRestaurantPrint(work, Shop.Target, device, [1, 2, 3]));
        Assert.False(store.BeginRestaurantPrint(work, Shop.Target, device, [1, 2, 3]));
        // Finishing with job 41 removes the work. The notice reports that the data was accepted,
        // not that paper was printed.
        store.FinishRestaurantPrint(work.Id, "Accepted", 41);
        Assert.Empty(store.ReadRestaurantPrintWork(3, 20));
        Assert.Equal("Kitchen printer: data accepted · Paper output not confirmed", store.ReadRestaurantPrintNotice(3));
        // A job id of 0 is refused.
        Assert.Throws<ArgumentException>(() => store.FinishRestaurantPrint(work.Id, "Accepted", 0));

        // Reopening the check and sending again prints nothing twice.
        await session.OpenOrderAsync(check.Order);
        Assert.Equal(2, session.Current.Lines.Count);
        // Lines already printed are remembered with the check, so reopening leaves nothing
        // unprinted.
        Assert.Empty(store.UnprintedRestaurantKitchen(session.Current, KitchenRoute.First).Lines);
    }

    [Fact]
    public async Task ItemsAreTransferredToANewCheckOnAnotherTable()
    {
        using var folder = new TempFolder();
        var (store, session, table, other) = await Floor(folder);
        await session.ScanAsync(Shop.Item(21, "SOUP", 4.00m), false);
        await session.ScanAsync(Shop.Item(22, "STEAK", 12.00m), false);
        await session.BindRestaurantTableAsync(table, "Smith");
        var steak = session.Current.Lines.Single(x => x.Descrip == "STEAK").LineId;

        // false with another table and a name opens a new check there. SOUP stays on the current
        // sale.
        await session.TransferRestaurantItemsAsync(new RestaurantSplitSelection(null!, steak, null),
            new RestaurantSplitDestination(false, null!, other, null, "Jones"));
        Assert.Equal(["SOUP"], session.Current.Lines.Select(x => x.Descrip));
        var moved = Assert.Single(store.ListRestaurantChecks(3));
        Assert.Equal(("T2", "Jones", 1), (moved.Restaurant.TableName, moved.Restaurant.CheckName, moved.ItemCount));
        Assert.Equal(["STEAK"], store.ReadOrder(3, moved.Order.Id, moved.Order.Version).Lines.Select(x => x.Descrip));

        // One destination only, and a name only for a new check.
        await Assert.ThrowsAsync<ArgumentException>(() => session.TransferRestaurantItemsAsync(
            new RestaurantSplitSelection(null!, session.Current.Lines[0].LineId, null),
            new RestaurantSplitDestination(true, moved.Order, null, 1)));
        // A name with an existing order is refused, because names are only for new checks.
        await Assert.ThrowsAsync<ArgumentException>(() => session.TransferRestaurantItemsAsync(
            new RestaurantSplitSelection(null!, session.Current.Lines[0].LineId, null),
            new RestaurantSplitDestination(false, moved.Order, null, null, "Again")));
    }
}

public sealed class RestaurantGuestCheckTests
{
    [Fact]
    public async Task GuestsGetSeparateChecksAndAreCombinedAgain()
    {
        using var folder = new TempFolder();
        var store = new SqliteSaleStore(folder.File("station.sqlite"));
        var session = new CartSession(store, store.LoadOrCreate(3, 5, Shop.Rates));
        var area = await session.CreateRestaurantAreaAsync("Patio");
        var table = await session.CreateRestaurantTableAsync(area.Id, "T1", 4);
        await session.ScanAsync(Shop.Item(21, "SOUP", 4.00m), false);
        await session.ScanAsync(Shop.Item(22, "STEAK", 12.00m), false);
        await session.BindRestaurantTableAsync(table, "Smith");
        var saleId = session.Current.Header.SaleId;
        await session.AssignRestaurantGuestAsync(session.Current.Lines.Single(x => x.Descrip == "STEAK").LineId, 2);
        await session.RenameRestaurantGuestAsync(2, "Ann");

        // Splitting off guest 2 keeps the sale id. The current sale becomes that guest's check
        // with STEAK.
        await session.SplitRestaurantGuestChecksAsync(2);
        Assert.Equal(saleId, session.Current.Header.SaleId);
        Assert.Equal(["STEAK"], session.Current.Lines.Select(x => x.Descrip));
        Assert.Equal(2, session.Current.Header.GuestPaymentGroup!.Guest);
        var checks = await session.ListRestaurantGuestChecksAsync();
        Assert.Equal([(0, "Unpaid", false), (2, "Current", true)], checks.Select(x => (x.Guest, x.State, x.Current)));
        Assert.Equal("Ann", checks[1].GuestName);
        // The host's SOUP at 4.00 comes to 4.28 under the test rates.
        Assert.Equal(4.28m, checks[0].CashDue);

        // Splitting again, or a Guest without products, is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.SplitRestaurantGuestChecksAsync(null));

        // The cashier moves to the Host's check; the Guest's check is saved on the way.
        await session.SelectRestaurantGuestCheckAsync(checks[0].Order, session.Current.Header.GuestPaymentGroup!);
        Assert.Equal(["SOUP"], session.Current.Lines.Select(x => x.Descrip));
        Assert.Equal([(0, "Current"), (2, "Unpaid")], (await session.ListRestaurantGuestChecksAsync()).Select(x => (x.Guest, x.State)));

        // Cancelling combines every guest back into one sale with both lines.
        Assert.True((await session.GetRestaurantGuestCancelReadinessAsync()).CanCancel);
        await session.CancelRestaurantGuestChecksAsync();
        Assert.Null(session.Current.Header.GuestPaymentGroup);
        Assert.Equal(["SOUP", "STEAK"], session.Current.Lines.Select(x => x.Descrip).Order());
        Assert.Empty(await session.ListRestaurantGuestChecksAsync());
    }

    [Fact]
    public async Task SavedCheckIsSplitAndRestoredUnderItsOwnOrder()
    {
        using var folder = new TempFolder();
        var store = new SqliteSaleStore(folder.File("station.sqlite"));
        var session = new CartSession(store, store.LoadOrCreate(3, 5, Shop.Rates));
        var area = await session.CreateRestaurantAreaAsync("Patio");
        var table = await session.CreateRestaurantTableAsync(area.Id, "T1", 4);
        await session.ScanAsync(Shop.Item(21, "SOUP", 4.00m), false);
        await session.ScanAsync(Shop.Item(22, "STEAK", 12.00m), false);
        await session.BindRestaurantTableAsync(table, "Smith");
        await session.AssignRestaurantGuestAsync(session.Current.Lines.Single(x => x.Descrip == "STEAK").LineId, 1);
        var saved = await session.SaveRestaurantCheckAsync();
        await session.OpenOrderAsync(saved.Order);

        // With null, every guest is split off. The host keeps SOUP while guest 1 takes STEAK.
        await session.SplitRestaurantGuestChecksAsync(null);
        Assert.Equal(["SOUP"], session.Current.Lines.Select(x => x.Descrip));
        // While its Guests are separate, the original check is not listed as a check of its own.
        Assert.DoesNotContain(store.ListRestaurantChecks(3), x => x.Order.Id == saved.Order.Id);

        await session.CancelRestaurantGuestChecksAsync();
        // Cancelling brings back the saved order's id and both lines.
        Assert.Equal(saved.Order.Id, session.Current.Header.Order!.Id);
        Assert.Equal(2, session.Current.Lines.Count);
    }

    [Fact]
    public async Task SavedCheckReachesTheKitchenDisplayOnce()
    {
        using var folder = new TempFolder();
        var store = new SqliteSaleStore(folder.File("station.sqlite"));
        // The kitchen display destination is set for station 3 before the check is saved.
        store.SetKitchenDisplayDestination(3, "kds-front");
        Assert.Equal("kds-front", store.ReadKitchenDisplayDestination(3));
        var session = new CartSession(store, store.LoadOrCreate(3, 5, Shop.Rates));
        var area = await session.CreateRestaurantAreaAsync("Patio");
        var table = await session.CreateRestaurantTableAsync(area.Id, "T1", 4);
        await session.ScanAsync(Shop.Item(21, "SOUP", 4.00m) with { Kitchen = 1 }, false);
        await session.ScanAsync(Shop.Item(23, "WATER", 1.00m), false);
        await session.BindRestaurantTableAsync(table, "Smith");
        await session.SaveRestaurantCheckAsync(sendToKitchen: true);

        var source = Assert.Single(store.ReadKitchenSources(20));
        Assert.Equal(("kds-front", "Restaurant", false), (source.DestinationId, source.Source, source.Paid));
        // The snapshot carries both lines, including WATER, which has no kitchen route.
        Assert.Equal(2, source.Snapshot.Lines.Count);
        // A failed delivery stays due for a retry; a completed one leaves the queue.
        store.RecordKitchenSourceFailure(source.Id, "offline");
        Assert.Empty(store.ReadKitchenSources(20));
        store.CompleteKitchenSource(source.Id);
        // A terminal failure recorded after completion does not bring the source back.
        store.RecordKitchenSourceFailure(source.Id, "late", terminal: true);
        Assert.Empty(store.ReadKitchenSources(20));
    }
}
