/*
 * Handles several cashier actions on a point-of-sale page: the instant-game inventory, choosing or
 * maintaining a loyalty member, editing a cart line's modifiers, loading modifier catalogs in the
 * background for the cart, and sending kitchen tickets for saved orders. Most entry points return
 * early while editing, loading, a product list load or pending writes are in progress. They set
 * the editing flag for their whole run, then clear it and refocus code entry in a finally block.
 * Member and terminal address changes are not sent directly: QueueStationMaintenance records them
 * in the local store and starts the sync process. Background catalog reads are tied to one cart
 * session and one sale through the cancellation source held in cartTrackRead, so a sale change or
 * ReleaseCartTracks stops them.
 */
using OblaRo.Core;
using OblaRo.Wpf;
using OblaRo.Storage;
using OblaRo.Sync;
using OblaRo.Connection;
using Microsoft.Maui.Controls;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage {
    /// <summary>
    /// The preview page ignores input, so it can be shown without taking touches.
    /// </summary>
    private static MainPage NewLoginReturnPreview() => new(designPreview: true) { InputTransparent = true };

    /// <summary>
    /// Reads a non-public instance field of MainPage by name through reflection. A field holding
    /// null gives null, but a name that matches no field throws, because of the null-forgiving
    /// operator.
    /// </summary>
    private static IDispatcherTimer? ReadLoginPreviewTimer(MainPage page, string name)
        => (IDispatcherTimer?)typeof(MainPage)
            .GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(page);

    /// <summary>
    /// Tracks the page under the given kind, and its platform handler under the same kind with a
    /// "-handler" suffix; a page with no handler yet is tracked alone.
    /// </summary>
    private static void TrackLoginReturnPage(
        Page page, LoginReturnProbe probe, string kind, int cycle) {
        probe.Track(page, kind, cycle);
        var handler = page.Handler;
        if (handler is not null)
            probe.Track(handler, kind + "-handler", cycle);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RetireFinalLogin(
        Window owner, Page original, LoginReturnProbe probe) {
        // Only a MainPage on the window is tracked, together with whichever of its two timers are
        // set, all under cycle 11. The window's page is restored to the original in every case.
        if (owner.Page is MainPage login) {
            TrackLoginReturnPage(login, probe, "retired-login", 11);
            var clock = ReadLoginPreviewTimer(login, "clockTimer");
            if (clock is not null) probe.Track(clock, "retired-login-clock", 11);
            var animation = ReadLoginPreviewTimer(login, "animationTimer");
            if (animation is not null) probe.Track(animation, "retired-login-animation", 11);
        }
        owner.Page = original;
    }

    /// <summary>
    /// Opens the instant-games dialog for this station and cashier, and only for a commercial
    /// station with no other work in progress.
    /// </summary>
    private async Task ShowLottery() {
        if (editing || loading || loadingProductList || pendingWrites != 0 || !Commercial) return;
        editing = true;
        try {
            SqliteLotteryStore? lottery;
            LotteryBatch batch;
            try {
                // The lottery database sits beside the main storage file, one per target: a
                // storage file in folder D with target id 7 gives D/lottery-7.sqlite.
                var path = Path.Combine(Path.GetDirectoryName(storagePath)!,
                    "lottery-" + commercialGateway.TargetId + ".sqlite");
                // Opening the store and the batch runs on the thread pool, so disk work stays off
                // the UI thread.
                lottery = await Task.Run(() => new SqliteLotteryStore(path));
                batch = await Task.Run(() => lottery.OpenBatch(stationNumber, cashier.Id));
                // A saved batch that belongs to another cashier is not resumed here. That
                // cashier's number is padded to three digits, so 5 shows as 005.
                if (batch.Cashier != cashier.Id) {
                    await Message("Saved ticket session", $"Cashier {batch.Cashier:000} must sign in to finish the saved ticket session.");
                    return;
                }
                // The dialog gets two callbacks. One shows the book-sale page behind authorization
                // and returns its answer. The other shows an inventory text report behind
                // authorization that can print through PrintRegisterText.
                await ShowDialogAsync(new LotteryPage(lottery, batch, cashier.Id,
                    async () => { var sell = new LotteryBookPage(); await ShowAuthorizationDialogAsync(sell); return await sell.Answer; },
                    async text => await ShowAuthorizationDialogAsync(new PosTextReportPage("Lottery inventory",
                        text, () => PrintRegisterText(commercialGateway.TargetId,
                            "Lottery inventory", text)))));
            }
            catch (Exception e) when (e is IOException or InvalidOperationException or ArgumentException or SaleConflictException or OperationCanceledException) {
                // Cancellation gets a retry message; the other listed exceptions show their
                // message. Other exception types pass to the caller after the finally block has
                // reset editing.
                await Message("Instant games", e is OperationCanceledException
                    ? "The saved inventory could not be read in time. Try again."
                    : UserFacingMessages.Text(e.Message));
                return;
            }
        } finally { editing = false; FocusCode(); }
    }
    /// <summary>
    /// Shows the loyalty page again and again until the cashier closes it, redeems, removes the
    /// member or selects one. Member maintenance and refused authorizations return to the page.
    /// </summary>
    private async Task ShowLoyalty() {
        if (editing || loading || loadingProductList || pendingWrites != 0 || session is null) return;
        if (!CanEditItems()) return;
        // Without a catalog that supports loyalty lookups, the method stops before the editing
        // flag is set.
        if (catalog is not IPosLoyaltyCatalog loyalty) {
            await Message("Point Reward", "Connect to the OblaRo catalog to find an existing loyalty member.");
            return;
        }
        editing = true;
        // Redeem is only noted inside the loop. The reward tender starts after the finally block
        // has cleared editing and refocused code entry.
        bool redeem = false;
        try {
            while (true) {
                var page = new LoyaltyPage(session.Current, Commercial);
                await ShowDialogAsync(page);
                var action = await page.Answer;
                // The default action means the page closed without a choice.
                if (action == default) break;
                if (action == LoyaltyAction.Redeem) { redeem = true; break; }
                if (action is LoyaltyAction.CreateMember or LoyaltyAction.EditMember) {
                    // Member maintenance needs a gateway and station maintenance authority;
                    // without either, the loyalty page is shown again.
                    if (commercialGateway == null || !await Authorize(PosOperation.StationMaintenance)) continue;
                    LoyaltyProfile? original = null;
                    if (action == LoyaltyAction.EditMember) {
                        var current = session.Current.Header.Loyalty;
                        if (current == null) continue;
                        // The profile read is limited to 15 seconds. A timeout's
                        // OperationCanceledException is outside the first catch filter, so it
                        // reaches the generic message.
                        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                        original = await commercialGateway.ReadLoyaltyProfileAsync(
                            current.Member.Id, timeout.Token);
                    }
                    // The save callback does not change the member on the server. It queues a
                    // LoyaltyMaintenance holding the new value and the original profile, and
                    // returns the value, so a successful save gives a non-null answer.
                    var profile = new LoyaltyProfilePage(original, async (value, token) => {
                        token.ThrowIfCancellationRequested();
                        await QueueStationMaintenance(new LoyaltyMaintenance(value, original));
                        return value;
                    });
                    await ShowDialogAsync(profile);
                    // The member is not attached to the sale here; the cashier selects it once the
                    // server has confirmed.
                    if (await profile.Answer is not null) Status("Member maintenance queued · Select the member after server confirmation");
                    continue;
                }
                if (action == LoyaltyAction.RemoveMember) {
                    await session.SelectLoyaltyAsync(null);
                    UpdateTotals();
                    Status("Loyalty member removed from this sale.");
                    break;
                }
                // Every other action is treated as a member search, which needs its own
                // authorization.
                if (!await Authorize(PosOperation.FindLoyalty)) continue;
                // Each result shows the member's name, with phone and card joined by a middle dot
                // as its detail text.
                var lookup = new PosLookupDialog<LoyaltyMember>("Find Loyalty Member",
                    "Name, phone or loyalty card",
                    async (query, cancellation) => (await loyalty.FindLoyaltyAsync(query,
                        cancellation)).Select(x => new LookupItem<LoyaltyMember>(x, x.Name,
                        x.Phone + "  ·  " + x.Card)).ToArray(),
                    "Enter a name, 10-digit phone number or 12-digit loyalty card.");
                await ShowDialogAsync(lookup);
                var selected = await lookup.Answer;
                if (selected is null) continue;
                // The chosen member is read again in full before it is stored on the sale, and
                // this read has no timeout.
                var selection = await loyalty.ReadLoyaltyAsync(
                    selected.Id, CancellationToken.None);
                await session.SelectLoyaltyAsync(selection);
                UpdateTotals();
                Status("Loyalty member saved with this sale.");
            }
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or ArgumentException or SaleConflictException) {
            await Message("Point Reward", UserFacingMessages.Text(e.Message));
        }
        catch (Exception) {
            // Any failure outside the filtered types, including a timeout, gets this generic
            // message.
            await Message("Point Reward", "Unable to save the member. The previous selection was preserved. Check access to the local Data folder.");
        }
        finally { editing = false; FocusCode(); }
        // Runs outside the try, so a tender failure is not reported as a member error.
        if (redeem) await CommercialTender(TenderKind.Reward);
    }
    /// <summary>
    /// Builds a StationMaintenance with a new id that carries whichever parts are given, records it
    /// against the closeout client's peer id, then starts syncing. Throws InvalidOperationException
    /// when the store or gateway is missing, or when no closeout client exists for this target and
    /// station.
    /// </summary>
    private async Task QueueStationMaintenance(
        LoyaltyMaintenance? loyalty = null,
        ZeroPriceChoice? price = null,
        JalreraAddressMaintenance? jalrera = null) {
        if (store == null || commercialGateway == null) {
            throw new InvalidOperationException("The local station queue is unavailable.");
        }
        var client = SyncProcessManager.CloseoutClient(
            commercialGateway.TargetId, stationNumber)
            ?? throw new InvalidOperationException(
            "Configure the SClient / SSocket station queue before saving maintenance.");
        var operation = new StationMaintenance(Guid.NewGuid(), commercialGateway.TargetId,
            stationNumber, cashier.Id, loyalty, price, jalrera);
        // Recording runs on the thread pool, and the sync process starts only once the record has
        // succeeded.
        await Task.Run(() => store.RecordStationMaintenance(operation,
            client.Peer.ClientId));
        SyncProcessManager.Start();
    }
    /// <summary>
    /// Checks cancellation first, then rejects a terminal detected for another station number
    /// before anything is queued.
    /// </summary>
    private async Task QueueJalreraAddress(
        int station, string serial, string address, CancellationToken cancellation) {
        cancellation.ThrowIfCancellationRequested();
        if (station != stationNumber)
            throw new InvalidOperationException("The detected terminal belongs to another station.");
        await QueueStationMaintenance(jalrera: new JalreraAddressMaintenance(serial, address));
    }
    /// <summary>
    /// Returns the root line of the selected cart line when that line is a committed part of a
    /// modifier group whose root PosModifierEditing allows editing; otherwise returns null. Kiosk
    /// mode or a catalog without modifiers always gives null.
    /// </summary>
    private DetailLine? SelectedModifierRoot() {
        if (Kiosk || catalog is not IPosModifierCatalog || session is null || selectedLine is not { } number)
            return null;
        var sale = session.Current;
        var selected = sale.Lines.FirstOrDefault(line => line.Noline == number);
        // A missing selection makes the left side null, which is not equal to 0, so it also
        // returns null here.
        if (selected?.Borrador != 0 || selected.ModifierRootId == Guid.Empty) return null;
        var root = sale.Lines.FirstOrDefault(line => line.LineId == selected.ModifierRootId);
        return root is not null && PosModifierEditing.CanEdit(sale, root.LineId)
            ? root : null;
    }
    private View CreateCartModifierEditButton() {
        cartModifierEditButton = CatalogItemVisuals.Button("Edit modifiers",
            () => { if (selectedLine is { } line) _ = EditSelectedModifiers(line); }, "primary");
        cartModifierEditButton.CornerRadius = 99;
        cartModifierEditButton.HeightRequest = 44;
        cartModifierEditButton.HorizontalOptions = LayoutOptions.End;
        cartModifierEditButton.Margin = new Thickness(8, 4, 8, 6);
        SemanticProperties.SetDescription(cartModifierEditButton,
            "Edit the selected product's modifiers");
        RefreshCartModifierEditButton();
        return cartModifierEditButton;
    }
    private void RefreshCartModifierEditButton() {
        // Visibility depends only on the selection. Enabling also needs the page active, with no
        // work or modal in progress. Sale state is queued on every call, even before the button
        // exists.
        var visible = SelectedModifierRoot() is not null;
        if (cartModifierEditButton is not null) {
            cartModifierEditButton.IsVisible = visible;
            cartModifierEditButton.IsEnabled = visible && active && !editing && !loading &&
                !loadingProductList && pendingWrites == 0 && !IsModalOpen &&
                IsWorkingSceneEnabled;
        }
        QueueSaleState();
    }
    /// <summary>
    /// Marks the panel as presented so the header can adapt. In restaurant mode it docks beside the
    /// sale web view; otherwise beside normalRight's parent, falling back to the root's first
    /// visual child.
    /// </summary>
    private async Task ShowModifierPanelAsync(CashierModifierDialog dialog) {
        modifierPanelPresented = true;
        UpdateModifierHeaderVisibility();
        try {
            if (Restaurant) {
                await ShowDockedDialogAsync(dialog, () => saleWeb);
                return;
            }
            await ShowDockedDialogAsync(dialog,
                () => normalRight?.Parent as VisualElement,
                () => root.Children.OfType<VisualElement>().FirstOrDefault());
        }
        finally {
            // Runs however the dialog ends, so the header, photo mode and sale state always return
            // to their normal state.
            modifierPanelPresented = false;
            productListPanel?.RefreshPhotoMode();
            UpdateModifierHeaderVisibility();
            QueueSaleState();
        }
    }
    /// <summary>
    /// expectedLine is the line number taken when the button was tapped. When the guard fails, only
    /// the button state is refreshed.
    /// </summary>
    private async Task EditSelectedModifiers(int expectedLine) {
        if (editing || loading || loadingProductList || pendingWrites != 0 ||
            Kiosk || catalog is not IPosModifierCatalog source || session is null) {
            RefreshCartModifierEditButton();
            return;
        }
        editing = true;
        try {
            var current = session.Current.Lines.FirstOrDefault(line => line.Noline == expectedLine);
            // Only a committed line with no modifier parent is edited. A missing line or a
            // modifier child returns without a message.
            if (current is not ({ Borrador: 0 } and { ModifierParentId: var parent })
                || parent != Guid.Empty) return;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // The catalog load is limited to 15 seconds, and a result for another product is
            // treated as a failed lookup.
            var configuration = await source.LoadModifiersAsync(current.Id, timeout.Token);
            if (configuration.ProductId != current.Id)
                throw new InvalidOperationException("The product catalog lookup failed.");
            var sale = session.Current;
            var rootId = current.LineId;
            var currentKeys = PosModifierEditing.CurrentKeys(sale, rootId, configuration);
            // The dialog gets the image root or an empty string, and the absolute quantity, so a
            // line of -2 opens at 2.
            var dialog = new CashierModifierDialog(current.Descrip, configuration,
                posInstallation?.ImageRoot ?? "", current.Imagen, Math.Abs(current.Cant), currentKeys,
                PosModifierEditing.CanChangeQuantity(sale, rootId), fillRestaurantPane: Restaurant);
            // The panel is started first and awaited after the dialog answers, so the finally
            // block that restores the header runs before the sale is updated.
            var show = ShowModifierPanelAsync(dialog);
            var chosen = await dialog.Answer;
            await show;
            // A null answer means the dialog was cancelled, and the sale is left unchanged.
            if (chosen is null) return;
            // The revision from the start of the edit is passed so the cart turns down a save
            // against a newer sale.
            await session.UpdateConfiguredProductAsync(rootId, configuration, chosen,
                sale.Header.Revision, dialog.Quantity);
            RebuildRows();
            UpdateTotals();
            Status("Modifiers queued with the sale.");
        }
        catch (Exception e) {
            // A revision conflict gets its own message; every other error goes through
            // UserFacingMessages.From with a fallback text.
            await Message("Modifiers", e is SaleConflictException
                ? "This sale changed. Reopen the saved sale and try again."
                : UserFacingMessages.From(e, "Could not read modifiers. The sale was not changed."));
        }
        finally {
            editing = false;
            // Refreshing here re-enables the button now that editing is false.
            RefreshCartModifierEditButton();
            FocusCode();
        }
    }

    /// <summary>
    /// Stores a catalog that is already loaded, so the background reader never fetches it. Clearing
    /// the two cached views makes the next rebuild use it.
    /// </summary>
    private void RememberCartTrack(PosModifierCatalog configuration) {
        if (Kiosk || session is null) return;
        EnsureCartTrackScope();
        cartTrackCatalogs[configuration.ProductId] = configuration;
        cartTrackAttempted.Add(configuration.ProductId);
        cartOrderSource = null;
        saleSentLines = null;
    }
    private void EnsureCartTrackScope() {
        // Cached tracks belong to one sale id. When the current sale differs, everything is
        // released and the scope moves to the new sale, or to Guid.Empty without a session.
        if (cartTrackSale == session?.Current.Header.SaleId) return;
        ReleaseCartTracks();
        cartTrackSale = session?.Current.Header.SaleId ?? Guid.Empty;
    }
    private void ReleaseCartTracks() {
        // cartTrackRead is cleared before cancelling. The running reader then sees itself as no
        // longer current, and its finally block leaves any newer source in place.
        var lifetime = cartTrackRead;
        cartTrackRead = null;
        lifetime?.Cancel();
        cartTrackCatalogs.Clear();
        cartTrackAttempted.Clear();
        cartTrackSale = Guid.Empty;
        cartOrderSource = null;
        cartDisplayLines = [];
        saleSentLines = null;
    }
    /// <summary>
    /// Products that need a catalog are root lines with a positive product id and at least one
    /// modifier child. With a root line of product 42 that has one child, and a plain line of
    /// product 9, only 42 is needed.
    /// </summary>
    private void PrepareCartTracks() {
        if (!active || Kiosk || session is null || catalog is not IPosModifierCatalog source) return;
        EnsureCartTrackScope();
        var required = lines.Where(x => x.ModifierParentId != Guid.Empty)
            .Select(x => x.ModifierRootId).ToHashSet();
        var products = lines.Where(x => required.Contains(x.LineId) && x.ModifierParentId == Guid.Empty && x.Id > 0)
            .Select(x => x.Id).ToHashSet();
        foreach (var stale in cartTrackCatalogs.Keys.Where(id => !products.Contains(id)).ToArray())
            cartTrackCatalogs.Remove(stale);
        // Attempts and catalogs for products that left the cart are dropped, so such a product can
        // be tried again if it returns.
        cartTrackAttempted.IntersectWith(products);
        // At most one reader runs at a time, and none starts when every needed product has already
        // been tried.
        if (cartTrackRead is not null || products.All(cartTrackAttempted.Contains)) return;
        var lifetime = new CancellationTokenSource();
        cartTrackRead = lifetime;
        _ = ReadCartTracks(source, session, cartTrackSale, lifetime);
    }
    private async Task ReadCartTracks(IPosModifierCatalog source, CartSession owner,
        Guid sale, CancellationTokenSource lifetime) {
        // The reader stops once it is cancelled, the session is replaced, the sale changes or the
        // page becomes inactive.
        bool Current() =>
            !lifetime.IsCancellationRequested && ReferenceEquals(session, owner) &&
            cartTrackSale == sale && session.Current.Header.SaleId == sale && active;
        try {
            while (Current()) {
                var roots = lines.Where(x => x.ModifierParentId != Guid.Empty)
                    .Select(x => x.ModifierRootId).ToHashSet();
                var id = lines.Where(x => roots.Contains(x.LineId) && x.ModifierParentId == Guid.Empty && x.Id > 0 && !cartTrackAttempted.Contains(x.Id))
                    .Select(x => x.Id).FirstOrDefault(value => lines.Any(x => x.Id == value));
                // Only ids above zero are chosen, so 0 means no untried product is left.
                if (id == 0) break;
                // Marked before loading, so a product that fails or times out is not retried while
                // it stays in the cart.
                cartTrackAttempted.Add(id);
                // The linked source ends a read either when the reader is cancelled or after 15
                // seconds.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                try {
                    timeout.CancelAfter(TimeSpan.FromSeconds(15));
                    // Task.Run with WaitAsync ends the wait at the timeout even if the catalog
                    // call does not watch its token.
                    var catalog = await Task.Run(() => source.LoadModifiersAsync(id, timeout.Token),
                        timeout.Token).WaitAsync(timeout.Token);
                    if (!Current()) return;
                    // A result is dropped if its id does not match, if it is already cached (for
                    // example through RememberCartTrack), or if the product is no longer a root
                    // line.
                    if (catalog.ProductId != id || cartTrackCatalogs.ContainsKey(id) ||
                        !lines.Any(x => x.Id == id && x.ModifierParentId == Guid.Empty))
                        continue;
                    cartTrackCatalogs[id] = catalog;
                    cartOrderSource = null;
                    saleSentLines = null;
                    RebuildRows();
                }
                catch (OperationCanceledException) {
                    // A timeout of one product moves on to the next while the reader is still
                    // current.
                    if (!Current()) return;
                }
                catch (Exception e) {
                    // Other errors are recorded only while the reader is current, and the loop
                    // continues.
                    if (Current()) UiDiagnostics.Record("Cart track unavailable", error: e);
                }
            }
        }
        finally {
            // The reader owns its lifetime source and disposes it here. It clears the slot only if
            // the slot still holds that source.
            if (ReferenceEquals(cartTrackRead, lifetime)) cartTrackRead = null;
            lifetime.Dispose();
        }
    }

    private async Task OutputSavedOrderKitchen(SavedOriginalOrder saved) {
        // Prints only when the saved order asks for kitchen printing on save and its snapshot has
        // kitchen items. A failure becomes a status error instead of an exception.
        if (!saved.PrintKitchenOnSave || !KitchenRoutes.HasItems(saved.PreparationSnapshot))
            return;
        try {
            Status(await SendSavedOrderKitchen(saved.Command.Id, false));
        }
        catch (Exception) {
            StatusError("Order saved · Kitchen ticket needs attention in Saved order tickets");
        }
    }

    private async Task<string> SendSavedOrderKitchen(Guid saveId, bool manual) {
        var disk = store ?? throw new InvalidOperationException("The preparation journal is unavailable.");
        var ticket = await Task.Run(() => disk.ReadOriginalOrderTicket(saveId));
        // A manual send asks for one route. An automatic send goes to every route with lines and
        // joins one caption per route with " · ".
        if (manual) {
            var selected = await ChooseKitchenRoute(ticket.Saved.PreparationSnapshot);
            return selected is { } route
                ? await SendSavedOrderKitchen(saveId, true, route)
                : "No kitchen copy sent.";
        }
        var results = new List<string>();
        foreach (var route in KitchenRoutes.All
            .Where(r => KitchenTicket.Lines(ticket.Saved.PreparationSnapshot, r).Count > 0)) {
            try {
                results.Add(KitchenRoutes.Caption(route) + ": " +
                    await SendSavedOrderKitchen(saveId, false, route));
            } catch (Exception e) {
                // A failing route is recorded and reported, while the remaining routes are still
                // sent.
                UiDiagnostics.Record("Kitchen route needs attention", error: e);
                results.Add(KitchenRoutes.Caption(route) +
                    " needs attention · Saved preparation preserved");
            }
        }
        return string.Join(" · ", results);
    }

    private async Task<string> SendSavedOrderKitchen(
        Guid saveId, bool manual, KitchenRoute route) {
        var disk = store ?? throw new InvalidOperationException("The saved order journal is unavailable.");
        var ticket = await Task.Run(() => disk.ReadOriginalOrderTicket(saveId, route));
        var saved = ticket.Saved;
        // The current gateway's named order target must match the target the order was saved from.
        if (commercialGateway?.NamedOrderTargetId != saved.Origin.TargetId)
            throw new InvalidOperationException("Use the saved order's original store connection to print it.");
        if (ticket.Kitchen is not null) {
            // An automatic send never repeats an existing kitchen record. The Started state warns
            // that it may have printed already.
            if (!manual) return ticket.Kitchen.State == ReceiptOutputState.Started
                ? "Order saved · Check the kitchen printer before sending another copy"
                : "Order saved · Kitchen ticket already sent";
            if (!await ConfirmAboveActiveDialogAsync("Print another kitchen copy?",
                "This preparation may already have printed. Check the kitchen first to avoid preparing the same items twice.",
                "Print another copy", "Cancel"))
                return "No additional copy sent.";
        }
        // One 20-second timeout covers preparing the target and sending.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var target = await PrepareKitchenTarget(saved.Command.Sale.Header.Station, route, timeout.Token);
        var device = target.Device;
        var plan = OriginalOrderKitchen.Create(saved, device, route);
        var first = ticket.Kitchen is null;
        // A first print has to claim the plan on disk. A failed claim means another send already
        // holds it.
        if (first && !await Task.Run(() => disk.TryBeginOriginalOrderKitchen(plan))) {
            return "Kitchen ticket already claimed · Check the printer before sending another copy";
        }
        var acknowledgement = await SendKitchenPlanAsync().WaitAsync(timeout.Token);
        // The status combines the route's sent notice with the device's acknowledgement of the
        // job.
        return "Order saved · " + KitchenPrinterRouting.SentNotice(device, route) +
            " · " + RawReceiptDevice.Acknowledgement(device, acknowledgement);

        // A local function, so it shares the target, plan, first flag and timeout with the
        // enclosing send.
        async Task<uint> SendKitchenPlanAsync() {
            uint job = await KitchenEthernetPrinter.SendAsync(target, "OblaRo Order " + saved.Origin.Number + " " + saved.Origin.Name,
                plan.Bytes, timeout.Token, null);
            // Only the first send confirms the kitchen plan on disk; a reprint returns its job
            // without recording it again.
            if (first) await Task.Run(() => disk.ConfirmOriginalOrderKitchen(plan, job));
            return job;
        }
    }
}
