/*
 * Turns a held, unpaid sale into a recall ticket. Validate checks the hold record against the
 * saved sale, Format renders the text slip, and Paper wraps that text for a receipt device, adds
 * the reference as a scannable code and then cuts.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace OblaRo.Core;

public sealed record SuspendedSaleTicket(SuspendedSale Hold, SaleSnapshot Sale)
{
    /// <summary>
    /// Throws InvalidDataException on any mismatch. The reference must already be in the form
    /// RecallReference returns and be exactly 12 characters.
    /// </summary>
    public void Validate()
    {
        SuspendedSaleRules.RequireUnpaid(Sale);
        var totals = Pos01Calculator.UnpaidTotals(Sale.Lines);
        // Only lines with Borrador 0 count, so three lines with one nonzero Borrador need
        // ItemCount 2.
        if (Hold.Id == Guid.Empty
            || SuspendedSaleRules.RecallReference(Hold.Reference) != Hold.Reference
            || Hold.Reference.Length != 12
            || Hold.Station != Sale.Header.Station
            || Hold.Cashier != Sale.Header.Cashier
            || Hold.ItemCount != Sale.Lines.Count(x => x.Borrador == 0)
            || Hold.Total != totals.Total)
            throw new InvalidDataException("The suspended ticket does not match its saved items.");
    }
    /// <summary>
    /// Validates before rendering, and prints amounts with two invariant decimals, so 12.5 becomes
    /// 12.50.
    /// </summary>
    public string Format()
    {
        static string Money(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);
        Validate();
        var totals = Pos01Calculator.UnpaidTotals(Sale.Lines);
        var builder = new StringBuilder("SUSPEND / RECALL SALE\nUNPAID · NOT A PAYMENT RECEIPT\n\n");
        builder.AppendLine("Reference: "+Hold.Reference).AppendLine("Name: "+Hold.Name);
        if (Sale.Header.Service != SaleService.Counter) builder.AppendLine(SaleServices.Caption(Sale.Header.Service));
        // Station and cashier are zero-padded, so 3 and 7 print as 03 and 007.
        builder.AppendLine("Station: "+Hold.Station.ToString("00",CultureInfo.InvariantCulture)
            +"  Cashier: "+Hold.Cashier.ToString("000",CultureInfo.InvariantCulture))
            .AppendLine(Hold.SavedAt.ToLocalTime().ToString("MM/dd/yyyy h:mm tt",CultureInfo.InvariantCulture))
            .AppendLine(new string('-',42))
            .AppendLine("Items: "+Hold.ItemCount.ToString(CultureInfo.InvariantCulture))
            .AppendLine("Subtotal: "+Money(totals.Subtotal))
            .AppendLine("Tax: "+Money(totals.Tax))
            .AppendLine("Discount: "+Money(totals.Discount))
            .AppendLine("Total: "+Money(totals.Total))
            .AppendLine()
            .AppendLine("_________________________")
            .AppendLine("Signature")
            .AppendLine()
            .AppendLine("Scan or enter the reference to recall.");
        return builder.ToString();
    }
    public byte[] Paper(ReceiptBranding brand,ReceiptDevice device,byte[]? logo=null)
    {
        Validate();
        // Cut is turned off here so the paper is not cut before the reference code; the cut comes
        // last, using the caller's device.
        var output=ReceiptPaper.Build(Format(),brand,device with{Cut=false},41,logo).ToList();
        output.AddRange([0x1D,0x68,60,0x1D,0x77,2,0x1D,0x6B,0x02]);
        output.AddRange(System.Text.Encoding.ASCII.GetBytes(Hold.Reference));
        // A zero byte ends the coded reference, and the reference is then printed as plain text.
        output.Add(0);
        output.AddRange(System.Text.Encoding.ASCII.GetBytes("\n"+Hold.Reference+"\n\n\n"));
        output.AddRange(ReceiptDeviceCommands.PaperCut(device));
        return output.ToArray();
    }
}
