/*
 * Stages kiosk photos for the POS page by walking categories, modifier groups and products and
 * pulling each image through ProductThumbnailCache into a local folder. KioskImage handles every
 * fetch: it limits concurrent copies with kioskPhotoSlots, records each copied relative url in the
 * shared kioskReadyImages, and tells the kiosk through an "imagesReady" message.
 * LoadGroupPhotosAsync also fills attachedModifiers and ModifierKioskOverview for options that
 * have nested groups, and the product walk and the upkeep loop read attachedModifiers back. A
 * background loop runs every five minutes and prunes photoRoot once its top-level files pass 20
 * MB, keeping only the names the same tree walk would produce.
 */
using System.ComponentModel;
using System.Net.Sockets;
using System.Net.Http;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Networking;
using MDColor = Microsoft.Maui.Graphics.Color;
using OblaRo.App.Helpers;
using OblaRo.App.Services;
using OblaRo.Core;
using OblaRo.Connection;
using OblaRo.Kitchen;
using Microsoft.UI.Xaml;
using Microsoft.UI.Text;
using Application = Microsoft.Maui.Controls.Application;
using Colors = Microsoft.UI.Colors;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using MWView = Microsoft.Maui.Controls.View;
using Thickness = Microsoft.UI.Xaml.Thickness;
using WBrush = Microsoft.UI.Xaml.Media.Brush;
using WSolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using FontAttributes = Microsoft.Maui.Controls.FontAttributes;
using FontFamily = Microsoft.UI.Xaml.Media.FontFamily;
using ICommand = System.Windows.Input.ICommand;
using ProtocolType = System.Net.Sockets.ProtocolType;
using SocketType = System.Net.Sockets.SocketType;
using TextAlignment = Microsoft.UI.Xaml.TextAlignment;
using VisualState = Microsoft.UI.Xaml.VisualState;
using WRect = Windows.Foundation.Rect;
using WStretch = Microsoft.UI.Xaml.Media.Stretch;
using WMatrix = System.Numerics.Matrix3x2;
using WindowsTransform = System.Numerics.Matrix3x2;
using ColumnDefinition = Microsoft.UI.Xaml.Controls.ColumnDefinition;
using UiFrame = Microsoft.UI.Xaml.Controls.Border;
using RowDefinition = Microsoft.UI.Xaml.Controls.RowDefinition;
namespace OblaRo.App;
/// <summary>The base POS sales page: one POS terminal, one boundary pair,
/// one open table. Order entry lives here; payment is deferred.</summary>
public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Raises its own PropertyChanged, which hides the base event, and then calls the base, so
    /// listeners on either event see each change.
    /// </summary>
    sealed class PosShellBindings : Base.BindableObject
    {
        public new event PropertyChangedEventHandler? PropertyChanged;

        protected override void OnPropertyChanged(string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            base.OnPropertyChanged(propertyName);
        }
    }

    /// <summary>
    /// Visits at most the first six store categories and recurses through every option's nested
    /// groups, fetching each option image into the default "groups" folder; only the copies and
    /// notifications matter.
    /// </summary>
    async Task LoadKioskPhotoTreeAsync(CancellationToken lifetime)
    {
        var root = new Dictionary<PosCategory, List<PosModifierGroup>>();
        foreach (var category in store.PosCategories().Take(6))
        {
            // Cancellation is checked here once per category; deeper in the walk KioskImage checks
            // the token itself.
            lifetime.ThrowIfCancellationRequested();
            var next = new List<PosModifierGroup>();
            async Task LoadAsync(PosModifierGroup group)
            {
                foreach (var item in group.Options)
                {
                    _ = await KioskImage(item.Image, lifetime);
                    foreach (var child in item.Groups) await LoadAsync(child);
                }
            }
            foreach (var group in category.ModifierGroups) await LoadAsync(group);
            root[category] = next;
        }
        lifetime.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// The set is seeded with ProductPhotoTarget.Tender and filled by the product loop and by
    /// LoadGroupPhotosAsync, so each target is fetched once, as a hero image under its product id.
    /// </summary>
    async Task LoadKioskProductTreeAsync(CancellationToken lifetime)
    {
        var products = new HashSet<ProductPhotoTarget> { ProductPhotoTarget.Tender };
        foreach (var category in visibleCategories)
        foreach (var product in store.PosProducts(category.Id))
        {
            lifetime.ThrowIfCancellationRequested();
            products.Add(new ProductPhotoTarget(product.Id, product.Photo));
            // Precedence is the list recorded by LoadGroupPhotosAsync, then the default order
            // form's PassModifiers, then an empty list.
            var attached = attachedModifiers.GetValueOrDefault(product.Id)
                ?? store.OrderForm(product.DefaultFormId)?.PassModifiers
                ?? new List<Guid>();
            foreach (var id in attached)
                if (activeGroups.TryGetValue(id, out var group))
                    await LoadGroupPhotosAsync(group, products, lifetime);
        }
        // Hero copies are awaited one by one, only after the whole tree has been walked.
        foreach (var target in products)
            _ = await KioskImage(target.Photo, lifetime, true, ProductThumbnailCache.ProductFolder, target.ProductId);
        lifetime.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// For an option with nested groups, gathers their targets into a fresh set, records them under
    /// the option's product id and renders an overview from their photos.
    /// </summary>
    async Task LoadGroupPhotosAsync(PosModifierGroup group, HashSet<ProductPhotoTarget> products, CancellationToken lifetime)
    {
        lifetime.ThrowIfCancellationRequested();
        _ = await KioskImage(group.Image, lifetime);
        foreach (var item in group.Options)
            if (item.Groups.Count > 0)
            {
                var childProducts = new HashSet<ProductPhotoTarget> { ProductPhotoTarget.Tender };
                foreach (var child in item.Groups) await LoadGroupPhotosAsync(child, childProducts, lifetime);
                // The list includes Tender's id, because the child set is seeded with it; a later
                // product walk reads this entry first.
                attachedModifiers[item.ProductId] = childProducts.Select(x => x.ProductId).ToList();
                var childPhotos = new[] { ProductPhotoTarget.Tender.Photo }.Concat(childProducts.Select(x => x.Photo)).ToList();
                // "N" gives the Guid as 32 hex digits with no hyphens, the same form used in
                // product urls.
                var key = item.ProductId.ToString("N");
                ModifierKioskOverview[key] = await ModifierProductPhoto.RenderAsync(photoRoot, childPhotos, key, lifetime);
            }
        // Runs after the recursion, so the caller's set gets only this level's options, while
        // nested options went to childProducts.
        foreach (var item in group.Options) products.Add(new ProductPhotoTarget(item.ProductId, item.Image));
        _ = await KioskImage(group.Image, lifetime);
        foreach (var item in group.Options)
        {
            _ = await KioskImage(item.Image, lifetime);
            // The second fetch stores the hero variant under products/{id}/ in the product folder.
            _ = await KioskImage(item.Image, lifetime, true, ProductThumbnailCache.ProductFolder, item.ProductId);
        }
        lifetime.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Returns the relative url, such as "groups/&lt;key&gt;.jpg" or "products/&lt;32
    /// hex&gt;/&lt;key&gt;.jpg", when this call or an earlier one copied the file, otherwise null.
    /// The url uses "groups/" whenever productId is null, whatever folder is passed.
    /// </summary>
    async Task<string?> KioskImage(string source, CancellationToken lifetime, bool hero = false, string folder = "groups", Guid? productId = null)
    {
        if (string.IsNullOrWhiteSpace(source)) return null;
        var name = ProductThumbnailCache.KeyFor(source) + ".jpg";
        var url = productId is null ? "groups/" + name : $"products/{productId:N}/{name}";
        async Task CopyAsync()
        {
            // The slot is released only after WaitAsync has succeeded; a cancelled wait took no
            // slot.
            var entered = false;
            try
            {
                await kioskPhotoSlots.WaitAsync(lifetime);
                entered = true;
                // The hero flag picks the variant, matching the two names the upkeep loop keeps.
                var cached = await ProductThumbnailCache.GetAsync(source, lifetime, hero);
                lifetime.ThrowIfCancellationRequested();
                if (cached is null) return;
                var destination = productId is null ? folder : Path.Combine(folder, productId.Value.ToString("N"));
                Directory.CreateDirectory(destination);
                // Overwrites any earlier copy of the same name.
                File.Copy(cached, Path.Combine(destination, name), true);
                lifetime.ThrowIfCancellationRequested();
                // Used as a set; the value carries no meaning.
                kioskReadyImages[url] = 0;
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // The check runs again on the main thread, so no message goes out after
                    // cancellation or once the kiosk has moved to another folder.
                    if (!lifetime.IsCancellationRequested && kioskImageFolder == folder)
                        SendKiosk(new KioskMessage("imagesReady", new[] { url }));
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Cache, directory and copy failures are logged and swallowed so one photo cannot
                // stop the walk; the method then returns null unless an earlier call succeeded.
                UiDiagnostics.Record("Kiosk photo unavailable", ex: ex);
            }
            finally { if (entered) kioskPhotoSlots.Release(); }
        }
        // Awaited inline, so the lookup below sees the result of this copy.
        await CopyAsync();
        return kioskReadyImages.ContainsKey(url) ? url : null;
    }

    /// <summary>
    /// Runs on the thread pool and reads page state there; closing is seen only when a delay ends,
    /// so it can lag by up to five minutes.
    /// </summary>
    void StartKioskPhotoUpkeep()
    {
        _ = Task.Run(async () =>
        {
            while (!closing)
            {
                try
                {
                    // The threshold is 20,971,520 bytes, counted over top-level files only;
                    // subfolders are neither measured nor pruned.
                    if (Directory.Exists(photoRoot)
                        && Directory.EnumerateFiles(photoRoot, "*", SearchOption.TopDirectoryOnly).Sum(p => new FileInfo(p).Length) > 20L * 1024 * 1024)
                    {
                        // Names are compared ignoring case.
                        var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        void Live(string source)
                        {
                            if (string.IsNullOrWhiteSpace(source)) return;
                            live.Add(ProductThumbnailCache.KeyFor(source) + ".jpg");
                            // Keeps both the normal and the hero name for each source.
                            live.Add(ProductThumbnailCache.KeyFor(source, true) + ".jpg");
                        }
                        void Walk(PosModifierGroup group)
                        {
                            Live(group.Image);
                            foreach (var item in group.Options)
                            {
                                Live(item.Image);
                                foreach (var child in item.Groups) Walk(child);
                            }
                        }
                        // Repeats the loaders' walk, with six categories and the same
                        // attached-modifier precedence, so the kept names match what they fetch.
                        foreach (var category in store.PosCategories().Take(6))
                        foreach (var group in category.ModifierGroups) Walk(group);
                        foreach (var category in visibleCategories)
                        foreach (var product in store.PosProducts(category.Id))
                        {
                            Live(product.Photo);
                            var attached = attachedModifiers.GetValueOrDefault(product.Id)
                                ?? store.OrderForm(product.DefaultFormId)?.PassModifiers
                                ?? new List<Guid>();
                            foreach (var id in attached)
                                if (activeGroups.TryGetValue(id, out var group)) Walk(group);
                        }
                        // Any top-level file outside the kept set is deleted, whatever produced
                        // it.
                        foreach (var file in Directory.EnumerateFiles(photoRoot, "*", SearchOption.TopDirectoryOnly))
                            if (!live.Contains(Path.GetFileName(file))) File.Delete(file);
                    }
                }
                catch (Exception ex)
                { UiDiagnostics.Record("Kiosk photo upkeep skipped", ex: ex); }
                await Task.Delay(TimeSpan.FromMinutes(5));
            }
        });
    }
}
