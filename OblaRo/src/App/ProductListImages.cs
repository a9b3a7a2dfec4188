/*
 * Resolves product image names to existing local files and gathers the image names for a
 * product-list page and its neighbours. Both list state types share one windowing routine.
 */
using OblaRo.Core;

namespace OblaRo.App;

internal static class ProductImages {
    public static string? Resolve(string root, string? name) {
        // A relative name is resolved under root. Super-lite mode, a blank name, a non-local path
        // or a missing file all yield null, as do path or access errors.
        if (AppAppearance.IsSuperLite || string.IsNullOrWhiteSpace(name)) return null;
        try {
            string path = Path.IsPathFullyQualified(name) ? name : Path.Combine(root, name);
            return LocalProductPhotoFile.IsLocal(path) && File.Exists(path) ? path : null;
        } catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException or UnauthorizedAccessException) {
            return null;
        }
    }
}

internal static class ProductListImageNames {
    internal static string[] Window(PosProductList state)
        => Window(state.Page, state.PageItems);

    internal static string[] Window(SaleProductListState state)
        => Window(state.Page, state.PageItems);

    /// <summary>
    /// Takes images from the current page first, then the previous and next pages, e.g. for page 3
    /// the order is 3, 2, 4. Blanks and case-insensitive duplicates are dropped, and at most 48
    /// names are returned.
    /// </summary>
    static string[] Window(
        int page,
        Func<int, IReadOnlyList<PosMenu>> pageItems)
    => new[] { page, page - 1, page + 1 }
            .SelectMany(pageItems)
            .Select(item => item.Image)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(48)
            .ToArray();
}
