using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using OblaRo.App;
using OblaRo.Core;
using Microsoft.Win32;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow
{
    private void ShowStationDevices()
    {
        // Opening is skipped while the processor is being set or another dialog covers the window,
        // so a second editor never stacks over the first.
        if (_settingStationProcessor || DialogCover.Visibility == Visibility.Visible) return;
        var current = _cart.StationDeviceSettings();
        var baseline = CurrentStationDeviceSnapshot(current);
        // The editable values start as a copy of the saved snapshot, with one entry per declared
        // field column. A duplicate column in the field list would make ToDictionary throw.
        var values = StationDeviceSettings.Fields.ToDictionary(field => field.Column, field => baseline.Values[field.Column], StringComparer.Ordinal);
        var editors = new Dictionary<string, Control>(StringComparer.Ordinal);
        var groups = new Dictionary<string, Panel>(StringComparer.Ordinal);
        Dictionary<string, Panel> pinpadCells = [];
        var tabButtons = new Dictionary<string, Button>(StringComparer.Ordinal);
        var devicePickers = new List<Control>();
        // This and stageChosenPrinter are assigned only when the Printer group is built. Until
        // then they hold no delegate.
        Action clearChosenPrinter = null!;
        // While binding is true, selection handlers return early, so choices set from code are not
        // treated as staff edits. Busy lets only one device action run at a time. After closed,
        // buttons are no longer re-enabled.
        bool binding = false, busy = false, closed = false;
        TextBlock status = null!;
        Action stageChosenPrinter = null!;
        string active = "Printer";
        var deviceActions = new List<Button>();
        CancellationTokenSource? deviceTest = null;
        Button? pinpadTest = null;
        TextBlock? pinpadHint = null;
        ScrollViewer scroll = null!;
        Button save = null!;
        // This is the shared minimum height for editors. Smaller controls subtract a few pixels
        // from it.
        const int rowHeight = 48;

        Panel DeviceGroup(string group)
        {
            StackPanel panel = new() { Margin = new Thickness(0, 4, 0, 4) };
            panel.Children.Add(Ui.Text(group == "Scale" ? "CAS PDII: select its COM port. Live weight uses 9600 / 7 / Even / 1 and W + CR every 400 ms." : GroupNote(group), 14, false, "Muted"));
            var fields = StationDeviceSettings.Fields.Where(field => field.Group == group).ToArray();
            // Fields are laid out two per row, so the row count rounds up. For example, 5 fields
            // give (5 + 1) / 2 = 3 Auto rows.
            var grid = Ui.Grid(string.Join(',', Enumerable.Repeat("Auto", (fields.Length + 1) / 2)), "*,*", 18, 10);
            grid.Margin = new Thickness(0, 12, 0, 0);
            for (int index = 0; index < fields.Length; index++)
            {
                var field = fields[index];
                StackPanel cell = new();
                cell.Children.Add(Ui.Text(field.Label, 13, false, "Accent"));
                Control input;
                if (field.Choices is not null)
                {
                    ComboBox combo = new() { MinHeight = rowHeight, FontSize = 17 };
                    PaintEditor(combo);
                    // Choice lists are bound with the saved processor number, so the offered
                    // choices can depend on which processor is configured.
                    BindDeviceChoice(combo, field, values.GetValueOrDefault(field.Column), baseline.Number("PROCESSOR"));
                    input = combo;
                    combo.SelectionChanged += delegate(object? sender, SelectionChangedEventArgs changed) {
                        if (binding || sender is not ComboBox changedCombo) return;
                        // Changing the printer type drops any printer picked from detection. This
                        // keeps a device found for one type from being saved under another.
                        if (field.Column == "PRINTER") {
                            clearChosenPrinter();
                            status.Text = changedCombo.SelectedValue is "2" ? "RP-F10 selected · Use selected, then Save / Send. Target reads 1090x1090 when available. No German rewrite is possible." : "Printer type updated · Select a device and press Use selected before Save / Send.";
                        }
                        else if (field.Column == "DISPLAY") status.Text = changedCombo.SelectedValue is "3" ? "DSP-A01 selected · Test display, then Save / Send." : "Display type updated · Order display remains a safe local mirror.";
                        else if (field.Column == "PROCESSOR") RefreshPinpadProtocol();
                    };
                }
                else
                {
                    // Protocol fields are shown in encoded form. measuredEffectiveValues compares
                    // against the same encoding to tell whether the text was edited.
                    TextBox text = new() {
                        MinHeight = rowHeight - 2, FontSize = 17,
                        Text = field.Protocol ? StationDeviceSettings.Encode(values.GetValueOrDefault(field.Column) ?? "") : values.GetValueOrDefault(field.Column) ?? ""
                    };
                    // Protocol fields allow 24 characters. Other fields use their declared length,
                    // or 16 when no length is set.
                    text.MaxLength = field.Protocol ? 24 : field.Length > 0 ? field.Length : 16;
                    PaintEditor(text);
                    input = text;
                }
                cell.Children.Add(input);
                editors[field.Column] = input;
                if (group == "Pinpad")
                    pinpadCells[field.Column] = cell;
                // Position comes from the field index. For example, index 3 goes to row 1, column
                // 1.
                Ui.Put(grid, cell, index / 2, index % 2);
            }
            panel.Children.Add(grid);
            if (group == "Printer") {
                ComboBox found = new() { MinHeight = rowHeight - 2, FontSize = 16, DisplayMemberPath = "Caption", Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 8) };
                PaintEditor(found);
                panel.Children.Add(found);
                ComboBox destination = new() { MinHeight = rowHeight - 4, FontSize = 16, ItemsSource = new[] {
                    new DeviceSettingChoice("PRINTERNAME", "Receipt printer"),
                    new DeviceSettingChoice("PRINTERNET", "Kitchen printer 1"),
                    new DeviceSettingChoice("PRINTERAUX", "Kitchen printer 2")
                }, SelectedIndex = 0, Margin = new Thickness(0, 4, 0, 8) };
                PaintEditor(destination);
                panel.Children.Add(destination);
                devicePickers.Add(found);
                devicePickers.Add(destination);
                // selectionPending marks a fresh detection pick that the destination selector has
                // not applied yet. updatingPrinterList silences the manual-edit handlers while
                // staging rewrites the editors.
                bool selectionPending = false, updatingPrinterList = false;
                // This resets the receipt destination and clears the PRINTER, VPORT and
                // PRINTERNAME values. When the list's Tag holds an exact (Item3) device, that
                // device stays as the only selectable entry. Otherwise the list is emptied.
                clearChosenPrinter = delegate {
                    selectionPending = true;
                    if (found.Tag is Tuple<StationPrinterDevice, string, bool> locked && locked.Item3) { found.ItemsSource = new[] { locked.Item1 }; found.SelectedIndex = 0; }
                    else { found.ClearValue(ItemsControl.ItemsSourceProperty); found.SelectedIndex = -1; }
                    destination.SelectedIndex = 0;
                    if (values.ContainsKey("PRINTER")) values["PRINTER"] = "";
                    if (values.ContainsKey("VPORT")) values["VPORT"] = "";
                    if (values.ContainsKey("PRINTERNAME")) values["PRINTERNAME"] = "";
                };
                found.SelectionChanged += delegate {
                    selectionPending = true;
                    destination.SelectedIndex = 0;
                    Tuple<StationPrinterDevice, string, bool>? current = found.SelectedItem as Tuple<StationPrinterDevice, string, bool>;
                    status.Text = current is not null && string.Equals(current.Item1.Driver, "Blue", StringComparison.OrdinalIgnoreCase) ? "Bluetooth device found. Windows already has a saved printer for it — use that printer and press Use selected." : current is null ? "No device selected." : "Device found. Use the receipt destination selector to apply it later, then Save / Send.";
                };
                destination.SelectionChanged += delegate {
                    // The destination change only applies a device after a new detection pick.
                    // Ordinary destination browsing does nothing.
                    if (!selectionPending) return;
                    if (destination.SelectedValue is not "PRINTERNAME" and not "PRINTERNET" and not "PRINTERAUX") return;
                    selectionPending = false;
                    // The dialog is opened again here while this one is still open, and the status
                    // text is written afterwards.
                    ShowStationDevices();
                    status.Text = "Device applied. Review the step below, then press Save / Send when this station is ready.";
                };
                // Typing into any manual printer target discards the detected pick. Staging itself
                // sets updatingPrinterList, so its own writes do not undo the pick.
                foreach (string name in new[] { "PRINTERNAME", "PRINTERNET", "PRINTERAUX" }) if (editors.GetValueOrDefault(name) is TextBox manualText) manualText.TextChanged += delegate {
                    if (!updatingPrinterList) clearChosenPrinter();
                };
                foreach (string name in new[] { "PRINTER", "VPORT" }) if (editors.GetValueOrDefault(name) is ComboBox manualCombo) manualCombo.SelectionChanged += delegate {
                    if (!updatingPrinterList) clearChosenPrinter();
                };
                // Staging runs first on Save. An unrecognised destination leaves everything
                // unchanged. A recognised destination with no detected device throws, so Save
                // stops before anything is written.
                stageChosenPrinter = delegate {
                    if (destination.SelectedValue is not "PRINTERNAME" and not "PRINTERNET" and not "PRINTERAUX") return;
                    if (found.SelectedItem is not Tuple<StationPrinterDevice, string, bool> picked) throw new InvalidOperationException("Detect printer BT, select the exact printer, and press Use selected first.");
                    updatingPrinterList = true;
                    try
                    {
                        // Clearing the list and rebinding the editors from values happens inside
                        // the try, so updatingPrinterList is always reset even if rebinding
                        // throws.
                        found.ClearValue(ItemsControl.ItemsSourceProperty);
                        foreach (string item in new[] { "PRINTER", "PRINTERNAME", "PRINTERNET", "PRINTERAUX", "VPORT" })
                            if (editors.TryGetValue(item, out Control? control) && control is ComboBox comboBox) BindDeviceChoice(comboBox, StationDeviceSettings.Fields.First(field => field.Column == item), values.GetValueOrDefault(item), 2);
                            else if (editors.TryGetValue(item, out control) && control is TextBox text) text.Text = values.GetValueOrDefault(item) ?? "";
                    }
                    finally { updatingPrinterList = false; }
                    // The target is stored as "Printer\" followed by the driver name. Both kitchen
                    // destinations also force VPORT to "5", while the receipt destination leaves
                    // VPORT as it was.
                    values[(string)destination.SelectedValue!] = "Printer\\" + picked.Item1.DriverName; if (destination.SelectedValue is "PRINTERNET" or "PRINTERAUX") values["VPORT"] = "5";
                    selectionPending = false;
                    ((ComboBox)editors["PRINTER"]).SelectedValue = "2";
                    SelectDeviceSetting(editors, "COMMTYPE", 1);
                    SetText("PSRIAL", picked.Item1.Address);
                    values["PRINTER"] = "2"; values["COMMTYPE"] = "1"; values["PSRIAL"] = picked.Item1.Address;
                    // BTCHOICE is recorded only for an exact match (Item3 true), so a looser match
                    // does not overwrite the saved choice.
                    if (picked.Item3) values["BTCHOICE"] = picked.Item2;
                };

                Grid detect = Ui.Grid("Auto", "*,*,*", 8);
                detect.Margin = new Thickness(0, 8, 0, 0);
                // Detection only fills the found list. Saved targets change only when staff later
                // apply and save a device.
                Button detectButton = Ui.Button("Detect printer BT", async delegate {
                    if (busy) return;
                    busy = true;
                    found.Visibility = Visibility.Visible;
                    foreach (Button button in deviceActions) button.IsEnabled = false;
                    found.SelectedIndex = -1;
                    destination.SelectedIndex = 0;
                    status.Text = "Searching Bluetooth Classic for ESC/POS names starting with Printer… Your saved targets are unchanged until you choose a device.";
                    try
                    {
                        // Product rule: this button only returns devices whose current Bluetooth
                        // device name begins with Printer. We deliberately start the search even
                        // when the fixed address is occupied by a keyboard/another peripheral:
                        // a busy saved kitchen printer should not prevent discovering a spare.
                        foreach (string item in new[] { "PRINTER", "PRINTERNAME", "PRINTERNET", "PRINTERAUX", "VPORT" })
                            if (editors.TryGetValue(item, out Control? control) && control is ComboBox comboBox) BindDeviceChoice(comboBox, StationDeviceSettings.Fields.First(field => field.Column == item), values.GetValueOrDefault(item), 2);
                            else if (editors.TryGetValue(item, out control) && control is TextBox text) text.Text = values.GetValueOrDefault(item) ?? "";
                        clearChosenPrinter();
                        // The snapshot reflects the editors as they stand, not the saved baseline.
                        // This way validation checks what staff currently see.
                        StationDeviceSnapshot current = new(baseline.Station, measuredEffectiveValues());
                        using CancellationTokenSource discovery = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                        // The whole detection is capped at 40 seconds and also ends when the
                        // window lifetime ends. The discovery service has its own 18 second total
                        // and 7 second per-pass limits inside that cap.
                        discovery.CancelAfter(TimeSpan.FromSeconds(40));
                        // Protocol devices are validated before any radio search starts. A failure
                        // skips discovery and goes to the catch, which hides the list.
                        current.ValidateProtocolDevices();
                        var bluetoothDrivers = StationPrinterInventory.Drivers().ToDictionary(driver => StationPrinterInventory.Signature(driver.Driver, driver.DriverName), driver => driver.Status);
                        Tuple<StationPrinterDevice, string, bool>[] maintainedChoices = OblaRo.Connection.StationPrinterRuntimeHealth.ChoiceSnapshots();
                        // The native discovery runs on the thread pool so the UI thread stays
                        // responsive. Ranking receives the installed driver statuses and the
                        // currently assigned printer names.
                        var candidates = StationPrinterInventory.RankBluetoothReceiptCandidates(await Task.Run(async delegate {
                            Blue.Data.CommonNativeBluetoothPrinterDiscoveryService service = new();
                            Blue.Data.NativeBluetoothPrinterDiscoveryConfiguration configuration = new(IpcGuard.Current, timeout: TimeSpan.FromSeconds(18), perPassTimeout: TimeSpan.FromSeconds(7));
                            IReadOnlyList<Blue.Data.BluetoothPrinterDiscoveryCandidate> discovered = await service.DiscoverAsync(configuration, discovery.Token);
                            return discovered.ToArray();
                        }), bluetoothDrivers, savedReceiptNames: current.PrinterAssignments().Values);
                        var assigned = current.PrinterAssignments();
                        var choices = maintainedChoices
                            .Concat(candidates.Select(candidate => Tuple.Create(candidate.Device, candidate.Exact ? "Same connection · " + candidate.Status : "Bluetooth match · " + candidate.Status, candidate.Exact)))
                            .ToArray();
                        // Choices are ordered in three bands: maintained choices first, then
                        // devices whose driver name is already assigned (case-insensitive), then
                        // the rest. GroupBy keeps the original order within each band.
                        var grouped = choices.GroupBy(choice => maintainedChoices.Contains(choice) ? 0 : assigned.Values.Contains(choice.Item1.DriverName, StringComparer.OrdinalIgnoreCase) ? 1 : 2).OrderBy(rank => rank.Key).SelectMany(rank => rank).ToArray();
                        // When nothing is found, the list shows a single text item instead of
                        // devices. No tuple can then be picked, so Use selected and Check
                        // connection refuse to act.
                        found.ItemsSource = grouped.Length == 0 ? new object[] { Ui.ValueItem("No Bluetooth device that begins with Printer was found nearby. Make sure the printer is powered, selected on its own screen, and not connected to a phone/tablet.") } : grouped;
                        // The first exact match is preselected. Without one, the first entry is
                        // chosen, or nothing when the list is empty.
                        found.SelectedIndex = grouped.Select((item, index) => new { item, index }).FirstOrDefault(item => item.item.Item3)?.index ?? (grouped.Length == 0 ? -1 : 0);
                        status.Text = grouped.Length == 0 ? "No nearby Bluetooth printer was found. Save remains available but incomplete until the printer is present." : "Detected. Showing Bluetooth Classic devices such as ESC/POS, SPP, SerialPort and COM names. Select the exact printer, then press Use selected.";
                        // A Blue-driver device whose driver name matches no installed Windows
                        // printer (ordinal comparison) gets a stronger warning, because it cannot
                        // be printed to until it is repaired.
                        if (found.SelectedItem is Tuple<StationPrinterDevice, string, bool> chosen && string.Equals(chosen.Item1.Driver, "Blue", StringComparison.OrdinalIgnoreCase) && StationPrinterInventory.Drivers().All(driver => !string.Equals(driver.DriverName, chosen.Item1.DriverName, StringComparison.Ordinal)))
                            status.Text = "Bluetooth endpoint found, but no trusted native printer name is available. Nothing was changed; complete the guided repair before Save / Send.";
                    }
                    catch (Exception ex) { found.Visibility = Visibility.Collapsed; status.Text = "Detection did not finish cleanly · " + UserFacingMessages.Text(ex.Message) + " Nothing was changed; select the printer again or choose the guided repair."; }
                    finally { busy = false; if (!closed) foreach (Button button in deviceActions) button.IsEnabled = !busy; }
                }, "blue", null, 15);
                detectButton.MinHeight = 52;
                deviceActions.Add(detectButton);
                Button test = Ui.Button("Check connection", async delegate {
                    if (busy) return;
                    // The test needs both a tuple selection and a visible list. A stale selection
                    // left in a hidden list is not used.
                    Tuple<StationPrinterDevice, string, bool>? selected = found.SelectedItem as Tuple<StationPrinterDevice, string, bool>;
                    if (selected is null || found.Visibility != Visibility.Visible) { status.Text = "Detect the device first, then select the printer before checking the connection."; return; }
                    StationPrinterDevice candidate = selected.Item1;
                    busy = true;
                    foreach (Button button in deviceActions) button.IsEnabled = false;
                    status.Text = "Checking the selected printer's Bluetooth connection…";
                    try
                    {
                        // Communication is set to "1" through the editor's SelectedValue property
                        // so the measured values below already carry it.
                        editors["COMMTYPE"].GetType().GetProperty("SelectedValue")!.SetValue(editors["COMMTYPE"], "1");
                        SetText("PSRIAL", candidate.Address);
                        // The test runs on a copy with the candidate's address forced in. These
                        // overrides are not written to values and are not saved.
                        var checkedSettings = new Dictionary<string, string>(measuredEffectiveValues(), StringComparer.Ordinal);
                        checkedSettings["PRINTER"] = "2";
                        checkedSettings["COMMTYPE"] = "1";
                        checkedSettings["PSRIAL"] = candidate.Address;
                        checkedSettings["PSRIALNUMBER"] = candidate.Address;
                        // Bluetooth identity fields are added only for the Blue driver. Other
                        // drivers are tested with the address alone.
                        if (candidate.Driver == "Blue")
                        {
                            checkedSettings["BTID"] = candidate.Address;
                            checkedSettings["BTCHOICE"] = selected.Item2;
                        }
                        StationDeviceSnapshot current = new(baseline.Station, checkedSettings);
                        using CancellationTokenSource test = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                        test.CancelAfter(TimeSpan.FromSeconds(30));
                        Task<string> result = _cart.PrintPrinterTestAsync(current, baseline.Station.TerminalId, candidate, test.Token);
                        status.Text = await result + " · Bluetooth connection verified.";
                    }
                    catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested) { status.Text = "Printer test timed out. The active Bluetooth job was released; another kitchen printer must not switch automatically."; }
                    catch (Exception ex) { status.Text = "Connection test failed · " + UserFacingMessages.Text(ex.Message); }
                    finally { busy = false; if (!closed) foreach (Button button in deviceActions) button.IsEnabled = !busy; }
                }, "slate", null, 15);
                test.MinHeight = 52;
                deviceActions.Add(test);
                Button repair = Ui.Button("Pair / Use selected", delegate {
                    if (busy) return;
                    Tuple<StationPrinterDevice, string, bool>? selected = found.SelectedItem as Tuple<StationPrinterDevice, string, bool>;
                    if (selected is null || found.Visibility != Visibility.Visible) { status.Text = "Detect first, choose its exact printer, then pair or repair that selected device."; return; }
                    StationPrinterDevice candidate = selected.Item1;
                    busy = true;
                    foreach (Button button in deviceActions) button.IsEnabled = false;
                    status.Text = "Pairing selected printer if needed, then selecting its Windows printer · PIN 0000…";
                    try
                    {
                        // Pairing uses the fixed name "Printer" and PIN "0000" and runs on the UI
                        // thread. No other button can start meanwhile, because busy is set.
                        Tuple<bool, string> result = StationPrinterInventory.EnsureBluetoothPairedAndInstalled(candidate, "Printer", "0000");
                        // A false result is raised as an exception so its message goes through the
                        // same user-facing catch as any other failure.
                        if (!result.Item1) throw new Exception(result.Item2);
                        // Health is recorded only after pairing succeeds. Maintained choices come
                        // from this record and are listed first in later detections.
                        OblaRo.Connection.StationPrinterRuntimeHealth.Record(candidate, success: true);
                        status.Text = result.Item2 + " · Bluetooth device is paired to Windows, readable and named Printer. Repair connection recreates this selected printer only.";
                    }
                    catch (Exception ex) { status.Text = "Pair / Use selected · " + UserFacingMessages.Text(ex.Message); }
                    finally { busy = false; if (!closed) foreach (Button button in deviceActions) button.IsEnabled = !busy; }
                }, "slate", null, 15);
                repair.MinHeight = 52;
                deviceActions.Add(repair);
                Ui.Put(detect, detectButton, 0, 0, 1, 1);
                Ui.Put(detect, test, 0, 1, 1, 1);
                Ui.Put(detect, repair, 0, 2, 1, 1);
                panel.Children.Add(detect);
                Grid advanced = Ui.Grid("Auto", "*,*", 8);
                advanced.Margin = new Thickness(0, 8, 0, 6);
                Button repairConnection = Ui.Button("Install / Pair in Windows", async delegate {
                    if (busy) return;
                    busy = true;
                    foreach (Button button in deviceActions) button.IsEnabled = false;
                    status.Text = "Preparing the selected Bluetooth printer… Follow only the guided Windows steps; nearby devices will not be rebound.";
                    try
                    {
                        // Power off / remove Bluetooth / power on can legitimately keep
                        // silence while its BluetoothSerialPort waits. Bound every send
                        // attempt tightly, back off between failures, and validate a real
                        // ESC/POS response instead of treating TCP open as readiness.
                        StationDeviceSnapshot current = new(baseline.Station, measuredEffectiveValues());
                        // Installation is allowed only when the current communication setting
                        // parses (ignoring case) to Bluetooth. Any other medium is rejected with
                        // the mismatch description.
                        if (!Enum.TryParse(current.Text("COMMTYPE"), ignoreCase: true, out StationDeviceCommunication communication) || communication != StationDeviceCommunication.Bluetooth) throw new InvalidOperationException(StationPrinterInventory.Describe(OblaRo.Connection.DemoPrinterHardwareState.MediumMismatch));
                        // Validation runs on a copy with PSRIAL, PSRIALNUMBER and BTID blanked, so
                        // a missing or stale address does not block installing the printer.
                        new StationDeviceSnapshot(current.Station, new Dictionary<string, string>(current.Values, StringComparer.Ordinal) { ["PSRIAL"] = "", ["PSRIALNUMBER"] = "", ["BTID"] = "" }).ValidateProtocolDevices();
                        Tuple<bool, string> result = StationPrinterInventory.InstallBluetooth(requireBuild2: true);
                        using CancellationTokenSource validation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                        validation.CancelAfter(TimeSpan.FromSeconds(30));
                        status.Text = result.Item2 + " Verifying it with a required 35 mm test…";
                        // The install counts as verified only when the test print completes within
                        // 30 seconds. A null device means the configured printer is tested.
                        string probe = await _cart.PrintPrinterTestAsync(current, current.Station.TerminalId, null, validation.Token);
                        status.Text = result.Item2 + " " + probe + ".";
                    }
                    catch (Exception ex) { status.Text = "Install / Pair in Windows · " + UserFacingMessages.Text(ex.Message); }
                    finally { busy = false; if (!closed) foreach (Button button in deviceActions) button.IsEnabled = !busy; }
                }, "blue", null, 15);
                repairConnection.MinHeight = 52;
                deviceActions.Add(repairConnection);
                Button advancedRepair = Ui.Button("Repair connection · PIN 0000", async delegate {
                    if (busy) return;
                    busy = true;
                    foreach (Button button in deviceActions) button.IsEnabled = false;
                    status.Text = "Repairing the selected Printer-named Bluetooth connection without changing or deleting its hardware address… PIN 0000.";
                    try
                    {
                        StationDeviceSnapshot current = new(baseline.Station, measuredEffectiveValues());
                        // Repair works from the current editor values, not the saved baseline, so
                        // it targets the printer selected on screen.
                        Tuple<bool, string> result = StationPrinterInventory.RepairSelectedPrinterConnection(current);
                        if (!result.Item1) throw new Exception(result.Item2);
                        // The identity fields are validated after the repair and before the test
                        // print, so a bad value stops the check before anything is printed.
                        StationDeviceSettings.ValidateValue("BTID", current.Text("BTID"));
                        StationDeviceSettings.ValidateValue("BTCHOICE", current.Text("BTCHOICE"));
                        StationDeviceSettings.ValidateValue("PSRIAL", current.Text("PSRIAL"));
                        deviceTest?.Dispose();
                        using CancellationTokenSource validation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                        validation.CancelAfter(TimeSpan.FromSeconds(30));
                        // The test is started before the status text changes and is awaited
                        // afterwards. Its failure still reaches the catches below.
                        Task<string> ownershipTest = _cart.PrintPrinterTestAsync(current, current.Station.TerminalId, null, validation.Token);
                        status.Text = result.Item2 + " Verifying the repaired printer with a required 35 mm test…";
                        string probe = await ownershipTest;
                        status.Text = result.Item2 + " " + probe + ".";
                    }
                    catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested) { status.Text = "Printer repair test timed out. No cash drawer was opened; another kitchen printer must not switch automatically."; }
                    catch (Exception ex) { status.Text = "Printer repair failed · " + UserFacingMessages.Text(ex.Message); }
                    finally { busy = false; if (!closed) foreach (Button button in deviceActions) button.IsEnabled = !busy; }
                }, "slate", null, 15);
                advancedRepair.MinHeight = 52;
                deviceActions.Add(advancedRepair);
                Ui.Put(advanced, repairConnection, 0, 0);
                Ui.Put(advanced, advancedRepair, 0, 1);
                panel.Children.Add(advanced);
                Button direct = Ui.Button("Print test", async delegate {
                    if (busy) return;
                    busy = true;
                    foreach (Button button in deviceActions) button.IsEnabled = false;
                    status.Text = "Testing saved Bluetooth printer…";
                    try
                    {
                        // The test prints from the current editors, including unsaved edits, but
                        // never saves them.
                        StationDeviceSnapshot current = new(baseline.Station, measuredEffectiveValues());
                        using CancellationTokenSource test = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                        test.CancelAfter(TimeSpan.FromSeconds(30));
                        Task<string> result = _cart.PrintPrinterTestAsync(current, current.Station.TerminalId, null, test.Token);
                        status.Text = await result + " · Save unchanged unless you edited settings.";
                    }
                    catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested) { status.Text = "Printer test timed out. The Bluetooth job was released; another kitchen printer must not switch automatically."; }
                    catch (Exception ex) { status.Text = "Test failed · " + UserFacingMessages.Text(ex.Message); }
                    finally { busy = false; if (!closed) foreach (Button button in deviceActions) button.IsEnabled = !busy; }
                }, "blue", null, 16);
                direct.MinHeight = 52;
                direct.Margin = new Thickness(0, 0, 0, 6);
                deviceActions.Add(direct);
                panel.Children.Add(direct);
                Button testInvoice = Ui.Button("Test invoice printer", TestInvoicePrinter, "slate", null, 16);
                testInvoice.MinHeight = 52;
                testInvoice.Margin = new Thickness(0, 0, 0, 6);
                deviceActions.Add(testInvoice);
                panel.Children.Add(testInvoice);

                TextBlock printerHelp = Ui.Text("Detect nearby Classic Bluetooth devices. Select your ESC/POS printer, then Pair / Use selected. Pair / Use selected uses PIN 0000 if pairing is needed. Repair connection replaces only the selected printer pairing when you press it. No automatic repair. Install / Pair in Windows keeps the manual wizard. Only Bluetooth names starting with Printer are listed. Save / Send uses the selected device and destination. Print test sends a test without saving; each Bluetooth print closes its connection. Test invoice printer uses the saved invoice route and reports No receipt/local-save status.", 13, false, "Muted"); printerHelp.TextWrapping = TextWrapping.Wrap; panel.Children.Add(printerHelp);
            }
            if (group is "Pinpad" or "Display")
            {
                Button native = Ui.Button(group == "Pinpad" ? "Find / Test JALRERA PINPAD" : "Detect / Configure DSP-A01", delegate { TestNativeDevice(group); }, "blue", group == "Pinpad" ? "card" : "terminal", 16);
                native.Margin = new Thickness(0, 14, 0, 0);
                native.MinHeight = 54;
                deviceActions.Add(native);
                panel.Children.Add(native);
                TextBlock pinpadHelp = Ui.Text(group == "Pinpad" ? "JALRERA: checks the saved IP first, then searches by terminal serial if needed. No payment is sent." : "Detects the connected RP-F10, prepares its native display route and confirms the DSP-A01. Receipt routing is preserved.", 13, false, "Muted");
                panel.Children.Add(pinpadHelp);
                if (group == "Pinpad") { pinpadTest = native; pinpadHint = pinpadHelp; }
            }
            return panel;
        }

        async void TestInvoicePrinter()
        {
            if (busy) return;
            busy = true;
            foreach (Button button in deviceActions) button.IsEnabled = false;
            status.Text = "Testing station invoice printer… No receipt or stored sale is created.";
            try
            {
                StationDeviceSnapshot current = new(baseline.Station, measuredEffectiveValues());
                // At least one of PSRIAL or PSRIALNUMBER must be set. The test never falls back to
                // a Windows default printer.
                if (current.Text("PSRIAL").Length == 0 && current.Text("PSRIALNUMBER").Length == 0) throw new InvalidOperationException("Select and save this station's invoice printer before Test invoice printer. Windows default printers are not used.");
                using CancellationTokenSource test = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                test.CancelAfter(TimeSpan.FromSeconds(30));
                // A 30 second limit applies, tied to the window lifetime.
                Task<string> result = _cart.PrintStationInvoiceTestAsync(current, current.Station.TerminalId, test.Token);
                status.Text = await result + " · Invoice printer identity and communication tested; no invoice was stored or printed for a sale.";
            }
            catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested) { status.Text = "Invoice printer test timed out. Its device usage was released; kitchen printers were not changed."; }
            catch (Exception ex) { status.Text = UserFacingMessages.Text(ex.Message); }
            finally { busy = false; if (!closed) foreach (Button button in deviceActions) button.IsEnabled = !busy; }
        }

        void ShowGroup(string group)
        {
            active = group;
            // Only the chosen group is visible. Tabs are restyled through resource references so
            // theme changes still apply.
            foreach (var (name, groupPanel) in groups)
                groupPanel.Visibility = name == group ? Visibility.Visible : Visibility.Collapsed;
            foreach (var (name, tab) in tabButtons)
            {
                bool selected = name == group;
                tab.SetResourceReference(Control.BackgroundProperty, selected ? "Selection" : "Panel");
                tab.SetResourceReference(Control.ForegroundProperty, selected ? "SelectionInk" : "Ink");
                tab.SetResourceReference(Control.BorderBrushProperty, selected ? "Accent" : "Edge");
                // The Display tab is captioned "Customer display". Selected tabs get a bullet
                // prefix.
                tab.Content = (selected ? "●  " : "") + (name == "Display" ? "Customer display" : name);
            }
            scroll.ScrollToTop();
        }

        void RefreshPinpadProtocol()
        {
            if (editors.GetValueOrDefault("COMMTYPE") is not ComboBox protocol) return;
            ComboBox? pinpadProcessor = editors.GetValueOrDefault("PROCESSOR") as ComboBox;
            // The processor comes from the on-screen combo when one exists, otherwise from the
            // saved value. Processor "2" switches to the CodePay wording and port.
            string processor = pinpadProcessor is not null ? Selected(pinpadProcessor) : baseline.Text("PROCESSOR");
            if (pinpadTest is not null) SetButtonLabel(pinpadTest, processor == "2" ? "Find / Test CodePay PINPAD" : "Find / Test JALRERA PINPAD");
            if (pinpadHint is not null) pinpadHint.Text = processor == "2" ? "CodePay: checks IP and finds the terminal by SN. Confirms its identity without a payment. Default port: 35779." : "JALRERA: checks the saved IP first, then searches by terminal serial if needed. No payment is sent. Default port: 10009.";
            // The current protocol choice is kept, falling back to the saved one, so rebinding the
            // list does not lose the staff's choice.
            string chosen = Selected(protocol) ?? baseline.Values.GetValueOrDefault("COMMTYPE");
            // The previous binding state is restored rather than cleared, so a caller that is
            // already binding keeps its suppression after this returns.
            bool restore = binding;
            binding = true;
            // The communication choices are rebound for the processor: variant 2 for processor
            // "2", otherwise 0.
            try { BindDeviceChoice(protocol, StationDeviceSettings.Fields.Single(x => x.Column == "COMMTYPE"), chosen, processor == "2" ? 2 : 0); }
            finally { binding = restore; }
            foreach (string name in new[] { "SERIALPORT", "BAUDRATE" })
                if (pinpadCells.TryGetValue(name, out Panel? cell)) cell.Visibility = processor == "2" ? Visibility.Collapsed : Visibility.Visible;
        }

        void ApplyCasScaleProfile()
        {
            // CAS PDII uses its own common physical profile. Write the machine
            // values directly rather than relying on a combo-box selection event.
            binding = true;
            SelectChoice("SC_BAUD", "5");
            SelectChoice("SC_DATA", "7");
            SelectChoice("SC_PARITY", "2");
            SelectChoice("SC_STOP", "0");
            SelectChoice("SC_FLOW", "78");
            SetText("SC_REQUEST", "W");
            binding = false;
            status.Text = "CAS PDII selected · Choose its COM port, then Save / Send.";
        }

        void SelectChoice(string name, string code)
        {
            var combo = editors.GetValueOrDefault(name) as ComboBox;
            if (combo is null) return;
            // A code that no item carries leaves the current selection unchanged.
            for (int index = 0; index < combo.Items.Count; index++)
                if (combo.Items[index] is DeviceSettingChoice choice && choice.Value == code) { combo.SelectedIndex = index; return; }
        }

        void SetText(string name, string value)
        {
            if (editors.GetValueOrDefault(name) is TextBox text) text.Text = value;
        }

        // This builds the full value set that Save and the tests act on. It starts from the saved
        // baseline, so fields without editors and the KIOSK field keep their saved values.
        Dictionary<string, string> measuredEffectiveValues()
        {
            var measured = new Dictionary<string, string>(baseline.Values, StringComparer.Ordinal);
            foreach (var field in StationDeviceSettings.Fields.Where(x => x.Column != "KIOSK"))
            {
                if (!editors.TryGetValue(field.Column, out Control? control)) continue;
                if (control is ComboBox combo)
                {
                    // A combo with no selection keeps the saved value instead of writing an empty
                    // one.
                    if (combo.SelectedIndex >= 0) measured[field.Column] = Selected(combo);
                }
                else if (control is TextBox text)
                {
                    string? saved = baseline.Values.GetValueOrDefault(field.Column);
                    string shown = field.Protocol ? StationDeviceSettings.Encode(saved ?? "") : saved ?? "";
                    // An unchanged text box yields the raw saved value, not a normalised copy.
                    // This way an encode/normalise round trip never shows up as a change in the
                    // Difference patch.
                    measured[field.Column] = text.Text == shown ? saved! : StationDeviceSettings.Normalize(field.Column, text.Text ?? "");
                }
            }
            return measured;
        }

        async void TestNativeDevice(string group)
        {
            if (busy || closed) return;
            busy = true;
            foreach (Button button in deviceActions) button.IsEnabled = false;
            try
            {
                StationDeviceSnapshot current = new(baseline.Station, measuredEffectiveValues());
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                // The running test's cancellation source is exposed while it runs and cleared in
                // finally.
                deviceTest = timeout;
                // The PINPAD gets 50 seconds and the display 40 seconds.
                timeout.CancelAfter(TimeSpan.FromSeconds(group == "Pinpad" ? 50 : 40));
                if (group == "Pinpad")
                {
                    // PINPAD tests are refused while a JALRERA or EWIC payment is pending on the
                    // current cart, so a test never competes with a live payment.
                    if (JalreraPayments.Pending(_cart.Current) is not null || EwicPayments.Pending(_cart.Current) is not null) throw new InvalidOperationException("Finish or review the pending payment before testing the PINPAD.");
                    if (current.Number("PROCESSOR") == 2)
                    {
                        status.Text = "Finding CodePay and confirming its serial number… No payment is sent.";
                        OblaRo.Core.StationDeviceProbeResult detected = await OblaRo.Connection.CodePayTerminalClient.DetectLanAsync(current, timeout.Token);
                        // If the window closed during the network search, the detected values are
                        // dropped.
                        if (closed) return;
                        if (detected.Passed && detected.Values is not null)
                        {
                            // Every detected value is validated before any is written, so a bad
                            // value leaves all editors untouched.
                            foreach (var pair in detected.Values) StationDeviceSettings.ValidateValue(pair.Key, pair.Value);
                            foreach (var pair in detected.Values)
                                if (pair.Key == "COMMTYPE") SelectChoice(pair.Key, pair.Value);
                                else SetText(pair.Key, pair.Value);
                        }
                        status.Text = detected.Message;
                        return;
                    }
                    status.Text = "Checking the saved PINPAD connection… No payment is sent.";
                    Progress<string> progress = new(message => { if (!closed) status.Text = message; });
                    OblaRo.Core.JalreraTerminalSettings found = await OblaRo.Connection.JalreraTerminalLocator.ResolveAsync(current.JalreraSettings(), progress, timeout.Token);
                    using OblaRo.Connection.JalreraTerminalClient client = await Task.Run(() => new OblaRo.Connection.JalreraTerminalClient(found with { TimeoutMilliseconds = 1500 }));
                    // The UART route identifies by serial port, and every other route by address.
                    // A null identity is treated as a failure, and no editor has been changed at
                    // that point.
                    OblaRo.Connection.JalreraTerminalIdentity identity = await Task.Run(() => client.Identify(found.Communication == "UART" ? found.SerialPort : found.Address), timeout.Token) ?? throw new IOException("The PINPAD answered without a readable identity. No settings were changed.");
                    // Only the route that answered is written back. The IP address and serial port
                    // fields never both change.
                    if (found.Communication == "TCP") SetText("IPADDRESS", found.Address); else SetText("SERIALPORT", found.SerialPort);
                    SetText("SNPAX", identity.SerialNumber);
                    status.Text = $"PINPAD confirmed · {identity.Model} · Serial {identity.SerialNumber} · {(found.Communication == "UART" ? found.SerialPort : found.Address + ":" + found.Port)} · Press Save / Send to keep the detected values.";
                    return;
                }
                if (current.Number("PRINTER") != 2 && current.Number("DISPLAY") != 3) throw new InvalidOperationException("Select Seiko printer type 2 or Seiko SII DSP before detection.");
                status.Text = "Detecting the RP-F10 and DSP-A01…";
                var result = await DetectAndTestDisplayAsync(current, timeout.Token);
                // The display registration is repaired once, and detection retried, only for
                // printer type 2 in an offline-setup state. Any later failure ends the check.
                if (!result.Item1 && current.Number("PRINTER") == 2 && DisplayHasOfflineSetupState(result.Item2))
                {
                    status.Text = "Preparing DSP-A01 Line Display in Windows…";
                    await RepairDisplayRegistrationAsync(timeout.Token);
                    status.Text = "Preparation completed · Confirming physical display communication…";
                    result = await DetectAndTestDisplayAsync(current, timeout.Token);
                }
                if (!result.Item1) throw new IOException(result.Item2);
                SelectChoice("DISPLAY", "3");
                var detectedValues = measuredEffectiveValues();
                // Detection persists right away, but only when the measured values differ from the
                // baseline.
                StationDevicePatch verified = baseline.Difference(detectedValues);
                if (verified.Changes.Count != 0)
                {
                    verified.Validate();
                    new StationDeviceSnapshot(baseline.Station, detectedValues).ValidateChangedDevices(verified);
                    var merged = new Dictionary<string, string>(baseline.Values, StringComparer.Ordinal);
                    foreach (var pair in detectedValues) merged[pair.Key] = pair.Value;
                    StationDeviceSnapshot saved = new(baseline.Station, merged);
                    await _cart.SaveStationDeviceSettingsAsync(saved, verified, timeout.Token);
                    // The baseline moves to the saved snapshot so a later Save compares against it
                    // and does not resend these values.
                    baseline = saved;
                }
                status.Text = result.Item2 + " · Installed and saved locally. Server synchronization is pending confirmation.";
            }
            catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested) { status.Text = "Device test timed out. Temporary connections were released; OblaRo remains available."; }
            catch (Exception ex) { status.Text = "Device check · " + UserFacingMessages.Text(ex.Message); }
            finally { deviceTest = null; busy = false; if (!closed) foreach (Button button in deviceActions) button.IsEnabled = !busy; }
        }

        async void SaveDevices()
        {
            if (busy || closed) return;
            busy = true;
            foreach (Button button in deviceActions) button.IsEnabled = false;
            try
            {
                // Staging can throw when no device was picked. That ends Save in the catch, before
                // anything is persisted.
                stageChosenPrinter();
                Dictionary<string, string> submitted = measuredEffectiveValues();
                StationDevicePatch patch = baseline.Difference(submitted);
                // A plain Save must not revalidate every installed device.
                if (patch.Changes.Count == 0)
                {
                    using CancellationTokenSource verification = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    {
                        verification.CancelAfter(TimeSpan.FromSeconds(10));
                        status.Text = active == "Printer"
                            ? await _cart.DescribeSavedReceiptPrinterAsync(new StationDeviceSnapshot(baseline.Station, submitted), verification.Token)
                            : "No new changes. Existing saved settings were retained.";
                    }
                    return;
                }
                // The patch and the changed devices are both validated before the write. Either
                // one failing leaves the baseline and the stored settings untouched.
                patch.Validate();
                new StationDeviceSnapshot(baseline.Station, submitted).ValidateChangedDevices(patch);
                using CancellationTokenSource persistenceTimeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                {
                persistenceTimeout.CancelAfter(TimeSpan.FromSeconds(20));
                // The saved snapshot is the baseline overlaid with the submitted values. Keys
                // present only in the baseline are preserved.
                var merged = new Dictionary<string, string>(baseline.Values, StringComparer.Ordinal);
                foreach (var pair in submitted) merged[pair.Key] = pair.Value;
                StationDeviceSnapshot next = new(baseline.Station, merged);
                status.Text = await _cart.SaveStationDeviceSettingsAsync(next, patch, persistenceTimeout.Token);
                // The baseline advances only after the save call returns.
                baseline = next;
                }
            }
            catch (Exception saveError)
            {
                status.Text = "Settings not saved · " + UserFacingMessages.Text(saveError.Message);
                // Every failure path, including a staging error, is recorded as a failure, and the
                // previously saved configuration is reported as kept.
                _cart.RecordSaleFailure(
                    "station.devices.save", saveError,
                    "Local station settings were not confirmed saved; previous saved configuration retained.");
            }
            finally { busy = false; if (!closed) foreach (Button button in deviceActions) button.IsEnabled = !busy; }
        }

    }
}
