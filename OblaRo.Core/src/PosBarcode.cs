namespace OblaRo.Core;

/// <summary>
/// A scanned or keyed code after the station's barcode rules: Code is what the catalog is asked
/// for, Original the trimmed input, Recall marks a suspended-sale reference.
/// </summary>
public sealed record BarcodeInput(string Code, string Original, bool Accepted, bool Recall);

/// <summary>Applies the [BarCode] rules to a scanned code before the catalog lookup.</summary>
public static class PosBarcode
{
    /// <summary>
    /// A keyed code keeps its first character; a scanned one loses it under RemoveHead. With
    /// ScanScale, a code starting with the scale flag is reduced to its item number.
    /// </summary>
    public static BarcodeInput Prepare(string raw, BarcodeRules rules, bool keyed = false)
    {
        var value = raw.Trim();
        if (!keyed && rules.RemoveHead && value.Length > 0) value = value[1..].Trim();
        if (SuspendedSaleRules.RecallReference(value) is { } reference)
            return new(reference, value, true, true);
        var flag = rules.Flag.Trim();
        if (rules.ScanScale && flag.Length > 0 && rules.FlagStart > 0 && rules.CodeStart > 0 && rules.CodeEnd > 0
            && value.Length >= rules.FlagStart - 1 + flag.Length && value.Length >= rules.CodeStart - 1 + rules.CodeEnd
            && string.CompareOrdinal(value, rules.FlagStart - 1, flag, 0, flag.Length) == 0)
            return new(value.Substring(rules.CodeStart - 1, rules.CodeEnd), value, true, false);
        try
        {
            return new(CatalogBarcodeRules.Prepare(value, rules), value, true, false);
        }
        catch (ArgumentException)
        {
            return new("", value, false, false);
        }
    }

    /// <summary>
    /// Expands an eight-digit UPC-E (number system 0 or 1, six digits, check digit) to its
    /// twelve-digit UPC-A form; any other code is returned unchanged.
    /// </summary>
    public static string ExpandUpce(string code)
    {
        if (code.Length != 8 || code[0] is not ('0' or '1') || code.Any(c => c is < '0' or > '9')) return code;
        string d = code[1..7];
        string body = d[5] switch
        {
            '0' or '1' or '2' => d[..2] + d[5] + "0000" + d[2..5],
            '3' => d[..3] + "00000" + d[3..5],
            '4' => d[..4] + "00000" + d[4],
            _ => d[..5] + "0000" + d[5]
        };
        return code[0] + body + code[7];
    }
}
