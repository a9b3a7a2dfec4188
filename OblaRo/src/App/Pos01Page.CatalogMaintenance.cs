/*
 * Handles the page's catalog maintenance, the prompt for a missing item, the employee time clock,
 * and the commercial checkout handoff for paid sales. ShowCatalogItems first settles any catalog
 * change already saved on disk for this station by reopening the page that matches it. It then
 * opens either a creator for a newly scanned code or the full Items browser. Its local functions
 * build every editing page from either that pending save or fresh gateway reads, and every page
 * saves through the same local sync queue. The editing flag, the checkout panel and progress
 * pairs, commercialReceipt and the product caches are page state shared across these paths. Each
 * dialog flow sets editing and clears it again in a finally block.
 */
using OblaRo.Core;
using OblaRo.Connection;
using OblaRo.Sync;
using OblaRo.Storage;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// With newBarcode set, the method runs in create-missing-item mode: after settling any pending
    /// save it either stops, if there was one, or opens a blank editor prefilled with that code.
    /// With null it opens the Items browser.
    /// </summary>
    private async Task ShowCatalogItems(string newBarcode = null)
    {
        // Returns silently while another dialog, load or write is in progress, so this flow never
        // overlaps them. The editing flag checked here is the one this method sets a few lines
        // below.
        if (editing || loading || loadingProductList || pendingWrites != 0 || store is null || session is null) return;
        if (!Commercial || posInstallation is null)
        {
            Status("Configure the sales connection before editing the catalog.", false);
            return;
        }
        if (!await Authorize(OblaRo.Core.PosOperation.CreateItems)) return;
        editing = true;
        // catalogStage is advanced as the method proceeds, so the catch block can say which step
        // failed when it describes the error.
        var catalogStage = "Reading saved catalog edits";
        // disk and gateway are captured once, so the local functions keep the same store and
        // connection even if the page fields change while dialogs are open.
        var disk = store;
        var gateway = commercialGateway;
        try
        {
            // A saved but unconfirmed change is settled before anything else. The branch order
            // picks its page: relations, then delete, family prices, inventory and barcodes, and
            // the plain item editor when none of these is set.
            var saved = await ReadPendingCatalogItemAsync();
            if (saved is not null)
            {
                var relations = saved.Change.Relations;
                OblaRo.Core.CatalogItemSave recovered;
                if (relations is not null)
                {
                    // The relations panel is hosted inside a recovery page. The empty changed
                    // callback ignores edit notifications because the outcome is taken from
                    // recovery.Answer.
                    var recovery = new CatalogItemRelationsRecoveryPage();
                    var panel = await CreateCatalogRelationsPanel(
                        saved.Change.Before.Id,
                        relations.Kind,
                        recovery.ShowChild,
                        () => { });
                    recovery.SetPanel(panel);
                    await ShowDialogAsync(recovery);
                    recovered = await recovery.Answer;
                }
                else if (saved.Change.Delete)
                {
                    var recovery = await CreateCatalogDeletePage(saved.Change.Desired.Id);
                    await ShowDialogAsync(recovery);
                    recovered = await recovery.Answer;
                }
                else if (saved.Change.FamilyPrices is not null)
                {
                    var recovery = await CreateFamilyPricesPage(saved.Change.Desired.Id)
                        ?? throw new InvalidOperationException("The saved family update is missing.");
                    await ShowDialogAsync(recovery);
                    recovered = await recovery.Answer;
                }
                else if (saved.Change.Inventory is not null)
                {
                    var recovery = await CreateCatalogInventoryPage(saved.Change.Desired.Id);
                    await ShowDialogAsync(recovery);
                    recovered = await recovery.Answer;
                }
                else if (saved.Change.Barcodes is not null)
                {
                    var recovery = await CreateCatalogBarcodesPage(saved.Change.Desired.Id);
                    await ShowDialogAsync(recovery);
                    recovered = await recovery.Answer;
                }
                else
                {
                    // A null original with no rollover lets CreateCatalogItemEditor take both
                    // Before and Desired from the pending save.
                    var recovery = await CreateCatalogItemEditor(null, false);
                    await ShowDialogAsync(recovery);
                    recovered = await recovery.Answer;
                }
                // Reading again after the dialog shows whether recovery actually cleared the saved
                // change. If it is still there, it is awaiting confirmation, and the method stops
                // without opening anything else.
                var verified = await ReadPendingCatalogItemAsync();
                if (verified is not null)
                {
                    Status("Catalog edit remains saved · Open Create Items to check confirmation", false);
                    return;
                }
                // Only a completed save refreshes the product lists and reports what was done. The
                // status text checks the change kinds in the same order as the recovery branches.
                if (recovered?.Completed == true)
                {
                    CatalogListChanged(recovered);
                    Status(recovered.Change.Delete ? "Catalog item deleted"
                        : recovered.Change.FamilyPrices is not null ? "Family prices saved"
                        : recovered.Change.Inventory is not null ? "Inventory adjustment saved · Receipt " + recovered.AssignedId
                        : recovered.Change.Barcodes is not null ? "Alternate barcodes saved · " + recovered.Result.Text("DESCRIP")
                        : "Catalog item saved · " + recovered.Result.Text("DESCRIP"), false);
                    // After a completed recovery, a further pending save can still exist. In that
                    // case the method reports it and stops.
                    if (await ReadPendingCatalogItemAsync() is not null)
                    {
                        Status("Family price update remains saved · Open Create Items to check confirmation", false);
                        return;
                    }
                }
                // When the call comes from a missing-item scan, a settled recovery ends the flow
                // instead of opening a creator at once, so the cashier scans the code again.
                if (newBarcode is not null)
                {
                    Status("Saved catalog operation resolved · Scan the item again when ready", false);
                    return;
                }
            }
            // With no pending save, a scanned code opens a blank editor; the code is applied
            // inside CreateCatalogItemEditor through the captured newBarcode. The status separates
            // queued, completed and closed results. The new item is never added to the current
            // sale here.
            if (newBarcode is not null)
            {
                var creator = await CreateCatalogItemEditor(null, false);
                await ShowDialogAsync(creator);
                var created = await creator.Answer;
                Status(created?.Queued == true ? "Item creation saved locally · Waiting for SSocket confirmation"
                    : created?.Completed == true ? "Item created · Scan it again to add it to this sale"
                    : "Item creation closed · No item was added to the sale", false);
                return;
            }
            catalogStage = "Building the Items list";
            // The browser receives the local page factories, so every page it opens goes through
            // the same pending-save checks and the same save path as recovery.
            var browser = new CatalogItemsPage(
                gateway,
                CreateCatalogItemEditor,
                CreateCatalogBarcodesPage,
                CreateCatalogInventoryPage,
                CreateFamilyPricesPage,
                CreateCatalogDeletePage,
                posInstallation.Barcodes,
                CreateCatalogSignsPage,
                null,
                null,
                FindCatalogItemSave
            );
            catalogStage = "Opening the Items list";
            await ShowDialogAsync(browser);
            // Queued changes take precedence over Changed when the status line is chosen.
            if (browser.HasQueuedChanges) Status("Catalog changes saved locally · Synchronization pending", false);
            else if (browser.Changed) Status("Catalog updated · Current sale items keep their original prices", false);
        }
        catch (Exception error) { await Message("Items", CatalogItemDiagnostics.Describe(error, catalogStage)); }
        finally
        {
            // Runs on every exit, including the early returns after recovery. It refreshes pending
            // station operations and reloads the open product list only when CatalogListChanged
            // marked its current section.
            await RefreshPendingStationOperations();
            if (active && productListOpen)
            {
                if (productMenuId is int currentSection && changedProductSections.Contains(currentSection))
                {
                    // A reload failure becomes a status message, so editing is still cleared and
                    // focus restored below.
                    try { await OpenProductList(currentSection, true, productListSource); }
                    catch (Exception)
                    { Status("Catalog saved · Choose the section again to reload its product list", false); }
                }
            }
            editing = false;
            FocusCode();
        }

        // Every editing page saves through this function. It makes sure the catalog queue exists
        // for the target and station, and requires a paired closeout client whose ClientId is
        // stored with the save. It writes the change to disk off the UI thread and then starts
        // sync. The returned save is the local record, not a server confirmation.
        async Task<OblaRo.Core.CatalogItemSave> SaveCatalogChange(OblaRo.Core.CatalogItemChange change)
        {
            await SyncProcessManager.EnsureCatalogQueueAsync(gateway.TargetId, stationNumber);
            var pairedQueue = SyncProcessManager.CloseoutClient(gateway.TargetId, stationNumber)
                ?? throw new InvalidOperationException("Pair this station with its configured SSocket server before saving maintenance.");
            var result = await Task.Run(() => disk.RecordCatalogItemSave(change, pairedQueue.Peer.ClientId));
            SyncProcessManager.Start(false);
            Status("Maintenance saved in local queue · Waiting for SSocket confirmation", false);
            return result;
        }
        // Does nothing when the store holds no save with this id. Otherwise it cancels through
        // CatalogItemSaveRules with a 20-second limit.
        async Task CancelCatalogChange(Guid id)
        {
            if (await Task.Run(() => disk.FindCatalogItemSave(id)) is null) return;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await Task.Run(() => OblaRo.Core.CatalogItemSaveRules.CancelAsync(disk, gateway, id, timeout.Token));
        }
        // A pending save made by another cashier or for another target is rejected with an
        // exception instead of being returned, so it can only be settled under its original
        // cashier and connection. The cashier number in the message is padded to three digits, so
        // 7 prints as 007.
        async Task<OblaRo.Core.CatalogItemSave?> ReadPendingCatalogItemAsync()
        {
            var value = await Task.Run(() => disk.ReadPendingCatalogItemSave(stationNumber));
            if (value is not null && (value.Change.Cashier != cashier.Id || value.Change.TargetId != gateway.TargetId))
                throw new InvalidOperationException($"Check the saved catalog edit using its original connection and cashier {value.Change.Cashier:000}.");
            return value;
        }
        // Only plain item edits can be resumed in this editor. Any other pending kind throws and
        // names the page that owns it.
        async Task<CatalogItemEditorPage> CreateCatalogItemEditor(OblaRo.Core.CatalogItem? original, bool rollOver)
        {
            var pending = await ReadPendingCatalogItemAsync();
            if (pending?.Change.Delete == true) throw new InvalidOperationException("Check the saved catalog deletion first.");
            if (pending?.Change.FamilyPrices is not null) throw new InvalidOperationException("Open Family prices to check the saved group update first.");
            if (pending?.Change.Inventory is not null) throw new InvalidOperationException("Open Adjustment to check the saved inventory movement first.");
            if (pending?.Change.Barcodes is not null) throw new InvalidOperationException("Open Barcodes to check the saved alternate-code edit first.");
            if (pending?.Change.Relations is not null) throw new InvalidOperationException("Open the saved item tab to check confirmation first.");
            // A pending save supplies both Before and the draft. Otherwise a rollover has no
            // Before and starts from RollOver of the original dated today. A normal edit uses the
            // original as both. A new item with no original starts from New dated today.
            var before = pending is not null ? pending.Change.Before : rollOver ? null : original;
            var draft = pending?.Change.Desired ?? (rollOver && original is not null
                ? OblaRo.Core.CatalogItemRules.RollOver(original, DateOnly.FromDateTime(DateTime.Today))
                : before ?? OblaRo.Core.CatalogItemRules.New(DateOnly.FromDateTime(DateTime.Today)));
            // The scanned code seeds only a brand-new item, never an edit or a resumed save.
            if (pending is null && before is null && newBarcode is not null) draft = draft.Set("BARCODE", newBarcode);
            if (pending is null) draft = draft.Set("USERS", 999.ToString(CultureInfo.InvariantCulture));
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Section markup and names are read from the gateway only for fresh drafts, within 15
            // seconds. A resumed save gets markup 0 with no names and keeps its stored taxes
            // instead of the installation's current taxes.
            var context = pending is null ? await gateway.ReadCatalogItemContextAsync(draft, timeout.Token) : null;
            return new CatalogItemEditorPage(gateway, before, draft,
                pending?.Change.Taxes ?? posInstallation.Taxes, stationNumber,
                cashier.Id, SaveCatalogChange, CancelCatalogChange, pending,
                context?.SectionMarkup ?? 0m, context?.Names, posInstallation.Barcodes,
                CreateCatalogBarcodesPage, CreateCatalogRelationsPanel);
        }
        // Only a pending barcode edit can be resumed here. An inventory save, or any other save
        // without Barcodes, throws. A fresh change uses the current item and barcode list on both
        // sides, so the page opens with no difference to save.
        async Task<CatalogBarcodesPage> CreateCatalogBarcodesPage(int itemId)
        {
            var pending = await ReadPendingCatalogItemAsync();
            if (pending?.Change.Inventory is not null) throw new InvalidOperationException("Open Adjustment to check the saved inventory movement first.");
            if (pending is not null && pending.Change.Barcodes is null) throw new InvalidOperationException("Open Edit item to check the saved catalog edit first.");
            OblaRo.Core.CatalogItemChange change;
            if (pending is not null) change = pending.Change;
            else
            {
                // One 15-second token covers both the item read and the barcode read.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var parent = await gateway.ReadCatalogItemAsync(itemId, timeout.Token)
                    ?? throw new InvalidOperationException("This item is no longer available.");
                var barcodes = await gateway.ReadCatalogBarcodesAsync(itemId, timeout.Token);
                change = new OblaRo.Core.CatalogItemChange(Guid.NewGuid(), gateway.TargetId, stationNumber, cashier.Id, parent, parent,
                    posInstallation.Taxes, new OblaRo.Core.CatalogBarcodeEdit(barcodes, barcodes));
            }
            return new CatalogBarcodesPage(change, posInstallation.Barcodes, SaveCatalogChange, CancelCatalogChange, pending);
        }
        // A pending save is accepted only if it is a relations edit of the same kind for the same
        // item. A non-relations save has a null Kind, which never equals kind, so it also throws.
        // A fresh change sets the current relations as both before and desired.
        async Task<CatalogItemRelationsPanel> CreateCatalogRelationsPanel(int itemId, OblaRo.Core.CatalogItemRelationKind kind, Func<PosModalView, Task> show, Action changed)
        {
            var pending = await ReadPendingCatalogItemAsync();
            if (pending is not null && (pending.Change.Relations?.Kind != kind || pending.Change.Before?.Id != itemId))
                throw new InvalidOperationException("Check the saved catalog operation before editing another tab.");
            OblaRo.Core.CatalogItemChange change;
            if (pending is not null) change = pending.Change;
            else
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var item = await gateway.ReadCatalogItemAsync(itemId, timeout.Token)
                    ?? throw new InvalidOperationException("This item is no longer available.");
                var section = await gateway.ReadCatalogItemRelationsAsync(itemId, timeout.Token);
                change = new OblaRo.Core.CatalogItemChange(Guid.NewGuid(), gateway.TargetId, stationNumber, cashier.Id, item, item,
                    posInstallation.Taxes, Relations: new OblaRo.Core.CatalogItemRelationsEdit(kind, section, section));
            }
            return new CatalogItemRelationsPanel(gateway, change, show, SaveCatalogChange, CancelCatalogChange, changed, pending);
        }
        // A fresh adjustment starts from the current balance with the General reason, the Add
        // direction, a zero value and the local time from EmployeeClockRules.LocalSecond. Any
        // pending non-inventory save blocks this page.
        async Task<CatalogInventoryPage> CreateCatalogInventoryPage(int itemId)
        {
            var pending = await ReadPendingCatalogItemAsync();
            if (pending is not null && pending.Change.Inventory is null) throw new InvalidOperationException("Check the saved item or barcode edit before adjusting inventory.");
            OblaRo.Core.CatalogItemChange change;
            if (pending is not null) change = pending.Change;
            else
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var parent = await gateway.ReadCatalogItemAsync(itemId, timeout.Token)
                    ?? throw new InvalidOperationException("This item is no longer available.");
                var balance = await gateway.ReadCatalogInventoryAsync(itemId, timeout.Token);
                change = new OblaRo.Core.CatalogItemChange(Guid.NewGuid(), gateway.TargetId, stationNumber, cashier.Id, parent, parent,
                    posInstallation.Taxes, Inventory: new OblaRo.Core.InventoryAdjustment(balance, OblaRo.Core.InventoryReason.General,
                        OblaRo.Core.InventoryDirection.Add, 0, OblaRo.Core.EmployeeClockRules.LocalSecond(DateTime.Now)));
            }
            return new CatalogInventoryPage(change, SaveCatalogChange, CancelCatalogChange, pending);
        }
        // Returns null when the gateway finds no family items for the source item. During
        // recovery, ShowCatalogItems turns that null into an exception. A pending save is resumed
        // as-is without reading the family again.
        async Task<CatalogFamilyPricesPage?> CreateFamilyPricesPage(int itemId)
        {
            var pending = await ReadPendingCatalogItemAsync();
            if (pending is not null && pending.Change.FamilyPrices is null) throw new InvalidOperationException("Check the saved catalog operation before updating a family.");
            OblaRo.Core.CatalogItemChange change;
            if (pending is not null) change = pending.Change;
            else
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var source = await gateway.ReadCatalogItemAsync(itemId, timeout.Token)
                    ?? throw new InvalidOperationException("This item is no longer available.");
                var items = await Task.Run(() => gateway.ReadCatalogFamilyAsync(source, timeout.Token));
                if (items.Count == 0) return null;
                change = new OblaRo.Core.CatalogItemChange(Guid.NewGuid(), gateway.TargetId, stationNumber, cashier.Id, source, source,
                    posInstallation.Taxes, FamilyPrices: new OblaRo.Core.CatalogFamilyPrices(items));
            }
            return new CatalogFamilyPricesPage(change, SaveCatalogChange, CancelCatalogChange, pending);
        }
        // For a new deletion, the item is refused while a sale that is not Completed has a line
        // for it with Borrador 0. A resumed deletion skips this check and the catalog read.
        async Task<CatalogDeletePage> CreateCatalogDeletePage(int itemId)
        {
            var pending = await ReadPendingCatalogItemAsync();
            if (pending is not null && !pending.Change.Delete) throw new InvalidOperationException("Check the saved catalog operation before deleting an item.");
            OblaRo.Core.CatalogItemChange change;
            if (pending is not null) change = pending.Change;
            else
            {
                if (session.Current.Header.Status != "Completed" && session.Current.Lines.Any(x => x.Id == itemId && x.Borrador == 0))
                    throw new InvalidOperationException("This item is in the active sale. Finish the sale or remove its line before deleting it from the catalog.");
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var item = await gateway.ReadCatalogItemAsync(itemId, timeout.Token)
                    ?? throw new InvalidOperationException("This item is no longer in the catalog.");
                change = new OblaRo.Core.CatalogItemChange(Guid.NewGuid(), gateway.TargetId, stationNumber, cashier.Id, item, item,
                    posInstallation.Taxes, Delete: true);
            }
            return new CatalogDeletePage(change, SaveCatalogChange, CancelCatalogChange, pending);
        }
        // Signs are read and saved directly through the local store for this target, station and
        // cashier, not through the catalog queue. itemId may be null and is passed on unchanged.
        async Task<CatalogSignsPage> CreateCatalogSignsPage(int? itemId)
        {
            var signs = await Task.Run(() => disk.ReadCatalogSigns(gateway.TargetId, stationNumber));
            return new CatalogSignsPage(gateway, signs, posInstallation.Barcodes, posInstallation.ImageRoot,
                (before, changed) => Task.Run(() => disk.SaveCatalogSigns(gateway.TargetId, stationNumber, cashier.Id, before, changed)),
                itemId);
        }
        // Looks up a local save by id off the UI thread, so the browser can check the state of a
        // queued change.
        Task<OblaRo.Core.CatalogItemSave?> FindCatalogItemSave(Guid id) => Task.Run(() => disk.FindCatalogItemSave(id));
    }
    /// <summary>
    /// Clears cached product lists for the sections that show an item whose listed fields changed.
    /// Incomplete saves return early, as do barcode, inventory, family-price and relation saves.
    /// </summary>
    private void CatalogListChanged(OblaRo.Core.CatalogItemSave saved)
    {
        if (!saved.Completed || posInstallation is null || saved.Change.Barcodes is not null || saved.Change.Inventory is not null || saved.Change.FamilyPrices is not null || saved.Change.Relations is not null) return;
        var before = saved.Change.Before;
        var after = saved.Result;
        // An edit that leaves all five listed fields equal is skipped; for example, a change to a
        // field outside DPTO, SECTION, DESCRIP, BARCODE and IMAGE_PATH clears nothing. Deletes and
        // new items, which have no Before, always go on.
        if (!saved.Change.Delete && before is not null && new[] { "DPTO", "SECTION", "DESCRIP", "BARCODE", "IMAGE_PATH" }.All(field => before.Text(field) == after.Text(field))) return;
        // Both the old and the new item are processed, and OfType drops a null Before. An item
        // moved from section 3 to section 5 therefore marks menus matching either section.
        foreach (var item in new[] { before, after }.OfType<OblaRo.Core.CatalogItem>())
        {
            var section = (int)item.Number("SECTION");
            var department = (int)item.Number("DPTO");
            // Collects menu entries whose product source matches this department and section. A
            // null Menu yields an empty set.
            IEnumerable<int> alaCarteSections = posInstallation.Menu?
                .Where(x => x.ProductSource is { } source && OblaRo.Core.PosAlaCarteMenus.Matches(source, department, section))
                .Select(x => x.Id) ?? [];
            // In section-touch mode with no product list source, the raw section number is marked
            // as well.
            if (posInstallation.SectionTouch && productListSource is null) alaCarteSections = alaCarteSections.Append(section);
            foreach (var changedSection in alaCarteSections)
            {
                changedProductSections.Add(changedSection);
                // Clearing the prepared records and the per-section caches forces the next open to
                // reload. changedProductSections is the set checked in the finally block of
                // ShowCatalogItems.
                preparedProductRecords = null; productMenuCache.Remove(changedSection); productImageCache.Remove(changedSection);
            }
        }
    }
    private async Task MissingCatalogItem(string code)
    {
        // The pending quantity and input buffer are reset first, so the failed code does not stay
        // in the entry line.
        pendingQuantity = 0; buffer = ""; UpdateInput();
        // Offers creation only when commercial, allowed by the installation and online. Otherwise
        // the prompt is a plain not-found message.
        if (!Commercial || posInstallation?.AllowCreateMissingItem != true || commercialGateway?.Online != true)
        {
            await Message("Product not found", "This product could not be found.\nCode: " + code); return;
        }
        // editing is held only while the prompt is open and is cleared before ShowCatalogItems
        // runs, because that method returns at once while editing is true.
        editing = true;
        string answer;
        try
        {
            var prompt = new PosChoiceDialog("Product not found", "This product could not be found.\nCode: " + code, ["Create item", "OK"], "OK", false, false);
            await ShowDialogAsync(prompt);
            answer = await prompt.Answer;
        }
        finally
        {
            editing = false;
            FocusCode();
        }
        if (answer == "Create item") await ShowCatalogItems(code);
    }
    /// <summary>
    /// In kiosk mode the panel is shown and closed before its answer is read. Otherwise the panel
    /// is kept open. Once the answer arrives, a panel that reports CheckoutPending and is still
    /// showing is parked in checkoutPanel for progress updates, and EndCheckoutProgress closes it
    /// later. Any other panel is awaited until it closes. Only one panel can be parked at a time.
    /// </summary>
    private async Task<T> ReadTenderPanelAsync<T>(TenderPaymentDialog panel, Task<T> answer)
    {
        if (Kiosk) { await ShowTenderPanelAsync(panel); return await answer; }
        if (checkoutPanel is not null) throw new InvalidOperationException("A payment is already being saved.");
        panel.KeepOpenForCheckout = true;
        var showing = ShowTenderPanelAsync(panel);
        await Task.WhenAny(answer, showing);
        // If the panel closed before answering, awaiting it here raises its exception before the
        // answer is awaited.
        if (showing.IsCompleted) await showing;
        var result = await answer;
        if (panel.CheckoutPending && !showing.IsCompleted) { checkoutPanel = panel; checkoutPanelShowing = showing; }
        else await showing;
        return result;
    }
    /// <summary>
    /// Progress goes to the parked tender panel when there is one. Otherwise a separate progress
    /// dialog is shown, unless in kiosk mode or when one already exists.
    /// </summary>
    private void BeginCheckoutProgress(TenderKind? kind = null, string phase = "Saving payment…")
    {
        if (checkoutPanel is not null) { checkoutPanel.ReportCheckoutProgress(phase); return; }
        if (Kiosk || checkoutProgress is not null) return;
        checkoutProgress = new CheckoutProgressDialog(kind.HasValue ? OblaRo.Core.TenderCheckout.Caption(kind.Value) : "Payment", phase);
        checkoutProgressShowing = ShowTenderPanelAsync(checkoutProgress);
    }
    /// <summary>
    /// Sends the phase text to whichever of the parked panel and the progress dialog exists. It
    /// does nothing when neither does.
    /// </summary>
    private void SetCheckoutPhase(string text) { checkoutPanel?.ReportCheckoutProgress(text); checkoutProgress?.SetPhase(text); }
    private async Task EndCheckoutProgress()
    {
        var panel = checkoutPanel; var panelShowing = checkoutPanelShowing; var dialog = checkoutProgress; var showing = checkoutProgressShowing;
        // The fields are cleared before anything is awaited, so a repeated call finds nothing left
        // to close.
        checkoutPanel = null; checkoutPanelShowing = null; checkoutProgress = null; checkoutProgressShowing = null;
        var saleId = session?.Current.Header.SaleId ?? Guid.Empty;
        var invoice = commercialReceipt?.Invoice ?? "";
        // Each step goes through RecordPaidHandoffPhase, so a failure is reported and the later
        // steps still run. The order is panel completion, its host task, dialog completion, then
        // its host.
        if (panel is not null) await RecordPaidHandoffPhase(panel.CompleteCheckoutAsync, "Tender", saleId, invoice);
        if (panelShowing is not null) await RecordPaidHandoffPhase(() => panelShowing, "TenderHost", saleId, invoice);
        if (dialog is not null) await RecordPaidHandoffPhase(dialog.CompleteAsync, "Progress", saleId, invoice);
        if (showing is not null) await RecordPaidHandoffPhase(() => showing, "ProgressHost", saleId, invoice);
    }
    /// <summary>
    /// Exceptions from the cleanup are reported under the component name and not rethrown, so the
    /// caller carries on.
    /// </summary>
    private static async Task RecordPaidHandoffPhase(Func<Task> cleanup, string component, Guid saleId, string invoice)
    {
        try { await cleanup(); }
        catch (Exception exception) { PaidSaleDiagnostics.Report("Kiosk.CheckoutPresentation." + component, saleId, invoice, "Review", exception); }
    }
    private View HeaderField(string title, Label value)
    {
        // The value is kept to one truncated line, so long text cannot grow the header. Spacing
        // scales with factor but never falls below 4.
        value.MaxLines = 1; value.LineBreakMode = LineBreakMode.TailTruncation;
        var stack = new VerticalStackLayout { Spacing = Math.Max(4, 6 * factor), VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center };
        stack.Add(L(title, 14, "#83D5F4", true)); stack.Add(value); return stack;
    }
    /// <summary>
    /// Padding scales with factor but has minimums. For factor 0.5 and verticalPadding 10,
    /// horizontal is max(12, 9) = 12 and vertical is max(6, 5) = 6.
    /// </summary>
    private Microsoft.Maui.Controls.Border ChromeBar(View content, double verticalPadding = 10) => new() {
        Content = content, Padding = new Thickness(Math.Max(12, 18 * factor), Math.Max(6, verticalPadding * factor)),
        Background = PosTheme.Gradient(appearance.HeaderTop, appearance.HeaderBottom), Stroke = PosTheme.C(appearance.Border), StrokeThickness = 1,
        StrokeShape = new RoundRectangle { CornerRadius = Math.Max(14, 18 * factor) }
    };
    private async Task ShowEmployeeClock()
    {
        // Uses the same busy guards as the catalog flow, but without the session check. An online
        // gateway and authorization are required before the page opens.
        if (editing || loading || loadingProductList || pendingWrites != 0 || store is null) return;
        if (commercialGateway is null || !commercialGateway.Online)
        { await Message("Employee time clock", "Time clock requires the configured online connection."); return; }
        if (!await Authorize(PosOperation.EmployeeClock)) return;
        editing = true;
        try
        {
            var page = new EmployeeClockPage(commercialGateway, store, stationNumber);
            await ShowDialogAsync(page);
            var result = await page.Answer;
            // A null result means the page closed without saving a punch.
            if (result is null) return;
            // A result without ClockOut is a clock-in. One with ClockOut also prints the elapsed
            // time.
            var action = result.ClockOut is null ? "Clock-in saved" : "Clock-out saved";
            Status(action + " · " + result.Name, false);
            var report = "EMPLOYEE TIME CLOCK\n\n"
                + result.Name + "\nEmployee: " + result.EmployeeId
                + "\nEntry: " + result.Sequence + "\n\n"
                + "Clock in:  " + result.ClockIn.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            if (result.ClockOut is { } clockOut)
            {
                // Hours come from the truncated TotalHours, so a shift of 26 hours 5 minutes 9
                // seconds prints 26:05:09 instead of wrapping past 24.
                var elapsed = clockOut - result.ClockIn;
                report += "\nClock out: "
                    + clockOut.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture)
                    + $"\nElapsed:   {(int)elapsed.TotalHours}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
            }
            await ShowDialogAsync(new PosTextReportPage(action, report,
                () => PrintRegisterText(commercialGateway.TargetId, action, report), "Print receipt", false, null, null, "Close"));
        }
        finally { editing = false; FocusCode(); }
    }
    private bool Commercial => commercialGateway is not null;
    /// <summary>
    /// True only when the sync manager has a sale client for this target and station.
    /// </summary>
    private bool SaleQueueEnabled => Commercial && SyncProcessManager.SaleClient(commercialGateway.TargetId, stationNumber) is not null;
    /// <summary>
    /// Prefers the local sale queue's invoice and closeout floors and its fixed opening cash,
    /// stamped with the current UTC time. The gateway is asked only when no queue client exists.
    /// </summary>
    private async Task<CommercialNumberSeed> ReadSaleNumberSeed(CancellationToken cancellation)
    {
        var queue = SyncProcessManager.SaleClient(commercialGateway.TargetId, stationNumber);
        if (queue is not null) return new CommercialNumberSeed(
            commercialGateway.TargetId, stationNumber, queue.InvoiceFloor, queue.CloseoutFloor, queue.FixedOpeningCash, DateTimeOffset.UtcNow);
        return await commercialGateway.ReadNumberSeedAsync(stationNumber, cancellation);
    }
    /// <summary>
    /// Reuses a receipt already stored for the sale if it belongs to this target and closeout, and
    /// throws SaleConflictException otherwise. Without one, it reserves a new number in the local
    /// number store and records it on the sale, together with the queue's client id when there is a
    /// queue.
    /// </summary>
    private async Task AssignCommercialInvoice()
    {
        var disk = store; var sale = session.Current;
        var existing = await Task.Run(() => disk.ReadCommercialReceipt(sale.Header.SaleId));
        if (existing is not null)
        {
            if (existing.TargetId != commercialGateway.TargetId || existing.Closeout != commercialRegister.Number.Closeout)
                throw new OblaRo.Core.SaleConflictException("This saved payment belongs to another register. Review its receipt before continuing.");
            commercialReceipt = existing;
        }
        else
        {
            // The number store is created once and kept in the field for later sales.
            commercialNumbers ??= await Task.Run(() => new CommercialNumberStore(System.IO.Path.Combine(AppContext.BaseDirectory, "Data", "commercial-numbers.sqlite")));
            CommercialNumberSeed seed;
            CommercialReceipt receipt;
            // The 20-second token covers the seed read. The reservation itself does not take the
            // token.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            {
                seed = await Task.Run(() => ReadSaleNumberSeed(timeout.Token));
                receipt = await Task.Run(() => commercialNumbers.ReserveReceipt(sale.Header, commercialRegister.Number, seed, DateTimeOffset.Now));
            }
            var queue = SyncProcessManager.SaleClient(commercialGateway.TargetId, stationNumber);
            await Task.Run(() => disk.AssignCommercialReceipt(sale, receipt, queue?.Peer.ClientId));
            commercialReceipt = receipt;
        }
        // Records which sale the receipt belongs to. UpdateCommercialCheckout shows Pending for
        // any other sale.
        commercialReceiptSale = sale.Header.SaleId;
        if (invoiceLabel is not null) invoiceLabel.Text = commercialReceipt.Invoice;
    }
    private bool HasNewPaymentBalance(TenderKind kind)
    {
        var sale = session.Current;
        // All three values must be nonzero. A null Tenders or Cash counts as nonzero, because a
        // null compared with 0 is not equal. So Tenders null, a cash balance of 5 and a due amount
        // of 5 give true.
        if (sale.Header.Tenders?.Remaining != 0 && sale.Header.Cash?.Balance != 0 && DualPricing.Due(sale, kind) != 0m) return true;
        Status("There is no remaining balance to pay.", false); return false;
    }
    private async Task<bool> SendCommercialReceipt()
    {
        // A non-commercial page returns true at once. A commercial sale that is not TenderSettled
        // or CashSettled returns false.
        if (!Commercial || store is null || session is null || session.Current.Header.Status is not ("TenderSettled" or "CashSettled")) return !Commercial;
        var disk = store; var paid = session.Current;
        var completion = await System.Threading.Tasks.Task.Run(() => disk.ReadFinalization(paid.Header.SaleId));
        // The stored finalization must match the current revision, station and cashier. Otherwise
        // a SaleConflictException is thrown, so the saved payment is kept as it is.
        if (completion is null || completion.Snapshot.Header.Revision != paid.Header.Revision || completion.Snapshot.Header.Station != paid.Header.Station || completion.Snapshot.Header.Cashier != paid.Header.Cashier)
            throw new OblaRo.Core.SaleConflictException("The local paid sale could not be verified. Its saved payment must be preserved.");
        OblaRo.Core.CompletedSale.Read(completion.Snapshot);
        // The handoff runs in the background, and the method returns true without waiting for it.
        QueuePaidSaleWork(paid.Header.SaleId, commercialReceipt?.Invoice ?? "", disk);
        return true;
    }
    private void QueuePaidSaleWork(Guid saleId, string invoice, SqliteSaleStore disk)
    {
        // Background step: makes sure the receipt handoff exists, starts sync if the sale is
        // queued and wakes the receipt dispatcher. Errors are recorded as Pending and not thrown.
        _ = Task.Run(() =>
        {
            try
            {
                disk.EnsurePaidReceiptHandoff(saleId);
                if (disk.IsCommercialSaleQueued(saleId)) SyncProcessManager.Start(false);
                receiptDispatcher?.Wake();
            }
            catch (Exception error)
            {
                OblaRo.Core.PaidSaleDiagnostics.Record("Kiosk.PaidSaleHandoff", saleId, invoice, "Pending", error);
            }
            finally
            {
                // The output dispatcher is started here after the handoff and also on the calling
                // thread below. A startup error in either place is only recorded.
                try { StartPaidOutputDispatcher(); }
                catch (Exception error)
                {
                    OblaRo.Core.PaidSaleDiagnostics.Record("Kiosk.PaidOutputStartup", saleId, invoice, "Pending", error);
                }
            }
        });
        try
        {
            StartDetailDispatcher();
            StartPaidOutputDispatcher();
        }
        catch (Exception error)
        {
            OblaRo.Core.PaidSaleDiagnostics.Record("Kiosk.PaidBackgroundStartup", saleId, invoice, "Pending", error);
        }
    }
    private bool RecordPaidSaleEvent(OblaRo.Core.CommercialSalePosting posting, string operation, Exception error, string outcome = "Pending", SqliteSaleStore eventStore = null,
        [CallerFilePath] string file = "", [CallerLineNumber] int line = 0, [CallerMemberName] string member = "")
    {
        // Diagnostics are recorded first, so the error is logged even if writing the event fails.
        var recorded = OblaRo.Core.PaidSaleDiagnostics.Record("Kiosk." + operation, posting.SaleId, posting.Receipt.Invoice, outcome, error, file, line, member);
        try
        {
            // Writes to the given store, or to the page store when none is given. With neither, it
            // returns the diagnostics result.
            var target = eventStore ?? store;
            if (target is null) return recorded;
            // Any outcome other than Pending is stored as Review. The detail joins operation,
            // outcome, exception type and the caller's file name, line and member, which the
            // caller attributes fill in.
            target.RecordReceiptPostingEvent(new OblaRo.Core.ReceiptPostingEvent(posting.SaleId, posting.Receipt.Invoice, DateTimeOffset.UtcNow,
                outcome == "Pending" ? "Pending" : "Review",
                operation + " · " + outcome + " (" + error.GetType().Name + ") · " + System.IO.Path.GetFileName(file) + ":" + line.ToString() + " " + member, "", ""));
            return true;
        }
        catch (Exception failure)
        {
            OblaRo.Core.PaidSaleDiagnostics.Record("Kiosk.PaidSaleEvent", posting.SaleId, posting.Receipt.Invoice, "Pending", failure);
            return recorded;
        }
    }
    private void UpdateCommercialCheckout()
    {
        if (!Commercial || session is null) return;
        // The invoice number is shown only when the held receipt belongs to the current sale;
        // otherwise the label reads Pending.
        if (invoiceLabel is not null) invoiceLabel.Text = commercialReceiptSale == session.Current.Header.SaleId ? commercialReceipt?.Invoice ?? "Pending" : "Pending";
        var completed = session.Current.Header.Status == "TenderSettled" || session.Current.Header.Status == "CashSettled";
        // Only a settled sale with all checkout controls present hides the notice. Other states
        // leave it unchanged.
        if (!completed || checkoutNotice is null || checkoutMessage is null || checkoutAction is null) return;
        checkoutNotice.IsVisible = false;
    }
    private async Task ShowClosedRegisterOutput(SqliteSaleStore disk, OblaRo.Core.CommercialRegisterClose closed, OblaRo.Core.ReceiptFormatProfile format, bool pending)
    {
        // The on-screen text uses the passed format. Printing reads the closeout receipt profile
        // again and formats with the final argument false.
        var text = OblaRo.Core.FoxProCloseoutReport.Format(closed.Report, format, closed, "Z-OUT CLOSE REPORT", null, cashier.Id, true);
        // Automatic output starts before the dialog opens, and its task is handed to the dialog.
        var automaticOutput = OutputCommercialCloseOnce(disk, closed, format);
        await ShowDialogAsync(new PosTextReportPage(pending ? "Register closed locally · Sync pending" : "Register closed", text,
            async () =>
            {
                var profile = await ReadCloseoutReceiptProfile();
                return await PrintCloseoutReport(closed.Report.Register.Number.TargetId,
                    "Closed register " + closed.Number,
                    OblaRo.Core.FoxProCloseoutReport.Format(closed.Report, profile, closed, "Z-OUT CLOSE REPORT", null, cashier.Id, false),
                    profile);
            },
            "Print report", true, null, () => automaticOutput, "Exit to login"));
    }
}
