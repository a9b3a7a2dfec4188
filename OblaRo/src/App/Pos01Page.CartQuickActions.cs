using Microsoft.Maui.Controls;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.DatabaseUpgrade;
using OblaRo.Storage;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Principal;
using OblaRo.Sync;
#if WINDOWS
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI.ViewManagement;
using Microsoft.Maui.Platform;
using UIElement = Microsoft.UI.Xaml.UIElement;
using DependencyObject = Microsoft.UI.Xaml.DependencyObject;
#endif

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    private async Task ChargeCustomerAccount()
    {
        if (editing || loading || loadingProductList || pendingWrites != 0 || session is null)
        {
            return;
        }
        if (!Commercial)
        {
            Status("Configure the sales database connection before charging customer accounts.", false);
            return;
        }
        if (session.Current.Header.TransactionType != TransactionType.Sale || !session.Current.Lines.Any(x => x.Borrador == 0))
        {
            Status("On Account is available for a sale with items.", false);
            return;
        }
        if (session.Current.Header.Customer is null)
        {
            await SelectCustomer();
        }
        if (session.Current.Header.Customer is not null)
        {
            await CommercialTender(TenderKind.Account, null, false, null, false);
        }
    }

    private async Task OutputAccountReceipt(AccountPaymentRecord payment)
    {
        try
        {
            var output = await Task.Run(() => store.ReadAccountReceiptOutput(payment.Request.OperationId));
            if (output == "Confirmed")
            {
                Status("Account payment saved · Receipt sent to the printer", false);
                return;
            }
            if (output == "Started")
            {
                StatusError("Account payment saved · Check the printer; the receipt is available for reprint in Tickets");
                return;
            }
            var documents = await Task.Run(() => store.ReadReceiptDocuments(payment.Request.OperationId));
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var receipt = documents.Where(x => !x.EntryRemoved).OrderByDescending(x => x.Kind == ReceiptDocumentKind.Sale).ToArray();
            Status("Account payment saved · " + await PrintDocumentCopies(receipt, timeout.Token, false,
                () => Task.Run(() => store.BeginAccountReceiptOutput(payment.Request.OperationId, false)),
                acknowledgement => Task.Run(() => store.ConfirmAccountReceiptOutput(payment.Request.OperationId, acknowledgement))) + " · Give the receipt to the customer", false);
        }
        catch (Exception exception)
        {
            StatusError("Account payment saved · Reprint receipt " + payment.Request.LocalReceipt + " from Tickets · " +
                (exception is OperationCanceledException ? "Printing is not confirmed; check the printer." : exception.Message));
        }
    }

    private void RecordActivity()
    {
        lastActivity = Stopwatch.GetTimestamp();
    }

    private async void ActivityTick(object? sender, EventArgs e)
    {
        if (!active)
            return;
        RefreshStationHealth();
        // The clock is formatted with the invariant culture. Its text is assigned only when it
        // changes, so repeated ticks within the same second do not touch the label.
        string now = DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
        if (clockLabel is not null && clockLabel.Text != now)
            clockLabel.Text = now;
        // A null or zero LogoutSeconds disables idle logout. The inactivityLogout flag stops a
        // later tick from starting a second logoff while one is still awaited.
        if (Kiosk || inactivityLogout || posInstallation?.LogoutSeconds is not > 0)
            return;
        // Any sign of work, such as an open dialog, pending writes, entered lines or received
        // tenders, counts as activity. This restarts the idle interval, so the logout countdown
        // begins only once the register is truly idle.
        if (!(!editing && !loading && !loadingProductList && !processingSerialCodes && !IsModalOpen
            && pendingWrites == 0 && !unresolvedStationOperation && scans.CurrentCount != 0
            && session is not null && session.Current.Header.Status == "Open" && lines.Count == 0
            && !(session.Current.Header.Tenders?.Received > 0)))
        {
            RecordActivity();
            return;
        }
        if (Stopwatch.GetElapsedTime(lastActivity).TotalSeconds <= posInstallation!.LogoutSeconds)
            return;
        // This handler is async void, so the flag and the finally block are what keep overlapping
        // ticks apart. Activity is recorded afterward so the next countdown starts fresh.
        inactivityLogout = true;
        try
        {
            await LogOffAsync();
        }
        finally
        {
            inactivityLogout = false;
            RecordActivity();
        }
    }

    private void StartActivityClock()
    {
        if (!active)
        {
            return;
        }
        RecordActivity();
        activityTimer ??= Dispatcher.CreateTimer();
        activityTimer.Interval = TimeSpan.FromSeconds(1);
        activityTimer.Tick -= ActivityTick;
        activityTimer.Tick += ActivityTick;
        activityTimer.Start();
        RefreshStationHealth();
    }

    private async Task RefreshPendingStationOperations()
    {
        if (!Commercial || store is null)
        {
            unresolvedStationOperation = false;
            return;
        }
        try
        {
            unresolvedStationOperation = await Task.Run(() => store.ReadAccountDraft() is not null ||
                store.ReadAccountPayments(null, true).Count > 0 ||
                store.ReadPaidOuts(true).Count > 0 ||
                store.ReadPendingOrderSave(stationNumber) is not null ||
                store.ReadPendingCatalogItemSave(stationNumber) is not null);
        }
        catch (Exception)
        {
            unresolvedStationOperation = true;
        }
    }

#if WINDOWS
    private void ActivityPointer(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs args)
    {
        RecordActivity();
    }
#endif
    #region À LA CARTE BROWSER

    private bool alaCarteOpen => alaCarte.Open;

    private string AlaCarteBreadcrumb
    {
        get
        {
            if (!alaCarte.Open)
            {
                return "";
            }

            var menu = posInstallation?.Menu ?? Array.Empty<PosMenu>();
            List<string> parts = [];
            HashSet<int> seen = [];
            int? current = alaCarte.FolderId;
            while (current.HasValue &&
                !(alaCarteDisplayRoot.HasValue && current.Value == alaCarteDisplayRoot.Value) &&
                seen.Add(current.Value))
            {
                PosMenu folder = menu.FirstOrDefault(x => x.Id == current.Value);
                if (folder is null)
                {
                    break;
                }
                parts.Add(folder.Name);
                current = folder.Parent;
            }
            parts.Reverse();
            parts.Insert(0, "A la Carte");
            if (!alaCarte.Browsing)
            {
                parts.Add(alaCarte.Title);
            }
            return string.Join(" - ", parts);
        }
    }

    private string AlaCarteBackTitle
    {
        get
        {
            if (!alaCarte.Open ||
                (alaCarte.Browsing && alaCarte.FolderId == alaCarteDisplayRoot))
            {
                return "Main Screen";
            }
            var menu = posInstallation?.Menu ?? Array.Empty<PosMenu>();
            var destination = !alaCarte.Browsing ? alaCarte.FolderId :
                menu.FirstOrDefault(x => x.Id == alaCarte.FolderId)?.Parent;
            return destination != alaCarteDisplayRoot
                ? menu.FirstOrDefault(x => x.Id == destination)?.Name ?? "A la Carte"
                : "A la Carte";
        }
    }

    /// <summary>
    /// Opens a product group as a non-modal destination.
    /// </summary>
    private void OpenAlaCarte(PosMenu rootMenu)
    {
        var menu = posInstallation?.Menu;
        if (menu is null ||
            !alaCarte.Start(menu, rootMenu))
        {
            return;
        }
        alaCarteDisplayRoot = rootMenu.Id;
        productListPanel?.HideKeyboard();
        menuNotes.Clear();
        ShowAlaCarteFolder();
    }

    private void ShowAlaCarteFolder()
    {
        if (!alaCarte.Browsing)
        {
            return;
        }
        var position = alaCarte.Position;
        productListState.Load(alaCarte.Items);
        productListState.SetFilter(position.Item1);
        while (productListState.Page < Math.Min(position.Item2, productListState.PageCount - 1))
        {
            productListState.Move(1);
        }
        productMenuId = alaCarte.FolderId;
        productListSource = null;
        productSection = null;
        productMenuCache.Clear();
        productImageCache.Clear();
        productImages = new Dictionary<string, string>();
        productListPanel?.SetImages(productImages);
        productListOpen = true;
        UpdateProductListVisibility();
        FocusCode();
    }

    private async Task ChooseAlaCarteEntry(PosMenu selected)
    {
        var entry = alaCarte.Entry(selected.Id);
        if (entry is null || entry != selected)
        {
            return;
        }
        alaCarte.Remember(productListState.Filter, productListState.Page);
        var source = entry.ProductSource;
        if (source is not null)
        {
            await OpenProductList(entry.Id, false, source, entry);
            return;
        }
        if (alaCarte.EnterFolder(entry.Id))
        {
            ShowAlaCarteFolder();
        }
    }

    private void HomeAlaCarte()
    {
        if (!active || !alaCarteOpen || editing || loading || loadingProductList || IsModalOpen)
        {
            return;
        }
        alaCarte.Clear();
        productListState.Load(Array.Empty<PosMenu>());
        productMenuId = null;
        productListSource = null;
        productSection = null;
        productImages = new Dictionary<string, string>();
        productListPanel?.SetImages(productImages);
        CloseProductList();
    }

    /// <summary>
    /// A la Carte owns Back's root traversal and hides itself once browsing
    /// reaches the named group root whose tree it loaded.
    /// </summary>
    private void BackAlaCarte()
    {
        if (!alaCarteOpen || editing || loading || loadingProductList || IsModalOpen)
        {
            return;
        }
        productListPanel?.HideKeyboard();
        alaCarte.Remember(productListState.Filter, productListState.Page);
        if (alaCarte.Back())
        {
            ShowAlaCarteFolder();
            return;
        }
        productListOpen = false;
        productListState.Load(Array.Empty<PosMenu>());
        productMenuId = null;
        productListSource = null;
        productSection = null;
        productImages = new Dictionary<string, string>();
        productListPanel?.SetImages(productImages);
        buffer = "";
        UpdateInput();
        UpdateProductListVisibility();
        FocusCode();
    }

    #endregion

    private View CreateCartQuickActions()
    {
        Grid bar = new()
        {
            ColumnSpacing = 8,
            Padding = new Thickness(8, 6),
            IsVisible = false
        };
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        var actions = new[]
        {
            ("Void", "void", "red"),
            ("Repeat", "repeat", "green"),
            ("Qty", "quantity", "purple"),
            ("Price", "price", "gold")
        };
        for (int index = 0; index < actions.Length; index++)
        {
            var (title, action, kind) = actions[index];
            var button = CatalogItemVisuals.Button(title, () =>
            {
                var target = cartQuickActionTarget;
                if (target is not null)
                {
                    _ = RunCartQuickAction(action, target.Number, target.LineId);
                }
            }, kind, 14);
            button.CornerRadius = 99;
            button.HeightRequest = 44;
            button.MinimumWidthRequest = 44;
            button.HorizontalOptions = LayoutOptions.Fill;
            SemanticProperties.SetDescription(button, title + " selected sale item");
            bar.Add(button, index, 0);
        }
        cartQuickActionBar = bar;
        RefreshCartQuickActions();
        return bar;
    }

    private DetailLine CartQuickActionRow()
    {
        if (Kiosk || !active || editing || loading || loadingProductList ||
            pendingWrites != 0 || IsModalOpen || !IsWorkingSceneEnabled)
        {
            return null;
        }
        return cartQuickActionTarget?.Resolve(
            session?.Current, selectedLine, showSaleShortcuts);
    }

    private void RefreshCartQuickActions()
    {
        bool visible = CartQuickActionRow() is not null;
        if (!visible)
        {
            cartQuickActionTarget = null;
        }
        if (cartQuickActionBar is not null)
        {
            cartQuickActionBar.IsVisible = visible;
        }
        if (cartModifierEditButton is not null)
        {
            cartModifierEditButton.IsVisible = !visible && SelectedModifierRoot() is not null;
        }
    }

    private void OpenCartQuickActions(int number, Guid identity)
    {
        if (showSaleShortcuts || Kiosk || !active || editing || loading || loadingProductList ||
            pendingWrites != 0 || IsModalOpen || !IsWorkingSceneEnabled || session is null ||
            !CanEditItems())
        {
            return;
        }

        var document = session.Current;
        if (!document.Lines.Any(line =>
            line.Noline == number && line.LineId == identity && line.Borrador == 0))
        {
            return;
        }
        SelectLine(number);
        cartQuickActionTarget = new CartQuickActionTarget(
            document.Header.SaleId, document.Header.Revision, number, identity);
        foreach (CartSwipeRow row in swipeRows.Values)
        {
            row.Close();
        }
        RefreshCartQuickActions();
        QueueSaleState();
    }

    private async Task RunCartQuickAction(string action, int number, Guid identity)
    {
        var line = CartQuickActionRow();
        if (line is null || line.Noline != number || line.LineId != identity ||
            action is not ("void" or "repeat" or "quantity" or "price") || !CanEditItems())
        {
            RefreshCartQuickActions();
            QueueSaleState();
            return;
        }

        cartQuickActionTarget = null;
        RefreshCartQuickActions();
        QueueSaleState();
        switch (action)
        {
            case "void":
                RemoveLine(number);
                break;
            case "repeat":
                await Repeat();
                break;
            case "quantity":
                await EditLine(number, false);
                break;
            case "price":
                await EditLine(number, true);
                break;
        }
    }

    #if WINDOWS

    private void AttachCartDismiss()
    {
        DetachCartDismiss();
        cartDismissView = root;
        cartDismissView.Loaded += CartDismissLoaded;
        cartDismissView.Unloaded += CartDismissUnloaded;
        cartDismissView.HandlerChanging += CartDismissHandlerChanging;
        cartDismissView.HandlerChanged += CartDismissLoaded;
        BindCartDismissNative();
    }

    private void DetachCartDismiss()
    {
        UnbindCartDismissNative();
        if (cartDismissView is not null)
        {
            cartDismissView.Loaded -= CartDismissLoaded;
            cartDismissView.Unloaded -= CartDismissUnloaded;
            cartDismissView.HandlerChanging -= CartDismissHandlerChanging;
            cartDismissView.HandlerChanged -= CartDismissLoaded;
        }
        cartDismissView = null;
    }

    private void CartDismissLoaded(object sender, EventArgs args) => BindCartDismissNative();

    private void CartDismissUnloaded(object sender, EventArgs args) => UnbindCartDismissNative();

    private void CartDismissHandlerChanging(object sender, HandlerChangingEventArgs args) => UnbindCartDismissNative();

    private void BindCartDismissNative()
    {
        if (cartDismissView?.Handler?.PlatformView is not UIElement candidate)
        {
            return;
        }
        if (ReferenceEquals(candidate, cartDismissRoot))
        {
            return;
        }
        UnbindCartDismissNative();
        cartDismissRoot = candidate;
        // Observe both paths without marking either handled.
        candidate.AddHandler(UIElement.PointerPressedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(CartDismissPressed), handledEventsToo: true);
        candidate.AddHandler(UIElement.TappedEvent,
            new Microsoft.UI.Xaml.Input.TappedEventHandler(CartDismissTapped), handledEventsToo: true);
    }

    private void UnbindCartDismissNative()
    {
        if (cartDismissRoot is not { } candidate)
        {
            return;
        }
        cartDismissRoot = null;
        candidate.RemoveHandler(UIElement.PointerPressedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(CartDismissPressed));
        candidate.RemoveHandler(UIElement.TappedEvent,
            new Microsoft.UI.Xaml.Input.TappedEventHandler(CartDismissTapped));
    }

    private void CartDismissPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs args)
    {
        if (sender is not UIElement source || !ReferenceEquals(source, cartDismissRoot))
        {
            return;
        }
        try
        {
            var point = args.GetCurrentPoint(source);
            if (args.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse &&
                !point.Properties.IsLeftButtonPressed)
            {
                return;
            }
            DismissCartRowsOutside(source, point.Position, args.OriginalSource as DependencyObject);
        }
        catch (Exception exception) when (exception is InvalidOperationException ||
            exception is System.Runtime.InteropServices.COMException)
        {
            UiDiagnostics.Record("Cart outside press unavailable", null, null, exception);
        }
    }

    private void CartDismissTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs args)
    {
        if (sender is not UIElement source || !ReferenceEquals(source, cartDismissRoot))
        {
            return;
        }
        try
        {
            DismissCartRowsOutside(source, args.GetPosition(source), args.OriginalSource as DependencyObject);
        }
        catch (Exception exception) when (exception is InvalidOperationException ||
            exception is System.Runtime.InteropServices.COMException)
        {
            UiDiagnostics.Record("Cart outside tap unavailable", null, null, exception);
        }
    }

    private void DismissCartRowsOutside(UIElement source, Windows.Foundation.Point point,
        DependencyObject originalSource)
    {
        if (!active || base.Window?.Page != this || !ReferenceEquals(source, cartDismissRoot))
        {
            return;
        }
        foreach (CartSwipeRow row in swipeRows.Values)
        {
            if (row.HasRevealedActions && !row.IsSwiping &&
                !row.ContainsNativeInteraction(source, point, originalSource))
            {
                row.Close();
            }
        }
    }

    #else

    private void AttachCartDismiss()
    {
    }

    private void DetachCartDismiss()
    {
    }

    private void BindCartDismissNative()
    {
    }

    private void UnbindCartDismissNative()
    {
    }

    #endif

}
