/*
 * Nested helper state for Pos01Page: one method on AgeDialogs, plus small classes that hold
 * captured values and expose predicates and actions. Cash renders the page, opens a
 * PaymentEntryDialog, can click one quick amount, captures a screenshot, then cancels and checks
 * that the sale snapshot is unchanged. The other classes guard later work by checking that the
 * page still shows the same session, sale, revision and selection. They also map native element
 * bounds, load modifiers, send and confirm kitchen tickets, and reprint confirmed paid-outs.
 */
namespace OblaRo.App;

using System.Globalization;
using OblaRo.Core;
using OblaRo.Sync;
using OblaRo.Wpf;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.UI.Xaml;

public sealed partial class Pos01Page : ModalHostPage
{
    private sealed partial class AgeDialogs
    {
        /// <summary>
        /// Runs one full cash-dialog layout cycle named by name, and throws
        /// InvalidOperationException whenever the dialog submits or the sale snapshot differs from
        /// snapshot.
        /// </summary>
        internal async Task Cash(string name, decimal? amount, TenderKind kind = TenderKind.Cash)
        {
            // Records whether focusing the code entry succeeded before rendering, for comparison
            // with focusAfterRender.
            jun.focusBeforeRender = current.codeEntry?.Focus() ?? false;
            await jun.jtv("before-render-and-cash-" + name);
            // The cash panel is used only for Cash tenders outside legacy-order mode; every other
            // case uses PaymentDialogLayout.
            bool useCashPanel = kind == TenderKind.Cash && !jun.legacyOrder;
            // In legacy mode the dialog is built before Render; otherwise it stays null and is
            // built after rendering by the ??= below.
            PaymentEntryDialog? dialog = jun.legacyOrder ? Dialog() : null;
            current.Render();
            current.UnbindKeyboard();
            jun.focusAfterRender = current.codeEntry?.Focus() ?? false;
            current.ScrollToSelected(false);
            dialog ??= Dialog();
            // The outer await yields the shown task, which completes only when the modal closes;
            // it is awaited after Cancel is clicked.
            Task shown = await NativePreviewLifecycle.ShowModalAsync(dialog, () => dialog.UsesTenderPanel
                ? current.ShowTenderPanelAsync(dialog)
                : current.ShowDialogAsync(dialog), "Layout cycle Cash/" + name);
            await hcx(current);
            if (useCashPanel && amount.HasValue)
            {
                var panel = hcw(dialog).OfType<CashPanelLayout>().Single();
                // The ten-character prefix is skipped, so "suggested-3" parses to 3 and selects
                // index 2; any other name selects index 0, and a non-numeric suffix makes
                // int.Parse throw.
                int selected = name.StartsWith("suggested-", StringComparison.Ordinal)
                    ? int.Parse(name[10..]) - 1 : 0;
                // Exactly five quick buttons are required, so valid indexes run from 0 to 4.
                if (!panel.QuickAmounts.IsVisible || panel.QuickAmountButtons.Count != 5)
                    throw new InvalidOperationException("Restored Cash did not contain all quick amounts.");
                ((IButtonController)hcw(panel.QuickAmountButtons[selected]).OfType<Button>().Single()).SendClicked();
                // For example, amount 12.5 must display "$12.50"; clicking a quick amount must
                // only fill the field, never complete the answer or change the sale.
                if (panel.Amount.Text != "$" + amount.Value.ToString("0.00", CultureInfo.InvariantCulture)
                    || dialog.Answer.IsCompleted || current.session.Current != snapshot)
                    throw new InvalidOperationException("Restored Cash quick selection submitted or changed the sale.");
                await hcx(current);
            }
            await jun.jtv("cash-mounted-" + name);
            await AgeVerificationPreviewPage.CaptureElement((UIElement)current.Handler!.PlatformView!, jun.folder, "layout-cycle-cash-current.png");
            // Cancel is taken from whichever layout was chosen above.
            PosButton cancel = useCashPanel ? hcw(dialog).OfType<CashPanelLayout>().Single().Cancel
                                            : hcw(dialog).OfType<PaymentDialogLayout>().Single().Cancel;
            ((IButtonController)hcw(cancel).OfType<Button>().Single()).SendClicked();
            // WaitAsync throws TimeoutException if the modal has not closed within three seconds.
            await shown.WaitAsync(TimeSpan.FromSeconds(3));
            // Cancelling must yield a null answer.
            if (await dialog.Answer is not null || current.session.Current != snapshot)
                throw new InvalidOperationException("Cash layout cancellation altered the fixture sale.");
            completedDialogs.Add(name);
            await hcx(current);

            // The cash panel receives no prefilled amount because the quick button supplies it;
            // other tenders are prefilled with amount.
            PaymentEntryDialog Dialog() => new PaymentEntryDialog(kind, DualPricing.Due(snapshot, kind), null, false, null, null, false,
                                                                  snapshot, useCashPanel ? null : amount, false, null, useCashPanel, !jun.legacyOrder);
        }
    }

    private sealed class WeightRestoreEvent
    {
        public OblaRo.Core.PosSerialEvent reading;
        public int generation;
        public int scope;
        public AgeDialogs cycle = null!;
        /// <summary>
        /// Re-delivers the captured reading with a fresh UTC timestamp and the stored generation
        /// and scope.
        /// </summary>
        internal void Restore() => cycle.current.ReceiveDeviceWeight(cycle.current.weightMailbox, cycle.health, reading, DateTimeOffset.UtcNow, generation, true, scope);
    }

    private sealed class DrainSignal
    {
        public TaskCompletionSource drained = null!;
        /// <summary>
        /// TrySetResult lets Complete be called more than once without throwing.
        /// </summary>
        internal void Complete() => drained.TrySetResult();
    }

    private sealed class NativeLayoutBounds
    {
        public UIElement nativeRoot = null!;
        public Rect mainBounds;
        public Rect frame;

        internal Rect BoundsOf(View view)
        {
            var native = (FrameworkElement)view.Handler!.PlatformView!;
            // Maps the element's own origin (0,0) into nativeRoot coordinates, so the rectangles
            // are comparable across views.
            Windows.Foundation.Point origin = native.TransformToVisual(nativeRoot).TransformPoint(default);
            return new Rect(origin.X, origin.Y, native.ActualWidth, native.ActualHeight);
        }

        internal dn<string, Rect> Described(Button button) =>
            new dn<string, Rect>(SemanticProperties.GetDescription(button), BoundsOf(button));

        internal cz<string, Rect> Captioned(GlossyButton button) =>
            new cz<string, Rect>(button.Caption, BoundsOf(button));

        /// <summary>
        /// Allows one unit of overshoot so fractional layout rounding still counts as inside the
        /// main area.
        /// </summary>
        internal bool WithinMain(cz<string, Rect> item) => item.Bounds.Bottom <= mainBounds.Bottom + 1d;

        /// <summary>
        /// Strict comparisons mean a rectangle touching any frame edge does not count as inside.
        /// </summary>
        internal bool InsideFrame(Rect bounds) => bounds.Left > frame.Left && bounds.Top > frame.Top
            && bounds.Right < frame.Right && bounds.Bottom < frame.Bottom;
    }

    private sealed class DetailModifierTests
    {
        public Pos01Page page = null!;
        public int expectedLine;
        public OblaRo.Core.CartSession owner = null!;
        public OblaRo.Core.SaleSnapshot original = null!;
        public Guid rootId;
        /// <summary>
        /// True only while the page is active, holds the same session object, and shows the same
        /// sale id and revision with the expected line and modifier root selected.
        /// </summary>
        internal bool Current()
        {
            return page.active && ReferenceEquals(page.session, owner)
                   && owner.Current.Header.SaleId == original.Header.SaleId
                   && owner.Current.Header.Revision == original.Header.Revision
                   && page.selectedLine == expectedLine && page.SelectedModifierRoot()?.LineId == rootId;
        }

        /// <summary>
        /// Matches the root's child modifier lines on the expected line with Borrador 0, excluding
        /// the root line itself.
        /// </summary>
        internal bool IsModifierLine(OblaRo.Core.DetailLine line) => line.Noline == expectedLine && line.Borrador == 0
            && line.ModifierRootId == rootId && line.LineId != rootId;
    }

    private sealed class ConfiguredProductDialogState
    {
        public OblaRo.Core.PosModifierCatalog configuration = null!;
        public IReadOnlyList<string> chosen = null!;
        public decimal quantity;
        public DetailModifierTests scope = null!;
        internal async Task SaveAsync(OblaRo.Core.CartSession cart)
        {
            // Refuses to save through a different cart or a stale selection, so modifiers are
            // never written onto another sale or revision.
            if (!ReferenceEquals(cart, scope.owner) || !scope.Current())
                throw new OblaRo.Core.SaleConflictException("The sale changed. Reopen this product's modifiers before saving.");
            // Passes the revision captured when the dialog opened, not the cart's current one.
            await cart.UpdateConfiguredProductAsync(scope.rootId, configuration, chosen, scope.original.Header.Revision, quantity);
            // Reselects the root by reading its Noline from the updated cart; Single throws if the
            // root line is missing.
            scope.page.selectedLine = cart.Current.Lines.Single(line => line.LineId == scope.rootId).Noline;
        }
    }

    private sealed class TrackReadState
    {
        public Pos01Page page = null!;
        public CancellationTokenSource lifetime = null!;
        public OblaRo.Core.CartSession owner = null!;
        public Guid sale;
        public IPosModifierCatalog source = null!;
        /// <summary>
        /// A read stays current only until its lifetime is cancelled or the page's cartTrackRead is
        /// replaced by another source, and only while the session and sale are unchanged.
        /// </summary>
        internal bool IsCurrent() => page.active && !lifetime.IsCancellationRequested
            && ReferenceEquals(page.cartTrackRead, lifetime) && ReferenceEquals(page.session, owner) && owner.Current.Header.SaleId == sale;
        internal bool NotAttempted(int id) => !page.cartTrackAttempted.Contains(id);
    }

    private sealed class TrackRootLookup
    {
        public HashSet<Guid> roots = null!;
        public int id;
        public CancellationTokenSource timeout = null!;
        public TrackReadState state = null!;

        /// <summary>
        /// Root lines have no modifier parent; a positive Id is also required here.
        /// </summary>
        internal bool IsTrackedRoot(OblaRo.Core.DetailLine line) =>
            roots.Contains(line.LineId) && line.ModifierParentId == Guid.Empty && line.Id > 0;

        internal Task<OblaRo.Core.PosModifierCatalog> LoadModifiersAsync() =>
            state.source.LoadModifiersAsync(id, timeout.Token);

        /// <summary>
        /// Unlike IsTrackedRoot, this also requires the line's Id to equal the loaded id.
        /// </summary>
        internal bool IsRootFor(OblaRo.Core.DetailLine line) =>
            line.Id == id && line.ModifierParentId == Guid.Empty && roots.Contains(line.LineId);
    }

    private sealed class KitchenOutputState
    {
        public OblaRo.Storage.SqliteSaleStore disk = null!;
        public Guid saveId;
        public KitchenRoute route;
        public OriginalOrderKitchenPlan plan = null!;
        public KitchenOutputTarget target = null!;
        public SavedOriginalOrder saved = null!;
        public CancellationTokenSource timeout = null!;
        public bool first;

        internal OriginalOrderTicket ReadTicket() => disk.ReadOriginalOrderTicket(saveId, route);

        internal bool TryBegin() => disk.TryBeginOriginalOrderKitchen(plan);

        internal async Task<uint> SendAsync()
        {
            // Returns the printer job number; the job title is built from the order's number and
            // name.
            uint job = await KitchenEthernetPrinter.SendAsync(target, "OblaRo Order " + saved.Origin.Number.ToString() + " " + saved.Origin.Name,
                                                              plan.Bytes, timeout.Token, null);
            // Only the first send confirms the kitchen output in the store, on the thread pool;
            // later sends print without confirming.
            if (first)
                await Task.Run(() => { disk.ConfirmOriginalOrderKitchen(plan, job); });
            return job;
        }
    }

    private sealed class PaidOutState
    {
        public Pos01Page page = null!;
        public OblaRo.Core.PaidOutRecord record = null!;

        internal async Task<string> AbovePrint()
        {
            // Asks above any open dialog; declining returns a status string and nothing is
            // printed.
            bool canPrint = await page.ConfirmAboveActiveDialogAsync("Print paid-out copy",
                "Check the printer first. This prints another copy; it does not record a payment or open the drawer.",
                "Print copy", "Cancel");
            if (!canPrint) return "Printing cancelled";
            // Re-reads the record from the store by operation id, so the copy reflects stored
            // state rather than the captured record.
            OblaRo.Core.PaidOutRecord current = await Task.Run(Record);
            // Only completed paid-outs can be reprinted.
            if (!current.Completed) throw new InvalidOperationException("The paid out is not confirmed.");
            return await page.PrintRegisterText(current.Request.TargetId,
                "Paid Out " + current.DatabaseId, OblaRo.Core.PaidOutRules.Format(current));
        }

        internal OblaRo.Core.PaidOutRecord Record() => page.store.ReadPaidOut(record.Request.OperationId);
    }

#pragma warning restore CA1416
}
