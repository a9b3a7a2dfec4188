/*
 * Serves paged product lists for the POS menu screens and the restaurant catalog from a Firebird
 * database. Each public method runs its queries inside one Read callback, which supplies the
 * connection and transaction. MenuWindowAsync turns a source into an ordered SQL query and reads a
 * 48-row window, which is three 16-row pages, counting the rows first and checking that the row
 * count agrees with that total. MenuPrefetchPageAsync reads one neighbouring page and accepts it
 * only if the total and the boundary row still match what the caller shows. The restaurant methods
 * load the visible department/section tree and product pages, and probe the SETUP table for its
 * NMI columns before reading them.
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

public sealed partial class FirebirdPosCatalog : IPosProductListCatalog, IPosCatalog, IPosProductAvailability, IPosOperationAccess, IPosMasterAccess, IPosReturnCatalog, IPosCustomerCatalog, IPosLoyaltyCatalog, IFingerprintAccess, IPosKioskModifierPrices, IPosKioskCategoryImages, IPosKioskMenuCatalog, IPosMenuPageCatalog, IPosModifierCatalog, IRestaurantCatalog
{
    // A prefetched neighbour page is validated against the total and the
    // boundary product the caller already shows before it is accepted.
    public Task<ProductListWindowResult> MenuPrefetchPageAsync(
        PosProductListSource source,
        int requestedPage,
        string filter,
        int expectedTotal,
        PosMenu boundary,
        bool forward,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Id < 0) throw new ArgumentOutOfRangeException(nameof(source));
        ArgumentNullException.ThrowIfNull(boundary);
        // The bounds are checked before any database work, so a page with no valid neighbour fails
        // at once; the returned tuple is discarded here and computed again inside
        // ReadProductPrefetchPage.
        ProductPrefetchBounds(expectedTotal, requestedPage, forward);
        // Legacy menus go to the menu-id overload with false as its flag, so the source-kind
        // checks below never apply to them.
        if (source.Kind == PosProductListKind.LegacyMenu)
            return MenuPrefetchPageAsync(source.Id, false, requestedPage, filter, expectedTotal, boundary, forward, cancellation);
        // The pattern fails both when RelatedSectionId is null and when it is negative, so a
        // combined source always carries a usable section id.
        if (source.Kind == PosProductListKind.DepartmentWithSection &&
            (source.RelatedSectionId is not { } related || related < 0))
            throw new ArgumentException("The related section identity is required.", nameof(source));
        // Any other kind is rejected before a read is opened, so the branches below only ever see
        // these four kinds.
        if (source.Kind is not (PosProductListKind.Department or PosProductListKind.DepartmentWithSection or
            PosProductListKind.Section or PosProductListKind.DepartmentWithSections))
            throw new ArgumentOutOfRangeException(nameof(source));
        // The filter is normalized once, so the count, the rows and the returned result all carry
        // the same trimmed, upper-case text.
        var search = NormalizeProductWindowFilter(filter);
        return Read(async (db, tx) =>
        {
            var activeItems = await CatalogArchive.Active(db, tx, "ITEMS", "i", cancellation);
            string sourceSql;
            (string Name, object Value)[] sourceParameters;
            // Sources that span a department and its sections join items to both group tables, so
            // activity predicates are fetched for both, under the aliases d and s.
            if (source.Kind is PosProductListKind.DepartmentWithSection or PosProductListKind.DepartmentWithSections)
            {
                var activeDepartment = await CatalogArchive.Active(db, tx, "DPTO", "d", cancellation);
                var activeSection = await CatalogArchive.Active(db, tx, "SECTION", "s", cancellation);
                if (source.Kind == PosProductListKind.DepartmentWithSections)
                {
                    sourceSql = AlaCarteDepartmentSql(activeItems, activeDepartment, activeSection);
                    sourceParameters = [("department", source.Id)];
                }
                else
                {
                    sourceSql = AlaCarteCombinedSql(activeItems, activeDepartment, activeSection);
                    sourceParameters =
                    [
                        ("department", source.Id),
                        ("section", source.RelatedSectionId!.Value)
                    ];
                }
            }
            else
            {
                // A single department or section uses one builder; the table name is passed in,
                // and the visibility column differs by table: VIEWPOS for DPTO, VIEW_POS for
                // SECTION.
                var department = source.Kind == PosProductListKind.Department;
                var group = department ? "DPTO" : "SECTION";
                var activeGroup = await CatalogArchive.Active(db, tx, group, "g", cancellation);
                sourceSql = AlaCarteItemsSql(
                    group,
                    group,
                    department ? "VIEWPOS" : "VIEW_POS",
                    activeItems,
                    activeGroup);
                sourceParameters = [("source", source.Id)];
            }
            // legacyColumns is false, so every product built from these rows gets CODMENU 0 and
            // button colour 8.
            return await ReadProductPrefetchPage(db, tx, sourceSql, sourceParameters, false, requestedPage, search,
                expectedTotal, boundary, forward, cancellation);
        }, cancellation);
    }
    private static async Task<ProductListWindowResult> ReadProductPrefetchPage(FbConnection db, FbTransaction transaction, string sourceSql, (string Name, object Value)[] parameters, bool legacyColumns, int requestedPage, string filter, int expectedTotal, PosMenu boundary, bool forward, CancellationToken cancellation)
    {
        // The bounds come from the expected total rather than the one read from the database; a
        // mismatch between the two is caught just below.
        var (offset, skip, count) = ProductPrefetchBounds(expectedTotal, requestedPage, forward);
        var (countSql, rowsSql) = ProductPrefetchSql(sourceSql, filter.Length != 0);
        var filtered = filter.Length == 0
            ? parameters
            : parameters.Concat([("filter", filter)]).ToArray();
        // The count runs with the same filter parameter as the rows query, so both see the same
        // filtered set.
        var countRows = await Query(db, transaction, countSql, cancellation, filtered);
        var total = One(countRows, "product count").Int("TOTAL");
        // A changed boundary is a changed catalog order. Never reinterpret an
        // old page token against different rows or a different requested size.
        if (total != expectedTotal) throw ProductPrefetchChanged();
        // For a forward read, skip starts one row before the page, so the first row returned is
        // the previous page's last row.
        var rows = await Query(db, transaction, rowsSql, cancellation, filtered.Concat([("offset", skip)]).ToArray());
        cancellation.ThrowIfCancellationRequested();
        // Example: with total 40, forward page 2 gives offset 32, skip 31 and count 8, so exactly
        // 9 rows (31 to 39) must come back; any other number means rows were added or removed.
        if (rows.Count != count + 1) throw ProductPrefetchChanged();
        // Exactly one adjacent sentinel is proof enough: forward reads older row 15,
        // while backward reads newer row 0, so scanning the whole window is redundant.
        var sentinel = forward ? rows[0] : rows[^1];
        // Id, name and code must all match ordinally, so a boundary product that was renamed or
        // recoded also counts as a change.
        if (sentinel.Int("IDMENU") != boundary.Id
            || !string.Equals(sentinel.Text("DESCRIP"), boundary.Name, StringComparison.Ordinal)
            || !string.Equals(sentinel.Text("CMD"), boundary.Code, StringComparison.Ordinal))
        {
            throw ProductPrefetchChanged();
        }
        // A forward read drops the leading sentinel; a backward read keeps the first count rows
        // and leaves out the trailing sentinel at offset plus 16.
        var products = rows.Skip(forward ? 1 : 0).Take(count)
            .Select(r => new PosMenu(r.Int("IDMENU"), r.Text("DESCRIP"), r.Text("CMD"), legacyColumns ? r.Int("CODMENU") : 0, legacyColumns ? r.Int("BTNCOLOR") : 8, 0, false, r.Text("IMG")))
            .ToArray();
        // The result reports the requested page and its offset as they are, with none of the
        // clamping the window path applies.
        return new(total, offset, requestedPage, filter, Array.AsReadOnly(products));
    }
    /// <summary>
    /// Page 0 cannot be prefetched forward because no earlier row exists to anchor it; backward
    /// needs a row after the page, so count is then always 16. Example: total 40, backward page 1
    /// gives offset 16, and 32 &lt; 40 passes, so skip is 16 and count is 16.
    /// </summary>
    internal static (int Offset, int Skip, int Count) ProductPrefetchBounds(int total, int page, bool forward)
    {
        if (total <= 0) throw new ArgumentOutOfRangeException(nameof(total));
        // Multiplying in long keeps a large page number from overflowing before it is compared
        // with total.
        var offset = page * 16L;
        if (page < 0 || offset >= total
            || forward && offset == 0
            || !forward && offset + 16L >= total)
        {
            throw new ArgumentOutOfRangeException(nameof(page));
        }
        // The casts cannot lose data because offset is already known to be below total, which is
        // an int.
        return ((int)offset, (int)(forward ? offset - 1 : offset), Math.Min(16, total - (int)offset));
    }
    internal static (string CountSql, string RowsSql) ProductPrefetchSql(string sourceSql, bool filtered)
    {
        var current = ProductWindowSql(sourceSql, filtered);
        // This swaps the window query's 48-row limit for 17, one page plus the sentinel row, and
        // keeps the rest of the SQL. It depends on ProductWindowSql's rows text starting with
        // exactly that prefix.
        return (current.CountSql, "SELECT FIRST 17" + current.RowsSql["SELECT FIRST 48".Length..]);
    }
    /// <summary>
    /// A total mismatch, a wrong row count and a boundary mismatch all raise this same exception.
    /// </summary>
    private static IOException ProductPrefetchChanged() =>
        new("The product list changed while preparing the next page.");
    // Each read covers the requested 16-row page and its two neighbours for
    // hysteresis. Total and page rows travel together, so no caller can pair a
    // count with a different page.
    public Task<ProductListWindowResult> MenuWindowAsync(int menu, bool sectionTouch, int requestedPage, string filter, CancellationToken cancellation = default)
    {
        if (menu < 0) throw new ArgumentOutOfRangeException(nameof(menu));
        var search = NormalizeProductWindowFilter(filter);
        return Read(async (db, tx) =>
        {
            // Both branches alias their columns to IDMENU, DESCRIP, CMD, CODMENU, BTNCOLOR and
            // IMG, the names ReadProductWindow reads. The section-touch branch maps SECTION to
            // CODMENU and uses a fixed colour of 8. The activity predicate is requested with an
            // empty alias because ITEMS is unqualified there.
            var active = sectionTouch
                ? $"SELECT ID AS IDMENU,DESCRIP,BARCODE AS CMD,SECTION AS CODMENU,8 AS BTNCOLOR,IMAGE_PATH AS IMG FROM ITEMS WHERE SECTION=@menu AND {await CatalogArchive.Active(db, tx, "ITEMS", "", cancellation)} ORDER BY DESCRIP,ID"
                : $"SELECT IDMENU,DESCRIP,CMD,CODMENU,BTNCOLOR,IMG FROM TOITEM m WHERE CODMENU=@menu AND {await CatalogArchive.MenuAvailable(db, tx, "m", cancellation)} ORDER BY DESCRIP,IDMENU";
            // legacyColumns is true, so CODMENU and BTNCOLOR are taken from the rows instead of
            // the defaults.
            return await ReadProductWindow(db, tx, active, [("menu", menu)], true, requestedPage, search, cancellation);
        }, cancellation);
    }
    public Task<ProductListWindowResult> MenuWindowAsync(
        PosProductListSource source,
        int requestedPage,
        string filter,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Id < 0) throw new ArgumentOutOfRangeException(nameof(source));
        // The checks and query construction match MenuPrefetchPageAsync, so a window and a
        // prefetch for the same source order the same rows.
        if (source.Kind == PosProductListKind.LegacyMenu)
            return MenuWindowAsync(source.Id, false, requestedPage, filter, cancellation);
        if (source.Kind == PosProductListKind.DepartmentWithSection &&
            (source.RelatedSectionId is not { } related || related < 0))
            throw new ArgumentException("The related section identity is required.", nameof(source));
        if (source.Kind is not (PosProductListKind.Department or PosProductListKind.DepartmentWithSection or
            PosProductListKind.Section or PosProductListKind.DepartmentWithSections))
            throw new ArgumentOutOfRangeException(nameof(source));
        var search = NormalizeProductWindowFilter(filter);
        return Read(async (db, tx) =>
        {
            var activeItems = await CatalogArchive.Active(db, tx, "ITEMS", "i", cancellation);
            string sourceSql;
            (string Name, object Value)[] sourceParameters;
            // Classic distinguishes each ordinary counter and Retail's listed
            // catalogs by row presence. À-la-carte deliberately names VISIBLE=1
            // in both its group list and its direct/grouped product lists.
            // A persisted unlisted row is not a selectable counter; the owner
            // flag narrows only against the active scoped catalog, never global.
            if (source.Kind is PosProductListKind.DepartmentWithSection or PosProductListKind.DepartmentWithSections)
            {
                // The relation, active subgroup, visibility, then parent are
                // one page-local predicate. Trusted activation and VISIBLE=1 own the group surface.
                var activeDepartment = await CatalogArchive.Active(db, tx, "DPTO", "d", cancellation);
                var activeSection = await CatalogArchive.Active(db, tx, "SECTION", "s", cancellation);
                if (source.Kind == PosProductListKind.DepartmentWithSections)
                {
                    sourceSql = AlaCarteDepartmentSql(activeItems, activeDepartment, activeSection);
                    sourceParameters = [("department", source.Id)];
                }
                else
                {
                    sourceSql = AlaCarteCombinedSql(activeItems, activeDepartment, activeSection);
                    sourceParameters =
                    [
                        ("department", source.Id),
                        ("section", source.RelatedSectionId!.Value)
                    ];
                }
            }
            else
            {
                var department = source.Kind == PosProductListKind.Department;
                var group = department ? "DPTO" : "SECTION";
                var activeGroup = await CatalogArchive.Active(db, tx, group, "g", cancellation);
                sourceSql = AlaCarteItemsSql(
                    group,
                    group,
                    department ? "VIEWPOS" : "VIEW_POS",
                    activeItems,
                    activeGroup);
                sourceParameters = [("source", source.Id)];
            }
            // Non-legacy sources have no CODMENU or BTNCOLOR columns to read, so legacyColumns is
            // false.
            return await ReadProductWindow(db, tx, sourceSql, sourceParameters, false, requestedPage, search, cancellation);
        }, cancellation);
    }
    /// <summary>
    /// Reads the count, then the window. If the number of rows doesn't match what that count
    /// predicts, it tries once more and throws after a second failure.
    /// </summary>
    private static async Task<ProductListWindowResult> ReadProductWindow(FbConnection db, FbTransaction tx,
        string sourceSql, (string Name, object Value)[] parameters, bool legacyColumns,
        int requestedPage, string filter, CancellationToken cancellation)
    {
        var (content, page) = ProductWindowSql(sourceSql, filter.Length != 0);
        var filtered = filter.Length == 0 ? parameters
            : parameters.Concat([("filter", filter)]).ToArray();
        // The rows are accepted only if their count matches the total read
        // before them; if the catalog changed in between, read once more.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var countRows = await Query(db, tx, content, cancellation, filtered);
            var total = One(countRows, "product count").Int("TOTAL");
            // The requested page is clamped into range, and the window start is placed around it;
            // the clamped page is what the result reports.
            var (actualPage, skip) = ProductWindowBounds(total, requestedPage);
            // Header-only semantics are intentional: the UI distinguishes a real
            // no-match from no opened source by its source/query state, while a
            // scrolled first stale/no-match response is still reset to page zero.
            if (total == 0) return new(0, 0, 0, filter, Array.Empty<PosMenu>());
            var rows = await Query(db, tx, page, cancellation,
                filtered.Concat([("offset", skip)]).ToArray());
            // Example: with total 100, requested page 6 gives skip 64, so the expected row count
            // is min(48, 36) = 36.
            if (rows.Count == Math.Min(48, total - skip))
            {
                var products = rows.Select(r => new PosMenu(r.Int("IDMENU"), r.Text("DESCRIP"), r.Text("CMD"),
                    legacyColumns ? r.Int("CODMENU") : 0, legacyColumns ? r.Int("BTNCOLOR") : 8, 0, false, r.Text("IMG"))).ToArray();
                return new(total, skip, actualPage, filter, Array.AsReadOnly(products));
            }
        }
        throw new IOException("The product list changed while loading. Please try again.");
    }
    /// <summary>
    /// Null becomes empty; upper-casing matches the UPPER(w.DESCRIP) comparison that
    /// ProductWindowSql emits.
    /// </summary>
    internal static string NormalizeProductWindowFilter(string filter) =>
        (filter ?? "").Trim().ToUpperInvariant();
    /// <summary>
    /// Example: total 100 gives 7 pages. Page 6 is clamped as is, and first = clamp(5, 0, 4) = 4,
    /// so the offset is 64. Page 0 gives first 0. Page 20 is clamped to 6. Total 0 still yields
    /// page 0 at offset 0.
    /// </summary>
    internal static (int Page, int Offset) ProductWindowBounds(int total, int requestedPage)
    {
        if (total < 0) throw new ArgumentOutOfRangeException(nameof(total));
        // Adding 15 in long rounds up to whole pages without overflowing when total is close to
        // int.MaxValue.
        var pages = Math.Max(1, (int)((total + 15L) / 16));
        var page = Math.Clamp(requestedPage, 0, pages - 1);
        // The window starts one page before the requested one, so that page usually sits in the
        // middle; near the end it is pulled back so that three pages still fit.
        var first = Math.Clamp(page - 1, 0, Math.Max(0, pages - 3));
        return (page, first * 16);
    }
    internal static (string CountSql, string RowsSql) ProductWindowSql(string sourceSql, bool filtered)
    {
        // Only the last ORDER BY is removed; the source becomes a derived table w, and the outer
        // query sorts by DESCRIP then IDMENU. Any source must therefore expose both columns.
        var orderSeparator = sourceSql.LastIndexOf(" ORDER BY ", StringComparison.Ordinal);
        if (orderSeparator < 0 || !sourceSql.StartsWith("SELECT ", StringComparison.Ordinal))
            throw new ArgumentException("An ordered catalog query is required.", nameof(sourceSql));
        var projection = sourceSql[..orderSeparator];
        // The filter is applied outside the source query, so it works the same for every source
        // shape.
        var from = " FROM (" + projection + ") w" +
            (filtered ? " WHERE UPPER(w.DESCRIP) CONTAINING @filter" : "");
        return ("SELECT COUNT(*) AS TOTAL" + from,
            "SELECT FIRST 48 SKIP @offset w.*" + from + " ORDER BY w.DESCRIP,w.IDMENU");
    }
    /// <summary>
    /// Returns one product only when its department is visible and active. The item must also have
    /// no section (null or 0) or a visible, active one.
    /// </summary>
    public Task<PosProduct?> RestaurantProductAsync(int id, CancellationToken cancellation = default) => Read(async (db, tx) =>
    {
        var columns = ItemColumns;
        // Staff-row existence belongs on the aggregate surface (the category
        // parents, not these leaves); per-leaf tests added latency without proof.
        var activeItem = await ActiveItemFrom(db, tx, cancellation);
        var activeDepartment = await CatalogArchive.Active(db, tx, "DPTO", "d", cancellation);
        var activeSection = await CatalogArchive.Active(db, tx, "SECTION", "s", cancellation);
        // The predicates refer to the aliases i, d and s, so the FROM text built by ActiveItemFrom
        // has to supply those tables.
        var rows = await Query(db, tx,
            "SELECT FIRST 1 " + columns + activeItem +
            " WHERE i.ID=@id AND d.VIEWPOS=1 AND " + activeDepartment +
            " AND (COALESCE(i.SECTION,0)=0 OR (s.VIEW_POS=1 AND " + activeSection + "))",
            cancellation, [("id", id)]);
        // A missing, hidden or inactive item all give null, and the three cases are not told
        // apart.
        return rows.Count == 0 ? null : Product(rows[0]);
    }, cancellation);
    public Task<RestaurantCatalogTree> LoadRestaurantCatalogAsync(CancellationToken cancellation = default) => Read(async (db, tx) =>
    {
        // Two DPTO predicates are needed: one with no alias for the plain department query and one
        // with alias d for the join in the section query.
        var activeDepartment = await CatalogArchive.Active(db, tx, "DPTO", "", cancellation);
        var departments = await Query(db, tx, $"SELECT ID,DESCRIP FROM DPTO WHERE VIEWPOS=1 AND {activeDepartment} ORDER BY ID",
            cancellation);
        var activeSection = await CatalogArchive.Active(db, tx, "SECTION", "s", cancellation);
        var activeDepartmentJoin = await CatalogArchive.Active(db, tx, "DPTO", "d", cancellation);
        // A section is listed only while its parent department is also visible and active, so the
        // tree never holds an orphaned section.
        var sections = await Query(db, tx,
            $"SELECT s.ID,s.DESCRIP,s.DPTO FROM SECTION s JOIN DPTO d ON d.ID=s.DPTO WHERE s.VIEW_POS=1 AND d.VIEWPOS=1 AND {activeSection} AND {activeDepartmentJoin} ORDER BY s.ID",
            cancellation);
        return new RestaurantCatalogTree(
            departments.Select(x => new RestaurantCatalogGroup(x.Int("ID"), x.Text("DESCRIP"))).ToArray(),
            sections.Select(x => new RestaurantCatalogGroup(x.Int("ID"), x.Text("DESCRIP"), x.Int("DPTO"))).ToArray());
    }, cancellation);
    public Task<RestaurantProductPage> RestaurantProductsAsync(int department, int section, string? query, int page, CancellationToken cancellation = default)
    {
        // The query is trimmed before its length is checked, so the 60-character limit applies to
        // the trimmed text.
        query = (query ?? "").Trim();
        // Capping page at 10000 keeps page * 16 at no more than 160000, which is inlined as a
        // literal SKIP below.
        if (department < 0 || section < 0 || page < 0 || page > 10000 || query.Length > 60)
            throw new ArgumentException("Choose a valid menu page.");
        // Query, department and section are the three independent restaurant
        // filters; any empty value is omitted and never used as an ID of zero.
        return Read(async (db, tx) =>
        {
            var activeDepartment = await CatalogArchive.Active(db, tx, "DPTO", "d", cancellation);
            var activeSection = await CatalogArchive.Active(db, tx, "SECTION", "s", cancellation);
            var where = "d.VIEWPOS=1 AND " + activeDepartment +
                " AND (COALESCE(i.SECTION,0)=0 OR (s.VIEW_POS=1 AND " + activeSection + "))";
            var parameters = new List<(string Name, object Value)>();
            // Zero means no filter: the condition and its parameter are left out.
            if (department != 0) { where += " AND i.DPTO=@department"; parameters.Add(("department", department)); }
            if (section != 0) { where += " AND i.SECTION=@section"; parameters.Add(("section", section)); }
            if (query.Length != 0)
            {
                where += " AND (i.DESCRIP CONTAINING @query OR i.BARCODE CONTAINING @query)";
                parameters.Add(("query", query));
            }
            // Reading 17 rows, one more than a page, shows whether another page exists without
            // running a separate count.
            var rows = await Query(
                db, tx,
                "SELECT FIRST 17 SKIP " + (page * 16).ToString(CultureInfo.InvariantCulture) +
                " " + ItemColumns + (await ActiveItemFrom(db, tx, cancellation)) + "WHERE " + where +
                " ORDER BY i.DESCRIP,i.ID",
                cancellation,
                parameters.ToArray());
            // Only 16 products are returned; the 17th row sets the has-more flag.
            return new RestaurantProductPage(rows.Take(16).Select(Product).ToArray(), page, rows.Count > 16);
        }, cancellation);
    }
    // A complete three-column schema proves whether the restaurant NMI
    // credential columns are present. On databases without them, reading any
    // selected column would be a query error rather than a non-empty result.
    public Task<RestaurantNmiSetupSnapshot> ReadRestaurantNmiSetupAsync(
        CancellationToken cancellation = default) => Read(async (db, tx) =>
    {
        // Firebird pads RDB$FIELD_NAME with trailing blanks, so TRIM is needed for the names to
        // compare equal to the set below.
        var names = await Query(
            db,
            tx,
            "SELECT TRIM(RDB$FIELD_NAME) AS NAME FROM RDB$RELATION_FIELDS " +
            "WHERE RDB$RELATION_NAME='SETUP' AND RDB$FIELD_NAME IN ('ID','NMI_NORBEVO','NMI_GATEWAY','NMI_REV')",
            cancellation);
        var present = names.Select(row => row.Text("NAME")).ToHashSet(StringComparer.Ordinal);
        // If any of the four columns is missing, the result is a not-present snapshot, and SETUP
        // is never queried for them.
        if (!new[] { "ID", "NMI_NORBEVO", "NMI_GATEWAY", "NMI_REV" }.All(present.Contains))
            return new RestaurantNmiSetupSnapshot(false, null, "", "", "");

        // Two rows are read so that One can see when SETUP holds more than one row, instead of
        // getting a silently truncated set.
        var rows = await Query(
            db,
            tx,
            "SELECT FIRST 2 ID,NMI_NORBEVO,NMI_GATEWAY,NMI_REV FROM SETUP ORDER BY ID",
            cancellation);
        var setup = One(rows, "restaurant online configuration");
        return new RestaurantNmiSetupSnapshot(
            true,
            setup.Int("ID"),
            setup.Text("NMI_NORBEVO"),
            setup.Text("NMI_GATEWAY"),
            setup.Text("NMI_REV"));
    }, cancellation);
}
