using System.Text.Json.Serialization;

namespace OblaRo.Core;

/// <summary>
/// Current mutable transaction row persisted separately from immutable
/// catalog-priced line snapshots and released tender settlement events.
/// </summary>
public sealed record SaleHeader(
    Guid SaleId,
    int Station,
    int Cashier,
    long Revision,
    DateTimeOffset CreatedAt,
    TaxRates Taxes,

    // Normal Xero POSLog.VB semantic: 1 = sale, -1 = return. Retail POSLog
    // additionally uses 0 for other/EWIC. Keep the old C# M/P 0/1 values
    // readable at the Core/storage boundary, then emit only VB/PHP numbers.
    int TransactionType = 1,

    // Xero UnitPriceTran.Tper: 0 none, 1 WIC, 2 eWIC.
    int EwicSale = 0,

    string Status = "Open",
    CashSettlement? Cash = null,
    string? ReturnReceipt = null,

    // PosClient authoritatively decomposes these at release. A nonzero freshly
    // generated GUID covers every tender row, including a purely additive cash
    // split whose primary tender is unchanged.
    TenderLedger? Tenders = null,

    // PosLookupCustomer.New() default. Required at release for WIC; nullable
    // only so Core-only/legacy tests and non-customer sales can omit it.
    PosCustomer? Customer = null,

    DateTimeOffset? CompletedAt = null,

    // Xero UnitPriceTran.PurchLoy / LoyRefund. Set once by PosClient Release;
    // records a WIC/Social defer only.
    LoyaltySelection? Loyalty = null,

    // New Xero POSNamed integration: opposite-side/open Orders link or a live,
    // same-tender recall cycle. Null preserves every pre-POSNamed contract.
    NamedOrderLink? Order = null,

    // Exact completed receipt selected for refundable return. Replaces Xero
    // UnitPriceTran.RT's one PLU ordinal with a durable multi-line header.
    ReceiptReturnOrigin? ReceiptOrigin = null)
{
    /// <summary>
    /// Retail PosClient Accept/HandleOrders. The branch opens a transaction and
    /// immediately detaches the completed KIOSK row as a named order; it is not
    /// a Xero waiter course-send state, and old PK_104 sends are not restored.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool KioskOrder { get; init; }

    /// <summary>
    /// Retail FnMora.AcceptOrder table/seat/server/item/check state.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RestaurantOrderInfo? Restaurant { get; init; }

    /// <summary>
    /// Captured Tendering.PaySplit model for one top-level restaurant check
    /// pick-up. The reserved tender rows contain group GUIDs; this span table
    /// stores only ordinal half-open ranges, never amounts or item content.
    /// null means the entire check remains on one continuing PaySplit source.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RestaurantPaymentSplit? RestaurantSplit { get; init; }

    /// <summary>
    /// The one tender-group identity stamped on every continuing row reserved
    /// for a Mitad guest check. Null checks keep the primary GUID for every
    /// row. The optional name below is kept out of POSLog because it is the
    /// guest's/cashier's label, not a persisted Xero/FnMora line or order key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RestaurantGuestPaymentGroup? GuestPaymentGroup { get; init; }
    /// <summary>
    /// Active (non-reauthorized) guest-name labels, keyed by group sequence
    /// 2..4, exported for UI *after* the original transaction completes.
    /// The right part of FnMora's Tendering.GUEST_TITLE/GUEST_TITLE_R view is
    /// re-derived from durable tender rows even though FnMora stores this data
    /// only in a mutable class and "GTitle.txt".
    /// </summary>
    private readonly IReadOnlyDictionary<int, string>? _restaurantGuestNames;

    /// <summary>
    /// Keys are expected to be guest group sequences 2..4, per the field comment above; nothing
    /// here checks that range.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<int, string>? RestaurantGuestNames
    {
        // An empty dictionary reads back as null, so WhenWritingNull omits it from JSON and an
        // empty and an absent map look the same to readers of the property. Equality and hashing
        // of the record use the backing field, so two headers differing only by empty versus null
        // are still unequal.
        get => _restaurantGuestNames is { Count: > 0 } ? _restaurantGuestNames : null;
        // The init accessor stores the value as given, including an empty dictionary; only the
        // getter collapses empty to null.
        init => _restaurantGuestNames = value;
    }

    /// <summary>Immutable kitchen-origin snapshot transferred by release.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RestaurantKitchenOrigin? RestaurantKitchenOrigin { get; init; }

    /// <summary>
    /// Explicit per-check service-charge computation. This is a calculated
    /// check amount, not an item and not a tender stream: withholding or
    /// redistribution during Adjust Bill/Tip is deliberately out of this
    /// milestone until its distinct FnMora policy is reviewed.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RestaurantGratuityPolicy? RestaurantGratuity { get; init; }
    /// <summary>Legacy named-order paths still import the old String201 value.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? KioskOrderName { get; init; }

    /// <summary>
    /// Independent kiosk-origin sequence, resetting on the explicit Asia/Manila
    /// date of the original timestamp. This deliberately does not change
    /// Xero POSLog's POSNumber receipt semantics.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public KioskDailyOrderNumber? KioskDailyNumber { get; init; }
    /// <summary>
    /// Selection/fulfillment wallet, explicitly outside tender totals and
    /// UnitPriceTran/LastFooter.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public decimal OrderTip { get; init; }

    /// <summary>
    /// PHP Galaxy operator service fee, VAT exempt. Included in legacy POSLog's
    /// grand total and checksum just as in the VB POSLog; amount only, no extra
    /// PHP fee holder or row tax.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public decimal ValueFeeC { get; init; }

    /// <summary>
    /// Xero UnitPriceTran.IsCreditCollection for the complete customer payment
    /// release; line/catalog totals stay zero. Credit must be the only tender.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool CreditSettlement { get; init; }

    /// <summary>
    /// Exact-amount operations delegated to PHP's PAXPOS/PAXPOSNEW caller. The
    /// recovery CSV key pairs with one durable card tender; the optional
    /// EDC_Term_Void operation is encrypted by Galaxy only. Once persisted,
    /// an exact duplicate completes both successful and declined diagnostics.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<JalreraPaymentOperation>? JalreraPayments { get; init; }

    /// <summary>Same-terminal void/cancel children; never rewrites the child array.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<JalreraPaymentVoidOperation>? JalreraVoids { get; init; }

    /// <summary>
    /// Omitted from JSON when null, so a sale without eWIC payments serializes with no EwicPayments
    /// key. An empty list is still written, unlike RestaurantGuestNames, because no getter folds it
    /// to null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<EwicPaymentOperation>? EwicPayments { get; init; }
    /// <summary>
    /// Null when the sale carries no EBT food ledger, and then dropped from JSON output.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public EbtFoodLedger? EbtFood { get; init; }

    /// <summary>
    /// Null when no external WIC application is attached; null skips the field when writing JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalWicApplication? ExternalWic { get; init; }

    /// <summary>
    /// Null when the sale involves no store-credit voucher; the JSON writer then omits it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StoreCreditVoucher? StoreCredit { get; init; }

    /// <summary>
    /// PLU=254 Car Wash/service reservation. It is not an item/tender/check and
    /// has no VB checksum line; its implicit tax is also always 0.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public SaleService Service { get; init; }

    /// <summary>
    /// Null when the sale has no legacy named-order origin, which also leaves it out of JSON.
    /// Record equality compares this reference with the type's own Equals, so it matters whether
    /// LegacyNamedOrderOrigin defines value equality.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyNamedOrderOrigin? LegacyOrder { get; init; }

    /// <summary>
    /// Existing original/salvaged named-order rows sent to kitchens/dispensers
    /// by this release. New KIOSK and collection rows use their own routing.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Guid>? OrderKitchenLines { get; init; }
}
