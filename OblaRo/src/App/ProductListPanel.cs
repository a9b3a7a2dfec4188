using OblaRo.Core;
using RoundRectangle = Microsoft.Maui.Controls.Shapes.RoundRectangle;
namespace OblaRo.App;

sealed class ProductListPanel : ContentView {
    private sealed class TileSlot {
        public required Border Card { get; init; }
        public required Grid Cell { get; init; }
        public required Label Title { get; init; }
        public required Button Hit { get; init; }
        public PosThumbnailImage? Photo { get; init; }
        public Image? Placeholder { get; init; }
        public PosMenu? Item { get; set; }
    }
    private sealed class TilePage {
        public Grid Grid { get; } = new() { RowDefinitions = { new RowDefinition(GridLength.Star) }, ColumnDefinitions = { new ColumnDefinition(GridLength.Star) } };
        public Grid Cells { get; } = new();
        public TileSlot[] Slots { get; } = new TileSlot[16];
        public PosMenu?[] Shown { get; } = new PosMenu?[16];
        public bool[] Repaint { get; } = new bool[16];
        public Grid? WaitGraphic { get; set; }
        public ActivityIndicator? WaitIndicator { get; set; }
        public Border? WaitStill { get; set; }
    }
    private readonly SaleProductListState state;
    private readonly Action<PosMenu> choose;
    private readonly Grid toolbar = new();
    private TilePage currentTiles = null!;
    private int createdTilePages;
    public Grid Toolbar => toolbar;
    private readonly Entry search;
    private readonly Border keyboard;
    private readonly GlossyButton keyboardButton;
    private readonly HorizontalStackLayout pageDots = new() { Spacing = 5, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
    private readonly Label empty;
    private readonly AbsoluteLayout stage;
    private IReadOnlyDictionary<string, string> images = new Dictionary<string, string>();
    private readonly double scale;
    private readonly Dictionary<int, Border> sectionButtons = new();
    private readonly Grid alaCarteActions;
    private readonly GlossyButton alaCarteBack;
    private readonly Button alaCarteHome;
    private readonly Button photosButton;
    private readonly Button textButton;
    private readonly Action? photoModeChanged;
    private bool photosVisible = !AppAppearance.IsSuperLite && PosCatalogPhotoPreference.ShowPhotos;
    private Grid? sectionLayout;
    private View? sectionRail;
    private Action? alaCarteBackAction;
    private Action? alaCarteHomeAction;
    private bool alaCarteMode;
    private bool open;
    private bool synchronizingSearch;
    private int filterRequest;
    private readonly SaleProductPhotoWindow localImagePaths = new();
    private string? localImageRoot;
    private bool localImagesAttached = true;
    private int localImageRefreshQueued;
    private bool waitingForPage;
    private MenuPageViewport? pageWaitViewport;
    private TilePage? pageWaitTarget;

    private const string PageAnimation = "ProductPageSlide";
    private readonly ProductPageSwipeState pageSwipe = new();
    private PosMenu?[] shown => currentTiles.Shown;
    private bool[] repaint => currentTiles.Repaint;
    private bool turningPage;
    private bool preparedNeighborsPending;
    private int pageMotionRevision;
    private long suppressProductTapUntil;
    private TilePage? previousTiles;
    private TilePage? nextTiles;
    private readonly Stack<TilePage> spareTilePages = [];
    private Grid tiles => currentTiles.Grid;
    private double pageOffset;
    private bool resizeQueued;
    private int firstDotPage = -1;
#if WINDOWS
    private Microsoft.UI.Xaml.UIElement? pagingNative;
    private Microsoft.UI.Xaml.Input.Pointer? pagingPointer;
    private Windows.Foundation.Point pagingOrigin;
#endif
    private bool transferringCapture;
    private bool pagingCaptured;
#if WINDOWS
    private Microsoft.UI.Xaml.Input.ManipulationModes previousManipulationMode;
#endif

    public ProductListPanel(PosProductList state, Action<PosMenu> choose, Action close,
        Func<string, string, string, double, Action, GlossyButton> button, double scale,
        IReadOnlyList<PosMenu>? sections = null, Action<PosMenu>? changeSection = null,
        Action? orders = null, Action<string>? scan = null, Action? photoModeChanged = null) : this(
            new SaleProductListState(state), choose, close, button,
            scale, sections, changeSection, orders, scan, photoModeChanged) {
    }

    public ProductListPanel(SaleProductListState state, Action<PosMenu> choose, Action close,
        Func<string, string, string, double, Action, GlossyButton> button, double scale,
        IReadOnlyList<PosMenu>? sections = null, Action<PosMenu>? changeSection = null,
        Action? orders = null, Action<string>? scan = null,
        Action? photoModeChanged = null) {
        this.state = state; this.choose = choose; this.scale = scale; this.photoModeChanged = photoModeChanged;
        toolbar.ColumnSpacing = 8;
        toolbar.Padding = 4;
        toolbar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        toolbar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        toolbar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        toolbar.Add(button("Main Screen", "green", "receipt", 12.0, close));
        keyboardButton = button("Show Keyboard", "blue", "edit", 12.0, ToggleKeyboard);
        toolbar.Add(keyboardButton, 1, 0);
        GlossyButton ordersButton = button("ORDERS", "slate", "receipt", 12.0, () => {
            HideKeyboard();
            orders?.Invoke();
        });
        ordersButton.IsEnabled = orders != null;
        toolbar.Add(ordersButton, 2, 0);
        search = new Entry {
            Placeholder = "Find product…", Text = state.Filter,
            TextColor = AppAppearance.Text, PlaceholderColor = AppAppearance.Muted,
            BackgroundColor = Colors.Transparent, FontSize = Math.Clamp(20 * scale, 16, 24),
            VerticalOptions = LayoutOptions.Center, MinimumHeightRequest = 44, MaxLength = 60
        };
        SemanticProperties.SetDescription(search, "Find product by name. Scan a barcode and press Enter to add it.");
        // Every keystroke takes a new request number; only the latest filter request refreshes the
        // list, so a slower, older filter cannot overwrite newer results. Cancellation and
        // failures still refresh so the list shows the current state.
        search.TextChanged += async (_, e) => {
            // Writes made by RefreshData echo the state filter back into the box and must not
            // start another filter.
            if (synchronizingSearch) return;
            string filter = e.NewTextValue ?? "";
            int request = ++filterRequest;
            ResetPageMotion();
            try {
                await state.ChangeFilterAsync(filter).ConfigureAwait(true);
                if (request == filterRequest && open) RefreshData();
            }
            catch (OperationCanceledException) {
                if (request == filterRequest && open) RefreshData();
            }
            catch (Exception ex) {
                UiDiagnostics.Record("Product filter failed", error: ex);
                if (request == filterRequest && open) RefreshData();
            }
        };
        search.Completed += (_, _) => {
            string barcode = search.Text?.Trim() ?? "";
            // Only 1 to 17 ASCII digits count as a barcode; any other text stays in the box as a
            // name search.
            if (scan == null || barcode.Length < 1 || barcode.Length > 17 ||
                barcode.Any(x => x < '0' || x > '9')) return;
            search.Text = "";
            scan(barcode);
        };
        var searchBox = new Grid { Padding = new Thickness(10, 2, 4, 2), ColumnSpacing = 8,
            ColumnDefinitions = { new ColumnDefinition(24), new ColumnDefinition(GridLength.Star), new ColumnDefinition(44) } };
        if (!AppAppearance.IsSuperLite) searchBox.Add(new Image { Source = AppAppearance.IsLight ? "pos_search_dark.png" : "pos_search.png",
            HeightRequest = 22, WidthRequest = 22, VerticalOptions = LayoutOptions.Center }, 0, 0);
        searchBox.Add(search, 1, 0);
        GlossyButton clear = button(AppAppearance.IsSuperLite ? "Clear" : "", "slate", "broom", 22, () => { search.Text = ""; FocusSearch(); });
        SemanticProperties.SetDescription(clear, "Clear search");
        searchBox.Add(clear, 2, 0);
        var searchShell = new Border { Content = searchBox, Padding = 0, StrokeThickness = 0,
            BackgroundColor = PosTheme.C(AppAppearance.Current.PanelBottom),
            StrokeShape = new RoundRectangle { CornerRadius = 12 } };
        currentTiles = CreateTilePage();
        var stageHeader = new Grid { HeightRequest = 18 };
        stageHeader.Add(pageDots);
        stage = new MenuPageStage { BackgroundColor = PosTheme.C(AppAppearance.Current.PanelBottom), IsClippedToBounds = true };
        stage.Add(tiles);
        empty = new Label {
            Text = "No matching products\nTry another name or clear the search.", FontSize = 18,
            TextColor = AppAppearance.Muted, HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            InputTransparent = true
        };
        AbsoluteLayout.SetLayoutBounds(empty, new Rect(0, 0, 1, 1));
        AbsoluteLayout.SetLayoutFlags(empty, Microsoft.Maui.Layouts.AbsoluteLayoutFlags.All);
        stage.Add(empty);
        InitializePagingGesture();
        keyboard = new Border {
            IsVisible = false, Padding = 6, Stroke = PosTheme.C(AppAppearance.Current.Border),
            BackgroundColor = PosTheme.C(AppAppearance.Current.PanelBottom),
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Content = new PosTextKeyboard(search, false, Math.Clamp(34 * scale, 30, 42)) };
        View productsHost = stage;
        if (sections != null && sections.Count > 0 && changeSection != null) {
            Grid rail = new() { ColumnSpacing = 5, RowSpacing = 5 };
            rail.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            rail.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // At most 20 top-level sections show, à-la-carte folders first, laid out two per row.
            var top = sections.Where(x => x.Parent == 0).OrderByDescending(x => x.AlaCarteFolder).ThenBy(x => x.Id).Take(20);
            int index = 0;
            foreach (var section in top) {
                if (index % 2 == 0) rail.RowDefinitions.Add(new RowDefinition(64 * scale));
                string[] colors = ["blue","silver","orange","green","purple","green","blue","red","yellow","green"];
                // Math.Abs keeps the colour index in range for a negative section colour; for
                // example Color = -13 gives -13 % 10 = -3, so index 3.
                GlossyButton b = button(section.Name, colors[Math.Abs(section.Color % colors.Length)], null, 11, () => changeSection(section));
                var wrap = new Border { Content = b, Padding = 1, StrokeThickness = 2, Stroke = Colors.Transparent,
                    StrokeShape = new RoundRectangle { CornerRadius = 10 } };
                sectionButtons[section.Id] = wrap;
                rail.Add(wrap, index % 2, index / 2);
                index++;
            }
            sectionLayout = new Grid { ColumnSpacing = 7 };
            sectionLayout.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(.25, GridUnitType.Star)));
            sectionLayout.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(.75, GridUnitType.Star)));
            sectionRail = new ScrollView { Content = rail, Padding = new Thickness(0, 0, 14, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Always };
            sectionLayout.Add(sectionRail);
            sectionLayout.Add(stage, 1, 0);
            productsHost = sectionLayout;
        }
        alaCarteBack = button("Back", "blue", null, 17, () => {
            HideKeyboard();
            alaCarteBackAction?.Invoke();
        });
        alaCarteBack.HorizontalOptions = LayoutOptions.End;
        alaCarteBack.WidthRequest = Math.Clamp(154 * scale, 136, 200);
        alaCarteBack.HeightRequest = Math.Clamp(54 * scale, 48, 72);
        SemanticProperties.SetDescription(alaCarteBack, "Back");
        alaCarteHome = PosTheme.Button("\uE80F", "blue", 28);
        alaCarteHome.FontFamily = "Segoe MDL2 Assets"; alaCarteHome.Padding = 0;
        alaCarteHome.MinimumWidthRequest = alaCarteHome.MinimumHeightRequest = 44; alaCarteHome.CornerRadius = 99;
        alaCarteHome.Clicked += (_, _) => {
            HideKeyboard();
            alaCarteHomeAction?.Invoke();
        };
        alaCarteHome.HorizontalOptions = LayoutOptions.Start;
        alaCarteHome.WidthRequest = alaCarteBack.HeightRequest;
        alaCarteHome.HeightRequest = alaCarteBack.HeightRequest;
        SemanticProperties.SetDescription(alaCarteHome, "Home");
        alaCarteActions = new Grid { IsVisible = false,
            Padding = new Thickness(6, 4, 6, 6), ColumnSpacing = 8,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        alaCarteActions.Add(alaCarteHome, 0, 0);
        alaCarteActions.Add(alaCarteBack, 2, 0);
        photosButton = PosCatalogViewButton.Create(true, () => SetPhotoMode(true));
        textButton = PosCatalogViewButton.Create(false, () => SetPhotoMode(false));
        HorizontalStackLayout catalogButtons = new() {
            Spacing = 6, HorizontalOptions = LayoutOptions.End
        };
        catalogButtons.Add(photosButton);
        catalogButtons.Add(textButton);
        VerticalStackLayout toolbarRows = new() { Spacing = 6 };
        toolbarRows.Add(catalogButtons);
        toolbarRows.Add(searchShell);
        var content = new Grid { RowSpacing = Math.Max(6, 8 * scale) };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.Add(toolbarRows);
        content.Add(productsHost, 0, 1);
        content.Add(stageHeader, 0, 2);
        content.Add(keyboard, 0, 3);
        var host = new Grid { RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) }, RowSpacing = 0 };
        host.Add(content); host.Add(alaCarteActions, 0, 1); Content = host;
        InitializeLocalImages();
        Paint();
    }

    public void SetAlaCarteMode(bool value, Action? back = null, Action? home = null, string backTitle = "A la Carte") {
        alaCarteBack.Caption = backTitle;
        SemanticProperties.SetDescription(alaCarteBack, "Return to " + backTitle);
        alaCarteBackAction = back; alaCarteHomeAction = home;
        alaCarteHome.IsEnabled = value && home != null;
        alaCarteBack.IsEnabled = value && back != null;
        // The toolbar is shown only while open and not in à-la-carte mode; captions and callbacks
        // update even when the mode itself is unchanged.
        toolbar.IsVisible = open && !value;
        if (alaCarteMode == value) return;
        alaCarteMode = value; HideKeyboard();
        ResetPageMotion();
        alaCarteActions.IsVisible = value;
        if (sectionLayout != null && sectionRail != null) {
            sectionRail.IsVisible = !value;
            // In à-la-carte mode the section rail column collapses to zero width so the products
            // take the full row.
            sectionLayout.ColumnDefinitions[0].Width = value ? 0 : new GridLength(.25, GridUnitType.Star);
            sectionLayout.ColumnSpacing = value ? 0 : 7;
        }
    }

    private void SetPhotoMode(bool value) {
        if (AppAppearance.IsSuperLite && value) return;
        PosCatalogPhotoPreference.ShowPhotos = value;
        RefreshPhotoMode();
        photoModeChanged?.Invoke();
    }

    internal void RefreshPhotoMode() {
        bool enabled = !AppAppearance.IsSuperLite && PosCatalogPhotoPreference.ShowPhotos;
        PosCatalogViewButton.Paint(photosButton, enabled);
        PosCatalogViewButton.Paint(textButton, !enabled);
        photosButton.IsEnabled = !AppAppearance.IsSuperLite;
        // Tiles are relaid only when the effective photo mode actually changes; the buttons are
        // always repainted.
        if (photosVisible == enabled) return;
        photosVisible = enabled;
        foreach (TilePage? page in new[] { currentTiles, previousTiles, nextTiles })
            if (page != null) ApplyPhotoMode(page);
        PrepareLocalImageWindow();
        RefreshLoadedTilePhotos();
    }

    private void ApplyPhotoMode(TilePage page) {
        double textRow = Math.Clamp(48 * scale, 44, 60);
        foreach (var row in page.Cells.RowDefinitions) row.Height = photosVisible ? GridLength.Star : new GridLength(textRow);
        foreach (TileSlot slot in page.Slots) {
            slot.Cell.RowDefinitions[0].Height = photosVisible ? GridLength.Star : new GridLength(0);
            slot.Cell.RowDefinitions[1].Height = new GridLength(photosVisible ? Math.Clamp(38 * scale, 32, 50) : textRow);
            // Leaving photo mode drops photo paths and hides placeholders so hidden images do not
            // stay loaded.
            if (!photosVisible && slot.Photo != null) slot.Photo.FilePath = "";
            if (!photosVisible && slot.Placeholder != null) slot.Placeholder.IsVisible = false;
        }
    }

    public void SelectSection(int? id) {
        foreach (var kv in sectionButtons) kv.Value.Stroke = kv.Key == id ? PosTheme.C("#9BE6FF") : Colors.Transparent;
    }
    /// <summary>
    /// Marks a slot for repaint only when its resolved image path changes between the old and new
    /// dictionaries; neighbors are recycled so they are painted again with the new paths.
    /// </summary>
    public void SetImages(IReadOnlyDictionary<string, string> paths) {
        ResetPageMotion();
        ReleaseNeighbor(ref previousTiles);
        ReleaseNeighbor(ref nextTiles);
        for (int i = 0; i < shown.Length; i++) {
            var item = shown[i];
            if (item == null) continue;
            images.TryGetValue(item.Image, out string? old);
            paths.TryGetValue(item.Image, out string? now);
            if (!string.Equals(old, now, StringComparison.Ordinal)) repaint[i] = true;
        }
        images = paths; RefreshData();
    }

    public void RefreshData() {
        synchronizingSearch = true;
        try { search.Text = state.Filter; }
        finally { synchronizingSearch = false; }
        Paint();
    }
    public void FocusSearch() => search.Focus();
    /// <summary>
    /// Opening or closing invalidates pending filter requests and any motion. Closing also empties
    /// all tile pages and returns the neighbors to the spare stack, so no photos stay bound while
    /// hidden.
    /// </summary>
    public void SetOpen(bool value) {
        if (value != open) filterRequest++;
        if (value != open) ResetPageMotion();
        if (value && !open) SetKeyboardVisible(false);
        open = value; IsVisible = value;
        if (value) Paint();
        else {
            localImagePaths.Clear();
            ReleaseNeighbor(ref previousTiles);
            ReleaseNeighbor(ref nextTiles);
            ReleaseTilePage(currentTiles);
        }
    }
    public void HideKeyboard() => SetKeyboardVisible(false);
    private void ToggleKeyboard() {
        SetKeyboardVisible(!keyboard.IsVisible);
        FocusSearch();
    }

    private void SetKeyboardVisible(bool visible) {
        keyboard.IsVisible = visible;
        keyboardButton.Caption = visible ? "Hide Keyboard" : "Show Keyboard";
    }
    private void Paint() {
        // Painting is skipped while closed or while a page wait is in progress; the wait paints
        // the incoming page itself once its data arrives.
        if (!open || waitingForPage) return;
        RefreshPhotoMode();
        PrepareLocalImageWindow();
        PaintTilePage(currentTiles, state.Visible);
        RefreshNeighborPages();
        UpdatePagingButtons();
        empty.IsVisible = state.Count == 0;
    }

    private TilePage CreateTilePage() {
        var page = new TilePage();
        createdTilePages++;
        page.Cells.ColumnSpacing = page.Cells.RowSpacing = Math.Max(6, 8 * scale);
        page.Grid.ColumnSpacing = page.Cells.ColumnSpacing;
        page.Grid.BackgroundColor = PosTheme.C(AppAppearance.Current.PanelBottom);
        for (int c = 0; c < 4; c++) {
            page.Cells.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            page.Cells.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        }
        for (int i = 0; i < page.Slots.Length; i++) {
            page.Slots[i] = CreateTileSlot(page);
            page.Cells.Add(page.Slots[i].Card, i % 4, i / 4);
        }
        page.Grid.Add(page.Cells);
        InitializePageWait(page);
        return page;
    }
    /// <summary>
    /// Repaints only the slots whose item changed or that are marked for repaint. Slots past the
    /// end of the list are cleared and hidden.
    /// </summary>
    private void PaintTilePage(TilePage page, IReadOnlyList<PosMenu> visible) {
        SetPagePlaceholder(page, 0, false);
        ApplyPhotoMode(page);
        for (int i = 0; i < page.Slots.Length; i++) {
            PosMenu? item = i < visible.Count ? visible[i] : null;
            // Reference equality keeps the existing bindings when the same item stays in a slot,
            // which avoids reloading its photo.
            if (item == page.Shown[i] && !page.Repaint[i]) continue;
            page.Repaint[i] = false; page.Shown[i] = item;
            TileSlot slot = page.Slots[i];
            if (item == null) { ClearTileSlot(slot); continue; }
            slot.Item = item; slot.Title.Text = item.Name; SemanticProperties.SetDescription(slot.Hit, item.Name);
            if (slot.Photo != null) {
                string? file = photosVisible ? LocalImagePath(item.Image) : null;
                slot.Photo.FilePath = file ?? "";
                if (slot.Placeholder != null) slot.Placeholder.IsVisible = photosVisible && string.IsNullOrWhiteSpace(file);
            }
            slot.Card.Opacity = 1; slot.Card.IsVisible = true;
        }
    }

    private static void ClearTileSlot(TileSlot slot) {
        slot.Item = null;
        slot.Title.Text = "";
        SemanticProperties.SetDescription(slot.Hit, "");
        if (slot.Photo != null) slot.Photo.FilePath = "";
        if (slot.Placeholder != null) slot.Placeholder.IsVisible = false;
        slot.Card.IsVisible = false;
        slot.Card.Opacity = 1;
    }

    private static void ReleaseTilePage(TilePage page) {
        page.WaitIndicator!.IsRunning = false;
        page.WaitGraphic!.IsVisible = false;
        for (int i = 0; i < page.Slots.Length; i++) {
            ClearTileSlot(page.Slots[i]);
            page.Shown[i] = null;
            page.Repaint[i] = false;
        }
    }

    private TileSlot CreateTileSlot(TilePage page) {
        var cell = new Grid { IsClippedToBounds = true, BackgroundColor = AppAppearance.Current.ContrastLite ? Colors.Black : Colors.White };
        cell.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        cell.RowDefinitions.Add(new RowDefinition(new GridLength(Math.Clamp(38 * scale, 32, 50))));
        var title = new Label { Text = "", TextColor = AppAppearance.Text, FontSize = Math.Clamp(13 * scale, 11, 17),
            FontFamily = "OpenSansSemibold", BackgroundColor = PosTheme.C(AppAppearance.Current.PanelTop),
            Padding = new Thickness(8, 3), HorizontalTextAlignment = TextAlignment.Start,
            VerticalTextAlignment = TextAlignment.Center, MaxLines = 2, LineBreakMode = LineBreakMode.TailTruncation,
            InputTransparent = true };
        PosThumbnailImage? photo = null;
        Image? placeholder = null;
        if (AppAppearance.IsSuperLite) {
            title.FontSize = Math.Clamp(19 * scale, 14, 24);
            title.HorizontalTextAlignment = TextAlignment.Center;
            title.LineBreakMode = LineBreakMode.WordWrap;
        } else {
            photo = new PosThumbnailImage {
                Aspect = Aspect.AspectFit, Margin = 4, InputTransparent = true, IsVisible = false
            };
            placeholder = new Image {
                Source = "pos_basket_dark.png",
                WidthRequest = Math.Clamp(38 * scale, 24, 48), HeightRequest = Math.Clamp(38 * scale, 24, 48),
                Opacity = .5, IsVisible = false, HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center, InputTransparent = true
            };
            cell.Add(photo); cell.Add(placeholder);
        }
        cell.Add(title, 0, AppAppearance.IsSuperLite ? 0 : 1);
        if (AppAppearance.IsSuperLite) Grid.SetRowSpan(title, 2);
        var hit = new Button { Style = new Style(typeof(Button)), Text = "", BackgroundColor = Colors.Transparent, Padding = 0, BorderWidth = 0, CornerRadius = 7, MinimumHeightRequest = 0, MinimumWidthRequest = 0 };
        hit.HandlerChanged += (_, _) => {
            // The tile button turns off manipulation and focus so it neither competes with the
            // stage's swipe handling nor takes focus from the search box.
#if WINDOWS
            if (hit.Handler?.PlatformView is Microsoft.UI.Xaml.UIElement native)
                native.ManipulationMode = Microsoft.UI.Xaml.Input.ManipulationModes.None;
            if (hit.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Button button) {
                button.AllowFocusOnInteraction = false;
                button.IsTabStop = false;
            }
#endif
        };
        cell.Add(hit);
        Grid.SetRowSpan(hit, 2);
        var card = new Border { Content = cell, Padding = 0, Stroke = PosTheme.C(AppAppearance.Current.Border), IsVisible = false, StrokeShape = new RoundRectangle { CornerRadius = 10 } };
        var slot = new TileSlot { Card = card, Cell = cell, Title = title, Hit = hit, Photo = photo, Placeholder = placeholder };
        // Only a tile on the current page can choose a product, and only when no swipe, turn or
        // post-swipe suppression is active.
        hit.Clicked += (_, _) => { if (ReferenceEquals(page, currentTiles) && CanChooseProduct && slot.Item is { } item) choose(item); };
        hit.Pressed += (_, _) => card.Opacity = .8; hit.Released += (_, _) => card.Opacity = 1;
        hit.Unfocused += (_, _) => card.Opacity = 1;
        AppAppearance.Preserve(card);
        return slot;
    }

    private void InitializeLocalImages() {
        Loaded += (_, _) => {
            localImagesAttached = true;
            PrepareLocalImageWindow();
            RefreshLoadedTilePhotos();
        };
        Unloaded += (_, _) => {
            localImagesAttached = false;
            localImagePaths.Clear();
        };
    }

    internal void SetLocalImageRoot(string? root) {
        if (string.Equals(localImageRoot, root, StringComparison.OrdinalIgnoreCase)) return;
        localImageRoot = root;
        localImagePaths.Clear();
        PrepareLocalImageWindow();
        RefreshLoadedTilePhotos();
    }

    /// <summary>
    /// Keeps resolved local photo paths only for the image names in the state's current window and
    /// starts loading any that are missing. When closed, unloaded, in text mode or with no local
    /// root, the cache is emptied instead.
    /// </summary>
    private void PrepareLocalImageWindow() {
        if (!open || !localImagesAttached || !photosVisible || localImageRoot is not { } root) {
            localImagePaths.Clear();
            return;
        }
        string[] names = ProductListImageNames.Window(state);
        localImagePaths.Retain(names);
        foreach (string name in names)
            localImagePaths.GetOrLoad(name, CancellationToken.None, (file, token) => Task.Run(() => {
                token.ThrowIfCancellationRequested();
                return ProductImages.Resolve(root, file) ?? "";
            }, token), LocalImagePathsReady);
    }

    /// <summary>
    /// Without a local root the path comes from the images dictionary. With a root, only
    /// already-resolved paths are returned; the loader here yields an empty path, so real
    /// resolution happens in PrepareLocalImageWindow.
    /// </summary>
    private string? LocalImagePath(string name) {
        if (localImageRoot == null)
            return images.TryGetValue(name, out string? fallbackPath) ? fallbackPath : null;
        return localImagePaths.GetOrLoad(
            name, CancellationToken.None,
            (_, _) => Task.FromResult(""),
            LocalImagePathsReady);
    }

    private void LocalImagePathsReady() {
        // Coalesces image-ready callbacks into one dispatched refresh; the flag is cleared inside
        // the dispatch, or at once if the dispatch could not be queued, so later callbacks are not
        // blocked for good.
        if (Interlocked.Exchange(ref localImageRefreshQueued, 1) != 0) return;
        if (!Dispatcher.Dispatch(() => {
            Interlocked.Exchange(ref localImageRefreshQueued, 0);
            if (open && localImagesAttached && localImageRoot != null) RefreshLoadedTilePhotos();
        })) Interlocked.Exchange(ref localImageRefreshQueued, 0);
    }

    private void RefreshLoadedTilePhotos() {
        foreach (TilePage? page in new[] { currentTiles, previousTiles, nextTiles }) {
            if (page == null) continue;
            foreach (TileSlot slot in page.Slots) {
                if (slot.Item is not { } item || slot.Photo == null) continue;
                string? file = photosVisible ? LocalImagePath(item.Image) : null;
                slot.Photo.FilePath = file ?? "";
                if (slot.Placeholder != null)
                    slot.Placeholder.IsVisible = photosVisible && string.IsNullOrWhiteSpace(file);
            }
        }
    }

    private void InitializePageWait(TilePage page) {
        page.WaitIndicator = new ActivityIndicator {
            Color = AppAppearance.Accent, WidthRequest = 52, HeightRequest = 52,
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center
        };
        page.WaitStill = new Border {
            WidthRequest = 52, HeightRequest = 52, Padding = 0,
            Stroke = AppAppearance.Accent, StrokeThickness = 4,
            BackgroundColor = Colors.Transparent,
            StrokeShape = new RoundRectangle { CornerRadius = 26 },
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center
        };
        page.WaitGraphic = new Grid {
            IsVisible = false, InputTransparent = true, ZIndex = 10,
            BackgroundColor = PosTheme.C(AppAppearance.Current.PanelBottom)
        };
        page.WaitGraphic.Add(page.WaitStill);
        page.WaitGraphic.Add(page.WaitIndicator);
        page.WaitGraphic.Add(new Label {
            Text = "Loading images…", TextColor = AppAppearance.Text,
            FontSize = Math.Clamp(14 * scale, 14, 18), FontFamily = "OpenSansSemibold",
            HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center, HeightRequest = 24, TranslationY = 48,
            Margin = new Thickness(12, 0), MaxLines = 1, LineBreakMode = LineBreakMode.TailTruncation,
            InputTransparent = true
        });
        page.Grid.Add(page.WaitGraphic);
    }

    private void SetPagePlaceholder(TilePage page, int direction, bool visible) {
        if (visible) SemanticProperties.SetDescription(page.WaitGraphic!, direction > 0 ? "Loading next page..." : "Loading previous page...");
        page.WaitGraphic!.IsVisible = visible;
        UpdatePageWaitIndicator(page);
    }

    /// <summary>
    /// The spinner runs only during a live swipe or while this page is the wait target, and never
    /// with reduced effects; otherwise a still ring is shown in its place.
    /// </summary>
    private void UpdatePageWaitIndicator(TilePage page) {
        bool running = page.WaitGraphic!.IsVisible && !AppAppearance.ReduceEffects &&
            (pageSwipe.Active || (waitingForPage && ReferenceEquals(pageWaitTarget, page)));
        page.WaitIndicator!.IsRunning = running;
        page.WaitIndicator.IsVisible = running;
        page.WaitStill!.IsVisible = !running;
    }

    private void RefreshPageWaitIndicators() {
        foreach (TilePage? page in new[] { currentTiles, previousTiles, nextTiles })
            if (page != null) UpdatePageWaitIndicator(page);
    }

    /// <summary>
    /// Slides toward a page that the state cannot supply from its cache, showing a loading
    /// placeholder until MoveAsync returns, and turns the page only if nothing reset the motion in
    /// the meantime.
    /// </summary>
    private async Task WaitForPageAndTurn(int direction, int revision) {
        TilePage incoming = (direction > 0 ? nextTiles : previousTiles) ?? CreateNeighbor();
        if (direction > 0) nextTiles = incoming; else previousTiles = incoming;
        // The incoming page is cleared first, so the loading graphic covers empty slots instead of
        // showing products from some earlier page.
        ReleaseTilePage(incoming);
        // The viewport is frozen for the wait so page geometry stays fixed while state.Page and
        // PageCount change underneath the slide.
        pageWaitViewport = Viewport;
        waitingForPage = true;
        pageWaitTarget = incoming;
        SetPagePlaceholder(incoming, direction, true);
        PositionPages(pageOffset);
        // The data move starts before the slide so the read overlaps the animation rather than
        // following it.
        Task<bool> read = state.MoveAsync(direction);
        bool arrived = false;
        bool moved;
        try {
            arrived = await SlidePage(-direction * Viewport.Distance, 210);
        }
        finally {
            moved = await read;
        }
        // The incoming page is painted only if the slide arrived, the state really moved, no newer
        // motion or reset happened since this turn began, and the list is still open.
        if (!arrived || !moved || revision != pageMotionRevision || !open) return;
        PrepareLocalImageWindow();
        PaintTilePage(incoming, state.Visible);
        ClearPageWait();
        CompletePageTurn(incoming, direction);
    }

    private void ClearPageWait() {
        waitingForPage = false;
        pageWaitViewport = null;
        pageWaitTarget = null;
        RefreshPageWaitIndicators();
    }

    private static int PreviewPhotoCount(IVisualTreeElement view) {
        int own = view is PosThumbnailImage { Source: { } } ? 1 : 0;
        return own + view.GetVisualChildren().Sum(PreviewPhotoCount);
    }
    private void VerifyReusedTiles() {
        TilePage[] pagesToCheck = [.. ((TilePage?[])[currentTiles, previousTiles, nextTiles]).Where(p => p != null)
            .Select(p => p!).Concat(spareTilePages)];
        // At most three tile pages may ever exist; every created page must be the current page, a
        // neighbor or a spare, with none counted twice.
        if (createdTilePages > 3 || pagesToCheck.Length != createdTilePages ||
            pagesToCheck.Distinct().Count() != pagesToCheck.Length)
            throw new InvalidOperationException("Product page controls were recreated or duplicated.");
        foreach (TilePage page in pagesToCheck)
            for (int i = 0; i < page.Slots.Length; i++) {
                TileSlot slot = page.Slots[i];
                PosMenu? item = page.Shown[i];
                if (slot.Item != item ||
                    slot.Card.IsVisible != (item != null) ||
                    slot.Title.Text != (item?.Name ?? ""))
                    throw new InvalidOperationException("Reused product slot contains stale data.");
                if (slot.Photo == null)
                    continue;
                // The expected photo path comes from the images dictionary, or is empty when the
                // slot has no item or no mapped image.
                string? expected = item == null ||
                    !images.TryGetValue(item.Image, out string? path) ? "" : path ?? "";
                if (slot.Photo.FilePath != expected ||
                    (item == null && slot.Photo.Source != null))
                    throw new InvalidOperationException(
                        "Reused product photo retains an old binding.");
            }
    }
    internal Task PreviewMove(int direction) => MovePage(direction);
    internal void LockPreviewInput() { search.IsReadOnly = true; InputTransparent = true; }
    internal Rect PreviewBounds() {
#if WINDOWS
        Microsoft.UI.Xaml.FrameworkElement element = (Microsoft.UI.Xaml.FrameworkElement)pageDots.Handler!.PlatformView!;
        Windows.Foundation.Point point = element.TransformToVisual((Microsoft.UI.Xaml.UIElement)Handler!.PlatformView!)
            .TransformPoint(default);
        return new Rect(point.X, point.Y, element.ActualWidth, element.ActualHeight);
#else
        double x = 0, y = 0;
        for (Element? node = pageDots; node is not null && node != this; node = node.Parent)
            if (node is VisualElement visual) { x += visual.X + visual.TranslationX; y += visual.Y + visual.TranslationY; }
        return new Rect(x, y, pageDots.Width, pageDots.Height);
#endif
    }

    internal async Task VerifyPagingPreview(string folder) {
        using System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess();
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        var samples = new List<object>();
        double previousCpu = process.TotalProcessorTime.TotalMilliseconds;
        double previousTime = 0;
        void Sample(int cycle) {
        process.Refresh(); double cpu = process.TotalProcessorTime.TotalMilliseconds;
        double ms = clock.Elapsed.TotalMilliseconds;
        samples.Add(new {
            cycle, ms, workingSetMb = process.WorkingSet64 / 1_048_576.0,
            privateMb = process.PrivateMemorySize64 / 1_048_576.0,
            managedMb = GC.GetTotalMemory(false) / 1_048_576.0,
            handles = process.HandleCount,
            cpuPercent = (cpu - previousCpu) / Math.Max(1, ms - previousTime) / Environment.ProcessorCount * 100,
            page = state.Page,
            childViews = stage.Children.Count,
            createdTilePages,
            visiblePages = stage.Children.OfType<Grid>().Count(grid => grid.IsVisible),
            stageWidth = stage.Width, stageHeight = stage.Height,
            photoControls = PreviewPhotoCount(stage),
            thumbnailsPending = ProductThumbnailCache.PendingCount,
            thumbnailsDecoding = ProductThumbnailCache.ActiveDecoders
        });
        previousCpu = cpu; previousTime = ms;
        }
        // With 1000 or more products the check first walks every page forward and back once; after
        // that it alternates short runs and cancelled swipes.
        int fullTraversal = state.Count >= 1000 ? 2 * (state.PageCount - 1) : 0;
        int cycles = Math.Max(120, fullTraversal + 40);
        bool forward = true;
        for (int i = 0; i < cycles; i++) {
            if (state.Page == state.PageCount - 1) forward = false;
            else if (state.Page == 0) forward = true;
            int direction = i < fullTraversal ? (forward ? 1 : -1) :
                state.Page == 0 ? 1 : state.Page == state.PageCount - 1 ? -1 :
                i % 6 < 3 ? 1 : -1;
            BeginPageTouch();
            MovePageTouch(-direction * stage.Width * .3, 1);
            if (i >= fullTraversal && i % 5 == 0) MovePageTouch(direction * stage.Width * .3, 1);
            EndPageTouch();
            if (i >= fullTraversal && i % 7 == 0) { await Task.Delay(20); ResetPageMotion(); }
            await Task.Delay(260);
            // After each cycle the pages must be settled: no turn running, offset zero, at most
            // four stage children, and one visible grid per page that exists.
            if (turningPage || Math.Abs(tiles.TranslationX) > .1 || stage.Children.Count > 4 ||
                stage.Children.OfType<Grid>().Count(grid => grid.IsVisible) !=
                1 + (state.Page > 0 ? 1 : 0) + (state.Page + 1 < state.PageCount ? 1 : 0))
                throw new InvalidOperationException(
                    $"Paging did not settle at cycle {i}: turning={turningPage}, offset={tiles.TranslationX}, grids={stage.Children.Count}");
            VerifyReusedTiles();
            if (i % 10 == 0) Sample(i);
#if WINDOWS
            if (i == 10) await AgeVerificationPreviewPage.CaptureElement((Microsoft.UI.Xaml.UIElement)Handler!.PlatformView!, folder, "products.png");
#endif
        }
        Sample(cycles);
        string samplePath = Path.Combine(folder, "paging-metrics.json");
        string report = System.Text.Json.JsonSerializer.Serialize(
            samples, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(samplePath, report);
    }
    internal async Task VerifySearchPreview(string folder, int productCount) {
        int checks = 0;
        double initialHeight = Height;
        for (int round = 0; round < 12; round++) {
            search.Text = "";
            ResetPageMotion();
            while (state.Page < state.PageCount - 1) state.Move(1);
            Paint();
            await Task.Delay(40);
            BeginPageTouch();
            MovePageTouch(stage.Width * .3, 1);
            EndPageTouch();
            foreach (string query in new[] { "SAMPLE PRODUCT 49", "missing item", "sample product 0", "sample", "sample product 2", "", " " }) {
                search.Text = query;
                await Task.Delay(35);
                string[] expected = Enumerable.Range(1, productCount)
                    .Select(i => $"SAMPLE PRODUCT {i:00}")
                    .Where(x => x.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();
                // Expected page count at 16 tiles per page, minimum one; for example 49 matches
                // give (49 + 15) / 16 = 4 pages.
                int expectedPages = Math.Max(1, (expected.Length + 15) / 16);
                if (state.Page != 0 || state.Count != expected.Length ||
                    state.PageCount != expectedPages ||
                    pageDots.Children.Count(view => view is VisualElement { IsVisible: true }) !=
                    Math.Min(9, expectedPages) || turningPage ||
                    Math.Abs(pageOffset) > .1 || Math.Abs(Height - initialHeight) > 2.0 ||
                    !shown.Where(x => x != null).Select(x => x!.Name).SequenceEqual(expected.Take(16)) ||
                    previousTiles != null || (nextTiles != null) != expectedPages > 1)
                    throw new InvalidOperationException("Search left stale products or motion: " + round);
                VerifyReusedTiles();
                checks++;
            }
            SetOpen(false);
            if (shown.Any(x => x != null) || previousTiles != null || nextTiles != null)
                throw new InvalidOperationException("Closed product list retained photo controls");
            VerifyReusedTiles(); SetOpen(true);
            await Task.Delay(35);
        }
        search.Text = "";
        await Task.Delay(350);
        await File.WriteAllTextAsync(Path.Combine(folder, "search-results.json"),
            System.Text.Json.JsonSerializer.Serialize(new { passed = true, checks,
                createdTilePages, createdTileSlots = createdTilePages * 16,
                singlePagePreservedState = true, rapidRounds = 12 }));
    }

    internal void RefreshPreparedNeighbors() {
        if (!open) return;
        if (turningPage || pageSwipe.Active) {
            preparedNeighborsPending = true;
            return;
        }
        preparedNeighborsPending = false;
        RefreshNeighborPages();
    }

    /// <summary>
    /// During a page wait the frozen viewport is used; otherwise it is rebuilt from the live size,
    /// spacing, page count and current page.
    /// </summary>
    private MenuPageViewport Viewport => pageWaitViewport ?? MenuPageViewport.Create(
        stage.Width, tiles.ColumnSpacing, scale, state.PageCount, state.Page);
    private bool CanChooseProduct => open && !turningPage && !pageSwipe.SuppressTap &&
        Environment.TickCount64 >= suppressProductTapUntil;

    private void InitializePagingGesture() {
        SemanticProperties.SetDescription(stage,
            "Products. Swipe left for the next page or right for the previous page.");
        // Bursts of size changes collapse into one dispatched reset, which relays the pages for
        // the new width.
        stage.SizeChanged += (_, _) => {
            if (resizeQueued) return;
            resizeQueued = true;
            Dispatcher.Dispatch(() => {
                resizeQueued = false;
                ResetPageMotion();
            });
        };
        stage.HandlerChanging += (_, _) => DetachPagingPointer();
        stage.HandlerChanged += (_, _) => AttachPagingPointer();
        Loaded += (_, _) => AttachPagingPointer();
        Unloaded += (_, _) => DetachPagingPointer();
    }
    private void BeginPageTouch() {
        UiDiagnostics.Record("Product swipe started", state.Page + 1);
        suppressProductTapUntil = 0;
        pageSwipe.Begin(stage.Width, state.Page, state.PageCount);
        RefreshPageWaitIndicators();
    }
    private void MovePageTouch(double dx, double dy) {
        pageSwipe.Move(dx, dy); PositionPages(pageSwipe.Offset);
    }
    /// <summary>
    /// Finishes a swipe. SuppressTap marks a drag long enough to count as a swipe; a shorter touch
    /// is treated as a tap and is passed through to the product button.
    /// </summary>
    private void EndPageTouch() {
        if (!pageSwipe.Active) return;
        bool tap = pageSwipe.SuppressTap;
        int direction = pageSwipe.End();
        if (!tap) {
            pageSwipe.Reset();
            RefreshPageWaitIndicators();
            if (preparedNeighborsPending) RefreshPreparedNeighbors();
            return;
        }
        // After a real swipe, taps are suppressed for 250 ms so releasing the finger over a tile
        // does not also choose that product.
        suppressProductTapUntil = Environment.TickCount64 + 250;
        _ = MovePage(direction);
    }
    /// <summary>
    /// Cancels any swipe, animation or page wait and snaps the pages back. Bumping
    /// pageMotionRevision invalidates every in-flight MovePage, SlidePage and WaitForPageAndTurn.
    /// </summary>
    private void ResetPageMotion() {
        pageMotionRevision++;
        // A tap landing within 250 ms of a cancelled swipe or turn is ignored, so lifting a finger
        // after a reset does not pick a product.
        if (pageSwipe.Active || turningPage) suppressProductTapUntil =
            Environment.TickCount64 + 250;
        ReleasePagingPointer();
        stage.AbortAnimation(PageAnimation);
        ClearPageWait();
        pageSwipe.Reset(); turningPage = false; preparedNeighborsPending = false;
        tiles.InputTransparent = false;
        // While open, the neighbors are repainted for the current page; when closed, they are
        // returned to the spare stack and the current page is put back at offset zero.
        if (open) RefreshNeighborPages();
        else {
            ReleaseNeighbor(ref previousTiles); ReleaseNeighbor(ref nextTiles); PositionPages(0);
        }
        UpdatePagingButtons();
    }

    private void UpdatePagingButtons() {
        PageDotWindow window = PageDotWindow.Create(state.Page, state.PageCount);
        firstDotPage = window.First;
        if (pageDots.Children.Count == 0) {
            for (int slot = 0; slot < 9; slot++) {
                int dotSlot = slot;
                BoxView dot = new() { WidthRequest = 5, HeightRequest = 5, CornerRadius = 3 };
                TapGestureRecognizer tap = new();
                tap.Tapped += async (_, _) => {
                    // The tap is ignored during a turn or when its dot is beyond the current
                    // window. It then steps one page at a time toward the target, stopping if a
                    // step fails to move.
                    if (turningPage || dotSlot >= PageDotWindow.Create(state.Page, state.PageCount).Count) return;
                    int target = firstDotPage + dotSlot;
                    while (open && state.Page != target && target < state.PageCount) {
                        int before = state.Page;
                        await MovePage(Math.Sign(target - before));
                        if (state.Page == before) break;
                    }
                };
                Grid clickableDot = new() { WidthRequest = 18, HeightRequest = 18 };
                dot.HorizontalOptions = dot.VerticalOptions = LayoutOptions.Center; clickableDot.Add(dot);
                clickableDot.GestureRecognizers.Add(tap);
                SemanticProperties.SetDescription(clickableDot, $"Page {slot + 1} of {state.PageCount}");
                pageDots.Add(clickableDot);
            }
        }
        for (int i = 0; i < pageDots.Children.Count; i++) {
            Grid clickableDot = (Grid)pageDots.Children[i];
            clickableDot.IsVisible = i < window.Count;
            SemanticProperties.SetDescription(clickableDot, $"Page {firstDotPage + i + 1} of {state.PageCount}");
            BoxView dot = (BoxView)clickableDot.Children[0];
            dot.Color = firstDotPage + i == state.Page ? AppAppearance.Accent : AppAppearance.Muted;
            dot.Opacity = firstDotPage + i == state.Page ? 1 : .35;
        }
        SemanticProperties.SetDescription(pageDots, $"Page {state.Page + 1} of {state.PageCount}");
    }

    /// <summary>
    /// Runs one animated page turn. Only one turn runs at a time (turningPage), and product taps
    /// are blocked by making the tiles input-transparent until the finally block restores them.
    /// </summary>
    private async Task MovePage(int direction, bool focusSearch = false) {
        if (!open || turningPage) return;
        direction = Math.Sign(direction);
        if (state.Page + direction < 0 || state.Page + direction >= state.PageCount) direction = 0;
        // Each move takes a new revision; every later step compares against it to detect that a
        // reset or another move has overtaken this one.
        int revision = ++pageMotionRevision;
        long dataRevision = state.Revision;
        turningPage = true; tiles.InputTransparent = true;
        UpdatePagingButtons();
        long startedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        try {
            // A move past the first or last page becomes direction 0, which just springs the pages
            // back to offset zero.
            if (direction == 0) { await SlidePage(0, 130); return; }
            if (!state.CanMoveFromCache(direction)) {
                await WaitForPageAndTurn(direction, revision);
                return;
            }
            TilePage? incomingPage = direction > 0 ? nextTiles : previousTiles;
            // A missing neighbor means there is no prepared page to slide in, so the move is
            // dropped and the finally block snaps the pages back.
            if (incomingPage == null) return;
            // The turn is abandoned if the slide was cancelled, a newer motion started, the
            // product data changed during the slide, or the list closed.
            if (!await SlidePage(-direction * Viewport.Distance, 210) ||
                revision != pageMotionRevision || dataRevision != state.Revision || !open)
                return;
            // The cache is checked again after the slide because the data may have been evicted
            // while the animation ran.
            if (!state.CanMoveFromCache(direction)) {
                await WaitForPageAndTurn(direction, revision);
                return;
            }
            if (!await state.MoveAsync(direction)) return;
            CompletePageTurn(incomingPage, direction);
            UiDiagnostics.Record("Product page changed", state.Page + 1,
                System.Diagnostics.Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { UiDiagnostics.Record("Product paging failed", state.Page + 1, error: ex); }
        finally {
            // Only the latest motion cleans up; an older move whose revision was overtaken leaves
            // the state to the newer one.
            if (revision == pageMotionRevision) {
                ClearPageWait();
                pageSwipe.Reset(); turningPage = false; PositionPages(0);
                RefreshPageWaitIndicators();
                if (preparedNeighborsPending) RefreshPreparedNeighbors();
                tiles.InputTransparent = false; UpdatePagingButtons();
                if (focusSearch && open) FocusSearch();
            }
        }
    }

    /// <summary>
    /// Rotates the three tile pages after a turn: the outgoing page becomes the neighbor on the
    /// side it left from, the neighbor on the far side is recycled, and Paint repaints and refills
    /// the neighbors for the new page.
    /// </summary>
    private void CompletePageTurn(TilePage incoming, int direction) {
        TilePage outgoing = currentTiles;
        if (direction > 0) {
            ReleaseNeighbor(ref previousTiles);
            previousTiles = outgoing;
            nextTiles = null;
        }
        else {
            ReleaseNeighbor(ref nextTiles);
            nextTiles = outgoing;
            previousTiles = null;
        }
        // The outgoing page is made input-transparent so a tap on it during the rotation cannot
        // choose a product.
        outgoing.Grid.InputTransparent = true;
        currentTiles = incoming;
        tiles.InputTransparent = false;
        Paint();
    }

    private Task<bool> SlidePage(double destination, uint duration) {
        // A destination within half a pixel of the current offset completes at once, because there
        // is nothing to animate.
        if (Math.Abs(pageOffset - destination) < .5) {
            PositionPages(destination);
            return Task.FromResult(true);
        }
        // With reduced effects or system animations turned off, the pages jump straight to the
        // destination and the slide counts as arrived.
        if (AppAppearance.ReduceEffects
#if WINDOWS
            || !new Windows.UI.ViewManagement.UISettings()
            .AnimationsEnabled
#endif
            ) {
            PositionPages(destination);
            return Task.FromResult(true);
        }
        var finished = new TaskCompletionSource<bool>();
        int revision = pageMotionRevision;
        // The task reports false when the animation is cancelled, so callers treat an aborted
        // slide as "did not arrive" and skip the page turn.
        new Animation(value => {
            // Animation frames apply only while the revision is unchanged; once ResetPageMotion or
            // a newer move bumps pageMotionRevision, a late frame can no longer drag the pages
            // back to a stale offset.
            if (revision == pageMotionRevision) PositionPages(value);
        }, pageOffset, destination).Commit(stage, PageAnimation, 16, duration, Easing.CubicOut,
            (value, cancelled) => finished.TrySetResult(!cancelled), () => false);
        return finished.Task;
    }

    private void RefreshNeighborPages() {
        PrepareLocalImageWindow();
        if (state.Page > 0) {
            previousTiles ??= CreateNeighbor();
            IReadOnlyList<PosMenu> page = state.PageItems(state.Page - 1);
            PaintTilePage(previousTiles, page);
            // With windowed data, an empty neighbor page means its items are not loaded yet, so
            // the loading graphic is shown instead of a blank page.
            SetPagePlaceholder(previousTiles, -1, state.IsWindowed && page.Count == 0);
        } else ReleaseNeighbor(ref previousTiles);
        if (state.Page + 1 < state.PageCount) {
            nextTiles ??= CreateNeighbor();
            IReadOnlyList<PosMenu> page = state.PageItems(state.Page + 1);
            PaintTilePage(nextTiles, page);
            SetPagePlaceholder(nextTiles, 1, state.IsWindowed && page.Count == 0);
        } else ReleaseNeighbor(ref nextTiles);
        PositionPages(0);
    }

    private TilePage CreateNeighbor() {
        TilePage page = spareTilePages.Count > 0 ? spareTilePages.Pop() : CreateTilePage();
        page.Grid.InputTransparent = true;
        if (!stage.Children.Contains(page.Grid)) stage.Add(page.Grid);
        page.Grid.IsVisible = true;
        return page;
    }

    /// <summary>
    /// Lays out the current page at slot 0 and the neighbors at slots -1 and +1, then moves all
    /// three by the same offset. Bounds are written only when they change, to avoid extra layout
    /// passes.
    /// </summary>
    private void PositionPages(double offset) {
        pageOffset = offset;
        MenuPageViewport viewport = Viewport;
        PageTarget(currentTiles, 0);
        PageTarget(previousTiles, -1);
        PageTarget(nextTiles, 1);

        void PageTarget(TilePage? target, int direction) {
            if (target == null) return;
            Rect bounds = new(viewport.Position(direction, 0), 0,
                viewport.PageWidth(direction), Math.Max(0, stage.Height));
            if (AbsoluteLayout.GetLayoutBounds(target.Grid) != bounds)
                AbsoluteLayout.SetLayoutBounds(target.Grid, bounds);
            target.Grid.TranslationX = offset;
        }
    }

    /// <summary>
    /// Clears the reference before recycling, so a page is never both a neighbor and on the spare
    /// stack.
    /// </summary>
    private void ReleaseNeighbor(ref TilePage? neighbor) {
        TilePage? page = neighbor;
        neighbor = null;
        if (page == null) return;
        page.Grid.InputTransparent = true;
        page.Grid.IsVisible = false;
        ReleaseTilePage(page);
        spareTilePages.Push(page);
    }

    private void AttachPagingPointer() {
#if WINDOWS
        Microsoft.UI.Xaml.UIElement? native = stage.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;
#endif
        // Re-attaching to the same native view is a no-op, so repeated Loaded and HandlerChanged
        // events do not add duplicate handlers.
#if WINDOWS
        if (ReferenceEquals(native, pagingNative)) return;
#endif
        DetachPagingPointer();
#if WINDOWS
        pagingNative = native;
        if (native == null) return;
#endif
        // The stage's manipulation mode is switched off while the paging handlers are attached and
        // restored on detach. The handlers are registered with handledEventsToo so the tile
        // buttons cannot swallow the pointer events.
#if WINDOWS
        previousManipulationMode = native.ManipulationMode;
        native.ManipulationMode = Microsoft.UI.Xaml.Input.ManipulationModes.None;
        native.AddHandler(Microsoft.UI.Xaml.UIElement.PointerPressedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(PagingPressed), true);
        native.AddHandler(Microsoft.UI.Xaml.UIElement.PointerMovedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(PagingMoved), true);
        native.AddHandler(Microsoft.UI.Xaml.UIElement.PointerReleasedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(PagingReleased), true);
        native.AddHandler(Microsoft.UI.Xaml.UIElement.PointerCanceledEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(PagingLost), true);
        native.AddHandler(Microsoft.UI.Xaml.UIElement.PointerCaptureLostEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(PagingCaptureLost), true);
        native.AddHandler(Microsoft.UI.Xaml.UIElement.KeyDownEvent,
            new Microsoft.UI.Xaml.Input.KeyEventHandler(PagingKeyDown), true);
#endif
    }

    private void DetachPagingPointer() {
        ResetPageMotion();
#if WINDOWS
        Microsoft.UI.Xaml.UIElement? native = pagingNative;
        if (native == null) return;
        native.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerPressedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(PagingPressed));
        native.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerMovedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(PagingMoved));
        native.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerReleasedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(PagingReleased));
        native.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerCanceledEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(PagingLost));
        native.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerCaptureLostEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(PagingCaptureLost));
        native.RemoveHandler(Microsoft.UI.Xaml.UIElement.KeyDownEvent,
            new Microsoft.UI.Xaml.Input.KeyEventHandler(PagingKeyDown));
        native.ManipulationMode = previousManipulationMode;
        pagingNative = null;
#endif
    }

#if WINDOWS
    private void PagingPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e) {
        if (!open || turningPage || pagingNative == null) return;
        // A second pointer pressed during a swipe cancels the swipe. Capture is moved to the new
        // pointer under transferringCapture, so the capture-lost events this raises are not taken
        // as a cancel, and the press is handled so it does not reach a tile.
        if (pagingPointer != null) {
            transferringCapture = true;
            try {
                pagingCaptured = pagingNative.CapturePointer(pagingPointer);
                pagingNative.CapturePointer(e.Pointer);
            }
            finally { transferringCapture = false; }
            Microsoft.UI.Xaml.UIElement native = pagingNative;
            ResetPageMotion();
            WindowsPointerRelease.Defer(native, e.Pointer);
            e.Handled = true;
            return;
        }
        Microsoft.UI.Input.PointerPoint point = e.GetCurrentPoint(pagingNative);
        // Only a pointer in contact, or a mouse with the left button down, can start a swipe.
        if (!e.Pointer.IsInContact || e.Pointer.PointerDeviceType ==
            Microsoft.UI.Input.PointerDeviceType.Mouse && !point.Properties.IsLeftButtonPressed)
            return;
        pagingPointer = e.Pointer; pagingOrigin = point.Position;
        BeginPageTouch();
    }
#endif

#if WINDOWS
    private void PagingMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e) {
        if (pagingPointer?.PointerId != e.Pointer.PointerId || pagingNative == null) return;
        Windows.Foundation.Point point = e.GetCurrentPoint(pagingNative).Position;
        MovePageTouch(point.X - pagingOrigin.X, point.Y - pagingOrigin.Y);
        // Until the drag counts as a swipe, the pointer is neither captured nor handled, so a
        // plain tap still reaches the product button underneath.
        if (!pageSwipe.SuppressTap) return;
        if (!pagingCaptured) {
            transferringCapture = true;
            try { pagingCaptured = pagingNative.CapturePointer(e.Pointer); }
            finally { transferringCapture = false; }
        }
        e.Handled = true;
    }
#endif

#if WINDOWS
    private void PagingReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e) {
        if (pagingPointer?.PointerId != e.Pointer.PointerId || pagingNative == null) return;
        Windows.Foundation.Point point = e.GetCurrentPoint(pagingNative).Position;
        MovePageTouch(point.X - pagingOrigin.X, point.Y - pagingOrigin.Y);
        bool tap = pageSwipe.SuppressTap;
        ReleasePagingPointer();
        EndPageTouch();
        if (tap) e.Handled = true;
    }
#endif

#if WINDOWS
    private void PagingLost(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e) {
        // Cancel or lost capture ends the swipe, except for events raised by a capture transfer
        // made in this class.
        if (!transferringCapture && pagingPointer?.PointerId == e.Pointer.PointerId)
            ResetPageMotion();
    }
#endif

#if WINDOWS
    private void PagingCaptureLost(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e) {
        // Capture-lost is acted on only when this element held the capture and the event came from
        // it, not from a child.
        if (pagingCaptured && ReferenceEquals(e.OriginalSource, pagingNative))
            PagingLost(sender, e);
    }
#endif

    private void ReleasePagingPointer() {
#if WINDOWS
        var pointer = pagingPointer;
#endif
        bool captured = pagingCaptured;
#if WINDOWS
        pagingPointer = null;
#endif
        pagingCaptured = false;
        // The release of the capture is deferred rather than done inside the pointer event
        // handler.
#if WINDOWS
        if (captured && pointer != null) WindowsPointerRelease.Defer(pagingNative, pointer);
#endif
    }

#if WINDOWS
    private void PagingKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e) {
        // A key press while no pointer is down and no turn runs clears any leftover swipe state
        // and tap suppression.
        if (pagingPointer == null && !turningPage) {
            pageSwipe.Reset(); suppressProductTapUntil = 0;
        }
    }
#endif
}
