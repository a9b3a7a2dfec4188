/*
 * Builds a split-panel preview of one saved check: it reads the check, gathers modifier catalogs
 * for the products in its modifier groups, caches the result and passes it to the split panel. The
 * local Current check drops any result once the session, the split generation or the mode changes.
 * Reads are keyed by order and generation.
 */
using OblaRo.Core;
using System.Windows;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    private async void LoadRestaurantSplitPreviewAsync(NamedOrderLink order)
    {
        if (_restaurantMode != "split" || !_restaurantReady) return;
        RestaurantWorkspaceView? available = _restaurantView;
        if (available == null || !available.Checks.Any(item =>
            item.Order == order)) return;
        // HashSet.Add returns false when this order and generation pair is already in flight, so a
        // repeat call returns while the first read runs; finally frees the pair.
        if (!_restaurantSplitReads.Add((order,
                _restaurantSplitGeneration))) return;
        var original = _original;
        var generation = _restaurantSplitGeneration;
        var saleId = _cart.Current.Header.SaleId;
        _restaurantSplitMetadata ??=
            CancellationTokenSource.CreateLinkedTokenSource(
                _lifetime.Token);
        var token = _restaurantSplitMetadata.Token;
        bool Current() => original == _original &&
            generation == _restaurantSplitGeneration && _restaurantMode == "split";
        try
        {
            var snapshot = await _cart.ReadRestaurantCheckAsync(order);
            if (!Current()) return;
            var missing = new Dictionary<int, PosModifierCatalog>(
                _restaurantTracks);
            // Roots are the modifier groups that hold at least one line with a parent, and
            // products are the positive ids of every line in those groups. For example, product 7
            // in root A plus modifier 12 with a parent in root A gives roots {A} and products {7,
            // 12}.
            var roots = snapshot.Lines.Where(
                item => item.ModifierParentId != Guid.Empty)
                .Select(item => item.ModifierRootId).ToHashSet();
            var products = snapshot.Lines.Where(item =>
                    roots.Contains(item.ModifierRootId) &&
                    item.Id > 0)
                .Select(item => item.Id).ToHashSet();
            foreach (var found in missing.Keys.Where(
                item => !products.Contains(item)).ToArray())
                missing.Remove(found);
            using var timeout =
                CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(12));
            foreach (var id in products)
            {
                if (missing.ContainsKey(id)) continue;
                try
                {
                    var catalog = await Task.Run(
                        () => original!.Catalog.LoadModifiersAsync(id, timeout.Token),
                        timeout.Token).WaitAsync(timeout.Token);
                    if (!Current()) return;
                    if (catalog.ProductId == id) missing[id] = catalog;
                }
                catch (Exception)
                {
                    if (!Current()) return;
                    // A failed load skips only that product, but once the shared 12-second budget
                    // is spent the loop stops and the preview uses the catalogs gathered so far.
                    if (timeout.IsCancellationRequested) break;
                }
            }
            if (!Current()) return;
            _restaurantSplitPreviews[order.Id] = (
                order, snapshot, missing);
            // Past 48 cached previews, one entry other than this order is removed. The Guid.Empty
            // test covers the case where no other key was found.
            if (_restaurantSplitPreviews.Count > 48)
            {
                var stale = _restaurantSplitPreviews.Keys.FirstOrDefault(
                    id => id != order.Id);
                if (stale != Guid.Empty)
                    _restaurantSplitPreviews.Remove(stale);
            }
            _restaurantSplit.SetPreview(order, snapshot, missing);
        }
        catch (Exception)
        {
            if (original == _original &&
                generation == _restaurantSplitGeneration &&
                _restaurantMode == "split")
                _restaurantSplit.ShowPreviewError(
                    order, "Items could not be read.");
        }
        finally
        {
            _restaurantSplitReads.Remove((order, generation));
        }
    }
}
