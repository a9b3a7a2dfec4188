/*
 * Talks to the remote relay over HTTP for one station. Pairing with a code yields a device token,
 * which discovery, presence and polling then send as a bearer token under the station's PcId.
 * Replies are checked before use: one bound to another Partnet or a malformed or oversized command
 * batch is rejected, and an expired active window is reduced to inactive. RemoteIdentity derives
 * the station's 64-character hex id once by hashing an installation id with machine fields read
 * through PowerShell, then caches it in the state folder. RunAsync and ReadBoundedAsync run that
 * child process under a timeout and cap its output.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace OblaRo.Remote;

public sealed class RemoteGatewayClient : IDisposable
{
    private readonly HttpClient client;

    public RemoteGatewayClient(HttpMessageHandler? handler = null)
    {
        // Only the default handler disables redirects; a supplied handler keeps whatever redirect
        // setting it already has.
        client = handler is null
            ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            : new HttpClient(handler);
        // OBLARO_REMOTE_RELAY_URL points the agent at another relay (a test relay on this machine).
        client.BaseAddress = new Uri(Environment.GetEnvironmentVariable("OBLARO_REMOTE_RELAY_URL") is { Length: > 0 } relay
            ? relay : "https://pos-relay.example/remotedesk/");
        // SendAsync buffers the whole body by default, so each call, including that read, must
        // finish within 12 seconds or it throws a TaskCanceledException.
        client.Timeout = TimeSpan.FromSeconds(12);
        // A body over 1 MiB makes the buffered read throw rather than grow memory.
        client.MaxResponseContentBufferSize = 1024 * 1024;
    }

    /// <summary>
    /// Reads active presence for an already approved station. Presence does not add new authority:
    /// 404 means no context, while an invalid response fails closed.
    /// </summary>
    public async Task<RemotePresenceConfiguration> PresenceAsync(RemoteSettings settings, CancellationToken token)
    {
        // PcId is escaped, so a value containing '/' or '?' stays a single path segment.
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            "api/devices/" + Uri.EscapeDataString(settings.PcId) + "/presence");
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer", settings.DeviceToken!);
        using var response = await client.SendAsync(request, token);
        // A 404 becomes an inactive configuration with no context and zero values, not an error;
        // every other non-success status throws from EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new RemotePresenceConfiguration(false, null, null, 0, 0);
        response.EnsureSuccessStatusCode();
        // A JSON null body throws InvalidDataException, while malformed JSON throws from the
        // deserializer.
        return await response.Content.ReadFromJsonAsync<RemotePresenceConfiguration>(token)
               ?? throw new InvalidDataException();
    }

    /// <summary>
    /// Reports status and returns the approval state. The reply's partnetId must match exactly,
    /// with case counting, whereas PairAsync ignores case.
    /// </summary>
    public async Task<DiscoveryResult> DiscoverAsync(
        RemoteSettings settings, IReadOnlyDictionary<string, string?> status, CancellationToken token)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Post, "api/devices/discover");
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer", settings.DeviceToken!);
        // The field name partnetId is sent as spelled and matches the field read back in
        // DiscoveryResult.
        request.Content = JsonContent.Create(new
        {
            pcId = settings.PcId,
            partnetId = settings.PartnerId,
            status
        });
        using var response = await client.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        var discovery = await response.Content.ReadFromJsonAsync<DiscoveryResult>(token)
            ?? throw new InvalidDataException();
        if (discovery.partnetId != settings.PartnerId)
            throw new InvalidDataException("Registration belongs to another Partnet.");
        return discovery;
    }

    /// <summary>
    /// Normalizes the code before any request, so a mistyped code never reaches the relay; for
    /// example, '0123-4567-89ab-cdef-0123-4567' becomes '0123456789ABCDEF01234567', which is
    /// exactly 24 hex characters. Spaces inside the code are not removed and make it fail.
    /// </summary>
    public async Task<PairResult> PairAsync(
        string code, string pcId, string partnetId, string attemptId, CancellationToken token)
    {
        code = code.Replace("-", "").Trim().ToUpperInvariant();
        if (!System.Text.RegularExpressions.Regex.IsMatch(code, "^[0-9A-F]{24}$"))
            throw new InvalidDataException("Enter the pairing code from Remote Administration.");
        // Unlike the other calls, pairing carries no bearer token.
        using var response = await client.PostAsJsonAsync("api/devices/pair", new {
            code, pcId, partnetId, attemptId
        }, token);
        // A 404 is reported as a relay that lacks the pair route, and any other failure gets a
        // generic message; the body is not read in either case.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(response.StatusCode == HttpStatusCode.NotFound
                ? "Remote Administration needs the companion update before pairing."
                : "Pairing failed. Check the code and assigned Partnet.");
        // The returned token must be 32 to 256 characters long, so an empty or 31-character token
        // is rejected the same way as a Partnet mismatch. The Partnet comparison ignores case.
        var result = await response.Content.ReadFromJsonAsync<PairResult>(token)
                     ?? throw new InvalidDataException("Invalid pairing response.");
        // A grant for another Partnet is untrusted even after pairing is approved.
        if (string.IsNullOrEmpty(result.deviceToken) || result.deviceToken.Length is < 32 or > 256 ||
            !string.Equals(result.partnetId, partnetId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Pairing identity does not match this station.");
        return result;
    }

    /// <summary>
    /// Sends status with acknowledgements, then validates the command batch as a whole rather than
    /// filtering it.
    /// </summary>
    public async Task<RemotePoll> PollAsync(
        RemoteSettings settings, IReadOnlyDictionary<string, string?> status,
        IReadOnlyList<RemoteAck> acks, CancellationToken token)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Post, "api/devices/" + Uri.EscapeDataString(settings.PcId) + "/poll");
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer", settings.DeviceToken!);
        request.Content = JsonContent.Create(new { status, acks });
        using var response = await client.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        var poll = await response.Content.ReadFromJsonAsync<RemotePoll>(token)
                   ?? throw new InvalidDataException("Invalid remote response.");
        // The whole batch fails if it has more than 20 commands or any command that targets
        // another PcId, has an empty or over-128-character id, or has empty or over-254-character
        // text. After this check, expiresAt is compared in Unix milliseconds against the current
        // UTC time.
        if (poll.commands is null || poll.commands.Length > 20 ||
            poll.commands.Any(x => x is null || x.destino_uuid != settings.PcId ||
                string.IsNullOrEmpty(x.command_id) || x.command_id.Length > 128 ||
                string.IsNullOrEmpty(x.texto) || x.texto.Length > 254))
            throw new InvalidDataException("Invalid remote command response.");

        // Without a live deadline the active state and its commands are dropped.
        return poll.active && poll.expiresAt is { } activeUntil &&
               activeUntil > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            ? poll
            : poll with { active = false, commands = Array.Empty<RemoteCommand>() };
    }

    /// <summary>The relay address the device routes are resolved against.</summary>
    public Uri BaseAddress => client.BaseAddress!;
    /// <summary>
    /// The HttpClient disposes its handler too, including a handler the caller supplied.
    /// </summary>
    public void Dispose() => client.Dispose();
    public sealed record PairResult(string deviceToken, string partnetId);
    public sealed record DiscoveryResult(bool approved, string partnetId);
}

public static class RemoteIdentity
{
    /// <summary>
    /// Returns the cached id when identity.json holds exactly 64 hex characters; otherwise it
    /// builds a new id, which works on Windows only.
    /// </summary>
    public static async Task<string> PrepareAsync(
        string stateFolder, string legacyFolder, CancellationToken cancellation)
    {
        var identityPath = Path.Combine(stateFolder, "identity.json");
        var existing = RemoteState.Read<string>(identityPath);
        if (existing is {Length:64} && existing.All(Uri.IsHexDigit)) return existing;

        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();
        string? installationId;
        // Reads the 32-bit registry view, so on 64-bit Windows the key is resolved through
        // WOW6432Node redirection.
        using (var software = Microsoft.Win32.RegistryKey.OpenBaseKey(
                   Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
        using (var grant = software.OpenSubKey(@"SOFTWARE\OblaRo\RemoteAccess"))
            installationId = grant?.GetValue("ClientId") as string;
        var legacyPath = Path.Combine(legacyFolder, "REMOTE_CLIENT_ID.DAT");
        // Falls back to the legacy file only when the registry has no value and the file is under
        // 512 bytes.
        if (string.IsNullOrWhiteSpace(installationId) && File.Exists(legacyPath) &&
            new FileInfo(legacyPath).Length < 512)
            installationId = (await File.ReadAllTextAsync(legacyPath, cancellation)).Trim();
        // Braces and whitespace are stripped and the id is cut to 36 characters, the length of a
        // hyphenated GUID, so '{id}' and 'id' hash the same.
        installationId = installationId?.Trim().Trim('{', '}').Trim();
        if (installationId?.Length >= 36)
            installationId = installationId[..36];
        // Records whether an earlier installation id existed before a fresh GUID fills the gap;
        // this chooses the error message below and turns on the log check.
        var legacy = !string.IsNullOrWhiteSpace(installationId);
        installationId ??= Guid.NewGuid().ToString();

        // The path is built from the System folder, not resolved through PATH.
        var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell", "v1.0", "powershell.exe");
        // Join fields before hashing so distinct machine materials cannot collide by concatenation.
        var (code, output) = await RunAsync(
            powershell,
            ["-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(
                System.Text.Encoding.Unicode.GetBytes(
                "$ErrorActionPreference='Stop'; $m=(Get-ItemProperty -LiteralPath " +
                "'HKLM:\\SOFTWARE\\Microsoft\\Cryptography' -Name MachineGuid).MachineGuid; " +
                "$u=(Get-CimInstance Win32_ComputerSystemProduct | Select-Object -First 1).UUID; " +
                "$b=(Get-CimInstance Win32_BaseBoard | Select-Object -First 1).SerialNumber; " +
                "$s=(Get-CimInstance Win32_BIOS | Select-Object -First 1).SerialNumber; " +
                "$c=(Get-CimInstance Win32_Processor | Select-Object -First 1).ProcessorId; " +
                "$f=New-Object -ComObject Scripting.FileSystemObject; " +
                "$d=$f.GetDrive($norbevo:SystemDrive).SerialNumber; " +
                "(@($m,$u,$b,$s,$c,$d) | ForEach-Object { ([string]$_).Trim() }) -join '|'"))],
            TimeSpan.FromSeconds(15), cancellation);
        // Exactly six '|'-separated fields are required. An empty field still counts, so the check
        // fails only on a non-zero exit or a wrong number of separators.
        if (code != 0 || output.Trim().Split('|').Length != 6)
            throw new InvalidOperationException(legacy
                ? "The previous remote identity could not be verified. Try again before pairing."
                : "The computer identity could not be read.");
        // The material is the installation id, the six machine fields and the machine name,
        // upper-cased so that case changes in reported values do not change the hash. The SHA-256
        // digest becomes 64 lowercase hex characters, the same shape the cache check accepts.
        var material = (installationId + "|" + output.Trim() + "|" +
                        Environment.MachineName.Trim()).ToUpperInvariant();
        var id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(material))).ToLowerInvariant();

        var preserved = false;
        // For a legacy install, the last 'UNIQUE PC ID' found in the old startup log must equal
        // the new id. A mismatch aborts before anything is written, and finding no entry leaves
        // LegacyStatusVerified false.
        var legacyLog = Path.Combine(legacyFolder, "REMOTE_CLIENT_STARTUP.LOG");
        if (legacy && File.Exists(legacyLog))
        {
            using var stream = new FileStream(legacyLog, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite);
            // Only the last 64 KiB is scanned; the seek can land mid-line, which can at worst lose
            // an older entry.
            if (stream.Length > 65536) stream.Seek(-65536, SeekOrigin.End);
            using var reader = new StreamReader(stream);
            var matches = System.Text.RegularExpressions.Regex.Matches(
                await reader.ReadToEndAsync(cancellation), "UNIQUE PC ID: ([0-9a-fA-F]{64})");
            if (matches.Count > 0)
            {
                if (!matches[^1].Groups[1].Value.Equals(id, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "The previous remote identity does not match this computer. Review migration before pairing.");
                preserved = true;
            }
        }
        // The migration record is written before identity.json, and once identity.json is valid,
        // later calls return early.
        RemoteState.Write(Path.Combine(stateFolder, "identity-migration.json"),
            new { Id = id, LegacyStatusVerified = preserved });
        RemoteState.Write(identityPath, id);
        return id;
    }
    /// <summary>
    /// Passes each argument separately with no shell quoting. Stdout and stderr are read
    /// concurrently so neither pipe fills and stalls the child. Returns the exit code and stdout;
    /// stderr is drained and discarded.
    /// </summary>
    public static async Task<(int Code, string Output)> RunAsync(
        string executable, IEnumerable<string> arguments, TimeSpan timeout, CancellationToken token)
    {
        var info = new System.Diagnostics.ProcessStartInfo(executable) {
            UseShellExecute = false, CreateNoWindow = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(info) ?? throw new IOException("Could not start remote operation.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One deadline covers both the timeout and the caller's cancellation, for the exit wait
        // and for the reads.
        deadline.CancelAfter(timeout);
        var stdout = ReadBoundedAsync(process.StandardOutput, deadline.Token);
        var stderr = ReadBoundedAsync(process.StandardError, deadline.Token);
        var readers = Task.WhenAll(stdout, stderr);
        try
        {
            await process.WaitForExitAsync(deadline.Token);
            // Waiting for the readers after the process exits ensures all output is collected.
            await readers.WaitAsync(deadline.Token);
            return (process.ExitCode, await stdout);
        }
        catch
        {
            // On timeout, cancellation or any other error, the reads are cancelled, the process
            // tree is killed, the pipes are closed to unblock the readers, and the original
            // exception is rethrown.
            deadline.Cancel();
            // Kill can race with the process exiting normally, so these two exceptions are
            // ignored.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) {} catch (System.ComponentModel.Win32Exception) {}
            process.StandardOutput.Dispose(); process.StandardError.Dispose();
            // The readers get one second to finish; if they don't, a continuation observes their
            // exception so it is not left unobserved.
            try { await readers.WaitAsync(TimeSpan.FromSeconds(1)); }
            catch { _ = readers.ContinueWith(failed => failed.Exception, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously); }
            throw;
        }
    }

    /// <summary>
    /// Reads to the end of the stream but keeps at most 65,536 characters. Anything beyond that is
    /// still read and dropped, so the writing process is never blocked.
    /// </summary>
    internal static async Task<string> ReadBoundedAsync(
        StreamReader reader, CancellationToken token)
    {
        var text = new System.Text.StringBuilder();
        var buffer = new char[2048];
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory(), token)) != 0)
            if (text.Length < 64 * 1024) text.Append(buffer, 0, Math.Min(read, 64 * 1024 - text.Length));
        return text.ToString();
    }
}
