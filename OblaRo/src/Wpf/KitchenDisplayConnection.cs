/*
 * Validates, saves, reloads and uses a connection to a kitchen display (KDS). Create checks the
 * address, store ID and access key and gives the record a new Id, and SaveAsync stores it as JSON
 * under "kds-" plus that Id. LoadAsync reads the record back from that name and checks it again.
 * DeliverAsync queues submissions in a SQLite outbox for this connection, sends them over HTTP,
 * and reports the first one that was not delivered.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using OblaRo.App;
using OblaRo.Kitchen;

namespace OblaRo.Wpf;

internal sealed record KitchenDisplayConnection(
    string Id, string Endpoint, string StoreId, string AccessKey)
{
    public static KitchenDisplayConnection Create(string endpoint, string storeId, string key)
    {
        // The address must be an absolute http or https URI with no user info, query or fragment.
        if (!Uri.TryCreate(endpoint.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
            throw new ArgumentException("Enter the KDS address, for example http://192.168.1.20:5198/.");
        storeId = storeId.Trim();
        if (storeId.Length is < 1 or > 100 || storeId.Any(char.IsControl))
            throw new ArgumentException("Enter the Store ID displayed in KDS settings.");
        try
        {
            // Text that is not Base64 throws FormatException, which becomes the "paste the key"
            // message; valid Base64 must decode to exactly 32 bytes.
            if (Convert.FromBase64String(key.Trim()).Length != 32)
                throw new ArgumentException("The KDS access key must contain 32 bytes.");
        }
        catch (FormatException)
        {
            throw new ArgumentException("Paste the access key from KDS settings.");
        }
        return new(
            Guid.NewGuid().ToString("N"),
            uri.AbsoluteUri.TrimEnd('/') + "/",
            storeId,
            key.Trim());
    }

    public Task SaveAsync() => WindowsCredentialFile.WriteAsync(
        "kds-" + Id, JsonSerializer.Serialize(this));

    public static async Task<KitchenDisplayConnection> LoadAsync(string id)
    {
        if (!Guid.TryParseExact(id, "N", out _))
            throw new InvalidDataException("The saved KDS destination identity is invalid.");
        var json = await WindowsCredentialFile.ReadAsync("kds-" + id);
        var connection = json is null
            ? null
            : JsonSerializer.Deserialize<KitchenDisplayConnection>(json);
        // A record whose Id differs from the requested one is rejected.
        if (connection is null || connection.Id != id)
            throw new InvalidDataException(
                "The original KDS connection is unavailable for this Windows account.");
        // Create runs only to check the loaded fields again, and its new record is discarded.
        Create(connection.Endpoint, connection.StoreId, connection.AccessKey);
        return connection;
    }

    /// <summary>
    /// Queues the submissions in this display's outbox in the folder and sends what is due; null
    /// once every one is delivered, else the status that holds the rest (Review before Pending).
    /// </summary>
    public async Task<KitchenDeliveryStatus?> DeliverAsync(
        string folder, IReadOnlyList<KitchenSubmission> submissions, CancellationToken cancellation)
    {
        var outbox = new KitchenStore(Path.Combine(folder, "kds-" + Id + ".sqlite"), StoreId);
        foreach (var submission in submissions) outbox.Enqueue(Endpoint, submission);
        using (var client = new KitchenHttpClient(Endpoint, AccessKey))
            await outbox.PumpAsync(client, cancellation).ConfigureAwait(false);
        var ids = submissions.Select(x => x.SubmissionId).ToHashSet();
        var status = outbox.ReadDeliveryStatus().Where(x => ids.Contains(x.SubmissionId)).ToArray();
        // Success needs a Delivered row for every submitted id. An empty list also returns null.
        if (status.Length == ids.Count && status.All(x => x.Outcome == "Delivered")) return null;
        // Review comes first, then any other undelivered row, else a Pending status for the first
        // id that has no row.
        return status.FirstOrDefault(x => x.Outcome == "Review")
            ?? status.FirstOrDefault(x => x.Outcome != "Delivered")
            ?? new(ids.First(id => status.All(x => x.SubmissionId != id)), "Pending", 0, null);
    }
}
