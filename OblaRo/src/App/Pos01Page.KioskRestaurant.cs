/*
 * Handles kiosk messages that change the table and order the page works on. newTable resets area,
 * table, order and checkout session, advances currentOrderSequence and reloads the kiosk. The four
 * accepted types then pick a table and either open a named split check through a dialog or ensure
 * an active order, cleaning up ownership on failure. Null and other types are ignored.
 */
using System.Text.Json;
using OblaRo.Core;
namespace OblaRo.App;
public sealed partial class Pos01Page : ModalHostPage
{
    async Task HandleMessage(string type, JsonElement message)
    {
        if (type == "newTable")
        {
            restaurantArea = await restaurants.CurrentAreaAsync();
            restaurantTable = null;

            ActiveOrder = null;
            // The split-check path compares this counter before and after its dialog.
            currentOrderSequence++;
            kioskCardCheckoutSessionId = null;

            var (w, h) = SelectedLayoutSize();
            await kiosk.CallAsync("resetLayout", new { width = w, height = h });
            await kiosk.CallAsync("onOrderChanged");
            await ReloadPosTables();
            await ReloadPosCategories();
            return;
        }

        if (type is null)
        {
            return;
        }

        // These four types match in any casing, while newTable above must match exactly.
        type = type.ToUpperInvariant();
        if (!new[] { "EAT_IN", "OPEN_TABLE", "SPLIT_CHECK", "FIND_TABLE" }.Contains(type))
        {
            return;
        }

        // For all four types, a restaurantTableId skips the type branches below. Blank or null
        // clears the table, a matching active table sets both area and table, and an unknown id
        // changes neither before the order setup at the end.
        if (message.TryGetProperty("restaurantTableId", out var requestedTable)
            && requestedTable.ValueKind is JsonValueKind.String or JsonValueKind.Null)
        {
            var id = requestedTable.GetString();
            if (string.IsNullOrWhiteSpace(id))
            {
                restaurantTable = null;
            }
            else
            {
                foreach (var area in await restaurants.ListAreasAsync())
                {
                    var table = (await restaurants.ListTablesAsync(area.Id))
                        .FirstOrDefault(x => x.Id == id && x.Active);
                    if (table is not null)
                    {
                        restaurantArea = area;
                        restaurantTable = table;
                        break;
                    }
                }
            }
        }
        else if (type == "OPEN_TABLE")
        {
            kioskCardCheckoutSessionId = null;

            if (restaurantArea is null)
            {
                restaurantArea = (await restaurants.ListAreasAsync()).First();
            }

            // Keeps the active order's table if it is in the current area and otherwise asks the
            // user, then re-derives the area from that table.
            var current = ActiveOrder?.RestaurantTableId;
            restaurantTable = (await restaurants.ListTablesAsync(restaurantArea.Id))
                .FirstOrDefault(x => x.Id == current) ?? await PickTable();
            restaurantArea = (await restaurants.ListAreasAsync()).First(
                x => x.Id == restaurantTable!.RestaurantAreaId);
        }
        else if (type == "SPLIT_CHECK")
        {
            kioskCardCheckoutSessionId = null;

            if (restaurantArea is null || restaurantTable is null)
            {
                throw new InvalidOperationException(
                    "The current table is not available for check splitting.");
            }

            RestaurantCheckSummary[] openChecks;
            bool alreadySeated;

            if (ActiveOrder is null)
            {
                openChecks = await restaurants.ListOpenChecksAsync(
                    restaurantArea.Id, restaurantTable.Id);

                // Without an active order, the table needs at least one open check with active
                // lines.
                if (openChecks.Count(x => x.ActiveLines > 0) == 0)
                {
                    throw new InvalidOperationException(
                        "Open a table and send at least one line before requesting a guest name.");
                }

                alreadySeated = false;
            }
            else
            {
                openChecks = [];
                alreadySeated = true;
            }

            // Worked case: with currentOrderSequence 4, active is 5, and after the dialog the
            // request proceeds only if the sequence is exactly 5 and no card checkout session was
            // started.
            var active = currentOrderSequence + 1;
            if (name.AppWindow is { } window)
            {
                var dialog = new RestaurantCheckNamePage(
                    posInstallation.Station,
                    posInstallation.Site,
                    posLock,
                    restaurantArea,
                    restaurantTable,
                    openChecks,
                    alreadySeated,
                    ActiveOrder);
                // handoff is lowered in finally even if presenting throws, while
                // SetModalChild(null) runs only after a normal close.
                handoff = true;
                try
                {
                    await window.PresentAsync(dialog);
                }
                finally
                {
                    handoff = false;
                }
                SetModalChild(null);
            }
            else
            {
                throw new InvalidOperationException("The POS window is unavailable.");
            }

            // A null result from consumeSplitRequest means no named order is available to open.
            var summary = await consumeSplitRequest()
                ?? throw new InvalidOperationException("The named order is no longer available.");

            if (type != "SPLIT_CHECK"
                || active != currentOrderSequence
                || kioskCardCheckoutSessionId is not null)
            {
                throw new InvalidOperationException(
                    "The table-number request was dismissed. No guest order was opened.");
            }

            ActiveOrder = activeOrders.NamedOrder(summary);
            ApplyOrderSelection(currentCategory);
            await kiosk.CallAsync("onOrderChanged");
            return;
        }

        // EAT_IN, FIND_TABLE, OPEN_TABLE and any message with restaurantTableId reach here, and
        // the defaults fill in only an unset area or table.
        restaurantArea ??= (await restaurants.ListAreasAsync()).First();
        restaurantTable ??= await PickTable();
        // Any failure while ensuring the order or notifying the kiosk runs
        // CleanupRejectedOrderOwnership before rethrowing.
        BeginOrderOwnership();
        try
        {
            await EnsureActiveOrder();
            ApplyOrderSelection(currentCategory);
            await kiosk.CallAsync("onOrderChanged");
        }
        catch
        {
            CleanupRejectedOrderOwnership();
            throw;
        }
    }
}
