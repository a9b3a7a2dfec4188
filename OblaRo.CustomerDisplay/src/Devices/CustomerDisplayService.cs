/*
 * Builds and checks text frames for a graphical customer display, and builds and checks a short
 * byte exchange keyed by a four-bit token. Encode joins the fields behind the prefix and rejects
 * any result that TryParse would refuse, so encoding and parsing share one rule set.
 */
namespace OblaRo.Devices;

using System;
using System.Linq;

public static class CustomerDisplayGraphicFrame
{
    public const int FieldCount = 22;
    public const string Prefix = "GFX1\n";

    public static string Encode(string[] fields)
    {
        string value = Prefix + string.Join("\n", fields);
        if (!TryParse(value, out _))
            throw new ArgumentException("Invalid graphical display frame.");
        return value;
    }

    public static bool TryParse(string text, out string[] fields)
    {
        fields = new string[0];
        if (text is null || text.Length > 4096 || !text.StartsWith(Prefix, StringComparison.Ordinal))
            return false;
        string[] values = text.Substring(Prefix.Length).Split('\n');
        if (values.Length != FieldCount || values[21].Length != 320 ||
            values.Where((v, i) => v.Length > (i == 21 ? 320 : 128)).Any() ||
            values.Any(v => v.Any(c => c < 32 || c > 126)) ||
            !new[] { "sale", "paid", "refund", "welcome", "test", "pending", "closed" }.Contains(values[20]))
            return false;
        fields = values;
        return true;
    }
    public static bool IsValid(string text) => text is not null && ValidFrame(text);
    /// <summary>
    /// Accepts either a bare 320-character printable line or a complete frame.
    /// </summary>
    private static bool ValidFrame(string text) =>
        text.Length == 320 && text.All(c => c >= 32 && c <= 126) || TryParse(text, out _);
}

internal static class SeikoDisplayResponse
{
    internal static byte[] Request(byte token) =>
        new byte[] { 0x1F, 0x4C, 0x44, 0x31, 0x04, 0, 0, 0, 0x45, 0x58, 0x54, (byte)(token & 0x0F) };

    internal static bool Matches(byte[] reply, byte token)
    {
        // Only the low four bits of the token are compared, so tokens 0x03 and 0x13 match the same
        // reply, and every byte after the third must be zero.
        if (reply == null || reply.Length < 3 || reply[0] != 0x10 || reply[1] != (0x40 | (token & 0x0F)) || reply[2] != 0)
            return false;
        for (int i = 3; i < reply.Length; i++)
            if (reply[i] != 0)
                return false;
        return true;
    }
}
