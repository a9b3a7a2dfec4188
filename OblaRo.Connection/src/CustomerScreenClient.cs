/*
 * Launches and watches a customer-display child process, talking to it in tab-separated text lines
 * over standard input and output. The constructor starts the RunAsync loop, which is the only code
 * that reads the checkout channel or writes to the process. Publish swaps in the newest frame, and
 * RequestCheckoutAsync queues CheckoutWork entries that the loop runs one at a time. Stop and
 * DisposeAsync cancel the shared stop token, which ends every pending send, read and delay. The
 * loop then fails whatever checkouts are still queued. Each CheckoutWork's state field decides
 * whether it is started, withdrawn or failed.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using OblaRo.Core;

namespace OblaRo.Connection;

/// <summary>
/// Supervises one customer display process. Checkout requests are serialized.
/// </summary>
public sealed partial class CustomerScreenClient : IAsyncDisposable
{
    private readonly string executable;
    private readonly int layout;
    private readonly string? msiPath;
    /// <summary>
    /// Cancelled only by Stop. Every send, read and delay in the loop observes it.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Written by any number of callers and read only by RunAsync. It is unbounded, so TryWrite
    /// succeeds until Stop completes the writer. Writers never run loop code inline.
    /// </summary>
    private readonly Channel<CheckoutWork> checkout = Channel.CreateUnbounded<CheckoutWork>(new()
    {
        SingleReader = true,
        SingleWriter = false,
        AllowSynchronousContinuations = false,
    });
    private readonly Task runner;
    /// <summary>
    /// Only the newest published frame is kept. Frames that are replaced before the loop reaches
    /// them are never sent. The loop compares frames by reference to decide whether one is new.
    /// </summary>
    private CustomerScreenFrame? latest;
    /// <summary>
    /// Frame ids rise by one for each frame sent and keep rising across process restarts. The
    /// screen must echo the id back in its OK line.
    /// </summary>
    private long sequence;
    /// <summary>
    /// Holds "Starting", "Active", "Not active" or "Stopped". It is written by the loop and read
    /// through State.
    /// </summary>
    private string state = "Starting";
    private int stopping;
    private int disposed;

    public CustomerScreenClient(string executable, int layout, string? msiPath = null)
    {
        this.executable = executable;
        this.msiPath = msiPath;
        // Layouts other than 1, 2 or 3 fall back to 1, so 0 or 5 becomes 1.
        this.layout = layout is 1 or 2 or 3 ? layout : 1;
        // Constructing the client already launches the process on the thread pool.
        runner = Task.Run(RunAsync);
    }

    public string State => Volatile.Read(ref state);

    public void Publish(CustomerScreenFrame frame)
    {
        // Never blocks. When the loop is idle, it sends the frame within about 100 ms. Queued
        // checkouts are handled before frames.
        Interlocked.Exchange(ref latest, frame);
    }

    /// <summary>Close without waiting.</summary>
    public void Stop()
    {
        // Only the first call proceeds, and later calls return at once.
        if (Interlocked.Exchange(ref stopping, 1) != 0) return;
        // Queued checkout callers have no receiving process after shutdown begins.
        checkout.Writer.TryComplete();
        // Wakes the loop out of its current delay, read or write so that it can shut the process
        // down.
        stop.Cancel();
    }

    /// <summary>
    /// Queue a checkout request for the customer display. Requests are handled one at a time.
    /// Cancellation withdraws a request that has not started yet.
    /// </summary>
    public async Task<CustomerScreenCheckoutResult> RequestCheckoutAsync(
        CustomerScreenCheckoutRequest request,
        CancellationToken cancellation = default,
        IProgress<CustomerScreenCheckoutProgress>? progress = null)
    {
        // Validation happens before anything is queued, so an invalid request never reaches the
        // screen.
        request.Validate();
        // Completion comes from the screen loop. Running continuations asynchronously keeps the
        // caller's code from running on, and stalling, that loop.
        var completion = new TaskCompletionSource<CustomerScreenCheckoutResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var work = new CheckoutWork(request, completion, cancellation, progress);
        // The callback withdraws only a request still in state 0. Once started, cancellation is
        // handled by ReadCheckoutAsync sending ABORT. If the token is already cancelled, the
        // callback runs right here, and the loop later skips the entry because TryStart fails.
        CancellationTokenRegistration registration = cancellation.Register(static value =>
        {
            var queued = (CheckoutWork)value!;
            queued.CancelBeforeStart();
        }, work);
        try
        {
            // After Stop, TryWrite returns false because the writer is completed. FailBeforeStart
            // has no effect when cancellation already withdrew the request.
            if (Volatile.Read(ref stopping) != 0 || !checkout.Writer.TryWrite(work))
                work.FailBeforeStart(new IOException("The customer screen is stopped. This checkout request was not sent."));
            return await completion.Task;
        }
        finally { registration.Dispose(); }
    }

    /// <summary>
    /// Starts the screen with its layout and MSI path, waits for READY, then sends the newest
    /// frame, a PING every 5 seconds and the queued checkouts. A failed session restarts the
    /// process after 15 seconds.
    /// </summary>
    private async Task RunAsync()
    {
        try
        {
            // One pass of this loop is one process session. A failed session falls through to the
            // 15-second wait and starts a new process.
            while (!stop.IsCancellationRequested)
            {
                Process? child = null;
                try
                {
                    var startInfo = new ProcessStartInfo(executable)
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                        StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8,
                        WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(executable))!
                    };
                    startInfo.ArgumentList.Add("--layout");
                    startInfo.ArgumentList.Add(layout.ToString(CultureInfo.InvariantCulture));
                    if (!string.IsNullOrWhiteSpace(msiPath)) { startInfo.ArgumentList.Add("--msi-path"); startInfo.ArgumentList.Add(msiPath); }
                    Volatile.Write(ref state, "Starting");
                    child = Process.Start(startInfo) ?? throw new IOException("The customer screen could not start.");
                    // Standard error is read and discarded so that a full error pipe cannot block
                    // the child.
                    child.ErrorDataReceived += (_, _) => { };
                    child.BeginErrorReadLine();
                    // The first line must start with "READY" followed by a tab, and it must arrive
                    // within 30 seconds. Any other line or a timeout makes the session fail.
                    if (!(await ReadAsync(child, TimeSpan.FromSeconds(30))).StartsWith("READY\t", StringComparison.Ordinal))
                        throw new IOException("Unexpected customer screen startup response.");
                    Volatile.Write(ref state, "Active");
                    CustomerScreenFrame? shown = null;
                    var nextHeartbeat = DateTimeOffset.UtcNow.AddSeconds(5);
                    while (!stop.IsCancellationRequested)
                    {
                        // Checkouts come first. A frame or heartbeat waits until the queue is
                        // empty.
                        if (checkout.Reader.TryRead(out var work))
                        {
                            // TryStart fails for a request that was withdrawn or failed while it
                            // was queued. Such a request is skipped. A completed exchange also
                            // counts as proof of life, so the heartbeat is pushed back.
                            if (work.TryStart()) await RunCheckoutAsync(child, work);
                            nextHeartbeat = DateTimeOffset.UtcNow.AddSeconds(5);
                            continue;
                        }
                        if (Volatile.Read(ref latest) is { } frame && !ReferenceEquals(frame, shown))
                        {
                            // For example, the first frame is sent as "FRAME", then "1", then the
                            // Base64 JSON, all tab-separated. The screen must then answer "OK" tab
                            // "1" within 5 seconds.
                            var id = Interlocked.Increment(ref sequence).ToString(CultureInfo.InvariantCulture);
                            await SendAsync(child, "FRAME\t" + id + "\t" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(frame)), stop.Token);
                            if (await ReadAsync(child, TimeSpan.FromSeconds(5)) != "OK\t" + id)
                                throw new IOException("The customer screen did not confirm the current frame.");
                            shown = frame;
                            nextHeartbeat = DateTimeOffset.UtcNow.AddSeconds(5);
                        }
                        else if (DateTimeOffset.UtcNow >= nextHeartbeat)
                        {
                            await SendAsync(child, "PING", stop.Token);
                            if (await ReadAsync(child, TimeSpan.FromSeconds(5)) != "PONG")
                                throw new IOException("The customer screen heartbeat was not confirmed.");
                            nextHeartbeat = DateTimeOffset.UtcNow.AddSeconds(5);
                        }
                        // Polling every 100 ms bounds the delay before a published frame or queued
                        // checkout is picked up.
                        await Task.Delay(100, stop.Token);
                    }
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
                catch (Exception error)
                {
                    Volatile.Write(ref state, "Not active");
                    PaidSaleDiagnostics.Record("CustomerScreen.Session", Guid.Empty, "", "Retry", error);
                }
                finally
                {
                    if (child is not null)
                    {
                        // Closing standard input ends the screen's read loop, which closes its
                        // window. After 2 seconds the process is killed.
                        try { child.StandardInput.Close(); } catch (Exception) { }
                        // If the process has not exited within 2 seconds, WaitAsync throws. The
                        // process and its child processes are then killed.
                        try { await child.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(2)); }
                        catch (Exception) { try { if (!child.HasExited) child.Kill(true); } catch (Exception) { } }
                        child.Dispose();
                    }
                }
                // Stop can cancel this wait as well, which is caught by the outer handler.
                await Task.Delay(TimeSpan.FromSeconds(15), stop.Token);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        finally
        {
            Volatile.Write(ref state, "Stopped");
            // Runs on every exit path, so no queued caller is left waiting once the loop ends.
            FailQueuedCheckouts(new IOException("The customer screen is stopped. This checkout request was not sent."));
        }
    }

    /// <summary>
    /// Sends one CHECKOUT under the request's id and completes the caller with the validated
    /// RESULT. A failure also ends the session, since the screen's state is then unknown.
    /// </summary>
    private async Task RunCheckoutAsync(Process child, CheckoutWork work)
    {
        try
        {
            // The "N" format gives 32 hex digits without hyphens. The screen must use this same id
            // in its STAGE and RESULT lines.
            var id = work.Request.RequestId.ToString("N");
            await SendAsync(child, "CHECKOUT\t" + id + "\t" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(work.Request)), stop.Token);
            var line = await ReadCheckoutAsync(child, work, id);
            // ReadCheckoutAsync returns only a RESULT line with three fields, so the third field
            // is the Base64 JSON result.
            var result = JsonSerializer.Deserialize<CustomerScreenCheckoutResult>(Convert.FromBase64String(line.Split('\t')[2]))
                ?? throw new InvalidDataException("The customer screen returned an empty checkout result.");
            result.Validate(work.Request);
            work.Completion.TrySetResult(result);
        }
        catch (Exception error)
        {
            work.Completion.TrySetException(error);
            // Rethrowing ends the session, so the process is restarted after the 15-second wait.
            throw;
        }
    }

    /// <summary>
    /// Drains the queue. Only entries still unstarted are failed and recorded. Entries already
    /// withdrawn by cancellation are dropped silently.
    /// </summary>
    private void FailQueuedCheckouts(Exception error)
    {
        while (checkout.Reader.TryRead(out var work))
        {
            if (work.FailBeforeStart(error))
                PaidSaleDiagnostics.Record("CustomerScreen.QueuedCheckout." + work.Request.RequestId.ToString("N"), work.Request.SaleId, "", "Ignored", error);
        }
    }

    private async Task SendAsync(Process child, string value, CancellationToken cancellation)
    {
        // The write and the flush each get 3 seconds. A timeout throws TimeoutException, which
        // ends the session. Every shown caller passes stop.Token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, cancellation);
        await child.StandardInput.WriteLineAsync(value).WaitAsync(TimeSpan.FromSeconds(3), linked.Token);
        await child.StandardInput.FlushAsync().WaitAsync(TimeSpan.FromSeconds(3), linked.Token);
    }

    private async Task<string> ReadAsync(Process child, TimeSpan timeout, CancellationToken cancellation = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, cancellation);
        // A null line means the child closed its output, which is reported as an IOException.
        return await child.StandardOutput.ReadLineAsync(linked.Token).AsTask().WaitAsync(timeout, linked.Token)
            ?? throw new IOException("The customer screen closed.");
    }

    private async Task<string> ReadCheckoutAsync(Process child, CheckoutWork work, string id)
    {
        // Set once ABORT has been sent, so ABORT goes out at most once per checkout.
        bool abortSent = false;
        while (true)
        {
            // One pending read per iteration. If cancellation wins the race below, this same read
            // is still awaited.
            Task<string?> read = child.StandardOutput.ReadLineAsync(stop.Token).AsTask();
            if (!abortSent && work.Cancellation.CanBeCanceled)
            {
                // This delay completes, in a cancelled state, only when the caller's token fires.
                Task cancelled = Task.Delay(Timeout.InfiniteTimeSpan, work.Cancellation);
                Task completed = await Task.WhenAny(read, cancelled).WaitAsync(TimeSpan.FromMinutes(3), stop.Token);
                // The caller cancelled before the next line arrived. The screen is told to abort,
                // with "POS" as the source, and then still has to reply.
                if (completed != read)
                {
                    await SendAsync(child, "ABORT\t" + id + "\tPOS", stop.Token);
                    abortSent = true;
                }
            }
            // Each line normally has 3 minutes to arrive. After ABORT, each line has only 8
            // seconds.
            string line = await read.WaitAsync(abortSent ? TimeSpan.FromSeconds(8) : TimeSpan.FromMinutes(3), stop.Token)
                ?? throw new IOException("The customer screen closed during checkout.");
            string[] fields = line.Split('\t');
            // STAGE lines for this id are validated and reported to the caller. The loop then
            // waits for the next line.
            if (fields.Length == 3 && fields[0] == "STAGE" && fields[1] == id)
            {
                CustomerScreenCheckoutProgress stage = JsonSerializer.Deserialize<CustomerScreenCheckoutProgress>(Convert.FromBase64String(fields[2]))
                    ?? throw new InvalidDataException("The customer screen returned empty checkout progress.");
                stage.Validate(work.Request);
                work.Progress?.Report(stage);
                continue;
            }
            if (fields.Length == 3 && fields[0] == "RESULT" && fields[1] == id)
                return line;
            // An ERROR line carries a Base64 UTF-8 message, which becomes the exception text.
            if (fields.Length == 2 && fields[0] == "ERROR")
                throw new IOException(Encoding.UTF8.GetString(Convert.FromBase64String(fields[1])));
            throw new IOException("The customer screen returned an unexpected checkout response.");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call runs the shutdown.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        Stop();
        try
        {
            // Waits up to 3 seconds. On a timeout, the loop keeps shutting down in the background.
            await runner.WaitAsync(TimeSpan.FromSeconds(3));
        }
        catch (TimeoutException)
        {
        }
        catch (Exception error)
        {
            PaidSaleDiagnostics.Record("CustomerScreen.Shutdown", Guid.Empty, "", "Review", error);
        }
        // The stop source is disposed only after the loop has finished, because the loop still
        // uses its token until then. A late fault is still recorded.
        _ = runner.ContinueWith(completed =>
        {
            if (completed.Exception is { } error)
                PaidSaleDiagnostics.Record("CustomerScreen.ShutdownCompletion", Guid.Empty, "", "Review", error);
            stop.Dispose();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// State 0 means queued, 1 means started and 2 means withdrawn or failed. Every transition is a
    /// CompareExchange from 0, so exactly one of TryStart, CancelBeforeStart and FailBeforeStart
    /// takes effect.
    /// </summary>
    private sealed record CheckoutWork(
        CustomerScreenCheckoutRequest Request,
        TaskCompletionSource<CustomerScreenCheckoutResult> Completion,
        CancellationToken Cancellation,
        IProgress<CustomerScreenCheckoutProgress>? Progress)
    {
        private int state;

        public bool TryStart() => Interlocked.CompareExchange(ref state, 1, 0) == 0;

        public void CancelBeforeStart()
        {
            if (Interlocked.CompareExchange(ref state, 2, 0) == 0)
                Completion.TrySetCanceled(Cancellation);
        }

        public bool FailBeforeStart(Exception error)
        {
            // Returns false when the work had already started or been withdrawn, and then leaves
            // the completion untouched.
            if (Interlocked.CompareExchange(ref state, 2, 0) != 0) return false;
            Completion.TrySetException(error);
            return true;
        }
    }
}
