/*
 * Runs the restaurant mode of the POS page. It loads areas, tables, saved checks and the
 * restaurant menu from the session and catalog into page fields, and turns those fields into one
 * anonymous state object for the view. PrepareRestaurantAsync is the entry point: it resets the
 * floor view, refreshes the checks and loads the menu tree before reading the first product page.
 * RefreshRestaurantChecksAsync reloads the floor and drops cached check lines whose order version
 * has changed. Quick Sale is a check bound to a table named "Quick Sale", which is created when
 * needed, and held checks are saved through the session.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Sync;
using GridLength = Microsoft.Maui.GridLength;
namespace OblaRo.App;
public sealed partial class Pos01Page : ModalHostPage
{
/// <summary>
/// Caches the line items of one check under its order id and then trims the cache. The current
/// order and any id in visibleCheckIds are never evicted, so the loop can stop with the cache still
/// above the limit.
/// </summary>
void RetainRestaurantCheckItems(NamedOrderLink order, RestaurantCheckItems items, IReadOnlySet<Guid>? visibleCheckIds = null)
{
    // Retains a copy made by a with-expression, so setting RetainedAt below does not touch the
    // record the caller passed in.
    // Each retain takes the next sequence number, so a lower RetainedAt means older; checked makes
    // overflow throw instead of wrapping and breaking that order.
    var retained = items with { RetainedAt = restaurantCheckItemSequence = checked(restaurantCheckItemSequence + 1) };
    restaurantCheckItems[order.Id] = retained;
    // The limit is at least 16 but grows with the visible set. With 3 visible checks the limit is
    // 16; with 20 visible checks it is 20.
    var limit = Math.Max(16, visibleCheckIds?.Count ?? 0);
    while (restaurantCheckItems.Count > limit)
    {
        // Picks the entry with the lowest RetainedAt among those that may be evicted, which is the
        // oldest retain.
        var oldest = restaurantCheckItems
            .Where(x => x.Key != order.Id && visibleCheckIds?.Contains(x.Key) != true)
            .OrderBy(x => x.Value.RetainedAt)
            .Select(x => (Guid?)x.Key)
            .FirstOrDefault();
        // Stops when only protected entries remain; without this the loop would never end.
        if (oldest == null) break;
        restaurantCheckItems.Remove(oldest.Value);
    }
}
object[] CaptureRestaurantLines(IReadOnlyList<DetailLine> visible, bool editable)
{
    // The modifier tree is built once for all lines and read per line below; a line missing from
    // it falls back to CartModifierTreeInfo.Plain.
    var modifierTree = CartModifierTree.Build(visible);
    // Indexes the visible lines by LineId so a linked modifier can show its parent's description.
    // The Single call below throws unless exactly one visible line has that parent id.
    var parentNames = visible.ToLookup(x => x.LineId);
    // Computes the editable modifier roots once. When the list is read-only or there is no
    // session, the set is empty, so editModifiers is false on every line.
    var modifierRoots = editable && session != null
        ? visible.Select(x => x.ModifierRootId).Where(id => id != Guid.Empty).Distinct()
            .Where(id => PosModifierEditing.CanEdit(session.Current, id)).ToHashSet()
        : new HashSet<Guid>();
    return visible.Select(x =>
    {
        var info = modifierTree.GetValueOrDefault(x.Noline, CartModifierTreeInfo.Plain);
        return (object)new
        {
            // Quantity keeps up to four decimals in invariant culture, so 1.5000 becomes "1.5".
            // Quantity can be edited only on a saved top-level line that is not a deal or deli
            // line and whose Splitprice has no '/'.
            line = x.Noline, id = x.LineId.ToString("D"), guest = x.RestaurantGuest,
            description = CartModifierTree.DisplayDescription(x),
            quantity = x.Cant.ToString("0.####", CultureInfo.InvariantCulture),
            amount = N(x.Priceext, "0.00"),
            modifier = x.ModifierParentId != Guid.Empty, draft = x.Borrador != 0,
            tree = info,
            parent = info.Linked ? CartModifierTree.DisplayDescription(parentNames[x.ModifierParentId].Single()) : "",
            editModifiers = editable && x.Borrador == 0 && modifierRoots.Contains(x.ModifierRootId),
            editQuantity = editable && session != null && x.Borrador == 0 && x.ModifierParentId == Guid.Empty && x.Deal == 0 && x.Deli == 0
                && !x.Splitprice.Contains('/') && (x.ModifierRootId == Guid.Empty || PosModifierEditing.CanChangeQuantity(session.Current, x.LineId))
        };
    }).ToArray();
}
/// <summary>
/// Does nothing outside restaurant mode. On any failure it records the error and sets a retry
/// notice, and restaurantInitialized stays false, so the view keeps reporting initializing and
/// Quick Sale runs this preparation again.
/// </summary>
async Task PrepareRestaurantAsync()
{
    if (!Restaurant || session == null) return;
    restaurantView = "tables";
    restaurantFloorMode = "tables";
    restaurantCheckTableId = "";
    // Raising the floor request number lets the view tell this reset apart from earlier ones;
    // checked makes overflow throw.
    restaurantFloorRequest = checked(restaurantFloorRequest + 1);
    try
    {
        await PrepareRestaurantGratuity();
        await RefreshRestaurantChecksAsync();
        if (catalog is not IRestaurantCatalog item) throw new InvalidOperationException("Restaurant menu unavailable.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // The catalog tree load runs off the UI thread and is cancelled after 15 seconds.
        restaurantTree = await Task.Run(() => item.LoadRestaurantCatalogAsync(timeout.Token));
        // Loads the first page of all departments with no search text.
        await ReadRestaurantProductsAsync(0, 0, "", 0);
        restaurantInitialized = true;
    }
    catch (Exception e)
    {
        UiDiagnostics.Record("Restaurant preparation unavailable", error: e);
        restaurantNotice = "Restaurant data could not be loaded. Select Tables to retry.";
    }
}
async Task RefreshRestaurantChecksAsync()
{
    if (session == null) return;
    // Areas and tables load before the layout, and checks load last, so the cache pruning below
    // sees the latest check versions.
    restaurantAreas = await session.ListRestaurantAreasAsync();
    restaurantTables = await session.ListRestaurantTablesAsync();
    await LoadRestaurantLayoutAsync();
    restaurantChecks = await session.ListRestaurantChecksAsync();
    InvalidateRestaurantHistory();
    // Snapshots the keys with ToArray before removing, because removing from the dictionary while
    // enumerating its keys would throw. An entry goes if its order is no longer listed or its
    // version differs.
    foreach (var id in restaurantCheckItems.Keys.Where(id => !restaurantChecks.Any(x => x.Order.Id == id && x.Order.Version == restaurantCheckItems[id].Version)).ToArray())
        restaurantCheckItems.Remove(id);
}
async Task ReadRestaurantProductsAsync(int department, int section, string query, int page)
{
    if (catalog is not IRestaurantCatalog item) throw new InvalidOperationException("Restaurant menu unavailable.");
    // Rejects a department or section that is missing from the loaded tree. A section must also
    // belong to the chosen department when one is given; for example, department 3 with a section
    // whose DepartmentId is 4 throws.
    if (department != 0 && restaurantTree.Departments.All(x => x.Id != department) ||
        section != 0 && restaurantTree.Sections.All(x => x.Id != section || department != 0 && x.DepartmentId != department))
        throw new InvalidOperationException("This menu section is no longer available.");
    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
    var value = await Task.Run(() => item.RestaurantProductsAsync(department, section, query, page, timeout.Token));
    // Selection fields change only after the fetch succeeds, so a failed or timed-out request
    // keeps the previous page state.
    restaurantDepartment = department;
    restaurantSection = section;
    restaurantQuery = query.Trim();
    restaurantPage = value.Page;
    restaurantProducts = value;
    // A new generation and the cleared page cache mark every earlier projected product page as
    // stale.
    restaurantCatalogGeneration = checked(restaurantCatalogGeneration + 1);
    restaurantProductPages.Clear();
    restaurantProductEnd = null;
    restaurantProductSpan = 0;
    restaurantProductFailedPage = null;
    RetainRestaurantProducts(value, null, null);
}
static string RestaurantCheckDate(DateTimeOffset value) =>
    value == default ? "" : value.ToLocalTime().ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture);
object? CaptureRestaurantState()
{
    // Returns null outside restaurant mode or without a session.
    if (!Restaurant || session == null) return null;
    var tableSetup = restaurantTables.ToDictionary(table => table.Id);
    // Built only for a saved Quick Sale whose table still exists under that name, so a renamed,
    // changed or stale assignment produces no current request.
    RestaurantOrderInfo? currentRequest = session.Current.Header.Restaurant is { } currentAssignment
        && session.Current.Header.Order is not null
        && IsRestaurantQuickSale(session.Current)
        && tableSetup.TryGetValue(currentAssignment.TableId, out var currentTable)
        && string.Equals(currentTable.Name.Trim(), "Quick Sale", StringComparison.OrdinalIgnoreCase)
            ? currentAssignment
            : null;
    var currentOpen = session.Current.Header.Status == "Open";
    // Counts only saved lines that an edit has not removed; the balance includes tips and is 0 for
    // a sale that is not open.
    var currentItems = lines.Count(x => x.Borrador == 0 && !x.ModifierRemovedByEdit);
    var currentBalance = currentOpen
        ? SaleTips.Include(session.Current, Pos01Calculator.UnpaidTotals(session.Current.Lines)).Total
        : 0m;
    var visible = CartDisplayLines.Where(x => !x.ModifierRemovedByEdit).ToArray();
    // The guest list always holds 0 and the selected guest, distinct and sorted. Saved lines for
    // guests 2, 2 and 1 with guest 3 selected give [0, 1, 2, 3].
    var allGuests = visible.Where(x => x.Borrador == 0).Select(x => x.RestaurantGuest)
        .Append(0).Append(restaurantGuest).Distinct().Order().ToArray();
    // The view is forced to the floor when there is no current request and no lines. Cached check
    // lines are sent only when their version matches the listed check.
    return new
    {
        view = currentRequest == null && lines.Count == 0 ? "tables" : restaurantView,
        station = "This station", initializing = !restaurantInitialized,
        size = new { width = 306d, height = 42.0, font = 28.0 },
        areas = restaurantAreas.Select(x => new { id = x.Id, name = x.Name }).ToArray(),
        tables = restaurantTables.Select(x => new { id = x.Id, area = x.AreaId, name = x.Name, seats = x.Seats }).ToArray(),
        history = CaptureRestaurantHistory(),
        layout = CaptureRestaurantLayout(),
        checks = restaurantChecks.Select(x => new {
            table = x.Restaurant.TableId, version = x.Order.Version,
            name = x.Restaurant.CheckName, tableName = x.Restaurant.TableName, area = x.Restaurant.AreaId, id = x.Order.Id.ToString("D"),
            created = RestaurantCheckDate(x.Order.CreatedAt),
            lines = restaurantCheckItems.TryGetValue(x.Order.Id, out var items) && items.Version == x.Order.Version ? items.Lines : null
        }).ToArray(),
        current = currentRequest == null ? null : new
        {
            tableId = currentRequest.TableId, tableName = restaurantTables.FirstOrDefault(table => table.Id == currentRequest.TableId)?.Name ?? session.Current.Header.Restaurant!.TableName, areaId = session.Current.Header.Restaurant!.AreaId,
            name = session.Current.Header.Restaurant!.CheckName,
            hold = session.Current.Header.Order != null,
            quickSale = IsRestaurantQuickSale(session.Current),
            sale = session.Current.Header.SaleId.ToString("D"),
            created = RestaurantCheckDate(session.Current.Header.Order?.CreatedAt ?? session.Current.Header.CreatedAt),
            open = currentOpen, items = currentItems, balance = N(currentBalance, "0.00")
        },
        quickSaleAvailable = CanStartRestaurantQuickSale() || CanResumeRestaurantQuickSale(),
        room = restaurantCreatedCheckId == Guid.Empty ? null : restaurantCreatedCheckId.ToString("D"),
        splitReturn = restaurantSplitReturnSequence, nameInput = new { id = restaurantNameInputSequence, value = restaurantNameInput },
        floor = new { mode = restaurantFloorMode, request = restaurantFloorRequest, table = restaurantCheckTableId },
        guest = restaurantGuest, guests = allGuests, guestReceiptAvailable = CanPreviewRestaurantGuestReceipt, payment = CaptureRestaurantPayment(), gratuity = CaptureRestaurantGratuity(), current_lines = CaptureRestaurantLines(visible, true),
        departments = restaurantTree.Departments.Append(new RestaurantCatalogGroup(0, "ALL", 0)).ToArray(), sections = restaurantTree.Sections,
        department = restaurantDepartment, section = restaurantSection, query = restaurantQuery, page = restaurantPage,
        hasMore = restaurantProducts.HasMore, generation = restaurantCatalogGeneration,
        projectedProductSpan = restaurantProductSpan, projectedProductFailure = restaurantProductFailedPage,
        pages = restaurantProductPages.Values.OrderBy(x => x.Page).Select(x => new { page = x.Page, products = x.Products.Select(CaptureRestaurantProduct).ToArray() }).ToArray(),
        products = restaurantProducts.Products.Select(CaptureRestaurantProduct).ToArray(), notice = restaurantNotice
    };
}
/// <summary>
/// Allows a product outside restaurant mode, and blocks it while payment is shown. With no table or
/// Quick Sale assigned, it sends the view to the tables and queues a state refresh.
/// </summary>
bool RestaurantReadyForProduct()
{
    if (!Restaurant) return true;
    if (RestaurantPaymentVisible) { Status("Go back to the order before adding items.", false); return false; }
    if (session?.Current.Header.Restaurant != null) return true;
    restaurantView = "tables"; StatusError("Choose Quick Sale or a table before adding items.");
    QueueSaleState(); return false;
}
/// <summary>
/// Clears the commercial receipt and posting state so that no data from the previous sale stays
/// with the changed check.
/// </summary>
void RestaurantCurrentChanged(string message)
{
    restaurantNotice = message;
    OrderChanged(message);
    commercialReceipt = null;
    commercialReceiptSale = null;
    commercialPosting = null;
    commercialPostingError = null;
    commercialSaleQueued = false;
    commercialDetailsDeferred = false;
}
bool IsRestaurantQuickSale(SaleSnapshot sale)
{
    // The table's current name is used when the table is still listed, otherwise the name stored
    // on the assignment; it is trimmed and compared case-insensitively.
    var assignment = sale.Header.Restaurant;
    return assignment != null && string.Equals((restaurantTables.FirstOrDefault(table => table.Id == assignment.TableId)?.Name ?? assignment.TableName).Trim(), "Quick Sale", StringComparison.OrdinalIgnoreCase);
}
async Task HoldRestaurantAsync(bool allowEmpty = false)
{
    // A Quick Sale must be moved to a table first. An empty check that was never saved only
    // returns to the floor, unless allowEmpty is set.
    if (session == null) return;
    if (IsRestaurantQuickSale(session.Current)) throw new InvalidOperationException("Assign Quick Sale to a table before using Hold or Send.");
    if (!allowEmpty && !lines.Any(x => x.Borrador == 0) && session.Current.Header.Order == null)
    {
        restaurantView = "tables";
        restaurantGuest = 0;
        return;
    }
    await session.SaveRestaurantCheckAsync();
    restaurantGuest = 0;
    restaurantView = "tables";
    RestaurantCurrentChanged("Check saved on this station.");
    await RefreshRestaurantChecksAsync();
}
/// <summary>
/// Start needs a sale with no table, no saved order and no lines, and the payment view must not be
/// open.
/// </summary>
bool CanStartRestaurantQuickSale() => session is { } value && value.Current.Header.Restaurant == null &&
    value.Current.Header.Order == null && value.Current.Lines.Count == 0 && restaurantView != "payment";
bool CanResumeRestaurantQuickSale() => session is { } value && restaurantView != "payment" &&
    value.Current.Header is { Status: "Open", CompletedAt: null } && IsRestaurantQuickSale(value.Current);
/// <summary>
/// Resumes an open Quick Sale if there is one; otherwise it finds or creates the Quick Sale table
/// and binds the current sale to it.
/// </summary>
async Task StartRestaurantQuickSaleAsync()
{
    if (session == null) return;
    if (CanResumeRestaurantQuickSale()) { restaurantView = "order"; return; }
    if (!CanStartRestaurantQuickSale()) throw new InvalidOperationException("Finish or hold the current table/check before starting Quick Sale.");
    RestaurantRules.RequireHoldable(session.Current);
    if (!restaurantInitialized) await PrepareRestaurantAsync();
    await RefreshRestaurantChecksAsync();
    // Several tables can be named Quick Sale, so one is chosen by a fixed order, with ties going
    // to the ordinal-lowest id.
    var quickSaleTable = restaurantTables.Where(x => string.Equals(x.Name.Trim(), "Quick Sale", StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(x => x.Id == session.Current.Header.Restaurant?.TableId)
        .ThenByDescending(x => x.AreaId == session.Current.Header.Restaurant?.AreaId)
        .ThenBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault();
    // With no Quick Sale table, it creates a one-seat table in the Dining area, in the first area,
    // or in a new Dining area.
    if (quickSaleTable == null)
    {
        var area = restaurantAreas.FirstOrDefault(x => string.Equals(x.Name, "Dining", StringComparison.OrdinalIgnoreCase))
            ?? restaurantAreas.FirstOrDefault()
            ?? await session.CreateRestaurantAreaAsync("Dining");
        quickSaleTable = await session.CreateRestaurantTableAsync(area.Id, "Quick Sale", 1);
    }
    // The awaits above can change the current sale, so the start conditions are checked again
    // before binding.
    if (!CanStartRestaurantQuickSale()) throw new SaleConflictException("A table/check is now active. Keep working on the current check.");
    // The check is named "Check" plus the first 12 hex digits of the sale id in upper case.
    await session.BindRestaurantTableAsync(quickSaleTable, "Check " + session.Current.Header.SaleId.ToString("N")[..12].ToUpperInvariant());
    restaurantGuest = 0;
    restaurantView = "order";
    RestaurantCurrentChanged("Quick Sale opened. You can move this check to a table later.");
    await RefreshRestaurantChecksAsync();
}
object CaptureRestaurantProduct(PosProduct product)
{
    // The price comes from the installation's price level, or level 1 when there is no
    // installation.
    var presentation = product.Presentation(posInstallation?.PriceLevel ?? 1);
    return new { productId = product.Id, code = product.Barcode, name = product.Name, price = N(presentation.Price), image = product.Image };
}
}
