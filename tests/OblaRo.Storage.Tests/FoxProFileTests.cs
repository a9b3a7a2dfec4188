using OblaRo.Core;

namespace OblaRo.Storage.Tests;

public sealed class FoxProFileTests
{
    private static readonly DbfField[] SequenceFields =
        [new("INVOICE", 'I', 4), new("CLOSEOUT", 'I', 4), new("STATION", 'I', 4), new("NSCREDIT", 'I', 4)];

    private static readonly DbfField[] ReceiptFields =
    [
        new("NUMINV", 'C', 11), new("ID", 'I', 4), new("DESCRIP", 'C', 20), new("BARCODE", 'C', 13),
        new("QTY", 'N', 10), new("PRICE", 'Y', 8), new("PRICEEXT", 'N', 10), new("TAXVALUE", 'N', 10)
    ];

    [Fact]
    public async Task SequenceFileGivesTheActiveRecordOfThisStation()
    {
        using var folder = new TempFolder();
        string path = folder.File("NSEC.DBF");
        // '*' marks a deleted record, so station 3's deleted row is skipped and its live row is
        // read.
        Dbf.Write(path, SequenceFields, [('*', [9, 9, 3, 9]), (' ', [1234, 56, 3, 78])]);

        // Store credit is asked for here, so NextStoreCredit comes from NSCREDIT.
        var sequence = await FoxProSequenceFile.ReadAsync(path, 3, storeCredit: true);

        Assert.Equal(1234, sequence.Invoice);
        Assert.Equal(56, sequence.Closeout);
        Assert.Equal(78, sequence.NextStoreCredit);
    }

    [Fact]
    public async Task MissingSequenceFileStartsAtZero()
    {
        using var folder = new TempFolder();
        // A missing file is not an error, and both counters start at 0.
        var sequence = await FoxProSequenceFile.ReadAsync(folder.File("NSEC.DBF"), 3);
        Assert.Equal(new LegacyPosSequence(0, 0), sequence);
    }

    [Theory]
    [InlineData(4)] // the live record belongs to station 3
    [InlineData(-1)] // two live records
    [InlineData(-2)] // no live record
    public async Task SequenceFileIsRefusedWhenItsRecordIsNotTheStationsOnly(int station)
    {
        using var folder = new TempFolder();
        string path = folder.File("NSEC.DBF");
        // The negative cases only pick a row layout. They read as station 3.
        var rows = station switch
        {
            -1 => new[] { (' ', new object?[] { 1, 1, 3, 0 }), (' ', new object?[] { 2, 2, 3, 0 }) },
            -2 => new[] { ('*', new object?[] { 1, 1, 3, 0 }) },
            _ => new[] { (' ', new object?[] { 1, 1, 3, 0 }) }
        };
        Dbf.Write(path, SequenceFields, rows);
        await Assert.ThrowsAsync<InvalidDataException>(() => FoxProSequenceFile.ReadAsync(path, station < 0 ? 3 : station));
    }

    [Fact]
    public async Task SequenceFieldsMustBeIntegers()
    {
        using var folder = new TempFolder();
        string path = folder.File("NSEC.DBF");
        // An 'N' field where an integer is expected makes the file invalid.
        Dbf.Write(path, [new("INVOICE", 'N', 4), new("CLOSEOUT", 'I', 4)], [(' ', [1, 1])]);
        await Assert.ThrowsAsync<InvalidDataException>(() => FoxProSequenceFile.ReadAsync(path, 1));
    }

    [Fact]
    public async Task ReceiptFileGivesTheLinesOfOneInvoice()
    {
        using var folder = new TempFolder();
        string path = folder.File("DETSALE.DBF");
        Dbf.Write(path, ReceiptFields,
        [
            (' ', ["03-00000017", 11, "MILK", "0001", 2m, 1.25m, 2.5m, 0.2m]),
            (' ', ["03-00000018", 12, "BREAD", "0002", 1m, 3m, 3m, 0m]),
            ('*', ["03-00000017", 13, "DELETED", "0003", 1m, 9m, 9m, 0m]),
            (' ', ["03-00000017", 14, "EGGS", "0004", 1m, 4.99m, 4.99m, 0.4m])
        ]);

        // The invoice may be asked for without its dash. Deleted rows and other invoices are
        // skipped.
        var receipt = await new FoxProReceiptFile(path).ReadAsync("0300000017");

        Assert.NotNull(receipt);
        Assert.Equal("03-00000017", receipt.Reference);
        Assert.Equal([11, 14], receipt.Lines.Select(x => x.ProductId));
        // Rows are renumbered from 1 after skipping, so products 11 and 14 get rows 1 and 2.
        Assert.Equal([1, 2], receipt.Lines.Select(x => x.Row));
        var milk = receipt.Lines[0];
        Assert.Equal(("MILK", 2m, 1.25m, 2.5m, 0.2m), (milk.Description, milk.Quantity, milk.Price, milk.Total, milk.Tax));
        // An unknown invoice gives null instead of an error.
        Assert.Null(await new FoxProReceiptFile(path).ReadAsync("03-00000099"));
    }

    [Fact]
    public async Task ReceiptFileWithoutRequiredFieldsIsRefused()
    {
        using var folder = new TempFolder();
        string path = folder.File("DETSALE.DBF");
        Dbf.Write(path, ReceiptFields.Where(x => x.Name != "TAXVALUE").ToArray(),
            [(' ', ["03-00000017", 11, "MILK", "0001", 2m, 1.25m, 2.5m])]);
        // A missing TAXVALUE field refuses the whole file.
        await Assert.ThrowsAsync<InvalidDataException>(() => new FoxProReceiptFile(path).ReadAsync("03-00000017"));
        // The file name is checked when the reader is made, before any read.
        Assert.Throws<ArgumentException>(() => new FoxProReceiptFile(folder.File("OTHER.DBF")));
    }

    [Fact]
    public async Task LotteryFileFeedsTheLotteryStoreOnce()
    {
        using var folder = new TempFolder();
        string path = folder.File("LOTTERY.DBF");
        DbfField[] fields =
        [
            new("NGAMES", 'C', 4), new("NROUTE", 'C', 7), new("LOTE", 'C', 3), new("DESCRIP", 'C', 20),
            new("MVALUE", 'N', 8), new("ONHAND", 'N', 2), new("SQTY", 'N', 2), new("CDATE", 'D', 8), new("SDATE", 'D', 8)
        ];
        var day = new DateTime(2026, 12, 1);
        Dbf.Write(path, fields,
        [
            (' ', ["1234", "0000001", "001", "LUCKY 7", 5m, 1m, 0m, day, null]),
            (' ', ["1234", "0000001", "002", "LUCKY 7", 5m, 0m, 1m, day, day])
        ]);

        var (tickets, hash) = await FoxProReceiptFile.ReadLotteryAsync(path);
        var store = new SqliteLotteryStore(folder.File("lottery-1.sqlite"));
        // Importing the same hash twice does no harm, but a different hash after an import is
        // refused.
        store.ImportOnce(tickets, hash);
        store.ImportOnce(tickets, hash);

        Assert.True(store.HasImported());
        // The first row is available. The second, with SQTY 1 and an SDATE, is not.
        Assert.Equal([true, false], store.ReadStock().Tickets.Select(x => x.Available));
        Assert.Throws<InvalidOperationException>(() => store.ImportOnce(tickets, new string('A', 64)));
    }
}
