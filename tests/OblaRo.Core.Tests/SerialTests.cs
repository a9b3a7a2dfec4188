using System.Text;

namespace OblaRo.Core.Tests;

public class SerialTests
{
    private static readonly SerialReceiptSettings Port = new(0, 5, 8, 0, 0);

    private static IReadOnlyList<PosSerialEvent> Feed(PosSerialDecoder decoder, string text) => decoder.Feed(Encoding.Latin1.GetBytes(text));

    [Fact]
    public void LegacyScannerScaleSplitsBarcodesAndWeights()
    {
        var decoder = new PosSerialDecoder(new PosSerialInput(Port, PosSerialRole.ScannerScale, "S08", "S11", 0.01m));
        // A frame may arrive in pieces; CR or ETX ends it.
        Assert.Empty(Feed(decoder, "S0801234"));
        // The second chunk completes the frame, and the S08 prefix is stripped from the barcode.
        var barcode = Assert.Single(Feed(decoder, "5678905\r"));
        Assert.Equal((PosSerialEventKind.Barcode, "012345678905"), (barcode.Kind, barcode.Barcode));
        // After the S11 prefix, 0150 times the 0.01 factor gives 1.50.
        var weight = Assert.Single(Feed(decoder, "S110150\x03"));
        Assert.Equal((PosSerialEventKind.Weight, 1.50m), (weight.Kind, weight.Weight));
        // This frame is reported as an invalid weight instead of being dropped.
        Assert.Equal(PosSerialEventKind.InvalidWeight, Assert.Single(Feed(decoder, "S141\r")).Kind);
        // A frame without the barcode prefix is dropped.
        Assert.Empty(Feed(decoder, "XX123\r"));
    }

    [Fact]
    public void AScannerScaleWeightIsScaledBeforeItIsChecked()
    {
        var decoder = new PosSerialDecoder(new PosSerialInput(Port, PosSerialRole.ScannerScale, "S08", "S11", 0.001m));
        // 1234 times 0.001 is 1.234. The factor is applied first, so the three decimals pass the
        // check.
        var weight = Assert.Single(Feed(decoder, "S111234\r"));
        Assert.Equal((PosSerialEventKind.Weight, 1.234m), (weight.Kind, weight.Weight));
    }

    [Fact]
    public void LegacyScaleReadsTheFixedWidthFrame()
    {
        var decoder = new PosSerialDecoder(new PosSerialInput(Port, PosSerialRole.Scale, Request: "W\r"));
        // The reply must carry the whole fixed-width frame. The bare digits alone are an invalid
        // weight.
        Assert.Equal(1.25m, Assert.Single(Feed(decoder, "\x02W01.25LB \r")).Weight);
        Assert.Equal(PosSerialEventKind.InvalidWeight, Assert.Single(Feed(decoder, "01.25\r")).Kind);
    }

    [Theory]
    [InlineData("\n 1.25LB\r\n00\r\x03", PosSerialEventKind.Weight, PosScaleReadingState.Stable, 1.25)]
    [InlineData("\n 1.25LB\r\n10\r\x03", PosSerialEventKind.Weight, PosScaleReadingState.InMotion, 1.25)]
    [InlineData("\n 0.00LB\r\n20\r\x03", PosSerialEventKind.Weight, PosScaleReadingState.Zero, 0)]
    [InlineData("\n 1.25KG\r\n00\r\x03", PosSerialEventKind.Weight, PosScaleReadingState.UnsupportedUnit, 1.25)]
    [InlineData("\n 1.25LB\r\n01\r\x03", PosSerialEventKind.InvalidWeight, PosScaleReadingState.BelowZero, 0)]
    [InlineData("\n 1.25LB\r\n02\r\x03", PosSerialEventKind.InvalidWeight, PosScaleReadingState.OverCapacity, 0)]
    [InlineData("\n 1.25LB\r\n20\r\x03", PosSerialEventKind.InvalidWeight, PosScaleReadingState.InvalidData, 0)]
    public void CasPdiiRepliesCarryTheirStatus(string reply, PosSerialEventKind kind, PosScaleReadingState state, double weight)
    {
        var cas = new PosSerialInput(new SerialReceiptSettings(0, 5, 7, 2, 0), PosSerialRole.Scale, Request: "W\r") { Protocol = PosSerialProtocol.CasPdii };
        var decoder = new PosSerialDecoder(cas);
        // Bytes before the reply's leading line feed are skipped.
        var item = Assert.Single(Feed(decoder, "noise" + reply));
        // Refused readings report a zero weight. A KG reading still reports its weight but is
        // flagged by its state.
        Assert.Equal((kind, state, (decimal)weight), (item.Kind, item.State, item.Weight));
    }

    [Fact]
    public void CasPdiiNeedsItsFixedLineSettings() =>
        Assert.Throws<InvalidOperationException>(() => new PosSerialDecoder(
            new PosSerialInput(Port, PosSerialRole.Scale, Request: "W\r") { Protocol = PosSerialProtocol.CasPdii }));

    [Fact]
    public void DualScaleMailboxConfirmsOnlyASteadyWeight()
    {
        var mailbox = new PosSerialWeightMailbox(confirmSteadyWeight: true);
        var start = DateTimeOffset.UtcNow;
        PosSerialEvent Reading(decimal w) => new(PosSerialEventKind.Weight, "", w) { State = PosScaleReadingState.Stable };
        mailbox.Receive(Reading(2.5m), start);
        // Two equal readings 300 ms apart are not yet a confirmed weight.
        mailbox.Receive(Reading(2.5m), start.AddMilliseconds(300));
        Assert.False(mailbox.Read()!.IsUsable(start.AddMilliseconds(300)));
        mailbox.Receive(Reading(2.5m), start.AddMilliseconds(700));
        // The same weight held from 0 to 700 ms is confirmed. Read five seconds later, it is
        // stale.
        Assert.True(mailbox.Read()!.IsUsable(start.AddMilliseconds(800)));
        Assert.False(mailbox.Read()!.IsUsable(start.AddSeconds(5))); // stale
        // A different weight starts confirmation over, and a barcode event clears the mailbox.
        mailbox.Receive(Reading(2.6m), start.AddMilliseconds(900));
        Assert.False(mailbox.Read()!.StabilityConfirmed);
        mailbox.Receive(new PosSerialEvent(PosSerialEventKind.Barcode, "123"), start.AddSeconds(1));
        Assert.Null(mailbox.Read());
    }
}
