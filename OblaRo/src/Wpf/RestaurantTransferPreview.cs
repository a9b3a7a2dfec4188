/*
 * Immutable record for a restaurant transfer preview. It holds a table, the source and target
 * order links, a list of guest numbers, a new guest number, the sale id and the revision.
 */
using System;
using System.Collections.Generic;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed record RestaurantTransferPreview(
    RestaurantTable Table,
    NamedOrderLink Target,
    IReadOnlyList<int> Guests,
    int NewGuest,
    Guid SaleId,
    long Revision,
    NamedOrderLink SourceOrder);
