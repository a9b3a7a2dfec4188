/*
 * Keeps register closes and each station's active sale in a local SQLite file.
 * FreezeCommercialCloseCore checks a close request in one transaction and returns the stored close
 * when the same operation id is replayed. It refuses to close while an unsettled sale, pending
 * receipt, account payment or paid out remains, then saves a hash-checked JSON snapshot and moves
 * the register forward. ChangeCommercialCloseState takes a non-local close from Closing through
 * CommitStarted to Closed, and both paths rotate the station's empty sale cursor once the register
 * reaches Closed. Commit applies one sale revision per operation id, writing audit rows and, for
 * settled sales, completion and register events.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using System.Linq;
using OblaRo.Core;
using System.Collections.Immutable;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore : IAccountPaymentJournal, ICatalogItemJournal, ICommercialCloseoutOutbox, ICommercialRegisterJournal, ISaleArchiveStore, ISaleStore,
    ISuspendedSaleStore, IRegisterJournalReader, ICompletedSaleReader, ISaleAuditReader, ISaleFinalizationReader, INamedOrderStore, ILocalCashOutStore,
    ILocalReceiptReturnStore, IPracticeRegisterStore, ICommercialDeferredCloses, ICommercialDeferredDetails, ICommercialSaleJournal,
    ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers, INamedKitchenOrderStore, ILegacyNamedOrderStore, IOriginalSuspensionStore,
    IPaidOutJournal, ICommercialPaymentCorrectionStore, ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal,
    IRestaurantSaleStore, IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore, IRestaurantSplitStore, ICommercialSaleOutbox
{
    /// <summary>
    /// The operation id makes this idempotent: a second call with identical details returns the
    /// first close. closeLocally moves the register straight to Closed instead of Closing. A
    /// non-null clientId adds an annex and a delivery row, and lets queued sales and account
    /// payments from that client stay pending.
    /// </summary>
    private CommercialRegisterClose FreezeCommercialCloseCore(Guid operationId, Guid registerId,
        long revision, int cashier, decimal counted, string? clientId,
        CloseoutDepartmentNames names, bool closeLocally = false)
    {
        PracticeRegisterRules.ValidateAmount(counted);
        // The cashier must fit 1 to short.MaxValue, so 0 or 40000 is rejected before any database
        // work.
        if (operationId == Guid.Empty || cashier is < 1 or > short.MaxValue)
            throw new ArgumentException("A closing operation and cashier are required.");
        using var db = Open();
        using var tx = db.BeginTransaction();
        // The outbox setup runs only when a delivery route is requested, before any delivery rows
        // below are read or written.
        if (clientId is not null) InitializeCloseoutOutbox(db, tx);
        // Replay path: the saved close must match on register, revision, cashier and counted cash.
        // For example, the same operation id with a different counted amount throws instead of
        // returning the earlier close.
        if (Scalar(db, tx, "SELECT register_id FROM commercial_register_close WHERE operation_id=$op",
            ("$op", operationId.ToString())) is string prior)
        {
            var earlier = ReadCommercialClose(db, tx, Guid.Parse(prior));
            if (earlier.Report.Register.Number.RegisterId != registerId || earlier.Report.Register.Revision != revision ||
                earlier.ClosedBy != cashier || earlier.CountedCash != counted)
                throw new SaleConflictException("This close was saved with different details.");
            var delivery = ReadCloseoutDelivery(db, tx, operationId);
            // With no clientId, any saved delivery is a conflict. With a clientId, a missing
            // delivery also conflicts, because its null client id never equals the given one.
            if (clientId is null ? delivery is not null : delivery?.Envelope.ClientId != clientId)
                throw new SaleConflictException("The saved register close already uses a different delivery route.");
            // The replay only reads, but the commit still ends the transaction cleanly before the
            // earlier close is returned.
            tx.Commit(); return earlier;
        }
        var register = ReadCommercialRegister(db, tx, registerId);
        // A saved account payment draft blocks the close, whatever the register state.
        if (ReadAccountDraft(db, tx) is not null)
            throw new SaleConflictException("Finish the saved account payment in option 10 before closing the register.");
        // The revision must equal the one the count was taken against; any write in between bumps
        // it and forces a recount.
        if (register is null || register.State != CommercialRegisterState.Open || register.Revision != revision)
            throw new SaleConflictException("The register changed during the count. Review its totals again.");
        RequireCommercialCashier(db, tx, register.Number.Station, cashier);
        // sale_header.station is UNIQUE, so this finds at most one active sale. A settled sale
        // never blocks the close.
        if (Scalar(db, tx, "SELECT sale_id FROM sale_header WHERE station=$station",
            ("$station", register.Number.Station)) is string saleId &&
            ReadActive(db, tx, saleId) is var sale && !(sale.Header.Status is "CashSettled" or "TenderSettled"))
        {
            // An unsettled sale is tolerated only when it is an empty root: no lines, no order,
            // and either no tenders or nothing received (Received 0 or less).
            var unchosenRoot = sale.Lines.Count == 0
                && sale.Header.Order is null
                && sale.Header.Tenders is null or { Received: <= 0m };
            if (!unchosenRoot)
                throw new SaleConflictException("Finish, suspend or cancel the current sale before closing the register.");
        }
        // Finds this register's sale events whose posting is missing or not in state 4, and which
        // have no outbox row in state 4 either.
        using (var command = Command(db, tx, """
            SELECT e.event_id FROM commercial_register_event e LEFT JOIN commercial_sale_posting p ON p.sale_id=e.event_id
            WHERE e.register_id=$id AND e.kind='sale' AND (p.state IS NULL OR p.state<>$done)
              AND NOT EXISTS(SELECT 1 FROM commercial_sale_outbox q WHERE q.sale_id=e.event_id AND q.state=4)
            """, ("$id", registerId.ToString()), ("$done", 4)))
        {
            // The ids are collected first and the reader is disposed before each pending sale is
            // checked with further queries.
            var pending = new List<Guid>();
            using (var rows = command.ExecuteReader()) while (rows.Read()) pending.Add(Guid.Parse(rows.GetString(0)));
            // Without closeLocally, saleDelivery stays null, so any pending sale throws. With a
            // local close and no client, a deferred receipt excuses the sale. With a local close
            // and a client, the sale's delivery must carry the same client id and the register's
            // target id.
            foreach (var pendingId in pending)
            {
                if (closeLocally && clientId is null && HasDeferredReceipt(db, tx, pendingId))
                    continue;
                var saleDelivery = closeLocally && clientId is not null
                    ? ReadSaleDelivery(db, tx, pendingId) : null;
                if (saleDelivery is null || saleDelivery.Envelope.ClientId != clientId
                    || saleDelivery.Envelope.TargetId != register.Number.TargetId)
                    throw new SaleConflictException("Confirm saved receipts or retain them in this station's paired sale queue before closing.");
            }
        }
        // The frozen report shows the register as it leaves this close: Closed, as the queue
        // envelope and the back-office write plan require.
        var close = new CommercialRegisterClose(operationId, ReadCommercialReport(db, tx,
            register with { State = CommercialRegisterState.Closed }), cashier, DateTimeOffset.Now, counted);
        // Credit settlement is derived from the frozen Closed report, and the tax projection
        // version is fixed at 1.
        close = close with
        {
            CreditSettlement = CreditCloseoutSettlement.Freeze(close.Report),
            TaxProjectionVersion = 1
        };
        // Only a client-routed close carries an annex built from the department names.
        if (clientId is not null) close = close with
        {
            Annex = CommercialCloseoutAnnexRules.Create(close, names)
        };
        // Comparing the nullable result to true treats a null list as no blocking payments. A
        // queued unfinished payment is accepted only for a local close with a client route.
        if (close.Report.AccountPayments?.Any(x => !x.Completed && !x.Cancelled &&
            (!closeLocally || clientId is null || !x.Queued)) == true)
            throw new SaleConflictException("Confirm the saved account payment before closing the register.");
        if (close.Report.PaidOuts?.Any(x => !x.Completed && !x.Cancelled) == true)
            throw new SaleConflictException("Confirm the saved paid out before closing the register.");
        // The payload is serialized once, and its hash is stored beside it so ReadCommercialClose
        // can detect any change.
        var payload = JsonSerializer.Serialize(close);
        Execute(db, tx, "INSERT INTO commercial_register_close VALUES($register,$op,$payload,$hash)",
            ("$register", registerId.ToString()), ("$op", operationId.ToString()),
            ("$payload", payload), ("$hash", ContentHash(payload)));
        // A local close without a client also keeps a deferred copy marked Closing.
        if (closeLocally && clientId is null)
            SaveDeferredClose(db, tx, close, CommercialRegisterState.Closing);
        // A checked increment makes revision overflow throw, and the undisposed transaction rolls
        // back. For example, revision 7 becomes 8. A non-local close stays in Closing until
        // ChangeCommercialCloseState advances it.
        SaveCommercialRegister(db, tx, register, register with
        {
            State = closeLocally ? CommercialRegisterState.Closed : CommercialRegisterState.Closing,
            Revision = checked(register.Revision + 1L)
        });
        // The delivery row commits in the same transaction as the close, so neither can exist
        // without the other.
        if (clientId is not null) InsertCloseoutDelivery(db, tx, close, clientId);
        // The empty cursor is rotated only once the register is actually closed, either here or on
        // the CommitStarted to Closed transition.
        if (closeLocally) RetireCommercialCloseCursor(db, tx, register.Number.Station);
        tx.Commit(); return close;
    }

    public CommercialRegisterClose ReadCommercialClose(Guid id)
    {
        // This reads without a transaction on a fresh connection.
        using var db = Open(); return ReadCommercialClose(db, null, id);
    }

    /// <summary>
    /// Loads one close by register id and verifies the payload hash and the embedded register id. A
    /// missing row throws the same InvalidDataException as a hash mismatch.
    /// </summary>
    private static CommercialRegisterClose ReadCommercialClose(SqliteConnection db, SqliteTransaction? tx, Guid id)
    {
        using var command = Command(db, tx, "SELECT payload,content_hash FROM commercial_register_close WHERE register_id=$id",
            ("$id", id.ToString()));
        using var read = command.ExecuteReader();
        if (!read.Read() || ContentHash(read.GetString(0)) != read.GetString(1))
            throw new InvalidDataException("The saved register close could not be verified.");
        var close = JsonSerializer.Deserialize<CommercialRegisterClose>(read.GetString(0))!;
        if (close.Report.Register.Number.RegisterId != id)
            throw new InvalidDataException("The register close identity changed.");
        return close;
    }

    /// <summary>
    /// Works as an optimistic state step: the register's current state must equal expected,
    /// otherwise a conflict is raised so the caller reloads. The revision bumps on every move.
    /// </summary>
    public void ChangeCommercialCloseState(Guid id, CommercialRegisterState expected,
        CommercialRegisterState next)
    {
        // Only two moves are allowed: Closing to CommitStarted, and CommitStarted to Closed.
        if ((expected != CommercialRegisterState.Closing || next != CommercialRegisterState.CommitStarted)
            && (expected != CommercialRegisterState.CommitStarted || next != CommercialRegisterState.Closed))
            throw new ArgumentException("Invalid closing transition.");
        using var db = Open(); using var tx = db.BeginTransaction();
        var register = ReadCommercialRegister(db, tx, id)
            ?? throw new SaleConflictException("The register is missing.");
        if (register.State != expected)
            throw new SaleConflictException("The register confirmation changed. Reload it before continuing.");
        // The result is discarded. The read only proves that a verifiable close exists before the
        // state moves on.
        ReadCommercialClose(db, tx, id);
        SaveCommercialRegister(db, tx, register, register with
        { State = next, Revision = checked(register.Revision + 1L) });
        // The cursor is rotated only on the final move to Closed, matching the local close path.
        if (next == CommercialRegisterState.Closed)
            RetireCommercialCloseCursor(db, tx, register.Number.Station);
        tx.Commit();
    }

    /// <summary>
    /// Does nothing when the station has no active sale or when that sale's status is not "Open".
    /// Otherwise it rotates the sale, keeping its cashier and taxes.
    /// </summary>
    private static void RetireCommercialCloseCursor(SqliteConnection db, SqliteTransaction tx, int station)
    {
        if (Scalar(db, tx, "SELECT sale_id FROM sale_header WHERE station=$station",
            ("$station", station)) is not string id) return;
        var sale = ReadActive(db, tx, id);
        if (sale.Header.Status == "Open")
            RotateCommercialEmptyCursor(db, tx, sale, sale.Header.Cashier, sale.Header.Taxes);
    }

    /// <summary>
    /// Touching Native.Value forces its one-time lazy initialization.
    /// </summary>
    internal static void InitializeNativeStorage() { var ready = Native.Value; }
    /// <summary>
    /// Requires a .sqlite extension (compared case-insensitively), creates the folder if needed,
    /// then builds the whole schema. IF NOT EXISTS makes reopening an existing file harmless.
    /// </summary>
    public SqliteSaleStore(string filePath)
    {
        if (!string.Equals(Path.GetExtension(filePath), ".sqlite", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Use a new local file with the .sqlite extension.", nameof(filePath));
        var ready = Native.Value;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
        // The hold reference sequence lives in a separate file in the same folder as the main
        // database.
        holdSequenceFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(filePath))!,
            "pos01-hold-reference-sequence.sqlite");
        // With pooling off, each Open makes a new physical connection, and disposing it releases
        // the file.
        var builder = new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(filePath), Pooling = false };
        connectionString = builder.ToString();
        using var db = Open();
        Execute(db, null, "PRAGMA journal_mode=WAL;");
        // station UNIQUE allows one active sale per station. A suspended name is unique per
        // station only among holds not yet recalled. The CHECK(id=1) limits
        // completed_sale_index_state to a single row.
        Execute(db, null, """
            CREATE TABLE IF NOT EXISTS sale_header (
              sale_id TEXT PRIMARY KEY, station INTEGER NOT NULL UNIQUE, revision INTEGER NOT NULL, payload TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS sale_line (
              sale_id TEXT NOT NULL REFERENCES sale_header(sale_id), line_id TEXT NOT NULL, line_number INTEGER NOT NULL,
              payload TEXT NOT NULL, PRIMARY KEY(sale_id,line_id));
            CREATE TABLE IF NOT EXISTS operation_log (
              operation_id TEXT PRIMARY KEY, sale_id TEXT NOT NULL, revision INTEGER NOT NULL, content_hash TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS cash_sale_archive (
              sale_id TEXT PRIMARY KEY, payload TEXT NOT NULL, next_sale_id TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS sale_finalization (
              sale_id TEXT PRIMARY KEY, station INTEGER NOT NULL, completed_ticks INTEGER NOT NULL,
              source_hash TEXT NOT NULL, payload_hash TEXT NOT NULL, payload TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS completed_sale_index (
              sale_id TEXT PRIMARY KEY REFERENCES cash_sale_archive(sale_id), station INTEGER NOT NULL,
              completed_ticks INTEGER NOT NULL);
            CREATE INDEX IF NOT EXISTS completed_sale_period ON completed_sale_index(station,completed_ticks);
            CREATE TABLE IF NOT EXISTS completed_sale_index_state (id INTEGER PRIMARY KEY CHECK(id=1));
            CREATE TABLE IF NOT EXISTS sale_audit (
              event_id TEXT PRIMARY KEY, station INTEGER NOT NULL, occurred_ticks INTEGER NOT NULL, payload TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS sale_audit_period ON sale_audit(station,occurred_ticks);
            CREATE TABLE IF NOT EXISTS suspended_sale (
              hold_id TEXT PRIMARY KEY, station INTEGER NOT NULL, name TEXT NOT NULL, reference TEXT NOT NULL UNIQUE,
              cashier INTEGER NOT NULL, saved_at TEXT NOT NULL, item_count INTEGER NOT NULL, total TEXT NOT NULL,
              payload TEXT NOT NULL, source_sale_id TEXT NOT NULL UNIQUE, next_sale_id TEXT NOT NULL,
              recalled_at TEXT, recalled_into TEXT);
            CREATE UNIQUE INDEX IF NOT EXISTS suspended_sale_name ON suspended_sale(station,name) WHERE recalled_at IS NULL;
            CREATE TABLE IF NOT EXISTS held_kitchen_output (
              id TEXT PRIMARY KEY REFERENCES suspended_sale(hold_id), state INTEGER NOT NULL, job_id INTEGER NOT NULL,
              payload TEXT NOT NULL, payload_hash TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS held_kitchen_second_output (
              id TEXT PRIMARY KEY REFERENCES suspended_sale(hold_id), state INTEGER NOT NULL, job_id INTEGER NOT NULL,
              payload TEXT NOT NULL, payload_hash TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS original_suspension_recovery (
              source_key TEXT PRIMARY KEY, source_path TEXT NOT NULL, source_hash TEXT NOT NULL,
              sale_id TEXT NOT NULL, recovered_at TEXT NOT NULL, payload TEXT NOT NULL, payload_hash TEXT NOT NULL);
            """);
        // Each initializer runs on this connection outside a transaction, after the core tables
        // above exist.
        InitializeEwic(db); InitializeAppliedEwicWork(db); InitializeOrders(db); InitializeRestaurantPrint(db);
        InitializeRestaurant(db); InitializeCashOut(db); InitializeReceiptReturns(db);
        InitializeRegisters(db); InitializePostings(db); InitializeSaleOutbox(db);
        InitializeDeferredDetails(db); InitializeDeferredReceipts(db);
        InitializeDeferredCloses(db); InitializeCatalogQueue(db);
        InitializeLocalStationDevices(db);
        SyncSqliteSchema.AddReceiptColumn(db, "catalog_outbox");
        InitializeReceiptOutputs(db);
        InitializeCommercialRegisters(db);
        InitializeAccountPayments(db); InitializePaidOut(db); InitializeCatalogItems(db);
        InitializeSyncOrder(db); InitializeClockOperations(db); InitializeOriginalOrders(db);
        InitializeReceiptDocuments(db); InitializePaidHandoffs(db); InitializePaidOutputWork(db);
        InitializeKitchenDisplay(db);
    }
    private SqliteConnection Open()
    {
        var db = new SqliteConnection(connectionString); db.Open();
        Execute(db, null, "PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;"); return db;
    }
    /// <summary>
    /// Returns the station's active sale, first creating an empty one at revision 0 when none
    /// exists. Creation and reading share one transaction.
    /// </summary>
    public SaleSnapshot LoadOrCreate(int station, int cashier, TaxRates initialRates)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        var headerJson = Scalar(db, tx, "SELECT payload FROM sale_header WHERE station=$station", ("$station", station)) as string;
        SaleHeader header;
        if (headerJson is null)
        {
            header = SaleSnapshot.Create(station, cashier, initialRates).Header;
            Execute(db, tx, "INSERT INTO sale_header VALUES($id,$station,0,$payload)", ("$id", header.SaleId.ToString()), ("$station", station), ("$payload", JsonSerializer.Serialize(header)));
        }
        else header = JsonSerializer.Deserialize<SaleHeader>(headerJson) ?? throw new InvalidDataException("Invalid sale header.");
        // Ordering by line_number, then line_id, gives a stable order even when line numbers tie.
        using var command = Command(db, tx, "SELECT payload FROM sale_line WHERE sale_id=$id ORDER BY line_number,line_id", ("$id", header.SaleId.ToString()));
        var lines = new List<DetailLine>(); using var reader = command.ExecuteReader();
        while (reader.Read()) lines.Add(JsonSerializer.Deserialize<DetailLine>(reader.GetString(0)) ?? throw new InvalidDataException("Invalid sale line."));
        tx.Commit(); return new SaleSnapshot(header, lines.AsReadOnly());
    }
    /// <summary>
    /// next must be the same sale and station at exactly one revision higher (3 to 4), with
    /// distinct line ids. The operation id makes a retry with identical content a no-op.
    /// </summary>
    public void Commit(SaleSnapshot previous, SaleSnapshot next, Guid operationId)
    {
        if (previous.Header.SaleId != next.Header.SaleId || previous.Header.Station != next.Header.Station || next.Header.Revision != previous.Header.Revision + 1) throw new ArgumentException("Invalid sale transition.");
        if (next.Lines.Select(x => x.LineId).Distinct().Count() != next.Lines.Count)
            throw new ArgumentException("Duplicate sale line identities.");
        // The hash is the SHA-256 of the serialized next snapshot as uppercase hex, and the replay
        // check compares against it.
        var next_json = JsonSerializer.Serialize(next); var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(next_json)));
        using var db = Open(); using var tx = db.BeginTransaction();
        if (Scalar(db, tx, "SELECT content_hash FROM operation_log WHERE operation_id=$op", ("$op", operationId.ToString())) is string existing)
        {
            if (existing != hash) throw new SaleConflictException("This operation was already saved with different content.");
            tx.Commit(); return;
        }
        // Once a sale is settled or has a finalization row, it accepts no further revisions.
        if (previous.Header.Status is "CashSettled" or "TenderSettled" ||
            Scalar(db, tx, "SELECT 1 FROM sale_finalization WHERE sale_id=$id",
            ("$id", previous.Header.SaleId.ToString())) is not null)
            throw new SaleConflictException("This completed sale is already recorded. Start a new sale or create a return.");
        // Settling requires the stored sale to serialize exactly like previous, which catches
        // changes made by another writer.
        if (next.Header.Status is "CashSettled" or "TenderSettled" &&
            JsonSerializer.Serialize(ReadActive(db, tx, previous.Header.SaleId.ToString())) !=
            JsonSerializer.Serialize(previous))
            throw new SaleConflictException("The items or payments changed before completion. Reload the sale.");
        RequireCommercialMovement(db, tx, previous, next);
        ValidateReceiptTransition(previous, next);
        SynchronizeOrderLifecycle(db, tx, previous, next);
        // Settlement work (receipt return record, completion freeze, posting and register events)
        // runs only for CashSettled or TenderSettled.
        if (next.Header.Status is "CashSettled" or "TenderSettled")
            RecordReceiptReturn(db, tx, next);
        ApplySnapshot(db, tx, previous, next);
        FreezeAppliedEwicWork(db, tx, next);
        if (next.Header.Status is "CashSettled" or "TenderSettled" || HasCardReceiptEvidence(next))
            FreezeReceiptFormat(db, tx, next.Header.SaleId, next.Header.Station);
        if (HasCardReceiptEvidence(next))
            FreezeCardReceiptSource(db, tx, next);
        if (next.Header.Status is "CashSettled" or "TenderSettled")
        {
            FreezeCompleted(db, tx, next); FreezeCommercialPosting(db, tx, next);
            AttachRegisterEvent(db, tx, next.Header.Station, next.Header.Cashier, "sale",
                next.Header.SaleId.ToString());
            AttachCommercialEvent(db, tx, "sale", next.Header.SaleId.ToString());
        }
        foreach (var @event in SaleAudit.Changes(previous, next, operationId, DateTimeOffset.UtcNow))
        {
            // The id is the operation id in N format, the kind and the original line id. A null
            // line leaves an empty last segment, as in "op/kind/". A duplicate id violates the
            // primary key and rolls the whole commit back.
            var auditId = $"{@event.OperationId:N}/{@event.Kind}/{@event.OriginalLine?.LineId:N}";
            Execute(db, tx, "INSERT INTO sale_audit(event_id,station,occurred_ticks,payload) VALUES($id,$station,$at,$payload)",
                ("$id", auditId), ("$station", @event.Station), ("$at", @event.At.UtcDateTime.Ticks),
                ("$payload", JsonSerializer.Serialize(@event)));
            AttachRegisterEvent(db, tx, @event.Station, @event.Cashier, "audit", auditId);
            AttachCommercialEvent(db, tx, "audit", auditId);
            SaveCancellationDocument(db, tx, @event);
        }
        // The operation log row is written last, so a replay is recognised only after every step
        // above has succeeded in the same transaction.
        Execute(db, tx, "INSERT INTO operation_log VALUES($op,$sale,$revision,$hash)", ("$op", operationId.ToString()), ("$sale", next.Header.SaleId.ToString()), ("$revision", next.Header.Revision), ("$hash", hash));
        tx.Commit();
    }
}
