using System.Text;

namespace OblaRo.Core.Tests;

public class ReceiptTests
{
    /// <summary>
    /// MILK 2.50 is untaxed and BREAD 4.00 carries the 7% first rate, adding 0.28, so the total is
    /// 6.78 and 10.00 cash leaves 3.22 change.
    /// </summary>
    private static async Task<SaleSnapshot> PaidSale()
    {
        var cart = Samples.Cart(out _);
        await cart.ScanAsync(Samples.Item(1, "MILK", 2.50m), accumulate: false);
        await cart.ScanAsync(Samples.Item(2, "BREAD", 4.00m, taxed: true), accumulate: false);
        await cart.AcceptCashAsync(Guid.NewGuid(), 10.00m);
        return cart.Current;
    }

    [Fact]
    public async Task PaidSaleReceiptListsItemsTotalsAndChange()
    {
        var sale = await PaidSale();
        var format = new ReceiptFormatProfile() { Branding = new ReceiptBranding("CORNER MARKET", "1 MAIN ST", "5551234567", ["THANK YOU"]) };
        var document = ReceiptDocuments.PaidSale(sale, null, format);
        Assert.Equal(ReceiptDocumentKind.Sale, document.Kind);
        Assert.Equal("LOCAL SALE RECORD", document.Title);
        Assert.Equal(6.78m, document.Total);
        Assert.Contains("MILK", document.Text);
        Assert.Contains("BREAD", document.Text);
        Assert.Contains("6.78", document.Text);
        Assert.Contains("3.22", document.Text);
        var display = ReceiptDocuments.DisplayText(document);
        Assert.Contains("CORNER MARKET", display);
        // The branding's footer line is the last text in the display form.
        Assert.EndsWith("THANK YOU", display.TrimEnd());
    }

    [Fact]
    public async Task FoxProPaperIsResetBrandedAndCut()
    {
        var document = ReceiptDocuments.PaidSale(await PaidSale(), null);
        var device = new ReceiptDevice("RECEIPT", ReceiptPrinterModel.TM88V, 0, true, "", "");
        var bytes = FoxProReceiptPaper.Build(document, new ReceiptBranding("CORNER MARKET", "", "", []), device);
        // The paper starts with the reset bytes and ends with the default cut. The text is
        // Latin-1, so the name is found by decoding it that way.
        Assert.Equal([0x1B, 0x40], bytes[..2]);
        Assert.Contains("CORNER MARKET", Encoding.Latin1.GetString(bytes));
        Assert.Equal([0x1D, 0x56, 0x42, 0x00], bytes[^4..]);
        // A configured cut command replaces the default one.
        var custom = FoxProReceiptPaper.Build(document, new ReceiptBranding("", "", "", []), device with { CutExpression = "CHR(27)+CHR(105)" });
        Assert.Equal([0x1B, 0x69], custom[^2..]);
    }

    [Fact]
    public async Task ACompletedCashSaleOpensTheDrawerAheadOfItsReceipt()
    {
        var posting = new CommercialSalePosting(new CommercialReceipt(new string('a', 64), "01-00000001", 1, 1, DateTimeOffset.Now),
            SaleFinalization.Create(await PaidSale()), SalePostingState.Completed, 1);
        var plan = ReceiptOutputs.Create(posting, new ReceiptDevice("P", 1, 0, false, "", ""), paper: true, drawer: true, paperBytes: "RECEIPT"u8.ToArray());
        Assert.Equal(ReceiptOutputChannel.Receipt, plan.Channel);
        // The drawer command comes first, then the paper bytes unchanged, all in one write to the
        // receipt channel.
        Assert.Equal([0x07, .. "RECEIPT"u8.ToArray()], plan.Bytes);
    }

    [Fact]
    public void DeviceCommandsFollowTheConfiguredExpressionOrTheModel()
    {
        // Model 1 with no expressions has a one-byte drawer command and no paper cut.
        var star = new ReceiptDevice("P", 1, 0, false, "", "");
        Assert.Equal([0x07], ReceiptDeviceCommands.Drawer(star));
        Assert.Empty(ReceiptDeviceCommands.PaperCut(star));
        // A comma list of byte values overrides the model. CHR(300) does not fit in a byte, so it
        // is refused.
        Assert.Equal([27, 112, 0, 25, 250], ReceiptDeviceCommands.Drawer(star with { KickExpression = "27,112,0,25,250" }));
        Assert.Throws<InvalidDataException>(() => ReceiptDeviceCommands.Drawer(star with { KickExpression = "CHR(300)" }));
    }
}
