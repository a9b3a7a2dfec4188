/*
 * Keeps named (held) orders and locally saved station device settings in SQLite. Saving stores the
 * working sale as a named_order row in the Saved state and replaces the working sale with an empty
 * one. Opening or recalling marks a saved order Editing and owned by the working sale, and
 * appending merges the working sale into a saved order. Each order action runs in one transaction:
 * it first looks for a logged result under a key built from sale id, revision and action, then
 * checks the caller's snapshot against the stored active sale, and finally logs its result so a
 * retry gets the same answer.
 */
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using OblaRo.Core;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore : IAccountPaymentJournal, ICatalogItemJournal, ICommercialCloseoutOutbox, ICommercialRegisterJournal, ISaleArchiveStore, ISaleStore, ISuspendedSaleStore, IRegisterJournalReader, ICompletedSaleReader, ISaleAuditReader, ISaleFinalizationReader, INamedOrderStore, ILocalCashOutStore, ILocalReceiptReturnStore, IPracticeRegisterStore, ICommercialDeferredCloses, ICommercialDeferredDetails, ICommercialSaleJournal, ICommercialDeferredReceipts, IEwicHistoryReader,
    IKioskDailyOrderNumbers, INamedKitchenOrderStore, ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal, ICommercialPaymentCorrectionStore, ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal, IRestaurantSaleStore,
    IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore, IRestaurantSplitStore, ICommercialSaleOutbox
{
    /// <summary>
    /// Returns the newest local save (highest sequence) for the target and station, or null when
    /// there is none. A row in the Queued state reports the state of its catalog_outbox operation
    /// instead of its own; a Queued row with no outbox row is treated as corrupt data. Applied is
    /// true for any nonzero stored value.
    /// </summary>
    public LocalStationDeviceSave? ReadLocalStationDeviceSettings(string target, int station)
    {
        using var db = Open();
        using var read = Command(db, null, """
            SELECT l.payload,l.payload_hash,l.state,l.applied,q.state,l.operation_id FROM station_device_local_save l
            LEFT JOIN catalog_outbox q ON q.operation_id=l.operation_id
            WHERE l.target_id=$target AND l.station=$station ORDER BY l.sequence DESC LIMIT 1
            """, ("$target", target), ("$station", station));
        using var rows = read.ExecuteReader();
        if (!rows.Read()) return null;
        // The stored hash, target, station and operation id are passed along with the payload, so
        // the decoded save is tied to the row it came from.
        var stored = ReadLocalDevicePayload(
            rows.GetString(0), rows.GetString(1), target, station,
            Guid.Parse(rows.GetString(5)));
        var state = rows.GetString(2);
        if (state == "Queued")
        {
            if (rows.IsDBNull(4)) throw new InvalidDataException("The bound station settings operation is missing.");
            state = rows.GetString(4);
        }
        return new(stored.Operation, stored.Snapshot, state, rows.GetInt32(3) != 0);
    }

    /// <summary>
    /// Matches the exact key names listed or any key starting with "P_", compared ordinally and so
    /// case-sensitively: "P_FONT" matches, "p_font" does not.
    /// </summary>
    private static bool ReceiptSetting(string name) => name is "PRINTERNAME" or "PRINTERLOGO" or "PRINTER" or
        "VPORT" or "PRINTCUT" or "PRINTER_KICKSTR" or "PRINTER_CUTSTR" ||
        name.StartsWith("P_", StringComparison.Ordinal);

    /// <summary>
    /// Yields a receipt device only while the newest local save is not yet applied and changes at
    /// least one receipt key; no save, an applied save, or only non-receipt changes all give null.
    /// </summary>
    public ReceiptDevice? ReadLocalStationReceiptDevice(string target, int station)
    {
        var local = ReadLocalStationDeviceSettings(target, station);
        return local is { Applied: false } &&
            local.Operation.DeviceSettings.Changes.Keys.Any(ReceiptSetting)
            ? local.Snapshot.ReceiptDevice()
            : null;
    }

    /// <summary>
    /// Returns how many waiting saves were queued. If anything throws before Commit, disposing the
    /// transaction rolls the whole batch back.
    /// </summary>
    public int EnqueueLocalStationDeviceSettings(
        string target, int station, string approvedClient)
    {
        if (!CommercialCloseoutQueueRules.IsIdentity(approvedClient))
            throw new ArgumentException("An approved client identity is required.");
        using var db = Open();
        using var tx = db.BeginTransaction();
        var queued = EnqueueLocalStationDeviceSettings(db, tx, target, station, approvedClient);
        tx.Commit();
        return queued;
    }

    /// <summary>
    /// All WaitingForPairing rows are read into a list in sequence order, and the reader is closed,
    /// before any write is issued on the same connection.
    /// </summary>
    private static int EnqueueLocalStationDeviceSettings(
        SqliteConnection db, SqliteTransaction tx, string target, int station,
        string approvedClient)
    {
        var pending = new List<LocalDevicePayload>();
        using (var read = Command(db, tx, """
            SELECT payload,payload_hash,operation_id FROM station_device_local_save
            WHERE target_id=$target AND station=$station AND state='WaitingForPairing' ORDER BY sequence
            """, ("$target", target), ("$station", station)))
        using (var rows = read.ExecuteReader())
            while (rows.Read())
                pending.Add(ReadLocalDevicePayload(
                    rows.GetString(0), rows.GetString(1), target, station, Guid.Parse(rows.GetString(2))));
        if (!CommercialCloseoutQueueRules.IsIdentity(approvedClient))
            throw new ArgumentException("An approved client identity is required.");
        foreach (var item in pending)
        {
            // An outbox entry for the operation under a different client aborts the whole batch;
            // no entry or the same client lets it proceed.
            var existingClient = Scalar(db, tx, "SELECT client_id FROM catalog_outbox WHERE operation_id=$id",
                ("$id", item.Operation.OperationId.ToString())) as string;
            if (existingClient is not null && existingClient != approvedClient)
                throw new SaleConflictException("The station operation already belongs to another client; its identity was preserved.");
            RecordStationMaintenance(db, tx, item.Operation, approvedClient);
            // The WaitingForPairing condition leaves a row alone if its state already moved on.
            Execute(db, tx, """
                UPDATE station_device_local_save SET state='Queued',client_id=$client
                WHERE operation_id=$id AND state='WaitingForPairing'
                """, ("$client", approvedClient), ("$id", item.Operation.OperationId.ToString()));
        }
        // The count is of rows read as waiting, not of rows the update changed.
        return pending.Count;
    }

    /// <summary>
    /// The partial unique index allows only one Saved or Editing order per station and name, so
    /// names of Completed or Cancelled orders can be reused. named_order_operation holds, per
    /// operation key, the request and result needed to replay an order action.
    /// </summary>
    private static void InitializeOrders(SqliteConnection db) => Execute(db, null, """
        CREATE TABLE IF NOT EXISTS named_order (
          order_id TEXT PRIMARY KEY, station INTEGER NOT NULL, name TEXT NOT NULL, version INTEGER NOT NULL,
          state TEXT NOT NULL CHECK(state IN ('Saved','Editing','Completed','Cancelled')), owner_sale_id TEXT,
          updated_ticks INTEGER NOT NULL, payload TEXT NOT NULL, summary TEXT NOT NULL);
        CREATE UNIQUE INDEX IF NOT EXISTS named_order_active_name ON named_order(station,name)
          WHERE state IN ('Saved','Editing');
        CREATE INDEX IF NOT EXISTS named_order_list ON named_order(station,state,updated_ticks);
        CREATE TABLE IF NOT EXISTS named_order_operation (
          operation_key TEXT PRIMARY KEY, arguments TEXT NOT NULL, request_payload TEXT NOT NULL,
          summary TEXT NOT NULL, current_sale_id TEXT NOT NULL);
        """);

    /// <summary>
    /// Only Saved orders are listed, so orders currently open for editing are hidden; newest first,
    /// ties broken by name. A summary that deserializes to null throws.
    /// </summary>
    public IReadOnlyList<NamedOrderSummary> ListOrders(int station)
    {
        using var db = Open();
        using var read = Command(db, null, """
            SELECT summary FROM named_order WHERE station=$station AND state='Saved'
            ORDER BY updated_ticks DESC,name
            """, ("$station", station));
        using var rows = read.ExecuteReader();
        var result = new List<NamedOrderSummary>();
        while (rows.Read()) result.Add(JsonSerializer.Deserialize<NamedOrderSummary>(rows.GetString(0))
            ?? throw new InvalidDataException("Invalid order summary."));
        return result.AsReadOnly();
    }

    /// <summary>
    /// Runs AvailableOrder's checks inside a deferred transaction so the state, version and payload
    /// come from one consistent read.
    /// </summary>
    public SaleSnapshot ReadOrder(int station, Guid id, long version)
    {
        using var db = Open();
        using var tx = db.BeginTransaction(true);
        var sale = AvailableOrder(db, tx, station, id, version);
        tx.Commit();
        return sale;
    }

    public NamedOrderResult SaveOrder(SaleSnapshot previous, string? name = null) =>
        SaveOrderCore(previous, name, false);

    public NamedOrderResult SaveOrderForKitchen(SaleSnapshot previous, string? name = null) =>
        SaveOrderCore(previous, name, true);

    /// <summary>
    /// A restaurant sale must be holdable, and one with no lines counts as a pending addition,
    /// which relaxes the line requirement. An open order keeps its stored name; otherwise the given
    /// name is normalized, with null treated as empty. The arguments become e.g. "save|Table 4" or
    /// "send|Table 4".
    /// </summary>
    private NamedOrderResult SaveOrderCore(SaleSnapshot previous, string? name, bool sendToKitchen)
    {
        if (previous.Header.Restaurant is not null)
            RestaurantRules.RequireHoldable(previous);
        var pendingAddition = previous.Header.Restaurant is not null && previous.Lines.Count == 0;
        NamedOrderRules.RequireSale(previous, !pendingAddition, previous.Header.Restaurant is not null);
        var link = previous.Header.Order;
        var resolved = link?.Name ?? NamedOrderRules.Name(name ?? "");
        if (link is not null && name is not null && NamedOrderRules.Name(name) != link.Name)
            throw new InvalidOperationException("The open order keeps its original name.");
        var action = sendToKitchen ? "send" : "save";
        var arguments = $"{action}|{resolved}";
        using var db = Open();
        using var tx = db.BeginTransaction();
        // Replay is checked before the source check because after a committed save the active sale
        // has already been replaced, so a retry would otherwise fail verification.
        var replay = ReplayOrder(db, tx, previous, action, arguments);
        if (replay is not null)
        {
            tx.Commit();
            return replay;
        }
        VerifyOrderSource(db, tx, previous);
        // An open order must still be Editing and owned by this sale; a new order must not reuse
        // the name of an active order at the station.
        if (link is not null)
            RequireOrderOwner(db, tx, previous);
        else if (Scalar(db, tx, """
                SELECT 1 FROM named_order WHERE station=$station AND name=$name AND state IN ('Saved','Editing')
                """, ("$station", previous.Header.Station), ("$name", resolved)) is not null)
            throw new InvalidOperationException("An order with this name already exists. Choose another name or add to the existing order.");
        var at = DateTimeOffset.UtcNow;
        // A new order gets a fresh id at version 1; an open order at version 3 is saved as 4.
        // checked makes version overflow throw instead of wrapping.
        var saved = link is null
            ? new NamedOrderLink(Guid.NewGuid(), resolved, at, 1)
            : link with { Version = checked(link.Version + 1) };
        var persisted = previous with { Header = previous.Header with { Order = saved } };
        var summary = NamedOrderRules.Summary(persisted, at);
        // Only a new order inserts; an open order is updated. Saving with a null owner releases
        // the order from the working sale.
        PersistOrder(db, tx, persisted, summary, "Saved", null, link is null);
        var empty = EmptyOrderCursor(db, tx, previous);
        var result = new NamedOrderResult(summary, empty);
        LogOrder(db, tx, previous, action, arguments, result);
        // Kitchen printing and capture reuse the same operation key as the logged save, linking
        // them to this one action.
        if (sendToKitchen)
            CaptureRestaurantPrint(db, tx, persisted, OrderOperationKey(previous, action));
        if (sendToKitchen) CaptureKitchenSource(db, tx, persisted, "Restaurant",
            OrderOperationKey(previous, action), saved.Reference, false, at);
        tx.Commit();
        return result;
    }

    public NamedOrderResult OpenOrder(SaleSnapshot previous, Guid id, long version) =>
        ActivateOrder(previous, id, version, false);

    public NamedOrderResult RecallOrder(SaleSnapshot previous, Guid id, long version) =>
        ActivateOrder(previous, id, version, true);

    /// <summary>
    /// Open requires an empty working sale; recall allows lines and merges the order into them.
    /// Either way the working sale must not already be an open order, since &amp;&amp; binds
    /// tighter than || in that test.
    /// </summary>
    private NamedOrderResult ActivateOrder(SaleSnapshot previous, Guid id, long version, bool append)
    {
        NamedOrderRules.RequireSale(previous, false, false);
        using var db = Open();
        using var tx = db.BeginTransaction();
        var action = append ? "recall" : "open";
        var arguments = $"{action}|{id:N}|{version}";
        var replay = ReplayOrder(db, tx, previous, action, arguments);
        if (replay is not null)
        {
            tx.Commit();
            return replay;
        }
        VerifyOrderSource(db, tx, previous);
        if (!append && previous.Lines.Count != 0 || previous.Header.Order is not null)
            throw new InvalidOperationException("Save or finish the current sale before opening an order.");
        var saved = AvailableOrder(db, tx, previous.Header.Station, id, version);
        // The order moves one version past the one the caller listed, e.g. version 2 becomes 3
        // while Editing, so a stale list entry then fails AvailableOrder.
        var link = saved.Header.Order! with { Version = checked(version + 1) };
        // Opening takes the saved lines but keeps the working sale's id, station, cashier and
        // creation time, and bumps its revision by one.
        var activating = append ? NamedOrderRules.Recall(previous, saved) : saved with
        {
            Header = saved.Header with
            {
                SaleId = previous.Header.SaleId, Station = previous.Header.Station,
                Cashier = previous.Header.Cashier, CreatedAt = previous.Header.CreatedAt,
                Revision = checked(previous.Header.Revision + 1)
            }
        };
        var next = activating with { Header = activating.Header with { Order = link } };
        var summary = NamedOrderRules.Summary(next, DateTimeOffset.UtcNow);
        // The order is marked Editing and owned by the working sale's id before the working sale
        // itself is rewritten.
        PersistOrder(db, tx, next, summary, "Editing", next.Header.SaleId, false);
        ApplySnapshot(db, tx, previous, next);
        var result = new NamedOrderResult(summary, next);
        LogOrder(db, tx, previous, action, arguments, result);
        tx.Commit();
        return result;
    }

    /// <summary>
    /// The working sale must have lines and must not itself be an open order. Here the arguments
    /// string is held in action while "append" is the action name, so the operation key ends in
    /// "/append".
    /// </summary>
    public NamedOrderResult AppendToOrder(SaleSnapshot previous, Guid id, long version)
    {
        NamedOrderRules.RequireSale(previous, true, false);
        if (previous.Header.Order is not null)
            throw new InvalidOperationException("Save the open order before adding to another order.");
        using var db = Open();
        using var tx = db.BeginTransaction();
        var action = $"append|{id:N}|{version}";
        var replay = ReplayOrder(db, tx, previous, "append", action);
        if (replay is not null)
        {
            tx.Commit();
            return replay;
        }
        VerifyOrderSource(db, tx, previous);
        var saved = AvailableOrder(db, tx, previous.Header.Station, id, version);
        // The working sale's lines are merged into the saved order, which stays Saved at the next
        // version, and the working sale is then emptied.
        var persisted = NamedOrderRules.Append(saved, previous);
        persisted = persisted with { Header = persisted.Header with
            { Order = saved.Header.Order! with { Version = checked(version + 1) } } };
        var summary = NamedOrderRules.Summary(persisted, DateTimeOffset.UtcNow);
        PersistOrder(db, tx, persisted, summary, "Saved", null, false);
        var blank = EmptyOrderCursor(db, tx, previous);
        var result = new NamedOrderResult(summary, blank);
        LogOrder(db, tx, previous, "append", action, result);
        tx.Commit();
        return result;
    }

    /// <summary>
    /// A missing row, a state other than Saved or a different version is a concurrency conflict. A
    /// payload whose own station, id or version disagrees with its row is instead reported as
    /// invalid stored data.
    /// </summary>
    private static SaleSnapshot AvailableOrder(SqliteConnection db, SqliteTransaction tx,
        int station, Guid id, long version)
    {
        using var read = Command(db, tx, """
            SELECT version,state,payload FROM named_order WHERE order_id=$id AND station=$station
            """, ("$id", id.ToString()), ("$station", station));
        using var rows = read.ExecuteReader();
        if (!rows.Read()) throw new SaleConflictException("This order is no longer available. Reopen the order list.");
        if (rows.GetString(1) != "Saved" || rows.GetInt64(0) != version)
            throw new SaleConflictException("This order changed or is already open. Reopen the order list.");
        var payload = JsonSerializer.Deserialize<SaleSnapshot>(rows.GetString(2))
            ?? throw new InvalidDataException("Invalid saved order.");
        if (payload.Header.Station != station || payload.Header.Order?.Id != id ||
            payload.Header.Order.Version != version)
            throw new InvalidDataException("The order identity does not match its stored items.");
        NamedOrderRules.RequireSale(payload, false, payload.Header.Restaurant is not null);
        return payload;
    }

    /// <summary>
    /// Compares the JSON of the stored active sale with the caller's snapshot, so any difference,
    /// revision included, is treated as a stale sale.
    /// </summary>
    private static void VerifyOrderSource(SqliteConnection db, SqliteTransaction tx, SaleSnapshot previous)
    {
        RequireCommercialMovement(db, tx, previous, previous);
        var stored = ReadActive(db, tx, previous.Header.SaleId.ToString());
        if (JsonSerializer.Serialize(stored) != JsonSerializer.Serialize(previous))
            throw new SaleConflictException("The current items changed. Reload the sale before saving an order.");
    }

    /// <summary>
    /// The order row must be owned by this sale and match its version, Editing state and name; any
    /// mismatch or missing row is a conflict.
    /// </summary>
    private static void RequireOrderOwner(SqliteConnection db, SqliteTransaction tx, SaleSnapshot sale)
    {
        var link = sale.Header.Order ?? throw new InvalidOperationException("There is no open order.");
        using var read = Command(db, tx, """
            SELECT owner_sale_id,version,state,name FROM named_order WHERE order_id=$id AND station=$station
            """, ("$id", link.Id.ToString()), ("$station", sale.Header.Station));
        using var rows = read.ExecuteReader();
        if (!rows.Read() || rows.IsDBNull(0) || rows.GetString(0) != sale.Header.SaleId.ToString() ||
            rows.GetInt64(1) != link.Version || rows.GetString(2) != "Editing" ||
            rows.GetString(3) != link.Name)
            throw new SaleConflictException("The open order changed. Reload the saved sale before continuing.");
    }

    /// <summary>
    /// Exactly one row must be written: an update that matches no row at this station throws.
    /// updated_ticks is the UTC tick count of the summary's time, and a null owner is stored as
    /// NULL.
    /// </summary>
    private static void PersistOrder(SqliteConnection db, SqliteTransaction tx, SaleSnapshot sale,
        NamedOrderSummary summary, string state, Guid? owner = null, bool created = false)
    {
        var link = sale.Header.Order ?? throw new InvalidDataException("Missing order identity.");
        var sql = created ? """
            INSERT INTO named_order(order_id,station,name,version,state,owner_sale_id,updated_ticks,payload,summary)
            VALUES($id,$station,$name,$version,$state,$owner,$at,$payload,$summary)
            """ : """
            UPDATE named_order SET name=$name,version=$version,state=$state,owner_sale_id=$owner,
            updated_ticks=$at,payload=$payload,summary=$summary WHERE order_id=$id AND station=$station
            """;
        if (Execute(db, tx, sql, ("$id", link.Id.ToString()),
                ("$station", sale.Header.Station), ("$name", link.Name), ("$version", link.Version),
                ("$state", state), ("$owner", owner?.ToString() ?? (object)DBNull.Value),
                ("$at", summary.UpdatedAt.UtcDateTime.Ticks),
                ("$payload", JsonSerializer.Serialize(sale)), ("$summary", JsonSerializer.Serialize(summary))) != 1)
            throw new SaleConflictException("Unable to save the complete order. The current items were preserved.");
    }

    /// <summary>
    /// Builds a fresh sale for the same station, cashier and taxes, carrying over ValueFeeC, then
    /// deletes the old sale's lines and header and inserts the new header in its place.
    /// </summary>
    private static SaleSnapshot EmptyOrderCursor(SqliteConnection db, SqliteTransaction tx, SaleSnapshot previous)
    {
        var empty = SaleSnapshot.Create(previous.Header.Station, previous.Header.Cashier, previous.Header.Taxes);
        empty = empty with { Header = empty.Header with { ValueFeeC = previous.Header.ValueFeeC } };
        Execute(db, tx, "DELETE FROM sale_line WHERE sale_id=$id", ("$id", previous.Header.SaleId.ToString()));
        Execute(db, tx, "DELETE FROM sale_header WHERE sale_id=$id", ("$id", previous.Header.SaleId.ToString()));
        Execute(db, tx, "INSERT INTO sale_header VALUES($id,$station,0,$payload)",
            ("$id", empty.Header.SaleId.ToString()), ("$station", empty.Header.Station),
            ("$payload", JsonSerializer.Serialize(empty.Header)));
        return empty;
    }

    /// <summary>
    /// For example "&lt;sale id as 32 hex digits&gt;/5/save"; since the revision is part of the
    /// key, each action can be logged once per sale revision.
    /// </summary>
    private static string OrderOperationKey(SaleSnapshot sale, string action) =>
        $"{sale.Header.SaleId:N}/{sale.Header.Revision}/{action}";

    /// <summary>
    /// A logged operation replays only when both its arguments and its request snapshot match; the
    /// same key with other input is a conflict. The active sale recorded as the result is read
    /// fresh.
    /// </summary>
    private static NamedOrderResult? ReplayOrder(SqliteConnection db, SqliteTransaction tx,
        SaleSnapshot previous, string action, string arguments)
    {
        using var read = Command(db, tx, """
            SELECT arguments,request_payload,summary,current_sale_id FROM named_order_operation
            WHERE operation_key=$key
            """, ("$key", OrderOperationKey(previous, action)));
        using var rows = read.ExecuteReader();
        if (!rows.Read()) return null;
        if (rows.GetString(0) != arguments || !SameSnapshot(rows.GetString(1), previous))
            throw new SaleConflictException("This order operation was already saved with different items or options.");
        var summary = JsonSerializer.Deserialize<NamedOrderSummary>(rows.GetString(2))
            ?? throw new InvalidDataException("Invalid saved order operation.");
        var current = rows.GetString(3);
        // The reader is closed before ReadActive issues another command on the same connection.
        rows.Close();
        return new(summary, ReadActive(db, tx, current));
    }

    /// <summary>
    /// Records the key, arguments, request snapshot, resulting summary and the id of the sale left
    /// active, which ReplayOrder later reads back.
    /// </summary>
    private static void LogOrder(SqliteConnection db, SqliteTransaction tx, SaleSnapshot previous,
        string action, string arguments, NamedOrderResult result) => Execute(db, tx, """
        INSERT INTO named_order_operation VALUES($key,$args,$request,$summary,$current)
        """, ("$key", OrderOperationKey(previous, action)), ("$args", arguments),
        ("$request", JsonSerializer.Serialize(previous)), ("$summary", JsonSerializer.Serialize(result.Order)),
        ("$current", result.Current.Header.SaleId.ToString()));
}
