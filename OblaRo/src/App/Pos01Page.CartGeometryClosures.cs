/*
 * Measures the native cart viewport and the whole cart screen during a probe run, appends each
 * result to JSON files in the probe folder, and asserts geometric rules through probe.Check.
 * MeasureNativeCartInsetAsync polls until a row and the viewport have settled, checks them, then
 * hands off to MeasureAndValidateScreenAsync for the screen-wide checks. CartScreenGeometry turns
 * views into rectangles relative to one native root and decides visibility and containment by
 * walking ancestors. CartRowReveal and CartOffsetRequest capture page state when a scroll request
 * starts, and their IsCurrent methods compare it with the page's live fields so stale asynchronous
 * work stops early. CartRowReveal.Settle moves the scroll toward TargetOffset and finishes once
 * two consecutive readings agree.
 */
using System.Text.Json;
using OblaRo.Core;
using OblaRo.DatabaseUpgrade;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Polls up to 35 times, 40 ms apart, forcing a native layout pass each time, until the
    /// measured row sits inside the viewport and the viewport sits inside the frame. If no attempt
    /// qualifies, the last measurement is still recorded and checked, so the checks below report
    /// the failure.
    /// </summary>
    async Task MeasureNativeCartInsetAsync(string phase, int target, bool requireBottomGap = false)
    {
        // The wait key joins sizeName, count and phase with hyphens, so each size, row count and
        // phase pairs with its own probe signal.
        await probe.WaitForAsync(sizeName + "-" + count + "-" + phase);
        CartInsetMeasurement measurements = null;
        for (int attempt = 0; attempt < 35; attempt++)
        {
            await Task.Delay(40);
            (Handler?.PlatformView as Microsoft.UI.Xaml.UIElement)?.UpdateLayout();
            measurements = MeasureCartInset(this, target);
            // Because && binds tighter than ||, requireBottomGap adds two conditions at once: the
            // visible bottom gap must reach the inset and the offset must equal the scrollable
            // height.
            if (measurements is not null &&
                measurements.RowHeight > 0 &&
                measurements.Row.Top >= measurements.Viewport.Top - 1 &&
                measurements.Row.Bottom <= measurements.VisibleViewport.Bottom + 1 &&
                measurements.Viewport.Bottom <= measurements.CartFrameInner.Bottom + 1 &&
                (!requireBottomGap || measurements.VisibleBottomGap >= CartBottomInset - 1 &&
                    Math.Abs(measurements.VerticalOffset - measurements.ScrollableHeight) <= 1))
            {
                break;
            }
        }

        probe.Check(measurements is not null,
            "Native cart row and viewport exist: " + sizeName + "/" + count + "/" + phase);
        // One unit of slack absorbs rounding between managed and native layout values; the
        // presenter comparison below allows twice this.
        const double geometryTolerance = 1;
        // The anonymous record joins the shared list, and the whole list is rewritten each time,
        // so measurements.json always holds every phase measured so far.
        probe.measurements.Add(new
        {
            size = sizeName,
            count,
            target,
            phase,
            cartBottomInset = CartBottomInset,
            measurements
        });
        await File.WriteAllTextAsync(Path.Combine(probe.folder, "measurements.json"),
            JsonSerializer.Serialize(probe.measurements, probe.json));
        // Each managed ancestor's drawn bounds must not extend below or be taller than the layout
        // slot it was given.
        probe.Check(
            measurements.ManagedAncestors.All(parent =>
                parent.Bounds.Bottom <= parent.LayoutSlot.Bottom + geometryTolerance &&
                parent.Bounds.Height <= parent.LayoutSlot.Height + geometryTolerance),
            "SaleBox ancestors remain within their assigned screen areas: " +
            sizeName + "/" + count + "/" + phase);
        probe.Check(
            measurements.Viewport.Top >= measurements.CartFrameInner.Top - geometryTolerance &&
            measurements.Viewport.Bottom <= measurements.CartFrameInner.Bottom + geometryTolerance,
            "Native scroll viewport stays inside the real SaleBox border: " +
            sizeName + "/" + count + "/" + phase);
        probe.Check(
            measurements.Row.Top >= measurements.VisibleViewport.Top - geometryTolerance &&
            measurements.Row.Bottom <= measurements.VisibleViewport.Bottom + geometryTolerance,
            "Complete native row stays inside the visible SaleBox viewport: " +
            sizeName + "/" + count + "/" + phase);
        // Compares the measured viewport rectangle with the height the scroll presenter itself
        // reports.
        probe.Check(
            Math.Abs(measurements.Viewport.Height - measurements.ViewportHeight) <= geometryTolerance * 2,
            "Native presenter agrees with the scroll viewport height: " +
            sizeName + "/" + count + "/" + phase);
        if (requireBottomGap)
        {
            probe.Check(measurements.VisibleBottomGap >= CartBottomInset - geometryTolerance,
                "Last row leaves the required gap above the real SaleBox border: " + sizeName + "/" + count + "/" + phase);
            probe.Check(Math.Abs(measurements.VerticalOffset - measurements.ScrollableHeight) <= geometryTolerance,
                "Last row reaches the actual native scroll end: " + sizeName + "/" + count + "/" + phase);
            // The property pattern fails when Authorization is null, so a missing annotation fails
            // this check rather than skipping it. The annotation must also end at least
            // CartBottomInset above the visible bottom.
            probe.Check(
                measurements.Authorization is { } annotation &&
                annotation.Top >= measurements.Row.Top - geometryTolerance &&
                annotation.Bottom <= measurements.Row.Bottom + geometryTolerance &&
                annotation.Bottom <= measurements.VisibleViewport.Bottom -
                    CartBottomInset + geometryTolerance,
                "Last authorization annotation remains fully inside its row and real SaleBox border: " +
                sizeName + "/" + count + "/" + phase);
        }
        // Estimates how many rows fill the viewport from a row height of at least 48. For example,
        // ViewportHeight 500 and factor 1.5 give a row height of 60 and ceil(8.33) = 9 rows, so up
        // to 19 mounted swipe rows pass.
        int cartViewportRows = (int)Math.Ceiling(measurements.ViewportHeight /
            Math.Max(48, 40 * factor));
        probe.Check(swipeRows.Count <= cartViewportRows + 10,
            "Mounted rows remain bounded by the viewport: " + sizeName + "/" + count + "/" + phase);
        // Reference equality means that any replacement of the current sale snapshot fails, even
        // one with equal content.
        probe.Check(ReferenceEquals(session.Current, snapshot),
            "Viewport changes preserve the entire synthetic sale: " + sizeName + "/" + count + "/" + phase);
        await MeasureAndValidateScreenAsync(phase);
    }

    /// <summary>
    /// Forces layout, measures the screen, rewrites screen-measurements.json with every entry so
    /// far, and runs ValidateCartScreen. Its callback adds the size, count and phase to each
    /// message.
    /// </summary>
    async Task<CartScreenMeasurement> MeasureAndValidateScreenAsync(string phase)
    {
        (Handler?.PlatformView as Microsoft.UI.Xaml.UIElement)?.UpdateLayout();
        CartScreenMeasurement measurement = MeasureCartScreen(this);
        probe.screenMeasurements.Add(new { size = sizeName, count, phase, measurement });
        await File.WriteAllTextAsync(
            Path.Combine(probe.folder, "screen-measurements.json"),
            JsonSerializer.Serialize(probe.screenMeasurements, probe.json));
        ValidateCartScreen(measurement, (condition, message) =>
            probe.Check(condition, message + ": " + sizeName + "/" + count + "/" + phase));
        return measurement;
    }

    /// <summary>
    /// Holds the native root used as the shared coordinate space; nativeRoot and page must be
    /// assigned before any method is called.
    /// </summary>
    private sealed class CartScreenGeometry
    {
        public Microsoft.UI.Xaml.FrameworkElement nativeRoot;
        public Pos01Page page;

        /// <summary>
        /// The origin comes from transforming (0,0) into root coordinates, while the size is the
        /// element's own ActualWidth and ActualHeight.
        /// </summary>
        internal Microsoft.Maui.Graphics.Rect NativeRect(Microsoft.UI.Xaml.FrameworkElement native)
        {
            Windows.Foundation.Point origin = native.TransformToVisual(nativeRoot).TransformPoint(new Windows.Foundation.Point());
            return new(origin.X, origin.Y, native.ActualWidth, native.ActualHeight);
        }

        /// <summary>
        /// A view without a native FrameworkElement yields Rect.Zero, which Control then treats as
        /// not visible.
        /// </summary>
        internal Microsoft.Maui.Graphics.Rect ManagedRect(Microsoft.Maui.Controls.View view) =>
            view.Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement native
                ? NativeRect(native)
                : Microsoft.Maui.Graphics.Rect.Zero;

        /// <summary>
        /// Walks Parent links from the view up to and including the page. Any ancestor that is
        /// hidden, fully transparent, natively collapsed or zero-sized clears visible. Any ancestor
        /// other than the view whose native rectangle or clip does not contain the view's bounds
        /// clears insideContent.
        /// </summary>
        internal CartScreenControl Control(Microsoft.Maui.Controls.View view, string name)
        {
            Microsoft.Maui.Graphics.Rect bounds = ManagedRect(view);
            bool visible = view.Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement &&
                bounds.Width > 0 && bounds.Height > 0;
            bool insideContent = true;
            for (Microsoft.Maui.Controls.Element ancestor = view; ancestor is not null; ancestor = ancestor.Parent)
            {
                if (ancestor is Microsoft.Maui.Controls.VisualElement visualAncestor &&
                    (!visualAncestor.IsVisible || visualAncestor.Opacity <= 0))
                {
                    visible = false;
                }

                if (ancestor is Microsoft.Maui.Controls.VisualElement ve &&
                    ve.Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement native)
                {
                    if (native.Visibility != Microsoft.UI.Xaml.Visibility.Visible ||
                        native.ActualWidth <= 0 || native.ActualHeight <= 0)
                    {
                        visible = false;
                    }

                    // A clip contains drawing, but not layout assignment. Text may
                    // therefore report a clipped drawing rectangle even though its
                    // measured rectangle still crosses the wrong visible boundary.
                    if (!ReferenceEquals(ancestor, view) && !CartScreenContains(NativeRect(native), bounds))
                    {
                        insideContent = false;
                    }

                    // The clip is in the element's local coordinates, so TransformBounds maps it
                    // into root coordinates before the containment test.
                    Microsoft.UI.Xaml.Media.RectangleGeometry clip = native.Clip;
                    if (clip is not null)
                    {
                        Windows.Foundation.Rect clipped = native.TransformToVisual(nativeRoot).TransformBounds(clip.Rect);
                        if (!CartScreenContains(new(clipped.X, clipped.Y, clipped.Width, clipped.Height), bounds))
                        {
                            insideContent = false;
                        }
                    }
                }

                // Stopping at the page keeps elements above it from affecting the result.
                if (ReferenceEquals(ancestor, page))
                {
                    break;
                }
            }
            return new(name, bounds, visible, insideContent);
        }

        /// <summary>
        /// Only Labels with non-whitespace text are collected, and each label's text becomes its
        /// control name.
        /// </summary>
        internal CartScreenControl[] TextControls(Microsoft.Maui.IVisualTreeElement parent) =>
            VisualDescendants(parent).OfType<Microsoft.Maui.Controls.Label>()
                .Where(label => !string.IsNullOrWhiteSpace(label.Text))
                .Select(label => Control(label, label.Text!)).ToArray();

        /// <summary>
        /// Removes the stroke from each side and then the padding. For example, outer
        /// (10,20,200,100) with stroke 2 and padding 8 on every side gives (20,30,180,80); widths
        /// and heights are clamped at zero.
        /// </summary>
        internal Microsoft.Maui.Graphics.Rect Content(Microsoft.Maui.Controls.Border border)
        {
            Microsoft.Maui.Graphics.Rect outer = ManagedRect(border);
            double frame = border.StrokeThickness;
            return new(
                outer.Left + frame + border.Padding.Left,
                outer.Top + frame + border.Padding.Top,
                Math.Max(0, outer.Width - 2 * frame - border.Padding.HorizontalThickness),
                Math.Max(0, outer.Height - 2 * frame - border.Padding.VerticalThickness));
        }

        /// <summary>
        /// Only visibility matters here, so the name is left empty.
        /// </summary>
        internal bool Displayed(Microsoft.Maui.Controls.View view) =>
            Control(view, "").Visible;

        internal CartScreenControl ControlButton(GlossyButton button) =>
            Control(button, button.Caption);
    }

    /// <summary>
    /// Snapshot of one reveal request: the request number, the selected line id and its LineId, the
    /// scroll and table instances, and the sale id at the moment of the request.
    /// </summary>
    private sealed class CartRowReveal
    {
        public Pos01Page page;
        public long request;
        public int id;
        public Microsoft.Maui.Controls.ScrollView scroll;
        public Microsoft.Maui.Controls.VerticalStackLayout table;
        public Guid? saleId;
        public Guid lineId;
        public bool highlightAcceptedItem;

        /// <summary>
        /// True only while the page is active, the request is still the latest, the same line is
        /// selected, and the same scroll and table instances are in use. The sale must also be
        /// unchanged (a null session matches only a null saleId), CartDisplayLines must still be
        /// the viewport list instance, and the row at the line's index must keep the captured
        /// LineId.
        /// </summary>
        internal bool IsCurrent()
        {
            if (page.active && request == page.cartScrollRequest &&
                page.selectedLine == id &&
                ReferenceEquals(page.cartScroll, scroll) &&
                ReferenceEquals(page.cartTable, table))
            {
                CartSession currentSession = page.session;
                bool sameSale = currentSession is null
                    ? !saleId.HasValue
                    : currentSession.Current.Header.SaleId == saleId;
                if (sameSale &&
                    ReferenceEquals(page.CartDisplayLines, page.cartViewportLines) &&
                    page.cartLineIndexes.TryGetValue(id, out int index))
                {
                    return page.cartViewportLines[index].LineId == lineId;
                }
            }
            return false;
        }

        /// <summary>
        /// Requires id to be in cartLineIndexes, which IsCurrent confirms first. cartRowOffsets[i]
        /// is the top of row i and [i+1] its bottom.
        /// </summary>
        internal double TargetOffset(CartScrollPosition position)
        {
            int index = page.cartLineIndexes[id];
            int[] highlighted = page.highlightedCartLines
                .Where(page.cartLineIndexes.ContainsKey)
                .Select(key => page.cartLineIndexes[key])
                .ToArray();
            int first = highlighted.Length == 0 ? index : highlighted.Min();
            int last = highlighted.Length == 0 ? index : highlighted.Max();
            double top = page.cartRowOffsets[first];
            double bottom = page.cartRowOffsets[last + 1];
            // If the highlighted span is taller than the viewport, only the selected row is
            // revealed.
            if (bottom - top > position.Height)
            {
                first = last = index;
                top = page.cartRowOffsets[first];
                bottom = page.cartRowOffsets[last + 1];
            }
            // The last row jumps to Maximum; a row above the viewport aligns to its top; a row
            // below aligns its bottom. For example, offset 100, height 300 and a row spanning 450
            // to 500 give 500 - 300 = 200. Otherwise the offset is kept.
            return Math.Clamp(
                last == page.cartViewportLines.Count - 1 ? position.Maximum :
                top < position.Offset ? top :
                bottom > position.Offset + position.Height ? bottom - position.Height :
                position.Offset,
                0, position.Maximum);
        }

        /// <summary>
        /// Makes up to 12 attempts 16 ms apart. Each await can let the page change, so IsCurrent is
        /// checked again after every step that yields or computes.
        /// </summary>
        internal async void Settle()
        {
            try
            {
                CartScrollPosition? previous = null;
                int stable = 0;
                for (int attempt = 0; attempt < 12; attempt++)
                {
                    await Task.Delay(16);
                    if (!IsCurrent())
                    {
                        return;
                    }

                    // An unreadable position resets the stability count, so two stable readings
                    // must come in a row.
                    if (!page.TryReadCartScrollPosition(scroll, table, out CartScrollPosition position))
                    {
                        stable = 0;
                        previous = null;
                        continue;
                    }

                    double target = TargetOffset(position);
                    if (!IsCurrent())
                    {
                        return;
                    }

                    // A scroll is requested only when the offset is more than half a unit from the
                    // target.
                    if (Math.Abs(position.Offset - target) > 0.5)
                    {
                        await RequestCartOffset(scroll, target);
                    }

                    if (!IsCurrent())
                    {
                        return;
                    }

                    // The reading after the request must be readable, have the same size as
                    // before, sit at the target, and agree with the managed ScrollY; otherwise the
                    // count starts over.
                    if (!page.TryReadCartScrollPosition(scroll, table, out CartScrollPosition settled) ||
                        !SameCartScrollSize(position, settled) ||
                        Math.Abs(settled.Offset - target) > 0.5 ||
                        Math.Abs(scroll.ScrollY - settled.Offset) > 0.5)
                    {
                        stable = 0;
                        previous = null;
                        continue;
                    }

                    // The count grows only when this reading has the same size as the previous
                    // settled one; the first good reading counts as 1.
                    stable = previous is { } earlier && SameCartScrollSize(earlier, settled) ? stable + 1 : 1;
                    previous = settled;
                    if (stable >= 2)
                    {
                        if (!IsCurrent())
                        {
                            return;
                        }

                        // Rows are realized for the final offset before highlighting, so swipeRows
                        // holds the visible rows looked up below.
                        page.RealizeCartRows(settled.Offset);
                        if (highlightAcceptedItem)
                        {
                            DetailLine[] accepted = page.cartViewportLines.Where(IsAcceptedAddition).ToArray();
                            for (int i = 0; i < accepted.Length; i++)
                            {
                                if (page.swipeRows.TryGetValue(accepted[i].Noline, out CartSwipeRow row))
                                {
                                    // The first and last flags mark the ends of the group of
                                    // accepted additions.
                                    row.HighlightAcceptedItem(i == 0, i == accepted.Length - 1);
                                }
                            }
                        }
                        return;
                    }
                }

                // When all attempts are used and the request is still current but off target, a
                // diagnostic is recorded instead of an exception.
                if (IsCurrent() &&
                    (!page.TryReadCartScrollPosition(scroll, table, out CartScrollPosition final) ||
                        Math.Abs(final.Offset - TargetOffset(final)) > 0.5))
                {
                    UiDiagnostics.Record("Cart scroll settle deferred", null, null, null);
                }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or
                System.Runtime.InteropServices.COMException)
            {
                UiDiagnostics.Record("Cart row reveal unavailable", null, null, ex);
            }
        }

        /// <summary>
        /// Matches lines whose LineId string is in cartAdditionIdentities and whose Borrador is not
        /// 1.
        /// </summary>
        internal bool IsAcceptedAddition(DetailLine line) =>
            page.cartAdditionIdentities.Contains(line.LineId.ToString()) && line.Borrador != 1;
    }

    /// <summary>
    /// Staleness check for a pending offset request, tied to the request number and to the scroll
    /// and table instances, without the line and sale checks of CartRowReveal.
    /// </summary>
    private sealed class CartOffsetRequest
    {
        public Pos01Page page;
        public long request;
        public Microsoft.Maui.Controls.ScrollView scroll;
        public Microsoft.Maui.Controls.VerticalStackLayout table;
        public double offset;

        internal bool IsCurrent() =>
            page.active && request == page.cartScrollRequest &&
            ReferenceEquals(scroll, page.cartScroll) &&
            ReferenceEquals(table, page.cartTable);
    }
}
