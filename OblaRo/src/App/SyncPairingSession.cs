/*
 * Pairs a sales station with a server. A client station exports a request, the server prepares
 * itself and approves requests, and the client imports the approval. Each public operation goes
 * through Run, which adds a 30-second timeout, moves the work to the thread pool and holds the
 * shared semaphore for the whole operation. The cached closeout configuration is the shared state.
 * Each save re-reads the bootstrap and refuses to write if the stored configuration or connection
 * key changed since it was loaded. It then backs up the credential file, writes the new JSON, and
 * calls the accept and activate callbacks when client sales are enabled.
 */
namespace OblaRo.App;

using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Sync;
using System.Security.Cryptography;
using System.Text.Json;

internal class SyncPairingSession
{
    private readonly FirebirdSaleGateway gateway;
    private readonly string saleStorePath;
    private readonly Func<CancellationToken, Task<SyncBootstrap>> readBootstrap;
    private readonly Action<SyncBootstrap> acceptPairing;
    private readonly Func<SyncBootstrap, string, bool, Task> activatePairing;
    private readonly SemaphoreSlim gate;
    private readonly Func<SyncBootstrap, string> status;
    private readonly SyncRuntimeConfiguration runtime;
    /// <summary>
    /// Replaced only in Save, after the write succeeds, so it always mirrors what this session last
    /// read or wrote.
    /// </summary>
    private SyncCloseoutConfiguration settings;

    internal SyncBootstrap Bootstrap { get; }
    internal bool IsServer => runtime.Installation.Configuration.SocketServer;
    internal int Station => runtime.Installation.Configuration.Station;
    /// <summary>
    /// A null Client yields false, so a station with only a pending request counts as unpaired.
    /// </summary>
    internal bool Paired => settings.Client?.SalesEnabled == true;
    internal bool ServerReady => settings.Server?.SalesEnabled == true;
    internal string Host => settings.Client?.Host is { } host && host is not ("127.0.0.1" or "localhost") ? host : IsServer ? Environment.MachineName : runtime.Installation.Configuration.IpServer;
    /// <summary>
    /// The status callback is invoked only when Paired is true.
    /// </summary>
    internal string Information => $"{Environment.MachineName} · Station {Station:00} · {(IsServer ? "SSocket server" : "SClient station")}\n" + $"Database identity: {gateway.TargetId}\n" + (Paired ? status(Bootstrap) : "Initial pairing requires server approval.");

    internal SyncPairingSession(
        SyncBootstrap bootstrap,
        SyncRuntimeConfiguration runtime,
        FirebirdSaleGateway gateway,
        string saleStorePath,
        Func<CancellationToken, Task<SyncBootstrap>> readBootstrap,
        Action<SyncBootstrap> acceptPairing,
        Func<SyncBootstrap, string, bool, Task> activatePairing,
        SemaphoreSlim gate,
        Func<SyncBootstrap, string> status)
    {
        this.gateway = gateway;
        this.saleStorePath = saleStorePath;
        this.readBootstrap = readBootstrap;
        this.acceptPairing = acceptPairing;
        this.activatePairing = activatePairing;
        this.gate = gate;
        this.status = status;
        Bootstrap = bootstrap;
        this.runtime = runtime;
        // When nothing is stored, a fallback configuration is used; Unchanged builds the same
        // fallback, so an absent configuration on both sides compares equal.
        settings = bootstrap.ReadCloseoutConfiguration() ?? new SyncCloseoutConfiguration(2, null, null, null);
        // Throwing here makes construction fail instead of loading a pairing for the wrong
        // identity; nothing is written, so the stored file stays as it was.
        ValidateExisting();
    }

    /// <summary>
    /// Compares each stored section with this station's client id, station number and the gateway's
    /// database TargetId. A server section also requires this installation to be the socket server
    /// and every peer to point at this database.
    /// </summary>
    private void ValidateExisting()
    {
        var target = gateway.TargetId;
        if (settings.Client is { } client && (client.Peer.ClientId != Bootstrap.ClientId(Station) || client.Peer.Station != Station || client.Peer.TargetId != target))
            throw new InvalidOperationException("The existing pairing belongs to another station or database. It was preserved.");
        if (settings.Server is { } server && (!IsServer || server.Peers.Any(p => p.ServerTargetId != target)))
            throw new InvalidOperationException("The saved server role or destination differs from this installation. It was preserved.");
        if (settings.Request is { } request && (request.Request.ClientId != Bootstrap.ClientId(Station) || request.Request.Station != Station || request.Request.TargetId != target))
            throw new InvalidOperationException("The pending request belongs to another identity. Review it before pairing.");
    }

    /// <summary>
    /// Optimistic concurrency check: the freshly read configuration and the cached one are
    /// serialized to JSON and compared as strings, together with the connection key. Any change
    /// made elsewhere since this session loaded aborts the save.
    /// </summary>
    private async Task Unchanged(CancellationToken cancellation)
    {
        var now = await readBootstrap(cancellation).ConfigureAwait(false);
        if (now.ConnectionKey != Bootstrap.ConnectionKey || JsonSerializer.Serialize(now.ReadCloseoutConfiguration() ?? new SyncCloseoutConfiguration(2, null, null, null)) != JsonSerializer.Serialize(settings))
            throw new InvalidOperationException("Pairing settings changed. Refresh before continuing; existing settings were preserved.");
    }

    private async Task<T> Run<T>(string action, Func<CancellationToken, Task<T>> work, CancellationToken cancellation)
    {
        // The linked source cancels on either the caller's token or the 30-second limit. The limit
        // covers waiting for the gate as well as the work itself.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        return await Task.Run(() => WithGateAsync(() => work(timeout.Token), timeout.Token), timeout.Token).ConfigureAwait(false);
    }

    private async Task<T> WithGateAsync<T>(Func<Task<T>> action, CancellationToken cancellation)
    {
        // If cancellation fires while waiting, WaitAsync throws before the try block, so Release
        // is never called for a slot that was never taken.
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try { return await action().ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Returns true after one debug row is saved, and false only for file, access or SQLite errors;
    /// any other exception propagates. Only the exception type name is stored, not its message.
    /// </summary>
    internal bool RecordInterfaceFailure(Exception error)
    {
        try
        {
            var debug = new SyncDebugStore(Path.Combine(Bootstrap.WorkingDirectory, "sync-debug.sqlite"));
            var run = debug.Begin("pair-interface-" + Guid.NewGuid().ToString("N"), "Pairing", "", IsServer ? "ssocket" : "sclient", Station);
            debug.Save(run, [new("Pairing", "", "", "Pairing file, approval, storage or connection validation failed. Refresh the saved configuration before retrying. Existing business queues are unchanged.", "")], "Review", error.GetType().Name, "");
            return true;
        }
        catch (Exception storageError) when (storageError is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException) { return false; }
    }

    private async Task Save(SyncCloseoutConfiguration next, CancellationToken cancellation)
    {
        // Validates both sections before the concurrency check, so an invalid configuration is
        // rejected without re-reading the bootstrap.
        next.Client?.Validate(); next.Server?.Validate();
        await Unchanged(cancellation).ConfigureAwait(false);
        // This is the last point where cancellation is honoured; once the backup and write start,
        // they run to completion.
        cancellation.ThrowIfCancellationRequested();
        var path = WindowsCredentialFile.FilePath(Bootstrap.CloseoutConfigurationKey);
        // Each backup gets a new GUID suffix and overwrite is false, so earlier backups are never
        // replaced.
        if (File.Exists(path)) File.Copy(path, path + "." + Guid.NewGuid().ToString("N") + ".bak", false);
        await WindowsCredentialFile.WriteAsync(Bootstrap.CloseoutConfigurationKey, JsonSerializer.Serialize(next)).ConfigureAwait(false);
        // The cache is updated only after the write returns. If the activation below throws, the
        // configuration stays saved and cached.
        settings = next;
        if (next.Client?.SalesEnabled == true) { acceptPairing(Bootstrap); await activatePairing(Bootstrap, saleStorePath, IsServer).ConfigureAwait(false); }
    }

    internal Task<SyncCloseoutPairingRequest> ExportRequestAsync(CancellationToken cancellation) => Run(
        "Export station request",
        async cancellationToken =>
        {
            if (IsServer || Paired) throw new InvalidOperationException("This station already has a pairing or is the server. Use Reconnect or Prepare server.");
            // Reuses a pending request until its ExpiresAt passes; otherwise it creates a fresh
            // request for this station and database.
            var draft = settings.Request is { } pending && pending.Request.ExpiresAt > DateTimeOffset.UtcNow ? pending : SyncCloseoutPairing.Create(Bootstrap.ClientId(Station), Station, gateway.TargetId, DateTimeOffset.UtcNow);
            SyncCloseoutPairing.Validate(draft.Request, DateTimeOffset.UtcNow);
            // Record value equality means a reused pending request causes no write; only a newly
            // created draft is saved.
            if (draft != settings.Request) await Save(settings with { Request = draft }, cancellationToken).ConfigureAwait(false);
            return draft.Request;
        }, cancellation);

    /// <summary>
    /// Both appliers connect to the DB and DBSALE addresses with the runtime credentials, pairing
    /// the given target with the local gateway's TargetId.
    /// </summary>
    private FirebirdCloseoutQueueApplier CloseoutApplier(string target) => new(runtime.Address("DB"), runtime.Address("DBSALE"), new(runtime.User, runtime.Password), target, gateway.TargetId);
    private FirebirdSaleQueueApplier SaleApplier(string target) => new(runtime.Address("DB"), runtime.Address("DBSALE"), new(runtime.User, runtime.Password), target, gateway.TargetId);

    private void RequireServer()
    {
        if (!IsServer) throw new InvalidOperationException("Only the SSocket server configured in MSI.DAT can approve stations.");
    }

    internal Task<string> PrepareServerAsync(CancellationToken cancellation) => Run(
        "Prepare server",
        async cancellationToken =>
        {
            RequireServer();
            var target = gateway.TargetId;
            var peers = settings.Server?.Peers.ToList() ?? [];
            var existing = peers.SingleOrDefault(p => p.ClientId == Bootstrap.ClientId(Station));
            // Rejects the operation in any of three cases: another client already holds this
            // station number; the peer for this station's own client id has different targets or a
            // different station; or a saved local client whose peer differs from that entry. The
            // last case includes a local client that exists while no peer entry does.
            if (peers.Any(p => p.Station == Station && p.ClientId != Bootstrap.ClientId(Station)) || (existing != null && (existing.TargetId != target || existing.ServerTargetId != target || existing.Station != Station)) || (settings.Client is { } local && (local.Peer.ServerTargetId != target || existing != local.Peer)))
                throw new InvalidOperationException("The local server station conflicts with an existing pairing. Its identity was preserved.");
            if (settings.Request != null) throw new InvalidOperationException("Review the pending station request before preparing a server.");
            await SaleApplier(target).VerifyBalanceProceduresAsync(cancellationToken).ConfigureAwait(false);
            await SaleApplier(target).EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            await CloseoutApplier(target).EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            var thumbprint = settings.Server?.CertificateThumbprint;
            using var certificate = LocalCatalogQueueSetup.Certificate(thumbprint);
            // A new peer receives a random 32-byte key, Base64-encoded. An existing peer keeps its
            // key, so re-running preparation does not invalidate it.
            if (existing is null) { existing = new(Bootstrap.ClientId(Station), Station, target, target, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))); peers.Add(existing); }
            var numbers = await gateway.ReadNumberSeedAsync(Station, cancellationToken).ConfigureAwait(false);
            // An existing server section keeps its port and thumbprint; a new one uses port 5002
            // and the certificate just loaded.
            var server = settings.Server is { } old ? old with { Peers = peers, SalesEnabled = true } : new(5002, certificate.Thumbprint, peers) { SalesEnabled = true };
            var client = settings.Client ?? new("127.0.0.1", server.Port, SyncCloseoutAuthentication.CertificatePin(certificate), existing);
            // This also rejects an existing server section whose port no longer matches the stored
            // local client.
            if (client.Port != server.Port || client.ServerCertificateSha256 != SyncCloseoutAuthentication.CertificatePin(certificate)) throw new InvalidOperationException("The existing local client certificate or port differs. Review its pairing; it was preserved.");
            // Floors only rise. For example, an invoice floor of 120 and a seed of 115 keep 120.
            // Opening cash comes from the seed only when no local client existed before.
            client = client with { SalesEnabled = true, InvoiceFloor = Math.Max(client.InvoiceFloor, numbers.Invoice), CloseoutFloor = Math.Max(client.CloseoutFloor, numbers.Closeout), FixedOpeningCash = settings.Client is null ? numbers.FixedOpeningCash : client.FixedOpeningCash };
            await Save(settings with { Server = server, Client = client }, cancellationToken).ConfigureAwait(false);
            return "Server pairing saved. Automatic recovery requested; Refresh shows the actual connection state.";
        }, cancellation);

    internal Task<SyncCloseoutPairingApproval> ApproveAsync(SyncCloseoutPairingRequest request, string host, CancellationToken cancellation) => Run(
        "Approve station request",
        async cancellationToken =>
        {
            RequireServer(); SyncCloseoutPairing.Validate(request, DateTimeOffset.UtcNow);
            if (settings.Server is not { SalesEnabled: true }) throw new InvalidOperationException("Prepare this server before approving a station.");
            var peers = settings.Server.Peers.ToList();
            var existing = peers.SingleOrDefault(p => p.ClientId == request.ClientId);
            // Same conflict rules as server preparation, applied to the requesting station's
            // identity.
            if (peers.Any(p => p.Station == request.Station && p.ClientId != request.ClientId) || (existing != null && (existing.TargetId != request.TargetId || existing.ServerTargetId != gateway.TargetId || existing.Station != request.Station))) throw new InvalidOperationException("That station number or client already belongs to another pairing. Existing keys and queues were preserved.");
            if (existing is null) { existing = new(request.ClientId, request.Station, request.TargetId, gateway.TargetId, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))); peers.Add(existing); }
            using var certificate = LocalCatalogQueueSetup.Certificate(settings.Server.CertificateThumbprint);
            var client = new SyncCloseoutClientSettings(host.Trim(), settings.Server.Port, SyncCloseoutAuthentication.CertificatePin(certificate), existing) { SalesEnabled = true };
            client.Validate();
            // The host is trimmed before comparison, so " localhost " and "::1" are both rejected.
            // This runs after client.Validate, so a host that fails validation throws there first.
            if (host.Trim().Equals("localhost", StringComparison.OrdinalIgnoreCase) || host.Trim() is "127.0.0.1" or "::1" or "0.0.0.0") throw new InvalidOperationException("Enter the server name or network address reachable from the requesting station.");
            await CloseoutApplier(request.TargetId).VerifySchemaAsync(cancellationToken).ConfigureAwait(false);
            await SaleApplier(request.TargetId).VerifySchemaAsync(cancellationToken).ConfigureAwait(false);
            await SaleApplier(request.TargetId).VerifyBalanceProceduresAsync(cancellationToken).ConfigureAwait(false);
            // The seed is read for the requesting station's number through this server's gateway,
            // and it sets the floors directly rather than taking a maximum.
            var numbers = await gateway.ReadNumberSeedAsync(request.Station, cancellationToken).ConfigureAwait(false);
            client = client with { InvoiceFloor = numbers.Invoice, CloseoutFloor = numbers.Closeout, FixedOpeningCash = numbers.FixedOpeningCash };
            var approval = SyncCloseoutPairing.Approve(request, client, DateTimeOffset.UtcNow);
            // Only the peer list is stored on the server; the client settings leave this machine
            // solely inside the returned approval.
            await Save(settings with { Server = settings.Server with { Peers = peers } }, cancellationToken).ConfigureAwait(false);
            return approval;
        }, cancellation);

    /// <summary>
    /// Makes no changes, so it can show an approval before import; ImportApprovalAsync repeats it
    /// inside the gate.
    /// </summary>
    internal SyncCloseoutClientSettings PreviewApproval(SyncCloseoutPairingApproval approval)
    {
        if (IsServer) throw new InvalidOperationException("Import approvals on the requesting SClient station.");
        var result = SyncCloseoutPairing.Accept(settings.Request ?? throw new InvalidOperationException("Export a request from this station first."), approval, DateTimeOffset.UtcNow);
        if (!result.SalesEnabled || result.Peer.ClientId != Bootstrap.ClientId(Station) || result.Peer.TargetId != gateway.TargetId || result.Peer.Station != Station) throw new InvalidOperationException("The approval does not match this station's sales queue and database.");
        // An existing client must match the approval exactly, with only the host compared
        // case-insensitively; a mismatch would replace the server or key.
        if (settings.Client is { } existing && (existing.Peer != result.Peer || existing.Port != result.Port || existing.ServerCertificateSha256 != result.ServerCertificateSha256 || !existing.Host.Equals(result.Host, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("This approval would replace an existing server or key. The existing pairing and pending operations were preserved.");
        return result;
    }

    internal Task<string> ImportApprovalAsync(SyncCloseoutPairingApproval approval, CancellationToken cancellation) => Run(
        "Activate approved pairing",
        async cancellationToken =>
        {
            var client = PreviewApproval(approval);
            var numbers = await gateway.ReadNumberSeedAsync(Station, cancellationToken).ConfigureAwait(false);
            // Each floor becomes the highest of the approval, the local seed and any saved client.
            // For example, 100, 130 and 0 give 130. A saved opening cash value overrides the
            // approved one.
            client = client with { InvoiceFloor = Math.Max(Math.Max(client.InvoiceFloor, numbers.Invoice), settings.Client?.InvoiceFloor ?? 0), CloseoutFloor = Math.Max(Math.Max(client.CloseoutFloor, numbers.Closeout), settings.Client?.CloseoutFloor ?? 0), FixedOpeningCash = settings.Client?.FixedOpeningCash ?? client.FixedOpeningCash };
            // Clearing Request consumes the pending request. PreviewApproval already required
            // SalesEnabled, so Save then runs the accept and activate callbacks.
            await Save(settings with { Client = client, Request = null }, cancellationToken).ConfigureAwait(false);
            return "Approved pairing saved. Automatic reconnection is enabled; Refresh shows actual worker communication. Pending operations remain saved.";
        }, cancellation);
}
