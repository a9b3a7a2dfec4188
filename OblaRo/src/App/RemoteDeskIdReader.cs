namespace OblaRo.App;

using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The outcome of reading the locally installed RemoteDesk's identifier.
/// </summary>
internal sealed record RemoteDeskIdResult(string? Id, string Message);

/// <summary>
/// Reads RemoteDesk's existing identifier through the local application's
/// own non-interactive identifier command.
/// </summary>
internal static class RemoteDeskIdReader
{
    private static Task<RemoteDeskIdResult>? sharedRead;
    private static RemoteDeskIdResult? current;
    private static readonly object gate = new();

    /// <summary>Broadcasts when the shared read has produced a result.</summary>
    internal static event Action? Changed;

    /// <summary>
    /// The most recent shared reading for passive displays. Reading it never
    /// starts the local helper.
    /// </summary>
    internal static string DisplayValue
    { get { lock (gate) { return current?.Id ?? (current is null ? "Loading..." : "Unavailable"); } } }

    /// <summary>A ready-to-paint label: <c>RemoteDesk ID: ...</c>.</summary>
    internal static string Caption => $"RemoteDesk ID: {DisplayValue}";

    /// <summary>
    /// Starts at most one non-interactive read for the whole application and
    /// returns that same result to later callers. With <paramref name="refresh"/>
    /// a new read starts once the previous one has completed.
    /// </summary>
    internal static Task<RemoteDeskIdResult> GetSharedAsync(bool refresh = false)
    {
        lock (gate)
        {
            // Refresh only replaces a finished read, so two concurrent callers never start two
            // helper processes.
            if (sharedRead is null || (refresh && sharedRead.IsCompleted))
                sharedRead = ReadSharedAsync();
            return sharedRead;
        }
    }

    private static async Task<RemoteDeskIdResult> ReadSharedAsync()
    {
        // Yielding first returns the task to GetSharedAsync before any work runs, so the lock is
        // never held during the read.
        await Task.Yield();
        RemoteDeskIdResult result;
        // Any failure becomes a result rather than a faulted task, because every later caller
        // awaits this same cached task.
        try { result = await ReadAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception)
        { result = new(null, "The RemoteDesk ID could not be read. Contact technical support."); }
        // Current is updated before notifying, so subscribers reading DisplayValue see the new
        // value.
        lock (gate) current = result;
        foreach (var subscriber in Changed?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            // Each subscriber is called separately so one throwing handler does not stop the rest.
            try { ((Action)subscriber)(); }
            catch (Exception) { /* one passive display must not break another */ }
        }
        return result;
    }

    /// <summary>
    /// Runs the helper's non-interactive <c>--get-id</c> command in the thread-pool background.
    /// A short timeout keeps a damaged or unexpected helper from building up processes.
    /// </summary>
    internal static Task<RemoteDeskIdResult> ReadAsync(CancellationToken cancellation)
        => Task.Run(async () =>
        {
            cancellation.ThrowIfCancellationRequested();
            var executable = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => Path.Combine(path, "OblaRo RemoteDesk", "OblaRo RemoteDesk.exe"))
                .FirstOrDefault(File.Exists);
            // A missing executable is reported as not installed, without starting anything.
            if (executable is null) return new RemoteDeskIdResult(null, "RemoteDesk is not installed. Contact technical support.");

            // Linked source: the caller's token still cancels, and the eight-second timeout
            // cancels only the reads and waits.
            using var timedOut = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timedOut.CancelAfter(TimeSpan.FromSeconds(8));
            var info = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add("--get-id");
            using var helper = new Process { StartInfo = info };
            var started = false;
            try
            {
                cancellation.ThrowIfCancellationRequested();
                started = helper.Start();
                if (!started) return new RemoteDeskIdResult(null, "The RemoteDesk ID could not be read. Contact technical support.");
                // Both streams are drained concurrently with the exit wait, so a full output pipe
                // cannot block the helper from exiting.
                var outputTask = helper.StandardOutput.ReadToEndAsync(timedOut.Token);
                var errorTask = helper.StandardError.ReadToEndAsync(timedOut.Token);
                await Task.WhenAll(outputTask, errorTask, helper.WaitForExitAsync(timedOut.Token)).ConfigureAwait(false);
                var id = (await outputTask.ConfigureAwait(false)).Trim();
                // Only 6 to 20 ASCII digits with exit code zero count as an ID; anything else is
                // treated as not ready yet.
                if (helper.ExitCode != 0 || id.Length is < 6 or > 20 || id.Any(character => character is < '0' or > '9'))
                    return new RemoteDeskIdResult(null, "RemoteDesk has not provided an ID yet. Use Refresh to check again.");
                return new RemoteDeskIdResult(id, "Give this ID to technical support.");
            }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
            {
                // This filter catches only the timeout; cancellation by the caller propagates as a
                // cancelled task.
                return new RemoteDeskIdResult(null, "RemoteDesk did not respond. Use Refresh to check again.");
            }
            finally
            {
                try
                {
                    if (started && !helper.HasExited)
                    {
                        // Stop a helper that outlived the timeout; a failure to stop it is ignored.
                        helper.Kill();
                        // The exit wait is bounded to two seconds so a helper that will not die
                        // cannot hang this task.
                        await helper.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                    }
                }
                catch (Exception) { }
            }
        }, cancellation);
}
