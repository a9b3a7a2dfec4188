/*
 * Turns a completed sale paid only by manual tenders back into an open snapshot so its payments
 * can be redone; the correction record carries that reopened snapshot beside the original posting,
 * cashier and cancellation time.
 */
using System.Text.Json;

namespace OblaRo.Core;

public sealed record CommercialPaymentCorrection(
    Guid OperationId,
    CommercialSalePosting Posting,
    int Cashier,
    DateTimeOffset CancelledAt,
    SaleSnapshot Reopened)
{
    public JsonElement? RetiredLocalWork { get; init; }
}

public static class CommercialPaymentCorrections
{
    public static SaleSnapshot Reopen(CommercialSalePosting posting, DateTimeOffset now)
    {
        if (posting.State != SalePostingState.Completed)
        {
            throw new SaleConflictException("Review the database confirmation before changing this receipt's payments.");
        }
        CommercialSaleRules.Validate(posting.Sale, posting.Receipt);

        var snapshot = posting.Sale.Snapshot;
        // Cash?.Received > 0m is false when Cash is null, so a sale with no cash section passes
        // this check.
        if (snapshot.Header.Status != "TenderSettled" || snapshot.Header.Tenders is null ||
            snapshot.Header.Cash?.Received > 0m)
        {
            throw new InvalidOperationException("This receipt does not contain editable manual payments.");
        }
        if (snapshot.Header.Tenders.Active.Any(x =>
            !CommercialSaleRules.SupportsTender(x.Kind) || JalreraPayments.Electronic(x.Kind) ||
            x.Kind is TenderKind.Ewic or TenderKind.Wic))
        {
            throw new InvalidOperationException("Reverse the processor payment before changing this receipt.");
        }
        if (snapshot.Header.ReturnReceipt is not null && snapshot.Header.ReceiptOrigin is null)
        {
            throw new InvalidOperationException("This older return has no item claims. Keep it for receipt review.");
        }
        // The cancellation time may not precede the newest accepted active tender, so a tender
        // accepted at 10:05 rejects a now of 10:04.
        if (now == default || now < snapshot.Header.Tenders.Active.Max(x => x.AcceptedAt))
        {
            throw new ArgumentException("The payment cancellation time is invalid.");
        }

        // Already voided entries keep their own VoidedAt and every other entry gets now, so older
        // void times are preserved.
        var tenders = snapshot.Header.Tenders with
        {
            Entries = snapshot.Header.Tenders.Entries
                .Select(x => x.VoidedAt is not null ? x : x with { VoidedAt = now })
                .ToArray()
        };
        return snapshot with
        {
            Header = snapshot.Header with
            {
                Revision = checked(snapshot.Header.Revision + 1),
                Status = "Open",
                CompletedAt = null,
                Tenders = tenders
            }
        };
    }
}
