using System.Globalization;
using System.Text.Json;

namespace OblaRo.Core;

/// <summary>Derives and validates the legacy department and card-report annexes.</summary>
public static class CommercialCloseoutAnnexRules
{
    public const int Version = 1;

    public static CommercialCloseoutAnnex Create(CommercialRegisterClose close, CloseoutDepartmentNames names)
    {
        CommercialRegisterRules.Validate(close.Report);
        ValidateNames(names);
        if (close.ClosedAt == default)
            throw new ArgumentException("Freeze the register closing time before constructing its annexes.");
        // Duplicate sale ids keep only their first snapshot, so a repeated sale is neither summed
        // nor reported as a card movement twice.
        var sales = close.Report.Journal.Sales.GroupBy(x => x.Header.SaleId).Select(x => x.First()).ToArray();
        // The date comes from the local clock time of the closing offset, not from UTC.
        var date = DateOnly.FromDateTime(close.ClosedAt.DateTime);
        // Only lines with Borrador equal to zero are grouped. Groups are ordered by department and
        // then section, so the first row is decided the same way each time.
        var rows = sales.SelectMany(DualPricing.SettlementLines).Where(x => x.Borrador == 0)
            .GroupBy(x => (x.Depart, x.Section)).OrderBy(x => x.Key.Depart).ThenBy(x => x.Key.Section).Select(group =>
            {
                // SingleOrDefault cannot throw here because ValidateNames has already rejected
                // duplicate ids. An id with no name gets an empty label.
                var section = names.Sections.SingleOrDefault(x => x.Id == group.Key.Section);
                var department = names.Departments.SingleOrDefault(x => x.Id == group.Key.Depart);
                // Freeze the legacy customer total per section, not only the
                // arithmetic sums that reconstruct it before rounding.
                return new CloseoutDepartmentRow(group.Key.Section, section?.Name ?? "", group.Key.Depart, department?.Name ?? "", date,
                    Money(group.Sum(x => x.Cant)), Money(group.Sum(x => x.Costext)), Money(group.Sum(x => x.Taxvalue)),
                    Money(group.Sum(x => x.Priceext)), Money(group.Sum(x => x.Priceext + x.Taxvalue)));
            }).ToArray();
        var nonSaleCash = close.Report.Totals.Total - close.Report.DepartmentMovements.Sum(x => x.Net);
        // The amount not covered by department movements is frozen with the
        // first canonical detail line, while non-zero balancing still requires
        // at least one row to carry it.
        if (rows.Length > 0)
            rows[0] = rows[0] with { Total = Money(rows[0].Total + nonSaleCash - rows.Sum(x => x.Total)) };
        else if (nonSaleCash != 0)
            throw new SaleConflictException("The register has a sale total without department detail.");
        var cards = new List<CloseoutCardTransaction>();
        foreach (var sale in sales)
        {
            CompletedSale.Read(sale);
            JalreraPayments.ValidateCompleted(sale);
            foreach (var payment in sale.Header.JalreraPayments ?? [])
            {
                // Applied payments that were later voided contribute no row.
                if (payment.State != JalreraPaymentState.Applied || JalreraPaymentVoids.IsVoided(sale, payment.Id)) continue;
                if (payment.Response is not { } response) throw new SaleConflictException("An applied PINPAD transaction has no saved response.");
                // The tender check comes before the approval check, so a payment whose amount has
                // drifted from its tender is refused even when the processor response itself is
                // valid.
                RequireTender(sale, payment.Id, payment.Kind, response.ApprovedAmount);
                JalreraPayments.ValidateApproval(payment, response);
                cards.Add(Card(sale.Header.SaleId, payment.Id, payment.Invoice, sale.Header.Station, payment.Cashier, payment.CreatedAt, payment.Kind switch
                {
                    TenderKind.Credit => "CREDIT", TenderKind.Debit => "DEBIT", TenderKind.EbtFood => "EBT", TenderKind.EbtCash => "EBTCAS",
                    _ => throw new SaleConflictException("The saved PINPAD tender type is unsupported.")
                }, payment.Refund, response));
            }
            // A redemption is a card movement even though its line does not count as ordinary card tender.
            foreach (var payment in sale.Header.EwicPayments ?? [])
            {
                if (payment.State != EwicPaymentState.Applied) continue;
                if (payment.Response?.Payment is not { } response) throw new SaleConflictException("An applied eWIC transaction has no redemption response.");
                RequireTender(sale, payment.Id, TenderKind.Ewic, response.ApprovedAmount);
                cards.Add(Card(sale.Header.SaleId, payment.Id, payment.Invoice, sale.Header.Station, payment.Cashier, payment.CreatedAt, "EWIC", false, response));
            }
        }
        // Card payments on customer accounts are processor movements too: each
        // terminal approval of a non-cancelled account payment gets its own row.
        foreach (var account in close.Report.AccountPayments?.Where(x => !x.Cancelled) ?? [])
        {
            AccountPayments.Validate(account.Request);
            foreach (var card in account.Request.Cards ?? [])
            {
                // Account cards without a terminal response are skipped, because only terminal
                // approvals count as processor movements.
                if (card.Terminal is not { Response: { } response } terminal) continue;
                JalreraPayments.ValidateApproval(terminal, response);
                cards.Add(Card(account.Request.OperationId, terminal.Id, terminal.Invoice, account.Request.Station, terminal.Cashier, terminal.CreatedAt,
                    terminal.Kind == TenderKind.Credit ? "CREDIT" : terminal.Kind == TenderKind.Debit ? "DEBIT" : "EBTCAS", false, response));
            }
        }
        // Reject any payload that reuses a payment identity instead of
        // silently adding a second row under a different receipt key.
        if (cards.Select(x => x.PaymentId).Distinct().Count() != cards.Count)
            throw new SaleConflictException("The register repeats a processor payment identity.");
        // Version 2 is used only when some card row carries a CodePay, so an annex without one
        // serializes exactly as a version 1 annex. Rows are ordered by time and then payment id,
        // which keeps the serialization stable for later comparison.
        return new CommercialCloseoutAnnex(cards.Any(x => x.CodePay is not null) ? 2 : 1, names, rows,
            [.. cards.OrderBy(x => x.OccurredAt).ThenBy(x => x.PaymentId)]);
    }

    public static void Validate(CommercialRegisterClose close)
    {
        if (close.Annex is not { } supplied)
            throw new CloseoutQueueConflictException("The queued close has no frozen department/card annexes.");
        // Re-derive both annexes and their names. Timestamps are included: any
        // edit to a frozen section total, report identity or card receipt mismatch
        // is refused rather than written as an incomplete accounting archive.
        if (supplied.Version is not (>= 1 and <= 2) || JsonSerializer.Serialize(Create(close, supplied.Names)) != JsonSerializer.Serialize(supplied))
            throw new CloseoutQueueConflictException("The closing annexes do not match their frozen sales and names.");
    }

    public static void ValidateNames(CloseoutDepartmentNames names)
    {
        // Operator names are part of the frozen annex, and therefore commercial
        // evidence. Reject absent, unrepresentable or ambiguous values at the
        // application boundary instead of retaining a blank section label.
        if (names == null || names.Departments == null || names.Sections == null || names.Departments.Count > 10000 || names.Sections.Count > 10000 ||
            names.Departments.Select(x => x.Id).Distinct().Count() != names.Departments.Count ||
            names.Sections.Select(x => x.Id).Distinct().Count() != names.Sections.Count ||
            names.Departments.Any(x => x.Id <= 0 || !Name(x.Name)) || names.Sections.Any(x => x.Id <= 0 || !Name(x.Name)))
            throw new ArgumentException("The department/section names are missing, ambiguous or exceed their legacy format.");
    }

    private static bool Name(string value) => value is not null && value.Length <= 30 && !value.Any(char.IsControl);
    private static decimal Money(decimal value) => Pos01Calculator.Numeric(value, 2);

    private static void RequireTender(SaleSnapshot sale, Guid id, TenderKind kind, decimal amount)
    {
        // A complete immutable result and payment evidence must not diverge from
        // the active tender that authorized settlement.
        if (sale.Header.Tenders?.Active.SingleOrDefault(x => x.OperationId == id) is not { } tender || tender.Kind != kind ||
            tender.ExternalInterface is not null || tender.Amount != amount)
            throw new SaleConflictException("The processor transaction does not match an active tender of this completed sale.");
    }

    private static CloseoutCardTransaction Card(Guid saleId, Guid paymentId, string invoice, int station, int cashier,
        DateTimeOffset at, string payment, bool refund, JalreraPaymentResponse response)
    {
        // Validate the complete approval boundary here so number construction
        // cannot accidentally turn receipt drift or unrepresentable print data
        // into a recoverable runtime failure.
        if (invoice.Length != 11 || invoice[2] != '-' || invoice.Where((_, i) => i != 2).Any(c => !char.IsAsciiDigit(c)) ||
            invoice[..2] != station.ToString("00", CultureInfo.InvariantCulture) || cashier <= 0 || at == default ||
            response.ApprovedAmount <= 0 || response.ApprovedAmount != Money(response.ApprovedAmount))
            throw new SaleConflictException("The processor record has an invalid receipt or amount.");
        // The legacy report stores a four digit card number. Never
        // concatenate any other number-like processor value as card data.
        var card = response.LastFour.Length == 4 && response.LastFour.All(char.IsAsciiDigit) ? response.LastFour : "";
        // These text columns are printed in a fixed legacy report;
        // controls would make the print rendering ambiguous or lossy.
        return new CloseoutCardTransaction(saleId, paymentId, invoice, station, cashier, at, Clean(response.Code), Clean(response.Message),
            Clean(response.CardType), payment, Clean(response.Reference), Clean(response.Authorization), card,
            Clean(response.EntryMode), response.ApprovedAmount, response.ApprovedAmount, response.Tip, response.Cashback, refund)
        { CodePay = response.CodePay };
    }
    /// <summary>
    /// This strips control characters rather than rejecting them, so a processor text is still
    /// archived.
    /// </summary>
    private static string Clean(string value) => new(value.Where(c => !char.IsControl(c)).ToArray());
}
