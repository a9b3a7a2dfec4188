/*
 * Lays out and drives the product catalog area of the sale window: a two-column grid of top-level
 * menu section buttons beside the product pages, a toolbar that switches into an à la carte
 * heading, background photo decoding for product tiles, and a short entrance animation.
 * RefreshProductSections rebuilds the section buttons only when the session object changes, then
 * reapplies visibility, column widths and sizing, and RefreshProductSectionState enables and
 * highlights each button from shared flags such as _onProducts, _modal, _working and
 * _catalogRequest. Sizes come from a viewport scale factor clamped to fixed ranges. PreparePhotos
 * decodes images one at a time off the UI thread, drops results from a stale catalog generation,
 * and restarts itself if asked again while running.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Recomputes every scale-dependent size from the current window size, so it can be called
    /// again after resizes or photo-mode changes. For example, a factor of 1.5 gives a search font
    /// of 30, clamped to 24, and 0.7 gives 14, raised to 16.
    /// </summary>
    private void ApplyProductSizing()
    {
        var scale = MainLayoutMetrics.ForViewport(ActualWidth, ActualHeight).Factor;
        ApplyProductSectionSizing(scale);
        _search.FontSize = Math.Clamp(20 * scale, 16, 24);
        if (_productSearchPlaceholder is not null)
            _productSearchPlaceholder.FontSize = _search.FontSize;

        // Photo availability changes after the session workspace/pages are built,
        // so adapt every live page instead of relying on the initial build pass.
        foreach (var page in _productPages)
        {
            page.SetSpacing(Math.Max(6, 8 * scale), Math.Max(6, 8 * scale));
            // Each page is treated as four rows; with photos they share the height equally, and
            // without photos each row is fixed at 48 × scale within 44 to 60.
            for (var row = 0; row < 4; row++)
                page.SetRow(row, _showPhotos
                    ? new GridLength(1, GridUnitType.Star)
                    : new GridLength(Math.Clamp(48 * scale, 44, 60)));
        }
        var keyHeight = Math.Clamp(34 * scale, 30, 42);
        // Only buttons that sit directly inside the keyboard's row panels are resized.
        foreach (var rows in _keyboard.Children.OfType<Panel>())
            foreach (var key in rows.Children.OfType<Button>()) key.Height = keyHeight;
        _productKeyboardBottom?.SetRow(0, new GridLength(keyHeight));
        _productKeyboardBottom?.SetSpacing(4, 0);
        foreach (var (tile, photo, label) in _productTiles)
        {
            photo.Visibility = _showPhotos ? Visibility.Visible : Visibility.Collapsed;
            // Placeholder images are found by their Tag string, so a real photo image in the same
            // panel keeps its own size.
            if (photo.Child is Panel photoPanel)
                foreach (var placeholder in photoPanel.Children.OfType<Image>().Where(image =>
                    image.Tag is string source && source == "ProductPhotoPlaceholder"))
                    placeholder.Width = placeholder.Height = Math.Clamp(38 * scale, 24, 48);
            // With photos the photo row takes the free height and the label row sizes to its
            // content; without photos the photo row is zero and the label fills the tile.
            tile.SetRow(0, _showPhotos ? new GridLength(1, GridUnitType.Star) : new GridLength(0));
            tile.SetRow(1, _showPhotos ? GridLength.Auto : new GridLength(1, GridUnitType.Star));
            // NaN is WPF's automatic height, so without photos the label height follows the tile
            // instead of a fixed band.
            label.Height = _showPhotos ? Math.Clamp(38 * scale, 32, 50) : double.NaN;
            if (label.Child is TextBlock text)
            {
                // The minimum font is 11 with photos and 12 without, since the label then has the
                // whole tile.
                text.FontSize = Math.Clamp(13 * scale, _showPhotos ? 11 : 12, 17);
                text.LineHeight = text.FontSize * 1.2;
            }
        }
    }

    /// <summary>
    /// Async void handler that runs on the UI thread and returns at once when the window is
    /// closing, photos are off, the lite appearance is active, the product view is hidden or no
    /// session exists.
    /// </summary>
    private async void PreparePhotos()
    {
        if (_closing || !_showPhotos || Ui.Appearance.SuperLite ||
            !_onProducts || _original is null)
            return;
        // Only one loader runs at a time; the flag set here is checked in the finally block, which
        // calls this method again once the current run ends.
        if (_photosLoading)
        {
            // Another page became visible while a background decoder was still
            // running, so remember that the currently visible page must be read.
            _photosRestartRequested = true;
            return;
        }

        _photosLoading = true;
        _photosRestartRequested = false;
        UpdateCatalogProgress();
        // Linked to the window lifetime token, so closing cancels the loop; it is kept in
        // _photoRequest only while this run is active.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _photoRequest = request;
        try
        {
            // Captured before any await so results decoded for an older catalog can be recognised
            // and discarded.
            var generation = _catalogGeneration;
            if (_photoFailureGeneration != generation)
            {
                // A new filter or page size creates a new product set. Reuse the
                // decoded image cache, but do not preserve failures for products
                // from the previous search or page-size preference.
                _unavailablePhotos.Clear();
                _photoFailureGeneration = generation;
            }
            // Keeps recorded failures only for photos still in the current product set, so the set
            // does not grow across searches.
            _unavailablePhotos.IntersectWith(_catalogProducts.Select(product => product.Photo));
            // Each product's page is _catalogFirstPage + index / _catalogPageSize; with a page
            // size of 12 and first page 3, index 25 lands on page 5. Sorting on the false/true
            // comparison puts the visible page first, and the stable sort keeps the original order
            // within each group.
            var products = _catalogProducts
                .Select((product, index) => (Product: product, Page: _catalogFirstPage + index / _catalogPageSize))
                .OrderBy(item => item.Page != _catalogPage)
                .Select(item => item.Product)
                .ToArray();
            foreach (var product in products)
            {
                if (_closing || request.IsCancellationRequested || !_showPhotos || !_onProducts) return;
                // Skips photos already cached, photos that failed in this generation, and products
                // with an empty photo path.
                if (_photos.ContainsKey(product.Photo) ||
                    _unavailablePhotos.Contains(product.Photo) || product.Photo.Length == 0) continue;
                BitmapSource? image;
                // Decodes at 240 off the UI thread; the token only stops the task from starting,
                // so a decode already running finishes and is then ignored by the checks below.
                try { image = await Task.Run(() => Ui.Bitmap(product.Photo, 240), request.Token); }
                catch (Exception exception) when (exception is IOException or
                    UnauthorizedAccessException or NotSupportedException or
                    ArgumentException or InvalidOperationException)
                {
                    // A corrupt or deleted image is cosmetic. Show the label
                    // fallback and keep checkout/reporting independent of art.
                    image = null;
                }
                // Returning here when the generation changed drops this image instead of caching
                // it under a product set that is no longer shown.
                if (_closing || request.IsCancellationRequested || generation != _catalogGeneration) return;
                if (image is null)
                {
                    // Recording the failure stops the same file from being retried until the
                    // catalog generation changes.
                    _unavailablePhotos.Add(product.Photo);
                    continue;
                }
                _photos[product.Photo] = image;
                // Several live tiles can share one photo path, so every matching view gets the
                // decoded image.
                foreach (var view in _images.Where(x => x.Product.Photo == product.Photo))
                    view.Photo.Source = image;
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Flags are cleared before the progress update so it reports an idle loader, and
            // before the restart so the new call is not turned away by the busy check.
            _photosLoading = false;
            _photoRequest = null;
            UpdateCatalogProgress();
            if (_photosRestartRequested) PreparePhotos();
        }
    }

    /// <summary>
    /// Builds the product view header: the à la carte title in column 0 and the keyboard toggle in
    /// column 1 of a heading grid, placed above the toolbar, with the whole block in row 0 of the
    /// products grid. The heading starts collapsed and RefreshAlaCarteProductToolbar shows it while
    /// à la carte is open.
    /// </summary>
    private void BuildProductViewChrome(FrameworkElement toolbar)
    {
        _productAlaCarteTitle.TextWrapping = TextWrapping.Wrap;
        _productAlaCarteTitle.TextTrimming = TextTrimming.CharacterEllipsis;
        Ui.Put(_productAlaCarteHeading, _productAlaCarteTitle, 0, 0);
        _productAlaCarteKeyboard = Ui.Button("Show Keyboard", ToggleProductKeyboard,
            "slate");
        _productAlaCarteKeyboard.MinWidth = 112;
        _productAlaCarteKeyboard.Height = 44;
        _productAlaCarteKeyboard.Padding = new Thickness(12, 0, 12, 0);
        Ui.Put(_productAlaCarteHeading, _productAlaCarteKeyboard, 0, 1);
        _productAlaCarteHeading.Visibility = Visibility.Collapsed;
        Ui.Put(_productViewChrome, _productAlaCarteHeading, 0, 0);
        Ui.Put(_productViewChrome, toolbar, 1, 0);
        Ui.Put(_products, _productViewChrome, 0, 0);
    }

    /// <summary>
    /// Sets up a three-column grid for section buttons, two equal star columns around a 5-pixel
    /// gutter, puts its scroller in column 0 of the product area and the pager in column 1, then
    /// fills it through RefreshProductSections.
    /// </summary>
    private void BuildProductSections()
    {
        // The entrance animation moves this transform, so it must be attached before
        // CompleteProductEntrance runs.
        _productArea.RenderTransform = _productEntrance;
        _productSectionButtons.ColumnDefinitions.Add(new()
        {
            Width = new GridLength(1, GridUnitType.Star),
        });
        _productSectionButtons.ColumnDefinitions.Add(new() { Width = new GridLength(5) });
        _productSectionButtons.ColumnDefinitions.Add(new()
        {
            Width = new GridLength(1, GridUnitType.Star),
        });
        _productSectionButtons.VerticalAlignment = VerticalAlignment.Top;
        _productSectionScroll.Content = _productSectionButtons;
        AutomationProperties.SetName(_productSectionScroll, "Product menu sections");

        Ui.Put(_productArea, _productSectionScroll, 0, 0);
        Ui.Put(_productArea, _pager, 0, 1);
        RefreshProductSections();
    }

    private void SelectProductSection(PosMenu menu)
    {
        // Refreshing first matters because a session change resets the selection to null; setting
        // it afterwards keeps the new choice.
        RefreshProductSections();
        _selectedProductSection = menu.Id;
        RefreshProductSectionState();
    }

    private void RefreshProductSections()
    {
        // Buttons and selection are rebuilt only when the session object itself changes; the same
        // session keeps its buttons and highlight.
        if (!ReferenceEquals(_productSectionsSession, _original))
        {
            _productSectionsSession = _original;
            _selectedProductSection = null;
            if (_original is { } photoSession)
            {
                // Photos stay on unless the lite appearance is active or the setting parses as
                // false, so "False" turns them off while a missing or unparseable value leaves
                // them on.
                _showPhotos = !Ui.Appearance.SuperLite &&
                    (!bool.TryParse(photoSession.UserSettings.Get(
                        "pos-catalog-show-photos"), out var requested) || requested);
                RefreshPhotoMode();
            }
            _productSections.Clear();
            _productSectionButtons.Children.Clear();
            _productSectionButtons.RowDefinitions.Clear();
            // Takes up to 20 root menus (Parent 0), à la carte folders first because descending
            // order on a bool puts true first, then by id; the list is empty when menu sections
            // are off or no menu exists.
            var menus = _original?.Installation.MenuSections is true
                ? _original.Installation.Menu?
                    .Where(menu => menu.Parent == 0)
                    .OrderByDescending(menu => menu.AlaCarteFolder)
                    .ThenBy(menu => menu.Id)
                    .Take(20)
                    .ToArray() ?? Array.Empty<PosMenu>()
                : Array.Empty<PosMenu>();
            // The menu's Color picks one of these ten names; the remainder is taken before
            // Math.Abs, so -3 becomes 3 and every result stays within 0 to 9.
            var fallbackColors = new[]
            {
                "blue", "silver", "orange", "green", "purple",
                "green", "blue", "red", "yellow", "green",
            };
            for (var index = 0; index < menus.Length; index++)
            {
                var menu = menus[index];
                // Every even index opens a new row, with a 5-pixel spacer row before every row
                // after the first. Index 4 goes to row 4, column 0, and index 5 to row 4, column
                // 2, while rows 1 and 3 are spacers.
                if (index % 2 == 0)
                {
                    if (index > 0)
                        _productSectionButtons.RowDefinitions.Add(new()
                        {
                            Height = new GridLength(5),
                        });
                    _productSectionButtons.RowDefinitions.Add(new()
                    {
                        Height = GridLength.Auto,
                    });
                }
                var button = Ui.Button(menu.Name, () => ChooseProductSection(menu),
                    fallbackColors[Math.Abs(menu.Color % fallbackColors.Length)]);
                button.Padding = new Thickness(3);
                button.Margin = new Thickness(0);
                var cell = new Grid();
                cell.Children.Add(button);
                // The highlight border lies over the button, ignores hit testing so clicks still
                // reach the button, and uses Hidden rather than Collapsed so showing it never
                // changes layout.
                var selected = new Border
                {
                    BorderBrush = Ui.Brush("#9BE6FF"), BorderThickness = new(2),
                    CornerRadius = new(8), IsHitTestVisible = false,
                    Visibility = Visibility.Hidden,
                };
                cell.Children.Add(selected);
                _productSections.Add((menu, button, selected));
                Grid.SetColumn(cell, (index % 2) * 2);
                Grid.SetRow(cell, (index / 2) * 2);
                _productSectionButtons.Children.Add(cell);
            }
            _productSectionScroll.ScrollToTop();
        }

        // Sections are shown only outside à la carte and when at least one exists; the product
        // area then splits 25:75, otherwise the section column is zero.
        var visible = !_alaCarte.Open && _productSections.Count > 0;
        _productSectionScroll.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        _productArea.SetColumn(0, visible ? new(25, GridUnitType.Star) : new(0));
        _productArea.SetColumn(1, new(visible ? 75 : 1, GridUnitType.Star));
        _productArea.SetSpacing(visible ? 7 : 0, 0);
        if (_productSearchPlaceholder is not null)
            _productSearchPlaceholder.Text = _alaCarte.Browsing
                ? "Find category…" : "Find product…";
        AutomationProperties.SetName(_search, _alaCarte.Browsing
            ? "Find category by name"
            : "Find product by name. Scan a barcode and press Enter to add it.");
        // Sizing is reapplied because the rebuild may have created new buttons at default sizes.
        ApplyProductSectionSizing(MainLayoutMetrics.ForViewport(ActualWidth, ActualHeight).Factor);
        RefreshProductSectionState();
    }

    private void RefreshProductSectionState()
    {
        foreach (var item in _productSections)
        {
            // Buttons are disabled while there is no session, the product view is hidden, a modal
            // or command is running, or a catalog request is pending.
            item.Button.IsEnabled = _original is not null && _onProducts && !_modal &&
                !_working && _catalogRequest is null;
            item.Selected.Visibility = item.Menu.Id == _selectedProductSection
                ? Visibility.Visible : Visibility.Hidden;
            // The item status lets screen readers announce which section is selected.
            AutomationProperties.SetItemStatus(item.Button, item.Menu.Id == _selectedProductSection
                ? "Selected" : "");
        }
    }

    private void ChooseProductSection(PosMenu selected)
    {
        if (_original is null || !_onProducts || _modal || _working
            || _catalogRequest is not null || _alaCarte.Open
            || !_original.Installation.MenuSections) return;
        // Recomputes the same top-20 root list from the current session, so a button captured from
        // an older build does nothing unless an equal menu is still listed.
        var menu = _original.Installation.Menu?
            .Where(item => item.Parent == 0)
            .OrderByDescending(item => item.AlaCarteFolder)
            .ThenBy(item => item.Id)
            .Take(20).FirstOrDefault(item => item.Id == selected.Id);
        if (menu is null || menu != selected) return;
        OpenOriginalMenu(menu);
        // The refresh after opening hides the sections panel if the menu put the view into à la
        // carte.
        RefreshProductSections();
        QueueSaleFocus();
    }

    private void ApplyProductSectionSizing(double factor)
    {
        _productArea.SetSpacing(_productSectionScroll.Visibility == Visibility.Visible
            ? 7 : 0, 0);
        _productAlaCarteHeading.SetSpacing(10, 0);
        foreach (var item in _productSections)
        {
            // At a factor of 0.8 the button is 51.2 high and the font 10, since 8.8 is raised to
            // the minimum.
            item.Button.Height = 64 * factor;
            item.Button.FontSize = Math.Max(10, 11 * factor);
        }
        RefreshAlaCarteProductToolbar(factor);
    }

    private void RequestProductEntrance()
    {
        // Raising the revision makes any callback already queued by CompleteProductEntrance see a
        // mismatch and return without animating.
        _productEntrancePending = true;
        _productEntranceRevision++;
    }

    private void CompleteProductEntrance()
    {
        // While the catalog still shows its loading text, the pending flag stays set so a later
        // call can run the entrance.
        if (!_productEntrancePending || !_onProducts || _catalogEmptyText == "Loading products…")
            return;
        var revision = _productEntranceRevision;
        _productEntrancePending = false;
        // Queued at Render priority so the animation starts after the product pages have been laid
        // out.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            if (_closing || revision != _productEntranceRevision || !_onProducts) return;
            // Passing null removes earlier animations, whose held end values would otherwise
            // override the local values set below.
            _productArea.BeginAnimation(OpacityProperty, null);
            _productEntrance.BeginAnimation(TranslateTransform.YProperty, null);
            if (!Ui.MotionEnabled)
            {
                _productArea.Opacity = 1;
                _productEntrance.Y = 0;
                return;
            }
            // The area starts at 0.74 opacity and 8 pixels low, then eases to full opacity over
            // 190 ms and into place over 220 ms, holding the end values.
            _productArea.Opacity = .74;
            _productEntrance.Y = 8;
            _productArea.BeginAnimation(OpacityProperty,
                new DoubleAnimation(.74, 1, TimeSpan.FromMilliseconds(190))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                    FillBehavior = FillBehavior.HoldEnd,
                }, HandoffBehavior.SnapshotAndReplace);
            _productEntrance.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(220))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                    FillBehavior = FillBehavior.HoldEnd,
                }, HandoffBehavior.SnapshotAndReplace);
        }));
    }

    /// <summary>
    /// The scale is optional so callers without a factor get one from the current window size. When
    /// à la carte is open, row 0 grows to hold heading plus toolbar: 88 + gap, which is 96 at a
    /// factor of 1.
    /// </summary>
    private void RefreshAlaCarteProductToolbar(double? scale = null)
    {
        var factor = scale ?? MainLayoutMetrics.ForViewport(ActualWidth, ActualHeight).Factor;
        var ala = _alaCarte.Open;
        var gap = Math.Max(6, 8 * factor);
        _productAlaCarteHeading.Visibility = ala ? Visibility.Visible : Visibility.Collapsed;
        _productViewChrome.SetSpacing(0, ala ? gap : 0);
        _products.SetRow(0, new GridLength(ala ? 88 + gap : 44));
        // The path text moves into the heading title and the original path element is collapsed,
        // so it appears only once.
        _productAlaCarteTitle.Text = _alaCartePath.Text;
        _productAlaCarteTitle.FontSize = Math.Clamp(20 * factor, 18, 26);
        if (_productAlaCarteKeyboard is not null)
        {
            _productAlaCarteKeyboard.FontSize = Math.Clamp(13 * factor, 12, 16);
            // Expects the toggle's content to be a StackPanel with a TextBlock label, which is
            // kept in step with the keyboard's visibility.
            if (_productAlaCarteKeyboard.Content is StackPanel button &&
                button.Children.OfType<TextBlock>().FirstOrDefault() is { } label)
                label.Text = _keyboard.Visibility == Visibility.Visible
                    ? "Hide Keyboard" : "Show Keyboard";
        }
        _alaCartePath.Visibility = Visibility.Collapsed;
        // The home button is the first button in column 0 of the action bar; its Tag marks that
        // the icon content was already swapped in, so this happens once per button.
        if (_alaCarteActions.Children.OfType<Button>()
            .FirstOrDefault(button => Grid.GetColumn(button) == 0) is { } home)
        {
            if (home.Tag as string != "AlaCarteHome")
            {
                var icon = new TextBlock
                {
                    Text = "\uE80F",
                    FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 28,
                };
                // Binding to the button's Foreground keeps the icon colour in step with the
                // button's own states.
                icon.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { Source = home });
                home.Content = icon;
                home.Tag = "AlaCarteHome";
                AutomationProperties.SetName(home, "Home");
            }
            home.Width = home.Height = 48; home.MinWidth = 44;
            home.Padding = new Thickness(0);
            // A radius of 999 on a 48-pixel square makes the button round.
            Ui.SetCornerRadius(home, new(999));
        }
        if (_alaCarteBack is not null)
        {
            // At a factor of 1 the back button is 140 wide, within 116 to 172.
            _alaCarteBack.Width = Math.Clamp(140 * factor, 116, 172);
            _alaCarteBack.Height = 48; _alaCarteBack.MinHeight = 44;
            _alaCarteBack.Padding = new Thickness(20, 0, 20, 0);
            _alaCarteBack.FontSize = Math.Clamp(17 * factor, 16, 22);
            Ui.SetCornerRadius(_alaCarteBack, new(8));
        }
    }

    /// <summary>
    /// Reads a non-negative amount, zero allowed; a null result means the prompt was dismissed and
    /// nothing is saved.
    /// </summary>
    private async void ChangeStartingCash()
    {
        if (_working || _modal || !_cart.Ready) return;
        var amount = await ReadNumber("Starting Cash Amount", PosNumericMode.Price,
            "Cash in the drawer before sales · Enter 0 for an empty drawer",
            _cart.OpeningCash, minimum: 0, allowZero: true);
        if (amount is null) return;
        await RunSaleCommand(() => _cart.ChangeOpeningCashAsync(amount.Value));
        if (!_closing) Notice("Starting cash saved · " + Ui.Money(amount.Value));
    }

    /// <summary>
    /// With no registers yet, the user is pointed to the starting cash command; cancellation is
    /// silent and other errors appear as a notice.
    /// </summary>
    private async void ShowPracticeRegisterReport()
    {
        if (_working || _modal || !_cart.Ready) return;
        try
        {
            var registers = await _cart.ReadRegistersAsync(_lifetime.Token);
            if (registers.Count == 0)
            {
                Notice("Use Starting Cash Amount to open this station's register.");
                return;
            }
            OpenRegisterPicker(registers);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { Notice(exception.Message); }
    }
}
