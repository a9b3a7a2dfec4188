#if WINDOWS
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using Windows.System;
using Windows.UI.Core;
#endif
using System.IO.Ports;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
using OblaRo.Wpf;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    private readonly HashSet<string> kioskCommands = new(StringComparer.Ordinal);
    private readonly HashSet<string> kioskVisibleCodes = new(StringComparer.Ordinal);
    private readonly KioskCatalogPager kioskCatalogPager = new();
    private IReadOnlyList<Pos01Page.KioskCategory> kioskCategories = [];
    private string kioskNotice = "";
    private string kioskLastState = "";
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> kioskReadyImages =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, Task> kioskPhotoJobs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, PosModifierCatalog> kioskPreparedModifiers = [];
    private readonly SemaphoreSlim kioskPhotoSlots = new(2);
    private KioskNetworkStatus kioskNetwork = KioskNetworkStatus.Unknown;
    private long lastActivity = System.Diagnostics.Stopwatch.GetTimestamp();
    private bool unresolvedStationOperation = true;
    private readonly PosAlaCarteNavigation alaCarte = new();
    private double[] cartRowOffsets = new double[1];
    private readonly Dictionary<int, int> cartLineIndexes = [];
    private readonly Dictionary<int, int> mountedCartIndexes = [];
    private IReadOnlyList<DetailLine> cartViewportLines = [];
    private IReadOnlyDictionary<int, CartModifierTreeInfo> cartModifierTree =
        new Dictionary<int, CartModifierTreeInfo>();
    private IReadOnlyList<DetailLine> cartDisplayLines = [];
    private readonly SemaphoreSlim scans = new(1, 1);
    private double factor = 1;
    private Grid root = new();
    private readonly SaleProductListState productListState = new();
    private readonly PosMenuNotes menuNotes = new();
    private readonly Dictionary<int, IReadOnlyList<PosMenu>> productMenuCache = [];
    private readonly Dictionary<int, IReadOnlyDictionary<string, string>> productImageCache = [];
    private IReadOnlyDictionary<string, string> productImages = new Dictionary<string, string>();
    private readonly HashSet<int> changedProductSections = [];
    private PosAppearance appearance = AppAppearance.Current;
    private bool softButtons = Preferences.Default.Get("design-soft-buttons", true),
        centerLight = Preferences.Default.Get("pos-center-light", AppAppearance.Current.LoginColors);
    private bool showSaleShortcuts = true;
    private readonly Dictionary<int, CartSwipeRow> swipeRows = [];
    private readonly Dictionary<int, DetailLine> displayed = [];
    private IReadOnlySet<int> highlightedCartLines = new HashSet<int>();
    private string buffer = "", statusText = "Ready";
    private readonly object scaleInputGate = new();
    private string deviceMessage = "Manual weight";
    private readonly Dictionary<string, string> deviceStates = [];
    private readonly Dictionary<string, bool> deviceAvailability = [];
    private Dictionary<string, PosSerialWeightMailbox> deviceWeightReadings = new(StringComparer.Ordinal);
    private readonly Queue<(string Code, Guid SaleId)> serialCodes = new();
    private readonly Dictionary<string, (Label Cash, Label Credit)> dualSummaryLabels = [];
    private readonly Dictionary<int, Label> standardTaxLabels = [];
    private readonly Dictionary<int, PosModifierCatalog> cartTrackCatalogs = [];
    private readonly HashSet<int> cartTrackAttempted = [];
    private readonly object paidOutputLifecycle = new();
    private readonly SemaphoreSlim paidOutputWake = new(0, 1);
    private readonly SemaphoreSlim appliedEwicWake = new(0, 1);
    private Task paidOutputWorker = Task.CompletedTask;
    private string printerNotice = "";
    private int productPrefetchDirection = 1;
    private readonly List<BindableObject> saleObserved = [];
    private readonly List<VisualElement> saleLayoutObserved = [];
    private readonly SaleProductPhotoWindow saleProductPhotos = new();
    private string[] cartAdditionIdentities = [];
    private string saleOrigin = "", salePresentationId = "";
    private string restaurantView = "tables";
    private string restaurantQuery = "";
    private string restaurantNotice = "";
    private string restaurantNameInput = "";
    private string restaurantFloorMode = "tables";
    private string restaurantCheckTableId = "";
    private RestaurantCatalogTree restaurantTree = new([], []);
    private RestaurantProductPage restaurantProducts = new([], 0, false);
    private readonly Dictionary<int, RestaurantProductPage> restaurantProductPages = [];
    private IReadOnlyList<RestaurantArea> restaurantAreas = [];
    private IReadOnlyList<RestaurantTable> restaurantTables = [];
    private IReadOnlyList<RestaurantCheckSummary> restaurantChecks = [];
    private readonly Dictionary<Guid, RestaurantCheckItems> restaurantCheckItems = [];
    private string restaurantHistoryArea = "", restaurantHistoryStatus = "open", restaurantHistoryError = "";
    private readonly List<RestaurantHistoryCheck> restaurantHistory = [];
    private RestaurantLayoutDocument restaurantLayout = new(1, "new", new Dictionary<string, RestaurantAreaLayout>());
    private string restaurantLayoutError = "";
    private string restaurantLayoutSaveError = "";
    private int restaurantPaymentParts = 2;
    private bool scanWindowActive = true;
    private string deviceEditStatus = "";
    /// <summary>
    /// The seven health slots start out as one shared neutral Checking entry.
    /// </summary>
    private readonly StationHealth[] stationHealth =
        [.. Enumerable.Repeat(new StationHealth("Checking", "Reading local status…",
            StationHealthTone.Neutral), 7)];

    public Pos01Page(CashierIdentity cashier, int station, string scope, Action returnToLogin,
        IPosCatalog? catalog = null, FirebirdSaleGateway? commercialGateway = null,
        string? installationDirectory = null)
    {
        this.cashier = cashier;
        stationNumber = station;
        // The wrapped callback releases cart tracks and the product list session before leaving,
        // whatever the caller passes in.
        this.returnToLogin = () =>
        {
            ReleaseCartTracks();
            ReleaseProductListSession();
            returnToLogin();
        };
        this.catalog = catalog;
        this.commercialGateway = commercialGateway;
        this.installationDirectory = installationDirectory;
        productListState.ReadWindowAsync = ChangeProductMetadataWindowAsync;
        productListState.PageMoved = QueueProductPrefetch;
        // Commercial checkout reads the installation catalog, so a gateway without a catalog and
        // directory is rejected at construction.
        if (commercialGateway is not null &&
            (catalog is null || string.IsNullOrWhiteSpace(installationDirectory)))
            throw new ArgumentException("Commercial checkout needs the installation catalog and directory.");
        // The store file is per station. Commercial files are keyed by gateway target. Other files
        // are also keyed by scope and cashier, so each cashier gets a separate trial or draft
        // store.
        var file = Commercial
            ? $"pos01-commercial-{commercialGateway!.TargetId}-{station}.sqlite"
            : $"pos01-{(catalog is null ? "trial" : "catalog-draft")}-{scope}-{station}-{cashier.Id}.sqlite";
        storagePath = System.IO.Path.Combine(AppContext.BaseDirectory, "Data", file);
        BackgroundColor = PosTheme.C(appearance.Background);
        Grid scene = AppAppearance.IsKiosk
            ? new Grid { BackgroundColor = Colors.White }
            : CreateSalePreparation();
        SetScene(scene);
        // Changes under 8 units in both width and height, and sizes below 1, do not re-render, so
        // small resize jitter does not rebuild the layout.
        SizeChanged += (_, _) =>
        {
            if (Width < 1 || Height < 1 ||
                Math.Abs(lastWidth - Width) < 8 && Math.Abs(lastHeight - Height) < 8) return;
            lastWidth = Width; lastHeight = Height;
            Render();
        };
        Loaded += (_, _) =>
        {
            saleNavigationCover?.CompleteWhenArranged(this);
            active = true;
            RefreshScaleInputScope();
            BindKeyboard();
            PrepareCartTracks();
        };
        Unloaded += (_, _) =>
        {
            active = false;
            // Unloaded tears down more than OnDisappearing does, including kiosk, web sale and
            // placement objects, because the page will not be shown again.
            preparedMainRoot = null!;
            ReleaseCartTracks();
            StopProductMetadataRequests();
            StopDetailDispatcher();
            StopPaidOutputDispatcher();
            activityTimer?.Stop();
            UnbindKeyboard();
            StopCustomerDisplay();
            StopPosDevices();
            StopKiosk();
            StopReactSale();
            alaCartePlacement?.Dispose();
            alaCartePlacement = null;
            saleShortcutLayout?.Dispose();
            saleShortcutLayout = null;
        };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        AppAppearance.SetStationRestaurant(Restaurant);
        appearance = AppAppearance.Current;
        active = true;
        RefreshScaleInputScope();
        if (layoutPreview) return;
        UiDiagnostics.Record("POS entered");
        // This is a return visit: the services stopped in OnDisappearing are restarted, and the
        // one-time startup below is skipped.
        if (started && session is not null && !Kiosk && saleWeb is null) Render();
        if (started)
        {
            PrepareMainPaymentControls();
            PrepareCartTracks();
            StartDetailDispatcher();
            StartPaidOutputDispatcher();
            BindKeyboard();
            StartActivityClock();
            StartCustomerDisplay();
            await ConnectDevicesAsync(false);
            return;
        }
        started = true;
        await Reload();
        // The page may have been closed or replaced while Reload ran, so startup stops here.
        if (!active || Window?.Page != this) return;
        // Without a session the page cannot sell, so it returns to login and clears started, which
        // lets a later appearance run the full startup again.
        if (session is null)
        {
            started = false;
            returnToLogin();
            return;
        }
        PrepareMainPaymentControls();
        if (Commercial && store is not null && session is not null)
        {
            editing = true;
            try
            {
                await EnsureCommercialRegisterAsync(false, true, true);
                // The order matters for the status line: each pending item found overwrites the
                // previous one, so a catalog edit wins over a paid out, an order save and an
                // account payment. The flag stays true if any of them is found.
                var payment = (await Task.Run(() => store!.ReadAccountPayments(null, true))).FirstOrDefault();
                // This assignment is the only place the flag can go back to false, and only when
                // no account payment is pending. The later checks only set it.
                unresolvedStationOperation = payment is not null;
                if (payment is not null)
                    Status($"Saved account payment · Cashier {payment.Request.Cashier:000} · Open Pay Account to check confirmation");
                if (await Task.Run(() => store!.ReadPendingOrderSave(stationNumber)) is not null)
                {
                    unresolvedStationOperation = true;
                    Status("Original order save needs confirmation · Use ORDER to finish the saved operation");
                }
                var paidOut = (await Task.Run(() => store!.ReadPaidOuts(true))).FirstOrDefault();
                if (paidOut is not null)
                {
                    unresolvedStationOperation = true;
                    Status($"Saved paid out · Cashier {paidOut.Request.Cashier:000} · Open Paid Out to check confirmation");
                }
                var catalogSave = await Task.Run(() => store!.ReadPendingCatalogItemSave(stationNumber));
                if (catalogSave is not null)
                {
                    unresolvedStationOperation = true;
                    Status($"Saved catalog edit · Cashier {catalogSave.Change.Cashier:000} · Open Create Items to check confirmation");
                }
            }
            catch (Exception failure) when (failure is IOException or InvalidOperationException or SaleConflictException)
            {
                unresolvedStationOperation = true;
                StatusError(UserFacingMessages.Text(failure.Message));
            }
            catch
            {
                unresolvedStationOperation = true;
                StatusError("Starting cash unavailable · Use Starting Cash Amount from Options to retry");
            }
            finally
            {
                // editing is cleared and focus goes back to the code field even when a check
                // throws.
                editing = false;
                FocusCode();
            }
        }
        // Practice registers only run without a catalog. The preview command line argument skips
        // starting cash entirely.
        if (catalog is null && store is not null && session is not null &&
            !Environment.GetCommandLineArgs().Contains("--pos01-preview"))
        {
            editing = true;
            try { await EnsurePracticeRegister(false); }
            catch
            {
                StatusError("Starting cash unavailable · Use Starting Cash Amount from Options to retry");
            }
            finally
            {
                editing = false;
                FocusCode();
            }
        }
        StartDetailDispatcher();
        StartPaidOutputDispatcher();
        StartActivityClock();
        StartCustomerDisplay();
        await ConnectDevicesAsync(false);
        await ShowCompletedSale();
    }

    protected override void OnDisappearing()
    {
        saleNavigationCover?.Dispose();
        saleNavigationCover = null;
        if (!layoutPreview) UiDiagnostics.Record("POS left");
        active = false;
        ReleaseCartTracks();
        StopProductMetadataRequests();
        StopDetailDispatcher();
        StopPaidOutputDispatcher();
        activityTimer?.Stop();
        UnbindKeyboard();
        StopCustomerDisplay();
        StopPosDevices();
        AppAppearance.SetStationRestaurant(false);
        base.OnDisappearing();
        // Prepared payments are forgotten after the base call, once all other services have
        // stopped.
        ForgetPreparedPayments();
    }

    private async Task<ReceiptFormatProfile> ReadCloseoutReceiptProfile()
    {
        var reference = (posInstallation?.ReceiptFormat ?? new ReceiptFormatProfile())
            with { Cashier = cashier.Id, CashierName = cashier.Name };
        if (commercialGateway is null) return reference;
        try
        {
            return await CloseoutReceiptProfileAsync();
        }
        catch { return reference; }
    }
    private async Task Reload()
    {
        loading = true;
        try
        {
            if (catalog is not null && (posInstallation is null || !saleEntryPrepared))
                posInstallation = await LoadCatalog();
            var (disk, snapshot) = await Task.Run(OpenState);
            store = disk;
            session = new(disk, snapshot,
                posInstallation?.DepartmentDiscounts, posInstallation?.MixMatch, posInstallation?.ValueFeeC ?? 0, posInstallation?.Taxes);
            selectedLine = null;
            Render();
        }
        catch (Exception failure)
        {
            UiDiagnostics.Record("POS sale unavailable", error: failure);
            session = null;
        }
        finally { loading = false; }
    }
    private async Task ReloadAfterCommercialClose(string number)
    {
        var disk = store!;
        // A settled sale is advanced before the reload; otherwise the snapshot would reload the
        // closed sale.
        if (session!.Current.Header.Status is "CashSettled" or "TenderSettled")
            await session.StartNextCashSaleAsync();
        var snapshot = await Task.Run(() => disk.LoadCommercialSale(
            commercialGateway!.TargetId, stationNumber, cashier.Id, posInstallation!.Taxes));
        // The session is rebuilt from the reloaded snapshot with the installation pricing rules. A
        // missing value fee becomes 0.
        session = new(disk, snapshot,
            posInstallation?.DepartmentDiscounts, posInstallation?.MixMatch, posInstallation?.ValueFeeC ?? 0, posInstallation?.Taxes);
        selectedLine = null; RebuildRows(); UpdateTotals(); Status("Register " + number + " closed · Saved report available");
    }
    // Repeat of ShowCompletedSale in Pos01Page.CompletedSale.cs (the fuller copy, built); kept out of the build.
#if REPEATED_COPY
    private async Task ShowCompletedSale()
    {
        // Consume takes the stored completion, so a paid sale is handed on only once. Outside
        // kiosk mode, or with no stored sale, nothing advances.
        var paidSale = SaleCompletionPresentationStore.Consume();
        if (!Kiosk || paidSale is not { SaleId: var saleId, Invoice: var invoice }) return;
        OblaRo.Core.PaidSaleDiagnostics.Report(
            "Kiosk.PaidPresentation", saleId, invoice, "Available");
        // The restaurant refresh is not awaited. Its failures are reported inside it and never
        // block starting the next sale.
        _ = RefreshRestaurantAfterPaidSale(saleId, invoice);
        try
        {
            await StartNextSavedSale(saleId, invoice);
            OblaRo.Core.PaidSaleDiagnostics.Report(
                "Kiosk.PaidAdvance", saleId, invoice, "Completed");
        }
        catch (Exception failure)
        {
            // Payment is independently durable. A local Firebird session must
            // never hide an accepted sale or attempt to settle it a second time.
            if (store is not null)
                await Task.Run(() => store.AbortCashPayment(
                    session!.Current.Header.SaleId, "Kiosk next-sale auto-advance failed"));
            // Without a session there is nothing to advance, so the original failure goes to the
            // caller.
            if (session is null) throw;
            try
            {
                await session.StartNextCashSaleAsync();
                OblaRo.Core.PaidSaleDiagnostics.Report(
                    "Kiosk.PaidAdvance", saleId, invoice, "Completed");
            }
            catch (Exception retryFailure)
            {
                OblaRo.Core.PaidSaleDiagnostics.Report(
                    "Kiosk.PaidAdvance", saleId, invoice, "ReviewRequired", retryFailure);
                // If both starts fail, the completed payment is routed to review instead of being
                // hidden, and the caller gets no exception.
                await LegacyOrderAuthoritySave.ReviewCompletedPaymentAsync(
                    stationNumber,
                    "Sale " + invoice + " completed, but the next sale did not start locally.");
            }
        }
    }
#endif
    private async Task RefreshRestaurantAfterPaidSale(Guid saleId, string invoice)
    {
        try { await RefreshRestaurantChecksAsync(); }
        catch (Exception failure)
        {
            OblaRo.Core.PaidSaleDiagnostics.Report(
                "Kiosk.RestaurantCheckRefresh", saleId, invoice, "Pending", failure);
        }
    }
    private async Task StartNextSavedSale(Guid paidSaleId, string invoice)
    {
        // Advance only the paid sale. If the visible session already moved on,
        // accept it only when the saved finalization confirms the successor.
        if (session is not { } activeSession)
            throw new InvalidOperationException("The local sale session is unavailable.");
        // The visible session is no longer the paid sale. That is accepted only when the saved
        // finalization of the paid sale confirms the current sale as its successor; any other
        // mismatch is a conflict.
        if (activeSession.Current.Header.SaleId != paidSaleId)
        {
            var finalized = store is null ? null : await Task.Run(() =>
                store.ReadFinalization(paidSaleId));
            if (finalized is not null && await VerifySavedPaidSuccessor(
                    finalized.Snapshot, session!.Current))
                return;
            throw new SaleConflictException(
                "The local sale session has changed.");
        }
        // The first failure is reported as pending before the single retry. A second failure is
        // reported for review and rethrown to the caller.
        try { await session.StartNextCashSaleAsync(); }
        catch (Exception failure)
        {
            OblaRo.Core.PaidSaleDiagnostics.Report(
                "Kiosk.NextSale", paidSaleId, invoice, "Pending", failure);
            // One local start retry is safe after the payment itself is durable.
            try { await session.StartNextCashSaleAsync(); }
            catch (Exception retryFailure)
            {
                OblaRo.Core.PaidSaleDiagnostics.Report(
                    "Kiosk.NextSaleLocalRecovery", paidSaleId, invoice, "Review", retryFailure);
                throw;
            }
        }
    }

    private IReadOnlyList<DetailLine> lines => session?.Current.Lines ?? [];

    /// <summary>
    /// Fonts scale with factor but never go below 10.
    /// </summary>
    private Label L(string value, double font = 14, string? color = null, bool bold = false) =>
        PosTheme.Text(value, Math.Max(10, font * factor), color ?? appearance.Text, bold);

    private Grid G(double[] columns, double[] rows, double gap = 7)
    {
        // A gap of 0 stays 0. Any other gap is scaled and kept at 6 or more, so for example a gap
        // of 7 with factor 0.5 gives 6, not 3.5.
        var spacing = gap == 0 ? 0 : Math.Max(6, gap * factor);
        return new Grid
        {
            ColumnSpacing = spacing,
            RowSpacing = spacing,
            ColumnDefinitions = new ColumnDefinitionCollection(
                columns.Select(x => new ColumnDefinition(new GridLength(x, GridUnitType.Star))).ToArray()),
            RowDefinitions = new RowDefinitionCollection(
                rows.Select(x => new RowDefinition(new GridLength(x, GridUnitType.Star))).ToArray())
        };
    }

    private GlossyButton B(string caption, string tone = "slate", string? icon = null, double size = 14,
        Action? action = null, bool horizontal = false)
    {
        // Each click records activity before running the action. A button without an action is
        // disabled and dimmed instead.
        var button = new PosButton(caption, tone, icon, Math.Max(10, size * factor),
            action is null ? null : () => { RecordActivity(); action(); },
            horizontal, appearance, softButtons, centerLight, true);
        button.Margin = new Thickness(Math.Max(1, factor));
        if (action is null)
        {
            button.IsEnabled = false;
            button.Opacity = 0.48;
        }
        return button;
    }

    private Border Surface(View view, double padding = 0)
    {
        // Input fields are wrapped without padding, stroke, background or rounding, so they keep
        // their own look.
        var input = PosTheme.IsInputField(view);
        return new Border
        {
            Content = view,
            Padding = input ? 0 : padding * factor,
            Stroke = PosTheme.C(appearance.Border),
            StrokeThickness = input ? 0 : 1,
            Background = input ? Brush.Transparent : PosTheme.Gradient(appearance.PanelTop, appearance.PanelBottom),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = input ? 0d : 9d }
        };
    }
}
