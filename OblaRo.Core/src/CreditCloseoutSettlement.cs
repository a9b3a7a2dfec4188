/*
 * Freezes the per-rate credit deposit summaries for a register close and rechecks them later. The
 * totals are sums over the rates and are left out of JSON, so only Version and Rates are stored.
 */
using System.Text.Json.Serialization;

namespace OblaRo.Core;

/// <summary>The dual-pricing credit deposit frozen for a register close.</summary>
public sealed record CreditCloseoutSettlement(
    int Version,
    IReadOnlyList<CreditDepositSummary> Rates)
{
    [JsonIgnore]
    public decimal Collected => Rates.Sum(x => x.Collected);

    [JsonIgnore]
    public decimal Refunded => Rates.Sum(x => x.Refunded);

    [JsonIgnore]
    public decimal ProcessingFees => Rates.Sum(x => x.ProcessingFees);

    [JsonIgnore]
    public decimal NetDeposit => Rates.Sum(x => x.NetDeposit);

    public static CreditCloseoutSettlement? Freeze(CommercialRegisterReport report)
    {
        var rates = DualPricing.Deposits(report.Journal.Sales);
        // Returns null when the journal produces no deposit rates.
        return rates.Count == 0 ? null : new CreditCloseoutSettlement(1, rates);
    }

    public void Validate(CommercialRegisterReport report)
    {
        // Validate recomputes the deposits from the journal and requires equal elements in the
        // same order.
        if (Version != 1 || Rates is null || Rates.Count == 0 ||
            !Rates.SequenceEqual(DualPricing.Deposits(report.Journal.Sales)))
            throw new SaleConflictException("The saved credit settlement does not match this register close.");
    }
}
