/*
 * Exercises the station store's account-payment flow: a draft is begun from a request, recorded
 * into the catalog queue, its receipt output is tracked through begin, retry and confirm, and a
 * back-office acknowledgement marks it completed. Each test opens its own station in a temp
 * folder, so no state carries between tests. Every request pays customer 7 against the single
 * invoice below, and the cached-balance check depends on that invoice's amounts.
 */
using OblaRo.Core;

namespace OblaRo.Storage.Tests;

public sealed class AccountPaymentTests
{
    /// <summary>
    /// The invoice's 50 is what the cached account later reduces: after 30 is taken here, the
    /// lookup expects 50 - 30 = 20 both as balance and as outstanding.
    /// </summary>
    private static readonly AccountInvoice Invoice = new("INV-1", new DateTime(2026, 11, 1), 80m, 50m);
    private static readonly CustomerAccount Smith = new(7, "SMITH BAKERY", 50m, [Invoice]);

    /// <summary>
    /// The timestamp is cut to whole seconds by dividing and multiplying by TicksPerSecond, so
    /// 12:00:00.734 becomes 12:00:00. The same paid amount goes into the single allocation and into
    /// the total.
    /// </summary>
    private static AccountPaymentRequest Request(CommercialStation station, decimal paid) =>
        new(Guid.NewGuid(), Shop.Target, station.Register.Number.RegisterId, 3, 5, Smith, [new(Invoice, paid)], paid, 0m,
            new DateTime(DateTime.Now.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond));

    [Fact]
    public void AccountPaymentIsQueuedPrintedAndConfirmed()
    {
        using var folder = new TempFolder();
        var station = CommercialStation.Open(folder);
        var store = station.Store;
        var draft = store.BeginAccountDraft(Request(station, 30m));
        // The first draft on a fresh station takes receipt number 1 with the "03-" prefix.
        Assert.Equal("03-00000001", draft.Request.LocalReceipt);
        // Only one account draft may be open at a time; a second one is refused while the first is
        // unrecorded.
        Assert.Throws<SaleConflictException>(() => store.BeginAccountDraft(Request(station, 10m)));

        var id = draft.Request.OperationId;
        var record = store.RecordAccountPayment(draft.Request, Shop.Client);
        // Recording the same request again is treated as a retry and returns the same receipt
        // rather than a second payment.
        Assert.Equal(record.Request.LocalReceipt, store.RecordAccountPayment(draft.Request, Shop.Client).Request.LocalReceipt);
        // Recording clears the draft and leaves the payment queued and pending for this register.
        Assert.Null(store.ReadAccountDraft());
        Assert.True(store.IsAccountQueued(id));
        Assert.Equal([id], store.ReadAccountPayments(station.Register.Number.RegisterId, pendingOnly: true).Select(x => x.Request.OperationId));

        // Its receipt is printed once, unless the cashier asks for a retry.
        Assert.Equal(id, store.ReadUnprintedAccountReceipt(3));
        store.BeginAccountReceiptOutput(id);
        // Without retry a second begin on the same receipt is a conflict; retry: true lets the
        // cashier print it again.
        Assert.Throws<SaleConflictException>(() => store.BeginAccountReceiptOutput(id));
        store.BeginAccountReceiptOutput(id, retry: true);
        store.ConfirmAccountReceiptOutput(id, "JOB 12");
        Assert.Equal("Confirmed", store.ReadAccountReceiptOutput(id));
        Assert.Null(store.ReadPendingAccountReceipt(3));

        // The back office answers with the receipt number it assigned.
        var envelope = Assert.Single(store.ReadPendingCatalogQueue());
        Assert.Equal("DETFACLI", envelope.Table);
        // The acknowledgement must echo the envelope's payload hash; its attempt (55, 50) is what
        // the completed payment then reports.
        var ack = new CatalogQueueAcknowledgement(Shop.Client, Shop.Target, id, envelope.PayloadHash, 55)
            { AccountAttempt = new AccountPaymentAttempt(55, 50m) };
        store.AcknowledgeCatalogQueue(envelope, ack);
        var confirmed = store.ReadAccountPayment(id);
        Assert.True(confirmed.Completed);
        Assert.Equal(new AccountPaymentAttempt(55, 50m), confirmed.Attempt);
        Assert.Empty(store.ReadAccountPayments(null, pendingOnly: true));

        // The cached account shows the invoice less what this station already took.
        store.RequestAccountLookup("", 7);
        store.SaveAccountLookup(store.ReadAccountLookup()!, [Smith],
            new AccountPaymentSettings(1, new JalreraTerminalSettings("TCP", "127.0.0.1", 10009, "", 0), DateTimeOffset.UtcNow));
        var cached = store.ReadCachedAccount(7)!;
        Assert.Equal((20m, 20m), (cached.Balance, Assert.Single(cached.Invoices).Outstanding));
    }

    [Fact]
    public void APreparedTerminalRequestTakesItsResult()
    {
        using var folder = new TempFolder();
        var station = CommercialStation.Open(folder);
        var draft = station.Store.BeginAccountDraft(Request(station, 30m));
        var prepared = new JalreraPaymentOperation(Guid.NewGuid(), "A1", TenderKind.Gift, 30m, false, draft.Request.LocalReceipt!, 5,
            new JalreraTerminalSettings("TCP", "127.0.0.1", 10009, "", 0), DateTimeOffset.UtcNow);
        // SaveAccountDraft takes the draft it expects to replace and returns the saved one, which
        // becomes the expected value for the next save.
        draft = station.Store.SaveAccountDraft(draft, draft with { Operations = [prepared] });
        var unconfirmed = prepared with { State = JalreraPaymentState.Uncertain, Response = new JalreraPaymentResponse(
            JalreraPaymentState.Uncertain, "", "The payment was not confirmed.", 0m, "", "", "", "", "", "", "", 0m, 0m, "") };
        // An uncertain terminal result is stored on the draft instead of being dropped, so it can
        // still be resolved later.
        station.Store.SaveAccountDraft(draft, draft with { Operations = [unconfirmed] });
        Assert.Equal(JalreraPaymentState.Uncertain, Assert.Single(station.Store.ReadAccountDraft()!.Operations).State);
    }

    [Fact]
    public void AccountPaymentNeedsTheOpenRegisterAndAnIdleSale()
    {
        using var folder = new TempFolder();
        var station = CommercialStation.Open(folder);
        var request = Request(station, 30m);
        // A register id other than the open register's, or another cashier, refuses the draft.
        Assert.Throws<SaleConflictException>(() => station.Store.BeginAccountDraft(request with { RegisterId = Guid.NewGuid() }));
        Assert.Throws<SaleConflictException>(() => station.Store.BeginAccountDraft(request with { Cashier = 6 }));
        // Allocating 60 against an invoice with 50 outstanding is rejected as invalid data when
        // recorded.
        Assert.Throws<InvalidDataException>(() => station.Store.RecordAccountPayment(request with { Allocations = [new(Invoice, 60m)] }));
        // Once a line is scanned the sale is no longer idle, so an account payment cannot begin.
        station.Session.ScanAsync(Shop.Item(11, "MILK", 2.50m), false).GetAwaiter().GetResult();
        Assert.Throws<SaleConflictException>(() => station.Store.BeginAccountDraft(request));
    }
}
