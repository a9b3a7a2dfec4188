using OblaRo.Connection.Tests;
using OblaRo.Wpf;

namespace OblaRo.Till.Tests;

/// <summary>
/// A local installation: MSI.DAT with its databases in its DAT folder, on the Firebird server at 127.0.0.1, where
/// sign-in adopts the standard login (the saved-login stores are Windows-only and empty here).
/// </summary>
public class LocalInstallation : IAsyncLifetime
{
    /// <summary>
    /// Virtual so that a derived fixture can install a different mode.
    /// </summary>
    protected virtual JaltaVikMode Mode => JaltaVikMode.Server;
    public readonly FirebirdDatabases Databases = new();
    /// <summary>
    /// Each fixture gets its own temporary folder, and DisposeAsync removes it.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("oblaro-till-").FullName;
    public string MsiPath => Path.Combine(folder, "MSI.DAT");

    public async Task InitializeAsync()
    {
        await Databases.InitializeAsync();
        // The databases must exist and be seeded before the installation file points at them.
        await Store.SeedAsync(Databases);
        // The server process opens the databases through this folder.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(folder, (UnixFileMode)0x1FF);
        string dat = Path.Combine(folder, "DAT");
        // DAT links to the folder of the main database, so the three DAT paths below all resolve
        // into that one folder.
        Directory.CreateSymbolicLink(dat, Path.GetDirectoryName(Databases.Main.Database)!);
        await MsiInstallationWriter.CreateAsync(MsiPath, new JaltaVikDraft(Mode, folder, "127.0.0.1", FirebirdDatabases.Port,
            Path.Combine(dat, "DB.fdb"), Path.Combine(dat, "DBSALE.fdb"), Path.Combine(dat, "LOGSERVER.fdb"), Store.Station, "P-1"));
    }

    public async Task DisposeAsync()
    {
        // The databases are released before their folder is deleted.
        await Databases.DisposeAsync();
        Directory.Delete(folder, true);
    }
}

/// <summary>
/// The shared collection stops these tests from running in parallel with others that use the
/// process-wide MSI path variable or the same station row.
/// </summary>
[Collection("Installation")]
public sealed class SignInTests(LocalInstallation installation) : IClassFixture<LocalInstallation>
{
    [Fact]
    public async Task ACashierSignsInWithTheirKeyAtTheInstalledStation()
    {
        var session = await OriginalPosSession.AuthenticateAsync(installation.MsiPath, Store.CashierCode, default);
        Assert.Equal((Store.Cashier, Store.Station), (session.Cashier.Id, session.Station));

        // An unknown key is refused with this exact message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            OriginalPosSession.AuthenticateAsync(installation.MsiPath, "9999", default));
        Assert.Equal("The employee key is not valid for POS access.", refused.Message);
    }

    [Fact]
    public async Task TheStationsKioskSettingRoutesTheStart()
    {
        // StationModeRouter.Read finds the installation through this variable, which is cleared in
        // finally so later tests do not inherit it.
        Environment.SetEnvironmentVariable("OBLARO_MSI_PATH", installation.MsiPath);
        try
        {
            await FirebirdDatabases.ExecuteAsync(installation.Databases.Main, "UPDATE STATION SET KIOSK=1 WHERE ID=@p0", Store.Station);
            Assert.Equal(StationMode.Kiosk, StationModeRouter.Read());
            // The test ends with KIOSK=0, leaving the shared station in normal mode for the other
            // tests.
            await FirebirdDatabases.ExecuteAsync(installation.Databases.Main, "UPDATE STATION SET KIOSK=0 WHERE ID=@p0", Store.Station);
            Assert.Equal(StationMode.Normal, StationModeRouter.Read());
        }
        finally { Environment.SetEnvironmentVariable("OBLARO_MSI_PATH", null); }
    }
}
