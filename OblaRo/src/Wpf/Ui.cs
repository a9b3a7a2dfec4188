/*
 * Builds and themes the point-of-sale WPF controls in code, keeping the current theme in static
 * fields and publishing its colors as application resources. Text, Card and Button tie their
 * colors to resource keys such as "Panel" or "Button.green.Fill", so a later ApplyAppearance
 * repaints controls already on screen. ApplyAppearance must run before any button with an icon is
 * built, because icon colors come from Appearance. The DesignFontSize attached property records
 * each control's base size, so ApplyMainScale can rescale a whole visual tree by one factor.
 */
using FirebirdSql.Data.FirebirdClient;
using OblaRo.App;
using OblaRo.Core;
using OblaRo.Storage;
using Microsoft.Win32;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using OblaRo.Remote;
using System.Net.Sockets;

namespace OblaRo.Wpf;

internal static class Ui
{
    internal static readonly FontFamily OriginalFont = new(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Open Sans");
    /// <summary>
    /// Defaults to NaN, and ApplyMainScale resizes only elements whose value is finite, so elements
    /// not built by Text or Button keep their own size.
    /// </summary>
    internal static readonly DependencyProperty DesignFontSizeProperty = DependencyProperty.RegisterAttached("DesignFontSize", typeof(double), typeof(Ui), new PropertyMetadata(double.NaN));
    /// <summary>
    /// Elements without their own value get a radius of 8.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(Ui), new PropertyMetadata(new CornerRadius(8)));
    /// <summary>
    /// While true on a button, InvokeButton ignores its clicks.
    /// </summary>
    public static readonly DependencyProperty WorkingProperty = DependencyProperty.RegisterAttached("Working", typeof(bool), typeof(Ui), new PropertyMetadata(false));
    /// <summary>
    /// Button ties this to the per-tone "Raised" resource that ApplyAppearance computes.
    /// </summary>
    public static readonly DependencyProperty RaisedProperty = DependencyProperty.RegisterAttached("Raised", typeof(bool), typeof(Ui), new PropertyMetadata(false));
    public static CornerRadius GetCornerRadius(DependencyObject value) => (CornerRadius)value.GetValue(CornerRadiusProperty);
    public static void SetCornerRadius(DependencyObject value, CornerRadius radius) => value.SetValue(CornerRadiusProperty, radius);
    public static bool GetWorking(DependencyObject value) => (bool)value.GetValue(WorkingProperty);
    public static void SetWorking(DependencyObject value, bool working) => value.SetValue(WorkingProperty, working);
    public static bool GetRaised(DependencyObject value) => (bool)value.GetValue(RaisedProperty);
    public static void SetRaised(DependencyObject value, bool raised) => value.SetValue(RaisedProperty, raised);
    /// <summary>
    /// Set only while a button's action runs through InvokeButton, and null otherwise.
    /// </summary>
    internal static Button? InvokingButton { get; private set; }

    /// <summary>
    /// Any of these flags turns off gradients, so Gradient returns a solid brush; it is also passed
    /// to the button finish.
    /// </summary>
    internal static bool ReduceEffects => _flatColors || Appearance.NativeControls || Appearance.Kiosk || Appearance.Restaurant || Appearance.SuperLite;
    /// <summary>
    /// Motion also needs the Windows client-area animation setting to be on.
    /// </summary>
    internal static bool MotionEnabled => !ReduceEffects && SystemParameters.ClientAreaAnimation;
    internal static void InvokeButton(Button button, Action action)
    {
        if (!button.IsEnabled || GetWorking(button)) return;
        // The outer value is saved so a nested invocation restores it on exit, even when the
        // action throws.
        var previous = InvokingButton;
        InvokingButton = button;
        try { action(); }
        finally { InvokingButton = previous; }
    }

    public static Brush Brush(string color)
    {
        // The cast assumes a solid color such as "#176C9E"; freezing makes the brush immutable so
        // it can be shared.
        var value = (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;
        value.Freeze();
        return value;
    }

    /// <summary>
    /// Null until ApplyAppearance runs.
    /// </summary>
    internal static PosAppearance? Appearance = null;
    private static string _buttonStyle = "original";
    private static bool _flatColors;
    private static bool _loginButtons;
    /// <summary>
    /// Maps each icon resource key to its icon name and tone, so ApplyAppearance can render it
    /// again.
    /// </summary>
    private static readonly Dictionary<string, (string Icon, string Tone)> _buttonIcons = [];
    /// <summary>
    /// The only tones Button accepts; any other tone falls back to slate.
    /// </summary>
    private static readonly string[] Tones = ["slate", "green", "red", "purple", "blue", "gold", "yellow", "orange", "silver", "black"];
    public static void ApplyAppearance(string id, bool flatColors = false, string? buttonStyle = null, bool loginButtons = false)
    {
        _flatColors = flatColors;
        _buttonStyle = OriginalButtonStyle.Normalize(buttonStyle);
        _loginButtons = loginButtons;
        Appearance = id == "restaurant" ? PosAppearance.RestaurantTheme : PosAppearance.ById(id);
        var appearance = Appearance;
        // A light panel takes the darker accent so thin accent ink stays readable.
        var bottom = (Color)ColorConverter.ConvertFromString(appearance.PanelBottom);
        // Relative luminance with Rec. 709 weights, scaled to 0–1; low is true when the panel is
        // light. A white panel gives 1.0, so the darker accent #176C9E is chosen.
        var low = (bottom.R * 0.2126 + bottom.G * 0.7152 + bottom.B * 0.0722) / 255d > .5;
        // Precedence is restaurant, then kiosk, then SuperLite (white or black by contrast), then
        // the luminance test.
        var accent = appearance.Restaurant ? "#8EAFF6" : appearance.Kiosk ? "#007DA6" : appearance.SuperLite ? appearance.ContrastLite ? "#FFFFFF" : "#000000" : low ? "#176C9E" : "#75CEF2";
        // Replacing each resource repaints every control that refers to the key through
        // SetResourceReference.
        foreach (var item in new (string Key, string Value)[]
        {
            ("Background", appearance.Background), ("Panel", appearance.PanelBottom), ("PanelTop", appearance.PanelTop), ("Ink", appearance.Text),
            ("Muted", appearance.Muted), ("Key", appearance.Keys.Middle), ("Edge", appearance.Border), ("Accent", accent),
            ("Column", appearance.ColumnBottom), ("ColumnInk", appearance.ColumnText),
            ("RowEven", appearance.RowEven), ("RowOdd", appearance.RowOdd), ("Selection", appearance.Selection), ("SelectionInk", appearance.SelectionText)})
            Application.Current.Resources[item.Key] = Brush(item.Value);
        // Header gradient; it is a solid color when effects are reduced.
        Application.Current.Resources["Chrome"] = Gradient(appearance.HeaderTop, appearance.HeaderBottom);
        // SuperLite hides decorative icons; button images tie their visibility to this key.
        Application.Current.Resources["DecorativeIconVisibility"] = appearance.SuperLite
            ? Visibility.Collapsed : Visibility.Visible;
        // Four resources per tone, keyed "Button.{tone}.Raised/Fill/Text/Edge", which Button
        // refers to.
        foreach (var tone in Tones)
        {
            var colors = ButtonColors(tone);
            Application.Current.Resources["Button." + tone + ".Raised"] = OriginalButtonFinish.IsRaised(colors, appearance, _buttonStyle, ReduceEffects);
            Application.Current.Resources["Button." + tone + ".Fill"] = OriginalButtonFinish.Fill(colors, appearance, _buttonStyle, ReduceEffects);
            Application.Current.Resources["Button." + tone + ".Text"] = Brush(colors.Foreground);
            Application.Current.Resources["Button." + tone + ".Edge"] = Brush(colors.Edge);
        }
        // A bitmap's ink is fixed when it is resolved, so every registered icon
        // is read again in the new button colors.
        foreach (var (key, (icon, tone)) in _buttonIcons)
            Application.Current.Resources[key] = ReadIcon(icon, ButtonColors(tone).Foreground);
    }
    /// <summary>
    /// Needs ApplyAppearance to have run, since Appearance is dereferenced.
    /// </summary>
    private static PosButtonColors ButtonColors(string tone) => OriginalButtonFinish.Colors(Appearance!, tone, _loginButtons, _buttonStyle);

    /// <summary>
    /// Always two decimals with a period, whatever the locale; 3.5m gives "3.50".
    /// </summary>
    public static string Money(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);
    public static TextBlock Text(string value, double size = 14, bool bold = false, string resource = "Ink")
    {
        var text = new TextBlock
        {
            Text = value,
            FontFamily = OriginalFont,
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
        };
        // The design size lets ApplyMainScale scale from the base size, not from a size already
        // scaled.
        text.SetValue(DesignFontSizeProperty, size);
        // A resource reference rather than a fixed brush, so a theme change recolors the text.
        text.SetResourceReference(TextBlock.ForegroundProperty, resource);
        return text;
    }
    /// <summary>The bold-first form used by the hold/recall cards: aligned text in the given resource colour.</summary>
    public static TextBlock Text(string value, bool bold, double size, TextAlignment alignment = TextAlignment.Left, string resource = "Ink")
    {
        var text = Text(value, size, bold, resource);
        text.TextAlignment = alignment;
        return text;
    }
    public static PosGrid Grid(string rows, string columns, double gap = 0, double rowGap = -1)
        => new(rows, columns, gap, rowGap);
    public static void Put(Grid grid, UIElement control, int row = 0, int column = 0, int rowSpan = 1, int columnSpan = 1)
    {
        // A PosGrid keeps a spacing track between cells, so its indexes are doubled.
        var factor = grid is PosGrid ? 2 : 1;
        System.Windows.Controls.Grid.SetRow(control, row * factor); System.Windows.Controls.Grid.SetColumn(control, column * factor);
        System.Windows.Controls.Grid.SetRowSpan(control, (rowSpan - 1) * factor + 1); System.Windows.Controls.Grid.SetColumnSpan(control, (columnSpan - 1) * factor + 1);
        grid.Children.Add(control);
    }
    public static Border Card(UIElement child, double radius = 10)
    {
        var card = new Border
        {
            Child = child,
            CornerRadius = new CornerRadius(radius),
            BorderThickness = new Thickness(1),
        };
        card.SetResourceReference(Border.BackgroundProperty, "Panel");
        card.SetResourceReference(Border.BorderBrushProperty, "Edge");
        return card;
    }
    public static Button Button(string caption, Action action, string tone = "slate", string? icon = null, double size = 14)
    {
        var button = new Button
        {
            FontSize = size,
            FontFamily = OriginalFont,
            Margin = new Thickness(0),
        };
        button.SetValue(DesignFontSizeProperty, size);
        // Line breaks are replaced so the accessible name stays on one line.
        AutomationProperties.SetName(button, caption.Replace('\n', ' '));
        if (!Tones.Contains(tone)) tone = "slate";
        button.SetResourceReference(RaisedProperty, "Button." + tone + ".Raised");
        button.SetResourceReference(Control.BackgroundProperty, "Button." + tone + ".Fill");
        button.SetResourceReference(Control.ForegroundProperty, "Button." + tone + ".Text");
        button.SetResourceReference(Control.BorderBrushProperty, "Button." + tone + ".Edge");
        var layout = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        if (icon is not null)
        {
            var key = $"ButtonIcon.{icon}.{tone}";
            // Each icon and tone pair is rendered once and shared as a resource by every button
            // that uses it.
            if (!_buttonIcons.ContainsKey(key))
            {
                _buttonIcons[key] = (icon, tone);
                Application.Current.Resources[key] = ReadIcon(icon, ButtonColors(tone).Foreground);
            }
            var image = new Image { Width = 29, Height = 29, Margin = new Thickness(0, 0, 0, 5) };
            image.SetResourceReference(Image.SourceProperty, key);
            image.SetResourceReference(UIElement.VisibilityProperty, "DecorativeIconVisibility");
            layout.Children.Add(image);
        }
        var label = Text(caption, size, true);
        // The label follows the button's font size through the binding below, so ApplyMainScale
        // scales only the button; scaling the label would replace that binding.
        label.ClearValue(DesignFontSizeProperty);
        label.SetBinding(TextBlock.FontSizeProperty, new Binding("FontSize") { Source = button });
        label.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { Source = button });
        label.TextAlignment = TextAlignment.Center;
        layout.Children.Add(label);
        button.Content = layout;
        // Clicks go through InvokeButton, so a disabled or working button does nothing.
        button.Click += (_, _) => InvokeButton(button, action);
        return button;
    }
    /// <summary>
    /// Sets the caption size of a button built by Button, as its design size too, and the caption
    /// weight when one is given.
    /// </summary>
    internal static void TextButton(Button button, double size, FontWeight? weight = null)
    {
        button.FontSize = size;
        button.SetValue(DesignFontSizeProperty, size);
        // The weight reaches TextBlocks that are direct children of the content panel. This covers
        // both the StackPanel from Button and the Grid from HorizontalButton.
        if (weight is not { } captionWeight || button.Content is not Panel layout) return;
        foreach (var label in layout.Children.OfType<TextBlock>()) label.FontWeight = captionWeight;
    }
    /// <summary>
    /// Rearranges a Button's content into an icon on the left and the caption on the right. Content
    /// that is not a StackPanel is left alone, so a second call does nothing.
    /// </summary>
    internal static void HorizontalButton(Button button, double iconSize = 22)
    {
        if (button.Content is not StackPanel layout) return;
        var children = layout.Children.Cast<UIElement>().ToArray();
        // The children must leave the StackPanel before joining the Grid, since an element can
        // have only one parent.
        layout.Children.Clear();
        var content = new Grid { VerticalAlignment = VerticalAlignment.Center };
        // Auto lets measurement find the icon's true width at any font scale.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var child in children)
        {
            if (child is Image image)
            {
                // The icon stays in column 0 with a gap on its right.
                image.Width = image.Height = iconSize;
                image.Margin = new Thickness(0, 0, 8, 0);
            }
            else
            {
                System.Windows.Controls.Grid.SetColumn(child, 1);
                // The caption gets an ellipsis when it runs past the column width.
                if (child is TextBlock textBlock) textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            }
            content.Children.Add(child);
        }
        // Stretch lets the star column take all the width the icon leaves.
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.Content = content;
    }
    internal static Brush Gradient(string first, string last)
    {
        if (ReduceEffects) return Brush(first);
        // An angle of 90 runs the gradient from first at the top to last at the bottom.
        var gradient = new LinearGradientBrush(((SolidColorBrush)Brush(first)).Color, ((SolidColorBrush)Brush(last)).Color, 90);
        gradient.Freeze();
        return gradient;
    }
    internal static void ApplyMainScale(DependencyObject view,double factor)
    {
        // These panels, and any element tagged "FixedScale", are skipped together with their whole
        // subtree, because the method returns before recursing.
        if (view is PaymentPanel or SaleCompletePanel || (view is FrameworkElement tagged && tagged.Tag is string tag && tag=="FixedScale"))return;
        var designSize=(double)view.GetValue(DesignFontSizeProperty);
        // Sizes never fall below 10; a design size of 14 with factor 0.5 gives 7, which becomes
        // 10.
        if(double.IsFinite(designSize)){var size=Math.Max(10,designSize*factor);if(view is TextBlock text)text.FontSize=size;else if(view is Control control)control.FontSize=size;}
        if(view is PosGrid game&&(game.DesignColumnGap>0||game.DesignRowGap>0))
            game.SetSpacing(game.DesignColumnGap==0?0:Math.Max(6,game.DesignColumnGap*factor),game.DesignRowGap==0?0:Math.Max(6,game.DesignRowGap*factor));
        // Only the visual tree is walked, so content not yet in it keeps its current size.
        for(var index=0;index<VisualTreeHelper.GetChildrenCount(view);index++)ApplyMainScale(VisualTreeHelper.GetChild(view,index),factor);
    }
    public static ImageSource ReadIcon(string name, string ink) =>
        SourceArtwork.Read(Path.Combine(AppContext.BaseDirectory, "Assets", "Icons", "pos_" + name + ".svg"), ink);
    public static BitmapSource? Bitmap(string file, int width = 240)
    {
        // Only a local product-photo file is read.
        if (!LocalProductPhotoFile.IsLocal(file)) return null;
        using var stream = File.OpenRead(file);
        var image = new BitmapImage();
        // OnLoad reads the whole stream during EndInit, so the stream can be disposed when the
        // method returns. DecodePixelWidth decodes straight to the requested width, 240 by
        // default.
        image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = width; image.StreamSource = stream; image.EndInit(); image.Freeze();
        return image;
    }
}
