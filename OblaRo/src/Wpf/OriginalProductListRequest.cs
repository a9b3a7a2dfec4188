/*
 * Builds and identifies product-list requests for a point-of-sale session, either from a menu's
 * explicit product source or from a menu list id combined with the installation's touch section.
 * Reads and prefetches go through ProductListLoading.ReadAsync, which is handed a delegate taking
 * a token and choosing the source-based or id-based catalog call. First picks the starting menu,
 * preferring menus whose name reads as a produce list.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.App;
using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.Wpf;

// A menu can carry an explicit product source, so the request identity keeps
// those source coordinates and not just the menu id.
internal sealed record OriginalProductListRequest(
    int Id,
    PosProductListSource Source)
{
    /// <summary>
    /// When the menu has no product source, the request id comes from menu.List and Source stays
    /// null; otherwise the menu's own Id is used with its source.
    /// </summary>
    public static OriginalProductListRequest FromMenu(PosMenu menu)
        => new(menu.ProductSource is null ? menu.List : menu.Id, menu.ProductSource!);

    /// <summary>
    /// Related section ids are sorted, so the same set in any order gives one key; a null source
    /// gives, for Id 7 and touch section 3, "menu:7:section:3".
    /// </summary>
    public string Key(OriginalPosSession original)
        => Source is null
            ? $"menu:{Id}:section:{original.Installation.SectionTouch}"
            : $"source:{(int)Source.Kind}:{Source.Id}:{Source.RelatedSectionId}:"
              + string.Join(",", Source.RelatedSectionIds.Order());

    /// <summary>
    /// The touch section is passed only on the id path, since a source carries its own section
    /// coordinates.
    /// </summary>
    public Task<ProductListWindowResult> ReadAsync(
        OriginalPosSession original,
        int page,
        string filter,
        CancellationToken cancellation)
        => ProductListLoading.ReadAsync(token =>
            Source is null
                ? original.Catalog.MenuWindowAsync(
                    Id,
                    original.Installation.SectionTouch,
                    page,
                    filter,
                    token)
                : original.Catalog.MenuWindowAsync(Source, page, filter, token),
            cancellation);

    /// <summary>
    /// Filter and total come from the earlier snapshot, so the prefetched page matches the window
    /// already shown.
    /// </summary>
    public Task<ProductListWindowResult> PrefetchAsync(
        OriginalPosSession original,
        int page,
        ProductListWindowResult snapshot,
        PosMenu boundary,
        bool forward,
        CancellationToken cancellation)
        => ProductListLoading.ReadAsync(token =>
            Source is null
                ? original.Catalog.MenuPrefetchPageAsync(
                    Id,
                    original.Installation.SectionTouch,
                    page,
                    snapshot.Filter,
                    snapshot.Total,
                    boundary,
                    forward,
                    token)
                : original.Catalog.MenuPrefetchPageAsync(
                    Source,
                    page,
                    snapshot.Filter,
                    snapshot.Total,
                    boundary,
                    forward,
                    token),
            cancellation);

    public static OriginalProductListRequest? First(OriginalPosSession original)
    {
        // Restaurant and kiosk installations get no starting list.
        if (original.Installation.Restaurant || original.Installation.Kiosk)
            return null;
        // Only menus with a source or a positive List can produce a request; a missing menu
        // collection yields an empty array.
        var rows = original.Installation.Menu?
            .Where(menu => menu.ProductSource is not null || menu.List > 0)
            .OrderBy(menu => menu.Id)
            .ToArray() ?? [];
        if (rows.Length == 0)
            return null;
        // Priority: top-level produce menu, then any produce menu, then the last-used key, then
        // the lowest Id.
        var selected = rows.FirstOrDefault(menu => menu.Parent == 0 && ProduceListMenu(menu))
            ?? rows.FirstOrDefault(ProduceListMenu)
            ?? rows.FirstOrDefault(menu => FromMenu(menu).Key(original) ==
                                           original.LastProductListKey)
            ?? rows[0];
        return FromMenu(selected);
    }

    // Compare the logical words of the menu name so padding and repeated gaps
    // between those words cannot misidentify the menu.
    internal static bool ProduceListMenu(PosMenu menu)
    {
        // Splitting on null breaks on whitespace, so "  produce   list " becomes "produce list".
        var logicalName = string.Join(" ", menu.Name.Split((char[]?)null,
            StringSplitOptions.RemoveEmptyEntries));
        return logicalName.Equals("PRODUCE LIST", StringComparison.OrdinalIgnoreCase)
            || logicalName.Equals("PRODUCE", StringComparison.OrdinalIgnoreCase);
    }
}
