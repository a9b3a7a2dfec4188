/*
 * Builds one raw printer byte stream for a receipt document. It first resolves the format profile
 * and branding, then writes an optional logo and a store header. It then walks the body text line
 * by line, choosing alignment and font command bytes from each line's trimmed text. The local
 * helpers Align, Font, Line, Header, Barcode and Cut all append to one shared byte list, and their
 * bytes differ between the TSP/TM88V models and any other model. Sale receipts then get an invoice
 * barcode, footer and cut, and may be followed by a store-credit certificate with its own header
 * and cut.
 */
using System.IO;
using System.Text;

namespace OblaRo.Core;

/// <summary>Translates FoxPro's concrete ESC/POS sequences into the Windows thermal driver's ESC/POS stream.</summary>
public static class FoxProReceiptPaper
{
    public static byte[] Build(
        ReceiptDocument document, ReceiptBranding branding, ReceiptDevice device, byte[]? logo = null, bool copy = false)
    {
        // A document with no format uses the profile defaults, and Validate throws
        // InvalidDataException before any bytes are built if the ticket type, margin or printer
        // model is out of range.
        ReceiptFormatProfile format = document.Format ?? new ReceiptFormatProfile();
        format.Validate();
        // Branding carried on the profile overrides the caller's branding argument.
        branding = format.Branding ?? branding;
        List<byte> bytes = [0x1B, 0x40];
        // JALRERA responses keep their text exact and print with no logo or store header.
        bool exactResponse = document.Kind == ReceiptDocumentKind.JalreraResponse;
        // Validate bounds LeftMargin to 0..32, so this is a prefix of 0 to 32 spaces.
        string margin = new(' ', format.LeftMargin);
        bool cardReceipt = document.Kind == ReceiptDocumentKind.Card;
        bool ewic = cardReceipt && document.Title.Contains("EWIC", StringComparison.OrdinalIgnoreCase);
        // Card receipts other than EWIC print their header and titles flush with no margin; EWIC
        // is detected by a case-insensitive match anywhere in the title.
        string headerMargin = cardReceipt && !ewic ? "" : margin;

        void Align(bool center) => bytes.AddRange(device.Model is ReceiptPrinterModel.TSP or ReceiptPrinterModel.TM88V
            ? [0x1B, 0x61, (byte)(center ? 1 : 0)]
            : [0x1B, 0x1D, 0x61, (byte)(center ? 1 : 0)]);

        // TSP and TM88V receive the mode byte directly. Other models map modes 32 and 48 to one
        // sequence and mode 10 to another, and every other mode, such as 0 or 1, falls through to
        // the last sequence.
        void Font(int mode)
        {
            bytes.AddRange(device.Model is ReceiptPrinterModel.TSP or ReceiptPrinterModel.TM88V
                ? [0x1B, 0x21, (byte)mode]
                : mode is 32 or 48
                ? [0x06, 0x09, 0x1B, 0x69, 0x00, 0x01]
                : mode == 10
                    ? [0x1B, 0x45]
                    : [0x1B, 0x46, 0x06, 0x09, 0x1B, 0x69, 0x00, 0x00]);
        }

        // Every printed line passes through ReceiptPaper.Plain with the exact-response flag and is
        // then ASCII-encoded with a trailing newline.
        void Line(string value) => bytes.AddRange(Encoding.ASCII.GetBytes(ReceiptPaper.Plain(value, exactResponse) + "\n"));

        // Runs before the body and again before a store-credit certificate, so with copy set each
        // section gets its own centred COPY line.
        void Header()
        {
            Line("");
            Align(true);
            Font(10);
            Line(headerMargin + branding.Name.Trim());
            Font(0);
            if (!string.IsNullOrWhiteSpace(branding.Address))
            {
                Line(headerMargin + branding.Address.Trim());
            }

            // The telephone line is always written, even when the result is empty, unlike the
            // address, which is skipped when blank.
            Line(headerMargin + FoxProReceiptText.Telephone(branding.Telephone));
            Align(false);
            Line("");
            if (copy)
            {
                Align(true);
                Line("COPY");
                Align(false);
            }
        }

        // The payload is written raw and closed by a model-specific terminator byte, and both
        // callers pass strings of digits only.
        void Barcode(string value)
        {
            Align(true);
            if (device.Model is ReceiptPrinterModel.TSP or ReceiptPrinterModel.TM88V)
            {
                bytes.AddRange(new byte[] { 0x1D, 0x68, 60, 0x1D, 0x77, 2, 0x1D, 0x6B, 2 });
                bytes.AddRange(Encoding.ASCII.GetBytes(value));
                bytes.Add(0);
            }
            else
            {
                bytes.AddRange(new byte[] { 0x1B, 0x62, 6, 1, 1, 0x46 });
                bytes.AddRange(Encoding.ASCII.GetBytes(value));
                bytes.Add(0x1E);
            }

            Line("");
            Align(false);
        }

        // Resets to font mode 0 and feeds four blank lines before the device-specific cut bytes.
        void Cut()
        {
            Font(0);
            Line("");
            Line("");
            Line("");
            Line("");
            bytes.AddRange(ReceiptDeviceCommands.PaperCut(device));
        }

        // A logo is written only when the device enables it, wants it first and non-empty bytes
        // were passed. Exact responses never get one.
        if (!exactResponse && device.LogoEnabled && device.LogoFirst && logo is { Length: > 0 })
        {
            bytes.AddRange(ReceiptLogo.Commands(logo, device.Model));
        }

        if (!exactResponse)
        {
            Header();
        }

        // These two flags track EWIC bodies. The column-header line arms cardHeaderSeen, the next
        // 41-dash rule turns on longResponsePrinted, and a TOTAL APPROVAL line turns it off.
        bool cardHeaderSeen = false;
        bool longResponsePrinted = false;
        foreach (string raw in Lines(ReceiptDocuments.BodyText(document)))
        {
            string value = ReceiptPaper.Plain(raw, exactResponse);
            string trimmed = value.Trim();
            // The trimmed line must be exactly DESCRIPTION, 17 spaces, QTY, 5 spaces, then TOTAL.
            if (ewic && trimmed == "DESCRIPTION" + new string(' ', 17) + "QTY" + new string(' ', 5) + "TOTAL")
            {
                cardHeaderSeen = true;
            }

            bool title = trimmed is "SALE" or "RETURN" or "** CANCELLATION **" or "EWIC-SALE" or "* STORE CREDIT *" or
                "PAYMENT RECEIPTS" or "PINPAD RESPONSE" or "JALRERA RESPONSE";
            bool member = trimmed is "LOYALTY MEMBER" or "ACCOUNT INFOMATION";
            // A card identifier is a 21-character line starting with PURCHASE, REFUND or PAYMENT.
            // On EWIC receipts the margin length is subtracted first, so with a margin of 2 a
            // 23-character value qualifies.
            bool cardIdentifier = cardReceipt && value.Length - (ewic ? margin.Length : 0) == 21
                                  && (trimmed.StartsWith("PURCHASE ", StringComparison.Ordinal) ||
                                      trimmed.StartsWith("REFUND ", StringComparison.Ordinal)
                                      || trimmed.StartsWith("PAYMENT ", StringComparison.Ordinal));
            // Branches are tried in order, so a title, member or identifier line keeps its own
            // formatting even while the long-response mode is on.
            if (title)
            {
                Align(true);
                Font(32);
                Line(headerMargin + trimmed);
                Font(0);
                Align(false);
            }
            else if (member)
            {
                Align(true);
                Font(10);
                Line(margin + trimmed);
                Font(0);
                Align(false);
            }
            else if (cardIdentifier)
            {
                Font(32);
                Line(value);
                Font(0);
            }
            else if (ewic && trimmed == "EWIC BENEFITS REDEMPTION")
            {
                Font(10);
                Line(value);
                Font(0);
            }
            else if (longResponsePrinted)
            {
                Font(10);
                Line(value);
                // Font mode 10 stays on across lines, and the TOTAL APPROVAL line itself still
                // prints in that mode before the reset.
                if (trimmed.StartsWith("TOTAL APPROVAL ", StringComparison.Ordinal))
                {
                    Font(0);
                    longResponsePrinted = false;
                }
            }
            else if (trimmed.StartsWith("AMOUNT DUE ", StringComparison.Ordinal) ||
                     trimmed.StartsWith("TOTAL SAVINGS TODAY $ ", StringComparison.Ordinal))
            {
                Font(10);
                Line(value);
                Font(0);
            }
            else if (trimmed.StartsWith("PRICE REG: ", StringComparison.Ordinal))
            {
                Font(1);
                Line(value);
                Font(0);
            }
            else
            {
                Line(value);
            }

            // This check runs after printing, so the dashed rule keeps the normal font and only
            // later lines enter the mode.
            if (cardHeaderSeen && trimmed == new string('-', 41))
            {
                cardHeaderSeen = false;
                longResponsePrinted = true;
            }
        }

        // The invoice must be two digits, a dash and eight digits. For example, 12-34567890
        // becomes barcode 441234567890.
        if (document.Kind == ReceiptDocumentKind.Sale
            && document.Invoice is { Length: 11 } invoice && invoice[2] == '-'
            && (invoice[..2] + invoice[3..]).All(char.IsAsciiDigit))
        {
            Barcode("44" + invoice[..2] + invoice[3..]);
        }

        if (document.Kind == ReceiptDocumentKind.Sale)
        {
            Align(true);
            // Blank footer entries are dropped, and the rest are trimmed, centred and prefixed
            // with the margin.
            foreach (string footer in branding.Footer.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                Line(margin + footer.Trim());
            }

            Align(false);
        }

        // The main receipt is cut before the certificate, which then gets its own header and cut.
        Cut();
        if (document.Kind == ReceiptDocumentKind.Sale && document.IssuedStoreCredit is { } certificate)
        {
            // The code must be two digits, a dash and six digits, and the amount must be positive
            // and equal to Pos01Calculator.Numeric(amount, 2). Otherwise the whole build throws
            // and no bytes are returned.
            if (certificate.Code.Length != 9 || certificate.Code[2] != '-'
                || !(certificate.Code[..2] + certificate.Code[3..]).All(char.IsAsciiDigit)
                || certificate.Amount <= 0m || certificate.Amount != Pos01Calculator.Numeric(certificate.Amount, 2))
            {
                throw new InvalidDataException("The saved store-credit certificate is invalid.");
            }

            Header();

            foreach (string line in Lines(certificate.Text))
            {
                string trimmed = line.Trim();
                // List patterns match lines that start with "NO. " or "TOTAL: $". Those lines and
                // the STORE CREDIT title print centred in font mode 32 with the margin.
                if (trimmed is "* STORE CREDIT *" or ['N', 'O', '.', ' ', ..] or ['T', 'O', 'T', 'A', 'L', ':', ' ', '$', ..])
                {
                    Align(true);
                    Font(32);
                    Line(margin + trimmed);
                    if (trimmed.StartsWith("NO. ", StringComparison.Ordinal))
                    {
                        // For example, code 12-345678 yields barcode 440212345678.
                        Barcode("4402" + certificate.Code[..2] + certificate.Code[3..]);
                    }

                    Font(0);
                    Align(false);
                }
                else
                {
                    // Other certificate lines print untrimmed and without an added margin.
                    Line(line);
                }
            }

            Cut();
        }

        // The limit is checked once everything is built, so an oversized receipt throws rather
        // than returning a truncated stream.
        if (bytes.Count > 1_048_576)
        {
            throw new InvalidOperationException("The receipt is too large.");
        }

        return bytes.ToArray();
    }

    /// <summary>
    /// StringReader accepts any newline form, and a trailing newline yields no extra empty line.
    /// </summary>
    private static IEnumerable<string> Lines(string text)
    {
        using StringReader reader = new(text);
        while (reader.ReadLine() is { } line)
        {
            yield return line;
        }
    }
}
