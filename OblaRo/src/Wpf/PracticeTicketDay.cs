/*
 * Immutable record that holds sale snapshots, cancellation receipts, lists of receipt documents
 * keyed by Guid, and an identity string. Being a record, it compares by value.
 */
using System;
using System.Collections.Generic;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed record PracticeTicketDay(
    IReadOnlyList<SaleSnapshot> Sales,
    IReadOnlyList<ReceiptDocument> Cancellations,
    IReadOnlyDictionary<Guid, IReadOnlyList<ReceiptDocument>> Documents,
    string Identity);
