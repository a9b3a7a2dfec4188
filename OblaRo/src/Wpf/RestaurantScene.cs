/*
 * Builds the restaurant point-of-sale shell and the small styling helpers it uses. RestaurantScene
 * stacks a navigation bar, a body and a footer, and its navigation commands raise events. The body
 * holds the cart rail on the left and a workspace on the right, whose content Show swaps. Show and
 * ShowFull set the _fullWidth flag, which the SizeChanged handler reads so that resizing keeps the
 * cart column closed while a panel fills the width. RestaurantReprintStyle gives a context menu a
 * shared parsed XAML style and builds stroke-only icons that recolour with an ancestor's
 * Foreground. RestaurantNavigationIcon puts an image in front of a button's caption.
 */
using Path = System.Windows.Shapes.Path;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Shapes;

namespace OblaRo.Wpf;

internal static class RestaurantReprintStyle
{
    /// <summary>
    /// Parsed once when the class is first used and shared by every menu passed to Apply.
    /// </summary>
    private static readonly Style MenuStyle = CreateMenuStyle();
    internal static void Apply(ContextMenu menu)
    {
        menu.Style = MenuStyle;
        // Raises MinWidth to 220 but keeps a larger value the menu already has.
        menu.MinWidth = Math.Max(menu.MinWidth, 220);
        menu.FontFamily = new FontFamily("Segoe UI");
        menu.SnapsToDevicePixels = true;
        menu.UseLayoutRounding = true;
    }
    internal static void SetButtonContent(Button button)
    {
        // Not hit-testable, so clicks on the label or arrow reach the button underneath.
        Grid content = new()
        {
            IsHitTestVisible = false
        };
        content.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        content.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        TextBlock label = new()
        {
            Text = "Re-Print\nOrder",
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 7, 0)
        };
        // Binding to the nearest Button's Foreground makes the label follow whatever colour the
        // button gets, so it needs no colour of its own.
        label.SetBinding(TextBlock.ForegroundProperty, ForegroundOf(typeof(Button)));
        content.Children.Add(label);
        // A downward chevron drawn as an 11×6 stroke, placed in the Auto column to the right of
        // the star-sized label column.
        Path indicator = Icon("M 1,1 L 6,6 L 11,1", typeof(Button), 11, 6);
        indicator.Margin = new Thickness(0, 0, 1, 0);
        Grid.SetColumn(indicator, 1);
        content.Children.Add(indicator);
        // Stretching the content lets the star column take the spare width, which pushes the
        // chevron to the button's right edge.
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.Content = content;
        // The visible text has a line break, so a one-line name is given to screen readers.
        AutomationProperties.SetName(button, "Re-print order");
    }
    /// <summary>
    /// Its stroke follows the enclosing MenuItem's Foreground, so the template's highlight and
    /// disabled triggers also recolour the icon.
    /// </summary>
    internal static FrameworkElement PrintIcon() => Icon("M 5,8 L 5,2 L 19,2 L 19,8 M 5,17 L 2,17 L 2,8 L 22,8 L 22,17 L 19,17 M 5,14 L 19,14 L 19,22 L 5,22 Z M 18,11 L 19,11",
        typeof(MenuItem), 19, 19);
    /// <summary>
    /// AncestorLevel 1 picks the nearest ancestor of the given type, so the binding resolves only
    /// once the element sits inside such a control.
    /// </summary>
    private static Binding ForegroundOf(Type owner) => new("Foreground")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, owner, 1)
    };
    /// <summary>
    /// Stretch.Uniform scales the geometry into the width×height box without distorting it; with no
    /// Fill set, only the rounded stroke is painted.
    /// </summary>
    private static Path Icon(string geometry, Type owner, double width, double height)
    {
        Path icon = new()
        {
            Data = Geometry.Parse(geometry),
            Width = width,
            Height = height,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            IsHitTestVisible = false,
            Focusable = false
        };
        icon.SetBinding(Shape.StrokeProperty, ForegroundOf(owner));
        return icon;
    }
    private static Style CreateMenuStyle()
    {
        // Brushes come from DynamicResource keys (Column, Ink, Edge, Selection, SelectionInk,
        // Muted), so they resolve from the resources around the menu at runtime. Items turn
        // Selection/SelectionInk when highlighted and Muted when disabled. The list scrolls past
        // 420 pixels, and arrow keys wrap around.
        const string xml = "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\n       xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ContextMenu\">\n  <Setter Property=\"Background\" Value=\"{DynamicResource Column}\"/>\n  <Setter Property=\"Foreground\" Value=\"{DynamicResource Ink}\"/>\n  <Setter Property=\"BorderBrush\" Value=\"{DynamicResource Edge}\"/>\n  <Setter Property=\"BorderThickness\" Value=\"1\"/>\n  <Setter Property=\"Padding\" Value=\"5\"/>\n  <Setter Property=\"ItemContainerStyle\"><Setter.Value>\n    <Style TargetType=\"MenuItem\">\n      <Setter Property=\"Foreground\" Value=\"{DynamicResource Ink}\"/>\n      <Setter Property=\"Background\" Value=\"Transparent\"/>\n      <Setter Property=\"FontSize\" Value=\"13\"/>\n      <Setter Property=\"MinHeight\" Value=\"42\"/>\n      <Setter Property=\"Padding\" Value=\"10,8\"/>\n      <Setter Property=\"HorizontalContentAlignment\" Value=\"Stretch\"/>\n      <Setter Property=\"Template\"><Setter.Value>\n        <ControlTemplate TargetType=\"MenuItem\">\n          <Border x:Name=\"ItemSurface\" Background=\"{TemplateBinding Background}\"\n                  Padding=\"{TemplateBinding Padding}\" CornerRadius=\"4\">\n            <Grid>\n              <Grid.ColumnDefinitions><ColumnDefinition Width=\"22\"/><ColumnDefinition Width=\"*\"/></Grid.ColumnDefinitions>\n              <ContentPresenter ContentSource=\"Icon\" VerticalAlignment=\"Center\" HorizontalAlignment=\"Center\"/>\n              <ContentPresenter Grid.Column=\"1\" ContentSource=\"Header\" RecognizesAccessKey=\"True\"\n                  Margin=\"10,0,0,0\" VerticalAlignment=\"Center\" TextElement.Foreground=\"{TemplateBinding Foreground}\"/>\n            </Grid>\n          </Border>\n          <ControlTemplate.Triggers>\n            <Trigger Property=\"IsHighlighted\" Value=\"True\">\n              <Setter Property=\"Background\" Value=\"{DynamicResource Selection}\"/>\n              <Setter Property=\"Foreground\" Value=\"{DynamicResource SelectionInk}\"/>\n            </Trigger>\n            <Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Foreground\" Value=\"{DynamicResource Muted}\"/></Trigger>\n          </ControlTemplate.Triggers>\n        </ControlTemplate>\n      </Setter.Value></Setter>\n    </Style>\n  </Setter.Value></Setter>\n  <Setter Property=\"Template\"><Setter.Value>\n    <ControlTemplate TargetType=\"ContextMenu\">\n      <Border x:Name=\"MenuSurface\" Background=\"{TemplateBinding Background}\"\n          BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"{TemplateBinding BorderThickness}\"\n          Padding=\"{TemplateBinding Padding}\" CornerRadius=\"6\">\n        <ScrollViewer CanContentScroll=\"True\" VerticalScrollBarVisibility=\"Auto\"\n            HorizontalScrollBarVisibility=\"Disabled\" MaxHeight=\"420\">\n          <ItemsPresenter KeyboardNavigation.DirectionalNavigation=\"Cycle\"/>\n        </ScrollViewer>\n      </Border>\n    </ControlTemplate>\n  </Setter.Value></Setter>\n</Style>";
        Style style = (Style)System.Windows.Markup.XamlReader.Parse(xml);
        // Sealing makes the style read-only so it can be shared. A parse failure here would
        // surface as a type-initialisation error the first time the class is used.
        style.Seal();
        return style;
    }
}

/// <summary>
/// The root control: a 48-pixel navigation row, a body row and a 28-pixel footer row. Hosts the
/// cart and one workspace panel at a time.
/// </summary>
internal sealed class RestaurantScene : UserControl
{
    /// <summary>
    /// Public so callers can drive the cart directly; it sits in body column 0.
    /// </summary>
    public RestaurantCartPanel Cart { get; } = new();
    private readonly Grid _navigation;
    private readonly Grid _body;
    private readonly Grid _root;
    private readonly ContentControl _workspace = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch
    };
    private readonly Button _quick;
    private readonly Button _tables;
    private readonly TextBlock _cashier = Ui.Text("", 13, false);
    private readonly TextBlock _status = Ui.Text("", 11, false);
    private readonly TextBlock _station = Ui.Text("", 11, false);
    private readonly TextBlock _clock = Ui.Text("", 11, false);
    private readonly TextBlock _version = Ui.Text("", 11, false);
    /// <summary>
    /// True while the workspace fills the body, so the resize handler keeps column 0 at zero.
    /// </summary>
    private bool _fullWidth;
    /// <summary>
    /// Each navigation event carries no data and is raised only by its button's click.
    /// </summary>
    public event Action? TablesRequested;
    public event Action? QuickSaleRequested;
    public event Action? OptionsRequested;
    public event Action? LogoutRequested;

    public RestaurantScene()
    {
        RestaurantPalette.Apply(this);
        Tag = "FixedScale";
        FontFamily = new FontFamily("Segoe UI");
        _root = Ui.Grid("48,*,28", "*");
        _root.Background = RestaurantPalette.Background;
        _root.ClipToBounds = true;
        // Five columns: Dining room, Quick Sale, a star column for the right-aligned cashier name,
        // then Options and Log out.
        _navigation = Ui.Grid("*", "Auto,Auto,*,Auto,Auto", 8);
        _navigation.Margin = new Thickness(12, 0, 12, 0);
        _tables = Command("Dining room", () => TablesRequested?.Invoke(), "a_la_carte");
        Ui.Put(_navigation, _tables, 0, 0);
        _quick = Command("Quick Sale", () => QuickSaleRequested?.Invoke(), "basket");
        Ui.Put(_navigation, _quick, 0, 1);
        // Quick Sale starts with a slate fill, unlike the other commands, which start transparent;
        // SetSelected restores this same look when it is not selected.
        _quick.Background = RestaurantPalette.ButtonFill("slate");
        _quick.BorderBrush = RestaurantPalette.Edge;
        _cashier.VerticalAlignment = VerticalAlignment.Center;
        _cashier.HorizontalAlignment = HorizontalAlignment.Right;
        _cashier.Foreground = RestaurantPalette.Muted;
        Ui.Put(_navigation, _cashier, 0, 2);
        Ui.Put(_navigation, Command("Options", () => OptionsRequested?.Invoke(), "tool"), 0, 3);
        Ui.Put(_navigation, Command("Log out", () => LogoutRequested?.Invoke(), "power"), 0, 4);
        _navigation.Background = RestaurantPalette.Background;
        Ui.Put(_root, new Border { Background = RestaurantPalette.Background, Child = _navigation }, 0, 0);
        _body = Ui.Grid("*", "306,*");
        Ui.Put(_body, Cart, 0, 0);
        Ui.Put(_body, _workspace, 0, 1);
        Ui.Put(_root, _body, 1, 0);
        PosGrid footer = Ui.Grid("*", "Auto,*,Auto,Auto", 14);
        footer.Margin = new Thickness(10, 0, 10, 0);
        Ui.Put(footer, _station, 0, 0);
        Ui.Put(footer, _status, 0, 1);
        Ui.Put(footer, _clock, 0, 2);
        Ui.Put(footer, _version, 0, 3);
        // Footer and cashier labels stay on one line and end in an ellipsis when too long for
        // their fixed-height rows.
        foreach (TextBlock label in new[] { _cashier, _status, _station, _clock, _version })
        {
            label.FontFamily = FontFamily;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.TextWrapping = TextWrapping.NoWrap;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        Ui.Put(_root, new Border
        {
            Child = footer,
            Background = RestaurantPalette.Panel,
            BorderBrush = RestaurantPalette.Edge,
            BorderThickness = new Thickness(0, 1, 0, 0)
        }, 2, 0);
        Content = _root;
        SizeChanged += (_, _) =>
        {
            // Cart width is the window width less 240, capped at 306 and never negative. At 1000
            // it is 306, at 400 it is 160, and at 200 it is 0.
            double rail = Math.Min(306, Math.Max(0, ActualWidth - 240));
            _body.ColumnDefinitions[0].Width = new GridLength(_fullWidth ? 0 : rail);
            // The cart keeps its computed width even while hidden, so it is sized when Show
            // reveals it again.
            Cart.Width = rail;
        };
    }

    public void Show(FrameworkElement panel)
    {
        // The floor plan gets the full width unless the cart has an active transfer guest, in
        // which case the cart stays visible beside it.
        _fullWidth = panel is RestaurantFloorPanel && !Cart.ActiveTransferGuest.HasValue;
        Cart.Visibility = _fullWidth ? Visibility.Collapsed : Visibility.Visible;
        _navigation.Visibility = Visibility.Visible;
        // Restores the navigation row and cart column that ShowFull may have set to zero.
        _root.RowDefinitions[0].Height = new GridLength(48);
        _body.ColumnDefinitions[0].Width = new GridLength(_fullWidth ? 0 : Math.Min(306, Math.Max(0, ActualWidth - 240)));
        // Dining room stays highlighted across the floor, checks and setup panels.
        SetSelected(_tables, panel is RestaurantFloorPanel or RestaurantChecksPanel or RestaurantSetupPanel);
        // Quick Sale is highlighted only for the catalog while the cart is in quick-sale mode;
        // filled keeps its slate look otherwise.
        SetSelected(_quick, panel is RestaurantCatalogPanel && Cart.IsQuickSale, filled: true);
        // Reassigning the same panel is skipped, so the current content is not re-parented.
        if (!ReferenceEquals(_workspace.Content, panel))
        {
            _workspace.Content = panel;
            panel.Visibility = Visibility.Visible;
        }
    }
    /// <summary>
    /// Runs Show for selection and content first, then overrides the layout so the panel covers the
    /// whole control without the navigation bar or cart.
    /// </summary>
    public void ShowFull(FrameworkElement panel)
    {
        Show(panel);
        _fullWidth = true;
        Cart.Visibility = Visibility.Collapsed;
        // Hidden rather than collapsed, but the row height set to 0 removes its space anyway.
        _navigation.Visibility = Visibility.Hidden;
        _root.RowDefinitions[0].Height = new GridLength(0);
        _body.ColumnDefinitions[0].Width = new GridLength(0);
    }
    public void Clear()
    {
        // Only removes the panel; layout, visibility and selection keep what the last Show or
        // ShowFull set.
        _workspace.Content = null;
    }
    public void SetIdentity(string cashier)
    {
        _cashier.Text = cashier;
    }
    public void SetStatus(string status)
    {
        _status.Text = status;
        // The colour is reset to Muted on every call.
        _status.Foreground = RestaurantPalette.Muted;
    }
    public void SetFooter(string station, string clock, string version)
    {
        _station.Text = station;
        _clock.Text = clock;
        _version.Text = version;
    }
    public void SetInteraction(bool busy, bool paymentOpen, bool canQuickSale, bool tableSelected = false)
    {
        // Disabling the whole bar also disables Quick Sale, because IsEnabled passes down to
        // children, whatever canQuickSale says.
        _navigation.IsEnabled = !busy && !paymentOpen;
        Cart.SetBusy(busy || paymentOpen);
        _quick.IsEnabled = canQuickSale;
        // Collapsed in an Auto column, so the column shrinks to nothing when a table is selected.
        _quick.Visibility = tableSelected ? Visibility.Collapsed : Visibility.Visible;
    }
    private static void SetSelected(Button button, bool selected, bool filled = false)
    {
        // Three looks: selected gives the Selection fill with an Accent border,
        // filled-but-unselected gives slate with an Edge border, and anything else is transparent.
        button.Background = selected
            ? RestaurantPalette.Selection
            : filled ? RestaurantPalette.ButtonFill("slate") : Brushes.Transparent;
        button.BorderBrush = selected ? RestaurantPalette.Accent : filled ? RestaurantPalette.Edge : Brushes.Transparent;
        // Tells assistive technology which command is current; an empty string clears it.
        AutomationProperties.SetItemStatus(button, selected ? "Selected" : "");
    }
    private static Button Command(string caption, Action action, string icon)
    {
        Button button = Ui.Button(caption, action, "slate", null, 14);
        button.Margin = new Thickness(0, 4, 0, 4);
        button.Padding = new Thickness(14, 7, 14, 7);
        button.Background = Ui.Brush("#00000000");
        button.BorderBrush = Ui.Brush("#00000000");
        button.MinHeight = 40;
        button.FontFamily = new FontFamily("Segoe UI");
        // Font tweaks apply only when Ui.Button produced panel content; otherwise the caption
        // keeps its defaults.
        if (button.Content is Panel content)
            foreach (TextBlock text in content.Children.OfType<TextBlock>())
            {
                text.FontFamily = button.FontFamily;
                text.FontWeight = System.Windows.FontWeights.Medium;
                text.TextWrapping = TextWrapping.NoWrap;
            }
        RestaurantNavigationIcon.Apply(button, icon);
        Ui.SetCornerRadius(button, new CornerRadius(5));
        return button;
    }
}

/// <summary>
/// Adds a leading 20×20 icon to buttons whose content is a StackPanel.
/// </summary>
internal static class RestaurantNavigationIcon
{
    internal static void Apply(Button button, string name)
    {
        // Other content layouts are left untouched.
        if (button.Content is not StackPanel content) return;
        // Two names are drawn here from path data; any other name, including those RestaurantScene
        // passes, is looked up through Ui.ReadIcon in the theme's text colour.
        ImageSource? icon = name switch
        {
            "floor-plan" => Drawing("M3,3 L10,3 L10,10 L3,10 Z M14,3 L21,3 L21,10 L14,10 Z M3,14 L10,14 L10,21 L3,21 Z M14,14 L21,14 L21,21 L14,21 Z"),
            "table-list" => Drawing("M3,5 L5,5 M9,5 L21,5 M3,12 L5,12 M9,12 L21,12 M3,19 L5,19 M9,19 L21,19"),
            _ => Ui.ReadIcon(name, RestaurantPalette.Theme.Text)
        };
        // An unknown icon leaves the button as it was, caption only.
        if (icon is null) return;
        // Inserted at index 0 so the icon comes before the caption.
        content.Children.Insert(0, new Image { Source = icon, Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Center });
        Ui.HorizontalButton(button, 20);
    }
    private static DrawingImage Drawing(string path)
    {
        // Stroke-only drawing with a 1.8-wide Ink pen; freezing makes the image read-only so it
        // can be shared.
        DrawingImage image = new(new GeometryDrawing(null, new Pen(RestaurantPalette.Ink, 1.8), Geometry.Parse(path)));
        image.Freeze();
        return image;
    }
}
