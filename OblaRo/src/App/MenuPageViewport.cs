/*
 * Computes carousel geometry for menu pages. Create derives the page width, inset and gap from the
 * viewport. PageWidth and Position then give the width and horizontal start of the current page or
 * an adjacent one.
 */
namespace OblaRo.App;

/// <summary>
/// Carousel geometry for menu pages: page widths, edge insets and the
/// positions that reveal neighbouring menus.
/// </summary>
internal readonly record struct MenuPageViewport(
    double Width, double Inset, double Gap, int Page, int PageCount)
{
    public double Distance =>
        Width + Gap;

    public double PageWidth(int direction = 0)
    {
        int intendedPage = Page + Math.Sign(direction);

        // Only the first and last pages add the inset. With the example values below, page 0 of
        // three pages measures 352 + 24 = 376.
        return Width +
            (intendedPage == 0 ? Inset : 0) +
            (intendedPage == PageCount - 1 ? Inset : 0);
    }

    public double Position(int direction, double offset = 0)
    {
        int intendedPage = Page + Math.Sign(direction);
        double leadingInset = intendedPage == 0 ? 0 : Inset;

        return leadingInset + offset + Math.Sign(direction) * Distance;
    }

    public static MenuPageViewport Create(
        double viewportWidth, double spacing, double scale,
        int pageCount, int page = 0)
    {
        double width = Math.Max(1, viewportWidth);
        double safeSpacing = Math.Clamp(spacing, 0, width / 16);
        const double sourceEdgeReveal = 16;
        const double maximumEdgeReveal = 24;
        const double minimumEdgeReveal = 12;
        // Example: width 400, spacing 8, scale 1 and three pages give inset min(16, 16) = 16 and
        // gap 24. The record then gets Width 352, Inset 24 and Gap 8. A single page gets no inset
        // and no gap.
        double inset = pageCount <= 1
            ? 0
            : Math.Min(
                Math.Clamp(sourceEdgeReveal * scale,
                    minimumEdgeReveal, maximumEdgeReveal),
                width * 0.04);
        double gap = pageCount <= 1 ? 0 : inset + safeSpacing;

        return new MenuPageViewport(
            width - 2 * gap,
            gap,
            safeSpacing,
            Math.Clamp(page, 0, Math.Max(0, pageCount - 1)),
            Math.Max(1, pageCount));
    }
}
