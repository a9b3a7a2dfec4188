using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
#if WINDOWS
using Microsoft.Web.WebView2.Core;
#endif
using OblaRo.Core;
using OblaRo.Connection;
using OblaRo.Storage;
using OblaRo.DatabaseUpgrade;
using OblaRo.Sync;
using OblaRo.Wpf;
#if WINDOWS
using Microsoft.UI.Xaml;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
#endif
using Microsoft.Maui.Graphics;
using Path = System.IO.Path;
using Rectangle = Microsoft.Maui.Graphics.Rect;

namespace OblaRo.App;

/// <summary>
/// Reference POS-01. The view reports input and renders the validated model; it owns no financial authority.
/// </summary>
public sealed partial class Pos01Page : ModalHostPage
{
#if WINDOWS
    void SaleWindowActivated(object sender, WindowActivatedEventArgs args)
    {
        // Any state other than Deactivated counts as active, so code-triggered activation also
        // regains scan focus.
        scanWindowActive = args.WindowActivationState != WindowActivationState.Deactivated;
        QueueSaleState();
        if (scanWindowActive)
        {
            FocusCode();
        }
    }
#endif

    /// <summary>The hosted renderer receives keyboard input from the native Win32 window behind it.</summary>
    void BindReactSaleKeyboard()
    {
#if WINDOWS
        var window = Window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
#endif
        // The handler moves from the previous window to the new one, so activation is never
        // subscribed twice.
#if WINDOWS
        if (window is not null && window != saleWindow)
        {
            if (saleWindow is not null) saleWindow.Activated -= SaleWindowActivated;
            saleWindow = window; window.Activated += SaleWindowActivated;
        }
#endif
        FocusReactSale();
    }

    /// <summary>Routes native keyboard focus to the React scan field after presentation has settled.</summary>
    bool FocusReactSale()
    {
        if (saleWeb is null) return false;
        QueueSaleState();
        if (saleWebPainted && CanFocusCode())
        {
            try { saleWeb.SendRawMessage("{\"protocol\":1,\"type\":\"focus\"}"); } catch (InvalidOperationException) { }
        }
        return true;
    }

    /// <summary>
    /// The restaurant sale page's messages: ready (state follows), painted (the page takes over from the native scene
    /// beneath) and the restaurant-* requests. Sale input stays the native keyboard and scanner.
    /// </summary>
    async void SaleWebMessage(object? sender, HybridWebViewRawMessageReceivedEventArgs e)
    {
        try
        {
            using var document = JsonDocument.Parse(e.Message ?? "");
            var root = document.RootElement;
            if (!root.TryGetProperty("protocol", out var protocol) || protocol.GetInt32() != 1
                || !root.TryGetProperty("type", out var type) || type.GetString() is not { } message) return;
            if (message == "ready") { saleWebReady = true; QueueSaleState(); }
            else if (message == "painted" && saleWebReady && !saleWebPainted && saleWeb is not null)
            {
                saleWebPainted = true;
                saleWeb.TranslationX = 0;
                if (saleFallback is not null) saleFallback.InputTransparent = true;
                salePreparing?.Stop();
                FocusReactSale();
            }
            else if (message.StartsWith("restaurant-", StringComparison.Ordinal))
                await HandleRestaurantMessageAsync(message, root);
        }
        catch (Exception error) { UiDiagnostics.Record("Sale presentation message refused", error: error); }
    }

#if REPEATED_COPY // the React sale input of another version (its scan, confirm and catalog-window steps exist nowhere); SaleWebMessage above is the current one
    async void SaleWebMessage(object sender, HybridWebViewRawMessageReceivedEventArgs e)
    {
        try
        {
            using var document = JsonDocument.Parse(e.Message);
            var root = document.RootElement;
            if (!root.TryGetProperty("protocol", out var protocol) || protocol.GetInt32() != 1
                || !root.TryGetProperty("type", out var type)) return;
            string message = type.GetString();
            if (message == "ready")
            {
                // A repeated "ready" after the first paint only refocuses. Photos and the profile
                // are resent only on the first ready, or after presentation was reset.
                if (saleWebReady && saleWebPainted && saleWeb is not null && saleFallback is not null && FocusReactSale())
                {
                    return;
                }
                saleWebReady = true;
                try
                {
                    // The settle delays and the exact-product flag go to the renderer as JSON
                    // literals. The bool is lowercased because C# prints True and False, which are
                    // not valid JSON.
                    string profile = $$"""{"settleDelayExactMs":{{posInstallation?.SettleDelayExactMs ?? PosInstallationDefaults.SettleDelayExactMs}},"settleDelayBarcodeMs":{{posInstallation?.SettleDelayBarcodeMs ?? PosInstallationDefaults.SettleDelayBarcodeMs}},"requireExactProduct":{{(posInstallation?.RequireExactProduct ?? false).ToString().ToLowerInvariant()}}}""";
                    saleWeb?.SendRawMessage($$"""{"protocol":1,"type":"profile","value":{{profile}}}""");
                } catch (InvalidOperationException) { }
                QueueSaleState();
            }
            else if (message == "scan")
            {
                string separator = root.TryGetProperty("separator", out var value) ? value.GetString() : "";
                // While the browser repaints after a successful scan, the native fallback takes
                // input. The wait is capped at 1.2 s so a renderer that never reports shown cannot
                // leave input stuck on the fallback.
                if (await AddScan(saleSentScene, separator))
                {
                    saleWebPainted = false;
                    saleFallback.InputTransparent = false;
                    await Task.WhenAny(saleWeb!.ShowAsync(), Task.Delay(1200));
                    saleFallback.InputTransparent = true;
                    saleWebPainted = true;
                    QueueSaleState();
                }
                FocusReactSale();
            }
            else if (message == "confirmSale")
            {
                string separator = root.TryGetProperty("separator", out var value) ? value.GetString() : "";
                await ConfirmSaleFromReact(saleSentScene, separator);
            }
            else if (message == "setSaleWindow" && root.TryGetProperty("value", out var window))
            {
                if (window.TryGetProperty("departmentId", out var department) && department.TryGetInt32(out var value))
                {
                    restaurantDepartment = value;
                }
                if (window.TryGetProperty("sectionId", out var section) && section.TryGetInt32(out value))
                {
                    restaurantSection = value;
                }
                if (window.TryGetProperty("loadAllProducts", out var loadAll) && loadAll.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    showAllProducts = loadAll.GetBoolean();
                }
                if (window.TryGetProperty("query", out var query) && query.ValueKind == JsonValueKind.String)
                {
                    restaurantQuery = query.GetString() ?? "";
                }
                // A window change invalidates every cached page and the known end. Incrementing
                // the generation makes scroll replies still in flight for the old filter discard
                // themselves.
                restaurantProducts = null;
                restaurantProductPages.Clear();
                restaurantProductEnd = restaurantProductFailedPage = null;
                restaurantProductSpan = 0;
                restaurantCatalogGeneration++;
                QueueSaleState();
            }
            else if (message == "scrollRestaurant" && root.TryGetProperty("value", out var scroll)
                && scroll.TryGetProperty("page", out var page)
                && scroll.TryGetProperty("windowStart", out var windowStart)
                && scroll.TryGetProperty("windowEnd", out var windowEnd))
            {
                await ReadRestaurantScrollPageAsync(restaurantCatalogGeneration, page.GetInt32(),
                    windowStart.GetInt32(), windowEnd.GetInt32());
            }
            else if (message == "retryRestaurant")
            {
                // A retry is honoured only when it names the current generation and the exact
                // failed page. Clearing the failure marker lets the view request that page again.
                if (root.TryGetProperty("generation", out var generation) && root.TryGetProperty("page", out page)
                    && generation.GetInt32() == restaurantCatalogGeneration
                    && restaurantProductFailedPage == page.GetInt32())
                {
                    restaurantProductFailedPage = null;
                    QueueSaleState();
                }
            }
            else if (message == "showCheck" && root.TryGetProperty("id", out var id))
            {
                await ShowRestaurantCheck(id.GetString());
            }
        }
        catch (Exception) { }
    }
#endif

    /// <summary>
    /// Keeps native fallback designated until the rendered browser paints its first frame. The native scene still remains authoritative.
    /// </summary>
    async Task RecoverSalePresentation()
    {
        var lifetime = saleWebLifetime;
        if (lifetime is null) return;
        // The fallback runs only while this same lifetime is current, the browser has not painted,
        // and the page is active with a session. A newer presentation therefore makes an older
        // watcher inert.
        await SalePresentationRecovery.WatchAsync(lifetime.Token,
            () => ReferenceEquals(saleWebLifetime, lifetime) && !saleWebPainted && active && session is not null,
            () =>
            {
                RecordSalePreparationGeometry();
                UiDiagnostics.Record("Sale presentation fallback",
                    durationMs: Stopwatch.GetElapsedTime(salePresentationStarted).TotalMilliseconds);
                // The hosted sale is torn down before the native scene is shown, so browser
                // messages cannot reach a scene that is no longer presented.
                StopReactSale();
                if (saleFallback is null) return;
                saleFallback.InputTransparent = false;
                ConfigureProductListImages();
                SetScene(saleFallback);
                BindKeyboard();
            });
    }

    /// <summary>
    /// A restaurant station's sale: the hosted page (Resources/Raw/sale) over the native scene, which stays beneath as
    /// its fallback until the page paints. A new render keeps the page and replaces only the scene beneath.
    /// </summary>
    void PresentReactSale(View fallback)
    {
        if (saleWeb is null)
        {
            salePresentationStarted = Stopwatch.GetTimestamp();
            saleWebLifetime = new();
            saleWeb = new HybridWebView { HybridRoot = "sale", DefaultFile = "index.html", BackgroundColor = BackgroundColor, ZIndex = 1 };
            saleWeb.RawMessageReceived += SaleWebMessage;
            saleWeb.WebViewInitialized += SaleWebInitialized;
            saleWeb.HandlerChanged += SaleWebHandlerChanged;
            RemoteDeskIdReader.Changed += QueueSaleState;
            saleWebScene = new Grid();
            saleWebScene.Add(saleWeb);
            _ = RecoverSalePresentation();
        }
        if (saleFallback is not null) saleWebScene!.Remove(saleFallback);
        saleFallback = fallback;
        fallback.InputTransparent = saleWebPainted;
        saleWebScene!.Insert(0, fallback);
        SetScene(saleWebScene);
        ObserveSaleModels();
        ParkPreparingSaleWeb();
    }

    /// <summary>Releases superseded hosted-sale event registrations before their presentation object is replaced.</summary>
    void StopReactSale()
    {
        salePreparing?.Stop();
        saleNavigationCover?.Dispose();
        saleNavigationCover = null;
        // Every subscription taken for the hosted sale is removed, so a replaced WebView or window
        // cannot call back into this page after it is reassigned.
        RemoteDeskIdReader.Changed -= QueueSaleState;
        saleWebLifetime?.Cancel();
        saleWebLifetime?.Dispose();
        saleWebLifetime = null;
        foreach (var source in saleObserved) source.PropertyChanged -= SaleModelChanged;
        saleObserved.Clear();
        foreach (var layout in saleLayoutObserved) layout.SizeChanged -= SaleLayoutChanged;
        saleLayoutObserved.Clear();
        if (saleWeb is not null)
        {
            saleWeb.RawMessageReceived -= SaleWebMessage;
            saleWeb.WebViewInitialized -= SaleWebInitialized;
            saleWeb.HandlerChanged -= SaleWebHandlerChanged;
        }
#if WINDOWS
        if (saleBrowser is not null)
        {
            saleBrowser.NavigationStarting -= SaleNavigation;
            saleBrowser.NewWindowRequested -= SaleNewWindow;
            // The photo host mapping may already be gone or the browser may be closed; both
            // outcomes are accepted during teardown.
            try { saleBrowser.ClearVirtualHostNameToFolderMapping("oblaro-photos.invalid"); } catch (InvalidOperationException) { } catch (System.Runtime.InteropServices.COMException) { }
        }
        if (saleWindow is not null) saleWindow.Activated -= SaleWindowActivated;
        saleBrowser = null; saleWindow = null;
#endif
        saleWebScene?.Clear(); saleWebScene = null;
        saleWeb = null; saleWebReady = saleWebPainted = saleStateQueued = false;
        salePreparing = null; saleSentLines = null;
        saleProductPhotos.Clear();
        salePhotoMappingReady = false; salePhotoRoot = null; saleOrigin = ""; salePresentationId = "";
    }

    /// <summary>Recalls by a short local-sale reference or by the original commercial invoice found on the receipt.</summary>
    async Task RecallReference(string scanned)
    {
        var reference = SuspendedSaleRules.RecallReference(scanned);
        if (reference is null) { Status("The suspended-sale reference or its check digit is invalid.", false); return; }
        var local = await session.FindSuspendedAsync(reference);
        LegacyNamedOrder originalOrder = null;
        if (Commercial && commercialGateway is not null)
        {
            // The commercial lookup is bounded to 12 s so a stalled database connection cannot
            // hang the recall.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            originalOrder = await commercialGateway.FindNamedOrderAsync(reference, timeout.Token);
        }
        // When one reference matches both a local suspended sale and a commercial saved order, the
        // operator must choose. Dismissing the sheet, or any unexpected answer, recalls nothing.
        if (local is not null && originalOrder is not null)
        {
            string localChoice = "This app · " + local.Name;
            const string originalChoice = "Saved order";
            string choice = await DisplayActionSheetAsync("This reference identifies two sales",
                "Cancel", null, localChoice, originalChoice);
            if (choice is null or "Cancel") return;
            if (choice == localChoice) originalOrder = null; else if (choice == originalChoice) local = null; else return;
        }
        if (local is not null)
        {
            await session.RecallAsync(local.Id);
            OrderChanged($"Sale {local.Name} recalled · Original items and prices restored");
        }
        else if (originalOrder is not null)
        {
            await session.LoadLegacyOrderAsync(originalOrder);
            OrderChanged($"Original order {originalOrder.Origin.Name} recovered · Original amounts restored");
        }
        else Status("No suspended sale or original saved order matches this reference.", false);
    }

    /// <summary>Outputs the printable copy saved with a commercial sale before or after the sale summary was offered.</summary>
    async Task<string> PrintSavedReceipt(Guid saleId)
    {
        if (!Commercial || store is null || commercialGateway is null)
            throw new InvalidOperationException("The station printer is unavailable.");
        var frozen = await Task.Run(() => store.ReadFinalization(saleId));
        var header = await Task.Run(() => store.ReadCommercialReceipt(saleId));
        // The saved finalization and its receipt header must both belong to this gateway target
        // and station before any copy is printed.
        if (frozen is null || header?.TargetId != commercialGateway.TargetId || frozen.Snapshot.Header.Station != stationNumber)
            throw new SaleConflictException("This receipt belongs to a different station connection.");
        var documents = await Task.Run(() => store.ReadReceiptDocuments(saleId));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var cards = documents.Where(x => x.Kind == ReceiptDocumentKind.Card && !x.EntryRemoved).ToArray();
        // Card vouchers are printed only when vouchers exist and payment settings do not suppress
        // them. Vouchers removed from their entry are always excluded.
        bool includeCards = cards.Length > 0 && !await commercialGateway.ReadCardReceiptSuppressedAsync(timeout.Token);
        var selected = documents.Where(x => x.Kind == ReceiptDocumentKind.Sale || includeCards && x.Kind == ReceiptDocumentKind.Card && !x.EntryRemoved).ToArray();
        string result = await PrintDocumentCopies(selected, timeout.Token);
        return cards.Length > 0 && !includeCards ? $"{result}. Card copies are disabled in payment settings; select a voucher to print it separately." : result;
    }

    async Task<string> PrintSavedDocument(ReceiptDocument document)
    {
        if (!Commercial || store is null || commercialGateway is null || document.Station != stationNumber
            || document.TargetId.Length > 0 && document.TargetId != commercialGateway.TargetId)
            throw new SaleConflictException("This receipt belongs to a different station connection.");
        var current = (await Task.Run(() => store.ReadReceiptDocuments(document.SaleId)))
            .SingleOrDefault(x => x.Kind == document.Kind && x.Id == document.Id);
        // The caller's copy must match the stored document field-for-field when both are
        // serialized. Any edit made since it was listed raises a conflict instead of printing
        // stale content.
        if (current is null || JsonSerializer.Serialize(current) != JsonSerializer.Serialize(document))
            throw new SaleConflictException("The saved receipt changed.");
        document = current;
        if (document.Kind == ReceiptDocumentKind.Sale)
        {
            var sale = await Task.Run(() => store.ReadFinalization(document.SaleId));
            if (sale is null || sale.Snapshot.Header.Station != stationNumber)
                throw new SaleConflictException("This sale receipt is not saved for this station.");
        }
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        return await PrintDocumentCopies([document], timeout.Token);
#if false // Another version's history and returned-goods paper claims (ReadHistoricalRetailReceiptPaper, MarkHistoricalRetailReceiptPrinted, PrepareReturnedGoodsPaper exist nowhere in 014); the copy above prints through PrintDocumentCopies like every other kind.
        return document.Kind == ReceiptDocumentKind.Sale
            ? await ((Func<Task<string>>)(async () => { string result = await Task.Run(() => store.ReadHistoricalRetailReceiptPaper(
                    document.SaleId, document.Entry, document.KioskBranch, new FoxProStringDecoding(commercialGateway.FoxProCharacterSet)));
                // History paper is claimed before sending only when the store reports Ready or
                // Suppressed. Otherwise it is printed without a claim, and printing is still
                // recorded with the confirming mode.
                return await PrintDocumentCopies([document], timeout.Token, true,
                    result is "Ready" or "Suppressed" ? () => Task.Run(() => store.ClaimHistoricalRetailReceiptPaper(document.SaleId)) : null,
                    mode => Task.Run(() => store.MarkHistoricalRetailReceiptPrinted(document.SaleId, mode))); }))()
            : document.Kind == ReceiptDocumentKind.Sale
            ? await ((Func<Task<string>>)(async () => { string result = await Task.Run(() => store.PrepareReturnedGoodsPaper(document.SaleId));
                // Returned-goods paper finishes its preparation step only on a fresh Ready. Any
                // result other than Ready or Started prints a plain copy that does not record
                // anything.
                return result is "Ready" or "Started"
                    ? await PrintDocumentCopies([document], timeout.Token, true, result == "Ready" ? () => { store.FinishReturnedGoodsPaperPreparation(document.SaleId); return Task.CompletedTask; } : null,
                        mode => Task.Run(() => store.MarkReturnedGoodsPaperPrinted(document.SaleId, mode)))
                    : await PrintDocumentCopies([document], timeout.Token); }))()
            : await PrintDocumentCopies([document], timeout.Token);
#endif
    }

    /// <summary>Outputs the fixed station length, the branch logo, and every saved copy before acknowledging one of them.</summary>
    async Task<string> PrintDocumentCopies(IReadOnlyList<ReceiptDocument> documents, CancellationToken cancellation, bool copy = true,
        Func<Task> beforeSend = null, Func<string, Task> confirmed = null)
    {
        if (documents.Count == 0) throw new InvalidOperationException("No saved receipt is available.");
        var device = await commercialGateway.ReadReceiptDeviceAsync(stationNumber, cancellation);
        var branding = await commercialGateway.ReadReceiptBrandingAsync(cancellation);
        var logo = await ReadReceiptLogo(device, cancellation);
        // All documents are rendered into one byte stream before anything is sent, so a rendering
        // failure prints nothing.
        var bytes = documents.SelectMany(document => FoxProReceiptPaper.Build(document, branding, device, logo, copy)).ToArray();
        // The claim or preparation hook runs after rendering and before the first byte leaves, so
        // a failed claim prevents output.
        if (beforeSend is not null) await beforeSend();
        return await SendToChannels().WaitAsync(cancellation);

        async Task<string> SendToChannels()
        {
            var job = await RawReceiptDevice.SendAsync(device, "OblaRo " + documents[0].Invoice, bytes, cancellation).WaitAsync(cancellation);
            if (confirmed is not null) await confirmed("Completed");
            return "Receipt printed · " + RawReceiptDevice.Acknowledgement(device, job);
        }
    }

    /// <summary>Protects a cancellation with its original items and amounts before the loaded cart is reset.</summary>
    async Task CancelSaleWithReceipt()
    {
        Guid? cancelledSale = null;
        var oldIds = new HashSet<Guid>();
        await Write(async s =>
        {
            if (s.Current.Lines.Count > 0)
            {
                // The ids of the sale's saved receipts are gathered inside the write, before the
                // cart is cancelled and cleared.
                foreach (var row in store.ReadReceiptDocuments(s.Current.Header.SaleId))
                    oldIds.Add(row.Id);
                cancelledSale = s.Current.Header.SaleId;
            }
            await s.ResetTrialAsync();
        });
        // With no cancelled sale, or no store, there is nothing to print.
        if (cancelledSale is not { } saleId || store is null) return;
        // The store, the gateway and the mode are captured before the background print, so later
        // reconnection or a mode change cannot redirect it.
        var disk = store;
        var gateway = commercialGateway;
        bool commercial = Commercial;
        Status("Sale cancelled · Ready for the next sale.");
        FocusCode();
        _ = Task.Run(async () =>
        {
            string printed;
            try
            {
                if (commercial && gateway is null) throw new InvalidOperationException("The commercial-database connection is unavailable.");
                var documents = await Task.Run(() => disk.ReadReceiptDocuments(saleId));
                // Only the cancellation entry this reset created is printed.
                var document = documents.SingleOrDefault(x => x.Kind == ReceiptDocumentKind.Cancellation && !oldIds.Contains(x.Id));
                printed = document is null && commercial ? "No receipt was printed"
                    : document is null ? "Receipt printer was not configured"
                    : await OutputCancellationReceipt(document, false, CancellationToken.None, disk, gateway);
            }
            catch (Exception exception)
            {
                // Printer, timeout and database errors are reported as suspended, while other
                // errors are reported as not printed.
                printed = exception is IOException or TimeoutException or OperationCanceledException
                    or System.ComponentModel.Win32Exception or FirebirdSql.Data.FirebirdClient.FbException
                    ? "Receipt printing is suspended"
                    : "Receipt was not printed";
                try { await Task.Run(() => disk.RecordCancellationPrinterEvent(saleId, exception.GetType().Name)); }
                catch (Exception error) when (error is SqliteException or SaleConflictException) { }
            }
            Status("Sale cancelled · " + printed);
            FocusCode();
        });
    }

    async Task<string> OutputCancellationReceipt(ReceiptDocument document, bool retry,
        CancellationToken cancellation = default, SqliteSaleStore outputStore = null, FirebirdSaleGateway outputGateway = null)
    {
        var disk = outputStore ?? store;
        var gateway = outputGateway ?? commercialGateway;
        var prior = await Task.Run(() => disk.ReadCancellationAuthorization(document.Id));
        // A receipt that has already been issued is never sent again; the operator is pointed to
        // the signature.
        if (prior.JobId != 0 && !retry) return "Authorization sent to the printer. Obtain the authorization signature.";
        // An interrupted attempt is resumed only through an explicit retry, because the earlier
        // copy may still print.
        if (prior.Printed && prior.JobId == 0 && !retry)
            throw new InvalidOperationException("Printing was interrupted. Check the printer before using Retry print; an earlier copy may still print.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        timeout.Token.ThrowIfCancellationRequested();
        var device = await gateway.ReadReceiptDeviceAsync(stationNumber, timeout.Token);
        var brand = await gateway.ReadReceiptBrandingAsync(timeout.Token);
        var logo = await ReadReceiptLogo(device, timeout.Token);
        // The copy flag is set when an earlier attempt was interrupted, so the reprint is marked
        // as a copy.
        var bytes = FoxProReceiptPaper.Build(document, brand, device, logo, prior.Printed && prior.JobId == 0);
        timeout.Token.ThrowIfCancellationRequested();
        // The attempt is stored as started before sending, so an interrupted print can be
        // identified afterward. A retry of a confirmed print keeps the saved authorization.
        var attempt = prior.JobId == 0 ? await Task.Run(() => disk.BeginCancellationAuthorization(document)) : Guid.Empty;
        var job = await RawReceiptDevice.SendAsync(device, $"OblaRo cancellation authorization {document.Invoice}", bytes, timeout.Token).WaitAsync(timeout.Token);
        if (prior.JobId == 0) await Task.Run(() => disk.ConfirmCancellationAuthorization(document.Id, attempt, job));
        return $"Authorization sent to the station printer · {RawReceiptDevice.Acknowledgement(device, job)}. Obtain the authorization signature.";
    }

    /// <summary>Reviews one saved commercial receipt and resolves it once the operator confirms.</summary>
    async Task<bool> ReviewCommercialReceipt(CommercialSalePosting posting, bool correctPayments = false)
    {
        if (!await Authorize(PosOperation.CommercialRecovery)) return false;
        var recovery = new CommercialRecoveryService(store, commercialGateway);
        Status($"Checking saved receipt {posting.Receipt.Invoice}…");
        CommercialPostingReview review;
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
        {
            review = await Task.Run(() => recovery.PreviewSaleAsync(posting.SaleId, timeout.Token));
        }
        string message = string.Concat(
            $"Invoice {review.Number}\nStation {posting.Sale.Snapshot.Header.Station:00} · Cashier {posting.Sale.Snapshot.Header.Cashier:000}\n",
            $"Total ${N(posting.Sale.Totals.Total)}\n{posting.Receipt.ReceiptTime:MM/dd/yyyy h:mm tt}\n\n",
            CommercialRecoveryRules.Describe(review));
        // Conflicting reviews are shown for investigation only and never resolved.
        if (review.Result == CommercialReviewResult.Different)
        {
            await Message("Receipt needs investigation", message);
            return false;
        }
        bool confirmed = await DisplayAlertAsync("Review saved receipt", message,
            review.Result == CommercialReviewResult.Matching ? "Confirm existing receipt"
            : correctPayments ? "Continue to payment review" : "Send saved receipt", "Keep for review");
        if (!confirmed) return false;
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
        {
            // The resolved posting replaces the current one before the totals are refreshed.
            commercialPosting = await Task.Run(() => recovery.ResolveSaleAsync(review, cashier.Id, timeout.Token));
        }
        UpdateTotals();
        return true;
    }

    /// <summary>Prepares the explicit review choices for a register still marked closing.</summary>
    async Task<CommercialRegister> ReviewCommercialClose(CommercialRegister register)
    {
        var recovery = new CommercialRecoveryService(store, commercialGateway);
        Status("Checking saved register close…");
        CommercialPostingReview review;
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
        {
            review = await Task.Run(() => recovery.PreviewCloseAsync(register.Number.RegisterId, timeout.Token));
        }
        string message = $"Close {review.Number}\n\n{CommercialRecoveryRules.Describe(review)}";
        // A conflicting close is reported and null is returned, so the register stays in review.
        if (review.Result == CommercialReviewResult.Different)
        {
            await Message("Register needs investigation", message);
            return null;
        }
        bool confirmed = await DisplayAlertAsync("Review saved close", message,
            review.Result == CommercialReviewResult.Matching ? "Confirm existing close" : "Enable saved close", "Keep for review");
        if (!confirmed) return null;
        using var resolutionTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        return await Task.Run(() => recovery.ResolveCloseAsync(review, cashier.Id, resolutionTimeout.Token));
    }

    /// <summary>Loads the open custom-DB session behind the starting-cash and count/close keys.</summary>
    async Task<bool> EnsurePracticeRegister(bool changeOpening = false) => await EnsurePracticeRegisterAsync(changeOpening);
#if false // Another version's body (LocalDaySession, RegisterSummary, LoadLocalDay, UpsertLocalDay, AppendSaleQueue exist nowhere); EnsurePracticeRegisterAsync (Pos01Page.RegisterOpening.cs) holds the current one.
    async Task<bool> EnsurePracticeRegister(bool changeOpening = false)
    {
        // Once the register is loaded, only the practice sales need ensuring unless the opening is
        // being changed.
        if (practiceRegisterReady && !changeOpening) return await EnsurePracticeSales();
        LocalDaySession day;
        RegisterSummary prior;
        decimal? starting;
        if (changeOpening)
        {
            if (!await Authorize(PosOperation.CashOut)) return false;
            var opening = await PracticeOpeningPage.EnterAsync(this, store, stationNumber, cashier.Id);
            day = opening.Day; prior = opening.Summary; starting = opening.Day.StartingCash;
            await LoadPracticeDayAsync(day.Id);
        }
        else
        {
            day = await Task.Run(() => store.LoadLocalDay(stationNumber));
            if (day is null)
            {
                // A bootstrap day may create the day record, so the day is read again before
                // asking for an opening.
                if (await LocalEnvironmentPage.HasBootstrapDayAsync(store)) day = await Task.Run(() => store.LoadLocalDay(stationNumber));
                if (day is null)
                {
                    var opening = await PracticeOpeningPage.EnterAsync(this, store, stationNumber, cashier.Id);
                    day = opening.Day; prior = opening.Summary; starting = opening.Day.StartingCash;
                    await LoadPracticeDayAsync(day.Id); return await EnsurePracticeSales();
                }
            }
            prior = await Task.Run(() => store.ReadPriorLocalSummary(day));
            starting = day.StartingCash;
            // The operator is asked for starting cash only when the day has none; the prior cash
            // in the register is offered as the default.
            if (starting is null)
                starting = (await PracticeRegisterPage.OpeningValueAsync(this, changeOpening ? "Change Starting Cash Amount" : "Starting Cash Amount",
                    changeOpening ? "Change the customer-entered starting amount:" : "Type the starting cash amount:",
                    prior?.CashInRegister.ToString("0.00") ?? "  0.00"))?.Value;
            if (starting is null) { await Message("Starting cash required", "A custom-DB session starts with a (nonnegative) entered amount."); return false; }
            var opened = new RegisterSummary(starting.Value, 0, 0, 0, 0, 0, 0, 0);
            // The old and the new starting cash are both passed to the upsert.
            day = await Task.Run(() => store.UpsertLocalDay(day.SalePrefix, day.Sale, day.StartingCash, starting.Value, DateTime.UtcNow));
            await LoadPracticeDayAsync(day.Id);
            store.AppendSaleQueue(100L, cashier.Id, DateTime.UtcNow, new LocalDayRecover(day.Sale, day.StartingCash), changeOpening ? "Cashier opened the business day" : "Cashier entered the starting cash amount", "Manual");
            // The summary record's sequence is offset from the recover record by the encoded
            // detail count, so the two queue entries do not collide.
            store.AppendSaleQueue(100L + RegisterSummaryCodec.EncodeDetail(opened).Count, cashier.Id, DateTime.UtcNow, new LocalDaySummary(day.Sale, opened), changeOpening ? "Cashier opened the business day" : "Cashier entered the starting cash amount", "Manual");
        }
        practiceRegisterReady = true;
        await Write(async s =>
        {
            // The next sale id is set only on an empty session, so a cart or history in progress
            // keeps its numbering.
            if (s.Cart.Count == 0 && s.History.Count == 0) s.SetNextSaleId(day.Sale);
        });
        // A SQLite failure while loading practice sales is ignored here, so the register still
        // opens.
        try { await EnsurePracticeSales(); } catch (SqliteException) { }
        ApplySecurity();
        QueueRemoteDeskIdAfterNavigation();
        return true;
    }
#endif

    async Task ChangeStartingCash()
    {
        // The action is ignored during edits, loads, pending writes, or without a store or
        // session, so two register changes cannot interleave.
        if (editing || loading || pendingWrites != 0 || loadingProductList || store is null || session is null) return;
        if (catalog is not null && !Commercial)
        {
            await Message("Starting Cash Amount", "Configure the sales database connection before opening the commercial register.");
            return;
        }
        if (!await Authorize(PosOperation.CashOut)) return;
        editing = true;
        try
        {
            if (Commercial) await EnsureCommercialRegisterAsync(true);
            else await EnsurePracticeRegister(true);
        }
        catch (Exception) { await Message("Starting cash unavailable", "The saved register could not be read. Its records were preserved."); }
        finally { editing = false; FocusCode(); }
    }

    /// <summary>Routes the count/close key to the complete register owned by whichever station mode is active.</summary>
    async Task ShowPracticeRegister()
    {
        if (Commercial)
        {
            await ShowCommercialRegister();
            return;
        }
        if (catalog is not null)
        {
            await ShowJournal(true);
            return;
        }
        if (editing || loading || pendingWrites != 0 || loadingProductList || store is null || session is null) return;
        if (!await Authorize(PosOperation.CommercialRecovery)) return;
        editing = true;
        try
        {
            var register = new PracticeRegisterPage(store, stationNumber, cashier.Id);
            await ShowDialogAsync(register);
        }
        finally
        {
            // After the register dialog closes, the practice register is marked unready so the
            // next use reloads it.
            practiceRegisterReady = false;
            editing = false;
            FocusCode();
        }
    }

    /// <summary>Restaurant mode follows the installation everywhere except the kiosk.</summary>
    bool Restaurant => !Kiosk && (posInstallation?.Restaurant ?? false);

    /// <summary>Keeps the newest restaurant page and evicts the cached pages farthest from the visible window.</summary>
    void RetainRestaurantProducts(RestaurantProductPage page, int? windowStart = null, int? windowEnd = null)
    {
        restaurantProductPages[page.Page] = page;
        restaurantProducts = page;
        // Page N holds rows N*16 onward, so a page of 16 rows counts N*16 plus its row count; for
        // example, page 3 with 10 products gives 58. The checked arithmetic throws on overflow
        // rather than wrapping to a negative count.
        int loaded = checked(page.Page * 16 + page.Products.Count);
        if (!page.HasMore) restaurantProductEnd = loaded;
        // Once a final page has been seen, the exact end becomes the span. Until then the span
        // grows to at least one page beyond the loaded rows, so the view always has a further page
        // to request.
        restaurantProductSpan = restaurantProductEnd ?? Math.Max(restaurantProductSpan, loaded + 16);
        int first = Math.Clamp(windowStart ?? page.Page, 0, page.Page);
        // The window is clamped so it always contains the page just read, and it never reaches
        // past page 10000 or the last page the span allows. For example, a span of 58 allows pages
        // up to (58-1)/16 = 3.
        int last = Math.Clamp(windowEnd ?? page.Page, page.Page, Math.Min(10000, Math.Max(page.Page, (restaurantProductSpan - 1) / 16)));
        // At least eight pages are kept even when the visible window is smaller, so a short scroll
        // back does not refetch.
        int retain = Math.Max(8, last - first + 1);
        while (restaurantProductPages.Count > retain)
        {
            // The page dropped first is the one farthest outside the window; pages inside the
            // window count as distance zero. Ties are broken by distance from the newest page, so
            // the page just stored, which is always inside the window, is never the one removed.
            int pageToDrop = restaurantProductPages.Keys.OrderByDescending(x => x < first ? first - x : x > last ? x - last : 0)
                .ThenByDescending(x => Math.Abs(x - page.Page)).First();
            restaurantProductPages.Remove(pageToDrop);
        }
    }

    /// <summary>Reads the sixteen-item React/FoxPro page nearest the visible scroll viewport.</summary>
    async Task ReadRestaurantScrollPageAsync(int generation, int page, int windowStart, int windowEnd)
    {
        // Requests are ignored when they are stale from an earlier catalog generation, out of
        // range, past the known span, or already cached. Stale requests come from a filter change
        // made while the scroll message was in flight.
        if (generation != restaurantCatalogGeneration || page < 0 || page > 10000
            || page * 16 >= restaurantProductSpan || restaurantProductPages.ContainsKey(page)) return;
        if (catalog is not IRestaurantCatalog restaurantCatalog) return;
        restaurantProductFailedPage = null;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            var next = await Task.Run(() => restaurantCatalog.RestaurantProductsAsync(restaurantDepartment, restaurantSection,
                restaurantQuery, page, timeout.Token));
            // A reply that arrives after the page deactivated, or after the filter changed, is
            // discarded so it cannot mix into the new catalog.
            if (!active || generation != restaurantCatalogGeneration) return;
            RetainRestaurantProducts(next, windowStart, windowEnd);
        }
        catch
        {
            // The failed page is recorded only for the current generation so that
            // "retryRestaurant" can match it. The exception is then rethrown to the message
            // handler, which swallows it.
            if (generation == restaurantCatalogGeneration) restaurantProductFailedPage = page;
            throw;
        }
    }

    /// <summary>Reads the kitchen detail lines belonging to the saved restaurant check being recalled.</summary>
    Task ReadRestaurantCheckItemsAsync(NamedOrderLink order, IReadOnlySet<Guid> visibleCheckIds = null)
        => MergeNamedDetailsForDisplayAsync(order, visibleCheckIds);
#if false // Another version's body (SetRestaurantCheckItemsAsync, SuspendedRestaurantItem, ReadSuspendedRestaurantItems exist nowhere); MergeNamedDetailsForDisplayAsync (Pos01Page.PaidRecovery.cs) holds the current one.
    async Task ReadRestaurantCheckItemsAsync(NamedOrderLink order, IReadOnlySet<Guid> visibleCheckIds = null)
    {
        if (Commercial && commercialGateway is not null)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await session.SetRestaurantCheckItemsAsync(
                order.Items.Select(item => new SuspendedRestaurantItem(item.Product, item.Quantity, item.KitchenRemark)));
            await session.SetRestaurantCheckAvailabilityAsync(await commercialGateway.ReadRestaurantCheckAvailabilityAsync(
                order.Items.Select(item => item.ProductCode).ToArray(), visibleCheckIds, timeout.Token));
            return;
        }
        using var sqliteTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        // The timeout bounds both the start of the background read and the read itself.
        var items = await Task.Run(() => store.ReadSuspendedRestaurantItems(order.Id, sqliteTimeout.Token), sqliteTimeout.Token);
        await session.SetRestaurantCheckItemsAsync(items.Select(item => new SuspendedRestaurantItem(item.Product, item.Quantity, item.KitchenRemark)));
        // Without a commercial connection, availability is cleared rather than left over from an
        // earlier check.
        await session.SetRestaurantCheckAvailabilityAsync((IReadOnlyDictionary<string, bool>)null);
    }
#endif

    /// <summary>Shows the open commercial register's summary and closes it with the counted cash.</summary>
    async Task ShowCommercialRegister()
    {
        if (editing || loading || pendingWrites != 0 || loadingProductList || store is null || session is null || commercialGateway is null) return;
        if (!await Authorize(PosOperation.PrintZReport)) return;
        editing = true;
        try
        {
            if (!await EnsureCommercialRegisterAsync(false)) return;
            var disk = store;
            var selected = await Task.Run(disk.ReadCommercialRegister)
                ?? throw new SaleConflictException("The register is missing.");
            var id = selected.Number.RegisterId;
            var format = await ReadCloseoutReceiptProfile();
            CommercialRegisterClose closed;
            if (selected.State is CommercialRegisterState.Open)
            {
                var report = await Task.Run(() => disk.ReadCommercialReport(id));
                var title = "X-OUT " + report.Register.Number.Closeout.ToString("00000000");
                await ShowDialogAsync(new PosTextReportPage(title,
                    FoxProCloseoutReport.Format(report, format, null, "X-OUT CLOSE REPORT", null, cashier.Id, true),
                    () => PrintCloseoutReport(report.Register.Number.TargetId, title,
                        FoxProCloseoutReport.Format(report, format, null, "X-OUT CLOSE REPORT", null, cashier.Id, false), format),
                    "Print receipt", false, null, null, "Continue"));
                var count = new NumericEntryDialog("Counted cash in the drawer · Enter 0 for an empty drawer", 0m,
                    PosNumericMode.Price, false, 0m, "Close Register", false, 9999999.99m, null, true);
                await ShowDialogAsync(count);
                decimal? counted = await count.Answer;
                if (counted is null) return;
                if (!await DisplayAlertAsync("Confirm register close", $"Expected ${N(report.ExpectedCash)}\n"
                    + $"Counted ${N(counted.Value)}\nOver / short ${N(counted.Value - report.ExpectedCash)}",
                    "Close register", "Cancel")) return;
                if (!await Authorize(PosOperation.CashOut)) return;
                var operation = Guid.NewGuid();
                // With a paired closeout queue the close is frozen for queued delivery; otherwise it
                // is frozen as deferred work for the local dispatchers.
                var queueClient = SyncProcessManager.CloseoutClient(commercialGateway.TargetId, stationNumber);
                if (queueClient is not null)
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    var names = await commercialGateway.ReadCloseoutDepartmentNamesAsync(report, timeout.Token);
                    closed = await Task.Run(() => disk.FreezeQueuedCommercialClose(operation, id, selected.Revision, cashier.Id,
                        counted.Value, queueClient.Peer.ClientId, names, true));
                }
                else closed = await Task.Run(() => disk.FreezeDeferredCommercialClose(operation, id, selected.Revision, cashier.Id, counted.Value));
            }
            else closed = await Task.Run(() => disk.ReadCommercialClose(id));
            var delivery = await Task.Run(() => disk.ReadCloseoutDelivery(closed.OperationId));
            if (delivery is not null) await Task.Run(() => disk.CompleteQueuedCloseLocally(id));
            else await Task.Run(() => disk.ReleaseDeferredCloseLocally(id));
            closed = await Task.Run(() => disk.ReadCommercialClose(id));
            if (delivery is not null) SyncProcessManager.Start(false);
            await ReloadAfterCommercialClose(closed.Number);
            await ShowClosedRegisterOutput(disk, closed, format, delivery is not null);
        }
        finally { editing = false; FocusCode(); }
    }
}
