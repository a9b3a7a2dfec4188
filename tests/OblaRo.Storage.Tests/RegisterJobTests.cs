using OblaRo.Core;

namespace OblaRo.Storage.Tests;

public sealed class RegisterJobTests
{
    /// <summary>
    /// Drops sub-second ticks, e.g. 10:15:30.734 becomes 10:15:30.
    /// </summary>
    private static DateTime Now() => new(DateTime.Now.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);

    [Fact]
    public async Task RegisterIsOpenedMovedClosedAndDeliveredInOrder()
    {
        using var folder = new TempFolder();
        // Opens the register with 100 in opening cash.
        var station = CommercialStation.Open(folder, 100m);
        var store = station.Store;
        Assert.Equal(CommercialRegisterState.Open, store.ReadCommercialRegister()!.State);

        var saleId = await station.SellAsync(20m, Shop.Item(11, "MILK", 2.50m));
        // The sale queue hands the paid sale to the back office and takes its acknowledgement.
        var sale = Assert.Single(store.ReadPendingSaleDeliveries());
        Assert.Equal(saleId, sale.Envelope.OperationId);
        // Marking returns the delivery with its new revision. The acknowledgement must come after
        // this step.
        sale = store.MarkSaleSending(saleId, sale.Revision);
        var saleAck = new CommercialSaleAcknowledgement(sale.Envelope.Version, sale.Envelope.ClientId, sale.Envelope.TargetId,
            saleId, sale.Envelope.PayloadHash, saleId, DateTimeOffset.UtcNow);
        store.AcknowledgeSale(saleAck);
        // A repeated identical acknowledgement is accepted and changes nothing.
        store.AcknowledgeSale(saleAck);
        Assert.Equal(CloseoutDeliveryState.Acknowledged, store.ReadSaleDelivery(saleId)!.State);
        Assert.Empty(store.ReadPendingSaleDeliveries());

        // The cash out is listed among the recent cash outs for station 3 under its own operation
        // id.
        var cashOut = store.RecordCommercialCashOut(new CashOutRequest(Guid.NewGuid(), 3, 5, 40m));
        Assert.Equal(cashOut.Request.OperationId, Assert.Single(store.ReadRecentCommercialCashOut(3)).Request.OperationId);
        // The paid out goes from party 4 to department 1 for 12.25 and is dated to the whole
        // second.
        var paidOut = store.RecordPaidOut(new PaidOutRequest(Guid.NewGuid(), Shop.Target, station.Register.Number.RegisterId,
            3, 5, new PaidOutParty(4, "ACME FARMS"), new PaidOutParty(1, "GROCERY"), 12.25m, Now()));
        var register = station.CurrentRegister();
        // An unconfirmed paid out keeps the register open.
        Assert.Throws<SaleConflictException>(() => store.FreezeQueuedCommercialClose(Guid.NewGuid(), register.Number.RegisterId,
            register.Revision, 5, 47.75m, Shop.Client, new CloseoutDepartmentNames([new(1, "GROCERY")], [])));
        // Preparing and completing use the same number, 901. Afterwards the paid out reads as
        // completed.
        store.PreparePaidOut(paidOut.Request.OperationId, 901);
        store.CompletePaidOut(paidOut.Request.OperationId, 901);
        Assert.True(store.ReadPaidOut(paidOut.Request.OperationId).Completed);

        var report = store.ReadCommercialReport(station.Register.Number.RegisterId);
        // The report journal holds exactly the one paid sale.
        Assert.Equal([saleId], report.Journal.Sales.Select(x => x.Header.SaleId));

        // The register is read again because the paid out and the cash out changed its revision.
        register = station.CurrentRegister();
        var closeId = Guid.NewGuid();
        var close = store.FreezeQueuedCommercialClose(closeId, register.Number.RegisterId, register.Revision, 5, 47.75m,
            Shop.Client, new CloseoutDepartmentNames([new(1, "GROCERY")], []));
        Assert.Equal(47.75m, close.CountedCash);
        // Freezing only moves the register to Closing. It reaches Closed once the closeout is
        // acknowledged.
        Assert.Equal(CommercialRegisterState.Closing, station.CurrentRegister().State);

        var delivery = Assert.Single(store.ReadPendingCloseoutDeliveries());
        Assert.Equal(closeId, delivery.Envelope.OperationId);
        delivery = store.MarkCloseoutSending(closeId, delivery.Revision);
        var ack = new CommercialCloseoutAcknowledgement(CommercialCloseoutQueueRules.Version, Shop.Client, Shop.Target,
            closeId, register.Number.RegisterId, delivery.Envelope.PayloadHash, Guid.NewGuid(), DateTimeOffset.UtcNow);
        store.AcknowledgeCloseout(ack);

        Assert.Empty(store.ReadPendingCloseoutDeliveries());
        Assert.Equal(CommercialRegisterState.Closed, station.CurrentRegister().State);
        var summary = Assert.Single(store.ReadCloseoutSummaries(1).Rows);
        Assert.Equal((closeId, "Acknowledged"), (summary.OperationId, summary.State));
        Assert.Equal(1, store.ReadCloseoutStateCounts()["Acknowledged"]);
        // With the register closed, there is no open commercial register to read.
        Assert.Null(store.ReadCommercialRegister());
    }
}

public sealed class DeliveryRuleTests
{
    /// <summary>
    /// A single omission, used for acknowledgements that the back office ignored.
    /// </summary>
    private static readonly IReadOnlyList<SyncOperationOmission> Missing = [new("TABLE_MISSING", "DETSALE", "", 1)];

    [Fact]
    public async Task RejectedAndForeignAcknowledgementsAreKeptApart()
    {
        using var folder = new TempFolder();
        var station = CommercialStation.Open(folder);
        var store = station.Store;
        var saleId = await station.SellAsync(10m, Shop.Item(11, "MILK", 2.50m));
        var sale = Assert.Single(store.ReadPendingSaleDeliveries());
        var ack = new CommercialSaleAcknowledgement(sale.Envelope.Version, Shop.Client, Shop.Target, saleId,
            sale.Envelope.PayloadHash, saleId, DateTimeOffset.UtcNow);
        // Nothing is acknowledged before it is sent, and only for the content that was queued.
        Assert.Throws<SaleConflictException>(() => store.AcknowledgeSale(ack));
        sale = store.MarkSaleSending(saleId, sale.Revision);
        // A revision older than the one returned by marking is refused.
        Assert.Throws<SaleConflictException>(() => store.MarkSaleSending(saleId, sale.Revision - 1));
        // A payload hash that differs from the queued content is refused as a queue conflict.
        Assert.Throws<CloseoutQueueConflictException>(() => store.AcknowledgeSale(ack with { PayloadHash = new string('C', 64) }));

        // The back office may refuse the sale: it leaves the queue, readable, and is not posted.
        var refused = ack with { Outcome = SyncOperationOutcome.Ignored, Omissions = Missing };
        store.AcknowledgeSale(refused);
        var delivery = store.ReadSaleDelivery(saleId)!;
        Assert.Equal((CloseoutDeliveryState.Ignored, SyncOperationOutcome.Ignored), (delivery.State, delivery.Acknowledgement!.Outcome));
        // Once ignored, an accepted acknowledgement for the same operation is refused.
        Assert.Throws<CloseoutQueueConflictException>(() => store.AcknowledgeSale(ack));
        Assert.Empty(store.ReadPendingSaleDeliveries());
        Assert.Equal(1, store.ReadSaleDeliveryStateCounts()["Ignored"]);
    }

    [Fact]
    public async Task RejectedCloseStillClosesTheRegisterAndIsReportedIgnored()
    {
        using var folder = new TempFolder();
        var station = CommercialStation.Open(folder);
        var store = station.Store;
        var register = station.CurrentRegister();
        var closeId = Guid.NewGuid();
        store.FreezeQueuedCommercialClose(closeId, register.Number.RegisterId, register.Revision, 5, 100m,
            Shop.Client, new CloseoutDepartmentNames([], []));
        // A second close with other figures under the same operation is refused.
        Assert.Throws<SaleConflictException>(() => store.FreezeQueuedCommercialClose(closeId, register.Number.RegisterId,
            register.Revision, 5, 90m, Shop.Client, new CloseoutDepartmentNames([], [])));

        var delivery = Assert.Single(store.ReadPendingCloseoutDeliveries());
        var ack = new CommercialCloseoutAcknowledgement(CommercialCloseoutQueueRules.Version, Shop.Client, Shop.Target,
            closeId, register.Number.RegisterId, delivery.Envelope.PayloadHash, Guid.NewGuid(), DateTimeOffset.UtcNow)
            { Outcome = SyncOperationOutcome.Ignored, Omissions = Missing };
        // A closeout cannot be acknowledged before it is marked as sending.
        Assert.Throws<SaleConflictException>(() => store.AcknowledgeCloseout(ack));
        store.MarkCloseoutSending(closeId, delivery.Revision);
        store.AcknowledgeCloseout(ack);
        // Repeating the ignored acknowledgement is a replay and is accepted.
        store.AcknowledgeCloseout(ack);

        Assert.Equal(CloseoutDeliveryState.Ignored, store.ReadCloseoutDelivery(closeId)!.State);
        // An ignored closeout still leaves the register Closed.
        Assert.Equal(CommercialRegisterState.Closed, station.CurrentRegister().State);
        Assert.Equal("Ignored", Assert.Single(store.ReadCloseoutSummaries(1).Rows).State);
        Assert.Empty(store.ReadPendingCloseoutDeliveries());
    }
}

public sealed class DeferredCloseJobTests
{
    /// <summary>Test double of the back office: records the close and commits it.</summary>
    private sealed class BackOffice : ICommercialCloseGateway, ICommercialPostingTransaction
    {
        public string TargetId => Shop.Target;
        public List<Guid> Committed { get; } = [];
        private Guid pending;
        public Task<ICommercialPostingTransaction> BeginCloseAsync(CommercialRegisterClose close, CancellationToken cancellation = default)
        { pending = close.Report.Register.Number.RegisterId; return Task.FromResult<ICommercialPostingTransaction>(this); }
        public Task CommitAsync() { Committed.Add(pending); return Task.CompletedTask; }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task BackgroundCloseIsPublishedOnceItsSalesArePosted()
    {
        using var folder = new TempFolder();
        var station = CommercialStation.Open(folder);
        var store = station.Store;
        var saleId = await station.SellAsync(20m, Shop.Item(11, "MILK", 2.50m));
        var sale = store.MarkSaleSending(saleId, Assert.Single(store.ReadPendingSaleDeliveries()).Revision);
        store.AcknowledgeSale(new CommercialSaleAcknowledgement(sale.Envelope.Version, sale.Envelope.ClientId,
            sale.Envelope.TargetId, saleId, sale.Envelope.PayloadHash, saleId, DateTimeOffset.UtcNow));

        // The till closes the register for background delivery, as it does without a sale queue.
        var register = station.CurrentRegister();
        // Freezing for background delivery needs no queue or acknowledgement. The close is
        // released locally before it is read as ready.
        store.FreezeDeferredCommercialClose(Guid.NewGuid(), register.Number.RegisterId, register.Revision, 5, 117.75m);
        store.ReleaseDeferredCloseLocally(register.Number.RegisterId);

        // The receipt dispatcher's close pass: ready closes published over the deferred journal.
        var backOffice = new BackOffice();
        var id = Assert.Single(store.ReadReadyDeferredCloses(Shop.Target));
        Assert.Equal(CommercialRegisterState.Closed,
            await new CommercialRegisterPublisher(store.DeferredCloseJournal, backOffice).PublishAsync(id));
        Assert.Equal([register.Number.RegisterId], backOffice.Committed);
        Assert.Equal(CommercialRegisterState.Closed, store.DeferredCloseJournal.ReadCommercialRegister(id).State);
        // A published close is no longer offered as ready.
        Assert.Empty(store.ReadReadyDeferredCloses(Shop.Target));
    }
}
