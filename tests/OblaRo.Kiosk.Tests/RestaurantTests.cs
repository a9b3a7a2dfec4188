/*
 * Drives a restaurant station's sale page through the JSON messages its web page would send, over
 * Firebird databases seeded with store type 3 and a 4.00 soup. InitializeAsync opens the sale,
 * attaches the web screen and waits for the open register and an idle page. Each test sends ready
 * and painted before any restaurant request. Send posts one raw message, then polls the last state
 * the page sent back until that state is unblocked and a test-specific predicate holds on its
 * restaurant part. One test pays a table's check in cash and reads the posted HEADSALE row; the
 * other voids a line and checks that a resent state marks it voided.
 */
using System.Text.Json;
using OblaRo.App;
using OblaRo.Connection.Tests;

namespace OblaRo.Kiosk.Tests;

/// <summary>
/// A restaurant station (COMPANY.STORE_TYPE=3): the sale screen hosts its restaurant page (HybridRoot "sale") over the
/// native scene, and the page's restaurant-* requests reach the sale through SaleWebMessage.
/// </summary>
public sealed class RestaurantTests : IAsyncLifetime
{
    readonly FirebirdDatabases databases = new();
    readonly KioskScreenTests.WebScreen web = new();
    Pos01Page page = null!;

    public async Task InitializeAsync()
    {
        await databases.InitializeAsync();
        await Store.SeedAsync(databases);
        // The store type is set before the sale page opens, so the page starts as a restaurant
        // station.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE COMPANY SET STORE_TYPE=3");
        await Store.AddItemAsync(databases, 2001, "2001", "SOUP", 4.00m);

        page = await Headless.OpenSaleAsync(databases, 1);
        await web.AttachAsync(page, "sale");
        // The register status label shows the page finished its start; Idle then waits until
        // loading, editing and pending writes are all done.
        await Headless.Until(() => Headless.Descendants(page).OfType<Label>().Any(x => x.Text == "Register open · Starting cash $0.00"), "sale screen with its register");
        await Headless.Idle(page);
    }

    public Task DisposeAsync()
    {
        // Replacing the window's page unloads the sale page before the databases it reads are
        // disposed.
        page.Window.Page = new ContentPage();
        return databases.DisposeAsync();
    }

    /// <summary>What the page's script sends; then the restaurant part of the state, once it shows the request done and the sale
    /// no longer blocked (its write saved).</summary>
    async Task<JsonElement> Send(object message, Func<JsonElement, bool> done, string what)
    {
        ((IHybridWebView)web.Screen!).RawMessageReceived(JsonSerializer.Serialize(message));
        // The predicate assigns this on each poll, so Send returns the last snapshot that matched;
        // Clone detaches it from the parsed document, which is not kept.
        JsonElement restaurant = default;
        // Polls every 20 ms for up to 20 s: an empty state means nothing has been sent back yet,
        // and a blocked state means the request's write is still being saved.
        await Headless.Until(() => web.State.Length > 0 && JsonDocument.Parse(web.State).RootElement is var state
            && !state.GetProperty("blocked").GetBoolean() && done(restaurant = state.GetProperty("restaurant").Clone()), what);
        return restaurant;
    }

    [Fact]
    public async Task ATableIsOpenedOrderedAndItsCheckPaidToTheBackOffice()
    {
        // The predicates for ready and painted accept any state, so these calls only wait for the
        // first unblocked reply.
        await Send(new { protocol = 1, type = "ready" }, _ => true, "state");
        await Send(new { protocol = 1, type = "painted" }, _ => true, "painted");
        var floor = await Send(new { protocol = 1, type = "restaurant-area-create", name = "Dining" }, x => x.GetProperty("areas").GetArrayLength() == 1, "area");
        // The area id is generated by the page and read back from its reply, then used to place
        // the table in that area.
        var area = floor.GetProperty("areas")[0].GetProperty("id").GetString();
        floor = await Send(new { protocol = 1, type = "restaurant-table-create", areaId = area, name = "T1", seats = 4 }, x => x.GetProperty("tables").GetArrayLength() == 1, "table");
        var table = floor.GetProperty("tables")[0].GetProperty("id").GetString();
        // The menu must list exactly one product, the soup added in InitializeAsync.
        await Send(new { protocol = 1, type = "restaurant-catalog", department = 0, section = 0, query = "", page = 0 }, x => x.GetProperty("products").GetArrayLength() == 1, "menu");
        // Opening a table is confirmed by the notice text, since no list length changes.
        await Send(new { protocol = 1, type = "restaurant-table", tableId = table }, x => x.GetProperty("notice").GetString() == "Table T1 opened.", "table opened");
        await Send(new { protocol = 1, type = "restaurant-add", productId = 2001, code = "2001" }, x => x.GetProperty("current_lines").GetArrayLength() == 1, "soup ordered");
        // The payment part turns into a JSON object once the payment view opens; the cash submit
        // after it is sent raw, because its result is a native panel rather than a state change.
        await Send(new { protocol = 1, type = "restaurant-payment-open" }, x => x.GetProperty("payment").ValueKind == JsonValueKind.Object, "payment");
        ((IHybridWebView)web.Screen!).RawMessageReceived("""{"protocol":1,"type":"restaurant-payment-submit","method":"cash"}""");

        // The cash panel opens on the check's balance (laid out, as the platform does, so that it docks) and takes taps.
        await Headless.Until(() => { Headless.Layout(page); return Headless.Descendants(page).OfType<PaymentEntryDialog>().Any(x => Headless.Opened(x)
            && Headless.Descendants(x).OfType<Label>().Any(l => l.Text == "$4.00")); }, "cash panel");
        // Tap on the page takes the last enabled End in tree order, which is the cash panel's
        // button on top.
        Headless.Tap(page, "End");
        // The sale ends on its completed-sale panel (docked too); closing the page before it opens leaves it undocked, and the kiosk
        // then reports a technical alert that marks every later status line.
        await Headless.Until(() => { Headless.Layout(page); return Headless.Descendants(page).OfType<SaleCompleteDialog>().Any(Headless.Opened); }, "sale complete");
        // The HEADSALE count is polled until it is 1, because the row can be written after the
        // completed-sale panel opens.
        await Headless.Until(() => Convert.ToInt32(FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COUNT(*) FROM HEADSALE").Result) == 1, "paid check posted");
        // The posted subtotal is the soup's price, 4.00.
        Assert.Equal(4.00m, Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT SUBTOTAL FROM HEADSALE")));
    }

    [Fact]
    public async Task AVoidedLineIsSentToThePageAsVoided()
    {
        await Send(new { protocol = 1, type = "ready" }, _ => true, "state");
        await Send(new { protocol = 1, type = "painted" }, _ => true, "painted");
        var floor = await Send(new { protocol = 1, type = "restaurant-area-create", name = "Dining" }, x => x.GetProperty("areas").GetArrayLength() == 1, "area");
        floor = await Send(new { protocol = 1, type = "restaurant-table-create", areaId = floor.GetProperty("areas")[0].GetProperty("id").GetString(), name = "T1", seats = 4 }, x => x.GetProperty("tables").GetArrayLength() == 1, "table");
        await Send(new { protocol = 1, type = "restaurant-catalog", department = 0, section = 0, query = "", page = 0 }, x => x.GetProperty("products").GetArrayLength() == 1, "menu");
        await Send(new { protocol = 1, type = "restaurant-table", tableId = floor.GetProperty("tables")[0].GetProperty("id").GetString() }, x => x.GetProperty("notice").GetString() == "Table T1 opened.", "table opened");
        var order = await Send(new { protocol = 1, type = "restaurant-add", productId = 2001, code = "2001" }, x => x.GetProperty("current_lines").GetArrayLength() == 1, "soup ordered");
        // The first current line carries the id and line number the void request must name.
        var soup = order.GetProperty("current_lines")[0];
        // The predicate holds when every current line reads as draft, and also when none is left.
        await Send(new { protocol = 1, type = "restaurant-line", action = "void", identity = soup.GetProperty("id").GetString(), line = soup.GetProperty("line").GetInt32() },
            x => x.GetProperty("current_lines").EnumerateArray().All(l => l.GetProperty("draft").GetBoolean()), "soup voided");
        // Waits for the void's write to finish before the state is resent.
        await Headless.Idle(page);

        // The page is sent its lines again, as after a new render.
        typeof(Pos01Page).GetField("saleSentLines", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(page, null);
        // QueueSaleState is invoked directly, and the assertion reads web.State right after it
        // without waiting.
        typeof(Pos01Page).GetMethod("QueueSaleState", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(page, null);
        // The check is on the page's top-level lines list, apart from the restaurant part: the
        // soup's voided flag must be true.
        Assert.True(JsonDocument.Parse(web.State).RootElement.GetProperty("lines")[0].GetProperty("voided").GetBoolean());
    }
}
