/*
 * Stores and replays recovery work for the sale store. It reads a locally saved receipt for a
 * return only after checking it against its posting, receipt assignment and finalization row. It
 * records confirmation reviews that move a stuck sale posting or register close forward, and it
 * keeps practice register sessions with their opening cash and linked movements. Each public
 * method opens its own connection and transaction and passes both to the private helpers, so the
 * reads and writes of one call commit together or not at all. Reviews and register operations are
 * keyed by an id, so a retry with the same details returns the saved result instead of writing
 * again.
 */
using System.Data;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OblaRo.Core;
using Microsoft.Data.Sqlite;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore :
    IAccountPaymentJournal, ICatalogItemJournal, ICommercialCloseoutOutbox,
    ICommercialRegisterJournal, ISaleArchiveStore, ISaleStore,
    ISuspendedSaleStore, IRegisterJournalReader, ICompletedSaleReader,
    ISaleAuditReader, ISaleFinalizationReader, INamedOrderStore,
    ILocalCashOutStore, ILocalReceiptReturnStore,
    IPracticeRegisterStore, ICommercialDeferredCloses,
    ICommercialDeferredDetails, ICommercialSaleJournal,
    ICommercialDeferredReceipts, IEwicHistoryReader,
    IKioskDailyOrderNumbers, INamedKitchenOrderStore,
    ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal,
    ICommercialPaymentCorrectionStore, ICommercialReceiptReader,
    IReceiptDocumentStore, ICommercialRecoveryJournal,
    IRestaurantSaleStore, IRestaurantGuestPaymentStore,
    IRestaurantGuestSelectionStore, IRestaurantSplitStore, ICommercialSaleOutbox
{
    /// <summary>
    /// Finds the sale saved for this target and invoice in commercial_sale_intent. It returns null
    /// when there is none, and otherwise returns a return receipt only after the intent, posting,
    /// assignment and finalization all agree.
    /// </summary>
    private ReturnReceipt? ReadLocalReceipt(string? targetId, string? invoice,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        using var db = Open();
        // A deferred transaction takes no lock until its first read, and it groups the reads below
        // into one read transaction without reserving a write.
        using var transaction = db.BeginTransaction(deferred: true);
        var match = Scalar(db, transaction,
            "SELECT sale_id FROM commercial_sale_intent WHERE target_id=$target AND invoice=$invoice",
            ("$target", targetId), ("$invoice", invoice)) as string;
        // With no saved intent there is nothing to check, so the empty read transaction is
        // committed and null is returned.
        if (match is null) {
            transaction.Commit();
            return null;
        }
        // sale_id is stored as text, so a value that does not parse is reported as corrupt data
        // rather than as a missing receipt.
        if (!Guid.TryParse(match, out var saleId))
            throw new InvalidDataException("The local receipt identity is invalid.");
        var assignment = ReadCommercialReceipt(db, transaction, saleId)
            ?? throw new InvalidDataException("The local receipt assignment is missing.");
        var posting = ReadPosting(db, transaction, saleId);
        // The posting must exist and be either Completed or show evidence that it went out: a
        // saved delivery, deferred details or a deferred receipt. Without one of these, the sale
        // may still be awaiting confirmation and is refused for returns.
        if (posting is null || (posting.State != SalePostingState.Completed &&
            ReadSaleDelivery(db, transaction, saleId) is null &&
            !HasDeferredDetails(db, transaction, saleId) &&
            !HasDeferredReceipt(db, transaction, saleId))) {
            throw new SaleConflictException(
                "Finish confirming this saved receipt before selecting it for a return. Its payment must not be collected again.");
        }
        // Three saved records must agree: the intent (target and invoice), the posting's receipt
        // and the receipt assignment. They must share target, invoice, sequence and closeout, so a
        // receipt number reused on another station or closeout cannot be returned against this
        // sale.
        if (posting.Receipt.TargetId != targetId || posting.Receipt.Invoice != invoice ||
            assignment.TargetId != targetId || assignment.Invoice != invoice ||
            assignment.Sequence != posting.Receipt.Sequence ||
            assignment.Closeout != posting.Receipt.Closeout)
            throw new InvalidDataException("The local receipt does not match its saved station and invoice.");
        cancellation.ThrowIfCancellationRequested();
        // Reads the stored source hash, payload hash and payload, and hands them with the
        // posting's snapshot to VerifyFinalization. A missing finalization row throws before any
        // lines are built.
        using (var verification = Command(db, transaction,
            "SELECT source_hash,payload_hash,payload FROM sale_finalization WHERE sale_id=$sale",
            ("$sale", match)))
        using (var reader = verification.ExecuteReader()) {
            if (!reader.Read())
                throw new InvalidDataException("The local receipt's completed sale is missing.");
            VerifyFinalization(posting.Sale.Snapshot, reader.GetString(0), reader.GetString(1), reader.GetString(2));
        }
        CommercialSaleRules.Validate(posting.Sale, posting.Receipt);
        // Lines are renumbered from 1 in LineNumber order, so saved numbers 2, 5 and 9 become 1, 2
        // and 3. Quantities go through Round with 4 places and money with 2. The ninth value is
        // Quantity times QuantityMultiplier, so 3 and 0.5 give 1.5.
        var lines = posting.Sale.Details.OrderBy(x => x.LineNumber)
            .Select((x, index) => new ReceiptSaleLine(
                index + 1, x.ItemId, x.Description.Trim(), x.Barcode.Trim(),
                Round(x.Qty, 4), Round(x.Price, 2), Round(x.PriceExtended, 2),
                Round(x.TaxValue, 2), Round(x.Quantity * x.QuantityMultiplier, 4), x.Deli))
            .ToArray();
        // The transaction only read data. Committing after the last cancellation check ends it
        // without returning a receipt for a cancelled call.
        cancellation.ThrowIfCancellationRequested();
        transaction.Commit();
        // CreditParts comes from the original snapshot's tenders, so the return can be matched
        // against how the sale was paid.
        return new ReturnReceipt(invoice, lines) {CreditParts = CreditTenderBreakdown.OriginalParts(posting.Sale.Snapshot)};
    }

    /// <summary>
    /// Reads without a transaction for callers that only inspect a review.
    /// </summary>
    public CommercialRecoveryRecord? ReadRecovery(Guid reviewId)
    {
        using var db = Open(); return ReadRecovery(db, null, reviewId); }
    /// <summary>
    /// Returns null when no review is saved. Otherwise it deserializes the payload and checks it
    /// three ways: against the requested review id, the entity_id column, and the content hash of
    /// the exact stored payload text. Any mismatch throws, so an edited row is never used.
    /// </summary>
    private static CommercialRecoveryRecord? ReadRecovery(SqliteConnection db,
        SqliteTransaction? tx, Guid reviewId)
    {
        using var cmd = Command(db, tx,
            "SELECT entity_id,payload,content_hash FROM commercial_recovery WHERE review_id=$id",
            ("$id", reviewId.ToString()));
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        var payload = reader.GetString(1);
        var value = JsonSerializer.Deserialize<CommercialRecoveryRecord>(payload)
            ?? throw new InvalidDataException("Invalid confirmation review.");
        if (value.Review.ReviewId != reviewId ||
            value.Review.EntityId.ToString() != reader.GetString(0) ||
            ContentHash(payload) != reader.GetString(2))
            throw new InvalidDataException("The saved confirmation review changed.");
        return value;
    }
    /// <summary>
    /// Returns true when this review was already saved with the same cashier and an equal review,
    /// so callers can return the current state instead of applying it twice. Returns false when
    /// none is saved, and throws when the saved one differs. The cashier must be between 1 and
    /// 32767, which is short.MaxValue.
    /// </summary>
    private static bool RecoveryReplay(SqliteConnection db, SqliteTransaction tx,
        CommercialPostingReview review, int cashier)
    {
        if (cashier is < 1 or > short.MaxValue)
            throw new ArgumentException("A cashier is required to confirm this review.");
        var value = ReadRecovery(db, tx, review.ReviewId);
        if (value is null) return false;
        if (value.Cashier != cashier || value.Review != review)
            throw new SaleConflictException("This review was applied with different details.");
        return true;
    }
    /// <summary>
    /// Refuses a Different result outright. The cashier check against the station applies only once
    /// the commercial_station row with id 1 exists. The payload is saved with its hash, which the
    /// read path later verifies.
    /// </summary>
    private static void SaveRecovery(SqliteConnection db, SqliteTransaction tx,
        CommercialPostingReview review, int cashier, int station)
    {
        if (review.Result == CommercialReviewResult.Different)
            throw new SaleConflictException("Different database contents require investigation.");
        if (Scalar(db, tx, "SELECT 1 FROM commercial_station WHERE id=1") != null)
            RequireCommercialCashier(db, tx, station, cashier);
        var payload = JsonSerializer.Serialize(new CommercialRecoveryRecord(review, cashier, DateTimeOffset.UtcNow));
        Execute(db, tx, "INSERT INTO commercial_recovery VALUES($id,$entity,$payload,$hash)",
            ("$id", review.ReviewId.ToString()), ("$entity", review.EntityId.ToString()),
            ("$payload", payload), ("$hash", ContentHash(payload)));
    }
    /// <summary>
    /// Applies one review to a stuck sale posting inside a single transaction. A replay returns the
    /// posting as it stands now. A new review is first validated against the posting's part and
    /// fingerprint. Then the posting is moved and the review saved, so neither write can commit
    /// without the other.
    /// </summary>
    public CommercialSalePosting ApplySaleRecovery(CommercialSalePosting previous,
        CommercialPostingReview review, int cashier)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        if (RecoveryReplay(db, tx, review, cashier))
        {
            var replayed = ReadPosting(db, tx, previous.SaleId);
            tx.Commit(); return replayed!;
        }
        var part = CommercialRecoveryRules.Part(previous);
        CommercialRecoveryRules.Validate(review, previous.SaleId, previous.Receipt.TargetId,
            previous.Receipt.Invoice, part, CommercialSaleRules.Fingerprint(previous));
        // The mapping depends on which part of the posting is under review: for the sale part, an
        // matching review marks the posting MainCommitted and a different one Ready; for any other
        // part, matching means Completed and different means MainCommitted (details sent again).
        var result = part == CommercialReviewPart.Main
            ? review.Result == CommercialReviewResult.Matching
                ? SalePostingState.MainCommitted : SalePostingState.Ready
            : review.Result == CommercialReviewResult.Matching
                ? SalePostingState.Completed : SalePostingState.MainCommitted;
        // The posting's current state is passed as the state to move from, together with the
        // target state chosen above.
        var next = TransitionPosting(db, tx, previous, previous.State, result);
        SaveRecovery(db, tx, review, cashier, previous.Sale.Snapshot.Header.Station);
        tx.Commit(); return next;
    }
    /// <summary>
    /// Applies one review to a register whose close is in doubt. A replay returns the register as
    /// saved. A new review is applied only if the saved register and close still hash the same as
    /// what the reviewer saw.
    /// </summary>
    public CommercialRegister ApplyCloseRecovery(CommercialRegister previous,
        CommercialRegisterClose close, CommercialPostingReview review, int cashier)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        var id = previous.Number.RegisterId;
        if (RecoveryReplay(db, tx, review, cashier))
        {
            var replayed = ReadCommercialRegister(db, tx, id);
            tx.Commit(); return replayed!;
        }
        var current = ReadCommercialRegister(db, tx, id)
            ?? throw new SaleConflictException("The register is missing.");
        var currentClose = ReadCommercialClose(db, tx, id);
        // The register must still be CommitStarted (the state Core's review reads), and its saved state
        // and close must hash the same as what the reviewer saw. Otherwise the review would apply to
        // data nobody looked at.
        if (previous.State != CommercialRegisterState.CommitStarted ||
            CommercialRecoveryRules.CloseHash(current, currentClose) !=
            CommercialRecoveryRules.CloseHash(previous, close))
            throw new SaleConflictException("The register changed before confirming this review.");
        CommercialRecoveryRules.Validate(review, id, previous.Number.TargetId, close.Number,
            CommercialReviewPart.Close,
            CommercialRecoveryRules.CloseHash(previous, close));
        // Matching closes the register, and anything else leaves it Closing so the close can be
        // retried. checked makes a revision at long.MaxValue throw instead of wrapping to a
        // negative number.
        var next = previous with {
            State = review.Result == CommercialReviewResult.Matching
                ? CommercialRegisterState.Closed : CommercialRegisterState.Closing,
            Revision = checked(previous.Revision + 1)};
        // Writes the new register state and the review record in the same transaction, before the
        // cursor step, so a failure in any of them rolls back all of them.
        SaveCommercialRegister(db, tx, previous, next);
        SaveRecovery(db, tx, review, cashier, previous.Number.Station);
        // The close cursor is retired only when the review closes the register; a register left Closing
        // keeps it.
        if (next.State == CommercialRegisterState.Closed)
            RetireCommercialCloseCursor(db, tx, previous.Number.Station);
        tx.Commit();
        return next;
    }
    /// <summary>
    /// Checks that the header row exists first, so an unknown sale id returns null instead of
    /// reaching ReadActive.
    /// </summary>
    public SaleSnapshot? ReadSavedActiveSale(Guid saleId)
    {
        using var db = Open(); using var tx = db.BeginTransaction(deferred: true);
        if (Scalar(db, tx, "SELECT 1 FROM sale_header WHERE sale_id=$id",
                ("$id", saleId.ToString())) is null) return null;
        var sale = ReadActive(db, tx, saleId.ToString());
        tx.Commit();
        return sale;
    }
    /// <summary>
    /// The partial unique index allows only one open session (closed=0) per station and cashier.
    /// The primary key (kind,event_id) keeps each movement in at most one session. Operations are
    /// keyed by operation_id so retries can be replayed.
    /// </summary>
    private static void InitializeRegisters(SqliteConnection db) => Execute(db, null, """
        CREATE TABLE IF NOT EXISTS practice_register (
          id TEXT PRIMARY KEY, station INTEGER NOT NULL, cashier INTEGER NOT NULL,
          revision INTEGER NOT NULL, closed INTEGER NOT NULL DEFAULT 0, payload TEXT NOT NULL);
        CREATE UNIQUE INDEX IF NOT EXISTS practice_register_open ON practice_register(station,cashier) WHERE closed=0;
        CREATE TABLE IF NOT EXISTS practice_register_event (
          register_id TEXT NOT NULL, kind TEXT NOT NULL, event_id TEXT NOT NULL,
          PRIMARY KEY(kind,event_id));
        CREATE INDEX IF NOT EXISTS practice_register_events ON practice_register_event(register_id,kind);
        CREATE TABLE IF NOT EXISTS practice_register_operation (
          operation_id TEXT PRIMARY KEY, register_id TEXT NOT NULL, kind TEXT NOT NULL,
          request TEXT NOT NULL, result TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS practice_register_opening (
          register_id TEXT NOT NULL, operation_id TEXT PRIMARY KEY, payload TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS practice_register_closed (
          register_id TEXT PRIMARY KEY, payload TEXT NOT NULL, content_hash TEXT NOT NULL);
        """);
    public PracticeRegister? ReadOpenRegister(int station, int cashier)
    { using var db = Open(); return ReadOpenRegister(db, null, station, cashier); }
    /// <summary>
    /// Looks up the id of the one open session for this station and cashier, then loads and checks
    /// its full state.
    /// </summary>
    private static PracticeRegister? ReadOpenRegister(SqliteConnection db,
        SqliteTransaction? tx, int station, int cashier)
    {
        var id = Scalar(db, tx,
            "SELECT id FROM practice_register WHERE station=$station AND cashier=$cashier AND closed=0",
            ("$station", station), ("$cashier", cashier)) as string;
        return id is null ? null : ReadRegisterState(db, tx, id);
    }
    /// <summary>
    /// The JSON payload is the session itself, and the columns duplicate some of its fields for
    /// lookups and the unique index. Id, station, cashier, revision and the closed flag against
    /// ClosedAt must all agree, or the row is treated as inconsistent.
    /// </summary>
    private static PracticeRegister ReadRegisterState(SqliteConnection db,
        SqliteTransaction? tx, string id)
    {
        using var command = Command(db, tx,
            "SELECT station,cashier,revision,closed,payload FROM practice_register WHERE id=$id",
            ("$id", id));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new SaleConflictException("This register session is no longer available.");
        var value = JsonSerializer.Deserialize<PracticeRegister>(reader.GetString(4))
            ?? throw new InvalidDataException("Invalid register session.");
        if (value.Id.ToString() != id || value.Station != reader.GetInt32(0) ||
            value.Cashier != reader.GetInt32(1) || value.Revision != reader.GetInt64(2) ||
            value.ClosedAt.HasValue != (reader.GetInt32(3) != 0))
            throw new InvalidDataException("Register session metadata does not match its contents.");
        return value;
    }
    /// <summary>
    /// Uses optimistic concurrency: the update applies only while the row still has the previous
    /// revision and is still open. Zero rows means another writer changed or closed the session
    /// first, and the caller gets a conflict to reload.
    /// </summary>
    private static void SaveRegisterState(SqliteConnection db, SqliteTransaction tx,
        PracticeRegister previous, PracticeRegister next)
    {
        if (Execute(db, tx,
            "UPDATE practice_register SET revision=$next,closed=$closed,payload=$payload WHERE id=$id AND revision=$previous AND closed=0",
            ("$next", next.Revision), ("$closed", next.ClosedAt.HasValue ? 1 : 0),
            ("$payload", JsonSerializer.Serialize(next)),
            ("$id", previous.Id.ToString()), ("$previous", previous.Revision)) != 1)
            throw new SaleConflictException("The register changed. Reload its summary before continuing.");
    }
    /// <summary>
    /// Returns the stored result JSON for an operation id seen before with the same kind and
    /// request, or null for a new id. The request is compared as serialized JSON text, so any
    /// changed field counts as different details and throws.
    /// </summary>
    private static string? ReplayRegisterOperation(SqliteConnection db, SqliteTransaction tx,
        Guid id, string kind, object request)
    {
        if (id == Guid.Empty) throw new ArgumentException("An operation identifier is required.");
        using var command = Command(db, tx,
            "SELECT kind,request,result FROM practice_register_operation WHERE operation_id=$id",
            ("$id", id.ToString()));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        if (reader.GetString(0) != kind || reader.GetString(1) != JsonSerializer.Serialize(request))
            throw new SaleConflictException("This register operation was already saved with different details.");
        return reader.GetString(2);
    }
    /// <summary>
    /// Saves the request and the result, so a retry of the same operation id returns this exact
    /// result through the replay method.
    /// </summary>
    private static void RememberRegisterOperation(SqliteConnection db, SqliteTransaction tx,
        Guid id, Guid register, string kind, object request, object result) => Execute(db, tx,
        "INSERT INTO practice_register_operation VALUES($id,$register,$kind,$request,$result)",
        ("$id", id.ToString()), ("$register", register.ToString()), ("$kind", kind),
        ("$request", JsonSerializer.Serialize(request)), ("$result", JsonSerializer.Serialize(result)));
    /// <summary>
    /// Sets the opening cash of a practice register, either by opening a new session or by changing
    /// an open one. A retry with the same OperationId returns the saved register without writing.
    /// </summary>
    public PracticeRegister SetOpeningCash(OpeningCashCommand command)
    {
        PracticeRegisterRules.ValidateAmount(command.Amount);
        // Station must be positive, while cashier and expected revision may be zero. A new session
        // is expected at revision 0.
        if (command.Station <= 0 || command.Cashier < 0 || command.ExpectedRevision < 0)
            throw new ArgumentException("The opening amount needs a station, cashier and current register version.");
        using var db = Open(); using var tx = db.BeginTransaction();
        var replay = ReplayRegisterOperation(db, tx, command.OperationId, "opening", command);
        if (replay is not null)
        {
            tx.Commit(); return JsonSerializer.Deserialize<PracticeRegister>(replay)!;
        }
        // The station's active sale must exist and belong to the command's cashier, so opening
        // cash is always tied to the cashier currently at the station.
        var saleId = Scalar(db, tx, "SELECT sale_id FROM sale_header WHERE station=$station",
            ("$station", command.Station)) as string;
        var sale = saleId is null ? null : ReadActive(db, tx, saleId);
        if (sale is null || sale.Header.Cashier != command.Cashier)
            throw new SaleConflictException("The opening amount belongs to a different cashier or station.");
        var current = ReadOpenRegister(db, tx, command.Station, command.Cashier);
        var now = DateTimeOffset.UtcNow;
        PracticeRegister next;
        // No RegisterId means opening a new session. That needs revision 0, no open session, and
        // no payment already in progress on the active sale. The new session starts at revision 1.
        if (command.RegisterId is null)
        {
            if (command.ExpectedRevision != 0 || current is not null)
                throw new SaleConflictException("A register session has already been opened. Reload its starting amount.");
            if (sale.Header.Status is "CashSettled" or "TenderSettled" ||
                (sale.Header.Tenders?.Received ?? 0) > 0 ||
                (sale.Header.Cash?.Received ?? 0) > 0)
                throw new InvalidOperationException("Finish or cancel the existing partial payment before starting a new register session.");
            next = new PracticeRegister(Guid.NewGuid(), command.Station, command.Cashier, 1, now, command.Amount);
            Execute(db, tx,
                "INSERT INTO practice_register VALUES($id,$station,$cashier,$revision,0,$payload)",
                ("$id", next.Id.ToString()), ("$station", next.Station),
                ("$cashier", next.Cashier), ("$revision", next.Revision),
                ("$payload", JsonSerializer.Serialize(next)));
        }
        else
        {
            // Changing an existing session needs the caller's register id and revision to match
            // the open session. If there is no open session, current?.Id is null and never equals
            // the given id.
            if (current?.Id != command.RegisterId || current.Revision != command.ExpectedRevision)
                throw new SaleConflictException("The register changed before its opening amount was saved.");
            next = current with { OpeningCash = command.Amount, Revision = current.Revision + 1 };
            SaveRegisterState(db, tx, current, next);
        }
        // The history keeps the previous and new amounts, with 0 as the previous amount for a new
        // session. Changing 100 to 150 records 100 and 150 under this operation id.
        var change = new OpeningCashChange(command.OperationId, now, current?.OpeningCash ?? 0, command.Amount);
        Execute(db, tx,
            "INSERT INTO practice_register_opening VALUES($register,$operation,$payload)",
            ("$register", next.Id.ToString()), ("$operation", command.OperationId.ToString()),
            ("$payload", JsonSerializer.Serialize(change)));
        // The saved result is the new register, so a replay returns this same snapshot, including
        // its revision.
        RememberRegisterOperation(db, tx, command.OperationId, next.Id, "opening", command, next);
        tx.Commit(); return next;
    }
    /// <summary>
    /// Links a cash movement to the open practice session for the station and cashier. With no
    /// session ever opened, it does nothing. With only closed sessions, it throws until a new one
    /// is opened. Attaching the same event again to the same session is a no-op, and attaching it
    /// to another session is a conflict.
    /// </summary>
    private static void AttachRegisterEvent(SqliteConnection db, SqliteTransaction tx,
        int station, int cashier, string kind, string eventId)
    {
        var register = ReadOpenRegister(db, tx, station, cashier);
        if (register is null)
        {
            if (Scalar(db, tx,
                    "SELECT 1 FROM practice_register WHERE station=$station AND cashier=$cashier LIMIT 1",
                    ("$station", station), ("$cashier", cashier)) is not null)
                throw new InvalidOperationException("Open a new practice register before recording this movement.");
            return;
        }
        var existing = Scalar(db, tx,
            "SELECT register_id FROM practice_register_event WHERE kind=$kind AND event_id=$event",
            ("$kind", kind), ("$event", eventId)) as string;
        if (existing is not null)
        {
            if (existing != register.Id.ToString())
                throw new SaleConflictException("The movement is already assigned to another register session.");
            return;
        }
        Execute(db, tx, "INSERT INTO practice_register_event VALUES($register,$kind,$event)",
            ("$register", register.Id.ToString()), ("$kind", kind), ("$event", eventId));
        // Raising the revision makes any caller still holding the older session state fail its
        // next save and reload, so its summary includes this movement.
        SaveRegisterState(db, tx, register, register with { Revision = register.Revision + 1 });
    }
}
