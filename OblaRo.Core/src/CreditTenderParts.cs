/*
 * Splits a credit tender into its base, the dual-pricing difference, each part's tax and an
 * optional tip. A zero tip is omitted when writing, and Total is derived rather than stored.
 */
using System.Text.Json.Serialization;

namespace OblaRo.Core;

/// <summary>The sale, dual-pricing difference, and credit-only tax deconstruction.</summary>
public sealed record CreditTenderParts(
    decimal Base,
    decimal BaseTax,
    decimal Difference,
    decimal DifferenceTax)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public decimal Tip { get; init; }

    [JsonIgnore]
    public decimal Total => Base + BaseTax + Difference + DifferenceTax + Tip;
}
