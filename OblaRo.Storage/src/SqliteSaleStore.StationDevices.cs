/*
 * Stores kitchen display routing and locally saved station device settings in SQLite. A station's
 * destination binding decides whether CaptureKitchenSource queues a sale as a hashed JSON row in
 * kitchen_display_source with state Pending. That capture runs inside the caller's transaction
 * under a savepoint, so a failure rolls back only the capture and parks the payload in
 * kitchen_display_capture_review. RecoverKitchenCaptures later reinserts parked payloads. Delivery
 * outcomes move Pending rows on and append to kitchen_display_history. Local device settings are
 * append-only rows keyed by operation id and checked by content hash when read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using OblaRo.Core;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore
{
    /// <summary>
    /// A null destination becomes an empty string, which disables capture for the station, because
    /// ReadKitchenDisplayDestination maps '' to null and capture skips blank destinations.
    /// </summary>
    public void SetKitchenDisplayDestination(int station, string destinationId)
    {
        if (station <= 0) throw new ArgumentOutOfRangeException(nameof(station));
        destinationId ??= string.Empty;
        if (destinationId.Length > 160 || destinationId.Any(char.IsControl)) throw new ArgumentException("Invalid kitchen display destination.");
        using var db = Open();
        using var tx = db.BeginTransaction();
        // Saving the same destination again commits without touching enabled_ticks, so operations
        // that already qualified stay eligible.
        if (Scalar(db,tx,"SELECT destination_id FROM kitchen_display_binding WHERE station=$station",("$station",station)) is string existing && existing == destinationId)
        { tx.Commit(); return; }
        // On a new or changed destination, enabled_ticks is reset to now, and capture ignores
        // operations that occurred earlier: with enabled_ticks 500, a sale at tick 480 is skipped.
        Execute(db,tx,"INSERT INTO kitchen_display_binding(station,destination_id,enabled_ticks) VALUES($station,$destination,$at)\nON CONFLICT(station) DO UPDATE SET destination_id=$destination,enabled_ticks=$at",
            ("$station",station),("$destination",destinationId),("$at",DateTimeOffset.UtcNow.UtcTicks));
        tx.Commit();
    }
    public string? ReadKitchenDisplayDestination(int station)
    {
        using var db = Open();
        // NULLIF makes a cleared binding read as null, the same as a station with no row.
        return Scalar(db,null,"SELECT NULLIF(destination_id,'') FROM kitchen_display_binding WHERE station=$station",("$station",station)) as string;
    }
    /// <summary>
    /// Needs the caller's open transaction, and every path closes the kitchen_display_capture
    /// savepoint so that transaction stays usable. The row id is source and operationId joined by
    /// '/', so a repeat capture with identical contents returns without writing, while differing
    /// contents throw and are handled in the catch below.
    /// </summary>
    private static void CaptureKitchenSource(SqliteConnection db, SqliteTransaction tx, SaleSnapshot snapshot,
        string source, string operationId, string orderNumber, bool paid, DateTimeOffset occurredAt)
    {
        var id = $"{source}/{operationId}";
        string? recoverablePayload = null;
        Execute(db,tx,"SAVEPOINT kitchen_display_capture");
        try
        {
        // Only lines with Borrador 0 that route to kitchen or bar count; a
        // KitchenDisplayKitchen/Bar value overrides the plain Kitchen/Bar flag.
        if (!snapshot.Lines.Any(x => x.Borrador == 0 && ((x.KitchenDisplayKitchen ?? x.Kitchen) == 1 || (x.KitchenDisplayBar ?? x.Bar) == 1)))
        { Execute(db,tx,"RELEASE SAVEPOINT kitchen_display_capture"); return; }
        var existing = Scalar(db,tx,"SELECT payload FROM kitchen_display_source WHERE id=$id",("$id",id)) as string;
        if (existing is not null)
        {
            var saved = JsonSerializer.Deserialize<KitchenDisplaySource>(existing) ?? throw new InvalidDataException("The kitchen source is missing.");
            // Snapshots are compared by their whole serialized JSON. This throw happens before
            // recoverablePayload is set, so the catch records only a paid-work review and parks no
            // payload.
            if (saved.OperationId != operationId || saved.Paid != paid || saved.Source != source || JsonSerializer.Serialize(saved.Snapshot)!=JsonSerializer.Serialize(snapshot))
                throw new InvalidDataException("The kitchen operation already has different saved contents.");
            Execute(db,tx,"RELEASE SAVEPOINT kitchen_display_capture"); return;
        }
        string destination; long enabled;
        using (var binding = Command(db,tx,"SELECT destination_id,enabled_ticks FROM kitchen_display_binding WHERE station=$station",
            ("$station",snapshot.Header.Station)))
        using (var bindingReader = binding.ExecuteReader())
        {
            // With no binding row for the station nothing is captured; the reader is closed before
            // the release statement runs on the same connection.
            if (!bindingReader.Read()) { bindingReader.Close(); Execute(db,tx,"RELEASE SAVEPOINT kitchen_display_capture"); return; }
            destination = bindingReader.GetString(0); enabled = bindingReader.GetInt64(1);
        }
        // Example: binding enabled at tick 1000 and occurredAt at tick 900 gives 900 < 1000, so
        // the sale is not sent.
        if (string.IsNullOrWhiteSpace(destination) || occurredAt.UtcTicks < enabled) { Execute(db,tx,"RELEASE SAVEPOINT kitchen_display_capture"); return; }

        IReadOnlyList<Guid>? sentOnOther = null;
        // For restaurant sales, line groups already sent to the kitchen under a different order
        // are left out so the preparation is not repeated.
        if (source=="Restaurant" && snapshot.Header.Restaurant is not null)
        {
            // The current order id comes from the first present value of guest payment group
            // origin, kitchen origin, order id, then sale id. It must parse to a non-empty Guid.
            var currentOrderText = snapshot.Header.GuestPaymentGroup?.OriginOrderId
                ?? snapshot.Header.RestaurantKitchenOrigin?.OrderId
                ?? snapshot.Header.Order?.Id.ToString()
                ?? snapshot.Header.SaleId.ToString();
            if (!Guid.TryParse(currentOrderText, out var currentOrder) || currentOrder == Guid.Empty)
                throw new InvalidDataException("Restaurant kitchen order identity is missing.");
            var origins = ReadRestaurantKitchenSendOrigins(db,tx,snapshot.Header.Station,snapshot.Lines.Select(x=>x.LineId));
            var excluded = new HashSet<Guid>();
            foreach (var line in snapshot.Lines.Where(x=>x.Borrador==0 && x.ModifierParentId==Guid.Empty))
            {
                var group = RestaurantRules.Group(snapshot, line.LineId);
                // If any line in a group has a send origin belonging to another order, every line
                // of that group is excluded.
                if (group.Any(id => origins.TryGetValue(id, out var ids) && ids.Any(order => order != currentOrder))) excluded.UnionWith(group);
            }
            if (excluded.Count > 0)
            {
                // Sorting gives the excluded ids a stable order in the serialized payload.
                sentOnOther = excluded.Order().ToArray();
                // When no remaining non-draft line routes to kitchen or bar, an AlreadySent
                // history entry is written instead of a source row.
                if (!snapshot.Lines.Any(x => !excluded.Contains(x.LineId) && x.Borrador==0 && ((x.KitchenDisplayKitchen ?? x.Kitchen)==1 || (x.KitchenDisplayBar ?? x.Bar)==1)))
                {
                    SaveKitchenHistory(db,tx,id,"AlreadySent","Billing transfer retained the original kitchen preparation; no duplicate sent.");
                    Execute(db,tx,"RELEASE SAVEPOINT kitchen_display_capture"); return;
                }
            }
        }
        var state=snapshot.Header.GuestPaymentGroup;
        // Payment state is looked up only when the sale belongs to a guest payment group;
        // otherwise it is null.
        string? paymentState=state is null ? null : GuestGroupKitchenPaymentState(db,tx,snapshot,state);
        var payload = JsonSerializer.Serialize(new KitchenDisplaySource(id,destination,source,operationId,
            snapshot.Header.GuestPaymentGroup?.OriginOrderNumber ?? orderNumber,snapshot,paid,occurredAt)
        {KitchenPaymentState=paymentState,SentOnOtherOrders=sentOnOther});
        // From here on a failure can park this exact payload for recovery; earlier failures have
        // nothing to park.
        recoverablePayload = payload;
        var hash = ContentHash(payload); var now = DateTimeOffset.UtcNow.ToString("O");
        // INSERT OR IGNORE keeps any row already stored under this id rather than overwriting it.
        Execute(db,tx,"INSERT OR IGNORE INTO kitchen_display_source(id,station,destination_id,source_name,operation_id,payload,payload_hash,state,next_attempt_at,created_at)\nVALUES($id,$station,$destination,$source,$operation,$payload,$hash,'Pending',$at,$at)",
            ("$id",id),("$station",snapshot.Header.Station),("$destination",destination),("$source",source),("$operation",operationId),("$payload",payload),("$hash",hash),("$at",now));
        Execute(db,tx,"RELEASE SAVEPOINT kitchen_display_capture");
        }
        catch (Exception ex) when (ex is SqliteException or InvalidDataException or JsonException or NotSupportedException)
        {
            // Payment/archive evidence is authoritative: do not require the optional kitchen display to commit.
            // Evidence-only capture failures are durably retained and moved into the kitchen recovery lane.
            Execute(db, tx, "ROLLBACK TO SAVEPOINT kitchen_display_capture");
            Execute(db, tx, "RELEASE SAVEPOINT kitchen_display_capture"); // savepoint must be explicitly closed for the outer transaction to stay valid
            if (recoverablePayload is not null)
            {
                var now = DateTimeOffset.UtcNow.ToString("O");
                // Recovery is first tried 10 seconds later; OR IGNORE keeps the payload parked
                // first for an id.
                Execute(db,tx,"INSERT OR IGNORE INTO kitchen_display_capture_review(source_id,payload,payload_hash,state,next_attempt_at,created_at)\nVALUES($id,$payload,$hash,'Pending',$next,$at)",
                    ("$id",id),("$payload",recoverablePayload),("$hash",ContentHash(recoverablePayload)),("$next",DateTimeOffset.UtcNow.AddSeconds(10).ToString("O")),("$at",now));
            }
            // Every caught failure is logged as paid-work review, and the exception is not
            // rethrown, so the outer payment transaction can still commit.
            SavePaidWorkReview(db,tx,"Kitchen capture",operationId,snapshot.Header.SaleId.ToString(),ex);
        }
    }
    /// <summary>
    /// Takes at most 25 due Pending review rows, oldest first. All rows are read into memory before
    /// any writes, so the reader is closed by then. Each row gets its own savepoint, so one failure
    /// does not undo the others.
    /// </summary>
    private static void RecoverKitchenCaptures(SqliteConnection db, SqliteTransaction tx)
    {
        var rows=new List<(string Id,string Payload,string Hash)>();
        using (var command=Command(db,tx,"SELECT source_id,payload,payload_hash FROM kitchen_display_capture_review\n" +
            "WHERE state='Pending' AND next_attempt_at<=$at ORDER BY created_at LIMIT 25",("$at",DateTimeOffset.UtcNow.ToString("O"))))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) rows.Add((reader.GetString(0),reader.GetString(1),reader.GetString(2)));
        foreach (var row in rows)
        {
            Execute(db, tx, "SAVEPOINT recover_kitchen_capture");
            try
            {
                // The hash and id checks confirm the parked payload is unchanged and belongs to
                // the row it was stored under.
                if (ContentHash(row.Payload)!=row.Hash) throw new InvalidDataException("Kitchen recovery evidence changed.");
                var source=JsonSerializer.Deserialize<KitchenDisplaySource>(row.Payload)??throw new InvalidDataException("Kitchen recovery evidence is missing.");
                if (source.Id!=row.Id) throw new InvalidDataException("Kitchen recovery identity changed.");
                var existingHash=Scalar(db,tx,"SELECT payload_hash FROM kitchen_display_source WHERE id=$id",("$id",row.Id)) as string;
                // A source row with the same hash counts as already restored: the insert below is
                // ignored and the review row is still marked Restored.
                if (existingHash is not null && existingHash!=row.Hash) throw new InvalidDataException("Kitchen recovery has different original contents.");
                var now=DateTimeOffset.UtcNow.ToString("O");
                Execute(db, tx, "INSERT OR IGNORE INTO kitchen_display_source(id,station,destination_id,source_name,operation_id,payload,payload_hash,state,next_attempt_at,created_at)\n" +
                    "VALUES($id,$station,$destination,$source,$operation,$payload,$hash,'Pending',$at,$at)",
                    ("$id",row.Id),("$station",source.Snapshot.Header.Station),("$destination",source.DestinationId),("$source",source.Source),("$operation",source.OperationId),("$payload",row.Payload),("$hash",row.Hash),("$at",now));
                Execute(db, tx, "UPDATE kitchen_display_capture_review SET state='Restored' WHERE source_id=$id",("$id",row.Id));
                SaveKitchenHistory(db, tx, row.Id, "Pending", "Original kitchen capture restored for automatic delivery.");
                Execute(db, tx, "RELEASE SAVEPOINT recover_kitchen_capture");
            }
            catch (Exception ex) when (ex is SqliteException or JsonException or InvalidDataException or NotSupportedException)
            {
                Execute(db, tx, "ROLLBACK TO SAVEPOINT recover_kitchen_capture");
                Execute(db, tx, "RELEASE SAVEPOINT recover_kitchen_capture");
                // SQLite errors stay Pending and are retried after 30 seconds. Data or JSON errors
                // become Review, and the Pending-only select never picks those up again.
                var terminal = ex is not SqliteException;
                Execute(db,tx,"UPDATE kitchen_display_capture_review SET state=$state,next_attempt_at=$next WHERE source_id=$id",
                    ("$id",row.Id),("$state",terminal?"Review":"Pending"),("$next",DateTimeOffset.UtcNow.AddSeconds(30).ToString("O")));
                    SaveKitchenHistory(db, tx, row.Id, terminal?"Review":"Pending", "Original kitchen capture could not be restored; original evidence retained.");
            }
        }
    }
    /// <summary>
    /// Only a Pending row changes state. Unknown ids or rows already completed or in review commit
    /// without writing history.
    /// </summary>
    public void CompleteKitchenSource(string id)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        if (Execute(db,tx,"UPDATE kitchen_display_source SET state='Completed',completed_at=$at WHERE id=$id AND state='Pending'",
            ("$id",id),("$at",DateTimeOffset.UtcNow.ToString("O")))==1)
            SaveKitchenHistory(db,tx,id,"Completed","Kitchen display durably accepted the original submission.");
        tx.Commit();
    }
    public void RecordKitchenSourceFailure(string id, string reason, bool terminal = false)
    {
        // A null reason gets a default message; control characters are dropped and at most 300
        // characters are kept.
        reason = new string((reason ?? "Kitchen connection is unavailable.").Where(c => !char.IsControl(c)).Take(300).ToArray());
        using var db = Open(); using var tx = db.BeginTransaction();
        // A non-terminal failure keeps the row Pending and pushes its next attempt 10 seconds out;
        // a terminal failure moves it to Review.
        if (Execute(db,tx,"UPDATE kitchen_display_source SET state=$state,next_attempt_at=$next WHERE id=$id AND state='Pending'",
            ("$id",id),("$state",terminal?"Review":"Pending"),
            ("$next",DateTimeOffset.UtcNow.AddSeconds(10).ToString("O")))==1)
            SaveKitchenHistory(db,tx,id,terminal?"Review":"Pending",reason);
        tx.Commit();
    }
    /// <summary>
    /// Each call appends a new history row, so history is a log of outcomes, not a current state.
    /// </summary>
    private static void SaveKitchenHistory(SqliteConnection db, SqliteTransaction tx, string id, string outcome, string reason)
        => Execute(db,tx,"INSERT INTO kitchen_display_history(source_id,outcome,reason,occurred_at) VALUES($id,$outcome,$reason,$at)",
            ("$id",id),("$outcome",outcome),("$reason",reason),("$at",DateTimeOffset.UtcNow.ToString("O")));

    /// <summary>
    /// Rows are never updated here: sequence orders saves for each target and station, operation_id
    /// is unique per save, and the index serves the latest-row lookup.
    /// </summary>
    private static void InitializeLocalStationDevices(SqliteConnection db) => Execute(db,null,
        @"CREATE TABLE IF NOT EXISTS station_device_local_save (
  sequence INTEGER PRIMARY KEY AUTOINCREMENT,operation_id TEXT NOT NULL UNIQUE,
  target_id TEXT NOT NULL DEFAULT '',station INTEGER NOT NULL DEFAULT 0,
  payload TEXT NOT NULL DEFAULT '',payload_hash TEXT NOT NULL DEFAULT '',
  state TEXT NOT NULL DEFAULT 'WaitingForPairing',client_id TEXT NOT NULL DEFAULT '',
  applied INTEGER NOT NULL DEFAULT 0);
CREATE INDEX IF NOT EXISTS ix_station_device_local ON station_device_local_save(target_id,station,sequence);");
    /// <summary>
    /// Rejects stored JSON whose hash differs, and checks the operation's validity, expected id,
    /// target and station. The device change must also match and validate against the snapshot.
    /// </summary>
    private static LocalDevicePayload ReadLocalDevicePayload(string json,string hash,string target,int station,
        Guid? expected=null)
    {
        if (ContentHash(json) != hash) throw new InvalidDataException("Local station settings content changed.");
        var result=JsonSerializer.Deserialize<LocalDevicePayload>(json)??throw new InvalidDataException("Local station settings are missing.");
        result.Operation.Validate();
        if (expected is not null && result.Operation.OperationId!=expected)
            throw new InvalidDataException("The local station operation identity changed.");
        if (result.Operation.TargetId!=target || result.Operation.Station!=station ||
            result.Snapshot.Station!=station || result.Operation.DeviceSettings is not {} change || !change.Matches(result.Snapshot))
            throw new InvalidDataException("Local station settings identity mismatch.");
        result.Snapshot.ValidateChangedDevices(change);
        return result;
    }
    /// <summary>
    /// Validates the change against the snapshot and caps the serialized JSON at 65,536 UTF-16
    /// characters before opening the database.
    /// </summary>
    public void SaveLocalStationDeviceSettings(StationMaintenance operation,StationDeviceSnapshot snapshot)
    {
        operation.Validate();
        if (operation.DeviceSettings is not {} change || operation.Station!=snapshot.Station || !change.Matches(snapshot))
            throw new ArgumentException("The local settings do not match the selected station change.");
        snapshot.ValidateChangedDevices(change);
        var payload=JsonSerializer.Serialize(new LocalDevicePayload(operation,snapshot));
        if (payload.Length>64*1024) throw new ArgumentException("The local station settings are too large.");

        using var db=Open(); using var tx=db.BeginTransaction();
        // Retrying the same operation id with identical contents is a no-op; different contents
        // throw SaleConflictException.
        if (Scalar(db,tx,"SELECT payload_hash FROM station_device_local_save WHERE operation_id=$id",("$id",operation.OperationId.ToString())) is {} existing)
        {
            if (!Equals(existing,ContentHash(payload))) throw new SaleConflictException("The saved station operation changed.");
            tx.Commit();return;
        }
        // Existing contents must still be the idle state this operation was prepared from.
        using(var scan=Command(db,tx,"SELECT payload,payload_hash,applied FROM station_device_local_save WHERE target_id=$target AND station=$station ORDER BY sequence DESC LIMIT 1",
            ("$target",operation.TargetId),("$station",operation.Station)))
        using(var row=scan.ExecuteReader()) if(row.Read() && row.GetInt32(2)==0)
            change.CheckBefore(ReadLocalDevicePayload(row.GetString(0),row.GetString(1),operation.TargetId,operation.Station).Snapshot);
        // The CheckBefore above runs only when the latest row for this target and station has
        // applied 0. With no earlier row, or an applied one, the insert proceeds unchecked. New
        // rows start as WaitingForPairing with applied 0.
        Execute(db,tx,"INSERT INTO station_device_local_save(operation_id,target_id,station,payload,payload_hash) VALUES($id,$target,$station,$payload,$hash)",
            ("$id",operation.OperationId.ToString()),("$target",operation.TargetId),("$station",operation.Station),
            ("$payload",payload),("$hash",ContentHash(payload)));
        tx.Commit();
    }
}
