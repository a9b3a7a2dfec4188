namespace OblaRo.Core.Tests;

public class CatalogTests
{
    /// <summary>
    /// A fixed date keeps the new item's defaults the same on every run.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 1, 5);

    [Fact]
    public void NewItemIsPricedFromCaseCostAndValidatedForSave()
    {
        var item = CatalogItemRules.New(Today).Set("BARCODE", "012345").Set("DESCRIP", "COLA 12PK")
            .Set("DPTO", "2").Set("SECTION", "3").Set("TAX1", "1").Set("CASEQTY", "12").Set("CASECOST", "24.00").Set("MARKUPDEF", "50");
        // 24.00 / 12 gives a cost of 2.00. A 50% markup gives 3.00, and 7% tax on that gives 3.21.
        item = CatalogItemRules.ApplyEdit(item, "CASECOST", Samples.Taxes, 0m);
        Assert.Equal(2.00m, item.Number("COST"));
        Assert.Equal(3.00m, item.Number("PRICE1"));
        Assert.Equal(3.21m, item.Number("VPRICE1"));
        // A tax-inclusive price gives back the pre-tax one.
        item = CatalogItemRules.ApplyEdit(item.Set("VPRICE1", "10.70"), "VPRICE1", Samples.Taxes, 0m);
        // 10.70 / 1.07 = 10.00.
        Assert.Equal(10.00m, item.Number("PRICE1"));
        // Validation passes and hands back an item of the same type.
        Assert.Same(item.GetType(), CatalogItemRules.ValidateForSave(item).GetType());
    }

    [Fact]
    public void UnitsPerCaseWithoutACaseCostKeepTheUnitCost()
    {
        var item = CatalogItemRules.New(Today).Set("BARCODE", "012345").Set("DESCRIP", "COLA 12PK").Set("DPTO", "2")
            .Set("SECTION", "3").Set("COST", "2.00").Set("PRICE1", "3.00").Set("MARKUPDEF", "50").Set("CASEQTY", "12");
        // Without a case cost, the units per case leave the existing cost and price alone.
        item = CatalogItemEditorRules.Apply(item, item, "CASEQTY", Samples.Taxes, 0m);
        Assert.Equal((2.00m, 3.00m), (item.Number("COST"), item.Number("PRICE1")));
    }

    [Theory]
    [InlineData("BARCODE", "", "Barcode is required.")]
    [InlineData("DPTO", "0", "Choose a department and a section.")]
    [InlineData("PRICE1", "1.00", "The selling price cannot be less than cost.")]
    public void IncompleteNewItemsAreRefused(string field, string value, string message)
    {
        var item = CatalogItemRules.New(Today).Set("BARCODE", "012345").Set("DESCRIP", "COLA")
            .Set("DPTO", "2").Set("SECTION", "3").Set("COST", "2.00").Set("PRICE1", "3.00").Set(field, value);
        // The exact message is part of the contract, not only the exception type.
        Assert.Equal(message, Assert.Throws<ArgumentException>(() => CatalogItemRules.ValidateForSave(item)).Message);
    }

    private static BarcodeRules Rules(bool removeHead = false, bool scanScale = false, bool upce = false,
        bool removeCheck = false, bool removeZero = false, bool ean13 = false, string flag = "") =>
        new(removeHead, scanScale, upce, removeCheck, removeZero, ean13, 1, 2, flag, 3, 5, 8, 4);

    [Theory]
    [InlineData("04210005", true, false, false, "042000001005")] // UPC-E 0 421000 5 expanded, check digit kept
    [InlineData("042100000055", false, true, false, "04210000005")] // UPC-A check digit removed
    [InlineData("042100000055", false, true, true, "4210000005")]  // ... and leading zeros
    public void ScannedCodesFollowTheBarcodeRules(string scanned, bool upce, bool removeCheck, bool removeZero, string expected)
    {
        var input = PosBarcode.Prepare(scanned, Rules(upce: upce, removeCheck: removeCheck, removeZero: removeZero));
        Assert.True(input.Accepted);
        Assert.Equal(expected, input.Code);
    }

    [Fact]
    public void ScaleLabelsRecallsAndBadCodesAreTold()
    {
        // A scale label starting with the flag is looked up by its item number.
        var scale = PosBarcode.Prepare("2012345004991", Rules(scanScale: true, flag: "20"));
        // Only the item number after the "20" flag is looked up.
        Assert.Equal(("12345", true), (scale.Code, scale.Accepted));
        // The price check never reads scale labels.
        Assert.Equal("2012345004991", PosPriceCheck.Prepare("2012345004991", Rules(scanScale: true, flag: "20")).Code);
        // The item number is tried first, then the whole scanned code.
        Assert.Equal(["12345", "2012345004991"], PosPriceCheck.Candidates("2012345004991", "20"));
        // A suspended-sale ticket recalls the sale; a scanner prefix character is dropped first.
        var recall = PosBarcode.Prepare("X444400000042", Rules(removeHead: true));
        Assert.Equal((true, "444400000042"), (recall.Recall, recall.Code));
        // A 17-digit code is not accepted.
        Assert.False(PosBarcode.Prepare("12345678901234567", Rules()).Accepted);
        Assert.Equal("04200000100", CatalogBarcodeRules.Generate(4210005, new CatalogBarcodeGeneration(true, true)));
    }

    [Fact]
    public async Task KioskPagerFillsEachScreenAfterFiltering()
    {
        // Three source pages of five products; the kiosk shows odd ids only.
        Task<PosProductSearchPage> Read(int page, CancellationToken _)
        {
            // Page p holds ids 5p+1 to 5p+5. HasMore is true while p < 2, which gives 15 products.
            var rows = Enumerable.Range(page * 5 + 1, 5).Select(id => new PosProductSearchRow(Product(id), "")).ToArray();
            return Task.FromResult(new PosProductSearchPage(rows, page < 2));
        }
        var pager = new KioskCatalogPager();
        async Task<string> Screen(int number)
        {
            // The eight odd ids are filled three per screen: 1,3,5 / 7,9,11 / 13,15. Screens must
            // come out the same when they are read again out of order.
            var page = await pager.ReadAsync(4, number, 3, Read, x => x.Id % 2 == 1, CancellationToken.None);
            return string.Join(",", page.Items.Select(x => x.Product.Id)) + (page.HasMore ? " more" : "");
        }
        Assert.Equal("1,3,5 more", await Screen(0));
        Assert.Equal("7,9,11 more", await Screen(1));
        Assert.Equal("13,15", await Screen(2));
        Assert.Equal("7,9,11 more", await Screen(1));
        // A screen of 61 items is refused.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => pager.ReadAsync(4, 0, 61, Read, _ => true, CancellationToken.None));
    }

    private static PosProduct Product(int id) => new(id, id.ToString(), "P" + id, 1, 4, 0, 0m, [], 0, 0, 0,
        false, false, false, 0, 0, 0, 0, 0, 0, 0, 0, false, 0, 0m, false);
}
