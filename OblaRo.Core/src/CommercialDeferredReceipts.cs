/*
 * Runs a background loop that publishes queued completed sales to the server gateway in batches of
 * at most ten, then publishes any ready deferred register closes when both the journal and gateway
 * support them. Each sale or close attempt gets its own 25-second timeout linked to the dispatcher
 * lifetime. The outcome of each attempt is written back to the journal as a Saved, Review or
 * Pending event and also recorded as a diagnostic. Between passes the loop sleeps up to ten
 * seconds, unless Wake signals it or a full, failure-free batch suggests more work is waiting.
 * Dispose cancels the lifetime, and the loop disposes the token source and semaphore when it
 * exits.
 */
namespace OblaRo.Core;

/// <summary>
/// Compact status for the server receipt/preparation lane. It records the event state, reason, and
/// sale/invoice identifiers.
/// </summary>
public sealed record ReceiptPostingEvent(Guid SaleId, string Invoice, DateTimeOffset At,
    string State, string Reason, string Table, string Field);

/// <summary>
/// Publishes previously queued completed sales. One worker guards duplicate drains while a
/// bounded ten-sale batch allows foreground sales to advance between passes.
/// </summary>
public sealed class CommercialReceiptDispatcher : IDisposable
{
    private readonly ICommercialDeferredReceipts journal;
    private readonly ICommercialSaleGateway gateway;
    private readonly Action<string, Exception?>? report;
    /// <summary>
    /// Cancelled by Dispose. Every per-item timeout is linked to it, and only its cancellation is
    /// treated as shutdown rather than as a failed attempt.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Starts empty with a maximum count of one, so any number of Wake calls between passes
    /// collapse into a single early wakeup.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);
    /// <summary>
    /// 0 while running and 1 after Dispose; Interlocked.Exchange makes Dispose act once, and Wake
    /// reads it to stop signalling.
    /// </summary>
    private int disposed;

    public Task Completion { get; }

    public CommercialReceiptDispatcher(ICommercialDeferredReceipts journal, ICommercialSaleGateway gateway,
        Action<string, Exception?>? report = null)
    {
        this.journal = journal;
        this.gateway = gateway;
        this.report = report;
        // The loop starts immediately, so the journal and gateway must be usable as soon as the
        // constructor runs.
        Completion = Task.Run(Run);
    }

    public void Wake()
    {
        if (Volatile.Read(ref disposed) != 0) return;
        // SemaphoreFullException means a wakeup is already pending; ObjectDisposedException covers
        // a Wake that races with the loop's final disposal of the semaphore.
        try { wake.Release(); }
        catch (SemaphoreFullException) { }
        catch (ObjectDisposedException) { }
    }

    private void Event(CommercialSalePosting posting, Exception? error = null)
    {
        // Example: a posting that is not Completed and has NeedsReview set maps to Review, while a
        // Completed posting maps to Saved even when an error is passed.
        var state = posting.State == SalePostingState.Completed ? "Saved" : posting.NeedsReview ? "Review" : "Pending";
        var apply = error as CloseoutQueueApplyException;
        // An apply exception's own message takes priority; otherwise the text depends first on
        // review and then on whether an error occurred, naming only the exception type.
        var reason = apply?.Message ?? (posting.NeedsReview
            ? "Database confirmation is uncertain; automatic resend is disabled."
            : error is null ? "Receipt saved on the server." : "Server posting remains pending (" + error.GetType().Name + ").");
        if (error is not null)
            PaidSaleDiagnostics.Record("Server receipt posting", posting.SaleId, posting.Receipt.Invoice,
                state, error);
        else PaidSaleDiagnostics.RecordCheckpoint("Server receipt posting", posting.SaleId,
            posting.Receipt.Invoice, state);
        // Writing the history row can fail on its own; that failure is kept as a diagnostic so it
        // does not replace the posting outcome being reported.
        try
        {
            journal.RecordReceiptPostingEvent(new ReceiptPostingEvent(posting.SaleId,
                posting.Receipt.Invoice, DateTimeOffset.UtcNow, state, reason, apply?.Table ?? "", apply?.Field ?? ""));
        }
        catch (Exception diagnostic)
        {
            PaidSaleDiagnostics.Record("Server receipt history", posting.SaleId, posting.Receipt.Invoice,
                "Review", diagnostic);
        }
        // Observer exceptions are swallowed so a faulty callback cannot break the dispatcher loop.
        try { report?.Invoke("Receipt background " + state.ToLowerInvariant(), error); }
        catch { }
    }

    private async Task Run()
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                try
                {
                    var pending = journal.ReadDeferredReceipts(gateway.TargetId, 10, false);
                    var failed = false;
                    foreach (var item in pending)
                    {
                        lifetime.Token.ThrowIfCancellationRequested();
                        try
                        {
                            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                            timeout.CancelAfter(TimeSpan.FromSeconds(25));
                            // While this sale publishes, an inventory exception traced against
                            // ITEMS_BAL is recorded at once as a Review event carrying the trace's
                            // message, table and field.
                            using var trace = SyncTransactionTrace.Begin(entry =>
                            {
                                if (entry.Stage == "Inventory exception" && entry.Table == "ITEMS_BAL")
                                    journal.RecordReceiptPostingEvent(new ReceiptPostingEvent(item.SaleId,
                                        item.Receipt.Invoice, DateTimeOffset.UtcNow, "Review",
                                        entry.Message, entry.Table, entry.Field));
                            });
                            Event(await new CommercialSalePublisher(journal, gateway).PublishAsync(item.SaleId, timeout.Token));
                        }
                        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { throw; }
                        catch (Exception error)
                        {
                            // Re-reads the stored posting so the event reflects whatever the
                            // failed attempt wrote, falling back to the queued item. A 25-second
                            // timeout also lands here because its cancellation is not the
                            // lifetime's. The break skips the rest of the batch.
                            Event(journal.ReadPosting(item.SaleId) ?? item, error);
                            failed = true;
                            break;
                        }
                    }
                    // Closes are attempted after the receipt batch even when a sale failed.
                    await PublishCloses();
                    // Example: if all ten sales publish, more may be queued, so the loop rereads
                    // at once; with nine sales, or after any failure, it falls through to the
                    // wait.
                    if (!failed && pending.Count == 10) continue;
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
                catch (Exception error)
                {
                    try { report?.Invoke("Receipt background unavailable", error); }
                    catch { }
                }
                // Returns on Wake or after ten seconds; Dispose cancels the wait, which ends the
                // loop through the outer catch.
                await wake.WaitAsync(TimeSpan.FromSeconds(10), lifetime.Token);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        finally { lifetime.Dispose(); wake.Dispose(); }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Run may already have disposed the token source after exiting, so that exception is
        // ignored.
        try { lifetime.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    // These close events only describe the published register close.
    private async Task PublishCloses()
    {
        // When either the journal or the gateway lacks the close interface, the pass skips closes
        // entirely.
        if (journal is not ICommercialDeferredCloses closes || gateway is not ICommercialCloseGateway closeGateway)
            return;
        foreach (var id in closes.ReadReadyDeferredCloses(gateway.TargetId))
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(25));
                var result = await new CommercialRegisterPublisher(closes.DeferredCloseJournal,
                    closeGateway).PublishAsync(id, timeout.Token);
                // Any result other than Closed is recorded as Review, and the event text states
                // that automatic resend is disabled.
                closes.RecordDeferredCloseEvent(id, result == CommercialRegisterState.Closed ? "Saved" : "Review",
                    result == CommercialRegisterState.Closed ? "Register close saved on the server."
                    : "Register close confirmation needs review; automatic resend is disabled.");
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { throw; }
            catch (Exception error)
            {
                try { closes.RecordDeferredCloseEvent(id, "Review",
                    "Register close delivery needs review (" + error.GetType().Name + "). New sales remain available."); }
                catch { }
                try { report?.Invoke("Register close background pending", error); }
                catch { }
                // Stops at the first failing close, leaving later ready closes for the next pass.
                return;
            }
        }
    }
}

/// <summary>Per-register sequence numbers for invoices and closeouts.
/// NextStoreCredit is omitted from JSON when it is not set.</summary>
public sealed record LegacyPosSequence(int Invoice, int Closeout)
{
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public int? NextStoreCredit { get; init; }
}
