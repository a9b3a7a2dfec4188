using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
using OblaRo.Wpf;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    private async Task SaveRestaurantLayoutAsync(string areaId, string revision, JsonElement value)
    {
        // The previous save error is cleared before anything can throw, so a stale message never
        // outlives a new attempt.
        restaurantLayoutSaveError = "";
        // Every route object crosses the bridge as unknown input; only configured areas are accepted.
        if (!restaurantAreas.Any(x => x.Id == areaId) || restaurantLayoutError.Length > 0)
            throw new InvalidOperationException("Reload Tables before saving its layout.");
        var area = JsonSerializer.Deserialize<RestaurantAreaLayout>(value, RestaurantLayoutJson)
            ?? throw new ArgumentException("Choose a valid table layout.");
        // The layout is checked before it is compared with the configured tables, so a malformed
        // layout is rejected first.
        ValidateRestaurantLayout(area);
        var expected = restaurantTables.Where(x => x.AreaId == areaId).ToDictionary(x => x.Id);
        // The submitted tables must match this area's configured tables exactly, with no table
        // added or missing, and each must keep its configured seat count. Because the id sets are
        // equal, the lookup into expected cannot miss.
        if (!expected.Keys.ToHashSet().SetEquals(area.Tables.Select(x => x.Id)) ||
            area.Tables.Any(x => expected[x.Id].Seats != x.Chairs.Length))
            throw new SaleConflictException("The tables or seats changed. Reload this area before saving.");
        var path = RestaurantLayoutPath;
        // Station files are tiny, but the read and atomic replace stay off the UI thread so a slow
        // terminal never blocks ordering and paint events.
        restaurantLayout = await Task.Run(() =>
        {
            var current = ReadRestaurantLayout(path);
            // The revision read from disk must equal the one the caller loaded. Any save in
            // between issues a fresh GUID revision, so an edit based on an older layout is
            // rejected instead of silently replacing newer work.
            if (current.Revision != revision)
                throw new SaleConflictException("The floor layout changed. Reload Tables before saving.");
            // Only the edited area is replaced; the other areas are copied from the file just
            // read, so a save never discards them.
            var areas = new Dictionary<string, RestaurantAreaLayout>(current.Areas) { [areaId] = area };
            // Every successful save issues a new random revision, even when the content is
            // unchanged, so each save invalidates any copy loaded before it.
            var document = new RestaurantLayoutDocument(1, Guid.NewGuid().ToString("N"), areas);
            // The temporary name gets its own GUID, so two saves on one station never share a
            // file, and CreateNew fails instead of overwriting an existing file.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(document);
                // The size limit is checked before anything is written, so an oversized plan
                // leaves the current file untouched.
                if (bytes.Length > 2000000)
                    throw new ArgumentException("The floor plan is too large. Remove unused objects before saving.");
                // The serializer already writes UTF-8. The destination is replaced only after the
                // complete document is flushed to disk to prevent partial reads.
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { output.Write(bytes); output.Flush(true); }
                // File.Replace swaps onto an existing destination. File.Move handles the first
                // save, when there is nothing to replace.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            return document;
        });
        restaurantNotice = "Floor layout saved for this station.";
    }

    private bool RestaurantPaymentVisible => Restaurant && restaurantView == "payment";
    private void ResetRestaurantPayment()
    {
        // With no split in place the ticket count starts at 2, the lowest value the minus key
        // allows.
        restaurantPaymentParts = session?.Current.Header.RestaurantSplit?.Parts ?? 2;
        restaurantPaymentSale = session?.Current.Header.SaleId ?? Guid.Empty;
        // Revision -1 stands for no session, so it never matches a real sale and any action is
        // refused until a reset picks up a live sale.
        restaurantPaymentRevision = session?.Current.Header.Revision ?? -1;
    }

    private bool CurrentRestaurantPayment()
    {
        if (!RestaurantPaymentVisible || session is null) return false;
        // The payment screen holds the sale id and revision it was built from. A mismatch means
        // the balance may have moved, so the state is reset and the action is refused.
        if (restaurantPaymentSale == session.Current.Header.SaleId &&
            restaurantPaymentRevision == session.Current.Header.Revision) return true;
        ResetRestaurantPayment();
        restaurantNotice = "The balance changed. Review the amount before continuing.";
        QueueSaleState();
        return false;
    }

    private decimal RestaurantPaymentAmount(TenderKind kind) =>
        Math.Abs(RestaurantSplitPayments.Due(session!.Current, kind));

    private object? CaptureRestaurantPayment()
    {
        if (!RestaurantPaymentVisible || session is null) return null;
        var sale = session.Current; var split = sale.Header.RestaurantSplit;
        var tickets = RestaurantSplitPayments.Tickets(sale);
        var selected = tickets.FirstOrDefault(x => x.Number == split?.Selected);
        var cashBalanced = DualPricing.Due(sale, TenderKind.Cash);
        var cardDue = DualPricing.Due(sale, TenderKind.Credit);
        var cash = RestaurantPaymentAmount(TenderKind.Cash);
        var card = RestaurantPaymentAmount(TenderKind.Credit);
        // A card approval can remain uncertain, so unpaid and uncertain are separate safety states.
        var unpaid = sale.Header.Status is "Open" or "Tendering";
        // Collection is allowed only on an open or tendering sale with no uncertain card result.
        // When the bill is split, the selected ticket must also exist, be unpaid and not be in
        // review.
        bool payable = unpaid && !RestaurantSplitPayments.HasUncertain(sale) && (split is null || (selected is not null && !selected.Paid && !selected.Review));
        string code(decimal x) => N(x, "0.00");
        return new {
            cash = N(cash, "0.00"),
            card = code(card),
            cardPosted = code(Math.Abs(cardDue)),
            tenderedCash = code(cash),
            tenderedCard = code(card),
            tenderedDiffers = cash != card,
            cashDisplay = cashBalanced < 0 ? "Refund due" : "Balance due",
            tenderedCaption = "Amount tendered",
            credit = Commercial && posInstallation?.PaymentVisibility.HideCredit != true,
            cashAction = payable && (catalog is null || Commercial) && cash > 0 && cashBalanced != 0,
            cardAction = payable && Commercial && posInstallation?.PaymentVisibility.HideCredit != true && card > 0 && cardDue != 0,
            createSplit = split is null && payable && cashBalanced >= restaurantPaymentParts / 100M && cardDue >= restaurantPaymentParts / 100M,
            clearSplit = split is not null && RestaurantSplitPayments.CanReset(sale),
            active = split is not null,
            parts = split?.Parts ?? restaurantPaymentParts,
            selected = split?.Selected ?? 0,
            tickets = tickets.Select(x => new {
                n = x.Number, cash = code(x.CashDue), card = code(x.CardDue), paid = code(x.PaidAmount), change = code(x.CashChange), method = x.Method, isPaid = x.Paid, x.Review,
                openCash = !x.Paid && x.PaidAmount > 0, different = x.CashDue != x.CardDue }).ToArray(),
            notice = RestaurantSplitPayments.HasUncertain(sale) ? "A card payment needs review. It is not marked Paid." :
                split is null ? "Choose a method, or select a ticket count and press Split." :
                selected?.Paid == true ? "Paid. Select another unpaid ticket." : "Select a ticket, then Cash or Card. Paid appears only after confirmation."
        };
    }

    private void RestaurantPaymentKey(string key)
    {
        // The ticket count can only change before a split exists; once tickets are created their
        // number is fixed.
        if (!CurrentRestaurantPayment() || session!.Current.Header.RestaurantSplit is not null) return;
        // The count stays between 2 and 99.
        if (key == "PartsMinus") restaurantPaymentParts = Math.Max(2, restaurantPaymentParts - 1);
        if (key == "PartsPlus") restaurantPaymentParts = Math.Min(99, restaurantPaymentParts + 1);
    }

    private async Task ConfigureRestaurantPaymentSplit(bool clear = false)
    {
        if (!CurrentRestaurantPayment()) return;
        // Zero parts clears the split. The notice set below says that existing payments are kept.
        await session!.ConfigureRestaurantPaymentSplitAsync(clear ? 0 : restaurantPaymentParts);
        ResetRestaurantPayment();
        restaurantNotice = clear ? "Payment tickets cleared. No payments were removed." : "Payment tickets ready. Select a ticket to pay.";
    }
    private async Task SelectRestaurantPaymentTicket(int ticket)
    {
        if (!CurrentRestaurantPayment()) return;
        await session!.SelectRestaurantPaymentTicketAsync(ticket);
        ResetRestaurantPayment();
    }

    private async Task SubmitRestaurantPayment(string method)
    {
        if (!CurrentRestaurantPayment() || session is null) return;
        var kind = method switch { "cash" => TenderKind.Cash, "card" => TenderKind.Credit, _ => throw new ArgumentException("Choose Cash or Card.") };
        if (posInstallation?.PaymentVisibility.Hidden(kind) ?? false) return;
        // While a card result is uncertain, no second collection is started for the same balance.
        if (RestaurantSplitPayments.HasUncertain(session.Current))
        { restaurantNotice = "Resolve the saved card payment before collecting again."; return; }
        var amount = RestaurantPaymentAmount(kind);
        // The portion is checked against the full amount due for the same tender before any money
        // is collected.
        TenderCheckout.ValidateAmount(kind, amount, DualPricing.Due(session.Current, kind));
        // The buffer is cleared first so typed digits are never added to the amount charged.
        buffer = ""; UpdateInput();
        // Card is charged for exactly the stated portion. Cash is entered instead as a whole
        // number of cents in the input buffer, so 12.34 becomes "1234".
        if (kind == TenderKind.Credit) await JalreraTender(kind, 0, amount);
        // Cash collects the exact stated portion by entering it into the input buffer.
        else { buffer = (amount * 100).ToString("0", CultureInfo.InvariantCulture); UpdateInput(); await PracticeCash(null, false, true); }
        // The payment state is reset after collection because the collected payment changes the
        // sale's revision.
        ResetRestaurantPayment(); await RefreshRestaurantChecksAsync();
    }

    private bool CanPreviewRestaurantGuestReceipt =>
        Restaurant && session?.Current.Header.Restaurant is not null &&
        session.Current.Header.Status is "Open" or "Tendering" &&
        session.Current.Lines.Any(x => x.Borrador == 0 && !x.ModifierRemovedByEdit);

    private async Task ShowRestaurantGuestReceipt(int? guest)
    {
        if (!CanPreviewRestaurantGuestReceipt || session is null) return;
        // Guest 0 is the host. A guest can only be printed if they have at least one line that is
        // not a draft and was not removed by an edit.
        if (guest is { } number && (number is < 0 or > 99 ||
            !session.Current.Lines.Any(x => x.RestaurantGuest == number && x.Borrador == 0 && !x.ModifierRemovedByEdit)))
            throw new SaleConflictException("This guest has no items to print.");
        var owner = session; var sale = owner.Current;
        // The current table name is preferred; the name saved on the sale is used when the table
        // is no longer configured.
        var table = restaurantTables.FirstOrDefault(x => x.Id == sale.Header.Restaurant!.TableId)?.Name ?? sale.Header.Restaurant!.TableName;
        var label = guest is { } seat ? seat == 0 ? "Host" : "Guest " + seat : "Order";
        // A check preview is formatted from the displayed ticket and does not disturb the payment selection.
        var report = RestaurantGuestReceipt.Format(sale, guest, table, CartDisplayLines,
            Enumerable.Range(0, 5).Select(TaxCaption).ToArray(),
            restaurantTree.Departments.Where(x => x.Id != 0).GroupBy(x => x.Id).ToDictionary(
                g => g.Key, g => g.First().Name));
        var target = commercialGateway?.TargetId;
        await ShowDialogAsync(new PosTextReportPage("Print receipt · " + label, report,
            Commercial && target is not null ? async () =>
            {
                // The receipt text was formatted from a fixed snapshot. Printing is refused if the
                // page became inactive, the session was replaced, or the sale or its revision
                // changed after the preview opened.
                if (!active || !ReferenceEquals(session, owner) ||
                    owner.Current.Header.SaleId != sale.Header.SaleId ||
                    owner.Current.Header.Revision != sale.Header.Revision)
                    throw new InvalidOperationException("This check changed. Close the receipt and open it again.");
                return await PrintRegisterText(target, label + " check", report);
            } : null, "Print receipt", false, null, null, "Close"));
    }

    private void RebuildShortcutPreviewAtReady()
    {
        // This runs at most once per page, and only in the late-render preview scenario.
        if (!layoutPreview || !salePresentationPreview || !previewRenderAtReady || previewRenderedAtReady) return;
        previewRenderedAtReady = true;
        // The checks record whether this render came before the first web paint and whether the
        // same browser and presentation survived it.
        previewReadyRenderBeforePaint = !saleWebPainted;
        var webView = saleWeb; var presentation = salePresentationId;
        var started = Stopwatch.GetTimestamp(); Render();
        previewReadyRenderDurationMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        previewReadyRenderRetainedWeb = ReferenceEquals(webView, saleWeb) && presentation == salePresentationId;
    }

    /// <summary>
    /// Isolated proof for <see cref="PosSaleShortcutLayout"/>. The controller is still the real
    /// MAUI page and the visible branch is the real WebView first-paint path, but the session and
    /// store are immutable in-memory objects outside the POS application tree.
    /// </summary>
    internal static async Task VerifySaleShortcutPreview(Window owner, string folder)
    {
        // Both preview flags are required, so this check can never run in a normal register
        // session.
        if (!Environment.GetCommandLineArgs().Contains("--product-list-preview") ||
            !Environment.GetCommandLineArgs().Contains("--sale-shortcut-layout-preview"))
            throw new InvalidOperationException("This check requires the isolated product preview route.");
#if WINDOWS
        var nativeWindow = owner.Handler?.PlatformView as global::Microsoft.UI.Xaml.Window
            ?? throw new InvalidOperationException("The isolated window is unavailable.");
#endif
        // The page, presenter and window size are captured so the finally block can restore the
        // window.
        var original = owner.Page;
#if WINDOWS
        var presenter = nativeWindow.AppWindow.Presenter.Kind; var size = nativeWindow.AppWindow.Size;
#endif
        var preferenceBefore = Preferences.Default.Get("pos-show-sale-shortcuts", true);
        var cases = new List<object>(); var checks = new List<object>(); bool passed = true;
        string stage = "initializing"; Pos01Page? page = null;
        var json = new JsonSerializerOptions { WriteIndented = true };
        void check(bool value, string id) { checks.Add(new { id, passed = value }); passed &= value; }
        Directory.CreateDirectory(folder);
        try
        {
            foreach (var fullscreen in new[] { false, true })
            {
#if WINDOWS
                nativeWindow.AppWindow.SetPresenter(fullscreen
                    ? global::Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen
                    : global::Microsoft.UI.Windowing.AppWindowPresenterKind.Overlapped);
                // Only the windowed case is resized, to a fixed 1024x768; full screen takes the
                // monitor size.
                if (!fullscreen) nativeWindow.AppWindow.Resize(new global::Windows.Graphics.SizeInt32(1024, 768));
#endif
                foreach (var scenario in new[] { (visible: true, late: false), (visible: false, late: false), (visible: false, late: true) })
                {
                    var visible = scenario.visible;
                    stage = (fullscreen ? "fullscreen" : "1024x768") + (scenario.late ? "-hidden-rebuild-before-paint" : visible ? "-visible-start" : "-hidden-start");
                    var baseline = SaleSnapshot.Create(1, 1, new TaxRates(6M, 4M, 0M, 0M, 0M));
                    var snapshot = baseline with
                    {
                        Header = baseline.Header with { ValueFeeC = 3.5M },
                        Lines = Enumerable.Range(1, 24).Select(i => new DetailLine { LineId = Guid.NewGuid(), Noline = i, Nparent = i, Id = i, Barcode = "SYNTHETIC" + i,
                            Descrip = "SYNTHETIC ITEM " + i, Cant = 1, Qty = 1, Totitem = 1, Price = 1, Vprice = 1, Priceext = 1, Nosaver = 1 }).ToArray()
                    };
                    page = new Pos01Page(new CashierIdentity(1, "SYNTHETIC", 0), 1, "shortcut-layout-only", () => { }, null, null, null)
                    {
                        layoutPreview = true, salePresentationPreview = true,
                        previewSaleShortcuts = visible, previewRenderAtReady = scenario.late, editing = true, IsEnabled = false,
                        session = new CartSession(new Pos01Page.ShortcutPreviewStore(snapshot), snapshot),
                        selectedLine = 24,
                        menuItems = Enumerable.Range(1, 24).Select(i => new PosMenu(i, "SYNTHETIC CATEGORY " + i, "", 0, i % 8, 0, false, "", 0, false)).ToArray(),
                    };
                    var current = page;
                    owner.Page = current;
                    var mount = Stopwatch.StartNew();
                    while ((current.Width <= 0 || current.Height <= 0) && mount.ElapsedMilliseconds < 2500) await Task.Delay(25);
                    if (current.root!.Children.Count < 3) current.Render();
                    current.UnbindKeyboard();
                    var first = await ObserveShortcutPreview(current, stage, 9200);
                    cases.Add(first);
                    check(first.Painted && first.Measured && !first.Fallback, stage + ": actual web ready/painted with authoritative measured layout");
                    // This shortcut proof is independently reproducible and deliberately does not
                    // ask an operator to restart or log back into the register.
                    check(current.showSaleShortcuts == visible, stage + ": in-memory startup visibility applied");
                    if (scenario.late) check(current.previewRenderedAtReady && current.previewReadyRenderBeforePaint && current.previewReadyRenderRetainedWeb,
                        stage + ": ready callback replaced fallback before first paint and retained the browser");
                    check(current.store is null && current.catalog is null && current.commercialGateway is null && current.serialDevices is null && current.weightTimer is null && current.activityTimer is null,
                        stage + ": no sale database, catalog, devices or activity timer opened");
                    if (first.Painted && !first.Fallback)
                    {
                        var retainedRoot = current.root; var retainedMenu = current.categoryPanel;
                        var retainedWeb = current.saleWeb; var retainedSession = current.session;
                        var presentation = current.salePresentationId;
                        foreach (var next in new[] { !visible, visible })
                        {
                            current.previewSaleShortcuts = next;
                            // Visibility is toggled to the opposite value and then back. Each pass
                            // must repaint without rebuilding the root, menus, browser or session.
                            current.showSaleShortcuts = next;
                            current.saleShortcutLayout?.SetVisible(next);
                            current.RefreshCartQuickActions(); current.QueueSaleState();
                            var observed = await ObserveShortcutPreview(current, stage + (next ? "-show" : "-hide"), 2000);
                            cases.Add(observed);
                            check(observed.Painted && observed.Measured && !observed.Fallback, observed.Stage + ": completed native layout remains painted");
                            check(ReferenceEquals(retainedRoot, current.root) && ReferenceEquals(retainedMenu, current.categoryPanel) &&
                                ReferenceEquals(retainedWeb, current.saleWeb) && ReferenceEquals(retainedSession, current.session) &&
                                presentation == current.salePresentationId, observed.Stage + ": same root, menus, browser, presentation and session retained");
                        }
                        current.Render(); current.UnbindKeyboard();
                        var second = await ObserveShortcutPreview(current, stage + "-second-render", 2500);
                        cases.Add(second);
                        check(second.Painted && second.Measured && !second.Fallback && ReferenceEquals(retainedWeb, current.saleWeb) && presentation == current.salePresentationId,
                            second.Stage + ": second Render retains the same prepared browser");
                    }
                    check(ReferenceEquals(snapshot, current.session?.Current), stage + ": synthetic sale remained unchanged");
                    // Each scenario tears its page down and restores the original page, so the
                    // next scenario starts from a fresh page.
                    current.active = false; current.UnbindKeyboard(); current.StopReactSale(); current.saleShortcutLayout?.Dispose(); owner.Page = original; page = null;
                    await Task.Delay(80);
                    // Progress is rewritten after each scenario, so a crash still leaves the last
                    // completed stage on disk.
                    await File.WriteAllTextAsync(Path.Combine(folder, "progress.json"), JsonSerializer.Serialize(new { stage, passed, cases, checks }, json));
                }
            }
            // Toggling visibility only affects in-memory fields, so the saved preference must be
            // the same as before the run.
            check(Preferences.Default.Get("pos-show-sale-shortcuts", true) == preferenceBefore, "The persisted shortcut preference is unchanged");
            await File.WriteAllTextAsync(Path.Combine(folder, "results.json"), JsonSerializer.Serialize(new {
                passed, cases, checks, startedPosProcesses = false, openedSaleDatabase = false,
                productionData = "Synthetic read-only in-memory ISaleStore; Commit rejects any write",
                runtime = "Real native Render, CaptureSaleLayout and bundled WebView first paint; two monitor/window sizes and fresh page re-entry",
                skippedConcerns = "No employee authentication, register queries, payment/device calls or touch-gesture automation; disabled input is deliberate" }, json));
        }
        catch (Exception exception)
        {
            // Only the exception's type name is recorded, with the stage and results so far. The
            // exception is then rethrown.
            await File.WriteAllTextAsync(Path.Combine(folder, "error.json"), JsonSerializer.Serialize(new { passed = false, stage, exception = exception.GetType().Name, cases, checks }, json));
            throw;
        }
        finally
        {
            if (page is not null) { page.active = false; page.UnbindKeyboard(); page.StopReactSale(); page.saleShortcutLayout?.Dispose(); }
            owner.Page = original;
#if WINDOWS
            nativeWindow.AppWindow.SetPresenter(presenter);
            // The saved size is only restored for an overlapped window; a full-screen window keeps
            // the monitor size.
            if (presenter == global::Microsoft.UI.Windowing.AppWindowPresenterKind.Overlapped) nativeWindow.AppWindow.Resize(size);
#endif
        }
    }
}
