using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using OblaRo.Core;
using OblaRo.Storage;
using Microsoft.Maui.Controls;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Developer-only layout run; any exception is written to layout-cycle-error.json in folder and
    /// then rethrown, so folder must already exist and be writable.
    /// </summary>
    public static async Task WriteLayoutCyclePreviewAsync(
        Microsoft.Maui.Controls.Window owner, string[] paths, string folder)
    {
        var args = Environment.GetCommandLineArgs();
        // Refuses to run unless the preview switch is on the command line, so a normal launch can
        // never reach this path.
        if (!args.Contains("--layout-cycle-preview")) throw new InvalidOperationException(
            "Explicit layout-cycle preview is required.");
        var original = owner.Page;
#if WINDOWS
        var appWindow = ((Microsoft.UI.Xaml.Window)owner.Handler!.PlatformView!).AppWindow;
#endif
        var results = new List<object>();
        var json = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
        bool noCash = args.Contains("--layout-cycle-no-cash");
        bool restoreOnly = args.Contains("--layout-cycle-restore-only");
        bool legacyOrder = args.Contains("--layout-cycle-legacy-order");
        bool allTenders = args.Contains("--layout-cycle-all-tenders");
        // Slices off the 15-character "--layout-setup=" prefix, so "--layout-setup=a.json" yields
        // "a.json"; only the first matching switch is used.
        string? setupPath = args.FirstOrDefault(a => a.StartsWith("--layout-setup=", StringComparison.Ordinal))?[15..];
        JsonElement? setup = null;
        if (setupPath != null)
        {
            using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(setupPath));
            // Clone lets the element outlive the JsonDocument, which is disposed at the end of
            // this block.
            setup = doc.RootElement.Clone();
        }
        // Declared outside the try so the catch block can report the last stage, size and fee
        // reached.
        int ci = 0; string stage = "starting"; Page? page = null; decimal fee = 0;
        int lines = 0, width = 0, height = 0; bool before = false, after = false;
        async Task ShowPage(int rows, int requestedWidth, int requestedHeight, decimal rate, bool immediateCash)
        {
            ci++;
            lines = rows;
            width = requestedWidth;
            height = requestedHeight;
            fee = rate;
            var snapshot = SaleSnapshot.Create(1, 1, new TaxRates(6m, 4m, 0m, 0m, 0m));
            // The fee must be on the header before lines are built, because each line is
            // calculated against it.
            snapshot = snapshot with { Header = snapshot.Header with { ValueFeeC = rate } };
            var header = snapshot.Header;
            snapshot = snapshot with { Lines = Enumerable.Range(1, rows).Select(n => Pos01Calculator.CalculateLine(new DetailLine
            {
                Noline = n, Nparent = n, Id = 123, Barcode = "123", Descrip = "SAMPLE PRODUCT 123", Cant = 1m, Qty = 1m,
                Price = 40m, Vprice = 40m, Price1 = 40m, Tax1 = 1, Tax2 = 1, Nosaver = 1
            }, header)).ToArray() };
            SaleStressCatalog catalog = new(64, paths);
            string[] menuNames =
            [
                "GROCERY ITEMS", "PAO", "OLIVES", "40 PK POLAND SPRING", "GROCERY TAX", "PRODUCE LIST", "MISC", "ICE", "BAGS", "CORONA", "CHARCOAL",
                "MODELO", "STELLA / SUPER BOCK", "HEINEKEN", "BEER", "WINE", "KEYS", "ALUMINUM PAN", "FROZEN FOOD", "HOUSEHOLD", "DELI", "FRUIT"
            ];
            var completedDialogs = new List<string>();
            PosSerialInput serialInput = new(new SerialReceiptSettings(6, 5, 7, 2, 0), PosSerialRole.Scale, "", "", 1m, "W\r", "", "")
            {
                Protocol = PosSerialProtocol.Legacy,
                FlowCode = 78
            };
            var current = new Pos01Page(new OblaRo.Connection.CashierIdentity(1, "RESTORED CART TEST", 0), 1, "layout-cycle-no-sale", () => { }, catalog, null, null)
            {
                layoutPreview = true,
                productListOpen = false,
                session = new CartSession(new AgePreviewStore(snapshot), snapshot, null, null, 0m, null),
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
            page = current;
            // A setup document replaces the sample menu and the installation flags; every listed
            // property must be present.
            if (setup is JsonElement e)
            {
                PosMenu[] menus = e.GetProperty("Menu").EnumerateArray().Select(item => new PosMenu(
                    item.GetProperty("Id").GetInt32(), item.GetProperty("Name").GetString() ?? "",
                    item.GetProperty("HasCode").GetBoolean() ? "SYNTH" + item.GetProperty("Id").GetInt32() : "",
                    item.GetProperty("Parent").GetInt32(), item.GetProperty("Color").GetInt32(), item.GetProperty("List").GetInt32(),
                    item.GetProperty("Lottery").GetBoolean(), "", item.GetProperty("HeadPage").GetInt32(), false)).ToArray();
                current.posInstallation = current.posInstallation with
                {
                    Menu = menus,
                    LineByLine = e.GetProperty("LineByLine").GetBoolean(),
                    PriceLevel = e.GetProperty("PriceLevel").GetInt32(),
                    SectionTouch = e.GetProperty("SectionTouch").GetBoolean(),
                    MenuSections = e.GetProperty("MenuSections").GetBoolean(),
                    ShortButtons = e.GetProperty("ShortButtons").GetBoolean(),
                    CustomerButton = e.GetProperty("CustomerButton").GetBoolean(),
                    CustomTender = e.GetProperty("CustomTender").GetString() ?? "",
                    Sections = JsonSerializer.Deserialize<PosSection[]>(e.GetProperty("Sections")) ?? [],
                    PaymentVisibility = JsonSerializer.Deserialize<PosTenderVisibility>(e.GetProperty("PaymentVisibility"))
                        ?? new PosTenderVisibility(false, false, false, false, false, false, false, false, false, false)
                };
            }
            var health = new PosSerialWeightMailbox(true);
            string port = serialInput.Port.PortName;
            current.deviceWeightReadings[port] = health;
            current.deviceStates[port] = "COM7 · Ready";
            current.deviceAvailability[port] = true;
            current.deviceMessage = "COM7 · Ready";

            async Task CheckpointAsync(string value)
            {
                stage = value;
                await File.WriteAllTextAsync(Path.Combine(folder, "layout-cycle-current.txt"), ci + "/" + value);
            }
            Task SettleAsync(Pos01Page? target) => DrainLayoutDispatcherAsync(target!);
            // Opens one tender dialog and cancels it, so the sale stays untouched.
            async Task ApplyTenderAsync(string name, decimal? amount, TenderKind kind)
            {
                await CheckpointAsync("tender-" + name);
                var sale = current.session!.Current;
                var dialog = new PaymentEntryDialog(kind, DualPricing.Due(sale, kind),
                    amount is decimal value ? (value * 100m).ToString("0", System.Globalization.CultureInfo.InvariantCulture) : null,
                    sale: sale, cashPanel: kind == TenderKind.Cash);
                Task showing = await NativePreviewLifecycle.ShowModalAsync(dialog, () =>
                {
                    if (kind == TenderKind.Cash) return current.ShowTenderPanelAsync(dialog);
                    current.editing = true;
                    return current.ShowDialogAsync(dialog);
                }, "Layout cycle " + name);
                await SettleAsync(current);
                var cancel = TenderPanelTree(dialog).OfType<CashPanelLayout>().SingleOrDefault()?.Cancel
                    ?? TenderPanelTree(dialog).OfType<PaymentDialogLayout>().Single().Cancel;
                ((IButtonController)TenderPanelTree(cancel).OfType<Button>().Single()).SendClicked();
                await showing.WaitAsync(TimeSpan.FromSeconds(10));
                current.editing = false;
                completedDialogs.Add(name);
            }

            await CheckpointAsync("before-resize");
            // Resizing happens before mount so the page is laid out at the requested size from its
            // first layout pass.
#if WINDOWS
            appWindow.Resize(new Windows.Graphics.SizeInt32(requestedWidth, requestedHeight));
#endif
            await CheckpointAsync("before-restored-main-mount");
            await NativePreviewLifecycle.MountAsync(current, () => owner.Page = current, "Restored layout cycle Main");
            current.weightTimer = current.Dispatcher.CreateTimer();
            current.weightTimer.Interval = TimeSpan.FromMilliseconds(200);
            current.weightTimer.Tick += current.WeightTick;
            current.RefreshScaleInputScope();
            // Keyboard input is unbound so keys on the test machine cannot change the sale.
            current.UnbindKeyboard();
            if (immediateCash && !noCash) await ApplyTenderAsync("manual-immediate", null, TenderKind.Cash);
            await SettleAsync(current);
            await CheckpointAsync("restored-main-settled");
            current.selectedLine = rows;
            current.ScrollToSelected(false);
            await SettleAsync(current);
#if WINDOWS
            await AgeVerificationPreviewPage.CaptureElement((Microsoft.UI.Xaml.UIElement)current.Handler!.PlatformView!, folder, "layout-cycle-current.png");
#endif
            for (int step = 0; step < 4; step++)
            {
                await CheckpointAsync("main-health-weight-" + step);
                // Step 2 is the only offline step; step 3 shows recovery with a nonzero weight.
                bool online = step != 2;
                current.deviceAvailability[port] = online;
                current.deviceStates[port] = step switch
                {
                    0 => "COM7 · Ready",
                    1 => "COM7 · Weight moving · Waiting for a steady weight",
                    2 => "COM7 · No response · Check cable and power · Retrying automatically",
                    _ => "COM7 · Ready · Connection restored"
                };
                current.deviceMessage = current.deviceStates[port];
                current.SetStationHealth(0, new StationHealth(online ? "Online" : "Offline", "Synthetic network status", online ? StationHealthTone.Good : StationHealthTone.Error));
                current.SetStationHealth(1, new StationHealth(step % 2 == 0 ? "Active" : "Waiting", "Synthetic synchronization status", step % 2 == 0 ? StationHealthTone.Good : StationHealthTone.Warning));
                current.SetStationHealth(2, new StationHealth(step % 2 == 0 ? "Ready" : "No paper", "Synthetic printer status", step % 2 == 0 ? StationHealthTone.Good : StationHealthTone.Error));
                current.SetStationHealth(6, new StationHealth(online ? "Connected" : "Unavailable", "Synthetic fingerprint status", online ? StationHealthTone.Good : StationHealthTone.Warning));
                var reading = step switch
                {
                    0 => new PosSerialEvent(PosSerialEventKind.Weight, "", 0m) { State = PosScaleReadingState.Stable },
                    1 => new PosSerialEvent(PosSerialEventKind.Weight, "", 0.125m) { State = PosScaleReadingState.InMotion },
                    2 => new PosSerialEvent(PosSerialEventKind.Offline, "", 0m),
                    _ => new PosSerialEvent(PosSerialEventKind.Weight, "", 123.456m)
                };
                // The generation and scope are taken just before delivery, and delivery runs off the
                // UI thread the way a device event would.
                int generation = current.deviceGeneration, scope = current.scaleInputGeneration;
                await Task.Run(() => current.ReceiveDeviceWeight(current.weightMailbox, health, reading, DateTimeOffset.UtcNow, generation, true, scope));
                await SettleAsync(current);
            }
            if (!noCash)
            {
                await ApplyTenderAsync("manual-after-health", null, TenderKind.Cash);
                decimal due = DualPricing.Due(snapshot, TenderKind.Cash);
                IReadOnlyList<decimal> suggestions = legacyOrder ? PosCashSuggestions.ForBalance(due) : PosCashSuggestions.ForCashPanel(due);
                await ApplyTenderAsync("first-suggested", suggestions[0], TenderKind.Cash);
                if (allTenders)
                {
                    for (int index = 1; index < suggestions.Count; index++)
                        await ApplyTenderAsync("suggested-" + (index + 1), suggestions[index], TenderKind.Cash);
                    if (legacyOrder) await ApplyTenderAsync("exact", due, TenderKind.Cash);
                    foreach (TenderKind kind in Enum.GetValues<TenderKind>().Where(x => x != TenderKind.Cash && x != TenderKind.Custom))
                        await ApplyTenderAsync("manual-" + kind, null, kind);
                }
            }
            await CheckpointAsync("case-complete");
            // The case fails if the shown sale is no longer the original snapshot, a dialog is still
            // open, or serial devices were opened.
            if (current.session.Current != snapshot || current.IsModalOpen || current.serialDevices != null)
                throw new InvalidOperationException("Layout fixture altered a sale or opened hardware.");
            object? window = null;
#if WINDOWS
            window = new { appWindow.Size.Width, appWindow.Size.Height };
#endif
            results.Add(new
            {
                Case = ci, Rows = rows, Rate = rate,
                Requested = new { Width = requestedWidth, Height = requestedHeight },
                Window = window,
                Page = new { current.Width, current.Height },
                Due = DualPricing.Due(snapshot, TenderKind.Cash),
                DialogCount = completedDialogs.Count,
                Dialogs = completedDialogs,
                MenuCount = current.posInstallation.Menu.Count
            });
            await File.WriteAllTextAsync(Path.Combine(folder, "layout-cycle-cases.json"), JsonSerializer.Serialize(results, json));
            owner.Page = original;
            await SettleAsync(null);
        }
        try
        {
#if WINDOWS
            appWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.Overlapped);
            var home = appWindow.Size;
#endif
            foreach (var homeFee in new[] { 0m, 3.5m })
            {
#if WINDOWS
                await ShowPage(403, home.Width, home.Height, homeFee, true);
                await ShowPage(201, home.Width, home.Height, homeFee, true);
#endif
            }

            // With --layout-cycle-restore-only, only the home-size passes run; otherwise 8 sizes
            // at 2 fees add 16 more pages.
            if (!restoreOnly) foreach (var probe in new[] {
                (Width: 1024, Height: 768), (Width: 1280, Height: 768),
                (Width: 1280, Height: 900), (Width: 1366, Height: 768), (Width: 1440, Height: 900),
                (Width: 1600, Height: 900), (Width: 1920, Height: 1080), (Width: 2560, Height: 1440) })
                foreach (var probeFee in new[] { 0m, 3.5m }) await ShowPage(
                    501, probe.Width, probe.Height, probeFee, true);
            await File.WriteAllTextAsync(Path.Combine(folder, "results.json"),
                System.Text.Json.JsonSerializer.Serialize(new {
                    ok = true, focusMutated = false, wideOnly = false, compactOnly = false,
                    homePasses = 2, cash = !noCash, allTenders, afterRender = !legacyOrder,
                    renderOrder = legacyOrder ? "before-render-baseline" : "after-render-production",
                    results }, json));
        }
        catch (Exception ex)
        {
            await File.WriteAllTextAsync(Path.Combine(folder, "layout-cycle-error.json"),
                System.Text.Json.JsonSerializer.Serialize(new { ok = false, stage, exception = ex.GetType().FullName,
                    message = ex.ToString(), hresult = ex.HResult, previewIndex = ci, lineCount = lines,
                    fee, width, height, focusBeforeRender = false, focusAfterRender = false }, json));
            throw;
        }
        finally
        {
            // Puts back the page shown before the run, whether it succeeded or failed.
            owner.Page = original;
        }
    }
}
