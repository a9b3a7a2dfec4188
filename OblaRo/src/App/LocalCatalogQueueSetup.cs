/*
 * Turns this machine into a paired client of its own local closeout server, so that the catalog
 * queue runs over the loopback address. The method first checks that the station and database
 * match the installation and that no other pairing or pending request conflicts. It then reuses or
 * creates a peer entry and a server certificate. Finally it writes the whole configuration to the
 * protected credential file and replaces the restart token.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Sync;

namespace OblaRo.App;

internal static class LocalCatalogQueueSetup
{
    /// <summary>
    /// Returns false when a matching client pairing already exists and true after a new one is
    /// saved; any mismatch throws instead of overwriting.
    /// </summary>
    internal static async Task<bool> EnsureAsync(SyncBootstrap bootstrap, string target, int station)
    {
        var runtime = await bootstrap.ResolveAsync(CancellationToken.None).ConfigureAwait(false);
        var configured = runtime.Installation.Configuration;
        var configuredTarget = new FirebirdSaleGateway(runtime.Address("DB"), runtime.Address("DBSALE"), new FirebirdSessionCredentials(runtime.User, runtime.Password)).TargetId;
        if (station != configured.Station || target != configuredTarget) throw new InvalidOperationException("The catalog queue does not match the station and database in MSI.DAT.");
        var configuration = bootstrap.ReadCloseoutConfiguration() ?? new SyncCloseoutConfiguration(2);
        var id = bootstrap.ClientId(station);
        if (configuration.Client is { } paired)
        {
            if (paired.Peer.ClientId != id || paired.Peer.Station != station || paired.Peer.TargetId != target) throw new InvalidOperationException("The saved pairing belongs to a different station or database. Review Synchronization setup.");
            return false;
        }
        if (!configured.SocketServer) throw new InvalidOperationException("Pair this station with the SSocket server configured in MSI.DAT using Synchronization setup before saving maintenance.");
        // An unexpired request always blocks. An expired request blocks only if it names another
        // client, target or station; otherwise it is discarded when Request is set to null below.
        if (configuration.Request is { } pending && (pending.Request.ExpiresAt > DateTimeOffset.UtcNow || pending.Request.ClientId != id || pending.Request.TargetId != target || pending.Request.Station != station)) throw new InvalidOperationException("Resolve the existing station pairing request before preparing the server's local queue.");
        var peers = configuration.Server?.Peers.ToList() ?? [];
        var peer = peers.SingleOrDefault(x => x.ClientId == id);
        // This fails if another client id already holds this station, or if the saved entry for
        // this client id names a different station or target.
        if (peers.Any(x => x.ClientId != id && x.Station == station) || peer is not null && (peer.Station != station || peer.TargetId != target || peer.ServerTargetId != target)) throw new InvalidOperationException("The server's station identity conflicts with an existing pairing.");
        var thumbprint = configuration.Server?.CertificateThumbprint;
        using var certificate = Certificate(thumbprint);
        // A new peer gets a fresh 32-byte random value, encoded as Base64, as its shared secret.
        peer ??= new SyncCloseoutPeer(id, station, target, target, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        if (!peers.Contains(peer)) peers.Add(peer);
        // A first-time server takes the new certificate's thumbprint; an existing server keeps its
        // settings and only receives the updated peer list.
        var server = configuration.Server is null ? new SyncCloseoutServerSettings(5002, certificate.Thumbprint, peers) : configuration.Server with { Peers = peers };
        // The client pins the same certificate the server presents, so loopback connections verify
        // against it.
        var client = new SyncCloseoutClientSettings("127.0.0.1", server.Port, SyncCloseoutAuthentication.CertificatePin(certificate), peer);
        configuration = configuration with { Client = client, Server = server, Request = null };
        // Both settings are validated before anything is written, so an invalid pairing is never
        // persisted.
        client.Validate(); server.Validate(); await WindowsCredentialFile.WriteAsync(bootstrap.CloseoutConfigurationKey, JsonSerializer.Serialize(configuration)).ConfigureAwait(false);
        SyncBootstrap.AtomicText(Path.Combine(bootstrap.WorkingDirectory, "restart.token"), Guid.NewGuid().ToString("N"));
        return true;
    }

    internal static X509Certificate2 Certificate(string? thumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        if (!string.IsNullOrEmpty(thumbprint))
        {
            // Only a certificate with a private key counts. More than one match with a key makes
            // SingleOrDefault throw.
            var existing = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).OfType<X509Certificate2>().SingleOrDefault(x => x.HasPrivateKey);
            return existing is not null && existing.NotAfter.ToUniversalTime() > DateTime.UtcNow ? existing : throw new InvalidOperationException("The paired server certificate is missing or expired. Review Synchronization setup.");
        }
        using var rsa = RSA.Create(3072);
        var request = new CertificateRequest("CN=OblaRo Closeout SSocket", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], true));
        // Starting validity five minutes back lets clocks running slightly behind still accept the
        // certificate.
        using var self = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(3));
        var password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var protectedPkcs12 = self.Export(X509ContentType.Pfx, password);
        // Reloading from a password-protected PFX with PersistKeySet gives the stored copy a
        // persisted user key; the exported bytes are zeroed even if loading fails.
        try { var certificate = X509CertificateLoader.LoadPkcs12(protectedPkcs12, password, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet); store.Add(certificate); return certificate; }
        finally { CryptographicOperations.ZeroMemory(protectedPkcs12); }
    }
}
