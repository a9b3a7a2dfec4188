using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using OblaRo.Remote;
using OblaRo.RemoteClient;
using OblaRo.Stubs.RemoteRelay;
using OblaRo.Stubs.SupportGateway;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace OblaRo.Remote.Tests;

/// <summary>
/// The relay and gateway stand-ins on loopback ports chosen at run time, and the settings that
/// point the agent at them, the RemoteDesk stand-in and the sc.exe stand-in.
/// </summary>
static class Loopback
{
    /// <summary>
    /// Both servers start once, on first use, and are shared by every test. The environment
    /// variables set here are process-wide, which is why parallel tests are disabled.
    /// </summary>
    static readonly Lazy<Task<(string Relay, string Gateway)>> servers = new(StartAsync);
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    static async Task<(string, string)> StartAsync()
    {
        // Port 0 lets the system pick a free port; the real address is known only after start.
        var relay = RelayServer.Create(["--urls", "http://127.0.0.1:0"]);
        var gateway = GatewayServer.Create(["--urls", "http://127.0.0.1:0"]);
        await relay.StartAsync();
        await gateway.StartAsync();
        string relayUrl = relay.Urls.First(), gatewayUrl = gateway.Urls.First();
        // The stand-in programs are copied out of stubs/ so they can be made executable here.
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "RemoteDesk"))) stubs = Path.GetDirectoryName(stubs)!;
        // The process id keeps this folder apart from other test runs on the same machine.
        var programs = Path.Combine(Path.GetTempPath(), "oblaro-remote-stubs-" + Environment.ProcessId);
        foreach (var file in Directory.EnumerateFiles(Path.Combine(stubs, "stubs", "RemoteDesk"), "*.exe", SearchOption.AllDirectories))
        {
            // The relative layout is kept, so the System32 subfolder can later be put on PATH.
            var target = Path.Combine(programs, Path.GetRelativePath(Path.Combine(stubs, "stubs", "RemoteDesk"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Existing files are overwritten in case a folder left behind by an earlier process
            // with the same id is still there.
            File.Copy(file, target, true);
            // Owner gets read, write and execute; group and others get read and execute.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(target, (UnixFileMode)0b111_101_101);
        }
        // Removal on exit is best effort, and errors are ignored because the process is ending
        // anyway.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(programs, true); } catch { } };
        Environment.SetEnvironmentVariable("OBLARO_REMOTE_RELAY_URL", relayUrl + "/remotedesk/");
        Environment.SetEnvironmentVariable("OBLARO_SUPPORT_GATEWAY_URL", gatewayUrl + "/remotedesk/");
        Environment.SetEnvironmentVariable("OBLARO_REMOTE_PRESENCE_URL", relayUrl.Replace("http://", "ws://") + "/v1/device");
        Environment.SetEnvironmentVariable("OBLARO_PROGRAM_FILES", programs);
        // The copied System32 folder is placed first on PATH, so sc.exe resolves to the copied
        // program.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(programs, "System32") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        return (relayUrl, gatewayUrl);
    }

    public static async Task<string> RelayAsync() => (await servers.Value).Relay;
    public static async Task<string> GatewayAsync() => (await servers.Value).Gateway;

    public static async Task<JsonNode> PostAsync(string url, object body)
    {
        using var response = await Http.PostAsJsonAsync(url, body);
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync();
        // An empty response body becomes an empty object, so callers can still index the result.
        return text.Length == 0 ? new JsonObject() : JsonNode.Parse(text)!;
    }

    public static async Task<JsonNode> GetAsync(string url) => JsonNode.Parse(await Http.GetStringAsync(url))!;

    public static async Task<JsonNode> DeviceAsync(string pcId) => await GetAsync(await RelayAsync() + "/admin/devices/" + pcId);

    /// <summary>
    /// The value is read every 200 ms until it satisfies the condition or the time runs out. At
    /// least one read always happens, and the timeout message includes the last value read.
    /// </summary>
    public static async Task<T> WaitAsync<T>(Func<Task<T>> read, Func<T, bool> done, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var value = await read();
            if (done(value)) return value;
            if (DateTime.UtcNow > until) throw new TimeoutException("Condition not reached: " + value);
            await Task.Delay(200);
        }
    }
}

/// <summary>
/// One station: its own agent state folder, MSI.DAT, service-manager state and RemoteDesk
/// configuration under the temp folder, pointed at by the agent's settings; removed on dispose.
/// </summary>
sealed class Station : IDisposable
{
    /// <summary>
    /// A fresh GUID gives every station a separate root, so leftovers from one test cannot affect
    /// another.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "oblaro-remote-" + Guid.NewGuid().ToString("N"));
    public string Folder => Path.Combine(Root, "GalaxyRemoteClient");
    public string Msi => Path.Combine(Root, "OblaRo", "MSI.DAT");
    public string ServiceState => Path.Combine(Root, "services");
    public string DeskConfiguration => Path.Combine(Root, "remotedesk");

    public Station(string partner = "P100", string station = "07")
    {
        Directory.CreateDirectory(Folder);
        Directory.CreateDirectory(Path.GetDirectoryName(Msi)!);
        // STATION is zero-padded to 07, lines end in CRLF, and the file is wrapped in an MSI
        // element.
        File.WriteAllText(Msi, $"<MSI>\r\n<IDPARTNET>{partner}</IDPARTNET>\r\n<STATION>{station}</STATION>\r\n</MSI>\r\n");
        // These settings are process-wide. Only the state folder is cleared on dispose; the others
        // are overwritten by the next Station.
        Environment.SetEnvironmentVariable("OBLARO_REMOTE_STATE_DIR", Folder);
        Environment.SetEnvironmentVariable("OBLARO_SC_STATE", ServiceState);
        Environment.SetEnvironmentVariable("OBLARO_REMOTEDESK_CONFIG", DeskConfiguration);
    }

    /// <summary>Pairs through the agent's own --configure path with a code from the relay's console.</summary>
    public async Task<AgentProfile> PairAsync(string partner = "P100")
    {
        var code = (string)(await Loopback.PostAsync(await Loopback.RelayAsync() + "/admin/pairing-codes", new { partnetId = partner }))["code"]!;
        // The relay's code is regrouped in fours, for example ABCDEFGH becomes ABCD-EFGH.
        var dashed = string.Join("-", code.Chunk(4).Select(x => new string(x)));
        await StandaloneAgent.ConfigureAsync(JsonSerializer.Serialize(new { Business = "Corner Deli", Code = dashed, MsiPath = Msi }), CancellationToken.None);
        return RemoteProtectedFile.Read<AgentProfile>(Path.Combine(Folder, "agent.protected"))!;
    }

    /// <summary>Registers the RemoteDesk service with the service-manager stand-in.</summary>
    public void InstallDeskService(string state)
    {
        Directory.CreateDirectory(ServiceState);
        var executable = RemoteDeskInventory.FindExecutable()!;
        File.WriteAllText(Path.Combine(ServiceState, "OblaRo RemoteDesk"),
            $"STATE={state}\nSTART=3   DEMAND_START\nBINARY=\"{executable}\" --service\n");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("OBLARO_REMOTE_STATE_DIR", null);
        // A folder still in use is left behind rather than failing the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
