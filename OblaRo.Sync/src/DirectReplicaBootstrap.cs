/*
 * Prepares a local replica whose station is configured as OFFLINE and not a socket server. It
 * compares three positions: the single RECNO row in the local LOGSERVER table, a JSON stamp in the
 * working directory that records a completed initial extraction, and a sequence value supplied by
 * the caller. Both stamps are named after the DB and RDB address identities, so each database pair
 * keeps its own files. The initialization entry points try two data character sets in turn and
 * retry only when the Firebird error mentions transliteration or a character set. After any
 * successful run they write the employee stamp that the employee check reads.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.ExceptionServices;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.Sync;

public static class DirectReplicaBootstrap
{
    /// <summary>
    /// Equals the length of SyncReplicaBootstrap.DirectTables, so it changes whenever that array
    /// does.
    /// </summary>
    public static int InitialTableCount => SyncReplicaBootstrap.DirectTables.Length;

    public static async Task<DirectReplicaSequenceState> PrepareSClientSequenceAsync(
        SyncRuntimeConfiguration configuration,
        long? advertisedSequence,
        CancellationToken cancellation = default)
    {
        configuration.Validate();
        // Stations that fail this test return a state of (true, 0, false) without touching the
        // database or the stamp.
        if (configuration.Installation.Configuration.Status != "OFFLINE" ||
            configuration.Installation.Configuration.SocketServer)
            return new DirectReplicaSequenceState(true, 0, false);

        // A null sequence is allowed here and is handled later as the "not yet known" case; only
        // negative values are rejected.
        if (advertisedSequence is < 0)
            throw new SyncReviewException("The SSocket RECNUM sequence is invalid.");
        // The identity joins the DB and RDB identities with a dash, so the stamp belongs to one
        // database pair only.
        string identity = SyncFirebird.Identity(configuration.Address("DB")) + "-" +
            SyncFirebird.Identity(configuration.Address("RDB"));
        string stampPath = Path.Combine(Path.GetFullPath(configuration.WorkingDirectory),
            "bootstrap-" + identity + ".json");
        // If no extraction stamp exists, the result is the same as for a non-OFFLINE station:
        // (true, 0, false).
        if (!File.Exists(stampPath))
            return new DirectReplicaSequenceState(true, 0, false);

        ReplicaSequenceStamp stamp = await SyncDurableFiles
            .ReadJsonAsync<ReplicaSequenceStamp>(stampPath, cancellation).ConfigureAwait(false);
        // A stamp with the wrong version, an identity from another database pair, or a negative
        // head is rejected instead of being rewritten.
        if (stamp.Version != 1 || stamp.Identity != identity || stamp.Head < 0)
            throw new SyncReviewException("The completed initial extraction record is invalid. It was preserved for review.");

        // These are declared outside the try so that the finally block can dispose them before any
        // captured exception is rethrown.
        FbConnection? connection = null;
        FbTransaction? transaction = null;
        Exception? exception = null;
        DirectReplicaSequenceState? state = null;
        try
        {
            connection = SyncFirebird.Connection(configuration, "DB");
            await connection.OpenAsync(cancellation).ConfigureAwait(false);
            transaction = SyncFirebird.Transaction(connection, true, "LOGSERVER");
            long? database = await ReadMarkerAsync(connection, transaction, cancellation)
                .ConfigureAwait(false);
            // The local marker must exist and be at least the stamped head. For example, head 500
            // with marker 300 fails, and an empty LOGSERVER table also fails.
            if (database is not long marker || marker < 0 || marker < stamp.Head)
                throw new SyncReviewException(
                    "The completed initial extraction disagrees with the local synchronization position.");
            // If the marker is already past zero or the stamp records an adoption, nothing is
            // written. The state reports the current marker.
            if (marker > 0 || stamp.SequenceAdoptedAt is not null)
            {
                await transaction.RollbackAsync(cancellation).ConfigureAwait(false);
                state = new DirectReplicaSequenceState(true, marker, false);
            }
            else if (advertisedSequence is null)
            {
                await transaction.RollbackAsync(cancellation).ConfigureAwait(false);
                state = new DirectReplicaSequenceState(false, marker, false);
            }
            else if (advertisedSequence.Value < stamp.Head)
            {
                throw new SyncReviewException("The SSocket RECNUM sequence is behind the completed initial extraction.");
            }
            else
            {
                // The installation is checked for changes just before the only write this method
                // makes.
                await configuration.Installation.EnsureUnchangedAsync(cancellation).ConfigureAwait(false);
                // The WHERE RECNO=0 guard means the update changes a row only if the marker is
                // still zero, and exactly one row must change.
                await using var command = SyncFirebird.Command(connection, transaction,
                    "UPDATE LOGSERVER SET RECNO=@sequence WHERE RECNO=0");
                command.Parameters.Add("@sequence", FbDbType.BigInt).Value = advertisedSequence.Value;
                if (await command.ExecuteNonQueryAsync(cancellation).ConfigureAwait(false) != 1)
                    throw new SyncReviewException("The SSocket RECNUM sequence could not be recorded exactly once.");
                // The database commit comes first, and the stamp is rewritten afterward. The stamp
                // write ignores cancellation, so a committed sequence is always followed by an
                // attempt to record it.
                await transaction.CommitAsync(cancellation).ConfigureAwait(false);
                // Setting SequenceAdoptedAt makes later calls take the no-write branch above. Head
                // moves up to the adopted value.
                await SyncDurableFiles.WriteJsonAsync(stampPath, stamp with {
                    Head = advertisedSequence.Value, SequenceAdoptedAt = DateTimeOffset.UtcNow
                }, CancellationToken.None).ConfigureAwait(false);
                state = new DirectReplicaSequenceState(true, advertisedSequence.Value, true);
            }
        }
        catch (Exception error)
        {
            exception = error;
        }
        finally
        {
            if (transaction is not null) await transaction.DisposeAsync().ConfigureAwait(false);
            if (connection is not null) await connection.DisposeAsync().ConfigureAwait(false);
        }
        // ExceptionDispatchInfo rethrows the original exception with its stack trace kept, after
        // both objects have been disposed.
        if (exception is not null) ExceptionDispatchInfo.Capture(exception).Throw();
        // Every path that reaches this line has assigned state, because each branch in the try
        // either sets it or throws.
        return state!;
    }

    /// <summary>
    /// Returns true when the initial extraction still has to run on an OFFLINE, non-socket station.
    /// </summary>
    public static async Task<bool> IsRequiredAsync(SyncRuntimeConfiguration configuration,
        CancellationToken cancellation = default)
    {
        configuration.Validate();
        if (configuration.Installation.Configuration.Status != "OFFLINE" ||
            configuration.Installation.Configuration.SocketServer)
            return false;
        await using FbConnection connection = SyncFirebird.Connection(configuration, "DB");
        await connection.OpenAsync(cancellation).ConfigureAwait(false);
        await using FbTransaction transaction = SyncFirebird.Transaction(connection, false, "LOGSERVER");
        await using FbCommand command = SyncFirebird.Command(connection, transaction,
            "SELECT RECNO FROM LOGSERVER");
        await using FbDataReader reader = await command.ExecuteReaderAsync(cancellation)
            .ConfigureAwait(false);
        // An empty LOGSERVER table counts as needing initialization.
        if (!await reader.ReadAsync(cancellation).ConfigureAwait(false)) return true;
        if (reader.IsDBNull(0))
            throw new InvalidDataException("The local replication position is NULL.");
        long marker = Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture);
        // Exactly one nonnegative row is accepted. A negative value or a second row raises
        // InvalidDataException here, while ReadMarkerAsync raises SyncReviewException for the same
        // kind of problem.
        if (marker < 0 || await reader.ReadAsync(cancellation).ConfigureAwait(false))
            throw new InvalidDataException("The local replication position must contain exactly one nonnegative value.");
        // A nonzero marker means replication has already started. A zero marker needs
        // initialization only when no extraction stamp exists yet.
        if (marker != 0) return false;
        string identity = SyncFirebird.Identity(configuration.Address("DB")) + "-" +
            SyncFirebird.Identity(configuration.Address("RDB"));
        string stampPath = Path.Combine(Path.GetFullPath(configuration.WorkingDirectory),
            "bootstrap-" + identity + ".json");
        return !File.Exists(stampPath);
    }

    public static async Task<long> InitializeAsync(SyncRuntimeConfiguration configuration,
        Action<SyncClientProgress>? progress = null, CancellationToken cancellation = default)
    {
        configuration.Validate();
        if (configuration.Installation.Configuration.Status != "OFFLINE" ||
            configuration.Installation.Configuration.SocketServer)
            throw new InvalidOperationException("Direct initial extraction requires an OFFLINE client station.");
        // A missing progress callback is replaced with one that does nothing. The returned long is
        // whatever EnsureInitializedAsync reports.
        return await new SyncReplicaBootstrap(configuration, progress ?? (_ => { }), null, true)
            .EnsureInitializedAsync(cancellation).ConfigureAwait(false);
    }

    public static async Task<DirectReplicaInitialization> InitializeCompatibleAsync(
        SyncRuntimeConfiguration configuration, Action<SyncClientProgress>? progress = null,
        CancellationToken cancellation = default)
    {
        configuration.Validate();
        // The configured charset is tried first, and the other one second. Any value other than
        // "UTF8" starts with WIN1252.
        string[] candidates = configuration.DataCharset == "UTF8"
            ? ["UTF8", "WIN1252"] : ["WIN1252", "UTF8"];
        for (int attempt = 0; attempt < candidates.Length; attempt++)
        {
            string selectedCharset = candidates[attempt];
            try
            {
                // Each attempt works on a copy of the configuration with only DataCharset
                // replaced. The chosen charset is returned so the caller can keep using it.
                SyncRuntimeConfiguration selected = configuration with { DataCharset = selectedCharset };
                long head = await InitializeAsync(selected, progress, cancellation).ConfigureAwait(false);
                // A successful full extraction also writes the employee stamp, so
                // IsEmployeeRefreshRequiredAsync returns false afterward for this database pair.
                await MarkEmployeeRefreshAsync(selected, cancellation).ConfigureAwait(false);
                return new DirectReplicaInitialization(head, selectedCharset);
            }
            catch (FbException error) when (attempt + 1 < candidates.Length &&
                IsCharsetCompatibilityFailure(error))
            {
                // Only an attempt that is not the last can be retried. A charset failure on the
                // last candidate is not caught and reaches the caller.
                progress?.Invoke(new SyncClientProgress(0, "Retrying", "", "",
                    $"The server catalog requires {candidates[attempt + 1]}; retrying the same protected extraction.",
                    0, 17));
            }
        }
        throw new InvalidOperationException("No compatible database character set was available.");
    }

    public static async Task<bool> IsEmployeeRefreshRequiredAsync(SyncRuntimeConfiguration configuration,
        CancellationToken cancellation = default)
    {
        configuration.Validate();
        string stampPath = EmployeeStampPath(configuration, out string identity);
        // A missing stamp, a version other than 1, or an identity from another database pair all
        // require a refresh.
        if (!File.Exists(stampPath)) return true;
        EmployeeRefreshStamp stamp = await SyncDurableFiles
            .ReadJsonAsync<EmployeeRefreshStamp>(stampPath, cancellation).ConfigureAwait(false);
        return stamp.Version != 1 || stamp.Identity != identity;
    }

    public static async Task<DirectEmployeeInitialization> RefreshEmployeeCompatibleAsync(
        SyncRuntimeConfiguration configuration, Action<SyncClientProgress>? progress = null,
        CancellationToken cancellation = default)
    {
        configuration.Validate();
        string[] candidates = configuration.DataCharset == "UTF8"
            ? ["UTF8", "WIN1252"] : ["WIN1252", "UTF8"];
        for (int attempt = 0; attempt < candidates.Length; attempt++)
        {
            string selectedCharset = candidates[attempt];
            try
            {
                SyncRuntimeConfiguration selected = configuration with { DataCharset = selectedCharset };
                // This uses the same two-charset order and retry rule as
                // InitializeCompatibleAsync, but only the EMPLOYEE table is replaced.
                int count = await SyncReplicaBootstrap.ReplaceEmployeeAsync(selected,
                    progress ?? (_ => { }), cancellation).ConfigureAwait(false);
                await MarkEmployeeRefreshAsync(selected, cancellation).ConfigureAwait(false);
                return new DirectEmployeeInitialization(count, selectedCharset);
            }
            catch (FbException error) when (attempt + 1 < candidates.Length &&
                IsCharsetCompatibilityFailure(error))
            {
                progress?.Invoke(new SyncClientProgress(0, "Retrying", "EMPLOYEE", "",
                    $"The server EMPLOYEE table requires {candidates[attempt + 1]}; retrying safely.", 0, 1));
            }
        }
        throw new InvalidOperationException("No compatible database character set was available for EMPLOYEE.");
    }

    private static async Task MarkEmployeeRefreshAsync(SyncRuntimeConfiguration configuration,
        CancellationToken cancellation)
    {
        string stampPath = EmployeeStampPath(configuration, out string identity);
        // The stamp is always written with version 1 and the current identity, which are the two
        // values the refresh check compares.
        await SyncDurableFiles.WriteJsonAsync(stampPath, new EmployeeRefreshStamp(
            1, identity, DateTimeOffset.UtcNow), cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// This builds the same dash-joined identity as the extraction stamp, but under an
    /// "employee-bootstrap-" file prefix, so the two stamps never collide.
    /// </summary>
    private static string EmployeeStampPath(SyncRuntimeConfiguration configuration, out string identity)
    {
        identity = SyncFirebird.Identity(configuration.Address("DB")) + "-" +
            SyncFirebird.Identity(configuration.Address("RDB"));
        return Path.Combine(Path.GetFullPath(configuration.WorkingDirectory),
            "employee-bootstrap-" + identity + ".json");
    }

    private static bool IsCharsetCompatibilityFailure(FbException error)
    {
        // The whole inner-exception chain is searched with case-insensitive substring matches, so
        // a wrapped driver error still triggers the retry.
        for (Exception? current = error; current is not null; current = current.InnerException)
            if (current.Message.Contains("transliterat", StringComparison.OrdinalIgnoreCase) ||
                current.Message.Contains("character set", StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static async Task<long?> ReadMarkerAsync(FbConnection connection, FbTransaction transaction,
        CancellationToken cancellation)
    {
        await using FbCommand command = SyncFirebird.Command(connection, transaction,
            "SELECT RECNO FROM LOGSERVER");
        await using FbDataReader reader = await command.ExecuteReaderAsync(cancellation).ConfigureAwait(false);
        // No rows gives null, which the caller treats as a disagreement. This method does not
        // check whether the value is negative; the caller does.
        if (!await reader.ReadAsync(cancellation).ConfigureAwait(false)) return null;
        if (reader.IsDBNull(0))
            throw new SyncReviewException("The local synchronization position is NULL.");
        long marker = Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture);
        if (await reader.ReadAsync(cancellation).ConfigureAwait(false))
            throw new SyncReviewException("The local synchronization position must contain exactly one value.");
        return marker;
    }

    /// <summary>
    /// SequenceAdoptedAt defaults to null, so a stamp written before adoption still reads correctly
    /// and leads to the adoption branch.
    /// </summary>
    private sealed record ReplicaSequenceStamp(int Version, string Identity, long Head,
        DateTimeOffset CompletedAt, DateTimeOffset? SequenceAdoptedAt = null);
    private sealed record EmployeeRefreshStamp(int Version, string Identity, DateTimeOffset CompletedAt);
}
