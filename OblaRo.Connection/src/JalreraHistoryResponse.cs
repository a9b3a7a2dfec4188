/*
 * Matches the trimmed, upper-cased message against a fixed set of "no record" phrases; null gives
 * false.
 */
namespace OblaRo.Connection;

public static class JalreraHistoryResponse
{
    public static bool IsNoRecord(string? responseMessage)
    {
        var message = responseMessage?.Trim().ToUpperInvariant();
        return message is "NOT FOUND" or "RECORD NOT FOUND" or "TRANSACTION NOT FOUND"
            or "NO TRANS AVAILABLE" or "NO TRANSACTION IN DATABASE" or "NO TRANSACTIONS IN DATABASE";
    }
}
