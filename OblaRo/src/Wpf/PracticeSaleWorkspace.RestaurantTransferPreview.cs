/*
 * Builds and applies transfers of restaurant items out of the current cart session onto a table's
 * existing check or a new check at that table. BuildRestaurantTransferPreviewAsync resolves the
 * destination check and the guest numbers available there. It also records the current sale id,
 * revision and order in the returned preview. The three Apply methods take that preview, run
 * ValidateRestaurantTransfer on it first, and then move the whole Quick Sale, one guest's lines or
 * a single line.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed partial class PracticeSaleWorkspace
{
    /// <summary>
    /// Resolves which check at the table receives the items and which guest numbers the caller may
    /// offer, without changing the session.
    /// </summary>
    private async Task<RestaurantTransferPreview> BuildRestaurantTransferPreviewAsync(
        CartSession session, RestaurantTable table, bool newCheck, NamedOrderLink? target)
    {
        RestaurantRules.RequireSplittable(session.Current);
        await RequireRestaurantDestinationTable(session, table);
        // A request names an existing check or asks for a new one, never both.
        if (newCheck && target != null)
            throw new ArgumentException("Choose an existing check or a new check.");
        var checks = (await session.ListRestaurantChecksAsync()).Where(x => x.Restaurant.TableId == table.Id).ToArray();
        // A target no longer listed among this table's checks means the table changed since it was
        // chosen, so the caller must choose again.
        if (target != null && !checks.Any(x => x.Order == target))
            throw new SaleConflictException("This check changed. Choose it again.");
        // With no choice made, a table holding one check uses that check and an empty table yields
        // a null target, which later means a new check. Two or more checks are ambiguous.
        if (target == null && !newCheck)
        {
            if (checks.Length > 1)
                throw new SaleConflictException("Choose a check at this table before continuing.");
            target = checks.SingleOrDefault()?.Order;
        }
        var destination = target == null ? null : await session.ReadOrderAsync(target);
        if (destination != null)
            RestaurantRules.RequireCompatible(session.Current, destination);
        // Guest 0 is always offered, even for a new check with no lines.
        var guests = (destination?.Lines.Select(x => x.RestaurantGuest) ?? [])
            .Append(0)
            .Distinct()
            .Order()
            .ToArray();
        // The lowest unused number from 1 to 99 becomes the next new guest. For guests {0, 1, 3}
        // this gives 2. If 1 to 99 are all taken, FirstOrDefault returns 0.
        var nextGuest = Enumerable.Range(1, 99).FirstOrDefault(x => !guests.Contains(x));
        return new(
            table,
            target,
            guests,
            nextGuest,
            session.Current.Header.SaleId,
            session.Current.Header.Revision,
            session.Current.Header.Order);
    }

    /// <summary>
    /// Moves every item of a practice Quick Sale onto the previewed check, or onto a new check at
    /// the previewed table, under one chosen guest number.
    /// </summary>
    internal async Task ApplyRestaurantTransferToOrderAsync(
        CartSession session, RestaurantTransferPreview preview, int guest)
    {
        await ValidateRestaurantTransfer(session, preview);
        var tables = await session.ListRestaurantTablesAsync();
        // A table named "Quick Sale" (trimmed, any case) is refused as a destination.
        if (!IsPracticeQuickSale(session.Current, tables)
            || string.Equals(preview.Table.Name.Trim(), "Quick Sale", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Choose a restaurant table for this Quick Sale.");
        if (session.Current.Lines.Count == 0 && session.Current.Header.Order == null)
            throw new InvalidOperationException("This empty Quick Sale has no items to add. Open the table instead.");
        var destination = preview.Target == null ? null : await session.ReadOrderAsync(preview.Target);
        if (destination != null)
            RestaurantRules.RequireCompatible(session.Current, destination);
        // Recomputed from the destination as read now, since its guests may have changed after the
        // preview was built.
        var guests = (destination?.Lines.Select(x => x.RestaurantGuest) ?? [])
            .Append(0)
            .Distinct()
            .ToArray();
        var nextGuest = Enumerable.Range(1, 99).FirstOrDefault(x => !guests.Contains(x));
        // Accepts an existing guest or exactly the next free one. With guests {0, 1, 3}, guest 3
        // and guest 2 pass and guest 4 fails. When nextGuest is 0, only existing guests pass.
        if (guest < 0 || guest > 99
            || (!guests.Contains(guest) && (nextGuest == 0 || guest != nextGuest)))
            throw new SaleConflictException("Choose an existing Guest or the next new Guest.");
        // A selection with all fields null takes every item. NewTable is set only when there is no
        // target check.
        await session.TransferRestaurantItemsAsync(
            new RestaurantSplitSelection(Check: null, LineId: null, Guest: null),
            new RestaurantSplitDestination(
                Current: false,
                Check: preview.Target,
                NewTable: preview.Target == null ? preview.Table : null,
                Guest: guest));
    }

    /// <summary>
    /// Moves all live lines of one guest number from a saved restaurant check to the previewed
    /// destination.
    /// </summary>
    internal async Task ApplyRestaurantGuestMoveToOrderAsync(
        CartSession session, RestaurantTransferPreview preview, int guest)
    {
        await ValidateRestaurantTransfer(session, preview);
        var current = session.Current;
        if (current.Header.Order == null)
            throw new InvalidOperationException("Use Hold to save this check before transferring it.");
        var source = current.Header.Restaurant
            ?? throw new InvalidOperationException("Open a saved restaurant check first.");
        // Only lines with Borrador equal to 0 and not removed by an edit count as products to
        // move.
        if (guest < 0 || guest > 99 || !current.Lines
            .Any(x => x.RestaurantGuest == guest && x.Borrador == 0 && !x.ModifierRemovedByEdit))
            throw new InvalidOperationException("Choose a Host or Guest with products to transfer.");
        // Choosing the source check's own table does nothing and raises no error.
        if (source.TableId == preview.Table.Id) return;
        await session.TransferRestaurantItemsAsync(
            new RestaurantSplitSelection(Check: null, LineId: null, Guest: guest),
            new RestaurantSplitDestination(
                Current: false,
                Check: preview.Target,
                NewTable: preview.Target == null ? preview.Table : null));
    }

    /// <summary>
    /// Moves one line to the previewed table or check. It returns null when nothing moves,
    /// otherwise the result of MoveRestaurantLineAsync.
    /// </summary>
    internal async Task<NamedOrderSummary?> ApplyRestaurantLineMoveToOrderAsync(
        CartSession session, RestaurantTransferPreview preview, Guid lineId)
    {
        await ValidateRestaurantTransfer(session, preview);
        var line = session.Current.Lines.SingleOrDefault(x => x.LineId == lineId && x.Borrador == 0 && !x.ModifierRemovedByEdit)
            ?? throw new SaleConflictException("This item changed. Select it again.");
        // A line with a ModifierParentId is a modifier and cannot be moved apart from its parent
        // line.
        if (line.ModifierParentId != Guid.Empty)
            throw new InvalidOperationException("Move the product handle with all its modifiers.");
        if (session.Current.Header.Restaurant?.TableId == preview.Table.Id) return null;
        return await session.MoveRestaurantLineAsync(lineId, preview.Table, preview.Target);
    }
}
