/*
 * Named-order operations, delegated to the store's INamedOrderStore capability. Reads capture the
 * station and run on the thread pool without the gate. Changes go through ChangeOrderAsync, where
 * the store returns both the new Current and the order summary.
 */
namespace OblaRo.Core;

public sealed partial class CartSession
{
    /// <summary>
    /// Evaluated inside each task, so a missing capability faults the returned task instead of
    /// throwing synchronously.
    /// </summary>
    private INamedOrderStore OrderStore =>
        store as INamedOrderStore ?? throw new NotSupportedException("Named orders are unavailable.");

    public Task<IReadOnlyList<NamedOrderSummary>> ListOrdersAsync()
    {
        var station = Current.Header.Station;
        return Task.Run(() => OrderStore.ListOrders(station));
    }

    public Task<SaleSnapshot> ReadOrderAsync(NamedOrderLink order)
    {
        var station = Current.Header.Station;
        return Task.Run(() => OrderStore.ReadOrder(station, order.Id, order.Version));
    }

    public Task<NamedOrderSummary> SaveOrderAsync(string name = null) =>
        ChangeOrderAsync(previous => OrderStore.SaveOrder(previous, name));

    public Task<NamedOrderSummary> OpenOrderAsync(NamedOrderLink order) =>
        ChangeOrderAsync(previous => OrderStore.OpenOrder(previous, order.Id, order.Version));

    public Task<NamedOrderSummary> RecallOrderAsync(NamedOrderLink order) =>
        ChangeOrderAsync(previous => OrderStore.RecallOrder(previous, order.Id, order.Version));

    public Task<NamedOrderSummary> AppendToOrderAsync(NamedOrderLink order) =>
        ChangeOrderAsync(previous => OrderStore.AppendToOrder(previous, order.Id, order.Version));

    /// <summary>
    /// No Commit call: the store's snapshot is assigned as Current and its summary returned.
    /// </summary>
    private async Task<NamedOrderSummary> ChangeOrderAsync(Func<SaleSnapshot, NamedOrderResult> change)
    {
        await gate.WaitAsync();
        try
        {
            var previous = Current;
            var result = await Task.Run(() => change(previous));
            Current = result.Current;
            return result.Order;
        }
        finally { gate.Release(); }
    }
}
