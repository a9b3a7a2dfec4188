/*
 * Pairs a workstation with closeout settings without the settings travelling unprotected. The
 * station creates an RSA key pair and a request carrying only the public key. The administrator
 * validates that request and encrypts the client settings under a fresh AES-GCM key wrapped with
 * RSA-OAEP-SHA256. The station unwraps the key with its private key, decrypts, and checks that the
 * settings name the same client, station and target. Validate runs on both sides, so an expired or
 * malformed request fails at approval and again at acceptance.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OblaRo.Core;

namespace OblaRo.Sync;

/// <summary>Public request a station materializes from its local identity and database target.</summary>
public sealed record SyncCloseoutPairingRequest(int Version, Guid RequestId, string ClientId, int Station, string TargetId, string PublicKey, DateTimeOffset ExpiresAt);

/// <summary>The protected client draft. The private key never leaves the workstation.</summary>
public sealed record SyncCloseoutPairingDraft(SyncCloseoutPairingRequest Request, string PrivateKey)
{
    /// <summary>
    /// Replaces the record's default ToString, which would print every member including PrivateKey,
    /// with fixed text.
    /// </summary>
    public override string ToString() => "Private closeout pairing request";
}

/// <summary>RSA-wrapped credentials returned by the server administrator.</summary>
public sealed record SyncCloseoutPairingApproval(int Version, Guid RequestId, string WrappedKey, string Nonce, string Tag, string Payload);

/// <summary>Versioned closeout settings and optional workstation-local pairing draft.</summary>
public sealed record SyncCloseoutConfiguration(
    int Version = 2,
    SyncCloseoutClientSettings? Client = null,
    SyncCloseoutServerSettings? Server = null,
    SyncCloseoutPairingDraft? Request = null)
{
    /// <summary>
    /// Fixed text keeps the nested Request draft, and with it the private key, out of string
    /// output.
    /// </summary>
    public override string ToString() => "Protected closeout queue configuration";
}

/// <summary>Creates and validates the device pairing ceremony without transporting station secrets in the request.</summary>
public static class SyncCloseoutPairing
{
    /// <summary>Creates a station request and returns its local private key.</summary>
    public static SyncCloseoutPairingDraft Create(string clientId, int station, string targetId, DateTimeOffset now)
    {
        // 3072 bits is the smallest size Validate accepts.
        using var rsa = RSA.Create(3072);
        var request = new SyncCloseoutPairingRequest(
            2, Guid.NewGuid(), clientId, station,
            targetId, Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()), now.AddDays(1));
        Validate(request, now);
        return new SyncCloseoutPairingDraft(request, Convert.ToBase64String(rsa.ExportPkcs8PrivateKey()));
    }

    /// <summary>Validates request shape, expiry, identity, target, and RSA public-key form.</summary>
    public static void Validate(SyncCloseoutPairingRequest request, DateTimeOffset now)
    {
        // Example: station 0 or 100, an expiry at or before now, or an expiry 49 hours ahead all
        // fail here. The 4096-character cap on PublicKey applies before any Base64 decoding.
        if (request.Version != 2
            || request.RequestId == Guid.Empty || request.Station is < 1 or > 99
            || !CommercialCloseoutQueueRules.IsIdentity(request.ClientId)
            || !CommercialCloseoutQueueRules.IsIdentity(request.TargetId)
            || request.ExpiresAt <= now || request.ExpiresAt > now.AddDays(2)
            || request.PublicKey.Length > 4096)
            throw new InvalidDataException("The station request is invalid or expired. Create a new request on the client.");
        using var rsa = RSA.Create();
        var key = Convert.FromBase64String(request.PublicKey);
        rsa.ImportSubjectPublicKeyInfo(key, out var read);
        // Comparing the bytes read with the decoded length rejects trailing data after the key.
        // Keys outside 3072–4096 bits are refused.
        if (read != key.Length || rsa.KeySize is < 3072 or > 4096)
            throw new InvalidDataException("The station request key is invalid.");
    }

    /// <summary>Encrypts closeout settings for one matching request using RSA-OAEP and AES-GCM.</summary>
    public static SyncCloseoutPairingApproval Approve(SyncCloseoutPairingRequest request, SyncCloseoutClientSettings settings, DateTimeOffset now)
    {
        Validate(request, now);
        settings.Validate();
        // The settings must name the same client, station and target as the request, so an
        // approval cannot be issued for a different station.
        Match(request, settings);
        // The plaintext bytes are wiped in the finally block once the payload has been built.
        var clear = JsonSerializer.SerializeToUtf8Bytes(settings);
        var aesKey = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var payload = new byte[clear.Length];
        try
        {
            using var aes = new AesGcm(aesKey, tag.Length);
            // The request identity string is authenticated as associated data but not encrypted.
            // If Accept is called with a draft whose id, client, target or station differs, the
            // tag check fails.
            aes.Encrypt(nonce, clear, payload, tag, Associated(request));
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(request.PublicKey), out _);
            return new SyncCloseoutPairingApproval(
                2, request.RequestId,
                Convert.ToBase64String(rsa.Encrypt(aesKey, RSAEncryptionPadding.OaepSHA256)),
                Convert.ToBase64String(nonce), Convert.ToBase64String(tag), Convert.ToBase64String(payload));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear); CryptographicOperations.ZeroMemory(aesKey);
        }
    }

    /// <summary>Decrypts a matching server approval and rejects wrong-context credentials.</summary>
    public static SyncCloseoutClientSettings Accept(SyncCloseoutPairingDraft draft, SyncCloseoutPairingApproval approval, DateTimeOffset now)
    {
        Validate(draft.Request, now);
        // The payload cap of 32,768 Base64 characters bounds decoding and decryption work before
        // any cryptography runs.
        if (approval.Version != 2 || approval.RequestId != draft.Request.RequestId || approval.Payload.Length > 32_768)
            throw new InvalidDataException("This approval belongs to another station request.");
        using var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(draft.PrivateKey), out _);
        // Re-deriving the public key from the stored private key proves the draft still holds the
        // key pair it published.
        if (Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()) != draft.Request.PublicKey)
            throw new InvalidDataException("The local station pairing key changed.");
        var aesKey = rsa.Decrypt(Convert.FromBase64String(approval.WrappedKey), RSAEncryptionPadding.OaepSHA256);
        var ciphertext = Convert.FromBase64String(approval.Payload);
        var clear = new byte[ciphertext.Length];
        try
        {
            using var aes = new AesGcm(aesKey, 16);
            // AesGcm.Decrypt throws if the tag, nonce, ciphertext or associated data do not match,
            // so tampered approvals never reach deserialization.
            aes.Decrypt(Convert.FromBase64String(approval.Nonce), ciphertext, Convert.FromBase64String(approval.Tag), clear, Associated(draft.Request));
            var settings = JsonSerializer.Deserialize<SyncCloseoutClientSettings>(clear) ?? throw new InvalidDataException("The server approval is incomplete.");
            // The decrypted settings are validated and matched again, not trusted merely because
            // decryption succeeded.
            settings.Validate(); Match(draft.Request, settings);
            return settings;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear); CryptographicOperations.ZeroMemory(aesKey);
        }
    }

    /// <summary>
    /// Approve and Accept must build this string identically; changing its format or field order
    /// breaks every outstanding approval.
    /// </summary>
    private static byte[] Associated(SyncCloseoutPairingRequest request) => Encoding.UTF8.GetBytes($"OblaRo.Closeout.2|{request.RequestId:D}|{request.ClientId}|{request.TargetId}|{request.Station}");
    private static void Match(SyncCloseoutPairingRequest request, SyncCloseoutClientSettings settings)
    {
        if (settings.Peer.ClientId != request.ClientId || settings.Peer.Station != request.Station || settings.Peer.TargetId != request.TargetId)
            throw new InvalidDataException("The approval must match the requested station and database.");
    }
}
