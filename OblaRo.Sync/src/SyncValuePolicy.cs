using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.Sync;

internal static partial class SyncValuePolicy
{
    /// <summary>
    /// Binds an ordinary (non-identity) field. The value is bound exactly as received; a value that
    /// does not fit goes to review through SyncColumn.Parameter, and no fallback is substituted, so
    /// no resolution is recorded for it.
    /// </summary>
    internal static FbParameter Parameter(SyncColumn column, string name, string? value, bool insert, bool isNull, Action<string> decision) =>
        column.Parameter(name, value, insert, isNull);
}
