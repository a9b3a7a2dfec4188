using System.Text.Json;
using System.Runtime.InteropServices;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
using OblaRo.Wpf;
using Microsoft.Maui.Graphics;
#if WINDOWS
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
#endif

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    HybridWebView? kioskWeb;
    Grid? kioskPane;
    Image? kioskCover;
    CancellationTokenSource? kioskLifetime;
    bool kioskHasCatalog;
    PosMenu? kioskSelectedMenu;
    bool kioskBusy, kioskReady, kioskCashPending;
    (Guid Sale, string EwicCommand, string CashCommand)? kioskPaidOrder;
    const string KioskImageHost = "galaxy-kiosk-images.invalid";
    string kioskImageFolder = "";
    Task<IReadOnlyList<KioskStartupCatalog.Item>>? kioskPreparation;
    bool Kiosk => posInstallation?.Kiosk ?? false;
    IDispatcherTimer? activityTimer;
    Label clockLabel = null!;
    bool inactivityLogout;
    PosAlaCartePlacement alaCartePlacement;
    int? alaCarteDisplayRoot;
    CartQuickActionTarget? cartQuickActionTarget;
    Grid? cartQuickActionBar;
    Grid? cartDismissView;
#if WINDOWS
    UIElement? cartDismissRoot;
#endif
    ContentView? cartBeforeSpace;
    ContentView? cartAfterSpace;
    Label? cartEmptyMessage;
    ScrollView? queuedCartViewport;
    IReadOnlyList<DetailLine>? cartOrderSource;
    TenderPaymentDialog? checkoutPanel;
    Task? checkoutPanelShowing;
    CheckoutProgressDialog? checkoutProgress;
    Task? checkoutProgressShowing;
    readonly FirebirdSaleGateway commercialGateway;
    readonly string installationDirectory;
    CommercialNumberStore? commercialNumbers;
    CommercialRegister? commercialRegister;
    CommercialReceipt? commercialReceipt;
    Guid? commercialReceiptSale;
    CommercialSalePosting? commercialPosting;
    string? commercialPostingError;
    bool commercialSaleQueued;
    Label? invoiceLabel;
    bool showingCompletedSale;
    readonly CashierIdentity cashier;
    readonly int stationNumber;
    readonly string storagePath;
    readonly Action returnToLogin;
    readonly IPosCatalog catalog;
    PosInstallation? posInstallation;
    int categoryPage;
    int menuParent;
    IReadOnlyList<PosMenu>? menuItems;
    bool loading;
    CartSession? session;
    SqliteSaleStore? store;
    double lastWidth;
    double lastHeight;
    Grid? preparedMainRoot;
    ContentView? categoryPanel;
    Grid? checkoutNotice;
    Label? checkoutMessage;
    GlossyButton? checkoutAction;
    ProductListPanel? productListPanel;
    Grid? normalRight;
    View? ordinarySaleHeader;
    View? ordinaryToolsHeader;
    bool productListOpen;
    bool loadingProductList;
    bool cashPanelPresented;
    bool modifierPanelPresented;
    int mainHeadPage;
    int? productSection;
    int? productMenuId;
    Label? hint;
    Label? subtotalLabel;
    Label? taxLabel;
    Label? balanceLabel;
    Label? balanceTitleLabel;
    Label? discountLabel;
    Label? ebtLabel;
    Label? wicLabel;
    Label? depositLabel;
    Entry? codeEntry;
    VerticalStackLayout? cartTable;
    ScrollView? cartScroll;
    PosSaleShortcutLayout saleShortcutLayout;
    int? selectedLine;
    long cartScrollRequest;
    int pendingWrites;
    bool editing;
    bool started;
    bool active;
    bool layoutPreview;
    bool refundNext;
    Label? saleModeLabel;
    Label? customerLabel;
    decimal pendingQuantity;
    int verifiedAge;
    DateOnly ageVerifiedOn;
    AgeVerificationPage? liveAgeDialog;
#if WINDOWS
    UIElement? keyboardRoot;
#endif
    bool statusIsError;
    CustomerDisplayClient? customerDisplay;
    CustomerDisplayOwner customerDisplayOwner;
    string? customerDisplayStartupError;
    CommercialDetailDispatcher? detailDispatcher;
    CommercialReceiptDispatcher? receiptDispatcher;
    bool commercialDetailsDeferred;
    PosSerialWeightMailbox? weightMailbox;
    int pendingSerialDispatches;
    int serialDispatchOverflow;
    int pendingWeightRefresh;
    bool scaleInputEnabled;
    int scaleInputGeneration;
    Label? weightLabel;
    Label? deviceLabel;
    bool deviceConfigurationError;
    WeightEntryPage? liveWeightDialog;
    IDispatcherTimer? weightTimer;
    bool processingSerialCodes;
    int deviceGeneration;
    Action<PosSerialInput, PosSerialEvent>? serialProbeObserver;
    SerialPosDevices? serialDevices;
    SaleSnapshot? dualQuoteSource;
    DualPriceQuote? dualQuote;
    (Guid, long, EwicBalanceView)? ewicEstimate;
    Button? cartModifierEditButton;
    CancellationTokenSource? cartTrackRead;
    Guid cartTrackSale;
    CancellationTokenSource? paidOutputStop;
    bool paidOutputRestart;
    bool pinpadRequestActive;
    bool pinpadResponseAwaitingSave;
    (Guid, JalreraPaymentResponse)? unsavedJalreraVoidResponse;
    PaymentEntryDialog? preparedCash;
    PaymentEntryDialog? preparedManualTender;
    (PosAppearance, bool, bool, bool, bool)? preparedPaymentStyle;
    PosProductListSource productListSource;
    PreparedProductRecords preparedProductRecords;
    CancellationTokenSource? productMetadataLifetime;
    CancellationTokenSource? productMetadataRequest;
    long productMetadataRevision;
    bool preparingSaleEntry;
    bool saleEntryPrepared;
    string? unavailableInitialProductKey;
    CancellationTokenSource? productPrefetchRequest;
    long productPrefetchGeneration;
    bool productPrefetchRunning;
    bool productPrefetchQueued;
    bool productPrefetchDisabled;
    HybridWebView? saleWeb;
    Grid? saleWebScene;
    View? saleFallback;
    SalePreparationView? salePreparing;
    SaleNavigationCover? saleNavigationCover;
    SalePreparationStage salePreparationStage;
    CancellationTokenSource? saleWebLifetime;
    bool salePhotoMappingReady;
    string? salePhotoRoot;
    bool saleWebReady;
    bool saleWebPainted;
    bool saleStateQueued;
    bool saleCommandBusy;
    long salePresentationStarted;
    long saleAcknowledged;
    long cartAdditionSequence;
    Guid? cartAdditionSale;
    IReadOnlyList<DetailLine>? saleSentLines;
    bool saleSentDual;
#if WINDOWS
    CoreWebView2? saleBrowser;
    Microsoft.UI.Xaml.Window? saleWindow;
#endif
    bool practiceRegisterReady;
    int restaurantGuest;
    int restaurantDepartment;
    int restaurantSection;
    int restaurantPage;
    bool restaurantInitialized;
    Guid restaurantCreatedCheckId;
    long restaurantSplitReturnSequence;
    long restaurantNameInputSequence;
    long restaurantFloorRequest;
    int restaurantCatalogGeneration;
    int restaurantProductSpan;
    int? restaurantProductEnd;
    int? restaurantProductFailedPage;
    long restaurantCheckItemSequence;
    int restaurantGratuityTaxMask;
    int restaurantHistoryGeneration;
    int restaurantHistoryPaid;
    int restaurantHistoryCancelled;
    bool restaurantHistoryLoaded;
    Guid restaurantPaymentSale;
    long restaurantPaymentRevision;
    bool salePresentationPreview;
    bool? previewSaleShortcuts;
    bool previewRenderAtReady;
    bool previewRenderedAtReady;
    bool previewReadyRenderBeforePaint;
    bool previewReadyRenderRetainedWeb;
    double previewReadyRenderDurationMs;
    bool codeFocusQueued;
    bool scanPointerDown;
    int codeFocusGeneration;
#if WINDOWS
    Microsoft.UI.Xaml.Window? scanFocusWindow;
#endif
    Entry? scanFocusEntry;
    bool checkingDeviceEdit;
    int deviceEditGeneration;
    DateTimeOffset nextDeviceEditCheck;
    StationDeviceSnapshot? pendingDeviceSnapshot;
    StationDeviceEdit? pendingDeviceEdit;
    StationDeviceSnapshot? appliedDeviceSnapshot;
    PosStationStatusPanel? stationStatusPanel;
    StartupHealthPanel? deviceHealthPanel;
    DateTimeOffset nextFingerprintHealth;
    bool readingFingerprintHealth;
    DateTimeOffset nextStationHealth;
    DateTimeOffset nextPrinterHealth;
    bool readingStationHealth;
    bool readingPrinterHealth;
    StationHealth printerQueueHealth;
    PosButton? syncNoticeButton;

    Task<IReadOnlyDictionary<string, decimal>> KioskExtraUnitPrices(
        PosModifierCatalog modifiers, CancellationToken ct)
    {
        if (catalog is not IPosKioskModifierPrices prices)
            return Task.FromResult<IReadOnlyDictionary<string, decimal>>(
                new Dictionary<string, decimal>());
        return prices.LoadKioskExtraUnitPricesAsync(modifiers, ct);
    }

    static IReadOnlyDictionary<string, int>? ReadKioskModifierQuantities(JsonElement args)
    {
        if (!args.TryGetProperty("modifierQuantities", out var quantities))
            return null;
        if (quantities.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("Choose whole modifier quantities.");
        Dictionary<string, int> counts = new(StringComparer.Ordinal);
        foreach (JsonProperty property in quantities.EnumerateObject())
        {
            if (counts.Count >= 256 || property.Name.Length is < 1 or > 256 ||
                property.Value.ValueKind != JsonValueKind.Number ||
                !property.Value.TryGetInt32(out int count) || count is < 1 or > 99 ||
                !counts.TryAdd(property.Name, count))
                throw new ArgumentException("Choose whole modifier quantities from 1 to 99.");
        }
        return counts;
    }

    static void RequireKioskExtraPrices(IReadOnlyDictionary<string, int>? counts,
        IReadOnlyDictionary<string, decimal>? prices)
    {
        if (counts != null && counts.Any(count => count.Value > 1 &&
            (prices == null || !prices.ContainsKey(count.Key))))
            throw new InvalidOperationException(
                "An extra price is unavailable. Reopen this item or ask a team member.");
    }

    string KioskOrientationKey => "kiosk-orientation-" + stationNumber;

    void RenderKiosk()
    {
        AppAppearance.SetStationKiosk(true);
        BackgroundColor = Color.FromArgb("#071824");
        if (kioskWeb == null)
        {
            kioskLifetime = new();
            PrepareKioskImageFolder();
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER",
                Path.Combine(FileSystem.AppDataDirectory, "KioskWebView"));
            kioskWeb = new()
            {
                HybridRoot = "kiosk",
                DefaultFile = "index.html",
                BackgroundColor = Color.FromArgb("#071824"),
                Opacity = 0,
                ZIndex = 0
            };
            kioskWeb.HandlerChanged += (_, _) =>
            {
                #if WINDOWS
                if (kioskWeb.Handler?.PlatformView is
                    Microsoft.Maui.Platform.HybridWebViewPlatformView view)
                    view.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                #endif
            };
            kioskWeb.RawMessageReceived += OnKioskMessage;
            kioskWeb.WebViewInitialized += (_, e) =>
            {
                #if WINDOWS
                e.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                e.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
                e.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                e.CoreWebView2.Settings.IsStatusBarEnabled = false;
                e.CoreWebView2.Settings.AreDevToolsEnabled = false;
                e.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                e.CoreWebView2.Settings.IsZoomControlEnabled = false;
                e.CoreWebView2.Settings.IsPinchZoomEnabled = false;
                e.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = false;
                e.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
                e.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                #endif
            };
            kioskCover = new()
            {
                Source = "kiosk_screensaver_cover.png",
                Aspect = Aspect.AspectFill,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                ZIndex = 10
            };
            kioskPane = new() { BackgroundColor = Color.FromArgb("#071824") };
            kioskPane.Add(kioskWeb);
            kioskPane.Add(kioskCover);
            root = kioskPane;
            SetScene(root);
            ObserveKioskNetwork(kioskLifetime.Token);
        }
        SendKioskState();
    }

    void StopKiosk()
    {
        kioskLifetime?.Cancel();
        kioskLifetime?.Dispose();
        kioskLifetime = null;
        ReleaseKioskPreparation();
        if (kioskWeb != null) kioskWeb.RawMessageReceived -= OnKioskMessage;
        kioskWeb = null;
        kioskPane = null;
        kioskCover = null;
        kioskReady = false;
        kioskCommands.Clear();
        kioskVisibleCodes.Clear();
        kioskLastState = "";
        kioskCatalogPager.Clear();
        kioskCategories = [];
        kioskHasCatalog = false;
    }

    void SendKiosk(object message) =>
        kioskWeb?.SendRawMessage(JsonSerializer.Serialize(message, KioskJson));

    void SendKioskState()
    {
        if (!Kiosk || !kioskReady || session == null || posInstallation == null)
            return;
        string state = JsonSerializer.Serialize(new
        {
            type = "state",
            sale = KioskPresentation.Sale(session.Current,
                posInstallation.ReceiptFormat),
            tip = (long)(SaleTips.Base(session.Current) * 100m),
            ewicDue = (long)(DualPricing.Due(session.Current, TenderKind.Ewic) * 100m),
            cashDue = (long)(DualPricing.Due(session.Current, TenderKind.Cash) * 100m),
            askOrderName = posInstallation.KioskAskOrderName,
            orderName = session.Current.Header.KioskOrderName ?? "",
            categories = KioskCategories(),
            hasCatalog = kioskHasCatalog,
            layout = !Preferences.Default.Get("design-flat-colors", false),
            orientation = Preferences.Default.Get(KioskOrientationKey, "auto"),
            cashPending = kioskCashPending,
            notice = kioskNotice
        }, KioskJson);
        if (state == kioskLastState) return;
        kioskLastState = state;
        kioskWeb?.SendRawMessage(state);
    }

#if REPEATED_COPY // another version of the kiosk web handler; OnKioskMessage (Pos01Page.KioskMessages.cs) is built
    async void KioskMessage(object? sender, HybridWebViewRawMessageReceivedEventArgs e)
    {
        string id = "";
        var response = new Dictionary<string, object?>();
        try
        {
            using var document = JsonDocument.Parse(e.Message ?? "");
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("The request is invalid.");
            var request = document.RootElement;
            id = request.TryGetProperty("id", out var value) &&
                (value.ValueKind == JsonValueKind.String ||
                value.ValueKind == JsonValueKind.Number) ? value.ToString() : "";
            string command = request.TryGetProperty("command", out value) &&
                value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
            if (!kioskCommands.Add(id))
            {
                response["ok"] = true;
                response["duplicate"] = true;
                await kioskWeb!.EvaluateJavaScriptAsync(
                    "window.galaxyKioskResult(" +
                    JsonSerializer.Serialize(response, KioskJson) + ")");
                SendKioskState();
                return;
            }
            // Workflow buttons stay delayed during a receipt tick.
            while (pendingWrites > 0 && !kioskCashPending &&
                command != "layout" && command != "orientation" && command != "cancel" &&
                command != "newOrder")
            {
                await Task.Delay(100);
            }
            OblaRo.Core.IKioskCatalog kioskCatalog = catalog as OblaRo.Core.IKioskCatalog
                ?? throw new InvalidOperationException("The kiosk catalog is unavailable.");
            // After confirmation, card stays locked while cash settles.
            if (kioskCashPending && command != "layout" && command != "orientation" &&
                command != "cancel" && command != "newOrder")
                throw new InvalidOperationException("A cash-change receipt is still printing.");
            if (!kioskReady && command != "layout" && command != "orientation" &&
                command != "cancel" && command != "newOrder")
                throw new InvalidOperationException("The kiosk is still opening.");
            AppCancellationSource requestCancel = new();
            switch (command)
            {
                case "categories":
                    await LoadKioskCategories(CancellationToken.None);
                    response["categories"] = KioskCategories();
                    response["hasCatalog"] = kioskHasCatalog;
                    break;
                case "products":
                    if (!TryParseInt(request, "page", out var page) ||
                        page < OblaRo.Core.KioskCatalogTaxonomy.FirstCategory)
                        throw new ArgumentException("Choose a valid category.");
                    OblaRo.Core.KioskCatalogPage? preserved = page == 0
                        ? null
                        : kioskCatalogPager.Take(request.GetProperty("cursor").GetInt32(),
                            page, posInstallation);
                    OblaRo.Core.KioskCatalogPage loaded =
                        preserved ?? await kioskCatalog.LoadKioskProductsAsync(page,
                            posInstallation, requestCancel.Token);
                    if (page == 0 && loaded.Categories.Length == 0)
                        throw new InvalidOperationException(
                            "No touch menu categories are available at this station.");
                    kioskHasCatalog = catalog.HasKioskProducts;
                    kioskCategories = loaded.Categories.Select(category => new KioskCategory(
                        category.Id, category.Name, "")).ToArray();
                    foreach (OblaRo.Core.KioskProductPage group in loaded.Groups)
                        kioskVisibleCodes.UnionWith(group.Products.Select(product => product.Code));
                    OblaRo.Core.KioskCatalogPageCursor cursor = preserved == null
                        ? kioskCatalogPager.Remember(loaded, posInstallation)
                        : OblaRo.Core.KioskCatalogPageCursor.None;
                    response["cursor"] = cursor.Value;
                    response["nextPage"] = cursor.NextPage;
                    response["categories"] = loaded.Categories.Select(category => new KioskCategory(
                        category.Id, category.Name, "")).ToArray();
                    response["categoryColors"] = loaded.Categories.Select(category => new
                    {
                        id = category.Id,
                        color = category.Color,
                        fontColor = category.FontColor
                    }).ToArray();
                    response["page"] = page;
                    response["pages"] = loaded.Pages;
                    response["products"] = loaded.Groups.Select(group => new
                    {
                        categoryId = group.CategoryId,
                        page = group.Page,
                        pages = group.Pages,
                        images = group.Products.Select(product => new
                        {
                            code = product.Code,
                            image = product.Image,
                            color = product.Color,
                            fontColor = product.FontColor,
                            cost = product.Cost
                        })
                    }).ToArray();
                    break;
                case "orientation":
                    if (request.GetProperty("side").GetString() == "character")
                        break;
                    Preferences.Default.Set(KioskOrientationKey,
                        request.GetProperty("side").GetString() == "double" ? "double" : "single");
                    response["orientation"] = Preferences.Default.Get(KioskOrientationKey, "single");
                    break;
                case "product":
                    {
                        string code = request.GetProperty("code").GetString() ?? "";
                        if (!kioskVisibleCodes.Contains(code))
                            throw new ArgumentException("Choose an item from the current menu.");
                        OblaRo.Core.PosProduct? product = await catalog.FindAsync(code,
                            posInstallation, requestCancel.Token);
                        if (product == null || !KioskProductAllowed(product))
                            throw new InvalidOperationException(
                                "This item is unavailable at the kiosk.");
                        bool needsModifiers = await OblaRo.Core.PosModifiers
                            .NeedsChoiceAsync(catalog, product, posInstallation.IncrementPercent,
                                requestCancel.Token);
                        response["product"] = new
                        {
                            code = product.Barcode,
                            name = product.Name,
                            price = product.Presentation(0).Price,
                            cost = product.Cost,
                            category = product.Category,
                            punchCredits = product.PunchCredits,
                            modifiers = needsModifiers
                        };
                        break;
                    }
                case "createOrder":
                {
                    string code2 = ReadKioskItemCode(request);
                    OblaRo.Core.PosProduct? item = await catalog.FindAsync(code2,
                        posInstallation, requestCancel.Token);
                    if (item == null || !KioskProductAllowed(item))
                        throw new InvalidOperationException("This item is unavailable at the kiosk.");
                    using var parameters = JsonDocument.Parse(
                        request.GetProperty("parameters").GetString() ?? "");
                    var root = parameters.RootElement;
                    decimal quantity = ReadKioskQuantity(root);
                    var counts = ReadKioskModifierQuantities(root);
                    if (counts == null && root.TryGetProperty("modifiers", out var legacy))
                        counts = ReadKioskModifierSelections(legacy);
                    OblaRo.Core.PosModifierCatalog? modifierCatalog = null;
                    IReadOnlyDictionary<string, decimal>? modifierPrices = null;
                    if (counts != null && counts.Values.Any(value => value > 1))
                    {
                        modifierCatalog = await catalog.LoadModifiersAsync(
                            posInstallation.IncrementPercent, requestCancel.Token);
                        modifierPrices = await KioskExtraUnitPrices(modifierCatalog,
                            requestCancel.Token);
                        RequireKioskExtraPrices(counts, modifierPrices);
                    }
                    // The kiosk sells at the item's first presentation (no station price level).
                    var kioskPresentation = item.Presentation(0);
                    OblaRo.Core.DetailLine line = item.Line(quantity, kioskPresentation.Price, kioskPresentation);
                    if (modifierCatalog == null)
                        modifierCatalog = await catalog.LoadModifiersAsync(
                            posInstallation.IncrementPercent, requestCancel.Token);
                    if (modifierCatalog != null &&
                        OblaRo.Core.PosModifiers.RequiresProduct(modifierCatalog,
                            item.Barcode))
                    {
                        if (counts == null)
                            throw new ArgumentException("Choose the required options.");
                        List<OblaRo.Core.PosModifier> chosen = [];
                        foreach (var count in counts)
                        {
                            var modifier = OblaRo.Core.PosModifiers.Find(modifierCatalog,
                                item.Barcode, count.Key) ?? throw new ArgumentException(
                                    "A selected option is no longer available.");
                            for (int printCount = 0; printCount < count.Value; printCount++)
                                chosen.Add(modifier);
                        }
                        OblaRo.Core.PosModifiers.Validate(modifierCatalog, item.Barcode,
                            chosen, modifierPrices,
                            request.GetProperty("oneOfEach").GetBoolean());
                    }
                    OblaRo.Core.DetailLine extraLine = item.Line(quantity, kioskPresentation.Price, kioskPresentation);
                    extraLine = OblaRo.Core.DetailLines.ApplyLadder(extraLine,
                        surcharge: false);
                    OblaRo.Core.PosModifierResult modifierResult = modifierCatalog == null
                        ? new()
                        : OblaRo.Core.PosModifiers.Apply(modifierCatalog, line,
                            counts, modifierPrices, extraLine);
                    modifierResult = OblaRo.Core.DetailLines.ApplyAlaCarteSet(
                        posInstallation, modifierCatalog, modifierResult);
                    DualPriceQuote? quote = null;
                    IReadOnlyList<DetailLine>? dualLines = null;
                    if (DualPricing.IsActive(posInstallation))
                    {
                        quote = await DualPricing.QuoteLinesAsync(catalog, posInstallation,
                            modifierResult.Lines, requestCancel.Token);
                        dualLines = quote.Lines;
                    }
                    var questions = KioskOrderTaxQuestions.Active(posInstallation)
                        ? KioskOrderTaxQuestions.Load(UsStateTaxes.OrderQuestionsPath(
                            installationDirectory)) : [];
                    for (int question = 0; question < questions.Length && kioskHasCatalog; question++)
                        response["orderQuestion" + question] = questions[question].Selection ==
                            KioskOrderTaxSelection.Standard ?
                            OblaRo.Core.KioskPresentation.OrderQuestion(posInstallation) :
                            KioskOrderTaxQuestions.Text(questions[question]);
                    ItemOrderDeposits.RequireOnlyForIssuer(modifierResult.Lines);
                    session.CreateSale([], mappedItems: [new() { Lines = modifierResult.Lines,
                        Notice = quote == null || quote.Verified ? null :
                        "A preview fallback price needs station recovery.",
                        Quote = quote is { Verified: true } ? quote.AdditionalDue : null }]);
                    response["sale"] = KioskPresentation.Sale(session.Current,
                        posInstallation.ReceiptFormat);
                    response["mapped"] = true;
                    response["questions"] = kioskHasCatalog &&
                        KioskOrderTaxQuestions.Active(posInstallation) ? questions.Select(question =>
                            question.Selection == KioskOrderTaxSelection.Standard
                                ? OblaRo.Core.KioskPresentation.OrderQuestion(posInstallation)
                                : KioskOrderTaxQuestions.Text(question)).ToArray() : [];
                    SaleSnapshot afterCreate = session.Current;
                    await RunPaymentReports(OblaRo.Core.KioskReports.ForCreatedSale(
                        posInstallation, afterCreate.Header.SaleId,
                        afterCreate.Header.Revision, quote?.Verified == false), false,
                        requestCancel.Token, orderAmount: quote?.AdditionalDue,
                        dualLines: dualLines);
                    break;
                }
                case "beginEditLine":
                {
                    OblaRo.Core.SaleSnapshot current = session.Current;
                    if (kioskCashPending || editing || loading || IsModalOpen || pendingWrites != 0 ||
                        current.Header.Status != "Open" ||
                        current.Header.Tenders?.Active.Count > 0 ||
                        current.Header.Cash is { Received: > 0 } ||
                        OblaRo.Core.JalreraPayments.Pending(current) != null ||
                        OblaRo.Core.EwicPayments.Pending(current) != null ||
                        current.Header.Order != null || current.Header.LegacyOrder != null)
                        throw new InvalidOperationException("Finish or cancel the current payment before changing options.");
                    if (!request.TryGetProperty("saleId", out var saleElement) ||
                        !Guid.TryParse(saleElement.GetString(), out var requestSale) ||
                        requestSale != current.Header.SaleId ||
                        request.GetProperty("revision").GetInt64() != current.Header.Revision)
                        throw new OblaRo.Core.SaleConflictException(
                            "Your order was updated. Review it before changing options.");
                    OblaRo.Core.DetailLine line = request.GetProperty("id").GetGuid() is var lineId &&
                        current.Lines.SingleOrDefault(value => value.LineId == lineId && value.Borrador == 0 &&
                        value.ModifierParentId == Guid.Empty) is { } found ? found :
                        throw new InvalidOperationException("This item is no longer in the order.");
                    OblaRo.Core.PosProduct? parent = await catalog.FindAsync(line.Barcode,
                        posInstallation, requestCancel.Token);
                    if (parent == null || !KioskProductAllowed(parent))
                        throw new InvalidOperationException("This item is unavailable at the kiosk.");
                    OblaRo.Core.PosModifierCatalog modifierCatalog = await catalog.LoadModifiersAsync(
                        posInstallation.IncrementPercent, requestCancel.Token);
                    var options = OblaRo.Core.PosModifiers.EditOptions(modifierCatalog, current,
                        line, line.Tax1 > 0 && line.Tax2 <= 0 && line.Tax3 <= 0);
                    IReadOnlyDictionary<string, decimal>? options2 = null;
                    if (OblaRo.Core.DetailLines.AlaCarteSet(line))
                    {
                        options2 = await KioskExtraUnitPrices(modifierCatalog,
                            requestCancel.Token);
                        options = modifierCatalog.Eligible(parent.Barcode, Guid.Empty,
                            0, OblaRo.Core.PosModifiers.ItemGroup).Select(modifier =>
                                new OblaRo.Core.PosModifierOption(modifier with
                                {
                                    Price = modifierCatalog.Exists(parent.Barcode, Guid.Empty,
                                        modifier.Id, OblaRo.Core.PosModifiers.MixModifier)
                                        ? 0 : options2?.GetValueOrDefault(modifier.Code,
                                            modifier.Price) ?? modifier.Price
                                })).ToArray();
                    }
                    PosModifierSelection selection = new(
                        [.. OblaRo.Core.PosModifiers.PickedMap(modifierCatalog, current, line).Values],
                        [.. OblaRo.Core.PosModifiers.PickedQuantityMap(modifierCatalog, current, line)
                            .Values.SelectMany(value => value).Select(modifier =>
                                new OblaRo.Core.PosModifierOption(modifier))]);
                    if (!KioskOrderTaxQuestions.Active(posInstallation))
                    {
                        // Normal kiosks keep the existing option list path.
                    }
                    else
                    {
                        // Provincial plugins must be rechecked for edited items.
                        var plugins = Plugins.ActiveSalesTax(posInstallation);
                        if (plugins == null || OblaRo.Core.DualPricing.IsActive(posInstallation))
                        {
                            response["changeable"] = false;
                            response["message"] = "This item cannot be changed at the kiosk.";
                            break;
                        }
                        if (plugins.Any(plugin => Array.IndexOf(plugin.TaxNumbers,
                                OblaRo.Core.PosTaxes.FiscalNumber) >= 0) &&
                            !await OblaRo.Core.ProvincialTaxQuotes.AllowsAsync(
                                posInstallation, options.Concat(options2?.Values ?? [])))
                        {
                            response["changeable"] = false;
                            response["message"] = "This item cannot be changed at the kiosk.";
                            break;
                        }
                    }
                    string? message = OblaRo.Core.PosModifiers.EditMessage(
                        line, selection, options2);
                    response["changeable"] = message == null;
                    response["message"] = message;
                    if (message != null) break;
                    response["productCode"] = parent.Barcode;
                    response["modifiers"] = options.Select(KioskModifier).ToArray();
                    response["legacyModifiers"] = OblaRo.Core.PosModifiers.LegacyAssignments(
                        modifierCatalog, current, line).Select(label => new
                        {
                            label = label.Label,
                            groupId = label.GroupId,
                            choice = label.Choice
                        }).ToArray();
                    response["ewicChargeLegacy"] = PosTaxes.EwicCharges(line, posInstallation);
                    response["oneOfEach"] = options.Any(option => option.MenuOptionGroup);
                    break;
                }
                case "commitEditLine":
                {
                    OblaRo.Core.SaleSnapshot current = session.Current;
                    if (kioskCashPending || editing || loading || IsModalOpen || pendingWrites != 0 ||
                        current.Header.Status != "Open" ||
                        current.Header.Tenders?.Active.Count > 0 ||
                        current.Header.Cash is { Received: > 0 } ||
                        OblaRo.Core.JalreraPayments.Pending(current) != null ||
                        OblaRo.Core.EwicPayments.Pending(current) != null ||
                        current.Header.Order != null || current.Header.LegacyOrder != null)
                        throw new InvalidOperationException("Finish or cancel the current payment before changing options.");
                    if (!request.TryGetProperty("saleId", out var saleElement) ||
                        !Guid.TryParse(saleElement.GetString(), out var requestSale) ||
                        requestSale != current.Header.SaleId ||
                        request.GetProperty("revision").GetInt64() != current.Header.Revision)
                        throw new OblaRo.Core.SaleConflictException(
                            "Your order was updated. Review it before changing options.");
                    OblaRo.Core.DetailLine line = current.Lines.SingleOrDefault(value =>
                        value.LineId == request.GetProperty("id").GetGuid() && value.Borrador == 0 &&
                        value.ModifierParentId == Guid.Empty) ??
                        throw new InvalidOperationException("This item is no longer in the order.");
                    if (line.Barcode != request.GetProperty("productCode").GetString())
                        throw new OblaRo.Core.SaleConflictException(
                            "This item changed. Review it before changing options.");
                    OblaRo.Core.PosProduct? parent = await catalog.FindAsync(line.Barcode,
                        posInstallation, requestCancel.Token);
                    if (parent == null || !KioskProductAllowed(parent))
                        throw new InvalidOperationException("This item is unavailable at the kiosk.");
                    using var parameters = JsonDocument.Parse(
                        request.GetProperty("parameters").GetString() ?? "");
                    var root = parameters.RootElement;
                    var counts = ReadKioskModifierQuantities(root);
                    if (counts == null && root.TryGetProperty("modifiers", out var legacy))
                        counts = ReadKioskModifierSelections(legacy);
                    OblaRo.Core.PosModifierCatalog modifierCatalog = await catalog.LoadModifiersAsync(
                        posInstallation.IncrementPercent, requestCancel.Token);
                    IReadOnlyDictionary<string, decimal>? modifierPrices = null;
                    IReadOnlyDictionary<string, decimal>? ewicPrices = null;
                    if (counts != null && counts.Values.Any(value => value > 1))
                    {
                        modifierPrices = await KioskExtraUnitPrices(modifierCatalog,
                            requestCancel.Token);
                        RequireKioskExtraPrices(counts, modifierPrices);
                    }
                    if (OblaRo.Core.PosModifiers.Uses(current, line) && counts != null)
                    {
                        var ewicOptions = OblaRo.Core.PosModifiers
                            .EditOptions(modifierCatalog, current, line,
                                KioskItemTaxCount(line) == 1,
                                parameters.RootElement.TryGetProperty("oneOfEach", out var mode) &&
                                mode.GetBoolean()).ToDictionary(x => x.Modifier.Code, x => x.Price);
                        foreach (var option in OblaRo.Core.PosModifiers.Selected(
                                modifierCatalog, line))
                            ewicOptions[option.Modifier.Code] = option.Price;
                        ewicPrices = await OblaRo.Core.EwicModifiers
                            .KioskEwicUnitPricesAsync(catalog, posInstallation, ewicOptions,
                                requestCancel.Token);
                        RequireKioskExtraPrices(counts, ewicPrices);
                    }
                    DualPriceQuote? quote = null;
                    if (DualPricing.IsActive(posInstallation))
                    {
                        if (current.Lines.Skip(current.Cursor + 1).Any(value =>
                            value.Borrador == 0 && OblaRo.Core.EwicPayments.ItemDue(line, value) != null))
                            throw new InvalidOperationException("Finish or cancel the current payment before changing options.");
                        var quoted = current.Lines.Select(value => value.LineId == line.LineId
                            ? value with { DualPrice = null } : value).ToArray();
                        quote = await DualPricing.QuoteLinesAsync(catalog, posInstallation,
                            quoted, requestCancel.Token);
                    }
                    session.ReplaceModifiers(line.LineId, request.GetProperty("saleId").GetGuid(),
                        request.GetProperty("revision").GetInt64(), counts,
                        root.TryGetProperty("oneOfEach", out var oneOfEach) && oneOfEach.GetBoolean(),
                        modifierPrices, quote, ewicPrices);
                    response["sale"] = KioskPresentation.Sale(session.Current,
                        posInstallation.ReceiptFormat);
                    break;
                }
                case "removeLine":
                    session.RemoveLine(request.GetProperty("saleId").GetGuid(),
                        request.GetProperty("revision").GetInt64(),
                        request.GetProperty("id").GetGuid());
                    response["sale"] = KioskPresentation.Sale(session.Current,
                        posInstallation.ReceiptFormat);
                    break;
                case "beginTip":
                {
                    OblaRo.Core.SaleSnapshot current = session.Current;
                    if (kioskCashPending || editing || loading || IsModalOpen ||
                        pendingWrites != 0 || current.Header.Status != "Open" ||
                        current.Header.Tenders?.Active.Count > 0 ||
                        current.Header.Cash is { Received: > 0 } ||
                        OblaRo.Core.JalreraPayments.Pending(current) != null ||
                        OblaRo.Core.EwicPayments.Pending(current) != null)
                        throw new InvalidOperationException("Finish or cancel the current payment before changing tip.");
                    if (!request.TryGetProperty("saleId", out var saleElement) ||
                        !Guid.TryParse(saleElement.GetString(), out var requestSale) ||
                        requestSale != current.Header.SaleId ||
                        request.GetProperty("revision").GetInt64() != current.Header.Revision)
                        throw new OblaRo.Core.SaleConflictException(
                            "Your order was updated. Review it before changing tip.");
                    if (request.GetProperty("source").GetString() == "current")
                        response["percent"] = 0;
                    else
                    {
                        var choice = OblaRo.Core.TipPrompt.Choice(posInstallation, current,
                            request.GetProperty("percent").GetInt32());
                        response["percent"] = choice.AddedPercent;
                        response["options"] = choice.Options;
                    }
                    break;
                }
                case "commitTip":
                {
                    OblaRo.Core.SaleSnapshot current = session.Current;
                    if (kioskCashPending || editing || loading || IsModalOpen ||
                        pendingWrites != 0 || current.Header.Status != "Open" ||
                        current.Header.Tenders?.Active.Count > 0 ||
                        current.Header.Cash is { Received: > 0 } ||
                        OblaRo.Core.JalreraPayments.Pending(current) != null ||
                        OblaRo.Core.EwicPayments.Pending(current) != null)
                        throw new InvalidOperationException("Finish or cancel the current payment before changing tip.");
                    if (!request.TryGetProperty("saleId", out var saleElement) ||
                        !Guid.TryParse(saleElement.GetString(), out var requestSale) ||
                        requestSale != current.Header.SaleId ||
                        request.GetProperty("revision").GetInt64() != current.Header.Revision)
                        throw new OblaRo.Core.SaleConflictException(
                            "Your order was updated. Review it before changing tip.");
                    int percent = request.GetProperty("percent").GetInt32();
                    DualPriceQuote? quote = null;
                    if (DualPricing.IsActive(posInstallation) &&
                        (DualPricing.Due(current, TenderKind.Ewic) > 0 ||
                        DualPricing.Due(current, TenderKind.Cash) > 0))
                    {
                        var quoted = current.Lines.Select(value => value with
                        {
                            DualPrice = null
                        }).ToArray();
                        quote = await DualPricing.QuoteLinesAsync(catalog, posInstallation, quoted,
                            requestCancel.Token);
                    }
                    session.SetTip(request.GetProperty("saleId").GetGuid(),
                        request.GetProperty("revision").GetInt64(), percent, quote);
                    response["sale"] = KioskPresentation.Sale(session.Current,
                        posInstallation.ReceiptFormat);
                    break;
                }
                case "modifierOptions":
                {
                    OblaRo.Core.PosProduct? product = await KioskProduct(request,
                        requestCancel.Token);
                    OblaRo.Core.PosModifierCatalog modifierCatalog = await catalog.LoadModifiersAsync(
                        posInstallation.IncrementPercent, requestCancel.Token);
                    response["modifiers"] = modifierCatalog.Eligible(product.Barcode,
                            Guid.Empty, 0).Select(KioskModifier).ToArray();
                    response["oneOfEach"] = modifierCatalog.Eligible(product.Barcode, Guid.Empty,
                        0).Any(ElloModifiers.IsOneOfEach);
                    break;
                }
                case "validateModifiers":
                {
                    OblaRo.Core.PosProduct? product = await KioskProduct(request,
                        requestCancel.Token);
                    using var parameters = JsonDocument.Parse(
                        request.GetProperty("parameters").GetString() ?? "");
                    var counts = ReadKioskModifierQuantities(parameters.RootElement) ??
                        throw new InvalidOperationException("Choose the required options.");
                    decimal quantity = ReadKioskQuantity(parameters.RootElement);
                    OblaRo.Core.PosModifierCatalog modifierCatalog = await catalog.LoadModifiersAsync(
                        posInstallation.IncrementPercent, requestCancel.Token);
                    List<OblaRo.Core.PosModifier> chosen = [];
                    foreach (var count in counts)
                    {
                        var modifier = OblaRo.Core.PosModifiers.Find(modifierCatalog,
                            product.Barcode, count.Key) ?? throw new ArgumentException(
                                "A selected option is no longer available.");
                        for (int printCount = 0; printCount < count.Value; printCount++)
                            chosen.Add(modifier);
                    }
                    bool oneOfEach = parameters.RootElement.GetProperty(
                        ElloModifiers.OneOfEachProperty).GetBoolean();
                    OblaRo.Core.PosModifiers.Validate(modifierCatalog, product.Barcode,
                        chosen, oneOfEach: oneOfEach);
                    var kioskProduct = product;
                    var kioskPresentation = product.Presentation(0);
                    var kioskLine = product.Line(quantity, kioskPresentation.Price, kioskPresentation);
                    IReadOnlyDictionary<string, decimal>? modifierPrices = null;
                    if (counts.Values.Any(value => value > 1))
                    {
                        modifierPrices = await KioskExtraUnitPrices(modifierCatalog,
                            requestCancel.Token);
                        RequireKioskExtraPrices(counts, modifierPrices);
                    }
                    await OblaRo.Core.PosModifiers.ValidateLadderChoiceAsync(catalog,
                        posInstallation.IncrementPercent, modifierCatalog,
                        kioskProduct, kioskLine, chosen, modifierPrices,
                        requestCancel.Token, oneOfEach);
                    break;
                }
                case "discount":
                    session.SetManualDiscount(request.GetProperty("saleId").GetGuid(),
                        request.GetProperty("revision").GetInt64(),
                        ReadPercent(request.GetProperty("percent")));
                    response["sale"] = KioskPresentation.Sale(session.Current,
                        posInstallation.ReceiptFormat);
                    break;
                case "summary":
                    response["lines"] = new[]
                    {
                        new { label = "Subtotal", value = Subtotal(session.Current.Lines, session.Current) },
                        new { label = "Discount", value = Discount(session.Current.Lines) },
                        new { label = "Tax", value = Tax(session.Current.Lines) },
                        new { label = "Total", value = Total(session.Current.Lines, session.Current) },
                        new { label = "Total without Discount",
                            value = Subtotal(session.Current.Lines, session.Current) +
                                Tax(session.Current.Lines) },
                        new { label = "Amount to pay",
                            value = session.Current.Header.Cash is { Received: > 0 }
                                ? OblaRo.Core.SaleMath.Displayed(
                                    DualPricing.Due(session.Current, OblaRo.Core.TenderKind.Cash))
                                : RemainingDue(session.Current) }
                    }.Select(value => new { value.label, value = Money(value.value) }).ToArray();
                    break;
                case "updateOrderName":
                    session.SetOrderName(request.GetProperty("saleId").GetGuid(),
                        request.GetProperty("revision").GetInt64(),
                        KioskPresentation.ClientOrderName(
                            request.GetProperty("name").GetString()));
                    response["sale"] = KioskPresentation.Sale(session.Current,
                        posInstallation.ReceiptFormat);
                    break;
                case "ewic":
                    await AdvancePayment(TenderKind.Ewic, requestCancel.Token);
                    response["sale"] = KioskPresentation.Sale(session.Current,
                        posInstallation.ReceiptFormat);
                    break;
                case "cash":
                    await AdvancePayment(TenderKind.Cash, requestCancel.Token);
                    response["sale"] = KioskPresentation.Sale(session.Current,
                        posInstallation.ReceiptFormat);
                    break;
                case "newOrder":
                    await StartNewCustomerOrder();
                    response["sale"] = KioskPresentation.Sale(session.Current,
                        posInstallation.ReceiptFormat);
                    break;
                case "cancel":
                    if (kioskCashPending || pendingWrites != 0 || editing || loading ||
                        session.Current.Header.Status != "Open")
                        throw new InvalidOperationException("The current order cannot be cancelled now.");
                    if (session.Current.Header.Tender is TenderKind.Ewic or TenderKind.Cash)
                    {
                        // Clear unpaid work without payment recovery.
                        session.CancelOpenDraftKeepingSale();
                        await StartNewCustomerOrder();
                    }
                    else await CancelOpenSale();
                    response["sale"] = KioskPresentation.Sale(session.Current,
                        posInstallation.ReceiptFormat);
                    break;
                default:
                    throw new ArgumentException("The kiosk request is not supported.");
            }
            response["ok"] = true;
            await kioskWeb!.EvaluateJavaScriptAsync("window.galaxyKioskResult(" +
                JsonSerializer.Serialize(response, KioskJson) + ")");
            SendKioskState();
        }
        catch (Exception error)
        {
            response["ok"] = false;
            response["error"] = HumanizeError(error,
                Current?.Loader?.AndroidNativeB4A == true);
            // Release the same guard after a failed start.
            if (ReferenceEquals(error, ReceiptPrintService.IndependentReceiptRecoveryException))
            {
                kioskCashPending = false;
                kioskNotice = (string)response["error"]!;
                SendKioskState();
            }
            await kioskWeb!.EvaluateJavaScriptAsync("window.galaxyKioskResult(" +
                JsonSerializer.Serialize(response, KioskJson) + ")");
        }
    }
#endif

    bool KioskProductAllowed(OblaRo.Core.PosProduct product) =>
        OblaRo.Core.KioskCatalogRules.Allowed(product, posInstallation);

    DetailLine KioskEditableLine(JsonElement request, JsonElement args)
    {
        OblaRo.Core.SaleSnapshot current = session.Current;
        if (kioskCashPending || editing || loading || IsModalOpen || pendingWrites != 0 ||
            current.Header.Status != "Open" || current.Header.Tenders?.Active.Count > 0 ||
            current.Header.Cash is { Received: > 0 } ||
            OblaRo.Core.JalreraPayments.Pending(current) != null ||
            OblaRo.Core.EwicPayments.Pending(current) != null ||
            current.Header.Order != null || current.Header.LegacyOrder != null)
            throw new InvalidOperationException("Finish or cancel the current payment before changing options.");
        if (!request.TryGetProperty("saleId", out var saleElement) ||
            !Guid.TryParse(saleElement.GetString(), out var requestSale) ||
            requestSale != current.Header.SaleId ||
            request.GetProperty("revision").GetInt64() != current.Header.Revision)
            throw new OblaRo.Core.SaleConflictException(
                "Your order was updated. Review it before changing options.");
        return current.Lines.SingleOrDefault(value => value.LineId ==
            args.GetProperty("id").GetGuid() && value.Borrador == 0 &&
            value.ModifierParentId == Guid.Empty) ??
            throw new InvalidOperationException("This item is no longer in the order.");
    }

    async Task<OblaRo.Core.PosProduct> KioskProduct(JsonElement args,
        CancellationToken ct)
    {
        string code = args.GetProperty("code").GetString() ?? "";
        if (!kioskVisibleCodes.Contains(code))
            throw new ArgumentException("Choose an item from the current menu.");
        OblaRo.Core.PosProduct? product = await catalog.FindAsync(code, posInstallation, ct);
        if (product == null || !KioskProductAllowed(product))
            throw new InvalidOperationException("This item is unavailable at the kiosk.");
        return product;
    }

    IReadOnlyList<KioskCategory> KioskCategories() => kioskCategories;

    async Task RefreshKioskCategoryImages(CancellationToken ct)
    {
        var updates = new List<object>();
        for (int i = 0; i < kioskCategories.Count; i++)
        {
            string? image = kioskCategories[i].Id >= 0
                ? catalog is IPosKioskCategoryImages categoryImages
                    ? await categoryImages.KioskCategoryImageAsync(posInstallation, kioskCategories[i].Id, ct) : null
                : posInstallation?.Menu.FirstOrDefault(
                    c => c.Id == -kioskCategories[i].Id)?.Image;
            string local = string.IsNullOrWhiteSpace(image) ? ""
                : await KioskImage(image, ct);
            if (ct.IsCancellationRequested)
                throw new TaskCanceledException();
            if (local == kioskCategories[i].Image) continue;
            kioskCategories = [.. kioskCategories.Select((category, index) =>
                index == i ? category with { Image = local } : category)];
            updates.Add(new
            {
                type = "categoryImage",
                index = i,
                image = local
            });
        }
        foreach (var update in updates) SendKiosk(update);
    }

    // First load clears stale icons and detects the catalog.
    async Task LoadKioskCategories(CancellationToken ct)
    {
        async Task<bool> HasVisibleProducts(int? department)
        {
            if (catalog is IPosKioskMenuCatalog kioskCatalog)
                return await kioskCatalog.HasKioskProductsAsync(posInstallation, department, ct);
            PosProductSearchPage first = await new KioskCatalogPager().ReadAsync(department, 0, 1,
                (p, token) => KioskCatalogPage(department, p, token), KioskProductAllowed, ct);
            // Only one item is requested, so any page with an item proves the category is not
            // empty.
            return first.Items.Count > 0;
        }
        bool hasCatalog = await HasVisibleProducts(null);
        List<KioskCategory> visible = [];
        if (hasCatalog)
        {
            foreach (var category in ConfiguredKioskCategories())
            {
                if (!await HasVisibleProducts(category.Id)) continue;
                string? image = category.Id >= 0
                    ? null : posInstallation!.Menu?.FirstOrDefault(
                        item => item.Id == -category.Id)?.Image;
                string picture = string.IsNullOrWhiteSpace(image) ? ""
                    : await KioskImage(image, ct, false);
                visible.Add(new KioskCategory(category.Id, category.Name, picture));
            }
        }
        kioskCategories = visible;
        kioskHasCatalog = hasCatalog;
        await RefreshKioskCategoryImages(ct);
    }

    IReadOnlyList<PosSection> ConfiguredKioskCategories()
    {
        var menus = posInstallation?.Menu ?? [];
        var folders = menus
            .Where(item => !item.Lottery &&
                (item.List > 0 || item.Code.Length == 0 &&
                    menus.Any(child => child.Parent == item.Id && child.Code.Length > 0)))
            .Select(item => new PosSection(-item.Id, item.Name)).ToArray();
        return folders.Length == 0 ? posInstallation?.Sections ?? [] : folders;
    }
}
