/*
 * Immutable records for a terminal's identity and its transaction history, paged so that each page
 * holds its items and a cursor giving the next record, record base and total.
 */
using System.Collections.Generic;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed record JalreraTerminalIdentity(string SerialNumber, string Model, string Address);

public sealed record JalreraHistoryItem(
    string Record,
    string Matches,
    string DateTime,
    string Transaction,
    string Tender,
    string Status,
    JalreraPaymentResponse Payment);

public sealed record JalreraHistoryCursor(int NextRecord, int RecordBase, int TotalRecords);

/// <summary>
/// TotalRecords is 0 when a caller leaves it out.
/// </summary>
public sealed record JalreraHistoryPage(
    IReadOnlyList<JalreraHistoryItem> Items,
    JalreraHistoryCursor Next,
    int TotalRecords = 0);
