/*
 * Runs card payments, voids and status queries on a CodePay terminal by starting a separate helper
 * executable for each request and exchanging line-delimited JSON with it over standard input and
 * output. SendAsync starts the helper, writes one request and reads stdout until a line with the
 * result prefix appears; the reply is then mapped into a JalreraPaymentResponse, whose message
 * also becomes the progress text. For new payments, stdin stays open: the helper's control lines
 * enable a cancel-before-card request, and RequestCancelBeforeCard releases a waiting task that
 * writes the cancel frame. A static semaphore lets only one helper run at a time across all
 * instances. The LAN and USB detection calls share it but give up at once if it is busy.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using OblaRo.Core;

namespace OblaRo.Connection;

/// <summary>
/// Progress and cancellation fields are per instance, but each one is only meaningful during the
/// single SendAsync run that the shared Gate allows at a time.
/// </summary>
public sealed class CodePayTerminalClient : IDisposable, IJalreraPaymentControl
{
    /// <summary>
    /// Guards every cancellation field and the Progress snapshot, so a UI poll never sees half an
    /// update.
    /// </summary>
    private readonly object cancelSync = new();
    /// <summary>
    /// When set, its ProcessStartInfo replaces the helper's, and PayAsync and SendAsync skip the
    /// installed-helper check.
    /// </summary>
    private readonly Func<ProcessStartInfo>? testStart;
    private TaskCompletionSource<bool>? cancelSignal;
    private string cancelReference = "";
    /// <summary>
    /// Last cancel stage reported: empty, "requested", a stage echoed by the helper, or
    /// "control-delivery-unconfirmed". It is appended to the reply diagnostic.
    /// </summary>
    private string cancelStage = "";
    private bool canRequestCancel;
    private bool cancelRequested;
    private CodePayTerminalSettings settings;
    /// <summary>
    /// Volatile because Map, RecoverAsync and SendAsync write it outside the lock while Progress
    /// reads it under the lock.
    /// </summary>
    private volatile string message = "Preparing CodePay…";

    /// <summary>
    /// Internal overload that chains to the public constructor and then records the start-info
    /// override.
    /// </summary>
    internal CodePayTerminalClient(CodePayTerminalSettings settings, Func<ProcessStartInfo> testStart)
        : this(settings) { this.testStart = testStart; }

    public JalreraProgress Progress
    {
        // Cancel is offered only after a "pending" control frame and before any request. Once
        // requested, the second flag reports that a cancel is in flight.
        get { lock (cancelSync) return new(message, canRequestCancel && !cancelRequested, cancelRequested, false); }
    }

    /// <summary>
    /// Returns false unless the helper has reported "pending" for the current payment and no cancel
    /// was requested yet. On success it wakes SendCancellationAsync, which writes the cancel frame.
    /// </summary>
    public bool RequestCancelBeforeCard()
    {
        lock (cancelSync)
        {
            if (!canRequestCancel || cancelRequested || cancelSignal is null) return false;
            cancelRequested = true; canRequestCancel = false; cancelStage = "requested";
            message = "Cancel requested · Waiting for CodePay confirmation…";
            return cancelSignal.TrySetResult(true);
        }
    }

    private void PrepareCancellation(string reference)
    {
        lock (cancelSync)
        {
            cancelReference = reference; cancelStage = ""; cancelRequested = canRequestCancel = false;
            // A fresh signal for each send, so a cancel from an earlier payment can never fire
            // this one. RunContinuationsAsynchronously keeps the waiting writer from resuming
            // inline on the thread that calls TrySetResult while it holds cancelSync.
            cancelSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    private void RetireCancellation()
    {
        // Clearing the signal makes later control frames invalid and later cancel requests return
        // false.
        lock (cancelSync) { canRequestCancel = false; cancelSignal = null; }
    }

    /// <summary>
    /// Callback from ReadFrameAsync for each control line. It changes what Progress offers, and any
    /// exception it throws ends the read.
    /// </summary>
    private void ObserveControlFrame(string json)
    {
        var p = JsonSerializer.Deserialize<CodePayControlProgress>(json) ?? throw new InvalidDataException();
        lock (cancelSync)
        {
            // A control frame is accepted only while cancellation is live and only for the order
            // it was prepared for. Anything else is malformed, and the resulting exception ends
            // the read as an interrupted (Unconfirmed) reply.
            if (cancelSignal is null || p.MerchantOrderNo != cancelReference) throw new InvalidDataException();
            switch (p.Stage)
            {
                // The first "pending" opens the cancel window. A repeat "pending" after the user
                // asked to cancel is ignored rather than reopening it.
                case "pending" when !cancelRequested:
                    canRequestCancel = true; message = "Follow CodePay · Cancel requests closure of this pending payment"; return;
                case "pending":
                    return;
                // The guard applies to all three stages. For example, "sent" arriving before the
                // user asked to cancel falls to default and is treated as malformed.
                case "requested" or "sent" or "unavailable" when cancelRequested:
                    canRequestCancel = false; cancelStage = p.Stage;
                    message = p.Stage == "unavailable" ? "Cancel unavailable · Waiting for the original CodePay result…"
                        : "Cancel requested · Waiting for CodePay confirmation…";
                    return;
                default: throw new InvalidDataException();
            }
        }
    }

    /// <summary>
    /// Runs alongside the reply read. It waits for the user's cancel, then writes one control line
    /// to the helper's still-open stdin.
    /// </summary>
    private async Task SendCancellationAsync(StreamWriter writer, string reference, CancellationToken ct)
    {
        Task<bool> signal;
        // Taken under the lock because RetireCancellation may null the field. SendAsync calls this
        // only right after PrepareCancellation.
        lock (cancelSync) signal = cancelSignal!.Task;
        try
        {
            // ct is the helper lifetime token, so this wait ends when SendAsync finishes or times
            // out and is then swallowed by the first catch.
            await signal.WaitAsync(ct);
            var frame = JsonSerializer.Serialize(new CodePayControlRequest("cancel", reference));
            await writer.WriteLineAsync(frame.AsMemory(), ct);
            await writer.FlushAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch
        {
            // A write failure does not end the payment. The reply read continues, and Progress and
            // the diagnostic show that the cancel may not have reached the helper.
            lock (cancelSync)
            {
                canRequestCancel = false; cancelStage = "control-delivery-unconfirmed";
                message = "Cancel delivery unconfirmed · Waiting for the original CodePay result…";
            }
        }
    }

    /// <summary>
    /// Appends the cancel stage only when a cancel was requested, e.g. a diagnostic "X" becomes "X;
    /// CancelRequest=sent".
    /// </summary>
    private CodePayHostReply WithCancellationDiagnostic(CodePayHostReply reply)
    {
        lock (cancelSync)
            return cancelRequested ? reply with
                { Diagnostic = string.Concat(reply.Diagnostic, "; CancelRequest=", cancelStage) } : reply;
    }

    public CodePayTerminalClient(CodePayTerminalSettings settings) => this.settings = settings;
    /// <summary>
    /// Disposing only closes the cancel window; a helper process, if running, is reaped by
    /// SendAsync itself.
    /// </summary>
    public void Dispose() => RetireCancellation();

    /// <summary>
    /// Checked before starting the helper so that a missing executable fails with a setup message
    /// instead of a start error.
    /// </summary>
    public static void RequireInstalled()
    {
        if (!File.Exists(HostPath)) throw new InvalidOperationException("Install the matching CodePay helper before using this station's terminal.");
    }

    private static string HostPath => Path.Combine(AppContext.BaseDirectory, "CodePay", "OblaRo.CodePayHost.exe");

    /// <summary>
    /// Only new payments pass their ECR reference to SendAsync, which is what makes this send
    /// cancelable before the card is presented.
    /// </summary>
    public async Task<JalreraPaymentResponse> PayAsync(JalreraPaymentOperation operation, CancellationToken beforeSending)
    {
        CodePayPayments.ValidateNew(operation);
        if (testStart is null) RequireInstalled();
        // The saved route must equal this client's settings, so a payment is never sent through a
        // terminal other than the one recorded for it.
        if (operation.Terminal.CodePay != settings) throw new SaleConflictException("The CodePay route does not match the saved payment.");
        var payloadJson = CodePayWireProtocol.Payment(settings, operation.Id, operation.EcrReference,
            "1", operation.Amount, operation.Tip, operation.Cashier,
            "", operation.Kind);
        var response = await SendAsync("payment", payloadJson, beforeSending, operation.EcrReference);
        return Map(response, operation.EcrReference, "1", operation.Amount, operation.Tip, false);
    }

    /// <summary>
    /// Queries the helper under a new request id for the original ECR reference. It uses no caller
    /// cancellation and no cancel window, so the check itself is always attempted.
    /// </summary>
    public async Task<JalreraPaymentResponse> RecoverAsync(JalreraPaymentOperation operation)
    {
        if (operation.Terminal.CodePay != settings) throw new SaleConflictException("Use the original CodePay route to recover this payment.");
        message = "Checking the original CodePay payment · Do not pay again";
        var payloadJson = CodePayWireProtocol.Query(settings, Guid.NewGuid(), operation.EcrReference);
        var response = await SendAsync("query", payloadJson, CancellationToken.None);
        // Type "3" is used for refunds and "1" otherwise, matching the type code the mapper
        // expects for the original operation.
        return Map(response, operation.EcrReference,
            operation.Refund ? "3" : "1",
            operation.Amount, operation.Tip, true);
    }

    /// <summary>
    /// Sends a type "2" payment frame that carries the original reference and the original tip. No
    /// cancel reference is passed, so a void cannot be cancelled before the card.
    /// </summary>
    public async Task<JalreraPaymentResponse> VoidAsync(JalreraPaymentVoidOperation operation, CancellationToken beforeSending)
    {
        if (operation.Terminal.CodePay != settings)
            throw new SaleConflictException("The CodePay route does not match the saved cancellation.");
        var payloadJson = CodePayWireProtocol.Payment(settings, operation.Id, operation.EcrReference,
            "2", operation.Amount, operation.CodePayOriginalTip, operation.Cashier,
            operation.OriginalEcrReference, operation.Kind);
        var requestedOperation = operation;
        var response = await SendAsync("payment", payloadJson, beforeSending);
        return ValidateVoidResponse(requestedOperation, Map(response, operation.EcrReference,
            "2", operation.Amount, operation.CodePayOriginalTip, false));
    }

    public async Task<JalreraPaymentResponse> RecoverVoidAsync(JalreraPaymentVoidOperation operation)
    {
        if (operation.Terminal.CodePay != settings)
            throw new SaleConflictException("Use the original CodePay route to recover this cancellation.");
        message = "Checking the original CodePay cancellation";
        var payloadJson = CodePayWireProtocol.Query(settings, Guid.NewGuid(), operation.EcrReference);
        var response = Map(await SendAsync("query", payloadJson, CancellationToken.None),
            operation.EcrReference, "2", operation.Amount,
            operation.CodePayOriginalTip, true);
        // A query reply can come back without the original order number. It is filled in from the
        // saved operation before validation, so the void check compares against the known
        // original.
        if (response.CodePay is { OriginalMerchantOrderNo: "" } data)
            response = response with { CodePay = data with { OriginalMerchantOrderNo = operation.OriginalEcrReference } };
        return ValidateVoidResponse(operation, response);
    }

    /// <summary>
    /// Only approved voids are checked. An approval that does not match the saved operation is
    /// downgraded to Uncertain instead of being thrown, so the original payment is never treated as
    /// cancelled on a mismatch.
    /// </summary>
    private static JalreraPaymentResponse ValidateVoidResponse(JalreraPaymentVoidOperation operation,
        JalreraPaymentResponse response)
    {
        if (response.State != JalreraPaymentState.Approved) return response;
        try
        {
            CodePayPayments.ValidateVoid(operation, response);
            return response;
        }
        catch (SaleConflictException)
        {
            return response with
            {
                State = JalreraPaymentState.Uncertain,
                Message = "CodePay cancellation confirmation needs review. The original payment is preserved."
            };
        }
    }

    /// <summary>
    /// Stores the mapped message so Progress shows the final outcome after the send completes.
    /// </summary>
    private JalreraPaymentResponse Map(CodePayHostReply reply, string reference, string type, decimal amount,
        decimal tip, bool recovering)
    {
        var response = CodePayResponseMapper.Map(settings, reply, reference, type, amount, tip, recovering);
        message = response.Message;
        return response;
    }

    /// <summary>
    /// Returns a reply for every failure rather than throwing, apart from a cancelled Gate wait.
    /// Before the request is written, failures map to NotSent; after it, they map to Unconfirmed.
    /// </summary>
    private async Task<CodePayHostReply> SendAsync(string command, string json, CancellationToken beforeSending,
        string cancelReference = "")
    {
        // Waits, honoring the caller's token, for any other helper run, payment or detection, to
        // finish.
        await Gate.WaitAsync(beforeSending);
        Process? process = null;
        bool stdinDispatched = false;
        const string resultPrefix = "GALAXY_CODEPAY_RESULT:";
        Task? cancellationWriter = null;
        // Replaced once the helper starts. The placeholder gives the cleanup code something to
        // cancel and dispose if the start fails earlier.
        CancellationTokenSource? hostLifetime = new();
        var cancelable = cancelReference.Length > 0;
        // Set up before the helper starts so that control frames arriving early are matched to
        // this order.
        if (cancelable) PrepareCancellation(cancelReference);
        try
        {
            CodePayHostReply raw;
            try
            {
                settings.Validate();
                if (testStart is null) RequireInstalled();
                beforeSending.ThrowIfCancellationRequested();
                message = command == "query" ? "Checking the original CodePay transaction…" : "Follow the instructions on CodePay";
                var start = new ProcessStartInfo(HostPath)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = Path.GetDirectoryName(HostPath)
                };
                if (testStart is not null) start = testStart();
                // Asks the helper to emit control lines and to accept a cancel line on stdin.
                if (cancelable) start.ArgumentList.Add("--payment-control");
                var startedProcess = Process.Start(start) ?? throw new IOException();
                process = startedProcess;
                // The whole helper exchange is limited to both configured timeouts plus 20
                // seconds, e.g. 10 and 60 give a 90-second limit.
                hostLifetime = new(TimeSpan.FromSeconds(settings.ConnectionTimeoutSeconds + settings.ResponseTimeoutSeconds + 20));
                // Stderr is read and discarded so that a full pipe cannot block the helper.
                _ = DrainAsync(startedProcess.StandardError, hostLifetime.Token);
                beforeSending.ThrowIfCancellationRequested();
                // Set just before the request is written: from here on any failure is reported as
                // Unconfirmed rather than NotSent, because the helper may already have
                // forwarded the payment to the terminal.
                stdinDispatched = true;
                var requestJson = JsonSerializer.Serialize(new CodePayHostRequest(settings, command, json));
                // A cancelable request ends with a newline because stdin stays open for a later
                // cancel line. Otherwise, closing stdin right after marks the end of input.
                await startedProcess.StandardInput.WriteAsync((requestJson + (cancelable ? "\n" : "")).AsMemory(), hostLifetime.Token);
                await startedProcess.StandardInput.FlushAsync(hostLifetime.Token);
                if (cancelable)
                    cancellationWriter = SendCancellationAsync(startedProcess.StandardInput, cancelReference, hostLifetime.Token);
                else
                    startedProcess.StandardInput.Close();
                var observe = cancelable ? new Action<string>(ObserveControlFrame) : null;
                raw = WithCancellationDiagnostic(
                    await ReadFrameAsync<CodePayHostReply>(startedProcess.StandardOutput, resultPrefix, hostLifetime.Token, observe));
            }
            catch (OperationCanceledException) when (!stdinDispatched && beforeSending.IsCancellationRequested)
            {
                raw = new(CodePayDelivery.NotSent, "Cancelled before dispatch.");
            }
            catch
            {
                raw = WithCancellationDiagnostic(new(
                    stdinDispatched ? CodePayDelivery.Unconfirmed : CodePayDelivery.NotSent,
                    stdinDispatched ? "CodePay helper response was interrupted. Query the original payment." : "CodePay helper could not start."));
            }
            // Closing the cancel window and cancelling the lifetime token stop the cancel writer
            // and the stderr drain before the process is reaped.
            RetireCancellation(); hostLifetime?.Cancel();
            if (cancellationWriter is not null)
                try { await cancellationWriter.WaitAsync(TimeSpan.FromSeconds(1)); } catch { }
            if (process is not null)
            {
                try
                {
                    // Waits up to two seconds for the helper to exit on its own. A timeout or
                    // error kills its whole process tree.
                    if (!process.HasExited)
                    {
                        using var reap = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                        await process.WaitForExitAsync(reap.Token);
                    }
                }
                catch { try { process.Kill(entireProcessTree: true); } catch { } }
                process.Dispose();
            }
            // Released only on this path, after the helper is gone, so the next run cannot overlap
            // a helper that is still exiting.
            Gate.Release();
            return raw;
        }
        finally
        {
            // Repeats the cleanup so the cancel window and token are also cleared when an
            // exception escapes the try body.
            RetireCancellation(); hostLifetime?.Cancel(); hostLifetime?.Dispose();
        }
    }

    private static async Task DrainAsync(StreamReader reader, CancellationToken ct)
    {
        var buffer = new char[1024];
        // Reads until end of stream or cancellation. Errors are swallowed because stderr content
        // is not used.
        try { while (await reader.ReadAsync(buffer.AsMemory(), ct) > 0) { } } catch { }
    }

    private static Task<CodePayHostReply> ReadReplyAsync(StreamReader reader, CancellationToken ct) =>
        ReadFrameAsync<CodePayHostReply>(reader, "GALAXY_CODEPAY_RESULT:", ct);

    /// <summary>
    /// Returns the first line starting with prefix, deserialized as T. Lines are split on '\n' with
    /// a trailing '\r' removed.
    /// </summary>
    private static async Task<T> ReadFrameAsync<T>(StreamReader reader, string prefix,
        CancellationToken ct, Action<string>? observe = null) where T : class
    {
        var builder = new StringBuilder();
        var buffer = new char[1024];
        int discarded = 0;
        while (true)
        {
            int read = await reader.ReadAsync(buffer.AsMemory(), ct);
            // End of stream before a result line means the helper exited without replying.
            if (read == 0) throw new IOException();
            for (int i = 0; i < read; i++)
            {
                if (buffer[i] == '\n')
                {
                    var line = builder.ToString().TrimEnd('\r');
                    builder.Clear();
                    if (line.StartsWith(prefix, StringComparison.Ordinal))
                        return JsonSerializer.Deserialize<T>(line[prefix.Length..]) ?? throw new InvalidDataException();
                    // Control lines go to observe when one is given. All other unmatched lines,
                    // including control lines when observe is null, count toward a
                    // 131072-character discard limit.
                    if (observe is not null && line.StartsWith("GALAXY_CODEPAY_CONTROL:", StringComparison.Ordinal))
                        observe(line["GALAXY_CODEPAY_CONTROL:".Length..]);
                    else if ((discarded += line.Length) > 1024 * 128)
                        throw new InvalidDataException();
                }
                else
                {
                    builder.Append(buffer[i]);
                    // A single line over 16384 characters is rejected even if it would have been
                    // the result line.
                    if (builder.Length > 16384) throw new InvalidDataException();
                }
            }
        }
    }

    /// <summary>
    /// Checks a station's saved LAN settings against the terminal through the helper and returns
    /// values to save only when the reported identity matches.
    /// </summary>
    public static async Task<StationDeviceProbeResult> DetectLanAsync(StationDeviceSnapshot station, CancellationToken cancellation)
    {
        if (station.Number("PROCESSOR") != 2 || station.Text("COMMTYPE") != "TCP")
            return new(false, "Select CodePay and TCP / IP to test its LAN connection.");
        var host = station.Text("IPADDRESS");
        // A stored port of 0 means "unset" and falls back to 35779.
        var port = station.Number("PPORT") == 0 ? 35779 : station.Number("PPORT");
        var request = new CodePayLanProbeRequest(host, port, station.Text("SNPAX"));
        request.Validate();
        // Waits with a zero timeout, so detection is refused rather than queued while a payment or
        // other check is running.
        if (!await Gate.WaitAsync(0, cancellation))
            return new(false, "CodePay is in use. Finish the current payment check before testing the connection.");
        Process? process = null;
        CancellationTokenSource? lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        try
        {
            // The helper gets 22 seconds in total, linked to the caller's token so that either one
            // stops the read.
            lifetime.CancelAfter(TimeSpan.FromSeconds(22));
            try
            {
                try
                {
                    RequireInstalled();
                    cancellation.ThrowIfCancellationRequested();
                    var start = new ProcessStartInfo(HostPath)
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                        WorkingDirectory = Path.GetDirectoryName(HostPath)
                    };
                    start.ArgumentList.Add("--detect-lan");
                    process = Process.Start(start) ?? throw new IOException();
                    _ = DrainAsync(process.StandardError, lifetime.Token);
                    // The probe request is written without a newline; closing stdin right after
                    // marks its end.
                    await process.StandardInput.WriteAsync(JsonSerializer.Serialize(request).AsMemory(), lifetime.Token);
                    process.StandardInput.Close();
                    var result = await ReadFrameAsync<CodePayLanProbeResult>(
                        process.StandardOutput, "GALAXY_CODEPAY_LAN:", lifetime.Token);
                    if (!result.Connected || !result.Verified)
                        return new(false, result.Message);
                    // The returned address, port and serial number go through the same validation
                    // as the request before they can be saved.
                    new CodePayLanProbeRequest(result.Address, result.Port, result.SerialNumber).Validate();
                    // An empty address, or a serial number that differs from the one configured,
                    // is rejected so the settings are not pointed at another device.
                    if (result.Address.Length == 0 || result.SerialNumber != request.SerialNumber)
                        return new(false, "CodePay identity did not match. Settings were not changed; no payment was sent.");
                    return new(true, result.Message, new Dictionary<string, string>
                    {
                        ["COMMTYPE"] = "TCP",
                        ["IPADDRESS"] = result.Address,
                        ["PPORT"] = result.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["SNPAX"] = result.SerialNumber
                    });
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
                catch (OperationCanceledException)
                { return new(false, "CodePay LAN test timed out. Check ECR Hub and the network. Settings were not changed; no payment was sent."); }
                catch
                { return new(false, "CodePay LAN test could not complete. Check the installed CodePay helper and SDK. Settings were not changed; no payment was sent."); }
            }
            finally
            {
                // Stops the stderr drain and any pending read before waiting for the helper to
                // exit.
                lifetime.Cancel();
                if (process is not null)
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            using var reap = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                            await process.WaitForExitAsync(reap.Token);
                        }
                    }
                    catch { try { process.Kill(entireProcessTree: true); } catch { } }
                    process.Dispose();
                }
                Gate.Release();
            }
        }
        finally { lifetime?.Dispose(); }
    }

    /// <summary>
    /// Same pattern as DetectLanAsync but with no input: stdin is closed at once, and the helper's
    /// USB detection frame is returned as it is.
    /// </summary>
    public static async Task<CodePayUsbDetection> DetectUsbAsync(CancellationToken cancellation)
    {
        if (!await Gate.WaitAsync(0, cancellation))
            return new(false, "CodePay is in use. Finish the current payment check before detecting USB.");
        Process? process = null;
        CancellationTokenSource? lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        try
        {
            // USB detection is limited to 12 seconds, linked to the caller's token.
            lifetime.CancelAfter(TimeSpan.FromSeconds(12));
            try
            {
                try
                {
                    RequireInstalled();
                    cancellation.ThrowIfCancellationRequested();
                    var start = new ProcessStartInfo(HostPath)
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                        WorkingDirectory = Path.GetDirectoryName(HostPath)
                    };
                    start.ArgumentList.Add("--detect-usb");
                    process = Process.Start(start) ?? throw new IOException();
                    process.StandardInput.Close();
                    _ = DrainAsync(process.StandardError, lifetime.Token);
                    return await ReadFrameAsync<CodePayUsbDetection>(
                        process.StandardOutput, "GALAXY_CODEPAY_USB:", lifetime.Token);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
                catch (OperationCanceledException)
                { return new(false, "USB detection timed out. Check the P5 power, data cable, ECR Hub and Qualcomm USB driver."); }
                catch
                { return new(false, "USB detection could not start. Check the installed CodePay helper, SDK and USB driver."); }
            }
            finally
            {
                lifetime.Cancel();
                if (process is not null)
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            using var reap = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                            await process.WaitForExitAsync(reap.Token);
                        }
                    }
                    catch { try { process.Kill(entireProcessTree: true); } catch { } }
                    process.Dispose();
                }
                Gate.Release();
            }
        }
        finally { lifetime?.Dispose(); }
    }

    /// <summary>
    /// Shared by all instances and by the static detection methods, so at most one helper process
    /// runs at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
}
