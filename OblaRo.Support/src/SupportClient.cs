/*
 * Sends one request over the local pipe "OblaRo.Support.v1" and checks the server process's
 * executable path before writing anything. It can then stream a video file and reads back a single
 * response. Each local failure becomes a SupportGatewayException whose Data records a code, the
 * stage reached, a native error and whether the request may already have gone out. Cancellation by
 * the caller propagates unchanged. Event appends these details to a daily JSONL file under Root.
 */
using System.IO;
using System.Windows;

namespace OblaRo.Support;

static class SupportClient {
  internal static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"OblaRo","Support");
  [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true)] static extern bool GetNamedPipeServerProcessId(IntPtr pipe,out uint pid);
  [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true)] static extern IntPtr OpenProcess(uint access,bool inherit,uint pid);
  [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true,CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr process,uint flags,System.Text.StringBuilder name,ref int size);
  [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
  /// <summary>
  /// Stage values are stored by name in the exception's Data and read back by Event.
  /// </summary>
  internal enum LocalStage{Connect,IdentityLookup,IdentityOpen,IdentityImage,IdentityPath,RequestWrite,VideoRead,VideoWrite,ResponseRead}
  public static async Task<Remote.SupportLocalResponse> SendAsync(Remote.SupportLocalRequest request,CancellationToken token,string? video=null,string? serverExecutable=null) {
    // The 55-second limit covers connecting, identity checking and the whole exchange. The limit
    // is linked to the caller's token, so the catch filters can tell caller cancellation, which is
    // rethrown, from expiry of the limit, which is classified as a timeout.
    using var limit=CancellationTokenSource.CreateLinkedTokenSource(token); limit.CancelAfter(TimeSpan.FromSeconds(55));
    using var pipe=new System.IO.Pipes.NamedPipeClientStream(".","OblaRo.Support.v1",System.IO.Pipes.PipeDirection.InOut,System.IO.Pipes.PipeOptions.Asynchronous);
    // A connect that exceeds 4000 ms throws TimeoutException, which Classify reports as
    // SUPPORT_PIPE_CONNECT_TIMEOUT.
    try{await pipe.ConnectAsync(4000,limit.Token);}
    catch(OperationCanceledException) when(token.IsCancellationRequested){throw;}
    catch(Exception error) when(LocalFailure(error)){throw Classify(error,LocalStage.Connect,false,limit.IsCancellationRequested);}
    string expected=serverExecutable??Path.Combine(AppContext.BaseDirectory,"OblaRo.RemoteClient.exe");
    // The identity check is passed as a delegate, so the exchange works on any Stream and runs the
    // check before the first write.
    return await ExchangeConnectedAsync(pipe,request,token,limit.Token,()=>VerifyServer(pipe,expected),video);
  }
  static void VerifyServer(System.IO.Pipes.NamedPipeClientStream pipe,string expected) {
    // The pipe stays open for the whole method, so the raw handle remains valid for this query.
    if(!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(),out uint pid))throw IdentityFailure(LocalStage.IdentityLookup,System.Runtime.InteropServices.Marshal.GetLastPInvokeError());
    // This only checks that the process exists. GetProcessById throws ArgumentException when no
    // process has that id, and the object is disposed at once.
    try{using var process=System.Diagnostics.Process.GetProcessById((int)pid);}
    catch(Exception error) when(error is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) {
      throw Failure("SUPPORT_IDENTITY_LOOKUP_FAILED",LocalStage.IdentityLookup,false,NativeError(error),error);
    }
    // 0x1000 is PROCESS_QUERY_LIMITED_INFORMATION, which is enough for QueryFullProcessImageName.
    var handle=OpenProcess(0x1000,false,pid);
    if(handle==IntPtr.Zero)throw IdentityFailure(LocalStage.IdentityOpen,System.Runtime.InteropServices.Marshal.GetLastPInvokeError());
    try{
      // The buffer holds 32768 characters. size goes in as the capacity and comes back as the
      // length written.
      var image=new System.Text.StringBuilder(32768); int size=image.Capacity;
      if(!QueryFullProcessImageName(handle,0,image,ref size))throw IdentityFailure(LocalStage.IdentityImage,System.Runtime.InteropServices.Marshal.GetLastPInvokeError());
      RequireExactServerImage(expected,image.ToString());
    } finally{CloseHandle(handle);}
  }
  internal static Remote.SupportGatewayException IdentityFailure(LocalStage stage,int nativeError) {
    // Native error 5 (access denied) takes precedence over the stage-specific codes.
    string code=nativeError==5?"SUPPORT_IDENTITY_ACCESS_DENIED":
      stage==LocalStage.IdentityOpen?"SUPPORT_IDENTITY_OPEN_FAILED":
      stage==LocalStage.IdentityImage?"SUPPORT_IDENTITY_IMAGE_FAILED":
      "SUPPORT_IDENTITY_LOOKUP_FAILED";
    return Failure(code,stage,false,nativeError);
  }
  internal static void RequireExactServerImage(string expected,string observed) {
    // Only letter case is ignored. The paths are not normalized, so the same file reached through
    // a different path form counts as a mismatch.
    if(!string.Equals(observed,expected,StringComparison.OrdinalIgnoreCase))throw Failure("SUPPORT_IDENTITY_PATH_MISMATCH",LocalStage.IdentityPath,false);
  }
  internal static async Task<Remote.SupportLocalResponse> ExchangeConnectedAsync(Stream pipe,
      Remote.SupportLocalRequest request,CancellationToken callerToken,CancellationToken limitToken,
      Action verifyIdentity,string? video=null) {
    // mayHaveBeenSent turns true just before the write starts, because a partial write may already
    // have reached the server. Identity failures therefore report false.
    LocalStage stage=LocalStage.IdentityLookup; bool mayHaveBeenSent=false;
    try{
      verifyIdentity();
      stage=LocalStage.RequestWrite; mayHaveBeenSent=true;
      await Remote.SupportProtocol.WriteAsync(pipe,request,limitToken);
      if(video!=null){
        stage=LocalStage.VideoRead;
        await using var input=File.OpenRead(video);
        // The file must be exactly request.bytes long and at most 25 MiB (26,214,400 bytes).
        // Otherwise InvalidDataException is classified as SUPPORT_LOCAL_PROTOCOL_INVALID at the
        // VideoRead stage.
        if(input.Length!=request.bytes||input.Length>25*1024*1024)throw new InvalidDataException();
        stage=LocalStage.VideoWrite;
        await input.CopyToAsync(pipe,limitToken);
        // The flush pushes all video bytes out before the response is awaited.
        await pipe.FlushAsync(limitToken);
      }
      stage=LocalStage.ResponseRead;
      return await Remote.SupportProtocol.ReadAsync<Remote.SupportLocalResponse>(pipe,limitToken);
    } catch(OperationCanceledException) when(callerToken.IsCancellationRequested){throw;}
    catch(Remote.SupportGatewayException){throw;}
    catch(Exception error) when(LocalFailure(error)){
      // Exceptions already classified, such as identity failures, pass through above. Types
      // outside LocalFailure propagate unwrapped.
      throw Classify(error,stage,mayHaveBeenSent,limitToken.IsCancellationRequested);
    }
  }
  /// <summary>
  /// Only these types are converted into SupportGatewayException. FileNotFoundException and
  /// EndOfStreamException qualify because they derive from IOException.
  /// </summary>
  static bool LocalFailure(Exception error)=>
    error is IOException or TimeoutException or OperationCanceledException or
      System.ComponentModel.Win32Exception or UnauthorizedAccessException or
      System.Text.Json.JsonException or InvalidDataException;
  internal static Remote.SupportGatewayException Classify(Exception error,LocalStage stage,
      bool mayHaveBeenSent,bool timedOut=false) {
    int nativeError=NativeError(error);
    // Precedence runs timeout, then connect failure, then closed stream, then access denied, then
    // protocol, then generic I/O. Native errors 109, 232 and 233 are the broken, closing and
    // unconnected pipe errors. For example, an IOException with HResult 0x8007006D yields 109 and
    // becomes SUPPORT_STREAM_CLOSED.
    string code=timedOut||error is OperationCanceledException or TimeoutException
      ? stage==LocalStage.Connect?"SUPPORT_PIPE_CONNECT_TIMEOUT":"SUPPORT_LOCAL_TIMEOUT"
      : stage==LocalStage.Connect?"SUPPORT_PIPE_CONNECT_FAILED"
      : error is EndOfStreamException || error is IOException &&
        nativeError is 109 or 232 or 233
          ?"SUPPORT_STREAM_CLOSED"
        : error is UnauthorizedAccessException || nativeError==5
          ?"SUPPORT_LOCAL_ACCESS_DENIED"
          :error is InvalidDataException or System.Text.Json.JsonException
            ?"SUPPORT_LOCAL_PROTOCOL_INVALID":"SUPPORT_LOCAL_IO_FAILED";
    return Failure(code,stage,mayHaveBeenSent,nativeError,error);
  }
  /// <summary>
  /// For non-Win32 exceptions, only HResults whose upper half is 0x8007 carry a Win32 code. For
  /// example, 0x80070005 gives 5, and any other HResult gives 0.
  /// </summary>
  static int NativeError(Exception error) =>
    error is System.ComponentModel.Win32Exception native
      ? Math.Max(0,native.NativeErrorCode)
      : (error.HResult&unchecked((int)0xFFFF0000))==unchecked((int)0x8007_0000) ? error.HResult&0xFFFF : 0;
  static Remote.SupportGatewayException Failure(string code,LocalStage stage,bool mayHaveBeenSent,
      int nativeError=0,Exception? source=null) {
    // The message is null, and the Data keys set here are the ones Event reads.
    var failure=new Remote.SupportGatewayException(null,code);
    failure.Data["Support.Stage"]=stage.ToString();
    failure.Data["Support.NativeError"]=Math.Max(0,nativeError);
    failure.Data["Support.RequestMayHaveBeenSent"]=mayHaveBeenSent;
    if(source!=null)failure.Data["Support.SourceErrorType"]=source.GetType().Name;
    return failure;
  }
  /// <summary>
  /// Only 1 to 80 ASCII letters, digits or underscores pass; anything else is logged as null.
  /// </summary>
  static string? SafeDiagnostic(object? value) =>
    value is string text && text.Length is > 0 and <=80 &&
        text.All(c=>c is>='A' and <='Z' or>='a' and <='z' or>='0' and <='9' or '_')
      ? text
      : null;
  /// <summary>Appends one JSONL diagnostic event to the daily events file.</summary>
  public static void Event(string caseId,string state,Exception? error=null) {
    // All logging failures are swallowed, so Event never throws to its caller. The file name uses
    // the UTC date, for example 20240131.jsonl.
    try {
      string folder=Path.Combine(Root,"Events");
      Directory.CreateDirectory(folder);
      using var file=new FileStream(Path.Combine(folder,DateTime.UtcNow.ToString("yyyyMMdd")+".jsonl"),
        FileMode.Append,FileAccess.Write);
      file.Write(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new{ts=DateTimeOffset.UtcNow,component="SupportCapture",caseId,state,
        errorType=error?.GetType().Name,
        code=SafeDiagnostic((error as Remote.SupportGatewayException)?.Code),
        stage=SafeDiagnostic(error?.Data["Support.Stage"]),
        nativeError=error?.Data["Support.NativeError"] is int nativeError and>=0?nativeError:0,
        requestMayHaveBeenSent=error?.Data["Support.RequestMayHaveBeenSent"] as bool?,
        sourceErrorType=SafeDiagnostic(error?.Data["Support.SourceErrorType"]),
        error?.TargetSite?.Name,
        error?.StackTrace}));
      // Each event ends with a newline so the file stays one JSON object per line.
      file.WriteByte((byte)'\n');
      // Flush(true) also asks the OS to write the data through to disk.
      file.Flush(true);
    } catch {}
  }
}
