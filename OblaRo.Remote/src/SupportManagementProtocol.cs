/*
 * Validates remote-support device checks and device health reports, and turns raw device
 * observations into protocol states. SupportDeviceCheckRules checks a check request's ids and time
 * window, decides whether a report answers a request, maps worker state text to protocol states,
 * and re-ages observations so that old or undated evidence becomes "stale" or "unknown".
 * SupportDiagnostics checks a whole report against fixed label, state and evidence sets and a byte
 * cap. Serialize runs Validate first, so Sha256 hashes only reports that pass.
 */
using System.Buffers.Text;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Remote;

public static class SupportDeviceCheckRules
{
    /// <summary>
    /// Valid accepts a component only if it appears in this list, compared ordinally.
    /// </summary>
    public static readonly string[] Components = ["internet", "sync", "printer", "scanner", "scale", "pinpad", "display", "fingerprint"];

    /// <summary>
    /// Throws for any id outside Components, so Observation and Reage also throw on an unknown id.
    /// </summary>
    public static string Label(string id) => id switch
    {
        "internet" => "Internet",
        "sync" => "Sync",
        "printer" => "Printer",
        "scanner" => "Scanner / scale",
        "scale" => "Scale",
        "pinpad" => "Pinpad",
        "display" => "Customer display",
        "fingerprint" => "Fingerprint",
        _ => throw new InvalidDataException("Unknown device category."),
    };

    /// <summary>
    /// Requires the lowercase hyphenated form: an uppercase GUID parses but fails the round-trip
    /// compare, because ToString("D") emits lowercase.
    /// </summary>
    public static bool IsId(string value) =>
        Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty && value == parsed.ToString("D");

    /// <summary>
    /// Times are in milliseconds. Expiry may be at most 300,000 ms (5 minutes) ahead, so with now =
    /// 1,000,000 an expiresAt of 1,300,001 fails. A createdAt of 0 means unknown and skips the
    /// ordering check. showStatus needs a component and no refresh.
    /// </summary>
    public static bool Valid(SupportDeviceCheck? value, long now, bool allowExpired = false) =>
        value is not null && IsId(value.requestId) && IsId(value.caseId) &&
        value.expiresAt > 0 && (allowExpired || value.expiresAt > now) && value.expiresAt <= now + 300_000 &&
        value.createdAt >= 0 && value.createdAt <= now + 300_000 && (value.createdAt == 0 || value.createdAt < value.expiresAt) &&
        (value.component is null || Components.Contains(value.component, StringComparer.Ordinal)) &&
        (!value.showStatus || !value.refresh && value.component is not null);

    public static bool Same(SupportDeviceCheck? left, SupportDeviceCheck? right) => left == right;

    /// <summary>
    /// Null is accepted as "no display state reported".
    /// </summary>
    public static bool ValidDisplayState(string? value) =>
        value is null or "opened" or "focused" or "deferred" or "not_opened";

    /// <summary>
    /// The report must carry the request's id and fall inside the request window. The lower bound
    /// is skipped when createdAt is 0.
    /// </summary>
    public static bool CapturedFor(SupportDeviceCheck request, SupportDeviceHealthReport report) =>
        report.reportId == request.requestId && report.observedAt <= request.expiresAt &&
        (request.createdAt == 0 || report.observedAt >= request.createdAt);

    /// <summary>
    /// Maximum ages are 2,000 ms for scale, 90,000 ms for sync, 5,000 ms for printer and internet,
    /// and 30,000 ms for every other id. Freshness is then recomputed against now.
    /// </summary>
    public static SupportDeviceHealthItem Reage(SupportDeviceHealthItem item, long now) => Observation(item.id,
        item.configured, item.state, item.evidenceKind, item.observedAt, now, item.id == "scale" ? 2000 :
        item.id is "sync" ? 90000 : item.id is "printer" or "internet" ? 5000 : 30000, item.detail);

    /// <summary>
    /// Matching is exact and case-sensitive. Any text not listed falls through to "pending".
    /// </summary>
    public static string WorkerState(string state) => state switch
    {
        "Ready" or "Connected" => "connected",
        "Listening" or "Serving" => "listening",
        "Not configured" => "not_configured",
        "Unavailable" => "unavailable",
        "Stopped" => "disconnected",
        "Review required" => "error",
        "Waiting for connection" or "Reconnecting" or "Connection not verified" => "reconnecting",
        _ => "pending"
    };

    public static SupportDeviceHealthItem Observation(string id, bool? configured, string state, string evidenceKind, long observedAt, long now,
        long maximumAgeMs, string detail)
    {
        // Only a configured device, with a timestamp inside the age window, real evidence and a
        // state that asserts a result, counts as fresh.
        var fresh = configured == true && observedAt > 0 && now >= observedAt && now - observedAt <= maximumAgeMs &&
            !(evidenceKind is "configuration" or "unverified") &&
            !(state is "unknown" or "waiting" or "configured" or "not_configured" or "disabled" or "checking" or "not_checked" or "not_verified" or "reconnecting" or "stale");
        // A future or negative time resets the item to unknown and unverified. A zero time keeps
        // only "no result" states. An old reading becomes stale but keeps its evidenceKind.
        // Example: observedAt 10,000, now 16,000, max 5,000 gives stale.
        if (observedAt > now || observedAt < 0) { observedAt = 0; state = "unknown"; evidenceKind = "unverified"; fresh = false; }
        else if (observedAt == 0 && state is not ("unknown" or "not_configured" or "disabled" or "configured" or "not_verified" or "not_checked"))
        { state = "unknown"; evidenceKind = "unverified"; fresh = false; }
        else if (observedAt > 0 && now - observedAt > maximumAgeMs && evidenceKind is not ("configuration" or "unverified")) { state = "stale"; fresh = false; }
        return new(id, Label(id), configured, state, detail, evidenceKind, observedAt, fresh);
    }

    /// <summary>
    /// Opening requires an idle, ready screen with no sale, payment or input in progress, and at
    /// least 2,000 ms since the last input. A lastInputAt later than now blocks opening.
    /// </summary>
    public static bool MayOpen(bool active, bool ready, bool working, bool modal, bool signingIn, bool loggingOff,
        bool paymentVisible, bool hasSaleLines, bool hasInput, long lastInputAt, long now, bool financialPending = false) =>
        active && ready && !working && !modal && !signingIn && !loggingOff && !paymentVisible && !financialPending && !hasSaleLines &&
        !hasInput && now >= lastInputAt && now - lastInputAt >= 2_000;
}

public sealed record SupportDeviceHealthItem(string id, string label, bool? configured, string state, string detail,
    string evidenceKind, long observedAt, bool fresh);

public sealed record SupportDeviceHealthReport(string reportId, long observedAt, int station, string appVersion, SupportDeviceHealthItem[] devices);

public static class SupportDiagnostics
{
    /// <summary>
    /// Cap on the UTF-8 JSON size of a whole report, checked last in Validate.
    /// </summary>
    public const int MaxReportBytes = 12000;
    public const int MaxDevices = 10;
    /// <summary>
    /// Must match Label's text exactly, because Validate rejects a device whose label differs.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> Labels = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["internet"] = "Internet",
        ["sync"] = "Sync",
        ["printer"] = "Printer",
        ["scanner"] = "Scanner / scale",
        ["scale"] = "Scale",
        ["pinpad"] = "Pinpad",
        ["display"] = "Customer display",
        ["fingerprint"] = "Fingerprint",
    };
    static readonly HashSet<string> States = new(StringComparer.Ordinal)
    {
        "unknown", "not_configured", "disabled", "configured", "not_verified", "not_checked", "checking", "responding",
        "ready", "queue_ready", "offline", "disconnected", "no_response", "unavailable", "error", "stale", "busy",
        "pending", "reconnecting", "listening", "connected", "waiting", "port_conflict", "wrong_terminal",
        "check_connection", "setup_required", "paper_out", "paper_jam", "cover_open", "paused", "low_ink",
        "attention", "zero", "settling", "weight_error", "scale_error", "display_error",
    };
    static readonly HashSet<string> Evidence = new(StringComparer.Ordinal)
    {
        "configuration", "runtime_cache", "live_weight", "os_network", "windows_queue", "sync_worker", "remote_channel", "unverified",
    };
    /// <summary>
    /// States that Validate forbids on a device marked fresh.
    /// </summary>
    static readonly HashSet<string> UnverifiedStates = new(StringComparer.Ordinal)
    {
        "unknown", "not_configured", "disabled", "configured", "not_verified", "not_checked", "checking", "stale", "waiting",
    };
    /// <summary>
    /// The only states allowed on a device whose observedAt is 0.
    /// </summary>
    static readonly HashSet<string> UnknownTimeStates = new(StringComparer.Ordinal)
    {
        "unknown", "not_configured", "disabled", "configured", "not_verified", "not_checked",
    };

    public static void Validate(SupportDeviceHealthReport report) => Validate(report, DateTimeOffset.UtcNow);

    public static void Validate(SupportDeviceHealthReport report, DateTimeOffset now)
    {
        // Header rules: a canonical non-empty GUID, observedAt positive and no more than 5 minutes
        // ahead of now, station 0–9999, appVersion 1–40 characters and parseable as a Version, and
        // 1 to MaxDevices devices.
        if (report is null || !Guid.TryParseExact(report.reportId, "D", out var id) || id == Guid.Empty || report.reportId != id.ToString("D") ||
            report.observedAt <= 0 || report.observedAt > now.AddMinutes(5).ToUnixTimeMilliseconds() || report.station is < 0 or > 9999 ||
            report.appVersion is null || report.appVersion.Length is <= 0 or > 40 || !Version.TryParse(report.appVersion, out _) ||
            report.devices is not { Length: > 0 and <= MaxDevices })
            throw Invalid();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var observationTime = now.AddMinutes(5).ToUnixTimeMilliseconds();
        foreach (var device in report.devices)
        {
            // The seen set rejects duplicate ids. A device's time may not exceed now by more than
            // 5 minutes or the report time by more than 300,000 ms.
            if (device is null || device.id is null || !Labels.TryGetValue(device.id, out var expectedLabel) || device.label != expectedLabel ||
                !seen.Add(device.id) || device.state is null || !States.Contains(device.state) || device.evidenceKind is null ||
                !Evidence.Contains(device.evidenceKind) || !TechnicalText(device.detail, 500) || device.observedAt < 0 ||
                device.observedAt > observationTime || device.observedAt > report.observedAt + 300_000)
                throw Invalid();
            // These consistency rules match what Observation produces: no fresh undated items,
            // configured flags that agree with the state, and freshness only with real evidence.
            if (device.observedAt == 0 && (device.fresh || !UnknownTimeStates.Contains(device.state)))
                throw Invalid();
            if (device.state is "not_configured" or "disabled" && device.configured is not false)
                throw Invalid();
            if (device.state == "configured" && device.configured is not true)
                throw Invalid();
            if (device.fresh && device.configured is not true)
                throw Invalid();
            if (device.fresh && (UnverifiedStates.Contains(device.state) || device.evidenceKind is "configuration" or "unverified"))
                throw Invalid();
        }
        // Measured with the same options Serialize uses, so a report that passes here fits the cap
        // when sent.
        if (JsonSerializer.SerializeToUtf8Bytes(report, SupportProtocol.Json).Length > MaxReportBytes)
            throw Invalid();
    }

    internal static bool TechnicalText(string? value, int maximum)
    {
        // Rejects empty, over-long or control-character text, then case-insensitively rejects URL,
        // markup, path and credential-like fragments.
        if (value is null || value.Length <= 0 || value.Length > maximum || value.Any(char.IsControl)) return false;
        var lower = value.ToLowerInvariant();
        // The pattern catches 13 to 19 digits separated by at most one space or hyphen each, such
        // as "1234-5678-9012-3456". On the 50 ms timeout, Regex throws RegexMatchTimeoutException
        // rather than returning false.
        return ! new[] { "://", "@", "\\", "<", ">", "{", "}", "password", "passwd", "token", "secret", "bearer", "exception",
            "stack trace", "track data", "card number", "pan=" }.Any(lower.Contains) &&
            !Regex.IsMatch(value, @"(?:\d[ -]?){13,19}", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
    }

    public static byte[] Serialize(SupportDeviceHealthReport report)
    {
        Validate(report);
        return JsonSerializer.SerializeToUtf8Bytes(report, SupportProtocol.Json);
    }

    /// <summary>
    /// Hashes the validated serialized bytes and returns lowercase hex, which is the only form
    /// IsSha256 accepts: exactly 64 characters of 0–9 or a–f.
    /// </summary>
    public static string Sha256(SupportDeviceHealthReport report) => Convert.ToHexString(SHA256.HashData(Serialize(report))).ToLowerInvariant();
    public static bool IsSha256(string? value) => value?.Length == 64 && value.All(
        c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');
    static InvalidDataException Invalid() => new("Invalid technical support report.");
}

/// <summary>
/// The code string becomes both the exception message and Code, alongside an optional HTTP status.
/// </summary>
public sealed class SupportGatewayException(System.Net.HttpStatusCode? status, string code)
    : HttpRequestException(code, null, status)
{
    public string Code { get; } = code;
}
