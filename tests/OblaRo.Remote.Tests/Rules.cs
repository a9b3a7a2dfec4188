using System.Net;
using System.Security.Cryptography;
using OblaRo.Remote;
using OblaRo.RemoteClient;
using Xunit;

namespace OblaRo.Remote.Tests;

/// <summary>The rules the jobs rest on, and their error paths.</summary>
public class Rules
{
    /// <summary>
    /// Both observations are stamped at the given time, so CapturedFor can be tested against a
    /// request time.
    /// </summary>
    internal static SupportDeviceHealthReport Report(string? id = null, long? observedAt = null)
    {
        var now = observedAt ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return new(id ?? Guid.NewGuid().ToString(), now, 7, "1.0.217.343",
        [
            SupportDeviceCheckRules.Observation("printer", true, "ready", "windows_queue", now - 1000, now, 5000, "Queue ready"),
            SupportDeviceCheckRules.Observation("scale", false, "not_configured", "configuration", 0, now, 2000, "Not used"),
        ]);
    }

    [Theory]
    [InlineData("<REFRESH>1</REFRESH>", "APPLIED")]
    [InlineData("<RUSTDESK>INSTALL</RUSTDESK>", "LOCAL_ACTION_REQUIRED")]
    [InlineData("<RUSTDESK>enable</RUSTDESK>", "DENIED")]
    [InlineData("Closing early today", "RECORDED")]
    public void Agent_decides_each_relay_command(string text, string decision) =>
        Assert.Equal(decision, StandaloneAgent.Decide(text));

    /// <summary>
    /// The delay is 5 s after one failure, 10 after two and 20 after three. Seven failures would
    /// give 320 and are capped at 300. Forty failures must not overflow, and jitter 4 is added
    /// after the cap, giving 304. Zero failures with jitter 99 gives 15.
    /// </summary>
    [Theory]
    [InlineData(1, 0, 5)]
    [InlineData(3, 0, 20)]
    [InlineData(7, 0, 300)]
    [InlineData(40, 4, 304)]
    [InlineData(0, 99, 15)]
    public void Retry_delay_doubles_up_to_its_cap(int failures, int jitter, int seconds) =>
        Assert.Equal(seconds, RemoteRetryPolicy.DelaySeconds(failures, jitter));

    [Fact]
    public void Poll_delay_is_short_only_inside_a_live_session()
    {
        var now = DateTimeOffset.UtcNow;
        var ms = now.ToUnixTimeMilliseconds();
        // Inside a live session the delay is 5 s, or the rest of the session rounded up when that
        // is shorter: 1.5 s gives 2. Once the session has expired, or with no session, the delay
        // is a minute plus the last argument, so 3 gives 63 and 40 gives 70.
        Assert.Equal(5, RemoteCommandRules.PollDelay(new RemotePoll(true, ms + 60_000, []), now, 3));
        Assert.Equal(2, RemoteCommandRules.PollDelay(new RemotePoll(true, ms + 1_500, []), now, 3));
        Assert.Equal(63, RemoteCommandRules.PollDelay(new RemotePoll(true, ms - 1, []), now, 3));
        Assert.Equal(70, RemoteCommandRules.PollDelay(new RemotePoll(false, null, []), now, 40));
    }

    [Fact]
    public void Support_report_validation_refuses_forged_freshness_and_secrets()
    {
        var good = Report();
        SupportDiagnostics.Validate(good);
        Assert.True(SupportDiagnostics.IsSha256(SupportDiagnostics.Sha256(good)));
        var printer = good.devices[0];
        // The refused cases are an uppercase report id, a duplicate device, fresh with a stale
        // state, a token or card number in the detail text, and a version that is not numeric.
        foreach (var bad in new[]
                 {
                     good with { reportId = good.reportId.ToUpperInvariant() },
                     good with { devices = [printer, printer] },
                     good with { devices = [printer with { fresh = true, state = "stale" }] },
                     good with { devices = [printer with { detail = "token=abc" }] },
                     good with { devices = [printer with { detail = "Card 4111 1111 1111 1111" }] },
                     good with { appVersion = "beta" },
                 })
            Assert.Throws<InvalidDataException>(() => SupportDiagnostics.Validate(bad));
    }

    [Fact]
    public void Device_check_requests_must_be_current_and_consistent()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var check = new SupportDeviceCheck(Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), now + 60_000, now - 1000, "printer", true);
        Assert.True(SupportDeviceCheckRules.Valid(check, now));
        // An expiry ten minutes ahead is refused, as are a missing component and a camera check
        // without showStatus. The same check read 61 s later has expired.
        Assert.False(SupportDeviceCheckRules.Valid(check with { expiresAt = now + 600_000 }, now));
        Assert.False(SupportDeviceCheckRules.Valid(check with { component = null }, now));
        Assert.False(SupportDeviceCheckRules.Valid(check with { component = "camera", showStatus = false }, now));
        Assert.False(SupportDeviceCheckRules.Valid(check, now + 61_000));
        Assert.True(SupportDeviceCheckRules.CapturedFor(check, Report(check.requestId, now)));
        // A report observed before the request time does not count as captured for it.
        Assert.False(SupportDeviceCheckRules.CapturedFor(check, Report(check.requestId, now - 5000)));
    }

    [Theory]
    [InlineData(null, "es")]
    [InlineData("en", "en")]
    [InlineData("es", "es")]
    public void Callback_language_defaults_to_spanish(string? language, string expected) =>
        Assert.Equal(expected, SupportCallbackLanguage.Normalize(language));

    [Fact]
    public void Callback_language_outside_the_list_is_refused() =>
        Assert.Throws<InvalidDataException>(() => SupportCallbackLanguage.Normalize("fr"));

    const string Id = "123456789";
    static readonly string Print = new('A', 64), Other = new('b', 64);

    /// <summary>
    /// Only version 2 with nothing pending, the same id, the options set and the same fingerprint
    /// counts as verified. Version 0 or a pending apply asks for an apply, and any other mismatch
    /// preserves the changed setting, even when an apply is pending.
    /// </summary>
    [Theory]
    [InlineData(2, false, Id, Id, true, false, RemoteDeskCredentialDisposition.Verified)]
    [InlineData(2, true, Id, Id, true, false, RemoteDeskCredentialDisposition.ApplyPending)]
    [InlineData(0, false, Id, Id, true, false, RemoteDeskCredentialDisposition.ApplyPending)]
    [InlineData(2, true, "987654321", Id, true, false, RemoteDeskCredentialDisposition.PreserveChanged)]
    [InlineData(2, false, Id, Id, false, false, RemoteDeskCredentialDisposition.PreserveChanged)]
    [InlineData(2, false, null, Id, true, false, RemoteDeskCredentialDisposition.PreserveChanged)]
    [InlineData(2, false, Id, Id, true, true, RemoteDeskCredentialDisposition.PreserveChanged)]
    public void Credential_disposition_follows_id_version_fingerprint_and_options(int version, bool pending, string? verifiedId, string actualId,
        bool options, bool fingerprintChanged, RemoteDeskCredentialDisposition expected) =>
        Assert.Equal(expected, RemoteDeskCredentialPolicy.Disposition(version, pending, verifiedId, actualId, Print,
            fingerprintChanged ? Other : Print.ToLowerInvariant(), options));

    [Fact]
    public void Credential_recovery_needs_this_station_and_the_sealed_copy()
    {
        var ciphertext = Convert.ToBase64String(RandomNumberGenerator.GetBytes(256));
        var digest = RemoteDeskCredentialPolicy.CiphertextSha256(ciphertext);
        var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        // The digest is stored in lowercase and still matches, so the comparison ignores case.
        var recovery = new RemoteDeskCredentialRecovery("pc1", Id, digest.ToLowerInvariant(), password);
        Assert.True(RemoteDeskCredentialPolicy.RecoveryMatches(recovery, "pc1", Id, ciphertext));
        Assert.False(RemoteDeskCredentialPolicy.RecoveryMatches(recovery, "pc2", Id, ciphertext));
        Assert.False(RemoteDeskCredentialPolicy.RecoveryMatches(recovery with { password = "short" }, "pc1", Id, ciphertext));
        Assert.False(RemoteDeskCredentialPolicy.RecoveryMatches(recovery, "pc1", Id, Convert.ToBase64String(new byte[255])));
        // Text that is not Base64 yields an empty digest, which matches no recovery.
        Assert.Equal("", RemoteDeskCredentialPolicy.CiphertextSha256("not base64"));
    }

    [Fact]
    public async Task Credential_apply_stops_when_the_program_does_not_confirm()
    {
        var calls = new List<string>();
        var password = new string('c', 48);
        Task<(int, string)> Run(string[] args, CancellationToken _)
        {
            calls.Add(string.Join(' ', args));
            return Task.FromResult(args[0] == "--password" ? (0, "Failed") : (0, ""));
        }
        // The run is judged as failed when the program answers Failed to --password, even with
        // exit code 0. By then three calls have been made.
        Assert.False(await RemoteDeskCredentialPolicy.ApplyAsync(password, Run, CancellationToken.None));
        Assert.Equal(3, calls.Count);
        // A password as short as xyz is refused before any program is run, so the call count stays
        // at 3.
        Assert.False(await RemoteDeskCredentialPolicy.ApplyAsync("xyz", Run, CancellationToken.None));
        Assert.Equal(3, calls.Count);
    }

    [Fact]
    public async Task Pairing_refuses_a_malformed_code_and_a_code_the_relay_does_not_know()
    {
        await Loopback.RelayAsync();
        using var relay = new RemoteGatewayClient();
        // A malformed code is refused locally with InvalidDataException, while a well-formed code
        // the relay does not know fails there with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidDataException>(() => relay.PairAsync("12-34", "pc", "P100", "a", CancellationToken.None));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            relay.PairAsync(new string('A', 24), Guid.NewGuid().ToString("N"), "P100", Guid.NewGuid().ToString(), CancellationToken.None));
        Assert.StartsWith("Pairing failed", error.Message);
    }

    [Fact]
    public async Task Configure_keeps_a_station_with_its_first_partner()
    {
        using var station = new Station();
        await station.PairAsync();
        // The file now names partner P200 for the same station, and pairing again with that
        // partner must be refused.
        File.WriteAllText(station.Msi, "<IDPARTNET>P200</IDPARTNET><STATION>7</STATION>");
        await Assert.ThrowsAsync<InvalidDataException>(() => station.PairAsync("P200"));
    }

    [Fact]
    public async Task Gateway_failures_carry_their_code_and_status()
    {
        await Loopback.GatewayAsync();
        using var client = new SupportGatewayClient();
        var settings = new RemoteSettings("pc-" + Guid.NewGuid().ToString("N"), "P100", new string('d', 64), "", "");
        var error = await Assert.ThrowsAsync<SupportGatewayException>(() => client.StatusAsync(settings, Guid.NewGuid().ToString(), CancellationToken.None));
        // The gateway's error code and HTTP status both reach the caller.
        Assert.Equal(("SUPPORT_CASE_NOT_FOUND", HttpStatusCode.NotFound), (error.Code, error.StatusCode));
    }

    [Fact]
    public async Task Outbox_marks_a_refused_report_rejected_and_refuses_a_changed_one()
    {
        using var station = new Station();
        await Loopback.GatewayAsync();
        var settings = new RemoteSettings(Guid.NewGuid().ToString("N"), "P100", new string('f', 64), "", "");
        // The gateway already knows this station under another token, so it refuses the report.
        using (var other = new SupportGatewayClient())
            await Assert.ThrowsAsync<SupportGatewayException>(() => other.StatusAsync(settings with { DeviceToken = new string('0', 64) }, Guid.NewGuid().ToString(), CancellationToken.None));
        await using var outbox = new SupportDiagnosticsOutbox(station.Folder, () => settings, (_, _, _) => { }, CancellationToken.None);
        var report = Report();
        outbox.Enqueue(settings, report);
        // A report the gateway refuses ends up rejected rather than being retried forever.
        await Loopback.WaitAsync(() => Task.FromResult(outbox.Enqueue(settings, report).State), state => state == "rejected");
        var changed = report with { appVersion = "1.0.217.344" };
        // A different report under the same id is refused locally with Conflict, without being
        // sent.
        var conflict = Assert.Throws<SupportGatewayException>(() => outbox.Enqueue(settings, changed));
        Assert.Equal(HttpStatusCode.Conflict, conflict.StatusCode);
    }

    [Fact]
    public void Journal_turns_an_interrupted_command_into_unknown_and_runs_nothing_twice()
    {
        JournalRecord[] saved = [];
        var journal = new RemoteJournal(() => saved, rows => saved = rows);
        var command = new RemoteCommand("c1", "pc", "<REFRESH>1</REFRESH>");
        journal.Begin(command, DateTimeOffset.UtcNow);
        // A command that has begun is not reported as pending by the journal that began it, and a
        // second Begin of it throws, so it never runs twice.
        Assert.Empty(journal.Pending());
        Assert.Throws<InvalidOperationException>(() => journal.Begin(command, DateTimeOffset.UtcNow));

        var reopened = new RemoteJournal(() => saved, rows => saved = rows);
        // A journal reopened from the saved rows reports the interrupted command as UNKNOWN until
        // Confirm removes it.
        var ack = Assert.Single(reopened.Pending());
        Assert.Equal(("c1", "UNKNOWN"), (ack.command_id, ack.result));
        reopened.Confirm(["c1"]);
        Assert.Empty(reopened.Pending());
    }
}
