/*
 * Runs a signed capability handshake that checks whether the configured sync server allows
 * restaurant placement before catalog selections are added. RequireAsync opens a TLS connection to
 * the server, pinned to a configured certificate hash, and sends a request built by CreateRequest.
 * It then checks the reply with Verify. Respond is the server side: it checks the request and
 * returns a signed answer with its enabled flag. Both sides must share the peer's client id and
 * base64 HMAC key, and their clocks must agree to within five minutes.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;

namespace OblaRo.Sync;

/// <summary>Authenticated SSL capability check for restaurant catalog deployment.</summary>
public static class SyncRestaurantCapability
{
    private const string RequestPayload = "OblaRo.RestaurantPlacement.v1";

    public static SyncCloseoutRequest CreateRequest(SyncCloseoutPeer peer, DateTimeOffset now)
    {
        peer.Validate();
        // The request is built with an empty signature and then signed in that form, so checkers
        // must blank Signature again before recomputing the HMAC. The nonce is 32 random bytes
        // written as 64 hex characters.
        var request = new SyncCloseoutRequest(5, peer.ClientId, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), now.ToUnixTimeSeconds(), RequestPayload, "");
        return request with { Signature = Sign(request, peer.SharedKeyBase64) };
    }

    public static SyncRestaurantCapabilityResponse Respond(SyncCloseoutRequest request, SyncCloseoutPeer peer, bool enabled, DateTimeOffset now)
    {
        peer.Validate();
        // Any mismatch in version, client id, payload, nonce form, freshness or signature gives
        // the same exception, so the caller cannot tell which check failed.
        if (request.Version != 5 || request.ClientId != peer.ClientId || request.Payload != RequestPayload
            || !OblaRo.Core.CommercialCloseoutQueueRules.IsIdentity(request.Nonce) || !Timely(request.Timestamp, now)
            || !Match(request.Signature, Sign(request with { Signature = "" }, peer.SharedKeyBase64)))
        {
            throw new AuthenticationException("The restaurant capability request is not authenticated.");
        }

        // Echoing the request nonce ties this response to one request, which Verify relies on.
        var response = new SyncRestaurantCapabilityResponse(5, peer.ClientId, request.Nonce, now.ToUnixTimeSeconds(), enabled, "");
        return response with { Signature = Sign(response, peer.SharedKeyBase64) };
    }

    public static void Verify(
        SyncRestaurantCapabilityResponse response,
        SyncCloseoutRequest request,
        SyncCloseoutPeer peer,
        DateTimeOffset now)
    {
        // A response that fails authentication throws AuthenticationException, while an authentic
        // response with the capability off throws IOException, so callers can tell the two apart.
        if (response.Version != 5 || response.ClientId != peer.ClientId || response.Nonce != request.Nonce
            || !Timely(response.Timestamp, now)
            || !Match(response.Signature, Sign(response with { Signature = "" }, peer.SharedKeyBase64)))
        {
            throw new AuthenticationException("The server capability could not be verified.");
        }

        if (!response.RestaurantPlacement)
        {
            throw new IOException("Update the configured SSocket server before adding restaurant catalog selections.");
        }
    }

    public static async Task RequireAsync(
        SyncCloseoutClientSettings settings,
        CancellationToken cancellation = default)
    {
        settings.Validate();

        // One ten-second budget, linked to the caller's token, covers the connect, the TLS
        // handshake, the write and the read together.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using var client = new TcpClient();
        await client.ConnectAsync(settings.Host, settings.Port, timeout.Token);
        await using var stream = new SslStream(
            client.GetStream(),
            false,
            (_, certificate, _, _) =>
            {
                if (certificate is null)
                {
                    return false;
                }
                using var certificate2 = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate);
                return SyncCatalogAuthentication.MatchesCertificate(certificate2, settings.ServerCertificateSha256, DateTimeOffset.UtcNow);
            });

        await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = settings.Host,
            EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12
                | System.Security.Authentication.SslProtocols.Tls13,
            AllowRenegotiation = false,
            CertificateRevocationCheckMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck
        }, timeout.Token);

        var request = CreateRequest(settings.Peer, DateTimeOffset.UtcNow);
        await SyncCloseoutFrames.WriteAsync(stream, request, timeout.Token);
        var response = await SyncCloseoutFrames.ReadAsync<SyncRestaurantCapabilityResponse>(
            stream,
            timeout.Token,
            8192);
        Verify(response, request, settings.Peer, DateTimeOffset.UtcNow);
    }

    private static bool Timely(long timestamp, DateTimeOffset now)
    {
        var time = now.ToUnixTimeSeconds();
        // The window is inclusive and symmetric. With now at 1000 s, timestamps from 700 through
        // 1300 pass.
        return timestamp >= time - 300 && timestamp <= time + 300;
    }

    private static string Sign<T>(T value, string secret)
    {
        var key = Convert.FromBase64String(secret);
        try
        {
            // The HMAC covers the record's JSON serialization, so any change to the record's
            // properties or to their serialization changes every signature.
            return Convert.ToHexString(HMACSHA256.HashData(key, JsonSerializer.SerializeToUtf8Bytes(value)));
        }
        finally
        {
            // The decoded key bytes are wiped even if hashing throws.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static bool Match(string actual, string expected) =>
        OblaRo.Core.CommercialCloseoutQueueRules.IsIdentity(actual)
        && CryptographicOperations.FixedTimeEquals(Convert.FromHexString(actual), Convert.FromHexString(expected));
}
