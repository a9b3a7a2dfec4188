/*
 * Reads and closes practice register sessions, and keeps restaurant areas, tables and saved
 * checks, all against a SQLite database. Each public method opens its own connection. Most run
 * inside one transaction that commits only after every read and write has succeeded; the plain
 * table and check listings run without one. While a register is open, its report is rebuilt from
 * event rows joined to the finalization, audit and cash-out tables. After closing, the JSON
 * snapshot stored at close time is returned instead, once its hash and its session have been
 * checked. Restaurant areas are seeded with defaults the first time a station lists them.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using OblaRo.Core;
using System.Data.Common;
using System.Text.Json;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore : IAccountPaymentJournal, ICatalogItemJournal, ICommercialCloseoutOutbox, ICommercialRegisterJournal, ISaleArchiveStore, ISaleStore, ISuspendedSaleStore, IRegisterJournalReader, ICompletedSaleReader, ISaleAuditReader, ISaleFinalizationReader, INamedOrderStore, ILocalCashOutStore, ILocalReceiptReturnStore, IPracticeRegisterStore, ICommercialDeferredCloses, ICommercialDeferredDetails, ICommercialSaleJournal, ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers, INamedKitchenOrderStore, ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal, ICommercialPaymentCorrectionStore, ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal, IRestaurantSaleStore, IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore, IRestaurantSplitStore, ICommercialSaleOutbox
{
    /// <summary>
    /// Returns the report for one register, whether that register is open or closed. The
    /// transaction is deferred because this path only reads, and it keeps every query in one
    /// consistent snapshot.
    /// </summary>
    public PracticeRegisterReport ReadRegister(Guid registerId)
    {
        using var db = Open();
        using var tx = db.BeginTransaction(true);
        var report = ReadRegisterReport(db, tx, ReadRegisterState(db, tx, registerId.ToString()));
        tx.Commit();
        return report;
    }
    /// <summary>
    /// Builds or loads the report for the given session state. A closed session returns its frozen
    /// close record; an open one is rebuilt live from the journal tables.
    /// </summary>
    private static PracticeRegisterReport ReadRegisterReport(SqliteConnection db, SqliteTransaction tx, PracticeRegister current)
    {
        if (current.ClosedAt is not null)
        {
            // A closed register is served from the snapshot written by CloseRegister, so later
            // changes to the journal tables cannot alter a finished report.
            using var read = Command(db, tx, "SELECT payload,content_hash FROM practice_register_closed WHERE register_id=$id",
                ("$id", current.Id.ToString()));
            using var saved = read.ExecuteReader();
            // A missing row and a payload whose recomputed hash differs from the stored one are
            // both rejected, so an edited close record is never returned.
            if (!saved.Read() || ContentHash(saved.GetString(0)) != saved.GetString(1)) throw new InvalidDataException("The saved register close could not be verified.");
            var report = JsonSerializer.Deserialize<PracticeRegisterReport>(saved.GetString(0)) ?? throw new InvalidDataException("Invalid register close.");
            // This is record equality against the current session. CloseRegister stores the
            // updated register inside the report and saves the same value as state, so the two
            // should match.
            if (report.Register != current) throw new InvalidDataException("The saved register close does not match its session.");
            return report;
        }
        // The three lists become the RegisterJournal of the report, each in the order its query
        // returns.
        var completed = new List<SaleSnapshot>();
        var audit = new List<SaleAuditEvent>();
        var cashOuts = new List<CashOutRecord>();
        // The LEFT JOIN keeps a sale event that has no finalization row, with null columns. That
        // row is then rejected below instead of being silently dropped, as an inner join would do.
        using (var read = Command(db, tx,
            """
            SELECT e.event_id,f.source_hash,f.payload_hash,f.payload
            FROM practice_register_event e LEFT JOIN sale_finalization f ON f.sale_id=e.event_id
            WHERE e.register_id=$id AND e.kind='sale' ORDER BY e.event_id
            """, ("$id", current.Id.ToString())))
        using (var saved = read.ExecuteReader())
            while (saved.Read())
            {
                // Only the source hash column is tested for null. All four columns come from the
                // same joined finalization row.
                if (saved.IsDBNull(1)) throw new InvalidDataException("A register receipt is missing.");
                // DecodeFinalization receives the event id with the stored hashes and payload.
                // Only the decoded sale snapshot is kept for the journal.
                completed.Add(DecodeFinalization(Guid.Parse(saved.GetString(0)), saved.GetString(1), saved.GetString(2), saved.GetString(3)).Snapshot);
            }
        // Audit entries are ordered by when they occurred. The event id breaks ties between
        // entries with equal ticks, so the order is stable from one read to the next.
        using (var read = Command(db, tx,
            """
            SELECT a.payload FROM practice_register_event e LEFT JOIN sale_audit a ON a.event_id=e.event_id
            WHERE e.register_id=$id AND e.kind='audit' ORDER BY a.occurred_ticks,e.event_id
            """, ("$id", current.Id.ToString())))
        using (var saved = read.ExecuteReader())
            while (saved.Read())
            {
                if (saved.IsDBNull(0)) throw new InvalidDataException("A register audit entry is missing.");
                audit.Add(JsonSerializer.Deserialize<SaleAuditEvent>(saved.GetString(0)) ?? throw new InvalidDataException("Invalid register audit entry."));
            }
        // Cash-outs are joined on operation id and ordered the same way as the audit entries:
        // occurrence ticks first, then event id.
        using (var read = Command(db, tx,
            """
            SELECT c.payload FROM practice_register_event e LEFT JOIN local_practice_cash_out c ON c.operation_id=e.event_id
            WHERE e.register_id=$id AND e.kind='cashout' ORDER BY c.occurred_ticks,e.event_id
            """, ("$id", current.Id.ToString())))
        using (var saved = read.ExecuteReader())
            while (saved.Read())
            {
                if (saved.IsDBNull(0)) throw new InvalidDataException("A register cash-out entry is missing.");
                cashOuts.Add(DecodeCashOut(saved.GetString(0)));
            }
        // Opening cash changes have no event row. Ordering by rowid returns them in the order they
        // were inserted.
        var opening = new List<OpeningCashChange>();
        using (var read = Command(db, tx,
            "SELECT payload FROM practice_register_opening WHERE register_id=$id ORDER BY rowid", ("$id", current.Id.ToString())))
        using (var saved = read.ExecuteReader())
            while (saved.Read())
                opening.Add(JsonSerializer.Deserialize<OpeningCashChange>(saved.GetString(0)) ?? throw new InvalidDataException("Invalid opening cash entry."));
        var result = new PracticeRegisterReport(current, new RegisterJournal(completed.AsReadOnly(), audit.AsReadOnly(), cashOuts.AsReadOnly()), opening.AsReadOnly());
        // The finished report goes through PracticeRegisterRules.Format before it is returned. Any
        // exception it throws ends the read without a report.
        PracticeRegisterRules.Format(result);
        return result;
    }
    /// <summary>
    /// Closes a register by freezing its current report, together with the counted cash, into a
    /// hashed snapshot. The register state and the operation record are saved in the same
    /// transaction.
    /// </summary>
    public PracticeRegisterReport CloseRegister(CloseRegisterCommand command)
    {
        // The counted amount is checked before any database work, so a bad amount never opens a
        // transaction.
        PracticeRegisterRules.ValidateAmount(command.CountedCash);
        using var db = Open();
        using var tx = db.BeginTransaction();
        // A repeated operation id returns the stored result of the first close. A retry after a
        // lost response therefore does not close the register twice.
        var replayed = ReplayRegisterOperation(db, tx, command.OperationId, "close", command);
        if (replayed is not null) { tx.Commit(); return JsonSerializer.Deserialize<PracticeRegisterReport>(replayed)!; }
        var current = ReadRegisterState(db, tx, command.RegisterId.ToString());
        // Optimistic concurrency check. For example, a command that expects revision 4 against a
        // stored revision of 5 fails, and so does any attempt on a register that is already
        // closed.
        if (current.ClosedAt is not null || current.Revision != command.ExpectedRevision)
            throw new SaleConflictException("The register changed. Review its latest summary and count before closing.");
        // The station's sale_header row, if there is one, names its active sale. Having no active
        // sale at all is treated as a cashier conflict.
        var currentSaleId = Scalar(db, tx, "SELECT sale_id FROM sale_header WHERE station=$station", ("$station", current.Station)) as string;
        var activeSale = currentSaleId is null ? null : ReadActive(db, tx, currentSaleId);
        if (activeSale is null || activeSale.Header.Cashier != current.Cashier)
            throw new SaleConflictException("The register belongs to a different cashier.");
        // A settled sale never blocks the close. Any other sale blocks it only if it holds lines,
        // an order, received tenders or cash. A null Tenders makes the comparison false, so an
        // empty unsettled sale still lets the close go ahead.
        if (!(activeSale.Header.Status is "CashSettled" or "TenderSettled")
            && (activeSale.Lines.Count > 0 || activeSale.Header.Order is not null
                || activeSale.Header.Tenders?.Received > 0 || activeSale.Header.Cash is not null))
            throw new InvalidOperationException("Finish, suspend or cancel the current sale before closing this register.");
        // The report is built from the unchanged session, whose ClosedAt is still null. This takes
        // the live rebuild path rather than looking for a close row that does not exist yet.
        var report = ReadRegisterReport(db, tx, current);
        // The close bumps the revision by one, so a command still holding the old revision is
        // rejected by the check above.
        var updated = current with { Revision = current.Revision + 1, ClosedAt = DateTimeOffset.UtcNow, CountedCash = command.CountedCash };
        // The stored report carries the updated register. That is what the equality check in
        // ReadRegisterReport later compares against the saved state.
        var closed = report with { Register = updated };
        var payload = JsonSerializer.Serialize(closed);
        // The hash written here is the one ReadRegisterReport recomputes and compares when it
        // reads a closed register.
        Execute(db, tx, "INSERT INTO practice_register_closed VALUES($id,$payload,$hash)",
            ("$id", current.Id.ToString()), ("$payload", payload), ("$hash", ContentHash(payload)));
        SaveRegisterState(db, tx, current, updated);
        // The closed report is stored under the operation id, which lets ReplayRegisterOperation
        // return it for a repeated command.
        RememberRegisterOperation(db, tx, command.OperationId, current.Id, "close", command, closed);
        tx.Commit();
        return closed;
    }
    /// <summary>
    /// Lists the registers of one station and cashier, newest first by insertion order.
    /// </summary>
    public IReadOnlyList<PracticeRegister> ListRegisters(int station, int cashier)
    {
        using var db = Open();
        using var tx = db.BeginTransaction(true);
        var identifiers = new List<string>();
        using (var read = Command(db, tx, "SELECT id FROM practice_register WHERE station=$station AND cashier=$cashier ORDER BY rowid DESC",
            ("$station", station), ("$cashier", cashier)))
        using (var saved = read.ExecuteReader()) while (saved.Read()) identifiers.Add(saved.GetString(0));
        // The id reader is disposed before each ReadRegisterState call runs its own command on the
        // same connection.
        var result = identifiers.Select(id => ReadRegisterState(db, tx, id)).ToArray();
        tx.Commit();
        return result;
    }
    /// <summary>
    /// Creates the restaurant tables if they are missing. Area names are unique per station and
    /// table names unique per area, both case-insensitively, and tax_mask is limited to 0 through
    /// 31.
    /// </summary>
    private static void InitializeRestaurant(SqliteConnection db)
    {
        Execute(db, null, """
            CREATE TABLE IF NOT EXISTS restaurant_gratuity_settings (
              station INTEGER NOT NULL DEFAULT 0 PRIMARY KEY, tax_mask INTEGER NOT NULL DEFAULT 0 CHECK(tax_mask BETWEEN 0 AND 31));
            CREATE TABLE IF NOT EXISTS restaurant_setup_state (station INTEGER NOT NULL DEFAULT 0 PRIMARY KEY);
            CREATE TABLE IF NOT EXISTS restaurant_area (
              station INTEGER NOT NULL DEFAULT 0, area_id TEXT NOT NULL DEFAULT '', name TEXT NOT NULL DEFAULT '',
              PRIMARY KEY(station,area_id), UNIQUE(station,name COLLATE NOCASE));
            CREATE TABLE IF NOT EXISTS restaurant_table (
              station INTEGER NOT NULL DEFAULT 0, table_id TEXT NOT NULL DEFAULT '', area_id TEXT NOT NULL DEFAULT '',
              name TEXT NOT NULL DEFAULT '', seats INTEGER NOT NULL DEFAULT 0,
              PRIMARY KEY(station,table_id), UNIQUE(station,area_id,name COLLATE NOCASE),
              FOREIGN KEY(station,area_id) REFERENCES restaurant_area(station,area_id));
            CREATE TABLE IF NOT EXISTS restaurant_operation (
              operation_key TEXT NOT NULL DEFAULT '' PRIMARY KEY, arguments TEXT NOT NULL DEFAULT '',
              request_payload TEXT NOT NULL DEFAULT '', current_sale_id TEXT NOT NULL DEFAULT '');
            """);
    }
    public IReadOnlyList<RestaurantArea> ListRestaurantAreas(int station)
    {
        // The transaction here is not deferred because the listing may write seed rows and the
        // setup flag.
        using var db = Open(); using var tx = db.BeginTransaction();
        // A crash can leave seed rows without the completion flag. A single
        // configured area is the durable proof that administration already
        // started, so it is completed rather than resurrected.
        if (Scalar(db, tx, "SELECT 1 FROM restaurant_setup_state WHERE station=$station", ("$station", station)) is null)
        {
            // Defaults are added only when the station has no areas at all. Existing areas,
            // including ones left by a crash, are kept as they are.
            if (Scalar(db, tx, "SELECT 1 FROM restaurant_area WHERE station=$station LIMIT 1", ("$station", station)) is null)
                foreach (var name in new[] { "Dining", "Patio", "Bar" })
                    Execute(db, tx, "INSERT INTO restaurant_area(station,area_id,name) VALUES($station,$id,$name)",
                        ("$station", station), ("$id", Guid.NewGuid().ToString("N")), ("$name", name));
            Execute(db, tx, "INSERT INTO restaurant_setup_state(station) VALUES($station)", ("$station", station));
        }
        using var read = Command(db, tx, "SELECT area_id,name FROM restaurant_area WHERE station=$station ORDER BY name COLLATE NOCASE", ("$station", station));
        using var saved = read.ExecuteReader(); var result = new List<RestaurantArea>();
        while (saved.Read()) result.Add(new RestaurantArea(saved.GetString(0), saved.GetString(1)));
        // The reader is closed before the commit, and the whole list is read before the method
        // returns.
        saved.Close(); tx.Commit(); return result.AsReadOnly();
    }
    public RestaurantArea CreateRestaurantArea(int station, string name)
    {
        // The name is normalized by RestaurantRules.Name before the duplicate check, so the check
        // and the insert use the same text.
        name = RestaurantRules.Name(name, "area"); using var db = Open(); using var tx = db.BeginTransaction();
        RequireRestaurantLocalSetup(db, tx, station);
        // This check gives a clear message for a case-insensitive duplicate such as "patio"
        // against "Patio". The UNIQUE constraint would also refuse that row.
        if (Scalar(db, tx, "SELECT 1 FROM restaurant_area WHERE station=$station AND name=$name COLLATE NOCASE", ("$station", station), ("$name", name)) is not null)
            throw new InvalidOperationException("An area with that name already exists.");
        var area = new RestaurantArea(Guid.NewGuid().ToString("N"), name);
        Execute(db, tx, "INSERT INTO restaurant_area(station,area_id,name) VALUES($station,$id,$name)",
            ("$station", station), ("$id", area.Id), ("$name", area.Name));
        tx.Commit(); return area;
    }
    /// <summary>
    /// Reads without a transaction. Tables from all areas are sorted together by name, ignoring
    /// case.
    /// </summary>
    public IReadOnlyList<RestaurantTable> ListRestaurantTables(int station)
    {
        using var db = Open();
        using var read = Command(db, null, "SELECT table_id,area_id,name,seats FROM restaurant_table WHERE station=$station ORDER BY name COLLATE NOCASE", ("$station", station));
        using var saved = read.ExecuteReader(); var result = new List<RestaurantTable>();
        while (saved.Read()) result.Add(new RestaurantTable(saved.GetString(0), saved.GetString(1), saved.GetString(2), saved.GetInt32(3)));
        return result.AsReadOnly();
    }
    public RestaurantTable CreateRestaurantTable(int station, string areaId, string name, int seats)
    {
        // The seat range is checked before the database is opened. Zero and 100 are both rejected.
        name = RestaurantRules.Name(name, "table"); if (seats is < 1 or > 99) throw new ArgumentException("Enter a seat count from 1 to 99.");
        using var db = Open(); using var tx = db.BeginTransaction();
        RequireRestaurantLocalSetup(db, tx, station);
        // The area must exist under this same station. An area id from another station is refused.
        if (Scalar(db, tx, "SELECT 1 FROM restaurant_area WHERE station=$station AND area_id=$area", ("$station", station), ("$area", areaId)) is null) throw new SaleConflictException("Select an existing area for this station.");
        if (Scalar(db, tx, "SELECT 1 FROM restaurant_table WHERE station=$station AND area_id=$area AND name=$name COLLATE NOCASE", ("$station", station), ("$area", areaId), ("$name", name)) is not null)
            throw new InvalidOperationException("A table with that name already exists in this area.");
        var table = new RestaurantTable(Guid.NewGuid().ToString("N"), areaId, name, seats);
        Execute(db, tx, "INSERT INTO restaurant_table(station,table_id,area_id,name,seats) VALUES($station,$id,$area,$name,$seats)", ("$station", station), ("$id", table.Id), ("$area", areaId), ("$name", name), ("$seats", seats));
        tx.Commit(); return table;
    }
    /// <summary>
    /// Lists saved named orders that belong to restaurant checks, most recently updated first, with
    /// name as the tie-break.
    /// </summary>
    public IReadOnlyList<RestaurantCheckSummary> ListRestaurantChecks(int station)
    {
        using var db = Open(); using var read = Command(db, null, "SELECT payload,summary FROM named_order WHERE station=$station AND state='Saved' ORDER BY updated_ticks DESC,name", ("$station", station));
        using var saved = read.ExecuteReader(); var result = new List<RestaurantCheckSummary>();
        while (saved.Read())
        {
            var sale = JsonSerializer.Deserialize<SaleSnapshot>(saved.GetString(0)) ?? throw new InvalidDataException("Invalid saved check.");
            // Saved orders without restaurant details are skipped, not treated as errors.
            var restaurant = sale.Header.Restaurant; if (restaurant is null) continue;
            var parsedSummary = JsonSerializer.Deserialize<NamedOrderSummary>(saved.GetString(1)) ?? throw new InvalidDataException("Invalid saved check summary.");
            // The payload's station and order must match the query station and the stored summary,
            // so a summary is never paired with another check's items.
            if (sale.Header.Station != station || sale.Header.Order != parsedSummary.Order) throw new InvalidDataException("The saved check identity does not match its items.");
            result.Add(new RestaurantCheckSummary(parsedSummary.Order, restaurant,
                parsedSummary.Balance, parsedSummary.ItemCount, parsedSummary.UpdatedAt));
        }
        return result.AsReadOnly();
    }
    /// <summary>
    /// Confirms that the caller's copy of a table still matches the stored row. A missing row, or a
    /// different area, name or seat count (for example 4 seats stored as 6), raises a conflict.
    /// </summary>
    private static void RequireRestaurantTable(SqliteConnection db, SqliteTransaction tx, int station, RestaurantTable table)
    {
        using var read = Command(db, tx, "SELECT area_id,name,seats FROM restaurant_table WHERE station=$station AND table_id=$id", ("$station", station), ("$id", table.Id));
        using var saved = read.ExecuteReader();
        if (!saved.Read() || saved.GetString(0) != table.AreaId || saved.GetString(1) != table.Name || saved.GetInt32(2) != table.Seats)
            throw new SaleConflictException("This table changed or belongs to another station. Reopen the table list.");
    }
}
