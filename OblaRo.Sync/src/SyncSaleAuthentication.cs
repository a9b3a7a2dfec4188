/*
 * Builds and checks HMAC-SHA256-signed sale requests and responses between a paired client and
 * server, and pins the server's TLS certificate by its SHA-256 hash. The sender creates a request
 * with a random nonce and the current time. The receiver verifies it back into an envelope, then
 * signs a response that echoes the nonce. The sender verifies that response and turns it into an
 * acknowledgement or an exception. Each signature covers the JSON form of the record with
 * Signature set to empty, so both sides must serialize the same record shape with the same shared
 * key.
 */
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using OblaRo.Core;

namespace OblaRo.Sync;

public static class SyncSaleAuthentication
{
    /// <summary>
    /// Accepted clock skew in seconds on either side of the verifier's current time, which is five
    /// minutes.
    /// </summary>
    private const int ClockWindowSeconds = 300;
    public static SyncCloseoutRequest CreateRequest(
        CommercialSaleEnvelope envelope, SyncCloseoutPeer peer, DateTimeOffset now)
    {
        // Envelope and peer are checked, and the envelope must name the pairing's client, target
        // and station, before anything is signed, so another station's sale is rejected with a
        // conflict instead.
        CommercialSaleQueueRules.Validate(envelope);
        peer.Validate();
        if (envelope.ClientId != peer.ClientId || envelope.TargetId != peer.TargetId
            || envelope.Posting.Sale.Snapshot.Header.Station != peer.Station)
            throw new CloseoutQueueConflictException(
                "The sale does not belong to this station pairing.");
        // The request gets version 3, a fresh 32-byte random nonce written as 64 hex characters,
        // and the whole envelope as a JSON string. Signature starts empty because Sign serializes
        // this exact record, and the verifier recomputes over the same record with Signature
        // blanked.
        var unsigned = new SyncCloseoutRequest(
            3, peer.ClientId,
            Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), now.ToUnixTimeSeconds(),
            JsonSerializer.Serialize(envelope), "");
        return unsigned with { Signature = Sign(unsigned, peer.SharedKeyBase64) };
    }
    public static CommercialSaleEnvelope VerifyRequest(
        SyncCloseoutRequest? request, SyncCloseoutPeer peer, DateTimeOffset now)
    {
        peer.Validate();
        // Cheap shape checks run before the HMAC is computed. The payload is capped at 33554432
        // characters, and the timestamp must fall within the clock window.
        if (request is null || request.Version != 3
            || request.ClientId != peer.ClientId
            || !CommercialSaleQueueRules.IsIdentity(request.Nonce)
            || request.Payload is null
            || request.Payload.Length > 33554432
            || !Timely(request.Timestamp, now)
            || !Matches(request.Signature, Sign(request with { Signature = "" },
                peer.SharedKeyBase64)))
            throw new AuthenticationException("The sale request is not authenticated for this station.");
        // The payload is deserialized only after the signature matches. The decoded envelope is
        // then checked again against the pairing, because a valid signature proves only who sent
        // it, not that it targets this station.
        var envelope = JsonSerializer.Deserialize<CommercialSaleEnvelope>(request.Payload)
            ?? throw new AuthenticationException("The authenticated sale payload is invalid.");
        CommercialSaleQueueRules.Validate(envelope);
        if (envelope.ClientId != peer.ClientId || envelope.TargetId != peer.TargetId
            || envelope.Posting.Sale.Snapshot.Header.Station != peer.Station)
            throw new AuthenticationException("The sale request is not assigned to this station.");
        return envelope;
    }
    public static SyncSaleResponse CreateResponse(SyncCloseoutRequest request, SyncCloseoutPeer peer,
        string status, CommercialSaleAcknowledgement? acknowledgement, DateTimeOffset now,
        SyncCloseoutDiagnostic? diagnostic = null)
    {
        // These five statuses are the only ones a response may carry.
        bool validStatus = status is "Committed" or
            "Ignored" or
            "ProcessedWithOmissions" or
            "Retry" or "Review";
        // A terminal status must carry an acknowledgement and a non-terminal one must not. The
        // status must also equal the one derived from the acknowledgement's outcome, so Retry sent
        // with an acknowledgement throws.
        if (!validStatus || SyncOperationOutcomes.IsTerminalStatus(status) != acknowledgement is not null ||
            (acknowledgement is not null && status != SyncOperationOutcomes.Status(acknowledgement.Outcome)))
            throw new ArgumentException("Invalid sale response.");
        // Diagnostic names pass through DiagnosticName before signing. Diagnostic is a public init
        // property, so it is serialized and therefore covered by the signature.
        var unsigned = new SyncSaleResponse(
            3, peer.ClientId, request.Nonce,
            now.ToUnixTimeSeconds(), status, acknowledgement, "")
        {
            Diagnostic = diagnostic is null ? null : new SyncCloseoutDiagnostic(
                DiagnosticName(diagnostic.Table), DiagnosticName(diagnostic.Field),
                DiagnosticName(diagnostic.Stage))
        };
        return unsigned with { Signature = Sign(unsigned, peer.SharedKeyBase64) };
    }
    public static CommercialSaleAcknowledgement VerifyResponse(SyncSaleResponse? response,
        SyncCloseoutRequest request, CommercialSaleEnvelope envelope, SyncCloseoutPeer peer,
        DateTimeOffset now)
    {
        // The version, client, echoed nonce, time and signature are checked before the status is
        // read, so Review and Retry are acted on only when authenticated.
        if (response is null || response.Version != 3
            || response.ClientId != peer.ClientId || response.Nonce != request.Nonce
            || !Timely(response.Timestamp, now)
            || !Matches(response.Signature, Sign(response with { Signature = "" }, peer.SharedKeyBase64)))
            throw new AuthenticationException("The sale acknowledgement could not be authenticated.");
        if (response.Status == "Review")
            throw new CloseoutQueueConflictException(
                "The server found a conflicting sale. Review its receipt before retrying.");
        // Diagnostic names are filtered again on receipt, and a missing diagnostic yields empty
        // names.
        if (response.Status == "Retry")
            throw new CloseoutQueueApplyException(
                "The server has not confirmed the sale. The same queued operation will be checked again.",
                DiagnosticName(response.Diagnostic?.Table ?? ""),
                DiagnosticName(response.Diagnostic?.Field ?? ""),
                DiagnosticName(response.Diagnostic?.Stage ?? ""));
        // Anything left must be a terminal status whose acknowledgement outcome maps back to that
        // same status.
        if (!SyncOperationOutcomes.IsTerminalStatus(response.Status) || response.Acknowledgement is null
            || response.Status != SyncOperationOutcomes.Status(response.Acknowledgement.Outcome))
            throw new AuthenticationException("Invalid sale acknowledgement state.");
        // The acknowledgement is finally checked against the envelope that was sent.
        CommercialSaleQueueRules.ValidateAcknowledgement(envelope, response.Acknowledgement);
        return response.Acknowledgement;
    }
    /// <summary>
    /// The pin is the uppercase hex SHA-256 of the certificate's DER bytes.
    /// </summary>
    public static string CertificatePin(X509Certificate2 certificate) =>
        Convert.ToHexString(SHA256.HashData(certificate.RawData));
    /// <summary>
    /// Both validity bounds are inclusive. The pin is compared in fixed time and must pass
    /// IsIdentity like a signature.
    /// </summary>
    public static bool MatchesCertificate(X509Certificate2 certificate, string expectedPin, DateTimeOffset now) =>
        certificate.NotBefore.ToUniversalTime() <= now.UtcDateTime &&
        certificate.NotAfter.ToUniversalTime() >= now.UtcDateTime &&
        Matches(expectedPin, CertificatePin(certificate));
    /// <summary>
    /// The window is inclusive. For example, with now at 1000 seconds, timestamps 700 through 1300
    /// are accepted.
    /// </summary>
    private static bool Timely(long timestamp, DateTimeOffset now) =>
        timestamp >= now.ToUnixTimeSeconds() - ClockWindowSeconds &&
        timestamp <= now.ToUnixTimeSeconds() + ClockWindowSeconds;
    /// <summary>
    /// Null, anything longer than 64 characters, or any character outside ASCII letters, digits and
    /// underscore becomes empty. For example, "sale-line" becomes "".
    /// </summary>
    internal static string DiagnosticName(string name) => name is { Length: <= 64 } &&
        name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_') ? name : "";
    /// <summary>
    /// An invalid base64 secret throws before the try. Once decoded, the key bytes are zeroed even
    /// if hashing throws.
    /// </summary>
    private static string Sign<T>(T value, string secret)
    {
        var key = Convert.FromBase64String(secret);
        try { return Convert.ToHexString(HMACSHA256.HashData(key, JsonSerializer.SerializeToUtf8Bytes(value))); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
    /// <summary>
    /// Both strings must pass IsIdentity before hex decoding. FixedTimeEquals returns false when
    /// the decoded lengths differ.
    /// </summary>
    private static bool Matches(string value, string expected)
    {
        if (!CommercialSaleQueueRules.IsIdentity(value) || !CommercialSaleQueueRules.IsIdentity(expected))
            return false;
        return CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(value), Convert.FromHexString(expected));
    }
}
