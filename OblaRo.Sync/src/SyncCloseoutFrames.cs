using System.Buffers.Binary;
using System.Text.Json;

namespace OblaRo.Sync;

/// <summary>
/// One JSON document per frame: a 4-byte big-endian length, then the UTF-8 JSON. Both ends use the
/// default serializer options, which the HMAC signatures are computed with.
/// </summary>
internal static class SyncCloseoutFrames
{
    internal static async Task WriteAsync<T>(Stream stream, T value, CancellationToken cancellation)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(value);
        var header = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(header, payload.Length);
        await stream.WriteAsync(header, cancellation);
        await stream.WriteAsync(payload, cancellation);
        await stream.FlushAsync(cancellation);
    }

    /// <summary>
    /// A frame longer than maximum bytes is refused before its body is read.
    /// </summary>
    internal static async Task<T> ReadAsync<T>(Stream stream, CancellationToken cancellation, int maximum)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellation);
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length <= 0 || length > maximum) throw new InvalidDataException("The synchronization frame size is invalid.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, cancellation);
        return JsonSerializer.Deserialize<T>(payload) ?? throw new InvalidDataException("The synchronization frame is empty.");
    }
}
