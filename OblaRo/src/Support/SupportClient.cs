/*
 * Sends one request to a local support server over the named pipe "OblaRo.Support.v1" and returns
 * its response. The whole exchange is capped at 55 seconds, and connecting at 4 seconds. Before
 * anything is written, the pipe server's process image path must exactly match the expected
 * executable. The request may be followed by a video file, then the response is read. Local
 * failures become SupportGatewayException values whose Data carries the stage, native error and
 * whether the request may have been sent, and Event appends these to a daily JSON-lines log.
 */
using OblaRo.Remote;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace OblaRo.Support;

internal static class SupportClient
{
    /// <summary>
    /// Marks how far an exchange got. The stage is stored as text in the exception's Data and
    /// copied into event logs.
    /// </summary>
    internal enum LocalStage
    {
        Connect,
        IdentityLookup,
        IdentityOpen,
        IdentityImage,
        IdentityPath,
        RequestWrite,
        VideoRead,
        VideoWrite,
        ResponseRead
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(nint pipe, out uint pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Event writes its daily files to an Events folder under this root.
    /// </summary>
    internal static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OblaRo", "Support");

    public static async Task<SupportLocalResponse> SendAsync(
        SupportLocalRequest request,
        CancellationToken token,
        string? video = null,
        string? serverExecutable = null)
    {
        // Links the caller's token so either the caller or the 55-second cap can stop the
        // exchange; later catches tell the two apart.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(TimeSpan.FromSeconds(55));
        using var pipe = new NamedPipeClientStream(
        ".",
        "OblaRo.Support.v1",
        PipeDirection.InOut,
        PipeOptions.Asynchronous);
        try
        {
            // A connect that outlasts 4000 ms is classified as SUPPORT_PIPE_CONNECT_TIMEOUT,
            // because Classify treats TimeoutException as a timeout.
            await pipe.ConnectAsync(4000, limit.Token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancellation by the caller reaches the caller as plain cancellation, not as a
            // gateway error.
            throw;
        }
        catch (Exception exception) when (LocalFailure(exception))
        {
            throw Classify(
                exception,
                LocalStage.Connect,
                false,
                limit.IsCancellationRequested);
        }
        // The default expected server is OblaRo.RemoteClient.exe beside the application's base
        // directory.
        var expected = serverExecutable
            ?? Path.Combine(AppContext.BaseDirectory, "OblaRo.RemoteClient.exe");
        // Verification is passed as a delegate so it runs inside the exchange's error handling,
        // before any byte of the request is written.
        return await ExchangeConnectedAsync(
            pipe,
            request,
            token,
            limit.Token,
            () => VerifyServer(pipe, expected),
            video);
    }

    /// <summary>
    /// Reads the server's process id from the pipe handle, confirms the process exists, opens it
    /// and compares its full image path with the expected one. Each step that fails throws an
    /// identity failure tagged with its stage.
    /// </summary>
    private static void VerifyServer(NamedPipeClientStream pipe, string expected)
    {
        if (!GetNamedPipeServerProcessId(
            pipe.SafePipeHandle.DangerousGetHandle(),
            out var serverProcessId))
            throw IdentityFailure(
            LocalStage.IdentityLookup,
            Marshal.GetLastPInvokeError());
        try
        {
            // The unchecked cast turns ids above int.MaxValue negative, which makes GetProcessById
            // throw and gives SUPPORT_IDENTITY_LOOKUP_FAILED. The Process is disposed at once, so
            // this only checks that the id exists.
            using var _ = Process.GetProcessById(unchecked((int)serverProcessId));
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or Win32Exception)
        {
            throw Failure(
            "SUPPORT_IDENTITY_LOOKUP_FAILED",
            LocalStage.IdentityLookup,
            false,
            NativeError(exception),
            exception);
        }
        var process = OpenProcess(0x1000, false, serverProcessId);
        if (process == nint.Zero)
            throw IdentityFailure(
            LocalStage.IdentityOpen,
            Marshal.GetLastPInvokeError());
        try
        {
            // The buffer holds 32768 characters. Size is passed in as the capacity and updated by
            // the call to the length written.
            var path = new StringBuilder(32768);
            var size = path.Capacity;
            if (!QueryFullProcessImageName(process, 0, path, ref size))
                throw IdentityFailure(
                LocalStage.IdentityImage,
                Marshal.GetLastPInvokeError());
            RequireExactServerImage(expected, path.ToString());
        }
        finally
        {
            // Runs even when the path check throws, so the process handle is always released after
            // a successful open.
            CloseHandle(process);
        }
    }

    /// <summary>
    /// Native error 5 gives SUPPORT_IDENTITY_ACCESS_DENIED at any stage. Otherwise the code follows
    /// the stage, and IdentityLookup or any other stage falls back to the lookup code. For example,
    /// IdentityImage with error 6 gives SUPPORT_IDENTITY_IMAGE_FAILED.
    /// </summary>
    internal static SupportGatewayException IdentityFailure(LocalStage stage, int nativeError) =>
        Failure(
        nativeError == 5 ? "SUPPORT_IDENTITY_ACCESS_DENIED" :
        stage switch
        {
            LocalStage.IdentityOpen => "SUPPORT_IDENTITY_OPEN_FAILED",
            LocalStage.IdentityImage => "SUPPORT_IDENTITY_IMAGE_FAILED",
            _ => "SUPPORT_IDENTITY_LOOKUP_FAILED"
        },
        stage,
        false,
        nativeError);

    /// <summary>
    /// The paths are not normalized, so they must match character for character apart from letter
    /// case.
    /// </summary>
    internal static void RequireExactServerImage(string expected, string observed)
    {
        if (!string.Equals(observed, expected, StringComparison.OrdinalIgnoreCase))
            throw Failure(
            "SUPPORT_IDENTITY_PATH_MISMATCH",
            LocalStage.IdentityPath,
            false);
    }

    /// <summary>
    /// Runs identity check, request write, optional video copy and response read in that order.
    /// Stage always holds the step last entered, so the catch can report where the failure
    /// happened.
    /// </summary>
    internal static async Task<SupportLocalResponse> ExchangeConnectedAsync(
        Stream pipe,
        SupportLocalRequest request,
        CancellationToken callerToken,
        CancellationToken limitToken,
        Action verifyIdentity,
        string? video = null)
    {
        // Starts at IdentityLookup so that a local failure thrown by verifyIdentity is attributed
        // to the identity phase.
        var stage = LocalStage.IdentityLookup;
        var mayHaveBeenSent = false;
        try
        {
            verifyIdentity();
            stage = LocalStage.RequestWrite;
            // Set before the write starts, because a partial write may already have reached the
            // server.
            mayHaveBeenSent = true;
            await SupportProtocol.WriteAsync(pipe, request, limitToken);
            if (video != null)
            {
                stage = LocalStage.VideoRead;
                await using var input = File.OpenRead(video);
                // The file must be exactly request.bytes long and no larger than 26,214,400 bytes
                // (25 × 1024 × 1024). A 30 MiB file, or one whose length differs from the request,
                // gives SUPPORT_LOCAL_PROTOCOL_INVALID at stage VideoRead.
                if (input.Length != request.bytes || input.Length > 26_214_400)
                    throw new InvalidDataException();
                stage = LocalStage.VideoWrite;
                await input.CopyToAsync(pipe, limitToken);
                // Flushes so every video byte is pushed through before the code waits for the
                // response.
                await pipe.FlushAsync(limitToken);
            }
            stage = LocalStage.ResponseRead;
            return await SupportProtocol.ReadAsync<SupportLocalResponse>(
                pipe,
                limitToken);
        }
        catch (OperationCanceledException) when (callerToken.IsCancellationRequested)
        {
            throw;
        }
        catch (SupportGatewayException)
        {
            // Errors that are already classified, such as identity failures, pass through
            // unchanged so they are not reclassified.
            throw;
        }
        catch (Exception exception) when (LocalFailure(exception))
        {
            throw Classify(
                exception,
                stage,
                mayHaveBeenSent,
                limitToken.IsCancellationRequested);
        }
    }

    /// <summary>
    /// Only I/O, invalid data, timeout, cancellation, access and JSON errors are classified;
    /// anything else propagates unwrapped.
    /// </summary>
    private static bool LocalFailure(Exception error) =>
        error is IOException or InvalidDataException or TimeoutException or OperationCanceledException
            or Win32Exception or UnauthorizedAccessException or JsonException;

    /// <summary>
    /// The checks apply in order: timeout first (cancellation, TimeoutException, or the limit
    /// having fired), then connect failure, stream closed, access denied and protocol invalid, with
    /// I/O failure as the fallback. For example, an IOException with HResult 0x800700E8 at
    /// ResponseRead yields native 232 and gives SUPPORT_STREAM_CLOSED. Any error raised after the
    /// 55-second limit fires gives SUPPORT_LOCAL_TIMEOUT.
    /// </summary>
    internal static SupportGatewayException Classify(
        Exception error,
        LocalStage stage,
        bool mayHaveBeenSent,
        bool timedOut = false)
    {
        var nativeError = NativeError(error);
        var code = error is
            OperationCanceledException or TimeoutException || timedOut
        ? stage == LocalStage.Connect
            ? "SUPPORT_PIPE_CONNECT_TIMEOUT"
            : "SUPPORT_LOCAL_TIMEOUT"
        : stage == LocalStage.Connect
        ? "SUPPORT_PIPE_CONNECT_FAILED"
        : error is EndOfStreamException
            || error is IOException
            && (nativeError is 109 or 232 or 233)
        ? "SUPPORT_STREAM_CLOSED"
        : error is UnauthorizedAccessException || nativeError == 5
        ? "SUPPORT_LOCAL_ACCESS_DENIED"
        : error is InvalidDataException or JsonException
        ? "SUPPORT_LOCAL_PROTOCOL_INVALID"
        : "SUPPORT_LOCAL_IO_FAILED";
        return Failure(code, stage, mayHaveBeenSent, nativeError, error);
    }

    /// <summary>
    /// Takes a Win32Exception code, clamped at zero, or the low 16 bits of an HResult in the 0x8007
    /// range; any other error gives 0. For example, 0x80070005 gives 5.
    /// </summary>
    private static int NativeError(Exception error) =>
        error is Win32Exception native
        ? Math.Max(0, native.NativeErrorCode)
        : (error.HResult & unchecked((int)0xffff0000)) == unchecked((int)0x80070000)
        ? error.HResult & 0xffff
        : 0;

    private static SupportGatewayException Failure(
        string code,
        LocalStage stage,
        bool mayHaveBeenSent,
        int nativeError = 0,
        Exception? source = null)
    {
        // The exception has no message. Callers read the code and the Data entries.
        var exception = new SupportGatewayException(null, code);
        exception.Data["Support.Stage"] = stage.ToString();
        exception.Data["Support.NativeError"] = Math.Max(0, nativeError);
        exception.Data["Support.RequestMayHaveBeenSent"] = mayHaveBeenSent;
        // Only the source's type name is kept, not its message.
        if (source != null)
            exception.Data["Support.SourceErrorType"] = source.GetType().Name;
        return exception;
    }

    /// <summary>
    /// Passes only strings of 1 to 80 ASCII letters, digits or underscores. This lets codes and
    /// stage names through and turns any other value into null.
    /// </summary>
    private static string? SafeDiagnostic(object? value) =>
        value is string text
        && text.Length is > 0 and <= 80
        && text.All(character =>
        (character is >= 'A' and <= 'Z')
        || (character is >= 'a' and <= 'z')
        || (character is >= '0' and <= '9')
        || character == '_')
        ? text
        : null;

    /// <summary>
    /// Appends one JSON object and a newline to a file named after the current UTC day. Any failure
    /// is swallowed, so logging never throws into the caller.
    /// </summary>
    public static void Event(string caseId, string state, Exception? error = null)
    {
        try
        {
            var directory = Path.Combine(Root, "Events");
            Directory.CreateDirectory(directory);
            using var stream = new FileStream(
            Path.Combine(directory, DateTime.UtcNow.ToString("yyyyMMdd") + ".jsonl"),
            FileMode.Append,
            FileAccess.Write,
            FileShare.Read);
            stream.Write(JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                at = DateTimeOffset.UtcNow,
                kind = "SupportCapture",
                caseId,
                state,
                errorType = error?.GetType().Name,
                errorCode = SafeDiagnostic(
                error is SupportGatewayException code ? code.Code : null),
                stage = SafeDiagnostic(error?.Data["Support.Stage"]),
                nativeError = error?.Data["Support.NativeError"] is int native
                && native >= 0
                ? native
                : 0,
                requestMayHaveBeenSent = error?.Data[
                "Support.RequestMayHaveBeenSent"] as bool?,
                sourceExceptionType = SafeDiagnostic(error?.Data["Support.SourceErrorType"]),
                throwSite = error?.TargetSite?.Name,
                stackTrace = error?.StackTrace
                 }));
            stream.WriteByte((byte)'\n');
            // Flushing with true pushes the line through to disk before the stream closes.
            stream.Flush(true);
        }
        catch
        {
        }
    }
}
