using System.Text.Json;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using OblaRo.App;
using OblaRo.Connection.Tests;

namespace OblaRo.Kiosk.Tests;

/// <summary>
/// The self-service screen: a station set to kiosk opens the sale page with its web screen, whose requests
/// (OnKioskMessage) are answered through the web view; here a stand-in for the web view's platform handler carries them.
/// </summary>
public sealed class KioskScreenTests : IAsyncLifetime
{
    readonly FirebirdDatabases databases = new();
    readonly WebScreen web = new();
    Pos01Page page = null!;

    public async Task InitializeAsync()
    {
        await databases.InitializeAsync();
        await Store.SeedAsync(databases);
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE STATION SET KIOSK=1");
        // Section 2 has no items, so it must not be offered or browsed.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO SECTION(ID,DPTO,DESCRIP,VIEW_POS) VALUES(2,1,'EMPTY SHELF',1)");
        // Three items in the category, which the catalog tests page two at a time.
        foreach (var (id, name) in new[] { (1001, "APPLE"), (1002, "BREAD"), (1003, "CHEESE") })
            await Store.AddItemAsync(databases, id, id.ToString(), name);
        // BREAD asks for one spread.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE ITEMS SET VARMOD=1 WHERE ID=1002");
        // MINSELECT and MAXSELECT of 1: exactly one spread must be chosen.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO MODIFIER(ID,DESCRIP,MINSELECT,MAXSELECT,XACTIVE) VALUES(5,'SPREAD',1,1,1)");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO ITEMS_MODI(ID,IDITEM,IDMODIFIER,XACTIVE) VALUES(1,1002,5,1)");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO TOMODIFIER(IDMENU,CODMENU,DESCRIP,CMD,PRICE,XACTIVE) VALUES(51,5,'BUTTER','B1',0.50,1)");

        page = await Headless.OpenSaleAsync(databases, 0);
        // The handler is attached before the page is loaded and idle, and only then is init sent.
        await web.AttachAsync(page, "kiosk");
        await Headless.Until(() => page.IsLoaded, "loaded");
        await Headless.Idle(page);
        started = await Ask("init", new { });
    }

    /// <summary>
    /// The reply to init, read by the category test.
    /// </summary>
    JsonElement started;

    public Task DisposeAsync()
    {
        // Closing the window unloads the page, which stops its timers and screens.
        page.Window.Page = new ContentPage();
        return databases.DisposeAsync();
    }

    /// <summary>
    /// Sends a command with its args and waits for the reply carrying the same id.
    /// </summary>
    Task<JsonElement> Ask(string command, object args) => web.Send(new { command, args }, command + " answered");

    static string[] Names(JsonElement reply) => [.. reply.GetProperty("products").EnumerateArray().Select(x => x.GetProperty("name").GetString()!)];

    [Fact]
    public async Task TheCatalogIsPagedWithinAKioskCategory()
    {
        // Page size 2 over three items: page 0 holds two and hasMore is true; page 1 holds the
        // last one and hasMore is false.
        var first = await Ask("catalog", new { page = 0, section = 1, pageSize = 2 });
        Assert.Equal(["APPLE", "BREAD"], Names(first));
        Assert.True(first.GetProperty("hasMore").GetBoolean());

        var last = await Ask("catalog", new { page = 1, section = 1, pageSize = 2 });
        Assert.Equal(["CHEESE"], Names(last));
        Assert.False(last.GetProperty("hasMore").GetBoolean());
    }

    [Fact]
    public async Task ACategoryWithNoProductsIsNotOfferedAndCannotBeBrowsed()
    {
        Assert.Equal(["DRY GOODS"], started.GetProperty("kioskCategoryList").EnumerateArray().Select(x => x.GetProperty("name").GetString()));
        var refused = await Ask("catalog", new { page = 0, section = 2, pageSize = 2 });
        Assert.Equal("Choose an available category.", refused.GetProperty("error").GetString());
    }

    async Task<(JsonElement Product, object Revision)> ChooseBread()
    {
        await Ask("catalog", new { page = 0, section = 1, pageSize = 12 });
        var product = await Ask("product", new { code = "1002" });
        var revision = product.GetProperty("revision");
        // The sale id and revision from the product reply go along with the add request.
        return (product, new { saleId = revision.GetProperty("saleId").GetGuid(), revision = revision.GetProperty("revision").GetInt64() });
    }

    Task<JsonElement> Add(object revision, params string[] choices)
    {
        // saleId and revision sit at the top of the message, beside command and args.
        var request = JsonSerializer.SerializeToNode(revision)!.AsObject();
        request["command"] = "add";
        request["args"] = JsonSerializer.SerializeToNode(new { code = "1002", choices });
        return web.Send(request, "add answered");
    }

    [Fact]
    public async Task AProductIsOfferedWithItsModifiersAndAddedWithTheChosenOne()
    {
        var (product, revision) = await ChooseBread();
        var group = product.GetProperty("groups").EnumerateArray().Single();
        Assert.Equal("SPREAD", group.GetProperty("name").GetString());
        var butter = group.GetProperty("choices").EnumerateArray().Single();
        Assert.Equal("BUTTER", butter.GetProperty("name").GetString());

        var added = await Add(revision, butter.GetProperty("id").GetString()!);
        Assert.False(added.TryGetProperty("error", out _));
        await Headless.Until(() => web.State.Contains("BREAD") && web.State.Contains("BUTTER"), "sale shows the item and its modifier");
    }

    [Fact]
    public async Task AProductMissingARequiredModifierIsRefused()
    {
        var (_, revision) = await ChooseBread();
        var refused = await Add(revision);
        Assert.Equal("Review your choices for SPREAD.", refused.GetProperty("error").GetString());
        // A state was sent, but the refused add left BREAD out of it.
        Assert.NotEqual("", web.State);
        Assert.DoesNotContain("BREAD", web.State);
    }

    [Fact]
    public async Task AKioskOrderPaidByCashIsSavedForTheRegister()
    {
        await Ask("catalog", new { page = 0, section = 1, pageSize = 12 });
        await Change("add", new { code = "1001", choices = Array.Empty<string>() });
        await Headless.Until(() => web.State.Contains("APPLE"), "sale shows the item");

        var paid = await Change("cash", new { });
        Assert.Equal("$2.50", paid.GetProperty("cashOrder").GetProperty("total").GetString());
        Assert.Equal(1, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COUNT(*) FROM GALAXY_KIOSK_ORDER")));
    }

    /// <summary>A cart action, on the sale and revision of the last state.</summary>
    Task<JsonElement> Change(string command, object args)
    {
        // Uses the sale id and revision from the last state the page sent.
        var sale = JsonDocument.Parse(web.State).RootElement.GetProperty("sale");
        return web.Send(new { command, args, saleId = sale.GetProperty("saleId").GetGuid(), revision = sale.GetProperty("revision").GetInt64() },
            command + " answered");
    }

    /// <summary>
    /// Set as the web view's handler, it receives what the page sends to the web view (Invoke) and
    /// keeps replies and the latest state.
    /// </summary>
    internal sealed class WebScreen : IViewHandler
    {
        public readonly System.Collections.Concurrent.ConcurrentDictionary<string, JsonElement> Replies = new();
        public HybridWebView? Screen;
        public volatile string State = "";

        /// <summary>The page's web view, found once the sale page shows it, answers through this handler.</summary>
        public async Task AttachAsync(Pos01Page page, string root)
        {
            // Lays the page out on every poll so that the web view exists among its descendants.
            await Headless.Until(() => { Headless.Layout(page); return (Screen = Headless.Descendants(page).OfType<HybridWebView>().FirstOrDefault(x => x.HybridRoot == root)) is not null; }, root + " web view");
            // From here on, the page's calls to the web view come to Invoke.
            Screen!.Handler = this;
        }

        /// <summary>What the page's script sends, under a new id, and the kiosk's answer to it.</summary>
        public async Task<JsonElement> Send(object request, string what)
        {
            var id = Guid.NewGuid().ToString("N");
            var message = JsonSerializer.SerializeToNode(request)!.AsObject();
            // A fresh id per request, so the reply can be matched to it. The message is then
            // delivered as though the page's script had sent it.
            message["id"] = id;
            ((IHybridWebView)Screen!).RawMessageReceived(message.ToJsonString());
            JsonElement reply = default;
            await Headless.Until(() => Replies.TryGetValue(id, out reply), what);
            return reply;
        }
        public void Invoke(string command, object? args = null)
        {
            // Only raw messages carry replies; anything else is ignored.
            if (args is not HybridWebViewRawMessage { Message: { } message }) return;
            // Clone makes the element independent of the parsed document, so it can be kept in
            // Replies.
            var reply = JsonDocument.Parse(message).RootElement.Clone();
            // State keeps the whole latest state message; it is volatile because the page writes
            // it while the tests poll it.
            if (reply.TryGetProperty("type", out var type) && type.GetString() == "state") State = message;
            // Replies come back with the request's id as a string.
            if (reply.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String) Replies[id.GetString()!] = reply;
        }
        /// <summary>
        /// The remaining members do nothing; the tests need only Invoke and VirtualView.
        /// </summary>
        public bool HasContainer { get; set; }
        public object? ContainerView => null;
        public object? PlatformView => null;
        public IView? VirtualView => Screen;
        IElement? IElementHandler.VirtualView => Screen;
        public IMauiContext? MauiContext => null;
        public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
        public void PlatformArrange(Rect frame) { }
        public void SetMauiContext(IMauiContext mauiContext) { }
        public void SetVirtualView(IElement view) { }
        public void UpdateValue(string property) { }
        public void DisconnectHandler() { }
    }
}
