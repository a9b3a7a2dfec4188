namespace OblaRo.Connection.Tests;

/// <summary>The minimal back-office rows a store has after installation: one station, one cashier.</summary>
public static class Store
{
    public const int Station = 1;
    public const int Cashier = 7;
    public const string CashierCode = "1234";

    /// <summary>
    /// Seeds the main database only. Tests sign in with Station, Cashier and CashierCode, so these
    /// inserts must keep using the constants.
    /// </summary>
    public static async Task SeedAsync(FirebirdDatabases databases)
    {
        var main = databases.Main;
        await FirebirdDatabases.ExecuteAsync(main, "INSERT INTO COMPANY(ID,DESCRIP,ENABLED) VALUES(1,'TEST STORE',1)");
        await FirebirdDatabases.ExecuteAsync(main, "INSERT INTO SETUP(ID,TENDER,GIFTCARD,NOUPDATE) VALUES(1,'',1,0)");
        await FirebirdDatabases.ExecuteAsync(main, "INSERT INTO TAXTABLE(ID,NAMETAX1,VALUETAX1) VALUES(1,'TAX 1',7)");
        await FirebirdDatabases.ExecuteAsync(main, "INSERT INTO PWDPOS(ID) VALUES(1)");
        // Every sequence counter starts at zero, so the first receipt, order and item numbers a
        // test sees come from a fresh count.
        await FirebirdDatabases.ExecuteAsync(main, "INSERT INTO SEQ(RECIBO,ORDERS,ADJUST,ITEMS,LOYALTY_CUS) VALUES(0,0,0,0,0)");
        await FirebirdDatabases.ExecuteAsync(main, "INSERT INTO STATION(ID,DESCRIP,PRICEDEF) VALUES(@p0,'Register 01',1)", Station);
        await FirebirdDatabases.ExecuteAsync(main, "INSERT INTO EMPLOYEE(ID,DESCRIP,PWD,POS,OCCUPATION,CLOCKTIME) VALUES(@p0,'ANA',@p1,1,1,1)", Cashier, CashierCode);
        await FirebirdDatabases.ExecuteAsync(main, "INSERT INTO DPTO(ID,NUM,DESCRIP,VIEWPOS) VALUES(1,1,'GROCERY',1)");
        await FirebirdDatabases.ExecuteAsync(main, "INSERT INTO SECTION(ID,DPTO,DESCRIP,VIEW_POS) VALUES(1,1,'DRY GOODS',1)");
        await FirebirdDatabases.ExecuteAsync(main, "INSERT INTO PAYSERVER(ID,TYPESERVER) VALUES(1,0)");
    }

    /// <summary>An active product with stock, priced 2.50, in department/section 1.</summary>
    public static async Task AddItemAsync(FirebirdDatabases databases, int id, string barcode, string name, decimal price = 2.50m, decimal stock = 10m)
    {
        // PRICE1 and VPRICE1 both take the same price, so the stored tax-inclusive price equals
        // the pre-tax one. CMD repeats the barcode.
        await FirebirdDatabases.ExecuteAsync(databases.Main,
            "INSERT INTO ITEMS(ID,BARCODE,DESCRIP,DPTO,SECTION,PRICE1,VPRICE1,COST,UNITSALE1,UNITNAME1,CMD,DELETED) VALUES(@p0,@p1,@p2,1,1,@p3,@p3,1,1,'UNIT EA',@p1,0)",
            id, barcode, name, price);
        // This updates the balance row rather than inserting it, so the row must already exist
        // once the item is inserted. Otherwise no row changes and the stock stays unset.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE ITEMS_BAL SET BALANCE=@p0 WHERE ID=@p1", stock, id);
    }

    /// <summary>
    /// The gateway and the catalog take the same three databases in different argument orders.
    /// </summary>
    public static FirebirdSaleGateway Gateway(FirebirdDatabases databases) => new(databases.Main, databases.Sales, databases.Credentials);
    public static FirebirdPosCatalog Catalog(FirebirdDatabases databases) => new(databases.Main, databases.Credentials, databases.Sales);
}
