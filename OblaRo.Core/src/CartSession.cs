/*
 * Holds the current sale as an immutable SaleSnapshot and moves it forward one transition at a
 * time. Each method here that replaces Current waits on the single-slot gate and builds the next
 * snapshot from Current. It then calls the store's Commit with previous and next on a thread-pool
 * task, and only after that assigns Current, so a throwing transition or commit leaves Current as
 * it was. Line edits go through MutateAsync and MutateStateAsync, which check status and payment
 * locks, reconcile EBT food and tender state, and raise Revision. Optional store capabilities are
 * found by type tests and raise NotSupportedException when absent.
 */
namespace OblaRo.Core;

public sealed partial class CartSession
{
    /// <summary>
    /// Receives every committed transition; further capabilities such as suspended sales or
    /// archiving are found by testing this object for other interfaces where they are needed.
    /// </summary>
    private ISaleStore store;
    /// <summary>
    /// Passed to DepartmentDayDiscount.Apply on every repricing; stays null when the constructor
    /// gets none.
    /// </summary>
    private IReadOnlyList<DepartmentDayDiscount> departmentDiscounts;
    /// <summary>
    /// Rules handed to MixMatchPromotion by ApplyOffers; may be null.
    /// </summary>
    private IReadOnlyList<MixMatchRule> mixMatch;
    /// <summary>
    /// Written into the header by ConfigureSaleSettingsAsync and StartNextCashSaleAsync; the header
    /// copy is what DualPricing reads while scanning.
    /// </summary>
    private decimal valueFeeC;
    /// <summary>
    /// When null, a sale keeps the taxes already in its header.
    /// </summary>
    private TaxRates configuredTaxes;
    /// <summary>
    /// Single-permit semaphore that serializes changes to Current across awaits. It is not
    /// reentrant, so code holding it must not call another gated method of this class or it waits
    /// forever.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Read by BindRestaurantTableAsync and written by both gratuity configuration methods.
    /// </summary>
    private RestaurantGratuityPolicy restaurantGratuityPolicy;

    /// <summary>
    /// Stores the dependencies without checks; initial becomes Current as given.
    /// </summary>
    public CartSession(ISaleStore store, SaleSnapshot initial, IReadOnlyList<DepartmentDayDiscount> departmentDiscounts = null, IReadOnlyList<MixMatchRule> mixMatch = null, decimal valueFeeC = 0, TaxRates configuredTaxes = null) { this.store = store; this.departmentDiscounts = departmentDiscounts; this.mixMatch = mixMatch; this.valueFeeC = valueFeeC; this.configuredTaxes = configuredTaxes; Current = initial; restaurantGratuityPolicy = new RestaurantGratuityPolicy(0, 0); }
    /// <summary>
    /// Replaced only under the gate after the store call succeeds; ungated readers see whichever
    /// snapshot was assigned last.
    /// </summary>
    public SaleSnapshot Current { get; private set; }

    /// <summary>
    /// Pushes the configured value fee and taxes into the sale, but only while the sale is
    /// untouched.
    /// </summary>
    public async Task ConfigureSaleSettingsAsync()
    {
        await gate.WaitAsync();
        try
        {
            var previous = Current;
            // Untouched means no lines, Status "Open", no tender or cash received above zero, no
            // receipt origin and no named order. A null tender or cash record passes `is not > 0`,
            // as does a non-positive amount.
            if (previous.Lines.Count == 0 && previous.Header.Status == "Open" &&
                previous.Header.Tenders?.Received is not > 0 &&
                previous.Header.Cash?.Received is not > 0 &&
                previous.Header.ReceiptOrigin is null && previous.Header.Order is null)
            {
                var taxes = configuredTaxes ?? previous.Header.Taxes;
                // Nothing is committed when the fee and taxes already match, so repeated calls
                // leave Revision alone.
                if (previous.Header.ValueFeeC != valueFeeC || previous.Header.Taxes != taxes)
                {
                    // Revision is raised with checked arithmetic, so at its maximum it throws
                    // OverflowException instead of wrapping.
                    var next = previous with
                    {
                        Header = previous.Header with
                        {
                            ValueFeeC = valueFeeC, Taxes = taxes, Revision = checked(previous.Header.Revision + 1)
                        }
                    };
                    await Task.Run(() => store.Commit(previous, next, Guid.NewGuid()));
                    Current = next;
                }
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Recalculates the line and then applies department-day discounts at local DateTime.Now;
    /// unlike PriceForScan it never calls CustomerDiscount.Apply.
    /// </summary>
    private DetailLine PriceForEntry(DetailLine line, SaleHeader header) => DepartmentDayDiscount.Apply(
        Pos01Calculator.CalculateLine(line, header), header, departmentDiscounts, DateTime.Now);

    /// <summary>
    /// The calculator result passes through CustomerDiscount first, and the department-day discount
    /// is applied on top of that.
    /// </summary>
    private DetailLine PriceForScan(DetailLine line, SaleHeader header) => DepartmentDayDiscount.Apply(
        CustomerDiscount.Apply(Pos01Calculator.CalculateLine(line, header), header),
        header, departmentDiscounts, DateTime.Now);

    /// <summary>
    /// Materializes the lines and runs mix-and-match over the whole sale for the local calendar
    /// day, so every edit ending here recomputes offers across all lines, not only the changed one.
    /// </summary>
    private IReadOnlyList<DetailLine> ApplyOffers(IEnumerable<DetailLine> lines, SaleHeader header) => MixMatchPromotion.Apply(
        lines.ToArray(), header, mixMatch, DateOnly.FromDateTime(DateTime.Today));

    /// <summary>
    /// Not gated: it throws synchronously when the store cannot hold suspended sales, and reads
    /// Current's station only when the task runs.
    /// </summary>
    public Task<IReadOnlyList<SuspendedSale>> ListSuspendedAsync()
    {
        if (store is not ISuspendedSaleStore holds) throw new NotSupportedException("Suspended sales are unavailable.");
        return Task.Run(() => holds.ListSuspended(Current.Header.Station));
    }

    /// <summary>
    /// The store performs the suspension and returns both the snapshot that becomes Current and the
    /// record handed back; no Commit call is made here.
    /// </summary>
    public async Task<SuspendedSale> SuspendAsync(string name)
    {
        await gate.WaitAsync();
        try
        {
            if (store is not ISuspendedSaleStore holds) throw new NotSupportedException("Suspended sales are unavailable.");
            var previous = Current;
            var result = await Task.Run(() => holds.Suspend(previous, name));
            Current = result.Current;
            return result.Suspended;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Current becomes whatever the store returns for that id; a store failure leaves it untouched.
    /// </summary>
    public async Task RecallAsync(Guid suspendedId)
    {
        await gate.WaitAsync();
        try
        {
            if (store is not ISuspendedSaleStore holds) throw new NotSupportedException("Suspended sales are unavailable.");
            var previous = Current;
            Current = await Task.Run(() => holds.Recall(previous, suspendedId));
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Same ungated lookup as ListSuspendedAsync, by reference within the current station.
    /// </summary>
    public Task<SuspendedSale> FindSuspendedAsync(string reference)
    {
        if (store is not ISuspendedSaleStore holds) throw new NotSupportedException("Suspended sales are unavailable.");
        return Task.Run(() => holds.FindSuspended(Current.Header.Station, reference));
    }

    /// <summary>
    /// TenderCheckout.AcceptManual decides the outcome; getting back the same instance means
    /// nothing changed, and the commit is skipped. The caller's operationId goes to both the
    /// transition and Commit.
    /// </summary>
    public async Task AcceptTenderAsync(Guid operationId, TenderKind kind, decimal amount, bool manualElectronicAllowed = false,
        string customName = null, decimal customerTip = 0, Guid? customerCheckoutRequestId = null, long? customerCheckoutExpectedRevision = null)
    {
        await gate.WaitAsync();
        try
        {
            var previous = Current;
            var next = TenderCheckout.AcceptManual(previous, operationId, kind, amount, DateTimeOffset.UtcNow,
                manualElectronicAllowed, customName, customerTip, customerCheckoutRequestId, customerCheckoutExpectedRevision);
            if (ReferenceEquals(previous, next)) return;
            await Task.Run(() => store.Commit(previous, next, operationId));
            Current = next;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Unlike acceptance, the commit uses a fresh Guid rather than operationId.
    /// </summary>
    public async Task CancelTenderAsync(Guid operationId)
    {
        await gate.WaitAsync();
        try
        {
            var previous = Current;
            var next = TenderCheckout.CancelEntry(previous, operationId, DateTimeOffset.UtcNow);
            if (ReferenceEquals(previous, next)) return;
            await Task.Run(() => store.Commit(previous, next, Guid.NewGuid()));
            Current = next;
        }
        finally { gate.Release(); }
    }

    public async Task AcceptCashAsync(Guid operationId, decimal amount)
    {
        await gate.WaitAsync();
        try
        {
            var previous = Current;
            var next = CashCheckout.Accept(previous, operationId, amount, DateTimeOffset.UtcNow);
            if (ReferenceEquals(previous, next)) return;
            await Task.Run(() => store.Commit(previous, next, operationId));
            Current = next;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Closes a finished sale into the archive and opens a fresh one for the same station and
    /// cashier.
    /// </summary>
    public async Task StartNextCashSaleAsync()
    {
        await gate.WaitAsync();
        try
        {
            // The Open test runs before the store test, so calling this during an open sale
            // neither changes nor throws.
            if (Current.Header.Status == "Open")
                return;
            if (store is not ISaleArchiveStore archive)
                throw new NotSupportedException("Sale archiving is unavailable.");
            var previous = Current;
            // The fresh sale takes the configured taxes when set, else the old sale's, plus the
            // configured value fee. The archive's returned snapshot, not next, becomes Current.
            var next = SaleSnapshot.Create(previous.Header.Station, previous.Header.Cashier, configuredTaxes ?? previous.Header.Taxes);
            next = next with { Header = next.Header with { ValueFeeC = valueFeeC } };
            Current = await Task.Run(() => archive.StartNextCashSale(previous, next));
        }
        finally { gate.Release(); }
    }

    public async Task CancelCashEntryAsync()
    {
        await gate.WaitAsync();
        try
        {
            var previous = Current;
            var next = CashCheckout.CancelEntry(previous, DateTimeOffset.UtcNow);
            if (ReferenceEquals(previous, next)) return;
            await Task.Run(() => store.Commit(previous, next, Guid.NewGuid()));
            Current = next;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The returned Guid is the LineId that now holds the item: either a merged existing line or
    /// the new one.
    /// </summary>
    public Task<Guid> ScanAsync(DetailLine line, bool accumulate) => ScanProductAsync(line, accumulate, false);

    /// <summary>
    /// Kiosk scans always try to merge, under the stricter kiosk rules.
    /// </summary>
    public Task<Guid> ScanKioskProductAsync(DetailLine line) => ScanProductAsync(line, true, true);

    /// <summary>
    /// The LineId is handed out through the captured accepted variable, which the MutateAsync
    /// callback sets before returning the new lines.
    /// </summary>
    private async Task<Guid> ScanProductAsync(DetailLine line, bool accumulate, bool kioskAccumulation)
    {
        Guid accepted = Guid.Empty;
        await MutateAsync(state =>
        {
            // A merge is tried only when accumulating and the scan has no age authorization or
            // refund and is neither a department cash movement nor a department coupon. Kiosk
            // merges also need Deli 0, Nosaver 1 and a positive whole Cant. The target must share
            // Id, guest, Cparent, Kitchen and Bar, have Borrador 0, carry no modifiers and have no
            // EBT food coverage. Without kiosk or dual pricing those keys suffice; otherwise every
            // listed field from Barcode to Coupon must match exactly.
            var existing = accumulate
                && (!kioskAccumulation
                    || (line.Deli == 0 && line.Nosaver == 1 && line.Cant > 0 && line.Cant == decimal.Truncate(line.Cant)))
                && line.AgeAuthorizedAt is null
                && line.Refund == 0
                && !DepartmentCash.IsMovement(line)
                && !line.DepartmentCoupon
                ? state.Lines.FirstOrDefault(x => x.Id == line.Id && x.Borrador == 0 && x.RestaurantGuest == line.RestaurantGuest
                    && x.AgeAuthorizedAt is null && x.ModifierRootId == Guid.Empty && line.ModifierRootId == Guid.Empty
                    && (!kioskAccumulation || x.Nosaver == 1)
                    && (!kioskAccumulation && !DualPricing.Enabled(state.Header.ValueFeeC)
                        || line.Deli == 0 && x.Deli == 0 && line.Cant == decimal.Truncate(line.Cant)
                        && x.Barcode == line.Barcode && x.Price == line.Price
                        && DualPricing.EffectiveCreditPrice(x, state.Header.ValueFeeC)
                            == DualPricing.EffectiveCreditPrice(line, state.Header.ValueFeeC)
                    && x.Descrip == line.Descrip
                    && x.Tax1 == line.Tax1 && x.Tax2 == line.Tax2 && x.Tax3 == line.Tax3
                    && x.Tax4 == line.Tax4 && x.Tax5 == line.Tax5 && x.Mixmatch == line.Mixmatch
                    && x.Splitprice == line.Splitprice && x.Fs == line.Fs && x.Wic == line.Wic
                    && x.Deal == line.Deal && x.Nondisc == line.Nondisc && Math.Max(1, Math.Abs(x.Qtymulti)) == Math.Max(1, Math.Abs(line.Qtymulti))
                    && x.Idcontdep == line.Idcontdep && x.Qtcontdep == line.Qtcontdep && x.Vcontdep == line.Vcontdep
                    && x.Discount == line.Discount && x.Discamt == line.Discamt && x.Coupon == line.Coupon)
                    && !DepartmentCash.IsMovement(x) && !x.DepartmentCoupon
                    && EbtFoodPayments.Covered(state, x.LineId) == 0
                    && x.Refund == 0 && x.Cparent == line.Cparent && x.Kitchen == line.Kitchen
                    && x.Bar == line.Bar) : null;
            if (existing is not null)
            {
                accepted = existing.LineId;
                // With kiosk or dual pricing, the scanned Cant and Qty are added to the existing
                // absolute amounts and Totitem becomes their integer sum: Cant 2 plus a scanned 3
                // gives Cant 5 and Totitem 5. Otherwise each merge adds exactly 1 and keeps
                // Totitem, so Cant 2 becomes 3 whatever was scanned.
                return ApplyOffers(state.Lines.Select(x => x.LineId == existing.LineId
                    ? PriceForScan(x with { Cant = Math.Abs(x.Cant) + ((kioskAccumulation || DualPricing.Enabled(state.Header.ValueFeeC)) ? Math.Abs(line.Cant) : 1),
                    Qty = Math.Abs(x.Qty) + ((kioskAccumulation || DualPricing.Enabled(state.Header.ValueFeeC)) ? Math.Abs(line.Qty) : 1),
                    Totitem = (kioskAccumulation || DualPricing.Enabled(state.Header.ValueFeeC)) ? (int)(Math.Abs(x.Cant) + Math.Abs(line.Cant)) : x.Totitem }, state.Header)
                    : x), state.Header);
            }
            // A new line takes the next Noline after the highest one, checked against overflow,
            // and uses it as its own Nparent: Noline 1, 2 and 5 give 6, and an empty sale gives 1.
            var next = state.Lines.Count == 0 ? 1 : checked(state.Lines.Max(x => x.Noline) + 1);
            // Typetrans is copied from the header so the line follows the current TransactionType.
            var fresh = PriceForScan(line with { Typetrans = state.Header.TransactionType, Noline = next, Nparent = next }, state.Header);
            accepted = fresh.LineId;
            return ApplyOffers(state.Lines.Append(fresh), state.Header);
        });
        return accepted;
    }

    /// <summary>
    /// Adds a fully formed line; a LineId already present throws, and Noline becomes the next after
    /// the highest while Nparent is kept as supplied.
    /// </summary>
    public Task AddAsync(DetailLine line) => MutateAsync(state =>
    {
        if (state.Lines.Any(x => x.LineId == line.LineId)) throw new InvalidOperationException("This line already exists.");
        var next = state.Lines.Count == 0 ? 1 : state.Lines.Max(x => x.Noline) + 1;
        var added = PriceForScan(line with { Typetrans = state.Header.TransactionType, Noline = next }, state.Header);
        return ApplyOffers(state.Lines.Append(added), state.Header);
    });

    /// <summary>
    /// Adds quantity separate single-unit lines of one product, each priced by the split offer
    /// according to how many lines of that product Id the sale already holds.
    /// </summary>
    public Task AddSplitOfferAsync(DetailLine prototype, PosSplitOffer offer, int quantity,
        decimal? firstPrice = null, decimal? firstVprice = null) => MutateAsync(state =>
    {
        // Both a quantity outside 1 to 99 and a nonzero Deli raise ArgumentOutOfRangeException for
        // quantity.
        if (quantity is < 1 or > 99 || prototype.Deli != 0)
            throw new ArgumentOutOfRangeException(nameof(quantity));
        var result = state.Lines.ToList();
        var existingCount = result.Count(x => x.Id == prototype.Id);
        var next = result.Count == 0 ? 1 : result.Max(x => x.Noline) + 1;
        for (var i = 0; i < quantity; i++)
        {
            // Unit i is priced at offer.NextPrice(existingCount + i), so with 2 lines present and
            // quantity 3 the prices come from NextPrice(2), (3) and (4). A given firstPrice or
            // firstVprice replaces only the first unit's value, as an absolute value.
            var price = i == 0 && firstPrice.HasValue ? Math.Abs(firstPrice.Value) : offer.NextPrice(existingCount + i);
            var line = prototype with
            {
                LineId = Guid.NewGuid(), Noline = next + i, Nparent = next + i, Cant = 1, Qty = 1,
                Totitem = 1, Price = price, Vprice = i == 0 && firstVprice.HasValue ? Math.Abs(firstVprice.Value) : price,
                Splitprice = offer.SplitPrice, Apladj = 1, Typetrans = state.Header.TransactionType
            };
            result.Add(PriceForScan(line, state.Header));
        }
        return ApplyOffers(result, state.Header);
    });

    /// <summary>
    /// Sets a whole quantity from 1 to 99 and reprices through PriceForEntry.
    /// </summary>
    public Task ChangeQuantityAsync(Guid id, decimal quantity) => MutateAsync(state =>
    {
        if (quantity <= 0 || quantity > 99 || quantity != decimal.Truncate(quantity)) throw new ArgumentOutOfRangeException(nameof(quantity), "Enter a whole quantity from 1 to 99.");
        // Single throws when the id is missing or appears twice.
        var line = state.Lines.Single(x => x.LineId == id);
        // Refused for lines with nonzero Borrador, Deal or Deli, modifier children, a Splitprice
        // containing '/', department cash movements and department coupons.
        if (line.Borrador != 0 || line.Deal != 0 || line.Deli != 0 || line.ModifierParentId != Guid.Empty
            || line.Splitprice.Contains('/') || DepartmentCash.IsMovement(line) || line.DepartmentCoupon)
            throw new InvalidOperationException("This line does not allow a quantity change.");
        // Cant, Qty and Apladj take the quantity at 4 places via Numeric, and Totitem takes its
        // integer value.
        return ApplyOffers(state.Lines.Select(x => x.LineId == id
            ? PriceForEntry(x with { Cant = Pos01Calculator.Numeric(quantity, 4), Qty = Pos01Calculator.Numeric(quantity, 4), Apladj = Pos01Calculator.Numeric(quantity, 4), Totitem = (int)quantity }, state.Header)
            : x), state.Header);
    });

    public Task ChangePriceAsync(Guid id, decimal price) => MutateAsync(state =>
    {
        var line = state.Lines.Single(x => x.LineId == id);
        // Also refused for any line during an eWIC sale, and for lines with nonzero Borrador, Deal
        // or Deli.
        if (line.Borrador != 0 || line.Deal != 0 || line.Deli != 0 || state.Header.EwicSale != 0) throw new InvalidOperationException("This line does not allow a price change.");
        // The two-decimal rule compares the price with its own two-place Numeric value, so 1.25
        // passes and 1.255 fails; the price must also be at least the absolute cost.
        if (price < Math.Abs(line.Cost) || price < 0 || price > 99999999.99m || price != Pos01Calculator.Numeric(price, 2)) throw new InvalidOperationException("Price must not be below cost and must have at most two decimal places.");
        return ApplyOffers(state.Lines.Select(x => x.LineId == id ? PriceForEntry(x with { Price = price }, state.Header) : x), state.Header);
    });

    /// <summary>
    /// Replaces price, Fs, Wic and Tax1 from a choice and reprices the line.
    /// </summary>
    public Task OverrideSalePriceAsync(Guid id, PriceOverrideChoice choice) => MutateAsync(state =>
    {
        var line = state.Lines.Single(x => x.LineId == id);
        // The choice validates itself against the line cost before the line checks run, and it
        // must name the line's item Id.
        choice.Validate(line.Cost);
        if (line.Id != choice.ItemId || line.Borrador != 0 || line.Deal != 0 || line.Deli != 0
            || state.Header.EwicSale != 0 || state.Header.ReceiptOrigin is not null
            || DepartmentCash.IsMovement(line) || line.DepartmentCoupon)
            throw new InvalidOperationException("This line does not allow a price override.");
        // The first tax slot's value, rate and taxable amount are zeroed before PriceForEntry
        // recalculates the line with the chosen Tax1.
        var changed = line with
        {
            Price = choice.Price,
            Fs = choice.Foodstamp,
            Wic = choice.Wic,
            Tax1 = choice.Tax1,
            Taxvalue1 = 0,
            Taxrate1 = 0,
            Taxable1 = 0
        };
        return ApplyOffers(state.Lines.Select(x => x.LineId == id ? PriceForEntry(changed, state.Header) : x), state.Header);
    });

    public Task DiscountAsync(Guid selected, int percent, bool wholeSale) => MutateAsync(state =>
    {
        // For each affected line, Discamt becomes that percentage of the extension recalculated
        // with Discamt 0, kept to 5 places. A Priceext of 12.50 at 10 percent gives 1.25, and the
        // line is then recalculated.
        if (percent is < 0 or > 99) throw new ArgumentOutOfRangeException(nameof(percent), "Enter a whole percentage from 0 to 99.");
        var selectedLine = state.Lines.Single(x => x.LineId == selected);
        // The selected line must have Borrador 0 and Deal 0, with no eWIC sale running, even for a
        // whole-sale discount. Only a single-line discount refuses movements and department
        // coupons; a whole-sale one skips them.
        if (selectedLine.Borrador != 0 || selectedLine.Deal != 0 || state.Header.EwicSale != 0
            || (!wholeSale && (DepartmentCash.IsMovement(selectedLine) || selectedLine.DepartmentCoupon)))
            throw new InvalidOperationException("Select an active item before applying a discount.");
        // Offers are not re-applied after a discount, unlike quantity or price edits. The percent
        // replaces the line's earlier one, so it is taken from the extension without that earlier
        // Discamt.
        return state.Lines.Select(line => line.Borrador != 0 || DepartmentCash.IsMovement(line) || line.DepartmentCoupon || (!wholeSale && line.LineId != selected) ? line
            : Pos01Calculator.CalculateLine(line with { Discountp = percent, Discamt = Pos01Calculator.Numeric(Pos01Calculator.CalculateLine(line with { Discamt = 0 }, state.Header).Priceext * percent / 100m, 5) }, state.Header)).ToArray();
    });

    /// <summary>
    /// Recalculates only the selected line, with no customer, department or offer pass.
    /// </summary>
    public Task CouponAsync(Guid selected, decimal amount) => MutateAsync(state =>
    {
        // The amount runs from 0.00 to 99.99 with at most two decimals; lines with Aplcant or
        // Aplvalue set, movements, department coupons and lines with nonzero Borrador are refused.
        if (amount < 0 || amount > 99.99m || amount != Pos01Calculator.Numeric(amount, 2)) throw new ArgumentOutOfRangeException(nameof(amount), "Enter a coupon from 0.00 to 99.99.");
        var selectedLine = state.Lines.Single(x => x.LineId == selected);
        if (selectedLine.Borrador != 0 || state.Header.EwicSale != 0 || selectedLine.Aplcant != 0 || selectedLine.Aplvalue != 0 || DepartmentCash.IsMovement(selectedLine) || selectedLine.DepartmentCoupon)
            throw new InvalidOperationException("Select an active item outside an eWIC allocation.");
        return state.Lines.Select(x => x.LineId == selected ? Pos01Calculator.CalculateLine(x with { Coupon = amount }, state.Header) : x).ToArray();
    });

    /// <summary>
    /// Clears every tax flag, rate, taxable amount and value on lines with Borrador 0 and resets
    /// Vprice to Price before recalculating; other lines are kept, and offers are not recomputed.
    /// </summary>
    public Task RemoveSaleTaxAsync() => MutateAsync(state =>
    {
        if (state.Header.EwicSale != 0) throw new InvalidOperationException("Finish the eWIC workflow before changing sale taxes.");
        return state.Lines.Select(line => line.Borrador == 0 ? Pos01Calculator.CalculateLine(line with
        {
            Tax1 = 0, Tax2 = 0, Tax3 = 0, Tax4 = 0, Tax5 = 0,
            Taxable = 0, Taxrate = 0, Taxvalue = 0,
            Taxable1 = 0, Taxable2 = 0, Taxable3 = 0, Taxable4 = 0, Taxable5 = 0,
            Taxrate1 = 0, Taxrate2 = 0, Taxrate3 = 0, Taxrate4 = 0, Taxrate5 = 0,
            Taxvalue1 = 0, Taxvalue2 = 0, Taxvalue3 = 0, Taxvalue4 = 0, Taxvalue5 = 0,
            Vprice = line.Price
        }, state.Header) : line).ToArray();
    });

    /// <summary>
    /// Trimmed and upper-cased with the invariant culture before the 1-to-50 length check, so "
    /// fries " is stored as "FRIES"; nothing is repriced.
    /// </summary>
    public Task ChangeDescriptionAsync(Guid selected, string description) => MutateAsync(state =>
    {
        var text = description.Trim().ToUpperInvariant();
        if (text.Length == 0 || text.Length > 50) throw new ArgumentException("Enter a description of 1 to 50 characters.", nameof(description));
        if (state.Lines.Single(x => x.LineId == selected).Borrador != 0)
            throw new InvalidOperationException("Select an active item to change its description.");
        return state.Lines.Select(x => x.LineId == selected ? x with { Descrip = text } : x).ToArray();
    });

    /// <summary>
    /// Empties an unpaid sale and returns it to TransactionType 1 with counter service, clearing
    /// return, customer, loyalty, order, restaurant, store-credit and kiosk fields. It still passes
    /// MutateStateAsync's checks and raises Revision.
    /// </summary>
    public Task ResetTrialAsync() => MutateStateAsync(state => { SuspendedSaleRules.RequireUnpaid(state); return state with { Lines = Array.Empty<DetailLine>(), Header = state.Header with { TransactionType = 1, ReturnReceipt = null, Customer = null, Loyalty = null, Order = null, Restaurant = null, ReceiptOrigin = null, StoreCredit = null, LegacyOrder = null, OrderKitchenLines = null, KioskOrder = false, KioskOrderName = null, KioskDailyNumber = null, OrderTip = 0, Service = SaleService.Counter } }; });

    /// <summary>
    /// Allowed only on an empty sale with no eWIC sale; enabled sets TransactionType 2, otherwise
    /// 1, and the return receipt, receipt origin and store credit are cleared either way.
    /// </summary>
    public Task SetReturnModeAsync(bool enabled) => MutateStateAsync(state =>
    {
        if (state.Lines.Count != 0 || state.Header.EwicSale != 0)
            throw new InvalidOperationException("Start an empty sale before changing Sale / Return mode.");
        return state with { Header = state.Header with { TransactionType = enabled ? 2 : 1, ReturnReceipt = null, ReceiptOrigin = null, StoreCredit = null } };
    });

    /// <summary>
    /// Moving to a customer with a different Id is refused while an active On Account tender
    /// exists; choosing the same customer again is allowed.
    /// </summary>
    public Task SelectCustomerAsync(PosCustomer customer, Guid? selectedLine) => MutateStateAsync(state =>
    {
        CustomerDiscount.Validate(customer);
        if (state.Header.Customer?.Id != customer.Id && state.Header.Tenders?.Active.Any(x => x.Kind == TenderKind.Account) == true)
            throw new InvalidOperationException("Remove the existing On Account payment before choosing a different customer.");
        if (state.Header.EwicSale != 0)
            throw new InvalidOperationException("Complete the eWIC workflow before changing the customer discount.");
        var header = state.Header with { Customer = customer };
        // A customer without a positive discount only clears Discountp and Discamt on the selected
        // line when its Borrador is 0. A positive discount runs CustomerDiscount.Apply on every
        // line with the new header.
        var lines = state.Lines.Select(line => customer.DiscountPercent <= 0
            ? line.LineId == selectedLine && line.Borrador == 0 ? Pos01Calculator.CalculateLine(line with { Discountp = 0, Discamt = 0 }, header) : line
            : CustomerDiscount.Apply(line, header)).ToArray();
        return state with { Header = header, Lines = lines };
    });

    /// <summary>
    /// Once store credit is applied, only a voucher with the same Code, TargetId and Issue may be
    /// selected; removing it with null is refused too.
    /// </summary>
    public Task SelectStoreCreditAsync(StoreCreditVoucher voucher) => MutateStateAsync(state =>
    {
        if (StoreCredits.Applied(state) > 0 && (voucher is null || state.Header.StoreCredit is not { } current || current.Code != voucher.Code || current.TargetId != voucher.TargetId || current.Issue != voucher.Issue))
            throw new InvalidOperationException("Remove the entered Store Credit payment before choosing another voucher.");
        if (voucher is not null)
        {
            StoreCredits.Validate(voucher, state.Header.Station);
            // An issuing voucher needs TransactionType 2 and a redeeming one any other type; a
            // redeeming voucher's ObservedBalance must still cover the amount already applied.
            if (voucher.Issue != (state.Header.TransactionType == 2))
                throw new InvalidOperationException("The voucher does not match this sale or return.");
            if (!voucher.Issue && voucher.ObservedBalance < StoreCredits.Applied(state))
                throw new InvalidOperationException("This voucher's balance changed. Review its entered payment.");
        }
        return state with { Header = state.Header with { StoreCredit = voucher } };
    });

    /// <summary>
    /// Changing or removing the member is refused while an active Reward tender exists.
    /// </summary>
    public Task SelectLoyaltyAsync(LoyaltySelection selection) => MutateStateAsync(state =>
    {
        if (state.Header.Loyalty?.Member.Id != selection?.Member.Id && state.Header.Tenders?.Active.Any(x => x.Kind == TenderKind.Reward) == true)
            throw new InvalidOperationException("Remove the Point Reward payment before changing or removing its member.");
        if (selection is not null)
        {
            PosLoyalty.Validate(selection);
            // Excluded department ids are deduplicated and sorted, so [5, 2, 5] is stored as [2,
            // 5].
            selection = selection with
            {
                Terms = selection.Terms with
                {
                    ExcludedDepartmentIds = selection.Terms.ExcludedDepartmentIds.Distinct().OrderBy(x => x).ToArray()
                }
            };
        }
        return state with { Header = state.Header with { Loyalty = selection } };
    });

    /// <summary>
    /// Fills an empty return sale from chosen receipt lines and records which sold line each return
    /// line claims.
    /// </summary>
    public Task AddReceiptReturnAsync(string reference, IReadOnlyList<(ReceiptSaleLine Sold, PosProduct Product)> selected,
        ReturnReceipt source) => MutateStateAsync(state =>
    {
        // Needs TransactionType 2, no lines, at least one selection, and each receipt Row chosen
        // at most once.
        if (state.Header.TransactionType != 2 || state.Lines.Count != 0 || selected.Count == 0)
            throw new InvalidOperationException("Select receipt items for an empty return sale.");
        if (selected.Select(x => x.Sold.Row).Distinct().Count() != selected.Count)
            throw new InvalidOperationException("A receipt line can only be selected once.");
        var receipt = source;
        // References are compared after normalizing both through ReceiptReturnTracking.Reference,
        // and each selected sold line must be among the receipt's lines.
        if (ReceiptReturnTracking.Reference(receipt.Reference) != ReceiptReturnTracking.Reference(reference)
            || selected.Any(x => !receipt.Lines.Contains(x.Sold)))
            throw new InvalidOperationException("The selected items do not belong to this receipt.");
        // The receipt's lines are copied into a new read-only array before the origin stores them.
        receipt = receipt with { Lines = Array.AsReadOnly(receipt.Lines.ToArray()) };
        var header = state.Header with { ReturnReceipt = ReceiptReturnTracking.Reference(reference) };
        // Return lines are numbered 1 to n in selection order; claim i pairs the SoldKey of
        // selection i with returned[i].
        var returned = selected.Select((x, i) => ReceiptReturn.CreateLine(x.Sold, x.Product, header) with { Noline = i + 1 }).ToArray();
        var origin = new ReceiptReturnOrigin(receipt, selected.Select((x, i) => new ReceiptReturnClaim(
            ReceiptReturnTracking.SoldKey(x.Sold), returned[i])).ToArray());
        return state with { Header = header with { ReceiptOrigin = origin }, Lines = returned };
    });

    /// <summary>
    /// The line and every line with Borrador 0 whose ModifierRootId equals its LineId go through
    /// CancelledModifierLine, and then offers are recomputed.
    /// </summary>
    public Task VoidAsync(Guid id) => MutateAsync(state =>
    {
        var selected = state.Lines.Single(x => x.LineId == id);
        // Only a non-Deal root line with Borrador 0 and Nosaver 1 can be cancelled; modifier
        // children are refused.
        if (selected.Borrador != 0 || selected.Deal != 0 || selected.Nosaver != 1 || selected.ModifierParentId != Guid.Empty)
            throw new InvalidOperationException("Remove the complete configured item to change its options.");
        var changed = state.Lines.Select(x => x.LineId == id || (x.Borrador == 0 && x.ModifierRootId == id) ? CancelledModifierLine(x) : x);
        return ApplyOffers(changed, state.Header);
    });

    /// <summary>
    /// Keeps LineId, Id and numbering but sets Borrador to 1 and zeroes or empties every amount,
    /// quantity, tax and Apl field. At most the first 20 characters of the description follow the
    /// prefix, trimmed: "CHEESEBURGER DELUXE WITH FRIES" becomes "** VOID **CHEESEBURGER DELUXE".
    /// </summary>
    private static DetailLine CancelledModifierLine(DetailLine row) => row with
    {
        Descrip = "** VOID **" + row.Descrip[..Math.Min(20, row.Descrip.Length)].Trim(),
        Borrador = 1,
        Coupon = 0,
        Discount = 0,
        Discamt = 0,
        Cant = 0,
        Price = 0,
        Vprice = 0,
        Priceext = 0,
        Vpriceext = 0,
        Totitem = 0,
        Kitchen = 0,
        Bar = 0,
        Mixmatch = 0,
        Refund = 0,
        Cost = 0,
        Costext = 0,
        Taxable = 0,
        Taxrate = 0,
        Taxvalue = 0,
        Nonvat = 0,
        Vat = 0,
        Nonetax = 0,
        Taxrate1 = 0,
        Taxrate2 = 0,
        Taxrate3 = 0,
        Taxrate4 = 0,
        Taxrate5 = 0,
        Fs = 0,
        Wic = 0,
        Fsvalue = 0,
        Wicvalue = 0,
        Taxvalue1 = 0,
        Taxvalue2 = 0,
        Taxvalue3 = 0,
        Taxvalue4 = 0,
        Taxvalue5 = 0,
        Tax1 = 0,
        Tax2 = 0,
        Tax3 = 0,
        Tax4 = 0,
        Tax5 = 0,
        Taxable1 = 0,
        Taxable2 = 0,
        Taxable3 = 0,
        Taxable4 = 0,
        Taxable5 = 0,
        Aplid = "",
        Aplno = "",
        Aplcat = "",
        Aplsub = "",
        Aplunit = "",
        Aplsize = "",
        Aplcatname = "",
        Aplsubname = "",
        Aplname = "",
        Aplvalue = 0,
        Aplcant = 0,
        Apladj = 0,
        Idcontdep = 0,
        Qcontdep = 0,
        Qtcontdep = 0,
        Vcontdep = 0,
        Tcontdep = 0
    };

    /// <summary>
    /// For edits that replace only the line list; the header comes from the state the callback
    /// received.
    /// </summary>
    private Task MutateAsync(Func<SaleSnapshot, IReadOnlyList<DetailLine>> change) =>
        MutateStateAsync(state => state with { Lines = change(state) });

    private async Task MutateStateAsync(Func<SaleSnapshot, SaleSnapshot> change)
    {
        await gate.WaitAsync();
        try
        {
            var previous = Current;
            string status = previous.Header.Status;
            // Edits need Open or Tendering status and are refused once an approved eWIC or
            // external WIC payment is applied.
            if (status is not "Open" and not "Tendering")
                throw new InvalidOperationException("Complete the current checkout before editing items.");
            if (EwicPayments.HasApplied(previous))
                throw new InvalidOperationException("Finish the sale before editing items covered by an approved eWIC payment.");
            if (ExternalWicPayments.HasApplied(previous))
                throw new InvalidOperationException("Finish the sale or remove the external WIC entry before editing its items.");
            // Department cash and coupon rules are checked both before and after the change, so an
            // edit can neither start from nor produce a sale that breaks them.
            DepartmentCash.Validate(previous);
            DepartmentCoupons.Validate(previous);
            // The callback receives EbtFoodPayments.ForItemEdit(previous), not Current. Its result
            // gets dual-pricing prices captured, then EBT food payments reconciled against
            // previous, then tenders reconciled.
            var changed = TenderCheckout.ReconcileItems(EbtFoodPayments.ReconcileItems(
                previous, DualPricing.CapturePrices(change(EbtFoodPayments.ForItemEdit(previous)))));
            DepartmentCash.Validate(changed);
            DepartmentCoupons.Validate(changed);
            // Revision rises by one per edit; expectedRevision checks elsewhere compare against
            // this number.
            var next = changed with { Header = changed.Header with { Revision = checked(previous.Header.Revision + 1) } };
            await Task.Run(() => store.Commit(previous, next, Guid.NewGuid()));
            Current = next;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Same no-op test and commit as tender acceptance, under the caller's operationId.
    /// </summary>
    public async Task ConfirmDepartmentCouponBalanceAsync(Guid operationId)
    {
        await gate.WaitAsync();
        try
        {
            var previous = Current;
            var next = TenderCheckout.ConfirmDepartmentCouponBalance(previous, operationId, DateTimeOffset.UtcNow);
            if (ReferenceEquals(previous, next)) return;
            await Task.Run(() => store.Commit(previous, next, operationId));
            Current = next;
        }
        finally { gate.Release(); }
    }

    public async Task ConfirmBalancedCashMovementsAsync(Guid operationId)
    {
        await gate.WaitAsync();
        try
        {
            var previous = Current;
            var next = TenderCheckout.ConfirmBalancedCashMovements(
                previous, operationId, DateTimeOffset.UtcNow);
            if (ReferenceEquals(previous, next)) return;
            await Task.Run(() => store.Commit(previous, next, operationId));
            Current = next;
        }
        finally { gate.Release(); }
    }
}
