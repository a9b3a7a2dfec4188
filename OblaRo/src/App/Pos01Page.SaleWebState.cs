using Microsoft.Maui.Controls;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Input;
using Microsoft.Maui.Graphics;
using OblaRo.Core;
using OblaRo.Storage;
#if WINDOWS
using Microsoft.UI.Input;
#endif
using System.Text.Json;
using OblaRo.Connection;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    private void RecordSalePreparationGeometry()
    {
        // The sale columns are the grid in row 1 of the root layout. The right pane is the column
        // 0 grid inside it.
        var columns = ((Layout)root).Children.OfType<Grid>().FirstOrDefault(x => Grid.GetRow(x) == 1);
        var right = columns?.Children.OfType<Grid>().FirstOrDefault(x => Grid.GetColumn(x) == 0);
        var left = normalRight?.Parent as VisualElement;
        var width = columns?.ColumnDefinitions.FirstOrDefault()?.Width;
        UiDiagnostics.Record(
            $"Sale preparation geometry · {JsonSerializer.Serialize(new
            {
                saleWebReady,
                shortcuts = showSaleShortcuts,
                factor,
                tokenCompact = Width <= 1200,
                normal = SaleBounds(this),
                web = SaleBounds(saleWeb),
                columns = SaleBounds(columns),
                right = SaleBounds(right),
                left = SaleBounds(left),
                width = width?.ToString(),
                space = columns?.ColumnSpacing,
                sale = CaptureSaleLayout()
            }, SaleJson)}");
    }

    private void SaleModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only properties that appear in the state message trigger a resend.
        if (e.PropertyName == nameof(Label.Text) || e.PropertyName == nameof(VisualElement.IsVisible) ||
            e.PropertyName == nameof(VisualElement.IsEnabled) || e.PropertyName == "Caption" ||
            e.PropertyName == nameof(Label.TextColor))
            QueueSaleState();
    }

    private void QueueSaleState()
    {
        // This coalesces bursts of changes into one dispatched send. The flag is cleared before
        // sending, so a change raised during the send queues another one.
        if (saleWeb == null || !saleWebReady || saleStateQueued) return;
        saleStateQueued = true;
        Dispatcher.Dispatch(() =>
        {
            saleStateQueued = false;
            SendSaleState();
        });
    }

    private static string SaleText(Label? label) => label?.Text ?? "";

    private object SaleButton(string tone)
    {
        if (appearance.NativeControls)
        {
            var native = appearance.NativeDark ? appearance.Keys
                : new PosButtonColors("#F2F2F2", "#FDFDFD", "#E7E7E7", "#B8B8B8", "#1A1A1A");
            return new
            {
                top = native.Middle,
                bottom = native.Edge,
                text = native.Foreground,
                native = !appearance.NativeDark
            };
        }

        var button = PosButtonFinish.Current(tone);
        return new
        {
            raised = button.Raised,
            background = StartupWebColors.Brush(button.Background),
            edge = StartupWebColors.Color(button.Edge),
            text = StartupWebColors.Color(button.Foreground),
            dark = (button.Foreground.Red * 0.2126 +
                    button.Foreground.Green * 0.7152 +
                    button.Foreground.Blue * 0.0722) < 0.45
        };
    }

    private IReadOnlyList<PosMenu> SaleMenus() =>
        menuItems ?? posInstallation?.Menu?.Where(x => x.Parent == menuParent).ToArray() ?? Array.Empty<PosMenu>();

    private void SendSaleState()
    {
        // The kiosk view never receives sale state, and nothing is sent before the page reports
        // ready.
        if (saleWeb == null || !saleWebReady || session == null || Kiosk) return;
        var started = Stopwatch.GetTimestamp();
        RefreshCartQuickActions();
        var sale = session.Current;
        var productList = CaptureSaleProductList();
        // The page reads `protocol` and `type` to recognise this message. `ack` and
        // `presentationId` tie it to the page instance and to the input it last confirmed.
        var state = new Dictionary<string, object?>
        {
            ["protocol"] = 1,
            ["type"] = "state",
            ["ack"] = saleAcknowledged,
            ["presentationId"] = salePresentationId,
            ["saleId"] = sale.Header.SaleId.ToString("D"),
            ["revision"] = sale.Header.Revision,
            ["blocked"] = !active || editing || loading || pendingWrites != 0 || IsModalOpen ||
                          !IsWorkingSceneEnabled || saleCommandBusy,
            ["active"] = active && scanWindowActive,
            ["cashPanel"] = cashPanelPresented,
            ["modifierPanel"] = modifierPanelPresented,
            ["station"] = stationNumber.ToString("00"),
            ["cashier"] = cashier.Name + " (" + cashier.Id.ToString("000") + ")",
            ["remoteDeskId"] = RemoteDeskIdReader.Caption,
            ["weight"] = SaleText(weightLabel),
            ["version"] = AppVersion.Label,
            ["clock"] = SaleText(clockLabel),
            ["syncNotice"] = new
            {
                visible = !Kiosk && catalog != null && SyncNoticePresentation.From(stationHealth[1]).Visible,
                text = stationHealth[1].Text,
                tone = stationHealth[1].Tone == StationHealthTone.Error ? "error" : "warning"
            },
            ["status"] = SaleText(hint),
            ["statusColor"] = HasStatusError
                ? StartupWebColors.Color(FooterErrorColor)
                : null,
            ["customer"] = SaleText(customerLabel),
            ["device"] = SaleText(deviceLabel),
            ["deviceColor"] = StartupWebColors.Color(deviceLabel?.TextColor ??
                                                     Color.FromArgb(appearance.Text)),
            ["saleMode"] = SaleText(saleModeLabel),
            ["buffer"] = PosCodeInput.Display(buffer),
            ["selectedLine"] = selectedLine,
            ["selectedLines"] = highlightedCartLines.ToArray(),
            ["cartActions"] = new
            {
                visible = cartQuickActionTarget != null,
                number = cartQuickActionTarget?.Number ?? 0,
                identity = cartQuickActionTarget?.LineId.ToString("D") ?? ""
            },
            ["editModifiers"] = new
            {
                visible = cartQuickActionTarget == null && SelectedModifierRoot() != null,
                line = selectedLine ?? 0
            },
            ["cartAddition"] = new
            {
                sequence = cartAdditionSequence,
                identities = cartAdditionSale == sale.Header.SaleId ? cartAdditionIdentities : []
            },
            ["factor"] = factor,
            ["dual"] = DualActive,
            ["lite"] = appearance.SuperLite,
            ["light"] = AppAppearance.IsLight,
            ["showSaleShortcuts"] = showSaleShortcuts,
            ["layout"] = CaptureSaleLayout(),
            ["saleModeColor"] = StartupWebColors.Color(saleModeLabel?.TextColor ??
                                                       Color.FromArgb(appearance.Text)),
            ["motionEnabled"] = !AppAppearance.ReduceEffects,
            ["theme"] = appearance,
            ["headerText"] = StartupWebColors.Color(AppearanceContrast.Readable(
                Colors.White, Color.FromArgb(appearance.HeaderTop),
                Color.FromArgb(appearance.HeaderBottom), Color.FromArgb(appearance.Text))),
            ["buttons"] = new[] { "slate", "red", "purple", "green", "blue", "gold", "yellow", "orange", "silver" }
                .ToDictionary(x => x, SaleButton),
            ["headers"] = DualActive
                ? new[] { "#", "ITEM NAME", "", "F", "W", "QTY", "TOTAL CASH", "TOTAL CREDIT", "T" }
                : new[] { "#", "ITEM NAME", "UPC", "F", "W", "QTY", "PRICE", "TOTAL", "T" },
            ["columnWidths"] = CartColumnWidths(),
            ["columnOrder"] = Enumerable.Range(0, 9).OrderBy(VisualCartColumn).ToArray(),
            ["summary"] = new
            {
                subtotal = SaleText(subtotalLabel),
                tax = SaleText(taxLabel),
                discount = SaleText(discountLabel),
                ebt = SaleText(ebtLabel),
                wic = SaleText(wicLabel),
                deposit = SaleText(depositLabel),
                depositVisible = HasSaleDeposit,
                balance = SaleText(balanceLabel),
                balanceTitle = SaleText(balanceTitleLabel),
                taxes = standardTaxLabels
                    .Select(x => new { caption = TaxCaption(x.Key), value = x.Value.Text })
                    .ToArray(),
                summaryRows = dualSummaryLabels.Select(x => new
                {
                    id = x.Key,
                    caption = x.Key.StartsWith("Tax", StringComparison.Ordinal)
                        ? TaxCaption(int.Parse(x.Key[3..], CultureInfo.InvariantCulture) - 1) : x.Key,
                    cash = x.Value.Cash.Text,
                    debit = x.Value.Credit.Text
                }).ToArray()
            },
            ["checkout"] = new { visible = checkoutNotice?.IsVisible ?? false, text = SaleText(checkoutMessage),
                action = checkoutAction?.Caption ?? "Next sale" },
            ["payments"] = posInstallation?.PaymentVisibility ?? new PosTenderVisibility(false, false, false,
                false, false, false, false, false, false, false),
            ["commercial"] = Commercial,
            ["cashEnabled"] = catalog == null || Commercial,
            ["customTender"] = string.IsNullOrWhiteSpace(posInstallation?.CustomTender)
                ? "ORDER" : posInstallation.CustomTender.Trim(),
            ["customerButton"] = posInstallation?.CustomerButton == true,
            ["categoryPage"] = categoryPage,
            ["categoryParent"] = menuParent,
            ["categoryHome"] = menuParent != 0 || menuItems != null,
            ["menus"] = SaleMenus().Select(x => new { id = x.Id, name = x.Name, color = x.Color,
                folder = x.AlaCarteFolder }).ToArray(),
            ["trial"] = catalog == null && !layoutPreview,
            ["restaurant"] = CaptureRestaurantState(),
            ["productList"] = productList
        };
        // The cart lines are the heaviest part of the message, so they are sent only when the
        // `lines` collection is a different instance or the dual-price mode changed since the last
        // send. Otherwise the page keeps the rows it already has.
        if (!ReferenceEquals(saleSentLines, lines) || saleSentDual != DualActive)
        {
            var diagnosticLines = CartDisplayLines;
            var modifierTree = CartModifierTree.Build(diagnosticLines);
            state["lines"] = diagnosticLines.Select((x, index) =>
            {
                var cells = CartCells(x, index);
                cells[1] = CartModifierTree.DisplayDescription(x);
                return new
                {
                    number = x.Noline,
                    identity = x.LineId.ToString(), cells,
                    borrador = x.Borrador == 1,
                    voided = x.Borrador != 0,
                    height = CartRowHeight(x),
                    modifierTree = modifierTree.GetValueOrDefault(x.Noline, CartModifierTreeInfo.Plain),
                    detail = x.AgeAuthorizedAt is { } authorized
                        ? "Manager authorized · " + authorized.ToLocalTime().ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)
                        : ""
                };
            }).ToArray();
            saleSentLines = lines;
            saleSentDual = DualActive;
        }
        try { saleWeb.SendRawMessage(JsonSerializer.Serialize(state, SaleJson)); }
        catch (InvalidOperationException) { saleSentLines = null; }
        var age = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        // Sends that take 100 ms or more are recorded for diagnostics.
        if (age >= 100)
            UiDiagnostics.Record(
                "Main presentation update delayed", null, age);
    }

    private object CaptureSaleProductList()
    {
        var showPhotos = !appearance.SuperLite && PosCatalogPhotoPreference.ShowPhotos;
        // The open pages are the current page and its immediate neighbours, clamped to the page
        // count. For example, page 0 of 5 gives pages 0 and 1, and page 4 gives pages 3 and 4. A
        // page count of 0 gives no pages.
        var first = Math.Max(0, productListState.Page - 1);
        var last = Math.Min(productListState.PageCount - 1, productListState.Page + 1);
        var open = productListOpen ? Enumerable.Range(first, last - first + 1).ToArray() : Array.Empty<int>();
        var imageRoot = posInstallation?.ImageRoot ?? "";
        // When the image root changes, cached photos may point at the old folder, so they are all
        // dropped.
        if (!string.Equals(salePhotoRoot, imageRoot, StringComparison.OrdinalIgnoreCase))
        {
            saleProductPhotos.Clear();
            salePhotoRoot = imageRoot;
        }
        // Only photos for open pages are kept. With photos off, everything is released.
        saleProductPhotos.Retain(showPhotos
            ? open.SelectMany(productListState.PageItems).Select(x => x.Image)
            : Array.Empty<string>());
        var pages = open
            .OrderBy(page => page == productListState.Page ? 0 : 1)
            .Select(page => new SaleProductPage(page, productListState.PageItems(page).Select(x =>
            {
                var photo = showPhotos ? SalePhoto(x.Image) : SaleProductPhoto.Empty;
                return new SaleProductTile(x.Id, x.Name, x.Code, photo.Image, photo.Preview,
                    photo.ImageSmall, photo.ImageWidth, photo.ImageSmallWidth);
            }).ToArray()))
            .OrderBy(page => page.Page)
            .ToArray();
        // This tells the page that photos for visible items are still loading. `QueueSaleState`
        // resends when each one arrives.
        var requested = productListOpen && showPhotos &&
            productListState.Visible.Any(x => saleProductPhotos.IsLoading(x.Image));
        return new
        {
            productMode = productListOpen,
            showPhotos,
            show = !appearance.SuperLite,
            alaCarte = alaCarteOpen,
            alaBrowsing = alaCarte.Browsing,
            breadcrumb = AlaCarteBreadcrumb,
            alaBack = AlaCarteBackTitle,
            loading = loadingProductList,
            requested,
            page = productListState.Page,
            pageCount = productListState.PageCount,
            count = productListState.Count,
            filter = productListState.Filter,
            sectionId = productSection,
            alaParent = productMenuId,
            alaMenus = alaCarteOpen || posInstallation?.MenuSections != true ? null : posInstallation.Menu?
                .Where(x => x.Parent == 0).OrderByDescending(x => x.AlaCarteFolder).ThenBy(x => x.Id)
                .Take(20).Select(x => new { id = x.Id, name = x.Name, color = x.Color }).ToArray(),
            pages,
            items = (pages.FirstOrDefault(x => x.Page == productListState.Page)?.Items) ??
                Array.Empty<SaleProductTile>()
        };
    }

    private SaleProductPhoto SalePhoto(string name)
    {
        // The lifetime is read once so the null check and the token come from the same instance.
        var cancellation = saleWebLifetime;
        if (appearance.SuperLite || string.IsNullOrWhiteSpace(name) ||
            posInstallation == null || cancellation == null)
            return SaleProductPhoto.Empty;
        return saleProductPhotos.GetOrLoadPhoto(name, cancellation.Token,
            SalePhotoLoader(posInstallation.ImageRoot), QueueSaleState);
    }

    private Func<string, CancellationToken, Task<SaleProductPhoto>> SalePhotoLoader(string rootPath)
    {
        // This is read once, when the loader is built. A loader made before the folder mapping
        // succeeded keeps using the data URI path even after mapping becomes ready.
        var mapped = salePhotoMappingReady;
        return (file, cancellation) => Task.Run(async () =>
        {
            var source = ProductImages.Resolve(rootPath, file);
            // An image that cannot be resolved yields an empty photo, not an error.
            if (source == null) return SaleProductPhoto.Empty;
            if (mapped)
            {
                var thumbnail = await ProductThumbnailCache.GetPinnedAsync(
                    source, cancellation).ConfigureAwait(false);
                if (thumbnail != null)
                {
                    var address = LocalThumbnailAddress.Create(ProductThumbnailCache.Folder, thumbnail.Path);
                    if (address != null)
                    {
                        // The pinned thumbnail must stay alive as long as the page may show it, so
                        // it is released when the sale web lifetime ends. If the token is already
                        // cancelled, `Register` runs the dispose at once and the throw below keeps
                        // a disposed thumbnail from being returned.
                        cancellation.Register(() => thumbnail.Dispose());
                        cancellation.ThrowIfCancellationRequested();
                        var small = string.IsNullOrEmpty(thumbnail.SmallPath)
                            ? "" : LocalThumbnailAddress.Create(
                                ProductThumbnailCache.Folder, thumbnail.SmallPath) ?? "";
                        return new SaleProductPhoto(address, thumbnail.Preview, small,
                            thumbnail.Width, string.IsNullOrEmpty(small) ? 0 : thumbnail.SmallWidth);
                    }
                    // The thumbnail could not be given a mapped address, so it is released here
                    // and the data URI path below is used.
                    thumbnail.Dispose();
                }
            }
            var path = await ProductThumbnailCache.GetAsync(
                source, cancellation, false).ConfigureAwait(false);
            if (path == null) return SaleProductPhoto.Empty;
            var bytes = await File.ReadAllBytesAsync(path, cancellation).ConfigureAwait(false);
            // This is the fallback when no mapped address exists. Files over 180000 bytes are
            // dropped rather than inlined, because base64 grows them by about a third inside every
            // state message.
            return bytes.Length <= 180000
                ? new SaleProductPhoto("data:image/png;base64," +
                    Convert.ToBase64String(bytes), "", "", 0, 0)
                : SaleProductPhoto.Empty;
        }, cancellation);
    }

    private void SaleWebInitialized(object? sender, WebViewInitializedEventArgs e)
    {
        // Events from a web view that has since been replaced are ignored.
        if (!ReferenceEquals(sender, saleWeb)) return;
        SaleWebHandlerChanged(sender!, EventArgs.Empty);
        UiDiagnostics.Record(
            "Sale presentation initialized", null,
            Stopwatch.GetElapsedTime(salePresentationStarted).TotalMilliseconds);
#if WINDOWS
        var settings = e.PlatformArgs?.Settings;
        var browser = e.PlatformArgs?.Sender;
        if (settings == null || browser == null)
            return;
#endif
        // Context menus, dev tools, zoom and browser accelerator keys are turned off so the
        // checkout page behaves like a fixed screen.
#if WINDOWS
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        saleBrowser = browser;
        browser.NavigationStarting += SaleNavigation;
        browser.NewWindowRequested += SaleNewWindow;
#endif
        try
        {
            var thumbnails = ProductThumbnailCache.Folder;
            var existing = thumbnails;
            // This walks up to the nearest folder that already exists so its locality can be
            // checked before `CreateDirectory` makes anything. The check is repeated on the
            // created folder.
            while (!Directory.Exists(existing))
                existing = Path.GetDirectoryName(existing) ?? throw new
                    IOException("Local thumbnail folder unavailable");
            if (!LocalProductPhotoFile.IsLocal(existing))
                throw new IOException("Local thumbnail folder unavailable");
            Directory.CreateDirectory(thumbnails);
            if (!LocalProductPhotoFile.IsLocal(thumbnails))
                throw new IOException("Local thumbnail folder unavailable");
            // A host under the reserved `.invalid` domain cannot resolve to a real server, so the
            // photo addresses reach only this folder. `DenyCors` blocks cross-origin reads of it.
#if WINDOWS
            browser.SetVirtualHostNameToFolderMapping(
                "oblaro-photos.invalid", thumbnails,
                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.DenyCors);
            salePhotoMappingReady = true;
#endif
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            salePhotoMappingReady = false;
            UiDiagnostics.Record("Local thumbnail mapping unavailable", null, null, ex);
        }
    }

#if WINDOWS
    private void SaleNavigation(object? sender,
        Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
    {
        // Only https is allowed. The first https navigation fixes the page origin, and any later
        // navigation to another scheme, host or port is cancelled.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) || target.Scheme != "https")
            e.Cancel = true;
        else if (saleOrigin.Length == 0)
            saleOrigin = target.GetLeftPart(UriPartial.Authority);
        else if (target.GetLeftPart(UriPartial.Authority) != saleOrigin)
            e.Cancel = true;
    }
#endif

#if WINDOWS
    private static void SaleNewWindow(object? sender,
        Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e) => e.Handled = true;
#endif
}
