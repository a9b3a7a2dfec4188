/*
 * Handles one incoming sale. It checks the sale and its destination, takes the inbox lease,
 * records the sale through Accept, and then either answers from the stored result or marks it
 * Applying and calls the applier. The applier's outcome is written back as the acknowledgement. An
 * ignored item becomes ProcessedWithOmissions, a conflict moves the row to Review, and any other
 * failure leaves it Applying with an error code, so the same request can be tried again.
 */
namespace OblaRo.Sync;

using OblaRo.Core;

/// <summary>Persists a sale first, then applies the same committed path used by local POS.</summary>
public sealed class SyncSaleReceiver(SyncSaleInbox inbox, ISaleQueueApplier applier)
{
    public async Task<CommercialSaleAcknowledgement> ReceiveAsync(
        CommercialSaleEnvelope envelope, CancellationToken cancellation = default)
    {
        CommercialSaleQueueRules.Validate(envelope);
        // Checked before the lease is taken and before anything is stored, so a mismatched sale
        // leaves no row.
        if (envelope.TargetId != applier.TargetId)
            throw new CloseoutQueueConflictException("The paired sale destination does not match this server.");
        // Held until the method returns, across the await as well, so overlapping receives on the
        // same inbox file cannot both hold it.
        using var lease = inbox.AcquireLease();
        using var diagnostic = new SyncDebugSession(inbox.Debug,
            envelope.ClientId + ":" + envelope.OperationId.ToString(), "Sale " + envelope.Posting.Receipt.Invoice,
            "HEADSALE", "ssocket", envelope.Posting.Sale.Snapshot.Header.Station);
        var entry = inbox.Accept(envelope);
        if (SyncOperationOutcomes.IsTerminalStatus(entry.State))
        {
            diagnostic.Complete(entry.State);
            // Read requires terminal rows to carry an acknowledgement, so the stored answer is
            // replayed unchanged.
            return entry.Acknowledgement!;
        }
        if (entry.State == "Review") throw new CloseoutQueueConflictException("This sale requires server review.");
        // Reached for Received and Applying rows; an Applying row here is a retry and counts
        // another attempt.
        inbox.MarkApplying(envelope);
        try
        {
            var acknowledgement = await applier.ApplyOrConfirmAsync(envelope, cancellation);
            CommercialSaleQueueRules.ValidateAcknowledgement(envelope, acknowledgement);
            inbox.Acknowledge(envelope, acknowledgement);
            diagnostic.Complete(SyncOperationOutcomes.Status(acknowledgement.Outcome));
            return acknowledgement;
        }
        catch (SyncOperationIgnoredException ignored)
        {
            // An ignored item is not a durable checkout failure: acknowledge the
            // sale with the omission recorded instead of leaving it for review.
            var acknowledgement = new CommercialSaleAcknowledgement(
                envelope.Version, envelope.ClientId, envelope.TargetId,
                envelope.OperationId, envelope.PayloadHash, envelope.OperationId,
                DateTimeOffset.UtcNow)
            {
                Outcome = SyncOperationOutcome.ProcessedWithOmissions,
                Omissions = [ignored.ToOmission()]
            };
            inbox.Acknowledge(envelope, acknowledgement);
            SyncTransactionTrace.Record("Ignored", ignored.Table, ignored.Field, ignored.Reason);
            diagnostic.Complete("Ignored");
            return acknowledgement;
        }
        catch (CloseoutQueueConflictException conflict)
        {
            diagnostic.Failed(conflict);
            inbox.MarkReview(envelope);
            throw;
        }
        catch (Exception exception)
        {
            diagnostic.Failed(exception);
            var failure = exception as CloseoutQueueApplyException;
            // The durable Applying state keeps a cashier retry safe.
            try
            {
                // OperationCanceledException maps to TIMEOUT, an apply failure at the Schema stage
                // maps to SCHEMA, and everything else maps to NOT_CONFIRMED. Errors while
                // recording are dropped so the original exception is rethrown.
                inbox.RecordFailure(envelope,
                    exception is OperationCanceledException ? "TIMEOUT"
                        : failure?.Stage == "Schema" ? "SCHEMA" : "NOT_CONFIRMED",
                    failure?.Table ?? "", failure?.Field ?? "", failure?.Stage ?? "");
            }
            catch { }
            throw;
        }
    }
}
