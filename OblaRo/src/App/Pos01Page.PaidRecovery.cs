/*
 * Checks pinpad payment results saved to the store against the live session before they are
 * applied or accepted, for both eWIC and jalrera payments; it also builds the closeout receipt
 * profile and loads saved restaurant check lines for the split view. Both payment readers follow
 * the same order: read the saved active sale off the calling thread, compare it field by field
 * with the session, validate the approval, apply it if it is only Approved, validate the completed
 * sale, then replace `session` with one rebuilt from the saved sale. Any exception in a payment
 * reader is reported and turns into null.
 */
using System.Text.Json;
using OblaRo.Core;
using OblaRo.Storage;

namespace OblaRo.App;

public sealed partial class Pos01Page
{
    /// <summary>
    /// Returns the saved eWIC operation once it is Applied and matches the live sale, or null on
    /// any mismatch or failure.
    /// </summary>
    private async Task<EwicPaymentOperation?> ReadAppliedEwicResponseAsync(Guid operationId, Guid saleId)
    {
        try
        {
            var current = session?.Current.Header.EwicPayments?.SingleOrDefault(p => p.Id == operationId);
            // The store read runs through Task.Run, so the disk access does not block the caller's
            // thread.
            var committed = await Task.Run(() => store!.ReadSavedActiveSale(saleId));
            var operation = committed?.Header.EwicPayments?.SingleOrDefault(p => p.Id == operationId);
            // The terminal objects are compared by their JSON text, so two separate instances with
            // the same serialized values count as equal.
            if (current is null || committed is null
                || operation is null
                || operation.State is not (EwicPaymentState.Approved or EwicPaymentState.Applied)
                || operation.Response is null
                || committed.Header.Station != stationNumber
                || session?.Current.Header.SaleId != saleId
                || committed.Header.Cashier != session.Current.Header.Cashier
                || operation.EcrReference != current.EcrReference
                || operation.Invoice != current.Invoice
                || operation.TargetId != current.TargetId
                || JsonSerializer.Serialize(operation.Terminal) != JsonSerializer.Serialize(current.Terminal))
                return null;
            // Validation runs before `session` is touched, so a throw here leaves the live session
            // as it was.
            EwicPayments.ValidateApproval(operation, operation.Response);
            if (operation.State == EwicPaymentState.Approved)
            {
                // An Approved operation is applied on a session rebuilt from the saved sale, and
                // the operation is then looked up again in the result; `Single` throws if it is
                // gone, which ends in the catch.
                session = RecoveredSession(committed);
                await ApplySavedEwic(operationId);
                committed = session.Current;
                operation = committed.Header.EwicPayments.Single(p => p.Id == operationId);
            }
            // If applying did not reach Applied, this returns null, but the session set above
            // stays in place.
            if (operation.State != EwicPaymentState.Applied) return null;
            EwicPayments.ValidateCompleted(committed!);
            session = RecoveredSession(committed!);
            // Follow-up work is queued only after the session has been replaced with the completed
            // sale.
            QueueAppliedEwicWork(saleId, operation.Invoice, store!);
            return operation;
        }
        catch (Exception ex)
        {
            PaidSaleDiagnostics.Report("Kiosk.EwicAppliedResponseReadback", saleId, "",
                "Review", ex);
            return null;
        }
    }

    /// <summary>
    /// Jalrera counterpart: it returns the saved response restamped as Applied, or null on any
    /// mismatch or failure.
    /// </summary>
    private async Task<JalreraPaymentResponse?> ReadAppliedJalreraResponseAsync(Guid operationId, Guid saleId)
    {
        try
        {
            var currentSale = session?.Current;
            var disk = store;
            // The session and store are captured once at the start, so later comparisons use this
            // snapshot even after `session` is reassigned.
            if (currentSale is null || disk is null || currentSale.Header.SaleId != saleId)
                return null;
            var current = currentSale.Header.JalreraPayments?.SingleOrDefault(p => p.Id == operationId);
            var committed = await Task.Run(() => disk.ReadSavedActiveSale(saleId));
            var operation = committed?.Header.JalreraPayments?.SingleOrDefault(p => p.Id == operationId);
            // Amount, tip and kind are also compared here, so a saved approval is never applied to
            // a jalrera payment whose figures changed after it was saved.
            if (current is null || committed is null
                || operation is null
                || operation.State is not (JalreraPaymentState.Approved or JalreraPaymentState.Applied)
                || operation.Response is null
                || committed.Header.Station != stationNumber
                || session?.Current.Header.SaleId != saleId
                || committed.Header.Cashier != currentSale.Header.Cashier
                || operation.EcrReference != current.EcrReference
                || operation.Invoice != current.Invoice
                || operation.Amount != current.Amount
                || operation.Tip != current.Tip
                || operation.Kind != current.Kind
                || JsonSerializer.Serialize(operation.Terminal) != JsonSerializer.Serialize(current.Terminal))
                return null;
            JalreraPayments.ValidateApproval(operation, operation.Response);
            if (operation.State == JalreraPaymentState.Approved)
            {
                session = RecoveredSession(committed);
                await ApplySavedJalrera(operationId);
                // The null-conditional reads make a missing session or operation fall through to
                // the recheck below and return null, rather than throw.
                committed = session?.Current;
                operation = committed?.Header.JalreraPayments?.SingleOrDefault(p => p.Id == operationId);
            }
            // Applying the saved jalrera payment replaces the session, so the sale, station, cashier
            // and operation fields are checked again against the values captured before the apply.
            if (committed is null || committed.Header.SaleId != saleId
                || committed.Header.Station != currentSale.Header.Station
                || committed.Header.Cashier != currentSale.Header.Cashier
                || operation is null
                || operation.State != JalreraPaymentState.Applied
                || operation.Response is not { } response
                || operation.EcrReference != current.EcrReference
                || operation.Invoice != current.Invoice
                || operation.Amount != current.Amount || operation.Tip != current.Tip
                || operation.Kind != current.Kind
                || JsonSerializer.Serialize(operation.Terminal) != JsonSerializer.Serialize(current.Terminal))
                return null;
            // The approval is validated again against the response taken from the operation after
            // the apply.
            JalreraPayments.ValidateApproval(operation, response);
            JalreraPayments.ValidateCompleted(committed);
            session = RecoveredSession(committed);
            // The awaiting-save flag is cleared only after every check has passed and the session
            // has been replaced.
            pinpadResponseAwaitingSave = false;
            // The `with` copy keeps every other field of the saved response and changes only its
            // state and message.
            return response with { State = JalreraPaymentState.Applied, Message = "Approved payment saved locally." };
        }
        catch (Exception ex)
        {
            PaidSaleDiagnostics.Report("Kiosk.JalreraAppliedResponseReadback", saleId, "",
                "Review", ex);
            return null;
        }
    }

    /// <summary>
    /// Uses the installation's receipt format, or a default with zero numbers and five tax labels,
    /// stamped with the current cashier. Both gateway calls share one 15-second token, so the whole
    /// profile read has that single budget.
    /// </summary>
    private async Task<ReceiptFormatProfile> CloseoutReceiptProfileAsync()
    {
        using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
        var current = await commercialGateway.ReadCloseoutReceiptProfileAsync(
            (posInstallation?.ReceiptFormat
                ?? new ReceiptFormatProfile(0, 0, 0, "TAX 1", "TAX 2", "TAX 3", "TAX 4", "TAX 5", 0, "")) with
            { Cashier = cashier.Id, CashierName = cashier.Name }, timeout.Token);
        return current with { Branding = await commercialGateway.ReadReceiptBrandingAsync(timeout.Token) };
    }

    /// <summary>
    /// For the split view only, this caches the lines of a named order under its version. A cached
    /// entry is reused only if the versions match and its lines are not null.
    /// </summary>
    private async Task MergeNamedDetailsForDisplayAsync(NamedOrderLink order,
        IReadOnlySet<Guid>? visibleCheckIds = null)
    {
        var owner = session;
        if (owner is null || restaurantView != "split") return;
        if (restaurantCheckItems.TryGetValue(order.Id, out var current) && current.Version == order.Version
            && current.Lines is not null)
        {
            RetainRestaurantCheckItems(order, current, visibleCheckIds);
            return;
        }
        var sale = owner.Current.Header.SaleId;
        // Checked after each await, so results that arrive after the session has moved to another
        // sale are dropped.
        bool IsSameSale() => session?.Current.Header.SaleId == sale;
        try
        {
            var snapshot = await owner.ReadOrderAsync(order);
            if (!IsSameSale()) return;
            // A copy is made, so catalogs loaded here are not added to the shared
            // `cartTrackCatalogs`.
            var catalogs = new Dictionary<int, PosModifierCatalog>(cartTrackCatalogs);
            if (catalog is IPosModifierCatalog modifierCatalog)
            {
                // `roots` holds the root line ids that modifier lines point to. A top-level line
                // whose LineId is in this set is skipped below, so catalogs are loaded only for
                // lines that have no modifiers, once per distinct product id.
                var roots = snapshot.Lines.Where(x => x.ModifierParentId != Guid.Empty)
                    .Select(x => x.ModifierRootId).ToHashSet();
                // One 12-second token covers every catalog load in the loop, not each load on its
                // own.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                foreach (var product in snapshot.Lines.Where(x => !x.ModifierRemovedByEdit && x.ModifierParentId == Guid.Empty
                             && x.ModifierRootId == Guid.Empty
                             && !roots.Contains(x.LineId))
                             .Select(x => x.Id).Distinct())
                {
                    if (catalogs.ContainsKey(product)) continue;
                    try
                    {
                        // `WaitAsync` stops the wait at the deadline even if the loader does not
                        // observe the token.
                        var loaded = await modifierCatalog.LoadModifiersAsync(product, timeout.Token)
                            .WaitAsync(timeout.Token);
                        if (!IsSameSale()) return;
                        // A catalog is kept only if its ProductId matches the product that was
                        // requested.
                        if (loaded.ProductId == product) catalogs[product] = loaded;
                    }
                    catch (Exception ex)
                    {
                        UiDiagnostics.Record("Saved check display track unavailable", error: ex);
                        // A failed product is skipped and the loop goes on, unless the shared
                        // deadline has passed; then loading stops and the display uses the
                        // catalogs it already has.
                        if (timeout.IsCancellationRequested) break;
                    }
                }
            }
            if (!IsSameSale()) return;
            // Lines removed by edit or with a non-zero `Borrador` are left out of the grouped
            // display.
            var display = CartDisplayOrder.Group(snapshot.Lines, catalogs)
                .Where(x => !x.ModifierRemovedByEdit && x.Borrador == 0).ToArray();
            RetainRestaurantCheckItems(order,
                new(order.Version, CaptureRestaurantLines(display, false), false, 0), visibleCheckIds);
        }
        catch
        {
            // On failure, an entry with null lines and the flag set to true is stored for this
            // version before the rethrow. Because its lines are null, the next call tries to load
            // the order again.
            if (IsSameSale())
                RetainRestaurantCheckItems(order, new(order.Version, null, true, 0), visibleCheckIds);
            throw;
        }
    }
}
