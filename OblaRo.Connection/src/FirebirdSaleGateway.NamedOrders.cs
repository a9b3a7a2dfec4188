using System.Globalization;
using System.Net.Sockets;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway
{
    /// <summary>
    /// Transport-level failures are collapsed into NamedOrderConnectionException; an existing
    /// NamedOrderConnectionException is excluded so it is not wrapped again.
    /// </summary>
    private static bool NamedOrderTransportFailure(System.Exception error) =>
        error is FbException or System.TimeoutException
            or System.OperationCanceledException or SocketException
        || (error is System.IO.IOException unavailable
            && unavailable is not NamedOrderConnectionException);

    /// <summary>
    /// Lists saved orders grouped by name, order number, date and time, with line count and price
    /// total per group.
    /// </summary>
    public async Task<IReadOnlyList<LegacyNamedOrderSummary>> ReadNamedOrdersAsync(
        CancellationToken cancellation = default)
    {
        var address = NamedOrderAddress();
        try
        {
            await using var db = NewConnection(address);
            await db.OpenAsync(cancellation);
            await using var tx = ReadTransaction(db);
            // FIRST 501 fetches one row beyond the 500 limit so an over-long list is detected
            // rather than cut off silently.
            await using var command = new FbCommand(
                "SELECT FIRST 501 BYNAME,ORDERS,XDATE,XTIME,COUNT(*),SUM(PRICEEXT)\r\n" +
                "FROM NTABLE WHERE SERVICE=7 GROUP BY BYNAME,ORDERS,XDATE,XTIME " +
                "ORDER BY BYNAME,XDATE,XTIME,ORDERS", db, tx)
            { CommandTimeout = 5 };
            await using var r = await command.ExecuteReaderAsync(cancellation);
            var result = new System.Collections.Generic.List<LegacyNamedOrderSummary>();
            while (await r.ReadAsync(cancellation))
            {
                if (result.Count == 500) throw new System.InvalidOperationException(
                    "There are more than 500 original orders. Review older orders " +
                    "in BackOffice before loading this list.");
                // All six grouped columns must be non-null, including the count and sum.
                if (Enumerable.Range(0, 6).Any(r.IsDBNull))
                    throw new System.IO.InvalidDataException(
                        "An original order has incomplete identifying fields.");
                result.Add(new LegacyNamedOrderSummary(
                    r.GetString(0).Trim(), System.Convert.ToInt32(r.GetValue(1)),
                    System.DateOnly.FromDateTime(r.GetDateTime(2)), r.GetString(3).Trim(),
                    System.Convert.ToInt32(r.GetValue(4)),
                    System.Convert.ToDecimal(r.GetValue(5)))
                );
            }
            return result;
        }
        catch (System.Exception error) when (NamedOrderTransportFailure(error))
        {
            throw new NamedOrderConnectionException("Connection failed.");
        }
    }

    public async Task<LegacyNamedOrder> ReadNamedOrderAsync(
        string name, CancellationToken cancellation = default) =>
        await FindNamedOrderAsync(name, cancellation) ??
            throw new System.InvalidOperationException(
                "This original order is no longer available.");

    /// <summary>
    /// Returns null when no line with a package parent exists for the name. The kitchen flag is
    /// read from the order database when Online, otherwise from the main database.
    /// </summary>
    public async Task<LegacyNamedOrder?> FindNamedOrderAsync(
        string name, CancellationToken cancellation = default,
        bool kitchenWhenPaid = true)
    {
        var address = NamedOrderAddress();
        var target = RequireNamedOrderTargetId();
        try
        {
            await using var db = NewConnection(address);
            await db.OpenAsync(cancellation);
            await using var tx = ReadTransaction(db);
            var kitchen = false;
            if (kitchenWhenPaid)
            {
                if (Online)
                {
                    kitchen = await ReadNamedOrderKitchenSetting(db, tx, cancellation);
                }
                else
                {
                    await using var settingsDb = NewConnection(main);
                    await settingsDb.OpenAsync(cancellation);
                    await using var settingsTx = ReadTransaction(settingsDb);
                    kitchen = await ReadNamedOrderKitchenSetting(
                        settingsDb, settingsTx, cancellation);
                }
            }
            return await ReadNamedOrderRows(
                db, tx, name, kitchen, cancellation, target);
        }
        catch (System.Exception error) when (NamedOrderTransportFailure(error))
        {
            throw new NamedOrderConnectionException("Connection failed.");
        }
    }

    private static async Task<bool> ReadNamedOrderKitchenSetting(
        FbConnection db, FbTransaction tx, CancellationToken cancellation)
    {
        await using var command = new FbCommand(
            "SELECT FIRST 2 WHENPAIDK FROM SETUP", db, tx)
        { CommandTimeout = 5 };
        await using var r = await command.ExecuteReaderAsync(cancellation);
        if (!await r.ReadAsync(cancellation))
            throw new System.IO.InvalidDataException(
                "The order's kitchen settings are missing.");
        // Only a stored value of 1 enables kitchen printing; NULL or any other value counts as
        // off.
        var kitchen = !r.IsDBNull(0) && System.Convert.ToInt32(
            r.GetValue(0)) == 1;
        if (await r.ReadAsync(cancellation))
            throw new System.IO.InvalidDataException(
                "The order's kitchen settings are duplicated.");
        return kitchen;
    }

    /// <summary>
    /// Decodes every line of one order in date, time and order sequence. LineId is a fresh Guid per
    /// read, so line ids differ between reads of the same order.
    /// </summary>
    private Task<LegacyNamedOrder?> ReadNamedOrderRows(
        FbConnection db,
        FbTransaction tx,
        string name,
        bool kitchen,
        CancellationToken cancellation,
        string? orderTargetId = null)
        => GetOriginalOrderAsync(orderTargetId, name, db, tx, kitchen, cancellation);
#if LEGACY_SCHEMA // older copy of the NTABLE reader; GetOriginalOrderAsync (FirebirdSaleGateway.OriginalOrder.cs) rebuilds the order's origin and fingerprint
    private async Task<LegacyNamedOrder?> ReadNamedOrderRows(
        FbConnection db,
        FbTransaction tx,
        string name,
        bool kitchen,
        CancellationToken cancellation,
        string? orderTargetId = null)
    {
        await using var command = new FbCommand(
            "SELECT ID,BARCODE,DESCRIP,CANT,QTY,COST,COSTEXT,PRICE,PRICEEXT,VPRICE,VPRICEEXT," +
            "DISCOUNT,TAXABLE,TAXRATE,TAXVALUE,NONVAT,VAT,DEPART,SECTION,CATEGORY,VENDOR,DIVISION," +
            "ADDPLUSTAX,PARENT,NPARENT,TAX1,TAX2,TAX3,TAX4,TAX5,TAXABLE1,TAXABLE2,TAXABLE3,TAXABLE4,TAXABLE5," +
            "TAXRATE1,TAXRATE2,TAXRATE3,TAXRATE4,TAXRATE5,EBT,MULTIQTY\r\n" +
            "FROM NTABLE WHERE TRIM(BYNAME)=@name AND SERVICE=7 ORDER BY XDATE,XTIME,ORDERS", db, tx)
        { CommandTimeout = 5 };
        // The name is trimmed in SQL on the stored side only, so the caller must pass an already
        // trimmed name of at most 20 characters.
        command.Parameters.Add("@name", FbDbType.VarChar, 20).Value = name;
        await using var r = await command.ExecuteReaderAsync(cancellation);
        var lines = new System.Collections.Generic.List<DetailLine>();
        int sequence = 0, total = 0;
        string? first = null;
        while (await r.ReadAsync(cancellation))
        {
            // Stops at 480 decoded lines, so the 481st line raises an error rather than being
            // dropped.
            if (lines.Count == 480)
            {
                throw new System.IO.InvalidDataException(
                    "The original order is larger than this station can safely review.");
            }
            var id = r.GetInt32(0);
            var description = r.IsDBNull(2) ? "" : r.GetString(2).Trim();
            // A placeholder line with id 0 and this description is skipped and turns kitchen off
            // for every line after it.
            if (id == 0 && description.Equals("Default Barcode", System.StringComparison.OrdinalIgnoreCase))
            { kitchen = false; continue; }
            // Every line needs a non-blank PARENT and an NPARENT of zero; anything else is refused
            // rather than recalculated.
            if (string.IsNullOrWhiteSpace(r.GetString(23)) || r.GetInt32(24) != 0)
            {
                throw new System.IO.InvalidDataException(
                    "This order has a package structure this station cannot safely recalculate.");
            }
            // first records the first line's parent; while it stays null no usable line was seen
            // and the result is null.
            first ??= r.GetString(23).Trim();
            lines.Add(DecodeNamedOrderLine(column => r.GetValue(r.GetOrdinal(column)),
                System.Guid.NewGuid(), sequence++, kitchen));
            total++;
        }
        return first == null ? null : new LegacyNamedOrder(
            new LegacyNamedOrderOrigin(orderTargetId ?? TargetId, name, 0,
                System.DateOnly.FromDateTime(System.DateTime.Today), "", "", total),
            lines.ToArray());
    }
#endif

    internal static DetailLine DecodeNamedOrderLine(
        System.Func<string, object?> value, System.Guid id, int number, bool kitchen)
    {
        // NULL numeric columns read as 0 and are parsed with the invariant culture.
        decimal Decimal(string column) => value(column) is System.DBNull
            ? 0m : System.Convert.ToDecimal(
                value(column), CultureInfo.InvariantCulture);
        // The cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
        int Int(string column) => (int)Decimal(column);
        string? Text(string column) => value(column)
            is System.DBNull ? null : System.Convert.ToString(
                value(column), CultureInfo.InvariantCulture)?.Trim();
        var description = Text("DESCRIP") ?? "";
        // A zero or missing MULTIQTY means a package of 1; a negative value uses its magnitude, so
        // -6 becomes 6.
        var package = Decimal("MULTIQTY") == 0m
            ? 1m : System.Math.Abs(Decimal("MULTIQTY"));
        // The package must be whole and fit in an int, since it is cast to Qtymulti; 2.5 is
        // rejected.
        if (package != decimal.Truncate(package) || package > int.MaxValue)
        {
            throw new System.IO.InvalidDataException(
                "The original order has an invalid package quantity.");
        }
        return new DetailLine
        {
            LineId = id,
            Noline = number,
            Id = Int("ID"),
            Barcode = Text("BARCODE") ?? "",
            Descrip = description,
            Cant = Decimal("CANT"),
            Qty = Decimal("QTY"),
            Cost = Decimal("COST"),
            Costext = Decimal("COSTEXT"),
            Price = Decimal("PRICE"),
            Priceext = Decimal("PRICEEXT"),
            Vprice = Decimal("VPRICE"),
            Vpriceext = Decimal("VPRICEEXT"),
            Discount = Decimal("DISCOUNT"),
            Taxable = Int("TAXABLE"),
            Taxrate = Decimal("TAXRATE"),
            Taxvalue = Decimal("TAXVALUE"),
            Nonvat = Decimal("NONVAT"),
            Vat = Decimal("VAT"),
            Depart = Int("DEPART"),
            Section = Int("SECTION"),
            Category = Int("CATEGORY"),
            Vendor = Int("VENDOR"),
            Division = Int("DIVISION"),
            Addplustax = Int("ADDPLUSTAX"),
            Parent = Text("PARENT") ?? "",
            Nparent = Int("NPARENT"),
            Tax1 = Int("TAX1"),
            Tax2 = Int("TAX2"),
            Tax3 = Int("TAX3"),
            Tax4 = Int("TAX4"),
            Tax5 = Int("TAX5"),
            Taxable1 = Decimal("TAXABLE1"),
            Taxable2 = Decimal("TAXABLE2"),
            Taxable3 = Decimal("TAXABLE3"),
            Taxable4 = Decimal("TAXABLE4"),
            Taxable5 = Decimal("TAXABLE5"),
            Taxrate1 = Decimal("TAXRATE1"),
            Taxrate2 = Decimal("TAXRATE2"),
            Taxrate3 = Decimal("TAXRATE3"),
            Taxrate4 = Decimal("TAXRATE4"),
            Taxrate5 = Decimal("TAXRATE5"),
            Taxvalue1 = Decimal("TAXRATE1"),
            Taxvalue2 = Decimal("TAXRATE2"),
            Taxvalue3 = Decimal("TAXRATE3"),
            Taxvalue4 = Decimal("TAXRATE4"),
            Taxvalue5 = Decimal("TAXRATE5"),
            Fs = Int("EBT"),
            Fsvalue = Int("EBT") == 1 ? System.Math.Abs(Decimal("PRICEEXT")) : 0m,
            Qtymulti = (int)package,
            Kitchen = kitchen ? 1 : 0,
            Typetrans = 1,
            Totitem = 1,
            Nosaver = 1,
            Nonetax = Decimal("NONVAT")
        };
    }

    /// <summary>
    /// Confirms the order still belongs to this store connection and still matches the origin taken
    /// when it was loaded.
    /// </summary>
    public async Task CheckNamedOrderAsync(
        LegacyNamedOrderOrigin original, CancellationToken cancellation = default)
    {
        if (original.TargetId != RequireNamedOrderTargetId())
        {
            throw new SaleConflictException("This order belongs to another store connection.");
        }
        RequireSameNamedOrder(original, await ReadNamedOrderAsync(
            original.Name, cancellation));
    }

    private static void RequireSameNamedOrder(
        LegacyNamedOrderOrigin expected, LegacyNamedOrder? current)
    {
        if (current?.Origin != expected)
        {
            throw new SaleConflictException(
                "The original order changed or was already paid at another station. " +
                "Keep any received payment for review; do not charge this order again.");
        }
    }

    /// <summary>
    /// Deletes a paid order inside the caller's transaction after re-checking it; the delete count
    /// must equal the recorded row count.
    /// </summary>
    private async Task ConsumeNamedOrder(
        FbConnection db, FbTransaction tx, LegacyNamedOrderOrigin original,
        CancellationToken cancellation)
    {
        // Kitchen is passed as false here, so a comparison that depends on kitchen values would
        // differ from one made with kitchen reads.
        RequireSameNamedOrder(original, await ReadNamedOrderRows(
            db, tx, original.Name, false, cancellation));
        await using var command = new FbCommand(
            "DELETE FROM NTABLE WHERE TRIM(BYNAME)=@name AND SERVICE=7", db, tx)
        { CommandTimeout = 5 };
        command.Parameters.Add("@name", FbDbType.VarChar, 20).Value = original.Name;
        if (await command.ExecuteNonQueryAsync(cancellation) != original.Rows)
        {
            throw new SaleConflictException(
                "The original order changed before it could be completed.");
        }
        await DeleteKioskOrder(db, tx, original.Name, cancellation, false);
    }

    /// <summary>
    /// Pooling is off, so each call opens and closes its own server connection. Charset NONE passes
    /// bytes through without conversion.
    /// </summary>
    private FbConnection NewConnection(FirebirdAddress address) => new(new FbConnectionStringBuilder
    {
        DataSource = address.Host,
        Port = address.Port,
        Database = address.Database,
        UserID = credentials.User,
        Password = credentials.Password,
        Dialect = 3,
        Charset = "NONE",
        ServerType = FbServerType.Default,
        ConnectionTimeout = 5,
        Pooling = false
    }.ConnectionString);

    public Task<CommercialNumberSeed> ReadNumberSeedAsync(
        int station, CancellationToken cancellation = default) =>
        ReadNumberSeedAsync(station, 0, 0, cancellation);

    public Task<CommercialNumberSeed> ReadNumberSeedAsync(
        int station, LegacyPosSequence legacy, CancellationToken cancellation = default) =>
        ReadNumberSeedAsync(
            station, legacy.Invoice, legacy.Closeout, cancellation);

    /// <summary>
    /// Starts from the given lower bounds and raises each to the highest number found on the
    /// server; the result is never below the bounds.
    /// </summary>
    private async Task<CommercialNumberSeed> ReadNumberSeedAsync(
        int station, int invoiceLowerBound, int closeoutLowerBound,
        CancellationToken cancellation = default)
    {
        if (station is < 1 or > 99 || invoiceLowerBound is < 0 or > 99_999_999
            || closeoutLowerBound < 0)
        {
            throw new System.InvalidOperationException(
                "The station or original numbering is invalid.");
        }
        var invoice = invoiceLowerBound;
        var closeout = closeoutLowerBound;
        decimal opening;
        try
        {
            await using (var db = NewConnection(main))
            {
                await db.OpenAsync(cancellation);
                await using var tx = ReadTransaction(db);
                if (await SeedScalar(
                        db, tx,
                        "SELECT OPEN_BALANCE FROM STATION WHERE ID=@station",
                        station, cancellation) is not { } openingRow
                    || openingRow is System.DBNull)
                {
                    throw new System.InvalidOperationException(
                        "The station opening-cash setting is unavailable.");
                }
                opening = System.Convert.ToDecimal(
                    openingRow, CultureInfo.InvariantCulture);
                // Invoice numbers are the two-digit station, a dash and eight digits; station 7
                // gives prefix 07- and, for example, 07-00001234.
                var prefix = station.ToString("00", CultureInfo.InvariantCulture) + "-";
                await using var invoiceCommand = new FbCommand(
                    "SELECT FIRST 1 NUMINV FROM HEADSALE " +
                    "WHERE NUMINV STARTING WITH @prefix ORDER BY NUMINV DESC",
                    db, tx)
                { CommandTimeout = 5 };
                invoiceCommand.Parameters.Add("@prefix", FbDbType.VarChar, 3).Value = prefix;
                if (await invoiceCommand.ExecuteScalarAsync(cancellation)
                        is { } rawLatest and not System.DBNull)
                {
                    var latest = System.Convert.ToString(
                        rawLatest, CultureInfo.InvariantCulture)!.Trim();
                    // The latest invoice must be exactly 11 characters with digits after the
                    // prefix, so eight digits always fit in an int.
                    if (latest.Length != 11
                        || !latest.StartsWith(prefix, System.StringComparison.Ordinal)
                        || latest.AsSpan(3).ContainsAnyExceptInRange('0', '9'))
                    {
                        throw new System.InvalidOperationException(
                            "The latest invoice has a different numbering format. " +
                            "Preserve it for review.");
                    }
                    invoice = System.Math.Max(invoice, int.Parse(
                        latest.AsSpan(3),
                        CultureInfo.InvariantCulture));
                }
                // Close-out is the highest of the bound, HEADSALE and CLOSE_OUT; a NULL MAX on an
                // empty table counts as 0.
                closeout = System.Math.Max(closeout, SeedInt(await SeedScalar(
                    db, tx, "SELECT MAX(CLOSEOUT) FROM HEADSALE WHERE STATION=@station",
                    station, cancellation)));
                closeout = System.Math.Max(closeout, SeedInt(await SeedScalar(
                    db, tx, "SELECT MAX(SEC) FROM CLOSE_OUT WHERE STATION=@station",
                    station, cancellation)));
                await tx.RollbackAsync(cancellation);
            }
            await using (var db = NewConnection(sales))
            {
                await db.OpenAsync(cancellation);
                await using var tx = ReadTransaction(db);
                // Detail rows in the sales database can hold a higher sequence than any header, so
                // the invoice is raised to that as well.
                invoice = System.Math.Max(invoice, SeedInt(await SeedScalar(
                    db, tx, "SELECT MAX(SEC) FROM DETSALE WHERE STATION=@station",
                    station, cancellation)));
                await tx.RollbackAsync(cancellation);
            }
        }
        catch (FbException)
        {
            throw new System.IO.IOException(
                "The existing invoice and close-out numbers could not be read from the server.");
        }
        var seed = new CommercialNumberSeed(
            TargetId, station, invoice, closeout, opening, System.DateTimeOffset.UtcNow);
        CommercialNumbering.Validate(seed);
        return seed;
    }

    /// <summary>
    /// Read-only, read-committed with NoWait, so a locked record version fails at once instead of
    /// waiting.
    /// </summary>
    private static FbTransaction ReadTransaction(FbConnection db) =>
        db.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.ReadCommitted
                | FbTransactionBehavior.RecVersion
                | FbTransactionBehavior.NoWait | FbTransactionBehavior.Read
        });

    private static int SeedInt(object? value) => value is not null
        and not System.DBNull
        ? System.Convert.ToInt32(value, CultureInfo.InvariantCulture) : 0;

    private static async Task<object?> SeedScalar(
        FbConnection db, FbTransaction tx, string sql, int station,
        CancellationToken cancellation)
    {
        await using var command = new FbCommand(sql, db, tx)
        { CommandTimeout = 5 };
        command.Parameters.Add("@station", FbDbType.Integer).Value = station;
        return await command.ExecuteScalarAsync(cancellation);
    }
}
