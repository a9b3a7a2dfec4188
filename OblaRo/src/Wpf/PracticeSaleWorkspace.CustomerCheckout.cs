/*
 * Checks a Customer Screen checkout reply against the live sale before its tip is accepted, and
 * journals any customer signature captured with it. Cart edits (discount, coupon, description, tax
 * removal, draft cancellation) run through Execute with a CartSession. Each edit re-checks the
 * sale id and revision, and the restaurant sent-item rules, after every await that can wait on a
 * person. The two eWIC methods take _gate themselves for their whole run and read the PINPAD, the
 * eWIC program and the installed catalog. PrepareEwicAsync also resumes a pending eWIC operation
 * from its saved data.
 */
using System;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using OblaRo.Core; using OblaRo.Connection; using OblaRo.Sync; using OblaRo.Storage; using OblaRo.Remote; using OblaRo.Kitchen; using OblaRo.Wpf;

using System.Threading;

namespace OblaRo.Wpf;

internal sealed partial class PracticeSaleWorkspace
{
    /// <summary>
    /// Returns the tip to add to the payment. A zero tip means no Customer Screen step took place.
    /// Any mismatch between the reply and the current sale, tender or amount throws, so a stale
    /// reply cannot be applied.
    /// </summary>
    private decimal ValidateCustomerCheckout(
        CustomerScreenCheckoutRequest? request,
        CustomerScreenCheckoutResult? result,
        TenderKind kind,
        decimal paymentAmount)
    {
        // Both missing means the Customer Screen was not used, so there is no tip. Only one of
        // them missing is treated as a broken exchange.
        if (request is null && result is null) return 0m;
        if (request is null || result is null)
            throw new SaleConflictException("The Customer Screen response is incomplete.");
        var install = _original?.Installation;
        if (install is not { CustomerScreenTips: true })
            throw new SaleConflictException("Customer Screen checkout is not enabled for this station.");
        // The result is tied to its request before its Accepted, Cancelled and Tip values are
        // trusted.
        result.Validate(request);
        if (!result.Accepted || result.Cancelled)
            throw new System.OperationCanceledException("Customer checkout was canceled.");
        // Only Cash, Credit and Debit may carry a Customer Screen tip. The request must also name
        // the same tender, sale id and revision as the sale now shown.
        if ((kind != TenderKind.Cash && kind is not TenderKind.Credit and not TenderKind.Debit) ||
            request.Tender != kind || Current.Header.SaleId != request.SaleId ||
            Current.Header.Revision != request.ExpectedRevision)
            throw new SaleConflictException("The sale changed after the Customer Screen response.");
        // The due is compared by magnitude, so a negative due still matches its positive request
        // amount. Cash may be overpaid: with 20.00 due and a 3.00 tip, any payment of 23.00 or
        // more passes. A card payment must equal 20.00 exactly, since the tip is carried
        // separately.
        if (request.PaymentAmount != Math.Abs(DualPricing.Due(Current, kind)) ||
            request.TipBase != SaleTips.Base(Current) ||
            kind == TenderKind.Cash && paymentAmount < request.PaymentAmount + result.Tip ||
            kind != TenderKind.Cash && request.PaymentAmount != paymentAmount)
            throw new SaleConflictException("The payment amount changed after the Customer Screen response.");
        // The tip value itself is checked only after every sale and amount condition has passed.
        SaleTips.Validate(result.Tip);
        return result.Tip;
    }

    /// <summary>
    /// Stores the signature in the commercial journal under the sale id, expected revision, tender,
    /// payment operation and request id. It does nothing when there is no reply or no signature
    /// data.
    /// </summary>
    private void SaveCustomerSignature(
        Guid paymentOperationId,
        TenderKind tender,
        CustomerScreenCheckoutRequest? request,
        CustomerScreenCheckoutResult? result)
    {
        if (request is null || result is null || string.IsNullOrEmpty(result.SignatureData))
            return;
        // The journal path comes from the commercial connection, so a signature cannot be stored
        // without one.
        if (_commercial == null)
            throw new InvalidOperationException("Connect this station before accepting a signed Customer Screen payment.");
        // Validating again ties the signature to the same request that produced the accepted
        // checkout.
        result.Validate(request);
        // Text that is not valid Base64 throws here, before anything is written.
        var bytes = Convert.FromBase64String(result.SignatureData!);
        new CustomerSignatureJournal(_commercial.JournalPath, Station).Save(
            request.SaleId, request.ExpectedRevision, tender, paymentOperationId,
            request.RequestId, CustomerSignatureEncoding.WindowsInkIsf, bytes);
    }

    /// <summary>
    /// Wraps SaveCustomerSignature so that a failure never escapes into the payment flow that
    /// already saved the payment.
    /// </summary>
    private void SaveCustomerSignatureBestEffort(
        Guid paymentOperationId,
        TenderKind tender,
        CustomerScreenCheckoutRequest? request,
        CustomerScreenCheckoutResult? result)
    {
        try { SaveCustomerSignature(paymentOperationId, tender, request, result); }
        catch (Exception signatureException) {
            // The failure is recorded against the payment operation id in 32-digit "N" format,
            // with no hyphens, so the payment can be matched when its signature is reviewed.
            LocalRecoveryEvents.Record(
                "Customer signature",
                "The accepted payment was saved, but its customer signature needs review.",
                Station,
                paymentOperationId.ToString("N"),
                signatureException);
        }
    }

    /// <summary>
    /// Shared edit pipeline: check editable, snapshot, kitchen check, authorize, re-check, prepare,
    /// re-check, apply. prepare builds the change from the pre-authorization snapshot and may await
    /// user input. The change runs only if the sale still has the same id and revision after that
    /// input.
    /// </summary>
    private Task EditAsync(
        PosOperation permission,
        Func<SaleSnapshot, Task<Func<CartSession, Task>?>> prepare,
        Func<SaleSnapshot, Task> requireKitchenEdit)
        => Execute(async session =>
        {
            RequireEditable();
            var before = session.Current;
            // Lines already sent to the kitchen are rejected before any authorization is
            // requested.
            await requireKitchenEdit(before);
            await Authorize(permission);
            // Authorization can take any amount of time, so the sale must still be at the
            // snapshot's id and revision.
            RequireUnchangedSale(before.Header.SaleId, before.Header.Revision);
            await requireKitchenEdit(session.Current);
            // It is valid to pass the earlier snapshot here because the previous line proved the
            // revision has not moved.
            var change = await prepare(before);
            // A null change means the user dismissed the input or the line is not editable, so the
            // sale is left untouched.
            if (change is null) return;
            RequireEditable();
            // These checks run again because prepare may have waited on the user.
            RequireUnchangedSale(before.Header.SaleId, before.Header.Revision);
            await requireKitchenEdit(session.Current);
            await change(session);
        });

    /// <summary>
    /// wholeSale picks the DiscountSale permission and applies the percentage to the whole sale.
    /// Otherwise the DiscountItem permission applies and only the line is discounted.
    /// </summary>
    public Task DiscountAsync(Guid lineId, bool wholeSale,
        Func<DetailLine, Task<decimal?>> input)
        => EditAsync(
            wholeSale ? PosOperation.DiscountSale : PosOperation.DiscountItem,
            before =>
            {
                // An unknown line id throws. SingleOrDefault also throws if two lines share the
                // id.
                var line = before.Lines.SingleOrDefault(candidate => candidate.LineId == lineId)
                           ?? throw new InvalidOperationException("Select a line before discounting.");
                // Only lines with Borrador equal to 0 are offered for input; any other value
                // yields no change. The cast truncates, so 12.7 becomes 12. A faulted input task
                // rethrows through task.Result.
                return line.Borrador == 0
                    ? input(line).ContinueWith(task =>
                        task.Result is { } value
                            // The keypad reads a whole percentage (PosNumericMode.Percentage, 0 to 99).
                            ? (Func<CartSession, Task>?)(session => session.DiscountAsync(line.LineId, (int)value, wholeSale))
                            : null, TaskScheduler.Default)
                    : Task.FromResult<Func<CartSession, Task>?>(null);
            },
            requireKitchenEdit: before => RequireRestaurantLineNotSentAsync(before, lineId));

    /// <summary>
    /// Same flow as DiscountAsync under the Coupon permission. The entered decimal is passed
    /// through unchanged.
    /// </summary>
    public Task CouponAsync(Guid lineId,
        Func<DetailLine, Task<decimal?>> input)
        => EditAsync(PosOperation.Coupon, before =>
        {
            var line = before.Lines.SingleOrDefault(candidate => candidate.LineId == lineId)
                       ?? throw new InvalidOperationException("Select a line before applying a coupon.");
            // Lines with a nonzero Borrador produce a null change, so the coupon request ends
            // without editing the sale.
            return line.Borrador == 0
                ? input(line).ContinueWith(task =>
                    task.Result is { } value
                        ? (Func<CartSession, Task>?)(session => session.CouponAsync(line.LineId, value))
                        : null, TaskScheduler.Default)
                : Task.FromResult<Func<CartSession, Task>?>(null);
        },
        before => RequireRestaurantLineNotSentAsync(before, lineId));

    /// <summary>
    /// The input callback receives the current description. A null reply leaves it unchanged, while
    /// an empty string is still applied.
    /// </summary>
    public Task DescriptionAsync(Guid lineId,
        Func<string, Task<string?>> input)
        => EditAsync(PosOperation.Description, before =>
        {
            var line = before.Lines.SingleOrDefault(candidate => candidate.LineId == lineId)
                       ?? throw new InvalidOperationException("Select a line before editing its description.");
            return line.Borrador == 0
                ? input(line.Descrip).ContinueWith(task =>
                    task.Result is { } value
                        ? (Func<CartSession, Task>?)(session => session.ChangeDescriptionAsync(line.LineId, value))
                        : null, TaskScheduler.Default)
                : Task.FromResult<Func<CartSession, Task>?>(null);
        },
        before => RequireRestaurantLineNotSentAsync(before, lineId));

    /// <summary>
    /// Removes tax from the whole sale, which is why every item, not one line, must be unsent.
    /// </summary>
    public Task RemoveTaxAsync()
        => Execute(async session =>
        {
            RequireEditable();
            var before = session.Current;
            // With no line whose Borrador is 0 there is nothing to change, so it returns before
            // asking for authorization.
            if (!before.Lines.Any(x => x.Borrador == 0)) return;
            await RequireRestaurantAllItemsNotSentAsync(before);
            await Authorize(PosOperation.RemoveSaleTax);
            RequireUnchangedSale(before.Header.SaleId, before.Header.Revision);
            await RequireRestaurantAllItemsNotSentAsync(session.Current);
            await session.RemoveSaleTaxAsync();
        });

    /// <summary>
    /// saleId and revision are the values the caller displayed. The cancellation proceeds only
    /// while the sale still matches them.
    /// </summary>
    public Task ClearDraftAsync(Guid saleId, long revision, bool printReceipt = true)
        => Execute(async session =>
        {
            RequireEditable();
            RequireUnchangedSale(saleId, revision);
            await RequireRestaurantAllItemsNotSentAsync(session.Current);
            await Authorize(PosOperation.CancelSale);
            RequireUnchangedSale(saleId, revision);
            await RequireRestaurantAllItemsNotSentAsync(session.Current);
            var store = _store!;
            var output = _commercial;
            // Receipt document ids are captured before the reset, so the cancellation document it
            // creates can be told apart from older ones. Store reads run through Task.Run, off the
            // calling thread.
            var before = (await Task.Run(() => store.ReadReceiptDocuments(saleId)))
                .Select(item => item.Id).ToHashSet();
            await RequireRestaurantAllItemsNotSentAsync(session.Current);
            await session.ResetTrialAsync();
            var created = (await Task.Run(() => store.ReadReceiptDocuments(saleId)))
                .SingleOrDefault(item => item.Kind == ReceiptDocumentKind.Cancellation && !before.Contains(item.Id));
            // The connection captured before the awaits is used. Printing is skipped when there is
            // no connection or no new document.
            if (printReceipt && created is not null && output is not null)
                output.StartCancellationReceiptOutput(created);
        });

    /// <summary>
    /// Reads benefits from the PINPAD and allocates them to the current lines without saving a
    /// payment.
    /// </summary>
    public async Task<WpfEwicBalanceView> ReadEwicBalanceAsync(
        IProgress<string> progress, CancellationToken cancellation)
    {
        // The gate is awaited outside the try, so Release runs only after it was acquired. A
        // cancellation here throws with nothing to release.
        await _gate.WaitAsync(cancellation);
        try {
            await RequireRegister();
            await Authorize(PosOperation.EwicBalance);
            if (_commercial is null || _store is null)
                throw new InvalidOperationException(
                    "Connect this station before reading eWIC benefits.");
            // A saved eWIC or terminal payment must be reviewed first, so a balance inquiry does
            // not run alongside it.
            if (EwicPayments.Pending(Current) is not null ||
                JalreraPayments.Pending(Current) is not null)
                throw new InvalidOperationException(
                    "Review the saved terminal payment before starting a new balance inquiry.");
            var config = await _commercial.Gateway.ReadEwicConfigurationAsync(cancellation);
            config.RequireTerminal();
            progress.Report("Locating the station PINPAD…");
            var configured = await ReadEffectiveJalreraSettingsAsync(cancellation);
            var found = await ResolveJalreraAsync(configured, progress, cancellation);
            progress.Report("Reading eWIC benefits from PINPAD…");
            // The terminal client is created through Task.Run and disposed when the method
            // returns.
            using var client = await Task.Run(() => new JalreraTerminalClient(found));
            var balance = await client.ReadEwicBalanceAsync(cancellation);
            progress.Report("Matching BIN and catalog…");
            // The card BIN selects the eWIC program, which must pass its own validation.
            var program = EwicProgram.Resolve(config.Programs, balance.Bin);
            program.Validate();
            // The catalog version is read before and after the item and category lookups. A change
            // in between means those reads may mix two catalogs, so the inquiry fails.
            var version = _store.ReadEwicCatalogVersion(program.Id)
                ?? throw new InvalidOperationException(
                    "The catalog for this BIN is not installed.");
            var items = _store.FindEwicItems(
                program, Current.Lines.Select(line => line.Barcode));
            var categories = _store.ReadEwicCategories(program);
            var currentVersion = _store.ReadEwicCatalogVersion(program.Id)
                ?? throw new InvalidOperationException(
                    "The catalog for this BIN is not installed.");
            if (currentVersion != version)
                throw new InvalidDataException(
                    "The APL catalog changed while reading. Query the benefits again.");
            // Allocation uses the local calendar date of the station.
            var basket = EwicBenefits.Allocate(
                Current,
                items,
                balance.Benefits,
                DateOnly.FromDateTime(DateTime.Today));
            return new WpfEwicBalanceView(program, currentVersion, balance, categories, basket, found);
        } finally { _gate.Release(); }
    }

    /// <summary>
    /// Two paths. With a pending eWIC operation, it rebuilds the preparation from the saved
    /// program, catalog, basket and authorized benefits after verifying they still apply. Otherwise
    /// it reads a fresh balance just as ReadEwicBalanceAsync does and returns no pending operation.
    /// </summary>
    public async Task<WpfEwicPreparation> PrepareEwicAsync(
        IProgress<string> progress, CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try {
            await RequireRegister();
            if (_commercial is null || _store is null)
                throw new InvalidOperationException(
                    "Connect this station before accepting eWIC payments.");
            var sale = Current;
            var pending = EwicPayments.Pending(sale);
            // eWIC requires an online gateway and an installation without deferred posting.
            if (!_commercial.Gateway.Online || _original!.Installation.DeferredPosting)
                throw new InvalidOperationException(
                    "Connect this station before accepting eWIC payments.");
            if (JalreraPayments.Pending(sale) is not null)
                throw new InvalidOperationException(
                    "Review the saved PINPAD payment before entering WIC.");
            // These checks on the sale apply only to a new eWIC tender; a pending one is resumed
            // regardless.
            if (pending is null) {
                if (ExternalWicPayments.HasApplied(sale))
                    throw new InvalidOperationException(
                        "WIC is already recorded externally. Complete the remaining balance with another payment method.");
                if (EwicPayments.HasApplied(sale))
                    throw new InvalidOperationException(
                        "eWIC is already saved. Complete the remaining balance using another payment method.");
                if (sale.Header.Status is not ("Open" or "Tendering"))
                    throw new InvalidOperationException("Finish the current payment first.");
                // An empty sale, or one whose unpaid total is zero or less, has nothing for
                // benefits to cover.
                if (sale.Lines.Count == 0 ||
                    Pos01Calculator.UnpaidTotals(sale.Lines).Total <= 0m)
                    throw new InvalidOperationException("Add items before starting eWIC.");
            }
            progress.Report(pending is null
                ? "Checking the eWIC program…"
                : "Locating the original PINPAD terminal…");
            var config = await _commercial.Gateway.ReadEwicConfigurationAsync(cancellation);
            config.RequireTerminal();
            var configured = await ReadEffectiveJalreraSettingsAsync(cancellation);
            // Without a pending operation, terminal equals configured and the serial check passes.
            // With one, the station must still point at the PINPAD that started it.
            var terminal = pending?.Terminal ?? configured;
            if (configured.SerialNumber != terminal.SerialNumber)
                throw new SaleConflictException(
                    "The station terminal serial changed. Use the original PINPAD terminal for this operation.");
            var found = await ResolveJalreraAsync(configured, progress, cancellation);
            if (pending is not null) {
                // A pending operation may only be resumed on the same store connection it was
                // saved against.
                if (pending.TargetId != _commercial.TargetId)
                    throw new SaleConflictException(
                        "Restore the saved store connection before reviewing this eWIC operation.");
                var savedVersion = _store.ReadEwicCatalogVersion(pending.Program.Id)
                    ?? throw new InvalidOperationException(
                        "The catalog for this BIN is not installed.");
                // The saved program must still be what its BIN resolves to, and its catalog
                // version must still be installed. The DirectSale setting must also match the
                // saved UseSale flag.
                if (pending.Program != EwicProgram.Resolve(config.Programs, pending.Bin) ||
                    pending.Catalog != savedVersion ||
                    config.DirectSale != pending.UseSale)
                    throw new SaleConflictException(
                        "The eWIC program or its catalog changed. Close this authorization and review the sale again.");
                // The balance is rebuilt from saved fields. Empty strings and null stand for
                // fields the pending operation does not keep, and the benefits come from the saved
                // authorization response when there is one.
                return new WpfEwicPreparation(
                    pending.Program,
                    pending.Catalog,
                    new JalreraEwicBalance(
                        pending.Bin,
                        pending.LastFour,
                        "",
                        "",
                        null,
                        pending.AuthorizationResponse?.Benefits ?? Array.Empty<EwicBenefit>()),
                    _store.ReadEwicCategories(pending.Program),
                    pending.Basket,
                    found,
                    pending);
            }
            progress.Report("Reading eWIC benefits from PINPAD…");
            using var client = await Task.Run(() => new JalreraTerminalClient(found));
            var balance = await client.ReadEwicBalanceAsync(cancellation);
            var program = EwicProgram.Resolve(config.Programs, balance.Bin);
            program.Validate();
            var version = _store.ReadEwicCatalogVersion(program.Id)
                ?? throw new InvalidOperationException(
                    "The catalog for this BIN is not installed.");
            var items = _store.FindEwicItems(
                program, sale.Lines.Select(line => line.Barcode));
            var categories = _store.ReadEwicCategories(program);
            var currentVersion = _store.ReadEwicCatalogVersion(program.Id)
                ?? throw new InvalidOperationException(
                    "The catalog for this BIN is not installed.");
            if (currentVersion != version)
                throw new InvalidDataException(
                    "The APL catalog changed while reading. Query the benefits again.");
            var basket = EwicBenefits.Allocate(
                sale,
                items,
                balance.Benefits,
                DateOnly.FromDateTime(DateTime.Today));
            // The final null marks this as a fresh preparation with no pending operation.
            return new WpfEwicPreparation(
                program,
                currentVersion,
                balance,
                categories,
                basket,
                found,
                null);
        } finally { _gate.Release(); }
    }
}
