/*
 * Runs the restaurant Pay screen of the main window and the restaurant menu item path. It wires
 * the payment panel's events, reads the payment balance for the current sale, and sends split,
 * ticket, guest-check and tender actions to the cart. Each payment action first checks that the
 * displayed view still matches the cart's SaleId and Revision, then passes that pair along with
 * its request. Reads are numbered through _restaurantPaymentRead, so only the latest one binds
 * results or releases the busy state. The session in _original is captured before each await and
 * compared afterwards, which drops work belonging to a replaced session. Menu items are looked up
 * again under a timeout before being added, and coupon and cash department products take their own
 * path.
 */
namespace OblaRo.Wpf;

using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Kitchen;
using OblaRo.Remote;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// ShowRestaurantPayment calls this each time Pay opens, so the flag keeps the panel's events
    /// from getting a second set of handlers.
    /// </summary>
    private void WireRestaurantPayment()
    {
        if (_restaurantPaymentWired) return;
        _restaurantPaymentWired = true;
        _restaurantPayment.BackRequested += () =>
        {
            // Back is ignored while a command, a modal or a balance read is running; otherwise it
            // drops the guest overview and returns to order mode.
            if (_working || _modal || _restaurantPaymentReading) return;
            _restaurantGuestOverview = null;
            _restaurantMode = "order";
            ShowRestaurantMain();
        };
        _restaurantPayment.PartsRequested += ChangeRestaurantPaymentParts;
        _restaurantPayment.SplitRequested += () => ConfigureRestaurantPayment(clear: false);
        _restaurantPayment.SplitByGuestRequested += SplitRestaurantPaymentByGuest;
        _restaurantPayment.GuestCheckRequested += OpenRestaurantGuestPayment;
        _restaurantPayment.CancelGuestSplitRequested += CancelRestaurantGuestPayment;
        _restaurantPayment.ClearRequested += () => ConfigureRestaurantPayment(clear: true);
        _restaurantPayment.TicketRequested += SelectRestaurantPaymentTicket;
        _restaurantPayment.CashRequested += SubmitRestaurantCash;
        _restaurantPayment.CardRequested += SubmitRestaurantCard;
    }

    private async void ShowRestaurantPayment()
    {
        if (_working || _modal || !_restaurantReady || !_cart.Ready || _cart.Current.Header.Restaurant == null) return;
        WireRestaurantPayment();
        ClearRestaurantTransferGesture();
        var original = _original;
        // A new Pay session always begins with the active order, never with a stale Guest overview.
        _restaurantGuestOverview = _cart.Current.Header.GuestPaymentGroup;
        await RunSaleCommand(async () =>
        {
            // A sale with no stored split starts at 2 parts.
            _restaurantPaymentParts = _cart.Current.Header.RestaurantSplit?.Parts ?? 2;
            await ReadRestaurantPayment();
            // The scene switches to payment only if the session is unchanged, the window is not
            // closing and the read produced a view; a failed read leaves the mode as it was.
            if (original != _original || _closing || _restaurantPaymentView == null) return;
            _restaurantMode = "payment";
            _restaurantScene!.Show(_restaurantPayment);
        });
    }

    private bool CurrentRestaurantPayment()
    {
        // Returns true only in payment mode, and only when the displayed view has the same SaleId
        // and Revision as the cart's current sale.
        if (_restaurantMode != "payment" || !_cart.Ready || _restaurantPaymentView is not { } view) return false;
        if (view.Sale.Header.SaleId == _cart.Current.Header.SaleId &&
            view.Sale.Header.Revision == _cart.Current.Header.Revision) return true;
        // On a mismatch it resets parts from the sale and starts a fresh read without awaiting it;
        // the caller then aborts, so the user sees the new balance before acting.
        _restaurantPaymentParts = _cart.Current.Header.RestaurantSplit?.Parts ?? 2;
        _ = ReadRestaurantPayment();
        Notice("The balance changed. Review the amount before continuing.");
        return false;
    }

    private async Task ReadRestaurantPayment()
    {
        // Any later read, or ClearRestaurantPaymentSession, raises the counter, so this read's
        // result and its finally block are then ignored.
        var request = ++_restaurantPaymentRead;
        var original = _original;
        var stale = false;
        _restaurantPaymentReading = true;
        _restaurantPayment.SetBusy(true);
        try
        {
            // The sale's own guest group wins; with no group, the overview is cleared only when
            // the sale has lines, an order or a restaurant header, and otherwise it is kept as is.
            if (_cart.Current.Header.GuestPaymentGroup is { } authoritativeGroup)
                _restaurantGuestOverview = authoritativeGroup;
            else if (_cart.Current.Lines.Count > 0 ||
                     _cart.Current.Header.Order != null ||
                     _cart.Current.Header.Restaurant != null)
                _restaurantGuestOverview = null;
            var read = await _cart.ReadRestaurantPaymentAsync(_restaurantPaymentParts, _restaurantGuestOverview);
            // A superseded read, a closing window or a replaced session discards the result
            // without binding it.
            if (_closing || original != _original || request != _restaurantPaymentRead) return;
            // A result for a sale other than the cart's current one is marked stale, and the
            // finally block starts another read once this one has released the reading flag.
            if (!RestaurantGuestNavigation.Matches(read.Sale, _cart.Current))
            {
                stale = true;
                return;
            }
            _restaurantPaymentView = read;
            _restaurantPaymentParts = read.Parts;
            // The second argument is true unless the installation hides the Credit tender.
            _restaurantPayment.Bind(read, !_original!.Installation.PaymentVisibility.Hidden(TenderKind.Credit));
        }
        catch (Exception ex)
        {
            // Only the latest read of the same session reports a failure, and clearing the view
            // makes the actions that need it return early.
            if (original == _original && request == _restaurantPaymentRead)
            {
                _restaurantPaymentView = null;
                // Messages of invalid-operation, argument and sale-conflict exceptions are shown
                // as they are; any other exception gets a generic text.
                _restaurantPayment.ReportFailure(ex is InvalidOperationException or ArgumentException or SaleConflictException
                    ? ex.Message
                    : "Payment balance could not be read. Go back and reopen Payment.");
                Notice("Payment balance could not be read. Reopen Payment.");
            }
        }
        finally
        {
            // Only the latest read releases the reading flag; the panel stays busy while a command
            // or modal runs or the restaurant is not ready.
            if (request == _restaurantPaymentRead)
            {
                _restaurantPaymentReading = false;
                _restaurantPayment.SetBusy(_working || _modal || !_restaurantReady);
                // The re-read comes after the flag is cleared, because RefreshRestaurantPayment
                // does nothing while a read is marked as running.
                if (stale) RefreshRestaurantPayment();
            }
        }
    }

    private void RefreshRestaurantPayment()
    {
        if (_restaurantMode != "payment" || !_restaurantReady || !_cart.Ready) return;
        var displayed = _restaurantPaymentView;
        // A read starts only when none is running and the view is missing or out of date with the
        // cart's sale id or revision.
        if (!_restaurantPaymentReading && (displayed == null ||
                displayed.Sale.Header.SaleId != _cart.Current.Header.SaleId ||
                displayed.Sale.Header.Revision != _cart.Current.Header.Revision))
            _ = ReadRestaurantPayment();
    }

    private async void ChangeRestaurantPaymentParts(int parts)
    {
        // Parts can change only while the sale has no stored split.
        if (_working || _modal || _restaurantPaymentReading || !CurrentRestaurantPayment() ||
            _cart.Current.Header.RestaurantSplit != null) return;
        // Out-of-range counts are clamped, so 1 becomes 2 and 150 becomes 99.
        _restaurantPaymentParts = Math.Clamp(parts, 2, 99);
        await RunSaleCommand(ReadRestaurantPayment);
    }

    private async void ConfigureRestaurantPayment(bool clear)
    {
        if (_working || _modal || _restaurantPaymentReading || !CurrentRestaurantPayment()
            || _restaurantPaymentView is not { } view) return;
        // Clearing needs CanClear and splitting needs CanSplit; otherwise the request is dropped.
        if (clear ? !view.CanClear : !view.CanSplit) return;
        var original = _original;
        await RunSaleCommand(async () =>
        {
            // A part count of 0 clears the tickets; the sale id and revision are taken from the
            // displayed view, not from the cart.
            await _cart.ConfigureRestaurantPaymentSplitAsync(
                clear ? 0 : _restaurantPaymentParts,
                view.Sale.Header.SaleId,
                view.Sale.Header.Revision);
            // The session is checked again after the cart call, so a replaced session is not
            // re-read or notified.
            if (original != _original) return;
            await ReadRestaurantPayment();
            Notice(clear ? "Payment tickets cleared. No payments were removed." : "Payment tickets ready. Select a ticket to pay.");
        });
    }

    private async void SelectRestaurantPaymentTicket(int ticket)
    {
        if (_working || _modal || _restaurantPaymentReading || !CurrentRestaurantPayment()
            || _restaurantPaymentView is not { } view) return;
        var original = _original;
        await RunSaleCommand(async () =>
        {
            // Ticket selection sends the displayed view's sale id and revision, then the balance
            // is read again.
            await _cart.SelectRestaurantPaymentTicketAsync(
                ticket,
                view.Sale.Header.SaleId,
                view.Sale.Header.Revision);
            if (original != _original) return;
            await ReadRestaurantPayment();
        });
    }

    private async void SplitRestaurantPaymentByGuest()
    {
        if (_working || _modal || _restaurantPaymentReading || !CurrentRestaurantPayment()
            || _restaurantPaymentView is not { CanSplitByGuest: true } view) return;
        var original = _original;
        await RunSaleCommand(async () =>
        {
            await _cart.SplitRestaurantGuestPaymentsAsync(_restaurantGuest, view.Sale.Header.SaleId,
                view.Sale.Header.Revision);
            if (original != _original) return;
            // After the split, the active guest follows the sale's guest group, or falls back to 0
            // when there is none.
            _restaurantGuest = _cart.Current.Header.GuestPaymentGroup?.Guest ?? 0;
            // Restaurant data is refreshed before the payment read, with the session rechecked
            // between the two steps.
            await RefreshRestaurantData();
            if (original != _original) return;
            await ReadRestaurantPayment();
            Notice("Separate Guest checks are ready. Choose a Guest, then Cash or Card.");
        });
    }

    private async void OpenRestaurantGuestPayment(NamedOrderLink order)
    {
        if (_working || _modal || _restaurantPaymentReading || !CurrentRestaurantPayment()
            || _restaurantPaymentView is not { CanSwitchGuest: true, GuestGroup: { } group } view
            || !view.GuestChecks.Any(x => x.Available && x.Order == order)) return;
        var original = _original;
        // When RunSaleCommand reports false and the session and payment mode are unchanged, the
        // balance is read again so the panel reflects the cart after the failed switch.
        if (!await RunSaleCommand(async () =>
            {
                await _cart.SelectGuestPaymentAsync(order, group, view.Sale.Header.SaleId,
                    view.Sale.Header.Revision);
                if (original != _original) return;
                // The new active guest is taken from the view's check for the chosen order.
                _restaurantGuest = view.GuestChecks.First(x => x.Order == order).Guest;
                await RefreshRestaurantData();
                if (original != _original) return;
                await ReadRestaurantPayment();
            }) && original == _original && _restaurantMode == "payment")
            await ReadRestaurantPayment();
    }

    private async void CancelRestaurantGuestPayment()
    {
        if (_working || _modal || _restaurantPaymentReading || !CurrentRestaurantPayment()
            || _restaurantPaymentView is not { CanCancelGuestSplit: true } view) return;
        var original = _original;
        await RunSaleCommand(async () =>
        {
            await _cart.CancelGuestPaymentAsync(view.Sale.Header.SaleId, view.Sale.Header.Revision);
            if (original != _original) return;
            // The overview is cleared and the guest reset to 0 before refreshing, so the next read
            // sees the combined check.
            _restaurantGuestOverview = null;
            _restaurantGuest = 0;
            await RefreshRestaurantData();
            if (original != _original) return;
            await ReadRestaurantPayment();
            Notice("Guest split canceled. The original check is together again.");
        });
    }

    private bool KeepGuestOverviewAfterNext()
    {
        // The overview is kept only when another guest check is available and not current; the
        // method returns that result.
        var hasChoices = _restaurantGuestOverview != null &&
                         _restaurantPaymentView?.GuestChecks.Any(x => x.Available && !x.Current) == true;
        if (!hasChoices) _restaurantGuestOverview = null;
        // Force rebinding so the previous Guest's amount cannot remain visible.
        _restaurantPaymentView = null;
        return hasChoices;
    }

    private void SubmitRestaurantCash()
    {
        if (_working || _modal || _restaurantPaymentReading || !CurrentRestaurantPayment()
            || _restaurantPaymentView is not { CanCash: true } view) return;
        // The cash amount becomes whole cents as digits; for example, 12.50 gives "1250".
        _scanDigits = (view.CashAmount * 100).ToString("0", CultureInfo.InvariantCulture);
        OpenPayment(_cash, _restaurantPayment.CashButton);
    }

    private void SubmitRestaurantCard()
    {
        if (_working || _modal || _restaurantPaymentReading || !CurrentRestaurantPayment()
            || _restaurantPaymentView is not { } view
            || (!view.CanCard && !view.CanContinueCard)) return;
        // Continuing a card payment presets no amount; otherwise the card amount is given in
        // cents, as with cash.
        _scanDigits = view.CanContinueCard ? "" : (view.CardAmount * 100).ToString("0", CultureInfo.InvariantCulture);
        OpenPayment(_credit, _restaurantPayment.CardButton);
    }

    private void ClearRestaurantPaymentSession()
    {
        // Raising the counter makes any read still in flight ignore its result and skip its
        // finally work; parts return to the default of 2.
        _restaurantPaymentRead++;
        _restaurantPaymentView = null;
        _restaurantGuestOverview = null;
        _restaurantPaymentParts = 2;
        _restaurantPaymentReading = false;
    }

    private async Task<PosProduct?> ReadRestaurantProduct(PosProduct selected, OriginalPosSession original, long generation)
    {
        var catalog = original.Catalog as IRestaurantCatalog;
        // Lookup needs a catalog that implements IRestaurantCatalog.
        if (catalog == null) throw new InvalidOperationException("Restaurant menu unavailable.");
        // The lookup fails early if the menu generation moved on since the item was chosen, or if
        // the item is no longer on the current page.
        if (generation != _restaurantCatalogGeneration || !_restaurantCatalog.ContainsProduct(selected.Id, selected.Barcode))
            throw new InvalidOperationException("This menu page changed. Choose the item again.");
        // A 12-second limit, linked to the window's lifetime, covers both the source check and the
        // product lookup.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(12));
        await original.Source.EnsureUnchangedAsync(timeout.Token);
        var product = await Task.Run(() => catalog.RestaurantProductAsync(selected.Id, timeout.Token), timeout.Token);
        // After the awaits, the window, session, menu generation and order mode are checked again,
        // and any change cancels the lookup.
        if (_closing || original != _original || generation != _restaurantCatalogGeneration || _restaurantMode != "order")
            throw new OperationCanceledException("The restaurant menu changed during lookup.");
        if (!_restaurantCatalog.ContainsProduct(selected.Id, selected.Barcode))
            throw new InvalidOperationException("This menu page changed. Choose the item again.");
        // The fresh product must keep the selected id and barcode.
        if (product == null || product.Id != selected.Id || product.Barcode != selected.Barcode)
            throw new InvalidOperationException("This item is no longer available.");
        return product;
    }

    private async void AddRestaurantProduct(PosProduct selected)
    {
        if (_modal || _working || !_restaurantReady || !RestaurantActive || !_cart.Ready || _original is not { } original) return;
        if (_restaurantMode != "order" || _cart.Current.Header.Restaurant == null)
        {
            Notice("Choose Quick Sale or a table before adding items.");
            return;
        }
        // An entry containing a slash must parse as a full quantity/price or a quantity prefix; a
        // partial entry such as "2/" is refused.
        if (_scanDigits.Contains('/') && !TryQuantityPrice(_scanDigits, out _, out _) && !TryQuantityPrefix(_scanDigits, out _))
        {
            Notice("Complete quantity/price, for example 2/4.00.");
            return;
        }
        // The sale, menu generation, guest and note are captured before any await so that changes
        // made during the lookup can be detected.
        var before = _cart.Current;
        var generation = _restaurantCatalogGeneration;
        var guest = _restaurantGuest;
        var note = _menuNotes.Capture(null);
        var (entry, requestedPrice, quantityPriceEntry) = ReadMainEntry(_pendingQuantity);
        // The pending quantity and scan entry are cleared before the command runs, so the next
        // entry starts empty even if this add fails.
        _pendingQuantity = 0;
        ClearScan();
        await RunSaleCommand(async () =>
        {
            _cart.RequireEditable();
            var product = await ReadRestaurantProduct(selected, original, generation);
            // A different sale id, a new revision or another active guest means the check changed
            // during the lookup.
            if (_cart.Current.Header.SaleId != before.Header.SaleId ||
                _cart.Current.Header.Revision != before.Header.Revision || guest != _restaurantGuest)
                throw new SaleConflictException("The check changed during lookup. Select the item again.");
            // A quantity/price entry is refused for coupon and cash-in/cash-out department
            // products.
            if (quantityPriceEntry &&
                (DepartmentCoupons.Matches(product, original.Installation.CouponDepartment)
                 || DepartmentCash.Direction(product.Department, original.Installation.PayinDepartment,
                     original.Installation.PayoutDepartment) != DepartmentCashDirection.None))
                throw new InvalidOperationException("Quantity/price is available for sale items only.");
            // Department products are finished here, including a cancelled amount prompt.
            if (await AddDepartmentProduct(product, product.Barcode, requestedPrice)) return;
            var prepared = await PrepareOriginalProduct(product, product.Barcode, note, requestedPrice, entry, quantityPriceEntry);
            // When preparation returns null, nothing is added.
            if (prepared == null) return;
            // The session, menu generation and guest are checked again, since preparing the
            // product awaits as well.
            if (original != _original || generation != _restaurantCatalogGeneration || guest != _restaurantGuest)
                throw new SaleConflictException("The check changed during product entry. Select the item again.");
            var accepted = await _cart.AddPreparedAsync(prepared);
            _refundNext = false;
            _menuNotes.Accepted(note);
            // The newly accepted line is selected in the grid by its line id.
            _cartGrid.SelectedItem = _cart.Lines.SingleOrDefault(x => x.Calculated.LineId == accepted);
            // Products flagged for renaming prompt for a description after they are added; a null
            // answer keeps the name.
            if (product.Rename && _cartGrid.SelectedItem is PreviewLine added)
            {
                var name = await ReadDescription(added.Calculated.Descrip);
                if (name != null) await _cart.RenameAddedAsync(accepted, name, product);
            }
            _restaurantScene!.Cart.SelectedLine = accepted;
            // A saved zero-price entry gets a notice saying the catalog itself is unchanged.
            Notice(prepared.ZeroPrice == null ? product.Name : "Item price saved · Catalog unchanged");
        });
    }

    /// <summary>
    /// Adds a coupon or cash-in/cash-out department product through its own workflow: the amount
    /// is the requested price or is asked for. Returns false, adding nothing, for any other
    /// product; true once the department path took the product, even when the amount prompt was
    /// cancelled.
    /// </summary>
    private async Task<bool> AddDepartmentProduct(PosProduct product, string lookupCode, decimal? requestedPrice)
    {
        var settings = _original!.Installation;
        var coupon = DepartmentCoupons.Matches(product, settings.CouponDepartment);
        var direction = DepartmentCash.Direction(product.Department, settings.PayinDepartment, settings.PayoutDepartment);
        if (!coupon && direction == DepartmentCashDirection.None) return false;
        var before = _cart.Current;
        // Without a requested price, the amount is asked for; for coupons the fifth argument is
        // the product cost's absolute value but at least .01 (cost -2.50 gives 2.50, cost 0 gives
        // .01), and for cash departments it is .01.
        var amount = requestedPrice ?? await ReadNumber(
            product.Name + " · Department " + product.Department.ToString(CultureInfo.InvariantCulture),
            PosNumericMode.Price, product.Name, 0,
            coupon ? Math.Max(.01m, Math.Abs(product.Cost)) : .01m, false, 999999.99m);
        if (amount is not decimal value) return true;
        // The sale id and revision come from before the prompt, and the last argument is true only
        // in restaurant order mode.
        var added = await _cart.AddDepartmentAsync(product, lookupCode, value, before.Header.SaleId,
            before.Header.Revision, RestaurantActive && _restaurantMode == "order");
        _refundNext = false;
        _cartGrid.SelectedItem = _cart.Lines.SingleOrDefault(x => x.Calculated.LineId == added);
        if (_cartGrid.SelectedItem is not null) _cartGrid.ScrollIntoView(_cartGrid.SelectedItem);
        Notice(coupon ? product.Name : DepartmentCash.Caption(direction));
        return true;
    }

    private async void ShowRestaurantProductDetail(PosProduct selected)
    {
        if (_modal || _working || !_restaurantReady || !RestaurantActive || _restaurantMode != "order"
            || _original is not { } original) return;
        var generation = _restaurantCatalogGeneration;
        await RunSaleCommand(async () =>
        {
            // Product detail uses the same guarded lookup, so a changed menu or session shows no
            // stale detail.
            var product = await ReadRestaurantProduct(selected, original, generation);
            ShowDetail(RestaurantProduct(product));
        });
    }
}
