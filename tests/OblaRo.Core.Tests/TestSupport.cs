namespace OblaRo.Core.Tests;

/// <summary>An in-memory sale store for driving CartSession in tests.</summary>
internal sealed class MemorySaleStore : ISaleStore
{
    /// <summary>
    /// Only counts commits. Snapshots are not kept, so each LoadOrCreate starts a fresh sale.
    /// </summary>
    public int Commits { get; private set; }
    public SaleSnapshot LoadOrCreate(int station, int cashier, TaxRates initialRates) => SaleSnapshot.Create(station, cashier, initialRates);
    public void Commit(SaleSnapshot previous, SaleSnapshot next, Guid operationId) => Commits++;
}

internal static class Samples
{
    public static readonly TaxRates Taxes = new(7m, 0, 0, 0, 0);

    /// <summary>
    /// The barcode is the id padded to six digits, so 1 gives 000001. A taxed item uses the first
    /// rate, which is 7% in Taxes.
    /// </summary>
    public static DetailLine Item(int id, string name, decimal price, bool taxed = false) => new()
    {
        Id = id, Barcode = id.ToString("D6"), Descrip = name, Price = price, Vprice = price, Price1 = price,
        Cant = 1, Qty = 1, Totitem = 1, Nosaver = 1, Depart = 1, Tax1 = taxed ? 1 : 0
    };

    public static CartSession Cart(out MemorySaleStore store)
    {
        store = new MemorySaleStore();
        return new CartSession(store, SaleSnapshot.Create(1, 1, Taxes));
    }
}
