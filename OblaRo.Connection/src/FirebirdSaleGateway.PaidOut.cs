/*
 * Finds active vendors or departments whose description starts with a search prefix, for choosing
 * the party of a paid-out. The flag picks the table, the condition from CatalogArchive.Active is
 * added to the WHERE clause, and at most 80 matches come back ordered by description and then ID.
 */
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway
{
    public async Task<IReadOnlyList<PaidOutParty>> FindPaidOutPartiesAsync(
        bool vendors, string prefix, CancellationToken cancellation = default)
    {
        // The length check counts the untrimmed text, so it also keeps the value within the
        // 64-character parameter below.
        if (prefix.Length > 64)
        {
            throw new System.ArgumentException("Use at most 64 search characters.");
        }
        await using var db = NewConnection(main);
        await db.OpenAsync(cancellation);
        await using var tx = db.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.ReadCommitted
                | FbTransactionBehavior.RecVersion | FbTransactionBehavior.Read
        });
        var table = vendors ? "VENDOR" : "DPTO";
        var active = await CatalogArchive.Active(
            db, tx, vendors ? "VENDOR" : "DPTO", "", cancellation);
        await using var command = new FbCommand(
            $"SELECT FIRST 80 ID,DESCRIP FROM {table} " +
            $"WHERE UPPER(DESCRIP) STARTING WITH @prefix AND {active} ORDER BY DESCRIP,ID",
            db, tx)
        { CommandTimeout = 5 };
        // The trimmed prefix is upper-cased to match UPPER(DESCRIP), so " ab" finds "Abc Supply".
        command.Parameters.Add("@prefix", FbDbType.VarChar, 64).Value =
            prefix.Trim().ToUpperInvariant();
        var result = new List<PaidOutParty>();
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        while (await reader.ReadAsync(cancellation))
        {
            result.Add(new PaidOutParty(reader.GetInt32(0), reader.GetString(1).Trim()));
        }
        return result;
    }
}
