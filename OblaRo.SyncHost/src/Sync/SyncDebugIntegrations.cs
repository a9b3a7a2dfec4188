/*
 * Wraps a sale transport and a closeout transport so that each send is traced in a debug session.
 * Before forwarding, each wrapper builds the Firebird write plan from the envelope and records
 * every distinct SQL template. It then awaits the inner transport and records the returned
 * outcome. The session is marked complete with that outcome's status, or failed with the
 * exception, which is rethrown unchanged.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.Sync;

/// <summary>
/// Records the SQL templates, atomic transaction, and durable acknowledgement. It never edits database values.
/// </summary>
public sealed class SyncDiagnosticSaleTransport : ICommercialSaleTransport
{
    /// <summary>
    /// The wrapped transport does the actual sending, and ClientId and TargetId are passed straight
    /// through from it.
    /// </summary>
    private readonly ICommercialSaleTransport inner;
    private readonly SyncDebugStore parentDebug;

    public SyncDiagnosticSaleTransport(ICommercialSaleTransport inner, SyncDebugStore debug)
    {
        this.inner = inner;
        this.parentDebug = debug;
    }

    public string ClientId => inner.ClientId;
    public string TargetId => inner.TargetId;

    public async Task<CommercialSaleAcknowledgement> SendAsync(CommercialSaleEnvelope envelope, CancellationToken cancellation = default)
    {
        // The session is keyed by client and operation id, for example "c1:42". The using
        // declaration disposes it when the method exits, after Complete or Failed has run.
        using var session = new SyncDebugSession(
            parentDebug,
            envelope.ClientId + ":" + envelope.OperationId,
            "Sale " + envelope.Posting.Receipt.Invoice,
            "HEADSALE",
            "sclient",
            envelope.Posting.Sale.Snapshot.Header.Station);
        try
        {
            var plan = FirebirdSaleWritePlan.Create(envelope.Posting);
            // The header comes first, then the details, and DistinctBy keeps only the first entry
            // for each SQL text. Three detail rows sharing one template produce a single trace
            // entry.
            foreach (var value in new[] { plan.Header }.Concat(plan.Details).DistinctBy(x => x.Sql))
                SyncTransactionTrace.Record("Prepared", value.Table, "", "Source SQL template. SSocket validates the actual destination fields before applying.", value.Sql);
            // One fixed procedure template is recorded only when the plan has inventory lines,
            // however many there are.
            if (plan.Inventory.Count > 0)
                SyncTransactionTrace.Record("Prepared", "ITEMS_BAL", "BALANCE", "Inventory is included in the same immutable sale.", "EXECUTE PROCEDURE ITEM_QTY_LESS(@item,@quantity)");
            // The Prepared records are already written if this send fails, and a failure in plan
            // creation above also reaches the catch.
            var acknowledgement = await inner.SendAsync(envelope, cancellation);
            SyncTransactionTrace.Record("Acknowledged", "HEADSALE/DETSALE", "", "The server returned a durable outcome: " + SyncOperationOutcomes.Status(acknowledgement.Outcome) + ". The local dispatcher must save this receipt.", "");
            // The session completes only after the inner transport has returned an
            // acknowledgement.
            session.Complete(SyncOperationOutcomes.Status(acknowledgement.Outcome));
            return acknowledgement;
        }
        catch (Exception error)
        {
            // Cancellation and any other exception mark the session failed, and the bare throw
            // keeps the original stack trace.
            session.Failed(error);
            throw;
        }
    }
}

public sealed class SyncDiagnosticCloseoutTransport : ICommercialCloseoutTransport
{
    private readonly ICommercialCloseoutTransport inner;
    private readonly SyncDebugStore parentDebug;

    public SyncDiagnosticCloseoutTransport(ICommercialCloseoutTransport inner, SyncDebugStore debug)
    {
        this.inner = inner;
        this.parentDebug = debug;
    }

    public string ClientId => inner.ClientId;
    public string TargetId => inner.TargetId;

    public async Task<CommercialCloseoutAcknowledgement> SendAsync(CommercialCloseoutEnvelope envelope, CancellationToken cancellation = default)
    {
        using var session = new SyncDebugSession(
            parentDebug,
            envelope.ClientId + ":" + envelope.OperationId,
            "Closeout " + envelope.Close.Number,
            "CLOSE_OUT",
            "sclient",
            envelope.Close.Report.Register.Number.Station);
        try
        {
            // The main closeout plan is listed before the annex plans, so a template shared by
            // both is attributed to the main plan's table.
            var values = new[] { FirebirdCloseoutWritePlan.Create(envelope.Close) }.Concat(FirebirdCloseoutAnnexWritePlan.Create(envelope.Close));
            foreach (var value in values.DistinctBy(x => x.Sql))
                SyncTransactionTrace.Record("Prepared", value.Table, "", "Source SQL template. The server applies the complete frozen close in one transaction.", value.Sql);
            var acknowledgement = await inner.SendAsync(envelope, cancellation);
            SyncTransactionTrace.Record("Acknowledged", "CLOSE_OUT", "", "SSocket returned a durable outcome: " + SyncOperationOutcomes.Status(acknowledgement.Outcome) + ". The local dispatcher must persist this receipt.", "");
            session.Complete(SyncOperationOutcomes.Status(acknowledgement.Outcome));
            return acknowledgement;
        }
        catch (Exception error)
        {
            // As with sales, failures are recorded and then rethrown to the caller.
            session.Failed(error);
            throw;
        }
    }
}
