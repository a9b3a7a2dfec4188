using OblaRo.Connection.Tests;
using OblaRo.Sync;
using OblaRo.Wpf;

namespace OblaRo.Till.Tests;

/// <summary>The SSocket server's installation (MSI.DAT SOCKETSERVER=1) on its own databases.</summary>
public sealed class SyncServerInstallation : LocalInstallation
{
    protected override JaltaVikMode Mode => JaltaVikMode.SyncServer;
}

/// <summary>
/// The first pairing of Options → Pair SSocket / SClient, through the session the dialog reads
/// (PracticeSaleWorkspace.ReadInitialPairingAsync: a NativePairingSession over the till's commercial connection) for a
/// station and its SSocket server. The saved connection it reads back and the pairing each action saves are protected
/// (DPAPI, Windows only), so the session is built here from the connection the login saves, and each side's actions
/// are taken as far as they run before that save.
/// </summary>
public sealed class PairingTests(LocalInstallation station, SyncServerInstallation server)
    : IClassFixture<LocalInstallation>, IClassFixture<SyncServerInstallation>
{
    static async Task<NativePairingSession> SessionAsync(LocalInstallation installation)
    {
        var original = await OriginalPosSession.AuthenticateAsync(installation.MsiPath, Store.CashierCode, default);
        var connection = await original.PrepareCommercialConnectionAsync(default);
        var msi = await MsiInstallation.ReadAsync(installation.MsiPath);
        var folder = Path.GetDirectoryName(installation.MsiPath)!;
        var bootstrap = new SyncBootstrap(installation.MsiPath, msi.Fingerprint, FirebirdConnectionPlan.Build(msi.Configuration, folder, false),
            FirebirdDatabases.User, FirebirdDatabases.Password, Path.Combine(folder, "work")) { SaleStorePath = connection.SaleStorePath };
        return new NativePairingSession(connection, bootstrap, await bootstrap.ResolveAsync(default));
    }

    static async Task<string> Refusal(Func<Task> action) => (await Assert.ThrowsAsync<InvalidOperationException>(action)).Message;

    [Fact]
    public async Task AStationAndItsServerEachTakeTheirSideOfTheFirstPairing()
    {
        var client = await SessionAsync(station);
        var socket = await SessionAsync(server);
        Assert.Equal((false, true), (client.IsServer, socket.IsServer));
        Assert.EndsWith("Initial pairing requires server approval.", client.Information);

        // The station's export passes its checks and stops only at the protected save's read of the saved connection.
        Assert.Equal("No saved synchronization connection. Verify Connection settings at Login first.",
            await Refusal(() => client.ExportRequestAsync(default)));
        var request = SyncCloseoutPairing.Create(client.Bootstrap.ClientId(client.Station), client.Station,
            Store.Gateway(station.Databases).TargetId, DateTimeOffset.UtcNow).Request;
        Assert.Equal("Prepare this server before approving a station.", await Refusal(() => socket.ApproveAsync(request, "ssocket", default)));

        // Each side's actions are refused on the other, and an approval is imported only against an exported request.
        Assert.StartsWith("This station already has a pairing or is the server.", await Refusal(() => socket.ExportRequestAsync(default)));
        Assert.Equal("Only the SSocket server configured in MSI.DAT can approve stations.", await Refusal(() => client.PrepareServerAsync(default)));
        var approval = SyncCloseoutPairing.Approve(request, new SyncCloseoutClientSettings("ssocket", 5002, new string('A', 64),
            new(request.ClientId, request.Station, request.TargetId, Store.Gateway(server.Databases).TargetId, Convert.ToBase64String(new byte[32]))) { SalesEnabled = true },
            DateTimeOffset.UtcNow);
        Assert.Equal("Import approvals on the requesting SClient station.", Assert.Throws<InvalidOperationException>(() => socket.PreviewApproval(approval)).Message);
        Assert.Equal("Export a request from this station first.", Assert.Throws<InvalidOperationException>(() => client.PreviewApproval(approval)).Message);
    }
}
