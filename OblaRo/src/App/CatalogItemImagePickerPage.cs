/*
 * Builds the modal picture picker: its layout, the state it shares with the grid, preview and
 * upload methods, and how it opens and closes. The constructor wires the search, pager, source and
 * footer buttons to Paint, Import, Paste, TakePhoto and Select. OnOpened starts Load, which fills
 * the library and paints the first page. Finish or OnClosed sets closing once, cancels the
 * lifetime and thumbnail tokens, and completes Answer with a saved picture name or null. The async
 * methods check closing after their awaits so late results do not write to a dismissed dialog.
 */
using OblaRo.Connection;
using OblaRo.Core;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace OblaRo.App;

internal sealed partial class CatalogItemImagePickerPage : PosModalView
{
    /// <summary>
    /// Running continuations asynchronously keeps the awaiting caller's code from running inline
    /// inside TrySetResult, which is called from Finish and OnClosed.
    /// </summary>
    private readonly TaskCompletionSource<string?> answer = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cancelled once when the dialog closes. Library reads, previews and uploads use it, and each
    /// thumbnail token is linked to it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Grid pictures = new()
    {
        RowSpacing = 8,
        ColumnSpacing = 8,
    };
    private readonly Label message = CatalogItemVisuals.Label("", 14, false, true);
    private readonly Label pages = CatalogItemVisuals.Label("", 14, false, true);
    private readonly Label previewName = CatalogItemVisuals.Label("", 15, true);
    private readonly Image preview = new()
    {
        Aspect = Aspect.AspectFit,
        HeightRequest = 140,
        WidthRequest = 180,
    };
    private readonly ActivityIndicator progress = new()
    {
        Color = CatalogItemVisuals.Accent,
        IsVisible = false,
    };
    private readonly FirebirdSaleGateway gateway;
    private readonly int station;
    private readonly int cashier;
    private readonly Entry search;
    private readonly Button previous;
    private readonly Button next;
    private readonly Button choose;
    private readonly Button import;
    private readonly Button paste;
    private readonly Button camera;
    private readonly Button cancel;
    private readonly PosTextKeyboard keyboard;
    private int columns = 5;
    private CatalogItemImageLibrary? library;
    /// <summary>
    /// Replaced on every Paint. The previous source is cancelled, so only the newest page's
    /// thumbnail loop keeps setting images.
    /// </summary>
    private CancellationTokenSource? thumbnails;
    /// <summary>
    /// An empty string means nothing is selected, which disables the choose button and blanks the
    /// preview.
    /// </summary>
    private string selected;
    private bool busy;
    /// <summary>
    /// Set only once, by whichever of Finish or OnClosed runs first.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Zero-based page of 10 matches. Paint clamps it whenever the match count shrinks.
    /// </summary>
    private int page;
    /// <summary>
    /// Incremented by each LoadPreview call, so an older preview load that finishes late is
    /// discarded.
    /// </summary>
    private int previewGeneration;

    public CatalogItemImagePickerPage(
        FirebirdSaleGateway gateway,
        string currentName,
        int station,
        int cashier)
    {
        this.gateway = gateway;
        this.station = station;
        this.cashier = cashier;
        selected = currentName;

        var root = new Grid
        {
            BackgroundColor = CatalogItemVisuals.Surface,
            Padding = new Thickness(20),
            RowSpacing = 10,
        };
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        AppAppearance.Preserve(root);
        root.Add(CatalogItemVisuals.Label("Item picture", 26, true));

        search = new Entry
        {
            Placeholder = "Search pictures…",
            MaxLength = 60,
            ReturnType = ReturnType.Search,
        };
        // A new filter restarts at the first page. Text typed while busy does not repaint, so the
        // grid keeps the older filter until the next Paint.
        search.TextChanged += (_, _) =>
        {
            if (!busy)
            {
                page = 0;
                Paint();
            }
        };
        var searchRow = new Grid { ColumnSpacing = 10 };
        searchRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        searchRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        searchRow.Add(CatalogItemVisuals.Input(search));
        searchRow.Add(CatalogItemVisuals.Button("Keyboard", () =>
        {
            if (!busy)
            {
                keyboard.IsVisible = !keyboard.IsVisible;
                search.Focus();
            }
        }, "neutral", 16), 1, 0);
        root.Add(searchRow, 0, 1);

        var previewRow = new Grid { ColumnSpacing = 18 };
        previewRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        previewRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        previewRow.Add(CatalogItemVisuals.Card(preview, new Thickness(8)));
        previewRow.Add(previewName, 1, 0);
        var scrollContent = new VerticalStackLayout { Spacing = 12 };
        scrollContent.Add(previewRow);
        scrollContent.Add(pictures);
        var viewport = new ScrollView
        {
            Content = scrollContent,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
        };
        viewport.SizeChanged += (_, _) =>
        {
            // For example, a 750-wide viewport gives 3 columns. The grid repaints only when the
            // count changes, because Paint rebuilds every tile and restarts the thumbnail loads.
            var fit = viewport.Width < 600 ? 2 : viewport.Width < 900 ? 3 : 5;
            if (fit != columns)
            {
                columns = fit;
                Paint();
            }
        };
        root.Add(viewport, 0, 2);

        var pager = new Grid { ColumnSpacing = 10 };
        pager.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        pager.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        pager.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        previous = CatalogItemVisuals.Button("‹ Previous", () =>
        {
            if (!busy && page > 0)
            {
                page--;
                Paint();
            }
        }, "neutral", 16);
        next = CatalogItemVisuals.Button("Next ›", () =>
        {
            // This check matches the one in SetBusy. With 20 matches on page 1, (1 + 1) * 10 < 20
            // is false, so there is no third page.
            if (!busy && (page + 1) * 10 < Matches().Length)
            {
                page++;
                Paint();
            }
        }, "neutral", 16);
        pages.HorizontalTextAlignment = TextAlignment.Center;
        pager.Add(previous);
        pager.Add(pages, 1, 0);
        pager.Add(next, 2, 0);
        root.Add(pager, 0, 3);

        var status = new Grid { ColumnSpacing = 10 };
        status.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        status.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        status.Add(progress);
        status.Add(message, 1, 0);
        root.Add(status, 0, 4);

        var sources = new Grid { ColumnSpacing = 10 };
        sources.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        sources.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        sources.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        import = CatalogItemVisuals.Button("Import from device", () => { _ = Import(); }, "neutral", 16);
        paste = CatalogItemVisuals.Button("Paste an image", () => { _ = Paste(); }, "neutral", 16);
        camera = CatalogItemVisuals.Button("Take photo", () => { _ = TakePhoto(); }, "neutral", 16);
        sources.Add(import);
        sources.Add(paste, 1, 0);
        sources.Add(camera, 2, 0);
        root.Add(sources, 0, 5);

        root.Add(CatalogItemVisuals.Label(
            "Pictures are saved in the configured library. Save the item to link the picture. " +
            "Imported pictures remain in the library if you cancel the item. " +
            "JPG, PNG, GIF, BMP or WEBP · up to 5 MB.",
            13, false, true), 0, 6);

        // Assigned after the Keyboard button's lambda captures the field. This works because the
        // lambda runs only on a tap, after construction has finished.
        keyboard = new PosTextKeyboard(search, false, 36, null, null)
        {
            IsVisible = false,
        };
        root.Add(keyboard, 0, 7);

        var footer = new Grid { ColumnSpacing = 10 };
        footer.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        footer.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        choose = CatalogItemVisuals.Button("Use selected picture", () => { _ = Select(); }, "primary", 16);
        cancel = CatalogItemVisuals.Button("Cancel", () =>
        {
            if (!busy)
            {
                _ = Finish(null);
            }
        }, "red", 16);
        footer.Add(choose);
        footer.Add(cancel, 1, 0);
        root.Add(footer, 0, 8);

        SetCard(root, 1120, 860, false);
        // Applies the initial states. With no library yet, the import, paste, camera and choose
        // buttons stay disabled until Load succeeds.
        SetBusy(false);
    }

    public Task<string?> Answer => answer.Task;

    protected override void OnOpened()
    {
        search.Focus();
        // Not awaited. Load catches its own errors and shows them in the message label.
        Load();
    }

    private async Task Finish(string? name)
    {
        if (closing)
        {
            return;
        }
        // Setting closing before the await makes a second Finish return early and lets OnClosed
        // skip its own null result, so Answer keeps this name.
        closing = true;
        lifetime.Cancel();
        thumbnails?.Cancel();
        await DismissAsync();
        // Answer completes only after the dismissal has been awaited.
        answer.TrySetResult(name);
    }

    protected override void OnClosed()
    {
        // This path runs when the dialog closes without Finish. The result is null, the same as
        // pressing Cancel.
        if (!closing)
        {
            closing = true;
            lifetime.Cancel();
            thumbnails?.Cancel();
            answer.TrySetResult(null);
        }
        // Runs on both close paths and releases the preview and tile images.
        preview.Source = null;
        pictures.Clear();
    }
}
