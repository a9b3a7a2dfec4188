/*
 * Sends one catalog operation to the paired server over TLS and returns the server's verified
 * acknowledgement. SendAsync signs the request and opens a TCP connection. It checks the server
 * certificate against a configured SHA-256 pin, writes one request frame, reads one response
 * frame, and passes that response to VerifyResponse.
 */
using System.Net.Security;using System.Net.Sockets;using System.Security.Authentication;using System.Security.Cryptography.X509Certificates;
using OblaRo.Core;

namespace OblaRo.Sync;

public sealed class SyncCatalogTransport
{
 private readonly SyncCloseoutClientSettings _settings;
 public SyncCatalogTransport(SyncCloseoutClientSettings settings){_settings=settings;}
 public string ClientId=>_settings.Peer.ClientId;public string TargetId=>_settings.Peer.TargetId;
 public async Task<CatalogQueueAcknowledgement> SendAsync(CatalogQueueEnvelope envelope,CancellationToken cancellation=default)
 {
  _settings.Validate();
  // When the envelope carries restaurant catalog maintenance, the capability requirement is
  // awaited before any request is built.
  if(envelope.Maintenance?.RestaurantCatalog is not null)await SyncRestaurantCapability.RequireAsync(_settings,cancellation);
  var request=SyncCatalogAuthentication.CreateRequest(envelope,_settings.Peer,DateTimeOffset.UtcNow);
  // One 60-second limit, linked to the caller's token, covers the connect, the handshake and the
  // frame exchange.
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation);timeout.CancelAfter(TimeSpan.FromSeconds(60));
  using var client=new TcpClient();await client.ConnectAsync(_settings.Host,_settings.Port,timeout.Token);
  // The callback accepts a certificate based only on its pin and validity period, without using
  // the policy error argument. The copy it checks is disposed after the check.
  var stream=new SslStream(client.GetStream(),false,(_,certificate,_,_)=>{if(certificate is null)return false;using var copy=new X509Certificate2(certificate);return SyncCatalogAuthentication.MatchesCertificate(copy,_settings.ServerCertificateSha256,DateTimeOffset.UtcNow);});
  try
  {
   await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions{TargetHost=_settings.Host,EnabledSslProtocols=SslProtocols.Tls12|SslProtocols.Tls13,AllowRenegotiation=false,
    CertificateRevocationCheckMode=X509RevocationMode.NoCheck},timeout.Token);
   await SyncCloseoutFrames.WriteAsync(stream,request,timeout.Token);
   var response=await SyncCloseoutFrames.ReadAsync<SyncCatalogResponse>(stream,timeout.Token,32*1024);
   return SyncCatalogAuthentication.VerifyResponse(response,request,envelope,_settings.Peer,DateTimeOffset.UtcNow);
  }
  finally{await stream.DisposeAsync();}
 }
}
