using System.Net;
using System.Net.Sockets;
using OblaRo.Kitchen;

namespace OblaRo.Kitchen.Tests;

/// <summary>
/// A kitchen display as the KDS program runs one: a store on a temp SQLite file served on a free
/// loopback port under a fresh shared key.
/// </summary>
internal sealed class KitchenTestHost : IDisposable
{
    /// <summary>
    /// Each host gets its own temp folder, so hosts in parallel tests never share a SQLite file or
    /// have their cleanup collide.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "kds-test-" + Guid.NewGuid().ToString("N"));

    public KitchenTestHost(string storeId = "store-1")
    {
        StoreId = storeId;
        Store = new KitchenStore(Path.Combine(folder, "kitchen.sqlite"), storeId);
        Endpoint = $"http://127.0.0.1:{FreePort()}/";
        // Key is an auto-property initializer, so it already holds the shared key when the
        // constructor body passes it to the server.
        Server = new KitchenHttpServer(Store, Endpoint, Key);
        Server.Start();
    }

    public string StoreId { get; }
    public string Key { get; } = KitchenHttpClient.CreateSharedKey();
    public string Endpoint { get; }
    public KitchenStore Store { get; }
    public KitchenHttpServer Server { get; }
    public string DatabasePath => Path.Combine(folder, "kitchen.sqlite");

    public KitchenHttpClient Till() => new(Endpoint, Key);

    /// <summary>
    /// Binding port 0 lets the OS pick an unused loopback port. The listener is stopped right away
    /// so the server can bind that port next.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    public static KitchenLine Line(string id, string name, decimal quantity = 1) => new(id, quantity, name, "", "", false);

    public static KitchenSubmission Order(string storeId, string submissionId, string payment, params KitchenLine[] lines) =>
        new(submissionId, storeId, "Till 1", "op-" + submissionId, "order-1", "17", "Table 4", "Check 1", payment,
            DateTimeOffset.UtcNow, "Kitchen", lines);

    public static KitchenAction Act(KitchenTicketSnapshot ticket, KitchenActionKind kind, string? lineId = null, bool prepared = true) =>
        new(Guid.NewGuid().ToString("N"), ticket.TicketId, ticket.Revision, "Cook", kind, lineId, prepared);

    public void Dispose()
    {
        Server.Dispose();
        // Pooled SQLite connections keep the database file open. Clearing the pools first lets the
        // folder be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A file still held only leaves the temp folder behind. It does not fail the test.
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }
}
