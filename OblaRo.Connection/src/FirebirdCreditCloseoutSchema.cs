/*
 * Defines the eight credit-settlement columns of CLOSE_OUT and checks or adds them. EnsureAsync
 * reads the table's fields in a write transaction, validates the columns already present, adds the
 * missing ones through ALTER TABLE, and commits. It then rereads the fields in a fresh transaction
 * and validates all eight. Adapt validates the columns when a row carries settlement data;
 * otherwise it hides them from the generic adapter so that the database defaults fill them.
 */
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public static class FirebirdCreditCloseoutSchema
{
    /// <summary>
    /// Each definition is NOT NULL with a default, which is what Validate requires for Required and
    /// HasDefault to pass once the column exists.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Columns =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["CC_SETTLEMENT_VERSION"] = "INTEGER DEFAULT 0 NOT NULL",
            ["CC_RATE_COUNT"] = "INTEGER DEFAULT 0 NOT NULL",
            ["CC_FEE_RATE"] = "NUMERIC(14,4) DEFAULT 0 NOT NULL",
            ["CC_COLLECTED"] = "NUMERIC(12,2) DEFAULT 0 NOT NULL",
            ["CC_REFUNDED"] = "NUMERIC(12,2) DEFAULT 0 NOT NULL",
            ["CC_PROCESSOR_FEE"] = "NUMERIC(12,2) DEFAULT 0 NOT NULL",
            ["CC_BANK_DEPOSIT"] = "NUMERIC(12,2) DEFAULT 0 NOT NULL",
            ["CC_RATE_DETAILS"] = "BLOB SUB_TYPE TEXT CHARACTER SET UTF8 DEFAULT '' NOT NULL"
        };

    public static void Validate(
        IReadOnlyList<FirebirdDestinationField> fields,
        bool allowMissing = false)
    {
        var known = fields.ToDictionary(x => x.Name);
        foreach (var name in Columns.Keys)
        {
            // With allowMissing, an absent column is skipped, but a column that is present must
            // still match exactly.
            if (allowMissing && !known.ContainsKey(name)) continue;
            if (!known.TryGetValue(name, out var field) || field.Computed ||
                !field.Required || !field.HasDefault)
                throw new CloseoutQueueApplyException(
                    "Prepare the credit settlement fields before sending this close. Its saved data remains queued.",
                    "CLOSE_OUT", name, "Schema");
            // Scale and precision only need to reach the minimum. For example, CC_FEE_RATE must
            // have scale 4 and precision of at least 14.
            var valid = name == "CC_RATE_DETAILS"
                ? field.Type == 261 && field.Subtype == 1
                : name is "CC_SETTLEMENT_VERSION" or "CC_RATE_COUNT"
                    ? field.Type == 8 && field.Scale == 0
                    : field.Type == 16 && field.Scale == (name == "CC_FEE_RATE" ? 4 : 2) &&
                        field.Precision >= (name == "CC_FEE_RATE" ? 14 : 12);
            if (!valid)
                throw new CloseoutQueueApplyException(
                    "The credit settlement field has an incompatible definition.",
                    "CLOSE_OUT", name, "Schema");
        }
    }

    public static SaleSqlInsert Adapt(
        SaleSqlInsert row,
        IReadOnlyList<FirebirdDestinationField> fields,
        params string[] identities)
    {
        if (row.Table == "CLOSE_OUT")
        {
            // A row without CC_SETTLEMENT_VERSION loses all eight columns from the field list, so
            // the insert omits them and the database defaults apply.
            if (row.Values.Any(x => x.Column == "CC_SETTLEMENT_VERSION"))
                Validate(fields);
            else
                fields = fields.Where(x => !Columns.ContainsKey(x.Name)).ToArray();
        }
        return FirebirdCompatibleInsert.Adapt(row, fields, identities);
    }

    public static async Task EnsureAsync(
        FbConnection db,
        CancellationToken cancellation)
    {
        // Concurrency with Wait blocks for up to 10 seconds on a lock conflict instead of failing
        // at once.
        var tx = db.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Concurrency |
                FbTransactionBehavior.Wait | FbTransactionBehavior.Write,
            WaitTimeout = TimeSpan.FromSeconds(10)
        });
        try
        {
            var fields = await FirebirdCompatibleInsert
                .ReadFieldsAsync(db, tx, "CLOSE_OUT", cancellation);
            // Missing settlement fields are accepted here; they are added below.
            Validate(fields, allowMissing: true);
            // Only the absent columns are added, so a rerun after success issues no ALTER
            // statements.
            foreach (var missing in Columns.Where(x =>
                fields.All(f => f.Name != x.Key)))
            {
                await using var command = new FbCommand(
                    $"ALTER TABLE CLOSE_OUT ADD {missing.Key} {missing.Value}",
                    db, tx) { CommandTimeout = 15 };
                await command.ExecuteNonQueryAsync(cancellation);
            }
            // Cancellation is checked before the commit. The commit itself gets
            // CancellationToken.None so that it is not interrupted partway.
            cancellation.ThrowIfCancellationRequested();
            await tx.CommitAsync(CancellationToken.None);
        }
        finally
        {
            // Disposing without a commit, after an exception or a cancellation, leaves none of the
            // ALTERs committed.
            await tx.DisposeAsync();
        }

        // A new transaction sees the committed metadata; every settlement
        // field is then checked once more.
        await using var inspection = db.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Read |
                FbTransactionBehavior.ReadCommitted |
                FbTransactionBehavior.RecVersion
        });
        // Without allowMissing, this pass fails if any column is still absent or was defined
        // differently from what was requested.
        Validate(await FirebirdCompatibleInsert
            .ReadFieldsAsync(db, inspection, "CLOSE_OUT", cancellation));
    }
}
