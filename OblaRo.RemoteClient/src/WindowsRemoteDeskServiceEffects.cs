using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using OblaRo.Remote;

namespace OblaRo.RemoteClient;

/// <summary>Outcome of comparing a stored RemoteDesk credential with the live configuration.</summary>
public enum RemoteDeskCredentialDisposition
{
    Verified,
    ApplyPending,
    PreserveChanged
}

/// <summary>What RemoteDeskServiceSupervisor observes and changes, kept apart from the loop.</summary>
public interface IRemoteDeskServiceEffects
{
    /// <summary>The configuration preserved by an unfinished recovery, or null.</summary>
    RemoteDeskConfiguration? ReadPendingConfiguration();
    Task<RemoteDeskServiceState> ReadAsync(CancellationToken token);
    Task ValidatePayloadAsync(CancellationToken token);
    Task<RemoteDeskConfiguration> ReadConfigurationAsync(CancellationToken token);
    void Preserve(RemoteDeskConfiguration configuration);
    Task CommandAsync(string command, CancellationToken token);
    Task DelayAsync(TimeSpan delay, CancellationToken token);
    void Record(RemoteDeskRecoveryReport report);
}

/// <summary>
/// The RemoteDesk service seen through sc.exe, its process list and its two configuration files
/// (the main file with id and password, the second with the connection options). Evidence is kept
/// in the agent folder: the last report in remotedesk-recovery.json, the configuration preserved
/// before a repair in remotedesk-recovery.protected until the service is ready again.
/// </summary>
public sealed class WindowsRemoteDeskServiceEffects(string folder) : IRemoteDeskServiceEffects
{
    public const string ServiceName = "OblaRo RemoteDesk";
    /// <summary>
    /// Both files byte for byte, password included, next to their hashes.
    /// </summary>
    sealed record Preserved(string Identity, string Credential, string MainHash, string ConnectionHash, byte[] Main, byte[] Connection);

    public string OperationId { get; } = Guid.NewGuid().ToString("N");
    string ReportPath => Path.Combine(folder, "remotedesk-recovery.json");
    string PreservedPath => Path.Combine(folder, "remotedesk-recovery.protected");

    /// <summary>
    /// The service profile's configuration folder; OBLARO_REMOTEDESK_CONFIG names another one
    /// (Linux runs with the stand-in program).
    /// </summary>
    public static string ConfigurationFolder => Environment.GetEnvironmentVariable("OBLARO_REMOTEDESK_CONFIG") is { Length: > 0 } configured
        ? configured
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "ServiceProfiles", "LocalService",
            "AppData", "Roaming", ServiceName, "config");
    static string MainPath => Path.Combine(ConfigurationFolder, ServiceName + ".toml");
    static string ConnectionPath => Path.Combine(ConfigurationFolder, ServiceName + "2.toml");

    public RemoteDeskRecoveryReport? PublishedReport() => RemoteState.Read<RemoteDeskRecoveryReport>(ReportPath);

    public void Record(RemoteDeskRecoveryReport report)
    {
        // The report is written before the preserved file is deleted; if the write throws, the
        // pending configuration stays.
        RemoteState.Write(ReportPath, report);
        // A ready service ends the recovery, so its preserved configuration is no longer pending.
        if (report.Outcome == "Ready" && File.Exists(PreservedPath)) File.Delete(PreservedPath);
    }

    public RemoteDeskConfiguration? ReadPendingConfiguration()
    {
        if (!File.Exists(PreservedPath)) return null;
        // A file that is present but unreadable is an error, never null, so a damaged file does
        // not read as no pending recovery.
        var saved = RemoteProtectedFile.Read<Preserved>(PreservedPath) ?? throw new RemoteDeskRecoveryException("RecoveryEvidenceInvalid");
        return new(saved.Identity, saved.Credential, saved.MainHash, saved.ConnectionHash, saved.Main, saved.Connection);
    }

    public void Preserve(RemoteDeskConfiguration configuration) => RemoteProtectedFile.Write(PreservedPath,
        new Preserved(configuration.Identity, configuration.Credential, configuration.MainHash, configuration.ConnectionHash,
            configuration.Main, configuration.Connection), true);

    public async Task<RemoteDeskServiceState> ReadAsync(CancellationToken token)
    {
        var executable = RemoteDeskInventory.FindExecutable() ?? throw new RemoteDeskRecoveryException("RecoveryUnavailable");
        var state = await WindowsRemoteEffects.ServiceStateAsync(ServiceName, token);
        // Checked before the service state, so even an uninstalled service reports whether a
        // non-idle copy runs.
        var active = !RemoteDeskProcessSafety.OnlyIdleHelpers(await ProcessesAsync(executable, token), executable);
        if (state == "NOT_INSTALLED") return new(false, state, false, false, active);
        if (state == "UNKNOWN") throw new RemoteDeskRecoveryException("AmbiguousService");
        var (code, output) = await RemoteIdentity.RunAsync(WindowsRemoteEffects.ServiceControl, ["qc", ServiceName], TimeSpan.FromSeconds(8), token);
        if (code != 0) throw new RemoteDeskRecoveryException("AmbiguousService");
        // The lazy match and trailing \s*$ drop surrounding spaces, so the value is compared as sc
        // prints it, quotes included.
        var binary = Regex.Match(output, @"^\s*BINARY_PATH_NAME\s*:\s*(.*?)\s*$", RegexOptions.Multiline);
        // The word after the numeric code: "START_TYPE : 3   DEMAND_START" gives DEMAND_START.
        var start = Regex.Match(output, @"^\s*START_TYPE\s*:\s*\d+\s+([A-Z_]+)", RegexOptions.Multiline);
        // Owned only when the registration starts exactly this installation in service mode.
        var owned = binary.Success && string.Equals(binary.Groups[1].Value, BinaryPath(executable), StringComparison.OrdinalIgnoreCase);
        return new(true, state, owned, start.Success && start.Groups[1].Value == "AUTO_START", active);
    }

    /// <summary>
    /// For a program at P this is "\"P\" --service"; create and config register this same string,
    /// so ReadAsync then sees the service as owned.
    /// </summary>
    static string BinaryPath(string executable) => "\"" + executable + "\" --service";

    /// <summary>Running copies of the program with their command lines, read through CIM.</summary>
    static async Task<IReadOnlyList<RemoteDeskProcessEvidence>> ProcessesAsync(string executable, CancellationToken token)
    {
        // Windows PowerShell by full path under the system folder, not by a PATH lookup.
        var powershell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        var script = "Get-CimInstance Win32_Process -Filter \"Name='" + Path.GetFileName(executable) + "'\" | " +
                     "Select-Object ProcessId,ExecutablePath,CommandLine | ConvertTo-Json -Compress";
        try
        {
            var (code, output) = await RemoteIdentity.RunAsync(powershell,
                ["-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script))],
                TimeSpan.FromSeconds(15), token);
            if (code != 0) throw new RemoteDeskRecoveryException("ProcessInspectionUnavailable");
            if (string.IsNullOrWhiteSpace(output)) return [];
            using var json = JsonDocument.Parse(output);
            // ConvertTo-Json writes a single process as a bare object, not a one-item array.
            var items = json.RootElement.ValueKind == JsonValueKind.Array ? json.RootElement.EnumerateArray().ToArray() : [json.RootElement];
            // A JSON null path or command line becomes an empty string; a missing property fails
            // the inspection.
            return [.. items.Select(x => new RemoteDeskProcessEvidence(x.GetProperty("ProcessId").GetInt32(),
                x.GetProperty("ExecutablePath").GetString() ?? "", x.GetProperty("CommandLine").GetString() ?? ""))];
        }
        catch (Exception error) when (error is not (RemoteDeskRecoveryException or OperationCanceledException))
        {
            throw new RemoteDeskRecoveryException("ProcessInspectionUnavailable");
        }
    }

    public Task ValidatePayloadAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var executable = RemoteDeskInventory.FindExecutable() ?? throw new RemoteDeskRecoveryException("RecoveryUnavailable");
        if (Linked(executable)) throw new RemoteDeskRecoveryException("LinkedPath");
        if (new FileInfo(executable).Length == 0) throw new RemoteDeskRecoveryException("UnexpectedPayload");
        return Task.CompletedTask;
    }

    /// <summary>
    /// False for a missing file, so callers check existence themselves.
    /// </summary>
    static bool Linked(string path) => File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    static async Task<byte[]> ReadFileAsync(string path, string missing, CancellationToken token)
    {
        if (!File.Exists(path)) throw new RemoteDeskRecoveryException(missing);
        if (Linked(path)) throw new RemoteDeskRecoveryException("LinkedPath");
        // Configuration files are small; anything over 1 MiB is not the program's own file.
        if (new FileInfo(path).Length > 1024 * 1024) throw new RemoteDeskRecoveryException("AmbiguousConfiguration");
        return await File.ReadAllBytesAsync(path, token);
    }

    static string Hash(byte[] value) => Convert.ToHexString(SHA256.HashData(value));
    static string Hash(string value) => Hash(Encoding.UTF8.GetBytes(value));

    public async Task<RemoteDeskConfiguration> ReadConfigurationAsync(CancellationToken token)
    {
        var main = await ReadFileAsync(MainPath, "ServiceConfigurationMissing", token);
        var connection = await ReadFileAsync(ConnectionPath, "ConnectionConfigurationMissing", token);
        // Both files are read before either is parsed, so a missing file is reported before any
        // content error.
        var credential = Credential(main);
        RemoteDeskToml.ValidateSections(Encoding.UTF8.GetString(connection));
        // Raw bytes of both files stay in the result; only ReadCredentialConfigurationAsync zeroes
        // its copy.
        return new(credential.Identity, credential.Credential, Hash(main), Hash(connection), main, connection);
    }

    /// <summary>Hashes of the id and password in the main file; the password itself is not kept.</summary>
    internal async Task<RemoteDeskCredentialConfiguration> ReadCredentialConfigurationAsync(CancellationToken token)
    {
        var main = await ReadFileAsync(MainPath, "ServiceConfigurationMissing", token);
        try { return Credential(main); }
        finally { CryptographicOperations.ZeroMemory(main); }
    }

    static RemoteDeskCredentialConfiguration Credential(byte[] main)
    {
        var text = Encoding.UTF8.GetString(main);
        RemoteDeskToml.ValidateSections(text);
        var id = RemoteDeskToml.StringValue(text, "id");
        // 6 to 20 ASCII digits; checked before the password is read, so a bad id fails first.
        if (!Regex.IsMatch(id, "^[0-9]{6,20}$")) throw new RemoteDeskRecoveryException("IdentityInvalid");
        var password = RemoteDeskToml.StringValue(text, "password");
        // The third value tells whether a password is set; an empty one still gets a hash.
        return new(Hash(id), Hash(password), password.Length > 0);
    }

    public async Task CommandAsync(string command, CancellationToken token)
    {
        var executable = RemoteDeskInventory.FindExecutable() ?? throw new RemoteDeskRecoveryException("RecoveryUnavailable");
        // Only these five sc commands; anything else is rejected before a process starts.
        string[] arguments = command switch
        {
            "create" => ["create", ServiceName, "binPath=", BinaryPath(executable), "start=", "auto", "DisplayName=", ServiceName],
            "config" => ["config", ServiceName, "binPath=", BinaryPath(executable), "start=", "auto"],
            "failure" => ["failure", ServiceName, "reset=", "86400", "actions=", "restart/5000/restart/5000/restart/5000"],
            "failureflag" => ["failureflag", ServiceName, "1"],
            "start" => ["start", ServiceName],
            _ => throw new RemoteDeskRecoveryException("UnsupportedServiceCommand")
        };
        var (code, _) = await RemoteIdentity.RunAsync(WindowsRemoteEffects.ServiceControl, arguments, TimeSpan.FromSeconds(12), token);
        if (code != 0) throw new RemoteDeskRecoveryException("ServiceCommandRejected");
    }

    public Task DelayAsync(TimeSpan delay, CancellationToken token) => Task.Delay(delay, token);
}
