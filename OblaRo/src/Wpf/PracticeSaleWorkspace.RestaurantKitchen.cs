/*
 * Tracks which sale lines have been sent to the kitchen and refuses changes to them. The refresh
 * method fills RestaurantKitchenSentLineIds and sets the ready flag when it can read the store,
 * and only records a failure when it cannot. The Require methods query the store for a set of line
 * ids and throw when any of them was sent or the read fails, so a change to existing items is
 * refused whenever send history cannot be confirmed.
 */
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed partial class PracticeSaleWorkspace
{
    /// <summary>
    /// Becomes true only after the restaurant session has loaded its original kitchen
    /// send journal. A false value keeps the sale uninterrupted while turning off
    /// only actions that could make the kitchen ticket history incomplete.
    /// </summary>
    internal bool RestaurantKitchenVoidProtectionReady { get; private set; }

    private async Task RefreshRestaurantKitchenProtectionAsync(SaleSnapshot snapshot)
    {
        // The flag is cleared first, so a failed read leaves it false rather than keeping a value
        // from an earlier snapshot.
        RestaurantKitchenVoidProtectionReady = false;
        try
        {
            RestaurantKitchenSentLineIds = await Task.Run(() => (_store ??
                throw new InvalidOperationException("The local sale journal is unavailable."))
                .ReadRestaurantKitchenSentLineIds(
                    snapshot.Header.Station,
                    snapshot.Lines.Select(x => x.LineId)));
            RestaurantKitchenVoidProtectionReady = true;
        }
        catch (Exception exception)
        {
            // The failure is recorded but not rethrown, so the surrounding read still returns its
            // view.
            RecordSaleFailure(
                "restaurant.kitchen-void-history",
                exception,
                "Kitchen Send history is unavailable; existing-item changes remain " +
                "unavailable while new items and payment continue.",
                saleId: snapshot.Header.SaleId);
        }
    }

    private Task RequireRestaurantVoidNotSentAsync(SaleSnapshot snapshot, Guid lineId)
    {
        return RequireRestaurantLineNotSentAsync(snapshot, lineId);
    }

    private Task RequireRestaurantLineNotSentAsync(
        SaleSnapshot snapshot,
        Guid lineId)
    {
        if (_original?.Installation.Restaurant != true)
            return Task.CompletedTask;
        // The check covers the whole group that RestaurantRules.Group returns for the line, so one
        // sent member locks every line in that group.
        return RequireRestaurantItemsNotSentAsync(
            snapshot,
            RestaurantRules.Group(snapshot, lineId));
    }

    private Task RequireRestaurantAllItemsNotSentAsync(SaleSnapshot snapshot)
    {
        return RequireRestaurantItemsNotSentAsync(
            snapshot,
            snapshot.Lines.Select(x => x.LineId));
    }

    private async Task RequireRestaurantItemsNotSentAsync(
        SaleSnapshot snapshot,
        IEnumerable<Guid> lineIds)
    {
        if (_original?.Installation.Restaurant != true)
            return;
        // Empty ids are dropped and duplicates removed; if nothing is left, the store is not read.
        var family = lineIds.Where(x => x != Guid.Empty).Distinct().ToArray();
        if (family.Length == 0)
            return;
        IReadOnlySet<Guid> sent;
        try
        {
            sent = await Task.Run(() => (_store ??
                throw new InvalidOperationException("The local sale journal is unavailable."))
                .ReadRestaurantKitchenSentLineIds(
                    snapshot.Header.Station,
                    family));
        }
        catch (Exception exception)
        {
            RecordSaleFailure(
                "restaurant.kitchen-void-history",
                exception,
                "An item change was not applied because original kitchen Send evidence could not be verified.",
                saleId: snapshot.Header.SaleId);
            // Unlike the refresh, a failed read here is rethrown, so the requested change is
            // refused.
            throw new InvalidOperationException(
                "Kitchen send history could not be verified. Existing items were not changed.",
                exception);
        }
        // Any single sent id among the checked lines blocks the whole change.
        if (sent.Count > 0)
        {
            throw new InvalidOperationException(
                "Items already sent to the kitchen are locked and cannot be changed.");
        }
    }
}
