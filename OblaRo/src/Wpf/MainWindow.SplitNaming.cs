/*
 * Three async flows on the main window name a restaurant split check, transfer a guest or Quick
 * Sale items to a table, and switch between sale and return mode. Each flow captures the session,
 * and where relevant the split generation or the sale id and revision, before it awaits. It checks
 * them again after each await, so a closing window, a swapped session or a left mode silently ends
 * the flow. Cart writes carry the revision read earlier, and stale selections raise
 * SaleConflictException with a prompt to reselect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using OblaRo.Core;

namespace OblaRo.Wpf;

sealed partial class MainWindow : Window
{
    /// <summary>
    /// Renames the saved check when one is given, or binds the table under the new name, then
    /// refreshes and rebinds the split view.
    /// </summary>
    async Task NameRestaurantSplitCheck(OriginalPosSession original, int generation,
        RestaurantSplitAssignment assignment, NamedOrderLink? saved, RestaurantTable table, SaleSnapshot before)
    {
        var name = await ReadRestaurantCheckName(assignment.CheckName, "Check name", "check", false);
        // A null name means the name dialog was cancelled.
        if (name is null || SplitChanged()) return;
        if (saved is not null)
            await _cart.RenameRestaurantCheckAsync(
                _restaurantView?.Checks.FirstOrDefault(x => x.Order == saved)
                    ?? throw new SaleConflictException("The check changed. Select it again."),
                name, before.Header.SaleId, before.Header.Revision);
        else
            await _cart.BindRestaurantTableAsync(table, name, before.Header.SaleId, before.Header.Revision);
        if (SplitChanged()) return;
        await RefreshRestaurantData(false);
        if (SplitChanged()) return;
        // Advancing the generation before rebinding makes any other naming flow that still holds
        // the old generation stop at its next SplitChanged check.
        AdvanceRestaurantSplitGeneration();
        BindRestaurantSplit();

        // Fields are read on each call, so every check sees the state after the latest await.
        bool SplitChanged() => original != _original
            || generation != _restaurantSplitGeneration
            || _restaurantMode != "split";
    }
    /// <summary>
    /// A non-null sourceGuest moves that guest and its items; a null one adds the current Quick
    /// Sale to a guest the user picks.
    /// </summary>
    async Task TransferToRestaurantTable(OriginalPosSession original, RestaurantTable table,
        NamedOrderLink? chosenCheck, int? sourceGuest, SaleSnapshot source)
    {
        var workspace = await _cart.ReadRestaurantAsync();
        if (original != _original || _closing) return;
        var checks = workspace.Checks.Where(x => x.Restaurant.TableId == table.Id).ToArray();
        var target = chosenCheck;
        var newCheck = false;
        // An explicitly chosen check must still belong to this table in the just-read workspace.
        if (target is not null && !checks.Any(x => x.Order == target))
            throw new SaleConflictException("The selected check changed. Select it again.");
        // The user is asked only when the table has several checks; -1 marks "New check", offered
        // only when a guest is being moved.
        if (target is null && checks.Length > 1)
        {
            var choices = checks
                .Select((check, index) => (index, $"{check.Restaurant.CheckName} · ${Ui.Money(check.Total)}"))
                .ToList();
            if (sourceGuest.HasValue) choices.Add((-1, "New check"));
            var choice = await ChooseRestaurantTransferValue($"Choose a check at {table.Name}", choices);
            if (choice is null) return;
            newCheck = choice.Value == -1;
            if (!newCheck) target = checks[choice.Value].Order;
        }
        else target ??= checks.SingleOrDefault()?.Order;
        if (original != _original || _closing) return;
        var preview = await _cart.PrepareRestaurantTransferAsync(table, target, newCheck);
        // The preview must describe the same sale revision the caller started from, or the
        // transfer would apply to changed data.
        if (preview.SaleId != source.Header.SaleId || preview.Revision != source.Header.Revision)
            throw new SaleConflictException("The source check changed. Select the destination again.");
        // For Quick Sale this 0 is only a placeholder, replaced by the guest chosen below.
        var guest = sourceGuest.GetValueOrDefault();
        if (!sourceGuest.HasValue)
        {
            var guests = preview.Guests.Select(x => (x, RestaurantGuestLabel(x))).ToList();
            // A positive NewGuest is offered as an extra guest number, e.g. 4 gives "New Guest 4".
            if (preview.NewGuest > 0) guests.Add((preview.NewGuest, $"New Guest {preview.NewGuest}"));
            var chosen = await ChooseRestaurantTransferValue($"Add Quick Sale to {table.Name}", guests);
            if (chosen is null) return;
            guest = chosen.Value;
        }
        var action = sourceGuest.HasValue
            ? $"Move {RestaurantGuestLabel(guest)} and its items"
            : $"Add Quick Sale items to {RestaurantGuestLabel(guest)}";
        if (!await ConfirmInMain("Confirm transfer", $"{action} at table {table.Name}?", "Transfer")) return;
        if (original != _original || _closing) return;
        if (sourceGuest.HasValue) await _cart.TransferRestaurantGuestAsync(preview, guest);
        else await _cart.AddQuickSaleToGuestAsync(preview, guest);
        if (original != _original || _closing) return;
        await RefreshRestaurantData(false);
        // After a Quick Sale transfer the view switches to the receiving guest and its products.
        if (!sourceGuest.HasValue)
        {
            _restaurantGuest = guest;
            RefreshRestaurantCart();
            ShowRestaurantProducts();
        }
    }
    /// <summary>
    /// Toggles return mode: returning is true when the current sale is not already a return.
    /// </summary>
    async Task SwitchReturnMode(OriginalPosSession original, SaleSnapshot before, string? invoice, Action? closeSource)
    {
        _cart.RequireEditable();
        await _cart.RequireAuthorizationAsync(PosOperation.ReturnSale);
        RequireSameSale();
        var returning = before.Header.TransactionType != TransactionType.Return;
        NativeReturnMethod? method = null;
        if (returning)
        {
            // A known invoice skips the method chooser; a null method means the chooser was
            // cancelled.
            method = invoice is null ? await ChooseReturnMethod() : NativeReturnMethod.Invoice;
            if (method is null) return;
            RequireSameSale();
        }
        await _cart.SetReturnModeAuthorizedAsync(returning, before.Header.SaleId, before.Header.Revision);
        if (original != _original || _closing) return;
        _refundNext = false;
        _pendingQuantity = 0m;
        ClearScan();
        ClearAlaCarte();
        if (!returning)
        {
            Notice("Sale mode");
            return;
        }
        Notice("Return mode · Scan items to return");
        // Only the invoice method opens the receipt panel; other methods just scan returned items.
        if (method != NativeReturnMethod.Invoice) return;
        closeSource?.Invoke();
        var current = _cart.Current;
        // Both callbacks recheck the session, because the panel may call them long after this
        // method began.
        var panel = new ReceiptReturnPanel(
            async (reference, cancellation) =>
            {
                if (original != _original || _closing)
                    throw new SaleConflictException("The sale changed. Reopen Return Items.");
                return await _cart.ReadReturnReceiptAsync(reference, cancellation);
            },
            async (view, rows) =>
            {
                if (original != _original || _closing)
                    throw new SaleConflictException("The sale changed. Reopen Return Items.");
                await _cart.AddReceiptReturnAsync(view, rows);
            });
        if (!string.IsNullOrWhiteSpace(invoice)) panel.StartWithInvoice(invoice);
        // The height is clamped to 320–840: ActualHeight 1000 gives 905, capped to 840, and 300
        // gives 205, raised to 320.
        panel.Height = Math.Max(320, Math.Min(840, ActualHeight - 95));
        SizeChanged += ResizeReturnPanel;
        // Finished needs close before ShowEmbeddedCard returns it, so a no-op is captured first
        // and replaced.
        Action close = () => { };
        panel.Finished += () =>
        {
            SizeChanged -= ResizeReturnPanel;
            close();
        };
        close = ShowEmbeddedCard(panel, 1160, () => panel.HostClosed());
        var accepted = await panel.Answer;
        if (original != _original || _closing) return;
        if (!accepted)
        {
            // The current snapshot is read after return mode was set, so cancelling uses that
            // newer revision.
            await _cart.CancelReceiptReturnAsync(current.Header.SaleId, current.Header.Revision);
            Notice("Sale mode");
            return;
        }
        _cartGrid.SelectedItem = _cart.Lines.LastOrDefault();
        if (_cartGrid.SelectedItem is { } selected) _cartGrid.ScrollIntoView(selected);
        Notice($"Return items loaded from receipt {panel.AcceptedReference}");

        void ResizeReturnPanel(object sender, SizeChangedEventArgs e) =>
            panel.Height = Math.Max(320, Math.Min(840, ActualHeight - 95));

        // Throws unless the same ready sale is open at the same revision and the window is not
        // closing.
        void RequireSameSale()
        {
            if (_closing || original != _original || !_cart.Ready
                || _cart.Current.Header.SaleId != before.Header.SaleId
                || _cart.Current.Header.Revision != before.Header.Revision)
                throw new SaleConflictException("The sale changed. Open Sale / Return again.");
        }
    }
}

/// <summary>The check a restaurant split is building, by the name it is offered under.</summary>
internal sealed record RestaurantSplitAssignment(string CheckName);
