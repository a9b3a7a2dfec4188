/*
 * Checks cashier sign-in codes against the Firebird EMPLOYEE table and restores POS access when no
 * employee can sign in. EmployeeSignIn screens the code and passes it to an IEmployeeLookup.
 * FirebirdEmployeeLookup runs the matching query. FirebirdEmployeeBootstrap reports whether the
 * table is empty or lacks active POS employees, and can create or reuse a USER row. Each method
 * opens its own unpooled connection and transaction. Read-only transactions are rolled back, and
 * Firebird errors are rethrown as IOException.
 */
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;
using System.Data;

namespace OblaRo.Connection;

/// <summary>
/// Resolve a numeric cashier code through EMPLOYEE.PWD. Leading zeroes are
/// insignificant. A duplicate match is rejected, and the code is absent from
/// the returned identity.
/// </summary>
public sealed class EmployeeSignIn(IEmployeeLookup employees)
{
    public async Task<CashierIdentity?> AuthenticateAsync(string code, CancellationToken cancellation = default)
    {
        // Rejects null or empty codes, codes longer than 17 characters, and any character outside
        // ASCII 0 to 9, without querying. The 17-character limit matches the query parameter size.
        if (string.IsNullOrEmpty(code) || code.Length > 17 || code.Any(c => c < '0' || c > '9')) return null;
        var found = await employees.FindAsync(code, cancellation);
        // The lookup returns at most two rows. Two rows mean a duplicate, and both zero and two
        // give null.
        return found.Count == 1 ? found[0] : null;
    }
}

/// <summary>
/// Looks up active POS employees in Firebird by their sign-in code.
/// </summary>
public sealed class FirebirdEmployeeLookup(FirebirdAddress address, FirebirdSessionCredentials credentials) : IEmployeeLookup
{
    public async Task<IReadOnlyList<CashierIdentity>> FindAsync(string code, CancellationToken cancellation)
    {
        address.Validate();
        // Pooling is off, so every sign-in opens and closes a fresh connection with a 5-second
        // timeout.
        var builder = new FbConnectionStringBuilder
        {
            DataSource = address.Host, Port = address.Port, Database = address.Database,
            UserID = credentials.User, Password = credentials.Password, Dialect = 3, Charset = "NONE",
            ServerType = FbServerType.Default, ConnectionTimeout = 5, Pooling = false,
        };
        try
        {
        await using var db = new FbConnection(builder.ConnectionString);
        await db.OpenAsync(cancellation);
        // A read-only, read-committed transaction that fails at once instead of waiting on locks.
        await using var tx = db.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion | FbTransactionBehavior.Read | FbTransactionBehavior.NoWait });
        var active = await CatalogArchive.Active(db, tx, "EMPLOYEE", "", cancellation);
        // FIRST 2 is enough to detect a duplicate. A code matches when it equals the trimmed PWD
        // exactly, or when both are equal after leading zeros are stripped. For example, a stored
        // "0042" matches a typed "42". Rows whose PWD is blank never match. The condition returned
        // by CatalogArchive.Active is appended to the filter.
        await using var command = new FbCommand(
            "SELECT FIRST 2 ID, DESCRIP, OCCUPATION FROM EMPLOYEE WHERE TRIM(PWD) <> '' AND (TRIM(PWD) = @code OR TRIM(LEADING '0' FROM TRIM(PWD)) = TRIM(LEADING '0' FROM @code)) AND POS = 1 AND " + active, db, tx)
        { CommandTimeout = 5 };
        command.Parameters.Add("@code", FbDbType.VarChar, 17).Value = code;
        var found = new List<CashierIdentity>();
        await using (var reader = await command.ExecuteReaderAsync(cancellation))
        {
            while (await reader.ReadAsync(cancellation))
                found.Add(new CashierIdentity(reader.GetInt32(0), reader.GetString(1).Trim(),
                    reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2))));
        }
        // Nothing was written, so the transaction is rolled back.
        await tx.RollbackAsync(cancellation);
        return found;
        }
        catch (FbException)
        {
            throw new IOException("Employee sign-in could not connect to the server. Check Connection settings.");
        }
    }
}

/// <summary>
/// Employee access at sign-in when no employee can enter the POS: whether the table is empty or no
/// active employee has POS access, and the repair that gives the employee USER (key 123) POS and
/// Back Office access. Existing employee rows are never deleted.
/// </summary>
public sealed class FirebirdEmployeeBootstrap(FirebirdAddress address, FirebirdSessionCredentials credentials)
{
    private const string DefaultName = "USER";
    private const string DefaultKey = "123";

    /// <summary>
    /// Counts every row, without the active-row filter.
    /// </summary>
    public async Task<bool> IsEmptyAsync(CancellationToken cancellation)
    {
        await using var db = await OpenAsync(cancellation);
        await using var tx = db.BeginTransaction(ReadOnly);
        await using var command = new FbCommand("SELECT COUNT(*) FROM EMPLOYEE", db, tx) { CommandTimeout = 5 };
        var count = Convert.ToInt32(await command.ExecuteScalarAsync(cancellation));
        await tx.RollbackAsync(cancellation);
        return count == 0;
    }

    /// <summary>
    /// True when no row with POS = 1 passes the active-row condition.
    /// </summary>
    public async Task<bool> NeedsAccessRecoveryAsync(CancellationToken cancellation)
    {
        await using var db = await OpenAsync(cancellation);
        await using var tx = db.BeginTransaction(ReadOnly);
        var missing = await CountPosEmployees(db, tx, cancellation) == 0;
        await tx.RollbackAsync(cancellation);
        return missing;
    }

    /// <summary>
    /// Gives USER the key 123 with POS and Back Office access (an existing USER row is reused,
    /// otherwise one is added), in one transaction that first rechecks that no active employee has
    /// POS access. Null when one has meanwhile, and then nothing is changed.
    /// </summary>
    public async Task<CashierIdentity?> CreateDefaultAsync(CancellationToken cancellation)
    {
        await using var db = await OpenAsync(cancellation);
        // Reserves EMPLOYEE for protected writing. No other transaction can change it between the
        // recheck and the commit. A concurrent caller waits up to 5 seconds for the lock.
        await using var tx = db.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.Wait
                | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion,
            WaitTimeout = TimeSpan.FromSeconds(5),
            LockTables = new Dictionary<string, FbTransactionBehavior>
            {
                ["EMPLOYEE"] = FbTransactionBehavior.Protected | FbTransactionBehavior.LockWrite,
            },
        });
        // Rechecks under the lock. If another employee gained POS access meanwhile, the method
        // rolls back and returns null.
        if (await CountPosEmployees(db, tx, cancellation) != 0)
        {
            await tx.RollbackAsync(cancellation);
            return null;
        }
        // When CatalogArchive.Enabled is true, the update also sets DELETED = 0, so a reused row
        // becomes active again.
        var archived = await CatalogArchive.Enabled(db, tx, "EMPLOYEE", cancellation);
        int? id = null;
        // The name match ignores case and surrounding spaces, so " user " matches. The lowest
        // matching ID wins.
        await using (var find = new FbCommand("SELECT FIRST 1 ID FROM EMPLOYEE WHERE UPPER(TRIM(DESCRIP)) = @name ORDER BY ID", db, tx) { CommandTimeout = 5 })
        {
            find.Parameters.Add("@name", FbDbType.VarChar, 60).Value = DefaultName;
            if (await find.ExecuteScalarAsync(cancellation) is { } found and not DBNull) id = Convert.ToInt32(found);
        }
        if (id is { } existing)
        {
            await using var update = new FbCommand("UPDATE EMPLOYEE SET PWD = @key, POS = 1, BACKOFFICE = 1" +
                (archived ? ", DELETED = 0" : "") + " WHERE ID = @id", db, tx) { CommandTimeout = 5 };
            update.Parameters.Add("@key", FbDbType.VarChar, 20).Value = DefaultKey;
            update.Parameters.Add("@id", FbDbType.Integer).Value = existing;
            await update.ExecuteNonQueryAsync(cancellation);
        }
        else
        {
            // The new ID is the highest ID plus one. For example, IDs 1, 2 and 7 give 8, and an
            // empty table gives 1. The table lock keeps MAX stable until the insert.
            await using (var next = new FbCommand("SELECT COALESCE(MAX(ID), 0) + 1 FROM EMPLOYEE", db, tx) { CommandTimeout = 5 })
                id = Convert.ToInt32(await next.ExecuteScalarAsync(cancellation));
            await using var insert = new FbCommand("INSERT INTO EMPLOYEE (ID, DESCRIP, PWD, POS, BACKOFFICE) VALUES (@id, @name, @key, 1, 1)", db, tx) { CommandTimeout = 5 };
            insert.Parameters.Add("@id", FbDbType.Integer).Value = id.Value;
            insert.Parameters.Add("@name", FbDbType.VarChar, 60).Value = DefaultName;
            insert.Parameters.Add("@key", FbDbType.VarChar, 20).Value = DefaultKey;
            await insert.ExecuteNonQueryAsync(cancellation);
        }
        await tx.CommitAsync(cancellation);
        // Always returns the name USER and occupation 0, even when a reused row stores another
        // spelling or occupation.
        return new CashierIdentity(id!.Value, DefaultName, 0);
    }

    /// <summary>
    /// A new options object is built on each use.
    /// </summary>
    private static FbTransactionOptions ReadOnly => new()
    {
        TransactionBehavior = FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion
            | FbTransactionBehavior.Read | FbTransactionBehavior.NoWait
    };

    private static async Task<int> CountPosEmployees(FbConnection db, FbTransaction tx, CancellationToken cancellation)
    {
        var active = await CatalogArchive.Active(db, tx, "EMPLOYEE", "", cancellation);
        await using var command = new FbCommand("SELECT COUNT(*) FROM EMPLOYEE WHERE POS = 1 AND " + active, db, tx) { CommandTimeout = 5 };
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellation));
    }

    /// <summary>
    /// Disposes the connection if opening it fails. On success, the caller owns the open connection
    /// and must dispose it.
    /// </summary>
    private async Task<FbConnection> OpenAsync(CancellationToken cancellation)
    {
        address.Validate();
        var db = new FbConnection(new FbConnectionStringBuilder
        {
            DataSource = address.Host, Port = address.Port, Database = address.Database,
            UserID = credentials.User, Password = credentials.Password, Dialect = 3, Charset = "NONE",
            ServerType = FbServerType.Default, ConnectionTimeout = 5, Pooling = false,
        }.ConnectionString);
        try { await db.OpenAsync(cancellation); }
        catch (FbException)
        {
            await db.DisposeAsync();
            throw new IOException("Employee access could not be checked on the server. Check Connection settings.");
        }
        return db;
    }
}
