/*
 * Runs a recording helper that exchanges messages with its parent over standard input and output.
 * It reads one request within 10 seconds, checks the action and both GUID ids, and takes a
 * per-capture named semaphore. For "record" it obtains a capture grant, finds the granted window,
 * records it to an mp4 under Recordings until stopped or timed out, and saves a JSON sidecar with
 * the grant expiry; "retry_upload" reloads that sidecar instead. Both paths then upload the file
 * and delete it and the sidecar once the upload is confirmed. The `completed` flag decides whether
 * a failure is reported as a recording or an upload failure, and whether the mp4 is kept.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using OblaRo.Remote;

namespace OblaRo.Support;

internal static class NativeRecordingWorker
{
    /// <summary>
    /// Written beside the mp4 so a later retry_upload can confirm the file belongs to the same case
    /// and capture and that ExpiresAt, in Unix milliseconds, has not passed.
    /// </summary>
    private sealed record SavedRecording(string CaseId, string CaptureId, long ExpiresAt);

    /// <summary>
    /// Used to check that the found window belongs to the process id named in the grant; a zero
    /// return means the lookup failed.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out int pid);

    public static async Task<int> RunAsync()
    {
        // Returns 2 before reading any input on builds below 10.0.19041 or in session 0.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041) ||
            Process.GetCurrentProcess().SessionId <= 0) return 2;
        using var input = Console.OpenStandardInput();
        using var output = Console.OpenStandardOutput();
        using var stop = new CancellationTokenSource();
        string? caseId = null;
        string? captureId = null;
        string? video = null;
        var completed = false;
        try
        {
            // This token also bounds the grant request and the window search on the record path,
            // not just the first read.
            using var handshake = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var request = await SupportProtocol.ReadAsync<SupportLocalRequest>(input, handshake.Token);
            if (request.action is not ("record" or "retry_upload")
                || !SupportProtocol.IsGuid(request.caseId)
                || !SupportProtocol.IsGuid(request.captureId)) return 2;
            caseId = request.caseId;
            captureId = request.captureId;
            // WaitOne(0) does not block, so a second worker for the same capture in this session
            // returns 2 at once; the inner finally releases it.
            using var mutex = new Semaphore(1, 1, @"Local\OblaRo.Support.Recording." + captureId);
            if (!mutex.WaitOne(0)) return 2;
            try
            {
                var root = Path.Combine(SupportClient.Root, "Recordings");
                Directory.CreateDirectory(root);
                video = Path.Combine(root, captureId + ".mp4");
                SupportLocalResponse upload;
                if (request.action == "retry_upload")
                {
                    var saved = RemoteState.Read<SavedRecording>(Path.ChangeExtension(video, ".json"));
                    if (saved is null || saved.CaseId != caseId || saved.CaptureId != captureId
                        || saved.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                        || !File.Exists(video)) throw new InvalidDataException("Saved recording is unavailable or its upload authorization expired.");
                    completed = true;
                }
                else
                {
                    // Refuses to overwrite an existing mp4; video is cleared first so the catch
                    // block does not delete that file.
                    if (File.Exists(video))
                    {
                        video = null;
                        throw new InvalidOperationException("An original recording already exists.");
                    }
                    var authorized = await SupportClient.SendAsync(new(
                        "capture_grant",
                        caseId,
                        captureId: captureId), handshake.Token);
                    if (!ValidGrant(authorized, caseId, captureId))
                        throw new InvalidDataException("Recording permission is unavailable.");
                    WindowCapture.SetAuthorizedExecutable(authorized.captureExecutable);
                    CaptureTarget? target = null;
                    // Polls up to 20 times with 200 ms pauses, about 4 seconds in total, for a
                    // window whose handle equals the granted one.
                    for (var attempt = 0; attempt < 20 && target is null; attempt++)
                    {
                        target = WindowCapture.Targets().FirstOrDefault(x => x.Handle.ToInt64() == authorized.captureWindow);
                        if (target is null) await Task.Delay(200, handshake.Token);
                    }
                    if (target is null || GetWindowThreadProcessId(target.Handle, out var process) == 0
                        || process != authorized.captureProcessId)
                        throw new InvalidDataException("The authorized OblaRo window is not ready.");
                    // Any further message, end of input or read error cancels stop, so the parent
                    // can end a recording early; errors are swallowed because every outcome means
                    // stop.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await SupportProtocol.ReadAsync<SupportLocalRequest>(input, stop.Token);
                        }
                        catch
                        {
                        }
                        finally
                        {
                            stop.Cancel();
                        }
                    });
                    // The limit is clamped to 1..MaxRecordingSeconds, so a grant of 0 would still
                    // give 1 second.
                    stop.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(authorized.maxSeconds, 1, SupportProtocol.MaxRecordingSeconds)));
                    Send("recording");
                    // Starting at -1 makes the first reported second, even 0, send a progress
                    // message; later repeats of the same second are suppressed.
                    var last = -1;
                    var frames = await Task.Run(() => WindowCapture.RecordAsync(
                        target,
                        video,
                        authorized.maxSeconds,
                        stop.Token,
                        seconds =>
                        {
                            if (seconds != last)
                            {
                                last = seconds;
                                Send("recording", seconds);
                            }
                        }));
                    if (frames == 0) throw new IOException("No safe OblaRo frames were available.");
                    // Set before the sidecar is written, so any later failure counts as an upload
                    // failure and the mp4 is kept for retry_upload.
                    completed = true;
                    RemoteState.Write(Path.ChangeExtension(video, ".json"),
                        new SavedRecording(caseId, captureId, authorized.expiresAt));
                    SupportClient.Event(caseId, "native_recording_saved");
                }
                Send("uploading");
                // The upload gets its own 55-second limit, separate from the handshake token.
                using var uploadCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(55));
                upload = await SupportClient.SendAsync(new(
                    "upload",
                    caseId,
                    captureId: captureId,
                    bytes: new FileInfo(video!).Length), uploadCancellation.Token, video);
                if (!(upload.ok && upload.state == "uploaded" && upload.caseId == caseId))
                    throw new IOException("Upload not confirmed.");
                // Files are deleted only after the reply confirms ok, the uploaded state and the
                // same caseId.
                File.Delete(video);
                File.Delete(Path.ChangeExtension(video, ".json"));
                video = null;
                SupportClient.Event(caseId, "native_recording_uploaded");
                Send("uploaded");
                return 0;
            }
            finally
            {
                mutex.Release();
            }
        }
        catch (Exception exception)
        {
            // A partial recording is removed only when recording did not finish; a finished one is
            // left for retry_upload.
            if (!completed && video is not null && File.Exists(video))
                try { File.Delete(video); } catch { }
            SupportClient.Event(caseId, completed ? "native_upload_failed" : "native_recording_failed", exception);
            Send(completed ? "upload_failed" : "failed");
            try
            {
                // A best-effort report of the failure state with a fresh 10-second timeout; its
                // errors are ignored so that 1 is still returned.
                using var handshake = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await SupportClient.SendAsync(new(
                    "event",
                    caseId,
                    captureId: captureId,
                    state: completed ? "upload_failed" : "failed"), handshake.Token);
            }
            catch
            {
            }
            return 1;
        }
        finally
        {
            // Cancels stop on every exit, which also ends the background input reader.
            stop.Cancel();
        }

        // Writes one status message synchronously, with the elapsed seconds as text in detail; if
        // the write fails, stop is cancelled, because the parent can no longer be told about
        // progress.
        void Send(string state, int elapsed = 0)
        {
            try
            {
                SupportProtocol.WriteAsync(output, new SupportLocalResponse(true, state,
                    caseId, captureId, maxSeconds: SupportProtocol.MaxRecordingSeconds, detail: elapsed.ToString()), CancellationToken.None).GetAwaiter().GetResult();
            }
            catch
            {
                stop.Cancel();
            }
        }
    }

    /// <summary>
    /// Accepts a grant only when it is ok and "authorized", both ids match, the window and process
    /// are positive, maxSeconds is 1..MaxRecordingSeconds, expiresAt is still in the future, and
    /// the executable is not blank.
    /// </summary>
    internal static bool ValidGrant(SupportLocalResponse grant, string? caseId, string? captureId) =>
        grant.ok && grant.state == "authorized" && grant.caseId == caseId && grant.captureId == captureId
        && grant.captureWindow > 0 && grant.captureProcessId > 0 && grant.maxSeconds is > 0 and <= SupportProtocol.MaxRecordingSeconds
        && grant.expiresAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        && !string.IsNullOrWhiteSpace(grant.captureExecutable);
}
