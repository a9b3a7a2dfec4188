using OblaRo.Core;
using System.Windows;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Handles a drag in split mode; a drop on a new check goes to the cash-check command instead
    /// of a transfer.
    /// </summary>
    private async void SplitStockMoveAsync(RestaurantDragPayload payload,
        RestaurantDropTarget target)
    {
#if LEGACY_SPLIT_TRANSFER // Another version's split transfer (BeginSplitTransferAsync, RestaurantCartTransferResult, Restaurant.Core) over types that exist nowhere.
        try
        {
            if (_working || _modal || _restaurantMode != "split" ||
                _openingSplitPayment) return;
            var splitCash = _restaurantSplit.CreateCashCheckCommand();
            if (target.Kind == RestaurantDropKind.NewCheck && splitCash != null)
            {
                await splitCash.ExecuteAsync(null);
                return;
            }
            var move = await _cart.BeginSplitTransferAsync(payload, target);
            await RunBusyAsync(
                _restaurantPanel.Status, _restaurantPrimaryButtons.ToArray(),
                () =>
                {
                    if (!_working && !_modal && _restaurantMode == "split" &&
                        _restaurantView != null)
                        RenderRestaurantWorkspace(_restaurantView);
                },
            async () =>
            {
                Restaurant.Core.RestaurantCartTransferResult result;
                try
                {
                    result = await _cart.CompleteSplitTransferAsync(move);
                }
                catch (UnsafeRestaurantCartMutationException)
                {
                    // When the cart mutation is refused, the session is rebuilt and the payment
                    // state reset; the standby total is kept only if a payment is present.
                    await ReplaceRestaurantSessionAsync(
                        "Private check data could not be read. Solvovik POS is retrying.",
                        message => Notice(message, false),
                        payment =>
                        {
                            _openingPayment = false;
                            _paymentDialog = null;
                            if (payment != null && _cart.Started)
                                _paymentStandbyTotalCents =
                                    _cart.Current.Header.TotalCents;
                            else if (_cart.Started)
                                _paymentStandbyTotalCents = null;
                            ApplyPaymentPresentation(payment);
                            if (!_restaurantTendering)
                                RefreshTotal(true, true);
                        });
                    return;
                }
                // An unchanged "saved" result, or either listed table status, needs a full
                // workspace refresh instead of reloading the current check.
                if ((!result.Changed && result.Message!.Contains("saved"))
                    || result.Status is Restaurant.Core.RestaurantTableStatus.Congratulations
                        or Restaurant.Core.RestaurantTableStatus.Disorder)
                {
                    await RefreshRestaurantAsync(_restaurantPanel.Status, false);
                    return;
                }
                await ReloadRestaurantCurrentAsync();
                // Pending data is refreshed only if still in split mode, for the generation
                // current after the reload.
                if (_restaurantMode == "split")
                    await refreshRestaurantPendingAsync(false,
                        _restaurantSplitGeneration);
                Notice(result.Message!, false);
            }, null);
        }
        catch (Exception ex) { Notice(ex.Message, false); }
#else
        // The split panel moves items dropped on its own checks (MoveRequested, then
        // MoveRestaurantSplitItems); a drop on a table or a guest goes the way of any restaurant drop.
        if (_working || _modal || _restaurantMode != "split" ||
            _openingSplitPayment) return;
        DropRestaurantPayload(payload, target);
#endif
    }
}
