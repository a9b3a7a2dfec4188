using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
#if WINDOWS
using Windows.Foundation;
using Windows.UI.ViewManagement;
#endif
using Microsoft.Maui;
using Microsoft.Maui.Controls;
#if WINDOWS
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
#endif
using Microsoft.Maui.Graphics;
using OblaRo.Core;
using System.Linq;
using System.Text.Json;
#if WINDOWS
using WinRT;
#endif
using GridLength = Microsoft.Maui.GridLength;
#if WINDOWS
using Point = Windows.Foundation.Point;
#endif
using Rect = Microsoft.Maui.Graphics.Rect;

namespace OblaRo.App;

/// <summary>
/// Menu panel that pages tiles twelve at a time through at most three reusable tile pages (current,
/// previous, next) laid side by side on a clipped stage and slid by swipe.
/// </summary>
sealed class MainMenuPanel : ContentView
{
    const int PageSize = 12;
    readonly IReadOnlyList<PosMenu> menus;
    readonly Func<PosMenu, Action, GlossyButton> tile;
    readonly Action<PosMenu> choose;
    readonly Action<GlossyButton, PosMenu>? rebind;
    readonly List<TilePage> tilePages = new();
    readonly BoxView[] dotSlots = new BoxView[9];
    readonly Action<int> changed;
    readonly Action home;
    readonly AbsoluteLayout stage;
    readonly HorizontalStackLayout dots = new() { Spacing = 5, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
    readonly double scale;
    /// <summary>
    /// Ceiling division with a floor of one, so an empty menu list still has one page: 13 menus
    /// give (13 + 11) / 12 = 2 pages, 0 menus give 1.
    /// </summary>
    int PageCount => Math.Max(1, (menus.Count + PageSize - 1) / PageSize);
    int page;
    bool open = true;
    Grid tiles => currentTiles.Grid;
    TilePage currentTiles;
    const string PageAnimation = "MainMenuPageSlide";
    readonly ProductPageSwipeState pageSwipe = new();
    bool turningPage;
    /// <summary>
    /// Bumped by every reset and every page move; callbacks that captured an older value drop their
    /// work, so a cancelled slide cannot finish a page change.
    /// </summary>
    int pageMotionRevision;
    /// <summary>
    /// TickCount64 deadline before which tile taps are ignored, so the release that ends a swipe is
    /// not also taken as a product choice.
    /// </summary>
    long suppressProductTapUntil;
    TilePage? previousTiles;
    TilePage? nextTiles;
    double pageOffset;
    bool resizeQueued;
#if WINDOWS
    UIElement? pagingNative;
    Pointer? pagingPointer;
#endif
    Point pagingOrigin;
    bool transferringCapture;
    bool pagingCaptured;
#if WINDOWS
    ManipulationModes previousManipulationMode;
#endif

    sealed class TilePage
    {
        public Grid Grid { get; } = new();
        public GlossyButton?[] Slots { get; } = new GlossyButton?[PageSize];
        public PosMenu?[] Shown { get; } = new PosMenu?[PageSize];
        public bool[] AlaCarteIcons { get; } = new bool[PageSize];
    }

    public MainMenuPanel(IReadOnlyList<PosMenu> menus, int initialPage, double scale, Func<PosMenu, Action, GlossyButton> tile, Action<PosMenu> choose, Action<int> changed, Action home, bool showHome = false, Action<GlossyButton, PosMenu>? rebind = null)
    {
        this.menus = menus; this.tile = tile; this.choose = choose; this.changed = changed; this.home = home; this.scale = scale;
        this.rebind = rebind;
        // Clamped after the fields are set because PageCount reads menus; an out-of-range start
        // page lands on the first or last page.
        page = Math.Clamp(initialPage, 0, PageCount - 1);
        for (var dot = 0; dot < dotSlots.Length; dot++)
        {
            // The nine dots are made once and only recoloured or hidden later; the self-check
            // fails if the indicator children are ever replaced.
            dotSlots[dot] = new BoxView { WidthRequest = 5, HeightRequest = 5, CornerRadius = 3, InputTransparent = true, IsVisible = false };
            dots.Add(dotSlots[dot]);
        }
        currentTiles = CreateTilePage();
        stage = new MenuPageStage { BackgroundColor = PosTheme.C(AppAppearance.Current.PanelBottom), IsClippedToBounds = true };
        stage.Add(tiles);

        var header = new Grid { HeightRequest = showHome ? Math.Clamp(48 * scale, 44, 52) : 18 };
        header.Add(dots);
        if (showHome)
        {
            var homeButton = PosTheme.Button("\uE80F", "blue", 28);
            homeButton.FontFamily = "Segoe MDL2 Assets";
            homeButton.HorizontalOptions = LayoutOptions.Start;
            homeButton.VerticalOptions = LayoutOptions.Center;
            homeButton.Padding = 0;
            homeButton.CornerRadius = 99;
            homeButton.MinimumWidthRequest = homeButton.MinimumHeightRequest = 44;
            homeButton.WidthRequest = homeButton.HeightRequest = Math.Clamp(48 * scale, 44, 52);
            // Home is ignored while a page is sliding, so leaving cannot interrupt a page change
            // halfway through.
            SemanticProperties.SetDescription(homeButton, "Return to the main menu"); homeButton.Clicked += (_, _) => { if (!turningPage) this.home(); }; header.Add(homeButton);
        }
        var stack = new Grid { RowSpacing = Math.Clamp(6 * scale, 4, 8) };
        stack.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        stack.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        stack.Add(stage);
        stack.Add(header, 0, 1);
        Content = new Border
        {
            Content = stack,
            Padding = Math.Clamp(8 * scale, 6, 10),
            BackgroundColor = PosTheme.C(AppAppearance.Current.PanelBottom),
            Stroke = PosTheme.C(AppAppearance.Current.Border),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 }
        };
        InitializePagingGesture();
        // Opening waits for Loaded so it follows the visibility the panel actually has when it
        // enters the tree.
        Loaded += (_, _) => SetOpen(IsVisible);
        Unloaded += (_, _) =>
        {
            open = false;
            ResetPageMotion();
            // Unloading clears the current page's bindings but keeps its buttons, so the same
            // panel can be shown again without rebuilding them.
            ReleaseTilePage(currentTiles);
        };
        Paint();
    }

    public void SetOpen(bool value)
    {
        // Motion is reset only when the state really changes, so repeated calls with the same
        // value do not cancel a slide already under way.
        if (open != value) { open = value; ResetPageMotion(); }
        IsVisible = value;
        if (value)
            Paint();
        else
        {
            // Closing clears every binding; the self-check expects no neighbours and no visible or
            // captioned buttons after this.
            ReleaseNeighbor(ref previousTiles);
            ReleaseNeighbor(ref nextTiles);
            ReleaseTilePage(currentTiles);
        }
    }

    void Paint()
    {
        if (!open) return;
        var window = PageDotWindow.Create(page, PageCount);
        for (var dot = 0; dot < dotSlots.Length; dot++)
        {
            // No dots are shown when there are no menus, even though PageCount is still one.
            var visible = menus.Count > 0 && dot < window.Count;
            dotSlots[dot].IsVisible = visible;
            if (!visible) continue;
            // The window may start past the first page, so a dot's page is window.First plus its
            // index.
            dotSlots[dot].Color = window.First + dot == page ? AppAppearance.Accent : AppAppearance.Muted;
            dotSlots[dot].Opacity = window.First + dot == page ? 1 : .35;
        }
        SemanticProperties.SetDescription(dots, $"Page {page + 1} of {PageCount}");
        PaintTilePage(currentTiles, PageItems(page));
        RefreshNeighborPages();
    }

    IReadOnlyList<PosMenu> PageItems(int index) =>
        menus.Skip(index * PageSize).Take(PageSize).ToArray();

    TilePage CreateTilePage()
    {
        var target = new TilePage();
        target.Grid.ColumnSpacing = target.Grid.RowSpacing = Math.Max(10, 12 * scale);
        target.Grid.BackgroundColor = PosTheme.C(AppAppearance.Current.PanelBottom);
        for (var column = 0; column < 4; column++) target.Grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (var row = 0; row < 3; row++) target.Grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        tilePages.Add(target);
        return target;
    }

    /// <summary>
    /// Only the current page can act, and only while no slide, swipe claim or tap-suppression
    /// window is active; neighbour pages return null even if their buttons are hit.
    /// </summary>
    PosMenu? EligibleItem(TilePage target, int slot) =>
        target == currentTiles && CanChooseProduct ? target.Shown[slot] : null;

    void ChooseSlot(TilePage target, int slot)
    {
        var item = EligibleItem(target, slot);
        if (item is not null) choose(item);
    }

    void PaintTilePage(TilePage target, IReadOnlyList<PosMenu> visible)
    {
        // All twelve slots are visited so slots past the end of a short last page are blanked and
        // hidden instead of keeping an earlier item.
        for (var i = 0; i < PageSize; i++)
        {
            var item = i < visible.Count ? visible[i] : null;
            var previousItem = target.Shown[i];
            target.Shown[i] = item;
            var button = target.Slots[i];
            if (item is null)
            {
                if (button != null)
                {
                    button.Caption = "";
                    button.SetHovered(false);
                    button.IsVisible = false;
                }
                continue;
            }
            // The tile factory decides the button's look from AlaCarteFolder, so a slot whose
            // folder flag changes gets a new button instead of a rebind.
            if (button != null && target.AlaCarteIcons[i] != item.AlaCarteFolder)
            {
                target.Grid.Remove(button);
                target.Slots[i] = button = null;
            }
            if (button == null)
            {
                target.AlaCarteIcons[i] = item.AlaCarteFolder;
                // Captures the slot index, not the item, so a reused button always chooses
                // whatever the slot currently shows.
                var index = i;
                button = tile(item, () => ChooseSlot(target, index));
                // Lets presses on tiles still reach the stage's paging handlers so a swipe can
                // begin on top of a button.
                button.EnablePagingPointer();
                target.Slots[i] = button;
                // Slot i goes to column i % 4, row i / 4: slot 5 sits at column 1, row 1.
                target.Grid.Add(button, i % 4, i / 4);
            }
            else if (previousItem != item)
            {
                button.Caption = item.Name;
                rebind?.Invoke(button, item);
            }
            button.IsVisible = true;
        }
    }

    static void ReleaseTilePage(TilePage target)
    {
        for (var i = 0; i < PageSize; i++)
        {
            target.Shown[i] = null;
            var button = target.Slots[i];
            if (button is null) continue;
            button.Caption = "";
            button.SetHovered(false);
            button.IsVisible = false;
        }
    }

    /// <summary>
    /// Self-check: makes 36 simulated swipes, sometimes cut short, and after each asserts the
    /// motion settled, buttons were reused in place, neighbours cannot act, and closing releases
    /// every binding, then writes a results file.
    /// </summary>
    internal async Task VerifyMemoryAndMotion(string folder)
    {
        Dictionary<(TilePage Page, int Slot), GlossyButton> originalSlots = new();
        IView[] originalDots = dots.Children.ToArray();
        var maximumButtons = 0;
        for (var cycle = 0; cycle < 36; cycle++)
        {
            // Turns back at either end and otherwise alternates two steps forward, two back, so
            // both neighbours and both edges are used.
            var direction = page == PageCount - 1 ? -1 : page == 0 ? 1 : cycle % 4 < 2 ? 1 : -1;
            BeginPageTouch();
            // Moves by 30% of the stage width, which the swipe state is expected to treat as a
            // claimed swipe.
            MovePageTouch(-direction * stage.Width * .3, 1);
            EndPageTouch();
            // Every fifth cycle interrupts the slide mid-animation to check that a cancelled move
            // settles cleanly.
            if (cycle % 5 == 0) { await Task.Delay(25); ResetPageMotion(); }
            await Task.Delay(260);
            var expected = PageItems(page);
            // Up to three tile grids (current and two neighbours) may be on the stage.
            if (turningPage || Math.Abs(pageOffset) > .1 || stage.Children.Count > 3 || tilePages.Count > 3
                || currentTiles.Shown.Count(item => item is not null) != expected.Count
                || !currentTiles.Shown.Take(expected.Count).SequenceEqual(expected))
                throw new InvalidOperationException("Main menu motion did not settle");
            if (!originalDots.SequenceEqual(dots.Children))
                throw new InvalidOperationException("Main menu recreated its page indicators");
            var createdButtons = 0;
            foreach (var pageInstance in tilePages)
            for (var slot = 0; slot < PageSize; slot++)
            {
                var button = pageInstance.Slots[slot];
                if (button is null) continue;
                createdButtons++;
                var key = (pageInstance, slot);
                if (originalSlots.TryGetValue(key, out var original) && original != button)
                    throw new InvalidOperationException("Main menu replaced a reusable button");
                originalSlots[key] = button;
                if (button.IsVisible != (pageInstance.Shown[slot] is not null)
                    || button.Caption != (pageInstance.Shown[slot]?.Name ?? ""))
                    throw new InvalidOperationException("Main menu retained an earlier slot binding");
                if (pageInstance != currentTiles && EligibleItem(pageInstance, slot) != null)
                    throw new InvalidOperationException("A neighboring main menu button accepted an action");
            }
            maximumButtons = Math.Max(maximumButtons, createdButtons);
            // Three pages of twelve slots put a ceiling of 36 buttons.
            if (createdButtons > 36) throw new InvalidOperationException("Main menu buttons exceeded their bound");
            if (CanChooseProduct)
                for (var i = 0; i < expected.Count; i++)
                    if (EligibleItem(currentTiles, i) != expected[i])
                        throw new InvalidOperationException("Main menu action targeted an earlier item");
            if (cycle % 4 == 0)
            {
                SetOpen(false);
                if (previousTiles != null || nextTiles != null || tilePages.Any(tilePage =>
                        tilePage.Shown.Any(item => item != null) || tilePage.Slots.Any(
                            control => control != null && (control.IsVisible || control.Caption.Length != 0)))) throw new InvalidOperationException("Hidden main menu retained item bindings");
                SetOpen(true); await Task.Delay(35);
            }
        }
        await File.WriteAllTextAsync(Path.Combine(folder, "main-menu-results.json"), JsonSerializer.Serialize(new { bounded = true, cycles = 36, maximumDots = 9, initialPages = 3, maximumButtons, reusedDots = true, reboundButtons = true, hiddenBindingsReleased = true }));
    }

    MenuPageViewport Viewport => MenuPageViewport.Create(stage.Width, tiles.ColumnSpacing, scale, PageCount, page);
    bool CanChooseProduct => open && !turningPage && !pageSwipe.SuppressTap
        && Environment.TickCount64 >= suppressProductTapUntil;

    void InitializePagingGesture()
    {
        SemanticProperties.SetDescription(stage, "Main menu. Swipe left for the next page or right for the previous page.");
        stage.SizeChanged += (_, _) =>
        {
            // Many size changes in one pass collapse into a single queued reset, run after layout
            // on the dispatcher.
            if (resizeQueued) return;
            resizeQueued = true;
            Dispatcher.Dispatch(() =>
            {
                resizeQueued = false;
                ResetPageMotion();
            });
        };
        // Handlers are moved from the old native view to the new one whenever the platform view is
        // replaced.
        stage.HandlerChanging += (_, _) => DetachPagingPointer();
        stage.HandlerChanged += (_, _) => AttachPagingPointer();
        Loaded += (_, _) => AttachPagingPointer();
        Unloaded += (_, _) => DetachPagingPointer();
    }

    void BeginPageTouch()
    {
        // A new touch clears any leftover tap suppression from the previous swipe.
        suppressProductTapUntil = 0;
        pageSwipe.Begin(stage.Width, page, PageCount);
    }

    void MovePageTouch(double dx, double dy)
    {
        pageSwipe.Move(dx, dy);
        PositionPages(pageSwipe.Offset);
    }

    void EndPageTouch()
    {
        if (!pageSwipe.Active) return;
        var claimed = pageSwipe.SuppressTap;
        var direction = pageSwipe.End();
        // Unclaimed movement counts as a tap: the swipe is dropped with no suppression and no page
        // change.
        if (!claimed) { pageSwipe.Reset(); return; }
        suppressProductTapUntil = Environment.TickCount64 + 250;
        // Not awaited; MovePage guards itself with turningPage and the revision counter.
        MovePage(direction);
    }

    void ResetPageMotion()
    {
        pageMotionRevision++;
        // Cutting off a swipe or slide still blocks taps briefly, so the release that follows does
        // not choose a tile.
        if (pageSwipe.Active || turningPage)
            suppressProductTapUntil = Environment.TickCount64 + 250;
        ReleasePagingPointer();
        stage.AbortAnimation(PageAnimation);
        pageSwipe.Reset();
        turningPage = false;
        tiles.InputTransparent = false;
        if (open) RefreshNeighborPages();
        else
        {
            ReleaseNeighbor(ref previousTiles);
            ReleaseNeighbor(ref nextTiles);
            // When closed, the current page is put back at offset zero with no neighbours beside
            // it.
            PositionPages(0);
        }
    }

    void RefreshNeighborPages()
    {
        // ??= keeps an existing neighbour page and only builds a missing one.
        if (page > 0) previousTiles ??= CreateNeighbor(page - 1);
        else ReleaseNeighbor(ref previousTiles);
        if (page + 1 < PageCount) nextTiles ??= CreateNeighbor(page + 1);
        else ReleaseNeighbor(ref nextTiles);
        PositionPages(0);
    }

    TilePage CreateNeighbor(int index)
    {
        // Reuses a pooled page that is none of the three live roles before creating one.
        var target = tilePages.FirstOrDefault(candidate => candidate != currentTiles
            && candidate != previousTiles && candidate != nextTiles);
        if (target is null)
        {
            // The pool holds current, previous and next, so needing a fourth means the roles got
            // out of step.
            if (tilePages.Count >= 3)
                throw new InvalidOperationException("Main menu page pool exceeded its bound.");
            target = CreateTilePage();
            stage.Add(target.Grid);
        }
        // Neighbours take no input, so a tile only partly slid into view cannot be pressed.
        target.Grid.InputTransparent = true;
        PaintTilePage(target, PageItems(index));
        target.Grid.IsVisible = true;
        return target;
    }

    async Task MovePage(int direction)
    {
        if (!open || turningPage) return;
        direction = Math.Sign(direction);
        // A move past either end becomes direction 0, which only springs back to the current page.
        if (page + direction < 0 || page + direction >= PageCount) direction = 0;
        var revision = ++pageMotionRevision;
        turningPage = true;
        tiles.InputTransparent = true;
        try
        {
            if (direction == 0)
            {
                await SlidePage(0, 130);
                return;
            }
            var incoming = direction > 0 ? nextTiles : previousTiles;
            // With no neighbour on that side, the finally block just snaps back to offset zero.
            if (incoming is null) return;
            var distance = Viewport.Distance;
            // Stops if the slide was cancelled, a newer motion started, or the panel closed; the
            // finally block then resets only when no newer motion owns the state.
            if (!await SlidePage(-direction * distance, 210) || revision != pageMotionRevision || !open) return;
            var outgoing = currentTiles;
            if (direction > 0)
            {
                // The old current page turns into the neighbour behind; the far neighbour is
                // released and Paint's refresh builds the new one ahead.
                ReleaseNeighbor(ref previousTiles);
                previousTiles = outgoing;
                nextTiles = null;
            }
            else
            {
                ReleaseNeighbor(ref nextTiles);
                nextTiles = outgoing;
                previousTiles = null;
            }
            outgoing.Grid.InputTransparent = true;
            currentTiles = incoming;
            tiles.InputTransparent = false;
            page += direction;
            // Paint repaints the new current page and builds the missing neighbour, and runs
            // before changed so listeners see the finished page.
            Paint();
            changed(page);
        }
        finally
        {
            // Cleanup only if this move is still the latest; a newer reset or move has already set
            // the state.
            if (revision == pageMotionRevision)
            {
                pageSwipe.Reset();
                turningPage = false;
                tiles.InputTransparent = false;
                PositionPages(0);
            }
        }
    }

    Task<bool> SlidePage(double destination, uint duration)
    {
        // Within half a unit of the target, the page is placed directly instead of animated.
        if (Math.Abs(pageOffset - destination) < .5)
        {
            PositionPages(destination);
            return Task.FromResult(true);
        }
        // When reduced effects or system animations are off, the page jumps straight to the
        // target.
        if (AppAppearance.ReduceEffects
#if WINDOWS
            || !new UISettings().AnimationsEnabled
#endif
            )
        {
            PositionPages(destination);
            return Task.FromResult(true);
        }
        var finished = new TaskCompletionSource<bool>();
        var revision = pageMotionRevision;
        var animation = new Animation(x =>
        {
            // Frames from a superseded animation are ignored so they cannot move pages after a
            // reset.
            if (revision == pageMotionRevision) PositionPages(x);
        }, pageOffset, destination);
        animation.Commit(stage, PageAnimation, length: duration, easing: Easing.CubicOut,
            finished: (_, cancelled) => finished.TrySetResult(!cancelled));
        return finished.Task;
    }

    void PositionPages(double offset)
    {
        pageOffset = offset;
        var viewport = Viewport;
        PositionTilePage(currentTiles, 0, viewport, offset);
        PositionTilePage(previousTiles, -1, viewport, offset);
        PositionTilePage(nextTiles, 1, viewport, offset);
    }

    void PositionTilePage(TilePage? target, int direction, MenuPageViewport viewport, double offset)
    {
        if (target is null) return;
        var bounds = new Rect(viewport.Position(direction), 0,
            viewport.PageWidth(direction), Math.Max(0, stage.Height));
        // Bounds are set only when they differ, to avoid a layout pass every animation frame.
        if (AbsoluteLayout.GetLayoutBounds(target.Grid) != bounds)
            AbsoluteLayout.SetLayoutBounds(target.Grid, bounds);
        // All pages share the same TranslationX, so they slide together while their layout slots
        // stay apart.
        target.Grid.TranslationX = offset;
    }

    void ReleaseNeighbor(ref TilePage? neighbor)
    {
        var target = neighbor;
        neighbor = null;
        if (target is null) return;
        target.Grid.InputTransparent = true;
        ReleaseTilePage(target);
        target.Grid.IsVisible = false;
        target.Grid.TranslationX = 0;
    }

    void AttachPagingPointer()
    {
#if WINDOWS
        var native = stage.Handler?.PlatformView as UIElement;
        if (native == pagingNative) return;
#endif
        DetachPagingPointer();
#if WINDOWS
        pagingNative = native;
        if (native is null) return;
#endif
        // Saved so detaching can put it back; None keeps built-in manipulation from taking the
        // drag from these handlers.
#if WINDOWS
        previousManipulationMode = native.ManipulationMode;
        native.ManipulationMode = ManipulationModes.None;
#endif
        // handledEventsToo is true so presses and moves already handled by tile buttons still
        // drive paging.
#if WINDOWS
        native.AddHandler(UIElement.PointerPressedEvent,
            new PointerEventHandler(PagingPressed), true);
        native.AddHandler(UIElement.PointerMovedEvent,
            new PointerEventHandler(PagingMoved), true);
        native.AddHandler(UIElement.PointerReleasedEvent,
            new PointerEventHandler(PagingReleased), true);
        native.AddHandler(UIElement.PointerCanceledEvent,
            new PointerEventHandler(PagingLost), true);
        native.AddHandler(UIElement.PointerCaptureLostEvent,
            new PointerEventHandler(PagingCaptureLost), true);
        native.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(PagingKeyDown), true);
#endif
    }

    void DetachPagingPointer()
    {
        ResetPageMotion();
#if WINDOWS
        var native = pagingNative;
        if (native is null) return;
#endif
        // RemoveHandler matches by delegate target and method, so new wrapper delegates remove the
        // ones added.
#if WINDOWS
        native.RemoveHandler(UIElement.PointerPressedEvent,
            new PointerEventHandler(PagingPressed));
        native.RemoveHandler(UIElement.PointerMovedEvent,
            new PointerEventHandler(PagingMoved));
        native.RemoveHandler(UIElement.PointerReleasedEvent,
            new PointerEventHandler(PagingReleased));
        native.RemoveHandler(UIElement.PointerCanceledEvent,
            new PointerEventHandler(PagingLost));
        native.RemoveHandler(UIElement.PointerCaptureLostEvent,
            new PointerEventHandler(PagingCaptureLost));
        native.RemoveHandler(UIElement.KeyDownEvent, new KeyEventHandler(PagingKeyDown));
        native.ManipulationMode = previousManipulationMode;
        pagingNative = null;
#endif
    }

#if WINDOWS
    void PagingPressed(object sender, PointerRoutedEventArgs e)
    {
        if (!open || turningPage || pagingNative is null) return;
        // A second pointer while one is tracked ends the swipe; both are captured and the new
        // one's release is deferred so neither reaches the tiles.
        if (pagingPointer != null)
        {
            // Blocks PagingLost from resetting for the capture changes this code itself causes.
            transferringCapture = true;
            try
            {
                pagingCaptured = pagingNative.CapturePointer(pagingPointer);
                pagingNative.CapturePointer(e.Pointer);
            }
            finally { transferringCapture = false; }
            var captured = pagingNative;
            ResetPageMotion();
            WindowsPointerRelease.Defer(captured, e.Pointer);
            e.Handled = true;
            return;
        }
        var point = e.GetCurrentPoint(pagingNative);
        // Ignores hover and mouse buttons other than the left one.
        if (!e.Pointer.IsInContact ||
            e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse &&
            !point.Properties.IsLeftButtonPressed) return;
        pagingPointer = e.Pointer;
        pagingOrigin = point.Position;
        BeginPageTouch();
    }
#endif

#if WINDOWS
    void PagingMoved(object sender, PointerRoutedEventArgs e)
    {
        if (pagingPointer?.PointerId != e.Pointer.PointerId || pagingNative is null)
            return;
        var position = e.GetCurrentPoint(pagingNative).Position;
        MovePageTouch(position.X - pagingOrigin.X, position.Y - pagingOrigin.Y);
        // Capture begins only once the swipe claims the gesture, so a plain tap still reaches the
        // tile under it.
        if (!pageSwipe.SuppressTap) return;
        if (!pagingCaptured)
        {
            transferringCapture = true;
            try { pagingCaptured = pagingNative.CapturePointer(e.Pointer); }
            finally { transferringCapture = false; }
        }
        e.Handled = true;
    }
#endif

#if WINDOWS
    void PagingReleased(object sender, PointerRoutedEventArgs e)
    {
        if (pagingPointer?.PointerId != e.Pointer.PointerId || pagingNative is null)
            return;
        var position = e.GetCurrentPoint(pagingNative).Position;
        MovePageTouch(position.X - pagingOrigin.X, position.Y - pagingOrigin.Y);
        // Read before EndPageTouch resets the swipe state.
        var handled = pageSwipe.SuppressTap;
        ReleasePagingPointer();
        EndPageTouch();
        if (handled) e.Handled = true;
    }
#endif

#if WINDOWS
    void PagingLost(object sender, PointerRoutedEventArgs e)
    {
        if (transferringCapture || pagingPointer?.PointerId != e.Pointer.PointerId)
            return;
        ResetPageMotion();
    }
#endif

#if WINDOWS
    void PagingCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        // Only capture lost from this stage's own capture counts; capture changes bubbling from
        // child elements are ignored.
        if (pagingCaptured && ReferenceEquals(e.OriginalSource, pagingNative))
            PagingLost(sender, e);
    }
#endif

    void ReleasePagingPointer()
    {
#if WINDOWS
        var pointer = pagingPointer;
#endif
        var captured = pagingCaptured;
#if WINDOWS
        pagingPointer = null;
#endif
        pagingCaptured = false;
        // Release is deferred, not done inside the current pointer event.
#if WINDOWS
        if (captured && pointer != null)
            WindowsPointerRelease.Defer(pagingNative, pointer);
#endif
    }

#if WINDOWS
    void PagingKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // A key press with no pointer down cancels any pending swipe and tap suppression, so
        // keyboard activation of a tile is not blocked.
        if (pagingPointer == null && !turningPage)
        {
            pageSwipe.Reset();
            suppressProductTapUntil = 0;
        }
    }
#endif
}
