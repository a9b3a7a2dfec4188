/*
 * Holds only enumerations shared across the core library, covering card payment and void outcomes,
 * inventory adjustment, serial scanner and scale input, station device health, product lookup,
 * restaurant service and kitchen routing, receipt output, sale posting, tenders, POS operations
 * and numeric entry modes. None of them carries behavior. Some fix their numbers explicitly. The
 * rest number their members from zero in declaration order, so for those the first member is also
 * the default value, and reordering members changes their numbers.
 */
namespace OblaRo.Core;

/// <summary>
/// Card payment outcomes are kept apart from JalreraVoidState, which has no RemovedUnpaid or
/// ContinuedUnconfirmed member.
/// </summary>
public enum JalreraPaymentState
{
    /// <summary>
    /// The first seven members match JalreraVoidState by name and position, so both enums give
    /// Pending 0 through NotSent 6 and a cast between them keeps the name. Values 7 to 11 here,
    /// RemovedUnpaid through Recovered, have no void counterpart.
    /// </summary>
    Pending,
    Uncertain,
    Approved,
    Applied,
    Declined,
    Cancelled,
    NotSent,
    RemovedUnpaid,
    ContinuedUnconfirmed,
    Failed,
    Voided,
    Recovered
}

public enum JalreraVoidState
{
    Pending,
    Uncertain,
    Approved,
    Applied,
    Declined,
    Cancelled,
    NotSent
}

public enum InventoryDirection
{
    /// <summary>
    /// Numbering starts at 1, so default(InventoryDirection) is 0, which is not a defined member.
    /// The same holds for InventoryReason.
    /// </summary>
    Subtract = 1,
    Add = 2
}

public enum InventoryReason
{
    Theft = 1,
    StoreUse = 2,
    General = 3
}

public enum PosSerialRole
{
    Scanner,
    ScannerScale,
    Scale
}

public enum PosSerialProtocol
{
    Legacy,
    CasPdii
}

public enum PosSerialEventKind
{
    Barcode,
    Weight,
    InvalidWeight,
    FrameError,
    Offline,
    Reset
}

public enum StationDeviceKind
{
    ScannerScale,
    Scale,
    Printer,
    Pinpad,
    CustomerDisplay,
    Fingerprint
}

public enum StationHealthTone
{
    Neutral,
    Good,
    Working,
    Warning,
    Error
}

public enum PosScaleReadingState
{
    Stable,
    InMotion,
    Zero,
    BelowZero,
    OverCapacity,
    InvalidData,
    UnsupportedUnit
}

public enum PosProductSearchMode
{
    Barcode,
    StartingWith,
    Reference,
    Containing
}

public enum PosProductListKind
{
    LegacyMenu,
    Section,
    Department,
    DepartmentWithSection,
    DepartmentWithSections
}

public enum SaleService
{
    /// <summary>
    /// Values jump from 0 to 5, so casting any of 1 through 4 gives a value that Enum.IsDefined
    /// rejects.
    /// </summary>
    Counter = 0,
    ToStay = 5,
    ToGo = 6,
    CarHop = 7
}

public enum KitchenRoute
{
    First,
    Second
}

public enum ReceiptDocumentKind
{
    Sale,
    Card,
    Cancellation,
    AccountPayment,
    JalreraResponse,
    EwicCardCreationEvidence,
    Inquiry,
    KitchenTicket,
    NoSaleDrawer,
    PaidOutDrawer,
    PosEnvironment
}

public enum ReceiptOutputChannel
{
    Receipt,
    Kitchen,
    KitchenSecond,
    CashDrawer,
    QueueLabel
}

public enum ReceiptOutputState
{
    Skipped,
    Started,
    Spooled
}

/// <summary>
/// Ready is 0, so a default SalePostingState reads as Ready.
/// </summary>
public enum SalePostingState
{
    Ready,
    MainCommitStarted,
    MainCommitted,
    DetailCommitStarted,
    Completed,
    Failed,
    Declined,
    CompletedReceiptPending,
    CompletedReceiptPrinting,
    CompletedPrinterAmbiguous
}

public enum SalePostingPart
{
    Main,
    Detail
}

public enum RestaurantCatalogAction
{
    ShowDepartment,
    ShowSection,
    MoveItem,
    LinkModifierClass,
    AddModifierItem
}

public enum SyncOperationOutcome
{
    Committed,
    Ignored,
    ProcessedWithOmissions
}

public enum TenderKind
{
    Cash,
    Check,
    Credit,
    Debit,
    EbtCash,
    Custom,
    Account,
    Reward,
    StoreCredit,
    Gift,
    Ewic,
    EbtFood,
    Wic,
    Voucher,
    Jalrera,
    DirectAccepted,
    External
}

public enum PosOperation
{
    /// <summary>
    /// Numbers are explicit, so reordering members keeps each value. Numbering starts at 1, so 0 is
    /// undefined, and 22, 29, 30 and 32 belong to no member.
    /// </summary>
    Void = 1,
    Price = 2,
    Quantity = 3,
    DiscountItem = 4,
    OpenDrawer = 5,
    RefundItem = 6,
    Coupon = 7,
    Search = 8,
    CancelSale = 9,
    PayAccount = 10,
    RemoveSaleTax = 11,
    OpeningCash = 12,
    ReprintTicket = 13,
    ReturnSale = 14,
    SuspendRecall = 15,
    DiscountSale = 16,
    PaidOut = 17,
    RegisterReport = 18,
    RepeatItem = 19,
    Description = 20,
    CreateItems = 21,
    JalreraManager = 23,
    ScannerScale = 24,
    EwicBalance = 25,
    EbtFoodBalance = 26,
    EbtCashBalance = 27,
    AplDownload = 28,
    EwicVoid = 31,
    EmployeeClock = 33,
    CreateLoyalty = 34,
    FindLoyalty = 35,
    CashOut = 36,
    NoSale = 37,
    BaseMinus = 38,
    BasePlus = 39,
    RemovePayment = 40,
    Modify = 41,
    ClosePos = 42,
    ModifyPrice = 43,
    Payment = 44,
    VoidServiceCharge = 45,
    VoidByDescription = 46,
    VoidByDepartment = 47,
    VoidReceipt = 48,
    ReprintX = 49,
    PrintZReport = 50,
    ReturnableReceipt = 51,
    Finance = 52,
    VoucherScan = 53,
    ChangeDesign = 54,
    ItemAudit = 55,
    StationMaintenance = 56,
    RestaurantOrder = 57,
    RestaurantSetup = 58,
    CommercialRecovery = 59
}

public enum PosNumericMode
{
    Quantity,
    DecimalQuantity,
    Price,
    ScaleValue,
    Percentage,
    Coupon,
    Payment,
    CashOut,
    OpeningCash,
    InventoryQuantity,
    Charge
}
