/*
 * Drives EbtBalanceDialog through a headless host with a connect callback that either throws or
 * returns a client aimed at a local listener that never replies. Each test waits for "Connecting…"
 * to clear, taps Cancel, then checks that the dialog closes cleanly.
 */
using OblaRo.App;

namespace OblaRo.Kiosk.Tests;

/// <summary>The EBT balance inquiry (EbtBalanceDialog as the sale screen opens it over a PINPAD connection).</summary>
public sealed class EbtBalanceTests
{
    /// <summary>
    /// xUnit builds a new test-class instance per test, so each test gets its own host.
    /// </summary>
    readonly Headless host = new();

    [Fact]
    public async Task AnInquiryClosedAfterItsCancelButtonClosesCleanly()
    {
        // Throwing from the callback makes the inquiry fail before any terminal traffic.
        var dialog = new EbtBalanceDialog(TenderKind.EbtFood, (_, _) => throw new InvalidOperationException("PINPAD Ethernet must be selected before a balance inquiry."));
        _ = host.Show(dialog);
        await Headless.Until(() => Headless.Opened(dialog) && !host.Texts.Contains("Connecting…"), "inquiry ended");
        host.Tap("Cancel");
        Assert.Null(Record.Exception(dialog.NotifyClosed));
    }

    [Fact]
    public async Task AnInquiryCancelledWhileTheTerminalIsSilentEndsWithItsDialogClosable()
    {
        // Port 0 lets the OS choose a free port; the listener never accepts or replies, so the
        // terminal stays silent.
        using var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        var port = ((System.Net.IPEndPoint)silent.LocalEndpoint).Port;
        var connected = false;
        var dialog = new EbtBalanceDialog(TenderKind.EbtFood, (_, _) =>
        {
            connected = true;
            var settings = new JalreraTerminalSettings("TCP", "127.0.0.1", port, "", 0, "", 1500);
            return Task.FromResult((new JalreraTerminalClient(settings), settings));
        });
        var shown = host.Show(dialog);
        await Headless.Until(() => connected && !host.Texts.Contains("Connecting…"), "terminal progress shown");
        host.Tap("Cancel");
        // The first tap cancels the inquiry; the second, once Cancel is usable again, closes the
        // dialog.
        await Headless.Until(() => host.CanTap("Cancel"), "Cancel usable once the inquiry ends");
        host.Tap("Cancel");
        await shown.WaitAsync(TimeSpan.FromSeconds(20));
        // A cancelled inquiry answers false.
        Assert.False(await dialog.Answer);
    }
}
