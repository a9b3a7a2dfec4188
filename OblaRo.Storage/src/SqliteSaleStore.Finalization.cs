/*
 * Stores and checks sale records in SQLite: frozen completed sales, eWIC payment history, held
 * kitchen print jobs, suspended-sale tickets, kiosk daily order numbers and the kitchen display
 * tables. Each public method opens its own connection and hands it, with an optional transaction,
 * to a private static overload. Saved JSON payloads carry SHA-256 hashes from ContentHash, and the
 * readers recompute them before trusting a row. For held kitchen output, TryBeginHeldKitchen must
 * record a Started row before ConfirmHeldKitchen can move it to Spooled with a print job.
 */
using System.Text.Json;
using OblaRo.Core;
using Microsoft.Data.Sqlite;

namespace OblaRo.Storage;

/// <summary>Durable SQLite context that rolls back unfinished work if a station stops.</summary>
/// <remarks>Each method opens, uses, and closes its own connection so concurrent station
/// processes never contend over one long-lived SQLite connection object.</remarks>
public sealed partial class SqliteSaleStore : IAccountPaymentJournal, ICatalogItemJournal,
    ICommercialCloseoutOutbox, ICommercialRegisterJournal, ISaleArchiveStore, ISaleStore,
    ISuspendedSaleStore, IRegisterJournalReader, ICompletedSaleReader, ISaleAuditReader,
    ISaleFinalizationReader, INamedOrderStore, ILocalCashOutStore, ILocalReceiptReturnStore,
    IPracticeRegisterStore, ICommercialDeferredCloses, ICommercialDeferredDetails,
    ICommercialSaleJournal, ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers,
    INamedKitchenOrderStore, ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal,
    ICommercialPaymentCorrectionStore, ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal,
    IRestaurantSaleStore, IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore, IRestaurantSplitStore, ICommercialSaleOutbox
{
    /// <summary>
    /// Returns up to maximum eWIC payment operations for one station and target, newest first. Each
    /// returned item pairs the payment with the sale's posting state.
    /// </summary>
    public IReadOnlyList<EwicHistoryItem> ReadEwicHistory(int station, string targetId, int maximum = 100)
    {
        // The station must be 1 to 99, the target id exactly 64 characters and the maximum 1 to
        // 500. Anything else throws before the database is opened.
        if (station is < 1 or > 99 || targetId.Length != 64 || maximum is < 1 or > 500)
            throw new ArgumentException("Invalid eWIC history selection.");
        using var db = Open();
        // The LIKE filters are only a text prefilter on the stored JSON, and each row is rechecked
        // below. LIMIT counts sales by intent rowid, not payments, and one sale can hold several
        // payments.
        using var command = Command(db, null, "SELECT i.sale_id,i.invoice,h.payload,f.payload,p.state\n" +
            "FROM commercial_sale_intent i\n" +
            "LEFT JOIN sale_header h ON h.sale_id=i.sale_id\n" +
            "LEFT JOIN sale_finalization f ON f.sale_id=i.sale_id\n" +
            "LEFT JOIN commercial_sale_posting p ON p.sale_id=i.sale_id\n" +
            "WHERE i.target_id=$target AND (h.station=$station OR f.station=$station)\n" +
            "  AND (h.payload LIKE '%\"EwicPayments\":%' OR f.payload LIKE '%\"EwicPayments\":%')\n" +
            "ORDER BY i.rowid DESC LIMIT $maximum", ("$target", targetId), ("$station", station), ("$maximum", maximum));
        using var reader = command.ExecuteReader();
        var items = new List<EwicHistoryItem>();
        while (reader.Read())
        {
            // The frozen finalization snapshot is preferred over the live header when both exist.
            // A row with neither gives a null header and is rejected below.
            var header = !reader.IsDBNull(3) ? JsonSerializer.Deserialize<SaleFinalization>(reader.GetString(3))?.Snapshot.Header
                : !reader.IsDBNull(2) ? JsonSerializer.Deserialize<SaleHeader>(reader.GetString(2)) : null;
            // The decoded header must belong to this station and to the sale id in the intent row.
            // Otherwise the whole read fails rather than skipping the row.
            if (header is null || header.Station != station || header.SaleId != Guid.Parse(reader.GetString(0)))
                throw new InvalidDataException("The saved eWIC sale identity is inconsistent.");
            foreach (var operation in header.EwicPayments ?? [])
            {
                // Every eWIC operation in a sale must carry the invoice saved on its intent row.
                if (operation.Invoice != reader.GetString(1)) throw new InvalidDataException("The eWIC invoice does not match its saved receipt.");
                items.Add(new EwicHistoryItem(header.SaleId, station, targetId, operation.Invoice, operation,
                    reader.IsDBNull(4) ? null : (SalePostingState)reader.GetInt32(4)));
            }
        }
        // The SQL limit was applied to sales, so payments are re-sorted by their own CreatedAt and
        // capped again. For example, 100 sales with two payments each yield 200 items, cut back to
        // the newest 100.
        return items.OrderByDescending(x => x.Operation.CreatedAt).Take(maximum).ToArray();
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 text, always 64 characters. Stored hashes are compared
    /// against it as exact strings.
    /// </summary>
    private static string ContentHash(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Records a completed sale once inside the caller's transaction. Repeating the call with
    /// identical content does nothing, and repeating it with different content throws
    /// SaleConflictException.
    /// </summary>
    private static void FreezeCompleted(SqliteConnection db, SqliteTransaction tx, SaleSnapshot sale)
    {
        // Serialization and source hashing are done before any database lookup.
        var source = JsonSerializer.Serialize(sale);
        // Stored as source_hash. DecodeFinalization later recomputes it from the raw Snapshot text
        // inside the envelope, so that text must hash the same as this serialization.
        var sourceHash = ContentHash(source);
        using var existing = Command(db, tx, "SELECT source_hash,payload_hash,payload FROM sale_finalization WHERE sale_id=$id", ("$id", sale.Header.SaleId.ToString()));
        using (var row = existing.ExecuteReader()) if (row.Read())
        {
            // Fail early if the old row is damaged; then prove the same content was recorded.
            var recorded = DecodeFinalization(sale.Header.SaleId, row.GetString(0), row.GetString(1), row.GetString(2));
            // The comparison is on serialized JSON text, so any difference in a serialized field
            // counts as a conflict.
            if (JsonSerializer.Serialize(recorded.Snapshot) != source) throw new SaleConflictException("The completed sale was already recorded with different content.");
            // A repeat call stops here, so FreezeReceiptFormat runs only when the row is first
            // inserted.
            return;
        }
        var envelope = JsonSerializer.Serialize(SaleFinalization.Create(sale));
        using var create = Command(db, tx, "INSERT INTO sale_finalization(sale_id,station,completed_ticks,source_hash,payload_hash,payload) VALUES($id,$station,$at,$source,$hash,$payload)",
            ("$id", sale.Header.SaleId.ToString()), ("$station", sale.Header.Station), ("$at", CompletedSale.Read(sale).CompletedAt.UtcDateTime.Ticks), ("$source", sourceHash), ("$hash", ContentHash(envelope)), ("$payload", envelope));
        create.ExecuteNonQuery();
        FreezeReceiptFormat(db, tx, sale.Header.SaleId, sale.Header.Station);
    }

    /// <summary>
    /// Checks run in this order: the payload hash, then the raw Snapshot text against source_hash,
    /// then version 1 and the sale id. Any mismatch throws InvalidDataException.
    /// </summary>
    private static SaleFinalization DecodeFinalization(Guid saleId, string sourceHash, string payloadHash, string payload)
    {
        if (ContentHash(payload) != payloadHash)
            throw new InvalidDataException("The completed sale record is damaged.");
        using var document = JsonDocument.Parse(payload);
        // The raw Snapshot text is hashed as written in the payload, not re-serialized. This ties
        // the envelope to the source hash recorded when the row was inserted.
        var snapshot = document.RootElement.GetProperty("Snapshot").GetRawText();
        var result = JsonSerializer.Deserialize<SaleFinalization>(payload) ?? throw new InvalidDataException("Invalid completed sale record.");
        if (result.Version != 1 || result.Snapshot.Header.SaleId != saleId || ContentHash(snapshot) != sourceHash)
            throw new InvalidDataException("The completed sale record does not match its original transaction.");
        // Called only for its validation; a snapshot that no longer reads as a completed sale
        // throws here.
        CompletedSale.Read(result.Snapshot);
        return result;
    }

    /// <summary>
    /// Returns the frozen snapshot when one exists, or the given sale unchanged when no
    /// finalization row is present.
    /// </summary>
    private static SaleSnapshot VerifiedCompleted(SqliteConnection db, SqliteTransaction tx, SaleSnapshot sale)
    {
        using var command = Command(db, tx, "SELECT source_hash,payload_hash,payload FROM sale_finalization WHERE sale_id=$id", ("$id", sale.Header.SaleId.ToString()));
        using var reader = command.ExecuteReader();
        return reader.Read() ? VerifyFinalization(sale, reader.GetString(0), reader.GetString(1), reader.GetString(2)) : sale;
    }

    private static SaleSnapshot VerifyFinalization(SaleSnapshot sale, string sourceHash, string payloadHash, string payload)
    {
        var result = DecodeFinalization(sale.Header.SaleId, sourceHash, payloadHash, payload);
        // A receipt built from a snapshot that differs in serialized text from the frozen one is
        // refused.
        if (JsonSerializer.Serialize(result.Snapshot) != JsonSerializer.Serialize(sale))
            throw new SaleConflictException("The receipt differs from its saved completed transaction.");
        return result.Snapshot;
    }

    /// <summary>
    /// Gives null when the sale was never finalized. A damaged or mismatched row throws rather than
    /// returning null.
    /// </summary>
    public SaleFinalization? ReadFinalization(Guid saleId)
    {
        using var db = Open();
        return ReadFinalization(db, null, saleId);
    }

    private static SaleFinalization? ReadFinalization(SqliteConnection db, SqliteTransaction? tx, Guid saleId)
    {
        using var command = Command(db, tx, "SELECT source_hash,payload_hash,payload FROM sale_finalization WHERE sale_id=$id", ("$id", saleId.ToString()));
        using var reader = command.ExecuteReader();
        return reader.Read() ? DecodeFinalization(saleId, reader.GetString(0), reader.GetString(1), reader.GetString(2)) : null;
    }

    /// <summary>
    /// Metadata failures found by IsHandoffMetadataFailure are rethrown as InvalidDataException so
    /// callers treat them as needing review. Existing InvalidDataException and all other exceptions
    /// pass through unchanged.
    /// </summary>
    private static string GuestGroupKitchenPaymentState(
        SqliteConnection db, SqliteTransaction? tx, SaleSnapshot source, RestaurantGuestPaymentGroup group)
    {
        try { return ReadGuestGroupKitchenPaymentState(db, tx, source, group); }
        catch (Exception ex) when (IsHandoffMetadataFailure(ex) && ex is not InvalidDataException)
        { throw new InvalidDataException("The Guest kitchen payment history requires review.", ex); }
    }

    public HeldKitchenOutput? ReadHeldKitchenOutput(Guid holdId, KitchenRoute route = KitchenRoute.First)
    {
        using var db = Open();
        return ReadHeldKitchenOutput(db, null, holdId, route);
    }

    /// <summary>
    /// The route chooses which journal table is read. A missing row gives null, and a present but
    /// inconsistent row throws.
    /// </summary>
    private static HeldKitchenOutput? ReadHeldKitchenOutput(
        SqliteConnection db, SqliteTransaction? tx, Guid holdId, KitchenRoute route = KitchenRoute.First)
    {
        const string OutputColumns = "state,job_id,payload,payload_hash";
        using var command = Command(db, tx, "SELECT " + OutputColumns + " FROM " + KitchenRoutes.JournalTable(route, "held_kitchen_output", "held_kitchen_second_output") + " WHERE id=$id", ("$id", holdId.ToString()));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        var payload = reader.GetString(2);
        var plan = JsonSerializer.Deserialize<HeldKitchenPlan>(payload) ?? throw new InvalidDataException("The saved hold preparation is invalid.");
        var state = (ReceiptOutputState)reader.GetInt32(0);
        // checked makes a stored job id outside the uint range throw OverflowException instead of
        // wrapping.
        var job = checked((uint)reader.GetInt64(1));
        // A row is accepted only if its hash, route and hold id match and its print bytes are
        // between 1 byte and 1 MiB. A Spooled row must carry a nonzero job and a Started row a
        // zero job.
        if (ContentHash(payload) != reader.GetString(3) || plan.Route != route || plan.Hold.Id != holdId
            || plan.Bytes is not { Length: > 0 and <= 1_048_576 }
            || state is not (ReceiptOutputState.Started or ReceiptOutputState.Spooled)
            || (state == ReceiptOutputState.Spooled) == (job == 0))
            throw new InvalidDataException("The saved hold preparation has changed.");
        // Only rows that passed every check above are returned.
        return new HeldKitchenOutput(plan, state, job);
    }

    /// <summary>
    /// Validates the plan against the live, unrecalled hold ticket first, so a recalled or changed
    /// hold throws. It returns false without writing when the route already has a row.
    /// </summary>
    public bool TryBeginHeldKitchen(HeldKitchenPlan plan)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        HeldKitchen.Validate(plan, ReadHoldTicket(db, tx, plan.Hold));
        // An existing row means printing was already begun. The transaction commits with no change
        // and the caller must not start a second print.
        if (ReadHeldKitchenOutput(db, tx, plan.Hold.Id, plan.Route) is not null) { tx.Commit(); return false; }
        var payload = JsonSerializer.Serialize(plan);
        // New rows start as Started with job 0, which is the pairing the reader requires.
        Execute(db, tx, "INSERT INTO " + KitchenRoutes.JournalTable(plan.Route, "held_kitchen_output", "held_kitchen_second_output") + " VALUES($id,$state,0,$json,$hash)",
            ("$id", plan.Hold.Id.ToString()), ("$state", (int)ReceiptOutputState.Started), ("$json", payload), ("$hash", ContentHash(payload)));
        tx.Commit(); return true;
    }

    /// <summary>
    /// Moves a Started row to Spooled with the Windows job id. Repeating it with the same plan and
    /// job rewrites the same values.
    /// </summary>
    public void ConfirmHeldKitchen(HeldKitchenPlan plan, uint job)
    {
        // Job 0 is reserved for Started rows, so a Spooled row with it would fail the reader's
        // check.
        if (job == 0) throw new ArgumentException("The Windows kitchen job is missing.");
        using var db = Open();
        using var tx = db.BeginTransaction();
        // The row must already exist from TryBeginHeldKitchen. Confirming without it throws
        // InvalidOperationException.
        var held = ReadHeldKitchenOutput(db, tx, plan.Hold.Id, plan.Route) ?? throw new InvalidOperationException("The hold preparation was not recorded before printing.");
        // The plan must match in serialized JSON. Once the row is Spooled, only the same job
        // number is accepted.
        if (JsonSerializer.Serialize(held.Plan) != JsonSerializer.Serialize(plan)
            || (held.State == ReceiptOutputState.Spooled && held.JobId != job))
            throw new SaleConflictException("This suspended sale has a different kitchen job.");
        Execute(db, tx, "UPDATE " + KitchenRoutes.JournalTable(plan.Route, "held_kitchen_output", "held_kitchen_second_output") + " SET state=$state,job_id=$job WHERE id=$id",
            ("$state", (int)ReceiptOutputState.Spooled), ("$job", (long)job), ("$id", plan.Hold.Id.ToString()));
        tx.Commit();
    }

    public SuspendedSaleTicket ReadHoldTicket(SuspendedSale expected)
    {
        using var db = Open();
        return ReadHoldTicket(db, null, expected);
    }

    /// <summary>
    /// Finds the hold only while it is unrecalled and at the expected station. Its current summary
    /// must equal the expected one before the snapshot is decoded.
    /// </summary>
    private static SuspendedSaleTicket ReadHoldTicket(SqliteConnection db, SqliteTransaction? tx, SuspendedSale expected)
    {
        using var command = Command(db, tx, "SELECT hold_id,name,reference,station,cashier,saved_at,item_count,total,payload\n" +
            "FROM suspended_sale WHERE hold_id=$id AND station=$station AND recalled_at IS NULL",
            ("$id", expected.Id.ToString()), ("$station", expected.Station));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("This suspended sale has already been recalled or is no longer available.");
        var actual = HoldSummary(reader);
        if (actual != expected) throw new SaleConflictException("The suspended sale changed. Refresh its list before printing.");
        var snapshot = JsonSerializer.Deserialize<SaleSnapshot>(reader.GetString(8)) ?? throw new InvalidDataException("The suspended items could not be read.");
        // The ticket is validated before being returned, so callers receive only tickets that
        // passed Validate.
        var result = new SuspendedSaleTicket(actual, snapshot); result.Validate(); return result;
    }

    /// <summary>
    /// Gives each sale revision one stable daily number per station. Repeat calls for the same
    /// revision return the saved number.
    /// </summary>
    public KioskDailyOrderNumber ReserveKioskOrderNumber(SaleSnapshot sale, DateOnly day)
    {
        if (sale.Header.SaleId == Guid.Empty || sale.Header.Station is < 1 or > 99 || day == default) throw new ArgumentException("The order number needs a valid station and date.");
        // The key joins the sale id and revision, so a new revision of the same sale draws a new
        // number.
        var key = sale.Header.SaleId.ToString("N") + ":" + sale.Header.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture);
        using var db = Open();
        using var tx = db.BeginTransaction(); // Commit it after a new number; rollback any existing read.
        // The table is created on first use inside the same transaction. The UNIQUE constraint
        // rejects a second row with the same station, day and number.
        Execute(db, tx, """
CREATE TABLE IF NOT EXISTS kiosk_daily_order_number (
  request_key TEXT PRIMARY KEY, station INTEGER NOT NULL,
  order_day TEXT NOT NULL, number INTEGER NOT NULL,
  UNIQUE(station, order_day, number));
""");
        using (var existing = Command(db, tx, "SELECT station,order_day,number FROM kiosk_daily_order_number WHERE request_key=$key", ("$key", key)))
        using (var reader = existing.ExecuteReader())
        {
            if (reader.Read())
            {
                if (reader.GetInt32(0) != sale.Header.Station) throw new InvalidDataException("The saved order number belongs to another station.");
                // The saved day is returned, which may differ from the day passed to this call.
                return new KioskDailyOrderNumber(DateOnly.ParseExact(reader.GetString(1), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), reader.GetInt32(2));
            }
        }
        var dayText = day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Numbers restart at 1 for each station and day. With no rows, COALESCE gives 0 + 1 = 1,
        // and with numbers 1 to 3 already saved the next is 4.
        using var numberCommand = Command(db, tx, "SELECT COALESCE(MAX(number),0)+1 FROM kiosk_daily_order_number WHERE station=$station AND order_day=$day", ("$station", sale.Header.Station), ("$day", dayText));
        var next = Convert.ToInt32(numberCommand.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
        // Guards against a stored number of zero or below, which would make MAX produce a
        // non-positive next value.
        if (next < 1) throw new InvalidDataException("The daily order counter is invalid.");
        using var insert = Command(db, tx, "INSERT INTO kiosk_daily_order_number(request_key,station,order_day,number) VALUES($key,$station,$day,$number)",
            ("$key", key), ("$station", sale.Header.Station), ("$day", dayText), ("$number", next));
        insert.ExecuteNonQuery();
        tx.Commit();
        return new KioskDailyOrderNumber(day, next);
    }

    /// <summary>
    /// Creates the kitchen display tables and the pending index if they are missing, so running it
    /// again changes nothing. The index orders rows by state, next attempt time and creation time.
    /// </summary>
    private static void InitializeKitchenDisplay(SqliteConnection db)
    {
        Execute(db, null, """
CREATE TABLE IF NOT EXISTS kitchen_display_binding (
  station INTEGER NOT NULL PRIMARY KEY, destination_id TEXT NOT NULL DEFAULT '', enabled_ticks INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS kitchen_display_source (
  id TEXT NOT NULL PRIMARY KEY, station INTEGER NOT NULL, destination_id TEXT NOT NULL,
  source_name TEXT NOT NULL, operation_id TEXT NOT NULL, payload TEXT NOT NULL, payload_hash TEXT NOT NULL,
  state TEXT NOT NULL DEFAULT 'Pending', next_attempt_at TEXT NOT NULL,
  created_at TEXT NOT NULL, completed_at TEXT);
CREATE INDEX IF NOT EXISTS kitchen_display_source_pending ON kitchen_display_source(state,next_attempt_at,created_at);
CREATE TABLE IF NOT EXISTS kitchen_display_capture_review (
  source_id TEXT NOT NULL PRIMARY KEY, payload TEXT NOT NULL, payload_hash TEXT NOT NULL,
  state TEXT NOT NULL DEFAULT 'Pending', next_attempt_at TEXT NOT NULL, created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS kitchen_display_history (
  id INTEGER PRIMARY KEY AUTOINCREMENT, source_id TEXT NOT NULL, outcome TEXT NOT NULL,
  reason TEXT NOT NULL, occurred_at TEXT NOT NULL);
""");
    }
}
