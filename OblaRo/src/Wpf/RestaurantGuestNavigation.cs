/*
 * Runs one guarded async switch between guests. It confirms the shown sale still has the expected
 * id and revision. For a settled check it verifies the payment and advances to a fresh open check.
 * It then selects the target guest and confirms the result. The host delegates read the current
 * snapshot and do each step, and after every awaited step the snapshot is read again; anything
 * unexpected throws SaleConflictException. IsBusy rejects a second call while one runs.
 * RestaurantGuestSwitch turns the editability rule into a reason text.
 */
using OblaRo.Core;
using System;
using System.Threading.Tasks;

namespace OblaRo.Wpf;

internal sealed record RestaurantGuestNavigationHost(
    Func<SaleSnapshot> Current,
    Func<Guid, Task> VerifyPaid,
    Func<Task> Next,
    Func<NamedOrderLink, RestaurantGuestPaymentGroup, Guid, long, Task> Select);

// Rapid rail clicks and Return keys share one verification/switch transition.
internal sealed class RestaurantGuestNavigation
{
    internal bool IsBusy { get; private set; }

    internal static bool Matches(SaleSnapshot expected, SaleSnapshot current) =>
        expected.Header.SaleId == current.Header.SaleId &&
        expected.Header.Revision == current.Header.Revision;

    internal async Task SelectAsync(RestaurantGuestNavigationHost host,
        NamedOrderLink target, RestaurantGuestPaymentGroup group,
        Guid expectedSale, long expectedRevision)
    {
        // Overlapping calls fail at once instead of queueing behind the running switch.
        if (IsBusy) throw new InvalidOperationException(
            "A Guest selection is already in progress.");
        IsBusy = true;
        try
        {
            var source = host.Current();
            if (source.Header.SaleId != expectedSale ||
                source.Header.Revision != expectedRevision)
                throw new SaleConflictException(
                    "The Guest balance changed. Select the Guest again.");
            // Settled checks skip the editability block and take the verify-and-advance path
            // instead.
            var paid = source.Header.Status is "CashSettled" or "TenderSettled" or "Paid";
            if (!paid && RestaurantGuestSwitch.BlockReason(source) is { } reason)
                throw new InvalidOperationException(reason);

            // Verify the audited, conflict-checked paid source first, then
            // advance to the next Open check if the cleared check was current.
            if (paid)
            {
                await host.VerifyPaid(source.Header.SaleId);
                if (host.Current().Header.SaleId != source.Header.SaleId ||
                    host.Current().Header.Revision != source.Header.Revision)
                    throw new SaleConflictException(
                        "The paid check changed during verification.");
                await host.Next();
                var advanced = host.Current();
                // The advanced cursor must be a different sale that is Open and has no order and
                // no lines.
                if (advanced.Header.SaleId == source.Header.SaleId ||
                    advanced.Header.Status != "Open" || advanced.Header.Order is not null ||
                    advanced.Lines.Count != 0)
                    throw new SaleConflictException(
                        "The next Guest cursor could not be verified.");
            }
            var current = host.Current();
            await host.Select(target, group, current.Header.SaleId, current.Header.Revision);
            var selected = host.Current();
            // Success needs the selected sale to carry the target order and a payment group with
            // the same origin as the one requested.
            if (selected.Header.Order?.Id != target.Id ||
                selected.Header.GuestPaymentGroup is not { } effective ||
                !RestaurantGuestPaymentGroups.SameOrigin(group, effective))
                throw new SaleConflictException("The selected Guest could not be verified.");
        }
        finally { IsBusy = false; }
    }
}

internal static class RestaurantGuestSwitch
{
    /// <summary>Why the cashier cannot move from this check to another Guest now; null when the check is editable.</summary>
    internal static string? BlockReason(SaleSnapshot sale)
    {
        try
        {
            RestaurantRules.RequireEditable(sale);
            return null;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or System.IO.InvalidDataException or SaleConflictException)
        {
            return exception.Message;
        }
    }
}
