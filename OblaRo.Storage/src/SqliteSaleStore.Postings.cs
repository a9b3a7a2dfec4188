/*
 * Manages commercial receipts for sales in SQLite: assigning a receipt to an open sale, freezing
 * it into a posting once the sale completes, reading receipts, postings and invoice numbers, and
 * cancelling a posting that has not yet been sent. AssignCommercialReceipt writes a
 * commercial_sale_intent row, plus an optional route row. FreezeCommercialPosting later turns that
 * intent into a commercial_sale_posting row with delivery and output work. CancelUnsentPayments
 * deletes the posting and its dependent rows, keeps copies of them in a
 * commercial_payment_correction record, and leaves the intent in place. AcquirePostingLease takes
 * an exclusive lock file so that posting work does not overlap across connections or processes.
 */
using Microsoft.Data.Sqlite;
using System.Text;
using System.Text.Json;
using OblaRo.Core;
#region System
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.IO;
#endregion

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore : IAccountPaymentJournal, ICatalogItemJournal,
    ICommercialCloseoutOutbox, ICommercialRegisterJournal, ISaleArchiveStore, ISaleStore, ISuspendedSaleStore,
    IRegisterJournalReader, ICompletedSaleReader, ISaleAuditReader, ISaleFinalizationReader,
    INamedOrderStore, ILocalCashOutStore, ILocalReceiptReturnStore, IPracticeRegisterStore,
    ICommercialDeferredCloses, ICommercialDeferredDetails, ICommercialSaleJournal,
    ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers,
    INamedKitchenOrderStore, ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal,
    ICommercialPaymentCorrectionStore, ICommercialReceiptReader, IReceiptDocumentStore,
    ICommercialRecoveryJournal, IRestaurantSaleStore, IRestaurantGuestPaymentStore,
    IRestaurantGuestSelectionStore, IRestaurantSplitStore, ICommercialSaleOutbox
{
    /// <summary>
    /// Reopens a completed commercial sale whose payment has not been handed to synchronization.
    /// The caller's snapshot and expected posting must still match the database exactly, and the
    /// same operationId can be replayed safely.
    /// </summary>
    public SaleSnapshot CancelUnsentPayments(SaleSnapshot current, CommercialSalePosting expected,
        Guid operationId, int cashier)
    {
        // The cashier must lie in 1..32767, the positive range of a short, and the snapshot and
        // the posting must describe the same sale.
        if (operationId == Guid.Empty || cashier is < 1 or > short.MaxValue ||
            current.Header.SaleId != expected.SaleId)
            throw new ArgumentException("A cashier and this receipt's payment correction are required.");
        // The lease is taken before the database is opened and is held until the method returns,
        // so no other posting can run while this one is checked and rewritten.
        using var _ = AcquirePostingLease();
        using var db = Open();
        using var tx = db.BeginTransaction();
        if (ReadSaleDelivery(db, tx, expected.SaleId) is not null)
            throw new SaleConflictException("This sale has been handed to synchronization and may already be recorded on the server. Preserve it and use the normal return process after confirmation.");
        // Fingerprints the request so that a retry with the same operationId can be told apart
        // from a different request that reuses the id.
        var request = CommercialSaleRules.Fingerprint(new { Posting = expected, Cashier = cashier });
        // On a replay with an identical request, the correction already happened, so the current
        // active snapshot is returned without changing anything.
        if (Scalar(db, tx, "SELECT request_hash FROM commercial_payment_correction WHERE operation_id=$op",
            ("$op", operationId.ToString())) is string seen)
        {
            if (seen != request)
                throw new SaleConflictException("This correction was already recorded with different details.");
            var result = ReadActive(db, tx, expected.SaleId.ToString());
            tx.Commit();
            return result;
        }
        VerifyRevision(db, tx, current);
        var saved = ReadPosting(db, tx, expected.SaleId) ??
            throw new SaleConflictException("The saved receipt is missing.");
        // Comparing serialized JSON checks structural equality across three things: the saved
        // posting against the expected one, the snapshot frozen in the posting against the
        // caller's, and the active sale against the caller's.
        if (CommercialSaleRules.Fingerprint(saved) != CommercialSaleRules.Fingerprint(expected) ||
            JsonSerializer.Serialize(saved.Sale.Snapshot) != JsonSerializer.Serialize(current) ||
            JsonSerializer.Serialize(ReadActive(db, tx, expected.SaleId.ToString())) != JsonSerializer.Serialize(current))
            throw new SaleConflictException("The receipt or its posting state changed. Review it again.");
        var snapshot = CommercialPaymentCorrections.Reopen(saved, DateTimeOffset.UtcNow);
        VerifiedCompleted(db, tx, current);
        RequireCommercialMovement(db, tx, current, snapshot);
        // A commercial_station row with id 1 switches on the station check, which requires the
        // correcting cashier to be valid for the sale's station.
        if (Scalar(db, tx, "SELECT 1 FROM commercial_station WHERE id=1") is not null)
            RequireCommercialCashier(db, tx, current.Header.Station, cashier);
        // A row for this sale in any of these tables means the sale has moved past the point where
        // its payment can be reopened.
        foreach (var table in new[] { "cash_sale_archive", "commercial_receipt_output", "commercial_kitchen_output",
            "commercial_kitchen_second_output", "commercial_drawer_output", "commercial_deferred_detail",
            "commercial_paid_handoff_review", "commercial_sale_route" })
            if (Scalar(db, tx, $"SELECT 1 FROM {table} WHERE sale_id=$sale", ("$sale", expected.SaleId.ToString())) is not null)
                throw new SaleConflictException("This receipt was archived or handed to another operation. Keep it for review.");
        // Output work that is still Pending is retired by the correction. Any other outcome means
        // a document may already exist, so the correction is refused.
        if (Scalar(db, tx, "SELECT 1 FROM commercial_paid_output_work WHERE sale_id=$sale AND outcome<>'Pending'",
            ("$sale", expected.SaleId.ToString())) is not null)
            throw new SaleConflictException("An output operation has already been resolved. Keep its original receipt for review.");
        // A missing deferred receipt is allowed. Only a stored destination that differs from the
        // posting's blocks the correction.
        if (Scalar(db, tx, "SELECT target_id FROM commercial_deferred_receipt WHERE sale_id=$sale",
            ("$sale", expected.SaleId.ToString())) is string targetId && targetId != expected.Receipt.TargetId)
            throw new SaleConflictException("The deferred receipt destination changed. Keep it for review.");
        // A linked named order must still be Completed at the same version. It is then saved back
        // in the Editing state with the reopened snapshot.
        if (current.Header.Order is { } order)
        {
            if (Scalar(db, tx, "SELECT 1 FROM named_order WHERE order_id=$id AND state='Completed' AND version=$version",
                ("$id", order.Id.ToString()), ("$version", order.Version)) is null)
                throw new SaleConflictException("The saved order changed before correcting its payment.");
            PersistOrder(db, tx, snapshot, NamedOrderRules.Summary(snapshot, DateTimeOffset.UtcNow), "Editing",
                snapshot.Header.SaleId, created: false);
        }
        // Copies of every row about to be deleted are captured first and stored in the correction
        // record as RetiredLocalWork, so the removed local work can still be reviewed.
        var affectedEvidence = new Dictionary<string, IReadOnlyList<Dictionary<string, object?>>>();
        foreach (var table in new[] { "commercial_deferred_receipt", "commercial_paid_output_work",
            "commercial_sale_posting", "sale_finalization", "receipt_return_use" })
            affectedEvidence.Add(table, ReadHandoffEvidence(db, tx, table, "sale_id", saved.SaleId));
        foreach (var table in new[] { "commercial_register_event", "practice_register_event" })
            affectedEvidence.Add(table, ReadHandoffEvidence(db, tx, table, "event_id", saved.SaleId));
        var record = new CommercialPaymentCorrection(operationId, saved, cashier, DateTimeOffset.UtcNow, snapshot)
        { RetiredLocalWork = JsonSerializer.SerializeToElement(affectedEvidence) };
        var payload = JsonSerializer.Serialize(record);
        // The record is stored with its request fingerprint, which the replay check uses, and with
        // a content hash of its payload.
        Execute(db, tx, "INSERT INTO commercial_payment_correction VALUES($op,$sale,$request,$payload,$hash)",
            ("$op", operationId.ToString()), ("$sale", saved.SaleId.ToString()),
            ("$request", request), ("$payload", payload), ("$hash", ContentHash(payload)));
        // commercial_sale_intent is not deleted, so the sale keeps its assigned target and invoice
        // when it is completed again.
        foreach (var table in new[] { "commercial_paid_output_work", "commercial_deferred_receipt",
            "commercial_sale_posting", "sale_finalization", "receipt_return_use" })
            Execute(db, tx, $"DELETE FROM {table} WHERE sale_id=$sale", ("$sale", saved.SaleId.ToString()));
        // Only rows of kind 'sale' are deleted, even though the evidence above was read by
        // event_id alone.
        foreach (var table in new[] { "commercial_register_event", "practice_register_event" })
            Execute(db, tx, $"DELETE FROM {table} WHERE kind='sale' AND event_id=$sale",
                ("$sale", saved.SaleId.ToString()));
        // Each register that exists gets its revision raised by one, so a register state read
        // before this correction no longer matches.
        var commercial = ReadCommercialRegister(db, tx);
        if (commercial is not null)
            SaveCommercialRegister(db, tx, commercial, commercial with { Revision = commercial.Revision + 1 });
        var practice = ReadOpenRegister(db, tx, current.Header.Station, current.Header.Cashier);
        if (practice is not null)
            SaveRegisterState(db, tx, practice, practice with { Revision = practice.Revision + 1 });
        // Replaces the stored active sale with the reopened snapshot in the same transaction that
        // removed the posting.
        ApplySnapshot(db, tx, current, snapshot);
        tx.Commit();
        return snapshot;
    }
    /// <summary>
    /// Looks up assigned invoices for a list of sales. Sales without an intent row are absent from
    /// the result. Duplicate ids are removed, and the query runs in chunks of 64 parameters. For
    /// example, 130 distinct ids run as queries of 64, 64 and 2 inside one deferred transaction.
    /// </summary>
    public IReadOnlyDictionary<Guid, string> ReadInvoiceNumbers(IReadOnlyList<Guid> sales)
    {
        using var db = Open();
        using var tx = db.BeginTransaction(deferred: true);
        var result = new Dictionary<Guid, string>();
        foreach (var batch in sales.Distinct().Chunk(64))
        {
            // Parameters are named $id0 up to $id63 within each chunk, and the same names are
            // spliced into the IN list.
            var parameters = batch.Select((id, i) => ("$id" + i, (object)id.ToString())).ToArray();
            using var c = Command(db, tx, "SELECT sale_id,invoice FROM commercial_sale_intent WHERE sale_id IN (" +
                string.Join(",", parameters.Select(x => x.Item1)) + ")", parameters);
            using var reader = c.ExecuteReader();
            while (reader.Read()) result.Add(Guid.Parse(reader.GetString(0)), reader.GetString(1));
        }
        tx.Commit();
        return result;
    }
    public CommercialReceipt? ReadCommercialReceipt(Guid saleId)
    {
        using var db = Open();
        return ReadCommercialReceipt(db, null, saleId);
    }
    /// <summary>
    /// Reads the stored receipt and checks that the target and invoice inside the JSON payload
    /// still match the indexed columns. The transaction may be null for a standalone read.
    /// </summary>
    private static CommercialReceipt? ReadCommercialReceipt(SqliteConnection db,
        SqliteTransaction? tx, Guid saleId)
    {
        using var c = Command(db, tx, "SELECT target_id,invoice,payload FROM commercial_sale_intent WHERE sale_id=$id",
            ("$id", saleId.ToString()));
        using var r = c.ExecuteReader();
        if (!r.Read()) return null;
        var receipt = JsonSerializer.Deserialize<CommercialReceipt>(r.GetString(2)) ??
            throw new InvalidDataException("Invalid commercial receipt.");
        if (receipt.TargetId != r.GetString(0) || receipt.Invoice != r.GetString(1))
            throw new InvalidDataException("The receipt identity changed.");
        return receipt;
    }
    /// <summary>
    /// Creates the posting tables if they do not exist. UNIQUE(target_id,invoice) stops two sales
    /// from holding the same invoice for one target, and every posting must reference an existing
    /// intent.
    /// </summary>
    private static void InitializePostings(SqliteConnection db) => Execute(db, null,
        """
        CREATE TABLE IF NOT EXISTS commercial_sale_intent (
          sale_id TEXT PRIMARY KEY, target_id TEXT NOT NULL, invoice TEXT NOT NULL, payload TEXT NOT NULL,
          UNIQUE(target_id,invoice));
        CREATE TABLE IF NOT EXISTS commercial_sale_posting (
          sale_id TEXT PRIMARY KEY REFERENCES commercial_sale_intent(sale_id), target_id TEXT NOT NULL,
          state INTEGER NOT NULL, revision INTEGER NOT NULL, payload TEXT NOT NULL, payload_hash TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS commercial_sale_pending ON commercial_sale_posting(target_id,state);
        CREATE TABLE IF NOT EXISTS commercial_recovery (
          review_id TEXT PRIMARY KEY, entity_id TEXT NOT NULL, payload TEXT NOT NULL, content_hash TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS commercial_payment_correction (
          operation_id TEXT PRIMARY KEY, sale_id TEXT NOT NULL, request_hash TEXT NOT NULL,
          payload TEXT NOT NULL, payload_hash TEXT NOT NULL);
        """);
    /// <summary>
    /// Reserves a commercial receipt for an open sale before any money is taken. Repeating the call
    /// with the identical receipt and route succeeds without changing anything.
    /// </summary>
    public void AssignCommercialReceipt(SaleSnapshot previous, CommercialReceipt receipt,
        string? queueClientId = null)
    {
        CommercialSaleRules.ValidateReceipt(previous.Header, receipt);
        if (queueClientId != null && !CommercialCloseoutQueueRules.IsIdentity(queueClientId))
            throw new ArgumentException("A paired client identity is required for the sale queue.");
        // A null Tenders or Cash compares as not greater than zero, so a sale with no payment
        // records passes this check.
        if (previous.Header.Status is not "Open" || previous.Header.Tenders?.Received > 0 ||
            previous.Header.Cash?.Received > 0)
            throw new InvalidOperationException("Assign the commercial receipt before accepting a payment.");
        using var db = Open();
        using var tx = db.BeginTransaction();
        VerifyRevision(db, tx, previous);
        if (JsonSerializer.Serialize(ReadActive(db, tx, previous.Header.SaleId.ToString())) !=
            JsonSerializer.Serialize(previous))
            throw new SaleConflictException("The saved sale changed before assigning its receipt.");
        // In station mode the receipt must belong to the open commercial register for the same
        // target, closeout and station.
        if (Scalar(db, tx, "SELECT 1 FROM commercial_station WHERE id=1") is not null)
        {
            var register = ReadCommercialRegister(db, tx);
            if (register is null || register.State != CommercialRegisterState.Open ||
                register.Number.TargetId != receipt.TargetId ||
                register.Number.Closeout != receipt.Closeout ||
                register.Number.Station != previous.Header.Station)
                throw new SaleConflictException("The receipt does not belong to the open station register.");
        }
        if (Scalar(db, tx, "SELECT payload FROM commercial_sale_intent WHERE sale_id=$sale",
            ("$sale", previous.Header.SaleId.ToString())) is string existing)
        {
            if (existing != JsonSerializer.Serialize(receipt))
                throw new SaleConflictException("This sale already has a different commercial receipt.");
            // A missing route reads as null, which matches a null queueClientId. Any other
            // difference in the route is refused.
            if (Scalar(db, tx, "SELECT client_id FROM commercial_sale_route WHERE sale_id=$id",
                    ("$id", previous.Header.SaleId.ToString())) as string != queueClientId)
                throw new SaleConflictException("The saved sale's posting route cannot be changed.");
            tx.Commit(); return;
        }
        // A sale that already has a local finalization cannot later gain a commercial receipt.
        if (Scalar(db, tx, "SELECT 1 FROM sale_finalization WHERE sale_id=$sale",
            ("$sale", previous.Header.SaleId.ToString())) is not null)
            throw new SaleConflictException("A completed local receipt cannot be converted into a commercial sale.");
        // The unique key on target and invoice makes this insert fail if another sale already
        // holds the same invoice.
        Execute(db, tx, "INSERT INTO commercial_sale_intent VALUES($sale,$target,$invoice,$payload)",
            ("$sale", previous.Header.SaleId.ToString()), ("$target", receipt.TargetId),
            ("$invoice", receipt.Invoice), ("$payload", JsonSerializer.Serialize(receipt)));
        if (queueClientId != null)
            Execute(db, tx, "INSERT INTO commercial_sale_route VALUES($sale,$client)",
                ("$sale", previous.Header.SaleId.ToString()), ("$client", queueClientId));
        tx.Commit();
    }
    /// <summary>
    /// Builds the ready posting for a completed sale that has a receipt intent, and returns without
    /// doing anything for sales that have none. Evidence validation runs before the savepoint, so
    /// its failures are not caught here.
    /// </summary>
    private static void FreezeCommercialPosting(SqliteConnection db, SqliteTransaction tx,
        SaleSnapshot sale)
    {
        var payload = Scalar(db, tx,
            "SELECT payload FROM commercial_sale_intent WHERE sale_id=$sale",
            ("$sale", sale.Header.SaleId.ToString())) as string;
        if (payload is null) return;
        var finalization = SaleFinalization.Create(sale);
        CommercialSaleRules.ValidateFinancialEvidence(finalization);
        CommercialReceipt? receipt = null;
        // Handoff metadata failures roll back only this savepoint's work and are recorded for
        // review. Any other exception propagates to the caller's transaction.
        Execute(db, tx, "SAVEPOINT paid_receipt_setup");
        try
        {
            receipt = JsonSerializer.Deserialize<CommercialReceipt>(payload)
                ?? throw new InvalidDataException("Invalid commercial receipt assignment.");
            // The receipt time comes from the sale's completion time converted to local time,
            // replacing the value stored at assignment.
            receipt = receipt with
            {
                ReceiptTime = (sale.Header.CompletedAt ?? throw new InvalidDataException(
                    "The payment completion time is missing.")).ToLocalTime()
            };
            CommercialSaleRules.Validate(finalization, receipt);
            // New postings always start in the Ready state with revision 0, matching the literal 0
            // in the insert.
            var posting = new CommercialSalePosting(receipt, finalization,
                SalePostingState.Ready, 0);
            var stored = JsonSerializer.Serialize(posting);
            Execute(db, tx, "INSERT INTO commercial_sale_posting VALUES($sale,$target,$state,0,$payload,$hash)",
                ("$sale", posting.SaleId.ToString()), ("$target", receipt.TargetId),
                ("$state", (int)posting.State), ("$payload", stored),
                ("$hash", CommercialSaleRules.Fingerprint(posting)));
            FreezeSaleDelivery(db, tx, posting);
            EnqueuePaidOutputWork(db, tx, posting);
            Execute(db, tx, "RELEASE SAVEPOINT paid_receipt_setup");
        }
        catch (Exception exception) when (IsHandoffMetadataFailure(exception))
        {
            // ROLLBACK TO leaves the savepoint open, so it must still be released before the outer
            // transaction continues.
            Execute(db, tx, "ROLLBACK TO SAVEPOINT paid_receipt_setup");
            Execute(db, tx, "RELEASE SAVEPOINT paid_receipt_setup");
            // The receipt is null here if deserialization failed before it was assigned.
            SavePaidHandoffReview(db, tx, finalization, receipt, exception);
        }
    }
    /// <summary>
    /// Opens a lock file next to the database with FileShare.None, and the returned stream is the
    /// lease. While another holder has it open, the open fails with an IOException, reported as a
    /// conflict. Disposing the stream releases the lock.
    /// </summary>
    public IDisposable AcquirePostingLease()
    {
        var path = new SqliteConnectionStringBuilder(connectionString).DataSource + ".posting.lock";
        try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new SaleConflictException("Another posting is in progress. Wait for it to finish before retrying."); }
    }
    public CommercialSalePosting? ReadPosting(Guid saleId)
    {
        using var db = Open();
        return ReadPosting(db, null, saleId);
    }
    /// <summary>
    /// Reads the posting columns and passes them to DecodePosting together with the requested id.
    /// </summary>
    private static CommercialSalePosting? ReadPosting(SqliteConnection db, SqliteTransaction? tx, Guid id)
    {
        using var c = Command(db, tx,
            "SELECT target_id,state,revision,payload,payload_hash FROM commercial_sale_posting WHERE sale_id=$sale",
            ("$sale", id.ToString()));
        using var r = c.ExecuteReader();
        if (!r.Read()) return null;
        return DecodePosting(id, r.GetString(0), r.GetInt32(1), r.GetInt64(2),
            r.GetString(3), r.GetString(4));
    }
}
