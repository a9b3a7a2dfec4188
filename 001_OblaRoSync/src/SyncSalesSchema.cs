using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.Sync;

/// <summary>
/// Pairs a column with its Firebird parameter and the SQL expression used for it.
/// </summary>
internal sealed record SyncResolvedField(
    SyncColumn Column, FbParameter Parameter, string Expression);

internal sealed record SyncFieldDecision(string Field, string Resolution);
