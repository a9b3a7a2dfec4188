/*
 * Stores catalog item edits in SQLite as hashed JSON rows in catalog_item_save, and can also put a
 * delivery envelope into catalog_outbox in the same transaction. A save moves through pending,
 * prepared, completed, cancelled or queued states. Each read recomputes the payload hash and
 * checks the decoded payload against the row's id, station, cashier and state columns. The outbox
 * side lists pending deliveries in sync-send order, pages the unfinished queue, and records
 * sending attempts and delivery errors.
 */
using OblaRo.Core;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore : ICatalogItemJournal
{
    /// <summary>
    /// Saving is idempotent by operation id. A repeat with a matching change returns the stored
    /// save, and one with different details throws. A non-null queueClient marks the save as queued
    /// and also writes an outbox row before the single commit.
    /// </summary>
    public CatalogItemSave RecordCatalogItemSave(CatalogItemChange change, string? queueClient = null)
    {
        CatalogItemSave save = new(change) { Queued = queueClient != null };
        CatalogItemSaveRules.Validate(save);
        using SqliteConnection db = Open();
        using SqliteTransaction tx = db.BeginTransaction();
        // The duplicate check runs inside the transaction, so it and the insert below see the same
        // database state.
        CatalogItemSave? previous = ReadCatalogItemSave(db, tx, change.OperationId);
        if (previous != null)
        {
            if (!CatalogItemSaveRules.SameChange(previous.Change, change))
            {
                throw new SaleConflictException(
                    "This catalog operation was already saved with different details.");
            }
            // The replay path writes nothing, and the commit only closes the transaction.
            tx.Commit();
            return previous;
        }
        RequireCommercialStation(db, tx, change.TargetId, change.Station);
        RequireCommercialCashier(db, tx, change.Station, change.Cashier);
        // Only one unqueued pending edit is allowed per station. A row with state 0 whose id has
        // no outbox row blocks a new save. Queued saves (state 3) and saves that already have an
        // outbox entry do not block.
        if (Scalar(db, tx,
            "SELECT 1 FROM catalog_item_save WHERE station=$station AND state=0 " +
            "AND id NOT IN (SELECT operation_id FROM catalog_outbox)",
            ("$station", change.Station)) != null)
        {
            throw new SaleConflictException(
                "Confirm or cancel the saved catalog operation before editing another item.");
        }
        string json = JsonSerializer.Serialize(save);
        // The hash is taken over the exact JSON text stored, so the decode can verify it byte for
        // byte. The state column is 3 for queued saves and 0 otherwise.
        Execute(db, tx,
            "INSERT INTO catalog_item_save VALUES($id,$station,$cashier,$state,$payload,$hash,$ticks)",
            ("$id", change.OperationId.ToString()), ("$station", change.Station),
            ("$cashier", change.Cashier), ("$state", save.Queued ? 3 : 0),
            ("$payload", json), ("$hash", ContentHash(json)),
            ("$ticks", DateTimeOffset.UtcNow.UtcTicks));
        // If the outbox insert throws, for example on an item conflict, the save row above is
        // never committed.
        if (queueClient != null) QueueCatalogSave(db, tx, queueClient, change);
        tx.Commit();
        return save;
    }

    /// <summary>
    /// LIMIT 2 is enough to tell the cases apart: no row returns null, one row returns the save,
    /// and a second row throws.
    /// </summary>
    public CatalogItemSave? ReadPendingCatalogItemSave(int station)
    {
        using SqliteConnection db = Open();
        using SqliteCommand cmd = Command(db, null,
            "SELECT id,station,cashier,state,payload,content_hash FROM catalog_item_save " +
            "WHERE station=$station AND state=0 " +
            "AND id NOT IN (SELECT operation_id FROM catalog_outbox) LIMIT 2",
            ("$station", station));
        using SqliteDataReader r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        CatalogItemSave save = DecodeCatalogItemSave(r);
        if (r.Read()) throw new InvalidDataException(
            "More than one catalog edit is pending at this station.");
        return save;
    }

    /// <summary>
    /// Throws when the id is unknown, while FindCatalogItemSave returns null for the same case.
    /// </summary>
    public CatalogItemSave ReadCatalogItemSave(Guid id)
    {
        using SqliteConnection db = Open();
        return ReadCatalogItemSave(db, null, id) ??
            throw new SaleConflictException("The saved catalog operation is missing.");
    }

    public CatalogItemSave? FindCatalogItemSave(Guid id)
    {
        using SqliteConnection db = Open();
        return ReadCatalogItemSave(db, null, id);
    }

    /// <summary>
    /// tx is null for reads outside a transaction. Inside RecordCatalogItemSave and
    /// ChangeCatalogItemSave it must be their transaction.
    /// </summary>
    private static CatalogItemSave? ReadCatalogItemSave(
        SqliteConnection db, SqliteTransaction? tx, Guid id)
    {
        using SqliteCommand cmd = Command(db, tx,
            "SELECT id,station,cashier,state,payload,content_hash FROM catalog_item_save " +
            "WHERE id=$id", ("$id", id.ToString()));
        using SqliteDataReader r = cmd.ExecuteReader();
        return r.Read() ? DecodeCatalogItemSave(r) : null;
    }

    /// <summary>
    /// Column positions follow the SELECT lists: 0 id, 1 station, 2 cashier, 3 state, 4 payload, 5
    /// content_hash. The hash is checked before deserializing, so altered text fails before any
    /// parsing.
    /// </summary>
    private static CatalogItemSave DecodeCatalogItemSave(SqliteDataReader r)
    {
        string json = r.GetString(4);
        if (ContentHash(json) != r.GetString(5))
            throw new InvalidDataException("The catalog operation could not be verified.");
        CatalogItemSave save = JsonSerializer.Deserialize<CatalogItemSave>(json) ??
            throw new InvalidDataException("The catalog operation is invalid.");
        CatalogItemSaveRules.Validate(save);
        // The flags give precedence completed > cancelled > queued > pending. For example, a save
        // flagged both Completed and Queued decodes as state 1, which must equal the stored
        // column.
        int state = save.Completed ? 1 : save.Cancelled ? 2 :
            save.Queued ? 3 : 0;
        if (save.Change.OperationId.ToString() != r.GetString(0) ||
            save.Change.Station != r.GetInt32(1) ||
            save.Change.Cashier != r.GetInt32(2) ||
            state != r.GetInt32(3)) throw new InvalidDataException(
            "The catalog operation identity does not match its saved record.");
        return save;
    }

    /// <summary>
    /// Records the confirmation number. Calling it again with the same positive number succeeds. A
    /// different number, a value of zero or below, or a completed or cancelled save throws.
    /// </summary>
    public void PrepareCatalogItemSave(Guid id, int assignedId) =>
        ChangeCatalogItemSave(id, previous =>
        {
            if (previous.Completed || previous.Cancelled || assignedId <= 0 ||
                previous.AssignedId is int saved && saved != assignedId)
                throw new SaleConflictException(
                    "The catalog operation has a different saved confirmation number.");
            return previous with { AssignedId = assignedId };
        });

    /// <summary>
    /// Needs an earlier Prepare with the same number; a null AssignedId never equals an int. A
    /// repeated completion with that number succeeds, because Completed itself is not checked.
    /// </summary>
    public void CompleteCatalogItemSave(Guid id, int assignedId) =>
        ChangeCatalogItemSave(id, previous =>
        {
            if (previous.Cancelled || previous.AssignedId != assignedId)
                throw new SaleConflictException(
                    "The catalog confirmation has a different reference number.");
            return previous with { Completed = true };
        });

    /// <summary>
    /// Only pending or prepared saves can be cancelled. Cancelling an already cancelled save
    /// succeeds again, because Cancelled is not checked.
    /// </summary>
    public void CancelCatalogItemSave(Guid id) =>
        ChangeCatalogItemSave(id, previous =>
        {
            if (previous.Completed || previous.Queued)
                throw new SaleConflictException(
                    "The catalog save is confirmed or queued for delivery and cannot be cancelled here.");
            return previous with { Cancelled = true };
        });

    /// <summary>
    /// Read-modify-write runs in one transaction. When the update delegate or validation throws,
    /// nothing is written and the transaction is not committed.
    /// </summary>
    private void ChangeCatalogItemSave(Guid id, Func<CatalogItemSave, CatalogItemSave> update)
    {
        using SqliteConnection db = Open();
        using SqliteTransaction tx = db.BeginTransaction();
        CatalogItemSave previous = ReadCatalogItemSave(db, tx, id) ??
            throw new SaleConflictException("The catalog operation is missing.");
        CatalogItemSave next = update(previous);
        CatalogItemSaveRules.Validate(next);
        string json = JsonSerializer.Serialize(next);
        // The state column is derived from the flags in the same order as the decode, so the
        // payload yields the same state for the next decode to pass.
        Execute(db, tx,
            "UPDATE catalog_item_save SET state=$state,payload=$payload,content_hash=$hash " +
            "WHERE id=$id", ("$state", next.Completed ? 1 : next.Cancelled ? 2 : next.Queued ? 3 : 0),
            ("$payload", json), ("$hash", ContentHash(json)), ("$id", id.ToString()));
        tx.Commit();
    }

    /// <summary>
    /// Returns the outbox state text for a restaurant catalog operation. When expected is given,
    /// its fingerprint must match the placement stored in the envelope.
    /// </summary>
    public string ReadRestaurantPlacementStatus(Guid id,
        RestaurantCatalogPlacement? expected = null)
    {
        if (id == Guid.Empty)
            throw new ArgumentException("The restaurant catalog operation is missing.");
        using SqliteConnection db = Open();
        using SqliteCommand command = Command(db, null,
            """
            SELECT state,payload,payload_hash
            FROM catalog_outbox
            WHERE operation_id=$id
            """, ("$id", id.ToString()));
        using SqliteDataReader reader = command.ExecuteReader();
        if (!reader.Read())
            throw new SaleConflictException(
                "The saved restaurant catalog operation is missing.");
        CatalogQueueEnvelope envelope = JsonSerializer.Deserialize<CatalogQueueEnvelope>(
            reader.GetString(1)) ?? throw new InvalidDataException(
            "Invalid restaurant catalog operation.");
        CatalogQueueRules.Validate(envelope);
        // The envelope's own id must match the requested id. Its hash must match the payload_hash
        // column, and it must carry a restaurant catalog placement.
        if (envelope.OperationId != id ||
            envelope.PayloadHash != reader.GetString(2) ||
            envelope.Maintenance?.RestaurantCatalog is null)
            throw new InvalidDataException("The saved restaurant catalog identity changed.");
        if (expected != null &&
            CommercialSaleRules.Fingerprint(expected) !=
            CommercialSaleRules.Fingerprint(envelope.Maintenance.RestaurantCatalog))
            throw new InvalidDataException(
                "The restaurant observer belongs to another saved selection.");
        return reader.GetString(0);
    }

    /// <summary>
    /// Pages of 10 over outbox rows not yet Committed or Ignored, in sequence order. The count and
    /// the page are read in one transaction so they agree.
    /// </summary>
    public MaintenanceQueuePage ReadMaintenanceQueue(int page)
    {
        using SqliteConnection db = Open();
        using SqliteTransaction tx = db.BeginTransaction(true);
        int total = Convert.ToInt32(Scalar(db, tx,
            "SELECT COUNT(*) FROM catalog_outbox " +
            "WHERE state NOT IN ('Committed','Ignored')"));
        const int size = 10;
        // The page number is clamped to the available pages. With total 25 there are 3 pages, so
        // page 7 becomes 3, giving offset 20 and 5 rows. With total 0 the page becomes 1.
        page = Math.Clamp(page, 1, Math.Max(1, (total + size - 1) / size));
        using SqliteCommand cmd = Command(db, tx,
            "SELECT sequence,operation_id,item_id,state,attempts,error_code " +
            "FROM catalog_outbox WHERE state NOT IN ('Committed','Ignored') " +
            "ORDER BY sequence LIMIT 10 OFFSET $offset", ("$offset", (page - 1) * size));
        using SqliteDataReader r = cmd.ExecuteReader();
        List<MaintenanceQueueRow> rows = [];
        while (r.Read()) rows.Add(new(r.GetInt64(0), Guid.Parse(r.GetString(1)),
            r.GetInt32(2), r.GetString(3), r.GetInt32(4), r.GetString(5)));
        return new(rows, page, total);
    }

    /// <summary>
    /// Both tables are created only if absent, so this can run on every open. operation_id is
    /// UNIQUE, so an operation has at most one outbox row. New rows start as Ready with 0 attempts,
    /// and the (state, sequence) index serves the state filters ordered by sequence.
    /// </summary>
    private static void InitializeCatalogQueue(SqliteConnection db)
    {
        using SqliteCommand c = db.CreateCommand();
        c.CommandText = """
CREATE TABLE IF NOT EXISTS catalog_outbox (
  sequence INTEGER PRIMARY KEY AUTOINCREMENT,operation_id TEXT NOT NULL UNIQUE,client_id TEXT NOT NULL,
  item_id INTEGER NOT NULL,payload TEXT NOT NULL,payload_hash TEXT NOT NULL,state TEXT NOT NULL DEFAULT 'Ready',
  attempts INTEGER NOT NULL DEFAULT 0,error_code TEXT NOT NULL DEFAULT '');
CREATE INDEX IF NOT EXISTS ix_catalog_outbox_state ON catalog_outbox(state,sequence);
CREATE TABLE IF NOT EXISTS station_device_edit (
  target_id TEXT NOT NULL,station INTEGER NOT NULL,operation_id TEXT NOT NULL,applied INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY(target_id,station));
""";
        c.ExecuteNonQuery();
    }
    private static void QueueCatalogSave(SqliteConnection db, SqliteTransaction tx, string client, CatalogItemChange change)
    {
        // The operation is registered in the Catalog send order before its envelope is built and
        // validated.
        EnqueueSyncOrder(db, tx, "Catalog", change.OperationId);
        CatalogQueueEnvelope norbevo = CatalogQueueRules.Create(client, change); CatalogQueueRules.Validate(norbevo);
        // An item with a positive Before.Id may have only one unfinished outbox row. New items,
        // with no Before or Id 0, are stored with item_id 0 and skip this guard.
        if (change.Before is { Id: > 0 } && Scalar(db, tx,
            "SELECT 1 FROM catalog_outbox WHERE item_id=$item AND state NOT IN ('Committed','Ignored')",
            ("$item", change.Before.Id)) != null)
            throw new SaleConflictException(
                "This item already has a queued maintenance operation. Wait for confirmation before changing it again.");
        Execute(db, tx,
            "INSERT INTO catalog_outbox(operation_id,client_id,item_id,payload,payload_hash) " +
            "VALUES($id,$client,$item,$payload,$hash)", ("$id", change.OperationId.ToString()),
            ("$client", client), ("$item", change.Before?.Id ?? 0),
            ("$payload", JsonSerializer.Serialize(norbevo)),
            ("$hash", norbevo.PayloadHash));
    }
    public IReadOnlyList<CatalogQueueEnvelope> ReadPendingCatalogQueue()
    {
        using SqliteConnection db = Open(); using SqliteTransaction tx = db.BeginTransaction(true);
        // Only the first 10 unfinished Catalog entries of the send order are eligible.
        HashSet<string> allowed = PendingSyncOrder(db, tx, "Catalog", 10)
            .Select(x => x.ToString()).ToHashSet();
        using SqliteCommand c = Command(db, tx, "SELECT operation_id,payload,payload_hash,state FROM catalog_outbox WHERE state IN ('Ready','Sending') AND json_type(payload,'$.Maintenance.DeviceSettings') IS NOT 'object' ORDER BY sequence LIMIT 10"); using SqliteDataReader r = c.ExecuteReader(); List<CatalogQueueEnvelope> result = [];
        while (r.Read()) { if (!allowed.Contains(r.GetString(0))) break;
            if (r.GetString(3) == "Review") break;
            // The hash is compared with the stored column after validation, so a payload edited
            // without its hash column throws.
            CatalogQueueEnvelope norbevo = JsonSerializer.Deserialize<CatalogQueueEnvelope>(r.GetString(1)) ?? throw new InvalidDataException("Invalid catalog queue payload."); CatalogQueueRules.Validate(norbevo); if (norbevo.PayloadHash != r.GetString(2)) throw new InvalidDataException("Catalog queue hash mismatch."); result.Add(norbevo); } return result; }
    /// <summary>
    /// Returns at most one device-settings envelope: the earliest by send-order position among
    /// Ready or Sending rows whose order entry is not done.
    /// </summary>
    public IReadOnlyList<CatalogQueueEnvelope> ReadPendingStationSettingsQueue()
    {
        using SqliteConnection db = Open();
        using SqliteCommand command = Command(db, null,
            """
            SELECT q.operation_id,q.payload,q.payload_hash FROM catalog_outbox q
            JOIN sync_send_order o ON o.kind='Catalog' AND o.operation=q.operation_id
            WHERE q.state IN ('Ready','Sending') AND o.done=0
              AND json_type(q.payload,'$.Maintenance.DeviceSettings')='object'
            ORDER BY o.position LIMIT 1
            """);
        using SqliteDataReader reader = command.ExecuteReader(); List<CatalogQueueEnvelope> rows = [];
        while (reader.Read())
        { CatalogQueueEnvelope envelope = JsonSerializer.Deserialize<CatalogQueueEnvelope>(reader.GetString(1)) ?? throw new InvalidDataException("Invalid station settings payload.");
          CatalogQueueRules.Validate(envelope);
          // A device-settings envelope must match its row id and hash, carry no item change, and
          // contain DeviceSettings.
          if (envelope.OperationId.ToString() != reader.GetString(0) || envelope.PayloadHash != reader.GetString(2) || envelope.Change is not null || envelope.Maintenance?.DeviceSettings is null) throw new InvalidDataException("Station settings queue identity mismatch.");
          rows.Add(envelope); }
        return rows; }
    /// <summary>
    /// Each call counts one more attempt, even when the row is already Sending. Rows in final
    /// states or in Review are not touched.
    /// </summary>
    public void MarkCatalogQueueSending(Guid id){using SqliteConnection db=Open();Execute(db,null,"UPDATE catalog_outbox SET state='Sending',attempts=attempts+1 WHERE operation_id=$id AND state IN ('Ready','Sending')",("$id",id.ToString()));}
    /// <summary>
    /// With review, the row moves to Review with CONFLICT and the send order is updated. Without
    /// review, it stays Sending with NOT_CONFIRMED, so the pending reads still return it. Committed
    /// or Ignored rows never change.
    /// </summary>
    public void RecordCatalogQueueError(Guid id,bool review){using SqliteConnection db=Open();using SqliteTransaction tx=db.BeginTransaction();Execute(db,tx,"UPDATE catalog_outbox SET state=$state,error_code=$code WHERE operation_id=$id AND state NOT IN ('Committed','Ignored')",("$id",id.ToString()),("$state",review?"Review":"Sending"),("$code",review?"CONFLICT":"NOT_CONFIRMED"));if(review)ReviewSyncOrder(db,tx,"Catalog",id);tx.Commit();}
}
