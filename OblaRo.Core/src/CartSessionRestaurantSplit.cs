/*
 * Opens empty restaurant checks and moves saved items between checks through
 * IRestaurantSplitStore: creation returns an order summary via ChangeOrderAsync, while transfer
 * replaces Current via ChangeRestaurantAsync.
 */
namespace OblaRo.Core;

public sealed partial class CartSession
{
    public Task<NamedOrderSummary> CreateRestaurantCheckAsync(RestaurantTable table, string name) =>
        ChangeOrderAsync(previous => (store as IRestaurantSplitStore
            ?? throw new NotSupportedException("Opening an empty check is unavailable."))
            .CreateRestaurantCheck(previous, table, name));

    public Task TransferRestaurantItemsAsync(RestaurantSplitSelection selection, RestaurantSplitDestination destination) =>
        ChangeRestaurantAsync(previous => (store as IRestaurantSplitStore
            ?? throw new NotSupportedException("Moving saved check items is unavailable."))
            .TransferRestaurantItems(previous, selection, destination));
}
