/*
 * Declares an immutable record that pairs a field name with its resolution string, compared by
 * value.
 */
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.Sync;

internal sealed record SyncFieldDecision(string Field, string Resolution);
