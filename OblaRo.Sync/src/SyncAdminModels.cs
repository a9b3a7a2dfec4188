/*
 * Immutable value-equality records for sync status: a client report, a connected-client view that
 * adds address, last contact, connection count and a legacy flag, and a timestamped admin event.
 */
using System;

namespace OblaRo.Sync;

/// <summary>
/// Record equality covers every field, ReportedAt included, so otherwise identical reports taken at
/// different times are unequal.
/// </summary>
public sealed record SyncClientReport(
    string ClientId,
    string Computer,
    int Station,
    string State,
    long AppliedSequence,
    long QueueId,
    string Table,
    string Field,
    string Message,
    int Completed,
    int Total,
    DateTimeOffset ReportedAt);

/// <summary>
/// This is a separate type from SyncClientReport, so a report cannot be assigned to it; each shared
/// field must be copied across.
/// </summary>
public sealed record SyncConnectedClient(
    string ClientId,
    string Computer,
    string Address,
    int Station,
    string State,
    long AppliedSequence,
    long QueueId,
    string Table,
    string Field,
    string Message,
    int Completed,
    int Total,
    DateTimeOffset LastContact,
    long Connections,
    bool Legacy);

/// <summary>
/// Carries no ClientId, AppliedSequence or Completed/Total counts.
/// </summary>
public sealed record SyncAdminEvent(
    DateTimeOffset At,
    string Computer,
    string Address,
    int Station,
    string State,
    long QueueId,
    string Table,
    string Field,
    string Message);
