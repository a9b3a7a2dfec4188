/*
 * Carries out an installation request. PreflightAsync and ProvisionAsync both validate the
 * request, the templates and the database runtime; ProvisionAsync then goes on to InstallAsync
 * unless PrepareOnly is set. InstallAsync builds databases in a uniquely named staging folder,
 * seeds a register's replica, and moves the results into place. It then applies the integration
 * steps and writes MSI.DAT, installation.json and the credential files. Each step that changes
 * something pushes an undo action onto a stack, which is unwound newest first on any failure.
 * IProvisionIntegration holds the server bindings, sequence writer and SQL script steps;
 * NativeProvisionIntegration is used when none is supplied.
 */
namespace OblaRo.Provision;

public interface IProvisionIntegration
{
    void Preflight(ProvisionRequest request, string runtimeDirectory, ProvisionPaths finalPaths);
    Task<string> ScriptAsync(ProvisionRequest request, ProvisionPaths finalPaths,
        CancellationToken cancellation);
    Action ApplyBindings(ProvisionRequest request, string runtimeDirectory, ProvisionPaths finalPaths);
    /// <summary>
    /// The default does nothing, so implementations without a server sequence need not provide one.
    /// </summary>
    Action InitializeServerSequence(ProvisionRequest request, ProvisionPaths finalPaths)
        => () => { };
}

public sealed class NativeProvisionIntegration : IProvisionIntegration
{
    public void Preflight(ProvisionRequest request, string runtimeDirectory, ProvisionPaths finalPaths)
    {
        ServerBindings.Preflight(request, runtimeDirectory, finalPaths.LogDatabase);
    }

    public Task<string> ScriptAsync(ProvisionRequest request, ProvisionPaths finalPaths, CancellationToken cancellation)
        => ProvisionSqlScript.CreateAsync(request, finalPaths, cancellation);

    public Action ApplyBindings(ProvisionRequest request, string runtimeDirectory, ProvisionPaths finalPaths)
    {
        var bindings = ServerBindings.Apply(request, runtimeDirectory, finalPaths.LogDatabase);
        // Only the rollback delegate is returned; Provisioner pushes it on its undo stack.
        return bindings.Rollback;
    }

    public Action InitializeServerSequence(ProvisionRequest request, ProvisionPaths finalPaths)
    {
        // Only server installations get a sequence file; other modes get a no-op cleanup.
        if (request.Mode != "Server") return () => { };
        var cleanup = ServerSequenceFile.Create(finalPaths,
            "C:\\RECNUM.TXT", out var initialized);
        // When Create reports initialized as false, the writer is not installed and only the
        // cleanup is returned.
        if (!initialized) return cleanup;
        try
        {
            // The interface method is synchronous, so the writer's task is waited on here, with no
            // cancellation token.
            ServerSequenceWriter.InstallAsync(request, finalPaths,
                "C:\\RECNUM.TXT", CancellationToken.None)
                .GetAwaiter().GetResult();
            return cleanup;
        }
        catch
        {
            // Provisioner can push the cleanup only once it has been returned, so a failure inside
            // the writer runs the cleanup here before rethrowing.
            cleanup();
            throw;
        }
    }
}

/// <summary>
/// Runs an installation request: validation, the database service, the new databases (built in a
/// fresh staging folder and then moved into DAT), the server bindings and sequence writer,
/// MSI.DAT, installation.json, the protected connection files and the sync start entry. A failure
/// undoes the steps taken so far; existing data is never touched.
/// </summary>
public sealed class Provisioner(IRuntimePreparer runtime, ITemplateDatabaseBuilder templates,
    IProvisionCredentialStore? credentials, IProvisionIntegration? integration)
{
    /// <summary>
    /// A null store or integration falls back to the Windows credential store and the native
    /// integration.
    /// </summary>
    private readonly IProvisionCredentialStore credentials = credentials ?? new WindowsProvisionCredentialStore();
    private readonly IProvisionIntegration integration = integration ?? new NativeProvisionIntegration();

    /// <summary>Checks the request, the package and the database service without changing anything.</summary>
    public async Task<ProvisionResult> PreflightAsync(ProvisionRequest request, CancellationToken cancellation)
    {
        ProvisionProgress.Report("Validation", null, 0, 0);
        var paths = ProvisionValidation.Validate(request);
        await templates.ValidateAsync(request, cancellation);
        ProvisionProgress.Report("Runtime", null, 0, 0);
        var preparation = await runtime.PreflightAsync(request, cancellation);
        // The runtime directory is only known after the runtime check, so it is copied into the
        // paths before the integration preflight.
        integration.Preflight(request, preparation.RuntimeDirectory, paths with { RuntimeDirectory = preparation.RuntimeDirectory });
        return new ProvisionResult(true, "Ready", "The installation can continue.", paths.MsiFile, paths.SqliteDatabase,
            preparation.InstallationRequired);
    }

    public async Task<ProvisionResult> ProvisionAsync(ProvisionRequest request, CancellationToken cancellation)
    {
        ProvisionProgress.Report("Validation", null, 0, 0);
        var paths = ProvisionValidation.Validate(request);
        await templates.ValidateAsync(request, cancellation);
        ProvisionProgress.Report("Runtime", null, 0, 0);
        // Unlike PreflightAsync, this prepares the database service and may install it; Program
        // reads the runtime's InstallationAttempted flag afterwards.
        var preparation = await runtime.PrepareAsync(request, cancellation);
        paths = paths with { RuntimeDirectory = preparation.RuntimeDirectory };
        integration.Preflight(request, preparation.RuntimeDirectory, paths);
        // PrepareOnly stops after the runtime and integration preflight, with no databases or
        // files created.
        if (request.PrepareOnly)
            return new ProvisionResult(true, "Prepared", "The database service is ready.",
                RuntimeInstallationRequired: preparation.InstallationRequired);
        return await InstallAsync(request, paths, cancellation);
    }

    /// <summary>The steps after validation and the database service, on validated paths.</summary>
    internal async Task<ProvisionResult> InstallAsync(ProvisionRequest request, ProvisionPaths paths, CancellationToken cancellation)
    {
        var databases = new[] { paths.MainDatabase, paths.SalesDatabase, paths.LogDatabase };
        // With PreserveExisting, databases already in DAT are kept as they are and not rebuilt.
        paths = paths with
        {
            ExistingDatabaseNames = new HashSet<string>(databases.Where(File.Exists).Select(x => Path.GetFileName(x)!),
                StringComparer.OrdinalIgnoreCase)
        };
        // The Guid in "N" format gives 32 hex digits, so each run gets its own staging folder
        // inside the installation directory.
        var stage = Path.Combine(paths.InstallationDirectory, ".oblaro-new-" + Guid.NewGuid().ToString("N"));
        ProvisionValidation.AssertMissing(stage);
        Directory.CreateDirectory(stage);
        // Only the three database paths point into the stage, with the same file names; every
        // other path stays final.
        var staged = paths with
        {
            MainDatabase = Path.Combine(stage, Path.GetFileName(paths.MainDatabase)),
            SalesDatabase = Path.Combine(stage, Path.GetFileName(paths.SalesDatabase)),
            LogDatabase = Path.Combine(stage, Path.GetFileName(paths.LogDatabase))
        };
        // Undo actions run in reverse order of the steps, so later changes are reverted before the
        // ones they depend on.
        var undo = new Stack<Action>();
        // Staged pictures go to the installation's JPG folder; the staging JPG folder is then
        // removed, since a register's replica needs it new and empty for the server's pictures.
        void MovePhotos()
        {
            var photos = Path.Combine(stage, "JPG");
            if (!Directory.Exists(photos)) return;
            var finalPhotos = Path.Combine(paths.InstallationDirectory, "JPG");
            Directory.CreateDirectory(finalPhotos);
            foreach (var file in Directory.EnumerateFiles(photos))
            {
                var target = Path.Combine(finalPhotos, Path.GetFileName(file));
                // A picture already present in the final folder is kept. The staged copy is left
                // behind and removed with the stage, and only moved pictures get an undo delete.
                if (File.Exists(target)) continue;
                File.Move(file, target);
                undo.Push(() => File.Delete(target));
            }
            Directory.Delete(photos, true);
        }
        try
        {
            await templates.BuildAsync(request, staged, cancellation);
            // This first move removes the staging JPG folder, so SeedAsync can create it anew; the
            // second move carries over the pictures the replica bootstrap fetched.
            MovePhotos();
            await InitialReplica.SeedAsync(request, staged, cancellation);
            MovePhotos();
            // The staged paths are a separate copy made with `with`, so the head that SeedAsync
            // set on them has to be copied back.
            paths.InitialReplicaHead = staged.InitialReplicaHead;
            ProvisionProgress.Report("Finalize", null, 0, 0);
            Directory.CreateDirectory(Path.GetDirectoryName(paths.MainDatabase)!);
            foreach (var (from, to) in new[] { (staged.MainDatabase, paths.MainDatabase),
                (staged.SalesDatabase, paths.SalesDatabase), (staged.LogDatabase, paths.LogDatabase) })
            {
                // A database the build did not produce in the stage is skipped and left as it is.
                if (!File.Exists(from)) continue;
                // With overwrite false, the move throws if the target exists, so an existing
                // database is never replaced.
                File.Move(from, to, false);
                undo.Push(() => File.Delete(to));
            }
            ProvisionProgress.Report("ServerBindings", null, 0, 0);
            // The bindings' rollback is pushed, so a failure in any later step reverts them.
            undo.Push(integration.ApplyBindings(request, paths.RuntimeDirectory, paths));
            undo.Push(integration.InitializeServerSequence(request, paths));
            // The script file's path is returned and its deletion is pushed as an undo.
            var script = await integration.ScriptAsync(request, paths, cancellation);
            undo.Push(() => File.Delete(script));

            ProvisionProgress.Report("Settings", null, 0, 0);
            // MSI.DAT is serialized from the final paths after the databases are in place, then
            // read back to get its fingerprint and configuration.
            await WriteNewAsync(paths.MsiFile, Msi(SerializeMsi(request, paths)), undo, cancellation);
            var installation = await OblaRo.Core.MsiInstallation.ReadAsync(paths.MsiFile, cancellation);
            Directory.CreateDirectory(Path.GetDirectoryName(paths.SqliteDatabase)!);
            // The profile records the MSI.DAT fingerprint, the user and a connection plan built
            // against the installation directory.
            var profile = new OblaRo.Core.VerifiedInstallationProfile(installation.Fingerprint, request.User,
                OblaRo.Core.FirebirdConnectionPlan.Build(installation.Configuration, paths.InstallationDirectory, false))
            { VerifiedAtUtc = DateTimeOffset.UtcNow };
            await WriteNewAsync(Path.Combine(request.ProgramDirectory, "installation.json"),
                System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { MsiPath = installation.FilePath, Profile = profile }), undo, cancellation);
            // The prepared connection file comes first, followed by the synchronization files.
            // Each goes through WriteNewAsync, so each gets its own undo delete.
            foreach (var file in new[] { credentials.Prepare(request, installation) }.Concat(
                credentials.PrepareSynchronization(request, installation, paths.SqliteDatabase, paths.InitialReplicaHead)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file.Path)!);
                await WriteNewAsync(file.Path, file.Bytes, undo, cancellation);
            }
            // Failing to add the startup entry is not an error; the result becomes
            // InstalledWithoutStartup.
            var started = credentials.ConfigureStartup(request, installation, paths.SqliteDatabase);
            ProvisionProgress.Report("Complete", null, 0, 0);
            return new ProvisionResult(true, started ? "Installed" : "InstalledWithoutStartup",
                started ? "Installation completed." : "Installation completed. Synchronization was not added to startup.",
                paths.MsiFile, paths.SqliteDatabase);
        }
        catch
        {
            // Errors thrown by single undo actions are swallowed so that every remaining action
            // still runs; the original exception is then rethrown.
            while (undo.Count > 0)
            {
                try { undo.Pop()(); }
                catch (Exception) { }
            }
            throw;
        }
        finally
        {
            // The stage is removed on success too, together with anything the loops left in it.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
        }
    }

    /// <summary>
    /// MSI.DAT for the paths given. A server keeps its three databases local and serves the socket
    /// (SOCKETSERVER 1); a register works OFFLINE on local copies and names the server's databases
    /// in RDB, RDBSALE and LOGSERVER.
    /// </summary>
    public static string SerializeMsi(ProvisionRequest request, ProvisionPaths paths)
    {
        // On port 3050 the bare path is used. On any other port the path is prefixed with the
        // address's Server string and a colon.
        string Local(string path) => (request.LocalPort != 3050
            ? new OblaRo.Core.FirebirdAddress("127.0.0.1", request.LocalPort, path).Server + ":" : "") + path;
        string Remote(string name)
        {
            var address = new OblaRo.Core.FirebirdAddress(request.ServerHost, request.ServerPort,
                Path.Combine(request.ServerDatabaseDirectory, name));
            address.Validate();
            return address.Server + ":" + address.Database;
        }
        // Invariant culture keeps the station number free of culture-specific formatting.
        var station = request.Station.ToString(System.Globalization.CultureInfo.InvariantCulture);
        (string, string)[] entries = request.Mode == "Server"
            ? [("DB", Local(paths.MainDatabase)), ("DBSALE", Local(paths.SalesDatabase)), ("LOGSERVER", Local(paths.LogDatabase)),
                ("STATION", station), ("STATUS", "ONLINE"), ("SOCKETSERVER", "1"), ("IDPARTNET", request.PartnerId.Trim())]
            : [("DB", Local(paths.MainDatabase)), ("DBSALE", Local(paths.SalesDatabase)), ("LOGCLIENT", ""),
                ("STATION", station), ("STATUS", "OFFLINE"), ("IPSERVER", request.ServerHost.Trim()),
                ("RDB", Remote("DATABLANK.FDB")), ("RDBSALE", Remote("DATASALE.FDB")), ("LOGSERVER", Remote("LOGSERVER.FDB")),
                ("IDPARTNET", request.PartnerId.Trim())];
        // Values stand between tags without escaping, so tags and line breaks are refused.
        if (entries.Any(x => x.Item2.IndexOfAny(['<', '>', '\0', '\r', '\n']) >= 0)) throw ProvisionValidation.Invalid();
        // Entries are joined with no separator. For example, ("STATION", "7") followed by
        // ("STATUS", "ONLINE") gives "<STATION>7</STATION><STATUS>ONLINE</STATUS>".
        return string.Concat(entries.Select(x => $"<{x.Item1}>{x.Item2}</{x.Item1}>"));
    }

    /// <summary>MSI.DAT is saved in code page 1252; a character outside it fails instead of being replaced.</summary>
    private static byte[] Msi(string text)
    {
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        return System.Text.Encoding.GetEncoding(1252, System.Text.EncoderFallback.ExceptionFallback,
            System.Text.DecoderFallback.ExceptionFallback).GetBytes(text);
    }

    /// <summary>
    /// Fails through AssertMissing and CreateNew when the file already exists. The delete is pushed
    /// as soon as the file is created, so a partly written file is also removed on failure.
    /// Flush(true) flushes the data to disk before the stream closes.
    /// </summary>
    private static async Task WriteNewAsync(string path, byte[] bytes, Stack<Action> undo, CancellationToken cancellation)
    {
        ProvisionValidation.AssertMissing(path);
        await using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            undo.Push(() => File.Delete(path));
            await stream.WriteAsync(bytes, cancellation);
            stream.Flush(true);
        }
    }
}
