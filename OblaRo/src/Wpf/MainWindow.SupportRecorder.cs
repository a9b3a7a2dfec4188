/*
 * Runs the in-app support recording flow. A watch loop asks the local support service for pending
 * recording requests, the cashier's consent is sent back, and an authorized consent launches a
 * hidden recording worker process. The worker's state messages are shown in a footer bar, with a
 * global stop hotkey while it records, and the window carries properties that tell the recorder
 * when it may capture. _supportWorkerBusy, _supportCase, _supportCapture and _recorder are shared
 * by these steps, and the Retry delivery button re-enters the same recorder run in upload-only
 * mode. The same class also applies restaurant drag-and-drop results and switches between sale and
 * return mode.
 */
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
    /// <summary>
    /// Applies a drop in the restaurant view. A table target either moves one product line or
    /// transfers the source guest to that table. Any other target can only reassign a product line
    /// to a guest.
    /// </summary>
    private async void DropRestaurantPayload(RestaurantDragPayload payload, RestaurantDropTarget target) {
        // A null validator makes the result null, which is not true, so without a validator every
        // drop is rejected.
        if (_restaurantDrag.ScopeValidator?.Invoke(payload) != true) {
            return;
        }
        // The pending transfer is cleared once validation passes, even if the table lookup below
        // fails.
        _restaurantTransfer = null;
        if (_restaurantScene != null) {
            _restaurantScene.Cart.ActiveTransferGuest = null;
        }
        string? tableId = target.TableId;
        if (!string.IsNullOrEmpty(tableId)) {
            RestaurantWorkspaceView restaurantView = _restaurantView;
            // A missing view and an unknown table id both end in the same notice.
            RestaurantTable? restaurantTable = (restaurantView == null) ? null : restaurantView.Tables.FirstOrDefault((RestaurantTable candidate) => candidate.Id == tableId);
            if (restaurantTable == null) {
                Notice("The destination table changed. Select it again.");
                return;
            }
            // A payload with a line id carries one product line; without one, it stands for the
            // source guest's transfer.
            if (payload.LineId.HasValue) {
                await MoveRestaurantDroppedProduct(payload, restaurantTable);
            } else {
                await TransferRestaurantToTable(restaurantTable, payload.SourceGuest);
            }
        } else {
            // Off a table, the drop needs both a product line and a target guest; otherwise it is
            // silently ignored.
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

    /// <summary>
    /// Drives one recording worker run; when retry is true, the worker is asked only to upload the
    /// capture it already saved. Case and capture ids are stored so the Retry delivery button can
    /// repeat the same run.
    /// </summary>
    private async Task RunSupportRecorder(string caseId, string capture, bool retry) {
        // Only one worker runs at a time; a second call, such as a repeated Retry click, returns
        // at once.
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
                // The worker executable is expected beside the support service executable.
                string path = Path.Combine(Path.GetDirectoryName(SupportServiceExecutable())!, "OblaRo.Support.exe");
                if (!retry) {
                    // On retry there is nothing to record, so the window is not marked for
                    // capture.
                    MarkSupportCapture();
                }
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
                    // Setting the priority can fail if the process has already exited; that is
                    // ignored.
                    recorder.PriorityClass = ProcessPriorityClass.BelowNormal;
                } catch {
                }
                using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromMinutes(7.0));
                // The single 7-minute token bounds the request, every read and the final wait for
                // exit; when it runs out, the exception ends up in the catch below.
                await SupportProtocol.WriteAsync(recorder.StandardInput.BaseStream, new SupportLocalRequest(retry ? "retry_upload" : "record", caseId, captureId: capture), timeout.Token);
                while (!timeout.IsCancellationRequested) {
                    SupportLocalResponse msg = await SupportProtocol.ReadAsync<SupportLocalResponse>(recorder.StandardOutput.BaseStream, timeout.Token);
                    // Every response must echo this case and capture id; a mismatch aborts the run
                    // through the catch.
                    if (msg.caseId != caseId || msg.captureId != capture) {
                        throw new InvalidDataException("Wrong recording response.");
                    }
                    _supportLastState = msg.state;
                    if (msg.state == "recording") {
                        // Re-marking on each recording message publishes a new revision whenever
                        // the recordable screen has come back.
                        MarkSupportCapture();
                        if (!_supportHotkey) {
                            // If registration fails, _supportHotkey stays false and registration
                            // is tried again on the next recording message.
                            _supportHotkey = RegisterSupportHotKey(new WindowInteropHelper(this).Handle, SupportStopHotkey, 0x4003u, 121u);
                        }
                        // A detail that does not parse leaves seconds at 0; a detail of 125 shows
                        // 2:05.
                        int.TryParse(msg.detail, out var seconds);
                        SupportBar($"Recording OblaRo · {seconds / 60}:{seconds % 60:00} / 5:00 · Private screens excluded", "Stop recording");
                        // Once a stop has been sent, the elapsed-time text is replaced and the
                        // button is disabled until the worker moves on.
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
                        // Any state other than these three final ones is ignored and the loop
                        // reads again.
                        if (!(text == "uploaded") && !(text == "failed") && !(text == "upload_failed")) {
                            continue;
                        }
                        // The flag keeps the catch from overwriting the final message if waiting
                        // for exit later times out or fails.
                        finished = true;
                        // uploaded, upload_failed and failed each get their own message; only
                        // upload_failed offers Retry delivery, and the others offer Dismiss.
                        SupportBar((msg.state == "uploaded") ? "Recording sent to support." : ((msg.state == "upload_failed") ? "Recording saved; delivery is pending. You can continue working." : "No recording was sent. You can continue working."), (msg.state == "upload_failed") ? "Retry delivery" : "Dismiss");
                        break;
                    }
                }
                await recorder.WaitForExitAsync(timeout.Token);
            } catch (Exception exception) {
                // Start failures, protocol errors, mismatched responses and timeouts are all
                // logged under the same event name.
                OblaRo.Support.SupportClient.Event(caseId, "native_recorder_unavailable", exception);
                if (!finished) {
                    SupportBar("Recording stopped or unavailable. Saved evidence is retained for support.", "Dismiss");
                }
            }
        } finally {
            // Runs on every exit path: closing stdin releases the worker, then the busy flag, the
            // hotkey and the window properties are reset. Errors while closing are ignored.
            try {
                _recorder?.StandardInput.Close();
            } catch {
            }
            _recorder = null;
            _supportWorkerBusy = false;
            ReleaseSupportHotkey();
            ClearSupportCapture();
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool SetProp(IntPtr window, string name, IntPtr value);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr RemoveProp(IntPtr window, string name);

    /// <summary>
    /// Counts up across recordings and is never reset, so every return to a recordable screen
    /// publishes a larger revision.
    /// </summary>
    private long _supportCaptureRevision;
    /// <summary>
    /// True while the current revision has been published for a recordable screen.
    /// </summary>
    private bool _supportCaptureShown;

    /// <summary>
    /// Marks this window for the support recorder, which records only a window carrying
    /// CaptureReady = 1 and a positive CaptureRevision, and blanks a frame whose revision changed
    /// while it was copied. The revision is 0 while a login, payment or covered view shows, and
    /// takes a new value each time the recordable screen comes back.
    /// </summary>
    private void MarkSupportCapture() {
        // A window without a handle, for example one not yet shown, is left unmarked.
        IntPtr window = new WindowInteropHelper(this).Handle;
        if (window == IntPtr.Zero) {
            return;
        }
        SetProp(window, SupportProtocol.CaptureReadyProperty, 1);
        // Resetting the shown flag makes the next recordable screen publish a fresh value. With
        // revision 1 shown, a payment screen sets 0, and returning publishes 2.
        if (SupportCaptureExcluded()) {
            _supportCaptureShown = false;
            SetProp(window, SupportProtocol.CaptureRevisionProperty, IntPtr.Zero);
        } else if (!_supportCaptureShown) {
            _supportCaptureShown = true;
            SetProp(window, SupportProtocol.CaptureRevisionProperty, (IntPtr)(++_supportCaptureRevision));
        }
    }

    /// <summary>
    /// Resets the shown flag first so a later mark publishes a new revision even when there is no
    /// handle to clear.
    /// </summary>
    private void ClearSupportCapture() {
        _supportCaptureShown = false;
        IntPtr window = new WindowInteropHelper(this).Handle;
        if (window == IntPtr.Zero) {
            return;
        }
        RemoveProp(window, SupportProtocol.CaptureRevisionProperty);
        RemoveProp(window, SupportProtocol.CaptureReadyProperty);
    }

    /// <summary>
    /// Keeps a second watch loop from starting while one is running.
    /// </summary>
    private bool _supportWatching;

    /// <summary>
    /// After a callback request, asks the local support service every 5 seconds, for at most 20
    /// minutes as the support helper does, whether support requests a recording. The cashier's
    /// answer is sent as consent with this window's handle, the window the recording worker's
    /// capture grant then records; an authorized consent starts the recorder.
    /// </summary>
    private async Task WatchSupportRecordingAsync() {
        if (_supportWatching) {
            return;
        }
        _supportWatching = true;
        try {
            DateTimeOffset until = DateTimeOffset.UtcNow.AddMinutes(20.0);
            // The loop ends when the window closes, when the 20-minute deadline passes, or when a
            // recorder run is active.
            while (!_closing && DateTimeOffset.UtcNow < until && !_supportWorkerBusy) {
                // A request is answered only on a free sale screen; otherwise it stays pending
                // for the next check.
                if (!_modal && !_working && _root.IsVisible) {
                    try {
                        string service = SupportServiceExecutable();
                        SupportLocalResponse pending = await OblaRo.Support.SupportClient.SendAsync(new SupportLocalRequest("pending_local"), _lifetime.Token, serverExecutable: service);
                        // The caseId must be a GUID, and the modal and working flags are checked
                        // again because the screen may have changed during the await.
                        if (pending is { ok: true, state: "consent_required" } && SupportProtocol.IsGuid(pending.caseId) && !_modal && !_working) {
                            await AnswerSupportRecording(service, pending.caseId!);
                            // The watch ends after one answer, whether it was consent or a
                            // decline.
                            return;
                        }
                    } catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) {
                        return;
                    } catch (Exception error) {
                        OblaRo.Support.SupportClient.Event("", "recording_request_check_failed", error);
                    }
                }
                // A cancelled delay throws, and the outer catch ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(5.0), _lifetime.Token);
            }
        } catch (OperationCanceledException) {
        } finally {
            _supportWatching = false;
        }
    }

    /// <summary>
    /// Asks the cashier for consent, sends the answer under a fresh capture id, and starts
    /// recording only after an authorized reply for that case and capture.
    /// </summary>
    private async Task AnswerSupportRecording(string service, string caseId) {
        bool allow = await ConfirmInMain("Support recording", "Support requests a recording of up to 5 minutes in MP4 format. Only this OblaRo window is recorded while active. Payment, login, other apps and covered views are excluded. Stop at any time with Ctrl+Alt+F10 or the Stop recording button.", "Allow recording");
        string capture = Guid.NewGuid().ToString();
        try {
            // A decline is sent as consent without a window, under its own capture id.
            SupportLocalResponse reply = await OblaRo.Support.SupportClient.SendAsync(new SupportLocalRequest("consent", caseId, consented: allow, captureId: capture,
                captureWindow: allow ? new WindowInteropHelper(this).Handle.ToInt64() : 0L), _lifetime.Token, serverExecutable: service);
            if (!allow) {
                Notice("Recording declined. Your support call can continue.");
                return;
            }
            // The reply must be ok, authorized, and echo both ids; anything else counts as
            // unauthorized.
            if (!reply.ok || reply.state != "authorized" || reply.caseId != caseId || reply.captureId != capture) {
                throw new IOException("Recording not authorized.");
            }
        } catch (Exception error) when (error is not OperationCanceledException || !_lifetime.IsCancellationRequested) {
            OblaRo.Support.SupportClient.Event(caseId, allow ? "consent_unconfirmed" : "decline_unconfirmed", error);
            Notice("No recording was started.");
            return;
        }
        await RunSupportRecorder(caseId, capture, false);
    }

    // Ctrl+Alt+F10 (modifiers 0x4003 with no-repeat, key 0x79) stops a recording, the same
    // shortcut the support helper announces.
    private const int SupportStopHotkey = 0x4753;
    /// <summary>
    /// True only while the stop hotkey is registered and hooked.
    /// </summary>
    private bool _supportHotkey;
    /// <summary>
    /// Capture id of the latest run, reused when delivery is retried.
    /// </summary>
    private string? _supportCapture;
    private HwndSource? _supportHotkeySource;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr window, int id);

    /// <summary>
    /// The message hook is added only after the hotkey registers; FromHwnd returns null when the
    /// handle has no HwndSource, and then no hook is added.
    /// </summary>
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

    /// <summary>
    /// Does nothing unless a hotkey is registered, so it is safe to call from several exit paths.
    /// </summary>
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
        // On the first call, moves the bar into the footer.
        PlaceSupportBar();
        _supportText.Text = text;
        _supportAction.Content = action;
        _supportAction.IsEnabled = true;
        _supportAction.Tag = action;
        // The handler is detached and then reattached only while the button is hidden, so it is
        // never attached twice.
        if (_supportAction.Visibility != Visibility.Visible) {
            _supportAction.Click -= SupportBarAction;
            _supportAction.Click += SupportBarAction;
        }
        _supportText.Visibility = _supportAction.Visibility = Visibility.Visible;
    }

    /// <summary>The support bar sits under the remote-desk caption in the footer's support column.</summary>
    private void PlaceSupportBar() {
        // Places the bar once; it is skipped if the support text already has a parent or the
        // remote caption is not inside a Panel.
        if (_supportText.Parent != null || _remoteText.Parent is not Panel support) {
            return;
        }
        StackPanel bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
        _supportText.VerticalAlignment = VerticalAlignment.Center;
        _supportText.Margin = new Thickness(0, 0, 8, 0);
        _supportText.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        bar.Children.Add(_supportText);
        bar.Children.Add(_supportAction);
        // Inserts the bar directly after the remote caption.
        support.Children.Insert(support.Children.IndexOf(_remoteText) + 1, bar);
    }

    private void SupportBarAction(object sender, RoutedEventArgs e) {
        // Dispatches on the Tag set by SupportBar rather than on the shown content.
        switch (_supportAction.Tag as string) {
            case "Stop recording":
                BlockSupportCapture();
                break;
            case "Retry delivery" when _supportCase is { } caseId && _supportCapture is { } capture:
                // Runs without awaiting; the busy guard in RunSupportRecorder drops it if a run is
                // already active.
                _ = RunSupportRecorder(caseId, capture, true);
                break;
            case "Dismiss":
                _supportText.Text = "";
                _supportText.Visibility = _supportAction.Visibility = Visibility.Collapsed;
                break;
        }
    }

    /// <summary>
    /// Switches mode only when no command or modal is active, the cart is ready, and the sale has
    /// no lines and an EwicSale value of 0.
    /// </summary>
    private async void SwitchSaleReturnMode(string invoice, Action closeSource) {
        if (_working || _modal || !_cart.Ready) {
            return;
        }
        SaleSnapshot before = _cart.Current;
        OriginalPosSession original = _original!;
        if (before.Lines.Count != 0 || before.Header.EwicSale != 0) {
            Notice("Start an empty sale before changing Sale / Return mode.");
            return;
        }
        await RunSaleCommand(() => SwitchReturnMode(original, before, invoice, closeSource));
    }

    /// <summary>
    /// Each member's number is fixed explicitly, so reordering members keeps their values.
    /// </summary>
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
