/*
 * Runs a background loop that launches a helper process, talks to it through a line-based text
 * protocol on its standard input and output, and keeps it showing the most recently published
 * frame. The constructor starts the loop at once, and Publish only swaps in the newest valid frame
 * text. Any failure disposes of the helper and records a "Not active" state, and the loop starts a
 * fresh helper after the retry delay until Stop cancels it. State changes are kept in memory and,
 * when they differ, appended to an events log and a status file in the per-station directory,
 * which the static settings helpers also use.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OblaRo.Devices;

namespace OblaRo.Connection;
// Owns the local display helper: discovers the Seiko RP-F10 and display, restarts
// only that helper when it exits, and sends heartbeats between frames.
public sealed record CustomerDisplayStationSettings(bool Enabled, string PrinterName, bool ThroughPrinter, string Company);
public sealed class CustomerDisplayClient
{
    /// <summary>
    /// Volatile read pairs with the Volatile.Write in SetState, so other threads see the loop's
    /// latest record.
    /// </summary>
    public CustomerDisplayState State => Volatile.Read(ref state);
    public Task Completion => runner;
    public string DirectoryPath => directory;
    /// <summary>
    /// Hashes the full path upper-cased, so different casings of one store path share a folder;
    /// only the first 20 of the 64 hex digits of the SHA-256 are kept.
    /// </summary>
    public static string Folder(string stationStore) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OblaRo", "CustomerDisplay",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(stationStore).ToUpperInvariant()))).Substring(0, 20));

    private readonly string executable;
    private readonly string directory;
    private readonly string printer;
    private readonly string storeName;
    private readonly bool throughPrinter;
    private readonly TimeSpan startupTimeout;
    private readonly TimeSpan responseTimeout;
    private readonly TimeSpan retryDelay;
    private readonly string[]? testArguments;
    private readonly CancellationTokenSource stop = new();
    private readonly Task runner;
    /// <summary>
    /// Newest frame from Publish, null until the first valid one; written with Interlocked and read
    /// with Volatile because Publish and the loop run on different threads.
    /// </summary>
    private string? latest;
    /// <summary>
    /// Frame id that the helper must echo back; it is not reset when the helper restarts, so ids
    /// keep growing for the client's lifetime.
    /// </summary>
    private long sequence;
    /// <summary>
    /// Once true it stays true in the shown code; it is seeded from the previous status.json and
    /// set after the first confirmed frame.
    /// </summary>
    private bool detected;
    private CustomerDisplayState state = new("Searching", "Detecting Seiko printer and customer display in the background.", DateTimeOffset.UtcNow, 0, 0, false, "", "");
    /// <summary>
    /// Filled from the helper's PRINTER line and kept across helper restarts.
    /// </summary>
    private string detectedPrinter = "";
    private string detectedPort = "";

    public CustomerDisplayClient(string executable, string directory, string printer, bool throughPrinter,
        TimeSpan? startupTimeout = null, TimeSpan? responseTimeout = null, TimeSpan? retryDelay = null,
        string[]? testArguments = null, string storeName = "OblaRo")
    {
        this.executable = executable; this.directory = directory; this.printer = printer;
        this.throughPrinter = throughPrinter; this.storeName = storeName;
        this.startupTimeout = startupTimeout ?? TimeSpan.FromSeconds(10);
        this.responseTimeout = responseTimeout ?? TimeSpan.FromSeconds(3);
        this.retryDelay = retryDelay ?? TimeSpan.FromSeconds(15);
        this.testArguments = testArguments;
        // The loop starts here, so every field above must already be assigned; construction alone
        // launches the helper.
        runner = Task.Run(RunAsync);
    }

    public void Publish(string text)
    {
        // Invalid text is dropped silently, and the previously published frame stays queued.
        if (!CustomerDisplayGraphicFrame.IsValid(text)) return;
        // Only the latest value is kept, so frames replaced before the loop polls are never sent.
        Interlocked.Exchange(ref latest, text);
    }
    public void Stop() => stop.Cancel();

    public static CustomerDisplaySettings ReadSettings(string directory)
    {
        var path = Path.Combine(directory, "settings.json");
        // A missing file or a JSON null gives an empty logical name; malformed JSON throws, which
        // inside RunAsync fails that attempt and triggers a retry.
        return File.Exists(path) ? JsonSerializer.Deserialize<CustomerDisplaySettings>(File.ReadAllText(path)) ?? new CustomerDisplaySettings("") : new CustomerDisplaySettings("");
    }
    public static void SaveSettings(string directory, string logicalName)
    {
        // The length is checked before Trim, so surrounding whitespace counts toward the 128
        // limit.
        if (logicalName.Length > 128 || logicalName.Any(char.IsControl)) throw new ArgumentException("Use a logical name of up to 128 characters.");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "settings.json");
        // Writing to a temporary file and then moving it means a reader never sees a half-written
        // settings file.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(new CustomerDisplaySettings(logicalName.Trim())));
        File.Move(path + ".tmp", path, true);
    }

    public static CustomerDisplayStationSettings? ReadStationSettings(string directory)
    {
        var path = Path.Combine(directory, "station-display.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<CustomerDisplayStationSettings>(File.ReadAllText(path)) : null;
    }

    public static void SaveStationSettings(string directory, CustomerDisplayStationSettings settings)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "station-display.json");
        // A unique temporary name lets concurrent saves avoid overwriting each other's temporary
        // file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings));
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private async Task RunAsync()
    {
        try
        {
            try
            {
                // Restores the detected flag from the last run; any read or parse error leaves it
                // false.
                var indicator = Path.Combine(directory, "status.json");
                if (File.Exists(indicator))
                    detected = JsonSerializer.Deserialize<CustomerDisplayState>(File.ReadAllText(indicator))?.Detected ?? false;
            }
            catch (Exception) { }
            while (!stop.IsCancellationRequested)
            {
                Process? child = null;
                try
                {
                    var settings = ReadSettings(directory);
                    var startInfo = new ProcessStartInfo(executable)
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                        StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8,
                        WorkingDirectory = Path.GetDirectoryName(executable)!
                    };
                    // Test arguments replace the whole list. Values are base64-encoded so spaces,
                    // tabs or quotes in names survive as single arguments.
                    foreach (var argument in testArguments ??
                        (throughPrinter
                            ? ["--logical-base64", Encode(settings.LogicalName), "--printer-base64", Encode(printer), "--via-rpf10", "--modern", "--store-base64", Encode(storeName)]
                            : ["--logical-base64", Encode(settings.LogicalName), "--printer-base64", Encode(printer), "--direct-usb"]))
                        startInfo.ArgumentList.Add(argument);
                    Searching("Detecting Seiko printer and customer display. Sales remain available.");
                    child = Process.Start(startInfo) ?? throw new IOException("The customer display helper could not start.");
                    // Standard error is read and discarded so the helper cannot block on a full
                    // error pipe.
                    child.ErrorDataReceived += (_, _) => { };
                    child.BeginErrorReadLine();
                    try { child.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (Exception) { }
                    // Startup handshake: an optional PRINTER line with two base64 fields, then a
                    // required READY line, each waited on for up to startupTimeout.
                    var ready = await ReadAsync(child, startupTimeout);
                    if (ready.StartsWith("PRINTER\t", StringComparison.Ordinal))
                    {
                        var parts = ready.Split('\t');
                        // For example, "PRINTER\tA\tB" splits into exactly three parts; any other
                        // count aborts this attempt.
                        if (parts.Length != 3) throw new IOException("Invalid printer discovery response.");
                        detectedPrinter = Decode(parts[1]); detectedPort = Decode(parts[2]);
                        Searching($"RP-F10 detected at {detectedPort}. Checking its optional customer display.");
                        ready = await ReadAsync(child, startupTimeout);
                    }
                    if (!ready.StartsWith("READY\t", StringComparison.Ordinal)) throw new IOException("Unexpected display startup response.");
                    // Six is the length of the READY prefix; the rest is a base64 path used as the
                    // Active detail.
                    var path = Decode(ready[6..]);
                    string? shown = null;
                    var nextHeartbeat = DateTimeOffset.UtcNow;
                    while (!stop.IsCancellationRequested)
                    {
                        // After a restart shown is null again, so the current frame is resent to
                        // the new helper.
                        if (Volatile.Read(ref latest) is { } wanted && wanted != shown)
                        {
                            var id = Interlocked.Increment(ref sequence).ToString(CultureInfo.InvariantCulture);
                            var timer = Stopwatch.StartNew();
                            await SendAsync(child, $"FRAME\t{id}\t{Encode(wanted)}");
                            var answer = await ReadAsync(child, responseTimeout);
                            // Any reply other than OK with the same id, including a stale id,
                            // tears down the helper and retries.
                            if (answer != $"OK\t{id}") throw new IOException("The display did not confirm the current frame.");
                            detected = true;
                            shown = wanted;
                            // A confirmed frame counts as proof of life, so the next PING is
                            // pushed five seconds out.
                            nextHeartbeat = DateTimeOffset.UtcNow.AddSeconds(5);
                            SetState("Active", path, sequence, timer.Elapsed.TotalMilliseconds);
                        }
                        else if (DateTimeOffset.UtcNow >= nextHeartbeat)
                        {
                            await SendAsync(child, "PING");
                            if (await ReadAsync(child, responseTimeout) != "PONG") throw new IOException("The display heartbeat was not confirmed.");
                            nextHeartbeat = DateTimeOffset.UtcNow.AddSeconds(5);
                            // Refreshes the Active timestamp while keeping the last frame's
                            // latency; before the first frame the Searching state is left as is.
                            if (shown is not null) SetState("Active", path, sequence, State.Milliseconds);
                        }
                        // Cancelling during this 100 ms poll throws OperationCanceledException,
                        // which ends the loop through the filtered catch.
                        await Task.Delay(100, stop.Token);
                    }
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
                catch (Exception exception)
                {
                    // TimeoutException comes from the WaitAsync limits; other messages include
                    // helper ERROR text decoded by ReadAsync.
                    SetState("Not active", exception is TimeoutException ? "The display driver did not respond. Detection will retry automatically." : exception.Message);
                }
                finally
                {
                    if (child is not null)
                    {
                        // Closing standard input asks the helper to exit; if it has not exited
                        // within two seconds, its whole process tree is killed.
                        try { child.StandardInput.Close(); } catch (Exception) { }
                        try { await child.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(2)); }
                        catch (Exception) { try { if (!child.HasExited) child.Kill(true); } catch (Exception) { } }
                        child.Dispose();
                    }
                }
                // The delay follows every attempt, including failures, so a crashing helper is
                // relaunched at most once per retryDelay.
                await Task.Delay(retryDelay, stop.Token);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception exception) { SetState("Not active", exception.Message); }
        finally { if (stop.IsCancellationRequested) SetState("Stopped", "Customer display session ended."); }
    }

    /// <summary>
    /// Keeps an error visible instead of overwriting it with progress text while the next attempt
    /// starts.
    /// </summary>
    private void Searching(string detail) { if (!State.HasError) SetState("Searching", detail); }
    private async Task SendAsync(Process child, string message)
    {
        // Both the write and the flush are bounded by responseTimeout and by Stop, so a stalled
        // pipe cannot hang the loop.
        await child.StandardInput.WriteLineAsync(message).WaitAsync(responseTimeout, stop.Token);
        await child.StandardInput.FlushAsync().WaitAsync(responseTimeout, stop.Token);
    }
    private async Task<string> ReadAsync(Process child, TimeSpan timeout)
    {
        // A null line means the helper closed its output, which is treated as a failure.
        var response = await child.StandardOutput.ReadLineAsync().WaitAsync(timeout, stop.Token)
            ?? throw new IOException("The display helper stopped. Detection will retry automatically.");
        if (response.StartsWith("ERROR\t", StringComparison.Ordinal)) throw new IOException(Decode(response[6..]));
        return response;
    }
    private void SetState(string value, string detail, long confirmed = 0, double milliseconds = 0)
    {
        // Details longer than 1500 characters are cut, which bounds the size of log lines and
        // status files.
        detail = detail.Length > 1500 ? detail[..1500] : detail;
        var current = State; var next = new CustomerDisplayState(value, detail, DateTimeOffset.UtcNow, confirmed, milliseconds, detected, detectedPrinter, detectedPort);
        Volatile.Write(ref state, next);
        // The in-memory state is replaced every time so its timestamp stays current, but the disk
        // is written only when the state or detail changes, so heartbeats do not grow the log.
        if (current.State == value && current.Detail == detail) return;
        try
        {
            Directory.CreateDirectory(directory);
            var log = Path.Combine(directory, "events.log");
            // Above 256 KiB the log is rotated into one ".1" file, overwriting the older one, so
            // at most two log files exist.
            if (File.Exists(log) && new FileInfo(log).Length > 256 * 1024) File.Move(log, log + ".1", true);
            File.AppendAllText(log, JsonSerializer.Serialize(next) + Environment.NewLine);
            // The status file is written through a temporary file so readers, including the next
            // start-up, never see a partial record.
            File.WriteAllText(Path.Combine(directory, "status.json.tmp"), JsonSerializer.Serialize(next));
            File.Move(Path.Combine(directory, "status.json.tmp"), Path.Combine(directory, "status.json"), true);
        }
        catch (Exception) { }
    }
    private static string Encode(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
    /// <summary>
    /// Invalid base64 throws FormatException, which the loop treats like any other helper failure.
    /// </summary>
    private static string Decode(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));
}
