namespace OblaRo.Wpf;

internal static class LocalRecoveryEvents
{
    /// <summary>
    /// Static and readonly, so every caller locks the same single instance.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Appends one recovery event (area, message, station, target or request id, error type and
    /// text) as a JSON line to recovery-events.jsonl in the diagnostics folder. Recording never
    /// throws: a failed write must not hide the failure being recorded.
    /// </summary>
    internal static void Record(string area, string message, int station = 0, string? requestId = null, Exception? error = null)
    {
        var line = System.Text.Json.JsonSerializer.Serialize(new
        {
            At = DateTimeOffset.Now,
            Area = area,
            Message = message,
            Station = station,
            Target = requestId,
            Error = error?.GetType().Name,
            Detail = error?.Message,
        });
        lock (Gate)
        {
            try
            {
                var folder = OblaRo.Core.PaidSaleDiagnostics.Folder;
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "recovery-events.jsonl"), line + Environment.NewLine);
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                System.Diagnostics.Trace.TraceWarning("Recovery event not recorded: " + area);
            }
        }
    }
}
