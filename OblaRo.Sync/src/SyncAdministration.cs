/*
 * Keeps an in-memory view of sync clients, open socket connections and recent events for
 * administration, and persists it to a JSON file. Connections are opened, updated and closed by
 * id, and an update carrying a 64-hex-digit client id and a positive station also upserts that
 * client. Record upserts clients from status reports and falls back to a per-address legacy id.
 * Events are capped at 500 and clients at 250. One lock guards all mutable state: Snapshot copies
 * it, Save writes that copy, and Load restores clients, events and stations at startup.
 */
using System.Net;
using System.Text.Json;
using static System.Uri;

namespace OblaRo.Sync;

public sealed record SyncAdminSnapshot(
    DateTimeOffset UpdatedAt,
    long ServerSequence,
    IReadOnlyList<SyncConnectedClient> Clients,
    IReadOnlyList<SyncAdminEvent> Events)
{
    public IReadOnlyList<int> ConfiguredStations { get; init; } = [];
    public IReadOnlyList<SyncActiveConnection> ActiveConnections { get; init; } = [];
    public int PeakConnections { get; init; }
}

public sealed record SyncActiveConnection(
    Guid Id,
    string Address,
    string Channel,
    DateTimeOffset ConnectedAt,
    string ClientId = "",
    int Station = 0,
    string State = "Connecting",
    Guid? Operation = null);

public sealed class SyncAdministration
{
    /// <summary>
    /// Guards every mutable field below; each public method that reads or writes them takes it.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Keys are either a 64-hex-digit client id or "legacy-" followed by the caller's IP address.
    /// </summary>
    private readonly Dictionary<string, SyncConnectedClient> clients = new(StringComparer.Ordinal);
    /// <summary>
    /// Oldest event first. It is trimmed to 500 after each enqueue, and Snapshot reverses it so
    /// readers get the newest first.
    /// </summary>
    private readonly Queue<SyncAdminEvent> events = new();
    private readonly Dictionary<Guid, SyncActiveConnection> active = new();
    /// <summary>
    /// Highest number of simultaneously open connections seen; nothing lowers it.
    /// </summary>
    private int peak;
    private int[] stations = [];
    public SyncAdministration(string directory)
    {
        Directory = directory;
    }

    private string Directory { get; set; }

    public string PathName => Path.Combine(Directory, "ssocket-clients.json");

    public void ConfigureStations(IEnumerable<int> configured)
    {
        // Duplicates collapse and the result is sorted, so {3, 1, 3} becomes [1, 3].
        lock (gate) stations = configured.Distinct().Order().ToArray();
    }

    public Guid OpenConnection(string address, string channel)
    {
        lock (gate)
        {
            var id = Guid.NewGuid();
            active[id] = new SyncActiveConnection(
                id,
                address,
                channel,
                DateTimeOffset.UtcNow);
            // The count is taken after insertion, so the first open connection gives a peak of 1.
            peak = Math.Max(peak, active.Count);
            return id;
        }
    }

    public void UpdateConnection(
        Guid id,
        string clientId,
        int station,
        string state,
        Guid? operation = null)
    {
        lock (gate)
        {
            // Unknown or already closed ids are ignored, and no event is logged.
            if (!active.TryGetValue(id, out var row))
                return;
            active[id] = row with
            {
                ClientId = clientId,
                Station = station,
                State = state,
                Operation = operation
            };
            // Only a well-formed id with a station touches the client table. IsHexDigit comes from
            // System.Uri and accepts either letter case.
            if (clientId.Length == 64 && clientId.All(IsHexDigit) && station > 0)
            {
                var previous = clients.GetValueOrDefault(clientId);
                // `row` still holds the pre-update values, so Connections grows only when this
                // connection is identified for the first time. Later state changes on the same
                // connection leave the count alone.
                clients[clientId] = new SyncConnectedClient(
                    clientId,
                    previous?.Computer ?? $"Station {station:00}",
                    row.Address,
                    station,
                    state,
                    previous?.AppliedSequence ?? 0,
                    previous?.QueueId ?? 0,
                    previous?.Table ?? "",
                    previous?.Field ?? "",
                    row.Channel,
                    previous?.Completed ?? 0,
                    previous?.Total ?? 0,
                    DateTimeOffset.UtcNow,
                    (previous?.Connections ?? 0) + (row.ClientId == "" ? 1 : 0),
                    false);
            }

            // Falls back to a zero-padded station label such as "Station 07", and to "Unidentified
            // client" when the station is 0 or negative.
            var name = clients.GetValueOrDefault(clientId)?.Computer
                ?? (station > 0 ? $"Station {station:00}" : "Unidentified client");
            // Every accepted update logs an event with queue id 0 and an empty table and field.
            // The message is the channel, followed by the operation id when one is given.
            events.Enqueue(new SyncAdminEvent(
                DateTimeOffset.UtcNow,
                name,
                row.Address,
                station,
                state,
                0,
                "",
                "",
                $"{row.Channel}{(operation is { } operationId ? " · " + operationId : "")}"));
            while (events.Count > 500) events.Dequeue();
        }
    }

    public void CloseConnection(Guid id)
    {
        // Closing leaves the peak and the client table untouched.
        lock (gate) active.Remove(id);
    }

    public SyncAdminSnapshot Snapshot(long sequence)
    {
        lock (gate)
        {
            // Arrays are built inside the lock. Clients are ordered by most recent contact, events
            // newest first, and connections oldest first.
            return new SyncAdminSnapshot(
                DateTimeOffset.UtcNow,
                sequence,
                clients.Values.OrderByDescending(x => x.LastContact).ToArray(),
                events.Reverse().ToArray())
            {
                ConfiguredStations = stations,
                ActiveConnections = active.Values.OrderBy(
                    x => x.ConnectedAt).ToArray(),
                PeakConnections = peak
            };
        }
    }

    public void Record(IPAddress address, SyncClientReport? report)
    {
        var ip = address.ToString();
        var id = report?.ClientId;
        if (id is null || id.Length != 64 || !id.All(IsHexDigit))
        {
            report = null;
            id = "legacy-" + ip;
        }

        var now = DateTimeOffset.UtcNow;
        lock (gate)
        {
            clients.TryGetValue(id!, out var previous);
            // Text is stripped of control characters and truncated, counts are floored at 0, and
            // the station is clamped to 0..999999. The last argument marks a client that sent no
            // usable report.
            var current = new SyncConnectedClient(
                id!,
                Bounded(report?.Computer ?? "Client without status report", 80),
                ip,
                Math.Clamp(report?.Station ?? 0, 0, 999999),
                Bounded(report?.State ?? "Request received", 60),
                Math.Max(0, report?.AppliedSequence ?? 0),
                Math.Max(0, report?.QueueId ?? 0),
                Bounded(report?.Table, 64),
                Bounded(report?.Field, 64),
                Bounded(report?.Message ?? "Sequence requested; no applied XML status was received from this connection.", 600),
                Math.Max(0, report?.Completed ?? 0),
                Math.Max(0, report?.Total ?? 0),
                now,
                (previous?.Connections ?? 0) + 1,
                report is null);
            clients[id!] = current;
            // Repeated identical reports only refresh the client row. An event is logged on first
            // sight, or when the state, message, table, field or queue id changes.
            if (previous is null || previous.State != current.State
                || previous.Message != current.Message
                || previous.Table != current.Table
                || previous.Field != current.Field
                || previous.QueueId != current.QueueId)
            {
                events.Enqueue(new SyncAdminEvent(
                    now, current.Computer, ip, current.Station, current.State,
                    current.QueueId, current.Table, current.Field, current.Message));
                while (events.Count > 500) events.Dequeue();
            }
            // Each call adds at most one client, so evicting the single least recently contacted
            // client keeps the table at 250.
            if (clients.Count > 250)
                clients.Remove(clients.Values.OrderBy(
                    static x => x.LastContact).First().ClientId);
        }
    }

    /// <summary>
    /// Restores the clients, events and configured stations of the last saved snapshot; open
    /// connections and the peak belong to the previous process and start empty. A missing or
    /// unreadable file leaves the state empty.
    /// </summary>
    public void Load()
    {
        SyncAdminSnapshot? saved;
        try { saved = File.Exists(PathName) ? JsonSerializer.Deserialize<SyncAdminSnapshot>(File.ReadAllText(PathName)) : null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return; }
        if (saved is null) return;
        lock (gate)
        {
            foreach (var client in (saved.Clients ?? []).Take(250)) clients[client.ClientId] = client;
            // Saved events are newest first, so Take keeps the newest 500 and Reverse restores the
            // queue's oldest-first order.
            foreach (var item in (saved.Events ?? []).Take(500).Reverse()) events.Enqueue(item);
            stations = (saved.ConfiguredStations ?? []).Distinct().Order().ToArray();
        }
    }

    public void Save(long sequence)
    {
        // The snapshot is copied under the lock, while serialization and writing happen outside
        // it.
        SyncBootstrap.AtomicText(
            PathName,
            JsonSerializer.Serialize(Snapshot(sequence)),
            false);
    }

    /// <summary>
    /// Null becomes empty. Control characters are removed before the limit applies, so "a\nb" with
    /// limit 2 gives "ab".
    /// </summary>
    internal static string Bounded(string? text, int limit)
        => new((text ?? "").Where(c => !char.IsControl(c)).Take(limit).ToArray());
}
