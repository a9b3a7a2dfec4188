/*
 * Immutable records carrying a prepared product entry for one sale revision, and an age check with
 * optional manager authorization time.
 */
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed record PreparedProductEntry(Guid SaleId, long Revision, PosProduct Product,
    string LookupCode, DetailLine Line, bool Combine, PosModifierCatalog Modifiers,
    IReadOnlyList<string> Choices, PosSplitOffer ConfiguredOffer, PosSplitOffer SplitOffer,
    int SplitUnits, ZeroPriceChoice ZeroPrice, bool AgeApproved)
{
    /// <summary>
    /// Not a constructor parameter, so it stays null unless set in an initializer.
    /// </summary>
    public IReadOnlyDictionary<string, int> ModifierExtraCounts { get; init; }

    public IReadOnlyDictionary<string, decimal> ModifierExtraPrices { get; init; }
}

internal sealed record AgeApproval(
    int Age,
    DateTimeOffset? ManagerAuthorizedAt = null);
