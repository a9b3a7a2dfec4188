/*
 * Decides whether a line, or all of a guest's lines, may still be edited or moved. A line is
 * locked once its modifier root, or any line under that root, has been sent to the kitchen.
 */
using OblaRo.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Wpf;

// Sent kitchen lines lock the whole added modifier root.
internal static class RestaurantKitchenLocks
{
    internal static bool IsSent(SaleSnapshot sale, DetailLine line,
        IReadOnlySet<Guid> sentLineIds)
    {
        // An empty ModifierRootId marks a root line, so the line's own id is used as the root.
        var root = line.ModifierRootId == Guid.Empty ? line.LineId : line.ModifierRootId;
        return sale.Lines.Any(x => (x.LineId == root || x.ModifierRootId == root) &&
            sentLineIds.Contains(x.LineId));
    }

    // Fail closed while kitchen history is unknown or a root is already sent.
    internal static bool CanEdit(SaleSnapshot sale, DetailLine line,
        bool historyReady, IReadOnlySet<Guid> sentLineIds) =>
        historyReady && line.Borrador == 0 && !line.ModifierRemovedByEdit &&
        !IsSent(sale, line, sentLineIds);

    internal static bool CanMoveGuest(SaleSnapshot sale, int guest, bool historyReady,
        IReadOnlySet<Guid> sentLineIds)
    {
        if (!historyReady) return false;
        // Borrador lines and lines removed by edit are ignored; a guest with no remaining active
        // lines cannot be moved.
        var active = sale.Lines.Where(x => x.RestaurantGuest == guest &&
            x.Borrador == 0 && !x.ModifierRemovedByEdit).ToArray();
        return active.Length != 0 && active.All(x => !IsSent(sale, x, sentLineIds));
    }
}
