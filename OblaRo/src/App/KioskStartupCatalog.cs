/*
 * Builds the kiosk's startup product list by paging through each distinct section with the read
 * callback and turning each new product into an Item through present. Items keep their section and
 * page, in read order. Barcodes repeated within a section are skipped, but the same barcode may
 * appear again under another section. Cancellation is checked before each page and each product.
 */
using OblaRo.Core;

namespace OblaRo.App;

internal static class KioskStartupCatalog
{
    internal const int PageSize = 24;

    internal sealed record Item(int? CatalogSection, int CatalogPage, string Code, string Name, string Price, string Image);

    internal static async Task<IReadOnlyList<Item>> ReadAsync(
        IEnumerable<int?> sections,
        Func<int?, int, CancellationToken, Task<PosProductSearchPage>> read,
        Func<PosProduct, CancellationToken, Task<(string Price, string Image)>> present,
        CancellationToken cancellation)
    {
        var items = new List<Item>();
        foreach (var section in sections.Distinct())
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (var page = 0;; page++)
            {
                cancellation.ThrowIfCancellationRequested();
                var result = await read(section, page, cancellation);
                foreach (PosProduct product in result.Items.Select(row => row.Product))
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (!seen.Add(product.Barcode)) continue;
                    var (price, image) = await present(product, cancellation);
                    items.Add(new(section, page, product.Barcode, product.Name, price, image));
                }
                if (!result.HasMore) break;
                // Pages 0 through 1000 may be read; if page 1000 still reports more, the section
                // is rejected instead of looping without end.
                if (page >= 1000) throw new InvalidOperationException("This category is too large. Ask a team member to review the menu.");
            }
        }
        return items;
    }
}
