using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
#if WINDOWS
using Windows.System;
#endif

namespace OblaRo.App;

public partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Snapshot of the checkout screen's measured regions, taken together so sizes of the page,
    /// status and balance areas, footer and notice can be compared in one place.
    /// </summary>
    private sealed partial record CartScreenMeasurement(
        Rect Page,
        Rect Main,
        Rect Right,
        Rect RightStage,
        Rect Footer,
        Rect Status,
        Rect StatusInner,
        Rect BalanceFrame,
        Rect BalanceInner,
        bool PanelsVisible,
        IReadOnlyList<CartScreenControl> BalanceText,
        IReadOnlyList<CartScreenControl> StatusIcons,
        IReadOnlyList<CartScreenControl> BottomButtons,
        IReadOnlyList<CartScreenControl> ButtonText,
        IReadOnlyList<CartScreenControl> FooterText,
        CartScreenControl Notice,
        CartScreenControl NoticeAction,
        IReadOnlyList<CartScreenControl> NoticeText);

    /// <summary>
    /// Snapshot of the cart list's sizing and scroll state, with both the platform values and the
    /// managed ones side by side, plus the managed, viewport-child and native container chains, so
    /// a gap below the last row can be traced to the layer that adds it.
    /// </summary>
    private sealed partial record CartInsetMeasurement(
        Rect Row,
        Rect Viewport,
        Rect? Authorization,
        double BottomGap,
        double RowHeight,
        double ViewportHeight,
        double ExtentHeight,
        double ScrollableHeight,
        double VerticalOffset,
        double ManagedScrollY,
        double ManagedViewportHeight,
        double ManagedContentHeight,
        double TableHeight,
        double ExpectedContentHeight,
        double BeforeSpace,
        double AfterSpace,
        int MountedRows,
        string ViewportSource,
        Rect CartFrame,
        Rect CartFrameInner,
        Rect VisibleViewport,
        double VisibleBottomGap,
        IReadOnlyList<CartInsetAncestor> ManagedAncestors,
        IReadOnlyList<CartInsetAncestor> ViewportChildren,
        IReadOnlyList<CartInsetNativeAncestor> NativeAncestors);
}
