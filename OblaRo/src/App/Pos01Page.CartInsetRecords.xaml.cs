/*
 * Declares nested record types inside Pos01Page that hold snapshot data for measuring the cart
 * inset: ancestor chains with bounds, layout slots, heights and spacing, plus scroll values. The
 * CA1416 platform-compatibility warning is suppressed only around these declarations.
 */
using Microsoft.Maui.Graphics;

namespace OblaRo.App
{
#pragma warning disable CA1416
    public sealed partial class Pos01Page : ModalHostPage
    {
        private sealed partial record CartInsetMeasurement;

        /// <summary>
        /// Pairs native desired height with managed height and HeightRequest per ancestor; Margin,
        /// Padding and GridRows are kept as text.
        /// </summary>
        private sealed record CartInsetAncestor(
            int Depth,
            string ManagedType,
            string NativeType,
            global::Microsoft.Maui.Graphics.Rect Bounds,
            global::Microsoft.Maui.Graphics.Rect LayoutSlot,
            double NativeDesiredHeight,
            double ManagedHeight,
            double HeightRequest,
            string Margin,
            string Padding,
            string GridRows,
            double RowSpacing
        );
        /// <summary>
        /// ExplicitClip is nullable, so an ancestor without a clip rectangle is recorded as null
        /// beside its ClipType.
        /// </summary>
        private sealed record CartInsetNativeAncestor(
            int Depth,
            string NativeType,
            global::Microsoft.Maui.Graphics.Rect Bounds,
            global::Microsoft.Maui.Graphics.Rect LayoutSlot,
            double DesiredHeight,
            string ClipType,
            global::Microsoft.Maui.Graphics.Rect? ExplicitClip
        );
        private readonly partial record struct CartScrollPosition(
            double Height,
            double Extent,
            double Maximum,
            double Offset
        );
    }
#pragma warning restore CA1416
}
