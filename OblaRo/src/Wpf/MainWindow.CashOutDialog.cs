/*
 * Nested helper classes for MainWindow that hold per-dialog state and event handlers. They cover
 * Bluetooth printer pairing for a chosen destination setting, a keypad cash-out dialog that
 * records a cash-out through the cart, and small support helpers that size a panel, log failures
 * and re-age earlier device observations. The cash-out dialog shares its busy, closed and pending
 * flags across Press, OpenTally, Submit, Cancel and OnClosed, and answers its caller once through
 * a TaskCompletionSource. The pairing method keeps guf.gua.busy and deviceTest set for the whole
 * attempt and clears them in finally.
 */
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using OblaRo.App;
using OblaRo.Core;
using OblaRo.Remote;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    private sealed partial class wb
    {
        /// <summary>
        /// With useDestination true, the attempt has a 30-second limit, writes the canonical target
        /// into the selected destination setting and clears selectionPending. With false, it only
        /// prepares and pairs the device through the Windows prompt, and the draft is not changed.
        /// </summary>
        internal async Task PairSelectedAsync(bool useDestination)
        {
            if (guf.gua.busy | guf.gua.closed) return;
            if (found.SelectedItem is not PairedBluetoothPrinter selectedPrinter || destination.SelectedItem is not DeviceSettingChoice target)
            {
                guf.gua.status.Text = "Choose the printer and its destination first.";
                return;
            }
            guf.gua.busy = true;
            guf.gua.gtv();
            // The source is linked to the window lifetime token, so cancelling that token ends the
            // attempt. The 30-second limit applies only to the destination path; the other path
            // waits on the Windows prompt until cancelled.
            using var pairing = CancellationTokenSource.CreateLinkedTokenSource(guf.gua.gth._lifetime.Token);
            if (useDestination) pairing.CancelAfter(TimeSpan.FromSeconds(30));
            guf.gua.deviceTest = pairing;
            try
            {
                guf.gua.status.Text = useDestination ? $"Preparing {selectedPrinter.Caption} with PIN 0000 if pairing is needed." : $"Preparing {selectedPrinter.Caption}. Complete the Windows pairing prompt for this device.";
                var owner = new WindowInteropHelper(guf.gua.gth).Handle;
                var canonical = await BluetoothReceiptDevice.PrepareAsync(selectedPrinter.Target, owner, pairing.Token, useDestination);
                // If the window closed during the await, UI updates are skipped, but finally still
                // clears busy and deviceTest.
                if (guf.gua.closed) return;
                if (useDestination)
                {
                    guf.gua.gtp(target.Value, canonical);
                    selectionPending = false;
                }
                // Choosing the PRINTERNAME destination also sets VPORT and PRINTER to "0" through
                // gto.
                if (useDestination && target.Value == "PRINTERNAME")
                {
                    guf.gua.gto("VPORT", "0");
                    guf.gua.gto("PRINTER", "0");
                }
                // Builds a new array of record copies in which only the entry whose Target equals
                // canonical is marked paired, then reselects that entry.
                var refreshed = found.Items.Cast<PairedBluetoothPrinter>().Select(x => x.Target == canonical ? x with { IsPaired = true } : x).ToArray();
                // The flag is raised only while ItemsSource and SelectedItem are replaced, and
                // finally lowers it even if the assignment throws.
                updatingPrinterList = true;
                try
                {
                    found.ItemsSource = refreshed;
                    found.SelectedItem = refreshed.First(x => x.Target == canonical);
                }
                finally
                {
                    updatingPrinterList = false;
                }
                guf.gua.status.Text = useDestination ? $"Bluetooth paired and connection confirmed. No receipt printed. Press Save / Send to keep {canonical}." : "Windows pairing and connection confirmed. No driver or receipt was installed/printed. Use Pair / Use selected to place this printer in the draft.";
            }
            catch (OperationCanceledException)
            {
                // Covers both the 30-second timeout and lifetime cancellation. The setting is
                // untouched because gtp runs only after PrepareAsync returns.
                if (!guf.gua.closed) guf.gua.status.Text = "Pairing cancelled or interrupted. Complete or cancel any pending Windows prompt. Printer settings unchanged.";
            }
            catch (Exception exception)
            {
                if (!guf.gua.closed) guf.gua.status.Text = $"{BluetoothPrinterNotice.Failure(BluetoothPrinterPhase.Pairing, exception)} Printer settings unchanged.";
                // The failure is recorded even after the window has closed, while the status text
                // is written only when it is still open.
                guf.gua.gth._cart.RecordSaleFailure("printer.bluetooth.pair", exception, "Bluetooth pairing/connection not confirmed; station printer settings were not changed.");
            }
            finally
            {
                guf.gua.deviceTest = null;
                guf.gua.busy = false;
                if (!guf.gua.closed) guf.gua.gtv();
            }
        }
    }

    private sealed class DestinationTextScope
    {
        public string name;
        public wb pairing;

        internal void OnDestinationTextChanged(object _, TextChangedEventArgs _2)
        {
            // Clears selectionPending when the text for the currently selected destination
            // changes, but not while busy or binding.
            if (!pairing.guf.gua.busy && !pairing.guf.gua.binding && pairing.destination.SelectedItem is DeviceSettingChoice a && a.Value == name) pairing.selectionPending = false;
        }
    }

    private sealed class CashOutDialog
    {
        public bool busy;
        public bool closed;
        public CashOutRequest pending;
        public PosNumericBuffer buffer;
        public TextBox display;
        public IReadOnlyList<CashCount> counts;
        public PosGrid keys;
        public Button tally;
        public Button submit;
        public Button cancel;
        public MainWindow window;
        public TextBlock feedback;
        public Action close;
        public TaskCompletionSource<CashOutRecord?> answer;
        public PosGrid body;
        public KeyEventHandler key;

        internal void Press(int code)
        {
            // Input is ignored while busy, after close, or while a request is pending. A code of
            // -1 replaces the buffer with an empty Payment buffer. Any edit sets counts to null,
            // so a typed amount never carries a stale tally.
            if (busy | closed || pending != null) return;
            if (code == -1) buffer = new PosNumericBuffer(PosNumericMode.Payment);
            else buffer.KeyPress(code);
            display.Text = buffer.Display; counts = null;
        }

        internal void Clear() { Press(-1); }
        /// <summary>
        /// Codes are character values: 48 is '0', and 127 is the DEL code that the buffer receives
        /// for backspace.
        /// </summary>
        internal void PressZero() { Press(48); }
        internal void PressBackspace() { Press(127); }
        internal void UpdateEnabled()
        {
            keys.IsEnabled = tally.IsEnabled = submit.IsEnabled = cancel.IsEnabled = !busy;
        }

        internal async void OpenTally()
        {
            if (busy | closed || pending != null) return;
            busy = true; UpdateEnabled();
            try
            {
                // A null tally result returns early, and finally restores the enabled state.
                if (await window.OpenCashTally(counts) is not { } result) return;
                (counts, buffer) = (result, new PosNumericBuffer(PosNumericMode.Payment));
                // The total is scaled by 100 and formatted without decimals, and each digit is fed
                // through KeyPress as if typed. For example, 12.35 becomes "1235", which is four
                // key presses.
                foreach (var c in (CashTally.Total(result) * 100m).ToString("0", CultureInfo.InvariantCulture)) buffer.KeyPress(c);
                display.Text = buffer.Display;
                feedback.Text = "Cash count accepted · Confirm the cash-out amount";
            }
            finally { busy = false; if (!closed) UpdateEnabled(); }
        }

        internal async void Submit()
        {
            if (busy | closed) return;
            if (buffer.Value <= 0) { feedback.Text = "Enter an amount greater than zero."; return; }
            // While a request is in flight, pending blocks Press and OpenTally. On failure it is
            // reset to null, so the next Submit builds a new request with a fresh Guid and the
            // current amount.
            pending ??= new CashOutRequest(Guid.NewGuid(), window._original.Station, window._original.Cashier.Id, buffer.Value, counts);
            busy = true; UpdateEnabled(); Ui.SetWorking(submit, true);
            try
            {
                var record = await window._cart.RecordCashOutAsync(pending);
                // closed is set before close(). If close() leads to OnClosed, that handler finds
                // it set and does not answer null ahead of the record.
                closed = true; close();
                answer.TrySetResult(record);
            }
            catch (Exception exception) { feedback.Text = UserFacingMessages.Text(exception.Message); pending = null; }
            finally { busy = false; Ui.SetWorking(submit, false); if (!closed) UpdateEnabled(); }
        }

        internal void Cancel()
        {
            // Cancelling is refused while a submit is running.
            if (closed | busy) return;
            closed = true; close(); answer.TrySetResult(null);
        }

        internal void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Shift is allowed through; combinations with Alt, Control or Windows are left to
            // other handlers.
            if ((Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows)) != 0) return;
            // Top-row and numpad digits map to the codes for '0' to '9'; for example, NumPad7
            // gives 7 + 48 = 55, which is '7'. Backspace maps to 127 and Enter to 13. Every other
            // key gives 0 and stays unhandled.
            var code = e.Key >= Key.D0 && e.Key <= Key.D9 ? e.Key - Key.D0 + '0'
                : e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9 ? e.Key - Key.NumPad0 + '0'
                : e.Key == Key.Back ? 127
                : e.Key == Key.Enter ? 13
                : 0;
            if (code == 13)
            {
                e.Handled = true;
                Submit();
                return;
            }
            if (code != 0)
            {
                e.Handled = true;
                Press(code);
            }
        }

        internal void OnClosed()
        {
            // If the dialog closes without Submit or Cancel, the awaiting caller still gets a null
            // answer.
            body.PreviewKeyDown -= key;
            if (!closed)
            {
                closed = true;
                answer.TrySetResult(null);
            }
        }
    }

    private sealed class CashOutDigitKey
    {
        public char digit;
        public CashOutDialog dialog;

        internal void Press()
        {
            dialog.Press(digit);
        }
    }

    private sealed class SupportPanelSizing
    {
        public SupportRequestPanel panel;
        public MainWindow owner;

        internal void OnOwnerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Height is the owner's height minus 100, clamped to 420 to 690. An owner of 900 gives
            // 690, and an owner of 480 gives 420.
            panel.Height = Math.Max(420, Math.Min(690, owner.ActualHeight - 100));
        }

        internal void Detach()
        {
            owner.SizeChanged -= OnOwnerSizeChanged;
            panel.Dispose();
        }
    }

    private sealed class SupportLaunchFailure
    {
        public Exception error;

        internal void RecordFailure()
        {
            LocalRecoveryEvents.Record("support.callback.launch", "Support request window could not be opened. Checkout remains available.", 0, null, error);
        }
    }

    private sealed class SupportRequestFilter
    {
        public SupportDeviceCheck request;

        internal bool IsOther(string x)
        {
            // Used as a predicate; it is true for every id except the request's own.
            return x != request.requestId;
        }
    }

    private sealed class SupportDiagnosticsFailure
    {
        public Exception error;
        public SupportRequestFilter filter;

        internal void RecordFailure()
        {
            LocalRecoveryEvents.Record("support.diagnostics.request", "The requested report is unconfirmed; original request retained; checkout unchanged.", 0, filter.request.requestId, error);
        }
    }

    private sealed class PreviousObservation
    {
        public SupportDeviceHealthReport previous;
        public long now;

        internal SupportDeviceHealthItem Observed(string id)
        {
            // SingleOrDefault expects at most one earlier entry per id. A matching entry is
            // re-aged against now. Otherwise a not_checked, unverified placeholder is returned
            // with no new check.
            return previous?.devices.SingleOrDefault(x => x.id == id) is { } observed ? SupportDeviceCheckRules.Reage(observed, now) : new SupportDeviceHealthItem(id, SupportDeviceCheckRules.Label(id), null, "not_checked", "No earlier collected observation is available. No new device check was requested.", "unverified", 0, false);
        }
    }

    private sealed class HealthItemMatch
    {
        public string id;

        internal bool Matches(SupportDeviceHealthItem x)
        {
            return x.id == id;
        }
    }

    private sealed partial class wq
    {
        public OriginalStationDevices devices;
        public MainWindow window;
        public SupportDeviceCheck request;
        public int station;
        /// <summary>
        /// Keyed by device check id; IsRequested and Reaged both rely on these keys.
        /// </summary>
        public Dictionary<string, SupportDeviceHealthItem> items;
        public CancellationToken ct;
        public long capturedAt;

        internal Task<StationDeviceSnapshot> ReadDeviceSettingsAsync()
        {
            return window._cart.ReadSupportDeviceSettingsAsync(ct);
        }

        internal bool IsRequested(StartupDeviceCheck x)
        {
            return items.ContainsKey(x.Id);
        }

        internal SupportDeviceHealthItem Reaged(string id)
        {
            // The indexer requires id to be a key in items, as IsRequested confirms for startup
            // checks.
            return SupportDeviceCheckRules.Reage(items[id], capturedAt);
        }
    }
}
