namespace OblaRo.Core.Tests;

public class DeviceTests
{
    private static StationDeviceSnapshot Station() => new(3, new Dictionary<string, string?>
    {
        ["PRINTERNAME"] = "RECEIPT", ["PRINTER"] = "0", ["VPORT"] = "0", ["SCANNER"] = "1", ["SCANSCAL"] = "0",
        ["S_PORT"] = "0", ["S_BAUD"] = "5", ["S_DATA"] = "8", ["S_PARITY"] = "0", ["S_STOP"] = "0",
        ["SCALE"] = "2", ["SC_PORT"] = "1", ["SC_BAUD"] = "5", ["SC_DATA"] = "7", ["SC_PARITY"] = "2", ["SC_STOP"] = "0",
        ["SC_FWEIGHT"] = "0.01", ["S_HPREFIX"] = "S08", ["SC_HPREFIX"] = "S11", ["DISPLAY"] = "0", ["IPADDRESS"] = ""
    });

    [Fact]
    public void StartupSplashListsConfiguredDevices()
    {
        var checks = StartupDeviceHealth.Indicators(Station());
        Assert.Equal(["printer", "scanner", "scale", "pinpad", "display"], checks.Select(x => x.Id));
        // The order of the indicators is fixed. Here only the printer, scanner and scale come out
        // configured.
        Assert.Equal([true, true, true, false, false], checks.Select(x => x.IsConfigured));
        Assert.Equal("CAS scale", checks.Single(x => x.Id == "scale").Label);
        var inputs = Station().SerialInstallation().Inputs;
        Assert.Equal([PosSerialRole.Scanner, PosSerialRole.Scale], inputs.Select(x => x.Role));
        // SC_PORT 1 reads as COM2, and SC_BAUD 5 gives 9600.
        Assert.Equal((PosSerialProtocol.CasPdii, "COM2", 9600), (inputs[1].Protocol, inputs[1].Port.PortName, inputs[1].Port.BaudRate));
        // COM1 is the scanner's port (S_PORT 0), so a scale probe must not touch it.
        Assert.Contains("COM1", StationDeviceProbe.ProtectedPorts(Station(), StationDeviceKind.Scale, []));
    }

    [Fact]
    public void DeviceEditsApplyOnlyOverTheValuesTheyStartedFrom()
    {
        var station = Station();
        var patch = station.Difference(new Dictionary<string, string?> { ["PRINTERNAME"] = "KITCHEN", ["SCANNER"] = "1" });
        // SCANNER is unchanged, so it is left out of the patch.
        Assert.Equal(["PRINTERNAME"], patch.Changes.Keys);
        // The patch applies over the values it was taken from.
        patch.CheckBefore(station);
        // The new value is not stored yet, so the station does not match the patch.
        Assert.False(patch.Matches(station));
        var edited = new StationDeviceSnapshot(3, new Dictionary<string, string?>(station.Values) { ["PRINTERNAME"] = "OTHER" });
        // Another edit to PRINTERNAME in the meantime is a conflict.
        Assert.Throws<SaleConflictException>(() => patch.CheckBefore(edited));
        // Matching ignores case.
        Assert.True(patch.Matches(edited with { Values = new Dictionary<string, string?>(station.Values) { ["PRINTERNAME"] = "kitchen" } }));
        Assert.Throws<ArgumentException>(() => new StationDevicePatch(new Dictionary<string, StationDeviceValue> { ["SCALE"] = new("0", "7") }).Validate());
    }

    [Fact]
    public void ACustomerNoticeShowsOnThePendingScreenCutToTheDisplayWidth()
    {
        var frame = CustomerDisplayView.GraphicNotice("Café Corner", "Card payment", "Insert, tap or swipe the card on the PINPAD now");

        Assert.True(OblaRo.Devices.CustomerDisplayGraphicFrame.TryParse(frame, out var fields));
        // The accent is dropped, and the message is cut to the 40-character display width.
        Assert.Equal(("Cafe Corner", "Card payment", "Insert, tap or swipe the card on the PIN", "pending"),
            (fields[0], fields[1], fields[19], fields[20]));
        // The text layout carries the same notice for a text-only display, one centred 40-column row each.
        Assert.Equal("              Card payment              ", fields[21].Substring(80, 40));
    }
}

public sealed class ImageTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("oblaro-photos-").FullName;
    /// <summary>
    /// Starts with the eight-byte PNG file signature, so the contents match a .png name.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task CatalogPicturesAreSavedLocallyUnderTheirOwnName()
    {
        var path = await LocalCatalogImageStore.SaveAsync(folder, "cola.png", Png);
        Assert.Equal(Path.Combine(folder, "cola.png"), path);
        Assert.Equal(Png, await File.ReadAllBytesAsync(path));
        // No temporary photo files are left in the folder.
        Assert.Empty(Directory.GetFiles(folder, ".photo-*"));
        // Contents that do not match the name, and names that leave the folder, are refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => LocalCatalogImageStore.SaveAsync(folder, "cola.jpg", Png));
        await Assert.ThrowsAsync<ArgumentException>(() => LocalCatalogImageStore.SaveAsync(folder, "../cola.png", Png));
        // A UNC share path is not counted as local.
        Assert.False(LocalProductPhotoFile.IsLocal(@"\\server\share\cola.png"));
    }
}
