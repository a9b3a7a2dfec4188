/*
 * Decides which paper receipts and drawer openings a finished sale needs, and builds checked
 * printer byte plans for them. ReceiptOutputPolicy answers each question from the sale's tenders
 * and its printer flags. Benefit tenders force paper even when printing is turned off, and nonzero
 * cash tenders open the drawer. ReceiptOutputs.Create puts the drawer command and the receipt
 * bytes into one plan, then passes it to Validate, which can also recheck a stored plan against
 * its posting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Core;

/// <summary>Describes which exposed printer paths a commercial completion needs.</summary>
public sealed record ReceiptOutputPolicy(bool NoPrinter, bool AskPrinter, bool OpenForAllTenders)
{
    /// <summary>
    /// EBT cash, EBT food and eWIC are the benefit kinds that make paper mandatory.
    /// </summary>
    private static bool Benefit(TenderKind kind) => kind is TenderKind.EbtCash or TenderKind.EbtFood or TenderKind.Ewic;
    public bool RequiresBenefitPaper(SaleFinalization sale) => sale.Tenders.Any(x => Benefit(x.Kind));
    /// <summary>
    /// A benefit tender prints regardless of NoPrinter. Otherwise paper needs a printer and a sale
    /// that is not waiting for the cashier to be asked.
    /// </summary>
    public bool PrintSalePaper(SaleFinalization sale) => RequiresBenefitPaper(sale) || (!NoPrinter && !AskForPaper(sale));
    public bool RequiresBenefitCardPaper(SaleFinalization sale, ReceiptDocument document)
    {
        if (document.Kind != ReceiptDocumentKind.Card || document.EntryRemoved) return false;
        // A card document tied to a payment is judged by that payment's own kind. Tender entries
        // are searched first, then jalrera payments, then eWIC payments.
        if (document.PaymentId is { } paymentId)
        {
            TenderEntry? tender = sale.Snapshot.Header.Tenders?.Entries.FirstOrDefault(x => x.OperationId == paymentId);
            if (tender is not null) return Benefit(tender.Kind);
            JalreraPaymentOperation? jalrera = sale.Snapshot.Header.JalreraPayments?.FirstOrDefault(x => x.Id == paymentId);
            if (jalrera is not null) return Benefit(jalrera.Kind);
            // Any eWIC payment with this id counts as a benefit without checking its kind.
            if (sale.Snapshot.Header.EwicPayments?.Any(x => x.Id == paymentId) is true) return true;
        }
        // With no payment id, or an id found in no list, the card receipt falls back to the
        // whole-sale benefit check.
        return RequiresBenefitPaper(sale);
    }
    public bool PrintCardPaper(SaleFinalization sale, ReceiptDocument document, bool suppressOrdinaryCard) =>
        document.Kind == ReceiptDocumentKind.Card && !document.EntryRemoved && (RequiresBenefitCardPaper(sale, document) || (!NoPrinter && !suppressOrdinaryCard));
    /// <summary>
    /// Asking happens only when non-cash amounts net to zero. For example, a cash-only sale sums to
    /// 0, and so does a card charge of 10 with a card refund of -10.
    /// </summary>
    public bool AskForPaper(SaleFinalization sale) => !NoPrinter && AskPrinter && sale.Tenders.Where(x => x.Kind != TenderKind.Cash).Sum(x => x.SignedAmount) == decimal.Zero;
    /// <summary>
    /// A negative cash amount such as a refund also opens the drawer.
    /// </summary>
    public bool OpenDrawer(SaleFinalization sale) => OpenForAllTenders || sale.Tenders.Any(x => x.Kind == TenderKind.Cash && x.SignedAmount != decimal.Zero);
}

/// <summary>Printer bytes and output flags prepared for one confirmed sale receipt.</summary>
public sealed record ReceiptOutputPlan(
    Guid SaleId,
    string TargetId,
    string Invoice,
    ReceiptDevice? Device,
    byte[] Bytes,
    bool Paper,
    bool Drawer,
    ReceiptOutputChannel Channel = ReceiptOutputChannel.Receipt);

/// <summary>Output plan together with its delivery state and printer job id.</summary>
public sealed record ReceiptOutput(ReceiptOutputPlan Plan, ReceiptOutputState State, uint JobId = 0);

/// <summary>Converts a confirmed checkout snapshot into immutable printer bytes at the boundary where its target is chosen.</summary>
public static class ReceiptOutputs
{
    public static ReceiptOutputPlan Create(CommercialSalePosting posting, ReceiptDevice device, bool paper, bool drawer, byte[]? paperBytes = null, bool savedInQueue = false, bool detailsDeferred = false)
    {
        // Besides completed postings, queued sales pass, as do failed or declined ones when
        // details are deferred.
        if (posting.State != SalePostingState.Completed && !savedInQueue && !(detailsDeferred && posting.State is SalePostingState.Failed or SalePostingState.Declined))
            throw new InvalidOperationException("Confirm the receipt before printing or opening the drawer.");
        List<byte> bytes = [];
        if (paper || drawer)
        {
            if (device is null) throw new ArgumentException("The receipt printer is missing.");
            // The drawer command goes ahead of the receipt bytes, so the drawer opens before
            // printing starts.
            if (drawer) bytes.AddRange(ReceiptDeviceCommands.Drawer(device));
            if (paper)
            {
                if (paperBytes is not { Length: > 0 }) throw new ArgumentException("The paper receipt is empty.");
                bytes.AddRange(paperBytes);
            }
        }
        // The device is kept only when some output was requested. A plan with nothing to do
        // carries no device and empty bytes, which Validate requires.
        ReceiptOutputPlan plan = new(posting.SaleId, posting.Receipt.TargetId, posting.Receipt.Invoice, paper || drawer ? device : null, [.. bytes], paper, drawer);
        Validate(plan, posting, savedInQueue, detailsDeferred);
        return plan;
    }
    public static void Validate(ReceiptOutputPlan plan, CommercialSalePosting posting, bool savedInQueue = false, bool detailsDeferred = false)
    {
        // The receipt channel may open the drawer (Create puts the drawer command ahead of the
        // receipt bytes), the queue-label channel may not, and the cash-drawer channel must open
        // the drawer without printing paper.
        if (!Enum.IsDefined(plan.Channel) || plan.Channel is ReceiptOutputChannel.QueueLabel && plan.Drawer
            || plan.Channel is ReceiptOutputChannel.CashDrawer && (plan.Paper || !plan.Drawer))
            throw new ArgumentException("The printer output channel does not match the requested operation.");
        if (posting.State != SalePostingState.Completed && !savedInQueue && !(detailsDeferred && posting.State is SalePostingState.Failed or SalePostingState.Declined)
            || plan.SaleId != posting.SaleId || plan.TargetId != posting.Receipt.TargetId || plan.Invoice != posting.Receipt.Invoice)
            throw new InvalidOperationException("The printer operation does not belong to this confirmed receipt.");
        // Bytes are capped at 1,048,576. Requesting paper or drawer requires both a device and
        // nonempty bytes.
        if (plan.Bytes is null || plan.Bytes.Length > 1_048_576 || (plan.Paper || plan.Drawer) != (plan.Device is not null && plan.Bytes.Length > 0)
            || (!plan.Paper && !plan.Drawer && (plan.Bytes.Length != 0 || plan.Device is not null))) throw new ArgumentException("The receipt printer operation is invalid.");
    }
}

/// <summary>Store details printed on receipts.</summary>
public sealed record ReceiptBranding(string? Name, string? Address, string? Telephone, IReadOnlyList<string> Footer);
