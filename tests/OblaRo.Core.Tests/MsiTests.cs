namespace OblaRo.Core.Tests;

public sealed class MsiTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("oblaro-msi-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task WrittenMsiDatReadsBackAndNamesTheServer()
    {
        var path = Path.Combine(folder, "MSI.DAT");
        var draft = new JaltaVikDraft(JaltaVikMode.NetworkClient, folder, "pos-server", 3051,
            @"C:\POS\DAT\DATA.FDB", @"C:\POS\DAT\DATASALE.FDB", "", 4, "P-77");
        var installation = await MsiInstallationWriter.CreateAsync(path, draft);
        var config = installation.Configuration;
        Assert.Equal(4, config.Station);
        // A network client is ONLINE and does not run the socket server.
        Assert.Equal("ONLINE", config.Status);
        Assert.False(config.SocketServer);
        Assert.Equal("P-77", config.PartnerId);
        // The stored address is parsed back into host, port and server-side path.
        var database = FirebirdAddress.Parse(config.Database, folder);
        Assert.Equal(("pos-server", 3051, @"C:\POS\DAT\DATA.FDB"), (database.Host, database.Port, database.Database));

        // An existing MSI.DAT is never overwritten, and an edit is noticed.
        await Assert.ThrowsAsync<IOException>(() => MsiInstallationWriter.CreateAsync(path, draft));
        // The check passes right after writing, and the next step shows it throws once the file
        // changes.
        await installation.EnsureUnchangedAsync();
        // Even a single appended space counts as an edit.
        await File.AppendAllTextAsync(path, " ");
        await Assert.ThrowsAsync<IOException>(() => installation.EnsureUnchangedAsync());
    }

    [Fact]
    public void ReplicatedStationKeepsLocalCopiesAndServerPathsApart()
    {
        var draft = new JaltaVikDraft(JaltaVikMode.ReplicatedStation, folder, "hq", 3050,
            @"C:\POS\DAT\DATA.FDB", @"C:\POS\DAT\DATASALE.FDB", @"C:\POS\DAT\LOGSERVER.FDB", 2, "P");
        var config = draft.Configuration;
        Assert.Equal("OFFLINE", config.Status);
        // A replicated station works on its local DATABLANK.FDB copy. The server path is kept in
        // RemoteDatabase as host:path.
        Assert.EndsWith("DATABLANK.FDB", config.Database);
        Assert.Equal(@"hq:C:\POS\DAT\DATA.FDB", config.RemoteDatabase);
        // A replicated station needs a log server.
        Assert.Throws<FormatException>(() => (draft with { LogServer = "" }).Serialize());
    }

    [Fact]
    public void PreparedDraftIsReadOnlyForItsOwnMsiDat()
    {
        var msi = Path.Combine(folder, "MSI.DAT");
        var draft = new JaltaVikDraft(JaltaVikMode.NetworkClient, folder, "pos-server", 3051,
            @"C:\POS\DAT\DATA.FDB", @"C:\POS\DAT\DATASALE.FDB", "", 4, "P-77");
        var file = Path.Combine(folder, "installation.json");
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(new { MsiPath = msi, Configuration = draft, DatabaseUser = "SYSDBA" }));

        // The draft is returned only when the file's MsiPath is the MSI.DAT being read.
        Assert.Equal(new PreparedInstallation(draft, "SYSDBA"), PreparedInstallation.Read(file, msi));
        Assert.Null(PreparedInstallation.Read(file, Path.Combine(folder, "OTHER", "MSI.DAT")));
        // The installer's own file names the MSI.DAT but carries a profile, not a draft.
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(new { MsiPath = msi, Profile = new { } }));
        Assert.Null(PreparedInstallation.Read(file, msi));
    }

    [Theory]
    [InlineData("<DB>a</DB><DBSALE>b</DBSALE><STATUS>ONLINE</STATUS>")]                 // no station
    [InlineData("<DB>a</DB><DBSALE>b</DBSALE><STATION>1</STATION><STATUS>online</STATUS>")] // status is case-sensitive
    [InlineData("<DBSALE>b</DBSALE><STATION>1</STATION><STATUS>ONLINE</STATUS>")]         // DB is required
    [InlineData("<DB>a<DBSALE>b</DBSALE><STATION>1</STATION><STATUS>ONLINE</STATUS>")]    // unclosed tag
    public void MalformedMsiDatIsRefused(string contents) =>
        Assert.Throws<FormatException>(() => MsiConfiguration.Parse(contents));
}
