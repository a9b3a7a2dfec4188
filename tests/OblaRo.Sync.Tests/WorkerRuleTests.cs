using System.Security.Authentication;

namespace OblaRo.Sync.Tests;

public sealed class WorkerRuleTests
{
    /// <summary>
    /// Only the status and SOCKETSERVER vary; the rest of MSI.DAT stays fixed.
    /// </summary>
    static SyncRuntimeConfiguration Runtime(string status, bool socketServer) =>
        new(new MsiInstallation(Path.Combine(Path.GetTempPath(), "MSI.DAT"), new string('0', 64),
            new MsiConfiguration("DB.FDB", "DATASALE.FDB", 1, status, "", "", socketServer)), [], "SYSDBA", "masterkey", Path.GetTempPath(), Path.GetTempPath());

    /// <summary>
    /// A placeholder pairing: the rules check only whether a pairing is given.
    /// </summary>
    static SyncCloseoutConfiguration Paired() => new(Client: new SyncCloseoutClientSettings("127.0.0.1", 5002, new string('A', 64),
        new SyncCloseoutPeer(new string('B', 64), 1, new string('C', 64), new string('C', 64), Convert.ToBase64String(new byte[32]))));

    /// <summary>
    /// ssocket needs SOCKETSERVER; sclient never runs on the socket server and, when ONLINE, only
    /// with a station pairing.
    /// </summary>
    [Theory]
    [InlineData("ssocket", "ONLINE", true, false, true)]
    [InlineData("ssocket", "ONLINE", false, true, false)]
    [InlineData("sclient", "OFFLINE", false, false, true)]
    [InlineData("sclient", "ONLINE", false, true, true)]
    [InlineData("sclient", "ONLINE", false, false, false)]
    [InlineData("sclient", "OFFLINE", true, true, false)]
    [InlineData("monitor", "OFFLINE", true, true, false)]
    public void A_role_starts_only_where_MSI_DAT_and_its_pairing_enable_it(string role, string status, bool socketServer, bool paired, bool allowed)
    {
        // ValidateRole refuses by throwing; a role that may start throws nothing.
        var error = Record.Exception(() => SyncHost.SyncHost.ValidateRole(role, Runtime(status, socketServer), paired ? Paired() : null));
        Assert.Equal(allowed, error is null);
        // Every refusal is an InvalidOperationException, whatever the reason.
        if (!allowed) Assert.IsType<InvalidOperationException>(error);
    }

    /// <summary>What the station shows for a failed queue cycle decides whether it retries or waits for review.</summary>
    [Theory]
    [InlineData("conflict", "Review")]
    [InlineData("schema", "Schema")]
    [InlineData("balance", "Data review")]
    [InlineData("authentication", "Configuration")]
    [InlineData("network", "Waiting for connection")]
    public void Queue_failures_are_classified_for_the_operator(string failure, string state)
    {
        // The same exception type with different arguments maps to different states ("schema"
        // versus "balance"), so classification depends on more than the type.
        Exception error = failure switch
        {
            "conflict" => new CloseoutQueueConflictException("conflict"),
            "schema" => new CloseoutQueueApplyException("schema", "GALAXY_SYNC_CLOSE_ACK", "", "Schema"),
            "balance" => new CloseoutQueueApplyException("balance", "ITEMS_BAL", "BALANCE", "Balance"),
            "authentication" => new AuthenticationException("pin"),
            _ => new IOException("network")
        };
        Assert.Equal(state, SyncHost.SyncHost.ClassifyQueueFailure(error).State);
    }
}
