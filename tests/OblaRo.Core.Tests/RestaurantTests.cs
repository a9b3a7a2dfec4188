namespace OblaRo.Core.Tests;

public class RestaurantTests
{
    /// <summary>A table check: guest 1 orders 10.00, guest 2 orders 20.00; 18% gratuity taxed at Tax 1.</summary>
    private static async Task<CartSession> TableCheck()
    {
        var start = SaleSnapshot.Create(1, 1, Samples.Taxes);
        start = start with { Header = start.Header with { Restaurant = new("T1", "TABLE 1", "A1", "WINDOW"), RestaurantGratuity = new(18m, 1) } };
        var cart = new CartSession(new MemorySaleStore(), start);
        await cart.AddAsync(Samples.Item(1, "PASTA", 10.00m) with { RestaurantGuest = 1 });
        await cart.AddAsync(Samples.Item(2, "STEAK", 20.00m) with { RestaurantGuest = 2 });
        return cart;
    }

    [Fact]
    public async Task GratuityIsChargedOnTheSubtotalAndTaxedBySelection()
    {
        var cart = await TableCheck();
        var merchandise = Pos01Calculator.UnpaidTotals(cart.Current.Lines);
        var quote = RestaurantGratuity.Quote(cart.Current, merchandise);
        // 18% of the 30.00 subtotal is 5.40. Tax 1 at 7% on that is 0.378, rounded to 0.38. The
        // items are untaxed, so 30.00 + 5.40 + 0.38 = 35.78.
        Assert.Equal(5.40m, quote.Amount);
        Assert.Equal([0.38m, 0, 0, 0, 0], quote.Taxes);
        Assert.Equal(35.78m, RestaurantGratuity.Include(cart.Current, merchandise).Total);
        // Kiosk orders and returns carry no service charge.
        var kiosk = cart.Current with { Header = cart.Current.Header with { KioskOrder = true } };
        Assert.Equal(0m, RestaurantGratuity.Quote(kiosk, merchandise).Amount);
        // A rate with three decimals and a tax index of 32 are both refused.
        Assert.Throws<ArgumentException>(() => RestaurantGratuity.Validate(new(12.555m, 1)));
        Assert.Throws<ArgumentException>(() => RestaurantGratuity.Validate(new(10m, 32)));
    }

    [Fact]
    public async Task GuestsPartitionIntoChecksThatKeepTheTotals()
    {
        var cart = await TableCheck();
        var parts = RestaurantGuestPayments.Partition(cart.Current);
        Assert.Equal([1, 2], parts.Select(x => x.Guest));
        Assert.Equal(["PASTA"], parts[0].Sale.Lines.Select(x => x.Descrip));
        var whole = RestaurantGratuity.Include(cart.Current, Pos01Calculator.UnpaidTotals(cart.Current.Lines)).Total;
        // Guest 1 is 10.00 + 1.80 + 0.13 = 11.93 and guest 2 is 20.00 + 3.60 + 0.25 = 23.85.
        // Together they make 35.78, so rounding per guest loses no cent.
        Assert.Equal(whole, parts.Sum(x => RestaurantGratuity.Include(x.Sale, Pos01Calculator.UnpaidTotals(x.Sale.Lines)).Total));
        Assert.Equal("Guest 2", RestaurantGuestPayments.Caption(2));

        var oneGuest = cart.Current with { Lines = [.. cart.Current.Lines.Select(x => x with { RestaurantGuest = 1 })] };
        // With every line on one guest there is nothing to partition.
        Assert.Throws<InvalidOperationException>(() => RestaurantGuestPayments.Partition(oneGuest));
    }

    [Fact]
    public async Task PaymentTicketsShareTheBalanceToTheCent()
    {
        var cart = await TableCheck();
        await cart.ConfigureRestaurantPaymentSplitAsync(3);
        var tickets = RestaurantSplitPayments.Tickets(cart.Current);
        Assert.Equal(3, tickets.Count);
        var due = DualPricing.Due(cart.Current, TenderKind.Cash);
        // The tickets add up to the cash due and differ by at most one cent.
        Assert.Equal(due, tickets.Sum(x => x.CashDue));
        Assert.True(tickets.Max(x => x.CashDue) - tickets.Min(x => x.CashDue) <= 0.01m);

        // Paying the selected ticket settles that ticket only.
        var first = RestaurantSplitPayments.Due(cart.Current, TenderKind.Cash);
        await cart.AcceptTenderAsync(Guid.NewGuid(), TenderKind.Cash, first);
        tickets = RestaurantSplitPayments.Tickets(cart.Current);
        Assert.True(tickets[0].Paid);
        Assert.False(tickets[1].Paid);
        // With one of three tickets paid, the sale stays in tendering.
        Assert.Equal("Tendering", cart.Current.Header.Status);
        await Assert.ThrowsAsync<ArgumentException>(() => cart.ConfigureRestaurantPaymentSplitAsync(1));
    }
}
