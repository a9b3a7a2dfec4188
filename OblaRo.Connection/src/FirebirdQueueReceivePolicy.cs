/*
 * Holds the database helpers for receiving queued rows into a Firebird table: classifying
 * row-level errors, setting or rolling back a per-row savepoint, reading catalog metadata, and
 * probing for matching rows. Row values go through Parameters, which binds them by position as
 * @p0, @p1 and so on, and this matches the WHERE text built in DuplicatePrimaryKey and CountExact.
 * UpgradeMarker first reads metadata in a throwaway transaction, then applies its schema changes
 * in a separate transaction.
 */
using FirebirdSql.Data.FirebirdClient;
namespace OblaRo.Connection;
/// <summary>Queue receive helpers with no operation clock or wire value.</summary>
internal static class FirebirdQueueReceivePolicy
{
    /// <summary>
    /// True only for non-transient errors whose five-character SQLSTATE is in class 22 (data
    /// exception) or 23 (integrity constraint violation); for example "23000" gives true, and
    /// "08006" or a null state gives false.
    /// </summary>
    internal static bool IsRowDataFailure(FbException error)
        => !error.IsTransient && error.SQLSTATE is { Length:5 } state && (state.StartsWith("22",StringComparison.Ordinal)||state.StartsWith("23",StringComparison.Ordinal));
    internal static async Task RowSavepoint(FbConnection db,FbTransaction tx,bool rollback,CancellationToken cancellation)
    {
        // The savepoint name is fixed, so a rollback returns to the latest FINANCIAL_ROW savepoint
        // set in this transaction.
        await using var c=new FbCommand(rollback?"ROLLBACK TO SAVEPOINT FINANCIAL_ROW":"SAVEPOINT FINANCIAL_ROW",db,tx){CommandTimeout=10};
        await c.ExecuteNonQueryAsync(cancellation);
    }
    internal static async Task<bool> TableExists(FbConnection db,FbTransaction tx,string table,CancellationToken cancellation)
    {
        await using var c=new FbCommand("SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME=@table",db,tx){CommandTimeout=10}; c.Parameters.Add("@table",FbDbType.VarChar,63).Value=table;
        // A count of exactly 1 means the name matched a stored relation name exactly.
        return Convert.ToInt32(await c.ExecuteScalarAsync(cancellation))==1;
    }
    internal static async Task<string[]> PrimaryKey(FbConnection db,FbTransaction tx,string table,CancellationToken cancellation)
    {
        // TRIM strips the catalog's padding so the names match columns ordinally, and ORDER BY
        // keeps the key in index-segment order; a table without a primary key gives an empty
        // array.
        await using var c=new FbCommand("SELECT TRIM(S.RDB$FIELD_NAME) FROM RDB$RELATION_CONSTRAINTS C\nJOIN RDB$INDEX_SEGMENTS S ON S.RDB$INDEX_NAME=C.RDB$INDEX_NAME\nWHERE C.RDB$RELATION_NAME=@table AND C.RDB$CONSTRAINT_TYPE='PRIMARY KEY'\nORDER BY S.RDB$FIELD_POSITION",db,tx){CommandTimeout=10}; c.Parameters.Add("@table",FbDbType.VarChar,63).Value=table;
        var keys=new List<string>();
        await using var r=await c.ExecuteReaderAsync(cancellation); while(await r.ReadAsync(cancellation))keys.Add(r.GetString(0));
        return keys.ToArray();
    }
    internal static async Task<bool> DuplicatePrimaryKey(FbConnection db,FbTransaction tx,SaleSqlInsert source,IReadOnlyList<FirebirdDestinationField> fields,string[] keys,CancellationToken cancellation)
    {
        // With no key columns, no duplicate can be found.
        if(keys.Length==0)return false;
        // Only the key columns of the row and of the destination fields are passed to Adapt, so
        // the probe binds just the key.
        var proven=FirebirdCompatibleInsert.Adapt(source with{Values=[.. source.Values.Where(x=>keys.Contains(x.Column,StringComparer.Ordinal))]},[.. fields.Where(x=>keys.Contains(x.Name,StringComparer.Ordinal))],keys);
        await using var c=new FbCommand("SELECT FIRST 1 1 FROM \""+source.Table+"\" WHERE "+string.Join(" AND ",proven.Values.Select((v,i)=>"\""+v.Column+"\"=@p"+i)),db,tx){CommandTimeout=10};
        Parameters(c,proven);
        // FIRST 1 1 yields a null scalar when no row matches.
        return await c.ExecuteScalarAsync(cancellation)!=null;
    }
    internal static async Task<int> CountExact(FbConnection db,FbTransaction tx,SaleSqlInsert row,CancellationToken cancellation)
    {
        // IS NOT DISTINCT FROM counts NULL as equal to NULL, so rows with null columns can still
        // match.
        await using var c=new FbCommand("SELECT COUNT(*) FROM \""+row.Table+"\" WHERE "+string.Join(" AND ",row.Values.Select((v,i)=>"\""+v.Column+"\" IS NOT DISTINCT FROM @p"+i)),db,tx){CommandTimeout=10};
        Parameters(c,row); return Convert.ToInt32(await c.ExecuteScalarAsync(cancellation));
    }
    internal static void Parameters(FbCommand c,SaleSqlInsert row)
    {
        // Size, precision and scale are set only when positive; otherwise the provider defaults
        // apply.
        for(int i=0;i<row.Values.Count;i++){var v=row.Values[i];var p=c.Parameters.Add("@p"+i,v.Type);if(v.Size>0)p.Size=v.Size;if(v.Precision>0){p.Precision=v.Precision;p.Scale=v.Scale;}p.Value=v.Value;}
    }
    /// <summary>Adds the report column and drops obsolete unique constraints; nothing is kept unless the whole change commits.</summary>
    internal static async Task UpgradeMarker(FbConnection db,string table,string[] obsoleteConstraints,CancellationToken cancellation)
    {
        // This read-only transaction only inspects metadata and is rolled back before any DDL
        // runs.
        await using var conversion=db.BeginTransaction(new FbTransactionOptions{TransactionBehavior=FbTransactionBehavior.Read|FbTransactionBehavior.ReadCommitted|FbTransactionBehavior.RecVersion});
        var fields=await FirebirdCompatibleInsert.ReadFieldsAsync(db,conversion,table,cancellation);
        var retained=new List<string>();
        foreach(var name in obsoleteConstraints)
        {
            await using var cmd=new FbCommand("SELECT COUNT(*) FROM RDB$RELATION_CONSTRAINTS WHERE RDB$RELATION_NAME=@table AND RDB$CONSTRAINT_NAME=@name AND RDB$CONSTRAINT_TYPE='UNIQUE'",db,conversion);
            cmd.Parameters.Add("@table",FbDbType.VarChar,63).Value=table;
            cmd.Parameters.Add("@name",FbDbType.VarChar,63).Value=name;
            // Only names that exist as UNIQUE constraints on this table are kept, so missing names
            // and other constraint types are skipped.
            if(Convert.ToInt32(await cmd.ExecuteScalarAsync(cancellation))==1)retained.Add(name);
        }
        await conversion.RollbackAsync(cancellation);
        await using(var apply=db.BeginTransaction())
        {
            // The column is added only when it is absent, so repeated runs do not fail.
            if(fields.All(x=>x.Name!="APPLY_REPORT")){await using var cmd=new FbCommand("ALTER TABLE "+table+" ADD APPLY_REPORT BLOB SUB_TYPE TEXT CHARACTER SET UTF8",db,apply);await cmd.ExecuteNonQueryAsync(cancellation);}
            foreach(var name in retained){await using var cmd=new FbCommand("ALTER TABLE "+table+" DROP CONSTRAINT "+name,db,apply);await cmd.ExecuteNonQueryAsync(cancellation);}
            cancellation.ThrowIfCancellationRequested();
            // Cancellation is checked just before the commit, and the commit itself is not
            // cancellable.
            await apply.CommitAsync(CancellationToken.None);
        }
    }
}
