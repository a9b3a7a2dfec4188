namespace OblaRo.Core;

public interface IStationMaintenanceGateway
{
    /// <summary>
    /// Takes an optional preassigned id and a callback that receives an int. The task's int result
    /// is separate from what the callback receives.
    /// </summary>
    Task<int> SaveStationMaintenanceAsync(
        StationMaintenance operation,
        int? assigned,
        Action<int> prepared,
        CancellationToken cancellation);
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

    /// <summary>
    /// The name says it either applies the sale or confirms it was already applied, so a repeated
    /// call with the same envelope is expected.
    /// </summary>
    Task<CommercialSaleAcknowledgement> ApplyOrConfirmAsync(
        CommercialSaleEnvelope envelope,
        CancellationToken cancellation = default);
}

public interface ISaleQueueStageApplier
{
    string TargetId { get; }

    /// <summary>
    /// Works on one SalePostingPart at a time and returns a timestamp for that part.
    /// </summary>
    Task<DateTimeOffset> ApplyOrConfirmPartAsync(
        CommercialSaleEnvelope envelope,
        SalePostingPart part,
        CancellationToken cancellation);
}
