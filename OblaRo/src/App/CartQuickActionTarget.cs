namespace OblaRo.App;

using OblaRo.Core;

/// <summary>
/// Captures every data input consumed by the cart's key-based quick actions.
/// All fields are immutable, so a press never observes a partially updated target.
/// </summary>
internal sealed record CartQuickActionTarget(Guid SaleId, long Revision, int Number, Guid LineId)
{
    /// <summary>
    /// Returns null unless the snapshot still has the captured sale id and revision, the selection
    /// equals Number, and the line id is set; visible shortcuts also block it.
    /// </summary>
    internal DetailLine? Resolve(SaleSnapshot sale, int? selected, bool shortcutsVisible)
        => shortcutsVisible || sale is null || SaleId != sale.Header.SaleId || Revision != sale.Header.Revision || selected != Number || LineId == Guid.Empty
            ? null
            : sale.Lines.FirstOrDefault(line => line.Noline == Number && line.LineId == LineId && line.Borrador == 0);
}
