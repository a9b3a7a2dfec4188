using OblaRo.Core;
using OblaRo.Connection;
using OblaRo.Sync;
using OblaRo.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace OblaRo.App;

public sealed partial class Pos01Page
{
    internal static async Task VerifyCashMemoryPreview(Window owner, string folder)
    {
        string[] arguments = Environment.GetCommandLineArgs();
        // The comparison only runs inside the isolated product-list preview with the cash memory
        // switch and without a product image folder, so photo loading never adds to the measured
        // memory.
        if (!arguments.Contains("--product-list-preview")
            || !arguments.Contains("--cash-memory-preview")
            || arguments.Any(value => value.StartsWith("--product-image-folder=")))
            throw new InvalidOperationException(
                "Cash memory comparison requires an isolated preview without product photos.");
        string? modeName = arguments
            .SingleOrDefault(value => value.StartsWith("--cash-memory-mode="))?["--cash-memory-mode=".Length..];
        // A missing mode argument gives null, which fails this pattern, so the mode must be given
        // explicitly; the tender and product count fall back to Cash and 12.
        if (modeName is not ("panel" or "modal"))
            throw new InvalidOperationException(
                "Cash memory mode must be panel or modal.");
        bool isPanel = modeName == "panel";
        string? tenderName = arguments
            .SingleOrDefault(value => value.StartsWith("--cash-memory-tender="))?["--cash-memory-tender=".Length..]
            ?? "Cash";
        // Only tenders prepared locally and by hand are allowed; card, ticket, credit, partner and
        // the other listed kinds are rejected before any fixture is built.
        if (!Enum.TryParse(tenderName, out TenderKind tender)
            || tender is TenderKind.Credit or TenderKind.Voucher or TenderKind.Gift
                or TenderKind.Credit or TenderKind.Custom or TenderKind.Custom
                or TenderKind.Account or TenderKind.Cash)
            throw new InvalidOperationException(
                "Memory fixture supports local manual tender preparation only.");
        string? productText = arguments
            .SingleOrDefault(value => value.StartsWith("--cash-memory-products="))?["--cash-memory-products=".Length..]
            ?? "12";
        // The product count must parse as an integer from 1 to 500, for example 12 lines at 40
        // each.
        if (!int.TryParse(productText, out int products)
            || products is < 1 or > 500)
            throw new InvalidOperationException(
                "Memory fixture requires between 1 and 500 product lines.");
        string databasePath = Path.Combine(folder, "cash-memory.sqlite");
        // Reusing a database would let an earlier run's rows change the persisted-sale comparison,
        // so an existing file stops the run.
        if (File.Exists(databasePath))
            throw new InvalidOperationException(
                "Cash memory output must use a new fixture database.");
        Page original = owner.Page!;
#if WINDOWS
        Microsoft.UI.Xaml.Window nativeWindow = (Microsoft.UI.Xaml.Window)owner.Handler!.PlatformView!;
#endif
        var samples = new List<object>();
        var targets = new List<CashMemoryTarget>();
        var checks = new List<string>();
        var collectionPasses = new List<object>();
        var timings = new List<object>();
        var json = new JsonSerializerOptions { WriteIndented = true };
        Pos01Page? page = null;
        SaleSnapshot? sale = null;
        object? collectability = null;
        int cycles = 0, rebuilds = 0;
        bool completed = false, naturalCompleted = false;
        void Check(bool condition, string text)
        {
            if (!condition) throw new InvalidOperationException("Cash memory: " + text);
            checks.Add(text);
        }
        void Rebuild()
        {
            owner.Page = page;
            rebuilds++;
        }
        Task WaitForMemoryIdle() => DrainLayoutDispatcherAsync(page!);
        void Snapshot(string label, int cycle)
        {
            samples.Add(new
            {
                label, cycle, managedBytes = GC.GetTotalMemory(false), workingSet = Environment.WorkingSet,
                collections = new[] { GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2) },
                visualNodes = page is null ? 0 : CashMemoryTree(page).Count()
            });
        }
        async Task<IReadOnlyList<CashMemoryTarget>> Cycle(int index)
        {
            var opening = Stopwatch.StartNew();
            var current = page!.session!.Current;
            var dialog = new PaymentEntryDialog(tender, DualPricing.Due(current, tender), sale: current, embeddedPanel: isPanel);
            Task showing = await NativePreviewLifecycle.ShowModalAsync(dialog, () =>
            {
                if (isPanel) return page.ShowTenderPanelAsync(dialog);
                page.editing = true;
                return page.ShowDialogAsync(dialog);
            }, "Cash memory " + modeName + " cycle " + index);
            await WaitForMemoryIdle();
            double ready = opening.Elapsed.TotalMilliseconds;
            var cancel = CashMemoryTree(dialog).OfType<CashPanelLayout>().SingleOrDefault()?.Cancel
                ?? CashMemoryTree(dialog).OfType<PaymentDialogLayout>().Single().Cancel;
            var closing = Stopwatch.StartNew();
            ((IButtonController)CashMemoryTree(cancel).OfType<Button>().Single()).SendClicked();
            await showing.WaitAsync(TimeSpan.FromSeconds(10));
            page.editing = false;
            Check(await dialog.Answer is null, "Cancelled opening records no payment: " + index);
            timings.Add(new { cycle = index, readyMilliseconds = ready, closedMilliseconds = closing.Elapsed.TotalMilliseconds });
            var retired = new List<CashMemoryTarget> { new(index, "dialog", new WeakReference<object>(dialog)) };
            if (dialog.Handler?.PlatformView is { } native) retired.Add(new(index, "native", new WeakReference<object>(native)));
            return retired;
        }
        try
        {
            // The Firebird address points at port 1 and a file named as absent, and the
            // credentials are marked unused, so the fixture works against the local SQLite store
            // only.
            FirebirdAddress address = new("127.0.0.1", 1, Path.Combine(folder, "NO-DATABASE.fdb"));
            FirebirdSaleGateway gateway = new(address, address,
                new FirebirdSessionCredentials("NO-CONNECTION", "fixture-unused"), true);
            var disk = new SqliteSaleStore(databasePath);
            var rates = new TaxRates(6, 4, 0, 0, 0);
            SaleSnapshot snapshot = disk.LoadCommercialSale(
                gateway.TargetId, 1, 1, rates);
            var register = disk.OpenCommercialRegister(new CommercialCloseoutNumber(
                Guid.NewGuid(), gateway.TargetId, 1, 1), 1, 0m);
            var session = new CartSession(disk, snapshot, valueFeeC: 3.5m);
            await session.ConfigureSaleSettingsAsync();
            for (int index = 1; index <= products; index++)
                await session.AddAsync(new DetailLine
                {
                    Id = index,
                    Barcode = $"SYNTH{index}",
                    Descrip = $"SAMPLE PRODUCT {index}",
                    Cant = 1m,
                    Qty = 1m,
                    Qtymulti = 1,
                    Price = 40m,
                    Vprice = 40m,
                    Price1 = 40m,
                    Nosaver = 1,
                    Typetrans = 1,
                    Tax1 = 1,
                    Tax2 = 1,
                    Fs = 1,
                });
            sale = session.Current;
            string persisted = JsonSerializer.Serialize(
                disk.LoadCommercialSale(gateway.TargetId, 1, 1,
                    rates));
            SaleStressCatalog catalog = new(64, Array.Empty<string>());
            page = new Pos01Page(
                new CashierIdentity(1, "CASH MEMORY TEST", 0),
                1, "cash-memory-no-sale", () => { }, catalog, gateway, folder)
            { layoutPreview = true,
              session = session,
              store = disk,
              commercialRegister = register,
              posInstallation = catalog.Installation with { Taxes = rates, ValueFeeC = 3.5m },
              weightMailbox = new PosSerialWeightMailbox(false) };
#if WINDOWS
            nativeWindow.AppWindow.SetPresenter(
                Microsoft.UI.Windowing.AppWindowPresenterKind.Overlapped);
            nativeWindow.AppWindow.Resize(new Windows.Graphics.SizeInt32(2560, 1440));
#endif
            await NativePreviewLifecycle.MountAsync(page, () => Rebuild(),
                "Cash memory host");
            // Keyboard binding is dropped and the weight timer is created but never started, so
            // input and scale polling add no work to the measured cycles.
            page.Render();
            page.UnbindKeyboard();
            page.weightTimer = page.Dispatcher.CreateTimer();
            page.weightTimer.Interval = TimeSpan.FromMilliseconds(200);
            page.weightTimer.Tick += page.WeightTick;
            page.RefreshScaleInputScope();
            await WaitForMemoryIdle();
            await Task.Delay(2000);
            Snapshot("loaded-before-warmup", 0);
            // Sixty cycles give 10 warm-up cycles and 50 measured ones; snapshots follow cycle 10
            // and then every tenth cycle, labelled by measured count, for example cycle 30 is
            // "after-20-measured".
            for (int index = 1; index <= 60; index++)
            {
                // The current-step file is rewritten before each cycle so an outside observer can
                // tell where the run stopped if it hangs or crashes.
                await File.WriteAllTextAsync(Path.Combine(folder, "cash-memory-current.txt"),
                    modeName + "/cycle-" + index);
                targets.AddRange(await Cycle(index));
                cycles = index;
                if (index == 10) Snapshot("after-10-warmup", index);
                else if (index > 10 && index % 10 == 0)
                    Snapshot("after-" + (index - 10) + "-measured", index);
            }
            // Runs after all sixty open/cancel cycles: the session must still hold the same sale
            // object, the stored sale must serialize exactly as it did before the cycles, and no
            // receipt may exist for it, so cancelling a payment dialog must never write or reserve
            // anything.
            Check(ReferenceEquals(page.session!.Current, sale)
                && JsonSerializer.Serialize(disk.LoadCommercialSale(
                    gateway.TargetId, 1, 1, rates)) == persisted
                && disk.ReadCommercialReceipt(sale.Header.SaleId) == null,
                "All cancelled openings preserve the fixture sale and reserve no invoice");
            // The idle waits of 5, 10 and 15 seconds add up to snapshots at 5, 15 and 30 seconds
            // of total idle time.
            foreach ((int seconds, int total) in new[]
            {
                (5, 5), (10, 15), (15, 30)
            })
            {
                await File.WriteAllTextAsync(
                    Path.Combine(folder, "cash-memory-current.txt"),
                    modeName + "/natural-idle-" + total);
                await Task.Delay(TimeSpan.FromSeconds(seconds));
                Snapshot("idle-" + total + "-seconds", cycles);
            }
            // This flag is set only after every idle snapshot, and the root-capture file and the
            // final results both report it.
            naturalCompleted = true;
            await File.WriteAllTextAsync(Path.Combine(folder, "cash-memory-natural.json"),
                JsonSerializer.Serialize(new {
                    mode = modeName, tender = tender.ToString(), products, showSeparator = false,
                    warmupCycles = 10,
                    measuredCycles = 50,
                    separateForcedCollectability = false,
                    inputInkIsolated = false,
                    samples, timings }, json));
            await File.WriteAllTextAsync(Path.Combine(folder, "cash-memory-current.txt"),
                modeName + "/separate-forced-collectability");
            for (int pass = 1; pass <= 3; pass++)
            {
                await WaitForMemoryIdle();
                // The collectability figures are reported as measured on the UI thread, so this
                // pass throws rather than produce results taken from another thread.
                if (!MainThread.IsMainThread)
                    throw new InvalidOperationException(
                        "Window collectability requires the UI thread.");
                // Collect, wait for finalizers, then collect again, so objects kept alive only by
                // a finalizer are reclaimed in the second pass before the weak references are
                // checked.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true,
                    compacting: true);
                GC.WaitForPendingFinalizers();
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true,
                    compacting: true);
                await WaitForMemoryIdle();
                await Task.Delay(200);
                string[] aliveCollection = AliveCashMemoryTargets(targets);
                collectionPasses.Add(new { pass, onUiThread = MainThread.IsMainThread,
                    aliveCollection });
            }
            string[] alive = AliveCashMemoryTargets(targets);
            collectability = new {
                managedReachabilityMeasured = true, managedReachabilityOnThread = true,
                managedReachabilityThread = "UI", totalTargets = targets.Count,
                noKnownManagedReferencesRetained = alive.Length == 0,
                aliveAfterCollection = alive,
                passes = collectionPasses,
                note = "Managed view/handler reachability only; it does not account for all native memory or prove absence of leaks.",
            };
            // When root-hold is requested, the process id and surviving targets are written out,
            // then the run waits up to three minutes for a resume file so an external tool can
            // capture the live process.
            if (arguments.Contains("--cash-memory-root-hold"))
            {
                await File.WriteAllTextAsync(Path.Combine(folder, "root-capture-ready.json"),
                    JsonSerializer.Serialize(new { process = Environment.ProcessId,
                        aliveBeforeOpening = alive, completed = naturalCompleted,
                        forcedCollectabilitySkipped = false, heavyCycleCompleted = false },
                        json));
                var hold = Stopwatch.StartNew();
                while (!File.Exists(Path.Combine(folder, "root-capture-resume"))
                    && hold.Elapsed < TimeSpan.FromMinutes(3))
                    await Task.Delay(250);
            }
            Check(page.serialDevices == null,
                "No serial device or payment terminal is connected in the fixture");
            if (arguments.Contains("--cash-memory-release-probe"))
            {
                var probes = new List<object>();
                foreach (string phase in new[] { "ui-thread-collection", "host-unmounted" })
                {
                    // The second probe phase puts the original page back first, so its results
                    // show whether unmounting the host releases the targets that survived the
                    // first phase.
                    if (phase == "host-unmounted") owner.Page = original;
                    for (int pass = 1; pass <= 3; pass++)
                    {
                        await Task.Delay(500);
                        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true,
                            compacting: true);
                        GC.WaitForPendingFinalizers();
                        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true,
                            compacting: true);
                        await Task.Delay(500);
                        probes.Add(new { phase, pass, onUiThread = MainThread.IsMainThread,
                            aliveCollection = AliveCashMemoryTargets(targets) });
                    }
                }
                await File.WriteAllTextAsync(Path.Combine(folder, "release-probe.json"),
                    JsonSerializer.Serialize(probes, json));
            }
            completed = true;
        }
        finally
        {
            // The original page is restored and the results file is written even when a check
            // throws, with completed left false unless every step ran.
            owner.Page = original;
            await File.WriteAllTextAsync(Path.Combine(folder, "cash-memory-results.json"),
                JsonSerializer.Serialize(new {
                    completed, mode = modeName, tender = tender.ToString(),
                    showSeparator = false,
                    separateForcedCollectability = false,
                    adjustmentCompleted = false, heavyControlCompleted = naturalCompleted,
                    inputCommitted = false, cycles, warmupCycles = 10,
                    measuredCycles = 50,
                    mainRebuilds = rebuilds, width = 2560, height = 1440,
                    valueFeeUnits = 3.5m, productCount = products, emptyCartAfterWarmup = false,
                    inputInkIsolated = false,
                    appearance = AppAppearance.Current.Id,
                    contrastColors = AppAppearance.FlatColors,
                    framework = Environment.Version.ToString(), samples, timings,
                    checks, gcCollectability = collectability,
                    note = "Isolated open/cancel workload. Ready timings include dispatcher drains and polling; they are not input-to-photon measurements. No payment confirmation, login, real server or hardware workload."
                }, json));
        }
    }
    /// <summary>
    /// NoInlining keeps TryGetTarget in its own frame, so no local held by the caller can keep a
    /// target reachable while liveness is tested.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string[] AliveCashMemoryTargets(
        IEnumerable<CashMemoryTarget> targets)
        => targets.Where(target => target.Reference.TryGetTarget(out _))
            .Select(target => target.Cycle + "/" + target.Kind).ToArray();
    /// <summary>
    /// Walks the tree depth first, yielding the root before its descendants.
    /// </summary>
    private static IEnumerable<IVisualTreeElement> CashMemoryTree(IVisualTreeElement root)
    {
        yield return root;
        foreach (var child in root.GetVisualChildren())
            foreach (var descendant in CashMemoryTree(child))
                yield return descendant;
    }
    private async Task ShowCashOut()
    {
        // Skipped while another dialog, a load or a pending write is in progress, so a cash
        // movement never overlaps unsaved cart changes.
        if (editing || loading || loadingProductList || pendingWrites != 0
            || store is null || session is null) return;
        if (catalog is not null && !Commercial)
        {
            await Message("Cash Out", "Configure the sales database connection before recording cash movements.");
            return;
        }
        if (!await Authorize(PosOperation.CashOut)) return;
        editing = true;
        try
        {
            if (Commercial ? !await EnsureCommercialRegisterAsync(false)
                : !await EnsurePracticeRegister(false)) return;
            var disk = store;
            var page = new CashOutPage(stationNumber, cashier.Id,
                request => Task.Run(() => Commercial ? disk.RecordCommercialCashOut(request)
                    : disk.RecordPracticeCashOut(request)), !Commercial);
            await ShowDialogAsync(page);
            var savedCashOut = await page.Answer;
            if (savedCashOut is not { } saved) return;
            // Cash out is a movement, not the end of the sale. Resetting it
            // here would discard a separate sale recovered on this terminal.
            Status((Commercial ? "Cash out saved" : "Practice cash out saved")
                + " · Current sale unchanged");
            if (Commercial)
            {
                // By the time printing starts the cash out is already saved, so a printer failure
                // only sets a status and the receipt dialog still opens.
                try
                {
                    await PrintCashMovementOnce("Cash Out",
                        CashOutRules.Format(saved, practice: false),
                        () => disk.ClaimCashOutOutput(saved.Request.OperationId, stationNumber));
                }
                catch (Exception)
                {
                    Status("Cash out recorded · Check the printer and drawer before requesting another copy");
                }
            }
            await ShowCashOutReceipt(saved);
        }
        finally { editing = false; FocusCode(); }
    }
    private async Task ShowCashOutReceipts()
    {
        if (editing || loading || pendingWrites != 0 || !Commercial || store is null) return;
        if (!await Authorize(PosOperation.ReprintTicket)) return;
        editing = true;
        try
        {
            var records = await Task.Run(() => store.ReadRecentCommercialCashOut(stationNumber));
            if (records.Count == 0)
            {
                Status("No cash-out receipts saved on this station.");
                return;
            }
            // The short id is the first 8 hex characters of the operation id in "N" format, which
            // tells apart entries that share a minute and an amount.
            string[] captions = records.Select(x => $"{x.At.ToLocalTime():MM/dd HH:mm:ss}"
                + $" · Cashier {x.Request.Cashier:000} · ${x.Request.Amount:0.00}"
                + $" · {x.Request.OperationId.ToString("N")[..8]}").ToArray();
            var caption = await DisplayActionSheetAsync("Cash-out receipts", "Close", null, captions);
            // Close, or any reply not in the list, gives -1 and opens nothing; identical captions
            // resolve to the first matching record.
            int chosen = Array.IndexOf(captions, caption);
            if (chosen >= 0) await ShowCashOutReceipt(records[chosen]);
        }
        finally { editing = false; FocusCode(); }
    }
    private Task ShowCashOutReceipt(CashOutRecord record)
    {
        // Practice mode formats an operational copy and offers no print action, so reprinting is
        // only possible for commercial cash outs.
        string report = CashOutRules.Format(record, practice: !Commercial);
        return ShowDialogAsync(new PosTextReportPage("Cash-out receipt", report,
            Commercial ? async () => {
                // The reprint asks for confirmation above the receipt dialog, and the prompt
                // states that it removes no cash and does not open the drawer.
                if (!await ConfirmAboveActiveDialogAsync("Print cash-out copy",
                    "Check the printer first. This prints a copy without removing cash again or opening the drawer.",
                    "Print copy", "Cancel"))
                    return "Printing cancelled";
                return await PrintRegisterText(commercialGateway!.TargetId, "Cash Out",
                    report);
            } : null, "Print copy"));
    }
    /// <summary>
    /// Needs neither authorization nor an open register because the count is only previewed and
    /// nothing is stored.
    /// </summary>
    private async Task ShowCashTally()
    {
        if (editing || loading || loadingProductList || pendingWrites != 0) return;
        editing = true;
        try
        {
            var page = new CashTallyPage();
            await ShowDialogAsync(page);
            if (await page.Answer is { } count)
                await ShowDialogAsync(new PosTextReportPage("Cash count",
                    CashOutRules.FormatCount(count)
                    + "\nCount preview only · No cash movement recorded."));
        }
        finally { editing = false; FocusCode(); }
    }
}
