/*
 * Runs one layout-cycle case against a preview Pos01Page. It builds a synthetic sale of identical
 * lines, mounts a page configured with a fake scale and menu, and resizes the window. It then
 * steps through four scale and station-health states and a series of tenders, taking checkpoints
 * and a capture along the way. LayoutCycleRun holds the state shared across cases (owner, window,
 * results, folder, flags), while LayoutCycleCase carries the per-case sale and page that callbacks
 * reach. The case ends by checking that the sale is unchanged, appending a result record,
 * rewriting the JSON file and restoring the owner's original page.
 */
using System.Text.Json;
using OblaRo.Connection;
using OblaRo.Core;
using Microsoft.Maui.Controls;
using Windows.Graphics;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    private sealed partial class LayoutCycleRun
    {
        /// <summary>
        /// Runs a single case end to end; it awaits each stage in order, so one failing case throws
        /// before its result is recorded or the original page is restored.
        /// </summary>
        internal async Task RunCaseAsync(int rows, int width, int height, decimal rate, bool immediateCash)
        {
            // The back-reference lets ShowCurrent reach run.owner when MountAsync invokes it.
            LayoutCycleCase layoutCase = new() { run = this };
            // contextIndex increases once per case and becomes the Case number in the results, so
            // the first case is 1.
            contextIndex++;
            lineCount = rows;
            requestedWidth = width;
            requestedHeight = height;
            fee = rate;
            layoutCase.snapshot = SaleSnapshot.Create(1, 1, new TaxRates(6m, 4m, 0m, 0m, 0m));
            // The fee is written into the header before the lines are built because CreateLine
            // calculates each line against snapshot.Header; reversing the two steps would price
            // lines without the rate.
            layoutCase.snapshot = layoutCase.snapshot with { Header = layoutCase.snapshot.Header with { ValueFeeC = rate } };
            // For rows = 3 this yields lines numbered 1, 2 and 3, each the same product at 40.
            layoutCase.snapshot = layoutCase.snapshot with { Lines = Enumerable.Range(1, rows).Select(layoutCase.CreateLine).ToArray() };
            SaleStressCatalog catalog = new(64, paths);
            // Twenty-two names become menus with ids 1 to 22 and colors i % 10, so colors cycle 0
            // to 9 and repeat from id 11.
            string[] menuNames =
            [
                "GROCERY ITEMS", "PAO", "OLIVES", "40 PK POLAND SPRING", "GROCERY TAX", "PRODUCE LIST", "MISC", "ICE", "BAGS", "CORONA", "CHARCOAL",
                "MODELO", "STELLA / SUPER BOCK", "HEINEKEN", "BEER", "WINE", "KEYS", "ALUMINUM PAN", "FROZEN FOOD", "HOUSEHOLD", "DELI", "FRUIT"
            ];
            layoutCase.completedDialogs = new List<string>();
            PosSerialInput serialInput = new(new SerialReceiptSettings(6, 5, 7, 2, 0), PosSerialRole.Scale, "", "", 1m, "W\r", "", "")
            {
                Protocol = PosSerialProtocol.Nci,
                FlowCode = 78
            };
            // The page gets a no-op callback and a session over the same snapshot, and
            // selectedLine = rows selects the last line.
            page = new Pos01Page(new CashierIdentity(1, "RESTORED CART TEST", 0), 1, "layout-cycle-no-sale", () => { }, catalog, null, null)
            {
                layoutPreview = true,
                productListOpen = false,
                session = new CartSession(new AgePreviewStore(layoutCase.snapshot), layoutCase.snapshot, null, null, 0m, null),
                selectedLine = rows,
                posInstallation = catalog.Installation with
                {
                    Taxes = new TaxRates(6m, 4m, 0m, 0m, 0m),
                    ValueFeeC = rate,
                    ScaleMode = 2,
                    SerialInput = new PosSerialInstallation([serialInput], null),
                    Menu = menuNames.Select((name, i) => new PosMenu(i + 1, name, "", 0, i % 10, 0, false, "", 0, false)).ToArray()
                },
                weightMailbox = new PosSerialWeightMailbox(true)
            };
            // When a setup JSON is present, it replaces the menus and installation options. Every
            // property read here is required: GetProperty throws if one is missing.
            if (setup is JsonElement e)
            {
                PosMenu[] menus = e.GetProperty("Menu").EnumerateArray().Select(item => new PosMenu(
                    item.GetProperty("Id").GetInt32(),
                    item.GetProperty("Name").GetString() ?? "",
                    item.GetProperty("HasCode").GetBoolean() ? "SYNTH" + item.GetProperty("Id").GetInt32() : "",
                    item.GetProperty("Parent").GetInt32(),
                    item.GetProperty("Color").GetInt32(),
                    item.GetProperty("List").GetInt32(),
                    item.GetProperty("Lottery").GetBoolean(),
                    "",
                    item.GetProperty("HeadPage").GetInt32(),
                    false)).ToArray();
                Pos01Page target = page;
                // The with expression produces a modified record, and the settable options below
                // are applied to it before it is stored back on the page.
                PosInstallation installation = page.posInstallation with { Menu = menus };
                installation.LineByLine = e.GetProperty("LineByLine").GetBoolean();
                installation.PriceLevel = e.GetProperty("PriceLevel").GetInt32();
                installation.SectionTouch = e.GetProperty("SectionTouch").GetBoolean();
                installation.MenuSections = e.GetProperty("MenuSections").GetBoolean();
                installation.ShortButtons = e.GetProperty("ShortButtons").GetBoolean();
                installation.CustomerButton = e.GetProperty("CustomerButton").GetBoolean();
                installation.CustomTender = e.GetProperty("CustomTender").GetString() ?? "";
                // A JSON null deserializes to null, so it falls back to an empty section list.
                installation.Sections = JsonSerializer.Deserialize<PosSection[]>(e.GetProperty("Sections")) ?? [];
                // A null visibility falls back to ten false flags.
                installation.PaymentVisibility = JsonSerializer.Deserialize<PosTenderVisibility>(e.GetProperty("PaymentVisibility"))
                    ?? new PosTenderVisibility(false, false, false, false, false, false, false, false, false, false);
                target.posInstallation = installation;
            }

            // The device dictionaries are keyed by the serial input's port name, so the page shows
            // a ready, available scale and has a weight mailbox without any port being opened.
            layoutCase.current = page;
            layoutCase.health = new PosSerialWeightMailbox(true);
            string port = serialInput.Port.PortName;
            layoutCase.current.deviceWeightReadings[port] = layoutCase.health;
            layoutCase.current.deviceStates[port] = "COM7 · Ready";
            layoutCase.current.deviceAvailability[port] = true;
            layoutCase.current.deviceMessage = "COM7 · Ready";

            await CheckpointAsync("before-resize");
            // The window is resized before mounting, so the first layout happens at the requested
            // size.
            appWindow.Resize(new SizeInt32(width, height));
            await CheckpointAsync("before-restored-main-mount");
            await NativePreviewLifecycle.MountAsync(layoutCase.current, layoutCase.ShowCurrent, "Restored layout cycle Main");
            // The weight timer uses the page's dispatcher with a 200 ms interval and forwards
            // ticks to WeightTick.
            layoutCase.current.weightTimer = layoutCase.current.Dispatcher.CreateTimer();
            layoutCase.current.weightTimer.Interval = TimeSpan.FromMilliseconds(200);
            layoutCase.current.weightTimer.Tick += layoutCase.current.WeightTick;
            layoutCase.current.RefreshScaleInputScope();
            layoutCase.current.UnbindKeyboard();
            // An immediate cash tender is tried only when the case asks for it and the run has not
            // disabled cash.
            if (immediateCash && !noCash) await layoutCase.ApplyTenderAsync("manual-immediate", null, TenderKind.Cash);
            await SettleAsync(layoutCase.current);
            await CheckpointAsync("restored-main-settled");
            // The last line is reselected and scrolled into view after settling, so the capture
            // shows the bottom of the cart.
            layoutCase.current.selectedLine = rows;
            layoutCase.current.ScrollToSelected(false);
            await SettleAsync(layoutCase.current);
            // The handler is non-null here because the page has been mounted. Its platform view is
            // cast to a WinUI element for the capture.
            await AgeVerificationPreviewPage.CaptureElement((Microsoft.UI.Xaml.UIElement)layoutCase.current.Handler!.PlatformView!, folder, "layout-cycle-current.png");

            // The four steps are: 0 ready with a stable zero weight; 1 moving at 0.125; 2 offline,
            // the only step with online false; 3 restored with 123.456.
            for (int step = 0; step < 4; step++)
            {
                HealthWeightStep weightStep = new() { layoutCase = layoutCase };
                await CheckpointAsync("main-health-weight-" + step);
                bool online = step != 2;
                layoutCase.current.deviceAvailability[port] = online;
                layoutCase.current.deviceStates[port] = step switch
                {
                    0 => "COM7 · Ready",
                    1 => "COM7 · Weight moving · Waiting for a steady weight",
                    2 => "COM7 · No response · Check cable and power · Retrying automatically",
                    _ => "COM7 · Ready · Connection restored"
                };
                layoutCase.current.deviceMessage = layoutCase.current.deviceStates[port];
                layoutCase.current.SetStationHealth(0, new StationHealth(online ? "Online" : "Offline", "Synthetic network status", online ? StationHealthTone.Good : StationHealthTone.Error));
                // Sync and printer health follow step parity: even steps are Good, odd steps show
                // Waiting (Warning) and No paper (Error).
                layoutCase.current.SetStationHealth(1, new StationHealth(step % 2 == 0 ? "Active" : "Waiting", "Synthetic synchronization status", step % 2 == 0 ? StationHealthTone.Good : StationHealthTone.Warning));
                layoutCase.current.SetStationHealth(2, new StationHealth(step % 2 == 0 ? "Ready" : "No paper", "Synthetic printer status", step % 2 == 0 ? StationHealthTone.Good : StationHealthTone.Error));
                layoutCase.current.SetStationHealth(6, new StationHealth(online ? "Connected" : "Unavailable", "Synthetic fingerprint status", online ? StationHealthTone.Good : StationHealthTone.Warning));
                weightStep.reading = step switch
                {
                    0 => new PosSerialEvent(PosSerialEventKind.Weight, "", 0m) { State = PosScaleReadingState.Stable },
                    1 => new PosSerialEvent(PosSerialEventKind.Weight, "", 0.125m) { State = PosScaleReadingState.Motion },
                    2 => new PosSerialEvent(PosSerialEventKind.Offline, "", 0m),
                    _ => new PosSerialEvent(PosSerialEventKind.Weight, "", 123.456m)
                };
                // The page's device and scale-input generation counters are read at this step and
                // handed to the step along with its reading.
                weightStep.generation = layoutCase.current.deviceGeneration;
                weightStep.scope = layoutCase.current.scaleInputGeneration;
                // Deliver runs on a thread-pool thread rather than the UI thread; the page is then
                // settled before the next step.
                await Task.Run(weightStep.Deliver);
                await SettleAsync(layoutCase.current);
            }

            if (!noCash)
            {
                await layoutCase.ApplyTenderAsync("manual-after-health", null, TenderKind.Cash);
                // legacyOrder chooses which suggestion list supplies the amount, and element 0 is
                // applied first.
                await layoutCase.ApplyTenderAsync("first-suggested",
                    (legacyOrder
                        ? PosCashSuggestions.ForBalance(DualPricing.Due(layoutCase.snapshot, TenderKind.Cash))
                        : PosCashSuggestions.ForCashPanel(DualPricing.Due(layoutCase.snapshot, TenderKind.Cash)))[0],
                    TenderKind.Cash);
                if (allTenders)
                {
                    decimal due = DualPricing.Due(layoutCase.snapshot, TenderKind.Cash);
                    IReadOnlyList<decimal> suggestions = legacyOrder ? PosCashSuggestions.ForBalance(due) : PosCashSuggestions.ForCashPanel(due);
                    // The loop starts at 1 because the first suggestion was already applied above.
                    for (int index = 1; index < suggestions.Count; index++)
                        await layoutCase.ApplyTenderAsync("suggested-" + (index + 1), suggestions[index], TenderKind.Cash);
                    // The exact amount due is tendered only in legacy order.
                    if (legacyOrder) await layoutCase.ApplyTenderAsync("exact", due, TenderKind.Cash);
                    // Every tender kind except Cash and Other is then tried as a manual tender.
                    foreach (TenderKind kind in Enum.GetValues<TenderKind>().Where(x => x != TenderKind.Cash && x != TenderKind.Other))
                        await layoutCase.ApplyTenderAsync("manual-" + kind, null, kind);
                }
            }

            await CheckpointAsync("case-complete");
            // SaleSnapshot is compared with record equality. Any change to the sale, an open modal
            // or created serial devices fails the case.
            if (layoutCase.current.session.Current != layoutCase.snapshot || layoutCase.current.IsModalOpen || layoutCase.current.serialDevices != null)
                throw new InvalidOperationException("Layout fixture altered a sale or opened hardware.");
            // The page size is recorded next to the requested and actual window sizes, so
            // mismatches show up in the output.
            results.Add(new
            {
                Case = contextIndex,
                Rows = rows,
                Rate = rate,
                Requested = new { Width = width, Height = height },
                Window = new { appWindow.Size.Width, appWindow.Size.Height },
                Page = new { layoutCase.current.Width, layoutCase.current.Height },
                Due = DualPricing.Due(layoutCase.snapshot, TenderKind.Cash),
                DialogCount = layoutCase.completedDialogs.Count,
                Dialogs = layoutCase.completedDialogs,
                MenuCount = layoutCase.current.posInstallation.Menu.Count
            });
            // The whole results list is rewritten after each case, so the file always holds every
            // case run so far.
            await File.WriteAllTextAsync(Path.Combine(folder, "layout-cycle-cases.json"), JsonSerializer.Serialize(results, json));
            owner.Page = original;
            await SettleAsync(null);
        }
    }

    private sealed partial class LayoutCycleCase
    {
        /// <summary>
        /// The sale built for this case; line calculation reads its header.
        /// </summary>
        public SaleSnapshot snapshot = null!;
        /// <summary>
        /// The page being exercised in this case.
        /// </summary>
        public Pos01Page current = null!;
        /// <summary>
        /// The weight mailbox registered for the scale port in this case.
        /// </summary>
        public PosSerialWeightMailbox health = null!;
        /// <summary>
        /// Holds the dialog entries that the results record as Dialogs and DialogCount.
        /// </summary>
        public List<string> completedDialogs = null!;
        public LayoutCycleRun run = null!;

        /// <summary>
        /// Every line is the same product at quantity 1 and price 40. Noline and Nparent both equal
        /// n, so each line is its own parent, and the line is calculated with the current header.
        /// </summary>
        internal DetailLine CreateLine(int n) => Pos01Calculator.CalculateLine(new DetailLine
        {
            Noline = n,
            Nparent = n,
            Id = 123,
            Barcode = "123",
            Descrip = "SAMPLE PRODUCT 123",
            Cant = 1m,
            Qty = 1m,
            Price = 40m,
            Vprice = 40m,
            Price1 = 40m,
            Tax1 = 1,
            Tax2 = 1,
            Nosaver = 1
        }, snapshot.Header);

        /// <summary>
        /// Passed to MountAsync as the callback that puts the case page on the owner.
        /// </summary>
        internal void ShowCurrent() => run.owner.Page = current;
    }
}
