/*
 * Keeps a two-step save of an open order for each station, plus a kitchen print record for each
 * confirmed save. BeginOrderSave records a pending row (completed 0) once the working sale matches
 * the command. CompleteOrderSave then marks it 1 with the acknowledgment, or AbandonOrderSave
 * marks it 2, and both replace the working sale with an empty one of the next revision. Every
 * payload is stored with a content hash that is rechecked on read. Kitchen output for a confirmed
 * save moves from Started with job 0 to Spooled with a job, one row per save and route.
 */
namespace OblaRo.Storage;
using OblaRo.Core;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public sealed partial class SqliteSaleStore : ISaleStore, ISuspendedSaleStore, ISaleArchiveStore, ILocalCashOutStore,
    ILocalReceiptReturnStore, IPracticeRegisterStore, ICommercialCloseoutOutbox,
    ICommercialDeferredCloses, ICommercialDeferredDetails, ICommercialSaleJournal,
    ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers, INamedOrderStore, INamedKitchenOrderStore,
    ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal, ICommercialPaymentCorrectionStore,
    ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal, IRestaurantSaleStore,
    IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore, IRestaurantSplitStore,
    ICommercialCloseoutJournal, IAccountPaymentJournal, ICatalogItemJournal, ICommercialRegisterJournal,
    ISaleAuditReader, ICompletedSaleReader, ISaleFinalizationReader, IRegisterJournalReader,
    ICommercialSaleOutbox
{
    /// <summary>
    /// Checks a transition of the working sale against its named order. A sale with no order may
    /// not gain one here. A sale that has an order must keep the same order until it ends. The
    /// order ends in one of two ways: it is cancelled, meaning the order is cleared, no lines
    /// remain and the status is still Open, or it is completed, meaning the status is CashSettled
    /// or TenderSettled. Only these two cases write anything.
    /// </summary>
    private static void SynchronizeOrderLifecycle(SqliteConnection db, SqliteTransaction tx,
        SaleSnapshot previous, SaleSnapshot next)
    {
        // Before the owner check runs, an order can appear only through the order list, so this
        // path rejects it.
        if (previous.Header.Order is null) { if (next.Header.Order is not null) throw new InvalidOperationException("Open the order through the order list."); return; }
        RequireOrderOwner(db, tx, previous);
        bool cancelled = next.Header.Order is null && next.Lines.Count == 0 && next.Header.Status == "Open";
        if (!cancelled && next.Header.Order != previous.Header.Order)
            throw new SaleConflictException("An order cannot change its identity while it is open.");
        bool completed = next.Header.Status is "CashSettled" or "TenderSettled";
        if (!cancelled && !completed) return;
        // A cancelled sale has already lost its order and lines, so the summary is built from the
        // previous snapshot. A completed sale is summarized from the new snapshot.
        var current = cancelled ? previous : next;
        PersistOrder(db, tx, current, NamedOrderRules.Summary(current, DateTimeOffset.UtcNow),
            cancelled ? "Cancelled" : "Completed", null, false);
    }
    /// <summary>
    /// Loads only confirmed saves (completed=1). The payload hash is verified during decoding, the
    /// stored id must still equal the requested one, and the rebuilt order is validated before it
    /// is returned.
    /// </summary>
    private static SavedOriginalOrder ReadSavedOriginalOrder(SqliteConnection db, SqliteTransaction tx,
        Guid saveId, KitchenRoute route = KitchenRoute.First)
    {
        using var command = Command(db, tx,
            "SELECT payload,payload_hash,saved_origin FROM original_order_save WHERE id=$id AND completed=1",
            ("$id", saveId.ToString()));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("The original order save has not been confirmed.");
        var operation = DecodeOriginalOrderSave(reader.GetString(0), reader.GetString(1));
        var origin = JsonSerializer.Deserialize<LegacyNamedOrderOrigin>(reader.GetString(2))
            ?? throw new InvalidDataException("The saved order identity is missing.");
        if (operation.Id != saveId) throw new InvalidDataException("The saved order operation has changed.");
        var saved = new SavedOriginalOrder(operation, origin);
        saved.Validate();
        return saved;
    }
    /// <summary>
    /// Returns at most the 100 newest confirmed saves for the station, newest insert first. Each
    /// ticket carries the first and second kitchen output rows, either of which may be null. A
    /// single deferred transaction gives all reads one consistent view.
    /// </summary>
    public IReadOnlyList<OriginalOrderTicket> ReadOriginalOrderTickets(int station)
    {
        using var db = Open();
        using var tx = db.BeginTransaction(deferred: true);
        var ids = new List<Guid>();
        using (var command = Command(db, tx,
            "SELECT id FROM original_order_save WHERE completed=1 AND station=$station ORDER BY rowid DESC LIMIT 100",
            ("$station", station)))
        using (var rows = command.ExecuteReader())
            while (rows.Read()) ids.Add(Guid.Parse(rows.GetString(0)));
        // ToArray forces every read to happen before the commit and before the connection is
        // disposed, not later during enumeration.
        var tickets = ids.Select(id =>
        {
            var saved = ReadSavedOriginalOrder(db, tx, id);
            return new OriginalOrderTicket(saved, ReadOriginalOrderKitchen(db, tx, id))
            {
                KitchenSecond = ReadOriginalOrderKitchen(db, tx, id, KitchenRoute.Second)
            };
        }).ToArray();
        tx.Commit();
        return tickets;
    }
    /// <summary>
    /// Fetches one confirmed save with the kitchen output of the chosen route. It throws when the
    /// save is missing or still pending.
    /// </summary>
    public OriginalOrderTicket ReadOriginalOrderTicket(Guid saveId, KitchenRoute route = KitchenRoute.First)
    {
        using var db = Open();
        using var tx = db.BeginTransaction(deferred: true);
        var saved = ReadSavedOriginalOrder(db, tx, saveId);
        var ticket = new OriginalOrderTicket(saved, ReadOriginalOrderKitchen(db, tx, saveId, route));
        tx.Commit();
        return ticket;
    }
    /// <summary>
    /// Returns null when no kitchen step has begun for this save and route. The route selects which
    /// of the two journal tables is queried.
    /// </summary>
    private static OriginalOrderKitchenOutput? ReadOriginalOrderKitchen(SqliteConnection db,
        SqliteTransaction tx, Guid saveId, KitchenRoute route = KitchenRoute.First)
    {
        using var command = Command(db, tx,
            $"SELECT state,job_id,payload,payload_hash FROM {KitchenRoutes.JournalTable(route, "original_order_kitchen_output", "original_order_kitchen_second_output")} WHERE id=$id",
            ("$id", saveId.ToString()));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        string payload = reader.GetString(2);
        var plan = JsonSerializer.Deserialize<OriginalOrderKitchenPlan>(payload)
            ?? throw new InvalidDataException("The saved kitchen preparation is invalid.");
        // The checked cast throws on a negative or out-of-range job id rather than wrapping it to
        // another number.
        var state = (ReceiptOutputState)reader.GetInt32(0); uint job = checked((uint)reader.GetInt64(1));
        // The row is trusted only if the hash still matches, the plan names this route and save,
        // the bytes hold 1 to 1048576 bytes, and the state agrees with the job: Started must
        // carry job 0 and Spooled a nonzero job. Any mismatch throws instead of returning a
        // partial ticket.
        if (ContentHash(payload) != reader.GetString(3) || plan.Route != route || plan.SaveId != saveId ||
            plan.Bytes is not { Length: > 0 and <= 1048576 } ||
            state is not (ReceiptOutputState.Started or ReceiptOutputState.Spooled) ||
            state == ReceiptOutputState.Spooled != (job != 0))
            throw new InvalidDataException("The saved kitchen preparation has changed.");
        return new OriginalOrderKitchenOutput(plan, state, job);
    }
    /// <summary>
    /// Records the start of a kitchen print for a confirmed save. The result is false when a row
    /// already exists for that save and route, whatever its state, so only the first caller gets
    /// true. The plan must pass validation against the save first.
    /// </summary>
    public bool TryBeginOriginalOrderKitchen(OriginalOrderKitchenPlan plan)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        var saved = ReadSavedOriginalOrder(db, tx, plan.SaveId);
        OriginalOrderKitchen.Validate(plan, saved);
        if (ReadOriginalOrderKitchen(db, tx, plan.SaveId, plan.Route) is not null)
        {
            tx.Commit();
            return false;
        }
        // The hash is taken over the exact JSON text that is stored, which is the text
        // ReadOriginalOrderKitchen later rehashes.
        var json = JsonSerializer.Serialize(plan);
        // Insert as Started with job 0 before printing; ConfirmOriginalOrderKitchen later makes
        // it Spooled with the print job.
        Execute(db, tx, $"INSERT INTO {KitchenRoutes.JournalTable(plan.Route, "original_order_kitchen_output", "original_order_kitchen_second_output")} VALUES($id,$state,0,$json,$hash)",
            ("$id", plan.SaveId.ToString()), ("$state", (int)ReceiptOutputState.Started), ("$json", json),
            ("$hash", ContentHash(json)));
        tx.Commit();
        return true;
    }
    /// <summary>
    /// Moves a started kitchen row to Spooled with its print job. Job 0 is refused because a job id
    /// of 0 marks a row that has not printed yet.
    /// </summary>
    public void ConfirmOriginalOrderKitchen(OriginalOrderKitchenPlan plan, uint job)
    {
        if (job == 0) throw new ArgumentException("The Windows print job is missing.");
        using var db = Open();
        using var tx = db.BeginTransaction();
        var current = ReadOriginalOrderKitchen(db, tx, plan.SaveId, plan.Route)
            ?? throw new InvalidOperationException("The kitchen operation was not recorded before printing.");
        // Plans are compared by their serialized JSON. Confirming again with the same job is
        // accepted, so a retried confirmation is harmless. A Spooled row with another job is a
        // conflict.
        if (JsonSerializer.Serialize(current.Plan) != JsonSerializer.Serialize(plan)
            || current.State == ReceiptOutputState.Spooled && current.JobId != job) throw new SaleConflictException("This order has a different saved kitchen operation.");
        Execute(db, tx, $"UPDATE {KitchenRoutes.JournalTable(plan.Route, "original_order_kitchen_output", "original_order_kitchen_second_output")} SET state=$state,job_id=$job WHERE id=$id",
            ("$state", (int)ReceiptOutputState.Spooled), ("$job", (long)job), ("$id", plan.SaveId.ToString()));
        tx.Commit();
    }
    /// <summary>
    /// completed holds 0 for pending, 1 for confirmed and 2 for released. The partial unique index
    /// allows at most one pending save per station. The kitchen tables use the save id as primary
    /// key, so each route gets one row per save. Inserts rely on the column order id, state,
    /// job_id, payload, payload_hash.
    /// </summary>
    private static void InitializeOriginalOrders(SqliteConnection db) => Execute(db, null, """
        CREATE TABLE IF NOT EXISTS original_order_save (
          id TEXT PRIMARY KEY, station INTEGER NOT NULL, completed INTEGER NOT NULL,
          payload TEXT NOT NULL, payload_hash TEXT NOT NULL, saved_origin TEXT, cleared_snapshot TEXT);
        CREATE UNIQUE INDEX IF NOT EXISTS original_order_pending ON original_order_save(station) WHERE completed=0;
        CREATE TABLE IF NOT EXISTS original_order_kitchen_output (
          id TEXT PRIMARY KEY REFERENCES original_order_save(id), state INTEGER NOT NULL,
          job_id INTEGER NOT NULL, payload TEXT NOT NULL, payload_hash TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS original_order_kitchen_second_output (
          id TEXT PRIMARY KEY REFERENCES original_order_save(id), state INTEGER NOT NULL,
          job_id INTEGER NOT NULL, payload TEXT NOT NULL, payload_hash TEXT NOT NULL);
        """);
    /// <summary>
    /// Returns the station's single pending save, or null if none exists. The row's id column and
    /// the decoded payload must agree on id and station, otherwise it throws.
    /// </summary>
    public LegacyOrderSaveCommand? ReadPendingOrderSave(int station)
    {
        using var db = Open();
        using var command = Command(db, null,
            "SELECT payload,payload_hash,id FROM original_order_save WHERE station=$station AND completed=0",
            ("$station", station));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        var save = DecodeOriginalOrderSave(reader.GetString(0), reader.GetString(1));
        if (save.Id.ToString() != reader.GetString(2) || save.Sale.Header.Station != station)
            throw new InvalidDataException("The pending order save belongs to a different operation or station.");
        return save;
    }
    private static LegacyOrderSaveCommand DecodeOriginalOrderSave(string payload, string hash)
    {
        // The hash is checked before deserializing, so edited text is rejected even when it would
        // still parse.
        if (ContentHash(payload) != hash)
            throw new InvalidDataException("The saved original-order operation changed.");
        var save = JsonSerializer.Deserialize<LegacyOrderSaveCommand>(payload)
            ?? throw new InvalidDataException("The saved original-order operation is invalid.");
        LegacyOrderSaves.Validate(save); return save;
    }
    /// <summary>
    /// Throws when the station has any pending save, whichever sale it belongs to.
    /// </summary>
    private static void RequireNoPendingOrderSave(SqliteConnection db, SqliteTransaction tx, int station)
    {
        if (Scalar(db, tx, "SELECT 1 FROM original_order_save WHERE station=$station AND completed=0",
            ("$station", station)) is not null)
            throw new SaleConflictException("An original order save needs confirmation. Use ORDER to finish saving it before editing items or accepting payment.");
    }
    /// <summary>
    /// Can be called again safely for the same command id. Identical JSON on a row that is still
    /// pending returns without writing anything. Different JSON, or a row that is already confirmed
    /// or released, is a conflict.
    /// </summary>
    public void BeginOrderSave(LegacyOrderSaveCommand command)
    {
        LegacyOrderSaves.Validate(command);
        using var db = Open();
        using var tx = db.BeginTransaction();
        var json = JsonSerializer.Serialize(command);
        if (Scalar(db, tx, "SELECT payload FROM original_order_save WHERE id=$id",
            ("$id", command.Id.ToString())) is string existing)
        {
            if (existing != json) throw new SaleConflictException("This order save already has different contents.");
            if (Convert.ToInt32(Scalar(db, tx, "SELECT completed FROM original_order_save WHERE id=$id",
                ("$id", command.Id.ToString()))) != 0)
                throw new SaleConflictException("This order save has already finished or was released. Reload the current sale.");
            tx.Commit(); return;
        }
        // A new save is written only if the stored revision checks out and the working sale's
        // fingerprint matches the command's sale.
        VerifyRevision(db, tx, command.Sale);
        if (CommercialSaleRules.Fingerprint(ReadActive(db, tx, command.Sale.Header.SaleId.ToString()))
            != CommercialSaleRules.Fingerprint(command.Sale))
            throw new SaleConflictException("The order changed before it could be saved.");
        // Because of the pending index, a second pending save on the same station fails at this
        // insert.
        Execute(db, tx, "INSERT INTO original_order_save VALUES($id,$station,0,$payload,$hash,NULL,NULL)",
            ("$id", command.Id.ToString()), ("$station", command.Sale.Header.Station), ("$payload", json),
            ("$hash", ContentHash(json)));
        tx.Commit();
    }
    /// <summary>
    /// Confirms a pending save and clears the working sale. The acknowledgment must equal the
    /// command's original in every field except SourceHash and Rows. Rows must equal the number of
    /// lines whose Borrador is 0; for example, 5 lines with one Borrador line need Rows 4.
    /// </summary>
    public SaleSnapshot CompleteOrderSave(LegacyOrderSaveCommand command, LegacyNamedOrderOrigin saved)
    {
        LegacyOrderSaves.Validate(command); LegacyNamedOrders.ValidateOrigin(saved);
        if (saved with { SourceHash = command.Original.SourceHash, Rows = command.Original.Rows } != command.Original
            || saved.Rows != command.Sale.Lines.Count(x => x.Borrador == 0))
            throw new SaleConflictException("The save acknowledgment belongs to another order.");
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var check = Command(db, tx,
            "SELECT completed,payload,payload_hash,saved_origin,cleared_snapshot FROM original_order_save WHERE id=$id",
            ("$id", command.Id.ToString()));
        using var reader = check.ExecuteReader();
        if (!reader.Read()) throw new SaleConflictException("The order save was not recorded.");
        if (JsonSerializer.Serialize(DecodeOriginalOrderSave(reader.GetString(1), reader.GetString(2)))
            != JsonSerializer.Serialize(command))
            throw new SaleConflictException("The order acknowledgment has different contents.");
        // This is a replay of a finished confirmation. It succeeds only with the same
        // acknowledgment, and it returns the cleared snapshot stored the first time.
        if (reader.GetInt32(0) == 1)
        {
            if (reader.GetString(3) != JsonSerializer.Serialize(saved))
                throw new SaleConflictException("The order has a different acknowledgment.");
            var saleSnapshot = JsonSerializer.Deserialize<SaleSnapshot>(reader.GetString(4));
            // The reader is closed before the commit, so the transaction does not end while a
            // reader is still open on it.
            reader.Close(); tx.Commit(); return saleSnapshot;
        }
        // At this point any value other than 0 can only mean released (2).
        if (reader.GetInt32(0) != 0)
            throw new SaleConflictException("This original order save was released and cannot be confirmed later.");
        reader.Close();
        var active = ReadActive(db, tx, command.Sale.Header.SaleId.ToString());
        if (CommercialSaleRules.Fingerprint(active) != CommercialSaleRules.Fingerprint(command.Sale))
            throw new SaleConflictException("The active order changed while saving.");
        // The replacement is a fresh, empty sale. It keeps the station, cashier, taxes, fee
        // setting and sale id, and moves the revision up by one; for example, revision 7 becomes
        // 8. The checked addition throws at the integer limit.
        var next = SaleSnapshot.Create(active.Header.Station, active.Header.Cashier, active.Header.Taxes);
        next = next with { Header = next.Header with { ValueFeeC = active.Header.ValueFeeC } };
        next = next with { Header = next.Header with { SaleId = active.Header.SaleId,
            Revision = checked(active.Header.Revision + 1) } };
        ApplySnapshot(db, tx, active, next);
        // The acknowledgment and the cleared snapshot are stored with the status change, so a
        // repeated call can return them.
        Execute(db, tx, "UPDATE original_order_save SET completed=1,saved_origin=$origin,cleared_snapshot=$next WHERE id=$id",
            ("$origin", JsonSerializer.Serialize(saved)), ("$next", JsonSerializer.Serialize(next)),
            ("$id", command.Id.ToString()));
        // For kiosk orders a kitchen source is captured in the same transaction. It uses the save
        // id as 32 hex digits without hyphens and the order number in invariant-culture digits.
        if (command.Sale.Header.KioskOrder)
            CaptureKitchenSource(db, tx, new SavedOriginalOrder(command, saved).Snapshot,
                "Kiosk", command.Id.ToString("N"), saved.Number.ToString(CultureInfo.InvariantCulture), false,
                command.RequestedAt);
        tx.Commit();
        return next;
    }
    /// <summary>
    /// Releases a pending save without confirming it. It clears the working sale the same way
    /// CompleteOrderSave does, but stores no acknowledgment and captures no kitchen source.
    /// </summary>
    public SaleSnapshot AbandonOrderSave(LegacyOrderSaveCommand command)
    {
        LegacyOrderSaves.Validate(command);
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var check = Command(db, tx,
            "SELECT completed,payload,payload_hash,cleared_snapshot FROM original_order_save WHERE id=$id",
            ("$id", command.Id.ToString()));
        using var reader = check.ExecuteReader();
        if (!reader.Read()) throw new SaleConflictException("The original order save was not recorded.");
        if (JsonSerializer.Serialize(DecodeOriginalOrderSave(reader.GetString(1), reader.GetString(2)))
            != JsonSerializer.Serialize(command))
            throw new SaleConflictException("The original order save changed before release.");
        // A repeated release returns the snapshot stored the first time.
        if (reader.GetInt32(0) == 2)
        {
            var saleSnapshot = JsonSerializer.Deserialize<SaleSnapshot>(reader.GetString(3));
            reader.Close(); tx.Commit(); return saleSnapshot;
        }
        // A confirmed save (1) cannot be released.
        if (reader.GetInt32(0) != 0) throw new SaleConflictException("The original order save has already completed.");
        reader.Close();
        var active = ReadActive(db, tx, command.Sale.Header.SaleId.ToString());
        if (CommercialSaleRules.Fingerprint(active) != CommercialSaleRules.Fingerprint(command.Sale))
            throw new SaleConflictException("The working copy changed before release.");
        var next = SaleSnapshot.Create(active.Header.Station, active.Header.Cashier, active.Header.Taxes);
        next = next with { Header = next.Header with { ValueFeeC = active.Header.ValueFeeC } };
        next = next with { Header = next.Header with { SaleId = active.Header.SaleId, Revision = checked(active.Header.Revision + 1) } };
        ApplySnapshot(db, tx, active, next);
        // Status 2 blocks any later confirmation of this save. Storing the snapshot lets a retried
        // release return the same result.
        Execute(db, tx, "UPDATE original_order_save SET completed=2,cleared_snapshot=$next WHERE id=$id",
            ("$next", JsonSerializer.Serialize(next)), ("$id", command.Id.ToString()));
        tx.Commit(); return next;
    }
}
