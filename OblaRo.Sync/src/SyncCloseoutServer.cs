/*
 * Runs a TLS server for paired stations: it listens on a TCP port, reads one signed request frame
 * per connection and answers it according to the request version. Version 6 answers a restaurant
 * configuration query, 5 reports catalog capability, 4 applies a catalog queue, 3 applies a sale,
 * and any other version goes through closeout verification and the closeout receiver. Catalog,
 * sale and closeout work share one semaphore, so only one connection applies data at a time. Each
 * connection is tracked through the optional administration object and reported through progress
 * events. ServeAsync finds the certificate in the current user's store and then hands off to
 * ServeWithCertificateAsync, which also accepts a certificate and listen address given directly.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime.ExceptionServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using OblaRo.Core;

namespace OblaRo.Sync;

public sealed class SyncCloseoutServer
{
    public event Action<SyncCloseoutServerEvent>? Progress;
    public event Action<SyncCloseoutServerEvent>? SaleProgress;
    public event Action<SyncCloseoutServerEvent>? ConfigurationProgress;
    public event Action? Listening;
    private SyncCloseoutServerSettings _settings;
    private Func<SyncCloseoutPeer, SyncCloseoutReceiver> _receiverFactory;
    private Func<SyncCloseoutPeer, SyncSaleReceiver>? _saleReceiverFactory;
    private Func<SyncCloseoutPeer, CatalogQueueEnvelope, CancellationToken, Task<CatalogQueueAcknowledgement>>? _catalogReceiver;
    private SyncAdministration? _administration;
    private Action<SyncCloseoutPeer, CommercialCloseoutEnvelope>? _validateAccounts;
    private Func<SyncCloseoutPeer, SyncRestaurantConfigurationQuery, long, CancellationToken, Task<SyncRestaurantConfigurationState>>? _restaurantConfiguration;

    public SyncCloseoutServer(SyncCloseoutServerSettings settings, Func<SyncCloseoutPeer, SyncCloseoutReceiver> receiverFactory,
        Func<SyncCloseoutPeer, SyncSaleReceiver>? saleReceiverFactory = null,
        Func<SyncCloseoutPeer, CatalogQueueEnvelope, CancellationToken, Task<CatalogQueueAcknowledgement>>? catalogReceiver = null,
        SyncAdministration? administration = null,
        Action<SyncCloseoutPeer, CommercialCloseoutEnvelope>? validateAccounts = null,
        Func<SyncCloseoutPeer, SyncRestaurantConfigurationQuery, long, CancellationToken, Task<SyncRestaurantConfigurationState>>? restaurantConfiguration = null)
    {
        _settings = settings; _receiverFactory = receiverFactory; _saleReceiverFactory = saleReceiverFactory; _catalogReceiver = catalogReceiver;
        _administration = administration; _validateAccounts = validateAccounts; _restaurantConfiguration = restaurantConfiguration;
    }

    public async Task ServeAsync(CancellationToken cancellation)
    {
        // A certificate matches by its thumbprint or by its pin. SingleOrDefault throws if more
        // than one certificate in the store matches.
        _settings.Validate();
        using X509Store certificates = new(StoreName.My, StoreLocation.CurrentUser);
        certificates.Open(OpenFlags.ReadOnly);
        // The fingerprint is this Windows user's pin; verification still
        // requires the matching private key and temporal validity before a
        // connection is ever accepted.
        using X509Certificate2 certificate = certificates.Certificates.Cast<X509Certificate2>()
            .SingleOrDefault(c => c.Thumbprint.Equals(_settings.CertificateThumbprint, StringComparison.OrdinalIgnoreCase) ||
                SyncCloseoutAuthentication.CertificatePin(c).Equals(_settings.CertificateThumbprint, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("The configured closeout server certificate is missing from this Windows user's certificate store.");
        // IPAddress.Any listens on every IPv4 interface.
        await ServeWithCertificateAsync(certificate, IPAddress.Any, cancellation);
    }

    internal async Task ServeWithCertificateAsync(X509Certificate2 certificate, IPAddress listenAddress, CancellationToken cancellation)
    {
        // Settings are validated again because this internal entry point can be called without
        // ServeAsync.
        _settings.Validate();
        // The certificate is refused if it has no private key, matches neither the configured
        // thumbprint nor its own pin, or fails MatchesCertificate at the current time.
        if (!certificate.HasPrivateKey || (!_settings.CertificateThumbprint.Equals(certificate.Thumbprint, StringComparison.OrdinalIgnoreCase) &&
                !_settings.CertificateThumbprint.Equals(SyncCloseoutAuthentication.CertificatePin(certificate), StringComparison.OrdinalIgnoreCase)) ||
                !SyncCloseoutAuthentication.MatchesCertificate(certificate, SyncCloseoutAuthentication.CertificatePin(certificate), DateTimeOffset.UtcNow))
            throw new InvalidDataException("The closeout server certificate is expired or has no private key.");
        // Peers are looked up by ClientId with an ordinal, case-sensitive comparison. Duplicate
        // ClientId values in the settings make ToDictionary throw before the listener starts.
        Dictionary<string, SyncCloseoutPeer> peers = _settings.Peers.ToDictionary(x => x.ClientId, StringComparer.Ordinal);
        TcpListener listener = new(listenAddress, _settings.Port);
        // ExclusiveAddressUse keeps other sockets from binding the same port. The backlog allows
        // 20 pending connections, and Listening fires only after Start succeeds.
        listener.Server.ExclusiveAddressUse = true; listener.Start(20); Listening?.Invoke();
        using SemaphoreSlim apply = new(1);
        // The outer finally stops the listener when the loop ends, is cancelled or throws.
        try { await SyncConnectionLoop.RunAsync(listener, async client =>
        {
            // The address is empty when the remote endpoint is not an IPEndPoint.
            string address = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "";
            // Without administration, every connection uses Guid.Empty as its id and each
            // administration call below does nothing.
            Guid connectionId = _administration?.OpenConnection(address, "TLS queue") ?? Guid.Empty;
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The 15-second limit covers the TLS handshake and the request read; handlers that
            // enter the apply lock later move it to 60 seconds.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            // applying records whether this connection holds the semaphore, so the finally block
            // releases it only after a successful wait.
            bool applying = false; SyncCloseoutPeer? peer = null; CommercialCloseoutEnvelope? envelope = null;
            // The deadline is moved to 60 seconds before waiting, so the wait for the lock can
            // take up to a minute. If the wait is cancelled, applying stays false and nothing is
            // released.
            async Task EnterApply(Guid operation)
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(60));
                // peer is always set by the pairing check before any handler calls EnterApply.
                _administration?.UpdateConnection(connectionId, peer!.ClientId, peer.Station, "Waiting to apply", operation);
                await apply.WaitAsync(timeout.Token); applying = true;
                _administration?.UpdateConnection(connectionId, peer!.ClientId, peer.Station, "Processing", operation);
            }
            try
            {
                await using SslStream stream = new(client.GetStream(), leaveInnerStreamOpen: false);
                await stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate,
                    ClientCertificateRequired = false, EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    AllowRenegotiation = false }, timeout.Token);
                // Bound the request read itself; a paired peer must complete the
                // complete request before the local queue is re-armed for another
                // connection (authenticated-but-silent holds are closed).
                SyncCloseoutRequest request = await SyncCloseoutFrames.ReadAsync<SyncCloseoutRequest>(stream, timeout.Token, 33619968);
                // A missing or unknown ClientId raises AuthenticationException, which the outer
                // catch reports as "Authentication failed".
                if (request.ClientId is null || !peers.TryGetValue(request.ClientId, out peer)) throw new AuthenticationException("Station is not paired.");
                // Configuration queries are answered without entering the apply lock.
                if (request.Version == 6)
                {
                    SyncRestaurantConfigurationQuery query = SyncRestaurantConfigurationProtocol.Verify(request, peer,
                        DateTimeOffset.UtcNow);
                    SyncRestaurantConfigurationState state;
                    // Unconfigured and unavailable are distinct truthful
                    // responses. Conflicts and transport errors never become an
                    // applied configuration.
                    try { state = _restaurantConfiguration is null
                        ? SyncRestaurantConfigurationStore.Empty("NotConfigured", "configuration_receiver_unavailable")
                        : await _restaurantConfiguration(peer, query, request.Timestamp, timeout.Token); }
                    catch (InvalidDataException) { state = SyncRestaurantConfigurationStore.Empty("Review",
                        "configuration_identity_conflict"); }
                    catch (Exception) when (!cancellation.IsCancellationRequested)
                    { state = SyncRestaurantConfigurationStore.Empty("Unavailable", "configuration_unconfirmed"); }
                    // The operation id comes from the baseline observation or, failing that, the
                    // QR request id. A value that is not a GUID gives a null OperationId.
                    string? operationPart = query.Baseline?.ObservationId ?? query.QrRequest?.RequestId;
                    SyncCloseoutServerEvent configurationEvent = new(DateTimeOffset.UtcNow, peer.ClientId, peer.Station,
                        address, state.Status, Guid.TryParse(operationPart, out Guid parsedOperation) ? parsedOperation : null);
                    // Each observer is called on its own and its exceptions are swallowed, so one
                    // failing handler neither skips the others nor aborts the response.
                    foreach (Action<SyncCloseoutServerEvent>? observer in ConfigurationProgress?.GetInvocationList() ?? [])
                        try { observer(configurationEvent); } catch { }
                    await SyncCloseoutFrames.WriteAsync(stream, SyncRestaurantConfigurationProtocol.Respond(request, peer,
                        state, DateTimeOffset.UtcNow), timeout.Token);
                    if (_administration is not null) _administration.UpdateConnection(connectionId, peer.ClientId, peer.Station,
                        $"Restaurant configuration: {state.Status}", configurationEvent.OperationId);
                    return;
                }
                // The capability answer tells the station whether a catalog receiver is
                // configured; no lock is taken.
                if (request.Version == 5)
                {
                    SyncRestaurantCapabilityResponse capability = SyncRestaurantCapability.Respond(request, peer,
                        _catalogReceiver is not null, DateTimeOffset.UtcNow);
                    await SyncCloseoutFrames.WriteAsync(stream, capability, timeout.Token);
                    if (_administration is not null) _administration.UpdateConnection(connectionId, peer.ClientId, peer.Station,
                        "Restaurant catalog capability verified");
                    return;
                }
                if (request.Version == 4)
                {
                    CatalogQueueEnvelope catalog = SyncCatalogAuthentication.VerifyRequest(request, peer, DateTimeOffset.UtcNow);
                    // CancelAfter after the wait restarts the 60-second window, so time spent
                    // queued for the lock does not shorten processing.
                    await EnterApply(catalog.OperationId); timeout.CancelAfter(TimeSpan.FromSeconds(60));
                    CatalogQueueAcknowledgement? catalogAck = null; SyncCloseoutDiagnostic? catalogDiagnostic = null; string catalogStatus;
                    try
                    {
                        // A missing receiver raises IOException, which the general catch turns
                        // into "Retry" with no diagnostic.
                        if (_catalogReceiver is null) throw new IOException("The maintenance receiver is not enabled.");
                        catalogAck = await _catalogReceiver(peer, catalog, timeout.Token);
                        catalogStatus = SyncOperationOutcomes.Status(catalogAck.Outcome);
                    }
                    catch (CloseoutQueueConflictException ex)
                    { catalogStatus = "Review"; catalogDiagnostic = new(ex.Table, ex.Field, ex.Stage); }
                    catch (SyncReviewException ex)
                    { catalogStatus = "Review"; catalogDiagnostic = new(ex.Table, ex.Field, "Schema"); }
                    catch (CloseoutQueueApplyException ex)
                    { catalogStatus = "Retry"; catalogDiagnostic = new(ex.Table, ex.Field, ex.Stage); }
                    catch (Exception) when (!cancellation.IsCancellationRequested)
                    { catalogStatus = "Retry"; }
                    // A response is written for every outcome the catches map to a status. Only a
                    // shutdown-time exception skips it and leaves the handler.
                    await SyncCloseoutFrames.WriteAsync(stream, SyncCatalogAuthentication.CreateResponse(request, peer,
                        catalogStatus, catalogAck, DateTimeOffset.UtcNow, catalogDiagnostic), timeout.Token);
                    if (_administration is not null) _administration.UpdateConnection(connectionId, peer.ClientId, peer.Station,
                        catalogStatus, catalog.OperationId);
                    return;
                }
                if (request.Version == 3)
                {
                    await ReceiveSale(stream, request, peer, address, timeout, cancellation, EnterApply);
                    return;
                }
                // Every version not handled above goes through closeout verification.
                envelope = SyncCloseoutAuthentication.VerifyRequest(request, peer, DateTimeOffset.UtcNow);
                await EnterApply(envelope.OperationId); timeout.CancelAfter(TimeSpan.FromSeconds(60));
                Notify(peer, address, "Received", envelope.OperationId);
                CommercialCloseoutAcknowledgement? ack = null; string status; SyncCloseoutDiagnostic? diagnostic = null;
                try
                {
                    // Only queued, uncancelled account payments require the account verifier. When
                    // no verifier is configured, the conflict exception sets the status to
                    // "Review".
                    if (envelope.Close.Report.AccountPayments?.Any(x => x.Queued && !x.Cancelled) == true)
                    {
                        if (_validateAccounts is null) throw new CloseoutQueueConflictException("The account receipt verifier is not configured.");
                        _validateAccounts(peer, envelope);
                    }
                    // A new receiver is created for each request from the factory, with the peer
                    // that sent it.
                    ack = await _receiverFactory(peer).ReceiveAsync(envelope, timeout.Token); status = SyncOperationOutcomes.Status(ack.Outcome);
                }
                catch (CloseoutQueueConflictException) { status = "Review"; }
                catch (CloseoutQueueApplyException ex) { status = "Retry";
                    // Only apply failures carry table, field and stage back to the station;
                    // conflicts and other errors send no diagnostic.
                    diagnostic = new SyncCloseoutDiagnostic(ex.Table, ex.Field, ex.Stage); }
                catch (Exception) when (!cancellation.IsCancellationRequested) { status = "Retry"; }
                SyncCloseoutResponse response = SyncCloseoutAuthentication.CreateResponse(request, peer, status, ack, DateTimeOffset.UtcNow, diagnostic);
                await SyncCloseoutFrames.WriteAsync(stream, response, timeout.Token);
                // The progress event and the administration status both receive the final status,
                // after the response has been written.
                Notify(peer, address, status, envelope.OperationId); _administration?.UpdateConnection(connectionId, peer.ClientId, peer.Station, status, envelope.OperationId);
            }
            catch (Exception ex) when (!cancellation.IsCancellationRequested)
            {
                // peer is null when pairing failed, and envelope is null for non-closeout requests
                // or failures before verification, so the event may lack both.
                Notify(peer, address, ex is AuthenticationException ? "Authentication failed" : "Connection interrupted", envelope?.OperationId);
                // The connection record is reset to an empty client and station 0 on failure,
                // whether or not the peer was known.
                _administration?.UpdateConnection(connectionId, "", 0, ex is AuthenticationException ? "Authentication failed" : "Connection interrupted");
            }
            finally { if (applying) apply.Release(); _administration?.CloseConnection(connectionId); }
        },
        cancellation, 4); }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Handles version 3 sales like closeouts: it verifies the envelope, enters the apply lock
    /// through the supplied callback and maps receiver exceptions to "Review" or "Retry". It
    /// reports progress through SaleProgress instead of Progress.
    /// </summary>
    private async Task ReceiveSale(Stream stream, SyncCloseoutRequest request, SyncCloseoutPeer peer, string address,
        CancellationTokenSource timeout, CancellationToken cancellation, Func<Guid, Task> enter)
    {
        CommercialSaleEnvelope envelope = SyncSaleAuthentication.VerifyRequest(request, peer, DateTimeOffset.UtcNow);
        // The extra CancelAfter restarts the 60-second window once the lock is held.
        await enter(envelope.OperationId); timeout.CancelAfter(TimeSpan.FromSeconds(60));
        ReportSaleProgress(peer, address, "Received", envelope);
        CommercialSaleAcknowledgement? ack = null; SyncCloseoutDiagnostic? diagnostic = null; string status;
        // If sales are disabled or no sale receiver factory was given, the apply exception yields
        // "Retry" with a "Schema" diagnostic instead of running a receiver.
        try { if (!_settings.SalesEnabled || _saleReceiverFactory is null) throw new CloseoutQueueApplyException("Prepare the server sale queue first.", "GALAXY_SYNC_SALE_ACK", "", "Schema");
            ack = await _saleReceiverFactory(peer).ReceiveAsync(envelope, timeout.Token); status = SyncOperationOutcomes.Status(ack.Outcome); }
        catch (CloseoutQueueConflictException) { status = "Review"; }
        catch (CloseoutQueueApplyException ex) { status = "Retry"; diagnostic = new SyncCloseoutDiagnostic(ex.Table, ex.Field, ex.Stage); }
        catch (Exception) when (!cancellation.IsCancellationRequested) { status = "Retry"; }
        // A write failure is reported as "Connection interrupted" and rethrown, so the outer
        // handler also records the interruption and the finally block releases the lock.
        try { await SyncCloseoutFrames.WriteAsync(stream, SyncSaleAuthentication.CreateResponse(request, peer, status, ack, DateTimeOffset.UtcNow, diagnostic), timeout.Token);
            ReportSaleProgress(peer, address, status, envelope); }
        catch { ReportSaleProgress(peer, address, "Connection interrupted", envelope); throw; }
    }

    /// <summary>
    /// A null peer gives an empty client id and station 0, which covers failures before pairing.
    /// </summary>
    private void Notify(SyncCloseoutPeer? peer, string address, string state, Guid? operation)
    {
        SyncCloseoutServerEvent value = new(DateTimeOffset.UtcNow, peer?.ClientId ?? "", peer?.Station ?? 0, address, state, operation);
        foreach (Action<SyncCloseoutServerEvent>? observer in Progress?.GetInvocationList() ?? [])
            try { observer(value); } catch { }
    }
    /// <summary>
    /// Used only after sale verification, so peer and envelope are never null here.
    /// </summary>
    private void ReportSaleProgress(SyncCloseoutPeer peer, string address, string state, CommercialSaleEnvelope envelope)
    {
        SyncCloseoutServerEvent value = new(DateTimeOffset.UtcNow, peer.ClientId, peer.Station, address,
            state, envelope.OperationId);
        foreach (Action<SyncCloseoutServerEvent>? observer in SaleProgress?.GetInvocationList() ?? [])
            try { observer(value); } catch { }
    }
}
