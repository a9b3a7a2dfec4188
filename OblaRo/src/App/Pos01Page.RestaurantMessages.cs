/*
 * Handles the restaurant screen's messages. Each message has a type string and a JSON body, and
 * the handler routes it to the sale session, the store, the catalog or a dialog. It then records
 * the outcome in page fields such as restaurantView, restaurantNotice, restaurantGuest and several
 * sequence counters. Each case reads its fields through the helpers at the end: missing or
 * mistyped values become "" or 0, and ids are resolved against the cached restaurantChecks and
 * restaurantTables lists, which throw when a listed item has changed. Cases that edit checks first
 * pass CanEditItems and Authorize, and most of them end with RefreshRestaurantChecksAsync so the
 * cached lists follow the store. Failures become a notice, and the finally block always queues the
 * new sale state.
 */
using OblaRo.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.App;

public sealed partial class Pos01Page
{
    /// <summary>
    /// Runs one screen message to completion. The early return below sits outside the try, so it
    /// skips the finally. A return inside a case, such as a failed permission check, still reaches
    /// the finally and queues the sale state.
    /// </summary>
    private async Task HandleRestaurantMessageAsync(string type, JsonElement message)
    {
        if (!Restaurant || session is null) return;
        try
        {
            try
            {
                // Cleared at the start of every message, so a notice on screen always belongs to
                // the latest message. Cases that succeed without setting one leave it empty.
                restaurantNotice = "";
                switch (type)
                {
                    case "restaurant-view":
                    {
                        var view = RestaurantText(message, "view");
                        // Only these three views are accepted here. In this handler "payment" is
                        // set only by restaurant-payment-open, and any other value is dropped
                        // without a notice.
                        if (view is not ("tables" or "order" or "split")) return;
                        // Restaurant data is prepared on first use. The checks are then refreshed
                        // before the view changes, so the new view draws from current lists.
                        if (!restaurantInitialized) await PrepareRestaurantAsync();
                        await RefreshRestaurantChecksAsync();
                        restaurantView = view;
                        if (view == "tables")
                        {
                            restaurantFloorMode = "tables";
                            restaurantCheckTableId = "";
                            // The counter changes on every request, so two requests in a row stay
                            // distinct even when the floor mode and the table are unchanged.
                            restaurantFloorRequest++;
                        }
                        // Previewed check items are kept only for the split view; every other view
                        // drops them.
                        if (view != "split")
                            restaurantCheckItems.Clear();
                        break;
                    }
                    case "restaurant-check-list":
                    {
                        if (!restaurantInitialized) await PrepareRestaurantAsync();
                        await RefreshRestaurantChecksAsync();
                        restaurantView = "tables";
                        // Same as the tables view, except the floor opens in checks mode.
                        restaurantFloorMode = "checks";
                        restaurantCheckTableId = "";
                        restaurantFloorRequest++;
                        restaurantCheckItems.Clear();
                        break;
                    }
                    case "restaurant-check-items":
                    {
                        // The clicked check must still be listed at the version the screen sent,
                        // and it is always read. Other visible ids are added only when they are
                        // strings, parse as a Guid and appear in the cached checks. Bad entries
                        // are skipped rather than failing the request.
                        var link = RequestedCheckLink(message);
                        var checkIds = new HashSet<Guid> { link.Id };
                        if (message.TryGetProperty("visibleCheckIds", out var visible)
                            && visible.ValueKind == JsonValueKind.Array)
                        {
                            // At most 64 array elements are examined, so a large list costs a
                            // bounded number of lookups.
                            foreach (var item in visible.EnumerateArray().Take(64))
                            {
                                if (item.ValueKind == JsonValueKind.String
                                    && Guid.TryParse(item.GetString(), out var checkId)
                                    && restaurantChecks.Any(check => check.Order.Id == checkId))
                                    checkIds.Add(checkId);
                            }
                        }
                        // The set keeps each id once. For example, clicked A with visible [A, B,
                        // junk] reads {A, B}.
                        await ReadRestaurantCheckItemsAsync(link, checkIds);
                        break;
                    }
                    case "restaurant-check-history":
                        // The area and status filters, generation and offset are passed through; a
                        // missing value arrives as "" or 0.
                        await ReadRestaurantHistoryAsync(RestaurantText(message, "areaId"),
                            RestaurantText(message, "status"), RestaurantInt(message, "generation"),
                            RestaurantInt(message, "offset"));
                        break;
                    case "restaurant-check-receipt":
                        await OpenRestaurantHistoryAsync(RestaurantText(message, "key"),
                            RestaurantInt(message, "generation"));
                        break;
                    case "restaurant-layout-save":
                    {
                        // Without a layout property nothing is saved and no notice is set. If the
                        // save throws, the catch also copies the notice into
                        // restaurantLayoutSaveError.
                        if (!message.TryGetProperty("layout", out var layout)) break;
                        await SaveRestaurantLayoutAsync(RestaurantText(message, "areaId"),
                            RestaurantText(message, "layoutRevision"), layout);
                        break;
                    }
                    case "restaurant-department":
                    {
                        // Choosing a department opens the first section in restaurantTree that has
                        // that DepartmentId, or section 0 when none does. Department 0 always
                        // means section 0. The query is reset to "" and the page to 0.
                        var department = RestaurantInt(message, "department");
                        var section = department != 0
                            ? restaurantTree.Sections.FirstOrDefault(candidate => candidate.DepartmentId == department)?.Id ?? 0
                            : 0;
                        await ReadRestaurantProductsAsync(department, section, "", 0);
                        break;
                    }
                    case "restaurant-catalog":
                        await ReadRestaurantProductsAsync(RestaurantInt(message, "department"),
                            RestaurantInt(message, "section"), RestaurantText(message, "query"),
                            RestaurantInt(message, "page"));
                        break;
                    case "restaurant-products":
                        await ReadRestaurantScrollPageAsync(RestaurantInt(message, "generation"),
                            RestaurantInt(message, "page"), RestaurantInt(message, "windowStart"),
                            RestaurantInt(message, "windowEnd"));
                        break;
                    case "restaurant-item-detail":
                    {
                        // Details are shown only on the order view and only for the current
                        // catalog generation. A request from an older catalog page is dropped
                        // without a notice.
                        if (restaurantView != "order"
                            || RestaurantInt(message, "generation") != restaurantCatalogGeneration)
                            break;
                        // Needs a catalog that can return restaurant products and an installation
                        // for the image root; without them the request ends quietly.
                        if (catalog is not IRestaurantCatalog detailCatalog || posInstallation is null)
                            break;
                        // The product must be on one of the loaded pages with both the same id and
                        // the same barcode. Otherwise the user is asked to choose again.
                        var detailChoice = restaurantProductPages.Values
                            .SelectMany(page => page.Products)
                            .FirstOrDefault(product => IsRequestedRestaurantProduct(message, product))
                            ?? throw new InvalidOperationException("This menu page changed. Choose the item again.");
                        // The lookup is limited to 12 seconds and runs on the thread pool through
                        // Task.Run. The using disposes the token source on every path, including
                        // the break below.
                        using (var detailTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
                        {
                            var detail = await Task.Run(() =>
                                detailCatalog.RestaurantProductAsync(detailChoice.Id, detailTimeout.Token));
                            // Checked again after the await: if the page went inactive or the
                            // catalog generation moved while waiting, no dialog opens.
                            if (!active || RestaurantInt(message, "generation") != restaurantCatalogGeneration)
                                break;
                            // A null result, or an id or barcode that differs from the listed one,
                            // means the item changed since the page was sent.
                            if (detail is null || detail.Id != detailChoice.Id || detail.Barcode != detailChoice.Barcode)
                                throw new InvalidOperationException("This item is no longer available.");
                            await ShowDialogAsync(new ItemDetailDialog(detail.Name, posInstallation.ImageRoot,
                                detail.Image));
                        }
                        break;
                    }
                    case "restaurant-add":
                    {
                        // Returns without a notice when RestaurantReadyForProduct is false or the
                        // catalog or installation is missing; the finally still queues the state.
                        if (!RestaurantReadyForProduct() || catalog is null || posInstallation is null) return;
                        var selected = restaurantProductPages.Values
                            .SelectMany(page => page.Products)
                            .FirstOrDefault(product => IsRequestedRestaurantProduct(message, product))
                            ?? throw new InvalidOperationException("This menu page changed. Choose the item again.");
                        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
                        {
                            // A catalog that does not implement IRestaurantCatalog gives null
                            // here, which the next check reports as no longer available.
                            var product = catalog is IRestaurantCatalog restaurantCatalog
                                ? await Task.Run(() =>
                                    restaurantCatalog.RestaurantProductAsync(selected.Id, timeout.Token))
                                : null;
                            if (product is null || product.Id != selected.Id || product.Barcode != selected.Barcode)
                                throw new InvalidOperationException("This item is no longer available.");
                            // The view moves to the order once the item is found, before it is added:
                            // the state showing the new line goes out while the add still runs, and a
                            // request sent on it (Pay) must not be overwritten by a later move. A failed
                            // lookup above leaves the view as it was.
                            restaurantView = "order";
                            await AddCatalogProduct(product, null, null, null, null, null, null);
                        }
                        break;
                    }
                    case "restaurant-line":
                    {
                        var action = RestaurantText(message, "action");
                        // Unknown actions are ignored without a notice, and so is a sale whose
                        // items cannot be edited.
                        if (action is not ("void" or "quantity" or "price" or "modify") || !CanEditItems()) return;
                        // The row number alone could point at a different line once rows are
                        // rebuilt, so the line's Guid must still be among the current lines before
                        // any action runs.
                        if (!Guid.TryParse(RestaurantText(message, "identity"), out var itemIdentity)
                            || !lines.Any(line => line.LineId == itemIdentity))
                            throw new SaleConflictException("This item changed. Select it again.");
                        // The row is selected first, and the chosen action then runs on the same
                        // line number from the message.
                        SelectLine(RestaurantInt(message, "line"));
                        switch (action)
                        {
                            case "void":
                                await RemoveLineAsync(RestaurantInt(message, "line"));
                                break;
                            case "quantity":
                                await EditLine(RestaurantInt(message, "line"), false);
                                break;
                            case "price":
                                await EditLine(RestaurantInt(message, "line"), true);
                                break;
                            case "modify":
                                await EditSelectedModifiers(RestaurantInt(message, "line"));
                                break;
                        }
                        break;
                    }
                    case "restaurant-select":
                    {
                        // An id that does not parse is ignored. An id that parses but matches no
                        // line throws a conflict that asks the user to reselect.
                        if (!Guid.TryParse(RestaurantText(message, "lineId"), out var selectedIdentity)) return;
                        var selectedLine = lines.FirstOrDefault(line => line.LineId == selectedIdentity)
                            ?? throw new SaleConflictException("This item changed. Select it again.");
                        // The current guest follows the selected line, so selecting a line
                        // switches to its guest.
                        restaurantGuest = selectedLine.RestaurantGuest;
                        SelectLine(selectedLine.Noline);
                        break;
                    }
                    case "restaurant-guest":
                    {
                        // -1 asks for the lowest free guest number. Only live lines count:
                        // Borrador 0 and not ModifierRemovedByEdit. For example, used {0, 1, 2, 4}
                        // gives 3, since the Host's 0 is outside 1..99.
                        var guest = RestaurantInt(message, "guest");
                        if (guest == -1)
                        {
                            var used = lines.Where(line => line.Borrador == 0 && !line.ModifierRemovedByEdit)
                                .Select(line => line.RestaurantGuest)
                                .ToHashSet();
                            guest = Enumerable.Range(1, 99).FirstOrDefault(id => !used.Contains(id));
                            // FirstOrDefault returns 0 when all of 1..99 are used, so 0 here means
                            // the check is full.
                            if (guest == 0)
                                throw new InvalidOperationException("This check already has 99 guests.");
                        }
                        // An explicit value must be from 0 to 99; 0 selects the Host.
                        if (guest < 0 || guest > 99)
                            throw new ArgumentException("Choose a guest from 1 to 99.");
                        restaurantGuest = guest;
                        break;
                    }
                    case "restaurant-assign":
                    {
                        // Ignored without a notice when items cannot be edited or the line id does
                        // not parse.
                        if (!CanEditItems() || !Guid.TryParse(RestaurantText(message, "lineId"), out var lineId)) return;
                        // The session reassigns the line first. The current guest, rows and totals
                        // are then updated from the changed sale.
                        await session.AssignRestaurantGuestAsync(lineId, RestaurantInt(message, "guest"));
                        restaurantGuest = RestaurantInt(message, "guest");
                        RebuildRows();
                        UpdateTotals();
                        // After the rebuild the line is found again by LineId rather than by the
                        // message's row number. A line that is gone leaves the selection as it
                        // was.
                        var assigned = lines.FirstOrDefault(line => line.LineId == lineId);
                        if (assigned is not null)
                            SelectLine(assigned.Noline);
                        break;
                    }
                    case "restaurant-hold":
                    case "restaurant-pause":
                    {
                        // Hold and pause share one path; only pause passes true.
                        if (!CanEditItems() || !await Authorize(PosOperation.RestaurantOrder)) return;
                        await HoldRestaurantAsync(type == "restaurant-pause");
                        break;
                    }
                    case "restaurant-quick-sale":
                    {
                        // Refused while the payment view is shown, as are the other table-changing
                        // cases below.
                        if (RestaurantPaymentVisible || !CanEditItems()
                            || !await Authorize(PosOperation.RestaurantOrder)) return;
                        await StartRestaurantQuickSaleAsync();
                        break;
                    }
                    case "restaurant-assign-table":
                    {
                        if (RestaurantPaymentVisible || !CanEditItems()
                            || !await Authorize(PosOperation.RestaurantOrder)) return;
                        // The target must be in the cached table list, and the sale must already
                        // have a restaurant header. Moving to the same table does nothing.
                        var target = RequestedRestaurantTable(message);
                        var current = session.Current.Header.Restaurant
                            ?? throw new InvalidOperationException("Open a check before choosing its table.");
                        if (current.TableId == target.Id) break;
                        // Rebinds the open sale to the new table and keeps its check name; then
                        // the rows, totals and check list are refreshed.
                        await session.BindRestaurantTableAsync(target, current.CheckName);
                        restaurantView = "order";
                        restaurantNotice = $"Check moved to {target.Name}.";
                        RebuildRows();
                        UpdateTotals();
                        await RefreshRestaurantChecksAsync();
                        break;
                    }
                    case "restaurant-transfer-guest-table":
                    {
                        if (RestaurantPaymentVisible || !CanEditItems()
                            || !await Authorize(PosOperation.RestaurantOrder)) return;
                        await TransferRestaurantGuestAsync(RestaurantInt(message, "guest"),
                            RequestedRestaurantTable(message));
                        break;
                    }
                    case "restaurant-table":
                    {
                        if (!CanEditItems() || !await Authorize(PosOperation.RestaurantOrder)) return;
                        var table = RequestedRestaurantTable(message);
                        // Refreshed first so the count of saved checks on the table is current.
                        await RefreshRestaurantChecksAsync();
                        var tableChecks = restaurantChecks
                            .Where(check => check.Restaurant.TableId == table.Id)
                            .ToArray();
                        // The open sale counts as a check on this table when it is bound here and
                        // has live lines or is backed by a saved order.
                        var currentOnTable = session.Current.Header.Restaurant?.TableId == table.Id
                            && (lines.Any(line => line.Borrador == 0 && !line.ModifierRemovedByEdit)
                                || session.Current.Header.Order is not null);
                        // More than one check on the table shows the list instead of opening one.
                        // For example, one saved check plus an open sale with items gives 2, so
                        // the list is shown.
                        if (tableChecks.Length + (currentOnTable ? 1 : 0) > 1)
                        {
                            ShowRestaurantTableChecks(table);
                            break;
                        }
                        // When the open sale is already on this table and either counts as a check
                        // or is the table's only candidate, the order view simply returns to it.
                        if (session.Current.Header.Restaurant?.TableId == table.Id
                            && (currentOnTable || tableChecks.Length == 0))
                        {
                            restaurantView = "order";
                            break;
                        }
                        // For a quick sale the confirmation may take over the request; when it
                        // returns true nothing else happens here.
                        if (IsRestaurantQuickSale(session.Current) && await ConfirmQuickSaleTableAsync(table, null)) break;
                        // Work in progress, meaning live lines or a saved order, is held before
                        // switching so it stays saved.
                        if (lines.Any(line => line.Borrador == 0) || session.Current.Header.Order is not null)
                            await HoldRestaurantAsync(false);
                        // Exactly one saved check is opened. With none, a new check is named from
                        // the local clock with invariant digits, e.g. 14:32:05 gives "Check
                        // 143205".
                        if (tableChecks.Length == 1)
                            await session.OpenOrderAsync(tableChecks[0].Order);
                        else
                            await session.BindRestaurantTableAsync(table,
                                "Check " + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture));
                        // A newly opened check starts on guest 0, the Host.
                        restaurantGuest = 0;
                        restaurantView = "order";
                        RestaurantCurrentChanged($"Table {table.Name} opened.");
                        await RefreshRestaurantChecksAsync();
                        break;
                    }
                    case "restaurant-open":
                    {
                        if (!CanEditItems() || !await Authorize(PosOperation.RestaurantOrder)) return;
                        // The chosen check must match its listed version. Whether the request came
                        // from split is read before restaurantView is overwritten below.
                        var chosen = RequestedCheckLink(message);
                        var fromSplit = restaurantView == "split";
                        // Outside split, replacing a quick sale asks for confirmation using the
                        // chosen check's table; a true answer ends the request.
                        if (!fromSplit && IsRestaurantQuickSale(session.Current))
                        {
                            var chosenTableId = restaurantChecks
                                .Single(check => check.Order.Id == chosen.Id)
                                .Restaurant.TableId;
                            var chosenTable = restaurantTables.SingleOrDefault(table => table.Id == chosenTableId)
                                ?? throw new SaleConflictException("This table changed. Choose it again.");
                            if (await ConfirmQuickSaleTableAsync(chosenTable, chosen)) break;
                        }
                        // The open sale is held first when it has live lines or a saved order, so
                        // nothing is lost by opening another check.
                        if (lines.Any(line => line.Borrador == 0) || session.Current.Header.Order is not null)
                            await HoldRestaurantAsync(false);
                        await session.OpenOrderAsync(chosen);
                        restaurantGuest = 0;
                        restaurantView = fromSplit ? "split" : "order";
                        if (fromSplit)
                            restaurantSplitReturnSequence++;
                        RestaurantCurrentChanged("Saved check opened.");
                        await RefreshRestaurantChecksAsync();
                        break;
                    }
                    case "restaurant-rename-check":
                    {
                        // Renaming is allowed only from the tables view. Session and store are
                        // copied to locals because the dialog waits on the user, and the copies
                        // are compared afterwards.
                        if (restaurantView != "tables" || store is null || !CanEditItems()
                            || !await Authorize(PosOperation.RestaurantOrder)) return;
                        var renameSession = session;
                        var renameStore = store;
                        var renameSource = renameSession.Current;
                        // The screen sends the open sale's id as currentId; it is compared in "D"
                        // form, with hyphens and no braces. Any other value renames a listed saved
                        // check.
                        var renamingCurrent = RestaurantText(message, "currentId")
                            == renameSource.Header.SaleId.ToString("D");
                        var renameLink = renamingCurrent ? null : RequestedCheckLink(message);
                        var currentName = renamingCurrent
                            ? renameSource.Header.Restaurant?.CheckName
                            : restaurantChecks.Single(check => check.Order.Id == renameLink!.Id).Restaurant.CheckName;
                        if (currentName is null)
                            throw new InvalidOperationException("Choose an open restaurant check.");
                        // Names already used by other listed checks are collected; the renamed
                        // saved check's own name is left out. When renaming the open sale,
                        // renameLink is null and every listed name counts as taken.
                        var takenNames = restaurantChecks
                            .Where(check => renameLink is null || check.Order.Id != renameLink.Id)
                            .Select(check => check.Restaurant.CheckName)
                            .ToList();
                        // When a saved check is renamed, the open sale's name is also treated as
                        // taken.
                        if (!renamingCurrent && renameSource.Header.Restaurant is { } currentRestaurant)
                            takenNames.Add(currentRestaurant.CheckName);
                        var namePage = new RestaurantCheckNamePage(currentName, true, takenNames);
                        await ShowDialogAsync(namePage);
                        var renamed = await namePage.Answer;
                        // Cancelling (null) or keeping the same name ends the request without a
                        // notice.
                        if (renamed is null || renamed == currentName) break;
                        // If the session, store, open sale or its revision changed while the
                        // dialog was open, the name is not applied and the user chooses again.
                        if (!ReferenceEquals(session, renameSession) || !ReferenceEquals(store, renameStore)
                            || renameSession.Current.Header.SaleId != renameSource.Header.SaleId
                            || renameSession.Current.Header.Revision != renameSource.Header.Revision)
                            throw new SaleConflictException("The current check changed. Choose the name again.");
                        if (renamingCurrent)
                        {
                            // The open sale is renamed by rebinding it to its own table with the
                            // new name; the table must still be listed.
                            var renameTable = restaurantTables.SingleOrDefault(
                                    table => table.Id == renameSource.Header.Restaurant!.TableId)
                                ?? throw new SaleConflictException("This table changed. Reopen the table list.");
                            await renameSession.BindRestaurantTableAsync(renameTable, renamed);
                        }
                        else
                        {
                            // A saved check is renamed in the store on the thread pool, using the
                            // sale and link captured before the dialog.
                            await Task.Run(() => renameStore.RenameSavedRestaurantCheck(renameSource, renameLink!, renamed));
                        }
                        restaurantNotice = "Check name saved.";
                        await RefreshRestaurantChecksAsync();
                        break;
                    }
                    case "restaurant-check-name":
                    {
                        // Only in split. The answer is stored, and the sequence is bumped so the
                        // screen sees a new value even when the same name is entered twice.
                        if (restaurantView != "split") return;
                        var checkNamePage = new RestaurantCheckNamePage(RestaurantText(message, "name"), false, null);
                        await ShowDialogAsync(checkNamePage);
                        var name = await checkNamePage.Answer;
                        if (name is null) break;
                        restaurantNameInput = name;
                        restaurantNameInputSequence++;
                        break;
                    }
                    case "restaurant-create-check":
                    {
                        if (restaurantView != "split" || !CanEditItems()
                            || !await Authorize(PosOperation.RestaurantOrder)) return;
                        // The new empty check is remembered by id. If the refresh or preview fails
                        // afterwards, the check still exists: the error is recorded and only the
                        // notice changes.
                        var created = await session.CreateRestaurantCheckAsync(RequestedRestaurantTable(message),
                            RestaurantText(message, "name"));
                        restaurantCreatedCheckId = created.Order.Id;
                        restaurantSplitReturnSequence++;
                        restaurantNotice = "Empty check opened. Move a product or Guest into it.";
                        try
                        {
                            await RefreshRestaurantChecksAsync();
                            await ReadRestaurantCheckItemsAsync(created.Order, null);
                        }
                        catch (Exception error)
                        {
                            UiDiagnostics.Record("New empty check preview unavailable", null, null, error);
                            restaurantNotice = "Check created. Reopen Split to refresh the check list.";
                        }
                        break;
                    }
                    case "restaurant-transfer":
                    {
                        if (restaurantView != "split" || !CanEditItems()
                            || !await Authorize(PosOperation.RestaurantOrder)) return;
                        // The source check is taken at its listed version; "current" gives null,
                        // meaning the open sale. The line id is optional.
                        var source = RequestedCheckLink(message, "sourceCheckId", "sourceVersion");
                        Guid? sourceLine = Guid.TryParse(RestaurantText(message, "lineId"), out var parsedLine)
                            ? parsedLine
                            : null;
                        var selection = new RestaurantSplitSelection(source, sourceLine,
                            RestaurantOptionalInt(message, "sourceGuest"));
                        // Exactly one of a line or a guest group must be chosen. Both or neither
                        // throw. For example, a lineId with no sourceGuest is accepted.
                        if (!selection.LineId.HasValue == !selection.Guest.HasValue)
                            throw new ArgumentException("Select a product or one Host/Guest group.");
                        // "current" moves into the open sale, and "new" creates a check on the
                        // requested table. Any other id must be a listed check at targetVersion.
                        // Guest and name are optional.
                        var target = RestaurantText(message, "targetCheckId");
                        var destination = new RestaurantSplitDestination(
                            target == "current",
                            target is "current" or "new"
                                ? null
                                : RequestedCheckLink(message, "targetCheckId", "targetVersion"),
                            target == "new" ? RequestedRestaurantTable(message) : null,
                            RestaurantOptionalInt(message, "targetGuest"),
                            RestaurantText(message, "name"));
                        await session.TransferRestaurantItemsAsync(selection, destination);
                        // Only a JSON true returns the split view to its first check; a missing,
                        // false or string value does not.
                        if (message.TryGetProperty("returnToFirst", out var returnToFirst)
                            && returnToFirst.ValueKind == JsonValueKind.True)
                            restaurantSplitReturnSequence++;
                        // Moving into the open sale with a guest makes that guest current.
                        if (destination.Current && destination.Guest is { } targetGuest)
                            restaurantGuest = targetGuest;
                        RestaurantCurrentChanged("Products and modifiers moved together.");
                        try
                        {
                            await RefreshRestaurantChecksAsync();
                            // A saved destination is previewed if it is still listed after the
                            // refresh. A move to a new table previews the first listed check. A
                            // failure here is reported but leaves the move in place.
                            if (destination.Check is { } destinationCheck)
                            {
                                if (restaurantChecks.FirstOrDefault(check => check.Order.Id == destinationCheck.Id)
                                    is { } moved)
                                    await ReadRestaurantCheckItemsAsync(moved.Order, null);
                            }
                            else if (destination.NewTable is not null
                                     && restaurantChecks.FirstOrDefault() is { } first)
                            {
                                await ReadRestaurantCheckItemsAsync(first.Order, null);
                            }
                        }
                        catch (Exception error)
                        {
                            UiDiagnostics.Record("Moved check preview unavailable", null, null, error);
                            restaurantCheckItems.Clear();
                            restaurantNotice = "Products moved. Reopen Split to refresh the saved checks.";
                        }
                        break;
                    }
                    case "restaurant-move":
                    {
                        if (!CanEditItems() || !await Authorize(PosOperation.RestaurantOrder)) return;
                        // A line id is required; an empty checkId moves the line without a check
                        // link, and any other id must match its listed version.
                        if (!Guid.TryParse(RestaurantText(message, "lineId"), out var moveLineId))
                            throw new ArgumentException("Select an item to move.");
                        await session.MoveRestaurantLineAsync(moveLineId, RequestedRestaurantTable(message),
                            RestaurantText(message, "checkId").Length != 0 ? RequestedCheckLink(message) : null);
                        RestaurantCurrentChanged("Item and its modifiers moved together.");
                        await RefreshRestaurantChecksAsync();
                        break;
                    }
                    case "restaurant-drop-table":
                    {
                        // Dropping onto a table is accepted only on the tables view while payment
                        // is hidden.
                        if (restaurantView != "tables" || RestaurantPaymentVisible || !CanEditItems()
                            || !await Authorize(PosOperation.RestaurantOrder)) return;
                        if (!Guid.TryParse(RestaurantText(message, "lineId"), out var dropLineId))
                            throw new ArgumentException("Select a product to move.");
                        await DropRestaurantItemOnTableAsync(dropLineId, RequestedRestaurantTable(message));
                        break;
                    }
                    case "restaurant-new-order":
                    {
                        if (!CanEditItems() || !await Authorize(PosOperation.RestaurantOrder)) return;
                        // An unknown table returns to the tables view instead of raising an error.
                        var newOrderTable = restaurantTables.SingleOrDefault(
                            table => IsRequestedRestaurantTable(message, table));
                        if (newOrderTable is null)
                        {
                            restaurantView = "tables";
                            break;
                        }
                        // A saved check with no live lines cannot be replaced by a new order and
                        // must be finished or cancelled first. So past this point a hold happens
                        // only when live lines exist.
                        if (!lines.Any(line => line.Borrador == 0) && session.Current.Header.Order is not null)
                            throw new InvalidOperationException(
                                "Finish or cancel the current saved check before opening a new order.");
                        if (lines.Any(line => line.Borrador == 0) || session.Current.Header.Order is not null)
                            await HoldRestaurantAsync(false);
                        // The new order is named from the local clock, like a newly opened table,
                        // and starts on the Host.
                        await session.BindRestaurantTableAsync(newOrderTable,
                            "Check " + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture));
                        restaurantGuest = 0;
                        restaurantView = "order";
                        RestaurantCurrentChanged("New order opened. Previous items remain saved.");
                        await RefreshRestaurantChecksAsync();
                        break;
                    }
                    case "restaurant-area-update":
                    case "restaurant-area-delete":
                    {
                        // Area and table setup needs the RestaurantSetup permission, not the order
                        // permission.
                        if (!await Authorize(PosOperation.RestaurantSetup)) return;
                        // The area must still be listed; the same case updates the name or
                        // deletes, depending on the message type.
                        var area = restaurantAreas.SingleOrDefault(
                                candidate => IsRequestedRestaurantArea(message, candidate))
                            ?? throw new SaleConflictException("This area changed. Reopen Setup.");
                        if (type == "restaurant-area-update")
                            await session.UpdateRestaurantAreaAsync(area, RestaurantText(message, "name"));
                        else
                            await session.DeleteRestaurantAreaAsync(area);
                        restaurantNotice = type == "restaurant-area-update" ? "Area saved." : "Area deleted.";
                        await RefreshRestaurantChecksAsync();
                        break;
                    }
                    case "restaurant-table-update":
                    case "restaurant-table-delete":
                    {
                        if (!await Authorize(PosOperation.RestaurantSetup)) return;
                        // Delete passes null as the replacement. Update passes a copy of the
                        // listed table with a new area, name and seat count; a missing seat count
                        // reads as 0.
                        var changedTable = RequestedRestaurantTable(message);
                        await session.ChangeRestaurantTableAsync(changedTable,
                            type == "restaurant-table-delete"
                                ? null
                                : changedTable with
                                {
                                    AreaId = RestaurantText(message, "areaId"),
                                    Name = RestaurantText(message, "name"),
                                    Seats = RestaurantInt(message, "seats")
                                });
                        restaurantNotice = type == "restaurant-table-update" ? "Table saved." : "Table deleted.";
                        // Rows and totals are rebuilt after the table change, before the check
                        // list is refreshed.
                        RebuildRows();
                        UpdateTotals();
                        await RefreshRestaurantChecksAsync();
                        break;
                    }
                    case "restaurant-gratuity-taxes":
                        // The mask is read as an int, 0 when missing or not an int.
                        await SaveRestaurantGratuityTaxes(RestaurantInt(message, "mask"));
                        break;
                    case "restaurant-area-create":
                    {
                        if (!await Authorize(PosOperation.RestaurantSetup)) return;
                        await session.CreateRestaurantAreaAsync(RestaurantText(message, "name"));
                        restaurantNotice = "Area created.";
                        await RefreshRestaurantChecksAsync();
                        break;
                    }
                    case "restaurant-table-create":
                    {
                        if (!await Authorize(PosOperation.RestaurantSetup)) return;
                        await session.CreateRestaurantTableAsync(RestaurantText(message, "areaId"),
                            RestaurantText(message, "name"), RestaurantInt(message, "seats"));
                        restaurantNotice = "Table created.";
                        await RefreshRestaurantChecksAsync();
                        break;
                    }
                    case "restaurant-print-guest":
                        // Prints for one guest; restaurant-print-order passes null for the whole
                        // order.
                        await ShowRestaurantGuestReceipt(RestaurantInt(message, "guest"));
                        break;
                    case "restaurant-print-order":
                        await ShowRestaurantGuestReceipt(null);
                        break;
                    case "restaurant-payment-open":
                    {
                        // The payment view opens with its state reset every time.
                        if (!RestaurantReadyForProduct()) return;
                        ResetRestaurantPayment();
                        restaurantView = "payment";
                        break;
                    }
                    case "restaurant-payment-split":
                        await ConfigureRestaurantPaymentSplit(false);
                        break;
                    case "restaurant-payment-clear":
                        await ConfigureRestaurantPaymentSplit(true);
                        break;
                    case "restaurant-payment-ticket":
                        await SelectRestaurantPaymentTicket(RestaurantInt(message, "ticket"));
                        break;
                    case "restaurant-payment-submit":
                        await SubmitRestaurantPayment(RestaurantText(message, "method"));
                        break;
                    case "restaurant-pay":
                    {
                        if (!RestaurantReadyForProduct()) return;
                        // Each tender runs only when its conditions hold. An unknown kind pays
                        // nothing, but the check list is still refreshed.
                        switch (RestaurantText(message, "kind"))
                        {
                            case "cash":
                                // Cash is offered when there is no catalog or the installation is
                                // commercial.
                                if (catalog is null || Commercial)
                                    await PracticeCash(null, false, true);
                                break;
                            case "credit":
                                // Credit needs Commercial, and it is shown when no installation is
                                // loaded or when the installation does not hide credit.
                                if (Commercial
                                    && (posInstallation is null || !posInstallation.PaymentVisibility.HideCredit))
                                    await JalreraTender(TenderKind.Credit, 0m, null);
                                break;
                            case "check":
                                // HideCheck != true also covers a missing installation, so the
                                // check tender is shown in that case.
                                if ((catalog is null || Commercial)
                                    && posInstallation?.PaymentVisibility.HideCheck != true)
                                    await PracticeTender(TenderKind.Check, null, false, false);
                                break;
                        }
                        await RefreshRestaurantChecksAsync();
                        break;
                    }
                }
            }
            catch (Exception error)
            {
                UiDiagnostics.Record("Restaurant operation unavailable", null, null, error);
                // Messages from argument, invalid-operation and conflict exceptions go through
                // UserFacingMessages.Text. Every other error gets a general message saying saved
                // items were kept.
                restaurantNotice = error is ArgumentException or InvalidOperationException or SaleConflictException
                    ? UserFacingMessages.Text(error.Message)
                    : "The operation could not be completed. Your saved items were kept. Try again.";
                // A failed layout save also keeps its message in restaurantLayoutSaveError.
                if (type == "restaurant-layout-save")
                    restaurantLayoutSaveError = restaurantNotice;
                StatusError(restaurantNotice);
                try
                {
                    // The lists are refreshed after a failure so the screen shows what the store
                    // holds. A failed refresh is ignored, so the original notice stays.
                    await RefreshRestaurantChecksAsync();
                }
                catch
                {
                }
            }
        }
        finally
        {
            // Runs for every outcome inside the outer try: success, early return or handled error.
            RefreshScaleInputScope();
            QueueSaleState();
        }
    }
    // The restaurant screen's request fields. Missing keys and values that are not strings read as
    // "", and missing or non-integer numbers as 0.
    private static string RestaurantText(JsonElement message, string key) =>
        message.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    /// <summary>
    /// A fractional number, or one outside the int range, reads as 0, like a missing key.
    /// </summary>
    private static int RestaurantInt(JsonElement message, string key) =>
        message.TryGetProperty(key, out var value) && value.TryGetInt32(out var number) ? number : 0;
    /// <summary>A guest number: null when absent; 0 is the Host and 1 to 99 the guests.</summary>
    private static int? RestaurantOptionalInt(JsonElement message, string key)
    {
        // An absent key or a JSON null gives null. Anything else must be an int from 0 to 99, so
        // -1 or 100 throws.
        if (!message.TryGetProperty(key, out var property) || property.ValueKind == JsonValueKind.Null) return null;
        if (!property.TryGetInt32(out var number) || number < 0 || number > 99)
            throw new ArgumentException("Choose Host or a guest from 1 to 99.");
        return number;
    }
    /// <summary>The listed check of checkId at version; a check saved since the list was sent counts as changed.</summary>
    private NamedOrderLink RequestedCheckLink(JsonElement message) => RequestedCheckLink(message, "checkId", "version");
    /// <summary>"current" (the open sale) is null; any other id must come with the listed version.</summary>
    private NamedOrderLink RequestedCheckLink(JsonElement message, string key, string versionKey)
    {
        // "current" gives null for the open sale.
        string id = RestaurantText(message, key);
        if (id == "current") return null!;
        // Any other id needs an integer version. The listed check must match both the id in "D"
        // form and that version; a newer save gives a conflict instead.
        if (!message.TryGetProperty(versionKey, out var version) || !version.TryGetInt64(out var expected))
            throw new ArgumentException("Select an available check.");
        return restaurantChecks.SingleOrDefault(x => x.Order.Id.ToString("D") == id && x.Order.Version == expected)?.Order
            ?? throw new SaleConflictException("This check changed. Open the refreshed check list.");
    }
    /// <summary>
    /// Both id and barcode must match, so a product that kept its id but changed barcode is not
    /// found.
    /// </summary>
    private static bool IsRequestedRestaurantProduct(JsonElement message, PosProduct product) =>
        product.Id == RestaurantInt(message, "productId") && product.Barcode == RestaurantText(message, "code");
    private static bool IsRequestedRestaurantTable(JsonElement message, RestaurantTable table) =>
        table.Id == RestaurantText(message, "tableId");
    private static bool IsRequestedRestaurantArea(JsonElement message, RestaurantArea area) =>
        area.Id == RestaurantText(message, "areaId");
    /// <summary>
    /// Looks up the table by tableId in the cached list. An unknown id throws
    /// InvalidOperationException, and the handler's catch shows its message to the user.
    /// </summary>
    private RestaurantTable RequestedRestaurantTable(JsonElement message) =>
        restaurantTables.SingleOrDefault(x => x.Id == RestaurantText(message, "tableId"))
        ?? throw new InvalidOperationException("Choose an available table.");
}
