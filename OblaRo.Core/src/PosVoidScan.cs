/*
 * Turns a typed or scanned barcode into the form stored on sale lines and finds the matching lines
 * for a void.
 */
namespace OblaRo.Core;

public static class PosVoidScan {
    public static string Normalize(string input, BarcodeRules rules) {
        string text = input.Trim();
        if (text.Length is < 1 or > 17 || text.Any(c => c is < '0' or > '9'))
            throw new ArgumentException("Scan or enter the numeric barcode of an item in this sale.");
        if (rules.UpceToUpca) text = PosBarcode.ExpandUpce(text);
        if (rules.RemoveUpcaCheck) {
            if (text.Length == 12) text = text[..11];
            // Leading zeros are stripped only when RemoveUpcaCheck is also set. For example,
            // 012345678905 becomes 1234567890, while an all-zero entry becomes empty.
            if (rules.RemoveZero) text = text.TrimStart('0');
        }
        return text;
    }

    public static IReadOnlyList<DetailLine> Matches(
        IEnumerable<DetailLine> lines, string input, BarcodeRules rules) {
        string code = Normalize(input, rules);
        // An empty code matches nothing. Lines with Borrador other than 0 are skipped, and matches
        // come back in Noline order.
        return code.Length == 0
            ? Array.Empty<DetailLine>()
            : lines.Where(x => x.Borrador == 0 && x.Barcode.TrimEnd() == code)
                .OrderBy(x => x.Noline).ToArray();
    }
}
