using OblaRo.Core;

using Microsoft.Maui.Graphics;

using Microsoft.Maui.Controls.Shapes;

using System.Numerics;



namespace OblaRo.App;



/// <summary>
/// Tile button with two modes fixed at construction. In native mode only hitButton exists and is
/// the whole content. Otherwise a Border holds a caption grid with a transparent Button laid over
/// it to take input. captionLabel, captionBox and frame are only assigned in the tile mode, so
/// every tile-only member returns early when nativeControls is set.
/// </summary>
internal class GlossyButton : ContentView

{

    private readonly Label captionLabel;

    private readonly Grid captionBox;

    private readonly Button hitButton;

    private readonly Border frame;

    private readonly bool flatColors;

    private readonly string buttonStyle;

    private readonly PosAppearance buttonAppearance;

    private Brush normalBackground;

    private Brush pressedBackground;

    private bool flatPressed;

    private Shadow? raisedShadow;

    private Shadow? depressedShadow;

    private Brush normalEdge;

    private Brush hoverEdge;

    private readonly bool nativeControls;

    private readonly string? iconName;

    private bool pagingPointerEnabled;

    private Image? captionIcon;



    internal bool Raised { get; private set; }



    private void ApplyRelief(bool raised)

    {

        Raised = raised;

        if (raised)

        {

            // The shadows are created once, on the first raised finish, and reused. Flat-to-raised
            // switches at runtime therefore never allocate again.
            raisedShadow ??= new Shadow

            {

                Brush = Colors.Black,

                Opacity = 0.22f,

                Radius = 2f,

                Offset = new Point(0, 3),

            };

            depressedShadow ??= new Shadow

            {

                Brush = Colors.Black,

                Opacity = 0.14f,

                Radius = 1f,

                Offset = new Point(0, 1),

            };

        }

        // The shadow follows both the finish and the press state. A flat finish has no shadow. A
        // raised finish shows the shallower one while held down, so a palette change during a
        // press keeps the pressed look.
        frame.Shadow = raised ? flatPressed ? depressedShadow : raisedShadow : null;

    }



    internal void RebindPalette(string tone, PosButtonColors colors, bool soft, bool centerLight)

    {

        if (nativeControls)

        {

            // In native mode only an icon-only button (empty caption) carries a tile colour.
            // Captioned native buttons keep the system background, so recolouring leaves them
            // alone.
            if (string.IsNullOrWhiteSpace(hitButton.Text))

                hitButton.Background = PosButtonFinish.Create(

                    tone, colors, soft: false, centerLight: false, flatColors: true).Background;

            return;

        }



        // Finishes are cached by the full argument tuple, so toggling between a few palettes
        // reuses the same brush instances instead of rebuilding them.
        var key = (tone, colors, soft, centerLight);
        if (!palettes.TryGetValue(key, out var rendered))
        {
            var finish = PosButtonFinish.Create(tone, colors, soft, centerLight, flatColors, buttonStyle, buttonAppearance);
            bool liteSurface = AppAppearance.IsSuperLite ||
                               PosAppearance.IsLitePalette(colors);
            rendered = (finish,
                new SolidColorBrush(finish.Edge),
                new SolidColorBrush(liteSurface ? finish.Foreground : Colors.White),
                finish.PressedBackground());
            // The cache is bounded by clearing it whole once it reaches 16 entries. The next
            // lookup then rebuilds the entry it needs, so a miss only costs a rebuild.
            if (palettes.Count >= 16)
                palettes.Clear();
            palettes[key] = rendered;
        }

        normalEdge = rendered.Edge;
        hoverEdge = rendered.Hover;
        normalBackground = rendered.Finish.Background;
        pressedBackground = rendered.Pressed;
        ApplyRelief(rendered.Finish.Raised);

        // The background is picked from the current press state, so recolouring while held keeps
        // the pressed fill.
        frame.Background = flatPressed ? pressedBackground : normalBackground;

        captionLabel.TextColor = rendered.Finish.Foreground;

        if (captionIcon is not null && iconName is not null)
        {
            var text = rendered.Finish.Foreground;
            // Rec. 709 luma of the caption colour, with channels in 0–1. Pure white gives 1.0, so
            // the light icon is used. Pure black gives 0, so the "_dark" variant is used. The
            // cutoff is 0.45.
            bool dark = text.Red * .2126 + text.Green * .7152 + text.Blue * .0722 < .45;
            captionIcon.Source = "pos_" + iconName + (dark ? "_dark.png" : ".png");
        }

        // Only the "original" non-flat style has a hover edge. Resetting hover there also restores
        // the stroke, opacity and caption offset.
        if (flatColors || buttonStyle != "original")
            frame.Stroke = normalEdge;
        else
            SetHovered(false);
    }



    private void FlatPressed(object? sender, EventArgs args) => SetFlatPressed(true);

    private void FlatReleased(object? sender, EventArgs args) => SetFlatPressed(false);

    private void FlatEnabledChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)

    {

        // A button disabled mid-press gets no Released event from the press path, so the pressed
        // look is cleared here.
        if (args.PropertyName == IsEnabledProperty.PropertyName && !hitButton.IsEnabled)

            SetFlatPressed(false);

    }



    private void SetFlatPressed(bool pressed)

    {

        // Press visuals apply only to flat or raised tiles. Repeated press or release events are
        // ignored, so the shadow and background are not reassigned redundantly.
        if ((!flatColors && !Raised) || nativeControls || flatPressed == pressed)

            return;

        flatPressed = pressed;

        // The caption drops by 2 units while pressed to mimic a key travelling down.
        captionBox.TranslationY = pressed ? 2 : 0;

        if (Raised)

            frame.Shadow = pressed ? depressedShadow : raisedShadow;

        frame.Background = pressed ? pressedBackground : normalBackground;

    }



    internal void SetHovered(bool hovered)

    {

        if (nativeControls || flatColors || buttonStyle != "original")

            return;

        frame.Stroke = hovered && !flatColors ? hoverEdge : normalEdge;

        if (!hovered)

        {

            frame.Opacity = 1;

            captionBox.TranslationY = 0;

        }

    }



    internal void SetCornerRadius(int radius)

    {

        if (nativeControls)

            return;

        // Negative radii are clamped to 0 for both the visible frame and the hit area, keeping
        // their corners matched.
        frame.StrokeShape = new RoundRectangle { CornerRadius = Math.Max(0, radius) };

        hitButton.CornerRadius = Math.Max(0, radius);

    }


    internal void EnablePagingPointer()

    {

        if (pagingPointerEnabled)

            return;

        pagingPointerEnabled = true;

        // The platform view is replaced whenever the handler changes, so the manipulation mode
        // must be reapplied each time. The flag above stops repeat calls from stacking handlers.
        hitButton.HandlerChanged += (_, _) => DisablePlatformManipulation();

        DisablePlatformManipulation();

    }



    private void DisablePlatformManipulation()

    {

        // Turning off WinUI manipulation stops the button from claiming swipe gestures. The
        // surrounding pager can then receive them.
#if WINDOWS
        if (hitButton.Handler?.PlatformView is Microsoft.UI.Xaml.UIElement element)

            element.ManipulationMode = Microsoft.UI.Xaml.Input.ManipulationModes.None;
#endif

    }


    public void AlignCaptionLeft()

    {

        if (nativeControls)

            return;

        captionLabel.HorizontalTextAlignment = TextAlignment.Start;



        captionBox.HorizontalOptions = LayoutOptions.Fill;



        captionBox.Padding = new Thickness(12, 4);

    }


    internal bool LeftAlignedContent { get; private set; }

    internal void AlignContentLeft()

    {

        // This runs once, because the native branch subscribes event handlers that would otherwise
        // be added again on every call.
        if (LeftAlignedContent)
            return;
        LeftAlignedContent = true;

        AlignCaptionLeft();

        if (!nativeControls)

            return;
        hitButton.Padding = new Thickness(12, 4);

        // Content alignment lives on the WinUI control, which can be recreated, so it is reapplied
        // on handler change and on load as well as now.
        hitButton.HandlerChanged += AlignNativeContent;
        hitButton.Loaded += AlignNativeContent;

        AlignNativeContent(hitButton, EventArgs.Empty);

    }



    public string Caption

    {

        get => nativeControls ? hitButton.Text : captionLabel.Text;

        set

        {

            if (nativeControls)

            {

                hitButton.Text = value;

                SemanticProperties.SetDescription(hitButton, value);

                return;

            }

            // An unchanged caption is skipped to avoid a relayout.
            if (captionLabel.Text == value)

                return;

            captionLabel.Text = value;

            SemanticProperties.SetDescription(hitButton, value);

        }

    }



    public void SetFontSize(double size)

    {

        if (nativeControls)

        {

            hitButton.FontSize = size;

            // The native icon size is about 1.55 times the font, clamped to 18–42, and never
            // exceeds nativeIconLimit. For example, size 14 gives 21.7, and with a limit of 20 it
            // becomes 20.
#if WINDOWS
            WindowsNativeButtons.SetIconSize(hitButton, Math.Min(nativeIconLimit, Math.Clamp(size * 1.55, 18, 42)));
#endif

            return;

        }

        captionLabel.FontSize = size;

        if (captionIcon is not null)

            captionIcon.WidthRequest = captionIcon.HeightRequest = Math.Clamp(size * 1.55, 18, 54);

    }



    public void UseCompactSingleLineCaption()

    {

        if (nativeControls)

        {

            hitButton.LineBreakMode = LineBreakMode.NoWrap;

            return;

        }

        captionBox.Padding = new Thickness(2, 4);

        captionLabel.LineBreakMode = LineBreakMode.NoWrap;

        captionLabel.MaxLines = 1;

    }



    public void FitContentHeight(double height)

    {

        if (nativeControls)

        {

            hitButton.Padding = new Thickness(4, 2);

            hitButton.ContentLayout = new Button.ButtonContentLayout(

                Button.ButtonContentLayout.ImagePosition.Left, 4);

            // The icon may fill the height minus 8 units of padding. A height of 40 gives a limit
            // of 32. The limit never goes below 0.
            nativeIconLimit = Math.Max(0, height - 8);

            // SetFontSize is re-run with the current size so the new limit takes effect on the
            // icon.
            SetFontSize(hitButton.FontSize);

            return;

        }

        // Vertical padding is 8% of the height, capped at 4. A height of 30 gives 2.4.
        captionBox.Padding = new Thickness(4, Math.Min(4, Math.Max(0, height * 0.08)));

        // The icon-to-caption gap is 20% of the height, capped at 8. A height of 30 gives 6.
        captionBox.ColumnSpacing = Math.Min(8, Math.Max(0, height * 0.2));

        captionLabel.LineBreakMode = LineBreakMode.NoWrap;

        captionLabel.MaxLines = 1;

        // The icon fills the height left after padding and 4 spare units, capped at 1.55 times the
        // font. Height 30 with padding 2.4 and font 14 gives min(21.7, 21.2) = 21.2.
        if (captionIcon is not null)

            captionIcon.WidthRequest = captionIcon.HeightRequest = Math.Min(

                captionLabel.FontSize * 1.55,

                Math.Max(0, height - captionBox.Padding.VerticalThickness - 4));

    }



    public void FitTileContent(double height)

    {

        if (nativeControls)

        {

            hitButton.Padding = new Thickness(3, 2);

            hitButton.ContentLayout = new Button.ButtonContentLayout(

                Button.ButtonContentLayout.ImagePosition.Top, 2);

            // The icon sits above one line of caption, so the height left is what remains after
            // the margins, 10 units, and about 1.5 line heights.
            nativeIconLimit = Math.Max(0, height - Margin.VerticalThickness - 10 - hitButton.FontSize * 1.5);

            SetFontSize(hitButton.FontSize);

            return;

        }

        captionBox.HorizontalOptions = LayoutOptions.Fill;

        captionBox.Padding = new Thickness(3, 2);

        captionBox.RowSpacing = 2;

        captionLabel.LineBreakMode = LineBreakMode.NoWrap;

        captionLabel.MaxLines = 1;

        // The icon is stacked over one caption line. Height 80, no margin, padding 2+2, spacing 2
        // and font 12 give min(22.8, 80-4-4-2-18) = 22.8.
        if (captionIcon is not null)

            captionIcon.WidthRequest = captionIcon.HeightRequest = Math.Min(

                captionLabel.FontSize * 1.9,

                Math.Max(0, height - Margin.VerticalThickness - 4 - captionBox.Padding.VerticalThickness

                    - captionBox.RowSpacing - captionLabel.FontSize * 1.5));

    }



    public void FitSquareTileContent(double side)

    {

        if (nativeControls)

        {

            hitButton.Padding = new Thickness(2, 1);

            hitButton.ContentLayout = new Button.ButtonContentLayout(

                Button.ButtonContentLayout.ImagePosition.Top, 1);

            // Square tiles allow two caption lines, so about 2.8 font heights are reserved under
            // the icon.
            nativeIconLimit = Math.Max(0, side - 7 - hitButton.FontSize * 2.8);

            SetFontSize(hitButton.FontSize);

            return;

        }

        captionBox.HorizontalOptions = LayoutOptions.Fill;

        captionBox.Padding = new Thickness(2, 1);

        captionBox.RowSpacing = 1;

        // A square tile wraps to at most two lines, matching the 2.8 font heights reserved below.
        captionLabel.LineBreakMode = LineBreakMode.WordWrap;

        captionLabel.MaxLines = 2;

        if (captionIcon is not null)

            captionIcon.WidthRequest = captionIcon.HeightRequest = Math.Min(

                captionLabel.FontSize * 1.9,

                Math.Max(0, side - 4 - captionBox.Padding.VerticalThickness

                    - captionBox.RowSpacing - captionLabel.FontSize * 2.8));

    }

    /// <summary>
    /// The cap on native icon size is changed by the Fit methods. The default 42 matches the upper
    /// clamp.
    /// </summary>
    private double nativeIconLimit = 42;

    private readonly Dictionary<(string Tone, PosButtonColors Colors, bool Soft, bool CenterLight), (PosButtonFinish Finish, Brush Edge, Brush Hover, Brush Pressed)> palettes = new();



    public GlossyButton(string caption, string tone, string? icon, double fontSize,

        Action? clicked = null, bool horizontal = false, PosButtonColors? colors = null,

        bool soft = false, bool centerLight = false, bool keepInputFocus = false,

        bool? flatColors = null, bool? nativeControls = null, PosAppearance? nativeAppearance = null,
        string? buttonStyle = null)

    {

        this.buttonStyle = PosButtonStyle.Normalize(buttonStyle ?? PosButtonStyle.Current);

        buttonAppearance = nativeAppearance ?? AppAppearance.Current;

        this.nativeControls = nativeControls ?? AppAppearance.NativeControls;
        if (this.nativeControls)
        {
            bool iconOnly = string.IsNullOrWhiteSpace(caption) && !string.IsNullOrWhiteSpace(icon);
            hitButton = new Button
            {
                Style = new Style(typeof(Button)),
                Text = caption,
                FontSize = fontSize,
                LineBreakMode = LineBreakMode.WordWrap,
                Padding = new Thickness(8, 4),
                MinimumHeightRequest = 0,
                MinimumWidthRequest = 0,
            };
#if WINDOWS
            WindowsNativeButtons.Configure(
                hitButton, keepInputFocus, iconOnly, nativeAppearance);
#endif
            if (!string.IsNullOrWhiteSpace(icon))
            {
                // Icon-only buttons always use the "_dark" image. Captioned buttons use it only on
                // a light native theme.
                bool sourceIsDark = iconOnly ||
                    !(nativeAppearance ?? AppAppearance.Current).NativeDark;
                hitButton.ImageSource = "pos_" + icon + (sourceIsDark ? "_dark.png" : ".png");
                hitButton.ContentLayout = new Button.ButtonContentLayout(
                    horizontal ? Button.ButtonContentLayout.ImagePosition.Left
                               : Button.ButtonContentLayout.ImagePosition.Top,
                    horizontal ? 6 : 2);
#if WINDOWS
                WindowsNativeButtons.SetIconSize(hitButton, Math.Clamp(fontSize * 1.55, 18, 42));
#endif
            }
            if (iconOnly)
            {
                hitButton.Background = PosButtonFinish.Create(
                    tone, colors, soft: false, centerLight: false, flatColors: true).Background;
            }
            SemanticProperties.SetDescription(hitButton, string.IsNullOrWhiteSpace(caption) ? icon : caption);
            hitButton.Clicked += delegate { clicked?.Invoke(); };
            Content = hitButton;
            return;
        }

        // Kiosk mode forces flat colours whatever the caller asked for.
        this.flatColors = AppAppearance.IsKiosk ||
                          (flatColors ?? AppAppearance.ReduceEffects);
        // Lite palettes and super-lite mode always drop the icon, so iconName stays null and
        // recolouring never sets an image.
        if (AppAppearance.IsSuperLite || PosAppearance.IsLitePalette(colors))
            icon = null;
        var finish = PosButtonFinish.Create(
            tone, colors, soft, centerLight, this.flatColors, this.buttonStyle, buttonAppearance);

        var fill = finish.Background;

        var edge = finish.Edge;

        normalEdge = new SolidColorBrush(edge);

        bool liteSurface = AppAppearance.IsSuperLite ||
                           PosAppearance.IsLitePalette(colors);
        hoverEdge = new SolidColorBrush(liteSurface ? finish.Foreground : Colors.White);

        normalBackground = finish.Background;

        pressedBackground = finish.PressedBackground();
        // The initial finish seeds the cache, so a later RebindPalette back to the construction
        // colours finds it.
        palettes[(tone, colors, soft, centerLight)] = (finish, normalEdge, hoverEdge, pressedBackground);

        iconName = icon;

        var caps = finish.Foreground;



        var box = new Grid();
        frame = new Border

        {

            Padding = 1,

            Stroke = edge,

            StrokeThickness = 1,

            StrokeShape = new RoundRectangle { CornerRadius = 8 },

            Background = fill,

            Content = box,

        };
        ApplyRelief(finish.Raised);



        captionLabel = new Label

        {

            Text = caption,

            TextColor = caps,

            FontSize = fontSize,

            FontFamily = "OpenSansSemibold",

            HorizontalTextAlignment = TextAlignment.Center,

            VerticalTextAlignment = TextAlignment.Center,

            LineBreakMode = LineBreakMode.WordWrap,

        };


        captionBox = new Grid

        {

            Padding = new Thickness(6, 4),

            RowSpacing = 4,

            ColumnSpacing = 8,

            VerticalOptions = LayoutOptions.Center,

            HorizontalOptions = LayoutOptions.Center,

        };



        if (icon is null)

        {

            captionBox.Add(captionLabel);

        }

        else

        {

            // The same luma rule as in RebindPalette picks the icon variant, so the construction
            // and recolour paths agree.
            bool dark = caps.Red * .2126 + caps.Green * .7152 + caps.Blue * .0722 < .45;

            captionIcon = new Image

            {

                Source = "pos_" + icon + (dark ? "_dark.png" : ".png"),

                HeightRequest = Math.Clamp(fontSize * 2.2, 18, 42),

                WidthRequest = Math.Clamp(fontSize * 2.2, 18, 42),

                Aspect = Aspect.AspectFit,

                HorizontalOptions = LayoutOptions.Center,

            };


            if (horizontal)

            {

                captionBox.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

                captionBox.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

                captionBox.Add(captionIcon);

                captionBox.Add(captionLabel, 1, 0);

            }

            else

            {

                captionBox.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

                captionBox.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

                captionBox.Add(captionIcon);

                captionBox.Add(captionLabel, 0, 1);

            }
        }

        box.Add(captionBox);

        // The caption is drawn by the label. This transparent, borderless button only supplies
        // clicks, pressed state and accessibility, and is added after captionBox so it sits on
        // top.
        var hit = new Button

        {

            Style = new Style(typeof(Button)),

            Text = "",

            BackgroundColor = Colors.Transparent,

            TextColor = Colors.Transparent,

            BorderWidth = 0,

            CornerRadius = 8,

            Padding = 0,

            MinimumHeightRequest = 0,

            MinimumWidthRequest = 0,

        };
        hitButton = hit;
        SemanticProperties.SetDescription(hit, caption);

        if (keepInputFocus)
        {
            hit.HandlerChanged += (_, _) =>
            {
#if WINDOWS
                if (hit.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Button nativeButton)
                {
                    // With keepInputFocus, a tap does not take focus from the current input field
                    // and the button is left out of tab order.
                    nativeButton.AllowFocusOnInteraction = false;
                    nativeButton.IsTabStop = false;
                }
#endif
            };
        }

        // Raised or flat tiles need a full set of release paths. Unfocus, unload and pointer exit
        // also end the press, so the tile cannot stay stuck down.
        if (this.flatColors || Raised)
        {
            hit.Pressed += FlatPressed;
            hit.Released += FlatReleased;
            hit.Unfocused += FlatReleased;
            hit.Unloaded += FlatReleased;
            hit.PropertyChanged += FlatEnabledChanged;
            var exitRecognizer = new PointerGestureRecognizer();
            exitRecognizer.PointerExited += (_, _) => SetFlatPressed(false);
            hit.GestureRecognizers.Add(exitRecognizer);
        }
        else
        {
            // Glossy tiles only nudge the caption by 1 unit, and hover handles the edge.
            hit.Pressed += delegate { captionBox.TranslationY = 1; frame.Opacity = 1; };
            hit.Released += delegate { captionBox.TranslationY = 0; frame.Opacity = 1; };
            hit.Unfocused += delegate { captionBox.TranslationY = 0; frame.Opacity = 1; };
        }

        hit.Clicked += delegate { clicked?.Invoke(); };

        box.Add(hit);
        // Flat tiles have no hover effect, so no hover recognizer is attached.
        if (!this.flatColors)
        {
            var hover = new PointerGestureRecognizer();
            hover.PointerEntered += (_, _) => SetHovered(true);
            hover.PointerExited += (_, _) => SetHovered(false);
            hit.GestureRecognizers.Add(hover);
        }

        Content = frame;

    }
    private void AlignNativeContent(object? sender, EventArgs args)
    {
#if WINDOWS
        if (hitButton.Handler?.PlatformView
            is Microsoft.UI.Xaml.Controls.Button nativeButton)
            nativeButton.HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;
#endif
    }

}
