/*
 * Persists paid-out operations, the per-channel output queue for posted sales, the PINPAD response
 * receipt print state and payment correction history in SQLite. Paid-out changes all go through
 * ChangePaidOut, which applies a state rule, requires the request's register to be the open
 * current register and bumps that register's revision in one transaction. Posting enqueues one
 * output row per channel. ReadPendingPaidOutput then serves due sales by target, and
 * CompletePaidOutputWork resolves or reschedules them. Every timestamp is written as UTC
 * round-trip text, so the text comparisons in the SQL follow time order.
 */
using System.Data.Common;
using System.Text.Json;
using OblaRo.Core;
using Microsoft.Data.Sqlite;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore
{
    /// <summary>
    /// Preparing again with the same databaseId succeeds unchanged, but a different one conflicts.
    /// For example, a saved DatabaseId of 5 with databaseId 7 throws, and any value of 0 or less
    /// always throws.
    /// </summary>
    public void PreparePaidOut(Guid id, int databaseId)
        => ChangePaidOut(id, p => p is { Completed: false, Cancelled: false }
            && databaseId > 0 && (p.DatabaseId is null || p.DatabaseId == databaseId)
                ? p with { DatabaseId = databaseId }
                : throw new SaleConflictException("The paid-out attempt no longer matches its saved operation."));

    /// <summary>
    /// Completion needs an earlier PreparePaidOut with the same positive databaseId, because a null
    /// DatabaseId never equals it. Confirming an already completed attempt again is accepted.
    /// </summary>
    public void CompletePaidOut(Guid id, int databaseId)
        => ChangePaidOut(id, p => !p.Cancelled && p.DatabaseId == databaseId && databaseId > 0
            ? p with { Completed = true }
            : throw new SaleConflictException("The paid-out confirmation does not match its attempt."));

    /// <summary>
    /// Cancelling twice is accepted; only a confirmed paid out is refused.
    /// </summary>
    public void CancelPaidOut(Guid id) => ChangePaidOut(id, p =>
        p.Completed ? throw new SaleConflictException("The paid out has already been confirmed.")
        : p with { Cancelled = true });

    /// <summary>
    /// Any throw before Commit leaves the transaction uncommitted, so disposing it rolls back and
    /// nothing is written.
    /// </summary>
    private void ChangePaidOut(Guid id, Func<PaidOutRecord, PaidOutRecord> update)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        var current = ReadPaidOut(db, tx, id) ?? throw new SaleConflictException("The paid out is missing.");
        var updated = update(current);
        PaidOutRules.Validate(updated);
        var register = ReadCommercialRegister(db, tx);
        // With no saved register the left comparison is true, so the condition short-circuits
        // before register.State is read.
        if (register?.Number.RegisterId != updated.Request.RegisterId || register.State != CommercialRegisterState.Open)
            throw new SaleConflictException("Resolve the paid out while its register is still open.");
        // The state column is derived with Completed winning over Cancelled: 1 completed, 2
        // cancelled, 0 still open. The payload is hashed exactly as it is stored.
        var payload = JsonSerializer.Serialize(updated);
        Execute(db, tx, "UPDATE commercial_paid_out SET state=$state,payload=$payload,content_hash=$hash WHERE id=$id",
            ("$state", updated.Completed ? 1 : updated.Cancelled ? 2 : 0),
            ("$payload", payload), ("$hash", ContentHash(payload)), ("$id", id.ToString()));
        // The revision is bumped only when the update changed the record, so an idempotent repeat
        // leaves the register untouched. register! is known to be non-null from the check above,
        // and checked makes an overflowing revision throw before commit.
        if (updated != current) SaveCommercialRegister(db, tx, register!, register with
        {
            Revision = checked(register.Revision + 1),
        });
        tx.Commit();
    }

    /// <summary>
    /// Each sale has one work row per channel, keyed by sale and channel. The index serves the scan
    /// for Pending rows by due time.
    /// </summary>
    private static void InitializePaidOutputWork(SqliteConnection db) => Execute(db, null, """
        CREATE TABLE IF NOT EXISTS commercial_paid_output_work (
          sale_id TEXT NOT NULL REFERENCES commercial_sale_posting(sale_id),
          channel INTEGER NOT NULL DEFAULT 0, outcome TEXT NOT NULL DEFAULT 'Pending',
          created_at TEXT NOT NULL, next_attempt_at TEXT NOT NULL, updated_at TEXT NOT NULL,
          PRIMARY KEY(sale_id,channel));
        CREATE INDEX IF NOT EXISTS commercial_paid_output_ready ON commercial_paid_output_work(outcome,next_attempt_at);
        CREATE TABLE IF NOT EXISTS paid_work_error_history (
          id INTEGER PRIMARY KEY AUTOINCREMENT, component TEXT NOT NULL,
          operation_key TEXT NOT NULL, sale_key TEXT NOT NULL, outcome TEXT NOT NULL,
          reason TEXT NOT NULL, error_type TEXT NOT NULL, hresult INTEGER NOT NULL, occurred_at TEXT NOT NULL);
        """);

    /// <summary>
    /// Every entry gets outcome 'Review' and fixed reason text, keeping only the exception's type
    /// name and HResult. It uses the caller's transaction, so it persists only if the caller
    /// commits.
    /// </summary>
    private static void SavePaidWorkReview(SqliteConnection db, SqliteTransaction tx, string component,
        string operationKey, string saleKey, Exception error)
        => Execute(db, tx, """
            INSERT INTO paid_work_error_history(component,operation_key,sale_key,outcome,reason,error_type,hresult,occurred_at)
            VALUES($component,$operation,$sale,'Review',$reason,$type,$hresult,$at)
            """, ("$component", component), ("$operation", operationKey), ("$sale", saleKey),
            ("$reason", "Saved downstream identity or contents require review; original evidence retained."),
            ("$type", error.GetType().FullName ?? error.GetType().Name), ("$hresult", error.HResult),
            ("$at", DateTimeOffset.UtcNow.ToString("O")));

    /// <summary>
    /// One row is inserted per ReceiptOutputChannel value, all due at the same instant. INSERT OR
    /// IGNORE makes a repeated enqueue for the same sale leave existing rows and their outcomes as
    /// they are.
    /// </summary>
    private static void EnqueuePaidOutputWork(SqliteConnection db, SqliteTransaction tx,
        CommercialSalePosting posting)
    {
        var now = DateTimeOffset.UtcNow.ToString("O");
        foreach (var channel in Enum.GetValues<ReceiptOutputChannel>()) Execute(db, tx, """
            INSERT OR IGNORE INTO commercial_paid_output_work(sale_id,channel,outcome,created_at,next_attempt_at,updated_at)
            VALUES($id,$channel,'Pending',$at,$at,$at)
            """, ("$id", posting.SaleId.ToString()), ("$channel", (int)channel), ("$at", now));
        var snapshot = posting.Sale.Snapshot;
        // Kiosk takes precedence over Restaurant, and the fallback label is used when neither
        // applies.
        var source = snapshot.Header.KioskOrder ? "Kiosk" : snapshot.Header.Restaurant is not null ? "Restaurant" : "OblaRo";
        CaptureKitchenSource(db, tx, snapshot, source, "paid/" + posting.SaleId.ToString("N"),
            posting.Receipt.Invoice, true, posting.Receipt.ReceiptTime);
    }

    /// <summary>
    /// The target is taken from the posting when it exists, otherwise from the intent. Sales with
    /// several due channels are grouped into one result, ordered by the earliest due channel and
    /// then the oldest row. maximum must be 1 to 100.
    /// </summary>
    public IReadOnlyList<CommercialSalePosting> ReadPendingPaidOutput(string targetId, int maximum = 20)
    {
        if (maximum is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(maximum));
        using var db = Open(); using var tx = db.BeginTransaction();
        var ids = new List<string>();
        using (var cmd = Command(db, tx, """
            SELECT w.sale_id FROM commercial_paid_output_work w
            LEFT JOIN commercial_sale_posting p ON p.sale_id=w.sale_id
            LEFT JOIN commercial_sale_intent i ON i.sale_id=w.sale_id
            WHERE COALESCE(p.target_id,i.target_id)=$target AND w.outcome='Pending' AND w.next_attempt_at<=$now
            GROUP BY w.sale_id ORDER BY MIN(w.next_attempt_at), MIN(w.created_at) LIMIT $maximum
            """, ("$target", targetId), ("$now", DateTimeOffset.UtcNow.ToString("O")), ("$maximum", maximum)))
        using (var reader = cmd.ExecuteReader()) while (reader.Read()) ids.Add(reader.GetString(0));
        var results = new List<CommercialSalePosting>();
        var reviews = new List<(Guid Sale, Exception Error)>();
        foreach (var id in ids)
        {
            // If parsing fails the value stays Guid.Empty, and that is what the review diagnostic
            // reports.
            Guid parsed = Guid.Empty;
            try
            {
                if (!Guid.TryParse(id, out parsed) || parsed == Guid.Empty) throw new InvalidDataException("The saved paid output has an invalid sale identity.");
                var posting = ReadPosting(db, tx, parsed) ?? throw new InvalidDataException("Paid output receipt is missing.");
                var sale = ReadFinalization(db, tx, parsed) ?? throw new InvalidDataException("The paid output financial source is missing.");
                // The posted sale must fingerprint identically to the saved finalization, so a
                // posting whose sale no longer matches the finalized sale goes to review instead
                // of output.
                if (CommercialSaleRules.Fingerprint(sale) != CommercialSaleRules.Fingerprint(posting.Sale))
                    throw new InvalidDataException("The paid output differs from its original completed transaction.");
                CommercialSaleRules.Validate(posting.Sale, posting.Receipt);
                results.Add(posting);
            }
            catch (Exception error) when (IsHandoffMetadataFailure(error))
            {
                SavePaidWorkReview(db, tx, "Paid output recovery", id, id, error);
                reviews.Add((parsed, error));
                // Only Pending channels move to Review, so channels already completed or ignored
                // keep their outcome.
                Execute(db, tx, "UPDATE commercial_paid_output_work SET outcome='Review',updated_at=$at WHERE sale_id=$id AND outcome='Pending'",
                    ("$id", id), ("$at", DateTimeOffset.UtcNow.ToString("O")));
            }
        }
        tx.Commit();
        // Diagnostics are recorded after Commit, so they only report reviews that were actually
        // saved.
        foreach (var review in reviews)
            PaidSaleDiagnostics.Record("Paid output recovery", review.Sale, "", "Review", review.Error);
        return results;
    }

    /// <summary>
    /// This reads without a transaction. It is true only when that channel's row is both Pending
    /// and already due.
    /// </summary>
    public bool HasPendingPaidOutput(Guid saleId, ReceiptOutputChannel channel)
    {
        using var db = Open();
        return Scalar(db, null, """
            SELECT 1 FROM commercial_paid_output_work WHERE sale_id=$id AND channel=$channel
            AND outcome='Pending' AND next_attempt_at<=$now
            """, ("$id", saleId.ToString()), ("$channel", (int)channel), ("$now", DateTimeOffset.UtcNow.ToString("O"))) is not null;
    }

    public void CompletePaidOutputWork(Guid saleId, string outcome, ReceiptOutputChannel? channel = null)
    {
        // "Pending" acts as a retry: the row stays Pending and becomes due 10 seconds later. Every
        // other outcome sets next_attempt_at to now.
        if (outcome is not ("Completed" or "Review" or "Ignored" or "Pending")) throw new ArgumentException("Invalid output outcome.");
        using var db = Open(); using var tx = db.BeginTransaction();
        var now = DateTimeOffset.UtcNow;
        // Only Pending rows change, and a null channel updates every channel of the sale. No
        // matching row is a silent no-op.
        Execute(db, tx, """
            UPDATE commercial_paid_output_work SET outcome=$outcome, next_attempt_at=$next,updated_at=$at
            WHERE sale_id=$id AND outcome='Pending' AND ($channel IS NULL OR channel=$channel)
            """, ("$id", saleId.ToString()), ("$outcome", outcome),
            ("$channel", channel is null ? null : (int)channel.Value),
            ("$next", (outcome == "Pending" ? now.AddSeconds(10) : now).ToString("O")),
            ("$at", now.ToString("O")));
        tx.Commit();
    }

    public string ReadJalreraResponseOutput(Guid documentId)
    {
        using var db = Open();
        // A missing row, or a state that is not text, throws instead of returning.
        return Scalar(db, null, "SELECT state FROM jalrera_response_output WHERE document_id=$id",
            ("$id", documentId.ToString())) as string
            ?? throw new InvalidOperationException("The PINPAD response receipt is not saved.");
    }

    /// <summary>
    /// State moves from Ready to Started, or from Suppressed to Started only for an explicit copy.
    /// It returns false when nothing changed, for example a Suppressed row without explicitCopy, or
    /// a row already Started or Spooled, so a second caller does not print again.
    /// </summary>
    public bool TryBeginJalreraResponseOutput(Guid documentId, bool explicitCopy = false)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        var doc = ReadDocument(db, tx, "ticket", documentId);
        if (doc?.Kind != OblaRo.Core.ReceiptDocumentKind.JalreraResponse)
            throw new InvalidOperationException("The PINPAD response receipt is not saved.");
        using var cmd = Command(db, tx,
            "UPDATE jalrera_response_output SET state='Started' WHERE document_id=$id AND (state='Ready' OR (state='Suppressed' AND $copy=1))",
            ("$id", documentId.ToString()), ("$copy", explicitCopy ? 1 : 0));
        var ok = cmd.ExecuteNonQuery() == 1; tx.Commit(); return ok;
    }
    public void ConfirmJalreraResponseOutput(Guid documentId, string acknowledgement)
    {
        if (string.IsNullOrWhiteSpace(acknowledgement)) throw new ArgumentException("Printer acknowledgement is required.");
        using var db = Open(); using var tx = db.BeginTransaction();
        // Confirming an already Spooled row is accepted and replaces its acknowledgement. A row
        // that was never started throws and nothing is committed.
        using var cmd = Command(db, tx,
            "UPDATE jalrera_response_output SET state='Spooled',acknowledgement=$ack WHERE document_id=$id AND state IN ('Started','Spooled')",
            ("$id", documentId.ToString()), ("$ack", acknowledgement));
        if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("The PINPAD response print attempt is not saved.");
        tx.Commit();
    }

    public IReadOnlyList<OblaRo.Core.CommercialPaymentCorrection> ReadPaymentCorrections(Guid saleId)
    {
        // Rows come back in rowid order, and a sale with no corrections yields an empty list.
        using var db = Open(); using var cmd = Command(db, null,
            "SELECT operation_id,payload,payload_hash FROM commercial_payment_correction WHERE sale_id=$sale ORDER BY rowid",
            ("$sale", saleId.ToString()));
        using var reader = cmd.ExecuteReader(); var result = new List<OblaRo.Core.CommercialPaymentCorrection>();
        while (reader.Read())
        {
            var payload = reader.GetString(1);
            var value = JsonSerializer.Deserialize<OblaRo.Core.CommercialPaymentCorrection>(payload)
                ?? throw new InvalidDataException("Invalid saved payment correction.");
            // Each row must hash to its stored hash and match its operation id column and the
            // requested sale. One mismatch fails the whole read instead of skipping the row.
            if (ContentHash(payload) != reader.GetString(2) || value.OperationId.ToString() != reader.GetString(0) ||
                value.Posting.SaleId != saleId) throw new InvalidDataException("The payment correction history changed.");
            result.Add(value);
        }
        return result.AsReadOnly();
    }
}
