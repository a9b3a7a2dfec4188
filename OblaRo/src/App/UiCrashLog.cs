using System.Buffers;
using System.IO.Compression;
using System.Text.Json;

namespace OblaRo.App;

/// Bounded UI failure reports written to the diagnostics folder.
internal static class UiCrashLog
{
    /// Persists a failed visible run outside the workspace. Logging must never mask the
    /// exception handed back to MAUI/WinUI, so every file-system failure is non-fatal.
    // Cap each report's embedded stack trace before serialising it; the head of the trace
    // is where the throwing frame lives.
    private const int StackTraceBytes = 16000;

    public static void Write(string source, Exception error)
    {
        try
        {
            string folder = UiDiagnostics.Folder;
            _ = Directory.CreateDirectory(folder);
            string stackTrace = error.StackTrace ?? "";
            // The stack trace is cut to the first 16000 characters, not bytes; an absent trace
            // becomes an empty string.
            var failure = new
            {
                Timestamp = DateTimeOffset.Now,
                Version = AppVersion.Label,
                Source = source,
                Exception = error.GetType().FullName,
                HResult = $"0x{error.HResult:X8}",
                StackTrace = stackTrace[..Math.Min(stackTrace.Length, StackTraceBytes)],
                Resources = UiDiagnostics.Latest,
                Events = UiDiagnostics.Recent(),
            };
            // The process id keeps two processes failing in the same tick from overwriting each
            // other's report.
            string path = Path.Combine(
                folder,
                $"ui-failure-{DateTime.UtcNow:yyyyMMdd-HHmmss-ffff}-{Environment.ProcessId}.json");
            File.WriteAllText(path, JsonSerializer.Serialize(failure, new JsonSerializerOptions { WriteIndented = true }));
            // File names start with a UTC stamp down to ten-thousandths of a second, so sorting
            // names descending puts the newest first and Skip keeps twenty.
            foreach (string stale in Directory.EnumerateFiles(folder, "ui-failure-*.json")
                .OrderByDescending(Path.GetFileName)
                .Skip(20))
            {
                // A failed delete leaves that file for the next write to retry.
                try { File.Delete(stale); }
                catch { /* stale cleanup is diagnostic-only */ }
            }
        }
        catch { /* diagnostic persistence must not mask the root exception */ }
    }
}
