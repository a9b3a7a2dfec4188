using FirebirdSql.Data.FirebirdClient;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway :
    IAccountPaymentGateway,
    ICatalogItemGateway,
    ICommercialCloseGateway,
    ICommercialSaleGateway,
    IPaidOutGateway,
    ICommercialRecoveryGateway,
    ILegacyNamedOrderGateway,
    IStationMaintenanceGateway
{
#if LEGACY_SCHEMA // another version's choice search over a different ITEMS layout (DESCRIPT, DEPARTMENT, TYPE); FindCatalogItemChoicesAsync is in FirebirdSaleGateway.CatalogChoices.cs
    public async Task<IReadOnlyList<CatalogItemChoice>> FindCatalogItemChoicesAsync(string field, string prefix, CancellationToken cancellation = default, int? department = null)
    {
        List<string> fields = [
            nameof(CatalogItemChoice.Description),
            nameof(CatalogItemChoice.Id),
            nameof(CatalogItemChoice.Barcode),
            nameof(CatalogItemChoice.SecondaryBarcode)
        ];
        if (!fields.Contains(field, StringComparer.Ordinal))
        {
            throw new ArgumentException("Choose a supported item search field.");
        }
        string query = prefix is null ? "" : prefix.Trim();
        // Id searches allow up to 10 characters and the text fields up to 60, which matches the
        // VarChar size used for the parameter below.
        if (query.Length > (field == nameof(CatalogItemChoice.Id) ? 10 : 60))
        {
            throw new ArgumentException("The catalog search text is too long.");
        }
        // A blank search without a department would match the whole active catalog, so one of the
        // two must be given.
        if (query.Length == 0 && department is null)
        {
            throw new ArgumentException("Choose a department when all searchable values are blank.");
        }
        await using FbConnection db = NewConnection(main);
        await db.OpenAsync(cancellation);
        await using FbTransaction tx = db.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.Wait | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion
        });
        // The active-row condition is always the first criterion, so archived items never appear
        // even when no other filter applies.
        List<string> criteria = [await CatalogArchive.Active(db, tx, "ITEMS", "", cancellation)], parameters = [];
        if (department is not null)
        {
            criteria.Add("DEPARTMENT = @department");
            parameters.Add($"@department|{department}|{(int)FbDbType.Integer}|0");
        }
        if (query.Length > 0)
        {
            if (field == nameof(CatalogItemChoice.Id))
            {
                // Zero, negatives and non-numeric text are rejected here rather than sent as a
                // query that could never match.
                if (!int.TryParse(query, out int value) || value <= 0)
                {
                    throw new ArgumentException("Search item ids with whole numbers.");
                }
                criteria.Add("ID = @query");
                parameters.Add($"@query|{value}|{(int)FbDbType.Integer}|0");
            }
            else
            {
                // The field name is put into the SQL text directly. This is only sound because the
                // field was checked against the fixed list above. Description matches anywhere,
                // ignoring case; the barcode fields match by prefix as stored.
                criteria.Add($"{(field == nameof(CatalogItemChoice.Description) ? "UPPER(DESCRIPT)" : field)} "
                    + (field == nameof(CatalogItemChoice.Description) ? "CONTAINING UPPER(@query)" : "STARTING WITH @query"));
                parameters.Add($"@query|{query}|{(int)FbDbType.VarChar}|60");
            }
        }
        string search = string.Join(" AND ", criteria);
        const string columns = "ID,DESCRIPT,TYPE,COST,PRICE,PRICE2,PRICE3,PRICE4,PRICE5,SPLITPRICE,BARCODE,DEPARTMENT,FAMILY,ITEMTAX3,EXEMPTTAXE1,MODIFIER,INVENTORY,SIZES,UPC1,FOODSTAMP,SERIALS,BARCODENOTREQ,BIR,HIDDEN,DESACT,STOPSALES,RESTOCKITEM,SOLDBYWEIGHT,COSTORIG,SECONDARYBARCODE";
        // FIRST 51 fetches one row past the fifty allowed, so the loop below can tell an
        // overflowing result from an exact fifty and refuse it instead of silently truncating.
        await using FbCommand command = new($"SELECT FIRST 51 {columns} FROM ITEMS WHERE {search} ORDER BY DESCRIPT", db, tx) { CommandTimeout = 15 };
        foreach (string text in parameters)
        {
            // Each entry is packed as "name|value|type|size". The type and size are read from the
            // end, and the middle parts are joined back with '|', so a search text that itself
            // contains '|' reaches the parameter unchanged.
            string[] part = [.. text.Split('|')];
            command.Parameters.Add(
                part[0],
                (FirebirdSql.Data.FirebirdClient.FbDbType)int.Parse(part[^2]),
                int.Parse(part[^1])
            ).Value = string.Join('|', part[1..^2]);
        }
        List<CatalogItemChoice> values = [];
        await using DbDataReader reader = await command.ExecuteReaderAsync(cancellation);
        while (await reader.ReadAsync(cancellation))
        {
            // The 51st row means the search matched more than fifty items. It fails the whole call
            // rather than returning a partial list.
            if (values.Count == 50)
            {
                throw new InvalidOperationException("Narrow the search to fifty items or fewer.");
            }
            Dictionary<string, string> record = new(StringComparer.Ordinal);
            // Columns are read by position, so the column list above must stay in the same order
            // as CatalogItemRules.Fields. Adding or reordering one without the other shifts every
            // value into the wrong field.
            for (int index = 0; index < CatalogItemRules.Fields.Count; index++)
            {
                CatalogItemField catalogField = CatalogItemRules.Fields[index];
                // NULL becomes an empty string, so every field key is always present in the record
                // handed to ReadExisting.
                if (reader.IsDBNull(index))
                {
                    record.Add(catalogField.Name, "");
                    continue;
                }
                record.Add(
                    catalogField.Name,
                    catalogField.Kind switch
                    {
                        CatalogFieldKind.Text => reader.GetString(index).TrimEnd(),
                        CatalogFieldKind.Decimal => Convert.ToDecimal(
                            reader.GetValue(index), System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture),
                        CatalogFieldKind.Date => reader.GetDateTime(index)
                            .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                        _ => Convert.ToDecimal(reader.GetValue(index), System.Globalization.CultureInfo.InvariantCulture)
                            .ToString(System.Globalization.CultureInfo.InvariantCulture)
                    });
            }
            CatalogItem selected = CatalogItemRules.ReadExisting(record);
            // Only weight-sold items and the listed types report a price. Every other choice is
            // offered with a price of 0.
            bool resalable = selected.SoldByWeight || selected.Type
                is CatalogItemRules.MenuItem or CatalogItemRules.Inventory
                or CatalogItemRules.Recipe or CatalogItemRules.Ingredient;
            values.Add(new CatalogItemChoice(
                selected.Id,
                selected.Description,
                record,
                resalable ? selected.Price : 0m));
        }
        return values.AsReadOnly();
    }

#endif
#if LEGACY_CATALOG_SAVE // another version's item save and cancel (CatalogItemSave.Item/Original/OpeningStock); the newer ones are in FirebirdSaleGateway.CatalogItemSave.cs and .CatalogItemCancel.cs
    public async Task<int> SaveCatalogItemAsync(
        CatalogItemSave save,
        Action<int> prepared,
        CancellationToken cancellation = default
    )
    {
        int id = 0;
        await using FbConnection db = NewConnection(main);
        await db.OpenAsync(cancellation);
        await using FbTransaction tx = CatalogTransaction(db, true, save.Original is null);
        // Sales are closed before the item is read. The fingerprint comparison below then sees the
        // row as it is under this transaction, and writes made through it are checked against that
        // state.
        await CatalogArchive.CloseSales(db, tx, "ITEMS", "", cancellation);
        CatalogItem? before = save.Original is null
            ? null
            : await ReadCatalogItem(db, tx, save.Original.Id, null, cancellation);
        // Optimistic check. The caller's copy must match the stored row exactly; a missing row or
        // any difference raises a conflict rather than overwriting another station's edit.
        if (save.Original is not null
            && (before is null
                || CatalogItemRules.Fingerprint(before) != CatalogItemRules.Fingerprint(save.Original)))
        {
            throw new SaleConflictException("The item changed. Review the current record.");
        }
        // Plain saves are validated here. Saves that carry opening stock, relation edits or a
        // restock vendor are handed whole to CatalogItemInputBoundary in the branch below instead.
        if (!save.OpeningStock.HasOpeningFields
            && !save.Relations.HasOpeningFields
            && save.Item.SavedRestockVenCode is null)
        {
            await new CatalogItemInputBoundary().ValidateTerminalSaveAsync(
                db, tx, save.Item);
            await ValidateCatalogReferences(db, tx, save.Item, before, cancellation);
        }
        if (save.TaxRates is not null)
        {
            await CheckCatalogTaxes(db, tx, save.TaxRates.Value, cancellation);
        }
        if (save.OpeningStock.HasOpeningFields
            || save.Relations.HasOpeningFields
            || save.Item.SavedRestockVenCode is not null)
        {
            await new CatalogItemInputBoundary().SaveAsync(
                save, new FirebirdCatalogItemInputBoundaryStore(db, tx));
            // A new item's id is recovered by barcode. With an empty barcode the lookup falls back
            // to id 0, and it fails with a conflict if nothing active matches.
            if (before is null)
            {
                CatalogItem saved = await ReadCatalogItem(
                    db,
                    tx,
                    0,
                    save.Item.Barcode.Length == 0 ? null : save.Item.Barcode,
                    cancellation) ?? throw new SaleConflictException(
                        "The item could not be found after saving.");
                id = save.Item.Id = saved.Id;
            }
            else if (CatalogItemRules.NonIdentityFingerprint(CatalogItemRules.WithId(before.Id, save.Item.Values))
                == CatalogItemRules.NonIdentityFingerprint(save.Original!))
            {
                CatalogItem saved = await ReadCatalogItem(
                    db, tx, before.Id, null, cancellation) ?? throw new SaleConflictException(
                        "The item changed. Review the current record.");
                id = save.Item.Id = saved.Id;
            }
            else
            {
                await ValidateCatalogReferences(db, tx, save.Item, before, cancellation);
                id = save.Item.Id;
            }
            // The callback runs inside the transaction, before the commit. If it throws, the
            // commit is never reached.
            prepared(id);
            // CommitRetaining keeps the transaction context open for the connection, which is
            // disposed on return.
            await tx.CommitRetainingAsync(cancellation);
            return id;
        }
        await using FbCommand command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandTimeout = 5;
        if (before is null)
        {
            string names = string.Join(",", CatalogItemRules.InsertedColumns);
            command.CommandText = $"INSERT INTO ITEMS ({names}) VALUES ("
                + string.Join(",", CatalogItemRules.InsertedColumns.Select(
                    (_, index) => $"@{index + 1}")) + ") RETURNING ID";
            // The insert takes its field kinds from Fields by the same index as InsertedColumns.
            // InsertedColumns must therefore be the leading entries of Fields, in the same order.
            for (int index = 0; index < CatalogItemRules.InsertedColumns.Count; index++)
            {
                CatalogItemField field = CatalogItemRules.Fields[index];
                DbParameter parameter = command.Parameters.Add(
                    $"@{index + 1}",
                    field.Kind switch
                    {
                        CatalogFieldKind.Text => FbDbType.VarChar,
                        CatalogFieldKind.Date => FbDbType.Date,
                        CatalogFieldKind.Decimal => FbDbType.Decimal,
                        _ => field.Maximum == int.MaxValue ? FbDbType.Integer : FbDbType.SmallInt
                    });
                if (field.Kind == CatalogFieldKind.Text)
                {
                    parameter.Size = field.Length;
                    parameter.Value = save.Item.Values[field.Name];
                    continue;
                }
                if (field.Kind == CatalogFieldKind.Date)
                {
                    parameter.Value = DateTime.ParseExact(
                        save.Item.Values[field.Name],
                        "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture);
                    continue;
                }
                if (field.Kind == CatalogFieldKind.Decimal)
                {
                    // Decimals are bound as precision 12, scale 2. Values with more than two
                    // decimals are handled by the provider, not here.
                    parameter.Precision = 12;
                    parameter.Scale = 2;
                    parameter.Value = decimal.Parse(save.Item.Values[field.Name],
                        System.Globalization.CultureInfo.InvariantCulture);
                    continue;
                }
                parameter.Value = int.Parse(save.Item.Values[field.Name],
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            // RETURNING ID gives back the id the database assigned. No row back means the insert
            // produced no id, and the save stops.
            await using DbDataReader created = await command.ExecuteReaderAsync(cancellation);
            if (!await created.ReadAsync(cancellation))
            {
                throw new InvalidOperationException("New item id unavailable.");
            }
            id = created.GetInt32(0);
        }
        else
        {
            // Only fields whose text differs from the stored row are written, so an unchanged save
            // issues no UPDATE at all.
            List<string> updates = [];
            for (int index = 0; index < CatalogItemRules.Fields.Count; index++)
            {
                CatalogItemField field = CatalogItemRules.Fields[index];
                if (save.Item.Values[field.Name] == before.Values[field.Name])
                {
                    continue;
                }
                updates.Add($"{field.Name}=@{field.Name}");
                AddCatalogValue(command, field, save.Item.Values[field.Name]);
            }
            if (updates.Count > 0)
            {
                command.Parameters.Add("@id", FbDbType.Integer).Value = save.Original!.Id;
                command.CommandText = "UPDATE ITEMS SET " + string.Join(",", updates) + " WHERE ID=@id";
                await command.ExecuteNonQueryAsync(cancellation);
            }
            id = save.Original!.Id;
        }
        CatalogItem stored = save.Item with { Id = id };
        // References are checked after the write, within the same transaction, so a failure here
        // prevents the commit.
        await ValidateCatalogReferences(db, tx, stored, before, cancellation);
        prepared(id);
        await tx.CommitRetainingAsync(cancellation);
        return id;
    }

    public async Task CancelUnsentCatalogItemAsync(
        CatalogItemSave save,
        Action cancelled,
        CancellationToken cancellation = default
    )
    {
        // Cancelling only applies to a freshly reserved item: it must have no original, no opening
        // or relation data, no restock vendor, and a positive id.
        if (save.OpeningStock.HasOpeningFields
            || save.Relations.HasOpeningFields
            || save.Item.SavedRestockVenCode is not null
            || save.Original is not null
            || save.Item.Id < 1)
        {
            throw new SaleConflictException("Only a reserved, unsent, unused item can be cancelled.");
        }
        await using FbConnection db = NewConnection(main);
        await db.OpenAsync(cancellation);
        await using FbTransaction tx = CatalogTransaction(db, true, false, openingStock: true);
        CatalogItem? item = await ReadCatalogItem(db, tx, save.Item.Id, null, cancellation);
        await CatalogArchive.CloseSales(db, tx, "ITEMS", "", cancellation);
        // Identity aside, the stored row must still equal what the caller holds. Otherwise someone
        // has edited it since the reservation.
        if (item is null
            || CatalogItemRules.NonIdentityFingerprint(item)
            != CatalogItemRules.NonIdentityFingerprint(save.Item))
        {
            throw new SaleConflictException("The reserved item changed. Review the current record.");
        }
        await using FbCommand inventory = db.CreateCommand();
        inventory.Transaction = tx;
        inventory.CommandText = "SELECT COUNT(*) FROM ADJUST WHERE ID=@id";
        inventory.Parameters.Add("@id", FbDbType.Integer).Value = item.Id;
        await using DbDataReader counted = await inventory.ExecuteReaderAsync(cancellation);
        // Any adjustment row for the item means it has been used, so it must not be deleted.
        if (!await counted.ReadAsync(cancellation) || counted.GetInt32(0) > 0)
        {
            throw new SaleConflictException("Only a reserved, unsent, unused item can be cancelled.");
        }
        // The ITEMS_SEQ row is removed before the ITEMS row itself.
        await using FbCommand deleteSeq = db.CreateCommand();
        deleteSeq.Transaction = tx;
        deleteSeq.CommandText = "DELETE FROM ITEMS_SEQ WHERE ID=@id";
        deleteSeq.Parameters.Add("@id", FbDbType.Integer).Value = item.Id;
        await deleteSeq.ExecuteNonQueryAsync(cancellation);
        await using FbCommand parent = db.CreateCommand();
        parent.Transaction = tx;
        parent.CommandText = "DELETE FROM ITEMS WHERE ID=@id";
        parent.Parameters.Add("@id", FbDbType.Integer).Value = item.Id;
        await parent.ExecuteNonQueryAsync(cancellation);
        // The callback runs before the commit, as in the save path.
        cancelled();
        await tx.CommitRetainingAsync(cancellation);
    }

#endif
    /// <summary>
    /// Table reservations are taken when the transaction starts, so conflicting writers wait up to
    /// five seconds instead of failing midway. New items also reserve SEQ for writing. Opening
    /// stock reserves the three stock tables for writing.
    /// </summary>
    static FbTransaction CatalogTransaction(
        FbConnection db,
        bool writing,
        bool newItem,
        bool openingStock = false
    )
    {
        Dictionary<string, FbTransactionBehavior> tableLocks = new(StringComparer.Ordinal)
        {
            ["ITEMS"] = (writing ? FbTransactionBehavior.LockWrite : FbTransactionBehavior.LockRead)
                | FbTransactionBehavior.Protected
        };
        if (newItem)
        {
            tableLocks["SEQ"] = FbTransactionBehavior.LockWrite | FbTransactionBehavior.Protected;
        }
        if (newItem)
        {
            tableLocks["ITEMS_AUX"] = FbTransactionBehavior.LockRead | FbTransactionBehavior.Protected;
        }
        if (writing)
        {
            tableLocks["TAXTABLE"] = FbTransactionBehavior.LockRead | FbTransactionBehavior.Protected;
        }
        if (openingStock)
        {
            foreach (string table in new[] { "ADJUST", "ITEMS_BAL", "ITEMS_ADJ" })
            {
                tableLocks[table] = FbTransactionBehavior.LockWrite | FbTransactionBehavior.Protected;
            }
        }
        return db.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = (writing
                    ? FbTransactionBehavior.Write
                    : FbTransactionBehavior.Read)
                | FbTransactionBehavior.ReadCommitted
                | FbTransactionBehavior.RecVersion
                | FbTransactionBehavior.Wait,
            WaitTimeout = TimeSpan.FromSeconds(5),
            LockTables = tableLocks
        });
    }

    static async Task<CatalogItem?> ReadCatalogItem(
        FbConnection db,
        FbTransaction tx,
        int id,
        string? barcode,
        CancellationToken cancellation
    )
    {
        string columns = CatalogColumns;
        // A null barcode searches by id; otherwise the id argument is ignored.
        string search = barcode is null ? "ID=@value" : "BARCODE=@value";
        string activeCondition = await CatalogArchive.Active(db, tx, "ITEMS", "", cancellation);
        // FIRST 2 is just enough to detect that an identity matches more than one active row. That
        // case raises a conflict rather than picking one.
        await using FbCommand command = new(
            $"SELECT FIRST 2 {columns} FROM ITEMS WHERE {search} AND {activeCondition}",
            db,
            tx)
        { CommandTimeout = 5 };
        command.Parameters.Add(
            "@value",
            barcode is null ? FbDbType.Integer : FbDbType.VarChar).Value = (object?)barcode ?? id;
        await using DbDataReader reader = await command.ExecuteReaderAsync(cancellation);
        if (!await reader.ReadAsync(cancellation))
        {
            return null;
        }
        CatalogItem value = ReadCatalogRecord(reader);
        if (await reader.ReadAsync(cancellation))
        {
            throw new SaleConflictException("More than one item matches this catalog identity.");
        }
        return value;
    }

    static CatalogItem ReadCatalogRecord(DbDataReader reader)
    {
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        for (int index = 0; index < CatalogItemRules.Fields.Count; index++)
        {
            CatalogItemField field = CatalogItemRules.Fields[index];
            if (reader.IsDBNull(index))
            {
                values.Add(field.Name, "");
                continue;
            }
            string text = field.Kind switch
            {
                CatalogFieldKind.Text => reader.GetString(index).TrimEnd(),
                CatalogFieldKind.Decimal => Convert.ToDecimal(
                    reader.GetValue(index),
                    System.Globalization.CultureInfo.InvariantCulture)
                .ToString(System.Globalization.CultureInfo.InvariantCulture),
                CatalogFieldKind.Date => reader.GetDateTime(index)
                    .ToString("yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture),
                _ => Convert.ToDecimal(reader.GetValue(index),
                    System.Globalization.CultureInfo.InvariantCulture)
                .ToString(System.Globalization.CultureInfo.InvariantCulture)
            };
            values.Add(field.Name, text);
        }
        return CatalogItemRules.ReadExisting(values);
    }

    static void AddCatalogValue(FbCommand command, CatalogItemField field, string value)
    {
        FbDbType type = field.Kind switch
        {
            CatalogFieldKind.Text => FbDbType.VarChar,
            CatalogFieldKind.Date => FbDbType.Date,
            CatalogFieldKind.Decimal => FbDbType.Decimal,
            _ => field.Maximum == int.MaxValue ? FbDbType.Integer : FbDbType.SmallInt
        };
        DbParameter parameter = command.Parameters.Add("@" + field.Name, type);
        if (field.Kind == CatalogFieldKind.Text)
        {
            parameter.Size = field.Length;
            parameter.Value = value;
            return;
        }
        if (field.Kind == CatalogFieldKind.Date)
        {
            parameter.Value = value.Length == 0 ? DBNull.Value : DateTime.ParseExact(
                value,
                "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture);
            return;
        }
        if (field.Kind == CatalogFieldKind.Decimal)
        {
            parameter.Precision = 12;
            parameter.Scale = 2;
            parameter.Value = decimal.Parse(
                value, System.Globalization.CultureInfo.InvariantCulture);
        }
        else
        {
            parameter.Value = int.Parse(
                value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    static async Task ValidateCatalogReferences(
        FbConnection db,
        FbTransaction tx,
        CatalogItem item,
        CatalogItem? before,
        CancellationToken cancellation
    )
    {
        // A reference passes if it is unset (below 1), if it is unchanged from the stored item, or
        // if exactly one target row exists. Only new or changed links are checked against their
        // table.
        foreach ((string table, string column, int id) in CatalogRules.References(item))
        {
            if (id < 1
                || (before is not null && id == Convert.ToInt32(
                    before.Values[column], System.Globalization.CultureInfo.InvariantCulture))
                || await Count(db, tx, $"SELECT COUNT(*) FROM {table} WHERE ID=@value", id, cancellation) == 1)
            {
                continue;
            }
            throw new SaleConflictException($"{column} no longer identifies an existing {table} row.");
        }
    }

    static async Task CheckCatalogTaxes(
        FbConnection db, FbTransaction tx, TaxRates expected, CancellationToken cancellation)
    {
        // FIRST 2 lets the check require exactly one tax row. Zero rows or a second row both fail.
        await using FbCommand command = new("SELECT FIRST 2 VALUETAX1,VALUETAX2,VALUETAX3,VALUETAX4,VALUETAX5 FROM TAXTABLE", db, tx)
        { CommandTimeout = 5 };
        await using DbDataReader reader =
                            await command.ExecuteReaderAsync(cancellation);
        if (!await reader.ReadAsync(cancellation))
        {
            throw new SaleConflictException("The catalog tax rates are missing.");
        }
        // All five rates must equal the ones the caller priced with. Any difference forces a
        // review before saving.
        if (new TaxRates(
            reader.GetDecimal(0),
            reader.GetDecimal(1),
            reader.GetDecimal(2),
            reader.GetDecimal(3),
            reader.GetDecimal(4)) != expected || await reader.ReadAsync(cancellation))
        {
            throw new SaleConflictException(
                "Tax rates changed. Review the item prices using the current rates before saving.");
        }
    }

    public async Task<IReadOnlyList<CatalogMovementRow>> ReadCatalogMovementsAsync(
        int itemId, DateOnly start, DateOnly end, CatalogMovementPeriod period,
        CancellationToken cancellation = default)
    {
        if (itemId <= 0)
        {
            throw new ArgumentException("Choose an item to see its movements.");
        }
        CatalogMovementRange range = CatalogMovementRules.Range(start, end, period);
        // Firebird's WEEKDAY counts from 0 on Sunday, so a Wednesday (3) minus 3 lands on the
        // Sunday that starts its week. For months, day 17 minus 17 plus 1 gives day 1. Years come
        // back as a plain number.
        string group = period switch
        {
            CatalogMovementPeriod.Day => "CAST(D.XDATE AS DATE)",
            CatalogMovementPeriod.Week => "CAST(D.XDATE AS DATE)-EXTRACT(WEEKDAY FROM CAST(D.XDATE AS DATE))",
            CatalogMovementPeriod.Month => "CAST(D.XDATE AS DATE)-EXTRACT(DAY FROM CAST(D.XDATE AS DATE))+1",
            CatalogMovementPeriod.Year => "EXTRACT(YEAR FROM D.XDATE)",
            _ => throw new ArgumentOutOfRangeException(nameof(period))
        };
        await using FbConnection db = NewConnection(sales);
        await db.OpenAsync(cancellation);
        await using FbTransaction tx = db.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.RecVersion | FbTransactionBehavior.ReadCommitted
        });
        // FIRST 10001 is one beyond the 10,000-row limit, so an overflow can be reported rather
        // than cut off. HAVING drops groups whose cost total is zero or negative.
        await using FbCommand command = new(
            "SELECT FIRST 10001 " + group + ",COALESCE(AVG(D.PRICE),0),COALESCE(SUM(D.CANT),0),"
            + "COALESCE(SUM(D.QTY),0),COALESCE(SUM(D.COSTEXT),0),COALESCE(SUM(D.VPRICEEXT),0) FROM DETSALE D WHERE D.ID=@item "
            + "AND D.XDATE>=@start AND D.XDATE<@stop GROUP BY " + group
            + " HAVING SUM(D.COSTEXT)>0 ORDER BY 1", db, tx)
        { CommandTimeout = 15 };
        command.Parameters.Add("@item", FbDbType.Integer).Value = itemId;
        command.Parameters.Add("@start", FbDbType.Date).Value = range.Start.ToDateTime(TimeOnly.MinValue);
        // The stop bound is the day after the range end, compared with "<", so every time on the
        // last day is included.
        command.Parameters.Add("@stop", FbDbType.Date).Value = range.End.AddDays(1).ToDateTime(TimeOnly.MinValue);
        List<CatalogMovementRow> rows = [];
        await using DbDataReader reader = await command.ExecuteReaderAsync(cancellation);
        while (await reader.ReadAsync(cancellation))
            if (rows.Count == 10_000)
                throw new InvalidOperationException(
                    "Choose a shorter date range or group movements by month or year.");
            else
            {
                // The year grouping yields an integer, which is turned into 1 January of that year
                // so every row has a date bucket.
                DateOnly bucket = period == CatalogMovementPeriod.Year
                    ? new DateOnly(Convert.ToInt32(reader.GetValue(0),
                        System.Globalization.CultureInfo.InvariantCulture), 1, 1)
                    : DateOnly.FromDateTime(reader.GetDateTime(0));
                rows.Add(new CatalogMovementRow(bucket, CatalogMovementRules.PeriodEnd(bucket, period),
                    reader.GetDecimal(1), reader.GetDecimal(2), reader.GetDecimal(3),
                    reader.GetDecimal(4), reader.GetDecimal(5)));
            }
        return rows;
    }
    public async Task<CatalogItemRelations> ReadCatalogItemRelationsAsync(
        int itemId, CancellationToken cancellation = default)
    {
        if (itemId <= 0)
        {
            throw new ArgumentException("Save the item before editing its linked records.");
        }
        await using FbConnection db = NewConnection(main);
        await db.OpenAsync(cancellation);
        // A snapshot (Concurrency) transaction makes the existence check and the relation reads
        // see the same state.
        await using FbTransaction tx = db.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.Concurrency
        });
        string activeCondition = await CatalogArchive.Active(db, tx, "ITEMS", "", cancellation);
        // The item must exist and be active exactly once before its relations are read.
        if (await Count(db, tx,
            "SELECT COUNT(*) FROM ITEMS WHERE ID=@value AND " + activeCondition, itemId, cancellation)
            != 1)
        {
            throw new SaleConflictException("The original item is no longer available.");
        }
        return await ReadCatalogItemRelations(db, tx, itemId, cancellation);
    }
    public async Task<IReadOnlyList<CatalogItemChoice>> FindCatalogModifierChoicesAsync(
        string query, CancellationToken cancellation = default)
    {
        if (query.Length > 60)
        {
            throw new ArgumentException("Use at most sixty search characters.");
        }
        await using FbConnection db = NewConnection(main);
        await db.OpenAsync(cancellation);
        await using FbTransaction tx = db.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.RecVersion | FbTransactionBehavior.ReadCommitted
        });
        // The modifier table may not exist in every database, so its presence is checked before
        // querying.
        if (!await CatalogRelationTableExists(db, tx, "MODIFIER", cancellation))
        {
            throw new SaleConflictException("Modifier classes are not available in this database.");
        }
        await using FbCommand command = new(
            "SELECT FIRST 100 ID,DESCRIP FROM MODIFIER WHERE UPPER(DESCRIP) CONTAINING @query ORDER BY DESCRIP,ID",
            db, tx) { CommandTimeout = 5 };
        // The query text is uppercased here because it is compared against UPPER(DESCRIP).
        command.Parameters.Add("@query", FbDbType.VarChar, 60).Value = query.Trim().ToUpperInvariant();
        List<CatalogItemChoice> values = [];
        await using DbDataReader reader = await command.ExecuteReaderAsync(cancellation);
        while (await reader.ReadAsync(cancellation))
        {
            values.Add(new CatalogItemChoice(
                RelationInt(reader, 0), RelationText(reader, 1), null, 0m));
        }
        return values.AsReadOnly();
    }
    static async Task<CatalogItemRelations> ReadCatalogItemRelations(
        FbConnection db, FbTransaction tx, int itemId, CancellationToken cancellation)
    {
        // Each relation table is optional. Its flag records whether it exists, so an empty list
        // can be told apart from an unavailable table.
        bool promotionsAvailable = await CatalogRelationTableExists(db, tx, "ITEMS_SPECIAL", cancellation);
        bool vendorsAvailable = await CatalogRelationTableExists(db, tx, "ITEMS_IVENDOR", cancellation);
        bool modifiersAvailable = await CatalogRelationTableExists(db, tx, "ITEMS_MODI", cancellation);
        List<CatalogItemPromotion> promotions = [];
        List<CatalogItemVendor> vendors = [];
        List<CatalogItemModifier> modifiers = [];
        if (promotionsAvailable)
        {
            // Each relation read asks for at most 1001 rows.
            FbCommand command = RelationCommand(db, tx,
                "SELECT FIRST 1001 DSTARTING,DENDING,SPLITPRICE,LIMITPUR,PRICE,MINPUR FROM "
                + "ITEMS_SPECIAL WHERE ID=@id ORDER BY DSTARTING,DENDING,PRICE,SPLITPRICE,LIMITPUR,MINPUR", itemId);
            await using (command)
            {
                await using DbDataReader reader = await command.ExecuteReaderAsync(cancellation);
                while (await reader.ReadAsync(cancellation))
                {
                    promotions.Add(new CatalogItemPromotion(
                        RelationDate(reader, 0), RelationDate(reader, 1), RelationText(reader, 2),
                        RelationInt(reader, 3), RelationDecimal(reader, 4), RelationDecimal(reader, 5)));
                }
            }
        }
        if (vendorsAvailable)
        {
            FbCommand command = RelationCommand(db, tx,
                "SELECT FIRST 1001 IDVENDOR,NAMEVENDOR,XDATE,COSTVENDOR,NOINVOICE,BALANCE FROM"
                + " ITEMS_IVENDOR WHERE IDITEM=@id ORDER BY XDATE,IDVENDOR,NAMEVENDOR,NOINVOICE,COSTVENDOR,BALANCE",
                itemId);
            await using (command)
            {
                await using DbDataReader reader = await command.ExecuteReaderAsync(cancellation);
                while (await reader.ReadAsync(cancellation))
                {
                    vendors.Add(new CatalogItemVendor(
                        RelationInt(reader, 0), RelationText(reader, 1), RelationDate(reader, 2),
                        RelationDecimal(reader, 3), RelationText(reader, 4), RelationDecimal(reader, 5)));
                }
            }
        }
        if (modifiersAvailable)
        {
            FbCommand command = RelationCommand(db, tx,
                "SELECT FIRST 1001 IDMODIFIER,DESCRIP FROM ITEMS_MODI WHERE IDITEM=@id ORDER BY DESCRIP,IDMODIFIER",
                itemId);
            await using (command)
            {
                await using DbDataReader reader = await command.ExecuteReaderAsync(cancellation);
                while (await reader.ReadAsync(cancellation))
                {
                    modifiers.Add(new CatalogItemModifier(RelationInt(reader, 0), RelationText(reader, 1)));
                }
            }
        }
        CatalogItemRelations value = new(itemId, promotionsAvailable, vendorsAvailable, modifiersAvailable,
            promotions.AsReadOnly(), vendors.AsReadOnly(), modifiers.AsReadOnly());
        CatalogItemRelationRules.Fingerprint(value);
        return value;
    }
    static string RelationTable(CatalogItemRelationKind kind) => kind switch
    {
        CatalogItemRelationKind.Promotions => "ITEMS_SPECIAL",
        CatalogItemRelationKind.Vendors => "ITEMS_IVENDOR",
        CatalogItemRelationKind.Modifiers => "ITEMS_MODI",
        _ => throw new ArgumentException("Choose a supported item relation.")
    };
    /// <summary>
    /// Promotions link to the item through ID; vendors and modifiers link through IDITEM.
    /// </summary>
    static string RelationParentColumn(CatalogItemRelationKind kind) => kind == CatalogItemRelationKind.Promotions
        ? "ID" : "IDITEM";
    static int RelationRows(CatalogItemRelations value, CatalogItemRelationKind kind) => kind switch
    {
        CatalogItemRelationKind.Promotions => value.Promotions.Count,
        CatalogItemRelationKind.Vendors => value.Vendors.Count,
        CatalogItemRelationKind.Modifiers => value.Modifiers.Count,
        _ => throw new ArgumentException("Choose a supported item relation.")
    };

    public async Task<CatalogSign> ReadCatalogSignAsync(int itemId, string imageDirectory,
        CancellationToken cancellation = default)
    {
        var item = await ReadCatalogItemAsync(itemId, cancellation);
        var relations = await ReadCatalogItemRelationsAsync(itemId, cancellation);
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        var today = DateTime.Today.ToString("yyyy-MM-dd", culture);
        var promotion = relations.Promotions.LastOrDefault(x =>
            x.StartingDate.Length > 0 && x.EndingDate.Length > 0 &&
            string.CompareOrdinal(x.StartingDate, today) <= 0 && string.CompareOrdinal(x.EndingDate, today) >= 0);
        string SignDate(string value) => DateTime.ParseExact(value, "yyyy-MM-dd", culture).ToString("MM/dd/yyyy", culture);
        var offer = promotion is null ? null : new CatalogSignOffer(
            promotion.SplitPrice.Trim().Length > 0 ? promotion.SplitPrice.Trim() : promotion.Price.ToString("0.00", culture),
            SignDate(promotion.StartingDate), SignDate(promotion.EndingDate),
            promotion.MinimumPurchase > 0 ? promotion.MinimumPurchase.ToString("0.00", culture) : "",
            promotion.LimitPurchase > 0 ? promotion.LimitPurchase.ToString(culture) : "");
        return CatalogSignRules.FromItem(item, imageDirectory, offer);
    }
}
