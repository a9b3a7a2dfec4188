/*
 * Reads station printer, receipt and store settings from the Firebird main database, checks saved
 * sale and closeout postings against the rows actually stored, and searches, prepares and checks
 * restaurant catalog placements. Most reads open their own connection and a short read transaction
 * from ReadTransaction, fetch at most two rows so a duplicate configuration can be detected, and
 * turn FbException into IOException. ReviewRows is the shared path for ReviewSaleAsync and
 * ReviewCloseAsync. It locks the compared tables, builds a CommercialPostingReview and, on
 * success, hands the open connection and transaction to a ReviewLease instead of closing them. The
 * device reads check the shared activeStationReceipt first and skip the database when it belongs
 * to the requested station.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway : IAccountPaymentGateway, ICatalogItemGateway,
    ICommercialCloseGateway, ICommercialSaleGateway, IPaidOutGateway,
    ICommercialRecoveryGateway, ILegacyNamedOrderGateway, IStationMaintenanceGateway
{
    /// <summary>
    /// Resolves the kitchen printer for a station and route. The printer name comes from the
    /// route's station column, and the remaining device settings come from the station's own
    /// receipt device. Every result is marked UseConfiguredQueueOnly.
    /// </summary>
    public async Task<ReceiptDevice> ReadKitchenDeviceAsync(
        int station,
        KitchenRoute route,
        CancellationToken cancellation = default)
    {
        var field = KitchenRoutes.StationField(route);
        // The field is read once into a local, so the null check and the later uses all refer to
        // the same object even if the field is replaced meanwhile.
        var active = activeStationReceipt;
        // The active receipt shortcut runs before the 1..99 range check, so that check only
        // applies to the database path.
        if (active is not null && active.Station == station)
        {
            // The active snapshot supplies only the name for this route; model, cut and cut
            // expression are copied from the active device.
            var activeName = active.Snapshot.Text(field);
            if (string.IsNullOrWhiteSpace(activeName))
                throw new KitchenPrinterUnavailableException(
                    "Configure the station's kitchen printer before printing kitchen items.");
            return new ReceiptDevice(
                activeName,
                active.Device.Model,
                0,
                active.Device.Cut,
                "",
                active.Device.CutExpression,
                false,
                true)
            { UseConfiguredQueueOnly = true };
        }
        if (station is < 1 or > 99)
            throw new ArgumentException("The station is invalid.");
        using var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using var tx = ReadTransaction(db);
            // The route's column name is placed into the SQL text itself, since it is an
            // identifier and cannot be a parameter. FIRST 2 lets a second row reveal a duplicated
            // station.
            using var cmd = new FbCommand(
                $"SELECT FIRST 2 {field},PRINTER,PRINTCUT,PRINTER_CUTSTR " +
                "FROM STATION WHERE ID=@id",
                db,
                tx)
            { CommandTimeout = 5 };
            cmd.Parameters.Add("@id", FbDbType.Integer).Value = station;
            await using var r = await cmd.ExecuteReaderAsync(cancellation);
            if (!await r.ReadAsync(cancellation))
                throw new InvalidOperationException(
                    "The station's kitchen printer configuration was not found.");
            // The cut flag is true only when PRINTCUT is non-null and equals 1. A null or 0 gives
            // false.
            var device = new ReceiptDevice(
                Text(r, 0),
                Convert.ToInt32(r.GetValue(1)),
                0,
                !r.IsDBNull(2) && Convert.ToInt32(r.GetValue(2)) == 1,
                "",
                Text(r, 3),
                false,
                true) { UseConfiguredQueueOnly = true };
            // A second row for the same ID is treated as corrupt configuration rather than
            // silently picking the first.
            if (await r.ReadAsync(cancellation))
                throw new InvalidDataException(
                    "The station's kitchen printer configuration is duplicated.");
            // A blank name is rejected only after the duplicate check, so a duplicated station
            // reports duplication first.
            if (string.IsNullOrWhiteSpace(device.PrinterName))
                throw new KitchenPrinterUnavailableException(
                    "Configure the station's kitchen printer before printing kitchen items.");
            return device;
        }
        catch (FbException)
        {
            // Only FbException is translated. The not-found, duplicate and unavailable-printer
            // exceptions thrown above, and cancellation, propagate unchanged.
            throw new IOException(
                "The station's kitchen printer settings could not be read.");
        }
    }
    /// <summary>
    /// Reads the three receipt output flags from the SETUP row. Exactly one row is required: none
    /// or two both throw InvalidDataException.
    /// </summary>
    public async Task<ReceiptOutputPolicy> ReadReceiptOutputPolicyAsync(
        CancellationToken cancellation = default)
    {
        using var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using var tx = ReadTransaction(db);
            using var cmd = new FbCommand(
                "SELECT FIRST 2 NOPRINTER,ASKPRINTER,ALLTRANOPEN FROM SETUP",
                db,
                tx)
            { CommandTimeout = 5 };
            await using var r = await cmd.ExecuteReaderAsync(cancellation);
            if (!await r.ReadAsync(cancellation))
                throw new InvalidDataException("The receipt settings are missing.");
            var policy = new ReceiptOutputPolicy(
                Flag(r, 0),
                Flag(r, 1),
                Flag(r, 2));
            if (await r.ReadAsync(cancellation))
                throw new InvalidDataException("The receipt settings are duplicated.");
            return policy;
        }
        catch (FbException)
        {
            throw new IOException("The receipt settings could not be read.");
        }
    }

    /// <summary>
    /// Builds receipt branding from the store name and phone in SETUP. The second argument is
    /// passed as null and the last as an empty collection.
    /// </summary>
    public async Task<ReceiptBranding> ReadReceiptBrandingAsync(
        CancellationToken cancellation = default)
    {
        using var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using var tx = ReadTransaction(db);
            using var cmd = new FbCommand("SELECT FIRST 2 NOMEMP,EMPTELEF FROM SETUP", db, tx)
            { CommandTimeout = 5 };
            await using var r = await cmd.ExecuteReaderAsync(cancellation);
            if (!await r.ReadAsync(cancellation))
                throw new InvalidDataException("Store settings are missing.");
            var branding = new ReceiptBranding(Text(r, 0), null, Text(r, 1), []);
            if (await r.ReadAsync(cancellation))
                throw new InvalidDataException("Store settings are duplicated.");
            return branding;
        }
        catch (FbException)
        {
            throw new IOException("Store settings could not be read.");
        }
    }

    /// <summary>
    /// Resolves the receipt printer for a station. When the active receipt is for this station, its
    /// device object is returned as is.
    /// </summary>
    public async Task<ReceiptDevice> ReadReceiptDeviceAsync(
        int station,
        CancellationToken cancellation = default)
    {
        var active = activeStationReceipt;
        // With no active receipt, active?.Station is null and never equals the station, so the
        // database path is taken.
        if (active?.Station == station)
            return active.Device;
        if (station is < 1 or > 99)
            throw new ArgumentException("The station is invalid.");
        using var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using var tx = ReadTransaction(db);
            using var cmd = new FbCommand(
                "SELECT FIRST 2 PRINTERNAME,PRINTER,PRINTCUT,PRINTER_CUTSTR FROM STATION " +
                "WHERE ID=@id",
                db,
                tx)
            { CommandTimeout = 5 };
            cmd.Parameters.Add("@id", FbDbType.Integer).Value = station;
            await using var r = await cmd.ExecuteReaderAsync(cancellation);
            if (!await r.ReadAsync(cancellation))
                throw new InvalidOperationException("The station receipt printer was not found.");
            // Unlike the kitchen device, this uses the six-argument form, and no blank-name check
            // follows.
            var device = new ReceiptDevice(
                Text(r, 0),
                Convert.ToInt32(r.GetValue(1)),
                0,
                !r.IsDBNull(2) && Convert.ToInt32(r.GetValue(2)) == 1,
                "",
                Text(r, 3));
            if (await r.ReadAsync(cancellation))
                throw new InvalidDataException("The station receipt device configuration is duplicated.");
            return device;
        }
        catch (FbException)
        {
            throw new IOException("The station receipt printer settings could not be read.");
        }
    }

    /// <summary>
    /// Reviews one part of a sale posting. The main part compares the header insert in the main
    /// database. The detail part compares the detail inserts in the sales database, keyed by
    /// invoice number.
    /// </summary>
    public Task<ICommercialReviewLease> ReviewSaleAsync(
        CommercialSalePosting posting,
        CancellationToken cancellation = default)
    {
        if (posting.Receipt.TargetId != TargetId)
            throw new SaleConflictException(
                "The receipt belongs to another connection.");
        var part = CommercialRecoveryRules.Part(posting);
        var plan = FirebirdSaleWritePlan.Create(posting);
        IReadOnlyList<SaleSqlInsert> expected = part == CommercialReviewPart.Main
            ? new[] { plan.Header }
            : plan.Details.OrderBy(x => Convert.ToInt32(x.Values
                .Single(v => v.Column == "NOLINE").Value)).ToArray();
        // The store credit, legacy order and eWIC checks are passed only for the main part. Store
        // credit is checked only when the header issues credit and the applied amount is above
        // zero.
        return ReviewRows(
            part == CommercialReviewPart.Main ? main : sales,
            expected,
            "NUMINV",
            posting.Receipt.Invoice,
            part == CommercialReviewPart.Detail ? "NOLINE" : null,
            posting.SaleId,
            part,
            CommercialSaleRules.Fingerprint(posting),
            cancellation,
            part == CommercialReviewPart.Main &&
                posting.Sale.Snapshot.Header.StoreCredit is { Issue: true } &&
                StoreCredits.Applied(posting.Sale.Snapshot) > 0M ? posting : null,
            part == CommercialReviewPart.Main
                ? posting.Sale.Snapshot.Header.LegacyOrder : null,
            part == CommercialReviewPart.Main &&
                EwicPayments.HasApplied(posting.Sale.Snapshot)
                    ? posting : null);
    }
    /// <summary>
    /// Reviews a register closeout by comparing its single planned row, found by NUMCLOSE in the
    /// main database, with the register ID as the reviewed entity.
    /// </summary>
    public Task<ICommercialReviewLease> ReviewCloseAsync(
        CommercialRegister register,
        CommercialRegisterClose close,
        CancellationToken cancellation = default)
    {
        // Only a register on this target, still CommitStarted, and closed under its own number has an
        // uncertain closeout worth reviewing.
        if (register.Number.TargetId != TargetId ||
            close.Report.Register.Number != register.Number ||
            register.State != CommercialRegisterState.CommitStarted)
            throw new SaleConflictException(
                "This register does not have an uncertain confirmation on this connection.");
        return ReviewRows(
            main,
            [FirebirdCloseoutWritePlan.Create(close)],
            "NUMCLOSE",
            close.Number,
            null,
            register.Number.RegisterId,
            CommercialReviewPart.Close,
            CommercialRecoveryRules.CloseHash(register, close),
            cancellation);
    }
    /// <summary>
    /// Compares expected inserts against stored rows for one key value and returns a lease holding
    /// the open connection and transaction. The transaction reserves the compared table, plus
    /// SCREDIT, NTABLE or EWICTRANS when those checks apply, in protected read mode. Other
    /// transactions therefore cannot write those tables while the lease keeps the transaction open.
    /// Lock conflicts wait up to five seconds.
    /// </summary>
    private async Task<ICommercialReviewLease> ReviewRows(
        FirebirdAddress address,
        IReadOnlyList<SaleSqlInsert> expected,
        string key,
        string number,
        string? order,
        Guid entity,
        CommercialReviewPart part,
        string localHash,
        CancellationToken cancellation,
        CommercialSalePosting? issuedCredit = null,
        LegacyNamedOrderOrigin? originalOrder = null,
        CommercialSalePosting? ewicPosting = null)
    {
        if (!Online)
            throw new InvalidOperationException(
                "Connect to the original database before reviewing its confirmation.");
        // An empty plan has no table or columns to query, so it is rejected before connecting.
        if (expected.Count == 0)
            throw new InvalidDataException("The saved receipt has no database rows.");
        // No using here, because on success the connection must outlive this method inside the
        // lease.
        var db = NewConnection(address);
        FbTransaction? tx = null;
        try
        {
            await db.OpenAsync(cancellation);
            // The table and column list are taken from the first expected row, so every expected
            // row is read through that row's table and columns.
            var table = expected[0].Table;
            var behavior = new Dictionary<string, FbTransactionBehavior>
            {
                [table] = FbTransactionBehavior.LockRead | FbTransactionBehavior.Protected,
            };
            if (issuedCredit is not null)
                behavior["SCREDIT"] = FbTransactionBehavior.LockRead | FbTransactionBehavior.Protected;
            if (originalOrder is not null)
                behavior["NTABLE"] = FbTransactionBehavior.LockRead | FbTransactionBehavior.Protected;
            if (ewicPosting is not null)
                behavior["EWICTRANS"] = FbTransactionBehavior.LockRead | FbTransactionBehavior.Protected;
            tx = db.BeginTransaction(new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.Read |
                    FbTransactionBehavior.ReadCommitted |
                    FbTransactionBehavior.RecVersion |
                    FbTransactionBehavior.Wait,
                WaitTimeout = TimeSpan.FromSeconds(5),
                LockTables = behavior,
            });
            // Column names are quoted, so Firebird matches them exactly as spelled in the plan.
            var columns = string.Join(",", expected[0].Values
                .Select(x => "\"" + x.Column + "\""));
            // One row more than expected is fetched so that an extra stored row can reach the
            // comparison. For example, 3 expected rows give FIRST 4.
            var rowLimit = expected.Count + 1;
            var sql = "SELECT FIRST " +
                rowLimit.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " " + columns + " FROM " + table +
                " WHERE " + key + "=@number" +
                (order is null ? "" : " ORDER BY " + order);
            using var command = new FbCommand(sql, db, tx) { CommandTimeout = 5 };
            command.Parameters.Add("@number", FbDbType.VarChar, 11).Value = number;
            var actual = new List<IReadOnlyList<object?>>();
            await using (var reader = await command.ExecuteReaderAsync(cancellation))
                while (await reader.ReadAsync(cancellation))
                {
                    var values = new object?[reader.FieldCount];
                    reader.GetValues(values);
                    actual.Add(values);
                }
            // The base comparison is then adjusted in turn by the store credit, eWIC and named
            // order checks, in that order.
            var result = FirebirdPostingComparison.Compare(expected, actual);
            if (issuedCredit is not null)
                result = await CompareIssuedStoreCredit(
                    db,
                    tx,
                    issuedCredit,
                    result,
                    cancellation);
            // Each applied eWIC operation is compared separately. The overall result becomes
            // Different if the sale matched but the operation did not, or if the operation itself
            // is Different.
            if (ewicPosting is not null)
                foreach (var operation in ewicPosting.Sale.Snapshot.Header.EwicPayments
                             .Where(x => x.State == EwicPaymentState.Applied))
                {
                    var operationComparison = await CompareEwic(
                        db,
                        tx,
                        EwicRows(operation, ewicPosting.Sale.Snapshot.Header.Station),
                        cancellation);
                    if ((result.Result == CommercialReviewResult.Matching &&
                            operationComparison.Result != CommercialReviewResult.Matching) ||
                        operationComparison.Result == CommercialReviewResult.Different)
                        result = result with { Result = CommercialReviewResult.Different };
                    // The observed hash is chained: each operation's hash is fingerprinted
                    // together with the hash so far, so both the operations and their order affect
                    // the final value.
                    result = result with
                    {
                        ObservedHash = CommercialSaleRules.Fingerprint(new
                        {
                            Sale = result.ObservedHash,
                            Ewic = operationComparison.ObservedHash,
                        }),
                    };
                }
            // The named order is read inside the same locked transaction. ReviewReceipt decides
            // the result from the current result, the saved origin and the current origin, which
            // is null when no order row is found.
            if (originalOrder is not null)
            {
                var current = await ReadNamedOrderRows(
                    db,
                    tx,
                    originalOrder.Name,
                    false,
                    cancellation);
                result = result with
                {
                    Result = LegacyNamedOrders.ReviewReceipt(
                        result.Result,
                        originalOrder,
                        current?.Origin),
                    ObservedHash = CommercialSaleRules.Fingerprint(new
                    {
                        Sale = result.ObservedHash,
                        Order = current?.Origin,
                    }),
                };
            }
            // Each review gets a fresh ID and a UTC timestamp. It records both the local hash and
            // the observed hash for later comparison.
            var review = new CommercialPostingReview(
                Guid.NewGuid(),
                entity,
                TargetId,
                number,
                part,
                localHash,
                result.ObservedHash,
                result.Result,
                result.Rows,
                DateTimeOffset.UtcNow);
            // From here the lease owns the connection and transaction, and the caller must dispose
            // it to release the table reservations.
            return new ReviewLease(db, tx, review);
        }
        catch (FbException)
        {
            // On a database error the transaction is disposed before the connection. The finally
            // still closes the connection if transaction disposal throws.
            try
            {
                if (tx is not null)
                    await tx.DisposeAsync();
            }
            finally
            {
                await db.DisposeAsync();
            }
            // The message tells the user the confirmation state is unchanged, because nothing was
            // written in this transaction.
            throw new IOException(
                "The saved operation could not be compared with the database. " +
                "Its confirmation state is unchanged; try the review again when the connection is available.");
        }
        catch
        {
            // Any other failure, including cancellation and the comparison's own exceptions, gets
            // the same cleanup and is rethrown unchanged.
            try
            {
                if (tx is not null)
                    await tx.DisposeAsync();
            }
            finally
            {
                await db.DisposeAsync();
            }
            throw;
        }
    }
    /// <summary>
    /// Searches catalog entries for a placement action, returning up to 100 matches ordered by
    /// description, then ID. The query is limited to 60 characters and must not be null, and none
    /// of the IDs may be negative.
    /// </summary>
    public async Task<IReadOnlyList<RestaurantCatalogChoice>>
        ReadRestaurantPlacementChoicesAsync(
            RestaurantCatalogAction action,
            string query,
            int department = 0,
            int section = 0,
            int parentItemId = 0,
            int modifierClassId = 0,
            CancellationToken cancellation = default)
    {
        if (!Enum.IsDefined(action) || query == null || query.Length > 60 ||
            department < 0 || section < 0 || parentItemId < 0 || modifierClassId < 0)
            throw new ArgumentException("Choose a valid restaurant catalog search.");
        var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using var tx = ReadTransaction(db);
            string sql;
            string required;
            // Each action's SQL returns five columns in the same order: ID, description,
            // department, section and a flag. Zeros fill columns that do not apply.
            // CatalogArchive.Active supplies the WHERE condition for active rows in DPTO, SECTION
            // and ITEMS. Modifier classes filter on XACTIVE directly instead.
            if (action == RestaurantCatalogAction.ShowDepartment)
            {
                required = await CatalogArchive.Active(db, tx, "DPTO", "", cancellation);
                sql = "SELECT FIRST 100 ID,DESCRIP,0,0,VIEWPOS FROM DPTO WHERE " +
                    required + " AND UPPER(DESCRIP) CONTAINING @query " +
                    "ORDER BY DESCRIP,ID";
            }
            else if (action == RestaurantCatalogAction.ShowSection)
            {
                required = await CatalogArchive.Active(db, tx, "SECTION", "", cancellation);
                sql = "SELECT FIRST 100 ID,DESCRIP,DPTO,0,VIEW_POS FROM SECTION WHERE " +
                    required + " AND UPPER(DESCRIP) CONTAINING @query" +
                    (department > 0 ? " AND DPTO=@department" : "") +
                    " ORDER BY DESCRIP,ID";
            }
            else if (action == RestaurantCatalogAction.LinkModifierClass)
                sql = "SELECT FIRST 100 ID,DESCRIP,0,0,XACTIVE FROM MODIFIER " +
                    "WHERE COALESCE(XACTIVE,0)=1 AND UPPER(DESCRIP) CONTAINING @query " +
                    "ORDER BY DESCRIP,ID";
            else
            {
                required = await CatalogArchive.Active(db, tx, "ITEMS", "", cancellation);
                // Item searches also match the barcode, and their flag column is always 1.
                sql = "SELECT FIRST 100 ID,DESCRIP,DPTO,SECTION,1 FROM ITEMS WHERE " +
                    required + " AND (UPPER(DESCRIP) CONTAINING @query " +
                    "OR BARCODE CONTAINING @query) ORDER BY DESCRIP,ID";
            }
            using var c = new FbCommand(sql, db, tx) { CommandTimeout = 5 };
            // The query is trimmed and upper-cased to line up with UPPER(DESCRIP). The same
            // upper-cased text is also used for the barcode match.
            c.Parameters.Add("@query", FbDbType.VarChar, 60).Value = query.Trim().ToUpperInvariant();
            // The department parameter is added only in the one case where the SQL references it.
            if (action == RestaurantCatalogAction.ShowSection && department > 0)
                c.Parameters.Add("@department", FbDbType.Integer).Value = department;
            var result = new List<RestaurantCatalogChoice>();
            await using var r = await c.ExecuteReaderAsync(cancellation);
            // The fifth column becomes true only when it equals 1. For departments and sections
            // this is the view position, and for modifier classes it is XACTIVE.
            while (await r.ReadAsync(cancellation))
                result.Add(new RestaurantCatalogChoice(
                    RelationInt(r, 0),
                    RelationText(r, 1),
                    RelationInt(r, 2),
                    RelationInt(r, 3),
                    RelationInt(r, 4) == 1));
            return result;
        }
        finally
        {
            // By this point the transaction has already been disposed by its await using, so only
            // the connection remains to close.
            await db.DisposeAsync();
        }
    }
    /// <summary>
    /// Builds a placement plan in a read transaction and returns only its Placement. The false and
    /// null arguments are passed through to PlacementPlanAsync.
    /// </summary>
    public async Task<RestaurantCatalogPlacement> PrepareRestaurantPlacementAsync(
        RestaurantCatalogAction action,
        int selectedId,
        int department = 0,
        int section = 0,
        int parentItemId = 0,
        int modifierClassId = 0,
        CancellationToken cancellation = default)
    {
        var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using var tx = ReadTransaction(db);
            return (await PlacementPlanAsync(db, tx, selectedId, action, department,
                section, parentItemId, modifierClassId, false, null, cancellation)).Placement;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }
    /// <summary>
    /// Checks whether a placement is already in the database by counting matching rows. The result
    /// is true only for exactly one match, so zero or duplicate matches both give false. The
    /// placement is validated before any connection opens.
    /// </summary>
    public async Task<bool> IsRestaurantPlacementAppliedAsync(
        RestaurantCatalogPlacement placement,
        CancellationToken cancellation = default)
    {
        placement.Validate();
        var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using var tx = ReadTransaction(db);
            // An action outside the five handled values throws ArgumentOutOfRangeException before
            // the command is created.
            var sql = placement.Action switch
            {
                RestaurantCatalogAction.ShowDepartment =>
                    "SELECT COUNT(*) FROM DPTO WHERE ID=@id AND VIEWPOS=1",
                RestaurantCatalogAction.ShowSection =>
                    "SELECT COUNT(*) FROM SECTION WHERE ID=@id " +
                    "AND DPTO=@department AND VIEW_POS=1",
                RestaurantCatalogAction.MoveItem =>
                    "SELECT COUNT(*) FROM ITEMS WHERE ID=@id " +
                    "AND DPTO=@department AND SECTION=@section",
                RestaurantCatalogAction.LinkModifierClass =>
                    "SELECT COUNT(*) FROM ITEMS_MODI WHERE IDITEM=@parent AND IDMODIFIER=@id",
                RestaurantCatalogAction.AddModifierItem =>
                    "SELECT COUNT(*) FROM TOMODIFIER WHERE CODMENU=@class " +
                    "AND IDMENU=@id AND XACTIVE=1",
                _ => throw new ArgumentOutOfRangeException(),
            };
            using var c = new FbCommand(sql, db, tx) { CommandTimeout = 5 };
            c.Parameters.Add("@id", FbDbType.Integer).Value = placement.SubjectId;
            // Only the parameters referenced by the chosen SQL are added.
            if (placement.Action is RestaurantCatalogAction.ShowSection or
                RestaurantCatalogAction.MoveItem)
                c.Parameters.Add("@department", FbDbType.Integer).Value =
                    placement.DepartmentId;
            if (placement.Action == RestaurantCatalogAction.MoveItem)
                c.Parameters.Add("@section", FbDbType.Integer).Value =
                    placement.SectionId;
            if (placement.Action == RestaurantCatalogAction.LinkModifierClass)
                c.Parameters.Add("@parent", FbDbType.Integer).Value =
                    placement.ParentItemId;
            if (placement.Action == RestaurantCatalogAction.AddModifierItem)
                c.Parameters.Add("@class", FbDbType.Integer).Value =
                    placement.ModifierClassId;
            var value = await c.ExecuteScalarAsync(cancellation);
            return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture) == 1;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Makes a deep copy of placement state: a new dictionary with ordinal key comparison, new
    /// lists, and each string array copied with ToArray. Changes to the copy's arrays therefore do
    /// not reach the source.
    /// </summary>
    private static Dictionary<string, List<string[]>> CopyPlacementState(
        Dictionary<string, List<string[]>> source) =>
        source.ToDictionary(
            x => x.Key,
            x => x.Value.Select(r => r.ToArray()).ToList(),
            StringComparer.Ordinal);
}
