/*
 * Turns receipt text into a printable ASCII byte stream for ESC/POS printers, and turns
 * completed-sale receipt lines into return detail lines. DisplayText removes the fixed heading and
 * trailer from the report. Build centers the branding around that report, and Plain reduces every
 * character to printable ASCII before it is encoded. For returns, Reference and ReferenceAtStation
 * normalize a scanned or typed number. QuantityFor decides how much inventory a sold line
 * represents, and CreateLine feeds that quantity into Pos01Calculator to price a return line
 * against an ordinary return sale header.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;

namespace OblaRo.Core;

/// <summary>Common receipt responses shared by printing, terminal preview and support delivery.</summary>
public static class ReceiptPaper
{
    /// <summary>Uppercases the receipt text and removes its fixed heading and support trailer.</summary>
    public static string DisplayText(string value)
    {
        // Line endings are unified to \n before splitting, so CRLF and lone-CR text give the same
        // lines. Uppercasing happens first, so the heading and trailer matches below ignore the
        // original case.
        var lines = value.Replace("\r\n", "\n").Replace('\r', '\n').ToUpperInvariant().Split('\n').ToList();
        var heading = lines.FindIndex(x => !string.IsNullOrWhiteSpace(x));
        // Only the first non-blank line is checked, and any blank lines before it are kept.
        if (heading >= 0 && lines[heading].Trim() == "OBLARO") lines.RemoveAt(heading);
        // The last non-blank line is searched after the heading is removed, so a lone heading line
        // is never also treated as the trailer.
        var support = lines.FindLastIndex(x => !string.IsNullOrWhiteSpace(x));
        if (support >= 0 && lines[support].Trim() == "TECHNICAL SUPPORT: 555-555-0100") lines.RemoveAt(support);
        return string.Join('\n', lines);
    }

    /// <summary>Builds the exact receipt layout used by the ESC/POS printers.</summary>
    public static byte[] Build(
        string report,
        ReceiptBranding branding,
        ReceiptDevice device,
        int columns = 41,
        byte[]? logo = null,
        string? restaurantInvoiceUrl = null)
    {
        // Columns outside 24–64 or reports over 500,000 characters are rejected before any output
        // is built.
        if (columns is < 24 or > 64 || report.Length > 500_000)
            throw new ArgumentException("The receipt length or paper width is invalid.");
        var lines = new List<string>();
        void Text(string? text, bool center = false)
        {
            // Each embedded line becomes its own receipt line, and a null text still adds one
            // empty line.
            foreach (var part in (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                var fixedPart = Plain(part);
                // Centering pads to the midpoint: with 41 columns and an 11-character line,
                // (41+11)/2 = 26, which gives 15 leading spaces. Lines wider than the paper are
                // neither wrapped nor cut, because PadLeft leaves them unchanged.
                lines.Add(center ? fixedPart.PadLeft((columns + fixedPart.Length) / 2) : fixedPart);
            }
        }
        // Blank branding fields are skipped so they leave no empty centered rows.
        foreach (var value in new[] { branding.Name, branding.Address, branding.Telephone }.Where(x => !string.IsNullOrWhiteSpace(x)))
            Text(value, true);
        lines.Add(new string('-', columns));
        Text(DisplayText(report));
        foreach (var value in branding.Footer)
            if (!string.IsNullOrWhiteSpace(value)) Text(value, true);
        // Every line has passed through Plain, so the ASCII encoding sees only printable ASCII.
        // The three trailing newlines add blank lines after the text.
        var page = Encoding.ASCII.GetBytes(string.Join('\n', lines) + "\n\n\n");
        // The logo is emitted only when the device enables it, wants it first and logo bytes were
        // supplied; otherwise nothing is inserted.
        var image = device.LogoEnabled && device.LogoFirst && logo?.Length > 0
            ? ReceiptLogo.Commands(logo, device.Model) : [];
        // The order matters: 0x1B 0x40 (ESC @) initializes the printer, then the logo, text,
        // optional QR code and cut command follow.
        return [0x1B, 0x40, .. image, .. page,
            .. restaurantInvoiceUrl is null ? [] : RestaurantInvoiceQr.Commands(restaurantInvoiceUrl, device.Model),
            .. ReceiptDeviceCommands.PaperCut(device)];
    }

    internal static string Plain(string value, bool preserveCase = false)
    {
        var text = new StringBuilder();
        // FormD splits accented letters into a base letter plus combining marks, which the next
        // check drops, so é ends up as E.
        foreach (var character in value.Normalize(NormalizationForm.FormD))
        {
            // Characters are mapped in this order: combining marks are dropped, printable ASCII is
            // kept, and a few dashes, quotes and signs get ASCII lookalikes. Tabs become spaces,
            // other control characters (including newlines) vanish, and anything else prints as ?.
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) continue;
            else if (character is >= ' ' and <= '~') text.Append(character);
            else if (character is '–' or '—' or '─') text.Append('-');
            else if (character == '×') text.Append('x');
            else if (character == '·') text.Append('.');
            else if (character is '‘' or '’') text.Append('\'');
            else if (character is '“' or '”') text.Append('"');
            else if (character == '\t') text.Append(' ');
            else if (!char.IsControl(character)) text.Append('?');
        }
        var safe = text.ToString();
        // The output is uppercased unless the caller asks to keep case.
        return preserveCase ? safe : safe.ToUpperInvariant();
    }
}

/// <summary>Aggregate completed-sale lines for a receipt return.</summary>
public sealed record ReceiptSaleLine(
    int Row, int ProductId, string Description, string Barcode,
    decimal Quantity, decimal Price, decimal Total, decimal Tax,
    decimal? InventoryQuantity = null, int? SoldDeli = null);

/// <summary>Inventory quantity represented by the original sale line.</summary>
public sealed record ReceiptReturnQuantity(decimal Quantity, int Units, int Deli);

/// <summary>Completed-sale lines confirmed for return; credit destinations are optional.</summary>
public sealed record ReturnReceipt(
    string Reference,
    IReadOnlyList<ReceiptSaleLine> Lines)
{
    /// <summary>Aggregated, server-authorized propagation choices for multi-line credits.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CreditTenderParts? CreditParts { get; init; }
}

public static class ReceiptReturn
{
    /// <summary>
    /// Returns the quantity, package units and deli selection that a return should use for this
    /// sold line.
    /// </summary>
    public static ReceiptReturnQuantity QuantityFor(ReceiptSaleLine sold, int fallbackDeli)
    {
        if (sold.Quantity <= 0) throw new InvalidOperationException("This receipt line has no returnable quantity.");
        // Lines with neither inventory field use the sold quantity passed through Numeric at 2
        // places, one unit and the product's fallback deli value.
        if (sold.InventoryQuantity is null && sold.SoldDeli is null)
            return new(Pos01Calculator.Numeric(sold.Quantity, 2), 1, fallbackDeli);
        // Any of these counts as inconsistent: only one of the two fields present, an out-of-range
        // deli selection, a non-positive or oversized inventory quantity, or either quantity
        // changed by Numeric at 4 places.
        if (sold.InventoryQuantity is not { } quantity || sold.SoldDeli is not { } deliSelection ||
            deliSelection is < 0 or > short.MaxValue || quantity <= 0 ||
            quantity > 99999999.9999m || quantity != Pos01Calculator.Numeric(quantity, 4) ||
            sold.Quantity != Pos01Calculator.Numeric(sold.Quantity, 4))
            throw new InvalidOperationException("The receipt's original inventory quantity is missing or inconsistent.");
        // A nonzero deli selection returns the inventory quantity itself as a single unit.
        if (deliSelection != 0) return new(quantity, 1, deliSelection);
        // Otherwise the inventory quantity must be a whole multiple of the sold quantity. For
        // example, 24 inventory over 2 sold gives 12 packages, while 25 over 2 gives 12.5 and
        // throws.
        var packages = quantity / sold.Quantity;
        if (packages != decimal.Truncate(packages) || packages is < 1 or > short.MaxValue)
            throw new InvalidOperationException("The receipt's original package quantity is inconsistent. Review this item before returning it.");
        return new(sold.Quantity, (int)packages, 0);
    }

    public static string QuantityCaption(ReceiptSaleLine sold)
    {
        // Without an inventory quantity, the caption shows the sold quantity to at most two
        // decimals.
        if (sold.InventoryQuantity is not { } inventoryQuantity)
            return $"Sold quantity: {sold.Quantity:0.##}";
        // Deli lines report a weight. Otherwise a differing inventory count, such as 2 sold and 24
        // units, is shown beside the sold quantity.
        return sold.SoldDeli is > 0
            ? $"Sold weight: {inventoryQuantity:0.####} lb"
            : inventoryQuantity == sold.Quantity
                ? $"Sold quantity: {sold.Quantity:0.####}"
                : $"Sold quantity: {sold.Quantity:0.####} · Inventory units: {inventoryQuantity:0.####}";
    }

    /// <summary>Normalizes a scanned or typed receipt number.</summary>
    public static string Reference(string value)
    {
        var text = value.Trim();
        // Only 1–64 ASCII letters, digits and hyphens, after trimming, are accepted.
        if (text.Length == 0 || text.Length > 64 || text.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
            throw new ArgumentException("Scan or enter a valid receipt number.");
        // A value of 12 or more characters starting with 44 keeps only its next ten characters, so
        // 44 followed by 0512345678 and more becomes 0512345678.
        if (text.Length >= 12 && text.StartsWith("44", StringComparison.Ordinal)) text = text[2..12];
        // Any ten-character result gets a hyphen after its first two characters, giving
        // 05-12345678; other lengths pass through unchanged.
        if (text.Length == 10) text = text[..2] + "-" + text[2..];
        return text;
    }

    /// <summary>Prefixes a stationless invoice number with the register's station.</summary>
    public static string ReferenceAtStation(string value, int station)
    {
        var digits = Reference(value);
        // Only all-digit results of up to eight characters get a station prefix: 1234 at station 7
        // becomes 07-00001234. Hyphenated or longer references return unchanged, and a station
        // outside 1–99 throws only when a prefix is needed.
        return digits.Length is > 0 and <= 8 && digits.All(char.IsAsciiDigit)
            ? station is < 1 or > 99
                ? throw new ArgumentException("Enter the complete invoice number, including its station.")
                : $"{station.ToString("00", CultureInfo.InvariantCulture)}-{digits.PadLeft(8, '0')}"
            : digits;
    }

    /// <summary>Builds the return detail line for a sold receipt line.</summary>
    public static DetailLine CreateLine(ReceiptSaleLine sold, PosProduct product, SaleHeader header)
    {
        // Receipt returns require a header with transaction type 2 and an EwicSale value of 0.
        if (header.TransactionType != 2 || header.EwicSale != 0)
            throw new InvalidOperationException("Receipt items require an ordinary return sale.");
        // The sold line must belong to this product and have a positive quantity and a
        // non-negative total.
        if (sold.ProductId != product.Id || sold.Quantity <= 0 || sold.Total < 0)
            throw new InvalidOperationException("This receipt line cannot be returned.");
        var quantity = QuantityFor(sold, product.Deli);
        var returnQuantity = quantity.Quantity;
        if (returnQuantity == 0) throw new InvalidOperationException("This receipt line has no returnable quantity.");
        var previousPrice = Pos01Calculator.Numeric(sold.Price, 2);
        var previousTotal = Pos01Calculator.Numeric(sold.Total, 2);
        // The discount is the per-unit gap between total and price, scaled back up by the
        // quantity. Price 10, total 8 and quantity 2 give |4 − 5| × 2 = 2.
        var discount = Math.Abs(Pos01Calculator.Numeric(previousTotal / returnQuantity - previousPrice / returnQuantity, 2)) * returnQuantity;
        // The product line is priced at the absolute previous price and then overridden as a
        // return. Non-deli lines carry the negative quantity and deli lines a quantity of 1, and
        // the deposit and adjustment fields are zeroed before Pos01Calculator applies the previous
        // total.
        return Pos01Calculator.CalculateReceiptReturn(product.Line(returnQuantity, Math.Abs(previousPrice), new ItemPresentation(
                Math.Abs(previousPrice), Math.Abs(previousPrice), quantity.Units, ""), null) with
        {
            Typetrans = 2, Barcode = "", Totitem = 1, Deli = quantity.Deli,
            Qty = quantity.Deli == 0 ? -returnQuantity : 1m, Discount = discount, Apladj = 0, Idcontdep = 0, Qtcontdep = 0, Vcontdep = 0,
        }, header, previousTotal);
    }
}

/// <summary>Server-verified source line and positive accepted value awaiting one protocol execution.</summary>
public sealed record ReceiptReturnClaim(string SoldKey, DetailLine Accepted);
