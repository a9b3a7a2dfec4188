/*
 * Receipt format settings carried with a document, plus optional branding, department and tax
 * overrides. Null overrides are omitted from JSON, and ValueFeeC is omitted when zero.
 */
using System.IO;

namespace OblaRo.Core;

/// <summary>Settings that determine the exact receipt text selected by FoxPro tables and pdSetUp.</summary>
public sealed record ReceiptFormatProfile(
    int TicketType = 0,
    int LeftMargin = 0,
    int PrinterModel = 0,
    string TaxName1 = "TAX 1",
    string TaxName2 = "TAX 2",
    string TaxName3 = "TAX 3",
    string TaxName4 = "TAX 4",
    string TaxName5 = "TAX 5",
    int Cashier = 0,
    string CashierName = "")
{
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public ReceiptBranding? Branding { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<int, string>? Departments { get; init; }

    public bool PrintDepartments { get; init; }

    public string CustomTender { get; init; } = "";

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public TaxRates? Taxes { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public decimal ValueFeeC { get; init; }

    public void Validate()
    {
        // TicketType and PrinterModel accept 0 to 2 and LeftMargin accepts 0 to 32. The receipt
        // builder uses LeftMargin directly as a count of spaces, so this bound caps the indent.
        if (TicketType is < 0 or > 2 || LeftMargin is < 0 or > 32 || PrinterModel is < 0 or > 2)
        {
            throw new InvalidDataException("Review SETUP.TYPETICKET/MLEFT and STATION.PRINTER for the receipt format.");
        }
    }
}
