using Microsoft.Data.Sqlite;
using OblaRo.Core;

namespace OblaRo.Storage;

/// <summary>An approved or failed local work already recorded by an earlier EWIC response request.</summary>
public sealed record AppliedEwicWork(Guid SaleId, int Station, EwicPaymentOperation Operation);

/// <summary>One row from the durable station operation queue.</summary>
public sealed record MaintenanceQueueRow(
    long Sequence,
    Guid OperationId,
    int ItemId,
    string State,
    int Attempts,
    string? Code);
/// <summary>A bounded page of station maintenance operations.</summary>
public sealed record MaintenanceQueuePage(IReadOnlyList<MaintenanceQueueRow> Rows, int Page, int Total);

/// <summary>Atomic local record of a station maintenance operation and its resulting state.</summary>
public sealed record LocalStationDeviceSave(
    StationMaintenance Operation,
    StationDeviceSnapshot Snapshot,
    string State,
    bool Applied);

/// <summary>Paginated receipt lookup.</summary>
public sealed record ReceiptBrowserPage(
    IReadOnlyList<ReceiptDocument> Tickets,
    int Total,
    int PageSize = 10);

/// <summary>Local restaurant mirror and payload identity for central reconciliation.</summary>
public sealed record RestaurantCentralLocalState(
    string Revision,
    string PayloadHash,
    string PayloadHex);
