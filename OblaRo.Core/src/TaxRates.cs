namespace OblaRo.Core;

/// <summary>Station tax rates.</summary>
public sealed record TaxRates(
    decimal Rate1,
    decimal Rate2,
    decimal Rate3,
    decimal Rate4,
    decimal Rate5);
