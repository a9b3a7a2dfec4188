/*
 * Nested helper classes hold shared state for station device settings work and for scripted checks
 * of the page's tender and history dialogs. StationDeviceScope reads device settings on a pool
 * thread, allowing one read at a time. It saves a patch locally as a maintenance record and then
 * tries to start background sync before clearing the page's pending edit state.
 * JalreraTenderFixture opens card-payment dialogs wired to a synthetic terminal, asserts layout
 * and button states, resolves the terminal response by hand and asserts the dialog's answer. Every
 * check goes through TenderPanelRun.Check, and each fixture pass restores page editing and focus
 * in a finally block.
 */
using OblaRo.Core;
using OblaRo.Connection;
using OblaRo.Storage;
using OblaRo.Sync;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    private sealed class JalreraDialogCase
    {
        public JalreraPaymentDialog dialog;

        /// <summary>
        /// A true answer from the dialog becomes false here, so the task reports whether the
        /// payment was declined.
        /// </summary>
        internal async Task<bool> DeclinedAsync() { return !(await this.dialog.Answer); }
    }


    private sealed class DialogCaseScope
    {
        public (string Name, PosModalView Dialog, Func<Task<bool>> Result) test;
        public Pos01Page.amg outer;

        internal Task ShowAsync()
        {
            // The case's dialog decides the host: UsesTenderPanel dialogs open in the tender panel
            // and all others in the regular dialog host.
            return (this.test.Dialog.UsesTenderPanel ? this.outer.page.ShowTenderPanelAsync(this.test.Dialog) : this.outer.page.ShowDialogAsync(this.test.Dialog));
        }
    }


    private sealed class DrainSignal
    {
        public TaskCompletionSource drained;
        /// <summary>
        /// TrySetResult makes repeated calls harmless: only the first completes the task, and later
        /// calls do not throw.
        /// </summary>
        internal void Complete() { this.drained.TrySetResult(); }
    }


    private sealed class StationDeviceScope
    {
        public FirebirdSaleGateway gateway;
        public Pos01Page page;
        public SqliteSaleStore disk;

        internal async Task<(StationDeviceSnapshot, StationDeviceEdit)> ReadDevicesAsync()
        {
            // WaitAsync(0) never queues: if another read holds the semaphore, this call fails at
            // once with IOException. The throw comes before the try, so Release runs only after a
            // successful acquire.
            if (!await Pos01Page.stationDeviceReads.WaitAsync(0)) throw new System.IO.IOException("Another station settings request is still finishing.");
            try
            {
                // The gateway read, the receipt pin and the local edit read all run on a pool
                // thread under a shared 8-second timeout.
                return await Task.Run(async delegate
                {
                    using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(8));
                    StationDeviceSnapshot snapshot = await this.gateway.ReadStationDevicesAsync(page.stationNumber, timeout.Token);
                    this.gateway.PinStationReceipt(snapshot);
                    // Pairs the remote snapshot with the locally stored edit for the same target
                    // and station.
                    return (snapshot, disk.ReadStationDeviceEdit(this.gateway.TargetId, page.stationNumber));
                });
            }
            finally { Pos01Page.stationDeviceReads.Release(); }
        }

        internal async Task SaveDevicePatchAsync(StationDevicePatch patch)
        {
            await Task.Run(async delegate
            {
                // The queue is ensured first; if no closeout client exists afterwards, the save
                // throws before anything is written locally.
                await SyncProcessManager.EnsureCatalogQueueAsync(gateway.TargetId, page.stationNumber);
                SyncCloseoutClientSettings? transport = SyncProcessManager.CloseoutClient(gateway.TargetId, page.stationNumber)
                    ?? throw new System.IO.IOException("Pair the station synchronization queue before saving settings.");

                // The record carries the patch returned by the store, not the caller's input.
                StationDevicePatch saved = this.disk.CompleteStationDevicePatch(this.gateway.TargetId, page.stationNumber, patch);
                // Each maintenance record gets a new Guid and the current cashier's id, and passes
                // null for the last three constructor arguments.
                StationMaintenance maintenance = new(Guid.NewGuid(), this.gateway.TargetId, page.stationNumber, page.cashier.Id, null, null, null) { DeviceSettings = saved };
                this.disk.RecordStationMaintenance(maintenance, transport.Peer.ClientId);
                // Starting sync is best effort: any exception is swallowed, so a failed start
                // neither fails nor undoes the local save that has already been recorded.
                try { SyncProcessManager.Start(false); } catch (Exception) { }
            });
            // These page updates run only after the background work succeeds; a throw above leaves
            // the pending snapshot and edit in place.
            page.deviceEditGeneration++;
            page.pendingDeviceSnapshot = null;
            page.pendingDeviceEdit = null;
            page.deviceEditStatus = "Device settings saved locally · Sending in the background";
            if (page.active) page.Status(page.deviceEditStatus, false);
            // The next device-edit check time is reset to the earliest possible value.
            page.nextDeviceEditCheck = DateTimeOffset.MinValue;
        }

        internal async Task<(StationDeviceSnapshot, StationDeviceEdit)> ReadDevicesForEditAsync()
        {
            var result = await ReadDevicesAsync();
            // Only the first read sets the applied baseline; later reads return fresh data but
            // leave appliedDeviceSnapshot unchanged.
            if (page.appliedDeviceSnapshot == null)
                page.appliedDeviceSnapshot = result.Item1;
            return result;
        }
    }


    private sealed class TenderPanelStage
    {
        public Microsoft.Maui.Controls.Window owner;
        public string folder;

        /// <summary>
        /// Overwrites the same file each time, so it holds only the latest stage label, for example
        /// the tag followed by "/jalrera-cancel-Approved".
        /// </summary>
        internal Task WriteAsync(string stage) { return File.WriteAllTextAsync(Path.Combine(this.folder, "tender-panels-current.txt"), stage); }
    }


    private sealed class TenderPanelRun
    {
        public List<string> checks;
        public Microsoft.UI.Xaml.Window nativeWindow;
        public List<object> cases;
        public JsonSerializerOptions json;
        public List<object> children;
        public Pos01Page.TenderPanelStage stageFile;

        /// <summary>
        /// Throws on the first failed condition with a "Tender panels: " prefix; checks therefore
        /// lists only passed checks, in the order they ran.
        /// </summary>
        internal void Check(bool condition, string name) { if (!condition) throw new InvalidOperationException("Tender panels: " + name); checks.Add(name); }
    }


    private sealed class TenderPanelSize
    {
        public ValueTuple<int, int> size;
        public Pos01Page.TenderPanelRun run;
    }


    private sealed partial class JalreraTenderFixture
    {
        public decimal fee;
        public Pos01Page page;
        public EwicPaymentDialog ewic;
        public string tag;
        public SaleSnapshot sale;
        public CartSession session;
        public SaleSnapshot saved;
        public EwicBasket basket;
        public EwicPaymentOperation operation;
        public Pos01Page.TenderPanelSize panel;

        internal void ReturnToPage()
        {
            // Puts this page back as the owner window's page.
            panel.run.stageFile.owner.Page = page;
        }

        internal async Task<bool> EwicDeclinedAsync()
        {
            return !await ewic.Answer;
        }

        internal async Task CheckJalreraCancellationAsync()
        {
            // Each outcome gets a fresh terminal, response source and send counter, so no state
            // carries over between passes.
            foreach (JalreraPaymentState outcome in new[] { JalreraPaymentState.Cancelled, JalreraPaymentState.Approved, JalreraPaymentState.Uncertain })
            {
                await panel.run.stageFile.WriteAsync(tag + "/jalrera-cancel-" + outcome);
                PreviewJalreraControl terminal = new();
                // RunContinuationsAsynchronously keeps code awaiting the response from running
                // inline inside the later SetResult call.
                TaskCompletionSource<JalreraPaymentResponse> result = new(TaskCreationOptions.RunContinuationsAsynchronously);
                int sends = 0;
                // The send callback counts calls and attaches the terminal. The returned task
                // stays pending until the fixture resolves it, and a later check requires exactly
                // one send.
                JalreraPaymentDialog dialog = new(TenderKind.Card, sale, (decimal _, CancellationToken _, JalreraPaymentDialog current) =>
                {
                    sends++;
                    current.AttachTerminal(terminal);
                    return result.Task;
                }, true, 0m, false, null);
                // Editing stays on for the whole pass; the finally block turns it off and restores
                // focus even when a check throws.
                page.editing = true;
                try
                {
                    Task showing = page.ShowTenderPanelAsync(dialog);
                    await her(() => dialog.IsLoaded, "JALRERA cancellation panel");
                    await kyd();
                    CashPanelLayout body = TenderPanelTree(dialog).OfType<CashPanelLayout>().Single();
                    heq(body.Enter);
                    await her(() => body.Cancel.Caption == "Cancel on PINPAD" && body.Cancel.IsEnabled, "JALRERA cancellation available");
                    await kyd();
                    KioskPinpadArtwork artwork = TenderPanelTree(dialog).OfType<KioskPinpadArtwork>().Single();
                    Rect artworkBounds = kyc(artwork);
                    Rect cancelBounds = kyc(body.Cancel);
                    Rect panelBounds = kyc(page.normalRight);
                    // Layout rules, each with 2 units of tolerance: the cancel button sits inside
                    // the panel and the keypad is hidden and disabled. The artwork is visible,
                    // with a positive amount and contactless active, lies above the cancel button
                    // and stays within the panel's width. The information text fits its viewport.
                    panel.run.Check(cancelBounds.Top >= panelBounds.Top - 2
                        && cancelBounds.Bottom <= panelBounds.Bottom + 2
                        && !body.Keys.IsEnabled
                        && !body.Keys.IsVisible
                        && artwork.IsVisible
                        && artwork.DisplayAmount > 0m
                        && artwork.ContactlessActive
                        && artworkBounds.Width > 0
                        && artworkBounds.Height > 0
                        && artworkBounds.Bottom <= cancelBounds.Top + 2
                        && artworkBounds.Left >= panelBounds.Left - 2
                        && artworkBounds.Right <= panelBounds.Right + 2
                        && kyc(body.Information).Height <= kyc(body.InformationViewport).Height + 2, "JALRERA cancel remains visible while amount entry is locked " + tag + "/" + outcome);
                    if (outcome == JalreraPaymentState.Cancelled)
                    {
                        // A screenshot is taken only for the Cancelled outcome, so each tag yields
                        // one image.
                        await AgeVerificationPreviewPage.CaptureElement((Microsoft.UI.Xaml.UIElement)page.Handler.PlatformView, panel.run.stageFile.folder, tag + "-jalrera-cancel.png");
                    }

                    heq(body.Cancel);
                    await her(() => terminal.Requests == 1 && body.Cancel.Caption == "Cancelling…", "JALRERA cancellation requested");
                    // The second press comes after the caption has changed; the check below
                    // requires terminal.Requests to still be 1 and the answer to still be pending.
                    heq(body.Cancel);
                    await kyd();
                    panel.run.Check(terminal.Requests == 1 && sends == 1 && !dialog.Answer.IsCompleted && !body.Cancel.IsEnabled && page.IsModalOpen && !page.scaleInputEnabled, "JALRERA cancel sends once and waits without abandoning the response " + tag + "/" + outcome);
                    // Cancelled gives status code "100002" with USER CANCEL. Uncertain gives
                    // detail "100001" with TIMEOUT and an empty status code. Approved keeps the
                    // "100002"/USER CANCEL detail but an approved state.
                    string terminalMessage = outcome == JalreraPaymentState.Uncertain ? "TIMEOUT" : "USER CANCEL";
                    result.SetResult(new JalreraPaymentResponse(outcome, outcome == JalreraPaymentState.Cancelled ? "100002" : "", "Synthetic terminal result", 0m, "", "", "", "", "", "", "", 0m, 0m, "")
                    {
                        Detail = JalreraResponseDetail.Create(outcome == JalreraPaymentState.Uncertain ? "100001" : "100002", terminalMessage, "", "", "Ok"),
                        PrintNotice = "Synthetic print acknowledgement; no printer used."
                    });
                    // An approval arriving after cancellation was requested must still resolve the
                    // dialog as paid; continue skips the review checks below.
                    if (outcome == JalreraPaymentState.Approved)
                    {
                        await showing.WaitAsync(TimeSpan.FromSeconds(5));
                        bool approved = await dialog.Answer;
                        panel.run.Check(approved, "JALRERA approval racing cancellation remains successful " + tag);
                        continue;
                    }

                    // Cancelled and Uncertain leave the dialog open for review. The keypad shows
                    // only for Cancelled and the artwork only for Uncertain. The information text
                    // reads "PINPAD 100002\nUSER CANCEL" or "PINPAD 100001\nTIMEOUT".
                    await her(() => body.Cancel.IsEnabled && !body.Waiting.IsVisible, "JALRERA terminal result");
                    panel.run.Check(body.Enter.Caption == "End"
                        && !dialog.Answer.IsCompleted
                        && body.Keys.IsVisible == (outcome != JalreraPaymentState.Uncertain)
                        && artwork.IsVisible == (outcome == JalreraPaymentState.Uncertain)
                        && body.Information.Text == "PINPAD " + (outcome == JalreraPaymentState.Uncertain ? "100001" : "100002") + "\n" + terminalMessage, "JALRERA cancellation preserves its result with terminal review disabled " + tag + "/" + outcome);
                    // Pressing Cancel in review closes the panel, and the answer must be false for
                    // both outcomes.
                    heq(body.Cancel);
                    await showing.WaitAsync(TimeSpan.FromSeconds(5));
                    bool paid = await dialog.Answer;
                    panel.run.Check(!paid, "JALRERA cancelled or uncertain response is not reported paid " + tag + "/" + outcome);
                }
                finally
                {
                    page.editing = false;
                    page.FocusCode();
                }
            }

            // A separate dialog checks that cancellation is locked while the terminal reports bank
            // processing.
            PreviewJalreraControl processing = new();
            TaskCompletionSource<JalreraPaymentResponse> finish = new(TaskCreationOptions.RunContinuationsAsynchronously);
            JalreraPaymentDialog pendingDialog = new(TenderKind.Card, sale, (decimal _, CancellationToken _, JalreraPaymentDialog current) =>
            {
                current.AttachTerminal(processing);
                return finish.Task;
            }, true, 0m, false, null);
            page.editing = true;
            try
            {
                Task showing = page.ShowTenderPanelAsync(pendingDialog);
                await her(() => pendingDialog.IsLoaded, "JALRERA processing panel");
                await kyd();
                CashPanelLayout body = TenderPanelTree(pendingDialog).OfType<CashPanelLayout>().Single();
                heq(body.Enter);
                await her(() => body.Cancel.Caption == "Cancel on PINPAD" && body.Cancel.IsEnabled, "JALRERA waiting for card");
                // Status 3 is used when fee is zero and 9000003 otherwise; either value must
                // disable the cancel button.
                processing.Status = fee == 0m ? 3 : 9000003;
                await her(() => !body.Cancel.IsEnabled, "JALRERA bank processing disables cancellation");
                // Setting the status to -1 and waiting 250 ms checks that losing the status does
                // not re-enable cancellation.
                processing.Status = -1;
                await Task.Delay(250);
                panel.run.Check(!body.Cancel.IsEnabled, "PINPAD cancellation remains disabled after bank processing loses status " + tag);
                heq(body.Cancel);
                await kyd();
                // Zero terminal requests shows that pressing the disabled button sent nothing.
                panel.run.Check(processing.Requests == 0 && !pendingDialog.Answer.IsCompleted, "JALRERA processing cannot be abandoned from the cancellation button " + tag);
                // Only this Uncertain response re-enables the cancel button, which then closes the
                // panel.
                finish.SetResult(new JalreraPaymentResponse(JalreraPaymentState.Uncertain, "", "Review required", 0m, "", "", "", "", "", "", "", 0m, 0m, ""));
                await her(() => body.Cancel.IsEnabled, "JALRERA review restored");
                heq(body.Cancel);
                await showing.WaitAsync(TimeSpan.FromSeconds(5));
            }
            finally
            {
                page.editing = false;
                page.FocusCode();
            }
        }

        internal async Task CheckJalreraHistoryCloseAsync()
        {
            // With blockConnection true, the factory holds until release is set or 8 seconds pass,
            // then throws TimeoutException. With false, it returns the fake at once.
            foreach (bool blockConnection in new[] { true, false })
            {
                using ManualResetEventSlim release = new();
                // The caller's thread id is captured so the factory and the fake can record
                // whether they ran on a different thread.
                int uiThread = Environment.CurrentManagedThreadId;
                PreviewHistoryClient fake = new(release, uiThread);
                TaskCompletionSource<bool> entered = new(TaskCreationOptions.RunContinuationsAsynchronously);
                JalreraHistoryDialog dialog = new((IProgress<string> _, CancellationToken _) =>
                {
                    entered.TrySetResult(Environment.CurrentManagedThreadId != uiThread);
                    if (blockConnection && !release.Wait(TimeSpan.FromSeconds(8)))
                    {
                        throw new TimeoutException("History fixture release");
                    }

                    return Task.FromResult<IJalreraHistoryClient>(fake);
                });
                page.editing = true;
                try
                {
                    Task showing = page.ShowDialogAsync(dialog);
                    await her(() => dialog.IsLoaded && entered.Task.IsCompleted, "history background connection");
                    bool offUi = await entered.Task;
                    panel.run.Check(offUi, "PINPAD history connection runs outside UI " + tag + "/" + blockConnection);
                    if (!blockConnection)
                    {
                        await her(() => fake.ReadStarted, "history background read");
                    }

                    await kyd();
                    // Exactly one button captioned "Close" must exist; Single throws otherwise.
                    heq(TenderPanelTree(dialog).OfType<PosButton>().Single(x => x.Caption == "Close"));
                    await dialog.Answer.WaitAsync(TimeSpan.FromSeconds(2));
                    await showing.WaitAsync(TimeSpan.FromSeconds(2));
                    // Release still being unset proves the dialog closed while the connection was
                    // blocked or the read was pending.
                    panel.run.Check(!release.IsSet && !page.IsModalOpen, "PINPAD history closes while lookup is pending " + tag + "/" + blockConnection);
                    // Setting release lets the blocked factory return the fake; cleanup is then
                    // expected to dispose it exactly once.
                    release.Set();
                    await her(() => fake.DisposeCount == 1, "history deferred cleanup");
                    // In the blocked pass no read may start after the close; in the unblocked pass
                    // the read must have run off the captured thread.
                    panel.run.Check(fake.DisposeOffUi && (blockConnection ? !fake.ReadStarted : fake.ReadOffUi), "PINPAD history read and cleanup avoid UI and stop after close " + tag + "/" + blockConnection);
                }
                finally
                {
                    // Setting release again in finally means a failed check never leaves the
                    // factory waiting out its 8-second timeout.
                    release.Set();
                    page.editing = false;
                    page.FocusCode();
                }
            }
        }
    }
}
