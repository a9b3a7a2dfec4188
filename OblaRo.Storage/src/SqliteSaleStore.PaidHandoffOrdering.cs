/*
 * Decides, in one transaction, which owner is responsible for delivering a completed paid sale's
 * receipt. The public entrypoint reads and validates the frozen finalization, the assigned receipt
 * and the posting. The private overload then checks the queue, route and deferred rows in a fixed
 * order, and either accepts the single owner it finds or creates deferred receipt and output work
 * under a savepoint. A metadata failure is caught, a review row holding JSON evidence from every
 * related table is written and committed, and the error is rethrown to the caller.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;

using OblaRo.Core;
using Microsoft.Data.Sqlite;

namespace OblaRo.Storage;

// Paid sales must never leave durable state without their customer delivery
// row, and existing queueable rows must not be renamed into guessed identity.
// This partial keeps that ownership invariant independent of recovery timing.
public sealed partial class SqliteSaleStore
{
    /// <summary>
    /// Holds one review row per sale. The primary key also references sale_finalization, so a
    /// review cannot exist without a frozen snapshot. Empty-string defaults let a row be stored
    /// even when the target or invoice could not be recovered.
    /// </summary>
    private static void InitializePaidHandoffs(SqliteConnection db) => Execute(db, null, """
        CREATE TABLE IF NOT EXISTS commercial_paid_handoff_review (
          sale_id TEXT NOT NULL PRIMARY KEY REFERENCES sale_finalization(sale_id), target_id TEXT NOT NULL DEFAULT '',
          invoice TEXT NOT NULL DEFAULT '', reason TEXT NOT NULL DEFAULT '', evidence TEXT NOT NULL DEFAULT '', evidence_hash TEXT NOT NULL DEFAULT '',
          created_at TEXT, updated_at TEXT);
        """);

    // Completed-sale payment screens must use this entrypoint. It validates the
    // durable original sale and existing ingress evidence before deriving or
    // restoring the exact queue owner. Uncertain delivery metadata is retained
    // as a recoverable review fact and remains fail-closed for the screen.
    public CommercialSalePosting EnsurePaidReceiptHandoff(Guid saleId)
    {
        // If an exception is not matched as a metadata failure, the transaction is disposed
        // without a commit, so that error leaves no writes behind.
        using var db = Open(); using (var tx = db.BeginTransaction())
        {
            // These first checks sit outside the try, so a missing snapshot or failed financial
            // evidence escapes without writing a review row.
            var frozen = ReadFinalization(db, tx, saleId) ?? throw new SaleConflictException("The paid sale is missing its durable completed snapshot.");
            CommercialSaleRules.ValidateFinancialEvidence(frozen);
            // Stays null when the receipt read itself fails, and the review then takes its target
            // and invoice from the intent table.
            CommercialReceipt assigned = null;
            CommercialSalePosting posting;
            try
            {
                assigned = ReadCommercialReceipt(db, tx, saleId) ?? throw new InvalidDataException("The original receipt identity is missing.");
                CommercialSaleRules.ValidateReceipt(frozen.Snapshot.Header, assigned);
                posting = ReadPosting(db, tx, saleId) ?? throw new InvalidDataException("The paid receipt is missing its posting record.");
                EnsurePaidReceiptHandoff(db, tx, posting, frozen, assigned);
            }
            catch (Exception error) when (IsHandoffMetadataFailure(error))
            {
                // The commit happens before the rethrow so the review survives while the screen
                // still sees the failure; writes made inside the handoff savepoint have already
                // been undone.
                SavePaidHandoffReview(db, tx, frozen, assigned, error);
                tx.Commit();
                PaidSaleDiagnostics.Record("paid receipt handoff", saleId, "", "ReviewRetained", error);
                throw;
            }
            tx.Commit();
            return posting;
        }
    }

    /// <summary>
    /// These types are treated as inconsistent stored data. Other errors, such as a
    /// SqliteException, do not match and roll back the whole transaction without a review.
    /// </summary>
    private static bool IsHandoffMetadataFailure(Exception error) => error is
        InvalidDataException or SaleConflictException or InvalidOperationException or ArgumentException
        or FormatException or OverflowException or JsonException or NullReferenceException
        or IndexOutOfRangeException or KeyNotFoundException or NotSupportedException or InvalidCastException;

    private static void EnsurePaidReceiptHandoff(SqliteConnection db, SqliteTransaction tx, CommercialSalePosting posting,
        SaleFinalization frozen, CommercialReceipt assigned)
    {
        // The receipt time is copied from the assigned receipt before the record comparison, so a
        // differing receipt time is tolerated; any other field difference throws.
        if (CommercialSaleRules.Fingerprint(posting.Sale) != CommercialSaleRules.Fingerprint(frozen) || posting.Receipt with { ReceiptTime = assigned.ReceiptTime } != assigned)
            throw new InvalidDataException("The delivery does not match the original frozen paid receipt.");
        CommercialSaleRules.Validate(posting.Sale, posting.Receipt);
        var saleId = posting.SaleId;
        // Each Scalar read yields null when there is no row, and the branches below read null as
        // no owner of that kind.
        var client = Scalar(db, tx, "SELECT client_id FROM commercial_sale_route WHERE sale_id=$id",
            ("$id", saleId.ToString())) as string;
        var saleDelivery = ReadSaleDelivery(db, tx, saleId);
        var receipt = Scalar(db, tx, "SELECT target_id FROM commercial_deferred_receipt WHERE sale_id=$id",
            ("$id", saleId.ToString())) as string;
        var details = Scalar(db, tx, "SELECT target_id FROM commercial_deferred_detail WHERE sale_id=$id",
            ("$id", saleId.ToString())) as string;
        // An existing queue row wins. It must carry the route's client, and no deferred owner may
        // exist beside it. For example, queue client A with route client A and no deferred rows
        // returns without any write.
        if (saleDelivery is not null)
        {
            if (client != saleDelivery.Envelope.ClientId || receipt is not null || details is not null)
                throw new InvalidDataException("The queued receipt has conflicting original delivery routes.");
            return;
        }
        // A route without its queue row is not rebuilt, because recreating it would give the sale
        // a new queue position.
        if (client is not null)
            throw new InvalidDataException("The original sales queue record is missing; its FIFO position must not be guessed.");
        // A deferred receipt owner is accepted only when its destination equals the posting's
        // receipt target.
        if (receipt is not null)
        {
            if (receipt != posting.Receipt.TargetId)
                throw new InvalidDataException("The deferred receipt destination differs from the original receipt.");
            return;
        }
        if (details is not null)
        {
            // A deferred detail owner also needs its detail rows to still exist.
            if (details != posting.Receipt.TargetId || !HasDeferredDetails(db, tx, saleId))
                throw new InvalidDataException("The deferred details do not match the saved posting state and destination.");
            return;
        }
        // When no owner is found, a CompletedReceiptPending posting returns without creating one.
        if (posting.State == SalePostingState.CompletedReceiptPending) return;
        // The savepoint lets a failure in any of the following writes be undone while the outer
        // transaction stays usable, so the caller can still commit the review row.
        Execute(db, tx, "SAVEPOINT paid_receipt_handoff");
        try
        {
            FreezeReceiptFormat(db, tx, saleId, frozen.Snapshot.Header.Station);
            SaveDeferredReceipt(db, tx, posting);
            EnqueuePaidOutputWork(db, tx, posting);
            SaveReceiptPostingEvent(db, tx, posting, new ReceiptPostingEvent(saleId, posting.Receipt.Invoice,
                DateTimeOffset.UtcNow, posting.NeedsReview ? "Review" : "Pending",
                "Recovered durable delivery ownership for the original paid receipt; payment and remote confirmation unchanged.", "", ""));
            Execute(db, tx, "RELEASE SAVEPOINT paid_receipt_handoff");
        }
        catch
        {
            Execute(db, tx, "ROLLBACK TO SAVEPOINT paid_receipt_handoff");
            // Rolling back to a savepoint does not remove it, so the release restores the
            // transaction's savepoint stack before the rethrow.
            Execute(db, tx, "RELEASE SAVEPOINT paid_receipt_handoff");
            throw;
        }
    }

    private static void SavePaidHandoffReview(SqliteConnection db, SqliteTransaction tx,
        SaleFinalization frozen, CommercialReceipt? receipt, Exception error)
    {
        var saleId = frozen.Snapshot.Header.SaleId;
        // Prefers the receipt already read. If that read failed, the value comes from the sale
        // intent row, and a missing value becomes the empty string.
        string? targetId = receipt?.TargetId ?? Scalar(db, tx, "SELECT target_id FROM commercial_sale_intent WHERE sale_id=$id",
            ("$id", saleId.ToString())) as string ?? "";
        string? invoice = receipt?.Invoice ?? Scalar(db, tx, "SELECT invoice FROM commercial_sale_intent WHERE sale_id=$id",
            ("$id", saleId.ToString())) as string ?? "";
        // Only a 64-character hexadecimal target is kept; anything else, such as a 63-character
        // value, is stored as empty.
        if (targetId is not { Length: 64 } || targetId.Any(c => !Uri.IsHexDigit(c))) targetId = "";
        // The invoice must be 11 characters with a dash at index 2 and ASCII digits everywhere
        // else, as in "12-34567890"; any other value becomes empty.
        if (invoice is not { Length: 11 } || invoice[2] != '-' || invoice.Where((_, i) => i != 2).Any(c => !char.IsAsciiDigit(c)))
            invoice = "";
        // Captures every related row set. The send-order rows are matched on their operation
        // column rather than on sale_id.
        string evidence = JsonSerializer.Serialize(new
        {
            intent = ReadHandoffEvidence(db, tx, "commercial_sale_intent", "sale_id", saleId),
            posting = ReadHandoffEvidence(db, tx, "commercial_sale_posting", "sale_id", saleId),
            route = ReadHandoffEvidence(db, tx, "commercial_sale_route", "sale_id", saleId),
            outbox = ReadHandoffEvidence(db, tx, "commercial_sale_outbox", "sale_id", saleId),
            receipt = ReadHandoffEvidence(db, tx, "commercial_deferred_receipt", "sale_id", saleId),
            details = ReadHandoffEvidence(db, tx, "commercial_deferred_detail", "sale_id", saleId),
            events = ReadHandoffEvidence(db, tx, "sync_send_order", "operation", saleId)
        }); var now = DateTimeOffset.UtcNow;
        string detail = "Delivery metadata requires recovery (" + error.GetType().Name + "); the original paid receipt, route and unconfirmed work are preserved.";
        // On a repeated failure for the same sale only updated_at changes, so the first reason,
        // evidence and hash are kept.
        Execute(db, tx, """
            INSERT INTO commercial_paid_handoff_review
              (sale_id,target_id,invoice,reason,evidence,evidence_hash,created_at,updated_at)
            VALUES($id,$target,$invoice,$reason,$evidence,$hash,$at,$at)
            ON CONFLICT(sale_id) DO UPDATE SET updated_at=excluded.updated_at
            """, ("$id", saleId.ToString()), ("$target", targetId), ("$invoice", invoice),
            ("$reason", detail), ("$evidence", evidence), ("$hash", ContentHash(evidence)), ("$at", now.ToString("O")));
        // The processing event reuses the review's detail and timestamp and the validated,
        // possibly emptied, target and invoice.
        SaveProcessingEvent(db, tx, targetId, new ReceiptPostingEvent(saleId, invoice, now,
            "Review", detail, "", ""));
    }

    private static IReadOnlyList<Dictionary<string, object?>> ReadHandoffEvidence(SqliteConnection db,
        SqliteTransaction tx, string table, string identityColumn, Guid saleId)
    {
        using var command = Command(db, tx, $"SELECT * FROM {table} WHERE {identityColumn}=$id", ("$id", saleId.ToString()));
        using var reader = command.ExecuteReader(); var result = new List<Dictionary<string, object?>>();
        while (reader.Read())
        {
            var row = new Dictionary<string, object?>();
            // Each row becomes a dictionary keyed by column name, and database NULL is mapped to
            // null so the JSON evidence writes null.
            for (int index = 0; index < reader.FieldCount; index++) row.Add(reader.GetName(index), reader.IsDBNull(index) ? null : reader.GetValue(index));
            result.Add(row);
        }
        return result;
    }
}
