using OblaRo.Core;

namespace OblaRo.Storage.Tests;

public sealed class AccountCacheTests
{
    private static readonly JalreraTerminalSettings Terminal = new("TCP", "127.0.0.1", 10009, "", 0);

    /// <summary>
    /// The balance is the sum of the invoices' outstanding amounts, so an account with no invoices
    /// has balance 0.
    /// </summary>
    private static CustomerAccount Account(int id, string name, params AccountInvoice[] invoices) =>
        new(id, name, invoices.Sum(x => x.Outstanding), invoices);

    [Fact]
    public void LookupIsAnsweredIntoTheCache()
    {
        using var folder = new TempFolder();
        var store = new SqliteSaleStore(folder.File("station.sqlite"));
        Assert.Null(store.ReadAccountLookup());

        // The query is trimmed and upper-cased, so " smi " becomes "SMI". A name search carries
        // customer 0, and this first request gets revision 1.
        store.RequestAccountLookup(" smi ");
        var job = store.ReadAccountLookup();
        Assert.Equal(new AccountLookupRequest(1, "SMI", 0), job);

        var invoice = new AccountInvoice("INV-1", new DateTime(2026, 11, 1), 80m, 50m);
        var settings = new AccountPaymentSettings(3, Terminal, DateTimeOffset.UtcNow);
        store.SaveAccountLookup(job!, [Account(7, "Smith Bakery", invoice), Account(8, "Smithers")], settings);

        // Answering the open request closes it.
        Assert.Null(store.ReadAccountLookup());
        Assert.Equal([7, 8], store.FindCachedAccounts("smith").Select(x => x.CustomerId));
        Assert.Empty(store.FindCachedAccounts("jones"));
        Assert.Equal(settings, store.ReadAccountSettings());
        // A name search does not make a full account: only a customer lookup does.
        Assert.Null(store.ReadCachedAccount(7));

        store.RequestAccountLookup("", 7);
        var full = store.ReadAccountLookup()!;
        // Each request takes the next revision.
        Assert.Equal((2L, 7), (full.Revision, full.Customer));
        store.SaveAccountLookup(full, [Account(7, "Smith Bakery", invoice)], settings);
        Assert.Equal(50m, store.ReadCachedAccount(7)!.Balance);

        // A later name search refreshes the name but keeps the full payload.
        store.RequestAccountLookup("smith");
        store.SaveAccountLookup(store.ReadAccountLookup()!, [Account(7, "Smith Bakery")], settings);
        Assert.Equal(["INV-1"], store.ReadCachedAccount(7)!.Invoices.Select(x => x.Number));
    }

    [Fact]
    public void ANewerLookupStaysOpenAndBadAccountsAreRefused()
    {
        using var folder = new TempFolder();
        var store = new SqliteSaleStore(folder.File("station.sqlite"));
        var settings = new AccountPaymentSettings(1, Terminal, DateTimeOffset.UtcNow);
        store.RequestAccountLookup("a");
        var old = store.ReadAccountLookup()!;
        store.RequestAccountLookup("b");
        // Answering an older revision leaves the newer request open.
        store.SaveAccountLookup(old, [], settings);
        Assert.Equal("B", store.ReadAccountLookup()!.Query);

        // Customer id 0 is refused.
        Assert.Throws<InvalidDataException>(() => store.SaveAccountLookup(old, [Account(0, "Nobody")], settings));
        Assert.Throws<ArgumentException>(() => store.RequestAccountLookup(new string('x', 61)));
        Assert.Throws<ArgumentException>(() => new SqliteSaleStore(folder.File("station.db")));
    }
}
