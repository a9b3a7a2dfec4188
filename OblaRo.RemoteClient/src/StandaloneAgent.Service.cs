/*
 * Runs a standalone agent that pairs a computer with a remote gateway, then polls that gateway in
 * a loop, reporting machine status and carrying out a small fixed set of commands. ConfigureAsync
 * and PrepareAutomaticRegistration both produce the encrypted profile in agent.protected, while
 * RunAsync rereads it on every cycle. Each cycle gates on the MSI file, partner match and web
 * approval, sends status plus pending acknowledgements, and journals each command before deciding
 * its outcome. All state is shared through files under Folder, and exclusive lock files keep
 * configuration and the worker loop each to one holder.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Net.Http;
using Microsoft.Win32;
using OblaRo.Remote;
using System.Text.RegularExpressions;

namespace OblaRo.RemoteClient;

public static class StandaloneAgent
{
    /// <summary>
    /// Also used as the state folder name under CommonApplicationData when no override is set.
    /// </summary>
    public const string ServiceName = "GalaxyRemoteClient";
    /// <summary>
    /// Falls back to "Unknown" when the assembly carries no version; the value is reported in both
    /// remote_version and version.
    /// </summary>
    public static string ClientVersion => typeof(StandaloneAgent).Assembly.GetName().Version?.ToString() ?? "Unknown";
    // OBLARO_REMOTE_STATE_DIR moves the state folder where ProgramData does not exist (Linux runs).
    public static string Folder => Environment.GetEnvironmentVariable("OBLARO_REMOTE_STATE_DIR") is { Length: > 0 } folder
        ? folder : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ServiceName);
    /// <summary>
    /// Expression-bodied, so the executable is looked up again on every access rather than cached.
    /// </summary>
    public static string? DeskExecutable => RemoteDeskInventory.FindExecutable();

    /// <summary>
    /// Throws a bare InvalidDataException on the first broken rule. PartnerId must be 1–80 chars,
    /// Business 1–100 and Register 1–30, none blank or holding control characters. Code, with
    /// hyphens removed and then trimmed, must be exactly 24 hex digits:
    /// "0123-4567-89ab-cdef-0123-4567" passes, while a 23-digit code or one with 'g' fails.
    /// </summary>
    public static void Validate(PairRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.PartnerId) || request.PartnerId.Length > 80 ||
            string.IsNullOrWhiteSpace(request.Business) || request.Business.Length > 100 ||
            string.IsNullOrWhiteSpace(request.Register) || request.Register.Length > 30 ||
            new[] { request.PartnerId, request.Business, request.Register }.Any(s => s.Any(char.IsControl)) ||
            !Regex.IsMatch(request.Code.Replace("-", "").Trim(), "^[a-fA-F0-9]{24}$"))
            throw new InvalidDataException();
    }

    public static async Task ConfigureAsync(string json, CancellationToken token)
    {
        PairRequest request = JsonSerializer.Deserialize<PairRequest>(json) ?? throw new InvalidDataException();
        // PartnerId and Register are replaced from the MSI before validation, so the values sent
        // in the JSON for those fields never reach Validate.
        request = ResolveEnrollment(request);
        Validate(request);
        // FileShare.None makes this handle an exclusive lock held until the method returns; a
        // concurrent configure call fails to open the file instead of interleaving writes.
        await using var ownership = new FileStream(Path.Combine(Folder, "configure.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        string settingsPath = Path.Combine(Folder, "agent.protected");
        AgentProfile? current = RemoteProtectedFile.Read<AgentProfile>(settingsPath);
        // An existing profile is only amended, without contacting the gateway, so its device token
        // is kept. The partner must match case-insensitively, or the call is refused.
        if (current is not null)
        {
            if (!current.PartnerId.Equals(request.PartnerId, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
            RemoteProtectedFile.Write(settingsPath, current with { Business = request.Business, Register = request.Register, MsiPath = request.MsiPath });
            return;
        }
        string identityPath = Path.Combine(Folder, "identity.json");
        string? identity = RemoteState.Read<string>(identityPath);
        // An identity.json that exists but does not hold a 32-digit "N" Guid aborts the call
        // instead of silently replacing the computer's identity.
        if (File.Exists(identityPath) && (identity is null || !Guid.TryParseExact(identity, "N", out _))) throw new InvalidDataException();
        if (identity is null)
        {
            identity = Guid.NewGuid().ToString("N");
            RemoteState.Write(identityPath, identity);
        }
        string pendingPath = Path.Combine(Folder, "pairing.protected");
        PendingPair? pending = RemoteProtectedFile.Read<PendingPair>(pendingPath);
        // Record equality decides reuse. A retry with an identical request resends the same
        // AttemptId, while any changed field starts a new attempt.
        if (pending is null || pending.Request != request)
        {
            pending = new PendingPair(request, Guid.NewGuid().ToString());
            RemoteProtectedFile.Write(pendingPath, pending);
        }
        using var gateway = new RemoteGatewayClient();
        RemoteGatewayClient.PairResult paired = await gateway.PairAsync(request.Code, identity, request.PartnerId, pending.AttemptId, token);
        // The gateway must echo the partner id exactly (ordinal, case-sensitive), which is
        // stricter than the case-insensitive check on an existing profile.
        if (!paired.partnetId.Equals(request.PartnerId, StringComparison.Ordinal)) throw new InvalidDataException();
        // The profile is written before the pending file is deleted. If the process stops in
        // between, the next call finds a profile and takes the update branch.
        RemoteProtectedFile.Write(settingsPath, new AgentProfile(identity, paired.partnetId, paired.deviceToken, request.Business, request.Register) { MsiPath = request.MsiPath });
        File.Delete(pendingPath);
    }

    /// <summary>
    /// Uses request.MsiPath, or the default path when it is blank. The returned copy takes
    /// PartnerId, Register (from Station) and the resolved MsiPath from the MSI, and keeps Business
    /// and Code.
    /// </summary>
    public static PairRequest ResolveEnrollment(PairRequest request)
    {
        RemoteMsiIdentity msi = RemoteMsiIdentity.Read(string.IsNullOrWhiteSpace(request.MsiPath) ? RemoteMsiIdentity.DefaultPath() : request.MsiPath!);
        return request with { PartnerId = msi.PartnerId, Register = msi.Station, MsiPath = msi.MsiPath };
    }
    /// <summary>
    /// Matching is exact and case-sensitive: "&lt;refresh&gt;1&lt;/refresh&gt;" is DENIED. Free
    /// text of 1–254 chars without angle brackets or NUL is RECORDED. An empty string or a 255-char
    /// message is DENIED. The upgrade command never gets here because RunAsync handles it first.
    /// </summary>
    public static string Decide(string text) => text switch
    {
        "<REFRESH>1</REFRESH>" => "APPLIED",
        "<RUSTDESK>INSTALL</RUSTDESK>" => "LOCAL_ACTION_REQUIRED",
        "<RUSTDESK>ENABLE</RUSTDESK>" => "REMOTE_DESK_ENABLE",
        "<RUSTDESK>DISABLE</RUSTDESK>" => "REMOTE_DESK_DISABLE",
        _ when text.Length is > 0 and <= 254 && !text.Contains('<') && !text.Contains('>') && !text.Contains('\0') => "RECORDED",
        _ => "DENIED"
    };
    /// <summary>
    /// Returns the state and description that replace the empty placeholders chosen for
    /// REMOTE_DESK_ENABLE and REMOTE_DESK_DISABLE. The start type is set first, and a failure there
    /// stops immediately.
    /// </summary>
    private static async Task<(string State, string Description)> SetRemoteDeskEnabledAsync(bool enabled, CancellationToken token)
    {
        if (DeskExecutable is null) return ("NOT_INSTALLED", "OblaRo RemoteDesk is not installed on this computer.");
        string sc = Path.Combine(Environment.SystemDirectory, "sc.exe");
        if (enabled)
        {
            if ((await RemoteIdentity.RunAsync(sc, ["config", "OblaRo RemoteDesk", "start=", "auto"], TimeSpan.FromSeconds(8), token)).Code != 0)
                return ("ERROR", "Windows could not enable the RemoteDesk service.");
            var start = await RemoteIdentity.RunAsync(sc, ["start", "OblaRo RemoteDesk"], TimeSpan.FromSeconds(12), token);
            string state = await WindowsRemoteEffects.ServiceStateAsync("OblaRo RemoteDesk", token);
            // The queried service state decides the outcome, and the start exit code only picks
            // the error text. A non-zero start on a service already RUNNING still yields APPLIED.
            return state == "RUNNING" ? ("APPLIED", "RemoteDesk enabled and running.") : ("ERROR", start.Code == 0 ? "RemoteDesk did not reach the running state." : "Windows could not start RemoteDesk.");
        }
        if ((await RemoteIdentity.RunAsync(sc, ["config", "OblaRo RemoteDesk", "start=", "disabled"], TimeSpan.FromSeconds(8), token)).Code != 0)
            return ("ERROR", "Windows could not disable the RemoteDesk service.");
        var stop = await RemoteIdentity.RunAsync(sc, ["stop", "OblaRo RemoteDesk"], TimeSpan.FromSeconds(12), token);
        string stopped = await WindowsRemoteEffects.ServiceStateAsync("OblaRo RemoteDesk", token);
        // Mirrors the enable path: STOPPED means APPLIED whatever the stop exit code was.
        return stopped == "STOPPED" ? ("APPLIED", "RemoteDesk disabled and stopped.") : ("ERROR", stop.Code == 0 ? "RemoteDesk did not reach the stopped state." : "Windows could not stop RemoteDesk.");
    }
    /// <summary>
    /// RunAsync increments failures before calling this, so the first failed cycle passes 1.
    /// </summary>
    public static int RetrySeconds(int failures) => RemoteRetryPolicy.DelaySeconds(failures);

    /// <summary>
    /// Returns a readable existing profile unchanged. If agent.protected exists but cannot be read,
    /// or a pairing is pending, it throws rather than overwrite state that manual recovery may
    /// need; RunAsync turns that into a CONNECTION_RETRY cycle.
    /// </summary>
    public static AgentProfile PrepareAutomaticRegistration(string folder, RemoteMsiIdentity identity)
    {
        string path = Path.Combine(folder, "agent.protected");
        AgentProfile? configured = RemoteProtectedFile.Read<AgentProfile>(path);
        if (configured is not null) return configured;
        if (File.Exists(path) || File.Exists(Path.Combine(folder, "pairing.protected")))
            throw new InvalidDataException("Keep the existing registration for recovery.");

        string identityPath = Path.Combine(folder, "identity.json");
        string? id = RemoteState.Read<string>(identityPath);
        if (File.Exists(identityPath) && (id is null || !Guid.TryParseExact(id, "N", out _)))
            throw new InvalidDataException();
        if (id is null)
        {
            id = Guid.NewGuid().ToString("N");
            RemoteState.Write(identityPath, id);
        }
        // The device token is 32 random bytes as 64 lowercase hex chars. The machine name fills
        // the Business slot and the station fills Register. The profile stays unusable for polling
        // until the web flow approves it.
        var profile = new AgentProfile(
            id, identity.PartnerId,
            Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
            Environment.MachineName, identity.Station)
        { MsiPath = identity.MsiPath, PendingWebAuthorization = true };
        RemoteProtectedFile.Write(path, profile);
        return profile;
    }

    /// <summary>
    /// Reads the MsiPath entry of pos-application.json. A missing file, missing key or blank value
    /// falls back to the default MSI path.
    /// </summary>
    public static string InstalledMsiPath(string folder)
    {
        var values = RemoteState.Read<Dictionary<string, string>>(Path.Combine(folder, "pos-application.json"));
        return values is not null && values.TryGetValue("MsiPath", out string? path) && !string.IsNullOrWhiteSpace(path) ? path! : RemoteMsiIdentity.DefaultPath();
    }

    public static async Task RunAsync(CancellationToken token)
    {
        // Exclusive lock file so only one worker loop runs against this state folder at a time.
        await using var ownership = new FileStream(Path.Combine(Folder, "worker.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var log = new AgentLog(Path.Combine(Folder, "agent.log"));
        log.Write("SERVICE_STARTED");
        // Maximum count 1 collapses a burst of supervisor state changes into a single wake-up. A
        // Release on a full semaphore, or after disposal, is swallowed.
        using var remoteDeskChanged = new SemaphoreSlim(0, 1);
        await using var remoteDeskSupervisor = RemoteDeskServiceSupervisor.Start(Folder, token);
        remoteDeskSupervisor.StateChanged += () =>
        { try { remoteDeskChanged.Release(); } catch (Exception x) when (x is SemaphoreFullException or ObjectDisposedException) { } };
        await using var support = new SupportPipeService(token);
        using var gateway = new RemoteGatewayClient();
        string? journalPath = Path.Combine(Folder, "journal.protected");
        await using var presence = new RemotePresenceClient(log.Write, token);
        await using var requests = new RemoteRequestChannel(log.Write, token);
        // Connection events fire outside the loop, so health fields and the file write share this
        // lock. Monitor is reentrant, so SetHealth can call WriteHealth while holding it.
        var healthGate = new object();
        bool paired = false;
        DateTimeOffset? lastContact = null;
        string healthState = "STARTING";
        // Writes a snapshot of all health fields. IO and access failures are logged, not thrown,
        // so health reporting never stops the loop.
        void WriteHealth()
        {
            lock (healthGate)
            {
                try
                {
                    RemoteState.Write(Path.Combine(Folder, "health.json"), new RemoteAgentHealth(
                        DateTimeOffset.UtcNow, Environment.ProcessId, paired, lastContact,
                        presence.Connected, presence.LastPong, requests.Connected, healthState));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { log.Write("HEALTH_WRITE_FAILED"); }
            }
        }
        // Null arguments keep the previous paired flag and last contact time; only the state
        // string always changes.
        void SetHealth(string state, bool? isPaired = null, DateTimeOffset? contact = null)
        {
            lock (healthGate)
            {
                healthState = state;
                if (isPaired is not null) paired = isPaired.Value;
                if (contact is not null) lastContact = contact;
                WriteHealth();
            }
        }
        presence.ConnectionStateChanged += () => WriteHealth();
        requests.ConnectionStateChanged += () => WriteHealth();
        WriteHealth();
        // The journal persists through these delegates to journal.protected, so command records
        // survive restarts.
        var journal = new RemoteJournal(
            () => RemoteProtectedFile.Read<JournalRecord[]>(journalPath),
            rows => RemoteProtectedFile.Write(journalPath!, rows));
        int failures = 0;
        // Starts true so the first cycle polls immediately instead of waiting for a request.
        bool pollRequested = true;
        // Whether the last successful poll advertised presence_version. A mismatch with the
        // current presence setup forces a fresh poll so the server learns of the change.
        bool advertisedPresence = false;
        try
        {
        while (!token.IsCancellationRequested)
        {
            int delay = 60;
            try
            {
                // Reread on every cycle, so a profile written by ConfigureAsync or the web
                // approval is picked up without a restart.
                AgentProfile? profile = RemoteProtectedFile.Read<AgentProfile>(Path.Combine(Folder, "agent.protected"));
                string msiPath = profile?.MsiPath ?? InstalledMsiPath(Folder);
                // Without the MSI, both channels are turned off and the loop sleeps 30 seconds
                // without counting a failure. Paired is reported only for a web-authorized
                // profile.
                if (!File.Exists(msiPath))
                {
                    presence.Configure(null);
                    requests.Configure(null);
                    SetHealth("MSI_REQUIRED", profile is not null && !profile.PendingWebAuthorization);
                    log.Write("MSI_REQUIRED");
                    await Task.Delay(TimeSpan.FromSeconds(30), token);
                    continue;
                }
                RemoteMsiIdentity msi = RemoteMsiIdentity.Read(msiPath);

                var localStore = new RemoteLocalStatus(RemoteLocalStatus.PathForMsi(msiPath));
                // Creates the local status file on first use so Read has something to load.
                if (!File.Exists(RemoteLocalStatus.PathForMsi(msiPath))) localStore.EnsureCreated();
                LocalStatus localStatus = localStore.Read();
                profile ??= PrepareAutomaticRegistration(Folder, msi);
                // Ordinal comparison: a partner id that differs even in case parks the agent until
                // the profile is replaced.
                if (!msi.PartnerId.Equals(profile.PartnerId, StringComparison.Ordinal))
                {
                    presence.Configure(null);
                    requests.Configure(null);
                    SetHealth("PARTNER_CHANGED", !profile.PendingWebAuthorization);
                    log.Write("PARTNER_CHANGED");
                    await Task.Delay(TimeSpan.FromSeconds(30), token);
                    continue;
                }
                // An automatically registered profile only runs discovery until approved. A
                // refusal resets failures and waits 30 seconds. Approval is persisted before the
                // channels are configured, so a restart does not ask again.
                if (profile.PendingWebAuthorization)
                {
                    presence.Configure(null);
                    requests.Configure(null);
                    SetHealth("WAITING_WEB_REQUEST", false);
                    var discovery = new Dictionary<string, string>
                    {
                        ["pc_nombre"] = Environment.MachineName, ["negocio"] = profile.Business,
                        ["caja"] = msi.Station, ["windows"] = RuntimeInformation.OSDescription,
                        ["arquitectura"] = RuntimeInformation.OSArchitecture.ToString(), ["remote_version"] = ClientVersion
                    };
                    PosApplicationInventory.ReadConfigured(Folder).AddTo(discovery);
                    var state = await gateway.DiscoverAsync(new RemoteSettings(profile.PcId, profile.PartnerId, profile.DeviceToken, "", ""), discovery, token);
                    if (!state.approved) { failures = 0; log.Write("WAITING_WEB_REQUEST"); await Task.Delay(TimeSpan.FromSeconds(30), token); continue; }
                    profile = profile with { PendingWebAuthorization = false };
                    RemoteProtectedFile.Write(Path.Combine(Folder, "agent.protected"), profile);
                    log.Write("WEB_AUTHORIZED");
                }
                presence.Configure(new RemoteSettings(profile.PcId, profile.PartnerId, profile.DeviceToken, "", AppContext.BaseDirectory));
                requests.Configure(new RemoteSettings(profile.PcId, profile.PartnerId, profile.DeviceToken, "", AppContext.BaseDirectory));
                // Reports CONNECTION_RETRY while the previous cycle's failure count is still
                // non-zero; a successful poll later sets READY.
                SetHealth(failures == 0 ? "READY" : "CONNECTION_RETRY", true);
                // Skips the full poll when none is requested, the request channel is connected and
                // presence advertisement is unchanged. It waits up to 60 seconds for a manager
                // request or a RemoteDesk change, then restarts the cycle.
                if (!pollRequested && requests.Connected && advertisedPresence == presence.Configured)
                {
                    pollRequested = await WaitForPollAsync(
                        ct => requests.WaitAsync(TimeSpan.FromSeconds(60), ct),
                        remoteDeskChanged,
                        token);
                    continue;
                }
                var remoteDesk = new RemoteDeskInventory(Folder, profile.PcId);
                await remoteDesk.RefreshAsync(token);
                var status = new Dictionary<string, string>
                {
                    ["pc_id"] = profile.PcId, ["idpartnet"] = msi.PartnerId, ["negocio"] = profile.Business,
                    ["caja"] = msi.Station, ["pc_nombre"] = Environment.MachineName, ["windows"] = RuntimeInformation.OSDescription,
                    ["arquitectura"] = RuntimeInformation.OSArchitecture.ToString(),
                    ["remote_version"] = ClientVersion, ["version"] = ClientVersion, ["mode"] = "independent",
                    ["oblaro"] = localStatus.OblaRo.ToString(), ["newversion"] = localStatus.NewVersion.ToString(),
                    ["scanner"] = localStatus.Scanner.ToString(), ["support_recording_version"] = support.Capable ? "2" : "0",
                    ["support_device_check_version"] = "1",
                    ["rustdesk_id"] = remoteDesk.Id, ["rustdesk_version"] = remoteDesk.Version, ["rustdesk_service"] = remoteDesk.Service,
                    ["estado"] = "online"
                };
                remoteDesk.AddCredentialStatus(status);
                RemoteDeskServiceSupervisor.AddStatus(status, Folder);
                PosApplicationInventory.ReadConfigured(Folder).AddTo(status);
                // Advertised only while presence is configured; the value is remembered after the
                // poll to detect later changes.
                if (presence.Configured) status["presence_version"] = "1";
                RemoteUpgrade.Report(Folder, journal);
                // Acknowledgements are confirmed only after PollAsync succeeds, so a failed poll
                // resends the same ones on the next cycle.
                RemoteAck[] acks = journal.Pending();
                RemotePoll response = await gateway.PollAsync(new RemoteSettings(profile.PcId, profile.PartnerId, profile.DeviceToken, "", AppContext.BaseDirectory), status, acks, token);
                bool credentialReconciled = false;
                // A reconciliation failure is logged as pending and does not fail the cycle; only
                // cancellation of the service token escapes.
                try
                {
                    credentialReconciled = await remoteDesk.ReconcileAsync(response.remoteDeskCredential, token);
                    log.Write(credentialReconciled || remoteDesk.CredentialState == "VERIFIED" ? "REMOTEDESK_CREDENTIAL_VERIFIED" : remoteDesk.CredentialIssue == "CONFIGURATION_CHANGED" ? "REMOTEDESK_CREDENTIAL_CHANGED" : "REMOTEDESK_CREDENTIAL_PENDING");
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch { log.Write("REMOTEDESK_CREDENTIAL_PENDING"); }
                support.Notify(response.supportRecording);
                support.NotifyDeviceCheck(response.supportDeviceCheck);
                SetHealth("READY", true, DateTimeOffset.UtcNow);
                advertisedPresence = status.ContainsKey("presence_version");
                journal.Confirm(acks.Select(a => a.command_id));
                foreach (RemoteCommand command in response.commands)
                {
                    token.ThrowIfCancellationRequested();
                    // A successful heartbeat is the server authority for expiry. Never invent a
                    // missing clock from the local one, and keep the two authorities equally strict.
                    if (response.expiresAt is not long heartbeatExpiry || command.expiresAt is not long commandExpiry)
                        continue;
                    // The stricter of the two expiries wins. With heartbeat 1000 and command 900,
                    // the effective expiry is 900, and the command is skipped once the clock
                    // reaches 900.
                    long effectiveExpiry = Math.Min(heartbeatExpiry, commandExpiry);
                    if (effectiveExpiry <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                        continue;
                    JournalRecord? existing = journal.Find(command.command_id);
                    // A redelivered command id is not executed again, only marked repeated. The
                    // same id with different text throws, which sends the whole cycle to the retry
                    // path.
                    if (existing is not null)
                    {
                        if (existing.Text != command.texto) throw new InvalidDataException();
                        journal.Repeat(existing.Id);
                        continue;
                    }
                    // The record is opened before the command runs, so an interruption mid-command
                    // still leaves it in the journal.
                    journal.Begin(command, DateTimeOffset.UtcNow);
                    // The upgrade command is matched case-insensitively, unlike the exact matches
                    // in Decide.
                    string state = command.texto.Equals("<STATUS>UPDATE</STATUS>", StringComparison.OrdinalIgnoreCase)
                        ? RemoteUpgrade.Queue(Folder, command.command_id) : Decide(command.texto);
                    string description = state switch
                    {
                        "APPLIED" => "Inventory refreshed.",
                        "RECORDED" => "Support message stored in the independent agent.",
                        "QUEUED" => "Internet upgrade requested. OblaRo will download the matching package and wait for the POS to close.",
                        "LOCAL_ACTION_REQUIRED" => "The required update or auxiliary component is not installed on this computer.",
                        "REMOTE_DESK_ENABLE" => "",
                        "REMOTE_DESK_DISABLE" => "",
                        _ => "This operation is not permitted by the independent agent."
                    };
                    if (state is "REMOTE_DESK_ENABLE" or "REMOTE_DESK_DISABLE")
                        (state, description) = await SetRemoteDeskEnabledAsync(state == "REMOTE_DESK_ENABLE", token);
                    journal.Complete(command.command_id, state, description);
                }
                failures = 0;
                // Next(0, 11) adds 0–10 inclusive as jitter to the computed poll delay.
                delay = RemoteCommandRules.PollDelay(response, DateTimeOffset.UtcNow, Random.Shared.Next(0, 11));
                // Heartbeat: one low-noise success entry per poll cycle.
                log.Write("CONNECTED");
                // After a credential change is reconciled, the loop polls again at once so the
                // server sees the new credential status.
                if (credentialReconciled) { pollRequested = true; continue; }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch
            {
                // A failed cycle increments failures first, then takes the backoff delay for that
                // count.
                delay = RetrySeconds(++failures); SetHealth("CONNECTION_RETRY");
                log.Write("CONNECTION_RETRY");
            }
            // Keep retrying while requests remain. Once at no-command steady state, wait for either
            // the bounded poll interval or a manager request.
            if (failures == 0 && journal.Pending().Length > 0) continue;
            // Waits for the computed delay, a manager request, or a RemoteDesk state change,
            // whichever comes first.
            pollRequested = await WaitForPollAsync(ct => requests.WaitAsync(TimeSpan.FromSeconds(delay), ct, failures > 0), remoteDeskChanged, token);
            // After a failure, or with the request channel down, the next cycle always polls
            // instead of taking the wait-only shortcut.
            if (failures > 0 || !requests.Connected) pollRequested = true;
        }
        }
        finally { presence.Configure(null); requests.Configure(null); SetHealth("STOPPED"); log.Write("SERVICE_STOPPED"); }
    }

    /// <summary>
    /// Races the remote wait against the local semaphore and returns true if either fired. The
    /// loser is cancelled, then both tasks are awaited, so no task is left running. If both
    /// completed before cancellation, both count and the semaphore slot is consumed.
    /// </summary>
    public static async Task<bool> WaitForPollAsync(Func<CancellationToken, Task<bool>> remoteWait,
        SemaphoreSlim localChanged, CancellationToken token)
    {
        // Fails fast when the service token is already cancelled, before starting either wait.
        token.ThrowIfCancellationRequested();
        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(token);
        Task<bool> remote = remoteWait(waiting.Token);
        Task local = localChanged.WaitAsync(waiting.Token);
        await Task.WhenAny(remote, local);
        // Cancelling stops the losing wait so it cannot consume a later semaphore release meant
        // for the next call.
        waiting.Cancel();

        bool changed = false;
        try { await local; changed = true; }
        catch (OperationCanceledException) when (waiting.IsCancellationRequested) { }
        bool requested = false;
        try { requested = await remote; }
        catch (OperationCanceledException) when (waiting.IsCancellationRequested) { }
        // Cancellation of the outer token surfaces as an exception rather than as a false result.
        token.ThrowIfCancellationRequested();
        return changed || requested;
    }
}
