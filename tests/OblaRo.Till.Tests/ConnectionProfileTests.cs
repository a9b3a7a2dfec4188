using System.Text.Json;
using OblaRo.Wpf;

namespace OblaRo.Till.Tests;

/// <summary>
/// The targets sign-in connects to (OriginalConnectionProfile). The installer's installation.json is written where
/// the till reads it, its ProgramDirectory, so these tests share the "Installation" collection with sign-in.
/// </summary>
[Collection("Installation")]
public sealed class ConnectionProfileTests : IDisposable
{
    /// <summary>
    /// A per-instance temp folder for the MSI.DAT these tests create.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("oblaro-till-").FullName;
    /// <summary>
    /// A fixed path shared by every test in the process, which is why the tests share a collection.
    /// </summary>
    static readonly string Installed = Path.Combine(OriginalConnectionProfile.ProgramDirectory, "installation.json");
    // A real installation's file (Windows) is put back afterwards.
    readonly byte[]? existing = File.Exists(Installed) ? File.ReadAllBytes(Installed) : null;

    /// <summary>
    /// Restores the file that was there before, or removes the one the test wrote.
    /// </summary>
    public void Dispose()
    {
        Directory.Delete(folder, true);
        if (existing is null) File.Delete(Installed);
        else File.WriteAllBytes(Installed, existing);
    }

    static void Install(string msiPath, VerifiedInstallationProfile? profile = null)
    {
        Directory.CreateDirectory(OriginalConnectionProfile.ProgramDirectory);
        File.WriteAllText(Installed, JsonSerializer.Serialize(new { MsiPath = msiPath, Profile = profile }));
    }

    [Fact]
    public async Task AVerifiedProfileChoosesTheTargetsOnlyWhileMsiDatIsUnchanged()
    {
        var installation = await MsiInstallationWriter.CreateAsync(Path.Combine(folder, "MSI.DAT"),
            new JaltaVikDraft(JaltaVikMode.NetworkClient, folder, "pos-server", 3051, "/srv/DATA.FDB", "/srv/DATASALE.FDB", "", 4, "P-77"));
        var settings = OriginalUserSettings.Read(OriginalConnectionProfile.ProgramDirectory);
        // Without a stored profile, the targets come straight from MSI.DAT.
        var plan = OriginalConnectionProfile.Resolve(installation, settings);
        Assert.Equal("pos-server", plan.Single(x => x.Name == "DB").Address.Host);

        var edited = plan.Select(x => x.Name == "DB" ? x with { Address = x.Address with { Host = "127.0.0.1" } } : x).ToArray();
        // The profile's fingerprint matches this MSI.DAT, so its edited targets take effect.
        Install(installation.FilePath, new(installation.Fingerprint, "SYSDBA", edited));
        Assert.Equal("127.0.0.1", OriginalConnectionProfile.Resolve(installation, settings).Single(x => x.Name == "DB").Address.Host);
        Assert.Equal(installation.FilePath, OriginalConnectionProfile.DefaultMsiPath());

        // The fingerprint belongs to another MSI.DAT, so the stored profile is ignored and the
        // targets revert to MSI.DAT's.
        Install(installation.FilePath, new("an earlier MSI.DAT", "SYSDBA", edited));
        Assert.Equal(plan, OriginalConnectionProfile.Resolve(installation, settings));
    }

    [Fact]
    public void AnInstalledPathThatIsNotAnMsiDatIsIgnored()
    {
        // Only a file named MSI.DAT is taken from installation.json; otherwise the built-in
        // default path applies.
        Install(Path.Combine(folder, "OTHER.DAT"));
        Assert.Equal(@"C:\OblaRo\MSI.DAT", OriginalConnectionProfile.DefaultMsiPath());
    }
}
