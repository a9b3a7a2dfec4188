/*
 * Opens a short-lived Firebird connection to prove that an address and credentials work, and
 * reports how many user tables, excluding system relations and views, the catalog lists. It tries
 * the UTF8 character set first. If the server raises a Firebird error on that attempt, it retries
 * once with WIN1252. A Firebird error on the second attempt ends the loop and becomes one
 * IOException with a generic message. A static constructor registers the code-page encodings
 * before any connection is built.
 */
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed class FirebirdCatalogProbe : IFirebirdProbe
{
    static FirebirdCatalogProbe()
    {
        // WIN1252 is not among the encodings built into .NET Core, so without this registration
        // the WIN1252 attempt could fail to encode or decode text.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public async Task<string> VerifyAsync(FirebirdAddress address, string user, string password, CancellationToken cancellation)
    {
        address.Validate();
        foreach (var characterSet in new[] { "UTF8", "WIN1252" })
        {
            // Pooling is off, so each attempt opens a fresh connection. Both the connect and the
            // command give up after five seconds.
            var builder = new FbConnectionStringBuilder
            {
                DataSource = address.Host,
                Port = address.Port,
                Database = address.Database,
                UserID = user.Trim(),
                Password = password,
                Dialect = 3,
                Charset = characterSet,
                ServerType = FbServerType.Default,
                ConnectionTimeout = 5,
                Pooling = false
            };
            await using var connection = new FbConnection(builder.ConnectionString);
            try
            {
                await connection.OpenAsync(cancellation);
                // A read-only, read-committed, no-wait transaction keeps the probe from queueing
                // behind locks, and it is rolled back once the count is read.
                await using var transaction = connection.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion | FbTransactionBehavior.Read | FbTransactionBehavior.NoWait });
                await using var command = new FbCommand("SELECT COUNT(*) FROM RDB$RELATIONS WHERE COALESCE(RDB$SYSTEM_FLAG,0)=0 AND RDB$VIEW_BLR IS NULL", connection, transaction)
                {
                    CommandTimeout = 5
                };
                var count = Convert.ToInt32(await command.ExecuteScalarAsync(cancellation));
                await transaction.RollbackAsync(cancellation);
                return $"Connected · catalog accessible: {count} table(s) · {characterSet}";
            }
            catch (FbException) when (characterSet == "UTF8")
            {
                // Retry the legacy Windows-1252 declared character set below.
            }
            catch (FbException)
            {
                break;
            }
        }

        // Reached only after the WIN1252 attempt has failed. Exceptions other than FbException,
        // such as cancellation, propagate instead of arriving here.
        throw new IOException("Unavailable. Check server, port, database path, credentials and character set.");
    }
}
