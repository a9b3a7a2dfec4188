using OblaRo.Core;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// True while the session is the one captured and the cart still holds the captured sale.
    /// </summary>
    private bool SameCart(OriginalPosSession? original, SaleSnapshot before) =>
        original == _original && _cart.Ready && _cart.Current.Header.SaleId == before.Header.SaleId;

    /// <summary>
    /// With no order, names the current sale's check and binds it to its table; with an order,
    /// opens that saved check. Both then switch to products.
    /// </summary>
    private async void DefineSplitCheck(NamedOrderLink? order)
    {
        if (_working || _modal || _restaurantMode != "split" ||
            !_restaurantReady || !_cart.Ready) return;
        var original = _original;
        var before = _cart.Current;
        var generation = _restaurantSplitGeneration;
        var saved = order == null ? null
            : _restaurantView?.Checks.FirstOrDefault(
                item => item.Order == order);
        var assignment = order == null ? before.Header.Restaurant
            : saved?.Restaurant;
        if (assignment == null) return;
        var table = order != null ? null
            : _restaurantView?.Tables.FirstOrDefault(
                item => item.Id == assignment.TableId);
        if (order == null && table == null) return;
        await RunSaleCommand(async () =>
        {
            // Checked before and after each await: a changed session, cart or split generation
            // means the result belongs to a different state.
            if (original != _original || !SameCart(original, before) ||
                generation != _restaurantSplitGeneration) return;
            if (order == null)
            {
                // The current sale's check is named and bound to its table.
                await NameRestaurantSplitCheck(original!, generation,
                    new RestaurantSplitAssignment(assignment.CheckName), null, table!, before);
                if (original != _original || generation != _restaurantSplitGeneration) return;
                ShowRestaurantProducts();
                return;
            }
            await _cart.OpenRestaurantSplitCheckAsync(order, before.Header.SaleId, before.Header.Revision);
            if (original != _original) return;
            _restaurantGuest = RestaurantGuestSelection.ForEntry(_cart.Current, 0);
            await RefreshRestaurantData(false);
            if (original == _original) ShowRestaurantProducts();
        }, false, false);
    }
}
