namespace OblaRo.Remote;

/// <summary>
/// A support request for a device report of the till. Times are Unix milliseconds (createdAt 0
/// when unknown); component names one of SupportDeviceCheckRules.Components or all when null;
/// showStatus asks the till to open that component's status, refresh to check again first.
/// </summary>
public sealed record SupportDeviceCheck(
    string requestId,
    string caseId,
    long expiresAt,
    long createdAt = 0,
    string? component = null,
    bool showStatus = false,
    bool refresh = false);
