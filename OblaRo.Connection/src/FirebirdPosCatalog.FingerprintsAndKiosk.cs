/*
 * Reads fingerprint templates, Kiosk extra prices, category images, Kiosk menu contents, loyalty
 * members, menu pages and modifier trees from the Firebird catalog. The queries run inside Read,
 * which supplies the connection and transaction. Most queries add an archive condition built by
 * CatalogArchive. Many queries fetch one row more than they keep: FIRST 2 exposes a duplicate
 * where exactly one row is required, and FIRST 13 exposes a further page of 12. Templates loaded
 * by LoadFingerprintsAsync are later checked byte for byte by ConfirmFingerprintAsync, which
 * rebuilds the same employee filter.
 */
using System.Collections.ObjectModel;
using OblaRo.Core;
using FirebirdSql.Data.FirebirdClient;
namespace OblaRo.Connection;
/// <summary>Read-only persistence for the current POS catalog primitives.</summary>
public sealed partial class FirebirdPosCatalog :
    IPosProductListCatalog,
    IPosCatalog,
    IPosProductAvailability,
    IPosOperationAccess,
    IPosMasterAccess,
    IPosReturnCatalog,
    IPosCustomerCatalog,
    IPosLoyaltyCatalog,
    IFingerprintAccess,
    IPosKioskModifierPrices,
    IPosKioskCategoryImages,
    IPosKioskMenuCatalog,
    IPosMenuPageCatalog,
    IPosModifierCatalog,
    IRestaurantCatalog
{
    /// <summary>Loads a bounded set of non-empty employee fingerprint templates for local 1:1 verification.</summary>
    public Task<IReadOnlyList<FingerprintCandidate>> LoadFingerprintsAsync(FingerprintPurpose purpose,
        CancellationToken cancellation) => Read<IReadOnlyList<FingerprintCandidate>>(async (db, tx) =>
        {
            // The fingerprint setup is checked before the filter and the query are built.
            await RequireFingerprintSetup(db, tx, cancellation);
            // The list is created outside the try block so that the catch can dispose every
            // candidate added before a later row fails.
            var result = new List<FingerprintCandidate>();
            try
            {
                // Both fragments are pasted into the WHERE clause. ConfirmFingerprintAsync builds
                // the same pair, so a template that passes here passes the same rules there.
                var authorization = FingerprintEmployeeFilter(purpose);
                var archived = await CatalogArchive.Active(db, tx, "EMPLOYEE", "e", cancellation);
                // FIRST 2049 caps how many templates are loaded. ORDER BY f.ID decides which rows
                // fall inside that cap. The five-second timeout bounds the query.
                await using var command = new FbCommand("SELECT FIRST 2049" +
                    " f.ID,f.TEMPLATE FROM FINGERP f JOIN EMPLOYEE e ON e.ID=f.ID WHERE " + authorization + " AND " + archived +
                    " ORDER BY f.ID", db, tx) { CommandTimeout = 5 };
                await using var reader = await command.ExecuteReaderAsync(cancellation);
                while (await reader.ReadAsync(cancellation))
                {
                    // A NULL template aborts the whole load instead of skipping that employee.
                    if (reader.IsDBNull(1)) throw new InvalidOperationException(
                        "An employee fingerprint is empty. Review FINGERP in Back Office.");
                    // GetBytes with a null buffer returns the field length without copying, so the
                    // array can be sized exactly.
                    var length = reader.GetBytes(1, 0, null, 0, 0);
                    // The length must be between 1 and 32768 bytes, so a 40000-byte template
                    // throws. The checked cast on the next line therefore cannot overflow.
                    if (length <= 0 || length > 32768) throw new InvalidOperationException(
                        "An employee fingerprint has an unsupported format. Review FINGERP in Back Office.");
                    var template = new byte[checked((int)length)];
                    // The candidate is added before its bytes are copied. If the copy throws, the
                    // catch still disposes it along with the others.
                    result.Add(new FingerprintCandidate(Convert.ToInt32(reader.GetValue(0)), template));
                    // A short read throws instead of returning a truncated template.
                    if (reader.GetBytes(1, 0, template, 0, template.Length) != length) throw new IOException(
                        "The fingerprint record could not be read completely.");
                }
                return result;
            }
            catch
            {
                // On any failure every candidate collected so far is disposed before the exception
                // is rethrown, so the caller never receives a partial list.
                foreach (var candidate in result) candidate.Dispose();
                throw;
            }
        }, cancellation);

    /// <summary>Confirms one exact, authorized, noncompleted FINGERP template after physical probing.</summary>
    public Task<bool> ConfirmFingerprintAsync(FingerprintCandidate candidate,
        FingerprintPurpose purpose, CancellationToken cancellation) => Read(async (db, tx) =>
    {
        // The setup check and the filters repeat those of LoadFingerprintsAsync, so an employee
        // who has since lost authorization or been archived fails confirmation.
        await RequireFingerprintSetup(db, tx, cancellation);
        var authorization = FingerprintEmployeeFilter(purpose);
        var archived = await CatalogArchive.Active(db, tx, "EMPLOYEE", "e", cancellation);
        // FIRST 2 lets a duplicate FINGERP row for the same id show up as a count of two.
        var rows = await Query(db, tx, "SELECT FIRST 2 f.TEMPLATE FROM FINGERP f JOIN EMPLOYEE e ON e.ID=f.ID " +
            "WHERE f.ID=@id AND " + authorization + " AND " + archived, cancellation,
            ("id", candidate.EmployeeId));
        try
        {
            // The result is true only when there is exactly one row, its TEMPLATE is a byte array,
            // and every byte equals the candidate's template. An id with two stored rows returns
            // false.
            return rows.Count == 1 && rows[0].Values["TEMPLATE"] is byte[] stored &&
                stored.AsSpan().SequenceEqual(candidate.Template);
        }
        finally { foreach (var row in rows) if (row.Values["TEMPLATE"] is byte[] value) Array.Clear(value); }
    }, cancellation);
    /// <summary>Resolves only an configured POS-capable employee without loading another identity field.</summary>
    public Task<CashierIdentity?> FindFingerprintEmployeeAsync(int id, CancellationToken cancellation) => Read(async (db, tx) =>
    {
        // Only employees with POS=1 that pass the archive filter match. FIRST 2 makes a duplicate
        // id visible, and both zero and two rows return null.
        var rows = await Query(db, tx, "SELECT FIRST 2 ID,DESCRIP,OCCUPATION FROM EMPLOYEE WHERE ID=@id AND POS=1 AND " +
            await CatalogArchive.Active(db, tx, "EMPLOYEE", cancellation: cancellation), cancellation, ("id", id));
        return rows.Count == 1 ? new CashierIdentity(rows[0].Int("ID"), rows[0].Text("DESCRIP"), rows[0].Int("OCCUPATION")) : null;
    }, cancellation);
    /// <summary>
    /// Walks the in-memory modifier tree to index every option by code, then validates prices.
    /// Positive prices are taken from the tree. Zero-priced options are looked up in TOITEM, and
    /// only a positive stored price is added. The result therefore holds only codes with a price
    /// above zero.
    /// </summary>
    public Task<IReadOnlyDictionary<string, decimal>> LoadKioskExtraUnitPricesAsync(PosModifierCatalog catalog,
        CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(catalog);
        // Codes are compared ordinally, so codes that differ only in letter case count as
        // different.
        var options = new Dictionary<string, PosModifierOption>(StringComparer.Ordinal);
        // groupsSeen is shared by every recursive call, so the group limit applies to the whole
        // tree, not to each level.
        var groupsSeen = 0;
        void walk(IReadOnlyList<PosModifierGroup> groups, int depth)
        {
            // The root groups are at depth 0. The checked addition throws an OverflowException
            // instead of wrapping past the limit.
            if (depth > PosModifierEditor.MaximumDepth || checked(groupsSeen += groups.Count) > PosModifierEditor.MaximumGroups)
                throw new InvalidOperationException("The product modifier tree is too large.");
            foreach (var group in groups)
            {
                if (group.Options.Count > PosModifierEditor.MaximumOptions)
                    throw new InvalidOperationException("A product modifier group has too many choices.");
                foreach (var option in group.Options)
                {
                    // The code length must lie between MinimumCodeLength and
                    // FbTable.MaximumKeyLength, both inclusive.
                    if (option.Code.Length is < PosModifierEditor.MinimumCodeLength or > FbTable.MaximumKeyLength)
                        throw new InvalidOperationException("A product modifier code is outside the POS contract.");
                    // The same code appearing in two different branches is refused, not only a
                    // repeat within one group.
                    if (!options.TryAdd(option.Code, option)) throw new InvalidDataException(
                        "A product modifier code appears more than once in the loaded tree.");
                    // Nested groups under an option are walked one level deeper, so the depth
                    // check covers the whole tree.
                    walk(option.Groups, depth + 1);
                }
            }
        }
        walk(catalog.Groups, 0);
        var prices = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var (code, option) in options)
        {
            // The price must lie between 0 and 99,999,999.99 with at most two decimals. A value
            // such as 1.005 rounds to a different value and is refused.
            if (option.Price < 0 || option.Price > 99_999_999.99m || decimal.Round(option.Price, 2) != option.Price)
                throw new InvalidDataException("The assigned price of a Kiosk extra is invalid.");
            if (option.Price > 0) prices.Add(code, option.Price);
        }
        // Zero-priced options are kept for a database check of their stored modifier price.
        var included = options.Values.Where(option => option.Price == 0).ToArray();
        // When no option is zero-priced, no database read happens and an already completed task is
        // returned.
        if (included.Length == 0) return Task.FromResult<IReadOnlyDictionary<string, decimal>>(
            new ReadOnlyDictionary<string, decimal>(prices));
        return Read<IReadOnlyDictionary<string, decimal>>(async (db, tx) =>
        {
            foreach (var option in included)
            {
                cancellation.ThrowIfCancellationRequested();
                // Each option is matched on TOITEM.IDMENU equal to its ItemId. FIRST 2 exposes a
                // duplicate row, which throws below.
                var rows = await Query(db, tx, "SELECT FIRST 2 PRICE_MOD FROM TOITEM WHERE IDMENU=@id", cancellation, ("id", option.ItemId));
                if (rows.Count != 1) throw new InvalidOperationException(
                    "An assigned Kiosk extra no longer has exactly one modifier price.");
                if (rows[0].Values["PRICE_MOD"] is not decimal price || price < 0 || price > 99_999_999.99m || decimal.Round(price, 2) != price)
                    throw new InvalidDataException("An assigned Kiosk extra has an unavailable authoritative price.");
                // The indexer cannot collide with an earlier entry because zero-priced codes were
                // never added. A stored zero leaves the code out of the result.
                if (price > 0) prices[option.Code] = price;
            }
            return new ReadOnlyDictionary<string, decimal>(prices);
        }, cancellation);
    }
    /// <summary>Resolves the one authoritative stored category image.</summary>
    public Task<string> KioskCategoryImageAsync(PosInstallation installation, int category, CancellationToken cancellation = default)
    {
        // The station is checked before any database access.
        if (!installation.Kiosk) throw new InvalidOperationException("This picture query requires a kiosk station.");
        return Read(async (db, tx) =>
        {
            var rows = await Query(db, tx, "SELECT FIRST 2 IMG_BTN2_PATH FROM MENU WHERE ID=@category AND " +
                await CatalogArchive.Active(db, tx, "MENU", cancellation: cancellation),
                cancellation, ("category", category));
            // Null is returned when there is no row, when there are duplicate rows, or when the
            // path is not a string, even though the return type is non-nullable.
            return rows.Count == 1 && rows[0].Values["IMG_BTN2_PATH"] is string image ? image : null!;
        }, cancellation);
    }

    /// <summary>Reports menu leaves using the same descriptor, menu-authority and non-excluded-department rules as the posted screen and a department filter.</summary>
    public async Task<bool> HasKioskProductsAsync(PosInstallation installation, int? category,
        CancellationToken cancellation = default)
    {
        if (!installation.Kiosk) throw new InvalidOperationException("This menu query requires a kiosk station.");
        // These three departments are excluded from every direct item query below.
        var parameters = new List<(string, object)>
        {
            ("payin", installation.PayinDepartment), ("payout", installation.PayoutDepartment), ("coupon", installation.CouponDepartment),
        };
        // Only a negative category selects a configured menu entry, the one whose id is the negated
        // value. Single throws if no entry or more than one entry has that id.
        var menu = category is < 0 ? installation.Menu?.Single(x => x.Id == -category) : null;
        // An item must have both the department and the section flagged for POS display, must not
        // be flagged DELI, and must not belong to the pay-in, pay-out or coupon department.
        var predicate = "COALESCE(d.VIEWPOS,0)=1 AND COALESCE(s.VIEW_POS,0)=1 AND COALESCE(i.DELI,0)=0 AND i.DPTO NOT IN (@payin,@payout,@coupon)";
        if (menu is null)
        {
            // With no menu entry, a non-negative category filters by section. A null category adds
            // no section filter, so any visible item counts.
            if (category.HasValue) { predicate += " AND i.SECTION=@section"; parameters.Add(("section", category.Value)); }
        }
        else if (menu.List > 0 && installation.SectionTouch)
        {
            // The Real Kiosk shows section submenus. A product reported only
            // from another section is therefore reachable only under its own
            // selectable submenu and is never a valid leaf visit.
            predicate += " AND i.SECTION=@section";
            parameters.Add(("section", menu.List));
        }
        else if (menu.List > 0)
        {
            // Outside section-touch mode, an item qualifies directly only if a TOITEM entry of
            // this menu has the item's BARCODE as its command.
            predicate += " AND EXISTS (SELECT 1 FROM TOITEM m WHERE m.CODMENU=@menu AND m.CMD=i.BARCODE)";
            parameters.Add(("menu", menu.List));
        }
        else
        {
            // The virtual section root shows every sales-capable item. Product
            // descriptors still control visibility and availability; their
            // category does not have to match a visible private root page.
            foreach (var item in (installation.Menu ?? Array.Empty<PosMenu>())
                .Where(item => item.List == 0 && item.Code is { Length: > 0 }))
            {
                // Each root entry is resolved through FindAsync and KioskCatalogRules.Allowed, and
                // the first allowed product ends the search with true.
                var candidate = await FindAsync(item.Code, installation, cancellation);
                if (candidate != null && KioskCatalogRules.Allowed(candidate, installation)) return true;
            }
            return false;
        }
        // FIRST 1 together with the item, department and section archive filters turns the query
        // into an existence test.
        var direct = await Read(async (db, tx) => (await Query(db, tx,
            "SELECT FIRST 1 i.BARCODE FROM ITEMS i JOIN DPTO d ON d.ID=i.DPTO JOIN SECTION s ON s.ID=i.SECTION WHERE "
            + predicate + " AND " + await CatalogArchive.Active(db, tx, "ITEMS", "i", cancellation) + " AND " +
            await CatalogArchive.Active(db, tx, "DPTO", "d", cancellation) + " AND " +
            await CatalogArchive.Active(db, tx, "SECTION", "s", cancellation), cancellation, [.. parameters])).Count == 1, cancellation);
        // Only a TOITEM-backed menu outside section-touch mode continues after a miss. There each
        // menu command is checked with the same rules that the root branch uses.
        if (direct || menu is null || menu.List <= 0 || installation.SectionTouch) return direct;
        // Each page reads 13 rows and uses 12. Page 2 skips 24 rows. Pages 0 through 1000 allow at
        // most 1001 pages.
        for (var page = 0; page <= 1_000; page++)
        {
            var codes = await Read(async (db, tx) => await Query(db, tx,
                "SELECT FIRST 13 SKIP " + (page * 12) + " IDMENU,CMD FROM TOITEM m WHERE CMD<>'' AND CODMENU=@menu AND "
                + await CatalogArchive.MenuAvailable(db, tx, "m", cancellation) + " ORDER BY DESCRIP,IDMENU", cancellation,
                ("menu", menu.List)), cancellation);
            foreach (var row in codes.Take(12))
            {
                var candidate = await FindAsync(row.Text("CMD"), installation, cancellation);
                if (candidate != null && KioskCatalogRules.Allowed(candidate, installation)) return true;
            }
            // Twelve rows or fewer means this was the last page, so no allowed product exists.
            if (codes.Count <= 12) return false;
        }
        // Reached only when all 1001 pages were full and had a following row.
        throw new InvalidOperationException("Review the kiosk menu configuration.");
    }
#pragma warning disable CS9107 // Parameter is captured into the state of the enclosing type and its members (CS9107) - async closure
    /// <summary>Returns at most 80 safe, unique loyalty-member matches; callers should require an exact selection when Count is 80.</summary>
    public Task<IReadOnlyList<LoyaltyMember>> FindLoyaltyAsync(string input, CancellationToken cancellation = default)
    {
        // When Parse returns null, an empty list is returned without any database access.
        var query = LoyaltySearch.Parse(input);
        if (query is null) return Task.FromResult<IReadOnlyList<LoyaltyMember>>(Array.Empty<LoyaltyMember>());
        return Read<IReadOnlyList<LoyaltyMember>>(async (db, tx) =>
        {
            // A name uses Firebird's case-insensitive substring match CONTAINING. Phone and card
            // numbers must match exactly.
            var where = query.Kind switch
            {
                LoyaltySearchKind.Name => "DESCRIP CONTAINING @value",
                LoyaltySearchKind.Phone => "TELEPHONE=@value",
                LoyaltySearchKind.Card => "LOYALTY=@value",
                _ => throw new ArgumentOutOfRangeException(),
            };
            // At most 80 rows are returned, ordered by name and then by ID, so the same input
            // yields the same order.
            return (await Query(db, tx, "SELECT FIRST 80 ID,DESCRIP,TELEPHONE,LOYALTY FROM LOYALTY_CUS WHERE " + where + " ORDER BY DESCRIP,ID",
                cancellation, ("value", query.Value))).Select(Member).ToArray();
        }, cancellation);
    }

    /// <summary>Loads and validates one member identity, as-current points settings, and the matching unique balance.</summary>
    public Task<LoyaltySelection> ReadLoyaltyAsync(int memberId, CancellationToken cancellation = default)
    {
        // The id is checked before Read is called, so a non-positive id throws synchronously.
        if (memberId <= 0) throw new ArgumentException("Choose a loyalty member.");
        return Read(async (db, tx) =>
        {
            var member = One(await Query(db, tx, "SELECT FIRST 2 ID,DESCRIP,TELEPHONE,LOYALTY FROM LOYALTY_CUS WHERE ID=@id", cancellation, ("id", memberId)), "loyalty member");
            var setup = One(await Query(db, tx, "SELECT FIRST 2 PERCENTLOY FROM SETUP", cancellation), "loyalty settings");
            // Every section flagged NOPOINT is listed in ID order for the loyalty terms.
            var noPoints = await Query(db, tx, "SELECT ID FROM SECTION WHERE NOPOINT=1 ORDER BY ID", cancellation);
            var balances = await Query(db, tx, "SELECT FIRST 2 BALANCE FROM LOYALTY_BAL WHERE IDLOYALTY=@id",
                cancellation, ("id", memberId));
            // Two balance rows throw. No row, or a NULL BALANCE, gives a null balance instead of
            // zero.
            if (balances.Count > 1) throw new InvalidOperationException("The member has more than one loyalty balance record.");
            var value = new LoyaltySelection(Member(member),
                new LoyaltyTerms(setup.Number("PERCENTLOY"), noPoints.Select(x => x.Int("ID")).ToArray()),
                balances.Count == 1 && balances[0].Values["BALANCE"] != null ? balances[0].Number("BALANCE") : null,
                DateTimeOffset.UtcNow);
            // The assembled selection is validated before it is returned.
            PosLoyalty.Validate(value);
            return value;
        }, cancellation);
    }
#pragma warning restore CS9107 // Parameter is captured into the state of the enclosing type and its members (CS9107) - async closure

    /// <summary>
    /// ReadLoyaltyAsync and FindLoyaltyAsync both use this mapping.
    /// </summary>
    static LoyaltyMember Member(Row row) => new(row.Int("ID"), row.Text("DESCRIP"), row.Text("TELEPHONE"), row.Text("LOYALTY"));

#pragma warning disable CS9107 // Parameter is captured into the state of the enclosing type and its members (CS9107) - async closure
    /// <summary>Returns one page of 12 long, immutable menu-level targets in their descriptor form.</summary>
    public Task<PosMenuPage> MenuPageAsync(int menu, bool sectionTouch, int page, CancellationToken cancellation = default) =>
        Read(async (db, tx) =>
        {
            // Menu must be positive and page must be between 0 and 1000. Both checks run inside
            // Read.
            if (menu <= 0 || page is < 0 or > 1_000) throw new ArgumentOutOfRangeException(nameof(menu));
            // In section-touch mode, items of the section are read directly and renamed to the
            // TOITEM column names, with a fixed colour of 8.
            var condition = sectionTouch
                ? "SELECT FIRST 13 SKIP @skip ID AS IDMENU,DESCRIP,BARCODE AS CMD,SECTION AS CODMENU,8 AS BTNCOLOR,IMAGE_PATH AS IMG FROM ITEMS WHERE SECTION=@menu AND " +
                    await CatalogArchive.Active(db, tx, "ITEMS", cancellation: cancellation) + " ORDER BY DESCRIP,ID"
                : "SELECT FIRST 13 SKIP @skip IDMENU,DESCRIP,CMD,CODMENU,BTNCOLOR,IMG FROM TOITEM m WHERE CODMENU=@menu AND " +
                    await CatalogArchive.MenuAvailable(db, tx, "m", cancellation: cancellation) + " ORDER BY DESCRIP,IDMENU";
            // The skip is page times 12. Page 1 skips 12 rows and reads rows 13 to 25. The
            // thirteenth row read only sets the more-pages flag.
            var rows = await Query(db, tx, condition, cancellation, ("menu", menu), ("skip", page * 12));
            // Only the first 12 rows become entries. Fields not read here are filled with zero or
            // false.
            return new PosMenuPage(rows.Take(12).Select(r => new PosMenu(
                r.Int("IDMENU"), r.Text("DESCRIP"), r.Text("CMD"), r.Int("CODMENU"), r.Int("BTNCOLOR"),
                0, false, r.Text("IMG"), 0, false)).ToArray(), rows.Count > 12);
        }, cancellation);

    #pragma warning restore CS9107 // Parameter is captured into the state of the enclosing type and its members (CS9107) - async closure

    /// <summary>Delegates to the existing price-only Kiosk loader; it never returns TOITEM cost.</summary>
    public Task<IReadOnlyDictionary<string, decimal>> LoadModifierExtraUnitPricesAsync(PosModifierCatalog catalog,
        CancellationToken cancellation = default) => LoadKioskExtraUnitPricesAsync(catalog, cancellation);

    #pragma warning disable CS9107 // Parameter is captured into the state of the enclosing type and its members (CS9107) - async closure

    /// <summary>Loads an existing product's whole modifier tree through the same bounded reader used by scan-created lines.</summary>
    public Task<PosModifierCatalog> LoadModifiersAsync(int productId,
        CancellationToken cancellation = default)
    {
        return Read(async (db, tx) =>
        {
            // The id check runs inside Read, so a non-positive id faults the returned task.
            if (productId <= 0) throw new ArgumentException("Choose a product.");
            var row = One(await Query(db, tx, "SELECT FIRST 2 CMD,VARMOD FROM ITEMS WHERE " +
                await CatalogArchive.Active(db, tx, "ITEMS", cancellation: cancellation) + " AND ID=@product",
                cancellation, ("product", productId)), "product");
            var code = row.Text("CMD");
            // The product code must be between 1 and FbTable.MaximumKeyLength characters.
            if (code.Length is < 1 or > FbTable.MaximumKeyLength) throw new InvalidOperationException("The selected product has an invalid code.");
            // Only products flagged with VARMOD equal to 1 read the modifier tree. All others get
            // an empty catalog of this product (PosModifiers.Validate refuses a catalog of no product).
            return row.Number("VARMOD") == 1 ? await ReadModifiers(db, tx, code, cancellation) : new PosModifierCatalog(productId, []);
        }, cancellation);
    }
    #pragma warning restore CS9107 // Parameter is captured into the state of the enclosing type and its members (CS9107) - async closure

    /// <summary>Returns one SQL-paged Kiosk/embedded submenu window, verifying its major order through the immediately previous physical row.</summary>
    public Task<ProductListWindowResult> MenuPrefetchPageAsync(
        int menu, bool sectionTouch, int requestedPage, string filter, int expectedTotal, PosMenu boundary,
        bool forward, CancellationToken cancellation = default)
    {
        // The menu, boundary, page bounds and filter are all checked before Read is called.
        if (menu < 0) throw new ArgumentOutOfRangeException(nameof(menu));
        ArgumentNullException.ThrowIfNull(boundary);
        ProductPrefetchBounds(expectedTotal, requestedPage, forward);
        var normalized = NormalizeProductWindowFilter(filter);
        return Read(async (db, tx) =>
        {
            var condition = sectionTouch
                ? "SELECT ID AS IDMENU,DESCRIP,BARCODE AS CMD,SECTION AS CODMENU,8 AS BTNCOLOR,IMAGE_PATH AS IMG FROM ITEMS WHERE SECTION=@menu AND " +
                    await CatalogArchive.Active(db, tx, "ITEMS", cancellation: cancellation) + " ORDER BY DESCRIP,ID"
                : "SELECT IDMENU,DESCRIP,CMD,CODMENU,BTNCOLOR,IMG FROM TOITEM m WHERE CODMENU=@menu AND " +
                    await CatalogArchive.MenuAvailable(db, tx, "m", cancellation: cancellation) + " ORDER BY DESCRIP,IDMENU";
            // The condition carries ordering but no paging clause. The helper receives the menu
            // parameter together with the page, filter, expected total and boundary row.
            return await ReadProductPrefetchPage(db, tx, condition, [("menu", menu)], true, requestedPage,
                normalized, expectedTotal, boundary, forward, cancellation);
        }, cancellation);
    }
}
