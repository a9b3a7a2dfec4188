using System.Threading;
using System.Windows.Threading;
using OblaRo.Core;
using OblaRo.Kitchen;
using OblaRo.Storage;

namespace OblaRo.Wpf;

internal sealed partial class PracticeSaleWorkspace
{
    void ScheduleEwicRecoveryResponseOutput(Guid saleId, Func<Task<string>> output) =>
        _ = Workspace.Dispatcher.BeginInvoke(DispatcherPriority.Background, async () =>
        {
            try
            {
                await output().ConfigureAwait(false);
            }
            catch (Exception error)
            {
                // A failed output is only recorded against the sale; the eWIC operation itself is
                // left as it was.
                RecordSaleFailure("eWIC.review-response-output", error,
                    "Original eWIC operation retained; review response output confirmation unavailable.", saleId);
            }
        });

    void ScheduleJalreraResponseOutput(Guid saleId, Func<Task<string>> output) =>
        _ = Workspace.Dispatcher.BeginInvoke(DispatcherPriority.Background, async () =>
        {
            try
            {
                await output().ConfigureAwait(false);
            }
            //  Printing must never mark the Jalrera response unconfirmed or detach the customer receipt
            catch (Exception error)
            {
                // The saved response is kept, so a print failure only leaves output confirmation
                // unknown.
                RecordSaleFailure("payment.response-output", error,
                    "Saved response retained; output confirmation unavailable.", saleId);
            }
        });

    internal async Task SaveGratuityAsync(int mask)
    {
        RequireRestaurant();
        await Authorize(PosOperation.SuspendRecall);
        var policy = new RestaurantGratuityPolicy(_original.Installation.GratuityFeePercent, mask)
        {
            Title = _original.Installation.RestaurantServiceChargeTitle
        };
        RestaurantGratuity.Validate(policy);
        // The stamp is taken before the await so that a newer stamp cancels this save and its
        // result is dropped rather than applied over newer state.
        var saveToken = StampCancellation();
        // The mask is read before the sale changes and passed as the expected value, so the stored
        // taxes are updated against the mask seen when this save began.
        var expectedMask = StampedTax().Mask;
        // The lines are captured before the change so SetSale can compare the updated sale with
        // what was shown.
        var beforeLines = CartSession.Current.Lines.ToDictionary(x => x.Id);
        var set = await CartSession.Current.ConfigureRestaurantGratuityAsync(policy, saveToken);
        if (saveToken.IsCancellationRequested)
            return;
        SetSale(set.Updated, beforeLines);
        _ = RememberSaleAsync();
        // A failed checkpoint copy is only noted; the running sale keeps the new service charge.
        if (set.CheckpointRecord.DurabilityFailed)
            State.Note($"The {NewParty(CartSession.Current.Header.Status)} changed to {policy.Title} in the running sale, but its protection copy is not confirmed.");
        // Taxes are saved last, only after the sale carries the new policy.
        await _store.SaveRestaurantGratuityTaxesAsync(StampedTax(), expectedMask, mask);
    }

    internal async Task<RestaurantWorkspaceView> RestaurantWorkspaceAsync(CancellationToken token)
    {
        // The cached view and store are copied to locals because the background task reads them
        // after this method has yielded.
        var view = restaurantWorkspaceView;
        var store = _store;
        try
        {
            if (view is null)
                return await RestaurantWorkspaceOperations.LoadAsync(_store, CartSession.Current.Current, token);
            token.ThrowIfCancellationRequested();
            var kitchen = await Task.Run(() =>
            {
                List<SaleSnapshot> snapshots = [];
                if (view.Sale.Header.Restaurant is not null)
                    snapshots.Add(view.Sale);
                // At most 128 checks are read, which bounds the store reads done for one refresh.
                foreach (var check in view.Checks.Take(128))
                {
                    token.ThrowIfCancellationRequested();
                    // The check that is the current sale was already added from the view, so it is
                    // not read twice.
                    if (view.Sale.Header.Order?.Id != check.Order.Id)
                        snapshots.Add(store.ReadOrder(view.Sale.Header.Station, check.Order.Id, check.Order.Version));
                }
                Dictionary<string, KitchenStage> stages = [];
                foreach (var saved in snapshots.Where(s => s.Header.Restaurant is not null
                    && KitchenRoutes.HasItems(s)).GroupBy(s => s.Header.Restaurant!.TableId!))
                {
                    token.ThrowIfCancellationRequested();
                    // A table is marked Placed only when every check with kitchen items at that
                    // table had its kitchen print accepted; tables without that get no entry.
                    if (saved.All(store.RestaurantKitchenPrintAccepted))
                        stages[saved.Key] = KitchenStage.Placed;
                }
                return (IReadOnlyDictionary<string, KitchenStage>)stages;
            }, token).ConfigureAwait(false);
            return view with { KitchenStages = kitchen };
        }
        catch (RestaurantCoGuestTerminationException) { throw new OperationCanceledException(); }
    }

    internal async Task<RestaurantPaymentView> ReadRestaurantPaymentAsync(CartSession session,
        RestaurantGuestPaymentGroup? overview = null)
    {
        var sale = session.Current;
        var split = sale.Header.RestaurantSplit;
        // Without a stored split, the remembered part count is clamped to 2 through 99.
        var parts = split?.Parts ?? Math.Clamp(_restaurantParts, 2, 99);
        var tickets = RestaurantSplitPayments.Tickets(sale);
        var selected = tickets.FirstOrDefault(x => x.Number == split?.Selected);
        var cash = DualPricing.Due(sale, TenderKind.Cash);
        var card = DualPricing.Due(sale, TenderKind.Credit);
        var cashPrincipal = Math.Abs(RestaurantSplitPayments.Due(sale, TenderKind.Cash));
        var cardPrincipal = Math.Abs(RestaurantSplitPayments.Due(sale, TenderKind.Credit));
        var uncertain = RestaurantSplitPayments.HasUncertain(sale);
        var editing = sale.Header.Status is "Open" or "Tendering";
        // Splitting needs an editable sale with no uncertain payment, and when a split exists, a
        // selected part that is neither paid nor under review.
        var canSplit = editing && !uncertain && (split is null || selected is { Paid: false, Review: false });
        var canCard = _commercial is not null;
        var showCard = !_original.Installation.PaymentVisibility.Hidden(TenderKind.Credit);
        IReadOnlyList<RestaurantGuestPaymentCheck> guests = System.Array.Empty<RestaurantGuestPaymentCheck>();
        string? guestsError = null;
        var group = sale.Header.GuestPaymentGroup ?? overview;
        RestaurantGuestCancelReadiness? cancelReadiness = null;
        if (group is not null)
        {
            // A failure reading other guest checks is reported but does not block paying this
            // check.
            try { guests = await session.ReadRestaurantGuestOverviewAsync(group); }
            catch (Exception e) { guestsError = "Other Guest checks could not be read. You can still complete this check."; PaidSaleDiagnostics.Report("Guest payment list", sale.Header.SaleId, "", "Unavailable", e); }
            // Cancel readiness is read only when this sale itself belongs to a guest group, not
            // when the group came only from the overview.
            if (sale.Header.GuestPaymentGroup is not null)
                try { cancelReadiness = await session.GetRestaurantGuestCancelReadinessAsync(); }
                catch (Exception e) { PaidSaleDiagnostics.Report("Guest split cancellation", sale.Header.SaleId, "", "Unavailable", e); }
        }
        return new(sale, cash, card, cashPrincipal, cardPrincipal,
            canSplit && cashPrincipal > 0 && cash != 0 && !_original.Installation.PaymentVisibility.Hidden(TenderKind.Cash),
            canSplit && canCard && showCard && cardPrincipal > 0 && card != 0,
            split is null && sale.Header.GuestPaymentGroup is null && canSplit
                && cash >= (decimal)parts / 100 && card >= (decimal)parts / 100,
            split is not null && RestaurantSplitPayments.CanReset(sale), parts,
            split?.Selected ?? 0, Array.AsReadOnly(tickets.ToArray()), uncertain)
        {
            CanContinueCard = canCard && showCard && JalreraPayments.Pending(sale) is not null,
            CanSplitByGuest = canSplit && split is null && RestaurantGuestPayments.CanPartition(sale),
            CanSwitchGuest = group is not null && RestaurantGuestSwitch.BlockReason(sale, group) is null,
            GuestChecks = guests, GuestChecksError = guestsError,
            GuestGroup = group,
            GuestSwitchReason = group is null ? null : RestaurantGuestSwitch.BlockReason(sale, group),
            CanCancelGuestSplit = cancelReadiness?.CanCancel == true,
            GuestCancelReason = cancelReadiness?.Reason
                ?? (group is not null && guests.Any(x => x.State == "Paid")
                    ? "Paid Guest receipts are retained; this split can no longer be canceled." : null)
        };
    }

    internal async Task<RestaurantTransferPreview> PreviewRestaurantTransferAsync(
        CartSession session, RestaurantTable table, bool newCheck, NamedOrderLink? target = null)
    {
        var current = session.Current;
        var currentCheck = current.Header.Restaurant is null ? null
            : new RestaurantCheckSummary(Enum.Parse<SaleStatus>(current.Header.Status),
                new(current.Header.SaleId, current.Header.Version),
                current.Header.Restaurant!, [], current.Header.GuestPaymentGroup is not null);
        var checks = (await session.ReadRestaurantChecksAsync(table.Id))
            .Where(x => x.Restaurant.TableId == table.Id
                && (target is not null ? x.Order == target : x.State is SaleStatus.Open or SaleStatus.Tendering && !x.Uncertain))
            .Concat(SaleTransactionContext.IsReturn(session.Current) ? [] : [currentCheck!])
            .Where(x => target is not null || x.State == SaleStatus.Open && !x.Uncertain)
            .DistinctBy(x => x.Order.Id).OrderByDescending(x => x.Order.Version == session.Current.Header.Version).ToArray();
        var check = newCheck ? null
            : target is null
                ? checks.FirstOrDefault(x => x.Order.Id == current.Header.SaleId) ?? checks.OnlyOrDefault()
                : SaleTransactionContext.IsReturn(session.Current)
                    ? checks.OnlyOrDefault()
                : checks.FirstOrDefault(x => x.Order == target);
        // Lines without a seat or on an inactive seat are the guest lines to move; inside a guest
        // group only the group's own lines count.
        var guestLines = session.Current.Lines.Where(line => line.RestaurantSeatId == Guid.Empty
                || session.Current.Header.Restaurant?.Seats.FirstOrDefault(s => s.Id == line.RestaurantSeatId) is { Active: false })
            .Where(line => current.Header.GuestPaymentGroup is null || current.Header.GuestPaymentGroup.Lines
                .Any(l => l.LineId == line.Id)).ToArray();
        var row = await _store.ReadRestaurantTransferPreviewAsync(table.Id, check?.Order.Id ?? Guid.Empty,
            session.Current.Header.SaleId, guestLines.Select(l => l.Id),
            current.Header.Restaurant?.Seats.FirstOrDefault(s => s.Id == current.Header.Restaurant.ActiveSeatId)?.Name ?? "Guest",
            session.Current.Header.Restaurant?.Seats.FirstOrDefault(s => s.Id == session.Current.Header.Restaurant.ActiveSeatId)?.Name ?? "Guest");
        var regularBefore = checks.Where(x => x.Order.Id != current.Header.SaleId).Select(x => x.Balance).Sum();
        // The moved amount is quantity times unit price plus modifiers; for example, 2 × (5.00 +
        // 0.50) = 11.00.
        var guestMoved = guestLines.Sum(x => x.Quantity * (x.UnitPrice + x.Modifiers.Sum(m => m.Amount)));
        var before = $"{row.Parts} {(row.Parts == 1 ? "regular check" : "regular checks")}" + (regularBefore != 0 ? $", settled {row.Table.Settled}, unsettled {Dollars(regularBefore)}" : "");
        var guestTotal = guestMoved + (current.Header.GuestPaymentGroup?.Balance ?? 0);
        var after = $"{row.Parts}{(newCheck ? " with the new check" : "")} · this check {Dollars(CartSession.Current.Totals.Total)}, settled {row.Table.Settled}, unsettled {Dollars(row.Table.Unsettled)}";
        // When the guest total is zero or negative but lines still moved, the summary is rebuilt
        // without a guest figure.
        if (guestTotal > 0)
            after += $" · Guest {Dollars(guestTotal)}";
        else if (guestMoved != 0)
            after = $"{row.Parts} {(row.Parts == 1 ? "regular check" : "regular checks")}, settled {row.Table.Settled}, unsettled {Dollars(row.Table.Unsettled)} · this check {Dollars(CartSession.Current.Totals.Total)}";
        return new(check?.Order.Id ?? Guid.Empty, before, after, guestLines,
            SplitAllocation.Required(current, [.. guestLines.Select(line =>
                new VisibleSaleLine(line.Id, line.ItemId))]),
            SplitAllocation.AdministratorNote(false, "Reopen this Guest check to reassign its held cost."));
    }

    /// <summary>A money amount in the transfer summaries, for example $11.00.</summary>
    static string Dollars(decimal amount) => "$" + Ui.Money(amount);
}
