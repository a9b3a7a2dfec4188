/*
 * Keeps a station's commercial register data in a local SQLite file. It binds the file to one
 * target and station, loads the station's saved sale and swaps an empty one to a new cashier, and
 * opens registers using revision-checked rows. It also records closeout outbox failures, returns
 * paged summaries and state counts, and allows closeout output to start only once per operation.
 * Each public method opens its own connection and transaction. LoadCommercialSale writes the
 * commercial_station row that RequireCommercialStation later checks, and
 * TryBeginCommercialCloseOutput has to run before CompleteCommercialCloseOutput, because the
 * latter only changes rows still marked 'Started'.
 */
using System.Data;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using OblaRo.Core;

namespace OblaRo.Storage;

/// <summary>SQLite-only sale store. No remote, account, sync or administrative side effects.</summary>
public sealed partial class SqliteSaleStore : IAccountPaymentJournal, ICatalogItemJournal, ICommercialCloseoutOutbox, ICommercialRegisterJournal, ISaleArchiveStore, ISaleStore, ISuspendedSaleStore, IRegisterJournalReader, ICompletedSaleReader, ISaleAuditReader, ISaleFinalizationReader, INamedOrderStore, ILocalCashOutStore, ILocalReceiptReturnStore, IPracticeRegisterStore, ICommercialDeferredCloses, ICommercialDeferredDetails, ICommercialSaleJournal, ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers, INamedKitchenOrderStore, ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal, ICommercialPaymentCorrectionStore, ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal, IRestaurantSaleStore, IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore, IRestaurantSplitStore, ICommercialSaleOutbox
{
    /// <summary>
    /// Only outbox rows with state 1 are updated. If the operation is in any other state or is
    /// missing, no row changes and no error is raised. The table, field and stage names are
    /// filtered through QueueDiagnosticName before they are stored.
    /// </summary>
    public void RecordCloseoutFailure(Guid operationId, string code, string table = "", string field = "", string stage = "")
    {
        // Any code other than these four is rejected before a connection is opened.
        if (code is not ("TIMEOUT" or "PAIRING" or "NOT_CONFIRMED" or "SCHEMA")) throw new ArgumentException("Unsupported closeout error code.");
        using var db = Open();
        using var tx = db.BeginTransaction();
        Execute(
            db,
            tx,
            "UPDATE commercial_closeout_outbox SET error_code=$code,updated_at=$at,error_table=$table,error_field=$field,error_stage=$stage WHERE operation_id=$op AND state=1",
            ("$code", code),
            ("$at", DateTimeOffset.UtcNow.ToString("O")),
            ("$op", operationId.ToString()),
            ("$table", QueueDiagnosticName(table)),
            ("$field", QueueDiagnosticName(field)),
            ("$stage", QueueDiagnosticName(stage)));
        tx.Commit();
    }

    /// <summary>
    /// Returns the name unchanged only when it has at most 64 characters, all ASCII letters, digits
    /// or underscores. Otherwise it returns an empty string. For example, "sale_line" is kept but
    /// "sale line" becomes "". An empty name passes through as empty.
    /// </summary>
    private static string QueueDiagnosticName(string name)
    {
        return name.Length <= 64 && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_') ? name : "";
    }

    /// <summary>
    /// Pages are numbered from 1 and the size must be between 1 and 100. Rows come back newest
    /// first by rowid, inside a deferred transaction, so the count and the page are read together.
    /// </summary>
    public CloseoutQueuePage ReadCloseoutSummaries(int page, int size = 10)
    {
        if (page < 1 || size is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(page));
        using var db = Open();
        using var tx = db.BeginTransaction(deferred: true);
        // When there is no outbox, an empty first page with a total of 0 is returned.
        if (!HasCloseoutOutbox(db, tx)) return new([], 1, size, 0);
        var total = Convert.ToInt32(Scalar(db, tx, "SELECT COUNT(*) FROM commercial_closeout_outbox"));
        // A page past the end is pulled back to the last page. With 23 rows and size 10 the last
        // page is (23+9)/10 = 3, so a request for page 7 returns page 3. With 0 rows the upper
        // bound is Math.Max(1, 0) = 1.
        page = Math.Clamp(page, 1, Math.Max(1, (total + size - 1) / size));
        // The last column is 1 only for state 2 rows whose acknowledgement is valid JSON with
        // Outcome equal to 2; every other row gets 0. QueueSummaryState uses this flag together
        // with the raw state to build the summary state.
        const string sql = "SELECT client_id,operation_id,register_id,target_id,number,state,attempts,created_at,updated_at,error_code," +
                           "error_table,error_field,error_stage," +
                           "CASE WHEN state=2 AND json_valid(acknowledgement) THEN CASE WHEN json_extract(acknowledgement,'$.Outcome')=2 THEN 1 ELSE 0 END ELSE 0 END " +
                           "FROM commercial_closeout_outbox ORDER BY rowid DESC LIMIT $size OFFSET $offset";
        // The offset skips earlier pages. For example, page 3 with size 10 skips 20 rows.
        using var q = Command(db, tx, sql, ("$size", size), ("$offset", (page - 1) * size));
        var list = new List<CloseoutQueueSummary>();
        using (var r = q.ExecuteReader())
            while (r.Read()) list.Add(new CloseoutQueueSummary(r.GetString(0), Guid.Parse(r.GetString(1)), Guid.Parse(r.GetString(2)), r.GetString(3), r.GetString(4),
                QueueSummaryState(r.GetInt32(5), r.GetInt32(13) == 1), r.GetInt32(6), DateTimeOffset.Parse(r.GetString(7)),
                DateTimeOffset.Parse(r.GetString(8)), r.GetString(9)) { Table = r.GetString(10), Field = r.GetString(11), Stage = r.GetString(12) });
        tx.Commit(); return new(list, page, size, total);
    }

    /// <summary>
    /// Counts are grouped by the raw state and the same Outcome flag used in the summaries, and are
    /// keyed by the label that QueueSummaryState returns for each group.
    /// </summary>
    public IReadOnlyDictionary<string, int> ReadCloseoutStateCounts()
    {
        using var db = Open(); using var tx = db.BeginTransaction(deferred: true);
        var counts = new Dictionary<string, int>();
        // Without an outbox, the returned dictionary is empty.
        if (!HasCloseoutOutbox(db, tx)) return counts; const string sql = "SELECT state,CASE WHEN state=2 AND json_valid(acknowledgement) THEN CASE WHEN json_extract(acknowledgement,'$.Outcome')=2 THEN 1 ELSE 0 END ELSE 0 END,COUNT(*) FROM commercial_closeout_outbox GROUP BY state,CASE WHEN state=2 AND json_valid(acknowledgement) THEN CASE WHEN json_extract(acknowledgement,'$.Outcome')=2 THEN 1 ELSE 0 END ELSE 0 END";
        using var q = Command(db, tx, sql);
        using var r = q.ExecuteReader(); while (r.Read()) counts[QueueSummaryState(r.GetInt32(0), r.GetInt32(1)==1)] = r.GetInt32(2); tx.Commit(); return counts;
    }

    /// <summary>
    /// Returns true only for the first call for an operation. The INSERT OR IGNORE affects zero
    /// rows once a row exists, so a retry returns false and output is not started twice. The saved
    /// close for the register must carry this operation id, or a conflict is thrown before anything
    /// is written.
    /// </summary>
    public bool TryBeginCommercialCloseOutput(Guid registerId, Guid operationId)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        if (ReadCommercialClose(db, tx, registerId).OperationId != operationId)
            throw new SaleConflictException("The saved register close changed.");
        // The output table is created on demand inside the same transaction. Its operation_id
        // references the saved register close.
        Execute(db, tx, """
            CREATE TABLE IF NOT EXISTS commercial_closeout_output (
              operation_id TEXT PRIMARY KEY REFERENCES commercial_register_close(operation_id),
              started_at TEXT NOT NULL,state TEXT NOT NULL,detail TEXT NOT NULL DEFAULT '');
            """);
        var inserted = Execute(db, tx, """
            INSERT OR IGNORE INTO commercial_closeout_output(operation_id,started_at,state)
            VALUES($op,$at,'Started')
            """,
            ("$op", operationId.ToString()), ("$at", DateTimeOffset.UtcNow.ToString("O")));
        tx.Commit();
        return inserted == 1;
    }

    /// <summary>
    /// Runs without an explicit transaction. Only a row still in 'Started' moves to 'Sent' or
    /// 'Unconfirmed', so a second completion changes nothing. The detail is cut to its first 1000
    /// characters.
    /// </summary>
    public void CompleteCommercialCloseOutput(Guid operationId, bool sent, string detail)
    {
        using var db = Open();
        Execute(db, null, """
            UPDATE commercial_closeout_output SET state=$state,detail=$detail
            WHERE operation_id=$op AND state='Started'
            """,
            ("$op", operationId.ToString()), ("$state", sent ? "Sent" : "Unconfirmed"),
            ("$detail", detail[..Math.Min(1000, detail.Length)]));
    }

    /// <summary>
    /// commercial_station holds at most one row because of CHECK(id=1). The partial unique index
    /// lets each station have only one register whose state is not 3. Register events are unique
    /// per kind and event id.
    /// </summary>
    private static void InitializeCommercialRegisters(SqliteConnection db) => Execute(db, null, """
        CREATE TABLE IF NOT EXISTS commercial_station (id INTEGER PRIMARY KEY CHECK(id=1),target_id TEXT NOT NULL,station INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS commercial_register (
          id TEXT PRIMARY KEY,station INTEGER NOT NULL,state INTEGER NOT NULL,revision INTEGER NOT NULL,payload TEXT NOT NULL);
        CREATE UNIQUE INDEX IF NOT EXISTS commercial_register_active ON commercial_register(station) WHERE state<>3;
        CREATE TABLE IF NOT EXISTS commercial_register_event (
          register_id TEXT NOT NULL REFERENCES commercial_register(id),kind TEXT NOT NULL,event_id TEXT NOT NULL,
          PRIMARY KEY(kind,event_id));
        CREATE INDEX IF NOT EXISTS commercial_register_events ON commercial_register_event(register_id,kind);
        CREATE TABLE IF NOT EXISTS commercial_cash_out (operation_id TEXT PRIMARY KEY,station INTEGER NOT NULL,cashier INTEGER NOT NULL,occurred_ticks INTEGER NOT NULL,payload TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS commercial_cash_out_period ON commercial_cash_out(station,occurred_ticks);
        CREATE TABLE IF NOT EXISTS commercial_cash_out_output (operation_id TEXT PRIMARY KEY REFERENCES commercial_cash_out(operation_id),started_ticks INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS commercial_opening_change (operation_id TEXT PRIMARY KEY,register_id TEXT NOT NULL,request TEXT NOT NULL,payload TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS commercial_register_close (register_id TEXT PRIMARY KEY,operation_id TEXT NOT NULL UNIQUE,payload TEXT NOT NULL,content_hash TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS commercial_empty_cursor_archive (sale_id TEXT PRIMARY KEY,payload TEXT NOT NULL);
        """);

    /// <summary>
    /// targetId must be exactly 64 hex digits, station 1–99 and cashier 1–32767. Otherwise nothing
    /// is opened.
    /// </summary>
    public SaleSnapshot LoadCommercialSale(string targetId, int station, int cashier, TaxRates rates)
    {
        if (targetId.Length != 64 || !targetId.All(Uri.IsHexDigit) || station is < 1 or > 99 || cashier is < 1 or > 32767)
            throw new ArgumentException("A verified station, cashier and database are required.");
        using var db = Open();
        using var tx = db.BeginTransaction();
        var stored = Scalar(db, tx, "SELECT target_id FROM commercial_station WHERE id=1") as string;
        // On first use the file is bound to this target and station, but only if it holds no
        // sale_header or sale_finalization rows yet. After that, a different target or station is
        // refused.
        if (stored is null)
        {
            if (Scalar(db, tx, "SELECT 1 FROM sale_header LIMIT 1") is not null ||
                Scalar(db, tx, "SELECT 1 FROM sale_finalization LIMIT 1") is not null)
                throw new SaleConflictException("Use a new station file. Existing draft and practice records cannot be converted into live sales.");
            Execute(db, tx, "INSERT INTO commercial_station VALUES(1,$target,$station)",
                ("$target", targetId), ("$station", station));
        }
        else if (stored != targetId || Convert.ToInt32(Scalar(db, tx, "SELECT station FROM commercial_station WHERE id=1")) != station)
            throw new SaleConflictException("This station file belongs to another connection or station.");
        // The station's saved sale header acts as the current sale. If there is none, a fresh one
        // is created and stored.
        var id = Scalar(db, tx, "SELECT sale_id FROM sale_header WHERE station=$station", ("$station", station)) as string;
        SaleSnapshot snapshot;
        if (id is null)
        {
            snapshot = SaleSnapshot.Create(station, cashier, rates);
            Execute(db, tx, "INSERT INTO sale_header VALUES($id,$station,0,$payload)",
                ("$id", snapshot.Header.SaleId.ToString()), ("$station", station),
                ("$payload", JsonSerializer.Serialize(snapshot.Header)));
        }
        else
        {
            snapshot = ReadActive(db, tx, id);
            // A different cashier can take over only an empty, Open sale with no order and nothing
            // received in tenders or cash. Otherwise the message names the owning cashier padded
            // to three digits, for example 7 becomes "007".
            if (snapshot.Header.Cashier != cashier)
            {
                if (snapshot.Lines.Count != 0 || snapshot.Header.Status != "Open" ||
                    snapshot.Header.Order is not null || snapshot.Header.Tenders?.Received > 0 ||
                    snapshot.Header.Cash?.Received > 0)
                    throw new SaleConflictException($"Sign in as cashier {snapshot.Header.Cashier:000} to finish the saved sale on this station.");
                snapshot = RotateCommercialEmptyCursor(db, tx, snapshot, cashier, rates);
            }
        }
        tx.Commit();
        return snapshot;
    }

    /// <summary>
    /// Repeats the emptiness checks, then archives the whole old snapshot as JSON under its sale
    /// id. It deletes the old header and inserts a new one for the new cashier on the same station.
    /// All steps share the caller's transaction, so a failure leaves the old sale in place.
    /// Archiving the same sale id twice fails on the archive's primary key.
    /// </summary>
    private static SaleSnapshot RotateCommercialEmptyCursor(
        SqliteConnection db,
        SqliteTransaction tx,
        SaleSnapshot old,
        int cashier,
        TaxRates rates)
    {
        if (old.Header.Status != "Open" || old.Lines.Count != 0 ||
            old.Header.Tenders?.Received > 0 || old.Header.Cash?.Received > 0 ||
            old.Header.Order is not null)
            throw new SaleConflictException("Only an empty unpaid cursor can be replaced.");
        Execute(db, tx, "INSERT INTO commercial_empty_cursor_archive VALUES($id,$payload)",
            ("$id", old.Header.SaleId.ToString()), ("$payload", JsonSerializer.Serialize(old)));
        Execute(db, tx, "DELETE FROM sale_header WHERE sale_id=$id", ("$id", old.Header.SaleId.ToString()));
        var snapshot = SaleSnapshot.Create(old.Header.Station, cashier, rates);
        Execute(db, tx, "INSERT INTO sale_header VALUES($id,$station,0,$payload)",
            ("$id", snapshot.Header.SaleId.ToString()), ("$station", snapshot.Header.Station),
            ("$payload", JsonSerializer.Serialize(snapshot.Header)));
        return snapshot;
    }

    /// <summary>
    /// Returns the station's register whose state is not 3, or null if there is none.
    /// </summary>
    public CommercialRegister? ReadCommercialRegister()
    {
        using var db = Open();
        return ReadCommercialRegister(db, null);
    }

    /// <summary>
    /// Looks the register up by id in any state, including state 3.
    /// </summary>
    public CommercialRegister? ReadCommercialRegister(Guid id)
    {
        using var db = Open();
        return ReadCommercialRegister(db, null, id);
    }

    /// <summary>
    /// Only the first matching row is decoded. With no rows, null is returned.
    /// </summary>
    private static CommercialRegister? ReadCommercialRegister(SqliteConnection db, SqliteTransaction? tx, Guid? id = null)
    {
        using var cmd = id is null
            ? Command(db, tx, "SELECT id,station,state,revision,payload FROM commercial_register WHERE state<>3")
            : Command(db, tx, "SELECT id,station,state,revision,payload FROM commercial_register WHERE id=$id", ("$id", id.Value.ToString()));
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        return DecodeCommercialRegister(reader);
    }

    /// <summary>
    /// The JSON payload must agree with the id, station, state and revision columns. Any mismatch
    /// throws InvalidDataException instead of returning data that may be inconsistent.
    /// </summary>
    private static CommercialRegister DecodeCommercialRegister(SqliteDataReader r)
    {
        var value = JsonSerializer.Deserialize<CommercialRegister>(r.GetString(4)) ?? throw new InvalidDataException("Invalid commercial register.");
        if (value.Number.RegisterId.ToString() != r.GetString(0) || value.Number.Station != r.GetInt32(1) ||
            (int)value.State != r.GetInt32(2) || value.Revision != r.GetInt64(3))
            throw new InvalidDataException("The register metadata changed.");
        return value;
    }

    /// <summary>
    /// Optimistic concurrency: the update matches the row only if it still has the earlier revision
    /// and state. The caller must put the new revision in after.Revision. Any affected count other
    /// than 1 throws, and nothing is saved.
    /// </summary>
    private static void SaveCommercialRegister(
        SqliteConnection db,
        SqliteTransaction tx,
        CommercialRegister before,
        CommercialRegister after)
    {
        if (Execute(db, tx, """
            UPDATE commercial_register SET state=$state,revision=$next,payload=$payload
            WHERE id=$id AND revision=$old AND state=$previous
            """, ("$state", (int)after.State), ("$next", after.Revision),
            ("$payload", JsonSerializer.Serialize(after)), ("$id", before.Number.RegisterId.ToString()),
            ("$old", before.Revision), ("$previous", (int)before.State)) != 1)
            throw new SaleConflictException("The register changed. Reload its summary before continuing.");
    }

    /// <summary>
    /// Throws unless the file is bound to exactly this target and station.
    /// </summary>
    private static void RequireCommercialStation(SqliteConnection db, SqliteTransaction tx, string target, int station)
    {
        if (Scalar(db, tx, "SELECT 1 FROM commercial_station WHERE id=1 AND target_id=$target AND station=$station",
            ("$target", target), ("$station", station)) is null)
            throw new SaleConflictException("The commercial station connection changed.");
    }

    /// <summary>
    /// The cashier must be in 1–32767 and must match the cashier on the station's saved sale
    /// header. A missing header is also refused.
    /// </summary>
    private static void RequireCommercialCashier(SqliteConnection db, SqliteTransaction tx, int station, int cashier)
    {
        var payload = Scalar(db, tx, "SELECT payload FROM sale_header WHERE station=$station", ("$station", station)) as string;
        if (cashier is < 1 or > 32767 || payload is null ||
            JsonSerializer.Deserialize<SaleHeader>(payload)?.Cashier != cashier)
            throw new SaleConflictException("This movement belongs to another signed-in cashier.");
    }

    /// <summary>
    /// Replaying an opening with the same register id returns the saved register when the number,
    /// cashier and opening cash all match. It throws when any of them differs.
    /// </summary>
    public CommercialRegister OpenCommercialRegister(CommercialCloseoutNumber number, int cashier, decimal openingCash)
    {
        PracticeRegisterRules.ValidateAmount(openingCash);
        using var db = Open();
        using var tx = db.BeginTransaction();
        RequireCommercialStation(db, tx, number.TargetId, number.Station);
        var existing = ReadCommercialRegister(db, tx, number.RegisterId);
        if (existing is not null)
        {
            if (existing.Number != number || existing.OpenedBy != cashier || existing.OpeningCash != openingCash)
                throw new SaleConflictException("This register opening was already saved with different values.");
            tx.Commit();
            return existing;
        }
        // A second register cannot be opened while one that is not in state 3 exists.
        if (ReadCommercialRegister(db, tx) is not null)
            throw new SaleConflictException("This station already has an open register.");
        var id = Scalar(db, tx, "SELECT sale_id FROM sale_header WHERE station=$station", ("$station", number.Station)) as string;
        var sale = id is null ? null : ReadActive(db, tx, id);
        // The station's saved sale must belong to this cashier, be Open and have nothing received
        // in tenders.
        if (sale is null || sale.Header.Cashier != cashier || sale.Header.Status != "Open" || sale.Header.Tenders?.Received > 0)
            throw new SaleConflictException("Resolve the saved sale before opening this station's register.");
        // The register starts at revision 1, stamped with local time.
        var register = new CommercialRegister(number, cashier, 1, DateTimeOffset.Now, openingCash, CommercialRegisterState.Open);
        // Validation runs against an empty journal with no sales, audit events or close.
        CommercialRegisterRules.Validate(new(register, new RegisterJournal(Array.Empty<SaleSnapshot>(),
            Array.Empty<SaleAuditEvent>(), null), null));
        // The state column is written as the literal 0, so it must equal
        // (int)CommercialRegisterState.Open. Otherwise DecodeCommercialRegister rejects the row on
        // every later read.
        Execute(db, tx, "INSERT INTO commercial_register VALUES($id,$station,0,1,$payload)",
            ("$id", number.RegisterId.ToString()), ("$station", number.Station),
            ("$payload", JsonSerializer.Serialize(register)));
        tx.Commit();
        return register;
    }
}
