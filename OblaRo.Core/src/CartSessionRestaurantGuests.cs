/*
 * Guest-level operations on restaurant checks through the store's guest payment and selection
 * capabilities. Changes run through the gated restaurant or order paths. The readiness and list
 * queries read a snapshot without the gate and, when the capability is missing, answer with a
 * not-ready result or an empty list instead of throwing.
 */
namespace OblaRo.Core;

public sealed partial class CartSession
{
    /// <summary>
    /// The capability test sits inside the callback, so a missing capability throws under the gate
    /// and leaves Current unchanged.
    /// </summary>
    public Task RenameRestaurantGuestAsync(int guest, string name) => ChangeRestaurantAsync(previous =>
        (store as IRestaurantGuestPaymentStore ?? throw new NotSupportedException("Guest names are unavailable."))
        .RenameRestaurantGuest(previous, guest, name));

    public Task CancelRestaurantGuestChecksAsync() => ChangeRestaurantAsync(previous =>
        (store as IRestaurantGuestPaymentStore ?? throw new NotSupportedException("Separate Guest checks are unavailable."))
        .CancelRestaurantGuestChecks(previous));

    public Task<RestaurantGuestCancelReadiness> GetRestaurantGuestCancelReadinessAsync()
    {
        SaleSnapshot current = Current;
        return Task.Run(() => store is IRestaurantGuestPaymentStore guests
            ? guests.GetRestaurantGuestCancelReadiness(current)
            : new RestaurantGuestCancelReadiness(false, "Separate Guest checks are unavailable."));
    }

    public Task SplitRestaurantGuestChecksAsync(int? selectedGuest = null) => ChangeRestaurantAsync(previous =>
        (store as IRestaurantGuestPaymentStore ?? throw new NotSupportedException("Separate Guest checks are unavailable."))
        .SplitRestaurantGuestChecks(previous, selectedGuest));

    public Task<IReadOnlyList<RestaurantGuestPaymentCheck>> ListRestaurantGuestChecksAsync()
    {
        SaleSnapshot current = Current;
        return Task.Run(() => store is IRestaurantGuestPaymentStore guests
            ? guests.ListRestaurantGuestChecks(current)
            : Array.Empty<RestaurantGuestPaymentCheck>());
    }

    public Task<NamedOrderSummary> SelectRestaurantGuestCheckAsync(NamedOrderLink target, RestaurantGuestPaymentGroup group) =>
        ChangeOrderAsync(previous => (store as IRestaurantGuestSelectionStore
            ?? throw new NotSupportedException("Guest selection is unavailable."))
            .SelectRestaurantGuestCheck(previous, target, group));

    /// <summary>
    /// Queries a copy of Current carrying the validated group; the copy is never stored, so the
    /// sale itself is not regrouped.
    /// </summary>
    public Task<IReadOnlyList<RestaurantGuestPaymentCheck>> ReadRestaurantGuestOverviewAsync(RestaurantGuestPaymentGroup group)
    {
        RestaurantGuestPaymentGroups.Validate(group);
        SaleSnapshot current = Current;
        SaleSnapshot view = current with { Header = current.Header with { GuestPaymentGroup = group } };
        return Task.Run(() => store is IRestaurantGuestPaymentStore guests
            ? guests.ListRestaurantGuestChecks(view)
            : Array.Empty<RestaurantGuestPaymentCheck>());
    }
}
