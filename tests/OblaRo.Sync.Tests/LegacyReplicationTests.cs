using OblaRo.Connection.Tests;

namespace OblaRo.Sync.Tests;

/// <summary>
/// The OFFLINE station's catalog replication (the sclient legacy channel): LOGSQL records of the
/// LOGSERVER database applied to the local DB after its LOGSERVER.RECNO position.
/// </summary>
public sealed class LegacyReplicationTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets fresh Firebird databases and its own folder.
    /// </summary>
    readonly FirebirdDatabases databases = new();
    readonly string folder = Path.Combine(Path.GetTempPath(), "oblaro-legacy-" + Guid.NewGuid().ToString("N"));

    public async Task InitializeAsync()
    {
        // A failed setup tears down whatever was created before rethrowing, so no databases or
        // folder are left behind.
        try
        {
            Directory.CreateDirectory(folder);
            await databases.InitializeAsync();
            await Store.SeedAsync(databases);
            await Store.AddItemAsync(databases, 1, "000000000017", "MILK", 2.50m, 10m);
            // Position 0 means every LOGSQL record queued afterwards counts as new.
            await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO LOGSERVER(RECNO) VALUES(0)");
        }
        catch { await DisposeAsync(); throw; }
    }

    public async Task DisposeAsync()
    {
        await databases.DisposeAsync();
        // Releases SQLite files the runtime opened under the folder, so the delete can succeed.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    static Task QueueAsync(FirebirdAddress log, string table, string action, string xml) =>
        FirebirdDatabases.ExecuteAsync(log, "INSERT INTO LOGSQL(DATETIME,SOURCE,SQL,XML) VALUES(CURRENT_TIMESTAMP,@p0,@p1,@p2)", table, action, xml);

    [Fact]
    public async Task Queued_catalog_changes_are_applied_once_in_order_and_a_bad_record_is_skipped()
    {
        await QueueAsync(databases.Log, "ITEMS", "UPDATE", "<PRICE1>2.75</PRICE1><DESCRIP>Whole milk</DESCRIP><WHERE>WHERE ID=1</WHERE>");
        await QueueAsync(databases.Log, "ITEMS", "INSERT", "<ID>2</ID><BARCODE>000000000024</BARCODE><DESCRIP>BREAD</DESCRIP><PRICE1>1.99</PRICE1><DPTO>1</DPTO><SECTION>1</SECTION>");
        // A malformed price: this record must be skipped without stopping the batch.
        await QueueAsync(databases.Log, "ITEMS", "UPDATE", "<PRICE1>1.5.0</PRICE1><WHERE>WHERE ID=2</WHERE>");
        // Applied after the skipped record, which proves that later records still run.
        await QueueAsync(databases.Log, "ITEMS", "UPDATE", "<COST>1.10</COST><WHERE>WHERE ID=2</WHERE>");
        var engine = new SyncClientEngine(await Installation.RuntimeAsync(databases, folder, server: false));

        var result = await engine.SyncAsync(CancellationToken.None);

        // The position covers all four records, the skipped one included, and one skip does not
        // flag the run for review.
        Assert.Equal((4L, 3, 1, false), (result.AppliedSequence, result.AppliedChanges, result.SkippedChanges, result.RequiresReview));
        Assert.Equal(2.75m, Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT PRICE1 FROM ITEMS WHERE ID=1")));
        // Text is uppercased when applied.
        Assert.Equal("WHOLE MILK", Convert.ToString(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT DESCRIP FROM ITEMS WHERE ID=1")));
        // Item 2 keeps 1.99 because the bad update was skipped, yet it takes the later cost.
        Assert.Equal((1.99m, 1.10m), (Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT PRICE1 FROM ITEMS WHERE ID=2")),
            Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COST FROM ITEMS WHERE ID=2"))));
        // The position is stored in the main database's LOGSERVER row, not only returned in the
        // result.
        Assert.Equal(4, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT RECNO FROM LOGSERVER")));

        // The position moved with the batch: a second pass finds nothing new to apply.
        var again = await engine.SyncAsync(CancellationToken.None);
        Assert.Equal((4L, 0, 0), (again.AppliedSequence, again.AppliedChanges, again.SkippedChanges));
    }
}

/// <summary>The RECNUM socket the legacy stations ask for the server's sequence, reporting their status with it.</summary>
public sealed class SequenceSocketTests
{
    [Fact]
    public async Task A_station_report_over_the_sequence_socket_reaches_the_back_office_client_list()
    {
        var administration = new SyncAdministration(Path.GetTempPath());
        using var stop = new CancellationTokenSource();
        // The server answers every request with 42.
        var serving = SequenceSocket.ServeAsync(() => 42, stop.Token, administration.Record, administration);
        var report = new SyncClientReport(new string('A', 64), "REGISTER-01", 1, "Connected", 41, 7, "ITEMS", "PRICE1", "", 3, 3, DateTimeOffset.UtcNow);

        Assert.Equal(42, await SequenceSocket.ExchangeAsync("127.0.0.1", report, CancellationToken.None));
        // Polls up to 50 times at 100 ms, because the report may be recorded after the answer
        // arrives.
        for (var i = 0; i < 50 && administration.Snapshot(42).Clients.Count == 0; i++) await Task.Delay(100);
        await stop.CancelAsync();
        // Awaiting the server lets it finish before the client list is read.
        await serving;

        var client = Assert.Single(administration.Snapshot(42).Clients);
        // The address comes from the connection; the computer name and applied sequence (41) come
        // from the report.
        Assert.Equal(("REGISTER-01", "127.0.0.1", 41L), (client.Computer, client.Address, client.AppliedSequence));
    }
}
