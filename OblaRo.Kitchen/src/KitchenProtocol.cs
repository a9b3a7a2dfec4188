/*
 * Seals and opens the JSON messages exchanged with the kitchen. Protect serializes a value and
 * encrypts it with AES-GCM under a fresh 12-byte nonce, binding a caller-given context string and
 * the send time as associated data. Unprotect reverses this and rejects envelopes outside a
 * five-minute clock window or sealed under a different context. ReadKey requires a key that
 * decodes to exactly 32 bytes, and ReadBoundedAsync caps a wire body at 4 MiB.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OblaRo.Kitchen;
sealed record KitchenError(string Message);
sealed record KitchenEnvelope(int Version, long Timestamp, string Nonce, string Ciphertext, string Tag);

static class KitchenWire
{
    /// <summary>
    /// 4 MiB leaves room for base64 growth: a 2 MiB ciphertext encodes to about 2.67 MiB before the
    /// envelope's other fields are added.
    /// </summary>
    internal const int MaximumWireBytes = 4 * 1024 * 1024;

    internal static byte[] ReadKey(string sharedKey)
    {
        byte[] key;
        try { key = Convert.FromBase64String(sharedKey); }
        catch (FormatException) { throw new ArgumentException("The kitchen connection key is invalid."); }
        // A decoded key of the wrong length is zeroed before throwing, so it does not stay in
        // memory.
        if (key.Length != 32)
        {
            CryptographicOperations.ZeroMemory(key);
            throw new ArgumentException("The kitchen connection requires a 32-byte key.");
        }
        return key;
    }

    internal static string Protect<T>(T value, byte[] key, string context)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var plain = JsonSerializer.SerializeToUtf8Bytes(value, KitchenJson.Options);
        // GCM ciphertext is as long as its plaintext, so this 2 MiB cap matches the ciphertext
        // limit that Unprotect enforces.
        if (plain.Length > 2 * 1024 * 1024) throw new InvalidDataException("The kitchen message is too large.");
        var cipher = new byte[plain.Length]; var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        using (var gcm = new AesGcm(key, 16))
        {
            // The timestamp goes into both the envelope and the associated data, so altering it in
            // transit makes decryption fail.
            gcm.Encrypt(nonce, plain, cipher, tag, Aad(context, timestamp));
        }
        CryptographicOperations.ZeroMemory(plain);
        return KitchenJson.Encode(new KitchenEnvelope(1, timestamp, Convert.ToBase64String(nonce), Convert.ToBase64String(cipher), Convert.ToBase64String(tag)));
    }

    internal static (T Value, string Nonce, DateTimeOffset Timestamp) Unprotect<T>(string json, byte[] key, string context)
    {
        var envelope = KitchenJson.Decode<KitchenEnvelope>(json);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Accepts timestamps within 300 seconds either way of local time: with now at 1000, values
        // 700 through 1300 pass and 699 is rejected.
        if (envelope.Version != 1 || envelope.Timestamp < now - 300 || envelope.Timestamp > now + 300)
            throw new CryptographicException("The kitchen message is stale or uses an unsupported protocol.");
        var nonce = Convert.FromBase64String(envelope.Nonce); var cipher = Convert.FromBase64String(envelope.Ciphertext); var tag = Convert.FromBase64String(envelope.Tag);
        // Sizes are checked before any buffer is allocated or decryption runs.
        if (nonce.Length != 12 || tag.Length != 16 || cipher.Length > 2 * 1024 * 1024) throw new CryptographicException("The kitchen message is invalid.");
        var plain = new byte[cipher.Length];
        try
        {
            // Decrypt throws a CryptographicException unless the tag verifies against the nonce,
            // the ciphertext and the same context and timestamp, so a message sealed for another
            // path or request is refused.
            using (var gcm = new AesGcm(key, 16)) { gcm.Decrypt(nonce, cipher, tag, plain, Aad(context, envelope.Timestamp)); }
            var value = JsonSerializer.Deserialize<T>(plain, KitchenJson.Options) ?? throw new InvalidDataException("The kitchen message is empty.");
            return (value, envelope.Nonce, DateTimeOffset.FromUnixTimeSeconds(envelope.Timestamp));
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Joins a fixed protocol label, the context and the Unix time with newlines, so both sides
    /// must build identical strings for the tag to verify.
    /// </summary>
    static byte[] Aad(string context, long time) => Encoding.UTF8.GetBytes($"OblaRo.Kitchen/1\n{context}\n{time}");

    internal static async Task<string> ReadBoundedAsync(Stream input, CancellationToken cancellation)
    {
        using var output = new MemoryStream(); var buffer = new byte[16 * 1024];
        while (true)
        {
            int count = await input.ReadAsync(buffer, cancellation).ConfigureAwait(false);
            if (count == 0) break;
            // The check runs before writing, so the output never exceeds MaximumWireBytes: a body
            // of exactly 4 MiB is accepted and one byte more throws.
            if (output.Length + count > MaximumWireBytes) throw new InvalidDataException("The kitchen message is too large.");
            output.Write(buffer, 0, count);
        }
        return Encoding.UTF8.GetString(output.ToArray());
    }
}
