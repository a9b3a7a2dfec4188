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
        // Only 1 to 17 ASCII digits reach the database, matching the 17-character parameter below.
        if (string.IsNullOrEmpty(code) || code.Length > 17 || code.Any(c => c < '0' || c > '9')) return null;
        var found = await employees.FindAsync(code, cancellation);
        // No match and more than one match both yield null, so a shared code signs no one in.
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
        await using var tx = db.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion | FbTransactionBehavior.Read | FbTransactionBehavior.NoWait });
        var active = await CatalogArchive.Active(db, tx, "EMPLOYEE", "", cancellation);
        // FIRST 2 is enough to tell one match from a duplicate. The second test strips leading
        // zeroes on both sides, so "007" matches a stored "7".
        await using var command = new FbCommand(
            "SELECT FIRST 2 ID, DESCRIP, OCCUPATION FROM EMPLOYEE WHERE (TRIM(PWD) = @code OR TRIM(LEADING '0' FROM TRIM(PWD)) = TRIM(LEADING '0' FROM @code)) AND POS = 1 AND " + active, db, tx)
        { CommandTimeout = 5 };
        // The code is passed as a parameter; only the active-row filter is joined into the SQL
        // text.
        command.Parameters.Add("@code", FbDbType.VarChar, 17).Value = code;
        var found = new List<CashierIdentity>();
        await using (var reader = await command.ExecuteReaderAsync(cancellation))
        {
            while (await reader.ReadAsync(cancellation))
                found.Add(new CashierIdentity(reader.GetInt32(0), reader.GetString(1).Trim(),
                    reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2))));
        }
        // The transaction only reads, so it is rolled back instead of committed.
        await tx.RollbackAsync(cancellation);
        return found;
        }
        catch (FbException)
        {
            // Every Firebird error, not just a failed connection, surfaces as this IOException,
            // and the driver's details are not passed on.
            throw new IOException("Employee sign-in could not connect to the server. Check Connection settings.");
        }
    }
}
