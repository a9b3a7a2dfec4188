/*
 * Keeps a menu list filtered by name and split into pages of 16; Load clears the filter and page,
 * while Refresh keeps the filter and clamps the old page.
 */
namespace OblaRo.Core;

/// <summary>Touch product paging and filtering.</summary>
public sealed class PosProductList
{
    public const int PageSize = 16;
    public string Filter { get; private set; } = "";
    public int Page { get; private set; }
    /// <summary>
    /// Ceiling division, never below one: 0 items give 1 page, 17 give 2.
    /// </summary>
    public int PageCount => Math.Max(1, (filtered.Count + PageSize - 1) / PageSize);
    public int Count => filtered.Count;
    public IReadOnlyList<PosMenu> Visible => PageItems(Page);
    public IReadOnlyList<PosMenu> PageItems(int page) =>
        page >= 0 && page < PageCount ? [.. filtered.Skip(page * PageSize).Take(PageSize)] : [];

    private IReadOnlyList<PosMenu> all = [];
    private IReadOnlyList<PosMenu> filtered = [];

    public void Load(IReadOnlyList<PosMenu> items)
    {
        all = items;
        SetFilter("");
    }

    public void Refresh(IReadOnlyList<PosMenu> items)
    {
        var page = Page;
        all = items;
        SetFilter(Filter);
        Page = Math.Min(page, PageCount - 1);
    }

    public void SetFilter(string value)
    {
        Filter = value.Trim().ToUpperInvariant();
        // Matching ignores case, so uppercasing only changes the stored Filter text.
        filtered = [.. all.Where(x => x.Name.Contains(Filter, StringComparison.OrdinalIgnoreCase))];
        Page = 0;
    }

    /// <summary>
    /// Steps one page by the sign of direction, clamped to the valid range.
    /// </summary>
    public void Move(int direction) => Page = Math.Clamp(Page + Math.Sign(direction), 0, PageCount - 1);
}
