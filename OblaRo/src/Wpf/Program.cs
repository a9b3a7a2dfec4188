/*
 * Drives the menu side of the point-of-sale main window. It builds the paged tile area with its
 * arrows, dots and round Home button. It binds the menu entries under the current parent as
 * twelve-tile pages and routes a tap to a product list, a subfolder, an à la carte tree or a
 * direct add to the sale. À la carte browsing keeps its own folder, filter and page, loads its
 * items into the shared product window three pages at a time, and rebuilds a breadcrumb and Back
 * caption after each move. Most actions first check the shared _modal, _working and _onProducts
 * flags. A counted scan hold keeps station scans away from the sale while the missing-product
 * question is open; that flow may then authorize and open the catalog editor.
 */
namespace OblaRo.Wpf;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using OblaRo.App;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.DatabaseUpgrade;
using OblaRo.Kitchen;
using OblaRo.Remote;
using OblaRo.Storage;
using OblaRo.Sync;

sealed partial class MainWindow : Window {
    FrameworkElement BuildMenu() {
        // The delegate reads the flags each time it is called, so swipes are refused while a
        // modal, a running command or the product screen is active.
        _categories.InputBlocked = () => _modal || _working || _onProducts;
        var side = _menuPanel = Ui.Grid("*,Auto", "*", 0, 4);
        side.Margin = new Thickness(8);
        side.Put(_categories, 0, 0); side.Put(_categoryNavigation, 1);
        var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        _menuPrevious = Ui.Button("‹", () => MoveMenuPage(-1), "slate", size: 24);
        _menuNext = Ui.Button("›", () => MoveMenuPage(1), "slate", size: 24);
        AutomationProperties.SetName(_menuPrevious, "Previous menu page");
        AutomationProperties.SetName(_menuNext, "Next menu page");
        // Both arrows get a 44 px minimum touch width, no background or border, and a
        // theme-resource foreground that follows theme changes.
        foreach (var arrow in new[] { _menuPrevious, _menuNext }) {
            arrow.MinWidth = 44; arrow.Padding = new Thickness(8, 0, 8, 0);
            arrow.Background = Brushes.Transparent; arrow.BorderBrush = Brushes.Transparent;
            arrow.SetResourceReference(Control.ForegroundProperty, "Muted");
        }
        _categoryDots.Margin = new Thickness(10, 0, 10, 0);
        footer.Children.Add(_menuPrevious); footer.Children.Add(_categoryDots); footer.Children.Add(_menuNext);
        _categoryNavigation.Put(footer);
        // Home empties the note trail and goes back to the top level (parent 0) at page 0, then
        // rebinds the tiles.
        _menuHome = Ui.Button("Home", () => {
            _menuNotes.Clear();
            _menuParent = 0; _categoryPage = 0; RefreshOriginalMenus();
        }, "blue", size: 14);
        // Keep the Home tile in a fixed 48px corner square.
        _menuHome.Content = new TextBlock { Text = "\uE80F", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 28 };
        // This size is only the starting value; ApplyMenuSizing later sets Width and Height to the
        // scaled navigation row height.
        _menuHome.Width = _menuHome.Height = 48;
        _menuHome.MinWidth = _menuHome.MinHeight = 44; _menuHome.Padding = new Thickness(0);
        _menuHome.HorizontalAlignment = HorizontalAlignment.Left;
        // A corner radius of 99 makes the tile round; it stays collapsed until RefreshMenuPaging
        // sees a nonzero parent.
        _menuHome.Visibility = Visibility.Collapsed; Ui.SetCornerRadius(_menuHome, new CornerRadius(99));
        AutomationProperties.SetName(_menuHome, "Return to the main menu");
        _categoryNavigation.Put(_menuHome);
        // The event also fires while RefreshOriginalMenus binds pages, so _bindingMenus keeps that
        // programmatic change from overwriting the saved page or clearing the notes.
        _categories.PageChanged += () => {
            if (!_bindingMenus) { _categoryPage = _categories.Page; _menuNotes.Clear(); }
            RefreshMenuPaging();
        };
        return Ui.Card(side, 9);
    }

    void MoveMenuPage(int direction) {
        // Same gate as InputBlocked, so arrow clicks and swipes are refused under the same
        // conditions.
        if (_modal || _working || _onProducts) return;
        _categories.Navigate(direction);
        QueueSaleFocus();
    }

    void RefreshMenuPaging() {
        _categoryDots.Children.Clear();
        // Only a window of dots is drawn: First is the page of the first dot. With First 2, the
        // dot at i = 1 is active when Page is 3.
        var dots = PageDotWindow.Create(_categories.Page, _categories.Count);
        if (_hasMenus) {
            for (var i = 0; i < dots.Count; i++) {
                var active = dots.First + i == _categories.Page;
                var dot = new Ellipse { Width = active ? 11 : 7, Height = active ? 11 : 7, Margin = new Thickness(3.5, 0, 3.5, 0), VerticalAlignment = VerticalAlignment.Center };
                dot.SetResourceReference(Shape.FillProperty, active ? "Ink" : "Muted");
                _categoryDots.Children.Add(dot);
            }
        }
        // The accessible name counts from one and treats a zero page count as one page.
        AutomationProperties.SetName(_categoryDots, $"Page {_categories.Page + 1} of {Math.Max(1, _categories.Count)}");
        var inFolder = _menuParent != 0;
        // Inside a folder the navigation row grows from 26 to 48 to fit the Home tile.
        _categoryNavigation.SetRow(0, new(inFolder ? 48 : 26));
        if (_menuHome is not null) _menuHome.Visibility = inFolder ? Visibility.Visible : Visibility.Collapsed;
        // With Count 3, Next is disabled on page 2 because 2 < 2 is false; Previous is disabled on
        // page 0.
        if (_menuPrevious is not null) _menuPrevious.IsEnabled = !_modal && !_working && _categories.Page > 0;
        if (_menuNext is not null) _menuNext.IsEnabled = !_modal && !_working && _categories.Page < _categories.Count - 1;
    }

    /// <summary>Binds the menu tiles under the current parent as swipe pages.</summary>
    void RefreshOriginalMenus() {
        // Only entries whose Parent equals _menuParent are shown; 0 means the top level. With no
        // session or no menu, the list is empty.
        var all = _original?.Installation.Menu is null ? Array.Empty<PosMenu>()
            : _original.Installation.Menu.Where(m => m.Parent == _menuParent).ToArray();
        _hasMenus = all.Length != 0;
        var pages = new List<FrameworkElement>();
        _menuPages.Clear();
        string[] colors = { "blue", "silver", "orange", "green", "purple", "green", "blue", "red", "yellow", "green" };
        // Twelve tiles per page, placed row at / 4 and column at % 4: tile 5 lands at row 1,
        // column 1. With 13 entries, the second page holds one tile at the top-left.
        foreach (var group in all.Chunk(12)) {
            // Uniform three-row, four-column tile grid. A short final page
            // fills from the top-left.
            var buttons = Ui.Grid("*,*,*", "*,*,*,*", 10);
            _menuPages.Add(buttons); var at = 0;
            foreach (var menu in group) {
                // The palette index is the absolute remainder, so Color 13 and Color -13 both pick
                // index 3.
                var button = Ui.Button(menu.Name, () => OpenOriginalMenu(menu), colors[Math.Abs(menu.Color % colors.Length)], menu.AlaCarteFolder ? "a_la_carte" : null, 14);
                // The Tag carries the same open action as a TileAction, alongside the click
                // handler.
                button.Tag = new TileAction(() => OpenOriginalMenu(menu));
                buttons.Put(button, at / 4, at % 4); at++;
            }
            pages.Add(buttons);
        }
        // An empty folder still gets one blank page, so the pager always has at least one page.
        if (pages.Count == 0) pages.Add(Ui.Grid("*,*,*", "*,*,*,*", 10));
        _bindingMenus = true;
        // The saved page is passed in, then read back as the page the control settled on. The
        // finally clears _bindingMenus even if binding throws.
        try { _categories.SetWindow(pages, 0, pages.Count, _categoryPage); _categoryPage = _categories.Page; }
        finally { _bindingMenus = false; }
        // New tile pages are created at default sizes, so the current viewport scale is applied
        // again.
        ApplyMenuSizing(MainLayoutMetrics.ForViewport(ActualWidth, ActualHeight).Factor);
    }
    /// <summary>
    /// With factor 0.5: margin clamps to 6, spacing floors at 7, font floors at 11, and the
    /// navigation row is 44 in a folder and 26 at the top. With factor 1.2 the folder row clamps
    /// from 57.6 to 52.
    /// </summary>
    void ApplyMenuSizing(double factor) {
        if (_menuPanel is not null) {
            _menuPanel.Margin = new Thickness(Math.Clamp(8 * factor, 6, 10));
            _menuPanel.SetSpacing(0, 4);
        }
        foreach (var page in _menuPages) {
            page.SetSpacing(Math.Max(7, 10 * factor), Math.Max(7, 10 * factor));
            foreach (var button in page.Children.OfType<Button>()) button.FontSize = Math.Max(11, 14 * factor);
        }
        var navigation = _menuParent != 0 ? Math.Clamp(48 * factor, 44, 52) : Math.Max(26, 26 * factor);
        _categoryNavigation.SetRow(0, new(navigation));
        if (_menuHome is not null) _menuHome.Width = _menuHome.Height = navigation;
    }

    void OpenOriginalMenu(PosMenu menu) {
        if (_modal || _working || _original is null) return;
        // The order of checks decides the action: à la carte folder, product source, product list,
        // item code, lottery, and otherwise a subfolder.
        if (menu.AlaCarteFolder) { OpenAlaCarte(menu); return; }
        if (menu.ProductSource is not null) {
            _menuNotes.Navigate(menu);
            // A positive HeadPage records this menu as the page ReturnFromProducts goes back to.
            if (menu.HeadPage > 0) _mainHeadPage = menu.Id;
            SelectProductSection(menu);
            SelectProductList(OriginalProductListRequest.FromMenu(menu));
            return;
        }
        if (menu.HeadPage > 0) _mainHeadPage = menu.Id;
        if (menu.List > 0) {
            _menuNotes.Navigate(menu);
            SelectProductSection(menu);
            SelectProductList(OriginalProductListRequest.FromMenu(menu));
        } else if (menu.Code.Length > 0) Add(Project(menu), _menuNotes.Capture(menu));
        else if (menu.Lottery) Notice("Lottery authorization and entry are not connected to WPF yet.");
        else {
            // Entering a subfolder records it in the note trail, makes it the parent and starts at
            // its first page.
            _menuNotes.Navigate(menu); _menuParent = menu.Id;
            _categoryPage = 0; RefreshOriginalMenus();
        }
    }

    void OpenProductFolder(PosMenu item) {
        // Inside a section list a folder tile is not opened, and the notice is shown instead.
        if (_productList?.Source?.Kind is PosProductListKind.Section) {
            Notice("This product has no barcode configured. Review it in Items.");
            return;
        }
        // The new list is keyed by the item id; it gets a LegacyMenu source only when the current
        // list has a source.
        SelectProductList(new(item.Id, _productList?.Source is null ? null
            : new PosProductListSource(PosProductListKind.LegacyMenu, item.Id)));
    }
    /// <summary>Returns to the active top-level page without disturbing the sale.</summary>
    void ReturnFromProducts() {
        // Refused while a catalog read is in flight. With à la carte open, Back steps out one
        // level instead of leaving.
        if (_modal || _working || _catalogRequest is not null) return;
        if (_alaCarte.Open) { BackAlaCarte(); return; }
        SetProductKeyboard(false);
        _menuNotes.Clear();
        ClearScan();
        if (!_originalProductWindow.IsWindowed) {
            _originalProductWindow.SetFilter("");
            // The flag stops the search-changed handler from reacting to this programmatic clear.
            _suppressSearchChanged = true;
            try { _search.Clear(); } finally { _suppressSearchChanged = false; }
        }
        // Tiles are rebuilt only when the parent or page differs from the head page at page 0.
        if (_menuParent != _mainHeadPage || _categoryPage != 0) {
            _menuParent = _mainHeadPage; _categoryPage = 0; RefreshOriginalMenus();
        }
        ShowMain();
        QueueSaleFocus();
    }

    Task<bool> AskToCreateMissingProduct(string code) {
        // Continuations run asynchronously, so code awaiting the answer does not run inside the
        // button click handler.
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions
            .RunContinuationsAsynchronously);
        // A no-op until ShowEmbeddedCard returns the real closer. TrySetResult lets only the first
        // answer close the card.
        Action close = () => { };
        var body = MissingProductAlert.Create(code, create => {
            if (answer.TrySetResult(create)) close();
        });
        var sounded = false;
        body.Loaded += (_, _) => {
            // Focus moves to the first control on every load, unlike the sound.
            body.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.First));
            if (sounded) return;
            // Loaded can be raised more than once, so play the alert only
            // once while the modal is waiting.
            sounded = true;
            try { SystemSounds.Hand.Play(); }
            catch (SystemException) { }
        };
        // The hold must be released on every exit: by the card's close callback, or in the catch
        // if showing the card throws.
        var scannerBlock = HoldScans();
        try {
            close = ShowEmbeddedCard(body, 620, () => {
                scannerBlock.Dispose();
                // A card closed without a button answers false; when an answer was already set,
                // TrySetResult does nothing.
                answer.TrySetResult(false);
            }, borderColor: "#EF4444");
        } catch {
            scannerBlock.Dispose();
            throw;
        }
        return answer.Task;
    }

    async Task HandleMissingProduct(OriginalPosSession original,
        Guid saleId, string code) {
        // Current() is checked after every await, so the flow stops silently if the session or
        // sale changed while a question was open.
        if (!Current()) return;
        // Clears any earlier notice before the question appears.
        Notice("");
        if (!await AskToCreateMissingProduct(code) || !Current()) return;
        if (!await RunSaleCommand(_cart.AuthorizeCatalogMaintenanceAsync)
            || !Current()) return;
        try {
            // The editor opens with no existing item and the scanned code prefilled. A null result
            // means nothing was saved.
            var result = await ShowCatalogEditor(null, code);
            if (result is null || !Current()) return;
            Notice(result.Completed
                ? "Item created · Scan it to add it to this sale"
                : "Item saved locally · Synchronization pending · Continue shopping");
        } catch (Exception loadError) {
            if (Current()) Notice(UserFacingMessages.Text(loadError.Message));
        } finally {
            if (Current()) QueueSaleFocus();
        }

        // A sale counts as current only if it is the same session object and the same sale id that
        // raised the miss.
        bool Current() => ReferenceEquals(_original, original) && _cart.Current.Header.SaleId == saleId;
    }

    async Task<ModifierChoice?> ChooseModifiers(string name, string photo,
        PosModifierCatalog catalog, decimal quantity, IReadOnlyList<string>? existing = null,
        bool quantityEditable = true, string? focusedOption = null,
        IReadOnlyDictionary<string, int>? existingExtraCounts = null,
        IReadOnlyDictionary<string, decimal>? extraUnitPrices = null) {
        // Throws when no sale session is loaded.
        var original = _original ?? throw new InvalidOperationException(
            "The sale session is not ready.");
        using var panel = new ModifierPanel(name, catalog, quantity,
            original.PhotoPath, photo, ShowDetail, true, existing, quantityEditable,
            focusedOption, _showPhotos, show => { _showPhotos = show; if (!RestaurantActive) { RefreshPhotoMode(); ApplyProductSizing(); } }, false,
            _kioskPromptActive, existingExtraCounts, extraUnitPrices,
            compactRestaurant: RestaurantActive && !_kioskPromptActive);
        // In restaurant mode the panel is placed beside the restaurant cart; otherwise no cart is
        // passed.
        var restaurantCart = RestaurantActive ? _restaurantScene?.Cart : null;
        // The surface aligns the panel beside the cart and runs its entrance once it is loaded.
        var (surface, _) = ModifierChoicePanel(panel, restaurantCart);
        try {
            _modifierPanel = panel;
            panel.Opacity = 0;
            Ui.Put(_root, surface, 0, 0, 3);
            var index = _root.Children.IndexOf(_detail);
            // The surface is moved just below _detail in the child order, so a detail view opened
            // from the panel draws above it.
            if (index >= 0) { _root.Children.Remove(surface); _root.Children.Insert(index, surface); }
            // The window stays locked until the panel answers; the finally undoes the lock.
            Lock();
            if (!RestaurantActive) Present(panel);
            panel.RestoreFocus();
            return await panel.Answer;
        }
        finally {
            // Only the panel still registered as current tears down shared state. If another panel
            // replaced it, only this surface is removed.
            if (ReferenceEquals(_modifierPanel, panel)) {
                try {
                    if (_detail.Visibility == Visibility.Visible) CloseDetail();
                }
                finally {
                    _modifierPanel = null; _root.Children.Remove(surface);
                    // While the window is closing, no unlock or screen change is made.
                    if (!_closing) { Unlock(); if (_onProducts) ShowProducts(); else ShowMain(); QueueSaleFocus(); }
                }
            } else _root.Children.Remove(surface);
        }
    }

    /// <summary>Edits the modifiers of the selected cart line (the modifier editor of the sale).</summary>
    void EditModifiers() => OpenSelectedModifiers();

    /// <summary>
    /// Id of the menu that opened the tree; the breadcrumb and the Back caption stop climbing at
    /// it.
    /// </summary>
    int? _alaCarteRoot;

    void OpenAlaCarte(PosMenu menu) {
        // When Start refuses the menu, nothing else changes.
        if (_original?.Installation.Menu is not { } menus || !_alaCarte.Start(menus, menu)) return;
        _alaCarteRoot = menu.Id;
        SetProductKeyboard(false);
        _menuNotes.Clear();
        _productList = null;
        ShowAlaCarteFolder();
    }

    /// <summary>Shows the current à la carte folder at the filter and page it was left on.</summary>
    void ShowAlaCarteFolder() {
        if (!_alaCarte.Browsing) return;
        var (filter, page) = _alaCarte.Position;
        RetireCatalogRequest();
        _originalProductWindow.Load(_alaCarte.Items);
        _originalProductWindow.SetFilter(filter);
        // Steps forward to the saved page, capped at the last page: a saved page 5 with 3 pages
        // stops at page 2.
        while (_originalProductWindow.Page < Math.Min(page, _originalProductWindow.PageCount - 1))
            _originalProductWindow.Move(1);
        _suppressSearchChanged = true;
        // The search box mirrors the restored filter without triggering a new search.
        try { _search.Text = filter; } finally { _suppressSearchChanged = false; }
        RefreshAlaCartePath();
        if (!_onProducts) ShowProducts();
        BindAlaCarteWindow();
    }

    /// <summary>Projects the three pages around the current à la carte page into the product tiles.</summary>
    void BindAlaCarteWindow() {
        if (_original is not { } original || !_alaCarte.Browsing) return;
        // Binds the current page and its neighbours: page 0 gives pages 0 to 2, page 4 gives pages
        // 3 to 5.
        int first = Math.Max(0, _originalProductWindow.Page - 1);
        _catalogProducts = [.. Enumerable.Range(first, 3).SelectMany(_originalProductWindow.PageItems)
            .Select(item => Project(item, original))];
        _catalogKey = SelectedListKey;
        _catalogFilter = NormalizeFilter(_search.Text);
        _hasCatalogWindow = true;
        _catalogFirstPage = first;
        _catalogPage = _originalProductWindow.Page;
        _catalogPageCount = Math.Max(1, _originalProductWindow.PageCount);
        // These fields describe the bound window for PopulateProducts and RefreshProductPaging.
        _catalogPageSize = SaleProductListState.PageSize;
        _catalogEmptyText = "No matching items in this menu.";
        ReleaseRetiredPhotos();
        // _bindingCatalog marks this population as programmatic while PopulateProducts runs.
        _bindingCatalog = true;
        try { PopulateProducts(false); } finally { _bindingCatalog = false; }
        RefreshProductPaging();
    }

    /// <summary>Drops the product read in flight, so its late result is not applied.</summary>
    void RetireCatalogRequest() {
        CancelProductPrefetch();
        // Raising the generation lets a result that arrives late be recognized as stale.
        _catalogGeneration++;
        _catalogRequest?.Cancel();
        _catalogRequest = null;
        _photoRequest?.Cancel();
        UpdateCatalogProgress();
    }

    void ChooseAlaCarteEntry(PreviewProduct product) {
        // The product must carry a menu that matches the current tree's entry for its id; anything
        // else is ignored.
        if (_modal || _working || product.Menu is not { } selected || _alaCarte.Entry(selected.Id) is not { } entry
            || entry != selected) return;
        // Saves the filter and page before moving, so Back returns to the same spot.
        _alaCarte.Remember(_originalProductWindow.Filter, _originalProductWindow.Page);
        if (entry.ProductSource is not null) {
            if (!_alaCarte.EnterProducts(entry)) return;
            RefreshAlaCartePath();
            SelectProductList(OriginalProductListRequest.FromMenu(entry), fromAlaCarte: true);
            return;
        }
        // An entry without a product source is entered as a folder, if the tree allows it.
        if (_alaCarte.EnterFolder(entry.Id)) ShowAlaCarteFolder();
    }

    /// <summary>Back steps out of a product list or folder; from the root folder it closes à la carte.</summary>
    void BackAlaCarte() {
        if (!_alaCarte.Open || _modal || _working) return;
        SetProductKeyboard(false);
        _alaCarte.Remember(_originalProductWindow.Filter, _originalProductWindow.Page);
        // Back() returning false means the root was left, so à la carte closes and the main screen
        // returns.
        if (_alaCarte.Back()) { ShowAlaCarteFolder(); return; }
        ClearAlaCarte();
        ReturnFromProducts();
    }

    void HomeAlaCarte() {
        if (!_alaCarte.Open || _modal || _working) return;
        ClearAlaCarte();
        ReturnFromProducts();
    }

    void ClearAlaCarte() {
        if (!_alaCarte.Open) return;
        _alaCarte.Clear();
        _alaCarteRoot = null;
        RetireCatalogRequest();
        // The shared product window is emptied so à la carte items do not stay in later lists.
        _originalProductWindow.Load([]);
        _productList = null;
        _hasCatalogWindow = false;
        _catalogKey = null;
        RefreshAlaCartePath();
    }

    void BuildAlaCarteActions() {
        // One 48-high row: Home on the left, the breadcrumb taking the free width, Back on the
        // right.
        var actions = Ui.Grid("48", "Auto,*,Auto", 10);
        Ui.Put(actions, Ui.Button("Home", HomeAlaCarte, "blue", null, 14), 0, 0);
        _alaCartePath.VerticalAlignment = VerticalAlignment.Center;
        _alaCartePath.TextTrimming = TextTrimming.CharacterEllipsis;
        Ui.Put(actions, _alaCartePath, 0, 1);
        _alaCarteBack = Ui.Button("Main Screen", BackAlaCarte, "slate", null, 17);
        Ui.Put(actions, _alaCarteBack, 0, 2);
        actions.Margin = new Thickness(6);
        actions.Visibility = Visibility.Collapsed;
        _alaCarteActions = actions;
        // Starts hidden; RefreshAlaCartePath shows it while à la carte is open.
        Ui.Put(_products, actions, 4, 0);
    }

    /// <summary>The breadcrumb and the Back caption of the open à la carte tree.</summary>
    void RefreshAlaCartePath() {
        var menus = _original?.Installation.Menu ?? Array.Empty<PosMenu>();
        var parts = new List<string>();
        var seen = new HashSet<int>();
        for (int? current = _alaCarte.Open ? _alaCarte.FolderId : null;
             current is { } id && id != _alaCarteRoot && seen.Add(id);) {
            var folder = menus.FirstOrDefault(x => x.Id == id);
            if (folder is null) break;
            parts.Add(folder.Name);
            current = folder.Parent;
        }
        parts.Reverse();
        // With root 10 and folder 30 under 20 under 10, the text reads "A la Carte - name of 20 -
        // name of 30".
        parts.Insert(0, "A la Carte");
        // Inside a product list, its title is added after the folder path.
        if (_alaCarte.Open && !_alaCarte.Browsing) parts.Add(_alaCarte.Title);
        _alaCartePath.Text = _alaCarte.Open ? string.Join(" - ", parts) : "";
        if (_alaCarteBack is not null) {
            // From a product list, Back goes to the current folder; while browsing, it goes to the
            // folder's parent.
            var destination = !_alaCarte.Browsing ? _alaCarte.FolderId
                : menus.FirstOrDefault(x => x.Id == _alaCarte.FolderId)?.Parent;
            _alaCarteBack.Content = !_alaCarte.Open || (_alaCarte.Browsing && _alaCarte.FolderId == _alaCarteRoot)
                ? "Main Screen"
                : destination != _alaCarteRoot ? menus.FirstOrDefault(x => x.Id == destination)?.Name ?? "A la Carte" : "A la Carte";
        }
        // The bar hides while the on-screen keyboard is visible.
        _alaCarteActions.Visibility = _alaCarte.Open && _keyboard.Visibility != Visibility.Visible
            ? Visibility.Visible : Visibility.Collapsed;
        RefreshAlaCarteProductToolbar();
        RefreshProductSections();
    }
}

internal sealed partial class MainWindow
{
    /// <summary>
    /// A counter rather than a flag, so overlapping holds nest and scans resume only when every
    /// hold is released.
    /// </summary>
    private int _scanHolds;

    /// <summary>
    /// Station scans are ignored and the scan entry is cleared until the returned hold is disposed,
    /// so a scan made while a question is open never lands on the sale.
    /// </summary>
    private IDisposable HoldScans()
    {
        _scanHolds++;
        ClearScan();
        return new ScanHold(this);
    }

    private sealed class ScanHold(MainWindow owner) : IDisposable
    {
        /// <summary>
        /// Makes Dispose idempotent, so a second dispose cannot lower the count held by another
        /// hold.
        /// </summary>
        private bool _released;

        public void Dispose()
        {
            if (_released) return;
            _released = true;
            owner._scanHolds--;
            owner.ClearScan();
        }
    }

    /// <summary>The question shown when a scanned code is not in the catalog.</summary>
    private static class MissingProductAlert
    {
        internal static FrameworkElement Create(string code, Action<bool> choose)
        {
            var body = new StackPanel { Margin = new Thickness(22) };
            body.Children.Add(Ui.Text("Product not found", 27, true, "Ink"));
            // The scanned code is shown so the user can check what was read.
            var text = Ui.Text("This product could not be found.\nCode: " + code, 17, false, "Muted");
            text.TextWrapping = TextWrapping.Wrap;
            text.Margin = new Thickness(0, 10, 0, 18);
            body.Children.Add(text);
            var actions = Ui.Grid("54", "*,*", 10);
            // Create item answers true and OK answers false; the caller acts on only the first
            // answer.
            Ui.Put(actions, Ui.Button("Create item", () => choose(true), "green", null, 18), 0, 0);
            Ui.Put(actions, Ui.Button("OK", () => choose(false), "slate", null, 18), 0, 1);
            body.Children.Add(actions);
            return body;
        }
    }
}
