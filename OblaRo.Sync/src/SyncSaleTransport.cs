/*
 * Sends one sale to the paired server over TLS and returns the verified acknowledgement. SendAsync
 * checks the settings and that sales are enabled, then signs the request and connects. It
 * authenticates the server by certificate pin, writes one request frame and reads one response
 * frame. The response goes to VerifyResponse, which turns Review and Retry into exceptions.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using OblaRo.Core;

namespace OblaRo.Sync;

public sealed class SyncSaleTransport : ICommercialSaleTransport
{
    private readonly SyncCloseoutClientSettings settings;
    public SyncSaleTransport(SyncCloseoutClientSettings settings) => this.settings = settings;
    public string ClientId => settings.Peer.ClientId;
    public string TargetId => settings.Peer.TargetId;
    public async Task<CommercialSaleAcknowledgement> SendAsync(CommercialSaleEnvelope envelope,
        CancellationToken cancellation = default)
    {
        settings.Validate();
        if (!settings.SalesEnabled) throw new InvalidDataException(
            "Activate the paired sale queue before sending sales.");
        var request = SyncSaleAuthentication.CreateRequest(envelope, settings.Peer, DateTimeOffset.UtcNow);
        // One 60-second budget, linked to the caller's token, covers connecting, the TLS
        // handshake, writing and reading.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        using var client = new TcpClient();
        await client.ConnectAsync(settings.Host, settings.Port, timeout.Token);
        // The callback ignores the reported chain errors. It accepts the server only if its
        // certificate is within its validity dates and its SHA-256 matches the configured pin.
        await using var stream = new SslStream(client.GetStream(), leaveInnerStreamOpen: false,
            (_, certificate, _, _) =>
            {
                if (certificate is null) return false;
                using var serverCertificate = new X509Certificate2(certificate);
                return SyncSaleAuthentication.MatchesCertificate(serverCertificate,
                    settings.ServerCertificateSha256, DateTimeOffset.UtcNow);
            });
        await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = settings.Host,
            EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 |
                System.Security.Authentication.SslProtocols.Tls13,
            AllowRenegotiation = false,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck
        }, timeout.Token);
        await SyncCloseoutFrames.WriteAsync(stream, request, timeout.Token);
        var response = await SyncCloseoutFrames.ReadAsync<SyncSaleResponse>(
            stream, timeout.Token, 32768);
        // Time is read again here, so the response timestamp is checked against receipt time
        // rather than send time.
        return SyncSaleAuthentication.VerifyResponse(response, request, envelope, settings.Peer, DateTimeOffset.UtcNow);
    }
}
