/*
 * Runs the cashier's sale, register, cash-out and paid-out commands for the practice sale
 * workspace. Most sale edits go through Execute, which takes _gate, checks the register, runs the
 * command on the cart session and publishes the result. When a command fails, Execute reloads the
 * saved active sale into a fresh session and then rethrows the error. Commands that need a
 * permission call Authorize, which checks the catalog source, prompts for a code through
 * RequestAuthorizationAsync when the catalog asks for one, and checks the source again. Product
 * and department adds compare the caller's product against a fresh catalog lookup before any line
 * is added.
 */
using System.IO;
using OblaRo.Core;
using OblaRo.Storage;

namespace OblaRo.Wpf;

sealed partial class PracticeSaleWorkspace
{
    /// <summary>
    /// One 15-second timeout covers both the first source check and the query that asks whether
    /// this operation needs a code for the cashier's occupation. A null callback or a false answer
    /// throws OperationCanceledException before the sale is touched.
    /// </summary>
    async Task Authorize(PosOperation operation)
    {
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(15));
        await _original!.Source.EnsureUnchangedAsync(timeout.Token);
        if (await Task.Run(() => _original.Catalog.RequiresCodeAsync(operation, _original.Cashier.Occupation, timeout.Token)))
        {
            // The lambda below captures this local copy, so code validation uses the same snapshot
            // even if _original is reassigned while the prompt is open.
            var original = _original;
            if (RequestAuthorizationAsync == null || !await RequestAuthorizationAsync(
                operation, (code, token) => Task.Run(() => original.Catalog.AuthorizeAsync(operation, code, token), token)))
                throw new OperationCanceledException("Authorization canceled. The sale was not changed.");
            // The prompt can stay open for any length of time, so the source check is repeated
            // with no timeout after the code is accepted.
            await original.Source.EnsureUnchangedAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// In commercial mode the open-register check belongs to _commercial. In practice mode the
    /// stored register is read again and must still match the one held here.
    /// </summary>
    async Task RequireRegister()
    {
        if (!Ready || _store == null)
            throw new InvalidOperationException("Reopen the sale workspace before continuing.");
        if (_commercial != null)
        {
            if (!await _commercial.EnsureOpenRegisterAsync(CancellationToken.None))
                throw new SaleConflictException("The commercial register is closing.");
            return;
        }
        if (_register == null)
            throw new InvalidOperationException("Reopen the sale workspace before continuing.");
        var saved = await Task.Run(() => _store.ReadOpenRegister(Station, Cashier));
        // A saved revision equal to or newer than the held one is accepted and adopted below. For
        // example, held revision 4 with saved revision 5 passes, but saved revision 3, a different
        // id or no open register throws.
        if (saved == null || saved.Id != _register.Id || saved.Revision < _register.Revision)
            throw new SaleConflictException("The practice register changed. Reopen the workspace.");
        _register = saved;
    }

    /// <summary>
    /// Serializes every command on _gate, so only one command at a time reads or replaces _session.
    /// </summary>
    async Task Execute(Func<CartSession, Task> command)
    {
        await _gate.WaitAsync();
        try
        {
            await RequireRegister();
            await command(_session!);
            Publish();
        }
        catch
        {
            // Recovery needs both a store and a session. Without them the error is only rethrown.
            if (_store != null && _session != null)
            {
                // The flag is set before the reload starts, so it stays true if the reload throws
                // partway through.
                _recoveryRequired = true;
                try
                {
                    // The sale id is taken from the failed session before ReplaceRecoveredSession
                    // swaps it out.
                    var previous = Current!;
                    var saved = await Task.Run(() => _store.ReadSavedActiveSale(previous.Header.SaleId))
                        ?? throw new SaleConflictException("The original active sale could not be read.");
                    ReplaceRecoveredSession(saved);
                    // Gratuity preparation runs only for unsettled sales and uses the replaced
                    // session.
                    if (!Settled)
                        await PreparePracticeRestaurantGratuityAsync(_session!);
                    _recoveryRequired = false;
                    PublishPaymentResult();
                }
                catch
                {
                    // A failed recovery leaves the flag set. Its own exception is dropped so that
                    // the original error is the one rethrown.
                    _recoveryRequired = true;
                }
            }
            // The command's original exception always reaches the caller, whether or not recovery
            // succeeded.
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns the id of the line the command added. If the command throws, the caller receives the
    /// exception rather than Guid.Empty.
    /// </summary>
    public async Task<Guid> AddPreparedAsync(PreparedProductEntry entry, bool restaurantProduct = false)
    {
        Guid accepted = Guid.Empty;
        await Execute(async session =>
        {
            var original = _original!;
            var settings = original.Installation;
            var product = entry.Product;
            // The entry carries the sale id and revision from when the product was selected. Any
            // edit made since then rejects the add.
            if (session.Current.Header.SaleId != entry.SaleId || session.Current.Header.Revision != entry.Revision)
                throw new SaleConflictException("The sale changed during product entry. Select the item again.");
            RequireEditable();
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(15));
            await original.Source.EnsureUnchangedAsync(timeout.Token);
            // Restaurant products are looked up again by id from the restaurant menu. All other
            // products are looked up by their lookup code with the installation settings.
            var current = await Task.Run(() => restaurantProduct
                ? (original.Catalog ?? throw new InvalidOperationException("Restaurant menu unavailable."))
                    .RestaurantProductAsync(product.Id, timeout.Token)
                : original.Catalog.FindAsync(entry.LookupCode, settings, timeout.Token));
            // Comparing the JSON of the two products catches a change in any serialized property,
            // not just in the id or barcode.
            if (current == null || current.Id != product.Id || current.Barcode != product.Barcode ||
                System.Text.Json.JsonSerializer.Serialize(current) != System.Text.Json.JsonSerializer.Serialize(product))
                throw new InvalidOperationException("The product changed. Select it again to use its current settings.");
            // The age check applies only when the installation asks for age and the product has a
            // minimum age above zero.
            if (settings.AskAge && product.MinimumAge > 0 && !entry.AgeApproved)
                throw new InvalidOperationException("Complete the original age verification before adding this item.");
            // Coupon and cash-movement departments are refused here. AddDepartmentAsync creates
            // those lines instead.
            if (DepartmentCoupons.Matches(product, settings.CouponDepartment) ||
                DepartmentCash.Direction(product.Department, settings.PayinDepartment, settings.PayoutDepartment)
                    != DepartmentCashDirection.None)
                throw new InvalidOperationException("This department requires its cash-movement or coupon workflow.");
            // Modifier groups are loaded again and compared as JSON, so a menu edit made after
            // selection forces a new selection.
            if (entry.Modifiers is { Groups.Count: > 0 } && System.Text.Json.JsonSerializer.Serialize(
                await Task.Run(() => original.Catalog.LoadModifiersAsync(product.Id, timeout.Token))) !=
                System.Text.Json.JsonSerializer.Serialize(entry.Modifiers))
                throw new InvalidOperationException("The modifier configuration changed. Select the product again.");
            var line = entry.Line;
            // The branches are tried in order: modifiers with extra counts, modifiers with a
            // quantity above one, a split offer, modifiers alone, and finally a plain scan.
            if (entry.Modifiers is { Groups.Count: > 0 } modifiers && entry.ModifierExtraCounts is { } extraCounts)
            {
                // Catalog prices are loaded only when some extra is counted more than once.
                // Otherwise the quoted prices are used, or an empty map when there are none, and
                // RequireQuotedPrices then compares them with the quotes.
                var extraPrices = extraCounts.Any(item => item.Value > 1)
                    ? await Task.Run(() => original.Catalog.LoadModifierExtraUnitPricesAsync(modifiers, timeout.Token))
                    : entry.ModifierExtraPrices ?? new Dictionary<string, decimal>();
                ModifierExtraRequests.RequireQuotedPrices(extraCounts, entry.ModifierExtraPrices, extraPrices);
                accepted = await session.AddConfiguredProductWithExtrasAsync(
                    line, modifiers, entry.Choices ?? Array.Empty<string>(), extraCounts,
                    extraPrices, entry.SplitOffer ?? entry.ConfiguredOffer);
            }
            else if (entry.Modifiers is { Groups.Count: > 0 } kioskModifiers && line.Cant > 1m)
                accepted = await session.AddKioskConfiguredProductsAsync(
                    line, entry.Modifiers, entry.Choices ?? Array.Empty<string>(),
                    (int)line.Cant, entry.SplitOffer ?? entry.ConfiguredOffer);
            else if (entry.SplitOffer != null)
            {
                var offerLine = line;
                await session.AddSplitOfferAsync(offerLine, entry.SplitOffer, entry.SplitUnits,
                    line.Price, line.Vprice);
                // The id is read from the last line in the cart, which relies on
                // AddSplitOfferAsync appending its line there.
                accepted = session.Current.Lines.Last().LineId;
            }
            else if (entry.Modifiers is { Groups.Count: > 0 } configured)
                accepted = await session.AddConfiguredProductAsync(
                    line, configured, entry.Choices ?? Array.Empty<string>());
            else
                accepted = await session.ScanAsync(line,
                    await RestaurantCombineAllowedAsync(session.Current, line, entry.Combine));
        });
        return accepted;
    }

    /// <summary>
    /// Neither _gate nor the register check is involved here. Only the authorization flow runs.
    /// </summary>
    public Task RequireAuthorizationAsync(PosOperation operation) => Authorize(operation);

    /// <summary>
    /// Takes _gate directly instead of using Execute, so a failure here does not trigger the
    /// session recovery.
    /// </summary>
    public async Task ChangeOpeningCashAsync(decimal amount)
    {
        await _gate.WaitAsync();
        try
        {
            await RequireRegister();
            await Authorize(PosOperation.CashOut);
            if (_commercial == null)
                throw new InvalidOperationException("The commercial register is not connected.");
            await _commercial.ChangeOpeningCashAsync(amount, CancellationToken.None);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Receives the product, the lookup code and the sale id and revision captured at selection,
    /// and returns the new line's id.
    /// </summary>
    public async Task<Guid> AddDepartmentAsync(PosProduct product, string lookupCode,
        decimal amount, Guid saleId, long revision, bool restaurantProduct = false)
    {
        Guid accepted = Guid.Empty;
        await Execute(async session =>
        {
            RequireEditable();
            // The sale check runs before any catalog lookup, so a changed sale fails without
            // waiting on the catalog.
            RequireUnchangedSale(saleId, revision);
            var original = _original!;
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(15));
            await original.Source.EnsureUnchangedAsync(timeout.Token);
            var current = await Task.Run(() => restaurantProduct
                ? (original.Catalog ?? throw new InvalidOperationException("Restaurant menu unavailable."))
                    .RestaurantProductAsync(product.Id, timeout.Token)
                : original.Catalog.FindAsync(lookupCode, original.Installation, timeout.Token));
            if (current == null || current.Id != product.Id || current.Barcode != product.Barcode ||
                System.Text.Json.JsonSerializer.Serialize(current) !=
                System.Text.Json.JsonSerializer.Serialize(product))
                throw new SaleConflictException("The item changed during entry. Select it again.");
            var settings = original.Installation;
            var coupon = DepartmentCoupons.Matches(product, settings.CouponDepartment);
            var direction = DepartmentCash.Direction(product.Department,
                settings.PayinDepartment, settings.PayoutDepartment);
            // A product that matches the coupon department and is also a Cash In or Cash Out
            // department is rejected, because the code below could build only one kind of line.
            if (coupon && direction != DepartmentCashDirection.None)
                throw new InvalidOperationException(
                    "The coupon department must be different from Cash In and Cash Out.");
            var line = coupon
                ? DepartmentCoupons.Create(product, amount, session.Current.Header)
                : DepartmentCash.Create(product, direction, amount);
            await session.AddAsync(line);
            // Like the split-offer path, this takes the last cart line as the added one.
            accepted = session.Current.Lines.Last().LineId;
        });
        return accepted;
    }

    /// <summary>Removes an entered tender (Entered payments list) through the tender ledger's cancel.</summary>
    public Task RemoveTenderAsync(TenderEntry entry) => Execute(session => session.CancelTenderAsync(entry.OperationId));

    /// <summary>
    /// Applies only to coupon or cash-movement lines. Single throws if no line has this id.
    /// </summary>
    public Task ChangeDepartmentAmountAsync(Guid lineId, decimal amount) => Execute(async session =>
    {
        var line = session.Current.Lines.Single(item => item.LineId == lineId);
        if (!line.DepartmentCoupon && !DepartmentCash.IsMovement(line))
            throw new InvalidOperationException("The original cash or coupon amount was not found.");
        await session.ChangePriceAsync(lineId, amount);
    });

    /// <summary>
    /// Compares against the current session's header, so any committed edit since the caller read
    /// the sale raises a conflict.
    /// </summary>
    void RequireUnchangedSale(Guid saleId, long revision)
    {
        if (Current!.Header.SaleId != saleId || Current.Header.Revision != revision)
            throw new SaleConflictException("The sale changed during entry. Review it before continuing.");
    }

    /// <summary>
    /// The checks run in a fixed order and the first match decides the message. Pending card voids
    /// and PINPAD attempts block all edits. Applied WIC and eWIC block edits only while tendering.
    /// Any status other than Open or Tendering blocks edits.
    /// </summary>
    public void RequireEditable()
    {
        var current = Current!;
        if (JalreraPaymentVoids.Pending(current) != null)
            throw new InvalidOperationException(
                "Review the saved card cancellation before editing or collecting another payment.");
        if (JalreraPayments.Pending(current) != null)
            throw new InvalidOperationException(
                "Saved PINPAD attempt · Choose Continue order to keep working with this order.");
        if (ExternalWicPayments.HasApplied(current) && current.Header.Status is "Tendering")
            throw new InvalidOperationException(
                "WIC is recorded. Complete the balance or remove its external payment entry before changing items.");
        if (EwicPayments.HasApplied(current) && current.Header.Status is "Tendering")
            throw new InvalidOperationException(
                "eWIC items are approved. Complete the remaining balance before changing items.");
        if (current.Header.Status is not ("Open" or "Tendering"))
            throw new InvalidOperationException("Finish the saved receipt before changing items.");
    }

    public Task RenameAddedAsync(Guid lineId, string value, PosProduct product)
        => Execute(async session =>
        {
            // Authorization runs inside Execute, so _gate is held for as long as the code prompt
            // is open.
            await Authorize(PosOperation.Description);
            await session.ChangeDescriptionAsync(lineId, value);
        });

    public Task RecallReferenceAsync(string reference) => Execute(async session =>
    {
        await Authorize(PosOperation.SuspendRecall);
        var entry = await session.FindSuspendedAsync(reference)
            ?? throw new InvalidOperationException("The suspended sale was not found.");
        await session.RecallAsync(entry.Id);
    });

    public Task UpdateModifiersAsync(Guid rootId, PosModifierCatalog catalog,
        IReadOnlyList<string> choices, long revision, decimal quantity,
        IReadOnlyDictionary<string, int>? extraCounts = null,
        IReadOnlyDictionary<string, decimal>? quotedPrices = null) => Execute(async session =>
        {
            // The range is checked before authorization, so an out-of-range quantity never prompts
            // for a code.
            if (quantity < 0.01m || quantity > 99_999.99m)
                throw new InvalidOperationException("Product quantity must be between 0.01 and 99999.99.");
            await Authorize(PosOperation.Modify);
            await UpdateConfiguredProductAsync(session, rootId, catalog, choices, extraCounts, quotedPrices,
                quantity, revision);
        });
    /// <summary>
    /// When price is false the request is treated as a quantity or other non-price edit, and two
    /// extra rules apply: configured items with a modifier root are refused, and so are split
    /// prices that contain a slash.
    /// </summary>
    public void RequireLineEdit(PreviewLine selected, bool price)
    {
        RequireEditable();
        var line = Current!.Lines.Single(x => x.LineId == selected.Calculated.LineId);
        if (!price && line.ModifierRootId != Guid.Empty)
            throw new InvalidOperationException("Each configured item keeps its options. Edit its modifiers, repeat the item, or void it.");
        // A line partly covered by EBT Food, meaning any covered amount above zero, cannot be
        // edited.
        if (EbtFoodPayments.Covered(Current, line.LineId) > 0m)
            throw new InvalidOperationException("Reverse the EBT Food payment before changing this item.");
        if (line.DepartmentCoupon || DepartmentCash.IsMovement(line))
            throw new InvalidOperationException("This line requires its original cash or coupon amount editor.");
        if (line.Borrador != 0 || line.Deal != 0 || line.Deli != 0 || Current.Header.EwicSale != 0 ||
            (!price && line.Splitprice.Contains('/')))
            throw new InvalidOperationException("This line does not allow this edit.");
        // Return sales built from a receipt keep their lines fixed. Only voiding is allowed.
        if (Current.Header.ReceiptOrigin != null)
            throw new InvalidOperationException(
                "This return keeps the original receipt quantity and amount. Void the line to exclude it.");
    }

    public Task VoidAsync(PreviewLine selected) => Execute(async session =>
    {
        RequireEditable();
        const PosOperation voidLine = PosOperation.Void;
        // The restaurant check runs both before and after the code prompt, because the line could
        // be sent while the prompt is open.
        await RequireRestaurantVoidNotSentAsync(session.Current, selected.Calculated.LineId);
        await Authorize(voidLine);
        await RequireRestaurantVoidNotSentAsync(session.Current, selected.Calculated.LineId);
        // The line is looked up again in the current session, so a line that is no longer there
        // throws instead of voiding something else.
        await session.VoidAsync(session.Current.Lines.Single(x =>
            x.LineId == selected.Calculated.LineId).LineId);
    });

    public Task QuantityAsync(PreviewLine line, decimal quantity) => Execute(async session =>
    {
        RequireLineEdit(line, false);
        // Same before-and-after restaurant check as VoidAsync, placed around the Quantity
        // authorization.
        await RequireRestaurantLineNotSentAsync(session.Current, line.Calculated.LineId);
        await Authorize(PosOperation.Quantity);
        await RequireRestaurantLineNotSentAsync(session.Current, line.Calculated.LineId);
        await session.ChangeQuantityAsync(line.Calculated.LineId, quantity);
    });

    public Task PriceAsync(PreviewLine line, decimal price) => Execute(async session =>
    {
        RequireLineEdit(line, true);
        // Same before-and-after restaurant check, placed around the Price authorization.
        await RequireRestaurantLineNotSentAsync(session.Current, line.Calculated.LineId);
        await Authorize(PosOperation.Price);
        await RequireRestaurantLineNotSentAsync(session.Current, line.Calculated.LineId);
        await session.ChangePriceAsync(line.Calculated.LineId, price);
    });

    public Task SuspendAsync() => Execute(async session =>
    {
        await Authorize(PosOperation.SuspendRecall);
        // Without a name the hold is saved under its reference.
        await session.SuspendAsync(null);
    });

    public Task RecallAsync(Guid id) => Execute(async session =>
    {
        await Authorize(PosOperation.SuspendRecall);
        await session.RecallAsync(id);
    });

    /// <summary>
    /// These Authorized variants do not prompt for a code. Instead they require the sale id and
    /// revision that the caller captured.
    /// </summary>
    public Task SuspendAuthorizedAsync(string name, Guid saleId, long revision) => Execute(async session =>
    {
        RequireEditable();
        RequireUnchangedSale(saleId, revision);
        await session.SuspendAsync(name);
    });

    public Task RecallAuthorizedAsync(Guid id, Guid saleId, long revision) => Execute(async session =>
    {
        RequireEditable();
        RequireUnchangedSale(saleId, revision);
        await session.RecallAsync(id);
    });

    /// <summary>
    /// Holds _gate while the ticket is read, but a failure here does not start the session
    /// recovery.
    /// </summary>
    public async Task<SuspendedSaleTicket> ReadHeldTicketAsync(SuspendedSale hold)
    {
        await _gate.WaitAsync();
        try
        {
            await RequireRegister();
            return await Task.Run(() => _store!.ReadHoldTicket(hold));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Takes neither _gate nor the register check, and throws at once when no session is open.
    /// </summary>
    public Task<IReadOnlyList<SuspendedSale>> ListHeldAsync()
        => _session?.ListSuspendedAsync() ?? throw new InvalidOperationException("Open the sale workspace first.");

    /// <summary>
    /// Runs without _gate. The window runs from the earliest possible time to one second past now,
    /// so sales completed in the current second are included.
    /// </summary>
    public async Task<IReadOnlyList<SaleSnapshot>> TicketsAsync()
    {
        await RequireRegister();
        await Authorize(PosOperation.ReprintTicket);
        return await Task.Run(() => _store!.ReadCompleted(Station, DateTimeOffset.MinValue,
            DateTimeOffset.UtcNow.AddSeconds(1)));
    }

    /// <summary>
    /// Commercial mode formats the commercial register report with this cashier's name. Practice
    /// mode formats the stored practice register found by its id.
    /// </summary>
    public async Task<string> ReportAsync()
    {
        await RequireRegister();
        await Authorize(PosOperation.PrintZReport);
        if (_commercial != null)
            return FoxProCloseoutReport.Format(await _commercial.ReadRegisterReportAsync(CancellationToken.None),
                _original!.Installation.ReceiptFormat with { Cashier = Cashier, CashierName = _original.Cashier.Name },
                null, "PREVIEW REPORT", null, null, true);
        return await Task.Run(() => PracticeRegisterRules.Format(_store!.ReadRegister(_register!.Id)));
    }

    /// <summary>
    /// The register check, the OpenDrawer authorization and the commercial connection check all
    /// pass before the store records the cash out.
    /// </summary>
    public async Task<CashOutRecord> RecordCashOutAsync(CashOutRequest request)
    {
        await _gate.WaitAsync();
        try
        {
            await RequireRegister();
            await Authorize(PosOperation.OpenDrawer);
            if (_commercial == null)
                throw new InvalidOperationException("Connect this station before recording a cash out.");
            return await Task.Run(() => _store!.RecordCommercialCashOut(request));
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<CashOutRecord>> ReadCashOutReceiptsAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await RequireRegister();
            await Authorize(PosOperation.ReprintTicket);
            if (_commercial == null)
                throw new InvalidOperationException("Connect this station before reading cash-out receipts.");
            return await Task.Run(() => _store!.ReadRecentCommercialCashOut(Station));
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// No authorization is asked for here. The claim is keyed by operation id and station.
    /// </summary>
    public async Task<bool> ClaimCashOutOutputAsync(Guid operationId)
    {
        await _gate.WaitAsync();
        try
        {
            await RequireRegister();
            if (_commercial == null)
                throw new InvalidOperationException("Connect this station before printing a cash out.");
            return await Task.Run(() => _store!.ClaimCashOutOutput(operationId, Station));
        }
        finally { _gate.Release(); }
    }

    public async Task<PaidOutRecord?> ReadPendingPaidOutAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await RequireRegister();
            await Authorize(PosOperation.PaidOut);
            if (_commercial == null)
                throw new InvalidOperationException("Connect this station before recording a paid out.");
            // Reads only pending paid outs. SingleOrDefault throws if more than one is pending.
            var saved = (await Task.Run(() => _store!.ReadPaidOuts(true))).SingleOrDefault();
            // The cashier number is padded to three digits, so cashier 7 appears as 007.
            if (saved != null && saved.Request.Cashier != Cashier)
                throw new SaleConflictException(
                    $"Sign in as cashier {saved.Request.Cashier:000} to check this saved payment.");
            return saved;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Goes straight to the commercial gateway without _gate or the register check.
    /// </summary>
    public async Task<IReadOnlyList<PaidOutParty>> FindPaidOutPartiesAsync(
        bool vendors, string prefix, CancellationToken cancellation)
    {
        if (_commercial == null)
            throw new InvalidOperationException("Connect this station before recording a paid out.");
        return await _commercial.Gateway.FindPaidOutPartiesAsync(vendors, prefix, cancellation);
    }

    /// <summary>
    /// Builds the request synchronously, with a new operation id and the local time from
    /// EmployeeClockRules.LocalSecond. It requires an open commercial register and a sale that is
    /// not in payment.
    /// </summary>
    public PaidOutRequest NewPaidOutRequest(PaidOutParty vendor,
        PaidOutParty department, decimal amount)
    {
        var register = _commercial?.Register;
        if (register?.State != CommercialRegisterState.Open)
            throw new InvalidOperationException("Open this station's register before recording a paid out.");
        if (Current!.Header.Status != "Open")
            throw new InvalidOperationException("Finish the current payment before recording a paid out.");
        return new PaidOutRequest(Guid.NewGuid(), _commercial!.TargetId,
            register.Number.RegisterId, Station, Cashier, vendor,
            department, amount, EmployeeClockRules.LocalSecond(DateTime.Now));
    }
}
