/*
 * Reads an installation request as JSON from a stream capped at 64 KiB. Empty, oversized or
 * malformed input becomes a ProvisionException with code "InvalidInput". The read buffer is wiped
 * whatever the outcome.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Provision;

public static class ProvisionInput
{
    public const int MaximumBytes = 64 * 1024;

    public static async Task<ProvisionRequest> ReadAsync(Stream input, CancellationToken cancellation = default)
    {
        // The spare byte exposes oversize input: a 65,537-byte stream fills the buffer and fails
        // the length check, while exactly 65,536 bytes passes.
        var buffer = new byte[MaximumBytes + 1];
        var length = 0;
        try
        {
            while (length < buffer.Length)
            {
                var read = await input.ReadAsync(buffer.AsMemory(length), cancellation);
                if (read == 0) break;
                length += read;
            }
            if (length is <= 0 or > MaximumBytes) throw new JsonException();
            return JsonSerializer.Deserialize<ProvisionRequest>(buffer.AsSpan(0, length), new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                MaxDepth = 8
            }) ?? throw new JsonException();
        }
        catch (JsonException)
        {
            // Only JSON errors are converted; cancellation and stream failures propagate
            // unchanged.
            throw new ProvisionException("InvalidInput", "The installation request is invalid.");
        }
        finally
        {
            // The raw bytes may include the password, so they are cleared even when parsing
            // throws.
            CryptographicOperations.ZeroMemory(buffer);
        }
    }
}
