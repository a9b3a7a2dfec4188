/*
 * An immutable record pairing a list of checks with paid and cancellation counts.
 */
using System.Collections.Generic;

namespace OblaRo.Storage;

public sealed record RestaurantHistoryPage(
    IReadOnlyList<RestaurantHistoryCheck> Checks,
    int Paid,
    int Cancellations);
