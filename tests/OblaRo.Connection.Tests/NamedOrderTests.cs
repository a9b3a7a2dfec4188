namespace OblaRo.Connection.Tests;

/// <summary>
/// Each test gets fresh databases holding item 1, MILK, at 2.50 with 10 in stock.
/// </summary>
public sealed class NamedOrderTests : IAsyncLifetime
{
    readonly FirebirdDatabases databases = new();
    public async Task InitializeAsync()
    {
        await databases.InitializeAsync();
        await Store.SeedAsync(databases);
        await Store.AddItemAsync(databases, 1, "000000000017", "MILK", 2.50m, 10m);
    }
    public Task DisposeAsync() => databases.DisposeAsync();

    async Task<LegacyOrderSaveCommand> NewOrderAsync(FirebirdSaleGateway gateway, string name, bool kiosk)
    {
        // The order number is reserved by name before the sale is built. Two commands for the same
        // name therefore carry different numbers.
        var number = await gateway.ReserveNamedOrderNumberAsync(name, default);
        var sale = await Sales.OpenSaleAsync(databases, ("000000000017", 2m));
        // Only the kiosk flag differs between the two kinds of order.
        if (kiosk) sale = sale with { Header = sale.Header with { KioskOrder = true } };
        var now = DateTime.Now;
        return new LegacyOrderSaveCommand(Guid.NewGuid(), sale, DateTimeOffset.Now)
        {
            NewOrder = new LegacyNamedOrderOrigin(gateway.TargetId, name, number, DateOnly.FromDateTime(now),
                now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), new string('0', 64), 1)
        };
    }

    [Fact]
    public async Task A_named_order_is_saved_and_read_back()
    {
        var gateway = Store.Gateway(databases);
        var command = await NewOrderAsync(gateway, "TABLE 4", kiosk: false);
        var saved = await gateway.SaveNamedOrderAsync(command);
        Assert.Equal(1, saved.Rows);
        // Saving the same command again changes nothing.
        Assert.Equal(saved, await gateway.SaveNamedOrderAsync(command));
        var order = await gateway.ReadNamedOrderAsync("TABLE 4");
        Assert.Equal(saved, order.Origin);
        Assert.Equal(2m, Assert.Single(order.Lines).Cant);
        Assert.Contains(await gateway.ReadNamedOrdersAsync(), x => x.Name == "TABLE 4");
    }

    [Fact]
    public async Task A_kiosk_order_keeps_its_snapshot()
    {
        var gateway = Store.Gateway(databases);
        // The kiosk table must exist before saving. The snapshot is stored in GALAXY_KIOSK_ORDER
        // under the order name.
        await gateway.EnsureKioskOrderSchemaAsync();
        var command = await NewOrderAsync(gateway, "KIOSK 9", kiosk: true);
        await gateway.SaveNamedOrderAsync(command);
        var order = await gateway.ReadNamedOrderAsync("KIOSK 9");
        Assert.NotNull(order.KioskSnapshot);
        Assert.Equal(1, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COUNT(*) FROM GALAXY_KIOSK_ORDER WHERE ORDER_NAME='KIOSK 9'")));
    }

    [Fact]
    public async Task A_new_order_may_not_reuse_a_held_name()
    {
        var gateway = Store.Gateway(databases);
        await gateway.SaveNamedOrderAsync(await NewOrderAsync(gateway, "TABLE 4", kiosk: false));
        // The second command has a new id and a new number but the same name. It is refused, and
        // NTABLE keeps a single row.
        await Assert.ThrowsAsync<SaleConflictException>(async () => await gateway.SaveNamedOrderAsync(await NewOrderAsync(gateway, "TABLE 4", kiosk: false)));
        Assert.Equal(1, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COUNT(*) FROM NTABLE")));
    }
}
