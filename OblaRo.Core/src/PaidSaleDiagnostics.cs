/*
 * Records paid-sale failure and checkpoint events as JSON lines appended to a per-day, per-process
 * file under a host-specific event folder, falling back to a folder under local application data
 * when that folder cannot be written. Report merges identical events in a concurrent dictionary
 * and hands only their keys to a channel, which one background loop drains, persisting each event
 * and re-queuing it after a failed write with a wait of up to five seconds. Record and
 * RecordCheckpoint write synchronously and report success instead. DrainAsync, also run on process
 * exit once ConfigureHost has been called, waits until nothing is pending or being written. All
 * file appends share one lock.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace OblaRo.Core;

public static class PaidSaleDiagnostics
{
    /// <summary>
    /// Serializes appends so lines from concurrent writers in this process never interleave within
    /// a file.
    /// </summary>
    private static readonly object gate = new();
    /// <summary>
    /// Selects the folder segment; read and written through Volatile so a change from ConfigureHost
    /// reaches other threads.
    /// </summary>
    private static string host = "Wpf";
    /// <summary>
    /// Holds the merged state of each event whose key is queued or waiting for a retry; an entry is
    /// removed only when the writer takes it.
    /// </summary>
    private static readonly ConcurrentDictionary<EventKey, PendingEvent> pending = new();
    /// <summary>
    /// AllowSynchronousContinuations is false so the reader loop never resumes on the thread
    /// calling TryWrite, keeping Report from running file I/O inline.
    /// </summary>
    private static readonly Channel<EventKey> reports = Channel.CreateUnbounded<EventKey>(
        new UnboundedChannelOptions { SingleReader = true, AllowSynchronousContinuations = false });
    /// <summary>
    /// Maximum count 1: DrainAsync releases it to cut a retry wait short, and a second release
    /// while a permit is already available throws SemaphoreFullException, which DrainAsync ignores.
    /// </summary>
    private static readonly SemaphoreSlim retryWake = new(0, 1);
    /// <summary>
    /// Starts the single channel reader when the class is initialized; DrainAsync stops waiting if
    /// this task has faulted.
    /// </summary>
    private static readonly Task reportWriter = Task.Run(WriteReports);
    /// <summary>
    /// writingReport stays 1 from taking a key until after any retry wait, so DrainAsync cannot see
    /// an empty dictionary while a removed event is still being written.
    /// </summary>
    private static int writingReport, shutdownRegistered;

    public static void Report(string component, Guid saleId, string invoice, string outcome, Exception error,
        [System.Runtime.CompilerServices.CallerFilePath] string file = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int line = 0,
        [System.Runtime.CompilerServices.CallerMemberName] string member = "")
    {
        TechnicalAlerts.Raise();
        var at = DateTimeOffset.UtcNow;
        // The key captures the host at report time, so a later ConfigureHost does not move the
        // event. The exception message is not part of the key, so errors differing only in message
        // merge and the earliest one is kept.
        var key = new EventKey(Volatile.Read(in host), component, saleId, invoice, outcome, error.GetType().FullName ?? error.GetType().Name,
            error.HResult, DiagnosticErrorCodes.Native(error),
            file, line, member);
        Enqueue(key, new PendingEvent(error, at, at, 1));
    }

    private static void Enqueue(EventKey key, PendingEvent item)
    {
        // Occurrence count is part of retry identity only. If an identical event
        // arrives while its writer is active, coalesce once and write again; do
        // not queue a completed event again just to add a count.
        if ((object)pending.AddOrUpdate(key, item, (_, existing) => new PendingEvent(
            existing.FirstAt <= item.FirstAt ? existing.Error : item.Error,
            existing.FirstAt <= item.FirstAt ? existing.FirstAt : item.FirstAt,
            existing.LastAt >= item.LastAt ? existing.LastAt : item.LastAt,
            existing.Occurrences + item.Occurrences)) == (object)item)
            reports.Writer.TryWrite(key);
    }

    private static async Task WriteReports()
    {
        await foreach (var key in reports.Reader.ReadAllAsync())
        {
            Volatile.Write(ref writingReport, 1);
            try
            {
                // A key whose entry is already gone is skipped without writing anything.
                if (!pending.TryRemove(key, out var item)) continue;
                // Passing key.Host writes the event under the host captured when it was reported,
                // and FirstAt supplies both the record time and the file date.
                if (Persist(key.Component, key.SaleId, key.Invoice, key.Outcome, item.Error, key.File,
                    key.Line, key.Member, item.FirstAt, item.LastAt, item.Occurrences, key.Host)) continue;
                // A failed write goes back through Enqueue: if a newer occurrence was added
                // meanwhile, the two merge under the key that is already queued; otherwise the key
                // is queued again at the end.
                Enqueue(key, item);
                // Delays the next key up to five seconds so an unwritable folder does not spin; a
                // permit left over from an earlier DrainAsync call ends this wait at once.
                await retryWake.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            }
            finally { Volatile.Write(ref writingReport, 0); }
        }
    }
    public static void ConfigureHost(bool kiosk)
    {
        Volatile.Write(ref host, kiosk ? "Kiosk" : "Wpf");
        // Exchange makes the ProcessExit handler attach once even when ConfigureHost runs
        // repeatedly or concurrently; only the host value changes on later calls.
        if (Interlocked.Exchange(ref shutdownRegistered, 1) == 0)
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                // Termination paths synchronously wait at most two seconds.
                try
                {
                    if (!DrainAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult())
                        SafeTrace("OblaRo diagnostic shutdown drain timed out; queued evidence was not confirmed durable.");
                }
                catch (Exception error) { SafeTrace("OblaRo diagnostic shutdown drain failed: " + error.GetType().Name); }
            };
    }

    /// <summary>
    /// Returns true once no event is pending or being written, false when the timeout passes first
    /// or the writer task has faulted; cancellation surfaces as an exception from Task.Delay. A
    /// zero timeout returns true only if already idle.
    /// </summary>
    public static async Task<bool> DrainAsync(TimeSpan timeout, CancellationToken cancellation = default)
    {
        if (timeout < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));
        // Wakes a writer sleeping after a failed write so the retry happens within the drain
        // window.
        try { retryWake.Release(); } catch (SemaphoreFullException) { }
        var elapsed = Stopwatch.StartNew();
        while (!pending.IsEmpty || Volatile.Read(in writingReport) != 0)
        {
            var remaining = timeout - elapsed.Elapsed;
            if (remaining <= TimeSpan.Zero || reportWriter.IsFaulted) return false;
            // Polls every 20 ms, shortening the last delay to what is left; a two-second timeout
            // allows about a hundred checks.
            await Task.Delay(remaining < TimeSpan.FromMilliseconds(20) ? remaining : TimeSpan.FromMilliseconds(20), cancellation).ConfigureAwait(false);
        }
        return true;
    }

    /// <summary>
    /// Uses the current host; queued events use the host stored in their key instead.
    /// </summary>
    public static string Folder => Path.Combine("C:\\OblaRo\\dat", Volatile.Read(in host), "Events");

    public static string OutputOutcome(Exception error, bool claimed)
        => claimed ? "Review" : error switch
        {
            SaleConflictException => "Review",
            InvalidDataException or CloseoutQueueApplyException => "Ignored",
            IOException or TimeoutException or OperationCanceledException or System.Data.Common.DbException => "Pending",
            ArgumentException or InvalidOperationException or FormatException or NotSupportedException => "Ignored",
            _ => "Review"
        };

    /// <summary>
    /// Writes a record without exception details synchronously; false means both the primary and
    /// fallback folders failed, or serialization did.
    /// </summary>
    public static bool RecordCheckpoint(string component, Guid saleId, string invoice, string outcome,
        [System.Runtime.CompilerServices.CallerFilePath] string file = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int line = 0,
        [System.Runtime.CompilerServices.CallerMemberName] string member = "")
    {
        try
        {
            var at = DateTimeOffset.UtcNow;
            var json = JsonSerializer.Serialize(new { Application = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown", Process = Environment.ProcessId,
                Record = new { At = at, Error = "Paid sale · " + component, SaleId = saleId, Invoice = invoice, Component = component,
                    Outcome = outcome, File = Path.GetFileName(file), Line = line, Member = member } }) + Environment.NewLine;
            lock (gate)
            {
                // The date comes from the UTC time and the process id is included, so checkpoints
                // share the file that Persist uses for the same day.
                var file2 = $"paid-sale-{at:yyyyMMdd}-{Environment.ProcessId}.jsonl";
                try { Append(Folder, file2, json); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    // If this fallback append also fails, the outer catch traces it and returns
                    // false; unlike Persist, the primary failure is not traced here.
                    var fallback = new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "OblaRo", Volatile.Read(in host), "Events", "Fallback" };
                    Append(Path.Combine(fallback), file2, json);
                }
            }
            return true;
        }
        catch (Exception error)
        {
            SafeTrace("OblaRo checkpoint could not be persisted: " + error.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Bypasses the queue and merging, writing a single occurrence at once and returning whether it
    /// was stored.
    /// </summary>
    public static bool Record(string component, Guid saleId, string invoice, string outcome, Exception error,
        [System.Runtime.CompilerServices.CallerFilePath] string file = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int line = 0,
        [System.Runtime.CompilerServices.CallerMemberName] string member = "")
        => Persist(component, saleId, invoice, outcome, error, file, line, member, DateTimeOffset.UtcNow);

    private static bool Persist(string component, Guid saleId, string invoice, string outcome, Exception error,
        string file, int line, string member, DateTimeOffset at, DateTimeOffset? lastAt = null, long occurrences = 1,
        string? eventHost = null)
    {
        try
        {
            var json = JsonSerializer.Serialize(new { Application = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown", Process = Environment.ProcessId, Record = new {
                At = at, FirstAt = at, LastAt = lastAt ?? at, Occurrences = occurrences, Error = "Paid sale · " + component, SaleId = saleId, Invoice = invoice,
                Component = component, Outcome = outcome, Reason = Reason(error), ExceptionType = error.GetType().FullName,
                HResult = $"0x{error.HResult:X8}", NativeErrorCode = DiagnosticErrorCodes.Native(error),
                InnerNativeErrorCode = error.InnerException is null ? null : DiagnosticErrorCodes.Native(error.InnerException), File = Path.GetFileName(file), Line = line,
                Member = member, Frames = Frames(error), InnerExceptionType = error.InnerException?.GetType().FullName,
                InnerReason = error.InnerException is null ? null : Reason(error.InnerException) } }) + Environment.NewLine;
            // For merged events the date is the first occurrence's, so occurrences continuing past
            // UTC midnight are recorded in the earlier day's file.
            var name = $"paid-sale-{at:yyyyMMdd}-{Environment.ProcessId}.jsonl";
            var outputHost = eventHost ?? Volatile.Read(in host);
            lock (gate)
            {
                // True is returned only after Append has flushed the line through to disk.
                try { Append(Path.Combine("C:\\OblaRo\\dat", outputHost, "Events"), name, json); return true; }
                catch (Exception primary) when (primary is IOException or UnauthorizedAccessException)
                {
                    var fallback = new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "OblaRo", outputHost, "Events", "Fallback" };
                    Append(Path.Combine(fallback), name, json);
                    SafeTrace("OblaRo event directory unavailable; evidence preserved in fallback: " + primary.GetType().Name);
                    return true;
                }
            }
        }
        catch (Exception diagnosticFailure) { SafeTrace("OblaRo event could not be persisted: " + diagnosticFailure.GetType().Name); return false; }
    }

    private static void SafeTrace(string message)
    {
        // Swallowing every exception keeps a trace-listener failure from turning a persisted or
        // fallback-persisted event into a failed call.
        try { Trace.TraceError(message); }
        // Diagnostics must not move a successful sale into a safety workflow
        // merely because the fixed secondary trace file cannot be opened.
        catch { }
    }

    /// <summary>
    /// Creating the folder each time lets the first write of a day or host succeed; FileShare.Read
    /// admits readers but not another writer during the append.
    /// </summary>
    private static void Append(string folder, string name, string json)
    {
        Directory.CreateDirectory(folder);
        using var stream = new FileStream(Path.Combine(folder, name), FileMode.Append, FileAccess.Write,
            FileShare.Read, 4096, FileOptions.WriteThrough);
        stream.Write(Encoding.UTF8.GetBytes(json));
        // Flush(true) forces the operating system buffer to disk, so a returned call means the
        // line was handed to storage rather than held in a cache.
        stream.Flush(true);
    }

    /// <summary>
    /// Value equality over every field defines which reports merge; occurrence counts and
    /// timestamps stay out so repeats share one key.
    /// </summary>
    private readonly record struct EventKey(string Host, string Component, Guid SaleId, string Invoice, string Outcome,
        string ErrorType, int HResult, int? NativeErrorCode, string File, int Line, string Member);
    /// <summary>
    /// A class rather than a struct, so Enqueue can compare references to tell an insert from a
    /// merge.
    /// </summary>
    private sealed record PendingEvent(Exception Error, DateTimeOffset FirstAt, DateTimeOffset LastAt, long Occurrences);

    /// <summary>
    /// Keeps at most the first 32 frames; file names and line numbers come from symbols where
    /// available, otherwise line is 0.
    /// </summary>
    private static object[] Frames(Exception error) => new StackTrace(error, true).GetFrames()!.Take(32).Select(frame => (object)new
    {
        File = Path.GetFileName(frame.GetFileName()), Line = frame.GetFileLineNumber(),
        Method = frame.GetMethod()?.DeclaringType?.FullName + "." + frame.GetMethod()?.Name,
        Fingerprint = frame.GetMethod()?.Module.Name, IlOffset = frame.GetILOffset()
    }).ToArray();

    /// <summary>
    /// Writes fixed text per exception type rather than the exception message; arms are tested top
    /// to bottom, so subclasses such as FileNotFoundException fall to the IOException text.
    /// </summary>
    private static string Reason(Exception error) => error switch
    {
        SaleConflictException => "Saved operation identity or consistency validation failed.",
        InvalidDataException => "Saved data or a dependency response could not be validated.",
        TimeoutException => "A dependency did not finish within its allowed time.",
        OperationCanceledException => "The operation was cancelled or interrupted; confirmation must be checked.",
        UnauthorizedAccessException => "The process could not access the required local resource.",
        IOException => "A file, transport or device operation failed.",
        System.Data.Common.DbException => "A database operation failed; inspect its recorded error code and source location.",
        FormatException or OverflowException => "A value could not be represented in the required format or range.",
        ArgumentException => "An operation parameter failed validation.",
        InvalidOperationException => "The operation was unavailable in its recorded state.",
        _ => "An internal or dependency operation failed; inspect its recorded type, code and source location."
    };
}
