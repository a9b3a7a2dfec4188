/*
 * Applies EBT Food tenders to a sale by allocating each approved amount across eligible detail
 * lines and rebuilding those lines so that the covered share carries no tax. The sale header holds
 * a ledger with the pre-exemption lines and, for each application, its per-line allocations; the
 * lines written back are rebuilt from that ledger rather than edited in place. Available,
 * PreviewLines and Accept share the same Basis, Direction, Active and Allocate steps.
 * ReconcileRemoved, ForItemEdit and ReconcileItems rebuild the lines after tenders or items
 * change. ValidateCompleted checks that the tenders, the ledger and the lines still agree.
 */
using System.Globalization;

namespace OblaRo.Core;

/// <summary>Finalizes EBT Food merchandise subtotal without creating a second tax basis.</summary>
public static class EbtFoodPayments
{
    /// <summary>
    /// True only when an active EBT Food tender exists. A ledger whose tenders are all inactive
    /// does not count, and a sale with no tender ledger gives false.
    /// </summary>
    public static bool HasApplied(SaleSnapshot sale) =>
        sale.Header.Tenders?.Active.Any(x => x.Kind == TenderKind.EbtFood) is true;

    /// <summary>
    /// Returns the ledger's original lines once a ledger exists; before any application, the
    /// current lines have not been projected yet.
    /// </summary>
    public static IReadOnlyList<DetailLine> BeforeExemption(SaleSnapshot sale) =>
        sale.Header.EbtFood?.OriginalLines ?? sale.Lines;

    /// <summary>
    /// Gives +1 for a sale and -1 for a refund. It uses the tender ledger's SaleTotal when present,
    /// otherwise the unpaid total of the current lines. Zero means there is nothing to apply.
    /// </summary>
    private static int Direction(SaleSnapshot sale) =>
        Math.Sign(sale.Header.Tenders?.SaleTotal ?? Pos01Calculator.UnpaidTotals(sale.Lines).Total);

    /// <summary>
    /// With no ledger yet, the current lines (copied into a new array) become the originals and
    /// there are no applications.
    /// </summary>
    private static EbtFoodLedger Basis(SaleSnapshot sale) =>
        sale.Header.EbtFood ??
        new([.. sale.Lines], Array.Empty<EbtFoodApplication>());

    /// <summary>
    /// Keeps only the applications whose operation id matches an active EBT Food tender.
    /// Applications whose tender is no longer active stay in the ledger but are ignored everywhere.
    /// </summary>
    private static IEnumerable<EbtFoodApplication> Active(SaleSnapshot sale, EbtFoodLedger ledger) =>
        ledger.Applications.Where(a => sale.Header.Tenders?.Active.Any(t =>
            t.Kind == TenderKind.EbtFood && t.OperationId == a.OperationId) is true);

    private static decimal Eligible(DetailLine line)
    {
        // Lines with nonzero Borrador, Fs other than 1, department cash movements and department
        // coupons contribute nothing.
        if (line.Borrador != 0 || line.Fs != 1 ||
            DepartmentCash.IsMovement(line) || line.DepartmentCoupon)
            return 0m;
        // Gives the smaller magnitude of Fsvalue and Priceext, signed like Priceext. For example,
        // Priceext -5.00 with Fsvalue 3.00 gives -3.00; callers multiply by the direction so
        // refund lines become positive.
        return Math.Sign(line.Priceext) *
            Math.Min(Math.Abs(line.Fsvalue), Math.Abs(line.Priceext));
    }

    public static decimal Available(SaleSnapshot sale)
    {
        string status = sale.Header.Status;
        // Only Open or Tendering sales with no cash received, and only transaction types 1 or 2,
        // can take EBT Food.
        if (!(status == "Open" || status == "Tendering") ||
            sale.Header.Cash is { Received: > 0m })
            return 0m;
        if (sale.Header.TransactionType is not (1 or 2))
            return 0m;
        // Blocked during an eWIC sale, while an eWIC payment is pending, while department cash is
        // active, or when lines carry Aplcant/Aplvalue that no applied eWIC payment accounts for.
        if (sale.Header.EwicSale != 0 || EwicPayments.Pending(sale) is not null ||
            DepartmentCash.HasActive(sale) ||
            (sale.Lines.Any(x => x.Aplcant != 0 || x.Aplvalue != 0) &&
             !EwicPayments.HasApplied(sale)))
            return 0m;
        EbtFoodLedger ledger = Basis(sale);
        int direction = Direction(sale);
        if (direction == 0) return 0m;
        decimal received = sale.Header.Tenders?.Received ?? 0m;
        var prior = Active(sale, ledger).ToArray();
        // Remaining eligible amount: the original eligible total in the sale's direction minus the
        // amounts of active prior applications, floored at zero.
        decimal basis = Math.Max(0m,
            direction * ledger.OriginalLines.Sum(Eligible) -
            prior.Sum(x => x.Amount));
        decimal due = Math.Abs(DualPricing.Due(sale, TenderKind.EbtFood));
        // Capped by the amount DualPricing reports as due for EBT Food and by 999999.99.
        decimal upper = Math.Min(999999.99m,
            Math.Min(basis, due));
        if (upper <= 0m) return 0m;
        // Refund projections leave the lines unchanged, so the tax never moves and no search is
        // needed.
        if (direction < 0)
            return Pos01Calculator.Numeric(upper, 2);
        // Searches in cents for the largest amount whose projected unpaid total, less the amount
        // already received and the amount itself, stays at or above zero. Exempting tax lowers the
        // total as the amount grows, so the cap alone can overpay.
        long lo = 0, hi = (long)decimal.Floor(upper * 100m);
        while (lo < hi)
        {
            // The midpoint rounds up so that setting lo = mid always makes progress. For example,
            // lo 0 and hi 1 tries 1, which then either becomes lo or drops hi to 0.
            long mid = lo + (hi - lo + 1) / 2;
            decimal amount = mid / 100m;
            var alloc = Allocate(ledger, prior, amount, direction);
            decimal total = Pos01Calculator.UnpaidTotals(Project(
                ledger.OriginalLines, prior.SelectMany(x => x.Lines).Concat(alloc),
                false)).Total - received - amount;
            if (total >= 0) lo = mid; else hi = mid - 1;
        }
        return lo / 100m;
    }

    public static IReadOnlyList<DetailLine> PreviewLines(SaleSnapshot sale, decimal amount)
    {
        // A zero amount returns the current lines without any validation.
        if (amount == 0m) return sale.Lines;
        decimal available = Available(sale);
        // Rejects negative amounts, amounts with more than two decimals, and amounts above
        // Available.
        if (amount < 0 || amount != Pos01Calculator.Numeric(amount, 2) ||
            amount > available)
            throw new InvalidOperationException(
                "The EBT Food preview exceeds the remaining eligible food balance.");
        ValidateCompleted(sale);
        EbtFoodLedger ledger = Basis(sale);
        int direction = Direction(sale);
        var prior = Active(sale, ledger).ToArray();
        var allocations = Allocate(ledger, prior, amount, direction);
        // In a refund the projection returns the original lines untouched, so the preview shows no
        // tax change.
        return Project(ledger.OriginalLines,
            prior.SelectMany(x => x.Lines).Concat(allocations), direction < 0);
    }

    public static SaleSnapshot Accept(SaleSnapshot sale, Guid operationId, decimal amount,
        DateTimeOffset now, bool processorConfirmed)
    {
        if (!processorConfirmed)
            throw new InvalidOperationException(
                "EBT Food needs PINPAD approval or confirmation of an external payment.");
        if (operationId == Guid.Empty || now == default)
            throw new ArgumentException(
                "The EBT Food payment needs its identity and confirmation time.");
        // Replaying the same operation id with the same kind and amount returns the sale
        // unchanged. A mismatch is a conflict, and duplicate entries with that id make
        // SingleOrDefault throw.
        var existing = sale.Header.Tenders?.Entries.SingleOrDefault(x => x.OperationId == operationId);
        if (existing is not null)
        {
            if (existing.Kind != TenderKind.EbtFood || existing.Amount != amount)
                throw new SaleConflictException(
                    "This EBT Food operation was already recorded with another amount.");
            return sale;
        }
        DepartmentCash.Validate(sale);
        DepartmentCoupons.Validate(sale);
        ValidateCompleted(sale);
        // Once payments exist, the stored SaleTotal must still equal the current settlement total;
        // otherwise the caller is working from a stale balance.
        if (sale.Header.Tenders is { Received: > 0m } existingTenders &&
            existingTenders.SaleTotal != DualPricing.SettlementTotals(sale).Total)
            throw new SaleConflictException(
                "The payment balance changed. Reload before continuing.");
        // This repeats the checks from PreviewLines, except that zero is rejected here.
        decimal available = Available(sale);
        if (amount <= 0m || amount != Pos01Calculator.Numeric(amount, 2) || amount > available)
            throw new InvalidOperationException(
                "EBT Food cannot exceed the remaining eligible food amount: $" +
                available.ToString("0.00", CultureInfo.InvariantCulture));
        EbtFoodLedger basis = Basis(sale);
        int direction = Direction(sale);
        var prior = Active(sale, basis).ToArray();
        var application = new EbtFoodApplication(operationId, amount, direction < 0,
            now, Allocate(basis, prior, amount, direction));
        // The new application is appended to the ledger and the original lines stay as they were.
        var ledger = basis with { Applications = [.. basis.Applications, application] };
        var lines = Project(ledger.OriginalLines,
            prior.SelectMany(x => x.Lines).Concat(application.Lines), direction < 0);
        decimal projectedTotal = Pos01Calculator.UnpaidTotals(lines).Total;
        // SaleTotal is replaced with the projected total because removing tax on the covered share
        // lowers what is owed.
        var tenders = (sale.Header.Tenders ?? new TenderLedger(projectedTotal,
            Array.Empty<TenderEntry>())) with { SaleTotal = projectedTotal };
        // The amount is checked against the balance before the new entry is added.
        TenderCheckout.ValidateAmount(TenderKind.EbtFood, amount, tenders.SignedBalance);
        tenders = tenders with
        {
            Entries = [.. tenders.Entries, new TenderEntry(operationId,
                TenderKind.EbtFood, amount, now, "EBT Food", null)]
        };
        // Revision is incremented in checked arithmetic, so overflow throws instead of wrapping.
        // CreditSettlement is cleared, and the sale settles when nothing remains.
        return sale with
        {
            Lines = lines,
            Header = sale.Header with
            {
                Revision = checked(sale.Header.Revision + 1), EbtFood = ledger,
                Tenders = tenders,
                CreditSettlement = false,
                Status = tenders.Remaining == 0m ? "TenderSettled" : "Tendering",
                CompletedAt = tenders.Remaining == 0m ? now : null
            }
        };
    }

    public static SaleSnapshot ReconcileRemoved(SaleSnapshot sale)
    {
        // Rebuilds the lines from only the still-active applications, so voided EBT Food tenders
        // give their tax back.
        if (sale.Header.EbtFood is not { } ledger || sale.Header.Tenders is not { } tenders)
            return sale;
        var prior = Active(sale, ledger).ToArray();
        var lines = Project(ledger.OriginalLines,
            prior.SelectMany(x => x.Lines), Direction(sale) < 0);
        // The credit flag is set only when dual pricing is enabled and the last active tender is
        // Credit.
        bool creditTail = DualPricing.Enabled(sale.Header.ValueFeeC) &&
            tenders.Active.LastOrDefault() is { Kind: TenderKind.Credit };
        // This intermediate snapshot exists only to compute the settlement total with the rebuilt
        // lines and the new flag.
        var reconciled = sale with
        {
            Lines = lines,
            Header = sale.Header with { CreditSettlement = creditTail }
        };
        tenders = tenders with
        {
            SaleTotal = DualPricing.SettlementTotals(reconciled).Total
        };
        // The status falls back to Open when nothing has been received. The ledger is dropped once
        // no application is active, and CompletedAt uses the current UTC time.
        return sale with
        {
            Lines = lines,
            Header = sale.Header with
            {
                Tenders = tenders,
                CreditSettlement = creditTail,
                Status = tenders.Received == 0m ? "Open" :
                    tenders.Remaining == 0m ? "TenderSettled" : "Tendering",
                EbtFood = prior.Length == 0 ? null : ledger,
                CompletedAt = tenders.Remaining == 0m && tenders.Received > 0m ?
                    DateTimeOffset.UtcNow : null
            }
        };
    }

    /// <summary>
    /// Sums the active allocations for one line; with no ledger, the result is zero.
    /// </summary>
    public static decimal Covered(SaleSnapshot sale, Guid lineId) =>
        (sale.Header.EbtFood is { } ledger ? Active(sale, ledger) : [])
            .SelectMany(x => x.Lines).Where(x => x.LineId == lineId).Sum(x => x.Amount);

    public static SaleSnapshot ForItemEdit(SaleSnapshot sale)
    {
        if (!HasApplied(sale)) return sale;
        ValidateCompleted(sale);
        // Edits start from the pre-exemption lines; ReconcileItems later reapplies the exemption.
        return sale with { Lines = sale.Header.EbtFood!.OriginalLines };
    }

    public static SaleSnapshot ReconcileItems(SaleSnapshot previous, SaleSnapshot changed)
    {
        if (!HasApplied(previous)) return changed;
        ValidateCompleted(previous);
        var basis = previous.Header.EbtFood!;
        // An item edit must leave every payment record the same, compared by fingerprint.
        if (changed.Header.SaleId != previous.Header.SaleId ||
            changed.Header.TransactionType != previous.Header.TransactionType ||
            CommercialSaleRules.Fingerprint(changed.Header.Tenders) !=
                CommercialSaleRules.Fingerprint(previous.Header.Tenders) ||
            CommercialSaleRules.Fingerprint(changed.Header.EbtFood) !=
                CommercialSaleRules.Fingerprint(basis) ||
            CommercialSaleRules.Fingerprint(changed.Header.JalreraPayments) !=
                CommercialSaleRules.Fingerprint(previous.Header.JalreraPayments) ||
            CommercialSaleRules.Fingerprint(changed.Header.EwicPayments) !=
                CommercialSaleRules.Fingerprint(previous.Header.EwicPayments))
            throw new SaleConflictException(
                "Item edits cannot change an approved EBT Food payment.");
        // Ids must be present and unique because the lines are matched through dictionaries keyed
        // by LineId.
        if (changed.Lines.Any(x => x.LineId == Guid.Empty) ||
            changed.Lines.Select(x => x.LineId).Distinct().Count() != changed.Lines.Count)
            throw new SaleConflictException("Each sale item must retain its own identity.");
        var prior = Active(previous, basis).ToArray();
        var covered = prior.SelectMany(x => x.Lines).Select(x => x.LineId).ToHashSet();
        var originals = basis.OriginalLines.ToDictionary(x => x.LineId);
        var current = changed.Lines.ToDictionary(x => x.LineId);
        // Each covered line must still exist and compare equal to its original, because its
        // allocation was authorized against those values.
        foreach (Guid id in covered)
            if (!current.TryGetValue(id, out var line) || line != originals[id])
                throw new InvalidOperationException(
                    "This item is covered by EBT Food and cannot be changed or removed. You can edit the other items.");
        // Keep changes to uncovered items while retaining their authorized
        // original covered values.
        var basisLines = changed.Lines.Select(x => covered.Contains(x.LineId) ?
            originals[x.LineId] : x).ToArray();
        // Uncovered lines left out of the changed sale also drop out of the originals.
        var nextBasis = basis with { OriginalLines = basisLines };
        var projected = Project(nextBasis.OriginalLines,
            prior.SelectMany(x => x.Lines), Direction(previous) < 0);
        var result = changed with
        {
            Lines = projected,
            Header = changed.Header with { EbtFood = nextBasis }
        };
        ValidateCompleted(result);
        return result;
    }

    public static void ValidateCompleted(SaleSnapshot sale)
    {
        var active = sale.Header.Tenders?.Active
            .Where(x => x.Kind == TenderKind.EbtFood).ToArray() ?? [];
        var basis = sale.Header.EbtFood;
        // A sale with neither EBT Food tenders nor a ledger has nothing to check.
        if (active.Length == 0 && basis is null) return;
        if (basis is null ||
            basis.OriginalLines.Select(x => x.LineId).Distinct().Count() !=
                basis.OriginalLines.Count ||
            basis.Applications.Select(x => x.OperationId).Distinct().Count() !=
                basis.Applications.Count)
            throw new SaleConflictException(
                "The EBT Food allocation record is missing or duplicated.");
        var applications = Active(sale, basis).ToArray();
        // Active matches applications by tender, so an active tender with no application makes
        // these counts differ.
        if (applications.Length != active.Length)
            throw new SaleConflictException(
                "An EBT Food tender has no matching item allocation.");
        int direction = Direction(sale);
        foreach (var application in applications)
        {
            var tender = active.Single(x => x.OperationId == application.OperationId);
            // Each application must mirror its tender's amount and time, match the current
            // direction, and split into unique, positive, two-decimal line amounts on originally
            // eligible lines that add up to its amount.
            if (application.Amount != tender.Amount ||
                application.AcceptedAt != tender.AcceptedAt ||
                application.Refund != direction < 0 ||
                application.Amount <= 0m ||
                application.Lines.Sum(x => x.Amount) != application.Amount ||
                application.Lines.Select(x => x.LineId).Distinct().Count() !=
                    application.Lines.Count ||
                application.Lines.Any(x =>
                    x.Amount <= 0m || x.Amount != Pos01Calculator.Numeric(x.Amount, 2) ||
                    basis.OriginalLines.SingleOrDefault(l => l.LineId == x.LineId) is
                    not { } detail || direction * Eligible(detail) <= 0m))
                throw new SaleConflictException(
                    "The EBT Food tender no longer matches its allocated eligible items.");
        }
        if (applications.Sum(x => x.Amount) >
            Math.Max(0m, direction * basis.OriginalLines.Sum(Eligible)))
            throw new SaleConflictException(
                "The EBT Food amount exceeds the original eligible food balance.");
        // The current lines must be exactly what projecting the active applications onto the
        // originals produces.
        var expected = Project(basis.OriginalLines,
            applications.SelectMany(x => x.Lines), direction < 0);
        if (CommercialSaleRules.Fingerprint(expected) !=
            CommercialSaleRules.Fingerprint(sale.Lines))
            throw new SaleConflictException(
                "The EBT Food tax allocation or sale items changed after payment.");
    }

    private static IReadOnlyList<EbtFoodLineAllocation> Allocate(EbtFoodLedger basis,
        IEnumerable<EbtFoodApplication> prior, decimal amount, int direction)
    {
        // Totals earlier allocations per line, so a line is never allocated past its eligible
        // value.
        var priorByLine = prior.SelectMany(x => x.Lines).GroupBy(x => x.LineId)
            .ToDictionary(x => x.Key, x => x.Sum(v => v.Amount));
        var allocations = new List<EbtFoodLineAllocation>();
        decimal remaining = amount;
        // Fills lines in Noline order, then by LineId. For example, eligible 4.00 and 6.00 with
        // 1.00 already on the first line, and an amount of 5.00, gives 3.00 and 2.00.
        foreach (var line in basis.OriginalLines.OrderBy(x => x.Noline).ThenBy(x => x.LineId))
        {
            decimal eligible = direction * Eligible(line);
            if (eligible <= 0m) continue;
            decimal lineRemaining = Math.Max(0m,
                eligible - priorByLine.GetValueOrDefault(line.LineId));
            decimal allocation = Math.Min(remaining, lineRemaining);
            if (allocation <= 0m) continue;
            allocations.Add(new(line.LineId, allocation));
            remaining -= allocation;
            if (remaining == 0m) break;
        }
        // Any amount left over after all lines are filled means there is too little eligible
        // merchandise.
        if (remaining != 0m)
            throw new SaleConflictException(
                "The approved EBT Food amount has insufficient eligible merchandise.");
        return allocations;
    }

    /// <summary>
    /// Builds an already finalized snapshot whose exempt EBT fraction has
    /// zero tax in the ordinary ECR and TXC tax views. A partial allocation
    /// replaces that fraction with already defined non-taxable food treatment;
    /// this is not a discount and no separate covered/payable basis exists.
    /// </summary>
    private static IReadOnlyList<DetailLine> Project(
        IReadOnlyList<DetailLine> original, IEnumerable<EbtFoodLineAllocation> allocations,
        bool refund)
    {
        var covered = allocations.GroupBy(x => x.LineId)
            .ToDictionary(x => x.Key, x => x.Sum(v => v.Amount));
        return original.Select(line =>
        {
            decimal allocated = covered.GetValueOrDefault(line.LineId);
            if (allocated == 0m) return line;
            decimal max = Math.Abs(Eligible(line));
            // The allocation is checked against the line's eligible value even for refunds.
            if (allocated < 0 || allocated > max || max == 0m)
                throw new SaleConflictException(
                    "EBT Food exceeds this item's eligible value.");
            if (refund) return line; // Historical allocation only; immutable.
            // The uncovered fraction of the line: max 10.00 with 4.00 allocated gives 0.6, so 60%
            // of Vat stays taxable and 40% moves to Nonvat and Nonetax.
            decimal remaining = (max - allocated) / max;
            decimal vat = line.Vat * remaining;
            decimal nonVat = line.Vat - vat;
            // The deposit is scaled and rounded to two places; when it rounds to zero, its
            // identifying fields are cleared too.
            decimal dep = Pos01Calculator.Numeric(line.Tcontdep * remaining, 2);
            // Tax amounts, rates and taxable bases are scaled to five places, and the per-tax
            // flags stay set unless the line is fully covered.
            decimal Scale(decimal value) => Pos01Calculator.Numeric(value * remaining, 5);
            return line with
            {
                Taxvalue = Scale(line.Taxvalue), Taxvalue1 = Scale(line.Taxvalue1),
                Taxvalue2 = Scale(line.Taxvalue2), Taxvalue3 = Scale(line.Taxvalue3),
                Taxvalue4 = Scale(line.Taxvalue4), Taxvalue5 = Scale(line.Taxvalue5),
                Taxrate1 = Scale(line.Taxrate1), Taxrate2 = Scale(line.Taxrate2),
                Taxrate3 = Scale(line.Taxrate3), Taxrate4 = Scale(line.Taxrate4),
                Taxrate5 = Scale(line.Taxrate5), Taxable1 = Scale(line.Taxable1),
                Taxable2 = Scale(line.Taxable2), Taxable3 = Scale(line.Taxable3),
                Taxable4 = Scale(line.Taxable4), Taxable5 = Scale(line.Taxable5),
                Taxable = remaining == 0 ? 0 : line.Taxable,
                Vat = vat,
                Tax1 = remaining == 0m ? 0 : line.Tax1,
                Tax2 = remaining == 0m ? 0 : line.Tax2,
                Tax3 = remaining == 0m ? 0 : line.Tax3,
                Tax4 = remaining == 0m ? 0 : line.Tax4,
                Tax5 = remaining == 0m ? 0 : line.Tax5,
                Taxrate = remaining == 0m ? 0m : line.Taxrate,
                Nonvat = line.Nonvat + nonVat,
                Nonetax = line.Nonetax + nonVat,
                Idcontdep = dep == 0 ? 0 : line.Idcontdep,
                Qcontdep = dep == 0 ? 0 : line.Qcontdep,
                Qtcontdep = dep == 0 ? 0 : line.Qtcontdep,
                Vcontdep = dep == 0 ? 0m : line.Vcontdep,
                Tcontdep = dep
            };
        }).ToArray();
    }
}
