using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.App;

/// <summary>
/// Startup health of one configured device, as the till's splash checks it: the Seiko USB printer
/// is looked up, the PINPAD is asked for its identity (no payment is sent), and every other device
/// is reported as configured without contacting it.
/// </summary>
internal static class StartupPeripheralProbe
{
    /// <summary>
    /// Only the printer and the PINPAD are contacted at startup. Every other kind reports success
    /// with a neutral tone.
    /// </summary>
    internal static Task<StationDeviceProbeResult> ReadAsync(StationDeviceProbeRequest request, CancellationToken cancellation) => request.Kind switch
    {
        StationDeviceKind.Printer => ReadPrinterAsync(request, cancellation),
        StationDeviceKind.Pinpad => ReadPinpadAsync(request, cancellation),
        _ => Task.FromResult(new StationDeviceProbeResult(true, "Device configured")
        {
            Health = new("Configured", "Device configured. It is contacted when it is used.", StationHealthTone.Neutral)
        })
    };

    private static async Task<StationDeviceProbeResult> ReadPrinterAsync(StationDeviceProbeRequest request, CancellationToken cancellation)
    {
        var settings = request.Settings;
        var name = settings.Text("PRINTERNAME");
        // Only PRINTER 2 on VPORT 0 with a name that is not a Bluetooth alias is looked up. Any
        // other printer is reported configured without contact.
        if (settings.Number("PRINTER") != 2 || settings.Number("VPORT") != 0 || BluetoothPrinterTarget.IsAlias(name))
            return new(true, "Receipt printer configured") { Health = new("Configured", "Receipt printer configured. It is contacted when a receipt prints.", StationHealthTone.Neutral) };
        // The lookup runs on the pool. The token only stops it from starting.
        var queue = await Task.Run(() => OblaRo.Devices.SeikoUsbPrinter.Resolve(name, true, false), cancellation);
        return new(true, "Seiko " + queue.Name + " · " + queue.Port);
    }

    private static async Task<StationDeviceProbeResult> ReadPinpadAsync(StationDeviceProbeRequest request, CancellationToken cancellation)
    {
        // PROCESSOR 2 is detected over the LAN. Any other processor is located and then asked to
        // identify itself.
        if (request.Settings.Number("PROCESSOR") == 2) return await CodePayTerminalClient.DetectLanAsync(request.Settings, cancellation);
        var found = await JalreraTerminalLocator.ResolveAsync(request.Settings.JalreraSettings(), null, cancellation);
        // The 1.5 s timeout bounds the identity request so a silent PINPAD cannot hold startup.
        using var client = new JalreraTerminalClient(found with { TimeoutMilliseconds = 1500 });
        // A UART terminal is addressed by its serial port, any other by its address.
        var identity = client.Identify(found.Communication == "UART" ? found.SerialPort : found.Address);
        return identity is null ? new(false, "The PINPAD answered without a readable identity.")
            : new(true, identity.Model + " · Serial " + identity.SerialNumber + " · No payment sent.");
    }
}
