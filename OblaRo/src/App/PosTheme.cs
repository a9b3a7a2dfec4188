using Microsoft.Maui.Controls.Shapes;

namespace OblaRo.App;

internal static class PosTheme
{
    internal static readonly BindableProperty RaisedButtonProperty =
        BindableProperty.CreateAttached("RaisedButton", typeof(bool), typeof(PosTheme), false);

    public static View Brand(string section)
    {
        // The Super Lite profile shows only plain text, without the
        // decorative brand mark.
        if (AppAppearance.IsSuperLite)
            return Text("OblaRo · " + section, 26, "#000000", true);
        return new HorizontalStackLayout {
            Spacing = 10,
            VerticalOptions = LayoutOptions.Center,
            // No logo asset ships with this product, so the galaxy mark is
            // painted locally.
            Children =
            {
                new GraphicsView { Drawable = new GalaxySymbol(), WidthRequest = 58, HeightRequest = 58 },
                new VerticalStackLayout {
                    Spacing = 2,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        new Label { FormattedText = new FormattedString { Spans = {
                            new Span { Text = "Galaxy", TextColor = Colors.White },
                            new Span { Text = "POS", TextColor = C("#09ACF0") } } }, FontFamily = "OpenSansSemibold",
                            FontSize = 26 },
                        Text(section, 10, "#91ADCA", true)
                    }
                }
            }
        };
    }

    /// <summary>
    /// Parses a hex colour. In Super Lite, near-white and near-black become pure white and black,
    /// and every other colour becomes mid grey with its alpha kept. Fully transparent colours pass
    /// through unchanged.
    /// </summary>
    public static Color C(string hex)
    {
        var color = Color.FromArgb(hex);
        if (!AppAppearance.IsSuperLite || color.Alpha == 0) return color;
        // The .98 and .02 limits let colours within about 5 of 255 or 0 on each channel count as
        // pure white or black.
        if (color.Red > .98 && color.Green > .98 && color.Blue > .98) return Colors.White;
        if (color.Red < .02 && color.Green < .02 && color.Blue < .02) return Colors.Black;
        return Color.FromArgb("#808080").WithAlpha(color.Alpha);
    }

    /// <summary>
    /// In Super Lite the color argument is ignored and the appearance's text colour is used.
    /// </summary>
    public static Label Text(string text, double size = 14, string color = "#F2F6FF", bool bold = false) =>
        new() { Text = text, FontSize = size, TextColor = AppAppearance.IsSuperLite ? AppAppearance.Text : C(color),
                FontFamily = bold ? "OpenSansSemibold" : "OpenSansRegular" };

    public static Brush Gradient(string top, string bottom, bool? flatColors = null)
    {
        // An explicit flatColors overrides the global ReduceEffects setting.
        if (!(flatColors ?? AppAppearance.ReduceEffects))
            return new LinearGradientBrush(new GradientStopCollection {
            new(C(top), 0), new(C(bottom), 1) }, new Point(0, 0), new Point(0, 1));
        // With reduced effects the same colour family remains, but flat.
        return new SolidColorBrush(C(top));
    }

    internal static bool IsInputField(View content) =>
        content is InputView or Picker or DatePicker or TimePicker;

    // Inputs get no nested rounded shell around the control.
    public static Border Panel(View content, double padding = 18, string background = "#102238") =>
        new()
        {
            Content = content,
            // Input slots carry their own outline. A second translucent
            // rounded layer behind them produced a "white halo".
            BackgroundColor = IsInputField(content) ? Colors.Transparent : C(background),
            Stroke = C("#294158"),
            StrokeThickness = IsInputField(content) ? 0 : 1,
            Padding = IsInputField(content) ? 0 : padding,
            StrokeShape = new RoundRectangle { CornerRadius = IsInputField(content) ? 0 : 12 }
        };

    // All ordinary actions are real buttons with a background and edge,
    // painted according to their tone.
    public static Button Button(string text, string tone = "blue", double size = 15)
    {
        // A fresh empty Style keeps the button from picking up any implicit Button style.
        var b = new Button { Style = new Style(typeof(Button)), Text = text, FontSize = size, FontFamily = "OpenSansSemibold", TextColor = Colors.White,
            BorderWidth = 1, CornerRadius = 8, MinimumHeightRequest = 54, Padding = new Thickness(20, 12),
            Shadow = null };
        PaintButton(b, tone); AppAppearance.Preserve(b);
        // The action's own text stays reachable for assistive technology.
        SemanticProperties.SetDescription(b, text);
        return b;
    }

    public static void PaintButton(Button button, string tone)
    {
        // Native controls return before any custom paint, so the tone is not applied.
        if (AppAppearance.NativeControls)
        {
            // Native controls keep the Windows button behaviour.
#if WINDOWS
            WindowsNativeButtons.Configure(button, false, false);
#endif
            return;
        }
        var finish = PosButtonFinish.Current(tone);
        button.Background = finish.Background; button.BackgroundColor = Colors.Transparent;
        button.SetValue(RaisedButtonProperty, finish.Raised);
        button.Shadow = finish.Raised ? new() { Brush = Colors.Black, Opacity = .22f, Radius = 2,
            Offset = new Point(0, 3) } : null;
        var pressedShadow = finish.Raised ? new Shadow { Brush = Colors.Black, Opacity = .14f, Radius = 1,
            Offset = new Point(0, 1) } : null;
        button.TextColor = finish.Foreground; button.BorderColor = finish.Edge; button.BorderWidth = 1;
        // With flat colours the pressed state recolours the face and shifts
        // it down slightly.
        var state = new VisualStateGroup { Name = "CommonStates" };
        // Read once per paint; changing FlatColors later needs PaintButton to run again.
        bool flat = AppAppearance.FlatColors;
        var pressedFace = flat ? finish.PressedBackground() : finish.Background;
        // Every state sets opacity to 1, so Disabled does not fade the button.
        foreach (var name in new[] { "Normal", "PointerOver", "Pressed", "Disabled" })
        {
            var visual = new VisualState { Name = name };
            visual.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 1d });
            // Uses button.Shadow as already assigned above, so the unpressed states keep the
            // raised shadow.
            if (finish.Raised) visual.Setters.Add(new Setter { Property = VisualElement.ShadowProperty, Value = name == "Pressed" ? pressedShadow : button.Shadow });
            if (flat)
            {
                // A pressed button shifts down 2 units.
                visual.Setters.Add(new Setter { Property = VisualElement.TranslationYProperty, Value = name == "Pressed" ? 2d : 0d });
                visual.Setters.Add(new Setter { Property = VisualElement.BackgroundProperty, Value = name == "Pressed" ? pressedFace : finish.Background });
            }
            state.States.Add(visual);
        }
        VisualStateManager.SetVisualStateGroups(button, new VisualStateGroupList { state });
    }

    public static Entry Input(string hint, string text = "", bool password = false) =>
        new() { Placeholder = hint, Text = text, IsPassword = password, FontSize = 14,
                TextColor = Colors.White, PlaceholderColor = C("#8298B2"), BackgroundColor = Colors.Transparent,
                MinimumHeightRequest = 45 };

    internal sealed class GalaxySymbol : IDrawable
    {
        public void Draw(ICanvas canvas, RectF rect)
        {
            // Five spiral arms of discrete stars, shrinking outwards.
            canvas.Antialias = true;
            // Drawing uses a 100-unit square scaled to the smaller side, so a 58x58 view gives u =
            // 0.58.
            float u = Math.Min(rect.Width, rect.Height) / 100f;
            for (int arm = 0; arm < 5; arm++)
                for (int step = 0; step < 11; step++)
                {
                    // Arms are 72 degrees apart, and each step turns another 0.18 rad to form the
                    // spiral.
                    double angle = arm * Math.PI * 2 / 5 + step * .18;
                    double distance = 10 + step * 3.5;
                    // The first two arms are red and the other three are blue.
                    canvas.FillColor = C(arm < 2 ? "#FF392C" : "#00B8FF");
                    // The radius falls from 4 to 1.7 units across steps 0 to 10, so the outer
                    // stars stay positive in size.
                    canvas.FillCircle(rect.Center.X + (float)(Math.Cos(angle) * distance) * u,
                        rect.Center.Y + (float)(Math.Sin(angle) * distance) * u, (4f - step * .23f) * u);
                }
        }
    }
}
