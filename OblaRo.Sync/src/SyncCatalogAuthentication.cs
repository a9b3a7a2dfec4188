/*
 * Signs and checks the messages of the catalog operation exchange with a shared HMAC-SHA256 key.
 * The client builds a request with CreateRequest. The server checks it with VerifyRequest and
 * answers through CreateResponse. The client then checks that answer with VerifyResponse, which
 * ties it to the request by nonce. Each side signs the JSON form of the whole record with an empty
 * Signature, compares signatures in fixed time, and rejects messages outside five minutes of its
 * own clock.
 */
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using OblaRo.Core;

namespace OblaRo.Sync;

public static class SyncCatalogAuthentication
{
 /// <summary>
 /// Allowed clock skew in either direction, with both ends inclusive. With now at 1000 seconds,
 /// Timely accepts timestamps 700 through 1300.
 /// </summary>
 private const int ClockWindowSeconds=300;
 public static SyncCloseoutRequest CreateRequest(CatalogQueueEnvelope envelope,SyncCloseoutPeer peer,DateTimeOffset now)
 {
  CatalogQueueRules.Validate(envelope);peer.Validate();
  // The envelope must name the same client, target and station as the pairing. VerifyRequest
  // repeats this check on the receiving side, and here a mismatch is caught before anything is
  // sent.
  if(envelope.ClientId!=peer.ClientId||envelope.TargetId!=peer.TargetId||envelope.Station!=peer.Station)throw new CloseoutQueueConflictException("The catalog operation does not belong to this station pairing.");
  // The nonce is 32 random bytes written as 64 hex characters, and the response must echo it. The
  // record starts with an empty signature because Sign hashes it in the same form the receiver
  // rebuilds.
  var request=new SyncCloseoutRequest(4,peer.ClientId,Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),now.ToUnixTimeSeconds(),
   JsonSerializer.Serialize(envelope),"");
  return request with{Signature=Sign(request,peer.SharedKeyBase64)};
 }
 public static CatalogQueueEnvelope VerifyRequest(SyncCloseoutRequest? request,SyncCloseoutPeer peer,DateTimeOffset now)
 {
  peer.Validate();
  // The header checks and the signature check all run before the payload is deserialized, so
  // unauthenticated JSON is never parsed. The payload cap is 4,194,304 characters. The signature
  // is recomputed over a copy with an empty Signature, as CreateRequest signed it.
  if(request is null||request.Version!=4||request.ClientId!=peer.ClientId||!CommercialCloseoutQueueRules.IsIdentity(request.Nonce)||request.Payload is null||request.Payload.Length>4*1024*1024||!Timely(request.Timestamp,now)||
   !Matches(request.Signature,Sign(request with{Signature=""},peer.SharedKeyBase64)))throw new AuthenticationException("The catalog operation request is not authenticated for this station.");
  var envelope=JsonSerializer.Deserialize<CatalogQueueEnvelope>(request.Payload)??throw new AuthenticationException("The authenticated catalog operation payload is invalid.");
  CatalogQueueRules.Validate(envelope);
  // A valid signature proves only the pairing key, so the decoded envelope is checked again
  // against the peer's target and station.
  if(envelope.ClientId!=peer.ClientId||envelope.TargetId!=peer.TargetId||envelope.Station!=peer.Station)throw new AuthenticationException("The catalog operation request is not assigned to this station.");
  return envelope;
 }
 public static SyncCatalogResponse CreateResponse(SyncCloseoutRequest request,SyncCloseoutPeer peer,string status,CatalogQueueAcknowledgement? acknowledgement,DateTimeOffset now,
  SyncCloseoutDiagnostic? diagnostic=null)
 {
  // A status that the outcome rules treat as terminal must carry an acknowledgement, and any other
  // status must not. A present acknowledgement's outcome must also map to this same status, so
  // Retry or Review with an acknowledgement is rejected.
  if(status is not("Committed" or "Ignored" or "ProcessedWithOmissions" or "Retry" or "Review")||SyncOperationOutcomes.IsTerminalStatus(status)!=(acknowledgement is not null)||
   (acknowledgement is not null&&status!=SyncOperationOutcomes.Status(acknowledgement.Outcome)))
   throw new ArgumentException("Invalid catalog operation response.");
  // Diagnostic names that are not plain identifiers are emptied before signing. Diagnostic is a
  // public property, so it is part of the serialized record that the signature covers.
  var response=new SyncCatalogResponse(4,peer.ClientId,request.Nonce,now.ToUnixTimeSeconds(),status,acknowledgement,"")
  {
   Diagnostic=diagnostic is null?null:new(DiagnosticName(diagnostic.Table),DiagnosticName(diagnostic.Field),DiagnosticName(diagnostic.Stage))
  };
  return response with{Signature=Sign(response,peer.SharedKeyBase64)};
 }
 public static CatalogQueueAcknowledgement VerifyResponse(SyncCatalogResponse? response,SyncCloseoutRequest request,CatalogQueueEnvelope envelope,SyncCloseoutPeer peer,DateTimeOffset now)
 {
  // The nonce must equal the request's, which ties this answer to one request. Authentication runs
  // before any status is acted on, so diagnostics and outcomes are only ever taken from a signed
  // response.
  if(response is null||response.Version!=4||response.ClientId!=peer.ClientId||response.Nonce!=request.Nonce||!Timely(response.Timestamp,now)||
   !Matches(response.Signature,Sign(response with{Signature=""},peer.SharedKeyBase64)))throw new AuthenticationException("The catalog operation acknowledgement could not be authenticated.");
  // Review writes a trace before throwing a conflict that carries the sanitized table, field and
  // stage names.
  if(response.Status=="Review"){SyncTransactionTrace.Record("Review",DiagnosticName(response.Diagnostic?.Table??""),DiagnosticName(response.Diagnostic?.Field??""),"The server requires review of this maintenance operation.","");
   throw new CloseoutQueueConflictException("The server requires review of this maintenance operation. Its original record remains saved.")
   {Table=DiagnosticName(response.Diagnostic?.Table??""),Field=DiagnosticName(response.Diagnostic?.Field??""),Stage=DiagnosticName(response.Diagnostic?.Stage??"")};}
  // Retry throws instead of returning, so the caller gets no acknowledgement and the queued
  // operation stays pending.
  if(response.Status=="Retry")throw new CloseoutQueueApplyException("The server has not confirmed the catalog operation. The same queued operation will be checked again.",
   DiagnosticName(response.Diagnostic?.Table??""),DiagnosticName(response.Diagnostic?.Field??""),DiagnosticName(response.Diagnostic?.Stage??""));
  // Any other status must be terminal with a matching acknowledgement, which is then checked
  // against the envelope that was sent.
  if(!SyncOperationOutcomes.IsTerminalStatus(response.Status)||response.Acknowledgement is null||response.Status!=SyncOperationOutcomes.Status(response.Acknowledgement.Outcome))
   throw new AuthenticationException("Invalid catalog operation acknowledgement state.");
  CatalogQueueRules.ValidateAcknowledgement(envelope,response.Acknowledgement);
  return response.Acknowledgement;
 }
 public static string CertificatePin(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)=>Convert.ToHexString(SHA256.HashData(certificate.RawData));
 /// <summary>
 /// Validity bounds are compared inclusively in UTC. The pin comparison goes through Matches, so a
 /// pin that fails the identity format check never matches.
 /// </summary>
 public static bool MatchesCertificate(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate,string expectedPin,DateTimeOffset now)
  =>certificate.NotBefore.ToUniversalTime()<=now.UtcDateTime&&certificate.NotAfter.ToUniversalTime()>=now.UtcDateTime&&Matches(expectedPin,CertificatePin(certificate));
 private static bool Timely(long timestamp,DateTimeOffset now)=>timestamp>=now.ToUnixTimeSeconds()-ClockWindowSeconds&&timestamp<=now.ToUnixTimeSeconds()+ClockWindowSeconds;
 /// <summary>
 /// Keeps names of at most 64 ASCII letters, digits or underscores, and turns anything else, null
 /// included, into an empty string. For example, Order_Lines is kept, while Order-Lines becomes
 /// empty.
 /// </summary>
 internal static string DiagnosticName(string? name)=>name is not null&&name.Length<=64&&name.All(c=>char.IsAsciiLetterOrDigit(c)||c=='_')?name:"";
 /// <summary>
 /// The decoded key bytes are zeroed in finally, even when hashing throws.
 /// </summary>
 private static string Sign<T>(T value,string secret){var key=Convert.FromBase64String(secret);try{return Convert.ToHexString(HMACSHA256.HashData(key,JsonSerializer.SerializeToUtf8Bytes(value)));}finally{CryptographicOperations.ZeroMemory(key);}}
 /// <summary>
 /// Both values must pass the identity format check before hex decoding, so bad input returns false
 /// here instead of throwing. FixedTimeEquals then compares without stopping at the first differing
 /// byte.
 /// </summary>
 private static bool Matches(string? value,string expected){if(!CommercialCloseoutQueueRules.IsIdentity(value)||!CommercialCloseoutQueueRules.IsIdentity(expected))return false;return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(value),Convert.FromHexString(expected));}
}
