/*
 * Drags ticket cards between stage lanes with either mouse or touch. Handle elements are
 * registered with Attach and lane borders with AddLane; both unregister themselves when they
 * unload. A press on a handle starts a pending gesture, which becomes a drag once the pointer
 * moves past a threshold. While dragging, a ghost adorner follows the pointer, the lane under it
 * is outlined, and a timer scrolls the board near its top or bottom edge. A release over a lane
 * passes the ticket and that lane's stage to the drop callback. Escape, lost capture, unloading
 * and Dispose all end the gesture through Cancel, and only one gesture, mouse or a single touch
 * id, is tracked at a time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.Kitchen;

namespace OblaRo.KitchenDisplay;

internal sealed class TicketDragController : IDisposable
{
    private readonly Window _window;
    /// <summary>
    /// Checked only when a gesture begins, not while one is in progress.
    /// </summary>
    private readonly Func<bool> _enabled;
    private readonly Action<KitchenTicketViewModel, KitchenStage> _drop;
    private readonly Dictionary<FrameworkElement, KitchenTicketViewModel> _handles = new();
    private readonly Dictionary<Border, KitchenStage> _lanes = new();
    /// <summary>
    /// Looked up once by name; if it is not found, auto-scroll does nothing.
    /// </summary>
    private readonly ScrollViewer? _scrollViewer;
    /// <summary>
    /// A 33 ms interval gives roughly 30 ticks a second; the timer runs only while dragging.
    /// </summary>
    private readonly DispatcherTimer _scrollTimer;
    private FrameworkElement? _handle;
    private KitchenTicketViewModel? _ticket;
    private Border? _target;
    /// <summary>
    /// Saved from the highlighted lane so its original border can be put back when the highlight
    /// moves.
    /// </summary>
    private Brush? _oldBrush;
    private Thickness _oldThickness;
    /// <summary>
    /// Press position in window coordinates, used for the drag threshold; _pointer is the latest
    /// position and is also read by the scroll timer.
    /// </summary>
    private Point _origin;
    private Point _pointer;
    /// <summary>
    /// Null for a mouse gesture or when idle; otherwise the id of the one touch device that owns
    /// the gesture.
    /// </summary>
    private int? _touchId;
    /// <summary>
    /// Stays false between the press and the threshold crossing, so a plain tap or click never
    /// drops.
    /// </summary>
    private bool _dragging;
    private AdornerLayer? _layer;
    private DragAdorner? _ghost;

    public TicketDragController(Window window, Func<bool> enabled,
        Action<KitchenTicketViewModel, KitchenStage> drop)
    {
        _window = window;
        _enabled = enabled;
        _drop = drop;
        _window.PreviewKeyDown += KeyDown;
        _scrollViewer = _window.FindName("BoardScroll") as ScrollViewer;
        _scrollTimer = new DispatcherTimer(DispatcherPriority.Input, window.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(33)
        };
        _scrollTimer.Tick += AutoScroll;
    }

    public void Attach(FrameworkElement handle, KitchenTicketViewModel ticket)
    {
        // A repeated Attach is ignored, which keeps the first ticket mapping and prevents
        // duplicate handlers.
        if (_handles.ContainsKey(handle))
            return;
        _handles.Add(handle, ticket);
        // Tunnelling (Preview*) events run before anything could mark them handled.
        handle.PreviewMouseLeftButtonDown += MouseDown;
        handle.PreviewMouseMove += MouseMove;
        handle.PreviewMouseLeftButtonUp += MouseUp;
        handle.PreviewTouchDown += TouchDown;
        handle.PreviewTouchMove += TouchMove;
        handle.PreviewTouchUp += TouchUp;
        handle.LostTouchCapture += LostTouch;
        handle.LostMouseCapture += LostMouse;
        handle.Unloaded += HandleUnloaded;
    }

    public void AddLane(Border lane, KitchenStage stage)
    {
        // TryAdd fails for a lane that is already known, so the Unloaded handler is hooked only
        // once.
        if (_lanes.TryAdd(lane, stage))
            lane.Unloaded += LaneUnloaded;
    }

    private void LaneUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Border lane)
            return;
        // Clears the highlight before the lane is forgotten so its saved border is restored.
        if (_target == lane)
            Highlight(null);
        _lanes.Remove(lane);
        lane.Unloaded -= LaneUnloaded;
    }

    private void HandleUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement handle)
            Detach(handle);
    }

    private void Detach(FrameworkElement handle)
    {
        // Ends a gesture owned by this handle before its handlers are unhooked.
        if (_handle == handle)
            Cancel();
        handle.PreviewMouseLeftButtonDown -= MouseDown;
        handle.PreviewMouseMove -= MouseMove;
        handle.PreviewMouseLeftButtonUp -= MouseUp;
        handle.PreviewTouchDown -= TouchDown;
        handle.PreviewTouchMove -= TouchMove;
        handle.PreviewTouchUp -= TouchUp;
        handle.LostTouchCapture -= LostTouch;
        handle.LostMouseCapture -= LostMouse;
        handle.Unloaded -= HandleUnloaded;
        _handles.Remove(handle);
    }

    private bool Begin(FrameworkElement handle, Point point, int? touchId)
    {
        // Fails when dragging is disabled, the handle is unknown, or the ticket is unavailable. On
        // success, any earlier gesture is cancelled first; the caller takes capture.
        if (!_enabled() || !_handles.TryGetValue(handle, out var ticket) || !ticket.Available)
            return false;
        Cancel();
        _handle = handle;
        _ticket = ticket;
        _origin = point;
        _touchId = touchId;
        return true;
    }

    private void MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Mouse events promoted from stylus or touch carry a StylusDevice and are skipped, as are
        // presses during a touch gesture, so touch is driven only by the touch handlers.
        if (e.StylusDevice is not null || _touchId is not null || sender is not FrameworkElement handle)
            return;
        if (Begin(handle, e.GetPosition(_window), null))
        {
            handle.CaptureMouse();
            e.Handled = true;
        }
    }

    private void MouseMove(object sender, MouseEventArgs e)
    {
        if (_touchId is not null || !ReferenceEquals(_handle, sender))
            return;
        // The button was released without this handle seeing MouseUp, so the gesture is abandoned.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            Cancel();
            return;
        }
        Move(e.GetPosition(_window));
        // Below the threshold the move is left unhandled for other handlers.
        if (_dragging)
            e.Handled = true;
    }

    private void MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_touchId is not null || !ReferenceEquals(_handle, sender))
            return;
        // A release before the threshold leaves _dragging false, so Finish only cancels.
        Finish(e.GetPosition(_window));
        e.Handled = true;
    }

    private void TouchDown(object? sender, TouchEventArgs e)
    {
        // Ignored while any gesture is active, so a second finger cannot take over.
        if (_handle is not null || sender is not FrameworkElement handle)
            return;
        if (Begin(handle, e.GetTouchPoint(_window).Position, e.TouchDevice.Id))
        {
            // Capturing the touch device keeps its move and up events coming to this handle.
            e.TouchDevice.Capture(handle);
            e.Handled = true;
        }
    }

    private void TouchMove(object? sender, TouchEventArgs e)
    {
        if (!ReferenceEquals(_handle, sender) || _touchId != e.TouchDevice.Id)
            return;
        Move(e.GetTouchPoint(_window).Position);
        e.Handled = true;
    }

    private void TouchUp(object? sender, TouchEventArgs e)
    {
        if (!ReferenceEquals(_handle, sender) || _touchId != e.TouchDevice.Id)
            return;
        Finish(e.GetTouchPoint(_window).Position);
        e.Handled = true;
    }

    private void Move(Point point)
    {
        if (_handle is null || _ticket is null)
            return;
        _pointer = point;
        // The threshold is 9 units for mouse and 14 for touch; a touch that has moved 10 units is
        // still pending.
        if (!_dragging && (point - _origin).Length < (_touchId is null ? 9 : 14))
            return;
        if (!_dragging)
        {
            _dragging = true;
            _scrollTimer.Start();
            // The ghost is added only when the window content has an adorner layer; without one
            // the drag still works, just with no ghost.
            if (_window.Content is UIElement surface)
            {
                _layer = AdornerLayer.GetAdornerLayer(surface);
                if (_layer is not null)
                {
                    _ghost = new DragAdorner(surface, _ticket.Heading);
                    _layer.Add(_ghost);
                }
            }
        }
        // Adorners live one level below the window: the mouse delivers window
        // coordinates but the ghost needs them in content space.
        if (_ghost is not null && _window.Content is UIElement content)
            _ghost.Move(_window.TranslatePoint(point, content));

        // Re-evaluated on every move; leaving every lane passes null, which clears the outline.
        Highlight(FindLane(point));
    }

    private void AutoScroll(object? sender, EventArgs e)
    {
        if (!_dragging || _handle is null || _scrollViewer is null || !_scrollViewer.IsVisible)
            return;
        // Scroll only while the pointer is over the scroll viewport.
        var local = _window.TranslatePoint(_pointer, _scrollViewer);
        if (local.X < 0 || local.X > _scrollViewer.ActualWidth ||
            local.Y < 0 || local.Y > _scrollViewer.ActualHeight)
            return;
        // Inside a 56-unit band at either edge the speed ramps linearly: a pointer 28 units from
        // the top gives -0.5, or 11 units per tick, about 330 per second.
        const double edge = 56;
        var speed = local.Y < edge
            ? -Math.Clamp((edge - local.Y) / edge, 0, 1)
            : local.Y > _scrollViewer.ActualHeight - edge
                ? Math.Clamp((local.Y - (_scrollViewer.ActualHeight - edge)) / edge, 0, 1)
                : 0;
        if (speed == 0) return;
        // Clamped to the scrollable range, so at either end the check below sees no change and
        // skips the scroll.
        var desired = Math.Clamp(_scrollViewer.VerticalOffset + speed * 22,
            0, _scrollViewer.ScrollableHeight);
        if (Math.Abs(desired - _scrollViewer.VerticalOffset) < .1) return;
        _scrollViewer.ScrollToVerticalOffset(desired);
        // A lane moving under a stationary pointer is still a request to drop.
        Highlight(FindLane(_pointer));
    }

    private Border? FindLane(Point point)
    {
        // Walks up from the hit element, using visual parents for visuals and logical parents
        // otherwise, so the innermost registered lane wins. Returns null when nothing is hit or no
        // ancestor is a lane.
        for (DependencyObject? current = _window.InputHitTest(point) as DependencyObject;
             current is not null;
             current = current is Visual or System.Windows.Media.Media3D.Visual3D
                 ? VisualTreeHelper.GetParent(current)
                 : LogicalTreeHelper.GetParent(current))
        {
            if (current is Border border && _lanes.ContainsKey(border))
                return border;
        }
        return null;
    }

    /// <summary>
    /// Restores the previous lane's saved brush and thickness before outlining the new one; only
    /// the brush is changed here, though the thickness is saved too.
    /// </summary>
    private void Highlight(Border? target)
    {
        if (_target == target)
            return;
        if (_target is not null)
        {
            _target.BorderBrush = _oldBrush;
            _target.BorderThickness = _oldThickness;
        }
        _target = target;
        if (target is not null)
        {
            _oldBrush = target.BorderBrush;
            _oldThickness = target.BorderThickness;
            target.BorderBrush = BrushesEx.Get("#89BEF4");
        }
    }

    private void Finish(Point point)
    {
        // The ticket and destination are read before Cancel clears the state, and the callback
        // runs afterwards, with the controller already reset. A drop onto the ticket's current
        // lane still invokes the callback.
        var ticket = _ticket;
        KitchenStage? destination =
            _dragging && FindLane(point) is { } border && _lanes.TryGetValue(border, out var stage)
                ? stage
                : null;
        Cancel();
        if (ticket is not null && destination is { } selected)
            _drop(ticket, selected);
    }

    private void LostTouch(object? sender, TouchEventArgs e)
    {
        // Ends the gesture only when this gesture's touch device is no longer captured by the
        // handle.
        if (ReferenceEquals(_handle, sender) && _touchId == e.TouchDevice.Id &&
            e.TouchDevice.Captured != _handle)
            Cancel();
    }

    private void LostMouse(object? sender, MouseEventArgs e)
    {
        // Cancel's own capture release raises this event, but _handle is already null by then, so
        // it is ignored.
        if (_touchId is null && ReferenceEquals(_handle, sender) && Mouse.Captured != _handle)
            Cancel();
    }

    private void KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _handle is not null)
        {
            Cancel();
            e.Handled = true;
        }
    }

    private void Cancel()
    {
        // Fields are cleared before capture is released, so the lost-capture events that the
        // release raises find no gesture and do not call back in.
        var handle = _handle;
        _handle = null;
        _ticket = null;
        _touchId = null;
        _dragging = false;
        _scrollTimer.Stop();
        Highlight(null);
        if (_layer is not null && _ghost is not null)
            _layer.Remove(_ghost);
        _ghost = null;
        _layer = null;
        if (handle is not null)
        {
            handle.ReleaseAllTouchCaptures();
            if (Mouse.Captured == handle)
                handle.ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// Keys are copied with ToArray because Detach removes entries from _handles while the loop
    /// runs.
    /// </summary>
    public void Dispose()
    {
        Cancel();
        _scrollTimer.Tick -= AutoScroll;
        foreach (var handle in _handles.Keys.ToArray())
            Detach(handle);
        foreach (var lane in _lanes.Keys.ToArray())
            lane.Unloaded -= LaneUnloaded;
        _lanes.Clear();
        _window.PreviewKeyDown -= KeyDown;
    }

    /// <summary>
    /// Draws a box containing the ticket heading, offset from the pointer; it is not hit-testable,
    /// so FindLane's hit test sees through it to the lane beneath.
    /// </summary>
    private sealed class DragAdorner : Adorner
    {
        private readonly string _text;
        private Point _point;

        public DragAdorner(UIElement adorned, string text) : base(adorned)
        {
            _text = text;
            IsHitTestVisible = false;
        }

        public void Move(Point point)
        {
            _point = point;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawing)
        {
            // The 230 by 62 box is offset 14 units down and right from the pointer; the text gets
            // 202 units of width, the box width less a 14-unit inset on each side, and is trimmed
            // with an ellipsis.
            var bounds = new Rect(_point.X + 14, _point.Y + 14, 230, 62);
            drawing.DrawRoundedRectangle(BrushesEx.Get("#214568"), new Pen(BrushesEx.Get("#99CBFF"), 2),
                bounds, 8, 8);
            // PixelsPerDip comes from the adorner's DPI so the text renders at the right scale.
            var text = new FormattedText(_text, System.Globalization.CultureInfo.GetCultureInfo("en-US"),
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 17, Brushes.White,
                VisualTreeHelper.GetDpi(this).PixelsPerDip)
            {
                MaxTextWidth = 202,
                MaxTextHeight = 40,
                Trimming = TextTrimming.CharacterEllipsis
            };
            drawing.DrawText(text, new Point(bounds.X + 14, bounds.Y + 12));
        }
    }
}
