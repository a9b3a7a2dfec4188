using System.Net;
using System.Net.Sockets;
using System.Text;
using POSLinkAdmin;
using POSLinkAdmin.Const;
using POSLinkAdmin.Util;
using POSLinkCommon;
using POSLinkCommon.Util;
using POSLinkCore.CommunicationSetting;
using POSLinkSemiIntegration;
using Xunit;

namespace POSLink.Tests;

/// <summary>
/// The framing rules the jobs rest on: LRC, separators, wire codes, and replies that are malformed,
/// late or missing.
/// </summary>
public sealed class FramingTests
{
    /// <summary>
    /// With or without a leading STX, the frame must start with exactly one STX.
    /// </summary>
    [Theory]
    [InlineData("\u0002A00\u001C1.65\u0003")]
    [InlineData("A00\u001C1.65\u0003")]
    public void FrameGetsOneStxAndTheXorOfEverythingAfterIt(string text)
    {
        var frame = Common.AddStxAndLrc(text);

        Assert.Equal(new byte[] { 0x02, (byte)'A', (byte)'0', (byte)'0', 0x1C, (byte)'1', (byte)'.', (byte)'6', (byte)'5', 0x03 },
            frame[..^1]);
        // The LRC is the XOR of every byte after STX up to and including ETX. STX itself is left
        // out.
        Assert.Equal((byte)('A' ^ '0' ^ '0' ^ 0x1C ^ '1' ^ '.' ^ '6' ^ '5' ^ 0x03), frame[^1]);
        Assert.True(Common.CheckLrc(frame));
        // Flipping one bit of a payload byte must make the check fail.
        frame[3] ^= 0x01;
        Assert.False(Common.CheckLrc(frame));
    }

    [Theory]
    [InlineData("100", null, null, "100")]
    [InlineData("100", "20", null, "100\u001F20")]
    [InlineData("100", null, "5", "100\u001F\u001F5")]
    [InlineData(null, null, null, "")]
    public void AmountsKeepInnerSeparatorsAndDropTrailingOnes(string? amount, string? tip, string? cashBack, string expected)
    {
        Assert.Equal(expected, AmountPacker.Pack(new AmountRequest { TransactionAmount = amount, TipAmount = tip, CashBackAmount = cashBack }));
    }

    [Theory]
    [InlineData(EdcType.NotSet, "")]
    [InlineData(EdcType.All, "0")]
    [InlineData(EdcType.Credit, "1")]
    [InlineData(EdcType.Other, "8")]
    public void EnumsTravelAsTheirWireCodeAndBack(EdcType value, string code)
    {
        Assert.Equal(code, Common.ParseEdcTypeToString(value));
        Assert.Equal(value, Common.ParseStringToEdcType(code));
    }

    /// <summary>
    /// Unknown codes, whether malformed, out of range or negative, read as NotSet instead of
    /// throwing.
    /// </summary>
    [Theory]
    [InlineData("x")]
    [InlineData("99")]
    [InlineData("-1")]
    public void UnknownWireCodesReadAsNotSet(string code)
    {
        Assert.Equal(EdcType.NotSet, Common.ParseStringToEdcType(code));
    }

    [Fact]
    public void ShortReplyFieldsArePaddedForTheUnpacker()
    {
        // This reply carries fewer fields than InitResponse has. The missing ones, such as Sn,
        // must read as "".
        var reply = Common.AddStxAndLrc("0\u001CA01\u001C1.65\u001C000000\u0003");

        // 0x06 acknowledges the request before the reply frame is sent.
        var execution = RunAgainst((stream, _) => { stream.WriteByte(0x06); stream.Write(reply); }, out var response);

        Assert.Equal(ExecutionResult.Code.Ok, execution);
        Assert.Equal("000000", response.ResponseCode);
        Assert.Equal("", response.Sn);
    }

    [Fact]
    public void PayloadReplyTextIsReadBackAsUtf8()
    {
        // The payload field is the Base64 of UTF-8 text, and it must decode back with non-ASCII
        // characters intact.
        var reply = Common.AddStxAndLrc("0\u001CB01\u001C1.65\u001C000000\u001COK\u001C" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Café №5")) + "\u0003");

        Assert.Equal("Café №5", POSLinkCommon.Payload.PayloadUnpacker.UnPack(reply).Payload);
    }

    public static TheoryData<string, ExecutionResult.Code> BrokenReplies => new()
    {
        { "no ack", ExecutionResult.Code.RecvAckTimeout },
        { "nak", ExecutionResult.Code.RecvAckError },
        { "no reply", ExecutionResult.Code.RecvDataTimeout },
        { "half a reply", ExecutionResult.Code.RecvDataTimeout },
        { "bad lrc", ExecutionResult.Code.LrcError },
        { "closed", ExecutionResult.Code.RecvDataError },
    };

    [Theory]
    [MemberData(nameof(BrokenReplies))]
    public void BrokenRepliesGiveTheirErrorCode(string behaviour, ExecutionResult.Code expected)
    {
        var good = Common.AddStxAndLrc("0\u001CA01\u001C1.65\u001C000000\u001COK\u0003");
        var badLrc = (byte[])good.Clone();
        badLrc[^1] ^= 0xFF;

        var execution = RunAgainst((stream, client) =>
        {
            // In "no ack" the peer sends nothing at all, so no case handles it.
            switch (behaviour)
            {
                // The NAK byte (0x15) is sent three times, and the call must end with
                // RecvAckError.
                case "nak": stream.WriteByte(0x15); stream.WriteByte(0x15); stream.WriteByte(0x15); break;
                case "no reply": stream.WriteByte(0x06); break;
                // Six bytes do not reach ETX, so the reply never completes and the call ends in a
                // timeout.
                case "half a reply": stream.WriteByte(0x06); stream.Write(good[..6]); break;
                // Every copy of the frame fails its LRC.
                case "bad lrc": stream.WriteByte(0x06); for (var i = 0; i < 3; i++) stream.Write(badLrc); break;
                // Shutting down the send side ends the stream for the client while the socket
                // stays up, so this reads as a receive error and not as a timeout.
                case "closed": stream.WriteByte(0x06); client.Client.Shutdown(SocketShutdown.Send); break;
            }
        }, out _);

        Assert.Equal(expected, execution);
    }

    [Fact]
    public void NoListenerIsAConnectError()
    {
        // Binding to port 0 gets a free port. Stopping at once leaves nothing listening on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var terminal = POSLinkSemi.GetPOSLinkSemi().GetTerminal(new TcpSetting("127.0.0.1", port, 300));
        try
        {
            Assert.Equal(ExecutionResult.Code.ConnectError, terminal.Manage.Init(out _).GetErrorCode());
        }
        finally
        {
            // The terminal is removed from the shared POSLinkSemi instance even when the assertion
            // fails.
            POSLinkSemi.GetPOSLinkSemi().RemoveTerminal(terminal);
        }
    }

    /// <summary>
    /// Sends Init to a scripted peer on loopback: the peer reads the request frame, then runs the
    /// script and keeps the connection open until the call ends.
    /// </summary>
    private static ExecutionResult.Code RunAgainst(Action<NetworkStream, TcpClient> script, out POSLinkAdmin.Manage.InitResponse response)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var done = new CancellationTokenSource();
        var peer = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var request = new List<byte>();
            // The request ends with ETX followed by the LRC, so reading stops once the
            // second-to-last byte is ETX. The count check keeps the index in range.
            while (request.Count < 3 || request[^2] != 0x03)
                request.Add((byte)stream.ReadByte());
            script(stream, client);
            // The peer holds the connection open until the call returns, so a close is never
            // mistaken for the reply.
            try { await Task.Delay(Timeout.Infinite, done.Token); } catch (OperationCanceledException) { }
        });
        // The 300 ms timeout keeps the timeout cases short.
        var terminal = POSLinkSemi.GetPOSLinkSemi().GetTerminal(new TcpSetting("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 300));
        try
        {
            return terminal.Manage.Init(out response).GetErrorCode();
        }
        finally
        {
            // Cancel before waiting, and bound the wait, so a stuck peer cannot hang the test.
            done.Cancel();
            peer.Wait(2000);
            listener.Stop();
            POSLinkSemi.GetPOSLinkSemi().RemoveTerminal(terminal);
        }
    }
}
