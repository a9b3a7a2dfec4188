/*
 * Runs a device connection test in a child process of the current executable and hands back that
 * process's verdict. RunAsync writes the request as JSON into a fresh temp folder and starts the
 * executable with "--station-device-probe" and the request and result paths. It waits under a time
 * limit, reads the result JSON back, then kills and disposes the child and deletes the folder.
 * RunHeadless is the child side: it reads the request and runs either a health read or a probe for
 * the requested device kind (serial scale, printer, pinpad or customer display). It writes
 * whatever result or failure message it gets to the result file, so the two sides communicate only
 * through these files and the exit of the child.
 */
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Devices;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Text.Json;

namespace OblaRo.App;

internal static class StationDeviceProbeWorker
{
    /// <summary>
    /// Runs on the thread pool and never returns the caller's cancellation as a result. A caller
    /// cancel surfaces as the original OperationCanceledException, while the probe's own time limit
    /// becomes a failed result.
    /// </summary>
    internal static async Task<StationDeviceProbeResult> RunAsync(StationDeviceProbeRequest request, CancellationToken cancellation)
    {
        return await Task.Run(async () =>
        {
            // A new GUID per call gives each test its own folder, so concurrent tests never read
            // each other's files.
            var folder = Path.Combine(Path.GetTempPath(), "OblaRo-device-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var input = Path.Combine(folder, "request.json");
            var output = Path.Combine(folder, "result.json");
            Process? child = null;
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // Parent deadlines are 3 s for a health read and 50 s otherwise. They sit just above
            // the child's own timers (4 s, or 44 s cancellation and 48 s forced exit), so a child
            // normally reports its own timeout before the parent gives up.
            linked.CancelAfter(TimeSpan.FromSeconds(request.HealthOnly ? 3 : 50));
            Exception? terminalFailure = null;
            var succeeded = false;
            StationDeviceProbeResult? result = null;
            try
            {
                // The request write uses only the caller's token, so a parent timeout cannot
                // interrupt it before the child exists.
                await File.WriteAllTextAsync(input, JsonSerializer.Serialize(request), cancellation);
                var start = new ProcessStartInfo(Environment.ProcessPath!)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = AppContext.BaseDirectory
                };
                foreach (var argument in new[] { "--station-device-probe", input, output }) start.ArgumentList.Add(argument);
                linked.Token.ThrowIfCancellationRequested();
                child = Process.Start(start) ?? throw new IOException("The device test could not start.");
                // Lowering priority is best effort. The setter can throw if the child has already
                // exited, and that must not fail the test.
                try { child.PriorityClass = ProcessPriorityClass.BelowNormal; }
                catch (Exception) { }
                // When the deadline or the caller cancels, the whole process tree is killed so the
                // wait below returns and no child keeps a device port open.
                using var registration = linked.Token.Register(() =>
                {
                    try { if (!child.HasExited) child.Kill(true); } catch (Exception) { }
                });
                try
                {
                    await child.WaitForExitAsync(linked.Token);
                    // A missing result file means the child exited without writing one, for
                    // example through its 48 s forced exit with code 124.
                    if (!File.Exists(output))
                        throw new IOException("The device test ended without a response. Check the device and try again.");
                    result = JsonSerializer.Deserialize<StationDeviceProbeResult>(await File.ReadAllTextAsync(output, cancellation)) ??
                        throw new IOException("The device test returned an incomplete result.");
                }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
                {
                    // The filter sends only the linked timeout here; a caller cancel falls through
                    // to the outer catch and is rethrown after cleanup.
                    result = new StationDeviceProbeResult(false, "The device did not complete the test in time. The test connection has been released; sales remain available.");
                }
                succeeded = true;
            }
            catch (Exception failure)
            {
                // Captured rather than thrown so that the child and the temp files are cleaned up
                // first.
                terminalFailure = failure;
            }
            if (child is not null)
            {
                try
                {
                    // The child can still be running after a failure in the try block, so it is
                    // killed here and given at most 2 s to exit. A timeout from that wait is
                    // swallowed, and the child is disposed in every case.
                    if (!child.HasExited) child.Kill(true);
                    await child.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(2));
                }
                catch (Exception) { }
                finally { child.Dispose(); }
            }
            // Recursive delete also removes anything the child created under the folder, such as
            // the customer display's working folder.
            try { File.Delete(input); File.Delete(output); Directory.Delete(folder, true); }
            catch (Exception) { }
            // ExceptionDispatchInfo rethrows the captured exception with its original stack trace.
            if (terminalFailure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(terminalFailure).Throw();
            if (succeeded) return result!;
            throw new InvalidOperationException("The device test ended unexpectedly.");
        }, cancellation);
    }

    /// <summary>
    /// Child-process entry. Every outcome, including timeouts and exceptions, is turned into a
    /// result and written to the output file, so the parent sees a message rather than a missing
    /// file.
    /// </summary>
    internal static void RunHeadless(string input, string output)
    {
        // Hard stop: if a probe hangs past 48 s (4 s for a health read, see below), the process
        // exits with code 124 without writing a result.
        using var timeout = new Timer(_ => Environment.Exit(124), null, TimeSpan.FromSeconds(48), Timeout.InfiniteTimeSpan);
        StationDeviceProbeResult result;
        try
        {
            // Requests larger than 32768 bytes are rejected before they are parsed.
            if (new FileInfo(input).Length > 32768) throw new IOException("Invalid device test request.");
            var request = JsonSerializer.Deserialize<StationDeviceProbeRequest>(File.ReadAllText(input))
                ?? throw new IOException("Missing device test request.");
            if (request.HealthOnly) timeout.Change(TimeSpan.FromSeconds(4), Timeout.InfiniteTimeSpan);
            // Probes observe this 44 s token, which ends before the 48 s forced exit, so a
            // cooperative timeout still gets reported.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(44));
            // The output file's directory is the temp folder created by RunAsync, so probes that
            // need scratch space work inside it and it is cleaned up with it.
            result = (request.HealthOnly
                ? StartupPeripheralProbe.ReadAsync(request, cancellation.Token)
                : ProbeAsync(request, Path.GetDirectoryName(output)!, cancellation.Token)).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            // A timeout becomes a failed result with a fixed message; any other exception's
            // message is passed through as the failure text.
            result = new StationDeviceProbeResult(false, "Device test timed out. Check the connection and try again.");
        }
        catch (Exception failure)
        {
            result = new StationDeviceProbeResult(false, failure.Message);
        }
        File.WriteAllText(output, JsonSerializer.Serialize(result));
    }

    /// <summary>
    /// Dispatches on the device kind. Only the serial and display probes receive the working
    /// folder; an unsupported kind throws and becomes a failed result in RunHeadless.
    /// </summary>
    private static Task<StationDeviceProbeResult> ProbeAsync(StationDeviceProbeRequest request, string folder, CancellationToken ct) => request.Kind switch
    {
        StationDeviceKind.Scale or StationDeviceKind.Scale => Task.FromResult(Serial(request, ct)),
        StationDeviceKind.Printer => Printer(request, ct),
        StationDeviceKind.Pinpad => Pinpad(request, ct),
        StationDeviceKind.CustomerDisplay => Display(request, folder, ct),
        _ => throw new ArgumentException("Choose a supported device test."),
    };

    /// <summary>
    /// Tries each free serial port in turn with the configured line settings, polling if a request
    /// string is set. It returns as soon as three weight readings have arrived and the mailbox
    /// reading passes, or returns the last evaluated reading of a port whose listening window ran
    /// out.
    /// </summary>
    private static StationDeviceProbeResult Serial(StationDeviceProbeRequest request, CancellationToken ct)
    {
        var profile = StationDeviceProbe.SerialProfile(request);
        // Ports listed in ExcludedPorts are passed to CandidatePorts so devices already in use
        // keep their connections.
        var ports = StationDeviceProbe.CandidatePorts(SerialPort.GetPortNames(), profile.Port.PortName, request.ExcludedPorts);
        if (ports.Length == 0)
            return new StationDeviceProbeResult(
                false,
                "No free serial port was found. Active checkout devices keep their connections.");
        StationDeviceProbeResult? observed = null;
        var attempts = new List<string>();
        foreach (var port in ports)
        {
            ct.ThrowIfCancellationRequested();
            // Port names are assumed to be "COM" plus a number and become a zero-based index, e.g.
            // "COM4" gives PortIndex 3.
            var candidate = profile with { Port = profile.Port with { PortIndex = int.Parse(port[3..], System.Globalization.CultureInfo.InvariantCulture) - 1 } };
            try
            {
                // StopCode 0 maps to one stop bit, 1 to one and a half, and any other value to
                // two. FlowCode 72 selects RTS/CTS handshaking, 83 selects XON/XOFF, and anything
                // else selects none.
                using var serial = new SerialPort(port, candidate.Port.BaudRate, (Parity)candidate.Port.ParityCode, candidate.Port.DataBits,
                        candidate.Port.StopCode == 0 ? StopBits.One : candidate.Port.StopCode == 1 ? StopBits.OnePointFive : StopBits.Two)
                    {
                        Handshake = candidate.FlowCode switch
                        {
                            72 => Handshake.RequestToSend,
                            83 => Handshake.XOnXOff,
                            _ => Handshake.None
                        },
                        DtrEnable = true,
                        ReadTimeout = 100,
                        WriteTimeout = 350
                    };
                // SerialPort refuses to set RtsEnable while RTS handshaking is active, so RTS is
                // raised manually only for the other modes.
                if (serial.Handshake != Handshake.RequestToSend) serial.RtsEnable = true;
                serial.Open();
                var decoder = new PosSerialDecoder(candidate);
                var mailbox = new PosSerialWeightMailbox(false);
                var sw = Stopwatch.StartNew();
                // Each port gets a 1.5 s listening window at first; see the extension to 10 s
                // below.
                var limit = 1500L;
                long nextPoll = 0;
                var sawProtocolTraffic = false;
                var completeProcessedReadings = 0;
                var buffer = new byte[512];
                while (sw.ElapsedMilliseconds < limit)
                {
                    ct.ThrowIfCancellationRequested();
                    // Writes the poll string at most once every PollIntervalMilliseconds. A write
                    // timeout here is outside the inner catch, so it abandons this port and is
                    // recorded as an attempt.
                    if (sw.ElapsedMilliseconds >= nextPoll && candidate.Request.Length != 0)
                    {
                        var poll = Encoding.Latin1.GetBytes(candidate.Request);
                        serial.Write(poll, 0, poll.Length);
                        nextPoll = sw.ElapsedMilliseconds + candidate.PollIntervalMilliseconds;
                    }
                    try
                    {
                        // The 100 ms ReadTimeout throws a TimeoutException when nothing arrives,
                        // which the inner catch swallows so the loop keeps polling.
                        var bytes = serial.Read(buffer, 0, buffer.Length);
                        if (bytes == 0)
                        {
                            // A zero-byte read sleeps 10 ms, waking early on cancellation, instead
                            // of spinning.
                            ct.WaitHandle.WaitOne(10);
                            continue;
                        }
                        foreach (var evidence in decoder.Feed(buffer.AsSpan(0, bytes)))
                        {
                            // Reset events only prove that the device speaks the protocol. They
                            // are not passed to the mailbox and do not count as readings.
                            if (evidence.Kind == PosSerialEventKind.Reset)
                                sawProtocolTraffic = true;
                            else
                            {
                                mailbox.Receive(evidence, DateTimeOffset.UtcNow);
                                if (evidence.Kind == PosSerialEventKind.Weight)
                                    completeProcessedReadings++;
                            }
                        }
                        // A null reading means no complete value yet, so the loop keeps reading
                        // without re-evaluating.
                        var reading = mailbox.Read();
                        if (reading is null) continue;
                        observed = StationDeviceProbe.SerialResult(
                            candidate,
                            reading,
                            sawProtocolTraffic,
                            DateTimeOffset.UtcNow);
                        // Requiring three weight events avoids accepting a single stray frame. For
                        // example, a passing reading after the second weight keeps listening until
                        // the third.
                        if (observed.Passed && completeProcessedReadings >= 3)
                            return observed;
                        // Once a scale has produced any weight, the window grows from 1.5 s to 10
                        // s so it has time to reach three readings.
                        if (candidate.Role == PosSerialRole.Scale && completeProcessedReadings > 0) limit = 10000;
                    }
                    catch (TimeoutException)
                    {
                    }
                }
                // A port that produced any evaluated reading ends the search with that result,
                // even a failing one, instead of trying the remaining ports.
                if (observed is not null) return observed;
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidOperationException or TimeoutException)
            {
                // Only I/O, access, state and timeout errors move on to the next port; the first
                // two of these messages are appended to the final failure text.
                attempts.Add($"{port}: {failure.Message}");
            }
        }
        return new StationDeviceProbeResult(
            false,
            "No matching protocol response on " + string.Join(", ", ports) +
            ". Check power, cable and device communication settings. " + string.Join(" ", attempts.Take(2)));
    }

    /// <summary>
    /// Serial printers only get a presence check and never pass. Windows queues pass only when the
    /// queue health tone is Good, and the returned values describe the settings that matched.
    /// </summary>
    private static async Task<StationDeviceProbeResult> Printer(StationDeviceProbeRequest request, CancellationToken ct)
    {
        var settings = request.Settings;
        if (settings.Number("VPORT") == 1)
        {
            // P_PORT is zero-based, so P_PORT 0 is checked as COM1.
            var port = "COM" + (settings.Number("P_PORT") + 1);
            var present = SerialPort.GetPortNames().Contains(port, StringComparer.OrdinalIgnoreCase);
            return new StationDeviceProbeResult(false,
                present ? port + " is present. This printer protocol does not provide a read-only identity test; physical printing was not tested."
                : port + " was not found. Check the serial printer connection.");
        }
        SeikoUsbPrinter.Queue queue;
        if (settings.Number("PRINTER") == 2)
        {
            queue = SeikoUsbPrinter.Resolve(settings.Text("PRINTERNAME"), false, false);
        }
        else
        {
            var queues = SeikoUsbPrinter.Queues();
            queue = queues.FirstOrDefault(q =>
                q.Name.Equals(settings.Text("PRINTERNAME"), StringComparison.OrdinalIgnoreCase));
            // With no printer name configured and no name match, a queue is picked automatically
            // only when exactly one queue's port starts with "USB".
            if (queue is null && settings.Text("PRINTERNAME").Length == 0)
            {
                var usbQueues = queues.Where(q => q.Port.StartsWith("USB", StringComparison.OrdinalIgnoreCase)).ToArray();
                if (usbQueues.Length == 1) queue = usbQueues[0];
            }
            if (queue is null) return new StationDeviceProbeResult(false,
                "Select the Windows printer name to test. Available queues: " + string.Join(", ", queues.Select(q => q.Name)));
        }
        ct.ThrowIfCancellationRequested();
        // Only queue and connection health are read; nothing is printed.
        var health = await StationPrinterHealth.ReadAsync(new StationPrinter(queue.Name, 0, 0));
        var passed = health.Tone == StationHealthTone.Good;
        // Settings to save are offered only on a pass. PRINTER is set to 2 when the queue uses the
        // native driver.
        var values = passed ? new Dictionary<string, string> { ["PRINTERNAME"] = queue.Name, ["VPORT"] = "0" } : null;
        if (values is not null && queue.NativeDriver) values["PRINTER"] = "2";
        return new StationDeviceProbeResult(passed,
            queue.Name + " · " + queue.Port + " · " + health.Text + ". " + health.Detail
            + " This checks the connection and Windows queue; no paper or drawer command was sent.",
            values);
    }

    /// <summary>
    /// Identifies a pinpad without sending a payment, accepting it only when the reported serial
    /// number equals the configured one. Serial setups scan free COM ports; network setups resolve
    /// the terminal's address first.
    /// </summary>
    private static async Task<StationDeviceProbeResult> Pinpad(StationDeviceProbeRequest request, CancellationToken ct)
    {
        var probeSettings = request.Settings.JalreraSettings();
        if (probeSettings.SerialNumber.Length == 0)
            return new StationDeviceProbeResult(false, "Enter the serial number printed on the pinpad, then Find & Test. No payment is sent.");
        // The serial number goes through the settings validation before any device is contacted.
        StationDeviceSettings.ValidateValue("SNPAX", probeSettings.SerialNumber);
        if (probeSettings.Communication == "UART")
        {
            if (probeSettings.BaudRate <= 0) return new StationDeviceProbeResult(false, "Enter the pinpad serial baud rate before testing.");
            // Ports in ExcludedPorts are skipped. Each remaining port gets a 1 s client timeout,
            // and errors on one port move to the next unless the test was cancelled.
            foreach (var port in StationDeviceProbe.CandidatePorts(SerialPort.GetPortNames(), probeSettings.SerialPort, request.ExcludedPorts))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    using var client = new JalreraTerminalClient(probeSettings with { SerialPort = port, TimeoutMilliseconds = 1000 });
                    var found = client.Identify(port);
                    // Only a matching serial number counts; a different pinpad on the port is
                    // ignored and the scan continues.
                    if (found?.SerialNumber == probeSettings.SerialNumber)
                        return new StationDeviceProbeResult(true, found.Model + " · Serial " + found.SerialNumber + " · " + port + " · Identity confirmed. No payment sent.",
                            new Dictionary<string, string> { ["SERIALPORT"] = port });
                }
                catch (Exception) { ct.ThrowIfCancellationRequested(); }
            }
            return new StationDeviceProbeResult(false, "No pinpad with the configured serial number responded on the available COM ports.");
        }
        // Network ports outside 1–32767 are rejected before any network access.
        if (probeSettings.Port is < 1 or > 32767)
            return new StationDeviceProbeResult(false, "Enter the pinpad network port (1–32767), usually 10009.");
        var resolved = await JalreraTerminalLocator.ResolveAsync(
            probeSettings,
            null,
            ct);
        using var networkClient = new JalreraTerminalClient(resolved with { TimeoutMilliseconds = 1500 });
        var identity = networkClient.Identify(resolved.Address);
        // A missing or mismatched identity fails without returning values, so the saved address is
        // left alone.
        if (identity is null || identity.SerialNumber != probeSettings.SerialNumber)
            return new StationDeviceProbeResult(false, "The responding pinpad serial does not match this station. No settings were changed.");
        return new StationDeviceProbeResult(true,
            identity.Model + " · Serial " + identity.SerialNumber + " · " + resolved.Address + ":" + resolved.Port +
            " · Identity confirmed. Save / Send to keep this IP. No payment sent.",
            new Dictionary<string, string> { ["IPADDRESS"] = resolved.Address });
    }

    /// <summary>
    /// Sends a test image to the customer display through a helper executable and waits up to 18 s
    /// for it to confirm communication.
    /// </summary>
    private static async Task<StationDeviceProbeResult> Display(
        StationDeviceProbeRequest request,
        string folder,
        CancellationToken ct)
    {
        // Runs only when the printer type is 2 or the display type is 3.
        if (request.Settings.Number("PRINTER") != 2 && request.Settings.Number("DISPLAY") != 3)
            return new StationDeviceProbeResult(false, "Automatic communication testing supports the Seiko DSP-A01. Select Seiko printer type 2 or customer display type 3 first.");
        var executable = Path.Combine(AppContext.BaseDirectory, "Devices", "CustomerDisplay", "OblaRo.CustomerDisplay.exe");
        // The helper's working folder sits inside the probe's temp folder, so RunAsync removes it
        // afterwards.
        var display = new CustomerDisplayClient(executable, Path.Combine(folder, "display"),
            request.Settings.Text("PRINTERNAME"), request.Settings.Number("PRINTER") == 2, storeName: request.Company);
        try
        {
            display.Publish(CustomerDisplayView.GraphicTest(request.Company));
            var deadline = DateTimeOffset.UtcNow.AddSeconds(18);
            while (DateTimeOffset.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                var state = display.State;
                // Success needs the Active state and at least one confirmed image; the state is
                // polled every 100 ms, and a reported error ends the wait at once.
                if (state.State == "Active" && state.Confirmed > 0)
                    return new StationDeviceProbeResult(true, "DSP-A01 · " + state.PrinterName + " · " + state.PrinterPort + " · Test image communication confirmed.",
                        new Dictionary<string, string> { ["DISPLAY"] = "3" });
                if (state.HasError) return new StationDeviceProbeResult(false, state.Detail);
                await Task.Delay(100, ct);
            }
            return new StationDeviceProbeResult(false, "The DSP-A01 did not confirm the test image. " + display.State.Detail);
        }
        finally
        {
            // The helper is stopped on every exit path, and its completion is awaited for at most
            // 3 s.
            display.Stop();
            await display.Completion.WaitAsync(TimeSpan.FromSeconds(3));
        }
    }
}
