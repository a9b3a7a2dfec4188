using OblaRo.Connection.Tests;

namespace OblaRo.Sync.Tests;

/// <summary>An installation folder with its MSI.DAT naming the test databases, resolved as the worker does.</summary>
public static class Installation
{
    static string Path(FirebirdAddress address) => address.Host + ":" + address.Port + ":" + address.Database;

    /// <param name="server">ONLINE socket server (ssocket) when true; otherwise an OFFLINE station.</param>
    public static async Task<SyncRuntimeConfiguration> RuntimeAsync(FirebirdDatabases databases, string folder, bool server)
    {
        Directory.CreateDirectory(folder);
        var msi = System.IO.Path.Combine(folder, "MSI.DAT");
        await File.WriteAllTextAsync(msi, $"<DB>{Path(databases.Main)}</DB><DBSALE>{Path(databases.Sales)}</DBSALE><STATION>{Store.Station}</STATION>" +
            $"<STATUS>{(server ? "ONLINE" : "OFFLINE")}</STATUS><SOCKETSERVER>{(server ? 1 : 0)}</SOCKETSERVER><IPSERVER>127.0.0.1</IPSERVER>" +
            $"<LOGSERVER>{Path(databases.Log)}</LOGSERVER>");
        var installation = await MsiInstallation.ReadAsync(msi);
        return new SyncRuntimeConfiguration(installation, FirebirdConnectionPlan.Build(installation.Configuration, folder),
            FirebirdDatabases.User, FirebirdDatabases.Password, folder, System.IO.Path.Combine(folder, "work"));
    }
}
