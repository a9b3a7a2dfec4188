/*
 * Pages a catalog after filtering, so every kiosk screen holds pageSize allowed rows even though
 * source pages hold unfiltered rows. ReadAsync starts from the nearest cached cursor at or before
 * the requested screen. It skips the allowed rows of the screens in between and then collects one
 * screen. It caches where the following screen starts.
 */
namespace OblaRo.Core;

// The kiosk screen needs a whole page only after filtering. Each forward cursor
// records the catalog row where the next screen starts.
public sealed class KioskCatalogPager
{
    /// <summary>
    /// Maps a screen number to the source page and row index where that screen begins, and is only
    /// valid for the stored category and capacity.
    /// </summary>
    private readonly Dictionary<int, Cursor> starts = new();
    private int? category;
    private int capacity;

    public void Clear()
    {
        starts.Clear();
        capacity = 0;
    }

    public async Task<PosProductSearchPage> ReadAsync(
        int? section,
        int page,
        int pageSize,
        Func<int, CancellationToken, Task<PosProductSearchPage>> read,
        Func<PosProduct, bool> allowed,
        CancellationToken cancellation)
    {
        if (page is < 0 or > 1_000 || pageSize is < 1 or > 60)
            throw new ArgumentOutOfRangeException(nameof(page));
        // The cache is reused only for the same section and page size. Requesting page 0 discards
        // it.
        Dictionary<int, Cursor> positions = category == section && capacity == pageSize && page != 0
            ? new(starts)
            : [];
        positions[0] = new(0, 0);
        int knownStart = positions.Keys.Where(x => x <= page).Max();
        Cursor cursor = positions[knownStart];
        // For example, requesting screen 5 with a cached start for screen 3 and pageSize 12 skips
        // 24 allowed rows.
        int skip = (page - knownStart) * pageSize;
        List<PosProductSearchRow> items = new(pageSize);
        Cursor next = cursor;
        bool more = false;
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            if (cursor.Page > 1_000)
                throw new InvalidOperationException("This category is too large. Choose another category.");
            PosProductSearchPage source = await read(cursor.Page, cancellation);
            for (int index = cursor.Offset; index < source.Items.Count; index++)
            {
                cancellation.ThrowIfCancellationRequested();
                PosProductSearchRow row = source.Items[index];
                if (!allowed(row.Product)) continue;
                if (skip > 0)
                {
                    skip--;
                    continue;
                }
                // Finding one more allowed row after the screen is full is what sets more to true.
                if (items.Count == pageSize)
                {
                    more = true;
                    break;
                }
                items.Add(row);
                next = new(cursor.Page, index + 1);
            }
            if (more || !source.HasMore) break;
            cursor = new(cursor.Page + 1, 0);
        }
        // When no row follows, any cached starts beyond this screen are dropped.
        if (more) positions[page + 1] = next;
        else foreach (int stale in positions.Keys.Where(x => x > page).ToArray()) positions.Remove(stale);
        // Newer backward screens may be read after an older forward click. Keep
        // the current lineage plus the nearest earlier starts within a fixed
        // cache so touch usage cannot accumulate stale paths.
        while (positions.Count > 64)
            positions.Remove(positions.Keys.Where(x => x != 0).MaxBy(x => Math.Abs(x - page)));
        starts.Clear();
        foreach (KeyValuePair<int, Cursor> position in positions)
            starts.Add(position.Key, position.Value);
        category = section;
        capacity = pageSize;
        return new(items, more);
    }

    private readonly record struct Cursor(int Page, int Offset);
}
