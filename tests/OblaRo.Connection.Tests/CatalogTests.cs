namespace OblaRo.Connection.Tests;

public sealed class CatalogTests : IAsyncLifetime
{
    readonly FirebirdDatabases databases = new();
    /// <summary>
    /// Seeding runs only after the databases exist. xUnit builds a new instance of this class for
    /// every test, so each test starts from freshly seeded data, and the row counts below can
    /// expect exactly 1.
    /// </summary>
    public async Task InitializeAsync() { await databases.InitializeAsync(); await Store.SeedAsync(databases); }
    public Task DisposeAsync() => databases.DisposeAsync();

    static readonly TaxRates Taxes = new(7m, 0m, 0m, 0m, 0m);
    static readonly BarcodeRules Plain = new(false, false, false, false, false, false, 0, 0, "", 0, 0, 0, 0);

    /// <summary>
    /// Each call makes a new change id, so two calls are two separate saves. A retry has to reuse
    /// the same object, as the retry test does.
    /// </summary>
    CatalogItemSave NewItem(FirebirdSaleGateway gateway, string barcode, string name, string price) =>
        new(new CatalogItemChange(Guid.NewGuid(), gateway.TargetId, Store.Station, Store.Cashier, null,
            CatalogItemRules.New(DateOnly.FromDateTime(DateTime.Today))
                .Set("BARCODE", barcode).Set("DESCRIP", name).Set("DPTO", "1").Set("SECTION", "1")
                .Set("COST", "1.20").Set("PRICE1", price), Taxes));

    [Fact]
    public async Task A_saved_item_is_found_by_search_price_check_and_barcode()
    {
        var gateway = Store.Gateway(databases);
        int prepared = 0;
        // The callback receives the prepared id. The test expects it to equal the id the save
        // returns.
        var id = await gateway.SaveCatalogItemAsync(NewItem(gateway, "012345678905", "HOUSE COFFEE", "3.49"), x => prepared = x, default);
        Assert.True(id > 0);
        Assert.Equal(id, prepared);

        var catalog = Store.Catalog(databases);
        // Single relies on the seed holding no other item whose name starts with HOUSE.
        var page = await catalog.SearchPageAsync("HOUSE", PosProductSearchMode.StartingWith, 0);
        Assert.Equal(id, Assert.Single(page.Items).Product.Id);
        var price = await catalog.CheckPriceAsync("012345678905", Plain);
        Assert.NotNull(price);
        Assert.Equal(3.49m, price!.Price);
        var installation = await catalog.LoadAsync(Store.Station);
        var product = await catalog.FindAsync("012345678905", installation);
        Assert.NotNull(product);
        Assert.Equal("HOUSE COFFEE", product.Name);
    }

    [Fact]
    public async Task Saving_a_second_item_with_the_same_barcode_is_refused()
    {
        var gateway = Store.Gateway(databases);
        await gateway.SaveCatalogItemAsync(NewItem(gateway, "012345678905", "HOUSE COFFEE", "3.49"), _ => { }, default);
        // The second save has a new change id but the same barcode. It must throw, and the count
        // below shows that the refused save wrote no row.
        await Assert.ThrowsAsync<SaleConflictException>(() =>
            gateway.SaveCatalogItemAsync(NewItem(gateway, "012345678905", "OTHER COFFEE", "4.00"), _ => { }, default));
        Assert.Equal(1, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COUNT(*) FROM ITEMS")));
    }

    [Fact]
    public async Task A_retried_save_reports_the_same_item_without_writing_twice()
    {
        var gateway = Store.Gateway(databases);
        var save = NewItem(gateway, "012345678905", "HOUSE COFFEE", "3.49");
        var id = await gateway.SaveCatalogItemAsync(save, _ => { }, default);
        // This is the same change id with the first result as AssignedId. It must answer with the
        // same id and leave one row.
        var again = await gateway.SaveCatalogItemAsync(save with { AssignedId = id }, _ => { }, default);
        Assert.Equal(id, again);
        Assert.Equal(1, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COUNT(*) FROM ITEMS")));
    }

    [Fact]
    public async Task Menus_and_modifiers_are_read()
    {
        await Store.AddItemAsync(databases, 5, "000000000055", "BURGER");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE ITEMS SET VARMOD=1 WHERE ID=5");
        // CODMENU 3 is the menu read below, and CMD holds the item's barcode, which comes back as
        // menu.Code.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO TOITEM(IDMENU,DESCRIP,CMD,CODMENU,BTNCOLOR,IMG) VALUES(11,'BURGER','000000000055',3,2,'')");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO MODIFIER(ID,DESCRIP,MINSELECT,MAXSELECT,OPTIONBOX,JUMPGMS,XACTIVE,XSORT) VALUES(20,'CHEESE',0,1,1,0,1,1)");
        // This links item 5 to modifier class 20. The option row below joins that class through
        // CODMENU 20.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO ITEMS_MODI(IDITEM,IDMODIFIER,DESCRIP) VALUES(5,20,'CHEESE')");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO TOMODIFIER(IDMENU,DESCRIP,CMD,IMG,PRICE,COST,XCHECK,CKAWAL,TAX1,TAX2,TAX3,MODI,CODMENU,XACTIVE,XSORT) VALUES(21,'CHEDDAR','CHD','',0.75,0.10,0,0,1,0,0,0,20,1,1)");

        var catalog = Store.Catalog(databases);
        var menu = Assert.Single(await catalog.MenuItemsAsync(3, false));
        Assert.Equal("000000000055", menu.Code);
        var modifiers = await catalog.LoadModifiersAsync(5);
        var group = Assert.Single(modifiers.Groups);
        Assert.Equal("CHEESE", group.Name);
        var option = Assert.Single(group.Options);
        Assert.Equal(("CHEDDAR", 0.75m), (option.Name, option.Price));
    }

    [Fact]
    public async Task An_item_already_in_a_modifier_class_is_not_added_again()
    {
        await Store.AddItemAsync(databases, 5, "000000000055", "BURGER");
        await Store.AddItemAsync(databases, 21, "000000000021", "CHEDDAR");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO MODIFIER(ID,DESCRIP,MINSELECT,MAXSELECT,OPTIONBOX,JUMPGMS,XACTIVE,XSORT) VALUES(20,'CHEESE',0,1,1,0,1,1)");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO ITEMS_MODI(IDITEM,IDMODIFIER,DESCRIP) VALUES(5,20,'CHEESE')");
        // Item 21 is already option 21 of class 20, so adding it there again under item 5 must be
        // refused with this exact message.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO TOMODIFIER(IDMENU,DESCRIP,CMD,IMG,PRICE,COST,XCHECK,CKAWAL,TAX1,TAX2,TAX3,MODI,CODMENU,NAMEMENU,XACTIVE,XORDER) VALUES(21,'CHEDDAR','CHD','',0.75,0.10,0,0,1,0,0,0,20,'CHEESE',1,1)");

        var conflict = await Assert.ThrowsAsync<SaleConflictException>(() => Store.Gateway(databases)
            .PrepareRestaurantPlacementAsync(RestaurantCatalogAction.AddModifierItem, 21, parentItemId: 5, modifierClassId: 20));
        Assert.Equal("This item already exists in the selected modifier class.", conflict.Message);
    }

    [Fact]
    public async Task A_la_carte_lists_read_their_department_and_sections()
    {
        await Store.AddItemAsync(databases, 31, "000000000311", "SOUP");
        await Store.AddItemAsync(databases, 32, "000000000322", "SALAD");
        await Store.AddItemAsync(databases, 33, "000000000333", "CAKE");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO DPTO(ID,DESCRIP,VIEWPOS) VALUES(7,'KITCHEN',1)");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO SECTION(ID,DESCRIP,DPTO,VIEW_POS) VALUES(8,'COLD',7,1)");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO SECTION(ID,DESCRIP,DPTO,VIEW_POS) VALUES(9,'HOT',7,1)");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO SECTION(ID,DESCRIP,DPTO,VIEW_POS) VALUES(10,'SWEETS',0,1)");
        // Only SOUP gets DPTO 7 here. SALAD reaches KITCHEN only because its section 8 belongs to
        // department 7, and CAKE sits in section 10, which has no department.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE ITEMS SET DPTO=7,SECTION=0 WHERE ID=31");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE ITEMS SET SECTION=8 WHERE ID=32");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE ITEMS SET SECTION=10 WHERE ID=33");
        var menus = PosAlaCarteMenus.Group([], [new PosSection(7, "KITCHEN")],
            [new PosSection(8, "COLD") { DepartmentId = 7 }, new PosSection(9, "HOT") { DepartmentId = 7 }, new PosSection(10, "SWEETS")]);
        var catalog = Store.Catalog(databases);
        async Task<string[]> Names(PosProductListSource source) =>
            (await catalog.MenuItemsAsync(source)).Select(x => x.Name).Order().ToArray();

        Assert.Equal(["SALAD", "SOUP"], await Names(menus.Single(x => x.Name == "KITCHEN").ProductSource!));
        // A section without a department forms its own list.
        Assert.Equal(["CAKE"], await Names(menus.Single(x => x.Name == "SWEETS").ProductSource!));
        // Section 9 holds no item, yet SOUP, with section 0 in department 7, is still expected.
        Assert.Equal(["SOUP"], await Names(new(PosProductListKind.DepartmentWithSection, 7, 9)));
        // Department 7 alone expects only SOUP, not SALAD, whose link to department 7 is through
        // its section.
        Assert.Equal(["SOUP"], await Names(new(PosProductListKind.Department, 7)));
    }

    [Fact]
    public async Task An_item_stored_without_its_dates_can_be_edited()
    {
        await Store.AddItemAsync(databases, 5, "000000000055", "SODA");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE ITEMS SET USERS=@p0 WHERE ID=5", CatalogItemRules.PosAuditUser);
        var gateway = Store.Gateway(databases);
        var before = await gateway.ReadCatalogItemAsync(5);

        // The row is passed as read, as both the original and the base of the change, so the save
        // starts from what is stored.
        await gateway.SaveCatalogItemAsync(new CatalogItemSave(new CatalogItemChange(Guid.NewGuid(), gateway.TargetId, Store.Station, Store.Cashier,
            before, before.Set("DESCRIP", "DIET SODA"), Taxes)), _ => { }, default);

        Assert.Equal("DIET SODA", Convert.ToString(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT TRIM(DESCRIP) FROM ITEMS WHERE ID=5")));
    }

    [Fact]
    public async Task A_stock_adjustment_moves_the_balance_and_its_totals_once()
    {
        var gateway = Store.Gateway(databases);
        var save = NewItem(gateway, "012345678905", "HOUSE COFFEE", "3.49");
        var id = await gateway.SaveCatalogItemAsync(save, _ => { }, default);
        // With AssignedId set, the stored item is both the original and the new values, so this
        // change carries only the stock adjustment.
        var item = CatalogItemRules.ReadExisting((save with { AssignedId = id }).Result.Values);
        // This drops the fraction of a second, for example 10:15:07.734 becomes 10:15:07.
        var at = DateTime.Now; at = at.AddTicks(-(at.Ticks % TimeSpan.TicksPerSecond));
        // Starting from an all-zero balance, adding 12 should leave 12 on hand and 12 in the
        // general quantity.
        var adjustment = new InventoryAdjustment(new InventoryBalance(0m, 0m, 0m, 0m, 0m, 0m, 0m), InventoryReason.General, InventoryDirection.Add, 12m, at);
        var change = new CatalogItemSave(new CatalogItemChange(Guid.NewGuid(), gateway.TargetId, Store.Station, Store.Cashier, item, item, Taxes, Inventory: adjustment));

        var receipt = await gateway.SaveCatalogItemAsync(change, _ => { }, default);
        // A retry carrying the receipt only confirms it.
        Assert.Equal(receipt, await gateway.SaveCatalogItemAsync(change with { AssignedId = receipt }, _ => { }, default));
        Assert.Equal(12m, Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT BALANCE FROM ITEMS_BAL WHERE ID=@p0", id)));
        Assert.Equal(12m, Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT QGEN FROM ITEMS_ADJ WHERE ID=@p0", id)));
        // A single ADJUST row shows the retry added no second movement.
        Assert.Equal(1, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COUNT(*) FROM ADJUST WHERE IDITEM=@p0", id)));
        var balance = await gateway.ReadCatalogInventoryAsync(id);
        Assert.Equal((12m, 12m), (balance.OnHand, balance.GeneralQuantity));
    }

    [Fact]
    public async Task A_package_barcode_finds_its_item_with_that_presentation()
    {
        await Store.AddItemAsync(databases, 5, "000000000055", "SODA");
        // Presentation 2 is a six-pack priced at 12. The ITEMS_AUX row below ties the package
        // barcode to that presentation.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE ITEMS SET PRICE2=12,VPRICE2=12,UNITSALE2=6,UNITNAME2='6PK' WHERE ID=5");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO ITEMS_AUX(ID,BARCODE,PRESENT) VALUES(5,'000000000666',2)");
        var catalog = Store.Catalog(databases);
        var product = await catalog.FindAsync("000000000666", await catalog.LoadAsync(Store.Station));
        Assert.Equal((5, 2), (product.Id, product.SelectedPresentation));
        Assert.Equal("SODA", (await catalog.CheckPriceAsync("000000000666", Plain))!.Name);
    }

    [Fact]
    public async Task An_archived_item_is_no_longer_sold()
    {
        await Store.AddItemAsync(databases, 5, "000000000055", "SODA");
        // Once flagged DELETED, the item must be missed by lookup and price check and reported as
        // unavailable.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE ITEMS SET DELETED=1 WHERE ID=5");
        var catalog = Store.Catalog(databases);
        Assert.Null(await catalog.FindAsync("000000000055", await catalog.LoadAsync(Store.Station)));
        Assert.Null(await catalog.CheckPriceAsync("000000000055", Plain));
        Assert.False(await catalog.IsProductAvailableAsync(5));
    }

    [Fact]
    public async Task A_combo_special_reads_its_picture_and_combo_price_for_the_customer_screen()
    {
        await Store.AddItemAsync(databases, 5, "049000000443", "COLA 12OZ", 1.25m);
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE ITEMS SET IMAGE_PATH='cola.jpg' WHERE ID=5");
        // The offer runs from yesterday to tomorrow, all day, so it is current whatever time the
        // test runs. ICOMBO 3 with FINAL 3.00 is expected to read back as quantity 3 for 3.00.
        await FirebirdDatabases.ExecuteAsync(databases.Main,
            "INSERT INTO ITEMS_OFFERS(ID,OFFERIN,DISCOUNT,FINAL,ICOMBO,LIMIT,DSTARTING,DENDING,HSTARTING,HENDING) VALUES(5,0,1,3.00,3,0,@p0,@p1,'00:00:00','23:59:59')",
            DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1));

        var special = Assert.Single(await Store.Catalog(databases).CustomerScreenSpecialsAsync());

        Assert.Equal(("COLA 12OZ", "cola.jpg", "", 3, 3.00m), (special.Name, special.ImagePath, special.Offer, special.OfferQuantity, special.OfferTotal));
    }

    [Fact]
    public async Task A_kiosk_category_asks_the_menu_entry_with_its_id()
    {
        await Store.AddItemAsync(databases, 5, "000000000055", "SODA");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO TOITEM(IDMENU,DESCRIP,CMD,CODMENU,BTNCOLOR,IMG) VALUES(11,'SODA','000000000055',3,2,'')");
        var catalog = Store.Catalog(databases);
        var installation = await catalog.LoadAsync(Store.Station) with
        {
            Kiosk = true,
            Menu = [new PosMenu(4, "DRINKS", "", 0, 0, 3, false), new PosMenu(5, "SNACKS", "", 0, 0, 6, false)]
        };

        // Id -4 names menu entry 4, whose list 3 is the TOITEM CODMENU that holds SODA. Entry 5
        // points at list 6, which is empty.
        Assert.True(await catalog.HasKioskProductsAsync(installation, -4));
        Assert.False(await catalog.HasKioskProductsAsync(installation, -5));
        // With section touch the entry's list is a section.
        var sections = installation with { SectionTouch = true, Menu = [new PosMenu(4, "DRY GOODS", "", 0, 0, 1, false)] };
        // The test expects section 1 to hold at least one product.
        Assert.True(await catalog.HasKioskProductsAsync(sections, -4));
    }

    [Fact]
    public async Task A_shelf_sign_takes_the_current_promotion()
    {
        await Store.AddItemAsync(databases, 5, "000000000055", "SODA");
        var today = DateTime.Today;
        // This special ended ten days ago and must be ignored in favour of the current one.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO ITEMS_SPECIAL(ID,DSTARTING,DENDING,PRICE,SPLITPRICE,MINPUR,LIMITPUR) VALUES(5,@p0,@p1,1.50,1.50,0,0)",
            today.AddDays(-20), today.AddDays(-10));
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO ITEMS_SPECIAL(ID,DSTARTING,DENDING,PRICE,SPLITPRICE,MINPUR,LIMITPUR) VALUES(5,@p0,@p1,1.99,1.99,10,4)",
            today.AddDays(-1), today.AddDays(6));

        var sign = await Store.Gateway(databases).ReadCatalogSignAsync(5, "");

        var culture = System.Globalization.CultureInfo.InvariantCulture;
        // The expected 2.50 regular price is the price the seeded item carries. Dates use
        // MM/dd/yyyy in the invariant culture, and the minimum purchase of 10 is shown as 10.00.
        Assert.Equal(("SODA", "1.99", "2.50", today.AddDays(-1).ToString("MM/dd/yyyy", culture), today.AddDays(6).ToString("MM/dd/yyyy", culture), "10.00", "4"),
            (sign.Description, sign.Price, sign.RegularPrice, sign.Starting, sign.Ending, sign.MinimumPurchase, sign.LimitQuantity));
    }

    [Fact]
    public async Task A_menu_window_pages_and_filters_its_buttons()
    {
        for (var i = 1; i <= 3; i++)
            await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO TOITEM(IDMENU,DESCRIP,CMD,CODMENU,BTNCOLOR,IMG) VALUES(@p0,@p1,@p2,3,2,'')",
                10 + i, i == 2 ? "SPECIAL TEA" : "ITEM " + i, "00000000001" + i);
        var catalog = Store.Catalog(databases);
        var all = await catalog.MenuWindowAsync(3, false, 0, "");
        Assert.Equal(3, all.Total);
        // The lower-case filter is still expected to match SPECIAL TEA.
        var tea = await catalog.MenuWindowAsync(3, false, 0, "tea");
        Assert.Equal("SPECIAL TEA", Assert.Single(tea.Items).Name);
    }
}
