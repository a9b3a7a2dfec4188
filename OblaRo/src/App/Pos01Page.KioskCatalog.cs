/*
 * Supplies the kiosk-mode catalog for the point-of-sale page by building 12-item menu pages or
 * plain search pages, and by turning product images into data URLs or prepared PNG file URLs.
 * PrepareKioskCatalog drives KioskCatalogPage through a pager and, for each product, prefetches
 * its modifier groups and their option images. While kioskImageFolder is set, KioskImage hands
 * work to PreparedKioskImage, which writes files into the per-session folder made by
 * PrepareKioskImageFolder; otherwise it inlines base64. ReleaseKioskPreparation clears the shared
 * job, modifier and ready-image maps, then deletes the folder in the background once pending work
 * settles. ObserveKioskNetwork polls the network every five seconds and pushes only changes to the
 * WebView.
 */
using OblaRo.Core;
using OblaRo.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// A negative section selects a menu node by its negated id, so section -7 selects menu 7. Any
    /// other section, null included, becomes an empty-query containing search for that section and
    /// page. Single throws if no menu, or more than one, carries the id.
    /// </summary>
    private async Task<PosProductSearchPage> KioskCatalogPage(int? section, int page,
        CancellationToken ct)
    {
        PosMenu? menu = section is < 0
            ? posInstallation.Menu?.Single(x => x.Id == -section)
            : null;
        if (menu is null)
            return await catalog.SearchPageAsync("", PosProductSearchMode.Containing, page, section, ct);

        PosMenuPage selections;
        // A list-backed menu is paged by the catalog when it supports paging; otherwise the whole
        // list, or the node's children, is loaded and sliced here.
        if (menu.List > 0 &&
            catalog is IPosMenuPageCatalog paged)
            selections = await paged.MenuPageAsync(
                menu.List, posInstallation.SectionTouch, page, ct);
        else
        {
            var raw = menu.List > 0
                ? await catalog.MenuItemsAsync(menu.List,
                    posInstallation.SectionTouch, ct)
                : (posInstallation.Menu ?? [])
                    .Where(x => x.Parent == menu.Id && x.Code.Length > 0 && !x.Lottery)
                    .ToArray();
            // The page size is fixed at 12: page 1 takes raw items 12 to 23, and HasMore is true
            // only when raw holds more than 24 items.
            selections = new PosMenuPage([.. raw.Skip(page * 12).Take(12)],
                raw.Count > (page + 1) * 12);
        }
        List<PosProductSearchRow> products = [];
        // Entries whose code finds no product are dropped, so a page can show fewer than 12 rows
        // while HasMore still reflects the unfiltered entries.
        foreach (PosMenu item in selections.Items)
        {
            var product = await catalog.FindAsync(item.Code, posInstallation, ct);
            if (product is not null)
                products.Add(new PosProductSearchRow(product with
                {
                    Image = string.IsNullOrWhiteSpace(item.Image) ? product.Image : item.Image,
                }, ""));
        }
        return new PosProductSearchPage(products, selections.HasMore);
    }
    /// <summary>
    /// Walks from the selected menu up through its Parent links, then replays that path root-first
    /// into the notes so that Capture sees the full navigation; returns null when nothing is
    /// selected.
    /// </summary>
    private PosMenuNote? KioskMenuNote()
    {
        if (kioskSelectedMenu is null)
            return null;
        PosMenuNotes notes = new();
        Stack<PosMenu> path = new();
        HashSet<int> seen = [];
        for (PosMenu? current = kioskSelectedMenu; current is not null;
             current = posInstallation.Menu?.FirstOrDefault(x => x.Id == current.Parent))
        {
            // A revisited id, or a chain reaching 18 nodes, is reported as a cycle rather than
            // looping forever.
            if (!seen.Add(current.Id) || path.Count > 16)
                throw new InvalidDataException("The menu configuration contains a cycle.");
            path.Push(current);
        }
        // The stack pops the root first and the selected menu last.
        while (path.TryPop(out var entry))
            notes.Navigate(entry);
        return notes.Capture(null);
    }
    /// <summary>
    /// Returns "" when the name does not resolve under the image root. With a prepared folder it
    /// returns a file URL; otherwise it inlines the cached thumbnail as a PNG data URL if it is at
    /// most 180,000 bytes for a tile or 1,500,000 for a hero.
    /// </summary>
    private async Task<string> KioskImage(string name, CancellationToken ct,
        bool hero = false)
    {
        string? image = ProductImages.Resolve(posInstallation.ImageRoot, name);
        if (image is null) return "";
        if (kioskImageFolder is not null)
            return await PreparedKioskImage(image, ct, hero);
        string? path = await ProductThumbnailCache.GetAsync(image, ct, hero);
        if (path is null) return "";
        byte[] data = await File.ReadAllBytesAsync(path, ct);
        if (data.Length <= (hero ? 1_500_000 : 180_000))
            return "data:image/png;base64," + Convert.ToBase64String(data);
        // An oversized hero falls back to the tile variant, which either fits the tile limit or
        // yields "", so recursion stops after one level.
        if (hero) return await KioskImage(name, ct);
        return "";
    }
    /// <summary>
    /// Settings open only after master authorization succeeds. Orientation answers are stored in
    /// preferences; other answers dispatch on exact label text, commercial-only actions are ignored
    /// outside commercial mode, and an unmatched or null answer does nothing.
    /// </summary>
    private async Task KioskStaff()
    {
        if (catalog is not IPosMasterAccess master)
            throw new InvalidOperationException("Team member access is unavailable.");
        ManagerApprovalPage authorization = new("Kiosk settings",
            master.AuthorizeMasterAsync, true);
        await ShowDialogAsync(authorization);
        if (!await authorization.Answer)
            return;
        KioskSettingsDialog menu = new(Preferences.Default.Get(KioskOrientationKey, "auto"));
        await ShowDialogAsync(menu);
        string? action = await menu.Answer;
        if (action is "auto" or "landscape" or "portrait")
            Preferences.Default.Set(KioskOrientationKey, action);
        else if (action == "Screensaver")
        {
            KioskScreensaverDialog screen = new(stationNumber);
            await ShowDialogAsync(screen);
            await screen.Answer;
        }
        else if (action == "Saved order tickets")
            await ShowSavedOrderTickets();
        else if (action == "Register Report")
            await ShowPracticeRegister();
        else if (action == "Log out")
            await KioskLogOutAsync();
        else if (action == "Pair SSocket / SClient" && Commercial)
            await ShowDialogAsync(new SyncQueueSetupDialog(
                stationNumber, commercialGateway!.TargetId, storagePath!));
        else if (action == "Synchronization / History" && Commercial)
            await ShowDialogAsync(new SyncAdminDialog(true));
    }
    private async Task KioskLogOutAsync()
    {
        if (!Kiosk || store is null || session is null)
            throw new InvalidOperationException(
                "Your order is not ready to leave. Please try again.");
        if (editing || loading || pendingWrites != 0 || IsModalOpen)
            throw new InvalidOperationException(
                "Please finish the current operation before logging out.");
        // A settled payment is first resolved through checkout; if it is still settled afterwards,
        // logout is refused so the payment is not left unconfirmed.
        if (Commercial &&
            session.Current.Header.Status is "CashSettled" or "TenderSettled")
        {
            await ResolveCheckout();
            if (session.Current.Header.Status is "CashSettled" or "TenderSettled")
                throw new InvalidOperationException(
                    "The completed payment needs confirmation before logging out.");
        }
        // Setting editing makes a repeated logout, or other edits, fail the busy check above while
        // verification runs off the UI thread.
        editing = true;
        try
        {
            var saved = session.Current;
            // A database slowdown must not freeze WebView transitions or
            // repeat taps. Reset only after the saved cart exactly matches the
            // accepted in-memory state; otherwise the customer stays signed in.
            await Task.Run(() => store.VerifySavedSnapshot(saved));
            // This is reached only if verification returns without throwing; any exception
            // propagates after editing is reset, and the session stays signed in.
            returnToLogin();
        }
        finally { editing = false; }
    }
    private void PrepareKioskImageFolder()
    {
        // The folder name is a 32-hex-digit GUID under KioskMenu, the exact shape that
        // ReleaseKioskPreparation requires before it deletes anything.
        kioskImageFolder = Path.Combine(FileSystem.CacheDirectory,
            "KioskMenu", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(kioskImageFolder);
    }
    /// <summary>
    /// Sections are the category ids, or a single null section when a catalog exists but no
    /// categories do, or none at all. Each product's callback yields the formatted price and the
    /// tile image.
    /// </summary>
    private Task<IReadOnlyList<KioskStartupCatalog.Item>> PrepareKioskCatalog(
        CancellationToken ct) =>
        KioskStartupCatalog.ReadAsync(kioskCategories.Count > 0
            ? [.. kioskCategories.Select(x => (int?)x.Id)]
            : kioskHasCatalog ? [null] : [],
            (section, page, token) => kioskCatalogPager.ReadAsync(section, page, 24,
                (raw, inner) => KioskCatalogPage(section, raw, inner), KioskProductAllowed,
                token), async (product, token) =>
        {
            // With a positive ValueFeeC, the first presentation's price is used regardless of the
            // installation's price level.
            decimal price = posInstallation.ValueFeeC > 0
                ? product.Presentations[0].Price
                : product.Presentation(posInstallation.PriceLevel).Price;
            // Modifiers are loaded once per product id and cached; a catalog without modifier
            // support gets an empty group list.
            if (!kioskPreparedModifiers.ContainsKey(product.Id))
            {
                // Prefetch the modifier groups' option images so a dialog can open
                // without further loading.
                PosModifierCatalog modifiers = catalog is IPosModifierCatalog loader
                    ? await loader.LoadModifiersAsync(product.Id, token)
                    : new(product.Id, []);
                kioskPreparedModifiers[product.Id] = modifiers;
                foreach (PosModifierGroup group in modifiers.Groups)
                    foreach (PosModifierOption option in group.Options)
                        _ = await KioskImage(option.Image, token);
            }
            // The hero image is prepared only for its side effect, and the tile image is what gets
            // returned.
            _ = await KioskImage(product.Image, token, true);
            return (KioskPresentation.Money(price),
                await KioskImage(product.Image, token));
        }, ct);

    /// <summary>
    /// Returns the URL at once while the file is written in the background; kioskReadyImages marks
    /// the URL once the file is complete. The file name is the SHA-256 hex of the source plus its
    /// variant, so hero and tile differ, and repeated requests share one job.
    /// </summary>
    private Task<string> PreparedKioskImage(string source, CancellationToken ct,
        bool hero)
    {
        ct.ThrowIfCancellationRequested();
        string? folder = kioskImageFolder;
        if (folder is null || kioskLifetime is null)
            return Task.FromResult("");
        string key = source + (hero ? "|hero" : "|tile");
        string name = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(key))) + ".png";
        string url = "https://galaxy-kiosk-images.invalid/" + name;
        // One job is started per key; a failed job stays in the map and is not retried until
        // release clears it.
        if (!kioskPhotoJobs.ContainsKey(key))
        {
            // The job runs on the kiosk lifetime token, not the caller's token, so cancelling one
            // page request does not abort shared preparation.
            CancellationToken lifetime = kioskLifetime.Token;
            kioskPhotoJobs[key] = Task.Run(async () =>
            {
                try
                {
                    string? rendered = await ProductThumbnailCache.GetAsync(source, lifetime, hero);
                    if (rendered is null) return;
                    Directory.CreateDirectory(folder);
                    string file = Path.Combine(folder, name);
                    lifetime.ThrowIfCancellationRequested();
                    byte[] png = await File.ReadAllBytesAsync(rendered, lifetime);
                    await File.WriteAllBytesAsync(file, png, lifetime);
                    kioskReadyImages[url] = 1;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception error)
                {
                    UiDiagnostics.Record("Kiosk thumbnail preparation failed", error: error);
                    throw;
                }
            }, lifetime);
        }
        return Task.FromResult(url);
    }
    /// <summary>
    /// Detaches all state synchronously so new preparation starts clean. A background task then
    /// waits for the old catalog task and photo jobs, ignoring their failures, before deleting the
    /// folder, so no job writes into a removed folder.
    /// </summary>
    private void ReleaseKioskPreparation()
    {
        string? retired = kioskImageFolder;
        kioskImageFolder = null;
        Task<IReadOnlyList<KioskStartupCatalog.Item>>? preparation = kioskPreparation;
        kioskPreparation = null;
        Task[] photoJobs = [.. kioskPhotoJobs.Values];
        kioskPhotoJobs.Clear();
        kioskPreparedModifiers.Clear();
        kioskReadyImages.Clear();
        // Resetting to Unknown makes the next observer's first sample count as a change, so it is
        // sent.
        kioskNetwork = KioskNetworkStatus.Unknown;
        _ = Task.Run(async () =>
        {
            try { if (preparation is not null) await preparation; }
            catch { }
            try { await Task.WhenAll(photoJobs); }
            catch { }
            try
            {
                string root = Path.GetFullPath(Path.Combine(
                    FileSystem.CacheDirectory, "KioskMenu")) + Path.DirectorySeparatorChar;
                // Deletes only a path under the KioskMenu cache root whose name parses as an
                // N-format GUID.
                if (retired is not null &&
                    Path.GetFullPath(retired).StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
                    Guid.TryParseExact(Path.GetFileName(retired), "N", out _) &&
                    Directory.Exists(retired))
                    Directory.Delete(retired, true);
            }
            catch (Exception error)
            {
                UiDiagnostics.Record("Kiosk thumbnail cleanup deferred", error: error);
            }
        });
    }
    /// <summary>
    /// Samples off the UI thread and sends only changes. It ends quietly on cancellation; any other
    /// error is recorded and polling stops.
    /// </summary>
    private async Task ObserveKioskNetwork(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var status = await Task.Run(KioskNetworkStatus.Read, ct);
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // Navigation can occur between the awaited sample and
                    // main-thread delivery. Only announce changes while the
                    // Kiosk page still owns this WebView.
                    if (ct.IsCancellationRequested || !Kiosk || kioskWeb is null)
                        return;
                    if (kioskNetwork != status)
                    {
                        kioskNetwork = status;
                        SendKiosk(new { action = "network", value = status });
                    }
                });
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            UiDiagnostics.Record("Kiosk network status unavailable", error: error);
        }
    }
}
