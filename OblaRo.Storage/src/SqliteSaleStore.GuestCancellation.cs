/*
 * Builds the plan for folding a guest-split restaurant check back into its original check, working
 * inside the caller's SQLite transaction. PlanGuestCancellation loads every named_order row tied
 * to the guest group and checks each member's identity, state and ownership. ReadGuestOriginal
 * then finds the original, either as a saved named_order row or as one stored request payload, and
 * ValidateGuestOriginal checks it against the group's origin fields. MergeGuestRows joins the
 * non-cancelled members' lines in the original's order and renumbers them. The returned plan holds
 * the merged snapshot, the member list and whether the original came from a request payload.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using OblaRo.Core;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore : IAccountPaymentJournal, ICatalogItemJournal, ICommercialCloseoutOutbox, ICommercialRegisterJournal, ISaleArchiveStore, ISaleStore, ISuspendedSaleStore, IRegisterJournalReader, ICompletedSaleReader, ISaleAuditReader, ISaleFinalizationReader, INamedOrderStore, ILocalCashOutStore, ILocalReceiptReturnStore, IPracticeRegisterStore, ICommercialDeferredCloses, ICommercialDeferredDetails, ICommercialSaleJournal, ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers, INamedKitchenOrderStore, ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal, ICommercialPaymentCorrectionStore, ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal, IRestaurantSaleStore, IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore, IRestaurantSplitStore, ICommercialSaleOutbox
{
    private static GuestCancelPlan PlanGuestCancellation(SqliteConnection db, SqliteTransaction tx, SaleSnapshot current)
    {
        var group = current.Header.GuestPaymentGroup ?? throw new InvalidOperationException("This check is not split by Guest.");
        RestaurantGuestPaymentGroups.Validate(group);
        if (current.Header.Order is null) throw new InvalidDataException("The current Guest has no saved check identity.");
        var expected = group.MemberOrderIds.ToHashSet();
        var selectedIds = new HashSet<Guid>();
        var members = new List<GuestCancelMember>();
        var rows = new List<(string Id, long Version, string State, string? Owner, string Payload, string Summary)>();
        // Rows are found either by listed member id or by any payload that mentions the group id.
        // Guid.ToString gives lowercase hex, so the payload is lowered to match however the id was
        // written. Rows that claim the group without being listed are caught by the set check
        // after the loop.
        using (var read = Command(db, tx,
            "SELECT order_id,version,state,owner_sale_id,payload,summary FROM named_order\n" +
            "WHERE station=$station AND (order_id IN (SELECT value FROM json_each($members)) OR instr(lower(payload),$group)>0)\n" +
            "ORDER BY order_id",
            ("$station", current.Header.Station),
            ("$members", JsonSerializer.Serialize(expected.Select(x => x.ToString()))),
            ("$group", group.Id.ToString())))
        using (var matches = read.ExecuteReader())
            while (matches.Read()) rows.Add((matches.GetString(0), matches.GetInt64(1), matches.GetString(2), matches.IsDBNull(3) ? null : matches.GetString(3), matches.GetString(4), matches.GetString(5)));
        foreach (var row in rows)
        {
            var x = JsonSerializer.Deserialize<SaleSnapshot>(row.Payload) ?? throw new InvalidDataException("A saved Guest check is unavailable.");
            var id = x.Header.Order;
            // HashSet.Add returns false on a repeated id, so a second row with the same identity
            // is rejected along with version, station and origin mismatches.
            if (id is null || id.Id.ToString() != row.Id || id.Version != row.Version || !selectedIds.Add(id.Id) ||
                x.Header.Station != current.Header.Station || x.Header.GuestPaymentGroup is not { } saved || !RestaurantGuestPaymentGroups.SameOrigin(group, saved))
                throw new InvalidDataException("The saved Guest membership changed.");
            var summary = JsonSerializer.Deserialize<NamedOrderSummary>(row.Summary) ?? throw new InvalidDataException("A saved Guest summary is unavailable.");
            if (summary.Order != id || summary.Station != current.Header.Station) throw new InvalidDataException("A saved Guest identity does not match its summary.");
            var selected = id.Id == current.Header.Order.Id;
            // A completed member or any member with a finalization record blocks the merge, and
            // this check covers cancelled members too.
            if (row.State == "Completed" || ReadFinalization(db, tx, x.Header.SaleId) is not null) throw new InvalidOperationException("A Guest already has a saved payment. Keep the separate receipts.");
            // Only the current guest may be in Editing, and only while the current sale owns it.
            // The next check turns a Saved or foreign-owned current row into a conflict.
            if (row.State == "Editing" && (!selected || row.Owner != current.Header.SaleId.ToString())) throw new InvalidOperationException("Another Guest check is in use. Close it before combining these checks.");
            if (selected && (row.State != "Editing" || row.Owner != current.Header.SaleId.ToString())) throw new SaleConflictException("The current Guest check changed. Reopen it before combining.");
            if (row.State is not ("Saved" or "Editing" or "Cancelled")) throw new InvalidDataException("The saved Guest state is unsupported.");
            // The current guest contributes its in-memory snapshot rather than the stored payload,
            // so its unsaved edits are merged.
            var selectedSnapshot = selected ? current : x;
            RestaurantRules.RequireEditable(selectedSnapshot);
            // Cancelled members still have to be editable, but they skip the compatibility check
            // because they are left out of the merged lines.
            if (row.State != "Cancelled") RestaurantRules.RequireCompatible(current, selectedSnapshot);
            members.Add(new(selectedSnapshot, row.State));
        }
        // Every listed member must have been read, and the current guest must be among them. Extra
        // rows found through the payload match are rejected.
        if (!expected.SetEquals(selectedIds) || !selectedIds.Contains(current.Header.Order.Id))
            throw new InvalidDataException("An original Guest check is missing; keep the separate checks for review.");
        // insertOriginal comes back true when the original exists only as a request payload and
        // has no named_order row.
        var original = ReadGuestOriginal(db, tx, current, group, out var insertOriginal);
        var restaurant = original.Header.Restaurant ?? throw new InvalidDataException("The original restaurant assignment is missing.");
        var table = ListRestaurantTablesInTransaction(db, tx, current.Header.Station, restaurant.TableId);
        var active = members.Where(x => x.State != "Cancelled").Select(x => x.Snapshot).ToArray();
        var lines = MergeGuestRows(original, active);
        if (!Guid.TryParse(group.OriginOrderId, out var originId) || originId == Guid.Empty) throw new InvalidDataException("The original check identity is invalid.");
        // A saved link keeps its id and moves up one version, for example 4 to 5; checked makes
        // long.MaxValue throw OverflowException. With no link, a version 1 identity is built from
        // the origin id and creation time.
        var identity = original.Header.Order is { } link
            ? link with { Version = checked(link.Version + 1L) }
            : new NamedOrderLink(originId, RestaurantRules.InternalOrderName(originId), group.OriginCreatedAt, 1L);
        var kitchenOrigin = new RestaurantKitchenOrigin(group.OriginOrderId, group.OriginOrderNumber, group.OriginCheckName, group.OriginCreatedAt);
        kitchenOrigin.Validate();
        // The merge starts from the current guest's snapshot. Clearing GuestPaymentGroup makes the
        // result an unsplit check. Kitchen lines are the distinct union of the active members, and
        // an empty union becomes null rather than an empty array.
        var merged = current with
        {
            Header = current.Header with
            {
                Order = identity,
                GuestPaymentGroup = null,
                RestaurantKitchenOrigin = kitchenOrigin,
                RestaurantGuestNames = RestaurantGuestNaming.Merge(original, active),
                Restaurant = new(table.Id, table.Name, table.AreaId, group.OriginCheckName),
                OrderKitchenLines = active.SelectMany(x => x.Header.OrderKitchenLines ?? []).Distinct().ToArray() is { Length: > 0 } kitchen ? kitchen : null,
                Revision = checked(current.Header.Revision + 1L)
            },
            Lines = lines
        };
        NamedOrderRules.RequireSale(merged, false, false);
        RequireGuestCancelTotals(active, merged);
        var movedIds = JsonSerializer.Serialize(selectedIds.Select(x => x.ToString()));
        // Looks for any other Saved or Editing check at the station, outside the moved guest ids,
        // whose stored check name equals the origin name ignoring case.
        var duplicate = Scalar(db, tx,
            "SELECT 1 FROM named_order WHERE station=$station AND state IN ('Saved','Editing')\n" +
            "  AND order_id NOT IN (SELECT value FROM json_each($members))\n" +
            "  AND lower(json_extract(payload,'$.Header.Restaurant.CheckName'))=lower($name) LIMIT 1",
            ("$station", current.Header.Station),
            ("$members", movedIds),
            ("$name", group.OriginCheckName));
        if (duplicate is not null) throw new InvalidOperationException("Another open check uses the original name. Rename it before combining the Guests.");
        return new GuestCancelPlan(merged, members, insertOriginal);
    }

    private static SaleSnapshot ReadGuestOriginal(SqliteConnection db, SqliteTransaction tx, SaleSnapshot current, RestaurantGuestPaymentGroup group, out bool insert)
    {
        if (!Guid.TryParse(group.OriginOrderId, out var originId)) throw new InvalidDataException("The original Guest source is invalid.");
        // A saved original is used only if it is not cancelled, its payload identity and version
        // match the row, and it is not itself split by guest.
        using (var read = Command(db, tx, "SELECT state,payload,version FROM named_order WHERE station=$station AND order_id=$id", ("$station", current.Header.Station), ("$id", originId.ToString())))
        using (var row = read.ExecuteReader())
            if (row.Read())
            {
                var source = JsonSerializer.Deserialize<SaleSnapshot>(row.GetString(1)) ?? throw new InvalidDataException("The original check is missing.");
                if (row.GetString(0) == "Cancelled" || source.Header.Order?.Id != originId || source.Header.Order.Version != row.GetInt64(2) || source.Header.GuestPaymentGroup is not null)
                    throw new SaleConflictException("The original check is already in use or changed.");
                ValidateGuestOriginal(source, current, group);
                insert = false;
                return source;
            }
        // With no saved row, the original is looked up among restaurant_operation requests. Their
        // key starts with the origin id in 32-digit "N" form, then any segment, then
        // "/restaurant-guest-checks". Only payloads with no order link, the origin's SaleId and no
        // guest group count.
        var requests = new List<SaleSnapshot>();
        using (var read = Command(db, tx, "SELECT request_payload FROM restaurant_operation WHERE current_sale_id=$id AND operation_key LIKE $key",
            ("$id", originId.ToString()), ("$key", originId.ToString("N") + "/%/restaurant-guest-checks")))
        using (var rows = read.ExecuteReader())
            while (rows.Read())
            {
                var value = JsonSerializer.Deserialize<SaleSnapshot>(rows.GetString(0)) ?? throw new InvalidDataException("The original Quick Sale request is missing.");
                if (value.Header.Order is null && value.Header.SaleId == originId && value.Header.GuestPaymentGroup is null) requests.Add(value);
            }
        // Zero matches and several matches both throw, so the code never picks between duplicate
        // requests.
        if (requests.Count != 1) throw new InvalidDataException("The original Quick Sale could not be identified uniquely.");
        ValidateGuestOriginal(requests[0], current, group);
        insert = true;
        return requests[0];
    }

    private static void ValidateGuestOriginal(SaleSnapshot original, SaleSnapshot current, RestaurantGuestPaymentGroup group)
    {
        var kitchen = original.Header.RestaurantKitchenOrigin;
        // The order number falls back from the kitchen origin to the order reference, then to the
        // first 8 hex digits of the SaleId. For example, SaleId
        // 3f2504e0-4f89-11d3-9a0c-0305e82c3301 yields "3f2504e0". The creation time falls back in
        // the same order.
        var number = kitchen?.OrderNumber ?? original.Header.Order?.Reference ?? original.Header.SaleId.ToString("N")[..8];
        var created = kitchen?.CreatedAt ?? original.Header.Order?.CreatedAt ?? original.Header.CreatedAt;
        if (original.Header.Station != current.Header.Station || original.Header.Restaurant?.CheckName != group.OriginCheckName ||
            number != group.OriginOrderNumber || created != group.OriginCreatedAt) throw new InvalidDataException("The original check differs from the saved Guest split.");
        RestaurantRules.RequireEditable(original);
    }

    private static IReadOnlyList<DetailLine> MergeGuestRows(SaleSnapshot original, IReadOnlyList<SaleSnapshot> members)
    {
        // Maps each original line id to its position. ToDictionary throws if the original repeats
        // a LineId.
        var ranks = original.Lines.Select((line, index) => (line.LineId, index)).ToDictionary(x => x.LineId, x => x.index);
        var rows = new List<(Guid Source, DetailLine Line, int Member)>();
        var ids = new HashSet<Guid>();
        for (var member = 0; member < members.Count; member++)
        {
            var value = members[member];
            // Line numbers must be unique within each member because renumbering is keyed on the
            // pair of member order id and old Noline.
            if (value.Lines.Select(x => x.Noline).Distinct().Count() != value.Lines.Count) throw new InvalidDataException("A Guest check has duplicate line numbers.");
            foreach (var line in value.Lines)
            {
                // Line ids must be non-empty and unique across all members, since they carry each
                // line's rank in the original.
                if (line.LineId == Guid.Empty || !ids.Add(line.LineId)) throw new InvalidDataException("A product belongs to more than one Guest check.");
                // Parent numbers and modifier root and parent ids must resolve inside the same
                // member. A modifier group split across guests cannot be rebuilt.
                if (line.Noline <= 0 || line.Nparent != 0 && !value.Lines.Any(x => x.Noline == line.Nparent) ||
                    line.ModifierRootId != Guid.Empty && !value.Lines.Any(x => x.LineId == line.ModifierRootId) ||
                    line.ModifierParentId != Guid.Empty && !value.Lines.Any(x => x.LineId == line.ModifierParentId))
                    throw new InvalidDataException("A Guest product is missing part of its saved modifier group.");
                rows.Add((value.Header.Order!.Id, line, member));
            }
        }
        // Lines follow their position in the original. Lines the original lacks sort last
        // (int.MaxValue), by member order and then old line number.
        var ordered = rows.OrderBy(x => ranks.GetValueOrDefault(x.Line.LineId, int.MaxValue)).ThenBy(x => x.Member).ThenBy(x => x.Line.Noline).ToArray();
        var numbers = ordered.Select((row, index) => new { row.Source, row.Line.Noline, Number = index + 1 }).ToDictionary(x => (x.Source, x.Noline), x => x.Number);
        // Numbers run from 1 in merged order, and parents are remapped through the same key.
        // Suppose the original holds A then B, member 0 has B as 1 and C as 2 with parent 1, and
        // member 1 has A as 1. Then A becomes 1, B becomes 2, and C becomes 3 with parent 2.
        return ordered.Select(row => row.Line with { Noline = numbers[(row.Source, row.Line.Noline)], Nparent = row.Line.Nparent == 0 ? 0 : numbers[(row.Source, row.Line.Nparent)] }).ToArray();
    }
}
