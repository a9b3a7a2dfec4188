/*
 * Fills the caller's items dictionary with a support device-health snapshot; the keys already in
 * it decide which categories are reported. Each source is read inside its own try, so one failure
 * is recorded and the rest still run. The order is: the device runtime's live health, the OS
 * network flag, the sync worker status, then station settings for configured devices, fingerprint,
 * pinpad and the printer queue. Live runtime entries then overwrite settings-based ones for
 * devices not marked unconfigured. Every item left in a failure-like state is recorded as
 * observed_ plus that state.
 */
using OblaRo.Core;
using Microsoft.Data.Sqlite;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.IO.Ports;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Core = OblaRo.Core;
using OblaRo.App;
using Interop = System.Runtime.InteropServices;
using OblaRo.DatabaseUpgrade;
using OblaRo.Remote;
using OblaRo.Storage;
using Media = System.Windows.Media;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace OblaRo.Wpf;
sealed partial class MainWindow : Window
{
    async Task RunSupportDeviceCheckCore(RemoteRequestEnvelope request, Dictionary<string, SupportDeviceHealthItem> items, CancellationToken ct)
    {
        StationDeviceSnapshot? station = null;
        var observedAt = DateTimeOffset.UtcNow;
        var ms = observedAt.ToUnixTimeMilliseconds();
        IReadOnlyDictionary<string, SupportDeviceHealthItem>? live = null;
        try
        {
            // When devices is null, live stays null, nothing is overlaid at the end, and the
            // missing runtime is recorded as a failure.
            live = devices?.ReadSupportHealth(ms);
            if (devices is null) RecordSupportDeviceCheckFailure(request, "device_runtime", "runtime_owner_unavailable", station);
        }
        catch (Exception exception)
        {
            RecordSupportDeviceCheckFailure(request, "device_runtime", "runtime_snapshot_failed", station, exception);
        }
        try
        {
            items["internet"] = SupportDeviceCheckRules.Observation("internet", true, NetworkInterface.GetIsNetworkAvailable() ? "connected" : "offline", "os_network", ms, ms, 5000, "Windows network-link state only; this does not confirm Internet or support service reachability.");
        }
        catch (Exception exception) { RecordSupportDeviceCheckFailure(request, "internet", "os_network_read_failed", station, exception); }
        try
        {
            var workerStatus = _cart.ReadSupportSynchronizationHealth();
            var workerState = SupportDeviceCheckRules.WorkerState(workerStatus.State);
            // configured is false when the worker state maps to not_configured, true when the
            // worker is running, and null otherwise, so a stopped worker reads as neither
            // configured nor unconfigured.
            items["sync"] = SupportDeviceCheckRules.Observation("sync", workerState == "not_configured" ? false : workerStatus.Running ? true : null, workerState, "sync_worker", workerStatus.ObservedAt, ms, 90_000, "Existing worker observation only; listening does not confirm a peer or delivery of queued work.");
            if (!workerStatus.Fresh) items["sync"] = items["sync"] with { fresh = false };
            // A configured worker that is stopped or has stale status is logged as a failure, even
            // though its item is still stored.
            if (workerState != "not_configured" && (!workerStatus.Running || !workerStatus.Fresh)) RecordSupportDeviceCheckFailure(request, "sync", "worker_confirmation_unavailable", station);
        }
        catch (Exception exception) { RecordSupportDeviceCheckFailure(request, "sync", "worker_status_read_failed", station, exception); }
        try
        {
            // Never start a second read while a previous bounded settings query may still own the database connection.
            if (_supportSettingsRead is null || _supportSettingsRead.IsCompleted)
                _supportSettingsRead = Task.Run(() => _cart.ReadSupportDeviceSettingsAsync(ct), ct);
            // The pending read lives in the _supportSettingsRead field, so a later check reuses
            // it. WaitAsync stops only this wait on ct while the shared read keeps running.
            // Because of ConfigureAwait(false), the rest of the method may run off the UI thread.
            var snapshot = await _supportSettingsRead.WaitAsync(ct).ConfigureAwait(false);
            var configuredAt = DateTimeOffset.UtcNow; var configuredMs = configuredAt.ToUnixTimeMilliseconds();
            // Indicators replace only keys already in items. Each is marked not_verified when
            // configured and not_configured otherwise, and stamped with the time the settings
            // arrived.
            foreach (var indicator in StartupDeviceHealth.Indicators(snapshot).Where(x => items.ContainsKey(x.Id))) items[indicator.Id] = new(
                indicator.Id, SupportDeviceCheckRules.Label(indicator.Id), indicator.IsConfigured,
                indicator.IsConfigured ? "not_verified" : "not_configured",
                indicator.IsConfigured ? "Device configuration was read; no independent hardware response has been confirmed." : "No device is enabled for this category in the current station.",
                "configuration", configuredMs);
            var fingerprintConfigured = snapshot.Number("OFFBOFFICE") == 1;
            items["fingerprint"] = new("fingerprint", "Fingerprint", fingerprintConfigured, fingerprintConfigured ? "configured" : "disabled", "Fingerprint configuration only; no biometric capture or match was requested.", "configuration", configuredMs);
            // This line and the printer branch index pinpad and printer directly, so items must
            // already hold both keys.
            if (items["pinpad"].configured == true) items["pinpad"] = items["pinpad"] with { state = "not_verified", detail = "Pinpad configuration only; no terminal command or payment probe was sent." };
            if (items["printer"].configured == true)
            {
                try
                {
                    // The read runs with measureTcp set to false and is bounded by ct.
                    // Cancellation lands in the queue_status_timeout branch, and any other error
                    // lands in queue_status_read_failed.
                    var printer = await StationPrinterHealth.ReadAsync(new StationPrinter(
                        snapshot.Text("PRINTERNAME"), snapshot.Number("VPORT"), snapshot.Number("P_PORT")), measureTcp: false).WaitAsync(ct).ConfigureAwait(false);
                    var printerState = MainWindow.SupportDeviceHealthState(printer.Text);
                    // A healthy cached queue is still not a confirmed waiting/online thermal printer.
                    if (printerState is "ready" or "responding") printerState = "queue_ready";
                    // The texts Serial, No port and Not set select the configuration source and
                    // detail; any other text is reported as Windows queue state.
                    var printerLocal = printer.Text is "Serial" or "No port" or "Not set";
                    var printerObservedAt = DateTimeOffset.UtcNow; var printerMs = printerObservedAt.ToUnixTimeMilliseconds();
                    items["printer"] = SupportDeviceCheckRules.Observation("printer", true, printerState,
                        printerLocal ? "configuration" : "windows_queue", printerMs, printerMs, 5000,
                        printerLocal ? "Printer configuration and port presence only; no print was requested." : "Windows cached print-queue state only; physical printing is not confirmed.");
                }
                catch (OperationCanceledException exception)
                {
                    RecordSupportDeviceCheckFailure(request, "printer", "queue_status_timeout", station, exception);
                }
                catch (Exception exception)
                {
                    RecordSupportDeviceCheckFailure(request, "printer", "queue_status_read_failed", station, exception);
                }
            }
        }
        catch (OperationCanceledException exception) { RecordSupportDeviceCheckFailure(request, "station_configuration", "station_read_timeout", station, exception); }
        catch (Exception exception) { RecordSupportDeviceCheckFailure(request, "station_configuration", "station_read_failed", station, exception); }
        // Live runtime truth remains more specific than fallback configuration when both describe the same device.
        if (live is not null) foreach (var item in live)
            if (items[item.Key].configured != false) items[item.Key] = item.Value;
        // The overlay above only replaced entries whose configured is true or null. States such as
        // not_verified, queue_ready or not_configured are not in this list, while a live printer
        // in paper_out is recorded with reason observed_paper_out.
        foreach (var failed in items.Values.Where(x => x.state is "offline" or "disconnected" or "reconnecting" or "error" or "unavailable" or "no_response" or "scale_error" or "display_error" or "paper_out" or "paper_jam" or "check_connection"))
            RecordSupportDeviceCheckFailure(request, failed.id, $"observed_{failed.state}", station);
    }
}
