/*
 * Serves a point-of-sale front end from a Firebird catalogue: product lists and searches, menu
 * buttons, station serial devices and operator authorization. Each public method passes a lambda
 * to Read, which supplies a connection and transaction, and runs its statements through Query with
 * named parameters. Active-row filters come from CatalogArchive as SQL fragments that are spliced
 * into the query text, while caller values travel only as parameters. The fee and kiosk flags
 * change which item columns product queries select. Operation permissions are read from PWDPOS
 * columns chosen by a fixed switch.
 */
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

/// <summary>Reads the OblaRo Firebird catalogue and operator permissions.</summary>
public sealed partial class FirebirdPosCatalog : IPosProductListCatalog, IPosCatalog, IPosProductAvailability,
    IPosOperationAccess, IPosMasterAccess, IPosReturnCatalog, IPosLoyaltyCatalog,
    IFingerprintAccess, IPosKioskModifierPrices, IPosKioskCategoryImages, IPosKioskMenuCatalog, IPosMenuPageCatalog,
    IPosModifierCatalog, IRestaurantCatalog, IPosCustomerCatalog
{
    /// <summary>
    /// Catalogue database, paired with the session credentials that follow.
    /// </summary>
    readonly FirebirdAddress address;
    readonly FirebirdSessionCredentials credentials;
    /// <summary>
    /// Optional separate sales database and local receipt source; both may be null.
    /// </summary>
    readonly FirebirdAddress salesAddress;
    ILocalReceiptSource localReceipts;
    readonly int? fingerprintStation;

    /// <summary>
    /// When above zero, item queries also select FPRICE1.
    /// </summary>
    decimal valueFeeC;
    /// <summary>
    /// When set, item queries also select the department and section visibility flags.
    /// </summary>
    bool kioskTouchCatalog;

    /// <summary>
    /// Items are joined to DPTO as d and SECTION as s, so MINAGE and SECTIONCHARGE fall back to 0
    /// when no row joins. OFFERS counts ITEMS_SPECIAL rows whose date range covers CURRENT_DATE.
    /// </summary>
    const string BaseItemColumns =
        "i.ID,i.BARCODE,i.DESCRIP,i.DPTO,i.SECTION,i.CATEGORY,i.COST," +
        "i.VENDOR,i.SELECTION,i.FAMILY,i.NOTDISCOUNT,i.PRICE1,i.VPRICE1,i.PRICE2,i.VPRICE2,i.PRICE3," +
        "i.VPRICE3,i.PRICE4,i.VPRICE4,i.PRICE5,i.VPRICE5,i.UNITNAME1,i.UNITNAME2,i.UNITNAME3," +
        "i.UNITNAME4,i.UNITNAME5,i.UNITSALE2,i.UNITSALE3,i.UNITSALE4,i.UNITSALE5,i.FOODSTAMP,i.WIC,i.DELI," +
        "i.QTY_ASK,i.PRICE_ASK,i.CONTROLLED,i.TAX1,i.TAX2,i.TAX3,i.TAX4,i.TAX5,i.MIX,i.KDS,i.ADDPLUSTAX,i.KIT,i.IMAGE_PATH,i.POINT_BONUS," +
        "i.KITCHEN,i.BAR," +
        "COALESCE(d.AGECHECK,0) AS MINAGE,COALESCE(s.CHARGEHOUR,0) AS SECTIONCHARGE," +
        "(SELECT COUNT(*) FROM ITEMS_SPECIAL sp WHERE sp.ID=i.ID AND CURRENT_DATE BETWEEN sp.DSTARTING AND sp.DENDING) AS OFFERS";
    /// <summary>
    /// Rebuilt on every read, so the extra columns follow the current flag values; with both flags
    /// off this equals BaseItemColumns.
    /// </summary>
    string ItemColumns => BaseItemColumns +
        (valueFeeC > 0m ? ",i.FPRICE1" : "") +
        (kioskTouchCatalog ? ",COALESCE(d.VIEWPOS,0) AS KIOSK_TOUCH_VISIBLE,COALESCE(s.VIEW_POS,0) AS KIOSK_SECTION_VISIBLE" : "");
    const string ItemFrom =
        " FROM ITEMS i LEFT JOIN DPTO d ON d.ID=i.DPTO LEFT JOIN SECTION s ON s.ID=i.SECTION ";

    /// <summary>
    /// Dispatches on the list kind: legacy menus go to the TOITEM reader, department kinds use the
    /// EXISTS queries, and plain department or section lists use a single group join.
    /// </summary>
    public Task<IReadOnlyList<PosMenu>> MenuItemsAsync(PosProductListSource source, CancellationToken cancellation = default)
    {
        if (source.Kind == PosProductListKind.LegacyMenu)
            return MenuItemsAsync(source.Id, false, cancellation);

        if (source.Kind is PosProductListKind.DepartmentWithSection or PosProductListKind.DepartmentWithSections)
        {
            // The combined query binds @section, so a missing section would otherwise fail at
            // Value.
            if (source.Kind == PosProductListKind.DepartmentWithSection && source.RelatedSectionId is null)
                throw new ArgumentException("The related section identity is required.", nameof(source));

            return Read<IReadOnlyList<PosMenu>>(async (db, tx) =>
            {
                var activeItems = await CatalogArchive.Active(db, tx, "ITEMS", "i", cancellation);
                var activeDepartment = await CatalogArchive.Active(db, tx, "DPTO", "d", cancellation);
                var activeSection = await CatalogArchive.Active(db, tx, "SECTION", "s", cancellation);
                // DepartmentWithSections takes every visible section of the department, while
                // DepartmentWithSection narrows to one section that must also belong to it.
                var rows = source.Kind == PosProductListKind.DepartmentWithSections
                    ? await Query(db, tx, AlaCarteDepartmentSql(activeItems, activeDepartment, activeSection), cancellation,
                        ("department", source.Id))
                    : await Query(db, tx, AlaCarteCombinedSql(activeItems, activeDepartment, activeSection), cancellation,
                        ("department", source.Id), ("section", source.RelatedSectionId!.Value));
                // Product rows become buttons with parent 0 and the same fixed colour 8 that the
                // section-touch query selects as BTNCOLOR.
                return rows.Select(r => new PosMenu(r.Int("IDMENU"), r.Text("DESCRIP"), r.Text("CMD"),
                    0, 8, 0, false, r.Text("IMG"), 0)).ToArray();
            }, cancellation);
        }

        // Picks the group table, the ITEMS foreign-key column and the visibility flag; any other
        // kind throws before a database read.
        var (table, column, visible) = source.Kind switch
        {
            PosProductListKind.Department => ("DPTO", "DPTO", "VIEWPOS"),
            PosProductListKind.Section => ("SECTION", "SECTION", "VIEW_POS"),
            _ => throw new ArgumentOutOfRangeException(nameof(source))
        };
        return Read<IReadOnlyList<PosMenu>>(async (db, tx) =>
        {
            var activeItems = await CatalogArchive.Active(db, tx, "ITEMS", "i", cancellation);
            var activeGroup = await CatalogArchive.Active(db, tx, table, "g", cancellation);
            var sql = AlaCarteItemsSql(table, column, visible, activeItems, activeGroup);
            // nameof(source) yields "source", which matches the @source placeholder in
            // AlaCarteItemsSql.
            var rows = await Query(db, tx, sql, cancellation, (nameof(source), source.Id));
            return rows.Select(r => new PosMenu(r.Int("IDMENU"), r.Text("DESCRIP"), r.Text("CMD"),
                0, 8, 0, false, r.Text("IMG"), 0)).ToArray();
        }, cancellation);
    }

    // Visibility is an active group relation, never encoded in the product barcode.
    // Menu group identities are fixed literals, so no caller text enters the SQL shape.
    internal static string AlaCarteItemsSql(string table, string column, string visible, string activeItems, string activeGroup) =>
        $"SELECT i.ID AS IDMENU,i.DESCRIP,i.BARCODE AS CMD,i.IMAGE_PATH AS IMG FROM ITEMS i JOIN {table} g " +
        $"ON g.ID=i.{column} WHERE g.ID=@source AND g.{visible}=1 AND {activeItems} AND {activeGroup} ORDER BY i.DESCRIP,i.ID";

    // Direct membership and a containing section are two relation paths to the same
    // department product set. The EXISTS disjunction below keeps their overlap from duplicating rows.
    internal static string AlaCarteDepartmentSql(string activeItems, string activeDepartment, string activeSection) =>
        "SELECT i.ID AS IDMENU,i.DESCRIP,i.BARCODE AS CMD,i.IMAGE_PATH AS IMG FROM ITEMS i WHERE " +
        $"{activeItems} AND (EXISTS (SELECT 1 FROM DPTO d WHERE d.ID=@department AND i.DPTO=d.ID AND d.VIEWPOS=1 AND {activeDepartment}) OR " +
        $"EXISTS (SELECT 1 FROM SECTION s WHERE s.DPTO=@department AND i.SECTION=s.ID AND s.VIEW_POS=1 AND {activeSection})) " +
        "ORDER BY i.DESCRIP,i.ID";

    internal static string AlaCarteCombinedSql(string activeItems, string activeDepartment, string activeSection) =>
        "SELECT i.ID AS IDMENU,i.DESCRIP,i.BARCODE AS CMD,i.IMAGE_PATH AS IMG FROM ITEMS i WHERE " +
        $"{activeItems} AND (EXISTS (SELECT 1 FROM DPTO d WHERE d.ID=@department AND i.DPTO=d.ID AND d.VIEWPOS=1 AND {activeDepartment}) OR " +
        $"EXISTS (SELECT 1 FROM SECTION s WHERE s.ID=@section AND s.DPTO=@department AND i.SECTION=s.ID AND s.VIEW_POS=1 AND {activeSection})) " +
        "ORDER BY i.DESCRIP,i.ID";

    // Home accepts a department/section only when every executable TOITEM row has proven,
    // unambiguous membership in that same relationship.
    internal static string AlaCarteHomeMenusSql(string activeItems, string activeDepartment, string activeSection)
    {
        // An item matches a TOITEM row only when the trimmed CMD is non-blank and equals the
        // barcode of an active item.
        var match = $"COALESCE(TRIM(b.CMD),'')<>'' AND i.BARCODE=TRIM(b.CMD) AND {activeItems}";
        // Requires at least one TOITEM row, and rejects the menu if any row either matches no
        // active item or matches one outside the membership. For example, three rows where one CMD
        // is blank leaves that row unmatched, so the menu is not returned.
        string Covered(string membership) =>
            $"EXISTS (SELECT 1 FROM TOITEM b WHERE b.CODMENU=m.LISTMENU) AND " +
            $"NOT EXISTS (SELECT 1 FROM TOITEM b WHERE b.CODMENU=m.LISTMENU AND " +
            $"(NOT EXISTS (SELECT 1 FROM ITEMS i WHERE {match}) OR " +
            $"EXISTS (SELECT 1 FROM ITEMS i WHERE {match} AND NOT ({membership}))))";
        // Department membership counts a direct DPTO link, or a section of that department that is
        // visible and active.
        var department = "(i.DPTO IS NOT NULL AND i.DPTO=d.ID) OR " +
            $"EXISTS (SELECT 1 FROM SECTION s WHERE s.DPTO=d.ID AND s.ID=i.SECTION AND s.VIEW_POS=1 AND {activeSection})";
        // Candidates are top-level TOMENU rows with a list, no command, no lottery flag and no
        // child menus, whose trimmed description matches a visible active department or section
        // regardless of case.
        return "SELECT m.IDMENU FROM TOMENU m WHERE m.CODMENU=0 AND m.LISTMENU>0 AND " +
            "COALESCE(TRIM(m.CMD),'')='' AND COALESCE(m.LOTTERY,0)=0 AND " +
            "NOT EXISTS (SELECT 1 FROM TOMENU child WHERE child.CODMENU=m.IDMENU) AND " +
            $"(EXISTS (SELECT 1 FROM DPTO d WHERE d.VIEWPOS=1 AND {activeDepartment} AND UPPER(TRIM(d.DESCRIP))=UPPER(TRIM(m.DESCRIP)) AND {Covered(department)}) OR " +
            $"EXISTS (SELECT 1 FROM SECTION s WHERE s.VIEW_POS=1 AND {activeSection} AND UPPER(TRIM(s.DESCRIP))=UPPER(TRIM(m.DESCRIP)) AND {Covered("i.SECTION IS NOT NULL AND i.SECTION=s.ID")}))";
    }

    public FirebirdPosCatalog(FirebirdAddress address, FirebirdSessionCredentials credentials,
        FirebirdAddress? salesAddress = null, ILocalReceiptSource? localReceipts = null,
        int? fingerprintStation = null)
        => (this.address, this.credentials, this.salesAddress, this.localReceipts, this.fingerprintStation) =
            (address, credentials, salesAddress, localReceipts, fingerprintStation);

    /// <summary>
    /// FIRST 1 keeps the result at zero or one row, so the count only tests existence among active
    /// items.
    /// </summary>
    public Task<bool> IsProductAvailableAsync(int id, CancellationToken cancellation = default) =>
        Read(async (db, tx) => (await Query(db, tx, "SELECT FIRST 1 ID FROM ITEMS WHERE ID=@id AND " +
            await CatalogArchive.Active(db, tx, "ITEMS", cancellation: cancellation), cancellation, ("id", id))).Count > 0, cancellation);

    /// <summary>
    /// Any KIOSK value other than 1 is treated as not a kiosk.
    /// </summary>
    public Task<bool> IsKioskAsync(int station, CancellationToken cancellation = default) =>
        Read(async (db, tx) => One(await Query(db, tx, "SELECT KIOSK FROM STATION WHERE ID=@station",
            cancellation, ("station", station)), "station").Int("KIOSK") == 1, cancellation);

    /// <summary>
    /// Each operation named below maps to its own PWDPOS column; any other operation whose Core
    /// code is 36 or less reads the column of its own code, OP&lt;code&gt; (the arms leave OP22, OP29,
    /// OP30 and OP32 to those codes). Station maintenance, restaurant order and setup and
    /// commercial recovery (codes past 36) have no switch in PWDPOS: null, so no code is asked of
    /// anyone and only a master password authorizes them. Anything else throws instead of reading
    /// a wrong column.
    /// </summary>
    static string? OperationColumn(PosOperation operation) => operation switch
    {
        PosOperation.CancelSale => "OP1",
        PosOperation.NoSale => "OP2",
        PosOperation.BaseMinus => "OP3",
        PosOperation.BasePlus => "OP4",
        PosOperation.ReturnSale => "OP6",
        PosOperation.PaidOut => "OP7",
        PosOperation.DiscountItem => "OP9",
        PosOperation.RemovePayment => "OP10",
        PosOperation.DiscountSale => "OP11",
        PosOperation.Void => "OP12",
        PosOperation.Modify => "OP13",
        PosOperation.ClosePos => "OP14",
        PosOperation.RegisterReport => "OP15",
        PosOperation.Price => "OP16",
        PosOperation.ModifyPrice => "OP18",
        PosOperation.Description => "OP19",
        PosOperation.Payment => "OP20",
        PosOperation.VoidServiceCharge => "OP36",
        PosOperation.VoidByDescription => "OP34",
        PosOperation.VoidByDepartment => "OP35",
        PosOperation.RemoveSaleTax => "OP5",
        PosOperation.Quantity => "OP8",
        PosOperation.OpenDrawer => "OP17",
        PosOperation.ReprintTicket => "OP21",
        PosOperation.VoidReceipt => "OP24",
        PosOperation.ReprintX => "OP33",
        PosOperation.PrintZReport => "OP23",
        PosOperation.ReturnableReceipt => "OP25",
        PosOperation.Finance => "OP26",
        PosOperation.VoucherScan => "OP27",
        PosOperation.ChangeDesign => "OP28",
        PosOperation.ItemAudit => "OP31",
        PosOperation.StationMaintenance or PosOperation.RestaurantOrder or PosOperation.RestaurantSetup or PosOperation.CommercialRecovery => null,
        _ when Enum.IsDefined(operation) && (int)operation <= 36 => "OP" + (int)operation,
        _ => throw new ArgumentOutOfRangeException(nameof(operation))
    };

    /// <summary>Reads the operation switch by column under the current credentials.</summary>
    public Task<bool> RequiresCodeAsync(PosOperation operation, int occupation,
        CancellationToken cancellation = default) =>
        Read(async (db, tx) =>
        {
            var column = OperationColumn(operation);
            // A null column becomes the literal '', so operations without a PWDPOS switch always
            // read HASCODE 0.
            var rows = await Query(db, tx,
                $"SELECT CASE WHEN COALESCE(TRIM({column ?? "''"}),'')='' THEN 0 ELSE 1 END AS HASCODE " +
                "FROM PWDPOS WHERE ID=1", cancellation);
            // Only settings row ID 1 is consulted; a missing row throws rather than defaulting to
            // no code.
            if (rows.Count != 1)
                throw new InvalidOperationException("PWDPOS authorization settings are unavailable.");
            return PosAuthorization.RequiresCode(operation, occupation, rows[0].Int("HASCODE") == 1, false);
        }, cancellation);

    /// <summary>Accepts a master password the operation admits, otherwise the operation's own code.</summary>
    public Task<bool> AuthorizeAsync(PosOperation operation, string code,
        CancellationToken cancellation = default) =>
        Read(async (db, tx) =>
        {
            // Blank input is refused before any query; other codes are compared after trimming.
            if (string.IsNullOrWhiteSpace(code))
                return false;
            var column = OperationColumn(operation);
            var master = await Query(db, tx,
                "SELECT FIRST 1 1 AS MATCHED FROM PWDMASTER WHERE PWD=@code", cancellation, ("code", code.Trim()));
            // A master match counts only where MasterAllows admits the operation; otherwise the
            // code is still tried against the operation's own column.
            if (master.Count > 0 && PosAuthorization.MasterAllows(operation, 0))
                return true;
            // Operations with no PWDPOS column can be authorized only by the master path above.
            if (column is null)
                return false;
            // The column name comes from OperationColumn's fixed literals, and the code itself is
            // bound as a parameter.
            return (await Query(db, tx,
                $"SELECT ID FROM PWDPOS WHERE ID=1 AND {column}=@code", cancellation, ("code", code.Trim()))).Count == 1;
        }, cancellation);

    /// <summary>Authorizes only the master credential. An operator code is a different request.</summary>
    public Task<bool> AuthorizeMasterAsync(string code, CancellationToken cancellation = default)
    {
        // Codes longer than 20 characters after trimming are rejected without reading the
        // database.
        if (string.IsNullOrWhiteSpace(code) || code.Trim().Length > 20)
            return Task.FromResult(false);
        return Read(async (db, tx) =>
        {
            // FIRST 2 exposes a second SETUP row, and a blank stored password never matches.
            var rows = await Query(db, tx,
                "SELECT FIRST 2 CASE WHEN COALESCE(TRIM(PWDMASTER),'')<>'' AND " +
                "TRIM(PWDMASTER)=@code THEN 1 ELSE 0 END AS MATCHED FROM SETUP", cancellation,
                ("code", code.Trim()));
            // Succeeds only with exactly one SETUP row that matches, so two rows give false even
            // if both match.
            return rows.Count == 1 && rows[0].Int("MATCHED") == 1;
        }, cancellation);
    }

    /// <summary>
    /// Filters ITEMS inside a derived table and keeps the alias i, so ItemColumns and the outer
    /// WHERE see only active items.
    /// </summary>
    static async Task<string> ActiveItemFrom(FirebirdSql.Data.FirebirdClient.FbConnection db,
        FirebirdSql.Data.FirebirdClient.FbTransaction? tx, CancellationToken ct)
    {
        var items = await CatalogArchive.Active(db, tx, "ITEMS", cancellation: ct);
        return $" FROM (SELECT * FROM ITEMS WHERE {items}) i LEFT JOIN DPTO d ON d.ID=i.DPTO LEFT JOIN SECTION s ON s.ID=i.SECTION ";
    }

    public Task<PosInstallation> LoadCashierAsync(int station, CancellationToken cancellation = default)
        => LoadInstallationAsync(station, cashierPresentation: true, cancellation);

    public Task<PosInstallation> LoadAsync(int station, CancellationToken cancellation = default)
        => LoadInstallationAsync(station, cashierPresentation: false, cancellation);

    /// <summary>
    /// Builds scanner and scale inputs from STATION columns and collects messages for device types
    /// it does not handle.
    /// </summary>
    static PosSerialInstallation SerialInputs(FirebirdPosCatalog.Row station)
    {
        var inputs = new System.Collections.Generic.List<PosSerialInput>();
        // SCANSCAL 1 selects the NCR variant, which changes the command terminator and is passed
        // to the scanner input.
        var ncr = station.Int("SCANSCAL") == 1;
        // Each device reads PORT, BAUD, DATA, PARITY and STOP columns under its own prefix, such
        // as S_PORT or SC_PORT.
        SerialReceiptSettings Port(string prefix) => new(station.Int(prefix + "PORT"),
            station.Int(prefix + "BAUD"), station.Int(prefix + "DATA"),
            station.Int(prefix + "PARITY"), station.Int(prefix + "STOP"));
        string Command(string field)
        {
            var value = station.SerialText(field);
            // Adds a terminator unless one is already there: "R" becomes "R\r", or "R" followed by
            // ETX in NCR mode, while "R\r" and empty values stay unchanged.
            return value.Length > 0 && value[^1] is not '\r' and not '\u0003' ? value + (ncr ? "\u0003" : "\r") : value;
        }
        if (station.Int("SCANNER") == 1)
            inputs.Add(new PosSerialInput(Port("S_"), PosSerialRole.Scanner, station.SerialText("S_HPREFIX"),
                station.SerialText("SC_HPREFIX"), station.Number("SC_FWEIGHT"), Command("SC_REQUEST"),
                Command("S_ENABLED"), Command("S_DISABLED")) { FlowCode = station.Int("S_FLOW"),
                NcrVariant = ncr });
        if (station.Int("SCALE") == 1)
            inputs.Add(new PosSerialInput(Port("SC_"), PosSerialRole.Scale, "", "", 1, "W\r",
                "", "") { FlowCode = station.Int("SC_FLOW") });
        // SCALE 1 and 2 share port and poll command, and 2 additionally selects the CasPdii
        // protocol.
        if (station.Int("SCALE") == 2)
            inputs.Add(new PosSerialInput(Port("SC_"), PosSerialRole.Scale, "", "", 1, "W\r",
                "", "") { FlowCode = station.Int("SC_FLOW"), Protocol = PosSerialProtocol.CasPdii });
        var issues = new System.Collections.Generic.List<string>();
        // Scanner 0 (none) and 1 are accepted; any other value is reported, and no scanner input
        // is added for it.
        if (station.Int("SCANNER") is 0 or 1) { }
        else
            issues.Add("Scanner type is no longer supported. Select Datalogic Scanner in Station settings.");
        if (station.Int("SCALE") is >= 0 and <= 2) { }
        else issues.Add("Scale type is not supported. Review Station settings.");
        // Messages are joined with " · ", and the issue text is null when there are none.
        return new PosSerialInstallation(inputs, issues.Count == 0 ? null : string.Join(" · ", issues));
    }

    public async Task<IReadOnlyList<PosProduct>> SearchAsync(string query, int? section,
        CancellationToken cancellation = default) =>
        await Read<IReadOnlyList<PosProduct>>(async (db, tx) =>
        {
            // CONTAINING is Firebird's case-insensitive substring test, applied to both
            // description and barcode.
            var where = section.HasValue ? "i.SECTION=@section AND " : "";
            where += "(i.DESCRIP CONTAINING @query OR i.BARCODE CONTAINING @query) ORDER BY i.DESCRIP,i.ID";
            // The section parameter is added only when the WHERE clause references it, so names
            // and placeholders stay matched.
            var parameters = new System.Collections.Generic.List<(string, object)> { ("query", query.Trim()) };
            if (section.HasValue)
                parameters.Add(("section", section.Value));
            var columns = ItemColumns;
            var from = await ActiveItemFrom(db, tx, cancellation);
            // FIRST 60 caps the result set, and the ORDER BY in the WHERE text makes that cap
            // deterministic.
            var rows = await Query(db, tx, "SELECT FIRST 60 " + columns + from + "WHERE " + where,
                cancellation, parameters.ToArray());
            return rows.Select(Product).ToArray();
        }, cancellation);

    /// <summary>Reads the buttons of a TOITEM menu, or the products of a section for a section touch.</summary>
    public Task<IReadOnlyList<PosMenu>> MenuItemsAsync(int menu, bool sectionTouch,
        CancellationToken cancellation = default) =>
        Read<IReadOnlyList<PosMenu>>(async (db, tx) =>
        {
            // A section touch lists active ITEMS of that section with fixed colour 8; otherwise it
            // reads TOITEM buttons whose parent is @menu, filtered by MenuAvailable and ordered by
            // description then ID.
            var sql = sectionTouch ?
                "SELECT ID AS IDMENU,DESCRIP,BARCODE AS CMD,SECTION AS CODMENU,8 AS BTNCOLOR,IMAGE_PATH AS IMG FROM ITEMS WHERE SECTION=@menu AND " + await CatalogArchive.Active(db, tx, "ITEMS", cancellation: cancellation) + " ORDER BY DESCRIP" :
                "SELECT IDMENU,DESCRIP,CMD,CODMENU,BTNCOLOR,IMG FROM TOITEM m WHERE CODMENU=@menu AND " + await CatalogArchive.MenuAvailable(db, tx, "m", cancellation) + " ORDER BY DESCRIP,IDMENU";
            var rows = await Query(db, tx, sql, cancellation, ("menu", menu));
            return rows.Select(r => new PosMenu(r.Int("IDMENU"), r.Text("DESCRIP"), r.Text("CMD"),
                r.Int("CODMENU"), r.Int("BTNCOLOR"), 0, false, r.Text("IMG"), 0)).ToArray();
        }, cancellation);
}
