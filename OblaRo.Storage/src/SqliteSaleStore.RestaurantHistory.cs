/*
 * Builds a paged restaurant check history from saved sale finalizations and cancellation audit
 * events, filtered by station, optional target and area, and checks each row against its decoded
 * JSON before returning it. ReadRestaurantHistoryReceipt reruns the same history query for one
 * check, requires the decoded result to equal the caller's copy, and then loads and checks its
 * stored ticket. ReadRestaurantKitchenSendOrigins scans named order send operations to map each
 * requested line to the order ids it was sent under, and rejects rows whose keys, versions or JSON
 * disagree. Kitchen printing keeps one work row per operation and route plus one line row per
 * printed line: CaptureRestaurantPrint queues Pending work for lines not yet recorded, and
 * BeginRestaurantPrint moves matching Pending work to Started with its output plan.
 */
using System;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using OblaRo.Core;
using Microsoft.Data.Sqlite;
using System.Collections.Frozen;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore : IAccountPaymentJournal, ICatalogItemJournal,
    ICommercialCloseoutOutbox, ICommercialRegisterJournal, ISaleArchiveStore,
    ISaleStore, ISuspendedSaleStore, IRegisterJournalReader, ICompletedSaleReader, ISaleAuditReader,
    ISaleFinalizationReader, INamedOrderStore, ILocalCashOutStore, ILocalReceiptReturnStore,
    IPracticeRegisterStore, ICommercialDeferredCloses, ICommercialDeferredDetails,
    ICommercialSaleJournal, ICommercialDeferredReceipts, IEwicHistoryReader,
    IKioskDailyOrderNumbers, INamedKitchenOrderStore, ILegacyNamedOrderStore,
    IOriginalSuspensionStore, IPaidOutJournal, ICommercialPaymentCorrectionStore,
    ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal,
    IRestaurantSaleStore, IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore,
    IRestaurantSplitStore, ICommercialSaleOutbox
{
    /// <summary>
    /// Returns one page of paid and cancelled restaurant checks plus a count for each state. The
    /// counts ignore status and offset, so they cover every matching check and not just the page.
    /// </summary>
    public RestaurantHistoryPage ReadRestaurantHistory(
        int station, string targetId, string areaId, string status, int offset)
    {
        // Only the four known states are accepted; a negative offset or a blank area throws before
        // any database work.
        if (status is not ("open" or "paid" or "cancellation" or "all") ||
            offset < 0 || string.IsNullOrWhiteSpace(areaId))
        {
            throw new ArgumentException("Invalid check history filter.");
        }
        using var db = OpenRestaurantHistory(station, targetId);
        // One deferred transaction keeps the count query and the page query reading the same data,
        // so the totals agree with the listed rows.
        using var tx = db.BeginTransaction(deferred: true);
        var args = new[]
        {
            ("$station", (object)station), ("$target", targetId), ("$area", areaId)
        };
        // Paid rows come from finalizations whose snapshot has a restaurant header, and a given
        // target also needs a matching commercial_sale_intent row. Cancellation rows come from
        // audit events with Kind 1, use the operation id as their id and leave the hash columns
        // empty. The scoped step takes the area of the current restaurant_table row and falls back
        // to the area saved in the payload, so a table moved to another area is listed under its
        // new area.
        const string scopedSql = """
WITH history AS (
  SELECT 'paid' AS state, f.sale_id AS id, f.sale_id, f.completed_ticks AS at,
    json_extract(f.payload,'$.Snapshot.Header.Restaurant.TableId') AS table_id,
    json_extract(f.payload,'$.Snapshot.Header.Restaurant.AreaId') AS area_id,
    f.source_hash, f.payload_hash, f.payload
  FROM sale_finalization f WHERE f.station=$station
    AND json_type(f.payload,'$.Snapshot.Header.Restaurant')='object'
    AND ($target='' OR EXISTS(SELECT 1 FROM commercial_sale_intent i WHERE i.sale_id=f.sale_id AND i.target_id=$target))
  UNION ALL
  SELECT 'cancellation', json_extract(a.payload,'$.OperationId'), json_extract(a.payload,'$.SaleId'), a.occurred_ticks,
    json_extract(a.payload,'$.OriginalSale.Header.Restaurant.TableId'),
    json_extract(a.payload,'$.OriginalSale.Header.Restaurant.AreaId'), '', '', a.payload
  FROM sale_audit a WHERE a.station=$station AND json_extract(a.payload,'$.Kind')=1
    AND json_type(a.payload,'$.OriginalSale.Header.Restaurant')='object'
), scoped AS (
  SELECT h.* FROM history h LEFT JOIN restaurant_table t ON t.station=$station AND t.table_id=h.table_id
  WHERE COALESCE(t.area_id,h.area_id)=$area
)
""";
        int paid;
        int cancelled;
        // COUNT over a CASE without ELSE counts only non-null results, so each column counts one
        // state.
        using (var count = Command(db, tx, scopedSql +
            " SELECT COUNT(CASE WHEN state='paid' THEN 1 END),COUNT(CASE WHEN state='cancellation' THEN 1 END) FROM scoped", args))
        using (var reader = count.ExecuteReader())
        {
            // An aggregate without GROUP BY always yields exactly one row, so the result of Read
            // is not checked.
            reader.Read();
            paid = reader.GetInt32(0);
            cancelled = reader.GetInt32(1);
        }
        var checks = new List<RestaurantHistoryCheck>();
        // Status "open" returns only the counts and an empty list, since both branches of the
        // history produce only paid or cancelled checks.
        if (status != "open")
        {
            // A page holds at most 48 checks: paid before cancelled, then newest first, with id
            // breaking ties so paging by offset stays stable. For example, offset 48 starts at the
            // 49th check.
            using var list = Command(db, tx, scopedSql + """
 SELECT state,id,sale_id,at,source_hash,payload_hash,payload FROM scoped
 WHERE $status='all' OR state=$status
 ORDER BY CASE state WHEN 'paid' THEN 0 ELSE 1 END,at DESC,id DESC LIMIT 48 OFFSET $offset
""", [.. args, ("$status", status), ("$offset", offset)]);
            using var reader = list.ExecuteReader();
            while (reader.Read()) checks.Add(DecodeRestaurantHistory(reader, station));
        }
        tx.Commit();
        return new RestaurantHistoryPage(checks.AsReadOnly(), paid, cancelled);
    }

    /// <summary>
    /// Turns one history row into a check and throws InvalidDataException when the stored JSON
    /// disagrees with the row's columns. Columns are read by position: 0 state, 1 id, 2 sale id, 3
    /// ticks, 4 and 5 hashes, 6 payload.
    /// </summary>
    private static RestaurantHistoryCheck DecodeRestaurantHistory(SqliteDataReader reader, int station)
    {
        var kind = reader.GetString(0);
        var id = Guid.Parse(reader.GetString(1));
        var sale = Guid.Parse(reader.GetString(2));
        SaleSnapshot snapshot;
        decimal total;
        DateTimeOffset at;
        if (kind == "paid")
        {
            // Paid rows are decoded by DecodeFinalization from their hashes and payload, take
            // their total and time from the completed sale, and must use the sale id as their id.
            var finalization = DecodeFinalization(sale, reader.GetString(4), reader.GetString(5), reader.GetString(6));
            snapshot = finalization.Snapshot;
            var completed = CompletedSale.Read(snapshot);
            total = completed.Totals.Total;
            at = completed.CompletedAt;
            if (id != sale) throw new InvalidDataException("Invalid completed check identity.");
        }
        else
        {
            // A cancellation must be a CancelSale event whose operation id, sale id and station
            // match the row and that still holds the original sale.
            var evidence = JsonSerializer.Deserialize<SaleAuditEvent>(reader.GetString(6)) ??
                throw new InvalidDataException("Invalid check cancellation.");
            if (evidence.Kind != SaleAuditKind.CancelSale || evidence.OperationId != id ||
                evidence.SaleId != sale || evidence.Station != station || evidence.OriginalSale is null)
                throw new InvalidDataException("Invalid check cancellation identity.");
            snapshot = evidence.OriginalSale;
            total = evidence.Amount;
            at = evidence.At;
        }
        var header = snapshot.Header;
        // Both kinds must match the station, the sale id and a restaurant header, and the decoded
        // time must equal the stored ticks exactly.
        if (header.Station != station || header.SaleId != sale ||
            header.Restaurant is not { } restaurant || at.UtcTicks != reader.GetInt64(3))
            throw new InvalidDataException("The check history does not match its saved transaction.");
        // The line count leaves out lines with a nonzero Borrador and modifiers removed by an
        // edit.
        return new RestaurantHistoryCheck(id, sale, kind, restaurant, total,
            snapshot.Lines.Count(x => x.Borrador == 0 && !x.ModifierRemovedByEdit), at);
    }

    /// <summary>
    /// Returns the stored receipt for a check the caller picked from a history page, and throws
    /// SaleConflictException when the check no longer decodes to the same value. The SQL repeats
    /// the history query with a filter on one state and one id, so area and target scoping apply
    /// the same way as on the page.
    /// </summary>
    public ReceiptDocument ReadRestaurantHistoryReceipt(
        int station, string targetId, string areaId, RestaurantHistoryCheck expected)
    {
        using var db = OpenRestaurantHistory(station, targetId);
        using var tx = db.BeginTransaction(deferred: true);
        const string sql = """
WITH history AS (
  SELECT 'paid' AS state, f.sale_id AS id, f.sale_id, f.completed_ticks AS at,
    json_extract(f.payload,'$.Snapshot.Header.Restaurant.TableId') AS table_id,
    json_extract(f.payload,'$.Snapshot.Header.Restaurant.AreaId') AS area_id,
    f.source_hash, f.payload_hash, f.payload
  FROM sale_finalization f WHERE f.station=$station
    AND json_type(f.payload,'$.Snapshot.Header.Restaurant')='object'
    AND ($target='' OR EXISTS(SELECT 1 FROM commercial_sale_intent i WHERE i.sale_id=f.sale_id AND i.target_id=$target))
  UNION ALL
  SELECT 'cancellation', json_extract(a.payload,'$.OperationId'), json_extract(a.payload,'$.SaleId'), a.occurred_ticks,
    json_extract(a.payload,'$.OriginalSale.Header.Restaurant.TableId'),
    json_extract(a.payload,'$.OriginalSale.Header.Restaurant.AreaId'), '', '', a.payload
  FROM sale_audit a WHERE a.station=$station AND json_extract(a.payload,'$.Kind')=1
    AND json_type(a.payload,'$.OriginalSale.Header.Restaurant')='object'
), scoped AS (
  SELECT h.* FROM history h LEFT JOIN restaurant_table t ON t.station=$station AND t.table_id=h.table_id
  WHERE COALESCE(t.area_id,h.area_id)=$area
) SELECT state,id,sale_id,at,source_hash,payload_hash,payload FROM scoped WHERE state=$status AND id=$id
""";
        using (var check = Command(db, tx, sql, [
            ("$station", station), ("$target", targetId), ("$area", areaId),
            ("$status", expected.Status), ("$id", expected.Id.ToString())]))
        using (var reader = check.ExecuteReader())
        {
            // A missing row or any changed field, such as a new total or table, tells the caller
            // to refresh its list.
            if (!reader.Read())
                throw new SaleConflictException("This check changed. Refresh the check list.");
            if (DecodeRestaurantHistory(reader, station) != expected)
                throw new SaleConflictException("This check changed. Refresh the check list.");
        }
        // The receipt is looked up under the check id, which is the sale id for a paid check and
        // the cancellation operation id otherwise.
        var receipt = ReadDocument(db, tx, "ticket", expected.Id) ??
            throw new InvalidOperationException(
                "The check is saved, but its receipt is not available yet. Try again later.");
        // Paid checks expect a sale receipt; cancellations expect a kitchen ticket.
        var kind = expected.Status == "paid" ? ReceiptDocumentKind.Sale : ReceiptDocumentKind.KitchenTicket;
        // The target comparison applies only when both the request and the receipt name a target;
        // an empty target on either side skips it.
        if (receipt.Station != station || receipt.SaleId != expected.SaleId || receipt.Kind != kind ||
            targetId.Length > 0 && receipt.TargetId.Length > 0 && receipt.TargetId != targetId)
            throw new SaleConflictException("This receipt does not belong to the selected check.");
        tx.Commit();
        return receipt;
    }

    /// <summary>
    /// Returns the ids of requested lines found in at least one verified kitchen Send and drops the
    /// orders they were sent under.
    /// </summary>
    public IReadOnlySet<Guid> ReadRestaurantKitchenSentLineIds(int station, IEnumerable<Guid> lineIds)
    {
        using var db = Open();
        using var tx = db.BeginTransaction(deferred: true);
        var result = ReadRestaurantKitchenSendOrigins(db, tx, station, lineIds);
        tx.Commit();
        return result.Keys.ToFrozenSet();
    }

    /// <summary>
    /// Maps each requested line id to the set of saved order ids from send operations that included
    /// it, and throws when any matching send fails its identity checks. Empty ids and duplicates
    /// are dropped, and an empty request returns an empty map without querying.
    /// </summary>
    private static Dictionary<Guid, HashSet<Guid>> ReadRestaurantKitchenSendOrigins(
        SqliteConnection db, SqliteTransaction? tx, int station, IEnumerable<Guid> lineIds)
    {
        if (station <= 0) throw new ArgumentOutOfRangeException(nameof(station));
        ArgumentNullException.ThrowIfNull(lineIds);
        var ids = lineIds.Where(id => id != Guid.Empty).Distinct().ToArray();
        if (ids.Length == 0) return new();
        // The ids reach SQLite as one JSON array of strings and are compared in lower case on both
        // sides, so letter case in the stored payload does not matter.
        var wanted = JsonSerializer.Serialize(ids.Select(id => id.ToString()).ToArray());
        // A row counts as a send when its key ends in "/send" or its arguments start with "send|".
        // Payloads that are not valid JSON drop out of this join and are caught by the second
        // query below. Only lines whose Borrador is zero or absent, in restaurant snapshots of
        // this station, are returned.
        const string sql = """
WITH wanted(id) AS (SELECT lower(value) FROM json_each($ids)),
sends AS (
  SELECT operation_key,arguments,request_payload,
    CASE WHEN json_valid(request_payload) THEN request_payload END AS snapshot,
    CASE WHEN json_valid(summary) THEN summary END AS saved
  FROM named_order_operation
  WHERE substr(operation_key,-5)='/send' OR substr(arguments,1,5)='send|')
SELECT s.operation_key,s.arguments,
  json_extract(s.snapshot,'$.Header.SaleId'),json_extract(s.snapshot,'$.Header.Revision'),
  json_extract(s.saved,'$.Station'),json_extract(s.saved,'$.Order.Id'),
  json_extract(s.saved,'$.Order.Name'),json_extract(s.saved,'$.Order.Version'),
  json_extract(s.snapshot,'$.Header.Order.Id'),json_extract(s.snapshot,'$.Header.Order.Name'),
  json_extract(s.snapshot,'$.Header.Order.Version'),json_extract(item.value,'$.LineId')
FROM sends s JOIN json_each(s.snapshot,'$.Lines') item
  JOIN wanted w ON lower(json_extract(item.value,'$.LineId'))=w.id
WHERE json_extract(s.snapshot,'$.Header.Station')=$station
  AND json_extract(s.snapshot,'$.Header.Restaurant') IS NOT NULL
  AND coalesce(json_extract(item.value,'$.Borrador'),0)=0
""";
        var result = new Dictionary<Guid, HashSet<Guid>>();
        using (var command = Command(db, tx, sql, [("$ids", wanted), ("$station", station)]))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                // Nulls become empty strings and numbers are formatted with the invariant culture,
                // so locale cannot change the exact string checks below.
                string Text(int column) => reader.IsDBNull(column) ? "" :
                    Convert.ToString(reader.GetValue(column), CultureInfo.InvariantCulture) ?? "";
                // Every part of the send must agree. The key must be the sale id in N format, a
                // slash, the revision and "/send". The saved station must be this station, the
                // arguments must be "send|" plus the saved order name, and the saved order version
                // must be at least 1. Any mismatch throws instead of skipping the row.
                if (!Guid.TryParse(Text(2), out var saleId) || saleId == Guid.Empty ||
                    !long.TryParse(Text(3), out var saleRevision) || saleRevision < 0 ||
                    Text(0) != $"{saleId:N}/{saleRevision}/send" ||
                    !int.TryParse(Text(4), out var sentStation) || sentStation != station ||
                    !Guid.TryParse(Text(5), out var parsedTableId) || parsedTableId == Guid.Empty ||
                    Text(1) != $"send|{Text(6)}" ||
                    !long.TryParse(Text(7), out var tableVersion) || tableVersion < 1 ||
                    !Guid.TryParse(Text(11), out var lineId) || !ids.Contains(lineId))
                    throw new InvalidDataException("The original kitchen Send identity could not be verified.");
                // When the snapshot already carried an order, the send must keep its id and name
                // and raise the version by exactly one, for example from snapshot version 3 to
                // saved version 4. long.MaxValue is rejected because adding one would overflow.
                // Without such an order, the saved version must be 1.
                if (!reader.IsDBNull(8))
                {
                    if (!Guid.TryParse(Text(8), out var snapshotId) || snapshotId != parsedTableId ||
                        Text(9) != Text(6) || !long.TryParse(Text(10), out var snapshotVersion) ||
                        snapshotVersion < 0 || snapshotVersion == long.MaxValue ||
                        tableVersion != snapshotVersion + 1)
                        throw new InvalidDataException("The original kitchen Send version could not be verified.");
                }
                else if (tableVersion != 1)
                    throw new InvalidDataException("The first kitchen Send version could not be verified.");
                // A line sent under several orders collects each order id once.
                if (!result.TryGetValue(lineId, out var origins))
                    result.Add(lineId, origins = []);
                origins.Add(parsedTableId);
            }
        }
        // Sends whose request payload is not valid JSON cannot be checked by the join above. Any
        // such payload that contains a requested id as text, ignoring case, makes the call throw
        // instead of being passed over.
        using var malformed = Command(db, tx, """
SELECT 1 FROM named_order_operation o JOIN json_each($ids) w
WHERE (substr(o.operation_key,-5)='/send' OR substr(o.arguments,1,5)='send|')
  AND NOT json_valid(o.request_payload)
  AND instr(lower(o.request_payload),lower(w.value))>0 LIMIT 1
""", [("$ids", wanted)]);
        if (malformed.ExecuteScalar() is not null)
            throw new InvalidDataException("Original kitchen Send evidence needs review before this item can be voided.");
        return result;
    }

    /// <summary>
    /// Creates the print tables if they are absent. The line table's key of station, route and line
    /// id lets each line be recorded once per route, and each line row points to its work row.
    /// </summary>
    private static void InitializeRestaurantPrint(SqliteConnection db)
        => Execute(db, null, """
CREATE TABLE IF NOT EXISTS restaurant_print_work(
  id TEXT PRIMARY KEY,station INTEGER NOT NULL,route INTEGER NOT NULL,payload TEXT NOT NULL,payload_hash TEXT NOT NULL,
  state TEXT NOT NULL CHECK(state IN ('Pending','Started','Accepted','Review')),plan TEXT,plan_hash TEXT,
  job_id INTEGER NOT NULL DEFAULT 0,next_attempt_at TEXT NOT NULL,created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS restaurant_print_line(
  station INTEGER NOT NULL,route INTEGER NOT NULL,line_id TEXT NOT NULL,work_id TEXT NOT NULL REFERENCES restaurant_print_work(id),
  PRIMARY KEY(station,route,line_id));
""");

    /// <summary>
    /// Queues one Pending work row for each kitchen route that has unprinted lines, holding a copy
    /// of the sale cut down to those lines. It also records each of those lines so later captures
    /// skip them. It runs inside the caller's transaction, so these rows commit or roll back with
    /// the caller's other writes.
    /// </summary>
    private static void CaptureRestaurantPrint(SqliteConnection db, SqliteTransaction tx, SaleSnapshot sale, string operation)
    {
        foreach (var route in KitchenRoutes.All)
        {
            var lines = UnprintedRestaurantLines(db, tx, sale, route);
            if (lines.Count == 0) continue;
            var payload = JsonSerializer.Serialize(sale with { Lines = lines });
            // The work id is the operation, "/paper/" and the route number, for example
            // "op/paper/2". The id is the primary key, so a second insert for the same operation
            // and route fails.
            var id = operation + "/paper/" + ((int)route).ToString();
            // The created time and the first attempt time share one UTC timestamp in round-trip
            // "O" format.
            var now = DateTimeOffset.UtcNow.ToString("O");
            Execute(db, tx, """
INSERT INTO restaurant_print_work(id,station,route,payload,payload_hash,state,next_attempt_at,created_at)
VALUES($id,$station,$route,$payload,$hash,'Pending',$at,$at)
""", [("$id", id), ("$station", sale.Header.Station), ("$route", (int)route),
                ("$payload", payload), ("$hash", ContentHash(payload)), ("$at", now)]);
            foreach (var line in lines)
                Execute(db, tx, "INSERT INTO restaurant_print_line VALUES($station,$route,$line,$work)",
                    [("$station", sale.Header.Station), ("$route", (int)route),
                        ("$line", line.LineId.ToString()), ("$work", id)]);
        }
    }

    /// <summary>
    /// Returns the sale's lines for a route that have a zero Borrador, belong to the route and are
    /// not yet recorded in restaurant_print_line for this station and route. Line ids are written
    /// and compared as Guid.ToString text, the same form CaptureRestaurantPrint stores.
    /// </summary>
    private static IReadOnlyList<DetailLine> UnprintedRestaurantLines(
        SqliteConnection db, SqliteTransaction? tx, SaleSnapshot sale, KitchenRoute route)
    {
        var ids = new HashSet<Guid>();
        using (var read = Command(db, tx, """
SELECT line_id FROM restaurant_print_line WHERE station=$station AND route=$route
AND line_id IN (SELECT value FROM json_each($ids))
""", [("$station", sale.Header.Station), ("$route", (int)route),
            ("$ids", JsonSerializer.Serialize(sale.Lines.Select(x => x.LineId.ToString())))]))
        using (var reader = read.ExecuteReader())
            while (reader.Read()) ids.Add(Guid.Parse(reader.GetString(0)));
        return sale.Lines.Where(x => x.Borrador == 0 && KitchenRoutes.Includes(x, route) && !ids.Contains(x.LineId)).ToArray();
    }

    public SaleSnapshot UnprintedRestaurantKitchen(SaleSnapshot sale, KitchenRoute route)
    {
        // A sale without a restaurant header is returned whole; any other sale keeps only the
        // lines still to print for the route, read without a transaction.
        if (sale.Header.Restaurant is null) return sale;
        using var db = Open();
        return sale with { Lines = UnprintedRestaurantLines(db, null, sale, route) };
    }

    /// <summary>
    /// Moves a Pending work row to Started with its output plan. It returns false when the row is
    /// missing, no longer Pending, or its stored payload hash differs from the hash of the given
    /// sale. That early path changes nothing, so a second caller for the same work simply gets
    /// false.
    /// </summary>
    public bool BeginRestaurantPrint(RestaurantPrintWork work, string target, ReceiptDevice device, byte[] bytes)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        var payload = JsonSerializer.Serialize(work.Sale);
        if (Scalar(db, tx, "SELECT payload_hash FROM restaurant_print_work WHERE id=$id AND state='Pending'", [("$id", work.Id)]) as string != ContentHash(payload))
        {
            tx.Commit();
            return false;
        }
        // The command bytes must be from 1 byte to 1,048,576 bytes.
        if (bytes.Length is 0 or > 1_048_576) throw new ArgumentException("Kitchen command size is invalid.");
        var plan = JsonSerializer.Serialize(new ReceiptOutputPlan(
            work.Sale.Header.SaleId, target, work.Sale.Header.Order?.Reference ?? "", device,
            bytes, true, false, KitchenRoutes.Channel(work.Route)));
        // If the row already has a plan hash, the new plan must hash the same. A changed device,
        // target or command throws, and the uncommitted transaction is rolled back when disposed.
        var existing = Scalar(db, tx,
            "SELECT plan_hash FROM restaurant_print_work WHERE id=$id", [("$id", work.Id)]) as string;
        if (existing is not null && existing != ContentHash(plan))
            throw new InvalidDataException("The original kitchen print destination or command changed.");
        // The update repeats the Pending condition, so only a row that is still Pending moves to
        // Started.
        Execute(db, tx, "UPDATE restaurant_print_work SET state='Started',plan=$plan,plan_hash=$hash WHERE id=$id AND state='Pending'",
            [("$id", work.Id), ("$plan", plan), ("$hash", ContentHash(plan))]);
        tx.Commit();
        return true;
    }
}
