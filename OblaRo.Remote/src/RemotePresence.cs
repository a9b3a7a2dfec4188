/*
 * Keeps a WebSocket presence connection alive in the background. The constructor starts RunAsync
 * immediately, which idles until Configure supplies settings. It then fetches a presence
 * configuration from the gateway, checks it, connects, and sends a ping every 15 seconds,
 * requiring a matching pong each time. Settings, the active socket, the two flags and lastPong are
 * shared with Configure and the getters under connectionGate, and a settings change aborts the
 * live socket so the loop starts over. ConnectionStateChanged is raised outside the lock.
 */
using System.Net.WebSockets;
using System.Text.Json;

namespace OblaRo.Remote;

/// <summary>
/// expiresAt is compared with Unix time in milliseconds.
/// </summary>
public sealed record RemotePresenceConfiguration(
    bool enabled, string url, string token, long expiresAt, int heartbeatSeconds);

public sealed class RemotePresenceClient : IAsyncDisposable
{
    readonly CancellationTokenSource stop;
    readonly Task worker;
    readonly Action<string> report;
    RemoteSettings? settings;
    ClientWebSocket? activeSocket;
    /// <summary>
    /// These hold 0 or 1 as ints so Volatile and Interlocked can be used on them.
    /// </summary>
    int configured, connected;
    DateTimeOffset? lastPong;
    readonly object connectionGate = new();
    public event Action? ConnectionStateChanged;
    public bool Configured => Volatile.Read(ref configured) == 1;
    public bool Connected => Volatile.Read(ref connected) == 1;
    public DateTimeOffset? LastPong { get { lock (connectionGate) return lastPong; } }

    public RemotePresenceClient(Action<string> report, CancellationToken token)
    {
        this.report = report;
        stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        worker = Task.Run(RunAsync);
    }

    public void Configure(RemoteSettings value)
    {
        lock (connectionGate)
        {
            // Settings equal to the stored ones leave the connection alone and raise no event.
            if (value == settings) return;
            Volatile.Write(ref settings, value);
            Volatile.Write(ref configured, 0);
            Volatile.Write(ref connected, 0);
            // Aborting makes the pending connect, send or receive fail, so the loop's general
            // catch retries and then reads the new settings.
            activeSocket?.Abort();
        }

        ConnectionStateChanged?.Invoke();
    }

    async Task RunAsync()
    {
        var failures = 0;
        using var gateway = new RemoteGatewayClient(null);
        while (!stop.IsCancellationRequested)
        {
            // This 60-second wait applies when presence is disabled. A session that ends normally
            // lowers it to 1 second, and a failure replaces it with the retry policy's delay.
            var delay = 60;
            try
            {
                var current = Volatile.Read(ref settings);
                if (current is null)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), stop.Token);
                    continue;
                }

                var configuration = await gateway.PresenceAsync(current, stop.Token);
                // Configured reflects the gateway's answer even if the checks below then reject
                // the configuration.
                Volatile.Write(ref configured, configuration.enabled ? 1 : 0);
                if (configuration.enabled)
                {
                    // The configuration is accepted only if every field matches exactly; the token
                    // must expire within 16 minutes and the heartbeat must be 15 seconds.
                    // OBLARO_REMOTE_PRESENCE_URL names the one accepted socket address when it
                    // is not the production one (a test relay on this machine).
                    var expected = new Uri(Environment.GetEnvironmentVariable("OBLARO_REMOTE_PRESENCE_URL") is { Length: > 0 } pinned
                        ? pinned : "wss://203.0.113.10/v1/device");
                    if (!Uri.TryCreate(configuration.url, UriKind.Absolute, out var url) ||
                        url.Scheme != expected.Scheme || url.Host != expected.Host ||
                        url.Port != expected.Port || url.AbsolutePath != expected.AbsolutePath ||
                        url.Query.Length != 0 || url.UserInfo.Length != 0 || url.Fragment.Length != 0 ||
                        string.IsNullOrEmpty(configuration.token) || configuration.token.Length > 2048 ||
                        configuration.expiresAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() ||
                        configuration.expiresAt > DateTimeOffset.UtcNow.AddMinutes(16).ToUnixTimeMilliseconds() ||
                        configuration.heartbeatSeconds != 15)
                        throw new InvalidDataException("Invalid presence configuration");
                    using var socket = new ClientWebSocket();
                    lock (connectionGate)
                    {
                        // If settings changed after the fetch, the loop starts over without
                        // connecting. Setting activeSocket under the same lock is what lets
                        // Configure abort this socket.
                        if (current != settings) continue;
                        activeSocket = socket;
                    }
                    socket.Options.SetRequestHeader("Authorization", "Bearer " + configuration.token);
                    // Each connect and each ping round trip gets its own 10-second limit, linked
                    // to stop.
                    using (var connect = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                    {
                        connect.CancelAfter(TimeSpan.FromSeconds(10));
                        await socket.ConnectAsync(url, connect.Token);
                    }

                    var sequence = 0;
                    // The session ends 30 seconds before the token expires, or on a settings
                    // change. The 1-second delay then brings a fresh configuration and token.
                    while (!stop.IsCancellationRequested && current == Volatile.Read(ref settings) &&
                           DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < configuration.expiresAt - 30_000)
                    {
                        using (var connect = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                        {
                            connect.CancelAfter(TimeSpan.FromSeconds(10));
                            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(
                                new { type = "ping", seq = ++sequence }).AsMemory(), WebSocketMessageType.Text, true, connect.Token);
                            // A reply is gathered across fragments into 1024 bytes; one that has
                            // not ended when the buffer is full is treated as a failure.
                            var buffer = new byte[1024];
                            var count = 0;
                            while (true)
                            {
                                if (count == buffer.Length) throw new InvalidDataException();
                                var result = await socket.ReceiveAsync(buffer.AsMemory(count), connect.Token);
                                // A binary or close frame counts as a failure.
                                if (result.MessageType != WebSocketMessageType.Text) throw new InvalidDataException();
                                count += result.Count;
                                if (result.EndOfMessage) break;
                            }
                            using var json = JsonDocument.Parse(buffer.AsMemory(0, count));
                            // The pong must echo the sequence number of the ping just sent.
                            if (json.RootElement.GetProperty("type").GetString() != "pong" ||
                                json.RootElement.GetProperty("seq").GetInt32() != sequence) throw new InvalidDataException();
                        }
                        lock (connectionGate)
                        {
                            // Checked again under the lock so a pong that arrives after Configure
                            // or stop does not mark the client connected for stale settings.
                            if (current != settings || stop.IsCancellationRequested) break;
                            lastPong = DateTimeOffset.UtcNow;
                            Volatile.Write(ref connected, 1);
                        }

                        ConnectionStateChanged?.Invoke();
                        // Reported once per connection, after its first pong.
                        if (sequence == 1) report("PRESENCE_CONNECTED");
                        // A successful round trip resets the failure count, so later retries start
                        // again from the first delay step.
                        failures = 0;
                        await Task.Delay(TimeSpan.FromSeconds(15), stop.Token);
                    }
                    socket.Abort();
                    delay = 1;
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch
            {
                report("PRESENCE_RETRY");
                // The retry policy gets the consecutive failure count and a random number from 0
                // to 9.
                delay = RemoteRetryPolicy.DelaySeconds(++failures, Random.Shared.Next(0, 10));
            }
            finally
            {
                // Raises the event only if this pass had actually marked the client connected.
                bool changed;
                lock (connectionGate)
                {
                    activeSocket = null;
                    changed = Interlocked.Exchange(ref connected, 0) == 1;
                }
                if (changed) ConnectionStateChanged?.Invoke();
            }

            try { await Task.Delay(TimeSpan.FromSeconds(delay), stop.Token); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await stop.CancelAsync();
        // RunAsync returns on cancellation, so awaiting the worker normally completes without
        // throwing.
        try { await worker; } catch (OperationCanceledException) { }
        stop.Dispose();
    }
}
