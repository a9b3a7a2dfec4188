using OblaRo.App;
using OblaRo.Connection.Tests;
using OblaRo.Storage;

namespace OblaRo.Kiosk.Tests;

/// <summary>The time clock (EmployeeClockPage over the sale screen) on the station journal and the Firebird back office.</summary>
public sealed class EmployeeClockTests : IAsyncLifetime
{
    readonly FirebirdDatabases databases = new();
    readonly string folder = Directory.CreateTempSubdirectory("oblaro-kiosk-").FullName;
    readonly Headless host = new();
    /// <summary>
    /// Set in InitializeAsync, after the databases are seeded.
    /// </summary>
    FirebirdSaleGateway gateway = null!;
    SqliteSaleStore journal = null!;

    public async Task InitializeAsync()
    {
        await databases.InitializeAsync();
        await Store.SeedAsync(databases);
        gateway = Store.Gateway(databases);
        journal = new SqliteSaleStore(Path.Combine(folder, "journal.sqlite"));
    }

    public async Task DisposeAsync()
    {
        await databases.DisposeAsync();
        Directory.Delete(folder, true);
    }

    async Task<EmployeeClockPage> Open(string key)
    {
        var page = new EmployeeClockPage(gateway, journal, Store.Station);
        // The show task is not awaited; the outcome is read from page.Answer.
        _ = host.Show(page);
        // A page shown right after another one closes takes its keys once the first has gone.
        await Headless.Until(() => host.CanTap(key[..1]), "the clock keypad");
        foreach (var digit in key) host.Tap(digit.ToString());
        return page;
    }

    /// <summary>
    /// Rows the back office holds for the cashier in CLOCKTIME.
    /// </summary>
    Task<object?> Rows() => FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COUNT(*) FROM CLOCKTIME WHERE EMPLOYEE=@p0", Store.Cashier);

    [Fact]
    public async Task AnEmployeeKeyClocksInThroughTheJournalIntoTheBackOffice()
    {
        var page = await Open(Store.CashierCode);
        host.Tap("Clock In");
        var entry = await page.Answer.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(Store.Cashier, entry!.EmployeeId);
        Assert.Null(entry.ClockOut);
        Assert.Equal(1, Convert.ToInt32(await Rows()));
        // No pending journal entry is left once the clock-in reached the back office.
        Assert.Null(journal.ReadPendingClock(gateway.TargetId, Store.Cashier));
    }

    [Fact]
    public async Task ASecondClockInTheSameDayIsRefusedBeforeItIsJournaled()
    {
        // A first clock-in that completes; Also taps without breaking the chain.
        await (await Open(Store.CashierCode)).Also(() => host.Tap("Clock In")).Answer.WaitAsync(TimeSpan.FromSeconds(30));
        var page = await Open(Store.CashierCode);
        host.Tap("Clock In");
        await Headless.Until(() => host.Texts.Contains("This employee is already clocked in."), "refusal");

        // A refused page never completes its answer.
        Assert.False(page.Answer.IsCompleted);
        Assert.Equal(1, Convert.ToInt32(await Rows()));
        // Refused before journaling, so no pending entry is waiting to be sent.
        Assert.Null(journal.ReadPendingClock(gateway.TargetId, Store.Cashier));
    }

    [Fact]
    public async Task AnUnknownKeyIsRefusedAndNothingIsSaved()
    {
        var page = await Open("9999");
        host.Tap("Clock In");
        await Headless.Until(() => host.Texts.Contains("The key is incorrect or time clock is not enabled for this employee."), "refusal");

        Assert.False(page.Answer.IsCompleted);
        Assert.Equal(0, Convert.ToInt32(await Rows()));
    }
}

/// <summary>
/// Also runs an action and returns the value unchanged, so a tap can sit inside an await chain.
/// </summary>
static class Chain
{
    public static T Also<T>(this T value, Action action) { action(); return value; }
}
