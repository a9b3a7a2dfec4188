/*
 * Runs a press-drag-release gesture for the mouse or a single touch inside a WPF window. Begin
 * captures the pointer on a ScrollViewer and hooks window-level preview input; after that, Move,
 * Tick and Finish track the pointer until Cancel unhooks everything and resets the drag state.
 * Callers register drop targets, hover areas and auto-scroll viewports per owner, and Paint picks
 * the target under the pointer for the Feedback adorner to outline. A 16 ms timer runs the
 * hold-to-activate check before movement, edge auto-scrolling, and 550 ms hover activation of
 * areas. Releasing after moving raises DropRequested, releasing without moving invokes the tap
 * callback, and Begin refuses to start while a drag is active.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace OblaRo.Wpf;

internal sealed class RestaurantDragCoordinator : IDisposable
{
    private readonly List<Target> _targets = new();
    private readonly List<Area> _areas = new();
    private readonly List<Viewport> _viewports = new();
    /// <summary>
    /// Runs at Input priority and drives both the hold-to-activate check before movement and the
    /// per-frame scrolling and hover logic once moving.
    /// </summary>
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(16) };
    /// <summary>
    /// Holds each ScrollViewer's PanningMode from before a touch drag switched it off; TryAdd keeps
    /// the first value seen, so a viewer met twice is still restored to its own setting.
    /// </summary>
    private readonly Dictionary<ScrollViewer, PanningMode> _capturePanning = new();
    private readonly RestaurantGuestDragActivation _guestActivation = new();
    private RestaurantDragPayload? _payload;
    private ScrollViewer? _capture;
    private Window? _window;
    private TouchDevice? _touch;
    private Func<bool>? _valid;
    private Action? _tap;
    private Func<bool>? _activate;
    /// <summary>
    /// Stopwatch timestamp of the press, which Tick measures the hold delay from.
    /// </summary>
    private long _pressedAt;
    private Point _start;
    private Point _point;
    private bool _moving;
    private string _caption = "";
    private string _currentTable = "";
    private bool _disposed;
    /// <summary>
    /// Timestamp of the previous scroll tick; Tick turns the gap into seconds for the scroll step.
    /// </summary>
    private long _previous;
    private long _areaSince;
    private string? _hoverArea;
    private bool _areaActivated;
    private Target? _target;
    private Feedback? _feedback;
    private AdornerLayer? _layer;

    internal string DropHint { get; set; } = "Drop on a table or Guest";
    internal string DetailHint { get; set; } = "With modifiers · Hold over an area";
    internal string ReleaseHint { get; set; } = "Release to confirm · ";
    public bool IsDragging => _payload is not null;
    public Func<RestaurantDragPayload, bool>? ScopeValidator { get; set; }
    public event Action<RestaurantDragPayload, RestaurantDropTarget>? DropRequested;
    public event Action<bool>? DraggingChanged;
    public event Action? GuestActivationEnded;

    public RestaurantDragCoordinator()
    {
        _timer.Tick += Tick;
    }

    /// <summary>
    /// Removes targets and areas but keeps the owner's viewport; RemoveOwner also drops the
    /// viewport.
    /// </summary>
    internal void ClearTargets(object owner)
    {
        _targets.RemoveAll(t => t.Owner == owner);
        _areas.RemoveAll(t => t.Owner == owner);
    }

    /// <summary>
    /// Registration order matters: Paint takes the last matching target, so a later registration
    /// wins where elements overlap.
    /// </summary>
    internal void RegisterTarget(object owner, FrameworkElement element, RestaurantDropTarget value, string label)
    {
        _targets.Add(new(owner, element, value, label));
    }

    internal void RegisterArea(object owner, FrameworkElement element, string id, Action activate)
    {
        _areas.Add(new(owner, element, id, activate));
    }

    /// <summary>
    /// One viewport per owner: registering again replaces the earlier entry.
    /// </summary>
    internal void RegisterViewport(object owner, ScrollViewer element, bool cart)
    {
        _viewports.RemoveAll(v => v.Owner == owner);
        _viewports.Add(new(owner, element, cart));
    }

    internal void RemoveOwner(object owner)
    {
        ClearTargets(owner);
        _viewports.RemoveAll(v => v.Owner == owner);
    }

    /// <summary>
    /// Starts only when not disposed, no drag is active, valid() holds and the viewport is in a
    /// window; in a touch drag, at most one touch may be over the window.
    /// </summary>
    internal void Begin(
        RestaurantDragPayload payload, string caption, string currentTable,
        ScrollViewer viewport, Point point, TouchDevice? touch, Func<bool> valid, Action? tap = null,
        FrameworkElement? origin = null, Func<bool>? activate = null)
    {
        if (_disposed || _payload is not null || !valid() ||
            Window.GetWindow(viewport) is not { } window)
            return;
        // Take(2) stops counting at two, which is enough to tell a second finger apart.
        if (!CanBeginPointer(touch is not null, window.TouchesOver.Take(2).Count()))
            return;
        _payload = payload;
        _caption = caption;
        _currentTable = currentTable;
        _capture = viewport;
        _window = window;
        _touch = touch;
        _valid = valid;
        _tap = tap;
        _activate = activate;
        _pressedAt = Stopwatch.GetTimestamp();
        _guestActivation.Reset();
        // Start and current point are stored in window coordinates, the space every later hit test
        // and Bounds call uses.
        _point = _start = viewport.TranslatePoint(point, window);
        _moving = false;
        // handledEventsToo is true so the drag still sees moves and releases that child controls
        // have already marked handled.
        window.AddHandler(Mouse.PreviewMouseMoveEvent, new MouseEventHandler(MouseMove), true);
        window.AddHandler(Mouse.PreviewMouseUpEvent, new MouseButtonEventHandler(MouseUp), true);
        window.AddHandler(UIElement.PreviewTouchMoveEvent, new EventHandler<TouchEventArgs>(TouchMove), true);
        window.AddHandler(UIElement.PreviewTouchUpEvent, new EventHandler<TouchEventArgs>(TouchUp), true);
        window.AddHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>(AdditionalTouch), true);
        window.PreviewKeyDown += KeyDown;
        window.Deactivated += Deactivated;
        viewport.LostMouseCapture += LostMouse;
        viewport.LostTouchCapture += LostTouch;
        viewport.Unloaded += Unloaded;
        // Touch panning is switched off before capture so ScrollViewers on the path do not consume
        // the finger's movement as panning.
        SuspendTouchPanning(viewport, touch is not null, origin);
        bool captured = touch is null ? viewport.CaptureMouse() : viewport.CaptureTouch(touch);
        // If capture fails, Cancel unhooks the handlers just attached and restores panning.
        if (!captured)
        {
            Cancel();
            return;
        }
        // With no adorner layer the drag still works, only without the card and outline.
        _layer = AdornerLayer.GetAdornerLayer(viewport);
        if (_layer is not null)
        {
            _feedback = new(viewport, this) { IsHitTestVisible = false };
            _layer.Add(_feedback);
        }
        DraggingChanged?.Invoke(true);
        // With an activation callback the timer starts at once for the hold check; otherwise it
        // first starts in Move once the pointer passes the drag threshold.
        if (_activate is not null)
            _timer.Start();
    }

    private void SuspendTouchPanning(ScrollViewer viewport, bool touch, FrameworkElement? origin)
    {
        if (!touch)
            return;
        // Walks from the origin (or the viewport) up to the window, disabling panning on every
        // ScrollViewer passed; the viewport is added afterwards in case it is not on that chain.
        for (DependencyObject? current = origin ?? viewport; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is ScrollViewer scrollViewer && _capturePanning.TryAdd(scrollViewer, scrollViewer.PanningMode))
                scrollViewer.PanningMode = PanningMode.None;
            if (current == _window)
                break;
        }
        if (_capturePanning.TryAdd(viewport, viewport.PanningMode))
            viewport.PanningMode = PanningMode.None;
    }

    private void RestoreTouchPanning()
    {
        // Only modes still set to None are restored, so a mode changed elsewhere during the drag
        // is kept.
        foreach (var item in _capturePanning)
            if (item.Key.PanningMode == PanningMode.None)
                item.Key.PanningMode = item.Value;
        _capturePanning.Clear();
    }

    private static bool CanBeginPointer(bool touch, int touchCount) => !touch || touchCount <= 1;

    /// <summary>
    /// A missing caller check counts as invalid, a missing ScopeValidator counts as valid, and a
    /// hidden capture viewport ends the drag.
    /// </summary>
    private bool Valid() => _payload is not null && (_valid?.Invoke() ?? false) &&
                            (ScopeValidator?.Invoke(_payload) ?? true) && _capture?.IsVisible == true;

    private void MouseMove(object sender, MouseEventArgs e)
    {
        // Mouse events are ignored in a touch drag and when they come from a stylus or touch; a
        // move with the left button already up ends the drag.
        if (_touch is not null || e.StylusDevice is not null || _window is null) return;
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            Cancel();
            return;
        }
        Move(e.GetPosition(_window));
        e.Handled = true;
    }

    private void MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_touch is not null || e.StylusDevice is not null || e.ChangedButton != MouseButton.Left || _window is null) return;
        Finish(e.GetPosition(_window));
        e.Handled = true;
    }

    /// <summary>
    /// Only the touch device that began the drag is tracked.
    /// </summary>
    private void TouchMove(object? sender, TouchEventArgs e)
    {
        if (e.TouchDevice != _touch || _window is null)
            return;
        Move(e.GetTouchPoint(_window).Position);
        e.Handled = true;
    }

    private void TouchUp(object? sender, TouchEventArgs e)
    {
        if (e.TouchDevice != _touch || _window is null)
            return;
        Finish(e.GetTouchPoint(_window).Position);
        e.Handled = true;
    }

    /// <summary>
    /// Any other finger touching down cancels the drag.
    /// </summary>
    private void AdditionalTouch(object? sender, TouchEventArgs e)
    {
        if (_payload is not null && e.TouchDevice != _touch)
            Cancel();
    }

    /// <summary>
    /// Losing mouse capture matters only in a mouse drag.
    /// </summary>
    private void LostMouse(object? sender, MouseEventArgs e)
    {
        if (_touch is null)
            Cancel();
    }

    private void LostTouch(object? sender, TouchEventArgs e)
    {
        if (e.TouchDevice == _touch)
            Cancel();
    }

    private void Unloaded(object sender, RoutedEventArgs e) => Cancel();

    private void Deactivated(object? sender, EventArgs e) => Cancel();

    private void KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Cancel();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Movement counts once the pointer is 7 DIP from the start: from (100,100), (105,104) is about
    /// 6.4 and stays a press, while (105,105) is about 7.07 and starts the drag. Once set, moving
    /// stays true until Cancel.
    /// </summary>
    private void Move(Point point)
    {
        if (!Valid()) { Cancel(); return; }
        _point = point;
        bool nowMoving = (_point - _start).Length >= 7;
        // A failed guest activation has already cancelled, so nothing more is done here.
        if (nowMoving && !ActivateGuest())
            return;
        _moving |= nowMoving;
        if (_moving)
        {
            Paint();
            if (!_timer.IsEnabled)
            {
                // Resets the scroll clock so the first tick measures from now and not from a stale
                // time.
                _previous = Stopwatch.GetTimestamp();
                _timer.Start();
            }
        }
    }

    /// <summary>
    /// Returns the element's rectangle in window coordinates, clipped by the viewport of each
    /// ancestor ScrollViewer, so a target scrolled out of view cannot be hit. Hidden, disabled or
    /// disconnected elements give Rect.Empty, which contains no point.
    /// </summary>
    private Rect Bounds(FrameworkElement element)
    {
        if (_window is null || !element.IsVisible || !element.IsEnabled || PresentationSource.FromVisual(element) is null)
            return Rect.Empty;
        try
        {
            Rect result = new(element.TranslatePoint(new(0, 0), _window), new Size(element.ActualWidth, element.ActualHeight));
            for (DependencyObject? current = VisualTreeHelper.GetParent(element); current is not null; current = VisualTreeHelper.GetParent(current))
            {
                // With no overlap, Intersect leaves the result empty.
                if (current is ScrollViewer scroll)
                    result.Intersect(new(scroll.TranslatePoint(new(0, 0), _window), new Size(scroll.ViewportWidth, scroll.ViewportHeight)));
                if (current == _window) break;
            }
            return result;
        }
        catch (InvalidOperationException)
        {
            return Rect.Empty;
        }
    }

    private void Paint()
    {
        RestaurantDragPayload? payload = _payload;
        if (payload is null) return;
        // Keyed targets are always eligible; table targets only when they differ from the current
        // table; guest targets only when the payload has a line and the guest differs from the
        // source guest.
        _target = _targets.LastOrDefault(t => Bounds(t.Element).Contains(_point) &&
            (t.Value.TargetKey is not null || (t.Value.TableId is not null ? t.Value.TableId != _currentTable :
             payload.LineId is not null && t.Value.Guest != payload.SourceGuest)));
        _feedback?.InvalidateVisual();
    }

    private void Tick(object? sender, EventArgs e)
    {
        // Before any movement, only the hold check runs; once activation succeeds the timer stops,
        // and Move restarts it when the drag starts moving.
        if (!_moving && _activate is not null)
        {
            if (!Valid()) { Cancel(); return; }
            if (RestaurantGuestDragActivation.ShouldActivate(0, Stopwatch.GetElapsedTime(_pressedAt)))
            {
                if (!ActivateGuest())
                    return;
                _timer.Stop();
            }
            return;
        }
        // A tick while not moving, or once the drag is no longer valid, ends the drag.
        if (!_moving || !Valid()) { Cancel(); return; }
        long now = Stopwatch.GetTimestamp();
        // The step is capped at 32 ms, so a 100 ms dispatcher stall scrolls as 0.032 s instead of
        // jumping.
        double seconds = Math.Min(32, Stopwatch.GetElapsedTime(_previous, now).TotalMilliseconds) / 1000;
        _previous = now;
        foreach (Viewport v in _viewports.ToArray())
        {
            Rect b = Bounds(v.Element);
            if (b.IsEmpty)
                continue;
            // Cart viewports scroll only vertically and react up to 36 DIP above or below their
            // bounds, with an edge zone of min(64, height/3) at up to 640 DIP/s.
            if (v.Cart)
            {
                if (_point.X < b.Left || _point.X >= b.Right || _point.Y < b.Top - 36 || _point.Y > b.Bottom + 36) continue;
                v.Element.ScrollToVerticalOffset(v.Element.VerticalOffset + Velocity(_point.Y, b.Top, b.Bottom, Math.Min(64, b.Height / 3), 640) * seconds);
            }
            else if (b.Contains(_point))
            {
                v.Element.ScrollToHorizontalOffset(v.Element.HorizontalOffset + Velocity(_point.X, b.Left, b.Right, Math.Min(38, b.Width / 4), 480) * seconds);
                v.Element.ScrollToVerticalOffset(v.Element.VerticalOffset + Velocity(_point.Y, b.Top, b.Bottom, Math.Min(48, b.Height / 4), 480) * seconds);
            }
        }
        // An area activates once the same area has stayed under the pointer for 550 ms; leaving it
        // or moving onto another area restarts the clock, and it fires only once per stay.
        Area? area = _areas.LastOrDefault(a => Bounds(a.Element).Contains(_point));
        if (area is null)
        {
            _hoverArea = null;
            _areaActivated = false;
        }
        else if (area.Id != _hoverArea)
        {
            _hoverArea = area.Id;
            _areaSince = now;
            _areaActivated = false;
        }
        else if (!_areaActivated && Stopwatch.GetElapsedTime(_areaSince, now).TotalMilliseconds >= 550)
        {
            _areaActivated = true;
            area.Activate();
        }
        // Repainting every tick matters because scrolling moves targets under a pointer that stays
        // still.
        Paint();
    }

    /// <summary>
    /// With no callback, activation trivially succeeds. Otherwise the attempt's result and a second
    /// Valid check after it must both hold; on failure or an exception the drag is cancelled first,
    /// so no handlers stay hooked.
    /// </summary>
    private bool ActivateGuest()
    {
        if (_activate is null)
            return true;
        try
        {
            if (!_guestActivation.TryActivate(Valid(), _activate) || !Valid())
            {
                Cancel();
                return false;
            }
            return true;
        }
        catch
        {
            Cancel();
            throw;
        }
    }

    /// <summary>
    /// Ramps linearly from zero at the inner edge of the zone to full speed at the boundary and
    /// beyond: with start 0, edge 38 and speed 480, value 19 gives -240 and value -10 gives -480.
    /// An edge of zero or less, as with zero-sized bounds, never scrolls.
    /// </summary>
    private static double Velocity(double value, double start, double end, double edge, double speed)
    {
        if (edge <= 0)
            return 0;
        if (value < start + edge)
            return -speed * Math.Min(1, (start + edge - value) / edge);
        if (value > end - edge)
            return speed * Math.Min(1, (value - end + edge) / edge);
        return 0;
    }

    /// <summary>
    /// Move runs first so the release position sets the final target; if that cancels the drag,
    /// nothing else happens. Payload, validity, target and tap are read before Cancel clears them,
    /// and callbacks run afterwards, so a handler sees the drag already ended.
    /// </summary>
    private void Finish(Point point)
    {
        Move(point);
        RestaurantDragPayload? payload = _payload;
        if (payload is null) return;
        bool valid = Valid();
        Target? dropped = _moving ? _target : null;
        Action? tap = _moving ? null : _tap;
        Cancel();
        if (!valid)
            return;
        if (dropped is not null)
            DropRequested?.Invoke(payload, dropped.Value);
        else
            tap?.Invoke();
    }

    /// <summary>
    /// Can run with no drag active; DraggingChanged(false) is raised only if a payload was set.
    /// </summary>
    public void Cancel()
    {
        bool dragging = _payload is not null;
        bool guestActivation = _guestActivation.Reset();
        _payload = null;
        _timer.Stop();
        if (_window is Window window)
        {
            // RemoveHandler matches delegates by target and method, so these new delegates remove
            // the ones added in Begin.
            window.RemoveHandler(Mouse.PreviewMouseMoveEvent, new MouseEventHandler(MouseMove));
            window.RemoveHandler(Mouse.PreviewMouseUpEvent, new MouseButtonEventHandler(MouseUp));
            window.RemoveHandler(UIElement.PreviewTouchMoveEvent, new EventHandler<TouchEventArgs>(TouchMove));
            window.RemoveHandler(UIElement.PreviewTouchUpEvent, new EventHandler<TouchEventArgs>(TouchUp));
            window.RemoveHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>(AdditionalTouch));
            window.PreviewKeyDown -= KeyDown;
            window.Deactivated -= Deactivated;
        }
        if (_capture is ScrollViewer viewport)
        {
            viewport.LostMouseCapture -= LostMouse;
            viewport.LostTouchCapture -= LostTouch;
            viewport.Unloaded -= Unloaded;
            // Panning is restored in finally even if releasing capture throws.
            try
            {
                if (_touch is null)
                    viewport.ReleaseMouseCapture();
                else
                    viewport.ReleaseTouchCapture(_touch);
            }
            finally
            {
                RestoreTouchPanning();
            }
        }
        if (_feedback is not null)
            _layer?.Remove(_feedback);
        _capture = null;
        _window = null;
        _touch = null;
        _valid = null;
        _tap = null;
        _activate = null;
        _target = null;
        _feedback = null;
        _layer = null;
        _hoverArea = null;
        _moving = false;
        // Events are raised last, after all state is cleared.
        if (dragging)
            DraggingChanged?.Invoke(false);
        if (guestActivation)
            GuestActivationEnded?.Invoke();
    }

    /// <summary>
    /// Once disposed, Begin returns without starting a drag.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        Cancel();
        _disposed = true;
        _timer.Tick -= Tick;
        _targets.Clear();
        _areas.Clear();
        _viewports.Clear();
    }

    private sealed record Target(object Owner, FrameworkElement Element, RestaurantDropTarget Value, string Label);
    private sealed record Area(object Owner, FrameworkElement Element, string Id, Action Activate);
    private sealed record Viewport(object Owner, ScrollViewer Element, bool Cart);

    /// <summary>
    /// Draws on the capture viewport's adorner layer from the owner's fields, converting window
    /// coordinates into the adorned element's space.
    /// </summary>
    private sealed class Feedback : Adorner
    {
        private RestaurantDragCoordinator _owner;

        public Feedback(UIElement adorned, RestaurantDragCoordinator owner) : base(adorned)
        {
            _owner = owner;
        }

        protected override void OnRender(DrawingContext drawing)
        {
            IsHitTestVisible = false;
            if (!_owner._moving || _owner._window is not { } window)
                return;
            if (_owner._target is { } target)
            {
                Rect bounds = _owner.Bounds(target.Element);
                if (!bounds.IsEmpty)
                    drawing.DrawRoundedRectangle(null, new Pen(Ui.Brush("#8EAFF6"), 3), new(window.TranslatePoint(bounds.TopLeft, AdornedElement), bounds.Size), 8, 8);
            }
            // The 230×76 card sits 14,12 below-right of the pointer and is clamped to stay inside
            // the window: in an 800-wide window, a pointer at x 700 gives 714, clamped to 564.
            Point point = window.TranslatePoint(new(
                Math.Clamp(_owner._point.X + 14, 0, Math.Max(0, window.ActualWidth - 236)),
                Math.Clamp(_owner._point.Y + 12, 0, Math.Max(0, window.ActualHeight - 88))), AdornedElement);
            drawing.DrawRoundedRectangle(Ui.Brush("#293540"), new Pen(Ui.Brush("#8EAFF6"), 1), new(point, new Size(230, 76)), 8, 8);
            // Over a target, the hint names its label after ReleaseHint; otherwise DropHint is
            // shown.
            string hint = _owner._target is { } dropped ? $"{_owner.ReleaseHint}{dropped.Label}" : _owner.DropHint;
            FormattedText text = new(
                _owner._caption + "\n" + hint + "\n" + _owner.DetailHint, CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, Ui.Brush("#F1F3F6"),
                VisualTreeHelper.GetDpi(this).PixelsPerDip) { MaxTextWidth = 210, MaxTextHeight = 64, Trimming = TextTrimming.CharacterEllipsis };
            drawing.DrawText(text, new(point.X + 10, point.Y + 6));
        }
    }
}
