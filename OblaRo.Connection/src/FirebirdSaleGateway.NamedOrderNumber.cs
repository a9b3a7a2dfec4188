/*
 * Reserves the next number from the ORDERS counter in SEQ for a new named order, but only after
 * checking that the counter is consistent with the orders already stored in NTABLE. The name is
 * normalised, and RequireNewOrderName runs first inside the same transaction. The counter is then
 * read, compared against the highest SERVICE=7 order, and advanced through AUTOSEQ, all under one
 * locked transaction. The number is returned only if AUTOSEQ hands back exactly the value after
 * the one read.
 */
using System.Data;
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway :
    ICommercialSaleGateway,
    IAccountPaymentGateway,
    IPaidOutGateway,
    IStationMaintenanceGateway,
    ICommercialCloseGateway,
    ICommercialRecoveryGateway,
    ICatalogItemGateway,
    ILegacyNamedOrderGateway
{
    public async Task<int> ReserveNamedOrderNumberAsync(string name,
        CancellationToken cancellation)
    {
        name = NamedOrderRules.Name(name);
        FirebirdAddress address = NamedOrderAddress();
        try {
            await using var connection = NewConnection(address);
            await connection.OpenAsync(cancellation);
            // Protected table reservations take effect at transaction start, so other transactions
            // cannot change SEQ or NTABLE between the read, the comparison and the increment. A
            // lock conflict waits up to five seconds.
            var options = new FbTransactionOptions {
                TransactionBehavior = FbTransactionBehavior.Write |
                    FbTransactionBehavior.Wait |
                    FbTransactionBehavior.ReadCommitted |
                    FbTransactionBehavior.RecVersion,
                WaitTimeout = TimeSpan.FromSeconds(5),
                LockTables = new Dictionary<string, FbTransactionBehavior> {
                    ["SEQ"] = FbTransactionBehavior.LockWrite | FbTransactionBehavior.Protected,
                    ["NTABLE"] = FbTransactionBehavior.LockRead | FbTransactionBehavior.Protected
                }
            };
            await using var transaction = connection.BeginTransaction(options);
            await RequireNewOrderName(connection, transaction, name, cancellation);

            int allocated;
            await using (var staleCommand = new FbCommand(
                "SELECT FIRST 2 ORDERS FROM SEQ", connection, transaction)) {
                staleCommand.CommandTimeout = 5;
                await using (FbDataReader staleReader =
                    await staleCommand.ExecuteReaderAsync(cancellation)) {
                    if (!await staleReader.ReadAsync(cancellation) ||
                        staleReader.IsDBNull(0))
                        throw new InvalidDataException("The original order sequence is missing.");
                    allocated = Convert.ToInt32(staleReader.GetValue(0),
                        CultureInfo.InvariantCulture);
                    // int.MaxValue is excluded so that allocated + 1 cannot overflow.
                    if (allocated is < 0 or int.MaxValue ||
                        await staleReader.ReadAsync(cancellation))
                        throw new InvalidDataException("The original order sequence is invalid.");
                }
            }

            await using (var maximumCommand = new FbCommand(
                "SELECT MAX(ORDERS) FROM NTABLE WHERE SERVICE=7", connection, transaction)) {
                maximumCommand.CommandTimeout = 5;
                object? maximum = await maximumCommand.ExecuteScalarAsync(cancellation);
                // For example, a counter of 41 with a highest order of 43 throws, because the next
                // number would collide with an existing order. A highest order of 41 passes, as
                // does an empty table, where MAX returns NULL.
                if (maximum is not null && maximum is not DBNull &&
                    Convert.ToInt32(maximum, CultureInfo.InvariantCulture) > allocated)
                    throw new InvalidDataException(
                        "The original order sequence is behind an existing order. Correct its configured counter before creating another order.");
            }

            await using (var allocateCommand = new FbCommand(
                "EXECUTE PROCEDURE AUTOSEQ('ORDERS')", connection, transaction)) {
                allocateCommand.CommandTimeout = 5;
                object? allocatedValue = await allocateCommand.ExecuteScalarAsync(cancellation);
                int returned = Convert.ToInt32(allocatedValue, CultureInfo.InvariantCulture);
                // With a counter of 41, AUTOSEQ must return 42. Any other value means the counter
                // moved unexpectedly, and the transaction is left uncommitted.
                if (returned != allocated + 1)
                    throw new InvalidDataException(
                        "The original order sequence returned an unexpected number.");

                cancellation.ThrowIfCancellationRequested();
                // Cancellation is checked just before the commit, and the commit itself ignores
                // the token, so a late cancellation cannot interrupt it partway.
                await transaction.CommitAsync(CancellationToken.None);
                return returned;
            }
        } catch (Exception exception) when (NamedOrderTransportFailure(exception)) {
            throw new NamedOrderConnectionException("Connection failed.");
        }
    }
}
