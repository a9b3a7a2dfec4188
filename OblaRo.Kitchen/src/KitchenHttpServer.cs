/*
 * Serves a signed JSON kitchen API over HttpListener. A background loop accepts each request,
 * waits for one of eight slots, then hands it to a handler. The handler checks the method and
 * media type, reads a bounded body, and unseals it with the shared key bound to "POST " plus the
 * path. It records the nonce with the store before dispatching by path. Every reply, including
 * errors, is sealed to that path and nonce, and Dispose hands teardown to a cleanup task that
 * zeroes the key last.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OblaRo.Kitchen;

public sealed class KitchenHttpServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly KitchenStore store;
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Caps concurrent handlers at eight; the loop takes a slot before starting each handler, and
    /// the handler's finally block returns it.
    /// </summary>
    private readonly SemaphoreSlim capacity = new(8);
    /// <summary>
    /// Holds handler tasks so cleanup can await them; the loop and cleanup use it from different
    /// threads, so every access locks the list itself.
    /// </summary>
    private readonly List<Task> requests = new();
    /// <summary>
    /// The same key bytes unseal requests and seal responses.
    /// </summary>
    private readonly byte[] key;
    private Task? loop;
    /// <summary>
    /// Starts at 0; Dispose swaps it to 1 atomically, so a second call returns at once.
    /// </summary>
    private int disposed;

    public KitchenHttpServer(KitchenStore store, string prefix, string sharedKey)
    {
        this.store = store;
        Prefix = KitchenHttpClient.NormalizeEndpoint(prefix).AbsoluteUri;
        key = KitchenWire.ReadKey(sharedKey);
        listener.Prefixes.Add(Prefix);
        // Write failures to a client that has gone away do not surface as exceptions from the
        // response.
        listener.IgnoreWriteExceptions = true;
    }

    public string Prefix { get; }
    /// <summary>
    /// False before Start and once the accept loop has ended, even if the listener is still open.
    /// </summary>
    public bool IsRunning => listener.IsListening && loop is { IsCompleted: false };
    public string? LastError { get; private set; }

    public void Start()
    {
        // The loop stays non-null after it ends, so Start can succeed only once per instance.
        if (loop is not null) throw new InvalidOperationException("The kitchen endpoint has already started.");
        listener.Start();
        loop = RunAsync();
    }

    private async Task RunAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException or OperationCanceledException) { break; }
            // The context is accepted before a slot is taken; a cancelled wait ends the loop
            // without starting a handler for it.
            try { await capacity.WaitAsync(stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            // HandleAsync runs synchronously until its first await, then the loop goes back to
            // accepting.
            Task current = HandleAsync(context);
            lock (requests)
            {
                // Pruning on each add keeps the list to running handlers plus the new one.
                requests.RemoveAll(task => task.IsCompleted);
                requests.Add(current);
            }
        }
    }

    private async Task<string?> ReadBodyAsync(HttpListenerRequest request, CancellationToken cancellation)
    {
        // ContentLength64 is -1 when no length is sent, so such bodies pass here and are bounded
        // by the read loop instead.
        if (request.ContentLength64 > KitchenWire.MaximumWireBytes)
            throw new InvalidDataException("The kitchen message is too large.");
        await using Stream source = request.InputStream;
        // The extra byte exposes an oversized body: with a limit of N, a body of exactly N bytes
        // ends on a zero read, while a body of N+1 bytes makes total exceed N and throws.
        byte[] bytes = new byte[KitchenWire.MaximumWireBytes + 1];
        int total = 0;
        while (true)
        {
            int read = await source.ReadAsync(bytes.AsMemory(total, bytes.Length - total), cancellation).ConfigureAwait(false);
            if (read == 0) break;
            total += read;
            if (total > KitchenWire.MaximumWireBytes) throw new InvalidDataException("The kitchen message is too large.");
        }
        return total == 0 ? null : Encoding.UTF8.GetString(bytes, 0, total);
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        // Declared outside the try so error replies are sealed with whatever path and nonce were
        // known at the failure; both stay empty if it came earlier.
        string path = "";
        string nonce = "";
        try
        {
            // The client's content type carries a charset parameter, so only the media type is compared.
            if (context.Request.HttpMethod != HttpMethod.Post.Method || context.Request.ContentType?.Split(';')[0].Trim() != "application/json")
                throw new ArgumentException("Invalid kitchen request.");
            path = context.Request.Url?.AbsolutePath ?? "";
            string encoded = await ReadBodyAsync(context.Request, stop.Token).ConfigureAwait(false)
                ?? throw new CryptographicException("Missing kitchen authentication envelope.");
            // The request envelope is bound to the path, so a body sealed for one endpoint cannot be
            // replayed against another; its nonce is accepted once, so it cannot be replayed at all.
            var (body, sealedNonce, sealedAt) = KitchenWire.Unprotect<JsonElement>(encoded, key, "POST " + path);
            nonce = sealedNonce;
            // The nonce is spent before dispatch, so a request that later fails cannot be retried
            // with it.
            if (!store.AcceptNonce(nonce, sealedAt)) throw new CryptographicException("The kitchen message was already used.");
            object value = path == KitchenSecurity.SubmissionsPath
                ? store.Submit(Decode<KitchenSubmission>(body))
                : path == KitchenSecurity.TicketsPath
                    ? store.ListTickets(Decode<KitchenTicketQuery>(body).IncludeDelivered)
                    : path == KitchenSecurity.ApplyPath
                        ? store.Apply(Decode<KitchenAction>(body))
                        : path == KitchenSecurity.HistoryPath
                            ? History(Decode<KitchenHistoryQuery>(body))
                            : path == KitchenSecurity.HealthPath
                                ? new KitchenHealth(store.StoreId, 1)
                                : throw new KeyNotFoundException("Unknown kitchen endpoint.");
            // A failure here falls to the catches below: CryptographicException becomes 403 with a
            // fixed message, InvalidDataException 413, ArgumentException and its subclasses 400,
            // KeyNotFoundException 404, and InvalidOperationException 409.
            await WriteAsync(context, 200, value, path, nonce, stop.Token).ConfigureAwait(false);
        }
        catch (CryptographicException) { await TryErrorAsync(context, 403, "Invalid kitchen authentication.", path, nonce).ConfigureAwait(false); }
        catch (InvalidDataException error) { await TryErrorAsync(context, 413, error.Message, path, nonce).ConfigureAwait(false); }
        catch (ArgumentException error) { await TryErrorAsync(context, 400, error.Message, path, nonce).ConfigureAwait(false); }
        catch (KeyNotFoundException error) { await TryErrorAsync(context, 404, error.Message, path, nonce).ConfigureAwait(false); }
        catch (InvalidOperationException error) { await TryErrorAsync(context, 409, error.Message, path, nonce).ConfigureAwait(false); }
        catch (Exception error)
        {
            // Only unexpected failures are recorded, and the client sees a fixed message instead
            // of the exception text.
            LastError = error.Message;
            await TryErrorAsync(context, 500, "The kitchen service could not complete the request.", path, nonce).ConfigureAwait(false);
        }
        finally
        {
            // Returns the slot RunAsync took before starting this handler, on every outcome.
            capacity.Release();
            context.Response.Close();
        }
    }

    private object History(KitchenHistoryQuery query) => store.ReadHistory(query.TicketId, query.Maximum);

    /// <summary>
    /// A JSON null decodes to null and is reported as an empty message.
    /// </summary>
    private static T Decode<T>(JsonElement value) =>
        JsonSerializer.Deserialize<T>(value, KitchenJson.Options) ?? throw new InvalidDataException("The kitchen message is empty.");

    /// <summary>
    /// Best effort: transport and cancellation failures while writing are swallowed so nothing
    /// escapes the handler's catch blocks.
    /// </summary>
    private async Task TryErrorAsync(HttpListenerContext context, int code, string message,
        string path, string nonce)
    { try { await WriteAsync(context, code, new KitchenError(message), path, nonce, stop.Token)
            .ConfigureAwait(false); }
      catch (Exception error) when (error is IOException or HttpListenerException or OperationCanceledException or ObjectDisposedException) { } }

    private async Task WriteAsync(HttpListenerContext context, int code, object value, string path, string nonce,
        CancellationToken cancellation)
    {
        // Binding the reply to the request path and nonce keeps it from passing as the answer to
        // another request.
        byte[] bytes = Encoding.UTF8.GetBytes(KitchenWire.Protect(value, key, "RESPONSE " + path + " " + nonce));
        context.Response.StatusCode = code;
        context.Response.ContentType = "application/json";
        // Setting the length before writing sends the body with a fixed length.
        context.Response.ContentLength64 = bytes.Length;
        context.Response.Headers["Cache-Control"] = "no-store";
        await context.Response.OutputStream.WriteAsync(bytes, cancellation).ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stop.Cancel();
        listener.Close();
        // Not awaited, so Dispose returns while handlers may still be finishing.
        _ = CleanupAsync();
    }

    private async Task CleanupAsync()
    {
        try
        {
            // Awaiting the loop first means no handler can be added after the snapshot below.
            if (loop != null) await loop.ConfigureAwait(false);
            Task[] snapshot;
            lock (requests) snapshot = requests.ToArray();
            await Task.WhenAll(snapshot).ConfigureAwait(false);
        }
        catch { }
        finally
        {
            // Runs last because every handler needs the key to seal its reply; errors while
            // waiting are ignored so this step is always reached.
            CryptographicOperations.ZeroMemory(key);
            stop.Dispose();
            capacity.Dispose();
        }
    }
}
