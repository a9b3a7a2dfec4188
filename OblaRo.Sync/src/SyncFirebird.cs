/*
 * Builds Firebird connections, transactions and commands with fixed timeouts, and supplies the
 * checks the synchronization code applies to database identity, SQL names, the local position and
 * table layouts. Connection turns a configured target into a non-pooled connection string,
 * Transaction opens a read-committed transaction that can reserve up to two tables, and Command
 * attaches a timeout. Identifier and Quote screen table and field names that are placed into SQL
 * text, and ColumnsAsync passes its table name and every returned field name through Identifier. A
 * failed check raises SyncReviewException.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Sync;

internal static class SyncFirebird
{
    /// <summary>
    /// The code-pages provider lets the client encode and decode single-byte character sets that
    /// .NET does not include by default; it is registered before any member of this class runs.
    /// </summary>
    static SyncFirebird() => System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

    internal static FbConnection Connection(SyncRuntimeConfiguration configuration, string target)
    {
        var address = configuration.Address(target); address.Validate();
        // Dialect 3, no pooling and a five-second connect timeout apply to every target, and the
        // character set comes from configuration.
        var builder = new FbConnectionStringBuilder
        {
            DataSource = address.Host, Port = address.Port, Database = address.Database,
            UserID = configuration.User, Password = configuration.Password,
            Charset = configuration.DataCharset,
            Dialect = 3, ServerType = FbServerType.Default, Pooling = false, ConnectionTimeout = 5,
            // Database triggers are suppressed only for the replica and log
            // server targets, and only when configured.
            NoDatabaseTriggers = configuration.SuppressSourceDatabaseTriggers &&
                (target is "RDB" or "LOGSERVER")
        };
        return new FbConnection(builder.ToString());
    }

    internal static FbTransaction Transaction(FbConnection connection, bool write = true, string? reservedTable = null,
        string? additionalTable = null)
    {
        // With record versions, read-committed reads see the latest committed value without
        // waiting on uncommitted changes, and Wait makes lock conflicts wait up to WaitTimeout
        // instead of failing at once.
        var options = new FbTransactionOptions { TransactionBehavior =
            (write ? FbTransactionBehavior.Write : FbTransactionBehavior.Read) | FbTransactionBehavior.ReadCommitted |
            FbTransactionBehavior.RecVersion | FbTransactionBehavior.Wait,
            // Lock waits are bounded so a stalled peer cannot hold an
            // operation indefinitely.
            WaitTimeout = TimeSpan.FromSeconds(5) };
        // Reserved tables are locked in protected mode when the transaction starts, in write or
        // read mode to match the transaction, which keeps other writers off them until it ends.
        if (reservedTable is not null) options.LockTables = new Dictionary<string, FbTransactionBehavior>
            { [reservedTable] = (write ? FbTransactionBehavior.LockWrite : FbTransactionBehavior.LockRead) | FbTransactionBehavior.Protected };
        // additionalTable joins the same lock map as reservedTable and gets the same mode.
        if (additionalTable is not null) options.LockTables[additionalTable] = (write ? FbTransactionBehavior.LockWrite : FbTransactionBehavior.LockRead) | FbTransactionBehavior.Protected;
        return connection.BeginTransaction(options);
    }

    internal static FbCommand Command(FbConnection connection, FbTransaction transaction, string sql) =>
        new(sql, connection, transaction) { CommandTimeout = 15 };

    /// <summary>
    /// Host and database are trimmed and upper-cased before hashing, so " srv " and "SRV" with the
    /// same port and path give the same identity. The newline separators keep adjacent fields from
    /// running together.
    /// </summary>
    internal static string Identity(FirebirdAddress address) => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(address.Host.Trim().ToUpperInvariant() + "\n" +
            address.Port.ToString(CultureInfo.InvariantCulture) + "\n" +
            address.Database.Trim().ToUpperInvariant())));
    internal static string Identifier(string value)
    {
        string text=value.Trim().ToUpperInvariant();
        // Example: " order_lines " becomes ORDER_LINES, while "2X", "A-B" or a 64-character name
        // throws. Every character must be an ASCII upper-case letter, digit or underscore, so the
        // first character is in effect an ASCII letter.
        if(text.Length is < 1 or > 63 || !char.IsLetter(text[0]) || text.Any(c=>!(char.IsAsciiLetterUpper(c)||char.IsAsciiDigit(c)||c=='_')))
            throw new SyncReviewException("The synchronization record contains an unsupported table or field name.");
        return text;
    }
    /// <summary>
    /// Validation and upper-casing happen before quoting, so the quoted form matches how Firebird
    /// stores unquoted names, and no quote character can appear inside it.
    /// </summary>
    internal static string Quote(string identifier) => $"\"{Identifier(identifier)}\"";

    internal static async Task<long> MarkerAsync(FbConnection connection, FbTransaction transaction,
        CancellationToken cancellation)
    {
        await using var command = Command(connection, transaction, "SELECT RECNO FROM LOGSERVER");
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        // A missing row or a null RECNO means the replica has no position.
        if (!await reader.ReadAsync(cancellation) || reader.IsDBNull(0))
            throw new SyncReviewException("The local replica has no synchronization position. Initialize or restore the replica before continuing.");
        var marker = Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture);
        // Singleton shape is verified at the database rather than assumed by
        // application code.
        if (marker < 0 || await reader.ReadAsync(cancellation))
            throw new SyncReviewException("The local synchronization position is invalid or has more than one row.");
        return marker;
    }

    internal static async Task<IReadOnlyList<SyncColumn>> ColumnsAsync(FbConnection connection, FbTransaction transaction,
        string table, CancellationToken cancellation)
    {
        // System tables store names in upper case, so the lookup must use the normalized name.
        table=Identifier(table);
        // Returns one row per field of a user table, never a system table or view, in declared
        // field order. Nullability and default come from the table field, with its domain as
        // fallback, and collation id 0 applies when neither sets one.
        await using var command = Command(connection, transaction, """
            SELECT TRIM(rf.RDB$FIELD_NAME), f.RDB$FIELD_TYPE, COALESCE(f.RDB$FIELD_SUB_TYPE,0),
              COALESCE(f.RDB$FIELD_SCALE,0), COALESCE(f.RDB$FIELD_PRECISION,0),
              COALESCE(f.RDB$CHARACTER_LENGTH,f.RDB$FIELD_LENGTH),
              COALESCE(rf.RDB$NULL_FLAG,f.RDB$NULL_FLAG,0), f.RDB$COMPUTED_BLR,
              COALESCE(rf.RDB$DEFAULT_SOURCE,f.RDB$DEFAULT_SOURCE),
              TRIM(cs.RDB$CHARACTER_SET_NAME), TRIM(coll.RDB$COLLATION_NAME), f.RDB$VALIDATION_BLR, f.RDB$DIMENSIONS
            FROM RDB$RELATIONS r
            JOIN RDB$RELATION_FIELDS rf ON rf.RDB$RELATION_NAME=r.RDB$RELATION_NAME
            JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=rf.RDB$FIELD_SOURCE
            LEFT JOIN RDB$CHARACTER_SETS cs ON cs.RDB$CHARACTER_SET_ID=f.RDB$CHARACTER_SET_ID
            LEFT JOIN RDB$COLLATIONS coll ON coll.RDB$CHARACTER_SET_ID=f.RDB$CHARACTER_SET_ID
              AND coll.RDB$COLLATION_ID=COALESCE(rf.RDB$COLLATION_ID,f.RDB$COLLATION_ID,0)
            WHERE r.RDB$RELATION_NAME=@table AND COALESCE(r.RDB$SYSTEM_FLAG,0)=0 AND r.RDB$VIEW_BLR IS NULL
            ORDER BY rf.RDB$FIELD_POSITION
            """);
        command.Parameters.Add("@table", FbDbType.VarChar, 63).Value=table;
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        var columns=new List<SyncColumn>();
        while (await reader.ReadAsync(cancellation))
        {
            // At most 1024 fields are accepted; the 1025th row throws.
            if(columns.Count >=1024)
                throw new SyncReviewException("The synchronization table has too many fields.");
            // Field names are validated like table names, and scale is stored as its absolute
            // value. The computed and validation flags depend on whether their BLR is present, and
            // a field counts as an array when its dimensions exceed zero.
            columns.Add(new SyncColumn(Identifier(reader.GetString(0)),
                Convert.ToInt32(reader.GetValue(1)), Convert.ToInt32(reader.GetValue(2)),
                Math.Abs(Convert.ToInt32(reader.GetValue(3))), Convert.ToInt32(reader.GetValue(4)),
                Convert.ToInt32(reader.GetValue(5)), Convert.ToInt32(reader.GetValue(6)) != 0,
                !reader.IsDBNull(7), reader.IsDBNull(8)?null:reader.GetString(8),
                reader.IsDBNull(9)?null:reader.GetString(9), reader.IsDBNull(10)?null:reader.GetString(10),
                !reader.IsDBNull(11), !reader.IsDBNull(12) && Convert.ToInt32(reader.GetValue(12))>0));
        }
        // No rows means the table is absent or is a system table or view; the exception carries
        // the table name.
        if(columns.Count==0) throw new SyncReviewException("A synchronization table is missing from the destination schema."){Table=table};
        return columns;
    }
}
