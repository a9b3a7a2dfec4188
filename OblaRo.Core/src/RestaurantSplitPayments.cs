/*
 * Splits a restaurant sale's remaining balance into 2 to 99 payment tickets and tracks how each
 * ticket is paid. Configure creates the split state. Select moves the ticket that the next payment
 * targets. Allocate records an attempt that ties a tender operation id to the selected ticket,
 * with its quoted amount and unpaid weight. Tickets rebuilds every ticket's status from those
 * attempts and the sale's tender entries, then Divide shares the current cash and card totals
 * across tickets by unpaid weight. Changes come back as new snapshots built with record `with`
 * expressions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OblaRo.Core;

/// <summary>
/// Weight is the unpaid fraction of a ticket's share: 1 means untouched and 0 means fully covered.
/// Paid is set only when the weight reaches 0 and some amount was paid.
/// </summary>
public sealed record RestaurantPaymentTicket(
    int Number,
    decimal Weight,
    decimal CashDue,
    decimal CardDue,
    decimal PaidAmount,
    decimal CashChange,
    string Method,
    bool Paid,
    bool Review);

public static class RestaurantSplitPayments
{
    /// <summary>
    /// Leftover weights below this count as fully paid, so division residue such as 1 - 3 × (1/3)
    /// does not keep a ticket open.
    /// </summary>
    private const decimal Epsilon = 0.000000000000001m;

    /// <summary>
    /// Changes are allowed only on an open or tendering restaurant sale that is not completed, has
    /// no receipt origin, has no header cash received and has no unresolved card payment.
    /// </summary>
    private static void RequireMutable(SaleSnapshot sale)
    {
        if (sale.Header.Restaurant is null || sale.Header.Status is not ("Open" or "Tendering") ||
            sale.Header.CompletedAt.HasValue || sale.Header.ReceiptOrigin is not null ||
            sale.Header.Cash?.Received > 0 || HasUncertain(sale))
            throw new InvalidOperationException("Finish or resolve the current payment before changing payment tickets.");
    }

    /// <summary>
    /// States numbered 0 to 2, or ContinuedUnconfirmed, count as unresolved. A null payment list
    /// gives false through `is true`.
    /// </summary>
    public static bool HasUncertain(SaleSnapshot sale) =>
        sale.Header.JalreraPayments?.Any(x => (int)x.State is >= 0 and <= 2 || x.State == JalreraPaymentState.ContinuedUnconfirmed) is true;

    /// <summary>
    /// Calls Tickets, so a corrupt saved split throws here instead of returning false.
    /// </summary>
    public static bool CanReset(SaleSnapshot sale) =>
        !HasUncertain(sale) && !Tickets(sale).Any(x => x.PaidAmount > 0) && sale.Header.Status is "Open" or "Tendering";

    public static SaleSnapshot Configure(SaleSnapshot sale, int parts)
    {
        RequireMutable(sale);
        // A value of 0 removes the split. The value 1, negatives and values over 99 are rejected.
        if (parts is < 0 or > 99 || parts == 1) throw new ArgumentException("Choose from 2 to 99 tickets.");
        if (!CanReset(sale)) throw new InvalidOperationException("Keep these tickets until their payments are completed or reversed.");
        // With 10 tickets, both the cash and the card due must be at least 0.10, so each ticket
        // gets at least one cent.
        if (parts > 0 && (DualPricing.Due(sale, TenderKind.Cash) < parts / 100m ||
            DualPricing.Due(sale, TenderKind.Credit) < parts / 100m))
            throw new InvalidOperationException("Each ticket needs at least one cent. Choose fewer tickets.");
        // A new split gets a fresh id, starts on ticket 1 and has no attempts.
        return sale with
        {
            Header = sale.Header with
            {
                Revision = sale.Header.Revision + 1,
                RestaurantSplit = parts == 0 ? null : new(Guid.NewGuid(), parts, 1, [])
            }
        };
    }

    public static SaleSnapshot Select(SaleSnapshot sale, int ticket)
    {
        RequireMutable(sale);
        var split = sale.Header.RestaurantSplit ?? throw new InvalidOperationException("Create the payment tickets first.");
        var item = Tickets(sale).SingleOrDefault(x => x.Number == ticket) ?? throw new ArgumentException("Choose an existing ticket.");
        if (item.Paid || item.Review) throw new InvalidOperationException("Choose an unpaid ticket with no unresolved payment.");
        // Choosing the ticket that is already selected returns the same snapshot without raising
        // the revision.
        return split.Selected == ticket ? sale : sale with
        {
            Header = sale.Header with
            {
                Revision = sale.Header.Revision + 1,
                RestaurantSplit = split with { Selected = ticket }
            }
        };
    }

    public static IReadOnlyList<RestaurantPaymentTicket> Tickets(SaleSnapshot sale)
    {
        var split = sale.Header.RestaurantSplit;
        if (split is null) return [];
        // Saved state must have a non-empty id, a valid selected ticket and unique attempt
        // operation ids.
        if (split.Id == Guid.Empty || split.Parts is < 2 or > 99 || split.Selected < 1 || split.Selected > split.Parts ||
            split.Attempts.Select(x => x.OperationId).Distinct().Count() != split.Attempts.Count)
            throw new InvalidDataException("Invalid saved payment tickets.");
        // ToDictionary throws if two tender entries share an operation id.
        var entries = (sale.Header.Tenders?.Entries ?? []).ToDictionary(x => x.OperationId);
        var result = new List<RestaurantPaymentTicket>();
        for (var ticket = 1; ticket <= split.Parts; ticket++)
        {
            decimal allocated = 0, paid = 0, change = 0;
            var kinds = new HashSet<TenderKind>();
            var review = false;
            foreach (var attempt in split.Attempts.Where(x => x.Ticket == ticket))
            {
                // Only attempts with a live, non-voided tender entry reduce the ticket's weight.
                // Attempts without one still feed the review flag.
                if (attempt.OperationId == Guid.Empty || attempt.Quote <= 0 || attempt.Weight is <= 0 or > 1)
                    throw new InvalidDataException("Invalid saved ticket allocation.");
                if (entries.TryGetValue(attempt.OperationId, out var entry) && entry.VoidedAt is null)
                {
                    if (entry.Kind != attempt.Kind) throw new InvalidDataException("The ticket payment method changed.");
                    // Weight 1, quote 20.00 and entry 15.00 add 0.75, which leaves a weight of
                    // 0.25. Paying above the quote is capped at the full weight.
                    allocated += attempt.Weight * Math.Min(1, entry.Amount / attempt.Quote);
                    paid += entry.Amount;
                    kinds.Add(entry.Kind);
                    // Change is counted only when the attempt stored the cash handed over.
                    if (attempt.CashReceived is { } received) change += Math.Max(0, received - entry.Amount);
                }
                review |= sale.Header.JalreraPayments?.Any(x => x.Id == attempt.OperationId &&
                    ((int)x.State is >= 0 and <= 2 || x.State == JalreraPaymentState.ContinuedUnconfirmed)) is true;
            }

            var due = Math.Max(0, 1 - allocated);
            if (due < Epsilon) due = 0;
            var method = kinds.Count > 1 ? "Cash + Card" :
                kinds.Contains(TenderKind.Credit) ? "Card" : kinds.Contains(TenderKind.Cash) ? "Cash" : "";
            // CashDue and CardDue start at zero and are filled in after every weight is known.
            result.Add(new(ticket, due, 0, 0, paid, change, method, due == 0 && paid > 0, review));
        }

        // Fully paid tickets have weight 0, so Divide gives them nothing and the whole remaining
        // due lands on the open tickets.
        var cash = Divide(Math.Max(0, DualPricing.Due(sale, TenderKind.Cash)), result.Select(x => x.Weight).ToArray());
        var card = Divide(Math.Max(0, DualPricing.Due(sale, TenderKind.Credit)), result.Select(x => x.Weight).ToArray());
        return result.Select((ticket, index) => ticket with { CashDue = cash[index], CardDue = card[index] }).ToArray();
    }

    /// <summary>
    /// Gives each ticket its floored share in cents, then hands the leftover cents to the largest
    /// remainders, with ties going to the lower index. For 10.00 and weights 1, 1, 1, each ticket
    /// gets 333 cents with one cent left over, so the result is 3.34, 3.33, 3.33.
    /// </summary>
    private static decimal[] Divide(decimal total, decimal[] weights)
    {
        var result = new decimal[weights.Length];
        var weightTotal = weights.Sum();
        if (weightTotal == 0 || total == 0) return result;
        // The total is rounded to cents, away from zero, before splitting, so the shares add back
        // to the rounded total.
        var cents = (long)(decimal.Round(total, 2, MidpointRounding.AwayFromZero) * 100);
        var remainders = new List<(int Index, decimal Remainder)>();
        long assigned = 0;
        for (var index = 0; index < weights.Length; index++)
        {
            if (weights[index] == 0) continue;
            var exact = cents * weights[index] / weightTotal;
            var whole = decimal.ToInt64(decimal.Floor(exact));
            result[index] = whole / 100m;
            assigned += whole;
            remainders.Add((index, exact - whole));
        }
        foreach (var item in remainders.OrderByDescending(x => x.Remainder).ThenBy(x => x.Index).Take(checked((int)(cents - assigned))))
            result[item.Index] += .01m;
        return result;
    }

    public static decimal Due(SaleSnapshot sale, TenderKind kind)
    {
        var split = sale.Header.RestaurantSplit;
        // Without a split, the plain sale due applies. With a split, only the selected ticket's
        // share is returned.
        if (split is null) return DualPricing.Due(sale, kind);
        if (kind is not TenderKind.Cash and not TenderKind.Credit) throw new InvalidOperationException("Choose Cash or Card for a payment ticket.");
        var selected = Tickets(sale).Single(x => x.Number == split.Selected);
        return kind == TenderKind.Credit ? selected.CardDue : selected.CashDue;
    }

    /// <summary>
    /// For split cash payments that stored the amount handed over, returns that amount rather than
    /// the entry amount. The stored amount must be at least the entry amount and equal its
    /// Pos01Calculator.Numeric value at 2 places.
    /// </summary>
    public static decimal Received(SaleSnapshot sale, TenderEntry entry)
    {
        if (entry.Kind != TenderKind.Cash || sale.Header.RestaurantSplit is null)
            return entry.Amount;
        if (sale.Header.RestaurantSplit.Attempts.SingleOrDefault(x => x.OperationId == entry.OperationId)?.CashReceived is not
            { } received) return entry.Amount;
        return received >= entry.Amount && received == Pos01Calculator.Numeric(received, 2)
            ? received
            : throw new InvalidDataException("The ticket cash receipt does not match its payment.");
    }

    public static (SaleSnapshot Sale, decimal Representative) Allocate(
        SaleSnapshot sale,
        Guid id,
        TenderKind kind,
        decimal entered,
        bool terminal = false)
    {
        var split = sale.Header.RestaurantSplit;
        // Without a split, the entered amount passes through unchanged.
        if (split is null) return (sale, entered);
        if (kind is not TenderKind.Cash and not TenderKind.Credit) throw new InvalidOperationException("Choose Cash or Card for a payment ticket.");
        // A repeated operation id is treated as a retry. Its details must match the first attempt,
        // and no new attempt is added.
        var existing = split.Attempts.SingleOrDefault(x => x.OperationId == id);
        if (existing is not null)
        {
            if (existing.Kind != kind || (existing.CashReceived is { } received && received != entered))
                throw new SaleConflictException("This ticket payment already has different details.");
            if (kind != TenderKind.Cash && entered > existing.Quote) throw new SaleConflictException("The approval exceeds this ticket's amount.");
            return (sale, kind == TenderKind.Cash ? Math.Min(entered, existing.Quote) : entered);
        }
        RequireMutable(sale);
        // New attempts always go to the currently selected ticket.
        var ticket = Tickets(sale).Single(x => x.Number == split.Selected);
        var due = kind == TenderKind.Credit ? ticket.CardDue : ticket.CashDue;
        if (ticket.Paid || ticket.Review || due <= 0) throw new InvalidOperationException("Select an unpaid ticket before collecting payment.");
        TenderCheckout.ValidateAmount(kind, entered, due);
        if (HasUncertain(sale)) throw new InvalidOperationException("Resolve the saved card attempt before collecting again.");
        // The quote is the ticket's current due and the weight is its unpaid fraction. These later
        // turn the entry amount into covered weight. Cash handed over is stored only for
        // non-terminal cash.
        var attempt = new RestaurantSplitAttempt(id, ticket.Number, kind, due, ticket.Weight,
            kind == TenderKind.Cash && !terminal ? entered : null);
        // Cash above the due becomes change. For 50.00 entered against 32.40, the function returns
        // 32.40, and Tickets later reports 17.60 change.
        var representative = kind == TenderKind.Cash ? Math.Min(entered, due) : entered;
        // Only the attempt list is replaced, and the revision is left as is.
        var changed = sale with
        {
            Header = sale.Header with
            {
                RestaurantSplit = split with { Attempts = [.. split.Attempts, attempt] }
            }
        };
        return (changed, representative);
    }
}
