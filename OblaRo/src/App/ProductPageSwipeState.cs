/*
 * Tracks one drag gesture over paged products and turns it into a page step. Begin must come
 * first, then any number of Move calls, then End. The axis locks once movement reaches 10 units.
 * The visual offset is capped at 45% of the width, and End returns -1, 0 or 1.
 */
using System;

namespace OblaRo.App;

internal sealed class ProductPageSwipeState
{
    public bool Active { get; private set; }
    public bool Horizontal { get; private set; }
    public bool Vertical { get; private set; }
    public bool SuppressTap => Horizontal || Vertical;

    private double width;
    private double distance;
    private bool previous;
    private bool next;
    public double Offset { get; private set; }

    public void Begin(double viewportWidth, int page, int pageCount)
    {
        Reset();
        Active = true;
        // Flooring the width at 1 keeps the offset cap and swipe threshold positive.
        width = Math.Max(1, viewportWidth);
        previous = page > 0;
        next = page + 1 < pageCount;
    }

    public void Move(double dx, double dy)
    {
        if (!Active || !double.IsFinite(dx) || !double.IsFinite(dy)) return;
        // The axis is chosen only once per gesture. With dx 14 and dy 10 the gesture is
        // horizontal, since 14 > 13. With dx 13 and dy 10 it is vertical.
        if (!Horizontal && !Vertical && Math.Max(Math.Abs(dx), Math.Abs(dy)) >= 10)
        {
            Horizontal = Math.Abs(dx) > Math.Abs(dy) * 1.3;
            Vertical = !Horizontal;
        }
        if (!Horizontal) return;
        distance = dx;
        bool hasDirectionalNeighbour = dx < 0 ? next : previous;
        // The offset stays 0 when there is no page in the drag direction. With a width of 400 it
        // is capped at ±180.
        Offset = hasDirectionalNeighbour ? Math.Clamp(dx, -width * 0.45, width * 0.45) : 0;
    }

    public int End()
    {
        if (!Active) return 0;
        Active = false;
        // The threshold is 14% of the width, clamped to 48..100. A width of 400 gives 56, 200
        // gives 48, and 1000 gives 100.
        if (!Horizontal || Math.Abs(distance) < Math.Clamp(width * 0.14, 48, 100)) return 0;
        if (distance < 0) return next ? 1 : 0;
        return previous ? -1 : 0;
    }

    public void Reset()
    {
        Horizontal = Vertical = Active = false;
        Offset = distance = 0;
    }

    // Distance between neighbouring page origins, including the spacing gap.
    public static double PageDistance(double viewportWidth, double spacing)
        => Math.Max(1, viewportWidth) + Math.Max(0, spacing);

    /// <summary>
    /// With a width of 400, spacing of 16 and direction -1, an offset of 0 becomes -416.
    /// </summary>
    public static double AdjacentOffset(double currentOffset, double viewportWidth, int direction, double spacing)
        => currentOffset + Math.Sign(direction) * PageDistance(viewportWidth, spacing);
}
