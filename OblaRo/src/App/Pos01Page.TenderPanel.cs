/*
 * Drives embedded tender panels on the page through scripted cases and records what they show.
 * TenderPanelProbe shows each panel without awaiting it, waits until it is loaded and the
 * dispatcher is drained, then presses its buttons, resizes the native window and measures native
 * bounds. Cancelling closes the panel, and the awaited show task confirms that. Each case sets
 * page.editing and clears it in a finally block before restoring focus. The small cancellation
 * classes turn a dialog's answer into the bool that a case's cancelled callback returns.
 * TenderReuseVerification collects passed checks, throws on the first failure, and checks
 * dual-pricing totals and credit settlement figures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using OblaRo.Core;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.UI.Dispatching;
using DependencyObject = Microsoft.UI.Xaml.DependencyObject;
using FrameworkElement = Microsoft.UI.Xaml.FrameworkElement;
using SizeInt32 = Windows.Graphics.SizeInt32;
using UIElement = Microsoft.UI.Xaml.UIElement;
using WindowActivatedEventArgs = Microsoft.UI.Xaml.WindowActivatedEventArgs;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    private sealed partial class TenderPanelProbe
    {
        /// <summary>
        /// Runs one tender case against an already built dialog. The cancelled callback decides
        /// whether the closed dialog counts as cancelled, for example
        /// PaymentEntryCancellation.WasCancelledAsync. A failed check throws out of the method, so
        /// the final restore wait runs only when every check passed.
        /// </summary>
        internal async Task VerifyTenderAsync(string name, TenderKind kind, PosModalView dialog, Func<Task<bool>> cancelled)
        {
            await kxr.verification.stage.EnterAsync(tag + "/" + name);
            // Stays true for the whole case; the finally block clears it even when a check throws.
            page.editing = true;
            try
            {
                // Kept so later checks can prove that opening the panel did not replace the page's
                // root grid.
                Grid root = page.root;
                // Not awaited here: the task stays pending while the panel is open and is awaited
                // only after Cancel is pressed.
                Task showing = page.ShowTenderPanelAsync(dialog);
                await WaitUntilAsync(() => dialog.IsLoaded && page.ActiveDialog == dialog, "load " + name);
                await DrainAsync();
                // Single throws unless the panel holds exactly one CashPanelLayout.
                CashPanelLayout body = TenderPanelTree(dialog).OfType<CashPanelLayout>().Single();
                kxr.verification.Check(dialog.UsesTenderPanel && root == page.root && page.IsModalOpen && !page.IsWorkingSceneEnabled && !page.scaleInputEnabled && !page.weightTimer.IsRunning, "Embedded tender owns input without rebuilding Main " + tag + "/" + name);
                // Expects exactly two labels, in this order, from the fixture's earlier payment.
                kxr.verification.Check(TenderPanelTree(body.PaymentHistory).OfType<Label>().Select(x => x.Text).SequenceEqual(new[] { "Cash", "$10.00" }), "Embedded tender preserves previous payment description and amount " + tag + "/" + name);
                // Passes when quick amounts are hidden for any kind, or visible only for Cash.
                kxr.verification.Check(!body.QuickAmounts.IsVisible || kind == TenderKind.Cash, "Suggested cash amounts never appear on another tender " + tag + "/" + name);
                // Maps the kind to an artwork file stem; Wic and Ewic share "ewic", and any
                // unlisted kind falls back to "other". For example, EbtFood gives
                // payment_ebtfood.png.
                string artworkName = kind switch
                {
                    TenderKind.Cash => "cash",
                    TenderKind.Credit => "credit",
                    TenderKind.Debit => "debit",
                    TenderKind.EbtCash => "ebtcash",
                    TenderKind.EbtFood => "ebtfood",
                    TenderKind.Wic or TenderKind.Ewic => "ewic",
                    TenderKind.Check => "check",
                    TenderKind.Account => "account",
                    TenderKind.Voucher => "voucher",
                    TenderKind.Gift => "gift",
                    TenderKind.Reward => "reward",
                    _ => "other"
                };
                string source = "payment_" + artworkName + ".png";
                // In super-lite appearance the artwork must be hidden and have no source;
                // otherwise its source must be a FileImageSource naming exactly that file.
                kxr.verification.Check(
                    AppAppearance.IsSuperLite
                        ? !body.Artwork.IsVisible && body.Artwork.Source is null
                        : body.Artwork.Source is FileImageSource artwork && artwork.File == source,
                    "Embedded tender uses its own payment artwork " + tag + "/" + name);
                bool benefit = kind is TenderKind.Wic or TenderKind.EbtFood or TenderKind.Ewic;
                // Only benefit kinds must show non-blank tax adjustment text; other kinds pass
                // this check unconditionally.
                kxr.verification.Check(!benefit || body.TaxAdjustment.IsVisible && !string.IsNullOrWhiteSpace(body.TaxAdjustment.Text), "Benefit tender retains its tax and remaining-balance preview " + tag + "/" + name);
                // Only cases whose names start with "manual-" type digits, and Reward is excluded
                // even then.
                if (name.StartsWith("manual-", StringComparison.Ordinal) && kind != TenderKind.Reward)
                {
                    // Presses 1, 2 and 3 on the keypad. The expected "$1.23" shows that the
                    // entries are read as an amount in cents and that nothing is submitted.
                    foreach (char digit in "123")
                    {
                        // Single throws unless exactly one keypad button has that caption.
                        Press(TenderPanelTree(body.Keys).OfType<GlossyButton>().Single(button => button.Caption == digit.ToString()));
                    }
                    kxr.verification.Check(body.Amount.Text == "$1.23", "Manual integrated tender accepts entered digits without submitting " + tag + "/" + name);
                    await DrainAsync();
                }
                // These pre-resize bounds supply CardWidth and CardHeight in the recorded case.
                Rect before = MeasureBounds(body, dialog, name);
                // Screenshots are taken only at fee 3.5 and only for the three named cases; the
                // or-pattern applies to name alone.
                if (fee == 3.5m && name is "manual-Credit" or "manual-EbtFood" or "ewic")
                {
                    await AgeVerificationPreviewPage.CaptureElement((UIElement)page.Handler!.PlatformView!, kxr.verification.stage.folder, tag + "-" + name + ".png");
                }
                // The entry instance, its handler and its text are captured so the check after
                // resizing can prove nothing was recreated or cleared.
                Entry beforeEntry = body.Amount;
                IViewHandler? beforeHandler = body.Amount.Handler;
                string beforeText = body.Amount.Text;
                // A 1024-wide run grows to 1366x768 and any other width grows to 1920x1080. The
                // window is returned to kxr.size afterwards.
                kxr.verification.nativeWindow.AppWindow.Resize(new SizeInt32(kxr.size.Item1 == 1024 ? 1366 : 1920, kxr.size.Item1 == 1024 ? 768 : 1080));
                await DrainAsync();
                // The resized and restored measurements repeat every geometry check, but their
                // returned rectangles are discarded.
                MeasureBounds(body, dialog, name + "/resized");
                kxr.verification.Check(page.ActiveDialog == dialog && beforeEntry == body.Amount && beforeHandler == body.Amount.Handler && beforeText == body.Amount.Text, "Resizing tender preserves its controls and entered value " + tag + "/" + name);
                kxr.verification.nativeWindow.AppWindow.Resize(new SizeInt32(kxr.size.Item1, kxr.size.Item2));
                await DrainAsync();
                MeasureBounds(body, dialog, name + "/restored");
                Grid rootBeforeCancel = page.root;
                Press(body.Cancel);
                // WaitAsync throws TimeoutException if the panel has not closed within 5 seconds.
                await showing.WaitAsync(TimeSpan.FromSeconds(5));
                bool cancelledCleanly = await cancelled();
                // The saved sale must still be the same object in session.Current, not merely an
                // equal one.
                kxr.verification.Check(cancelledCleanly && rootBeforeCancel == page.root && ReferenceEquals(session.Current, saved), "Cancelling integrated tender preserves Main and the saved sale " + tag + "/" + name);
                // Embedded, Panels, Resized and Restored are constant here, because reaching this
                // line already implies each of them passed.
                kxr.verification.cases.Add(new
                {
                    Width = kxr.size.Item1,
                    Height = kxr.size.Item2,
                    Fee = fee,
                    Name = name,
                    Kind = kind.ToString(),
                    Embedded = true,
                    Panels = 1,
                    Artwork = source,
                    Benefit = benefit,
                    Resized = true,
                    Restored = true,
                    Scale = body.VisualScale,
                    CardWidth = before.Width,
                    CardHeight = before.Height
                });
            }
            finally
            {
                page.editing = false;
                page.FocusCode();
            }
            // Waits for the modal to close and for the working scene, scale input, weight timer
            // and code entry focus to come back.
            await WaitUntilAsync(() => !page.IsModalOpen && page.IsWorkingSceneEnabled && page.scaleInputEnabled && page.weightTimer.IsRunning && (page.codeEntry?.IsFocused ?? false), "restore " + name);
        }

        /// <summary>
        /// Every rectangle is in the page's native coordinates, and all comparisons allow 2 units
        /// of slack. The JSON file is overwritten on each call, so it holds only the latest case.
        /// Returns the card bounds.
        /// </summary>
        internal Rect MeasureBounds(CashPanelLayout body, PosModalView dialog, string name)
        {
            Rect pane = Bounds(page.normalRight);
            Rect panel = Bounds(dialog);
            Rect card = Bounds(body.Card);
            Rect due = Bounds(body.Due);
            Rect amount = Bounds(body.Amount);
            Rect balance = Bounds(body.Balance);
            Rect amountCaption = Bounds(body.AmountCaption);
            Rect total = Bounds(body.Total);
            File.WriteAllText(
                Path.Combine(kxr.verification.stage.folder, "tender-panel-bounds.json"),
                JsonSerializer.Serialize(new
                {
                    Case = tag + "/" + name,
                    Pane = pane,
                    Panel = panel,
                    Card = card,
                    Due = due,
                    Amount = amount,
                    Balance = balance,
                    AmountCaption = amountCaption,
                    Enter = Bounds(body.Enter),
                    Cancel = Bounds(body.Cancel),
                    Scale = body.VisualScale
                }, kxr.verification.json));
            // Each panel edge must be within 2 of the matching right-pane edge; for example, a
            // panel Left of 801 against a pane Left of 800 passes, and 803 fails.
            kxr.verification.Check(Math.Abs(panel.Left - pane.Left) <= 2 && Math.Abs(panel.Top - pane.Top) <= 2 && Math.Abs(panel.Right - pane.Right) <= 2 && Math.Abs(panel.Bottom - pane.Bottom) <= 2, "Tender fills only the right pane " + tag + "/" + name);
            // The right edges of due, amount, balance and total form one column. The amount
            // caption is vertically centred on the amount, shares its left edge with the due
            // caption, and ends before the amount starts.
            kxr.verification.Check(
                Math.Abs(due.Right - amount.Right) <= 2
                && Math.Abs(balance.Right - amount.Right) <= 2
                && Math.Abs(total.Right - due.Right) <= 2
                && Math.Abs(amountCaption.Center.Y - amount.Center.Y) <= 2
                && Math.Abs(Bounds(body.DueCaption).Left - amountCaption.Left) <= 2
                && amountCaption.Right <= amount.Left + 2,
                "Tender totals received and remaining amounts share aligned columns " + tag + "/" + name);
            // Each of these controls must have a non-zero size and lie inside the pane, allowing 2
            // units.
            foreach (VisualElement view in new VisualElement[] { body.Enter, body.Cancel, body.Amount, body.Due, body.Balance })
            {
                Rect bounds = Bounds(view);
                // The description ends with the control's type name, so two controls of the same
                // type record the same text.
                kxr.verification.Check(bounds.Width > 0 && bounds.Height > 0 && bounds.Left >= pane.Left - 2 && bounds.Right <= pane.Right + 2 && bounds.Top >= pane.Top - 2 && bounds.Bottom <= pane.Bottom + 2, "Tender confirmation and cancellation fit the viewport " + tag + "/" + name + "/" + view.GetType().Name);
            }
            // The artwork is measured only while it is visible.
            kxr.verification.Check(!body.Artwork.IsVisible || Bounds(body.Artwork).Height > 0, "Tender artwork remains measurable when visible " + tag + "/" + name);
            return card;
        }

        /// <summary>
        /// The parent's review callback opens the basket review child, stores the child's result in
        /// received and returns false whatever the result. accept chooses whether the child is
        /// submitted or cancelled.
        /// </summary>
        internal async Task VerifyEwicReviewAsync(bool accept)
        {
            await kxr.verification.stage.EnterAsync(tag + "/ewic-child-" + accept);
            page.editing = true;
            // Stays null until the child review completes, and the recovery wait depends on that.
            bool? received = null;
            try
            {
                Grid root = page.root;
                EwicPaymentDialog parent = new(
                    sale,
                    basket,
                    () => true,
                    async (_, dialog) =>
                    {
                        received = await dialog.ReviewBasket(basket, operation);
                        return false;
                    },
                    () => Task.CompletedTask,
                    true);
                Task showing = page.ShowTenderPanelAsync(parent);
                await WaitUntilAsync(() => parent.IsLoaded, "eWIC parent");
                await DrainAsync();
                CashPanelLayout body = TenderPanelTree(parent).OfType<CashPanelLayout>().Single();
                // Pressing Enter on the parent is expected to bring up an EwicBasketReviewDialog
                // as the active dialog.
                Press(body.Enter);
                await WaitUntilAsync(() =>
                {
                    PosModalView active = page.ActiveDialog;
                    return active is EwicBasketReviewDialog && active.IsLoaded;
                }, "eWIC child");
                await DrainAsync();
                EwicBasketReviewDialog child = (EwicBasketReviewDialog)page.ActiveDialog;
                Rect pane = Bounds(page.normalRight);
                Rect childBounds = Bounds(child);
                kxr.verification.Check(child.UsesTenderPanel && Math.Abs(childBounds.Left - pane.Left) <= 2 && Math.Abs(childBounds.Right - pane.Right) <= 2 && !page.scaleInputEnabled && !page.IsWorkingSceneEnabled && root == page.root, "eWIC review child inherits the tender pane and input ownership " + tag + "/" + accept);
                // Single requires exactly one button captioned "Submit eWIC payment" when
                // accepting, or exactly one whose caption starts with "Cancel" otherwise.
                GlossyButton action = TenderPanelTree(child).OfType<GlossyButton>().Single(button => accept ? button.Caption == "Submit eWIC payment" : button.Caption.StartsWith("Cancel", StringComparison.Ordinal));
                Rect actionBounds = Bounds(action);
                if (fee == 3.5m && accept)
                {
                    await AgeVerificationPreviewPage.CaptureElement((UIElement)page.Handler!.PlatformView!, kxr.verification.stage.folder, tag + "-ewic-review.png");
                }
                kxr.verification.Check(actionBounds.Top >= pane.Top - 2 && actionBounds.Bottom <= pane.Bottom + 2, "eWIC review action fits the tender pane " + tag + "/" + accept);
                Press(action);
                // Waits until the child has answered, the parent is active again and its Cancel is
                // enabled.
                await WaitUntilAsync(() => received.HasValue && page.ActiveDialog == parent && body.Cancel.IsEnabled, "eWIC parent recovery");
                // Both the value passed back to the callback and the child's own Answer must equal
                // accept.
                bool exact = received == accept && await child.Answer == accept;
                // The parent's Answer must still be pending, because the callback's false did not
                // end the payment.
                kxr.verification.Check(exact && !parent.Answer.IsCompleted, "eWIC review returns its exact accept or cancel result without a terminal " + tag + "/" + accept);
                // Resizes while the parent is showing again, so the returned panel is re-measured
                // under "ewic-child-return".
                kxr.verification.nativeWindow.AppWindow.Resize(new SizeInt32(kxr.size.Item1 == 1024 ? 1366 : 1920, kxr.size.Item1 == 1024 ? 768 : 1080));
                await DrainAsync();
                MeasureBounds(body, parent, "ewic-child-return");
                kxr.verification.nativeWindow.AppWindow.Resize(new SizeInt32(kxr.size.Item1, kxr.size.Item2));
                await DrainAsync();
                Press(body.Cancel);
                await showing.WaitAsync(TimeSpan.FromSeconds(5));
                // After Cancel the parent must answer false, whether the child was accepted or
                // cancelled.
                bool paid = await parent.Answer;
                kxr.verification.Check(!paid && ReferenceEquals(session.Current, saved), "eWIC synthetic review never accepts a sale payment " + tag + "/" + accept);
                kxr.verification.children.Add(new
                {
                    Width = kxr.size.Item1,
                    Fee = fee,
                    Accepted = accept,
                    Returned = true,
                    Terminals = 0
                });
            }
            finally
            {
                page.editing = false;
                page.FocusCode();
            }
            // Unlike VerifyTenderAsync, this wait does not require the code entry to be focused.
            await WaitUntilAsync(() => !page.IsModalOpen && page.IsWorkingSceneEnabled && page.scaleInputEnabled && page.weightTimer.IsRunning, "eWIC child final recovery");
        }

        /// <summary>
        /// Transforms the element's native origin into the page's native coordinate space and takes
        /// its ActualWidth and ActualHeight. Handler and PlatformView must be non-null, and the
        /// casts require WinUI elements.
        /// </summary>
        internal Rect Bounds(VisualElement view)
        {
            FrameworkElement element = (FrameworkElement)view.Handler!.PlatformView!;
            Windows.Foundation.Point origin = element.TransformToVisual((UIElement)page.Handler!.PlatformView!).TransformPoint(default);
            return new Rect(origin.X, origin.Y, element.ActualWidth, element.ActualHeight);
        }

        /// <summary>
        /// Yields to the UI thread three times. Each round queues a Low-priority callback, which
        /// runs after queued work of higher priority, then waits 30 ms. Each round times out after
        /// 3 seconds.
        /// </summary>
        internal async Task DrainAsync()
        {
            DispatcherQueue queue = ((DependencyObject)page.Handler!.PlatformView!).DispatcherQueue;
            for (int index = 0; index < 3; index++)
            {
                TaskCompletionSource drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
                // TryEnqueue returns false when the queue cannot take work, and this is reported
                // as an error rather than waited on.
                if (!queue.TryEnqueue(DispatcherQueuePriority.Low, () => drained.TrySetResult()))
                {
                    throw new InvalidOperationException("Tender panel dispatcher unavailable");
                }
                await drained.Task.WaitAsync(TimeSpan.FromSeconds(3));
                await Task.Delay(30);
            }
        }
    }

    /// <summary>
    /// dialog must be assigned before WasCancelledAsync is called.
    /// </summary>
    private sealed class PaymentEntryCancellation
    {
        public PaymentEntryDialog dialog = null!;

        internal async Task<bool> WasCancelledAsync()
        {
            // An answer with no value counts as cancelled; any value, including zero, does not.
            return !(await dialog.Answer).HasValue;
        }
    }

    /// <summary>
    /// The JALRERA dialog answers with a plain bool, so a false answer is read as declined or
    /// cancelled.
    /// </summary>
    private sealed class JalreraPaymentCancellation
    {
        /// <summary>
        /// Must be assigned before WasDeclinedAsync is called.
        /// </summary>
        public JalreraPaymentDialog dialog = null!;

        internal async Task<bool> WasDeclinedAsync()
        {
            return !await dialog.Answer;
        }
    }

    /// <summary>
    /// Holds the owner window and the output folder. WriteStageAsync overwrites
    /// tender-reuse-current.txt, so the file names only the latest stage.
    /// </summary>
    private sealed class TenderReuseStage
    {
        public Window owner = null!;
        public string folder = null!;

        internal Task WriteStageAsync(string stage)
        {
            return File.WriteAllTextAsync(Path.Combine(folder, "tender-reuse-current.txt"), stage);
        }
    }

    private sealed partial class TenderReuseVerification
    {
        /// <summary>
        /// Null until the first activation event arrives; later events overwrite it.
        /// </summary>
        public string? latestWindowActivation;
        public List<string> checks = null!;
        public Pos01Page page = null!;
        public List<object> cases = null!;
        public List<object> financial = null!;
        public TenderReuseStage stage = null!;

        internal void OnWindowActivated(object sender, WindowActivatedEventArgs args)
        {
            latestWindowActivation = args.WindowActivationState.ToString();
        }

        /// <summary>
        /// Throws on the first failed condition with a "Tender reuse: " prefix. Passing
        /// descriptions are appended in order, so checks lists only successes.
        /// </summary>
        internal void Check(bool condition, string description)
        {
            if (!condition)
            {
                throw new InvalidOperationException("Tender reuse: " + description);
            }
            checks.Add(description);
        }

        /// <summary>
        /// Puts this page back as the owner window's Page.
        /// </summary>
        internal void RestoreOwnerPage()
        {
            stage.owner.Page = page;
        }

        /// <summary>
        /// Returns a deferred step, so the tender does not start until the delegate is invoked.
        /// </summary>
        internal Func<Task> CommercialTenderStep(TenderKind kind)
        {
            return () => page.CommercialTender(kind, null, false, null, false, true);
        }

        /// <summary>
        /// Unlike CommercialTenderStep, this starts the eWIC tender at once and returns its task.
        /// </summary>
        internal Task EwicTenderStep()
        {
            return page.EwicTender();
        }

        internal void ReattachOwnerPage()
        {
            stage.owner.Page = page;
        }

        internal void VerifyDualPricing(SaleSnapshot fullSale, CommercialRegister register, decimal fee, string tag)
        {
            // Copies the first line with all three prices set to 40 and recalculates it against
            // the header.
            DetailLine line = Pos01Calculator.CalculateLine(fullSale.Lines[0] with { Price = 40m, Vprice = 40m, Price1 = 40m }, fullSale.Header);
            // A fresh SaleId makes this one-line sale separate from fullSale.
            SaleSnapshot sale = new(fullSale.Header with { SaleId = Guid.NewGuid() }, [line]);
            DualPriceQuote quote = DualPricing.Quote(sale, fee);
            // Only whether fee is positive matters here. With a 3.5 fee, 40 becomes 41.40; taxes
            // in the cash ratios round to 2.48 and 1.66, and 41.40 + 2.48 + 1.66 = 45.54.
            decimal creditTotal = fee > 0 ? 45.54m : 44m;
            // Cash must keep subtotal 40, taxes 2.40 and 1.60, and total 44.
            Check(quote.Cash.Subtotal == 40m && quote.Cash.Total == 44m && quote.CashLines[0].Taxvalue1 == 2.40m && quote.CashLines[0].Taxvalue2 == 1.60m, "Cash retains PRICE1 and both configured taxes " + tag);
            decimal creditTax1 = Pos01Calculator.Numeric(quote.CreditLines[0].Taxvalue1, 2);
            decimal creditTax2 = Pos01Calculator.Numeric(quote.CreditLines[0].Taxvalue2, 2);
            // Checks that the copied line in sale still has Price1 40 after quoting.
            Check(
                quote.Credit.Total == creditTotal
                && creditTax1 == (fee > 0 ? 2.48m : 2.40m)
                && creditTax2 == (fee > 0 ? 1.66m : 1.60m)
                && sale.Lines[0].Price1 == 40m,
                "Credit fee changes only its projection and keeps Tax1 and Tax2 " + tag);
            // Every TenderKind value is checked, and only Credit may return the fee total.
            foreach (TenderKind kind in Enum.GetValues<TenderKind>())
            {
                Check(DualPricing.TotalForTender(sale, kind) == (kind == TenderKind.Credit ? creditTotal : 44m), "Only Credit uses the fee projection " + tag + "/" + kind);
            }
            // Accepts a credit payment of the credit total and freezes a settlement from a journal
            // holding only that sale.
            SaleSnapshot credit = ExternalCardPayments.Accept(sale, Guid.NewGuid(), TenderKind.Credit, creditTotal, 0, DateTimeOffset.UtcNow, null, null);
            CreditCloseoutSettlement? settlement = CreditCloseoutSettlement.Freeze(new CommercialRegisterReport(register, new RegisterJournal([credit], Array.Empty<SaleAuditEvent>(), null), null));
            // With a fee, 45.54 collected less 1.59 in processing fees gives a 43.95 deposit. 1.59
            // matches 3.5 percent of 45.54, rounded. Without a fee, Freeze must return null.
            Check(
                fee > 0
                    ? settlement is not null && settlement.Collected == 45.54m && settlement.ProcessingFees == 1.59m && settlement.NetDeposit == 43.95m
                    : settlement is null,
                "Credit processor estimate and bank deposit obey saved VALUEFEEC " + tag);
            SaleSnapshot debit = ExternalCardPayments.Accept(sale, Guid.NewGuid(), TenderKind.Debit, 44m, 0, DateTimeOffset.UtcNow, null, null);
            // A journal holding only a debit sale must produce no settlement.
            Check(CreditCloseoutSettlement.Freeze(new CommercialRegisterReport(register, new RegisterJournal([debit], Array.Empty<SaleAuditEvent>(), null), null)) is null, "Debit is excluded from processor fees and bank deposit summary " + tag);
            financial.Add(new
            {
                Fee = fee,
                CashTotal = 44m,
                CashTax1 = 2.40m,
                CashTax2 = 1.60m,
                CreditTotal = creditTotal,
                CreditTax1 = creditTax1,
                CreditTax2 = creditTax2,
                Settled = settlement is not null,
                ProcessingFees = settlement?.ProcessingFees ?? 0m,
                NetDeposit = settlement?.NetDeposit ?? 0m
            });
        }

        /// <summary>
        /// Same low-priority yield as the probe's DrainAsync, but with two rounds instead of three.
        /// </summary>
        internal async Task DrainAsync()
        {
            DispatcherQueue dispatcher = ((DependencyObject)page.Handler!.PlatformView!).DispatcherQueue;
            for (int frame = 0; frame < 2; frame++)
            {
                TaskCompletionSource finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
                if (!dispatcher.TryEnqueue(DispatcherQueuePriority.Low, () => finished.TrySetResult()))
                {
                    throw new InvalidOperationException("Tender reuse dispatcher is unavailable.");
                }
                await finished.Task.WaitAsync(TimeSpan.FromSeconds(3));
                await Task.Delay(30);
            }
        }
    }
}
