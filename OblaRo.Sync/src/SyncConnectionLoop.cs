using System.Net.Sockets;

namespace OblaRo.Sync;

/// <summary>
/// Accepts connections until cancelled and runs at most <c>concurrency</c> handlers at once; each
/// client is closed when its handler ends, and a handler's fault never stops the listener.
/// </summary>
internal static class SyncConnectionLoop
{
    internal static async Task RunAsync(TcpListener listener, Func<TcpClient, Task> handler, CancellationToken cancellation, int concurrency)
    {
        using var slots = new SemaphoreSlim(concurrency);
        var running = new List<Task>();
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                await slots.WaitAsync(cancellation);
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(cancellation); }
                catch { slots.Release(); throw; }
                running.RemoveAll(task => task.IsCompleted);
                running.Add(Task.Run(async () =>
                {
                    try { using (client) await handler(client); }
                    catch { }
                    finally { slots.Release(); }
                }, CancellationToken.None));
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        finally { await Task.WhenAll(running); }
    }
}
