/*
 * Sends a store's kitchen requests as POSTs under /kds/v1/ and checks what comes back. Each public
 * call goes through SendAsync, which seals the request with KitchenWire.Protect, reads a capped
 * response body and opens it with KitchenWire.Unprotect. The response context names both the path
 * and the request's nonce, so a reply must be sealed for that exact request. A non-success status
 * becomes a KitchenRemoteException, marked authenticated only when the error body itself opened
 * under the shared key. Dispose closes the HttpClient and wipes the key bytes.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace OblaRo.Kitchen;

/// <summary>Thrown when a store cannot finish a request with its kitchen.</summary>
public sealed class KitchenRemoteException : IOException
{
    /// <summary>
    /// Authenticated is true only when the error text was decrypted under the shared key, so
    /// callers can tell a message sent by the kitchen from the generic fallback.
    /// </summary>
    public KitchenRemoteException(int statusCode, string message, bool authenticated = false) : base(message)
    {
        StatusCode = statusCode;
        Authenticated = authenticated;
    }
    public int StatusCode { get; }
    public bool Authenticated { get; }
}

/// <summary>Kitchen identity and protocol version reported by the health request.</summary>
public sealed record KitchenHealth(string StoreId, int ProtocolVersion);

public sealed record KitchenTicketQuery(bool IncludeDelivered = false);

/// <summary>
/// Maximum defaults to 200, matching ReadHistoryAsync, and is sent as given with no range check on
/// this side.
/// </summary>
public sealed record KitchenHistoryQuery(string? TicketId = null, int Maximum = 200);

/// <summary>JSON over HTTP wrapped in fresh AES-GCM envelopes under a shared key.</summary>
public sealed class KitchenHttpClient : IDisposable
{
    private readonly HttpClient client;
    private readonly byte[] key;

    public Uri Endpoint { get; }

    /// <summary>
    /// Produces 32 random bytes as a 44-character base64 string, the exact form ReadKey accepts.
    /// </summary>
    public static string CreateSharedKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    public static Uri NormalizeEndpoint(string endpoint)
    {
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") ||
            !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || uri.AbsolutePath != "/")
        {
            throw new ArgumentException("Use a kitchen server address such as http://192.168.1.20:5198/.");
        }
        return uri;
    }

    public KitchenHttpClient(string endpoint, string sharedKey)
    {
        Endpoint = NormalizeEndpoint(endpoint);
        key = KitchenWire.ReadKey(sharedKey);
        // With redirects, cookies and proxies off, each request goes straight to Endpoint, and a
        // redirect status surfaces as a non-success KitchenRemoteException.
        client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false })
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
    }

    public async Task<KitchenChangeResult> SubmitAsync(KitchenSubmission submission, CancellationToken cancellation = default)
    {
        var result = await SendAsync<KitchenSubmission, KitchenChangeResult>("submissions", submission, cancellation).ConfigureAwait(false);
        // The reply is kept only if its ticket id equals KitchenIdentity.TicketId(submission), its
        // store, order, source and route equal the submission's, its revision is positive, and its
        // items contain every submitted line. A revision of 0 or one missing line throws.
        if (result.Ticket is not { } ticket || ticket.TicketId != KitchenIdentity.TicketId(submission) ||
            ticket.StoreId != submission.StoreId || ticket.OrderId != submission.OrderId || ticket.Source != submission.Source ||
            ticket.Route != submission.Route || ticket.Revision <= 0 || ticket.Items is null ||
            submission.Lines.Any(line => !ticket.Items.Any(item => item.Line == line)))
        {
            throw new InvalidDataException("The kitchen acknowledgement does not match the original saved submission.");
        }
        return result;
    }
    public Task<IReadOnlyList<KitchenTicketSnapshot>> ListTicketsAsync(bool includeDelivered = false, CancellationToken cancellation = default) =>
        SendAsync<KitchenTicketQuery, IReadOnlyList<KitchenTicketSnapshot>>("tickets", new KitchenTicketQuery(includeDelivered), cancellation);
    public Task<KitchenChangeResult> ApplyAsync(KitchenAction action, CancellationToken cancellation = default) =>
        SendAsync<KitchenAction, KitchenChangeResult>("actions", action, cancellation);
    public Task<IReadOnlyList<KitchenHistoryEntry>> ReadHistoryAsync(string? ticketId = null, int maximum = 200, CancellationToken cancellation = default) =>
        SendAsync<KitchenHistoryQuery, IReadOnlyList<KitchenHistoryEntry>>("history", new KitchenHistoryQuery(ticketId, maximum), cancellation);
    /// <summary>
    /// Health takes no arguments, so an empty anonymous object is sealed as the body.
    /// </summary>
    public Task<KitchenHealth> GetHealthAsync(CancellationToken cancellation = default) =>
        SendAsync<object, KitchenHealth>("health", new { }, cancellation);

    private async Task<TResponse> SendAsync<TRequest, TResponse>(string action, TRequest value, CancellationToken cancellation)
    {
        var path = "/kds/v1/" + action;
        var payload = KitchenWire.Protect(value, key, "POST " + path);
        // Reads back the nonce that Protect just generated, because the response must be sealed
        // under a context that names it.
        var requestNonce = KitchenJson.Decode<KitchenEnvelope>(payload).Nonce;
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Endpoint, path)) { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
        // Reading headers first leaves the body as a stream, so ReadBoundedAsync can stop at its
        // size cap.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        var body = await KitchenWire.ReadBoundedAsync(stream, cancellation).ConfigureAwait(false);
        var responseContext = "RESPONSE " + path + " " + requestNonce;
        if (!response.IsSuccessStatusCode)
        {
            var message = "The kitchen connection did not accept this request.";
            bool authenticated = false;
            // The error body is tried as a sealed KitchenError. If decoding or decryption throws
            // one of the listed exceptions, the generic message stays and authenticated remains
            // false.
            try
            {
                message = KitchenWire.Unprotect<KitchenError>(body, key, responseContext).Value.Message;
                authenticated = true;
            }
            catch (Exception exception) when (exception is System.Text.Json.JsonException or CryptographicException or FormatException or InvalidDataException) { /* generic status */ }
            throw new KitchenRemoteException((int)response.StatusCode, message, authenticated);
        }
        return KitchenWire.Unprotect<TResponse>(body, key, responseContext).Value;
    }

    public void Dispose()
    {
        client.Dispose();
        // Wipes the key bytes so they do not stay in memory after the client is released.
        CryptographicOperations.ZeroMemory(key);
    }
}
