/*
 * Runs as a child process that talks to a parent app over stdin and stdout and drives a
 * hash-pinned native payment-terminal library through the NativeSdk wrapper. Main picks one of
 * three modes: USB detection, a LAN identity probe, or a payment or query request. For a payment
 * or query, the JSON is checked against the configured settings before ExecuteAsync resolves the
 * route, connects, verifies the terminal serial over TCP and dispatches. The static sdk and
 * callback fields are shared by every mode, so Disconnect can end the connection and keep the
 * native callback delegates reachable until the process finishes. Each mode writes one prefixed
 * JSON result line. In interactive payment mode, a background reader may also turn one extra stdin
 * line into a cancel request and report progress lines.
 */
using System.IO;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using OblaRo.Core;
using OblaRo.Connection;

namespace OblaRo.CodePayHost;

/// <summary>
/// Holds process-wide state because native callbacks and the cancel reader run outside the call
/// that started them. Main handles a single request per process, so these fields are written only
/// once per mode.
/// </summary>
static class Program
{
    // Once Transact is dispatched, a crash or timeout is no longer proof that
    // nothing was charged; the parent app must query by the same merchant order.
    static volatile bool dispatched;
    /// <summary>
    /// Stays null until a NativeSdk is constructed, so Disconnect's null-conditional call does
    /// nothing when loading or the hash check failed.
    /// </summary>
    static NativeSdk? sdk;
    /// <summary>
    /// Callback structs live in static fields so the delegates they carry stay reachable while
    /// native code may still invoke them.
    /// </summary>
    static NativeSdk.ConnectionCallbacks connectionCallbacks;
    static NativeSdk.TransactionCallbacks transactionCallbacks;
    /// <summary>
    /// Kept separate from transactionCallbacks because, on a TCP payment, the identity callbacks
    /// must stay valid while the payment callbacks are installed.
    /// </summary>
    static NativeSdk.TransactionCallbacks identityCallbacks;
    /// <summary>
    /// True only for the single --payment-control argument. It selects line-based request reading
    /// and enables the cancel reader after dispatch.
    /// </summary>
    static bool interactivePayment;

    /// <summary>
    /// Flushes after every line so the parent sees each stage while this process is still blocked
    /// waiting on the terminal.
    /// </summary>
    static void WriteControl(string reference, string stage)
    {
        Console.Out.WriteLine("GALAXY_CODEPAY_CONTROL:" + JsonSerializer.Serialize(
            new CodePayControlProgress(reference, stage)));
        Console.Out.Flush();
    }

    // One line stays bound to this original request.
    static async Task ReadCancellationAsync(
        CodePayTerminalSettings settings, CodePayCancelGate gate, Task payment)
    {
        try
        {
            // Reads at most one line of up to 512 characters. Whatever that line says decides the
            // outcome, and no further cancel line is read.
            var request = JsonSerializer.Deserialize<CodePayControlRequest>(
                await CodePayCancelGate.ReadLineAsync(Console.In, 512));
            // Does nothing if the payment already settled, the command is not "cancel", or the
            // gate refuses the merchant order number given. A line naming a different order
            // therefore cannot cancel this sale.
            if (payment.IsCompleted || request is null ||
                request.Command != "cancel" ||
                !gate.TryRequest(request.MerchantOrderNo)) return;
            WriteControl(gate.Reference, "requested");
            // The cancel body carries the original reference plus a fresh GUID, so it targets the
            // pending sale rather than creating a new one.
            var cancelJson = CodePayWireProtocol.Close(
                settings, Guid.NewGuid(), gate.Reference);
            // 0 means dispatched; later rejection still requires an explicit
            // operator query and can never be presented as money returned.
            var result = sdk!.CancelPending(cancelJson, 5);
            // Checked again because CancelPending can block for up to its 5-second timeout. Once
            // the payment has settled, no stage line is written after it.
            if (!payment.IsCompleted)
                WriteControl(gate.Reference,
                    result == 0 ? "sent" : "unavailable");
        }
        catch
        {
            // Missing or malformed input disables the optional action.
            if (!payment.IsCompleted)
            {
                // Nested try because stdout may already be unusable. This method runs as a
                // detached task, so an exception escaping here would go unobserved.
                try { WriteControl(gate.Reference, "unavailable"); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Every return gives exit code 0. The outcome reaches the parent only through the prefixed
    /// stdout line.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // Each detection flag is honored only when it is the sole argument.
        if (args is { Length: 1 } && args[0] == "--detect-usb")
            return await DetectUsbAsync();
        if (args is { Length: 1 } && args[0] == "--detect-lan")
            return await DetectLanAsync();
        CodePayHostReply reply;
        try
        {
            // Interactive mode reads just the first stdin line, leaving stdin open for the later
            // cancel line. The other mode reads stdin to end of input.
            interactivePayment = args is { Length: 1 } && args[0] == "--payment-control";
            // Any other argument, or extra arguments, throws before anything is loaded, which the
            // catch reports as NotSent.
            if (args.Length > 0 && !interactivePayment)
                throw new InvalidDataException();
            // A JSON literal null deserializes to null and is rejected the same way as malformed
            // input.
            var request = JsonSerializer.Deserialize<CodePayHostRequest>(
                interactivePayment
                    ? await CodePayCancelGate.ReadLineAsync(Console.In, 32768)
                    : await ReadBoundedAsync(Console.In, 32768)) ??
                throw new InvalidDataException();
            request.Settings.Validate();
            // Only "payment" and "query" are accepted. Each must pair with its own topic in the
            // check below.
            if (request.Command is not ("payment" or "query"))
                throw new InvalidDataException();
            // GetProperty throws when topic, app_id or biz_data is absent, so incomplete request
            // JSON ends in the catch as NotSent.
            using (var doc = JsonDocument.Parse(request.RequestJson))
            {
                var root = doc.RootElement;
                // Never let POSApp's integration fields change what this
                // isolated SDK consumer transmits for the cleared terminal.
                if (root.GetProperty("topic").GetString() !=
                        (request.Command == "query" ? "ecrhub.pay.query" : "ecrhub.pay.order") ||
                    root.GetProperty("app_id").GetString() != request.Settings.AppId)
                    throw new InvalidDataException();
                // The visible cancel action serializes a normal POS sale with
                // trans_type 1. Existing EDC paths retain their original fields.
                if (interactivePayment)
                {
                    // Interactive mode accepts only a sale with trans_type "1". A query or another
                    // transaction type is refused before any connection is made.
                    if (request.Command != "payment" ||
                        root.GetProperty("biz_data").GetProperty("trans_type").GetString() != "1")
                        throw new InvalidDataException();
                }
                reply = await ExecuteAsync(request);
            }
        }
        catch
        {
            // Any failure before dispatch is reported as NotSent. Once dispatched is set, an
            // exception here (even one raised before the reply arrives) must tell the parent to
            // query, because the terminal may already be charging.
            reply = new(dispatched ? CodePayDelivery.Unconfirmed : CodePayDelivery.NotSent,
                dispatched
                    ? "CodePay host stopped after dispatch. Query the original payment."
                    : "CodePay host could not prepare the request.");
        }
        // Written on every path through Main, including failures, so the parent always receives
        // exactly one result line in this mode.
        await Console.Out.WriteLineAsync("GALAXY_CODEPAY_RESULT:" +
            JsonSerializer.Serialize(reply));
        await Console.Out.FlushAsync();
        // Runs after the result is flushed, so a slow or failing teardown never delays or replaces
        // the reply.
        Disconnect();
        return 0;
    }

    /// <summary>Loads only the adjacent, hash-pinned native SDK and verifies
    /// physical USB attachment without sending a payment or changing terminal
    /// settings. The SDK does not identify whether valid CodePay credentials are
    /// also configured.</summary>
    static async Task<int> DetectUsbAsync()
    {
        CodePayUsbDetection result;
        try
        {
            // Always uses the USB transport, so the status and disconnect exports bound are the
            // USB ones.
            sdk = new NativeSdk(true);
            if (sdk.Initialize() != 0)
                throw new IOException();
            // Asynchronous continuations keep the awaiting code off the native thread that raises
            // the callback.
            var connected = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            connectionCallbacks = new NativeSdk.ConnectionCallbacks
            {
                Connected = () => connected.TrySetResult(true),
                Disconnected = () => connected.TrySetResult(false),
                Error = (_, _) => connected.TrySetResult(false)
            };
            if (sdk.ConnectUsb(ref connectionCallbacks) != 0)
                throw new IOException();
            // Covers a connection that completes during ConnectUsb without a callback, so
            // detection need not wait out the 6 seconds.
            if (sdk.IsConnected() == 1)
                connected.TrySetResult(true);
            // Success needs a true callback result within 6 seconds and a second status check that
            // still reports 1. A Disconnected or Error callback that fires first settles the task
            // as false.
            result = await connected.Task.WaitAsync(TimeSpan.FromSeconds(6)) &&
                     sdk.IsConnected() == 1
                ? new(true, "CodePay USB connection detected. Payment configuration has not been verified.")
                : new(false, "No active CodePay USB connection. Check power, data cable, ECR Hub and Qualcomm USB driver.");
        }
        catch
        {
            // Covers any hash, load, initialization or timeout failure with one message.
            result = new(false, "CodePay USB was not detected. Check power, data cable, ECR Hub, SDK and Qualcomm USB driver.");
        }
        await Console.Out.WriteLineAsync("GALAXY_CODEPAY_USB:" +
            JsonSerializer.Serialize(result));
        await Console.Out.FlushAsync();
        Disconnect();
        return 0;
    }

    /// <summary>
    /// Called once at the end of every mode, after its output line is flushed.
    /// </summary>
    static void Disconnect()
    {
        try { sdk?.Disconnect(); } catch { /* transport may already be gone */ }
        // Callback and SDK objects must outlive the native connection, so keep
        // explicit roots to the end.
        GC.KeepAlive(connectionCallbacks);
        GC.KeepAlive(identityCallbacks);
        GC.KeepAlive(transactionCallbacks);
        GC.KeepAlive(sdk);
    }

    /// <summary>
    /// Every return before dispatched is set reports NotSent. After that point the result is either
    /// the validated terminal reply or Unconfirmed.
    /// </summary>
    static async Task<CodePayHostReply> ExecuteAsync(CodePayHostRequest request)
    {
        CodePayTerminalSettings route;
        try
        {
            // Any resolution failure returns NotSent before the library is even loaded.
            route = await CodePayLanDiscovery.ResolveAsync(request.Settings);
        }
        catch
        {
            return new(CodePayDelivery.NotSent,
                "CodePay SN could not be located uniquely. Check ECR Hub, SN and local network; no payment was sent.");
        }

        // The transport is chosen from the requested settings, while Connect below uses the
        // resolved route's address and port.
        sdk = new NativeSdk(request.Settings.Communication == "USB");
        if (sdk.Initialize() != 0)
            return new(CodePayDelivery.NotSent,
                "CodePay SDK initialization failed.");

        var connected = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var completed = new TaskCompletionSource<CodePayHostReply>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        connectionCallbacks = new NativeSdk.ConnectionCallbacks
        {
            Connected = () => connected.TrySetResult(true),
            Disconnected = () =>
            {
                connected.TrySetResult(false);
                // Before dispatch, a drop only fails the connect wait. After dispatch it settles
                // the request as Unconfirmed, because the terminal may already be charging.
                if (dispatched) completed.TrySetResult(new(CodePayDelivery.Unconfirmed,
                    "CodePay connection interrupted. Query the original payment."));
            },
            Error = (_, _) =>
            {
                connected.TrySetResult(false);
                if (dispatched) completed.TrySetResult(new(CodePayDelivery.Unconfirmed,
                    "CodePay connection interrupted. Query the original payment."));
            }
        };
        var connectResult = sdk.Connect(route, ref connectionCallbacks);
        if (connectResult != 0)
            return new(CodePayDelivery.NotSent,
                $"CodePay connection was not established ({connectResult:X8}).");
        // Some vendor builds complete a connection synchronously and may not
        // invoke the managed callback. Treat the status probe as the same
        // non-dispatched connection result rather than waiting out the timeout.
        if (sdk.IsConnected() == 1) connected.TrySetResult(true);
        try
        {
            // A false result, from Disconnected or Error before connecting, and a timeout both
            // return NotSent. For example, with ConnectionTimeoutSeconds 5 and no callback or
            // status, WaitAsync throws after 5 seconds.
            if (!await connected.Task.WaitAsync(TimeSpan.FromSeconds(
                request.Settings.ConnectionTimeoutSeconds)))
                return new(CodePayDelivery.NotSent,
                    "CodePay connection timed out before payment dispatch.");
        }
        catch (TimeoutException)
        {
            return new(CodePayDelivery.NotSent,
                "CodePay connection timed out before payment dispatch.");
        }

        var verifiedSerial = "";
        // A using declaration keeps the document alive for the rest of the method, because bizData
        // and later reads depend on it remaining undisposed.
        using var originalRequest = JsonDocument.Parse(request.RequestJson);
        var bizData = originalRequest.RootElement.GetProperty("biz_data");
        // A missing merchant_order_no throws here. Main then reports NotSent because dispatched is
        // still false.
        var originalReference = bizData.GetProperty("merchant_order_no").GetString()!;
        if (request.Command == "payment")
        {
            bizData.GetProperty("trans_type").GetString();
        }
        // The gate is bound to this sale's merchant order number, which later cancel lines must
        // match.
        var cancellation = new CodePayCancelGate(originalReference);
        // Identity is checked only for TCP routes that carry a configured serial. USB and
        // serial-less routes skip straight to dispatch.
        if (route.Communication == "TCP" && route.SerialNumber.Length > 0)
        {
            var identity = new TaskCompletionSource<string>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            identityCallbacks = new NativeSdk.TransactionCallbacks
            {
                Success = json =>
                {
                    try { identity.TrySetResult(CodePayWireProtocol.ReadIdentity(json)); }
                    catch { identity.TrySetResult(""); }
                },
                Error = (_, _) => identity.TrySetResult("")
            };
            // A nonspending info request that reuses the machine name as its merchant_order_no.
            var query = JsonSerializer.Serialize(new
            {
                topic = "ecrhub.getInfo",
                biz_data = new { merchant_order_no = Environment.MachineName }
            });
            if (sdk.Identify(query, 5, ref identityCallbacks) != 0)
                return new(CodePayDelivery.NotSent,
                    "CodePay identity request failed; no payment was sent.");
            try
            {
                // The Error callback, a parse failure and a timeout all yield an empty serial.
                // Because route.SerialNumber is non-empty here, the ordinal comparison below then
                // always fails.
                var serial = await identity.Task.WaitAsync(TimeSpan.FromSeconds(6));
                verifiedSerial = serial;
            }
            catch (TimeoutException)
            {
                verifiedSerial = "";
            }
            // An exact ordinal match is required, so a serial that differs only in letter case is
            // refused and nothing is dispatched.
            if (!string.Equals(verifiedSerial, route.SerialNumber, StringComparison.Ordinal))
                return new(CodePayDelivery.NotSent,
                    "CodePay connected SN does not match or could not be verified; no payment was sent.");
        }

        // Installed before dispatch, so a callback arriving during Transact already has a handler.
        transactionCallbacks = new NativeSdk.TransactionCallbacks
        {
            Success = json =>
            {
                try
                {
                    // A duplicated or mismatched callback must not be able to
                    // settle a different request by merchant order alone.
                    var reply = CodePayWireProtocol.ReadBoundReply(
                        json, request.RequestJson, verifiedSerial);
                    // An unmatched callback is ignored and leaves the request pending, to be
                    // settled by a matching callback or by the timeout.
                    if (reply is null) return;
                    // Closes the gate before settling, so a cancel line read afterwards is
                    // refused.
                    cancellation.Complete();
                    completed.TrySetResult(reply);
                }
                catch
                {
                    completed.TrySetResult(new(CodePayDelivery.Unconfirmed,
                        "CodePay response could not be validated. Query the original payment."));
                }
            },
            Error = (code, _) => completed.TrySetResult(new(CodePayDelivery.Unconfirmed,
                $"CodePay SDK communication result {code:X8}. Query the original payment."))
        };
        // Set before the call, not after. If the process stops during Transact, the parent is then
        // still told to query instead of being told nothing was sent.
        dispatched = true;
        // Transact picks the query export for "query" and the payment export otherwise.
        var transactResult = sdk.Transact(request.Command, request.RequestJson,
            request.Settings.ResponseTimeoutSeconds, ref transactionCallbacks);
        // A nonzero dispatch result settles the request at once, so the wait below returns
        // immediately.
        if (transactResult != 0)
            completed.TrySetResult(new(CodePayDelivery.Unconfirmed,
                $"CodePay dispatch result {transactResult:X8}. Query the original payment."));
        // Only a real payment (not a query) gets the visible cancel button.
        if (interactivePayment && transactResult == 0 && !completed.Task.IsCompleted &&
            cancellation.Ready())
        {
            // Tells the parent the sale is pending before the reader starts, so a cancel offer
            // always follows an accepted dispatch.
            WriteControl(originalReference, "pending");
            // Fire-and-forget: ReadCancellationAsync catches its own failures, and it stops acting
            // once the completed task settles.
            _ = Task.Run(() => ReadCancellationAsync(
                request.Settings, cancellation, completed.Task));
        }
        try
        {
            // Waits 5 seconds past the timeout given to the SDK. For example,
            // ResponseTimeoutSeconds 120 waits up to 125 seconds before reporting Unconfirmed.
            return await completed.Task.WaitAsync(TimeSpan.FromSeconds(
                request.Settings.ResponseTimeoutSeconds + 5));
        }
        catch (TimeoutException)
        {
            return new(CodePayDelivery.Unconfirmed,
                "CodePay response timed out. Query the original payment.");
        }
        finally
        {
            // Discard any cancel still waiting on stdin; this request is over.
            cancellation.Complete();
        }
    }

    /// <summary>
    /// Reads until end of input, allowing up to limit characters. With limit 32768, an input of
    /// exactly 32768 characters returns after one more read of 0. At 32769 characters the loop ends
    /// and the read throws.
    /// </summary>
    static async Task<string> ReadBoundedAsync(TextReader reader, int limit)
    {
        var buffer = new char[limit + 1];
        var length = 0;
        while (length <= limit)
        {
            // Each read fills the unused tail of the buffer, which is always at least one
            // character long while the loop runs.
            var count = await reader.ReadAsync(buffer.AsMemory(length));
            if (count == 0) return new string(buffer, 0, length);
            length += count;
        }
        throw new InvalidDataException();
    }

    /// <summary>Reads nonterminal transport and identity state without sending
    /// a payment or changing terminal configuration. Exactly one CodePay line is
    /// emitted on stdout for OblaRo, even when validation or SDK loading fails.</summary>
    static async Task<int> DetectLanAsync()
    {
        CodePayLanProbeResult result;
        try
        {
            // The probe request is capped at 2048 characters and read to end of input.
            var request = JsonSerializer.Deserialize<CodePayLanProbeRequest>(
                await ReadBoundedAsync(Console.In, 2048)) ??
                throw new InvalidDataException();
            request.Validate();
            result = await ProbeLanIdentityAsync(request);
        }
        catch
        {
            // Reports neither opened nor confirmed, with empty address, port 0 and empty serial,
            // whatever failed.
            result = new(false, false,
                "CodePay LAN test could not start. Check the serial number, IP, port and installed SDK. No payment was sent.",
                "", 0, "");
        }
        // Emits exactly one LAN result line, then disconnects.
        await Console.Out.WriteLineAsync("GALAXY_CODEPAY_LAN:" +
            JsonSerializer.Serialize(result));
        await Console.Out.FlushAsync();
        Disconnect();
        return 0;
    }

    /// <summary>Verifies the physical terminal SN before enabling payment
    /// routing. GetInfo is a nonspending probe; a connection alone cannot prove
    /// which device owns the configured IP and port.</summary>
    static async Task<CodePayLanProbeResult> ProbeLanIdentityAsync(
        CodePayLanProbeRequest request)
    {
        // Builds a TCP route from the probe's address, port and serial, with the remaining fields
        // left empty or fixed, so the same resolver and Connect path as payments can be used.
        var route = new CodePayTerminalSettings("", "", "TCP",
            request.Address, request.Port, "", request.SerialNumber, 5, 120);
        try
        {
            route = await CodePayLanDiscovery.ResolveAsync(route);
        }
        catch
        {
            return new(false, false,
                "CodePay SN could not be located uniquely. Check ECR Hub, SN and the local network. No payment was sent.",
                "", 0, "");
        }
        // The probe always uses the LAN transport, so the LAN status and disconnect exports are
        // bound.
        sdk = new NativeSdk(false);
        if (sdk.Initialize() != 0)
            return new(false, false,
                "CodePay SDK initialization failed. No payment was sent.", "", 0, "");
        var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        connectionCallbacks = new NativeSdk.ConnectionCallbacks
        {
            Connected = () => connected.TrySetResult(true),
            Disconnected = () => connected.TrySetResult(false),
            Error = (_, _) => connected.TrySetResult(false)
        };
        // Every unconfirmed outcome reuses the resolved address and port, with an empty serial and
        // the no-payment notice appended.
        CodePayLanProbeResult NotConfirmed(bool opened, string message) =>
            new(opened, false, message + " No payment was sent.", route.Address, route.Port, "");
        var endpoint = route.Address + ":" + route.Port;
        var result = sdk.Connect(route, ref connectionCallbacks);
        if (result != 0)
            return NotConfirmed(false,
                $"CodePay connection failed at {endpoint} ({result:X8}).");
        // Covers a connection that completes synchronously without a callback.
        if (sdk.IsConnected() == 1) connected.TrySetResult(true);
        try
        {
            // A fixed 5-second wait. A Disconnected or Error callback before connecting gives
            // false, and no callback gives a timeout.
            if (!await connected.Task.WaitAsync(TimeSpan.FromSeconds(5)))
                return NotConfirmed(false,
                    $"CodePay did not connect at {endpoint}. Check ECR Hub LAN mode.");
        }
        catch (TimeoutException)
        {
            return NotConfirmed(false,
                $"CodePay connection timed out at {endpoint}. Check ECR Hub LAN mode and its displayed port.");
        }
        var identity = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        identityCallbacks = new NativeSdk.TransactionCallbacks
        {
            Success = json =>
            {
                try { identity.TrySetResult(CodePayWireProtocol.ReadIdentity(json)); }
                catch { identity.TrySetResult(""); }
            },
            Error = (_, _) => identity.TrySetResult("")
        };
        var request2 = JsonSerializer.Serialize(new
        {
            topic = "ecrhub.getInfo",
            biz_data = new { merchant_order_no = Environment.MachineName }
        });
        // From here on, opened is reported as true because the transport connected even if
        // identity fails.
        if (sdk.Identify(request2, 5, ref identityCallbacks) != 0)
            return NotConfirmed(true, $"CodePay connected at {endpoint}, but the terminal identity request failed.");
        string detected;
        // The Error callback and a parse failure yield an empty string, which fails the comparison
        // below.
        try { detected = await identity.Task.WaitAsync(TimeSpan.FromSeconds(6)); }
        catch (TimeoutException)
        {
            return NotConfirmed(true,
                $"CodePay connected at {endpoint}, but ECR Hub did not confirm its identity.");
        }
        // Confirms only on an exact ordinal match with the requested serial. An empty detected
        // serial and a mismatch get different messages.
        return string.Equals(detected, request.SerialNumber, StringComparison.Ordinal)
            ? new(true, true, $"CodePay confirmed at {endpoint} · SN {detected}. No payment was sent. Press Save / Send to keep these values.", route.Address, route.Port, detected)
            : NotConfirmed(true,
                detected.Length == 0
                    ? "CodePay connected, but its identity response could not be verified."
                    : "The connected CodePay SN does not match the configured SN. Settings were not changed.");
    }
}

// Minimal wrapper for WiseSdk_EcrHost_Payment_X86/X64.dll exports.
sealed class NativeSdk
{
    /// <summary>
    /// Export signatures use StdCall. Delegates declared with CharSet.Ansi marshal their string
    /// arguments as ANSI text.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate uint Init(int type);
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    delegate uint LanConnect(string address, int port, int seconds, ref ConnectionCallbacks callback);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate uint UsbConnect(ref ConnectionCallbacks callback);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int Status();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate uint End();
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    delegate uint Transaction(string json, int seconds, ref TransactionCallbacks callback);
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    delegate uint CancelTransaction(string json, int seconds);
    /// <summary>
    /// Public because they are field types of the public callback structs handed to native code.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void Connected();
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public delegate void Success(string json);
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public delegate void Error(int code, string message);

    /// <summary>
    /// Handle of the loaded module, used only to look up exports in Load.
    /// </summary>
    readonly nint library;
    /// <summary>
    /// Selects the init argument, the Connect path, and which status and disconnect exports are
    /// bound.
    /// </summary>
    readonly bool usb;
    readonly Init init;
    readonly LanConnect lanConnect;
    readonly UsbConnect usbConnect;
    readonly Status status;
    readonly End end;
    readonly Transaction identify;
    readonly Transaction payment;
    readonly Transaction query;
    readonly CancelTransaction cancel;

    /// <summary>
    /// Hash-checks the library file before loading it and binds every export up front, so a missing
    /// export throws here rather than mid-payment.
    /// </summary>
    public NativeSdk(bool usb)
    {
        this.usb = usb;
        // Only X86 and X64 processes are supported. Each architecture has its own file name and
        // pinned SHA-256 hex string.
        var (file, sha256) = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X86 => ("WiseSdk_EcrHost_Payment_X86.dll",
                "4C7CA14D287DCCE73E7B26998A23BB4DBA1A7F211D98EE14D687E81FD9DA4EFD"),
            Architecture.X64 => ("WiseSdk_EcrHost_Payment_X64.dll",
                "E63A8C5476CBC17841A43D673E22D56232301177D772322BC042C77537C0F7B8"),
            _ => throw new PlatformNotSupportedException()
        };
        // Loads only from the application's base directory, never through a search path.
        var path = Path.Combine(AppContext.BaseDirectory, file);
        // Convert.ToHexString produces uppercase hex, matching the constants' case exactly. Any
        // byte difference throws before NativeLibrary.Load runs.
        using (var stream = File.OpenRead(path))
            if (Convert.ToHexString(SHA256.HashData(stream)) != sha256)
                throw new InvalidDataException();
        library = NativeLibrary.Load(path);
        init = Load<Init>("ECR_Init");
        lanConnect = Load<LanConnect>("ECRLAN_Connect");
        usbConnect = Load<UsbConnect>("ECRUSB_Connect");
        // Status and disconnect exports depend on the transport, while init, connect, transaction
        // and cancel exports are shared.
        status = Load<Status>(usb ? "ECRUSB_isConnected" : "ECRLAN_isConnected");
        end = Load<End>(usb ? "ECRUSB_Disconnect" : "ECRLAN_Disconnect");
        payment = Load<Transaction>("ECR_DoTransaction");
        query = Load<Transaction>("ECR_QueryTransaction");
        identify = Load<Transaction>("ECR_GetTerminalInfo");
        cancel = Load<CancelTransaction>("ECR_CancelTransaction");
    }

    /// <summary>
    /// GetExport throws when the name is not exported, which surfaces from the constructor.
    /// </summary>
    T Load<T>(string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));

    /// <summary>
    /// Passes 1 for USB and 2 otherwise. The result is 0 on success, as callers check.
    /// </summary>
    public uint Initialize() => init(usb ? 1 : 2);

    /// <summary>
    /// USB ignores the settings. LAN passes address, port and ConnectionTimeoutSeconds.
    /// </summary>
    public uint Connect(CodePayTerminalSettings settings,
        ref ConnectionCallbacks callback) => usb
        ? usbConnect(ref callback)
        : lanConnect(settings.Address, settings.Port,
            settings.ConnectionTimeoutSeconds, ref callback);

    /// <summary>
    /// Callers treat 1 as connected, and anything else as not connected.
    /// </summary>
    public int IsConnected() => status();

    /// <summary>
    /// Connects over USB whatever transport flag was given, and is used only by USB detection.
    /// </summary>
    public uint ConnectUsb(ref ConnectionCallbacks callback) =>
        usbConnect(ref callback);

    public uint Identify(string json, int seconds,
        ref TransactionCallbacks callback) => identify(json, seconds, ref callback);

    public uint Transact(string command, string json, int seconds,
        ref TransactionCallbacks callback) =>
        (command == "query" ? query : payment)(json, seconds, ref callback);

    /// <summary>
    /// Fire-and-wait with no callbacks. A return of 0 is treated by the caller as "sent".
    /// </summary>
    public uint CancelPending(string json, int seconds) => cancel(json, seconds);

    public void Disconnect() => end();

    /// <summary>
    /// Passed by ref to native code, so field order defines the layout it reads. Each delegate
    /// field is marshaled as a function pointer.
    /// </summary>
    public struct ConnectionCallbacks
    {
        public Connected Connected;
        public Connected Disconnected;
        public Error Error;
    }

    /// <summary>
    /// Shared by identity and transaction calls. Field order must stay Success then Error.
    /// </summary>
    public struct TransactionCallbacks
    {
        public Success Success;
        public Error Error;
    }
}
