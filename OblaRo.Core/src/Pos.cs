using System.Collections.Generic;

namespace OblaRo.Core
{
    /// <summary>Barcode/PLU coding rules — the <c>[BarCode]</c> section. The scale-label fields
    /// are 1-based start positions each followed by a length (FLAGST/FLAGEND, CODEST/CODEND,
    /// PRICEST/PRICEND).</summary>
    public sealed record BarcodeRules(
        bool RemoveHead,
        bool ScanScale,
        bool UpceToUpca,
        bool RemoveUpcaCheck,
        bool RemoveZero,
        bool Ean13,
        int FlagStart,
        int FlagEnd,
        string Flag,
        int CodeStart,
        int CodeEnd,
        int PriceStart,
        int PriceEnd,
        bool ZeroAdd = false);

    /// <summary>
    /// The per-install behaviour config of a till. Sections drive the department
    /// button tabs; <c>[BarCode]</c> drives PLU/department barcode decode.
    /// </summary>
    public sealed record PosInstallation(
        BarcodeRules Barcodes,
        /// <summary>Tax rates used to resolve each department's tax.</summary>
        TaxRates Taxes,
        /// <summary><c>[Pos] PriceLevel</c> — which price level PLU sales charge.</summary>
        int PriceLevel,
        /// <summary><c>[Pos] LineByLine</c> — index every scanned item as its own
        /// receipt line instead of merging a repeat scan into one row.</summary>
        bool LineByLine,
        /// <summary><c>[Pos] AskAge</c> — a venue-level age check.</summary>
        bool AskAge,
        /// <summary>The department a negative PLU barcode routes to as a drawer
        /// payout (<c>[Pos] Payout</c>); 0 = not configured.</summary>
        int PayoutDepartment,
        /// <summary>The payin department (<c>[IgnorePLU] PayOption</c>);
        /// 0 = not configured.</summary>
        int PayinDepartment,
        /// <summary><c>[Pos] Department</c> — the department a coupon barcode
        /// routes to; 0 = not configured.</summary>
        int CouponDepartment,
        /// <summary>The configured department tabs, in layout order.</summary>
        IReadOnlyList<PosSection> Sections,
        /// <summary><c>[Pos] SectionTouch</c> — when set, the department buttons are
        /// laid out section-by-section rather than as one flat grid.</summary>
        bool SectionTouch = false,
        /// <summary>The deal/menu picks — <c>[Pos] Menus</c> resolved against
        /// <c>[Menu]</c>.</summary>
        IReadOnlyList<PosMenu> Menu = null,
        /// <summary>Container deposits — <c>[Deposit]</c>.</summary>
        IReadOnlyList<ContainerDeposit> Deposits = null,
        /// <summary>Per-section surcharges.</summary>
        IReadOnlyList<SectionSurcharge> Surcharges = null,
        /// <summary><c>[Pos] ImageRoot</c> — the image store root. Empty means
        /// the built-in default.</summary>
        string ImageRoot = "",
        /// <summary><c>MenuSections</c> — when set, the department tabs are
        /// rebuilt from the menu-selected departments.</summary>
        bool MenuSections = false,
        /// <summary><c>[Pos] ShortButtons</c> — a compact grid layout flag.</summary>
        bool ShortButtons = false,
        /// <summary><c>[Department Discount]</c> day rows.</summary>
        IReadOnlyList<DepartmentDayDiscount> DepartmentDiscounts = null,
        /// <summary><c>[Pos] MixMatch</c> two-group rules.</summary>
        IReadOnlyList<MixMatchRule> MixMatch = null,
        /// <summary><c>[Pos] AskReturnReceipt</c> — when <c>true</c>, tendering a
        /// return requires a receipt number. Default <c>false</c>.</summary>
        bool AskReturnReceipt = false,
        /// <summary><c>[Pos] CustomerButton</c> — gates the post-transaction
        /// customer name prompt. Default <c>false</c>.</summary>
        bool CustomerButton = false,
        /// <summary><c>[Pos] VoidByScanner</c> — when on, a scan of the configured
        /// void barcode clears the sale. Default <c>false</c>.</summary>
        bool VoidByScanner = false,
        /// <summary><c>[Pos] ScannerMode</c>.</summary>
        int ScannerMode = 0,
        /// <summary><c>[Pos] ScaleMode</c>.</summary>
        int ScaleMode = 0,
        /// <summary><c>[Pos] DeferredPosting</c> — sales post as deferred and are
        /// settled at day close.</summary>
        bool DeferredPosting = false,
        /// <summary><c>[Pos] AllowPriceOverride</c> — allows price overrides.</summary>
        bool AllowPriceOverride = false,
        /// <summary><c>[Pos] AskZeroPrice</c> — a 0.00 ring asks whether the
        /// price should be zero. Default off.</summary>
        bool AskZeroPrice = false,
        /// <summary><c>[Pos] CustomTender</c> — the label shown for the custom
        /// tender button (empty = the default).</summary>
        string CustomTender = "",
        /// <summary><c>[Pos] ManualGift</c> — shows the manual gift card button.
        /// Default off.</summary>
        bool ManualGift = false,
        /// <summary><c>[Container]</c> price-derived tare tiers.</summary>
        IReadOnlyList<ContainerTare> Tares = null,
        /// <summary><c>[Pos] SerialInput</c> + <c>[Serial Port]</c> — an external
        /// serial barcode scanner. <see langword="null"/> = unset.</summary>
        PosSerialInstallation SerialInput = null,
        /// <summary><c>[Pos] LogoutTime</c> — forced cashier logout after this
        /// many idle seconds; 0 = never.</summary>
        int LogoutSeconds = 0,
        /// <summary><c>[Pos] CommandLineCreate</c> — whether the attendant may
        /// create a new item from an unknown barcode.</summary>
        bool AllowCreateMissingItem = false)
    {
        /// <summary><c>ValueFee#C</c> — the credit-card handling percentage;
        /// <c>0</c> when unset.</summary>
        public decimal ValueFeeC { get; init; }

        /// <summary><c>[PaymentVisibility]</c> — which payment buttons the tender
        /// keypad shows.</summary>
        public PosTenderVisibility PaymentVisibility { get; init; } =
            new(false, false, false, false, false, false, false, false, false, false);

        /// <summary>The receipt wording/format profile; all-default when a
        /// configuration omits it.</summary>
        public ReceiptFormatProfile ReceiptFormat { get; init; } =
            new(0, 0, 0, "TAX 1", "TAX 2", "TAX 3", "TAX 4", "TAX 5", 0, "");

        /// <summary>The station's own receipt printer.</summary>
        public StationPrinter ReceiptPrinter { get; init; }

        /// <summary><c>[Pole Display] Model</c> = <c>Seiko</c> — drive a Seiko
        /// customer display.</summary>
        public bool SeikoCustomerDisplay { get; init; }

        /// <summary><c>[Cust Screen]</c> — show the customer screen.</summary>
        public bool CustomerScreen { get; init; }

        /// <summary><c>[Cust Screen] Control</c> — the customer-screen layout
        /// family; 1 by default.</summary>
        public int CustomerScreenLayout { get; init; } = 1;

        /// <summary><c>[Cust Screen] Top Title</c> — the customer-screen tips
        /// layout.</summary>
        public bool CustomerScreenTips { get; init; }

        /// <summary><c>[Pos] Restaurant</c> — opens the hospitality overlay.</summary>
        public bool Restaurant { get; init; }

        /// <summary>The service-charge/gratuity fee as a fraction (0.18 = 18%);
        /// 0 when unset.</summary>
        public decimal GratuityFeePercent { get; init; }

        /// <summary>The wording of the service-charge rows; empty falls back to
        /// the fee name.</summary>
        public string RestaurantServiceChargeTitle { get; init; } = "";

        /// <summary><c>[Pos] Kiosk</c> — the till is a self-service kiosk.</summary>
        public bool Kiosk { get; init; }

        /// <summary><c>[Pos] KioskAskOrderName</c> — the kiosk prompts the
        /// customer for an order name at tender.</summary>
        public bool KioskAskOrderName { get; init; }

        /// <summary><c>[Pos] Kiosk</c> value <c>OrderOnline</c>;
        /// <see langword="null"/> when unset.</summary>
        public bool? OrderOnline { get; init; }
    }
}
