/*
 * Prepares a price-check scan with scale reading off and lists lookup codes.
 */
namespace OblaRo.Core;

public sealed record PriceCheckItem(string Barcode, string Name, decimal Price, bool Foodstamp, bool Wic, bool Taxable);

/// <summary>Price-check barcode and lookup order.</summary>
public static class PosPriceCheck
{
    public static BarcodeInput Prepare(string raw, BarcodeRules rules) =>
        PosBarcode.Prepare(raw.Trim(), rules with { ScanScale = false }, false);

    /// <summary>
    /// A code of seven or more characters starting with the trimmed two-character flag tries the
    /// five characters after the flag first, then the full code.
    /// </summary>
    public static IReadOnlyList<string> Candidates(string code, string flag) =>
        code.Length >= 7 && flag.Trim().Length == 2 && code[..2] == flag.Trim()
            ? [code.Substring(2, 5), code] : [code];

}
