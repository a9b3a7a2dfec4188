/*
 * Builds, signs, sends and checks the authenticated request and response for one commercial
 * closeout between a station and a server. CreateRequest checks the envelope against the peer
 * pairing, adds a random nonce and a timestamp, and HMAC-signs the serialized record.
 * VerifyRequest repeats those checks on the receiving side and deserializes the payload.
 * CreateResponse and VerifyResponse do the same for the reply, bind it to the request's nonce, and
 * turn the Review and Retry statuses into exceptions. SyncCloseoutTransport runs the client path:
 * create the request, connect over TLS pinned to a certificate hash, write one frame, read one
 * frame, then verify it.
 */
namespace OblaRo.Sync;

using OblaRo.Core;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

/// <summary>Shared, fail-closed authentication envelope for one commercial close.</summary>
public sealed record SyncCloseoutResponse(int Version, string ClientId, string Nonce,
    long Timestamp, string Status,
    CommercialCloseoutAcknowledgement? Acknowledgement, string Signature)
{
    /// <summary>
    /// This is an init property rather than a positional parameter, but JsonSerializer still
    /// serializes it as a public property, so Sign covers it along with the other fields.
    /// </summary>
    public SyncCloseoutDiagnostic? Diagnostic { get; init; }

    /// <summary>
    /// A fixed string means formatting the record never shows its fields, including the nonce and
    /// signature.
    /// </summary>
    public override string ToString() => "Authenticated closeout response";
}

public sealed record SyncCloseoutDiagnostic(string Table, string Field, string Stage);

/// <summary>Authenticates and validates the networked closeout exchange.</summary>
public static class SyncCloseoutAuthentication
{
    /// <summary>
    /// Allowed clock skew in both directions, inclusive, used by Timely for requests and responses
    /// alike.
    /// </summary>
    private const int ClockWindowSeconds = 300;

    public static SyncCloseoutRequest CreateRequest(CommercialCloseoutEnvelope envelope, SyncCloseoutPeer peer,
        DateTimeOffset now)
    {
        // The envelope's client, target and register station must all equal the pairing, or the
        // request is refused before anything is signed.
        CommercialCloseoutQueueRules.Validate(envelope);
        peer.Validate();
        if (envelope.ClientId != peer.ClientId || envelope.TargetId != peer.TargetId ||
            envelope.Close.Report.Register.Number.Station != peer.Station)
            throw new CloseoutQueueConflictException("The closeout does not belong to this station pairing.");
        // The record is built with an empty signature and then signed in that form, which is
        // exactly what the verifiers recompute by blanking Signature. The nonce is 32 random
        // bytes, or 64 hex characters.
        var request = new SyncCloseoutRequest(2, peer.ClientId,
            Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
            now.ToUnixTimeSeconds(),
            JsonSerializer.Serialize(envelope), "");
        return request with { Signature = Sign(request, peer.SharedKeyBase64) };
    }

    public static CommercialCloseoutEnvelope VerifyRequest(SyncCloseoutRequest? request, SyncCloseoutPeer peer,
        DateTimeOffset now)
    {
        peer.Validate();
        // Every failure raises the same exception, so the caller cannot tell which check failed.
        // The payload is capped at 33,554,432 characters, and the HMAC is only computed once the
        // cheaper checks have passed.
        if (request is null || request.Version != 2 || request.ClientId != peer.ClientId ||
            !CommercialCloseoutQueueRules.IsIdentity(request.Nonce) || request.Payload is null ||
            request.Payload.Length > 33_554_432 || !Timely(request.Timestamp, now) ||
            !Matches(request.Signature, Sign(request with { Signature = "" }, peer.SharedKeyBase64)))
            throw new AuthenticationException("The closeout request is not authenticated for this station.");
        var envelope = JsonSerializer.Deserialize<CommercialCloseoutEnvelope>(request.Payload)
            ?? throw new AuthenticationException("The authenticated closeout payload is invalid.");
        // A correctly signed payload is still validated again and matched to this pairing before
        // it is returned.
        CommercialCloseoutQueueRules.Validate(envelope);
        if (envelope.ClientId != peer.ClientId || envelope.TargetId != peer.TargetId ||
            envelope.Close.Report.Register.Number.Station != peer.Station)
            throw new AuthenticationException("The closeout request is not assigned to this station.");
        return envelope;
    }

    public static SyncCloseoutResponse CreateResponse(SyncCloseoutRequest request, SyncCloseoutPeer peer,
        string status, CommercialCloseoutAcknowledgement? acknowledgement, DateTimeOffset now,
        SyncCloseoutDiagnostic? diagnostic = null)
    {
        // Status must be one of five values, an acknowledgement must be present exactly when the
        // status is terminal, and a present acknowledgement's outcome must map back to the same
        // status.
        if ((status is not ("Committed" or "Ignored" or "ProcessedWithOmissions" or "Retry" or "Review")) ||
            SyncOperationOutcomes.IsTerminalStatus(status) != (acknowledgement is not null) ||
            (acknowledgement is not null && status != SyncOperationOutcomes.Status(acknowledgement.Outcome)))
            throw new ArgumentException("Invalid closeout response.");
        // Echoing the request's nonce ties this reply to one request; VerifyResponse rejects any
        // other nonce.
        var response = new SyncCloseoutResponse(2, peer.ClientId, request.Nonce,
            now.ToUnixTimeSeconds(), status, acknowledgement, "")
        {
            Diagnostic = diagnostic is null ? null : new(DiagnosticName(diagnostic.Table),
                DiagnosticName(diagnostic.Field), DiagnosticName(diagnostic.Stage))
        };
        return response with { Signature = Sign(response, peer.SharedKeyBase64) };
    }

    public static CommercialCloseoutAcknowledgement VerifyResponse(SyncCloseoutResponse? response,
        SyncCloseoutRequest request, CommercialCloseoutEnvelope envelope, SyncCloseoutPeer peer, DateTimeOffset now)
    {
        // Authentication is checked before status, so Review and Retry are only acted on when they
        // come from a correctly signed reply to this request.
        if (response is null || response.Version != 2 || response.ClientId != peer.ClientId ||
            response.Nonce != request.Nonce || !Timely(response.Timestamp, now) ||
            !Matches(response.Signature, Sign(response with { Signature = "" }, peer.SharedKeyBase64)))
            throw new AuthenticationException("The closeout acknowledgement could not be authenticated.");
        if (response.Status == "Review")
            throw new CloseoutQueueConflictException(
                "The server found a conflicting register close. Review its receipt before retrying.");
        if (response.Status == "Retry")
            throw new CloseoutQueueApplyException(
                "The server has not confirmed the close. The same queued operation will be checked again.",
                DiagnosticName(response.Diagnostic?.Table ?? ""),
                DiagnosticName(response.Diagnostic?.Field ?? ""),
                DiagnosticName(response.Diagnostic?.Stage ?? ""));
        // Only a terminal status with a matching acknowledgement gets past here, and the
        // acknowledgement is then checked against the envelope that was sent.
        if (!SyncOperationOutcomes.IsTerminalStatus(response.Status) ||
            response.Acknowledgement is null ||
            response.Status != SyncOperationOutcomes.Status(response.Acknowledgement.Outcome))
            throw new AuthenticationException("Invalid closeout acknowledgement state.");
        CommercialCloseoutQueueRules.ValidateAcknowledgement(envelope, response.Acknowledgement);
        return response.Acknowledgement;
    }

    /// <summary>
    /// The pin is the uppercase hex SHA-256 of the certificate's DER bytes.
    /// </summary>
    public static string CertificatePin(X509Certificate2 certificate) => Convert.ToHexString(SHA256.HashData(certificate.RawData));

    /// <summary>
    /// Both validity bounds are inclusive and compared in UTC, and the pin is compared in fixed
    /// time through Matches.
    /// </summary>
    public static bool MatchesCertificate(X509Certificate2 certificate, string expectedPin, DateTimeOffset now) =>
        certificate.NotBefore.ToUniversalTime() <= now.UtcDateTime &&
        certificate.NotAfter.ToUniversalTime() >= now.UtcDateTime &&
        Matches(expectedPin, CertificatePin(certificate));

    /// <summary>
    /// For example, if now is 1000 s, timestamps from 700 to 1300 are accepted.
    /// </summary>
    private static bool Timely(long timestamp, DateTimeOffset now) =>
        timestamp >= now.ToUnixTimeSeconds() - ClockWindowSeconds &&
        timestamp <= now.ToUnixTimeSeconds() + ClockWindowSeconds;

    /// <summary>Identifies only an owner-owned trigger or correctness target.</summary>
    internal static string DiagnosticName(string? name) =>
        name is { Length: <= 64 } && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_') ? name : "";

    /// <summary>
    /// The key is decoded on every call and zeroed in finally even if serialization throws. Both
    /// sides must produce identical JSON for the same record, or the signatures will not match.
    /// </summary>
    private static string Sign<T>(T value, string secret)
    {
        var key = Convert.FromBase64String(secret);
        try
        {
            return Convert.ToHexString(HMACSHA256.HashData(key, JsonSerializer.SerializeToUtf8Bytes(value)));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Both strings must pass IsIdentity before they are hex-decoded; FixedTimeEquals then returns
    /// false for byte arrays of different lengths.
    /// </summary>
    private static bool Matches(string? value, string expected) =>
        CommercialCloseoutQueueRules.IsIdentity(value) && CommercialCloseoutQueueRules.IsIdentity(expected) &&
        CryptographicOperations.FixedTimeEquals(Convert.FromHexString(value!), Convert.FromHexString(expected));
}

public sealed class SyncCloseoutTransport(SyncCloseoutClientSettings settings) : ICommercialCloseoutTransport
{
    public string ClientId => settings.Peer.ClientId;
    public string TargetId => settings.Peer.TargetId;

    public async Task<CommercialCloseoutAcknowledgement> SendAsync(CommercialCloseoutEnvelope envelope,
        CancellationToken cancellation = default)
    {
        // Settings are validated again on every send, before any connection is made.
        settings.Validate();
        var request = SyncCloseoutAuthentication.CreateRequest(envelope, settings.Peer, DateTimeOffset.UtcNow);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // One 60-second budget, linked to the caller's token, covers connect, handshake, write and
        // read together.
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        using var client = new TcpClient();
        await client.ConnectAsync(settings.Host, settings.Port, timeout.Token);
        // Disposing the SslStream also closes the network stream. The callback ignores the
        // policy-error argument, so acceptance depends only on the certificate being present,
        // within its dates, and matching the configured pin.
        await using var stream = new SslStream(client.GetStream(), leaveInnerStreamOpen: false,
            (_, certificate, _, _) =>
            {
                if (certificate is null)
                    return false;
                using var serverCertificate = new X509Certificate2(certificate);
                return SyncCloseoutAuthentication.MatchesCertificate(
                    serverCertificate, settings.ServerCertificateSha256, DateTimeOffset.UtcNow);
            });
        // Only TLS 1.2 and 1.3 are enabled, renegotiation is off, and revocation is not checked.
        await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = settings.Host,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            AllowRenegotiation = false,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck
        }, timeout.Token);
        await SyncCloseoutFrames.WriteAsync(stream, request, timeout.Token);
        // The response frame is read with a limit of 32768 passed to ReadAsync.
        var response = await SyncCloseoutFrames.ReadAsync<SyncCloseoutResponse>(stream, timeout.Token, 32768);
        // A fresh clock reading is used here, so time spent on the network counts against the skew
        // window.
        return SyncCloseoutAuthentication.VerifyResponse(response, request, envelope, settings.Peer,
            DateTimeOffset.UtcNow);
    }
}

/// <summary>Coordinator-local authenticated operational event, never replicated.</summary>
public sealed record SyncCloseoutServerEvent(DateTimeOffset At, string ClientId, int Station, string Address,
    string State, Guid? OperationId);
