using OblaRo.Core;
using OblaRo.Connection;
using OblaRo.Storage;
using OblaRo.Wpf;
using System.Text.Json;

namespace OblaRo.App;
public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Moves one line, with its modifiers, from the open check to a check at another table. It asks
    /// for a target check only when the table holds more than one.
    /// </summary>
    private async Task DropRestaurantItemOnTableAsync(Guid lineId, RestaurantTable table)
    {
        var current = session;
        if (current is null) return;
        var source = current.Current;
        RestaurantRules.RequireSplittable(source);
        // Draft lines and modifiers already removed by an edit are never moved. A line that
        // vanished since the view was drawn throws instead of moving something else.
        var item = source.Lines.SingleOrDefault(x => x.LineId == lineId && x.Borrador == 0 && !x.ModifierRemovedByEdit)
            ?? throw new SaleConflictException("This item changed. Select it again.");
        // Only a parent line can be moved, so a modifier is never split away from its product.
        if (item.ModifierParentId != Guid.Empty) throw new InvalidOperationException("Move the product handle with all its modifiers.");
        if (source.Header.Restaurant?.TableId == table.Id)
        {
            restaurantNotice = "This item already belongs to " + table.Name + ".";
            return;
        }
        var checks = await current.ListRestaurantChecksAsync();
        var saved = checks.Where(x => x.Restaurant.TableId == table.Id).ToArray();
        // With exactly one saved check at the table, that check is the target without asking. With
        // none, target stays null and a new check is created.
        RestaurantCheckSummary target = saved.Length == 1 ? saved[0] : null;
        if (saved.Length > 1)
        {
            var labels = saved.Select((check, index) => $"{index + 1}. {check.Restaurant.CheckName} · ${N(check.Total)}").ToArray();
            var selected = await DisplayActionSheetAsync(
                "Choose a check at " + table.Name, "Cancel", null, labels.Append("New check").ToArray());
            if (selected is null || selected == "Cancel") return;
            // The "New check" entry is not in labels, so its index is -1 and target stays null.
            // Any other unlisted answer aborts.
            var index = Array.IndexOf(labels, selected);
            if (index >= 0) target = saved[index];
            else if (selected != "New check") return;
        }
        var area = restaurantAreas.FirstOrDefault(x => x.Id == table.AreaId)?.Name;
        var destination = table.Name + (string.IsNullOrWhiteSpace(area) ? "" : " · " + area);
        var message = $"Move {item.Cant:0.####} {CartModifierTree.DisplayDescription(item)} and its modifiers to {destination}?\n\n" +
            "Destination: " + (target?.Restaurant.CheckName ?? "New check") + ".\n" +
            "The item will leave " + (source.Header.Restaurant?.CheckName ?? "the current check") + ".";
        if (!await DisplayAlertAsync("Move item to table", message, "Move item", "Cancel")) return;
        // The dialogs above await the user, so the session or sale may have changed meanwhile. The
        // sale id and revision taken before the prompts must still match, or the move would apply
        // to a stale check.
        if (!ReferenceEquals(current, session) || current.Current.Header.SaleId != source.Header.SaleId
            || current.Current.Header.Revision != source.Header.Revision)
            throw new SaleConflictException("The source check changed. Select the item again.");
        await current.MoveRestaurantLineAsync(lineId, table, target?.Order);
        RestaurantCurrentChanged("Item and modifiers moved to " + destination + ".");
        // The move is already committed at this point. A failed refresh only changes the notice
        // and must not surface as a failed move.
        try { await RefreshRestaurantChecksAsync(); }
        catch (Exception ex)
        {
            UiDiagnostics.Record("Table item transfer refresh unavailable", null, null, ex);
            restaurantNotice = "Item moved to " + destination + ". Reopen Tables to refresh the checks.";
        }
    }
    private void ShowRestaurantTableChecks(RestaurantTable table)
    {
        restaurantView = "tables";
        restaurantFloorMode = "checks";
        restaurantCheckTableId = table.Id;
        // Bumping the counter signals the floor view to redraw. checked makes an overflow throw
        // instead of wrapping to a repeated value.
        restaurantFloorRequest = checked(restaurantFloorRequest + 1);
        restaurantNotice = "Choose a check at " + table.Name + ".";
    }
    /// <summary>
    /// Returns false when the user cancels. A selectedCheck passed by the caller must still exist
    /// at the table, or this throws.
    /// </summary>
    private async Task<bool> ConfirmQuickSaleTableAsync(RestaurantTable table, NamedOrderLink selectedCheck = null)
    {
        var checks = await session.ListRestaurantChecksAsync();
        var tableChecks = checks.Where(x => x.Restaurant.TableId == table.Id).ToArray();
        if (selectedCheck is not null && tableChecks.All(x => x.Order.Id != selectedCheck.Id))
            throw new SaleConflictException("The selected check is no longer available at " + table.Name + ".");
        if (selectedCheck is null && tableChecks.Length > 0)
        {
            var labels = tableChecks.Select((check, index) =>
                $"{index + 1}. {check.Restaurant.CheckName} · ${N(check.Total)}").ToArray();
            var selected = await DisplayActionSheetAsync("Choose the check before adding products", "Cancel", null, labels);
            if (selected is null || selected == "Cancel") return false;
            var index = Array.IndexOf(labels, selected);
            // Unlike the move dialogs, there is no "New check" entry here, so an unknown answer is
            // a conflict rather than a silent return.
            if (index < 0) throw new SaleConflictException("Choose one of the current checks.");
            selectedCheck = tableChecks[index].Order;
        }
        // With no check chosen and none at the table, the table starts a new check under the
        // current check name; a chosen check receives the items.
        if (selectedCheck is null)
            await session.BindRestaurantTableAsync(
                table, session.Current.Header.Restaurant?.CheckName ?? "Check " + session.Current.Header.SaleId.ToString("N")[..12].ToUpperInvariant());
        else
            await session.AppendToOrderAsync(selectedCheck);
        return true;
    }
    /// <summary>
    /// Moves every product of one guest to another table. Guest 0 is the Host and valid guests are
    /// 0 to 99. The -1 default from the command handler fails this check.
    /// </summary>
    private async Task TransferRestaurantGuestAsync(int guest, RestaurantTable table)
    {
        var current = session;
        if (current is null) return;
        var source = current.Current;
        RestaurantRules.RequireSplittable(source);
        // A check that was never held has no order number to transfer from.
        if (source.Header.Order is null)
            throw new InvalidOperationException("Use Hold to save this check before transferring it.");
        var assignment = source.Header.Restaurant ?? throw new InvalidOperationException("Open a saved restaurant check first.");
        if (guest is < 0 or > 99)
            throw new InvalidOperationException("Choose a Host or Guest with products to transfer.");
        if (!source.Lines.Any(line => line.RestaurantGuest == guest && line.Borrador == 0 && !line.ModifierRemovedByEdit))
            throw new InvalidOperationException("Choose a Host or Guest with products to transfer.");
        // Same table: nothing to do, silently.
        if (assignment.TableId == table.Id) return;
        var saved = (await current.ListRestaurantChecksAsync())
            .Where(check => check.Restaurant.TableId == table.Id).ToArray();
        RestaurantCheckSummary target = saved.Length == 1 ? saved[0] : null;
        if (saved.Length > 1)
        {
            var labels = saved.Select((check, index) => $"{index + 1}. {check.Restaurant.CheckName} · ${N(check.Total)}").ToArray();
            var selected = await DisplayActionSheetAsync(
                "Choose a check at " + table.Name, "Cancel", null, labels.Append("New check").ToArray());
            if (selected is null || selected == "Cancel") return;
            var index = Array.IndexOf(labels, selected);
            if (index >= 0) target = saved[index];
            else if (selected != "New check") return;
        }
        var area = restaurantAreas.FirstOrDefault(item => item.Id == table.AreaId)?.Name;
        var destination = table.Name + (string.IsNullOrWhiteSpace(area) ? "" : " · " + area);
        var guestName = guest == 0 ? "Host" : "Guest " + guest;
        if (!await DisplayAlertAsync("Transfer " + guestName,
            "Move " + guestName + " and all its products and modifiers from " + assignment.CheckName + " to " + destination +
            "?\n\nDestination: " + (target?.Restaurant.CheckName ?? "New check") +
            ". Other Guests stay in their current check.", "Transfer", "Cancel")) return;
        // The order is compared too, because a hold during the prompt can give the same sale a new
        // order.
        if (!ReferenceEquals(current, session) || current.Current.Header.SaleId != source.Header.SaleId ||
            current.Current.Header.Revision != source.Header.Revision || current.Current.Header.Order != source.Header.Order)
            throw new SaleConflictException("The check changed. Select it again before transferring.");
        await current.TransferRestaurantItemsAsync(
            new RestaurantSplitSelection(null, null, guest),
            new RestaurantSplitDestination(false, target?.Order, target is null ? table : null));
        restaurantView = "tables";
        restaurantFloorMode = "tables";
        RestaurantCurrentChanged(guestName + " transferred to " + destination + ".");
        try { await RefreshRestaurantChecksAsync(); }
        catch (Exception ex)
        {
            UiDiagnostics.Record("Guest transfer refresh unavailable", null, null, ex);
            restaurantNotice = guestName + " transferred to " + destination + ". Reopen Tables to refresh the checks.";
        }
    }
#if false // Another version of the restaurant command dispatcher (camelCase messages; its floor plan, shared payment, dumbwaiter, gift, split-plan and schedule steps exist nowhere); HandleRestaurantMessageAsync (Pos01Page.RestaurantMessages.cs) holds the current one.
    /// <summary>
    /// Authorization runs for every gated command type before the switch. A failed check returns
    /// without touching any state.
    /// </summary>
    private async Task RestaurantCommandAsync(string type, JsonElement message)
    {
        if ((new[] { "incrementRestaurantQty", "recallCenterCheck", "reprintCenterCheck", "splitRestaurantEvenly",
            "splitRestaurantItems", "splitRestaurantAmount", "combineRestaurantCheck", "moveRestaurantItems", "transferRestaurantGuest" }).Contains(type) &&
            !await Authorize(PosOperation.RestaurantOrder)) return;
        if (type == "releaseRestaurantTable" && !await Authorize(PosOperation.RestaurantOrder)) return;
        // Continuing from the pay view needs the restaurant permission, while elsewhere sales
        // rights suffice.
        if (type == "continueRestaurantOrder" && !await Authorize(restaurantView == "pay" ? PosOperation.RestaurantOrder : PosOperation.RegisterReport)) return;
        // Only a deferred hold needs the pay-later right. A plain hold is not gated here.
        if (type == "holdRestaurant" && message.Json("deferred", false) && !await Authorize(PosOperation.SuspendRecall)) return;
        if ((new[] { "newgift", "giftinvoice",
            "cashpay",
            "cashcountpay",
            "creditpay",
            "cashconfirm",
            "cashcountconfirm",
            "creditconfirm",
            "finish",
            "sessionhistory",
            "savedreceipt",
            "reprintsaved" }).Contains(type) && !await Authorize(PosOperation.Payment)) return;
        if (type == "invoice" && !await Authorize(PosOperation.PayAccount)) return;
        if (type == "removeRestaurant" && !await Authorize(PosOperation.RestaurantOrder)) return;
        if (type == "restaurantSettings" || type == "saveRestaurantGratuityTaxes") { if (!await Authorize(PosOperation.StationMaintenance)) return; }
        if (type == "cancelSale" && !await Authorize(PosOperation.CancelSale)) return;
        switch (type)
        {
            case "tablesHome":
                if (restaurantView == "pay") await ShowRestaurantTablesBeforePayAsync(default);
                else restaurantView = "tables";
                break;
            case "restaurantFloorPlan":
                await ShowRestaurantFloorPlanAsync();
                break;
            case "restaurantTableChecks":
                ShowRestaurantTableChecks((await session.ListRestaurantTablesAsync()).SingleOrDefault(x => x.Id == message.Json<string>("id"))
                    ?? throw new SaleConflictException("This table is no longer available."));
                break;
            case "restaurantFloorMeasure":
                RestaurantFloorMeasure(message);
                break;
            case "restaurantFloorScene":
                RestaurantFloorScene(message);
                break;
            case "restaurantFloorGridPreference":
                // Only the grid size is merged into this station's preferences. Other preference
                // keys are left as they are.
                MergePreferences(JsonSerializer.Serialize(new
                {
                    posId = stationNumber,
                    restaurant = new { floor = new { gridCm = message.Json<decimal>("gridCm") } }
                }, FrontPage.ControlJson));
                break;
            case "restaurantFloorMode":
                restaurantFloorMode = message.Json("mode", "tables");
                // The location and delivery modes do not redraw the floor.
                if (restaurantFloorMode != "location" && restaurantFloorMode != "delivery")
                    restaurantFloorRequest = checked(restaurantFloorRequest + 1);
                break;
            case "clearRestaurantCheckTable":
                // A table bound to a live restaurant check cannot be freed from here.
                if (session?.Current.Header.Restaurant is not null)
                    throw new InvalidOperationException("Cancel this check before returning this table to free.");
                restaurantCheckTableId = null;
                restaurantFloorRequest = checked(restaurantFloorRequest + 1);
                break;
            case "saveRestaurantCheckEmail":
                await SaveRestaurantCheckEmailAsync(message.Json("value", "").Trim());
                break;
            case "moveRestaurantItemsToTable":
                await TransferRestaurantItemsToTableAsync(message, pay: false);
                break;
            case "moveRestaurantGuestToTable":
                await TransferRestaurantGuestAsync(message.Json("guest", -1),
                    (await session.ListRestaurantTablesAsync()).SingleOrDefault(x => x.Id == message.Json<string>("tableId"))
                    ?? throw new SaleConflictException("This table is no longer available."));
                break;
            case "dropRestaurantItemOnTable":
                await DropRestaurantItemOnTableAsync(message.Json<Guid>("line"),
                    (await session.ListRestaurantTablesAsync()).SingleOrDefault(x => x.Id == message.Json<string>("tableId"))
                    ?? throw new SaleConflictException("This table is no longer available."));
                break;
            case "mergeRestaurantPayTables":
                await MergeRestaurantPayTablesAsync(message);
                break;
            case "sharedPaymentReceived":
                await ReceiveSharedPaymentAsync(message.Json("step", "pay"),
                    decimal.Parse(message.Json("received", "0"), System.Globalization.CultureInfo.InvariantCulture));
                break;
            case "sharedBaseChanged":
            {
                var current = shared;
                var operation = message.Json("step", "pay");
                restaurantNotice = current is null ? "" : await RecalculateSharedPaymentBaseAsync(
                    current, operation == "confirm", operation == "drawer", operation == "finish");
                break;
            }
            case "sharedTaxOverride":
            {
                var current = shared;
                var operation = message.Json("step", "pay");
                var parts = message.Json<decimal>("parts");
                var index = message.Json<int>("index");
                // The value arrives as a total across parts and is divided back to a per-part
                // rate, rounded to 5 places. For example, value 16 with parts 2 gives 8.00000.
                // Parts of zero or less yield rate 0.
                var rate = parts <= 0 ? 0 : Math.Round(message.Json<decimal>("value") / parts, 5);
                if (rate is < 0 or > 100) throw new InvalidOperationException("Tax % must be between 0 and 100.");
                var local = current?.TaxRates?.ToArray();
                // Index is 1-based over the five tax slots, so it is written at local[index - 1].
                if (local is null || index is < 1 or > 5)
                    throw new InvalidOperationException("Choose a valid tax type.");
                decimal[] original = null;
                // In table mode the session rates are swapped first. The catch restores the saved
                // rates if applying the shared rates fails. In other modes original stays null.
                if (restaurantTaxMode == "table")
                {
                    original = session.LineTaxRates.ToArray();
                    session.SetDefaultTaxRates(local);
                    await session.RecalculateTotalAsync();
                }
                try
                {
                    local[index - 1] = rate;
                    await SetSharedTaxRatesAsync(current, local, operation == "confirm",
                        operation == "drawer", operation == "finish");
                } catch { session.RestoreLineTaxRates(original); throw; }
                restaurantNotice = "";
                break;
            }
            case "restaurantTaxRatesChanged":
                await RestaurantTaxRatesChangedAsync(message);
                break;
            case "decrementRestaurantQty":
                await LocalRestaurantQuantityAsync(message, -1m);
                restaurantNotice = "";
                break;
            case "incrementRestaurantQty":
            {
                await LocalRestaurantQuantityAsync(message, 1m);
                restaurantNotice = "";
                // Single throws if the line is gone after the quantity change, rather than naming
                // the wrong product.
                var line = lines.Single(item => item.LineId == message.Json<Guid>("line"));
                restaurantNotice = "Added one more " + CartModifierTree.DisplayDescription(line) + ".";
                break;
            }
            case "setRestaurantQty":
                await LocalRestaurantQuantityAsync(message, message.Json<decimal>("cantidad")); restaurantNotice = "";
                break;
            case "quickRestaurant" or "quickRestaurantNow":
            {
                await BeginRestaurantSaleAsync(type, message.Json("srv", 1), message.Json("tableId", ""),
                    message.Json("source", "coverage"));
                break;
            }
            case "adminRestaurantDumbwaiter":
                await AdminRestaurantDumbwaiterAsync(message);
                break;
            case "setRestaurantModifier":
                {
                    var line = lines.First(x => x.LineId == message.Json<Guid>("a"));
                    await ChangeRestaurantModifierAsync(message,
                        remove: line.Giveaway == 2 || line.ModifierParentId != Guid.Empty || line.RestaurantGuest is not null);
                    restaurantNotice = line.Giveaway == 2 || line.ModifierParentId != Guid.Empty
                        ? "Modifier removed."
                        : "All existing modifiers were removed and " + line.Descrip.Trim() + " will start alone at Guest 1.";
                    break;
                }
            case "sendRestaurant":
                if (restaurantView != "pay") restaurantView = "review";
                await CloseServiceModalAsync();
                break;
            case "kitchenPrint":
                await KitchenPrintAsync(message);
                restaurantNotice = "";
                break;
            case "kitchenOpen":
                await KitchenOpenAsync(message);
                restaurantNotice = "";
                break;
            case "openRestaurantSession" or "restaurantGift":
                await BeginRestaurantActionAsync(type, message);
                break;
            case "giftRestaurantLines":
                await GiftRestaurantLinesAsync(message);
                restaurantNotice = "";
                break;
            case "toggleRestaurantSplit":
                restaurantSplit = !restaurantSplit;
                restaurantNotice = "";
                break;
            case "splitRestaurantEvenly":
                await SplitRestaurantCheckAsync(new RestaurantSplitPlan(
                    RestaurantRules.EqualParts(session.Current, message.Json<int>("parts")), null, session.Current.Header.DueCents));
                restaurantNotice = "Sent to the common area. The original order was demoted to a parking check.";
                break;
            case "splitRestaurantItems":
            {
                var values = message.El("ids").EnumerateArray();
                // ids mixes plain line GUID strings with objects that describe removed modifiers.
                // Each kind is filtered separately, and invalid strings are skipped.
                var parent = values.Where(value => value.ValueKind == JsonValueKind.String
                    && Guid.TryParse(value.GetString(), out _)).Select(value => Guid.Parse(value.GetString())).ToArray();
                var removed = values.Where(value => value.ValueKind == JsonValueKind.Object).Select(value => new RestaurantRemovedModifier(
                    value.TryGetProperty("parent", out var p) && Guid.TryParse(p.GetString(), out var parent) ? parent : Guid.Empty,
                    value.TryGetProperty("description", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null,
                    value.TryGetProperty("amountCents", out var a) && a.TryGetInt32(out var amount) && amount > 0 ? amount : null)).ToArray();
                await SplitRestaurantCheckAsync(new RestaurantSplitPlan(parent, removed, session.Current.Header.DueCents));
                restaurantNotice = "Sent to the common area. The original order was demoted to a parking check.";
                break;
            }
            case "combineRestaurantCheck":
            {
                // survivor 2 keeps the destination check. Any other value keeps the source check.
                var intent = message.Json("survivor", 1) == 2 ? RestaurantSurvivor.Destination : RestaurantSurvivor.Source;
                await CombineRestaurantCheckAsync(message.Json<int>("idx"), intent);
                FinishRestaurantCombined(message);
                restaurantNotice = intent == RestaurantSurvivor.Destination
                    ? "Checks kept as written; the source is now a parking order."
                    : "All products now live in the receiving check; the source is now a parking order.";
                break;
            }
            case "moveRestaurantItems":
            {
                var cs = restaurantChecks;
                // The checks list is captured before the move and restored only in the check view,
                // so the open split view keeps its list.
                if (cs is not null) await MoveRestaurantItemsAsync(message.Json<int>("kind"),
                    (Guid)message.Json("id", Guid.Empty), message.Json("dir", "outgoing") == "incoming");
                restaurantNotice = ""; if (restaurantView == "check") restaurantChecks = cs;
                break;
            }
            case "clearRestaurant":
                await BeginRestaurantActionAsync(type);
                break;
            case "restaurantSettings":
                // Settings open only after the current restaurant task is finished or held. A null
                // result blocks the change.
                posInstallation = await PrepareRestaurantExitAsync(posInstallation, store, session)
                    ?? throw new InvalidOperationException("Finish or hold this restaurant task before changing settings.");
                await ShowRestaurantSettingsAsync(delivery: false, page: RestaurantSettingsPage.Gratuity);
                break;
            case "removeRestaurant":
                await RemoveRestaurantFeaturesAsync();
                await ShowPaymentMethodsAsync("Restaurant features removed at this POS.");
                break;
            case "saveRestaurantGratuityTaxes":
            {
                var mask = 0;
                // Bit i set means tax i+1 applies to the gratuity. For example, tax0 and tax2
                // checked give mask 0b101 = 5.
                for (var index = 0; index < 5; index++) if (message.Json<bool>("tax" + index)) mask |= 1 << index;
                await SaveRestaurantGratuityTaxes(mask);
                restaurantNotice = "";
                break;
            }
            case "restaurantFloorCommand":
                await RestaurantFloorJsonCommandAsync(message.Json("command", ""), message.El("order")); break;
            case "restaurantCheckHome":
                restaurantView = "tables"; break;
            case "holdRestaurant":
                await HoldRestaurantCheckAsync(message);
                break;
            case "continueRestaurantOrder":
                await ContinueRestaurantOrderAsync();
                break;
            case "restaurantCarryOrder":
                await CarryRestaurantOrderAsync();
                break;
            case "renameRestaurantCheck":
                if (session?.Current.Header.Restaurant is not null)
                    await RenameRestaurantCheckAsync(message.Json("name", ""));
                break;
            case "changeRestaurantHistoryFilters":
                restaurantHistoryArea = message.Json("area", "");
                restaurantHistoryStatus = message.Json("status", "");
                PrepareRestaurantHistoryPage();
                break;
            case "loadRestaurantHistoryPage":
                PrepareRestaurantHistoryPage();
                break;
            case "openRestaurantHistoryCheck":
                await OpenRestaurantHistoryAsync(message.Json("check", ""), message.Json<int>("generation"));
                break;
            case "quickDueNow":
                session.SetDueDate(null);
                DiscardRestaurantDivisions();
                // Clearing the due date and the divisions must happen before commit, so payment
                // uses the undivided immediate sale.
                await EnsureSaleMutationLeaseAsync(); await CommitCartAsync(); await EnterPaymentAsync(false);
                break;
            case "quickSchedule":
            {
                var scheduledAt = DateTimeOffset.Parse(message.Json<string>("dueAt"), System.Globalization.CultureInfo.InvariantCulture);
                session.SetDueDate(scheduledAt);
                DiscardRestaurantDivisions();
                await EnsureSaleMutationLeaseAsync();
                // With items in a restaurant sale, the schedule is saved at once. Otherwise the
                // customer dialog starts so a name is chosen for the scheduled order.
                if (Restaurant && lines.Count > 0)
                {
                    await CommitCartAsync();
                    restaurantNotice = "Scheduled for " + scheduledAt.ToLocalTime().ToString("MM/dd/yyyy h:mm tt",
                        System.Globalization.CultureInfo.InvariantCulture) + ".";
                }
                else
                {
                    BeginScheduledNameSelection(); await Send(new { type = "customerDialog", mode = "schedule",
                        step = 1, typing = "customer", displayName = "", customer = (object)null, results = Array.Empty<object>() });
                }
                break;
            }
        }
    }
#endif
    private async Task PrepareRestaurantGratuity()
    {
        if (!Restaurant || session is null || store is null) return;
        // The mask is read on a worker thread because the store call is synchronous.
        restaurantGratuityTaxMask = await Task.Run(() => store.ReadRestaurantGratuityTaxes(stationNumber));
        await session.ConfigureRestaurantGratuityAsync(new RestaurantGratuityPolicy(
            posInstallation.GratuityFeePercent, restaurantGratuityTaxMask));
    }
    private async Task SaveRestaurantGratuityTaxes(int mask)
    {
        // Authorization is checked again here, so this method is gated even when called outside
        // the command handler.
        if (!Restaurant || session is null || store is null || !await Authorize(PosOperation.StationMaintenance)) return;
        // Validation runs before anything is stored, so an invalid mask never reaches the store or
        // the session.
        RestaurantGratuity.Validate(new RestaurantGratuityPolicy(posInstallation.GratuityFeePercent, mask));
        // The old mask is passed along with the new one. The in-memory mask is updated only after
        // the save succeeds.
        await Task.Run(() => store.SaveRestaurantGratuityTaxes(stationNumber, restaurantGratuityTaxMask, mask));
        restaurantGratuityTaxMask = mask;
        await session.ConfigureRestaurantGratuityAsync(new RestaurantGratuityPolicy(
            posInstallation.GratuityFeePercent, mask));
        restaurantNotice = "Gratuity tax settings saved for new checks at this station.";
    }
    private object CaptureRestaurantGratuity()
    {
        var sale = session!.Current;
        var quote = DualPricing.Quote(sale, sale.Header.ValueFeeC);
        var cash = RestaurantGratuity.Quote(sale, quote.Cash);
        var credit = RestaurantGratuity.Quote(sale, quote.Credit);
        var r = posInstallation.Taxes;
        var rates = new[] { r.Rate1, r.Rate2, r.Rate3, r.Rate4, r.Rate5 };
        // default is true when either tender currently yields a non-zero gratuity.
        return new { percent = N(posInstallation.GratuityFeePercent), mask = restaurantGratuityTaxMask,
            @selected = N(sale.Header.RestaurantGratuity?.Percent ?? 0m), cash = N(cash.Amount),
            credit = N(credit.Amount), @default = cash.Amount != 0m || credit.Amount != 0m,
            taxes = rates.Select((rate, index) => new { index, name = TaxCaption(index), rate = N(rate) }).ToArray() };
    }
    /// <summary>
    /// Raising the generation makes any history read or open still in flight drop its result.
    /// </summary>
    private void InvalidateRestaurantHistory()
    {
        restaurantHistoryGeneration = checked(restaurantHistoryGeneration + 1);
        restaurantHistory.Clear();
        restaurantHistoryLoaded = false;
        restaurantHistoryError = "";
        restaurantHistoryPaid = restaurantHistoryCancelled = 0;
    }
    private async Task ReadRestaurantHistoryAsync(string area, string status, int generation, int offset)
    {
        var disk = store;
        var current = session;
        var target = commercialGateway?.TargetId ?? "";
        // History loads only for a known area and status. Outside the tables view it also requires
        // that no restaurant check or cart lines are open.
        if (disk is null || current is null || generation != restaurantHistoryGeneration
            || (restaurantView != "tables" && (current.Current.Header.Restaurant is not null || lines.Count > 0))
            || !restaurantAreas.Any(x => x.Id == area) || status is not ("open" or "paid" or "cancellation" or "all"))
            return;
        // A follow-up page must continue the same filter exactly at the end of the loaded list.
        // This prevents duplicate or gapped pages.
        if (offset != 0 && (!restaurantHistoryLoaded || area != restaurantHistoryArea || status != restaurantHistoryStatus || offset != restaurantHistory.Count))
            return;
        if (offset == 0) { restaurantHistory.Clear(); restaurantHistoryPaid = restaurantHistoryCancelled = 0; }
        restaurantHistoryArea = area;
        restaurantHistoryStatus = status;
        restaurantHistoryError = "";
        try
        {
            var page = await Task.Run(() => disk.ReadRestaurantHistory(stationNumber, target, area, status, offset));
            // The page is discarded if the page closed, the session changed or the history was
            // invalidated during the read.
            if (!active || current != session || generation != restaurantHistoryGeneration) return;
            restaurantHistory.AddRange(page.Checks);
            restaurantHistoryPaid = page.Paid;
            restaurantHistoryCancelled = page.Cancellations;
        }
        catch (Exception ex)
        {
            UiDiagnostics.Record("Restaurant check history unavailable", null, null, ex);
            restaurantHistoryError = "Check history could not be loaded. Retry to view its status.";
        }
        // Loaded is set even after an error, so the view shows the error instead of waiting
        // forever.
        restaurantHistoryLoaded = true;
    }
    private object CaptureRestaurantHistory() => new
    {
        generation = restaurantHistoryGeneration,
        area = restaurantHistoryArea, status = restaurantHistoryStatus, loaded = restaurantHistoryLoaded,
        paid = restaurantHistoryPaid, cancelled = restaurantHistoryCancelled, error = restaurantHistoryError,
        displayed = restaurantHistoryStatus == "paid" ? restaurantHistoryPaid
            : restaurantHistoryStatus == "cancellation" ? restaurantHistoryCancelled
            : restaurantHistoryStatus == "all" ? restaurantHistoryPaid + restaurantHistoryCancelled : 0,
        items = restaurantHistory.Select(x =>
        {
            var key = x.Id.ToString("D");
            var table = restaurantTables.FirstOrDefault(t => t.Id == x.Restaurant.TableId)?.Name ?? x.Restaurant.TableName;
            // lookup joins status and id, which is the key that OpenRestaurantHistoryAsync
            // matches.
            return new { key, lookup = x.Status + ":" + key, status = x.Status, tableId = x.Restaurant.TableId, table,
                check = x.Restaurant.CheckName, total = N(x.Total), items = x.Items,
                atLocal = x.At.ToLocalTime().ToString("MM/dd/yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture) };
        }).ToArray()
    };
    private async Task OpenRestaurantHistoryAsync(string key, int generation)
    {
        var disk = store;
        if (disk is null || generation != restaurantHistoryGeneration || (restaurantView != "tables" &&
            (session?.Current.Header.Restaurant is not null || lines.Count > 0))) return;
        // Only checks in the current list can open. This stops a stale key from reading an
        // arbitrary receipt.
        var selected = restaurantHistory.SingleOrDefault(x => x.Status + ":" + x.Id.ToString("D") == key)
            ?? throw new SaleConflictException("Choose a check from the current history list.");
        var receipt = await Task.Run(() => disk.ReadRestaurantHistoryReceipt(
            stationNumber, commercialGateway?.TargetId ?? "", restaurantHistoryArea, selected));
        if (!active || generation != restaurantHistoryGeneration) return;
        await ShowDialogAsync(new PosSavedReceiptDialog([receipt]));
    }
    private string RestaurantLayoutPath => Path.ChangeExtension(storagePath, ".restaurant-layout.json");
    private static RestaurantLayoutDocument ReadRestaurantLayout(string path)
    {
        // A missing file gives an empty format-1 layout with revision "new" instead of an error.
        if (!File.Exists(path)) return new(1, "new", new Dictionary<string, RestaurantAreaLayout>());
        // The size is checked before reading, so an oversized file is never loaded into memory.
        if (new FileInfo(path).Length > 2_000_000) throw new InvalidDataException("The saved floor layout is too large.");
        var value = JsonSerializer.Deserialize<RestaurantLayoutDocument>(File.ReadAllText(path), RestaurantLayoutJson)
            ?? throw new InvalidDataException("The saved floor layout is unavailable.");
        if (value.Format != 1 || string.IsNullOrWhiteSpace(value.Revision) || value.Areas is null || value.Areas.Count > 200)
            throw new InvalidDataException("Invalid saved floor layout.");
        foreach (var area in value.Areas.Values) ValidateRestaurantLayout(area);
        return value;
    }
    /// <summary>
    /// Floor coordinates use a fixed width of 1000 and the area height. Items must fit entirely
    /// inside both.
    /// </summary>
    private static void ValidateRestaurantLayout(RestaurantAreaLayout area)
    {
        if (area is null || !double.IsFinite(area.Height) || area.Height is < 400 or > 20000
            || area.Tables is null || area.Tables.Length > 500
            || area.Objects is null || area.Objects.Length > 200)
            throw new ArgumentException("Invalid floor dimensions.");
        // Table and object ids share one set, so an object cannot reuse a table id.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in area.Tables)
        {
            if (item is null || string.IsNullOrWhiteSpace(item.Id) || !ids.Add(item.Id)
                || !double.IsFinite(item.X) || !double.IsFinite(item.Y)
                || !double.IsFinite(item.Scale) || item.Scale is < .2 or > 2
                || item.Round && item.Rectangle || item.Chairs is null || item.Chairs.Length > 99)
                throw new ArgumentException("Keep each table inside the floor plan.");
            // The half extent grows with scale only above 1, so small tables still keep the base
            // margin. For example, a rectangle at scale 1.5 has halfX 165 and halfY 105.
            var halfY = 70 * Math.Max(1, item.Scale); var halfX = (item.Rectangle ? 110 : 70) * Math.Max(1, item.Scale);
            if (item.X < halfX || item.X > 1000 - halfX || item.Y < halfY || item.Y > area.Height - halfY)
                throw new ArgumentException("Move the table away from the edge before increasing its size.");
            foreach (var chair in item.Chairs)
            {
                if (chair is null || !double.IsFinite(chair.X) || !double.IsFinite(chair.Y)
                    || Math.Abs(chair.X) > 220 || Math.Abs(chair.Y) > 220 || !double.IsFinite(chair.Scale)
                    || chair.Scale is < .2 or > 2 || chair.Angle is not (0 or 90))
                    throw new ArgumentException("Keep each chair inside the floor plan and near its table.");
                // Chair positions are offsets from the table center. For example, scale 1.5 gives
                // a half size of 30, while any scale of 1 or less gives 10.
                var chairHalf = chair.Scale > 1 ? 20 * chair.Scale : 10;
                if (item.X + chair.X < chairHalf || item.X + chair.X > 1000 - chairHalf
                    || item.Y + chair.Y < chairHalf || item.Y + chair.Y > area.Height - chairHalf)
                    throw new ArgumentException("Move the chair away from the edge before increasing its size.");
            }
        }
        foreach (var item in area.Objects)
        {
            if (item is null || string.IsNullOrWhiteSpace(item.Id) || item.Id.Length > 64 || !ids.Add(item.Id)
                || item.Shape is not ("rectangle" or "square" or "circle" or "capsule" or "wall") || item.Label is null || item.Label.Length > 40
                || item.Label.Any(char.IsControl) || !double.IsFinite(item.X) || !double.IsFinite(item.Y)
                || !double.IsFinite(item.Width) || item.Width is < 10 or > 600 || !double.IsFinite(item.Height) || item.Height is < 10 or > 600
                || !double.IsFinite(item.Scale) || item.Scale is < .2 or > 2 || item.Angle is not (0 or 90 or 180 or 270)
                || (item.Shape is "square" or "circle" && item.Width != item.Height))
                throw new ArgumentException("Choose a valid floor object, size and label.");
            var angle = item.Angle is 90 or 270;
            // A turn of 90 or 270 swaps width and height, and 4 is added as a margin. For example,
            // width 100 and height 40 at scale 1 turned 90 give halfX 24 and halfY 54.
            var halfX = (angle ? item.Height : item.Width) * item.Scale / 2 + 4;
            var halfY = (angle ? item.Width : item.Height) * item.Scale / 2 + 4;
            if (item.X < halfX || item.X > 1000 - halfX || item.Y < halfY || item.Y > area.Height - halfY)
                throw new ArgumentException("Keep each object inside the floor plan.");
        }
    }
    private async Task LoadRestaurantLayoutAsync()
    {
        // Any load failure keeps the previous layout and records an error the view can offer to
        // retry.
        try { restaurantLayout = await Task.Run(() => ReadRestaurantLayout(RestaurantLayoutPath)); restaurantLayoutError = ""; }
        catch (Exception ex) { UiDiagnostics.Record("Restaurant floor layout unavailable", null, null, ex); restaurantLayoutError = "Saved floor layout could not be loaded. Select Tables to retry."; }
    }
    private object CaptureRestaurantLayout() => new
    {
        revision = restaurantLayout.Revision,
        areas = restaurantLayout.Areas,
        error = restaurantLayoutError,
        saveError = restaurantLayoutSaveError
    };
}
