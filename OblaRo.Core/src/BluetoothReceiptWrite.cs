/*
 * Sends one receipt to a Bluetooth printer over a fresh connection inside the single-operation
 * gate. The open and the write must finish within 15 seconds. A fixed sentinel is returned on
 * success.
 */
namespace OblaRo.Core;

/// <summary>Open one Bluetooth stream per receipt and return its non-displayed completion sentinel.</summary>
public static class BluetoothReceiptWrite
{
    public const uint StreamAccepted = 0xFFFFFFFEu;

    public static async Task<uint> SendAsync(string target, byte[] bytes, Func<ulong, CancellationToken, Task<IBluetoothPrinterConnection>> open, CancellationToken cancellation)
    {
        var address = BluetoothPrinterTarget.Address(target);
        // Commands must be between 1 byte and 1 MiB.
        if (bytes is null || bytes.Length is <= 0 or > 1024 * 1024) throw new ArgumentException("The receipt command has an invalid size.");
        cancellation.ThrowIfCancellationRequested();
        // Taking the gate before the connection opens makes a second concurrent print fail at
        // once.
        using var _ = BluetoothPrinterAccess.Enter(cancellation);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // One 15-second deadline covers both the open and the write.
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        using var connection = await open(address, deadline.Token).ConfigureAwait(false);
        deadline.Token.ThrowIfCancellationRequested();
        // A short write and any write failure, including the deadline, are both rethrown as one
        // IOException that warns the printer may already hold part of the data.
        try { if (await connection.WriteAsync(bytes, deadline.Token).ConfigureAwait(false) != bytes.LongLength) throw new IOException("The Bluetooth printer accepted only part of the command."); }
        catch (Exception error) { throw new IOException("Bluetooth output was not fully confirmed. Check the printer before requesting another copy; it may already have received data.", error); }
        return StreamAccepted;
    }
}
