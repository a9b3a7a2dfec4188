/*
 * Backs the station's support dialogs with small state objects nested in MainWindow: a
 * device-health report view, device refresh progress, synchronization status, remote support and a
 * cancellable tender dialog. Each object holds its dialog's controls plus busy and closed flags.
 * The async refresh methods set busy, disable their buttons, await the work, and recheck closed
 * after every await before touching controls. Their finally blocks clear busy and re-enable
 * refresh only while the dialog is open. OnClosed sets closed so that late completions skip the
 * UI, and some OnClosed methods also release or clear shared state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    private sealed partial class my {
        /// <summary>
        /// Returns false without changing anything while busy, sending or closed. Devices whose id
        /// has no entry in views are skipped. Each matched device is re-aged against the current
        /// UTC time in milliseconds before it is classified.
        /// </summary>
        internal bool ApplySupportReport(OblaRo.Remote.SupportDeviceHealthReport capturedReport, string focus, bool takeFocus)
        {
            if (busy || sending || closed) return false;
            foreach (var device in capturedReport.devices)
            if (views.TryGetValue(device.id, out var view)) {
                var reading=OblaRo.Remote.SupportDeviceCheckRules.Reage(device, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                // The or-pattern binds inside the &&, so a reading is Good only when it is fresh
                // and in one of these states. A stale "ready" reading is neither Good nor a listed
                // fault, so it gets Warning.
                var detection=reading.fresh && reading.state is "ready" or "responding" or "queue_ready" or "connected" or "listening" or "zero";
                var issue=reading.state is "offline" or "disconnected" or "error" or "paper_out" or "paper_jam"
                    or "display_error" or "scale_error";
                // The label swaps underscores for spaces, so "paper_out" is shown as "paper out".
                var health=new OblaRo.Core.StationHealth(
                    reading.state.Replace('_',' '),
                    reading.detail,
                    detection?OblaRo.Core.StationHealthTone.Good
                        :issue?OblaRo.Core.StationHealthTone.Error:OblaRo.Core.StationHealthTone.Warning);
                SetHealth(
                    view,
                    health,
                    reading.configured,
                    reading.evidenceKind,
                    false,
                    false);
                view.Reading=new DeviceHealthReading(
                    health,reading.configured,reading.state,reading.detail,
                    reading.evidenceKind,reading.observedAt,reading.fresh);
            }
            // The stored hash is computed from the same captured report, so the two always
            // describe one report.
            report=capturedReport;
            reportHash=SupportDeviceHealthHash(capturedReport);
            reportAttempted=true;
            send.IsEnabled=false;
            // The "g" format gives a short date and time in the current culture, after conversion
            // to local time.
            reportStatus.Text="Support collected these readings at "+DateTimeOffset
                .FromUnixTimeMilliseconds(capturedReport.observedAt).ToLocalTime().ToString("g")+
                ". A recent collection does not confirm every device responded.";
            // Focus moves only on request: done is focused first, then fpd is called with focus.
            if(takeFocus){done.Focus();fpd(focus);}
            return true;
        }

        internal void OnClosed()
        {
            // After this, ApplySupportReport returns false, and fpc no longer holds the
            // status-update delegate.
            closed=true;
            fpc._supportDeviceStatusUpdate=null;
        }
    }

    private sealed class DeviceRefreshScope {
        /// <summary>
        /// Maps a device id to its configured flag, which may be null. ReportProgress passes it
        /// straight to SetHealth.
        /// </summary>
        public Dictionary<string, bool?>configured;

        public MainWindow.my owner;

        /// <summary>
        /// Invoke runs the update synchronously on the UI thread. Closed is checked inside the
        /// lambda because the window can close while a check is still running.
        /// </summary>
        internal void ReportProgress(StartupDeviceCheck check,StationHealth state)=>owner.fpc.Dispatcher.Invoke(()=>{if(!owner.closed)SetHealth(owner.views[check.Id],state,configured[check.Id],null,true,null);});
    }

    private sealed class SynchronizationStatusDialog {
        public Action close;

        public bool busy;

        public bool closed;

        public Button refresh;

        public TextBlock bannerText;

        public MainWindow window;

        public Dictionary<string, TextBlock> values;

        public TextBlock bannerDetail;

        internal void Close()=>close();

    public async void Refresh() {
        if (busy || closed) return;
        busy = true;
        refresh.IsEnabled = false;
        bannerText.Text = "Reading synchronization status…";
        bannerText.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        try {
            // The linked source cancels the read when either the window lifetime ends or 15
            // seconds pass.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(window._lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            var status = await window._cart.ReadSynchronizationStatusAsync(timeout.Token);
            if (closed) return;
            var health = SynchronizationHealth(status);
            values["target"].Text = status.Target;
            values["mode"].Text = status.Online ? "ONLINE" : "OFFLINE";
            // The station number is padded to two digits, so 7 shows as "07".
            values["station"].Text = status.Station.ToString("00");
            values["client"].Text = status.Client;
            values["server"].Text = status.Server;
            // An empty pending list shows a fixed message. Otherwise each item appears on its own
            // line with a bullet.
            values["pending"].Text = status.Pending.Count == 0
                ? "None reported in this status check"
                : string.Join(Environment.NewLine, status.Pending.Select(x => "• " + x));
            bannerText.Text = health.Text;
            bannerDetail.Text = health.Detail;
            // Any tone other than Good, Error included, gets the yellow edge here.
            bannerText.SetResourceReference(TextBlock.ForegroundProperty,
                health.Tone == StationHealthTone.Good ? "Button.green.Edge" : "Button.yellow.Edge");
        } catch(Exception error){
            if(!closed){
                var text=OblaRo.App.UserFacingMessages.Text(error.Message);
                // On failure, the earlier field values stay on screen and only pending and the
                // banner change.
                values["pending"].Text="Not checked";
                bannerText.Text="Status unavailable";
                bannerDetail.Text=text;
                bannerText.SetResourceReference(TextBlock.ForegroundProperty,"Button.red.Edge");
            }
        } finally {
            // The finally block also runs after the early return on closed, so busy is always
            // reset.
            busy=false;
            if(!closed)refresh.IsEnabled=true;
        }
    }

        internal void OnClosed()
        {
            closed=true;
            // Closing refreshes the main window's synchronization indicator.
            window.RefreshSynchronizationIndicator();
        }
    }

    private sealed class RemoteSupportDialog {
        public Action close;

        public bool busy;

        public bool closed;

        public Button refresh;

        public Button open;

        public TextBlock message;

        public TextBlock id;

        // (border, state, detail) triples
        public (Border Border, TextBlock State, TextBlock Detail)deskState, webState;

        public MainWindow window;

        internal void Close()=>close();

        internal void CallSupport()
        {
            // The dialog closes before the window starts the support call.
            close();
            window.RequestSupportCall();
        }

        public async void Refresh() {
        if (busy || closed) return;
        busy = true;
        refresh.IsEnabled = false;
        open.IsEnabled = false;
        message.Text = "Checking RemoteDesk and WebApp communication…";
        try {
            // Each await is followed by a closed check, so results that arrive after the dialog
            // closes are dropped.
            var remote = await OblaRo.App.RemoteDeskIdReader.GetSharedAsync(true);
            if (closed) return;
            id.Text = remote.Id ?? "Unavailable";
            // ReadRemoteSupportState runs on the thread pool, which keeps the UI thread free while
            // it works.
            var state = await Task.Run(ReadRemoteSupportState);
            if (closed) return;
            SetRemoteState(
                deskState,
                state.DeskRunning ? "Running" : state.DeskInstalled ? "Stopped" : "Not installed",
                state.DeskRunning ? "The original OblaRo RemoteDesk service is active." : "Run the complete OblaRo installer to repair RemoteDesk.",
                state.DeskRunning ? "Button.green.Edge" : "Button.red.Edge");
            // Checks run in order: a connected state wins over waiting for approval, which wins
            // over a running client.
            var webText = state.WebConnected ? "Connected" : state.WebWaiting ? "Waiting approval" : state.ClientRunning ? "Connecting" : "Unavailable";
            // A detail supplied in the state takes precedence over the generated text.
            var webDetail = state.WebDetail ?? (state.WebConnected ? "The station is communicating with the OblaRo WebApp." : state.WebWaiting ? "Open Remote Access in the WebApp and approve this computer." : state.ClientRunning ? "GalaxyRemoteClient is running and will retry automatically." : "The original GalaxyRemoteClient service is not running.");
            // A running client that is not connected, including one waiting for approval, shows
            // yellow.
            SetRemoteState(webState, webText, webDetail, state.WebConnected ? "Button.green.Edge" : state.ClientRunning ? "Button.yellow.Edge" : "Button.red.Edge");
            message.Text = remote.Message;
            // Open is enabled whenever RemoteDesk is installed, even if it is stopped.
            open.IsEnabled = state.DeskInstalled;
        } catch (Exception error) {
            if (!closed) message.Text = OblaRo.App.UserFacingMessages.Text(error.Message);
        } finally {
            busy = false;
            if (!closed) refresh.IsEnabled = true;
        }
    }

        internal void OpenRemoteDesk()
        {
            try {
                // A null path becomes an exception, and its user-facing text lands in message.
                var executable = RemoteDeskExecutable();
                if (executable == null) throw new InvalidOperationException("OblaRo RemoteDesk is not installed.");
                Process.Start(new ProcessStartInfo(executable){UseShellExecute=true});
            } catch (Exception error) { message.Text = OblaRo.App.UserFacingMessages.Text(error.Message); }
        }

        internal void OnClosed()=>closed=true;
    }

    private sealed partial class ng {
        public bool done;

        public Action close;

        public CancellationTokenSource lifetime;

        public TextBlock status;

        public bool closed;

        public Button cancel;

        public MainWindow window;

        public TenderKind kind;

        public ProgressBar waiting;

        public StackPanel balances;

        internal void CancelOrClose()
        {
            // Before done, this only cancels the lifetime token and leaves the dialog open showing
            // "Cancelling…".
            if (done) close();
            else { lifetime.Cancel(); status.Text = "Cancelling…"; }
        }

        internal void OnClosed()
        {
            closed=true;
            // Cancel runs before Dispose so that operations holding the token observe
            // cancellation.
            lifetime.Cancel();
            lifetime.Dispose();
        }
    }
}
