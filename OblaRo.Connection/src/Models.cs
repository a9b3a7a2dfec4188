using OblaRo.Core;

namespace OblaRo.Connection;

public sealed class NamedOrderConnectionException(string message) : IOException(message);

public sealed record CatalogItemSummary(
    int Id,
    string Barcode,
    string Description,
    decimal Price,
    int Department,
    int Section,
    decimal? OnHand = null,
    string Reference = "",
    decimal? CaseCost = null,
    decimal? Markup = null,
    decimal? UnitCost = null);

public sealed record CatalogItemChoice(
    int Id,
    string Name,
    IReadOnlyDictionary<string, string>? Defaults = null,
    decimal Markup = 0);

/// <summary>Live catalog picker lookup tables.</summary>
public sealed record CatalogItemContext(
    IReadOnlyDictionary<string, string> Names,
    decimal SectionMarkup);

/// <summary>
/// HasMore tells the caller whether another page follows Items.
/// </summary>
public sealed record CatalogItemSearchPage(
    IReadOnlyList<CatalogItemSummary> Items,
    bool HasMore);

/// <summary>Live BackOffice eWIC setup and tender eligibility.</summary>
public sealed record EwicConfiguration(
    bool Enabled,
    bool Hidden,
    int Interface,
    bool DirectSale,
    IReadOnlyList<EwicProgram> Programs)
{
    /// <summary>Requires eWIC to be enabled and visible, to use the PINPAD
    /// Payment interface, and to have at least one enabled APL program.</summary>
    public void RequireTerminal()
    {
        // Hidden blocks eWIC even when Enabled is true, so both flags are checked before the
        // interface.
        if (!Enabled || Hidden)
            throw new InvalidOperationException("eWIC is disabled or hidden in Setup.");
        // Interface 3 is the value this check treats as the PINPAD Payment interface; any other
        // interface value is rejected even when eWIC is enabled.
        if (Interface != 3)
            throw new InvalidOperationException("eWIC requires payment interface PINPAD Payment.");
        // An empty Programs list fails here the same as a list with only disabled programs.
        if (!Programs.Any(p => p.Enabled))
            throw new InvalidOperationException("Configure an enabled eWIC APL Setup with its BINs and Vendor ID in BackOffice.");
    }
}
