/*
 * Turns a stored ticket memo that holds printer control sequences into plain preview text, and
 * turns a typed ticket number into its padded search form. Format reads the memo once through a
 * shared index i, which the local helpers Take, Skip and SkipUntil advance. Each of them throws if
 * the memo ends inside a command. Known commands are skipped or become newlines and barcode lines,
 * and unknown ones stop the preview with an error.
 */
using System.Text;

namespace OblaRo.Core;

public sealed record OriginalTicketSummary(int Record, string RecordHash, string Number, string DocumentType, DateOnly? Date, string Time, decimal Total);
public sealed record OriginalTicketPage(IReadOnlyList<OriginalTicketSummary> Tickets, int? NextBeforeRecord);

public static class OriginalTicketText
{
    /// <summary>
    /// Trims the input, returns an empty string for blank input, and left-pads up to eight ASCII
    /// digits with zeros, so " 42 " becomes "00000042"; nine digits or any non-digit throws.
    /// </summary>
    public static string SearchNumber(string value)
    {
        string number = value.Trim();
        if (number.Length is 0) return "";
        if (number.Length > 8 || number.Any(x => !char.IsAsciiDigit(x))) throw new ArgumentException("Enter the original ticket number, up to 8 digits.");
        return number.PadLeft(8, '0');
    }
    public static string Format(string memo)
    {
        // The limit is 262144 chars, checked before any parsing starts.
        if (memo.Length > 262144) throw new InvalidDataException("The original ticket is too large to preview.");
        StringBuilder text = new();
        // When either sequence appears anywhere in the memo, command 69 reads no argument, command
        // 105 skips two chars, and tabs are dropped.
        bool omitPhysicalNewlines = memo.Contains("\x1B\x1D\x61", StringComparison.Ordinal) || memo.Contains("\x1B\x69\0", StringComparison.Ordinal);
        int i = 0;
        for (; i < memo.Length;)
        {
            int c = memo[i++];
            if (c is 27)
            {
                int command = Take(); switch (command)
                {
                    case 64 or 70 or 103 or 109: break; case 32 or 33 or 45 or 51 or 77 or 97 or 116: Skip(); break;
                    case 69: if (!omitPhysicalNewlines) Skip(); break; case 105: if (omitPhysicalNewlines) Skip(2); break;
                    // Emits as many blank lines as the argument char's value, capped at 20.
                    case 100: text.Append('\n', Math.Min(Take(), 20)); break;
                    case 112: Skip(3); break;
                    case 29: if (Take() is not 97) throw Unsupported(); Skip(); break;
                    case 98: Skip(4); SkipUntil(30); break;
                    case 68: while (Take() is not 0) { } break; default: throw Unsupported();
                }
            }
            else if (c is 29)
            {
                switch (Take())
                {
                    case 33 or 72 or 102 or 104 or 119: Skip(); break; case 86: if (Take() is 65 or 66) Skip(); break;
                    // Codes up to 6 read data until a zero char, and codes 65 to 73 read a length
                    // char followed by that many data chars; any other code throws.
                    case 107 when Take() is var symbol:
                        if (symbol <= 6) SkipUntil(0); else if (symbol is >= 65 and <= 73) SkipBytes(Take()); else throw Unsupported(); break;
                    default: throw Unsupported();
                }
            }
            else if (c is 16) { int graphics = Take(); if (graphics is 4) Skip(); else if (graphics is 20) Skip(3); else throw Unsupported(); }
            else if (c is 28) throw Unsupported();
            else if (c is 13) { if (i < memo.Length && memo[i] is '\n') i++; text.Append('\n'); }
            else if (c is 10) text.Append('\n'); else if (c is 9) { if (!omitPhysicalNewlines) text.Append("    "); } else if (!char.IsControl((char)c)) text.Append((char)c);
        }
        // Leading and trailing newlines are removed; a result with only whitespace counts as
        // having no text.
        string result = text.ToString().Trim('\n');
        return string.IsNullOrWhiteSpace(result) ? throw new InvalidDataException("The original ticket has no printable text.") : result;
        static InvalidDataException Unsupported() => new("This ticket uses a printer format that cannot be previewed here. Reprint it from BackOffice.");
        int Take() => i < memo.Length ? memo[i++] : throw new InvalidDataException("The original ticket contains an incomplete printer command.");
        void Skip(int count = 1) { for (int index = 0; index < count; index++) Take(); }
        // With a count it reads exactly that many chars; otherwise it consumes the terminator
        // without keeping it. Data holding control characters throws, and otherwise it is written
        // as its own "Barcode:" line.
        void SkipUntil(int end, int? count = null) { StringBuilder value = new(); if (count is { } length) for (int index = 0; index < length; index++) value.Append((char)Take()); else while (Take() is var next && next != end) value.Append((char)next); if (value.ToString().Any(char.IsControl)) throw new InvalidDataException("The original ticket contains an unsupported barcode."); text.Append($"\nBarcode: {value.ToString().Trim()}\n"); }
        void SkipBytes(int count) => SkipUntil(0, count);
    }
}
