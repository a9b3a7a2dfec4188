using OblaRo.Core;

namespace OblaRo.Storage.Tests;

public sealed class LotteryStoreTests
{
    /// <summary>
    /// Tickets 0 to 4 make a book of five, which the reopened stock counts.
    /// </summary>
    private static readonly LotteryBook Book = new("1234", "0000001", "LUCKY 7", 5m, 0, 4, new DateTime(2026, 12, 1));

    [Fact]
    public void ReceivedTicketsAreSoldVoidedAndBatchClosed()
    {
        using var folder = new TempFolder();
        var store = new SqliteLotteryStore(folder.File("lottery-1.sqlite"));
        store.ReceiveBook(Guid.NewGuid(), Book);
        var batch = store.OpenBatch(2, 7);

        var scan = Guid.NewGuid();
        // The 15-digit scan keeps its first 14 digits: game 1234, book 0000001 and ticket 002.
        batch = store.Scan(scan, batch.Id, 7, "123400000010029", new DateTime(2026, 12, 13, 15, 0, 0));
        // The same scan id is ignored when it comes again, even with another time.
        batch = store.Scan(scan, batch.Id, 7, "123400000010029", new DateTime(2026, 12, 13, 9, 0, 0));
        batch = store.Scan(Guid.NewGuid(), batch.Id, 7, "12340000001003", new DateTime(2026, 12, 13));
        Assert.Equal(["12340000001002", "12340000001003"], batch.Tickets.Select(x => x.Code));
        // Two tickets at 5 each give a total of 10.
        Assert.Equal(10m, batch.Total);

        batch = store.Void(Guid.NewGuid(), batch.Id, 7, "12340000001002");
        Assert.Equal(["12340000001003"], batch.Tickets.Select(x => x.Code));
        store.CloseBatch(batch.Id, 7);

        // A reopened store reads the same stock from the file.
        var stock = new SqliteLotteryStore(folder.File("lottery-1.sqlite")).ReadStock();
        Assert.Equal(5, stock.Tickets.Count);
        // Ticket 002 was voided and is available again, so only 003 stays sold.
        Assert.Equal(["12340000001003"], stock.Tickets.Where(x => !x.Available).Select(x => x.Code));
        // Once the batch is closed, the next batch opens with a new id.
        Assert.NotEqual(batch.Id, store.OpenBatch(2, 7).Id);
    }

    [Fact]
    public void InventoryRulesRefuseRepeatsAndOtherCashiers()
    {
        using var folder = new TempFolder();
        var store = new SqliteLotteryStore(folder.File("lottery-1.sqlite"));
        var receive = Guid.NewGuid();
        store.ReceiveBook(receive, Book);
        // Receiving twice with the same id is allowed. A new id for the same book is refused, and
        // the same id with a different book conflicts.
        store.ReceiveBook(receive, Book);
        Assert.Throws<InvalidOperationException>(() => store.ReceiveBook(Guid.NewGuid(), Book));
        Assert.Throws<SaleConflictException>(() => store.ReceiveBook(receive, Book with { Last = 3 }));

        var batch = store.OpenBatch(2, 7);
        store.Scan(Guid.NewGuid(), batch.Id, 7, "12340000001000", DateTime.Today);
        // A ticket already sold, a scan by another cashier and a code outside the book are all
        // refused.
        Assert.Throws<InvalidOperationException>(() => store.Scan(Guid.NewGuid(), batch.Id, 7, "12340000001000", DateTime.Today));
        Assert.Throws<InvalidOperationException>(() => store.Scan(Guid.NewGuid(), batch.Id, 8, "12340000001001", DateTime.Today));
        Assert.Throws<InvalidOperationException>(() => store.Scan(Guid.NewGuid(), batch.Id, 7, "99990000001001", DateTime.Today));
        // Ticket 004 is not in the batch, so voiding it is refused.
        Assert.Throws<InvalidOperationException>(() => store.Void(Guid.NewGuid(), batch.Id, 7, "12340000001004"));
        Assert.Throws<InvalidOperationException>(() => store.ImportOnce([], new string('A', 64)));
        Assert.Throws<ArgumentException>(() => new SqliteLotteryStore(folder.File("lottery.db")));
    }
}

public sealed class CommercialNumberStoreTests
{
    private static readonly string Target = new('A', 64);
    private static readonly TaxRates Rates = new(7m, 0m, 0m, 0m, 0m);

    private static CommercialNumberSeed Seed(int invoice, int closeout) =>
        new(Target, 3, invoice, closeout, 0m, DateTimeOffset.UtcNow);

    [Fact]
    public void RegistersAndReceiptsTakeTheNextNumbers()
    {
        using var folder = new TempFolder();
        var store = new CommercialNumberStore(folder.File("commercial-numbers.sqlite"));
        // Numbers continue from the seed, so closeout 9 gives 10.
        var register = store.ReserveCloseout(Guid.NewGuid(), Seed(41, 9));
        Assert.Equal(10, register.Closeout);
        Assert.Equal(register, store.ReserveCloseout(register.RegisterId, Seed(41, 9)));

        var sale = SaleSnapshot.Create(3, 5, Rates).Header;
        var receipt = store.ReserveReceipt(sale, register, Seed(41, 9), DateTimeOffset.UtcNow);
        // Invoice 41 gives 42, written as the station's two digits and eight digits:
        // "03-00000042".
        Assert.Equal(("03-00000042", 42, 10), (receipt.Invoice, receipt.Sequence, receipt.Closeout));
        // The same sale gets back the same receipt.
        Assert.Equal(receipt, store.ReserveReceipt(sale, register, Seed(41, 9), DateTimeOffset.UtcNow));

        // An older seed never lowers the counters; a newer one raises them.
        var second = store.ReserveReceipt(SaleSnapshot.Create(3, 5, Rates).Header, register, Seed(1, 1), DateTimeOffset.UtcNow);
        Assert.Equal("03-00000043", second.Invoice);
        // A newer seed of 100 and 50 gives closeout 51 and invoice 101.
        var later = store.ReserveCloseout(Guid.NewGuid(), Seed(100, 50));
        Assert.Equal(51, later.Closeout);
        Assert.Equal("03-00000101", store.ReserveReceipt(SaleSnapshot.Create(3, 5, Rates).Header, later, Seed(100, 50), DateTimeOffset.UtcNow).Invoice);
    }

    [Fact]
    public void NumbersStayWithTheirStationRegisterAndCashier()
    {
        using var folder = new TempFolder();
        var store = new CommercialNumberStore(folder.File("commercial-numbers.sqlite"));
        var register = store.ReserveCloseout(Guid.NewGuid(), Seed(0, 0));
        // A register keeps the station it was reserved for.
        Assert.Throws<SaleConflictException>(() => store.ReserveCloseout(register.RegisterId, Seed(0, 0) with { Station = 4 }));

        var sale = SaleSnapshot.Create(3, 5, Rates).Header;
        store.ReserveReceipt(sale, register, Seed(0, 0), DateTimeOffset.UtcNow);
        // A sale keeps its cashier, register and station.
        Assert.Throws<SaleConflictException>(() => store.ReserveReceipt(sale with { Cashier = 6 }, register, Seed(0, 0), DateTimeOffset.UtcNow));
        Assert.Throws<SaleConflictException>(() => store.ReserveReceipt(SaleSnapshot.Create(3, 5, Rates).Header,
            register with { Closeout = 99 }, Seed(0, 0), DateTimeOffset.UtcNow));
        Assert.Throws<SaleConflictException>(() => store.ReserveReceipt(SaleSnapshot.Create(4, 5, Rates).Header,
            register, Seed(0, 0), DateTimeOffset.UtcNow));
        // Target "xyz" is refused outright, not as a conflict.
        Assert.Throws<InvalidOperationException>(() => store.ReserveCloseout(Guid.NewGuid(), Seed(0, 0) with { TargetId = "xyz" }));
    }

    [Fact]
    public void StoreCreditIsNumberedOnlyForReturns()
    {
        using var folder = new TempFolder();
        var store = new CommercialNumberStore(folder.File("commercial-numbers.sqlite"));
        var seed = new StoreCreditNumberSeed(Target, 3, 7);
        var sale = SaleSnapshot.Create(3, 5, Rates).Header;
        // A sale that is not a return gets no store-credit number.
        Assert.Throws<InvalidOperationException>(() => store.ReserveStoreCredit(sale, seed));

        var refund = sale with { TransactionType = TransactionType.Return };
        var voucher = store.ReserveStoreCredit(refund, seed);
        // Seed 7 gives 8, written as six digits after the station.
        Assert.Equal("03-000008", voucher.Code);
        Assert.Equal(voucher, store.ReserveStoreCredit(refund, seed));
        // A new sale takes the next number.
        Assert.Equal("03-000009", store.ReserveStoreCredit(refund with { SaleId = Guid.NewGuid() }, seed).Code);
    }
}
