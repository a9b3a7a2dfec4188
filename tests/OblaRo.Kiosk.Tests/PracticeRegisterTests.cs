using OblaRo.App;
using OblaRo.Storage;

namespace OblaRo.Kiosk.Tests;

/// <summary>The register screens (PracticeRegisterPage, its cash tally and ConfirmRegisterClosePage) on the station journal.</summary>
public sealed class PracticeRegisterTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("oblaro-kiosk-").FullName;
    readonly SqliteSaleStore store;
    readonly Headless host = new();

    public PracticeRegisterTests()
    {
        store = new SqliteSaleStore(Path.Combine(folder, "journal.sqlite"));
        // The journal starts with one register for this station and opening cash of 100, which is
        // the expected cash in the review.
        store.LoadOrCreate(1, 7, new TaxRates(7m, 0, 0, 0, 0));
        store.SetOpeningCash(new OpeningCashCommand(Guid.NewGuid(), 1, 7, null, 0, 100m));
    }

    public void Dispose() => Directory.Delete(folder, true);

    async Task CountAndReview(string twenties)
    {
        _ = host.Show(new PracticeRegisterPage(store, 1, 7));
        await Headless.Until(() => host.CanTap("Close register"), "register listed");
        host.Tap("Close register");
        await Headless.Until(() => host.Texts.Contains("Tally Cash"), "cash tally");
        // The tally entry is found by its accessibility description, so the test does not depend
        // on the layout order of the denominations.
        Headless.Descendants(host).OfType<Entry>().Single(x => SemanticProperties.GetDescription(x) == "Count of $20.00").Text = twenties;
        host.Tap("Accept count");
        await Headless.Until(() => host.Texts.Contains("Close practice register?"), "review");
    }

    [Fact]
    public async Task ACountedRegisterIsClosedWithItsOverShort()
    {
        // Six $20 notes count $120 against $100 expected, giving an over/short of $20.
        await CountAndReview("6");
        Assert.Contains("Expected cash  $100.00", host.Texts);
        Assert.Contains("Over / short  $20.00", host.Texts);
        host.Tap("Save register close");
        await Headless.Until(() => host.Texts.Contains("Saved register close"), "saved report");

        var register = store.ListRegisters(1, 7).Single();
        Assert.NotNull(register.ClosedAt);
        // The count saved with the close is the tallied $120, not the expected cash.
        Assert.Equal(120m, register.CountedCash);
    }

    [Fact]
    public async Task KeepingTheRegisterOpenSavesNothingAndAllowsANewCount()
    {
        // Four twenties count $80, a short count, and this one is thrown away when the register is
        // kept open.
        await CountAndReview("4");
        host.Tap("Keep register open");
        await Headless.Until(() => host.CanTap("Close register"), "back on the list");

        Assert.Null(store.ListRegisters(1, 7).Single().ClosedAt);
        host.Tap("Close register");
        await Headless.Until(() => host.Texts.Contains("Tally Cash"), "a new count");
    }
}
