/*
 * Drives CartSession and the static checkout helpers through cash, split, manual, card and
 * dual-priced payments, checking the status each sale reaches and the totals and change that
 * CompletedSale reads back. Most tests build a cart with CartWith and tender against it. The
 * validation and dual-pricing checks call TenderCheckout and DualPricing directly. The last test
 * writes a checkpoint under a static host setting and restores that setting afterwards.
 */
namespace OblaRo.Core.Tests;

public class CheckoutTests
{
    /// <summary>
    /// Starts from the sample cart and scans each given line into it in order with accumulate off,
    /// so each test's totals follow from the sample prices it passes.
    /// </summary>
    private static async Task<CartSession> CartWith(params DetailLine[] lines)
    {
        var cart = Samples.Cart(out _);
        foreach (var line in lines) await cart.ScanAsync(line, accumulate: false);
        return cart;
    }

    [Fact]
    public async Task CashAboveTheTotalSettlesWithChange()
    {
        var cart = await CartWith(Samples.Item(1, "MILK", 2.50m), Samples.Item(2, "EGGS", 3.25m));
        // 5.00 against the 5.75 total (2.50 + 3.25) leaves 0.75 due, so the sale stays in cash
        // tendering.
        await cart.AcceptCashAsync(Guid.NewGuid(), 5.00m);
        Assert.Equal("CashTendering", cart.Current.Header.Status);
        // The second 5.00 brings cash to 10.00, and the 4.25 above the 5.75 total becomes change,
        // settling the sale.
        await cart.AcceptCashAsync(Guid.NewGuid(), 5.00m);
        Assert.Equal("CashSettled", cart.Current.Header.Status);
        var completed = CompletedSale.Read(cart.Current);
        Assert.Equal(5.75m, completed.Totals.Total);
        Assert.Equal(4.25m, completed.Change);
        Assert.All(completed.Payments, x => Assert.Equal(TenderKind.Cash, x.Kind));
    }

    [Fact]
    public async Task SplitTendersSettleOnlyWhenTheBalanceIsCovered()
    {
        var cart = await CartWith(Samples.Item(1, "COFFEE", 12.00m, taxed: true));
        var card = Guid.NewGuid();
        await cart.AcceptTenderAsync(card, TenderKind.Credit, 10.00m, manualElectronicAllowed: true);
        Assert.Equal("Tendering", cart.Current.Header.Status);
        // The asserted balance implies a 12.84 total for the taxed 12.00 coffee: 12.84 less the
        // 10.00 credit leaves 2.84 to pay in cash.
        Assert.Equal(2.84m, DualPricing.Due(cart.Current, TenderKind.Cash));
        // A repeated operation id is not a second payment.
        await cart.AcceptTenderAsync(card, TenderKind.Credit, 10.00m, manualElectronicAllowed: true);
        // 5.00 in cash covers the 2.84 balance and settles the sale; 5.00 - 2.84 gives the 2.16
        // change, and the payments are read back in the order they were accepted.
        await cart.AcceptTenderAsync(Guid.NewGuid(), TenderKind.Cash, 5.00m);
        Assert.Equal("TenderSettled", cart.Current.Header.Status);
        var completed = CompletedSale.Read(cart.Current);
        Assert.Equal([TenderKind.Credit, TenderKind.Cash], completed.Payments.Select(x => x.Kind));
        Assert.Equal(2.16m, completed.Change);
    }

    [Theory]
    [InlineData(TenderKind.Custom, "HOUSE CHARGE")] // the store's configured tender
    [InlineData(TenderKind.Check, null)]
    public async Task AManualTenderTheBackOfficeRecordsSettlesASaleThatCanPost(TenderKind kind, string? customName)
    {
        var cart = await CartWith(Samples.Item(1, "MILK", 2.50m));
        await cart.AcceptTenderAsync(Guid.NewGuid(), kind, 2.50m, customName: customName);
        Assert.Equal("TenderSettled", cart.Current.Header.Status);
        // The test passes only if this check does not throw for a sale settled by the manual
        // tender.
        CommercialSaleRules.ValidateFinancialEvidence(SaleFinalization.Create(cart.Current));
    }

    [Fact]
    public async Task AnApprovedCardPaymentIsRecordedAndSettlesTheSale()
    {
        var cart = await CartWith(Samples.Item(1, "MILK", 2.50m));
        var terminal = new JalreraTerminalSettings("TCP", "127.0.0.1", 10009, "", 0, "SN1", 5000);
        var card = new JalreraPaymentOperation(Guid.NewGuid(), "T000001", TenderKind.Credit, 2.50m, false, "INV1", 7, terminal, DateTimeOffset.UtcNow);

        // The card payment takes three calls in this order: begin registers the operation, record
        // stores the approved terminal response under that operation's id, and apply turns it into
        // the tender that settles the 2.50 sale.
        await cart.BeginJalreraAsync(card);
        await cart.RecordJalreraAsync(card.Id, new JalreraPaymentResponse(JalreraPaymentState.Approved, "000000", "Approved", 2.50m,
            "000001", "AUTH1", "6789", "", "", "", "SN1", EcrReference: card.EcrReference));
        await cart.ApplyJalreraAsync(card.Id);

        Assert.Equal("TenderSettled", cart.Current.Header.Status);
    }

    /// <summary>
    /// Amounts arrive as doubles because attribute arguments cannot be decimal, and they are cast
    /// back before validation; each row pairs a tender and an amount with the balance due.
    /// </summary>
    [Theory]
    [InlineData(TenderKind.Credit, 12.00, 10.00)] // only cash and check may exceed the balance
    [InlineData(TenderKind.Cash, 12.345, 20.00)]  // three decimals
    [InlineData(TenderKind.Account, 5.00, -10.00)] // on account is for sales only
    [InlineData(TenderKind.StoreCredit, 5.00, -10.00)] // a store-credit refund takes the whole refund
    public void InvalidTenderAmountsAreRefused(TenderKind kind, double amount, double due) =>
        Assert.ThrowsAny<Exception>(() => TenderCheckout.ValidateAmount(kind, (decimal)amount, (decimal)due));

    [Fact]
    public void CashAndCheckMayExceedTheBalance()
    {
        // Twenty against a balance of twelve is accepted for cash and check, while the same kind
        // of excess with credit is refused above.
        TenderCheckout.ValidateAmount(TenderKind.Cash, 20.00m, 12.00m);
        TenderCheckout.ValidateAmount(TenderKind.Check, 20.00m, 12.00m);
    }

    [Fact]
    public async Task DualPricingQuotesACardPriceAboveTheCashPrice()
    {
        var cart = new CartSession(new MemorySaleStore(), SaleSnapshot.Create(1, 1, Samples.Taxes), valueFeeC: 4m);
        await cart.ConfigureSaleSettingsAsync();
        await cart.ScanAsync(Samples.Item(1, "STEAK", 10.00m, taxed: true), accumulate: false);
        var quote = DualPricing.Quote(cart.Current, 4m);
        // The cash total puts 0.70 of tax on the 10.00 steak; the card unit price is 4 percent
        // higher at 10.40, and at the same tax rate 10.40 × 1.07 = 11.128 rounds to 11.13.
        Assert.Equal(10.70m, quote.Cash.Total);
        Assert.Equal(11.13m, quote.Credit.Total);
        Assert.Equal(10.40m, DualPricing.CreditUnitPrice(10.00m, 4m));
        Assert.Equal(11.13m, DualPricing.Due(cart.Current, TenderKind.Credit));
        Assert.Equal(10.70m, DualPricing.Due(cart.Current, TenderKind.Cash));
        // A percentage of 101 is out of range and throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => DualPricing.CreditUnitPrice(1m, 101m));
    }

    [Fact]
    public void KioskPaidSaleCheckpointsAreFiledUnderTheKioskHost()
    {
        // The host setting is static, so the finally block sets it back to non-kiosk for the tests
        // that run after this one.
        PaidSaleDiagnostics.ConfigureHost(kiosk: true);
        try
        {
            var sale = Guid.NewGuid();
            Assert.True(PaidSaleDiagnostics.RecordCheckpoint("kiosk test", sale, "INV1", "Ok"));
            var folder = Path.Combine("C:\\OblaRo\\dat", "Kiosk", "Events");
            // The checkpoint is found by searching every file in the kiosk events folder for the
            // sale's id.
            Assert.Contains(Directory.GetFiles(folder), file => File.ReadAllText(file).Contains(sale.ToString()));
        }
        finally { PaidSaleDiagnostics.ConfigureHost(kiosk: false); }
    }
}
