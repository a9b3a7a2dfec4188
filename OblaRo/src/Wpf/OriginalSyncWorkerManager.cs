using System.Diagnostics;
using System.Text.Json;
using OblaRo.App;
using OblaRo.Sync;

namespace OblaRo.Wpf;

/// <summary>
/// Runs the station's synchronization workers (Sync/sclient/sclient.exe, Sync/ssocket/ssocket.exe,
/// started with --connection KEY as SyncHost expects): saves the verified connection with the
/// POS queue attached under its protected key, marks it active, and reads each worker's health
/// from the status file the worker writes in its working directory.
/// </summary>
internal static class OriginalSyncWorkerManager
{
    /// <summary>A worker is fresh while its last status is at most this old.</summary>
    private static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(2);
    private static readonly object Gate = new();
    private static string? _connectionKey;

    /// <summary>Running: the status names a live worker process; Fresh: its status is recent.</summary>
    internal sealed record WorkerHealth(bool Running, bool Fresh, string State, string Message, DateTimeOffset? UpdatedAt);

    /// <summary>Held by whoever changes the pairing (NativePairingSession, reconnect).</summary>
    internal static SemaphoreSlim PairingGate { get; } = new(1, 1);

    private static string Executable(string role) => Path.Combine(AppContext.BaseDirectory, "Sync", role, role + ".exe");

    /// <summary>Saves the connection with the POS queue path, marks it active and starts SClient.</summary>
    internal static async Task AttachSaleStoreAsync(string saleStorePath, CancellationToken cancellation,
        string? expectedConnectionKey = null)
    {
        var key = expectedConnectionKey ?? Volatile.Read(ref _connectionKey)
            ?? throw new InvalidOperationException("No verified synchronization connection is configured.");
        var bootstrap = await Task.Run(() => SyncBootstrap.LoadProtected(key), cancellation).ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        if (!string.Equals(bootstrap.SaleStorePath, saleStorePath, StringComparison.OrdinalIgnoreCase))
            await SaveAsync(bootstrap with { SaleStorePath = saleStorePath }).ConfigureAwait(false);
        MarkActive(bootstrap);
        EnsureRunning(false);
    }

    /// <summary>
    /// Applies an approved pairing (the caller holds PairingGate): saves the connection with the POS
    /// queue, asks running workers to restart through a new restart token and starts the roles
    /// this station runs (a server runs SSocket and its own SClient).
    /// </summary>
    internal static async Task ActivatePairingUnderGateAsync(SyncBootstrap bootstrap, string saleStorePath, bool server)
    {
        await SaveAsync(bootstrap with { SaleStorePath = saleStorePath }).ConfigureAwait(false);
        MarkActive(bootstrap);
        SyncBootstrap.AtomicText(Path.Combine(bootstrap.WorkingDirectory, "restart.token"), Guid.NewGuid().ToString("N"));
        if (server) Start(bootstrap, "ssocket", true);
        Start(bootstrap, "sclient", true);
    }

    /// <summary>Reconnects the workers of a verified pairing and reports the pairing afterwards.</summary>
    internal static async Task<string> ReconnectVerifiedAsync(SyncBootstrap bootstrap, string saleStorePath,
        CancellationToken cancellation)
    {
        await PairingGate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            bool server = bootstrap.ReadCloseoutConfiguration()?.Server is not null;
            await ActivatePairingUnderGateAsync(bootstrap, saleStorePath, server).ConfigureAwait(false);
            return PairingStatus(bootstrap);
        }
        finally { PairingGate.Release(); }
    }

    /// <summary>One line on the pairing of the connection and the state of its SClient.</summary>
    internal static string PairingStatus(SyncBootstrap bootstrap)
    {
        var configuration = bootstrap.ReadCloseoutConfiguration();
        string pairing = configuration?.Client is { } client
            ? $"Paired with {client.Host}:{client.Port} · Station {client.Peer.Station:00}"
            : configuration?.Request is not null ? "Pairing request waiting for server approval" : "Not paired";
        if (configuration?.Server is { } server) pairing += $" · SSocket server for {server.Peers.Count} station(s)";
        var health = ReadHealth(bootstrap, "sclient");
        return pairing + " · SClient " + (health.Running ? health.State : "not running");
    }

    /// <summary>Starts SClient for the active connection unless it already runs (or restarts it).</summary>
    internal static void EnsureRunning(bool restart)
    {
        var key = Volatile.Read(ref _connectionKey);
        if (key is null) return;
        SyncBootstrap bootstrap;
        try { bootstrap = SyncBootstrap.LoadProtected(key); }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException
            or PlatformNotSupportedException or System.Security.Cryptography.CryptographicException)
        {
            Trace.TraceWarning("Synchronization connection unavailable: " + error.GetType().Name);
            return;
        }
        if (!restart && ReadHealth(bootstrap, "sclient").Running) return;
        Start(bootstrap, "sclient", restart);
    }

    /// <summary>Health of the SClient of the given connection (not running without one).</summary>
    internal static WorkerHealth ReadWorkerHealth(string? connectionKey)
    {
        if (string.IsNullOrEmpty(connectionKey)) return new(false, false, "Not configured", "No verified synchronization connection.", null);
        try { return ReadHealth(SyncBootstrap.LoadProtected(connectionKey), "sclient"); }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException
            or PlatformNotSupportedException or System.Security.Cryptography.CryptographicException)
        {
            return new(false, false, "Unavailable", "The synchronization connection cannot be read.", null);
        }
    }

    private static WorkerHealth ReadHealth(SyncBootstrap bootstrap, string role)
    {
        var path = bootstrap.StatusPath(role);
        if (!File.Exists(path)) return new(false, false, "Not started", "The worker has not reported yet.", null);
        SyncProcessStatus? status;
        try { status = JsonSerializer.Deserialize<SyncProcessStatus>(File.ReadAllText(path)); }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            return new(false, false, "Unavailable", "The worker status cannot be read.", null);
        }
        if (status is null) return new(false, false, "Unavailable", "The worker status is empty.", null);
        bool running = status.State != "Stopped" && status.ProcessId > 0 && IsWorker(status.ProcessId, role)
            && (status.ConnectionKey.Length == 0 || status.ConnectionKey == bootstrap.ConnectionKey);
        bool fresh = DateTimeOffset.UtcNow - status.UpdatedAt <= FreshFor;
        return new(running, running && fresh, status.State, status.Message, status.UpdatedAt);
    }

    // A status file can name a reused process id; only the worker's own executable counts.
    private static bool IsWorker(int processId, string role)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited && string.Equals(process.MainModule?.FileName, Executable(role), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception
            or NotSupportedException)
        {
            return false;
        }
    }

    private static Task SaveAsync(SyncBootstrap bootstrap)
        => WindowsCredentialFile.WriteAsync(bootstrap.ConnectionKey, JsonSerializer.Serialize(bootstrap));

    private static void MarkActive(SyncBootstrap bootstrap)
    {
        SyncBootstrap.AtomicText(bootstrap.ActivePath, bootstrap.ConnectionKey);
        Volatile.Write(ref _connectionKey, bootstrap.ConnectionKey);
    }

    private static void Start(SyncBootstrap bootstrap, string role, bool restart)
    {
        var executable = Executable(role);
        if (!File.Exists(executable))
        {
            Trace.TraceWarning("The synchronization worker is missing: " + executable);
            return;
        }
        lock (Gate)
        {
            var info = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(executable)! };
            info.ArgumentList.Add("--connection");
            info.ArgumentList.Add(bootstrap.ConnectionKey);
            if (restart) info.ArgumentList.Add("--restart");
            using var _ = Process.Start(info);
        }
    }
}
