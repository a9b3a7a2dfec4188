/*
 * Owns the station's local peripherals for one POS session: serial scanners and scales, the
 * receipt printer, a customer display helper and a customer screen helper on a second monitor.
 * Start wires serial callbacks that forward barcodes and feed a weight mailbox, probes the printer
 * in the background and launches the helper processes, each step catching its own failures so one
 * device cannot stop the others. Each device writes a status line into a shared keyed dictionary
 * under one lock, and PublishState joins those lines with the current weight text for the changed
 * callback while pushing weight changes onto the last customer screen frame. Publish mirrors the
 * sale to both helpers, the print methods build raw bytes for the configured printer, and
 * ReadSupportHealth turns cached serial and display evidence into health observations.
 * DisposeAsync cancels the shared token first, then stops and awaits each owner.
 */
using OblaRo.App;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Devices;
using OblaRo.Remote;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace OblaRo.Wpf;

/// <summary>
/// barcode receives each scanned code from the serial callback; changed receives the weight text
/// and the joined status line after every state change.
/// </summary>
internal sealed class OriginalStationDevices(
    OriginalPosSession session,
    Action<string> barcode,
    Action<string, string> changed) : IAsyncDisposable
{
    /// <summary>
    /// Passed to GetSystemMetrics; StartCustomerScreen treats a result below 2 as no secondary
    /// monitor.
    /// </summary>
    private const int MonitorCountMetric = 80;
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// _gate guards _states and _supportSerial; _customerScreenGate separately serialises building,
    /// storing and sending customer screen frames so Publish and PublishState cannot interleave
    /// frames.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly object _customerScreenGate = new();
    /// <summary>
    /// Status text keyed by component, such as a port name, "printer" or "display"; a later Set for
    /// the same key replaces the earlier line.
    /// </summary>
    private readonly Dictionary<string,string> _states = [];
    /// <summary>
    /// Latest scale reading, filled by Received, cleared when a scale-capable port drops, and read
    /// for status and weight text.
    /// </summary>
    private readonly PosSerialWeightMailbox _weight = new(true);
    /// <summary>
    /// Per-role serial evidence for support health; a role keeps only its most recent entry, so two
    /// ports with the same role overwrite each other.
    /// </summary>
    private readonly Dictionary<PosSerialRole, SupportSerial> _supportSerial = [];
    private SerialPosDevices? _serial;
    private CustomerDisplayClient? _display;
    private CustomerScreenClient? _customerScreen;
    private CustomerScreenFrame? _customerFrame;
    private Task? _printerProbe;
    /// <summary>
    /// 0 until the first DisposeAsync swaps it to 1.
    /// </summary>
    private int _disposed;

    internal void Start()
    {
        var configuration = session.Installation.SerialInput;
        // Serial input starts only when the configuration lists at least one input; otherwise the
        // status falls back to the Unsupported text, or Manual weight when there is none.
        if (configuration is { Inputs.Count: > 0 } && configuration.Inputs is { } inputs)
            try
            {
                // Received and State become the port callbacks; each configured port shows
                // Connecting until State writes a new message under the same port name.
                _serial = new(configuration, Received, State);
                foreach (var input in inputs) Set(input.Port.PortName, input.Port.PortName + " · Connecting");
            }
            catch (Exception error) { Failure("serial", error); }
        else Set("serial", configuration?.Unsupported ?? "Manual weight");
        // Runs independently of the helpers; DisposeAsync awaits this task after cancelling.
        _printerProbe = Task.Run(ProbePrinter, _stop.Token);
        try { StartDisplay(); }
        catch (Exception error) { Failure("display startup", error); }
        try { StartCustomerScreen(); }
        catch (Exception error) { Failure("customer-screen startup", error); }
        PublishState();
    }

    private void Received(PosSerialInput input, PosSerialEvent value)
    {
        // Events arriving after disposal has begun are dropped.
        if (_stop.IsCancellationRequested) return;
        // Support evidence is recorded before dispatch, so it is updated even if the barcode
        // callback throws.
        ObserveSupportSerial(input, value);
        try
        {
            // Any event that is not a barcode is fed to the weight mailbox with its receive time.
            if (value.Kind == PosSerialEventKind.Barcode) barcode(value.Barcode);
            else
            {
                _weight.Receive(value, DateTimeOffset.UtcNow);
                PublishState();
            }
        }
        catch (Exception error) { Failure("serial callback", error); }
    }

    private void State(PosSerialInput input, bool ready, string message)
    {
        ObserveSupportSerialState(input, ready);
        Set(input.Port.PortName, message);
        // A lost scale or scanner-scale port clears the weight so a reading from before the drop
        // is not kept.
        if (!ready && input.Role is PosSerialRole.Scale or PosSerialRole.ScannerScale) _weight.Clear();
        PublishState();
    }

    /// <summary>Checks the explicitly configured physical printer only.</summary>
    private async Task ProbePrinter()
    {
        try
        {
            var printer = session.Installation.ReceiptPrinter;
            // Only a physical printer of the model compared here is resolved; another model, no
            // printer, a virtual port or a Bluetooth alias just reports the generic configured
            // status.
            if (session.Installation.ReceiptFormat.PrinterModel != ReceiptPrinterModel.SeikoTm || printer is null || printer.VirtualPort != 0 || BluetoothPrinterTarget.IsAlias(printer.Name)) { Set("printer", "Receipt printer configured"); return; }
            var queue = await Task.Run(() => SeikoUsbPrinter.Resolve(printer.Name, true, false), _stop.Token);
            Set("printer", "Seiko " + queue.Name + " · " + queue.Port);
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception error) { Failure("printer", error); }
        finally { PublishState(); }
    }

    private void StartDisplay()
    {
        // When disabled, _display stays null, so Publish and ShowCustomerDisplayMessageAsync skip
        // the display.
        if (!session.Installation.SeikoCustomerDisplay) { Set("display", "Display off"); return; }
        var executable = Path.Combine(AppContext.BaseDirectory, "Devices", "CustomerDisplay", "OblaRo.CustomerDisplay.exe");
        if (!File.Exists(executable)) { Set("display", "Seiko display helper missing"); return; }
        var printer = session.Installation.ReceiptPrinter?.Name ?? "";
        var folder = CustomerDisplayClient.Folder(session.RestaurantMetadataJournal);
        // The cleaned branding name, defaulting to OblaRo, goes both into the saved station
        // settings and into the client's storeName.
        var claimHash = CustomerDisplayView.Clean(session.Installation.ReceiptFormat.Branding?.Name ?? "OblaRo");
        // Station settings are saved into the folder derived from the metadata journal before the
        // client is created.
        CustomerDisplayClient.SaveStationSettings(folder, new(true, printer, session.Installation.ReceiptFormat.PrinterModel == ReceiptPrinterModel.SeikoTm,
            claimHash));
        _display = new(executable, folder, printer,
            session.Installation.ReceiptFormat.PrinterModel == ReceiptPrinterModel.SeikoTm,
            storeName: claimHash);
        Set("display", "Seiko display · Searching");
    }

    private void StartCustomerScreen()
    {
        // Kiosk stations never start the customer screen and leave no status line for it.
        if (session.Installation.Kiosk) return;
        if (GetSystemMetrics(MonitorCountMetric) < 2)
        {
            Set("customer-screen", "Customer screen · Secondary monitor not detected");
            return;
        }
        var executable = Path.Combine(AppContext.BaseDirectory, "Devices", "CustomerScreen", "OblaRo.CustomerScreen.exe");
        if (!File.Exists(executable)) { Set("customer-screen", "Customer screen helper missing"); return; }
        _customerScreen = new(executable, session.Installation.CustomerScreenLayout, session.Source.FilePath); Set("customer-screen", "Customer screen · Starting");
    }

    internal void Publish(SaleSnapshot sale, SaleTotals totals)
    {
        if (_stop.IsCancellationRequested) return;
        var branding = CustomerDisplayView.Clean(session.Installation.ReceiptFormat.Branding?.Name ?? "OblaRo");
        try
        {
            // Display and customer screen sit in separate try blocks so a failure in one still
            // lets the other update; failures carry the sale id.
            if (_display is { } display)
            {
                display.Publish(CustomerDisplayView.GraphicSale(sale, totals, branding));
                var state = display.State;
                Set("display", "Seiko display · " + state.State + (state.PrinterPort.Length > 0 ? " · " + state.PrinterPort : ""));
            }
        }
        catch (Exception error) { Failure("display", error, sale.Header.SaleId); }
        try
        {
            if (_customerScreen is { } screen)
            {
                lock (_customerScreenGate)
                {
                    // Built with no specials and the current weight text, then kept in
                    // _customerFrame so PublishState can resend it with only the weight replaced.
                    var frame = CustomerScreenFrame.Create(sale, totals, branding, session.PhotoPath, Array.Empty<CustomerScreenSpecial>(), CurrentWeightText());
                    _customerFrame = frame;
                    screen.Publish(frame);
                }
                Set("customer-screen", "Customer screen · " + screen.State);
            }
        }
        catch (Exception error) { Failure("customer-screen", error, sale.Header.SaleId); }
        PublishState();
    }

    /// <summary>
    /// True only on non-kiosk stations with tips enabled whose customer screen reports the Active
    /// state.
    /// </summary>
    internal bool CustomerCheckoutAvailable => !session.Installation.Kiosk && session.Installation.CustomerScreenTips && _customerScreen?.State == "Active";
    /// <summary>
    /// The check runs synchronously, so an unavailable screen throws InvalidOperationException at
    /// the call rather than through the returned task.
    /// </summary>
    internal Task<CustomerScreenCheckoutResult> RequestCustomerCheckoutAsync(CustomerScreenCheckoutRequest request, CancellationToken cancellation, IProgress<CustomerScreenCheckoutProgress>? progress = null)
        => CustomerCheckoutAvailable && _customerScreen is { } client
            ? client.RequestCheckoutAsync(request, cancellation, progress)
            : throw new InvalidOperationException("The Customer Screen is not active on the secondary monitor.");
    /// <summary>Shows a notice on the Seiko customer display; nothing is shown while the display is off.</summary>
    internal Task ShowCustomerDisplayMessageAsync(string title, string detail)
    {
        if (_stop.IsCancellationRequested || _display is not { } display) return Task.CompletedTask;
        var branding = CustomerDisplayView.Clean(session.Installation.ReceiptFormat.Branding?.Name ?? "OblaRo");
        display.Publish(CustomerDisplayView.GraphicNotice(branding, title, detail));
        return Task.CompletedTask;
    }

    internal PosLiveWeight? ReadWeight() => _weight.Read();

    internal IReadOnlyList<string> StatusSnapshot()
    {
        lock (_gate)
        {
            // Component lines are sorted by key ignoring case, unlike PublishState's unsorted
            // join, and the scale line is always appended last.
            var parts = _states.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase).Select(x => x.Value).ToList();
            var weight = _weight.Read();
            // For example a gross of 1.5 with unit kg ends the line with " · 1.500kg" after the
            // reading status.
            parts.Add(weight is null ? "Scale · Waiting for data"
                : "Scale · " + PosScaleReading.Status(weight.State) + (weight.HasDisplayWeight ? " · " + weight.Gross.ToString("0.000", CultureInfo.InvariantCulture) + weight.Unit : ""));
            return parts;
        }
    }

    internal async Task<string> OpenDrawerAsync(CancellationToken cancellation)
    {
        // Each drawer or print call prepares the commercial connection and re-reads this station's
        // printer settings rather than caching them.
        var connection = await session.PrepareCommercialConnectionAsync(cancellation);
        var printer = await LocalReceiptPrinter.ReadAsync(connection.Gateway, connection.SaleStorePath, session.Station, cancellation);
        await RawReceiptDevice.SendAsync(printer, "OblaRo Open Drawer",
            ReceiptDeviceCommands.Drawer(printer), cancellation);
        // An empty printer name falls back to the generic wording.
        return "Drawer command sent to " + (printer.PrinterName.Length == 0 ? "receipt printer" : printer.PrinterName) + ".";
    }

    internal async Task<string> PrintReceiptAsync(PracticeSaleWorkspace.ReceiptPackage package, CancellationToken cancellation, bool copy = false)
    {
        var connection = await session.PrepareCommercialConnectionAsync(cancellation);
        var device = await LocalReceiptPrinter.ReadAsync(connection.Gateway, connection.SaleStorePath, session.Station, cancellation);
        var saleBranding = await connection.Gateway.ReadReceiptBrandingAsync(cancellation);
        byte[]? logo = null;
        // The logo is read only when enabled and printed first; empty files or files above 1 MiB
        // are ignored, and a missing file or folder leaves logo null.
        if (device.LogoEnabled && device.LogoFirst)
        {
            var logoPath = Path.Combine(OriginalConnectionProfile.ProgramDirectory, "logopos.tmb");
            try
            {
                await using var file = new FileStream(logoPath, FileMode.Open, FileAccess.Read, FileShare.Read, 16 * 1024, FileOptions.Asynchronous);
                if (file.Length is > 0 and <= 1024 * 1024)
                {
                    // The size was bounded to 1 MiB above, so the checked cast cannot overflow.
                    logo = new byte[checked((int)file.Length)];
                    await file.ReadExactlyAsync(logo, cancellation);
                }
            }
            catch (FileNotFoundException) { /* The receipt still prints without a custom logo. */ }
            catch (DirectoryNotFoundException) { }
        }
        // Sale documents always print; kitchen tickets print only while their entry is not
        // removed, since && binds tighter than ||.
        var documents = package.Documents.Where(x => x.Kind == ReceiptDocumentKind.Sale
            || x.Kind == ReceiptDocumentKind.KitchenTicket && !x.EntryRemoved).ToArray();
        if (documents.Length == 0) throw new SaleConflictException("The saved receipt has no printable documents.");
        // Each document's bytes are built off the calling thread and concatenated in document
        // order into a single job.
        var bytes = await Task.Run(() => documents.SelectMany(x => FoxProReceiptPaper.Build(x, saleBranding, device, logo, copy)).ToArray(), cancellation);
        // WaitAsync lets cancellation end the wait even if the send itself keeps running.
        var written = await RawReceiptDevice.SendAsync(device, "OblaRo " + package.Invoice, bytes, cancellation)
            .WaitAsync(cancellation);
        return "Receipt " + package.Invoice + " sent · " + RawReceiptDevice.Acknowledgement(device, written);
    }

    /// <summary>Sends a captured character report using the assigned POS printer.</summary>
    internal async Task<string> PrintRegisterTextAsync(string title, string report, CancellationToken cancellation,
        bool openDrawer = false, string? restaurantInvoiceUrl = null)
    {
        var connection = await session.PrepareCommercialConnectionAsync(cancellation);
        var device = await LocalReceiptPrinter.ReadAsync(connection.Gateway, connection.SaleStorePath, session.Station, cancellation);
        var branding = await connection.Gateway.ReadReceiptBrandingAsync(cancellation);
        byte[]? logo = null;
        if (device.LogoEnabled && device.LogoFirst)
        {
            var logoPath = Path.Combine(OriginalConnectionProfile.ProgramDirectory, "logopos.tmb");
            try
            {
                await using var file = new FileStream(logoPath, FileMode.Open, FileAccess.Read, FileShare.Read, 16 * 1024, FileOptions.Asynchronous);
                if (file.Length is > 0 and <= 1024 * 1024)
                {
                    logo = new byte[checked((int)file.Length)];
                    await file.ReadExactlyAsync(logo, cancellation);
                }
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
        // A QR is sent only for the EscPosGeneric model; for any other model a supplied URL is
        // dropped and the returned message says so.
        var unsupportedQr = restaurantInvoiceUrl is not null && device.Model != ReceiptPrinterModel.EscPosGeneric;
        var receipt = ReceiptPaper.Build(report, branding, device, 41, logo, unsupportedQr ? null : restaurantInvoiceUrl);
        // The drawer command bytes precede the receipt bytes in the same job.
        var release = openDrawer ? [.. ReceiptDeviceCommands.Drawer(device), .. receipt] : receipt;
        var written = await RawReceiptDevice.SendAsync(device, "OblaRo " + title, release, cancellation).WaitAsync(cancellation);
        return title + " sent · " + RawReceiptDevice.Acknowledgement(device, written) + (unsupportedQr ? " · QR omitted: ESC/POS model 0 is required." : "");
    }

    private void Set(string key, string value) { lock (_gate) _states[key] = value; }
    /// <summary>
    /// Replaces the component's status with Device unavailable and reports the error; saleId stays
    /// empty outside sale publishing.
    /// </summary>
    private void Failure(string component,Exception error,Guid saleId=default)
    {
        Set(component, "Device unavailable");
        PaidSaleDiagnostics.Report("Wpf device · " + component, saleId, "", "Review", error);
    }

    private void PublishState()
    {
        string status;
        // The status is copied under _gate and the lock is released before the screen send and the
        // callback.
        lock (_gate) status = string.Join(" · ", _states.Values.Where(x => !string.IsNullOrWhiteSpace(x)));
        var weight = CurrentWeightText();
        try
        {
            lock (_customerScreenGate)
            {
                // Resends only when a frame exists and its weight text differs, so repeated
                // readings of the same weight do not republish.
                if (!_stop.IsCancellationRequested && _customerScreen is { } screen && _customerFrame is { } frame && frame.Weight != weight)
                {
                    var updated = frame with { Weight = weight };
                    _customerFrame = updated;
                    screen.Publish(updated);
                }
            }
        }
        catch (Exception error) { Failure("customer-screen weight", error); }
        // An empty status becomes Devices ready.
        try { changed(weight, string.IsNullOrWhiteSpace(status) ? "Devices ready" : status); }
        catch (Exception error) { Failure("device status callback", error); }
    }

    private string CurrentWeightText()
    {
        var weight = _weight.Read();
        // Gross gets two or three decimals and a lowercased unit, so 1.25 LB gives 1.25lb and
        // 0.1234 kg gives 0.123kg; without a display weight it reports 0.00lb.
        return weight?.HasDisplayWeight == true
            ? weight.Gross.ToString("0.00#", CultureInfo.InvariantCulture) + weight.Unit.ToLowerInvariant()
            : "0.00lb";
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cancelling first makes Received, Publish and PublishState skip work while the owners
        // shut down.
        _stop.Cancel();
        _display?.Stop();
        _customerScreen?.Stop();
        if (_serial is not null) await _serial.DisposeAsync();
        if (_printerProbe is not null) try { await _printerProbe; }
            catch (OperationCanceledException) { }
        // The display gets at most three seconds to complete; a timeout or error is ignored.
        if (_display is not null) try { await _display.Completion.WaitAsync(TimeSpan.FromSeconds(3)); }
            catch { }
        if (_customerScreen is not null) try { await _customerScreen.DisposeAsync(); } catch { }
        _stop.Dispose();
    }

    private void ObserveSupportSerialState(PosSerialInput input, bool ready)
    {
        lock (_gate)
        {
            // A ready report keeps the previous response time and state, or listening when none; a
            // not-ready report zeroes the response time and sets disconnected.
            _supportSerial.TryGetValue(input.Role, out var previous);
            _supportSerial[input.Role] = new(ready, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ready ? previous?.ResponseAt ?? 0 : 0, ready ? previous?.State ?? "listening" : "disconnected");
        }
    }

    private void ObserveSupportSerial(PosSerialInput input, PosSerialEvent value)
    {
        // Barcodes and stable weights count as responding, zero weights as zero, other weights as
        // settling, and any other event kind as scale_error.
        var state = value.Kind == PosSerialEventKind.Barcode ? "responding" : value.Kind == PosSerialEventKind.Weight
            ? value.State switch { PosScaleReadingState.Stable => "responding", PosScaleReadingState.Zero => "zero", _ => "settling" }
            : "scale_error";
        // Any event marks the role connected and sets both its state time and response time to
        // now.
        lock (_gate) _supportSerial[input.Role] = new(true, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), state);
    }

    internal IReadOnlyDictionary<string, SupportDeviceHealthItem> ReadSupportHealth(long now)
    {
        Dictionary<string, SupportDeviceHealthItem> result = new(StringComparer.Ordinal);
        lock (_gate) foreach (var item in _supportSerial)
        {
            // Every role other than Scale, ScannerScale included, is reported under scanner.
            var logical = item.Key == PosSerialRole.Scale ? "scale" : "scanner";
            var value = item.Value;
            // Serial channels advance only from actual hardware events. Missing/reset evidence is intentionally unknown.
            var observation = SupportDeviceCheckRules.Observation(logical, true,
                value.Connected ? value.ResponseAt > 0 ? value.State : "not_verified" : "disconnected", "runtime_cache",
                value.ResponseAt > 0 ? value.ResponseAt : value.StateAt, now, logical == "scale" ? 2000 : 30000,
                value.ResponseAt > 0 ? "The existing device owner received a protocol response; no support probe was sent."
                    : "The existing device owner has no current protocol response; no support probe was sent.");
            // When several roles map to the same name, the observation with the latest observedAt
            // wins.
            if (!result.TryGetValue(logical, out var previous) || observation.observedAt > previous.observedAt)
                result[logical] = observation;
        }
        var display = _display;
        if (display is not null)
        {
            var state = display.State;
            // Ready, Active or Displaying count as connected; otherwise an error flag gives
            // display_error and anything else not_verified.
            var status = state.State is "Ready" or "Active" or "Displaying" ? "connected"
                : state.HasError ? "display_error" : "not_verified";
            result["display"] = SupportDeviceCheckRules.Observation("display", true, status, "runtime_cache",
                state.At.ToUnixTimeMilliseconds(), now, 30000, "Status from the existing customer display owner; no display command was sent by support.");
        }
        else if (_customerScreen is not null)
            result["display"] = new("display", "Customer display", true, "not_verified",
                "The customer screen owner is configured but provides no timestamped health evidence.", "unverified", 0, false);
        return result;
    }

    /// <summary>
    /// StateAt is the last state or event time and ResponseAt the last hardware event time, both in
    /// Unix milliseconds, with 0 meaning no response yet.
    /// </summary>
    private sealed record SupportSerial(bool Connected, long StateAt, long ResponseAt, string State);
}
