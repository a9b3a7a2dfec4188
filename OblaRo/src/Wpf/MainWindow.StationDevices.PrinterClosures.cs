/*
 * Runs the station Devices editor: reloading saved settings into the editors, locking controls
 * while work runs, and the printer actions (invoice printer test, Bluetooth discovery, connection
 * check, test ticket and repair pairing). Every long-running action follows the same order: it
 * returns early if busy or closed, sets busy and calls Apply to disable controls, stores a linked
 * timeout in deviceTest so Close can cancel it, then clears deviceTest and busy in finally.
 * Checking closed after each await keeps a closed window's status from being written. The binding
 * and updatingPrinterList flags stop selection handlers from reacting while code fills controls
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using OblaRo.App;
using OblaRo.Core;
using OblaRo.Storage;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow
{
    private sealed partial class vx
    {
        /// <summary>
        /// Replaces the editor contents with freshly read station settings. A pending automatic
        /// edit is shown on top of them, and the result becomes both the working values and the new
        /// baseline. Any failure, including the station check below, becomes a status message.
        /// </summary>
        internal async void Reload()
        {
            // Non-short-circuit OR on two bools; busy stops a second reload or test from
            // overlapping this one, and closed stops work after Close.
            if (busy | closed) return;
            busy = true; Apply();
            try
            {
                // Linked to the window lifetime, so either closing the window's lifetime or the 15
                // second timer cancels the read.
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(
                    gth._lifetime.Token))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(15));
                    PracticeSaleWorkspace.WpfStationDeviceDraft reloaded =
                        await gth._cart.ReadStationDeviceSettingsAsync(timeout.Token);
                    // Returning here still runs the outer finally, which clears busy but skips
                    // Apply because closed is set.
                    if (closed) return;
                    // The baseline station is compared so edits are never rebound onto a different
                    // station's settings; the thrown message reaches the status through the catch
                    // below.
                    if (reloaded.Snapshot.Station != baseline.Station)
                        throw new InvalidOperationException(
                            "The station changed. Close and reopen Devices.");
                    var reloadedValues = new Dictionary<string, string>(
                        reloaded.Snapshot.Values, StringComparer.Ordinal);
                    StationDeviceEdit? reloadedAutomatic = reloaded.Edit;
                    // Only an unapplied edit outside the four review or ignored states is
                    // overlaid; e.g. State "Review" leaves the stored values as read.
                    if (reloadedAutomatic is { Applied: false, State: not ("Review" or "Ignored" or "LocalReview" or "LocalIgnored") })
                    {
                        // Each change's Desired value overwrites the stored value for its key, or
                        // adds the key if absent.
                        foreach (var change in reloadedAutomatic.Patch.Changes)
                            reloadedValues[change.Key] = change.Value.Desired;
                    }
                    // Runs before rebinding so a chosen printer does not carry over onto the
                    // reloaded values.
                    clearChosenPrinter();
                    // While binding is true, ChoiceScope and OnRouteChosen ignore the selection
                    // changes caused by filling the combo boxes.
                    binding = true;
                    try
                    {
                        foreach (StationDeviceField field in StationDeviceSettings.Fields)
                            if (editors.TryGetValue(field.Column, out Control? editor))
                            {
                                // Null when the column is absent; text editors then show an empty
                                // string.
                                string? stored = reloadedValues.GetValueOrDefault(field.Column);
                                // The processor number comes from the reloaded values, not the old
                                // baseline, so choices that depend on it match what is being
                                // shown.
                                if (editor is ComboBox combo)
                                    BindDeviceChoice(combo, field, stored,
                                        new StationDeviceSnapshot(baseline.Station, reloadedValues)
                                            .Number("PROCESSOR"));
                                else if (editor is TextBox text)
                                    text.Text = field.Protocol
                                        ? StationDeviceSettings.Encode(stored ?? "") : stored ?? "";
                            }
                        // The baseline gets its own copy of the dictionary, separate from the
                        // values dictionary.
                        values = reloadedValues;
                        baseline = new StationDeviceSnapshot(reloaded.Snapshot.Station,
                            new Dictionary<string, string>(reloadedValues, StringComparer.Ordinal));
                    }
                    finally
                    {
                        // In finally so a throw while binding cannot leave the selection handlers
                        // muted.
                        binding = false;
                    }
                    gtm();
                    status.Text = "Station settings reloaded. " + StatusText(reloaded.Edit);
                }
            }
            catch (Exception exception)
            {
                // Skipped after Close so a closed window is not updated.
                if (!closed) status.Text = UserFacingMessages.Text(exception.Message);
            }
            finally { busy = false; if (!closed) Apply(); }
        }

        /// <summary>
        /// Enables or disables every interactive control together from the single busy flag, so
        /// Save, Reload, editors, device actions and pickers always agree.
        /// </summary>
        internal void Apply()
        {
            save.IsEnabled = reload.IsEnabled = !busy;
            foreach (Control editor in editors.Values) editor.IsEnabled = !busy;
            foreach (Button action in deviceActions) action.IsEnabled = !busy;
            foreach (Control selector in devicePickers) selector.IsEnabled = !busy;
        }

        /// <summary>
        /// Keeps the body between 560 and 820 high: a window 1000 high gives 965, clamped to 820;
        /// 500 gives 465, raised to 560.
        /// </summary>
        internal void Resize(object sender, SizeChangedEventArgs e)
        {
            body.Height = Math.Max(560, Math.Min(820, gth.ActualHeight - 35));
        }

        /// <summary>
        /// Marks the editor closed so in-flight async actions stop touching the UI, cancels any
        /// running device operation, and detaches the resize handler from the window.
        /// </summary>
        internal void Close()
        {
            closed = true;
            deviceTest?.Cancel();
            gth.SizeChanged -= resize;
        }

        /// <summary>
        /// Prints one test page through the saved invoice printer route, not the dialog selection,
        /// and reports the route, the acknowledgement and the No receipt state. A failure is both
        /// shown and recorded, and nothing is retried.
        /// </summary>
        internal async void TestInvoicePrinter()
        {
            if (busy | closed) return;
            // Identifies this test on the printed page, in the job name and in any failure record.
            Guid testId = Guid.NewGuid();
            busy = true; Apply();
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(
                gth._lifetime.Token))
            {
                // 25 seconds covers both reading the saved route and sending the page.
                timeout.CancelAfter(TimeSpan.FromSeconds(25));
                // Published so Close can cancel the test while it runs.
                deviceTest = timeout;
                status.Text = "Reading the saved invoice printer and No receipt setting…";
                try
                {
                    PracticeSaleWorkspace.SavedReceiptPrinter loaded;
                    string saved;
                    loaded = await gth._cart.ReadSavedReceiptPrinterAsync(timeout.Token);
                    // The label comes from the serial port name when VirtualPort is 1, otherwise
                    // from the automatic Seiko USB flag, otherwise from the printer name.
                    saved = loaded.Device.VirtualPort == 1
                        ? loaded.Device.Serial.PortName
                        : loaded.Device.AutoDetectSeikoUsb
                            ? "Seiko USB (automatic route)"
                            : loaded.Device.PrinterName;
                    // An empty route is thrown so it reaches the same failure path and is
                    // recorded.
                    if (string.IsNullOrWhiteSpace(saved))
                        throw new InvalidOperationException(
                            "The saved invoice printer is empty. Pair / Use selected, then Save / Send.");
                    // Keeps only printable ASCII, space through tilde, and at most 90 characters,
                    // so the ASCII encoding below never meets a character it cannot represent.
                    string safeName = new(saved.Where(c => c is >= ' ' and <= '~').Take(90).ToArray());
                    string text = "OBLARO INVOICE PRINTER TEST\n" +
                        "TEST ONLY - NOT A SALE\n\n" +
                        "Saved route: " + safeName + "\n" +
                        "Test: " + testId.ToString("N") + "\n" +
                        DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz",
                            System.Globalization.CultureInfo.InvariantCulture) +
                        "\n\nNo drawer or cutter command\n\n\n\n";
                    // The page is sent as ESC @, the ESC/POS initialize command, followed by the
                    // text; the four trailing newlines feed paper past the tear point.
                    const byte ESC = 27, At = 64;
                    var bytes = System.Text.Encoding.ASCII.GetBytes(text);
                    var command = new byte[2 + bytes.Length];
                    // Two command bytes first, then the text copied from index 2; e.g. 40 text
                    // bytes give a 42-byte command.
                    int i = 0; command[i++] = ESC; command[i++] = At;
                    bytes.CopyTo(command, i);
                    uint receiptBytes = await RawReceiptDevice.SendAsync(
                        loaded.Device, "OblaRo invoice printer test " + testId.ToString("N"),
                        command, timeout.Token);
                    // The status keeps the unfiltered saved name; only the printed page uses the
                    // filtered one.
                    if (!closed)
                    {
                        status.Text = "Saved invoice printer: " + saved + ". " +
                            RawReceiptDevice.Acknowledgement(loaded.Device, receiptBytes) +
                            ". Check the test paper. " +
                            (loaded.NoReceipt
                                ? "No receipt is ON: ordinary automatic sale paper is disabled. "
                                : "No receipt is OFF. ") +
                            (loaded.LocalChangeUnconfirmed
                                ? "A local printer change has not been confirmed; " +
                                  "this test used the saved local invoice route. "
                                : "") +
                            "No settings changed; no automatic resend.";
                    }
                }
                catch (Exception exception)
                {
                    // Generic text is shown instead of the exception message, while the exception
                    // itself goes to the failure record.
                    if (!closed)
                        status.Text = "Invoice printer test not confirmed. Check the saved printer and any paper output before retrying. Review Events; no settings changed.";
                    // Recorded even after Close, so the failed test stays visible in Events.
                    gth._cart.RecordSaleFailure(
                        "printer.invoice-test", exception,
                        "Manual invoice printer test " + testId.ToString("N") +
                        " was not confirmed. Used the saved gateway route, not the dialog selection. No automatic resend; saved receipts unchanged.",
                        Guid.Empty);
                }
                finally
                {
                    // Cleared before busy so Close no longer cancels a finished source; the using
                    // block disposes it afterwards.
                    deviceTest = null;
                    busy = false; if (!closed) Apply();
                }
            }
        }
    }

    /// <summary>
    /// Binds a name to the editor so a parameterless Run can forward it to gtl.
    /// </summary>
    private sealed class NamedAction
    {
        public string name = "";
        public vx editor = null!;

        internal void Run()
        {
            editor.gtl(name);
        }
    }

    /// <summary>
    /// Holds a group name for the editor; IsShown selects that group's fields except the KIOSK
    /// column.
    /// </summary>
    private sealed class GroupScope
    {
        public string group = "";
        public vx editor = null!;

        internal bool IsShown(StationDeviceField x)
        {
            return x.Group == group && x.Column != "KIOSK";
        }

        internal void Show()
        {
            editor.gtr(group);
        }
    }

    /// <summary>
    /// Reacts to a user's change in one setting's combo box; both branches are skipped while
    /// binding, so programmatic fills do not trigger them.
    /// </summary>
    private sealed class ChoiceScope
    {
        public StationDeviceField setting = null!;
        public ComboBox box = null!;
        public GroupScope scope = null!;

        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the SCALE field, and only when its selected value becomes "2", calls gtn.
            if (!scope.editor.binding && setting.Column == "SCALE"
                                      && Selected(box) == "2")
                scope.editor.gtn();
            // A processor change recomputes the PPORT text from its current text and the processor
            // code: "2" maps to 2, "1" to 1, anything else to 0.
            if (!scope.editor.binding && setting.Column == "PROCESSOR")
            {
                if (scope.editor.editors.GetValueOrDefault("PPORT") is TextBox portText)
                    portText.Text = StationDeviceSettings.PinpadPortForProcessor(
                        portText.Text,
                        Selected(box) == "2" ? 2 :
                        Selected(box) == "1" ? 1 : 0);
                // Called for every processor change, even when no PPORT text box exists.
                scope.editor.gtm();
            }
        }
    }

    private sealed partial class wb
    {
        /// <summary>
        /// True between a user choosing a detected printer and ApplySelection or a reset consuming
        /// it.
        /// </summary>
        public bool selectionPending;
        /// <summary>
        /// Set while the code replaces or reselects the found list, so SelectionChanged does not
        /// treat that as a user choice.
        /// </summary>
        public bool updatingPrinterList;
        public ComboBox found = null!;
        public ComboBox destination = null!;
        public GroupScope scope = null!;
        public SelectionChangedEventHandler selectionHandler = null!;

        internal void ClearPending()
        {
            selectionPending = false;
        }

        /// <summary>
        /// Shared by both combo boxes: a printer in found marks a selection as pending, and when a
        /// destination is also chosen the status names both and says nothing has been saved, paired
        /// or printed yet.
        /// </summary>
        internal void SelectionChanged()
        {
            // Changes during list updates, busy work or after Close leave the pending flag as it
            // was.
            if (updatingPrinterList | scope.editor.busy | scope.editor.closed) return;
            selectionPending = found.SelectedItem is PairedBluetoothPrinter;
            if (selectionPending && found.SelectedItem is PairedBluetoothPrinter chosen &&
                destination.SelectedItem is DeviceSettingChoice purpose)
                scope.editor.status.Text =
                    "Selected for " + purpose.Label + ": " + chosen.Target +
                    ". Press Save / Send to keep it. No pairing or print was started.";
        }

        internal void OnFoundSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectionChanged();
        }

        internal void OnDestinationSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectionChanged();
        }

        /// <summary>
        /// Choosing the PRINTERNAME destination route by the user drops any pending Bluetooth
        /// choice; busy or binding changes are ignored.
        /// </summary>
        internal void OnRouteChosen(object sender, SelectionChangedEventArgs e)
        {
            if (!scope.editor.busy && !scope.editor.binding
                && destination.SelectedItem is DeviceSettingChoice choice
                && choice.Value == "PRINTERNAME")
                selectionPending = false;
        }

        /// <summary>
        /// Writes a pending printer choice into the editor for its destination, only while the
        /// Printer group is active. PRINTERNAME also resets PRINTER and VPORT to "0".
        /// </summary>
        internal void ApplySelection()
        {
            if (scope.editor.active != "Printer" || !selectionPending) return;
            if (!(found.SelectedItem is PairedBluetoothPrinter printer) ||
                !(destination.SelectedItem is DeviceSettingChoice purpose))
                return;
            // The snapshot is built from the current editor values (gtq) under the baseline
            // station, so the edit applies to unsaved changes, not to the stored settings.
            StationDeviceSnapshot updated = StationBluetoothSelection.Apply(
                new StationDeviceSnapshot(scope.editor.baseline.Station, scope.editor.gtq()),
                purpose.Value, printer.Target);
            scope.editor.gtp(purpose.Value, updated.Text(purpose.Value));
            if (purpose.Value == "PRINTERNAME")
            {
                scope.editor.gto("PRINTER", "0");
                scope.editor.gto("VPORT", "0");
            }
            // Cleared only after a successful write, so an early return above keeps the choice
            // pending.
            selectionPending = false;
        }

        /// <summary>
        /// Searches for nearby Bluetooth printers for up to 15 seconds and replaces the found list
        /// with the results, with nothing selected.
        /// </summary>
        internal async void DetectPrinters()
        {
            vx editor = scope.editor;
            if (editor.busy | editor.closed) return;
            editor.busy = true; editor.Apply();
            editor.status.Text = "Detecting nearby Classic Bluetooth printers…";
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(
                editor.gth._lifetime.Token))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                editor.deviceTest = timeout;
                try
                {
                    IReadOnlyList<PairedBluetoothPrinter> printers =
                        await BluetoothReceiptDevice.FindAsync(timeout.Token);
                    // Return inside using still disposes the timeout and runs finally.
                    if (editor.closed) return;
                    updatingPrinterList = true;
                    try
                    {
                        found.ItemsSource = printers;
                        // No item is preselected and the pending flag is reset, so a new list
                        // never carries over an old choice.
                        found.SelectedIndex = -1;
                        selectionPending = false;
                    }
                    finally { updatingPrinterList = false; }
                    // The list is hidden when empty so no stale entries can be picked.
                    found.Visibility = printers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    editor.status.Text = printers.Count == 0
                        ? "No Bluetooth device whose name starts with Printer was found. Turn the printer on and detect again."
                        : "Choose a Printer device and its destination, then Save / Send. Pair / Use selected pairs only when requested. Nothing is saved until Save / Send.";
                }
                catch (Exception exception)
                {
                    // The flag passed is true only when this action's own timer fired, because the
                    // linked token is also cancelled when the window lifetime ends.
                    if (!editor.closed)
                        editor.status.Text = BluetoothPrinterNotice.Failure(
                            BluetoothPrinterPhase.Discovery, exception,
                            timeout.IsCancellationRequested &&
                            !editor.gth._lifetime.IsCancellationRequested) + " Printer settings unchanged.";
                    // Recorded whether or not the window is closed.
                    editor.gth._cart.RecordSaleFailure("printer.bluetooth.discovery", exception,
                        "Bluetooth discovery did not complete. Existing settings retained.");
                }
                finally
                {
                    editor.deviceTest = null;
                    editor.busy = false; if (!editor.closed) editor.Apply();
                }
            }
        }

        /// <summary>
        /// Opens and closes a Bluetooth connection to the selected paired printer within 10 seconds
        /// without printing; unselected or unpaired printers are refused before busy is set.
        /// </summary>
        internal async void TestPrinterConnection()
        {
            vx editor = scope.editor;
            if (editor.busy | editor.closed) return;
            if (!(found.SelectedItem is PairedBluetoothPrinter printer))
            {
                editor.status.Text = "Choose a paired Bluetooth printer first.";
                return;
            }
            if (!printer.IsPaired)
            {
                editor.status.Text = "Press Pair / Use selected to pair this device first.";
                return;
            }
            editor.busy = true; editor.Apply();
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(
                editor.gth._lifetime.Token))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                editor.deviceTest = timeout;
                try
                {
                    await BluetoothReceiptDevice.CheckConnectionAsync(printer.Target, timeout.Token);
                    if (!editor.closed)
                        editor.status.Text = "Bluetooth connection confirmed and closed after this check. No receipt was printed.";
                }
                catch (Exception exception)
                {
                    if (!editor.closed)
                        editor.status.Text = BluetoothPrinterNotice.Failure(
                            BluetoothPrinterPhase.Connection, exception,
                            timeout.IsCancellationRequested &&
                            !editor.gth._lifetime.IsCancellationRequested) + " No test receipt was sent.";
                    editor.gth._cart.RecordSaleFailure("printer.bluetooth.connection", exception,
                        "Bluetooth connection check failed. No receipt sent.");
                }
                finally
                {
                    editor.deviceTest = null;
                    editor.busy = false; if (!editor.closed) editor.Apply();
                }
            }
        }

        /// <summary>
        /// Sends one generated test ticket straight to the selected paired Bluetooth printer within
        /// 18 seconds, without reading or changing station settings.
        /// </summary>
        internal async void TestPrinter()
        {
            vx editor = scope.editor;
            if (editor.busy | editor.closed) return;
            if (!(found.SelectedItem is PairedBluetoothPrinter printer) || !printer.IsPaired)
            {
                editor.status.Text = "Choose a paired Bluetooth printer, or use Pair / Use selected first.";
                return;
            }
            Guid testId = Guid.NewGuid();
            // Built before busy is set, so a throw here leaves the controls enabled.
            byte[] command = BluetoothPrinterTest.Create(
                printer.Target, testId, DateTimeOffset.Now);
            editor.busy = true; editor.Apply();
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(
                editor.gth._lifetime.Token))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(18));
                editor.deviceTest = timeout;
                editor.status.Text = "Connecting and sending one test ticket…";
                try
                {
                    // The route is a ReceiptDevice built from the printer target alone, so the
                    // saved station device is not used.
                    await RawReceiptDevice.SendAsync(new ReceiptDevice(
                        printer.Target, 0, 0, false, "", "", false, true),
                        "OblaRo Bluetooth test " + testId.ToString("N"),
                        command, timeout.Token);
                    if (!editor.closed) editor.status.Text =
                        "Test data sent; connection closed. Check that the test ticket printed. Station settings were not changed.";
                }
                catch (Exception exception)
                {
                    if (!editor.closed)
                        editor.status.Text = BluetoothPrinterNotice.Failure(
                            BluetoothPrinterPhase.Printing, exception,
                            timeout.IsCancellationRequested &&
                            !editor.gth._lifetime.IsCancellationRequested) +
                            " Check the paper before printing another test. No automatic resend.";
                    // Recorded with the target and test id so the ticket can be matched to what
                    // was printed.
                    editor.gth._cart.RecordSaleFailure("printer.bluetooth.test", exception,
                        "Test " + testId.ToString("N") + " to " + printer.Target + " was not fully confirmed. No automatic resend; station settings unchanged.",
                        Guid.Empty);
                }
                finally
                {
                    editor.deviceTest = null;
                    editor.busy = false; if (!editor.closed) editor.Apply();
                }
            }
        }

        /// <summary>
        /// Repairs the pairing of the selected printer within 30 seconds. On success the matching
        /// list entry is marked paired and reselected without counting as a user choice.
        /// </summary>
        internal async void PairPrinter()
        {
            vx editor = scope.editor;
            if (editor.busy | editor.closed) return;
            if (!(found.SelectedItem is PairedBluetoothPrinter printer))
            {
                editor.status.Text = "Detect and select the exact printer to repair first.";
                return;
            }
            Guid operation = Guid.NewGuid();
            editor.busy = true; editor.Apply();
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(
                editor.gth._lifetime.Token))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                editor.deviceTest = timeout;
                editor.status.Text = "Repairing only " + printer.Caption +
                    " with PIN 0000. No receipt will be sent.";
                try
                {
                    // The window handle of the editor's owner window is passed to the repair call.
                    nint hwnd = new System.Windows.Interop.WindowInteropHelper(editor.gth).Handle;
                    string canonical = await BluetoothReceiptDevice.RepairAsync(
                        printer.Target, hwnd, timeout.Token);
                    if (editor.closed) return;
                    // Entries are matched on the target returned by the repair, which may differ
                    // from the selected one; records are copied with IsPaired set rather than
                    // changed in place.
                    PairedBluetoothPrinter[] found2 = found.Items.Cast<PairedBluetoothPrinter>()
                        .Select(x => x.Target == canonical ? x with { IsPaired = true } : x)
                        .ToArray();
                    updatingPrinterList = true;
                    try
                    {
                        found.ItemsSource = found2;
                        // First throws if no entry has the returned target; finally still clears
                        // updatingPrinterList and the catch reports the repair as unconfirmed.
                        found.SelectedItem = found2.First(x => x.Target == canonical);
                    }
                    finally { updatingPrinterList = false; }
                    editor.status.Text =
                        "Selected printer paired and connection checked, then closed. No receipt sent or resent. Station settings unchanged.";
                }
                catch (Exception exception)
                {
                    if (!editor.closed)
                        editor.status.Text = BluetoothPrinterNotice.Failure(
                            BluetoothPrinterPhase.Pairing, exception,
                            timeout.IsCancellationRequested &&
                            !editor.gth._lifetime.IsCancellationRequested) +
                            " Repair was not confirmed; detect the printer again. Saved station settings unchanged. No receipt was sent.";
                    // The failure record notes that the pairing may have been removed.
                    editor.gth._cart.RecordSaleFailure("printer.bluetooth.repair", exception,
                        "Manual repair " + operation.ToString("N") + " for " + printer.Target +
                        " was not confirmed. Its pairing may have been removed; saved destination unchanged. No automatic retry or receipt resend.",
                        Guid.Empty);
                }
                finally
                {
                    editor.deviceTest = null;
                    editor.busy = false; if (!editor.closed) editor.Apply();
                }
            }
        }

        /// <summary>
        /// Both buttons share gut; true here and false in UseSelected select its behaviour.
        /// </summary>
        internal async void PairSelected()
        {
            await gut(true);
        }

        internal async void UseSelected()
        {
            await gut(false);
        }
    }
}
