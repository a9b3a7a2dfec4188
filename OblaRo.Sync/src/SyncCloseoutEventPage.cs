namespace OblaRo.Sync;

/// <summary>A bounded page of server-owned commercial closeout audit events.</summary>
public sealed record SyncCloseoutEventPage(IReadOnlyList<SyncCloseoutServerEvent> Rows, int Page, int PageSize, int Total);
