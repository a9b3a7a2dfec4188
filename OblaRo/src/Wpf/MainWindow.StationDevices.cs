/*
 * Builds two cards on the main window: an editor for this station's device settings and a
 * read-only list of device helper states. ShowStationDevices reads the settings, lays any pending
 * local edit over them and builds one tab per device group. Every editor goes into a dictionary
 * keyed by its column, and the nested handlers share the local variables values, baseline, busy,
 * binding, closed and deviceTest. Save, reload, the Bluetooth printer actions and the native
 * device tests each check and set busy, so only one runs at a time, and Close cancels whatever
 * token source sits in deviceTest. Saving diffs the editors against baseline, validates the patch,
 * passes it to the cart and then moves baseline to the saved values.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using OblaRo.App;
using OblaRo.Core;
using OblaRo.Connection;
using OblaRo.Storage;
using Microsoft.Win32;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Declared async void, so any failure of the initial read must be caught here. The card is
    /// built only after a successful read, and it is not built if the window began closing during
    /// the await.
    /// </summary>
    private async void ShowStationDevices()
    {
        // Opening is skipped while the processor is being set, the sale is busy or another dialog
        // covers the window, so a second editor never stacks over the first.
        if (_settingStationProcessor || _working || _modal || !_cart.Ready) return;
        // Declared outside the try so the read result is still in scope after the catch has had
        // its chance to return.
        PracticeSaleWorkspace.WpfStationDeviceDraft station;
        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            station = await _cart.ReadStationDeviceSettingsAsync(timeout.Token);
        }
        catch (Exception ex)
        {
            // A failed or timed-out read shows a notice and opens nothing, so no editor is ever
            // bound to partial data.
            Notice(UserFacingMessages.Text(ex.Message));
            return;
        }
        if (_closing) return;
        // A pending local edit that is neither applied nor in Review or Ignored is laid over the
        // read values, so the editors show the desired values.
        var values = new Dictionary<string, string?>(station.Snapshot.Values, StringComparer.Ordinal);
        // For example, an unapplied edit in state Committed that changes PRINTER to "2" makes the
        // PRINTER editor start at "2", even when the station still reads another value.
        if (station.Edit is { Applied: false, State: not ("Review" or "Ignored" or "LocalReview" or "LocalIgnored") })
            foreach (var change in station.Edit.Patch.Changes) values[change.Key] = change.Value.Desired;
        // The baseline copies the merged values, so pending edits count as unchanged.
        var baseline = new StationDeviceSnapshot(station.Snapshot.Station, new Dictionary<string, string?>(values, StringComparer.Ordinal));
        // Every editor is keyed by its column name. SelectChoice, SetText, measuredEffectiveValues
        // and the handlers find editors only through this map, so a column without an entry is
        // silently skipped by all of them.
        var editors = new Dictionary<string, Control>(StringComparer.Ordinal);
        // Maps each tab name to its page panel, and ShowGroup toggles these panels' visibility.
        var groups = new Dictionary<string, Panel>(StringComparer.Ordinal);
        // Holds the whole label-and-editor cell of each Pinpad field, so RefreshPinpadProtocol can
        // hide SERIALPORT and BAUDRATE together with their captions.
        Dictionary<string, Panel> pinpadCells = [];
        var tabButtons = new Dictionary<string, Button>(StringComparer.Ordinal);
        // Holds the printer list and destination combos, which Apply enables and disables with the
        // other editors.
        var devicePickers = new List<Control>();
        // Assigned when the Printer group is built in the loop below. That happens before the card
        // is shown, so Reload and Save can call it without a null check.
        Action clearChosenPrinter = null!;
        // binding mutes the selection handlers while code fills editors; busy marks a running
        // operation; closed is set once by Close and checked after every await.
        bool binding = false, busy = false, closed = false;
        TextBlock status = null!;
        Action stageChosenPrinter = null!;
        // Holds the name of the visible tab. Printer staging works only while the Printer tab is
        // shown, and a no-change save describes the receipt printer only from that tab.
        string active = "Printer";
        var deviceActions = new List<Button>();
        // Refers to the token source of the running device operation, so Close can cancel it. Each
        // operation clears it again in its finally block.
        CancellationTokenSource? deviceTest = null;
        // Set only when the Pinpad group is built; RefreshPinpadProtocol retitles this button and
        // its hint to match the selected processor.
        Button? pinpadTest = null;
        TextBlock? pinpadHint = null;
        ScrollViewer scroll = null!;
        // Declared before the layout code because the local functions and lambdas below capture
        // these variables before they are assigned.
        Button save = null!, reload = null!;
        Action close = null!;
        SizeChangedEventHandler resize = null!;
        const int rowHeight = 48;

        // The five rows are used in order for the heading, the tab grid, the scrolling pages, the
        // status line and the footer buttons.
        PosGrid body = Ui.Grid("Auto,Auto,*,Auto,56", "*", 0, 10);
        body.Margin = new Thickness(18);
        // Called once by hand, with empty arguments, so the body has its height before SizeChanged
        // is hooked.
        Resize(this, null!);
        StackPanel heading = new();
        heading.Children.Add(Ui.Text($"Station {baseline.Station:00} · Devices", 27, true, "Ink"));
        heading.Children.Add(Ui.Text("Current station with local SQLite changes · SClient sends them through LOGSERVER in the background.", 14, false, "Accent"));
        Ui.Put(body, heading, 0, 0);
        // Seven tabs in a three-by-three grid: index i goes to row i / 3 and column i % 3, so
        // Pinpad (index 4) lands at row 1, column 1 and Fingerprint (index 6) at row 2, column 0.
        PosGrid tabs = Ui.Grid("48,48,48", "*,*,*", 8, 8);
        string[] names = ["Station", "Scanner / scale", "Scale", "Printer", "Pinpad", "Display", "Fingerprint"];
        for (int i = 0; i < names.Length; i++)
        {
            string name = names[i];
            // Only the caption is renamed; the tab keeps the name "Display" as its key.
            Button tab = Ui.Button(name == "Display" ? "Customer display" : name, () => ShowGroup(name), "slate", null, 15);
            tabButtons[name] = tab;
            Ui.Put(tabs, tab, i / 3, i % 3);
        }
        Ui.Put(body, tabs, 1, 0);
        Grid pages = new();
        // All group panels share the single cell of pages; only visibility decides which one
        // shows, and the scroll viewer scrolls that one.
        scroll = new ScrollViewer { Content = pages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, PanningMode = PanningMode.VerticalOnly };
        Ui.Put(body, scroll, 2, 0);
        // The first status line reflects the state of the last edit returned with the read.
        status = Ui.Text(StationDeviceStatusText(station.Edit), 14, false, "Accent");
        Ui.Put(body, status, 3, 0);
        PosGrid footer = Ui.Grid("56", "*,*,*", 10, -1);
        reload = Ui.Button("Reload", Reload, "slate", "refresh", 17);
        Ui.HorizontalButton(reload, 23);
        save = Ui.Button("Save / Send", SaveDevices, "green", null, 17);
        // Exit calls close through a lambda because close only gets its value when the card is
        // shown below.
        Button exit = Ui.Button("Exit", () => close(), "red", null, 17);
        Ui.Put(footer, reload, 0, 0);
        Ui.Put(footer, save, 0, 1);
        Ui.Put(footer, exit, 0, 2);
        Ui.Put(body, footer, 4, 0);
        // Building each group also fills editors, pinpadCells, deviceActions and the printer
        // delegates as side effects, so later code assumes this loop has run.
        foreach (string name in names)
        {
            Panel panel = DeviceGroup(name);
            panel.Visibility = Visibility.Collapsed;
            groups[name] = panel;
            pages.Children.Add(panel);
        }
        // The dialog opens on the Printer tab, because active starts as "Printer".
        ShowGroup(active);
        // Must run after every group exists, because it reads the PROCESSOR and COMMTYPE editors
        // and the Pinpad button, hint and cells.
        RefreshPinpadProtocol();
        // The handler is kept in a variable so Close can unsubscribe the same delegate it
        // subscribed.
        resize = Resize;
        SizeChanged += resize;
        // Close is handed to ShowEmbeddedCard, and the action it returns is the one the Exit
        // button invokes.
        close = ShowEmbeddedCard(body, 930, Close);
        exit.Focus();

        void Resize(object sender, SizeChangedEventArgs e)
        {
            // Keeps the body between 560 and 820 pixels; a 700 pixel window gives 665.
            body.Height = Math.Max(560, Math.Min(820, ActualHeight - 35));
        }

        // Closing marks the dialog closed, so pending async handlers stop writing to it. Only the
        // operation registered in deviceTest is cancelled; reload and save use their own token
        // sources.
        void Close()
        {
            closed = true;
            deviceTest?.Cancel();
            SizeChanged -= resize;
        }

        // Enables or disables the footer buttons, every editor, every device action and both
        // printer pickers together, based only on busy.
        void Apply()
        {
            save.IsEnabled = reload.IsEnabled = !busy;
            foreach (Control editor in editors.Values) editor.IsEnabled = !busy;
            foreach (Button action in deviceActions) action.IsEnabled = !busy;
            foreach (Control selector in devicePickers) selector.IsEnabled = !busy;
        }

        // Rereads the station and rebinds every editor in place without rebuilding the card.
        async void Reload()
        {
            // A reload is refused while any other device action holds busy, and after Close.
            if (busy || closed) return;
            busy = true; Apply();
            try
            {
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                PracticeSaleWorkspace.WpfStationDeviceDraft reloaded = await _cart.ReadStationDeviceSettingsAsync(timeout.Token);
                if (closed) return;
                // A different station number aborts the reload before any editor changes; the
                // catch shows the message and the old values stay.
                if (reloaded.Snapshot.Station != baseline.Station)
                    throw new InvalidOperationException("The station changed. Close and reopen Devices.");
                var reloadedValues = new Dictionary<string, string?>(reloaded.Snapshot.Values, StringComparer.Ordinal);
                // A pending edit is shown as if applied, unless it was already applied or sits in
                // Review or Ignored, so the editors show what a save would store.
                if (reloaded.Edit is { Applied: false, State: not ("Review" or "Ignored" or "LocalReview" or "LocalIgnored") })
                    foreach (var change in reloaded.Edit.Patch.Changes) reloadedValues[change.Key] = change.Value.Desired;
                // Any printer chosen from the Bluetooth list belongs to the old values.
                clearChosenPrinter();
                // While binding is set, selection handlers skip their side effects, so filling the
                // combos does not rewrite PPORT or apply the scale profile.
                binding = true;
                try
                {
                    // The processor number is taken from the reloaded values, not from the
                    // PROCESSOR combo, because that combo may not have been rebound yet in this
                    // loop.
                    int processor = new StationDeviceSnapshot(baseline.Station, reloadedValues).Number("PROCESSOR");
                    foreach (StationDeviceField field in StationDeviceSettings.Fields)
                        if (editors.TryGetValue(field.Column, out Control? editor))
                        {
                            string? stored = reloadedValues.GetValueOrDefault(field.Column);
                            // Combos are rebound from the stored code. Text boxes show protocol
                            // fields in encoded form, and a missing value shows as empty text.
                            if (editor is ComboBox combo) BindDeviceChoice(combo, field, stored, processor);
                            else if (editor is TextBox text) text.Text = field.Protocol ? StationDeviceSettings.Encode(stored ?? "") : stored ?? "";
                        }
                    // values and baseline are replaced together only after every editor is bound;
                    // the baseline gets its own copy so later edits to values do not move it.
                    values = reloadedValues;
                    baseline = new StationDeviceSnapshot(reloaded.Snapshot.Station, new Dictionary<string, string?>(reloadedValues, StringComparer.Ordinal));
                }
                finally { binding = false; }
                // Runs after binding is cleared, so the COMMTYPE choices and Pinpad captions
                // follow the reloaded processor.
                RefreshPinpadProtocol();
                status.Text = "Station settings reloaded. " + StationDeviceStatusText(reloaded.Edit);
            }
            catch (Exception exception)
            {
                // The error is shown only while open; values and baseline keep their earlier state
                // because they are assigned only after binding succeeds.
                if (!closed) status.Text = UserFacingMessages.Text(exception.Message);
            }
            finally { busy = false; if (!closed) Apply(); }
        }

        // Builds one tab page: a note, a two-column grid with one editor per field of this
        // section, and extra device buttons for Printer, Pinpad and Display.
        Panel DeviceGroup(string group)
        {
            StackPanel panel = new() { Margin = new Thickness(0, 4, 0, 4) };
            // The Scale tab shows its own fixed note; the other tabs take theirs from GroupNote.
            panel.Children.Add(Ui.Text(group == "Scale" ? "CAS PDII: select its COM port. Live weight uses 9600 / 7 / Even / 1 and W + CR every 400 ms." : GroupNote(group), 14, false, "Muted"));
            // KIOSK is never given an editor here. measuredEffectiveValues also skips it, so its
            // stored value passes through a save unchanged.
            var fields = StationDeviceSettings.Fields.Where(field => field.Section == group && field.Column != "KIOSK").ToArray();
            // One Auto row per pair of fields: five fields give (5 + 1) / 2 = 3 rows, and the
            // fifth field sits alone at row 2, column 0.
            var grid = Ui.Grid(string.Join(',', Enumerable.Repeat("Auto", (fields.Length + 1) / 2)), "*,*", 18, 10);
            grid.Margin = new Thickness(0, 12, 0, 0);
            for (int index = 0; index < fields.Length; index++)
            {
                var field = fields[index];
                StackPanel cell = new();
                cell.Children.Add(Ui.Text(field.Label, 13, false, "Accent"));
                Control input;
                // A field that has a choice list gets a combo box; every other field gets a text
                // box.
                if (field.Choices is not null)
                {
                    ComboBox combo = new() { MinHeight = rowHeight, FontSize = 17 };
                    PaintEditor(combo);
                    // The initial choices are filtered with the baseline processor number, the
                    // same number Reload derives from its own values.
                    BindDeviceChoice(combo, field, values.GetValueOrDefault(field.Column), baseline.Number("PROCESSOR"));
                    input = combo;
                    combo.SelectionChanged += delegate(object? sender, SelectionChangedEventArgs changed) {
                        // Changes made by code while binding is set are ignored, and so are events
                        // whose sender is not a combo box.
                        if (binding || sender is not ComboBox changedCombo) return;
                        if (field.Column == "PRINTER") {
                            // Changing the printer type drops any pending Bluetooth pick, so Save
                            // will not stage a printer for the old type.
                            clearChosenPrinter();
                            status.Text = Selected(changedCombo) == "2" ? "RP-F10 selected · Use selected, then Save / Send. Target reads 1090x1090 when available. No German rewrite is possible." : "Printer type updated · Select a device and press Use selected before Save / Send.";
                        }
                        else if (field.Column == "DISPLAY") status.Text = Selected(changedCombo) == "3" ? "DSP-A01 selected · Test display, then Save / Send." : "Display type updated · Order display remains a safe local mirror.";
                        else if (field.Column == "SCALE" && Selected(changedCombo) == "2") ApplyCasScaleProfile();
                        else if (field.Column == "PROCESSOR")
                        {
                            if (editors.GetValueOrDefault("PPORT") is TextBox portText)
                                portText.Text = StationDeviceSettings.PinpadPortForProcessor(portText.Text, Selected(changedCombo) == "2" ? 2 : Selected(changedCombo) == "1" ? 1 : 0);
                            RefreshPinpadProtocol();
                        }
                    };
                }
                else
                {
                    TextBox text = new() {
                        MinHeight = rowHeight - 2, FontSize = 17,
                        Text = field.Protocol ? StationDeviceSettings.Encode(values.GetValueOrDefault(field.Column) ?? "") : values.GetValueOrDefault(field.Column) ?? ""
                    };
                    // Protocol fields allow 24 characters of encoded text; other fields use their
                    // declared length, or 16 when the length is 0 or less.
                    text.MaxLength = field.Protocol ? 24 : field.Length > 0 ? field.Length : 16;
                    PaintEditor(text);
                    input = text;
                }
                cell.Children.Add(input);
                editors[field.Column] = input;
                // Only Pinpad cells are remembered, for the processor-based hiding in
                // RefreshPinpadProtocol.
                if (group == "Pinpad")
                    pinpadCells[field.Column] = cell;
                // Fields fill the grid left to right: index 3 goes to row 1, column 1.
                Ui.Put(grid, cell, index / 2, index % 2);
            }
            panel.Children.Add(grid);
            if (group == "Printer") {
                // The detected printer list stays collapsed until a detection returns at least one
                // printer, and each entry shows its Name.
                ComboBox found = new() { MinHeight = rowHeight - 2, FontSize = 16, DisplayMemberPath = "Name", Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 8) };
                PaintEditor(found);
                panel.Children.Add(found);
                // The three text columns that a chosen Bluetooth printer can be written into. The
                // receipt printer is first and selected.
                ComboBox destination = new() { MinHeight = rowHeight - 4, FontSize = 16, ItemsSource = new[] {
                    new DeviceSettingChoice("PRINTERNAME", "Receipt printer"),
                    new DeviceSettingChoice("PRINTERNET", "Kitchen printer 1"),
                    new DeviceSettingChoice("PRINTERAUX", "Kitchen printer 2")
                }, SelectedIndex = 0, Margin = new Thickness(0, 4, 0, 8) };
                PaintEditor(destination);
                panel.Children.Add(destination);
                devicePickers.Add(found);
                devicePickers.Add(destination);
                // selectionPending marks a printer picked from the list that Save has not applied
                // yet. updatingPrinterList silences the selection handlers while code replaces the
                // list.
                bool selectionPending = false, updatingPrinterList = false;
                // Clearing drops only the pending flag; the printer stays selected in the list,
                // but Save will no longer stage it.
                clearChosenPrinter = delegate { selectionPending = false; };
                void PrinterSelectionChanged()
                {
                    // Selection changes caused by code replacing the list, by a running operation
                    // or after Close do not count as a user choice.
                    if (updatingPrinterList || busy || closed) return;
                    // A pending choice exists only while a real printer item is selected.
                    selectionPending = found.SelectedItem is PairedBluetoothPrinter;
                    // The status line changes only when both a printer and a destination are
                    // selected.
                    if (selectionPending && found.SelectedItem is PairedBluetoothPrinter chosen && destination.SelectedItem is DeviceSettingChoice purpose)
                        status.Text = "Selected for " + purpose.Label + ": " + chosen.Target + ". Press Save / Send to keep it. No pairing or print was started.";
                }
                found.SelectionChanged += delegate { PrinterSelectionChanged(); };
                destination.SelectionChanged += delegate { PrinterSelectionChanged(); };
                // Typing into the chosen destination's own printer name discards the pending pick.
                foreach (string name in new[] { "PRINTERNAME", "PRINTERNET", "PRINTERAUX" }) if (editors.GetValueOrDefault(name) is TextBox manualText) manualText.TextChanged += delegate {
                    if (!busy && !binding && destination.SelectedItem is DeviceSettingChoice chosen && chosen.Value == name) clearChosenPrinter();
                };
                // Choosing a printer type or connection by hand while the receipt printer is the
                // destination discards the pending pick, which would set both to 0 on save.
                foreach (string name in new[] { "PRINTER", "VPORT" }) if (editors.GetValueOrDefault(name) is ComboBox manualCombo) manualCombo.SelectionChanged += delegate {
                    if (!busy && !binding && destination.SelectedItem is DeviceSettingChoice chosen && chosen.Value == "PRINTERNAME") clearChosenPrinter();
                };
                // Staging runs first on Save. It applies only on the Printer tab and only for a
                // choice made since the last list refresh; only the destination's own value is
                // written back.
                stageChosenPrinter = delegate {
                    if (active != "Printer" || !selectionPending) return;
                    if (found.SelectedItem is not PairedBluetoothPrinter printer || destination.SelectedItem is not DeviceSettingChoice purpose) return;
                    // The Bluetooth selection is applied to a snapshot of the current editor
                    // values, and only the destination's text box is refreshed from the result.
                    StationDeviceSnapshot updated = StationBluetoothSelection.Apply(new StationDeviceSnapshot(baseline.Station, measuredEffectiveValues()), purpose.Value, printer.Target);
                    SetText(purpose.Value, updated.Text(purpose.Value));
                    if (purpose.Value == "PRINTERNAME")
                    {
                        // A Bluetooth receipt route turns off the other routes, so PRINTER and
                        // VPORT are set to 0 and the named printer takes over.
                        SelectChoice("PRINTER", "0");
                        SelectChoice("VPORT", "0");
                    }
                    // Cleared so a second Save does not stage the same pick again.
                    selectionPending = false;
                };
                // Both pairing buttons: with useDestination the PIN 0000 path runs within 30 seconds
                // and the paired printer is placed in the chosen destination; without it Windows
                // shows its own pairing prompt, which waits for the user, and no setting changes.
                async void PairSelected(bool useDestination)
                {
                    // Both a detected printer and a destination must be selected, so nothing runs
                    // until the user has made both choices.
                    if (busy || closed) return;
                    if (found.SelectedItem is not PairedBluetoothPrinter selectedPrinter || destination.SelectedItem is not DeviceSettingChoice target)
                    {
                        status.Text = "Choose the printer and its destination first.";
                        return;
                    }
                    busy = true; Apply();
                    using CancellationTokenSource pairing = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    // Only the PIN path gets the 30 second limit; the Windows prompt path is
                    // cancelled only by Close or the end of the window lifetime.
                    if (useDestination) pairing.CancelAfter(TimeSpan.FromSeconds(30));
                    // Registering the source lets Close cancel a pairing that is still waiting.
                    deviceTest = pairing;
                    try
                    {
                        status.Text = useDestination ? $"Preparing {selectedPrinter.Name} with PIN 0000 if pairing is needed." : $"Preparing {selectedPrinter.Name}. Complete the Windows pairing prompt for this device.";
                        // The window handle is passed so the pairing call has an owner window.
                        nint owner = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                        string canonical = await BluetoothReceiptDevice.PrepareAsync(selectedPrinter.Target, owner, pairing.Token, useDestination);
                        if (closed) return;
                        if (useDestination)
                        {
                            // The canonical address returned by pairing is written into the
                            // destination's text box. The text-change handler skips clearing
                            // because busy is set, so the flag is cleared here by hand.
                            SetText(target.Value, canonical);
                            selectionPending = false;
                        }
                        // Same rule as staging: a Bluetooth receipt printer sets VPORT and PRINTER
                        // to the 0 choice.
                        if (useDestination && target.Value == "PRINTERNAME")
                        {
                            SelectChoice("VPORT", "0");
                            SelectChoice("PRINTER", "0");
                        }
                        // Only the entry whose target equals the canonical address returned by
                        // pairing is marked as paired.
                        PairedBluetoothPrinter[] refreshed = found.Items.Cast<PairedBluetoothPrinter>().Select(x => x.Target == canonical ? x with { IsPaired = true } : x).ToArray();
                        // Suppresses PrinterSelectionChanged while the list is swapped, so the
                        // swap does not recompute the pending pick.
                        updatingPrinterList = true;
                        try
                        {
                            found.ItemsSource = refreshed;
                            // First throws when the canonical address is not in the list; the
                            // general catch below then reports the pairing as failed.
                            found.SelectedItem = refreshed.First(x => x.Target == canonical);
                        }
                        finally { updatingPrinterList = false; }
                        status.Text = useDestination ? $"Bluetooth paired and connection confirmed. No receipt printed. Press Save / Send to keep {canonical}." : "Windows pairing and connection confirmed. No driver or receipt was installed/printed. Use Pair / Use selected to place this printer in the draft.";
                    }
                    catch (OperationCanceledException)
                    {
                        if (!closed) status.Text = "Pairing cancelled or interrupted. Complete or cancel any pending Windows prompt. Printer settings unchanged.";
                    }
                    catch (Exception ex)
                    {
                        if (!closed) status.Text = $"{BluetoothPrinterNotice.Failure(BluetoothPrinterPhase.Pairing, ex)} Printer settings unchanged.";
                        // The failure is recorded even when the card has already closed.
                        _cart.RecordSaleFailure("printer.bluetooth.pair", ex, "Bluetooth pairing/connection not confirmed; station printer settings were not changed.");
                    }
                    finally { deviceTest = null; busy = false; if (!closed) Apply(); }
                }

                // One row of three equal columns holding Detect, Check connection and Pair / Use
                // selected.
                Grid detect = Ui.Grid("Auto", "*,*,*", 8);
                detect.Margin = new Thickness(0, 8, 0, 0);
                Button detectButton = Ui.Button("Detect printer BT", async delegate {
                    if (busy || closed) return;
                    busy = true; Apply();
                    status.Text = "Detecting nearby Classic Bluetooth printers…";
                    using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    timeout.CancelAfter(TimeSpan.FromSeconds(15));
                    deviceTest = timeout;
                    try
                    {
                        // Each detection replaces the whole list; nothing from an earlier
                        // detection is kept.
                        IReadOnlyList<PairedBluetoothPrinter> printers = await BluetoothReceiptDevice.FindAsync(timeout.Token);
                        if (closed) return;
                        updatingPrinterList = true;
                        try
                        {
                            // A new list starts with no selection and no pending pick, so an
                            // earlier choice cannot be staged against a different list.
                            found.ItemsSource = printers;
                            found.SelectedIndex = -1;
                            selectionPending = false;
                        }
                        finally { updatingPrinterList = false; }
                        // An empty result hides the list again, so there is nothing left to
                        // select.
                        found.Visibility = printers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                        status.Text = printers.Count == 0
                            ? "No Bluetooth device whose name starts with Printer was found. Turn the printer on and detect again."
                            : "Choose a Printer device and its destination, then Save / Send. Pair / Use selected pairs only when requested. Nothing is saved until Save / Send.";
                    }
                    catch (Exception ex)
                    {
                        // The third argument is true only when this button's own 15 second limit
                        // fired, not when the window lifetime ended.
                        if (!closed) status.Text = BluetoothPrinterNotice.Failure(BluetoothPrinterPhase.Discovery, ex, timeout.IsCancellationRequested && !_lifetime.IsCancellationRequested) + " Printer settings unchanged.";
                        _cart.RecordSaleFailure("printer.bluetooth.discovery", ex, "Bluetooth discovery did not complete. Existing settings retained.");
                    }
                    finally { deviceTest = null; busy = false; if (!closed) Apply(); }
                }, "blue", null, 15);
                detectButton.MinHeight = 52;
                deviceActions.Add(detectButton);
                // Opens and closes a connection to the selected printer to check that it answers;
                // no data is printed.
                Button test = Ui.Button("Check connection", async delegate {
                    if (busy || closed) return;
                    if (found.SelectedItem is not PairedBluetoothPrinter printer) { status.Text = "Choose a paired Bluetooth printer first."; return; }
                    // A connection check needs an existing pairing; pairing is a separate step.
                    if (!printer.IsPaired) { status.Text = "Press Pair / Use selected to pair this device first."; return; }
                    busy = true; Apply();
                    using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    // The shortest limit of the printer actions, 10 seconds, because only a
                    // connection is opened.
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    deviceTest = timeout;
                    try
                    {
                        await BluetoothReceiptDevice.CheckConnectionAsync(printer.Target, timeout.Token);
                        if (!closed) status.Text = "Bluetooth connection confirmed and closed after this check. No receipt was printed.";
                    }
                    catch (Exception ex)
                    {
                        if (!closed) status.Text = BluetoothPrinterNotice.Failure(BluetoothPrinterPhase.Connection, ex, timeout.IsCancellationRequested && !_lifetime.IsCancellationRequested) + " No test receipt was sent.";
                        _cart.RecordSaleFailure("printer.bluetooth.connection", ex, "Bluetooth connection check failed. No receipt sent.");
                    }
                    finally { deviceTest = null; busy = false; if (!closed) Apply(); }
                }, "slate", null, 15);
                test.MinHeight = 52;
                deviceActions.Add(test);
                // The PIN path: it may pair, and it writes the printer into the chosen
                // destination.
                Button repair = Ui.Button("Pair / Use selected", () => PairSelected(true), "slate", null, 15);
                repair.MinHeight = 52;
                deviceActions.Add(repair);
                Ui.Put(detect, detectButton, 0, 0, 1, 1);
                Ui.Put(detect, test, 0, 1, 1, 1);
                Ui.Put(detect, repair, 0, 2, 1, 1);
                panel.Children.Add(detect);
                Grid advanced = Ui.Grid("Auto", "*,*", 8);
                advanced.Margin = new Thickness(0, 8, 0, 6);
                // The Windows prompt path: it pairs through the system dialog and writes no
                // editor.
                Button repairConnection = Ui.Button("Install / Pair in Windows", () => PairSelected(false), "blue", null, 15);
                repairConnection.MinHeight = 52;
                deviceActions.Add(repairConnection);
                Button advancedRepair = Ui.Button("Repair connection · PIN 0000", async delegate {
                    if (busy || closed) return;
                    if (found.SelectedItem is not PairedBluetoothPrinter printer) { status.Text = "Detect and select the exact printer to repair first."; return; }
                    // The id appears only in the failure record, so a failed repair can be told
                    // apart from others.
                    Guid operation = Guid.NewGuid();
                    busy = true; Apply();
                    using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    timeout.CancelAfter(TimeSpan.FromSeconds(30));
                    deviceTest = timeout;
                    status.Text = "Repairing only " + printer.Name + " with PIN 0000. No receipt will be sent.";
                    try
                    {
                        nint hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                        // RepairAsync returns the canonical address, which is then looked up in
                        // the current list.
                        string canonical = await BluetoothReceiptDevice.RepairAsync(printer.Target, hwnd, timeout.Token);
                        if (closed) return;
                        // Only the repaired entry is marked paired; First throws when the
                        // canonical target is not in the list, and the catch reports the repair as
                        // not confirmed.
                        PairedBluetoothPrinter[] repaired = found.Items.Cast<PairedBluetoothPrinter>().Select(x => x.Target == canonical ? x with { IsPaired = true } : x).ToArray();
                        updatingPrinterList = true;
                        try
                        {
                            found.ItemsSource = repaired;
                            found.SelectedItem = repaired.First(x => x.Target == canonical);
                        }
                        finally { updatingPrinterList = false; }
                        // Unlike Pair / Use selected, a repair writes no editor, so the station
                        // settings keep their values.
                        status.Text = "Selected printer paired and connection checked, then closed. No receipt sent or resent. Station settings unchanged.";
                    }
                    catch (Exception ex)
                    {
                        if (!closed) status.Text = BluetoothPrinterNotice.Failure(BluetoothPrinterPhase.Pairing, ex, timeout.IsCancellationRequested && !_lifetime.IsCancellationRequested) + " Repair was not confirmed; detect the printer again. Saved station settings unchanged. No receipt was sent.";
                        _cart.RecordSaleFailure("printer.bluetooth.repair", ex, "Manual repair " + operation.ToString("N") + " for " + printer.Target + " was not confirmed. Its pairing may have been removed; saved destination unchanged. No automatic retry or receipt resend.", Guid.Empty);
                    }
                    finally { deviceTest = null; busy = false; if (!closed) Apply(); }
                }, "slate", null, 15);
                advancedRepair.MinHeight = 52;
                deviceActions.Add(advancedRepair);
                Ui.Put(advanced, repairConnection, 0, 0);
                Ui.Put(advanced, advancedRepair, 0, 1);
                panel.Children.Add(advanced);
                Button direct = Ui.Button("Print test", async delegate {
                    if (busy || closed) return;
                    // Printing is offered only for a printer already marked paired; an unpaired
                    // entry is sent to pairing first.
                    if (found.SelectedItem is not PairedBluetoothPrinter printer || !printer.IsPaired) { status.Text = "Choose a paired Bluetooth printer, or use Pair / Use selected first."; return; }
                    Guid testId = Guid.NewGuid();
                    // The ticket is built before busy is set, so a failure here leaves no lock.
                    byte[] command = BluetoothPrinterTest.Create(printer.Target, testId, DateTimeOffset.Now);
                    busy = true; Apply();
                    using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    // The 18 second limit covers both connecting and sending the test ticket.
                    timeout.CancelAfter(TimeSpan.FromSeconds(18));
                    deviceTest = timeout;
                    status.Text = "Connecting and sending one test ticket…";
                    try
                    {
                        // Sends straight to the selected Bluetooth target; the station settings are
                        // neither read nor written.
                        await RawReceiptDevice.SendAsync(new ReceiptDevice(printer.Target, 0, 0, false, "", "", false, true), "OblaRo Bluetooth test " + testId.ToString("N"), command, timeout.Token);
                        if (!closed) status.Text = "Test data sent; connection closed. Check that the test ticket printed. Station settings were not changed.";
                    }
                    catch (Exception ex)
                    {
                        if (!closed) status.Text = BluetoothPrinterNotice.Failure(BluetoothPrinterPhase.Printing, ex, timeout.IsCancellationRequested && !_lifetime.IsCancellationRequested) + " Check the paper before printing another test. No automatic resend.";
                        _cart.RecordSaleFailure("printer.bluetooth.test", ex, "Test " + testId.ToString("N") + " to " + printer.Target + " was not fully confirmed. No automatic resend; station settings unchanged.", Guid.Empty);
                    }
                    finally { deviceTest = null; busy = false; if (!closed) Apply(); }
                }, "blue", null, 16);
                direct.MinHeight = 52;
                direct.Margin = new Thickness(0, 0, 0, 6);
                deviceActions.Add(direct);
                panel.Children.Add(direct);
                // Unlike Print test, this button prints through the saved invoice route rather
                // than the list selection.
                Button testInvoice = Ui.Button("Test invoice printer", TestInvoicePrinter, "slate", null, 16);
                testInvoice.MinHeight = 52;
                testInvoice.Margin = new Thickness(0, 0, 0, 6);
                deviceActions.Add(testInvoice);
                panel.Children.Add(testInvoice);

                TextBlock printerHelp = Ui.Text("Detect nearby Classic Bluetooth devices. Select your ESC/POS printer, then Pair / Use selected. Pair / Use selected uses PIN 0000 if pairing is needed. Repair connection replaces only the selected printer pairing when you press it. No automatic repair. Install / Pair in Windows keeps the manual wizard. Only Bluetooth names starting with Printer are listed. Save / Send uses the selected device and destination. Print test sends a test without saving; each Bluetooth print closes its connection. Test invoice printer uses the saved invoice route and reports No receipt/local-save status.", 13, false, "Muted"); printerHelp.TextWrapping = TextWrapping.Wrap; panel.Children.Add(printerHelp);
            }
            // Only Pinpad and Display get a native test button; both go through TestNativeDevice
            // with the group name.
            if (group is "Pinpad" or "Display")
            {
                Button native = Ui.Button(group == "Pinpad" ? "Find / Test JALRERA PINPAD" : "Detect / Configure DSP-A01", delegate { TestNativeDevice(group); }, "blue", group == "Pinpad" ? "card" : "terminal", 16);
                native.Margin = new Thickness(0, 14, 0, 0);
                native.MinHeight = 54;
                deviceActions.Add(native);
                panel.Children.Add(native);
                TextBlock pinpadHelp = Ui.Text(group == "Pinpad" ? "JALRERA: checks the saved IP first, then searches by terminal serial if needed. No payment is sent." : "Detects the connected RP-F10, prepares its native display route and confirms the DSP-A01. Receipt routing is preserved.", 13, false, "Muted");
                panel.Children.Add(pinpadHelp);
                // Kept so RefreshPinpadProtocol can switch the caption and hint between JALRERA
                // and CodePay.
                if (group == "Pinpad") { pinpadTest = native; pinpadHint = pinpadHelp; }
            }
            return panel;
        }

        // The guidance shown at the top of each device group.
        string GroupNote(string group) => group == "Station" ? "Station identity is fixed. Configure and test each device in its own tab. Kiosk mode takes effect at the next sign-in. Merchant and payment processing settings remain in BackOffice."
            : group == "Scanner / scale" ? "Datalogic and NCR use Scanner type 1. Protocol text accepts \\r, \\n, \\t and \\x03."
            : group == "Printer" ? "Seiko type 2 searches its USB printer automatically. Serial settings apply only to Serial COM."
            : group == "Pinpad" ? "JALRERA Find & Test uses its serial number. CodePay uses IP / LAN with SN verification. Select TCP and save the station settings. No payment is sent."
            : group == "Fingerprint" ? "None disables fingerprint access. DP4500 uses automatic USB detection for login, authorized access and employee time clock. No port or reader name is needed."
            : "Seiko DSP-A01 connects through the printer USB. Detection and reconnection run in the background.";

        // Prints a short plain-text ticket to the saved invoice printer and reports the route and
        // the No receipt state.
        async void TestInvoicePrinter()
        {
            // One operation at a time and none after Close.
            if (busy || closed) return;
            Guid testId = Guid.NewGuid();
            busy = true; Apply();
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // The 25 second limit covers both reading the saved route and sending the ticket.
            timeout.CancelAfter(TimeSpan.FromSeconds(25));
            deviceTest = timeout;
            status.Text = "Reading the saved invoice printer and No receipt setting…";
            try
            {
                // The test uses the saved route, never the dialog selection or a Windows default
                // printer.
                PracticeSaleWorkspace.SavedReceiptPrinter loaded = await _cart.ReadSavedReceiptPrinterAsync(timeout.Token);
                // The label comes from the saved route: virtual port 1 shows the serial port name,
                // Seiko auto-detect shows a fixed label, and anything else shows the printer name.
                string saved = loaded.Device.VirtualPort == 1 ? loaded.Device.Serial?.PortName ?? ""
                    : loaded.Device.AutoDetectSeikoUsb ? "Seiko USB (automatic route)"
                    : loaded.Device.PrinterName;
                // An empty or whitespace label means no route is saved, so nothing is sent.
                if (string.IsNullOrWhiteSpace(saved))
                    throw new InvalidOperationException("The saved invoice printer is empty. Pair / Use selected, then Save / Send.");
                // Only printable ASCII and at most 90 characters, so the name cannot inject control
                // bytes into the raw printer stream.
                string safeName = new(saved.Where(c => c is >= ' ' and <= '~').Take(90).ToArray());
                string text = "OBLARO INVOICE PRINTER TEST\n" +
                    "TEST ONLY - NOT A SALE\n\n" +
                    "Saved route: " + safeName + "\n" +
                    "Test: " + testId.ToString("N") + "\n" +
                    DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture) +
                    "\n\nNo drawer or cutter command\n\n\n\n";
                // ESC @ (27, 64) initializes the printer first; the ticket adds no drawer or cutter
                // command.
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
                // The buffer holds the two init bytes followed by the text: a 100 byte ticket
                // gives a 102 byte command.
                byte[] command = new byte[2 + bytes.Length];
                command[0] = 27; command[1] = 64;
                bytes.CopyTo(command, 2);
                // The returned byte count feeds the acknowledgement text in the status line.
                uint receiptBytes = await RawReceiptDevice.SendAsync(loaded.Device, "OblaRo invoice printer test " + testId.ToString("N"), command, timeout.Token);
                if (!closed)
                    status.Text = "Saved invoice printer: " + saved + ". " +
                        RawReceiptDevice.Acknowledgement(loaded.Device, receiptBytes) + ". Check the test paper. " +
                        (loaded.NoReceipt ? "No receipt is ON: ordinary automatic sale paper is disabled. " : "No receipt is OFF. ") +
                        (loaded.LocalChangeUnconfirmed ? "A local printer change has not been confirmed; this test used the saved local invoice route. " : "") +
                        "No settings changed; no automatic resend.";
            }
            catch (Exception ex)
            {
                if (!closed) status.Text = "Invoice printer test not confirmed. Check the saved printer and any paper output before retrying. Review Events; no settings changed.";
                // Recorded even if the window has closed. Nothing is resent automatically, because
                // a partial print may already be on paper.
                _cart.RecordSaleFailure("printer.invoice-test", ex,
                    "Manual invoice printer test " + testId.ToString("N") + " was not confirmed. Used the saved gateway route, not the dialog selection. No automatic resend; saved receipts unchanged.",
                    Guid.Empty);
            }
            finally { deviceTest = null; busy = false; if (!closed) Apply(); }
        }

        // Shows one page, restyles every tab and remembers the name in active, which Printer
        // staging and the no-change save both read.
        void ShowGroup(string group)
        {
            active = group;
            foreach (var (name, groupPanel) in groups)
                groupPanel.Visibility = name == group ? Visibility.Visible : Visibility.Collapsed;
            foreach (var (name, tab) in tabButtons)
            {
                bool selected = name == group;
                tab.SetResourceReference(Control.BackgroundProperty, selected ? "Selection" : "Panel");
                tab.SetResourceReference(Control.ForegroundProperty, selected ? "SelectionInk" : "Ink");
                tab.SetResourceReference(Control.BorderBrushProperty, selected ? "Accent" : "Edge");
                // The selected tab gets a leading dot; Display keeps its longer caption here as
                // well.
                tab.Content = (selected ? "●  " : "") + (name == "Display" ? "Customer display" : name);
            }
            // Each switch starts the new page at its top.
            scroll.ScrollToTop();
        }

        // Matches the Pinpad tab to the selected processor: button caption, hint, COMMTYPE choices
        // and the visibility of the serial port and baud rate cells.
        void RefreshPinpadProtocol()
        {
            // Without a COMMTYPE combo nothing is refreshed, not even the button caption.
            if (editors.GetValueOrDefault("COMMTYPE") is not ComboBox protocol) return;
            ComboBox? pinpadProcessor = editors.GetValueOrDefault("PROCESSOR") as ComboBox;
            // Falls back to the saved processor text when no PROCESSOR editor exists.
            string processor = pinpadProcessor is not null ? Selected(pinpadProcessor) : baseline.Text("PROCESSOR");
            if (pinpadTest is not null) SetButtonText(pinpadTest, processor == "2" ? "Find / Test CodePay PINPAD" : "Find / Test JALRERA PINPAD");
            if (pinpadHint is not null) pinpadHint.Text = processor == "2" ? "CodePay: checks IP and finds the terminal by SN. Confirms its identity without a payment. Default port: 35779." : "JALRERA: checks the saved IP first, then searches by terminal serial if needed. No payment is sent. Default port: 10009.";
            // Keeps the current protocol selection and falls back to the saved COMMTYPE only when
            // Selected returns null.
            string chosen = Selected(protocol) ?? baseline.Values.GetValueOrDefault("COMMTYPE");
            // The caller's binding state is saved and restored, so rebinding COMMTYPE fires no
            // side effects and does not clear a binding that Reload has set.
            bool restore = binding;
            binding = true;
            // The protocol list is filtered by 2 for processor "2" and by 0 for any other code,
            // including "1".
            try { BindDeviceChoice(protocol, StationDeviceSettings.Fields.Single(x => x.Column == "COMMTYPE"), chosen, processor == "2" ? 2 : 0); }
            finally { binding = restore; }
            // With processor "2" the serial port and baud rate cells are hidden; any other
            // processor shows them.
            foreach (string name in new[] { "SERIALPORT", "BAUDRATE" })
                if (pinpadCells.TryGetValue(name, out Panel? cell)) cell.Visibility = processor == "2" ? Visibility.Collapsed : Visibility.Visible;
        }

        void ApplyCasScaleProfile()
        {
            // CAS PDII uses its own common physical profile. Write the machine
            // values directly rather than relying on a combo-box selection event.
            binding = true;
            // These are choice codes matched against each combo's items; a code with no matching
            // item leaves that combo as it was.
            SelectChoice("SC_BAUD", "5");
            SelectChoice("SC_DATA", "7");
            SelectChoice("SC_PARITY", "2");
            SelectChoice("SC_STOP", "0");
            SelectChoice("SC_FLOW", "78");
            SetText("SC_REQUEST", "W");
            // binding is reset to false, not restored, so this must not run inside another binding
            // section.
            binding = false;
            status.Text = "CAS PDII selected · Choose its COM port, then Save / Send.";
        }

        // Selects the first item whose value equals the code. A missing combo or an unknown code
        // changes nothing.
        void SelectChoice(string name, string code)
        {
            var combo = editors.GetValueOrDefault(name) as ComboBox;
            if (combo is null) return;
            for (int index = 0; index < combo.Items.Count; index++)
                if (combo.Items[index] is DeviceSettingChoice choice && choice.Value == code) { combo.SelectedIndex = index; return; }
        }

        // Writes only to text box editors. Its TextChanged handlers still run and apply their own
        // busy and binding checks.
        void SetText(string name, string value)
        {
            if (editors.GetValueOrDefault(name) is TextBox text) text.Text = value;
        }

        // Reads what the editors would save, starting from a copy of baseline, so columns without
        // editors (KIOSK among them) keep their saved values.
        Dictionary<string, string> measuredEffectiveValues()
        {
            var measured = new Dictionary<string, string>(baseline.Values, StringComparer.Ordinal);
            foreach (var field in StationDeviceSettings.Fields.Where(x => x.Column != "KIOSK"))
            {
                if (!editors.TryGetValue(field.Column, out Control? control)) continue;
                if (control is ComboBox combo)
                {
                    // A combo with no selection keeps the baseline value instead of writing an
                    // empty one.
                    if (combo.SelectedIndex >= 0) measured[field.Column] = Selected(combo);
                }
                else if (control is TextBox text)
                {
                    string? saved = baseline.Values.GetValueOrDefault(field.Column);
                    string shown = field.Protocol ? StationDeviceSettings.Encode(saved ?? "") : saved ?? "";
                    // Text still equal to the displayed form of the saved value keeps the saved
                    // value exactly; any edited text is normalized for its column first.
                    measured[field.Column] = text.Text == shown ? saved! : StationDeviceSettings.Normalize(field.Column, text.Text ?? "");
                }
            }
            return measured;
        }

        // Runs the native Pinpad or customer display check against the values currently in the
        // editors, not the saved ones.
        async void TestNativeDevice(string group)
        {
            if (busy || closed) return;
            busy = true;
            // Only the device buttons are disabled here; the editors and footer stay enabled
            // during the test.
            foreach (Button button in deviceActions) button.IsEnabled = false;
            try
            {
                StationDeviceSnapshot current = new(baseline.Station, measuredEffectiveValues());
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                deviceTest = timeout;
                // The Pinpad search gets 50 seconds and the display detection 40.
                timeout.CancelAfter(TimeSpan.FromSeconds(group == "Pinpad" ? 50 : 40));
                if (group == "Pinpad")
                {
                    // PINPAD tests are refused while a JALRERA or EWIC payment is pending on the
                    // current cart, so a test never competes with a live payment.
                    if (JalreraPayments.Pending(_cart.Current) is not null || EwicPayments.Pending(_cart.Current) is not null) throw new InvalidOperationException("Finish or review the pending payment before testing the PINPAD.");
                    // Processor 2 takes the CodePay LAN search; any other processor takes the
                    // JALRERA path below.
                    if (current.Number("PROCESSOR") == 2)
                    {
                        status.Text = "Finding CodePay and confirming its serial number… No payment is sent.";
                        OblaRo.Core.StationDeviceProbeResult detected = await OblaRo.Connection.CodePayTerminalClient.DetectLanAsync(current, timeout.Token);
                        if (closed) return;
                        if (detected.Passed && detected.Values is not null)
                        {
                            // Every detected value is validated before any is written, so one bad
                            // value leaves all editors unchanged.
                            foreach (var pair in detected.Values) StationDeviceSettings.ValidateValue(pair.Key, pair.Value);
                            foreach (var pair in detected.Values)
                                if (pair.Key == "COMMTYPE") SelectChoice(pair.Key, pair.Value);
                                else SetText(pair.Key, pair.Value);
                        }
                        // The detection message is shown whether or not it passed; nothing is
                        // saved on this path.
                        status.Text = detected.Message;
                        return;
                    }
                    status.Text = "Checking the saved PINPAD connection… No payment is sent.";
                    // The Progress instance is created on the UI thread, so locator messages are
                    // posted back to it and shown only while the card is open.
                    Progress<string> progress = new(message => { if (!closed) status.Text = message; });
                    OblaRo.Core.JalreraTerminalSettings found = await OblaRo.Connection.JalreraTerminalLocator.ResolveAsync(current.JalreraSettings(), progress, timeout.Token);
                    using OblaRo.Connection.JalreraTerminalClient client = await Task.Run(() => new OblaRo.Connection.JalreraTerminalClient(found with { TimeoutMilliseconds = 1500 }));
                    // Identify runs on a pool thread and is given the serial port for UART and the
                    // address otherwise; a null identity becomes an IOException.
                    OblaRo.Connection.JalreraTerminalIdentity identity = await Task.Run(() => client.Identify(found.Communication == "UART" ? found.SerialPort : found.Address), timeout.Token) ?? throw new IOException("The PINPAD answered without a readable identity. No settings were changed.");
                    // Only the field for the protocol actually used is filled, and the values stay
                    // unsaved until Save / Send.
                    if (found.Communication == "TCP") SetText("IPADDRESS", found.Address); else SetText("SERIALPORT", found.SerialPort);
                    SetText("SNPAX", identity.SerialNumber);
                    status.Text = $"PINPAD confirmed · {identity.Model} · Serial {identity.SerialNumber} · {(found.Communication == "UART" ? found.SerialPort : found.Address + ":" + found.Port)} · Press Save / Send to keep the detected values.";
                    return;
                }
                // Display detection needs printer type 2 or display type 3; otherwise it stops
                // before touching any device.
                if (current.Number("PRINTER") != 2 && current.Number("DISPLAY") != 3) throw new InvalidOperationException("Select Seiko printer type 2 or Seiko SII DSP before detection.");
                status.Text = "Detecting the RP-F10 and DSP-A01…";
                var result = await TestCustomerDisplayAsync(current, timeout.Token);
                // A retry happens once, and only when printer type is 2 and the error counts as a
                // display preparation problem.
                if (!result.Item1 && current.Number("PRINTER") == 2 && IsDisplayPreparationError(result.Item2))
                {
                    status.Text = "Preparing DSP-A01 Line Display in Windows…";
                    await PrepareCustomerDisplayAsync(timeout.Token);
                    status.Text = "Preparation completed · Confirming physical display communication…";
                    result = await TestCustomerDisplayAsync(current, timeout.Token);
                }
                if (!result.Item1) throw new IOException(result.Item2);
                // Selecting display type 3 before measuring again lets a successful detection show
                // up as a change.
                SelectChoice("DISPLAY", "3");
                var detectedValues = measuredEffectiveValues();
                StationDevicePatch verified = baseline.Difference(detectedValues);
                // Unlike the Pinpad path, a successful display check saves its changes itself,
                // using the same validation as Save.
                if (verified.Changes.Count != 0)
                {
                    verified.Validate();
                    new StationDeviceSnapshot(baseline.Station, detectedValues).ValidateChangedDevices(verified);
                    var merged = new Dictionary<string, string>(baseline.Values, StringComparer.Ordinal);
                    foreach (var pair in detectedValues) merged[pair.Key] = pair.Value;
                    StationDeviceSnapshot saved = new(baseline.Station, merged);
                    await _cart.SaveStationDeviceSettingsAsync(saved, verified, timeout.Token);
                    // baseline moves only after the save returns, so a failed save leaves the next
                    // diff unchanged.
                    baseline = saved;
                }
                status.Text = result.Item2 + " · Installed and saved locally. Server synchronization is pending confirmation.";
            }
            catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested) { status.Text = "Device test timed out. Temporary connections were released; OblaRo remains available."; }
            catch (Exception ex) { status.Text = "Device check · " + UserFacingMessages.Text(ex.Message); }
            finally { deviceTest = null; busy = false; if (!closed) foreach (Button button in deviceActions) button.IsEnabled = !busy; }
        }

        // Stages any pending Bluetooth pick, diffs the editors against baseline and saves only
        // what changed.
        async void SaveDevices()
        {
            if (busy || closed) return;
            busy = true;
            foreach (Button button in deviceActions) button.IsEnabled = false;
            try
            {
                // Staging runs before measuring, so a pending pick is already in the text boxes
                // that measuredEffectiveValues reads.
                stageChosenPrinter();
                Dictionary<string, string> submitted = measuredEffectiveValues();
                // The patch contains only the columns whose effective value differs from baseline.
                StationDevicePatch patch = baseline.Difference(submitted);
                // A plain Save must not revalidate every installed device.
                if (patch.Changes.Count == 0)
                {
                    using CancellationTokenSource verification = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    {
                        verification.CancelAfter(TimeSpan.FromSeconds(10));
                        // On the Printer tab a no-change save reports the saved receipt printer;
                        // other tabs just confirm nothing changed.
                        status.Text = active == "Printer"
                            ? await _cart.DescribeSavedReceiptPrinterAsync(new StationDeviceSnapshot(baseline.Station, submitted), verification.Token)
                            : "No new changes. Existing saved settings were retained.";
                    }
                    return;
                }
                // Both checks run before anything is stored; a failure goes to the catch with
                // baseline unchanged.
                patch.Validate();
                new StationDeviceSnapshot(baseline.Station, submitted).ValidateChangedDevices(patch);
                using CancellationTokenSource persistenceTimeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                {
                persistenceTimeout.CancelAfter(TimeSpan.FromSeconds(20));
                // Starts from baseline and overlays the submitted values, so the saved snapshot
                // holds every column, not just the changed ones.
                var merged = new Dictionary<string, string>(baseline.Values, StringComparer.Ordinal);
                foreach (var pair in submitted) merged[pair.Key] = pair.Value;
                StationDeviceSnapshot next = new(baseline.Station, merged);
                // The status line shows whatever text the save returns.
                status.Text = await _cart.SaveStationDeviceSettingsAsync(next, patch, persistenceTimeout.Token);
                // Moving baseline makes a repeated Save with no further edits report no new
                // changes.
                baseline = next;
                }
            }
            catch (Exception saveError)
            {
                // The error is shown and recorded, and the earlier baseline stays, so the next
                // Save diffs against the last saved values.
                status.Text = "Settings not saved · " + UserFacingMessages.Text(saveError.Message);
                _cart.RecordSaleFailure(
                    "station.devices.save", saveError,
                    "Local station settings were not confirmed saved; previous saved configuration retained.");
            }
            finally { busy = false; if (!closed) foreach (Button button in deviceActions) button.IsEnabled = !busy; }
        }
    }

    /// <summary>The states the station's running device helpers report, one line per device.</summary>
    private void ShowStationDeviceStatus()
    {
        // Not opened while a sale operation runs or another dialog is open.
        if (_working || _modal) return;
        // A no-op placeholder until the card is shown and the real close action is assigned.
        Action close = () => { };
        var body = new StackPanel { Margin = new Thickness(24) };
        body.Children.Add(Ui.Text("Device status", 27, true, "Ink"));
        var lines = new StackPanel { Margin = new Thickness(0, 16, 0, 16) };
        body.Children.Add(lines);
        void Refresh()
        {
            // Each refresh rebuilds the list from scratch, so stale lines never remain.
            lines.Children.Clear();
            // The device helpers start with the signed-in session; before that there is nothing to
            // report.
            IReadOnlyList<string> states = _stationDevices?.StatusSnapshot() ?? ["Devices start after sign-in."];
            foreach (string state in states)
            {
                var line = Ui.Text(state, 17, false, "Ink");
                line.Margin = new Thickness(0, 4, 0, 4);
                lines.Children.Add(line);
            }
        }
        var buttons = Ui.Grid("54", "*,*", 8);
        var refresh = Ui.Button("Refresh", Refresh, "slate", "refresh");
        Ui.HorizontalButton(refresh);
        var exit = Ui.Button("Close", () => close(), "red");
        Ui.Put(buttons, refresh, 0, 0);
        Ui.Put(buttons, exit, 0, 1);
        body.Children.Add(buttons);
        // Filled once before showing, so the card opens with current states.
        Refresh();
        close = ShowEmbeddedCard(body, 700);
        exit.Focus();
    }

    /// <summary>The state of the last local station device edit, as the devices screen reports it.</summary>
    private static string StationDeviceStatusText(StationDeviceEdit? edit) =>
        edit is { Applied: false, State: "Ignored" or "LocalIgnored" } ? "Previous change was not applied. Current values reloaded; you can save a correction."
        : edit is { Applied: false, State: "Review" or "LocalReview" } ? "Previous change needs review. Reloaded current values; correct them before saving again."
        : edit?.Applied == true ? "Settings applied to this station."
        : edit is { State: "Committed" } ? "Showing your saved settings · Server confirmed. Exit to apply them at the next empty sale."
        : edit is { Applied: false } ? "Showing saved settings · Synchronization pending. You can keep making changes."
        : "Only this station can be edited. No device test runs when opening this screen.";
}
