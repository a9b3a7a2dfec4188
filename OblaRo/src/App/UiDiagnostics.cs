/*
 * Collects UI diagnostic events, keeps the latest in memory and appends every event as a JSON line
 * to a rotating log on disk. Record, WindowsFailure and the resource sampler all go through Add,
 * which keeps the last 64 non-resource events in a locked queue and pushes each event into a
 * bounded channel that only WriteLoop drains. Start must run once to launch the writer, the
 * Windows failure import (not in preview) and a five-second sampler that measures CPU, memory and
 * UI-thread delay through the supplied dispatch callback. Stop cancels the sampler and completes
 * the channel so the writer ends after draining.
 */
using OblaRo.Core;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Channels;

namespace OblaRo.App;

internal static class UiDiagnostics
{
    internal sealed record Event(
        DateTimeOffset At,
        string Kind,
        int? Page = null,
        double? DurationMs = null,
        Resources? Resources = null,
        string? ErrorType = null,
        string? HResult = null);
    internal sealed record Resources(
        double CpuPercent,
        double WorkingMB,
        double PrivateMB,
        double ManagedMB,
        int Handles,
        int Threads,
        double UiDelayMs);

    private static readonly object gate = new();
    private static readonly Queue<Event> recent = new();
    /// <summary>
    /// DropOldest means TryWrite does not fail while the channel is open; under a backlog of 128
    /// unwritten events the oldest are discarded instead. SingleReader matches WriteLoop being the
    /// only consumer.
    /// </summary>
    private static readonly Channel<Event> pending = Channel.CreateBounded<Event>(new BoundedChannelOptions(128)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true
    });
    private static readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Set to 1 by Interlocked.Exchange so only the first Start call does any work.
    /// </summary>
    private static int started;
    private static Resources? latest;
    /// <summary>
    /// Preview runs write into a Previews subfolder so their logs stay apart from normal runs.
    /// </summary>
    internal static string Folder => IsPreview ? Path.Combine(PaidSaleDiagnostics.Folder, "Previews") : PaidSaleDiagnostics.Folder;
    internal static string DiagnosticFolder(string localData, bool preview)
        => preview ? Path.Combine(localData, "OblaRo", "Diagnostics", "Previews") : Path.Combine(localData, "OblaRo", "Diagnostics");
    private static string EventFile => Path.Combine(Folder, "events.jsonl");
    internal static Resources? Latest => Volatile.Read(ref latest);
    internal static Event[] Recent()
    {
        lock (gate) return recent.ToArray();
    }
    /// <summary>
    /// Expects lines shaped like WriteLoop's output, with the event under an Entry property. It
    /// skips non-object lines, lines without Entry, blank kinds, a default timestamp, Resources
    /// samples and malformed JSON, and keeps only the last 64, matching the in-memory queue.
    /// </summary>
    internal static Event[] ReadEvents(TextReader reader)
    {
        var entries = new Queue<Event>();
        while (reader.ReadLine() is { } line)
        {
            try
            {
                using var document = JsonDocument.Parse(line);
                if (document.RootElement.ValueKind != JsonValueKind.Object
                    || !document.RootElement.TryGetProperty("Entry", out var entry)) continue;
                var record = JsonSerializer.Deserialize<Event>(entry);
                if (record is null || string.IsNullOrWhiteSpace(record.Kind)
                    || record.At == default || record.Kind == "Resources") continue;
                entries.Enqueue(record);
                while (entries.Count > 64) entries.Dequeue();
            }
            catch (JsonException) { }
        }
        return entries.ToArray();
    }
    /// <summary>
    /// True when any argument starts with "--" and ends with "-preview", for example
    /// "--store-preview".
    /// </summary>
    internal static bool IsPreview { get; } = Environment.GetCommandLineArgs()
        .Any(x => x.StartsWith("--", StringComparison.Ordinal) && x.EndsWith("-preview", StringComparison.Ordinal));
    internal static void WindowsFailure(DateTimeOffset at, string? module, string? code)
        => Add(new(at, "Windows recorded an unexpected POS exit", ErrorType: module, HResult: code));
    internal static void Record(string kind, int? page = null, double? durationMs = null, Exception? error = null)
        => Add(new(DateTimeOffset.Now, kind, page, durationMs, null, error?.GetType().Name, error is null ? null : $"0x{error.HResult:X8}"));
    private static void Add(Event entry)
    {
        // Resources samples arrive every five seconds and would push real events out of the
        // 64-entry queue, so they go only to the channel.
        if (entry.Kind != "Resources")
        {
            lock (gate)
            {
                recent.Enqueue(entry);
                while (recent.Count > 64) recent.Dequeue();
            }
        }
        // After Stop completes the writer, TryWrite returns false and the event is silently
        // dropped.
        pending.Writer.TryWrite(entry);
    }
    internal static void Start(Func<Action, bool> dispatch)
    {
        if (Interlocked.Exchange(ref started, 1) != 0) return;
        _ = Task.Run(WriteLoop);
        if (!IsPreview) _ = Task.Run(WindowsUiFailureEvents.Import);
        Record("Application started · " + AppVersion.Details);
        _ = Task.Run(async () =>
        {
            try
            {
                using var process = Process.GetCurrentProcess();
                var at = Stopwatch.GetTimestamp();
                var cpu = process.TotalProcessorTime;
                // queuedAt is when the current probe was posted, lag is the last measured round
                // trip in milliseconds, and probePending is 1 while a posted probe has not yet
                // run.
                long queuedAt = 0;
                long lag = 0;
                int probePending = 0;
                bool stalled = false;
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
                while (await timer.WaitForNextTickAsync(lifetime.Token))
                {
                    // While a probe is still waiting, the delay is its age so far. A blocked UI
                    // thread therefore shows a growing value: a probe queued 7 seconds ago gives
                    // 7000 ms. Otherwise the last completed round trip is used.
                    var delay = Volatile.Read(ref probePending) == 1
                        ? Stopwatch.GetElapsedTime(Volatile.Read(ref queuedAt)).TotalMilliseconds
                        : Volatile.Read(ref lag);
                    // Only one probe is in flight at a time, so a stalled UI thread does not pile
                    // up callbacks.
                    if (Interlocked.CompareExchange(ref probePending, 1, 0) == 0)
                    {
                        Volatile.Write(ref queuedAt, Stopwatch.GetTimestamp());
                        // If dispatch reports it could not queue the action, the pending flag is
                        // cleared so the next tick tries again.
                        if (!dispatch(() =>
                        {
                            Interlocked.Exchange(ref lag, (long)Stopwatch.GetElapsedTime(Volatile.Read(ref queuedAt)).TotalMilliseconds);
                            Interlocked.Exchange(ref probePending, 0);
                        })) Interlocked.Exchange(ref probePending, 0);
                    }
                    // The stalled flag records only transitions across 1000 ms, not every slow
                    // tick.
                    if (delay > 1_000 && !stalled) { Record("UI response delayed", durationMs: delay); stalled = true; }
                    else if (delay <= 1_000 && stalled) { Record("UI response recovered", durationMs: delay); stalled = false; }
                    process.Refresh();
                    var now = Stopwatch.GetTimestamp();
                    var nextCpu = process.TotalProcessorTime;
                    var used = (nextCpu - cpu).TotalSeconds;
                    var elapsed = Stopwatch.GetElapsedTime(at, now).TotalSeconds;
                    // CPU seconds used over wall seconds per core: 2.5 s of CPU in 5 s on 4 cores
                    // gives 12.5%. Byte counts are divided by 1048576 to give MB.
                    var resources = new Resources(
                        Math.Round(Math.Clamp(used / elapsed / Environment.ProcessorCount * 100, 0, 100), 2),
                        Math.Round(process.WorkingSet64 / 1048576d, 1),
                        Math.Round(process.PrivateMemorySize64 / 1048576d, 1),
                        Math.Round(GC.GetTotalMemory(false) / 1048576d, 1),
                        process.HandleCount,
                        process.Threads.Count,
                        Math.Round(delay, 1));
                    Volatile.Write(ref latest, resources);
                    // Move the baselines forward so the next sample covers only the following
                    // interval.
                    at = now;
                    cpu = nextCpu;
                    Add(new(DateTimeOffset.Now, "Resources", null, null, resources));
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Record("Resource sampling unavailable", error: ex); }
        });
    }
    /// <summary>
    /// Runs until the channel is completed and empty, writing events in order.
    /// </summary>
    private static async Task WriteLoop()
    {
        await foreach (var item in pending.Reader.ReadAllAsync())
        {
            try
            {
                Directory.CreateDirectory(Folder);
                if (File.Exists(EventFile) && new FileInfo(EventFile).Length >= 1_048_576)
                {
                    // At 1 MiB the logs shift down: events.2 to events.3, events.1 to events.2,
                    // and the current file to events.1, overwriting each target. This leaves at
                    // most three old files.
                    for (var n = 3; n >= 1; n--)
                    {
                        var source = n == 1 ? EventFile : Path.Combine(Folder, $"events.{n - 1}.jsonl");
                        var destination = Path.Combine(Folder, $"events.{n}.jsonl");
                        if (File.Exists(source)) File.Move(source, destination, true);
                    }
                }
                // Each line wraps the event with the app label and process id; ReadEvents unwraps
                // the Entry part.
                await File.AppendAllTextAsync(EventFile, JsonSerializer.Serialize(new
                {
                    App = AppVersion.Label,
                    Process = Environment.ProcessId,
                    Entry = item
                }) + Environment.NewLine);
            }
            catch { }
        }
    }
    internal static void Stop()
    {
        // Recorded before the channel is completed so this event is still accepted and written.
        Record("Application closing");
        lifetime.Cancel();
        pending.Writer.TryComplete();
    }
}

internal static class WindowsUiFailureEvents
{
    /// <summary>
    /// Holds the round-trip timestamp of the newest failure already imported, so later runs skip
    /// it.
    /// </summary>
    private static string Marker => Path.Combine(UiDiagnostics.Folder, "windows-failures.txt");

    /// <summary>
    /// Reads the Windows Application log's "Application Error" events (id 1000) for this executable
    /// that are newer than the last import, and records each as an unexpected exit.
    /// </summary>
    internal static async Task Import()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // With no marker, or an unparsable one, the import looks back seven days.
            var since = File.Exists(Marker) && DateTimeOffset.TryParse(await File.ReadAllTextAsync(Marker), out var last)
                ? last : DateTimeOffset.Now.AddDays(-7);
            var start = new ProcessStartInfo("wevtutil", "qe Application /q:\"*[System[Provider[@Name='Application Error'] and (EventID=1000)]]\" /f:xml /c:64 /rd:true")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(start);
            if (process is null) return;
            // Output is read before waiting for exit so a full pipe cannot block the child
            // process.
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            var exe = Path.GetFileName(Environment.ProcessPath ?? "OblaRo.JALTAVIK.exe");
            var newest = since;
            var document = System.Xml.Linq.XDocument.Parse("<Events>" + output + "</Events>");
            foreach (var entry in document.Root!.Elements().Where(x => x.Name.LocalName == "Event"))
            {
                var created = entry.Descendants().FirstOrDefault(x => x.Name.LocalName == "TimeCreated")?.Attribute("SystemTime")?.Value;
                if (!DateTimeOffset.TryParse(created, out var at) || at <= since) continue;
                var data = entry.Descendants().Where(x => x.Name.LocalName == "Data").Select(x => x.Value).ToArray();
                // Only events whose first Data value equals this executable's name are kept; items
                // 3 and 6 are passed on as the module and the code.
                if (data.Length == 0 || !string.Equals(data[0], exe, StringComparison.OrdinalIgnoreCase)) continue;
                UiDiagnostics.WindowsFailure(at, data.Length > 3 ? data[3] : null, data.Length > 6 ? data[6] : null);
                if (at > newest) newest = at;
            }
            Directory.CreateDirectory(UiDiagnostics.Folder);
            // The marker is rewritten even when nothing new was found, and then it keeps its
            // previous value.
            await File.WriteAllTextAsync(Marker, newest.ToString("O"));
        }
        catch (Exception ex) { UiDiagnostics.Record("Windows failure history unavailable", error: ex); }
    }
}
