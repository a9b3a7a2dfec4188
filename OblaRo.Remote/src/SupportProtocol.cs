/*
 * Defines the message format for a support named pipe and helpers for checking what passes through
 * it. Each message is JSON, written with web defaults and sent behind a 4-byte little-endian
 * length prefix, with a 16 KiB limit on each message. WriteAsync and ReadAsync follow the same
 * framing, so the two sides of the pipe must use them as a pair. Also included are a response
 * record, callback language normalization, video type sniffing from header bytes, and validation
 * of pending support requests.
 */
using System.Buffers.Binary;
using System.Text.Json;
namespace OblaRo.Remote;
public sealed record SupportLocalResponse(bool ok,string state,string? caseId=null,string? captureId=null,
int maxSeconds=SupportProtocol.MaxRecordingSeconds,long expiresAt=0,string? detail=null,string? captureExecutable=null,
string? storeName=null,long captureWindow=0,int captureProcessId=0)
{
 public bool languageSelectionSupported{get;init;}
 public string? code{get;init;}
 public int httpStatus{get;init;}
 public bool detailsAccepted{get;init;}=true;
 public string? diagnosticReportId{get;init;}
 public string? diagnosticSha256{get;init;}
 public string? diagnosticRequestId{get;init;}
 public string? diagnosticDisplayState{get;init;}
 public SupportDeviceCheck? supportDeviceCheck{get;init;}
}
public static class SupportCallbackLanguage
{
 public const string Default="es";
 /// <summary>
 /// A null language becomes "es". "en" and "es" are returned unchanged, and any other value such as
 /// "fr" throws.
 /// </summary>
 public static string Normalize(string? language)=>language switch
 {
  "en"=>language,
  null or Default=>Default,
  _=>throw new InvalidDataException("Unsupported support callback language.")
 };
}
public static class SupportProtocol
{
 public const string PipeName="OblaRo.Support.v1";
 public const int MaxRecordingSeconds=300;
 // 25 MiB.
 public const long MaxVideoBytes=26_214_400;
 public const string CaptureReadyProperty="OblaRo.Support.CaptureReady.v1";
 public const string CaptureRevisionProperty="OblaRo.Support.CaptureRevision.v1";
 public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 public static async Task WriteAsync<T>(Stream stream,T value,CancellationToken token)
 {
  // The size is checked after serializing, so an oversized message throws before any bytes reach
  // the stream.
  var b=JsonSerializer.SerializeToUtf8Bytes(value,Json); if(b.Length>16*1024)throw new InvalidDataException("Support message exceeds limit.");
  var h=new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(h,b.Length); await stream.WriteAsync(h,token); await stream.WriteAsync(b,token);
  await stream.FlushAsync(token);
 }
 public static async Task<T> ReadAsync<T>(Stream stream,CancellationToken token)
 {
  var h=new byte[4]; await stream.ReadExactlyAsync(h,token); int n=BinaryPrimitives.ReadInt32LittleEndian(h);
  // Negative or corrupt prefixes are rejected here. The lower bound of 2 matches the smallest JSON
  // object, "{}".
  if(n<2||n>16*1024)throw new InvalidDataException("Invalid support message size."); var b=new byte[n]; await stream.ReadExactlyAsync(b,token);
  // A body of literal null deserializes to null and is rejected.
  return JsonSerializer.Deserialize<T>(b,Json)??throw new InvalidDataException("Invalid support message.");
 }
 public static string? VideoContentType(ReadOnlySpan<byte> header)
 {
  if(header.Length<12)return null;
  // RIFF/AVI.
  if(header[..4].SequenceEqual("RIFF"u8)&&header[8..12].SequenceEqual("AVI "u8))return "video/x-msvideo";
  // MP4 major brand box.
  if(header[4..8].SequenceEqual("ftyp"u8)&&BinaryPrimitives.ReadUInt32BigEndian(header)>=16)return "video/mp4";
  return null;
 }
 public static bool IsGuid(string? value)=>Guid.TryParse(value,out _);
 /// <summary>
 /// A null pending fails the pattern. Otherwise it needs consent, maxSeconds from 1 to 300, GUID
 /// ids, a capability of 32 to 512 characters, and an expiresAt later than now in Unix
 /// milliseconds.
 /// </summary>
 public static bool Valid(SupportPending? pending)=>pending is {consentRequired:true,maxSeconds:>0 and <=MaxRecordingSeconds}
  && IsGuid(pending.caseId)&&IsGuid(pending.commandId)
  && pending.capability is {Length:>=32 and <=512}&&pending.expiresAt>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
