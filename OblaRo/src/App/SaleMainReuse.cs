using OblaRo.Core;

namespace OblaRo.App;

/// <summary>
/// Decides whether a Sale main model may redraw its existing products and lane.
/// The caller supplies in-memory revision snapshots only; this type does no state I/O.
/// </summary>
internal static class SaleMainReuse
{
    internal static string? RefreshReason(
        bool requested,
        CommercialRegister? previous,
        CommercialRegister current,
        bool sameSale,
        bool mounted)
    {
        // A false request is reported as a refresh, so the caller redraws.
        if (!requested) return "refresh requested";
        if (previous is null || previous.State != CommercialRegisterState.Open)
            return "register cache unavailable";
        if (current.State != CommercialRegisterState.Open || previous.Number != current.Number)
            return "register changed";
        // An equal revision still allows reuse; only a lower one forces a refresh.
        if (current.Revision < previous.Revision) return "register revision moved backwards";
        if (!sameSale) return "sale settings changed";
        // Null means the existing products and lane can be redrawn in place.
        return mounted ? null : "mounted controls unavailable";
    }
}
