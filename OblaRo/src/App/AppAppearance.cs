using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace OblaRo.App;

/// <summary>
/// Propagates the current theme's colors into every control and keeps text readable over the surface it sits on.
/// </summary>
internal static class AppAppearance
{
    /// <summary>
    /// Weak keys let a tracked element be collected with its scope still attached; a live element's
    /// scope is reused rather than rebuilt on a second pass.
    /// </summary>
    private static readonly ConditionalWeakTable<Element, ContrastScope> contrastScopes = [];

    /// <summary>
    /// A root whose parent already has a contrast scope inherits that parent's top and bottom
    /// surface colors; any other root starts from the theme's panel bottom on both ends.
    /// </summary>
    internal static void EnsureContrast(Element root)
    {
        var fallback = Color.FromArgb(Current.PanelBottom);
        var surface = root.Parent is not null && contrastScopes.TryGetValue(root.Parent, out var scope)
            ? scope
            : new ContrastScope(fallback, fallback);
        TrackContrast(root, surface.Top, surface.Bottom);
    }

    internal static bool StationRestaurant { get; private set; }

    internal static void SetStationRestaurant(bool enabled)
    {
        if (StationRestaurant == enabled) return;
        StationRestaurant = enabled;
        RefreshStationWindowSurface();
    }

    internal static bool StationKiosk { get; private set; }

    internal static void SetStationKiosk(bool enabled)
    {
        if (StationKiosk == enabled) return;
        StationKiosk = enabled;
        RefreshStationWindowSurface();
    }

    private static void TrackContrast(Element element, Color top, Color bottom)
    {
        // Glossy buttons, images and graphics views draw their own content, so neither they nor
        // their children are tracked or repainted.
        if (element is GlossyButton or Image or GraphicsView) return;
        var visual = element as VisualElement;
        if (visual?.Background is GradientBrush gradient
            && gradient.GradientStops.Count > 0)
        {
            // A gradient's first stop is composited over the inherited top and its last stop over
            // the inherited bottom, so text is checked against both ends of the band.
            top = AppearanceContrast.Over(gradient.GradientStops[0].Color, top);
            bottom = AppearanceContrast.Over(gradient.GradientStops[^1].Color, bottom);
        }
        else if (visual is not null)
        {
            var surface = (visual.Background as SolidColorBrush)?.Color;
            // A transparent or missing brush falls back to BackgroundColor; when neither is set,
            // the inherited colors pass through unchanged.
            if (surface is null || surface.Alpha == 0) surface = visual.BackgroundColor;
            if (surface is not null)
            {
                top = AppearanceContrast.Over(surface, top);
                bottom = AppearanceContrast.Over(surface, bottom);
            }
        }

        // Handlers are attached only the first time an element is seen; later passes just update
        // the stored colors, so events never fire twice.
        if (!contrastScopes.TryGetValue(element, out var active))
        {
            active = new ContrastScope(top, bottom);
            contrastScopes.Add(element, active);
            element.PropertyChanged += ContrastChanged;
            element.ChildAdded += ContrastChildAdded;
            if (element is VisualElement inherited)
            {
                inherited.HandlerChanged += ContrastPlatformReady;
                // Reused dialog elements can keep a primitive native control between handler
                // changes. Paint again when MAUI finishes its measure/arrange lifecycle.
                inherited.Loaded += ContrastPlatformReady;
            }
        }
        else
        {
            active.Top = top;
            active.Bottom = bottom;
        }
        // The element is painted before its children, so children read the freshly stored scope
        // when they paint.
        PaintContrast(element, active);
        // Formatted text is walked explicitly because its spans are not visual children of the
        // label.
        if (element is Label { FormattedText: { } text }) TrackContrast(text, top, bottom);
        if (element is FormattedString formattedText)
            foreach (var span in formattedText.Spans) TrackContrast(span, top, bottom);
        if (element is IVisualTreeElement tree)
            foreach (var child in tree.GetVisualChildren().OfType<Element>()) TrackContrast(child, top, bottom);
    }

    private static void PaintContrast(Element element, ContrastScope scope)
    {
        // Setting a text color raises PropertyChanged, which calls back into this method; the flag
        // stops that re-entry from looping.
        if (scope.Updating) return;
        scope.Updating = true;
        try
        {
            switch (element)
            {
                case Label label:
                    label.TextColor = Readable(label.TextColor, scope);
                    break;
                case Span span:
                    span.TextColor = Readable(span.TextColor, scope);
                    break;
                case Entry entry:
                    entry.TextColor = Readable(entry.TextColor, scope);
                    entry.PlaceholderColor = Readable(entry.PlaceholderColor, scope);
                    break;
                case Editor editor:
                    editor.TextColor = Readable(editor.TextColor, scope);
                    editor.PlaceholderColor = Readable(editor.PlaceholderColor, scope);
                    break;
                case SearchBar search:
                    search.TextColor = Readable(search.TextColor, scope);
                    search.PlaceholderColor = Readable(search.PlaceholderColor, scope);
                    break;
                case Picker picker:
                    picker.TextColor = Readable(picker.TextColor, scope);
                    picker.TitleColor = Readable(picker.TitleColor, scope);
                    break;
                case DatePicker picker:
                    picker.TextColor = Readable(picker.TextColor, scope);
                    break;
                case TimePicker picker:
                    picker.TextColor = Readable(picker.TextColor, scope);
                    break;
            }
            // Native fields are repainted on every pass, because the platform view may change even
            // when the MAUI colors do not.
            PaintNativeField(element, scope);
        }
        finally
        {
            scope.Updating = false;
        }
    }

    private static Color Readable(Color? color, ContrastScope scope)
        => AppearanceContrast.Readable(color, scope.Top, scope.Bottom, Text);

    private static void ContrastChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Changes made while a scope is updating are skipped; they are this class's own writes.
        if (sender is not Element element || !contrastScopes.TryGetValue(element, out var scope) || scope.Updating) return;
        // A background or formatted-text change moves the surface itself, so the whole subtree is
        // re-evaluated from the parent's scope. A text-color change only repaints this element.
        if (args.PropertyName is nameof(VisualElement.Background) or nameof(VisualElement.BackgroundColor) or nameof(Label.FormattedText))
            EnsureContrast(element);
        else if (args.PropertyName is nameof(Label.TextColor) or nameof(InputView.PlaceholderColor) or nameof(Picker.TitleColor))
            PaintContrast(element, scope);
    }

    private static void ContrastChildAdded(object? sender, ElementEventArgs args)
    {
        // Late children pick up the parent's stored colors, not the fallback panel color.
        if (sender is Element parent && contrastScopes.TryGetValue(parent, out var scope))
            TrackContrast(args.Element, scope.Top, scope.Bottom);
    }

    private static void ContrastPlatformReady(object? sender, EventArgs args)
    {
        // Fires on handler change and on Loaded, so the native control is repainted once it
        // exists.
        if (sender is Element element && contrastScopes.TryGetValue(element, out var scope)) PaintContrast(element, scope);
    }

    private static void PaintNativeField(Element element, ContrastScope scope)
    {
        // Only text-input and picker controls have a WinUI template that needs a theme switch.
        if (element is not (InputView or Picker or DatePicker or TimePicker)) return;
        // No handler yet means no native control; the HandlerChanged or Loaded event repaints it
        // later.
#if WINDOWS
        if (element.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.Control native) return;
#endif

        // WinUI TextBox/ComboBox/DatePicker templates refresh foreground/background
        // brushes from App.RequestedTheme when the control becomes active. Color
        // assignment alone leaves native children on their old theme; replacing the
        // same keys keeps the MAUI handler alive while rebinding those templates.
#if WINDOWS
        native.RequestedTheme = Brightness(scope.Bottom) > .5
            ? Microsoft.UI.Xaml.ElementTheme.Light
            : Microsoft.UI.Xaml.ElementTheme.Dark;
#endif
        // Only Entry and Editor share the TextControl brush keys written below.
        if (element is not (Entry or Editor)) return;

        var text = element is Entry entry ? entry.TextColor : ((Editor)element).TextColor;
        var placeholder = element is Entry editableEntry
            ? editableEntry.PlaceholderColor : ((Editor)element).PlaceholderColor;
#if WINDOWS
        Microsoft.UI.Xaml.Media.SolidColorBrush Brush(Color color) => new(Windows.UI.Color.FromArgb(
            255, (byte)Math.Round(color.Red * 255), (byte)Math.Round(color.Green * 255), (byte)Math.Round(color.Blue * 255)));
#endif
        void Resource(string key, Color color)
        {
            // An existing brush is recolored in place so that templates already holding it update.
            // Skipping an equal color avoids a needless invalidation.
#if WINDOWS
            if (native.Resources.TryGetValue(key, out var existing)
                && existing is Microsoft.UI.Xaml.Media.SolidColorBrush brush)
            {
                var value = Windows.UI.Color.FromArgb(255, (byte)Math.Round(color.Red * 255),
                    (byte)Math.Round(color.Green * 255), (byte)Math.Round(color.Blue * 255));
                // Alpha is always written as 255, so a translucent MAUI color becomes opaque in
                // these native brushes.
                if (brush.Color.Equals(value)) return;
                brush.Color = value;
                return;
            }
            native.Resources[key] = Brush(color);
#endif
        }
        // The empty suffix is the resting-state key; each listed state gets the same three colors,
        // so hover, focus and disabled look identical to rest.
        foreach (var state in new[] { "", "PointerOver", "Focused", "Disabled" })
        {
            Resource("TextControlForeground" + state, text);
            Resource("TextControlPlaceholderForeground" + state, placeholder);
            Resource("TextControlBackground" + state, scope.Bottom);
        }
    }

    /// <summary>Windows Native Theme: real WinUI buttons and Windows-family controls.</summary>
    public static bool NativeControls => Current.NativeControls;

    /// <summary>Dark/Flat Colors is a containment pass: no vendor-lit 3D surfaces.</summary>
    public static bool FlatColors
        => NativeControls || IsKiosk || Current.Restaurant || flatPreview
           || !originalPreview && Preferences.Default.Get("design-flat-colors", false);

    /// <summary>Super Lite is independently flattened and is not a click-effect extension.</summary>
    public static bool ReduceEffects => FlatColors || IsSuperLite;

    /// <summary>Backdrop dimming for modal panels. Default-on preserves a clear active scrim.</summary>
    public static bool DimDialogBackground
        => Preferences.Default.Get("design-dim-dialog-background", true);

    /// <summary>Central interface color constants used by pages and shell chrome.</summary>
    public static Color Text => Color.FromArgb(Current.Text);
    public static Color Muted => Color.FromArgb(Current.Muted);
    public static Color Accent
        => Current.Restaurant ? Color.FromArgb("#8EAFF6")
            : IsKiosk ? Color.FromArgb("#007DA6")
            : !IsSuperLite ? Color.FromArgb(IsLight ? "#176C9E" : "#75CEF2")
            : Current.ContrastLite ? Colors.White : Colors.Black;
    /// <summary>
    /// Uses Rec. 709 luma weights. For example, a panel of #808080 gives about 0.50, which does not
    /// count as light.
    /// </summary>
    public static bool IsLight => Brightness(Color.FromArgb(Current.PanelBottom)) > .5;
    public static Color Danger
        => !IsSuperLite ? Color.FromArgb(IsLight ? "#AD263D" : "#FFA8B0")
         : Current.ContrastLite ? Colors.White : Colors.Black;
    public static Color Success
        => !IsSuperLite ? Color.FromArgb(IsLight ? "#126E49" : "#7BE0B5")
         : Current.ContrastLite ? Colors.White : Colors.Black;
    public static Color Warning
        => !IsSuperLite ? Color.FromArgb(IsLight ? "#875500" : "#FFD18B")
         : Current.ContrastLite ? Colors.White : Colors.Black;

    /// <summary>Opts a single control or subtree out of the global re-styling (native menus, dialogs with
    /// platform-drawn chrome, the inspector's own palette). Preserved elements are skipped entirely, children
    /// included.</summary>
    public static void Preserve(Element element) => preserved.GetValue(element, _ => new object());

    /// <summary>
    /// Relative luma from 0 to 1 with Rec. 709 weights: pure green gives 0.7152 and pure blue gives
    /// 0.0722.
    /// </summary>
    private static double Brightness(Color c) => c.Red * 0.2126 + c.Green * 0.7152 + c.Blue * 0.0722;

    /// <summary>
    /// A color counts as neutral when its channel spread is under 0.18, or when blue is its largest
    /// channel and red stays under 0.65. For example, #3A4A6A (0.23, 0.29, 0.42) passes the second
    /// test.
    /// </summary>
    private static bool Neutral(Color c)
        => Math.Max(c.Red, Math.Max(c.Green, c.Blue)) - Math.Min(c.Red, Math.Min(c.Green, c.Blue)) < 0.18
           || c.Blue >= c.Red && c.Blue >= c.Green && c.Red < 0.65;

    private static readonly ConditionalWeakTable<Element, Scope> scopes = [];
    private static readonly ConditionalWeakTable<Element, object> preserved = [];
    /// <summary>Command-line switches that preview a style without changing the saved preference.</summary>
    private static readonly bool contrastPreview = Environment.GetCommandLineArgs().Contains(
        "--lite-contrast-preview");
    private static readonly bool litePreview = Environment.GetCommandLineArgs().Contains("--super-lite-preview");
    /// <summary>
    /// The environment override is read only when some argument ends in "-preview"; otherwise it is
    /// ignored.
    /// </summary>
    private static readonly string? previewEffects = Environment.GetCommandLineArgs().Any(
        argument => argument.EndsWith("-preview", StringComparison.Ordinal))
            ? Environment.GetEnvironmentVariable("OBLARO_PREVIEW_EFFECTS")
            : null;
    private static readonly bool flatPreview = Environment.GetCommandLineArgs().Contains(
        "--flat-colors-preview") || previewEffects == "flat";
    private static readonly bool originalPreview = Environment.GetCommandLineArgs().Contains(
        "--original-effects-preview") || previewEffects == "original";
    private static readonly bool nativePreview = Environment.GetCommandLineArgs().Contains(
        "--windows-native-preview");
    private static readonly bool nativeBluePreview = Environment.GetCommandLineArgs().Contains(
        "--windows-native-blue-preview");

    /// <summary>
    /// A restaurant station uses the restaurant theme unless it is also a kiosk. Otherwise the
    /// order is kiosk, then preview switches, then the saved "design-style" with "midnight" as the
    /// default.
    /// </summary>
    public static PosAppearance Current => StationRestaurant && !StationKiosk
        ? PosAppearance.RestaurantTheme
        : PosAppearance.ById(StationKiosk ? "kiosk" : nativeBluePreview ? "windowsnativeblue"
            : nativePreview ? "windowsnative" : contrastPreview ? "superlitecontrast"
            : litePreview ? "superlite" : Preferences.Default.Get("design-style", "midnight"));
    public static bool IsKiosk => Current.Kiosk;
    public static bool IsSuperLite => Current.SuperLite;

    public static void Apply(Element root)
    {
        // The restyle runs first, so the contrast pass sees the final backgrounds.
        Apply(root, Color.FromArgb(Current.PanelBottom));
        EnsureContrast(root);
    }

    private static Color? Sample(Brush? brush) =>
        brush is SolidColorBrush solid ? solid.Color
        : (brush is GradientBrush gradient ? gradient.GradientStops.FirstOrDefault()?.Color : null);

    /// <summary>
    /// Only colors above 90% alpha count as surfaces; a null color is never opaque.
    /// </summary>
    private static bool Opaque(Color? color) => color is { Alpha: > .9f };

    /// <summary>Repaints surface-locked or gradient-backed colors after a user theme or flat-effects setting
    /// changes at runtime.</summary>
    private static string ScopeAppearance
        => $"{Current.Id}:{FlatColors}";

    private sealed record Scope(Color Surface, string Appearance);

    private sealed class ContrastScope
    {
        internal Color Top;
        internal Color Bottom;
        internal bool Updating;

        public ContrastScope(Color top, Color bottom)
        {
            Top = top;
            Bottom = bottom;
        }
    }

    /// <summary>Semantic state colors belong to the control state, not to whatever
    /// text happened to be on the pointer. Labels that do not carry a distinct
    /// semantic role follow the row's complete state-to-text contract.</summary>
    private sealed record SelectionColors(
        Dictionary<Label, Color> Labels, Dictionary<Span, Color> Spans);

    private static readonly ConditionalWeakTable<VisualElement, SelectionColors> selectionColors = [];
    /// <summary>
    /// Applied by the Selected state's setter. Setting it true swaps the tracked labels and spans
    /// to the selection text color; setting it false restores the colors recorded when tracking
    /// began.
    /// </summary>
    internal static readonly BindableProperty SelectedRowProperty = BindableProperty.CreateAttached(
        "SelectedRow", typeof(bool), typeof(AppAppearance), false,
        propertyChanged: (element, _, value) =>
        {
            // Rows that were never tracked have no recorded colors, so the property change does
            // nothing for them.
            if (element is not VisualElement visual || !selectionColors.TryGetValue(visual, out var colors)) return;
            var selected = (bool)value;
            var text = Color.FromArgb(Current.SelectionText);
            foreach (var (label, original) in colors.Labels)
                label.TextColor = selected ? text : original;
            foreach (var (span, original) in colors.Spans)
                span.TextColor = selected ? text : original;
        });

    internal static void TrackSelection(VisualElement row)
    {
        // GetValue records the original colors only on the first call; later calls keep that
        // snapshot.
        selectionColors.GetValue(row, _ =>
        {
            var labels = SelectionLabels(row).ToDictionary(x => x, x => x.TextColor);
            // Distinct guards against the same span object appearing under more than one label,
            // which would make ToDictionary throw.
            var spans = labels.Keys.Where(x => x.FormattedText is not null)
                .SelectMany(x => x.FormattedText!.Spans).Distinct()
                .ToDictionary(x => x, x => x.TextColor);
            return new SelectionColors(labels, spans);
        });
    }

    internal static void ThemeSelection(VisualElement row)
    {
        var states = VisualStateManager.GetVisualStateGroups(row).SelectMany(x => x.States).ToArray();
        // Only rows that declare a Selected state are themed; buttons keep their own painting.
        if (!states.Any(x => x.Name == "Selected")
            || row is Button or GlossyButton) return;
        TrackSelection(row);
        foreach (var state in states.Where(x => x.Name is "Normal" or "Selected"))
        {
            foreach (var setter in state.Setters.Where(x => x.Property == VisualElement.BackgroundColorProperty))
                setter.Value = Color.FromArgb(state.Name == "Selected" ? Current.Selection : Current.PanelTop);
            // Rows are recycled as lists scroll; an attached setter ties the selected text
            // colors to the visual state itself.
            if (state.Name == "Selected" && !state.Setters.Any(x => x.Property == SelectedRowProperty))
                state.Setters.Add(new Setter { Property = SelectedRowProperty, Value = true });
        }
    }

    private static IEnumerable<Label> SelectionLabels(Element element)
    {
        // Button text is left out of selection recoloring, and so is anything inside a button.
        if (element is Button or GlossyButton) yield break;
        if (element is Label current) yield return current;
        if (element is IVisualTreeElement tree)
            foreach (var child in tree.GetVisualChildren().OfType<Element>())
                foreach (var label in SelectionLabels(child)) yield return label;
    }

    internal static void RefreshStationWindowSurface()
    {
        // Both Application.Current values are touched here, so the work is marshalled onto the UI
        // thread below.
        void Apply()
        {
#if WINDOWS
            if (Microsoft.UI.Xaml.Application.Current is not { } application) return;
#endif
            var background = Color.FromArgb(Current.Background);
#if WINDOWS
            var value = Windows.UI.Color.FromArgb(255, (byte)Math.Round(background.Red * 255),
                (byte)Math.Round(background.Green * 255), (byte)Math.Round(background.Blue * 255));
            var brush = new Microsoft.UI.Xaml.Media.SolidColorBrush(value);
#endif
            // An unrelated theme dictionary may replace the application brush; replacing the mutable
            // backing color keeps those theme-scoped references current without changing their type.
            foreach (var key in new[] { "ApplicationPageBackgroundThemeBrush", "SolidBackgroundFillColorBaseBrush" })
            {
#if WINDOWS
                if (application.Resources.TryGetValue(key, out var existing)
                    && existing is Microsoft.UI.Xaml.Media.SolidColorBrush mutable) mutable.Color = value;
                else application.Resources[key] = brush;
#endif
            }

#if WINDOWS
            foreach (var window in Microsoft.Maui.Controls.Application.Current?.Windows ?? [])
                if (window.Handler?.PlatformView is Microsoft.UI.Xaml.Window nativeWindow)
                {
                    // Drop the system backdrop so the station background shows as a solid color.
                    nativeWindow.SystemBackdrop = null;
                    // Only the first matching content type gets the background; any other root
                    // type keeps its own.
                    if (nativeWindow.Content is Microsoft.UI.Xaml.Controls.Control control) control.Background = brush;
                    else if (nativeWindow.Content is Microsoft.UI.Xaml.Controls.Panel panel) panel.Background = brush;
                    else if (nativeWindow.Content is Microsoft.UI.Xaml.Controls.Border border) border.Background = brush;
                }
#endif
        }
        if (Microsoft.Maui.ApplicationModel.MainThread.IsMainThread) Apply();
        else Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(Apply);
    }

    internal static async Task ReadStationKioskAsync(Core.FirebirdAddress address,
        Connection.FirebirdSessionCredentials? credentials, int station, CancellationToken cancellation)
    {
        // The kiosk flag is cleared before the lookup, so a failure or timeout leaves the station
        // non-kiosk.
        SetStationKiosk(false);
        if (credentials is null) return;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The database check is capped at two seconds so a slow server cannot hold up startup.
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            var value = await Task.Run(() => new Connection.FirebirdPosCatalog(address, credentials)
                .IsKioskAsync(station, timeout.Token), timeout.Token).WaitAsync(timeout.Token);
            // A result that arrives after the timeout fired is discarded.
            if (!timeout.IsCancellationRequested) SetStationKiosk(value);
        }
        catch (Exception exception)
        {
            // All failures, including cancellation, are only recorded and never escape.
            UiDiagnostics.Record("Station appearance check unavailable", error: exception);
        }
    }

    private static void Apply(Element element, Color surface)
    {
        // Preserved elements return before recursing, so their whole subtree is left unstyled.
        if (preserved.TryGetValue(element, out _)) return;
        if (element is GlossyButton) return;                   // already PosTheme-painted; keep its design intent
        // An element already styled under the current theme id and flat setting is skipped, along
        // with its subtree. This makes repeat calls cheap and lets a theme change restyle
        // everything.
        if (scopes.TryGetValue(element, out var active) && active.Appearance == ScopeAppearance) return;
        if (NativeControls && element is Button nativeButton)
        {
            // Native buttons keep WinUI's own visuals instead of being repainted here.
#if WINDOWS
            WindowsNativeButtons.Configure(nativeButton, false, false, null);
#endif
            return;
        }
        if (IsSuperLite && element is Image image)
        {
            image.Source = null;
            image.IsVisible = false;
        }
        if (IsSuperLite && element is GraphicsView graphicsView) graphicsView.IsVisible = false;
        if (element is VisualElement visual and not Image and not GraphicsView)
        {
            // Shadows go when effects are reduced; the borders already carry that edge.
            if (ReduceEffects) visual.Shadow = null;
            // Flat colors reduce a gradient background to its first stop.
            if (FlatColors && visual.Background is GradientBrush band)
                if (Sample(band) is { } flatColor) visual.Background = new SolidColorBrush(flatColor);
            // Only the first gradient stop is sampled as the current surface color.
            var current = Sample(visual.Background) ?? visual.BackgroundColor;
            if (Opaque(current))
            {
                if (Current.ContrastLite)
                {
                    // Grey surfaces are kept; every other opaque surface becomes white.
                    surface = Math.Abs(current.Red - current.Green) < .01
                        && Math.Abs(current.Red - current.Blue) < .01 ? current : Colors.White;
                    visual.Background = new SolidColorBrush(surface);
                    visual.BackgroundColor = Colors.Transparent;
                }
                else if (IsSuperLite || Neutral(current))
                {
                    // Super Lite and neutral surfaces are repainted with the theme's panel colors.
                    if (visual.Background is GradientBrush)
                        visual.Background = PosTheme.Gradient(Current.PanelTop, Current.PanelBottom, null);
                    else
                    {
                        visual.Background = null;
                        visual.BackgroundColor = Color.FromArgb(Current.PanelBottom);
                    }
                    surface = Color.FromArgb(Current.PanelBottom);
                }
                else surface = current;
            }
            // `is Entry or Editor` binds as `(is Entry) or Editor` on the pattern, so it matches
            // Entry or Editor instances together with ContrastLite.
            if (Current.ContrastLite && element is Entry or Editor)
            {
                // Editors get an opaque black field so their white text stays readable.
                visual.Background = new SolidColorBrush(Colors.Black);
                visual.BackgroundColor = Colors.Transparent;
                surface = Colors.Black;
            }
            // Below 0.45 luma counts as dark, while IsLight uses a 0.5 threshold. A surface
            // between 0.45 and 0.5 is therefore light for ink but dark for the theme.
            var darkSurface = Brightness(surface) < .45;
            Color Ink(Color? original)
            {
                // Super contrast means uncompromised contrast, not a merely-high score.
                if (IsSuperLite) return darkSurface ? Colors.White : Colors.Black;
                // A null or fully transparent color is kept transparent; only null falls back to
                // the theme text color.
                if (original is null || original.Alpha == 0) return original ?? Text;
                // A red-dominant color keeps its meaning as the danger palette tone. For example,
                // (0.8, 0.2, 0.2) passes because 0.8 is greater than both 0.26 and 0.23.
                if (original.Red > original.Green * 1.3 && original.Red > original.Blue * 1.15)
                    return Color.FromArgb(darkSurface ? "#FFA8B0" : "#AD263D");
                if (original.Green > original.Red * 1.3 && original.Green > original.Blue * 0.9)
                    return Color.FromArgb(darkSurface ? "#7BE0B5" : "#126E49");
                // When the surface polarity differs from the theme, fixed high-contrast inks are
                // used instead of theme text.
                if (darkSurface != !IsLight)   // surface polarity differs from the theme
                    return Color.FromArgb(darkSurface ? "#EDF6FF" : "#142A40");
                var brightness = Brightness(original);
                // Mid-brightness originals, between 0.4 and 0.82, map to Muted so that secondary
                // text stays visually secondary.
                return brightness is > .4 and < .82 ? Muted : Text;   // secondary labels stay secondary
            }

            switch (visual)
            {
                case Button button:
                    // The button tone is inferred from its background's dominant channel. For
                    // example, (0.2, 0.6, 0.3) gives "green" because 0.6 is greater than 0.28 and
                    // 0.33.
                    var tone = current is null ? "slate"
                        : current.Green > current.Red * 1.4 && current.Green > current.Blue * 1.1 ? "green"
                        : current.Red > current.Blue * 1.5 && current.Red > current.Green * 1.2 ? "red"
                        : current.Blue > 0.4 && current.Blue > current.Green * 1.25 ? "blue"
                        : "slate";
                    PosTheme.PaintButton(button, tone);
                    break;
                case Label label:
                    // Text and its spans follow the surface they sit on.
                    label.TextColor = Ink(label.TextColor);
                    if (label.FormattedText is { } formattedText)
                        foreach (var span in formattedText.Spans) span.TextColor = Ink(span.TextColor);
                    break;
                case Entry entry:
                    // Entered text follows the surface; placeholders stay muted.
                    entry.TextColor = Current.ContrastLite ? Colors.White : Ink(entry.TextColor);
                    entry.PlaceholderColor = Current.ContrastLite ? Colors.White : Muted;
                    break;
                case Editor fieldEditor:
                    fieldEditor.TextColor = Current.ContrastLite ? Colors.White : Ink(fieldEditor.TextColor);
                    fieldEditor.PlaceholderColor = Current.ContrastLite ? Colors.White : Muted;
                    break;
                case SearchBar search:
                    search.TextColor = Ink(search.TextColor);
                    search.PlaceholderColor = Muted;
                    break;
                case Picker picker:
                    picker.TextColor = Ink(picker.TextColor);
                    picker.TitleColor = Muted;
                    break;
                case DatePicker datePicker:
                    datePicker.TextColor = Ink(datePicker.TextColor);
                    break;
                case TimePicker timePicker:
                    timePicker.TextColor = Ink(timePicker.TextColor);
                    break;
                case CheckBox checkBox:
                    checkBox.Color = Accent;
                    break;
                case Switch switchControl:
                    switchControl.OnColor = Accent;
                    break;
                case ActivityIndicator indicator:
                    indicator.Color = Accent;
                    break;
                case Border border:    // neutral borders follow the theme's border color
                    var borderHue = Sample(border.Stroke);
                    if (borderHue is not null && (IsSuperLite || Neutral(borderHue)))
                        border.Stroke = Color.FromArgb(Current.Border);
                    break;
                case BoxView box:
                    if (box.Color is { } boxHue && (IsSuperLite || Neutral(boxHue)))
                        box.Color = Color.FromArgb(Current.Border);
                    break;
            }
            // Neutral background setters in visual states follow the theme as well.
            foreach (var group in VisualStateManager.GetVisualStateGroups(visual))
                foreach (var state in group.States)
                    foreach (var setter in state.Setters)
                        if (setter.Property == VisualElement.BackgroundColorProperty
                            && setter.Value is Color stateColor && (IsSuperLite || Neutral(stateColor)))
                            setter.Value = Color.FromArgb(
                                state.Name == "Selected" ? Current.Selection : Current.PanelBottom);
        }
        // Replace a scope recorded under an earlier appearance.
        if (active is not null)
        {
            // Selection colors are dropped along with the stale scope, so the snapshot is retaken
            // under the new theme.
            scopes.Remove(element);
            if (element is VisualElement activeRow) selectionColors.Remove(activeRow);
        }
        scopes.Add(element, new Scope(surface, ScopeAppearance));
        // Subscribe once; children added later inherit this surface.
        if (active is null) element.ChildAdded += ChildAdded;
        if (element is IVisualTreeElement tree)
            foreach (var child in tree.GetVisualChildren().OfType<Element>()) Apply(child, surface);
        // Selection theming runs after the children are styled, so the recorded label colors are
        // the themed ones.
        if (element is VisualElement rowVisual) ThemeSelection(rowVisual);
    }

    private static void ChildAdded(object? sender, ElementEventArgs args)
    {
        if (sender is Element parent && scopes.TryGetValue(parent, out var scope))
            Apply(args.Element, scope.Surface);
    }
}
