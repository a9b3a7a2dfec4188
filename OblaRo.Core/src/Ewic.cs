using System.Globalization;

namespace OblaRo.Core;

/// <summary>An EWIC benefit balance for a category/subcategory.</summary>
public sealed record EwicBenefit(string Category, string Subcategory, decimal Available);

/// <summary>An item on the approved product list (APL).</summary>
public sealed record EwicItem(
    string Indicator, string Upc, string Name, string Category, string Subcategory,
    string Unit, decimal Size, DateOnly Start, DateOnly End, bool Broadband);

/// <summary>A fully parsed APL, validated as a whole before any of it is used.</summary>
public sealed record EwicCatalogData(IReadOnlyList<EwicItem> Items, IReadOnlyList<EwicCategory> Categories);

/// <summary>The catalog's version record.</summary>
public sealed record EwicCatalogVersion(
    int ProgramId, string VendorId, string BinList, string Source, string Sha256,
    DateTimeOffset ImportedAt, int ItemCount, int CategoryCount);

/// <summary>
/// Parser for the EWIC approved product list download.
///
/// The file holds one fixed-width record per line:
///
///   header  "A1", first line only
///   D4 item Indicator(13) Upc(14-29) Name(30-79) Category(80-81) Subcategory(132-134)
///           Unit(185-187) Size(198-204, two implied decimals) Start(278-285 yyyyMMdd)
///           End(286-293 yyyyMMdd) Broadband(296, 0|1) at 1-based line positions
///   D6 category Category(80-81) Subcategory(132-134) category name(82-131)
///           subcategory name(135-184) unit(185-187)
///   trailer "Z1" + record count, last record in the payload
///
/// A source that departs is rejected whole, so the previously imported catalog is retained.
/// </summary>
public static class EwicAplParser
{
    /// <summary>
    /// Parses an APL, validating the A1 header and Z1 record count, the 296-character D4
    /// item records, 234-character D6 category records, numeric fields, valid dates, and
    /// reference integrity between items and categories/units.
    /// </summary>
    public static EwicCatalogData Read(TextReader reader)
    {
        var items = new Dictionary<(string Upc, string Indicator), EwicItem>();
        var categories = new Dictionary<(string Category, string Subcategory), EwicCategory>();
        var records = 0; var sawHeader = false; var trailer = false; string? line;

        while ((line = reader.ReadLine()) is not null)
        {
            records++;
            // The counter rises before any check, so the limit and each error message refer to the
            // 1-based line number. The 4096-character cap applies to every line, even unknown
            // record types.
            if (records > MaxRecords || line.Length > 4096) throw new InvalidDataException("The APL file exceeds the supported size.");
            // Any line after Z1 rejects the whole file, so the trailer must be the final line.
            if (trailer) throw Error(records, "data after the trailer");
            if (line.StartsWith("A1", StringComparison.Ordinal))
            {
                // A1 is accepted only on the first line. A second A1 fails here instead of being
                // treated as an unknown record.
                if (records != 1 || line.Length < 8) throw Error(records, "invalid header");
                sawHeader = true;
            }
            else
            {
                if (!sawHeader) throw Error(records, "missing A1 header");
                if (line.StartsWith("Z1", StringComparison.Ordinal))
                {
                    // The trailer's count covers every line read, including the A1 header and the
                    // Z1 line itself. A header, 10 D4 items, 2 D6 categories and the trailer make
                    // 14 lines, so positions 3-8 must read "000014". The length check keeps
                    // Substring from throwing on a short line.
                    if (line.Length < 8 || Digits(line, 3, 6, records) != records) throw Error(records, "record count does not match the trailer");
                    trailer = true;
                }
                else if (line.StartsWith("D4", StringComparison.Ordinal))
                {
                    // The exact length keeps every later Substring and line[295] in range. The
                    // last date ends at position 293 and the broadband flag sits at 296.
                    if (line.Length != ItemLength) throw Error(records, $"D4 must contain {ItemLength} characters");
                    var indicator = Field(line, 13, 1);
                    var upc = Field(line, 14, 16);
                    if ((indicator != "0" && indicator != "1") || upc.Length == 0 || upc.Any(c => !char.IsAsciiDigit(c)))
                        throw Error(records, "invalid UPC/PLU");
                    var category = NumericField(line, 80, 2, records);
                    var subcategory = NumericField(line, 132, 3, records);
                    var unit = Field(line, 185, 3);
                    // Seven digits with two implied decimals: "0001250" gives 12.50. The largest
                    // value, 9999999, fits in an int and gives 99999.99. All zeros is rejected
                    // below.
                    var size = Digits(line, 198, 7, records) / 100m;
                    if (size <= 0) throw Error(records, "package size must be positive");
                    var start = Date(line, 278, records);
                    var end = Date(line, 286, records);
                    // Index 295 is 1-based position 296.
                    var broadband = line[295];
                    if (end < start || (broadband != '0' && broadband != '1')) throw Error(records, "invalid dates or broadband indicator");
                    var item = new EwicItem(indicator, upc, Field(line, 30, 50), category, subcategory,
                        unit, size, start, end, broadband == '1');
                    // The key includes the indicator, so the same digits may appear once with
                    // indicator 0 and once with 1.
                    if (!items.TryAdd((upc, indicator), item)) throw Error(records, "duplicate UPC/PLU");
                }
                else if (line.StartsWith("D6", StringComparison.Ordinal))
                {
                    if (line.Length != CategoryLength) throw Error(records, $"D6 must contain {CategoryLength} characters");
                    // The same rules as on D4 lines apply, so both record types build identical
                    // dictionary keys.
                    var category = NumericField(line, 80, 2, records);
                    var subcategory = NumericField(line, 132, 3, records);
                    var entry = new EwicCategory(category, subcategory, Field(line, 82, 50), Field(line, 135, 50), Field(line, 185, 3));
                    if (!categories.TryAdd((category, subcategory), entry))
                        throw Error(records, "duplicate category/subcategory");
                }
                else throw Error(records, "unsupported record type");
            }
        }

        // These checks run only after the whole file is read. An empty reader fails here because
        // no header was seen.
        if (!sawHeader || !trailer || items.Count == 0 || categories.Count == 0)
            throw new InvalidDataException("The APL download is empty or incomplete; the previous catalog was retained.");
        // Every item must match a D6 entry on both codes. Units are compared as trimmed,
        // case-sensitive strings, so "OZ" and "oz" do not match.
        foreach (var item in items.Values)
            if (!categories.TryGetValue((item.Category, item.Subcategory), out var category) || category.Unit != item.Unit)
                throw new InvalidDataException("An APL item has a missing category/subcategory or a different unit.");
        return new(items.Values.ToArray(), categories.Values.ToArray());
    }

    private const int MaxRecords = 1_000_000;
    private const int ItemLength = 296;
    private const int CategoryLength = 234;

    /// <summary>Extracts a trimmed fixed-width field (1-based start).</summary>
    private static string Field(string line, int start, int size)
    {
        // Positions are 1-based, so start 14 reads from index 13. Substring throws when the line
        // is too short, so callers check the length first.
        return line.Substring(start - 1, size).Trim();
    }

    /// <summary>Extracts a field and requires it to be exactly <paramref name="size"/> digits.</summary>
    private static string NumericField(string line, int start, int size, int number)
    {
        var value = Field(line, start, size);
        // The value is trimmed before the length test, so a field padded with spaces, such as "
        // 5", is rejected rather than read as a shorter number.
        return value.Length == size && value.All(char.IsAsciiDigit) ? value : throw Error(number, "invalid numeric field");
    }

    /// <summary>Parses a validated numeric field.</summary>
    private static int Digits(string line, int start, int size, int number) =>
        int.Parse(NumericField(line, start, size, number), CultureInfo.InvariantCulture);

    /// <summary>Parses a <c>yyyyMMdd</c> date field.</summary>
    private static DateOnly Date(string line, int start, int number) =>
        DateOnly.TryParseExact(Field(line, start, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
            ? value : throw Error(number, "invalid effective date");

    /// <summary>Builds the parse failure; the caller retains the previous catalog.</summary>
    private static InvalidDataException Error(int line, string reason) =>
        new($"APL line {line}: {reason}. The previous catalog was retained.");
}
