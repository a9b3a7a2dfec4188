/*
 * Voids the cart's last line, but only when the current sale has a restaurant assignment whose
 * table is listed in the workspace. Inside the command it is skipped if the session or sale
 * changed meanwhile or the cart is empty.
 */
using OblaRo.Core;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    private async void MoveSelectedCheckLine()
    {
        if (_working || _modal || !_restaurantReady) return;
        var assignment = _cart.Current.Header.Restaurant;
        if (assignment == null) return;
        var table = _restaurantView?.Tables.FirstOrDefault(
            item => item.Id == assignment.TableId);
        if (table == null) return;
        var before = _cart.Current;
        var original = _original;
        await RunSaleCommand(async () =>
        {
            if (original != _original || _cart.Current.Header.SaleId != before.Header.SaleId
                || _cart.Lines.Count == 0) return;
            await _cart.VoidAsync(_cart.Lines[^1]);
        }, true, false);
    }
}
