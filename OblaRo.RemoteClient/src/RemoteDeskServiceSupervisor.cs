/*
 * Checks a service on a timer and repairs it through an effects object. It reads the service state
 * and configuration and compares them with any saved pending copy. When the service is absent,
 * stopped or not set to start automatically, it registers the service, sets failure handling and
 * starts it. Each stage writes a report before acting, and StateChanged fires when the outcome and
 * code pair changes. Only Start runs the background loop; with the public constructor the caller
 * drives CheckOnceAsync.
 */
using System.Security.Principal;

namespace OblaRo.RemoteClient;

/// <summary>Checks the remote desk service every 30 seconds and repairs its registration and startup when needed.</summary>
public sealed class RemoteDeskServiceSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Serves as both the tick period and the time limit of one check, so a check cannot outlast a
    /// tick.
    /// </summary>
    public const int IntervalSeconds = 30;
    readonly IRemoteDeskServiceEffects effects;
    readonly CancellationTokenSource stopping;
    readonly Task? loop;
    readonly string operationId;
    string? notifiedState;

    /// <summary>Fired after a recorded observation changes operator-visible state.</summary>
    public event Action? StateChanged;

    public RemoteDeskServiceSupervisor(IRemoteDeskServiceEffects effects, string? operationId = null)
    {
        this.effects = effects;
        // Without a caller id, a fresh 32-digit hex id is made in the same N form that
        // ValidPublishedReport requires.
        this.operationId = operationId ?? Guid.NewGuid().ToString("N");
        stopping = new();
    }

    RemoteDeskServiceSupervisor(WindowsRemoteDeskServiceEffects effects, CancellationToken token)
        : this(effects, effects.OperationId)
    {
        // The source made by the chained constructor is swapped for one linked to the caller's
        // token, so either that token or DisposeAsync stops the loop.
        stopping.Dispose();
        stopping = CancellationTokenSource.CreateLinkedTokenSource(token);
        loop = Task.Run(RunAsync);
    }

    public static RemoteDeskServiceSupervisor Start(string folder, CancellationToken token)
        => new(new WindowsRemoteDeskServiceEffects(folder), token);

    /// <summary>Adds the current operator-visible service observation to a JSON status payload.</summary>
    public static bool AddStatus(IDictionary<string, string?> status, string folder)
    {
        try
        {
            var report = new WindowsRemoteDeskServiceEffects(folder).PublishedReport();
            // Nothing is written when the report is missing or invalid.
            if (report is null || !ValidPublishedReport(report)) return false;
            status["rustdesk_recovery_outcome"] = report.Outcome;
            status["rustdesk_recovery_code"] = report.Code;
            status["rustdesk_recovery_at"] = report.At.ToUniversalTime().ToString("O");
            status["rustdesk_recovery_operation_id"] = Guid.ParseExact(report.OperationId, "N").ToString("N");
            return true;
        }
        catch { return false; }
    }

    /// <summary>Validates opaque endpoint evidence before promotion to operator-visible status.</summary>
    public static bool ValidPublishedReport(RemoteDeskRecoveryReport report)
    {
        // Accepts timestamps from the Unix epoch up to one minute ahead of this machine's UTC
        // clock.
        if (!Guid.TryParseExact(report.OperationId, "N", out _) ||
            report.At < DateTimeOffset.UnixEpoch ||
            report.At > DateTimeOffset.UtcNow.AddMinutes(1)) return false;
        // Each outcome allows only its listed codes; for example, Ready with RecoveryTimedOut
        // returns false.
        if (report.Outcome == "Ready") return report.Code is "RunningAndAutomatic" or "ServiceRecovered";
        return report.Outcome == "Pending" && report.Code is
            "AmbiguousConfiguration" or "ServiceCommandRejected" or "AmbiguousService" or "RecoveryTimedOut" or
            "ConfigurationChanged" or "RegistrationMismatch" or "ServiceTransitioning" or "ConfigureRequested" or
            "IdentityKeyInvalid" or "StartupUnconfirmed" or "ConnectionConfigurationMissing" or "IdentityInvalid" or
            "RemoteDeskInUse" or "IdentityOrCredentialChanged" or "ServiceConfigurationMissing" or "LinkedPath" or
            "RecoveryEvidenceInvalid" or "RecoveryEvidenceMissing" or "RegistrationUnconfirmed" or "RecoveryRequested" or
            "UnexpectedPayload" or "UnexpectedVersion" or "RecoveryUnavailable" or "RegistrationMissing" or "ServiceChanged" or
            "StartRequested" or "ServiceOwnershipMismatch" or "UnsupportedServiceCommand" or "ProcessInspectionUnavailable";
    }

    /// <summary>Runs the timed check until the supervisor is stopped.</summary>
    async Task RunAsync()
    {
        // The first check runs one interval after start, not at once, because the loop waits for a
        // tick before each check.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(IntervalSeconds));
        try
        {
            while (await timer.WaitForNextTickAsync(stopping.Token))
                await CheckOnceAsync(stopping.Token);
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
    }

    /// <summary>Repairs only when the service or trusted evidence proves recovery is pending.</summary>
    public async Task<bool> CheckOnceAsync(CancellationToken token)
    {
        // Caps each check at one interval. The caller's token is kept in requested so the catch
        // can tell a caller cancellation, which is rethrown, from the deadline expiring, which is
        // recorded as RecoveryTimedOut.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(IntervalSeconds));
        var requested = token;
        token = deadline.Token;
        var backupKey = "";
        try
        {
            token.ThrowIfCancellationRequested();
            // Disposing zeroes its file bytes when the method returns; a null result skips the
            // identity comparisons against a saved copy.
            using var pending = effects.ReadPendingConfiguration();
            if (pending is not null) backupKey = pending.Key;
            var initial = await effects.ReadAsync(token);
            Require(!initial.Present || initial.Owned, "ServiceOwnershipMismatch");
            // A running service is never re-registered or restarted; only its configuration and
            // startup setting are checked.
            if (initial.Present && initial.State == "RUNNING")
            {
                if (pending is not null)
                {
                    await effects.ValidatePayloadAsync(token);
                    using var live = await effects.ReadConfigurationAsync(token);
                    Require(pending.SameIdentity(live), "IdentityOrCredentialChanged");
                }
                if (!initial.Automatic)
                {
                    await effects.ValidatePayloadAsync(token);
                    var startingState = await effects.ReadAsync(token);
                    // Re-read just before reconfiguring, so a service that stopped or changed
                    // owner meanwhile fails with ServiceChanged.
                    Require(startingState.Present && startingState.Owned && startingState.State == "RUNNING", "ServiceChanged");
                    // The report names this stage before the commands run, so it is current while
                    // they execute.
                    Record("AutomaticStartup", "Pending", "ConfigureRequested", ref backupKey);
                    await effects.CommandAsync("config", token);
                    await effects.CommandAsync("failure", token);
                    await effects.CommandAsync("failureflag", token);
                }
                var automatic = await effects.ReadAsync(token);
                Require(automatic.Present && automatic.Owned && automatic.State == "RUNNING" && automatic.Automatic, "StartupUnconfirmed");
                Record("Complete", "Ready", "RunningAndAutomatic", ref backupKey);
                return true;
            }
            // When the service is not running, an active flag or any state other than STOPPED ends
            // the check before the configuration is read or the service is touched.
            Require(!initial.Active, "RemoteDeskInUse");
            Require(!initial.Present || initial.State == "STOPPED", "ServiceTransitioning");
            await effects.ValidatePayloadAsync(token);
            using var payload = await effects.ReadConfigurationAsync(token);
            if (pending is not null) Require(pending.SameIdentity(payload), "IdentityOrCredentialChanged");
            // The pending copy's key is preferred; the live configuration's key is used only when
            // no copy exists, which is also the only case that calls Preserve.
            backupKey = pending?.Key ?? payload.Key;
            if (pending is null) effects.Preserve(payload);
            var beforeConfig = await effects.ReadAsync(token);
            Require(beforeConfig == initial && !beforeConfig.Active, "ServiceChanged");
            // Re-reading and comparing hashes before registering aborts with ConfigurationChanged
            // if a file was edited meanwhile.
            await effects.ValidatePayloadAsync(token);
            using (var unchanged = await effects.ReadConfigurationAsync(token))
                Require(payload.SameFiles(unchanged), "ConfigurationChanged");
            Record("ServiceRegistration", "Pending", "RecoveryRequested", ref backupKey);
            await effects.CommandAsync(initial.Present ? "config" : "create", token);
            var registered = await effects.ReadAsync(token);
            Require(registered.Present && registered.Owned && registered.Automatic, "RegistrationUnconfirmed");
            await effects.CommandAsync("failure", token);
            await effects.CommandAsync("failureflag", token);
            var priorStart = await effects.ReadAsync(token);
            Require(priorStart.Present && priorStart.Owned && priorStart.Automatic, "ServiceOwnershipMismatch");
            Require(priorStart.State == "RUNNING" ||
                (priorStart.State == "STOPPED" && !priorStart.Active), "RemoteDeskInUse");
            await effects.ValidatePayloadAsync(token);
            using (var reloaded = await effects.ReadConfigurationAsync(token))
                Require(payload.SameFiles(reloaded), "ConfigurationChanged");
            // start is sent only when the service is not already running after registration.
            if (priorStart.State != "RUNNING")
            {
                Record("ServiceStartup", "Pending", "StartRequested", ref backupKey);
                await effects.CommandAsync("start", token);
            }
            // Polls every 250 ms with no count limit; the only bound is the one-interval deadline
            // token passed to ReadAsync and DelayAsync, so about 120 polls fit in 30 seconds.
            // Ownership and automatic startup are rechecked on each pass.
            while (true)
            {
                var observed = await effects.ReadAsync(token);
                Require(observed.Present && observed.Owned && observed.Automatic, "ServiceOwnershipMismatch");
                if (observed.State == "RUNNING") break;
                await effects.DelayAsync(TimeSpan.FromMilliseconds(250), token);
            }
            await effects.ValidatePayloadAsync(token);
            // The identity after starting is compared with the configuration read before
            // registration.
            using (var resumed = await effects.ReadConfigurationAsync(token))
                Require(payload.SameIdentity(resumed), "IdentityOrCredentialChanged");
            var recovered = await effects.ReadAsync(token);
            Require(recovered.Present && recovered.Owned && recovered.Automatic && recovered.State == "RUNNING", "StartupUnconfirmed");
            Record("Complete", "Ready", "ServiceRecovered", ref backupKey);
            return true;
        }
        catch (OperationCanceledException) when (requested.IsCancellationRequested) { throw; }
        catch (Exception error)
        {
            // Requirement failures keep their code, a deadline cancellation becomes
            // RecoveryTimedOut, and anything else becomes RecoveryUnavailable.
            var code = error is RemoteDeskRecoveryException coded ? coded.Code :
                error is OperationCanceledException ? "RecoveryTimedOut" : "RecoveryUnavailable";
            try { Record("Recovery", "Pending", code, ref backupKey); } catch { }
            return false;
        }
    }

    static void Require(bool condition, string code)
    { if (!condition) throw new RemoteDeskRecoveryException(code); }

    void Record(string stage, string outcome, string code, ref string backupKey)
    {
        // Each call writes a report even when nothing changed; only the notification is
        // deduplicated.
        effects.Record(new(operationId, DateTimeOffset.UtcNow, stage, outcome, code, backupKey));
        var state = outcome + "|" + code;
        // Two checks in a row ending Ready|RunningAndAutomatic both write reports, but only the
        // first one notifies.
        if (state == notifiedState) return;
        notifiedState = state;
        var changed = StateChanged;
        if (changed is null) return;
        // Each handler runs separately and its exception is dropped, so one failing handler
        // neither skips the others nor fails the check.
        foreach (var hook in changed.GetInvocationList())
        {
            try { ((Action)hook).Invoke(); } catch { }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // With the public constructor, loop is null, so this only cancels and disposes the source.
        stopping.Cancel();
        if (loop is not null)
            try { await loop; } catch (OperationCanceledException) { }
        stopping.Dispose();
    }
}

sealed class RemoteDeskRecoveryException : Exception
{
    public RemoteDeskRecoveryException(string code) : base(code) => Code = code;
    public string Code { get; }
}
