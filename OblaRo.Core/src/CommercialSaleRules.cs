/*
 * Validates a finished sale and its commercial receipt, then posts it to a gateway in two parts,
 * main and then detail, with a journal recording progress. CommercialSaleRules does the checks:
 * receipt identity, matching connection targets, supported tenders, and every amount or text
 * fitting fixed field limits. CommercialSalePublisher takes a journal lease, reads the stored
 * posting, runs those checks, and moves the posting forward from whatever state the journal holds.
 * Each part is sent inside a gateway transaction that the journal brackets with StartCommit and
 * ConfirmCommit. Detail posting can be handed back to the journal as deferred work instead of
 * being sent inline.
 */
namespace OblaRo.Core;

public sealed record CommercialSalePosting(
    CommercialReceipt Receipt,
    SaleFinalization Sale,
    SalePostingState State,
    long Revision)
{
    /// <summary>
    /// NeedsReview is true only in the two commit-started states; the publisher returns such a
    /// posting untouched instead of sending again.
    /// </summary>
    public Guid SaleId => Sale.Snapshot.Header.SaleId; public bool NeedsReview => State is SalePostingState.MainCommitStarted or SalePostingState.DetailCommitStarted;
}

public static class CommercialSaleRules
{
    /// <summary>
    /// Only the kinds listed here pass; any other tender makes ValidateFinancialEvidence reject the
    /// sale.
    /// </summary>
    public static bool SupportsTender(TenderKind kind) => kind is TenderKind.Cash or TenderKind.Check
        or TenderKind.Credit or TenderKind.Debit or TenderKind.StoreCredit or TenderKind.Voucher or TenderKind.Gift or TenderKind.Jalrera
        or TenderKind.DirectAccepted or TenderKind.EbtFood or TenderKind.Reward or TenderKind.Account or TenderKind.Wic or TenderKind.EbtCash or TenderKind.Custom;

    public static void ValidateReceipt(SaleHeader header, CommercialReceipt receipt)
    {
        // TargetId must be exactly 64 hex digits in either case. Station is kept to 1–99 so the
        // two-digit prefix built below always has two digits.
        if (string.IsNullOrEmpty(receipt.TargetId) || receipt.TargetId.Length != 64 || receipt.TargetId.Any(static c => !Uri.IsHexDigit(c)) || header.Station is < 1 or > 99 || header.Cashier is < 1 or > short.MaxValue || header.SaleId == Guid.Empty || receipt.Closeout < 1 || receipt.Sequence < 1 || receipt.EmployeeId is < 0 or > short.MaxValue || receipt.ClientId < 0 || receipt.ReceiptTime == default)
            throw new ArgumentException("The commercial register, cashier and receipt identity must be assigned before payment.");
        var prefix = header.Station.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + "-";
        // The invoice must be the station prefix plus eight digits matching Sequence. For example,
        // station 3 and sequence 42 require "03-00000042": length 11, prefix "03-", and
        // int.Parse("00000042") is 42. An all-zero number is rejected.
        if (string.IsNullOrEmpty(receipt.Invoice) || receipt.Invoice.Length != 11 || !receipt.Invoice.StartsWith(prefix, StringComparison.Ordinal) || receipt.Invoice[3..].AsSpan().ContainsAnyExceptInRange('0', '9') || receipt.Invoice[3..] == "00000000" || int.Parse(receipt.Invoice[3..], System.Globalization.CultureInfo.InvariantCulture) != receipt.Sequence)
            throw new ArgumentException("The receipt must have its station and eight-digit invoice number.");
    }

    public static void Validate(SaleFinalization sale, CommercialReceipt receipt)
    {
        ValidateReceipt(sale.Snapshot.Header, receipt);
        // The caption's value is discarded; the call runs for whatever checks Caption applies to
        // the service.
        _ = SaleServices.Caption(sale.Snapshot.Header.Service);
        if (sale.Snapshot.Header.LegacyOrder is { } legacyOrigin)
        {
            LegacyNamedOrders.ValidateOrigin(legacyOrigin);
            // A legacy origin must come from the same target, belong to a plain Sale, and not sit
            // beside a current Order.
            if (legacyOrigin.TargetId != receipt.TargetId || sale.Snapshot.Header.TransactionType != TransactionType.Sale || sale.Snapshot.Header.Order is not null)
                throw new InvalidOperationException("The original order belongs to a different sale or store connection.");
        }
        ValidateFinancialEvidence(sale);
        // Only eWIC payments in the Applied state are compared to the receipt target.
        if (sale.Snapshot.Header.EwicPayments?.Any(x => x.State == EwicPaymentState.Applied && x.TargetId != receipt.TargetId) == true)
            throw new SaleConflictException("An eWIC payment belongs to a different database connection.");
        if (sale.Tenders.Any(x => x.Kind == TenderKind.StoreCredit) && sale.Snapshot.Header.StoreCredit.TargetId != receipt.TargetId)
            throw new InvalidOperationException("The store credit belongs to another connection.");
        // Receipt fields expect exactly five tax components and an item count within the short
        // range.
        if (sale.Totals.ItemCount is < short.MinValue or > short.MaxValue || sale.Totals.TaxComponents.Count != 5) throw new InvalidOperationException("The sale totals do not fit the existing receipt fields.");
        var totals = sale.Totals;
        // Header totals, change, earned loyalty, every tax component and every tender amount must
        // each pass FitsNumeric.
        if (new[] { totals.Total, totals.Subtotal, totals.Tax, totals.Discount, totals.EbtEligible, totals.WicEligible, totals.Cost, totals.NonTax, totals.Taxable, totals.Deposit, sale.SignedChange, sale.Loyalty?.Earned ?? 0m }.Concat(totals.TaxComponents).Concat(sale.Tenders.Select(x => x.SignedAmount)).Any(x => !FitsNumeric(x)))
            throw new InvalidOperationException("A receipt amount exceeds the existing database field range.");
        foreach (var detail in sale.Details)
        {
            if (detail.LineNumber is < 1 or > short.MaxValue || detail.ItemCount is < short.MinValue or > short.MaxValue || detail.UnitCase is < short.MinValue or > short.MaxValue || detail.Deli is < short.MinValue or > short.MaxValue || detail.DepositId is < short.MinValue or > short.MaxValue || detail.Barcode.Length > 16 || detail.Serial.Length > 16 || detail.Description.Length > 40 || detail.Barcode.Contains('\0') || detail.Serial.Contains('\0') || detail.Description.Contains('\0'))
                throw new InvalidOperationException("An item does not fit the existing receipt fields.");
            // Quantities are checked after Pos01Calculator.Numeric with 4 places against
            // 99999999.9999, that is eight integer digits and four decimals. Both the multiplied
            // quantity and Qty must fit.
            if (Math.Abs(Pos01Calculator.Numeric(detail.Quantity * detail.QuantityMultiplier, 4)) > 99999999.9999m || Math.Abs(Pos01Calculator.Numeric(detail.Qty, 4)) > 99999999.9999m)
                throw new InvalidOperationException("The item quantity exceeds the existing database field range.");
            if (new[] { detail.Cost, detail.CostExtended, detail.Price, detail.PriceExtended, detail.OriginalPrice, detail.OriginalPriceExtended, detail.Discount, detail.TaxRate, detail.TaxValue, detail.NonTax, detail.TaxableAmount, detail.DepositUnitValue, detail.DepositTotal }.Any(x => !FitsNumeric(x)))
                throw new InvalidOperationException("An item amount exceeds the existing database field range.");
        }
    } public static void ValidateFinancialEvidence(SaleFinalization sale)
    {
        // The sale is rebuilt from its own snapshot and both versions are fingerprinted, so stored
        // totals, tenders or details that differ from a fresh SaleFinalization.Create are
        // rejected.
        if (Fingerprint(sale) != Fingerprint(SaleFinalization.Create(sale.Snapshot))) throw new SaleConflictException("The commercial receipt does not match the completed sale.");
        if (sale.Snapshot.Header.EwicSale != EwicSaleKind.None || sale.Tenders.Any(static x => !SupportsTender(x.Kind)))
            throw new InvalidOperationException("This payment requires its complete processor authorization workflow before posting.");
        ConfiguredTender.Validate(sale.Tenders);
        JalreraPayments.ValidateCompleted(sale.Snapshot);
        EwicPayments.ValidateCompleted(sale.Snapshot);
        if (sale.Tenders.Any(x => x.Kind == TenderKind.StoreCredit))
        {
            StoreCredits.ValidatePayment(sale.Snapshot, 0m);
            // The balance check is skipped when the header issues store credit rather than
            // spending it.
            if (!sale.Snapshot.Header.StoreCredit.Issue && StoreCredits.Applied(sale.Snapshot) > sale.Snapshot.Header.StoreCredit.ObservedBalance)
                throw new InvalidOperationException("The store credit has insufficient balance.");
        }
        var reward = sale.Tenders.Where(x => x.Kind == TenderKind.Reward).Sum(x => x.SignedAmount);
        // All reward tenders are summed first. For example, tenders of 5 and 3 against an observed
        // balance of 7 give 8 > 7 and throw. A Sale type, a member id above zero and a known
        // balance are also required.
        if (sale.Tenders.Any(x => x.Kind == TenderKind.Reward) && (reward <= 0m || sale.Snapshot.Header.TransactionType != TransactionType.Sale || sale.Loyalty?.MemberId is not > 0 || sale.Snapshot.Header.Loyalty?.ObservedBalance is not { } loyaltyBalance || reward > loyaltyBalance))
            throw new InvalidOperationException("The reward payment requires its member and sufficient observed balance.");
        var account = sale.Tenders.Where(x => x.Kind == TenderKind.Account).Sum(x => x.SignedAmount);
        if (sale.Tenders.Any(x => x.Kind == TenderKind.Account) && (sale.Snapshot.Header.Customer?.Id is not > 0 || sale.Snapshot.Header.TransactionType != TransactionType.Sale || account <= 0m))
            throw new InvalidOperationException("An On Account payment requires its customer and a positive sale.");
        if (sale.Tenders.Any(x => x.Kind == TenderKind.Account)) AccountPayments.Money(account, false);
    } public static string Fingerprint<T>(T value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(value))));
    /// <summary>
    /// A value fits when its absolute value after Numeric with 2 places is at most 9999999999.99,
    /// ten integer digits and two decimals.
    /// </summary>
    internal static bool FitsNumeric(decimal value) => Math.Abs(Pos01Calculator.Numeric(value, 2)) <= 9999999999.99m;
}

public sealed class CommercialSalePublisher(ICommercialSaleJournal journal, ICommercialSaleGateway gateway, Action<SalePostingPart, double>? stageCompleted = null)
{
    public Task<CommercialSalePosting> PublishAsync(Guid saleId, CancellationToken cancellation = default) => PublishCoreAsync(saleId, false, cancellation);
    public Task<CommercialSalePosting> PublishTotalsAsync(Guid saleId, CancellationToken cancellation = default) => PublishCoreAsync(saleId, true, cancellation);
    public Task<CommercialSalePosting> PublishCheckoutAsync(Guid saleId, bool backgroundDetails, CancellationToken cancellation = default) => PublishCoreAsync(saleId, backgroundDetails, cancellation, true);

    /// <summary>
    /// With wait false, a SaleConflictException from the lease call propagates at once. With wait
    /// true it retries every 100 ms until 25 seconds have passed, and then the exception escapes.
    /// </summary>
    private async Task<IDisposable?> AcquireAsync(bool wait, CancellationToken cancellation)
    {
        var started = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            try { return journal.AcquirePostingLease(); }
            catch (SaleConflictException) when (wait && started.Elapsed < TimeSpan.FromSeconds(25)) { await Task.Delay(100, cancellation); }
        }
    }

    private async Task<CommercialSalePosting> PublishCoreAsync(Guid saleId, bool deferDetails, CancellationToken cancellation, bool waitForLease = false)
    {
        // This check runs before the lease is taken, so a journal without deferred-detail support
        // fails without waiting.
        if (deferDetails && journal is not ICommercialDeferredDetails) throw new InvalidOperationException("A durable detail journal is required.");
        // Deferred and checkout publishing wait for the lease; plain PublishAsync does not. The
        // lease is disposed when the method returns or throws.
        using var lease = await AcquireAsync(deferDetails || waitForLease, cancellation);
        var posting = journal.ReadPosting(saleId) ?? throw new InvalidOperationException("No commercial posting is assigned to this sale.");
        if (journal is ICommercialSaleOutbox stagingJournal && stagingJournal.IsCommercialSaleQueued(saleId)) throw new SaleConflictException("SClient owns this sale. Direct database publication is not permitted.");
        if (!string.Equals(posting.Receipt.TargetId, gateway.TargetId, StringComparison.Ordinal)) throw new SaleConflictException("This receipt belongs to a different database connection.");
        // Validation runs on every call, including for postings that are already completed, before
        // the early return below.
        CommercialSaleRules.Validate(posting.Sale, posting.Receipt);
        if (posting.NeedsReview || posting.State == SalePostingState.Completed) return posting;
        // States advance in order. A Ready posting sends Main; if that leaves it MainCommitted,
        // the next line handles details in the same call, either deferring them through the
        // journal or sending them.
        if (posting.State == SalePostingState.Ready) posting = await Send(posting, SalePostingPart.Main, cancellation);
        if (posting.State == SalePostingState.MainCommitted) posting = deferDetails ? ((ICommercialDeferredDetails)journal).DeferDetails(posting) : await Send(posting, SalePostingPart.Detail, cancellation);
        return posting;
    }

    private async Task<CommercialSalePosting> Send(CommercialSalePosting posting, SalePostingPart part, CancellationToken cancellation)
    {
        var timer = System.Diagnostics.Stopwatch.StartNew();
        // The gateway transaction is opened before the journal is touched, so a failure or
        // cancellation here leaves the journal state unchanged.
        await using var transaction = await gateway.BeginAsync(posting, part, cancellation);
        cancellation.ThrowIfCancellationRequested();
        // The journal is updated before the gateway commit and confirmed after it. A failure
        // between these calls leaves the posting as StartCommit stored it, without the
        // ConfirmCommit result.
        posting = journal.StartCommit(posting, part);
        await transaction.CommitAsync();
        var committed = journal.ConfirmCommit(posting, part);
        // The callback receives the part and its elapsed milliseconds, measured from before the
        // transaction opened, and only after the commit is confirmed.
        stageCompleted?.Invoke(part, timer.Elapsed.TotalMilliseconds);
        return committed;
    }
}

public sealed record CommercialSaleEnvelope(int Version, string ClientId, string TargetId, Guid OperationId, string PayloadHash, CommercialSalePosting Posting);
