/*
 * Builds, edits and resizes products with modifier options: a root line, child option lines, and
 * extra lines for options counted more than once. It also carries kiosk order numbers and names,
 * the legacy named-order save journal, original-suspension recovery and Jalrera payment steps.
 * Modifier changes run through MutateAsync. New children are numbered after the sale's highest
 * Noline and point at their parent's Noline through Nparent; they are priced by PriceForScan when
 * new and PriceForEntry when resized. Children no longer chosen are replaced by
 * CancelledModifierLine. Edits carrying an expected revision throw SaleConflictException once the
 * sale has moved on.
 */
namespace OblaRo.Core;

public sealed partial class CartSession
{
    /// <summary>
    /// The root keeps its line and number, its old active children are cancelled, and the newly
    /// configured children are appended at the end.
    /// </summary>
    public Task ChangeKioskModifiersAsync(Guid lineId, PosModifierCatalog catalog, IReadOnlyList<string> selected,
        long expectedRevision) => MutateAsync(state =>
    {
        if (state.Header.Revision != expectedRevision)
            throw new SaleConflictException("Your order was updated. Review it before changing its options.");
        // Same lock as RequireKioskExtrasEditable; a null Tenders or Cash record counts as nothing
        // received.
        if (state.Header.Status is not "Open" || state.Header.TransactionType != 1 ||
            state.Header.Tenders?.Active.Count > 0 || state.Header.Cash?.Received > 0 ||
            JalreraPayments.Pending(state) is not null || EwicPayments.Pending(state) is not null ||
            state.Header.EwicSale != 0 || state.Header.Order is not null ||
            state.Header.LegacyOrder is not null || state.Header.ReceiptOrigin is not null ||
            EwicPayments.HasApplied(state) || ExternalWicPayments.HasApplied(state) || EbtFoodPayments.HasApplied(state))
            throw new InvalidOperationException("Finish or cancel the current payment before changing options.");
        // The root must have Borrador 0 and no modifier parent, match the catalog's ProductId,
        // have Nosaver 1 and have no Deal, Deli or Refund.
        var root = state.Lines.SingleOrDefault(x => x.LineId == lineId && x.Borrador == 0 && x.ModifierParentId == Guid.Empty)
            ?? throw new InvalidOperationException("This item is no longer in the order.");
        if (root.Id != catalog.ProductId || root.Nosaver != 1 || root.Deal != 0 || root.Deli != 0 || root.Refund != 0)
            throw new InvalidOperationException("This item does not allow option changes.");
        // CreateLines returns the root first, which is skipped; each child's Nparent is looked up
        // from an earlier entry, so a child listed before its parent makes the lookup throw. With
        // highest Noline 7 and root Noline 3, child A becomes 8 with Nparent 3, and its child B
        // becomes 9 with Nparent 8.
        var configured = PosModifiers.CreateLines(root, root.Noline, catalog, selected);
        var next = checked(state.Lines.Max(x => x.Noline) + 1);
        var parents = new Dictionary<Guid, int> { [root.LineId] = root.Noline };
        var children = new List<DetailLine>();
        foreach (var child in configured.Skip(1))
        {
            var fresh = child with { Noline = next++, Nparent = parents[child.ModifierParentId] };
            parents.Add(fresh.LineId, fresh.Noline);
            children.Add(PriceForScan(fresh, state.Header));
        }

        // The root's ModifierRootId is set to its own LineId; only children with Borrador 0 under
        // it are cancelled, here without the ModifierRemovedByEdit flag.
        var replacement = state.Lines.Select(x => x.LineId == lineId
            ? root with { ModifierRootId = lineId }
            : x.Borrador == 0 && x.ModifierRootId == lineId && x.ModifierParentId != Guid.Empty
                ? CancelledModifierLine(x)
                : x).ToList();
        replacement.AddRange(children);
        return ApplyOffers(replacement, state.Header);
    });

    /// <summary>
    /// Adds quantity single-unit configured products, each with a fresh root LineId, and returns
    /// the last root's id.
    /// </summary>
    public async Task<Guid> AddKioskConfiguredProductsAsync(DetailLine prototype, PosModifierCatalog catalog,
        IReadOnlyList<string> selected, int quantity, PosSplitOffer offer = null)
    {
        // Checked before the gate, so bad input fails without touching the sale.
        if (quantity is < 1 or > 99 || prototype.Deli != 0)
            throw new ArgumentOutOfRangeException(nameof(quantity));
        Guid accepted = Guid.Empty;
        await MutateAsync(state =>
        {
            var result = state.Lines.ToList();
            int next = result.Count == 0 ? 1 : checked(result.Max(x => x.Noline) + 1);
            int existingCount = result.Count(x => x.Id == prototype.Id);
            for (int i = 0; i < quantity; i++)
            {
                // The first unit keeps the prototype's Price and Vprice. Later units take
                // offer.NextPrice(existingCount + i) when an offer is given, so with one line of
                // this Id present and quantity 3 the prices are the prototype's, NextPrice(2) and
                // NextPrice(3).
                decimal price = i > 0 && offer is not null ? offer.NextPrice(existingCount + i) : prototype.Price;
                var root = prototype with
                {
                    LineId = Guid.NewGuid(), Cant = 1, Qty = 1, Totitem = 1, Apladj = 1, Price = price,
                    Vprice = i > 0 && offer is not null ? price : prototype.Vprice,
                    Typetrans = state.Header.TransactionType
                };
                // next advances by the number of lines each product produced, so consecutive
                // products never share a Noline.
                var configured = PosModifiers.CreateLines(root, next, catalog, selected);
                result.AddRange(configured.Select(x => PriceForScan(x, state.Header)));
                next = checked(next + configured.Count);
                accepted = root.LineId;
            }
            return ApplyOffers(result, state.Header);
        });
        return accepted;
    }

    /// <summary>
    /// No counts, or prepared counts all equal to 1, take the plain path with the prepared catalog
    /// and keys; only the extra-line path also requires Refund 0.
    /// </summary>
    public Task<Guid> AddKioskConfiguredProductsAsync(DetailLine prototype, PosModifierCatalog catalog,
        IReadOnlyList<string> selected, int quantity, IReadOnlyDictionary<string, int> counts,
        IReadOnlyDictionary<string, decimal> regularPrices, PosSplitOffer offer = null)
    {
        if (counts is null) return AddKioskConfiguredProductsAsync(prototype, catalog, selected, quantity, offer);
        var selection = KioskModifierExtras.Prepare(catalog, selected, counts, regularPrices);
        if (selection.Counts.Values.All(count => count == 1))
            return AddKioskConfiguredProductsAsync(prototype, selection.Catalog, selection.Keys, quantity, offer);
        if (quantity is < 1 or > 99 || prototype.Deli != 0 || prototype.Refund != 0)
            throw new ArgumentOutOfRangeException(nameof(quantity));
        return AddKioskExtraLinesAsync(prototype, selection, quantity, offer);
    }

    /// <summary>
    /// Same unit loop and pricing as the plain kiosk add, but the lines come from
    /// KioskModifierExtras and the kiosk lock is checked inside the gated edit.
    /// </summary>
    private async Task<Guid> AddKioskExtraLinesAsync(DetailLine prototype, KioskModifierExtras.Selection selection,
        int quantity, PosSplitOffer offer)
    {
        Guid accepted = Guid.Empty;
        await MutateAsync(state =>
        {
            RequireKioskExtrasEditable(state);
            var result = state.Lines.ToList();
            int next = result.Count == 0 ? 1 : checked(result.Max(row => row.Noline) + 1);
            int existingCount = result.Count(row => row.Id == prototype.Id);
            for (int i = 0; i < quantity; i++)
            {
                decimal price = i > 0 && offer is not null ? offer.NextPrice(existingCount + i) : prototype.Price;
                var root = prototype with
                {
                    LineId = Guid.NewGuid(), Cant = 1, Qty = 1, Totitem = 1, Apladj = 1, Price = price,
                    Vprice = i > 0 && offer is not null ? price : prototype.Vprice,
                    Typetrans = state.Header.TransactionType
                };
                var configured = KioskModifierExtras.CreateLines(root, next, selection);
                result.AddRange(configured.Select(row => PriceForScan(row, state.Header)));
                next = checked(next + configured.Count);
                accepted = root.LineId;
            }
            return ApplyOffers(result, state.Header);
        });
        return accepted;
    }

    /// <summary>
    /// Without counts, the plain edit is refused when the root already has extras. The extras test
    /// reads Current before the gate; the revision is checked again inside the edit.
    /// </summary>
    public Task ChangeKioskModifiersAsync(Guid lineId, PosModifierCatalog catalog, IReadOnlyList<string> selected,
        long expectedRevision, IReadOnlyDictionary<string, int> counts, IReadOnlyDictionary<string, decimal> regularPrices)
    {
        if (counts is null)
        {
            if (KioskModifierExtras.HasExtrasForRoot(Current, lineId))
                throw new InvalidOperationException("Reopen this item to retain and review its extra quantities before saving.");
            return ChangeKioskModifiersAsync(lineId, catalog, selected, expectedRevision);
        }
        var selection = KioskModifierExtras.Prepare(catalog, selected, counts, regularPrices);
        // The plain edit is used only when every count is 1 and no extras exist yet, so dropping
        // existing extras takes the extras path below.
        if (selection.Counts.Values.All(count => count == 1) && !KioskModifierExtras.HasExtrasForRoot(Current, lineId))
            return ChangeKioskModifiersAsync(lineId, selection.Catalog, selection.Keys, expectedRevision);

        return MutateAsync(state =>
        {
            if (state.Header.Revision != expectedRevision)
                throw new SaleConflictException("Your order was updated. Review it before changing its options.");
            RequireKioskExtrasEditable(state);
            var root = PosModifierEditing.RequireRoot(state, lineId);
            if (root.Refund != 0)
                throw new InvalidOperationException("This item does not allow option changes.");
            KioskModifierExtras.SelectedKeys(state, lineId);
            var configured = KioskModifierExtras.CreateLines(root, root.Noline, selection);
            var next = checked(state.Lines.Max(row => row.Noline) + 1);
            var parents = new Dictionary<Guid, int> { [root.LineId] = root.Noline };
            var children = new List<DetailLine>();
            foreach (var child in configured.Skip(1))
            {
                var fresh = child with { Noline = next++, Nparent = parents[child.ModifierParentId] };
                parents.Add(fresh.LineId, fresh.Noline);
                children.Add(PriceForScan(fresh, state.Header));
            }

            // Same numbering and cancellation as the plain edit, except that cancelled children
            // are flagged ModifierRemovedByEdit.
            var replacement = state.Lines.Select(row => row.LineId == lineId
                ? root with { ModifierRootId = lineId }
                : row.Borrador == 0 && row.ModifierRootId == lineId && row.ModifierParentId != Guid.Empty
                    ? CancelledModifierLine(row) with { ModifierRemovedByEdit = true }
                    : row).ToList();
            replacement.AddRange(children);
            return ApplyOffers(replacement, state.Header);
        });
    }

    /// <summary>
    /// Resize returns the sale's lines in order; rows not equal by record value to the row at the
    /// same index are repriced with PriceForEntry before offers run.
    /// </summary>
    public Task ChangeKioskModifierQuantityAsync(Guid lineId, int quantity, long expectedRevision) =>
        MutateAsync(state =>
        {
            if (state.Header.Revision != expectedRevision)
                throw new SaleConflictException("Your order was updated. Review it before changing its quantity.");
            RequireKioskExtrasEditable(state);
            if (PosModifierEditing.RequireRoot(state, lineId).Refund != 0)
                throw new InvalidOperationException("This item does not allow a quantity change.");
            var resized = KioskModifierExtras.Resize(state, lineId, quantity);
            var changed = resized.Where((row, index) => row != state.Lines[index]).Select(row => row.LineId).ToHashSet();
            return ApplyOffers(resized.Select(row => changed.Contains(row.LineId) ? PriceForEntry(row, state.Header) : row), state.Header);
        });

    /// <summary>
    /// Needs an Open sale with TransactionType 1, no active tenders or received cash, no pending
    /// Jalrera or eWIC payment, and no EwicSale. It also needs no named order, legacy order or
    /// receipt origin, and no applied eWIC, external WIC or EBT food payment.
    /// </summary>
    private static void RequireKioskExtrasEditable(SaleSnapshot state)
    {
        if (state.Header.Status is not "Open" || state.Header.TransactionType != 1 ||
            state.Header.Tenders?.Active.Count > 0 || state.Header.Cash?.Received > 0 ||
            JalreraPayments.Pending(state) is not null || EwicPayments.Pending(state) is not null ||
            state.Header.EwicSale != 0 || state.Header.Order is not null ||
            state.Header.LegacyOrder is not null || state.Header.ReceiptOrigin is not null ||
            EwicPayments.HasApplied(state) || ExternalWicPayments.HasApplied(state) ||
            EbtFoodPayments.HasApplied(state))
            throw new InvalidOperationException("Finish or cancel the current payment before changing kiosk extras.");
    }

    /// <summary>
    /// A sale that already has a number is left alone, so repeated calls keep the first one.
    /// Otherwise the sale must be unpaid, TransactionType 1 and have a line with Borrador 0. The
    /// number is reserved before the commit, which raises Revision by one.
    /// </summary>
    public async Task AssignKioskDailyNumberAsync(DateOnly day)
    {
        await gate.WaitAsync();
        try
        {
            var previous = Current;
            if (previous.Header.KioskDailyNumber is not null) return;
            SuspendedSaleRules.RequireUnpaid(previous);
            if (!previous.Lines.Any(x => x.Borrador == 0) || previous.Header.TransactionType != 1)
                throw new InvalidOperationException("Add items before assigning an order number.");
            if (store is not IKioskDailyOrderNumbers numbers)
                throw new InvalidOperationException("Order numbering is unavailable.");
            var assigned = await Task.Run(() => numbers.ReserveKioskOrderNumber(previous, day));
            var next = previous with
            {
                Header = previous.Header with
                {
                    KioskDailyNumber = assigned,
                    Revision = checked(previous.Header.Revision + 1)
                }
            };
            await Task.Run(() => store.Commit(previous, next, Guid.NewGuid()));
            Current = next;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// As a state edit this also passes MutateStateAsync's status checks; KioskOrders.OrderName
    /// builds the stored name from the flag and input.
    /// </summary>
    public Task SetKioskOrderNameAsync(bool required, string name) => MutateStateAsync(state =>
    {
        SuspendedSaleRules.RequireUnpaid(state);
        return state with { Header = state.Header with { KioskOrderName = KioskOrders.OrderName(required, name) } };
    });

    /// <summary>
    /// A validated tip replaces any earlier OrderTip.
    /// </summary>
    public Task MarkKioskOrderAsync(decimal tip = 0) => MutateStateAsync(state =>
    {
        SuspendedSaleRules.RequireUnpaid(state);
        SaleTips.Validate(tip);
        return state with { Header = state.Header with { KioskOrder = true, OrderTip = tip } };
    });

    /// <summary>
    /// Both legacy-order transitions run as gated state edits with the usual Revision increase.
    /// </summary>
    public Task LoadLegacyOrderAsync(LegacyNamedOrder saved) =>
        MutateStateAsync(current => LegacyNamedOrders.Load(current, saved));

    public Task AppendLegacyOrderAsync(LegacyNamedOrder saved) =>
        MutateStateAsync(current => LegacyNamedOrders.Append(current, saved));

    /// <summary>
    /// Removes the station's pending save through the journal; with none pending it throws, and the
    /// store's result becomes Current.
    /// </summary>
    public async Task AbandonLegacyOrderSaveAsync()
    {
        if (store is not ILegacyNamedOrderStore disk)
            throw new InvalidOperationException("The original order journal is unavailable.");
        await gate.WaitAsync();
        try
        {
            var command = await Task.Run(() => disk.ReadPendingOrderSave(Current.Header.Station))
                ?? throw new InvalidOperationException("No original order save is pending.");
            Current = await Task.Run(() => disk.AbandonOrderSave(command));
        }
        finally { gate.Release(); }
    }

    public Task<SavedOriginalOrder> SaveLegacyOrderAsync(ILegacyNamedOrderGateway gateway,
        CancellationToken cancellation = default) => SaveLegacyOrder(gateway, null, null, cancellation);

    public Task<SavedOriginalOrder> CreateLegacyOrderAsync(ILegacyNamedOrderGateway gateway, string targetId, string name,
        CancellationToken cancellation = default) => SaveLegacyOrder(
            gateway, targetId, NamedOrderRules.Name(name), cancellation);

    /// <summary>
    /// A pending save for the station is resumed as it stands, ignoring targetId and newName;
    /// otherwise a new command is built from Current. BeginOrderSave records the command before the
    /// gateway save, and CompleteOrderSave turns the gateway result into the new Current.
    /// </summary>
    private async Task<SavedOriginalOrder> SaveLegacyOrder(ILegacyNamedOrderGateway gateway, string targetId,
        string newName, CancellationToken cancellation)
    {
        if (store is not ILegacyNamedOrderStore disk)
            throw new InvalidOperationException("The original order journal is unavailable.");
        // A cancelled wait throws before the try, so no permit is released that was never taken.
        await gate.WaitAsync(cancellation);
        try
        {
            var command = await Task.Run(() => disk.ReadPendingOrderSave(Current.Header.Station), cancellation);
            if (command is null)
            {
                DateTimeOffset now = DateTimeOffset.Now;
                command = new LegacyOrderSaveCommand(Guid.NewGuid(), Current, now);
                if (newName is not null)
                {
                    // A new order needs a positive unpaid total. It is validated with Number 1,
                    // then the number the gateway reserves replaces it; the origin also holds the
                    // local date, the time as HH:mm:ss in the invariant culture and the count of
                    // lines with Borrador 0.
                    if (Pos01Calculator.UnpaidTotals(Current.Lines).Total <= 0)
                        throw new InvalidOperationException("Add items with a positive balance before saving a new order.");
                    var proposed = new LegacyNamedOrderOrigin(targetId, newName, 1, DateOnly.FromDateTime(now.LocalDateTime),
                        now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                        new string('0', 64), Current.Lines.Count(x => x.Borrador == 0));
                    command = command with { NewOrder = proposed };
                    gateway.ValidateNamedOrderSave(command);
                    int number = await gateway.ReserveNamedOrderNumberAsync(newName, cancellation);
                    command = command with { NewOrder = proposed with { Number = number } };
                }
            }
            // Runs for both resumed and new commands.
            gateway.ValidateNamedOrderSave(command);
            await Task.Run(() => disk.BeginOrderSave(command), cancellation);
            var saved = await gateway.SaveNamedOrderAsync(command, cancellation);
            // With CancellationToken.None, a cancellation that arrives after the gateway save
            // cannot keep the completion task from starting.
            Current = await Task.Run(() => disk.CompleteOrderSave(command, saved), CancellationToken.None);
            return new SavedOriginalOrder(command, saved);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The store rebuilds the sale from Current and the source; suppressKitchen passes through
    /// unchanged.
    /// </summary>
    public async Task RecoverOriginalSuspensionAsync(OriginalSuspension source, bool suppressKitchen)
    {
        if (store is not IOriginalSuspensionStore disk)
            throw new InvalidOperationException("Original suspension recovery is unavailable.");
        await gate.WaitAsync();
        try
        {
            Current = await Task.Run(() => disk.RecoverOriginalSuspension(Current, source, suppressKitchen));
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Each Jalrera step is a JalreraPayments transition committed through SaveJalreraAsync.
    /// </summary>
    public Task ContinueUnconfirmedJalreraAsync(Guid id, JalreraUnconfirmedContinuation continuation) =>
        SaveJalreraAsync(s => JalreraPayments.ContinueUnconfirmed(s, id, continuation));

    public Task RemoveUnpaidJalreraAsync(Guid id, JalreraPendingRemoval removal) => SaveJalreraAsync(s => JalreraPayments.RemoveUnpaid(s, id, removal));

    public Task BeginJalreraAsync(JalreraPaymentOperation operation) => SaveJalreraAsync(s => JalreraPayments.Begin(s, operation));

    /// <summary>
    /// The sale id and matching operation are read before the gated save; diagnostics run only
    /// after the save succeeds and only when such an operation existed.
    /// </summary>
    public async Task RecordJalreraAsync(Guid id, JalreraPaymentResponse response)
    {
        var saleId = Current.Header.SaleId;
        var operation = Current.Header.JalreraPayments?.SingleOrDefault(x => x.Id == id);
        await SaveJalreraAsync(s => JalreraPayments.Record(s, id, response));
        if (operation is not null) CodePayDiagnostics.Recorded(saleId, operation, response);
    }

    public Task ApplyJalreraAsync(Guid id) => SaveJalreraAsync(s => JalreraPayments.Apply(s, id));

    /// <summary>
    /// Shared commit path for payment transitions, also used by eWIC. The same snapshot back means
    /// no commit, and Revision is not touched here.
    /// </summary>
    private async Task SaveJalreraAsync(Func<SaleSnapshot, SaleSnapshot> transition)
    {
        await gate.WaitAsync();
        try
        {
            var prior = Current;
            var next = transition(prior);
            if (ReferenceEquals(prior, next)) return;
            await Task.Run(() => store.Commit(prior, next, Guid.NewGuid()));
            Current = next;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Voids follow the same path, with the caller supplying the timestamp.
    /// </summary>
    public Task BeginJalreraVoidAsync(Guid paymentId, Guid voidId, string ecrReference, DateTimeOffset now) =>
        SaveJalreraAsync(s => JalreraPaymentVoids.Begin(s, paymentId, voidId, ecrReference, now));

    public Task RecordJalreraVoidResponseAsync(Guid voidId, JalreraPaymentResponse response) =>
        SaveJalreraAsync(s => JalreraPaymentVoids.Record(s, voidId, response));

    public Task ApplyJalreraVoidAsync(Guid voidId, DateTimeOffset now) =>
        SaveJalreraAsync(s => JalreraPaymentVoids.Apply(s, voidId, now));

    /// <summary>
    /// Reconciles a configured product with a new selection, reusing children whose option key is
    /// still chosen so they keep their LineId, Noline and price. The selection is confirmed before
    /// the gate.
    /// </summary>
    public Task UpdateConfiguredProductAsync(Guid rootId, PosModifierCatalog catalog, IReadOnlyList<string> selected,
        long? expectedRevision = null, decimal? quantity = null)
    {
        ArgumentNullException.ThrowIfNull(selected);
        var selection = new PosModifierSelection(catalog, selected);
        var choices = selection.Confirm();
        var configuration = selection.Catalog;

        return MutateAsync(state =>
        {
            if (expectedRevision is { } expected && state.Header.Revision != expected)
                throw new SaleConflictException("The sale changed. Reopen this product's modifiers before saving.");
            DetailLine root = PosModifierEditing.RequireRoot(state, rootId);

            // Quantity defaults to the root's absolute Cant; a different one must be whole, 1 to
            // 99 and allowed by CanChangeQuantity, and the root is then repriced.
            decimal currentQuantity = Math.Abs(root.Cant), selectedQuantity = quantity ?? currentQuantity;
            bool quantityChanged = selectedQuantity != currentQuantity;
            if (quantityChanged && (!PosModifierEditing.CanChangeQuantity(state, rootId)
                || selectedQuantity is < 1 or > 99 || selectedQuantity != decimal.Truncate(selectedQuantity)))
                throw new ArgumentOutOfRangeException(nameof(quantity), "Enter a whole quantity from 1 to 99 for this product.");
            decimal newQuantity = selectedQuantity;
            if (quantityChanged)
                root = PriceForEntry(WithModifierQuantity(root, newQuantity, root.Totitem), state.Header);
            PosModifierEditing.CurrentKeys(state, rootId, configuration);
            // Keys are compared ordinally; two active children with the same key make ToDictionary
            // throw.
            var previous = state.Lines.Where(x => x.Borrador == 0 && x.ModifierRootId == rootId && x.LineId != rootId)
                .ToDictionary(x => x.ModifierOptionKey, StringComparer.Ordinal);
            var configured = PosModifiers.CreateLines(root, root.Noline, configuration, choices);
            var accepted = PosModifiers.Validate(configuration, choices);
            var prototypes = configured.Skip(1).ToDictionary(x => x.ModifierOptionKey, StringComparer.Ordinal);

            int nextNoline = checked(state.Lines.Max(x => x.Noline) + 1);
            // The root sits under the empty key, so Validate must list each option after its
            // parent. Every child carries the product quantity: when the root goes from 1 to 2, a
            // reused child at Cant 1 is repriced at 2.
            var parents = new Dictionary<string, DetailLine>(StringComparer.Ordinal) { [""] = root };
            var replacement = new List<DetailLine>();
            foreach (var (option, parentKey) in accepted)
            {
                DetailLine parent = parents[parentKey], saved;
                if (previous.TryGetValue(option.Key, out var existing))
                {
                    saved = existing with { ModifierParentId = parent.LineId, Nparent = parent.Noline };
                    if (Math.Abs(saved.Cant) != newQuantity || Math.Abs(saved.Qty) != newQuantity)
                        saved = PriceForEntry(WithModifierQuantity(saved, newQuantity, root.Totitem), state.Header);
                }
                else
                {
                    // A newly chosen option takes the next free Noline and is priced with
                    // PriceForScan after its quantity is set.
                    saved = prototypes[option.Key] with { Noline = nextNoline++, Nparent = parent.Noline, ModifierParentId = parent.LineId };
                    saved = WithModifierQuantity(saved, newQuantity, root.Totitem);
                    saved = PriceForScan(saved, state.Header);
                }
                parents.Add(option.Key, saved);
                replacement.Add(saved);
            }

            var retained = replacement.Select(x => x.LineId).ToHashSet();
            var changedLines = new List<DetailLine>(state.Lines.Count + replacement.Count);
            // The root and all its children go where the root was, unretained active children are
            // cancelled with ModifierRemovedByEdit, and sorting by Noline returns reused children
            // to their places with new ones last.
            foreach (var line in state.Lines)
            {
                if (line.LineId == rootId) { changedLines.Add(root); changedLines.AddRange(replacement); }
                else if (line.Borrador == 0 && line.ModifierRootId == rootId && line.ModifierParentId != Guid.Empty)
                { if (!retained.Contains(line.LineId)) changedLines.Add(CancelledModifierLine(line) with { ModifierRemovedByEdit = true }); }
                else changedLines.Add(line);
            }
            return ApplyOffers(changedLines.OrderBy(x => x.Noline), state.Header);
        });
    }

    /// <summary>
    /// Totitem takes the integer value only for a whole quantity, so 2 gives Totitem 2 and 1.5
    /// keeps historicTotalItems.
    /// </summary>
    private static DetailLine WithModifierQuantity(DetailLine line, decimal quantity, int historicTotalItems) => line with
    {
        Cant = quantity,
        Qty = quantity,
        Apladj = quantity,
        Totitem = quantity == decimal.Truncate(quantity) ? (int)quantity : historicTotalItems
    };

    /// <summary>
    /// No counts, or all counts equal to 1, go through AddConfiguredQuantityAsync; otherwise the
    /// prototype's absolute Cant must be whole and each unit gets extra lines.
    /// </summary>
    public Task<Guid> AddConfiguredProductWithExtrasAsync(DetailLine prototype, PosModifierCatalog catalog,
        IReadOnlyList<string> selected, IReadOnlyDictionary<string, int> counts,
        IReadOnlyDictionary<string, decimal> regularPrices, PosSplitOffer offer = null)
    {
        if (counts is null) return AddConfiguredQuantityAsync(prototype, catalog, selected, offer);
        var selection = PosModifierExtras.Prepare(catalog, selected, counts, regularPrices);
        if (selection.Counts.Values.All(count => count == 1))
            return AddConfiguredQuantityAsync(prototype, selection.Catalog, selection.Keys, offer);
        decimal quantity = Math.Abs(prototype.Cant);
        PosModifierExtras.RequireWholeExtraQuantity(quantity);
        return AddExtraProductLinesAsync(prototype, selection, quantity, offer);
    }

    /// <summary>
    /// A whole quantity above 1 becomes that many single-unit products through the kiosk add, which
    /// caps it at 99; 1 or a fraction stays one product. Cant 3 gives three roots and Cant 2.5
    /// gives one.
    /// </summary>
    private Task<Guid> AddConfiguredQuantityAsync(DetailLine prototype, PosModifierCatalog configuration,
        IReadOnlyList<string> choices, PosSplitOffer offer)
    {
        decimal quantity = Math.Abs(prototype.Cant);
        if (quantity <= 1 || quantity != decimal.Truncate(quantity))
            return AddConfiguredProductAsync(prototype, configuration, choices);
        return AddKioskConfiguredProductsAsync(prototype, configuration, choices, (int)quantity, offer);
    }

    /// <summary>
    /// Adds one root per unit with its option lines and, for each option counted more than once, an
    /// extra line; returns the last root's LineId.
    /// </summary>
    private async Task<Guid> AddExtraProductLinesAsync(DetailLine prototype, PosModifierExtras.Selection selection,
        decimal quantity, PosSplitOffer offer)
    {
        Guid acceptedId = Guid.Empty;
        await MutateAsync(state =>
        {
            if (JalreraPayments.Pending(state) is not null || EwicPayments.Pending(state) is not null)
                throw new InvalidOperationException("Resolve the pending payment before adding modifiers.");
            var result = state.Lines.ToList();
            int nextNoline = result.Count == 0 ? 1 : checked(result.Max(static line => line.Noline) + 1);
            int existingCount = result.Count(line => line.Id == prototype.Id);
            for (int i = 0; i < quantity; i++)
            {
                // A single unit keeps the prototype's LineId so a second add of it is caught; more
                // units get fresh ids.
                Guid rootId = quantity == 1 ? prototype.LineId : Guid.NewGuid();
                if (result.Any(line => line.LineId == rootId))
                    throw new InvalidOperationException("This product has already been added.");
                decimal price = i > 0 && offer is not null ? offer.NextPrice(existingCount + i) : prototype.Price;
                var configured = PosModifiers.CreateLines(prototype with
                {
                    LineId = rootId, Cant = 1, Qty = 1, Totitem = 1, Apladj = 1, Price = price,
                    Vprice = i > 0 && offer is not null ? price : prototype.Vprice,
                    Typetrans = state.Header.TransactionType
                }, nextNoline, selection.Catalog, selection.Keys);
                var prototypes = configured.Skip(1).ToDictionary(static line => line.ModifierOptionKey, StringComparer.Ordinal);
                // Each entry holds the quantity its children inherit: the root passes on 1, and an
                // option passes on MultipliedUnits of its parent's quantity and its count.
                var parents = new Dictionary<string, (DetailLine Line, decimal Quantity)>(StringComparer.Ordinal)
                { [""] = (configured[0], 1m) };
                result.Add(PriceForScan(configured[0], state.Header));
                nextNoline++;
                foreach (var (option, parentKey) in selection.Accepted)
                {
                    var parent = parents[parentKey];
                    int count = selection.Counts[option.Key];
                    decimal multipliedQuantity = PosModifierExtras.MultipliedUnits(parent.Quantity, count, option.Name);
                    // The option line carries its parent's quantity; with count above 1, the extra
                    // line from ExtraTemplate carries that quantity times count minus 1. Count 3
                    // under a unit root gives a base line of 1 and an extra of 2.
                    var optionLine = WithModifierQuantity(prototypes[option.Key], parent.Quantity, 1)
                        with { Noline = nextNoline++, ModifierParentId = parent.Line.LineId, Nparent = parent.Line.Noline };
                    result.Add(PriceForScan(optionLine, state.Header));
                    if (count > 1)
                    {
                        var extraLine = PosModifierExtras.ExtraTemplate(prototypes[option.Key], optionLine,
                            PosModifierExtras.NewExtraPrice(option, selection.RegularPrices));
                        extraLine = WithModifierQuantity(extraLine, parent.Quantity * (count - 1), 1)
                            with { Noline = nextNoline++ };
                        result.Add(PriceForScan(extraLine, state.Header));
                    }
                    parents.Add(option.Key, (optionLine, multipliedQuantity));
                }
                acceptedId = rootId;
            }
            return ApplyOffers(result, state.Header);
        });
        return acceptedId;
    }

    /// <summary>
    /// Routed like the kiosk extras edit: no counts is refused when extras exist, and the plain
    /// update runs only with all counts at 1 and no extras.
    /// </summary>
    public Task UpdateConfiguredProductWithExtrasAsync(Guid rootId, PosModifierCatalog catalog,
        IReadOnlyList<string> selected, long? expectedRevision, decimal? quantity,
        IReadOnlyDictionary<string, int> counts, IReadOnlyDictionary<string, decimal> regularPrices)
    {
        if (counts is null)
        {
            if (PosModifierExtras.HasExtrasForRoot(Current, rootId))
                throw new InvalidOperationException("Reopen this product to retain and review its extra quantities before saving.");
            return UpdateConfiguredProductAsync(rootId, catalog, selected, expectedRevision, quantity);
        }
        var selection = PosModifierExtras.Prepare(catalog, selected, counts, regularPrices);
        if (selection.Counts.Values.All(count => count == 1)
            && !PosModifierExtras.HasExtrasForRoot(Current, rootId))
            return UpdateConfiguredProductAsync(rootId, selection.Catalog, selection.Keys, expectedRevision, quantity);

        return MutateAsync(state =>
        {
            if (expectedRevision is { } expected && expected != state.Header.Revision)
                throw new SaleConflictException("The sale changed. Reopen this product's modifiers before saving.");
            DetailLine root = PosModifierEditing.RequireRoot(state, rootId);
            decimal currentQuantity = Math.Abs(root.Cant), selectedQuantity = quantity ?? currentQuantity;
            if (selectedQuantity != currentQuantity && (!PosModifierEditing.CanChangeQuantity(state, rootId)
                || selectedQuantity is < 1 or > 99 || selectedQuantity != decimal.Truncate(selectedQuantity)))
                throw new ArgumentOutOfRangeException(nameof(quantity), "Enter a whole quantity from 1 to 99 for this product.");
            PosModifierExtras.RequireWholeExtraQuantity(selectedQuantity);
            // ReadSaved splits this product's saved lines into Bases and Extras, and VerifyCatalog
            // checks them against the prepared catalog before anything is rebuilt.
            var saved = PosModifierExtras.ReadSaved(state, rootId);
            PosModifierExtras.VerifyCatalog(saved, selection.Catalog);
            if (selectedQuantity != currentQuantity)
                root = PriceForEntry(WithModifierQuantity(root, selectedQuantity, root.Totitem), state.Header);
            var bases = saved.Bases.ToDictionary(static line => line.ModifierOptionKey, StringComparer.Ordinal);
            // Extras are keyed by the LineId of their base line, so an extra is reused only when
            // its base is reused.
            var extras = saved.Extras.ToDictionary(static line => line.ModifierParentId);
            var prototypes = PosModifiers.CreateLines(root, root.Noline, selection.Catalog, selection.Keys)
                .Skip(1).ToDictionary(static line => line.ModifierOptionKey, StringComparer.Ordinal);
            // Unlike the add path, the root passes on the whole selected quantity: at quantity 2
            // with count 3, the base line holds 2 and the extra holds 4.
            var parents = new Dictionary<string, (DetailLine Line, decimal Quantity)>(StringComparer.Ordinal)
            { [""] = (root, selectedQuantity) };
            var replacement = new List<DetailLine>();
            int nextNoline = checked(state.Lines.Max(static line => line.Noline) + 1);
            foreach (var (option, parentKey) in selection.Accepted)
            {
                var parent = parents[parentKey];
                int count = selection.Counts[option.Key];
                decimal multipliedQuantity = PosModifierExtras.MultipliedUnits(parent.Quantity, count, option.Name);
                DetailLine optionLine;
                if (bases.TryGetValue(option.Key, out var existing))
                {
                    optionLine = existing with { ModifierParentId = parent.Line.LineId, Nparent = parent.Line.Noline };
                    if (Math.Abs(optionLine.Cant) != parent.Quantity || Math.Abs(optionLine.Qty) != parent.Quantity)
                        optionLine = PriceForEntry(WithModifierQuantity(optionLine, parent.Quantity, root.Totitem), state.Header);
                }
                else
                {
                    optionLine = WithModifierQuantity(prototypes[option.Key], parent.Quantity, root.Totitem)
                        with { Noline = nextNoline++, ModifierParentId = parent.Line.LineId, Nparent = parent.Line.Noline };
                    optionLine = PriceForScan(optionLine, state.Header);
                }
                replacement.Add(optionLine);
                if (count > 1)
                {
                    decimal extraQuantity = parent.Quantity * (count - 1);
                    DetailLine extraLine;
                    // A reused extra is re-parented and repriced only when its quantity changed; a
                    // new one is built from ExtraTemplate with NewExtraPrice.
                    if (extras.TryGetValue(optionLine.LineId, out var existingExtra))
                    {
                        extraLine = existingExtra with { ModifierParentId = optionLine.LineId, Nparent = optionLine.Noline };
                        if (Math.Abs(extraLine.Cant) != extraQuantity || Math.Abs(extraLine.Qty) != extraQuantity)
                            extraLine = PriceForEntry(WithModifierQuantity(extraLine, extraQuantity, root.Totitem), state.Header);
                    }
                    else
                    {
                        extraLine = PosModifierExtras.ExtraTemplate(prototypes[option.Key], optionLine,
                            PosModifierExtras.NewExtraPrice(option, selection.RegularPrices));
                        extraLine = WithModifierQuantity(extraLine, extraQuantity, root.Totitem)
                            with { Noline = nextNoline++ };
                        extraLine = PriceForScan(extraLine, state.Header);
                    }
                    replacement.Add(extraLine);
                }
                parents.Add(option.Key, (optionLine, multipliedQuantity));
            }

            // The rebuild matches the plain update; a line no longer in the replacement, such as
            // the extra of an option whose count fell to 1, is cancelled if it is an active child
            // under this root.
            var retained = replacement.Select(static line => line.LineId).ToHashSet();
            var changedLines = new List<DetailLine>(state.Lines.Count + replacement.Count);
            foreach (var line in state.Lines)
            {
                if (line.LineId == rootId) { changedLines.Add(root); changedLines.AddRange(replacement); }
                else if (line.Borrador == 0 && line.ModifierRootId == rootId && line.ModifierParentId != Guid.Empty)
                {
                    if (!retained.Contains(line.LineId))
                        changedLines.Add(CancelledModifierLine(line) with { ModifierRemovedByEdit = true });
                }
                else changedLines.Add(line);
            }
            return ApplyOffers(changedLines.OrderBy(static line => line.Noline), state.Header);
        });
    }

    /// <summary>
    /// Adds one configured product under the prototype's LineId, which is returned; an existing
    /// LineId throws. Its lines are numbered from the next free Noline and priced with
    /// PriceForScan.
    /// </summary>
    public async Task<Guid> AddConfiguredProductAsync(DetailLine prototype, PosModifierCatalog catalog,
        IReadOnlyList<string> selected)
    {
        var result = prototype.LineId;
        await MutateAsync(state =>
        {
            if (state.Lines.Any(x => x.LineId == result)) throw new InvalidOperationException("This product has already been added.");
            int next = state.Lines.Count == 0 ? 1 : checked(state.Lines.Max(x => x.Noline) + 1);
            var configured = PosModifiers.CreateLines(prototype with { Typetrans = state.Header.TransactionType }, next, catalog, selected);
            return ApplyOffers(state.Lines.Concat(configured.Select(x => PriceForScan(x, state.Header))), state.Header);
        });
        return result;
    }
}
