using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Sync;

/// <summary>
/// Sorts a Firebird failure of one replicated change: a bad row (SQLSTATE classes 22 and 23, never
/// transient) is final and becomes an ignored operation; anything else stays retryable.
/// </summary>
internal static class SyncDataFailure
{
    internal static bool IsFinalDataFailure(FbException error) =>
        !error.IsTransient && error.SQLSTATE is { Length: 5 } state &&
        (state.StartsWith("22", StringComparison.Ordinal) || state.StartsWith("23", StringComparison.Ordinal));

    /// <summary>
    /// 335544665 (unique key violation) and 335544349 (duplicate in a unique index) are a duplicate
    /// primary key; every other final data failure is an invalid value.
    /// </summary>
    internal static SyncOperationIgnoredException Ignored(FbException error) =>
        new(error.ErrorCode is 335544665 or 335544349 ? "DUPLICATE_PK" : "INVALID_VALUE");
}
