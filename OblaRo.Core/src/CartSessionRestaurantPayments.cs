/*
 * Restaurant split-payment settings and cancelling unsent payments. Split changes run the
 * transition under the gate, skip the commit when the same snapshot comes back, and assign Current
 * only after Commit.
 */
namespace OblaRo.Core;

public sealed partial class CartSession
{
    public Task ConfigureRestaurantPaymentSplitAsync(int parts) =>
        ChangeRestaurantPaymentSplitAsync(sale => RestaurantSplitPayments.Configure(sale, parts));

    public Task SelectRestaurantPaymentTicketAsync(int ticket) =>
        ChangeRestaurantPaymentSplitAsync(sale => RestaurantSplitPayments.Select(sale, ticket));

    private async Task ChangeRestaurantPaymentSplitAsync(Func<SaleSnapshot, SaleSnapshot> change)
    {
        await gate.WaitAsync();
        try
        {
            var previous = Current;
            var next = change(previous);
            if (ReferenceEquals(previous, next)) return;
            await Task.Run(() => store.Commit(previous, next, Guid.NewGuid()));
            Current = next;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The capability is checked after the gate is taken, and the store's correction result becomes
    /// Current.
    /// </summary>
    public async Task CancelUnsentPaymentsAsync(CommercialSalePosting posting, Guid operationId, int cashier)
    {
        await gate.WaitAsync();
        try
        {
            if (store is not ICommercialPaymentCorrectionStore corrections)
                throw new NotSupportedException("Saved payment correction is unavailable.");
            var current = Current;
            Current = await Task.Run(() => corrections.CancelUnsentPayments(
                current, posting, operationId, cashier));
        }
        finally { gate.Release(); }
    }
}
