using OblaRo.Sync;
using System.Diagnostics;
using System.Net.Sockets;

namespace OblaRo.SyncHost;

public static partial class SyncHost
{
    /// <summary>
    /// The legacy LOGSQL catalog channel. ssocket advertises the newest LOGSQL record on the RECNUM
    /// socket and records each station's report; an OFFLINE sclient reports its position to the
    /// server named by IPSERVER and applies the queued catalog records to its local database.
    /// </summary>
    private static Task RunLegacy(SyncRuntimeConfiguration configuration, SyncBootstrap bootstrap, string role, CancellationToken cancellation, SyncAdministration? administration) =>
        role == "ssocket" ? ServeLegacy(configuration, bootstrap, cancellation, administration) : ReplicateLegacy(configuration, bootstrap, role, cancellation);

    private static async Task ServeLegacy(SyncRuntimeConfiguration configuration, SyncBootstrap bootstrap, CancellationToken cancellation, SyncAdministration? administration)
    {
        long? head = null;
        var serving = SequenceSocket.ServeAsync(() => head, cancellation, administration is null ? null : administration.Record, administration);
        while (!cancellation.IsCancellationRequested && !serving.IsCompleted)
        {
            try
            {
                head = await SyncClientEngine.ServerSequenceAsync(configuration, cancellation);
                WriteStatus(bootstrap, "ssocket", "Listening", head.Value, 0, "Catalog sequence " + head.Value + " is available to stations.");
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
            catch (Exception exception)
            {
                // Without a verified sequence, stations are told nothing rather than an old value.
                head = null;
                var (state, message) = ClassifyQueueFailure(exception);
                WriteStatus(bootstrap, "ssocket", state, 0, 0, message);
            }
            try { await Task.Delay(TimeSpan.FromSeconds(QueuePollSeconds), cancellation); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
        }
        await serving;
    }

    private static async Task ReplicateLegacy(SyncRuntimeConfiguration configuration, SyncBootstrap bootstrap, string role, CancellationToken cancellation)
    {
        var engine = new SyncClientEngine(configuration);
        engine.Progress += progress => WriteStatus(bootstrap, role, progress.State, progress.Sequence, progress.Completed, progress.Message, progress);
        // A replicated SETUP or STATION row may change the restaurant configuration; the
        // configuration channel watches this signal file.
        engine.RestaurantConfigurationChanged += () =>
        {
            try { SyncBootstrap.AtomicText(Path.Combine(bootstrap.WorkingDirectory, "restaurant-configuration.signal"), Guid.NewGuid().ToString("D"), true); }
            catch (IOException) { }
        };
        var station = configuration.Installation.Configuration.Station;
        var delay = QueuePollSeconds;
        SyncClientResult? last = null;
        while (!cancellation.IsCancellationRequested)
        {
            var advanced = false;
            try
            {
                await configuration.Installation.EnsureUnchangedAsync(cancellation);
                // The RECNUM exchange only reports this station to the server; the queue itself
                // is read from LOGSERVER, so an unreachable socket does not stop replication.
                if (configuration.Installation.Configuration.IpServer is { Length: > 0 } host)
                {
                    try
                    {
                        await SequenceSocket.ExchangeAsync(host, new SyncClientReport(bootstrap.ClientId(station), Environment.MachineName, station,
                            last is null ? "Starting" : last.RequiresReview ? "Review" : "Connected", last?.AppliedSequence ?? 0, last?.LastQueueId ?? 0,
                            last?.LastTable ?? "", last?.LastField ?? "", last?.Message ?? "", last?.AppliedChanges ?? 0, 0, DateTimeOffset.UtcNow), cancellation);
                    }
                    catch (Exception exception) when (!cancellation.IsCancellationRequested && exception is IOException or SocketException or InvalidDataException or OperationCanceledException) { }
                }
                last = await engine.SyncAsync(cancellation);
                advanced = CatalogCycleAdvanced(last);
                WriteStatus(bootstrap, role, last.RequiresReview ? "Review" : last.ConnectionUnavailable ? "Waiting for connection" : "Connected",
                    last.AppliedSequence, last.AppliedChanges, last.Message);
                delay = last.RequiresReview || last.ConnectionUnavailable ? QueueRetrySeconds(delay) : QueuePollSeconds;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
            catch (Exception exception)
            {
                var (state, message) = ClassifyQueueFailure(exception);
                WriteStatus(bootstrap, role, state, last?.AppliedSequence ?? 0, 0, message);
                delay = QueueRetrySeconds(delay);
            }
            await WaitQueueCycleAsync(delay, advanced, cancellation);
        }
    }

    /// <summary>
    /// An older worker started from the installation folder beside MSI.DAT would replicate the
    /// same queues a second time, so this worker refuses to start while one runs.
    /// </summary>
    private static void RejectLegacyWorker(SyncBootstrap bootstrap, string role)
    {
        var executable = Environment.ProcessPath ?? "";
        foreach (var process in Process.GetProcessesByName(role))
            using (process)
            {
                string? path;
                try { path = process.MainModule?.FileName; }
                catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { continue; }
                if (path is not null && IsLegacyWorkerPath(path, executable, bootstrap.MsiPath))
                    throw new InvalidOperationException("An older " + role + " is running from the installation folder. Close it before starting synchronization.");
            }
    }
}
