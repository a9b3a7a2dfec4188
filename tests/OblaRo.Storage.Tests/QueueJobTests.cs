using OblaRo.Core;

namespace OblaRo.Storage.Tests;

public sealed class QueueJobTests
{
    /// <summary>
    /// Builds an address change for station 3, 5. The same id with the same address is a replay.
    /// </summary>
    private static StationMaintenance Address(Guid id, string address = "10.1.1.20") =>
        new(id, Shop.Target, 3, 5, JalreraAddress: new JalreraAddressMaintenance("SN1", address));

    private static CatalogQueueAcknowledgement Ack(CatalogQueueEnvelope envelope, int assigned) =>
        new(envelope.ClientId, envelope.TargetId, envelope.OperationId, envelope.PayloadHash, assigned);

    /// <summary>
    /// The back office skipped the operation: no assigned id (0) and one omission.
    /// </summary>
    private static CatalogQueueAcknowledgement Ignored(CatalogQueueEnvelope envelope) =>
        Ack(envelope, 0) with { Outcome = SyncOperationOutcome.Ignored, Omissions = [new("UPDATE_MISSING", "STATION", "IPPAX", 1)] };

    [Fact]
    public void CatalogQueueSendsInOrderAndTakesItsAcknowledgement()
    {
        using var folder = new TempFolder();
        var store = new SqliteSaleStore(folder.File("station.sqlite"));
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        store.RecordStationMaintenance(Address(first), Shop.Client);
        // Recording identical content twice adds nothing. The same id with a different address is
        // refused.
        store.RecordStationMaintenance(Address(first), Shop.Client);
        store.RecordStationMaintenance(Address(second, "10.1.1.21"), Shop.Client);
        Assert.Throws<SaleConflictException>(() => store.RecordStationMaintenance(Address(first, "10.1.1.99"), Shop.Client));

        var pending = store.ReadPendingCatalogQueue();
        // The queue comes back in recording order with no duplicate row.
        Assert.Equal([first, second], pending.Select(x => x.OperationId));
        store.MarkCatalogQueueSending(first);
        var ack = Ack(pending[0], 1);
        store.AcknowledgeCatalogQueue(pending[0], ack);
        // Repeating the identical acknowledgement is accepted. A different assigned id or outcome
        // for the same operation is refused.
        store.AcknowledgeCatalogQueue(pending[0], ack);
        Assert.Throws<SaleConflictException>(() => store.AcknowledgeCatalogQueue(pending[0], ack with { AssignedId = 2 }));
        Assert.Throws<SaleConflictException>(() => store.AcknowledgeCatalogQueue(pending[0], Ignored(pending[0])));

        // An ignored operation leaves the queue as well.
        store.AcknowledgeCatalogQueue(pending[1], Ignored(pending[1]));
        Assert.Empty(store.ReadPendingCatalogQueue());
    }

    [Fact]
    public void SendErrorsKeepTheOperationQueuedAndReviewTakesItOut()
    {
        using var folder = new TempFolder();
        var store = new SqliteSaleStore(folder.File("station.sqlite"));
        Guid first = Guid.NewGuid();
        store.RecordStationMaintenance(Address(first), Shop.Client);
        store.MarkCatalogQueueSending(first);
        // With review false the operation stays pending for another send. With review true it
        // leaves the pending list.
        store.RecordCatalogQueueError(first, review: false);
        Assert.Equal([first], store.ReadPendingCatalogQueue().Select(x => x.OperationId));
        store.RecordCatalogQueueError(first, review: true);
        Assert.Empty(store.ReadPendingCatalogQueue());
        // An acknowledgement for content that was never queued here is refused.
        var foreign = CatalogQueueRules.Create(Shop.Client, Address(Guid.NewGuid()));
        Assert.Throws<SaleConflictException>(() => store.AcknowledgeCatalogQueue(foreign, Ack(foreign, 1)));
    }

    [Fact]
    public void StationDeviceEditWaitsForPairingThenQueuesAndApplies()
    {
        using var folder = new TempFolder();
        var store = new SqliteSaleStore(folder.File("station.sqlite"));
        var current = new StationDeviceSnapshot(3, new Dictionary<string, string?> { ["PRINTER"] = "0", ["PRINTCUT"] = "0" });
        // The patch holds only PRINTER, the one value that differs from the snapshot.
        var patch = current.Difference(new Dictionary<string, string?> { ["PRINTER"] = "1" });
        var edited = current with { Values = new Dictionary<string, string?> { ["PRINTER"] = "1", ["PRINTCUT"] = "0" } };
        var operation = new StationMaintenance(Guid.NewGuid(), Shop.Target, 3, 5) { DeviceSettings = patch };

        // Before pairing, the edit is kept locally. The receipt device model already reads the
        // edited PRINTER value of 1.
        store.SaveLocalStationDeviceSettings(operation, edited);
        Assert.Equal("WaitingForPairing", store.ReadStationDeviceEdit(Shop.Target, 3)!.State);
        Assert.Equal(1, store.ReadLocalStationReceiptDevice(Shop.Target, 3)!.Model);

        // Enqueuing after pairing queues this one edit. It stays unapplied until acknowledged and
        // marked.
        Assert.Equal(1, store.EnqueueLocalStationDeviceSettings(Shop.Target, 3, Shop.Client));
        var edit = store.ReadStationDeviceEdit(Shop.Target, 3)!;
        Assert.Equal((operation.OperationId, false), (edit.OperationId, edit.Applied));
        // Station settings travel in their own lane, not with catalog items.
        Assert.Empty(store.ReadPendingCatalogQueue());
        var envelope = Assert.Single(store.ReadPendingStationSettingsQueue());

        // A later page that did not start from the queued value is refused; one that did is merged.
        var stale = new StationDevicePatch(new Dictionary<string, StationDeviceValue> { ["PRINTER"] = new("0", "2") });
        Assert.Throws<SaleConflictException>(() => store.CompleteStationDevicePatch(Shop.Target, 3, stale));
        var merged = store.CompleteStationDevicePatch(Shop.Target, 3,
            new StationDevicePatch(new Dictionary<string, StationDeviceValue> { ["PRINTCUT"] = new("0", "1") }));
        Assert.Equal(["PRINTCUT", "PRINTER"], merged.Changes.Keys.Order());

        // Device settings are confirmed with the station number.
        Assert.Throws<CloseoutQueueConflictException>(() => store.AcknowledgeCatalogQueue(envelope, Ack(envelope, 4)));
        store.AcknowledgeCatalogQueue(envelope, Ack(envelope, 3));
        // Applying is a separate step after the acknowledgement. Only then does the settings queue
        // empty.
        store.MarkStationDeviceEditApplied(Shop.Target, 3, operation.OperationId);
        Assert.True(store.ReadStationDeviceEdit(Shop.Target, 3)!.Applied);
        Assert.Empty(store.ReadPendingStationSettingsQueue());
    }
}
