/*
 * Sends sale receipts, card slips, register closeouts, cash-movement slips and ticket copies to
 * the station's receipt printer, and also prepares the Main payment panels and loads the product
 * list. Sale receipts and closeouts are guarded by a durable claim in the SQLite store: an attempt
 * is claimed first, and the printer's acknowledgement is recorded afterwards. A claim that was
 * never confirmed is logged for review and is not sent again. The product-list code shares the
 * active flag, the installation reference and the metadata revision with the session setup and
 * logout code, so results from a previous session or request can be dropped.
 */
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Wpf;
using OblaRo.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using System.Diagnostics;
using System.IO;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Keeps one blank cash panel and one blank custom-tender panel built ahead of time, keyed to a
    /// tuple of appearance settings. Tuples compare element by element, so toggling
    /// "design-soft-buttons" makes the tuple differ, and both panels are released and rebuilt. When
    /// the tuple matches and both panels exist, nothing is rebuilt.
    /// </summary>
    private void PrepareMainPaymentControlsCore()
    {
        if (Kiosk || layoutPreview) return;
        var style = (AppAppearance.Current, AppAppearance.FlatColors,
            Preferences.Default.Get("design-soft-buttons", true),
            Preferences.Default.Get("pos-center-light", AppAppearance.Current.LoginColors),
            Preferences.Default.Get("pos-login-buttons", false));
        if (preparedPaymentStyle is { } prepared && prepared.Equals(style)
            && preparedCash is not null && preparedManualTender is not null) return;
        // While a modal is open, the current panels are left in place, so a panel that may be on
        // screen is not released.
        if (IsModalOpen) return;
        // The old panels are released before their references are cleared, because
        // ForgetPreparedPayments only drops the references.
        if (preparedCash is not null) ReleasePreparedMainPanel(preparedCash);
        if (preparedManualTender is not null) ReleasePreparedMainPanel(preparedManualTender);
        ForgetPreparedPayments();
        var stopwatch = Stopwatch.GetTimestamp();
        // Both panels are built with a zero amount due; PreparePayment fills in the real values
        // when a payment starts.
        preparedCash = new PaymentEntryDialog(TenderKind.Cash, decimal.Zero, cashPanel: true);
        preparedCash.PrepareBlankMainPanel();
        PrepareMainPanel(preparedCash);
        preparedManualTender = new PaymentEntryDialog(TenderKind.Custom, decimal.Zero,
            embeddedPanel: true);
        preparedManualTender.PrepareBlankMainPanel();
        PrepareMainPanel(preparedManualTender);
        // The style is stored only after both panels exist. If construction throws, the style
        // stays null and the next call builds the panels again.
        preparedPaymentStyle = style;
        UiDiagnostics.Record("Empty Main payment controls prepared",
            durationMs: Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds);
    }

    private void ForgetPreparedPayments()
    {
        preparedCash = preparedManualTender = null;
        preparedPaymentStyle = null;
    }

    private PaymentEntryDialog PreparePaymentEntry(TenderKind kind, decimal due, string? initialDigits = null,
        bool practice = false, string? caption = null, decimal? maximumAmount = null, bool cashMovement = false,
        SaleSnapshot? sale = null, decimal? fixedAmount = null, bool externalCard = false,
        bool cashPanel = false, bool embeddedPanel = false)
    {
        // Kiosk mode, layout preview and dialogs that are neither cash nor embedded panels always
        // get a newly constructed dialog.
        if (Kiosk || layoutPreview || !(cashPanel || embeddedPanel)) return new(kind, due, initialDigits, practice,
            caption, maximumAmount, cashMovement, sale, fixedAmount, externalCard,
            cashPanel: cashPanel, embeddedPanel: embeddedPanel);
        PrepareMainPaymentControls();
        // Cash goes to the cash panel unless externalCard is set. For example, TenderKind.Cash
        // with externalCard true uses the manual-tender panel.
        var prepared = kind == TenderKind.Cash && !externalCard ? preparedCash : preparedManualTender;
        // If no prepared panel is available (for example while a modal blocked preparation), a
        // fresh dialog is built instead.
        if (prepared is null) return new(kind, due, initialDigits, practice, caption, maximumAmount,
            cashMovement, sale, fixedAmount, externalCard, cashPanel: cashPanel, embeddedPanel: embeddedPanel);
        // If loading the payment values fails, the shared panel is notified as closed before the
        // exception is rethrown.
        try { prepared.PreparePayment(kind, due, initialDigits, practice, caption, maximumAmount, cashMovement,
            sale, fixedAmount, externalCard); }
        catch { prepared.NotifyClosed(); throw; }
        return prepared;
    }

    private void ShowPrinterNotice(string message)
    {
        // Runs on the main thread. If the page is no longer active by then, it does nothing.
        // Otherwise it sets the notice, refreshes the hint and updates station health slot 2.
        MainThread.BeginInvokeOnMainThread(() => { if (!active) return; printerNotice = message; RefreshStatusHint();
            QueueSaleState(); SetStationHealth(2, new StationHealth("Print error", message, StationHealthTone.Good)); });
    }

    private Task ShowPrinterErrorPreview(CommercialSalePosting posting, string error,
        IReadOnlyList<ReceiptDocument>? documents = null, bool kitchen = false,
        KitchenRoute route = KitchenRoute.First)
    {
        // Only posts a notice. When kitchen is true, the route caption replaces "Printer error" as
        // the prefix, and the receipt invoice is named either way.
        ShowPrinterNotice((kitchen ? KitchenRoutes.Caption(route) : "Printer error") + " · Receipt " +
            posting.Receipt.Invoice + " saved · Check printer; reprint from Ticket.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns "Completed", "Review", "Pending" or the outcome from PaidSaleDiagnostics. The steps
    /// run in order: check prior output, plan, claim in the store, send, and confirm the device
    /// job. A claim left in the Started state is never sent a second time. outputStore, when given,
    /// replaces the page's store for every read and write.
    /// </summary>
    private async Task<string?> OutputConfirmedReceipt(CommercialSalePosting posting, bool background = false,
        SqliteSaleStore? outputStore = null)
    {
        var disk = outputStore ?? store;
        var claimed = false;
        try
        {
            var prior = await Task.Run(() => disk.ReadReceiptOutput(posting.SaleId));
            // Any state other than Started counts as finished. Started means a claim exists
            // without an acknowledgement, so it is logged for review. If the log write fails,
            // "Pending" is returned.
            if (prior is not null) return prior.State != ReceiptOutputState.Started ? "Completed" :
                    RecordPaidSaleEvent(posting, "Receipt output confirmation",
                        new InvalidOperationException("A prior output attempt has no durable device acknowledgement; it was not sent again."), "Review", disk) ? "Review" : "Pending";
            var documents = await Task.Run(() => disk.ReadReceiptDocuments(posting.SaleId));
            // One 20-second token covers every gateway read and the printer send below.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var policy = await commercialGateway.ReadReceiptOutputPolicyAsync(timeout.Token);
            bool itemPaper = !policy.NoPrinter;
            // When the policy asks about paper, the item receipt is dropped even if a printer is
            // configured.
            if (policy.AskForPaper(posting.Sale))
            {
                itemPaper = false;
            }
            bool cashDrawer = policy.OpenDrawer(posting.Sale);
            // Card slips for removed entries are excluded. The remaining slips print unless the
            // gateway reports card receipts as suppressed.
            var cardDocuments = documents.Where(x => x.Kind == ReceiptDocumentKind.Card && !x.EntryRemoved)
                .ToArray();
            bool cardPaper = cardDocuments.Length > 0;
            if (cardPaper)
            {
                cardPaper = !await commercialGateway.ReadCardReceiptSuppressedAsync(timeout.Token);
            }
            bool paper = itemPaper || cardPaper;
            ReceiptDevice? device = null;
            byte[]? paperBytes = null;
            // The device is looked up only when paper or the drawer will be used; otherwise the
            // plan receives a null device.
            if (paper || cashDrawer) device = await commercialGateway.ReadReceiptDeviceAsync(stationNumber, timeout.Token);
            bool queued = await Task.Run(() => disk.IsCommercialSaleQueued(posting.SaleId) ||
                disk.HasDeferredReceipt(posting.SaleId));
            bool deferred = await Task.Run(() => disk.HasDeferredDetails(posting.SaleId));
            // A drawer output already recorded for this sale stops the drawer from opening again.
            // Any paper is still planned.
            if (await Task.Run(() => disk.ReadReceiptOutput(posting.SaleId, ReceiptOutputChannel.CashDrawer)) is not null)
                cashDrawer = false;
            if (paper)
            {
                var brand = await commercialGateway.ReadReceiptBrandingAsync(timeout.Token);
                var logo = await ReadReceiptLogo(device!, timeout.Token);
                // The bytes are built off the UI thread: the sale receipt comes first, then each
                // card slip in order, as one byte stream. Single throws unless exactly one Sale
                // document exists, and that exception reaches the catch below.
                paperBytes = await Task.Run(() =>
                {
                    var bytes = new List<byte>();
                    if (itemPaper)
                        bytes.AddRange(FoxProReceiptPaper.Build(
                            documents.Single(x => x.Kind == ReceiptDocumentKind.Sale), brand, device!, logo));
                    if (cardPaper)
                        foreach (var card in cardDocuments)
                            bytes.AddRange(FoxProReceiptPaper.Build(card, brand, device!, logo));
                    return bytes.ToArray();
                });
            }
            var plan = ReceiptOutputs.Create(posting, device,
                paper, cashDrawer, paperBytes, queued, deferred);
            // A false result means another attempt already holds the claim, so its stored state
            // decides the result instead of sending again.
            if (!await Task.Run(() => disk.TryBeginReceiptOutput(plan)))
            {
                var existing = await Task.Run(() => disk.ReadReceiptOutput(posting.SaleId)) ??
                    throw new InvalidOperationException("The receipt output claim could not be verified.");
                return existing.State != ReceiptOutputState.Started ? "Completed" :
                        RecordPaidSaleEvent(posting, "Receipt output claim",
                            new InvalidOperationException("An existing output claim remains unconfirmed; no additional command was sent."), "Review", disk) ? "Review" : "Pending";
            }
            // An empty plan has nothing to send and finishes without sending to the device.
            if (plan.Bytes.Length == 0) return "Completed";
            // Set just before the send, so failures in the steps above are reported to
            // OutputOutcome as unclaimed.
            claimed = true;
            // WaitAsync with the same token makes the await end when the 20 seconds run out, even
            // if the send itself does not stop.
            var job = await RawReceiptDevice.SendAsync(plan.Device!, $"OblaRo {plan.Invoice}", plan.Bytes,
                timeout.Token).WaitAsync(timeout.Token);
            await Task.Run(() => disk.ConfirmReceiptOutput(plan, job));
            return "Completed";
        }
        catch (Exception error)
        {
            // The outcome depends on whether the claim was taken. If the event cannot be recorded,
            // the caller gets "Pending".
            var outcome = PaidSaleDiagnostics.OutputOutcome(error, claimed);
            if (!RecordPaidSaleEvent(posting, "Receipt printer or drawer", error, outcome, disk)) return "Pending";
            return outcome;
        }
    }

    /// <summary>
    /// Prints a marked copy with empty branding and no logo. No claim or store record is made, so
    /// each call prints again.
    /// </summary>
    private async Task<string> PrintOriginalTicket(string number, string report)
    {
        if (commercialGateway is null) throw new InvalidOperationException("A station printer connection is required.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var device = await commercialGateway.ReadReceiptDeviceAsync(stationNumber, timeout.Token);
        var bytes = ReceiptPaper.Build("COPY · BackOffice ticket " + number + "\n\n" + report,
            new ReceiptBranding(string.Empty, string.Empty, string.Empty, []), device, 41);
        uint ack = await RawReceiptDevice.SendAsync(device, "OblaRo original ticket " + number, bytes,
            timeout.Token).WaitAsync(timeout.Token);
        return "Copy sent to the station's printer · " + RawReceiptDevice.Acknowledgement(device, ack);
    }

    private async Task<string> PrintRegisterText(string target, string title, string report)
    {
        // Refuses the print when the gateway is missing or its TargetId differs from the receipt's
        // target.
        if (commercialGateway is null || commercialGateway.TargetId != target)
            throw new InvalidOperationException("This receipt belongs to a different store connection.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var device = await commercialGateway.ReadReceiptDeviceAsync(stationNumber, timeout.Token);
        var branding = await commercialGateway.ReadReceiptBrandingAsync(timeout.Token);
        var logo = await ReadReceiptLogo(device, timeout.Token);
        var bytes = ReceiptPaper.Build(report, branding, device, 41, logo);
        uint ack = await RawReceiptDevice.SendAsync(device, "OblaRo " + title, bytes,
            timeout.Token).WaitAsync(timeout.Token);
        return "Receipt sent to the station's printer · " + RawReceiptDevice.Acknowledgement(device, ack);
    }

    /// <summary>
    /// Prints the Z-OUT report at most once per close operation, through a claim keyed by register
    /// and operation id. A second call gets the "already attempted" notice.
    /// </summary>
    private async Task<(bool Printed, string Notice)> OutputCommercialCloseOnce(SqliteSaleStore disk,
        CommercialRegisterClose close, ReceiptFormatProfile profile)
    {
        var claimed = false;
        try
        {
            claimed = await Task.Run(() => disk.TryBeginCommercialCloseOutput(close.Report.Register.Number.RegisterId, close.OperationId));
            if (!claimed) return (false, "Automatic output was already attempted. Use Print report if another copy is needed, or Exit to login.");
            var body = FoxProCloseoutReport.Format(close.Report, profile, close, "Z-OUT CLOSE REPORT", cashier: close.ClosedBy);
            var notice = await PrintCloseoutReport(close.Report.Register.Number.TargetId, "Z-OUT " + close.Number, body, profile);
            await Task.Run(() => disk.CompleteCommercialCloseOutput(close.OperationId, true, notice));
            return (true, notice);
        }
        catch (Exception)
        {
            // A failure after the claim records a failed completion. Errors from that write are
            // swallowed so the cashier still gets the notice. If the claim itself throws, nothing
            // is recorded.
            if (claimed) try { await Task.Run(() => disk.CompleteCommercialCloseOutput(close.OperationId, false,
                "Z-OUT saved. Printer confirmation unavailable; check the printer and reprint from Register Report.")); }
                catch (Exception) { }
            return (false, "Z-OUT saved. Printer confirmation unavailable; check the printer and reprint from Register Report. Exit to login remains available.");
        }
    }

    private async Task<string> PrintCloseoutReport(string target, string title, string body, ReceiptFormatProfile profile)
    {
        // Applies the same target check as PrintRegisterText before any device read.
        if (commercialGateway is null || commercialGateway.TargetId != target)
            throw new InvalidOperationException("This report belongs to a different store connection.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var device = await commercialGateway.ReadReceiptDeviceAsync(stationNumber, timeout.Token);
        var logo = await ReadReceiptLogo(device, timeout.Token);
        var bytes = FoxProCloseoutPaper.Build(body, profile, device, logo);
        uint ack = await RawReceiptDevice.SendAsync(device, "OblaRo " + title, bytes,
            timeout.Token).WaitAsync(timeout.Token);
        return "Report sent to the station printer · " + RawReceiptDevice.Acknowledgement(device, ack);
    }

    /// <summary>
    /// The drawer command goes before the slip text in the byte stream. Every device read and all
    /// formatting happen before the claim runs, so a failure there leaves the movement unclaimed.
    /// If the claim returns false, nothing is sent and no status is shown.
    /// </summary>
    private async Task PrintCashMovementOnce(string title, string report, Func<bool> claim)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var device = await commercialGateway.ReadReceiptDeviceAsync(stationNumber, timeout.Token);
        var branding = await commercialGateway.ReadReceiptBrandingAsync(timeout.Token);
        var logo = await ReadReceiptLogo(device, timeout.Token);
        var receipt = ReceiptPaper.Build(report, branding, device, 41, logo);
        var bytes = ReceiptDeviceCommands.Drawer(device).Concat(receipt).ToArray();
        if (!await Task.Run(claim)) return;
        uint ack = await RawReceiptDevice.SendAsync(device, "OblaRo " + title, bytes, timeout.Token).WaitAsync(timeout.Token);
        Status(title + " recorded · " + RawReceiptDevice.Acknowledgement(device, ack), false);
    }

    // The deployment path is <install>\logopos.tmb.
    private async Task<byte[]?> ReadReceiptLogo(ReceiptDevice device, CancellationToken cancellation)
    {
        // No logo unless the device has logo printing enabled, the logo comes first, and an
        // installation directory is known.
        if (!device.LogoEnabled || !device.LogoFirst || installationDirectory is null) return null;
        var path = Path.Combine(installationDirectory, "logopos.tmb");
        try
        {
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 16 * 1024, FileOptions.Asynchronous);
            // An empty file or one over 1 MiB throws InvalidDataException. That exception is not
            // caught here, so it reaches the caller; for a sale receipt this means the output
            // catch.
            if (file.Length > 1024 * 1024 || file.Length == 0)
                throw new InvalidDataException("The receipt logo file has an invalid size.");
            var data = new byte[checked((int)file.Length)];
            await file.ReadExactlyAsync(data, cancellation);
            return data;
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Local product images are used only while the session is active and the sale web view is not
    /// painted; otherwise the root is cleared with null.
    /// </summary>
    private void ConfigureProductListImages() =>
        productListPanel?.SetLocalImageRoot(active && !saleWebPainted ? posInstallation?.ImageRoot : null);

    /// <summary>
    /// Guards against re-entry with loadingProductList. A Firebird catalog reads one page window
    /// using a filter. Other catalogs read the whole item list under a 15-second timeout.
    /// </summary>
    private async Task OpenProductList(int id, bool preservePosition = false,
        PosProductListSource? listSource = null, PosMenu? alaCarteEntry = null)
    {
        if (catalog is null || posInstallation is null || loadingProductList) return;
        if (InitialProductPreparationFailed(id, listSource)) { StatusError("Product list unavailable for this session."); return; }
        CancelProductPrefetch();
        var source = catalog;
        var installation = posInstallation;
        loadingProductList = true;
        var startedAt = Stopwatch.GetTimestamp();
        Status("Loading products…", false);
        QueueSaleState();
        UiDiagnostics.Record("Product list requested");
        try
        {
            // The position is kept only for the same menu id and list source. For example,
            // preservePosition on a different id loads page 0 with an empty filter.
            bool keepPosition = preservePosition && productMenuId == id && productListSource == listSource;
            if (source is FirebirdPosCatalog firebird)
            {
                var filter = keepPosition ? productListState.Filter : "";
                var page = keepPosition ? productListState.Page : 0;
                ProductListWindowResult? metadata;
                // Records prepared before Main are reused only when no position is being kept.
                if (!preservePosition && TryPreparedProductRecords(id, listSource, page, filter, out var prepared))
                {
                    metadata = prepared!;
                    UiDiagnostics.Record("Product list reused prepared records", metadata.Items.Count);
                }
                else
                {
                    metadata = await ReadProductMetadataAsync(id, listSource, page, filter);
                }
                // Drops the result if the session ended or the installation was replaced while the
                // read was running.
                if (!active || !ReferenceEquals(posInstallation, installation)) return;
                // An à la carte entry can refuse the switch, and then the list is left unchanged.
                if (alaCarteEntry is not null && !alaCarte.EnterProducts(alaCarteEntry)) return;
                productListState.ApplyWindow(metadata);
                // Stores the opened list under a key tied to the storage path.
                Preferences.Default.Set(LastProductListPreference, ProductMetadataKey(id, listSource));
            }
            else
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var items = await ProductListLoading.ReadAsync(token => listSource is null
                    ? source.MenuItemsAsync(id, installation.SectionTouch, token)
                    : (source as IPosProductListCatalog)?.MenuItemsAsync(listSource, token) ??
                        throw new InvalidOperationException("This product list is unavailable in the current catalog."),
                    timeout.Token);
                if (!active || !ReferenceEquals(posInstallation, installation)) return;
                if (alaCarteEntry is not null && !alaCarte.EnterProducts(alaCarteEntry)) return;
                // Refresh keeps the current page, while Load starts the list over.
                if (keepPosition) productListState.Refresh(items); else productListState.Load(items);
            }
            UiDiagnostics.Record("Product list metadata ready", null, Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds);
            productMenuId = id;
            productListSource = listSource;
            // The caches are reset only after the list loads. A new image dictionary instance is
            // handed to the panel rather than clearing the shared one.
            changedProductSections.Remove(id);
            productMenuCache.Clear();
            productImageCache.Clear();
            productImages = new Dictionary<string, string>();
            productListPanel?.SetImages(productImages);
            ConfigureProductListImages();
            productListOpen = true;
            UpdateProductListVisibility();
            Status("Product List · Find a product by name · 16 items per page", false);
            UiDiagnostics.Record("Product list presented", productListState.Page + 1,
                Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds);
        }
        catch (OperationCanceledException)
        {
            if (active) StatusError("Product List timed out · Choose the section again");
        }
        finally { loadingProductList = false; QueueSaleState(); FocusCode(); }
    }

    /// <summary>
    /// Runs before the Main page is active. Loading station settings is bounded by the caller's
    /// token plus 30 seconds. On any failure, metadata requests are stopped and the exception is
    /// rethrown.
    /// </summary>
    internal async Task PrepareBeforeMainAsync(CancellationToken cancellation)
    {
        if (active || started || preparingSaleEntry) throw new InvalidOperationException("Sale preparation is already active.");
        preparingSaleEntry = true;
        try
        {
            ReportSalePreparation(SalePreparationStage.Station);
            if (catalog is not null)
            {
                using var settingsTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                settingsTimeout.CancelAfter(TimeSpan.FromSeconds(30));
                posInstallation = await ProductListLoading.ReadAsync(token => catalog.LoadAsync(stationNumber, token),
                    settingsTimeout.Token).WaitAsync(settingsTimeout.Token);
            }
            // Cancellation is checked between stages, so a cancelled preparation never sets
            // saleEntryPrepared.
            cancellation.ThrowIfCancellationRequested();
            await PrepareInitialProductRecordsAsync(cancellation);
            cancellation.ThrowIfCancellationRequested();
            saleEntryPrepared = true;
            UiDiagnostics.Record("Sale preparation finished before Main");
        }
        catch { StopProductMetadataRequests(); throw; }
        finally { preparingSaleEntry = false; }
    }

    private void ReleaseProductListSession()
    {
        // The page is marked inactive first, so pending main-thread notices and product reads see
        // it and stop.
        active = false;
        StopProductMetadataRequests();
        productMetadataLifetime?.Dispose();
        productMetadataLifetime = null;
        preparedProductRecords = null;
        unavailableInitialProductKey = null;
        ResetProductPrefetch();
        saleEntryPrepared = false;
        productListOpen = false;
        productListState.Load([]);
        productMenuCache.Clear(); productImageCache.Clear();
        productImages = new Dictionary<string, string>();
        productListPanel?.SetOpen(false);
        productListPanel?.SetImages(productImages);
        saleProductPhotos.Clear();
        UiDiagnostics.Record("Logout released product records and photos");
    }

    private static bool IsProduceList(PosMenu menu)
    {
        // Splitting with a null separator splits on whitespace. For example, "  Produce   List "
        // becomes "Produce List" and matches, ignoring case.
        var name = string.Join(" ", menu.Name.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        return name.Equals("PRODUCE LIST", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("PRODUCE", StringComparison.OrdinalIgnoreCase);
    }

    private string LastProductListPreference { get {
        // The SHA-256 hash of the upper-cased storage path, cut to 20 hex characters, gives each
        // storage location its own preference key.
        var path = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(storagePath.ToUpperInvariant())));
        return "product-list-start-" + path[..20];
    } }

    /// <summary>
    /// Related section ids are sorted so the same set gives the same key in any order. For example,
    /// kind 2, id 5, related 7 and ids {9,3} give "source:2:5:7:3,9". A menu gives a key such as
    /// "menu:12:section:False".
    /// </summary>
    private string ProductMetadataKey(int id, PosProductListSource? source) => source is null
        ? $"menu:{id}:section:{posInstallation?.SectionTouch == true}"
        : $"source:{(int)source.Kind}:{source.Id}:{source.RelatedSectionId}:{string.Join(",", source.RelatedSectionIds.Order())}";

    private void StopProductMetadataRequests()
    {
        // A newer command or logout invalidates every queued row/total read from the previous request.
        CancelProductPrefetch();
        productMetadataRevision++;
        productMetadataRequest?.Cancel();
        productMetadataLifetime?.Cancel();
        // Clearing the flag lets a new OpenProductList run instead of being blocked by the
        // cancelled one.
        loadingProductList = false;
    }
}
