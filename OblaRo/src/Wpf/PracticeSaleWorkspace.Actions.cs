/*
 * Validates cart edits in the practice sale workspace and hands them to the CartSession: receipt
 * returns, price and description changes, modifier setup and tender confirmation. Each method
 * first calls RequireEditable, and then checks that its target still matches the current sale,
 * workspace or catalog before delegating. Several checks run again after awaited work, because the
 * sale can change while the method waits. Stale state raises SaleConflictException with a reopen
 * or reload hint, and requests that are not allowed raise InvalidOperationException or
 * ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Core;

namespace OblaRo.Wpf;

sealed partial class PracticeSaleWorkspace
{
    /// <summary>
    /// Builds refunds for the selected receipt rows only after the view, the workspace identity and
    /// the source all match what the dialog was opened against.
    /// </summary>
    async Task AddReceiptReturnAsync(CartSession session, PracticeReceiptReturnView view, IReadOnlyList<int> selectedRows)
    {
        RequireUnchangedSale(view.SaleId, view.Revision);
        RequireEditable();
        if (view.WorkspaceIdentity != _original.Identity)
        {
            throw new SaleConflictException("The practice workspace changed. Reopen Return Items.");
        }
        await _original.Source.EnsureUnchangedAsync();
        var rows = selectedRows.ToArray();
        // An empty selection or a repeated row id is rejected. For example, [3, 3] has two entries
        // but only one distinct value.
        if (rows.Length == 0 || rows.Distinct().Count() != rows.Length)
        {
            throw new ArgumentException("Select receipt items once each.");
        }
        // A row id missing from the receipt is treated as a stale selection, not as bad input.
        var lines = rows.Select(id =>
            view.Receipt.Lines.SingleOrDefault(x => x.Row == id)
            ?? throw new SaleConflictException("The receipt selection changed. Reopen Return Items."))
            .ToArray();
        // The usage store is read on a worker thread. ReturnedRows then gives the rows that
        // earlier returns already consumed, so the same receipt line cannot be refunded twice.
        var usage = await Task.Run(() => _store.ReadReceiptReturnUsage(view.Receipt.Reference));
        var returned = ReceiptReturnTracking.ReturnedRows(view.Receipt, usage);
        if (lines.Any(x => returned.Contains(x.Row)))
        {
            throw new SaleConflictException("A selected receipt item was already returned. Reload the invoice.");
        }
        // The 20-second token bounds only the catalog lookup. The check at the end rejects a
        // lookup that finished after the token fired.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var products = await _original.Catalog.FindReturnProductsAsync(
            lines.Select(x => x.ProductId).ToArray(), timeout.Token);
        var refunds = new List<(ReceiptSaleLine Line, PosProduct Product)>();
        foreach (var line in lines)
        {
            if (!products.TryGetValue(line.ProductId, out var product))
            {
                throw new InvalidOperationException(
                    $"{line.Description} is no longer in the product catalog. Deselect it or try again after restoring the item.");
            }
            refunds.Add((line, product));
        }
        // The catalog lookup was awaited, so the source and the sale revision are checked again
        // right before the session is changed.
        timeout.Token.ThrowIfCancellationRequested();
        await _original.Source.EnsureUnchangedAsync();
        RequireUnchangedSale(view.SaleId, view.Revision);
        await session.AddReceiptReturnAsync(view.Receipt.Reference, refunds, view.Receipt);
    }

    async Task ChangePriceAsync(CartSession session, Guid lineId, decimal amount)
    {
        RequireEditable();
        var line = session.Current.Lines.Single(x => x.LineId == lineId);
        // && binds tighter than ||, so a line fails if it is drafted (Borrador not 0), or if it is
        // neither a department coupon nor a cash movement.
        if (line.Borrador != 0 || !line.DepartmentCoupon && !DepartmentCash.IsMovement(line))
        {
            throw new InvalidOperationException("Select an active department coupon or cash movement.");
        }
        await RequireRestaurantLineNotSentAsync(session.Current, lineId);
        // Authorization can wait on the user, so the line's sent state is checked again
        // afterwards.
        await Authorize(PosOperation.Price);
        await RequireRestaurantLineNotSentAsync(session.Current, lineId);
        await session.ChangePriceAsync(lineId, amount);
    }

    async Task ChangeDescriptionAsync(
        CartSession session,
        PosProduct product,
        Guid lineId,
        string value)
    {
        RequireEditable();
        // Only a product flagged Rename may be renamed, and only on a line that holds that same
        // product id.
        if (!product.Rename || session.Current.Lines.Single(x => x.LineId == lineId).Id != product.Id)
        {
            throw new InvalidOperationException("This item does not request an automatic description.");
        }
        await RequireRestaurantLineNotSentAsync(session.Current, lineId);
        await session.ChangeDescriptionAsync(lineId, value);
    }

    async Task SetModifiersAsync(
        CartSession session,
        Guid rootId,
        PosModifierCatalog catalog,
        decimal quantity,
        IReadOnlyDictionary<string, int>? extraCounts,
        IReadOnlyDictionary<string, decimal>? quotedPrices,
        IReadOnlyList<string> choices,
        long revision)
    {
        RequireEditable();
        var line = session.Current.Lines.SingleOrDefault(x => x.LineId == rootId);
        // A modifier child line cannot be the root. Only its root line, or a new line not yet in
        // the cart, can be configured.
        if (line is not null && line.ModifierParentId != Guid.Empty)
        {
            throw new InvalidOperationException("Modifier parts cannot be edited separately.");
        }
        IReadOnlyDictionary<string, decimal>? prices = quotedPrices;
        // A new line has no stored revision to compare, so the caller's catalog is checked against
        // the current one for the product instead.
        if (line is null)
        {
            // The catalogs are compared through their JSON forms, so any field difference counts
            // as a price change.
            if (System.Text.Json.JsonSerializer.Serialize(await Task.Run(() =>
                    _original!.Catalog.LoadModifiersAsync(catalog.ProductId, CancellationToken.None))) !=
                System.Text.Json.JsonSerializer.Serialize(catalog))
            {
                throw new SaleConflictException("Modifier prices changed. Edit again.");
            }
        }
        else
        {
            if (revision != session.Current.Header.Revision)
            {
                throw new SaleConflictException("Modifier prices changed. Edit again.");
            }
            // Lists child lines that are not drafted, are not extra rows and have no option key.
            // Repricing waits until every part has an option.
            var missing = session.Current.Lines.Where(x =>
                x.Borrador == 0 && x.ModifierRootId == rootId && x.LineId != rootId &&
                !KioskModifierExtras.IsExtraRow(x) && string.IsNullOrWhiteSpace(x.ModifierOptionKey))
                .Select(x => x.Descrip)
                .ToArray();
            if (missing.Length != 0)
            {
                throw new InvalidOperationException(
                    "This item needs full modifier setup before it can be repriced: " +
                    string.Join(", ", missing));
            }
            // Counts above one are priced again from the catalog; otherwise the prices quoted at
            // selection are used, and both must agree.
            if (extraCounts is not null)
            {
                // With counts {cheese: 2}, the unit prices are reloaded from the catalog. With
                // {cheese: 1}, the quoted prices are used. RequireQuotedPrices then checks the
                // counts, the quotes and the chosen prices together.
                prices = extraCounts.Any(item => item.Value > 1)
                    ? await Task.Run(() => _original!.Catalog.LoadModifierExtraUnitPricesAsync(
                        catalog, CancellationToken.None))
                    : quotedPrices ?? new Dictionary<string, decimal>();
                ModifierExtraRequests.RequireQuotedPrices(extraCounts, quotedPrices, prices);
            }
        }
        await session.UpdateConfiguredProductWithExtrasAsync(
            rootId,
            catalog,
            choices,
            revision,
            quantity,
            extraCounts,
            prices);
    }

    /// <summary>
    /// The cash flag picks which balance the session confirms, and the operation id is passed on to
    /// it unchanged.
    /// </summary>
    async Task ConfirmTenderAsync(
        CartSession session,
        Guid saleId,
        long revision,
        bool cash,
        Guid operation)
    {
        RequireEditable();
        RequireUnchangedSale(saleId, revision);
        if (cash)
        {
            await session.ConfirmBalancedCashMovementsAsync(operation);
        }
        else
        {
            await session.ConfirmDepartmentCouponBalanceAsync(operation);
        }
    }
}
