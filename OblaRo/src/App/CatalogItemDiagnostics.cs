/*
 * Turns an exception raised while opening the Items window into a message for the user. Before
 * that, it tries to write a diagnostic log to Data/Diagnostics under the application folder,
 * replacing the previous log.
 */
namespace OblaRo.App;

internal static class CatalogItemDiagnostics
{
    public static string Describe(Exception error, string stage)
    {
        // Formatted as eight hex digits, so a negative HResult shows its two's-complement form.
        // For example, -2146233088 becomes 0x80131500.
        var code = $"0x{error.HResult:X8}";
        // Any failure while logging is swallowed, so a message is always returned.
        try
        {
            var text = new System.Text.StringBuilder()
                .AppendLine(DateTimeOffset.Now.ToString("o"))
                .AppendLine("OblaRo " + typeof(CatalogItemDiagnostics).Assembly.GetName().Version)
                .AppendLine(stage);
            // Walks the inner-exception chain and stops once the text passes 24,000 characters.
            // The write below cuts the text to 30,000.
            for (Exception? current = error; current is not null; current = current.InnerException)
            {
                text.AppendLine(current.GetType().FullName)
                    .AppendLine($"HRESULT 0x{current.HResult:X8}")
                    .AppendLine(current.StackTrace);
                if (text.Length > 24_000)
                    break;
            }
            var directory = Path.Combine(AppContext.BaseDirectory, "Data", "Diagnostics");
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "items-ui-error.log"), text.ToString(0, Math.Min(text.Length, 30_000)));
        }
        catch (Exception) { }
        var message = string.IsNullOrWhiteSpace(error.Message) ? "The Items window could not open. Close this message and try again." : UserFacingMessages.Text(error.Message).Trim();
        return $"{message}\n\n{stage} · {error.GetType().Name} · {code}";
    }
}
