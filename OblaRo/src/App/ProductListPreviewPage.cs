/*
 * Shows a sample product list built from local image files, then runs automated UI checks chosen
 * by command-line flags and writes their outcome to an output folder. The constructor lays out a
 * status label above a product panel that shares one product list. The Loaded handler parses the
 * arguments, fills that list, and either leaves the page open for manual swiping or runs exactly
 * one verification routine. After a routine it closes the window. A full default run writes
 * results.json, and any exception is written to error.txt instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using OblaRo.Core;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace OblaRo.App;

// Launch with:
// --product-ui-output=<result-folder> --product-image-folder=<images>
// --product-count=<49-1000>
internal sealed class ProductListPreviewPage : ContentPage
{
    /// <summary>
    /// Created in the constructor around the shared `products` list, so `products.Load` in the
    /// Loaded handler is what fills the panel.
    /// </summary>
    private readonly ProductListPanel panel;
    private readonly PosProductList products = new();
    private readonly Label status = PosTheme.Text("Swipe repeatedly in either direction · No sale", 17, "#F2F6FF");
    /// <summary>
    /// Makes the Loaded handler run its work only once, even if Loaded is raised again.
    /// </summary>
    private bool started;

    public ProductListPreviewPage()
    {
        BackgroundColor = Color.FromArgb(AppAppearance.Current.Background);
        // The close callback refers to `panel`, which is already assigned by the time the callback
        // can run. Selecting a product only changes the status text.
        panel = new ProductListPanel(products, _ => status.Text = "Sample product selected · No sale",
            () => panel.SetOpen(false),
            (text, tone, icon, size, action) => new PosButton(text, tone, icon, size, action), 1);
        // Preview input is locked only when an output folder is given, which is the automated
        // mode.
        if (Environment.GetCommandLineArgs().Any(x => x.StartsWith("--product-ui-output=", StringComparison.Ordinal)))
            panel.LockPreviewInput();
        // Row 0 is sized to the status label and row 1 gives the panel all remaining height.
        var body = new Grid { Padding = 16, RowSpacing = 8,
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        body.Add(status);
        body.Add(panel, 0, 1);
        Content = body;
        Loaded += async (_, _) =>
        {
            if (started) return;
            started = true;
            // The window is captured before any await and is later used to close this page's own
            // window.
            var owner = Window;
            var args = Environment.GetCommandLineArgs();
            // Each value is the text after its prefix, or null when the argument is absent. For
            // example, "--product-count=200" yields "200".
            string? folder = args.FirstOrDefault(x => x.StartsWith("--product-ui-output=", StringComparison.Ordinal))?["--product-ui-output=".Length..];
            string? source = args.FirstOrDefault(x => x.StartsWith("--product-image-folder=", StringComparison.Ordinal))?["--product-image-folder=".Length..];
            string? requestedCount = args.FirstOrDefault(x => x.StartsWith("--product-count=", StringComparison.Ordinal))?["--product-count=".Length..];
            // A missing or non-numeric count gives 49, 20 is raised to 49, and 5000 is lowered to
            // 1000.
            int productCount = int.TryParse(requestedCount, out int n) ? Math.Clamp(n, 49, 1_000) : 49;
            try
            {
                // This check runs before any products are loaded and explicitly requires both a
                // window and a folder. The later branches assume the window with `owner!`.
                if (args.Contains("--sale-shortcut-layout-preview"))
                {
                    if (folder is null || owner is null)
                        throw new InvalidOperationException("An isolated window and output folder are required.");
                    await Pos01Page.VerifySaleShortcutPreview(owner, folder);
                    Application.Current!.CloseWindow(owner);
                    return;
                }
                // Files are enumerated off the UI thread. Extensions match case-insensitively, and
                // at most `productCount` paths are kept.
                string[] paths = await Task.Run(() => source is null
                    ? Array.Empty<string>()
                    : Directory.EnumerateFiles(source)
                        .Where(x => new[] { ".jpg", ".jpeg", ".png" }.Contains(Path.GetExtension(x).ToLowerInvariant()))
                        .Take(productCount)
                        .ToArray());
                // Images are reused in rotation. With 3 images and 49 products, product 4 gets
                // `paths[0]`. With no images, every product has an empty image.
                var items = Enumerable.Range(0, productCount).Select(i => new PosMenu(i + 1,
                    $"SAMPLE PRODUCT {i + 1:00}", "", 0, 0, 0, false, "", 0)
                    { Image = paths.Length == 0 ? "" : paths[i % paths.Length] }).ToArray();
                products.Load(items);
                panel.SetImages(paths.ToDictionary(x => x, x => x));
                panel.SetOpen(true);
                status.Text = $"{productCount:N0} local products · Swipe or search · No sale";
                await Task.Delay(800);
                // Without an output folder the page stays open as an interactive preview and no
                // checks run.
                if (folder is null) return;
                Directory.CreateDirectory(folder);
                // The flags are tested in this order. The first one present runs its routine,
                // closes the window and returns, so only one routine runs per launch.
                if (args.Contains("--tender-panels-preview"))
                {
                    await Pos01Page.VerifyTenderPanelPreview(owner!, folder);
                    Application.Current!.CloseWindow(owner!);
                    return;
                }
                if (args.Contains("--tender-reuse-preview"))
                {
                    await Pos01Page.RunEwicPaymentPreviewAsync(owner!, folder);
                    Application.Current!.CloseWindow(owner!);
                    return;
                }
                if (args.Contains("--cash-memory-preview"))
                {
                    await Pos01Page.VerifyCashMemoryPreview(owner!, folder);
                    Application.Current!.CloseWindow(owner!);
                    return;
                }
                if (args.Contains("--cash-panel-preview"))
                {
                    await Pos01Page.VerifyCashPanelPreview(owner!, folder);
                    Application.Current!.CloseWindow(owner!);
                    return;
                }
                if (args.Contains("--layout-cycle-preview"))
                {
                    await Pos01Page.WriteLayoutCyclePreviewAsync(owner!, paths, folder);
                    Application.Current!.CloseWindow(owner!);
                    return;
                }
                if (args.Contains("--cash-layout-preview"))
                {
                    await Pos01Page.VerifyCashLayoutPreview(owner!, items, paths, folder);
                    Application.Current!.CloseWindow(owner!);
                    return;
                }
                if (args.Contains("--cart-dismiss-preview"))
                {
                    await Pos01Page.CaptureCartDismissPreviewAsync(folder, owner!);
                    Application.Current!.CloseWindow(owner!);
                    return;
                }
                if (args.Contains("--cart-bottom-preview"))
                {
                    await Pos01Page.VerifyCartBottomPreview(owner!, folder);
                    Application.Current!.CloseWindow(owner!);
                    return;
                }
                if (args.Contains("--login-return-preview"))
                {
                    await Pos01Page.VerifyLoginReturnPreview(owner!, folder, paths);
                    Application.Current!.CloseWindow(owner!);
                    return;
                }
                if (args.Contains("--sale-stress-preview"))
                {
                    await Pos01Page.VerifySaleStress(owner!, items, paths, folder);
                    Application.Current!.CloseWindow(owner!);
                    return;
                }
                // This is the default sequence: paging and search checks on the panel, then the
                // main menu is swapped in for its own check, and finally the original layout is
                // restored.
                await panel.VerifyPagingPreview(folder);
                await panel.VerifySearchPreview(folder, productCount);
                var mainMenu = new MainMenuPanel(items, 0, 0.8,
                    (item, action) => new PosButton(item.Name, "blue", "basket", 14, action),
                    _ => { }, _ => { }, () => { });
                Content = mainMenu;
                await Task.Delay(300);
                await mainMenu.VerifyMemoryAndMotion(folder);
                Content = body;
                // --product-paging-only skips the viewport check.
                if (!args.Contains("--product-paging-only"))
                    await Pos01Page.VerifyProductViewport(owner!, items, paths, folder);
                // Super Lite must make zero thumbnail requests. Otherwise this throws into the
                // catch, which writes error.txt rather than results.json.
                if (AppAppearance.IsSuperLite && ProductThumbnailCache.RequestCount != 0)
                    throw new InvalidOperationException("Super Lite requested a thumbnail.");
                await File.WriteAllTextAsync(Path.Combine(folder, "results.json"), JsonSerializer.Serialize(new
                {
                    passed = true,
                    appearance = AppAppearance.Current.Id,
                    products = productCount,
                    images = paths.Length,
                    thumbnailRequests = ProductThumbnailCache.RequestCount,
                    horizontalListScrolled = false,
                    saleMutated = false
                }));
            }
            catch (Exception ex)
            {
                // The full exception text goes to error.txt. The status text change is for when
                // the page is watched on screen.
                if (folder is not null) await File.WriteAllTextAsync(Path.Combine(folder, "error.txt"), ex.ToString());
                status.Text = "Preview failed · Check diagnostics";
            }
            // Reached after a failure or after the default run. The flag branches have already
            // closed the window and returned.
            if (folder is not null) Application.Current!.CloseWindow(owner!);
        };
    }
}
