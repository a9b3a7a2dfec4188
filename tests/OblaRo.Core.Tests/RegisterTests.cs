namespace OblaRo.Core.Tests;

public class RegisterTests
{
    private static async Task<SaleSnapshot> CashSale(decimal price)
    {
        var cart = Samples.Cart(out _);
        await cart.ScanAsync(Samples.Item(1, "ITEM", price), accumulate: false);
        await cart.AcceptCashAsync(Guid.NewGuid(), price);
        return cart.Current;
    }

    [Fact]
    public void CashOutMustMatchItsCount()
    {
        // 20 x 2 + 1 x 0 + 0.25 x 4 = 41.
        var counts = new[] { new CashCount(20m, 2), new CashCount(1m, 0), new CashCount(0.25m, 4) };
        Assert.Equal(41m, CashTally.Total(counts));
        var request = CashOutRules.Validate(new CashOutRequest(Guid.NewGuid(), 1, 3, 41m, counts));
        // Validation drops the zero count and orders the rest by denomination, smallest first.
        Assert.Equal([0.25m, 20m], request.Counts!.Select(x => x.Denomination));
        var slip = CashOutRules.Format(new CashOutRecord(request, DateTimeOffset.Now), practice: false);
        Assert.StartsWith("CASH OUT\n", slip);
        Assert.Contains("TOTAL $41.00", slip);
        // The declared amount must equal the counted total, the tally must accept each
        // denomination, and each denomination may appear only once.
        Assert.Throws<ArgumentException>(() => CashOutRules.Validate(request with { Amount = 40m }));
        Assert.Throws<ArgumentException>(() => CashTally.Total([new CashCount(0.02m, 1)]));
        Assert.Throws<ArgumentException>(() => CashTally.Total([new CashCount(1m, 1), new CashCount(1m, 2)]));
    }

    [Theory]
    [InlineData(12.345, 1)]    // a third decimal
    [InlineData(100000, 1)]    // above the limit
    [InlineData(10, 100)]      // station out of range
    public void InvalidPaidOutsAreRefused(double amount, int station)
    {
        // The double from InlineData is cast to decimal, so 12.345 still reaches the rules with
        // its third decimal.
        var request = PaidOut() with { Amount = (decimal)amount, Station = station };
        Assert.Throws<ArgumentException>(() => PaidOutRules.Validate(request));
    }

    /// <summary>
    /// A valid request; each theory row breaks it in one field.
    /// </summary>
    private static PaidOutRequest PaidOut() => new(Guid.NewGuid(), new string('a', 64), Guid.NewGuid(), 1, 2,
        new PaidOutParty(5, "ACME SUPPLY"), new PaidOutParty(3, "GROCERY"), 12.50m, new DateTime(2026, 1, 5, 10, 15, 0));

    [Fact]
    public async Task PaidOutIsPublishedOnceAndItsSlipShowsTheNumber()
    {
        var journal = new MemoryPaidOutJournal(new PaidOutRecord(PaidOut()));
        var gateway = new CountingPaidOutGateway();
        var id = journal.Record.Request.OperationId;
        // The fake gateway hands out 77 and counts its calls. Publishing the completed record a
        // second time must not reach it.
        var done = await PaidOutRules.PublishAsync(journal, gateway, id);
        Assert.Equal((true, 77), (done.Completed, done.DatabaseId!.Value));
        await PaidOutRules.PublishAsync(journal, gateway, id);
        Assert.Equal(1, gateway.Calls);
        Assert.Contains("No. 77", PaidOutRules.Format(done));
        // A posted paid-out can no longer be cancelled as unposted.
        await Assert.ThrowsAsync<SaleConflictException>(() => PaidOutRules.CancelUnpostedAsync(journal, gateway, id));
    }

    [Fact]
    public void EmployeeClockInThenOutRecordsTheLegacyDuration()
    {
        var at = new DateTime(2026, 1, 5, 8, 0, 0);
        var empty = new EmployeeTimeCard(7, "ANA", 4, null);
        var clockIn = EmployeeClockRules.Plan(new(Guid.NewGuid(), "T", empty, EmployeeClockAction.In, at));
        Assert.True(clockIn.Insert);
        Assert.Equal(4, clockIn.Entry.Sequence);
        var open = empty with { Current = clockIn.Entry };
        Assert.Throws<InvalidOperationException>(() => EmployeeClockRules.Plan(new(Guid.NewGuid(), "T", open, EmployeeClockAction.In, at.AddHours(1))));
        // Clock-out updates the open row instead of inserting one, and the next sequence follows
        // the row's 4.
        var clockOut = EmployeeClockRules.Plan(new(Guid.NewGuid(), "T", open, EmployeeClockAction.Out, at.AddSeconds(5_400)));
        Assert.False(clockOut.Insert);
        Assert.Equal((2, 30, 0), (clockOut.Entry.Hours, clockOut.Entry.Minutes, clockOut.Entry.Seconds));
        Assert.Equal(5, clockOut.NextSequence);
        // A clock-out only 1.5 seconds after clock-in is refused.
        Assert.Throws<ArgumentException>(() => EmployeeClockRules.Plan(new(Guid.NewGuid(), "T", open, EmployeeClockAction.Out, at.AddMilliseconds(1500))));
    }

    [Theory]
    [InlineData(17 * 60, true)]       // an open row from yesterday older than 12 rounded hours may be replaced
    [InlineData(12 * 60 + 29, false)] // 12:29 rounds to 12 hours
    [InlineData(30, false)]           // same day: already clocked in
    public void ForgottenClockInBecomesRepairable(int minutesLater, bool allowed)
    {
        // Starting at 20:00 puts the 17-hour and 12:29 rows on the next day and the 30-minute row
        // on the same day.
        var start = new DateTime(2026, 1, 5, 20, 0, 0);
        var card = new EmployeeTimeCard(7, "ANA", 4, new EmployeeClockEntry(4, 7, "ANA", start, null));
        Assert.Equal(allowed, EmployeeClockRules.CanStart(card, start.AddMinutes(minutesLater)));
    }

    [Fact]
    public async Task PracticeRegisterReportExpectsOpeningPlusCashSalesLessCashOut()
    {
        var sales = new[] { await CashSale(20.00m), await CashSale(5.50m) };
        var register = new PracticeRegister(Guid.NewGuid(), 1, 1, 1, DateTimeOffset.Now, 100m, DateTimeOffset.Now, 110.50m);
        var cashOut = CashOutRules.Validate(new CashOutRequest(Guid.NewGuid(), 1, 1, 15m));
        var report = new PracticeRegisterReport(register, new RegisterJournal(sales, [], [new CashOutRecord(cashOut, DateTimeOffset.Now)]), []);
        // 100 opening + 20.00 + 5.50 cash sales - 15 cash out = 110.50, which matches the 110.50
        // counted at close.
        Assert.Equal(110.50m, report.ExpectedCash);
        Assert.Equal(0m, report.Difference);
        var text = PracticeRegisterRules.Format(report);
        Assert.StartsWith("PRACTICE REGISTER CLOSE", text);
        Assert.Contains("EXPECTED CASH", text);
        Assert.Contains("110.50", text);
        // A sale rung by cashier 9 in the journal of a register for cashier 1 makes formatting
        // refuse the report.
        var foreign = report with { Journal = new RegisterJournal([sales[0] with { Header = sales[0].Header with { Cashier = 9 } }], []) };
        Assert.Throws<SaleConflictException>(() => PracticeRegisterRules.Format(foreign));
    }
}

/// <summary>
/// Holds a single record and replaces it at each step. The lease is a disposable that holds
/// nothing.
/// </summary>
internal sealed class MemoryPaidOutJournal(PaidOutRecord record) : IPaidOutJournal
{
    public PaidOutRecord Record { get; private set; } = record;
    public IDisposable AcquirePostingLease() => new MemoryStream();
    public PaidOutRecord ReadPaidOut(Guid id) => Record;
    public void PreparePaidOut(Guid id, int databaseId) => Record = Record with { DatabaseId = databaseId };
    public void CompletePaidOut(Guid id, int databaseId) => Record = Record with { DatabaseId = databaseId, Completed = true };
    public void CancelPaidOut(Guid id) => Record = Record with { Cancelled = true };
}

internal sealed class CountingPaidOutGateway : IPaidOutGateway
{
    public int Calls { get; private set; }
    public Task<int> PublishPaidOutAsync(PaidOutRecord record, Action<int> prepared, CancellationToken cancellation = default)
    {
        Calls++;
        // Calls prepared before returning, so the journal has the id before the post completes.
        prepared(77);
        return Task.FromResult(77);
    }
    public Task CancelUnpostedPaidOutAsync(PaidOutRecord record, Action cancelled, CancellationToken cancellation = default)
    {
        cancelled();
        return Task.CompletedTask;
    }
}
