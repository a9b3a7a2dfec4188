/*
 * Supports restaurant checkout for the practice sale workspace. It queues response output on the
 * WPF dispatcher, recording any failure against the sale instead of rethrowing it, and saves
 * gratuity taxes against the mask read just before. Its main job is building a payment view from a
 * cart session's current sale: split tickets, cash and card dues, guest-group checks and cancel
 * readiness. When the guest reads fail, the view is still returned, with an error message or no
 * cancel readiness, and a diagnostics report.
 */
using System.Threading;
using System.Windows.Threading;
using OblaRo.Core;
using OblaRo.Kitchen;
using OblaRo.Storage;

namespace OblaRo.Wpf;

internal sealed partial class PracticeSaleWorkspace
{
    /// <summary>
    /// The dispatcher operation is discarded, so callers continue at once. Any exception from
    /// output is caught and recorded under the eWIC label for saleId rather than reaching the
    /// dispatcher.
    /// </summary>
    void ScheduleEwicRecoveryResponseOutput(Guid saleId, Func<Task<string>> output) =>
        _ = System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, async () =>
        {
            try
            {
                // Because of ConfigureAwait(false), the catch block and RecordSaleFailure may run
                // on a thread-pool thread rather than the UI thread.
                await output().ConfigureAwait(false);
            }
            catch (Exception error)
            {
                RecordSaleFailure("eWIC.review-response-output", error,
                    "Original eWIC operation retained; review response output confirmation unavailable.", saleId);
            }
        });

    /// <summary>
    /// This works like the eWIC scheduler above and differs only in the failure label and message.
    /// </summary>
    void ScheduleJalreraResponseOutput(Guid saleId, Func<Task<string>> output) =>
        _ = System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, async () =>
        {
            try
            {
                await output().ConfigureAwait(false);
            }
            //  Printing must never mark the Jalrera response unconfirmed or detach the customer receipt
            catch (Exception error)
            {
                RecordSaleFailure("payment.response-output", error,
                    "Saved response retained; output confirmation unavailable.", saleId);
            }
        });

    /// <summary>
    /// mask is the new tax mask to store.
    /// </summary>
    internal async Task SaveGratuityAsync(int mask)
    {
        // The mask is read before the change and passed as the expected value, so the stored
        // taxes are updated against the mask seen when this save began.
        var expectedMask = (await ReadRestaurantGratuitySetupAsync()).TaxMask;
        await SaveRestaurantGratuityTaxesAsync(expectedMask, mask);
    }

    /// <summary>
    /// Cancellation is checked once, before the read; the token is not passed on, so a read that
    /// has started runs to completion.
    /// </summary>
    internal async Task<RestaurantWorkspaceView> RestaurantWorkspaceAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return await ReadRestaurantAsync();
    }

    /// <summary>
    /// overview supplies the guest group only when the sale header carries none.
    /// </summary>
    internal async Task<RestaurantPaymentView> ReadRestaurantPaymentAsync(CartSession session,
        RestaurantGuestPaymentGroup? overview = null)
    {
        var sale = session.Current;
        var split = sale.Header.RestaurantSplit;
        // With no split yet, the part count is the configured value clamped to 2..99, so 1 becomes
        // 2 and 150 becomes 99.
        var parts = split?.Parts ?? Math.Clamp(_restaurantParts, 2, 99);
        var tickets = RestaurantSplitPayments.Tickets(sale);
        var selected = tickets.FirstOrDefault(x => x.Number == split?.Selected);
        var cash = DualPricing.Due(sale, TenderKind.Cash);
        var card = DualPricing.Due(sale, TenderKind.Credit);
        // Absolute values keep the later greater-than-zero checks independent of the due's sign.
        var cashPrincipal = Math.Abs(RestaurantSplitPayments.Due(sale, TenderKind.Cash));
        var cardPrincipal = Math.Abs(RestaurantSplitPayments.Due(sale, TenderKind.Credit));
        var uncertain = RestaurantSplitPayments.HasUncertain(sale);
        var editing = sale.Header.Status is "Open" or "Tendering";
        // When a split exists but no ticket matches Selected, selected is null and splitting is
        // refused.
        var canSplit = editing && !uncertain && (split is null || selected is { Paid: false, Review: false });
        var canCard = _commercial is not null;
        var showCard = !_original.Installation.PaymentVisibility.Hidden(TenderKind.Credit);
        IReadOnlyList<RestaurantGuestPaymentCheck> guests = System.Array.Empty<RestaurantGuestPaymentCheck>();
        string? guestsError = null;
        var group = sale.Header.GuestPaymentGroup ?? overview;
        RestaurantGuestCancelReadiness? cancelReadiness = null;
        if (group is not null)
        {
            // A failed read leaves guests empty and sets an error message, so the view is still
            // built.
            try { guests = await session.ReadRestaurantGuestOverviewAsync(group); }
            catch (Exception e) { guestsError = "Other Guest checks could not be read. You can still complete this check."; PaidSaleDiagnostics.Report("Guest payment list", sale.Header.SaleId, "", "Unavailable", e); }
            // Cancel readiness is read only when the sale itself belongs to the group, not when
            // the group came from overview.
            if (sale.Header.GuestPaymentGroup is not null)
                try { cancelReadiness = await session.GetRestaurantGuestCancelReadinessAsync(); }
                catch (Exception e) { PaidSaleDiagnostics.Report("Guest split cancellation", sale.Header.SaleId, "", "Unavailable", e); }
        }
        // An even split needs each due to cover one cent per part; with 4 parts, cash and card
        // must each be at least 0.04.
        return new(sale, cash, card, cashPrincipal, cardPrincipal,
            canSplit && cashPrincipal > 0 && cash != 0 && !_original.Installation.PaymentVisibility.Hidden(TenderKind.Cash),
            canSplit && canCard && showCard && cardPrincipal > 0 && card != 0,
            split is null && sale.Header.GuestPaymentGroup is null && canSplit
                && cash >= (decimal)parts / 100 && card >= (decimal)parts / 100,
            split is not null && RestaurantSplitPayments.CanReset(sale), parts,
            split?.Selected ?? 0, Array.AsReadOnly(tickets.ToArray()), uncertain)
        {
            // GuestCancelReason prefers the readiness reason. When that is absent, including when
            // the readiness read failed, any Paid guest check yields the retention message.
            CanContinueCard = canCard && showCard && JalreraPayments.Pending(sale) is not null,
            CanSplitByGuest = canSplit && split is null && RestaurantGuestPayments.CanPartition(sale),
            CanSwitchGuest = group is not null && RestaurantGuestSwitch.BlockReason(sale) is null,
            GuestChecks = guests, GuestChecksError = guestsError,
            GuestGroup = group,
            GuestSwitchReason = group is null ? null : RestaurantGuestSwitch.BlockReason(sale),
            CanCancelGuestSplit = cancelReadiness?.CanCancel == true,
            GuestCancelReason = cancelReadiness?.Reason
                ?? (group is not null && guests.Any(x => x.State == "Paid")
                    ? "Paid Guest receipts are retained; this split can no longer be canceled." : null)
        };
    }

    internal Task<RestaurantTransferPreview> PreviewRestaurantTransferAsync(
        CartSession session, RestaurantTable table, bool newCheck, NamedOrderLink? target = null)
        => BuildRestaurantTransferPreviewAsync(session, table, newCheck, target);

    /// <summary>A money amount in the transfer summaries, for example $11.00.</summary>
    static string Dollars(decimal amount) => "$" + Ui.Money(amount);
}
