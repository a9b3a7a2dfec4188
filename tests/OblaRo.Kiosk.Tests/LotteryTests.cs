using OblaRo.App;
using OblaRo.Storage;

namespace OblaRo.Kiosk.Tests;

/// <summary>Instant games (LotteryPage as the sale screen opens it) on the station's lottery SQLite file.</summary>
public sealed class LotteryTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes with everything in
    /// it.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("oblaro-kiosk-").FullName;
    readonly SqliteLotteryStore stock;
    readonly Headless host = new();

    public LotteryTests() => stock = new SqliteLotteryStore(Path.Combine(folder, "lottery-test.sqlite"));

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The scanned code 12345678901003 below is this book's game number, then its book number, then
    /// ticket 003.
    /// </summary>
    static readonly LotteryBook Book = new("1234", "5678901", "LUCKY 7", 5m, 0, 9, DateTime.Today);

    LotteryPage Open(int cashier = 7)
    {
        // Receiving a book here always yields Book, so no scanner or prompt is needed.
        var page = new LotteryPage(stock, stock.OpenBatch(1, cashier), 7, () => Task.FromResult<LotteryBook?>(Book), _ => Task.CompletedTask);
        _ = host.Show(page);
        return page;
    }

    Entry Barcode(LotteryPage page) => Headless.Descendants(page).OfType<Entry>().Single();

    [Fact]
    public async Task AReceivedTicketIsSoldAndVoidedBackToInventory()
    {
        var page = Open();
        host.Tap("Receive book");
        await Headless.Until(() => host.Texts.Any(x => x.StartsWith("Book received")), "book received");
        Barcode(page).Text = "12345678901003";
        host.Tap("Mark sold");
        await Headless.Until(() => host.Texts.Contains("1 tickets · $5.00"), "ticket sold");
        // ReadStock reads the SQLite file back, so this checks the stored state and not only the
        // screen.
        Assert.False(stock.ReadStock().Tickets.Single(x => x.Number == "003").Available);

        host.Tap("Void ticket");
        await Headless.Until(() => host.Texts.Contains("0 tickets · $0.00"), "ticket voided");
        Assert.True(stock.ReadStock().Tickets.Single(x => x.Number == "003").Available);
    }

    [Fact]
    public async Task ATicketOfNoReceivedBookIsRefusedAndItsCodeKept()
    {
        var page = Open();
        // No received book matches this code, so the sale is refused and the code stays in the
        // entry for the cashier to correct.
        Barcode(page).Text = "99999999990001";
        host.Tap("Mark sold");
        await Headless.Until(() => host.Texts.Contains("Instant game not found. Receive its book first."), "refusal");
        Assert.Equal("99999999990001", Barcode(page).Text);
        Assert.Contains("0 tickets · $0.00", host.Texts);
    }
}
