using System.Security.Authentication;
using System.Security.Cryptography;
using OblaRo.Connection.Tests;

namespace OblaRo.Sync.Tests;

public sealed class StationUploadTests : IAsyncLifetime
{
    readonly Exchange exchange = new();
    public Task InitializeAsync() => exchange.InitializeAsync();
    public Task DisposeAsync() => exchange.DisposeAsync();

    /// <summary>sclient's queue cycle as RunCloseoutClient runs it: sales first, then register closes.</summary>
    async Task<(int Sales, int Closes)> UploadAsync(SqliteSaleStore store, SyncCloseoutClientSettings settings)
    {
        // Each cycle opens the same journal file, so attempts from both cycles accumulate in it.
        var debug = new SyncDebugStore(Path.Combine(exchange.Folder, "sync-debug.sqlite"));
        var sales = new CommercialSaleDispatcher(store, new SyncDiagnosticSaleTransport(new SyncSaleTransport(settings), debug));
        var closes = new CommercialCloseoutDispatcher(store, new SyncDiagnosticCloseoutTransport(new SyncCloseoutTransport(settings), debug));
        // Sales are sent before closes, as in the till's cycle. The returned counts are what each
        // dispatcher sent.
        return (await sales.SendPendingAsync(), await closes.SendPendingAsync());
    }

    [Fact]
    public async Task A_paired_station_uploads_its_sale_and_register_close_into_the_back_office()
    {
        var (store, saleId) = await exchange.StationAsync();
        // The register closes only once its receipts are confirmed, so the close travels in the
        // next cycle.
        Assert.Equal((1, 0), await UploadAsync(store, exchange.Client));
        // The register is closed between the two cycles, after the sale has gone up.
        var closeId = exchange.Close(store);
        Assert.Equal((0, 1), await UploadAsync(store, exchange.Client));

        // The invoice is taken from the station's stored delivery and used to find the posted
        // rows.
        var invoice = store.ReadSaleDelivery(saleId)!.Envelope.Posting.Receipt.Invoice;
        Assert.Equal(CloseoutDeliveryState.Acknowledged, store.ReadSaleDelivery(saleId)!.State);
        Assert.Equal(CloseoutDeliveryState.Acknowledged, store.ReadCloseoutDelivery(closeId)!.State);
        // Checks the header total in the main database, the detail quantities in the sales
        // database and the stock balance after the sale.
        Assert.Equal(5.35m, Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(exchange.Databases.Main, "SELECT TOTAL FROM HEADSALE WHERE NUMINV=@p0", invoice)));
        Assert.Equal(2m, Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(exchange.Databases.Sales, "SELECT SUM(CANT) FROM DETSALE WHERE NUMINV=@p0", invoice)));
        Assert.Equal(8m, Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(exchange.Databases.Main, "SELECT BALANCE FROM ITEMS_BAL WHERE ID=1")));
        Assert.Equal(1, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(exchange.Databases.Main, "SELECT COUNT(*) FROM CLOSE_OUT")));
        Assert.Equal("Committed", exchange.SaleInbox.Read(exchange.ClientId, saleId)!.State);
        Assert.Equal("Committed", exchange.CloseoutInbox.Read(exchange.ClientId, closeId)!.State);
        // Both ends kept their diagnostic attempt.
        var journal = new SyncDebugStore(Path.Combine(exchange.Folder, "sync-debug.sqlite")).Read(1, role: "sclient");
        // One journal row per cycle: the sale, then the close.
        Assert.Equal(["Committed", "Committed"], journal.Rows.Select(x => x.State));
    }

    [Fact]
    public async Task A_station_setting_is_applied_on_the_server_and_published_to_the_catalog_queue()
    {
        // Gives the server's station row the same SNPAX as the maintenance request below.
        await FirebirdDatabases.ExecuteAsync(exchange.Databases.Main, "UPDATE STATION SET SNPAX='SN1' WHERE ID=@p0", Store.Station);
        var store = new SqliteSaleStore(Path.Combine(exchange.Folder, "station.sqlite"));
        store.RecordStationMaintenance(new StationMaintenance(Guid.NewGuid(), exchange.Target, Store.Station, Exchange.Cashier,
            JalreraAddress: new JalreraAddressMaintenance("SN1", "10.1.1.20")), exchange.ClientId);
        // The station first confirms that its server takes maintenance (version 5 capability).
        await SyncRestaurantCapability.RequireAsync(exchange.Client);
        // sclient's maintenance step: marked sending, sent as a version 4 request, acknowledged.
        var item = Assert.Single(store.ReadPendingCatalogQueue());
        // Marked as sending before the send, and acknowledged only with the server's answer.
        store.MarkCatalogQueueSending(item.OperationId);
        var acknowledgement = await new SyncCatalogTransport(exchange.Client).SendAsync(item);
        store.AcknowledgeCatalogQueue(item, acknowledgement);

        Assert.Empty(store.ReadPendingCatalogQueue());
        // The acknowledgement carries the server's station id.
        Assert.Equal(Store.Station, acknowledgement.AssignedId);
        // The server wrote the new IP address to its station row.
        Assert.Equal("10.1.1.20", Convert.ToString(await FirebirdDatabases.ScalarAsync(exchange.Databases.Main, "SELECT TRIM(IPADDRESS) FROM STATION WHERE ID=@p0", Store.Station)));
        // OFFLINE stations receive the change through LOGSERVER.
        var published = Convert.ToString(await FirebirdDatabases.ScalarAsync(exchange.Databases.Log, "SELECT FIRST 1 XML FROM LOGSQL WHERE SOURCE='STATION' ORDER BY ID DESC"));
        // Published as the XML elements that OFFLINE replication reads.
        Assert.Contains("<IPADDRESS>10.1.1.20</IPADDRESS>", published);
    }

    [Fact]
    public async Task A_station_asking_an_unconfigured_back_office_for_its_restaurant_configuration_is_told_so()
    {
        // ssocket's configuration receiver on the server's own installation, asked with nothing known yet.
        var runtime = await Installation.RuntimeAsync(exchange.Databases, Path.Combine(exchange.Folder, "restaurant"), server: true);
        var state = await new SyncRestaurantConfigurationStore(runtime).ExchangeAsync(exchange.Client.Peer,
            new SyncRestaurantConfigurationQuery(1, "", "", "", ""), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), CancellationToken.None);

        // The answer is the NotConfigured status with empty revisions, not an exception.
        Assert.Equal(("NotConfigured", "", ""), (state.Status, state.Revision, state.QrRevision));
    }

    /// <summary>
    /// Each case breaks the pairing in a different way.
    /// </summary>
    public static TheoryData<string> Strangers => new() { "key", "pin" };

    /// <summary>
    /// A station holding another shared key or pinning another certificate is refused before
    /// anything is applied, and its sale stays queued for a later try.
    /// </summary>
    [Theory, MemberData(nameof(Strangers))]
    public async Task An_unpaired_or_misdirected_station_is_refused_and_keeps_its_sale(string wrong)
    {
        var (store, saleId) = await exchange.StationAsync();
        var peer = exchange.Client.Peer;
        // "key" uses a random 32-byte shared key. The other case pins the SHA-256 of a different
        // value, which matches no real certificate.
        var settings = wrong switch
        {
            "key" => exchange.Client with { Peer = peer with { SharedKeyBase64 = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) } },
            _ => exchange.Client with { ServerCertificateSha256 = Convert.ToHexString(SHA256.HashData("another"u8)) }
        };

        var error = await Record.ExceptionAsync(() => UploadAsync(store, settings));

        Assert.NotNull(error);
        // Only the pin case fixes the error type; with a wrong key, any error is enough.
        if (wrong == "pin") Assert.IsType<AuthenticationException>(error);
        // The sale must still be pending on the station, absent from the server inbox, and absent
        // from HEADSALE.
        Assert.Contains(store.ReadPendingSaleDeliveries(), x => x.Envelope.OperationId == saleId);
        Assert.Null(exchange.SaleInbox.Read(exchange.ClientId, saleId));
        Assert.Equal(0, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(exchange.Databases.Main, "SELECT COUNT(*) FROM HEADSALE")));
    }
}
