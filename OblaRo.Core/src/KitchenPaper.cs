/*
 * Turns a sale's kitchen lines for one route into a printer byte stream. Shared Style and Line
 * helpers append commands and ASCII text to a single list, so call order is print order. Two
 * printer-model families get different command bytes for setup, style and feed. A station-fallback
 * print starts with a banner, and the result is capped at 1,048,576 bytes.
 */
namespace OblaRo.Core;

public static class KitchenPaper
{
    /// <summary>
    /// Uses the receipt's invoice as the order reference and its receipt time as the prepared time.
    /// </summary>
    public static byte[] Build(SaleSnapshot sale, CommercialReceipt receipt, ReceiptDevice device,
        KitchenRoute route = KitchenRoute.First) =>
        Build(sale, receipt.Invoice, receipt.ReceiptTime, device, route);

    public static byte[] Build(SaleSnapshot sale, string reference, DateTimeOffset preparedAt,
        ReceiptDevice device, KitchenRoute route = KitchenRoute.First)
    {
        var lines = KitchenTicket.Lines(sale, route);
        // A route with no lines yields an empty array, so no blank ticket is printed.
        if (lines.Count == 0) return Array.Empty<byte>();
        var bytes = new List<byte> { 0x1B, 0x40 };
        bytes.AddRange(device.Model is ReceiptPrinterModel.Ds33 or ReceiptPrinterModel.Ux104
            ? new byte[] { 0x1B, 0x61, 0x00 } : new byte[] { 0x1B, 0x1D, 0x61, 0x00 });
        Style(false);
        // When this print is a station fallback, the kitchen printer is down:
        // make that impossible to miss on the ticket so a cook can't start
        // cooking blind.
        if (device.KitchenStationFallback)
        {
            Line("NOT PRINTED IN");
            Line(KitchenRoutes.Caption(route).ToUpperInvariant());
            Line("PRINTED AT STATION");
            Line("TAKE TO THE KITCHEN");
            Line(new string('=', 21));
        }
        // Shows the machine's local time in invariant month/day/year, 12-hour AM/PM format.
        Line(preparedAt.ToLocalTime().ToString("MM/dd/yyyy h:mm tt",
            System.Globalization.CultureInfo.InvariantCulture));
        Line("ORDER: " + reference);
        if (sale.Header.Restaurant is { } restaurant)
        {
            Line("TABLE: " + restaurant.TableName);
            Line("CHECK: " + restaurant.CheckName);
        }
        if (sale.Header.KioskDailyNumber is { } pickupNumber)
            Line("PICKUP NUMBER: " + pickupNumber.Display);
        // The unpaid notice appears only on kiosk orders still in the Open or Tendering status.
        if (sale.Header.KioskOrder && sale.Header.Status is "Open" or "Tendering")
            Line("UNPAID - PAY AT REGISTER");
        // Counter sales print no service caption.
        if (sale.Header.Service != SaleService.Counter) Line(SaleServices.Caption(sale.Header.Service));
        if (sale.Header.Order is { } namedOrder) Line(namedOrder.Name.ToUpperInvariant());
        if (sale.Header.LegacyOrder is { } legacyOrder) Line(legacyOrder.Name.ToUpperInvariant());
        if (sale.Header.KioskOrderName is { Length: > 0 } kioskSpokenName)
            Line("NAME: " + kioskSpokenName);
        foreach (var line in lines)
        {
            // A divider resets to the main-line style before printing 21 '=' characters.
            if (line.DividerBefore) { Style(false); Line(new string('=', 21)); }
            Style(line.Modifier);
            Line(line.Text);
            if (line.Notes.Length > 0) Line(line.Notes);
        }
        // A fallback ticket feeds 5 lines instead of 50. Ds33 and Ux104 printers take the count in
        // one command; other models get that many newline bytes.
        var feed = device.KitchenStationFallback ? (byte)5 : (byte)50;
        Line(".");
        bytes.AddRange(device.Model is ReceiptPrinterModel.Ds33 or ReceiptPrinterModel.Ux104
            ? new byte[] { 0x1B, 0x64, feed } : Enumerable.Repeat((byte)0x0A, feed));
        if (device.Cut) bytes.AddRange(ReceiptDeviceCommands.PaperCut(device));
        // The size check runs after the whole ticket, including the cut, is built.
        if (bytes.Count > 1048576)
            throw new InvalidOperationException("The kitchen ticket is too large.");
        return bytes.ToArray();

        void Style(bool modifier = false)
        {
            bytes.AddRange(device.Model is ReceiptPrinterModel.Ds33 or ReceiptPrinterModel.Ux104
                ? new byte[] { 0x1B, 0x21, modifier ? (byte)0x10 : (byte)0x30 }
                : new byte[] { 0x06, 0x09, 0x1B, 0x69, 0x00, 0x01 });
        }
        void Line(string text)
        {
            var plain = ReceiptPaper.Plain(text);
            // ASCII encoding replaces any character outside ASCII with '?'.
            bytes.AddRange(System.Text.Encoding.ASCII.GetBytes(plain + "\n"));
        }
    }
}
