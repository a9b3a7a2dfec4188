using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OblaRo.App;
using OblaRo.Core;

namespace OblaRo.Wpf;

/// <summary>
/// The window's state that the other MainWindow parts use and no part declared; each field's type
/// is the one its assignments and uses in those parts give.
/// </summary>
internal sealed partial class MainWindow
{
    // Layout built for the sale screen.
    private Grid _root=new(),_layers=new();
    /// <summary>
    /// Fields set to null! hold nothing until assigned; reading one earlier gives null despite its
    /// non-nullable type.
    /// </summary>
    private PosGrid _body=null!,_menuPanel=null!,_productArea=null!,_products=null!,_productViewChrome=null!,_productAlaCarteHeading=null!,
        _headerGrid=null!,_footerGrid=null!,_controls=null!,_categoryNavigation=new("Auto","*",0,-1);
    private StackPanel _keyboard=null!;
    private PosGrid? _tenders,_tenderPrimary,_tenderSecond,_tenderThird,_tenderStack,_productKeyboardBottom;
    private Grid _productSectionButtons=new();
    private ScrollViewer _productSectionScroll=new(),_detailViewport=new();
    private Border _footerChrome=null!,_checkoutNotice=new();
    private Border? _headerChrome;
    private PosGrid _rail=null!;
    private FrameworkElement _headerActions=null!;
    // The item-detail layer (BuildDetail fills it) and the selected-line quick actions (Void, Repeat, Qty, Price:
    // one column each, MainWindow.Commercial).
    private Grid _detail=new();
    private PosGrid _cartActionBar=new("Auto","*,*,*,*",6,-1);
    private ContentControl _totalsHost=new();
    private Panel _cartFooter=new StackPanel(),_alaCarteActions=new StackPanel(),_dots=new StackPanel(),_categoryDots=new StackPanel();
    private Image _detailImage=new();
    private TranslateTransform _productEntrance=new();
    private TextBox _scan=new(),_search=new();
    private TextBlock _status=new(),_photoStatus=new(),_syncHint=new(),_cashierText=new(),_companyText=new(),_stationText=new(),
        _clockText=new(),_footerDevice=new(),_customerCaption=new(),_checkoutMessage=new(),_remoteText=new(),_supportText=new(),
        _saleModeText=new(),_syncState=new(),_detailTitle=new(),_productAlaCarteTitle=new(),_alaCartePath=new(),_sku=new(),_empty=new();
    private TextBlock? _productSearchPlaceholder,_balanceCaption;
    // Shown beside the Photos/Text buttons while product photos are prepared (UpdateCatalogProgress).
    private readonly ProgressBar _photoProgress=new(){IsIndeterminate=true,Height=8,Width=96,Visibility=Visibility.Hidden};
    // The pairing session the station-pairing actions (MainWindow.StationPairing) work on.
    private NativePairingSession? _session;
    private Button _menuHome=null!,_menuNext=null!,_menuPrevious=null!,_nextPage=null!,_previousPage=null!,_productAlaCarteKeyboard=null!,
        _checkoutAction=new(),_supportAction=new(),_photoMode=null!,_textMode=null!;
    private Button? _cartModifierButton,_detailCloseButton,_syncButton,_alaCarteBack,_repeatButton,_lastTender,_keyboardToggle;
    private SwipePager _pager=new(),_categories=new();
    private readonly DispatcherTimer _mainClock=new(),_syncClock=new();
    private DispatcherTimer _restaurantKitchenClock=new();
    /// <summary>
    /// The closers form a stack, so the most recently opened embedded screen is the first one
    /// closed.
    /// </summary>
    private readonly Stack<Action> _embeddedClosers=new();
    private Action? _closeUtility;

    // Tenders: one payment panel per tender button, and the paid-sale screen.
    private readonly PaymentPanel _cash=new(TenderKind.Cash,"Cash"),_credit=new(TenderKind.Credit,"Credit & Debit"),
        _debit=new(TenderKind.Debit,"Debit Swipe"),_check=new(TenderKind.Check,"Check"),_ebtFood=new(TenderKind.EbtFood,"EBT Food"),
        _ebtCash=new(TenderKind.EbtCash,"EBT Cash"),_account=new(TenderKind.Account,"On Account"),_custom=new(TenderKind.Custom,"ORDER");
    private readonly SaleCompletePanel _complete=new();
    private readonly Dictionary<Button,TenderKind> _tenderButtons=new();
    private readonly Dictionary<Button,string> _configuredCaptions=new();
    private readonly List<Button> _horizontalTenders=new();
    private string? _tenderLayoutKey;
    private CustomerScreenCheckoutRequest? _paymentCustomerRequest;
    private CustomerScreenCheckoutResult? _paymentCustomerResult;
    private bool _pendingSaleDiscount,_receiptNeeded,_openingSplitPayment;

    // Cart.
    private readonly List<CartSwipeRow> _cartRows=new();
    private CartSwipeRow? _openCartRow;
    private (Guid SaleId,long Revision,Guid LineId,int Timestamp,Point Position)? _cartLastTap;
    private CartQuickActionTarget? _cartQuickTarget,_cartSwipeTarget;
    /// <summary>
    /// This starts empty, so a lookup before any cart is drawn finds no tree entry.
    /// </summary>
    private IReadOnlyDictionary<int,CartModifierTreeInfo> _cartTree=new Dictionary<int,CartModifierTreeInfo>();
    private readonly Dictionary<Guid,DetailLine> _creditDetailLines=new();
    private readonly Dictionary<Guid,decimal> _creditLineTotals=new();
    private SaleSnapshot? _quoteSource;
    private Guid? _selectedCartLineId;
    private Guid _displayedSale;
    private double _cartScale=1;
    private bool _cartDetailMeasureQueued,_cartInteractionsMounted,_cartMotionEnabled,_cartShortcutsVisible;
    private int _verifiedAge;
    private DateOnly _ageVerifiedOn;
    private ModifierPanel? _modifierPanel;
    private PaidOutParty[] _paidOutParties=[];
    private int _paidOutPartyRequest;

    // Product catalog and photos.
    private bool _onProducts,_showPhotos,_photosLoading,_photosRestartRequested,_catalogRendered,_hasCatalogWindow,_hasMenus,_bindingCatalog,
        _bindingMenus,_prefetchDisabled,_prefetchQueued,_prefetchRunning,_productEntrancePending,_suppressSearchChanged,_focusQueued,
        _layoutQueued,_mouseDown,_detailRetainedModal;
    private int _catalogGeneration,_photoFailureGeneration,_catalogPage,_catalogFirstPage,_catalogPageCount=1,_catalogPageSize=16,_prefetchDirection,
        _productEntranceRevision,_detailGeneration;
    private long _prefetchGeneration;
    private int? _selectedProductSection;
    private string _catalogEmptyText="",_catalogFilter="";
    private string? _catalogKey,_unavailableInitialProductKey;
    private IReadOnlyList<PreviewProduct> _catalogProducts=Array.Empty<PreviewProduct>();
    private PreviewProduct? _detailProduct;
    private CancellationTokenSource? _catalogRequest,_photoRequest,_prefetchRequest,_detailRequest;
    /// <summary>
    /// One permit means only one catalog read runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _catalogReads=new(1,1);
    private readonly Dictionary<int,ProductPageView> _preparedPageViews=new();
    private readonly List<PosGrid> _productPages=new(),_menuPages=new();
    /// <summary>
    /// Photo keys are compared ignoring case, so keys differing only in case share one entry here
    /// and in _photos.
    /// </summary>
    private readonly HashSet<string> _unavailablePhotos=new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<int> _pressedTouches=new();
    private readonly Dictionary<string,BitmapSource> _photos=new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(PreviewProduct Product,Image Photo)> _images=new();
    private readonly List<(PosGrid View,Border Border,Border Hovered)> _productTiles=new();
    private readonly List<(PosMenu Menu,Button Button,Border Selected)> _productSections=new();
    private readonly Dictionary<int,List<KioskProductItem>> _kioskProducts=new();
    private readonly Dictionary<string,(TextBlock Value,TextBlock? Reference)> _summaryValues=new();
    private HashSet<int> _cartHighlights=[];
    private OriginalPosSession? _productSectionsSession;
    private readonly PosAlaCarteNavigation _alaCarte=new();
    private OriginalProductListRequest? _productList;
    private readonly SaleProductListState _originalProductWindow=new();

    // Restaurant.
    private RestaurantScene? _restaurantScene;
    private RestaurantFloorPanel _restaurantFloor=null!;
    private RestaurantChecksPanel _restaurantChecks=null!;
    private RestaurantPaymentPanel _restaurantPayment=null!;
    private RestaurantSetupPanel _restaurantSetup=null!;
    private RestaurantCatalogPanel _restaurantCatalog=null!;
    private RestaurantSplitPanel _restaurantSplit=null!;
    private RestaurantDragCoordinator _restaurantDrag=null!;
    private RestaurantWorkspaceView? _restaurantView;
    private RestaurantPaymentView? _restaurantPaymentView;
    private RestaurantLayoutDocument? _restaurantLayout;
    private RestaurantMenuPage? _restaurantCachedCatalog;
    private string? _restaurantSelectedTable;
    private RestaurantGuestPaymentGroup? _restaurantGuestOverview;
    private (Guid SaleId,long Revision,int Guest)? _restaurantTransfer;
    private OriginalPosSession? _restaurantPlacementRefreshOwner;
    private CancellationTokenSource? _restaurantTrackRead,_restaurantSplitMetadata;
    private string _restaurantMode="tables",_restaurantArea="",_restaurantQuery="";
    private bool _restaurantReady,_restaurantCentralChanged,_restaurantDragAttached,_restaurantKitchenFailed,_restaurantKitchenReading,
        _restaurantLayoutEditing,_restaurantPaymentReading,_restaurantPaymentWired,_restaurantPendingPrintDecision,
        _restaurantPlacementOpening,_restaurantPlacementRefreshNeeded,_restaurantSetupWired,_restaurantSplitWired,_restaurantTablePicker;
    /// <summary>
    /// The payment starts split into 2 parts.
    /// </summary>
    private int _restaurantGuest,_restaurantGeneration,_restaurantSplitGeneration,_restaurantHistoryGeneration,_restaurantPaymentParts=2,_restaurantPaymentRead,
        _restaurantReadGeneration,_restaurantDepartment,_restaurantSection,_restaurantGratuityMask;
    /// <summary>
    /// -1 differs from the catalog generation's initial 0, so the cached catalog never matches
    /// before anything is cached.
    /// </summary>
    private long _restaurantCatalogGeneration,_restaurantCachedCatalogGeneration=-1;
    private Guid _restaurantTrackSale;
    private readonly Dictionary<int,PosModifierCatalog> _restaurantTracks=new();
    private readonly HashSet<int> _restaurantTrackAttempts=new();
    private readonly HashSet<(long Generation,int Page)> _restaurantPageReads=new();
    private readonly HashSet<Guid> _restaurantPlacementObservers=new();
    private readonly Dictionary<FrameworkElement,int> _restaurantBorrowed=new();
    private readonly List<Button> _restaurantPrimaryButtons=new();
    private readonly Dictionary<Guid,(NamedOrderLink Order,SaleSnapshot Sale,IReadOnlyDictionary<int,PosModifierCatalog> Catalogs)> _restaurantSplitPreviews=new();
    private readonly HashSet<(NamedOrderLink Order,int Attempt)> _restaurantSplitReads=new();
    private readonly List<OblaRo.Storage.RestaurantHistoryCheck> _restaurantHistory=new();

    // Kiosk presentation.
    private KioskShell? _kioskShell;
    private CancellationTokenSource? _kioskNetworkLifetime;
    private bool _kioskEventsAttached,_kioskPromptActive,_kioskWindowMode,_kitchenHubOpening;
    private PosMenu? _kioskSelectedMenu;
    private WindowStyle _windowStyleBeforeKiosk;
    private WindowState _windowStateBeforeKiosk;
    private ResizeMode _resizeModeBeforeKiosk;

    // Session, sign-in, synchronization and support.
    private OriginalLoginConnection? _loginConnection;
    private OriginalStationDevices? _stationDevices;
    private AppearancePanelSelection? _practiceAppearance;
    private string? _practiceAppearanceIdentity;
    private CancellationTokenSource? _signInCancellation;
    private bool _signingIn,_returnToSplash,_loggingOff,_allowWindowClose,_settingStationProcessor,_syncReading,_supportWorkerBusy,
        _supportStopSent;
    private int _synchronizationConfigurationGeneration;
    private CancellationTokenSource? _synchronizationStart;
    /// <summary>
    /// This is empty when the assembly carries no version.
    /// </summary>
    private string _runningVersion=typeof(MainWindow).Assembly.GetName().Version?.ToString()??"";
    private string? _supportCase,_supportLastState;
    private Process? _recorder;
    private LoginPanel _loginPanel=null!;
}

internal sealed partial class MainWindow
{
    /// <summary>
    /// Shows a utility dialog (titled when a title is given) as an embedded card and remembers its
    /// closer in _closeUtility, which the dialog's own buttons call. mobile narrows the card to
    /// the window; a persistent card ignores Escape. onClose runs once whichever way it closes.
    /// </summary>
    private Action ShowUtility(string title, FrameworkElement body, Action? onClose, double width = 720,
        bool mobile = false, bool keyboardOverlay = true, bool persistent = false)
    {
        FrameworkElement content = body;
        // With an empty title the body is shown as it is, without a heading.
        if (title.Length > 0)
        {
            var panel = new DockPanel();
            var heading = Ui.Text(title, 24, true);
            heading.Margin = new Thickness(14, 10, 14, 10);
            // The heading docks at the top; the body, added last, fills the rest of the DockPanel.
            DockPanel.SetDock(heading, Dock.Top);
            panel.Children.Add(heading);
            panel.Children.Add(body);
            content = panel;
        }
        // Narrowing applies only once the window is wider than 100. For example, 720 requested on
        // a 700-wide window gives 620; at width 0 before layout, the requested width stays.
        if (mobile && ActualWidth > 100) width = Math.Min(width, ActualWidth - 80);
        // close is declared before it is assigned, so the closing callback can compare against it.
        Action close = null!;
        close = ShowEmbeddedCard(content, width, () =>
        {
            // This is cleared only if it still points at this card, so closing an older card does
            // not forget a newer one.
            if (_closeUtility == close) _closeUtility = null;
            onClose?.Invoke();
        }, escapeCloses: !persistent);
        // The newest utility replaces any earlier closer.
        _closeUtility = close;
        return close;
    }
}
