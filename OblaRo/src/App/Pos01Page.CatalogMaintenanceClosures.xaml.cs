/*
 * Provides the page's catalog maintenance flow and a few small objects that hold captured values
 * for predicates and callbacks. CatalogMaintenance first reads this station's pending catalog save
 * from the local store. When one exists, it refuses to open any editor whose kind differs from it;
 * otherwise it reads the item from the gateway and builds a fresh CatalogItemChange. Every editor
 * page receives SaveAsync and CancelAsync as callbacks. SaveAsync checks that the station's
 * catalog queue exists and is paired, runs SaveScope.SaveOffline on a worker thread, then starts
 * synchronization.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.UI;
using OblaRo.Core;
using OblaRo.Connection;
using OblaRo.DatabaseUpgrade;
using OblaRo.Kitchen;
using OblaRo.Storage;
using OblaRo.Sync;
using UiAlignment = Microsoft.Maui.Controls.LayoutAlignment;
using UiButton = Microsoft.Maui.Controls.Button;
using UiClient = System.Net.Sockets.TcpClient;
using UiColor = Microsoft.Maui.Graphics.Color;
using UiGrid = Microsoft.Maui.Controls.Grid;
using UiKey = Windows.System.VirtualKey;
using UiLabel = Microsoft.Maui.Controls.Label;
using UiMaui = Microsoft.Maui.Controls;
using UiRect = Microsoft.Maui.Graphics.Rect;
using UiStack = Microsoft.Maui.Controls.VerticalStackLayout;
using UiView = Microsoft.Maui.Controls.VisualElement;
using UiWindowsKey = Windows.System.VirtualKey;
using UiWindowsState = Windows.System.VirtualKeyModifiers;
using HardwareSession = OblaRo.Core.CartSession;
using HardwareSnapshot = OblaRo.Core.SaleSnapshot;
namespace OblaRo.App;
public sealed partial class Pos01Page : ModalHostPage
{
    private sealed partial class SaleCheck
    {
        /// <summary>
        /// Takes a cash amount from the cash panel dialog and stores it as a tender on the current
        /// payment. The editing flag is raised for the whole exchange. The finally block clears it
        /// and returns focus to code entry even when the dialog or the save throws. A null answer
        /// from the dialog becomes an InvalidOperationException instead of being ignored.
        /// </summary>
        internal async Task PayCashAsync()
        {
            page.editing = true;
            try
            {
                // The dialog is seeded with the cash amount due that DualPricing computes from the
                // current payment state.
                var dialog = new PaymentEntryDialog(TenderKind.Cash,
                    DualPricing.Due(payment.Current, TenderKind.Cash), null, false,
                    null, null, false, payment.Current, null, false, null, true, false);
                await page.ShowCashPanelAsync(dialog);
                var amount = await dialog.Answer
                    ?? throw new InvalidOperationException("Synthetic payment was unexpectedly cancelled.");
                try
                {
                    // Each accepted tender gets a new Guid. Only an IOException is caught and
                    // shown to the operator as a message; any other exception propagates once the
                    // finally block has run.
                    await payment.AcceptTenderAsync(Guid.NewGuid(), TenderKind.Cash, amount,
                        false, null, 0m, null, null);
                }
                catch (IOException)
                {
                    await page.Message("Payment needs attention",
                        "Synthetic save failure. The payment was not stored.");
                }
            }
            finally
            {
                page.editing = false;
                page.FocusCode();
            }
        }
    }
    /// <summary>
    /// Holds a target right edge and a scroll view for layout predicates. A label counts as aligned
    /// when its right edge is within 2 units of amountRight: with amountRight 300, edges from 298
    /// through 302 pass.
    /// </summary>
    private sealed class AmountAlignmentCheck
    {
        public double amountRight;
        public UiMaui.ScrollView history = null!;
        public Pos01Page.SaleCheck scope = null!;
        internal bool IsAlignedWithAmount(UiLabel value)
        {
            return Math.Abs(scope.BoundsOf(value).Right - amountRight) <= 2.0;
        }
        internal bool HistoryScrolled()
        {
            // Counts as scrolled only past one unit from the top, so tiny offsets near zero are
            // ignored.
            return history.ScrollY > 1.0;
        }
    }
    /// <summary>
    /// Holds a panel rectangle so controls can be tested for lying inside it.
    /// </summary>
    private sealed class PanelContainmentCheck
    {
        public UiRect panel;
        public Pos01Page.SaleCheck scope = null!;
        internal bool FitsInPanel(UiView control)
        {
            var value = scope.BoundsOf(control);
            // A control fits only if it has positive width and height and every edge lies inside
            // the panel widened by 2 units per side. A control with zero size never fits, whatever
            // its position.
            return value.Width > 0
                && value.Height > 0
                && value.Left >= panel.Left - 2.0 && value.Right <= panel.Right + 2.0
                && value.Top >= panel.Top - 2.0 && value.Bottom <= panel.Bottom + 2.0;
        }
    }
    private sealed class QuickButtonMatch
    {
        public PosButton quickButton = null!;
        internal bool ShowsCaption(Microsoft.UI.Xaml.Controls.TextBlock text)
        {
            // Exact, case-sensitive string equality with the captured button's caption.
            return text.Text == quickButton.Caption;
        }
    }
    /// <summary>
    /// Opens the catalog editors and saves or cancels their changes. At most one pending save per
    /// station is read back, and it locks the station to the editor of its own kind until it is
    /// resolved.
    /// </summary>
    private sealed class CatalogMaintenance
    {
        /// <summary>
        /// Supplies the station number, cashier, installation settings, active sale session and
        /// status bar.
        /// </summary>
        public Pos01Page owner = null!;
        /// <summary>
        /// When set, a newly created item starts with this barcode.
        /// </summary>
        public string newBarcode = null!;
        public FirebirdSaleGateway gateway = null!;
        public SqliteSaleStore disk = null!;
        /// <summary>
        /// Order matters: the queue must exist and a paired closeout client must be found before
        /// anything is written. If no paired client is returned, this throws and nothing is saved.
        /// </summary>
        internal async Task<CatalogItemSave> SaveAsync(CatalogItemChange change)
        {
            var save = new Pos01Page.SaveScope { maintenance = this, change = change };
            await SyncProcessManager.EnsureCatalogQueueAsync(gateway.TargetId, owner.stationNumber);
            save.pairedQueue = SyncProcessManager.CloseoutClient(gateway.TargetId,
                owner.stationNumber) ?? throw new InvalidOperationException(
                "Pair this station with its configured SSocket server before saving maintenance.");
            // The offline save runs off the UI thread, and synchronization is started only after
            // it returns.
            var result = await Task.Run(save.SaveOffline);
            SyncProcessManager.Start(false);
            owner.Status("Maintenance saved in local queue · Waiting for SSocket confirmation",
                false);
            return result;
        }
        /// <summary>
        /// Does nothing when no save with this id is stored locally. Otherwise the cancellation
        /// runs on a worker thread with a 20-second timeout.
        /// </summary>
        internal async Task CancelAsync(Guid id)
        {
            if (await Task.Run(() => disk.FindCatalogItemSave(id)) is null)
            {
                return;
            }
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await Task.Run(() => CatalogItemSaveRules.CancelAsync(disk, gateway, id, timeout.Token));
        }
        internal async Task<CatalogItemSave?> ReadPendingAsync()
        {
            // A pending save made by another cashier or for another target is not returned. It
            // throws instead, so the edit is checked under the same identity that created it.
            var value = await Task.Run(() => disk.ReadPendingCatalogItemSave(owner.stationNumber));
            if (value is not null && (value.Change.Cashier != owner.cashier.Id
                || value.Change.TargetId != gateway.TargetId))
            {
                // The cashier is formatted to three digits; cashier 7 appears as 007.
                throw new InvalidOperationException($"Check the saved catalog edit using its original connection and cashier {value.Change.Cashier:000}.");
            }
            return value;
        }
        /// <summary>
        /// Opens the item editor for a new, existing or rolled-over item, or resumes a pending
        /// plain item edit. Pending deletes, family price updates, inventory moves, barcode edits
        /// and relation edits must be finished in their own editors, so each one throws here.
        /// </summary>
        internal async Task<CatalogItemEditorPage> OpenEditorAsync(
            CatalogItem? original, bool rollOver = false)
        {
            var pending = await ReadPendingAsync();
            if (pending?.Change.Delete == true)
            {
                throw new InvalidOperationException("Check the saved catalog deletion first.");
            }
            if (pending?.Change.FamilyPrices is not null)
            {
                throw new InvalidOperationException("Open Family prices to check the saved group update first.");
            }
            if (pending?.Change.Inventory is not null)
            {
                throw new InvalidOperationException("Open Adjustment to check the saved inventory movement first.");
            }
            if (pending?.Change.Barcodes is not null)
            {
                throw new InvalidOperationException("Open Barcodes to check the saved alternate-code edit first.");
            }
            if (pending?.Change.Relations is not null)
            {
                throw new InvalidOperationException("Open the saved item tab to check confirmation first.");
            }
            // With a pending save, the baseline is always the saved Before, even when that is
            // null. Without one, it is the original item, or null when rolling over.
            var before = pending?.Change.Before ?? original;
            if (pending is not null)
            {
                before = pending.Change.Before;
            }
            if (pending is null && rollOver)
            {
                before = null;
            }
            // Draft precedence: the pending desired item; else a roll-over of the original dated
            // today; else the baseline; else a new item dated today. For example, rollOver with
            // original null yields a new item.
            var draft = pending?.Change.Desired ?? (rollOver && original is not null
                ? CatalogItemRules.RollOver(
                    original, DateOnly.FromDateTime(DateTime.Today))
                : before ?? CatalogItemRules.New(DateOnly.FromDateTime(DateTime.Today)));
            // The barcode is set only for a fresh edit with no baseline, meaning a new item or a
            // roll-over.
            if (pending is null && before is null && newBarcode is not null)
            {
                draft = draft.Set("BARCODE", newBarcode);
            }
            // USERS is stamped on fresh drafts only; a resumed draft keeps its saved value.
            if (pending is null)
            {
                draft = draft.Set("USERS",
                    999.ToString(
                        CultureInfo.InvariantCulture));
            }
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Context is read from the gateway only for fresh edits. A resumed edit gets zero
            // section markup and null names.
            var context = pending is null
                ? await gateway.ReadCatalogItemContextAsync(draft, timeout.Token)
                : null;
            // Resumed edits keep the taxes saved with the change rather than the installation's
            // current taxes.
            return new CatalogItemEditorPage(gateway, before, draft,
                pending?.Change.Taxes ?? owner.posInstallation.Taxes, owner.stationNumber,
                owner.cashier.Id, SaveAsync, CancelAsync, pending,
                context?.SectionMarkup ?? 0m, context?.Names, owner.posInstallation.Barcodes,
                OpenBarcodesAsync, OpenRelationsAsync);
        }
        /// <summary>
        /// Opens the alternate-barcode editor. A pending save must itself be a barcode edit; a
        /// pending inventory move is rejected first, with its own message.
        /// </summary>
        internal async Task<CatalogBarcodesPage> OpenBarcodesAsync(int itemId)
        {
            var pending = await ReadPendingAsync();
            if (pending?.Change.Inventory is not null)
            {
                throw new InvalidOperationException("Open Adjustment to check the saved inventory movement first.");
            }
            if (pending is not null && pending.Change.Barcodes is null)
            {
                throw new InvalidOperationException("Open Edit item to check the saved catalog edit first.");
            }
            CatalogItemChange change;
            if (pending is not null)
            {
                change = pending.Change;
            }
            else
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                // Both gateway reads share one 15-second timeout.
                var parent = await gateway.ReadCatalogItemAsync(itemId, timeout.Token)
                    ?? throw new InvalidOperationException("This item is no longer available.");
                var barcodes = await gateway.ReadCatalogBarcodesAsync(itemId, timeout.Token);
                // Before and desired hold the same item, and the barcode edit starts with
                // identical old and new lists, so nothing changes until the user edits.
                change = new CatalogItemChange(Guid.NewGuid(), gateway.TargetId,
                    owner.stationNumber, owner.cashier.Id, parent, parent,
                    owner.posInstallation.Taxes,
                    new CatalogBarcodeEdit(barcodes, barcodes));
            }
            return new CatalogBarcodesPage(change, owner.posInstallation.Barcodes,
                SaveAsync, CancelAsync, pending);
        }
        /// <summary>
        /// Opens one relations tab of an item. A pending save blocks it unless that save is a
        /// relations edit of the same kind for the same item. A pending save with no relations has
        /// a null kind, so it always throws here.
        /// </summary>
        internal async Task<CatalogItemRelationsPanel> OpenRelationsAsync(int itemId, CatalogItemRelationKind kind,
            Func<PosModalView, Task> show, Action changed)
        {
            var pending = await ReadPendingAsync();
            if (pending is not null && (pending.Change.Relations?.Kind != kind
                || pending.Change.Before?.Id != itemId))
            {
                throw new InvalidOperationException("Check the saved catalog operation before editing another tab.");
            }
            CatalogItemChange change;
            if (pending is not null)
            {
                change = pending.Change;
            }
            else
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var item = await gateway.ReadCatalogItemAsync(itemId, timeout.Token)
                    ?? throw new InvalidOperationException("This item is no longer available.");
                var section = await gateway.ReadCatalogItemRelationsAsync(itemId, timeout.Token);
                // Relations start with the same section on both sides, so the edit begins empty.
                change = new CatalogItemChange(Guid.NewGuid(), gateway.TargetId,
                    owner.stationNumber, owner.cashier.Id, item, item,
                    owner.posInstallation.Taxes, Relations: new CatalogItemRelationsEdit(kind, section, section));
            }
            return new CatalogItemRelationsPanel(gateway, change, show, SaveAsync, CancelAsync,
                changed, pending);
        }
        /// <summary>
        /// Opens an inventory adjustment. Any pending save that is not an inventory move blocks it.
        /// </summary>
        internal async Task<CatalogInventoryPage> OpenInventoryAsync(int itemId)
        {
            var pending = await ReadPendingAsync();
            if (pending is not null && pending.Change.Inventory is null)
            {
                throw new InvalidOperationException("Check the saved item or barcode edit before adjusting inventory.");
            }
            CatalogItemChange change;
            if (pending is not null)
            {
                change = pending.Change;
            }
            else
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var parent = await gateway.ReadCatalogItemAsync(itemId, timeout.Token)
                    ?? throw new InvalidOperationException("This item is no longer available.");
                var balance = await gateway.ReadCatalogInventoryAsync(itemId, timeout.Token);
                // The adjustment starts from the current balance with reason Other, direction Add
                // and quantity 0, stamped with the local time from EmployeeClockRules.
                change = new CatalogItemChange(Guid.NewGuid(), gateway.TargetId,
                    owner.stationNumber, owner.cashier.Id, parent, parent,
                    owner.posInstallation.Taxes, Inventory: new InventoryAdjustment(
                        balance, InventoryReason.Other, InventoryDirection.Add, 0,
                        EmployeeClockRules.LocalSecond(DateTime.Now)));
            }
            return new CatalogInventoryPage(change, SaveAsync, CancelAsync, pending);
        }
        /// <summary>
        /// Opens a price update for the item's family, or returns null when the gateway finds no
        /// family items for a fresh update.
        /// </summary>
        internal async Task<CatalogFamilyPricesPage?> OpenFamilyPricesAsync(int itemId)
        {
            var pending = await ReadPendingAsync();
            if (pending is not null && pending.Change.FamilyPrices is null)
            {
                throw new InvalidOperationException("Check the saved catalog operation before updating a family.");
            }
            CatalogItemChange change;
            if (pending is not null)
            {
                change = pending.Change;
            }
            else
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var source = await gateway.ReadCatalogItemAsync(itemId, timeout.Token)
                    ?? throw new InvalidOperationException("This item is no longer available.");
                // The family read runs on a worker thread, sharing the 15-second timeout with the
                // item read.
                var items = await Task.Run(() => gateway.ReadCatalogFamilyAsync(source, timeout.Token));
                if (items.Count == 0)
                {
                    return null;
                }
                change = new CatalogItemChange(Guid.NewGuid(), gateway.TargetId,
                    owner.stationNumber, owner.cashier.Id, source, source,
                    owner.posInstallation.Taxes, FamilyPrices: new CatalogFamilyPrices(items));
            }
            return new CatalogFamilyPricesPage(change, SaveAsync, CancelAsync, pending);
        }
        /// <summary>
        /// Opens a catalog deletion, blocked by any pending save that is not itself a deletion.
        /// </summary>
        internal async Task<CatalogDeletePage> OpenDeleteAsync(int itemId)
        {
            var pending = await ReadPendingAsync();
            if (pending is not null && !pending.Change.Delete)
            {
                throw new InvalidOperationException("Check the saved catalog operation before deleting an item.");
            }
            CatalogItemChange change;
            if (pending is not null)
            {
                change = pending.Change;
            }
            else
            {
                // A fresh deletion is refused while the sale is not Completed and contains a line
                // for this item whose Borrador is zero. Lines with another Borrador value do not
                // block it.
                if (owner.session.Current.Header.Status != "Completed"
                    && owner.session.Current.Lines.Any(x => x.Id == itemId && x.Borrador == 0))
                {
                    throw new InvalidOperationException("This item is in the active sale. Finish the sale or remove its line before deleting it from the catalog.");
                }
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var item = await gateway.ReadCatalogItemAsync(itemId, timeout.Token)
                    ?? throw new InvalidOperationException("This item is no longer in the catalog.");
                change = new CatalogItemChange(Guid.NewGuid(), gateway.TargetId,
                    owner.stationNumber, owner.cashier.Id, item, item,
                    owner.posInstallation.Taxes, Delete: true);
            }
            return new CatalogDeletePage(change, SaveAsync, CancelAsync, pending);
        }
        /// <summary>
        /// Synchronous read of the same pending save as ReadPendingAsync, without the cashier and
        /// target check.
        /// </summary>
        internal CatalogItemSave? ReadPending()
        {
            return disk.ReadPendingCatalogItemSave(owner.stationNumber);
        }
        /// <summary>
        /// Loads the signs stored locally for this target and station on a worker thread. The page
        /// receives a callback that saves its before and changed sets under the current cashier,
        /// also on a worker thread.
        /// </summary>
        internal async Task<CatalogSignsPage> OpenSignsAsync(int? itemId)
        {
            var signs = await Task.Run(
                () => disk.ReadCatalogSigns(gateway.TargetId, owner.stationNumber));
            return new CatalogSignsPage(gateway, signs,
                owner.posInstallation.Barcodes, owner.posInstallation.ImageRoot,
                (before, changed) => Task.Run(() => disk.SaveCatalogSigns(
                    gateway.TargetId, owner.stationNumber, owner.cashier.Id, before, changed)),
                itemId);
        }
        /// <summary>
        /// Looks up any stored save by id on a worker thread; returns null when none is found.
        /// </summary>
        internal Task<CatalogItemSave?> FindSaveAsync(Guid id)
        {
            return Task.Run(() => disk.FindCatalogItemSave(id));
        }
    }
    private sealed partial class SaveScope
    {
        /// <summary>
        /// The change being saved; SaveAsync sets it when it creates the scope.
        /// </summary>
        public CatalogItemChange change = null!;
        /// <summary>
        /// The paired closeout client settings, set in SaveAsync before SaveOffline runs.
        /// </summary>
        public SyncCloseoutClientSettings pairedQueue = null!;
        /// <summary>
        /// Back reference that gives the save access to the gateway, the disk store and the page.
        /// </summary>
        public Pos01Page.CatalogMaintenance maintenance = null!;
    }
}
