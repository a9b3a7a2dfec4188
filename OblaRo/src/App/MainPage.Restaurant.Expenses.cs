/*
 * Moves the items of a sale that sits on the table named Quick Sale onto another restaurant table,
 * after the user picks a check and a guest and then confirms. The method returns false when the
 * move does not apply. It returns true once it has handled the request, even if the user cancels.
 * Because the user is prompted between reading the sale and transferring it, the session and the
 * sale header are checked again before anything moves.
 */
using OblaRo.Core;
using OblaRo.Storage;

namespace OblaRo.App;

public sealed partial class Pos01Page
{
    private async Task<bool> AddQuickSaleToRestaurantTableAsync(RestaurantTable table, NamedOrderLink? selectedCheck)
    {
        var current = session;
        if (current is null)
            return false;
        var sale = current.Current;
        var assignment = sale.Header.Restaurant;
        var quickSale = restaurantTables.FirstOrDefault(item => item.Id == assignment?.TableId);
        // Quick Sale is matched by its trimmed name, ignoring case. Because && binds tighter than
        // ||, an empty sale is refused only when it also has no order.
        if (assignment is null || quickSale is null || !string.Equals(quickSale.Name.Trim(), "Quick Sale", StringComparison.OrdinalIgnoreCase) || table.Name.Trim().Equals("Quick Sale", StringComparison.OrdinalIgnoreCase) || sale.Lines.Count == 0 && sale.Header.Order is null)
            return false;
        RestaurantRules.RequireSplittable(sale);
        var checks = (await current.ListRestaurantChecksAsync()).Where(check => check.Restaurant.TableId == table.Id).ToArray();
        // When the table has several checks and none was chosen, the table's checks are shown so
        // the user can pick one.
        if (selectedCheck is null && checks.Length > 1)
        {
            await RefreshRestaurantChecksAsync();
            ShowRestaurantTableChecks(table);
            return true;
        }
        var target = selectedCheck is null
            ? checks.SingleOrDefault()?.Order
            : checks.SingleOrDefault(check => check.Order == selectedCheck)?.Order ?? throw new SaleConflictException("This check changed. Choose it again.");
        SaleSnapshot? destination = target is null ? null : await current.ReadOrderAsync(target);
        if (destination is not null) RestaurantRules.RequireCompatible(sale, destination);
        var sourceGuests = destination?.Lines.Select(line => line.RestaurantGuest) ?? Array.Empty<int>();
        // Host is guest 0 and is always offered. For example, destination guests 2, 0 and 1 give
        // the options Host, Guest 1, Guest 2 and + New Guest (3).
        var guests = sourceGuests.Append(0).Distinct().Order().ToArray();
        var options = guests.Select(guest => (guest == 0 ? "Host" : $"Guest {guest}", guest)).ToList();
        // This yields 0 when guests 1 to 99 are all taken, so no new-guest option is added.
        var firstGuest = Enumerable.Range(1, 99).FirstOrDefault(guest => !guests.Contains(guest));
        if (firstGuest != 0)
            options.Add(($"+ New Guest ({firstGuest})", firstGuest));
        var choice = await DisplayActionSheetAsync($"Add Quick Sale to {table.Name}", "Cancel", null, options.Select(option => option.Item1).ToArray());
        var index = options.FindIndex(option => option.Item1 == choice);
        // Cancel or dismissal matches no option.
        if (index < 0) return true;
        var destinationGuest = options[index].Item2;
        var guestText = destinationGuest == 0 ? "Host" : $"Guest {destinationGuest}";
        var area = restaurantAreas.FirstOrDefault(item => item.Id == table.AreaId)?.Name;
        var location = table.Name + (string.IsNullOrWhiteSpace(area) ? "" : " · " + area);
        if (!await DisplayAlertAsync("Add Quick Sale to " + guestText, $"Add all Quick Sale items and their modifiers to {location} · {guestText}?{(destination is null ? "" : "\n\nCheck: " + destination.Header.Restaurant.CheckName)}\n\nThe items will leave Quick Sale and appear under this Guest at the table.", "Add to " + guestText, "Cancel"))
            return true;
        // The prompts await the user, so the session and the sale's id, revision and order are
        // compared with the values read before them.
        if (!ReferenceEquals(current, session) || current.Current.Header.SaleId != sale.Header.SaleId || current.Current.Header.Revision != sale.Header.Revision || current.Current.Header.Order != sale.Header.Order)
            throw new SaleConflictException("Quick Sale changed. Choose the table again.");
        // When there is no existing check, the table itself is passed as the destination.
        await current.TransferRestaurantItemsAsync(new RestaurantSplitSelection(null, null, null), new RestaurantSplitDestination(false, target, destination is null ? table : null, destinationGuest, null));
        restaurantGuest = destinationGuest;
        restaurantView = "order";
        restaurantCheckTableId = "";
        RestaurantCurrentChanged("Quick Sale added to " + location + " · " + guestText + ".");
        // The items have already moved, so a failed refresh is recorded and shown as a notice
        // instead of being thrown.
        try { await RefreshRestaurantChecksAsync(); }
        catch (Exception ex)
        {
            UiDiagnostics.Record("Quick Sale Guest addition refresh unavailable", error: ex);
            restaurantNotice = "Quick Sale added to " + location + " · " + guestText + ". Reopen Tables to refresh the checks.";
        }
        return true;
    }
}
