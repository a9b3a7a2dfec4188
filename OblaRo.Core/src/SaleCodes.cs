namespace OblaRo.Core;

/// <summary>Codes stored in SaleHeader.TransactionType (HEADSALE type): 1 a sale, 2 a return.</summary>
public static class TransactionType
{
    public const int Sale = 1;
    public const int Return = 2;
}

/// <summary>Values of SaleHeader.Status named by the tendering and void flows.</summary>
public static class SaleStatus
{
    public const string Open = "Open";
    public const string Tendering = "Tendering";
    public const string JalreraVoidPending = "JalreraVoidPending";
    public const string Settled = "TenderSettled";
}

/// <summary>Codes of DetailLine.Borrador; 0 is a live sale line.</summary>
public static class Borrador
{
    public const int Line = 0;
}

/// <summary>Codes of SaleHeader.EwicSale; 0 is a sale without eWIC.</summary>
public static class EwicSaleKind
{
    public const int None = 0;
}

/// <summary>
/// PAYSERVER.TYPESERVER codes carried by AccountCardPayment.Interface: 0 and 1 record a card taken
/// without a terminal connection; 3 is the PINPAD terminal driven by this client.
/// </summary>
public static class CardPaymentInterface
{
    public const int External = 0;
    public const int Integrated = 1;
    public const int ClientIntegrated = 3;
}

/// <summary>
/// STATION.PRINTER codes carried by ReceiptDevice.Model: 0 ESC/POS (Epson), 1 Star line mode, 2
/// Seiko. The layouts name their ESC/POS models in pairs; each pair stands for codes 0 and 2, the
/// codes FoxProCloseoutPaper and ReceiptLogo treat as ESC/POS.
/// </summary>
public static class ReceiptPrinterModel
{
    public const int EscPosGeneric = 0;
    public const int TM88V = 0;
    public const int Ds33 = 0;
    public const int TSP = 2;
    public const int Ux104 = 2;
    public const int SeikoTm = 2;
}

/// <summary>Drawer-kick and paper-cut bytes of a receipt device.</summary>
public static class ReceiptDeviceCommands
{
    /// <summary>The configured cut command (PRINTER_CUTSTR), else the model's default; empty when auto cut is off.</summary>
    public static byte[] PaperCut(ReceiptDevice device) =>
        !device.Cut ? [] : device.CutExpression.Trim().Length > 0 ? Parse(device.CutExpression, "cut")
            : device.Model == 1 ? [0x1B, 0x64, 0x03] : [0x1D, 0x56, 0x42, 0x00];

    /// <summary>The configured drawer command (PRINTER_KICKSTR), else the model's default pulse.</summary>
    public static byte[] Drawer(ReceiptDevice device) =>
        device.KickExpression.Trim().Length > 0 ? Parse(device.KickExpression, "drawer")
            : device.Model == 1 ? [0x07] : [0x1B, 0x70, 0x00, 0x19, 0xFA];

    /// <summary>Reads "CHR(27)+CHR(112)+..." or plain byte numbers separated by '+', ',' or spaces.</summary>
    private static byte[] Parse(string expression, string name)
    {
        var bytes = new List<byte>();
        foreach (var part in expression.Split(['+', ',', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            var token = part.Trim();
            if (token.StartsWith("CHR(", StringComparison.OrdinalIgnoreCase) && token.EndsWith(')'))
                token = token[4..^1].Trim();
            if (!byte.TryParse(token, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value))
                throw new InvalidDataException("The printer " + name + " command is invalid.");
            bytes.Add(value);
        }
        return bytes.ToArray();
    }
}
