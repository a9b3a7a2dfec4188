/*
 * Keeps support health reports in an on-disk outbox, one protected file per report, and delivers
 * them to the support gateway from a background worker. Enqueue checks a report, stores it under
 * the gate lock and wakes the worker. The worker repeatedly lists due entries, sends each one and
 * rewrites its file with the outcome and the next retry time. The gate lock guards all folder
 * preparation, file reads and file writes. The wake semaphore lets Enqueue or disposal cut the
 * worker's five-second wait short.
 */
using System.Net;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using OblaRo.Remote;

namespace OblaRo.RemoteClient;

internal sealed class SupportDiagnosticsOutbox : IAsyncDisposable
{
    private readonly string folder;
    private readonly Func<RemoteSettings> settings;
    private readonly Action<string, string, Exception?> log;
    private readonly Func<SupportGatewayClient> gatewayFactory;
    private readonly CancellationTokenSource stop;
    private readonly Task worker;
    /// <summary>
    /// Set once PrepareFolder finishes, so the folder checks and permissions run only once per
    /// instance; it is read and written only under gate.
    /// </summary>
    private bool prepared;
    private readonly object gate = new();
    /// <summary>
    /// The maximum count of 1 collapses any number of signals into a single pending wake-up.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);
    /// <summary>
    /// Holds the last time a read failure was logged for each file path, so a broken file is
    /// reported at most once every five minutes instead of on every scan.
    /// </summary>
    private readonly Dictionary<string, long> readFailures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Applies the same five-minute log throttle to failures of the whole worker loop.
    /// </summary>
    private long lastWorkerFailure;

    internal SupportDiagnosticsOutbox(string root, Func<RemoteSettings> settings,
        Action<string, string, Exception?> log, CancellationToken cancellation,
        Func<SupportGatewayClient>? gatewayFactory = null)
    {
        folder = Path.Combine(root, "Support", "DiagnosticsOutbox");
        this.settings = settings;
        this.log = log;
        this.gatewayFactory = gatewayFactory ?? (() => new SupportGatewayClient());
        stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The worker starts at once, so files left by earlier runs are picked up without any
        // Enqueue call.
        worker = Task.Run(() => RunAsync(stop.Token));
    }

    internal SupportDiagnosticsReceipt Enqueue(RemoteSettings approved,
        SupportDeviceHealthReport report, string? requestId = null, string? displayState = null)
    {
        // A display state needs a request id, and a request id must be a valid id equal to the
        // report's own id; Read applies the same rules to stored entries.
        if (!SupportDeviceCheckRules.ValidDisplayState(displayState) ||
            (displayState is not null && requestId is null) ||
            (requestId is not null && (!SupportDeviceCheckRules.IsId(requestId) || requestId != report.reportId)))
            throw new InvalidDataException("Invalid support request correlation.");
        // The serialize and deserialize round trip gives a separate copy in its stored form, so
        // the hash covers exactly what is persisted.
        var durable = JsonSerializer.Deserialize<SupportDeviceHealthReport>(
            SupportDiagnostics.Serialize(report), SupportProtocol.Json)
            ?? throw new InvalidDataException("Invalid technical support report.");
        var hash = SupportDiagnostics.Sha256(durable);
        if (string.IsNullOrWhiteSpace(approved.PcId))
            throw new SupportGatewayException(null, "DEVICE_APPROVAL_REQUIRED");
        Entry entry;
        lock (gate)
        {
            PrepareFolder();
            var path = PathFor(durable.reportId);
            // Enqueue is idempotent: if the file already exists, its entry is reused with its
            // state and attempts unchanged, and it is only checked against the new call's
            // identity.
            var existing = Read(path);
            entry = existing ?? new Entry(durable, hash, approved.PcId,
                "queued", 0, 0, null, 0, Now())
            { RequestId = requestId, DisplayState = displayState };
            if (entry.Sha256 != hash || entry.PcId != approved.PcId ||
                entry.RequestId != requestId || entry.DisplayState != displayState)
                throw new SupportGatewayException(HttpStatusCode.Conflict,
                    "SUPPORT_REPORT_IDENTITY_CONFLICT");
            // Only a new entry is written, so enqueuing again never resets a stored, rejected or
            // backed-off entry.
            if (!File.Exists(path)) RemoteProtectedFile.Write(path, entry);
        }
        log(entry.Report.reportId, "diagnostics_" + entry.State, null);
        Signal();
        return new(entry.State, entry.Report.reportId, entry.Sha256);
    }

    internal bool HasRequest(string requestId, string pcId)
    {
        lock (gate)
        {
            PrepareFolder();
            var entry = Read(PathFor(requestId));
            // Also requires a matching PC id, so a request stored for another device counts as
            // absent.
            return entry is not null && entry.RequestId == requestId && entry.PcId == pcId;
        }
    }

    private void PrepareFolder()
    {
        if (prepared) return;
        var info = Directory.CreateDirectory(folder);
        // A folder that is a reparse point is refused, so report files cannot be written through a
        // link to some other location.
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("The support diagnostics folder requires local review.");
        // Off Windows there are no ACLs; an owner-only folder mode stands in for them.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); else {
        var security = new DirectorySecurity();
        // Drops inherited rules, then grants full control only to LocalSystem and the built-in
        // Administrators, and that grant passes down to files and subfolders.
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        info.SetAccessControl(security);
        }
        prepared = true;
    }

    /// <summary>
    /// ParseExact with "D" throws on any id that is not in hyphenated form; for example,
    /// 0f8fad5b-d9cb-469f-a165-70867728950e maps to 0f8fad5bd9cb469fa16570867728950e.protected.
    /// </summary>
    private string PathFor(string reportId) => Path.Combine(folder,
        Guid.ParseExact(reportId, "D").ToString("N") + ".protected");
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static Entry? Read(string path)
    {
        if (!File.Exists(path)) return null;
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Invalid support report storage.");
        var entry = RemoteProtectedFile.Read<Entry>(path)
            ?? throw new InvalidDataException("Invalid support report storage.");
        SupportDiagnostics.Validate(entry.Report);
        // The file name must match the id of the report it holds, the stored hash must match a
        // fresh hash of the report, and the state must be one of the four known values.
        if (Path.GetFileNameWithoutExtension(path) != Guid.ParseExact(entry.Report.reportId, "D").ToString("N") ||
            !SupportDiagnostics.IsSha256(entry.Sha256) || SupportDiagnostics.Sha256(entry.Report) != entry.Sha256 ||
            string.IsNullOrWhiteSpace(entry.PcId) || entry.PcId.Length > 200 ||
            entry.State is not ("queued" or "stored" or "unconfirmed" or "rejected") ||
            entry.Attempts < 0 || entry.NextAttemptAt < 0 ||
            !SupportDeviceCheckRules.ValidDisplayState(entry.DisplayState) ||
            (entry.DisplayState is not null && entry.RequestId is null) ||
            (entry.RequestId is not null && (!SupportDeviceCheckRules.IsId(entry.RequestId) ||
                entry.RequestId != entry.Report.reportId)))
            throw new InvalidDataException("Invalid support report storage.");
        return entry;
    }

    private Entry[] Pending()
    {
        lock (gate)
        {
            PrepareFolder();
            var result = new List<Entry>();
            foreach (var path in Directory.EnumerateFiles(folder, "*.protected", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var entry = Read(path);
                    // Queued entries carry NextAttemptAt 0, so they are always due; stored and
                    // rejected entries are never retried.
                    if (entry is not null && entry.State is "queued" or "unconfirmed" &&
                        entry.NextAttemptAt <= Now()) result.Add(entry);
                    // A successful read clears the throttle record, so a later failure of the same
                    // file is logged at once.
                    readFailures.Remove(path);
                }
                catch (Exception exception)
                {
                    if (!readFailures.TryGetValue(path, out var lastFailure) ||
                        Now() - lastFailure >= 300_000)
                    {
                        readFailures[path] = Now();
                        // File names that are not 32-digit GUIDs are logged as "unknown".
                        var parsed = Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out var value)
                            ? value.ToString("D") : "unknown";
                        log(parsed, "diagnostics_recovery_failed", exception);
                    }
                }
            }
            // Reports are delivered in order of observedAt, oldest first.
            return result.OrderBy(x => x.Report.observedAt).ToArray();
        }
    }

    private async Task RunAsync(CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                foreach (var entry in Pending())
                {
                    cancellation.ThrowIfCancellationRequested();
                    await DeliverAsync(entry, cancellation);
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
            catch (Exception exception)
            {
                // Any other failure, such as an unreadable entry during delivery, is logged at
                // most every 300,000 ms, and the loop goes on to the wait and a new scan.
                if (Now() - lastWorkerFailure >= 300_000)
                {
                    lastWorkerFailure = Now();
                    log("unknown", "diagnostics_worker_unavailable", exception);
                }
            }
            // Returns after five seconds or on Signal, whichever comes first; either way the loop
            // scans again.
            try { await wake.WaitAsync(TimeSpan.FromSeconds(5), cancellation); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
        }
    }

    private async Task DeliverAsync(Entry entry, CancellationToken cancellation)
    {
        var state = "unconfirmed";
        string? code = null;
        var httpStatus = 0;
        Exception? failure = null;
        try
        {
            var approved = settings();
            // If the approved device changed since enqueue, this counts as a failed attempt with
            // HTTP status 0, so the entry stays unconfirmed and is retried later.
            if (!string.Equals(approved.PcId, entry.PcId, StringComparison.Ordinal))
                throw new SupportGatewayException(null, "SUPPORT_REPORT_DEVICE_CHANGED");
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // A 35-second timeout cancels only the linked token, so it is caught below as an
            // ordinary failure rather than ending the worker.
            operation.CancelAfter(TimeSpan.FromSeconds(35));
            using var gateway = gatewayFactory();
            await gateway.StoreDeviceHealthAsync(approved, entry.Report, entry.Sha256, operation.Token,
                entry.RequestId, entry.DisplayState);
            state = "stored";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            failure = exception;
            code = (exception as SupportGatewayException)?.Code ?? "SUPPORT_REPORT_UNCONFIRMED";
            httpStatus = exception is HttpRequestException http && http.StatusCode is { } status
                ? (int)status : 0;
            // Client errors other than 408, 425 and 429 mark the entry rejected for good. The
            // status comes only from HttpRequestException, so every other failure keeps the entry
            // unconfirmed.
            if (httpStatus is >= 400 and < 500 and not (408 or 425 or 429)) state = "rejected";
        }
        lock (gate)
        {
            var path = PathFor(entry.Report.reportId);
            // Re-reads the file under the lock to confirm it still holds the same report before
            // overwriting it.
            var current = Read(path) ?? throw new InvalidDataException("The original support report is unavailable.");
            if (current.Sha256 != entry.Sha256 || current.PcId != entry.PcId)
                throw new InvalidDataException("The original support report identity changed.");
            // Clamping before the increment keeps the count from overflowing at int.MaxValue.
            var attempts = Math.Min(int.MaxValue - 1, current.Attempts) + 1;
            // Backoff doubles and is then capped: attempts 1 to 4 give 5, 10, 20 and 40 seconds,
            // and attempt 5 or later gives 80, capped at 60.
            var delay = Math.Min(60, 5 * (1 << Math.Min(attempts - 1, 4)));
            var next = current with
            {
                State = state,
                Attempts = attempts,
                NextAttemptAt = state == "unconfirmed"
                    ? Now() + delay * 1000 : 0,
                Code = code,
                HttpStatus = httpStatus,
                UpdatedAt = Now()
            };
            RemoteProtectedFile.Write(path, next);
        }
        // Logged after the lock is released, and only once the outcome has been persisted.
        log(entry.Report.reportId, "diagnostics_" + state, failure);
    }

    private void Signal()
    {
        // Release throws when a wake-up is already pending; ignoring that keeps the single pending
        // signal.
        try { wake.Release(); }
        catch (SemaphoreFullException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel comes before Signal so the woken worker sees cancellation and leaves its loop;
        // the token and semaphore are disposed only after the worker has finished.
        stop.Cancel();
        Signal();
        try { await worker; }
        catch (OperationCanceledException) { }
        finally
        {
            stop.Dispose();
            wake.Dispose();
        }
    }

    /// <summary>
    /// The stored form of an outbox item. RequestId and DisplayState are init-only properties
    /// outside the positional list, and the with expression in DeliverAsync carries them over
    /// unchanged.
    /// </summary>
    internal sealed record Entry(SupportDeviceHealthReport Report, string Sha256,
        string PcId, string State, int Attempts, long NextAttemptAt,
        string? Code, int HttpStatus, long UpdatedAt)
    { public string? RequestId { get; init; } public string? DisplayState { get; init; } }
}
