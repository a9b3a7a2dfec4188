using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Connection;
using OblaRo.Core;
using Microsoft.Maui.Controls;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Collects one label per passed check, in the order the checks run.
    /// </summary>
    private struct ScopeChecks
    {
        public List<string> checks;
    }

    // One fee pass of the scale scope checks: the mounted page, its synthetic health mailbox and the
    // dialogs each tender case shows.
    private sealed class ScaleScopeFixture
    {
        public Window owner = null!;
        public Pos01Page page = null!;
        public SaleSnapshot snapshot = null!;
        public PosSerialWeightMailbox health = null!;
        public List<(string, PosModalView, Func<Task<bool>>)> cases = null!;
        public EwicPaymentDialog ewic = null!;
        public PosChoiceDialog options = null!;
        public WeightEntryPage weight = null!;

        internal void ShowPage() => owner.Page = page;

        /// <summary>
        /// The eWIC dialog answers true only when it is accepted, so false counts as cancelled.
        /// </summary>
        internal async Task<bool> EwicCancelledAsync() => !await ewic.Answer;

        /// <summary>
        /// The fixture offers "Cancel" as its only choice, and picking it is what counts as
        /// cancelled.
        /// </summary>
        internal async Task<bool> OptionsCancelledAsync() => await options.Answer == "Cancel";

        internal decimal? GrossWeight() => page.CurrentDeviceGrossWeight;

        internal Task ShowWeightAsync() => page.ShowDialogAsync(weight);

        // Every reading carries the page's current device and scale-input generations.
        internal void SendReading(decimal gross, PosScaleReadingState state = PosScaleReadingState.Stable, DateTimeOffset? at = null) =>
            page.ReceiveDeviceWeight(page.weightMailbox, health, new PosSerialEvent(PosSerialEventKind.Weight, "", gross) { State = state },
                at ?? DateTimeOffset.UtcNow, page.deviceGeneration, true, Volatile.Read(in page.scaleInputGeneration));

        internal void AddPaymentCase(string name, TenderKind kind, decimal? amount = null)
        {
            // The due amount comes from the same pricing for the tender kind that the sale uses,
            // so each payment case opens on that kind's total.
            var dialog = new PaymentEntryDialog(kind, DualPricing.Due(snapshot, kind), null, false, null, null, false, snapshot, amount, false, null, false, true);
            // A payment dialog answers null when it is cancelled.
            cases.Add((name, dialog, async () => await dialog.Answer is null));
        }

        // The device thread asks for a display refresh, as a new reading would.
        internal void QueueWeightRefresh() => page.RequestWeightRefresh(page.deviceGeneration);

        // A reply and a refresh request arrive from the device thread while a dialog owns input.
        internal void DeliverQueuedReadings()
        {
            SendReading(0.25m);
            page.RequestWeightRefresh(page.deviceGeneration);
        }

        internal void PushReadingDuringEditor() => SendReading(0.7m);

        // A late reply from the device thread as the page is left.
        internal void LeavePos() => SendReading(0.45m);
    }
    /// <summary>
    /// Runs every scale scope check once per fee value and returns the labels of the checks that
    /// passed. Each pass mounts its own page in place of owner's page.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> RunScaleScopeChecksAsync(Window owner, string folder)
    {
        // The checks replace the owner's page and mount synthetic devices, so they refuse to run
        // outside the weight preview.
        if (!global::System.MemoryExtensions.Contains(Environment.GetCommandLineArgs(), "--weight-entry-preview"))
        {
            throw new InvalidOperationException("Scale scope checks require the isolated weight preview.");
        }
        // Kept so the finally block can put the real page back even when a check throws.
        var main = owner.Page;
        ScaleSurface check = new ScaleSurface { checks = new List<string>() };
        try
        {
            // Two passes, with no fee and with a 3.5 fee, so each check label carries the
            // VALUEFEEC it ran at.
            decimal[] feeValues = new[] { 0m, new decimal(35e-1) };
            decimal wholeFee;
            ScaleScopeFixture fixture;
            PosSerialInput device;
            for (int index = 0; index < feeValues.Length; index++)
            {
                wholeFee = feeValues[index];
                fixture = new ScaleScopeFixture();
                fixture.owner = owner;
                fixture.snapshot = SaleSnapshot.Create(1, 1, new TaxRates(6, 4, 0, 0, 0));
                // The fee goes into the header before the line is calculated, because
                // CalculateLine prices from that header.
                fixture.snapshot = fixture.snapshot with { Header = fixture.snapshot.Header with { ValueFeeC = wholeFee } };
                fixture.snapshot = fixture.snapshot with
                {
                    Lines = new List<DetailLine>
                    {
                        Pos01Calculator.CalculateLine(
                            new DetailLine { Noline = 1, Nparent = 1, Id = 123, Barcode = "123", Descrip = "SAMPLE PRODUCT",
                                Cant = 1, Qty = 1, Price = 40, Vprice = 40, Price1 = 40, Tax1 = 1, Tax2 = 1, Nosaver = 1 },
                            fixture.snapshot.Header)
                    }
                };
                device = new PosSerialInput(
                    new SerialReceiptSettings(6, 5, 7, 2, 0),
                    PosSerialRole.Scale, string.Empty, string.Empty, 1m, "W\r", string.Empty, string.Empty) { Protocol = PosSerialProtocol.CasPdii, FlowCode = 78 };
                fixture.page = new Pos01Page(
                    new CashierIdentity(1, "SCALE SCOPE TEST", 0), 1, "scale-scope-no-sale", () => { }, null, null, null) 
                {
                    layoutPreview = true,
                    session = new CartSession(new AgePreviewStore(fixture.snapshot), fixture.snapshot),
                    posInstallation = new PosInstallation(
                        new BarcodeRules(false, false, false, false, false, false, 1, 2, "", 3, 5, 8, 4, false),
                        new TaxRates(6, 4, 0, 0, 0), 1, false, false, 0, 0, 0, Array.Empty<PosSection>(), false,
                        null, null, null, string.Empty, false, false, null, null, false, false, false, 0, 2,
                        false, false, false, string.Empty, false, null,
                        new PosSerialInstallation(new[] { device }, null), 0, false) { ValueFeeC = wholeFee },
                    weightMailbox = new PosSerialWeightMailbox(true),
                };
                fixture.health = new PosSerialWeightMailbox(true);
                // Readings from SendReading carry this mailbox, so it is registered under the
                // device's port name.
                fixture.page.deviceWeightReadings[device.Port.PortName] = fixture.health;
                fixture.page.deviceAvailability[device.Port.PortName] = true;
                fixture.page.deviceStates[device.Port.PortName] = "Synthetic device ready";
                fixture.page.deviceMessage = "Synthetic device ready";
                await NativePreviewLifecycle.MountAsync(fixture.page, fixture.ShowPage, "Scale scope host");
                fixture.page.Render();
                fixture.page.UnbindKeyboard();
                fixture.page.weightTimer = fixture.page.Dispatcher.CreateTimer();
                fixture.page.weightTimer.Interval = TimeSpan.FromMilliseconds(200);
                fixture.page.weightTimer.Tick += fixture.page.WeightTick;
                // The scope is computed only after Render and the timer wiring, so the first check
                // sees the enabled state.
                fixture.page.RefreshScaleInputScope();
                fixture.page.weightTimer.Start();
                await DrainScaleDispatcherAsync(fixture.page);
                Check(fixture.page.scaleInputEnabled, $"Main enables scale at VALUEFEEC={wholeFee}", ref check);
                fixture.SendReading(0.125m, PosScaleReadingState.Stable, null);
                await DrainScaleDispatcherAsync(fixture.page);
                Check(fixture.page.weightLabel.Text == "0.125lb", $"Main displays a fresh scale response at VALUEFEEC={wholeFee}", ref check);
                fixture.cases = new List<(string, PosModalView, Func<Task<bool>>)>();
                // Adds one cash case per suggested amount for the cash due.
                var cash = PosCashSuggestions.ForCashPanel(DualPricing.Due(fixture.snapshot, TenderKind.Cash));
                for (int index1 = 0; index1 < cash.Count; index1++)
                {
                    fixture.AddPaymentCase("suggested-" + (index1 + 1).ToString(), TenderKind.Cash, cash[index1]);
                }
                // eWIC is left out here because it gets its own dialog below.
                foreach (var kind in Enum.GetValues<TenderKind>().Where(x => x != TenderKind.Ewic))
                {
                    fixture.AddPaymentCase(kind.ToString(), kind, null);
                }
                foreach (TenderKind kind in new[] { TenderKind.Debit, TenderKind.Credit, TenderKind.Gift, TenderKind.Reward })
                {
                    var snapshot = fixture.snapshot;
                    // The terminal callback throws, so any attempt to reach a terminal fails the
                    // case instead of sending a payment.
                    JalreraPaymentDialog dialog = new JalreraPaymentDialog(kind, snapshot, (_, _, _) => throw new InvalidOperationException("No terminal allowed in scale fixture"), true, 0m, false, null);
                    fixture.cases.Add(("terminal-" + kind.ToString(), dialog, async () => !await dialog.Answer));
                }
                EwicPaymentDialog ewic = new EwicPaymentDialog(fixture.snapshot, new EwicBasket(Array.Empty<EwicAllocation>(), Array.Empty<EwicBenefit>()), () => false, (_, _) => throw new InvalidOperationException("No eWIC authorization allowed in scale fixture"), () => Task.CompletedTask, true);
                fixture.ewic = ewic;
                fixture.cases.Add(("eWIC", ewic, fixture.EwicCancelledAsync));
                PosChoiceDialog choice = new PosChoiceDialog("Fixture options", null, new[] { "Cancel" }, "Cancel", false, false);
                fixture.options = choice;
                fixture.cases.Add(("other-options", choice, fixture.OptionsCancelledAsync));
                foreach (var test in fixture.cases)
                {
                    // The file names the case in progress, so a case that hangs can be identified
                    // from the folder.
                    var safe = test.Item1 + "/VALUEFEEC=" + wholeFee;
                    await File.WriteAllTextAsync(Path.Combine(folder, "scale-scope-current.txt"), safe);
                    // The background labels and health are captured so they can be compared once
                    // readings arrive under the tender.
                    var text = fixture.page.weightLabel.Text;
                    var device1 = fixture.page.deviceLabel.Text;
                    var health = fixture.page.stationHealth.ToArray();
                    // The refresh is queued from a pool thread and awaited synchronously, so
                    // exactly one refresh is pending before the modal opens.
                    var background = Task.Run((global::System.Action)fixture.QueueWeightRefresh);
                    background.GetAwaiter().GetResult();
                    Check(fixture.page.pendingWeightRefresh == 1, $"One scale refresh queued before {safe}", ref check);
                    Task tender = await NativePreviewLifecycle.ShowModalAsync(test.Item2,
                        () => test.Item2.UsesTenderPanel ? fixture.page.ShowTenderPanelAsync(test.Item2) : fixture.page.ShowDialogAsync(test.Item2),
                        $"Scale suspension/{safe}");
                    Check(!fixture.page.scaleInputEnabled && !fixture.page.weightTimer.IsRunning, $"Tender pauses scale consumption and timer: {safe}", ref check);
                    // Captured while the tender owns input, and replayed after it closes as a
                    // reply from a retired scope.
                    var generation = fixture.page.scaleInputGeneration;
                    var restore = Task.Run((global::System.Action)fixture.DeliverQueuedReadings);
                    await restore;
                    // The tick, display update and health refresh are forced, so any queued scale
                    // work would already have repainted before the comparison.
                    fixture.page.WeightTick(null, EventArgs.Empty);
                    fixture.page.UpdateDeviceDisplay();
                    fixture.page.RefreshSerialHealth();
                    await DrainScaleDispatcherAsync(fixture.page);
                    Check(fixture.page.weightLabel.Text == text && fixture.page.deviceLabel.Text == device1 && fixture.page.stationHealth.SequenceEqual(health), $"Queued and incoming scale readings cannot repaint the background: {safe}", ref check);
                    Check(!fixture.page.CurrentDeviceGrossWeight.HasValue && fixture.page.weightMailbox.Read() is null && fixture.page.pendingWeightRefresh == 0, $"Tender neither retains a payable weight nor queues scale UI work: {safe}", ref check);
                    // Payment dialogs keep Cancel inside their layout. The other dialogs carry it
                    // directly.
                    var dialog1 = Visual(test.Item2).OfType<PaymentDialogLayout>().FirstOrDefault();
                    if (dialog1 is not null)
                    {
                        ButtonExact(dialog1.Cancel, "Cancel");
                    }
                    else
                    {
                        ButtonExact(test.Item2, "Cancel");
                    }
                    // Bounded so a tender that never closes fails the run rather than hanging it.
                    await tender.WaitAsync(TimeSpan.FromSeconds(3));
                    bool cancelled = await test.Item3();
                    Check(cancelled && fixture.page.session.Current == fixture.snapshot && !fixture.page.IsModalOpen, $"Cancellation preserves the sale: {safe}", ref check);
                    Check(fixture.page.scaleInputEnabled && fixture.page.weightTimer.IsRunning && !fixture.page.CurrentDeviceGrossWeight.HasValue, $"Main resumes scale but discards all readings from the tender: {safe}", ref check);
                    fixture.page.ReceiveDeviceWeight(fixture.page.weightMailbox, fixture.health, new PosSerialEvent(PosSerialEventKind.Weight, string.Empty, 0.99m), DateTimeOffset.UtcNow, fixture.page.deviceGeneration, true, generation);
                    Check(fixture.page.weightMailbox.Read() is null, $"A reply captured in the retired tender scope cannot enter Main: {safe}", ref check);
                    await DrainScaleDispatcherAsync(fixture.page);
                }

                // The page reads its live weight through the fixture's GrossWeight.
                var weight = new WeightEntryPage("SAMPLE WEIGHT", PosWeightEntry.Plan(0, 2, false, 0.99m, 0m, null), null, 0m, fixture.GrossWeight);
                fixture.weight = weight;
                // Set before the dialog is shown, so readings route to the weight-wait window
                // rather than to Main.
                fixture.page.liveWeightDialog = fixture.weight;
                Task liveWait = await NativePreviewLifecycle.ShowModalAsync(fixture.weight, fixture.ShowWeightAsync, "Scale live wait");
                Check(fixture.page.scaleInputEnabled && fixture.page.weightTimer.IsRunning, $"Weight-wait window enables scale at VALUEFEEC={wholeFee}", ref check);
                var liveText = fixture.page.weightLabel.Text;
                var liveDevice = fixture.page.deviceLabel.Text;
                fixture.SendReading(0.68m, PosScaleReadingState.Stable, null);
                await DrainScaleDispatcherAsync(fixture.page);
                // A single reading fills the entry with four decimals (0.68 shows as "0.6800") but
                // does not complete the answer.
                Check(Visual(fixture.weight).OfType<Entry>().Single().Text == "0.6800" && !fixture.weight.Answer.IsCompleted, $"Weight-wait receives moving readings without accepting them at VALUEFEEC={wholeFee}", ref check);
                Check(fixture.page.weightLabel.Text == liveText && fixture.page.deviceLabel.Text == liveDevice, $"Weight-wait updates only its foreground controls at VALUEFEEC={wholeFee}", ref check);
                ButtonExact(fixture.weight, "Change Weight");
                await DrainScaleDispatcherAsync(fixture.page);
                NumericEntryDialog editor = Visual(fixture.page).OfType<NumericEntryDialog>().Single();
                Check(!fixture.page.scaleInputEnabled && !fixture.page.weightTimer.IsRunning, $"Nested weight editor suspends scale at VALUEFEEC={wholeFee}", ref check);
                await Task.Run((global::System.Action)fixture.PushReadingDuringEditor);
                await DrainScaleDispatcherAsync(fixture.page);
                Check(!fixture.weight.Answer.IsCompleted && fixture.page.CurrentDeviceGrossWeight is null, $"Scale cannot accept through a nested editor at VALUEFEEC={wholeFee}", ref check);
                ButtonExact(editor, "×");
                await DrainScaleDispatcherAsync(fixture.page);
                Check(fixture.page.scaleInputEnabled && fixture.page.CurrentDeviceGrossWeight is null && !fixture.weight.Answer.IsCompleted, $"Closing the nested editor resumes without a cached weight at VALUEFEEC={wholeFee}", ref check);
                // Three in-motion 0.7 readings, stamped 800 ms and 400 ms before now and then at
                // now. The first two leave the wait open and the third completes it.
                DateTimeOffset burstStart = DateTimeOffset.UtcNow;
                fixture.SendReading(0.7m, PosScaleReadingState.InMotion, burstStart.AddMilliseconds(-800));
                fixture.SendReading(0.7m, PosScaleReadingState.InMotion, burstStart.AddMilliseconds(-400));
                await DrainScaleDispatcherAsync(fixture.page);
                Check(!fixture.weight.Answer.IsCompleted, $"CAS must confirm new replies after resume at VALUEFEEC={wholeFee}", ref check);
                fixture.SendReading(0.7m, PosScaleReadingState.InMotion, burstStart);
                await liveWait.WaitAsync(TimeSpan.FromSeconds(3));
                decimal? accepted = await fixture.weight.Answer;
                Check(accepted == 0.7m && fixture.weight.AcceptedLiveWeight, $"Three fresh CAS replies complete the weight wait once at VALUEFEEC={wholeFee}", ref check);
                fixture.page.liveWeightDialog = null;
                await DrainScaleDispatcherAsync(fixture.page);
                fixture.page.weightMailbox.Clear();
                // Stamped with the previous device generation, so the reading comes from a device
                // that is no longer current.
                fixture.page.ReceiveDeviceWeight(fixture.page.weightMailbox, fixture.health, new PosSerialEvent(PosSerialEventKind.Weight, string.Empty, 0.5m), DateTimeOffset.UtcNow, fixture.page.deviceGeneration - 1, true, fixture.page.scaleInputGeneration);
                Check(fixture.page.weightMailbox.Read() is null, $"Retired device generation cannot supply weight at VALUEFEEC={wholeFee}", ref check);
                fixture.page.productListOpen = true;
                fixture.page.UpdateProductListVisibility();
                Check(!fixture.page.scaleInputEnabled, $"Product list does not consume Main scale readings at VALUEFEEC={wholeFee}", ref check);
                fixture.page.CloseProductList();
                Check(fixture.page.scaleInputEnabled, $"Main Screen restores scale scope at VALUEFEEC={wholeFee}", ref check);
                // The late reply is sent before owner's page is restored, so it arrives as the
                // page is being left.
                var final = Task.Run((global::System.Action)fixture.LeavePos);
                final.GetAwaiter().GetResult();
                owner.Page = main;
                await DrainScaleDispatcherAsync(fixture.page);
                Check(!fixture.page.scaleInputEnabled && fixture.page.CurrentDeviceGrossWeight is null && fixture.page.weightTimer is null, $"Leaving POS detaches scale work and stops its timer at VALUEFEEC={wholeFee}", ref check);
                Check(fixture.page.session.Current == fixture.snapshot && fixture.page.serialDevices is null, $"Scale scope fixture never writes a sale or opens hardware at VALUEFEEC={wholeFee}", ref check);
            }
            return check.checks;
        }
        finally
        {
            owner.Page = main;
            // The results file is written on every exit, including a throw, with the checks
            // collected so far.
            await File.WriteAllTextAsync(Path.Combine(folder, "scale-scope-results.json"), global::System.Text.Json.JsonSerializer.Serialize(new { passed = false, complete = false, checks = check.checks }, new global::System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
    }

}
