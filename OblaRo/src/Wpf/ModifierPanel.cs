/*
 * Builds a WPF control that walks a cashier or kiosk user through a product's modifier groups one
 * step at a time, showing each group's options as tiles that toggle selection, plus a product
 * quantity stepper and, for extra-enabled options, a per-option count stepper. All choice state
 * lives in a navigation object that wraps a selection. Each user action passes a Blocked check,
 * asks the navigation to change, and then calls Render, which repaints tiles, the step tracker,
 * photos and buttons from that state. Sizing is debounced through a background timer and a
 * revision counter, and option photos load in the background two at a time, dropped if the group,
 * mode or panel changes first. The result arrives once through Answer: a ModifierChoice from
 * Confirm, or null from Cancel, Escape or Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OblaRo.Core;
using OblaRo.App;
using Automation = System.Windows.Automation;

namespace OblaRo.Wpf;

internal sealed class ModifierPanel : UserControl, IDisposable
{
    /// <summary>
    /// Owns the selection, the current step index and the product quantity; every render reads from
    /// it and every navigation or toggle goes through it.
    /// </summary>
    private readonly CashierModifierNavigation _navigation;
    /// <summary>
    /// Maps each option key, including options inside nested option groups, to the group that holds
    /// it, so ExtraEnabled can find an option's group from its key alone.
    /// </summary>
    private readonly Dictionary<string, PosModifierGroup> _optionGroups = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-option extra count kept in the range 1 to 99; PruneExtraCounts keeps its keys matched to
    /// the selected options that may carry a count.
    /// </summary>
    private readonly Dictionary<string, int> _extraCounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys that arrived with a saved count above 1; they keep a stepper even when their group does
    /// not enable extras, so the count can be lowered but never raised.
    /// </summary>
    private readonly HashSet<string> _existingExtraKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Caller-supplied unit prices for extras by option key; TryExtraUnitPrice checks these before
    /// the option's own price.
    /// </summary>
    private readonly IReadOnlyDictionary<string, decimal> _extraPrices;
    /// <summary>
    /// Recurses through each option's child groups; Dictionary.Add throws ArgumentException if the
    /// same option key appears twice anywhere in the tree.
    /// </summary>
    private void IndexGroups(IReadOnlyList<PosModifierGroup> groups)
    {
        foreach (var group in groups) foreach (var option in group.Options)
            { _optionGroups.Add(option.Key, group); IndexGroups(option.Groups); }
    }
    /// <summary>
    /// Turns an image name from the catalog into the path handed to the bitmap loader and to the
    /// detail preview.
    /// </summary>
    private readonly Func<string, string> _photoPath;
    /// <summary>
    /// Called with a preview of an option when a tile's detail press fires; the host reports back
    /// through SetDetailOpen.
    /// </summary>
    private readonly Action<PreviewProduct> _detail;
    /// <summary>
    /// Told of each change between photo and text mode so the host can remember the choice.
    /// </summary>
    private readonly Action<bool>? _photoModeChanged;
    /// <summary>
    /// Host callback for adding catalog entries, given the current group id; left null unless the
    /// panel runs in compact restaurant mode.
    /// </summary>
    private readonly Func<int?, Task>? _manageCatalog;
    private readonly Button? _catalogAdd;
    private readonly bool _allowPhotos;
    private readonly bool _quantityEditable;
    private readonly bool _restaurant;
    private readonly bool _kiosk;
    private readonly bool _compactRestaurant;
    /// <summary>
    /// One entry per visible option of the group on screen, rebuilt only when the shown group
    /// changes.
    /// </summary>
    private readonly List<Tile> _tiles = [];
    /// <summary>
    /// One entry per navigation step, rebuilt only when the sequence of step group keys changes.
    /// </summary>
    private readonly List<Step> _stepTiles = [];
    /// <summary>
    /// Tile grid whose column count and gap ApplyLayout sets from the available width.
    /// </summary>
    private readonly ModifierTilePanel _options = new();
    private readonly StackPanel _steps = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly StackPanel _summaryContent = new();
    private readonly ScrollViewer _scroll;
    private readonly ScrollViewer _tracker;
    private readonly ScrollViewer _summary;
    private readonly TextBlock _quantity = Ui.Text("", 19, true), _status = Ui.Text("", 15, false, "Muted");
    private readonly TextBlock? _currentGroup;
    private readonly TextBlock _progressText = Ui.Text("", 12, false, "Muted");
    /// <summary>
    /// Photo loading progress runs from 0 to 1 and is fed from the photo progress tracker.
    /// </summary>
    private readonly ProgressBar _progress = new() { Minimum = 0, Maximum = 1, Height = 2 };
    private readonly Grid _progressSlot = new() { Height = 18 };
    private readonly Button _accept, _cancel, _back, _next;
    private readonly Button _less, _more, _photosMode, _textMode;
    private readonly Image _hero = new() { Stretch = Stretch.Uniform };
    private readonly Border _heroFrame;
    private readonly TextBlock _product;
    private readonly PosGrid _body;
    private readonly PosGrid _productDetails, _units;
    private readonly Grid _summaryBody;
    /// <summary>
    /// Counts photos completed for the current load generation so results from an older batch are
    /// ignored.
    /// </summary>
    private readonly ModifierPhotoProgress _photoProgress = new();
    /// <summary>
    /// Handles presses on option tiles and decides when a press opens the detail view instead of
    /// toggling.
    /// </summary>
    private readonly ModifierDetailPress _press;
    /// <summary>
    /// Debounces size and content changes so ApplyLayout runs once after a burst instead of on each
    /// event.
    /// </summary>
    private readonly DispatcherTimer _layoutTimer;
    /// <summary>
    /// Cancelled in Dispose; every background photo load links to it so closing the panel stops
    /// them.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Continuations run asynchronously so code awaiting Answer does not run inline inside Finish
    /// before Dispose has finished cleaning up.
    /// </summary>
    private readonly TaskCompletionSource<ModifierChoice?> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TranslateTransform _transition = new();
    /// <summary>
    /// Cancellation for the photo batch currently loading; replaced on each reload and cleared when
    /// that batch ends.
    /// </summary>
    private CancellationTokenSource? _photos;
    /// <summary>
    /// Transition key of the group whose tiles are built; comparing it with the navigation's key is
    /// how Render detects a group change.
    /// </summary>
    private string? _shownGroup;
    /// <summary>
    /// Tile button whose detail was last opened, so focus can return to it when the detail closes.
    /// </summary>
    private Button? _detailOrigin;
    private bool _showPhotos;
    private bool _closed;
    private bool _detailOpen;
    private bool _catalogManaging;
    /// <summary>
    /// Size and revision last passed through ApplyLayout; the -1 starting values force the first
    /// layout to run.
    /// </summary>
    private double _laidOutWidth = -1;
    private double _laidOutHeight = -1;
    /// <summary>
    /// Bumped whenever tiles are rebuilt, photo mode flips or an extra panel changes visibility, so
    /// the layout timer knows to re-measure even at the same size.
    /// </summary>
    private long _layoutRevision;
    private long _laidOutRevision = -1;
    /// <summary>
    /// Null until the first render, so the first RefreshPhotos counts as a mode change and starts
    /// loading photos.
    /// </summary>
    private bool? _shownPhotos;

    /// <summary>
    /// Builds the whole visual tree in code, seeds selection and extra counts from any saved state,
    /// then renders once and starts loading the product photo.
    /// </summary>
    public ModifierPanel(
        string product, PosModifierCatalog catalog, decimal quantity, Func<string, string> photoPath,
        string productPhoto, Action<PreviewProduct> detail, bool photosAllowed = true,
        IReadOnlyList<string>? existingKeys = null, bool quantityEditable = true,
        string? focusedOption = null, bool showPhotos = true, Action<bool>? photoModeChanged = null,
        bool restaurant = false, bool kiosk = false,
        IReadOnlyDictionary<string, int>? existingExtraCounts = null,
        IReadOnlyDictionary<string, decimal>? extraUnitPrices = null, bool compactRestaurant = false,
        Func<int?, Task>? manageCatalog = null)
    {
        // Saved keys mean every group was answered before, so its steps start as completed.
        var selection = new PosModifierSelection(catalog, existingKeys);
        // A new item starts with no completed steps, while an edited item passes every step of the
        // selection.
        _navigation = new CashierModifierNavigation(selection,
            existingKeys is null ? Array.Empty<PosModifierStep>() : selection.Steps, quantity);
        // Copies the prices into a private ordinal-keyed read-only dictionary so later changes to
        // the caller's dictionary do not reach the panel.
        _extraPrices = new ReadOnlyDictionary<string, decimal>((extraUnitPrices is null
            ? new Dictionary<string, decimal>(StringComparer.Ordinal)
            : extraUnitPrices.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal)));
        // Must run before the extra counts are read, because PruneExtraCounts relies on
        // ExtraEnabled, which looks keys up in this index.
        IndexGroups(_navigation.Selection.Catalog.Groups);
        if (existingExtraCounts is not null) foreach (var (key, count) in existingExtraCounts)
        {
            // Rejects a saved count outside 1 to 99 with ArgumentOutOfRangeException; counts read
            // before the bad one are already stored when it throws.
            if (count is < 1 or > 99) throw new ArgumentOutOfRangeException(nameof(existingExtraCounts), "Choose a whole modifier quantity from 1 to 99.");
            // A count of 1 is the default, so only counts above 1 mark a key as existing, which
            // keeps its stepper even if its group does not enable extras.
            if (count > 1) _existingExtraKeys.Add(key);
            _extraCounts.Add(key, count);
        }
        // Drops saved counts for options that are not selected and gives every selected extra
        // option a starting count of 1.
        PruneExtraCounts();
        _quantityEditable = quantityEditable;
        _photoPath = photoPath;
        _detail = detail; _showPhotos = showPhotos; _allowPhotos = photosAllowed;
        _photoModeChanged = photoModeChanged;
        _restaurant = restaurant;
        _kiosk = kiosk;
        // Compact restaurant layout is never used on a kiosk, and catalog management is only
        // offered in that layout.
        _compactRestaurant = compactRestaurant && !kiosk;
        _manageCatalog = _compactRestaurant ? manageCatalog : null;
        if (RestaurantColors) RestaurantPalette.Apply(this);
        // Background priority plus a 90 ms interval lets pending input and rendering finish before
        // a layout pass runs.
        _layoutTimer = new(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(90)
        };
        _layoutTimer.Tick += LayoutTimerTick;
        // Only an edit with saved keys moves to the focused option; a new item starts at the first
        // step.
        if (existingKeys is not null) _navigation.FocusExistingOption(focusedOption);
        Focusable = true;
        FontFamily = Ui.OriginalFont;
        Tag = "FixedScale";

        // Four body rows hold the product summary, the step tracker, the option pane and the
        // action buttons; row 1 is resized later by RefreshSteps and ApplyLayout.
        _body = Ui.Grid("Auto,78,*,Auto", "*", 0, restaurant ? 10 : 8);
        _body.Margin = restaurant ? new Thickness(10) : new Thickness(12, 6, 12, 6);

        _summaryBody = new Grid();
        var productSummary = _summaryContent;
        // The hero frame starts at 84 pixels square; ApplyLayout resizes it from the available
        // height.
        _heroFrame = PhotoFrame(_hero); _heroFrame.CornerRadius = new(12);
        _heroFrame.Width = _heroFrame.Height = 84; _heroFrame.HorizontalAlignment = HorizontalAlignment.Center;
        _heroFrame.Margin = new(0, 0, 0, 3);
        productSummary.Children.Add(_heroFrame);
        _productDetails = Ui.Grid("Auto", "*,Auto", 12);
        _productDetails.HorizontalAlignment = HorizontalAlignment.Center;
        _product = Ui.Text(product, restaurant ? 22 : 17, true, "Ink");
        _product.TextAlignment = TextAlignment.Center;
        Ui.Put(_productDetails, _product, 0, 0);
        // One row of three cells holds minus, the quantity text and plus.
        _units = Ui.Grid("44", "44,Auto,44", 4);
        _less = Ui.Button("−", () => ChangeQuantity(-1), "slate", null, 24);
        _more = Ui.Button("+", () => ChangeQuantity(1), "slate", null, 24);
        _quantity.MinWidth = 32;
        _quantity.MaxWidth = 76;
        _quantity.TextAlignment = TextAlignment.Center;
        Ui.Put(_units, _less, 0, 0); Ui.Put(_units, _quantity, 0, 1); Ui.Put(_units, _more, 0, 2);
        Ui.Put(_productDetails, _units, 0, 1);
        productSummary.Children.Add(_productDetails);
        Automation.AutomationProperties.SetName(_less, "Decrease product quantity");
        Automation.AutomationProperties.SetName(_more, "Increase product quantity");
        Automation.AutomationProperties.SetName(_quantity, "Product quantity");
        Automation.AutomationProperties.SetLiveSetting(_quantity, Automation.AutomationLiveSetting.Polite);
        // The two mode buttons sit at the top right of the summary, over the product content, and
        // are hidden when photos are not allowed.
        _photosMode = ModeButton(true); _textMode = ModeButton(false);
        var modeSwitch = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top
        };
        modeSwitch.Visibility = photosAllowed ? Visibility.Visible : Visibility.Collapsed;
        _photosMode.Margin = new(0, 0, 6, 0);
        modeSwitch.Children.Add(_photosMode); modeSwitch.Children.Add(_textMode);
        // The slot has a text row above a 2-pixel bar row and keeps its fixed height of 18 whether
        // or not loading is shown.
        _progressSlot.RowDefinitions.Add(new RowDefinition());
        _progressSlot.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2) });
        _progressText.TextWrapping = TextWrapping.NoWrap;
        _progressText.TextTrimming = TextTrimming.CharacterEllipsis;
        _progressSlot.Children.Add(_progressText);
        Grid.SetRow(_progress, 1);
        _progressSlot.Children.Add(_progress);
        _progress.SetResourceReference(Control.ForegroundProperty, "Accent");
        _progress.SetResourceReference(Control.BackgroundProperty, "Edge");
        Automation.AutomationProperties.SetName(_progress, "Loading option photos");
        _summaryBody.Children.Add(productSummary); _summaryBody.Children.Add(modeSwitch);
        // The summary scrolls vertically when its content is taller than the MaxHeight that
        // ApplyLayout gives it.
        _summary = new ScrollViewer
        {
            Content = _summaryBody, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, PanningMode = PanningMode.VerticalOnly
        };
        Ui.Put(_body, _summary, 0, 0);
        // AnimateGroup moves the options through this shared transform when a new group appears.
        _options.RenderTransform = _transition;
        _scroll = new ScrollViewer
        {
            Content = _options, VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            PanningMode = PanningMode.VerticalOnly, Padding = new(2, 2, 4, 4), Focusable = true
        };
        Automation.AutomationProperties.SetName(_scroll, "Available choices. Scroll vertically for more choices.");
        Automation.AutomationProperties.SetLiveSetting(_scroll, Automation.AutomationLiveSetting.Polite);
        // Clipping keeps the slide-in animation of the options from drawing over the tracker or
        // the actions.
        var optionPane = new Grid { ClipToBounds = true };
        // Keep the loading rail outside the option scroll/clip plane. It appears only while photos
        // are actually queued and closes without reflowing the checklist.
        optionPane.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        optionPane.RowDefinitions.Add(new RowDefinition());
        optionPane.Children.Add(_progressSlot); Grid.SetRow(_scroll, 1); optionPane.Children.Add(_scroll);
        var footer = new Grid { Margin = new(6, 0, 6, 6), VerticalAlignment = VerticalAlignment.Bottom };
        footer.ColumnDefinitions.Add(new ColumnDefinition()); footer.ColumnDefinitions.Add(new ColumnDefinition());
        // In compact restaurant mode Back on the first step cancels the whole panel; otherwise it
        // moves one step back and re-renders only if the move happened.
        _back = Ui.Button("Back", () => { if (Blocked) return; if (_compactRestaurant && _navigation.Step == 0) { Finish(null); return; } if (_navigation.Move(-1)) Render(); }, _compactRestaurant ? "blue" : "slate", null, 17);
        _back.MinWidth = 108; _back.MinHeight = 48; _back.Padding = new(22, 10, 22, 10);
        _back.HorizontalAlignment = HorizontalAlignment.Left; _back.Margin = new(2, 0, 4, 0);
        Ui.SetCornerRadius(_back, new CornerRadius(8));
        Automation.AutomationProperties.SetName(_back, "Previous modifier group");
        footer.Children.Add(_back);
        // In compact restaurant mode Next on the last step confirms the selection; otherwise it
        // moves one step forward and re-renders only if the move happened.
        _next = Ui.Button("Next", () => { if (Blocked) return; if (_compactRestaurant && _navigation.Step + 1 >= _navigation.Steps.Count) { Confirm(); return; } if (_navigation.Move(1)) Render(); }, "blue", null, 17);
        _next.MinWidth = 108; _next.MinHeight = 48; _next.Padding = new(22, 10, 22, 10);
        _next.HorizontalAlignment = HorizontalAlignment.Right; _next.Margin = new(4, 0, 2, 0);
        Ui.SetCornerRadius(_next, new CornerRadius(8));
        Automation.AutomationProperties.SetName(_next, "Next modifier group");
        Grid.SetColumn(_next, 1); footer.Children.Add(_next);
        Grid.SetRow(footer, 1);
        // The footer holding Back and Next is added only outside compact restaurant mode; that
        // mode moves both buttons into the action row instead.
        if (!_compactRestaurant) optionPane.Children.Add(footer);
        Ui.Put(_body, optionPane, 2, 0);
        _tracker = new ScrollViewer
        {
            Content = _steps, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, PanningMode = PanningMode.HorizontalOnly
        };
        Automation.AutomationProperties.SetName(_tracker, "Customization steps");
        // Without catalog management the tracker fills row 1 alone; with it, the tracker shares
        // the row with a 36-pixel add button.
        if (_manageCatalog is null) Ui.Put(_body, _tracker, 1, 0);
        else
        {
            var navigationBand = Ui.Grid("Auto", "*,36", 6);
            Ui.Put(navigationBand, _tracker, 0, 0);
            // The task is discarded; ManageCatalogAsync resets its own busy state in a finally
            // block.
            _catalogAdd = Ui.Button("+", () => _ = ManageCatalogAsync(), "slate", null, 22);
            _catalogAdd.Width = 36; _catalogAdd.MinHeight = 36; _catalogAdd.Padding = new(0);
            _catalogAdd.Margin = new(0);
            _catalogAdd.Visibility = Visibility.Visible;
            _catalogAdd.ToolTip = "Choose an existing modifier class or item";
            Automation.AutomationProperties.SetName(_catalogAdd, "Choose an existing modifier class or item");
            Ui.Put(navigationBand, _catalogAdd, 0, 1);
            Ui.Put(_body, navigationBand, 1, 0);
        }
        // Compact restaurant mode uses five 60-pixel cells for Cancel, Back, the current group
        // label, Next and DONE; otherwise two 40-pixel cells hold Cancel and DONE.
        var actions = Ui.Grid(_compactRestaurant ? "60" : "40", _compactRestaurant ? "*,*,*,*,*" : "*,*", 8);
        if (_compactRestaurant) actions.Margin = new(0, 8, 0, 0);
        _cancel = Ui.Button("Cancel", () => Finish(null), "red", null, 14);
        _accept = Ui.Button("DONE", Confirm, _compactRestaurant ? "green" : "blue", null, _compactRestaurant ? 18 : 14);
        if (_compactRestaurant)
        {
            _accept.MinHeight = 60; _accept.Margin = new(0);
            _accept.Padding = new(12, 8, 12, 8);
        }
        if (_compactRestaurant)
        {
            // A WPF element can have only one parent, so both buttons leave the footer before they
            // are placed in the action row.
            footer.Children.Remove(_back); footer.Children.Remove(_next);
            _back.HorizontalAlignment = _next.HorizontalAlignment = HorizontalAlignment.Stretch;
            _back.Margin = _next.Margin = new(0);
            _currentGroup = Ui.Text("", 16, true, "Ink");
            _currentGroup.TextAlignment = TextAlignment.Center;
            _currentGroup.Foreground = Ui.Brush(Palette.SelectionText);
            _currentGroup.TextWrapping = TextWrapping.Wrap;
            _currentGroup.TextTrimming = TextTrimming.CharacterEllipsis;
            _currentGroup.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            _currentGroup.LineHeight = 18;
            _currentGroup.MaxHeight = 36;
            var currentLabel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            currentLabel.Children.Add(_currentGroup);
            // The current group label is display only, so it takes no clicks and no focus.
            var current = new Border
            {
                Child = currentLabel, Background = Ui.Brush(Palette.Selection),
                BorderBrush = (Brush)FindResource("Accent"), BorderThickness = new(1), CornerRadius = new(8), Padding = new(4),
                IsHitTestVisible = false, Focusable = false
            };
            Ui.Put(actions, _cancel, 0, 0); Ui.Put(actions, _back, 0, 1); Ui.Put(actions, current, 0, 2);
            Ui.Put(actions, _next, 0, 3); Ui.Put(actions, _accept, 0, 4);
        }
        else { Ui.Put(actions, _cancel, 0, 0); Ui.Put(actions, _accept, 0, 1); }
        Ui.Put(_body, actions, 3, 0);
        // Restaurant layouts use a borderless card with no corner rounding; others use a rounded
        // card with a 1-pixel border.
        Border frame = Ui.Card(_body, restaurant ? 0 : 20);
        frame.Background = Ui.Brush(Palette.PanelBottom);
        frame.BorderThickness = new(restaurant ? 0 : 1);
        Content = frame;
        Automation.AutomationProperties.SetLiveSetting(_status, Automation.AutomationLiveSetting.Polite);
        // The press helper receives the option scroller, a check that reads Blocked, and callbacks
        // for opening a detail and for showing or clearing the detail-ready state on a tile.
        _press = new(
            _scroll,
            () => Blocked,
            button => OpenDetail(button),
            (button, ready) => DetailReady(button, ready)
        );
        SizeChanged += PanelSizeChanged;
        Loaded += PanelLoaded;
        // Disabling the panel cancels any press in progress so a detail cannot open while the
        // panel is inactive.
        IsEnabledChanged += (_, _) => { if (!IsEnabled) _press.Cancel(); };
        PreviewKeyDown += PanelKeyDown;
        // The first Render builds the tiles and step tracker before the product photo starts
        // loading.
        Render();
        if (HeroEnabled) LoadHero(productPhoto);
    }
    /// <summary>
    /// Completes exactly once: with the confirmed choice, or with null when the user cancels or the
    /// panel is disposed.
    /// </summary>
    public Task<ModifierChoice?> Answer => _answer.Task;

    /// <summary>The catalog the panel chooses from, normalized by its selection.</summary>
    internal PosModifierCatalog Catalog => _navigation.Selection.Catalog;
    /// <summary>
    /// Option photos need photos allowed, the appearance not in SuperLite, and the user's photo
    /// mode; the hero ignores the mode, so text mode still shows the product photo.
    /// </summary>
    private bool PhotosEnabled => _allowPhotos && !Ui.Appearance.SuperLite && _showPhotos;
    private bool HeroEnabled => _allowPhotos && !Ui.Appearance.SuperLite;
    private bool RestaurantColors => _compactRestaurant && !_kiosk;
    private PosAppearance Palette => RestaurantColors ? RestaurantPalette.Theme : Ui.Appearance;
    /// <summary>
    /// Every user action checks this first, so nothing changes after close, while a detail or
    /// catalog dialog is open, or while the panel is disabled or hidden.
    /// </summary>
    private bool Blocked => _closed || _detailOpen || _catalogManaging || !IsEnabled || !IsVisible;
    /// <summary>
    /// True only for whole quantities from 1 to 99; for example 2 passes, while 1.5 and 100 fail,
    /// and raising an extra count requires it.
    /// </summary>
    private bool WholeProductQuantity =>
        _navigation.Quantity is >= 1m and <= 99m && decimal.Truncate(_navigation.Quantity) == _navigation.Quantity;

    /// <summary>
    /// A data trigger on the image's Source shows the plus placeholder whenever Source is null, so
    /// clearing a photo brings the placeholder back without extra code.
    /// </summary>
    private static Border PhotoFrame(Image image)
    {
        var content = new Grid();
        var placeholder = Ui.Text("＋", 28, false, "Ink");
        placeholder.Foreground = Ui.Brush("#657483");
        placeholder.HorizontalAlignment = HorizontalAlignment.Center;
        var placeholderStyle = new Style(typeof(TextBlock));
        placeholderStyle.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
        var noPhoto = new DataTrigger
        {
            Binding = new System.Windows.Data.Binding(nameof(Image.Source)) { Source = image },
            Value = null
        };
        noPhoto.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible));
        placeholderStyle.Triggers.Add(noPhoto);
        placeholder.Style = placeholderStyle;
        placeholder.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(placeholder); content.Children.Add(image);
        return new RoundedSurface
        {
            Child = content, Background = Brushes.White, CornerRadius = new CornerRadius(0), ClipToBounds = true
        };
    }

    /// <summary>
    /// The caption passed to Ui.Button is replaced by an icon glyph, so the accessible name carries
    /// the mode's text.
    /// </summary>
    private Button ModeButton(bool photos)
    {
        var button = Ui.Button(photos ? "Photos" : "Text", () => SetPhotos(photos), "slate", null, 14);
        button.Content = new TextBlock
        {
            Text = photos ? "\uEB9F" : "\uE8E4", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 24,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
        };
        button.Width = button.Height = button.MinWidth = button.MinHeight = 44;
        button.Padding = new(0);
        Ui.SetCornerRadius(button, new CornerRadius(22));
        Automation.AutomationProperties.SetName(button, photos ? "Photos" : "Text");
        return button;
    }

    /// <summary>
    /// Ignored when blocked, when photos are not allowed, when photos are asked for in SuperLite,
    /// or when the mode is already set; otherwise it notifies the host and re-renders, and
    /// RefreshPhotos sees the change and reloads.
    /// </summary>
    private void SetPhotos(bool show)
    {
        if (Blocked || !_allowPhotos || show && Ui.Appearance.SuperLite || _showPhotos == show) return;
        _press.Cancel();
        _showPhotos = show;
        _photoModeChanged?.Invoke(show);
        Render();
    }

    /// <summary>
    /// Re-renders only when quantity editing is allowed and the navigation reports that the
    /// quantity changed.
    /// </summary>
    private void ChangeQuantity(int direction)
    {
        if (!Blocked && _quantityEditable && _navigation.ChangeQuantity(direction)) Render();
    }

    /// <summary>
    /// While the host callback runs, the managing flag makes Blocked true and the add button is
    /// disabled; the finally block undoes both even if the callback throws, but leaves the button
    /// alone once the panel is closed.
    /// </summary>
    private async Task ManageCatalogAsync()
    {
        if (Blocked || _manageCatalog is null) return;
        _catalogManaging = true;
        if (_catalogAdd is not null) _catalogAdd.IsEnabled = false;
        try
        {
            await _manageCatalog(_navigation.Group?.Id);
        }
        finally
        {
            _catalogManaging = false;
            if (!_closed && _catalogAdd is not null) _catalogAdd.IsEnabled = true;
        }
    }

    /// <summary>
    /// Formats with invariant culture and two decimals; for example 1.5 gives "+$1.50", -0.25 gives
    /// "−$0.25" with a minus sign, and 0 gives "Included".
    /// </summary>
    private static string Price(decimal value) => value == 0
        ? "Included"
        : (value < 0 ? "−$" : "+$") + Math.Abs(value).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// A Maximum of 0 means no upper limit; for example min 1 and max 3 gives "Choose 1–3", min 2
    /// and max 2 gives "Choose 2", and min 0 and max 0 gives "Choose any · Optional".
    /// </summary>
    private static string Limits(PosModifierGroup group)
    {
        if (group.Single) return group.Minimum <= 0 ? "Choose up to one · Optional" : "Choose one";
        if (group.Maximum != 0)
            return group.Minimum != group.Maximum ? $"Choose {group.Minimum}–{group.Maximum}" : $"Choose {group.Minimum}";
        return group.Minimum != 0 ? $"Choose at least {group.Minimum}" : "Choose any · Optional";
    }

    /// <summary>
    /// Recomputes the whole view from navigation state: quantity, status text, tiles (rebuilt only
    /// on a group change), step tracker, photos, navigation buttons and layout.
    /// </summary>
    private void Render()
    {
        if (_closed) return;
        // Pruning comes first so tile steppers and Confirm never see counts for options that were
        // just deselected.
        PruneExtraCounts();
        _quantity.Text = _navigation.Quantity.ToString(CultureInfo.InvariantCulture);
        _less.IsEnabled = _quantityEditable && _navigation.Quantity > 1;
        _more.IsEnabled = _quantityEditable && _navigation.Quantity < 99;
        // Step is null when the catalog has no groups; the title and status then fall back to
        // "Options".
        var step = _navigation.Steps.Count == 0 ? null : _navigation.Steps[_navigation.Step];
        if (_currentGroup is not null)
        {
            _currentGroup.Text = step?.Group.Name ?? "Options";
            _currentGroup.ToolTip = _currentGroup.Text;
            Automation.AutomationProperties.SetName(_currentGroup, "Current modifier group: " + _currentGroup.Text);
        }
        var title = step is null ? "Options"
            : string.IsNullOrEmpty(step.ParentName) ? step.Group.Name : step.ParentName + " · " + step.Group.Name;
        // With no validation message the status reports the selected count, for example "3
        // option(s) selected · Ready to add".
        var validation = _navigation.Selection.ValidationMessage
            ?? $"{_navigation.Selection.SelectedKeys.Count} option(s) selected · Ready to add";
        _status.Text = title + ". " + (step is null ? "No options are required." : Limits(step.Group)) + ". " + validation;
        Automation.AutomationProperties.SetHelpText(_scroll, _status.Text);
        Automation.AutomationProperties.SetName(_scroll, title + ". Scroll vertically for more choices.");
        // Tiles are rebuilt only when the transition key changes, so ordinary toggles repaint
        // existing tiles and keep their loaded photos and running animations.
        var groupChanged = _shownGroup != _navigation.TransitionKey;
        if (groupChanged)
        {
            _shownGroup = _navigation.TransitionKey;
            // The press helper forgets the old buttons before they are removed, so no press state
            // points at a discarded tile.
            _press.Clear();
            _tiles.Clear();
            _options.Children.Clear();
            foreach (var option in _navigation.VisibleOptions) CreateTile(option);
            if (_tiles.Count == 0)
            {
                var empty = Ui.Text("No choices are available in this group.", 18, false, "Muted");
                empty.Margin = new(10, 20, 10, 20);
                _options.Children.Add(empty);
            }
            _scroll.ScrollToTop();
        }
        // Captured before RefreshPhotos updates the shown mode, since afterwards the two values
        // always match.
        var photosChanged = _shownPhotos != PhotosEnabled;
        foreach (var tile in _tiles) PaintTile(tile);
        RefreshSteps();
        RefreshPhotos(groupChanged);
        var canBack = _navigation.Step > 0;
        var canNext = _navigation.Step + 1 < _navigation.Steps.Count;
        _back.Visibility = _compactRestaurant || canBack ? Visibility.Visible : Visibility.Collapsed;
        // On the first step Back stays enabled only in compact restaurant mode, where it cancels;
        // on the last step Next is enabled only there and only when the selection is valid, since
        // it then confirms.
        _back.IsEnabled = canBack ? _navigation.CanVisit(_navigation.Step - 1) : _compactRestaurant;
        _next.Visibility = _compactRestaurant || canNext ? Visibility.Visible : Visibility.Collapsed;
        _next.IsEnabled = canNext
            ? _navigation.CanVisit(_navigation.Step + 1)
            : _compactRestaurant && _navigation.Selection.ValidationMessage is null;
        if (canBack)
        {
            var previous = _navigation.Steps[_navigation.Step - 1].Group.Name;
            SetNavigationLabel(_back, "‹  " + previous, "Back to " + previous);
        }
        else if (_compactRestaurant) SetNavigationLabel(_back, "Back", "Back · Cancel modifier selection");
        if (canNext)
        {
            var following = _navigation.Steps[_navigation.Step + 1].Group.Name;
            SetNavigationLabel(_next, following + "  ›", "Next to " + following);
        }
        else if (_compactRestaurant) SetNavigationLabel(_next, "Next", "Next · Confirm modifier selection");
        PaintNavigationTones();
        _options.Margin = new(0);
        _accept.IsEnabled = _navigation.Selection.ValidationMessage is null;
        // A new revision makes the next layout pass run even when the panel size has not changed.
        if (groupChanged || photosChanged) _layoutRevision++;
        // Compact restaurant mode lays out at once so the new tiles never appear with old sizes;
        // other modes go through the debounce timer.
        if (_compactRestaurant && _laidOutRevision != _layoutRevision)
        {
            _layoutTimer.Stop();
            ApplyLayout();
            _laidOutWidth = ActualWidth;
            _laidOutHeight = ActualHeight;
            _laidOutRevision = _layoutRevision;
        }
        else if (groupChanged || photosChanged) QueueLayout();
        if (groupChanged) AnimateGroup();
    }

    /// <summary>
    /// Resource references are used so the navigation buttons follow theme changes; outside compact
    /// restaurant mode the buttons keep the tones they were created with.
    /// </summary>
    private void PaintNavigationTones()
    {
        void Tone(Button button, string tone)
        {
            button.SetResourceReference(Ui.RaisedProperty, "Button." + tone + ".Raised");
            button.SetResourceReference(Control.BackgroundProperty, "Button." + tone + ".Fill");
            button.SetResourceReference(Control.ForegroundProperty, "Button." + tone + ".Text");
            button.SetResourceReference(Control.BorderBrushProperty, "Button." + tone + ".Edge");
        }
        if (!_compactRestaurant) return;
        Tone(_back, "blue");
        Tone(_next, "blue");
        if (RestaurantColors)
        {
            // With restaurant colors DONE gets fixed brushes instead of themed resources, and its
            // raised look is switched off.
            _accept.SetValue(Ui.RaisedProperty, false);
            _accept.Background = Ui.Brush("#1F6B45");
            _accept.Foreground = Ui.Brush("#FFFFFF");
            _accept.BorderBrush = Ui.Brush("#45946D");
        }
    }

    /// <summary>
    /// In compact restaurant mode the caption goes into a reused wrapping TextBlock, bound to the
    /// button's font size and foreground, so a group name can take up to two lines; tooltips are
    /// turned off there.
    /// </summary>
    private void SetNavigationLabel(Button button, string caption, string accessible)
    {
        if (_compactRestaurant)
        {
            var label = button.Content as TextBlock;
            if (label is null)
            {
                label = new TextBlock
                {
                    FontFamily = Ui.OriginalFont, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight, LineHeight = 20, MaxHeight = 40,
                    VerticalAlignment = VerticalAlignment.Center
                };
                label.SetBinding(TextBlock.FontSizeProperty, new Binding("FontSize") { Source = button });
                label.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { Source = button });
                button.Content = label;
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            }
            label.Text = caption;
            button.ClearValue(FrameworkElement.ToolTipProperty);
            ToolTipService.SetIsEnabled(button, false);
        }
        else button.Content = caption;
        Automation.AutomationProperties.SetName(button, accessible);
    }

    /// <summary>
    /// An option takes a count only when its group has XtraAdons equal to 1; keys missing from the
    /// index are never extra-enabled.
    /// </summary>
    private bool ExtraEnabled(string key) =>
        _optionGroups.TryGetValue(key, out var group) && group.XtraAdons == 1;

    /// <summary>
    /// For example, with a and b selected, only a extra-enabled, and counts {a: 3, c: 2}, c is
    /// removed, a keeps 3 because TryAdd leaves existing counts alone, and b gets no entry.
    /// </summary>
    private void PruneExtraCounts()
    {
        var selected = _navigation.Selection.SelectedKeys
            .Where(key => ExtraEnabled(key) || _existingExtraKeys.Contains(key))
            .ToHashSet(StringComparer.Ordinal);
        foreach (var key in _extraCounts.Keys.Where(key => !selected.Contains(key)).ToArray()) _extraCounts.Remove(key);
        foreach (var key in selected) _extraCounts.TryAdd(key, 1);
    }

    /// <summary>
    /// A caller-supplied price wins, even when it is zero; otherwise the option's own price is
    /// used, and a zero there means there is no extra price.
    /// </summary>
    private bool TryExtraUnitPrice(PosModifierOption option, out decimal price)
    {
        if (!_extraPrices.TryGetValue(option.Key, out price))
        {
            price = option.Price;
            if (price == 0) return false;
        }
        // A usable price lies between 0 and 999999.99 with at most two decimals; for example 1.25
        // passes while 1.255 or -1 fail.
        return price is >= 0m and <= 999999.99m && price == decimal.Round(price, 2);
    }

    /// <summary>
    /// Locked options never toggle, and the press helper must accept the press; the group is read
    /// before Toggle runs, and for extra groups Visit is then called with that group's key.
    /// </summary>
    private void ToggleOption(PosModifierOption option, Button button)
    {
        if (Blocked || !_press.AllowPress(button) || option.Locked) return;
        var group = _navigation.Group;
        if (!_navigation.Toggle(option.Key)) return;
        if (group?.XtraAdons == 1) _navigation.Visit(group.Key);
        Render();
    }

    private void ChangeExtraQuantity(PosModifierOption option, int direction)
    {
        // Lowering is allowed for any selected option that shows a stepper, including existing
        // extra keys whose group does not enable extras.
        if (Blocked || (!ExtraEnabled(option.Key) && !_existingExtraKeys.Contains(option.Key))
            || !_navigation.Selection.IsSelected(option.Key)) return;
        // Raising also needs an extra-enabled group, a whole product quantity and a usable unit
        // price.
        if (direction > 0 && (!ExtraEnabled(option.Key) || !WholeProductQuantity || !TryExtraUnitPrice(option, out _))) return;
        var current = _extraCounts.GetValueOrDefault(option.Key, 1);
        // The count stays within 1 to 99; for example 99 plus one clamps to 99, which equals
        // current, so nothing happens.
        var next = Math.Clamp(current + Math.Sign(direction), 1, 99);
        if (current == next) return;
        _press.Cancel();
        _extraCounts[option.Key] = next;
        Render();
    }

    /// <summary>
    /// Builds one option tile with photo, name, price, a check badge and a highlight overlay, and
    /// wraps it with a count stepper when the option can carry a count.
    /// </summary>
    private void CreateTile(PosModifierOption option)
    {
        Button? button = null;
        // The click lambda is created before the button variable is assigned, so it reads the
        // captured variable and checks it for null.
        button = Ui.Button(option.Name, () => { if (button is not null) ToggleOption(option, button); }, "slate", null, 14);
        button.Padding = new(0);
        button.Margin = new(0);
        button.BorderThickness = new(2);
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.VerticalContentAlignment = VerticalAlignment.Stretch;
        Ui.SetCornerRadius(button, new CornerRadius(12));
        // A custom template replaces the stock button chrome so the tile keeps its shape and
        // colors on hover and press.
        button.Template = StableTileTemplate();
        var image = new Image { Stretch = Stretch.Uniform };
        var photo = PhotoFrame(image);
        var name = Ui.Text(option.Name, 14, true, "Ink");
        var price = Ui.Text(Price(option.Price), 12, false, "Ink");
        price.TextWrapping = TextWrapping.NoWrap;
        var copy = new Grid
        {
            MinHeight = _restaurant ? 46 : 36,
            Margin = _restaurant ? new Thickness(9, 7, 9, 7) : new Thickness(6, 4, 6, 4)
        };
        copy.RowDefinitions.Add(new RowDefinition { Height = _compactRestaurant ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
        copy.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        name.VerticalAlignment = VerticalAlignment.Top;
        price.Margin = new(0, 2, 0, 0);
        copy.Children.Add(name);
        Grid.SetRow(price, 1);
        copy.Children.Add(price);
        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition());
        content.Children.Add(photo);
        Grid.SetRow(copy, 1);
        content.Children.Add(copy);
        var mark = Ui.Text("✓", 17, true, "Ink");
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        // The badge and the highlight never take clicks and start transparent; PaintTile fades
        // them in on selection.
        var selected = new Border
        {
            Child = mark, Width = 27, Height = 27, CornerRadius = new(13.5), BorderThickness = new(1),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new(0, 6, 6, 0), IsHitTestVisible = false, Opacity = 0
        };
        var highlight = new Border
        {
            CornerRadius = new(10), BorderThickness = new(3), Margin = new(1),
            IsHitTestVisible = false, Opacity = 0, Background = Brushes.Transparent
        };
        content.Children.Add(highlight);
        content.Children.Add(selected);
        button.Content = content;
        Grid? extraPanel = null;
        Button? extraLess = null, extraMore = null;
        TextBlock? extraCount = null, extraPrice = null;
        FrameworkElement tileElement = button;
        // Existing extra keys get a stepper even when their group does not enable extras, so a
        // saved count above 1 can still be lowered.
        if (ExtraEnabled(option.Key) || _existingExtraKeys.Contains(option.Key))
        {
            extraPanel = Ui.Grid("Auto,Auto", "*", 0, 3);
            extraPanel.Margin = new(2, 4, 2, 2);
            var stepper = Ui.Grid("30", "30,*,30", 2);
            extraLess = Ui.Button("−", () => ChangeExtraQuantity(option, -1), "slate", null, 19);
            extraMore = Ui.Button("+", () => ChangeExtraQuantity(option, 1), "slate", null, 19);
            foreach (var stepButton in new[] { extraLess, extraMore })
            {
                stepButton.MinWidth = stepButton.MinHeight = 28;
                stepButton.Padding = new(1);
                Ui.SetCornerRadius(stepButton, new CornerRadius(6));
            }
            extraCount = Ui.Text("1", 15, true, "Ink");
            extraCount.TextAlignment = TextAlignment.Center;
            extraCount.VerticalAlignment = VerticalAlignment.Center;
            Automation.AutomationProperties.SetName(extraLess, "Decrease quantity for " + option.Name);
            Automation.AutomationProperties.SetName(extraMore, "Increase quantity for " + option.Name);
            Automation.AutomationProperties.SetName(extraCount, "Quantity for " + option.Name);
            Automation.AutomationProperties.SetLiveSetting(extraCount, Automation.AutomationLiveSetting.Polite);
            Ui.Put(stepper, extraLess, 0, 0);
            Ui.Put(stepper, extraCount, 0, 1);
            Ui.Put(stepper, extraMore, 0, 2);
            extraPrice = Ui.Text("", 11, false, "Muted");
            extraPrice.TextAlignment = TextAlignment.Center;
            Ui.Put(extraPanel, stepper, 0, 0);
            Ui.Put(extraPanel, extraPrice, 1, 0);
            var box = new Grid();
            box.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            box.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            box.Children.Add(button);
            Grid.SetRow(extraPanel, 1);
            box.Children.Add(extraPanel);
            tileElement = box;
        }
        _tiles.Add(new Tile(option, button, image, photo, name, price, selected, highlight, copy,
            extraPanel, extraLess, extraMore, extraCount, extraPrice));
        _options.Children.Add(tileElement);
        // Registering the button lets the press helper tell a plain tap from a press that opens
        // the detail.
        _press.Register(button);
        Automation.AutomationProperties.SetName(button, option.Name + ", " + Price(option.Price) + (option.Locked ? ", fixed choice" : ""));
    }

    /// <summary>
    /// Repaints one tile from the selection: colors, badge, highlight, accessible status, and the
    /// count stepper with its limits and price.
    /// </summary>
    private void PaintTile(Tile tile)
    {
        var selected = _navigation.Selection.IsSelected(tile.Option.Key);
        // Background and border are set each time because the template binds to them, so a tile
        // deselected after a detail press drops the accent border.
        tile.Button.Background = selected ? SelectionGradient() : Ui.Brush(Palette.PanelTop);
        tile.Button.BorderBrush = selected ? (Brush)FindResource("Accent") : Ui.Brush(Palette.Border);
        tile.Name.Foreground = tile.Price.Foreground = Ui.Brush(selected ? Palette.SelectionText : Palette.Text);
        tile.Selected.Background = Ui.Brush(Palette.Selection);
        tile.Selected.BorderBrush = (Brush)FindResource("Accent");
        if (tile.Selected.Child is TextBlock mark) mark.Foreground = Ui.Brush(Palette.SelectionText);
        PaintSelectedIndicator(tile.Selected, selected && PhotosEnabled);
        PaintHighlight(tile.Highlight, selected);
        Automation.AutomationProperties.SetItemStatus(tile.Button, selected ? "Selected" : "Not selected");
        if (tile.ExtraPanel is not null)
        {
            // In compact restaurant mode an unselected stepper is Hidden, which still reserves its
            // space so tiles keep a steady height; elsewhere it collapses.
            var visibility = selected ? Visibility.Visible : _compactRestaurant ? Visibility.Hidden : Visibility.Collapsed;
            if (tile.ExtraPanel.Visibility != visibility)
            {
                tile.ExtraPanel.Visibility = visibility;
                // A stepper appearing or vanishing changes tile height, so a new revision makes
                // the queued layout re-measure.
                _layoutRevision++;
                QueueLayout();
            }
            var count = _extraCounts.GetValueOrDefault(tile.Option.Key, 1);
            tile.ExtraCount!.Text = count.ToString(CultureInfo.InvariantCulture);
            tile.ExtraLess!.IsEnabled = selected && count > 1;
            var priced = TryExtraUnitPrice(tile.Option, out var unitPrice);
            // Plus needs selection, an extra-enabled group, a count below 99, a whole product
            // quantity and a usable price; minus needs only selection and a count above 1.
            tile.ExtraMore!.IsEnabled = selected && ExtraEnabled(tile.Option.Key) && count < 99 && WholeProductQuantity && priced;
            tile.ExtraPrice!.Text = priced ? "Each extra: " + Price(unitPrice) : "Extra price unavailable";
            Automation.AutomationProperties.SetHelpText(tile.ExtraMore, !WholeProductQuantity
                ? "Extra quantities require a whole product quantity from 1 to 99."
                : tile.ExtraPrice.Text);
        }
    }

    /// <summary>
    /// The template draws a rounded surface bound to the button's background, border, thickness and
    /// padding; keyboard focus turns the border to the accent color, and a disabled tile drops to
    /// 0.55 opacity.
    /// </summary>
    private static ControlTemplate StableTileTemplate()
    {
        var surface = new FrameworkElementFactory(typeof(RoundedSurface), "Surface");
        surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        surface.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        surface.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
        surface.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = RelativeSource.TemplatedParent });
        surface.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetBinding(ContentPresenter.ContentProperty, new Binding("Content") { RelativeSource = RelativeSource.TemplatedParent });
        presenter.SetBinding(FrameworkElement.HorizontalAlignmentProperty, new Binding("HorizontalContentAlignment") { RelativeSource = RelativeSource.TemplatedParent });
        presenter.SetBinding(FrameworkElement.VerticalAlignmentProperty, new Binding("VerticalContentAlignment") { RelativeSource = RelativeSource.TemplatedParent });
        surface.AppendChild(presenter);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = surface };
        var focused = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focused.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Accent"), "Surface"));
        template.Triggers.Add(focused);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.55, "Surface"));
        template.Triggers.Add(disabled);
        return template;
    }

    /// <summary>
    /// Restaurant colors use the palette's selection brush; otherwise a frozen diagonal gradient
    /// runs from the selection color to the panel color.
    /// </summary>
    private Brush SelectionGradient()
    {
        if (RestaurantColors) return RestaurantPalette.Selection;
        var selection = ((SolidColorBrush)Ui.Brush(Ui.Appearance.Selection)).Color;
        var panel = ((SolidColorBrush)Ui.Brush(Ui.Appearance.PanelTop)).Color;
        var gradient = new LinearGradientBrush(selection, panel, new Point(0, 0), new Point(1, 1));
        gradient.Freeze();
        return gradient;
    }

    /// <summary>
    /// The last state is kept in Tag so repeated paints with the same state do not restart the
    /// fade; otherwise any running animation is cleared first and the new opacity is set or faded
    /// over 140 ms.
    /// </summary>
    private static void PaintSelectedIndicator(Border indicator, bool selected)
    {
        var opacity = selected ? 1d : 0d;
        if (indicator.Tag is bool shown && shown == selected) return;
        indicator.Tag = selected;
        indicator.BeginAnimation(UIElement.OpacityProperty, null);
        // Before the badge is loaded, or with motion off, opacity is set directly because an
        // animation would not be seen.
        if (!indicator.IsLoaded || !Ui.MotionEnabled)
        {
            indicator.Opacity = opacity;
            return;
        }
        indicator.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(indicator.Opacity, opacity, TimeSpan.FromMilliseconds(140))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            },
            HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// The frozen border gradient is rebuilt on every paint so it follows palette changes, but the
    /// fade runs only when the selected state changes; this fade checks the panel's IsLoaded rather
    /// than the overlay's.
    /// </summary>
    private void PaintHighlight(Border highlight, bool selected)
    {
        var accent = ((SolidColorBrush)FindResource("Accent")).Color;
        var selection = ((SolidColorBrush)Ui.Brush(Palette.Selection)).Color;
        var gradient = new LinearGradientBrush(accent, selection, new Point(0, 0), new Point(1, 1));
        gradient.Freeze();
        highlight.BorderBrush = gradient;
        var opacity = selected ? 1d : 0d;
        if (highlight.Tag is bool shown && shown == selected) return;
        highlight.Tag = selected;
        highlight.BeginAnimation(UIElement.OpacityProperty, null);
        if (!IsLoaded || !Ui.MotionEnabled)
        {
            highlight.Opacity = opacity;
            return;
        }
        highlight.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(highlight.Opacity, opacity, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            },
            HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Rebuilds the tracker only when the list of step group keys changes, then repaints each step
    /// from current, completed and visitable state on every call.
    /// </summary>
    private void RefreshSteps()
    {
        if (!_stepTiles.Select(item => item.Key).SequenceEqual(_navigation.Steps.Select(item => item.Group.Key)))
        {
            _steps.Children.Clear();
            _stepTiles.Clear();
            for (var index = 0; index < _navigation.Steps.Count; index++)
            {
                var step = _navigation.Steps[index];
                var key = step.Group.Key;
                var number = Ui.Text((index + 1).ToString(CultureInfo.InvariantCulture), 17, true, "Ink");
                number.TextAlignment = TextAlignment.Center;
                var circle = new Border
                {
                    Child = number, Width = 34, Height = 34, CornerRadius = new(17), BorderThickness = new(2),
                    Margin = new(0, 0, 0, 2), HorizontalAlignment = HorizontalAlignment.Center
                };
                var caption = Ui.Text(string.IsNullOrEmpty(step.ParentName) ? step.Group.Name : step.ParentName + " · " + step.Group.Name, 12, false, "Ink");
                caption.TextWrapping = TextWrapping.NoWrap;
                caption.TextTrimming = TextTrimming.CharacterEllipsis;
                caption.TextAlignment = TextAlignment.Center;
                if (_restaurant) caption.MaxWidth = 180;
                var count = Ui.Text("", 12, false, "Ink");
                count.TextAlignment = TextAlignment.Center;
                FrameworkElement content;
                Border? surface = null;
                if (_compactRestaurant)
                {
                    number.FontSize = 14;
                    number.VerticalAlignment = VerticalAlignment.Center;
                    circle.Width = circle.Height = 28;
                    circle.CornerRadius = new(14);
                    circle.BorderThickness = new(1);
                    circle.Margin = new(0, 0, 9, 0);
                    circle.HorizontalAlignment = HorizontalAlignment.Left;
                    circle.VerticalAlignment = VerticalAlignment.Center;
                    caption.FontSize = 14;
                    caption.FontWeight = FontWeights.SemiBold;
                    caption.TextAlignment = TextAlignment.Left;
                    caption.ToolTip = caption.Text;
                    count.FontSize = 12;
                    count.TextAlignment = TextAlignment.Left;
                    count.Margin = new(0, 3, 0, 0);
                    var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    labels.Children.Add(caption);
                    labels.Children.Add(count);
                    var row = new Grid();
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition());
                    row.Children.Add(circle);
                    Grid.SetColumn(labels, 1);
                    row.Children.Add(labels);
                    surface = new Border
                    {
                        Child = row, Height = 64, Padding = new(9, 7, 9, 7), CornerRadius = new(9), BorderThickness = new(2)
                    };
                    content = surface;
                }
                else
                {
                    var labels = new StackPanel { Margin = new(8, 3, 8, 0) };
                    labels.Children.Add(circle);
                    labels.Children.Add(caption);
                    labels.Children.Add(count);
                    var cell = new Grid { Background = Brushes.Transparent };
                    var rail = new Grid
                    {
                        Height = 2, VerticalAlignment = VerticalAlignment.Top, Margin = new(index == 0 ? 0 : -6, 20, 0, 0)
                    };
                    rail.ColumnDefinitions.Add(new ColumnDefinition());
                    rail.ColumnDefinitions.Add(new ColumnDefinition());
                    var before = new Border
                    {
                        Background = Ui.Brush("#107C41"), Visibility = index == 0 ? Visibility.Hidden : Visibility.Visible
                    };
                    var after = new Border
                    {
                        Background = Ui.Brush("#107C41"),
                        Visibility = index + 1 == _navigation.Steps.Count ? Visibility.Hidden : Visibility.Visible
                    };
                    rail.Children.Add(before);
                    Grid.SetColumn(after, 1);
                    rail.Children.Add(after);
                    cell.Children.Add(rail);
                    cell.Children.Add(labels);
                    content = cell;
                }
                // Clicking a step visits its group by key and re-renders only when the navigation
                // reports that the visit happened.
                var button = Ui.Button(caption.Text, () => { if (!Blocked && _navigation.Visit(key)) Render(); }, "slate", null, 14);
                button.Content = content;
                button.MinWidth = _compactRestaurant ? 132 : 96;
                button.Height = _compactRestaurant ? 64 : 78;
                button.Padding = new(0);
                if (_compactRestaurant) button.Width = 140;
                // Only the first step has no left margin, which gives the 6-pixel spacing that
                // ApplyLayout assumes when it divides the tracker width.
                button.Margin = new(_stepTiles.Count == 0 ? 0 : 6, 0, 0, 0);
                button.Background = Brushes.Transparent;
                button.BorderThickness = new(0);
                button.BorderBrush = Brushes.Transparent;
                var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
                presenter.SetBinding(ContentPresenter.ContentProperty, new Binding("Content") { RelativeSource = RelativeSource.TemplatedParent });
                // A template with only a content presenter leaves all visuals to the content built
                // above.
                button.Template = new ControlTemplate(typeof(Button)) { VisualTree = presenter };
                if (surface is not null)
                {
                    var card = surface;
                    var stepIndex = index;
                    // The compact card shows focus with the text color and, on losing focus,
                    // returns to the accent color if its step is current, otherwise to the border
                    // color.
                    button.GotKeyboardFocus += (_, _) => card.BorderBrush = Ui.Brush(Palette.Text);
                    button.LostKeyboardFocus += (_, _) => card.BorderBrush = _navigation.Step == stepIndex
                        ? (Brush)FindResource("Accent")
                        : Ui.Brush(Palette.Border);
                }
                else
                {
                    button.GotKeyboardFocus += (_, _) => circle.BorderThickness = new Thickness(4);
                    button.LostKeyboardFocus += (_, _) => circle.BorderThickness = new Thickness(2);
                }
                _steps.Children.Add(button);
                _stepTiles.Add(new Step(key, button, circle, number, caption, count, surface));
            }
        }
        for (var index = 0; index < _stepTiles.Count; index++)
        {
            var tile = _stepTiles[index];
            var step = _navigation.Steps[index];
            var current = index == _navigation.Step;
            var completed = _navigation.Completed(step.Group);
            // A step button is enabled only when the navigation allows visiting that index.
            tile.Button.IsEnabled = _navigation.CanVisit(index);
            if (tile.Surface is { } surface)
            {
                surface.Background = Ui.Brush(current ? Palette.Selection : Palette.PanelTop);
                surface.BorderBrush = tile.Button.IsKeyboardFocused
                    ? Ui.Brush(Palette.Text)
                    : current ? (Brush)FindResource("Accent") : Ui.Brush(Palette.Border);
                tile.Circle.Background = Ui.Brush(completed && !current ? "#107C41" : Palette.PanelBottom);
                tile.Circle.BorderBrush = Ui.Brush(completed && !current ? "#107C41" : current ? Palette.SelectionText : Palette.Border);
                // Completed steps other than the current one show a check mark instead of their
                // number.
                tile.Number.Text = completed && !current ? "✓" : (index + 1).ToString(CultureInfo.InvariantCulture);
                tile.Number.Foreground = Ui.Brush(completed && !current ? "#FFFFFF" : Palette.Text);
                tile.Caption.Foreground = Ui.Brush(current ? Palette.SelectionText : Palette.Text);
                tile.Count.Foreground = Ui.Brush(current ? Palette.SelectionText : Palette.Muted);
                tile.Caption.FontWeight = FontWeights.SemiBold;
                tile.Count.FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
            }
            else
            {
                tile.Circle.Background = Ui.Brush(current ? Palette.Selection : completed ? "#107C41" : Palette.PanelBottom);
                tile.Circle.BorderBrush = Ui.Brush(completed && !current ? "#107C41" : Palette.Text);
                tile.Number.Foreground = Ui.Brush(current ? Palette.SelectionText : completed ? "#FFFFFF" : Palette.Text);
                tile.Caption.FontWeight = tile.Count.FontWeight = current ? FontWeights.Bold : FontWeights.Normal;
            }
            // Counts selected options of the step's own group only, so options chosen in nested
            // groups are not included.
            tile.Count.Text = step.Group.Options.Count(option => _navigation.Selection.IsSelected(option.Key))
                .ToString(CultureInfo.InvariantCulture) + " selected";
            Automation.AutomationProperties.SetName(tile.Button, tile.Caption.Text + ", " + tile.Count.Text + (completed ? ", completed" : ""));
            Automation.AutomationProperties.SetItemStatus(tile.Button, current ? "Current step" : completed ? "Completed" : "");
        }
        _tracker.Visibility = _stepTiles.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // An empty tracker collapses its row to zero so the options take the space.
        _body.SetRow(1, new GridLength(_stepTiles.Count == 0 ? 0 : _compactRestaurant ? 70 : _restaurant ? 90 : 78));
        // Deferred to Loaded priority so RevealStep measures the buttons after the new tracker
        // content has been laid out.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(RevealStep));
    }

    /// <summary>
    /// Scrolls the tracker just enough to show the current step in full; for example an origin of
    /// -30 scrolls left by 30, and a 140-wide button at 500 in a 600-wide viewport scrolls right by
    /// 40.
    /// </summary>
    private void RevealStep()
    {
        if (_closed || !IsLoaded || _navigation.Step >= _stepTiles.Count) return;
        var button = _stepTiles[_navigation.Step].Button;
        var origin = button.TranslatePoint(default, _tracker);
        if (origin.X < 0)
        {
            _tracker.ScrollToHorizontalOffset(_tracker.HorizontalOffset + origin.X);
            return;
        }
        if (origin.X + button.ActualWidth > _tracker.ViewportWidth)
            _tracker.ScrollToHorizontalOffset(_tracker.HorizontalOffset + origin.X + button.ActualWidth - _tracker.ViewportWidth);
    }

    /// <summary>
    /// Applies photo visibility and mode button styles, and on a mode or group change cancels the
    /// current load, clears every tile image and starts a new load generation.
    /// </summary>
    private void RefreshPhotos(bool groupChanged)
    {
        var photos = PhotosEnabled;
        var modeChanged = _shownPhotos != photos;
        _shownPhotos = photos;
        _heroFrame.Visibility = HeroEnabled ? Visibility.Visible : Visibility.Collapsed;
        foreach (var tile in _tiles)
        {
            tile.Photo.Visibility = photos ? Visibility.Visible : Visibility.Collapsed;
            // Tiles in text mode get a taller text area outside restaurant layouts, 44 against 36,
            // since no photo adds height.
            tile.Copy.MinHeight = _compactRestaurant ? 32 : _restaurant ? 46 : photos ? 36 : 44;
        }
        // Photo mode cannot be entered in SuperLite, while text mode only needs photos to be
        // allowed.
        _photosMode.IsEnabled = _allowPhotos && !Ui.Appearance.SuperLite;
        _textMode.IsEnabled = _allowPhotos;
        foreach (var (button, active) in new[] { (_photosMode, photos), (_textMode, !photos) })
        {
            button.Background = Ui.Brush(active && !Ui.Appearance.SuperLite ? Palette.Selection : Palette.PanelTop);
            button.Foreground = Ui.Brush(active && !Ui.Appearance.SuperLite ? Palette.SelectionText : Palette.Text);
            button.BorderBrush = Ui.Brush(Palette.Text);
            button.BorderThickness = new(active ? 4 : 2);
            if (button.Content is TextBlock icon) icon.Foreground = button.Foreground;
            Automation.AutomationProperties.SetItemStatus(button, active ? "Selected" : "Not selected");
        }
        if (modeChanged || groupChanged)
        {
            _photos?.Cancel();
            foreach (var tile in _tiles) tile.Image.Source = null;
            // A new generation makes results still arriving from the cancelled batch fail the
            // Complete check.
            var generation = _photoProgress.Begin(photos, _tiles.Count);
            UpdatePhotoProgress();
            // An array snapshot is passed so a later rebuild of the tile list cannot change which
            // tiles this batch fills.
            if (photos && _tiles.Count > 0) LoadPhotos(_shownGroup, _tiles.ToArray(), generation);
        }
        foreach (var tile in _tiles) PaintTile(tile);
    }

    /// <summary>
    /// The slot stays visible whenever photos are on, while the bar and text switch between Visible
    /// and Hidden, so the checklist below never moves when loading starts or ends.
    /// </summary>
    private void UpdatePhotoProgress()
    {
        _progressSlot.Visibility = PhotosEnabled ? Visibility.Visible : Visibility.Collapsed;
        _progress.Visibility = _progressText.Visibility =
            PhotosEnabled && _photoProgress.Loading ? Visibility.Visible : Visibility.Hidden;
        _progress.Value = _photoProgress.Value;
        _progressText.Text = $"Loading photos… {_photoProgress.Completed} / {_photoProgress.Total}";
    }

    /// <summary>
    /// Loads every tile photo at most two at a time, decoding off the UI thread at size 256, and
    /// posts each result back to the dispatcher; a load that throws one of the listed errors leaves
    /// that tile on its placeholder.
    /// </summary>
    private async void LoadPhotos(string? group, Tile[] tiles, long generation)
    {
        // Linking to the lifetime token means Dispose also stops this batch, and the batch can be
        // stopped by itself when the group or mode changes.
        var request = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _photos = request;
        try
        {
            await Parallel.ForEachAsync(Enumerable.Range(0, tiles.Length),
                new ParallelOptions { MaxDegreeOfParallelism = 2, CancellationToken = request.Token },
                async (index, token) =>
                {
                    BitmapSource? photo = null;
                    try
                    {
                        photo = await Task.Run(() => Ui.Bitmap(_photoPath(tiles[index].Option.Image), 256), token);
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException
                        or ArgumentException or FormatException or InvalidOperationException)
                    {
                    }
                    // Checked after decoding so a result for a cancelled batch is never posted to
                    // the UI.
                    token.ThrowIfCancellationRequested();
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // A photo is applied only if the panel is open, the batch is current, the
                        // same group is shown, photos are still on and the progress tracker
                        // accepts this index for this generation.
                        if (_closed || request.IsCancellationRequested || _shownGroup != group || !PhotosEnabled
                            || !_photoProgress.Complete(generation, index)) return;
                        tiles[index].Image.Source = photo;
                        UpdatePhotoProgress();
                    });
                });
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // The progress bar is finished only for a batch that ran to the end for the group and
            // mode still on screen.
            if (!_closed && !request.IsCancellationRequested && _shownGroup == group && PhotosEnabled && _photoProgress.Finish(generation))
                UpdatePhotoProgress();
            // A newer batch may already have replaced this one, so the field is cleared only if it
            // still points here.
            if (_photos == request) _photos = null;
            request.Dispose();
        }
    }

    /// <summary>
    /// Decodes the product photo off the UI thread and sets it only if the panel is still open and
    /// the hero is enabled; cancellation and the listed load errors leave the placeholder showing.
    /// </summary>
    private async void LoadHero(string name)
    {
        var token = _lifetime.Token;
        try
        {
            var photo = await Task.Run(() => Ui.Bitmap(_photoPath(name), 256), token);
            if (!_closed && !token.IsCancellationRequested && HeroEnabled) _hero.Source = photo;
        }
        catch (Exception error) when (error is OperationCanceledException or IOException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException or FormatException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// While a detail press is ready, the tile's price line reads "Item detail" with an accent
    /// border; when it ends, the price text comes back and PaintTile restores the border.
    /// </summary>
    private void DetailReady(Button button, bool ready)
    {
        var tile = _tiles.FirstOrDefault(item => item.Button == button);
        if (tile is null) return;
        tile.Price.Text = ready ? "Item detail" : Price(tile.Option.Price);
        if (ready)
        {
            button.BorderBrush = (Brush)FindResource("Accent");
            return;
        }
        PaintTile(tile);
    }

    /// <summary>
    /// Remembers the tile so focus can return to it, cancels the press, and hands the host a
    /// preview built from the option's id, name, price, photo path and code.
    /// </summary>
    private void OpenDetail(Button button)
    {
        if (Blocked) return;
        var tile = _tiles.FirstOrDefault(item => item.Button == button);
        if (tile is null) return;
        _detailOrigin = button;
        _press.Cancel();
        _detail(new PreviewProduct(tile.Option.ItemId, tile.Option.Name, tile.Option.Price,
            _photoPath(tile.Option.Image), tile.Option.Name) { Code = tile.Option.Code });
    }

    /// <summary>
    /// Called by the host when the detail view opens or closes; while open, Blocked stops every
    /// action, and closing it returns focus to the panel.
    /// </summary>
    internal void SetDetailOpen(bool open)
    {
        if (_closed) return;
        _detailOpen = open;
        _press.Cancel();
        if (!open) RestoreFocus();
    }

    /// <summary>
    /// Runs at Input priority so focus moves after the closing view has gone; it goes back to the
    /// tile that opened the detail if it is still shown and enabled, otherwise to the option
    /// scroller.
    /// </summary>
    internal void RestoreFocus()
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (Blocked) return;
            var button = _detailOrigin;
            if (button is not null && button.IsVisible && button.IsEnabled && _tiles.Any(tile => tile.Button == button))
            {
                button.Focus();
                return;
            }
            _scroll.Focus();
        }));
    }

    /// <summary>
    /// Escape cancels the whole panel, but not while a detail is open, so it can close the detail.
    /// </summary>
    private void PanelKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !_detailOpen)
        {
            e.Handled = true;
            Finish(null);
        }
    }

    /// <summary>
    /// Lays out at once with the real size on first load, then queues another pass in case the size
    /// settles after loading.
    /// </summary>
    private void PanelLoaded(object sender, RoutedEventArgs e)
    {
        ApplyLayout();
        _laidOutWidth = ActualWidth;
        _laidOutHeight = ActualHeight;
        _laidOutRevision = _layoutRevision;
        QueueLayout();
        RestoreFocus();
    }

    private void PanelSizeChanged(object sender, SizeChangedEventArgs e) => QueueLayout();

    /// <summary>
    /// Stopping and restarting the timer restarts the 90 ms interval, so a burst of changes
    /// produces one layout pass.
    /// </summary>
    private void QueueLayout()
    {
        if (_closed) return;
        _layoutTimer.Stop();
        _layoutTimer.Start();
    }

    /// <summary>
    /// Skips the pass when the size moved by less than half a pixel and no new revision arrived
    /// since the last layout.
    /// </summary>
    private void LayoutTimerTick(object? sender, EventArgs e)
    {
        _layoutTimer.Stop();
        if (_closed) return;
        if (Math.Abs(ActualWidth - _laidOutWidth) < 0.5 && Math.Abs(ActualHeight - _laidOutHeight) < 0.5
            && _laidOutRevision == _layoutRevision) return;
        // The revision is read before layout, so a revision bumped while layout runs is not marked
        // as done.
        var revision = _layoutRevision;
        ApplyLayout();
        _laidOutWidth = ActualWidth;
        _laidOutHeight = ActualHeight;
        _laidOutRevision = revision;
    }

    /// <summary>
    /// Sizes everything from the panel's actual size; for example at 1000 by 900 with photos on and
    /// no restaurant or kiosk, the panel is compact because width is at most 1100, optionWidth is
    /// 1000 - 16 - 18 = 966, fit is (966 + 8) / (125 + 8) = 7 columns, tiles are about 131 wide and
    /// photos 66 high.
    /// </summary>
    private void ApplyLayout()
    {
        var width = ActualWidth;
        var height = ActualHeight;
        // Before the panel has a size there is nothing to measure, so layout waits for a later
        // pass.
        if (width <= 0 || height <= 0) return;
        var windowHeight = Window.GetWindow(this)?.ActualHeight ?? height;
        // Using the smaller of the panel height and its window height keeps sizing sensible when
        // the panel is taller than the window.
        var available = Math.Min(height, windowHeight);
        var compact = _compactRestaurant || available <= 820 || width <= 1100;
        _body.Margin = compact
            ? new Thickness(_restaurant ? 6 : 8)
            : _restaurant ? new Thickness(10) : new Thickness(12, 6, 12, 6);
        _body.SetSpacing(0, compact ? 5 : _restaurant ? 10 : 8);
        var optionWidth = Math.Max(1d, width - _body.Margin.Left - _body.Margin.Right - 18);
        _options.Gap = optionWidth <= 400 && !_restaurant ? 6 : 8;
        var target = _kiosk ? 230 : _restaurant ? compact ? 125 : 170 : PhotosEnabled ? compact ? 125 : 230 : compact ? 125 : 190;
        // Fit counts how many target-width tiles plus gaps fill the width, then it is clamped
        // between the minimum column count for the width (2, 3 or 4) and the mode's maximum.
        var fit = Math.Max(1, (int)((optionWidth + _options.Gap) / (target + _options.Gap)));
        var minimumColumns = optionWidth <= 400 ? 2 : optionWidth >= 500 ? 4 : 3;
        var maximumColumns = _kiosk ? 4 : _restaurant ? 8 : 7;
        _options.Columns = _tiles.Count == 0 ? 1 : Math.Clamp(fit, minimumColumns, maximumColumns);
        var tileWidth = Math.Max(0d, (optionWidth - _options.Gap * (_options.Columns - 1)) / _options.Columns);
        // Photo height scales with tile width, 0.52 of it when compact and 0.68 otherwise, clamped
        // to 48 to 96 when compact, 64 to 132 when the height is at most 740, and 64 to 184
        // otherwise.
        var photoHeight = Math.Round(Math.Clamp(Math.Max(0d, tileWidth - 4) * (compact ? 0.52 : 0.68),
            compact ? 48 : 64, compact ? 96 : available <= 740 ? 132 : 184));
        foreach (var tile in _tiles)
        {
            tile.Photo.Height = photoHeight;
            tile.Button.MinHeight = compact
                ? PhotosEnabled ? photoHeight + 40 : 52
                : _restaurant ? PhotosEnabled ? photoHeight + 42 : 54 : PhotosEnabled ? photoHeight + 54 : 62;
            if (compact)
            {
                tile.Copy.Margin = new(5, 3, 5, 3);
                tile.Copy.MinHeight = 32;
            }
            else
            {
                tile.Copy.Margin = _restaurant ? new Thickness(9, 7, 9, 7) : new Thickness(6, 4, 6, 4);
                tile.Copy.MinHeight = _restaurant ? 46 : PhotosEnabled ? 36 : 44;
            }
            tile.Name.FontSize = compact
                ? Math.Clamp(tileWidth * 0.105, 11, 13)
                : _restaurant ? Math.Clamp(width * 0.02, 13, 16) : Math.Clamp(width * 0.025, 12, 14);
            tile.Name.LineHeight = tile.Name.FontSize * 1.2;
            // In text mode names are capped at two lines with an ellipsis, since no photo sets the
            // tile height.
            tile.Name.MaxHeight = PhotosEnabled ? double.PositiveInfinity : tile.Name.LineHeight * 2;
            tile.Name.TextTrimming = TextTrimming.CharacterEllipsis;
            tile.Price.FontSize = compact
                ? Math.Clamp(tileWidth * 0.09, 10, 12)
                : _restaurant ? Math.Clamp(width * 0.017, 12, 14) : 12;
        }
        // The hero takes 13% of the available height when compact and 19% otherwise; for example
        // 900 gives 117, clamped to 84 when compact.
        var hero = compact ? Math.Clamp(available * 0.13, 64, 84) : Math.Clamp(available * 0.19, 112, 172);
        _heroFrame.Width = _heroFrame.Height = hero;
        _summary.MaxHeight = height * (compact ? 0.34 : 0.46);
        // When photos are allowed but the hero is hidden or the panel is narrow, the summary is
        // pushed down 48 pixels so the mode switch overlaid at the top right does not cover the
        // product name.
        _summaryContent.Margin = new Thickness(0, _allowPhotos && (!HeroEnabled || optionWidth <= 360) ? 48 : 0, 0, 0);
        _product.MaxWidth = Math.Max(60, optionWidth * 0.65);
        _product.FontSize = compact ? 13 : _restaurant ? Math.Clamp(width * 0.024, 17, 22) : optionWidth <= 400 ? 15 : 17;
        _productDetails.SetSpacing(compact ? 6 : optionWidth <= 400 ? 7 : 12, 0);
        _units.SetRow(0, new GridLength(compact ? 34 : 44));
        _units.SetSpacing(compact ? 3 : 4, 0);
        _less.Width = _more.Width = compact ? 34 : double.NaN;
        _less.Height = _more.Height = compact ? 34 : double.NaN;
        _less.FontSize = _more.FontSize = compact ? 19 : 24;
        _quantity.FontSize = compact ? 15 : 19;
        _quantity.MinWidth = compact ? 24 : 32;
        _photosMode.MinWidth = _photosMode.MinHeight = _textMode.MinWidth = _textMode.MinHeight = compact ? 36 : 44;
        _photosMode.Width = _photosMode.Height = _textMode.Width = _textMode.Height = compact ? 36 : 44;
        _photosMode.FontSize = _textMode.FontSize = compact ? 20 : 24;
        var trackerWidth = Math.Max(0d, width - _body.Margin.Left - _body.Margin.Right - 2);
        // Step width divides the tracker width among the steps after 6-pixel gaps, but never below
        // 96; for example 700 pixels and 4 steps gives (700 - 18) / 4 = 170.5.
        var stepWidth = _stepTiles.Count == 0 ? 96 : Math.Max(96, (trackerWidth - 6 * (_stepTiles.Count - 1)) / _stepTiles.Count);
        foreach (var step in _stepTiles)
        {
            if (_compactRestaurant)
            {
                step.Button.MinWidth = 132;
                step.Button.Width = Math.Clamp(stepWidth, 132, 150);
                step.Button.Height = 64;
                step.Circle.Width = step.Circle.Height = 28;
                step.Circle.CornerRadius = new(14);
                step.Number.FontSize = 14;
                step.Caption.FontSize = 14;
                step.Count.FontSize = 12;
            }
            else
            {
                step.Button.MinWidth = _restaurant ? stepWidth : compact ? 82 : 96;
                step.Button.Height = compact ? 52 : 78;
                step.Circle.Width = step.Circle.Height = compact ? 24 : 34;
                step.Circle.CornerRadius = new(compact ? 12 : 17);
                step.Number.FontSize = compact ? 12 : 17;
                step.Caption.FontSize = compact ? 10 : 12;
                step.Count.FontSize = compact ? 9 : 12;
            }
        }
        // The same row heights as RefreshSteps, plus a shorter 54-pixel row for compact layouts
        // outside restaurant mode.
        _body.SetRow(1, new GridLength(_stepTiles.Count == 0 ? 0 : _compactRestaurant ? 70 : compact ? 54 : _restaurant ? 90 : 78));
        _back.MinHeight = _next.MinHeight = _compactRestaurant ? 60 : compact ? 34 : 48;
        _back.MinWidth = _next.MinWidth = _compactRestaurant ? 0 : compact ? 90 : 108;
        _back.FontSize = _next.FontSize = _compactRestaurant ? width < 580 ? 14 : 18 : compact ? 14 : 17;
        _back.Padding = _next.Padding = _compactRestaurant
            ? new Thickness(width < 580 ? 4 : 12, 8, width < 580 ? 4 : 12, 8)
            : compact ? new Thickness(12, 4, 12, 4) : new Thickness(22, 10, 22, 10);
        if (_compactRestaurant)
        {
            // In compact restaurant mode Cancel and DONE copy the font size and padding of Next so
            // the action row stays even.
            _cancel.FontSize = _accept.FontSize = _next.FontSize;
            _cancel.MinHeight = _accept.MinHeight = 60;
            _cancel.Padding = _accept.Padding = _next.Padding;
            foreach (var button in new[] { _back, _next })
            {
                if (button.Content is TextBlock label)
                {
                    label.LineHeight = width < 580 ? 16 : 20;
                    label.MaxHeight = label.LineHeight * 2;
                }
            }
            if (_currentGroup is not null)
            {
                _currentGroup.FontSize = width < 580 ? 12 : 16;
                _currentGroup.LineHeight = width < 580 ? 14 : 18;
                _currentGroup.MaxHeight = _currentGroup.LineHeight * 2;
            }
        }
        _back.BorderThickness = _next.BorderThickness = new Thickness(1);
        _back.SetResourceReference(Control.BorderBrushProperty, _compactRestaurant ? "Button.blue.Edge" : "Button.slate.Edge");
        _next.SetResourceReference(Control.BorderBrushProperty, "Button.blue.Edge");
        PaintNavigationTones();
        _back.MaxWidth = _next.MaxWidth = _compactRestaurant ? double.PositiveInfinity : Math.Max(108, width * 0.46);
        RevealStep();
    }

    /// <summary>
    /// Stops earlier animations and resets position and opacity, then, outside compact restaurant
    /// mode and only when loaded with motion on, slides the options up 8 pixels over 190 ms while
    /// fading from 0.76 over 170 ms.
    /// </summary>
    private void AnimateGroup()
    {
        _transition.BeginAnimation(TranslateTransform.YProperty, null);
        _options.BeginAnimation(UIElement.OpacityProperty, null);
        _transition.Y = 0;
        _options.Opacity = 1;
        if (_compactRestaurant || !IsLoaded || !Ui.MotionEnabled) return;
        _transition.Y = 8;
        _options.Opacity = 0.76;
        _transition.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(190))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            },
            HandoffBehavior.SnapshotAndReplace);
        _options.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0.76, 1, TimeSpan.FromMilliseconds(170))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            },
            HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Asks the selection to confirm and finishes with the keys, quantity and extra counts; a
    /// listed exception leaves the panel open and shows its message in the status and on DONE.
    /// </summary>
    private void Confirm()
    {
        if (Blocked) return;
        try
        {
            var keys = _navigation.Selection.Confirm();
            PruneExtraCounts();
            // Extra counts are sent only when some group enables extras or a saved count exists,
            // otherwise null; the counts are copied so later changes inside the panel cannot reach
            // the result.
            var extras = _optionGroups.Values.Any(group => group.XtraAdons == 1) || _existingExtraKeys.Count != 0
                ? new ReadOnlyDictionary<string, int>(new Dictionary<string, int>(_extraCounts, StringComparer.Ordinal))
                : null;
            Finish(new ModifierChoice(keys, _navigation.Quantity) { ExtraCounts = extras });
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or InvalidDataException)
        {
            _status.Text = error.Message;
            Automation.AutomationProperties.SetHelpText(_accept, error.Message);
        }
    }

    /// <summary>
    /// Sets the answer first and then disposes; a second call finds the panel closed and does
    /// nothing.
    /// </summary>
    private void Finish(ModifierChoice? result)
    {
        if (_closed) return;
        _answer.TrySetResult(result);
        Dispose();
    }

    /// <summary>
    /// Can be called more than once; it stops the timer, the press helper and all photo loads,
    /// releases the photos, detaches events, and completes Answer with null if no result was set.
    /// </summary>
    public void Dispose()
    {
        if (_closed) return;
        _closed = true;
        _layoutTimer.Stop();
        _layoutTimer.Tick -= LayoutTimerTick;
        _press.Dispose();
        _photos?.Cancel();
        _lifetime.Cancel();
        _lifetime.Dispose();
        _transition.BeginAnimation(TranslateTransform.YProperty, null);
        _hero.Source = null;
        foreach (var tile in _tiles) tile.Image.Source = null;
        Loaded -= PanelLoaded;
        SizeChanged -= PanelSizeChanged;
        PreviewKeyDown -= PanelKeyDown;
        _answer.TrySetResult(null);
    }

    /// <summary>
    /// Holds every element of one option tile that PaintTile, RefreshPhotos and ApplyLayout update;
    /// the five extra fields are null when the tile has no count stepper.
    /// </summary>
    private sealed record Tile(
        PosModifierOption Option, Button Button, Image Image, Border Photo, TextBlock Name,
        TextBlock Price, Border Selected, Border Highlight, Grid Copy, Grid? ExtraPanel,
        Button? ExtraLess, Button? ExtraMore, TextBlock? ExtraCount, TextBlock? ExtraPrice);
    /// <summary>
    /// Holds the parts of one tracker step; Surface is set only in compact restaurant mode, and
    /// RefreshSteps uses it to choose how the step is painted.
    /// </summary>
    private sealed record Step(string Key, Button Button, Border Circle, TextBlock Number, TextBlock Caption, TextBlock Count, Border? Surface = null);
}
