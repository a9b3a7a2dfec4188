using System.Reflection;
using System.Text;
using Microsoft.Maui.Controls;
using OblaRo.App;
using OblaRo.Connection.Tests;

namespace OblaRo.Kiosk.Tests;

/// <summary>
/// Sign-in by finger on the kiosk's sign-in page (MainPage) at a station with fingerprint on, through
/// FingerprintReaderProcess and the reader's stand-in laid out beside the kiosk (Devices/Fingerprint).
/// </summary>
public sealed class FingerprintSignInTests : IAsyncLifetime
{
    readonly FirebirdDatabases databases = new();
    readonly string folder = Directory.CreateTempSubdirectory("oblaro-kiosk-").FullName;
    MainPage? page;

    public async Task InitializeAsync()
    {
        await databases.InitializeAsync();
        await Store.SeedAsync(databases);
        // A second employee (id 8), so a match has to pick the right one of two.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO EMPLOYEE(ID,DESCRIP,PWD,POS,OCCUPATION) VALUES(8,'BEA','5678',1,2)");
        // Each template is the UTF-8 bytes of a finger's name; fingerprint.txt holds that same
        // text in base64 as the finger on the reader.
        foreach (var (id, finger) in new[] { (Store.Cashier, "ANA RIGHT INDEX"), (8, "BEA RIGHT INDEX") })
            await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO FINGERP(ID,EMPLOYEE,TEMPLATE) VALUES(@p0,@p0,@p1)", id, Encoding.UTF8.GetBytes(finger));
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE STATION SET OFFBOFFICE=1 WHERE ID=@p0", Store.Station);
        await File.WriteAllTextAsync(Path.Combine(folder, "MSI.DAT"), string.Concat(new[] { ("DB", databases.Main), ("DBSALE", databases.Sales),
            ("LOGSERVER", databases.Log) }.Select(x => $"<{x.Item1}>127.0.0.1:{FirebirdDatabases.Port}:{x.Item2.Database}</{x.Item1}>")) + "<STATION>1</STATION><STATUS>OFFLINE</STATUS>");
        // The stand-in reader's folder: the finger laid on it is fingerprint.txt there.
        Environment.SetEnvironmentVariable("OBLARO_DEVICE_STUBS", folder);
    }

    public async Task DisposeAsync()
    {
        // Leaving the page stops its reads (and the reader's process).
        typeof(MainPage).GetMethod("OnDisappearing", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page, null);
        // The variable is process-wide, so it is cleared again here.
        Environment.SetEnvironmentVariable("OBLARO_DEVICE_STUBS", null);
        await databases.DisposeAsync();
        Directory.Delete(folder, true);
    }

    /// <summary>The sign-in page as the station set-up opens it, with a finger laid on the reader.</summary>
    async Task<MainPage> OpenSignInAsync(string finger)
    {
        await File.WriteAllTextAsync(Path.Combine(folder, "fingerprint.txt"), Convert.ToBase64String(Encoding.UTF8.GetBytes(finger)));
        _ = new Headless();
        // The station's kiosk appearance is read before the page is built.
        await AppAppearance.ReadStationKioskAsync(databases.Main, databases.Credentials, Store.Station, CancellationToken.None);
        page = new MainPage(await MsiInstallation.ReadAsync(Path.Combine(folder, "MSI.DAT")), true, null, DateTimeOffset.UtcNow, false, databases.Credentials);
        // A Window gives the page page.Window, which SignedInAsync watches for the move to the
        // sale page.
        _ = new Window(page);
        // DeclaredOnly picks MainPage's own protected override.
        typeof(MainPage).GetMethod("OnAppearing", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!.Invoke(page, null);
        return page;
    }

    async Task<int> SignedInAsync(Window window)
    {
        await Headless.Until(() => window.Page is Pos01Page, "the sale page", 30000);
        // The signed-in employee is read from the sale page's private cashier field.
        return Headless.Field<CashierIdentity>((Pos01Page)window.Page, "cashier").Id;
    }

    [Fact]
    public async Task AFingerOnTheReaderSignsInTheEmployeeItMatches()
    {
        var window = (await OpenSignInAsync("BEA RIGHT INDEX")).Window;
        Assert.Equal(8, await SignedInAsync(window));
    }

    [Fact]
    public async Task AFingerOfNobodyIsNotRecognizedAndTheKeyStillSignsIn()
    {
        var login = await OpenSignInAsync("SOMEONE ELSE");
        // No match leaves the page on sign-in and shows this message.
        await Headless.Until(() => Headless.Descendants(login).OfType<Label>()
            .Any(x => x.Text == "Fingerprint not recognized. Try again or enter your employee key."), "not recognized", 30000);
        // The key still signs in after a failed finger.
        foreach (var key in Store.CashierCode) Headless.Tap(login, key.ToString());
        Headless.Tap(login, "Enter");
        Assert.Equal(Store.Cashier, await SignedInAsync(login.Window));
    }
}
