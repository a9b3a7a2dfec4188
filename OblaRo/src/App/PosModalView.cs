/*
 * Base for modal views hosted by an outside presenter. Attach supplies a close callback and a
 * child-dialog launcher. Open runs OnOpened once the view is both loaded and attached, and
 * NotifyClosed drops both callbacks and runs OnClosed. Subclasses build their look with SetCard,
 * SetEmbeddedPanel or SetTenderPanel, and each of these records the chrome and clip views that the
 * React accessors expose. PrepareReactPresentation wraps the current content in a native layer
 * that a ReactControlSurface can present.
 */
namespace OblaRo.App;
internal class PosModalView : ContentView
{
    /// <summary>
    /// This is non-null only between Attach and NotifyClosed. DismissAsync and Open's error path
    /// report through it.
    /// </summary>
    private Action<Exception?>? close;
    private Func<PosModalView, Task>? showChild;
    private bool opened, closed;
    private ReactControlSurface? reactPresentation;
    private View? reactModel, reactVisual, reactClipViewport;
    private ContentView? reactNativeLayer;

    internal virtual bool UsesTenderPanel => false;
    internal virtual bool RetainInMain => false;
    protected void ResetPresentationForReuse()
    {
	        // Reuse is refused while the view is attached. Clearing the flags lets Open and
	        // NotifyClosed run again after the next Attach.
	        if (close is not null) throw new InvalidOperationException("The payment panel is still open.");
        opened = closed = false;
    }
    internal virtual bool PreserveParentPresentation => false;
    internal virtual bool UsesNativePresentation => false;
    internal virtual Rect ResolveDockedBounds(Rect viewport) => viewport;
    /// <summary>
    /// This is true only while the surface is presenting and still shows this view's own model.
    /// </summary>
    internal bool UsesReactPresentation =>
        reactPresentation?.Presented == true && reactPresentation.NativeContent == reactModel;
    internal virtual Action<int>? ReactKeyInput => null;
    internal virtual ReactScannerCapture? ReactScanner => null;
    internal View? ReactModel => reactModel;
    internal View? ReactVisualRoot =>
        reactVisual is Border chrome ? chrome.Content ?? reactVisual : reactVisual ?? reactModel;
    internal Border? ReactChrome => reactVisual as Border;
    internal View? ReactClipViewport => reactClipViewport;
    internal ContentView? ReactNativeLayer => reactNativeLayer;

    internal void PrepareReactPresentation(ReactControlSurface surface)
    {
        reactPresentation = surface;
        // The wrapping happens only once. A later call only replaces the surface, and nothing is
        // wrapped when Content is not a View.
        if (reactModel is not null || Content is not View content) return;
        // The content is detached from this view first, then placed inside the new native layer.
        Content = null;
        reactModel = content;
        reactNativeLayer = new ContentView { Content = content };
        Content = reactNativeLayer;
    }

    internal void RefreshReactPresentation() => reactPresentation?.Refresh();
    protected PosModalView()
    {
        BackgroundColor = Colors.Transparent;
        HorizontalOptions = LayoutOptions.Fill;
        VerticalOptions = LayoutOptions.Fill;
        // Open can be reached from Loaded or from Attach, and whichever comes second passes its
        // guards.
        Loaded += (_, _) => Open();
    }

    internal void Attach(Action<Exception?> dismiss, Func<PosModalView, Task> childDialog)
    {
        close = dismiss;
        showChild = childDialog;
        if (IsLoaded) Open();
    }

    void Open()
    {
        // The view opens once per presentation, never after it has closed, and only while
        // attached.
        if (opened || closed || close is null) return;
        opened = true;
        // An exception from OnOpened is reported to the close callback as the dismissal cause
        // instead of propagating.
        try { OnOpened(); }
        catch (Exception exception) { close?.Invoke(exception); }
    }

    internal void NotifyClosed()
    {
        if (closed) return;
        // The callbacks are cleared before OnClosed, so a dismissal requested during teardown does
        // nothing. The finally block drops the surface even if OnClosed throws.
        closed = true;
        close = null;
        showChild = null;
        try { OnClosed(); }
        finally { reactPresentation = null; }
    }

    protected Task DismissAsync()
    {
        // When the view is not attached this does nothing, and it completes immediately either
        // way.
        close?.Invoke(null);
        return Task.CompletedTask;
    }

    protected Task ShowChildDialogAsync(PosModalView dialog)
    {
        var task = showChild?.Invoke(dialog);
        // This throws when the view is not attached, which includes after it has closed.
        return task ?? throw new InvalidOperationException("The dialog is not open.");
    }

    protected virtual void OnOpened() { }
    protected virtual void OnClosed() { }

    protected void SetEmbeddedPanel(View body, bool edgeToEdge = false)
    {
        AppAppearance.Apply(body);
	        // edgeToEdge removes the padding, the stroke and the rounded corners.
	        reactVisual = new Border
	        {
	            Content = body,
	            Padding = edgeToEdge ? 0 : 8,
	            BackgroundColor = PosTheme.C(AppAppearance.Current.PanelBottom),
	            Stroke = PosTheme.C(AppAppearance.Current.Border),
	            StrokeThickness = edgeToEdge ? 0 : 1,
	            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = edgeToEdge ? 0 : 18 }
	        };
        var frame = new Grid { BackgroundColor = Colors.Transparent };
        frame.Add(reactVisual);
	        reactClipViewport = null;
        Content = frame;
        AppAppearance.EnsureContrast(this);
    }

    protected void SetTenderPanel(View body, Action<double> applyScale)
    {
        AppAppearance.Apply(body);
        Color backing = PosTheme.C(AppAppearance.Current.Restaurant ? AppAppearance.Current.Background : AppAppearance.Current.PanelBottom);
        var card = new Border
        {
            Content = body,
            Stroke = Colors.Transparent,
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            BackgroundColor = backing,
            WidthRequest = 360,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        var frame = new Grid { BackgroundColor = backing, Padding = 8 };
        frame.Add(card);
        reactVisual = frame;
        reactClipViewport = null;
        Content = frame;
        AppAppearance.EnsureContrast(this);
        SizeChanged += (_, _) =>
        {
            if (Width <= 0 || Height <= 0 || closed) return;
            // The scale grows with the view relative to 490 by 560 and is held between 1 and 2.25.
            // For example, a 980 by 1400 view gives min(2, 2.5) = 2, so the card targets 725.2
            // wide, capped at Width - 16.
            double scale = Math.Clamp(Math.Min(Width / 490, Height / 560), 1.0, 2.25);
            double width = Math.Max(0, Math.Min(362.6 * scale, Width - 16));
            double maximumHeight = Math.Max(0, Height - 16);
            // The 0.5 tolerance skips re-setting sizes for sub-pixel differences.
            if (Math.Abs(card.WidthRequest - width) > 0.5) card.WidthRequest = width;
            if (Math.Abs(card.MaximumHeightRequest - maximumHeight) > 0.5) card.MaximumHeightRequest = maximumHeight;
            applyScale(scale);
        };
    }

    protected void SetCard(View body, double width = 580, double? height = null, bool fitToWindow = false)
    {
        AppAppearance.Apply(body);
        PosAppearance p = AppAppearance.Current;
        var card = new Border
        {
            Content = body,
            Padding = 8,
            Background = PosTheme.Gradient(p.PanelTop, p.PanelBottom),
            Stroke = AppAppearance.IsKiosk ? PosTheme.C(p.Border) : AppAppearance.Accent,
            StrokeThickness = AppAppearance.IsKiosk ? 1 : 1.3,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 18 }
        };
        var frame = new Grid { Padding = 14 };
        frame.Add(card);
        // With fitToWindow the frame is centred without scrolling. Otherwise a vertical ScrollView
        // lets content taller than the height cap scroll.
        View viewport = fitToWindow ? new ContentView
        {
            Content = frame,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Margin = 10
        } : new ScrollView
        {
            Content = frame,
            Orientation = ScrollOrientation.Vertical,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            VerticalScrollBarVisibility = ScrollBarVisibility.Default,
            Margin = 10
        };
        reactVisual = card;
        reactClipViewport = viewport;
        var root = new Grid { HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill };
        root.Add(viewport);
        Content = root;
        AppAppearance.EnsureContrast(this);
        SizeChanged += (_, _) =>
        {
            // The frame width is the requested width plus 44, which covers the frame padding of 14
            // and the card padding of 8 on both sides. It is limited to the view width minus the
            // 20 of margin and never drops below 260. For example, width 560 in a 500-wide view
            // gives max(260, min(604, 480)) = 480.
            frame.WidthRequest = Math.Max(260, Math.Min(width + 44, Width - 20));
            viewport.MaximumHeightRequest = Math.Max(200, Height - 20);
            // A fixed height is capped at the view height minus 70 and floored at 260, then 16 is
            // added.
            if (height is not null) card.HeightRequest = Math.Max(260, Math.Min(height.Value, Height - 70)) + 16;
        };
    }
}
