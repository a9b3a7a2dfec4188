using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Core;

namespace OblaRo.App;

internal sealed class CashierModifierDialog : PosModalView
{
    private readonly CashierModifierNavigation navigation;
    private readonly TaskCompletionSource<IReadOnlyList<string>> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CashierModifierPanel body;
    private readonly Grid options;
    private readonly ScrollView scroll;
    private readonly HorizontalStackLayout tracker = new() { Spacing = 0 };
    private readonly Label heading, guidance, progress, message;
    private readonly Button accept, cancel, next, photosMode, textMode, decrease, increase;
    private readonly Label quantityText;
    private readonly Image parentPhoto;
    private readonly ModifierPhotoProgress photoProgress = new();
    private readonly Grid photoProgressSlot;
    private readonly ProgressBar photoProgressBar;
    private readonly Label photoProgressText;
    private readonly CancellationTokenSource parentPhotoLifetime = new();
    private CancellationTokenSource? parentPhotoRequest;
    private readonly List<(OblaRo.Core.PosModifierOption Option, Button Button, Image Image, Border Tile, Label Label)> choices = [];
    private readonly List<(string Key, Button Button, Border Circle, Label Number, Label Text, Label Count)> steps = [];
    private readonly string productName, imageRoot, productImage;
    private readonly bool quantityEditable, allowPhotos, fillRestaurantPane;
    private CancellationTokenSource? photoPage;
    private string? shownPage;
    private bool closing, layoutQueued, itemDetailOpen;
    private bool? shownPhotos;
    private int columns = 4;
    internal override Rect ResolveDockedBounds(Rect viewport) =>
        fillRestaurantPane ? RestaurantPresentationLayout.OperationBounds(viewport) : viewport;
    public Task<IReadOnlyList<string>> Answer => answer.Task;
    public decimal Quantity => navigation.Quantity;
    private bool PhotosEnabled => allowPhotos && !AppAppearance.IsSuperLite && PosCatalogPhotoPreference.ShowPhotos;
    private bool HeroPhotoEnabled => allowPhotos && !AppAppearance.IsSuperLite;

    public CashierModifierDialog(string productName, PosModifierCatalog catalog, string imageRoot, string productImage = "", decimal quantity = 1, IReadOnlyList<string>? existingKeys = null, bool quantityEditable = true, string? initialOptionKey = null, bool allowPhotos = true, bool fillRestaurantPane = false)
    {
        this.productName = productName;
        this.imageRoot = imageRoot;
        this.productImage = productImage;
        this.quantityEditable = quantityEditable;
        this.allowPhotos = allowPhotos;
        this.fillRestaurantPane = fillRestaurantPane;
        var selection = new PosModifierSelection(catalog, existingKeys);
        navigation = new CashierModifierNavigation(selection, existingKeys is null ? Array.Empty<PosModifierStep>() : selection.Steps, quantity);
        // The existing option is focused only when editing an existing selection.
        if (existingKeys != null) navigation.FocusExistingOption(initialOptionKey);
        body = new CashierModifierPanel
        {
            Padding = 12, RowSpacing = 8, BackgroundColor = CatalogItemVisuals.Surface,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)
            }
        };

        var parent = new VerticalStackLayout { Spacing = 4, HorizontalOptions = LayoutOptions.Center };
        parentPhoto = new Image { Aspect = Aspect.AspectFit, WidthRequest = 192,
            HeightRequest = 128, BackgroundColor = Colors.White, IsVisible = HeroPhotoEnabled };
        parent.Add(parentPhoto);
        parent.Add(CatalogItemVisuals.Label(productName, 21, true));
        decrease = CatalogItemVisuals.Button("−", () => ChangeQuantity(-1), "neutral", 23);
        increase = CatalogItemVisuals.Button("+", () => ChangeQuantity(1), "neutral", 23);
        SemanticProperties.SetDescription(decrease, "Decrease quantity");
        SemanticProperties.SetDescription(increase, "Increase quantity");
        quantityText = CatalogItemVisuals.Label("", 19, true);
        quantityText.VerticalOptions = LayoutOptions.Center;
        var quantityControl = new HorizontalStackLayout { Spacing = 14,
            HorizontalOptions = LayoutOptions.Center };
        quantityControl.Add(decrease);
        quantityControl.Add(quantityText);
        quantityControl.Add(increase);
        parent.Add(quantityControl);

        photosMode = PosCatalogViewButton.Create(true, () => SetPhotoMode(true));
        textMode = PosCatalogViewButton.Create(false, () => SetPhotoMode(false));
        var viewMode = new HorizontalStackLayout { Spacing = 6, HorizontalOptions = LayoutOptions.End, IsVisible = allowPhotos };
        viewMode.Add(photosMode);
        viewMode.Add(textMode);

        var toolbar = new Grid { RowSpacing = 4 };
        toolbar.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        toolbar.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        toolbar.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        photoProgressSlot = new Grid { HeightRequest = 24 };
        photoProgressSlot.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        photoProgressSlot.RowDefinitions.Add(new RowDefinition(new GridLength(4)));
        photoProgressText = CatalogItemVisuals.Label("", 12, false, true);
        photoProgressBar = new ProgressBar { ProgressColor = CatalogItemVisuals.Accent,
            HeightRequest = 4 };
        SemanticProperties.SetDescription(photoProgressBar, "Loading option photos");
        photoProgressSlot.Add(photoProgressText);
        photoProgressSlot.Add(photoProgressBar, 0, 1);
        toolbar.Add(viewMode);
        toolbar.Add(parent, 0, 1);
        toolbar.Add(photoProgressSlot, 0, 2);
        body.Add(toolbar);

        body.Add(new ScrollView { Content = tracker,
            Orientation = ScrollOrientation.Horizontal, HeightRequest = 78,
            VerticalScrollBarVisibility = ScrollBarVisibility.Never,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never }, 0, 5);

        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        header.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        header.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        heading = CatalogItemVisuals.Label("", 20, true);
        guidance = CatalogItemVisuals.Label("", 16, false, true);
        progress = CatalogItemVisuals.Label("", 16, false, true);
        header.Add(heading);
        header.Add(progress, 1, 0);
        header.Add(guidance, 0, 1);
        Grid.SetColumnSpan(guidance, 2);
        body.Add(header, 0, 1);

        options = new Grid { ColumnSpacing = 10, RowSpacing = 10,
            VerticalOptions = LayoutOptions.Start };
        scroll = new ScrollView { Content = options, Orientation = ScrollOrientation.Vertical,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always };
        body.Add(scroll, 0, 2);

        next = CatalogItemVisuals.Button("Next", () => {
            if (!closing && navigation.Move(1)) Render();
        }, "primary", 17);
        next.HorizontalOptions = LayoutOptions.End;
        next.MinimumWidthRequest = 116;
        SemanticProperties.SetDescription(next, "Next modifier group");
        body.Add(next, 0, 3);
        message = CatalogItemVisuals.Label("", 15, false, true);
        message.MinimumHeightRequest = 22;
        body.Add(message, 0, 4);
        var commands = new Grid { ColumnSpacing = 8 };
        commands.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        commands.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        cancel = CatalogItemVisuals.Button("Cancel", () => Finish(null), "red", 16);
        accept = CatalogItemVisuals.Button("DONE", Confirm, "primary", 16);
        commands.Add(cancel);
        commands.Add(accept, 1, 0);
        body.Add(commands, 0, 6);

        body.Projection = Project;
        Render();
        AppAppearance.Preserve(body);
        SetEmbeddedPanel(body, fillRestaurantPane);
        // Bursts of size changes are merged into one dispatched relayout through layoutQueued.
        // Tiles are rearranged only when the column count really changes.
        SizeChanged += (_, _) =>
        {
            if (layoutQueued || closing) return;
            layoutQueued = true;
            Dispatcher.Dispatch(() =>
            {
                layoutQueued = false;
                // Bodies narrower than 426 get 2 columns, otherwise 4. A width of 0 (not yet
                // measured) keeps 4.
                int next = body.Width > 0 && body.Width < 426 ? 2 : 4;
                if (closing) return;
                if (next != columns)
                {
                    columns = next;
                    ArrangeCards();
                    RefreshReactPresentation();
                }
                UpdatePhotoDimensions();
            });
        };
    }

    /// <summary>
    /// Builds the state snapshot for the alternate presentation. The step actions index into steps,
    /// so this assumes the tracker was built for the current navigation.Steps.
    /// </summary>
    private object Project(Func<View, object> action, Func<ImageSource?, string?> picture, Func<View, object> detail) => new {
        ItemDetailOpen = itemDetailOpen,
        FillRestaurantPane = fillRestaurantPane,
        Product = productName,
        ParentImage = HeroPhotoEnabled ? picture(parentPhoto.Source)
            : null,
        HasParentImage = HeroPhotoEnabled,
        SuperLite = AppAppearance.IsSuperLite,
        Views = allowPhotos
            ? new { Photos = action(photosMode), Text = action(textMode) }
            : null,
        Quantity = new { Value = navigation.Quantity.ToString(CultureInfo.InvariantCulture),
            Minus = action(decrease), Plus = action(increase) },
        Heading = heading.Text, Guidance = guidance.Text, Message = message.Text,
        Step = navigation.Step, Page = navigation.TransitionKey, Animations = !AppAppearance.ReduceEffects,
        HasPhotos = PhotosEnabled, Selected = navigation.Selection.SelectedKeys.Count,
        Photos = new {
            Generation = photoProgress.Generation, Total = photoProgress.Total,
            Completed = photoProgress.Completed, Loading = PhotosEnabled && photoProgress.Loading
        },
        Colors = new {
            Surface = CatalogItemVisuals.Surface.ToHex(), Panel = CatalogItemVisuals.Panel.ToHex(), Ink = CatalogItemVisuals.Ink.ToHex(),
            Muted = CatalogItemVisuals.Muted.ToHex(), Accent = CatalogItemVisuals.Accent.ToHex(),
            AccentSoft = CatalogItemVisuals.AccentSoft.ToHex(), Selected = CatalogItemVisuals.SelectionText.ToHex(),
            Stroke = CatalogItemVisuals.Stroke.ToHex()
        },
        Steps = navigation.Steps.Select((item, index) => new {
            item.Group.Key, item.Group.Name, item.ParentName,
            Count = item.Group.Options.Count(x => navigation.Selection.IsSelected(x.Key)),
            Ready = navigation.Ready(item.Group), Complete = navigation.Completed(item.Group),
            Current = index == navigation.Step, Action = action(steps[index].Button)
        }).ToArray(),
        Choices = choices.Select(tile => new {
            tile.Option.Key, tile.Option.Name, Price = Price(tile.Option.Price),
            Selected = navigation.Selection.IsSelected(tile.Option.Key), Locked = tile.Option.Locked,
            Picture = PhotosEnabled ? picture(tile.Image.Source) : null,
            Action = action(tile.Button), Detail = detail(tile.Tile)
        }).ToArray(),
        Accept = action(accept), Cancel = action(cancel), Next = action(next)
    };

    private void Render()
    {
        quantityText.Text = navigation.Quantity.ToString(CultureInfo.InvariantCulture);
        // Quantity stays within 1..99 in the UI. Both buttons are also disabled once closing has
        // started.
        decrease.IsEnabled = !closing && quantityEditable && navigation.Quantity > 1;
        increase.IsEnabled = !closing && quantityEditable && navigation.Quantity < 99;

        var selection = navigation.Selection;
        var group = navigation.Group;
        // With no steps, the heading falls back to "Options" and the progress text is empty.
        var step = navigation.Steps.Count == 0 ? null : navigation.Steps[navigation.Step];
        heading.Text = step == null ? "Options" :
            string.IsNullOrEmpty(step.ParentName) ? group!.Name : $"{step.ParentName} · {group!.Name}";
        progress.Text = navigation.Steps.Count == 0 ? "" :
            $"{navigation.Step + 1} / {navigation.Steps.Count}";
        guidance.Text = group == null ? "No options are required." : Limits(group);
        // The step tracker is rebuilt only when the sequence of group keys changes. Otherwise the
        // existing step buttons are restyled in place.
        if (!steps.Select(x => x.Key).SequenceEqual(navigation.Steps.Select(x => x.Group.Key)))
        {
            steps.Clear();
            tracker.Clear();
            foreach (var step_ in navigation.Steps)
            {
                var key = step_.Group.Key;
                var number = CatalogItemVisuals.Label((steps.Count + 1).ToString(CultureInfo.InvariantCulture), 17, true);
                number.HorizontalTextAlignment = TextAlignment.Center;
                var circle = CatalogItemVisuals.Card(number, 0);
                circle.WidthRequest = circle.HeightRequest = 34;
                circle.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 17 };
                circle.StrokeThickness = 2;
                var hit = new Grid { HeightRequest = 40 };
                hit.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                hit.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                hit.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                hit.Add(new BoxView { Color = Color.FromArgb("#107C41"), HeightRequest = 2,
                    VerticalOptions = LayoutOptions.Center, IsVisible = steps.Count > 0 });
                hit.Add(circle, 1, 0);
                hit.Add(new BoxView { Color = Color.FromArgb("#107C41"), HeightRequest = 2,
                    VerticalOptions = LayoutOptions.Center,
                    IsVisible = steps.Count + 1 < navigation.Steps.Count }, 2, 0);
                var text = CatalogItemVisuals.Label(string.IsNullOrEmpty(step_.ParentName)
                    ? step_.Group.Name : $"{step_.ParentName} · {step_.Group.Name}", 12);
                text.HorizontalTextAlignment = TextAlignment.Center;
                text.LineBreakMode = LineBreakMode.NoWrap;
                text.Margin = new Thickness(8, 0);
                var count = CatalogItemVisuals.Label("", 12);
                count.HorizontalTextAlignment = TextAlignment.Center;
                var tag = new Grid { HeightRequest = 78, MinimumWidthRequest = 96, RowSpacing = 2 };
                tag.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                tag.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                tag.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                tag.Add(hit);
                tag.Add(text, 0, 1);
                tag.Add(count, 0, 2);
                var button = new Button { Style = new Style(typeof(Button)), Text = "", BackgroundColor = Colors.Transparent,
                    TextColor = Colors.Transparent,
                    BorderWidth = 0, Padding = 0, MinimumHeightRequest = 0, CornerRadius = 8 };
                button.Clicked += (_, _) => { if (!closing && navigation.Visit(key)) Render(); };
                SemanticProperties.SetDescription(button, text.Text);
                AppAppearance.Preserve(button);
                button.Focused += (_, _) => circle.StrokeThickness = 4;
                button.Unfocused += (_, _) => circle.StrokeThickness = 2;
                // Turns off the WinUI focus rectangle on the native button. Focus is shown instead
                // by thickening the circle stroke from 2 to 4.
                button.HandlerChanged += (_, _) =>
                {
#if WINDOWS
                    if (button.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Button native)
                        native.UseSystemFocusVisuals = false;
#endif
                };
                tag.Add(button);
                Grid.SetRowSpan(button, 3);
                steps.Add((key, button, circle, number, text, count));
                tracker.Add(tag);
            }
        }
        for (int index = 0; index < steps.Count; index++)
        {
            var step_ = navigation.Steps[index];
            var current = index == navigation.Step;
            var complete = navigation.Completed(step_.Group);
            // A step can be visited only when navigation allows it, so the cashier cannot jump
            // past groups that are not yet satisfied.
            steps[index].Button.IsEnabled = !closing && navigation.CanVisit(index);
            var green = Color.FromArgb("#107C41");
            steps[index].Circle.BackgroundColor = current ? CatalogItemVisuals.AccentSoft :
                complete ? green : CatalogItemVisuals.Surface;
            steps[index].Circle.Stroke = complete && !current ? green : CatalogItemVisuals.Ink;
            steps[index].Number.TextColor = current ? CatalogItemVisuals.SelectionText : complete ? Colors.White : CatalogItemVisuals.Ink;
            steps[index].Text.TextColor = CatalogItemVisuals.Ink;
            steps[index].Text.FontAttributes = current ? FontAttributes.Bold : FontAttributes.None;
            steps[index].Count.TextColor = CatalogItemVisuals.Ink;
            steps[index].Count.Text = step_.Group.Options.Count(x => selection.IsSelected(x.Key))
                .ToString(CultureInfo.InvariantCulture) + " selected";
            SemanticProperties.SetDescription(steps[index].Button,
                steps[index].Text.Text + ", " + steps[index].Count.Text);
        }

        // TransitionKey decides when the option tiles are rebuilt. Toggling an option inside the
        // same page keeps the tiles and only restyles them below.
        bool groupChanged = shownPage != navigation.TransitionKey;
        if (groupChanged)
        {
            shownPage = navigation.TransitionKey;
            // The field is cleared before cancel and dispose, so nothing reads a disposed source
            // through photoPage.
            var oldPage = photoPage;
            photoPage = null;
            oldPage?.Cancel();
            oldPage?.Dispose();
            choices.Clear();
            options.Clear();
            foreach (var option in navigation.VisibleOptions)
            {
                var image = new Image { Aspect = Aspect.AspectFit, BackgroundColor = Colors.White,
                    HeightRequest = 96,
                    IsVisible = PhotosEnabled };
                var label = CatalogItemVisuals.Label(option.Name + "\n" + Price(option.Price), 13, true);
                label.Margin = new Thickness(6, 4);
                label.MinimumHeightRequest = 44;
                var tag = new Grid();
                tag.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                tag.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                tag.Add(image);
                tag.Add(label, 0, 1);
                var button = new Button { Text = "", BackgroundColor = Colors.Transparent, BorderWidth = 0,
                    CornerRadius = 10, HeightRequest = -1, Padding = 0,
                    IsEnabled = !option.Locked };
                button.Clicked += (_, _) => { if (!closing && navigation.Toggle(option.Key)) Render(); };
                tag.Add(button);
                Grid.SetRowSpan(button, 2);
                AppAppearance.Preserve(button);
                var tile = new ItemDetailCard
                {
                    Content = tag, Padding = 0, Stroke = CatalogItemVisuals.Stroke,
                    StrokeThickness = 2,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
                    BackgroundColor = CatalogItemVisuals.Panel,
                    OpenDetails = () => _ = ShowItemDetail(option)
                };
                AppAppearance.Preserve(tile);
                choices.Add((option, button, image, tile, label));
            }
            ArrangeCards();
            if (choices.Count == 0)
                options.Add(CatalogItemVisuals.Label("No choices are configured for this group.", 18,
                    false, true));
            _ = scroll.ScrollToAsync(0, 0, false);
        }
        RefreshPhotos(groupChanged);
        foreach (var item in choices)
        {
            var chosen = selection.IsSelected(item.Option.Key);
            item.Tile.Stroke = chosen ? CatalogItemVisuals.Accent :
                CatalogItemVisuals.Stroke;
            item.Tile.BackgroundColor = chosen ? CatalogItemVisuals.AccentSoft :
                CatalogItemVisuals.Panel;
            item.Label.TextColor = chosen ? CatalogItemVisuals.SelectionText :
                CatalogItemVisuals.Ink;
            item.Label.Text = (chosen ? "✓ " : "") + item.Option.Name + "\n" +
                Price(item.Option.Price) +
                (item.Option.Locked ? " · Preset" : "");
            SemanticProperties.SetDescription(item.Button,
                item.Option.Name + (chosen ? ", selected" : ", not selected") +
                (item.Option.Locked ? ", preset" : ""));
        }

        // A null validation message means the selection is acceptable. Only then is DONE enabled.
        var validation = selection.ValidationMessage;
        message.Text = validation ?? $"{selection.SelectedKeys.Count} option(s) selected · Ready to add";
        accept.IsEnabled = !closing && validation == null;
        // Next is hidden on the last step, and disabled when the following step cannot be visited
        // yet.
        next.IsVisible = navigation.Step + 1 < navigation.Steps.Count;
        next.IsEnabled = !closing && navigation.CanVisit(navigation.Step + 1);
        RefreshReactPresentation();
    }

    private async Task ShowItemDetail(OblaRo.Core.PosModifierOption option)
    {
        // Only one detail dialog opens at a time, and only for an option still shown on the
        // current page.
        if (closing || itemDetailOpen || choices.All(tile => !ReferenceEquals(tile.Option, option))) return;
        itemDetailOpen = true;
        try { await ShowChildDialogAsync(new ItemDetailDialog(option.Name, imageRoot, option.Image)); }
        catch (Exception ex)
        {
            UiDiagnostics.Record("Modifier item detail unavailable", error: ex);
            if (!closing) message.Text = "Item detail could not be opened.";
        }
        finally
        {
            itemDetailOpen = false;
            if (!closing) RefreshReactPresentation();
        }
    }

    private void SetPhotoMode(bool show)
    {
        // Photo mode cannot be turned on in super-lite appearance. Text mode stays available.
        if (!allowPhotos || closing || (show && AppAppearance.IsSuperLite)) return;
        PosCatalogPhotoPreference.ShowPhotos = show;
        Render();
    }

    /// <summary>
    /// Shows or hides photos and restarts thumbnail loading when the photo mode flips or a new
    /// group page was built. Otherwise it only repaints the mode buttons and leaves running loads
    /// alone.
    /// </summary>
    private void RefreshPhotos(bool groupChanged)
    {
        bool show = PhotosEnabled;
        // shownPhotos starts null, so the first call always counts as a switch and starts loading.
        bool switched = shownPhotos != show;
        shownPhotos = show;
        parentPhoto.IsVisible = HeroPhotoEnabled;
        foreach (var item in choices) item.Image.IsVisible = show;
        photosMode.IsEnabled = allowPhotos && !closing && !AppAppearance.IsSuperLite;
        textMode.IsEnabled = !closing;
        PosCatalogViewButton.Paint(photosMode, show);
        PosCatalogViewButton.Paint(textMode, !show);
        // The hero photo is requested once per dialog. The request is linked to
        // parentPhotoLifetime so OnClosed cancels it even if this field was replaced.
        if (HeroPhotoEnabled && parentPhotoRequest == null)
        {
            parentPhotoRequest = CancellationTokenSource.CreateLinkedTokenSource(parentPhotoLifetime.Token);
            _ = LoadParentPhoto(productImage, parentPhotoRequest.Token);
        }
        if (switched || groupChanged)
        {
            // The old page's token must be cancelled before a new generation begins, or its late
            // results could be applied to the new tiles.
            photoPage?.Cancel();
            photoPage?.Dispose();
            photoPage = null;
            foreach (var item in choices) item.Image.Source = null;
            // Begin returns a fresh generation number. Completions tagged with an older generation
            // are rejected by photoProgress.
            long generation = photoProgress.Begin(show, choices.Count);
            UpdatePhotoProgress();
            if (show && choices.Count > 0)
            {
                photoPage = new CancellationTokenSource();
                // The tile list is copied so later changes to choices do not affect this load's
                // indexes.
                _ = LoadPhotos(shownPage!, choices.ToArray(), generation, photoPage.Token);
            }
        }
    }

    private void UpdatePhotoProgress()
    {
        photoProgressSlot.IsVisible = PhotosEnabled;
        photoProgressBar.IsVisible = photoProgressText.IsVisible =
            PhotosEnabled && photoProgress.Loading;
        photoProgressBar.Progress = photoProgress.Value;
        photoProgressText.Text = $"Loading photos… {photoProgress.Completed} / {photoProgress.Total}";
    }

    /// <summary>
    /// Lays choices out row by row. Index i goes to column i % columns, row i / columns; with 4
    /// columns, index 5 lands at column 1, row 1.
    /// </summary>
    private void ArrangeCards()
    {
        options.Clear();
        options.RowDefinitions.Clear();
        options.ColumnDefinitions.Clear();
        for (int column = 0; column < columns; column++)
            options.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (int index = 0; index < choices.Count; index++)
        {
            if (index % columns == 0) options.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            options.Add(choices[index].Tile, index % columns,
                index / columns);
        }
        UpdatePhotoDimensions();
    }

    /// <summary>
    /// Sizes tile photos from the tile width. For example, with a body width of 500 and padding of
    /// 12 on each side: available = 500 - 24 - 18 = 458. With 4 columns and spacing 10, the tile
    /// width is (458 - 30) / 4 = 107. The image height is then (107 - 4) * 0.75 = 77.25, rounded to
    /// 77, and always clamped to 48..144 (or 48..220 when the body is taller than 740).
    /// </summary>
    private void UpdatePhotoDimensions()
    {
        if (closing || body.Width <= 0 || double.IsNaN(body.Width) || double.IsInfinity(body.Width)) return;
        double available = body.Width - body.Padding.HorizontalThickness - 18;
        double tileWidth = Math.Max(0, (available - options.ColumnSpacing * (columns - 1)) / columns);
        int ceiling = body.Height > 0 && body.Height <= 740 ? 144 : 220;
        double value = Math.Round(Math.Clamp(Math.Max(0, tileWidth - 4) * 0.75, 48, ceiling));
        foreach (var item in choices)
            if (Math.Abs(item.Image.HeightRequest - value) > 0.5) item.Image.HeightRequest = value;
    }

    /// <summary>
    /// Loads option thumbnails for one page, at most two at a time. Each result is applied on the
    /// UI thread only if the dialog is open, the page key still matches, photos are still on and
    /// the progress tracker accepts this generation and index. A stale load from a previous group
    /// or mode therefore never paints a tile.
    /// </summary>
    private async Task LoadPhotos(string key, (OblaRo.Core.PosModifierOption Option, Button Button, Image Image, Border Tile, Label Label)[] tiles, long generation, CancellationToken cancellation)
    {
        try
        {
            await Parallel.ForEachAsync(Enumerable.Range(0, tiles.Length), new ParallelOptions
            {
                MaxDegreeOfParallelism = 2,
                CancellationToken = cancellation
            }, async (index, token) =>
            {
                var tile = tiles[index];
                string? path = null;
                try
                {
                    token.ThrowIfCancellationRequested();
                    string? source = await Task.Run(() => ProductImages.Resolve(imageRoot, tile.Option.Image), token);
                    var visual = string.IsNullOrEmpty(source) ? null : await ProductThumbnailCache.GetPinnedAsync(source, token);
                    // The pinned thumbnail is released when this page's token is cancelled. Page
                    // changes, mode switches and closing all cancel it, so pins never outlive the
                    // page that asked for them.
                    if (visual != null) cancellation.Register(visual.Dispose);
                    token.ThrowIfCancellationRequested();
                    path = visual?.Path;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException or ArgumentException) { }
                finally
                {
                    // Runs whether or not the load succeeded, so every index is offered to the
                    // progress tracker once.
                    Dispatcher.Dispatch(() =>
                    {
                        if (closing || token.IsCancellationRequested || shownPage != key ||
                            !PhotosEnabled || !photoProgress.Complete(generation, index)) return;
                        tile.Image.Source = ImageSource.FromFile(path ?? "pos_basket_dark.png");
                        UpdatePhotoProgress();
                        RefreshReactPresentation();
                    });
                }
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            UiDiagnostics.Record("Modifier photo unavailable", error: ex);
        }
        finally
        {
            // Marks the whole generation finished only when the same guards hold. A cancelled or
            // superseded load leaves the progress of the newer generation untouched.
            Dispatcher.Dispatch(() =>
            {
                if (closing || cancellation.IsCancellationRequested || shownPage != key ||
                    !PhotosEnabled || !photoProgress.Finish(generation)) return;
                UpdatePhotoProgress();
                RefreshReactPresentation();
            });
        }
    }

    /// <summary>
    /// A zero price shows as "Included". Negative values keep a minus sign in front of the dollar
    /// sign, for example -1.5 shows as "−$1.50" and 2 shows as "+$2.00".
    /// </summary>
    private static string Price(decimal value) => value == 0 ? "Included" :
        (value < 0 ? "−$" : "+$") + value.ToString("0.00", CultureInfo.InvariantCulture).TrimStart('-');

    private void ChangeQuantity(int direction)
    {
        if (!closing && quantityEditable && navigation.ChangeQuantity(direction)) Render();
    }

    private async Task LoadParentPhoto(string name, CancellationToken cancellation)
    {
        try
        {
            string? source = await Task.Run(() => ProductImages.Resolve(imageRoot, name), cancellation);
            var visual = source == null ? null : await ProductThumbnailCache.GetPinnedAsync(source, cancellation);
            if (visual != null) cancellation.Register(visual.Dispose);
            cancellation.ThrowIfCancellationRequested();
            string? thumbnail = visual?.Path;
            if (thumbnail == null) return;
            Dispatcher.Dispatch(() =>
            {
                if (closing || cancellation.IsCancellationRequested) return;
                parentPhoto.Source = ImageSource.FromFile(thumbnail);
                RefreshReactPresentation();
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException or ArgumentException) { }
    }

    /// <summary>
    /// Builds the limit hint. For example, min 2 and max 2 gives "Choose 2", min 1 and max 3 gives
    /// "Choose 1–3", and a maximum of 0 means there is no upper limit.
    /// </summary>
    private static string Limits(OblaRo.Core.PosModifierGroup group)
    {
        if (group.Single)
            return group.Minimum > 0 ? "Choose one" : "Choose up to one · Optional";
        if (group.Maximum != 0) return group.Minimum == group.Maximum ? $"Choose {group.Minimum}" : $"Choose {group.Minimum}–{group.Maximum}";
        return group.Minimum == 0 ? "Choose any · Optional" : $"Choose at least {group.Minimum}";
    }

    /// <summary>
    /// Errors thrown by Confirm keep the dialog open and show the message instead of closing.
    /// </summary>
    private void Confirm()
    {
        if (closing) return;
        try { Finish(navigation.Selection.Confirm()); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or InvalidDataException)
        {
            message.Text = UserFacingMessages.Text(ex.Message);
            RefreshReactPresentation();
        }
    }

    /// <summary>
    /// Only the first Finish takes effect. The closing flag blocks every further button action and
    /// any reentry.
    /// </summary>
    private void Finish(IReadOnlyList<string>? result)
    {
        if (closing) return;
        closing = true;
        _ = DismissAsync();
        answer.TrySetResult(result);
    }

    /// <summary>
    /// A dialog closed from outside answers null, the same as Cancel. All pending photo loads are
    /// then cancelled and their sources disposed.
    /// </summary>
    protected override void OnClosed()
    {
        if (!closing) answer.TrySetResult(null);
        closing = true;
        photoPage?.Cancel();
        photoPage?.Dispose();
        photoPage = null;
        parentPhotoRequest?.Cancel();
        parentPhotoRequest?.Dispose();
        parentPhotoRequest = null;
        parentPhotoLifetime.Cancel();
        parentPhotoLifetime.Dispose();
    }
}
