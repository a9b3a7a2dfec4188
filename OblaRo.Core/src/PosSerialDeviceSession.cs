/*
 * Runs one background worker per configured serial input that opens the port, sends enable and
 * poll commands, decodes incoming bytes into events and reports readiness, reconnecting with
 * backoff after caught I/O failures. ControlScannerAsync hands scanner commands to each scanner
 * worker through its queue, and the worker writes them between reads and completes their tasks. A
 * process-wide semaphore per port name keeps two workers from using one port at once. DisposeAsync
 * detaches callbacks, cancels the shared lifetime token and waits briefly for the workers.
 */
using System.Collections.Concurrent;

namespace OblaRo.Core;

/// <summary>Owns serial connect/poll/read/frame/disconnect.</summary>
public sealed class PosSerialDeviceSession : IAsyncDisposable
{
    /// <summary>
    /// Keyed by port name without regard to case and shared by every session in the process. A
    /// worker holds its port's semaphore for its whole run, so another input on the same name waits
    /// until that worker ends. Entries are never removed.
    /// </summary>
    static readonly ConcurrentDictionary<string, SemaphoreSlim> owners = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cancelled by DisposeAsync; every worker and every control request observes its token.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Lets only one ControlScannerAsync call run at a time.
    /// </summary>
    readonly SemaphoreSlim controls = new(1, 1);
    /// <summary>
    /// One entry per configured input, and each queue is drained only by that input's worker.
    /// </summary>
    readonly (PosSerialInput Input, ConcurrentQueue<ControlRequest> Commands)[] ports;
    readonly Task[] workers;
    readonly SessionCallbacks callbacks;
    /// <summary>
    /// Set to 1 by the first DisposeAsync call; a nonzero value makes ControlScannerAsync throw.
    /// </summary>
    int disposed;
    public PosSerialDeviceSession(PosSerialInstallation installation, Func<PosSerialInput, IPosSerialPort> openPort,
        Action<PosSerialInput, PosSerialEvent> received, Action<PosSerialInput, bool, string> state)
    {
        installation.Validate();
        ports = installation.Inputs.Select(input => (input, new ConcurrentQueue<ControlRequest>())).ToArray();
        callbacks = new SessionCallbacks(received, state);
        // Workers start at once on the thread pool, so callbacks can fire before the constructor
        // returns.
        workers = ports.Select(p => Task.Run(() => Run(p.Input, p.Commands, openPort, callbacks, lifetime.Token))).ToArray();
    }
    /// <summary>
    /// A queued command: the worker cancels it if Cancellation has fired and reports the outcome
    /// through Completion.
    /// </summary>
    record ControlRequest(PosScannerCommand Command, CancellationToken Cancellation,
        TaskCompletionSource<bool> Completion);

    /// <summary>Serializes control commands across every configured scanner.</summary>
    public async Task ControlScannerAsync(PosScannerCommand command, CancellationToken cancellation)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token);
        // The two-second cap covers both waiting for the control lock and waiting for every
        // worker. Each request carries the same token, so a worker that reaches it late cancels it
        // instead of sending it.
        linked.CancelAfter(TimeSpan.FromSeconds(2));
        await controls.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            // Scanner and ScannerScale inputs are targeted and a separate scale is skipped.
            var targets = ports.Where(p => p.Input.Role != PosSerialRole.Scale).ToArray();
            if (targets.Length == 0) throw new InvalidOperationException("No serial scanner is configured for this station.");
            var work = new List<Task>();
            foreach (var target in targets)
            {
                // Called only for its checks: it throws on an invalid input before anything is
                // queued for this target.
                PosScannerControl.Command(target.Input, command);
                // Four or more pending requests means the worker is not keeping up, so the call
                // fails rather than growing the queue.
                if (target.Commands.Count >= 4) throw new IOException("Scanner busy · Check the device status.");
                // Continuations run asynchronously, so completing this from the worker never runs
                // the caller's code on the worker's thread.
                var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                target.Commands.Enqueue(new(command, linked.Token, completion));
                work.Add(completion.Task);
            }
            // A worker's failure surfaces here as that request's exception. After cancellation or
            // the timeout, requests still queued are later cancelled by their worker because they
            // carry the cancelled token.
            await Task.WhenAll(work).WaitAsync(linked.Token).ConfigureAwait(false);
        }
        finally { controls.Release(); }
    }

    /// <summary>
    /// Worker loop for one input: it connects, reads and polls until cancellation, retrying after
    /// caught failures. On exit it clears the weight, fails pending commands and releases the port
    /// name.
    /// </summary>
    static async Task Run(PosSerialInput input, ConcurrentQueue<ControlRequest> commands, Func<PosSerialInput, IPosSerialPort> openPort,
        SessionCallbacks callbacks, CancellationToken cancellation)
    {
        string name = input.Port.PortName;
        var owner = owners.GetOrAdd(name, _ => new SemaphoreSlim(1, 1));
        // scannerEnabled survives reconnects, so a reopened port gets Enable or Disable matching
        // the last command.
        bool owned = false, scannerEnabled = true;
        bool? lastReady = null;
        string? lastMessage = null;
        // Counts consecutive failed connections, is cleared by any counted response, and sets the
        // retry delay.
        int failures = 0;
        void State(bool ready, string message)
        {
            // Reports only changes, so the status update made on every pass below does not flood
            // the callback.
            if (lastReady == ready && lastMessage == message) return;
            lastReady = ready; lastMessage = message; callbacks.State(input, ready, name + " · " + message);
        }
        void ResetScale()
        {
            // Inputs that carry weight get an InvalidWeight event with zero, so listeners drop any
            // displayed weight.
            if (input.Role != PosSerialRole.Scanner)
                callbacks.Received(input, new(PosSerialEventKind.InvalidWeight, "", 0m));
        }
        void CompleteQueued()
        {
            while (commands.TryDequeue(out var queued))
            {
                // Requests whose caller already gave up are cancelled, and the rest fail with an
                // IOException.
                if (queued.Cancellation.IsCancellationRequested) queued.Completion.TrySetCanceled(queued.Cancellation);
                else queued.Completion.TrySetException(new IOException("Scanner unavailable · Command was not sent."));
            }
        }
        try
        {
            State(false, "Connecting");
            // Waits while another worker, in this or another session, holds the same port name.
            await owner.WaitAsync(cancellation).ConfigureAwait(false);
            owned = true;
            while (!cancellation.IsCancellationRequested)
            {
                IPosSerialPort? port = null;
                bool opened = false;
                void Request(string command)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // An empty string means the device has no such command, so nothing is written.
                    if (command.Length > 0) port!.Write(command);
                }
                try
                {
                    cancellation.ThrowIfCancellationRequested();
                    port = openPort(input);
                    port.Open(); opened = true;
                    cancellation.ThrowIfCancellationRequested();
                    // Reapplies the remembered scanner state, then sends the first poll.
                    Request(scannerEnabled ? input.Enable : input.Disable);
                    Request(input.Request);
                    var decoder = new PosSerialDecoder(input);
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    // The first poll was just sent, so the next falls due one interval later.
                    // lastResponse starts at zero, which gives a silent device 2 seconds before it
                    // is marked unresponsive.
                    long nextRequest = input.PollIntervalMilliseconds, lastResponse = 0, lastActivity = 0;
                    bool responded = false, weightReady = false, expired = false;
                    PosScaleReadingState scaleState = PosScaleReadingState.Stable;
                    var bytes = new byte[256];
                    State(false, "Waiting for device response");
                    while (!cancellation.IsCancellationRequested)
                    {
                        // At most one command is handled per pass, before reading, and the loop
                        // then continues at once, so several queued commands go out back to back.
                        if (commands.TryDequeue(out var control))
                        {
                            var token = control.Cancellation;
                            if (token.IsCancellationRequested) { control.Completion.TrySetCanceled(control.Cancellation); continue; }
                            try
                            {
                                Request(PosScannerControl.Command(input, control.Command));
                                decoder = new PosSerialDecoder(input);
                                // A command can interrupt a frame, so the decoder and buffered
                                // input are discarded and any weight is cleared.
                                port.DiscardInput(); ResetScale(); weightReady = false;
                                // Reset completes the caller right after sending. The worker then
                                // pauses 10 seconds before reapplying enable or disable, and
                                // further commands wait in the queue meanwhile.
                                if (control.Command == PosScannerCommand.Reset)
                                {
                                    State(false, "Reset sent · Waiting for scanner");
                                    control.Completion.TrySetResult(true);
                                    await Task.Delay(TimeSpan.FromSeconds(10), cancellation).ConfigureAwait(false);
                                    Request(scannerEnabled ? input.Enable : input.Disable);
                                }
                                else {
                                    scannerEnabled = control.Command == PosScannerCommand.Enable;
                                    control.Completion.TrySetResult(true);
                                }
                                // Restarts the silence timers so time spent on the command does
                                // not count as an unresponsive device.
                                lastActivity = lastResponse = clock.ElapsedMilliseconds;
                                responded = expired = false;
                            }
                            catch (Exception exception)
                            {
                                // A failed write fails this request and rethrows, sending the
                                // worker into the reconnect path.
                                control.Completion.TrySetException(exception);
                                throw;
                            }
                            continue;
                        }
                        int count;
                        // A read timeout counts as no data.
                        try { count = port.Read(bytes); }
                        catch (TimeoutException) { count = 0; }
                        cancellation.ThrowIfCancellationRequested();
                        if (count > 0)
                        {
                            foreach (var value in decoder.Feed(bytes.AsSpan(0, count)))
                            {
                                lastActivity = clock.ElapsedMilliseconds;
                                // Barcodes from an input that is not a plain scanner do not count
                                // as device responses, so a scanner-scale's scans cannot hide a
                                // silent scale. They still refresh lastActivity.
                                if (value.Kind != PosSerialEventKind.Barcode || input.Role == PosSerialRole.Scanner)
                                {
                                    responded = true; lastResponse = clock.ElapsedMilliseconds; expired = false; failures = 0;
                                    // For CasPdii every reading counts as ready, and the status
                                    // text comes from its reading state. Other protocols are ready
                                    // unless the reading is InvalidWeight.
                                    weightReady = input.Protocol == PosSerialProtocol.CasPdii || value.Kind != PosSerialEventKind.InvalidWeight;
                                    scaleState = value.State;
                                }
                                // While scanning is paused, barcodes are dropped but weight events
                                // still pass.
                                if (scannerEnabled || value.Kind != PosSerialEventKind.Barcode)
                                    callbacks.Received(input, value);
                            }
                        }
                        var silence = clock.ElapsedMilliseconds - lastResponse;
                        // Silence checks apply only to polled inputs. For example, 2.5 s without a
                        // counted response marks the input not ready and clears its weight once.
                        // At 5.1 s, if no decoded event of any kind has arrived either, the
                        // IOException forces a reconnect.
                        if (input.Request.Length > 0 && silence > 2000)
                        {
                            if (!expired) { ResetScale(); decoder = new PosSerialDecoder(input); expired = true; }
                            weightReady = false;
                            State(false, "No response · Check cable and power · Retrying automatically");
                            if (silence > 5_000 && clock.ElapsedMilliseconds - lastActivity > 5_000)
                                throw new IOException("No response · Check cable and power");
                        }
                        else if (responded) State(weightReady, input.Protocol == PosSerialProtocol.CasPdii ? PosScaleReading.Status(scaleState) : !weightReady ? "Scale not ready · Check weight" : scannerEnabled ? "Ready" : "Scanning paused");
                        else State(false, scannerEnabled ? "Waiting for device response" : "Scanning paused");
                        // Polls go out on a fixed interval measured from the previous send,
                        // whether or not the device answered.
                        if (input.Request.Length > 0 && clock.ElapsedMilliseconds >= nextRequest)
                        {
                            Request(input.Request);
                            nextRequest = clock.ElapsedMilliseconds + input.PollIntervalMilliseconds;
                        }
                        // Sleeps briefly only when nothing arrived, to avoid spinning on an empty
                        // port.
                        if (count == 0) await Task.Delay(10, cancellation).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                    or InvalidOperationException or ArgumentException or TimeoutException)
                {
                    // Only the exception types listed above lead to a retry. Their message is
                    // shown with UnauthorizedAccessException replaced by a fixed hint, and waiting
                    // commands are failed because the port is being closed.
                    ResetScale();
                    CompleteQueued();
                    State(false, (exception is UnauthorizedAccessException ? "Port in use or unavailable" : exception.Message) + " · Retrying automatically");
                }
                finally
                {
                    // On shutdown the device is told to stop scanning before the port is disposed,
                    // and write errors are ignored.
                    if (opened && cancellation.IsCancellationRequested && input.Disable.Length > 0)
                    {
                        try { port!.Write(input.Disable); }
                        catch (Exception exception) when (exception is IOException or InvalidOperationException or TimeoutException or UnauthorizedAccessException) { }
                    }
                    try { port?.Dispose(); }
                    catch (Exception exception) when (exception is IOException or InvalidOperationException) { }
                }
                if (!cancellation.IsCancellationRequested)
                {
                    // The retry delay goes 1 s, then 2 s, then stays at 5 s until a counted
                    // response resets failures to zero.
                    failures = Math.Min(failures + 1, 3);
                    await Task.Delay(TimeSpan.FromSeconds(failures == 1 ? 1 : failures == 2 ? 2 : 5), cancellation).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        finally
        {
            // Runs on every exit, including cancellation while waiting for the port name, and the
            // semaphore is released only if it was acquired.
            ResetScale();
            CompleteQueued();
            if (owned) owner.Release();
        }
    }
    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds. Callbacks are detached first so later events are dropped,
        // and then the workers get 200 ms to end.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        callbacks.Detach();
        await lifetime.CancelAsync().ConfigureAwait(false);
        var ended = Task.WhenAll(workers);
        // If workers outlast 200 ms, cleanup continues in the background, and lifetime is disposed
        // only after they end because they still use its token.
        try { await ended.WaitAsync(TimeSpan.FromMilliseconds(200)).ConfigureAwait(false); }
        catch (TimeoutException) { _ = FinishCleanup(ended); return; }
        lifetime.Dispose();
    }
    /// <summary>
    /// Waits for the workers, ignores their failures, then disposes lifetime.
    /// </summary>
    async Task FinishCleanup(Task ended)
    {
        try { await ended.ConfigureAwait(false); }
        catch (Exception) { }
        finally { lifetime.Dispose(); }
    }
    /// <summary>
    /// Keeps the listener delegates as mutable captured parameters so Detach can clear them while
    /// workers are calling. The volatile reads let workers see a cleared delegate.
    /// </summary>
    sealed class SessionCallbacks(Action<PosSerialInput, PosSerialEvent>? received, Action<PosSerialInput, bool, string>? state)
    {
        public void Received(PosSerialInput input, PosSerialEvent value) => Volatile.Read(in received)?.Invoke(input, value);
        public void State(PosSerialInput input, bool ready, string message) => Volatile.Read(in state)?.Invoke(input, ready, message);
        public void Detach()
        {
            Interlocked.Exchange(ref received, null);
            Interlocked.Exchange(ref state, null);
        }
    }
}
