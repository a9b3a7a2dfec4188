using System.Diagnostics;
using System.Net.Sockets;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;

namespace OblaRo.Provision;

/// <summary>
/// Finds the Firebird 2.5 service of this computer, or installs it from the bundle's runtime
/// installer (runtime\firebird-setup.exe) into a clean folder under the program folder.
/// </summary>
public sealed class WindowsFirebirdRuntime : IRuntimePreparer
{
    /// <summary>Set once the runtime installer has been started.</summary>
    public bool InstallationAttempted { get; private set; }

    public async Task<RuntimePreparation> PreflightAsync(ProvisionRequest request, CancellationToken cancellation = default)
    {
        var inventory = await InventoryAsync(request, cancellation);
        if (!RuntimePolicy.RequiresInstallation(request, inventory))
            return new(inventory.Engines.First(x => x.Running && x.Version.StartsWith("2.5.", StringComparison.Ordinal)).RootDirectory, false);
        ProvisionValidation.AssertNoReparse(Installer(request));
        if (!File.Exists(Installer(request)))
            throw new ProvisionException("RuntimeInstallerMissing", "The database service installer is missing from the installation package.");
        return new(RuntimePolicy.SelectInstallationDirectory(Path.Combine(request.ProgramDirectory, "Firebird")), true);
    }

    public async Task<RuntimePreparation> PrepareAsync(ProvisionRequest request, CancellationToken cancellation = default)
    {
        var preparation = await PreflightAsync(request, cancellation);
        if (!preparation.InstallationRequired) return preparation;
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        ProvisionProgress.Report("RuntimeInstall", null, 0, 0);
        // Set before the installer starts, so a failed run still reads as attempted.
        InstallationAttempted = true;
        var start = new ProcessStartInfo(Installer(request)) { UseShellExecute = false };
        // Each switch is one ArgumentList entry, so a DIR path with spaces reaches the installer
        // as one argument.
        foreach (var argument in new[] { "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/SP-",
            "/DIR=" + preparation.RuntimeDirectory, "/TASKS=" + RuntimePolicy.FreshInstallTasks })
            start.ArgumentList.Add(argument);
        using (var process = Process.Start(start) ?? throw Failed())
        {
            // Cancellation ends this wait only; the installer process keeps running.
            await process.WaitForExitAsync(cancellation);
            if (process.ExitCode != 0) throw Failed();
        }
        // The new service needs a moment before it listens on its port.
        for (var attempt = 0; !await ListeningAsync(request.LocalPort, cancellation); attempt++)
        {
            if (attempt == 60) throw Failed();
            await Task.Delay(TimeSpan.FromSeconds(1), cancellation);
        }
        // The installer leaves the shared default password; a private password replaces it now.
        if (RuntimePolicy.RequiresInitialPasswordChange(request))
        {
            // Connects over loopback as SYSDBA with the installer's default password; afterwards
            // only request.Password opens it.
            var security = new FbSecurity
            {
                ConnectionString = new FbConnectionStringBuilder
                {
                    DataSource = "127.0.0.1", Port = request.LocalPort,
                    UserID = "SYSDBA", Password = RuntimePolicy.DefaultPassword
                }.ConnectionString
            };
            await security.ModifyUserAsync(new FbUserData { UserName = "SYSDBA", UserPassword = request.Password }, cancellation);
        }
        return preparation;
    }

    private static async Task<RuntimeInventory> InventoryAsync(ProvisionRequest request, CancellationToken cancellation)
    {
        var engines = new List<RuntimeEngine>();
        if (OperatingSystem.IsWindows())
        {
            using var instances = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Firebird Project\Firebird Server\Instances");
            // One flag for all instances: any fbserver process marks every registered engine as
            // running.
            var running = Process.GetProcessesByName("fbserver").Length > 0;
            foreach (var name in instances?.GetValueNames() ?? [])
            {
                if (instances!.GetValue(name) is not string root) continue;
                var server = Path.Combine(root, "bin", "fbserver.exe");
                if (File.Exists(server))
                    engines.Add(new(root, RuntimePolicy.NormalizeEngineVersion(FileVersionInfo.GetVersionInfo(server).FileVersion ?? ""), running));
            }
        }
        return new(engines, File.Exists(Path.Combine(request.ProgramDirectory, "Firebird", "bin", "fbserver.exe")),
            await ListeningAsync(request.LocalPort, cancellation));
    }

    private static async Task<bool> ListeningAsync(int port, CancellationToken cancellation)
    {
        using var client = new TcpClient();
        // Any listener on the port counts, Firebird or not; a refused connection gives false, and
        // cancellation still throws.
        try { await client.ConnectAsync(System.Net.IPAddress.Loopback, port, cancellation); return true; }
        catch (SocketException) { return false; }
    }

    private static string Installer(ProvisionRequest request) => Path.Combine(request.BundleDirectory, "runtime", "firebird-setup.exe");
    private static ProvisionException Failed() => new("RuntimeInstallationFailed", "The database service could not be installed.");
}
