/*
 * Fixed-width text helpers for 41-column receipt lines. Sized truncates text to a width, and the
 * Pad functions fill to exactly that width. Str formats decimals right-aligned, or as asterisks
 * when they overflow, and Amount and Telephone build whole fields from these.
 */
using System.Globalization;

namespace OblaRo.Core;

/// <summary>Formats values the way the reviewed FoxPro receipt modules format fixed receipt lines.</summary>
public static class FoxProReceiptText
{
    public const int Columns = 41;

    public static string Clean(string? text) => ReceiptPaper.Plain(text).Trim();

    private static string Sized(string? text, int width)
    {
        // Widths outside 0..256 throw here, so every padding helper rejects them.
        if (width is < 0 or > 256)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        string value = text ?? "";
        return value.Length <= width ? value : value[..width];
    }

    public static string Padl(string? text, int width, char fill = ' ') => Sized(text, width).PadLeft(width, fill);
    public static string Padr(string? text, int width, char fill = ' ') => Sized(text, width).PadRight(width, fill);

    public static string Padc(string? text, int width, char fill = ' ')
    {
        string value = Sized(text, width);
        // Odd leftover space goes to the right: "abc" at width 6 gets one fill character on the
        // left and two on the right.
        int left = (width - value.Length) / 2;
        return new string(fill, left) + value + new string(fill, width - value.Length - left);
    }

    public static string Str(decimal number, int width = 10, int decimals = 2)
    {
        // Rounds half away from zero with invariant formatting, so 2.345 at 2 decimals gives
        // "2.35"; a result longer than the width becomes all asterisks.
        string value = decimal.Round(number, decimals, MidpointRounding.AwayFromZero).ToString(
            "F" + decimals, CultureInfo.InvariantCulture);
        return value.Length <= width ? value.PadLeft(width) : new string('*', width);
    }

    /// <summary>
    /// The 18-column label and 23-column amount together fill the 41-column line.
    /// </summary>
    public static string Amount(string? label, decimal amount) => Padr(Clean(label), 18, ' ') + Padl(Str(amount), 23, ' ');

    public static string Telephone(string? value)
    {
        string digits = new((value ?? "").Where(char.IsAsciiDigit).ToArray());
        // Only exactly ten digits, ignoring all other characters, get the (NNN)NNN-NNNN layout;
        // anything else prints cleaned as given.
        return digits.Length == 10 ? $"({digits[..3]}){digits[3..6]}-{digits[6..]}" : Clean(value);
    }
}
