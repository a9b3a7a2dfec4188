using OblaRo.Core;

namespace OblaRo.Storage.Tests;

/// <summary>Lines and sessions as the till builds them: CartSession over the SQLite store.</summary>
public static class Shop
{
    /// <summary>
    /// Only the first of the five rates is non-zero.
    /// </summary>
    public static readonly TaxRates Rates = new(7m, 0m, 0m, 0m, 0m);
    /// <summary>
    /// Fixed 64-character identifiers, so tests can compare against the same target and client
    /// values on every run.
    /// </summary>
    public static readonly string Target = new('A', 64);
    public static readonly string Client = new('B', 64);

    /// <summary>
    /// The barcode is the id padded to four digits (17 gives "0017"). All quantity fields are one,
    /// and every price field carries the same price.
    /// </summary>
    public static DetailLine Item(int id, string name, decimal price, int tax = 1) => new()
    {
        Id = id, Barcode = id.ToString("0000"), Descrip = name, Cant = 1, Qty = 1, Totitem = 1,
        Price = price, Vprice = price, Price1 = price, Tax1 = tax, Depart = 1
    };

    /// <summary>
    /// Lines are scanned and awaited one at a time, so they reach the session in argument order.
    /// </summary>
    public static async Task<CartSession> PracticeSale(SqliteSaleStore store, int station = 3, int cashier = 5,
        params DetailLine[] lines)
    {
        var session = new CartSession(store, store.LoadOrCreate(station, cashier, Rates));
        foreach (var line in lines) await session.ScanAsync(line, false);
        return session;
    }
}

/// <summary>
/// A live (commercial) station as the till opens it: the store bound to a connection, a
/// register number reserved in commercial-numbers.sqlite and the register opened on it.
/// </summary>
public sealed class CommercialStation
{
    public const int Station = 3, Cashier = 5;
    public required SqliteSaleStore Store { get; init; }
    public required CommercialNumberStore Numbers { get; init; }
    public required CartSession Session { get; init; }
    public required CommercialNumberSeed Seed { get; init; }
    /// <summary>
    /// Open sets this right after construction, because opening the register needs the closeout
    /// number reserved from the seed.
    /// </summary>
    public CommercialRegister Register { get; set; } = null!;

    public static CommercialStation Open(TempFolder folder, decimal openingCash = 100m)
    {
        // With Station 3 the file is "pos01-commercial-db-03.sqlite".
        var store = new SqliteSaleStore(folder.File($"pos01-commercial-db-{Station:00}.sqlite"));
        var numbers = new CommercialNumberStore(folder.File("commercial-numbers.sqlite"));
        var seed = new CommercialNumberSeed(Shop.Target, Station, 0, 0, openingCash, DateTimeOffset.UtcNow);
        var station = new CommercialStation
        {
            Store = store, Numbers = numbers, Seed = seed,
            Session = new CartSession(store, store.LoadCommercialSale(Shop.Target, Station, Cashier, Shop.Rates))
        };
        var number = numbers.ReserveCloseout(Guid.NewGuid(), seed);
        station.Register = store.OpenCommercialRegister(number, Cashier, openingCash);
        return station;
    }

    /// <summary>Rings the lines up, numbers the receipt, takes cash and starts the next sale.</summary>
    public async Task<Guid> SellAsync(decimal cash, params DetailLine[] lines)
    {
        foreach (var line in lines) await Session.ScanAsync(line, false);
        // The receipt number is reserved against the open register before it is assigned to the
        // sale, as the till does it.
        var receipt = Numbers.ReserveReceipt(Session.Current.Header, Register.Number, Seed, DateTimeOffset.Now);
        Store.AssignCommercialReceipt(Session.Current, receipt, Shop.Client);
        // Read before payment and StartNextCashSaleAsync replace Session.Current, so the returned
        // id is the sale just sold.
        var saleId = Session.Current.Header.SaleId;
        await Session.AcceptCashAsync(Guid.NewGuid(), cash);
        // Runs after the cash is taken and before the next sale starts.
        Store.EnsurePaidReceiptHandoff(saleId);
        await Session.StartNextCashSaleAsync();
        return saleId;
    }

    /// <summary>
    /// Reads the register back from the store instead of returning the copy held since Open.
    /// </summary>
    public CommercialRegister CurrentRegister() => Store.ReadCommercialRegister(Register.Number.RegisterId);
}
