/*
 * Keeps a station's held sales in SQLite. Suspending copies the active sale's snapshot into
 * suspended_sale and replaces the station's active sale_header with a new empty sale. Recalling
 * writes a stored snapshot back into the current empty sale, keeping that sale's identity and
 * advancing its revision. Both steps run in one transaction after a revision check, and a repeated
 * call returns the already saved outcome. Hold references come from a counter kept in a separate
 * SQLite file. Archived sales can also be read back here, and a one-time backfill fills the
 * completed sale index.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using OblaRo.Core;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore : IAccountPaymentJournal, ICatalogItemJournal, ICommercialCloseoutOutbox, ICommercialRegisterJournal, ISaleArchiveStore, ISaleStore, ISuspendedSaleStore, IRegisterJournalReader, ICompletedSaleReader, ISaleAuditReader, ISaleFinalizationReader, INamedOrderStore, ILocalCashOutStore, ILocalReceiptReturnStore, IPracticeRegisterStore, ICommercialDeferredCloses, ICommercialDeferredDetails, ICommercialSaleJournal, ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers, INamedKitchenOrderStore, ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal, ICommercialPaymentCorrectionStore, ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal, IRestaurantSaleStore, IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore, IRestaurantSplitStore, ICommercialSaleOutbox
{
    /// <summary>
    /// Writes the difference between two snapshots of the same sale. The header update matches on
    /// the old revision, so if it changes no rows, another writer has moved the sale on and the
    /// method throws before any line is touched.
    /// </summary>
    private static void ApplySnapshot(SqliteConnection db, SqliteTransaction tx, SaleSnapshot previous, SaleSnapshot next)
    {
        if (Execute(db, tx, "UPDATE sale_header SET revision=$next,payload=$payload WHERE sale_id=$id AND revision=$previous",
            ("$next", next.Header.Revision), ("$payload", JsonSerializer.Serialize(next.Header)), ("$id", next.Header.SaleId.ToString()), ("$previous", previous.Header.Revision)) != 1)
            throw new SaleConflictException("Another instance changed this sale. Reopen OblaRo to recover its latest saved state.");

        // ToDictionary throws if previous holds two lines with the same LineId. Lines that are in
        // the database but not in previous are neither compared nor deleted.
        var old = previous.Lines.ToDictionary(x => x.LineId); var nextIds = next.Lines.Select(x => x.LineId).ToHashSet();
        foreach (var line in next.Lines)
        {
            var had = old.TryGetValue(line.LineId, out var before);
            // The same object instance counts as unchanged.
            if (had && ReferenceEquals(before, line)) continue;
            var value = JsonSerializer.Serialize(line);
            // A line is skipped only when it compares equal and also serializes to identical JSON.
            // Any difference in either test rewrites the row.
            if (had && before == line && JsonSerializer.Serialize(before) == value) continue;
            // The upsert is keyed on (sale_id,line_id), so a line whose only change is its number
            // still gets its line_number rewritten.
            Execute(db, tx, """
                INSERT INTO sale_line(sale_id,line_id,line_number,payload) VALUES($sale,$line,$number,$payload)
                ON CONFLICT(sale_id,line_id) DO UPDATE SET line_number=excluded.line_number,payload=excluded.payload
                """, ("$sale", next.Header.SaleId.ToString()), ("$line", line.LineId.ToString()), ("$number", line.Noline), ("$payload", value));
        }
        // Lines present in previous but missing from next are removed.
        foreach (var id in old.Keys.Where(x => !nextIds.Contains(x)))
            Execute(db, tx, "DELETE FROM sale_line WHERE sale_id=$sale AND line_id=$line", ("$sale", next.Header.SaleId.ToString()), ("$line", id.ToString()));
    }

    /// <summary>
    /// Returns only holds at this station that have not been recalled, newest first, with ties
    /// ordered by name.
    /// </summary>
    public IReadOnlyList<SuspendedSale> ListSuspended(int station)
    {
        using var db = Open(); using var c = Command(db, null, "SELECT hold_id,name,reference,station,cashier,saved_at,item_count,total FROM suspended_sale WHERE station=$station AND recalled_at IS NULL ORDER BY saved_at DESC,name", ("$station", station));
        using var r = c.ExecuteReader(); var holds = new List<SuspendedSale>(); while (r.Read()) holds.Add(HoldSummary(r)); return holds;
    }
    public SuspendedSale? FindSuspended(int station, string? reference)
    {
        // A reference that SuspendedSaleRules cannot normalize returns null without opening the
        // database.
        var normalized = SuspendedSaleRules.RecallReference(reference); if (normalized == null) return null;
        using var db = Open(); using var c = Command(db, null, "SELECT hold_id,name,reference,station,cashier,saved_at,item_count,total FROM suspended_sale WHERE station=$station AND reference=$reference AND recalled_at IS NULL", ("$station", station), ("$reference", normalized));
        using var r = c.ExecuteReader(); return r.Read() ? HoldSummary(r) : null;
    }
    public SuspendResult Suspend(SaleSnapshot previous, string? name)
    {
        if (previous.Header.LegacyOrder != null)
            throw new InvalidOperationException("The original order is already saved in BackOffice. Finish it or release this copy before suspending another sale.");
        SuspendedSaleRules.RequireSuspendable(previous);
        if (previous.Header.Order != null) throw new InvalidOperationException("Use ORDER to save this named order before serving the next customer.");
        if (previous.Lines.Count == 0) throw new InvalidOperationException("Add items before suspending the sale.");
        // When no name is given, the hold is later named after its reserved reference.
        var requestedName = name == null ? null : SuspendedSaleRules.NormalizeName(name);
        var previousJson = JsonSerializer.Serialize(previous);
        using var db = Open(); using var tx = db.BeginTransaction();
        // A hold whose source_sale_id is this sale means this is a repeated suspend, so the stored
        // result is returned instead of writing a second hold.
        using (var existing = Command(db, tx, "SELECT hold_id,name,reference,station,cashier,saved_at,item_count,total,payload,next_sale_id FROM suspended_sale WHERE source_sale_id=$id", ("$id", previous.Header.SaleId.ToString())))
        using (var reader = existing.ExecuteReader())
            if (reader.Read())
            {
                // The reader is closed before other commands run on the same connection.
                var existingHold = HoldSummary(reader); var storedJson = reader.GetString(8); var nextJson = reader.GetString(9); reader.Close();
                // With no requested name, the stored name must equal the stored reference. For
                // example, an unnamed hold stored as reference R and name R matches a retry
                // without a name, while a retry that now supplies "Table 5" fails.
                if (!SameSnapshot(storedJson, previous) || (requestedName ?? existingHold.Reference) != existingHold.Name)
                    throw new SaleConflictException("This sale was already suspended with different content.");
                // Returns the empty sale that replaced the suspended one. ReadActive throws a
                // conflict if the station has moved past it.
                var current = ReadActive(db, tx, nextJson); tx.Commit(); return new SuspendResult(existingHold, current);
            }
        // This check must come after the retry lookup: a completed suspend deleted the previous
        // header, so the revision check would fail on a retry.
        VerifyRevision(db, tx, previous);
        // Names must be unique among unrecalled holds on the same station.
        if (requestedName != null && Scalar(db, tx, "SELECT 1 FROM suspended_sale WHERE station=$station AND name=$name AND recalled_at IS NULL",
            ("$station", previous.Header.Station), ("$name", requestedName)) != null)
            throw new InvalidOperationException("Duplicate name. Enter another name for this suspended sale.");

        // The reference is committed in its own file and transaction, so a later rollback here
        // still uses up that number.
        var reference = ReserveHoldReference();
        var holdName = requestedName ?? reference;
        // The final name is checked again because a reference used as the name could match a name
        // someone typed earlier.
        if (Scalar(db, tx, "SELECT 1 FROM suspended_sale WHERE station=$station AND name=$name AND recalled_at IS NULL",
            ("$station", previous.Header.Station), ("$name", holdName)) != null)
            throw new InvalidOperationException("Duplicate name. Enter another name for this suspended sale.");
        // The replacement sale keeps the station, cashier and taxes, and copies ValueFeeC from the
        // suspended header.
        var next = SaleSnapshot.Create(previous.Header.Station, previous.Header.Cashier, previous.Header.Taxes);
        next = next with
        {
            Header = next.Header with { ValueFeeC = previous.Header.ValueFeeC }
        };
        // ItemCount counts only lines whose Borrador is 0. Total is the unpaid total of all lines.
        var hold = new SuspendedSale(Guid.NewGuid(), holdName, reference, previous.Header.Station, previous.Header.Cashier, DateTimeOffset.UtcNow,
            previous.Lines.Count(x => x.Borrador == 0), Pos01Calculator.UnpaidTotals(previous.Lines).Total);
        // Storing both source_sale_id and next_sale_id lets a retry find this hold and the sale
        // that replaced it.
        Execute(db, tx, """
            INSERT INTO suspended_sale(hold_id,station,name,reference,cashier,saved_at,item_count,total,payload,source_sale_id,next_sale_id)
            VALUES($id,$station,$name,$reference,$cashier,$saved,$count,$total,$payload,$source,$next)
            """, ("$id", hold.Id.ToString()), ("$station", hold.Station), ("$name", hold.Name), ("$reference", hold.Reference),
            ("$cashier", hold.Cashier), ("$saved", hold.SavedAt.ToString("O")), ("$count", hold.ItemCount),
            ("$total", hold.Total.ToString(CultureInfo.InvariantCulture)), ("$payload", previousJson),
            ("$source", previous.Header.SaleId.ToString()), ("$next", next.Header.SaleId.ToString()));
        // Lines are deleted before the header, and then the new header is inserted at revision 0,
        // using the table's column order for the values.
        Execute(db, tx, "DELETE FROM sale_line WHERE sale_id=$id", ("$id", previous.Header.SaleId.ToString()));
        Execute(db, tx, "DELETE FROM sale_header WHERE sale_id=$id", ("$id", previous.Header.SaleId.ToString()));
        Execute(db, tx, "INSERT INTO sale_header VALUES($id,$station,0,$payload)",
            ("$id", next.Header.SaleId.ToString()), ("$station", next.Header.Station), ("$payload", JsonSerializer.Serialize(next.Header)));
        // Attached inside the same transaction, so it commits or rolls back together with the
        // hold.
        AttachCommercialEvent(db, tx, "hold", hold.Id.ToString());
        tx.Commit(); return new SuspendResult(hold, next);
    }
    public SaleSnapshot Recall(SaleSnapshot previous, Guid suspendedId)
    {
        SuspendedSaleRules.RequireSuspendable(previous);
        using var db = Open(); using var tx = db.BeginTransaction();
        // The lookup is filtered by station, so a hold saved at another station reads as
        // unavailable.
        using var select = Command(db, tx, "SELECT payload,recalled_into FROM suspended_sale WHERE hold_id=$id AND station=$station",
            ("$id", suspendedId.ToString()), ("$station", previous.Header.Station));
        using var r = select.ExecuteReader(); if (!r.Read()) throw new InvalidOperationException("This suspended sale is no longer available.");
        var json = r.GetString(0); var recalledInto = r.IsDBNull(1) ? null : r.GetString(1); r.Close();
        // A hold already recalled into this same sale is a retry, and the saved current sale is
        // returned. A hold recalled into any other sale is a conflict.
        if (recalledInto != null)
        {
            if (recalledInto != previous.Header.SaleId.ToString()) throw new SaleConflictException("This sale was already recalled into another sale.");
            var recalled = ReadActive(db, tx, recalledInto); tx.Commit(); return recalled;
        }
        // This check comes after the retry branch because a completed recall leaves the current
        // sale with lines.
        if (previous.Lines.Count != 0) throw new InvalidOperationException("Suspend or finish the current sale before recalling another one.");
        VerifyRevision(db, tx, previous);
        var stored = JsonSerializer.Deserialize<SaleSnapshot>(json) ?? throw new InvalidDataException("Invalid suspended sale.");
        SuspendedSaleRules.RequireSuspendable(stored);
        // If held output exists on the first kitchen route for this hold, every line on that
        // route's ticket has Kitchen set to 0 before it is restored.
        if (ReadHeldKitchenOutput(db, tx, suspendedId, KitchenRoute.First) != null)
        {
            var sent = KitchenTicket.Lines(stored, KitchenRoute.First).Select(x => x.LineId).ToHashSet();
            stored = stored with { Lines = stored.Lines.Select(x => sent.Contains(x.LineId) ? x with { Kitchen = 0 } : x).ToArray() };
        }
        // Content comes from the stored header, but identity and creation come from the current
        // sale. The checked increment throws instead of wrapping, so the revision always moves
        // forward, for example from 7 to 8.
        var current = new SaleSnapshot(stored.Header with
        {
            SaleId = previous.Header.SaleId,
            Station = previous.Header.Station,
            Cashier = previous.Header.Cashier,
            CreatedAt = previous.Header.CreatedAt,
            Revision = checked(previous.Header.Revision + 1)
        }, stored.Lines);
        // The header write is guarded by the previous revision, which VerifyRevision already
        // confirmed inside this transaction.
        ApplySnapshot(db, tx, previous, current);
        // Matching on recalled_at IS NULL keeps the first recall's time and target from being
        // overwritten.
        Execute(db, tx, "UPDATE suspended_sale SET recalled_at=$time,recalled_into=$sale WHERE hold_id=$id AND recalled_at IS NULL",
            ("$time", DateTimeOffset.UtcNow.ToString("O")), ("$sale", current.Header.SaleId.ToString()), ("$id", suspendedId.ToString()));
        tx.Commit(); return current;
    }

    /// <summary>
    /// The column positions must match the SELECT lists in ListSuspended, FindSuspended and
    /// Suspend. The total is parsed with the invariant culture, matching the format it was written
    /// in.
    /// </summary>
    private static SuspendedSale HoldSummary(SqliteDataReader reader) => new(
        Guid.Parse(reader.GetString(0)), reader.GetString(1), reader.GetString(2), reader.GetInt32(3), reader.GetInt32(4),
        DateTimeOffset.Parse(reader.GetString(5), CultureInfo.InvariantCulture), reader.GetInt32(6),
        decimal.Parse(reader.GetString(7), NumberStyles.Number, CultureInfo.InvariantCulture));

    /// <summary>
    /// Uses its own unpooled connection to holdSequenceFile with synchronous=FULL, so a committed
    /// number is flushed before it is handed out. busy_timeout waits up to 5000 ms when another
    /// process holds the lock.
    /// </summary>
    private string ReserveHoldReference()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = holdSequenceFile,
            Pooling = false
        };
        using var db = new SqliteConnection(builder.ToString());
        db.Open();
        Execute(db, null, "PRAGMA synchronous=FULL; PRAGMA busy_timeout=5000; CREATE TABLE IF NOT EXISTS local_sequence(name TEXT PRIMARY KEY,value INTEGER NOT NULL);");
        using var tx = db.BeginTransaction();
        // On first use the counter row is created at 0, and an existing value is left unchanged.
        Execute(db, tx, "INSERT INTO local_sequence(name,value) VALUES('hold',0) ON CONFLICT(name) DO NOTHING");
        // For example, a stored value of 41 becomes 42.
        var value = checked((long)Scalar(db, tx, "SELECT value FROM local_sequence WHERE name='hold'")! + 1L);
        // The cap keeps the value within eight digits, so the highest reference issued ends in
        // 99999999.
        if (value > 99_999_999) throw new InvalidOperationException("The local hold reference sequence is exhausted.");
        Execute(db, tx, "UPDATE local_sequence SET value=$value WHERE name='hold'", ("$value", value));
        tx.Commit();
        // Continuing the example, 42 becomes "4444" + "00000042" = "444400000042", always twelve
        // characters.
        return "4444" + value.ToString("00000000", CultureInfo.InvariantCulture);
    }
    private static void VerifyRevision(SqliteConnection db, SqliteTransaction tx, SaleSnapshot previous)
    {
        RequireCommercialMovement(db, tx, previous, previous);
        // A missing header yields null, which fails the pattern, so a deleted sale and a stale
        // revision both raise the same conflict.
        if (Scalar(db, tx, "SELECT revision FROM sale_header WHERE sale_id=$id", ("$id", previous.Header.SaleId.ToString())) is not long revision || revision != previous.Header.Revision)
            throw new SaleConflictException("The active sale changed. Reopen OblaRo to reload the saved sale before continuing.");
    }

    /// <summary>
    /// Loads the saved sale with this id. A missing header means the station has moved to another
    /// sale, and lines are ordered by line_number and then line_id.
    /// </summary>
    private static SaleSnapshot ReadActive(SqliteConnection db, SqliteTransaction tx, string id)
    {
        var header = JsonSerializer.Deserialize<SaleHeader>(Scalar(db, tx, "SELECT payload FROM sale_header WHERE sale_id=$id", ("$id", id)) as string ?? throw new SaleConflictException("The station has already advanced to another sale.")) ?? throw new InvalidDataException("Invalid current sale.");
        var lines = new List<DetailLine>(); using var select = Command(db, tx, "SELECT payload FROM sale_line WHERE sale_id=$id ORDER BY line_number,line_id", ("$id", id));
        using var r = select.ExecuteReader(); while (r.Read()) lines.Add(JsonSerializer.Deserialize<DetailLine>(r.GetString(0)) ?? throw new InvalidDataException("Invalid current line."));
        return new SaleSnapshot(header, lines.AsReadOnly());
    }

    public SaleSnapshot? ReadArchived(Guid saleId)
    {
        using var db = Open();
        // Returns null when no archive row exists. Otherwise the snapshot is returned only after
        // VerifiedCompleted accepts it.
        return Scalar(db, null, "SELECT payload FROM cash_sale_archive WHERE sale_id=$id", ("$id", saleId.ToString())) is string json
            ? VerifiedCompleted(db, null, JsonSerializer.Deserialize<SaleSnapshot>(json) ?? throw new InvalidDataException("Invalid sale archive."))
            : null;
    }

    private static void IndexExistingArchives(SqliteConnection db)
    {
        // The marker row id=1 shows the backfill has already run, so the check costs a single
        // query.
        if (Scalar(db, null, "SELECT id FROM completed_sale_index_state WHERE id=1") != null)
            return;
        using var tx = db.BeginTransaction();
        // Checked again inside the transaction so that a run which finished in the meantime is not
        // repeated.
        if (Scalar(db, tx, "SELECT id FROM completed_sale_index_state WHERE id=1") != null)
        {
            tx.Commit();
            return;
        }
        // All payloads are read into memory first so the reader is finished before the inserts
        // start.
        var sales = new List<SaleSnapshot>();
        // Only archives missing from completed_sale_index are selected, so rows already indexed
        // are not inserted twice.
        using (var select = Command(db, tx, "SELECT payload FROM cash_sale_archive a WHERE NOT EXISTS (SELECT 1 FROM completed_sale_index i WHERE i.sale_id=a.sale_id)"))
        using (var reader = select.ExecuteReader())
            while (reader.Read())
                sales.Add(JsonSerializer.Deserialize<SaleSnapshot>(reader.GetString(0)) ?? throw new InvalidDataException("Invalid sale archive."));

        foreach (var sale in sales)
            IndexCompleted(db, tx, sale);
        // Written in the same transaction as the inserts, so the marker appears only if the whole
        // backfill commits.
        Execute(db, tx, "INSERT INTO completed_sale_index_state(id) VALUES(1)");
        tx.Commit();
    }

    private static void IndexCompleted(SqliteConnection db, SqliteTransaction tx, SaleSnapshot sale)
    {
        var completed = CompletedSale.Read(sale);
        // The completion time is stored as UTC ticks, so stored values sort in time order.
        Execute(db, tx, "INSERT INTO completed_sale_index(sale_id,station,completed_ticks) VALUES($id,$station,$at)",
            ("$id", sale.Header.SaleId.ToString()), ("$station", sale.Header.Station), ("$at", completed.CompletedAt.UtcDateTime.Ticks));
    }

}
