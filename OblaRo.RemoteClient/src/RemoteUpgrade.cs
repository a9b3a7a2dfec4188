using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using OblaRo.Remote;

namespace OblaRo.RemoteClient;

internal static class RemoteUpgrade
{
    internal static string Queue(string folder, string commandId)
    {
        try
        {
            return QueueCore(folder, commandId);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or System.ComponentModel.Win32Exception)
        {
            return "ERROR";
        }
    }

    private static string QueueCore(string folder, string commandId)
    {
        // The id becomes a process argument, so only a short alphanumeric, underscore or hyphen
        // token is passed.
        if (!Regex.IsMatch(commandId, "^[A-Za-z0-9_-]{1,128}$")) return "ERROR";
        var registration = RemoteState.Read<PosApplicationRegistration>(Path.Combine(folder, "pos-application.json"));
        // Without a registered application in the READY state, the upgrade must be started at the
        // computer itself.
        if (registration == null || PosApplicationInventory.Read(registration.ExecutablePath).State != "READY") return "LOCAL_ACTION_REQUIRED";
        var installRoot = Path.GetDirectoryName(registration.ExecutablePath)!;
        var request = Path.Combine(installRoot, "Updater", "Request-OblaRoUpgrade.ps1");
        if (!File.Exists(request)) return "LOCAL_ACTION_REQUIRED";
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // ArgumentList quotes each value separately, so paths containing spaces reach the script
        // intact.
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", request, "-InstallRoot", installRoot, "-CommandId", commandId })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start);
        // QUEUED means only that the script started; progress comes later through Report.
        return process == null ? "ERROR" : "QUEUED";
    }

    internal static void Report(string folder, RemoteJournal journal)
    {
        try
        {
            var registration = RemoteState.Read<PosApplicationRegistration>(Path.Combine(folder, "pos-application.json"));
            if (registration == null) return;
            // The install path is normalised (full path, no trailing backslash, upper case) so
            // every spelling of one folder gives the same digest and queue folder.
            var installRoot = Path.GetFullPath(Path.GetDirectoryName(registration.ExecutablePath)!).TrimEnd('\\').ToUpperInvariant();
            var installDigest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(installRoot))).ToLowerInvariant();
            var queue = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OblaRoUpdates", installDigest);
            // Without a commands folder only the single status.json is read; otherwise the 256
            // newest command files are.
            var statuses = !Directory.Exists(Path.Combine(queue, "commands"))
                ? new[] { Path.Combine(queue, "status.json") }
                : Directory.EnumerateFiles(Path.Combine(queue, "commands"), "*.json")
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .Take(256);
            foreach (var path in statuses) ReportRequest(path, journal);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    private static void ReportRequest(string path, RemoteJournal journal)
    {
        try
        {
            // Files over 8 KB are skipped so a large status file is never loaded.
            if (!File.Exists(path) || new FileInfo(path).Length > 8192) return;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var commandId = document.RootElement.GetProperty("CommandId").GetString();
            var state = document.RootElement.GetProperty("State").GetString();
            if (commandId == null) return;
            var record = journal.Find(commandId);
            // Only journal records of an update request are changed; status files that name any
            // other command are ignored.
            if (record == null || !record.Text.Equals("<STATUS>UPDATE</STATUS>", StringComparison.OrdinalIgnoreCase)) return;
            var result = state switch
            {
                "Complete" => "APPLIED",
                "Current" => "CURRENT",
                "Failed" => "ERROR",
                "Unavailable" or "Busy" => "LOCAL_ACTION_REQUIRED",
                _ => "QUEUED"
            };
            var detail = state switch
            {
                "Complete" => "OblaRo upgrade completed and installed files verified.",
                "Current" => "This build has no applicable newer update.",
                "Failed" => "Upgrade was not completed. Recovery files were preserved for support.",
                "Unavailable" => "No verified upgrade matches the installed files.",
                "Busy" => "Another upgrade is already running. Its status is reported on the original request.",
                "Waiting" => "Upgrade downloaded. Finish the sale and log out; installation starts automatically from Login.",
                "Applying" => "Installing the verified upgrade.",
                _ => "Checking or downloading the requested upgrade."
            };
            // Writes only on change, so rereading an unchanged status does not flag the result for
            // redelivery again.
            if (record.Result != result || record.Detail != detail) journal.Complete(commandId, result, detail);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException) { }
    }
}
