using System.Collections.Concurrent;
using System.Runtime.InteropServices;
#if WINDOWS
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
#endif
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;

// Product tiles can decode several thousand high-resolution originals while
// staff move between pages. Cache bounded display copies on disk and share one
// in-flight decode for every tile naming the same image.
namespace OblaRo.App;

internal static class ProductThumbnailCache
{
    internal const int PreviewEdge = 20;
    internal const int MaximumPreviewCharacters = 4096;
    internal const int SmallEdge = 128;
    internal const int SmallMaximumHeight = 85;
    internal const int Edge = 256;
    internal const int MaximumHeight = 170;
    private static readonly JsonSerializerOptions metadataJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly Dictionary<string, CompactRequest> compactPending = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object gate = new();
    private static readonly Dictionary<string, Request> pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// At most two decodes run at once across all paths. Extra requests wait here, not on the
    /// pending cap.
    /// </summary>
    private static readonly SemaphoreSlim decoders = new(2);
    private static readonly ProductThumbnailPins pins = new();
    private static readonly SemaphoreSlim manifestReads = new(1);
    private sealed record CompactMetadata(string Preview, int Width, int SmallWidth);

    private sealed class CompactRequest
    {
        internal readonly CancellationTokenSource Lifetime = new();
        internal Task<CompactProductThumbnail?>? Work;
        internal int Readers;
    }
    private sealed class Request
    {
        internal readonly CancellationTokenSource Lifetime = new();
        internal Task<string?>? Work;
        internal int Readers;
    }

    private static long requests;

    private static async Task<CompactProductThumbnail?> GetCompactAsync(string source, CancellationToken cancellation)
    {
        if (AppAppearance.IsSuperLite || string.IsNullOrWhiteSpace(source)) return null;
        Interlocked.Increment(ref requests);
        CompactRequest request;
        lock (gate)
        {
            if (!compactPending.TryGetValue(source, out request))
            {
                // This cap counts both dictionaries together, so tile and compact work share one
                // limit of 128 pending entries, which is the value of SmallEdge. A caller over the
                // cap gets null and nothing is queued.
                if (pending.Count + compactPending.Count >= SmallEdge) return null;
                request = new CompactRequest();
                compactPending[source] = request;
                var work = request;
                // Copy into a local first so the closure and the continuation see this request
                // object, not a later value of the variable.
                request.Work = Task.Run(() => CreateCompactAsync(source, Folder, work.Lifetime.Token));
                request.Work.ContinueWith(_ =>
                {
                    lock (gate)
                    {
                        // Remove the entry only if it is still this request. The last reader
                        // leaving early may already have removed it, and a newer request for the
                        // same source may have taken its place.
                        if (compactPending.TryGetValue(source, out var current) && ReferenceEquals(current, work)) compactPending.Remove(source);
                        work.Lifetime.Dispose();
                    }
                }, TaskScheduler.Default);
            }
            request.Readers++;
        }
        try { return await request.Work!.WaitAsync(cancellation).ConfigureAwait(false); }
        finally
        {
            lock (gate)
            {
                // When the last waiting reader leaves before the work finishes, nobody needs the
                // result. The entry is dropped so the next caller starts fresh work, and the
                // detached job is cancelled. Both this code and the continuation hold the gate, so
                // Cancel never runs on a disposed source.
                if (--request.Readers == 0 && !request.Work!.IsCompleted)
                {
                    if (compactPending.TryGetValue(source, out var current) && ReferenceEquals(current, request)) compactPending.Remove(source);
                    request.Lifetime.Cancel();
                }
            }
        }
    }

    internal static async Task<CompactProductThumbnail> CreateCompactAsync(string source, string folder, CancellationToken cancellation)
    {
        await decoders.WaitAsync(cancellation);
        Interlocked.Increment(ref activeDecoders);
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        string? temporary = null;
        try
        {
            if (!OblaRo.Core.LocalProductPhotoFile.IsLocal(source)) throw new FileNotFoundException();
            var file = new FileInfo(source);
            if (!file.Exists || file.Length <= 0 || file.Length > 32L * 1024 * 1024) throw new FileNotFoundException();
            // The hash covers the full path, length, last write time and the variant sizes.
            // Editing or replacing the photo, or changing any size constant, produces new file
            // names instead of reusing stale copies.
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                $"{file.FullName.ToUpperInvariant()}|{file.Length}|{file.LastWriteTimeUtc.Ticks}|compact-{PreviewEdge}x{PreviewEdge}-{SmallEdge}x{SmallMaximumHeight}")));
            Directory.CreateDirectory(folder);
            var previewPath = Path.Combine(folder, key + ".json");
            var smallPath = Path.Combine(folder, key + "-s.png");
            var resultPath = Path.Combine(folder, key + ".png");
            var metadata = await ReadPreviewAsync(previewPath, cancellation).ConfigureAwait(false);
            // Reuse the cache only when the metadata and both PNG files are present. Any missing
            // piece regenerates all three.
            if (metadata is { Width: > 0, SmallWidth: > 0 }
                && File.Exists(resultPath) && File.Exists(smallPath))
            {
                SafeCacheFile.TouchIfRecentlyUsed(resultPath);
                SafeCacheFile.TouchIfRecentlyUsed(smallPath);
                return new CompactProductThumbnail(resultPath, smallPath, metadata.Preview, metadata.Width, metadata.SmallWidth);
            }

            using var input = File.OpenRead(source);
#if WINDOWS
            using IRandomAccessStream stream = input.AsRandomAccessStream();
            var decoder = await BitmapDecoder.CreateAsync(stream);
#else
            throw new PlatformNotSupportedException("Product thumbnails need Windows imaging.");
#endif
            cancellation.ThrowIfCancellationRequested();
            // Multiply in ulong so large dimensions cannot overflow. Images over 40 million pixels
            // are rejected before any pixels are decoded.
#if WINDOWS
            if ((ulong)decoder.PixelWidth * decoder.PixelHeight > 40_000_000UL) throw new InvalidDataException();
#endif
            // Decode once at the medium bound and derive the smaller copies from those pixels. For
            // example, a 4000x3000 photo gives min(0.064, 0.0567), which decodes to 227x170.
#if WINDOWS
            var decodeScale = Math.Min(1, Math.Min((double)Edge / decoder.PixelWidth, (double)MaximumHeight / decoder.PixelHeight));
            var width = Math.Max(1, (uint)Math.Round(decoder.PixelWidth * decodeScale));
            var height = Math.Max(1, (uint)Math.Round(decoder.PixelHeight * decodeScale));
            var provider = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, new BitmapTransform
            {
                ScaledWidth = width,
                ScaledHeight = height,
                InterpolationMode = BitmapInterpolationMode.Fant
            }, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
            var pixels = provider.DetachPixelData();
#endif
            cancellation.ThrowIfCancellationRequested();

            async Task<int> WriteVariantAsync(string path, int edge, int maxHeight)
            {
                // This scale is relative to the decoded size, not the source. For a 227x170
                // decode, the small variant uses min(0.564, 0.5) = 0.5, giving width 114. The
                // returned width matches what the encoder writes.
#if WINDOWS
                var scale = Math.Min(1, Math.Min((double)edge / width, (double)maxHeight / height));
                var pngBytes = await EncodeCompactPixels(pixels, width, height, true, edge, maxHeight, 0f, cancellation).ConfigureAwait(false);
#else
                throw new PlatformNotSupportedException("Product thumbnails need Windows imaging.");
#endif
                cancellation.ThrowIfCancellationRequested();
                // Recording the temp path lets the finally block delete a partial file if
                // encoding, writing or cancellation fails. Clearing it after the move keeps the
                // finished file.
                temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
#if WINDOWS
                await File.WriteAllBytesAsync(temporary, pngBytes, cancellation).ConfigureAwait(false);
#endif
                cancellation.ThrowIfCancellationRequested();
                // Write to a unique temp file and then move it over the target, so readers never
                // see a half-written PNG.
                File.Move(temporary, path, true);
                temporary = null;
#if WINDOWS
                return (int)Math.Max(1, (uint)Math.Round(width * scale));
#endif
            }

            var mediumWidth = await WriteVariantAsync(resultPath, Edge, MaximumHeight).ConfigureAwait(false);
            var smallWidth = await WriteVariantAsync(smallPath, SmallEdge, SmallMaximumHeight).ConfigureAwait(false);
#if WINDOWS
            var previewBytes = await EncodeCompactPixels(pixels, width, height, false, PreviewEdge, PreviewEdge, 0.15f, cancellation).ConfigureAwait(false);
#endif
            cancellation.ThrowIfCancellationRequested();
#if WINDOWS
            var preview = "data:image/jpeg;base64," + Convert.ToBase64String(previewBytes);
#endif
            // The inline preview is capped at 4096 characters. A larger result counts as an
            // unreadable image and no metadata is saved.
#if WINDOWS
            if (preview.Length > MaximumPreviewCharacters) throw new InvalidDataException();
#endif
            // Metadata is written last. Its presence, together with both files, is what marks the
            // cache entry complete.
#if WINDOWS
            await SavePreviewAsync(previewPath, new CompactMetadata(preview, mediumWidth, smallWidth), cancellation).ConfigureAwait(false);
#endif
            UiDiagnostics.Record("Compact product thumbnails prepared", durationMs: System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds);
#if WINDOWS
            return new CompactProductThumbnail(resultPath, smallPath, preview, mediumWidth, smallWidth);
#endif
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error) when (error is ArgumentException or FormatException or IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException or COMException or Exception) { throw new InvalidDataException("Unreadable product image", error); }
        finally
        {
            if (temporary is not null) { try { File.Delete(temporary); } catch { } }
            // The decrement and the release pair with the wait and increment at entry on every
            // path, including early throws.
            Interlocked.Decrement(ref activeDecoders); decoders.Release();
        }
    }

    private static async Task<byte[]> EncodeCompactPixels(byte[] pixels, uint width, uint height, bool usePng, int edge, int maxHeight, float quality, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        using var memory = new MemoryStream();
#if WINDOWS
        using var output = memory.AsRandomAccessStream();
        var properties = new BitmapPropertySet();
#endif
        // JPEG quality applies only to the preview. PNG copies are written without it.
#if WINDOWS
        if (!usePng) properties.Add("ImageQuality", new BitmapTypedValue(quality, Windows.Foundation.PropertyType.Single));
        var encoder = await BitmapEncoder.CreateAsync(usePng ? BitmapEncoder.PngEncoderId : BitmapEncoder.JpegEncoderId, output, properties);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, usePng ? BitmapAlphaMode.Straight : BitmapAlphaMode.Ignore, width, height, 96, 96, pixels);
#endif
        // The encoder scales only when the pixels exceed the requested bounds. Smaller images are
        // encoded at their decoded size and never upscaled.
        if (width > edge || height > maxHeight)
        {
            var scale = Math.Min(1, Math.Min((double)edge / width, (double)maxHeight / height));
#if WINDOWS
            encoder.BitmapTransform.ScaledWidth = Math.Max(1, (uint)Math.Round(width * scale));
            encoder.BitmapTransform.ScaledHeight = Math.Max(1, (uint)Math.Round(height * scale));
            encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
#endif
        }
#if WINDOWS
        await encoder.FlushAsync();
#endif
        cancellation.ThrowIfCancellationRequested();
        return memory.ToArray();
    }

    private static async Task<CompactMetadata?> ReadPreviewAsync(string path, CancellationToken cancellation)
    {
        try
        {
            var json = await Task.Run(() => SafeCacheFile.ReadTextIfSafe(path, 65_536), cancellation).ConfigureAwait(false);
            return json is null ? null : JsonSerializer.Deserialize<CompactMetadata>(json);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error) when (error is ArgumentException or FormatException or IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException or Exception) { return null; }
    }

    private static async Task SavePreviewAsync(string path, CompactMetadata metadata, CancellationToken cancellation)
    {
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var json = JsonSerializer.Serialize(metadata, metadataJson);
            await File.WriteAllTextAsync(temporary, json, new UTF8Encoding(false), cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            File.Move(temporary, path, true);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) { }
        finally { try { File.Delete(temporary); } catch { } }
    }

    internal static long RequestCount => Interlocked.Read(ref requests);
    internal static int PendingCount { get { lock (gate) return pending.Count + compactPending.Count; } }
    private static int activeDecoders;
    internal static int ActiveDecoders => Volatile.Read(ref activeDecoders);
    private static int created;
    /// <summary>
    /// The folder name carries a version, so a change in the stored format can move to a fresh
    /// folder.
    /// </summary>
    internal static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OblaRo", "Cache", "ProductThumbnails-v1");

    internal static async Task<ProductThumbnailLease?> GetPinnedAsync(string source, CancellationToken cancellation = default)
    {
        // Pinning can fail if the files vanish after lookup, for example through pruning. One more
        // lookup recreates them. A second failure returns null.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            cancellation.ThrowIfCancellationRequested();
            var metadata = await GetCompactAsync(source, cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            if (metadata is null) return null;
            var lease = pins.TryAcquire(metadata.Path, metadata.Preview, metadata.SmallPath, metadata.Width, metadata.SmallWidth);
            if (lease is not null) return lease;
        }
        return null;
    }

    internal static async Task<string?> GetAsync(string source, CancellationToken cancellation = default, bool hero = false)
    {
        if (AppAppearance.IsSuperLite || string.IsNullOrWhiteSpace(source)) return null;
        Interlocked.Increment(ref requests);
        // Hero and tile requests for the same photo produce different sizes, so they are shared
        // separately.
        var requestKey = $"{source}|{(hero ? "hero" : "tile")}";
        Request request;
        lock (gate)
        {
            if (!pending.TryGetValue(requestKey, out request))
            {
                // Large detached work is a second safety boundary: skip a
                // request rather than allowing a mouse hover storm to consume
                // every thread-pool worker and make custom-sale typing froze.
                if (pending.Count + compactPending.Count >= SmallEdge) return null;
                request = new Request();
                pending[requestKey] = request;
                var work = request;
                request.Work = Task.Run(() => CreateRequestedAsync(source, work.Lifetime.Token, hero));
                request.Work.ContinueWith(_ =>
                {
                    lock (gate)
                    {
                        if (pending.TryGetValue(requestKey, out var current) && ReferenceEquals(current, work)) pending.Remove(requestKey);
                        work.Lifetime.Dispose();
                    }
                }, TaskScheduler.Default);
            }
            request.Readers++;
        }
        try { return await request.Work!.WaitAsync(cancellation); }
        finally
        {
            lock (gate)
            {
                if (--request.Readers == 0 && !request.Work!.IsCompleted)
                {
                    if (pending.TryGetValue(requestKey, out var current) && ReferenceEquals(current, request)) pending.Remove(requestKey);
                    request.Lifetime.Cancel();
                }
            }
        }
    }

    private static async Task<string?> CreateRequestedAsync(string source, CancellationToken cancellation, bool hero)
    {
        // Only a hero image waits for the bounded installer manifest.
        if (hero)
        {
            string? original = null;
            // Manifest resolution hashes whole files, so only one runs at a time across all hero
            // requests.
            await manifestReads.WaitAsync(cancellation);
            try { original = ResolveInstallerOriginal(source); }
            finally { manifestReads.Release(); }
            if (original is not null)
            { var result = await CreateAsync(original, cancellation, 960, 640); if (result is not null) return result; }
        }
        return await CreateAsync(source, cancellation, hero ? 960 : Edge, hero ? 640 : MaximumHeight);
    }

    private static string? ResolveInstallerOriginal(string source)
    {
        try
        {
            if (!OblaRo.Core.LocalProductPhotoFile.IsLocal(source)) return null;
            var folder = Path.GetDirectoryName(Path.GetFullPath(source))!;
            var manifest = Path.Combine(folder, "photos-manifest.json");
            if (!File.Exists(manifest) || !OblaRo.Core.LocalProductPhotoFile.IsLocal(manifest) || new FileInfo(manifest).Length is <= 0 or > 8 * 1024 * 1024) return null;
            using var stream = File.OpenRead(manifest);
            using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 8 });
            // Only version 1 manifests are understood. A missing property or a wrong type throws
            // and ends in null.
            if (document.RootElement.GetProperty("Version").GetInt32() != 1) return null;
            foreach (var image in document.RootElement.GetProperty("Images").EnumerateArray())
            {
                if (!string.Equals(image.GetProperty("PresentationFile").GetString(), Path.GetFileName(source), StringComparison.OrdinalIgnoreCase)) continue;
                var original = image.GetProperty("OriginalFile").GetString();
                // The original must be a single plain file name directly under "Originals/". Ten
                // is the length of that prefix, so original[10..] is the file name part.
                if (original is null || !original.StartsWith("Originals/", StringComparison.Ordinal)
                    || original.Length <= 10 || Path.GetFileName(original[10..]) != original[10..]
                    || original[10..].IndexOfAny(['/', '\\', ':']) >= 0 || original[10..] is "." or "..") return null;
                var resolved = Path.GetFullPath(Path.Combine(folder, original.Replace('/', Path.DirectorySeparatorChar)));
                // The resolved path must stay inside the Originals folder. The trailing separator
                // stops a sibling folder whose name merely starts with "Originals" from matching.
                if (!resolved.StartsWith(Path.Combine(folder, "Originals") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    || !File.Exists(resolved) || !OblaRo.Core.LocalProductPhotoFile.IsLocal(resolved)) return null;
                var originalInfo = new FileInfo(resolved);
                // The size must be within 32 MB and exactly equal the manifest's byte count before
                // any hashing is spent.
                if (originalInfo.Length is <= 0 or > 32L * 1024 * 1024 || originalInfo.Length != image.GetProperty("OriginalBytes").GetInt64()) return null;
                if (image.TryGetProperty("OriginalWidth", out var width) && image.TryGetProperty("OriginalHeight", out var height)
                    && (long)width.GetInt32() * height.GetInt32() > 40_000_000) return null;
                using var presentation = File.OpenRead(source);
                // Both the presentation file and the original must match their recorded SHA-256,
                // so an original is used only for the exact photo it was listed with.
                if (!Convert.ToHexString(SHA256.HashData(presentation)).Equals(image.GetProperty("PresentationSha256").GetString(), StringComparison.OrdinalIgnoreCase)) return null;
                using var file = File.OpenRead(resolved);
                return Convert.ToHexString(SHA256.HashData(file)).Equals(image.GetProperty("OriginalSha256").GetString(), StringComparison.OrdinalIgnoreCase) ? resolved : null;
            }
        }
        catch { }
        return null;
    }

    private static async Task<string?> CreateAsync(string source, CancellationToken cancellation, int edge, int maximumHeight)
    {
        await decoders.WaitAsync(cancellation);
        Interlocked.Increment(ref activeDecoders);
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        string? temporary = null;
        try
        {
            cancellation.ThrowIfCancellationRequested();
            if (!OblaRo.Core.LocalProductPhotoFile.IsLocal(source))
            {
                UiDiagnostics.Record("Product image unavailable locally");
                return null;
            }
            var file = new FileInfo(source);
            if (!file.Exists || file.Length <= 0 || file.Length > 32L * 1024 * 1024)
            {
                UiDiagnostics.Record("Product image missing or oversized");
                return null;
            }
            // This key format differs from the compact one, so full-size and compact entries never
            // share a file name in the same folder.
            var key = $"{file.FullName.ToUpperInvariant()}|{file.Length}|{file.LastWriteTimeUtc.Ticks}|{edge}x{maximumHeight}";
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
            Directory.CreateDirectory(Folder);
            var result = Path.Combine(Folder, hash + ".png");
            if (File.Exists(result))
            {
                // A hit refreshes the last write time at most once an hour, which keeps repeated
                // hits from writing to disk each time.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(result) > TimeSpan.FromHours(1)) File.SetLastWriteTimeUtc(result, DateTime.UtcNow);
                return result;
            }
            using var input = File.OpenRead(source);
#if WINDOWS
            using IRandomAccessStream stream = input.AsRandomAccessStream();
            var decoder = await BitmapDecoder.CreateAsync(stream);
#endif
            cancellation.ThrowIfCancellationRequested();
#if WINDOWS
            if ((ulong)decoder.PixelWidth * decoder.PixelHeight > 40_000_000UL)
            {
                UiDiagnostics.Record("Product image resolution too large");
                return null;
            }
#endif
            // The scale is capped at 1, so small photos are never enlarged. For example, 3000x2000
            // with a 960x640 bound gives min(0.32, 0.32) = 0.32, which is 960x640.
#if WINDOWS
            var scale = Math.Min(1, Math.Min((double)edge / decoder.PixelWidth, (double)maximumHeight / decoder.PixelHeight));
            var width = Math.Max(1, (uint)Math.Round(decoder.PixelWidth * scale));
            var height = Math.Max(1, (uint)Math.Round(decoder.PixelHeight * scale));
            var provider = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
                new BitmapTransform { ScaledWidth = width, ScaledHeight = height, InterpolationMode = BitmapInterpolationMode.Fant },
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
#endif
            cancellation.ThrowIfCancellationRequested();
            temporary = Path.Combine(Folder, hash + "." + Guid.NewGuid().ToString("N") + ".tmp");
#if WINDOWS
            using (var output = File.Create(temporary))
            using (IRandomAccessStream outputStream = output.AsRandomAccessStream())
            {
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, outputStream);
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, width, height, 96, 96, provider.DetachPixelData());
                await encoder.FlushAsync();
            }
#endif
            File.Move(temporary, result, true);
            temporary = null;
            UiDiagnostics.Record("Product thumbnail prepared", durationMs: System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            // Pruning runs on the 1st, 17th, 33rd and later created files, not on every write.
            if (Interlocked.Increment(ref created) % 16 == 1) Prune();
            return result;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception error) { UiDiagnostics.Record("Product image unavailable", error: error); return null; }
        finally
        {
            if (temporary is not null) { try { File.Delete(temporary); } catch { } }
            Interlocked.Decrement(ref activeDecoders);
            decoders.Release();
        }
    }

    private static void Prune() => pins.Prune(Folder, Edge, 64 * 1024 * 1024);
}
