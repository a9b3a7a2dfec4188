/*
 * An immutable record bundling a sale, kitchen route, state, device, byte payload and job number.
 */
using OblaRo.Core;

namespace OblaRo.Storage;

public sealed record RestaurantPrintWork(
    string Id,
    SaleSnapshot Sale,
    KitchenRoute Route,
    string State,
    ReceiptDevice Device,
    byte[] Bytes,
    uint JobId);
