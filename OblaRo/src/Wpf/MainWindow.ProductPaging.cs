/*
 * Builds and runs the product catalog pane of the main window. It sets up the search box, the
 * on-screen keyboard, the photo/text toggle and page navigation, then lays catalog products out as
 * tile pages that it hands to the pager. When the pager moves, it reads neighboring pages in the
 * background. PopulateProducts rebuilds the tile and image lists and reuses prepared page views
 * whose keyed content still matches. PrefetchProductRecords merges fetched pages into the product
 * window and then repopulates. Shared flags such as _modal, _working, _catalogRequest and
 * _onProducts gate input, and the generation counters let a stale read be told apart from the
 * current one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Text.Json;
using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    // Prefetches the neighboring product page in the current scroll direction.
    // A change of catalog, list or direction while a page is read discards the result.
    private async Task PrefetchProductRecords()
    {
        // Stays set for the whole run and is cleared in the outer finally, even when a read
        // throws.
        _prefetchRunning = true;
        try
        {
            // _prefetchQueued is cleared before each pass, so a request queued during an await
            // starts another pass once the inner loop ends.
            while (_prefetchQueued && CanPrefetchProducts)
            {
                _prefetchQueued = false;
                // Keeps reading pages while the product window still offers one in the current
                // direction and prefetching is still allowed.
                while (CanPrefetchProducts &&
                       _originalProductWindow.TryGetPrefetchPage(_prefetchDirection, out int page, out PosMenu boundary))
                {
                    // Everything the result depends on is captured before the awaits, so that any
                    // change made while the page is read can be detected afterwards.
                    int direction = _prefetchDirection;
                    OriginalPosSession original = _original!;
                    OriginalProductListRequest? source = _productList;
                    var snapshot = _originalProductWindow.Snapshot;
                    string key = SelectedListKey;
                    int catalogGeneration = _catalogGeneration;
                    // Raising the counter makes any earlier read stale, because its captured
                    // generation no longer matches.
                    long generation = ++_prefetchGeneration;
                    // The token is linked to the window lifetime, so shutdown cancels the read.
                    // CancelAfter adds a 15-second limit on top of that.
                    using var request = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    // Publishing the current request lets other code in the window cancel it.
                    _prefetchRequest = request;
                    request.CancelAfter(TimeSpan.FromSeconds(15));
                    bool entered = false;
                    ProductListWindowResult prefetched;
                    try
                    {
                        // _catalogReads serializes catalog reads. The entered flag records that
                        // the wait succeeded, so the finally releases only a slot that was
                        // actually taken.
                        await _catalogReads.WaitAsync(request.Token);
                        entered = true;
                        prefetched = await source!.PrefetchAsync(original, page, snapshot,
                            boundary, direction > 0, request.Token);
                        // A cancellation or timeout that the read itself did not raise still
                        // counts as a failure here.
                        request.Token.ThrowIfCancellationRequested();
                    }
                    catch
                    {
                        // Any failure ends this pass. Prefetching is disabled only if this read is
                        // still the newest one and the window is not closing, so cancelling a
                        // superseded read does not switch prefetch off.
                        if (generation == _prefetchGeneration && !_closing)
                            _prefetchDisabled = true;
                        break;
                    }
                    finally
                    {
                        if (entered) _catalogReads.Release();
                        // A newer request may already have replaced the field, so it is cleared
                        // only while it still points at this one.
                        if (ReferenceEquals(_prefetchRequest, request))
                            _prefetchRequest = null;
                    }
                    // The fetched page is thrown away if the generation, catalog, session, list,
                    // selected list key or direction changed during the awaits.
                    if (generation != _prefetchGeneration || catalogGeneration != _catalogGeneration ||
                        !CanPrefetchProducts || _original != original || _productList != source ||
                        SelectedListKey != key || direction != _prefetchDirection)
                        break;
                    // If a page cannot be merged with the snapshot it was read against, further
                    // prefetching is disabled.
                    if (!_originalProductWindow.TryMergePrefetchedPage(snapshot, prefetched, direction > 0))
                    {
                        _prefetchDisabled = true;
                        break;
                    }
                    // Repopulating rebuilds the image list, so pending photo work is cancelled
                    // first. preserveInteraction lets unchanged pages keep their existing views.
                    _photoRequest?.Cancel();
                    ProjectProductRecords(original, key);
                    PopulateProducts(preserveInteraction: true);
                }
            }
        }
        catch
        {
            // A failure outside the per-page handler also disables prefetching, unless the window
            // is closing.
            if (!_closing)
                _prefetchDisabled = true;
        }
        finally
        {
            _prefetchRunning = false;
        }
    }

    private void UpdateCatalogProgress()
    {
        // The bar shows only while photos are both enabled and loading. Hidden, not Collapsed,
        // keeps its column width steady.
        _photoProgress.Visibility = _showPhotos && _photosLoading ? Visibility.Visible
            : Visibility.Hidden;
        RefreshProductSectionState();
    }

    private void BuildProducts()
    {
        // The pager ignores input while a modal is open, work is running, a catalog request is
        // pending, or the products view is not shown.
        _pager.InputBlocked = () => _modal || _working || _catalogRequest != null || !_onProducts;

        // Builds a round icon button for the photo/text toggle, with its glyph in the system icon
        // font and its automation name set to the label.
        Button Mode(string name, string glyph, Action action)
        {
            var b = Ui.Button(name, action);
            // The Photos/Text controls are compact round icon buttons.
            b.Content = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 24,
                VerticalAlignment = VerticalAlignment.Center
            };
            b.Padding = new Thickness(0);
            b.BorderThickness = new Thickness(2);
            // A radius far larger than half the button size turns the button into a circle.
            Ui.SetCornerRadius(b, new CornerRadius(999));
            AutomationProperties.SetName(b, name);
            return b;
        }

        // Every page move queues a neighbor prefetch.
        _originalProductWindow.PageMoved = QueueProductPrefetch;
        // The tools row has a stretch column, an auto-sized column for the progress bar and two
        // 44-pixel columns for the mode buttons.
        var tools = Ui.Grid("44", "*,Auto,44,44", gap: 6);
        _photoProgress.SetResourceReference(Control.ForegroundProperty, "Ink");
        AutomationProperties.SetName(_photoProgress, "Preparing product photos");
        Ui.Put(tools, _photoProgress, 0, 1,1,1);
        _photoMode = Mode("Photos", "\xEB9F", () => SetPhotoMode(true));
        _textMode = Mode("Text", "\xE8E4", () => SetPhotoMode(false));
        Ui.Put(tools, _photoMode, 0, 2,1,1); Ui.Put(tools, _textMode, 0, 3,1,1);
        BuildProductViewChrome(tools);

        var search = Ui.Grid("*", "22,*,44", gap: 8);
        search.Margin = new Thickness(10, 4, 10, 4);
        Ui.Put(search, new Image { Source = Ui.ReadIcon("search", Ui.Appearance.Text), Width = 22, Height = 22 }, 0,0,1,1);
        _search.Padding = new Thickness(0);
        _search.BorderThickness = new Thickness(0);
        _search.Background = Brushes.Transparent;
        _search.FontFamily = Ui.OriginalFont;
        _search.FontSize = 20;
        // The search box's accessibility text is not the visible placeholder.
        AutomationProperties.SetName(_search, "Find product by name. Scan a product code and press Enter to add it.");
        var searchText = Ui.Grid("*", "*");
        Ui.Put(searchText, _search, 0,0,1,1);
        var placeholder = _productSearchPlaceholder = Ui.Text("Find product…", 20, false, "Muted");
        placeholder.IsHitTestVisible = false;
        Ui.Put(searchText, placeholder, 0,0,1,1);
        // The placeholder sits in the same cell as the box with hit-testing off, so clicks reach
        // the text box. It hides as soon as any text is present.
        _search.TextChanged += (_, _) => placeholder.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Hidden;
        _search.PreviewKeyDown += (_, e) =>
        {
            // Enter on a search text of 1 to 17 digits adds the product with that exact code.
            if (e.Key == Key.Enter && !_modal && !_working)
            {
                int length = _search.Text.Length;
                // For example, a 13-digit scan passes this check and is added directly. "12a" or
                // an 18-digit string falls through to ordinary search. char.IsAsciiDigit rejects
                // non-ASCII digits.
                if (length > 0 && length <= 17 && _search.Text.All(char.IsAsciiDigit))
                {
                    string code = _search.Text;
                    _search.Clear();
                    // The product is built from the code alone, with zero id and zero price, and
                    // the box is cleared before it is added.
                    Add(new PreviewProduct(0, code, 0m, "", "") { Code = code }, null, false, true);
                    e.Handled = true;
                }
            }
        };
        Ui.Put(search, searchText, 0, 1,1,1);
        var clear = Ui.Button("Clear search", () => _search.Clear(), "slate", "broom");
        clear.Content = new Image { Source = Ui.ReadIcon("broom", Ui.Appearance.Text), Width = 24, Height = 24 };
        clear.BorderThickness = new Thickness(0);
        clear.Background = Brushes.Transparent;
        Ui.Put(search, clear, 0, 2, 1,1);

        // The products grid stacks the search card in row 1, the tile area in row 2, navigation in
        // row 3 and the keyboard in row 4.
        Ui.Put(_products, Ui.Card(search, 9), 1,0,1,1);
        BuildProductSections();
        Ui.Put(_products, _productArea, 2,0,1,1);
        var nav = Ui.Grid("48", "*");
        var navControls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center};
        _previousPage = Ui.Button("‹", () => _pager.Navigate(-1), "slate", size: 28);
        _nextPage = Ui.Button("›", () => _pager.Navigate(1), "slate", size: 28);
        AutomationProperties.SetName(_previousPage, "Previous product page");
        AutomationProperties.SetName(_nextPage, "Next product page");
        foreach (var b in new[] { _previousPage, _nextPage }) { b.Width = 52; b.Height = 44; b.Padding = new Thickness(0); }
        _dots.Margin = new Thickness(16, 0, 16, 0);
        navControls.Children.Add(_previousPage); navControls.Children.Add(_dots); navControls.Children.Add(_nextPage);
        Ui.Put(nav, navControls, 0, 0,1,1); Ui.Put(_products, nav, 3,0,1,1);
        // After each page change, the dots and arrows are redrawn and the current page is made
        // sure to be loaded.
        _pager.PageChanged += () => { RefreshProductPaging(); EnsureProductPage(); };

        foreach (var row in new[] { "1234567890", "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM" })
        {
            var uniform = new UniformGrid { Rows = 1, Margin = new Thickness(0,0,0,4) };
            // text is a fresh variable for each key, so every button's closure types its own
            // character.
            foreach (char c in row) { string text = c.ToString(); var key = Ui.Button(text, () => TypeProductSearch(text), size: 14); key.Height = 34; key.Margin = new Thickness(2,0,2,0); uniform.Children.Add(key); }
            _keyboard.Children.Add(uniform);
        }
        var bottom = _productKeyboardBottom = Ui.Grid("34", "*,3*,*", gap: 4);
        Ui.Put(bottom, Ui.Button("Clear", () => _search.Clear(), size: 14), 0, 0,1,1);
        Ui.Put(bottom, Ui.Button("Space", () => TypeProductSearch(" "), size: 14), 0, 1,1,1);
        // Del removes the last character and leaves an empty box unchanged.
        Ui.Put(bottom, Ui.Button("Del", () => _search.Text = _search.Text.Length == 0 ? "" : _search.Text[..^1], size: 14), 0, 2,1,1);
        _keyboard.Children.Add(bottom);
        _keyboard.Margin = new Thickness(6);
        Ui.Put(_products, _keyboard, 4,0,1,1);

        BuildAlaCarteActions();

        RefreshPhotoMode();
    }

    private void ToggleProductKeyboard()
    {
        if (_modal || _working) return;
        // Focus returns to the search box, so keys typed afterwards land there.
        SetProductKeyboard(_keyboard.Visibility != Visibility.Visible);
        _search.Focus();
    }

    private void TypeProductSearch(string text)
    {
        // Text is appended only when the combined length stays within MaxLength. Longer input is
        // rejected, not truncated.
        if (!_modal && !_working && _search.Text.Length + text.Length <= _search.MaxLength)
            _search.Text += text;
    }

    private void SetProductKeyboard(bool shown)
    {
        _keyboard.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        // The toggle's label is the first TextBlock inside its StackPanel content. If no such
        // label is found, the text is left alone.
        if (_keyboardToggle?.Content is StackPanel panel &&
            panel.Children.OfType<TextBlock>().FirstOrDefault() is { } label)
            label.Text = _keyboard.Visibility == Visibility.Visible ? "Hide Keyboard" : "Show Keyboard";
        // The ala-carte action panel shares the row that the hidden keyboard used to occupy.
        RefreshAlaCarteProductToolbar();
    }

    private void PopulateProducts(bool preserveInteraction = false)
    {
        // The image, tile and page lists are rebuilt from scratch on every call, from reused or
        // new page views.
        _catalogRendered = true;
        _images.Clear();
        _productTiles.Clear();
        _productPages.Clear();
        var childrenList = new List<FrameworkElement>();
        var products = _catalogProducts;
        int catalogGeneration = _catalogGeneration;
        // Pages are numbered from _catalogFirstPage, so keys in _preparedPageViews are absolute
        // page numbers, not positions in the list.
        int page = _catalogFirstPage;
        var nextPageViews = new Dictionary<int, ProductPageView>();
        // Prepared page views are reused only when the catalog generation and
        // the page content both match.
        foreach (var menuItems in products.Chunk(_catalogPageSize))
        {
            // The key joins the catalog generation with the page's items as JSON. For example,
            // generation 3 gives "3:[...]", so a new generation or any changed item forces a
            // rebuild.
            string contentKey = catalogGeneration + ":" +
                JsonSerializer.Serialize(menuItems);
            // Reuse happens only when preserveInteraction is set. Otherwise every page is built
            // fresh.
            if (preserveInteraction && _preparedPageViews.TryGetValue(page, out var prepared) &&
                prepared.Key == contentKey)
            {
                _images.AddRange(prepared.Images);
                _productTiles.AddRange(prepared.Tiles);
                _productPages.Add(prepared.View);
                childrenList.Add(prepared.View);
                nextPageViews.Add(page++, prepared);
                continue;
            }
            // The list counts are recorded so that this page's slice of images and tiles can be
            // stored with its view.
            int firstImage = _images.Count;
            int firstTile = _productTiles.Count;
            int tilePage = page;
            var pageGrid = Ui.Grid("*,*,*,*", "*,*,*,*", gap: 8);
            _productPages.Add(pageGrid);
            int item = 0;
            foreach (var menuItem in menuItems)
            {
                var tileProduct = menuItem;
                var button = Ui.Button(tileProduct.Name, () => Add(tileProduct), size: 14);
                Ui.SetCornerRadius(button, new CornerRadius(10));
                button.Padding = new Thickness(0);
                // Product tiles use light tile surfaces rather than the
                // side-colored action palette.
                button.SetResourceReference(BackgroundProperty, "Panel");
                button.SetResourceReference(BorderBrushProperty, "Edge");
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                button.VerticalContentAlignment = VerticalAlignment.Stretch;
                var content = Ui.Grid("*,Auto", "*", gap: 0);
                var image = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(4) };
                // A photo already in the cache appears at once. Otherwise the image keeps a null
                // Source.
                if (_photos.TryGetValue(tileProduct.Photo, out var cachedPhoto))
                    image.Source = cachedPhoto;
                var photoGrid = Ui.Grid("*", "*", gap: 0);
                // A faded basket shows while the tile has no photo.
                var placeholder = new Image { Source = Ui.ReadIcon("basket", "#000000"), Width = 38, Height = 38, Opacity = 0.5, Tag = "ProductPhotoPlaceholder", Stretch = Stretch.Uniform };
                var placeholderStyle = new Style(typeof(Image));
                placeholderStyle.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));
                // The trigger shows the basket while the photo image's Source is null and
                // collapses it once a photo is assigned.
                placeholderStyle.Triggers.Add(new DataTrigger
                {
                    Binding = new System.Windows.Data.Binding(nameof(Image.Source)) { Source = image },
                    Value = null,
                    Setters = { new Setter(VisibilityProperty, Visibility.Visible) }
                });
                placeholder.Style = placeholderStyle;
                Ui.Put(photoGrid, placeholder, 0,0,1,1);
                // The photo is added after the placeholder, so it draws on top in the same cell.
                Ui.Put(photoGrid, image, 0,0,1,1);
                _images.Add((tileProduct, image));
                var border = new Border { Child = photoGrid, Background = Brushes.White };
                Ui.Put(content, border, 0,0,1,1);
                // The caption strip is a fixed 38 px; longer names are clipped
                // instead of growing the strip.
                var text = Ui.Text(tileProduct.Name, 13, true, "Ink");
                text.TextTrimming = TextTrimming.CharacterEllipsis;
                text.LineHeight = 15.6;
                var textBorder = new Border { Child = text, Padding = new Thickness(8, 3, 8, 3), Height = 38,
                    ClipToBounds = true };
                textBorder.SetResourceReference(Border.BackgroundProperty, "PanelTop");
                Ui.Put(content, textBorder, 1,0,1,1);
                button.Content = content;
                // The Tag carries two actions for the tile: adding the product and showing its
                // detail.
                button.Tag = new TileAction(() => Add(tileProduct), () => ShowDetail(tileProduct!));
                _productTiles.Add((content, border, textBorder));
                // Tiles fill four columns row by row. For example, item 5 lands at row 1, column
                // 1.
                Ui.Put(pageGrid, button, item / 4, item % 4, 1, 1);
                item++;
            }
            childrenList.Add(pageGrid);
            page++;
            nextPageViews.Add(tilePage, new ProductPageView(
                contentKey,
                pageGrid,
                _images.Skip(firstImage).ToList(),
                _productTiles.Skip(firstTile).ToList()));
        }
        // Replacing the whole dictionary drops prepared views for pages that are no longer in the
        // window.
        _preparedPageViews.Clear();
        foreach (var (id, view) in nextPageViews)
            _preparedPageViews.Add(id, view);
        // With no products, a single page shows the empty text. When that text is the loading
        // message, an activity bar is added below it.
        if (childrenList.Count == 0)
        {
            var empty = Ui.Text(_catalogEmptyText, 16, false, "Muted");
            empty.TextAlignment = TextAlignment.Center;
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            bool loading = _catalogEmptyText == "Loading products…";
            if (loading)
            {
                var loadingStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center };
                loadingStack.Children.Add(empty);
                // Give the catalog wait a compact themed activity line.
                var activity = new ProgressBar { IsIndeterminate = true, Width = 160, Height = 5,
                    Margin = new Thickness(0, 10, 0, 0) };
                activity.SetResourceReference(ForegroundProperty, "Accent");
                activity.SetResourceReference(BackgroundProperty, "Edge");
                loadingStack.Children.Add(activity);
                childrenList.Add(loadingStack);
            }
            else childrenList.Add(empty);
        }
        // _bindingCatalog marks the pager update and is reset in finally even if SetWindow throws.
        // Math.Max guarantees a count of at least one page.
        _bindingCatalog = true;
        try { _pager.SetWindow(childrenList, _catalogFirstPage, Math.Max(1, _catalogPageCount), _catalogPage, preserveInteraction); }
        finally { _bindingCatalog = false; }
        ApplyProductSizing();
        // Photos are prepared only while the products view is showing.
        if (_onProducts) PreparePhotos();
        CompleteProductEntrance();
    }

    private void RefreshProductPaging()
    {
        RefreshProductSectionState();
        _dots.Children.Clear();
        // Only the range of dots chosen by PageDotWindow for the current page and count is drawn.
        var dotWindow = OblaRo.App.PageDotWindow.Create(_pager.Page, _pager.Count);
        for (int i = dotWindow.First; i < dotWindow.First + dotWindow.Count; i++)
        {
            bool selected = i == _pager.Page;
            // The current page's dot is drawn larger and in text color. The rest are smaller and
            // muted.
            _dots.Children.Add(new Ellipse { Width = selected ? 11 : 7, Height = selected ? 11 : 7,
                Fill = Ui.Brush(selected ? Ui.Appearance.Text : Ui.Appearance.Muted),
                Margin = new Thickness(3.5, 0, 3.5, 0), VerticalAlignment = VerticalAlignment.Center });
        }
        // The label is 1-based and never reports zero pages. For example, page 0 of count 0 reads
        // "Page 1 of 1".
        AutomationProperties.SetName(_dots, $"Page {_pager.Page + 1} of {Math.Max(1, _pager.Count)}");
        if (_previousPage != null)
            _previousPage.IsEnabled = !_working && _catalogRequest == null && _pager.Page > 0;
        if (_nextPage != null)
            _nextPage.IsEnabled = !_working && _catalogRequest == null && _pager.Page < _pager.Count - 1;
        // Disabled arrows drop their backing and border.
        foreach (var button in new[] { _previousPage, _nextPage })
        {
            if (button == null) continue;
            button.Background = button.IsEnabled ? Ui.Brush(Ui.Appearance.PanelBottom) : Brushes.Transparent;
            button.BorderBrush = button.IsEnabled ? Ui.Brush(Ui.Appearance.Border) : Brushes.Transparent;
            button.Foreground = Ui.Brush(button.IsEnabled ? Ui.Appearance.Text : Ui.Appearance.Muted);
            // Labels inside StackPanel content are recolored to match the button's foreground.
            if (button.Content is StackPanel paginationContent)
                foreach (var label in paginationContent.Children.OfType<TextBlock>())
                    label.Foreground = button.Foreground;
        }
    }

    private void SetPhotoMode(bool photos)
    {
        // Photos cannot be turned on in SuperLite appearance, although text mode can still be
        // chosen.
        if (_modal || _working || (photos && Ui.Appearance.SuperLite)) return;
        _showPhotos = photos;
        if (!photos)
        {
            // Leaving photo mode cancels pending loads, drops the cache and blanks every tile
            // image, so the basket placeholders show again.
            _photoRequest?.Cancel();
            _photos.Clear();
            foreach (var item in _images) item.Item2.Source = null;
        }
        RefreshPhotoMode();
        ApplyProductSizing();
        if (photos && _onProducts) PreparePhotos();
    }

    private void RefreshPhotoMode()
    {
        foreach (var (button, selected) in new[] { (_photoMode, _showPhotos), (_textMode, !_showPhotos) })
        {
            if (button == null) continue;
            button.BorderBrush = Ui.Brush(Ui.Appearance.Text);
            // The selected mode gets a 4-pixel border. In SuperLite the background stays plain, so
            // the border alone shows the selection.
            button.BorderThickness = new Thickness(selected ? 4 : 2);
            button.Background = Ui.Brush(selected && !Ui.Appearance.SuperLite ? Ui.Appearance.Selection : Ui.Appearance.PanelBottom);
            button.Foreground = Ui.Brush(selected && !Ui.Appearance.SuperLite ? Ui.Appearance.SelectionText : Ui.Appearance.Text);
            if (button.Content is TextBlock glyph) glyph.Foreground = button.Foreground;
        }
    }
}
