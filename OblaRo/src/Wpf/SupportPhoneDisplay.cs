/*
 * Formats phone input as dash-separated digit groups of 3, 3 and the rest, and maps caret and
 * selection positions between raw and formatted text. Digits strips non-digits and drops a leading
 * 1 from an 11-digit string. Before counts the kept digits in front of a raw position, and
 * Position turns a digit count back into a formatted offset. Reformat and Edit combine these so a
 * text box can be rewritten while the caret stays next to the same digit.
 */
namespace OblaRo.Wpf;

internal static class SupportPhoneDisplay
{
    private static bool IsDigit(char value) => value is >= '0' and <= '9';

    public static string Digits(string value)
    {
        var digits = new string(value.Where(IsDigit).ToArray());
        // Matches exactly 11 digits that start with 1; for example, "1 (555) 123-4567" becomes
        // "15551234567" and then "5551234567".
        return digits is ['1', _, _, _, _, _, _, _, _, _, _]
            ? digits[1..]
            : digits;
    }

    public static string Format(string value)
    {
        var digits = Digits(value);
        if (digits.Length <= 3) return digits;
        if (digits.Length <= 6)
            return digits[..3] + "-" + digits[3..];
        // For example, "5551234567" becomes "555-123-4567"; any digits past the tenth stay in the
        // last group.
        return digits[..3] + "-" + digits[3..6] + "-" + digits[6..];
    }

    private static int Before(string value, int position)
    {
        var digits = value.Take(Math.Clamp(position, 0, value.Length)).Count(IsDigit);
        // Subtracts the leading 1 that Digits drops, so the count indexes into Digits' output;
        // Math.Max keeps a caret before that 1 at 0.
        var hasLeadingOne = value.Count(IsDigit) == 11 && value.First(IsDigit) == '1';
        return Math.Max(0, digits - (hasLeadingOne ? 1 : 0));
    }

    private static int Position(string formatted, int digits, bool afterSeparator = false)
    {
        // Adds one for each dash passed; 7 digits map to offset 9. When afterSeparator is set and
        // the offset lands on a dash, the caret steps past it, so 3 digits give 4.
        var position = digits + (digits > 3 ? 1 : 0) + (digits > 6 ? 1 : 0);
        if (afterSeparator && position < formatted.Length && formatted[position] == '-')
            position++;
        return Math.Clamp(position, 0, formatted.Length);
    }

    public static Selection Reformat(string value, int start, int length)
    {
        var end           = Math.Clamp(start + length, 0, value.Length);
        start             = Math.Clamp(start, 0, value.Length);
        var formatted     = Format(value);
        var newStart      = Position(formatted, Before(value, start), start > 0 && value[start - 1] == '-');
        var newEnd        = Position(formatted, Before(value, end), end > 0 && value[end - 1] == '-');
        return new Selection(formatted, newStart, Math.Max(0, newEnd - newStart));
    }

    public static Selection Edit(string value, int start, int length, string? inserted, bool forward = false)
    {
        var digits  = Digits(value);
        var first   = Math.Min(Before(value, start), digits.Length);
        var last    = Math.Min(Before(value, start + length), digits.Length);
        // A null insert over an empty selection is a key delete: forward removes the digit after
        // the caret, otherwise the digit before it is removed (backspace).
        if (inserted is null && length == 0) {
            if (forward)
                last = Math.Min(first + 1, digits.Length);
            else if (first > 0)
                first--;
        }
        var newDigits = inserted is null ? "" : Digits(inserted);
        var edited    = digits.Remove(first, Math.Max(0, last - first)).Insert(first, newDigits);
        // An edit that would exceed 10 digits is refused; the original text is only reformatted,
        // with the selection kept.
        if (edited.Length > 10)
            return Reformat(value, start, length);
        var formatted = Format(edited);
        // The caret lands directly after the inserted digits, with no selection.
        return new Selection(formatted, Position(formatted, first + newDigits.Length), 0);
    }

    public readonly record struct Selection(string Text, int Start, int Length);
}
