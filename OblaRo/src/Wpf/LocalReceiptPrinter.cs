/*
 * Looks up a station's receipt device, preferring the local SQLite store and falling back to the
 * Firebird gateway; the journal overload opens the store first.
 */
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;

namespace OblaRo.Wpf;

internal static class LocalReceiptPrinter
{
    internal static async Task<ReceiptDevice> ReadAsync(
        FirebirdSaleGateway gateway,
        SqliteSaleStore store,
        int station,
        CancellationToken cancellation)
    {
        // The local lookup is keyed by the gateway's target id and runs on a worker thread; only a
        // null result triggers the remote read.
        return await Task.Run(() => store.ReadLocalStationReceiptDevice(gateway.TargetId, station), cancellation)
            ?? await gateway.ReadReceiptDeviceAsync(station, cancellation);
    }

    internal static async Task<ReceiptDevice> ReadAsync(
        FirebirdSaleGateway gateway,
        string journal,
        int station,
        CancellationToken cancellation)
    {
        // Opening the store runs off the calling thread.
        var store = await Task.Run(() => new SqliteSaleStore(journal), cancellation);
        return await ReadAsync(gateway, store, station, cancellation);
    }
}
