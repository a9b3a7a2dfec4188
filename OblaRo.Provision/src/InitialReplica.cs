/*
 * Checks a register's station against the server and, in catalog seeding mode, builds the
 * register's local replica from the server. ValidateRemoteAsync opens the server's DATABLANK.FDB
 * in a short read-only transaction and requires exactly one STATION row for the request's station.
 * SeedAsync runs that check first. It then writes a temporary MSI.DAT beside the staged main
 * database and gives the parsed installation to the replica bootstrap. Finally it points
 * SETUP.IMAGE_PATH at the installation's JPG folder and stores the bootstrap's head on the paths.
 * The temporary MSI.DAT is deleted whether seeding succeeds or fails.
 */
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.Provision;

public static class InitialReplica
{
    public static async Task ValidateRemoteAsync(
        ProvisionRequest request,
        CancellationToken cancellation = default)
    {
        // Only registers have a server to check, so server mode returns without connecting.
        if (request.Mode != "Register") return;
        await using var source = Connection(request,
            new OblaRo.Core.FirebirdAddress(request.ServerHost, request.ServerPort,
                Path.Combine(request.ServerDatabaseDirectory, "DATABLANK.FDB")));
        await source.OpenAsync(cancellation);
        // Read-committed, read-only and record-version, waiting at most 5 seconds for locks.
        // Nothing is written, so the transaction is rolled back once the count has been read.
        await using var transaction = source.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.ReadCommitted |
                FbTransactionBehavior.Read | FbTransactionBehavior.RecVersion |
                FbTransactionBehavior.Wait,
            WaitTimeout = TimeSpan.FromSeconds(5)
        });
        await using var station = new FbCommand(
            "SELECT COUNT(*) FROM STATION WHERE ID=@station", source, transaction)
        { CommandTimeout = 15 };
        station.Parameters.Add("@station", FbDbType.Integer).Value = request.Station;
        // Exactly one matching row is required. A count of zero means the register number has not
        // been created on the server, and the check throws ServerStationMissing.
        if (Convert.ToInt32(await station.ExecuteScalarAsync(cancellation)) != 1)
            throw new ProvisionException("ServerStationMissing",
                "Create this register number on the server before installing the register.");
        await transaction.RollbackAsync(cancellation);
    }

    public static async Task SeedAsync(
        ProvisionRequest request,
        ProvisionPaths paths,
        CancellationToken cancellation = default)
    {
        // Seeding runs only for registers with SeedMode "Catalogs"; in any other case no folder or
        // file is created.
        if (request.Mode != "Register" || request.SeedMode != "Catalogs") return;
        await ValidateRemoteAsync(request, cancellation);
        // The stage is the folder holding the main database, so the JPG folder, MSI.DAT and
        // replica-state all land next to the staged databases.
        var stage = Path.GetDirectoryName(paths.MainDatabase)!;
        var images = Path.Combine(stage, "JPG");
        // The JPG folder goes through AssertMissing and is then created, so the bootstrap is given
        // a folder made fresh here for the server's pictures.
        ProvisionValidation.AssertMissing(images);
        Directory.CreateDirectory(images);
        var stageMsi = Path.Combine(stage, "MSI.DAT");
        ProvisionValidation.AssertMissing(stageMsi);
        // Registering the code pages provider makes code page 1252 available to
        // Encoding.GetEncoding. The exception fallbacks make any character outside 1252 throw
        // instead of being replaced.
        System.Text.Encoding.RegisterProvider(
            System.Text.CodePagesEncodingProvider.Instance);
        // The text is serialized for the staged paths, so its DB and DBSALE entries name the
        // staged files that the bootstrap will fill.
        var text = Provisioner.SerializeMsi(request, paths);
        try
        {
            // CreateNew fails if the file already exists. The stream is disposed before
            // MsiInstallation.ReadAsync reads the file back.
            await using (var descriptor = new FileStream(stageMsi, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
                await descriptor.WriteAsync(System.Text.Encoding.GetEncoding(
                    1252, System.Text.EncoderFallback.ExceptionFallback,
                    System.Text.DecoderFallback.ExceptionFallback).GetBytes(text), cancellation);
            var installation = await OblaRo.Core.MsiInstallation.ReadAsync(stageMsi, cancellation);
            // The runtime configuration uses the parsed MSI.DAT, a connection plan built against
            // the stage folder, and a replica-state subfolder, with UTF8 data. The head it returns
            // is stored only after the SETUP update commits.
            var head = await OblaRo.Sync.FreshReplicaBootstrap.InitializeAsync(
                new OblaRo.Sync.SyncRuntimeConfiguration(installation,
                    OblaRo.Core.FirebirdConnectionPlan.Build(
                        installation.Configuration, stage, false),
                    request.User, request.Password, stage, Path.Combine(stage, "replica-state"))
                { DataCharset = "UTF8" }, images, cancellation);
            await using var local = Connection(request,
                new OblaRo.Core.FirebirdAddress("127.0.0.1", request.LocalPort,
                    paths.MainDatabase));
            await local.OpenAsync(cancellation);
            await using var transaction = local.BeginTransaction();
            await using var imagePath = new FbCommand(
                "UPDATE SETUP SET IMAGE_PATH=@path", local, transaction);
            // The final installation's JPG folder is stored here, not the staging one, because the
            // database is moved out of the stage afterwards.
            imagePath.Parameters.Add("@path", FbDbType.VarChar).Value =
                Path.Combine(paths.InstallationDirectory, "JPG");
            // Exactly one SETUP row must change. With zero or several rows, ReplicaSetupInvalid is
            // thrown, the transaction is never committed and no head is stored.
            if (await imagePath.ExecuteNonQueryAsync(cancellation) != 1)
                throw new ProvisionException("ReplicaSetupInvalid",
                    "The new register setup could not be completed.");
            await transaction.CommitAsync(cancellation);
            paths.InitialReplicaHead = head;
        }
        finally
        {
            // Runs on every path out of the try, so the temporary MSI.DAT never stays in the
            // stage.
            if (File.Exists(stageMsi)) File.Delete(stageMsi);
        }
    }

    /// <summary>
    /// Both the server check and the local update use these settings: UTF8, dialect 3 and a
    /// 10-second connect timeout. With pooling off, disposing a connection closes it instead of
    /// returning it to a pool. NoDatabaseTriggers keeps database-level triggers from firing on
    /// connect.
    /// </summary>
    private static FbConnection Connection(
        ProvisionRequest request,
        OblaRo.Core.FirebirdAddress address)
    {
        var builder = new FbConnectionStringBuilder
        {
            DataSource = address.Host,
            Port = address.Port,
            Database = address.Database,
            UserID = request.User,
            Password = request.Password,
            Charset = "UTF8",
            Dialect = 3,
            Pooling = false,
            NoDatabaseTriggers = true,
            ConnectionTimeout = 10
        };
        return new FbConnection(builder.ToString());
    }
}
