/*
 * Lets only one Bluetooth printer operation run at a time across the process. A caller that finds
 * the gate busy fails at once instead of waiting.
 */
namespace OblaRo.Core;

/// <summary>Serialize Bluetooth endpoint work without blocking forever on a previous native call.</summary>
public static class BluetoothPrinterAccess
{
    private static readonly SemaphoreSlim gate = new(1, 1);

    public static IDisposable Enter(CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // A zero wait returns false at once when another lease is held.
        if (!gate.Wait(0, cancellation)) throw new IOException("A Bluetooth printer operation is still finishing. Wait for it before pairing, repairing or printing again.");
        return new Lease();
    }

    private sealed class Lease : IDisposable
    {
        private int released;
        public void Dispose()
        {
            // The exchange makes repeated Dispose calls release the gate only once.
            if (Interlocked.Exchange(ref released, 1) == 0) gate.Release();
        }
    }
}
