/*
 * Turns a plain-text register close report into printer bytes. The output is a fixed two-byte
 * prefix, an optional leading logo, a centered store header, the report body with some lines set
 * apart, four blank lines and a paper cut. Printer models 0 and 2 use one command set for
 * alignment and mode, and every other model uses another. Each text line is passed through
 * ReceiptPaper.Plain and encoded as ASCII.
 */
namespace OblaRo.Core;

/// <summary>Builds the fixed-width designed register-report bytes for the receipt printer.</summary>
public static class FoxProCloseoutPaper
{
    public static byte[] Build(
        string body,
        ReceiptFormatProfile profile,
        ReceiptDevice device,
        byte[]? logo = null
    )
    {
        var bytes = new List<byte> { 0x1B, 0x40 };
        // Store branding is required; the check runs before any logo or text is added.
        if (profile.Branding is not ReceiptBranding branding)
        {
            throw new InvalidDataException(
                "Store information is required for the register report."
            );
        }
        // The logo goes first only when it is enabled, set to lead and not empty.
        if (device.LogoEnabled && device.LogoFirst && logo is { Length: > 0 })
            bytes.AddRange(ReceiptLogo.Commands(logo, device.Model));

        void Center(bool center) =>
            bytes.AddRange(
                device.Model is 0 or 2
                    ? [0x1B, 0x61, (byte)(center ? 1 : 0)]
                    : [0x1B, 0x1D, 0x61, (byte)(center ? 1 : 0)]
            );
        // Models 0 and 2 send the mode number itself as the last byte. For other models, modes 32
        // and 10 have their own sequences, and every other value, including 0 and 1, uses the last
        // sequence.
        void Mode(int mode) =>
            bytes.AddRange(
                device.Model is 0 or 2
                    ? [0x1B, 0x21, (byte)mode]
                    : mode == 32
                        ? [6, 9, 0x1B, 0x69, 0, 1]
                        : mode == 10
                            ? [0x1B, 0x45]
                            : [0x1B, 0x46, 6, 9, 0x1B, 0x69, 0, 0]
            );
        // Each call appends one newline, so Line() with no argument emits a blank line.
        void Line(string value = "") =>
            bytes.AddRange(System.Text.Encoding.ASCII.GetBytes(ReceiptPaper.Plain(value) + "\n"));

        Line();
        Center(true);
        Mode(10);
        Line(branding.Name);
        Mode(0);
        Line(branding.Address);
        Line(FoxProReceiptText.Telephone(branding.Telephone));
        Line();
        Center(false);

        using var reader = new StringReader(body);
        bool departmentSection = false;
        string previousLine = "";
        // Once the DEPARTMENT SALE line is seen, departmentSection stays true for the rest of the
        // body.
        while (reader.ReadLine() is { } line)
        {
            string trimmed = line.Trim();
            if (trimmed == "DEPARTMENT SALE")
                departmentSection = true;
            // X-OUT and Z-OUT titles are printed centered in mode 32, then alignment and mode
            // return to normal.
            if (trimmed == "X-OUT CLOSE REPORT" || trimmed == "Z-OUT CLOSE REPORT")
            {
                Center(true);
                Mode(32);
                Line(trimmed);
                Mode(0);
                Center(false);
                previousLine = line;
                continue;
            }
            if (trimmed.StartsWith("DETAIL ", StringComparison.Ordinal))
            {
                // Models 0 and 2 replace the heading with a fixed 55-character DETAIL/TOTAL line
                // (28 + 13 + 14); other models print the original line.
                string displayed =
                    device.Model is 0 or 2
                        ? "DETAIL".PadRight(28) + new string(' ', 13) + "TOTAL".PadLeft(14)
                        : line;
                Mode(1);
                Line(displayed);
                Mode(0);
                previousLine = line;
                continue;
            }
            // Inside the department section, a 42-character line that directly follows a line of
            // exactly 40 dashes is printed in mode 10.
            if (
                departmentSection
                && previousLine == new string('-', 40)
                && line.Length == 42
            )
            {
                Mode(10);
                Line(line);
                Mode(0);
                previousLine = line;
                continue;
            }
            Line(line);
            previousLine = line;
        }
        Line();
        Line();
        Line();
        Line();
        bytes.AddRange(ReceiptDeviceCommands.PaperCut(device));
        // Output larger than 1048576 bytes throws instead of being returned.
        if (bytes.Count > 1048576)
            throw new InvalidDataException("The register report is too large.");
        return bytes.ToArray();
    }
}
