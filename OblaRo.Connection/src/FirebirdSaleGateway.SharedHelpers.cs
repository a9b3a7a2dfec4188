using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

/// <summary>
/// Small shared helpers of the gateway: parameter builders, column readers, the account-receipt
/// checks and the catalog relation readers that the other parts call.
/// </summary>
public sealed partial class FirebirdSaleGateway
{
    // Field readers over an open data reader, used by the Text/Number/Bool/Int overloads of FirebirdSaleGateway.PostingTypesAndReaders.cs.
    private struct JsonReader { public DbDataReader reader; }
    private struct RecordReader { public DbDataReader r; }
    private struct MoneyReader { public DbDataReader r; }
    private struct IsqlRecordReader { public DbDataReader r; }
    private struct SaveCommand { public FbCommand save; }
    private struct CloseClosureRecordReader { public DbDataReader reader; }
    private struct StartupReader { public DbDataReader r; }
    private struct StationReader { public DbDataReader r; }
    private struct TaxReader { public DbDataReader r; }

    /// <summary>Trimmed text of a column; NULL reads as empty.</summary>
    private static string Text(DbDataReader reader, int index) =>
        reader.IsDBNull(index) ? "" : Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture)!.Trim();

    /// <summary>Only the value 1 counts as set; NULL reads as false.</summary>
    private static bool Flag(DbDataReader reader, int index) =>
        !reader.IsDBNull(index) && Convert.ToInt32(reader.GetValue(index), CultureInfo.InvariantCulture) == 1;

    /// <summary>A NUMERIC(12,2) parameter.</summary>
    private static void Decimal(FbCommand command, string name, decimal value)
    {
        // Every money parameter built here is NUMERIC(12,2), whatever column it fills.
        var parameter = command.Parameters.Add(name, FbDbType.Decimal);
        parameter.Precision = 12;
        parameter.Scale = 2;
        parameter.Value = value;
    }

    /// <summary>A text parameter; text longer than the field is refused rather than cut.</summary>
    private static void Text(FbCommand command, string name, string? value, int size)
    {
        // A null value is stored as empty text, never as NULL.
        value ??= "";
        // The limit counts .NET characters. The message drops the leading '@', so "@code" reports
        // as "code".
        if (value.Length > size) throw new ArgumentException(name.TrimStart('@') + " is longer than its database field.");
        command.Parameters.Add(name, FbDbType.VarChar, size).Value = value;
    }

    // ---- customer accounts (DETFACLI / CUSTOMER_BAL) ----

    private static FbCommand AccountCommand(FbConnection db, FbTransaction tx, string sql, int customer)
    {
        var command = new FbCommand(sql, db, tx) { CommandTimeout = 5 };
        command.Parameters.Add("@customer", FbDbType.Integer).Value = customer;
        return command;
    }

    private static void AccountMoney(FbCommand command, string name, decimal value)
    {
        // Every account amount goes through AccountPayments.Money before it is bound.
        AccountPayments.Money(value, true);
        Decimal(command, name, value);
    }

    static readonly string[] AccountFields = ["NUMCLI", "NUMFAC", "FECHA", "DEBITO", "CREDITO", "VALPEN", "TIPO", "NUMREC", "DESCUENTO", "FACAMP", "BALANCE"];

    /// <summary>
    /// The account receipt needs these DETFACLI fields as stored columns; a database without them
    /// cannot record a payment.
    /// </summary>
    private static void RequireAccountFields(IReadOnlyList<FirebirdDestinationField> fields)
    {
        // A field that exists only as a computed column counts as missing, since it cannot be
        // written.
        foreach (var name in AccountFields)
            if (!fields.Any(x => x.Name == name && !x.Computed))
                throw new CloseoutQueueApplyException("The customer account table lacks a field the payment needs.", "DETFACLI", name, "Schema");
    }

    /// <summary>Open invoices (TIPO=1, VALPEN above zero), oldest first.</summary>
    private static async Task<IReadOnlyList<AccountInvoice>> ReadAccountInvoices(FbConnection db, FbTransaction tx, int customer, CancellationToken cancellation)
    {
        // One row past the cap of 1000 is read so an oversized account is refused rather than cut.
        // Oldest first is by FECHA, then NUMFAC.
        await using var command = AccountCommand(db, tx, "SELECT FIRST 1001 NUMFAC,FECHA,CREDITO,VALPEN FROM DETFACLI WHERE NUMCLI=@customer AND TIPO=1 AND VALPEN>0 ORDER BY FECHA,NUMFAC", customer);
        var invoices = new List<AccountInvoice>();
        await using var r = await command.ExecuteReaderAsync(cancellation);
        while (await r.ReadAsync(cancellation))
        {
            if (invoices.Count == 1000) throw new InvalidDataException("The customer account has too many open invoices.");
            // A NULL date reads as DateTime's default, and NULL amounts read as zero.
            invoices.Add(new AccountInvoice(Text(r, 0), r.IsDBNull(1) ? default : r.GetDateTime(1).Date,
                r.IsDBNull(2) ? 0m : r.GetDecimal(2), r.IsDBNull(3) ? 0m : r.GetDecimal(3)));
        }
        return invoices;
    }

    /// <summary>
    /// True when the payment rows (TIPO=2) of the attempt's receipt number are exactly this
    /// request's allocations; false when the number holds no payment. Rows of another payment
    /// under the number are a conflict.
    /// </summary>
    private static async Task<bool> AccountReceiptMatches(FbConnection db, FbTransaction tx, AccountPaymentRequest request, AccountPaymentAttempt attempt, CancellationToken cancellation)
    {
        await using var command = new FbCommand("SELECT FIRST 1001 NUMCLI,FACAMP,DEBITO,DESCUENTO FROM DETFACLI WHERE NUMREC=@receipt AND TIPO=2", db, tx) { CommandTimeout = 5 };
        command.Parameters.Add("@receipt", FbDbType.Integer).Value = attempt.Receipt;
        var rows = new List<(int Customer, string Invoice, decimal Payment, decimal Discount)>();
        await using (var r = await command.ExecuteReaderAsync(cancellation))
            while (await r.ReadAsync(cancellation))
                rows.Add((Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture), Text(r, 1),
                    r.IsDBNull(2) ? 0m : r.GetDecimal(2), r.IsDBNull(3) ? 0m : r.GetDecimal(3)));
        // A receipt number with no payment rows lets the caller write the payment.
        if (rows.Count == 0) return false;
        // Both sides sort by invoice number (ordinal) then payment, so the stored order does not
        // matter and two payments to one invoice still pair up.
        var expected = request.Allocations.Select(x => (request.Account.CustomerId, x.Invoice.Number, x.Payment, x.Discount))
            .OrderBy(x => x.Number, StringComparer.Ordinal).ThenBy(x => x.Payment).ToArray();
        var actual = rows.OrderBy(x => x.Invoice, StringComparer.Ordinal).ThenBy(x => x.Payment).ToArray();
        // The row count and every value must agree. Another customer, invoice, amount or discount
        // under this number is a conflict, never false.
        if (expected.Length == actual.Length && expected.Zip(actual).All(p =>
                p.First.CustomerId == p.Second.Customer && p.First.Number == p.Second.Invoice &&
                p.First.Payment == p.Second.Payment && p.First.Discount == p.Second.Discount))
            return true;
        throw new SaleConflictException("The account receipt number holds a different payment. Review it before collecting money.");
    }

    // ---- catalog ----

    /// <summary>The ITEMS columns of the catalog record, in CatalogItemRules.Fields order.</summary>
    static string CatalogColumns => string.Join(",", CatalogItemRules.Fields.Select(x => "\"" + x.Name + "\""));

    /// <summary>Two records hold the same values when every catalog field agrees.</summary>
    static bool SameValues(CatalogItem left, CatalogItem right) =>
        CatalogItemRules.Fields.All(x => left.Text(x.Name) == right.Text(x.Name));

    static async Task<bool> CatalogRelationTableExists(FbConnection db, FbTransaction tx, string table, CancellationToken cancellation)
    {
        await using var command = new FbCommand("SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME=@table", db, tx) { CommandTimeout = 5 };
        command.Parameters.Add("@table", FbDbType.VarChar, 31).Value = table;
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellation), CultureInfo.InvariantCulture) == 1;
    }

    static FbCommand RelationCommand(FbConnection db, FbTransaction tx, string sql, int itemId)
    {
        var command = new FbCommand(sql, db, tx) { CommandTimeout = 5 };
        command.Parameters.Add("@id", FbDbType.Integer).Value = itemId;
        return command;
    }

    /// <summary>
    /// NULL reads as 0.
    /// </summary>
    static int RelationInt(DbDataReader reader, int index) =>
        reader.IsDBNull(index) ? 0 : Convert.ToInt32(reader.GetValue(index), CultureInfo.InvariantCulture);
    static string RelationText(DbDataReader reader, int index) => Text(reader, index);
    static decimal RelationDecimal(DbDataReader reader, int index) =>
        reader.IsDBNull(index) ? 0m : Convert.ToDecimal(reader.GetValue(index), CultureInfo.InvariantCulture);
    /// <summary>Dates travel as yyyy-MM-dd text; NULL is empty.</summary>
    static string RelationDate(DbDataReader reader, int index) =>
        reader.IsDBNull(index) ? "" : reader.GetDateTime(index).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The rows of one relation kind as column/value pairs, in the columns of the relation table;
    /// the parent item id is taken from the relations snapshot.
    /// </summary>
    static IEnumerable<IReadOnlyList<(string Column, object? Value)>> RelationInsertRows(CatalogItemRelations relations, CatalogItemRelationKind kind)
    {
        // Empty text stores NULL. Any other date must be exactly yyyy-MM-dd, or ParseExact throws
        // FormatException.
        static object? Day(string text) => text.Length == 0 ? null : DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The parent column comes first in every row and always takes relations.ItemId, never a
        // value from the row.
        return kind switch
        {
            CatalogItemRelationKind.Promotions => relations.Promotions.Select(x => (IReadOnlyList<(string, object?)>)[
                ("ID", relations.ItemId), ("DSTARTING", Day(x.StartingDate)), ("DENDING", Day(x.EndingDate)), ("SPLITPRICE", x.SplitPrice),
                ("LIMITPUR", x.LimitPurchase), ("PRICE", x.Price), ("MINPUR", x.MinimumPurchase)]),
            CatalogItemRelationKind.Vendors => relations.Vendors.Select(x => (IReadOnlyList<(string, object?)>)[
                ("IDITEM", relations.ItemId), ("IDVENDOR", x.VendorId), ("NAMEVENDOR", x.VendorName), ("XDATE", Day(x.Date)),
                ("COSTVENDOR", x.CaseCost), ("NOINVOICE", x.Invoice), ("BALANCE", x.Balance)]),
            CatalogItemRelationKind.Modifiers => relations.Modifiers.Select(x => (IReadOnlyList<(string, object?)>)[
                ("IDITEM", relations.ItemId), ("IDMODIFIER", x.ModifierId), ("DESCRIP", x.Description)]),
            _ => throw new ArgumentException("Choose a supported item relation.")
        };
    }

    /// <summary>Description of a classification row (DPTO, SECTION, ...); a missing row reads as empty.</summary>
    static async Task<string> ClassificationName(FbConnection db, FbTransaction tx, string table, int id, CancellationToken cancellation)
    {
        // The table name is spliced into the SQL, so only these fixed names pass.
        if (table is not ("DPTO" or "SECTION" or "CATEGORY" or "FAMILY" or "SELECTION" or "VENDOR")) throw new ArgumentException("Unsupported classification.");
        await using var command = new FbCommand($"SELECT FIRST 1 DESCRIP FROM {table} WHERE ID=@id", db, tx) { CommandTimeout = 5 };
        command.Parameters.Add("@id", FbDbType.Integer).Value = id;
        var value = await command.ExecuteScalarAsync(cancellation);
        return value is null or DBNull ? "" : Convert.ToString(value, CultureInfo.InvariantCulture)!.Trim();
    }

    /// <summary>Stock and adjustment totals of an item (ITEMS_BAL and ITEMS_ADJ).</summary>
    static async Task<InventoryBalance> ReadCatalogInventory(FbConnection db, FbTransaction tx, int itemId, CancellationToken cancellation)
    {
        // FIRST 2 lets a second row be detected. The inner join needs both an ITEMS_BAL and an
        // ITEMS_ADJ row; a missing ITEMS_ADJ row also reads as no stock record.
        await using var command = new FbCommand("SELECT FIRST 2 B.BALANCE,A.QTHEFT,A.TTHEFT,A.QUSE,A.TUSE,A.QGEN,A.TGEN FROM ITEMS_BAL B JOIN ITEMS_ADJ A ON A.ID=B.ID WHERE B.ID=@id", db, tx) { CommandTimeout = 5 };
        command.Parameters.Add("@id", FbDbType.Integer).Value = itemId;
        await using var r = await command.ExecuteReaderAsync(cancellation);
        if (!await r.ReadAsync(cancellation)) throw new SaleConflictException("The item has no stock record.");
        // NULL totals read as zero.
        decimal D(int i) => r.IsDBNull(i) ? 0m : Convert.ToDecimal(r.GetValue(i), CultureInfo.InvariantCulture);
        var balance = new InventoryBalance(D(0), D(1), D(2), D(3), D(4), D(5), D(6));
        if (await r.ReadAsync(cancellation)) throw new InvalidDataException("The item's stock record is duplicated.");
        return balance;
    }

    /// <summary>Inventory writes reserve ADJUST, SEQ and the stock tables for the whole transaction.</summary>
    static FbTransaction CatalogInventoryTransaction(FbConnection db, bool writing) => db.BeginTransaction(new FbTransactionOptions
    {
        TransactionBehavior = FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion | FbTransactionBehavior.Wait |
            (writing ? FbTransactionBehavior.Write : FbTransactionBehavior.Read),
        WaitTimeout = TimeSpan.FromSeconds(5),
        LockTables = writing ? new Dictionary<string, FbTransactionBehavior>
        {
            ["ADJUST"] = FbTransactionBehavior.Protected | FbTransactionBehavior.LockWrite,
            ["SEQ"] = FbTransactionBehavior.Protected | FbTransactionBehavior.LockWrite,
            ["ITEMS_BAL"] = FbTransactionBehavior.Protected | FbTransactionBehavior.LockWrite,
            ["ITEMS_ADJ"] = FbTransactionBehavior.Protected | FbTransactionBehavior.LockWrite
        } : null
    });

    /// <summary>
    /// Every other reason is recorded as "G".
    /// </summary>
    static string AdjustmentType(InventoryReason reason) => reason switch
    {
        InventoryReason.Theft => "T",
        InventoryReason.StoreUse => "U",
        _ => "G"
    };

    /// <summary>The ADJUST row values of an adjustment (all but GROUPADJ).</summary>
    static void AddInventoryParameters(FbCommand command, CatalogItemChange change)
    {
        var inventory = change.Inventory ?? throw new ArgumentException("The change has no inventory adjustment.");
        var item = change.Desired;
        command.Parameters.Add("@type", FbDbType.VarChar, 1).Value = AdjustmentType(inventory.Reason);
        command.Parameters.Add("@day", FbDbType.Date).Value = inventory.At.Date;
        command.Parameters.Add("@time", FbDbType.VarChar, 8).Value = inventory.At.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        command.Parameters.Add("@item", FbDbType.Integer).Value = item.Id;
        // A removal is stored as a negative quantity: removing 3 writes -3 with action "-".
        Decimal(command, "@quantity", inventory.Direction == InventoryDirection.Add ? inventory.Quantity : -inventory.Quantity);
        command.Parameters.Add("@cashier", FbDbType.Integer).Value = change.Cashier;
        command.Parameters.Add("@action", FbDbType.VarChar, 1).Value = inventory.Direction == InventoryDirection.Add ? "+" : "-";
        // The station number goes into the ACCOUNT column.
        command.Parameters.Add("@account", FbDbType.Integer).Value = change.Station;
        // QTYOLD holds the on-hand quantity the edit started from, not a value read now.
        Decimal(command, "@old", inventory.Before.OnHand);
        Decimal(command, "@cost", item.Number("COST"));
        Decimal(command, "@price", item.Number("PRICE1"));
    }

    /// <summary>
    /// True when the ADJUST receipt of an earlier attempt holds this adjustment of this item.
    /// </summary>
    static async Task<bool> MatchInventoryAdjustment(FbConnection db, FbTransaction tx, int receipt, CatalogItemChange change, CancellationToken cancellation)
    {
        var inventory = change.Inventory!;
        // The match uses receipt, item, signed quantity, type and day; the time of day is not
        // compared. Only exactly one row counts as a match.
        await using var command = new FbCommand("SELECT COUNT(*) FROM ADJUST WHERE NUMADJ=@receipt AND IDITEM=@item AND QTYADJ=@quantity AND NTYPE=@type AND DATEX=@day", db, tx) { CommandTimeout = 5 };
        command.Parameters.Add("@receipt", FbDbType.Integer).Value = receipt;
        command.Parameters.Add("@item", FbDbType.Integer).Value = change.Desired.Id;
        Decimal(command, "@quantity", inventory.Direction == InventoryDirection.Add ? inventory.Quantity : -inventory.Quantity);
        command.Parameters.Add("@type", FbDbType.VarChar, 1).Value = AdjustmentType(inventory.Reason);
        command.Parameters.Add("@day", FbDbType.Date).Value = inventory.At.Date;
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellation), CultureInfo.InvariantCulture) == 1;
    }

    /// <summary>
    /// Opening stock of a new item: its ITEMS_BAL row (made by the product trigger) takes the
    /// quantity through the stock procedure, and an ADJUST entry records it.
    /// </summary>
    static async Task InsertCatalogInitialStock(FbConnection db, FbTransaction tx, int itemId, CatalogItemChange change, CancellationToken cancellation)
    {
        var stock = change.InitialStock!;
        // The quantity goes through ITEM_QTY_ADD first. The ADJUST row only records it, as type
        // 'I', action '+', with an old quantity of 0.
        await using (var quantity = new FbCommand("EXECUTE PROCEDURE ITEM_QTY_ADD(@item,@quantity)", db, tx) { CommandTimeout = 5 })
        {
            quantity.Parameters.Add("@item", FbDbType.Integer).Value = itemId;
            Decimal(quantity, "@quantity", stock.Quantity);
            await quantity.ExecuteNonQueryAsync(cancellation);
        }
        await using var write = new FbCommand("INSERT INTO ADJUST(GROUPADJ,NTYPE,DATEX,TIMEX,IDITEM,QTYADJ,NUSER,ACTION,ACCOUNT,QTYOLD,COST,PRICE,SECTION,DIFF) VALUES(0,'I',@day,@time,@item,@quantity,@cashier,'+',@account,0,@cost,@price,0,0)", db, tx) { CommandTimeout = 5 };
        write.Parameters.Add("@day", FbDbType.Date).Value = stock.At.Date;
        write.Parameters.Add("@time", FbDbType.VarChar, 8).Value = stock.At.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        write.Parameters.Add("@item", FbDbType.Integer).Value = itemId;
        Decimal(write, "@quantity", stock.Quantity);
        write.Parameters.Add("@cashier", FbDbType.Integer).Value = change.Cashier;
        write.Parameters.Add("@account", FbDbType.Integer).Value = change.Station;
        Decimal(write, "@cost", change.Desired.Number("COST"));
        Decimal(write, "@price", change.Desired.Number("PRICE1"));
        await write.ExecuteNonQueryAsync(cancellation);
        // The check runs in the same transaction, so a wrong balance throws before the caller can
        // commit.
        await VerifyCatalogInitialStock(db, tx, itemId, change, cancellation);
    }

    /// <summary>The item's stock must equal the opening quantity.</summary>
    static async Task VerifyCatalogInitialStock(FbConnection db, FbTransaction tx, int itemId, CatalogItemChange change, CancellationToken cancellation)
    {
        await using var command = new FbCommand("SELECT FIRST 2 BALANCE FROM ITEMS_BAL WHERE ID=@id", db, tx) { CommandTimeout = 5 };
        command.Parameters.Add("@id", FbDbType.Integer).Value = itemId;
        await using var r = await command.ExecuteReaderAsync(cancellation);
        // Only exactly one non-NULL balance equal to the opening quantity passes. No row, NULL,
        // another amount or a second row all fail.
        if (!await r.ReadAsync(cancellation) || r.IsDBNull(0) || r.GetDecimal(0) != change.InitialStock!.Quantity || await r.ReadAsync(cancellation))
            throw new SaleConflictException("The item's opening stock is not the saved quantity. Review its inventory.");
    }

    /// <summary>The stored catalog record of an item; a missing item is an error.</summary>
    public async Task<CatalogItem> ReadCatalogItemAsync(int id, CancellationToken cancellation = default)
    {
        await using var db = NewConnection(main);
        await db.OpenAsync(cancellation);
        await using var tx = ReadTransaction(db);
        return await ReadCatalogItem(db, tx, id, null, cancellation) ?? throw new InvalidOperationException("The catalog item no longer exists.");
    }

    public async Task<IReadOnlyList<CatalogBarcode>> ReadCatalogBarcodesAsync(int itemId, CancellationToken cancellation = default)
    {
        await using var db = NewConnection(main);
        await db.OpenAsync(cancellation);
        await using var tx = ReadTransaction(db);
        return await ReadCatalogBarcodes(db, tx, itemId, cancellation);
    }

    /// <summary>The item's package barcodes (ITEMS_AUX), in code order.</summary>
    static async Task<IReadOnlyList<CatalogBarcode>> ReadCatalogBarcodes(FbConnection db, FbTransaction tx, int itemId, CancellationToken cancellation)
    {
        // At most 1001 rows are read; more are not reported.
        await using var command = RelationCommand(db, tx, "SELECT FIRST 1001 BARCODE,PRESENT FROM ITEMS_AUX WHERE ID=@id ORDER BY BARCODE,PRESENT", itemId);
        var rows = new List<CatalogBarcode>();
        await using var r = await command.ExecuteReaderAsync(cancellation);
        while (await r.ReadAsync(cancellation)) rows.Add(new CatalogBarcode(RelationText(r, 0), RelationInt(r, 1)));
        return rows;
    }

    /// <summary>
    /// Both lists sort by code (ordinal) then presentation, so order does not matter but duplicates
    /// do.
    /// </summary>
    static bool SameBarcodes(IReadOnlyList<CatalogBarcode> left, IReadOnlyList<CatalogBarcode> right) =>
        left.OrderBy(x => x.Code, StringComparer.Ordinal).ThenBy(x => x.Presentation)
            .SequenceEqual(right.OrderBy(x => x.Code, StringComparer.Ordinal).ThenBy(x => x.Presentation));

    /// <summary>
    /// Replaces the item's package barcodes. The stored list must still be the one the edit
    /// started from; a list already equal to the wanted one is a committed earlier attempt.
    /// </summary>
    private async Task<int> SaveCatalogBarcodesAsync(CatalogItemSave save, Action<int> prepared, CancellationToken cancellation)
    {
        var change = save.Change;
        var edit = change.Barcodes!;
        var id = change.Desired.Id;
        await using var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using var tx = CatalogTransaction(db, true, false, false);
            var current = await ReadCatalogBarcodes(db, tx, id, cancellation);
            // The wanted list is already stored, so an earlier attempt committed: report the id
            // and roll back. This runs before the starting-state check so a retry after a commit
            // is not a conflict.
            if (SameBarcodes(current, edit.Desired)) { prepared(id); await tx.RollbackAsync(cancellation); return id; }
            if (!SameBarcodes(current, edit.Before)) throw new SaleConflictException("The item's barcodes changed. Review them before saving again.");
            // The cashier is rechecked in the write transaction, after the state checks.
            if (await Count(db, tx, "SELECT COUNT(*) FROM EMPLOYEE WHERE ID=@value AND POS=1", change.Cashier, cancellation) != 1)
                throw new SaleConflictException("The cashier is no longer enabled for the POS.");
            // All of the item's codes are deleted first, so the uniqueness check below never sees
            // the item's own old codes.
            await using (var delete = RelationCommand(db, tx, "DELETE FROM ITEMS_AUX WHERE ID=@id", id)) await delete.ExecuteNonQueryAsync(cancellation);
            foreach (var code in edit.Desired)
            {
                // A code inserted earlier in this loop is found in ITEMS_AUX, so a code repeated
                // in the wanted list fails too. Codes compare untrimmed here.
                if (await Count(db, tx, "SELECT COUNT(*) FROM ITEMS WHERE BARCODE=@value", code.Code, cancellation) != 0 ||
                    await Count(db, tx, "SELECT COUNT(*) FROM ITEMS_AUX WHERE BARCODE=@value", code.Code, cancellation) != 0)
                    throw new SaleConflictException("The barcode " + code.Code + " already belongs to a catalog item.");
                await using var insert = new FbCommand("INSERT INTO ITEMS_AUX(ID,BARCODE,PRESENT) VALUES(@id,@code,@present)", db, tx) { CommandTimeout = 5 };
                insert.Parameters.Add("@id", FbDbType.Integer).Value = id;
                // Codes longer than 16 characters are refused before the insert.
                Text(insert, "@code", code.Code, 16);
                insert.Parameters.Add("@present", FbDbType.Integer).Value = code.Presentation;
                await insert.ExecuteNonQueryAsync(cancellation);
            }
            // prepared runs before the commit. The commit takes no token, so the last cancellation
            // check is the one just before it.
            prepared(id);
            cancellation.ThrowIfCancellationRequested();
            await tx.CommitAsync();
            return id;
        }
        catch (FbException) { throw new IOException("The server did not confirm the barcode change. Check the saved operation before saving again."); }
    }

    /// <summary>
    /// Replaces the rows of one relation kind. The stored relations must still be the edit's
    /// starting snapshot; rows already equal to the wanted ones are a committed earlier attempt.
    /// </summary>
    private async Task<int> SaveCatalogRelationsAsync(CatalogItemSave save, Action<int> prepared, CancellationToken cancellation)
    {
        var change = save.Change;
        // The edit is normalized and validated before any connection opens.
        var edit = CatalogItemRelationRules.Normalize(change.Relations!);
        CatalogItemRelationRules.Validate(change.Desired, edit);
        var id = change.Desired.Id;
        await using var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using var tx = CatalogTransaction(db, true, false, false);
            var current = await ReadCatalogItemRelations(db, tx, id, cancellation);
            // Only the fingerprint of the edited kind is compared, so other relation kinds may
            // change freely.
            if (CatalogItemRelationRules.Fingerprint(current, edit.Kind) == CatalogItemRelationRules.Fingerprint(edit.Desired, edit.Kind))
            { prepared(id); await tx.RollbackAsync(cancellation); return id; }
            if (CatalogItemRelationRules.Fingerprint(current, edit.Kind) != CatalogItemRelationRules.Fingerprint(edit.Before, edit.Kind))
                throw new SaleConflictException("The item's linked records changed. Review them before saving again.");
            if (await Count(db, tx, "SELECT COUNT(*) FROM EMPLOYEE WHERE ID=@value AND POS=1", change.Cashier, cancellation) != 1)
                throw new SaleConflictException("The cashier is no longer enabled for the POS.");
            // The schema is checked before the delete, so a missing column fails without removing
            // rows.
            await ValidateRelationSchemaAsync(edit, db, tx, cancellation);
            var table = RelationTable(edit.Kind);
            // The table and parent column come from the relation kind, not from row data.
            await using (var delete = RelationCommand(db, tx, $"DELETE FROM {table} WHERE {RelationParentColumn(edit.Kind)}=@id", id))
                await delete.ExecuteNonQueryAsync(cancellation);
            foreach (var row in RelationInsertRows(edit.Desired, edit.Kind))
            {
                await using var insert = new FbCommand($"INSERT INTO {table}({string.Join(",", row.Select(x => x.Column))}) VALUES({string.Join(",", row.Select((_, i) => "@p" + i))})", db, tx) { CommandTimeout = 5 };
                // AddWithValue infers each type from the value; null is bound as DBNull.
                for (var i = 0; i < row.Count; i++) insert.Parameters.AddWithValue("@p" + i, row[i].Value ?? DBNull.Value);
                await insert.ExecuteNonQueryAsync(cancellation);
            }
            // The rows are read back inside the transaction, and a mismatch throws before the
            // commit.
            if (CatalogItemRelationRules.Fingerprint(await ReadCatalogItemRelations(db, tx, id, cancellation), edit.Kind) != CatalogItemRelationRules.Fingerprint(edit.Desired, edit.Kind))
                throw new SaleConflictException("The linked records were not stored as entered.");
            prepared(id);
            cancellation.ThrowIfCancellationRequested();
            await tx.CommitAsync();
            return id;
        }
        catch (FbException) { throw new IOException("The server did not confirm the linked records. Check the saved operation before saving again."); }
    }

    /// <summary>
    /// Archives the item: DELETED=1 where the catalog keeps archived rows. The stored item must
    /// still be the one the cashier saw; an already archived item is a committed earlier attempt.
    /// </summary>
    private async Task<int> DeleteCatalogItemAsync(CatalogItemSave save, Action<int> prepared, CancellationToken cancellation)
    {
        var change = save.Change;
        var before = change.Before ?? throw new SaleConflictException("Only an existing item can be deleted.");
        await using var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using var tx = CatalogTransaction(db, true, false, false);
            // Archiving needs the catalog's DELETED support; without it nothing is written.
            if (!await CatalogArchive.Enabled(db, tx, "ITEMS", cancellation))
                throw new SaleConflictException("This catalog does not keep deleted items.");
            // The item is already archived, so an earlier attempt committed: report and roll back.
            if (await Count(db, tx, "SELECT COUNT(*) FROM ITEMS WHERE ID=@value AND DELETED=1", before.Id, cancellation) == 1)
            { prepared(before.Id); await tx.RollbackAsync(cancellation); return before.Id; }
            var current = await ReadCatalogItem(db, tx, before.Id, null, cancellation);
            // The whole stored record must match, by fingerprint, the one the cashier saw.
            if (current is null || CatalogItemRules.Fingerprint(current) != CatalogItemRules.Fingerprint(before))
                throw new SaleConflictException("The item changed in another application. Review it before deleting.");
            if (await Count(db, tx, "SELECT COUNT(*) FROM EMPLOYEE WHERE ID=@value AND POS=1", change.Cashier, cancellation) != 1)
                throw new SaleConflictException("The cashier is no longer enabled for the POS.");
            // NULL DELETED counts as not deleted. An already archived row updates zero rows and
            // fails the exactly-one check.
            await using var archive = RelationCommand(db, tx, "UPDATE ITEMS SET DELETED=1 WHERE ID=@id AND COALESCE(DELETED,0)=0", before.Id);
            if (await ExecuteCatalogWriteAsync(archive, cancellation) != 1) throw new SaleConflictException("The catalog did not archive exactly one item.");
            prepared(before.Id);
            cancellation.ThrowIfCancellationRequested();
            await tx.CommitAsync();
            return before.Id;
        }
        catch (FbException) { throw new IOException("The server did not confirm the deletion. Check the saved operation before deleting again."); }
    }

    // An unsent operation may be discarded only while the server still shows its starting state;
    // the callback runs inside the read that proves it.

    private async Task CancelUnsentCatalogBarcodesAsync(CatalogItemSave save, Action cancelled, CancellationToken cancellation) =>
        await CancelUnsentAsync(async (db, tx) => SameBarcodes(await ReadCatalogBarcodes(db, tx, save.Change.Desired.Id, cancellation), save.Change.Barcodes!.Before), cancelled, cancellation);

    private async Task CancelUnsentCatalogRelationsAsync(CatalogItemSave save, Action cancelled, CancellationToken cancellation) =>
        await CancelUnsentAsync(async (db, tx) => CatalogItemRelationRules.Fingerprint(await ReadCatalogItemRelations(db, tx, save.Change.Desired.Id, cancellation), save.Change.Relations!.Kind)
            == CatalogItemRelationRules.Fingerprint(save.Change.Relations.Before, save.Change.Relations.Kind), cancelled, cancellation);

    /// <summary>
    /// A receipt that already holds the adjustment means it was applied, so it cannot be discarded.
    /// Otherwise on-hand stock must still equal the starting balance.
    /// </summary>
    private async Task CancelUnsentCatalogInventoryAsync(CatalogItemSave save, Action cancelled, CancellationToken cancellation) =>
        await CancelUnsentAsync(async (db, tx) =>
            (save.AssignedId is not { } receipt || !await MatchInventoryAdjustment(db, tx, receipt, save.Change, cancellation)) &&
            await ReadCatalogInventory(db, tx, save.Change.Desired.Id, cancellation) == save.Change.Inventory!.Before, cancelled, cancellation);

    /// <summary>
    /// A missing item also blocks the discard.
    /// </summary>
    private async Task CancelUnsentCatalogDeletionAsync(CatalogItemSave save, Action cancelled, CancellationToken cancellation) =>
        await CancelUnsentAsync(async (db, tx) => await ReadCatalogItem(db, tx, save.Change.Before!.Id, null, cancellation) is { } current &&
            CatalogItemRules.Fingerprint(current) == CatalogItemRules.Fingerprint(save.Change.Before), cancelled, cancellation);

    private async Task CancelUnsentAsync(Func<FbConnection, FbTransaction, Task<bool>> unchanged, Action cancelled, CancellationToken cancellation)
    {
        await using var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            // A read transaction: the check writes nothing.
            await using var tx = CatalogTransaction(db, false, false, false);
            if (!await unchanged(db, tx)) throw new SaleConflictException("The catalog no longer has the unchanged original state. Review the item before discarding this operation.");
            // cancelled runs while the transaction that proved the state is still open.
            cancelled();
            await tx.RollbackAsync(cancellation);
        }
        catch (FbException) { throw new IOException("The catalog save could not be checked. Its pending operation was preserved."); }
    }

    // ---- queued postings ----

    /// <summary>Text of posting values for order-independent comparison; see FinancialFingerprint.</summary>
    static string SerializePostingValues(IEnumerable<object?> values) => FinancialFingerprint(values);

    /// <summary>One eWIC record value, typed from the value.</summary>
    static SaleSqlValue sql(string column, object? value) => value switch
    {
        null => new(column, FbDbType.VarChar, DBNull.Value, 60),
        string text => FirebirdVarCharSql(column, text, 60),
        int number => new(column, FbDbType.Integer, number),
        decimal amount => FirebirdWicNumericSql(column, amount),
        double real => new(column, FbDbType.Double, real),
        DateTime day => new(column, FbDbType.Date, day.Date),
        _ => throw new ArgumentException("Unsupported eWIC value.")
    };

    /// <summary>A time-clock key is 1 to 17 digits.</summary>
    static void ValidateClockCode(string code)
    {
        // Only ASCII digits count, 1 to 17 of them.
        if (code.Length is < 1 or > 17 || code.Any(c => c is < '0' or > '9'))
            throw new ArgumentException("Enter the numeric time-clock key.");
    }

    public async Task<InventoryBalance> ReadCatalogInventoryAsync(int itemId, CancellationToken cancellation = default)
    {
        await using var db = NewConnection(main);
        await db.OpenAsync(cancellation);
        await using var tx = ReadTransaction(db);
        return await ReadCatalogInventory(db, tx, itemId, cancellation);
    }
}

/// <summary>PINPAD settings held in a station device snapshot (the STATION JALRERA columns).</summary>
public static class StationDeviceSnapshotPinpad
{
    public static JalreraTerminalSettings JalreraSettings(this StationDeviceSnapshot snapshot)
    {
        // A processor that is not Jalrera compatible fails before any setting is read.
        StationPinpadProcessor.RequireJalreraCompatible((byte)snapshot.Number("PROCESSOR"));
        // Only COMMTYPE is upper-cased; the other values pass as stored.
        return new(snapshot.Text("COMMTYPE").ToUpperInvariant(), snapshot.Text("IPADDRESS"), snapshot.Number("PPORT"),
            snapshot.Text("SERIALPORT"), snapshot.Number("BAUDRATE"), snapshot.Text("SNPAX"), 120000);
    }
}
