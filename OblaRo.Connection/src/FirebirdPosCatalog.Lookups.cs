/*
 * Read-only lookups against a Firebird POS catalog for offers, price checks, customers, products,
 * return receipts, customer-display settings, catalog photos, specials and fingerprint setup.
 * Every lookup runs through Read, which opens a pooled connection to the catalog address (or to
 * the sales address for receipts), runs the lambda inside a read-only, read-committed, no-wait
 * transaction, rolls back, and turns any FbException into an IOException. Many single-record
 * queries ask for FIRST 2 and pass the rows to One, so a duplicate throws instead of yielding an
 * arbitrary row. Some queries first probe RDB$RELATION_FIELDS so that optional columns are
 * selected only when the schema has them.
 */
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdPosCatalog : IPosProductListCatalog, IPosCatalog, IPosProductAvailability, IPosOperationAccess, IPosMasterAccess, IPosReturnCatalog, IPosCustomerCatalog, IPosLoyaltyCatalog, IFingerprintAccess, IPosKioskModifierPrices, IPosKioskCategoryImages, IPosKioskMenuCatalog, IPosMenuPageCatalog, IPosModifierCatalog, IRestaurantCatalog
{
    /// <summary>
    /// Returns null when no ITEMS_SPECIAL row covers today, or when the item fails the active-item
    /// predicate.
    /// </summary>
    public async Task<PosSplitOffer?> OfferAsync(int productId, CancellationToken cancellation = default) =>
        await Read(async (db, tx) =>
        {
            // The predicate is built for alias "i" because it is spliced into the EXISTS subquery
            // that uses that alias.
            string predicate = await CatalogArchive.Active(db, tx, "ITEMS", "i", cancellation);
            var rows = await Query(db, tx, "SELECT FIRST 2 PRICE,SPLITPRICE FROM ITEMS_SPECIAL WHERE ID=@id AND CURRENT_DATE BETWEEN DSTARTING AND DENDING AND EXISTS (SELECT 1 FROM ITEMS i WHERE i.ID=@id AND " + predicate + ")", cancellation, ("id", productId));
            if (rows.Count == 0)
            {
                return null;
            }
            // Two specials for the same item whose date ranges both cover today make One throw
            // rather than pick one.
            Row r = One(rows, "active item offer");
            return new PosSplitOffer(r.Number("PRICE"), r.Text("SPLITPRICE"));
        }, cancellation);

    /// <summary>
    /// Tries each candidate that PosPriceCheck.Candidates derives from the code against BARCODE, in
    /// order, and returns the first hit. Only when none matches does it try ITEMS_AUX with the raw
    /// code, then load that item by ID from the active items.
    /// </summary>
    public async Task<PriceCheckItem?> CheckPriceAsync(string code, BarcodeRules rules, CancellationToken cancellation = default) =>
        await Read(async (db, tx) =>
        {
            // Active ITEMS rows are wrapped in a derived table aliased back to ITEMS, so the WHERE
            // clause each query appends binds to the filtered set. TAXABLE adds the five tax
            // flags, so 0 means no tax applies.
            string prefix = "SELECT FIRST 2 BARCODE,DESCRIP,PRICE1,FOODSTAMP,WIC,TAX1+TAX2+TAX3+TAX4+TAX5 AS TAXABLE FROM (SELECT * FROM ITEMS WHERE " + await CatalogArchive.Active(db, tx, "ITEMS", "", cancellation) + ") ITEMS ";
            foreach (string candidate in PosPriceCheck.Candidates(code, rules.Flag))
            {
                var byPlu = await Query(db, tx, prefix + "WHERE BARCODE=@code", cancellation, ("code", candidate));
                if (byPlu.Count > 0) return ToPriceCheckItem(One(byPlu, "price-check barcode"));
            }

            // The auxiliary table is searched with the code exactly as entered, not with the
            // normalized candidates.
            var aux = await Query(db, tx, "SELECT FIRST 2 ID FROM ITEMS_AUX WHERE BARCODE=@code", cancellation, ("code", code));
            if (aux.Count == 0) return null;
            Row auxRow = One(aux, "price-check auxiliary barcode");
            var rows = await Query(db, tx, prefix + "WHERE ID=@id", cancellation, ("id", auxRow.Int("ID")));
            // An auxiliary barcode whose item is archived or missing yields null rather than an
            // error.
            return rows.Count == 0 ? null : ToPriceCheckItem(One(rows, "price-check item"));
        }, cancellation);

    public async Task<IReadOnlyList<PosCustomer>> FindCustomersAsync(string namePrefix, CancellationToken cancellation = default)
    {
        // A blank or whitespace-only prefix returns an empty list without opening a connection.
        string prefix = namePrefix.Trim().ToUpperInvariant();
        if (prefix.Length == 0) return [];
        // Results are capped at 80 and ordered by name, then ID. The address keeps only the
        // non-empty parts, so street "12 Main", city "" and state "TX" become "12 Main TX".
        return await Read(async (db, tx) => (await Query(db, tx, "SELECT FIRST 80 ID,DESCRIP,STREET,CITY,STATE,DAYCREDITPAY FROM CUSTOMER WHERE DESCRIP STARTING WITH @prefix ORDER BY DESCRIP,ID", cancellation, ("prefix", prefix)))
            .Select(row => new PosCustomer(row.Int("ID"), row.Text("DESCRIP"), string.Join(" ", new[] { row.Text("STREET"), row.Text("CITY"), row.Text("STATE") }.Where(x => x.Length > 0)), row.Number("DAYCREDITPAY"))).ToArray(), cancellation);
    }

    /// <summary>
    /// No active-item predicate is applied here, so archived items can still be found by ID.
    /// </summary>
    public async Task<PosProduct?> FindProductByIdAsync(int id, CancellationToken cancellation = default) =>
        await Read(async (db, tx) =>
        {
            // Ask for two rows so a duplicate key is detected instead of
            // silently returning Firebird's first row.
            var r = await Query(db, tx, $"SELECT FIRST 2 {ItemColumns} FROM ITEMS i LEFT JOIN DPTO d ON d.ID=i.DPTO LEFT JOIN SECTION s ON s.ID=i.SECTION WHERE i.ID=@id", cancellation, ("id", id));
            return r.Count == 0 ? null : Product(One(r, "return item ID"));
        }, cancellation);

    /// <summary>
    /// IDs are deduplicated first. An empty list returns an empty dictionary, and any ID of zero or
    /// below throws before the database is contacted. IDs with no catalog row are simply absent
    /// from the result.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, PosProduct>> FindReturnProductsAsync(
        IReadOnlyList<int> ids, CancellationToken cancellation = default)
    {
        int[] unique = [.. ids.Distinct()];
        if (unique.Length == 0) return new Dictionary<int, PosProduct>();
        if (unique.Any(id => id <= 0))
        {
            throw new ArgumentException("The receipt contains an invalid item number.");
        }

        return await Read(async (db, tx) =>
        {
            var found = new Dictionary<int, PosProduct>();
            // The IN list is split into batches of 100, so 250 IDs run three queries of 100, 100
            // and 50.
            foreach (int[] chunk in unique.Chunk(100))
            {
                // Parameter names restart at item0 in each batch, which is fine because each batch
                // is a separate command.
                var parameters = chunk.Select((id, i) => ("item" + i, (object)id)).ToArray();
                string sql = $"SELECT {ItemColumns} FROM ITEMS i LEFT JOIN DPTO d ON d.ID=i.DPTO LEFT JOIN SECTION s ON s.ID=i.SECTION WHERE i.ID IN ({string.Join(",", parameters.Select(p => "@" + p.Item1))})";
                foreach (Row row in await Query(db, tx, sql, cancellation, parameters))
                {
                    PosProduct product = Product(row);
                    // A second row with the same ID means the identity is ambiguous, so the whole
                    // lookup fails.
                    if (!found.TryAdd(product.Id, product))
                    {
                        throw new InvalidOperationException("The return item's catalog identity is ambiguous.");
                    }
                }
            }
            // The cast fixes the lambda's result type as the read-only dictionary interface that
            // the method returns.
            return (IReadOnlyDictionary<int, PosProduct>)found;
        }, cancellation);
    }

    public async Task<ReturnReceipt> ReadReceiptAsync(string reference, CancellationToken cancellation = default)
    {
        // The reference is normalized once and that invoice number is used for both the local
        // source and the sales database.
        string invoice = ReceiptReturn.Reference(reference);
        // A receipt found in the attached local source takes precedence, and the sales database is
        // not queried.
        if (localReceipts is not null && await localReceipts.ReadAsync(invoice, cancellation) is { } local) return local;
        if (salesAddress is null) throw new InvalidOperationException("The sales database connection is not configured.");
        return await Read(async (db, tx) =>
        {
            var rows = await Query(db, tx, "SELECT ID,DESCRIP,BARCODE,QTY,PRICE,PRICEEXT,TAXVALUE,CANT,DELI FROM DETSALE WHERE NUMINV=@invoice", cancellation, ("invoice", invoice));
            // Line numbers start at 1 in the order rows come back. The query has no ORDER BY, so
            // that order is whatever the server returns.
            return new ReturnReceipt(invoice, rows.Select((row, i) => new ReceiptSaleLine(i + 1, row.Int("ID"), row.Text("DESCRIP"), row.Text("BARCODE"), row.Number("QTY"), row.Number("PRICE"), row.Number("PRICEEXT"), row.Number("TAXVALUE"), row.Number("CANT"), row.Int("DELI"))).ToArray());
        }, cancellation, salesAddress);
    }

    /// <summary>
    /// Rejects null, so a later ReadReceiptAsync call never dereferences a null source.
    /// </summary>
    public void AttachLocalReceipts(ILocalReceiptSource source) => localReceipts = source ?? throw new ArgumentNullException(nameof(source));

    /// <summary>
    /// The target defaults to the catalog address and must pass Validate before a connection string
    /// is built. Non-Firebird exceptions from the action, including cancellation, propagate
    /// unchanged, and the await-using declarations dispose the transaction and connection on every
    /// path.
    /// </summary>
    private async Task<T> Read<T>(Func<FbConnection, FbTransaction, Task<T>> action, CancellationToken cancellation, FirebirdAddress? target = null)
    {
        var databaseAddress = target ?? address;
        databaseAddress!.Validate();
        // Connections use dialect 3, charset NONE, a 5-second connect timeout and pooling, with
        // the configured credentials.
        var b = new FbConnectionStringBuilder { DataSource = databaseAddress.Host, Port = databaseAddress.Port, Database = databaseAddress.Database, UserID = credentials.User, Password = credentials.Password, Dialect = 3, Charset = "NONE", ServerType = FbServerType.Default, ConnectionTimeout = 5, Pooling = true };
        try
        {
            await using var db = new FbConnection(b.ConnectionString);
            await db.OpenAsync(cancellation);
            // NoWait makes a conflicting lock fail at once instead of blocking. RecVersion with
            // ReadCommitted reads the latest committed row versions.
            await using var tx = db.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion | FbTransactionBehavior.NoWait });
            T result = await action(db, tx);
            // Nothing is written, so the transaction is rolled back explicitly once the result has
            // been fully materialized.
            await tx.RollbackAsync(cancellation);
            return result;
        }
        catch (FbException)
        {
            // Neither the Firebird password nor configured network details are
            // retained in the thrown message.
            throw new IOException("The POS catalog could not be read. Check the server connection and required POS01 tables.");
        }
    }

    private static Row One(IReadOnlyList<Row> rows, string name)
    {
        // The name is only used for the message, for example "Expected one station display record;
        // found 0."
        if (rows.Count != 1) throw new InvalidOperationException($"Expected one {name} record; found {rows.Count}. Review the original configuration.");
        return rows[0];
    }

    /// <summary>
    /// Maps a row selected with ItemColumns to a PosProduct. Flags count as true only when the
    /// column equals 1, except OFFERS, which is true for any positive value. taskGroup is always 0.
    /// </summary>
    private static PosProduct Product(Row r)
    {
        int id = r.Int("ID"); string barcode = r.Text("BARCODE"), name = r.Text("DESCRIP"); int department = r.Int("DPTO"), section = r.Int("SECTION"), category = r.Int("CATEGORY"); decimal cost = r.Number("COST");
        // Five presentations are read from PRICE1..5 and the related columns. The first always has
        // a unit count of 1, and UNITSALE1 is never read.
        ItemPresentation[] presentations = Enumerable.Range(1, 5).Select(n => new ItemPresentation(r.Number("PRICE" + n), r.Number("VPRICE" + n), n == 1 ? 1 : r.Int("UNITSALE" + n), r.Text("UNITNAME" + n))).ToArray();
        int foodStamp = r.Int("FOODSTAMP"), wic = r.Int("WIC"), deli = r.Int("DELI");
        bool quantityAsk = r.Int("QTY_ASK") == 1, priceAsk = r.Int("PRICE_ASK") == 1, controlled = r.Int("CONTROLLED") == 1;
        int tax1 = r.Int("TAX1"), tax2 = r.Int("TAX2"), tax3 = r.Int("TAX3"), tax4 = r.Int("TAX4"), tax5 = r.Int("TAX5");
        int mix = r.Int("MIX"), kds = r.Int("KDS"), addPlusTax = r.Int("ADDPLUSTAX");
        bool kit = r.Int("KIT") == 1; int minimumAge = r.Int("MINAGE"); decimal sectionCharge = r.Number("SECTIONCHARGE");
        bool offers = r.Int("OFFERS") > 0; int taskGroup = 0;
        string picture = r.Text("IMAGE_PATH");
        int bonus = r.Int("POINT_BONUS");
        int kitchen = r.Int("KITCHEN");
        int vendor = r.Int("VENDOR");
        int selection = r.Int("SELECTION");
        int family = r.Int("FAMILY");
        int discount = r.Int("NOTDISCOUNT");
        return new PosProduct(id, barcode, name, department, section, category, cost, presentations, foodStamp, wic, deli, quantityAsk, priceAsk, controlled, tax1, tax2, tax3, tax4, tax5, mix, kds, addPlusTax, kit, minimumAge, sectionCharge, offers, taskGroup, Image: picture, PointBonus: bonus, Kitchen: kitchen, Vendor: vendor, Division: selection, Family: family, NoDiscount: discount)
        {
            SectionTouchVisible = r.Values.TryGetValue("KIOSK_SECTION_VISIBLE", out object? sectionVisible) && Convert.ToInt32(sectionVisible, CultureInfo.InvariantCulture) == 1,
            DepartmentTouchVisible = r.Values.TryGetValue("KIOSK_TOUCH_VISIBLE", out object? departmentVisible) && Convert.ToInt32(departmentVisible, CultureInfo.InvariantCulture) == 1,
            Bar = r.Int("BAR")
        }.WithFprice1(r.Values.TryGetValue("FPRICE1", out object? f1) && f1 is not null ? Convert.ToDecimal(f1, CultureInfo.InvariantCulture) : null);
    }

    public async Task<CustomerDisplayStationSettings> LoadCustomerDisplayAsync(int station, CancellationToken cancellation = default) => await Read(async (db, tx) =>
    {
        // The station row must exist exactly once. There is no FIRST limit, so duplicates are
        // still counted and rejected.
        var printer = One(await Query(db, tx, "SELECT PRINTER,PRINTERNAME FROM STATION WHERE ID=@station", cancellation, ("station", station)), "station display");
        // DISPLAY is read only when the STATION table has that column, so display type 0 stands in
        // on schemas without it.
        bool hasDisplayType = (await Query(db, tx, "SELECT RDB$FIELD_NAME AS NAME FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME='STATION' AND RDB$FIELD_NAME='DISPLAY'", cancellation)).Count > 0;
        int displayType = hasDisplayType ? One(await Query(db, tx, "SELECT DISPLAY FROM STATION WHERE ID=@station", cancellation, ("station", station)), "station display").Int("DISPLAY") : 0;
        // Company record 1 must exist, and its name goes through CustomerDisplayView.Clean before
        // display. A PRINTER value of 2 sets the third setting.
        var company = One(await Query(db, tx, "SELECT DESCRIP FROM COMPANY WHERE ID=1", cancellation), "display company");
        return new CustomerDisplayStationSettings(
            CustomerDisplayView.SeikoEnabled(printer.Int("PRINTER"), displayType),
            printer.Text("PRINTERNAME"),
            printer.Int("PRINTER") == 2,
            CustomerDisplayView.Clean(company.Text("DESCRIP")));
    }, cancellation);

    public async Task<string> CustomerScreenImageRootAsync(CancellationToken cancellation = default) =>
        await Read(async (db, tx) => One(await Query(db, tx, "SELECT FIRST 2 IMAGE_PATH FROM SETUP", cancellation), "picture settings").Text("IMAGE_PATH"), cancellation);

    // The display shows one catalogued photo by NAMEFILE; the SQL restricts
    // BLOB materialization to the bounded bytes.
    private const string CatalogPhotoSelect = "SELECT FIRST 2 CAST(BINARY_IMG AS BLOB SUB_TYPE 0) AS BINARY_IMG ";

    public async Task<byte[]?> ReadCustomerScreenPhotoAsync(string name, CancellationToken cancellation = default)
    {
        // The normalized name is used both in the query and in byte validation.
        name = CatalogItemImageRules.NormalizeName(name);
        return await Read(async (db, tx) =>
        {
            // Only photos of 1 byte up to 5 × 1024 × 1024 = 5,242,880 bytes match, so empty or
            // oversized blobs return null as if missing. The name compare ignores case.
            var rows = await Query(db, tx, CatalogPhotoSelect + "FROM ITEM_IMAGE WHERE UPPER(NAMEFILE)=UPPER(@name) AND OCTET_LENGTH(BINARY_IMG) BETWEEN 1 AND @limit", cancellation, ("name", name), ("limit", 5 * 1024 * 1024));
            if (rows.Count == 0) return null;
            // Two photos whose names differ only in case, or a value that is not a byte array,
            // throw instead of returning.
            if (rows.Count != 1 || rows[0].Values["BINARY_IMG"] is not byte[] bytes) throw new InvalidDataException("The catalog picture is ambiguous or unavailable.");
            CatalogItemImageRules.ValidateBytes(name, bytes);
            return bytes;
        }, cancellation);
    }

    public Task<IReadOnlyList<CustomerScreenSpecial>> CustomerScreenSpecialsAsync(CancellationToken cancellation = default) => Read(async (db, tx) =>
    {
        // Probes the column names of ITEMS_OFFERS so the query adapts to the schema. Without
        // DISCOUNT and FINAL, FINAL is derived from PRICE1 cast to BIGINT. Missing ICOMBO or LIMIT
        // columns are replaced by typed NULL placeholders.
        var names = (await Query(db, tx, "SELECT RDB$FIELD_NAME AS NAME FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME='ITEMS_OFFERS'", cancellation)).Select(r => r.Text("NAME")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool hasDiscount = names.Contains("DISCOUNT") && names.Contains("FINAL"), hasCombo = names.Contains("ICOMBO"), hasLimit = names.Contains("LIMIT");
        string select = hasDiscount ? "IO.DISCOUNT,IO.FINAL" : "IO.DISCOUNT,CAST(ITEMS.PRICE1 AS BIGINT) AS FINAL";
        string optional = (hasCombo ? ",IO.ICOMBO" : ",CAST(NULL AS INTEGER) AS ICOMBO") + (hasLimit ? ",IO.LIMIT" : ",CAST(NULL AS INTEGER) AS LIMIT");
        string kind = "(CASE WHEN IO.ICOMBO>0 THEN 'Combo pass – enter Mix order' ELSE CASE WHEN IO.DISCOUNT=32 THEN 'Special – local' ELSE 'Special – supplier' END END)";
        // Only offers with OFFERIN 0 qualify, either local specials (DISCOUNT 32) or combos
        // (DISCOUNT 1 with ICOMBO above 0), and only while today's date and the current time both
        // fall inside the offer window. A null or zero combo count becomes a quantity of 1, and a
        // null limit becomes 0.
        return (await Query(db, tx, "SELECT " + select + ",IO.DSTARTING,IO.DENDING,IO.HSTARTING,IO.HENDING" + optional + ",ITEMS.BARCODE,ITEMS.DESCRIP,ITEMS.IMAGE_PATH," + kind + " AS KIND FROM ITEMS_OFFERS IO JOIN ITEMS ON ITEMS.ID=IO.ID WHERE IO.OFFERIN=0 AND (IO.DISCOUNT=32 OR (IO.DISCOUNT=1 AND IO.ICOMBO>0)) AND CURRENT_DATE BETWEEN IO.DSTARTING AND IO.DENDING AND CURRENT_TIME BETWEEN IO.HSTARTING AND IO.HENDING ORDER BY IO.FINAL,ITEMS.DESCRIP", cancellation)).Select(r => new CustomerScreenSpecial(r.Text("DESCRIP"), "", r.Number("FINAL"), r.Text("IMAGE_PATH"), r.Text("KIND")) { OfferQuantity = IntOrNull(r, "ICOMBO") is int combo and > 0 ? combo : 1, OfferTotal = r.Number("FINAL"), PurchaseLimit = IntOrNull(r, "LIMIT") ?? 0 }).ToArray() as IReadOnlyList<CustomerScreenSpecial>;
    }, cancellation);
    /// <summary>
    /// The NULL placeholders keep these columns in every row, so the indexer finds them. Both null
    /// and DBNull map to null.
    /// </summary>
    private static int? IntOrNull(Row row, string name) => row.Values[name] is null or DBNull ? null : row.Int(name);

    /// <summary>
    /// Returns an SQL fragment for employee alias e. Manager also requires OCCUPATION 1 or 2, and
    /// any other purpose throws.
    /// </summary>
    private static string FingerprintEmployeeFilter(FingerprintPurpose purpose) => purpose switch
    {
        FingerprintPurpose.SignIn => "e.ID>0 AND e.POS=1",
        FingerprintPurpose.Manager => "e.ID>0 AND e.POS=1 AND e.OCCUPATION BETWEEN 1 AND 2",
        FingerprintPurpose.TimeClock => "e.ID>0 AND e.CLOCKTIME=1",
        _ => throw new ArgumentOutOfRangeException(nameof(purpose))
    };

    /// <summary>
    /// Fails with a setup instruction unless the bound station has OFFBOFFICE set to 1.
    /// </summary>
    private async Task RequireFingerprintSetup(FbConnection db, FbTransaction tx, CancellationToken cancellation)
    {
        if (!await FingerprintEnabled(db, tx, cancellation))
            throw new InvalidOperationException("Fingerprint is not configured for this station. Select 1 · Fingerprint DP4500 in Station / Devices.");
    }

    /// <summary>
    /// Throws rather than returning false when no valid station is bound, because
    /// FingerprintEnabled checks that first.
    /// </summary>
    public Task<bool> IsFingerprintEnabledAsync(CancellationToken cancellation) => Read(
        (db, tx) => FingerprintEnabled(db, tx, cancellation), cancellation);

    private async Task<bool> FingerprintEnabled(FbConnection db, FbTransaction tx, CancellationToken cancellation)
    {
        // The bound station must be between 1 and 99, checked before any query.
        if (fingerprintStation is not (>= 1 and <= 99))
            throw new InvalidOperationException("The fingerprint reader is not bound to this station.");
        var rows = await Query(db, tx, "SELECT FIRST 2 OFFBOFFICE FROM STATION WHERE ID=@station", cancellation, ("station", fingerprintStation!.Value));
        // True only for exactly one station row with OFFBOFFICE 1. A duplicate station ID gives
        // false here instead of throwing.
        return rows.Count == 1 && rows[0].Int("OFFBOFFICE") == 1;
    }
}
