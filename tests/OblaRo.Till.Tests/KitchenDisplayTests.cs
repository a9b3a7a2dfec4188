/*
 * Checks that an order delivered through the till's display connection reaches the test kitchen
 * host as one ticket and is recorded in that display's outbox, and that a submitted ticket the
 * kitchen has not started resolves to the New stage.
 */
using OblaRo.Kitchen;
using OblaRo.Kitchen.Tests;
using OblaRo.Wpf;

namespace OblaRo.Till.Tests;

public sealed class KitchenDisplayTests
{
    [Fact]
    public async Task AKitchenOrderReachesTheConfiguredDisplayThroughTheTillOutbox()
    {
        using var kds = new KitchenTestHost();
        var display = KitchenDisplayConnection.Create(kds.Endpoint, kds.StoreId, kds.Key);
        var folder = Path.GetDirectoryName(kds.DatabasePath)!;

        // The test expects a null result when delivery succeeds.
        Assert.Null(await display.DeliverAsync(folder,
            [KitchenTestHost.Order(kds.StoreId, "s1", "Unpaid", KitchenTestHost.Line("a", "Soup"))], default));

        Assert.Equal("Soup", Assert.Single(Assert.Single(kds.Store.ListTickets()).Items).Line.Name);
        // The outbox is a per-display SQLite file beside the kitchen database.
        var outbox = new KitchenStore(Path.Combine(folder, $"kds-{display.Id}.sqlite"), kds.StoreId);
        Assert.Equal("Delivered", Assert.Single(outbox.ReadDeliveryStatus()).Outcome);
    }

    [Fact]
    public void ATicketTheKitchenHasNotStartedShowsTheTableAsReceivedNotPreparing()
    {
        using var kds = new KitchenTestHost();
        var order = KitchenTestHost.Order(kds.StoreId, "s1", "Unpaid", KitchenTestHost.Line("a", "Soup"));
        kds.Store.Submit(order);

        Assert.Equal(KitchenStage.New, RestaurantKitchenProgress.Resolve([order], kds.Store.ListTickets()));
    }
}
