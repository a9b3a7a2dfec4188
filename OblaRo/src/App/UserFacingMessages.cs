namespace OblaRo.App;

internal static class UserFacingMessages
{
    public static string Text(string message)
    {
        // The full client name is replaced first; doing "Firebird" first would leave
        // "database.Data.databaseClient".
        return message
            .Replace("FirebirdSql.Data.FirebirdClient", "database", StringComparison.OrdinalIgnoreCase)
            .Replace("FIREBIRD_", "DATABASE_", StringComparison.OrdinalIgnoreCase)
            .Replace("Firebird", "database", StringComparison.OrdinalIgnoreCase)
            .Replace("FoxPro", "BackOffice", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The fallback text followed by the cleaned exception message; the server host (when
    /// given) is not shown to the cashier.</summary>
    public static string From(Exception error, string fallback, string? host = null)
    {
        var detail = Text(error.Message).Trim();
        if (!string.IsNullOrWhiteSpace(host))
            detail = detail.Replace(host, "the server", StringComparison.OrdinalIgnoreCase);
        return detail.Length == 0 ? fallback : fallback + " " + detail;
    }

    /// <summary>A payment failure for the cashier: the cleaned message, with the terminal's
    /// result code when there is one.</summary>
    public static string PaymentFailure(string? code, string message)
    {
        var text = Text(message).Trim();
        if (text.Length == 0) text = "The payment was not completed.";
        return string.IsNullOrWhiteSpace(code) ? text : $"{text} (code {code})";
    }
}
