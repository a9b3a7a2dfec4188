/*
 * Builds a paired station and back office for sync tests: Firebird databases seeded with one item,
 * a one-day self-signed certificate, a free loopback port, pairing settings on both sides, applier
 * schemas, and a SyncCloseoutServer serving over TLS until DisposeAsync cancels it. Tests then
 * call StationAsync for a station holding one completed cash sale and Close to queue that
 * station's register closeout. Every SQLite file lives under Folder, and the stop token ties the
 * server's lifetime to the fixture.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using OblaRo.Connection.Tests;

namespace OblaRo.Sync.Tests;

/// <summary>
/// A paired station and back office over loopback TLS: the station's SQLite queue, the pairing
/// ceremony, a test certificate made here and the ssocket receiver applying into Firebird.
/// </summary>
public sealed class Exchange : IAsyncLifetime
{
    public const int Cashier = Store.Cashier;
    public static readonly TaxRates Rates = new(7m, 0m, 0m, 0m, 0m);
    public readonly FirebirdDatabases Databases = new();
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "oblaro-sync-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// 32 random bytes as hex give a fresh 64-character client id for each fixture.
    /// </summary>
    public readonly string ClientId = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    public X509Certificate2 Certificate { get; private set; } = null!;
    public string Target { get; private set; } = "";
    public int Port { get; private set; }
    public SyncCloseoutClientSettings Client { get; private set; } = null!;
    public SyncCloseoutServerSettings Server { get; private set; } = null!;
    public SyncCloseoutInbox CloseoutInbox { get; private set; } = null!;
    public SyncSaleInbox SaleInbox { get; private set; } = null!;
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Starts completed so DisposeAsync can await it even when startup failed before the server
    /// ran.
    /// </summary>
    Task serving = Task.CompletedTask;

    public async Task InitializeAsync()
    {
        // xunit does not dispose a fixture whose start failed, so a failed start cleans up here.
        try { await StartAsync(); }
        catch { await DisposeAsync(); throw; }
    }

    async Task StartAsync()
    {
        Directory.CreateDirectory(Folder);
        await Databases.InitializeAsync();
        await Store.SeedAsync(Databases);
        await Store.AddItemAsync(Databases, 1, "000000000017", "MILK", 2.50m, 10m);
        Target = Store.Gateway(Databases).TargetId;
        Certificate = MakeCertificate();
        // Binding port 0 lets the OS pick a free port; it is read, released and then used for both
        // the client and server settings.
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); Port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
        // The pairing ceremony: the station's RSA request, the administrator's sealed approval and
        // the station opening it with its private key.
        var draft = SyncCloseoutPairing.Create(ClientId, Store.Station, Target, DateTimeOffset.UtcNow);
        // The issued settings pin this certificate and name one peer with a random 32-byte base64
        // secret; the Target appears both as the peer's target and as its server target.
        var issued = new SyncCloseoutClientSettings("127.0.0.1", Port, SyncCloseoutAuthentication.CertificatePin(Certificate),
            new SyncCloseoutPeer(ClientId, Store.Station, Target, Target, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)))) { SalesEnabled = true };
        // The administrator approves the station's request with the issued settings, and Accept
        // turns that approval into the station's client settings; the server lists the same peer
        // as its only one.
        Client = SyncCloseoutPairing.Accept(draft, SyncCloseoutPairing.Approve(draft.Request, issued, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow);
        Server = new SyncCloseoutServerSettings(Port, Certificate.Thumbprint, [issued.Peer]) { SalesEnabled = true };
        // "Prepare server" of the pairing session: the appliers verify and create their
        // acknowledgement tables.
        var sales = new FirebirdSaleQueueApplier(Databases.Main, Databases.Sales, Databases.Credentials, Target, Target);
        await sales.VerifyBalanceProceduresAsync();
        await sales.EnsureSchemaAsync();
        await new FirebirdCloseoutQueueApplier(Databases.Main, Databases.Sales, Databases.Credentials, Target, Target).EnsureSchemaAsync();
        CloseoutInbox = new SyncCloseoutInbox(Path.Combine(Folder, "closeout-inbox.sqlite"));
        SaleInbox = new SyncSaleInbox(Path.Combine(Folder, "sale-inbox.sqlite"));
        // The receivers exactly as ssocket's RunAll builds them for each peer, on the server's
        // own installation (MSI.DAT with SOCKETSERVER).
        var runtime = await Installation.RuntimeAsync(Databases, Path.Combine(Folder, "server"), server: true);
        var catalogInbox = new SyncCatalogInbox(Path.Combine(Folder, "catalog-inbox.sqlite"));
        var catalogPublication = new SyncCatalogPublication(Path.Combine(Folder, "catalog-publication.sqlite"),
            new SyncLogServerDestination(runtime), new SyncCatalogSnapshot(runtime).ReadAsync);
        // For each peer the server builds a closeout receiver, a sale receiver and a catalog
        // handler, each given an applier or gateway scoped to that peer's TargetId and
        // ServerTargetId.
        var server = new SyncCloseoutServer(Server,
            peer => new SyncCloseoutReceiver(CloseoutInbox, new FirebirdCloseoutQueueApplier(Databases.Main, Databases.Sales, Databases.Credentials, peer.TargetId, peer.ServerTargetId)),
            peer => new SyncSaleReceiver(SaleInbox, new FirebirdSaleQueueApplier(Databases.Main, Databases.Sales, Databases.Credentials, peer.TargetId, peer.ServerTargetId)),
            (peer, envelope, token) => catalogInbox.ReceiveAsync(envelope,
                FirebirdSaleGateway.ForQueuedMaintenance(Databases.Main, Databases.Sales, Databases.Credentials, peer.TargetId, peer.ServerTargetId), token, catalogPublication));
        // Asynchronous continuations keep the fixture's continuation from running inline inside
        // the server's Listening event.
        var listening = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        server.Listening += listening.SetResult;
        serving = server.ServeWithCertificateAsync(Certificate, IPAddress.Loopback, stop.Token);
        // Waits for whichever comes first, listening or the serve task ending; a faulted serve
        // task is awaited to rethrow its exception, so InitializeAsync disposes and fails.
        await Task.WhenAny(listening.Task, serving);
        if (serving.IsFaulted) await serving;
    }

    /// <summary>A self-signed TLS server certificate valid for one day.</summary>
    static X509Certificate2 MakeCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=ssocket-test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Validity begins five minutes back so the certificate is already valid when the handshake
        // starts.
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        // Reloading from the PFX export gives an instance with its private key that outlives the
        // disposed created certificate and key.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// A live station on this pairing's database: its queue file, a reserved and opened register
    /// and one cash sale of the catalog item.
    /// </summary>
    public async Task<(SqliteSaleStore Store, Guid Sale)> StationAsync()
    {
        // Each station gets its own queue and number files, so several stations can share one
        // fixture.
        var store = new SqliteSaleStore(Path.Combine(Folder, $"station-{Guid.NewGuid():N}.sqlite"));
        var numbers = new CommercialNumberStore(Path.Combine(Folder, $"numbers-{Guid.NewGuid():N}.sqlite"));
        var seed = new CommercialNumberSeed(Target, Store.Station, 0, 0, 100m, DateTimeOffset.UtcNow);
        var session = new CartSession(store, store.LoadCommercialSale(Target, Store.Station, Cashier, Rates));
        // The register opens with a float of 100, under a closeout number reserved from the seed.
        var register = store.OpenCommercialRegister(numbers.ReserveCloseout(Guid.NewGuid(), seed), Cashier, 100m);
        await session.ScanAsync(new DetailLine
        {
            Id = 1, Barcode = "000000000017", Descrip = "MILK", Cant = 2, Qty = 2, Totitem = 2,
            Price = 2.50m, Vprice = 2.50m, Price1 = 2.50m, Tax1 = 1, Depart = 1
        }, false);
        // The receipt number is reserved and assigned to the sale before the cash is accepted.
        var receipt = numbers.ReserveReceipt(session.Current.Header, register.Number, seed, DateTimeOffset.Now);
        store.AssignCommercialReceipt(session.Current, receipt, ClientId);
        var saleId = session.Current.Header.SaleId;
        await session.AcceptCashAsync(Guid.NewGuid(), 10m);
        store.EnsurePaidReceiptHandoff(saleId);
        await session.StartNextCashSaleAsync();
        return (store, saleId);
    }

    /// <summary>Closes the station's open register into its closeout queue.</summary>
    public Guid Close(SqliteSaleStore store)
    {
        var current = store.ReadCommercialRegister()!;
        var closeId = Guid.NewGuid();
        // The counted 105.35 is the 100 float plus the sale: 2 × 2.50 = 5.00 with 7% tax of 0.35.
        // The register's current revision guards against a stale close.
        store.FreezeQueuedCommercialClose(closeId, current.Number.RegisterId, current.Revision, Cashier, 105.35m,
            ClientId, new CloseoutDepartmentNames([new(1, "GROCERY")], []));
        return closeId;
    }

    public async Task DisposeAsync()
    {
        stop.Cancel();
        // Cancelling stop ends the serve task; its cancellation exception is expected and
        // swallowed.
        try { await serving; } catch (OperationCanceledException) { }
        Certificate?.Dispose();
        await Databases.DisposeAsync();
        // Clearing the SQLite pools releases open file handles so the folder can be deleted;
        // deletion failures are ignored.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
