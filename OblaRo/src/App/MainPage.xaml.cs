using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.DatabaseUpgrade;
using OblaRo.Kitchen;

using OblaRo.Sync;
using OblaRo.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Text.Json;
#if WINDOWS
using Windows.Storage.Pickers;
using WinRT.Interop;
#endif

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    void OnWebViewInitialized(
        object? sender,
        WebViewInitializedEventArgs e)
    {
        // Runs only when the platform supplies both the WebView2 settings and the core object;
        // otherwise the browser is left with its default settings and no navigation filter.
#if WINDOWS
        if(e.PlatformArgs is not
            { Settings: { } settings,
                Sender: { } core })
            return;
#endif
        // Local kiosk images are served under a virtual host name, so pages can load them over the
        // same scheme checks as everything else, while DenyCors keeps cross-origin requests from
        // reading them.
#if WINDOWS
        core.SetVirtualHostNameToFolderMapping(
            KioskImageHost,
            kioskImageFolder!,
            Microsoft.Web.WebView2.Core
                .CoreWebView2HostResourceAccessKind.DenyCors);
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
#endif
        // The first accepted navigation fixes the origin for the life of this WebView; an empty
        // string means no origin has been recorded yet.
        string origin = "";
#if WINDOWS
        core.NavigationStarting +=
            (_, args) =>
            {
                // Any navigation that is not an absolute https URI is cancelled, including
                // relative URIs and other schemes such as http or file.
                if(!Uri.TryCreate(
                        args.Uri,
                        UriKind.Absolute,
                        out var uri) ||
                    uri.Scheme != "https")
                {
                    args.Cancel = true;
                    return;
                }
                // After the first https navigation, only URIs with the same scheme, host and port
                // are allowed. For example, once a page under one host has loaded, a move to
                // another host or to a different port on the same host is cancelled.
                if(origin.Length == 0)
                    origin = uri.GetLeftPart(
                        UriPartial.Authority);
                else if(uri.GetLeftPart(
                        UriPartial.Authority) != origin)
                    args.Cancel = true;
            };
#endif
        // Marking the request handled stops any popup or new window from opening, so all content
        // stays in this single view.
#if WINDOWS
        core.NewWindowRequested +=
            (_, args) => args.Handled = true;
#endif
    }
    LegacyOrderSaveCommand PendingOrderSave() =>
        store!.ReadPendingOrderSave(stationNumber);
    LegacyOrderSaveCommand ReadOrderSave() =>
        store!.ReadPendingOrderSave(stationNumber);
    LegacyOrderSaveCommand LoadPendingOrderSave() =>
        store!.ReadPendingOrderSave(stationNumber);
    /// <summary>
    /// Expects exactly one Button under the tender panel; Single throws when there is none or more
    /// than one.
    /// </summary>
    internal static void TenderClick(PosButton button) =>
        ((IButtonController)TenderPanelTree(button)
            .OfType<Button>()
            .Single())
            .SendClicked();
    /// <summary>
    /// Polls every 25 ms against a fixed eight-second deadline in wall-clock UTC and throws
    /// TimeoutException once the deadline has passed.
    /// </summary>
    internal static async Task WaitForTender(Func<bool> ready)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(8);
        while(!ready())
        {
            if(DateTime.UtcNow > until)
                throw new TimeoutException(
                    "Kiosk direct PINPAD fixture");
            await Task.Delay(25);
        }
    }
    /// <summary>
    /// Gives up after 200 tries 100 ms apart, which is about 20 seconds plus the time the condition
    /// itself takes to run.
    /// </summary>
    internal static async Task WaitForKiosk(
        Func<Task<bool>> condition,
        string label)
    {
        for(int i = 0; i < 200; i++)
        {
            if(await condition())
                return;
            await Task.Delay(100);
        }
        throw new InvalidOperationException(
            "Kiosk timed out: " + label);
    }
    /// <summary>
    /// Depth-first pre-order walk that yields the root first. Enumeration is lazy, so the tree is
    /// read as the caller iterates.
    /// </summary>
    internal static IEnumerable<IVisualTreeElement>
        EnumerateVisualTree(
        IVisualTreeElement root)
    {
        yield return root;
        foreach(var child in root.GetVisualChildren())
            foreach(var item in EnumerateVisualTree(child))
                yield return item;
    }
    /// <summary>
    /// A button matches when its semantic description equals the caption, or its Text does when it
    /// has no description. Exactly one button must match, or Single throws.
    /// </summary>
    internal static void ClickVisitButton(
        IVisualTreeElement root,
        string caption) =>
        ((IButtonController)EnumerateVisualTree(root)
            .OfType<Button>()
            .Single(x =>
                (SemanticProperties.GetDescription(x) ??
                    x.Text) == caption))
            .SendClicked();
    internal static IEnumerable<IVisualTreeElement> EnumerateVisualElements(
        IVisualTreeElement view)
    {
        yield return view;
        foreach(var child in view.GetVisualChildren())
            foreach(var item in EnumerateVisualElements(child))
                yield return item;
    }
    /// <summary>
    /// Calls a non-public instance method by name through reflection. The null-forgiving operator
    /// means a missing or renamed method fails with a NullReferenceException at this call.
    /// </summary>
    internal static void InvokeSwipeStep(
        CartSwipeRow row,
        string name,
        params object[] args)
    {
        typeof(CartSwipeRow).GetMethod(name,
            BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(row, args);
    }
    /// <summary>
    /// Simulates a horizontal swipe of 210 units. A positive direction moves right, a negative one
    /// left, and the steps must run in the order Begin, Move, End.
    /// </summary>
    internal static void DragCart(CartSwipeRow row, int direction)
    {
        InvokeSwipeStep(row, "Begin");
        InvokeSwipeStep(row, "Move", direction * 210d, 0d);
        InvokeSwipeStep(row, "End");
    }
    /// <summary>
    /// Returns the point at relativeX across the control's width and halfway down its height, in
    /// the coordinates of the native element. For example, a control 100 wide with relativeX 0.25
    /// gives x = 25 before the transform.
    /// </summary>
#if WINDOWS
    static Windows.Foundation.Point NativeCenter(
        Microsoft.Maui.Controls.View view,
        Microsoft.UI.Xaml.UIElement native,
        double relativeX = 0.5)
    {
        var control = (Microsoft.UI.Xaml.FrameworkElement)
            view.Handler!.PlatformView!;
        var transform = control.TransformToVisual(native);
        return transform.TransformPoint(new Windows.Foundation.Point(
            control.ActualWidth * relativeX,
            control.ActualHeight * 0.5));
    }
    static
    (double X, double Y, double Width, double Height) NativeBounds(
        Microsoft.Maui.Controls.View view,
        Microsoft.UI.Xaml.UIElement native)
    {
        var control = (Microsoft.UI.Xaml.FrameworkElement)
            view.Handler!.PlatformView!;
        var transform = control.TransformToVisual(native);
        var bounds = transform.TransformBounds(new Windows.Foundation.Rect(
            0,
            0,
            control.ActualWidth,
            control.ActualHeight));
        return (bounds.X, bounds.Y, bounds.Width, bounds.Height);
    }
#endif
    /// <summary>
    /// Unlike the other walkers, this skips the parent itself and yields only descendants that are
    /// Views.
    /// </summary>
    internal static IEnumerable<Microsoft.Maui.Controls.View>
        EnumerateViewDescendants(
        IVisualTreeElement parent)
    {
        foreach(var child in parent.GetVisualChildren())
        {
            if(child is Microsoft.Maui.Controls.View view)
                yield return view;
            foreach(var item in EnumerateViewDescendants(child))
                yield return item;
        }
    }
    /// <summary>
    /// Returns the nearest Border ancestor of the element itself, never the element, and throws
    /// when no ancestor is a Border.
    /// </summary>
    internal static Microsoft.Maui.Controls.Border
        RequireBalanceBorder(
            Microsoft.Maui.Controls.Element element)
    {
        Element? parent = element.Parent;
        while(parent != null)
        {
            if(parent is Microsoft.Maui.Controls.Border border)
                return border;
            parent = parent.Parent;
        }
        throw new InvalidOperationException(
            "The Balance border is unavailable.");
    }
#if WINDOWS
    internal static IEnumerable<Microsoft.UI.Xaml.DependencyObject>
        EnumerateFrameworkTree(Microsoft.UI.Xaml.DependencyObject root)
    {
        yield return root;
        for(int i = 0; i <
            Microsoft.UI.Xaml.Media.VisualTreeHelper
                .GetChildrenCount(root); i++)
            foreach(var item in EnumerateFrameworkTree(
                Microsoft.UI.Xaml.Media.VisualTreeHelper
                    .GetChild(root, i)))
                yield return item;
    }
#endif
    internal static IEnumerable<IVisualTreeElement>
        WalkVisualTree(
            IVisualTreeElement root)
    {
        yield return root;
        foreach(var child in root.GetVisualChildren())
            foreach(var item in WalkVisualTree(child))
                yield return item;
    }
    /// <summary>
    /// Uses the control's rendered position and its actual size after arrange.
    /// </summary>
#if WINDOWS
    static Microsoft.Maui.Graphics.Rect CurrentLayoutBounds(
        Microsoft.UI.Xaml.FrameworkElement view,
        Microsoft.UI.Xaml.UIElement nativeRoot)
    {
        var origin = view.TransformToVisual(
            nativeRoot).TransformPoint(
                default);
        return new Microsoft.Maui.Graphics.Rect(origin.X, origin.Y,
            view.ActualWidth, view.ActualHeight);
    }
#endif
    /// <summary>
    /// Uses the layout slot the parent assigned, which is in the parent's coordinates. It is mapped
    /// to the native root only when a UIElement parent exists; otherwise it is returned in raw slot
    /// coordinates.
    /// </summary>
#if WINDOWS
    static Microsoft.Maui.Graphics.Rect PreviousLayoutBounds(
        Microsoft.UI.Xaml.FrameworkElement view,
        Microsoft.UI.Xaml.UIElement nativeRoot)
    {
        var slot = Microsoft.UI.Xaml.Controls.Primitives
            .LayoutInformation.GetLayoutSlot(view);
        var origin = new Windows.Foundation.Point(
            slot.X,
            slot.Y);
        if(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(view)
            is Microsoft.UI.Xaml.UIElement parent)
            origin = parent.TransformToVisual(
                nativeRoot).TransformPoint(origin);
        return new Microsoft.Maui.Graphics.Rect(
            origin.X,
            origin.Y,
            slot.Width,
            slot.Height);
    }
#endif
    /// <summary>
    /// Returns null for elements that are not VisualElements or have no native FrameworkElement
    /// yet, so unrealized elements are skipped.
    /// </summary>
#if WINDOWS
    static
        CartInsetAncestor? ReadCartInsetAncestors(
            Microsoft.Maui.Controls.Element element,
            int depth,
            Microsoft.UI.Xaml.UIElement nativeRoot)
    {
        var view = element as Microsoft.Maui.Controls.VisualElement;
        if(view?.Handler?.PlatformView is not
            Microsoft.UI.Xaml.FrameworkElement control)
            return null;
        return new CartInsetAncestor(
            depth,
            element.GetType().Name,
            control.GetType().Name,
            CurrentLayoutBounds(control,
                nativeRoot),
            PreviousLayoutBounds(control, nativeRoot),
            control.DesiredSize.Height,
            view.Height,
            view.HeightRequest,
            view is Microsoft.Maui.Controls.View margin ?
                margin.Margin.ToString() : "",
            view is Microsoft.Maui.Controls.Layout layout ?
                layout.Padding.ToString()
                : view is Microsoft.Maui.Controls.Border border ?
                    border.Padding.ToString() : "",
            view is Microsoft.Maui.Controls.Grid grid ?
                string.Join(",",
                    grid.RowDefinitions.Select(row =>
                        row.Height.ToString()))
                : "",
            view is Microsoft.Maui.Controls.Grid gridWithSpacing
                ? gridWithSpacing.RowSpacing : 0);
    }
#endif
    internal static IEnumerable<IVisualTreeElement>
        EnumerateVisualNodes(
            IVisualTreeElement root)
    {
        yield return root;
        foreach(var child in root.GetVisualChildren())
            foreach(var item in EnumerateVisualNodes(child))
                yield return item;
    }
    /// <summary>
    /// Keeps only a weak reference, so recording a target does not keep it alive. Null values are
    /// not recorded.
    /// </summary>
    static void DiagnosticRetain(
        object? value,
        string kind,
        ICollection<CashMemoryTarget> retired,
        int index)
    {
        if(value is not null)
            retired.Add(new CashMemoryTarget(
                index,
                kind,
                new WeakReference<object>(value)));
    }
    /// <summary>
    /// Treats two rectangles as equal when each edge position and size differs by at most 2 units.
    /// </summary>
    internal static bool RectsClose(
        Microsoft.Maui.Graphics.Rect first,
        Microsoft.Maui.Graphics.Rect second) =>
        Math.Abs(first.Left - second.Left) <= 2 &&
            Math.Abs(first.Top - second.Top) <= 2 &&
            Math.Abs(first.Width - second.Width) <= 2 &&
            Math.Abs(first.Height - second.Height) <= 2;
#if WINDOWS
    internal static IEnumerable<Microsoft.UI.Xaml.Controls.TextBlock>
        EnumerateTextBlocks(
        Microsoft.UI.Xaml.DependencyObject parent)
    {
        if(parent is Microsoft.UI.Xaml.Controls.TextBlock text)
            yield return text;
        for(int i = 0; i <
            Microsoft.UI.Xaml.Media.VisualTreeHelper
                .GetChildrenCount(parent); i++)
            foreach(var child in EnumerateTextBlocks(
                Microsoft.UI.Xaml.Media.VisualTreeHelper
                    .GetChild(parent, i)))
                yield return child;
    }
#endif
    internal static IEnumerable<IVisualTreeElement>
        VisualDescendants(IVisualTreeElement view)
    {
        yield return view;
        foreach(var child in view.GetVisualChildren())
            foreach(var item in VisualDescendants(child))
                yield return item;
    }
    /// <summary>
    /// Clicks the view itself when it is a Button. Otherwise it needs exactly one Button among the
    /// view and its descendants.
    /// </summary>
    internal static void ActivateRightSlot(
        IVisualTreeElement view)
    {
        var button = view as Button ??
            VisualDescendants(view).OfType<Button>().Single();
        ((IButtonController)button).SendClicked();
    }
    internal static void EnterRegularDollarAmount(
        PaymentEntryDialog dialog)
    {
        var panel = VisualDescendants(dialog)
            .OfType<CashPanelLayout>().Single();
        // Taps the keys 1, 0, 0, 0 in order and then Enter. Each digit needs exactly one
        // GlossyButton with that caption.
        const string amount = "1000";
        foreach(var digit in amount)
            ActivateRightSlot(VisualDescendants(panel.Keys)
                .OfType<GlossyButton>()
                .Single(x => x.Caption == digit.ToString()));
        ActivateRightSlot(panel.Enter);
    }
    internal static async Task AwaitState(
        Func<bool> ready,
        string phase)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while(!ready())
        {
            // Uses a monotonic stopwatch rather than wall-clock time, so clock changes do not
            // affect the eight-second limit.
            if(clock.Elapsed >
                TimeSpan.FromSeconds(8))
                throw new TimeoutException(
                    "Cash panel fixture: " + phase);
            await Task.Delay(25);
        }
    }
    async Task<string> PrintClick()
    {
        // The drawer command is sent only after the operator is authorized; when authorization is
        // refused, a message is returned instead.
        if(!await Authorize(PosOperation.OpenDrawer))
            return "Open drawer cancelled.";
        return await SendCashDrawerCommand();
    }
    CashDrawerClient DrawerMonitor()
    {
        return CreateCashDrawerMonitor(false);
    }
    Task<PosInstallation> LoadCatalog() =>
        catalog.LoadAsync(stationNumber, CancellationToken.None);
    (SqliteSaleStore Store, SaleSnapshot Sale) OpenState()
    {
        var saleStore = new SqliteSaleStore(storagePath);
        // When no installation is loaded, receipt formatting falls back to built-in defaults. The
        // current cashier's id and name always override the profile.
        saleStore.ConfigureReceiptFormat(stationNumber,
            (posInstallation?.ReceiptFormat ?? new ReceiptFormatProfile(
                0, 0, 0, "TAX 1", "TAX 2", "TAX 3",
                "TAX 4", "TAX 5", 0, ""))
            with
            {Cashier = cashier.Id, CashierName = cashier.Name});
        // The default first tax rate of 6.625 applies only when the installation supplies no
        // rates.
        var taxRate = posInstallation?.Taxes ?? new TaxRates(
            6.625m,
            0m,
            0m,
            0m,
            0m);
        var sale = Commercial
            ? saleStore.LoadCommercialSale(
                commercialGateway.TargetId,
                stationNumber,
                cashier.Id,
                taxRate)
            : saleStore.LoadOrCreate(
                stationNumber,
                cashier.Id,
                taxRate);
        return (saleStore, sale);
    }
    Grid DualTotalsRow(
        bool vertical, params View[] candidates)
    {
        // With no candidates, one track is still defined so the grid is valid, but it is hidden.
        var cells = candidates.OfType<View>().ToArray();
        var perpendicular = Enumerable
            .Repeat(1d, Math.Max(1, cells.Length))
            .ToArray();
        // A vertical layout gives one column and a row per cell; a horizontal one gives one row
        // and a column per cell. For example, three cells side by side give three equal star
        // columns.
        var grid = G(vertical ? [1] : perpendicular,
            vertical ? perpendicular : [1], 7);
        for(int i = 0; i < cells.Length; i++)
            grid.Add(cells[i],
                vertical ? 0 : i,
                vertical ? i : 0);
        grid.IsVisible = cells.Length > 0;
        return grid;
    }
    /// <summary>
    /// Checks both deferred details and deferred receipts for the commercial target, so either kind
    /// makes this true.
    /// </summary>
    bool HasDeferredToday() =>
        store!.ReadDeferredDetails(
                commercialGateway.TargetId,
                1,
                true)
            .Count > 0 ||
        store.ReadDeferredReceipts(
                commercialGateway.TargetId,
                1,
                true)
            .Count > 0;
    bool IsRootMenuLevel(PosMenu x) => x.Parent == menuParent;
    void OpenMenuPoint(PosMenu menu) => MenuClick(menu);
    void ShowMenuPage(int page)
    {
        menuNotes.Clear();
        categoryPage = page;
        FocusCode();
    }
    void Back()
    {
        menuNotes.Clear();
        // Already at the root level with the first page shown, so nothing is reset and the
        // categories are not refreshed again.
        if(menuItems == null && menuParent == 0 &&
            categoryPage == 0)
            return;
        menuItems = null;
        menuParent = 0;
        categoryPage = 0;
        RefreshCategories();
    }
    void SearchClicked() => Search(null);
    static void ApplyHardwareExtentionVisibility(
        Label value,
        bool visible)
    {
        // Hides or shows the whole grid row that holds the label: the row height drops to 0 and
        // every View in that row is hidden. Nothing happens when the label's parent is not a Grid.
        if(value?.Parent is not Microsoft.Maui.Controls.Grid grid)
            return;
        int row = Microsoft.Maui.Controls.Grid.GetRow(value);
        // The bounds check keeps a label placed in a row beyond the defined rows from throwing.
        if(row < grid.RowDefinitions.Count)
            grid.RowDefinitions[row].Height = visible
                ? GridLength.Auto
                : new GridLength(0);
        foreach(var cell in grid.Children.OfType<View>().Where(
            cell => Microsoft.Maui.Controls.Grid.GetRow(cell) == row))
            cell.IsVisible = visible;
    }
    StationHealth SerialHealth(
        bool independent,
        IEnumerable<PosSerialInput> inputs)
    {
        // A scale is chosen when independent is true; otherwise the first input with any other
        // role is used.
        var input = inputs.FirstOrDefault(x =>
            independent
                ? x.Role == PosSerialRole.Scale
                : x.Role != PosSerialRole.Scale);
        int expectedMode = independent
            ? posInstallation!.ScaleMode
            : posInstallation!.ScannerMode;
        // Stays null, meaning unknown, when there is no input or its port has no reported
        // availability yet.
        bool? connected = input != null &&
                deviceAvailability.TryGetValue(
                    input.Port.PortName,
                    out var value)
            ? value
            : null;
        string detail = input == null
            ? deviceMessage
            : deviceStates.GetValueOrDefault(
                input.Port.PortName,
                input.Port.PortName + " · Connecting");
        // A configuration error counts as disconnected only for the modes that need the device,
        // and only when nothing has been reported for it.
        if(deviceConfigurationError && (expectedMode == 1 ||
            (independent && expectedMode == 2)))
            connected ??= false;
        PosLiveWeight? weight = input == null ? null
            : deviceWeightReadings
                .GetValueOrDefault(input.Port.PortName)?.Read();
        var health = StationHealthRules.SerialDevice(expectedMode,
            independent, connected, weight, detail,
            DateTimeOffset.UtcNow);
        return independent && expectedMode == 2
            ? health with { DeviceName = "CAS PDII" }
            : health;
    }
    void AddTotalsRow(
        string name,
        string caption,
        Grid grid,
        bool bold = false)
    {
        // Each call appends a new Auto row. The caption spans columns 0 to 6, and the cash and
        // credit amounts sit in columns 7 and 8, so the grid needs at least nine columns.
        int row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(
            new RowDefinition(GridLength.Auto));
        var label = L(caption, bold ? 22 : 14, null, bold);
        label.Margin = new Thickness(7 * factor, 0);
        grid.Add(label, 0, row);
        Microsoft.Maui.Controls.Grid.SetColumnSpan(label, 7);
        var cash = L("0.00", bold ? 26 : 16, null, bold);
        cash.HorizontalTextAlignment =
            TextAlignment.End;
        var credit = L("0.00", bold ? 26 : 16, null, bold);
        credit.HorizontalTextAlignment =
            TextAlignment.End;
        cash.Margin = credit.Margin =
            new Thickness(7 * factor, 0);
        grid.Add(cash, 7, row);
        grid.Add(credit, 8, row);
        // Reusing a name replaces the earlier label pair, so ShowDualTotals updates only the last
        // row added under that name.
        dualSummaryLabels[name] = (cash, credit);
    }
    Grid TotalsTextRow(string caption, out Label amount)
    {
        var grid = new Microsoft.Maui.Controls.Grid
        {
            ColumnSpacing = 8 * factor
        };
        grid.ColumnDefinitions.Add(
            new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(
            new ColumnDefinition(GridLength.Star));
        var label = L(caption, 13, null, true);
        label.VerticalOptions =
            Microsoft.Maui.Controls.LayoutOptions.Center;
        amount = L("0.00", 18, null, true);
        amount.HorizontalTextAlignment = TextAlignment.End;
        amount.VerticalOptions =
            Microsoft.Maui.Controls.LayoutOptions.Center;
        grid.Add(label);
        grid.Add(amount, 1, 0);
        return grid;
    }
    void ShowDualTotals(
        string name,
        decimal cash,
        decimal credit)
    {
        // Unknown names are ignored without any error.
        if(dualSummaryLabels.TryGetValue(name,
            out var labels))
        {
            labels.Cash.Text = N(cash, "0.00");
            labels.Credit.Text = N(credit, "0.00");
        }
    }

}
