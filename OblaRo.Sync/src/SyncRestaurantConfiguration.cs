/*
 * Runs a signed, HMAC-authenticated request and response exchange that lets a station ask a
 * configuration source for updated restaurant and QR configuration. On the client, ExchangeAsync
 * opens a pinned TLS connection, builds and signs the query with Create, then checks the reply
 * with VerifyResponse. On the server, Verify authenticates the request and binds its embedded
 * identities to the approved peer, and Respond signs a state that echoes the request nonce. Both
 * sides sign with Sign over the JSON of a record whose Signature is empty, so the two sides must
 * serialize identically.
 */
using OblaRo.Core;
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Sync;

public sealed record SyncRestaurantConfigurationState(int Format,string Status,string Revision,string PayloadHash,string PayloadHex,bool QrEnabled,string QrRevision,string QrHash,string QrDeliveryHex,string ObservationId,string ObservationHash,string? ErrorCode=null){
public decimal? ServiceChargePercent{get;init;}
public string? ServiceChargeTitle{get;init;}}
public sealed record SyncRestaurantConfigurationResponse(int Version,string ClientId,string Nonce,long Timestamp,SyncRestaurantConfigurationState State,string Signature);
public static class SyncRestaurantConfigurationProtocol{
/// <summary>
/// MaximumFrame caps both the request payload length and the response frame read by ExchangeAsync.
/// </summary>
public const int Version=6;public const int MaximumFrame=4_500_000;
/// <summary>
/// Accepts exactly 64 hex characters of either case, which is the length of a hex-encoded SHA-256
/// or HMACSHA256 value.
/// </summary>
static bool Hash(string? v)=>v is{Length:64}&&v.All(Uri.IsHexDigit);
/// <summary>
/// An empty string passes and stands for no known revision, while null is rejected.
/// </summary>
static bool Revision(string? v)=>v!=null&&(v.Length==0||RestaurantCentralConfiguration.GuidId(v));
static bool OptionalHash(string? v)=>v!=null&&(v.Length==0||Hash(v));
public static void Validate(SyncRestaurantConfigurationQuery query){
if(query is null||query.Format!=1||!Revision(query.KnownRevision)||!OptionalHash(query.KnownHash)||!Revision(query.KnownQrRevision)||!OptionalHash(query.KnownQrHash))throw new InvalidDataException("Invalid configuration query.");
// The value returned by ReadBaseline is ignored here; Verify reads it again to compare its station
// with the peer.
if(query.Baseline is{}b){if(!RestaurantCentralConfiguration.GuidId(b.ObservationId))throw new InvalidDataException("Invalid original baseline identity.");RestaurantCentralConfiguration.ReadBaseline(b.PayloadHex,b.PayloadHash);}
if(query.QrRequest is{}request)RestaurantQrStationProvisioning.Validate(request);
// The configuration receipt and the QR receipt get the same check, and either may be absent.
foreach(var applied in new[]{query.Applied,query.QrApplied}){if(applied!=null&&(!RestaurantCentralConfiguration.GuidId(applied.Revision)||!Hash(applied.PayloadHash)))throw new InvalidDataException("Invalid original application receipt.");}
}
public static SyncCloseoutRequest Create(SyncCloseoutPeer peer,SyncRestaurantConfigurationQuery query,DateTimeOffset now){
peer.Validate();Validate(query);
// The nonce is 32 random bytes, giving 64 hex characters, which satisfies the Hash check in
// Verify. The record is signed while Signature is empty, matching how Verify recomputes it.
SyncCloseoutRequest request=new(Version,peer.ClientId,Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),now.ToUnixTimeMilliseconds(),JsonSerializer.Serialize(query,RestaurantCentralConfiguration.JsonOptions()),"");
return request with{Signature=Sign(request,peer.SharedKeyBase64)};
}
public static SyncRestaurantConfigurationQuery Verify(SyncCloseoutRequest request,SyncCloseoutPeer peer,DateTimeOffset now){
// Timely allows five minutes either way, inclusive: with now at 1,000,000 ms, timestamps from
// 700,000 to 1,300,000 pass. The signature is recomputed over the request with Signature cleared.
peer.Validate();if(request is null||request.Version!=Version||request.ClientId!=peer.ClientId||!Hash(request.Nonce)||!Timely(request.Timestamp,now)||request.Payload is null||request.Payload.Length>MaximumFrame||!Equal(request.Signature,Sign(request with{Signature=""},peer.SharedKeyBase64)))throw new AuthenticationException("The configuration source could not be authenticated.");
var query=RestaurantCentralConfiguration.ReadExact<SyncRestaurantConfigurationQuery>(Encoding.UTF8.GetBytes(request.Payload),MaximumFrame);Validate(query);
// The QR request must name the same client, target, server target and station as the peer whose
// key signed the request.
if(query.QrRequest is{}qr&&(qr.ClientId!=peer.ClientId||qr.TargetId!=peer.TargetId||qr.ServerTargetId!=peer.ServerTargetId||qr.Station!=peer.Station))throw new AuthenticationException("The QR receiver belongs to another approved peer.");
if(query.Baseline is{}baseline&&RestaurantCentralConfiguration.ReadBaseline(baseline.PayloadHex,baseline.PayloadHash).Station!=peer.Station)throw new AuthenticationException("The floor observation belongs to another station.");
return query;
}
public static SyncRestaurantConfigurationResponse Respond(SyncCloseoutRequest request,SyncCloseoutPeer peer,SyncRestaurantConfigurationState state,DateTimeOffset now){
// The response echoes the request nonce so that VerifyResponse can tie it to this exact request.
if(state.Format!=1)throw new InvalidDataException("Invalid configuration result.");
var response=new SyncRestaurantConfigurationResponse(Version,peer.ClientId,request.Nonce,now.ToUnixTimeMilliseconds(),state,"");
return response with{Signature=Sign(response,peer.SharedKeyBase64)};
}
public static SyncRestaurantConfigurationState VerifyResponse(SyncRestaurantConfigurationResponse result,SyncCloseoutRequest request,SyncCloseoutPeer peer,DateTimeOffset now){
if(result is null||
   result.Version!=Version||
   result.ClientId!=peer.ClientId||
   result.Nonce!=request.Nonce||
   !Timely(result.Timestamp,now)||
   !Equal(result.Signature,Sign(result with{Signature=""},peer.SharedKeyBase64))||
   result.State?.Format!=1)throw new AuthenticationException("The original configuration response was not confirmed.");
var state=result.State;
// Status must be one of five fixed values. ObservationId and ObservationHash may be null but must
// be well formed when present.
if(state.Status is not("Updated" or "Unchanged" or "NotConfigured" or "Unavailable" or "Review")||!Revision(state.Revision)||!OptionalHash(state.PayloadHash)||!Revision(state.QrRevision)||!OptionalHash(state.QrHash)||state.ObservationId!=null&&!RestaurantCentralConfiguration.GuidId(state.ObservationId)||state.ObservationHash!=null&&!Hash(state.ObservationHash))throw new InvalidDataException("Configuration response identities are invalid.");
if(state.ServiceChargePercent is{} percent)RestaurantGratuity.Validate(new RestaurantGratuityPolicy(percent,0){Title=state.ServiceChargeTitle});
// When a body is delivered, its own revision must equal the revision stated in the response.
if(state.PayloadHex!=null&&RestaurantCentralConfiguration.Read(state.PayloadHex,state.PayloadHash).Revision!=state.Revision)throw new InvalidDataException("Configuration revision differs from its original body.");
// The QR delivery is decoded against QrHash and parsed with a 2,000,000 byte cap. Its identity
// must match both the stated QrRevision and this peer.
if(state.QrDeliveryHex is{}delivery){var bytes=RestaurantCentralConfiguration.Decode(delivery,state.QrHash!);var value=RestaurantCentralConfiguration.ReadExact<RestaurantQrStationDelivery>(bytes,2_000_000);RestaurantQrConfiguration.ValidateIdentity(value.Identity);if(value.Identity.Revision!=state.QrRevision||value.Identity.ClientId!=peer.ClientId||value.Identity.TargetId!=peer.TargetId||value.Identity.ServerTargetId!=peer.ServerTargetId||value.Identity.Station!=peer.Station)throw new InvalidDataException("QR delivery target differs from this approved station.");}
return state;
}
static bool Timely(long at,DateTimeOffset now)=>at>=now.ToUnixTimeMilliseconds()-300_000&&at<=now.ToUnixTimeMilliseconds()+300_000;
/// <summary>
/// A value that is not 64 hex characters returns false before FromHexString can throw.
/// FixedTimeEquals compares without stopping at the first differing byte.
/// </summary>
static bool Equal(string value,string expected)=>Hash(value)&&CryptographicOperations.FixedTimeEquals(Convert.FromHexString(value),Convert.FromHexString(expected));
/// <summary>
/// The decoded key is zeroed in finally, even if hashing throws.
/// </summary>
static string Sign<T>(T value,string secret){var key=Convert.FromBase64String(secret);try{return Convert.ToHexString(HMACSHA256.HashData(key,JsonSerializer.SerializeToUtf8Bytes(value)));}finally{CryptographicOperations.ZeroMemory(key);}}
public static async Task<SyncRestaurantConfigurationState> ExchangeAsync(SyncCloseoutClientSettings settings,SyncRestaurantConfigurationQuery query,CancellationToken cancellation=default){
settings.Validate();
// A single 20 second budget, linked to the caller's token, covers connect, handshake, write and
// read.
using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation);timeout.CancelAfter(TimeSpan.FromSeconds(20));
using var client=new TcpClient();await client.ConnectAsync(settings.Host,settings.Port,timeout.Token);
// The policy-errors argument is discarded, so a certificate is accepted only by MatchesCertificate
// against the configured SHA-256 value. A null certificate fails.
await using var stream=new SslStream(client.GetStream(),false,(_,certificate,_,_)=>{if(certificate is null)return false;using var cert=new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate);return SyncCatalogAuthentication.MatchesCertificate(cert,settings.ServerCertificateSha256,DateTimeOffset.UtcNow);});
// Only TLS 1.2 or 1.3 is offered, renegotiation is refused and no revocation check is made.
await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions{TargetHost=settings.Host,EnabledSslProtocols=System.Security.Authentication.SslProtocols.Tls12|System.Security.Authentication.SslProtocols.Tls13,AllowRenegotiation=false,CertificateRevocationCheckMode=System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck},timeout.Token);
// The request is created after the handshake so its timestamp is fresh. The same request object is
// kept so its nonce can be checked in the reply.
var request=Create(settings.Peer,query,DateTimeOffset.UtcNow);await SyncCloseoutFrames.WriteAsync(stream,request,timeout.Token);
var response=await SyncCloseoutFrames.ReadAsync<SyncRestaurantConfigurationResponse>(stream,timeout.Token,MaximumFrame);return VerifyResponse(response,request,settings.Peer,DateTimeOffset.UtcNow);
}}
