/*
 * Edits and voids lines of a cart session, and builds Cash or Check account payment drafts. Both
 * line-editing methods first call RequireEditable, then await catalog, restaurant or authorization
 * checks. Each repeats its restaurant check right before changing the session, because the sale
 * can change during those awaits. Account drafts are prepared while holding _gate. TryRootLine
 * resolves a line to its editable root only when Ready is set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Sync;
using OblaRo.Storage;

namespace OblaRo.Wpf;

internal sealed partial class PracticeSaleWorkspace
{
        public async Task UpdateConfiguredProductAsync(CartSession session, Guid rootId, PosModifierCatalog catalog, IReadOnlyList<string> choices,
            IReadOnlyDictionary<string, int>? extraCounts, IReadOnlyDictionary<string, decimal>? quotedPrices, decimal quantity, long revision)
        {
            RequireEditable();
            await RequireRestaurantLineNotSentAsync(session.Current, rootId);
            var original = _original!;
            // One 15-second token is shared by every catalog call below, so together they must
            // finish within that window.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            if (!await Task.Run(() => original.Catalog.IsProductAvailableAsync(catalog.ProductId, timeout.Token))) throw new InvalidOperationException("This product is no longer available.");
            var root = session.Current.Lines.Single(line => line.LineId == rootId);
            // The root quantity is compared as a magnitude. A root with Cant of -2 and a requested
            // quantity of 2 skips the Quantity authorization.
            if (quantity != Math.Abs(root.Cant)) await Authorize(PosOperation.Quantity);
            if (extraCounts != null || PosModifierExtras.HasExtrasForRoot(session.Current, rootId))
            {
                var fresh = await Task.Run(() => original.Catalog.LoadModifiersAsync(catalog.ProductId, timeout.Token));
                // The fresh and caller catalogs are compared by their JSON text. Any difference
                // means the caller edited a stale configuration.
                if (System.Text.Json.JsonSerializer.Serialize(fresh) != System.Text.Json.JsonSerializer.Serialize(catalog)) throw new SaleConflictException("The modifier configuration changed. Reopen this product's modifiers.");
                IReadOnlyDictionary<string, decimal> extraUnitPrices;
                // Unit prices are loaded only when some extra is counted above 1. Otherwise an
                // empty map is passed on.
                if (extraCounts?.Any(item => item.Value > 1) == true)
                    extraUnitPrices = await Task.Run(() => original.Catalog.LoadModifierExtraUnitPricesAsync(fresh, timeout.Token));
                else
                    extraUnitPrices = new Dictionary<string, decimal>();
                if (extraCounts != null)
                    ModifierExtraRequests.RequireQuotedPrices(extraCounts, quotedPrices, extraUnitPrices, ModifierExtraRequests.RetainedPrices(session.Current, rootId));
                // This repeats the earlier check because the session may have changed during the
                // awaits above.
                await RequireRestaurantLineNotSentAsync(session.Current, rootId);
                await session.UpdateConfiguredProductWithExtrasAsync(rootId, fresh, choices, revision, quantity, extraCounts, extraUnitPrices);
            }
            else
            {
                await RequireRestaurantLineNotSentAsync(session.Current, rootId);
                await session.UpdateConfiguredProductAsync(rootId, catalog, choices, revision, quantity);
            }
        }

        public async Task RemoveSelectedLineAsync(CartSession session, PreviewLine line)
        {
            RequireEditable();
            var selected = session.Current.Lines.Single(x => x.LineId == line.Calculated.LineId);
            // Only lines with Borrador 0 and Nosaver 1 pass this check.
            if (selected.Borrador != 0 || selected.Nosaver != 1) throw new InvalidOperationException("This line cannot be voided.");
            // Any EBT Food amount covering this line blocks the void.
            if (EbtFoodPayments.Covered(session.Current, selected.LineId) > 0) throw new InvalidOperationException("Reverse the EBT Food payment before voiding this item.");
            await RequireRestaurantVoidNotSentAsync(session.Current, selected.LineId);
            await Authorize(PosOperation.Void);
            // Authorization awaits, so the restaurant check is repeated after it.
            await RequireRestaurantVoidNotSentAsync(session.Current, selected.LineId);
            await session.VoidAsync(selected.LineId);
        }

        async Task<AccountPaymentDraft> PrepareCashAccountPaymentAsync(
            AccountPaymentRequest request, AccountPaymentDraft? draft,
            TenderKind kind, decimal amount)
        {
            // The gate is released in finally, so a throw from any step below still frees it.
            await _gate.WaitAsync();
            try
            {
                await RequireRegister();
                if (!(kind == TenderKind.Cash || kind == TenderKind.Check))
                    throw new InvalidOperationException("Choose Cash or Check for this account payment.");
                if (draft is null)
                {
                    // With no existing draft, the store starts one from the request.
                    draft = await Task.Run(() => _store!.BeginAccountDraft(request));
                }
                // Both the old and the new draft are handed to the store. Only the received total
                // for the chosen tender grows: with CashReceived 20 and a Cash amount of 5, it
                // becomes 25 while CheckReceived stays unchanged.
                var previous = draft;
                var next = draft with
                {
                    Request = kind == TenderKind.Cash
                        ? draft.Request with { CashReceived = draft.Request.CashReceived + amount }
                        : draft.Request with { CheckReceived = draft.Request.CheckReceived + amount }
                };
                return await Task.Run(() => _store!.SaveAccountDraft(previous, next));
            }
            finally { _gate.Release(); }
        }

    public bool TryRootLine(Guid lineId, out DetailLine? root)
    {
        root = null;
        // When Ready is false, Guid.Empty is used and the method returns false with root left
        // null.
        var rootId = Ready ? PosModifierEditing.EditableRoot(Current, lineId) : Guid.Empty;
        if (rootId == Guid.Empty) return false;
        // Single throws unless exactly one line carries the root id.
        root = Current.Lines.Single(line => line.LineId == rootId);
        return true;
    }
}
