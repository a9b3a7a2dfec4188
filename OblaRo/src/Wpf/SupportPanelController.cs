/*
 * Tracks whether the local support component is ready and decides which readiness changes are
 * worth logging. SupportLocalReadiness turns each local response or exception into a state and a
 * diagnostic code, checked against a fixed allow-list. It stores the result as the current
 * snapshot under a lock. An unchanged failure is logged again only after five minutes.
 * SupportCallbackRequestIdentity compares a saved callback requester with newly entered details.
 */
using OblaRo.Remote;

namespace OblaRo.Wpf;

internal static class SupportCallbackRequestIdentity
{
    /// <summary>
    /// Names match after trimming and ignoring case, and a null name throws. The phone is compared
    /// exactly, so the caller must pass it already normalized.
    /// </summary>
    public static bool SameRequester(
        string savedName,
        string savedPhone,
        string enteredName,
        string normalizedPhone) =>
        string.Equals(
            savedName.Trim(),
            enteredName.Trim(),
            StringComparison.OrdinalIgnoreCase)
        && string.Equals(savedPhone, normalizedPhone, StringComparison.Ordinal);
}

internal sealed record SupportReadinessSnapshot(
    string State,
    string SafeCode,
    DateTimeOffset ObservedAt)
{
    public bool LocalAvailable => State == SupportLocalReadiness.LocalReady;
}

internal sealed record SupportReadinessChange(
    SupportReadinessSnapshot Snapshot,
    bool StateChanged,
    bool ShouldLog,
    bool Ignored = false,
    bool CodeChanged = false);

internal sealed class SupportLocalReadiness
{
    public const string Unknown = "unknown";
    public const string LocalReady = "local_ready";
    public const string Unavailable = "unavailable";
    public const string ApprovalRequired = "approval_required";
    internal static readonly TimeSpan RepeatedErrorInterval = TimeSpan.FromMinutes(5);
    private static readonly HashSet<string> AllowedCodes = new(StringComparer.Ordinal)
    {
        "DEVICE_APPROVAL_REQUIRED",
        "SUPPORT_UNAVAILABLE",
        "SUPPORT_LOCAL_TIMEOUT",
        "SUPPORT_LOCAL_ACCESS_DENIED",
        "SUPPORT_LOCAL_RESPONSE_INVALID",
        "SUPPORT_COMPONENT_MISSING",
        "SUPPORT_LOCAL_CONNECTION_UNAVAILABLE",
        "SUPPORT_LOCAL_UNAVAILABLE",
        "SUPPORT_PIPE_CONNECT_TIMEOUT",
        "SUPPORT_PIPE_CONNECT_FAILED",
        "SUPPORT_IDENTITY_LOOKUP_FAILED",
        "SUPPORT_IDENTITY_ACCESS_DENIED",
        "SUPPORT_IDENTITY_OPEN_FAILED",
        "SUPPORT_IDENTITY_IMAGE_FAILED",
        "SUPPORT_IDENTITY_PATH_MISMATCH",
        "SUPPORT_STREAM_CLOSED",
        "SUPPORT_LOCAL_PROTOCOL_INVALID",
        "SUPPORT_LOCAL_IO_FAILED",
        "SUPPORT_SERVICE_UNAVAILABLE",
        "SUPPORT_SERVICE_IDENTITY_UNVERIFIED",
        "SUPPORT_POS_IDENTITY_UNVERIFIED"
    };
    private readonly object gate = new();
    /// <summary>
    /// Unknown differs from every state Apply can set, so the first real observation always reports
    /// a state change.
    /// </summary>
    private SupportReadinessSnapshot current = new(
        Unknown,
        "SUPPORT_NOT_CHECKED",
        DateTimeOffset.MinValue);
    private DateTimeOffset? lastErrorLog;
    private string? lastErrorKey;

    public SupportReadinessSnapshot Current
    {
        get { lock (gate) return current; }
    }

    public SupportReadinessChange Observe(SupportLocalResponse response, DateTimeOffset now)
    {
        if (response?.code == "DEVICE_APPROVAL_REQUIRED")
        {
            return Apply(ApprovalRequired, "DEVICE_APPROVAL_REQUIRED", now);
        }

        // A response counts as ready only if ok is true, code is null or empty, and state is one
        // of the three listed values. For example, ok true with state "idle" becomes Unavailable
        // with SUPPORT_LOCAL_RESPONSE_INVALID, and so does a null response.
        return response is { ok: true, code: null or "" }
            && response.state is "waiting" or "consent_required" or "callback_config"
            ? Apply(LocalReady, "SUPPORT_LOCAL_READY", now)
            : Apply(
                Unavailable,
                response is { ok: false }
                    ? SafeDiagnosticCode(response.code)
                    : "SUPPORT_LOCAL_RESPONSE_INVALID",
                now);
    }

    public SupportReadinessChange Fail(
        Exception error,
        DateTimeOffset now,
        bool expectedCloseCancellation = false,
        string? code = null)
    {
        ArgumentNullException.ThrowIfNull(error);
        // When a deliberate cancellation happens during close, the snapshot stays as it is and the
        // result is marked Ignored, with nothing to log.
        if (expectedCloseCancellation && error is OperationCanceledException)
        {
            SupportReadinessSnapshot snapshot;
            lock (gate) snapshot = current;
            return new(snapshot, false, false, true);
        }

        // FileNotFoundException and DirectoryNotFoundException derive from IOException, so their
        // arm must come before the general IOException arm.
        var fallback = error switch
        {
            OperationCanceledException or TimeoutException => "SUPPORT_LOCAL_TIMEOUT",
            UnauthorizedAccessException or System.Security.SecurityException
                => "SUPPORT_LOCAL_ACCESS_DENIED",
            FileNotFoundException or DirectoryNotFoundException => "SUPPORT_COMPONENT_MISSING",
            InvalidDataException => "SUPPORT_LOCAL_RESPONSE_INVALID",
            IOException => "SUPPORT_LOCAL_CONNECTION_UNAVAILABLE",
            _ => "SUPPORT_LOCAL_UNAVAILABLE"
        };
        // An explicit code is used only if it is on the allow-list; otherwise the code derived
        // from the exception type applies. Passing DEVICE_APPROVAL_REQUIRED therefore still
        // selects ApprovalRequired.
        var safeCode = SafeDiagnosticCode(code, fallback);
        return Apply(
            safeCode == "DEVICE_APPROVAL_REQUIRED"
                ? ApprovalRequired
                : Unavailable,
            safeCode,
            now);
    }

    internal static string SafeDiagnosticCode(
        string? code,
        string fallback = "SUPPORT_LOCAL_UNAVAILABLE")
    {
        if (code is not null && AllowedCodes.Contains(code))
        {
            return code;
        }

        // If neither code is allowed, the generic SUPPORT_LOCAL_UNAVAILABLE is returned, so no
        // unlisted code is ever passed on.
        return AllowedCodes.Contains(fallback)
            ? fallback
            : "SUPPORT_LOCAL_UNAVAILABLE";
    }

    private SupportReadinessChange Apply(
        string state,
        string code,
        DateTimeOffset now)
    {
        lock (gate)
        {
            var stateChanged = current.State != state;
            var codeChanged = current.SafeCode != code;
            var isProblemState =
                state is Unavailable or ApprovalRequired;
            // The same state and code are logged again only once five minutes have passed since
            // their last log, and a clock that has gone backwards suppresses the log. For example,
            // after a log at minute 0, a repeat at minute 3 stays silent, while one at minute 5
            // logs and restarts the window.
            var repeatedError = isProblemState
                && lastErrorKey == $"{state}/{code}"
                && lastErrorLog is { } previousLog
                && now >= previousLog
                && now - previousLog >= RepeatedErrorInterval;
            var shouldLog = stateChanged
                || codeChanged
                || repeatedError;

            current = new SupportReadinessSnapshot(state, code, now);
            if (isProblemState && shouldLog)
            {
                // A different failure is evidence; only the unchanged one is rate-limited.
                lastErrorKey = $"{state}/{code}";
                lastErrorLog = now;
            }
            else if (!isProblemState)
            {
                // Reaching LocalReady clears the rate-limit memory.
                lastErrorKey = null;
                lastErrorLog = null;
            }

            return new(current, stateChanged, shouldLog, CodeChanged: codeChanged);
        }
    }
}
