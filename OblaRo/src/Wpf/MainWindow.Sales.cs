/*
 * Opens a check picked in the split view. If it is already the cart's order, products are shown at
 * once. Otherwise a quick sale to the check's table is tried first; failing that, the check is
 * opened in the cart, the guest selection resets to entry 0, data refreshes and products appear.
 */
using OblaRo.Core;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    private async void ShowRestaurantSplitSelectedOrder(NamedOrderLink order)
    {
        if (_working || _modal || !_restaurantReady) return;
        var original = _original;
        var before = _cart.Current;
        if (before.Header.Order?.Id == order.Id)
        {
            ShowRestaurantProducts();
            return;
        }
        var chosen = _restaurantView?.Checks.FirstOrDefault(item =>
            item.Order == order);
        var table = _restaurantView?.Tables.FirstOrDefault(item =>
                item.Id == chosen?.Restaurant.TableId);
        if (table != null && TryRestaurantQuickSaleToTable(table, order)) return;
        await RunSaleCommand(async () =>
        {
            await _cart.OpenRestaurantSplitCheckAsync(order, before.Header.SaleId, before.Header.Revision);
            // A session swap during the open ends the command here, so a new session's cart is
            // left alone.
            if (_original != original) return;
            _restaurantGuest = RestaurantGuestSelection.ForEntry(_cart.Current, 0);
            await RefreshRestaurantData(false);
            if (_original == original) ShowRestaurantProducts();
        }, false, false);
    }
}
