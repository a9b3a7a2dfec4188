/*
 * Builds and checks a text frame: a fixed prefix, then exactly 22 newline-separated printable
 * ASCII fields, at most 4096 characters overall. Encode validates its own output through TryParse,
 * so both share one rule set.
 */
namespace OblaRo.Devices;

/// <summary>Bounded wire format for device-supported graphical customer-display payloads.</summary>
public static class CustomerDisplayGraphicFrame
{
    public const int FieldCount = 22;
    public const string Prefix = "GFX1\n";

    public static string Encode(string[] fields)
    {
        var frame = Prefix + string.Join("\n", fields);
        if (!TryParse(frame, out _)) throw new ArgumentException("Invalid graphical display frame.");
        return frame;
    }

    public static bool TryParse(string? text, out string[] fields)
    {
        fields = [];
        if (text is null || text.Length > 4096 || !text.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        var parts = text[Prefix.Length..].Split('\n');
        // The final field must be exactly 320 characters, while the others are capped at 128 on
        // the next check.
        if (parts.Length != FieldCount || parts[^1].Length != 320) return false;
        if (parts.Where((v, i) => v.Length > (i == FieldCount - 1 ? 320 : 128)).Any()) return false;
        if (parts.Any(v => v.Any(c => c is < (char)32 or > (char)126))) return false;
        // Field 20 must match one listed word exactly, case-sensitive.
        if (Array.IndexOf(new[] { "sale", "paid", "refund", "welcome", "test", "pending", "closed" }, parts[20]) < 0) return false;
        fields = parts; return true;
    }

    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, a bare 320-character printable string also passes
    /// without the prefix.
    /// </summary>
    public static bool IsValid(string? text) => text?.Length == 320 && text.All(c => c is >= (char)32 and <= (char)126) || TryParse(text, out _);
}
