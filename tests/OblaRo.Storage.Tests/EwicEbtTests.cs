using System.Text;
using OblaRo.Core;

namespace OblaRo.Storage.Tests;

public sealed class EwicEbtTests
{
    private static readonly EwicProgram Program = new(4, "STATE WIC", "V100", "123456", true);

    /// <summary>
    /// Builds a blank-filled line of the given length and places each field at its 1-based start
    /// column, so start 14 writes from index 13.
    /// </summary>
    private static string Record(int length, params (int Start, string Text)[] fields)
    {
        var line = new string(' ', length).ToCharArray();
        foreach (var (start, text) in fields) text.CopyTo(0, line, start - 1, text.Length);
        return new string(line);
    }

    /// <summary>An APL download in the fixed-width layout the parser reads: A1, D4 items, D6 categories, Z1.</summary>
    private static MemoryStream Apl(params string[] upcs)
    {
        var lines = new List<string> { "A1000000" };
        // Each UPC is padded to 16 digits, so "12345" becomes "0000000000012345".
        foreach (var upc in upcs)
            lines.Add(Record(296, (1, "D4"), (13, "0"), (14, upc.PadLeft(16, '0')), (30, "WHOLE MILK " + upc), (80, "02"),
                (132, "000"), (185, "OZ"), (198, "0001600"), (278, "20260101"), (286, "20271231"), (296, "0")));
        lines.Add(Record(234, (1, "D6"), (80, "02"), (82, "MILK"), (132, "000"), (135, "ALL MILK"), (185, "OZ")));
        // The trailer counts every line including itself. Two items give A1, two D4, D6 and Z1, so
        // the trailer is "Z1000005".
        lines.Add("Z1" + (lines.Count + 1).ToString("000000"));
        return new MemoryStream(Encoding.ASCII.GetBytes(string.Join("\r\n", lines) + "\r\n"));
    }

    [Fact]
    public void AplIsImportedAndLookedUp()
    {
        using var folder = new TempFolder();
        var store = new SqliteSaleStore(folder.File("station.sqlite"));
        // Looking up items before any import throws.
        Assert.Throws<InvalidOperationException>(() => store.FindEwicItems(Program, ["12345"]));

        // Only the file name is kept as the source, not the folder.
        var version = store.ImportEwicCatalog(Program, Apl("12345", "67890"), Path.Combine("downloads", "APL.TXT"));
        Assert.Equal((2, 1, "APL.TXT"), (version.ItemCount, version.CategoryCount, version.Source));
        Assert.Equal(version, store.ReadEwicCatalogVersion(4));
        var found = store.FindEwicItems(Program, ["12345", "0000000000067890", "99999", "x"]);
        // An item is found by its short or its 16-digit code and is keyed by the code as it was
        // asked. Unknown and non-numeric codes are left out.
        Assert.Equal(["0000000000067890", "12345"], found.Keys.Order());
        // Categories are keyed by their two codes joined with a slash.
        Assert.Equal("MILK", store.ReadEwicCategories(Program)["02/000"].Name);

        // A broken download keeps the list already imported.
        Assert.Throws<InvalidDataException>(() => store.ImportEwicCatalog(Program, new MemoryStream("A1000000\r\nZ1000002\r\n"u8.ToArray()), "APL.TXT"));
        Assert.Equal(2, store.FindEwicItems(Program, ["12345", "67890"]).Count);
        // The list belongs to the program's vendor and BINs.
        Assert.Throws<InvalidOperationException>(() => store.FindEwicItems(Program with { VendorId = "V200" }, ["12345"]));
    }

    [Fact]
    public async Task EwicPaymentIsKeptWithItsSaleAndListedInTheHistory()
    {
        using var folder = new TempFolder();
        var station = CommercialStation.Open(folder);
        var store = station.Store;
        var catalog = store.ImportEwicCatalog(Program, Apl("12345"), "APL.TXT");
        var item = store.FindEwicItems(Program, ["12345"]).Values.Single();
        await station.Session.ScanAsync(Shop.Item(11, "MILK", 2.50m, tax: 0), false);
        var sale = station.Session.Current;
        var receipt = station.Numbers.ReserveReceipt(sale.Header, station.Register.Number, station.Seed, DateTimeOffset.Now);
        store.AssignCommercialReceipt(sale, receipt, Shop.Client);

        var operation = new EwicPaymentOperation(Guid.NewGuid(), "R1", receipt.Invoice, CommercialStation.Cashier,
            new JalreraTerminalSettings("TCP", "127.0.0.1", 10009, "", 0), Program, catalog, "123456", "4321", false,
            new EwicBasket([new EwicAllocation(sale.Lines[0].LineId, "MILK", item, 1m, 2.50m, 1m, 0m)], []), DateTimeOffset.UtcNow)
            { TargetId = Shop.Target };
        var pending = EwicPayments.Begin(sale, operation);
        // Committing the sale together with the pending payment is what lists it in the history.
        store.Commit(sale, pending, Guid.NewGuid());

        var history = Assert.Single(store.ReadEwicHistory(CommercialStation.Station, Shop.Target));
        Assert.Equal((sale.Header.SaleId, receipt.Invoice, operation.Id), (history.SaleId, history.Invoice, history.Operation.Id));
        // The history is kept per target, so another target sees nothing.
        Assert.Empty(store.ReadEwicHistory(CommercialStation.Station, new string('C', 64)));
    }

    [Fact]
    public async Task EbtBalanceInquiryIsKeptAsItsReceipt()
    {
        using var folder = new TempFolder();
        var store = new SqliteSaleStore(folder.File("station.sqlite"));
        var session = await Shop.PracticeSale(store);
        var inquiry = Guid.NewGuid();
        var detail = JalreraResponseDetail.Create("000000", "APPROVED", "00", "APPROVAL", "");
        var format = new ReceiptFormatProfile();
        var readAt = DateTimeOffset.UtcNow;
        // The inquiry id and read time are fixed, so repeated calls describe the same inquiry.
        ReceiptDocument Record(decimal food) => store.RecordEbtBalanceInquiryReceipt(session.Current, TenderKind.EbtFood, inquiry,
            new JalreraEbtBalances(food, 5m), "ECR0001", "REF1", "AUTH1", "4321", readAt, detail, "", format);

        var document = Record(42.10m);
        Assert.Equal((ReceiptDocumentKind.Inquiry, "4321", "EBT Food balance inquiry"), (document.Kind, document.LastFour, document.Title));
        Assert.Contains("42.10", document.Text);
        // Repeating the same inquiry with the same balance returns the same document.
        Assert.Equal(document.Id, Record(42.10m).Id);
        // The same inquiry cannot later carry another balance.
        Assert.Throws<SaleConflictException>(() => Record(1m));
        // A response code of 100001 in place of 000000 is refused.
        Assert.Throws<SaleConflictException>(() => store.RecordEbtBalanceInquiryReceipt(session.Current, TenderKind.EbtFood, Guid.NewGuid(),
            new JalreraEbtBalances(1m), "ECR0001", "REF1", "AUTH1", "4321", DateTimeOffset.UtcNow, detail with { ResponseCode = "100001" }, "", format));
    }
}
