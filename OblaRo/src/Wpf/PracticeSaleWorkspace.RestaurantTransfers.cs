/*
 * Restaurant-mode operations of the sale workspace: guarding transfers and line merges against
 * items already sent to the kitchen, reading per-table kitchen progress, configuring payment
 * splits, reading and queuing catalog placements, binding tables, opening and creating checks,
 * finishing splits, moving items between checks, and switching return mode. Most public members
 * run their work through Execute with the current CartSession and first check restaurant mode,
 * permission, editability or that the caller's sale id and revision still match. Catalog methods
 * capture _original and _commercial before awaiting and throw if either was replaced meanwhile.
 * The placement save holds _gate and writes a station maintenance record to the local SQLite
 * journal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.DatabaseUpgrade;
using OblaRo.Kitchen;
using OblaRo.Storage;
using OblaRo.Sync;

namespace OblaRo.Wpf;

internal sealed partial class PracticeSaleWorkspace
{
    /// <summary>
    /// Throws when the selected line or guest group cannot be transferred; the checks themselves
    /// are delegated to RequireRestaurantLineNotSentAsync or RequireRestaurantItemsNotSentAsync,
    /// and this method only builds the set of line ids to check.
    /// </summary>
    private async Task RequireRestaurantTransferNotSentAsync(CartSession session, RestaurantSplitSelection selection)
    {
        // A null _original or a non-restaurant installation skips every check here.
        if (_original?.Installation.Restaurant != true) return;
        // With a check in the selection, its saved order is read and used as the source; otherwise
        // the lines of the cart currently open are used.
        SaleSnapshot source = selection.Check is null
            ? session.Current
            : await session.ReadOrderAsync(selection.Check);
        if (selection.LineId is Guid lineId)
        {
            await RequireRestaurantLineNotSentAsync(source, lineId);
            return;
        }
        // A selection with neither a line id nor a guest number is rejected here.
        if (selection.Guest is not int guest)
            throw new ArgumentException("Select a product or one Host/Guest group.");
        // Each qualifying line of the guest is expanded to its RestaurantRules.Group, and the
        // Contains test skips lines already pulled in by an earlier group, so each group is
        // computed once.
        var selectedLines = new HashSet<Guid>();
        // Only lines with Borrador 0 that were not removed by a modifier edit and belong to this
        // guest are considered.
        foreach (DetailLine line in source.Lines.Where(x => x.Borrador == 0 && !x.ModifierRemovedByEdit && x.RestaurantGuest == guest))
            if (!selectedLines.Contains(line.LineId))
                selectedLines.UnionWith(RestaurantRules.Group(source, line.LineId));
        // A guest with no qualifying lines, or whose groups are empty, cannot be moved.
        if (selectedLines.Count == 0)
            throw new InvalidOperationException("This Guest has no products to move.");
        await RequireRestaurantItemsNotSentAsync(source, selectedLines);
    }

    /// <summary>
    /// Decides whether an incoming line may be merged into an existing one. A false request, or a
    /// non-restaurant installation, returns the request unchanged. Otherwise merging is allowed
    /// only when no line in the groups of matching existing lines has kitchen Send history; any
    /// failure answers false.
    /// </summary>
    private async Task<bool> RestaurantCombineAllowedAsync(
        SaleSnapshot snapshot,
        DetailLine incoming,
        bool requested)
    {
        if (!requested || _original?.Installation.Restaurant != true) return requested;
        // Matching lines have Borrador 0, the same product Id, the same guest and a ModifierRootId
        // of Guid.Empty.
        DetailLine[] existing = snapshot.Lines.Where(x =>
            x.Borrador == 0 && x.Id == incoming.Id &&
            x.RestaurantGuest == incoming.RestaurantGuest &&
            x.ModifierRootId == Guid.Empty).ToArray();
        // No matching line means no kitchen history to conflict with, so merging proceeds.
        if (existing.Length == 0) return true;
        try
        {
            var family = new HashSet<Guid>();
            foreach (DetailLine line in existing)
                family.UnionWith(RestaurantRules.Group(snapshot, line.LineId));
            // The journal lookup runs on the thread pool; a missing _store throws inside the
            // lambda and is handled by the catch below like any other failure.
            IReadOnlySet<Guid> sent = await Task.Run(() =>
                (_store ?? throw new InvalidOperationException(
                    "The local sale journal is unavailable.")).ReadRestaurantKitchenSentLineIds(
                    snapshot.Header.Station,
                    family));
            return sent.Count == 0;
        }
        catch (Exception diagnostic)
        {
            // The failure is recorded against the sale and the method falls back to false, so the
            // new item stays on its own line.
            RecordSaleFailure(
                "restaurant.kitchen-combine-history", diagnostic,
                "The new item stays on a separate line because original kitchen Send " +
                "history could not be verified.", snapshot.Header.SaleId);
            return false;
        }
    }

    /// <summary>
    /// Builds a table-id to KitchenStage map from local kitchen print acceptance only. The current
    /// sale is included when it has restaurant data, plus up to 128 other checks read from the
    /// journal at their listed versions. A table gets an entry only when all of its checks with
    /// kitchen items are accepted, and tables with no kitchen items get none.
    /// </summary>
    internal Task<IReadOnlyDictionary<string, KitchenStage>> ReadRestaurantKitchenPrintProgressAsync(
        RestaurantWorkspaceView view,
        CancellationToken token)
    {
        SqliteSaleStore store = _store ?? throw new InvalidOperationException(
            "Local journal unavailable.");
        return Task.Run(() =>
        {
            var sales = new List<SaleSnapshot>();
            if (view.Sale.Header.Restaurant is not null)
                sales.Add(view.Sale);
            // Take(128) caps the number of journal reads; a check whose order id equals the
            // current sale's order is skipped because view.Sale already represents it.
            foreach (RestaurantCheckSummary check in view.Checks.Take(128))
                if (check.Order.Id != view.Sale.Header.Order?.Id)
                    sales.Add(store.ReadOrder(
                        view.Sale.Header.Station, check.Order.Id, check.Order.Version));
            var printed = new Dictionary<string, KitchenStage>();
            // A table counts as received by the kitchen only when every check with kitchen items
            // there has its kitchen print accepted.
            foreach (var group in sales.Where(sale => sale.Header.Restaurant is not null &&
                         KitchenRoutes.HasItems(sale))
                     .GroupBy(sale => sale.Header.Restaurant!.TableId))
                if (group.All(store.RestaurantKitchenPrintAccepted))
                    printed[group.Key] = KitchenStage.New;
            return (IReadOnlyDictionary<string, KitchenStage>)printed;
        }, token);
    }

    /// <summary>
    /// Reads kitchen progress from a kitchen display service when the station has one configured,
    /// otherwise it falls back to print progress. The display result starts from the print map and
    /// overwrites a table's entry only where RestaurantKitchenProgress.Resolve returns a stage, so
    /// tables it cannot resolve keep their print-based value.
    /// </summary>
    internal async Task<IReadOnlyDictionary<string, KitchenStage>>
        ReadRestaurantKitchenProgressAsync(
            RestaurantWorkspaceView view,
            CancellationToken token)
    {
        SqliteSaleStore store = _store ?? throw new InvalidOperationException(
            "Local journal unavailable.");
        int station = view.Sale.Header.Station;
        var destination = await Task.Run(
            () => store.ReadKitchenDisplayDestination(station), token);
        // No display destination for this station means the print-acceptance map is the whole
        // answer.
        if (destination is null)
            return await ReadRestaurantKitchenPrintProgressAsync(view, token);
        KitchenDisplayConnection connection =
            await KitchenDisplayConnection.LoadAsync(destination).WaitAsync(token);
        using var client = new KitchenHttpClient(
            connection.Endpoint, connection.AccessKey);
        IReadOnlyList<KitchenTicketSnapshot> tickets =
            await client.ListTicketsAsync(true, token);
        // Any ticket from another store id makes the whole read fail instead of mixing tickets
        // into the result.
        if (tickets.Any(t => t.StoreId != connection.StoreId))
            throw new InvalidDataException("KDS store identity differs.");
        List<SaleSnapshot> sales = await Task.Run(() =>
        {
            // Unlike the print path, view.Sale is added here even without restaurant data; the
            // Where below then drops any sale lacking it.
            var values = new List<SaleSnapshot> { view.Sale };
            foreach (RestaurantCheckSummary check in view.Checks.Take(128))
                if (check.Order.Id != view.Sale.Header.Order?.Id)
                    values.Add(store.ReadOrder(
                        station, check.Order.Id, check.Order.Version));
            return values;
        }, token);
        var result = new Dictionary<string, KitchenStage>(
            await ReadRestaurantKitchenPrintProgressAsync(view, token));
        foreach (var group in sales.Where(
                     static sale => sale.Header.Restaurant is not null)
                     .GroupBy(static sale => sale.Header.Restaurant!.TableId))
        {
            // Each sale of the table is projected into kitchen submissions tagged "status-read"
            // with the connection's store id, so they can be compared against the listed tickets.
            IReadOnlyList<global::OblaRo.Kitchen.KitchenSubmission> submissions =
                group.SelectMany(sale => KitchenProjection.FromSale(
                    sale, "status-read", connection.StoreId,
                    "Restaurant", null, null, null)).ToArray();
            KitchenStage? stage = RestaurantKitchenProgress.Resolve(
                submissions, tickets);
            if (stage is not null) result[group.Key] = stage.Value;
        }
        return result;
    }

    /// <summary>
    /// The parts argument defaults to 2 and is stored in _restaurantParts inside the read callback,
    /// before the session-specific overload builds the view.
    /// </summary>
    public Task<RestaurantPaymentView> ReadRestaurantPaymentAsync(
        int parts = 2,
        RestaurantGuestPaymentGroup? overview = null) =>
        ReadRestaurantDataAsync(session =>
        {
            // The requested part count is remembered for a sale without a stored split.
            _restaurantParts = parts;
            return ReadRestaurantPaymentAsync(session, overview);
        });

    /// <summary>
    /// Shared by all payment reads of this workspace and overwritten by each call to
    /// ReadRestaurantPaymentAsync.
    /// </summary>
    private int _restaurantParts = 2;

    /// <summary>
    /// Checks restaurant mode and that the sale id and revision still match before the session
    /// changes the part count.
    /// </summary>
    public Task ConfigureRestaurantPaymentSplitAsync(int parts, Guid saleId, long revision) => Execute(async session =>
    {
        RequireRestaurant();
        RequireUnchangedSale(saleId, revision);
        await session.ConfigureRestaurantPaymentSplitAsync(parts);
    });

    /// <summary>
    /// Same guards as the split configuration, then the session selects which payment ticket is
    /// active.
    /// </summary>
    public Task SelectRestaurantPaymentTicketAsync(
        int ticket,
        Guid saleId,
        long revision) => Execute(async session =>
    {
        RequireRestaurant();
        RequireUnchangedSale(saleId, revision);
        await session.SelectRestaurantPaymentTicketAsync(ticket);
    });

    /// <summary>
    /// Requires RestaurantOrder permission for this sale revision and an editable sale; the
    /// nullable guest is passed to the session unchanged.
    /// </summary>
    public Task SplitRestaurantGuestPaymentsAsync(
        int? guest,
        Guid saleId,
        long revision) => Execute(async session =>
    {
        await RestaurantPermission(PosOperation.RestaurantOrder, saleId, revision);
        RequireEditable();
        await session.SplitRestaurantGuestChecksAsync(guest);
    });

    /// <summary>
    /// Reads catalog choices from the commercial gateway after confirming the original source is
    /// unchanged.
    /// </summary>
    public async Task<IReadOnlyList<RestaurantCatalogChoice>>
        ReadRestaurantPlacementChoicesAsync(
            RestaurantCatalogAction action,
            string query,
            int department = 0,
            int section = 0,
            int parentItemId = 0,
            int modifierClassId = 0,
            CancellationToken cancellation = default)
    {
        OriginalPosSession? original = _original;
        CommercialStationStorage? commercial = _commercial;
        // Both connections must exist and the workspace must be Ready before any await.
        if (original is null || commercial is null || !Ready)
            throw new InvalidOperationException(
                "The restaurant catalog connection is unavailable.");
        RequireRestaurant();
        await original.Source.EnsureUnchangedAsync(cancellation);
        IReadOnlyList<RestaurantCatalogChoice> choices = await commercial.Gateway
            .ReadRestaurantPlacementChoicesAsync(
                action, query, department, section,
                parentItemId, modifierClassId, cancellation);
        // If either connection was replaced during the awaits, the choices belong to an old
        // session and are discarded by throwing.
        if (!ReferenceEquals(original, _original) ||
            !ReferenceEquals(commercial, _commercial))
            throw new OperationCanceledException(
                "The restaurant session changed.");
        return choices;
    }

    /// <summary>
    /// Follows the same capture, verify and compare pattern as ReadRestaurantPlacementChoicesAsync,
    /// returning the gateway's prepared placement.
    /// </summary>
    public async Task<RestaurantCatalogPlacement>
        PrepareRestaurantPlacementAsync(
            RestaurantCatalogAction action,
            int selectedId,
            int department = 0,
            int section = 0,
            int parentItemId = 0,
            int modifierClassId = 0,
            CancellationToken cancellation = default)
    {
        OriginalPosSession? original = _original;
        CommercialStationStorage? commercial = _commercial;
        if (original is null || commercial is null || !Ready)
            throw new InvalidOperationException(
                "The restaurant catalog connection is unavailable.");
        RequireRestaurant();
        await original.Source.EnsureUnchangedAsync(cancellation);
        RestaurantCatalogPlacement placement =
            await commercial.Gateway.PrepareRestaurantPlacementAsync(
                action, selectedId, department, section,
                parentItemId, modifierClassId, cancellation);
        if (!ReferenceEquals(original, _original) ||
            !ReferenceEquals(commercial, _commercial))
            throw new OperationCanceledException(
                "The restaurant session changed.");
        return placement;
    }

    /// <summary>
    /// Queues a validated catalog placement for BackOffice by recording a station maintenance
    /// operation in the local journal. Folder, worker-health and capability checks run before _gate
    /// is taken; permission and connection checks are repeated under the gate, and the commercial
    /// storage and queue client must match those captured earlier.
    /// </summary>
    public async Task<RestaurantCatalogPlacementSave>
        SaveRestaurantPlacementAsync(
            RestaurantCatalogPlacement placement,
            CancellationToken cancellation = default)
    {
        placement.Validate();
        CommercialStationStorage expectedCommercial = _commercial
                                                      ?? throw new
                                                          InvalidOperationException(
                                                              "The restaurant catalog connection is unavailable.");
        VerifySharedRestaurantSyncFolder(AppContext.BaseDirectory);
        // The sync worker must be both running and fresh; otherwise nothing is queued and an
        // IOException reports a reconnect.
        OriginalSyncWorkerManager.WorkerHealth health = OriginalSyncWorkerManager.ReadWorkerHealth(
            expectedCommercial.VerifiedSyncConnectionKey);
        if (!health.Running || !health.Fresh)
            throw new IOException(
                "The configured SClient/SSocket worker is reconnecting. The catalog selection has not been queued.");
        SyncCloseoutClientSettings expectedClient = expectedCommercial.QueueClient
                                                    ?? throw new
                                                        InvalidOperationException(
                                                            "The approved SClient/SSocket connection is required to send this catalog selection to BackOffice.");
        await SyncRestaurantCapability.RequireAsync(expectedClient, cancellation);
        // _gate serializes this save with other gated work; it is released in the finally block
        // even when a check throws.
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            RequireRestaurant();
            await Authorize(PosOperation.RestaurantSetup);
            if (_original is null || _commercial is null || _store is null)
                throw new InvalidOperationException(
                    "The restaurant catalog connection is unavailable.");
            // Source verification is repeated under the gate because the earlier checks ran
            // outside it.
            await _original.Source.EnsureUnchangedAsync(cancellation);
            SyncCloseoutClientSettings client = _commercial.QueueClient
                                                ?? throw new
                                                    InvalidOperationException(
                                                        "The approved SClient/SSocket connection is required to send this catalog selection to BackOffice.");
            // A different commercial storage instance, or queue client settings that compare
            // unequal with !=, means the checks above covered another connection, so the save is
            // refused.
            if (!ReferenceEquals(expectedCommercial, _commercial) ||
                client != expectedClient)
                throw new SaleConflictException(
                    "The configured synchronization connection changed. Review the selection again.");
            // A fresh Guid identifies this operation, and the placement is attached as its
            // RestaurantCatalog payload.
            var operation = new StationMaintenance(
                Guid.NewGuid(),
                _commercial.TargetId,
                Station,
                Cashier)
            {
                RestaurantCatalog = placement
            };
            // This is the last cancellation point; once the journal write starts on the thread
            // pool, the token is no longer observed.
            cancellation.ThrowIfCancellationRequested();
            await Task.Run(() => _store.RecordStationMaintenance(
                operation,
                client.Peer.ClientId));
            return new RestaurantCatalogPlacementSave(
                operation.OperationId,
                false,
                true,
                placement.Summary);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Passes when there is no Kiosk\Sync directory. When there is one, it must be a reparse point
    /// whose final resolved target is baseDirectory\Sync, compared case-insensitively with trailing
    /// separators trimmed; a plain directory resolves to null and fails. Example: base root\ gives
    /// shared root\Sync, and a link to root\Sync\ matches after trimming.
    /// </summary>
    internal static void VerifySharedRestaurantSyncFolder(string baseDirectory)
    {
        string root = Path.GetFullPath(baseDirectory);
        string shared = Path.Combine(root, "Sync");
        var kioskSync = new DirectoryInfo(Path.Combine(root, "Kiosk", "Sync"));
        if (!kioskSync.Exists) return;
        FileSystemInfo? target = (kioskSync.Attributes & FileAttributes.ReparsePoint) != 0
            ? kioskSync.ResolveLinkTarget(true)
            : null;
        if (target is null ||
            !string.Equals(
                Path.GetFullPath(target.FullName).TrimEnd(
                    Path.DirectorySeparatorChar),
                shared.TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
            throw new IOException(
                "Kiosk uses a private or different Sync folder. Run the current OblaRo Part 3 installer to restore the shared Sync link before adding restaurant catalog selections.");
    }

    /// <summary>
    /// When the cart has Borrador 0 lines or is already an order, it is first saved as a restaurant
    /// check, so its contents are kept before the table binding changes. A practice quick sale
    /// cannot be saved this way and throws instead.
    /// </summary>
    public Task BindRestaurantTableAfterHoldAsync(
        RestaurantTable table,
        string name,
        Guid saleId,
        long revision) => Execute(async session =>
    {
        await RestaurantPermission(PosOperation.RestaurantOrder, saleId, revision);
        RequireEditable();
        if (session.Current.Lines.Any(x => x.Borrador == 0) ||
            session.Current.Header.Order is not null)
        {
            if (IsPracticeQuickSale(
                    session.Current,
                    await session.ListRestaurantTablesAsync()))
                throw new InvalidOperationException(
                    "Assign Quick Sale to a table before using Hold or Send.");
            await session.SaveRestaurantCheckAsync();
        }
        await session.BindRestaurantTableAsync(table, name);
    });

    /// <summary>
    /// Uses the same save step as BindRestaurantTableAfterHoldAsync before opening the chosen
    /// check.
    /// </summary>
    public Task OpenRestaurantSplitCheckAsync(
        NamedOrderLink order,
        Guid saleId,
        long revision) => Execute(async session =>
    {
        await RestaurantPermission(PosOperation.RestaurantOrder, saleId, revision);
        RequireEditable();
        if (session.Current.Lines.Any(x => x.Borrador == 0) ||
            session.Current.Header.Order is not null)
        {
            if (IsPracticeQuickSale(
                    session.Current,
                    await session.ListRestaurantTablesAsync()))
                throw new InvalidOperationException(
                    "Assign Quick Sale to a table before using Hold or Send.");
            await session.SaveRestaurantCheckAsync();
        }
        await session.OpenOrderAsync(order);
    });

    /// <summary>
    /// The summary is captured from inside the Execute callback and stays null unless the session
    /// call assigns it.
    /// </summary>
    public async Task<NamedOrderSummary?> CreateRestaurantCheckAsync(
        RestaurantTable table,
        string name,
        Guid saleId,
        long revision)
    {
        NamedOrderSummary? created = null;
        await Execute(async session =>
        {
            await RestaurantPermission(PosOperation.RestaurantOrder, saleId, revision);
            RequireEditable();
            created = await session.CreateRestaurantCheckAsync(table, name);
        });
        return created;
    }

    public Task TransferRestaurantItemsAsync(
        RestaurantSplitSelection selection,
        RestaurantSplitDestination destination,
        Guid saleId,
        long revision) => Execute(async session =>
    {
        // The test is true when both or neither of LineId and Guest are set, so exactly one must
        // be given: line only passes, guest only passes, both or none throws.
        if (!selection.LineId.HasValue == !selection.Guest.HasValue)
            throw new ArgumentException(
                "Select a product or one Host/Guest group.");
        RequireRestaurant();
        RequireUnchangedSale(saleId, revision);
        RequireEditable();
        await RestaurantPermission(PosOperation.RestaurantOrder, saleId, revision);
        await session.TransferRestaurantItemsAsync(selection, destination);
    });

    /// <summary>
    /// Completes a split through the journal using the session's current snapshot. On any failure
    /// the error is recorded and the same call is repeated once with the same snapshot; a second
    /// failure propagates. The session is then replaced with the returned snapshot.
    /// </summary>
    public Task FinishRestaurantSplitAsync(
        Guid saleId,
        long revision) => Execute(async session =>
    {
        await RestaurantPermission(PosOperation.RestaurantOrder, saleId, revision);
        SaleSnapshot before = session.Current;
        SqliteSaleStore store = _store
                                ?? throw new InvalidOperationException(
                                    "The local sale journal is unavailable.");
        SaleSnapshot current;
        try
        {
            current = await Task.Run(() => store.FinishRestaurantSplit(before));
        }
        catch (Exception diagnostic)
        {
            RecordSaleFailure(
                "restaurant.split-completion-readback", diagnostic,
                "Checking the original local split-completion identity without " +
                "repeating a payment or losing saved checks.",
                before.Header.SaleId);
            current = await Task.Run(() => store.FinishRestaurantSplit(before));
        }
        ReplaceRecoveredSession(current);
        // A different sale id means the journal moved on to another sale, so gratuity preparation
        // runs for the new _session.
        if (current.Header.SaleId != before.Header.SaleId)
            await PreparePracticeRestaurantGratuityAsync(_session!);
    });

    /// <summary>
    /// Permission is checked against the session's own current sale id and revision, not values
    /// from the caller.
    /// </summary>
    public Task<RestaurantTransferPreview>
        PrepareRestaurantTransferAsync(
            RestaurantTable table,
            NamedOrderLink? target = null,
            bool newCheck = false) =>
        ReadRestaurantDataAsync(async session =>
    {
        await RestaurantPermission(PosOperation.RestaurantOrder,
            session.Current.Header.SaleId, session.Current.Header.Revision);
        RequireEditable();
        return await BuildRestaurantTransferPreviewAsync(session, table, newCheck, target);
    });

    private static async Task RequireRestaurantDestinationTable(
        CartSession session,
        RestaurantTable table)
    {
        // The table must still equal one of the listed tables by ==, so a changed table record
        // fails with a conflict.
        if (!(await session.ListRestaurantTablesAsync()).Any(x => x == table))
            throw new OblaRo.Core.SaleConflictException(
                "This table changed. Choose it again.");
    }

    /// <summary>
    /// Re-checks a preview before it is applied: permission for the preview's sale id and revision,
    /// editability, that the sale can be split, that the source order is unchanged, that the table
    /// is still listed, and that any target check still exists on that same table.
    /// </summary>
    private async Task ValidateRestaurantTransfer(
        CartSession session,
        RestaurantTransferPreview preview)
    {
        await RestaurantPermission(
            PosOperation.RestaurantOrder,
            preview.SaleId,
            preview.Revision);
        RequireEditable();
        RestaurantRules.RequireSplittable(session.Current);
        if (session.Current.Header.Order != preview.SourceOrder)
            throw new OblaRo.Core.SaleConflictException(
                "The source check changed. Select it again.");
        await RequireRestaurantDestinationTable(session, preview.Table);
        if (preview.Target is not null &&
            !(await session.ListRestaurantChecksAsync()).Any(x =>
                x.Order == preview.Target &&
                x.Restaurant.TableId == preview.Table.Id))
            throw new OblaRo.Core.SaleConflictException(
                "The destination check changed. Choose it again.");
    }

    public Task AddQuickSaleToGuestAsync(
        RestaurantTransferPreview preview,
        int guest) => Execute(async session =>
    {
        // Guest numbers start at 1; zero or negative is rejected before the transfer runs.
        if (guest <= 0)
            throw new ArgumentOutOfRangeException(nameof(guest));
        // The transfer checks that the source is still a quick sale.
        await ApplyRestaurantTransferToOrderAsync(session, preview, guest);
    });

    public Task TransferRestaurantGuestAsync(
        RestaurantTransferPreview preview,
        int guest) => Execute(async session =>
    {
        // Guest numbers start at 1, as for AddQuickSaleToGuestAsync.
        if (guest <= 0)
            throw new ArgumentOutOfRangeException(nameof(guest));
        await ApplyRestaurantGuestMoveToOrderAsync(session, preview, guest);
    });

    /// <summary>
    /// The destination summary is captured from inside Execute and returned after it completes; it
    /// stays null unless the move assigns it.
    /// </summary>
    public async Task<NamedOrderSummary?> MoveRestaurantItemAsync(
        RestaurantTransferPreview preview,
        Guid lineId)
    {
        NamedOrderSummary? moved = null;
        await Execute(async session =>
        {
            moved = await ApplyRestaurantLineMoveToOrderAsync(session, preview, lineId);
        });
        return moved;
    }

    /// <summary>
    /// The sale id and revision are checked before Authorize and again after it, because the sale
    /// can change while authorization is awaited.
    /// </summary>
    public Task SetReturnModeAsync(bool enabled, Guid saleId, long revision) =>
        Execute(async session =>
        {
            RequireUnchangedSale(saleId, revision);
            RequireEditable();
            await Authorize(PosOperation.ReturnSale);
            RequireUnchangedSale(saleId, revision);
            await session.SetReturnModeAsync(enabled);
        });

    /// <summary>
    /// Follows SetReturnModeAsync without the Authorize step, so the sale is checked once before
    /// the mode changes.
    /// </summary>
    public Task SetReturnModeAuthorizedAsync(
        bool enabled,
        Guid saleId,
        long revision) => Execute(async session =>
    {
        RequireUnchangedSale(saleId, revision);
        RequireEditable();
        await session.SetReturnModeAsync(enabled);
    });
}
