using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.Sync;

// SETUP is the only baseline table whose shipped structure differs by profile.
// Some profiles lack this text column; larger versions include it. Add
// only this known stable column when SETUP data requires it.
internal static class SyncSetupSchema
{
    internal const string InvoiceField = "INVOICE_CLOUD_KEY";

    /// <summary>
    /// Any other table, a DELETE, or a SETUP payload without the invoice tag returns without
    /// opening a transaction.
    /// </summary>
    internal static async Task EnsureAsync(FbConnection connection, string table, string action, string payload, CancellationToken ct)
    {
        if (table != "SETUP" || action is not ("INSERT" or "UPDATE") ||
            !SyncLegacyPayload.Tags(payload).ContainsKey(InvoiceField)) return;
        // Use an independent transaction for reading schema and creating the
        // field. A failure still rolls back this transaction; it must never be
        // recorded as if the complete origin operation had committed.
        await using var tx = SyncFirebird.Transaction(connection);
        // The column check and the ALTER run in one transaction, so a repeat call finds the column
        // and does nothing.
        if (!((await SyncFirebird.ColumnsAsync(connection, tx, table, ct)).Any(c => c.Name == InvoiceField)))
            await using (var ddl = SyncFirebird.Command(connection, tx, "ALTER TABLE SETUP ADD INVOICE_CLOUD_KEY " +
                "BLOB SUB_TYPE TEXT DEFAULT ''")) await ddl.ExecuteNonQueryAsync(ct);
        // The commit makes the new column visible to the separate transaction that replays the
        // SETUP operation.
        await tx.CommitAsync(ct);
    }
}
