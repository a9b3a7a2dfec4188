using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
#if WINDOWS
using Microsoft.UI.Xaml;
using WinPointer = Microsoft.UI.Xaml.Input.PointerEventHandler;
using WinPointerArgs = Microsoft.UI.Xaml.Input.PointerRoutedEventArgs;
#endif

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Passive product-menu lifecycle verifier. It separates state
    /// (visible/model/bounds) from rendering (ready, paint command and released
    /// presentation target) and waits for stable geometry before reporting a
    /// readiness decision.
    /// </summary>
    static async Task<ShortcutPreviewObservation> ObserveShortcutPreview(Pos01Page page,
        string stage, int timeoutMs)
    {
        var clock = Stopwatch.StartNew();
        var history = new List<object>();
        string? previous = null;
        int stable = 0;
        bool sawWeb = page.saleWeb is not null;
        bool measured = false;
        bool sawReady = page.saleWebReady, sawPainted = page.saleWebPainted;
        object? latest = new { };

        while (clock.ElapsedMilliseconds < timeoutMs)
        {
            sawWeb |= page.saleWeb is not null;
            sawReady |= page.saleWebReady;
            sawPainted |= page.saleWebPainted;
            var snapshot = JsonSerializer.SerializeToElement(page.CaptureSaleLayout());
            measured = snapshot.TryGetProperty("measured", out var m) && m.ValueKind == JsonValueKind.True;
            latest = page.ShortcutPreviewGeometry(snapshot);
            string key = JsonSerializer.Serialize(latest);
            if (key == previous) ++stable;
            else
            {
                stable = 0;
                previous = key;
                if (history.Count < 160) history.Add(new { elapsedMs = clock.Elapsed.TotalMilliseconds, geometry = latest });
            }

            // Complete readiness is state plus paint command plus a presentation
            // target that was observed and then released.
            if ((page.saleWebPainted && measured && stable >= 3) || (sawWeb && page.saleWeb is null)) break;
            await Task.Delay(50);
        }
        string? browserGeometry = null;
#if WINDOWS
        var browser = page.saleBrowser;
        if (browser is not null)
        {
            try
            {
                var direct = page.CaptureShortcutDirectGeometry(browser);
                if (await Task.WhenAny(direct, Task.Delay(500)) == direct)
                    browserGeometry = await direct;
                else direct.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                browserGeometry = "Unavailable: " + ex.GetType().Name;
            }
        }
#endif
        return new ShortcutPreviewObservation(stage, clock.Elapsed.TotalMilliseconds, sawReady,
            sawPainted, measured, sawWeb && page.saleWeb is null, history, latest, browserGeometry);
    }

    object ShortcutPreviewGeometry(JsonElement layout)
    {
        var bottom = ((Layout)root).Children.OfType<Grid>().FirstOrDefault(x => Grid.GetRow(x) == 1);
        var top = ((Layout)root).Children.OfType<View>().FirstOrDefault(x => Grid.GetRow(x) == 0);
        var main = ((Layout)root).Children.OfType<View>().FirstOrDefault(x => Grid.GetRow(x) == 2);
        var leftGrid = bottom is null ? null : ((Layout)bottom).Children.OfType<Grid>()
            .FirstOrDefault(x => Grid.GetColumn(x) == 0);
        var slot = leftGrid is null ? null : ((Layout)leftGrid).Children.OfType<Grid>()
            .FirstOrDefault(x => Grid.GetColumn(x) == 0);
        return new
        {
            layout,
            panelEnabled = showSaleShortcuts,
            webReady = saleWebReady,
            webPainted = saleWebPainted,
            webExists = saleWeb is not null,
            presentationId = salePresentationId,
            factor,
            renderAtReady = previewRenderAtReady,
            renderedAtReady = previewRenderedAtReady,
            renderBeforePaintAtReady = previewReadyRenderBeforePaint,
            renderRetainedWebAtReady = previewReadyRenderRetainedWeb,
            renderDurationMs = previewReadyRenderDurationMs,
            directLeftWidth = bottom is null ? null : LayoutValue(PosSaleShortcutLayout.LeftWidth(
                bottom.Width, bottom.Height, bottom.ColumnSpacing, factor,
                Width <= 1200, showSaleShortcuts)),
            page = Snapshot(this),
            rootRow = Snapshot(root),
            web = Snapshot(saleWeb),
            topRow = Snapshot(top),
            centerRow = Snapshot(main),
            bottomRow = Snapshot(bottom),
            outer = Snapshot(leftGrid),
            inner = Snapshot(slot),
            centerPrivateGrid = Snapshot(normalRight?.Parent as VisualElement),
            normalRight = Snapshot(normalRight)
        };

        // Unmeasured sizes are NaN or infinite, which JSON cannot hold; they are written as null.
        static double? LayoutValue(double value) => double.IsFinite(value) ? Math.Round(value, 2) : null;

        static object? Snapshot(VisualElement? view) => view is null ? null : new
        {
            type = view.GetType().Name,
            x = LayoutValue(view.X),
            y = LayoutValue(view.Y),
            width = LayoutValue(view.Width),
            height = LayoutValue(view.Height),
            visible = view.IsVisible
        };
    }

    internal static async Task VerifySaleStress(Microsoft.Maui.Controls.Window owner,
        IReadOnlyList<PosMenu> items, string[] paths, string folder)
    {
        if (!Environment.GetCommandLineArgs().Contains("--sale-stress-preview"))
            throw new InvalidOperationException("The isolated sale stress flag is required.");
        var output = Path.GetFullPath(Path.Combine(folder, "sale-stress"));
        Directory.CreateDirectory(output);
        string database = Path.Combine(output,
            "synthetic-sale-" + Guid.NewGuid().ToString("N") + ".sqlite");
        string[] localPaths = paths.Where(path => ProductImages.Resolve("", path) is not null)
            .Distinct().ToArray();
        int productCount = Math.Clamp(items.Count, 500, 1000);
        var fixtureCatalog = new SaleStressCatalog(productCount, localPaths);
        var original = owner.Page;
        var page = new Pos01Page(new CashierIdentity(1, "SALE STRESS TEST", 0), 1,
            "isolated-sale-stress", () => { }, fixtureCatalog) { layoutPreview = true,
            productListOpen = true, posInstallation = fixtureCatalog.Installation };
        var loaded = await Task.Run(() =>
        {
            var store = new SqliteSaleStore(database);
            var sale = store.LoadOrCreate(1, 1, fixtureCatalog.Installation.Taxes);
            return (store, sale);
        });
        page.store = loaded.store;
        page.session = new CartSession(loaded.store, loaded.sale);
        page.productListState.Load(fixtureCatalog.Menu);
        page.productImages = localPaths.ToDictionary(path => path, path => path);

        var samples = new List<object>();
        var inserts = new List<double>();
        var checks = new List<string>();
        GlossyButton? originalCashButton = null;
        Grid? originalScene = null;
        var clock = Stopwatch.StartNew();
        using var process = Process.GetCurrentProcess();
        double lastCpu = process.TotalProcessorTime.TotalMilliseconds, lastCpuAt = 0;
        double lastHeartbeat = 0, maximumHeartbeatGap = 0;
        double phaseMaximumHeartbeatGap = 0;
        int phaseHeartbeatTicks = 0;
        List<object> phaseHeartbeats = [];
        int heartbeatTicks = 0;
        var stage = "initialize";
        string? failedAssertion = null;
        int count = 0;
        var json = new JsonSerializerOptions { WriteIndented = true };
        async Task EnterStage(string name)
        {
            stage = name;
            phaseMaximumHeartbeatGap = 0;
            phaseHeartbeatTicks = 0;
            phaseHeartbeats = [];
            await Task.Yield();
        }
        async Task Sample(string label)
        {
            await Task.Delay(2300);
            process.Refresh();
            var total = process.TotalProcessorTime.TotalMilliseconds;
            double cpu = (total - lastCpu) / Math.Max(1, clock.Elapsed.TotalMilliseconds - lastCpuAt) * 100 / Math.Max(1, Environment.ProcessorCount);
            lastCpu = total; lastCpuAt = clock.Elapsed.TotalMilliseconds;
            var last = page.lines.Count == 0 ? null : page.lines[^1];
            var row = page.selectedLine is int selected && page.swipeRows.TryGetValue(selected, out var area)
                ? new { y = area.Y, height = area.Height } : null;
            long fileSize = 0; int files = 0;
            Parallel.ForEach(Directory.EnumerateFiles(output, "*", SearchOption.AllDirectories), file =>
            {
                Interlocked.Add(ref fileSize, new FileInfo(file).Length);
                Interlocked.Increment(ref files);
            });
            samples.Add(new
            {
                label, waitedMs = 2300, inserted = Volatile.Read(ref count), sameSnapshot = ReferenceEquals(page.session!.Current, page.session.Current),
                lines = page.lines.Count, displayed = page.displayed.Count, controls = page.swipeRows.Count,
                selected = page.selectedLine, cartWidth = ((VisualElement)page.cartScroll!).Width,
                cartTableHeight = ((VisualElement)page.cartTable!).Height,
                cartViewportHeight = ((VisualElement)page.cartScroll!).Height, scrollY = page.cartScroll.ScrollY,
                selected_row = row, lastLine = last is null ? null : new
                {
                    quantity = last.Cant, amount = last.Priceext,
                    expectedText = "S/ " + (last.Cant * last.Price).ToString("N2")
                }, heartbeatTicks, maximumHeartbeatGap, cpuPercent = cpu,
                processingMb = Environment.WorkingSet / 1048576.0,
                privateMb = process.PrivateMemorySize64 / 1048576.0,
                managedMb = GC.GetTotalMemory(false) / 1048576.0,
                threads = process.Threads.Count, handles = process.HandleCount,
                artifactMb = fileSize / 1048576.0, artifactFiles = files,
                pendingThumbnails = ProductThumbnailCache.PendingCount,
                activeDecoders = ProductThumbnailCache.ActiveDecoders
            });
        }
        void Mark(int expectedLines)
        {
            samples.Add(new
            {
                stage, expectedLines, lines = page.lines.Count,
                elapsedMs = clock.Elapsed.TotalMilliseconds, heartbeatTicks, maximumHeartbeatGap
            });
        }
        void ThrowIfFailed()
        {
            if (failedAssertion is not null) throw new InvalidOperationException(failedAssertion);
        }
        async Task CaptureCheckpoint(int lines)
        {
#if WINDOWS
            await AgeVerificationPreviewPage.CaptureElement((UIElement)page.Handler!.PlatformView!,
                output, "sale-" + lines + "-lines.png");
#endif
        }
        void Check(bool condition, string description)
        {
            if (!condition) { failedAssertion = description; throw new InvalidOperationException(description); }
            checks.Add(description);
        }
        void Heartbeat(object? sender, EventArgs e)
        {
            double now = clock.Elapsed.TotalMilliseconds;
            maximumHeartbeatGap = Math.Max(maximumHeartbeatGap, now - lastHeartbeat);
            phaseMaximumHeartbeatGap = Math.Max(phaseMaximumHeartbeatGap, now - lastHeartbeat);
            lastHeartbeat = now;
            phaseHeartbeatTicks++;
            if (phaseHeartbeats.Count < 500) phaseHeartbeats.Add(new { stage, elapsedMs = now });
            heartbeatTicks++;
        }
        using var monitorCancellation = new CancellationTokenSource();
        var monitorSamples = new ConcurrentQueue<object>();
        var monitor = Task.Run(async () =>
        {
            double lastMonitorCpu = process.TotalProcessorTime.TotalMilliseconds, lastMonitorCpuAt = 0;
            while (!monitorCancellation.IsCancellationRequested)
            {
                process.Refresh();
                var total = process.TotalProcessorTime.TotalMilliseconds;
                double seconds = Math.Max(.001, clock.Elapsed.TotalSeconds - lastMonitorCpuAt);
                double cpu = (total - lastMonitorCpu) / 1000.0 / seconds * 100 / Environment.ProcessorCount;
                lastMonitorCpu = total; lastMonitorCpuAt = clock.Elapsed.TotalSeconds;
                _ = monitorSamples.TryDequeue(out _);
                monitorSamples.Enqueue(new
                {
                    milliseconds = clock.Elapsed.TotalMilliseconds, stage,
                    inserted = Volatile.Read(ref count), privateMb = process.PrivateMemorySize64 / 1048576.0,
                    managedMb = GC.GetTotalMemory(false) / 1048576.0, cpuPercent = cpu,
                    heartbeatMs = Volatile.Read(ref lastHeartbeat),
                    heartbeatTicks = Volatile.Read(ref heartbeatTicks),
                    pendingThumbnails = ProductThumbnailCache.PendingCount,
                    activeDecoders = ProductThumbnailCache.ActiveDecoders
                });
                try { await Task.Delay(250, monitorCancellation.Token); }
                catch (OperationCanceledException) { break; }
            }
        });
        var heartbeat = owner.Dispatcher.CreateTimer();
        heartbeat.Interval = TimeSpan.FromMilliseconds(50);
        heartbeat.Tick += Heartbeat;
        heartbeat.Start();
        try
        {
            await EnterStage("mount");
            owner.Page = page;
            await Task.Delay(800);
            page.active = true;
            if (page.productListPanel is null) page.Render();
            ((VisualElement)page.root).InputTransparent = true;
            page.UnbindKeyboard();
            page.productListPanel!.LockPreviewInput();
            originalCashButton = SaleStressTree(page.normalRight!).OfType<GlossyButton>().Single(button => button.Caption == "Cash");
            originalScene = page.root;
            await Sample("empty");
            var checkpoints = new HashSet<int> { 1, 25, 100, 150, 250, 500 };
            for (int i = 0; i < 500; ++i)
            {
                ThrowIfFailed();
                if (i % 25 == 0) await EnterStage($"inserting-{i + 1}-through-{Math.Min(500, i + 25)}");
                double startedAt = clock.Elapsed.TotalMilliseconds;
                var menu = fixtureCatalog.Menu[i];
                await page.ChooseProductTile(menu).WaitAsync(TimeSpan.FromSeconds(20));
                inserts.Add(clock.Elapsed.TotalMilliseconds - startedAt);
                Volatile.Write(ref count, i + 1);
                Check(page.session.Current.Lines.Count == count, $"Product tile accepted once {count}");
                if (checkpoints.Contains(count))
                {
                    await Task.Delay(350);
                    Mark(count);
                    if (page.cartScroll is { } scroll &&
                        page.swipeRows.TryGetValue(count, out var row))
                        Check(row.Y >= scroll.ScrollY - 2 &&
                            row.Y + row.Height <= scroll.ScrollY + ((VisualElement)scroll).Height + 2,
                            $"Accepted row visible at {count}");
                    await Sample("inserted-" + count);
                    if (count is 150 or 500) await CaptureCheckpoint(count);
                }
            }
            await EnterStage("paging-with-500-lines");
            var beforePaging = page.session.Current;
            string pagingFolder = Path.Combine(output, "paging-500");
            Directory.CreateDirectory(pagingFolder);
            await page.productListPanel!.VerifyPagingPreview(pagingFolder);
            Check(ReferenceEquals(beforePaging, page.session.Current),
                "Paging preserved 500-line sale snapshot");
            Mark(500);
            await Sample("after-paging-500");
            await EnterStage("scroll-first-middle-last");
            foreach (int target in new[] { 1, 250, 500, 1, 500 })
            {
                page.SelectLine(target);
                page.ScrollToSelected(false);
                await Task.Delay(500);
                Check(page.selectedLine == target && page.swipeRows.TryGetValue(target, out _),
                    "Scroll mounted selected row " + target);
                var selected = page.swipeRows[target]; var scroll = page.cartScroll!;
                Check(selected.Y >= scroll.ScrollY - 2 &&
                    selected.Y + selected.Height <= scroll.ScrollY + ((VisualElement)scroll).Height + 2,
                    "Scroll revealed complete selected row " + target);
                Check(ReferenceEquals(beforePaging, page.session.Current),
                    "Cart scroll preserved sale snapshot " + target);
            }
            Mark(500);
            await Sample("after-cart-scroll-500");
            await EnterStage("verify-isolated-persistence");
            var persisted = await Task.Run(() => loaded.store.LoadOrCreate(page.session.Current.Header.Station, page.session.Current.Header.Cashier, page.session.Current.Header.Taxes));
            Check(persisted.Header.SaleId == page.session.Current.Header.SaleId &&
                persisted.Lines.SequenceEqual(page.session.Current.Lines),
                "All 500 lines persisted in isolated SQLite and read back unchanged");
            await EnterStage("");

            var firstId = page.session.Current.Lines[0].LineId;
            var middleId = page.session.Current.Lines[249].LineId;
            var lastId = page.session.Current.Lines[499].LineId;
            await page.Write(sale => sale.ChangeQuantityAsync(firstId, 3), false);
            await page.Write(sale => sale.ChangePriceAsync(middleId, 2), false);
            await page.Write(sale => sale.VoidAsync(lastId), false);
            await Task.Delay(400);
            Check(page.lines.Count == 500 && page.lines[0].Cant == 3 &&
                page.lines[249].Price == 2 && page.lines[^1].Borrador == 1,
                "Offscreen quantity, price and void updates target the correct persistent line");
            Check(Pos01Calculator.UnpaidTotals(page.lines).Total == 627 &&
                page.balanceLabel?.Text == N(627m, "0.00"),
                "All 500 lines contribute correctly after quantity, price and void updates");
            foreach (int target in new[] { 1, 250, 500 })
            {
                page.SelectLine(target);
                page.ScrollToSelected(false);
                await Task.Delay(400);
                Check(page.displayed.TryGetValue(target, out var shown) && shown == page.lines[target - 1],
                    "Revealed row contains current edited data " + target);
                // SaleBox keeps the number of mounted rows bounded.
                Check(page.swipeRows.Count < 35, "SaleBox mounted controls stay bounded " + target);
            }
            await Sample("");
            await EnterStage("repeat-search-after-edits"); var editedSnapshot = page.session.Current;
            for (int pass = 1; pass <= 2; ++pass)
            {
                string searchFolder = Path.Combine(output, "search-repeat-" + pass);
                Directory.CreateDirectory(searchFolder);
                await page.productListPanel!.VerifySearchPreview(searchFolder, productCount);
                Check(ReferenceEquals(editedSnapshot, page.session.Current), "Repeated search preserves edited sale " + pass);
                await Sample("after-repeat-search-" + pass);
            }
            for (int i = 0; i < 20 && (ProductThumbnailCache.PendingCount != 0 || ProductThumbnailCache.ActiveDecoders != 0); ++i) await Task.Delay(100);
            Check(ProductThumbnailCache.PendingCount == 0 && ProductThumbnailCache.ActiveDecoders == 0, "Thumbnail work settled after combined workload");
#if WINDOWS
            await AgeVerificationPreviewPage.CaptureElement((UIElement)page.Handler!.PlatformView!,
                output, "sale-500-products.png");
#endif
            await EnterStage("complete");
            var sorted = inserts.OrderBy(value => value).ToArray();
            await File.WriteAllTextAsync(Path.Combine(output, "results.json"),
                JsonSerializer.Serialize(new
                {
                    success = true, inserted = count, catalogProducts = productCount,
                    localImages = localPaths.Length,
                    commandPath = "ChooseProductTile -> AddCatalogProduct -> Write -> CartSession -> isolated SQLite",
                    retainedMedianMs = sorted[sorted.Length / 2],
                    retainedP95Ms = sorted[(int)(sorted.Length * .95) - 1],
                    maximumMs = sorted[^1],
                    maximumHeartbeatGap,
                    heartbeatTicks, checks,
                    productNativeManaged = false, hardwareExecuted = false, paymentsExecuted = false,
                    physicalSideEffects = "Synthetic untaxed unit products, real insertion/rendering/persistence; no payments or physical devices"
                }, json));
        }
        catch (Exception ex)
        {
            await File.WriteAllTextAsync(Path.Combine(output, "error.json"),
                JsonSerializer.Serialize(new
                {
                    success = false, stage, inserted = count, ex.GetType().Name,
                    assertion = failedAssertion, maximumHeartbeatGap,
                    selectedLine = page.selectedLine, cartScrollY = page.cartScroll?.ScrollY,
                    cartViewportHeight = ((VisualElement?)page.cartScroll)?.Height,
                    cartTableHeight = ((VisualElement?)page.cartTable)?.Height,
                    finalRowOffset = page.cartRowOffsets.LastOrDefault(),
                    selectedRow = page.selectedLine is int failedSelected &&
                        page.swipeRows.TryGetValue(failedSelected, out var failedArea)
                        ? new { y = failedArea.Y, height = failedArea.Height } : null,
                    hardwareExecuted = false, paymentsExecuted = false
                }, json));
            throw;
        }
        finally
        {
            heartbeat.Stop(); heartbeat.Tick -= Heartbeat;
            monitorCancellation.Cancel();
            await monitor;
            await File.WriteAllTextAsync(Path.Combine(output, "resource-watch.json"),
                JsonSerializer.Serialize(monitorSamples.ToArray(), json));
            page.active = false;
            owner.Page = original;
        }
    }

    static IEnumerable<Microsoft.Maui.IVisualTreeElement> SaleStressTree(Microsoft.Maui.IVisualTreeElement root)
    {
        yield return root;
        foreach (var child in root.GetVisualChildren())
            foreach (var item in SaleStressTree(child)) yield return item;
    }

    void BindScanFocus()
    {
#if WINDOWS
        var surface = keyboardRoot;
        if (surface is null) return;
#endif
        scanFocusEntry = codeEntry;
        if (scanFocusEntry is not null) scanFocusEntry.Unfocused += ScanInputUnfocused;
#if WINDOWS
        surface.AddHandler(UIElement.PointerPressedEvent, new WinPointer(ScanPointerPressed), true);
        surface.AddHandler(UIElement.PointerReleasedEvent, new WinPointer(ScanPointerFinished), true);
        surface.AddHandler(UIElement.PointerCanceledEvent, new WinPointer(ScanPointerFinished), true);
        surface.AddHandler(UIElement.TappedEvent, new Microsoft.UI.Xaml.Input.TappedEventHandler(ScanSurfaceTapped), true);
        if (Window?.Handler?.PlatformView is Microsoft.UI.Xaml.Window window)
        {
            scanFocusWindow = window;
            window.Activated += ScanWindowActivated;
        }
#endif
    }

    void UnbindScanFocus()
    {
        if (scanFocusEntry is not null) scanFocusEntry.Unfocused -= ScanInputUnfocused;
        scanFocusEntry = null;
#if WINDOWS
        var surface = keyboardRoot;
        if (surface is not null)
        {
            surface.RemoveHandler(UIElement.PointerPressedEvent, new WinPointer(ScanPointerPressed));
            surface.RemoveHandler(UIElement.PointerReleasedEvent, new WinPointer(ScanPointerFinished));
            surface.RemoveHandler(UIElement.PointerCanceledEvent, new WinPointer(ScanPointerFinished));
            surface.RemoveHandler(UIElement.TappedEvent, new Microsoft.UI.Xaml.Input.TappedEventHandler(ScanSurfaceTapped));
        }
        if (scanFocusWindow is not null) scanFocusWindow.Activated -= ScanWindowActivated;
        scanFocusWindow = null;
#endif
    }

    void ScanInputUnfocused(object? sender, FocusEventArgs args)
    {
        if (!productListOpen) FocusCode();
    }

#if WINDOWS
    void ScanPointerPressed(object sender, WinPointerArgs args)
    {
        scanPointerDown = true;
    }
#endif

#if WINDOWS
    void ScanPointerFinished(object sender, WinPointerArgs args)
    {
        scanPointerDown = false;
        if (!productListOpen) FocusCode();
    }
#endif

#if WINDOWS
    void ScanSurfaceTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs args)
    {
        scanPointerDown = false;
        if (!productListOpen) FocusCode();
    }
#endif

#if WINDOWS
    void ScanWindowActivated(object sender, Microsoft.UI.Xaml.WindowActivatedEventArgs args)
    {
        scanWindowActive = args.WindowActivationState != Microsoft.UI.Xaml.WindowActivationState.Deactivated;
        scanPointerDown = false;
        if (scanWindowActive) FocusCode();
    }
#endif

    bool CanFocusCode()
        => !Kiosk && active && !editing && !loading && !IsModalOpen && IsWorkingSceneEnabled && scanWindowActive
            && ReferenceEquals(Window?.Page, this);
}
