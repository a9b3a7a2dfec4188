namespace OblaRo.Core.Tests;

public class CartTests
{
    [Fact]
    public async Task ScanAddVoidAndEditLinesKeepTotals()
    {
        var cart = Samples.Cart(out var store);
        var milk = await cart.ScanAsync(Samples.Item(1, "MILK", 2.50m), accumulate: true);
        // A repeat scan of the same item merges into its line.
        Assert.Equal(milk, await cart.ScanAsync(Samples.Item(1, "MILK", 2.50m), accumulate: true));
        var bread = await cart.ScanAsync(Samples.Item(2, "BREAD", 4.00m, taxed: true), accumulate: true);
        Assert.Equal(2, cart.Current.Lines.Count);
        // Two scans with accumulate: true give one line with a quantity of 2.
        Assert.Equal(2, cart.Current.Lines.Single(x => x.LineId == milk).Cant);

        await cart.ChangeQuantityAsync(bread, 3);
        await cart.ChangePriceAsync(milk, 3.00m);
        var totals = Pos01Calculator.UnpaidTotals(cart.Current.Lines);
        // Milk is 2 x 3.00 = 6.00 and bread is 3 x 4.00 = 12.00.
        Assert.Equal(6.00m + 12.00m, totals.Subtotal);
        // Only bread is taxed: 7% of 12.00 = 0.84.
        Assert.Equal(0.84m, totals.Tax);
        // 10% off the bread line only: 12.00 - 1.20, taxed at 7%.
        await cart.DiscountAsync(bread, 10, wholeSale: false);

        await cart.VoidAsync(milk);
        var voided = cart.Current.Lines.Single(x => x.LineId == milk);
        Assert.Equal(1, voided.Borrador);
        Assert.StartsWith("** VOID **", voided.Descrip);
        // The voided milk drops out: 10.80 + 7% of 10.80 (0.756, rounded to 0.76) = 11.56.
        Assert.Equal(11.56m, Pos01Calculator.UnpaidTotals(cart.Current.Lines).Total);
        // Each cart change is committed to the store. Seven edits here give at least six commits.
        Assert.True(store.Commits >= 6);
    }

    [Fact]
    public void TheMinusKeySignsAKeypadEntryAndThePlusKeyClearsIt()
    {
        var quantity = new PosNumericBuffer(PosNumericMode.Quantity);
        quantity.KeyPress('3');
        // The sign applies to what is already entered: 3 becomes -3.
        quantity.Toggle(false);
        Assert.Equal((-3m, "-3"), (quantity.Value, quantity.Display));
        quantity.Toggle(true);
        Assert.Equal((3m, "3"), (quantity.Value, quantity.Display));

        var price = new PosNumericBuffer(PosNumericMode.Price);
        // The sign can be set before any digit. In price mode the digits are cents, so "1250"
        // reads as 12.50.
        price.Toggle(false);
        foreach (var key in "1250") price.KeyPress(key);
        Assert.Equal((-12.50m, "-$12.50"), (price.Value, price.Display));
    }
}

public class SuspendTests
{
    [Theory]
    [InlineData("444400000042", "444400000042")]  // the printed 12-digit reference
    [InlineData("4444000000428", "444400000042")] // with its EAN-13 check digit
    [InlineData("4444000000420", null)]           // wrong check digit
    [InlineData("555500000042", null)]            // not a suspended-sale ticket
    public void SuspendedTicketsAreRecognised(string scanned, string? reference) =>
        Assert.Equal(reference, SuspendedSaleRules.RecallReference(scanned));

    [Fact]
    public async Task OnlyAnUnpaidSaleCanBeSuspended()
    {
        var cart = Samples.Cart(out _);
        await cart.ScanAsync(Samples.Item(1, "MILK", 2.50m), accumulate: false);
        SuspendedSaleRules.RequireSuspendable(cart.Current);
        // The name is trimmed and upper-cased.
        Assert.Equal("TABLE 4", SuspendedSaleRules.NormalizeName("  table 4 "));
        // A partial cash payment of 1.00 is enough to make the sale no longer suspendable.
        await cart.AcceptCashAsync(Guid.NewGuid(), 1.00m);
        Assert.Throws<InvalidOperationException>(() => SuspendedSaleRules.RequireSuspendable(cart.Current));
        // Without a suspended-sale store the cart says so instead of losing the sale.
        await Assert.ThrowsAsync<NotSupportedException>(() => cart.SuspendAsync("X"));
    }
}

public class PercentDiscountTests
{
    [Fact]
    public async Task APercentIsTakenFromTheLineBeforeItsEarlierPercent()
    {
        var cart = Samples.Cart(out _);
        var rice = await cart.ScanAsync(Samples.Item(1, "RICE", 2.99m), accumulate: false);
        DetailLine Rice() => cart.Current.Lines.Single(x => x.LineId == rice);
        await cart.DiscountAsync(rice, 10, wholeSale: false);
        await cart.DiscountAsync(rice, 10, wholeSale: false);
        // The second 10% replaces the first rather than compounding: 2.99 - 0.299 = 2.691, rounded
        // to 2.69, not 2.42.
        Assert.Equal(2.69m, Rice().Priceext);
        await cart.DiscountAsync(rice, 5, wholeSale: true);
        // The 5% sale percent is also taken from the undiscounted 2.99: 0.1495 off gives 2.8405,
        // rounded to 2.84. The earlier 10% is gone.
        Assert.Equal((0.1495m, 2.84m), (Rice().Discamt, Rice().Priceext));
    }

    [Fact]
    public void TheSaleDiscountIsWhatItsLinesTakeOffInCents()
    {
        var header = SaleSnapshot.Create(1, 1, Samples.Taxes).Header;
        DetailLine Line(int id, decimal price, decimal discamt) => Pos01Calculator.CalculateLine(Samples.Item(id, "ITEM", price) with { Discamt = discamt }, header);
        var totals = Pos01Calculator.UnpaidTotals([Line(1, 3.25m, 0.1625m), Line(2, 2.99m, 0.1345m)]);
        // The lines round to 3.09 and 2.86, which makes 5.95. The discount is 6.24 - 5.95 = 0.29,
        // not the rounded sum of the two discounts (0.30).
        Assert.Equal((5.95m, 0.29m), (totals.Subtotal, totals.Discount));
    }

    [Fact]
    public void AReturnedLineTakesEveryDiscountWithTheReturnSign()
    {
        var header = SaleSnapshot.Create(1, 1, Samples.Taxes).Header with { TransactionType = TransactionType.Return };
        var line = Pos01Calculator.CalculateLine(Samples.Item(1, "ITEM", 10m) with { Discount = 1m, Discamt = 0.5m }, header);
        // 10 - 1 - 0.5 = 8.5, and every part is negated for a return.
        Assert.Equal((-1m, -0.5m, -8.5m), (line.Discount, line.Discamt, line.Priceext));
    }
}
