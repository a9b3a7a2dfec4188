/*
 * Builds a PosInstallation snapshot for one station from a Firebird catalog: it checks that the
 * station is active, then reads SETUP, STATION, COMPANY, TAXTABLE, PAYSERVER and several lookup
 * tables inside the caller's transaction. Optional SETUP and STATION columns are first looked up
 * in RDB$RELATION_FIELDS, so databases without them still load with defaults. Several settings are
 * validated along the way, and any invalid one throws before a result is built. The caller's
 * InstallationScope is filled with the station, the kiosk-touch choice and the credit pricing
 * percentage, which later steps in the same method also read.
 */
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdPosCatalog : IPosProductListCatalog, IPosCatalog, IPosProductAvailability, IPosOperationAccess,
    IPosMasterAccess, IPosReturnCatalog, IPosCustomerCatalog, IPosLoyaltyCatalog, IFingerprintAccess, IPosKioskModifierPrices,
    IPosKioskCategoryImages, IPosKioskMenuCatalog, IPosMenuPageCatalog, IPosModifierCatalog, IRestaurantCatalog
{
    /// <summary>
    /// Mutable holder that FetchAsync fills while it runs; the caller passes it in and can read the
    /// values after the call.
    /// </summary>
    private sealed class InstallationScope
    {
        /// <summary>
        /// Null until FetchAsync assigns the requested station as its first step.
        /// </summary>
        public int? Station;
        /// <summary>
        /// True only when the station is a kiosk and the caller did not ask for the cashier
        /// presentation.
        /// </summary>
        public bool KioskTouchCatalog;
        /// <summary>
        /// Credit pricing percentage from SETUP.VALUEFEEC, or 0 when that column does not exist; at
        /// most 100, or the fetch throws.
        /// </summary>
        public decimal ValueFeeC;
    }

    /// <summary>
    /// The same db and tx are used for every query. The kiosk-touch decision made early on changes
    /// which SECTION columns are read and which menu source is used later.
    /// </summary>
    private async Task<PosInstallation> FetchAsync(
        FbConnection db, FbTransaction tx, int station, bool cashierPresentation, InstallationScope scope,
        CancellationToken cancellation)
    {
        scope.Station = station;
        // CatalogArchive.Active returns an SQL condition that is appended to the WHERE clause, so
        // archived stations do not match.
        string stationAccess = await CatalogArchive.Active(db, tx, "STATION", cancellation: cancellation);
        List<Row> stationLevel = await FirebirdPosCatalog.Query(db, tx,
            $"SELECT ID FROM STATION WHERE ID=@id AND {stationAccess}", cancellation, ("id", station));
        // Zero rows means the ID is missing or filtered out as inactive; either way the fetch
        // stops here.
        if (stationLevel.Count != 1)
            throw new InvalidOperationException("This station is unavailable. Review its configuration in Back Office.");

        // FIRST 2 reads at most two rows, which is enough to see whether SETUP holds more than
        // one.
        Row setup = FirebirdPosCatalog.One(await FirebirdPosCatalog.Query(db, tx,
            """
            SELECT FIRST 2
                REMOVEHEAD,UPCE_UPCA,UPCA_REMOVE,REMOVE0,EAN13,FLAGST,FLAGEND,CODEFLAG,CODEST,CODEND,
                PRICEST,PRICEND,ZEROADD,LINEBYLINE,DOBID,PAYOUTDPTO,PAYINDPTO,COUPONDPTO,SECTTOUCH,
                IMAGE_PATH,MENUSEC,BTNSHORT,RETURNINV,ASKPRINTER,VOIDSCAN,NOUPDATE,ASKCPRICE,PRICEPOS0,
                TENDER,GIFTCARD,HCREDIT,HDEBIT,HWIC,HEBT,HEBTC,HGIFTCARD,HCHECK,HONACC,HHOLDCALL,EWIC
            FROM SETUP
            """, cancellation), "SETUP");
        Row stationRow = FirebirdPosCatalog.One(await FirebirdPosCatalog.Query(db, tx,
            """
            SELECT
                KIOSK,SCANSCAL,PRICEDEF,SCANNER,SCALE,S_PORT,S_BAUD,S_DATA,S_PARITY,S_STOP,S_FLOW,
                S_HPREFIX,S_ENABLED,S_DISABLED,SC_PORT,SC_BAUD,SC_DATA,SC_PARITY,SC_STOP,SC_FLOW,
                SC_HPREFIX,SC_FWEIGHT,SC_REQUEST
            FROM STATION WHERE ID=@station
            """, cancellation, ("station", station)), "STATION");
        // A cashier profile never switches the station into the kiosk touch catalog.
        scope.KioskTouchCatalog = !cashierPresentation && stationRow.Int("KIOSK") == 1;

        // When COMPANY has no STORE_TYPE column, setupTail stays null, and null == 3 makes
        // restaurant false.
        Row? setupTail = ((await FirebirdPosCatalog.Query(db, tx,
            """
            SELECT RDB$FIELD_NAME AS NAME FROM RDB$RELATION_FIELDS
            WHERE RDB$RELATION_NAME='COMPANY' AND RDB$FIELD_NAME='STORE_TYPE'
            """, cancellation)).Count == 0 ? null :
            FirebirdPosCatalog.One(await FirebirdPosCatalog.Query(db, tx,
                "SELECT STORE_TYPE FROM COMPANY WHERE ID=1", cancellation), "business type"));
        bool restaurant = setupTail?.Int("STORE_TYPE") == 3;
        // Probes all six optional SETUP columns at once. Each value below is read only if its
        // column appears in this list; otherwise it falls back to a default.
        List<Row> setupColumns = await FirebirdPosCatalog.Query(db, tx,
            """
            SELECT RDB$FIELD_NAME AS NAME FROM RDB$RELATION_FIELDS
            WHERE RDB$RELATION_NAME='SETUP'
              AND RDB$FIELD_NAME IN ('LOGOUTTIME','ADD_ITEMS','VALUEFEEC','PUTINFOK','GRATITUDEFEE','ORDONLINE')
            """, cancellation);
        // The kiosk order-name prompt needs three things: the kiosk touch catalog, a PUTINFOK
        // column and PUTINFOK = 1. A cashier profile on a kiosk station gets false.
        bool orderName = scope.KioskTouchCatalog &&
            setupColumns.Any(x => x.Text("NAME") == "PUTINFOK") &&
            FirebirdPosCatalog.One(await FirebirdPosCatalog.Query(db, tx,
                "SELECT FIRST 2 PUTINFOK FROM SETUP", cancellation), "SETUP").Int("PUTINFOK") == 1;
        bool creditPricing = setupColumns.Any(x => x.Text("NAME") == "VALUEFEEC");
        decimal valueFeeC = creditPricing
            ? FirebirdPosCatalog.One(await FirebirdPosCatalog.Query(db, tx,
                "SELECT FIRST 2 VALUEFEEC FROM SETUP", cancellation), "SETUP").Number("VALUEFEEC")
            : 0m;
        scope.ValueFeeC = valueFeeC;
        // A missing column gives 0 and passes; 100.5 throws.
        if (scope.ValueFeeC > 100m)
            throw new InvalidDataException("Review the configured credit pricing percentage.");

        // The gratuity is read only for restaurants that have the column. A non-restaurant still
        // passes 0 through the validation below.
        decimal gratuityFee = restaurant && setupColumns.Any(x => x.Text("NAME") == "GRATITUDEFEE")
            ? FirebirdPosCatalog.One(await FirebirdPosCatalog.Query(db, tx,
                "SELECT FIRST 2 GRATITUDEFEE FROM SETUP", cancellation), "SETUP").Number("GRATITUDEFEE")
            : 0m;
        RestaurantGratuity.Validate(new RestaurantGratuityPolicy(gratuityFee, 0));
        // A missing column gives 0, and negative values are raised to 0 by Math.Max when the
        // result is built.
        int logoutTimeSeconds = setupColumns.Any(x => x.Text("NAME") == "LOGOUTTIME")
            ? FirebirdPosCatalog.One(await FirebirdPosCatalog.Query(db, tx,
                "SELECT FIRST 2 LOGOUTTIME FROM SETUP", cancellation), "SETUP").Int("LOGOUTTIME")
            : 0;
        bool appendSales = setupColumns.Any(x => x.Text("NAME") == "ADD_ITEMS") &&
            FirebirdPosCatalog.One(await FirebirdPosCatalog.Query(db, tx,
                "SELECT FIRST 2 ADD_ITEMS FROM SETUP", cancellation), "SETUP").Int("ADD_ITEMS") != 0;
        // Stays null when the column is missing, so callers can tell an unsupported setting apart
        // from one that is switched off.
        bool? onlineOrders = setupColumns.Any(x => x.Text("NAME") == "ORDONLINE")
            ? FirebirdPosCatalog.One(await FirebirdPosCatalog.Query(db, tx,
                "SELECT FIRST 2 ORDONLINE FROM SETUP", cancellation), "SETUP").Int("ORDONLINE") != 0
            : null;
        // The same tax row feeds both the receipt format and the installation's TaxRates.
        Row tax = FirebirdPosCatalog.One(await FirebirdPosCatalog.Query(db, tx,
            "SELECT FIRST 2 VALUETAX1,VALUETAX2,VALUETAX3,VALUETAX4,VALUETAX5 FROM TAXTABLE", cancellation), "TAXTABLE");
        Row receiptSettings = FirebirdPosCatalog.One(await FirebirdPosCatalog.Query(db, tx,
            "SELECT FIRST 2 TYPETICKET,MLEFT,PRINTDPTO,NAMEFEEC,MSG1,MSG2,MSG3,MSG4,MSG5 FROM SETUP",
            cancellation), "receipt settings");
        Row receiptStore = FirebirdPosCatalog.One(await FirebirdPosCatalog.Query(db, tx,
            "SELECT DESCRIP,STREET,CITY,STATE,ZIP,TELEPHONE FROM COMPANY WHERE ID=1",
            cancellation), "receipt store");
        Row receiptTaxNames = FirebirdPosCatalog.One(await FirebirdPosCatalog.Query(db, tx,
            "SELECT FIRST 2 NAMETAX1,NAMETAX2,NAMETAX3,NAMETAX4,NAMETAX5 FROM TAXTABLE",
            cancellation), "receipt tax names");
        Row receiptPrinter = FirebirdPosCatalog.One(await FirebirdPosCatalog.Query(db, tx,
            "SELECT PRINTER,PRINTERNAME,VPORT,P_PORT FROM STATION WHERE ID=@station", cancellation, ("station", station)), "receipt printer");
        // Same schema probe as for SETUP: each display column is read only if it exists.
        const string displayColumnsSql = """
            SELECT RDB$FIELD_NAME AS NAME FROM RDB$RELATION_FIELDS
            WHERE RDB$RELATION_NAME='STATION' AND RDB$FIELD_NAME IN ('DISPLAY','DISPLAY1280')
            """;
        List<Row> displayColumns = await FirebirdPosCatalog.Query(db, tx, displayColumnsSql, cancellation);
        bool hasDisplay = displayColumns.Any(x => x.Text("NAME") == "DISPLAY");
        bool hasDisplay1280 = displayColumns.Any(x => x.Text("NAME") == "DISPLAY1280");
        // A missing DISPLAY column leaves mode 0. Only mode 1 turns on the customer screen below.
        int customerDisplayMode = hasDisplay
            ? FirebirdPosCatalog.One(await FirebirdPosCatalog.Query(db, tx,
                "SELECT DISPLAY FROM STATION WHERE ID=@station", cancellation,
                ("station", station)), "station display").Int("DISPLAY")
            : 0;
        // A missing DISPLAY1280 column defaults to layout 1.
        int customerScreenLayout = hasDisplay1280
            ? FirebirdPosCatalog.One(await FirebirdPosCatalog.Query(db, tx,
                "SELECT DISPLAY1280 FROM STATION WHERE ID=@station",
                cancellation, ("station", station)), "customer screen layout").Int("DISPLAY1280")
            : 1;
        // Any layout outside 1..3 falls back to 1, so both 0 and 5 become 1.
        customerScreenLayout = customerScreenLayout is >= 1 and <= 3
            ? customerScreenLayout
            : 1;
        // Tips are on only if PAYSERVER.TIP_CUSTOM exists and the lowest-ID PAYSERVER row holds 1.
        // With no rows, FirstOrDefault gives null, and null == 1 is false.
        bool customerScreenTips = (await FirebirdPosCatalog.Query(db, tx,
            """
            SELECT RDB$FIELD_NAME AS NAME FROM RDB$RELATION_FIELDS
            WHERE RDB$RELATION_NAME='PAYSERVER' AND RDB$FIELD_NAME='TIP_CUSTOM'
            """, cancellation)).Count != 0 &&
            (await FirebirdPosCatalog.Query(db, tx,
                "SELECT FIRST 1 TIP_CUSTOM FROM PAYSERVER ORDER BY ID",
                cancellation)).FirstOrDefault()?.Int("TIP_CUSTOM") == 1;
        // All departments, including inactive ones, so receipts can name any department.
        // ToDictionary throws if an ID repeats.
        List<Row> d = await FirebirdPosCatalog.Query(db, tx, "SELECT ID,DESCRIP FROM DPTO ORDER BY ID", cancellation);
        // The address line joins STREET, CITY, STATE and ZIP with single spaces, so empty parts
        // still leave their spaces. The five MSG columns become the receipt messages in order MSG1
        // to MSG5.
        ReceiptFormatProfile receiptFormat = new(receiptSettings.Int("TYPETICKET"), receiptSettings.Int("MLEFT"),
            receiptPrinter.Int("PRINTER"), receiptTaxNames.Text("NAMETAX1"), receiptTaxNames.Text("NAMETAX2"),
            receiptTaxNames.Text("NAMETAX3"), receiptTaxNames.Text("NAMETAX4"), receiptTaxNames.Text("NAMETAX5"))
        { Branding = new ReceiptBranding(receiptStore.Text("DESCRIP"),
                string.Join(" ", new[] { "STREET", "CITY", "STATE", "ZIP" }.Select(receiptStore.Text)),
                receiptStore.Text("TELEPHONE"),
                [.. Enumerable.Range(1, 5).Select(i => receiptSettings.Text($"MSG{i}"))]),
            Departments = d.ToDictionary(x => x.Int("ID"), x => x.Text("DESCRIP")),
            PrintDepartments = receiptSettings.Int("PRINTDPTO") == 1,
            CustomTender = setup.Text("TENDER"),
            Taxes = new TaxRates(tax.Number("VALUETAX1"), tax.Number("VALUETAX2"), tax.Number("VALUETAX3"),
                tax.Number("VALUETAX4"), tax.Number("VALUETAX5")), ValueFeeC = scope.ValueFeeC };
        // Runs before any catalog queries, so a bad receipt profile fails the fetch early.
        receiptFormat.Validate();
        // The kiosk touch catalog skips DPTO and PICTURE. The non-kiosk branch below reads those
        // columns from s, so the two must stay in step.
        string sectionAccess = scope.KioskTouchCatalog
            ? "" : ",DPTO,PICTURE";
        List<Row> s = await FirebirdPosCatalog.Query(db, tx, "SELECT ID,DESCRIP" + sectionAccess +
            " FROM SECTION WHERE VIEW_POS=1 AND " +
            await CatalogArchive.Active(db, tx, "SECTION", cancellation: cancellation) +
            " ORDER BY ID", cancellation);
        // The ID uniqueness check for these container deposit rows happens after the next three
        // queries.
        List<Row> cd = await FirebirdPosCatalog.Query(db, tx, "SELECT ID,IDCODE,PRICE FROM CONTDEP ORDER BY ID", cancellation);
        List<Row> tareRows = await FirebirdPosCatalog.Query(db, tx, "SELECT ID,TARE FROM TWEIGHT ORDER BY ID", cancellation);
        // IDs must be positive. A weight must be at least 0, below 999 and unchanged by
        // Pos01Calculator.Numeric(…, 4). Repeated IDs also fail, because the distinct count then
        // drops below the array length.
        ContainerTare[] tares = [.. tareRows.Select(x => new ContainerTare(x.Int("ID"), x.Number("TARE")))];
        if (tares.Any(x => x.Id <= 0 || x.Weight < 0m || x.Weight >= 999m ||
                x.Weight != Pos01Calculator.Numeric(x.Weight, 4)) ||
            tares.Select(x => x.Id).Distinct().Count() != tares.Length)
        {
            throw new InvalidDataException("The container tare settings contain invalid weights or duplicate IDs.");
        }
        // Surcharge sections are picked by CHARGEHOUR > 0 alone, without the VIEW_POS or archive
        // filters used for s.
        List<Row> sd = await FirebirdPosCatalog.Query(db, tx, "SELECT ID,CHARGEHOUR,PERCENT,HOURINI,HOUREND,HOURINI1,HOUREND1 FROM SECTION WHERE CHARGEHOUR>0", cancellation);
        List<Row> dd = await FirebirdPosCatalog.Query(db, tx, "SELECT DPTO,NDAY,DISCOUNT,STARTH,ENDH FROM DISCBYDAY", cancellation);
        List<Row> mixMatch = await FirebirdPosCatalog.Query(db, tx, "SELECT CODIGO,PRECIO,DESCU,MARGEN,CANTD,CICLO,MINTOTAL,IDATE,EDATE FROM MIXMATCH ORDER BY CODIGO", cancellation);
        // Two CONTDEP rows sharing one ID form a group of two and throw.
        if (cd.GroupBy(x => x.Int("ID")).Any(x => x.Count() != 1))
            throw new InvalidOperationException("Container deposit IDs must be unique.");

        // SECTTOUCH is also passed on as-is in the result; it changes the menu source only when
        // combined with the kiosk touch catalog.
        bool touchMenus = setup.Int("SECTTOUCH") != 0;
        // In kiosk touch mode every visible section becomes a menu, numbered from 1 in section ID
        // order and carrying the section ID. Otherwise menus come from TOMENU rows that pass
        // MenuAvailable.
        PosMenu[] menus = touchMenus && scope.KioskTouchCatalog
            ? [.. s.Select((r, i) => new PosMenu(i + 1, r.Text("DESCRIP"), "", 0, 1, r.Int("ID"), false, "", 0, false))]
            : [.. (await FirebirdPosCatalog.Query(db, tx, "SELECT IDMENU,DESCRIP,CMD,CODMENU,BTNCOLOR,LISTMENU,LOTTERY,IMG,HEADPAGE,PRINT FROM TOMENU m WHERE " + await CatalogArchive.MenuAvailable(db, tx, "m", cancellation) + " ORDER BY IDMENU", cancellation))
                .Select(r => new PosMenu(r.Int("IDMENU"), r.Text("DESCRIP"), r.Text("CMD"), r.Int("CODMENU"),
                    r.Int("BTNCOLOR"), r.Int("LISTMENU"), r.Int("LOTTERY") == 1, r.Text("IMG"), r.Int("HEADPAGE"), r.Int("PRINT") == 1))];
        // Non-kiosk menus are regrouped under active departments and sections.
        if (!scope.KioskTouchCatalog)
        {
            List<Row> departments = await FirebirdPosCatalog.Query(db, tx, "SELECT ID,DESCRIP,PICTURE FROM DPTO WHERE VIEWPOS=1 AND " +
                await CatalogArchive.Active(db, tx, "DPTO", cancellation: cancellation) + " ORDER BY ID", cancellation);
            string itemAccess = await CatalogArchive.Active(db, tx, "ITEMS", "i", cancellation);
            string departmentAccess = await CatalogArchive.Active(db, tx, "DPTO", "d", cancellation);
            // IDs of TOMENU home menus returned by the à la carte query, built from the active
            // item, department and section filters.
            HashSet<int> groupedHomeIds = [.. (await FirebirdPosCatalog.Query(db, tx,
                FirebirdPosCatalog.AlaCarteHomeMenusSql(itemAccess, departmentAccess,
                    await CatalogArchive.Active(db, tx, "SECTION", "s", cancellation)),
                cancellation)).Select(x => x.Int("IDMENU"))];
            // Child menus (Parent != 0) are always kept; top-level menus survive only if the à la
            // carte query listed their ID.
            menus = [.. menus.Where(x => x.Parent != 0 || groupedHomeIds.Contains(x.Id))];
            PosMenu[] linkedMenus = menus;
            PosSection[] linkedDepartments = [.. departments.Select(x => new PosSection(x.Int("ID"), x.Text("DESCRIP"))
                { Image = x.Text("PICTURE") })];
            // A NULL DPTO keeps DepartmentId null, because Int would not show the missing link.
            PosSection[] linkedSections = [.. s.Select(x => new PosSection(x.Int("ID"), x.Text("DESCRIP"))
                { DepartmentId = x.Values["DPTO"] == null ? null : x.Int("DPTO"), Image = x.Text("PICTURE") })];
            menus = [.. PosAlaCarteMenus.Group(linkedMenus, linkedDepartments, linkedSections)];
        }

        // Barcode flags mostly come from SETUP, but SCANSCAL comes from the station row. ZEROADD
        // is on for any nonzero value, while most flags need exactly 1.
        PosInstallation result = new(new BarcodeRules(setup.Int("REMOVEHEAD") == 1, stationRow.Int("SCANSCAL") == 1,
            setup.Int("UPCE_UPCA") == 1, setup.Int("UPCA_REMOVE") == 1, setup.Int("REMOVE0") == 1, setup.Int("EAN13") == 1,
            setup.Int("FLAGST"), setup.Int("FLAGEND"), setup.Text("CODEFLAG"), setup.Int("CODEST"), setup.Int("CODEND"),
            setup.Int("PRICEST"), setup.Int("PRICEND"), setup.Int("ZEROADD") != 0),
            new TaxRates(tax.Number("VALUETAX1"), tax.Number("VALUETAX2"), tax.Number("VALUETAX3"), tax.Number("VALUETAX4"),
                tax.Number("VALUETAX5")), stationRow.Int("PRICEDEF"), setup.Int("LINEBYLINE") == 1, setup.Int("DOBID") == 1,
            setup.Int("PAYOUTDPTO"), setup.Int("PAYINDPTO"), setup.Int("COUPONDPTO"), [.. s.Select(x => new PosSection(x.Int("ID"),
                x.Text("DESCRIP")))], touchMenus, menus, [.. cd.Select(x => new ContainerDeposit(
                x.Int("ID"), x.Int("IDCODE"), x.Number("PRICE")))], [.. sd.Select(x => new SectionSurcharge(
                x.Int("ID"), x.Number("CHARGEHOUR"), x.Int("PERCENT") == 1, x.Text("HOURINI"), x.Text("HOUREND"),
                x.Text("HOURINI1"), x.Text("HOUREND1")))], setup.Text("IMAGE_PATH"),
            setup.Int("MENUSEC") == 1, setup.Int("BTNSHORT") != 0,
            [.. dd.Select(x => new DepartmentDayDiscount(x.Int("DPTO"), x.Int("NDAY"), x.Number("DISCOUNT"), x.Text("STARTH"), x.Text("ENDH")))],
            [.. mixMatch.Select(x => { int q = x.Int("CODIGO"); decimal p = x.Number("PRECIO");
                // The minimum total adds PRECIO to MINTOTAL and passes the sum through Numeric
                // with 2 places, so MINTOTAL 10.00 with PRECIO 2.50 gives 12.50.
                decimal min = Pos01Calculator.Numeric(x.Number("MINTOTAL") + x.Number("PRECIO"), 2); decimal off = x.Number("DESCU"),
                    margin = x.Number("MARGEN"); int quantity = x.Int("CANTD"), cycle = x.Int("CICLO");
                // A missing IDATE or EDATE becomes today's date at load time.
                DateOnly start = x.Date("IDATE") ?? DateOnly.FromDateTime(DateTime.Today),
                    end = x.Date("EDATE") ?? DateOnly.FromDateTime(DateTime.Today);
                return new MixMatchRule(q, p, off, margin, quantity, cycle, min, start, end); })],
            setup.Int("RETURNINV") == 1,
            setup.Int("ASKPRINTER") == 1, setup.Int("VOIDSCAN") == 1, stationRow.Int("SCANNER"), stationRow.Int("SCALE"),
            setup.Int("NOUPDATE") != 0, setup.Int("ASKCPRICE") == 1,
            setup.Int("PRICEPOS0") == 1, setup.Text("TENDER"), setup.Int("GIFTCARD") == 0, tares,
            SerialInputs(stationRow), Math.Max(0, logoutTimeSeconds), appendSales)
        { ValueFeeC = scope.ValueFeeC, Restaurant = restaurant, GratuityFeePercent = gratuityFee,
          RestaurantServiceChargeTitle = restaurant ? receiptSettings.Text("NAMEFEEC") : "",
          Kiosk = stationRow.Int("KIOSK") == 1, KioskAskOrderName = orderName, OrderOnline = onlineOrders,
          ReceiptFormat = receiptFormat, ReceiptPrinter = new StationPrinter(receiptPrinter.Text("PRINTERNAME"),
              receiptPrinter.Int("VPORT"), receiptPrinter.Int("P_PORT")),
          SeikoCustomerDisplay = CustomerDisplayView.SeikoEnabled(receiptPrinter.Int("PRINTER"),
              customerDisplayMode),
          CustomerScreen = customerDisplayMode == 1,
          CustomerScreenLayout = customerScreenLayout is 2 or 3 ? customerScreenLayout : 1,
          CustomerScreenTips = customerScreenTips,
          PaymentVisibility = new PosTenderVisibility(
              setup.Int("HCREDIT") == 1, setup.Int("HDEBIT") == 1, setup.Int("HWIC") == 1, setup.Int("HEBT") == 1,
              setup.Int("HEBTC") == 1, setup.Int("HGIFTCARD") == 1, setup.Int("HCHECK") == 1, setup.Int("HONACC") == 1,
              setup.Int("HHOLDCALL") == 1, setup.Int("EWIC") == 1) };
        // Kiosk reflects the raw STATION.KIOSK flag, even for a cashier profile, unlike
        // KioskTouchCatalog. The service charge title is left empty outside restaurants. The
        // GIFTCARD argument is true when the column is 0.
        return result;
    }
}
