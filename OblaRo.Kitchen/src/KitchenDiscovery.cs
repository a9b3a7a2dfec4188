/*
 * Finds kitchen displays on the local network over UDP and answers such searches. A finder
 * broadcasts an ASCII query carrying a fresh 32-hex-digit nonce to the broadcast endpoint of each
 * local address, then gathers JSON replies for up to three seconds. A responder listens on the
 * discovery port, drops bad or too-frequent queries, and answers with the HTTP port and names of
 * the store. A reply counts only if it echoes the nonce, comes from the discovery port and passes
 * the KitchenLan.SameSubnet check against a local address; the display's host is taken from the
 * sender, never from the reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Kitchen;

public sealed record KitchenDiscoveredDisplay(string Endpoint, string StoreId, string DisplayName);
public sealed record KitchenDiscoveryInfo(string ListenPrefix, string StoreId, string DisplayName);

public static class KitchenDiscovery
{
    public const int Port = 5198;
    private const string Magic = "OblaRo.KDS.Find/1 ";
    private sealed record Reply(int Version, string Nonce, int HttpPort, string StoreId, string DisplayName);

    public static byte[] Query(string nonce) => Encoding.ASCII.GetBytes(Magic + nonce);
    public static string? ReadQuery(byte[] data)
    {
        // Requires exactly the prefix plus 32 characters (a Guid in "N" form), so the slice below
        // can't fail.
        if (data.Length != Magic.Length + 32) return null;
        var text = Encoding.ASCII.GetString(data);
        var nonce = text[Magic.Length..];
        // "N" format accepts only 32 hex digits without hyphens, so any other suffix yields null.
        return text.StartsWith(Magic, StringComparison.Ordinal) && Guid.TryParseExact(nonce, "N", out _) ? nonce : null;
    }
    public static byte[]? CreateReply(
        byte[] query,
        IPAddress requester,
        KitchenDiscoveryInfo info,
        IReadOnlyList<KitchenLanAddress> addresses)
    {
        var nonce = ReadQuery(query);
        // The nonce is read from the query itself so the reply echoes it back.
        if (nonce is null || !KitchenLan.IsPrivate(requester) || !addresses.Any(x => KitchenLan.SameSubnet(requester, x))) return null;
        // The listen prefix must be a bare http URL whose literal IP host is a local address on
        // the requester's subnet; only its port is sent.
        if (!Uri.TryCreate(info.ListenPrefix, UriKind.Absolute, out var uri) || uri.Scheme != "http" || uri.Port is < 1024 or > 65535 ||
            uri.AbsolutePath != "/" || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            !IPAddress.TryParse(uri.Host, out var advertised) || !addresses.Any(x => x.Address.Equals(advertised) && KitchenLan.SameSubnet(requester, x)) ||
            !Valid(info.StoreId, 100) || !Valid(info.DisplayName, 80))
            return null;
        return JsonSerializer.SerializeToUtf8Bytes(new Reply(1, nonce, uri.Port, info.StoreId, info.DisplayName));
    }
    /// <summary>
    /// Rejects blank, over-long or control-character text, e.g. "Grill\n".
    /// </summary>
    private static bool Valid(string value, int max) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= max && !value.Any(char.IsControl);
    public static KitchenDiscoveredDisplay? ReadReply(
        byte[] data,
        IPEndPoint sender,
        string nonce,
        IReadOnlyList<KitchenLanAddress> addresses,
        int port = Port)
    {
        // Bounds the reply to 1–1024 bytes before parsing and requires it to come from the
        // discovery port.
        if (data.Length is < 1 or > 1024 || sender.Port != port || !addresses.Any(x => KitchenLan.SameSubnet(sender.Address, x))) return null;
        try
        {
            // MaxDepth limits nesting in the received JSON.
            var reply = JsonSerializer.Deserialize<Reply>(data, new JsonSerializerOptions { MaxDepth = 4 });
            if (reply is null || reply.Version != 1 || reply.Nonce != nonce || reply.HttpPort is < 1024 or > 65535 || !Valid(reply.StoreId, 100) || !Valid(reply.DisplayName, 80)) return null;
            return new KitchenDiscoveredDisplay($"http://{sender.Address}:{reply.HttpPort}/", reply.StoreId, reply.DisplayName);
        }
        catch (JsonException) { return null; }
    }
    /// <summary>
    /// The port is the discovery port unless a caller names another (tests use a free one).
    /// </summary>
    public static async Task<IReadOnlyList<KitchenDiscoveredDisplay>> FindAsync(CancellationToken cancellation = default, int port = Port)
    {
        var addresses = KitchenLan.Read();
        var found = new Dictionary<string, KitchenDiscoveredDisplay>(StringComparer.Ordinal);
        if (addresses.Count == 0) return Array.Empty<KitchenDiscoveredDisplay>();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The linked token ends the search after three seconds or on caller cancellation,
        // whichever comes first.
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.EnableBroadcast = true;
        // An ephemeral port is bound so replies return to this socket.
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
        var nonce = Guid.NewGuid().ToString("N");
        var query = Query(nonce);
        foreach (var address in addresses)
        {
            // A send failure on one address is ignored so the other networks are still queried.
            try { await udp.SendAsync(query, new IPEndPoint(KitchenLan.Broadcast(address), port), timeout.Token).ConfigureAwait(false); }
            catch (SocketException) { }
        }
        try
        {
            // Stops early once 32 distinct displays are known.
            while (found.Count < 32)
            {
                var response = await udp.ReceiveAsync(timeout.Token).ConfigureAwait(false);
                // The endpoint|store key drops repeated replies; a later reply replaces the
                // earlier one.
                if (ReadReply(response.Buffer, response.RemoteEndPoint, nonce, addresses, port) is { } display)
                    found[display.Endpoint + "|" + display.StoreId] = display;
            }
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { }
        // The catch filter swallows only the timeout, so a caller cancellation still throws here.
        cancellation.ThrowIfCancellationRequested();
        // Sorted by name ignoring case, then by endpoint, for a stable order.
        return found.Values.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Endpoint, StringComparer.Ordinal).ToArray();
    }
}

/// <summary>
/// Answers discovery queries on one UDP port from a background loop until disposed.
/// </summary>
public sealed class KitchenDiscoveryResponder : IDisposable
{
    private readonly UdpClient udp;
    private readonly CancellationTokenSource stop = new();
    private readonly Func<KitchenDiscoveryInfo?> readInfo;
    private readonly Action<Exception> report;
    private readonly Task worker;
    /// <summary>
    /// Becomes false once the loop ends, by disposal or by an error passed to report.
    /// </summary>
    public bool IsRunning => !worker.IsCompleted;
    public KitchenDiscoveryResponder(Func<KitchenDiscoveryInfo?> readInfo, Action<Exception> report, int port = KitchenDiscovery.Port)
    {
        this.readInfo = readInfo; this.report = report;
        udp = new UdpClient(AddressFamily.InterNetwork);
        // If binding fails, both disposables are released before the exception is rethrown.
        try { udp.Client.Bind(new IPEndPoint(IPAddress.Any, port)); worker = RunAsync(); }
        catch { udp.Dispose(); stop.Dispose(); throw; }
    }
    private async Task RunAsync()
    {
        var recent = new Dictionary<IPAddress, DateTimeOffset>();
        // Cancellation or disposal after stop ends quietly; any other exception goes to report and
        // stops answering.
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var request = await udp.ReceiveAsync(stop.Token).ConfigureAwait(false);
                if (KitchenDiscovery.ReadQuery(request.Buffer) is null || !KitchenLan.IsPrivate(request.RemoteEndPoint.Address)) continue;
                var now = DateTimeOffset.UtcNow;
                // At most one reply per address per second.
                if (recent.TryGetValue(request.RemoteEndPoint.Address, out var last) && now - last < TimeSpan.FromSeconds(1)) continue;
                // Clearing at 256 entries bounds memory at the cost of forgetting rate limits.
                if (recent.Count >= 256) recent.Clear();
                recent[request.RemoteEndPoint.Address] = now;
                // Info is read per query so changes apply at once; null means stay silent.
                var info = readInfo();
                if (info is null) continue;
                var data = KitchenDiscovery.CreateReply(request.Buffer, request.RemoteEndPoint.Address, info, KitchenLan.Read());
                if (data is not null) await udp.SendAsync(data, request.RemoteEndPoint, stop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (stop.IsCancellationRequested) { }
        catch (Exception exception) { report(exception); }
    }
    public void Dispose()
    {
        stop.Cancel();
        udp.Dispose();
        // stop is disposed only after the worker ends, since the loop still reads its token.
        worker.ContinueWith(_ => stop.Dispose(), TaskScheduler.Default);
    }
}
