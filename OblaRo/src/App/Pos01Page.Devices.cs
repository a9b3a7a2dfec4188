/*
 * Runs the sale page's station devices: serial scale and scanner input, the weight and device
 * labels, device tests and the cash drawer, plus tax captions and a cached dual-price quote.
 * Weight events arrive through ReceiveDeviceWeight and pass a gate under scaleInputGate: the
 * enabled flag plus deviceGeneration and scaleInputGeneration. Accepted events are merged into at
 * most one pending dispatched UpdateDeviceDisplay. Scanned codes are queued in serialCodes with
 * the sale id current at scan time, then drained one at a time through AddCode. Raising either
 * generation counter makes callbacks and refreshes from the earlier devices or scope drop out.
 */
using OblaRo.Core;
using OblaRo.Wpf;
using OblaRo.Connection;
using System.Collections.Concurrent;

namespace OblaRo.App;

public sealed partial class Pos01Page
{
    /// <summary>
    /// True when any line with Borrador 0 has a positive Idcontdep and a nonzero Tcontdep.
    /// </summary>
    bool HasSaleDeposit => lines.Any(line => line.Borrador == 0 && line.Idcontdep > 0 && line.Tcontdep != 0m);

    void RefreshDepositSummary()
    {
        bool visible = HasSaleDeposit;
        // The main deposit label and the "Deposit" dual summary label follow the same flag. Labels
        // that are absent are skipped.
        if (depositLabel != null) ApplyHardwareExtentionVisibility(depositLabel, visible);
        if (dualSummaryLabels.TryGetValue("Deposit", out var dualLabels)) ApplyHardwareExtentionVisibility(dualLabels.Item1, visible);
    }

    PosLiveWeight? liveWeight => weightMailbox?.Read();
    decimal? CurrentDeviceGrossWeight
    {
        get
        {
            // Reading under the same lock that SetScaleInputEnabled uses to flip the flag and
            // clear mailboxes means a reading from a paused scope is never returned. Null means
            // disabled, no reading, or a reading not usable now. CurrentGrossWeight turns null
            // into 0.
            lock (scaleInputGate)
            {
                PosLiveWeight? reading = scaleInputEnabled ? liveWeight : null;
                if (reading == null || !reading.IsUsable(DateTimeOffset.UtcNow)) return null;
                return reading.Gross;
            }
        }
    }
    decimal CurrentGrossWeight => CurrentDeviceGrossWeight ?? 0m;

    private protected override void OnActiveDialogChanged()
    {
        QueueSaleState();
        RefreshScaleInputScope();
        if (!IsModalOpen) FocusCode();
    }

    private void RefreshScaleInputScope()
    {
        // Scale input runs only when not kiosk, the page is active and restaurant payment is
        // hidden. With a modal open, the live-weight dialog must be the active dialog. With no
        // modal, the product list must be closed.
        bool enabled = !Kiosk && active && !RestaurantPaymentVisible && (IsModalOpen
            ? liveWeightDialog != null && ActiveDialog == liveWeightDialog
            : !productListOpen);
        SetScaleInputEnabled(enabled);
    }

    void SetScaleInputEnabled(bool enabled)
    {
        bool changed;
        lock (scaleInputGate)
        {
            changed = scaleInputEnabled != enabled;
            if (changed)
            {
                scaleInputEnabled = enabled;
                // The scope generation changes only on a real switch. Events and refreshes
                // captured under the old value are then ignored, and mailboxes are emptied so an
                // old weight is not shown after resuming.
                scaleInputGeneration++;
                weightMailbox?.Clear();
                foreach (PosSerialWeightMailbox reading in deviceWeightReadings.Values) reading.Clear();
            }
        }
        // Only the diagnostic depends on a change. The timer start or stop and the refresh request
        // run on every call.
        if (changed) UiDiagnostics.Record(enabled
            ? "Scale input resumed" : "Scale input paused");
        if (enabled) weightTimer?.Start(); else weightTimer?.Stop();
        if (enabled) RequestWeightRefresh(deviceGeneration);
    }

    void ReceiveDeviceWeight(PosSerialWeightMailbox readings, PosSerialWeightMailbox health,
        PosSerialEvent data, DateTimeOffset receivedAt, int generation, bool owner, int scopeGeneration)
    {
        lock (scaleInputGate)
        {
            // Drops events from a disposed device set or from a scope that was paused since the
            // event was captured. Every accepted event updates the health mailbox; only the owner
            // input's events update the weight readings.
            if (!scaleInputEnabled || generation != deviceGeneration || scopeGeneration != scaleInputGeneration) return;
            health.Receive(data, receivedAt);
            if (owner) readings.Receive(data, receivedAt);
        }
        // Requested outside the lock, because RequestWeightRefresh takes the lock itself.
        RequestWeightRefresh(generation);
    }

    async Task StopPosDevices()
    {
        // Input is disabled and deviceGeneration raised before disposal, so callbacks still
        // arriving from the old devices fail the generation check.
        SetScaleInputEnabled(false);
        deviceGeneration++;
        if (weightTimer is not null)
        {
            weightTimer.Stop();
            weightTimer.Tick -= WeightTick;
            weightTimer = null;
        }
        weightMailbox?.Clear();
        serialCodes.Clear();
        // The deviceLifecycle semaphore serializes device teardown. The field is nulled before
        // DisposeAsync so no one reuses a device mid-disposal.
        await deviceLifecycle.WaitAsync();
        try
        {
            if (serialDevices is not null)
            {
                var old = serialDevices;
                serialDevices = null;
                await old.DisposeAsync();
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // IO and invalid-operation failures during disposal become deviceMessage, which the
            // device label shows later. Other exceptions propagate after the semaphore is
            // released.
            deviceMessage = UserFacingMessages.Text(ex.Message);
        }
        finally
        {
            deviceLifecycle.Release();
        }
    }

    void WeightTick(object? sender, EventArgs e)
    {
        if (!active || !scaleInputEnabled) return;
        // The exchange reads and resets the overflow counter together, so one status warning
        // covers all overflows since the previous tick.
        if (Interlocked.Exchange(ref serialDispatchOverflow, 0) != 0)
            Status("Scanner input is too fast · Review the items and scan again", false);
        UpdateDeviceDisplay();
    }

    void RequestWeightRefresh(int generation)
    {
        int scopeGeneration;
        lock (scaleInputGate)
        {
            if (!scaleInputEnabled || generation != deviceGeneration) return;
            scopeGeneration = scaleInputGeneration;
        }
        // pendingWeightRefresh is a 0/1 flag that allows only one queued UI refresh; requests made
        // while one is queued return here.
        if (Interlocked.Exchange(ref pendingWeightRefresh, 1) != 0) return;
        // If Dispatch returns false, the flag is reset so later requests are not blocked forever.
        if (!Dispatcher.Dispatch(() =>
        {
            // The flag is reset before updating, so a reading that arrives during the update
            // queues a new refresh. The state is checked again because the device set or scope may
            // have changed before the callback ran.
            Interlocked.Exchange(ref pendingWeightRefresh, 0);
            if (active && generation == deviceGeneration && scaleInputEnabled &&
                scopeGeneration == scaleInputGeneration) UpdateDeviceDisplay();
        }))
            Interlocked.Exchange(ref pendingWeightRefresh, 0);
    }

    void UpdateDeviceDisplay()
    {
        if (!active || !scaleInputEnabled) return;
        PosLiveWeight? reading = liveWeight;
        bool freshReading = reading?.IsFresh(DateTimeOffset.UtcNow) ?? false;
        bool freshWeight = freshReading && reading!.HasDisplayWeight;
        // While a modal is open, only the live-weight dialog is fed and the page labels are left
        // unchanged.
        if (IsModalOpen)
        {
            if (ActiveDialog == liveWeightDialog)
            {
                // A weight is passed only when the reading is fresh, has a display weight and is
                // in LB. The status text is the scale state's text when that state is not Stable.
                // If the state is Stable but stability is not confirmed, it shows the waiting
                // text; otherwise it is null.
                liveWeightDialog?.SetDeviceWeight(freshWeight && reading!.Unit == "LB" ? reading.Gross : null,
                    reading?.IsUsable(DateTimeOffset.UtcNow) == true,
                    freshReading && reading!.State is not PosScaleReadingState.Stable
                        and not PosScaleReadingState.Stable
                        ? PosScaleReading.Status(reading.State)
                        : freshReading && !reading.StabilityConfirmed ? "Waiting for steady weight" : null);
            }
            return;
        }

        IReadOnlyList<PosSerialInput>? inputs = posInstallation?.SerialInput?.Inputs;
        // A scale-role input is preferred, and a scanner-role input is the fallback.
        PosSerialInput? scale = inputs?.FirstOrDefault(input => input.Role == PosSerialRole.Scale)
            ?? inputs?.FirstOrDefault(input => input.Role == PosSerialRole.Scanner);
        // Example: Gross 2.5 in LB gives "2.50lb", and 1.234 gives "1.234lb". Without a fresh
        // weight, the label shows "— lb" when an input is configured and "0.00lb" when none is.
        string weight = freshWeight ? reading!.Gross.ToString("0.00#",
                System.Globalization.CultureInfo.InvariantCulture) + reading.Unit.ToLowerInvariant()
            : scale != null ? "— lb" : "0.00lb";
        // The text is assigned only when it differs, which avoids needless UI updates on every
        // tick.
        if (weightLabel != null && weightLabel.Text != weight) weightLabel.Text = weight;
        string message = deviceMessage;
        bool missingScaleData = !freshReading && scale != null;
        // If the port is marked available but sends nothing fresh, the message is rebuilt from
        // deviceStates with that port's entry replaced by a connection warning. An unknown port
        // counts as unavailable and gets only the waiting suffix.
        if (missingScaleData && deviceAvailability.GetValueOrDefault(scale!.Port.PortName))
        {
            message = string.Join(" · ", deviceStates.Select(pair =>
                pair.Key == scale!.Port.PortName ? pair.Key + " · No fresh weight · Check scale connection" : pair.Value));
            string? unsupported = posInstallation?.SerialInput?.Unsupported;
            if (unsupported != null) message += " · " + unsupported;
        }
        else if (missingScaleData) message += " · Waiting for weight";
        if (deviceLabel != null && deviceLabel.Text != message) deviceLabel.Text = message;
        // The warning color is used for a configuration error, missing scale data, a fresh but
        // unusable reading, or any device marked unavailable. Otherwise the color depends on the
        // appearance settings.
        if (deviceLabel != null) deviceLabel.TextColor = deviceConfigurationError || missingScaleData ||
            (freshReading && !reading!.IsUsable(DateTimeOffset.UtcNow)) ||
            deviceAvailability.Values.Any(ready => !ready)
            ? AppearanceContrast.Readable(PosTheme.C("#FF826F"), PosTheme.C(AppAppearance.Current.HeaderTop), PosTheme.C(AppAppearance.Current.HeaderBottom), PosTheme.C("#AD263D"))
            : AppAppearance.NativeControls ? AppAppearance.Muted
            : AppAppearance.Current.ContrastLite ? Colors.White : PosTheme.C("#99DCFF");
        RefreshSerialHealth();
    }

    void RefreshSerialHealth()
    {
        if (!active || !scaleInputEnabled || IsModalOpen || posInstallation == null) return;
        // With no serial configuration, both health slots are computed from an empty input list.
        IReadOnlyList<PosSerialInput> inputs = posInstallation.SerialInput?.Inputs ?? [];
        // Station health slots 4 and 5 are the scanner / scale and the scale.
        SetStationHealth(4, SerialHealth(false, inputs));
        SetStationHealth(5, SerialHealth(true, inputs));
    }

    void ReceiveSerialBarcode(string code)
    {
        RecordActivity();
        // Inside a modal, the code is offered to the dialog; if the dialog does not accept it, the
        // scan is lost and the operator is told.
        if (IsModalOpen)
        {
            if (!DeliverBarcodeToDialog(code)) Status("Scanner paused for this dialog · Scan again after closing it", false);
            return;
        }
        // Pending writes reject a scan only when no drain is running. Writes started by the drain
        // itself must not block codes queued behind them.
        if (session == null || editing || loading || loadingProductList || pendingWrites != 0 && !processingSerialCodes)
        {
            Status("Scanner busy · Scan the item again when ready", false);
            return;
        }
        // The queue holds at most 32 codes; further scans are refused, not queued.
        if (serialCodes.Count >= 32) { Status("Scanner queue is full · Wait for the items to finish", false); return; }
        serialCodes.Enqueue((code, session.Current.Header.SaleId));
        // processingSerialCodes is set before DrainSerialCodes first awaits, so scans during a
        // drain only enqueue and never start a second drain.
        if (!processingSerialCodes) _ = DrainSerialCodes();
    }

    async Task DrainSerialCodes()
    {
        processingSerialCodes = true;
        try
        {
            while (serialCodes.TryDequeue(out var queued))
            {
                // If the sale id no longer matches, or the page becomes busy, the rest of the
                // queue is discarded, so no code lands on a different sale.
                if (!active || editing || IsModalOpen || session?.Current.Header.SaleId != queued.SaleId)
                {
                    serialCodes.Clear();
                    Status("Sale changed · Review the item list before scanning again", false);
                    break;
                }
                // The buffer is cleared for each code so typed text never joins a scanned code.
                buffer = "";
                UpdateInput();
                await AddCode(queued.Code);
            }
        }
        catch (Exception)
        {
            // Any exception from AddCode discards the remaining queue instead of continuing after
            // an item that may have failed.
            serialCodes.Clear();
            Status("Scanner operation stopped · Review the last item before scanning again", false);
        }
        finally
        {
            processingSerialCodes = false;
            FocusCode();
        }
    }

    private async Task<StationDeviceProbeResult> TestStationDevice(
        StationDeviceKind kind, StationDeviceSnapshot desired, CancellationToken ct)
    {
        if (!active || session == null)
            return new(false, "Open this station before testing its devices.");
        if (kind == StationDeviceKind.Fingerprint)
        {
            // Fingerprint testing requires OFFBOFFICE to equal 1 in the desired settings.
            if (desired.Number("OFFBOFFICE") != 1)
                return new(false, "Fingerprint is disabled. Select Fingerprint DP4500 to test it.");
            return await new FingerprintReaderProcess(Path.Combine(AppContext.BaseDirectory,
                "Devices", "Fingerprint", "OblaRo.Fingerprint.exe")).ProbeAsync(ct);
        }
        // Tests are refused while either payment type has a pending payment.
        if (JalreraPayments.Pending(session.Current) != null || EwicPayments.Pending(session.Current) != null)
            return new(false, "Finish or review the pending payment before testing devices.");
        // Pinpads with PROCESSOR 2 use LAN detection instead of the probe worker.
        if (kind == StationDeviceKind.Pinpad &&
            desired.Number("PROCESSOR") == 2)
            return await CodePayTerminalClient.DetectLanAsync(desired, ct);
        string company = posInstallation?.ReceiptFormat.Branding?.Name ?? "OblaRo";
        var inputs = posInstallation?.SerialInput?.Inputs ?? [];
        // Ports in use are protected in three steps: from the desired settings and active serial
        // inputs, then the applied settings, then the receipt printer's virtual COM port. For
        // example, SerialPortIndex 0 adds "COM1". Duplicates are removed case-insensitively.
        string[] protectedPorts = StationDeviceProbe.ProtectedPorts(desired, kind,
            inputs.Select(input => input.Port.PortName));
        StationDeviceSnapshot? applied = appliedDeviceSnapshot;
        if (applied != null)
            protectedPorts = StationDeviceProbe.ProtectedPorts(applied, kind, protectedPorts);
        StationPrinter? receiptPrinter = posInstallation?.ReceiptPrinter;
        if (receiptPrinter?.VirtualPort == 1)
            protectedPorts = [..protectedPorts.Append("COM" + (receiptPrinter.SerialPortIndex + 1))
                .Distinct(StringComparer.OrdinalIgnoreCase)];
        StationDeviceProbeRequest request = new(kind, desired, protectedPorts, company);
        if (kind is StationDeviceKind.ScannerScale or StationDeviceKind.Scale)
        {
            PosSerialInput profile = StationDeviceProbe.SerialProfile(request);
            // When the running input for this role already matches the profile, it is tested in
            // place. That result is returned if it passed or the port has a fresh reading;
            // otherwise the isolated worker probe runs.
            if (inputs.FirstOrDefault(input => input.Role == profile.Role) == profile)
            {
                StationDeviceProbeResult activeResult = await TestActiveSerial(profile, ct);
                if (activeResult.Passed || deviceWeightReadings.GetValueOrDefault(
                    profile.Port.PortName)?.Read()?.IsFresh(DateTimeOffset.UtcNow) == true)
                    return activeResult;
            }
        }
        if (kind == StationDeviceKind.CustomerDisplay && customerDisplay != null)
        {
            // The live display is tested only when the desired printer name and model match the
            // current installation.
            if (desired.Text("PRINTERNAME") !=
                (posInstallation?.ReceiptPrinter?.Name ?? "") || desired.Number(
                    "PRINTER") != posInstallation?.ReceiptFormat.PrinterModel)
                return new(false, "Save the new printer route and return to an empty sale before testing that display. The current display keeps its connection.");
            DateTimeOffset started = DateTimeOffset.UtcNow;
            try
            {
                customerDisplay.Publish(CustomerDisplayView.GraphicTest(company));
                // Polls every 100 ms for up to 15 seconds. Success needs an Active state, a
                // positive Confirmed count and a timestamp after the test started. An error newer
                // than the start ends the test at once.
                while (DateTimeOffset.UtcNow - started < TimeSpan.FromSeconds(15))
                {
                    ct.ThrowIfCancellationRequested();
                    var state = customerDisplay.State;
                    if (state.State == "Active" && state.Confirmed > 0 && state.At > started)
                        return new(true,
                            "DSP-A01 · " + state.PrinterName + " · " +
                            state.PrinterPort + " · Display communication confirmed.",
                            new() { ["DISPLAY"] = "3" });
                    if (state.HasError && state.At > started) return new(false, state.Detail);
                    await Task.Delay(100, ct);
                }
                return new(false,
                    "The display did not confirm communication. " + customerDisplay.State.Detail);
            }
            finally
            {
                // The normal customer view is restored after the test pattern, whatever the
                // result.
                if (active) UpdateCustomerDisplay(Pos01Calculator.UnpaidTotals(lines));
            }
        }
        // All other kinds, and serial tests that fell through, run in the probe worker.
        return await StationDeviceProbeWorker.RunAsync(request, ct);
    }

    private async Task<StationDeviceProbeResult> TestActiveSerial(
        PosSerialInput profile, CancellationToken ct)
    {
        PosSerialWeightMailbox readings = new(false);
        int barcodes = 0, weights = 0;
        // The observer ignores other inputs, counts barcodes, and sends other events into a
        // private mailbox so the station's own readings are untouched.
        Action<PosSerialInput, PosSerialEvent> observe = (input, data) =>
        {
            if (input != profile) return;
            if (data.Kind == PosSerialEventKind.Barcode) Interlocked.Increment(ref barcodes);
            else { readings.Receive(data, DateTimeOffset.UtcNow);
                if (data.Kind == PosSerialEventKind.Weight) Interlocked.Increment(ref weights); }
        };
        // Removal uses CompareExchange, which clears the slot only if it still holds this
        // observer. A newer probe's observer is left in place.
        Interlocked.Exchange(ref serialProbeObserver, observe);
        // A scale-role profile gets 5 seconds; other roles get 12.
        DateTimeOffset deadline = DateTimeOffset.UtcNow.AddSeconds(profile.Role == PosSerialRole.Scale ? 5 : 12);
        try
        {
            while (DateTimeOffset.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                var result = StationDeviceProbe.SerialResult(profile, readings.Read(),
                        Volatile.Read(ref barcodes) > 0, DateTimeOffset.UtcNow);
                // Ending early needs a passing result and at least three weight events. The result
                // message is rewritten to say the port is already active.
                if (result.Passed && Volatile.Read(ref weights) >= 3)
                    return result with { Message = result.Message.Replace(
                        " Save / Send to apply the detected port.", " Already active in this station.") };
                await Task.Delay(100, ct);
            }
            // At the deadline, the last evaluated result is returned, pass or fail.
            return StationDeviceProbe.SerialResult(profile, readings.Read(),
                Volatile.Read(ref barcodes) > 0, DateTimeOffset.UtcNow);
        }
        finally { Interlocked.CompareExchange(ref serialProbeObserver, null, observe); }
    }

    async Task OpenCashDrawer()
    {
        // The request is ignored without a message while any edit, load or write is in progress.
        if (editing || loading || loadingProductList || pendingWrites != 0) return;
        if (!Commercial || commercialGateway == null)
        {
            Status("Open Drawer is available in the configured point of sale.");
            return;
        }
        if (!await Authorize(PosOperation.OpenDrawer)) return;
        // editing blocks scanner input and other actions while the printer command is in flight.
        editing = true;
        try { Status(await SendCashDrawerCommand()); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
        {
            await Message("Open Drawer", UserFacingMessages.Text(ex.Message));
        }
        catch (OperationCanceledException)
        {
            await Message("Open Drawer",
                "The printer command was not confirmed in time and may still be processing. Check the device before trying again.");
        }
        finally
        {
            editing = false;
            FocusCode();
        }
    }

    private async Task<string> SendCashDrawerCommand()
    {
        // One 15-second token bounds both reading the device and sending. WaitAsync also returns
        // control even if SendAsync ignores cancellation, which surfaces as the
        // OperationCanceledException handled by the caller.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        ReceiptDevice device = await commercialGateway!.ReadReceiptDeviceAsync(stationNumber, timeout.Token);
        byte[] command = ReceiptDeviceCommands.Drawer(device);
        await RawReceiptDevice.SendAsync(device, "OblaRo Open Drawer", command,
            timeout.Token).WaitAsync(timeout.Token);
        return "Drawer command sent to the station's receipt printer.";
    }

    private CashDrawerClient? CreateCashDrawerMonitor(bool setup = false)
    {
        // A monitor exists only for the commercial point of sale with printer model 2 and a
        // non-virtual printer. Setup mode turns off the calibration requirement.
        if (!Commercial || posInstallation?.ReceiptFormat.PrinterModel != 2 ||
            posInstallation.ReceiptPrinter is not { VirtualPort: 0 } printer) return null;
        string script = Path.Combine(AppContext.BaseDirectory, "Devices", "CustomerDisplay",
            "OblaRo.CustomerDisplay.exe");
        return new CashDrawerClient(script, CashDrawerClient.Folder(storagePath!), printer.Name,
            requireCalibration: !setup);
    }

    private async Task ShowCashDrawerSensor()
    {
        if (!await Authorize(PosOperation.CashOut)) return;
        if (posInstallation?.ReceiptFormat.PrinterModel != 2 || posInstallation.ReceiptPrinter is not { VirtualPort: 0 })
        {
            await Message("Cash drawer sensor",
                "Drawer monitoring requires a compatible Seiko USB printer with a drawer sensor.");
            return;
        }
        await ShowDialogAsync(new CashDrawerSetupDialog(() => CreateCashDrawerMonitor(true)));
    }

    private string TaxCaption(int index)
    {
        // Without an installation, a default format with names "TAX 1" through "TAX 5" is used.
        ReceiptFormatProfile format = posInstallation?.ReceiptFormat ??
            new(0, 0, 0, "TAX 1", "TAX 2", "TAX 3", "TAX 4", "TAX 5", 0, "");
        string[] names = [format.TaxName1, format.TaxName2, format.TaxName3, format.TaxName4, format.TaxName5];
        // A blank name falls back to a 1-based caption; index 2 gives "Tax 3". Index must be 0 to
        // 4.
        return string.IsNullOrWhiteSpace(names[index]) ? $"Tax {index + 1}" : names[index].Trim();
    }

    private decimal[] ConfiguredTaxRates()
    {
        TaxRates? taxes = session?.Current.Header.Taxes;
        // Returns an empty array when the session or its tax rates are absent, otherwise the five
        // rates in order.
        return taxes == null ? [] : [taxes.Rate1, taxes.Rate2, taxes.Rate3, taxes.Rate4, taxes.Rate5];
    }

    private bool DualActive => session is { } active && active.Current.Header.ValueFeeC > 0m;

    private DualPriceQuote CurrentDualQuote
    {
        get
        {
            var current = session!.Current;
            // The quote is cached by the identity of the session's current state and recomputed
            // only when that object changes. The getter requires a session.
            if (dualQuoteSource != current)
            {
                dualQuote = DualPricing.Quote(current, current.Header.ValueFeeC);
                dualQuoteSource = current;
            }
            return dualQuote;
        }
    }
}
