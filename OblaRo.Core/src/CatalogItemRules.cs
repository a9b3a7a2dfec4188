/*
 * Holds the catalog item schema and the rules that keep item values consistent. Fields fixes the
 * exact set of field names, kinds, lengths, scales and maximums; ValidateShape enforces it, and
 * NormalizeValue formats each value against it. ReadExisting loads stored rows with a copy as
 * OriginalValues, so IsUnchangedExisting lets untouched legacy values skip normalization and save
 * checks. Edits go through ApplyEdit or Price, which derive tax-inclusive prices and, for level 1,
 * the unit price. ValidateForSave normalizes again before checking required fields.
 */
namespace OblaRo.Core;

public static class CatalogItemRules
{
    public const int PosAuditUser = 999;
    /// <summary>
    /// Copies a normalized item as a new record: ID becomes "0", barcode and kitchen description
    /// are cleared, and user and both dates are stamped. With ID "0", IsUnchangedExisting no longer
    /// matches the original positive ID, so every field is checked as new.
    /// </summary>
    public static CatalogItem RollOver(
        CatalogItem original, DateOnly today) => Normalize(original)
        .Set("ID", "0")
        .Set("BARCODE", "")
        .Set("KDSDESCRIP", "")
        .Set("USERS", PosAuditUser.ToString(
            System.Globalization.CultureInfo.InvariantCulture))
        .Set("DATECREATED", today.ToString("yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture))
        .Set("DATEUP", today.ToString("yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture));
    public static CatalogItem New(DateOnly date)
    {
        // Text fields start blank, date fields start at the given date, and integer and decimal
        // fields start at "0".
        var rows = Fields.ToDictionary(x => x.Name, x => x.Kind switch
        { CatalogFieldKind.Text => "", CatalogFieldKind.Date =>
            date.ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture), _ => "0" },
            StringComparer.Ordinal);
        // CASEQTY starts at 1, so a case cost can be divided at once, since the case rules reject
        // a count of zero or less.
        rows["UNITSALE1"] = "1"; rows["UNITNAME1"] = "UNIT EA";
        rows["MEASURE"] = "1"; rows["CASEQTY"] = "1";
        rows["USERS"] = PosAuditUser.ToString(
            System.Globalization.CultureInfo.InvariantCulture);
        return new CatalogItem(rows);
    }
    /// <summary>
    /// Rebuilds the values in Fields order. Values still equal to a loaded original are copied
    /// verbatim; others go through NormalizeValue, which can throw. Originals are kept only when
    /// item.Id is positive.
    /// </summary>
    public static CatalogItem Normalize(CatalogItem item)
    {
        // The shape check comes first, so every later item.Text lookup finds its field.
        ValidateShape(item.Values);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in Fields)
            values.Add(field.Name, IsUnchangedExisting(item, field.Name)
                ? item.Text(field.Name) : NormalizeValue(field, item.Text(field.Name)));
        return new CatalogItem(values, item.Id > 0 ? item.OriginalValues : null);
    }
    /// <summary>
    /// Each rule is skipped while its fields still match the loaded record. An existing row with a
    /// blank barcode or a legacy price below cost can still be saved after other edits.
    /// </summary>
    public static CatalogItem ValidateForSave(CatalogItem item,
        bool generateBarcode = false)
    {
        item = Normalize(item);
        if (!generateBarcode && string.IsNullOrWhiteSpace(item.Text("BARCODE"))
            && !IsUnchangedExisting(item, "BARCODE"))
            throw new ArgumentException("Barcode is required.");
        if (string.IsNullOrWhiteSpace(item.Text("DESCRIP"))
            && !IsUnchangedExisting(item, "DESCRIP"))
            throw new ArgumentException("Description is required.");
        if (new[] { "DPTO", "SECTION" }.Any(field => item.Number(field) == 0
            && !IsUnchangedExisting(item, field)))
            throw new ArgumentException("Choose a department and a section.");
        // E.g. COST 2.00 with PRICE1 1.50 fails once either of the two has been edited.
        if (item.Number("PRICE1") < item.Number("COST")
            && (!IsUnchangedExisting(item, "PRICE1")
                || !IsUnchangedExisting(item, "COST")))
            throw new ArgumentException(
                "The selling price cannot be less than cost.");
        for (int level = 2; level <= 5; level++)
            if (item.Number("PRICE" + level) > 0 &&
                item.Number("UNITSALE" + level) == 0 && (!IsUnchangedExisting(
                    item, "PRICE" + level) || !IsUnchangedExisting(
                    item, "UNITSALE" + level)))
                throw new ArgumentException(
                    "Enter the unit count for presentation " + level + ".");
        return item;
    }
    /// <summary>
    /// Stores one level's pre-tax and with-tax price from either side, using the summed tax rate.
    /// E.g. rate 8.25 and value 10.00 without tax give 10.00 × 1.0825 = 10.825 before Numeric takes
    /// it to two places. The value must already have at most two places, or the check throws.
    /// </summary>
    public static CatalogItem Price(CatalogItem item, int level, decimal value,
        TaxRates taxes, bool includesTax = false)
    {
        if (level is < 1 or > 5 || value < 0 || value > 9999999999.99m ||
            value != Pos01Calculator.Numeric(value, 2))
            throw new ArgumentException("The presentation price is invalid.");
        var rate = TaxRate(item, taxes);
        var before = includesTax ? Pos01Calculator.Numeric(value / (1 + rate / 100m), 2)
            : value;
        var after = includesTax ? value
            : Pos01Calculator.Numeric(value * (1 + rate / 100m), 2);
        item = item.Set("PRICE" + level, before.ToString("0.00",
            System.Globalization.CultureInfo.InvariantCulture))
            .Set("VPRICE" + level, after.ToString("0.00",
                System.Globalization.CultureInfo.InvariantCulture));
        // UnitPrice reads PRICE1, so only a level 1 change refreshes it.
        return level == 1 ? UnitPrice(item) : item;
    }
    public static CatalogItem TaxFlagsChanged(CatalogItem item, TaxRates taxes)
    {
        // Keeps each pre-tax price and recomputes its with-tax price. A stored price with more
        // than two places or above the maximum makes this throw.
        for (int level = 1; level <= 5; level++)
            item = Price(item, level, item.Number("PRICE" + level), taxes);
        return item;
    }
    public static decimal TaxRate(CatalogItem item, TaxRates taxes)
    {
        var rates = new[] { taxes.Rate1, taxes.Rate2, taxes.Rate3,
            taxes.Rate4, taxes.Rate5 };
        // Every rate is range-checked, even ones whose flag is off.
        if (rates.Any(x => x < 0 || x > 100))
            throw new ArgumentException("The catalog tax rates are invalid.");
        // Sums the rates whose TAX flag is exactly 1; e.g. TAX1 and TAX3 with rates 6 and 2 give
        // 8.
        return Enumerable.Range(1, 5).Where(
            i => item.Number("TAX" + i) == 1).Sum(i => rates[i - 1]);
    }
    public static CatalogItem ApplyEdit(CatalogItem item, string field,
        TaxRates taxes, decimal sectionMarkup)
    {
        item = Normalize(item);
        // The length checks keep TAX_TABLE (9 characters) out of the TAX branch. A non-digit
        // suffix yields a level outside 1..5, which Price rejects.
        if (field.Length == 6 && field.StartsWith("PRICE", StringComparison.Ordinal))
            return Price(item, field[^1] - '0', item.Number(field), taxes);
        if (field.Length == 7 && field.StartsWith("VPRICE", StringComparison.Ordinal))
            return Price(item, field[^1] - '0', item.Number(field), taxes, true);
        if (field.Length == 4 && field.StartsWith("TAX", StringComparison.Ordinal))
            return TaxFlagsChanged(item, taxes);
        if (field is "VOLUMEN" or "UNIT") return UnitPrice(item);
        // A zero case cost skips repricing. A negative default or section markup is rejected here.
        // E.g. CASECOST 24.00 and CASEQTY 12 give COST 2.00, and a 25% markup sets PRICE1 to 2.50.
        if (field == "CASECOST" && item.Number("CASECOST") > 0)
        {
            if (item.Number("CASEQTY") <= 0)
                throw new ArgumentException(
                    "Enter units per case before entering case cost.");
            var cost = Pos01Calculator.Numeric(item.Number("CASECOST") /
                item.Number("CASEQTY"), 2);
            item = item.Set("COST", cost.ToString("0.00",
                System.Globalization.CultureInfo.InvariantCulture));
            var markup = item.Number("MARKUPDEF") != 0 ? item.Number("MARKUPDEF")
                : sectionMarkup;
            if (markup < 0)
                throw new ArgumentException("The section markup is invalid.");
            if (markup != 0) item = Price(item, 1, Pos01Calculator.Numeric(
                cost * (1 + markup / 100m), 2), taxes);
        }
        // The final Normalize puts the derived values into the stored format.
        return Normalize(item);
    }
    public static CatalogItem UnitPrice(CatalogItem item)
    {
        var price = item.Number("PRICE1");
        var volume = item.Number("VOLUMEN");
        var unit = item.Number("UNIT");
        // Converts VOLUMEN into the size the label is priced per; an unknown UNIT code gives size
        // 0. E.g. UNIT 1, VOLUMEN 8 and PRICE1 4.00 give size 0.5, raw 8.00 and "Per Pound".
        var size = unit switch
        {
            1 => volume / 16m,
            2 => volume,
            3 => volume / 32m,
            4 => volume / 2m,
            5 => volume,
            6 => volume * 4m,
            7 => volume / 1000m,
            8 => volume,
            9 => volume / 100m,
            _ => 0m
        };
        var raw = price > 0 && size > 0 ? price / size : 0m;
        var symbol = unit switch
        {
            1 or 2 when raw > 0 && raw <= 99999.99m => "Per Pound",
            3 or 4 or 5 or 6 when raw > 0 && raw <= 99999.99m => "Per Quart",
            7 or 8 when raw > 0 && raw <= 99999.99m => "Per Liter",
            9 when raw > 0 && raw <= 99999.99m => "Per 100CT",
            _ => ""
        };
        // A raw value outside (0, 99999.99] stores 0.00 with an empty label.
        if (symbol.Length == 0) raw = 0m;
        return item.Set("UNITPRICE", Pos01Calculator.Numeric(raw, 2).ToString(
            "0.00", System.Globalization.CultureInfo.InvariantCulture))
            .Set("UNITSYMBOL", symbol);
    }
    /// <summary>
    /// Normalizes, then orders keys ordinally, so two items with equal content give the same input
    /// to CommercialSaleRules.Fingerprint whatever their insertion order.
    /// </summary>
    public static string Fingerprint(CatalogItem item) =>
        CommercialSaleRules.Fingerprint(new SortedDictionary<string, string>(
            Normalize(item).Values.ToDictionary(x => x.Key, x => x.Value),
            StringComparer.Ordinal));

    /// <summary>
    /// Built once. Its order sets the order of normalized dictionaries, and ValidateShape requires
    /// exactly these names.
    /// </summary>
    public static IReadOnlyList<CatalogItemField> Fields { get; } = BuildFields();
    /// <summary>
    /// The local helpers append in call order. Text defaults to length 7; integers allow up to
    /// 32767, or 1 for flags and int.MaxValue for large fields; decimals allow two places up to
    /// 9999999999.99.
    /// </summary>
    static IReadOnlyList<CatalogItemField> BuildFields()
    {
        var fields = new List<CatalogItemField>();
        Integer("ID", "Item number", "Item", readOnly: true, large: true);
        Text("BARCODE", "Barcode", "Item", false, 16);
        Text("DESCRIP", "Description", "Item", false, 50);
        foreach (var pair in new[] { ("DPTO", "Department"), ("SECTION", "Section"),
            ("CATEGORY", "Category"), ("FAMILY", "Family"),
            ("SELECTION", "Division"), ("VENDOR", "Vendor") })
            Integer(pair.Item1, pair.Item2, "Classification", large: true);
        Text("REFERENCE", "Reference", "Item", false, 20);
        Text("LOCATION", "Location", "Item", false, 12);
        Text("WILDCARD", "Wildcard", "Item", false, 25);
        Integer("TAX_TABLE", "Tax table", "Taxes");
        Decimal("COST", "Unit cost", "Pricing");
        for (int i = 1; i <= 5; i++)
        {
            string tier = i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Decimal("PRICE" + tier, "Price " + tier, "Pricing");
            Decimal("VPRICE" + tier, "Price " + tier + " with tax", "Pricing");
            // Only UNITSALE1 allows counts beyond 32767.
            Integer("UNITSALE" + tier, "Presentation " + tier + " units", "Pricing",
                large: i == 1);
            Text("UNITNAME" + tier, "Presentation " + tier + " name", "Pricing", false, 20);
            Integer("TAX" + tier, "Tax " + tier, "Taxes", flag: true);
        }
        Integer("POINT_BONUS", "Bonus points", "Sale options");
        Integer("MIX", "Mix and match", "Sale options");
        foreach (var pair in new[] { ("DELI", "Sold by weight"), ("WIC", "WIC eligible"),
            ("FOODSTAMP", "EBT food eligible"), ("KIT", "Ask for description"),
            ("NOTDISCOUNT", "Exclude discounts"), ("CONTROLLED", "Choose presentation"),
            ("QTY_ASK", "Ask quantity"), ("PRICE_ASK", "Ask price"),
            ("KITCHEN", "Kitchen printer 1"), ("BAR", "Kitchen printer 2") })
            Integer(pair.Item1, pair.Item2, "Sale options", flag: true);
        Integer("ADDPLUSTAX", "Container tare", "Sale options");
        Decimal("MAXONHAND", "Maximum on hand", "Stock");
        Decimal("ORDER_POINT", "Reorder point", "Stock");
        Decimal("MINONHAND", "Minimum on hand", "Stock");
        Integer("MEASURE", "Measure", "Stock");
        Decimal("CASEQTY", "Units per case", "Stock");
        Decimal("CASECOST", "Case cost", "Stock");
        Integer("SERIAL", "Label scale", "Devices", large: true);
        Text("IMAGE_PATH", "Image filename", "Devices", false, 25);
        Integer("KDS", "Container deposit", "Sale options", large: true);
        Text("KDSDESCRIP", "Kitchen display description", "Devices", false, 16);
        Integer("USERS", "Last user", "Record", readOnly: true);
        fields.Add(new("DATECREATED", "Created date", "Record", CatalogFieldKind.Date, 0, 0, true, 32767));
        fields.Add(new("DATEUP", "Updated date", "Record", CatalogFieldKind.Date, 0, 0, true, 32767));
        Decimal("VOLUMEN", "Package size", "Unit price");
        Integer("UNIT", "Unit of measure", "Unit price");
        Decimal("UNITPRICE", "Price per unit", "Unit price", true);
        Text("UNITSYMBOL", "Unit label", "Unit price", true, 10);
        for (int stock = 1; stock <= 3; stock++)
            Text("NUMSTOCK" + stock, "Stock reference " + stock, "Stock", false, 20);
        Decimal("MARKUPDEF", "Default markup", "Pricing");
        Text("APLNO", "WIC APL number", "Sale options", false, 20);
        Integer("XSORT", "Sort order", "Item", large: true);
        return fields.AsReadOnly();

        void Text(string name,
            string title, string group,
            bool readOnly = false, int length = 7) => fields.Add(new(name, title, group,
            CatalogFieldKind.Text, length, 0, readOnly, 32767));
        void Integer(string name,
            string title, string group,
            bool readOnly = false, bool flag = false, bool large = false) =>
            fields.Add(new(name, title, group, CatalogFieldKind.Integer, 0, 0,
                readOnly, flag ? 1 : large ? int.MaxValue : 32767));
        void Decimal(string name,
            string title, string group,
            bool readOnly = false) => fields.Add(new(name, title, group,
            CatalogFieldKind.Decimal, 0, 2, readOnly, 9999999999.99m));
    }
    /// <summary>
    /// Loads a stored row that must have a positive ID with no sign, spaces or decimal point.
    /// Numeric fields must parse, even out of range; values NormalizeValue rejects, such as "-5" or
    /// "12.345", are kept raw. The row also serves as OriginalValues, so those raw values pass
    /// until edited.
    /// </summary>
    public static CatalogItem ReadExisting(IReadOnlyDictionary<string, string> values)
    {
        ValidateShape(values);
        if (!int.TryParse(values["ID"], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var id) || id <= 0)
            throw new System.IO.InvalidDataException(
                "The catalog item has no valid existing identity.");
        var row = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in Fields)
        {
            var raw = values[field.Name];
            if (field.Kind is CatalogFieldKind.Integer or CatalogFieldKind.Decimal &&
                raw.Length > 0 && !decimal.TryParse(raw,
                System.Globalization.NumberStyles.AllowLeadingSign |
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out _))
                throw new System.IO.InvalidDataException(
                    "The catalog's " + field.Title + " is not a database number.");
            try { row.Add(field.Name, NormalizeValue(field, raw)); }
            catch (ArgumentException) { row.Add(field.Name, raw); }
        }
        return new CatalogItem(row, row);
    }
    /// <summary>
    /// Pairs the desired values with freshly read originals from the previous item. Normalize then
    /// keeps untouched values raw, but only when the desired ID is positive.
    /// </summary>
    public static CatalogItem NormalizeChange(CatalogItem desired,
        CatalogItem? before) => Normalize(new CatalogItem(
            desired.Values, before is null ? null : ReadExisting(before.Values).Values));
    public static CatalogItem ValidateChange(CatalogItem desired,
        CatalogItem? before, bool generateBarcode = false) =>
        ValidateForSave(NormalizeChange(desired, before), generateBarcode);
    /// <summary>
    /// True only with originals whose positive ID the item still carries and whose value for this
    /// field equals the item's text. Changing the ID makes every field count as changed.
    /// </summary>
    public static bool IsUnchangedExisting(CatalogItem item, string field)
    {
        var original = item.OriginalValues;
        return original != null &&
            original.TryGetValue("ID", out var id) &&
            int.TryParse(id, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var identity) &&
            identity > 0 && item.Text("ID") == id &&
            original.TryGetValue(field, out var value) && item.Text(field) == value;
    }
    static void ValidateShape(IReadOnlyDictionary<string, string> values)
    {
        // The count check rejects extra keys; the lookup rejects missing or null values.
        if (values.Count != Fields.Count || Fields.Any(
            x => !values.TryGetValue(x.Name, out var value) || value is null))
            throw new InvalidOperationException(
                "The item has an incomplete or unsupported catalog record.");
    }
    /// <summary>
    /// Trims first. Text must fit its length with no control characters, and dates must match
    /// yyyy-MM-dd exactly. Numbers take no sign or thousands separator and must be within the
    /// maximum and scale. E.g. " 3.5 " in a decimal field becomes "3.50", and "7.0" in an integer
    /// field becomes "7", while "7.5" or a flag of "2" is rejected.
    /// </summary>
    static string NormalizeValue(CatalogItemField field, string raw)
    {
        var value = raw.Trim();
        if (field.Kind == CatalogFieldKind.Text)
        {
            if (value.Length > field.Length || value.Any(char.IsControl))
                throw new ArgumentException(field.Title +
                    " is too long or contains a control character.");
            return value;
        }
        if (field.Kind == CatalogFieldKind.Date)
        {
            if (!DateOnly.TryParseExact(value, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date))
                throw new ArgumentException(field.Title + " must contain a valid date.");
            return date.ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture);
        }
        if (!decimal.TryParse(value, System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out var number) ||
            number < 0 || number > field.Maximum || number !=
            Pos01Calculator.Numeric(number, field.Scale))
            throw new ArgumentException(field.Title +
                " has an invalid value or too many decimal places.");
        return number.ToString(field.Scale == 0 ? "0" : "0." + new string('0', field.Scale),
            System.Globalization.CultureInfo.InvariantCulture);
    }
}
