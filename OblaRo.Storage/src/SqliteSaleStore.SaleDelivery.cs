/*
 * Moves queued commercial sales and station device-settings edits through their SQLite delivery
 * states. It also keeps one shared send order across the sale, catalog and closeout outboxes. Most
 * public methods open their own connection, and the writing ones do every step in one transaction,
 * so outbox, posting and sync_send_order rows change together or not at all. In sync_send_order,
 * done 0 is pending, 1 is set by CompleteSyncOrder, 2 by the review paths and 3 by
 * IgnoreSyncOrder. PendingSyncOrder hands out only the leading run of one kind, which keeps
 * senders in creation order across kinds.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using OblaRo.Core;

namespace OblaRo.Storage;

/// <summary>Durable SQLite boundary for POS sale workflow documents.</summary>
public sealed partial class SqliteSaleStore :
    IAccountPaymentJournal, ICatalogItemJournal, ICommercialCloseoutOutbox, ICommercialRegisterJournal,
    ISaleArchiveStore, ISaleStore, ISuspendedSaleStore, IRegisterJournalReader, ICompletedSaleReader,
    ISaleAuditReader, ISaleFinalizationReader, INamedOrderStore, ILocalCashOutStore, ILocalReceiptReturnStore,
    IPracticeRegisterStore, ICommercialDeferredCloses, ICommercialDeferredDetails, ICommercialSaleJournal,
    ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers, INamedKitchenOrderStore,
    ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal, ICommercialPaymentCorrectionStore,
    ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal, IRestaurantSaleStore,
    IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore, IRestaurantSplitStore,
    ICommercialSaleOutbox
{
    /// <summary>Updates one queued sale with the retailer response.</summary>
    public void AcknowledgeSale(CommercialSaleAcknowledgement ack)
    {
        using SqliteConnection c = Open();
        using SqliteTransaction x = c.BeginTransaction();
        // The acknowledgement's OperationId is the sale_id key of the outbox row, so an unknown id
        // fails before anything is written.
        CommercialSaleDelivery d = ReadSaleDelivery(c, x, ack.OperationId) ?? throw new SaleConflictException("The queued sale is missing.");
        CommercialSaleQueueRules.ValidateAcknowledgement(d.Envelope, ack);
        // A repeated acknowledgement for an already finished sale is accepted only if it carries
        // the same receipt. It then reapplies the matching sync_send_order flag and writes nothing
        // else, so a replay after a lost reply is harmless.
        if (d.State is CloseoutDeliveryState.Acknowledged or CloseoutDeliveryState.Ignored)
        {
            if (!SyncOperationOutcomes.SameReceipt(d.Acknowledgement, ack))
                throw new CloseoutQueueConflictException("The saved sale acknowledgement changed.");
            if (d.State == CloseoutDeliveryState.Ignored)
                IgnoreSyncOrder(c, x, "Sale", ack.OperationId);
            else
                CompleteSyncOrder(c, x, "Sale", ack.OperationId);
            x.Commit();
            return;
        }
        // Only a row in the Sending state may take a first acknowledgement; anything else, such as
        // a row held for review, is a conflict.
        if (d.State != CloseoutDeliveryState.Sending)
            throw new SaleConflictException("The sale is not awaiting acknowledgement.");
        if (ack.Outcome == SyncOperationOutcome.Ignored)
        {
            // An ignored outcome writes outbox state 4, the value InitializeSyncOrder treats as
            // finished. It stores the acknowledgement for later replay comparison, clears the
            // error columns and leaves the posting row untouched.
            _ = Execute(c, x,
                "UPDATE commercial_sale_outbox SET state=4,revision=revision+1,acknowledgement=$ack,updated_at=$at,error_code='',error_table='',error_field='',error_stage='' WHERE sale_id=$id",
                ("$id", ack.OperationId.ToString()), ("$ack", JsonSerializer.Serialize(ack)), ("$at", DateTimeOffset.UtcNow.ToString("O")));
            IgnoreSyncOrder(c, x, "Sale", ack.OperationId);
            x.Commit();
            return;
        }
        // An accepted sale marks its posting Completed and bumps its revision. The stored payload
        // and payload_hash are rewritten from the same updated record so the fingerprint keeps
        // matching the payload.
        CommercialSalePosting posting = ReadPosting(c, x, ack.OperationId);
        CommercialSalePosting updated = posting with { State = SalePostingState.Completed, Revision = posting.Revision + 1 };
        _ = Execute(c, x, "UPDATE commercial_sale_posting SET state=$state,revision=$revision,payload=$payload,payload_hash=$hash WHERE sale_id=$id",
            ("$id", ack.OperationId.ToString()), ("$state", (int)updated.State), ("$revision", updated.Revision), ("$payload", JsonSerializer.Serialize(updated)), ("$hash", CommercialSaleRules.Fingerprint(updated)));
        // State 2 is the accepted value: it is excluded from the sync backfill and, when the
        // stored Outcome is 2, flagged in the summary queries.
        _ = Execute(c, x, "UPDATE commercial_sale_outbox SET state=2,revision=revision+1,acknowledgement=$ack,updated_at=$at,error_code='',error_table='',error_field='',error_stage='' WHERE sale_id=$id",
            ("$id", ack.OperationId.ToString()), ("$ack", JsonSerializer.Serialize(ack)), ("$at", DateTimeOffset.UtcNow.ToString("O")));
        CompleteSyncOrder(c, x, "Sale", ack.OperationId);
        x.Commit();
    }

    /// <summary>Records one delivery failure without storing a broad validator message.</summary>
    public void RecordSaleDeliveryFailure(Guid id, bool review, string code, string table = "", string field = "", string stage = "")
    {
        // Keeps a diagnostic name only if it is at most 64 ASCII letters, digits or underscores;
        // otherwise it stores an empty string. For example "ERR_42" is kept while "bad value!"
        // becomes "".
        string Name(string text) => text.Length > 64 || !text.All(x => char.IsAsciiLetterOrDigit(x) || x == '_') ? "" : text;
        using SqliteConnection c = Open();
        using SqliteTransaction x = c.BeginTransaction();
        // The state=1 guard means only rows still in flight change. Review moves the row to 3,
        // while a plain failure keeps it at 1 for retry but still bumps the revision.
        int changed = Execute(c, x, "UPDATE commercial_sale_outbox SET state=$state,revision=revision+1,error_code=$code,error_table=$table,error_field=$field,error_stage=$stage,updated_at=$at WHERE sale_id=$id AND state=1",
            ("$id", id.ToString()), ("$state", review ? 3 : 1), ("$code", Name(code)), ("$table", Name(table)), ("$field", Name(field)),
            ("$stage", Name(stage)), ("$at", DateTimeOffset.UtcNow.ToString("O")));
        // Only a row this call actually moved to review leaves the pending send order (done 0 to
        // 2), so a later failure report on a finished row cannot touch it.
        if (review && changed == 1)
            ReviewSyncOrder(c, x, "Sale", id);
        x.Commit();
    }

    /// <summary>Pages queue metadata without opening receipt or detail children.</summary>
    public CloseoutQueuePage ReadSaleDeliverySummaries(int page, int size = 10)
    {
        // A bad size also throws, but the exception names the page parameter.
        if (page < 1 || size is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(page));
        using SqliteConnection c = Open();
        using SqliteTransaction x = c.BeginTransaction(deferred: true);
        int total = Convert.ToInt32(Scalar(c, x, "SELECT COUNT(*) FROM commercial_sale_outbox"));
        // A page past the end is clamped to the last page. With total 25 and size 10 the last page
        // is (25+9)/10 = 3, so page 7 reads page 3; with total 0 the result is page 1.
        page = Math.Clamp(page, 1, Math.Max(1, (total + size - 1) / size));
        using SqliteCommand q = Command(c, x, """
            SELECT client_id,sale_id,target_id,number,state,attempts,created_at,updated_at,error_code,error_table,error_field,error_stage,
                CASE WHEN state=2 AND json_valid(acknowledgement) THEN CASE WHEN json_extract(acknowledgement,'$.Outcome')=2 THEN 1 ELSE 0 END ELSE 0 END
            FROM commercial_sale_outbox ORDER BY rowid DESC LIMIT $size OFFSET $offset
            """, ("$size", size), ("$offset", (page - 1) * size));
        // Rows come newest first by rowid. Column 12 is 1 only for an accepted row whose stored
        // acknowledgement is valid JSON with Outcome 2. The sale_id fills both Guid arguments of
        // the summary.
        var rows = new List<CloseoutQueueSummary>();
        using (SqliteDataReader r = q.ExecuteReader())
            while (r.Read())
                rows.Add(new CloseoutQueueSummary(r.GetString(0), Guid.Parse(r.GetString(1)), Guid.Parse(r.GetString(1)), r.GetString(2),
                    r.GetString(3), QueueSummaryState(r.GetInt32(4), r.GetInt32(12) == 1), r.GetInt32(5),
                    DateTimeOffset.Parse(r.GetString(6)), DateTimeOffset.Parse(r.GetString(7)), r.GetString(8))
                { Table = r.GetString(9), Field = r.GetString(10), Stage = r.GetString(11) });
        x.Commit();
        return new CloseoutQueuePage(rows, page, size, total);
    }

    /// <summary>Counts queued sales by their summary state.</summary>
    public IReadOnlyDictionary<string, int> ReadSaleDeliveryStateCounts()
    {
        using SqliteConnection c = Open();
        using SqliteCommand q = Command(c, null, """
            SELECT state,CASE WHEN state=2 AND json_valid(acknowledgement) THEN CASE WHEN json_extract(acknowledgement,'$.Outcome')=2 THEN 1 ELSE 0 END ELSE 0 END,COUNT(*)
            FROM commercial_sale_outbox
            GROUP BY state,CASE WHEN state=2 AND json_valid(acknowledgement) THEN CASE WHEN json_extract(acknowledgement,'$.Outcome')=2 THEN 1 ELSE 0 END ELSE 0 END
            """);
        using SqliteDataReader r = q.ExecuteReader();
        // Each (state, outcome flag) group's count is stored under the label QueueSummaryState
        // gives that pair; labels with no rows are simply absent.
        var counts = new Dictionary<string, int>();
        while (r.Read())
            counts[QueueSummaryState(r.GetInt32(0), r.GetInt32(1) == 1)] = r.GetInt32(2);
        return counts;
    }

    /// <summary>Verifies the SQLite read-back of a saved sale against the expected snapshot.</summary>
    public void VerifySavedSnapshot(SaleSnapshot expected)
    {
        using SqliteConnection c = Open();
        using SqliteTransaction x = c.BeginTransaction();
        // The comparison is by fingerprint, so any difference the fingerprint covers between the
        // read-back and the expected snapshot fails the check.
        SaleSnapshot saved = ReadActive(c, x, expected.Header.SaleId.ToString());
        if (CommercialSaleRules.Fingerprint(saved) != CommercialSaleRules.Fingerprint(expected))
            throw new SaleConflictException("The saved order changed. Review it before leaving this station.");
        x.Commit();
    }

    /// <summary>Ignores queued device-settings envelopes that no saved edit refers to any more.</summary>
    public int RecoverSupersededStationDeviceEdits()
    {
        using SqliteConnection c = Open();
        using SqliteTransaction x = c.BeginTransaction();
        // Operation ids are collected and the reader is closed before any update runs on the same
        // connection. They are envelopes still open whose payload has a DeviceSettings object but
        // no edit or local-save row that names them.
        var completed = new List<Guid>();
        using (SqliteCommand cmd = Command(c, x, """
            SELECT q.operation_id FROM catalog_outbox q
            WHERE q.state NOT IN ('Committed','Ignored')
              AND json_type(q.payload,'$.Maintenance.DeviceSettings')='object'
              AND NOT EXISTS(SELECT 1 FROM station_device_edit d WHERE d.operation_id=q.operation_id)
              AND NOT EXISTS(SELECT 1 FROM station_device_local_save l WHERE l.operation_id=q.operation_id)
            ORDER BY q.sequence
            """))
        using (SqliteDataReader r = cmd.ExecuteReader())
            while (r.Read()) completed.Add(Guid.Parse(r.GetString(0)));
        foreach (Guid operation in completed)
        {
            // The state guard is repeated in the update. The sync order row gets done 1 through
            // CompleteSyncOrder, not the ignored flag, so it leaves the pending list.
            _ = Execute(c, x, "UPDATE catalog_outbox SET state='Ignored',error_code='SUPERSEDED' WHERE operation_id=$id AND state NOT IN ('Committed','Ignored')",
                ("$id", operation.ToString()));
            CompleteSyncOrder(c, x, "Catalog", operation);
        }
        x.Commit();
        // Returns how many envelopes were found and ignored, in catalog sequence order.
        return completed.Count;
    }

    /// <summary>Reads the saved device edit; an unapplied local save waiting for pairing or review wins.</summary>
    public StationDeviceEdit? ReadStationDeviceEdit(string target, int station)
    {
        // A local save that is not applied and is waiting for pairing, review or ignored wins over
        // the queued edit. Its review and ignored states are reported with a "Local" prefix so
        // callers can tell them apart from queue states.
        LocalStationDeviceSave? local = ReadLocalStationDeviceSettings(target, station);
        if (local is not null && !local.Applied
            && (local.State is "WaitingForPairing" or "Review" or "Ignored"))
            return new StationDeviceEdit(local.Operation.OperationId, local.Operation.DeviceSettings, local.State == "WaitingForPairing" ? local.State : "Local" + local.State, false);
        using SqliteConnection c = Open();
        using SqliteCommand cmd = Command(c, null, "SELECT q.payload,q.payload_hash,q.state,d.applied FROM station_device_edit d JOIN catalog_outbox q ON q.operation_id=d.operation_id WHERE d.target_id=$target AND d.station=$station",
            ("$target", target), ("$station", station));
        using SqliteDataReader r = cmd.ExecuteReader();
        // Only the first joined row is read; no linked edit yields null.
        if (!r.Read()) return null;
        var e = JsonSerializer.Deserialize<CatalogQueueEnvelope>(r.GetString(0)) ?? throw new InvalidDataException("Invalid device settings queue record.");
        CatalogQueueRules.Validate(e);
        // The envelope must match its stored hash, the requested target and station, and still
        // carry device settings; otherwise the record is treated as corrupt.
        if (e.PayloadHash != r.GetString(1) || e.TargetId != target || e.Station != station || e.Maintenance?.DeviceSettings is null)
            throw new InvalidDataException("Device settings queue identity mismatch.");
        return new StationDeviceEdit(e.OperationId, e.Maintenance.DeviceSettings, r.GetString(2), r.GetInt32(3) != 0);
    }

    /// <summary>Consumes queued fields on a new device page so another page cannot overwrite them.</summary>
    public StationDevicePatch CompleteStationDevicePatch(string target, int station, StationDevicePatch patch)
    {
        patch.Validate();
        StationDeviceEdit? saved = ReadStationDeviceEdit(target, station);
        // With nothing pending to merge, meaning no edit, an applied one, or one held in review or
        // ignored, the incoming patch is returned unchanged.
        if (saved is null || saved.Applied || saved.State is "Review" or "Ignored" or "LocalReview" or "LocalIgnored") return patch;
        var changes = new Dictionary<string, StationDeviceValue>(saved.Patch.Changes, StringComparer.Ordinal);
        foreach ((string field, StationDeviceValue value) in patch.Changes)
        {
            // An incoming field's Before must equal the value already queued as Desired. If the
            // queue wants 5 and the new page says Before 5, Desired 7, the merged patch wants 7;
            // if it says Before 3, the call throws.
            if (changes.TryGetValue(field, out StationDeviceValue? queued)
                && !StationDeviceSettings.Same(field, queued.Desired, value.Before))
                throw new SaleConflictException("Saved device settings changed. Reload before saving this correction.");
            changes[field] = value;
        }
        // The result keeps queued fields the new page did not touch, so a later send carries them
        // instead of another page overwriting them.
        var completed = new StationDevicePatch(changes);
        completed.Validate();
        return completed;
    }

    /// <summary>Marks the editor linkage only after the retailer acknowledged the compatibility envelope.</summary>
    public void MarkStationDeviceEditApplied(string target, int station, Guid id)
    {
        using SqliteConnection c = Open();
        using SqliteTransaction x = c.BeginTransaction();
        // Both updates require the catalog envelope to be Committed, and the local save also
        // requires a matching edit link. When either condition fails, the rows stay unapplied
        // without an error.
        _ = Execute(c, x, """
            UPDATE station_device_local_save SET applied=1 WHERE target_id=$target AND station=$station AND operation_id=$id
            AND EXISTS(SELECT 1 FROM station_device_edit WHERE target_id=$target AND station=$station AND operation_id=$id)
            AND EXISTS(SELECT 1 FROM catalog_outbox WHERE operation_id=$id AND state='Committed')
            """, ("$target", target), ("$station", station), ("$id", id.ToString()));
        _ = Execute(c, x, "UPDATE station_device_edit SET applied=1 WHERE target_id=$target AND station=$station AND operation_id=$id AND EXISTS(SELECT 1 FROM catalog_outbox WHERE operation_id=$id AND state='Committed')",
            ("$target", target), ("$station", station), ("$id", id.ToString()));
        x.Commit();
    }

    /// <summary>
    /// The Lazy runs the SQLitePCL native initialisation at most once, on first access to Value.
    /// </summary>
    private static readonly Lazy<bool> Native = new(() => { SQLitePCL.Batteries_V2.Init(); return true; });

    private static void InitializeSyncOrder(SqliteConnection db)
    {
        // The send-order table has a unique (kind, operation) pair and an autoincrement position
        // that fixes send order. The partial index covers only pending rows.
        SyncSqliteSchema.AllowIgnoredCloseouts(db);
        _ = Execute(db, null, """
            CREATE TABLE IF NOT EXISTS sync_send_order(position INTEGER PRIMARY KEY AUTOINCREMENT,kind TEXT NOT NULL,operation TEXT NOT NULL,done INTEGER NOT NULL DEFAULT 0,UNIQUE(kind,operation));
            CREATE INDEX IF NOT EXISTS ix_sync_order_pending ON sync_send_order(position) WHERE done=0;
            """);
        // Backfills every unfinished operation. Catalog ticks are divided by ticks per day and
        // offset onto the julianday scale the other arms use, so ORDER BY at interleaves kinds by
        // creation time; for example 864000000000 ticks gives 1721426.5.
        var pending = new List<string>
        {
            "SELECT 'Sale' kind,sale_id operation,julianday(created_at) at FROM commercial_sale_outbox WHERE state NOT IN (2,4)",
            "SELECT 'Catalog' kind,q.operation_id operation,(c.created_ticks/864000000000.0)+1721425.5 at FROM catalog_outbox q JOIN catalog_item_save c ON c.id=q.operation_id WHERE q.state NOT IN ('Committed','Ignored')"
        };
        // The closeout arm and its review update run only when HasCloseoutOutbox reports the
        // table.
        if (HasCloseoutOutbox(db, null))
        {
            pending.Add("SELECT 'Closeout' kind,operation_id operation,julianday(created_at) at FROM commercial_closeout_outbox WHERE state NOT IN (2,4)");
        }
        // INSERT OR IGNORE keeps positions already assigned when this runs again. New rows are
        // ordered by time, then kind, then id for ties.
        _ = Execute(db, null, "INSERT OR IGNORE INTO sync_send_order(kind,operation) SELECT kind,operation FROM (" + string.Join(" UNION ALL ", pending) + ") ORDER BY at,kind,operation");
        // Pending operations already held for review at their source are moved to done 2 so they
        // do not block the order.
        _ = Execute(db, null, """
            UPDATE sync_send_order SET done=2 WHERE done=0 AND ((kind='Catalog' AND operation IN (SELECT operation_id FROM catalog_outbox WHERE state='Review')) OR (kind='Sale' AND operation IN (SELECT sale_id FROM commercial_sale_outbox WHERE state=3)))
            """);
        if (HasCloseoutOutbox(db, null))
            _ = Execute(db, null, "UPDATE sync_send_order SET done=2 WHERE done=0 AND kind='Closeout' AND operation IN (SELECT operation_id FROM commercial_closeout_outbox WHERE state=3)");
    }

    /// <summary>
    /// A plain INSERT, so enqueueing the same kind and operation twice hits the unique constraint
    /// and fails the caller's transaction.
    /// </summary>
    private static void EnqueueSyncOrder(SqliteConnection db, SqliteTransaction tx, string kind, Guid operation)
        => _ = Execute(db, tx, "INSERT INTO sync_send_order(kind,operation) VALUES($kind,$op)",
            ("$kind", kind), ("$op", operation.ToString()));

    private static void CompleteSyncOrder(SqliteConnection db, SqliteTransaction tx, string kind, Guid operation)
        => Execute(db, tx, "UPDATE sync_send_order SET done=1 WHERE kind=$kind AND operation=$op",
            ("$kind", kind), ("$op", operation.ToString()));

    private static void IgnoreSyncOrder(SqliteConnection db, SqliteTransaction tx, string kind, Guid operation)
        => Execute(db, tx, "UPDATE sync_send_order SET done=3 WHERE kind=$kind AND operation=$op",
            ("$kind", kind), ("$op", operation.ToString()));

    /// <summary>
    /// Unlike the complete and ignore setters, review only moves rows that are still pending.
    /// </summary>
    private static void ReviewSyncOrder(SqliteConnection db, SqliteTransaction tx, string kind, Guid operation)
        => Execute(db, tx, "UPDATE sync_send_order SET done=2 WHERE done=0 AND kind=$kind AND operation=$op",
            ("$kind", kind), ("$op", operation.ToString()));

    /// <summary>
    /// Returns only the leading run of the requested kind. With pending Sale A, Sale B, Catalog C,
    /// Sale D, asking for Sale gives A and B, and asking for Catalog gives none. LIMIT caps the
    /// rows examined before the break.
    /// </summary>
    private static IReadOnlyList<Guid> PendingSyncOrder(SqliteConnection db, SqliteTransaction? tx, string kind, int maximum)
    {
        // Device-settings saves use their dedicated drain, so they are skipped here.
        using SqliteCommand cmd = Command(db, tx, """
            SELECT kind,operation FROM sync_send_order WHERE done=0
            AND NOT EXISTS (SELECT 1 FROM catalog_outbox q WHERE sync_send_order.kind='Catalog' AND q.operation_id=sync_send_order.operation AND json_type(q.payload,'$.Maintenance.DeviceSettings')='object')
            ORDER BY position LIMIT $max
            """, ("$max", maximum));
        using SqliteDataReader r = cmd.ExecuteReader();
        var ids = new List<Guid>();
        while (r.Read())
        {
            if (!string.Equals(r.GetString(0), kind, StringComparison.Ordinal)) break;
            ids.Add(Guid.Parse(r.GetString(1)));
        }
        return ids;
    }

    internal static decimal Round(decimal value, int scale) => Pos01Calculator.Numeric(value, scale);
    /// <summary>
    /// Exact decimal equality on all five totals, with no rounding tolerance. An empty sequence
    /// sums to zero, so it matches only an all-zero total.
    /// </summary>
    internal static bool SumsExactly(SaleTotals total, IEnumerable<SaleTotals> pieces)
        => pieces.Sum(x => x.Subtotal) == total.Subtotal && pieces.Sum(x => x.Tax) == total.Tax
        && pieces.Sum(x => x.Discount) == total.Discount && pieces.Sum(x => x.Deposit) == total.Deposit
        && pieces.Sum(x => x.Total) == total.Total;

    /// <summary>
    /// Indexes 0 to 3 select the first four tax columns; any other index, negative ones included,
    /// sums Taxvalue5.
    /// </summary>
    internal static decimal TaxSum(IReadOnlyList<DetailLine> rows, int index) => index switch
    {
        0 => rows.Sum(x => x.Taxvalue1), 1 => rows.Sum(x => x.Taxvalue2), 2 => rows.Sum(x => x.Taxvalue3), 3 => rows.Sum(x => x.Taxvalue4), _ => rows.Sum(x => x.Taxvalue5)
    };
}
