/*
 * Stores customer account payments in SQLite and moves each through its lifecycle: a single
 * working draft, a recorded payment, saved receipt attempts, then completion or cancellation, plus
 * a per-payment receipt print state. RecordAccountPayment checks the register, station sale and
 * draft, then inserts the payment. When a client id is given, it also queues the payment to
 * catalog_outbox, saves the receipt document, marks printing Ready and clears the draft, all in
 * one transaction. Printing then goes Ready, Started, Confirmed through BeginAccountReceiptOutput
 * and ConfirmAccountReceiptOutput. Stored payloads are guarded by a content hash and cross-checked
 * against their columns whenever they are read back.
 */
using System.IO;
using System.Text.Json;
using OblaRo.Core;
using Microsoft.Data.Sqlite;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore : IAccountPaymentJournal, ICatalogItemJournal, ICommercialCloseoutOutbox, ICommercialRegisterJournal, ISaleArchiveStore, ISaleStore, ISuspendedSaleStore, IRegisterJournalReader, ICompletedSaleReader, ISaleAuditReader, ISaleFinalizationReader, INamedOrderStore, ILocalCashOutStore, ILocalReceiptReturnStore, IPracticeRegisterStore, ICommercialDeferredCloses, ICommercialDeferredDetails, ICommercialSaleJournal, ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers, INamedKitchenOrderStore, ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal, ICommercialPaymentCorrectionStore, ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal, IRestaurantSaleStore, IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore, IRestaurantSplitStore, ICommercialSaleOutbox {
    /// <summary>
    /// Deletes the saved draft only when it belongs to this operation and holds no money and no
    /// live terminal approval.
    /// </summary>
    public void DiscardEmptyAccountDraft(Guid id) {
        using var db = Open();
        using var tx = db.BeginTransaction();
        AccountPaymentDraft? current = ReadAccountDraft(db, tx);
        // With no draft there is nothing to delete; returning without Commit lets the disposed
        // transaction roll back, which changes nothing.
        if (current is null) return;
        // Any nonzero cash, check or electronic amount, or any operation that is Approved,
        // Pending, Recovered or Uncertain, blocks the delete. For example, a draft with all
        // amounts at 0 but one Approved operation still throws.
        if (current.Request.OperationId != id || current.Request.CashReceived != 0 || current.Request.CheckReceived != 0 || current.Request.Electronic != 0 || current.Operations.Any(x => x.State is JalreraPaymentState.Approved or JalreraPaymentState.Pending or JalreraPaymentState.Recovered or JalreraPaymentState.Uncertain))
            throw new SaleConflictException("This account payment contains money or a pending approval. Resume it instead of deleting it.");
        // account_draft allows only slot 1 by its CHECK constraint, so this removes the single
        // draft row.
        Execute(db, tx, "DELETE FROM account_draft");
        tx.Commit();
    }

    /// <summary>
    /// Returns the print state text (Ready, Started or Confirmed), or null when no print row exists
    /// for the id.
    /// </summary>
    public string? ReadAccountReceiptOutput(Guid id) {
        using var db = Open();
        return Scalar(db, null, "SELECT state FROM account_receipt_output WHERE id=$id", ("$id", id.ToString())) as string;
    }

    /// <summary>
    /// Finds the oldest payment, by insertion rowid, that is still waiting to print on this
    /// station. The station is read from the payment's JSON payload, so the filter cannot use a
    /// plain column.
    /// </summary>
    public Guid? ReadUnprintedAccountReceipt(int station) {
        using var db = Open();
        string? value = Scalar(db, null, "SELECT o.id FROM account_receipt_output o JOIN commercial_account_payment p ON p.id=o.id WHERE o.state='Ready' AND json_extract(p.payload,'$.Request.Station')=$station ORDER BY p.rowid LIMIT 1", ("$station", station)) as string;
        return value is null ? null : Guid.Parse(value);
    }

    /// <summary>
    /// Unlike ReadUnprintedAccountReceipt, this also matches Started prints and skips cancelled
    /// payments (completed=2). It therefore finds receipts whose printing was begun but never
    /// confirmed.
    /// </summary>
    public Guid? ReadPendingAccountReceipt(int station) {
        using var db = Open();
        string? value = Scalar(db, null, "SELECT o.id FROM account_receipt_output o JOIN commercial_account_payment p ON p.id=o.id WHERE o.state<>'Confirmed' AND p.completed<>2 AND json_extract(p.payload,'$.Request.Station')=$station ORDER BY p.rowid LIMIT 1", ("$station", station)) as string;
        return value is null ? null : Guid.Parse(value);
    }

    /// <summary>
    /// Moves the print state from Ready to Started. With retry set, a Started row may be restarted.
    /// </summary>
    public void BeginAccountReceiptOutput(Guid id, bool retry = false) {
        using var db = Open();
        using var tx = db.BeginTransaction();
        AccountPaymentRecord payment = ReadAccountPayment(db, tx, id) ?? throw new SaleConflictException("The account receipt is missing.");
        if (payment.Cancelled) throw new SaleConflictException("The account receipt was cancelled.");
        object? state = Scalar(db, tx, "SELECT state FROM account_receipt_output WHERE id=$id", ("$id", id.ToString()));
        // A missing row gives a null state and fails here as well. Example: state Started with
        // retry=false throws, and with retry=true it passes.
        if (!Equals(state, "Ready") && !(retry && Equals(state, "Started"))) throw new SaleConflictException("Printing was already started. Check the printer before choosing Retry print; the earlier job may still print.");
        Execute(db, tx, "UPDATE account_receipt_output SET state='Started' WHERE id=$id", ("$id", id.ToString()));
        tx.Commit();
    }

    public void ConfirmAccountReceiptOutput(Guid id, string acknowledgement) {
        // Rejects blank acknowledgements and any longer than 1000 characters before opening the
        // database.
        if (string.IsNullOrWhiteSpace(acknowledgement) || acknowledgement.Length > 1000) throw new ArgumentException("Invalid printer acknowledgement.");
        using var db = Open();
        using var tx = db.BeginTransaction();
        string? state = Scalar(db, tx, "SELECT state FROM account_receipt_output WHERE id=$id", ("$id", id.ToString())) as string;
        // Confirmed is accepted again, so a repeated confirmation succeeds and replaces the stored
        // acknowledgement.
        if (state is not ("Started" or "Confirmed")) throw new SaleConflictException("The account receipt print was not started.");
        Execute(db, tx, "UPDATE account_receipt_output SET state='Confirmed',ack=$ack WHERE id=$id", ("$id", id.ToString()), ("$ack", acknowledgement));
        tx.Commit();
    }

    /// <summary>
    /// In commercial_account_payment, completed holds 0 for open, 1 for completed and 2 for
    /// cancelled, matching the check in DecodeAccountPayment. account_draft can hold one row only,
    /// and commercial_account_attempt keeps one payload per payment and receipt number.
    /// </summary>
    private static void InitializeAccountPayments(SqliteConnection db) => Execute(db, null, """
        CREATE TABLE IF NOT EXISTS commercial_account_payment (
          id TEXT PRIMARY KEY,register_id TEXT NOT NULL REFERENCES commercial_register(id),
          completed INTEGER NOT NULL,payload TEXT NOT NULL,content_hash TEXT NOT NULL,occurred_ticks INTEGER NOT NULL);
        DROP INDEX IF EXISTS commercial_account_pending;
        CREATE INDEX IF NOT EXISTS commercial_account_period ON commercial_account_payment(occurred_ticks);
        CREATE TABLE IF NOT EXISTS commercial_account_attempt (
          payment_id TEXT NOT NULL REFERENCES commercial_account_payment(id),receipt INTEGER NOT NULL,payload TEXT NOT NULL,
          PRIMARY KEY(payment_id,receipt));
        CREATE TABLE IF NOT EXISTS account_draft (slot INTEGER PRIMARY KEY CHECK(slot=1),payload TEXT NOT NULL,hash TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS account_number (station INTEGER PRIMARY KEY,value INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS account_cache (id INTEGER PRIMARY KEY,name TEXT NOT NULL,payload TEXT NOT NULL,hash TEXT NOT NULL,complete INTEGER NOT NULL,at TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS account_lookup (slot INTEGER PRIMARY KEY,revision INTEGER NOT NULL,query TEXT NOT NULL,customer INTEGER NOT NULL,done INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS account_settings (slot INTEGER PRIMARY KEY,payload TEXT NOT NULL,hash TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS account_customer_history ON commercial_account_payment(json_extract(payload,'$.Request.Account.CustomerId'));
        CREATE TABLE IF NOT EXISTS account_receipt_output (id TEXT PRIMARY KEY REFERENCES commercial_account_payment(id),state TEXT NOT NULL,ack TEXT NOT NULL DEFAULT '');
        """);

    /// <summary>
    /// Records are idempotent on OperationId: replaying an identical request returns the stored
    /// record, while a differing one throws.
    /// </summary>
    public AccountPaymentRecord RecordAccountPayment(AccountPaymentRequest request, string? client = null) {
        AccountPayments.Validate(request);
        using var db = Open(); using var tx = db.BeginTransaction();
        AccountPaymentRecord? existing = ReadAccountPayment(db, tx, request.OperationId);
        if (existing is not null) {
            // Requests are compared by their serialized JSON, so every serialized property must
            // match.
            if (JsonSerializer.Serialize(existing.Request) != JsonSerializer.Serialize(request)) throw new SaleConflictException("This account payment already has different details.");
            tx.Commit(); return existing;
        }
        RequireCommercialStation(db, tx, request.TargetId, request.Station);
        RequireCommercialCashier(db, tx, request.Station, request.Cashier);
        CommercialRegister? register = ReadCommercialRegister(db, tx, null);
        if (register is null || register.State != CommercialRegisterState.Open || register.Number.RegisterId != request.RegisterId)
            throw new SaleConflictException("Open the station register before accepting an account payment.");
        // The station must have a sale header, and that sale must be empty before an account
        // payment can be taken.
        string? sale = Scalar(db, tx, "SELECT sale_id FROM sale_header WHERE station=$station", ("$station", request.Station)) as string;
        if (sale is null) throw new SaleConflictException("The station sale is missing.");
        var snapshot = ReadActive(db, tx, sale);
        // Blocks when the sale has lines, is not Open, carries an order, or has any tender or cash
        // received.
        if (snapshot.Lines.Count != 0 || snapshot.Header.Status != "Open" || snapshot.Header.Order is not null || (snapshot.Header.Tenders?.Received ?? 0) > 0 || (snapshot.Header.Cash?.Received ?? 0) > 0)
            throw new SaleConflictException("Finish the current sale before accepting an account payment.");
        // An uncompleted payment with no catalog_outbox row blocks a new one. Queued payments get
        // their outbox row in this same transaction, so only unqueued payments that are neither
        // completed nor cancelled block further payments.
        if (Scalar(db, tx, "SELECT 1 FROM commercial_account_payment p WHERE completed=0 AND NOT EXISTS (SELECT 1 FROM catalog_outbox q WHERE q.operation_id=p.id) LIMIT 1") is not null)
            throw new SaleConflictException("Check the saved account payment before accepting another one.");
        // Queued marks payments recorded with a client id. CancelAccountPayment refuses these, so
        // queued payments can't be cancelled as unsent.
        var record = new AccountPaymentRecord(request, null, false) { OccurredAt = new DateTimeOffset(request.At), Queued = client is not null };
        string json = JsonSerializer.Serialize(record);
        // VALUES is positional and follows the table's column order: id, register_id, completed
        // (0), payload, content_hash, occurred_ticks. The tick value is UTC, which the period
        // index and range reads rely on.
        Execute(db, tx, "INSERT INTO commercial_account_payment VALUES($id,$register,0,$payload,$hash,$ticks)",
            ("$id", request.OperationId.ToString()), ("$register", request.RegisterId.ToString()), ("$payload", json), ("$hash", ContentHash(json)), ("$ticks", record.OccurredAt!.Value.UtcDateTime.Ticks));
        AttachCommercialEvent(db, tx, "account", request.OperationId.ToString());
        if (client is not null) {
            AccountPaymentDraft draft = ReadAccountDraft(db, tx) ?? throw new SaleConflictException("The account payment draft is missing.");
            AccountPayments.ValidateDraft(draft);
            // The draft must match the request exactly and have no terminal operation still
            // Pending or Uncertain, otherwise the receipt could be issued for money whose
            // approval is unresolved.
            if (JsonSerializer.Serialize(draft.Request) != JsonSerializer.Serialize(request) || draft.Operations.Any(x => x.State is JalreraPaymentState.Pending or JalreraPaymentState.Uncertain))
                throw new SaleConflictException("Resolve the saved terminal operation before finishing this account receipt.");
            // The payment travels to the catalog queue inside a station maintenance envelope, with
            // only the account payment field filled in beyond the ids.
            var maintenance = new StationMaintenance(request.OperationId, request.TargetId, request.Station, request.Cashier, null, null, null) { AccountPayment = request };
            CatalogQueueEnvelope queued = CatalogQueueRules.Create(client, maintenance);
            // The sync order is enqueued before the outbox row is written, and both belong to the
            // same transaction, so a failure undoes both.
            CatalogQueueRules.Validate(queued); EnqueueSyncOrder(db, tx, "Catalog", request.OperationId);
            Execute(db, tx, "INSERT INTO catalog_outbox(operation_id,client_id,item_id,payload,payload_hash) VALUES($id,$client,0,$payload,$hash)",
                ("$id", request.OperationId.ToString()), ("$client", client), ("$payload", JsonSerializer.Serialize(queued)), ("$hash", queued.PayloadHash));
            // The receipt document is saved, and printing is marked Ready, in the same commit as
            // the payment. ReadUnprintedAccountReceipt can then find it at once.
            SaveDocument(db, tx, AccountPaymentReceipt.Document(request, ReadReceiptFormat(db, tx, request.Station)));
            Execute(db, tx, "INSERT INTO account_receipt_output(id,state) VALUES($id,'Ready')", ("$id", request.OperationId.ToString()));
            // Clearing the draft here means DiscardEmptyAccountDraft has nothing left to remove
            // for a finished payment.
            Execute(db, tx, "DELETE FROM account_draft");
        }
        // Returns a copy deserialized from the stored JSON, so callers get the same values a later
        // read decodes from the payload.
        tx.Commit(); return JsonSerializer.Deserialize<AccountPaymentRecord>(json)!;
    }

    /// <summary>
    /// Public read that throws instead of returning null when the payment is missing.
    /// </summary>
    public AccountPaymentRecord ReadAccountPayment(Guid id) { using var db = Open(); return ReadAccountPayment(db, null, id) ?? throw new SaleConflictException("The saved account payment is missing."); }

    private static AccountPaymentRecord? ReadAccountPayment(SqliteConnection db, SqliteTransaction? tx, Guid id) {
        using var cmd = Command(db, tx, "SELECT id,register_id,completed,payload,content_hash,occurred_ticks FROM commercial_account_payment WHERE id=$id", ("$id", id.ToString()));
        using var reader = cmd.ExecuteReader(); return reader.Read() ? DecodeAccountPayment(reader) : null;
    }

    /// <summary>
    /// Every row read passes through here, so a tampered or inconsistent row throws
    /// InvalidDataException rather than being returned.
    /// </summary>
    private static AccountPaymentRecord DecodeAccountPayment(SqliteDataReader reader) {
        string payload = reader.GetString(3);
        // The payload is hashed again and compared with the stored hash before it is parsed.
        if (ContentHash(payload) != reader.GetString(4)) throw new InvalidDataException("The account payment could not be verified.");
        var value = JsonSerializer.Deserialize<AccountPaymentRecord>(payload) ?? throw new InvalidDataException("Invalid account payment.");
        AccountPayments.Validate(value.Request);
        // Cross-checks the payload against its columns. The status code must be 1 when Completed,
        // 2 when Cancelled, otherwise 0; a completed record needs an attempt and must not be
        // cancelled; OccurredAt must exist and match both the UTC tick column and request.At. For
        // example, Completed=true and Cancelled=false must read back with completed=1.
        if (value.Request.OperationId.ToString() != reader.GetString(0) || value.Request.RegisterId.ToString() != reader.GetString(1) || (value.Completed ? 1 : value.Cancelled ? 2 : 0) != reader.GetInt32(2) || value.Completed && (value.Attempt is null || value.Cancelled) || value.OccurredAt is not { } occurredAt || occurredAt.UtcDateTime.Ticks != reader.GetInt64(5) || occurredAt.DateTime != value.Request.At)
            throw new InvalidDataException("The account payment metadata changed.");
        // A stored attempt must have a positive receipt number and a valid prior balance, the same
        // rules ChangeAccountPayment checks on input.
        if (value.Attempt is { } attempt) { if (attempt.Receipt <= 0) throw new InvalidDataException("Invalid account receipt number."); AccountPayments.Money(attempt.BalanceBefore, true); }
        return value;
    }

    public IReadOnlyList<AccountPaymentRecord> ReadAccountPayments(Guid? register = null, bool pendingOnly = false) { using var db = Open(); return ReadAccountPayments(db, null, register, pendingOnly); }

    private static IReadOnlyList<AccountPaymentRecord> ReadAccountPayments(SqliteConnection db, SqliteTransaction? tx, Guid? register, bool pendingOnly = false) {
        // A null register matches all registers. With pendingOnly, a payment counts only if
        // completed=0 and it has no outbox row in state Ignored. Results follow insertion order.
        using var cmd = Command(db, tx, "SELECT id,register_id,completed,payload,content_hash,occurred_ticks FROM commercial_account_payment WHERE ($register IS NULL OR register_id=$register) AND ($pending=0 OR (completed=0 AND NOT EXISTS(SELECT 1 FROM catalog_outbox q WHERE q.operation_id=commercial_account_payment.id AND q.state='Ignored'))) ORDER BY rowid",
            ("$register", register?.ToString() ?? (object)DBNull.Value), ("$pending", pendingOnly ? 1 : 0));
        using var reader = cmd.ExecuteReader(); var results = new List<AccountPaymentRecord>(); while (reader.Read()) results.Add(DecodeAccountPayment(reader)); return results;
    }

    /// <summary>
    /// The time window is half-open, from inclusive and until exclusive, compared in UTC ticks.
    /// </summary>
    private static IReadOnlyList<AccountPaymentRecord> ReadAccountPayments(SqliteConnection db, SqliteTransaction? tx, int station, DateTimeOffset from, DateTimeOffset until) {
        using var cmd = Command(db, tx, "SELECT id,register_id,completed,payload,content_hash,occurred_ticks FROM commercial_account_payment WHERE occurred_ticks >= $from AND occurred_ticks < $until ORDER BY occurred_ticks,id", ("$from", from.UtcDateTime.Ticks), ("$until", until.UtcDateTime.Ticks));
        // The station is checked after decoding, so rows from other stations in the window are
        // still decoded and verified, and a corrupt one throws.
        using var reader = cmd.ExecuteReader(); var results = new List<AccountPaymentRecord>(); while (reader.Read()) { var value = DecodeAccountPayment(reader); if (value.Request.Station == station) results.Add(value); } return results;
    }

    public void SaveAccountAttempt(Guid id, AccountPaymentAttempt attempt) => ChangeAccountPayment(id, attempt, false);
    public void CompleteAccountPayment(Guid id, AccountPaymentAttempt attempt) => ChangeAccountPayment(id, attempt, true);
    /// <summary>
    /// Saving an attempt keeps completed at 0, while completing sets it to 1. Completing needs the
    /// same attempt to have been saved first.
    /// </summary>
    private void ChangeAccountPayment(Guid id, AccountPaymentAttempt attempt, bool completed) {
        if (attempt.Receipt <= 0) throw new InvalidDataException("Invalid account receipt number.");
        AccountPayments.Money(attempt.BalanceBefore, true);
        using var db = Open(); using var tx = db.BeginTransaction();
        AccountPaymentRecord existing = ReadAccountPayment(db, tx, id) ?? throw new SaleConflictException("The saved account payment is missing.");
        if (existing.Cancelled) throw new SaleConflictException("This account payment has been cancelled.");
        // A completed payment accepts only a repeat of the same completion, which is a no-op. A
        // different attempt, or a plain save, throws.
        if (existing.Completed) { if (!completed || existing.Attempt != attempt) throw new SaleConflictException("This account receipt is already confirmed."); tx.Commit(); return; }
        CommercialRegister? register = ReadCommercialRegister(db, tx, existing.Request.RegisterId);
        if (register?.State != CommercialRegisterState.Open) throw new SaleConflictException("The account payment's register is no longer open.");
        if (completed && existing.Attempt != attempt) throw new SaleConflictException("The account receipt attempt changed.");
        // previous is empty when this receipt number has no stored attempt yet.
        string attemptJson = JsonSerializer.Serialize(attempt), previous = Scalar(db, tx, "SELECT payload FROM commercial_account_attempt WHERE payment_id=$id AND receipt=$receipt", ("$id", id.ToString()), ("$receipt", attempt.Receipt)) as string ?? "";
        // A receipt number, once stored for this payment, is bound to its first attempt's JSON.
        // Resaving it identically is allowed, but changed details throw.
        if (previous.Length > 0 && previous != attemptJson) throw new SaleConflictException("This account receipt number already has different details.");
        if (previous.Length == 0) Execute(db, tx, "INSERT INTO commercial_account_attempt VALUES($id,$receipt,$payload)", ("$id", id.ToString()), ("$receipt", attempt.Receipt), ("$payload", attemptJson));
        string json = JsonSerializer.Serialize(existing with { Attempt = attempt, Completed = completed });
        Execute(db, tx, "UPDATE commercial_account_payment SET completed=$done,payload=$payload,content_hash=$hash WHERE id=$id", ("$done", completed ? 1 : 0), ("$payload", json), ("$hash", ContentHash(json)), ("$id", id.ToString()));
        // The register revision is bumped with checked arithmetic, so an overflow throws and the
        // transaction rolls back instead of wrapping.
        SaveCommercialRegister(db, tx, register, register with { Revision = checked(register.Revision + 1) }); tx.Commit();
    }

    /// <summary>
    /// Cancelling marks the row with completed=2 and keeps it. The print queries use that value to
    /// skip cancelled payments.
    /// </summary>
    public void CancelAccountPayment(Guid id) {
        using var db = Open(); using var tx = db.BeginTransaction();
        AccountPaymentRecord existing = ReadAccountPayment(db, tx, id) ?? throw new SaleConflictException("The saved account payment is missing.");
        if (existing.Completed) throw new SaleConflictException("The posted account payment cannot be cancelled.");
        if (existing.Queued) throw new SaleConflictException("A queued account payment cannot be cancelled as an unsent payment.");
        // Cancelling twice is a no-op that commits without changing the register revision.
        if (existing.Cancelled) { tx.Commit(); return; }
        CommercialRegister? register = ReadCommercialRegister(db, tx, existing.Request.RegisterId);
        if (register?.State != CommercialRegisterState.Open) throw new SaleConflictException("The account payment register is not open.");
        string json = JsonSerializer.Serialize(existing with { Cancelled = true });
        // The payload and hash are rewritten together, so DecodeAccountPayment still verifies the
        // row after it is cancelled.
        Execute(db, tx, "UPDATE commercial_account_payment SET completed=2,payload=$payload,content_hash=$hash WHERE id=$id", ("$payload", json), ("$hash", ContentHash(json)), ("$id", id.ToString()));
        SaveCommercialRegister(db, tx, register, register with { Revision = checked(register.Revision + 1) }); tx.Commit();
    }
}
