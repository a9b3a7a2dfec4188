/*
 * Loads, checks and adopts the saved synchronization pairing of this installation and station.
 * ReadPairingBootstrapAsync finds the active marker through a hash of the installation path. It
 * then checks the bootstrap against the installation, station, targets, working folder and sale
 * journal. ReadVerifiedPairingAsync adds the approval settings and a comparison with the pairing
 * already held. TryRefreshApprovedPairingAsync runs that chain under a re-entry flag, the shared
 * PairingGate and a five-second timeout, then publishes a new SyncLinkState. State changes happen
 * under _syncStateGate as whole record snapshots, which readers take with Volatile.Read; a failed
 * refresh keeps the old link and only updates its status reason.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Sync;

namespace OblaRo.Wpf;

internal sealed partial class OriginalCommercialConnection
{
    /// <summary>
    /// Returns true only when the saved pairing passed the checks and became the active link.
    /// Overlap, gate contention, a timeout or any of the listed exception types returns false
    /// instead of throwing.
    /// </summary>
    internal async Task<bool> TryRefreshApprovedPairingAsync(CancellationToken cancellation)
    {
        // Lets one refresh run per connection. A second caller gets false at once rather than
        // waiting, and the finally block clears the flag.
        if (Interlocked.CompareExchange(ref _pairingRefresh, 1, 0) != 0) return false;
        // Linked to the caller's token, so either the caller or the five-second limit set below
        // cancels the work.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        try
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            // The checks run on a thread pool thread, including the synchronous file reads done by
            // the validation steps.
            return await Task.Run(async () =>
            {
                // A zero wait only tries the gate shared with the sync worker manager. If another
                // pairing operation holds it, this refresh gives up with false instead of
                // queueing.
                if (!await OriginalSyncWorkerManager.PairingGate.WaitAsync(0, timeout.Token).ConfigureAwait(false))
                    return false;
                try
                {
                    var bootstrap = await ReadVerifiedPairingAsync(timeout.Token).ConfigureAwait(false);
                    // Checked again between steps, so a timeout that expires during the reads
                    // stops the refresh before anything is accepted.
                    timeout.Token.ThrowIfCancellationRequested();
                    // The closeout configuration is read again here, then validated and the marker
                    // rechecked, so the settings accepted are the ones current just before
                    // AcceptVerifiedPairing.
                    var settings = bootstrap.ReadCloseoutConfiguration()
                        ?? throw new InvalidOperationException("The saved station approval is unavailable.");
                    ValidatePairingSettings(bootstrap, settings, requireSales: true);
                    RequireActivePairingMarker(bootstrap);
                    timeout.Token.ThrowIfCancellationRequested();
                    AcceptVerifiedPairing(bootstrap, settings);
                    return true;
                }
                finally { OriginalSyncWorkerManager.PairingGate.Release(); }
            }, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            // The filter also matches when the caller's own token caused the cancellation. Only a
            // pure timeout changes the status reason; both cases return false.
            if (!cancellation.IsCancellationRequested)
                SetPairingStatusReason("Saved pairing verification timed out. Background recovery will retry.");
            return false;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
            or CryptographicException or JsonException or ArgumentException or InvalidOperationException or FormatException)
        {
            // Sets the status reason first, because ReportPairingRecoveryFailure reads that reason
            // for its de-duplication.
            SetPairingReadFailureReason(ex);
            // Logged once per message for the connection's lifetime, while the diagnostics report
            // below may repeat after five minutes.
            RecordOnce("sales queue recovery", "The existing approved pairing could not be refreshed. Local sales and original queued destinations were preserved.", ex);
            ReportPairingRecoveryFailure(ex);
            return false;
        }
        finally { Volatile.Write(ref _pairingRefresh, 0); }
    }

    /// <summary>
    /// Finds and checks the saved bootstrap without looking at the approval settings. Each mismatch
    /// throws InvalidOperationException and changes no file.
    /// </summary>
    internal async Task<SyncBootstrap> ReadPairingBootstrapAsync(CancellationToken cancellation)
    {
        await _source.EnsureUnchangedAsync(cancellation).ConfigureAwait(false);
        // The installation key is the hex SHA-256 of the upper-cased full path of the installation
        // file. Paths that differ only in letter case therefore share one key, marker and working
        // folder.
        var installationKey = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(Path.GetFullPath(_source.FilePath).ToUpperInvariant())));
        var activePath = Path.Combine(SyncBootstrap.StateRoot, installationKey + ".active");
        // The marker must hold 1 to 1024 bytes. An empty or larger file counts as no saved
        // connection and gets the exact message SetPairingReadFailureReason matches.
        if (!File.Exists(activePath) || new FileInfo(activePath).Length is <= 0 or > 1024)
        {
            SetPairingStatusReason("Synchronization bootstrap is not ready. Background recovery will retry.");
            throw new InvalidOperationException("No saved synchronization connection. Verify Connection settings at Login first.");
        }

        // The same trimmed marker text is later compared with the bootstrap's ConnectionKey by
        // RequireActivePairingMarker.
        var bootstrap = SyncBootstrap.LoadProtected(File.ReadAllText(activePath).Trim());
        if (bootstrap.Fingerprint != _source.Fingerprint
            || !Path.GetFullPath(bootstrap.MsiPath).Equals(_source.FilePath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The saved connection does not match this installation. Review Connection settings at Login.");
        // Resolution yields the runtime targets and station configuration, which must match this
        // gateway and station before the pairing is usable.
        var runtime = await bootstrap.ResolveAsync(cancellation).ConfigureAwait(false);
        if (SyncDatabasePathCase.TargetId(runtime.Targets) != Gateway.TargetId
            || runtime.Installation.Configuration.Station != _station)
            throw new InvalidOperationException("The saved pairing belongs to another station or database. Its pending operations were preserved.");
        // Compared with the targets captured when the connection was built, so a pairing for
        // changed destinations is refused.
        if (!SameTargets(_expectedTargets, runtime.Targets))
            throw new InvalidOperationException("A synchronization destination changed. The current installation and queued destinations were preserved.");
        // The working folder must be the state-root subfolder named by the same installation key
        // as the marker.
        var expectedWorking = Path.Combine(SyncBootstrap.StateRoot, installationKey);
        if (!Path.GetFullPath(bootstrap.WorkingDirectory).Equals(Path.GetFullPath(expectedWorking), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The saved synchronization state belongs to another installation.");
        // The local journal must already exist. A bootstrap with no saved journal path passes, but
        // one naming a different journal fails.
        if (!File.Exists(SaleStorePath) || bootstrap.SaleStorePath is { } path
            && !Path.GetFullPath(path).Equals(Path.GetFullPath(SaleStorePath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The existing sale journal does not match this connection. It was preserved.");
        return bootstrap;
    }

    /// <summary>
    /// Builds a session over a freshly resolved runtime. ReadPairingBootstrapAsync resolves once
    /// for its checks, and this call resolves again for the session.
    /// </summary>
    internal async Task<NativePairingSession> ReadPairingSessionAsync(CancellationToken cancellation)
    {
        var bootstrap = await ReadPairingBootstrapAsync(cancellation).ConfigureAwait(false);
        return new NativePairingSession(this, bootstrap, await bootstrap.ResolveAsync(cancellation).ConfigureAwait(false));
    }

    /// <summary>
    /// Adds the approval checks to ReadPairingBootstrapAsync without publishing anything. Only
    /// status reasons change, and only on failure.
    /// </summary>
    internal async Task<SyncBootstrap> ReadVerifiedPairingAsync(CancellationToken cancellation)
    {
        var bootstrap = await ReadPairingBootstrapAsync(cancellation).ConfigureAwait(false);
        var settings = bootstrap.ReadCloseoutConfiguration();
        // A missing configuration sets the same reason and throws the same message that
        // SetPairingReadFailureReason recognises.
        if (settings is null)
        {
            SetPairingStatusReason("No approved sales pairing is saved. Server approval is required.");
            throw new InvalidOperationException("No active station pairing is saved. Obtain the SSocket server approval before reconnecting this station.");
        }
        ValidatePairingSettings(bootstrap, settings, requireSales: true);
        // Compared with the current link under the lock, so an approved identity already held
        // cannot be swapped for a different one.
        lock (_syncStateGate) RequirePreservedPairing(_syncState, bootstrap, settings);
        RequireActivePairingMarker(bootstrap);
        return bootstrap;
    }

    /// <summary>
    /// Entry for callers that verified a bootstrap themselves. It rereads and rechecks the settings
    /// and the marker before publishing.
    /// </summary>
    internal void AcceptVerifiedPairing(SyncBootstrap bootstrap)
    {
        var settings = bootstrap.ReadCloseoutConfiguration()
            ?? throw new InvalidOperationException("The saved station approval is unavailable.");
        ValidatePairingSettings(bootstrap, settings, requireSales: true);
        RequireActivePairingMarker(bootstrap);
        AcceptVerifiedPairing(bootstrap, settings);
    }

    private void AcceptVerifiedPairing(SyncBootstrap bootstrap, SyncCloseoutConfiguration settings)
    {
        // The preserved-pairing check is repeated inside the same lock as the write. A state
        // change made since verification therefore still blocks replacement.
        lock (_syncStateGate)
        {
            RequirePreservedPairing(_syncState, bootstrap, settings);
            // Publishes one new record with Active true and no issue. Together with sales enabled,
            // that is what VerifiedConnectionKey and ReadSaleClient require.
            Volatile.Write(ref _syncState, WithKnownPairing(new SyncLinkState(bootstrap, true, null,
                StatusReason: "Approved sales pairing is configured. Live communication is checked separately."),
                settings));
            // Clears the report throttle, so the next refresh failure after a success is reported
            // at once.
            _pairingRecoveryEventReason = null;
            _pairingRecoveryEventType = null;
            _pairingRecoveryEventAt = default;
        }
    }

    /// <summary>
    /// With requireSales, a usable pairing needs an enabled sales client whose peer matches this
    /// station and target. A saved server role must also fit this installation and, on the socket
    /// server, have a receiver for that client.
    /// </summary>
    private void ValidatePairingSettings(SyncBootstrap bootstrap, SyncCloseoutConfiguration settings, bool requireSales)
    {
        // Each part that is present validates itself first. A null client or server is skipped
        // here and handled by the rules below.
        settings.Client?.Validate();
        settings.Server?.Validate();
        if (bootstrap.Fingerprint != _source.Fingerprint
            || !Path.GetFullPath(bootstrap.MsiPath).Equals(Path.GetFullPath(_source.FilePath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The saved synchronization identity does not match this installation.");
        var client = settings.Client;
        if (requireSales && client is not { SalesEnabled: true })
        {
            // Tells a missing client apart from a catalog-only client. SetPairingReadFailureReason
            // later keeps the catalog wording when this exception reaches it.
            SetPairingStatusReason(client is null
                ? "No approved sales pairing is saved. Server approval is required."
                : "Catalog pairing exists, but sales pairing is not enabled. Server approval is required.");
            throw new InvalidOperationException("No active station pairing is saved. Obtain the SSocket server approval before reconnecting this station.");
        }
        // The expected client id comes from the bootstrap for this station, so a pairing saved for
        // another station or target fails here.
        if (client is not null && (client.Peer.ClientId != bootstrap.ClientId(_station)
            || client.Peer.Station != _station || client.Peer.TargetId != Gateway.TargetId))
            throw new InvalidOperationException("The saved client identity does not match this station. Review its server approval.");
        // Server settings are accepted only when the installation is configured as the socket
        // server.
        if (settings.Server is not null && _source.Configuration.SocketServer is false)
            throw new InvalidOperationException("The saved server role does not match this installation.");
        // Every server peer must point at this gateway's target id; a single mismatch rejects the
        // whole configuration.
        if (settings.Server?.Peers.Any(peer => peer.ServerTargetId != Gateway.TargetId) == true)
            throw new InvalidOperationException("The saved server destination differs from this connection.");
        // On the socket server with sales needed, the server must have sales enabled and list the
        // client's peer. The client must point at this target and use the server's port.
        if (_source.Configuration.SocketServer && (requireSales || client?.SalesEnabled == true)
            && (settings.Server is not { SalesEnabled: true } server || client is null
                || !server.Peers.Contains(client.Peer) || client.Peer.ServerTargetId != Gateway.TargetId || client.Port != server.Port))
            throw new InvalidOperationException("The configured server has no matching active queue receiver.");
    }

    /// <summary>
    /// Rereads the marker with the same size limits and requires its trimmed text to equal
    /// ConnectionKey. This catches a marker replaced or removed after the bootstrap was loaded.
    /// </summary>
    private static void RequireActivePairingMarker(SyncBootstrap bootstrap)
    {
        if (!File.Exists(bootstrap.ActivePath) || new FileInfo(bootstrap.ActivePath).Length is <= 0 or > 1024
            || File.ReadAllText(bootstrap.ActivePath).Trim() != bootstrap.ConnectionKey)
            throw new InvalidOperationException("The synchronization connection changed during verification. Existing queues were preserved.");
    }

    /// <summary>
    /// Copies the server peers into a new array, so the stored snapshot does not share the
    /// settings' peer collection.
    /// </summary>
    private static SyncLinkState WithKnownPairing(SyncLinkState link, SyncCloseoutConfiguration settings) => link with
    {
        KnownClient = settings.Client,
        KnownServer = settings.Server is null ? null : settings.Server with { Peers = settings.Server.Peers.ToArray() },
    };

    /// <summary>
    /// Once a bootstrap or approval is known, a new one must keep its identity. Credentials,
    /// targets, working folder, client endpoint and certificate, and server port and thumbprint
    /// must match; sales may not be turned off, and server peers may be added but not removed. With
    /// no previous bootstrap or approval these checks pass.
    /// </summary>
    private void RequirePreservedPairing(SyncLinkState previous, SyncBootstrap bootstrap, SyncCloseoutConfiguration settings)
    {
        var oldBootstrap = previous.Bootstrap;
        if (oldBootstrap is not null
            && (oldBootstrap.InstallationKey != bootstrap.InstallationKey || oldBootstrap.Fingerprint != bootstrap.Fingerprint
                || oldBootstrap.User != bootstrap.User || oldBootstrap.Password != bootstrap.Password || !SameTargets(oldBootstrap.Targets, bootstrap.Targets)
                || !Path.GetFullPath(oldBootstrap.WorkingDirectory).Equals(Path.GetFullPath(bootstrap.WorkingDirectory), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("The verified synchronization credentials or destinations changed. Reconnection did not replace them.");
        if (previous.KnownClient is { } oldClient
            && (settings.Client is not { } newClient || newClient.Peer != oldClient.Peer || newClient.Port != oldClient.Port
                || !newClient.Host.Equals(oldClient.Host, StringComparison.OrdinalIgnoreCase)
                || !newClient.ServerCertificateSha256.Equals(oldClient.ServerCertificateSha256, StringComparison.OrdinalIgnoreCase)
                || oldClient.SalesEnabled && newClient.SalesEnabled is false))
            throw new InvalidOperationException("The existing approved station or server identity changed. Its original pairing was preserved.");
        if (previous.KnownServer is { } oldServer
            && (settings.Server is not { } newServer || newServer.Port != oldServer.Port
                || !newServer.CertificateThumbprint.Equals(oldServer.CertificateThumbprint, StringComparison.OrdinalIgnoreCase)
                || oldServer.SalesEnabled && newServer.SalesEnabled is false
                || oldServer.Peers.Any(peer => !newServer.Peers.Contains(peer))))
            throw new InvalidOperationException("An existing server peer or certificate changed. The original server approvals were preserved.");
        // Only a saved worker journal path, when present, is checked against this connection's
        // journal.
        if (bootstrap.SaleStorePath is { } worker && !Path.GetFullPath(worker).Equals(Path.GetFullPath(SaleStorePath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The saved worker belongs to another local journal. Its original operations were preserved.");
    }

    /// <summary>
    /// Matches targets by name regardless of order. Host is compared trimmed and
    /// case-insensitively, the database path exactly, and the port by value; SingleOrDefault throws
    /// if two actual targets share a name.
    /// </summary>
    private static bool SameTargets(IReadOnlyList<FirebirdTarget> expected, IReadOnlyList<FirebirdTarget> actual)
    {
        if (expected.Count != actual.Count) return false;
        foreach (var before in expected)
        {
            var current = actual.SingleOrDefault(target => target.Name == before.Name);
            if (current is null || before.Address.Port != current.Address.Port
                || !before.Address.Host.Trim().Equals(current.Address.Host.Trim(), StringComparison.OrdinalIgnoreCase)
                || !before.Address.Database.Equals(current.Address.Database, StringComparison.Ordinal)) return false;
        }
        return true;
    }

    private void SetPairingStatusReason(string reason)
    {
        // Skips the write when the reason is unchanged, so readers keep the same snapshot
        // instance.
        lock (_syncStateGate)
            if (_syncState.StatusReason != reason)
                Volatile.Write(ref _syncState, _syncState with { StatusReason = reason });
    }

    /// <summary>
    /// Reports a failed refresh of the saved approval through the common paid-sale diagnostics,
    /// at most once per status reason and error type within five minutes.
    /// </summary>
    private void ReportPairingRecoveryFailure(Exception error)
    {
        var at = DateTimeOffset.UtcNow;
        lock (_syncStateGate)
        {
            var reason = _syncState.StatusReason;
            var type = error.GetType().FullName;
            // Example: the same reason and exception type two minutes after the last report
            // returns early. At six minutes, or when the clock moved back and age is negative, it
            // reports again.
            var age = at - _pairingRecoveryEventAt;
            if (_pairingRecoveryEventReason == reason && _pairingRecoveryEventType == type
                && age >= TimeSpan.Zero && age < TimeSpan.FromMinutes(5))
                return;
            _pairingRecoveryEventReason = reason;
            _pairingRecoveryEventType = type;
            _pairingRecoveryEventAt = at;
        }

        // Reported outside the lock, after the throttle fields were updated.
        OblaRo.Core.PaidSaleDiagnostics.Report(
            "Sync approved pairing refresh",
            Guid.Empty,
            "",
            "Existing approval unavailable or incompatible; no pairing, credentials, destinations or queues were changed.",
            error);
    }

    /// <summary>
    /// Turns an exception into a status reason. InvalidOperationException cases are told apart by
    /// the exact message text thrown elsewhere in this class.
    /// </summary>
    private void SetPairingReadFailureReason(Exception error)
    {
        if (error is CryptographicException or UnauthorizedAccessException)
            SetPairingStatusReason("Protected pairing could not be read for this Windows user. Background recovery will retry.");
        else if (error is JsonException or InvalidDataException or FormatException)
            SetPairingStatusReason("Saved pairing configuration is unreadable or invalid. Local operation remains available.");
        else if (error is IOException)
            SetPairingStatusReason("Synchronization files are unavailable. Background recovery will retry.");
        else if (error is InvalidOperationException { Message: "No saved synchronization connection. Verify Connection settings at Login first." })
            SetPairingStatusReason("Synchronization bootstrap is not ready. Background recovery will retry.");
        else if (error is InvalidOperationException { Message: "No active station pairing is saved. Obtain the SSocket server approval before reconnecting this station." })
        {
            // Keeps the more specific catalog-only reason set by ValidatePairingSettings instead
            // of overwriting it.
            if (!PairingStatusReason!.StartsWith("Catalog pairing", StringComparison.Ordinal))
                SetPairingStatusReason("No approved sales pairing is saved. Server approval is required.");
        }
        else
            SetPairingStatusReason("Saved pairing identity differs from this station, server or original connection. Original work was preserved.");
    }

    /// <summary>
    /// Immutable snapshot of the link. Writers replace it whole under _syncStateGate and readers
    /// use Volatile.Read, so each read sees one consistent set of fields.
    /// </summary>
    private sealed record SyncLinkState(SyncBootstrap? Bootstrap, bool Active, string? Issue,
        SyncCloseoutClientSettings? KnownClient = null, SyncCloseoutServerSettings? KnownServer = null,
        string StatusReason = "Synchronization setup has not been read.");
}
