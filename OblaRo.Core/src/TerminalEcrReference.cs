/*
 * Builds the reference string sent to a payment terminal for one operation, rejecting the empty
 * GUID. The short form is derived from a SHA-256 digest of a prefixed GUID, so the same operation
 * always gets the same reference.
 */
using System.Security.Cryptography;
using System.Text;

namespace OblaRo.Core;
public static class TerminalEcrReference
{
    /// <summary>
    /// There are 32 symbols, so each 5-bit group selects exactly one; the letters I, L, O and U are
    /// absent.
    /// </summary>
    const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    public const int JalreraMaximumLength = 16;

    public static string Create(Guid operationId, JalreraTerminalSettings terminal)
    {
        ArgumentNullException.ThrowIfNull(terminal);
        Validate(operationId);
        // Terminals with CodePay set get the full 32-digit GUID; all others get the 16-character
        // JALRERA reference.
        return terminal.CodePay is null ? Jalrera(operationId) : operationId.ToString("N");
    }

    public static string Jalrera(Guid operationId, int reservedCharacters = 0)
    {
        Validate(operationId);
        // Reserved characters shorten the output. Example: reserving 4 yields 12 characters, and
        // at least one character always remains.
        if (reservedCharacters is < 0 or >= JalreraMaximumLength)
            throw new ArgumentOutOfRangeException(nameof(reservedCharacters));
        // SHA-256 is a printable deterministic fingerprint, not a cryptographic key.
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(
            "OblaRo:JALRERA:ECR:" + operationId.ToString("N")));
        var value = new char[JalreraMaximumLength - reservedCharacters];
        uint accumulator = 0;
        var bits = 0;
        var byteIndex = 0;
        var i = 0;
        // Hash bytes are shifted in 8 bits at a time and emitted 5 bits at a time, most
        // significant first. The full 16 characters use 80 bits, which is 10 of the 32 hash bytes.
        // Leftover bits never exceed 12, so shifting older bits out of the uint loses nothing that
        // the 0x1F mask keeps.
        while (i < value.Length)
        {
            accumulator = (accumulator << 8) | hash[byteIndex++];
            bits += 8;
            while (bits >= 5 && i < value.Length)
            {
                bits -= 5;
                value[i++] = Alphabet[(int)((accumulator >> bits) & 0x1F)];
            }
        }
        return new string(value);
    }

    static void Validate(Guid operationId)
    {
        if (operationId == Guid.Empty)
            throw new ArgumentException(
                "A new terminal request requires its original operation identity.",
                nameof(operationId));
    }
}
