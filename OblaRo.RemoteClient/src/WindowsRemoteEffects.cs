using System.Text.RegularExpressions;
using OblaRo.Remote;

namespace OblaRo.RemoteClient;

/// <summary>Service states read from the Windows service manager through sc.exe.</summary>
public static class WindowsRemoteEffects
{
    public static string ServiceControl => Path.Combine(Environment.SystemDirectory, "sc.exe");

    /// <summary>
    /// RUNNING, STOPPED or another sc.exe state name; NOT_INSTALLED when the service does not
    /// exist (error 1060) and UNKNOWN when the answer cannot be read.
    /// </summary>
    public static async Task<string> ServiceStateAsync(string name, CancellationToken token)
    {
        var (code, output) = await RemoteIdentity.RunAsync(ServiceControl, ["query", name], TimeSpan.FromSeconds(8), token);
        // sc.exe exits with 1060 and names it in its message (exit codes above 255 are cut off Windows).
        if (code == 1060 || output.Contains("FAILED 1060")) return "NOT_INSTALLED";
        var state = Regex.Match(output, @"^\s*STATE\s*:\s*\d+\s+([A-Z_]+)", RegexOptions.Multiline);
        return code == 0 && state.Success ? state.Groups[1].Value : "UNKNOWN";
    }
}
