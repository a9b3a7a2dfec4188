/*
 * Turns a support-callback state and phone number into a status sentence for the user, and builds
 * an optional diagnostic line from a gateway error. Status formats the number through
 * SupportPhoneDisplay.Format. Diagnostic passes the error code through SafeCode, so only short
 * codes made of uppercase letters, digits and underscores reach the text.
 */
using OblaRo.Remote;

namespace OblaRo.Wpf;

internal static class SupportCallbackFeedback
{
    public static string Status(string state, string phone)
    {
        string code = SupportPhoneDisplay.Format(phone);
        return state switch
        {
            "queued" => "Support request received. A OblaRo support agent will call " + code + ". You can close this window.",
            "calling" => "Support request received. OblaRo support is calling " + code + ". You can close this window.",
            "call_in_progress" => "Your OblaRo support call to " + code + " is in progress. You can close this window.",
            "dispatching" => "Support request received. OblaRo support is preparing your callback. You can close this window.",
            "configuration_required" => "OblaRo support calls are not available yet. Please try again later. Your request is kept.",
            "call_failed" => "OblaRo support could not complete the call. Please try again later. You can start a new request.",
            "callback_expired" => "The support callback expired. Please try again later. You can start a new request.",
            "call_complete" => "Your OblaRo support call has ended. You can close this window or start a new request.",
            _ => "The callback is not confirmed. Please try again later. Check status keeps your original request."
        };
    }

    /// <summary>
    /// Accepts 1 to 80 characters drawn only from A–Z, 0–9 and underscore; null, empty, lowercase
    /// or longer input yields null.
    /// </summary>
    public static string? SafeCode(string? code)
        => code is { Length: > 0 and <= 80 } &&
           code.All(c => c is (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_')
            ? code
            : null;

    public static string Diagnostic(SupportGatewayException? error)
    {
        string? safe = SafeCode(error?.Code);
        // A null error or a missing status gives 0, which fails the 100–599 check below.
        int status = (int)(error?.StatusCode ?? 0);
        bool hasStatus = status is >= 100 and <= 599;
        // Empty when there is neither a safe code nor a valid status; for example, an unsafe code
        // with status 503 gives "\nSupport code: SUPPORT_UNAVAILABLE (HTTP 503)".
        return safe is null && !hasStatus
            ? ""
            : "\nSupport code: " + (safe ?? "SUPPORT_UNAVAILABLE")
              + (hasStatus ? " (HTTP " + status + ")" : "");
    }
}
