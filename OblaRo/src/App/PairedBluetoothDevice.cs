namespace OblaRo.App;

/// <summary>
/// Address and name of a nearby Bluetooth device; paired unless stated otherwise.
/// </summary>
internal sealed record PairedBluetoothDevice(ulong Address, string Name, bool IsPaired = true)
{
#if WINDOWS
    internal PairedBluetoothDevices.Info? NativeInfo { get; init; }
#endif
}
