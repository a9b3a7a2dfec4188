using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

/// <summary>A catalog picture stored in ITEM_IMAGE; Created is false when an existing row was replaced.</summary>
public sealed record CatalogItemImageSaved(string Name, bool Created);

/// <summary>One expected row and one stored row handed to a single-row comparison.</summary>
public readonly record struct ComparisonInput<T>(T Value);

public sealed partial record FirebirdPostingComparison
{
    public static FirebirdPostingComparison Compare(ComparisonInput<SaleSqlInsert> expected, ComparisonInput<IReadOnlyList<object>> actual) =>
        Compare([expected.Value], [actual.Value.ToArray()]);

    /// <summary>
    /// Canonical text of a stored or expected value for its field type: numbers without trailing
    /// zeros, dates as yyyy-MM-dd, text right-trimmed, NULL as a marker no value can equal.
    /// </summary>
    private static string Normalize(object? value, FbDbType type)
    {
        if (value is null or DBNull) return "\u0000NULL";
        return type switch
        {
            FbDbType.SmallInt or FbDbType.Integer or FbDbType.BigInt or FbDbType.Decimal or FbDbType.Numeric or FbDbType.Float or FbDbType.Double =>
                Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString("G29", CultureInfo.InvariantCulture),
            FbDbType.Date => Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            FbDbType.TimeStamp => Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss.FFFF", CultureInfo.InvariantCulture),
            FbDbType.Binary => Convert.ToHexString(value as byte[] ?? []),
            _ => (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").TrimEnd(' ')
        };
    }
}

/// <summary>
/// Records the stock movements of a received sale that could not be applied because the item is
/// no longer in the catalog (GALAXY_SYNC_INV_OMIT), so the back office can review them.
/// </summary>
internal static class FirebirdInventoryOmissions
{
    public const string SchemaSql = """
CREATE TABLE GALAXY_SYNC_INV_OMIT (
  OPERATION_ID VARCHAR(36) CHARACTER SET ASCII DEFAULT '' NOT NULL,
  CLIENT_ID VARCHAR(64) CHARACTER SET ASCII DEFAULT '' NOT NULL,
  NUMINV VARCHAR(11) DEFAULT '' NOT NULL,
  LINE_ID VARCHAR(36) CHARACTER SET ASCII DEFAULT '' NOT NULL,
  ITEM_ID INTEGER DEFAULT 0 NOT NULL,
  QTY NUMERIC(12,2) DEFAULT 0 NOT NULL,
  RECORDED_AT TIMESTAMP NOT NULL)
""";

    /// <summary>Creates the table when the database lacks it; an existing table is kept as it is.</summary>
    public static async Task EnsureAsync(FbConnection db, CancellationToken cancellation)
    {
        await using (var read = db.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion }))
        await using (var count = new FbCommand("SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME='GALAXY_SYNC_INV_OMIT'", db, read))
            if (Convert.ToInt32(await count.ExecuteScalarAsync(cancellation), CultureInfo.InvariantCulture) == 1) return;
        try
        {
            await using var tx = db.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.Wait | FbTransactionBehavior.Write, WaitTimeout = TimeSpan.FromSeconds(10) });
            await using var create = new FbCommand(SchemaSql, db, tx) { CommandTimeout = 15 };
            await create.ExecuteNonQueryAsync(cancellation);
            await tx.CommitAsync(CancellationToken.None);
        }
        catch (FbException)
        {
            // Another station created it first; the table now has to be there.
            await using var read = db.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion });
            await using var count = new FbCommand("SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME='GALAXY_SYNC_INV_OMIT'", db, read);
            if (Convert.ToInt32(await count.ExecuteScalarAsync(cancellation), CultureInfo.InvariantCulture) != 1) throw;
        }
    }

    public static async Task RecordAsync(FbConnection db, FbTransaction tx, CommercialSaleEnvelope? queued,
        IReadOnlyList<SaleInventoryEffect> inventory, IReadOnlySet<int> omitted, CancellationToken cancellation)
    {
        foreach (var movement in inventory.Where(x => omitted.Contains(x.ItemId)))
        {
            await using var insert = new FbCommand("INSERT INTO GALAXY_SYNC_INV_OMIT(OPERATION_ID,CLIENT_ID,NUMINV,LINE_ID,ITEM_ID,QTY,RECORDED_AT) VALUES(@op,@client,@invoice,@line,@item,@qty,@at)", db, tx) { CommandTimeout = 5 };
            insert.Parameters.Add("@op", FbDbType.VarChar, 36).Value = queued?.OperationId.ToString() ?? "";
            insert.Parameters.Add("@client", FbDbType.VarChar, 64).Value = queued?.ClientId ?? "";
            insert.Parameters.Add("@invoice", FbDbType.VarChar, 11).Value = queued?.Posting.Receipt.Invoice ?? "";
            insert.Parameters.Add("@line", FbDbType.VarChar, 36).Value = movement.LineId.ToString();
            insert.Parameters.Add("@item", FbDbType.Integer).Value = movement.ItemId;
            var qty = insert.Parameters.Add("@qty", FbDbType.Decimal); qty.Precision = 12; qty.Scale = 2; qty.Value = movement.QuantityToSubtract;
            insert.Parameters.Add("@at", FbDbType.TimeStamp).Value = DateTime.UtcNow;
            await insert.ExecuteNonQueryAsync(cancellation);
        }
        SyncTransactionTrace.Record("Omitted", "ITEMS_BAL", "BALANCE", "Stock of items no longer in the catalog was recorded for review.", "");
    }
}

/// <summary>The classification links of a catalog item: field, table and linked id.</summary>
internal static class CatalogRules
{
    static readonly (string Column, string Table)[] Links =
    [
        ("DPTO", "DPTO"), ("SECTION", "SECTION"), ("CATEGORY", "CATEGORY"), ("FAMILY", "FAMILY"),
        ("SELECTION", "SELECTION"), ("VENDOR", "VENDOR"), ("KDS", "CONTDEP"), ("ADDPLUSTAX", "TWEIGHT")
    ];

    public static IEnumerable<(string Table, string Column, int Id)> References(CatalogItem item) =>
        Links.Select(x => (x.Table, x.Column, (int)item.Number(x.Column)));
}

internal static class PosProductCreditPrice
{
    /// <summary>The product with its credit price (FPRICE1); null keeps it unset.</summary>
    public static PosProduct WithFprice1(this PosProduct product, decimal? price) => product with { Fprice1 = price };
}
