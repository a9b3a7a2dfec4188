using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.App;

/// <summary>Keeps the product list either fully loaded or as a paged metadata window.</summary>
internal sealed class SaleProductListState(PosProductList? state = null)
{
    public const int PageSize = 16;
    public const int MaximumItems = 48;
    private readonly PosProductList staticState = state ?? new();
    /// <summary>
    /// A non-null window means paged mode; static state is emptied then, and filter, page and count
    /// come from the window.
    /// </summary>
    private ProductListWindowResult? window;
    /// <summary>
    /// While a read is in flight, moves are not served from cache and prefetch merges are refused,
    /// so a stale window is never extended.
    /// </summary>
    private int pendingReads;

    /// <summary>Loads a complete anchored metadata window.</summary>
    public Func<int, string, Task<bool>>? ReadWindowAsync { get; set; }
    public Action<int>? PageMoved { get; set; }
    public ProductListWindowResult? Snapshot => window;
    public bool IsWindowed => window != null;
    /// <summary>Changes whenever the represented state or the shown page changes.</summary>
    public long Revision { get; private set; }
    /// <summary>
    /// DataRevision changes only when items change; Revision also changes on filter and page moves.
    /// </summary>
    public long DataRevision { get; private set; }
    public string Filter => window?.Filter ?? staticState.Filter;
    public int Page => window?.Page ?? staticState.Page;
    public int Count => window?.Total ?? staticState.Count;
    public int PageCount => Pages(Count);
    public IReadOnlyList<PosMenu> Visible => PageItems(Page);

    public IReadOnlyList<PosMenu> PageItems(int page)
    {
        var current = window;
        if (current == null) return staticState.PageItems(page);
        if (page < 0 || page >= PageCount) return [];
        // The window starts at Offset, so page 3 with Offset 32 starts at index 16 in Items; a
        // page outside the window returns empty.
        long start = (long)page * PageSize - current.Offset;
        long count = Math.Min(PageSize, current.Total - (long)page * PageSize);
        if (start < 0 || start + count > current.Items.Count) return [];
        return current.Items.Skip((int)start).Take((int)count).ToArray();
    }

    public void ApplyWindow(ProductListWindowResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(result.Items);
        // A window must be page-aligned, hold exactly min(48, Total - Offset) items, and cover the
        // requested page plus its neighbours.
        if (result.Total < 0 || result.Offset < 0 || result.Offset % PageSize != 0
            || result.Offset > result.Total || result.Page < 0 || result.Page >= Pages(result.Total)
            || result.Items.Count > MaximumItems
            || result.Items.Count != Math.Min(MaximumItems, result.Total - result.Offset)
            || !CoversPageAndNeighbors(result, result.Page))
            throw new ArgumentException("The product metadata window is incomplete.", nameof(result));
        // Items are copied, so later changes to the caller's list do not reach the window, and the
        // filter is stored normalized so comparisons with Normalize(value) match.
        var normalized = result with { Filter = Normalize(result.Filter), Items = Array.AsReadOnly(result.Items.ToArray()) };
        staticState.Load([]);
        window = normalized;
        Revision++;
        DataRevision++;
    }

    public void Load(IReadOnlyList<PosMenu> items)
    {
        staticState.Load(items);
        window = null;
        Revision++;
        DataRevision++;
    }

    /// <summary>Refreshes unfiltered full metadata without disturbing active windows.</summary>
    public void Refresh(IReadOnlyList<PosMenu> items)
    {
        if (IsWindowed) return;
        staticState.Refresh(items);
        Revision++;
        DataRevision++;
    }
    public void SetFilter(string? value)
    {
        if (IsWindowed) return;
        staticState.SetFilter(value);
        Revision++;
    }
    public void Move(int direction)
    {
        if (IsWindowed) return;
        int before = staticState.Page;
        staticState.Move(direction);
        if (before != staticState.Page) Revision++;
    }

    public bool CanMoveFromCache(int direction)
    {
        int target = Page + Math.Sign(direction);
        return target >= 0 && target < PageCount && (window == null || (pendingReads == 0 && CoversPage(window, target)));
    }
    public Task<bool> ChangeFilterAsync(string? value)
    {
        string normalized = Normalize(value);
        // The same filter with no read pending needs no work; while a read is pending, the same
        // filter is requested again so it wins over the earlier one.
        if (normalized == Filter && pendingReads == 0) return Task.FromResult(true);
        if (!IsWindowed)
        {
            SetFilter(normalized);
            return Task.FromResult(true);
        }
        // A filter change in paged mode always refetches from page 0.
        return ReadWindow(0, normalized);
    }
    public Task<bool> MoveAsync(int direction)
    {
        direction = Math.Sign(direction);
        int target = Page + direction;
        if (direction == 0 || target < 0 || target >= PageCount) return Task.FromResult(false);
        var current = window;
        if (current == null) { Move(direction); PageMoved?.Invoke(direction); return Task.FromResult(true); }
        if (pendingReads == 0 && CoversPage(current, target))
        {
            window = current with { Page = target };
            Revision++;
            PageMoved?.Invoke(direction);
            return Task.FromResult(true);
        }
        // A page outside the window, or any pending read, forces a fetch anchored at the target
        // page.
        return ReadForMove(target, Filter, Page);
    }

    /// <summary>Identifies the contiguous page to fetch beyond the edge of the current window.</summary>
    public bool TryGetPrefetchPage(int direction, out int page, out PosMenu? boundary)
    {
        page = 0;
        boundary = null;
        direction = Math.Sign(direction);
        var current = window;
        if (current == null || pendingReads != 0 || direction == 0 || current.Items.Count == 0) return false;
        // Prefetch is needed only when the page two steps away is not already cached.
        int adjacentPage = Math.Clamp(current.Page + 2 * direction, 0, Pages(current.Total) - 1);
        if (CoversPage(current, adjacentPage)) return false;
        if (direction > 0)
        {
            int start = current.Offset + current.Items.Count;
            // A forward fetch is allowed only when the window ends on a page boundary before
            // Total; a short final page means nothing more can be fetched.
            if (start >= current.Total || start % PageSize != 0) return false;
            page = start / PageSize;
            boundary = current.Items[^1];
        }
        else
        {
            if (current.Offset < PageSize) return false;
            page = current.Offset / PageSize - 1;
            boundary = current.Items[0];
        }
        return true;
    }

    /// <summary>Appends or prepends a contiguous page, keeping the window within its maximum size.</summary>
    public bool TryMergePrefetchedPage(ProductListWindowResult expected, ProductListWindowResult incoming, bool forward)
    {
        var current = window;
        if (current == null || expected == null || incoming == null || incoming.Items == null || pendingReads != 0
            || !ReferenceEquals(expected.Items, current.Items)
            || expected.Offset != current.Offset || expected.Total != current.Total
            || !string.Equals(expected.Filter, current.Filter, StringComparison.Ordinal)
            || incoming.Total != current.Total || !string.Equals(incoming.Filter, current.Filter, StringComparison.Ordinal)
            || incoming.Offset < 0 || incoming.Offset >= current.Total || incoming.Offset % PageSize != 0
            || incoming.Page != incoming.Offset / PageSize
            || incoming.Items.Count != Math.Min(PageSize, current.Total - incoming.Offset))
            return false;
        int expectedOffset = forward ? current.Offset + current.Items.Count : current.Offset - PageSize;
        if (incoming.Offset != expectedOffset || current.Items.Count == 0) return false;
        var ids = new HashSet<int>();
        // A null item or a repeated Id across the existing and incoming items rejects the merge.
        foreach (var item in current.Items.Concat(incoming.Items))
            if (item == null || !ids.Add(item.Id)) return false;

        // One page is dropped from the far end to keep at most 48 items: forward drops the first
        // 16, backward keeps the first 32.
        var items = forward
            ? current.Items.Skip(PageSize).Concat(incoming.Items).ToArray()
            : incoming.Items.Concat(current.Items.Take(MaximumItems - PageSize)).ToArray();
        int merged = forward ? current.Offset + PageSize : incoming.Offset;
        var result = current with { Offset = merged, Items = Array.AsReadOnly(items) };
        // The merged window must still hold the current page, otherwise the visible page would go
        // empty.
        if (items.Length > MaximumItems || !CoversPage(result, current.Page)) return false;
        window = result;
        // Revision is not changed here because the shown page is unchanged.
        DataRevision++;
        return true;
    }

    private async Task<bool> ReadForMove(int page, string filter, int previousPage)
    {
        bool moved = await ReadWindow(page, filter);
        // The move is reported only if the window still holds the same filter afterward, since
        // another filter read may have replaced it in the meantime.
        if (moved && IsWindowed && Filter == filter && Page != previousPage)
            PageMoved?.Invoke(Math.Sign(Page - previousPage));
        return moved;
    }

    private async Task<bool> ReadWindow(int page, string filter)
    {
        var read = ReadWindowAsync;
        if (read == null) return false;
        pendingReads++;
        // The count is decremented in finally so a failed read cannot leave moves blocked.
        try { return await read(page, filter); }
        finally { pendingReads--; }
    }

    private static bool CoversPageAndNeighbors(ProductListWindowResult current, int page)
    {
        // The range runs from the page before to the end of the page after, cut off at Total: page
        // 0 of 40 items needs 0 to 32.
        long start = Math.Max(0, page - 1L) * PageSize;
        long end = Math.Min(current.Total, (page + 2L) * PageSize);
        return start >= current.Offset && end <= (long)current.Offset + current.Items.Count;
    }
    private static bool CoversPage(ProductListWindowResult current, int page)
    {
        long start = (long)page * PageSize;
        long end = Math.Min(current.Total, start + PageSize);
        return start >= current.Offset && end <= (long)current.Offset + current.Items.Count;
    }
    /// <summary>
    /// The sum is done in long so a count near int.MaxValue does not overflow before the division.
    /// </summary>
    private static int Pages(int count) => Math.Max(1, (int)((count + PageSize - 1L) / PageSize));
    private static string Normalize(string? value) => (value ?? "").Trim().ToUpperInvariant();
}
