using System.Windows;
using System.Windows.Controls;
using OblaRo.App;
using OblaRo.Core;

namespace OblaRo.Wpf;

/// <summary>
/// The item name cell of the cart grid: the line's description (with the ×quantity of extra
/// modifiers), indented by modifier depth, and under it the regular-price detail when one is bound.
/// </summary>
internal sealed class CartDescriptionCell : ContentControl
{
    /// <summary>
    /// Every property here shares Changed, so any binding update redraws the whole cell, and
    /// Refresh reads all values fresh; the order in which bindings arrive does not matter.
    /// </summary>
    public static readonly DependencyProperty LineProperty = DependencyProperty.Register(nameof(Line),
        typeof(DetailLine), typeof(CartDescriptionCell), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty ProjectionProperty = DependencyProperty.Register(nameof(Projection),
        typeof(SaleSnapshot), typeof(CartDescriptionCell), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty RegularLineProperty = DependencyProperty.Register(nameof(RegularLine),
        typeof(DetailLine), typeof(CartDescriptionCell), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty TreeProperty = DependencyProperty.Register(nameof(Tree),
        typeof(object), typeof(CartDescriptionCell), new PropertyMetadata(null, Changed));
    /// <summary>
    /// This is attached and inherited, so a value set on a grid ancestor reaches every cell below
    /// it. Changing it redraws the cell; the default is 12 units of indent per modifier depth.
    /// </summary>
    public static readonly DependencyProperty ModifierIndentProperty = DependencyProperty.RegisterAttached("ModifierIndent",
        typeof(double), typeof(CartDescriptionCell),
        new FrameworkPropertyMetadata(12d, FrameworkPropertyMetadataOptions.Inherits, Changed));
    /// <summary>
    /// It bubbles, so a containing grid can re-measure when the regular-price line's width changes.
    /// </summary>
    public static readonly RoutedEvent DetailWidthChangedEvent = EventManager.RegisterRoutedEvent("DetailWidthChanged",
        RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CartDescriptionCell));

    private readonly TextBlock _description = new() { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _detail = new() { FontSize = 11, Opacity = 0.75, TextTrimming = TextTrimming.CharacterEllipsis, Visibility = Visibility.Collapsed };

    public CartDescriptionCell()
    {
        Focusable = false;
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(_description);
        stack.Children.Add(_detail);
        Content = stack;
        _detail.SizeChanged += (_, e) =>
        {
            // Only width changes raise the event; a change in height alone does not.
            if (e.WidthChanged) RaiseEvent(new RoutedEventArgs(DetailWidthChangedEvent, this));
        };
    }

    public DetailLine? Line { get => (DetailLine?)GetValue(LineProperty); set => SetValue(LineProperty, value); }
    public SaleSnapshot? Projection { get => (SaleSnapshot?)GetValue(ProjectionProperty); set => SetValue(ProjectionProperty, value); }
    public DetailLine? RegularLine { get => (DetailLine?)GetValue(RegularLineProperty); set => SetValue(RegularLineProperty, value); }
    public object? Tree { get => GetValue(TreeProperty); set => SetValue(TreeProperty, value); }
    public static double GetModifierIndent(DependencyObject target) => (double)target.GetValue(ModifierIndentProperty);
    public static void SetModifierIndent(DependencyObject target, double value) => target.SetValue(ModifierIndentProperty, value);

    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs _)
    {
        if (target is CartDescriptionCell cell) cell.Refresh();
    }

    private void Refresh()
    {
        // Without a line the cell is blank and the detail is hidden, whatever Tree, Projection or
        // RegularLine hold.
        if (Line is not { } line)
        {
            _description.Text = "";
            _detail.Visibility = Visibility.Collapsed;
            return;
        }

        // A Tree value of any other type, including null, falls back to Plain.
        var tree = Tree as CartModifierTreeInfo ?? CartModifierTreeInfo.Plain;
        _description.Text = ModifierQuantityText.Description(line, Projection);
        _description.FontWeight = tree.Parent ? FontWeights.SemiBold : FontWeights.Normal;
        // Only modifier lines are indented, by depth times the indent. For example, depth 2 with
        // the default 12 gives a left margin of 24; other lines get 0 whatever their depth.
        _description.Margin = new Thickness(tree.Modifier ? tree.Depth * GetModifierIndent(this) : 0, 0, 0, 0);
        // The regular-price detail shows only when the regular line's amount differs from the
        // amount on the line itself.
        if (RegularLine is { } regular && regular.Priceext != line.Priceext)
        {
            _detail.Text = "Regular " + Ui.Money(regular.Priceext);
            // The detail copies the description's margin, so the regular price lines up under an
            // indented name.
            _detail.Margin = _description.Margin;
            _detail.Visibility = Visibility.Visible;
        }
        else
        {
            _detail.Text = "";
            _detail.Visibility = Visibility.Collapsed;
        }
    }
}
