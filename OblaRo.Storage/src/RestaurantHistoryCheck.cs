/*
 * An immutable record of one check: its sale, status, restaurant, total, item count and time.
 */
using System;
using OblaRo.Core;

namespace OblaRo.Storage;

public sealed record RestaurantHistoryCheck(
    Guid Id,
    Guid SaleId,
    string Status,
    RestaurantOrderInfo Restaurant,
    decimal Total,
    int Items,
    DateTimeOffset At);
