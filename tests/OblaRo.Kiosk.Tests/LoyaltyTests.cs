using OblaRo.App;

namespace OblaRo.Kiosk.Tests;

/// <summary>Point Reward (LoyaltyPage as the sale screen opens it over its current sale).</summary>
public sealed class LoyaltyTests
{
    readonly Headless host = new();

    /// <summary>
    /// The is-var pattern always matches; it only names the new sale so the with-expression can
    /// reuse its header and attach a member with a reward balance.
    /// </summary>
    static SaleSnapshot Sale(decimal? balance) => SaleSnapshot.Create(1, 7, new TaxRates(7m, 0, 0, 0, 0)) is var sale
        ? sale with { Header = sale.Header with { Loyalty = new(new(42, "ROSA", "5550100100", "000000000042"), new(1m, []), balance, DateTimeOffset.Now) } }
        : sale;

    [Fact]
    public async Task AMemberOnACommercialSaleRedeemsTheirRewards()
    {
        var page = new LoyaltyPage(Sale(12.5m), commercial: true);
        _ = host.Show(page);
        // A balance of 12.5m is shown as "12.50".
        Assert.Contains("12.50", host.Texts);
        host.Tap("Use available rewards");
        Assert.Equal(LoyaltyAction.Redeem, await page.Answer.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task APracticeSaleOffersNoRedemptionAndClosingAnswersClose()
    {
        // Leaving out commercial gives the practice preview, which shows the balance but cannot
        // redeem.
        var page = new LoyaltyPage(Sale(12.5m));
        _ = host.Show(page);
        Assert.False(host.CanTap("Use available rewards"));
        Assert.Contains("Rewards are not credited or redeemed in this preview.", host.Texts);
        host.Tap("Close");
        Assert.Equal(LoyaltyAction.Close, await page.Answer.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
