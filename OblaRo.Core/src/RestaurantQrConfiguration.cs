using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OblaRo.Core;

/// <summary>
/// What a station asks the back office for to receive its restaurant QR connection: either a
/// fresh receiver (a key the connection is sealed to) or the ids of the connection it keeps.
/// </summary>
public sealed record RestaurantQrStationRequest(
    int Format, string RequestId, string ClientId, string TargetId, string ServerTargetId, int Station,
    RestaurantQrReceiverRequest? Receiver, string? ExistingMarketStoreId, string? ExistingDeviceId, string KeyFingerprint);

/// <summary>The public half of a receiver: KeyFingerprint is the SHA-256 of PublicKey (SubjectPublicKeyInfo, base64).</summary>
public sealed record RestaurantQrReceiverRequest(
    string RequestId, string ClientId, string TargetId, string ServerTargetId, int Station, string PublicKey, string KeyFingerprint);

/// <summary>A receiver kept by the station until its sealed connection arrives; PrivateKey is PKCS#8, base64.</summary>
public sealed record RestaurantQrReceiverDraft(RestaurantQrReceiverRequest Request, string PrivateKey);

/// <summary>The back office's answer: Mode "sealed" carries an envelope, "retainLocal" keeps the station's connection.</summary>
public sealed record RestaurantQrStationDelivery(int Format, string Mode, RestaurantQrConfigurationIdentity Identity, RestaurantQrEnvelope? Envelope);

/// <summary>Which station, receiver, store, device and revision a QR delivery is for.</summary>
public sealed record RestaurantQrConfigurationIdentity(
    string Revision, string RequestId, string ClientId, string TargetId, string ServerTargetId, int Station,
    string KeyFingerprint, string MarketStoreId, string DeviceId);

/// <summary>
/// The connection sealed to a receiver: an ephemeral P-256 key, AES-GCM nonce, ciphertext and tag
/// (base64); the identity is the associated data.
/// </summary>
public sealed record RestaurantQrEnvelope(RestaurantQrConfigurationIdentity Identity, string EphemeralKey, string Nonce, string Ciphertext, string Tag);

/// <summary>The opened QR connection of a station.</summary>
public sealed record RestaurantQrConnection(string ConnectionKey, string StoreName, string MarketStoreId, string DeviceId);

public static class RestaurantQrConfiguration
{
    private const string KeyInfo = "OblaRo.RestaurantQr.v1";

    private static bool HashId(string? value) => value?.Length == 64 && value.All(Uri.IsHexDigit);

    private static string Fingerprint(byte[] publicKey) => Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant();

    /// <summary>Creates a new receiver key for this station.</summary>
    public static RestaurantQrReceiverDraft CreateReceiver(string clientId, string targetId, string serverTargetId, int station)
    {
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = key.ExportSubjectPublicKeyInfo();
        var request = new RestaurantQrReceiverRequest(Guid.NewGuid().ToString("D"), clientId, targetId, serverTargetId,
            station, Convert.ToBase64String(publicKey), Fingerprint(publicKey));
        ValidateRequest(request);
        return new(request, Convert.ToBase64String(key.ExportPkcs8PrivateKey()));
    }

    public static void ValidateRequest(RestaurantQrReceiverRequest? request)
    {
        byte[] publicKey;
        try { publicKey = Convert.FromBase64String(request?.PublicKey ?? ""); }
        catch (FormatException) { publicKey = []; }
        if (request is null || !RestaurantCentralConfiguration.GuidId(request.RequestId) || !HashId(request.ClientId)
            || !HashId(request.TargetId) || !HashId(request.ServerTargetId) || request.Station is < 1 or > 99
            || publicKey.Length == 0 || request.KeyFingerprint != Fingerprint(publicKey))
            throw new InvalidDataException("Invalid QR station receiver.");
    }

    public static void ValidateIdentity(RestaurantQrConfigurationIdentity? identity)
    {
        if (identity is null || !RestaurantCentralConfiguration.GuidId(identity.Revision)
            || !RestaurantCentralConfiguration.GuidId(identity.RequestId) || !HashId(identity.ClientId)
            || !HashId(identity.TargetId) || !HashId(identity.ServerTargetId) || identity.Station is < 1 or > 99
            || !HashId(identity.KeyFingerprint) || !RestaurantCentralConfiguration.GuidId(identity.MarketStoreId)
            || !RestaurantCentralConfiguration.GuidId(identity.DeviceId))
            throw new InvalidDataException("Invalid QR configuration identity.");
    }

    /// <summary>Opens a connection sealed to the receiver for exactly this identity.</summary>
    public static RestaurantQrConnection Open(RestaurantQrReceiverDraft receiver, RestaurantQrEnvelope? envelope, RestaurantQrConfigurationIdentity identity)
    {
        ValidateRequest(receiver.Request);
        ValidateIdentity(identity);
        var r = receiver.Request;
        if (envelope is null || envelope.Identity != identity || identity.RequestId != r.RequestId || identity.ClientId != r.ClientId
            || identity.TargetId != r.TargetId || identity.ServerTargetId != r.ServerTargetId || identity.Station != r.Station
            || identity.KeyFingerprint != r.KeyFingerprint)
            throw new InvalidDataException("The QR envelope belongs to another receiver.");
        byte[] plain;
        try
        {
            using var key = ECDiffieHellman.Create();
            key.ImportPkcs8PrivateKey(Convert.FromBase64String(receiver.PrivateKey), out _);
            using var sender = ECDiffieHellman.Create();
            sender.ImportSubjectPublicKeyInfo(Convert.FromBase64String(envelope.EphemeralKey), out _);
            var secret = key.DeriveRawSecretAgreement(sender.PublicKey);
            var aesKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, Encoding.UTF8.GetBytes(r.KeyFingerprint), Encoding.UTF8.GetBytes(KeyInfo));
            var cipher = Convert.FromBase64String(envelope.Ciphertext);
            plain = new byte[cipher.Length];
            using var aes = new AesGcm(aesKey, 16);
            aes.Decrypt(Convert.FromBase64String(envelope.Nonce), cipher, Convert.FromBase64String(envelope.Tag), plain,
                JsonSerializer.SerializeToUtf8Bytes(identity, RestaurantCentralConfiguration.JsonOptions()));
        }
        catch (Exception error) when (error is CryptographicException or FormatException or ArgumentException)
        {
            throw new InvalidDataException("The QR envelope cannot be opened by this receiver.");
        }
        var connection = RestaurantCentralConfiguration.ReadExact<RestaurantQrConnection>(plain, 100_000);
        if (string.IsNullOrWhiteSpace(connection.ConnectionKey) || connection.MarketStoreId != identity.MarketStoreId || connection.DeviceId != identity.DeviceId)
            throw new InvalidDataException("The QR connection differs from its identity.");
        return connection;
    }
}
