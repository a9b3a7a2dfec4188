/*
 * Builds, checks and delivers queued sales. Create turns a posting into an envelope with state
 * Ready, revision 0 and a fingerprint, and Validate rechecks that envelope wherever it is read.
 * The dispatcher sends pending envelopes one at a time and checks each acknowledgement before
 * recording it in the outbox. On the receiving side, the applier writes the main part and then the
 * detail part, and returns the acknowledgement.
 */
namespace OblaRo.Core;

using System.Text.Json;

public sealed class CommercialSaleServerApplier
    : ISaleQueueApplier {
    private readonly ISaleQueueStageApplier stages;

    public CommercialSaleServerApplier(
        ISaleQueueStageApplier stages)
        => this.stages = stages;
    public string TargetId => stages.TargetId;

    public async Task<CommercialSaleAcknowledgement>
        ApplyOrConfirmAsync(CommercialSaleEnvelope envelope,
            CancellationToken cancellation = default) {
        // The envelope is fully validated before its target is compared, so corrupted contents are
        // reported before any target mismatch.
        CommercialSaleQueueRules.Validate(envelope);
        if (envelope.TargetId != TargetId)
            throw new CloseoutQueueConflictException(
                "The sale belongs to another paired database.");
        // Main is applied before Detail. An exception from either call propagates, and no
        // acknowledgement is built.
        await stages.ApplyOrConfirmPartAsync(
            envelope, SalePostingPart.Main, cancellation);
        var committed = await stages.ApplyOrConfirmPartAsync(
            envelope, SalePostingPart.Detail, cancellation);
        // ReceiptId is set to OperationId, which ValidateAcknowledgement requires. CommittedAt
        // comes only from the Detail call, and Outcome and Omissions keep their defaults.
        return new(
            envelope.Version,
            envelope.ClientId,
            envelope.TargetId,
            envelope.OperationId,
            envelope.PayloadHash,
            envelope.OperationId,
            committed);
    }
}

public static class CommercialSaleQueueRules {
    public const int Version = 1;
    /// <summary>
    /// This is 16,777,216 bytes, compared with the UTF-8 JSON of the whole envelope rather than the
    /// posting alone.
    /// </summary>
    public const int MaximumPayloadBytes = 16 * 1024 * 1024;

    public static bool IsIdentity(string value)
        => CommercialCloseoutQueueRules.IsIdentity(value);

    public static CommercialSaleEnvelope Create(
        CommercialSalePosting posting,
        string clientId) {
        // The hash and the stored posting are both normalised to Ready and revision 0, so later
        // local state or revision changes don't alter the fingerprint.
        var envelope = new CommercialSaleEnvelope(
            Version,
            clientId,
            posting.Receipt.TargetId,
            posting.SaleId,
            CommercialSaleRules.Fingerprint(
                posting with {
                    State = SalePostingState.Ready,
                    Revision = 0
                }),
            posting with {
                State = SalePostingState.Ready,
                Revision = 0
            });
        Validate(envelope);
        return envelope;
    }

    public static void Validate(
        CommercialSaleEnvelope? value) {
        // The && chain short-circuits, so the null checks guard the dereferences after them, and
        // the costly serialization and fingerprint run only when every cheaper check has passed.
        var current =
            value is not null &&
            value.Version == Version &&
            IsIdentity(value.ClientId) &&
            IsIdentity(value.TargetId) &&
            IsIdentity(value.PayloadHash) &&
            value.OperationId != Guid.Empty &&
            value.Posting?.Sale?.Snapshot?.Header is not null &&
            value.Posting.Receipt is not null &&
            value.Posting.SaleId == value.OperationId &&
            value.Posting.Receipt.TargetId == value.TargetId &&
            value.Posting.State == SalePostingState.Ready &&
            value.Posting.Revision == 0 &&
            JsonSerializer.SerializeToUtf8Bytes(value)
                .Length <= MaximumPayloadBytes &&
            CommercialSaleRules.Fingerprint(value.Posting)
                == value.PayloadHash;
        if (!current)
            throw new CloseoutQueueConflictException(
                "The saved sale queue identity or contents changed.");
        // The deeper sale and receipt rules run only after the envelope checks pass, so value is
        // known to be non-null here.
        CommercialSaleRules.Validate(value!.Posting.Sale, value.Posting.Receipt);
    }

    public static void ValidateAcknowledgement(
        CommercialSaleEnvelope value,
        CommercialSaleAcknowledgement? ack) {
        Validate(value);
        // The acknowledgement must echo every identity field of the envelope. A null
        // acknowledgement or a default CommittedAt is treated the same as a mismatch.
        if (ack is null ||
            ack.Version != value.Version ||
            ack.ClientId != value.ClientId ||
            ack.TargetId != value.TargetId ||
            ack.OperationId != value.OperationId ||
            ack.PayloadHash != value.PayloadHash ||
            ack.ReceiptId != value.OperationId ||
            ack.CommittedAt == default)
            throw new CloseoutQueueConflictException(
                "The server receipt does not confirm this complete sale.");
        SyncOperationOutcomes.Validate(
            ack.Outcome,
            ack.Omissions);
    }
}

public sealed class CommercialSaleDispatcher {
    private readonly ICommercialSaleOutbox outbox;
    private readonly ICommercialSaleTransport transport;

    public int IgnoredCount { get; private set; }

    public CommercialSaleDispatcher(
        ICommercialSaleOutbox outbox,
        ICommercialSaleTransport transport)
    {
        this.outbox = outbox;
        this.transport = transport;
    }

    public async Task<int> SendPendingAsync(
        CancellationToken cancellation = default)
    {
        // The lease is held for the whole loop and released on return or on a thrown exception.
        using var lease = outbox.AcquireSaleDeliveryLease();
        int completed = 0;
        // Reset on each call, so the count reflects only this run.
        IgnoredCount = 0;
        // At most ten deliveries are tried per call. A conflict that is recorded and skipped still
        // uses up one of the ten.
        for (var attempts = 0; attempts < 10; attempts++)
        { 
            cancellation.ThrowIfCancellationRequested();
            var due = outbox.ReadPendingSaleDeliveries(1).FirstOrDefault();
            if (due is null) break;
            // A delivery in Review throws rather than being skipped, so every later sale waits
            // until it is resolved.
            if (due.State == CloseoutDeliveryState.Review)
                throw new CloseoutQueueConflictException(
                    "A saved sale needs review before sending later sales.");
            if (due.Envelope.ClientId != transport.ClientId ||
                due.Envelope.TargetId != transport.TargetId)
                throw new CloseoutQueueConflictException(
                    "This sale belongs to another paired connection.");
            // From here on, the envelope returned by MarkSaleSending is used instead of the one
            // that was read.
            var attempt = outbox.MarkSaleSending(
                due.Envelope.OperationId,
                due.Revision);
            try {
                var acknowledgement = await transport.SendAsync(
                    attempt.Envelope,
                    cancellation);
                CommercialSaleQueueRules.ValidateAcknowledgement(
                    attempt.Envelope,
                    acknowledgement);
                outbox.AcknowledgeSale(acknowledgement);
                // Ignored outcomes are still acknowledged in the outbox but are left out of the
                // returned count.
                if (acknowledgement.Outcome == SyncOperationOutcome.Ignored)
                    IgnoredCount++;
                else
                    completed++;
            } catch (Exception ex) {
                // For example, a cancelled send maps to TIMEOUT, a mismatched acknowledgement maps
                // to CONFLICT, and a network error maps to NOT_CONFIRMED.
                var code = ex is CloseoutQueueConflictException
                    ? "CONFLICT"
                    : ex is OperationCanceledException
                        ? "TIMEOUT"
                        : "NOT_CONFIRMED";
                var failure = ex as CloseoutQueueApplyException;
                // Table, field and stage stay empty unless the exception is a
                // CloseoutQueueApplyException.
                var table = failure?.Table ?? "";
                var field = failure?.Field ?? "";
                var stage = failure?.Stage ?? "";
                outbox.RecordSaleDeliveryFailure(
                    attempt.Envelope.OperationId,
                    ex is CloseoutQueueConflictException,
                    code,
                    table,
                    field,
                    stage);
                // The failure is recorded before either branch. A conflict moves on to the next
                // delivery, while any other error ends the run by rethrowing.
                if (ex is CloseoutQueueConflictException)
                    continue;
                throw;
            }
        }
        return completed;
    }
}
