/*
 * Runs a local named-pipe server through which a support helper process, or the registered
 * point-of-sale application, in the active interactive session asks for remote support operations,
 * which are then relayed to a support gateway. A background loop creates one pipe per connection,
 * classifies the connecting process and hands one request to HandleAsync under a 60-second limit.
 * Cases announced through Notify wait in the pending map until a consent request turns them into
 * grants. Grants are persisted to a protected file and reloaded on construction, and they gate
 * later capture claims, uploads and events. Diagnostic reports go to an outbox, and outcomes are
 * appended to a daily event log under one lock.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using OblaRo.Remote;

namespace OblaRo.RemoteClient;

internal sealed class SupportPipeService : IAsyncDisposable
{
    /// <summary>
    /// Windows API that returns the process ID of the client connected to a pipe handle; it is used
    /// both to vet the caller and to record which process gave recording consent.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint pid);
    /// <summary>
    /// A consented case: CaptureId fixes the recording identity, ExpiresAt is in Unix milliseconds,
    /// Completed is set after a successful upload, Claimed after capture_grant, and Window and
    /// OwnerProcessId are only non-zero when consent came from the point-of-sale client.
    /// </summary>
    private sealed record Grant(SupportPending Pending, string CaptureId, long ExpiresAt, bool Completed = false,
        long Window = 0, bool Claimed = false, int OwnerProcessId = 0);
    /// <summary>
    /// Linked to the constructor token and cancelled by DisposeAsync, which stops both the pipe
    /// loop and the diagnostics outbox.
    /// </summary>
    private readonly CancellationTokenSource stopping;
    private readonly Task worker;
    private readonly SupportDiagnosticsOutbox diagnostics;
    private readonly SupportDeviceCheckInbox deviceChecks;
    /// <summary>
    /// Cases known to this process, keyed by caseId; a case stays here after consent, and is
    /// removed only when consent is declined.
    /// </summary>
    private readonly ConcurrentDictionary<string, SupportPending> pending = new();
    /// <summary>
    /// Granted cases keyed by caseId; membership hides a case from Notify and from the pending
    /// lookups.
    /// </summary>
    private readonly ConcurrentDictionary<string, Grant> authorized = new();
    /// <summary>
    /// Used as a set of commandIds so each command launches the consent prompt only once; entries
    /// are not removed here.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> announced = new();
    /// <summary>
    /// Shared by both loggers so that lines written to the same daily file do not interleave.
    /// </summary>
    private readonly object logGate = new();
    /// <summary>
    /// The helper executable is launched by Notify and matched against the client's main module
    /// path in TrustedClient.
    /// </summary>
    private readonly string helper = Path.Combine(AppContext.BaseDirectory, "OblaRo.Support.exe");
    public SupportPipeService(CancellationToken token)
    {
        stopping = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            // Restores saved grants so consent survives a restart; a missing file yields an empty
            // set, and invalid or already expired entries are skipped, with both maps filled for
            // each kept entry.
            foreach (var i in RemoteProtectedFile.Read<Grant[]>(GrantPath) ?? [])
            {
                if (!SupportProtocol.Valid(i.Pending) || !SupportProtocol.IsGuid(i.CaptureId) ||
                    i.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) continue;
                authorized[i.Pending.caseId] = i;
                pending[i.Pending.caseId] = i.Pending;
            }
        }
        catch (Exception error) { Log(null, "support_recovery_read_failed", error); }
        // The outbox receives the Settings method itself, so the device profile is read when
        // needed and not captured once here.
        diagnostics = new SupportDiagnosticsOutbox(StandaloneAgent.Folder, Settings, LogDiagnostics, stopping.Token);
        deviceChecks = new SupportDeviceCheckInbox(StandaloneAgent.Folder);
        // Started last, because HandleAsync relies on the maps, the outbox and the inbox being
        // ready.
        worker = Task.Run(() => RunAsync(stopping.Token));
    }
    private static string GrantPath => Path.Combine(StandaloneAgent.Folder, "support-grants.protected");
    /// <summary>
    /// Rewrites the whole file with the unexpired grants only, capped at 100 entries in dictionary
    /// order; called after every grant change.
    /// </summary>
    private void PersistGrants() => RemoteProtectedFile.Write(GrantPath,
        authorized.Values.Where(x => x.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            .Take(100).ToArray(), true);
    public void NotifyDeviceCheck(SupportDeviceCheck? value)
    {
        // Settings() throws while the device is not approved; that failure is logged as a
        // rejection and not passed on to the caller, with "unknown" as the id for a null value.
        try { deviceChecks.Receive(Settings(), value, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); }
        catch (Exception error) { LogDiagnostics(value?.requestId ?? "unknown", "diagnostics_request_rejected", error); }
    }
    public void Notify(SupportPending value)
    {
        // Ignored when the helper cannot run, the case is invalid, or the case already holds a
        // grant.
        if (!Capable || !SupportProtocol.Valid(value) || authorized.ContainsKey(value.caseId)) return;
        // Always refreshes the cached case, but the prompt below is launched only the first time
        // its commandId is seen.
        pending[value.caseId] = value;
        if (!announced.TryAdd(value.commandId, 0)) return;
        // Fire-and-forget so the caller is not blocked by file reads or process launch; any
        // failure ends up only in the log.
        _ = Task.Run(() =>
        {
            try
            {
                var app = RemoteState.Read<PosApplicationRegistration>(Path.Combine(StandaloneAgent.Folder,
                    "pos-application.json"));
                var native = app != null && File.Exists(app.ExecutablePath) &&
                    Version.TryParse(FileVersionInfo.GetVersionInfo(app.ExecutablePath).FileVersion, out var version) &&
                    version >= new Version(1, 0, 217, 343);
                Log(value.caseId, native ? "native_consent_pending" :
                    SupportInteractiveSession.Launch(helper) ? "consent_requested" : "interactive_session_unavailable");
            }
            catch (Exception error) { Log(value.caseId, "consent_launch_failed", error); }
        });
    }
    private RemoteSettings Settings()
    {
        // Every gateway call starts here, so until a profile exists and web authorization is
        // finished, requests fail with DEVICE_APPROVAL_REQUIRED.
        var profile = RemoteProtectedFile.Read<AgentProfile>(Path.Combine(StandaloneAgent.Folder, "agent.protected")) ??
            throw new SupportGatewayException(null, "DEVICE_APPROVAL_REQUIRED");
        if (profile.PendingWebAuthorization) throw new SupportGatewayException(null, "DEVICE_APPROVAL_REQUIRED");
        return new RemoteSettings(profile.PcId, profile.PartnerId, profile.DeviceToken, "", AppContext.BaseDirectory);
    }
    private async Task RunAsync(CancellationToken token)
    {
        // The last failure code and when it was logged, used only to throttle repeated logging.
        string? accessFailure = null;
        var accessLoggedAt = DateTimeOffset.MinValue;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // No client is accepted until process query access is prepared; on failure the
                // loop retries every 5 seconds.
                var access = SupportProcessQueryAccess.EnsureCurrentProcess();
                if (!access.Success)
                {
                    var code = access.Code + ":" + access.NativeError;
                    var now = DateTimeOffset.UtcNow;
                    // Logs when the failure code changes or 5 minutes have passed, so a steady
                    // failure retried every 5 seconds logs about once per 60 attempts.
                    if (code != accessFailure || now - accessLoggedAt >= TimeSpan.FromMinutes(5))
                    {
                        var failure = new SupportGatewayException(null, access.Code);
                        failure.Data["Support.NativeError"] = access.NativeError;
                        failure.Data["Support.Method"] = "EnsureCurrentProcess";
                        Log(null, "support_identity_access_pending", failure);
                        accessFailure = code;
                        accessLoggedAt = now;
                    }
                    await Task.Delay(TimeSpan.FromSeconds(5), token);
                    continue;
                }
                // Logs recovery after a failure, or whenever the access setup reports a change.
                if (access.Changed || accessFailure != null) Log(null,
                    "support_identity_query_access_prepared");
                accessFailure = null;
                // Network logons are denied outright even though they are also authenticated
                // users, so only local callers reach the read/write rule, and SYSTEM keeps full
                // control.
                var security = new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(
                    WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl,
                    AccessControlType.Deny));
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(
                    WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(
                    WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite,
                    AccessControlType.Allow));
                // One instance only, so clients are served one at a time, and the pipe is disposed
                // and recreated on every loop pass.
                using var pipe = NamedPipeServerStreamAcl.Create("OblaRo.Support.v1", PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 64 * 1024, 64 * 1024, security);
                await pipe.WaitForConnectionAsync(token);
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
                // The 60-second cap covers the whole request, including a recording upload.
                limit.CancelAfter(TimeSpan.FromSeconds(60));
                // 0 rejects the client, 1 is the helper with full access, and 2 is the POS,
                // limited to callback actions.
                var trust = TrustedClient(pipe);
                if (trust == 0) Log(null, "untrusted_local_client");
                else await HandleAsync(pipe, limit.Token, trust == 2);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception error)
            {
                // Any other failure is logged and followed by a short pause, so a persistent error
                // does not spin the loop.
                Log(null, "support_request_failed", error);
                try { await Task.Delay(500, token); } catch (OperationCanceledException) { break; }
            }
        }
    }
    /// <summary>
    /// Returns 0 unless the client runs in the current active, non-zero session; the helper path
    /// gives 1, and a READY registered POS executable gives 2. Any exception, such as the process
    /// exiting or access to MainModule being refused, also gives 0.
    /// </summary>
    private int TrustedClient(NamedPipeServerStream pipe)
    {
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var client)) return 0;
        try
        {
            using var process = Process.GetProcessById((int)client);
            if (process.SessionId <= 0 || (uint)process.SessionId != SupportInteractiveSession.ActiveSession()) return 0;
            var path = process.MainModule?.FileName;
            if (string.Equals(path, helper, StringComparison.OrdinalIgnoreCase)) return 1;
            var app = RemoteState.Read<PosApplicationRegistration>(Path.Combine(StandaloneAgent.Folder,
                "pos-application.json"));
            return app != null && PosApplicationInventory.Read(app.ExecutablePath).State == "READY" &&
                string.Equals(path, Path.GetFullPath(app.ExecutablePath),
                StringComparison.OrdinalIgnoreCase) ? 2 : 0;
        }
        catch { return 0; }
    }
    /// <summary>
    /// Allowlist for POS clients; capture_config, pending, capture_grant, upload and event are left
    /// to the helper.
    /// </summary>
    internal static bool CallbackActionAllowed(string action) => action is "callback_config" or "create" or
        "revise" or "case_status" or "case_retry" or "pending_local" or "consent" or "diagnostics_submit";
    private async Task HandleAsync(NamedPipeServerStream pipe, CancellationToken token, bool callbackOnly = false)
    {
        SupportLocalRequest? request = null;
        try
        {
            request = await SupportProtocol.ReadAsync<SupportLocalRequest>(pipe, token);
            // The helper-only check runs before anything else in the request is looked at.
            if (callbackOnly && !CallbackActionAllowed(request.action))
                throw new InvalidDataException("This operation requires the recording worker.");
            if (request.action is "create" or "revise")
                request = request with { language = SupportCallbackLanguage.Normalize(request.language) };
            // The reverse restriction: technical reports are accepted only from the POS, not from
            // the helper.
            if (request.action == "diagnostics_submit" && !callbackOnly)
                throw new InvalidDataException("This operation requires the registered point of sale.");
            // Read before dispatch, so an unapproved device turns any action into the error
            // response below.
            var settings = Settings();
            using var client = new SupportGatewayClient();
            SupportLocalResponse response;
            if (request.action == "diagnostics_submit")
            {
                SupportDiagnostics.Validate(request.diagnosticReport);
                // Technical reports must carry none of the recording or customer fields; any one
                // set rejects the whole request.
                if (request.caseId != null || request.captureId != null || request.bytes != 0 ||
                    request.captureWindow != 0 || request.name != null || request.phone != null || request.issue != null ||
                    request.state != null || request.storeName != null || request.language != null ||
                    request.consented || request.audioConsent)
                    throw new InvalidDataException("Technical reports do not accept recording or customer data.");
                // A requestId ties the report to a device check, which must agree with it.
                if (request.requestId != null)
                    deviceChecks.ValidateSubmission(settings, request.requestId, request.diagnosticReport);
                // The display state must be valid, and it may only appear together with a
                // requestId.
                if (!SupportDeviceCheckRules.ValidDisplayState(request.diagnosticDisplayState) ||
                    request.requestId == null && request.diagnosticDisplayState != null)
                    throw new InvalidDataException("Invalid support display outcome.");
                var receipt = diagnostics.Enqueue(settings, request.diagnosticReport!, request.requestId,
                    request.diagnosticDisplayState);
                // Success is false only for the rejected state; stored and pending-delivery both
                // count as success with different detail texts.
                response = new SupportLocalResponse(receipt.State != "rejected", receipt.State,
                    detail: receipt.State == "stored" ? "The original support report is stored." :
                        receipt.State == "rejected" ? "The original support report was retained for review after rejection." :
                        "The original support report is saved locally; delivery is pending.")
                {
                    diagnosticReportId = receipt.ReportId, diagnosticSha256 = receipt.Sha256,
                    diagnosticRequestId = request.requestId, diagnosticDisplayState = request.diagnosticDisplayState
                };
                // This branch writes its own response and returns early, skipping the shared write
                // at the end.
                await SupportProtocol.WriteAsync(pipe, response, token);
                return;
            }
            if (request.action == "pending_local")
            {
                // Answered locally without the gateway: the first valid case that has no grant
                // yet, in dictionary order.
                var next = pending.Values.FirstOrDefault(x => SupportProtocol.Valid(x) &&
                    !authorized.ContainsKey(x.caseId));
                response = next == null ? new SupportLocalResponse(true, "waiting") :
                    new SupportLocalResponse(true, "consent_required", next.caseId, maxSeconds: next.maxSeconds,
                        expiresAt: next.expiresAt);
                // A device check request is only handed to POS clients; the helper always gets
                // null.
                response = response with { supportDeviceCheck = callbackOnly ? deviceChecks.Next(settings, diagnostics.HasRequest,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) : null };
            }
            else if (request.action == "callback_config")
            {
                var registered = RemoteProtectedFile.Read<AgentProfile>(Path.Combine(
                    StandaloneAgent.Folder, "agent.protected"))?.Business;
                // The business name is used only when it is 1 to 100 characters long and is not
                // merely the machine name; otherwise a placeholder is returned and the gap is
                // logged.
                if (registered is { Length: > 0 and <= 100 } && !registered.Equals(
                    Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    response = new SupportLocalResponse(true, "callback_config", storeName: registered)
                        { languageSelectionSupported = true };
                else
                {
                    Log(null, "store_name_unavailable");
                    response = new SupportLocalResponse(true, "callback_config",
                        storeName: "Not available") { languageSelectionSupported = true };
                }
            }
            else if (request.action == "capture_config")
            {
                var app = RemoteState.Read<PosApplicationRegistration>(Path.Combine(StandaloneAgent.Folder,
                    "pos-application.json"))?.ExecutablePath;
                // Returns the full path of the registered executable only when the inventory
                // reports it READY.
                response = app != null && PosApplicationInventory.Read(app).State == "READY"
                    ? new SupportLocalResponse(true, "capture_config", captureExecutable: Path.GetFullPath(app))
                    : new SupportLocalResponse(false, "capture_unavailable");
            }
            else if (request.action is "case_status" or "case_retry" && SupportProtocol.IsGuid(request.caseId))
            {
                // Needs a GUID caseId; without one, this condition fails and the request drops
                // through to the later branches.
                var json = request.action == "case_retry"
                    ? await client.RetryConfigurationAsync(settings, request.caseId!, token)
                    : await client.StatusAsync(settings, request.caseId!, token);
                // A missing state becomes "unconfirmed"; e.g. a response without a state field
                // still succeeds with that state.
                var state = json.TryGetProperty("state", out var value) ? value.GetString() : "unconfirmed";
                response = new SupportLocalResponse(true, state ?? "unconfirmed", request.caseId);
            }
            else if (request.action is "create" or "revise" && SupportProtocol.IsGuid(request.requestId) &&
                request.consented && request.audioConsent && request.name is { Length: > 0 and <= 100 } &&
                request.phone is { Length: > 0 and <= 30 } && request.issue is { Length: <= 2000 } &&
                request.storeName is { Length: > 0 and <= 100 })
            {
                // Reached only with a GUID requestId, both consents given, a name of 1–100 and a
                // phone of 1–30 characters, a non-null issue of at most 2000 characters and a
                // store name of 1–100 characters.
                var json = request.action == "revise" ? await client.ReviseAsync(settings, request, token) :
                    await client.CreateAsync(settings, request, token);
                var caseId = json.TryGetProperty("caseId", out var caseValue) ? caseValue.GetString() : null;
                // The gateway must return a GUID caseId, because later requests look cases up by
                // it.
                if (!SupportProtocol.IsGuid(caseId))
                    throw new InvalidDataException("Invalid support case response.");
                var state = json.TryGetProperty("state", out var stateValue) ? stateValue.GetString() : "unconfirmed";
                // An absent detailsAccepted counts as accepted; any value other than JSON true
                // makes the response report failure while still returning the caseId.
                var details = !json.TryGetProperty("detailsAccepted", out var accepted) ||
                    accepted.ValueKind == JsonValueKind.True;
                var code = json.TryGetProperty("code", out var issue) && issue.ValueKind == JsonValueKind.String
                    ? issue.GetString() : null;
                response = new SupportLocalResponse(details, state ?? "unconfirmed", caseId)
                    { code = code, detailsAccepted = details };
                Log(caseId, response.state);
            }
            else if (request.action == "pending")
            {
                // The gateway's case is preferred and cached; when it is not valid, the first
                // local case without a grant is offered instead.
                var remote = await client.PendingAsync(settings, token);
                if (SupportProtocol.Valid(remote)) pending[remote.caseId] = remote;
                else remote = pending.Values.FirstOrDefault(x => SupportProtocol.Valid(x) &&
                    !authorized.ContainsKey(x.caseId));
                response = remote == null ? new SupportLocalResponse(true, "waiting") :
                    new SupportLocalResponse(true, "consent_required", remote.caseId,
                        maxSeconds: remote.maxSeconds, expiresAt: remote.expiresAt);
            }
            else if (SupportProtocol.IsGuid(request.caseId) &&
                pending.TryGetValue(request.caseId!, out var value) && SupportProtocol.Valid(value) &&
                SupportProtocol.IsGuid(request.captureId))
            {
                // All requests from here on name a cached, valid case by GUID and a GUID
                // captureId.
                if (request.action == "consent")
                {
                    uint claimant = 0;
                    // A POS consent must come with a readable client process ID and a positive
                    // window; a decline, or consent through the helper, needs neither, and
                    // claimant stays 0.
                    if (callbackOnly && request.consented && (!GetNamedPipeClientProcessId(
                            pipe.SafePipeHandle.DangerousGetHandle(), out claimant) || request.captureWindow <= 0))
                        throw new InvalidDataException("Recording consent must belong to this POS window.");
                    // A case has one recording identity: a different captureId is refused, while
                    // repeating the same one returns the stored grant without calling the gateway
                    // again.
                    if (authorized.TryGetValue(value.caseId, out var prior) && prior.CaptureId != request.captureId)
                        throw new InvalidOperationException("This case already has an original recording identity.");
                    if (authorized.TryGetValue(value.caseId, out prior))
                    {
                        response = new SupportLocalResponse(true, "authorized", value.caseId,
                            prior.CaptureId, value.maxSeconds, prior.ExpiresAt);
                        await SupportProtocol.WriteAsync(pipe, response, token);
                        return;
                    }
                    var decision = await client.ConsentAsync(settings, value, request.captureId!,
                        request.consented, token);
                    // Granted only if the user consented, the gateway answered true and the
                    // returned expiry lies in the future; a missing expiry reads as 0 and so
                    // counts as declined.
                    var authorizedValue = request.consented && decision.TryGetProperty("authorized", out var accepted) &&
                        accepted.ValueKind == JsonValueKind.True;
                    var expiresAt = AuthorizationExpiry(decision);
                    if (authorizedValue && expiresAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                    {
                        // The cached case takes the gateway's expiry so later responses report the
                        // same deadline.
                        value = value with { expiresAt = expiresAt };
                        pending[value.caseId] = value;
                        // The window is recorded only for POS consent, so a grant made through the
                        // helper can never pass the Window > 0 check of capture_grant.
                        authorized[value.caseId] = new Grant(value, request.captureId!, expiresAt, false,
                            callbackOnly ? request.captureWindow : 0, false, (int)claimant);
                        PersistGrants();
                    }
                    else authorizedValue = false;
                    response = new SupportLocalResponse(true, authorizedValue ? "authorized" : "declined",
                        value.caseId, request.captureId, value.maxSeconds, expiresAt);
                    Log(value.caseId, response.state);
                    // A declined case leaves pending, so pending_local and pending stop offering
                    // it.
                    if (!authorizedValue) pending.TryRemove(value.caseId, out _);
                }
                else if (authorized.TryGetValue(value.caseId, out var grant) &&
                    grant.CaptureId == request.captureId && grant.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                {
                    // A grant can be claimed once: it must not be completed or already claimed,
                    // and the claim is persisted before the response goes out.
                    if (request.action == "capture_grant" && !grant.Completed && !grant.Claimed && grant.Window > 0)
                    {
                        authorized[value.caseId] = grant with { Claimed = true };
                        PersistGrants();
                        var app = RemoteState.Read<PosApplicationRegistration>(Path.Combine(StandaloneAgent.Folder,
                            "pos-application.json"));
                        response = new SupportLocalResponse(true, "authorized", value.caseId, grant.CaptureId,
                            value.maxSeconds, grant.ExpiresAt, captureExecutable: app?.ExecutablePath,
                            captureWindow: grant.Window, captureProcessId: grant.OwnerProcessId);
                        Log(value.caseId, "native_recording_claimed");
                    }
                    else if (request.action == "upload" && request.bytes is > 12 and <= 25 * 1024 * 1024)
                    {
                        // Reached with a size from 13 bytes up to 25 MiB (26,214,400 bytes); the
                        // 12-byte header check below needs more than 12 bytes.
                        var folder = Path.Combine(StandaloneAgent.Folder, "Support", "Upload");
                        Directory.CreateDirectory(folder);
                        // Named by the captureId, already checked to be a GUID; the finally block
                        // below deletes it whether or not the upload works.
                        var temp = Path.Combine(folder, request.captureId + ".upload");
                        try
                        {
                        await using (var output = new FileStream(temp, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                        {
                            var remaining = request.bytes;
                            var buffer = new byte[64 * 1024];
                            while (remaining > 0)
                            {
                                // The raw recording follows the request on the same pipe; e.g.
                                // 100,000 bytes arrive as reads of at most 65,536, then 34,464.
                                var read = await pipe.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), token);
                                // A client that disconnects early ends the upload with an error
                                // rather than sending a short file.
                                if (read == 0) throw new EndOfStreamException();
                                await output.WriteAsync(buffer.AsMemory(0, read), token);
                                remaining -= read;
                            }
                            await output.FlushAsync(token);
                            output.Position = 0;
                            // The first 12 bytes identify the video type; unknown content is
                            // refused before anything is sent.
                            var header = new byte[12];
                            await output.ReadExactlyAsync(header, token);
                            if (SupportProtocol.VideoContentType(header) == null)
                                throw new InvalidDataException("Invalid support recording.");
                            // Rewound again so the gateway receives the file from its first byte.
                            output.Position = 0;
                            await client.UploadAsync(settings, value, request.captureId!, output, token);
                        }
                        }
                        finally { if (File.Exists(temp)) File.Delete(temp); }
                        // Marked completed only after a successful upload, which also blocks any
                        // later capture_grant.
                        authorized[value.caseId] = grant with { Completed = true };
                        PersistGrants();
                        response = new SupportLocalResponse(true, "uploaded", value.caseId);
                        Log(value.caseId, response.state);
                    }
                    else if (request.action == "event" &&
                        request.state is "stopped" or "failed" or "upload_failed")
                    {
                        // Only the stopped, failed and upload_failed states are forwarded; any
                        // other event is refused below.
                        await client.EventAsync(settings, value, request.captureId!, request.state, token);
                        response = new SupportLocalResponse(true, request.state, value.caseId);
                        Log(value.caseId, response.state);
                    }
                    else throw new InvalidDataException("Unsupported support operation.");
                }
                else throw new InvalidOperationException("Recording authorization expired.");
            }
            else throw new InvalidDataException("Unsupported support request.");
            // Shared write for every branch that did not return early.
            await SupportProtocol.WriteAsync(pipe, response, token);
        }
        catch (Exception error)
        {
            // Every failure is logged, and diagnostics submissions are logged a second time in the
            // diagnostics stream.
            Log(request?.caseId, "support_request_failed", error);
            if (request?.action == "diagnostics_submit")
                LogDiagnostics(request.diagnosticReport?.reportId ?? "unknown", "diagnostics_submit_failed", error);
            try
            {
                // The client gets the gateway's error code or SUPPORT_UNAVAILABLE plus any HTTP
                // status; a failed write is ignored, since the client may already have gone.
                await SupportProtocol.WriteAsync(pipe, new SupportLocalResponse(false, "unavailable", request?.caseId,
                    detail: "Support could not complete this request. Your checkout is still available.")
                {
                    code = (error as SupportGatewayException)?.Code ?? "SUPPORT_UNAVAILABLE",
                    httpStatus = (error as HttpRequestException)?.StatusCode is { } status ? (int)status : 0
                }, token);
            }
            catch { }
        }
    }
    /// <summary>
    /// Writes to the same daily file as Log, but stores a reportId only when it is a GUID and keeps
    /// no stack trace.
    /// </summary>
    private void LogDiagnostics(string reportId, string state, Exception? error)
    {
        lock (logGate)
        {
            try
            {
                var folder = Path.Combine(StandaloneAgent.Folder, "Support", "Events");
                Directory.CreateDirectory(folder);
                // One file per UTC day, named in yyyyMMdd form.
                var path = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMdd") + ".jsonl");
                using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
                var line = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    at = DateTimeOffset.UtcNow,
                    eventType = "RemoteSupportDiagnostics",
                    reportId = SupportProtocol.IsGuid(reportId) ? reportId : null,
                    state,
                    errorType = error?.GetType().Name,
                    code = (error as SupportGatewayException)?.Code,
                    httpStatus = (error as HttpRequestException)?.StatusCode is { } status ? (int)status : 0
                });
                stream.Write(line);
                // A newline byte after each serialized object keeps one event per line.
                stream.WriteByte(10);
                // Flushes through to disk, so an event written just before the process stops is
                // kept.
                stream.Flush(true);
            }
            catch { }
        }
    }
    /// <summary>
    /// Never throws: a write failure is swallowed, so logging cannot break request handling.
    /// </summary>
    private void Log(string? caseId, string state, Exception? error = null)
    {
        lock (logGate)
        {
            try
            {
                var folder = Path.Combine(StandaloneAgent.Folder, "Support", "Events");
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMdd") + ".jsonl");
                using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
                // The native error is kept only when it is a non-negative int, and the method name
                // falls back to the value stored in Data when there is no TargetSite.
                var line = JsonSerializer.SerializeToUtf8Bytes(new { at = DateTimeOffset.UtcNow, caseId,
                    eventType = "RemoteSupport", state, errorType = error?.GetType().Name,
                    code = (error as SupportGatewayException)?.Code,
                    httpStatus = (error as HttpRequestException)?.StatusCode is { } status ? (int)status : 0,
                    nativeError = error?.Data["Support.NativeError"] is int native && native >= 0 ? native : 0,
                    method = error?.TargetSite?.Name ?? error?.Data["Support.Method"] as string,
                    detail = error?.StackTrace });
                stream.Write(line);
                stream.WriteByte(10);
                stream.Flush(true);
            }
            catch { }
        }
    }
    public async ValueTask DisposeAsync()
    {
        // Cancellation ends the pipe wait, and with it the loop; the loop's own exceptions are
        // ignored before the outbox is disposed.
        stopping.Cancel();
        try
        {
            try { await worker; } catch { }
            await diagnostics.DisposeAsync();
        }
        finally { stopping.Dispose(); }
    }
    /// <summary>
    /// Returns 0 when expiresAt is absent, not a number, or not a whole Int64; e.g. 1.5 yields 0,
    /// which consent treats as expired.
    /// </summary>
    internal static long AuthorizationExpiry(JsonElement response) =>
        response.TryGetProperty("expiresAt", out var value) && value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt64(out var expiresAt) ? expiresAt : 0;
    /// <summary>
    /// True only when all four helper files exist in the folder.
    /// </summary>
    internal static bool HelperPresent(string folder) => new[] { "OblaRo.Support.exe",
        "OblaRo.Support.dll", "OblaRo.Support.runtimeconfig.json", "OblaRo.Support.deps.json" }
        .All(file => File.Exists(Path.Combine(folder, file)));
    /// <summary>
    /// Requires Windows 10 build 19041 or later and a complete helper beside the agent; Notify
    /// ignores cases otherwise.
    /// </summary>
    public bool Capable => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041) && HelperPresent(AppContext.BaseDirectory);
}
