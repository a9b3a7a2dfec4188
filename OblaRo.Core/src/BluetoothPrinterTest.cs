/*
 * Builds the bytes of a plain test print for a Bluetooth printer: a printer initialize command
 * followed by ASCII text. The text names the canonical address, the time and the test id.
 */
namespace OblaRo.Core;
using System.Globalization;
using System.Text;

/// <summary>A deliberately plain, clearly non-commercial validation document.</summary>
public static class BluetoothPrinterTest
{
    public static byte[] Create(string target, Guid operationId, DateTimeOffset at)
    {
        var canonicalTarget = BluetoothPrinterTarget.Normalize(target);
        // The printed address is normalized first, so an invalid target throws before the id is
        // checked.
        if (operationId == Guid.Empty) throw new ArgumentException("A test operation identity is required.", nameof(operationId));
        var body = "OBLARO BLUETOOTH TEST\nTEST ONLY - NOT A SALE\n\n" +
            canonicalTarget + '\n' + at.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture) + '\n' +
            "Test: " + operationId.ToString("N") + "\n\nConnection per print request\n\n\n\n";
        // ESC @ resets the printer before the text, and the trailing blank lines feed the paper
        // out.
        const byte esc = 0x1B, initialize = 0x40;
        return [esc, initialize, .. Encoding.ASCII.GetBytes(body)];
    }
}
