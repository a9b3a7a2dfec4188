#if WINDOWS
// Windows only (WinRT Bluetooth): compiled by the WPF till (net10.0-windows) that links BluetoothReceiptDevice.cs.
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace OblaRo.App;

/// <summary>A Bluetooth printer offered for selection: display name, formatted target and whether it is paired.</summary>
internal sealed record PairedBluetoothPrinter(string Name, string Target, bool IsPaired);

/// <summary>
/// The Bluetooth devices Windows knows (BluetoothReceiptDevice): the paired ones, optionally with
/// the nearby unpaired ones, and the operating-system pairing of one address.
/// </summary>
internal static class PairedBluetoothDevices
{
    internal sealed record Device(string Name, ulong Address, bool IsPaired);

    // Words receipt printers carry in their advertised names.
    private static readonly string[] PrinterWords = ["print", "receipt", "thermal", "pos", "rpp", "mtp", "spp"];

    internal static bool IsPrinterName(string? name)
        => !string.IsNullOrWhiteSpace(name) && PrinterWords.Any(word => name.Contains(word, StringComparison.OrdinalIgnoreCase));

    internal static async Task<IReadOnlyList<Device>> ReadAsync(CancellationToken cancellation, bool includeNearby)
    {
        var found = new List<Device>();
        await AddAsync(found, BluetoothDevice.GetDeviceSelectorFromPairingState(true), cancellation).ConfigureAwait(false);
        if (includeNearby)
            await AddAsync(found, BluetoothDevice.GetDeviceSelectorFromPairingState(false), cancellation).ConfigureAwait(false);
        return found;
    }

    private static async Task AddAsync(List<Device> found, string selector, CancellationToken cancellation)
    {
        var infos = await DeviceInformation.FindAllAsync(selector).AsTask(cancellation).ConfigureAwait(false);
        foreach (var info in infos)
        {
            cancellation.ThrowIfCancellationRequested();
            using var device = await BluetoothDevice.FromIdAsync(info.Id).AsTask(cancellation).ConfigureAwait(false);
            if (device is null || found.Any(x => x.Address == device.BluetoothAddress)) continue;
            found.Add(new Device(device.Name ?? "", device.BluetoothAddress, info.Pairing.IsPaired));
        }
    }

    /// <summary>Pairs the address through Windows; printers that ask for a PIN get 0000 when usePrinterPin is set.</summary>
    internal static async Task PairAsync(ulong address, IntPtr owner, CancellationToken cancellation, bool usePrinterPin = false)
    {
        using var device = await BluetoothDevice.FromBluetoothAddressAsync(address).AsTask(cancellation).ConfigureAwait(false)
            ?? throw new IOException("The Bluetooth device is not in range.");
        if (device.DeviceInformation.Pairing.IsPaired) return;
        var pairing = device.DeviceInformation.Pairing.Custom;
        void Requested(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            if (args.PairingKind == DevicePairingKinds.ProvidePin) { if (usePrinterPin) args.Accept("0000"); }
            else args.Accept();
        }
        pairing.PairingRequested += Requested;
        try
        {
            var kinds = DevicePairingKinds.ConfirmOnly | (usePrinterPin ? DevicePairingKinds.ProvidePin : DevicePairingKinds.None);
            var result = await pairing.PairAsync(kinds).AsTask(cancellation).ConfigureAwait(false);
            if (result.Status is not (DevicePairingResultStatus.Paired or DevicePairingResultStatus.AlreadyPaired))
                throw new IOException("Windows could not pair the Bluetooth printer: " + result.Status + ".");
        }
        finally { pairing.PairingRequested -= Requested; }
    }

    /// <summary>Forgets the recorded pairing of the address, then pairs it again.</summary>
    internal static async Task RepairAsync(ulong address, IntPtr owner, CancellationToken cancellation)
    {
        using (var device = await BluetoothDevice.FromBluetoothAddressAsync(address).AsTask(cancellation).ConfigureAwait(false))
        {
            if (device is not null && device.DeviceInformation.Pairing.IsPaired)
                await device.DeviceInformation.Pairing.UnpairAsync().AsTask(cancellation).ConfigureAwait(false);
        }
        await PairAsync(address, owner, cancellation).ConfigureAwait(false);
    }
}
#endif
