/*
 * Makes sure the printer is paired and its service answers, then returns the canonical address. It
 * asks Windows to pair only when the address is not already paired, and checks for cancellation
 * between steps.
 */
namespace OblaRo.Core;

/// <summary>Pair safely and validate service discovery without changing printer settings.</summary>
public static class BluetoothPrinterPairing
{
    public static async Task<string> PrepareAsync(string target, Func<ulong, CancellationToken, Task<bool>> isPaired, Func<ulong, CancellationToken, Task> pair, Func<string, CancellationToken, Task> verifyService, CancellationToken cancellation)
    {
        var address = BluetoothPrinterTarget.Address(target);
        cancellation.ThrowIfCancellationRequested();
        if (!await isPaired(address, cancellation).ConfigureAwait(false))
        {
            cancellation.ThrowIfCancellationRequested();
            await pair(address, cancellation).ConfigureAwait(false);
            // Pairing is confirmed by asking again, not by trusting the pair call.
            if (!await isPaired(address, cancellation).ConfigureAwait(false)) throw new IOException("Windows has not confirmed pairing with the selected Bluetooth device. Printer settings were not changed.");
        }
        cancellation.ThrowIfCancellationRequested();
        // The service check and the caller both receive the address rebuilt from its parsed value,
        // not the text as entered.
        var canonical = BluetoothPrinterTarget.Format(address);
        await verifyService(canonical, cancellation).ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        return canonical;
    }
}
