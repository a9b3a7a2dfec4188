using System.Text.Json;
using System.Text.Json.Serialization;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
using OblaRo.Wpf;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    private static readonly JsonSerializerOptions KioskJson = new(JsonSerializerDefaults.Web);
    private static readonly SemaphoreSlim deviceLifecycle = new(1, 1);

    private void FocusCode()
    {
        QueueSaleState();
        if (FocusReactSale())
        {
            return;
        }
        // At most one focus request is queued at a time. A newer codeFocusGeneration cancels a
        // request already queued.
        if (codeFocusQueued || !CanFocusCode())
        {
            return;
        }
        codeFocusQueued = true;
        var generation = codeFocusGeneration;
        Dispatcher.Dispatch(() =>
        {
            if (generation != codeFocusGeneration)
            {
                return;
            }
            codeFocusQueued = false;
            // Focus is not taken while the scan pointer is down, so a press on the scan control is
            // not interrupted.
            if (!CanFocusCode() || scanPointerDown)
            {
                return;
            }
            // While the product list is open, its search box takes focus instead of the code
            // entry.
            if (productListOpen)
            {
                productListPanel?.FocusSearch();
                return;
            }
            if (codeEntry is { IsFocused: false, IsVisible: true, IsEnabled: true })
            {
                codeEntry.Focus();
            }
        });
    }

    private async Task ShowScannerControls()
    {
        try
        {
            var devices = serialDevices;
            if (devices == null) return;
            string[] captions = ["Enable scanner", "Pause scanner", "Reset scanner"];
            PosScannerCommand[] commands = [PosScannerCommand.Enable, PosScannerCommand.Disable, PosScannerCommand.Reset];
            int chosen = Array.IndexOf(captions, await DisplayActionSheetAsync("Scanner / scale", "Cancel", null, captions));
            if (chosen >= 0) await SendScannerControl(devices, commands[chosen], deviceGeneration);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or ArgumentException or TimeoutException) { }
    }

    async Task SendScannerControl(SerialPosDevices devices, PosScannerCommand command, int generation)
    {
        try
        {
            // A command that gets no reply within two seconds is cancelled and reported as not
            // confirmed.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await devices.ControlScannerAsync(command, timeout.Token);
            // The generation is checked after the await, so a command that finishes after the
            // devices restarted or the page closed posts no status.
            if (!active || generation != deviceGeneration)
            {
                return;
            }
            Status(
                command switch
                {
                    PosScannerCommand.Enable => "Scanner enable sent · Check the device status",
                    PosScannerCommand.Disable => "Scanner pause sent · Manual item entry remains available",
                    _ => "Scanner reset sent · Startup continues in the background"
                },
                false);
        }
        catch (OperationCanceledException)
        {
            if (active && generation == deviceGeneration)
            {
                StatusError("Scanner command not confirmed · Check the device status");
            }
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or ArgumentException or TimeoutException)
        {
            if (active && generation == deviceGeneration)
            {
                StatusError("Scanner unavailable · " + UserFacingMessages.Text(e.Message));
            }
        }
    }

    private async Task ChangeService()
    {
        // This is refused during kiosk mode, editing, loading, pending writes or when a modal is
        // open, so the service type never changes under an unsaved write.
        if (Kiosk || catalog == null || !active || editing || loading || pendingWrites != 0 || IsModalOpen)
        {
            return;
        }
        editing = true;
        try
        {
            if (session is null || !CanEditItems()) return;
            SaleService[] services = [SaleService.Counter, SaleService.ToStay, SaleService.ToGo];
            var current = session.Current.Header.Service;
            var dialog = new PosChoiceDialog("Service", SaleServices.Caption(current), services.Select(SaleServices.Caption).ToArray(), "Cancel");
            await ShowDialogAsync(dialog);
            int chosen = Array.IndexOf(services.Select(SaleServices.Caption).ToArray(), await dialog.Answer);
            // A cancelled dialog, and picking the current service, need no write.
            if (chosen < 0 || services[chosen] == current)
            {
                return;
            }
            await session.ChangeServiceAsync(services[chosen]);
            Status(SaleServices.Caption(services[chosen]), false);
        }
        catch (Exception e)
        {
            await Message("Service type not changed", "Check database access and try again. " + UserFacingMessages.Text(e.Message));
        }
        finally
        {
            editing = false;
            FocusCode();
        }
    }

    private async Task ShowStationDevices()
    {
        if (!Commercial || commercialGateway == null || store == null || !active || editing || loading || pendingWrites != 0 || IsModalOpen)
        {
            return;
        }
        // Changing station devices needs the same authorization as closing the station.
        if (!await Authorize(PosOperation.ClosePos))
        {
            return;
        }
        editing = true;
        // The gateway and store are captured here so the dialog callbacks keep using these
        // instances even if the fields change while it is open.
        var gateway = commercialGateway;
        var disk = store;
        try
        {
            async Task<(StationDeviceSnapshot, StationDeviceEdit?)> ReadDevices()
            {
                if (!await stationDeviceReads.WaitAsync(0)) throw new IOException("Another station settings request is still finishing.");
                try
                {
                    return await Task.Run(async () =>
                    {
                        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                        var snapshot = await gateway.ReadStationDevicesAsync(stationNumber, timeout.Token);
                        gateway.PinStationReceipt(snapshot);
                        return (snapshot, disk.ReadStationDeviceEdit(gateway.TargetId, stationNumber));
                    });
                }
                finally { stationDeviceReads.Release(); }
            }
            async Task SaveDevicePatch(StationDevicePatch patch)
            {
                await Task.Run(async () =>
                {
                    await SyncProcessManager.EnsureCatalogQueueAsync(gateway.TargetId, stationNumber);
                    var transport = SyncProcessManager.CloseoutClient(gateway.TargetId, stationNumber)
                        ?? throw new IOException("Pair the station synchronization queue before saving settings.");
                    var saved = disk.CompleteStationDevicePatch(gateway.TargetId, stationNumber, patch);
                    disk.RecordStationMaintenance(new StationMaintenance(Guid.NewGuid(), gateway.TargetId, stationNumber, cashier.Id, null, null, null) { DeviceSettings = saved }, transport.Peer.ClientId);
                    try { SyncProcessManager.Start(false); } catch (Exception) { }
                });
                deviceEditGeneration++;
                pendingDeviceSnapshot = null;
                pendingDeviceEdit = null;
                deviceEditStatus = "Device settings saved locally · Sending in the background";
                if (active) Status(deviceEditStatus, false);
                nextDeviceEditCheck = DateTimeOffset.MinValue;
            }
            await ShowDialogAsync(new StationDevicesDialog(
                stationNumber,
                ReadDevices,
                SaveDevicePatch,
                TestStationDevice));
        }
        finally
        {
            editing = false;
            FocusCode();
        }
    }

    private static readonly SemaphoreSlim stationDeviceReads = new(1, 1);

    private void CheckStationDeviceEdit()
    {
        // This is throttled to one read at a time and to at most one every five seconds. The flag
        // is cleared in the finally block of ReadStationDeviceEdit, so a failed read does not
        // block later checks.
        if (!active || !Commercial || store == null || commercialGateway == null || checkingDeviceEdit || DateTimeOffset.UtcNow < nextDeviceEditCheck) return;
        checkingDeviceEdit = true;
        nextDeviceEditCheck = DateTimeOffset.UtcNow.AddSeconds(5);
        _ = ReadStationDeviceEdit();
    }

    private async Task ReadStationDeviceEdit()
    {
        var disk = store;
        var gateway = commercialGateway;
        var generation = deviceEditGeneration;
        try
        {
            var edit = await Task.Run(() => disk.ReadStationDeviceEdit(gateway.TargetId, stationNumber));
            // The generation is captured before any await, so a read that finishes after a newer
            // edit cycle began is discarded. An edit already marked Applied is never applied a
            // second time.
            if (!active || generation != deviceEditGeneration || edit == null || edit.Applied) return;
            if (edit.State is "Review" or "Ignored" or "LocalReview" or "LocalIgnored")
            {
                deviceEditStatus = "Device settings need review · Open Station / devices";
                return;
            }
            if (edit.State != "Committed")
            {
                deviceEditStatus = "Device settings pending · Sending in the background";
                return;
            }
            deviceEditStatus = "Device settings confirmed · Waiting for local synchronization / next empty sale";
            // A zero timeout makes this a try-acquire, so overlapping checks skip the gateway read
            // instead of waiting behind one another.
            if (!await stationDeviceReads.WaitAsync(0)) return;
            StationDeviceSnapshot snapshot;
            try
            {
                snapshot = await Task.Run(async () =>
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    return await gateway.ReadStationDevicesAsync(stationNumber, timeout.Token);
                });
            }
            finally { stationDeviceReads.Release(); }
            // The snapshot is used only when it already holds the committed patch. A read that
            // comes back before the change reaches the gateway is dropped, and the next check five
            // seconds later tries again.
            if (!active || generation != deviceEditGeneration || !edit.Patch.Matches(snapshot)) return;
            pendingDeviceSnapshot = snapshot;
            pendingDeviceEdit = edit;
            await ApplyPendingStationDevices();
        }
        catch (Exception)
        {
            deviceEditStatus = "Device settings waiting · Background retry available";
        }
        finally { checkingDeviceEdit = false; }
    }

    private async Task ApplyPendingStationDevices()
    {
        // Device changes are applied only between sales: nothing may be loading, writing, scanning
        // or shown in a modal, the sale must have no lines, and its header must be Open with no
        // cash and no tenders. Otherwise the pending snapshot stays queued and a later call
        // retries.
        if (pendingDeviceSnapshot == null || pendingDeviceEdit == null || posInstallation == null || !active || editing || loading || loadingProductList || pendingWrites != 0 || processingSerialCodes || scans.CurrentCount == 0 || IsModalOpen || session == null || lines.Count != 0 || session.Current.Header.Status != "Open" || session.Current.Header.Cash != null || session.Current.Header.Tenders != null) return;
        var snapshot = pendingDeviceSnapshot;
        var edit = pendingDeviceEdit;
        var keys = edit.Patch.Changes.Keys;
        // Each change key is matched by prefix or exact name to decide which devices need a
        // restart. A key that matches no group still changes the installation record but restarts
        // nothing.
        var scannerChanged = keys.Any(n => n.StartsWith("S_", StringComparison.Ordinal) || n.StartsWith("SC_", StringComparison.Ordinal) || n is "SCANNER" or "SCALE" or "SCANSCAL");
        var receiptChanged = keys.Any(n => n.StartsWith("PRINTER", StringComparison.Ordinal) || n.StartsWith("P_", StringComparison.Ordinal) || n is "VPORT" or "PRINTCUT");
        // Any receipt change also counts as a display change, because the Seiko display flag
        // depends on the PRINTER value as well as DISPLAY.
        var displayChanged = receiptChanged || keys.Any(n => n.StartsWith("DISPLAY", StringComparison.Ordinal));
        var next = posInstallation with
        {
            ScannerMode = snapshot.Number("SCANNER"),
            ScaleMode = snapshot.Number("SCALE"),
            SerialInput = snapshot.SerialInstallation(),
            ReceiptPrinter = new StationPrinter(snapshot.Text("PRINTERNAME"), snapshot.Number("VPORT"), snapshot.Number("P_PORT")),
            ReceiptFormat = posInstallation.ReceiptFormat with { PrinterModel = snapshot.Number("PRINTER") },
            SeikoCustomerDisplay = CustomerDisplayView.SeikoEnabled(snapshot.Number("PRINTER"), snapshot.Number("DISPLAY"))
        };
        // The new installation and receipt settings are set in memory before the devices restart,
        // so the restarted scanner, display and printer checks read the new values.
        posInstallation = next;
        commercialGateway.ApplyStationReceipt(snapshot);
        appliedDeviceSnapshot = snapshot;
        if (keys.Contains("OFFBOFFICE"))
        {
            // Setting MinValue forces a fingerprint health read on the next refresh instead of
            // waiting out the five-second interval.
            nextFingerprintHealth = DateTimeOffset.MinValue;
        }
        if (scannerChanged)
        {
            _ = ConnectDevicesAsync(true);
        }
        if (displayChanged)
        {
            StopCustomerDisplay();
            StartCustomerDisplay();
        }
        if (receiptChanged | displayChanged)
        {
            // Clearing the cached queue health and the timer makes the next refresh read the newly
            // configured printer at once.
            printerQueueHealth = null;
            nextPrinterHealth = DateTimeOffset.MinValue;
            Render();
        }
        await Task.Run(() =>
        {
            store.ConfigureReceiptFormat(stationNumber, next.ReceiptFormat with { Cashier = cashier.Id, CashierName = cashier.Name });
            // The edit is marked applied only after the receipt format is stored. If either write
            // throws, the pending fields stay set and the whole apply runs again later.
            store.MarkStationDeviceEditApplied(commercialGateway.TargetId, stationNumber, edit.OperationId);
        });
        pendingDeviceSnapshot = null;
        pendingDeviceEdit = null;
        deviceEditStatus = "Device settings applied · Connections continue in the background";
        if (active) Status(deviceEditStatus, false);
    }

    private async Task ShowDeviceStatus()
    {
        var dialog = new PosDeviceStatusDialog(() =>
        {
            // The refresh callback resets every timer to MinValue, so each health reader runs on
            // the next refresh.
            nextStationHealth = nextPrinterHealth = nextFingerprintHealth = DateTimeOffset.MinValue;
            RefreshStationHealth();
        }, ReadPinpadStatus);
        var panel = dialog.Panel;
        deviceHealthPanel = panel;
        for (var i = 0; i < stationHealth.Length; i++)
        {
            PublishDeviceHealth(i, stationHealth[i]);
        }
        // Slot 3 is overwritten with Not configured when no Seiko display is enabled, replacing
        // any stale display state.
        if (posInstallation?.SeikoCustomerDisplay != true)
        {
            PublishDeviceHealth(3, new StationHealth("Not configured", "No customer display is enabled for this station.", StationHealthTone.Neutral));
        }
        try
        {
            await ShowDialogAsync(dialog);
        }
        finally
        {
            // The panel reference is cleared only if it is still this dialog's panel. A newer
            // dialog that opened meanwhile keeps its own.
            if (ReferenceEquals(deviceHealthPanel, panel))
            {
                deviceHealthPanel = null;
            }
        }
    }

    private void PublishDeviceHealth(int index, StationHealth state)
    {
        if (deviceHealthPanel == null)
        {
            return;
        }
        // The slot indices are 0 internet, 1 sync, 2 printer, 3 display, 4 scanner, 5 scale. Any
        // other index, in practice 6, is the fingerprint reader.
        var (id, label, icon) = index switch
        {
            0 => ("internet", "Internet", "internet"),
            1 => ("sync", "Sync", "sync"),
            2 => ("printer", "Printer", "printer"),
            3 => ("display", "Customer display", "display"),
            4 => ("scanner", "Scanner / scale", "barcode"),
            5 => ("scale", posInstallation?.ScaleMode == 2 ? "CAS scale" : "Scale", "scale"),
            _ => ("fingerprint", "Fingerprint", "fingerprint")
        };
        deviceHealthPanel.Set(new StartupDeviceCheck(id, label, icon, null), state);
    }

    private async Task<StationHealth> ReadPinpadStatus(CancellationToken cancellation)
    {
        if (!Commercial || commercialGateway == null)
        {
            return new StationHealth("Not configured", "No station terminal is configured in this session.", StationHealthTone.Neutral);
        }
        // No terminal query is sent while a payment request or response is in progress, or while a
        // JALRERA or eWIC payment is pending. A null session is treated the same way.
        if (pinpadRequestActive || pinpadResponseAwaitingSave || session == null || JalreraPayments.Pending(session.Current) != null || EwicPayments.Pending(session.Current) != null)
        {
            return new StationHealth("Payment pending", "No status query is sent while a terminal payment needs completion.", StationHealthTone.Warning);
        }
        // The caller's token is linked to a six-second limit, and both the device read and the
        // probe share that limit.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(6));
        // The last applied snapshot is preferred, so the gateway is queried only before any device
        // edit has been applied.
        var snapshot = appliedDeviceSnapshot ?? await commercialGateway.ReadStationDevicesAsync(stationNumber, timeout.Token);
        var indicator = StartupDeviceHealth.Indicators(snapshot).Single(x => x.Id == "pinpad");
        if (!indicator.IsConfigured)
        {
            return new StationHealth("Not configured", "Set the terminal connection in Station / devices > Pinpad.", StationHealthTone.Neutral);
        }
        var answer = await StationDeviceProbeWorker.RunAsync(indicator.Request!, timeout.Token);
        return answer.Health ?? new StationHealth(answer.Passed ? "Responding" : "No response", answer.Message, answer.Passed ? StationHealthTone.Good : StationHealthTone.Warning);
    }

    private void SetStationHealth(int index, StationHealth state)
    {
        if (!active)
        {
            return;
        }
        // An unchanged value returns early, so the panels redraw and the sync notice refreshes
        // only on a real change.
        if (stationHealth[index] == state) return;
        stationHealth[index] = state;
        stationStatusPanel?.Set(index, state);
        PublishDeviceHealth(index, state);
        if (index == 1) RefreshSyncNotice();
    }

    private void RefreshStationHealth()
    {
        if (!active)
        {
            return;
        }
        RefreshSerialHealth();
        CheckStationDeviceEdit();
        // A recorded fault counts only when it belongs to the currently configured printer. A
        // fault from a printer that was replaced is ignored.
        if (RawReceiptDevice.LastFault is { Printer: var printer } fault && printer == posInstallation?.ReceiptPrinter?.Name)
        {
            SetStationHealth(2, new StationHealth("Print error", fault.Detail, StationHealthTone.Error));
        }
        else if (printerQueueHealth != null)
        {
            SetStationHealth(2, printerQueueHealth);
        }
        if (posInstallation?.SeikoCustomerDisplay == true)
        {
            var display = customerDisplay?.State;
            stationStatusPanel?.SetDisplayDetected(display?.Detected == true);
            SetStationHealth(3, StationHealthRules.CustomerDisplay(
                display?.State ?? (customerDisplayStartupError == null ? "Searching" : "Not active"),
                (display?.Detail ?? customerDisplayStartupError ?? "Waiting for display detection.") + "\nSales continue independently. The display reconnects automatically.",
                display?.At ?? DateTimeOffset.UtcNow,
                DateTimeOffset.UtcNow));
        }
        var now = DateTimeOffset.UtcNow;
        if (!readingFingerprintHealth && now >= nextFingerprintHealth)
        {
            nextFingerprintHealth = now.AddSeconds(5);
            _ = ReadFingerprintHealth();
        }
        if (!readingStationHealth && now >= nextStationHealth)
        {
            nextStationHealth = now.AddSeconds(5);
            _ = ReadStationHealth();
        }
        if (!readingPrinterHealth && now >= nextPrinterHealth)
        {
            // Printer model 2 is polled every 5 seconds, and other models every 15.
            nextPrinterHealth = now.AddSeconds(posInstallation?.ReceiptFormat.PrinterModel == 2 ? 5 : 15);
            _ = ReadPrinterHealth();
        }
    }

    private async Task ReadFingerprintHealth()
    {
        readingFingerprintHealth = true;
        StationHealth result;
        try
        {
            var catalogSnapshot = catalog;
            if (catalogSnapshot is not IFingerprintAccess access)
            {
                SetStationHealth(6, FingerprintHealth.Disabled);
                return;
            }
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            result = await Task.Run(() => FingerprintHealth.ReadAsync(
                access,
                new FingerprintReaderProcess(Path.Combine(AppContext.BaseDirectory, "Devices", "Fingerprint", "OblaRo.Fingerprint.exe")).ProbeAsync,
                timeout.Token));
            SetStationHealth(6, result);
        }
        catch
        {
            SetStationHealth(6, new StationHealth("Unavailable", "Fingerprint status could not be checked. Verify station settings and the DigitalPersona driver. Sales can continue.", StationHealthTone.Error));
        }
        finally
        {
            readingFingerprintHealth = false;
        }
    }

    private async Task ReadStationHealth()
    {
        readingStationHealth = true;
        try
        {
            var (network, sync) = await Task.Run(() => (StationConnectionHealth.Internet(), catalog == null
                ? new StationHealth("Demo", "Training mode does not send transactions to synchronization.", StationHealthTone.Neutral)
                : SyncProcessManager.ReadHealth()));
            // The device edit status is added to the sync details so that pending edits show in
            // the sync slot.
            if (deviceEditStatus.Length > 0)
            {
                sync = sync with { Detail = sync.Detail + "\n\n" + deviceEditStatus };
            }
            if (deviceEditStatus.Contains("need review", StringComparison.Ordinal))
            {
                sync = sync with { Text = "Check setup", Tone = StationHealthTone.Warning };
            }
            else if (deviceEditStatus.Length > 0 && !deviceEditStatus.StartsWith("Device settings applied", StringComparison.Ordinal)
                && sync.Tone is not StationHealthTone.Warning and not StationHealthTone.Error)
            {
                sync = sync with { Text = "Pending", Tone = StationHealthTone.Warning };
            }
            SetStationHealth(0, network);
            SetStationHealth(1, sync);
        }
        catch (Exception)
        {
            SetStationHealth(0, new StationHealth("Unknown", "The connection status is unavailable.", StationHealthTone.Neutral));
            SetStationHealth(1, new StationHealth("Unknown", "The local synchronization status is unavailable.", StationHealthTone.Neutral));
        }
        finally
        {
            readingStationHealth = false;
        }
    }

    private async Task ReadPrinterHealth()
    {
        readingPrinterHealth = true;
        var printer = posInstallation?.ReceiptPrinter;
        try
        {
            if (catalog == null)
            {
                SetStationHealth(2, new StationHealth("Demo", "Training mode has no station receipt printer.", StationHealthTone.Neutral));
                return;
            }
            if (printer == null)
            {
                SetStationHealth(2, new StationHealth("Not set", "The station printer configuration is unavailable.", StationHealthTone.Neutral));
                return;
            }
            var health = await StationPrinterHealth.ReadAsync(printer);
            // The result is stored only if the printer did not change during the await, so a stale
            // read cannot overwrite the current printer's health.
            if (printer == posInstallation?.ReceiptPrinter)
            {
                printerQueueHealth = health;
                SetStationHealth(2, health);
            }
        }
        catch (Exception)
        {
            SetStationHealth(2, new StationHealth("Unknown", "Printer status is unavailable. Sales can continue.", StationHealthTone.Neutral));
        }
        finally
        {
            readingPrinterHealth = false;
        }
    }

    private void RefreshSyncNotice()
    {
        var sync = stationHealth[1];
        var visible = !Kiosk && catalog != null && SyncNoticePresentation.From(sync).Visible;
        if (syncNoticeButton != null)
        {
            syncNoticeButton.Caption = "Sync: " + sync.Text + "\nTap for details";
            syncNoticeButton.IsVisible = visible;
            var tone = sync.Tone == StationHealthTone.Error ? "red" : "gold";
            syncNoticeButton.RebindPalette(tone, appearance.ColorsFor(tone), Preferences.Default.Get("design-soft-buttons", true), Preferences.Default.Get("pos-center-light", appearance.LoginColors));
            SemanticProperties.SetDescription(syncNoticeButton, "Synchronization: " + sync.Text + ". Show problem and recovery options.");
        }
        QueueSaleState();
    }

    private async Task ShowSyncNotice()
    {
        if (Kiosk || catalog == null || !active || editing || loading || pendingWrites != 0 || IsModalOpen)
        {
            return;
        }
        editing = true;
        try
        {
            await ShowDialogAsync(new SyncNoticeDialog());
        }
        finally
        {
            editing = false;
            nextStationHealth = DateTimeOffset.MinValue;
            RefreshStationHealth();
            FocusCode();
        }
    }

    internal static async Task VerifyTenderPanelPreview(Microsoft.Maui.Controls.Window owner, string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        Directory.CreateDirectory(folder);
        Microsoft.Maui.Controls.ContentPage host = new() { BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#071424") };
        Microsoft.Maui.Controls.Window window = new(host) { Title = "OblaRo.JALTAVIK tender-panel verification", Width = 1233, Height = 909, MinimumWidth = 1233, MinimumHeight = 909 };
        // The private MAUI field is set by reflection, and the null-forgiving operator means a
        // framework that lacks the field fails right here.
        var reusable = typeof(Microsoft.Maui.Controls.Window).GetField("_isInRequestedSizeCache", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        reusable.SetValue(window, true);
        window.Created += (_, _) =>
        {
            window.X = Microsoft.Maui.Storage.Preferences.Default.Get<double>("pos-multistore-settings-x", 260);
            window.Y = Microsoft.Maui.Storage.Preferences.Default.Get<double>("pos-multistore-settings-y", 36);
        };
        TaskCompletionSource closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        window.Destroying += (_, _) => closed.TrySetResult();
        Microsoft.Maui.Controls.Application.Current!.OpenWindow(window);
        // The delays give the platform window time to be created and laid out before its
        // measurements are forced.
        await Task.Delay(350);
        try
        {
            // The embedded tender panel is rendered for every tender it takes; eWIC has its own dialog.
            foreach (var kind in Enum.GetValues<TenderKind>().Where(x => x != TenderKind.Ewic))
            {
                var dialog = new PaymentEntryDialog(kind, 44m, embeddedPanel: true);
                host.Content = dialog;
                await Task.Delay(80);
                foreach (var element in TenderPanelTree(dialog))
                {
                    if (element is Microsoft.Maui.Controls.View view)
                    {
                        view.InvalidateMeasure();
                    }
                }
                // Layout runs three times with pauses so nested views settle before the capture.
                for (var pass = 0; pass < 3; pass++)
                {
                    dialog.Layout(new Microsoft.Maui.Graphics.Rect(16, 16, 1201, 877));
                    await Task.Delay(80);
                }
#if WINDOWS
                var native = (Microsoft.UI.Xaml.UIElement)host.Handler!.PlatformView!;
                native.UpdateLayout();
                await AgeVerificationPreviewPage.CaptureElement(native, folder, "Operator Tender Panel " + kind + ".png");
#endif
                host.Content = null;
                dialog.NotifyClosed();
            }
        }
        finally
        {
            // The method returns only after the preview window is fully closed.
            Microsoft.Maui.Controls.Application.Current!.CloseWindow(window);
            await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
    }

    private static IEnumerable<IVisualTreeElement> TenderPanelTree(IVisualTreeElement root)
    {
        yield return root;
        foreach (var child in root.GetVisualChildren())
        {
            foreach (var item in TenderPanelTree(child))
            {
                yield return item;
            }
        }
    }

#if REPEATED_COPY // another version's tender-reuse dialog render; the --tender-reuse-preview switch runs RunEwicPaymentPreviewAsync (Pos01Page.EwicPaymentPreview.cs)
    internal static async Task VerifyTenderReusePreview(Microsoft.Maui.Controls.Window owner, string folder)
    {
        var dialog = new PosTenderReuseDialog(new(TenderReuseTarget.Retail, true, true));
        Microsoft.Maui.Controls.ContentPage host = new() { BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#071424"), Content = dialog };
        Microsoft.Maui.Controls.Window window = new(host) { Title = "OblaRo.JALTAVIK tender-reuse verification", Width = 750, Height = 760, MinimumWidth = 620, MinimumHeight = 600 };
        var reusable = typeof(Microsoft.Maui.Controls.Window).GetField("_isInRequestedSizeCache", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        reusable.SetValue(window, true);
        window.Created += (_, _) =>
        {
            window.X = Microsoft.Maui.Storage.Preferences.Default.Get<double>("pos-multistore-settings-x", 260);
            window.Y = Microsoft.Maui.Storage.Preferences.Default.Get<double>("pos-multistore-settings-y", 36);
        };
        Microsoft.Maui.Controls.Application.Current!.OpenWindow(window);
        await Task.Delay(350);
        foreach (var element in TenderReuseTree(dialog))
        {
            if (element is Microsoft.Maui.Controls.View view)
            {
                view.InvalidateMeasure();
            }
        }
        for (var pass = 0; pass < 3; pass++)
        {
            dialog.Layout(new Microsoft.Maui.Graphics.Rect(16, 16, 718, 730));
            await Task.Delay(80);
        }
        var rendered = await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() => owner.Page!.CaptureImageAsync());
        Directory.CreateDirectory(folder);
        rendered.SaveAsJpeg(Path.Combine(folder, "Touch Reuse Previous Tender.jpg"), 0.86f);
        rendered.Dispose();
        var done = window.Task;
        window.Destroy();
        await done;
    }
#endif

    private static IEnumerable<IVisualTreeElement> TenderReuseTree(IVisualTreeElement root)
    {
        yield return root;
        foreach (var child in root.GetVisualChildren())
        {
            foreach (var item in TenderReuseTree(child))
            {
                yield return item;
            }
        }
    }

    private async Task SaveZeroCatalogPrice(ZeroPriceChoice choice)
    {
        if (commercialGateway == null)
        {
            Status("Item price saved in this draft · Catalog unchanged", false);
            return;
        }
        // The earlier editing flag is restored rather than cleared, because this can run while
        // another edit already holds it.
        var wasEditing = editing;
        editing = true;
        try
        {
            await QueueStationMaintenance(null, choice);
            Status("Item price saved in this sale · Catalog update queued", false);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or ArgumentException or SaleConflictException)
        {
            await Message("Catalog price not confirmed", "The item keeps its entered price in this sale. " + UserFacingMessages.Text(e.Message));
        }
        catch (Exception)
        {
            await Message("Catalog price not confirmed", "The item keeps its entered price in this sale. Check its catalog price before repeating the update.");
        }
        finally
        {
            editing = wasEditing;
            FocusCode();
        }
    }

    private static readonly JsonSerializerOptions SaleJson = new(JsonSerializerDefaults.Web);
    private static readonly HashSet<string> SaleTrialGroups = ["GROCERY ITEMS", "PAO", "OLIVES", "40 PK POLAND SPRING", "GROCERY TAX", "PRODUCE LIST", "MISC", "ICE", "BAGS", "CORONA", "CHARCOAL"];
    private static readonly JsonSerializerOptions RestaurantLayoutJson = new() { PropertyNameCaseInsensitive = true };

    private void KioskWebHandlerChanged(object? sender, EventArgs e)
    {
#if WINDOWS
        if (kioskWeb?.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.WebView2 view)
        {
            // The WebView2 is forced to a light theme with a dark opaque background so no default
            // color shows while content loads.
            view.RequestedTheme = Microsoft.UI.Xaml.ElementTheme.Light;
            view.DefaultBackgroundColor = Windows.UI.Color.FromArgb(255, 7, 24, 36);
        }
#endif
    }
}
