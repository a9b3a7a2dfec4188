/*
 * Parses and formats Bluetooth printer addresses written as "BT:" followed by six hex byte pairs.
 * Normalize runs input through both steps so any accepted form comes back in one canonical
 * spelling.
 */
using System.Globalization;

namespace OblaRo.Core;

/// <summary>Canonical form of the stable Bluetooth printer address.</summary>
public static class BluetoothPrinterTarget
{
    public static bool IsAlias(string? value) => value?.TrimStart().StartsWith("BT:", StringComparison.OrdinalIgnoreCase) == true;

    public static ulong Address(string? value)
    {
        if (!IsAlias(value)) throw new ArgumentException("Use BT:AA-BB-CC-DD-EE-FF for the paired Bluetooth printer.");
        // IsAlias trims only the start and ignores case, so a lowercase "bt:" prefix is accepted
        // here too.
        var body = value!.Trim()[3..];
        string hex;
        // This accepts 17 characters using one separator, '-' or ':', throughout, or 12 bare hex
        // digits.
        if (body.Length == 17 && body[2] is '-' or ':')
        {
            var separator = body[2];
            // Positions 2, 5, 8, 11 and 14 must hold the same separator, and all others must be
            // hex digits.
            if (Enumerable.Range(0, 17).Any(i => i % 3 == 2 ? body[i] != separator : !Uri.IsHexDigit(body[i]))) throw Invalid();
            hex = body.Replace(separator.ToString(), "", StringComparison.Ordinal);
        }
        else if (body.Length == 12 && body.All(c => Uri.IsHexDigit(c))) hex = body;
        else throw Invalid();
        // The all-zero and all-ones addresses are rejected.
        if (!ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var address) || address == 0 || address == 0xFFFFFFFFFFFFul) throw Invalid();
        return address;
    }

    public static string Format(ulong address)
    {
        // Values at or above the all-ones 48-bit address are rejected as well. For example,
        // 0x001122334455 formats as "BT:00-11-22-33-44-55".
        if (address == 0 || address >= 0xFFFFFFFFFFFFul) throw Invalid();
        var hex = address.ToString("X12", CultureInfo.InvariantCulture);
        return "BT:" + string.Join("-", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
    }

    public static string Normalize(string value) => Format(Address(value));
    private static ArgumentException Invalid() => new("Choose a paired Bluetooth printer or enter its full address as BT:AA-BB-CC-DD-EE-FF. A device name alone is not unique.");
}
