/*
 * Persists catalog maintenance for the SQLite sale store: it queues station maintenance into an
 * outbox, applies server acknowledgements to that outbox and to the records they confirm, keeps a
 * revisioned sign list per target and station, and tracks classification requests with at most one
 * pending per station and field. Each public method opens its own connection and transaction, so
 * its writes commit together or not at all. Stored JSON payloads sit beside a content hash that
 * reads recompute before deserializing. Outbox rows settle as Committed or Ignored, and the
 * "Catalog" sync order entry is enqueued, completed or ignored in the same transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using OblaRo.Core;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore :
    IAccountPaymentJournal,
    ICatalogItemJournal,
    ICommercialCloseoutOutbox,
    ICommercialRegisterJournal,
    ISaleArchiveStore, ISaleStore, ISuspendedSaleStore, IRegisterJournalReader,
    ICompletedSaleReader, ISaleAuditReader, ISaleFinalizationReader, INamedOrderStore,
    ILocalCashOutStore, ILocalReceiptReturnStore, IPracticeRegisterStore,
    ICommercialDeferredCloses, ICommercialDeferredDetails, ICommercialSaleJournal,
    ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers,
    INamedKitchenOrderStore, ILegacyNamedOrderStore, IOriginalSuspensionStore,
    IPaidOutJournal, ICommercialPaymentCorrectionStore, ICommercialReceiptReader,
    IReceiptDocumentStore, ICommercialRecoveryJournal, IRestaurantSaleStore,
    IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore,
    IRestaurantSplitStore, ICommercialSaleOutbox
{
    /// <summary>
    /// Applies one server acknowledgement to a queued catalog operation. A repeat of an already
    /// stored acknowledgement only redoes the sync order step, so a retry after a lost reply causes
    /// no further changes.
    /// </summary>
    public void AcknowledgeCatalogQueue(
        CatalogQueueEnvelope envelope,
        CatalogQueueAcknowledgement ack)
    {
        // Validation runs before any database work, so a mismatched envelope and acknowledgement
        // never opens a transaction.
        CatalogQueueRules.ValidateAcknowledgement(envelope, ack);

        using var db = Open();
        using var tx = db.BeginTransaction();
        // The stored hash must match this client and operation; a missing row or a different hash
        // means the local queue no longer holds what was sent, so nothing is written.
        var payload = Scalar(db, tx,
            "SELECT payload_hash FROM catalog_outbox WHERE operation_id=$id AND client_id=$client",
            ("$id", envelope.OperationId.ToString()),
            ("$client", envelope.ClientId)) as string;
        if (payload is null || payload != envelope.PayloadHash)
            throw new SaleConflictException("The local maintenance operation is missing or changed.");

        var stored = Scalar(db, tx,
            "SELECT state FROM catalog_outbox WHERE operation_id=$id",
            ("$id", envelope.OperationId.ToString())) as string;
        var storedAck = Scalar(db, tx,
            "SELECT acknowledgement FROM catalog_outbox WHERE operation_id=$id",
            ("$id", envelope.OperationId.ToString())) as string;
        // A saved acknowledgement means the operation was settled earlier; the new one must be the
        // same receipt, and the sync order is then settled to match the stored state, without
        // touching item or payment records again.
        if (storedAck is not null)
        {
            var same = SyncOperationOutcomes.SameReceipt(
                JsonSerializer.Deserialize<CatalogQueueAcknowledgement>(storedAck), ack);
            if (!same)
                throw new SaleConflictException("The saved catalog acknowledgement changed.");
            if (stored == "Ignored") IgnoreSyncOrder(db, tx, "Catalog", envelope.OperationId);
            else CompleteSyncOrder(db, tx, "Catalog", envelope.OperationId);
            tx.Commit();
            return;
        }

        // An Ignored outcome only marks the outbox row and its sync order; the queued item save
        // and account payment are left as they were.
        if (ack.Outcome == SyncOperationOutcome.Ignored)
        {
            if (stored == "Committed") throw new SaleConflictException("A confirmed operation cannot later be ignored.");
            Execute(db, tx,
                "UPDATE catalog_outbox SET state='Ignored',acknowledgement=$ack,error_code='' WHERE operation_id=$id",
                ("$id", envelope.OperationId.ToString()),
                ("$ack", JsonSerializer.Serialize(ack)));
            IgnoreSyncOrder(db, tx, "Catalog", envelope.OperationId);
            tx.Commit();
            return;
        }

        // For an item change, the saved row must still be queued with the same change; it is then
        // rewritten as completed with the server's assigned id (state 1) and a fresh hash.
        if (envelope.Change is not null)
        {
            var save = ReadCatalogItemSave(db, tx, envelope.OperationId) ??
                throw new SaleConflictException("The local catalog operation is missing.");
            if (!save.Queued || !CatalogItemSaveRules.SameChange(save.Change, envelope.Change))
                throw new SaleConflictException("The queued maintenance operation changed.");
            var confirmed = save with { AssignedId = ack.AssignedId, Completed = true };
            CatalogItemSaveRules.Validate(confirmed);
            var confirmedPayload = JsonSerializer.Serialize(confirmed);
            Execute(db, tx,
                "UPDATE catalog_item_save SET state=1,payload=$payload,content_hash=$hash WHERE id=$id",
                ("$payload", confirmedPayload), ("$hash", ContentHash(confirmedPayload)),
                ("$id", envelope.OperationId.ToString()));
        }

        // For an account receipt, the queued request is compared by its JSON form. A payment that
        // is already completed must carry the same attempt identity as this acknowledgement.
        if (envelope.Maintenance?.AccountPayment is { } accountAttempt)
        {
            var payment = ReadAccountPayment(db, tx, accountAttempt.OperationId) ??
                throw new SaleConflictException("The queued account receipt is missing.");
            if (payment.Cancelled || JsonSerializer.Serialize(payment.Request) !=
                JsonSerializer.Serialize(accountAttempt))
                throw new SaleConflictException("The queued account receipt changed.");
            if (payment.Completed && payment.Attempt != ack.AccountAttempt)
                throw new SaleConflictException("The confirmed account receipt identity changed.");
            var attempt = JsonSerializer.Serialize(ack.AccountAttempt);
            // Attempt rows are keyed by payment id and receipt number (ack.AssignedId): the first
            // acknowledgement inserts the row, an identical repeat skips the insert, and different
            // details under the same receipt conflict.
            var existingAttempt = Scalar(db, tx,
                "SELECT payload FROM commercial_account_attempt WHERE payment_id=$id AND receipt=$receipt",
                ("$id", accountAttempt.OperationId.ToString()),
                ("$receipt", ack.AssignedId)) as string;
            if (existingAttempt != null && existingAttempt != attempt)
                throw new SaleConflictException("The account receipt number already has different details.");
            if (existingAttempt == null)
                Execute(db, tx,
                    "INSERT INTO commercial_account_attempt VALUES($id,$receipt,$payload)",
                    ("$id", accountAttempt.OperationId.ToString()),
                    ("$receipt", ack.AssignedId), ("$payload", attempt));
            var confirmed = JsonSerializer.Serialize(payment with
            {
                Completed = true,
                Attempt = ack.AccountAttempt
            });
            Execute(db, tx,
                "UPDATE commercial_account_payment SET completed=1,payload=$payload,content_hash=$hash WHERE id=$id",
                ("$payload", confirmed),
                ("$hash", ContentHash(confirmed)),
                ("$id", accountAttempt.OperationId.ToString()));
            // The register revision is raised only when this acknowledgement first completes the
            // payment and the register is open; checked overflow throws and rolls back the whole
            // acknowledgement.
            var register = ReadCommercialRegister(db, tx, accountAttempt.RegisterId);
            if (!payment.Completed && register?.State == CommercialRegisterState.Open)
                SaveCommercialRegister(db, tx, register, register with
                {
                    Revision = checked(register.Revision + 1)
                });
        }

        // The final update repeats the client and hash conditions so that only the row checked at
        // the start is marked Committed.
        Execute(db, tx,
            @"UPDATE catalog_outbox SET state='Committed',acknowledgement=$ack,error_code=''
WHERE operation_id=$id AND client_id=$client AND payload_hash=$hash",
            ("$id", envelope.OperationId.ToString()), ("$client", envelope.ClientId),
            ("$hash", envelope.PayloadHash), ("$ack", JsonSerializer.Serialize(ack)));
        CompleteSyncOrder(db, tx, "Catalog", envelope.OperationId);
        tx.Commit();
    }

    /// <summary>
    /// Device settings are enqueued before the maintenance row is recorded, and both share one
    /// transaction, so a conflict in either step discards both.
    /// </summary>
    public void RecordStationMaintenance(StationMaintenance change, string client)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        if (change.DeviceSettings is not null)
            EnqueueLocalStationDeviceSettings(db, tx, change.TargetId, change.Station, client);
        RecordStationMaintenance(db, tx, change, client);
        tx.Commit();
    }

    /// <summary>
    /// Shared recording step that needs a caller-owned transaction. A second call with the same
    /// operation id and the same payload hash returns without writing; a different hash is a
    /// conflict.
    /// </summary>
    static void RecordStationMaintenance(
        SqliteConnection db,
        SqliteTransaction tx,
        StationMaintenance change,
        string client)
    {
        var envelope = CatalogQueueRules.Create(client, change);
        CatalogQueueRules.Validate(envelope);
        var existingHash = Scalar(db, tx,
            "SELECT payload_hash FROM catalog_outbox WHERE operation_id=$id",
            ("$id", change.OperationId.ToString()));
        if (existingHash is not null)
        {
            if (!Equals(existingHash, envelope.PayloadHash))
                throw new SaleConflictException("The saved maintenance operation changed.");
            return;
        }
        // Picks the catalog item that this change locks: the zero-price item, else SubjectId for
        // MoveItem, else ParentItemId for AddModifierItem, else 0. For example, a MoveItem with
        // SubjectId 42 and no zero price gives 42, while any other restaurant action gives 0 and
        // skips the per-item check below.
        var itemId = change.ZeroPrice?.ItemId ??
            (change.RestaurantCatalog?.Action == RestaurantCatalogAction.MoveItem
                ? change.RestaurantCatalog.SubjectId
                : change.RestaurantCatalog?.Action == RestaurantCatalogAction.AddModifierItem
                    ? change.RestaurantCatalog.ParentItemId
                    : 0);
        var restaurantPlacement = change.RestaurantCatalog;
        // Only one unsettled restaurant catalog change is allowed per QueueKey, found by reading
        // the key from the stored envelope JSON.
        if (restaurantPlacement is not null && Scalar(db, tx,
            @"SELECT 1 FROM catalog_outbox WHERE state NOT IN ('Committed','Ignored')
AND json_extract(payload,'$.Maintenance.RestaurantCatalog.QueueKey')=$key",
            ("$key", restaurantPlacement.QueueKey)) is not null)
            throw new SaleConflictException(
                "This restaurant destination already has a saved change awaiting synchronization.");
        if (change.DeviceSettings is not null)
        {
            // Finds an earlier device edit for the same target and station that is not yet applied
            // and whose outbox row is not in Review or Ignored.
            var existing = Scalar(db, tx,
                @"SELECT q.payload FROM station_device_edit d
JOIN catalog_outbox q ON q.operation_id=d.operation_id
WHERE d.target_id=$target AND d.station=$station AND d.applied=0
AND q.state NOT IN ('Review','Ignored')",
                ("$target", change.TargetId), ("$station", change.Station)) as string;
            if (existing is not null)
            {
                var previous = JsonSerializer.Deserialize<CatalogQueueEnvelope>(existing) ??
                    throw new InvalidDataException("Invalid saved device settings.");
                CatalogQueueRules.Validate(previous);
                if (previous.TargetId != change.TargetId || previous.Station != change.Station ||
                    previous.Maintenance?.DeviceSettings is not { } queuedSettings)
                    throw new InvalidDataException("Saved device settings identity mismatch.");
                // Every setting in the earlier queued edit must also appear in the new request,
                // either unchanged or with its Before value equal to the earlier Desired value, so
                // a correction builds on the queued value instead of silently dropping it.
                foreach (var (name, value) in queuedSettings.Changes)
                    if (!change.DeviceSettings.Changes.TryGetValue(name, out var requested) ||
                        requested != value &&
                        !StationDeviceSettings.Same(name, value.Desired, requested.Before))
                        throw new SaleConflictException(
                            "Saved device settings changed. Reload before saving this correction.");
            }
            // The upsert points the target and station at the newest operation and resets applied,
            // leaving one tracked edit per pair.
            Execute(db, tx,
                @"INSERT INTO station_device_edit(target_id,station,operation_id,applied) VALUES($target,$station,$id,0)
ON CONFLICT(target_id,station) DO UPDATE SET operation_id=excluded.operation_id,applied=0",
                ("$target", change.TargetId), ("$station", change.Station),
                ("$id", change.OperationId.ToString()));
        }
        // Each item may have only one outbox entry that is neither Committed nor Ignored; an
        // itemId of 0 is never checked.
        if (itemId > 0 && Scalar(db, tx,
            "SELECT 1 FROM catalog_outbox WHERE item_id=$item AND state NOT IN ('Committed','Ignored')",
            ("$item", itemId)) is not null)
            throw new SaleConflictException(
                "This item already has queued maintenance awaiting confirmation.");
        // The sync order entry and the outbox row are written in the same transaction, so neither
        // can exist without the other after commit.
        EnqueueSyncOrder(db, tx, "Catalog", change.OperationId);
        Execute(db, tx,
            @"INSERT INTO catalog_outbox(operation_id,client_id,item_id,payload,payload_hash)
VALUES($id,$client,$item,$payload,$hash)",
            ("$id", change.OperationId.ToString()), ("$client", client),
            ("$item", itemId), ("$payload", JsonSerializer.Serialize(envelope)),
            ("$hash", envelope.PayloadHash));
    }

    /// <summary>
    /// One sign list row per target and station, with the revision used for optimistic concurrency
    /// and a hash of the JSON payload.
    /// </summary>
    static void InitializeCatalogSigns(SqliteConnection db) => Execute(db, null, """
CREATE TABLE IF NOT EXISTS catalog_sign_book (
  target TEXT NOT NULL, station INTEGER NOT NULL, revision INTEGER NOT NULL,
  payload TEXT NOT NULL, content_hash TEXT NOT NULL, PRIMARY KEY(target,station));
""");

    /// <summary>
    /// Creates the table if needed, so a first read returns revision 0 and an empty list, which is
    /// the state a first save must pass as before.
    /// </summary>
    public CatalogSignBook ReadCatalogSigns(string target, int station)
    {
        using var db = Open();
        InitializeCatalogSigns(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT revision,payload,content_hash FROM catalog_sign_book WHERE target=$target AND station=$station";
        cmd.Parameters.AddWithValue("$target", target);
        cmd.Parameters.AddWithValue("$station", station);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            return new CatalogSignBook(0, Array.Empty<CatalogSign>());
        var stored = reader.GetString(1);
        // A hash mismatch means the stored payload cannot be trusted, so the read fails instead of
        // returning partial data.
        if (ContentHash(stored) != reader.GetString(2))
            throw new InvalidDataException("The saved sign list could not be verified.");
        var signs = JsonSerializer.Deserialize<CatalogSign[]>(stored) ??
            throw new InvalidDataException("The saved sign list is missing.");
        // Signs are normalized again on read, so callers see the same shape that SaveCatalogSigns
        // returns.
        return new CatalogSignBook(reader.GetInt32(0),
            signs.Select(CatalogSignRules.Normalize).ToArray());
    }

    /// <summary>
    /// Saves only when the stored revision still equals before.Revision, then stores the normalized
    /// list at the next revision and returns it.
    /// </summary>
    public CatalogSignBook SaveCatalogSigns(
        string target, int station, int cashier, CatalogSignBook before,
        IReadOnlyList<CatalogSign> signs)
    {
        // Limits the list to 1000 signs with distinct ids; this is checked before any database
        // work.
        if (signs.Count > 1000 || signs.Select(x => x.Id).Distinct().Count() != signs.Count)
            throw new ArgumentException("The sign list is too large or contains repeated identities.");
        var normalized = signs.Select(CatalogSignRules.Normalize).ToArray();
        var payload = JsonSerializer.Serialize(normalized);
        using var db = Open();
        InitializeCatalogSigns(db);
        using var tx = db.BeginTransaction();
        RequireCommercialStation(db, tx, target, station);
        RequireCommercialCashier(db, tx, station, cashier);
        var current = Scalar(db, tx,
            "SELECT revision FROM catalog_sign_book WHERE target=$target AND station=$station",
            ("$target", target), ("$station", station));
        // A missing row counts as revision 0. For example, stored revision 3 with before.Revision
        // 3 saves revision 4, while before.Revision 2 throws a conflict and writes nothing.
        var revision = current is null ? 0 : Convert.ToInt32(current);
        if (revision != before.Revision)
            throw new SaleConflictException("The sign list changed. Reopen it before saving another edit.");
        var saved = checked(before.Revision + 1);
        Execute(db, tx,
            "INSERT INTO catalog_sign_book VALUES($target,$station,$revision,$payload,$hash) ON CONFLICT(target,station) DO UPDATE SET revision=excluded.revision,payload=excluded.payload,content_hash=excluded.content_hash",
            ("$target", target), ("$station", station), ("$revision", saved),
            ("$payload", payload), ("$hash", ContentHash(payload)));
        tx.Commit();
        return new CatalogSignBook(saved, normalized);
    }

    /// <summary>
    /// The partial unique index allows at most one state 0 (pending) row per station and field,
    /// backing at the database level the check made while recording.
    /// </summary>
    static void InitializeCatalogClassification(SqliteConnection db) => Execute(db, null, """
CREATE TABLE IF NOT EXISTS catalog_classification_create (
  id TEXT PRIMARY KEY,station INTEGER NOT NULL,cashier INTEGER NOT NULL,field TEXT NOT NULL,
  state INTEGER NOT NULL,payload TEXT NOT NULL,content_hash TEXT NOT NULL,created_ticks INTEGER NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS catalog_classification_pending
  ON catalog_classification_create(station,field) WHERE state=0;
""");

    /// <summary>
    /// Records a new classification request once per operation id and returns the stored form.
    /// </summary>
    public CatalogClassificationOperation RecordCatalogClassification(
        CatalogClassificationOperation operation)
    {
        operation.Validate();
        if (operation.Completed || operation.AssignedId.HasValue)
            throw new ArgumentException("Only a new request can be recorded.");
        using var db = Open();
        InitializeCatalogClassification(db);
        using var tx = db.BeginTransaction();
        RequireCommercialStation(db, tx, operation.TargetId, operation.Station);
        RequireCommercialCashier(db, tx, operation.Station, operation.Cashier);
        // A retry with the same id is compared after clearing the completion fields, so resending
        // a request that has since been confirmed returns the completed record instead of failing.
        var existing = ReadCatalogClassification(db, tx, "id=$value", operation.OperationId.ToString());
        if (existing is not null)
        {
            if (existing with { Completed = false, AssignedId = null } != operation)
                throw new SaleConflictException("This classification request was already recorded with other details.");
            tx.Commit();
            return existing;
        }
        // A different pending request for the same station and field must be completed before
        // another is recorded.
        if (Scalar(db, tx, "SELECT 1 FROM catalog_classification_create WHERE station=$station AND field=$field AND state=0",
            ("$station", operation.Station), ("$field", operation.Field)) is not null)
            throw new SaleConflictException("Finish the saved classification request before creating another record here.");
        var payload = JsonSerializer.Serialize(operation);
        Execute(db, tx,
            "INSERT INTO catalog_classification_create VALUES($id,$station,$cashier,$field,0,$payload,$hash,$ticks)",
            ("$id", operation.OperationId.ToString()), ("$station", operation.Station),
            ("$cashier", operation.Cashier), ("$field", operation.Field),
            ("$payload", payload), ("$hash", ContentHash(payload)),
            ("$ticks", DateTimeOffset.UtcNow.UtcTicks));
        tx.Commit();
        return operation;
    }

    /// <summary>
    /// Checks sqlite_master first, so this read never creates the table and returns null when no
    /// request was ever recorded.
    /// </summary>
    public CatalogClassificationOperation? ReadPendingCatalogClassification(int station, string field)
    {
        using var db = Open();
        if (Scalar(db, null,
            "SELECT 1 FROM sqlite_master WHERE type='table' AND name='catalog_classification_create'") is null) return null;
        return ReadCatalogClassification(db, null,
            "station=$value AND field=$field AND state=0", station, field);
    }

    /// <summary>
    /// Marks a request completed (state 1) with the server's number. Repeating with the same number
    /// rewrites identical values; a different number than one already stored is a conflict.
    /// </summary>
    public CatalogClassificationOperation CompleteCatalogClassification(
        Guid id, int assignedId)
    {
        if (assignedId <= 0) throw new ArgumentException(
            "The confirmed classification number is invalid.");
        using var db = Open();
        using var tx = db.BeginTransaction();
        var current = ReadCatalogClassification(db, tx, "id=$value", id.ToString()) ??
            throw new SaleConflictException("The original classification request is missing.");
        if (current.AssignedId is { } previous && previous != assignedId)
            throw new SaleConflictException("The classification was confirmed with another code.");
        var completed = current with { Completed = true, AssignedId = assignedId };
        completed.Validate();
        var payload = JsonSerializer.Serialize(completed);
        Execute(db, tx,
            "UPDATE catalog_classification_create SET state=1,payload=$payload,content_hash=$hash WHERE id=$id",
            ("$payload", payload), ("$hash", ContentHash(payload)),
            ("$id", id.ToString()));
        tx.Commit();
        return completed;
    }

    /// <summary>
    /// The predicate text is placed into the SQL while values are bound as $value and, when a field
    /// is given, $field. LIMIT 2 lets a second matching row be detected and rejected.
    /// </summary>
    static CatalogClassificationOperation? ReadCatalogClassification(
        SqliteConnection db, SqliteTransaction? tx, string predicate, object value,
        string? field = null)
    {
        using var cmd = Command(
            db,
            tx,
            "SELECT id,station,cashier,field,state,payload,content_hash FROM catalog_classification_create WHERE "
            + predicate + " LIMIT 2",
            field is null ? [("$value", value)] : [("$value", value), ("$field", field)]);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        var stored = reader.GetString(5);
        if (ContentHash(stored) != reader.GetString(6))
            throw new InvalidDataException("The saved classification request cannot be verified.");
        var operation = JsonSerializer.Deserialize<CatalogClassificationOperation>(stored) ??
            throw new InvalidDataException("The classification request is empty.");
        operation.Validate();
        // Each column must agree with the payload, and the state column must be 1 exactly when the
        // payload says Completed; any difference or a second row is treated as corrupt data.
        if (operation.OperationId.ToString() != reader.GetString(0)
            || operation.Station != reader.GetInt32(1) || operation.Cashier != reader.GetInt32(2)
            || operation.Field != reader.GetString(3)
            || (operation.Completed ? 1 : 0) != reader.GetInt32(4) || reader.Read())
            throw new InvalidDataException("The classification request has an inconsistent identity.");
        return operation;
    }
}
