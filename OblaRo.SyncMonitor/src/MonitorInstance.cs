/*
 * Keeps one monitor process per Windows user session and hands the command-line arguments of later
 * launches to it. The constructor claims a named mutex, and the instance that created it is the
 * owner. Only the owner may call Listen, which serves a named pipe of the same name on a
 * background task. Other instances call NotifyAsync to send their arguments as a length-prefixed
 * JSON string array. Dispose cancels the shared lifetime token, waits for the listener and then
 * releases the mutex.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;

namespace OblaRo.SyncMonitor;

internal sealed class MonitorInstance : IDisposable
{
    private readonly Mutex owner;
    private readonly CancellationTokenSource lifetime = new();
    private readonly string pipeName;
    private Task? listener;

    internal bool IsOwner { get; }

    internal MonitorInstance(string? testName = null)
    {
        // The user's SID gives each account on the machine its own monitor, and a test name
        // replaces it so checks never touch a running monitor.
        pipeName = testName ?? $@"OblaRo.SyncMonitor.{WindowsIdentity.GetCurrent().User!.Value}";
        // Asking for initial ownership means the creator holds the mutex until Dispose; created is
        // false when another instance already made it, and then this one holds nothing.
        owner = new Mutex(true, @"Local\" + pipeName, out var created);
        IsOwner = created;
    }

    internal void Listen(Action<string[]> activate)
    {
        if (!IsOwner || listener != null)
            throw new InvalidOperationException("Only the owner can receive activation.");
        listener = Task.Run(async () =>
        {
            while (!lifetime.IsCancellationRequested)
            {
                // A new single-instance server is made for each connection, so requests are
                // handled one at a time. Each frame is a four-byte length followed by that many
                // bytes of UTF-8 JSON.
                var pipe = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.In,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                try
                {
                    await pipe.WaitForConnectionAsync(lifetime.Token);
                    var lengthBytes = new byte[sizeof(int)];
                    await pipe.ReadExactlyAsync(lengthBytes, lifetime.Token);
                    var length = BitConverter.ToInt32(lengthBytes);
                    // 2048 matches the cap in NotifyAsync; any other length ends the listener
                    // through the general catch below.
                    if (length is < 0 or > 2048)
                        throw new InvalidOperationException("Invalid monitor request length.");
                    var payload = new byte[length];
                    await pipe.ReadExactlyAsync(payload, lifetime.Token);
                    var args = JsonSerializer.Deserialize<string[]>(payload);
                    // activate runs on this pool thread, so callers that touch UI must marshal the
                    // call themselves.
                    if (args != null) activate(args);
                }
                catch (OperationCanceledException exception)
                {
                    pipe.Dispose();
                    // Cancellation from Dispose ends the loop quietly; any other cancellation is
                    // logged and treated as a failure.
                    if (lifetime.IsCancellationRequested) return;
                    const string message =
                        "The monitor listener operation was canceled unexpectedly.";
                    OblaRo.Sync.SyncDebugLog.WriteException(message, exception);
                    lifetime.Cancel();
                    throw new InvalidOperationException(message, exception);
                }
                catch (Exception exception)
                {
                    const string message =
                        "The monitor activation listener failed unexpectedly.";
                    OblaRo.Sync.SyncDebugLog.WriteException(message, exception);
                    lifetime.Cancel();
                    throw new InvalidOperationException(message, exception);
                }
                finally
                {
                    pipe.Dispose();
                }
            }
        });
    }

    internal async Task NotifyAsync(string[] args)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(args);
        // Oversized argument lists are dropped without sending, since the listener would reject
        // them.
        if (bytes.Length > 2048) return;
        try
        {
            // The three-second limit covers connecting and writing, so a launch with no listening
            // owner returns instead of hanging, and those failures are swallowed.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var pipe = new NamedPipeClientStream(
                ".",
                pipeName,
                PipeDirection.Out,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await pipe.ConnectAsync(timeout.Token);
            await pipe.WriteAsync(BitConverter.GetBytes(bytes.Length), timeout.Token);
            await pipe.WriteAsync(bytes, timeout.Token);
            await pipe.FlushAsync(timeout.Token);
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        lifetime.Cancel();
        if (listener != null)
        {
            try { listener.GetAwaiter().GetResult(); }
            catch (Exception exception)
                when (exception is OperationCanceledException or InvalidOperationException) { }
        }
        if (IsOwner) owner.ReleaseMutex();
        owner.Dispose();
        lifetime.Dispose();
    }

    internal static void SelfCheck()
    {
        // A unique name keeps this check apart from any real monitor already running for the user.
        var testName = $"OblaRo.MonitorCheck.{Guid.NewGuid():N}";
        using var first = new MonitorInstance(testName);
        using var second = new MonitorInstance(testName);
        if (!first.IsOwner || second.IsOwner)
            throw new InvalidOperationException("Duplicate monitor ownership.");

        var received = new TaskCompletionSource<string[]>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        first.Listen(args => received.TrySetResult(args));
        second.NotifyAsync(["--role", "sclient"]).GetAwaiter().GetResult();
        if (!received.Task.Wait(TimeSpan.FromSeconds(4))
            || !received.Task.Result.SequenceEqual(["--role", "sclient"]))
        {
            throw new InvalidOperationException("Existing monitor activation failed.");
        }
    }
}
