using OblaRo.Core;

namespace OblaRo.Sync;

public interface ISyncCatalogPublisher
{
    Task ValidateAsync(CancellationToken cancellation);
    /// <summary>
    /// Publishes one catalog envelope; assigned is passed through as given.
    /// </summary>
    Task PublishAsync(CatalogQueueEnvelope envelope, int assigned, CancellationToken cancellation);
}

public interface ISyncLogServerDestination
{
    Task ValidateAsync(CancellationToken cancellation);
    /// <summary>
    /// The prepared callback receives the identifiers made ready before commit, which ConfirmAsync
    /// later takes as ids.
    /// </summary>
    Task CommitAsync(IReadOnlyList<SyncLogRecord> records, Action<IReadOnlyList<long>> prepared, CancellationToken cancellation);

    /// Confirms a single, prepared, idempotent result. The caller never mutates
    /// origin log queues until this returns only those committed identifiers.
    Task ConfirmAsync(IReadOnlyList<SyncLogRecord> records, IReadOnlyList<long> ids, CancellationToken cancellation);
}
