using OblaRo.Core;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Diagnostics;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    private sealed record KioskCategory(int Id, string Name, string Image);

    /// <summary>
    /// Counts the element itself plus all its descendants, so a leaf returns 1.
    /// </summary>
    internal static int VisualCount(IVisualTreeElement value) => 1 + value.GetVisualChildren().Sum(VisualCount);

    /// <summary>
    /// Records a check name only after it passes, so the audit list holds only the checks that
    /// succeeded before the first failure.
    /// </summary>
    /// <summary>The checks of one scale-scope audit that passed so far.</summary>
    private struct ScaleSurface { public List<string> checks; }

    private static void Check(bool condition, string name, ref ScaleSurface audit)
    {
        if (!condition)
            throw new InvalidOperationException($"Scale scope: {name}");
        audit.checks.Add(name);
    }

    /// <summary>
    /// Yields in pre-order, parent before children. The walk is recursive, so a very deep tree
    /// nests iterators to the same depth.
    /// </summary>
    internal static IEnumerable<IVisualTreeElement> Visual(IVisualTreeElement view)
    {
        yield return view;
        foreach (var child in view.GetVisualChildren())
            foreach (var descendant in Visual(child))
                yield return descendant;
    }

    /// <summary>
    /// Matches on the semantic description when one is set and falls back to the button text
    /// otherwise. Single throws when no button or more than one button matches, so a caption that
    /// is missing or repeated fails loudly instead of pressing the wrong one.
    /// </summary>
    internal static void ButtonExact(IVisualTreeElement root, string caption) =>
        ((IButtonController)Visual(root).OfType<Button>().Single(x => (SemanticProperties.GetDescription(x) ?? x.Text) == caption)).SendClicked();

    /// <summary>
    /// Expects exactly one button in the tender panel tree; Single throws on zero or several.
    /// </summary>
    internal static void BothTakeover(Microsoft.Maui.IVisualTreeElement view) =>
        ((IButtonController)TenderPanelTree(view).OfType<Button>().Single()).SendClicked();

    internal static async Task SilentTenderPanels(Func<bool> ready, string phase)
    {
        Stopwatch timer = Stopwatch.StartNew();
        while (!ready())
        {
            // Waits up to 8 seconds in total, checking every 25 ms; the timeout error carries the
            // phase so a failing step can be identified.
            if (timer.Elapsed > TimeSpan.FromSeconds(8))
                throw new TimeoutException($"Tender panels {phase}");
            await Task.Delay(25);
        }
    }

    private sealed class KioskPreviewPinpadControl : Connection.IJalreraPaymentControl
    {
        private readonly Connection.JalreraCancellationState cancellation = new();
        private int requests;

        public int Status { get; set; }
        public int Requests => Volatile.Read(ref requests);

        public KioskPreviewPinpadControl() => cancellation.Begin();

        public Connection.JalreraProgress Progress
        {
            get
            {
                // Once any cancel request has been counted, the caption reads "Cancelling"
                // whatever Status holds.
                lock (cancellation)
                {
                    return new(
                        Requests > 0 ? "Cancelling" :
                        Status == 0 ? "Waiting for card · Insert, swipe or tap" :
                        "Processing with bank",
                        cancellation.Observe(Status),
                        cancellation.Requested,
                        false);
                }
            }
        }

        public bool RequestCancelBeforeCard()
        {
            // Both the cancel check and the progress snapshot lock the same cancellation state, so
            // a reader never sees a cancel request half applied. The compare-exchange lets only
            // the first successful request raise Requests from 0 to 1, and later calls return
            // false.
            lock (cancellation)
                return cancellation.TryRequest(Status) &&
                       Interlocked.CompareExchange(ref requests, 1, 0) == 0;
        }
    }

    private sealed class KioskPreviewCatalog : IPosCatalog, IPosModifierCatalog, IPosMasterAccess, IPosKioskCategoryImages
    {
        internal int AuthorizationAttempts;
        internal string? LiveCategoryPhoto;
        private readonly SaleStressCatalog inner = new(10, []);
        internal bool TouchVisible = true, SectionVisible = true;
        internal string CategoryPhoto = "";
        internal bool GuidedModifiers;
        internal bool EditAlternatives;

        /// <summary>
        /// A live photo overrides the installation; otherwise the image comes from the menu entry
        /// whose Id is the negated category, and falls back to an empty string.
        /// </summary>
        public Task<string> KioskCategoryImageAsync(PosInstallation installation, int category, CancellationToken cancellation = default) =>
            Task.FromResult(LiveCategoryPhoto ?? installation.Menu?.FirstOrDefault(m => m.Id == -category)?.Image ?? "");
        public Task<bool> AuthorizeMasterAsync(string code, CancellationToken cancellation = default)
        {
            // Counts every attempt, including failed ones; only the code "2468" is authorized.
            AuthorizationAttempts++;
            return Task.FromResult(code == "2468");
        }

        internal PosInstallation Installation => inner.Installation with
        {
            Kiosk = true,
            Taxes = new TaxRates(6, 4, 0, 0, 0),
            Sections = [],
            Menu = [new(10, "Meals", "", 0, 1, 99, false, CategoryPhoto)],
            ReceiptFormat = new ReceiptFormatProfile(0, 0, 0, "STATE TAX", "LOCAL TAX", "TAX 3", "TAX 4", "TAX 5", 0, "")
        };
        public Task<PosInstallation> LoadAsync(int station, CancellationToken cancellation = default) => Task.FromResult(Installation);
        /// <summary>
        /// Returns null when the inner catalog finds nothing; a found product gets the preview's
        /// visibility flags and category photo.
        /// </summary>
        public async Task<PosProduct?> FindAsync(string code, PosInstallation installation, CancellationToken cancellation = default) =>
            await inner.FindAsync(code, installation, cancellation) is { } product
                ? product with
                {
                    DepartmentTouchVisible = TouchVisible,
                    SectionTouchVisible = SectionVisible,
                    Image = CategoryPhoto
                }
                : null;
        public Task<IReadOnlyList<PosProduct>> SearchAsync(string query, int? section, CancellationToken cancellation = default) => inner.SearchAsync(query, section, cancellation);
        public async Task<PosProductSearchPage> SearchPageAsync(string query, PosProductSearchMode mode, int page, int? section = null, CancellationToken cancellation = default) =>
            new((await inner.SearchAsync(query, section, cancellation)).Select(p => new PosProductSearchRow(
                p with { DepartmentTouchVisible = TouchVisible, SectionTouchVisible = SectionVisible }, "")).ToArray(), false);
        public Task<IReadOnlyList<PosMenu>> MenuItemsAsync(int menu, bool sectionTouch, CancellationToken cancellation = default) => inner.MenuItemsAsync(menu, sectionTouch, cancellation);
        public Task<PosSplitOffer> OfferAsync(int productId, CancellationToken cancellation = default) => inner.OfferAsync(productId, cancellation);
        public Task<PriceCheckItem> CheckPriceAsync(string code, BarcodeRules rules, CancellationToken cancellation = default) => inner.CheckPriceAsync(code, rules, cancellation);
        public Task<PosModifierCatalog> LoadModifiersAsync(int productId, CancellationToken cancellation = default)
        {
            // Guided mode gives bread a required single choice, toppings up to two with a locked
            // preselected option, and sauce an optional single choice. Otherwise there is a single
            // extras group.
            IReadOnlyList<PosModifierGroup> groups = GuidedModifiers
                ? [new("bread", 1, "Bread", 1, 1, true, true, [Option("Roll"), Option("Wrap")]),
                    new("toppings", 2, "Toppings", 0, 2, false, false, [Option("Included", true, true), Option("Lettuce"), Option("Tomato")]),
                    new("sauce", 3, "Sauce", 0, 1, true, false, [Option("Mayo"), Option("Mustard")])]
                : [new("extras", 1, "Extras", 1, 1, true, false, EditAlternatives ? [Option("cheese", true), Option("extra-cheese") with { Price = 1m }] : [Option("cheese", true)])];
            return Task.FromResult(new PosModifierCatalog(productId, groups));
        }
        /// <summary>
        /// Every option shares the same id and code, costs 0.50, and uses the category photo.
        /// </summary>
        private PosModifierOption Option(string key, bool selected = false, bool locked = false) => new(
            key, 456, "456", key, 0.50m, 0m, 1, 1, 0, selected, locked, CategoryPhoto, []);
    }

    private sealed record CartScreenControl(string Name, Rect Bounds, bool Visible, bool WithinAncestors);

    // Repeat of CartScreenMeasurement in Pos01Page.CartMeasurements.cs (the copy built); kept out of the build.
#if REPEATED_COPY
    private sealed partial record CartScreenMeasurement(
        Rect Page, Rect Main, Rect Right, Rect RightStage, Rect Footer, Rect Status,
        Rect StatusInner, Rect BalanceFrame, Rect BalanceInner,
        bool PanelsVisible,
        IReadOnlyList<CartScreenControl> BalanceText,
        IReadOnlyList<CartScreenControl> StatusIcons,
        IReadOnlyList<CartScreenControl> BottomButtons,
        IReadOnlyList<CartScreenControl> ButtonText,
        IReadOnlyList<CartScreenControl> FooterText,
        CartScreenControl Notice,
        CartScreenControl NoticeAction,
        IReadOnlyList<CartScreenControl> NoticeText);
#endif

}
