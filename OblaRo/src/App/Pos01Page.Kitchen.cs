using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Kitchen;
using OblaRo.Storage;
using OblaRo.Wpf;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    Action<PosSerialInput, bool, string> SerialStateHandler(PosSerialInstallation installation, PosSerialWeightMailbox readings,
        Dictionary<string, PosSerialWeightMailbox> healthReadings, int generation) => (input, ready, message) =>
    {
        if (!ready)
        {
            // When a port stops being ready, its own health readings are cleared first. Scale
            // readings are cleared only for a dedicated scale, or for a combined scanner-scale
            // when no dedicated scale exists. Without that second condition, a failing
            // scanner-scale would wipe the weights a working scale still provides.
            healthReadings[input.Port.PortName].Clear();
            if (input.Role == PosSerialRole.Scale
                || input.Role == PosSerialRole.ScannerScale && !installation.Inputs.Any(x => x.Role == PosSerialRole.Scale))
            {
                readings.Clear();
            }
        }

        // The shared mailboxes are cleared right away on the calling thread. The state fields are
        // changed only through the dispatcher.
        Dispatcher.Dispatch(() => ApplySerialState(installation, generation, input, ready, message));
    };

    Action<PosSerialInput, PosSerialEvent> SerialEventHandler(PosSerialInstallation installation, PosSerialWeightMailbox readings,
        Dictionary<string, PosSerialWeightMailbox> healthReadings, int generation) => (input, data) =>
    {
        DateTimeOffset receivedAt = DateTimeOffset.UtcNow;
        // The scale generation is read on the serial thread at receipt, so weight handling can
        // tell readings taken before a later generation change.
        int scopeGeneration = Volatile.Read(ref scaleInputGeneration);
        AgeVerificationPage? ageDialog = data.IsIdentification ? Volatile.Read(ref liveAgeDialog) : null;
        // Identification scans are meaningful only while an age dialog is open.
        if (data.IsIdentification && ageDialog == null) return;
        if (!data.IsIdentification) Volatile.Read(ref serialProbeObserver)?.Invoke(input, data);
        if (data.Kind != PosSerialEventKind.Barcode)
        {
            // Weight events bypass the dispatch queue. The shared readings are owned, as in
            // SerialStateHandler, by a dedicated scale, or by a scanner-scale when there is none.
            ReceiveDeviceWeight(readings, healthReadings[input.Port.PortName], data, receivedAt, generation,
                input.Role == PosSerialRole.Scale || input.Role == PosSerialRole.ScannerScale
                    && !installation.Inputs.Any(x => x.Role == PosSerialRole.Scale), scopeGeneration);
            return;
        }
        // At most 32 scanner dispatches wait on the UI thread; an over-limit scan is dropped and
        // only sets the overflow flag. ApplySerialEvent releases each accepted slot.
        if (Interlocked.Increment(ref pendingSerialDispatches) > 32)
        {
            Interlocked.Decrement(ref pendingSerialDispatches);
            Interlocked.Exchange(ref serialDispatchOverflow, 1);
            return;
        }
        if (!Dispatcher.Dispatch(() => ApplySerialEvent(generation, receivedAt, data, ageDialog)))
            Interlocked.Decrement(ref pendingSerialDispatches);
    };

    void ApplySerialState(PosSerialInstallation installation, int generation, PosSerialInput input, bool ready, string message)
    {
        // Events from an earlier device setup carry an older generation and are ignored. This
        // keeps a closed port from overwriting the state of the current installation.
        if (!active || deviceGeneration != generation)
        {
            return;
        }

        deviceStates[input.Port.PortName] = message;
        deviceAvailability[input.Port.PortName] = ready;
        // The message is rebuilt from every known port, so one port's update keeps the other
        // ports' text.
        deviceMessage = string.Join(" · ", deviceStates.Values);
        if (installation.Unsupported != null)
        {
            deviceMessage = deviceMessage + " · " + installation.Unsupported;
        }

        UpdateDeviceDisplay();
    }

    void ApplySerialEvent(int generation, DateTimeOffset receivedAt, PosSerialEvent data, AgeVerificationPage? ageDialog)
    {
        try
        {
            if (!active || deviceGeneration != generation)
            {
                return;
            }

            // Input that waited more than 2 seconds between arrival and dispatch is dropped rather
            // than applied, so a stale scan cannot land on a sale the cashier has already moved
            // past. The cashier is asked to scan again.
            if (DateTimeOffset.UtcNow - receivedAt > TimeSpan.FromSeconds(2))
            {
                Status("Delayed scanner input · Scan the item again", false);
                return;
            }

            if (data.IsIdentification)
            {
                // An ID scan is only handed to the age dialog that was live when the scan was
                // queued. If that dialog has closed or been replaced, the scan is dropped and
                // never turns into an item barcode.
                if (ReferenceEquals(Volatile.Read(ref liveAgeDialog), ageDialog))
                {
                    RecordActivity();
                    ageDialog?.ReceiveBarcode(data.Barcode);
                }
            }
            else
            {
                ReceiveSerialBarcode(data.Barcode);
            }
        }
        finally
        {
            // This runs in finally, so every exit releases its count of pending serial dispatches,
            // including the generation and staleness early returns. Without it the count would
            // only ever grow.
            Interlocked.Decrement(ref pendingSerialDispatches);
        }
    }

    static Func<string, bool> TenderDueLine(TenderKind tender) =>
        x => x.StartsWith(TenderCheckout.Caption(tender) + " Due  $", StringComparison.Ordinal);

    Func<CancellationToken, EwicPaymentDialog, Task<bool>> EwicPayment(EwicBalanceView selected) =>
        (cancellation, view) => ProcessEwic(selected, cancellation, view);

    static Func<EwicPaymentOperation, bool> SameEwicOperation(EwicPaymentOperation operation) =>
        x => x.Id == operation.Id;

#if false // Another version of the terminal client factory (ValidatedJalreraTerminal exists nowhere); ConnectJalreraTerminalAsync (Pos01Page.TerminalConnectAndDrains.xaml.cs) holds the current one.
    Func<JalreraTerminalClient>? JalreraTerminalClientFactory() => ValidatedJalreraTerminal() is { } found
        ? () => new JalreraTerminalClient(found, null)
        : null;
#endif

    async Task DeliverHeldKitchenAsync(SqliteSaleStore disk, SuspendedSale hold, KitchenRoute route)
    {
        var ticket = await Task.Run(() => disk.ReadHoldTicket(hold));
        var prior = await Task.Run(() => disk.ReadHeldKitchenOutput(hold.Id, route));
        // A route without lines, or a failed begin claim, means nothing will be printed for this
        // hold on this route, and the method returns quietly.
        if (KitchenTicket.Lines(ticket.Sale, route).Count == 0)
        {
            return;
        }
        using var preparation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var target = await PrepareKitchenTarget(stationNumber, route, preparation.Token, true);
        var plan = HeldKitchen.Create(ticket, target.Device, route);
        if (!await Task.Run(() => disk.TryBeginHeldKitchen(plan)))
        {
            return;
        }

        // The 2-second token bounds the printer send. If the send is cancelled, the await throws
        // to the caller and no confirmation is written.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await Task.Run(async () =>
        {
            var job = await KitchenEthernetPrinter.SendAsync(target, "OblaRo Suspended " + hold.Reference, plan.Bytes, timeout.Token);
            // Confirmation is written only when no earlier output record existed for this hold and
            // route. A reprint therefore keeps the first confirmation.
            if (prior == null)
            {
                await Task.Run(() => disk.ConfirmHeldKitchen(plan, job));
            }

            return job;
        });
    }

    async Task OutputConfirmedKitchen(SqliteSaleStore disk, CommercialSalePosting posting, KitchenRoute route)
    {
        var kitchenAttempt = await Task.Run(() => disk.ReadReceiptOutput(posting.SaleId, KitchenRoutes.Channel(route)));
        // When an earlier attempt is still awaiting confirmation, that confirmation is delivered
        // instead of starting a new print.
        if (kitchenAttempt?.State == ReceiptOutputState.Started)
        {
            RecordPaidSaleEvent(posting, KitchenRoutes.Caption(route), new InvalidOperationException("A prior kitchen output has no durable acknowledgement; it was not sent again."), "Review", disk);
            return;
        }
        // A queued or deferred sale is printed through the normal commercial receipt path. It
        // needs its deferred details; without them the operator is told to remove the register
        // from the receipt queue.
        if (await Task.Run(() => disk.IsCommercialSaleQueued(posting.SaleId) || disk.HasDeferredReceipt(posting.SaleId)))
        {
            if (!await Task.Run(() => disk.HasDeferredDetails(posting.SaleId)))
            {
                throw new InvalidOperationException("Check the operation: remove the register from the receipt queue.");
            }
            _ = PrintSavedReceipt(posting.SaleId);
            return;
        }
        // The output row is read again after the queue check. A missing row means this route has
        // nothing to print.
        var output = await Task.Run(() => disk.ReadReceiptOutput(posting.SaleId, KitchenRoutes.Channel(route)));
        if (output == null)
        {
            return;
        }

        var plan = output.Plan;
        if (!await Task.Run(() => disk.TryBeginReceiptOutput(plan)))
        {
            return;
        }
        using var preparation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var target = await PrepareKitchenTarget(stationNumber, route, preparation.Token, true);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await Task.Run(async () =>
        {
            try
            {
                var job = await KitchenEthernetPrinter.SendAsync(target, "OblaRo Kitchen " + plan.Invoice, plan.Bytes, timeout.Token);
                await Task.Run(() => disk.ConfirmReceiptOutput(plan, job));
            }
            catch (Exception error)
            {
                // A failed send or confirmation is recorded against the paid sale for review and
                // then rethrown, so the caller still sees the failure.
                RecordPaidSaleEvent(posting, KitchenRoutes.Caption(route) + " acknowledgement", error, "Review", disk);
                throw;
            }
        });
    }

    sealed class LayoutCycle
    {
        public string[]? paths;
        public Microsoft.Maui.Controls.Window? owner;
        public string folder = "";
        public int contextIndex;
        public int lineCount;
        public int requestedWidth;
        public int requestedHeight;
        public decimal fee;
        public Pos01Page? page;
        public JsonElement? setup;
#if WINDOWS
        public Microsoft.UI.Windowing.AppWindow appWindow = null!;
#endif
        public bool noCash;
        public bool legacyOrder;
        public bool allTenders;
        public List<object>? results;
        public JsonSerializerOptions? json;
        public Microsoft.Maui.Controls.Page? original;
        public bool focusBeforeRender;
        public bool focusAfterRender;
        public string stage = "";

        public async Task WriteStepAsync(string next)
        {
            // The stage is set before the snapshot is written, so the file names the step being
            // entered.
            stage = next;
            // Refresh ensures the memory and handle counts reflect this moment, not values cached
            // when the process object was created.
            using var process = Process.GetCurrentProcess();
            process.Refresh();
#if WINDOWS
            var nativeRoot = page?.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;
#endif
            var path = Path.Combine(folder, "layout-cycle-last-step.json");
            // The snapshot is written to a temporary file and then moved over the real one. A
            // crash mid-write leaves the previous complete step readable, not a truncated file.
#if WINDOWS
            await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(new
            {
                at = DateTimeOffset.UtcNow,
                stage,
                contextIndex,
                lineCount,
                fee,
                requested = new { width = requestedWidth, height = requestedHeight },
                window = new
                {
                    appWindow.Size.Width,
                    appWindow.Size.Height,
                    appWindow.Position.X,
                    appWindow.Position.Y,
                    presenter = appWindow.Presenter.Kind.ToString(),
                    scale = (nativeRoot as Microsoft.UI.Xaml.FrameworkElement)?.XamlRoot?.RasterizationScale
                },
                page = LayoutSnapshot(page, nativeRoot),
                root = LayoutSnapshot(page?.root, nativeRoot),
                normalRight = LayoutSnapshot(page?.normalRight, nativeRoot),
                categoryPanel = LayoutSnapshot(page?.categoryPanel, nativeRoot),
                weightLabel = LayoutSnapshot(page?.weightLabel, nativeRoot),
                deviceLabel = LayoutSnapshot(page?.deviceLabel, nativeRoot),
                stationStatusPanel = LayoutSnapshot(page?.stationStatusPanel, nativeRoot),
                cartScroll = LayoutSnapshot(page?.cartScroll, nativeRoot),
                cartTable = LayoutSnapshot(page?.cartTable, nativeRoot),
                cartScrollY = page?.cartScroll?.ScrollY,
                scaleInputEnabled = page?.scaleInputEnabled,
                activeDialog = page?.ActiveDialog?.GetType().Name,
                focusBeforeRender,
                focusAfterRender,
                codeEntryFocused = page?.codeEntry?.IsFocused,
                hasSetup = setup.HasValue,
                schema = 2,
                order = legacyOrder ? "before-render-baseline" : "after-render-production",
                menuItems = page?.posInstallation?.Menu?.Count,
                workingSet = process.WorkingSet64,
                privateMemory = process.PrivateMemorySize64,
                managedMemory = GC.GetTotalMemory(false),
                handles = process.HandleCount,
                completed = false,
                failed = false
            }, json));
#endif
            File.Move(path + ".tmp", path, true);
        }
    }
}
