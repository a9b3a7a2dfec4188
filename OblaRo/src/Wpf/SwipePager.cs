/*
 * Hosts a horizontal strip of pages on a Canvas that moves through a TranslateTransform, and runs
 * paging and tile presses from one gesture state machine shared by mouse and touch. Start finds
 * the pressed Button and arms the hold timer. Move locks a direction and offsets the track. End
 * either pages through Navigate, snaps back, or invokes the tile's TileAction. SetWindow supplies
 * a loaded window of pages inside a larger logical count, and ArrangePages positions them and adds
 * loading placeholders for neighbours outside it. _generation lets stale animation completions be
 * ignored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace OblaRo.Wpf;

// Sliding page window: the current page is centred between two peek margins,
// neighbouring pages show at the sides, and the first and last page give an
// elastic refusal when dragged past the edge. Taps use release-inside semantics
// and a touch drag does not also become a mouse gesture.

internal sealed class SwipePager : Border
{
    /// <summary>
    /// Logical index over all Count pages; the element for it is _pages[Page - _firstPage] when it
    /// lies inside the loaded window.
    /// </summary>
    public int Page { get; private set; }
    public bool CategoryPages { get; set; }
    /// <summary>
    /// While this returns true, new presses are ignored, Move cancels, End invokes nothing and
    /// Navigate does nothing.
    /// </summary>
    public Func<bool>? InputBlocked { get; set; }

    int _firstPage;
    int _totalPages;
    /// <summary>
    /// For example, at width 500 without CategoryPages the peek is 20, PageWidth is 460 and Step is
    /// 470.
    /// </summary>
    double Peek => CategoryPages
        ? Math.Clamp(ActualWidth * 0.03, 14, 24)
        : Math.Clamp(ActualWidth * 0.04, 18, 28);
    double PageWidth => Math.Max(1, ActualWidth - Peek * 2);
    /// <summary>
    /// Includes a 10-pixel gap between adjacent pages.
    /// </summary>
    double Step => PageWidth + 10;
    bool Blocked => InputBlocked?.Invoke() == true;
    public int Count => _totalPages;

    readonly Canvas _track = new();
    // RenderTransform avoids changing every card's layout pass on each pointer
    // sample.
    readonly TranslateTransform _offset = new();
    readonly List<FrameworkElement> _pages = [];
    /// <summary>
    /// Loading placeholders keyed by logical page index, for neighbours of Page that are not in the
    /// loaded window.
    /// </summary>
    readonly Dictionary<int, FrameworkElement> _waitingPages = [];
    /// <summary>
    /// Fires once per press; when the press is still tracked and has not moved, it sets _held so
    /// the release chooses Detail.
    /// </summary>
    readonly DispatcherTimer _hold = new() { Interval = TimeSpan.FromSeconds(1.5) };
    Point _origin;
    bool  _tracking;
    bool  _moved;
    bool  _horizontal;
    bool  _vertical;
    bool  _held;
    /// <summary>
    /// Id of the touch device driving the gesture; while it is set, the mouse handlers do nothing.
    /// </summary>
    int?  _touch;
    Button? _pressed;
    /// <summary>
    /// Bumped by Start, AnimateToZero and CancelGesture, so an animation's Completed handler acts
    /// only if nothing newer has begun.
    /// </summary>
    int _generation;
    public event Action? PageChanged;

    public SwipePager()
    {
        ClipToBounds = true;
        Background   = Brushes.Transparent;
        Child        = _track;
        _track.RenderTransform = _offset;
        _hold.Tick += (_, _) => {
            _hold.Stop();
            if (_tracking && !_moved)
                _held = true;
        };
        // Resizing must never retain a captured press or a non-zero transform
        // from the previous geometry.
        SizeChanged += (_, _) => {
            CancelGesture();
            ArrangePages();
        };
        Unloaded += (_, _) => CancelGesture();
        IsVisibleChanged += (_, _) => { if (!IsVisible) CancelGesture(); };
        // Direct touch maps to the same gesture; a second touch while a gesture
        // is tracked cancels it.
        PreviewTouchDown += (_, e) => {
            // Touch input is consumed here even when blocked, so descendants never handle it on
            // their own.
            e.Handled = true;
            if (Blocked) return;
            // A second touch during a tracked gesture cancels it instead of starting a new one.
            if (_tracking) { CancelGesture(); return; }
            _touch = e.TouchDevice.Id;
            Start(e.GetTouchPoint(this).Position,
                e.OriginalSource as DependencyObject);
            CaptureTouch(e.TouchDevice);
        };
        PreviewTouchMove += (_, e) => {
            e.Handled = true;
            if (_touch == e.TouchDevice.Id)
                Move(e.GetTouchPoint(this).Position);
        };
        PreviewTouchUp += (_, e) => {
            e.Handled = true;
            if (_touch != e.TouchDevice.Id) return;
            End(e.GetTouchPoint(this).Position);
            ReleaseTouchCapture(e.TouchDevice);
            _touch = null;
        };
        LostTouchCapture += (_, e) => {
            if (_tracking && _touch == e.TouchDevice.Id) CancelGesture();
        };
        PreviewMouseLeftButtonDown += (_, e) => {
            e.Handled = true;
            // Mouse events that carry a StylusDevice come from stylus or touch input; they are
            // ignored so the touch path alone drives the gesture.
            if (e.StylusDevice != null || _tracking || Blocked) return;
            Start(e.GetPosition(this), e.OriginalSource as DependencyObject);
            CaptureMouse();
        };
        PreviewMouseMove += (_, e) => {
            if (_touch == null && _tracking) Move(e.GetPosition(this));
        };
        PreviewMouseLeftButtonUp  += (_, e) => {
            e.Handled = true;
            if (e.StylusDevice != null || _touch != null)
                return;
            End(e.GetPosition(this));
            ReleaseMouseCapture();
        };
        // Cancel, never complete, when capture changes hands mid-gesture.
        LostMouseCapture += (_, _) => {
            if (_touch == null && _tracking) CancelGesture();
        };
    }

    public void SetPages(IEnumerable<FrameworkElement> pages)
    {
        var pageArray = pages.ToArray();
        // The whole set becomes one window that starts at logical page 0, with page 0 selected.
        SetWindow(pageArray, 0, pageArray.Length, 0);
    }

    // Replaces the attached page window. An unchanged selected page keeps
    // `_tracking` and pointer capture when interaction is preserved; otherwise
    // the gesture is cancelled and all pages are replaced.
    public void SetWindow(IEnumerable<FrameworkElement> pages, int firstPage,
        int totalPages, int selectedPage, bool preserveInteraction = false)
    {
        var next = pages.ToArray();
        int old = Page - _firstPage;
        int candidate = selectedPage - firstPage;
        // The interaction survives only if the same logical page stays selected and the very same
        // element instance occupies its slot in the new window.
        bool unchanged = preserveInteraction &&
            Page == selectedPage &&
            old >= 0 && old < _pages.Count &&
            candidate >= 0 && candidate < next.Length &&
            ReferenceEquals(_pages[old], next[candidate]);
        if (unchanged)
        {
            // Children are diffed instead of cleared, and CancelGesture is not called, so a drag
            // in progress and its capture carry on.
            var retained = next.ToHashSet();
            foreach (var child in _pages.Where(child => !retained.Contains(child)).ToArray())
                _track.Children.Remove(child);
            foreach (var child in next)
                if (!_track.Children.Contains(child))
                    _track.Children.Add(child);
            _pages.Clear(); _pages.AddRange(next);
            _firstPage = firstPage; _totalPages = totalPages;
            ArrangePages();
            return;
        }
        // Pointer capture is released before the old pages leave the canvas.
        // When the selected page stays the same, it slides back from its offset.
        bool reservedCurrent = Page == selectedPage && !_tracking;
        double releasingOffset = _offset.X;
        CancelGesture();
        _track.Children.Clear(); _pages.Clear(); _waitingPages.Clear();
        _pages.AddRange(next); _firstPage = firstPage; _totalPages = totalPages;
        // With zero or one total pages, Page becomes 0.
        Page = Math.Clamp(selectedPage, 0, Math.Max(0, totalPages - 1));
        foreach (var page in _pages)
            _track.Children.Add(page);
        ArrangePages();
        if (reservedCurrent)
            AnimateToZero(releasingOffset);
        // Raised on every replacement that is not preserved, even when Page is unchanged.
        PageChanged?.Invoke();
    }

    void ArrangePages()
    {
        for (int i = 0; i < _pages.Count; i++)
        {
            var page   = _pages[i];
            page.Width  = PageWidth;
            page.Height = Math.Max(0, ActualHeight);
            int logical = _firstPage + i;
            // Left edge is Peek + (logical - Page) * Step; with Peek 20 and Step 470, the current
            // page sits at 20, the next at 490 and the previous at -450.
            Canvas.SetLeft(page, Peek + (logical - Page) * Step);
            Canvas.SetTop(page, 0);
            // Only the current page is interactive; its direct neighbours stay
            // visible as peeks and all others are hidden.
            page.IsHitTestVisible = page.IsEnabled = logical == Page;
            page.Visibility = Math.Abs(logical - Page) <= 1
                ? Visibility.Visible : Visibility.Hidden;
        }
        // Every placeholder is hidden first; the loop below shows again only those still needed.
        foreach (var waiting in _waitingPages.Values)
            waiting.Visibility = Visibility.Hidden;
        // Neighbouring pages outside the loaded window show a loading placeholder.
        for (int logical = Math.Max(0, Page - 1);
             logical <= Math.Min(Count - 1, Page + 1); logical++)
        {
            // Pages already inside the loaded window need no placeholder.
            if (logical >= _firstPage && logical < _firstPage + _pages.Count)
                continue;
            if (!_waitingPages.TryGetValue(logical, out var waiting))
            {
                waiting = new Grid {
                    IsHitTestVisible = false,
                    Children = {
                        new StackPanel {
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children = {
                                new ProgressBar { Width = 100, Height = 5, IsIndeterminate = true,
                                    Margin = new(12) },
                                Ui.Text("Loading images...", 13,
                                    resource: "Muted")
                            }
                        }
                    }
                };
                _waitingPages.Add(logical, waiting);
                _track.Children.Add(waiting);
            }
            waiting.Width = PageWidth;
            waiting.Height = Math.Max(0, ActualHeight);
            waiting.Visibility = Visibility.Visible;
            Canvas.SetLeft(waiting, Peek + (logical - Page) * Step);
            Canvas.SetTop(waiting, 0);
        }
        // Placeholders more than one page from Page are removed from the canvas and the
        // dictionary; a nearby one whose page is now loaded stays, hidden.
        foreach (var obsolete in _waitingPages.Keys
            .Where(page => Math.Abs(page - Page) > 1).ToArray())
        {
            _track.Children.Remove(_waitingPages[obsolete]);
            _waitingPages.Remove(obsolete);
        }
    }

    void Start(Point point, DependencyObject? source)
    {
        // Stops any running snap-back and zeroes the offset, so the drag starts from rest and the
        // old animation's completion is ignored.
        _generation++;
        _offset.BeginAnimation(TranslateTransform.XProperty, null);
        _offset.X = 0;
        _origin = point;
        _tracking = true;
        _moved = _horizontal = _vertical = _held = false;
        // Walk up from the hit element to the enclosing Button, so a touch on
        // any part of a tile counts as a press on it.
        var current = source;
        // Visual elements climb through VisualTreeHelper, content elements through Parent, and
        // anything else through LogicalTreeHelper.
        while (current is not null and not Button)
            current = current is Visual
                ? VisualTreeHelper.GetParent(current)
                : current is FrameworkContentElement content
                    ? content.Parent
                    : LogicalTreeHelper.GetParent(current);
        // A disabled Button counts as no press.
        _pressed = current is Button button
            && button.IsEnabled ? button : null;
        var action = _pressed?.Tag as TileAction;
        // Only buttons tagged with a TileAction get the 1-pixel press shift; the hold timer runs
        // only when a Detail exists.
        if (action != null) {
            if (Ui.MotionEnabled)
                _pressed!.RenderTransform = new TranslateTransform(0, 1);
            if (action.Detail != null) _hold.Start();
        }
    }

    void Move(Point point)
    {
        if (!_tracking) return;
        if (Blocked) { CancelGesture(); return; }
        var delta = point - _origin;
        // A 10-pixel dead zone on either axis; once past it, the press feedback and the hold are
        // abandoned.
        if (!_moved && Math.Max(Math.Abs(delta.X), Math.Abs(delta.Y)) >= 10) {
            _moved = true; _hold.Stop(); ResetPress();
        }
        if (_moved && !_horizontal && !_vertical) {
            // The direction locks once and needs a 1.25 ratio; a delta of (30, 20) locks
            // horizontal, while (20, 20) waits for later samples.
            if (Math.Abs(delta.X) > Math.Abs(delta.Y) * 1.25) _horizontal = true;
            else if (Math.Abs(delta.Y) > Math.Abs(delta.X) * 1.25) _vertical = true;
        }
        if (_horizontal) {
            double value = delta.X;
            // Dragging right on the first page or left on the last is damped to 18%, so 100 pixels
            // become 18.
            if ((Page == 0 && value > 0) || (Page == Count - 1 && value < 0))
                value *= 0.18;
            // The offset never exceeds 65% of PageWidth either way.
            _offset.X = Math.Clamp(value, -PageWidth * .65, PageWidth * .65);
        }
    }

    void End(Point point)
    {
        if (!_tracking) return;
        // The final point goes through Move, which may cancel when input is blocked; that is why
        // _tracking is checked again.
        Move(point);
        if (!_tracking) return;
        _tracking = false; _hold.Stop();
        var delta = point - _origin;
        var pressed = _pressed;
        // The action is read before ResetPress, and the button must still be enabled and input
        // unblocked at release.
        var action = pressed is { IsEnabled: true } && !Blocked
            ? pressed.Tag as TileAction : null;
        // The release point is translated into the button's coordinates and tested against its
        // RenderSize.
        bool releasedInside = pressed != null
            && new Rect(pressed.RenderSize).Contains(TranslatePoint(point, pressed));
        ResetPress(); _pressed = null;
        if (_moved) {
            // Needs a horizontal lock, at least 48 pixels of travel and |dx| > 1.5·|dy|; dragging
            // left gives +1 (next page). For (-60, 30) it pages, but (-60, 45) snaps back because
            // 60 < 67.5.
            int direction = _horizontal && Math.Abs(delta.X) >= 48
                && Math.Abs(delta.X) > Math.Abs(delta.Y) * 1.5
                    ? delta.X < 0 ? 1 : -1 : 0;
            // A horizontal gesture that does not cross the paging threshold, or a
            // vertical one, snaps back.
            if (direction != 0) Navigate(direction);
            else AnimateToZero(_offset.X);
            return;
        }
        if (action is not null && releasedInside) {
            _offset.X = 0;
            // A completed hold on a tile with a Detail runs Detail; otherwise it runs Tap.
            Ui.InvokeButton(pressed, _held && action.Detail != null
                ? action.Detail : action.Tap);
        }
    }

    // Moves one page; the first and last page refuse with a snap-back.
    public void Navigate(int direction)
    {
        if (Blocked) return;
        // Math.Sign makes any magnitude move exactly one page.
        int target = Math.Clamp(Page + Math.Sign(direction), 0, Math.Max(0, Count - 1));
        if (target == Page) { AnimateToZero(_offset.X); return; }
        // Keeps the motion continuous: at offset -100 moving to the next page with Step 470, the
        // track starts at 370, so the new page begins where it was drawn and slides to Peek.
        double from = _offset.X + (target - Page) * Step;
        Page = target; ArrangePages(); AnimateToZero(from);
        PageChanged?.Invoke();
    }

    void AnimateToZero(double from)
    {
        // The captured generation lets Completed clear the animation only if no newer gesture or
        // animation has begun.
        int generation = ++_generation;
        _offset.BeginAnimation(TranslateTransform.XProperty, null);
        // The base value is 0, so the transform rests at zero once FillBehavior.Stop ends the
        // animation.
        _offset.X = 0;
        // Skips the animation when motion is off or the distance is under one pixel.
        if (!Ui.MotionEnabled || Math.Abs(from) < 1) return;
        var animation = new DoubleAnimation(from, 0, TimeSpan.FromMilliseconds(250))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
              FillBehavior = FillBehavior.Stop };
        animation.Completed += (_, _) => {
            if (generation == _generation)
                _offset.BeginAnimation(TranslateTransform.XProperty, null);
        };
        _offset.BeginAnimation(TranslateTransform.XProperty, animation,
            HandoffBehavior.SnapshotAndReplace);
    }

    void ResetPress()
    {
        // Undoes the 1-pixel press shift applied in Start.
        if (_pressed != null) _pressed.RenderTransform = Transform.Identity;
    }

    // Abandons the current gesture. It never completes a page change,
    // invocation or hold-to-edit.
    public void CancelGesture()
    {
        // Bumping _generation stops any pending animation completion from acting after the reset.
        _tracking = false; _touch = null; _hold.Stop(); ResetPress();
        _pressed = null; _generation++;
        _offset.BeginAnimation(TranslateTransform.XProperty, null); _offset.X = 0;
        if (IsMouseCaptured) ReleaseMouseCapture(); ReleaseAllTouchCaptures();
    }
}
