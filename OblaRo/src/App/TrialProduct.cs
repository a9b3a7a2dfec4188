namespace OblaRo.App;

using OblaRo.Core;



// One product from the sample catalogue. An immutable value: the record carries the

// row, and the value method builds the line a click adds.



internal sealed record TrialProduct(int Id, string Name, string Barcode,

    decimal Price, decimal Cost, string Group,

    bool Taxable = true, bool Weighed = false)

{

    /// <summary>
    /// The row order and Id values are the catalogue as shown; produce rows are the only ones
    /// untaxed and weighed, so their Line keeps Qty and Totitem at one while Cant and Apladj carry
    /// the weight.
    /// </summary>
    public static IReadOnlyList<TrialProduct> All { get; } =

    [

        new(1, "Bananas",            "4011",          0.59m, 0.30m, "PRODUCE LIST",   Taxable: false, Weighed: true),

        new(2, "Coca-Cola 2L",       "049000028902",  2.99m, 1.50m, "GROCERY TAX"),

        new(3, "Whole Milk Gallon",  "078742365440",  3.49m, 2m, "GROCERY ITEMS"),

        new(4, "Lay's Classic Chips 8oz", "028400310412", 4.29m, 2m, "GROCERY ITEMS"),

        new(5, "Roma Tomatoes",      "4087",          1.49m, 0.70m, "PRODUCE LIST",   Taxable: false, Weighed: true),

        new(6, "White Bread",        "072250003274",  2.49m, 1m, "PAO"),

        new(7, "Large Eggs 12ct",    "071890001412",  3.29m, 2m, "GROCERY ITEMS"),

        new(8, "Premium Ice Cream 1.5 qt","041548222319",4.99m, 3m, "GROCERY ITEMS"),

        new(9, "Olives — sample",     "900001",        3.99m, 2m, "OLIVES"),

        new(10, "Poland Spring 40 pack — sample", "900002", 7.99m, 4m, "40 PK POLAND SPRING"),

        new(11, "Ice bag — sample",   "900003",        2.99m, 1m, "ICE"),

        new(12, "Shopping bag — sample", "900004",     0.10m, 0.05m, "BAGS"),

        new(13, "Miscellaneous — sample", "900005",    1m, 0m, "MISC"),

        new(14, "Corona — sample",   "900006",        12.99m, 8m, "CORONA"),

        new(15, "Charcoal — sample", "900007",        8.99m, 5m, "CHARCOAL"),

    ];

    // One product's value as a POS transaction line. A weighed product counts as a single

    // unit; every line is a sale (`typetrans = 1`), `tax1` carries whether the product is

    // taxable and `deli` whether it is weighed.

    public OblaRo.Core.DetailLine Line(decimal quantity) =>

        new()

        {

            Id = Id,

            Descrip = Name,

            Barcode = Barcode,

            Cant = quantity,

            Qty = Weighed ? 1m : quantity,

            Totitem = Weighed ? 1 : (int)quantity,

            Price = Price,

            Vprice = Price,

            Price1 = Price,

            Cost = Cost,

            Tax1 = Taxable ? (short)1 : (short)0,

            Deli = Weighed ? (short)1 : (short)0,

            Fs = 1,

            Nosaver = 1,

            Typetrans = 1,

            Apladj = quantity,

        };

}
