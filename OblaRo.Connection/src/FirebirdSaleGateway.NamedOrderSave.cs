/*
 * Turns a pending sale into rows for the legacy NTABLE named-order table, checking every value
 * against its column size and checking that two-decimal rounding keeps the unpaid total. It then
 * writes those rows in a Firebird transaction that holds a write lock on NTABLE. A new order first
 * proves its name and number are free, while an existing order's rows are deleted and replaced.
 * The result is re-read and compared before commit. Separately, per-station device settings are
 * read from STATION and updated there, and a pinned receipt device is kept in shared instance
 * state.
 */
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;
using OblaRo.Core;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway : IAccountPaymentGateway, ICatalogItemGateway, ICommercialCloseGateway, ICommercialSaleGateway, IPaidOutGateway, ICommercialRecoveryGateway, ILegacyNamedOrderGateway, IStationMaintenanceGateway
{
    public static (IReadOnlyList<SaleSqlInsert> Rows, string Fingerprint) BuildNamedOrderSave(LegacyOrderSaveCommand command)
    {
        LegacyOrderSaves.Validate(command);
        LegacyNamedOrderOrigin origin = command.Original;
        DetailLine[] lines = command.Sale.Lines.Where(x => x.Borrador == 0).OrderBy(x => x.Noline).ToArray();
        // Maps each kept line's Noline to its 1-based position, so a line's Nparent becomes a row
        // position. For example, Noline 3, 7 and 9 become 1, 2 and 3. A child with Nparent 7
        // stores NPARENT 2, and a parent that is a draft or absent stores 0.
        Dictionary<int, int> order = lines.Select((row, index) => (row.Noline, index + 1)).ToDictionary(x => x.Noline, x => x.Item2);
        SaleSqlValue S(string field, string text, int length)
        {
            // Text longer than the column, or containing control characters, stops the save
            // instead of being cut or stored.
            if (text.Length > length || text.Any(char.IsControl))
            {
                throw new ArgumentException(field + " does not fit the original order field.");
            }
            return new(field, FbDbType.VarChar, text, length);
        }
        static SaleSqlValue I(string field, int value) => new(field, FbDbType.Integer, value);
        static SaleSqlValue F(string field, int value)
        {
            // SMALLINT columns hold -32768 to 32767, so wider values are rejected rather than
            // truncated by the cast.
            if (value is < short.MinValue or > short.MaxValue)
            {
                throw new ArgumentException(field + " exceeds the original order field range.");
            }
            return new(field, FbDbType.SmallInt, (short)value);
        }
        static SaleSqlValue N(string field, decimal value)
        {
            // Values are rounded to two decimals first, and the limit is the largest magnitude
            // with ten integer and two fractional digits. A larger value would not fit the
            // precision of 12 and scale of 2 passed below.
            decimal rounded = Pos01Calculator.Numeric(value, 2);
            if (Math.Abs(rounded) > 9999999999.99m)
            {
                throw new ArgumentException(field + " exceeds the original order field range.");
            }
            return new(field, FbDbType.Decimal, rounded, 0, 12, 2);
        }
        var inserts = new List<SaleSqlInsert>();
        foreach (var row in lines)
        {
            // A quantity such as 1.125 differs from its two-decimal form, so saving it here would
            // silently change it. The checkout has to be completed instead.
            if (row.Cant != Pos01Calculator.Numeric(row.Cant, 2) ||
                row.Qty != Pos01Calculator.Numeric(row.Qty, 2))
            {
                throw new InvalidOperationException("The original order table stores quantities with two decimal places. Complete this checkout to preserve the more precise quantity.");
            }
            // Each row carries SERVICE 7, which the lookups and delete below use to select
            // named-order rows. MULTIQTY turns 0 into 1 and negatives into their absolute value.
            inserts.Add(new SaleSqlInsert("NTABLE", new[]
            {
                S("NUMTABLE", "00", 2), I("ID", row.Id), S("BARCODE", row.Barcode, 16),
                S("DESCRIP", row.Descrip, 50), N("CANT", row.Cant), N("QTY", row.Qty),
                N("COST", row.Cost), N("COSTEXT", row.Costext), N("PRICE", row.Price),
                N("PRICEEXT", row.Priceext), N("VPRICE", row.Vprice), N("VPRICEEXT", row.Vpriceext),
                N("DISCOUNT", row.Discount), F("TAXABLE", row.Taxable), N("TAXRATE", row.Taxrate),
                N("TAXVALUE", row.Taxvalue), N("NONVAT", row.Nonvat), N("VAT", row.Vat),
                I("DEPART", row.Depart), I("SECTION", row.Section), I("CATEGORY", row.Category),
                I("VENDOR", row.Vendor), I("DIVISION", row.Division), F("ADDPLUSTAX", row.Addplustax),
                S("PARENT", row.Parent, 16), F("NPARENT", order.GetValueOrDefault(row.Nparent)),
                S("XTIME", origin.Time, 8), new SaleSqlValue("XDATE", FbDbType.Date, origin.Date.ToDateTime(TimeOnly.MinValue)),
                F("SERVICE", 7), I("ORDERS", origin.Number), F("TAX1", row.Tax1),
                F("TAX2", row.Tax2), F("TAX3", row.Tax3), F("TAX4", row.Tax4), F("TAX5", row.Tax5),
                S("BYNAME", origin.Name, 20), N("TAXABLE1", row.Taxable1), N("TAXABLE2", row.Taxable2),
                N("TAXABLE3", row.Taxable3), N("TAXABLE4", row.Taxable4), N("TAXABLE5", row.Taxable5),
                N("TAXRATE1", row.Taxrate1), N("TAXRATE2", row.Taxrate2), N("TAXRATE3", row.Taxrate3),
                N("TAXRATE4", row.Taxrate4), N("TAXRATE5", row.Taxrate5), F("EBT", row.Fs),
                N("MULTIQTY", row.Qtymulti == 0 ? 1 : Math.Abs(row.Qtymulti))
            }));
        }
        // The joined column names of every row must equal NamedOrderColumns exactly, so a
        // reordered, missing or extra value aborts before anything is written.
        if (inserts.Any(x => string.Join(',', x.Values.Select(v => v.Column)) != NamedOrderColumns))
        {
            throw new InvalidOperationException("The original order projection is inconsistent.");
        }
        // Adds the already-rounded PRICEEXT and TAXVALUE of all saved rows and compares the sum
        // with the unpaid total of every sale line. For example, two rows of 1.00 plus 0.07 tax
        // must total 2.14, or rounding has moved the balance.
        if (inserts.Sum(row => row.Values.Where(x => x.Column is "PRICEEXT" or "TAXVALUE")
            .Sum(x => Convert.ToDecimal(x.Value, CultureInfo.InvariantCulture))) !=
            Pos01Calculator.UnpaidTotals(command.Sale.Lines).Total)
        {
            throw new InvalidOperationException("Saving to the original two-decimal fields would change this balance. Complete this checkout to preserve its amounts.");
        }
        // Row fingerprints are sorted ordinally before being combined, so the result does not
        // depend on row order.
        return (inserts, CommercialSaleRules.Fingerprint(inserts.Select(row => NamedRowFingerprint(row.Values.Select(x => x.Value))).OrderBy(x => x, StringComparer.Ordinal).ToArray()));
    }

    /// <summary>
    /// Rejects a command whose target differs from the configured named-order target. It then
    /// builds the plan only so that any validation exception surfaces, and the rows are discarded.
    /// </summary>
    public void ValidateNamedOrderSave(LegacyOrderSaveCommand command)
    {
        if (command.Original.TargetId != RequireNamedOrderTargetId())
        {
            throw new InvalidOperationException("Use this order's original connection to save it.");
        }
        BuildNamedOrderSave(command);
    }

    /// <summary>
    /// Matches trimmed stored names against the parameter without regard to case, and throws if any
    /// named-order row already uses the name.
    /// </summary>
    private static async Task RequireNewOrderName(FbConnection db, FbTransaction tx,
        string name, CancellationToken cancellation)
    {
        await using FbCommand find = new("SELECT FIRST 1 ORDERS FROM NTABLE WHERE UPPER(TRIM(BYNAME))=UPPER(@name) AND SERVICE=7", db, tx) { CommandTimeout = 5 };
        find.Parameters.Add("@name", FbDbType.VarChar, 20).Value = name;
        if (await find.ExecuteScalarAsync(cancellation) is not null)
        {
            throw new SaleConflictException("This order name already exists. Open its saved order or choose another name.");
        }
    }

    public async Task<LegacyNamedOrderOrigin> SaveNamedOrderAsync(
        LegacyOrderSaveCommand command, CancellationToken cancellation = default)
    {
        // Validation also builds the plan, and the plan built on the next line is the one that is
        // written.
        ValidateNamedOrderSave(command);
        var plan = BuildNamedOrderSave(command);
        LegacyNamedOrderOrigin original = command.Original;
        FirebirdAddress address = NamedOrderAddress();
        string target = RequireNamedOrderTargetId();
        try
        {
        await using FbConnection db = NewConnection(address);
        await db.OpenAsync(cancellation);
        // Read-committed with a five-second lock wait. The protected lock-write reservation on
        // NTABLE keeps other transactions from writing the table until this one ends, so the
        // checks below stay valid through the insert.
        await using FbTransaction tx = db.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.Wait |
                                  FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion,
            WaitTimeout = TimeSpan.FromSeconds(5),
            LockTables = new Dictionary<string, FbTransactionBehavior>
            {
                ["NTABLE"] = FbTransactionBehavior.Protected | FbTransactionBehavior.LockWrite
            }
        });
        // The expected stored origin is the original one with the new content fingerprint and row
        // count.
        LegacyNamedOrderOrigin desired = original with { SourceHash = plan.Fingerprint, Rows = plan.Rows.Count };
        LegacyNamedOrder? current = await ReadNamedOrderRows(db, tx, original.Name, false, cancellation, target);
        // When the stored order already matches, and for kiosk orders the encoded kiosk snapshot
        // also matches, nothing is written. The uncommitted transaction is then disposed.
        if (current?.Origin == desired &&
            (!command.Sale.Header.KioskOrder ||
             current.KioskSnapshot is { } snapshot && KioskOrders.Encode(snapshot) == KioskOrders.Encode(command.Sale)))
        {
            return desired;
        }
        // A new order needs both an unused name and an unused reserved number among named-order
        // rows.
        if (command.NewOrder is not null)
        {
            await RequireNewOrderName(db, tx, original.Name, cancellation);
            await using FbCommand sameNumber = new("SELECT FIRST 1 ORDERS FROM NTABLE WHERE ORDERS=@number AND SERVICE=7", db, tx) { CommandTimeout = 5 };
            sameNumber.Parameters.Add("@number", FbDbType.Integer).Value = original.Number;
            if (await sameNumber.ExecuteScalarAsync(cancellation) is not null)
            {
                throw new SaleConflictException("The reserved order number is already in use. Its saved data was preserved.");
            }
        }
        else
        {
            // Replacing an order requires the stored order to still match the original. The delete
            // must remove exactly the original's row count, or another writer changed it, and the
            // throw leaves the transaction uncommitted.
            RequireSameNamedOrder(original, current);
            await using FbCommand sameNumber = new("DELETE FROM NTABLE WHERE TRIM(BYNAME)=@name AND SERVICE=7", db, tx) { CommandTimeout = 5 };
            sameNumber.Parameters.Add("@name", FbDbType.VarChar, 20).Value = original.Name;
            if (await sameNumber.ExecuteNonQueryAsync(cancellation) != original.Rows)
            {
                throw new SaleConflictException("The original order changed before saving.");
            }
        }
        foreach (var insert in plan.Rows)
        {
            await Insert(db, tx, insert, cancellation);
        }
        // The kiosk data is written under the same fingerprint inside this transaction.
        await WriteKioskOrder(db, tx, command, plan.Fingerprint, cancellation);
        // Re-reads through the same transaction, so a mismatch throws before commit and the
        // earlier contents survive.
        if ((await ReadNamedOrderRows(db, tx, original.Name, false, cancellation, target))?.Origin != desired)
        {
            throw new SaleConflictException("The original order did not retain the requested values. Its previous contents were preserved.");
        }
        // Cancellation is honoured only up to this point. The commit itself runs uncancelled so it
        // is not interrupted partway.
        cancellation.ThrowIfCancellationRequested();
        await tx.CommitAsync(CancellationToken.None);
        return desired;
        }
        catch (Exception ex) when (NamedOrderTransportFailure(ex))
        {
            throw new NamedOrderConnectionException("Connection failed.");
        }
    }

    /// <summary>
    /// The first pinned receipt stays, and later calls leave it alone.
    /// </summary>
    public void PinStationReceipt(StationDeviceSnapshot snapshot)
    {
        activeStationReceipt ??= new(snapshot, snapshot.ReceiptDevice());
    }

    /// <summary>
    /// Refreshes the pinned receipt only when one exists for the same station, and never pins a new
    /// one.
    /// </summary>
    public void ApplyStationReceipt(StationDeviceSnapshot snapshot)
    {
        ActiveStationReceipt? current = activeStationReceipt;
        if (current is not null && current.Station == snapshot.Station)
        {
            activeStationReceipt = new(snapshot, snapshot.ReceiptDevice());
        }
    }

    public async Task<StationDeviceSnapshot> ReadStationDevicesAsync(
        int station, CancellationToken cancellation = default)
    {
        // Station numbers outside 1 to 99 are rejected before any connection opens.
        if (station is < 1 or > 99)
        {
            throw new ArgumentException("Invalid station.");
        }
        await using FbConnection db = NewConnection(main);
        await db.OpenAsync(cancellation);
        await using FbTransaction tx = ReadTransaction(db);
        return await ReadStationDevices(db, tx, station, false, cancellation);
    }

    /// <summary>
    /// Looks in the Firebird system table for a TERMINALID column on STATION, so databases without
    /// that column can still be read.
    /// </summary>
    private static async Task<bool> HasStationTerminalId(
        FbConnection db, FbTransaction tx, CancellationToken ct)
    {
        await using FbCommand find = new(
            "SELECT COUNT(*) FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME='STATION' AND RDB$FIELD_NAME='TERMINALID'",
            db, tx) { CommandTimeout = 5 };
        object? count = await find.ExecuteScalarAsync(ct);
        return Convert.ToInt32(count, CultureInfo.InvariantCulture) == 1;
    }
    private static async Task<StationDeviceSnapshot> ReadStationDevices(FbConnection db,
        FbTransaction tx, int station, bool locked, CancellationToken ct,
        bool? terminalIdAvailable = null)
    {
        IReadOnlyList<StationDeviceField> fields = StationDeviceSettings.Fields;
        bool hasTerminalId = terminalIdAvailable ?? await HasStationTerminalId(db, tx, ct);
        // A missing TERMINALID is selected as NULL so that column positions still line up with the
        // field list by index.
        IEnumerable<string> select = fields.Select(f => f.Column == "TERMINALID" && !hasTerminalId
            ? "CAST(NULL AS VARCHAR(24)) AS TERMINALID" : f.Column);
        // FIRST 2 makes a duplicated station ID detectable. PRINTLOGO1L follows the fields at
        // index fields.Count. WITH LOCK locks the row when the caller intends to update it.
        await using FbCommand find = new(
            "SELECT FIRST 2 " + string.Join(",", select) + ",PRINTLOGO1L " +
            "FROM STATION WHERE ID=@id" + (locked ? " WITH LOCK" : ""), db, tx)
        { CommandTimeout = 5 };
        find.Parameters.Add("@id", FbDbType.Integer).Value = station;
        await using FbDataReader r = await find.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct))
        {
            throw new InvalidOperationException("Current station settings were not found.");
        }
        var values = new Dictionary<string, string?>(StringComparer.Ordinal);
        for (int i = 0; i < fields.Count; i++)
        {
            // Fields with a length are text and lose trailing spaces. Numeric fields are formatted
            // invariantly with up to four decimals, so 1.5000 becomes "1.5" and 2 becomes "2".
            string? text = r.IsDBNull(i) ? null : fields[i].Length > 0
                ? Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture)!.TrimEnd(' ')
                : Convert.ToDecimal(r.GetValue(i), CultureInfo.InvariantCulture).ToString("0.####", CultureInfo.InvariantCulture);
            values.Add(fields[i].Column, text);
        }
        values["PRINTLOGO1L"] = r.IsDBNull(fields.Count) ? null : Convert.ToString(r.GetValue(fields.Count), CultureInfo.InvariantCulture);
        // A second row means the station ID is not unique, and the data is refused.
        if (await r.ReadAsync(ct))
        {
            throw new InvalidOperationException("The current station identity is duplicated.");
        }
        return new(station, values);
    }

    private async Task SaveStationDevicesAsync(int station, int cashier,
        StationDevicePatch patch, CancellationToken ct)
    {
        patch.Validate();
        await using FbConnection db = NewConnection(main);
        await db.OpenAsync(ct);
        await using FbTransaction tx = await db.BeginTransactionAsync(ct);
        // The cashier must match exactly one employee with POS set to 1 inside this transaction.
        if (await Count(db, tx, "SELECT COUNT(*) FROM EMPLOYEE WHERE ID=@value AND POS=1",
            cashier, ct) != 1)
        {
            throw new SaleConflictException("This cashier no longer has access to station maintenance.");
        }
        bool hasTerminalId = await HasStationTerminalId(db, tx, ct);
        // If the destination lacks TERMINALID and the patch changes it, a trace entry is recorded
        // and the operation stops before any write.
        if (!hasTerminalId && patch.Changes.ContainsKey("TERMINALID"))
        {
            SyncTransactionTrace.Record("Schema", "STATION", "TERMINALID",
                "TERMINALID IS MISSING AT DESTINATION. NO STATION SETTINGS WERE WRITTEN. APPLY THE APPROVED STATION TERMINAL ID UPDATE BEFORE SAVING THIS ID.", "");
            throw new SyncOperationIgnoredException("INVALID_INSTRUCTION", "STATION", "TERMINALID",
                "StationDeviceSchema");
        }
        // Reads with a row lock, reusing the schema result already found.
        StationDeviceSnapshot current = await ReadStationDevices(db, tx, station, true, ct, hasTerminalId);
        // The patch is checked against the current settings before anything is written.
        patch.CheckBefore(current);
        // If the patch is already satisfied, the transaction is rolled back and nothing is
        // updated.
        if (patch.Matches(current))
        {
            await tx.RollbackAsync(ct);
            return;
        }
        // Merges the changes over the current values so the complete resulting snapshot is
        // validated, not just the changed fields.
        var desired = new Dictionary<string, string?>(current.Values, StringComparer.Ordinal);
        foreach (var (column, value) in patch.Changes)
        {
            desired[column] = value.Desired;
        }
        new StationDeviceSnapshot(station, desired).ValidateChangedDevices(patch);
        await using FbCommand update = new() { Connection = db, Transaction = tx, CommandTimeout = 5 };
        var assignments = new List<string>();
        foreach (var (column, value) in patch.Changes)
        {
            // Single throws if a changed column is not a known station field, which stops the
            // update.
            var field = StationDeviceSettings.Fields.Single(f => f.Column == column);
            // Parameters are numbered in assignment order, as @p0, @p1 and so on.
            string parameter = "@p" + assignments.Count;
            assignments.Add(column + "=" + parameter);
            if (field.Length > 0)
            {
                update.Parameters.Add(parameter, FbDbType.VarChar, field.Length).Value = value.Desired;
            }
            else
            {
                // Numeric values are parsed invariantly. SC_FWEIGHT is sent as a decimal and every
                // other numeric column as an integer.
                update.Parameters.Add(parameter,
                    column == "SC_FWEIGHT" ? FbDbType.Decimal : FbDbType.Integer)
                  .Value = decimal.Parse(value.Desired, CultureInfo.InvariantCulture);
            }
        }
        update.CommandText = "UPDATE STATION SET " + string.Join(",", assignments) +
            " WHERE ID=@id";
        update.Parameters.Add("@id", FbDbType.Integer).Value = station;
        // Anything other than exactly one updated row throws before commit.
        if (await update.ExecuteNonQueryAsync(ct) != 1)
        {
            throw new SaleConflictException("The current station could not be updated.");
        }
        await tx.CommitAsync(ct);
    }

}
