using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using OblaRo.Remote;
using OblaRo.RemoteClient;
using Xunit;

namespace OblaRo.Remote.Tests;

/// <summary>One test per job of the agent, through its own classes against the loopback stand-ins.</summary>
public class AgentJobTests
{
    [Fact]
    public async Task Configure_pairs_with_the_relay_and_keeps_the_grant()
    {
        // The Station constructor writes STATION as 07, and the profile must carry register 7.
        using var station = new Station();
        var profile = await station.PairAsync();

        // Partner and register come from MSI.DAT; the pending attempt is gone once the grant is saved.
        Assert.Equal(("P100", "7", "Corner Deli"), (profile.PartnerId, profile.Register, profile.Business));
        Assert.True(Guid.TryParseExact(profile.PcId, "N", out _));
        Assert.False(File.Exists(Path.Combine(station.Folder, "pairing.protected")));
        var device = await Loopback.DeviceAsync(profile.PcId);
        Assert.True((bool)device["approved"]!);
        Assert.Equal("P100", (string?)device["partnetId"]);
    }

    [Fact]
    public async Task Poll_loop_runs_the_relay_commands_and_reports_their_results()
    {
        using var station = new Station();
        var profile = await station.PairAsync();
        // The desk service starts out stopped, so it is running afterwards only if the ENABLE
        // command was applied.
        station.InstallDeskService("1  STOPPED");
        var relay = await Loopback.RelayAsync();
        var ids = new List<string>();
        // Refresh and ENABLE are applied, free text is only recorded, and a CMD is denied. Rules
        // shows that a lowercase enable is denied as well.
        foreach (var text in new[] { "<REFRESH>1</REFRESH>", "Call the store after 5 pm", "<RUSTDESK>ENABLE</RUSTDESK>", "<CMD>format c:</CMD>" })
            ids.Add((string)(await Loopback.PostAsync($"{relay}/admin/devices/{profile.PcId}/commands", new { texto = text }))["command_id"]!);

        using var stop = new CancellationTokenSource();
        var agent = StandaloneAgent.RunAsync(stop.Token);
        // The wait ends only when all four results have arrived and the request channel is open,
        // so the later asserts see the finished state.
        var device = await Loopback.WaitAsync(() => Loopback.DeviceAsync(profile.PcId), d => d["results"]!.AsArray().Count == 4 && (bool)d["requestChannel"]!);
        await stop.CancelAsync();
        // The service host treats the cancellation that ends the loop as a normal stop.
        try { await agent; } catch (OperationCanceledException) { }

        var results = device["results"]!.AsArray().ToDictionary(x => (string)x!["command_id"]!, x => (string)x!["result"]!);
        Assert.Equal(["APPLIED", "RECORDED", "APPLIED", "DENIED"], ids.Select(x => results[x]));
        // The service manager's state file must show the desk service as running after ENABLE.
        Assert.Contains("STATE=4  RUNNING", File.ReadAllText(Path.Combine(station.ServiceState, "OblaRo RemoteDesk")));
        var status = device["status"]!;
        // The register from MSI.DAT is reported as 7, without the leading zero.
        Assert.Equal(("7", "P100", "0"), ((string?)status["caja"], (string?)status["idpartnet"], (string?)status["oblaro"]));
        Assert.Empty(device["pending"]!.AsArray());
        // After cancellation, health.json must say STOPPED rather than keep the running state.
        Assert.Equal("STOPPED", JsonSerializer.Deserialize<RemoteAgentHealth>(File.ReadAllText(Path.Combine(station.Folder, "health.json")))!.State);
    }

    [Fact]
    public async Task First_run_registers_itself_waits_for_web_approval_and_wakes_on_relay_requests()
    {
        using var station = new Station();
        var relay = await Loopback.RelayAsync();
        // The installer's registration names MSI.DAT for a station that was never paired.
        RemoteState.Write(Path.Combine(station.Folder, PosApplicationInventory.RegistrationFile), new Dictionary<string, string> { ["MsiPath"] = station.Msi });
        using var stop = new CancellationTokenSource();
        var agent = StandaloneAgent.RunAsync(stop.Token);
        // identity.json appears once the agent has created its own station id without any pairing
        // code.
        var pcId = await Loopback.WaitAsync(() => Task.FromResult(RemoteState.Read<string>(Path.Combine(station.Folder, "identity.json"))), id => id is not null);
        await Loopback.WaitAsync(async () => (await Loopback.GetAsync(relay + "/admin/devices")).AsArray(), all => all.Any(x => (string?)x == pcId));
        // Until the relay approves the station, the agent reports WAITING_WEB_REQUEST.
        Assert.Equal("WAITING_WEB_REQUEST", RemoteState.Read<RemoteAgentHealth>(Path.Combine(station.Folder, "health.json"))!.State);

        await Loopback.PostAsync($"{relay}/admin/devices/{pcId}/approve", new { });
        // The agent asks again after 30 seconds, then polls and keeps the request channel open.
        await Loopback.WaitAsync(() => Loopback.DeviceAsync(pcId!), d => (int)d["polls"]! > 0 && (bool)d["requestChannel"]!, 60);
        // Outside a session the next poll is a minute away; the relay's request wakes it at once.
        await Loopback.PostAsync($"{relay}/admin/devices/{pcId}/commands", new { texto = "<REFRESH>1</REFRESH>" });
        // Twenty seconds is well under the one-minute idle poll, so this result can only come from
        // the relay's wake-up.
        var device = await Loopback.WaitAsync(() => Loopback.DeviceAsync(pcId!), d => d["results"]!.AsArray().Count == 1, 20);
        await stop.CancelAsync();
        try { await agent; } catch (OperationCanceledException) { }

        Assert.Equal("APPLIED", (string?)device["results"]![0]!["result"]);
        // Approval must also clear the pending flag in the saved profile, or the next start would
        // wait for approval again.
        Assert.False(RemoteProtectedFile.Read<AgentProfile>(Path.Combine(station.Folder, "agent.protected"))!.PendingWebAuthorization);
    }

    [Fact]
    public async Task Presence_link_answers_the_relay_pings()
    {
        using var station = new Station();
        var profile = await station.PairAsync();
        var reports = new List<string>();
        // The callback can run on another thread, so the list is locked on every use.
        await using var presence = new RemotePresenceClient(code => { lock (reports) reports.Add(code); }, CancellationToken.None);
        presence.Configure(new RemoteSettings(profile.PcId, profile.PartnerId, profile.DeviceToken, "", AppContext.BaseDirectory));

        await Loopback.WaitAsync(() => Task.FromResult(presence.Connected), connected => connected);
        Assert.True(presence.Configured);
        Assert.NotNull(presence.LastPong);
        Assert.True((int)(await Loopback.DeviceAsync(profile.PcId))["pings"]! >= 1);
        lock (reports) Assert.Contains("PRESENCE_CONNECTED", reports);
    }

    [Fact]
    public async Task Inventory_reports_the_application_and_verifies_the_RemoteDesk_credential()
    {
        using var station = new Station();
        station.InstallDeskService("4  RUNNING");
        var pos = Path.Combine(station.Root, "Program Files", "OblaRo", "OblaRo.JALTAVIK.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(pos)!);
        // A copy of a real assembly serves as the application executable, which inventory must
        // report as READY.
        File.Copy(typeof(RemoteGatewayClient).Assembly.Location, pos);
        RemoteState.Write(Path.Combine(station.Folder, PosApplicationInventory.RegistrationFile), new PosApplicationRegistration(pos));
        var facts = new Dictionary<string, string>();
        PosApplicationInventory.ReadConfigured(station.Folder).AddTo(facts);
        Assert.Equal(("READY", "OblaRo.JALTAVIK.exe"), (facts["pos_version_status"], facts["pos_executable"]));

        // The station value passed here must come back as the first field of the sealed
        // credential.
        var desk = new RemoteDeskInventory(station.Folder, "a1b2c3");
        await desk.RefreshAsync(CancellationToken.None);
        Assert.Equal(("123456789", "RUNNING", "VERIFIED"), (desk.Id, desk.Service, desk.CredentialState));
        // The password set in RemoteDesk is the one sealed to the relay's key for this station.
        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "remotedesk-private.pem")));
        // The sealed text is the station value and the password joined by a bar, encrypted with
        // RSA-OAEP-SHA256.
        var opened = Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(desk.Ciphertext), RSAEncryptionPadding.OaepSHA256)).Split('|');
        Assert.Equal("a1b2c3", opened[0]);
        Assert.Contains($"password = '{opened[1]}'", File.ReadAllText(Path.Combine(station.DeskConfiguration, "OblaRo RemoteDesk.toml")));
        Assert.Contains("approve-mode = 'both'", File.ReadAllText(Path.Combine(station.DeskConfiguration, "OblaRo RemoteDesk2.toml")));
    }

    [Fact]
    public async Task Support_case_calls_reach_the_gateway_from_callback_to_recording()
    {
        using var station = new Station();
        var gateway = await Loopback.GatewayAsync();
        // The device token is 64 hex characters built from 32 random bytes.
        var settings = new RemoteSettings(Guid.NewGuid().ToString("N"), "P100", Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), "", "");
        using var client = new SupportGatewayClient();
        var request = new SupportLocalRequest("create", null, "Ana", "+12015550123", "Printer jams", Guid.NewGuid().ToString(),
            true, null, 0, null, "Corner Deli", true) { language = "en" };

        var created = await client.CreateAsync(settings, request, CancellationToken.None);
        var caseId = created.GetProperty("caseId").GetString()!;
        // A second create with the same request must return the same case, so a retried create
        // does not open a duplicate.
        Assert.Equal(caseId, (await client.CreateAsync(settings, request, CancellationToken.None)).GetProperty("caseId").GetString());
        await client.ReviseAsync(settings, request with { phone = "+12015550124" }, CancellationToken.None);
        // The case is forced into call_failed so that the retry has a failed call to queue again.
        await Loopback.PostAsync($"{gateway}/admin/cases/{caseId}/state", new { state = "call_failed" });
        Assert.Equal("queued", (await client.RetryConfigurationAsync(settings, caseId, CancellationToken.None)).GetProperty("state").GetString());
        Assert.Equal("queued", (await client.StatusAsync(settings, caseId, CancellationToken.None)).GetProperty("state").GetString());

        await Loopback.PostAsync($"{gateway}/admin/cases/{caseId}/recording-request", new { maxSeconds = 120 });
        var pending = await client.PendingAsync(settings, CancellationToken.None);
        Assert.True(SupportProtocol.Valid(pending));
        var captureId = Guid.NewGuid().ToString();
        var consent = await client.ConsentAsync(settings, pending!, captureId, true, CancellationToken.None);
        Assert.True(consent.GetProperty("authorized").GetBoolean());
        // The 4096-byte upload starts with a fixed header, and the gateway must store the
        // lowercase SHA-256 of exactly these bytes.
        var video = new byte[4096];
        new byte[] { 0, 0, 0, 24, (byte)'f', (byte)'t', (byte)'y', (byte)'p', (byte)'i', (byte)'s', (byte)'o', (byte)'m' }.CopyTo(video, 0);
        using (var stream = new MemoryStream(video)) await client.UploadAsync(settings, pending!, captureId, stream, CancellationToken.None);
        await client.EventAsync(settings, pending!, captureId, "stopped", CancellationToken.None);

        var stored = (await Loopback.GetAsync(gateway + "/admin/cases")).AsArray().Single(x => (string?)x!["caseId"] == caseId)!;
        Assert.Equal("+12015550124", (string?)stored["details"]!["phone"]);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(video)).ToLowerInvariant(), (string?)stored["recordingSha256"]);
        Assert.Equal("stopped", (string?)stored["events"]![0]);
    }

    [Fact]
    public async Task Poll_carries_the_support_recording_and_device_check_requests_from_the_relay_console()
    {
        using var station = new Station();
        var profile = await station.PairAsync();
        var relay = await Loopback.RelayAsync();
        var caseId = Guid.NewGuid().ToString();
        // The recording request expires ten minutes ahead, and its last field is 48 hex characters
        // from 24 random bytes.
        var recording = new SupportPending(caseId, Guid.NewGuid().ToString(), DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeMilliseconds(), 120, true,
            Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant());
        await Loopback.PostAsync($"{relay}/admin/devices/{profile.PcId}/support-recording", recording);
        await Loopback.PostAsync($"{relay}/admin/devices/{profile.PcId}/device-check", new { caseId, component = "printer", showStatus = true });

        using var gateway = new RemoteGatewayClient();
        var poll = await gateway.PollAsync(new RemoteSettings(profile.PcId, profile.PartnerId, profile.DeviceToken, "", ""),
            new Dictionary<string, string?>(), [], CancellationToken.None);

        // Record equality requires every field to survive the relay round trip unchanged.
        Assert.Equal(recording, poll.supportRecording);
        Assert.True(SupportDeviceCheckRules.Valid(poll.supportDeviceCheck, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        Assert.Equal((caseId, "printer", true), (poll.supportDeviceCheck!.caseId, poll.supportDeviceCheck.component, poll.supportDeviceCheck.showStatus));
    }

    [Fact]
    public async Task Diagnostics_outbox_delivers_the_saved_report_and_marks_it_stored()
    {
        using var station = new Station();
        var settings = new RemoteSettings(Guid.NewGuid().ToString("N"), "P100", Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), "", "");
        var events = new List<string>();
        await using var outbox = new SupportDiagnosticsOutbox(station.Folder, () => settings, (_, state, _) => { lock (events) events.Add(state); }, CancellationToken.None);
        var report = Rules.Report();

        var receipt = outbox.Enqueue(settings, report);
        // Enqueue answers at once with queued and the report's SHA-256, before anything is
        // delivered.
        Assert.Equal(("queued", SupportDiagnostics.Sha256(report)), (receipt.State, receipt.Sha256));
        var reports = await Loopback.WaitAsync(async () => (await Loopback.GetAsync(await Loopback.GatewayAsync() + "/admin/reports")).AsArray(),
            all => all.Any(x => (string?)x!["reportId"] == report.reportId));
        // Enqueuing the same report again returns its current receipt, which lets the test poll
        // until the state reaches stored.
        await Loopback.WaitAsync(() => Task.FromResult(outbox.Enqueue(settings, report).State), state => state == "stored");
        Assert.Equal(receipt.Sha256, (string?)reports.Single(x => (string?)x!["reportId"] == report.reportId)!["sha256"]);
        lock (events) Assert.Contains("diagnostics_stored", events);
    }

    [Fact]
    public void Local_status_store_keeps_one_row_of_flags()
    {
        using var station = new Station();
        var store = new RemoteLocalStatus(RemoteLocalStatus.PathForMsi(station.Msi));
        store.EnsureCreated();
        store.Write(LocalStatus.FromFlags(new RemoteFlags(true, false, true)) with { Command = "<STATUS>1</STATUS>" });
        // A second EnsureCreated keeps the existing row.
        store.EnsureCreated(new LocalStatus(0, 0, 1, ""));

        var read = store.Read();
        Assert.Equal(new RemoteFlags(true, false, true), read.Flags);
        Assert.Equal("<STATUS>1</STATUS>", read.Command);
        // The status store is LOCAL.sqlite, kept next to MSI.DAT.
        Assert.Equal(Path.Combine(Path.GetDirectoryName(station.Msi)!, "LOCAL.sqlite"), RemoteLocalStatus.PathForMsi(station.Msi));
    }
}
