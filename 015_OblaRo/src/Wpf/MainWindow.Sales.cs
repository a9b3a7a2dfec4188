using OblaRo.Core;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Switches the restaurant screen to a saved check; if it is already current, only the product
    /// view is shown.
    /// </summary>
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
            item.LinkedOrder?.Id == order.Id);
        var table = _restaurantView?.Tables.FirstOrDefault(item =>
                !item.IsInactive && item.OrderId == order.Id);
        // A quick sale to the check's table takes over and nothing else runs.
        if (table != null && TryRestaurantQuickSaleToTable(table, order)) return;
        await RunSaleCommand(async () =>
        {
            await _cart.EditRestaurantCheckAsync(
                copy => copy.Header.Order = order, _lifetime.Token);
            // If the cart was replaced while editing, the product view and save belong to another
            // sale and are skipped.
            if (!SameCart(original, before)) return;
            ShowRestaurantProducts();
            try { await RestaurantPersistSilentlyAsync(); }
            catch (Exception ex)
            {
                // A failed background save is reported without aborting; the edited check stays on
                // screen.
                Notice(ex.Message + " The unsaved Split check is restored.", false);
            }
        }, false, false);
    }
}
