namespace OblaRo.Core;

/// <summary>
/// Durable suppliers within a single register process. These locks prevent duplicate nonblocking posting
/// workers; SQLite transactions and generation fences remain the shared authority across processes.
/// </summary>
public interface ICommercialCloseoutOutbox
{
    /// <summary>
    /// Held for a whole sending pass; disposing it lets another posting worker in this process
    /// drain the queue.
    /// </summary>
    IDisposable AcquirePostingLease();
    IReadOnlyList<CommercialCloseoutDelivery> ReadPendingCloseoutDeliveries(int maximum = 10);
    CommercialCloseoutDelivery MarkCloseoutSending(Guid operationId, long expectedRevision);
    void AcknowledgeCloseout(CommercialCloseoutAcknowledgement acknowledgement);
    void MarkCloseoutReview(Guid operationId, long expectedRevision);

    /// <summary>
    /// The default body discards failure details, so an outbox that keeps no failure history needs
    /// no implementation.
    /// </summary>
    void RecordCloseoutFailure(Guid operationId, string code, string table = "", string field = "",
        string stage = "")
    {
    }
}

public sealed class CloseoutQueueConflictException : InvalidOperationException
{
    public string Table { get; init; } = "";
    public string Field { get; init; } = "";
    public string Stage { get; init; } = "";

    public CloseoutQueueConflictException(string message)
        : base(message)
    {
    }
}

public static class CommercialCloseoutQueueRules
{
    public const int Version = 2;

    // Covers an extremely busy all-day session without allowing an unbounded local queue. Envelopes remain
    // bounded work units; any future larger close must use a validated resumable chunk contract.
    public const int MaximumPayloadBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Accepts exactly 64 hex characters in either case; null, shorter or longer values are
    /// rejected.
    /// </summary>
    public static bool IsIdentity(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// The hash covers the close exactly as System.Text.Json serializes it, so any changed field or
    /// serializer output changes the identity.
    /// </summary>
    public static string Hash(CommercialRegisterClose close)
    {
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(close);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    }

    public static CommercialCloseoutEnvelope Create(CommercialRegisterClose close, string clientId)
    {
        // Client, target, operation and register identities are copied from the close itself so
        // that Validate can compare them against it.
        var value = new CommercialCloseoutEnvelope(Version, clientId, close.Report.Register.Number.TargetId,
            close.OperationId, close.Report.Register.Number.RegisterId, Hash(close), close);
        Validate(value);
        return value;
    }

    public static void Validate(CommercialCloseoutEnvelope value)
    {
        if (value is null || value.Version != Version || !IsIdentity(value.ClientId) ||
            !IsIdentity(value.TargetId) || !IsIdentity(value.PayloadHash) || value.OperationId == Guid.Empty ||
            value.RegisterId == Guid.Empty || value.Close is null ||
            value.Close.Report?.Register?.Number is null ||
            value.Close.Report.Journal?.Sales is null || value.Close.Report.Journal.Audit is null ||
            value.Close.OperationId != value.OperationId ||
            value.Close.Report.Register.Number.RegisterId != value.RegisterId ||
            value.Close.Report.Register.Number.TargetId != value.TargetId ||
            value.Close.Report.Register.State != CommercialRegisterState.Closed ||
            value.Close.ClosedBy is < 1 or > short.MaxValue || value.Close.ClosedAt == default)
            throw new CloseoutQueueConflictException("The queued register close has an invalid identity.");

        // A close must remain complete and self-consistent. Accepting a partially malformed report
        // would let the server store a summary that no longer matches its shared queued-sale totals.
        CommercialRegisterRules.Validate(value.Close.Report);
        // Only projection versions 0 and 1 are understood; anything else is refused rather than
        // guessed at.
        if (value.Close.TaxProjectionVersion is < 0 or > 1)
            throw new CloseoutQueueConflictException("The saved close has an unsupported tax projection version.");
        value.Close.CreditSettlement?.Validate(value.Close.Report);
        CommercialCloseoutAnnexRules.Validate(value.Close);
        PracticeRegisterRules.ValidateAmount(value.Close.CountedCash);
        // The close is serialized again here, so an envelope whose stored hash no longer matches
        // its close, or that exceeds 16 MB, is rejected before it is sent.
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value.Close);
        if (bytes.Length > MaximumPayloadBytes || Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(bytes)) != value.PayloadHash)
            throw new CloseoutQueueConflictException("The queued register close changed or exceeds the supported size.");
    }

    public static void ValidateAcknowledgement(CommercialCloseoutEnvelope envelope,
        CommercialCloseoutAcknowledgement? value)
    {
        // Every identity field and the payload hash must echo the envelope, so an acknowledgement
        // for another close or another payload cannot retire this one.
        if (value is null || value.Version != Version || value.ClientId != envelope.ClientId ||
            value.TargetId != envelope.TargetId || value.OperationId != envelope.OperationId ||
            value.RegisterId != envelope.RegisterId || value.PayloadHash != envelope.PayloadHash ||
            value.ReceiptId == Guid.Empty || value.CommittedAt == default)
            throw new CloseoutQueueConflictException("The server acknowledgement does not belong to this register close.");
        // One close may still be rejected while unrelated closes continue. Individual account-credit rows
        // remain separate so transiently pending credit cannot block an unrelated close global barrier.
        SyncOperationOutcomes.Validate(value.Outcome, value.Omissions);
    }
}

public sealed class CommercialCloseoutDispatcher
{
    private readonly ICommercialCloseoutOutbox outbox;
    private readonly ICommercialCloseoutTransport transport;

    public CommercialCloseoutDispatcher(ICommercialCloseoutOutbox outbox, ICommercialCloseoutTransport transport)
    {
        this.outbox = outbox;
        this.transport = transport;
    }

    public int IgnoredCount { get; private set; }

    /// <summary>
    /// Returns only closes the server committed; ignored outcomes are counted separately in
    /// IgnoredCount, which resets at the start of each pass.
    /// </summary>
    public async Task<int> SendPendingAsync(CancellationToken cancellation = default)
    {
        using var lease = outbox.AcquirePostingLease();
        var completed = 0;
        IgnoredCount = 0;
        // A bad 16 MB payload must not starve later closes forever. Ensure at most one full batch per pass,
        // while receipts and sale sync take turns through their own supervised loops.
        for (var checkedCount = 0; checkedCount < 10; checkedCount++)
        {
            cancellation.ThrowIfCancellationRequested();
            // Reads one close at a time so that each one is leased, marked and settled before the
            // next is read.
            var next = outbox.ReadPendingCloseoutDeliveries(1).FirstOrDefault();
            if (next is null) break;
            // A close in review stops the whole pass, so later closes are never sent ahead of an
            // unresolved earlier close.
            if (next.State == CloseoutDeliveryState.Review)
                throw new CloseoutQueueConflictException("A register close requires review before sending later closes.");
            if (next.Envelope.ClientId != transport.ClientId || next.Envelope.TargetId != transport.TargetId)
                throw new CloseoutQueueConflictException("The queued close belongs to another station connection.");

            // Durably mark every actual attempt before a response. Pairing or read-only timeouts
            // are ambiguous once the request leaves this process.
            var attempt = outbox.MarkCloseoutSending(next.Envelope.OperationId, next.Revision);
            try
            {
                var acknowledgement = await transport.SendAsync(attempt.Envelope, cancellation);
                CommercialCloseoutQueueRules.ValidateAcknowledgement(attempt.Envelope, acknowledgement);
                outbox.AcknowledgeCloseout(acknowledgement);
                if (acknowledgement.Outcome == SyncOperationOutcome.Ignored) IgnoredCount++;
                else completed++;
            }
            catch (CloseoutQueueConflictException)
            {
                outbox.MarkCloseoutReview(attempt.Envelope.OperationId, attempt.Revision);
            }
            catch (Exception error)
            {
                // Failure recording is best effort; its own errors are swallowed so the original
                // exception is the one rethrown.
                try { outbox.RecordCloseoutFailure(attempt.Envelope.OperationId,
                    error is OperationCanceledException ? "TIMEOUT" : error is System.Security.Authentication.AuthenticationException ? "PAIRING" :
                    error is CloseoutQueueApplyException apply && apply.Stage == "Schema" ? "SCHEMA" : "NOT_CONFIRMED",
                    error is CloseoutQueueApplyException named ? named.Table : "",
                    error is CloseoutQueueApplyException qualified ? qualified.Field : "",
                    error is CloseoutQueueApplyException staged ? staged.Stage : ""); }
                catch { }
                // Transport and cancellation errors end the pass; the close stays in the sending
                // state and is never resent silently.
                throw;
            }
        }
        return completed;
    }
}
