using System.Net;
using System.Net.Sockets;
using OblaRo.Core;

namespace OblaRo.Wpf;

/// <summary>
/// The kitchen printer of a route (CommercialStationStorage): a printer named by a network
/// address (IP or IP:port, port 9100 by default) gets the ticket over TCP, any other name goes
/// through RawReceiptDevice. A route with no kitchen printer falls back to the receipt printer,
/// which Prepare reports as a warning.
/// </summary>
internal static class KitchenEthernetPrinter
{
    internal sealed record Target(ReceiptDevice Device, IPEndPoint? Network);
    internal sealed record Preparation(Target Target, string? Warning);

    internal static async Task<Preparation> PrepareAsync(string targetId, int station, KitchenRoute route,
        Func<CancellationToken, Task<ReceiptDevice>> readKitchen, Func<CancellationToken, Task<ReceiptDevice>> readReceipt,
        CancellationToken cancellation)
    {
        var kitchen = await readKitchen(cancellation).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(kitchen.PrinterName))
            return new(new(kitchen, Address(kitchen.PrinterName)), null);
        var receipt = await readReceipt(cancellation).ConfigureAwait(false);
        return new(new(receipt with { KitchenStationFallback = true }, Address(receipt.PrinterName)),
            $"No {KitchenRoutes.Caption(route)} printer is configured for station {station:00} ({targetId}); the ticket goes to the receipt printer.");
    }

    /// <summary>Sends the ticket; the result is the Windows job id or the byte count sent over TCP.</summary>
    internal static async Task<uint> SendAsync(Target target, string documentName, byte[] bytes,
        CancellationToken cancellation, Action<string>? progress = null)
    {
        if (target.Network is not { } address)
        {
            progress?.Invoke("Sending to " + target.Device.PrinterName + "…");
            return await RawReceiptDevice.SendAsync(target.Device, documentName, bytes, cancellation).ConfigureAwait(false);
        }
        progress?.Invoke("Connecting to " + address + "…");
        using var client = new TcpClient();
        await client.ConnectAsync(address, cancellation).ConfigureAwait(false);
        progress?.Invoke("Sending to " + address + "…");
        await using var stream = client.GetStream();
        await stream.WriteAsync(bytes, cancellation).ConfigureAwait(false);
        await stream.FlushAsync(cancellation).ConfigureAwait(false);
        return (uint)bytes.Length;
    }

    private static IPEndPoint? Address(string name)
        => IPEndPoint.TryParse(name.Trim(), out var endpoint) && endpoint.Address.AddressFamily == AddressFamily.InterNetwork
            ? endpoint.Port == 0 ? new IPEndPoint(endpoint.Address, 9100) : endpoint
            : null;
}
