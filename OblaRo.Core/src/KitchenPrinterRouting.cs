namespace OblaRo.Core;

public sealed class KitchenPrinterUnavailableException : InvalidOperationException
{
    public KitchenPrinterUnavailableException(string message) : base(message) { }
}

// One route's pure decision, shared by every print boundary: the dedicated
// kitchen printer when it is configured and available; otherwise the station
// printer tagged KitchenStationFallback so the ticket prints with the
// "NOT PRINTED IN <Caption>" banner. When the station printer is itself
// unavailable, its failure propagates — there is no third device to substitute.
public static class KitchenPrinterRouting
{
    public static async Task<ReceiptDevice> ResolveAsync(
        Func<CancellationToken, Task<ReceiptDevice>> kitchen,
        Func<CancellationToken, Task<ReceiptDevice>> station,
        Func<ReceiptDevice, CancellationToken, Task<bool>> canOpenKitchen,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        ReceiptDevice? device;
        // An unavailable kitchen printer is expected and falls through to the station; any other
        // exception propagates.
        try { device = await kitchen(cancellation); }
        catch (KitchenPrinterUnavailableException) { device = null; }
        if (device is not null && await canOpenKitchen(device, cancellation))
            return device;
        // Cancellation is checked again so a cancelled job does not go on to open the station
        // printer.
        cancellation.ThrowIfCancellationRequested();
        // The station device is copied with the fallback flag so the ticket and notice say the
        // kitchen printer was skipped.
        return await station(cancellation) with { KitchenStationFallback = true };
    }

    /// <summary>
    /// Message shown to staff after a send; the fallback wording tells them to carry the ticket.
    /// </summary>
    public static string SentNotice(ReceiptDevice device, KitchenRoute route) =>
        device.KitchenStationFallback
            ? KitchenRoutes.Caption(route) + " unavailable · Kitchen ticket sent to"
              + " station printer · Take it to the kitchen"
            : KitchenRoutes.Caption(route) + " ticket sent";
}
