using System.Net.WebSockets;
using System.Text.Json;
using OblaRo.Remote;

namespace OblaRo.RemoteClient;

/// <summary>
/// Socket the relay uses to ask an approved station to poll now. It connects to
/// api/devices/{pcId}/requests on the relay with the device token, takes {"type":"poll"} messages
/// and reconnects with the retry policy after a failure, like RemotePresenceClient.
/// </summary>
public sealed class RemoteRequestChannel : IAsyncDisposable
{
    readonly CancellationTokenSource stop;
    readonly Task worker;
    readonly Action<string> report;
    /// <summary>
    /// At most one pending request: polls that arrive before the next wait merge into one.
    /// </summary>
    readonly SemaphoreSlim requested = new(0, 1);
    readonly object gate = new();
    RemoteSettings? settings;
    ClientWebSocket? activeSocket;
    int connected;
    public event Action? ConnectionStateChanged;
    public bool Connected => Volatile.Read(ref connected) == 1;

    public RemoteRequestChannel(Action<string> report, CancellationToken token)
    {
        this.report = report;
        stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        worker = Task.Run(RunAsync);
    }

    public void Configure(RemoteSettings? value)
    {
        lock (gate)
        {
            // Equal settings keep the live socket.
            if (value == settings) return;
            settings = value;
            // Cleared at once so Connected is already false when the event fires; Abort fails the
            // pending connect or receive, and the worker reconnects with the new settings.
            Volatile.Write(ref connected, 0);
            activeSocket?.Abort();
        }
        ConnectionStateChanged?.Invoke();
    }

    /// <summary>
    /// True when the relay asked for a poll within the timeout. During a failure backoff the wait
    /// runs its full length; a request that arrives meanwhile is kept for the next wait.
    /// </summary>
    public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken token, bool backoff = false)
    {
        if (!backoff) return await requested.WaitAsync(timeout, token);
        await Task.Delay(timeout, token);
        return false;
    }

    async Task RunAsync()
    {
        var failures = 0;
        while (!stop.IsCancellationRequested)
        {
            // Used after a clean pass or with no settings, so new settings can take up to five
            // seconds to connect.
            var delay = 5;
            try
            {
                RemoteSettings? current;
                lock (gate) current = settings;
                if (current is not null)
                {
                    Uri address;
                    using (var gateway = new RemoteGatewayClient())
                        address = new Uri(gateway.BaseAddress, "api/devices/" + Uri.EscapeDataString(current.PcId) + "/requests");
                    var url = new UriBuilder(address) { Scheme = address.Scheme == Uri.UriSchemeHttp ? "ws" : "wss", Port = address.Port }.Uri;
                    using var socket = new ClientWebSocket();
                    socket.Options.SetRequestHeader("Authorization", "Bearer " + current.DeviceToken);
                    lock (gate)
                    {
                        // Settings changed meanwhile: continue runs the finally and starts a new
                        // pass at once, skipping the delay.
                        if (current != settings) continue;
                        // Registered before connecting so Configure can abort a connect in
                        // progress.
                        activeSocket = socket;
                    }
                    using (var connect = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                    {
                        // This timeout is not a stop, so it takes the retry path.
                        connect.CancelAfter(TimeSpan.FromSeconds(10));
                        await socket.ConnectAsync(url, connect.Token);
                    }
                    lock (gate)
                        if (current == settings) Volatile.Write(ref connected, 1);
                    ConnectionStateChanged?.Invoke();
                    report("REQUESTS_CONNECTED");
                    // Reset only after a connect succeeds, so the backoff keeps growing across
                    // failed connects.
                    failures = 0;
                    var buffer = new byte[1024];
                    while (!stop.IsCancellationRequested)
                    {
                        var count = 0;
                        ValueWebSocketReceiveResult result;
                        do
                        {
                            // Messages are small; a longer or binary one ends the connection.
                            if (count == buffer.Length) throw new InvalidDataException();
                            result = await socket.ReceiveAsync(buffer.AsMemory(count), stop.Token);
                            if (result.MessageType == WebSocketMessageType.Close) throw new WebSocketException("Request channel closed.");
                            if (result.MessageType != WebSocketMessageType.Text) throw new InvalidDataException();
                            count += result.Count;
                        } while (!result.EndOfMessage);
                        // Invalid JSON, a non-object root or a non-string type throws and
                        // reconnects like any other failure.
                        using var json = JsonDocument.Parse(buffer.AsMemory(0, count));
                        if (json.RootElement.TryGetProperty("type", out var type) && type.GetString() == "poll")
                            try { requested.Release(); } catch (SemaphoreFullException) { }
                    }
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch
            {
                report("REQUESTS_RETRY");
                delay = RemoteRetryPolicy.DelaySeconds(++failures, Random.Shared.Next(0, 10));
            }
            finally
            {
                bool changed;
                lock (gate)
                {
                    activeSocket = null;
                    // Exchange reports a change only if this pass had set connected; after
                    // Configure it was already cleared and announced.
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
        // The worker is awaited before the semaphore is disposed, so no Release can reach a
        // disposed semaphore.
        try { await worker; } catch (OperationCanceledException) { }
        stop.Dispose();
        requested.Dispose();
    }
}
