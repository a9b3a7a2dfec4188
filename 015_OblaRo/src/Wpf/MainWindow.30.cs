using OblaRo.Storage;
using OblaRo.Core;
using OblaRo.Remote;
using OblaRo.App;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Interop;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window {
    private async void DropRestaurantPayload(RestaurantDragPayload payload, RestaurantDropTarget target) {
        // A payload outside the current drag scope is dropped silently; only an explicit true from
        // the validator lets the drop proceed.
        if (_restaurantDrag.ScopeValidator?.Invoke(payload) != true) {
            return;
        }
        // Any pending transfer is cleared before the target is checked, so even a rejected drop
        // ends the transfer mode.
        _restaurantTransfer = null;
        if (_restaurantScene != null) {
            _restaurantScene.Cart.ActiveTransferGuest = null;
        }
        string? tableId = target.TableId;
        if (!string.IsNullOrEmpty(tableId)) {
            RestaurantWorkspaceView restaurantView = _restaurantView;
            // The table is looked up again by id because the view may have been rebuilt since the
            // drag began.
            RestaurantTable? restaurantTable = (restaurantView == null) ? null : restaurantView.Tables.FirstOrDefault((RestaurantTable candidate) => candidate.Id == tableId);
            if (restaurantTable == null) {
                Notice("The destination table changed. Select it again.");
                return;
            }
            // A payload with a line moves that single product; without one, the whole source guest
            // is transferred.
            if (payload.LineId.HasValue) {
                await MoveRestaurantDroppedProduct(payload, restaurantTable);
            } else {
                await TransferRestaurantToTable(restaurantTable, payload.SourceGuest);
            }
        } else {
            // Dropping on a guest only applies to a single order line; whole-guest drops outside a
            // table do nothing.
            if (!payload.LineId.HasValue) {
                return;
            }
            Guid lineId = payload.LineId.GetValueOrDefault();
            int? targetGuest = target.Guest;
            if (!targetGuest.HasValue) {
                return;
            }
            int guest = targetGuest.GetValueOrDefault();
            // The sale id and revision seen at the drop go with the move, so it applies only to
            // that sale.
            SaleHeader header = _cart.Current.Header;
            await RunSaleCommand(() => _cart.AssignRestaurantGuestAsync(lineId, guest, header.SaleId, header.Revision));
        }
    }

    private async Task RunSupportRecorder(string caseId, string capture, bool retry) {
        // Only one recorder session runs at a time; a second call while one is active returns
        // without touching the current state.
        if (_supportWorkerBusy) {
            return;
        }
        _supportWorkerBusy = true;
        _supportStopSent = false;
        _supportCase = caseId;
        _supportCapture = capture;
        bool finished = false;
        try {
            try {
                string path = Path.Combine(Path.GetDirectoryName(SupportServiceExecutable())!, "OblaRo.Support.exe");
                using Process recorder = new Process {
                    StartInfo = new ProcessStartInfo(path, "--recording-worker") {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true
                    }
                };
                if (!recorder.Start()) {
                    throw new IOException("Recorder did not start.");
                }
                _recorder = recorder;
                try {
                    // Lowering priority is best effort; a process that has already exited can
                    // throw here, and that must not abort the recording.
                    recorder.PriorityClass = ProcessPriorityClass.BelowNormal;
                } catch {
                }
                using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromMinutes(7.0));
                await SupportProtocol.WriteAsync(recorder.StandardInput.BaseStream, new SupportLocalRequest(retry ? "retry_upload" : "record", caseId, captureId: capture), timeout.Token);
                // The seven-minute token covers the whole exchange, including the final wait for
                // exit, leaving room beyond the five-minute recording for saving and upload.
                while (!timeout.IsCancellationRequested) {
                    SupportLocalResponse msg = await SupportProtocol.ReadAsync<SupportLocalResponse>(recorder.StandardOutput.BaseStream, timeout.Token);
                    // Responses must echo both the case and the capture that were requested;
                    // anything else aborts the session rather than updating the bar for another
                    // recording.
                    if (msg.caseId != caseId || msg.captureId != capture) {
                        throw new InvalidDataException("Wrong recording response.");
                    }
                    _supportLastState = msg.state;
                    if (msg.state == "recording") {
                        if (!_supportHotkey) {
                            _supportHotkey = RegisterSupportHotKey(new WindowInteropHelper(this).Handle, SupportStopHotkey, 0x4003u, 121u);
                        }
                        // A missing or non-numeric detail leaves seconds at 0, so the bar shows
                        // 0:00 instead of failing; 125 seconds shows as 2:05.
                        int.TryParse(msg.detail, out var seconds);
                        SupportBar($"Recording OblaRo · {seconds / 60}:{seconds % 60:00} / 5:00 · Private screens excluded", "Stop recording");
                        // A stop request already sent stays visible on every later "recording"
                        // update, so the action cannot be pressed twice while the worker finishes.
                        if (_supportStopSent) {
                            _supportText.Text = "Stopping and saving the recording…";
                            _supportAction.IsEnabled = false;
                        }
                    } else if (msg.state == "uploading") {
                        ReleaseSupportHotkey();
                        SupportBar("Recording saved. Sending securely to support…", "Sending");
                        _supportAction.IsEnabled = false;
                    } else {
                        string text = msg.state;
                        // Any other state is ignored and the loop keeps reading; only these three
                        // end the session.
                        if (!(text == "uploaded") && !(text == "failed") && !(text == "upload_failed")) {
                            continue;
                        }
                        // Set before the bar is shown so a failure in WaitForExitAsync below does
                        // not overwrite the final message with the generic "stopped or
                        // unavailable" one.
                        finished = true;
                        SupportBar((msg.state == "uploaded") ? "Recording sent to support." : ((msg.state == "upload_failed") ? "Recording saved; delivery is pending. You can continue working." : "No recording was sent. You can continue working."), (msg.state == "upload_failed") ? "Retry delivery" : "Dismiss");
                        break;
                    }
                }
                await recorder.WaitForExitAsync(timeout.Token);
            } catch (Exception exception) {
                OblaRo.Support.SupportClient.Event(caseId, "native_recorder_unavailable", exception);
                if (!finished) {
                    SupportBar("Recording stopped or unavailable. Saved evidence is retained for support.", "Dismiss");
                }
            }
        } finally {
            // Closing standard input runs even after a failed start or a protocol error; its own
            // failures are swallowed so the busy flag and hotkey are always released.
            try {
                _recorder?.StandardInput.Close();
            } catch {
            }
            _recorder = null;
            _supportWorkerBusy = false;
            ReleaseSupportHotkey();
        }
    }

    // Ctrl+Alt+F10 (modifiers 0x4003 with no-repeat, key 0x79) stops a recording, the same
    // shortcut the support helper announces.
    private const int SupportStopHotkey = 0x4753;
    private bool _supportHotkey;
    private string? _supportCapture;
    private HwndSource? _supportHotkeySource;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr window, int id);

    private bool RegisterSupportHotKey(IntPtr window, int id, uint modifiers, uint key) {
        if (!RegisterHotKey(window, id, modifiers, key)) {
            return false;
        }
        _supportHotkeySource = HwndSource.FromHwnd(window);
        _supportHotkeySource?.AddHook(SupportHotkeyMessage);
        return true;
    }

    private IntPtr SupportHotkeyMessage(IntPtr window, int message, IntPtr id, IntPtr _, ref bool handled) {
        // 0x0312 is WM_HOTKEY; wParam carries the registered id.
        if (message == 0x0312 && id == SupportStopHotkey) {
            BlockSupportCapture();
            handled = true;
        }
        return IntPtr.Zero;
    }

    private void ReleaseSupportHotkey() {
        if (!_supportHotkey) {
            return;
        }
        _supportHotkey = false;
        _supportHotkeySource?.RemoveHook(SupportHotkeyMessage);
        _supportHotkeySource = null;
        UnregisterHotKey(new WindowInteropHelper(this).Handle, SupportStopHotkey);
    }

    /// <summary>
    /// Shows the recorder's state and its one action: Stop recording while recording, Retry
    /// delivery after a failed upload, Dismiss once it has ended.
    /// </summary>
    private void SupportBar(string text, string action) {
        _supportText.Text = text;
        _supportAction.Content = action;
        _supportAction.IsEnabled = true;
        _supportAction.Tag = action;
        if (_supportAction.Visibility != Visibility.Visible) {
            _supportAction.Click -= SupportBarAction;
            _supportAction.Click += SupportBarAction;
        }
        _supportText.Visibility = _supportAction.Visibility = Visibility.Visible;
    }

    private void SupportBarAction(object sender, RoutedEventArgs e) {
        switch (_supportAction.Tag as string) {
            case "Stop recording":
                BlockSupportCapture();
                break;
            case "Retry delivery" when _supportCase is { } caseId && _supportCapture is { } capture:
                _ = RunSupportRecorder(caseId, capture, true);
                break;
            case "Dismiss":
                _supportText.Text = "";
                _supportText.Visibility = _supportAction.Visibility = Visibility.Collapsed;
                break;
        }
    }

#if false // Closure-class form of ShowStationDevices (StationDeviceCard exists nowhere); MainWindow.StationDevices.cs holds the fuller one.
    private async void ShowStationDevices() {
        StationDeviceCard card = new StationDeviceCard();
        card.owner = this;
        // The card object is created before this check but is simply discarded when the sale is
        // busy, modal or not ready.
        if (_working || _modal || !_cart.Ready) {
            return;
        }
        PracticeSaleWorkspace.WpfStationDeviceDraft station;
        try {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // The read is cancelled after 15 seconds or when the window lifetime ends, whichever
            // comes first.
            timeout.CancelAfter(TimeSpan.FromSeconds(15.0));
            station = await _cart.ReadStationDeviceSettingsAsync(timeout.Token);
        } catch (Exception ex) {
            Notice(UserFacingMessages.Text(ex.Message));
            return;
        }
        // The window may have started closing during the read; building the card then would attach
        // it to a closing window.
        if (_closing) {
            return;
        }
        card.values = new Dictionary<string, string>(station.Snapshot.Values, StringComparer.Ordinal);
        StationDeviceEdit? edit = station.Edit;
        // Pending local edits that are not yet applied are overlaid on the snapshot so the card
        // shows the desired values; edits in Review or Ignored state leave the stored values as
        // shown.
        if (edit != null && !edit.Applied) {
            string state = edit.State;
            if (!(state == "Review") && !(state == "Ignored")) {
                foreach (KeyValuePair<string, StationDeviceValue> change in edit.Patch.Changes) {
                    string item;
                    StationDeviceValue stationDeviceValue;
                    change.Deconstruct(out item, out stationDeviceValue);
                    string key = item;
                    StationDeviceValue stationDeviceValue2 = stationDeviceValue;
                    card.values[key] = stationDeviceValue2.Desired;
                }
            }
        }
        // The baseline copies the merged values, so pending edits count as unchanged and only new
        // changes are treated as edits.
        card.baseline = new StationDeviceSnapshot(station.Snapshot.Station, new Dictionary<string, string>(card.values, StringComparer.Ordinal));
        card.editors = new Dictionary<string, Control>(StringComparer.Ordinal);
        card.groups = new Dictionary<string, Panel>(StringComparer.Ordinal);
        card.busy = false;
        card.closed = false;
        card.binding = false;
        card.active = "Station";
        card.close = delegate {
        };
        card.save = null;
        card.reload = null;
        card.scroll = null;
        card.deviceActions = new List<Button>();
        card.devicePickers = new List<Control>();
        card.stageChosenPrinter = delegate {
        };
        card.clearChosenPrinter = delegate {
        };
        card.pinpadTest = null;
        card.pinpadHint = null;
        card.deviceTest = null;
        card.pinpadCells = new Dictionary<string, Panel>(StringComparer.Ordinal);
        card.body = Ui.Grid("Auto,Auto,*,Auto,56", "*", 0.0, 10.0);
        card.body.Margin = new Thickness(18.0);
        // Card height follows the window but stays within 560 to 820; a 700-high window gives 665.
        card.body.Height = Math.Max(560.0, Math.Min(820.0, ActualHeight - 35.0));
        StackPanel children = new StackPanel();
        children.Children.Add(Ui.Text($"Station {card.baseline.Station:00} · Devices", 27.0, bold: true, "Ink"));
        children.Children.Add(Ui.Text("Current station with local SQLite changes · SClient sends them through LOGSERVER in the background.", 14.0, bold: false, "Accent"));
        Ui.Put(card.body, children, 0, 0);
        PosGrid grid = Ui.Grid("48,48,48", "*,*,*", 8.0, 8.0);
        string[] array = new string[7] { "Station", "Scanner / scale", "Scale", "Printer", "Pinpad", "Display", "Fingerprint" };
        card.tabButtons = new Dictionary<string, Button>();
        for (int i = 0; i < array.Length; i++) {
            StationDeviceTab tab = new StationDeviceTab();
            tab.card = card;
            tab.name = array[i];
            // Only the button caption is renamed; the tab keeps the name "Display" as its key.
            Button button = Ui.Button((tab.name == "Display") ? "Customer display" : tab.name, tab.Select, "slate", null, 15.0);
            tab.card.tabButtons[tab.name] = button;
            // Seven tabs fill a three-column grid row by row; index 4 lands at row 1, column 1.
            Ui.Put(grid, button, i / 3, i % 3);
        }
        Ui.Put(card.body, grid, 1, 0);
        Grid grid2 = new Grid();
        card.scroll = new ScrollViewer {
            Content = grid2,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            PanningMode = PanningMode.VerticalOnly
        };
        Ui.Put(card.body, card.scroll, 2, 0);
        card.status = Ui.Text(StatusText(station.Edit), 14.0, bold: false, "Accent");
        Ui.Put(card.body, card.status, 3, 0);
        PosGrid grid3 = Ui.Grid("56", "*,*,*", 10.0, -1.0);
        card.reload = Ui.Button("Reload", card.OnReload, "slate", "refresh", 17.0);
        Ui.HorizontalButton(card.reload, 23.0);
        card.save = Ui.Button("Save / Send", card.OnSave, "green", null, 17.0);
        Button button2 = Ui.Button("Exit", card.OnExit, "red", null, 17.0);
        Ui.Put(grid3, card.reload, 0, 0);
        Ui.Put(grid3, card.save, 0, 1);
        Ui.Put(grid3, button2, 0, 2);
        Ui.Put(card.body, grid3, 4, 0);
        string[] array2 = array;
        foreach (string text in array2) {
            Panel panel = card.PlaceTab(text);
            panel.Visibility = Visibility.Collapsed;
            card.groups[text] = panel;
            grid2.Children.Add(panel);
        }
        card.SelectTab();
        card.SelectType("Scale");
        card.resize = new SizeChangedEventHandler(card.OnResize);
        SizeChanged += card.resize;
        // The placeholder close delegate set earlier is replaced here by the one returned when the
        // card is shown.
        card.close = ShowEmbeddedCard(card.body, 930.0, card.OnClosed, allowBackdropClose: true);
        button2.Focus();
    }
#endif

    private async void SwitchSaleReturnMode(string invoice, Action closeSource) {
        if (_working || _modal || !_cart.Ready) {
            return;
        }
        SaleSnapshot before = _cart.Current;
        OriginalPosSession original = _original!;
        // The mode switch is allowed only on a sale with no lines and no EwicSale value.
        if (before.Lines.Count != 0 || before.Header.EwicSale != 0) {
            Notice("Start an empty sale before changing Sale / Return mode.");
            return;
        }
        await RunSaleCommand(() => SwitchReturnMode(original, before, invoice, closeSource));
    }

    private enum NativeLoyaltyAction {
        Close = 0,
        Find = 1,
        Remove = 2,
        Redeem = 3
    }

    private enum NativeReturnMethod {
        Invoice = 0,
        Manual = 1
    }
}
