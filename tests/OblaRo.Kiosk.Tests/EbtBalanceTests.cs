using OblaRo.App;

namespace OblaRo.Kiosk.Tests;

/// <summary>The EBT balance inquiry (EbtBalanceDialog as the sale screen opens it over a PINPAD connection).</summary>
public sealed class EbtBalanceTests
{
    readonly Headless host = new();

    [Fact]
    public async Task AnInquiryClosedAfterItsCancelButtonClosesCleanly()
    {
        var dialog = new EbtBalanceDialog(TenderKind.EbtFood, (_, _) => throw new InvalidOperationException("PINPAD Ethernet must be selected before a balance inquiry."));
        _ = host.Show(dialog);
        await Headless.Until(() => Headless.Opened(dialog) && !host.Texts.Contains("Connecting…"), "inquiry ended");
        host.Tap("Cancel");
        Assert.Null(Record.Exception(dialog.NotifyClosed));
    }
}
