/*
 * Removes a completed sale's order from the open-check list and otherwise hands back the same
 * list.
 */
namespace OblaRo.Wpf;
using OblaRo.App;
using OblaRo.Core;

internal static partial class RestaurantOpenCheckState
{
    internal static IReadOnlyList<RestaurantCheckSummary> AfterCompletion(IReadOnlyList<RestaurantCheckSummary> checks, SaleSnapshot completed)
    {
        // Returns the list instance itself when the sale is not completed, has no order, or its
        // order is not listed. Otherwise it builds a new read-only copy without that order.
        if (!IsCompleted(completed) || completed.Header.Order is not { } order || !checks.Any(check => check.Order.Id == order.Id))
        {
            return checks;
        }
        return Array.AsReadOnly(checks.Where(check => check.Order.Id != order.Id).ToArray());
    }

    /// <summary>
    /// A sale counts as completed with status "CashSettled" or SaleStatus.Settled.
    /// </summary>
    internal static bool IsCompleted(SaleSnapshot sale) => sale.Header.Status is "CashSettled" or SaleStatus.Settled;
}
