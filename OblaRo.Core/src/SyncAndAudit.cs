/*
 * Declares contracts for saving station maintenance and imports, reading sale audit events and
 * finalization, and applying a CommercialSaleEnvelope to the target named by TargetId. An envelope
 * is applied either whole, for an acknowledgement, or one SalePostingPart at a time, for a
 * timestamp.
 */
namespace OblaRo.Core;

public interface IStationMaintenanceGateway
{
    /// <summary>
    /// assigned may be null, and prepared is a callback taking an int, separate from the int the
    /// task returns.
    /// </summary>
    Task<int> SaveStationMaintenanceAsync(
        StationMaintenance operation,
        int? assigned,
        Action<int> prepared,
        CancellationToken cancellation);

    Task ImportStationPinpadIpv4Async(string address, string expectedSerial, int station, int? cashier, CancellationToken ct = default);
    /// <summary>
    /// backup and pause are asynchronous callbacks that each take a CancellationToken, and ct
    /// defaults to none.
    /// </summary>
    Task<int> ImportCatalogPlacementAsync(RestaurantCatalogPlacement expected, int? assigned, Func<CancellationToken, Task> backup, Action<int> prepared, Func<CancellationToken, Task> pause, StationMaintenance operation, CancellationToken ct = default);
}

public interface ISaleAuditReader
{
    IReadOnlyList<SaleAuditEvent> ReadAudit(int station, DateTimeOffset from, DateTimeOffset until);
}

public interface ISaleFinalizationReader
{
    SaleFinalization ReadFinalization(Guid saleId);
}

public interface ISaleQueueApplier
{
    string TargetId { get; }

    Task<CommercialSaleAcknowledgement> ApplyOrConfirmAsync(
        CommercialSaleEnvelope envelope,
        CancellationToken cancellation = default);
}

public interface ISaleQueueStageApplier
{
    string TargetId { get; }

    Task<DateTimeOffset> ApplyOrConfirmPartAsync(
        CommercialSaleEnvelope envelope,
        SalePostingPart part,
        CancellationToken cancellation = default);
}
