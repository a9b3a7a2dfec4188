using Microsoft.Maui.Controls;
using MauiBorder = Microsoft.Maui.Controls.Border;

namespace OblaRo.App;

/// Full-page order-entry owner: the sale and its payment-side dialogs share the same products/categories.
internal sealed partial class PosAlaCartePlacement : IDisposable
{
    readonly Grid root;
    readonly VisualElement header;
    readonly VisualElement right;
    readonly ProductListPanel panel;
    readonly MenuPageStage slot;
    readonly MauiBorder frame;
    readonly VisualElement[] observed;
    Rect? applied;
    bool expanded;
    bool queued;
    bool disposed;

    public Grid Scene { get; }

    public static PosAlaCartePlacement Attach(Grid root, VisualElement header, AbsoluteLayout rightStage, ProductListPanel panel)
        => new(root, header, rightStage, panel);

    PosAlaCartePlacement(Grid root, VisualElement header, AbsoluteLayout rightStage, ProductListPanel panel)
    {
        this.root = root;
        this.header = header;
        right = rightStage;
        this.panel = panel;
        // The panel may already be detached, but it must not belong to another parent, because it
        // is about to be moved into the overlay.
        if (panel.Parent is not null && panel.Parent != rightStage)
            throw new ArgumentException("The product panel must belong to its right viewport.", nameof(panel));

        rightStage.Remove(panel);
        Scene = new Grid { BackgroundColor = root.BackgroundColor };
        Scene.Add(root);
        // The slot lets taps pass through its own empty area while the panel inside it still
        // receives input. It clips the panel to the slot.
        slot = new MenuPageStage { ZIndex = 1, InputTransparent = true, CascadeInputTransparent = false, IsClippedToBounds = true };
        frame = new MauiBorder
        {
            Content = panel,
            IsVisible = false,
            Padding = 0,
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 0 },
            BackgroundColor = Colors.Transparent
        };
        AbsoluteLayout.SetLayoutFlags(frame, Microsoft.Maui.Layouts.AbsoluteLayoutFlags.None);
        // The negative, zero-size bounds keep the frame unplaced until the first measured pass.
        AbsoluteLayout.SetLayoutBounds(frame, new Rect(-1, -1, 0, 0));
        slot.Add(frame);
        Scene.Add(slot);

        observed = [Scene, root, header, rightStage, slot];
        foreach (VisualElement view in observed)
        {
            view.SizeChanged += GeometryChanged;
            view.Loaded += GeometryChanged;
        }
        panel.PropertyChanged += PanelChanged;
        Refresh();
    }

    /// Opening expands over the header; closing restores control alignment.
    public void SetExpanded(bool value)
    {
        if (disposed) return;
        if (expanded != value)
        {
            expanded = value;
            // Appearance colors are read at toggle time, so a theme change takes effect on the
            // next open or close.
            frame.Stroke = Color.FromArgb(AppAppearance.Current.Border);
            frame.StrokeThickness = value ? 1 : 0;
            frame.Padding = value ? 8 : 0;
            frame.BackgroundColor = value
                ? Color.FromArgb(AppAppearance.Current.PanelBottom)
                : Colors.Transparent;
            frame.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = value ? 18 : 0
            };
        }
        // Refresh runs even when the state is unchanged, to realign the panel.
        Refresh();
    }

    void GeometryChanged(object? sender, EventArgs args) => Refresh();

    // Only a change of the panel's visibility needs another pass; Refresh copies it to the frame.
    void PanelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName == VisualElement.IsVisibleProperty.PropertyName) Refresh();
    }

    /// Set a direct, clipped viewport only when the committed bounds change.
    void Refresh()
    {
        // Refresh calls coalesce into a single dispatched pass. Geometry is read only after the
        // current layout turn, so several SizeChanged/Loaded events in one pass cost one
        // measurement.
        if (disposed || queued) return;
        queued = true;
        Scene.Dispatcher.Dispatch(() =>
        {
            queued = false;
            if (disposed) return;
            Rect? rightRect = RelativeBounds(right);
            Rect? headerRect = expanded ? RelativeBounds(header) : null;
            // While expanded, the header position is required to compute the top edge. Without it
            // the pass keeps the last applied bounds rather than placing the panel below the
            // header.
            if (rightRect is not { Width: > 0, Height: > 0 } rightBounds || (expanded && headerRect is null))
                return;
            var viewport = Viewport(rightBounds, headerRect, slot.Width, slot.Height, expanded);
            if (viewport.Width <= 0 || viewport.Height <= 0) return;
            // A half-unit tolerance stops sub-pixel rounding from re-setting the bounds. Each set
            // re-layouts the slot, which raises SizeChanged and would queue another pass.
            if (!applied.HasValue
                || Math.Abs(applied.Value.X - viewport.X) > .5
                || Math.Abs(applied.Value.Y - viewport.Y) > .5
                || Math.Abs(applied.Value.Width - viewport.Width) > .5
                || Math.Abs(applied.Value.Height - viewport.Height) > .5)
            {
                AbsoluteLayout.SetLayoutBounds(frame, viewport);
                applied = viewport;
            }
            // Visibility is copied from the panel on every pass, even when the bounds are
            // unchanged.
            frame.IsVisible = panel.IsVisible;
        });
    }

    internal static Rect Viewport(Rect right, Rect? header, double width, double height, bool expanded)
    {
        // Every edge is clamped into the slot, so the viewport never extends past it. For example,
        // right = (900, 60, 400, 700) in an 1200x720 slot gives left 900, right edge 1200 and
        // bottom 720, so the result is (900, 60, 300, 660).
        double left = Math.Clamp(right.X, 0, Math.Max(0, width));
        // When expanded, the top rises to whichever of the right area or the header is higher, so
        // the panel covers the header.
        double top = Math.Clamp(expanded && header.HasValue ? Math.Min(right.Y, header.Value.Y) : right.Y,
            0, Math.Max(0, height));
        // Clamping the far edges against left and top keeps width and height at zero or above,
        // even when the slot is smaller than the start position.
        double boundedRight = Math.Clamp(right.Right, left, Math.Max(left, width));
        double bottom = Math.Clamp(right.Bottom, top, Math.Max(top, height));
        return new Rect(left, top, boundedRight - left, bottom - top);
    }

    Rect? RelativeBounds(VisualElement view)
    {
        if (view.Width <= 0 || view.Height <= 0) return null;
        // Native WinUI transforms give positions relative to the slot that include layout offsets
        // the MAUI tree does not report. They are used only when both views have native handlers
        // and the element has a nonzero actual size.
#if WINDOWS
        if (view.Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement element
            && slot.Handler?.PlatformView is Microsoft.UI.Xaml.UIElement target
            && element.ActualWidth > 0
            && element.ActualHeight > 0)
        {
            try
            {
                var point = element.TransformToVisual(target).TransformPoint(default);
                return new Rect(point.X, point.Y, element.ActualWidth, element.ActualHeight);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
#endif

        // The fallback sums X/Y and translations up to Scene, then subtracts the slot's offset. A
        // view outside Scene gives null.
        double x = 0, y = 0;
        for (Element? node = view; node is not null; node = node.Parent)
        {
            if (node == Scene) return new Rect(x - slot.X, y - slot.Y, view.Width, view.Height);
            if (node is VisualElement visual)
            {
                x += visual.X + visual.TranslationX;
                y += visual.Y + visual.TranslationY;
            }
        }
        return null;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        foreach (VisualElement view in observed)
        {
            view.SizeChanged -= GeometryChanged;
            view.Loaded -= GeometryChanged;
        }
        panel.PropertyChanged -= PanelChanged;
    }
}

/// Live appearance values.
internal sealed record PosAppearanceSelection(
    PosAppearance Theme,
    bool SoftButtons,
    bool CenterLight,
    bool LoginButtons,
    bool FlatColors = false,
    bool DimDialogBackground = true,
    string ButtonStyle = "original",
    bool ShowSaleShortcuts = true)
{
    public static PosAppearanceSelection Read()
    {
        var theme = AppAppearance.Current;
        return new PosAppearanceSelection(
            theme,
            Preferences.Default.Get("design-soft-buttons", true),
            // The selected theme decides default text/art contrast.
            Preferences.Default.Get("pos-center-light", theme.LoginColors),
            Preferences.Default.Get("pos-login-buttons", false),
            // User-controlled only in native mode.
            AppAppearance.NativeControls
                ? Preferences.Default.Get("design-flat-colors", false)
                : AppAppearance.FlatColors,
            AppAppearance.DimDialogBackground,
            PosButtonStyle.Current,
            Preferences.Default.Get("pos-show-sale-shortcuts", true));
    }

    /// Persist each value.
    public void Save(Action<string, object>? write = null)
    {
        // The default writer casts every non-bool value to string, so any other value type throws
        // InvalidCastException.
        write ??= (string key, object value) =>
        {
            if (value is bool b) Preferences.Default.Set(key, b);
            else Preferences.Default.Set(key, (string)value);
        };
        write("design-style", Theme.Id);
        write("design-button-style", PosButtonStyle.Normalize(ButtonStyle));
        // Super-lite themes always store false for these three flags, whatever the selection.
        write("design-soft-buttons", !Theme.SuperLite && SoftButtons);
        write("pos-center-light", !Theme.SuperLite && CenterLight);
        write("pos-login-buttons", !Theme.SuperLite && LoginButtons);
        write("design-flat-colors", FlatColors);
        write("design-dim-dialog-background", DimDialogBackground);
        write("pos-show-sale-shortcuts", ShowSaleShortcuts);
    }
}
