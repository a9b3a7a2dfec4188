/*
 * Checks that the stored procedures for inventory and store-credit balances have the expected
 * inputs, then runs the inventory one for each sale movement and re-reads the balances.
 * ValidateAsync reads the input parameters of a procedure from the Firebird system tables and
 * passes them to ValidateInputs, which throws on any mismatch. ExecuteInventoryAsync first
 * computes the balances it expects, then calls ITEM_QTY_LESS once per movement. Afterwards it
 * compares every balance in the database against that prediction, within the caller's transaction.
 */
using System;
using System.Data;
using FirebirdSql.Data.FirebirdClient;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Core;

namespace OblaRo.Connection;

public static class FirebirdBalanceProcedures
{
    /// <summary>
    /// Only ExecuteInventoryAsync below runs InventorySql; StoreCreditSql is only declared here.
    /// </summary>
    public const string InventorySql = "EXECUTE PROCEDURE ITEM_QTY_LESS(@item,@quantity)";
    public const string StoreCreditSql = "EXECUTE PROCEDURE STCREDIT_BAL(@code,@amount)";

    /// <summary>
    /// The procedure name must be one of the two supported names, otherwise ArgumentException is
    /// thrown before any parameter is examined.
    /// </summary>
    public static void ValidateInputs(string procedure, IReadOnlyList<Input> inputs)
    {
        var store = procedure == "STCREDIT_BAL";
        if (procedure is not ("ITEM_QTY_LESS" or "STCREDIT_BAL")) throw new ArgumentException("Unsupported sale balance procedure.");
        // Sorting by Position lets rows arrive in any order; duplicate or missing positions fail
        // the 0/1 check below.
        var ordered = inputs.OrderBy(x => x.Position).ToArray();
        if (ordered.Length != 2 || ordered[0].Position != 0 || ordered[1].Position != 1 ||
            ordered[0].Name != (store ? "XNOCREDIT" : "NITEM") || ordered[1].Name != (store ? "XBALANCE" : "NQTY")) throw Incompatible(procedure);
        // The first input is the identity: for store credit a type 14 or 37 with length of at
        // least 11, otherwise a type 8 or 16 with scale 0.
        var identityOk = store
            ? ordered[0].Type is 14 or 37 && ordered[0].Length >= 11
            : ordered[0].Type is 8 or 16 && ordered[0].Scale == 0;
        // The second input must be type 16 with scale -2 and precision of at least 12, the shape
        // ExecuteInventoryAsync binds for @quantity.
        if (!identityOk || ordered[1].Type != 16 || ordered[1].Scale != -2 || ordered[1].Precision < 12)
            throw Incompatible(procedure);
    }

    /// <summary>
    /// The exception text states that nothing was executed or changed, because ValidateAsync only
    /// reads metadata.
    /// </summary>
    private static CloseoutQueueApplyException Incompatible(string procedure) =>
        new("The existing balance procedure has an incompatible parameter definition. It was not executed or changed.", procedure, "PARAMETERS", "Schema");

    /// <summary>
    /// Parameter type 0 limits the query to input parameters. Null scale, precision and length are
    /// read as 0, which fails the precision and length checks.
    /// </summary>
    public static async Task ValidateAsync(FbConnection db, FbTransaction tx, string procedure, CancellationToken cancellation)
    {
        await using var command = new FbCommand(
            """
            SELECT P.RDB$PARAMETER_NUMBER,TRIM(P.RDB$PARAMETER_NAME),F.RDB$FIELD_TYPE,COALESCE(F.RDB$FIELD_SCALE,0),
              COALESCE(F.RDB$FIELD_PRECISION,0),COALESCE(F.RDB$CHARACTER_LENGTH,0)
            FROM RDB$PROCEDURE_PARAMETERS P JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME=P.RDB$FIELD_SOURCE
            WHERE P.RDB$PROCEDURE_NAME=@procedure AND P.RDB$PARAMETER_TYPE=0 ORDER BY P.RDB$PARAMETER_NUMBER
            """, db, tx) { CommandTimeout = 10 };
        command.Parameters.Add("@procedure", FbDbType.VarChar, 31).Value = procedure;
        var inputs = new List<Input>();
        await using (var r = await command.ExecuteReaderAsync(cancellation))
        {
            while (await r.ReadAsync(cancellation)) inputs.Add(new(Convert.ToInt32(r.GetValue(0)), r.GetString(1), Convert.ToInt32(r.GetValue(2)), Convert.ToInt32(r.GetValue(3)), Convert.ToInt32(r.GetValue(4)), Convert.ToInt32(r.GetValue(5))));
        }
        // The trace entry is written only after validation succeeds, because ValidateInputs throws
        // on the first mismatch.
        ValidateInputs(procedure, inputs);
        SyncTransactionTrace.Record("Schema", procedure, "PARAMETERS", "Existing procedure inputs verified. No procedure definition was changed.", "");
    }

    /// <summary>
    /// Works on a copy of before, so the caller's dictionary is untouched. Example: before {5:
    /// 10.00} with movements of 3.50 and 2.00 on item 5 gives {5: 4.50}.
    /// </summary>
    public static IReadOnlyDictionary<int, decimal> ExpectedInventory(IReadOnlyDictionary<int, decimal> before, IReadOnlyList<SaleInventoryEffect> movements)
    {
        var balance = before.ToDictionary(x => x.Key, x => x.Value);
        foreach (var movement in movements)
        {
            // Every moved item must already have a starting balance; an id of zero or less, or an
            // unknown id, throws.
            if (movement.ItemId <= 0 || !balance.TryGetValue(movement.ItemId, out var current))
                throw new CloseoutQueueApplyException("An inventory balance identity is missing.", "ITEMS_BAL", "ID", "Balance");
            // The subtracted quantity is checked on its own as well as the result, so each can
            // fail under its own field name.
            Money(movement.QuantityToSubtract, "NQTY");
            balance[movement.ItemId] = Money(current - movement.QuantityToSubtract, "BALANCE");
        }
        return balance;
    }

    private static decimal Money(decimal value, string field)
    {
        // Accepts only values with at most two decimals and an absolute value below
        // 10,000,000,000, which fits a 12-digit, 2-decimal field. A value such as 1.005 throws
        // instead of being rounded.
        if (decimal.Round(value, 2) != value || value <= -10_000_000_000m || value >= 10_000_000_000m)
            throw new CloseoutQueueApplyException("The inventory quantity or resulting balance does not fit the existing numeric field. No value was rounded or truncated.", "ITEMS_BAL", field, "Balance");
        return value;
    }

    /// <summary>
    /// The expected balances are computed before any command runs, so bad input throws before the
    /// database is touched.
    /// </summary>
    public static async Task ExecuteInventoryAsync(FbConnection db, FbTransaction tx, IReadOnlyList<SaleInventoryEffect> movements, IReadOnlyDictionary<int, decimal> before, CancellationToken cancellation)
    {
        var expected = ExpectedInventory(before, movements);
        SyncTransactionTrace.Record("Prepared", "ITEMS_BAL", "BALANCE", "Inventory changes share the sale header and acknowledgement transaction.", 
            InventorySql);
        foreach (var movement in movements)
        {
            await using var command = new FbCommand(InventorySql, db, tx) { CommandTimeout = 5 };
            command.Parameters.Add("@item", FbDbType.Integer).Value = movement.ItemId;
            // Bound as precision 12, scale 2, the same shape ValidateInputs requires of NQTY.
            var value = command.Parameters.Add("@quantity", FbDbType.Decimal);
            value.Precision = 12;
            value.Scale = 2;
            value.Value = movement.QuantityToSubtract;
            await command.ExecuteNonQueryAsync(cancellation);
        }
        // Checks every item in before, including ones with no movement, so their balances must
        // also be unchanged.
        foreach (var (itemId, expectedBalance) in expected)
        {
            // FIRST 2 fetches a possible second row, so a duplicate ID is detected.
            await using var command = new FbCommand("SELECT FIRST 2 BALANCE FROM ITEMS_BAL WHERE ID=@id", db, tx) { CommandTimeout = 5 };
            command.Parameters.Add("@id", FbDbType.Integer).Value = itemId;
            await using var r = await command.ExecuteReaderAsync(cancellation);
            // Fails if there is no row, the value is null, the value differs from the expected
            // one, or a second row exists.
            if (!await r.ReadAsync(cancellation) || r.IsDBNull(0) || Convert.ToDecimal(r.GetValue(0), System.Globalization.CultureInfo.InvariantCulture) != expectedBalance || await r.ReadAsync(cancellation))
                throw new CloseoutQueueApplyException("The inventory procedure did not produce the expected balance. The sale transaction must be rolled back.", "ITEMS_BAL", "BALANCE", "Balance");
        }
        SyncTransactionTrace.Record("Verified", "ITEMS_BAL", "BALANCE", "All resulting item balances matched before COMMIT.", "");
    }
    /// <summary>
    /// One row of the parameter query: position, trimmed name, field type code, scale, precision
    /// and character length.
    /// </summary>
    public sealed record Input(int Position, string Name, int Type, int Scale, int Precision, int Length);
}
