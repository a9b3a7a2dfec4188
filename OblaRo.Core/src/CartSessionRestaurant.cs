/*
 * Restaurant areas, tables, checks and gratuity settings, delegated to the store's
 * IRestaurantSaleStore capability. Listing and creating areas or tables run without the gate. Area
 * updates and deletes hold the gate but leave Current alone, while table, guest and check changes
 * replace Current with the store's result. The gratuity policy is kept in a field and written into
 * the header only while the sale is untouched.
 */
namespace OblaRo.Core;

public sealed partial class CartSession
{
    /// <summary>
    /// Like OrderStore, this is evaluated inside the task, so a missing capability faults the
    /// returned task.
    /// </summary>
    private IRestaurantSaleStore RestaurantStore =>
        store as IRestaurantSaleStore ?? throw new NotSupportedException("Restaurant checks are unavailable.");

    public Task<IReadOnlyList<RestaurantArea>> ListRestaurantAreasAsync()
    {
        int station = Current.Header.Station;
        return Task.Run(() => RestaurantStore.ListRestaurantAreas(station));
    }

    public Task<RestaurantArea> CreateRestaurantAreaAsync(string name)
    {
        int station = Current.Header.Station;
        return Task.Run(() => RestaurantStore.CreateRestaurantArea(station, name));
    }

    public Task<IReadOnlyList<RestaurantTable>> ListRestaurantTablesAsync()
    {
        int station = Current.Header.Station;
        return Task.Run(() => RestaurantStore.ListRestaurantTables(station));
    }

    public Task<RestaurantTable> CreateRestaurantTableAsync(string areaId, string name, int seats)
    {
        int station = Current.Header.Station;
        return Task.Run(() => RestaurantStore.CreateRestaurantTable(station, areaId, name, seats));
    }

    /// <summary>
    /// Holds the gate so the update does not overlap a sale transition, though Current is not
    /// changed.
    /// </summary>
    public async Task UpdateRestaurantAreaAsync(RestaurantArea area, string name)
    {
        await gate.WaitAsync();
        try
        {
            int station = Current.Header.Station;
            await Task.Run(() => RestaurantStore.UpdateRestaurantArea(station, area, name));
        }
        finally { gate.Release(); }
    }

    public async Task DeleteRestaurantAreaAsync(RestaurantArea area)
    {
        await gate.WaitAsync();
        try
        {
            int station = Current.Header.Station;
            await Task.Run(() => RestaurantStore.DeleteRestaurantArea(station, area));
        }
        finally { gate.Release(); }
    }

    public Task ChangeRestaurantTableAsync(RestaurantTable expected, RestaurantTable replacement) =>
        ChangeRestaurantAsync(previous => RestaurantStore.ChangeRestaurantTable(previous, expected, replacement));

    public Task<IReadOnlyList<RestaurantCheckSummary>> ListRestaurantChecksAsync()
    {
        int station = Current.Header.Station;
        return Task.Run(() => RestaurantStore.ListRestaurantChecks(station));
    }

    /// <summary>
    /// Applies the stored gratuity policy before binding; the two steps take the gate separately.
    /// </summary>
    public async Task BindRestaurantTableAsync(RestaurantTable table, string checkName)
    {
        await ConfigureRestaurantGratuityAsync(restaurantGratuityPolicy);
        await ChangeRestaurantAsync(previous => RestaurantStore.BindRestaurantTable(previous, table, checkName));
    }

    public Task AssignRestaurantGuestAsync(Guid lineId, int guest) =>
        ChangeRestaurantAsync(previous => RestaurantStore.AssignRestaurantGuest(previous, lineId, guest));

    public Task<NamedOrderSummary> MoveRestaurantLineAsync(Guid lineId, RestaurantTable table, NamedOrderLink target = null) =>
        ChangeOrderAsync(previous => RestaurantStore.MoveRestaurantLine(previous, lineId, table, target));

    public Task<NamedOrderSummary> SaveRestaurantCheckAsync() => SaveRestaurantCheckAsync(false);

    /// <summary>
    /// The check must be holdable and bound to a table. It is saved under its existing order name
    /// or one derived from the SaleId, and the kitchen path needs INamedKitchenOrderStore.
    /// </summary>
    public Task<NamedOrderSummary> SaveRestaurantCheckAsync(bool sendToKitchen)
    {
        return ChangeOrderAsync(previous =>
        {
            RestaurantRules.RequireHoldable(previous);
            if (previous.Header.Restaurant is null) throw new InvalidOperationException("Assign this check to a table first.");
            var name = previous.Header.Order?.Name ?? RestaurantRules.InternalOrderName(previous.Header.SaleId);
            if (!sendToKitchen)
                return OrderStore.SaveOrder(previous, name);
            return (OrderStore as INamedKitchenOrderStore ?? throw new NotSupportedException("Kitchen submission is unavailable."))
                .SaveOrderForKitchen(previous, name);
        });
    }

    /// <summary>
    /// Assigns whatever the store returns, with no no-op test or Commit call here.
    /// </summary>
    private async Task ChangeRestaurantAsync(Func<SaleSnapshot, SaleSnapshot> change)
    {
        await gate.WaitAsync();
        try
        {
            var previous = Current;
            Current = await Task.Run(() => change(previous));
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Sets the policy for later bindings without the gate; Volatile.Write publishes the new
    /// reference to other threads.
    /// </summary>
    public void ConfigureNextRestaurantGratuity(RestaurantGratuityPolicy policy)
    {
        RestaurantGratuity.Validate(policy);
        Volatile.Write(ref restaurantGratuityPolicy, policy);
    }

    public async Task ConfigureRestaurantGratuityAsync(RestaurantGratuityPolicy policy)
    {
        RestaurantGratuity.Validate(policy);
        await gate.WaitAsync();
        try
        {
            var previous = Current;
            // The header changes only on an empty Open sale with no tender, Jalrera or cash
            // entries, no order or receipt origin and a different policy. The field is updated
            // whenever validation passes.
            if (previous.Lines.Count == 0 && previous.Header.Status == "Open" &&
                previous.Header.Tenders?.Entries.Count is not > 0 && previous.Header.JalreraPayments?.Count is not > 0 &&
                previous.Header.Cash?.Entries.Count is not > 0 && previous.Header.Order is null &&
                previous.Header.ReceiptOrigin is null && previous.Header.RestaurantGratuity != policy)
            {
                var next = previous with
                {
                    Header = previous.Header with
                    {
                        Revision = checked(previous.Header.Revision + 1),
                        RestaurantGratuity = policy
                    }
                };
                await Task.Run(() => store.Commit(previous, next, Guid.NewGuid()));
                Current = next;
            }
            restaurantGratuityPolicy = policy;
        }
        finally { gate.Release(); }
    }
}
