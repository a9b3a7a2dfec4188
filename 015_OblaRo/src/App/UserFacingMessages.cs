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
}
