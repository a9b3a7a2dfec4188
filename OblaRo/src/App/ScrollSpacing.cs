using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls.Handlers.Items;
using Microsoft.Maui.Handlers;

namespace OblaRo.App;

/// <summary>
/// Gives scroll content breathing room away from its scroll bars.
/// </summary>
internal static class ScrollSpacing
{
    public const double Gutter = 24;
    /// <summary>
    /// Weak tables mark views already padded so repeated mapper runs don't add the gutter again,
    /// without keeping views alive.
    /// </summary>
    static readonly ConditionalWeakTable<ScrollView, object> paddedScrollViews = new();
#if WINDOWS
    static readonly ConditionalWeakTable<Microsoft.UI.Xaml.Controls.ListViewBase,
        object> paddedLists = new();
#endif
    /// <summary>
    /// Appending twice would register duplicate mappings, so setup runs once.
    /// </summary>
    static bool configured;

    public static void Configure()
    {
        if (configured) return;
        configured = true;
        ScrollViewHandler.Mapper.AppendToMapping("GalaxyScrollSpacing",
            (handler, view) =>
            {
                if (view is not ScrollView scroll ||
                    paddedScrollViews.TryGetValue(scroll, out _)) return;
                paddedScrollViews.Add(scroll, new());
                var padding = scroll.Padding;
                // Room is added only on axes that can scroll and whose bar may show; with a Both
                // orientation each visible bar gets its own gutter.
                bool vertical = scroll.Orientation is
                    ScrollOrientation.Vertical or ScrollOrientation.Both &&
                    scroll.VerticalScrollBarVisibility !=
                    ScrollBarVisibility.Never;
                bool horizontal = scroll.Orientation is
                    ScrollOrientation.Horizontal or ScrollOrientation.Both &&
                    scroll.HorizontalScrollBarVisibility !=
                    ScrollBarVisibility.Never;
                // The gutter is added to existing padding, e.g. a right padding of 10 becomes 34
                // beside a vertical bar.
                scroll.Padding = new Thickness(padding.Left, padding.Top,
                    padding.Right + (vertical ? Gutter : 0),
                    padding.Bottom + (horizontal ? Gutter : 0));
            });
        CollectionViewHandler.Mapper.AppendToMapping("GalaxyScrollSpacing",
            (handler, view) =>
            {
                // Tracked by the native list because the handler can remap the same control;
                // padding it twice would double the gutter.
#if WINDOWS
                if (handler.PlatformView is not { } list ||
                    paddedLists.TryGetValue(list, out _)) return;
                paddedLists.Add(list, new());
#endif
                // Only horizontal linear layouts count as horizontal; any other layout is treated
                // as vertical and gets the right-side gutter.
                bool horizontalList = view.ItemsLayout is ItemsLayout
                {
                    Orientation: ItemsLayoutOrientation.Horizontal
                };
#if WINDOWS
                var padding = list.Padding;
                list.Padding = new Microsoft.UI.Xaml.Thickness(
                    padding.Left, padding.Top,
                    padding.Right + (!horizontalList &&
                        view.VerticalScrollBarVisibility !=
                        ScrollBarVisibility.Never ? Gutter : 0),
                    padding.Bottom + (horizontalList &&
                        view.HorizontalScrollBarVisibility !=
                        ScrollBarVisibility.Never ? Gutter : 0));
#endif
            });
    }
}
