/*
 * Reads restaurant catalog and modifier configuration through the caller's Firebird connection and
 * transaction, turns each row into invariant text, and folds whole sets of rows into fingerprints
 * that ignore row order. Modifier trees, which run from item to attached class to option item and
 * on again, are walked to find a class or to reject cycles and oversized nests before a new class
 * or button is accepted. The rest supports queued sales. A paired constructor swaps the client and
 * server targets, queue receipts give commit times and reports, saved header or detail rows are
 * compared with the write plan, and the loyalty balance row is locked before rewards are posted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway :
    IAccountPaymentGateway, ICatalogItemGateway, ICommercialCloseGateway, ICommercialSaleGateway, IPaidOutGateway, ICommercialRecoveryGateway, ILegacyNamedOrderGateway, IStationMaintenanceGateway
{
    /// <summary>
    /// Each row becomes one fingerprint, each key's fingerprints are sorted ordinally, and the keys
    /// go into an ordinal sorted dictionary before the final fingerprint. The result therefore does
    /// not depend on row order or on the order in which keys were added.
    /// </summary>
    static string PlacementHash(Dictionary<string, List<string[]>> state)
    {
        return CommercialSaleRules.Fingerprint(
            new SortedDictionary<string, string[]>(
                state.ToDictionary(x => x.Key, x => x.Value.Select(CommercialSaleRules.Fingerprint)
                    .Order(StringComparer.Ordinal).ToArray(), StringComparer.Ordinal), StringComparer.Ordinal));
    }
    /// <summary>
    /// Null, empty or non-integer text yields 0, so "12" gives 12 and "abc" gives 0; callers cannot
    /// tell a bad value from a real 0.
    /// </summary>
    static int PlacementInt(string value) => int
        .TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0;
    /// <summary>
    /// Cuts before trimming, so "  Soup  " with size 4 becomes "  So" and then "So"; the result can
    /// be shorter than size.
    /// </summary>
    static string ClipPlacement(string text, int size) =>
        text[..Math.Min(size, text.Length)].Trim();

    static async Task<List<string[]>> PlacementRows(
        FbConnection db, FbTransaction tx, string sql, int id, CancellationToken ct)
    {
        await using var c = new FbCommand(sql, db, tx) { CommandTimeout = 5 };
        c.Parameters.Add("@id", FbDbType.Integer).Value = id;
        var rows = new List<string[]>();
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // At most 1000 rows are accepted; reading a 1001st throws instead of loading an
            // oversized configuration.
            if (rows.Count >= 1000)
                throw new SaleConflictException(
                    "The selected restaurant configuration is too large. Review it in BackOffice.");
            // Decimals use G29, so 1.50 becomes "1.5"; dates use round-trip "O"; trailing spaces
            // from fixed-width text are dropped; any other non-formattable type throws.
            var row = new string[r.FieldCount];
            for (var i = 0; i < row.Length; i++)
                row[i] = r.IsDBNull(i) ? null : r.GetValue(i) switch
                {
                    decimal amount => amount.ToString("G29", CultureInfo.InvariantCulture),
                    DateTime when r.GetValue(i) is DateTime date =>
                        date.ToString("O", CultureInfo.InvariantCulture),
                    string text => text.TrimEnd(' '),
                    IFormattable value => value.ToString(null, CultureInfo.InvariantCulture),
                    _ => throw new InvalidDataException("Unsupported restaurant catalog value.")
                };
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Anything other than exactly one row, whether zero or a duplicate, is a conflict; name only
    /// shapes the message.
    /// </summary>
    static string[] PlacementOne(List<string[]> rows, string name) =>
        rows.Count == 1 ? rows[0] :
        throw new SaleConflictException(
            "The selected " + name + " is missing or duplicated. Reload BackOffice records.");

    static async Task<string[]> PlacementGroup(
        FbConnection db, FbTransaction tx, string table, int id, CancellationToken ct)
    {
        // DPTO rows carry VIEWPOS, while other group tables carry a DPTO parent and VIEW_POS, so
        // the column count differs by table. The table name is placed straight into the SQL and
        // comes from the caller.
        var fields = table == "DPTO" ? "ID,DESCRIP,VIEWPOS" : "ID,DESCRIP,DPTO,VIEW_POS";
        var gate = await CatalogArchive.Active(db, tx, table, "", ct);
        return PlacementOne(await PlacementRows(db, tx,
            $"SELECT {fields} FROM {table} WHERE ID=@id AND {gate}", id, ct), table);
    }

    static async Task<string[]> PlacementClass(FbConnection db, FbTransaction tx, int id, CancellationToken ct)
    {
        // Column order matters: index 5 is XACTIVE, which is checked below, and
        // ValidatePlacementTree builds a synthetic row with the same layout.
        var row = PlacementOne(await PlacementRows(db, tx,
            "SELECT ID,DESCRIP,MAXSELECT,MINSELECT,XSORT,XACTIVE,PICTURE,JUMPGMS,OPTIONBOX FROM MODIFIER WHERE ID=@id",
            id, ct), "modifier class");
        if (PlacementInt(row[5]) != 1)
            throw new SaleConflictException("Choose an active modifier class.");
        return row;
    }

    static async Task<CatalogItem> PlacementItem(
        FbConnection db, FbTransaction tx, int id, CancellationToken ct)
    {
        var gate = await CatalogArchive.Active(db, tx, "ITEMS", "", ct);
        // The item must match the archive filter exactly once before the full record is read, so
        // archived and duplicated IDs are rejected in the same way.
        if (await Count(db, tx, "SELECT COUNT(*) FROM ITEMS WHERE ID=@value AND " + gate, id, ct) != 1)
            throw new SaleConflictException("The selected item is missing, archived or duplicated.");
        return await ReadCatalogItem(db, tx, id, null, ct) ??
            throw new SaleConflictException("The selected item is unavailable.");
    }

    static void PlacementItemState(
        Dictionary<string, List<string[]>> state, string name, CatalogItem item)
    {
        // Replaces any earlier rows under name with a single row of the item's text values, in
        // CatalogItemRules.Fields order.
        state[name] = [CatalogItemRules.Fields.Select(f => item.Text(f.Name)).ToArray()];
    }

    /// <summary>
    /// Breadth-first search from an item through its active classes and their active MODI=1 option
    /// items; returns true as soon as any reached class equals target.
    /// </summary>
    static async Task<bool> PlacementContainsClass(FbConnection db, FbTransaction tx,
        int root, int target, CancellationToken ct)
    {
        var pending = new Queue<(int Id, int Depth)>();
        pending.Enqueue((root, 0));
        var visited = new HashSet<int>();
        var nodes = 0;
        while (pending.TryDequeue(out var next))
        {
            // Item IDs already expanded are skipped, so shared or cyclic options end the search
            // instead of looping.
            if (!visited.Add(next.Id)) continue;
            // Limits are 8 levels below root and 256 distinct items; item 257 throws even if
            // target lies beyond it.
            if (next.Depth > 8 || ++nodes > 256)
                throw new SaleConflictException(
                    "The existing modifier configuration exceeds its supported depth or size.");
            var classes = await PlacementRows(db, tx,
                "SELECT m.ID FROM MODIFIER m JOIN ITEMS_MODI a ON a.IDMODIFIER=m.ID " +
                "WHERE a.IDITEM=@id AND COALESCE(m.XACTIVE,0)=1", next.Id, ct);
            foreach (var child in classes)
            {
                var childId = PlacementInt(child[0]);
                if (childId == target) return true;
                var options = await PlacementRows(db, tx,
                    "SELECT IDMENU FROM TOMODIFIER WHERE CODMENU=@id AND COALESCE(XACTIVE,0)=1 " +
                    "AND COALESCE(MODI,0)=1", childId, ct);
                foreach (var option in options)
                    pending.Enqueue((PlacementInt(option[0]), next.Depth + 1));
            }
        }
        return false;
    }

    /// <summary>
    /// Depth-first check of the whole tree below root, treating addedClass as though it already
    /// carried addedOption, so a new button is rejected if it would create a cycle, exceed the
    /// limits or point outside its class.
    /// </summary>
    static async Task ValidatePlacementTree(FbConnection db, FbTransaction tx,
        int root, int addedClass, RestaurantModifierOption addedOption,
        CancellationToken ct)
    {
        // Holds only the classes on the current recursion path; a class may appear again on a
        // sibling branch, but seeing it again on its own path is a cycle.
        var path = new HashSet<int>();
        var nodes = 0;
        async Task Walk(int id, int depth)
        {
            // Counts every Walk call, including repeat visits to an item, against the same 8-level
            // and 256-node limits.
            if (depth > 8 || ++nodes > 256)
                throw new SaleConflictException(
                    "The modifier configuration contains a cycle or exceeds its supported size.");
            var classes = await PlacementRows(db, tx,
                @"SELECT m.ID,m.JUMPGMS,m.XSORT FROM MODIFIER m JOIN ITEMS_MODI a ON a.IDMODIFIER=m.ID
                      WHERE a.IDITEM=@id AND COALESCE(m.XACTIVE,0)=1 ORDER BY m.XSORT,m.DESCRIP", id, ct);
            foreach (var child in classes)
            {
                var childId = PlacementInt(child[0]);
                if (!path.Add(childId))
                    throw new SaleConflictException(
                        "The modifier configuration contains a cycle or exceeds its supported size.");
                // The added class gets a synthetic MODIFIER-shaped row marked active, with 1 for
                // XSORT, MINSELECT and MAXSELECT, so nothing is read from MODIFIER for it.
                var childClass = childId == addedClass
                    ? new[] { addedClass.ToString(CultureInfo.InvariantCulture),
                        "Added class", "1", "1", "1", "1", null, "0", "0" }
                    : await PlacementClass(db, tx, childId, ct);
                if (childClass[5] != "1")
                    throw new SaleConflictException("Choose an active modifier class.");
                // When addedOption names a different class, the added class's options are taken
                // from the items that carry it in ITEMS_MODI, each given as active with MODI=1,
                // and COALESCE(1,0)=1 keeps all of them.
                var options = await PlacementRows(db, tx,
                    (childId == addedClass && addedOption.ClassId != childId
                        ? "SELECT IDITEM AS IDMENU,0 AS CATEGORY,0 AS XORDER,1 AS XACTIVE,1 AS MODI FROM ITEMS_MODI WHERE IDMODIFIER=@id "
                        : "SELECT IDMENU,CATEGORY,XORDER,XACTIVE,MODI FROM TOMODIFIER WHERE CODMENU=@id ") +
                    @"AND COALESCE(" + (childId == addedClass && addedOption.ClassId != childId
                        ? "1" : "XACTIVE") + @",0)=1 ORDER BY XORDER,IDMENU", childId, ct);
                // The added button must appear among the added class's options as active with
                // MODI=1.
                if (childId == addedClass && !options.Any(option =>
                        PlacementInt(option[0]) == addedOption.ItemId &&
                        option[3] == "1" && option[4] == "1"))
                    throw new SaleConflictException(
                        "The added button is outside the existing modifier class.");
                foreach (var option in options)
                {
                    var optionId = PlacementInt(option[0]);
                    // Only MODI=1 options lead further; other options are accepted without looking
                    // below them.
                    if (option[4] == "1") await Walk(optionId, depth + 1);
                }
                // Popping the class after its subtree lets later siblings reuse it without it
                // counting as a cycle.
                path.Remove(childId);
            }
        }
        await Walk(root, 0);
    }

    public static FirebirdSaleGateway ForQueuedMaintenance(
        FirebirdAddress main, FirebirdAddress sales, FirebirdSessionCredentials credentials,
        string clientTarget, string serverTarget)
    {
        return new FirebirdSaleGateway(main, sales, credentials, clientTarget, serverTarget);
    }

    internal FirebirdSaleGateway(FirebirdAddress main, FirebirdAddress sales,
        FirebirdSessionCredentials credentials, string clientTarget, string serverTarget)
        : this(main, sales, credentials, true, null, default(bool?))
    {
        // TargetId was set by the chained constructor, so the server check has to run before it is
        // overwritten with clientTarget.
        if (TargetId != serverTarget || !CommercialCloseoutQueueRules.IsIdentity(clientTarget))
            throw new ArgumentException("The paired sale server databases changed.");
        queuedServerTarget = TargetId;
        TargetId = clientTarget;
    }

    internal async Task<DateTimeOffset?> ReadSaleQueueMarker(FbConnection db, FbTransaction tx,
        CommercialSaleEnvelope e, SalePostingPart part, CancellationToken cancellation)
        => (await ReadSaleQueueReceipt(db, tx, e, part, cancellation))?.CommittedAt;

    /// <summary>
    /// Detail rows are put in NOLINE order so that plan row i lines up with database row i; Single
    /// throws if a row lacks NOLINE or has it twice.
    /// </summary>
    static async Task VerifySaleQueueRows(FbConnection db, FbTransaction tx,
        FirebirdSaleWritePlan plan, string invoice, SalePostingPart part, CancellationToken cancellation)
    {
        var rows = part == SalePostingPart.Main ? new[] { plan.Header }
            : plan.Details.OrderBy(x => Convert.ToInt32(x.Values.Single(v => v.Column == "NOLINE").Value)).ToArray();
        if (rows.Length == 0)
            throw new SaleConflictException("The queued receipt has no detail rows.");
        var selected = rows.SelectMany(row => row.Values.Select(v => v.Column))
            .Distinct(StringComparer.Ordinal).ToArray();
        // Asking for one row more than expected exposes extra saved rows: with 3 planned details,
        // a fourth stored row makes the count 4 and the check fails. All rows are read from the
        // first plan row's table.
        await using var c = new FbCommand("SELECT FIRST " + (rows.Length + 1).ToString() + " " +
            string.Join(",", selected.Select(name => "\"" + name + "\"")) + " FROM " + rows[0].Table +
            " WHERE NUMINV=@invoice" + (part == SalePostingPart.Detail ? " ORDER BY NOLINE" : ""), db, tx)
        { CommandTimeout = 10 };
        c.Parameters.Add("@invoice", FbDbType.VarChar, 11).Value = invoice;
        var actual = new List<IReadOnlyList<object>>();
        await using (var r = await c.ExecuteReaderAsync(cancellation))
        {
            while (await r.ReadAsync(cancellation))
            {
                var values = new object[r.FieldCount];
                r.GetValues(values);
                actual.Add(values);
            }
        }
        // Each plan row is compared against the stored values taken out in its own column order; a
        // count mismatch or any result other than Matching is a conflict.
        if (actual.Count != rows.Length || rows.Select((row, i) => FirebirdPostingComparison.Compare(
                new ComparisonInput<SaleSqlInsert>(row),
                new ComparisonInput<IReadOnlyList<object>>(row.Values
                    .Select(v => actual[i][Array.IndexOf(selected, v.Column)]).ToArray())).Result)
            .Any(result => result != CommercialReviewResult.Matching))
            throw new SaleConflictException("The saved " + rows[0].Table +
                " rows differ from this queued sale. Inventory was not reapplied.");
    }

    internal async Task<DateTimeOffset> ReadQueuedPartTime(CommercialSaleEnvelope e,
        SalePostingPart part, CancellationToken cancellation)
    {
        // Main reads from the main database and Detail from the sales database, which is where
        // each part's receipt lives.
        await using var db = NewConnection(part == SalePostingPart.Main ? main : sales);
        await db.OpenAsync(cancellation);
        await using var tx = ReadTransaction(db);
        return await ReadSaleQueueMarker(db, tx, e, part, cancellation) ??
            throw new IOException("The detail acknowledgement is unavailable; retry the same sale.");
    }

    internal async Task<FinancialApplyReport> ReadQueuedPartReport(CommercialSaleEnvelope e,
        SalePostingPart part, CancellationToken cancellation)
    {
        await using var db = NewConnection(part == SalePostingPart.Main ? main : sales);
        await db.OpenAsync(cancellation);
        await using var tx = ReadTransaction(db);
        var receipt = await ReadSaleQueueReceipt(db, tx, e, part, cancellation) ??
            throw new IOException("The receive result is unavailable; retry the same sale.");
        // A receipt without a report counts as a full apply: 1 row for Main, or the sale's detail
        // count, with no omissions.
        return receipt.Report ?? new FinancialApplyReport(
            part == SalePostingPart.Main ? 1 : e.Posting.Sale.Details.Count,
            Array.Empty<FinancialOmission>(), null, null);
    }

    /// <summary>
    /// Tags each value by kind so "5" as text and 5 as a number differ. Dates keep only year, month
    /// and day, and numbers go through decimal and G29, so 5 and 5.00 both give "N:5"; a value
    /// Convert.ToDecimal cannot handle throws.
    /// </summary>
    static string NamedRowFingerprint(IEnumerable<object> values) =>
        CommercialSaleRules.Fingerprint(values.Select(value => value switch
        {
            DBNull => "NULL",
            DateTime date => "D:" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            string text => "S:" + text,
            _ => "N:" + Convert.ToDecimal(value, CultureInfo.InvariantCulture)
                .ToString("G29", CultureInfo.InvariantCulture)
        }).ToArray());

    static async Task LockSaleRewards(FbConnection db, FbTransaction tx, CommercialSalePosting posting, CancellationToken cancellation)
    {
        // Refund tenders can make the sum negative, and then the balance check below is skipped
        // while the balance row is still locked.
        var redeemed = posting.Sale.Tenders.Where(x => x.Kind == TenderKind.Reward).Sum(x => x.SignedAmount);
        var loyalty = posting.Sale.Loyalty;
        // With nothing redeemed and nothing earned, no loyalty rows are read or locked.
        if (loyalty is null || (redeemed == 0m && loyalty.Earned <= 0m)) return;
        if (await Count(db, tx, "SELECT COUNT(*) FROM LOYALTY_CUS WHERE ID=@value", loyalty.MemberId, cancellation) != 1)
        {
            throw new SaleConflictException("The loyalty member is no longer available.");
        }
        // WITH LOCK holds the balance row until this transaction ends, so posting in the same
        // transaction sees a balance no one else can change.
        await using var balance = new FbCommand(
            "SELECT BALANCE FROM LOYALTY_BAL WHERE IDLOYALTY=@member WITH LOCK", db, tx)
        { CommandTimeout = 5 };
        balance.Parameters.Add("@member", FbDbType.Integer).Value = loyalty.MemberId;
        await using var reader = await balance.ExecuteReaderAsync(cancellation);
        if (!await reader.ReadAsync(cancellation) || reader.IsDBNull(0)) throw new SaleConflictException("The loyalty member's balance record is missing.");
        var locked = reader.GetDecimal(0);
        if (await reader.ReadAsync(cancellation)) throw new SaleConflictException("The loyalty member's balance record is duplicated.");
        // For example, redeeming 30 against a locked balance of 25 throws; redeeming 25 or less
        // passes.
        if (redeemed > 0m && redeemed > locked)
            throw new SaleConflictException("This member's reward balance changed. Review the saved payment before continuing; no receipt or points were posted.");
    }
}
