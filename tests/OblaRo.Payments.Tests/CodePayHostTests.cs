using System.Net;
using Makaretu.Dns;
using OblaRo.Connection;
using OblaRo.Core;
using Xunit;

namespace OblaRo.Payments.Tests;

/// <summary>
/// CodePayTerminalClient against the real CodePayHost program, built into bin/CodePay by this
/// project. The vendor DLL is absent here and its hash pin admits no stand-in, so the host answers
/// every request that needs it with its refusal line.
/// </summary>
public sealed class CodePayHostTests
{
    private static readonly CodePayTerminalSettings Usb = new("app-1", "merchant-1", "USB", "", 0, "", "");

    private static JalreraPaymentOperation Payment(CodePayTerminalSettings settings)
    {
        var id = Guid.NewGuid();
        return new JalreraPaymentOperation(id, CodePayValues.MerchantOrder(id), TenderKind.Credit, 12.50m, false,
            "INV1", 7, new JalreraTerminalSettings("TCP", "", 0, "", 0) { CodePay = settings }, DateTimeOffset.UtcNow);
    }

    [Fact]
    public async Task UsbDetectionRunsTheHostAndReportsNoTerminal()
    {
        var result = await CodePayTerminalClient.DetectUsbAsync(CancellationToken.None);

        Assert.False(result.Connected);
        // The host's own answer (its SDK could not be loaded), not the client's "could not start".
        Assert.StartsWith("CodePay USB was not detected.", result.Message);
    }

    [Theory]
    // USB needs no discovery: the host refuses at the SDK load, before anything is dispatched.
    [InlineData("USB", "", "CodePay host could not prepare the request.")]
    // An SN that nothing advertises on the loopback segment, with no fallback address.
    [InlineData("TCP", "NOSUCHSN1", "CodePay SN could not be located uniquely. Check ECR Hub, SN and local network; no payment was sent.")]
    public async Task PaymentTheHostRefusesIsNotSent(string communication, string serial, string diagnostic)
    {
        var settings = Usb with { Communication = communication, SerialNumber = serial, Port = communication == "TCP" ? 35779 : 0 };
        using var client = new CodePayTerminalClient(settings);

        var response = await client.PayAsync(Payment(settings), CancellationToken.None);

        Assert.Equal(JalreraPaymentState.NotSent, response.State);
        Assert.Equal(diagnostic, response.Message);
        Assert.Equal(diagnostic, response.Detail!.TransportCode);
    }

    [Fact]
    public async Task RecoveryQueryTheHostCannotSendStaysUncertain()
    {
        using var client = new CodePayTerminalClient(Usb);

        var response = await client.RecoverAsync(Payment(Usb));

        Assert.Equal(JalreraPaymentState.Uncertain, response.State);
    }

    [Theory]
    // Found by mDNS on loopback: the probe gets past discovery and stops at the SDK load.
    [InlineData("SNLOOP1", "CodePay LAN test could not start.")]
    [InlineData("SNOTHER", "CodePay SN could not be located uniquely.")]
    public async Task LanDetectionDiscoversTheTerminalOnLoopback(string serial, string message)
    {
        using var advertiser = LoopbackAdvertiser.Start("SNLOOP1", 35779);
        var station = TestStations.CodePay(serial);

        var result = await CodePayTerminalClient.DetectLanAsync(station, CancellationToken.None);

        Assert.False(result.Passed);
        Assert.StartsWith(message, result.Message);
    }
}

/// <summary>An ECR Hub advertisement on the loopback interface: answers SRV and A queries for one SN.</summary>
internal sealed class LoopbackAdvertiser : IDisposable
{
    private readonly MulticastService mdns;

    private LoopbackAdvertiser(string serial, int port)
    {
        var instance = new DomainName(serial + "._ecr-hub-server._tcp.local");
        var host = new DomainName("codepay-" + serial.ToLowerInvariant() + ".local");
        mdns = new MulticastService(_ => System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.Name == TestEnvironment.LoopbackInterface)) { UseIpv4 = true, UseIpv6 = false };
        mdns.QueryReceived += (_, e) =>
        {
            if (!e.Message.Questions.Any(q => q.Name == instance || q.Name == host)) return;
            var answer = e.Message.CreateResponse();
            answer.Answers.Add(new SRVRecord { Name = instance, Target = host, Port = (ushort)port, TTL = TimeSpan.FromMinutes(2) });
            answer.AdditionalRecords.Add(new ARecord { Name = host, Address = IPAddress.Loopback, TTL = TimeSpan.FromMinutes(2) });
            mdns.SendAnswer(answer);
        };
    }

    public static LoopbackAdvertiser Start(string serial, int port)
    {
        var advertiser = new LoopbackAdvertiser(serial, port);
        advertiser.mdns.Start();
        return advertiser;
    }

    public void Dispose()
    {
        mdns.Stop();
        mdns.Dispose();
    }
}
