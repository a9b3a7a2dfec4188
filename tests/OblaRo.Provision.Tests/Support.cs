using System.Runtime.InteropServices;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.Provision.Tests;

/// <summary>
/// A temp folder the local Firebird server (another OS user) can write into. The server is the
/// loopback one; OBLARO_TEST_FIREBIRD_PORT / _PASSWORD override 3050 / masterkey.
/// </summary>
public sealed class Scratch : IDisposable
{
    [DllImport("libc")] private static extern uint umask(uint mask);
    // The staging and DAT folders created by the provisioner must stay writable for the server.
    static Scratch() { if (!OperatingSystem.IsWindows()) umask(0); }

    public static int Port => int.Parse(Environment.GetEnvironmentVariable("OBLARO_TEST_FIREBIRD_PORT") ?? "3050");
    public static string Password => Environment.GetEnvironmentVariable("OBLARO_TEST_FIREBIRD_PASSWORD") ?? "masterkey";

    /// <summary>The installation package shipped in OblaRo.Provision/bundle.</summary>
    public static string Bundle
    {
        get
        {
            for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
                if (Directory.Exists(Path.Combine(directory.FullName, "OblaRo.Provision", "bundle")))
                    return Path.Combine(directory.FullName, "OblaRo.Provision", "bundle");
            throw new DirectoryNotFoundException("OblaRo.Provision/bundle");
        }
    }

    public string Root { get; } = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "op-" + Guid.NewGuid().ToString("N")[..8])).FullName;

    public ProvisionRequest Request(string mode = "Server", int station = 1, string bundle = "", string seed = "Minimal") => new()
    {
        Mode = mode, SeedMode = seed, Station = station, PartnerId = "P-1",
        ProgramDirectory = Path.Combine(Root, "program"), InstallationDirectory = Path.Combine(Root, "install"),
        ServerHost = "backoffice", ServerPort = 3055, ServerDatabaseDirectory = @"C:\OblaRo\DAT",
        User = "SYSDBA", Password = Password, LocalPort = Port, BundleDirectory = bundle == "" ? Bundle : bundle,
        StoreName = "Corner Store", AdminName = "Owner", AdminPin = "1234"
    };

    /// <summary>The paths validation gives on Windows, laid out under this folder.</summary>
    public ProvisionPaths Paths(ProvisionRequest request)
    {
        var dat = Path.Combine(request.InstallationDirectory, "DAT");
        return new ProvisionPaths(request.InstallationDirectory, Path.Combine(dat, "DATABLANK.FDB"), Path.Combine(dat, "DATASALE.FDB"),
            Path.Combine(dat, "LOGSERVER.FDB"), Path.Combine(request.ProgramDirectory, "Data", $"pos01-commercial-test-{request.Station}.sqlite"),
            Path.Combine(request.InstallationDirectory, "MSI.DAT"), "");
    }

    public static object? Scalar(OblaRo.Core.FirebirdAddress address, string sql)
    {
        using var db = new FbConnection(new FbConnectionStringBuilder
        {
            DataSource = address.Host, Port = address.Port, Database = address.Database,
            UserID = "SYSDBA", Password = Password, Charset = "UTF8", Pooling = false
        }.ConnectionString);
        db.Open();
        using var command = new FbCommand(sql, db);
        return command.ExecuteScalar();
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>Stands for the Windows database service: the loopback server is already running.</summary>
public sealed class RunningServer : IRuntimePreparer
{
    public Task<RuntimePreparation> PreflightAsync(ProvisionRequest request, CancellationToken cancellation = default) =>
        Task.FromResult(new RuntimePreparation(Path.GetTempPath(), false));
    public Task<RuntimePreparation> PrepareAsync(ProvisionRequest request, CancellationToken cancellation = default) =>
        PreflightAsync(request, cancellation);
}

/// <summary>Stands for the NCrypt credential store: the login file goes into the scratch folder unprotected.</summary>
public sealed class ScratchCredentials(string root, bool fail = false) : IProvisionCredentialStore
{
    public ProtectedProvisionFile Prepare(ProvisionRequest request, OblaRo.Core.MsiInstallation installation) =>
        fail ? throw new System.Security.Cryptography.CryptographicException()
            : new(Path.Combine(root, "Connections", "firebird.protected"), [1]);
}

/// <summary>The integration without the Windows-only bindings and C:\RECNUM.TXT sequence writer.</summary>
public sealed class LocalIntegration : IProvisionIntegration
{
    public void Preflight(ProvisionRequest request, string runtimeDirectory, ProvisionPaths finalPaths) { }
    public Task<string> ScriptAsync(ProvisionRequest request, ProvisionPaths finalPaths, CancellationToken cancellation) =>
        ProvisionSqlScript.CreateAsync(request, finalPaths, cancellation);
    public Action ApplyBindings(ProvisionRequest request, string runtimeDirectory, ProvisionPaths finalPaths) => () => { };
}
