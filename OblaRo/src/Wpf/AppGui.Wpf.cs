/*
 * A WPF panel where the user picks a system theme, button style, display effect, modifier-child
 * text options and two on/off settings. The pending choice lives in one immutable selection
 * record: every click replaces it through a `with` copy and then rebuilds the sample controls. The
 * host calls Bind to load a selection and listens for ApplyRequested or CancelRequested. After a
 * submit it calls SetBusy or ReportError to unlock the panel again. Sample colors come from the
 * running Ui.Appearance, while style and effect choices come from the selection.
 */
namespace OblaRo.Wpf;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using OblaRo.App;

internal sealed class AppearancePanel : UserControl
{
    /// <summary>
    /// Two content columns with a 22 px gap. The second row is used only when the SizeChanged
    /// handler stacks the finish section under the theme section.
    /// </summary>
    private readonly Grid _columns = new();
    private readonly Grid _themes = new();
    private readonly Grid _styles = new();
    private readonly Grid _effects = new();
    private readonly StackPanel _themeSection = new();
    private readonly StackPanel _finishSection = new();
    private readonly StackPanel _modifierOptions = new();
    private readonly ContentControl _preview = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Maps each theme id to its frame, so RefreshChoices can move the highlight without rebuilding
    /// the theme buttons.
    /// </summary>
    private readonly Dictionary<string, Border> _themeFrames = new();
    private readonly CheckBox _shortcuts = Check("Show left sale shortcuts");
    private readonly CheckBox _dim = Check("Dim background behind dialogs");
    private readonly TextBlock _error = Ui.Text(string.Empty, 14, resource: "Ink");
    private readonly Button _apply;
    private readonly Button _cancel;
    /// <summary>
    /// Starting value only. The constructor passes it through Bind, which normalizes the theme id
    /// and button style.
    /// </summary>
    private AppearancePanelSelection _selected = new("midnight", true, false, false, false, true, "original", true);
    /// <summary>
    /// _binding mutes the checkbox handlers while Bind sets them. _busy is set by the host.
    /// _submitted locks the panel after Apply or Cancel until Bind, SetBusy(false) or ReportError
    /// clears it.
    /// </summary>
    private bool _binding, _busy, _submitted;

    /// <summary>
    /// While no handler is attached, Apply does nothing and RefreshEnabled keeps its button
    /// disabled.
    /// </summary>
    public event Action<AppearancePanelSelection>? ApplyRequested;
    public event Action? CancelRequested;

    public AppearancePanel()
    {
        FontFamily = Ui.OriginalFont;
        MaxWidth = 960;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(Ui.Text("Appearance", 28, true, "Ink"));
        var intro = Ui.Text("Choose your colors and display style. Only the selected preview is loaded. Changes apply after OblaRo is closed completely and reopened.", 16, resource: "Muted");
        intro.Margin = new Thickness(0, 18, 0, 18);
        root.Children.Add(intro);

        _columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        _columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _columns.Children.Add(_themeSection);
        _columns.Children.Add(_finishSection);
        Grid.SetColumn(_finishSection, 2);

        Add(_themeSection, Ui.Text("System theme", 21, true, "Ink"));
        _themes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _themes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        _themes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var index = 0;
        // Kiosk and restaurant themes get no button here. Bind likewise replaces those ids with
        // "midnight", so the selected id always has a frame to highlight.
        foreach (var (id, label) in PosAppearance.Available.Where(x => !PosAppearance.IsKioskId(x.Id) && !PosAppearance.IsRestaurantId(x.Id)))
        {
            // Themes sit two per row, with 8 px spacer rows between pairs, so item i lands in row
            // i/2*2 and column i%2*2. For example, index 3 goes to row 2, column 2.
            if (index % 2 == 0)
            {
                if (index > 0) _themes.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
                _themes.RowDefinitions.Add(new RowDefinition { Height = new GridLength(58) });
            }
            // Each iteration captures its own id. Clicking stores that theme and refreshes the
            // highlights.
            var button = Ui.Button(id == "superlite" ? "Super Lite · Lightest" : id == "superlitecontrast" ? "Black & White · Lightest" : label, () => { _selected = _selected with { ThemeId = id }; RefreshChoices(); }, "slate", size: 14);
            Ui.HorizontalButton(button);
            var surface = Frame(button);
            _themeFrames.Add(id, surface);
            Grid.SetRow(surface, index / 2 * 2);
            Grid.SetColumn(surface, index % 2 * 2);
            _themes.Children.Add(surface);
            index++;
        }
        Add(_themeSection, _themes);
        Add(_themeSection, Ui.Text("Super Lite uses the fewest visual effects and does not load product or payment artwork.", 14, resource: "Muted"));
        Add(_themeSection, Ui.Text("Modifier children", 21, true, "Ink"));
        Add(_themeSection, _modifierOptions);
        Add(_themeSection, _shortcuts);
        Add(_themeSection, Ui.Text("This computer only. Hide to give products and payments more room; the sale and totals keep their width.", 14, resource: "Muted"));

        Add(_finishSection, Ui.Text("Button style", 21, true, "Ink"));
        // Seven columns: the even ones are star-sized cells and the odd ones are 8 px gaps, giving
        // four samples per row across two 52 px rows.
        for (var i = 0; i < 7; i++) _styles.ColumnDefinitions.Add(new ColumnDefinition { Width = i % 2 == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(8) });
        _styles.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
        _styles.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
        _styles.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
        Add(_finishSection, _styles);
        Add(_finishSection, Ui.Text("Native and Super Lite keep their own buttons.", 14, resource: "Muted"));

        Add(_finishSection, Ui.Text("Display effects", 21, true, "Ink"));
        _effects.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _effects.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        _effects.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _effects.RowDefinitions.Add(new RowDefinition { Height = new GridLength(64) });
        Add(_finishSection, _effects);
        Add(_finishSection, Ui.Text("Original keeps your current effects. Flat removes decorative effects.", 16, resource: "Muted"));
        Add(_finishSection, _dim);
        Add(_finishSection, Ui.Text("Turn off to keep the screen behind dialogs at full brightness.", 14, resource: "Muted"));
        Add(_finishSection, Ui.Text("Preview", 17, true, "Muted"));
        Add(_finishSection, _preview);

        root.Children.Add(_columns);
        _error.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        _error.Visibility = Visibility.Collapsed;
        _error.Margin = new Thickness(0, 12, 0, 0);
        // Assertive live setting, so screen readers announce a reported error as soon as its text
        // is set.
        System.Windows.Automation.AutomationProperties.SetLiveSetting(_error, System.Windows.Automation.AutomationLiveSetting.Assertive);
        root.Children.Add(_error);
        var actions = Ui.Grid("54", "*,*", 12);
        actions.Margin = new Thickness(0, 18, 0, 0);
        _cancel = Ui.Button("Cancel", Cancel, "slate", "cancel");
        _apply = Ui.Button("Save for next start", Apply, "green", "check");
        Ui.HorizontalButton(_cancel);
        Ui.HorizontalButton(_apply);
        Ui.Put(actions, _cancel, 0, 0);
        Ui.Put(actions, _apply, 0, 1);
        root.Children.Add(actions);
        Content = new ScrollViewer
        {
            Content = root,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            PanningMode = PanningMode.VerticalOnly,
            CanContentScroll = false
        };
        // Both checkboxes write into _selected on every toggle, except while Bind is assigning
        // them.
        _shortcuts.Checked += (_, _) => UpdateShortcuts();
        _shortcuts.Unchecked += (_, _) => UpdateShortcuts();
        _dim.Checked += (_, _) => UpdateDim();
        _dim.Unchecked += (_, _) => UpdateDim();
        // Below 660 px the layout stacks. The gap and right column shrink to zero and the finish
        // section moves to column 0, row 1 with an 18 px top margin. A width of 640 stacks; 700
        // restores two columns.
        SizeChanged += (_, _) =>
        {
            var stacked = ActualWidth < 660;
            _columns.ColumnDefinitions[1].Width = new GridLength(stacked ? 0 : 22);
            _columns.ColumnDefinitions[2].Width = stacked ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            Grid.SetColumn(_finishSection, stacked ? 0 : 2);
            Grid.SetRow(_finishSection, stacked ? 1 : 0);
            _finishSection.Margin = stacked ? new Thickness(0, 18, 0, 0) : new Thickness(0);
        };
        // Runs last so every control exists before RefreshChoices draws the choices.
        Bind(_selected);
    }

    public void Bind(AppearancePanelSelection selection)
    {
        // Unknown, kiosk or restaurant ids fall back to "midnight", the only fallback this panel
        // uses.
        var theme = !PosAppearance.IsKnown(selection.ThemeId) || PosAppearance.IsKioskId(selection.ThemeId) || PosAppearance.IsRestaurantId(selection.ThemeId) ? "midnight" : selection.ThemeId;
        _selected = selection with
        {
            ThemeId = theme,
            ButtonStyle = OriginalButtonStyle.Normalize(selection.ButtonStyle)
        };
        // Clearing both lock flags lets the host reuse the same panel after an earlier submit.
        _submitted = _busy = false;
        // Setting IsChecked raises Checked or Unchecked. The flag keeps those handlers from
        // rewriting _selected while it is being loaded.
        _binding = true;
        _shortcuts.IsChecked = _selected.ShowSaleShortcuts;
        _dim.IsChecked = _selected.DimDialogBackground;
        _binding = false;
        // Hides any earlier error, and through RefreshEnabled recomputes which controls are
        // enabled.
        ReportError(null);
        RefreshChoices();
    }

    public void SetBusy(bool busy)
    {
        // SetBusy(false) also clears _submitted, so the panel reopens once the host has finished.
        _busy = busy;
        if (!busy) _submitted = false;
        RefreshEnabled();
    }

    public void ReportError(string? message)
    {
        // Any report unlocks the panel for a retry. Null or whitespace text hides the message
        // block.
        _submitted = false;
        _error.Text = message ?? string.Empty;
        _error.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        RefreshEnabled();
    }

    private void UpdateShortcuts()
    {
        if (!_binding) _selected = _selected with { ShowSaleShortcuts = _shortcuts.IsChecked == true };
    }

    private void UpdateDim()
    {
        if (!_binding) _selected = _selected with { DimDialogBackground = _dim.IsChecked == true };
    }

    private void Cancel()
    {
        // Ignored while busy or already submitted, so a double click raises CancelRequested only
        // once.
        if (_busy || _submitted) return;
        _submitted = true;
        RefreshEnabled();
        CancelRequested?.Invoke();
    }

    private void Apply()
    {
        // Without a subscriber this returns before locking, so the panel stays usable.
        if (_busy || _submitted || ApplyRequested is null) return;
        _submitted = true;
        RefreshEnabled();
        // For a Super Lite theme, the submitted copy forces SoftButtons, CenterLight and
        // LoginButtons off. _selected keeps the user's values, so picking another theme before
        // saving restores them.
        var superLite = PosAppearance.IsSuperLiteId(_selected.ThemeId);
        ApplyRequested(_selected with
        {
            SoftButtons = !superLite && _selected.SoftButtons,
            CenterLight = !superLite && _selected.CenterLight,
            LoginButtons = !superLite && _selected.LoginButtons,
            ButtonStyle = OriginalButtonStyle.Normalize(_selected.ButtonStyle)
        });
    }

    private void RefreshEnabled()
    {
        var enabled = !_busy && !_submitted;
        // Disabling _columns disables every choice control inside it at once.
        _columns.IsEnabled = enabled;
        _cancel.IsEnabled = enabled;
        _apply.IsEnabled = enabled && ApplyRequested is not null;
    }

    private void RefreshChoices()
    {
        // Theme buttons are built once. Only their border brush and automation item status change
        // here.
        foreach (var (id, surface) in _themeFrames)
        {
            surface.SetResourceReference(Border.BorderBrushProperty, id == _selected.ThemeId ? "Accent" : "Edge");
            System.Windows.Automation.AutomationProperties.SetItemStatus(surface, id == _selected.ThemeId ? "Selected" : "");
        }

        // Style samples, effect samples, modifier options and the preview are rebuilt on every
        // call, because each one renders the current _selected values.
        _styles.Children.Clear();
        var styles = new[]
        {
            ("original", "Current"),
            ("filled", "Filled"),
            ("soft", "Soft"),
            ("outline", "Outline"),
            ("raised", "Raised")
        };
        for (var i = 0; i < styles.Length; i++)
        {
            var (id, label) = styles[i];
            // Each sample renders the current selection with only this button style swapped in, so
            // it shows what picking it would look like.
            var sample = Sample(_selected with { ButtonStyle = id }, label, "blue", null, 13, () =>
            {
                _selected = _selected with { ButtonStyle = id };
                RefreshChoices();
            });
            var surface = Frame(sample);
            surface.SetResourceReference(Border.BorderBrushProperty, _selected.ButtonStyle == id ? "Accent" : "Edge");
            System.Windows.Automation.AutomationProperties.SetName(sample, label + (_selected.ButtonStyle == id ? ", selected" : ""));
            // Four per row: i=4 ("raised") lands in row 2, column 0.
            Grid.SetRow(surface, i / 4 * 2);
            Grid.SetColumn(surface, i % 4 * 2);
            _styles.Children.Add(surface);
        }

        _effects.Children.Clear();
        // i=0 is Original (FlatColors false) and i=1 is Flat.
        for (var i = 0; i < 2; i++)
        {
            var flat = i == 1;
            var sample = Sample(_selected with { FlatColors = flat }, flat ? "Flat" : "Original", "slate", "brightness", 14, () =>
            {
                _selected = _selected with { FlatColors = flat };
                RefreshChoices();
            });
            var surface = Frame(sample);
            surface.SetResourceReference(Border.BorderBrushProperty, _selected.FlatColors == flat ? "Accent" : "Edge");
            Grid.SetColumn(surface, i * 2);
            _effects.Children.Add(surface);
        }

        RefreshModifierOptions();
        // The tile's colors come from the running appearance. Only its title names the newly
        // selected theme.
        var appearance = Ui.Appearance;
        var tile = new StackPanel { Margin = new Thickness(12) };
        var name = Ui.Text(PosAppearance.NameFor(_selected.ThemeId) + " · next start", 15, true, "Ink");
        name.Foreground = Ui.Brush(appearance.Text);
        tile.Children.Add(name);
        var samples = Ui.Grid("54", "*,*,*", 8);
        samples.Margin = new Thickness(0, 10, 0, 0);
        var column = 0;
        foreach (var (caption, tone, icon) in new[] { ("Search", "blue", "search"), ("Cash", "green", "money"), ("Cancel", "red", "cancel") })
        {
            // Preview buttons have a no-op action and are neither hit-testable nor focusable, so
            // they are display only.
            var button = Sample(_selected, caption, tone, icon, 12, () => { });
            button.IsHitTestVisible = false;
            button.Focusable = false;
            Ui.Put(samples, button, 0, column++);
        }
        tile.Children.Add(samples);
        // A vertical gradient from PanelTop to PanelBottom is drawn only when neither the flat
        // choice nor Super Lite nor native controls apply. Otherwise the tile uses the single
        // PanelBottom color.
        var background = _selected.FlatColors || appearance.SuperLite || appearance.NativeControls
            ? Ui.Brush(appearance.PanelBottom)
            : new LinearGradientBrush((Color)ColorConverter.ConvertFromString(appearance.PanelTop), (Color)ColorConverter.ConvertFromString(appearance.PanelBottom), 90);
        _preview.Content = new Border
        {
            Child = tile,
            Background = background,
            BorderBrush = Ui.Brush(appearance.Border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12)
        };
        // The rebuilt controls sit inside _columns, so enabled state is recomputed after each
        // rebuild.
        RefreshEnabled();
    }

    private void RefreshModifierOptions()
    {
        _modifierOptions.Children.Clear();
        // Each selector gets tuples of a whole-number caption, an action storing that value, and
        // whether it equals the current value. A bound value outside these lists leaves no button
        // highlighted.
        Selector("Text size", [.. new[] { 10d, 12d, 14d, 16d }.Select(n => (n.ToString("0"), (Action)(() => _selected = _selected with { ModifierSize = n }), _selected.ModifierSize == n))]);
        Selector("Indent", [.. new[] { 12d, 18d, 24d, 30d }.Select(n => (n.ToString("0"), (Action)(() => _selected = _selected with { ModifierIndent = n }), _selected.ModifierIndent == n))]);
        Selector("Color", [.. new[] { ("Ink", "Original"), ("Muted", "Muted"), ("Accent", "Accent") }.Select(c => (c.Item2, (Action)(() => _selected = _selected with { ModifierColor = c.Item1 }), _selected.ModifierColor == c.Item1))]);
        // The sample line uses the chosen size and color resource, and the indent becomes its left
        // margin.
        var sample = Ui.Text("└ Cream cheese roll", _selected.ModifierSize, resource: _selected.ModifierColor);
        sample.Margin = new Thickness(_selected.ModifierIndent, 10, 0, 0);
        sample.VerticalAlignment = VerticalAlignment.Center;
        // Height grows with text size: 16 gives 16*1.5+8 = 32. The 30 floor wins for 10 (23) and
        // 14 (29).
        _modifierOptions.Children.Add(new Border { Child = sample, MinHeight = Math.Max(30, _selected.ModifierSize * 1.5 + 8) });
    }

    /// <summary>
    /// Every child after the first gets a 12 px top margin, replacing any margin it already had.
    /// </summary>
    private static void Add(Panel panel, FrameworkElement child)
    {
        if (panel.Children.Count > 0) child.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(child);
    }

    /// <summary>
    /// Builds a checkbox with a 44 px minimum height. Its foreground follows the "Ink" resource,
    /// and its caption doubles as the automation name.
    /// </summary>
    private static CheckBox Check(string caption)
    {
        var check = new CheckBox
        {
            Content = caption,
            FontFamily = Ui.OriginalFont,
            FontSize = 16,
            MinHeight = 44,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        check.SetResourceReference(Control.ForegroundProperty, "Ink");
        System.Windows.Automation.AutomationProperties.SetName(check, caption);
        return check;
    }

    /// <summary>
    /// Wraps a choice in a 2 px rounded border. RefreshChoices switches its brush between "Accent"
    /// and "Edge" to mark the selection.
    /// </summary>
    private static Border Frame(UIElement child)
    {
        var frame = new Border
        {
            Child = child,
            Padding = new Thickness(2),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(12)
        };
        frame.SetResourceReference(Border.BorderBrushProperty, "Edge");
        return frame;
    }

    /// <summary>
    /// Builds a button with its own template so the chosen style's fill, edge and relief show
    /// instead of the default button chrome. Colors come from OriginalButtonFinish for the given
    /// tone, LoginButtons and ButtonStyle.
    /// </summary>
    private static Button Sample(AppearancePanelSelection selection, string caption, string tone, string? icon, double size, Action action)
    {
        // The flat flag passed below is true when the flat choice, Super Lite, native controls,
        // kiosk or restaurant applies.
        var appearance = Ui.Appearance;
        var colors = OriginalButtonFinish.Colors(appearance, tone, selection.LoginButtons, selection.ButtonStyle);
        var button = new Button
        {
            FontFamily = Ui.OriginalFont,
            FontSize = size,
            Padding = new Thickness(8, 4, 8, 4),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Foreground = Ui.Brush(colors.Foreground),
            BorderBrush = Ui.Brush(colors.Edge),
            BorderThickness = new Thickness(1),
            Background = OriginalButtonFinish.Fill(colors, appearance, selection.ButtonStyle, selection.FlatColors || appearance.SuperLite || appearance.NativeControls || appearance.Kiosk || appearance.Restaurant)
        };
        var content = new DockPanel { LastChildFill = true };
        // Super Lite shows no icon, matching its note that it loads no artwork.
        if (icon is not null && !appearance.SuperLite)
        {
            var image = new Image { Source = Ui.ReadIcon(icon, colors.Foreground), Width = 22, Height = 22, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(image, Dock.Left);
            content.Children.Add(image);
        }
        content.Children.Add(new TextBlock { Text = caption, FontFamily = Ui.OriginalFont, FontSize = size, Foreground = Ui.Brush(colors.Foreground), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        button.Content = content;

        // The template's Border binds Background, BorderBrush, BorderThickness and Padding to the
        // button itself through TemplatedParent, so the values set above take effect. The corner
        // radius is 2 for native controls and 8 otherwise.
        var surface = new FrameworkElementFactory(typeof(Border));
        surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(appearance.NativeControls ? 2 : 8));
        foreach (var (property, path) in new[] { (Border.BackgroundProperty, nameof(Background)), (Border.BorderBrushProperty, nameof(BorderBrush)), (Border.BorderThicknessProperty, nameof(BorderThickness)), (Border.PaddingProperty, nameof(Padding)) })
            surface.SetBinding(property, new Binding(path) { RelativeSource = RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        surface.AppendChild(presenter);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = surface };
        // Only raised finishes get relief. The parts are named so the pressed trigger can swap in
        // the pressed relief effect and shift the caption down 2 px.
        if (OriginalButtonFinish.IsRaised(colors, appearance, selection.ButtonStyle, selection.FlatColors || appearance.SuperLite || appearance.NativeControls || appearance.Kiosk || appearance.Restaurant))
        {
            surface.Name = "ReliefSurface";
            presenter.Name = "ReliefCaption";
            surface.SetValue(EffectProperty, OriginalButtonFinish.Relief(false));
            var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(EffectProperty, OriginalButtonFinish.Relief(true), "ReliefSurface"));
            pressed.Setters.Add(new Setter(RenderTransformProperty, new TranslateTransform(0, 2), "ReliefCaption"));
            template.Triggers.Add(pressed);
        }
        button.Template = template;
        button.Click += (_, _) => action();
        System.Windows.Automation.AutomationProperties.SetName(button, caption);
        return button;
    }

    /// <summary>
    /// Adds a title and a uniform row with one column per value.
    /// </summary>
    private void Selector(string title, (string Caption, Action Action, bool Selected)[] values)
    {
        Add(_modifierOptions, Ui.Text(title, 15, true, "Ink"));
        var row = new UniformGrid { Columns = values.Length };
        foreach (var (caption, action, selected) in values)
        {
            // A click runs the value's action and then RefreshChoices. That rebuilds
            // _modifierOptions, replacing this row with fresh buttons whose blue or slate tone
            // marks the new selection.
            var button = Ui.Button(caption, () => { action(); RefreshChoices(); }, selected ? "blue" : "slate", size: 13);
            button.Height = 44;
            button.Margin = new Thickness(2);
            Ui.HorizontalButton(button);
            row.Children.Add(button);
        }
        Add(_modifierOptions, row);
    }
}
