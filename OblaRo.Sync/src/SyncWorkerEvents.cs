/*
 * Keeps a per-role JSON history of worker state changes, capped at 500 entries and stored newest
 * first. Record loads the file into memory once, skips an event that repeats the last one on its
 * channel, appends, trims, and rewrites the whole file under a lock. I/O, access and JSON failures
 * are swallowed, so the call simply returns without recording.
 */
using System.Text.Json;

namespace OblaRo.Sync;

/// <summary>Immutable worker state change for the Options history.</summary>
public sealed record SyncWorkerEvent(DateTimeOffset At, string Role, string State, long Sequence, string Message)
{
  public string Channel { get; init; } = "Worker"; }

/// <summary>Bounded event storage. Data and Catalog use separate files so one
/// worker never overwrites the other's recent state.</summary>
public sealed class SyncWorkerEvents(string directory, string role)
{
    private readonly object gate = new();
    private readonly List<SyncWorkerEvent> rows = [];
    private bool loaded;

    public void Record(string state, long sequence, string message, string channel = "Worker")
    {
        lock (gate)
        {
            var path = Path.Combine(directory, role + "-events.json");
            try
            {
                // The file is newest first: Take(499) keeps the newest entries, and Reverse makes
                // the list oldest first so that Add puts the newest at the end.
                if (!loaded) { rows.AddRange(Read(path).Take(499).Reverse()); loaded = true; }
                // Store worker lifecycle transitions, not periodic heartbeats.
                if (rows.LastOrDefault(x => x.Channel == channel) is { } p && p.State == state &&
                    p.Sequence == sequence && p.Message == message) return;
                rows.Add(new SyncWorkerEvent(DateTimeOffset.UtcNow, role, state, sequence, message) { Channel = channel });
                // Trimming from the front drops the oldest entries.
                if (rows.Count > 500) rows.RemoveRange(0, rows.Count - 500);
                // Reversed back to newest first for the file, the order the load step expects.
                SyncBootstrap.AtomicText(path, JsonSerializer.Serialize(rows.AsEnumerable().Reverse()), false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return; }
        }
    }

    public static IReadOnlyList<SyncWorkerEvent> Read(string path)
    {
        try
        {
            // A file of 2 MiB or more reads as empty, so the next Record overwrites it with only
            // new events.
            return File.Exists(path) && new FileInfo(path).Length < 2L * 1024 * 1024
                ? JsonSerializer.Deserialize<SyncWorkerEvent[]>(File.ReadAllText(path)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }
}
