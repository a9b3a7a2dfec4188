using System.Globalization;
using System.Text.Json;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Kitchen;
using OblaRo.Storage;
using OblaRo.Wpf;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    private async Task<string> PrintHoldTicket(SuspendedSale hold)
    {
        // The reference must print through the station that suspended the sale; a hold from
        // another station is refused before anything is read.
        if (store == null || commercialGateway == null || hold.Station != stationNumber)
            throw new InvalidOperationException("Use the suspended sale's station connection to print its reference.");
        var ticket = await Task.Run(() => store.ReadHoldTicket(hold));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var device = await commercialGateway.ReadReceiptDeviceAsync(stationNumber, timeout.Token);
        var brand = await commercialGateway.ReadReceiptBrandingAsync(timeout.Token);
        var logo = await ReadReceiptLogo(device, timeout.Token);
        var paper = ticket.Paper(brand, device, logo);
        // WaitAsync bounds the send by the same 20-second token as the device and branding reads,
        // so every step together shares one budget instead of each getting its own.
        var acknowledgement = await RawReceiptDevice.SendAsync(device, "OblaRo Hold " + hold.Reference, paper, timeout.Token, null).WaitAsync(timeout.Token);
        return "Suspended sale ticket sent · " + RawReceiptDevice.Acknowledgement(device, acknowledgement);
    }

    private async Task<KitchenEthernetPrinter.Target> PrepareKitchenTarget(int station, KitchenRoute route, CancellationToken cancellation, bool background = false)
    {
        var preparation = await KitchenEthernetPrinter.PrepareAsync(commercialGateway.TargetId, station, route,
            token => commercialGateway.ReadKitchenDeviceAsync(station, route, token),
            token => commercialGateway.ReadReceiptDeviceAsync(station, token),
            cancellation);
        var warning = preparation.Warning;
        // A background preparation records a diagnostic instead, so it never writes to the status
        // line.
        if (!string.IsNullOrEmpty(warning))
        {
            if (!background)
                Status(warning, false);
            else
                UiDiagnostics.Record("Kitchen printer status unavailable", null, null, null);
        }
        return preparation.Target;
    }

    private async Task<string> ReprintKitchen(CommercialSalePosting posting)
    {
        var chosen = await ChooseKitchenRoute(posting.Sale.Snapshot);
        if (chosen is not KitchenRoute route)
            return "No kitchen copy sent.";
        if (store == null || commercialGateway?.TargetId != posting.Receipt.TargetId)
            throw new InvalidOperationException("The kitchen ticket belongs to a different store connection.");
        var frozen = await Task.Run(() => store.ReadFinalization(posting.SaleId));
        var receipt = await Task.Run(() => store.ReadCommercialReceipt(posting.SaleId));
        // A reprint is allowed only when the saved receipt belongs to the current store connection
        // and the frozen sale was rung on this station; a missing finalization counts as a
        // conflict.
        if (frozen == null || receipt?.TargetId != commercialGateway.TargetId || frozen.Snapshot.Header.Station != stationNumber)
            throw new SaleConflictException("The kitchen ticket is not saved for this station.");
        // The posting is rebuilt from the saved finalization and receipt, so the reprint shows
        // what was stored for this sale and not what the caller passed in.
        posting = posting with { Sale = frozen, Receipt = receipt };
        // The route is checked again against the frozen snapshot, since the saved lines may differ
        // from the ones used to pick it.
        if (KitchenTicket.Lines(posting.Sale.Snapshot, route).Count == 0)
            throw new InvalidOperationException("This ticket has no kitchen items.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var target = await PrepareKitchenTarget(posting.Sale.Snapshot.Header.Station, route, timeout.Token, false);
        var device = target.Device;
        var paper = KitchenPaper.Build(posting.Sale.Snapshot, posting.Receipt, device, route);
        var acknowledgement = await KitchenEthernetPrinter.SendAsync(target, "OblaRo Kitchen Reprint " + posting.Receipt.Invoice, paper, timeout.Token, null).WaitAsync(timeout.Token);
        return KitchenPrinterRouting.SentNotice(device, route) + " · " + RawReceiptDevice.Acknowledgement(device, acknowledgement);
    }

    private static async Task<KitchenDisplayConnection> ReadKitchenDisplayConnection(string id)
    {
        // The id must be a 32-digit hex GUID with no hyphens ("N" format) before it is used in the
        // credential name.
        if (!Guid.TryParseExact(id, "N", out _))
            throw new InvalidDataException("The saved kitchen destination identity is invalid.");
        var json = await WindowsCredentialFile.ReadAsync("kds-" + id).ConfigureAwait(false);
        var connection = json == null ? null : JsonSerializer.Deserialize<KitchenDisplayConnection>(json);
        // The stored record must name the same id it was saved under and carry a store id;
        // anything else is treated as unavailable for this Windows account.
        if (connection == null || connection.Id != id || string.IsNullOrWhiteSpace(connection.StoreId))
            throw new InvalidDataException("The original kitchen connection is unavailable for this Windows account.");
        // Normalizing rejects or reshapes a bad endpoint here, before the connection is returned.
        KitchenHttpClient.NormalizeEndpoint(connection.Endpoint);
        return connection;
    }

    private async Task<KitchenRoute?> ChooseKitchenRoute(SaleSnapshot sale)
    {
        var routes = KitchenRoutes.All.Where(route => KitchenTicket.Lines(sale, route).Count > 0).ToArray();
        if (routes.Length == 0)
            throw new InvalidOperationException("This ticket has no kitchen items.");
        // When only one route has kitchen lines, it is used without asking.
        if (routes.Length == 1)
            return routes[0];
        var captions = routes.Select(KitchenRoutes.Caption).ToArray();
        var choice = await DisplayActionSheetAsync("Choose kitchen destination", "Cancel", null, captions);
        var index = Array.IndexOf(captions, choice);
        // Cancel, or any choice that is not a caption, returns null, which the caller treats as no
        // kitchen copy.
        return index >= 0 ? routes[index] : null;
    }

    private static Label? FindAgeAuthorizationNote(Pos01Page page) =>
        DescendantViews(page).OfType<Label>().FirstOrDefault(label => SemanticProperties.GetDescription(label) == "Item manager authorization date");

    internal static async Task VerifyAgeAuthorizationPreview(Window owner, string folder, Action<bool, string> check)
    {
        var original = owner.Page;
        try
        {
            var page = new Pos01Page(new CashierIdentity(1, "USER", 0), 1, "layout-only", () => { }, null, null, null) { layoutPreview = true };
            var at = new DateTimeOffset(2026, 9, 24, 14, 30, 0, TimeSpan.FromHours(-4));
            var line = new DetailLine
            {
                Noline = 1, Nparent = 1, Id = 10, Barcode = "10001", Descrip = "AGE-RESTRICTED ITEM",
                Cant = 1m, Qty = 1m, Totitem = 1, Price = 10m, Vprice = 10m, Priceext = 10m, Nosaver = 1,
                AgeAuthorizedAt = at
            };
            var snapshot = SaleSnapshot.Create(1, 1, new TaxRates(0m, 0m, 0m, 0m, 0m)) with
            {
                Lines =
                [
                    line,
                    line with { LineId = Guid.NewGuid(), Noline = 2, Nparent = 2, Descrip = "ORDINARY ITEM", Id = 11, AgeAuthorizedAt = null }
                ]
            };
            page.session = new CartSession(new AgePreviewStore(snapshot), snapshot, null, null, 0m, null);
            owner.Page = page;
            // The delays let the handler and native view attach before rendering and before the
            // layout pass is forced.
            await Task.Delay(300);
            page.Render();
            await Task.Delay(100);
#if WINDOWS
            ((Microsoft.UI.Xaml.UIElement)page.Handler!.PlatformView!).UpdateLayout();
#endif
            var note = FindAgeAuthorizationNote(page);
            // The expected date is formatted from the saved instant in local time with the
            // invariant culture, so 2026-09-24 14:30 at -04:00 shows as "09/24/2026" in time zones
            // where it is still that date.
            check(note != null && note.Text == "Manager authorized · " + at.ToLocalTime().ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
                "The real sale box displays the item's saved manager authorization date without the time");
            var row = (Grid)note!.Parent;
            check(Grid.GetRow(note) == 1 && Grid.GetColumn(note) == 1 && row.Height >= 68,
                $"Authorization appears below the item description with enough row height (row {Grid.GetRow(note)}, column {Grid.GetColumn(note)}, height {row.Height})");
            await page.session.ChangeQuantityAsync(line.LineId, 2m);
            page.RebuildRows();
            await Task.Delay(100);
            // The same note instance must survive the quantity change, which shows that rows are
            // updated in place rather than rebuilt from scratch.
            check(note == FindAgeAuthorizationNote(page) && note.Text.Contains("Manager authorized"),
                "Sale row updates retain the authorization annotation and swipe controls");
#if WINDOWS
            await AgeVerificationPreviewPage.CaptureElement((Microsoft.UI.Xaml.UIElement)page.Handler!.PlatformView!, folder, "age-sale-box.png");
#endif
        }
        finally
        {
            owner.Page = original;
        }
    }

    internal static async Task VerifyLoginReturnPreview(Window owner, string folder, string[]? localPhotoFiles = null)
    {
        var arguments = Environment.GetCommandLineArgs();
        // Both flags are required, so this diagnostic cannot run during normal use.
        if (!arguments.Contains("--product-list-preview") || !arguments.Contains("--login-return-preview"))
            throw new InvalidOperationException("The isolated login-return preview flags are required.");
        var probe = new LoginReturnProbe(Path.Combine(folder, "login-return"), null);
        try
        {
            await ExerciseLoginReturns(owner, probe, localPhotoFiles);
            await probe.WriteResult(new
            {
                Passed = true,
                Cycles = 10,
                LocalPhotoFiles = probe.LocalPhotoFiles,
                Products = 1000,
                Scenario = "Empty in-memory synthetic sale, real activity timer and LogOffAsync, new design-preview login",
                Database = false,
                Devices = false,
                Network = false,
                ForcedCollection = false,
                Checks = probe.Checks,
                Survivors = probe.Survivors(),
                Note = "Alive weak references without forced collection do not establish a leak; native memory and runtime caches may remain."
            });
        }
        catch (Exception error)
        {
            await probe.WriteFailure(error);
            // The failure is written to the probe's output first; the exception thrown here points
            // to that output.
            throw new InvalidOperationException("Login-return preview failed; inspect its diagnostic metadata.");
        }
    }

    private static async Task ExerciseLoginReturns(Window owner, LoginReturnProbe probe, string[]? localPhotoFiles)
    {
        var original = owner.Page;
        // Duplicate photo paths are removed case-insensitively and capped at 1000, one for each
        // synthetic product; products then reuse the paths in turn, so with 3 paths product 4 gets
        // the first one again.
        var paths = (localPhotoFiles ?? []).Distinct(StringComparer.OrdinalIgnoreCase).Take(1000).ToArray();
        probe.Check(paths.All(LocalProductPhotoFile.IsLocal), "Every optional photo is a permitted local file");
        probe.LocalPhotoFiles = paths.Length;
        var items = Enumerable.Range(1, 1000)
            .Select(i => new PosMenu(i, $"SYNTHETIC PRODUCT {i:0000}", "", 0, i % 10, 0, false, "", 0, false)
            {
                Image = paths.Length == 0 ? "" : paths[(i - 1) % paths.Length]
            })
            .ToArray();
        // The image map uses the same case-insensitive comparer as the path list, so it keeps one
        // entry for each distinct path.
        var images = paths.ToDictionary(path => path, path => path, StringComparer.OrdinalIgnoreCase);
        var restored = false;
        try
        {
            probe.Checks.AddRange(await MainPage.VerifyLoginReadResponsivenessAsync());
            owner.Page = NewLoginReturnPreview();
            // The pauses give the login page time to load and start its timers before it is
            // sampled.
            await Task.Delay(1800);
            probe.Check(owner.Page is MainPage { IsLoaded: true }, "Initial design-preview login mounted");
            await probe.Sample("login-baseline", 0);
            for (var cycle = 1; cycle <= 10; cycle++)
            {
                await probe.Progress("pos-cycle", cycle);
                await ExerciseOneLoginReturn(owner, probe, items, images, cycle);
                await Task.Delay(150);
                await probe.Sample("login-return", cycle);
                await Task.Delay(1850);
                await probe.Sample("login-settled", cycle);
            }
            await probe.Progress("final-login-idle", 10);
            // Ten idle seconds give queued thumbnail decoding time to drain before the pending and
            // active counts are checked.
            await Task.Delay(10000);
            await probe.Sample("final-login-idle", 10);
            probe.Check(ProductThumbnailCache.PendingCount == 0 && ProductThumbnailCache.ActiveDecoders == 0,
                "Thumbnail work settled while the final login remained visible");
            RetireFinalLogin(owner, original, probe);
            restored = true;
            await Task.Delay(500);
            await probe.Progress("complete", 10);
        }
        finally
        {
            // The original page is put back only when RetireFinalLogin did not already restore it,
            // so a failure partway through still leaves the window usable.
            if (!restored)
                owner.Page = original;
        }
    }

    /// <summary>
    /// NoInlining keeps this cycle's locals in their own frame, so the page, timers and login it
    /// tracks are not kept alive by the caller's frame when survivors are sampled.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static async Task ExerciseOneLoginReturn(Window owner, LoginReturnProbe probe, IReadOnlyList<PosMenu> items, IReadOnlyDictionary<string, string> images, int cycle)
    {
        var oldLogin = owner.Page as MainPage ?? throw new InvalidOperationException("Expected the diagnostic login.");
        var oldClock = ReadLoginPreviewTimer(oldLogin, "clockTimer");
        var oldAnimation = ReadLoginPreviewTimer(oldLogin, "animationTimer");
        probe.Check(oldClock?.IsRunning ?? false, "Login clock active before POS cycle " + cycle);
        TrackLoginReturnPage(oldLogin, probe, "retired-login", cycle);
        if (oldClock != null)
            probe.Track(oldClock, "retired-login-clock", cycle);
        if (oldAnimation != null)
            probe.Track(oldAnimation, "retired-login-animation", cycle);

        var snapshot = SaleSnapshot.Create(1, 1, new TaxRates(0m, 0m, 0m, 0m, 0m));
        var page = new Pos01Page(new CashierIdentity(1, "LIFECYCLE PREVIEW", 0), 1, "login-return-preview", LoginReturnPreviewCallback(owner), null, null, null)
        {
            layoutPreview = true,
            productListOpen = true,
            menuItems = items,
            productImages = images,
            nextFingerprintHealth = DateTimeOffset.MaxValue,
            nextStationHealth = DateTimeOffset.MaxValue,
            nextPrinterHealth = DateTimeOffset.MaxValue,
            nextDeviceEditCheck = DateTimeOffset.MaxValue
        };
        page.session = new CartSession(new AgePreviewStore(snapshot), snapshot, null, null, 0m, null);
        page.productListState.Load(items);
        owner.Page = page;
        await Task.Delay(400);
        probe.Check(page.IsLoaded && owner.Page == page, "Synthetic POS mounted " + cycle);
        // The previous login's clock must have stopped once the POS page replaced it; a missing
        // animation timer passes, but a missing clock fails.
        probe.Check(oldClock?.IsRunning == false && oldAnimation?.IsRunning != true, "Departed login timers stopped " + cycle);

        if (page.productListPanel == null)
            page.Render();
        // Input is blocked so stray pointer or keyboard events cannot change the synthetic sale
        // while the timers are measured.
        page.root.InputTransparent = true;
        page.productListPanel.LockPreviewInput();
        page.active = true;
        page.StartActivityClock();
        var timer = page.activityTimer;
        probe.Check(timer != null && timer.IsRunning && page.clockLabel != null, "Real POS activity timer started " + cycle);
        page.clockLabel.Text = "WAITING FOR DIAGNOSTIC CLOCK TICK";
        var ticks = 0;
        // The handler is removed in the finally block, so the probe's own delegate does not keep
        // the timer or page reachable after the cycle.
        EventHandler observedTick = (_, _) => ticks++;
        timer!.Tick += observedTick;
        try
        {
            // The wait runs up to 100 × 50 ms = 5 seconds for at least one real tick; the label
            // text is reset first so the check can tell a tick changed it.
            for (var attempt = 0; attempt < 100 && ticks == 0; attempt++)
                await Task.Delay(50);
            probe.Check(ticks > 0 && page.clockLabel.Text != "WAITING FOR DIAGNOSTIC CLOCK TICK", "Real ActivityTick updated the POS clock " + cycle);
        }
        finally
        {
            timer.Tick -= observedTick;
        }

        probe.Check(page.catalog == null && page.commercialGateway == null && page.posInstallation == null && page.store == null
            && !page.readingStationHealth && !page.readingPrinterHealth && !page.readingFingerprintHealth,
            "POS cycle has no database or device probes " + cycle);
        TrackLoginReturnPage(page, probe, "retired-pos", cycle);
        probe.Track(timer, "retired-pos-activity-timer", cycle);
        await probe.Sample("pos-active", cycle);
        await page.LogOffAsync();
        probe.Check(owner.Page is MainPage && owner.Page != oldLogin, "LogOffAsync installed a new diagnostic login " + cycle);
        // The wait runs up to 40 × 50 ms = 2 seconds for the unload and timer stop to finish
        // before the departed page is checked.
        for (var attempt = 0; attempt < 40 && (page.IsLoaded || page.active || timer.IsRunning); attempt++)
            await Task.Delay(50);
        probe.Check(!page.IsLoaded && !page.active && !timer.IsRunning, "Departed POS unloaded and activity timer stopped " + cycle);
#if WINDOWS
        probe.Check(page.keyboardRoot == null && page.weightTimer == null && page.customerDisplay == null,
            "Departed POS has no keyboard, weight timer or customer display " + cycle);
#endif
    }

    private static Action LoginReturnPreviewCallback(Window owner) => () => owner.Page = NewLoginReturnPreview();
}
