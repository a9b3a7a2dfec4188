/*
 * Writes a validated picture into ITEM_IMAGE under its name, either inserting a new row or
 * replacing the bytes of the existing one. A single transaction holds a protected write lock on
 * ITEM_IMAGE while the cashier session is checked, the directory is read, the name is looked up
 * and the row is written, so no other transaction can write that table in between. A throw before
 * the commit leaves the write uncommitted.
 */
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway :
    IAccountPaymentGateway,
    ICatalogItemGateway,
    ICommercialCloseGateway,
    ICommercialSaleGateway,
    ICommercialRecoveryGateway,
    ILegacyNamedOrderGateway,
    IPaidOutGateway,
    IStationMaintenanceGateway
{
    async Task<CatalogItemImageSaved> SaveCatalogImageBytesAsync(string name, byte[] bytes, string directory, int station, int cashier, CancellationToken cancellation)
    {
        // The call is refused unless the gateway is online and both station and cashier are
        // positive, and this check runs before any connection is opened.
        if (!Online || station <= 0 || cashier <= 0)
            throw new InvalidOperationException("Use the original authorized online Items session.");

        CatalogItemImageRules.ValidateBytes(name, bytes);
        await using var connection = NewConnection(main);
        await connection.OpenAsync(cancellation);
        // The transaction waits up to five seconds for locks rather than failing at once, and the
        // table lock reserves ITEM_IMAGE for writing.
        await using var transaction = connection.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion | FbTransactionBehavior.Wait,
            WaitTimeout = TimeSpan.FromSeconds(5),
            LockTables = new Dictionary<string, FbTransactionBehavior>
            {
                ["ITEM_IMAGE"] = FbTransactionBehavior.LockWrite | FbTransactionBehavior.Protected
            }
        });
        await ValidateCatalogImageSessionAsync(connection, transaction, station, cashier, cancellation);
        await ReadCatalogImageDirectoryAsync(connection, transaction, directory, cancellation);
        bool creating;
        // FIRST 2 is enough to tell apart no row (insert), one row (update), or more than one row
        // (abort).
        await using (var exists = new FbCommand("SELECT FIRST 2 NAMEFILE FROM ITEM_IMAGE WHERE NAMEFILE=@name", connection, transaction))
        {
            exists.CommandTimeout = 5;
            exists.Parameters.Add("@name", FbDbType.VarChar, 25).Value = name;
            await using var reader = await exists.ExecuteReaderAsync(cancellation);
            creating = !await reader.ReadAsync(cancellation);
            if (!creating && await reader.ReadAsync(cancellation))
                throw new InvalidOperationException("This picture name is duplicated in the catalog. Review ITEM_IMAGE before selecting it.");
        }
        await using (var save = new FbCommand(
            creating
                ? "INSERT INTO ITEM_IMAGE (NAMEFILE,BINARY_IMG) VALUES (@name,@image)"
                : "UPDATE ITEM_IMAGE SET BINARY_IMG=@image WHERE NAMEFILE=@name",
            connection,
            transaction))
        {
            save.CommandTimeout = 5;
            save.Parameters.Add("@name", FbDbType.VarChar, 25).Value = name;
            save.Parameters.Add("@image", FbDbType.Binary).Value = bytes;
            // An insert or update that touches anything other than exactly one row aborts before
            // the commit.
            if (await ExecuteCatalogWriteAsync(save, cancellation) != 1)
                throw new InvalidOperationException("The catalog did not accept exactly one picture.");
            // Cancellation is checked one last time here, and the commit gets no token so it is
            // not interrupted once it has started.
            cancellation.ThrowIfCancellationRequested();
            await transaction.CommitAsync(CancellationToken.None);
            // The flag reports whether a new row was created.
            return new(name, creating);
        }
    }
}
