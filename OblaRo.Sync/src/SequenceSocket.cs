/*
 * Exchanges one non-negative sequence number over TCP port 5001, framed as a single
 * case-insensitive RECNUM tag. On the server side, ServeAsync writes the current value from the
 * supplied delegate. It then waits for an optional newline-terminated JSON status report and
 * passes the remote address and report to a callback. On the client side, ExchangeAsync reads
 * until the closing tag arrives, checks it with Parse, and then sends its own report if one was
 * given. Both sides cap a message at 8192 bytes.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace OblaRo.Sync;

public static partial class SequenceSocket
{
    public const int Port = 5001;
    /// <summary>
    /// Receive buffers are one byte larger than this cap, so an oversized message can be told apart
    /// from one that fits exactly.
    /// </summary>
    const int MaximumPacket = 8192;

    /// <summary>
    /// Up to 19 digits match here, so values above long.MaxValue, such as 9999999999999999999, pass
    /// the pattern and are rejected later by TryParse.
    /// </summary>
    [GeneratedRegex("<RECNUM>\\s*(\\d{1,19})\\s*</RECNUM>", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex MarkerPattern();

    public static long Parse(string value)
    {
        MatchCollection markers = MarkerPattern().Matches(value);
        // Rejects text over the cap, zero or several markers, and numbers that overflow a long.
        // NumberStyles.None allows no sign, so the result is never negative. For example "<recnum>
        // 42 </recnum>" yields 42, while two markers throw.
        if (value.Length > MaximumPacket || markers.Count != 1 || !long.TryParse(markers[0].Groups[1].Value,
                NumberStyles.None, CultureInfo.InvariantCulture, out long sequence))
            throw new InvalidDataException("The server returned an invalid RECNUM sequence.");
        return sequence;
    }

    public static string Format(long sequence) => sequence < 0
        ? throw new ArgumentOutOfRangeException(nameof(sequence))
        : "<RECNUM>" + sequence.ToString(CultureInfo.InvariantCulture) + "</RECNUM>";

    /// <summary>
    /// Reads the value without sending any report back.
    /// </summary>
    public static Task<long> ReadAsync(string host, CancellationToken cancellation) => ExchangeAsync(host, null, cancellation);

    public static async Task<long> ExchangeAsync(string host, SyncClientReport? report, CancellationToken cancellation)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The four seconds cover connecting, reading and writing together, and the caller's token
        // can still cancel earlier.
        timeout.CancelAfter(TimeSpan.FromSeconds(4));
        using TcpClient client = new();
        await client.ConnectAsync(host, Port, timeout.Token);
        await using NetworkStream stream = client.GetStream();
        byte[] packet = new byte[MaximumPacket + 1];
        int received = 0;
        // The loop ends when the peer closes, when all 8193 bytes are filled, or once a closing
        // tag is seen.
        while (received < packet.Length)
        {
            int read = await stream.ReadAsync(packet.AsMemory(received), timeout.Token);
            if (read == 0) break;
            received += read;
            // The whole received prefix is decoded again on each pass, so a tag split across reads
            // is still found.
            string text = Encoding.ASCII.GetString(packet, 0, received);
            if (!text.Contains("</RECNUM>", StringComparison.OrdinalIgnoreCase)) continue;
            long parsed = Parse(text);
            if (report != null)
            {
                // The report goes out only after a valid sequence was parsed. It ends in a newline
                // because the server stops reading at the first newline.
                byte[] message = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(report) + "\n");
                if (message.Length > MaximumPacket) throw new InvalidDataException("The synchronization status is too large.");
                await stream.WriteAsync(message, timeout.Token);
            }
            return parsed;
        }
        // Reached on end of stream or a full buffer without a closing tag. Parse then throws,
        // either because no complete marker exists or because 8193 characters exceed the cap.
        return Parse(Encoding.ASCII.GetString(packet, 0, received));
    }

    public static async Task ServeAsync(Func<long?> sequence, CancellationToken cancellation,
        Action<IPAddress, SyncClientReport?>? connected = null, SyncAdministration? administration = null)
    {
        TcpListener listener = new(IPAddress.Any, Port);
        // This must be set before Start binds the socket, so that no other socket can share the
        // port.
        listener.Server.ExclusiveAddressUse = true;
        listener.Start(25);
        try
        {
            await SyncConnectionLoop.RunAsync(listener, async client =>
            {
                // The connection is registered under the remote address, or an empty string, and
                // closed in the finally block. Without an administration the Guid stays empty and
                // nothing is closed.
                Guid administrationConnection = administration?.OpenConnection((client.Client.RemoteEndPoint as IPEndPoint)
                    ?.Address.ToString() ?? "", "RECNUM") ?? Guid.Empty;
                try
                {
                    long? value = sequence();
                    // With no value the client receives nothing, yet the callback still gets the
                    // address with a null report.
                    if (value == null)
                    {
                        if (client.Client.RemoteEndPoint is IPEndPoint endpoint) connected?.Invoke(endpoint.Address, null);
                        return;
                    }
                    using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                    // Two seconds bound both the write and the wait for a report, and server
                    // shutdown also cancels through the linked token.
                    timeout.CancelAfter(TimeSpan.FromSeconds(2));
                    SyncClientReport? report = null;
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        await stream.WriteAsync(Encoding.ASCII.GetBytes(Format(value.Value)), timeout.Token);
                        byte[] message = new byte[MaximumPacket + 1];
                        int received = 0;
                        while (received < message.Length)
                        {
                            int count = await stream.ReadAsync(message.AsMemory(received), timeout.Token);
                            if (count == 0) break;
                            received += count;
                            // The newline is kept in the bytes handed to the deserializer, which
                            // accepts it as trailing whitespace.
                            if (message.AsSpan(0, received).IndexOf((byte)'\n') >= 0) break;
                        }
                        // An empty message, or 8193 bytes that exceed the cap, leaves the report
                        // null.
                        if (received > 0 && received <= MaximumPacket)
                            report = JsonSerializer.Deserialize<SyncClientReport>(message.AsSpan(0, received));
                    }
                    catch (Exception exception) when (exception is IOException or SocketException
                        or OperationCanceledException or JsonException)
                    {
                    }
                    // Network errors, timeouts and malformed JSON leave the report null, but the
                    // client's address is still passed on.
                    if (client.Client.RemoteEndPoint is IPEndPoint remote) connected?.Invoke(remote.Address, report);
                }
                finally
                {
                    administration?.CloseConnection(administrationConnection);
                }
            }, cancellation, 4);
        }
        finally
        {
            // Runs even when the loop throws or is cancelled, releasing the port.
            listener.Stop();
        }
    }
}
