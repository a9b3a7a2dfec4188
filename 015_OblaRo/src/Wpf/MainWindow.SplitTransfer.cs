using OblaRo.Core;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// With no order, defines a check from the current sale's table; with an order, copies that
    /// saved check's split lines and switches to products.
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
                item => item.LinkedOrder?.Id == order.Id);
        var assignment = order == null ? before.Header.Restaurant
            : saved?.Restaurant;
        if (assignment == null) return;
        var table = order != null ? null
            : _restaurantView?.Tables.FirstOrDefault(
                item => item.TableId == assignment.Table.TableId);
        if (order == null && table == null) return;
        await RunSaleCommand(async () =>
        {
            // Checked before and after each await: a changed session, cart or split generation
            // means the result belongs to a different state.
            if (original != _original || !SameCart(original, before) ||
                generation != _restaurantSplitGeneration) return;
            RestaurantLineMetadata[]? lines = null;
            if (order != null)
            {
                var snapshot = await _cart.ReadRestaurantCheckAsync(order,
                    _lifetime.Token);
                if (original != _original || !SameCart(original, before) ||
                    generation != _restaurantSplitGeneration) return;
                lines = splitRestaurantLines(snapshot);
                // A saved check yielding no split lines defines nothing.
                if (lines.Length == 0) return;
            }
            await _cart.DefineRestaurantCheckAsync(assignment,
                order == null ? before.Header.Restaurant?.LinkedOrder : order, lines,
                _cart.Current.Header.SaleType, _lifetime.Token);
            if (original != _original || !SameCart(original, before) ||
                generation != _restaurantSplitGeneration) return;
            if (order == null) ShowRestaurantProducts();
            else
            {
                _restaurantMode = "products";
                UpdateRestaurantChrome();
                BuildBody();
                // Set before the refreshes so they can offer the pending print decision for the
                // newly defined check.
                _restaurantPendingPrintDecision = true;
                await RefreshRestaurantInfoAsync();
                await RefreshRestaurantReadOnlyPrintingAsync();
            }
        }, false, false);
    }
}
