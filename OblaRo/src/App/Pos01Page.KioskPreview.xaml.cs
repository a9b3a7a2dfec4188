using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
namespace OblaRo.App;
public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Runs the kiosk on its isolated sample catalog: the native bridge, a catalog page, an item
    /// added with its modifiers, the PINPAD screen, no scale, the staff menu behind the staff key,
    /// and Log out back to the register. Stops at the first failed check.
    /// </summary>
    internal static async Task VerifyKioskPreview(Window owner, string folder)
    {
        if (!Environment.GetCommandLineArgs().Any(x => x.StartsWith("--kiosk-output=")))
            throw new InvalidOperationException("Kiosk verification requires the isolated preview flag.");
        var proof = new KioskProofChecks { checks = [], owner = owner, categoryPhoto = "" };
        proof.missingPhoto = proof.WithMissingPhoto;
        var run = new KioskProofRun { proof = proof, source = new KioskPreviewCatalog { CategoryPhoto = proof.categoryPhoto } };
        var previous = owner.Page;
        run.page = new Pos01Page(new OblaRo.Connection.CashierIdentity(1, "KIOSK TEST", 0), 1, "kiosk-preview", run.ReturnToRegister, run.source);
        try
        {
            await NativePreviewLifecycle.MountAsync(run.page, run.ShowKiosk, "Kiosk");
            await WaitForKiosk(() => Task.FromResult(run.page.kioskReady && run.page.session is not null && !run.page.kioskBusy), "native kiosk bridge");
            run.cart = run.page.session!;
            proof.Check(run.page.Kiosk && !run.page.scaleInputEnabled && run.page.weightTimer?.IsRunning != true, "Kiosk runs without scale input");
            var catalogPage = await run.ReadCatalogPage(0, CancellationToken.None);
            proof.Check(catalogPage.Items.Count > 0, "Kiosk catalog page lists the sample products");
            var product = await run.source.FindAsync(catalogPage.Items[0].Product.Barcode, run.source.Installation)
                ?? throw new InvalidOperationException("Sample product not found");
            var modifiers = await run.source.LoadModifiersAsync(product.Id);
            string[] selected = ["cheese"];
            OblaRo.Core.PosModifiers.Validate(modifiers, selected);
            var revision = run.cart.Current.Header.Revision;
            await run.page.AddCatalogProduct(product, null, modifiers, selected, 1);
            proof.Check(run.cart.Current.Header.Revision != revision && run.cart.Current.Lines.Count > 0, "Kiosk adds an item with its modifier choice");
            await WaitForKiosk(run.IsIdle, "idle after add");
            var original = run.cart.Current;
            await VerifyKioskPinpadAsync(original, proof.Check, original.Header.ValueFeeC, run.page, folder);
            await WaitForKiosk(run.IsIdle, "idle after PINPAD");
            await run.OpenStaffMenuAsync(true);
            ClickVisitButton(run.page.ActiveDialog!, "Log out");
            await WaitForKiosk(run.ReturnedToRegister, "log out");
            await File.WriteAllLinesAsync(Path.Combine(folder, "checks.txt"), proof.checks);
        }
        finally
        {
            // The register page set by Log out is left in place; otherwise the window's page is put back.
            if (!run.returned) owner.Page = previous;
        }
    }

    /// <summary>
    /// Verifies the kiosk PINPAD screen against cancel, approval and uncertain terminal responses, and confirms pending and manual cashier payments dispatch nothing and change no saved order.
    /// </summary>
    private static async Task VerifyKioskPinpadAsync(OblaRo.Core.SaleSnapshot original, Action<bool, string> check, decimal fee, Pos01Page page, string folder)
    {
        var review = new Pos01Page.PaymentFixtureScope();
        var due = OblaRo.Core.DualPricing.Due(original, OblaRo.Core.TenderKind.Credit);
        var operation = new OblaRo.Core.JalreraPaymentOperation(Guid.NewGuid(), Guid.NewGuid().ToString("N"), OblaRo.Core.TenderKind.Credit, due, false, "01-00000001", 2,
            new OblaRo.Core.JalreraTerminalSettings("TCP", "127.0.0.1", 10009, "", 0, "ISOLATED-NO-DEVICE", 120000), DateTimeOffset.Now, OblaRo.Core.JalreraPaymentState.Pending, null);
        var pending = OblaRo.Core.JalreraPayments.Begin(original, operation);
        // Each outcome gets a fresh pinpad state object and its own dialog, so the send counters
        // and the response source never carry over from one pass to the next.
        foreach (var outcome in new[] { "cancel", "approved", "uncertain" })
        {
            var pinpad = new Pos01Page.PinpadCancelScope();
            // Only the approved pass marks the order as a kiosk order with a 3 tip. The cancel
            // pass still passes a tip of 3, so the expected amount is due + 3 there as well; the
            // uncertain pass expects due alone.
            var snapshot = outcome == "approved"
                ? original with { Header = original.Header with { OrderTip = 3m, KioskOrder = true, TransactionType = 1 } }
                : original;
            var tip = outcome is "cancel" or "approved" ? 3m : decimal.Zero;
            pinpad.control = new Pos01Page.KioskPreviewPinpadControl();
            // RunContinuationsAsynchronously keeps the dialog's continuations off the thread that
            // calls SetResult further down, so finishing the response cannot run dialog code
            // inline inside this method.
            pinpad.response = new TaskCompletionSource<OblaRo.Core.JalreraPaymentResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            pinpad.sends = 0;
            pinpad.sentAmount = decimal.Zero;
            var dialog = new JalreraPaymentDialog(OblaRo.Core.TenderKind.Credit, snapshot, pinpad.SendToPinpad, true, tip, true, null);
            pinpad.body = TenderPanelTree(dialog).OfType<CashPanelLayout>().Single();
            // This check runs before the panel is shown. A request or a visible keypad at this
            // point would mean construction alone had started a payment.
            check(pinpad.sends == 0 && !pinpad.body.Keys.IsVisible, $"Kiosk hides amount confirmation before mounting without starting a request {fee}/{outcome}");
            var shown = page.ShowTenderPanelAsync(dialog);
            await WaitUntil(pinpad.IsWaitingOnPinpad);
            // The short delay lets the artwork start its animation before it is inspected.
            await Task.Delay(150);
            var artwork = TenderPanelTree(dialog).OfType<KioskPinpadArtwork>().Single();
            check(artwork.DisplayAmount == due + tip && artwork.ContactlessActive && artwork.AnimationRunning, $"Kiosk PINPAD screen shows the exact amount and animates only while waiting for a card {fee}/{outcome}");
            check(pinpad.sentAmount == due + tip && !pinpad.body.Keys.IsVisible && !pinpad.body.Keys.IsEnabled && !pinpad.body.Amount.IsFocused && page.IsModalOpen && !page.scaleInputEnabled,
                $"Kiosk starts one exact full-balance request including tip without End or amount focus {fee}/{outcome}");
            // Pressing Enter while the request is in flight must leave the send count at 1. A
            // second send here would be a duplicate charge request.
            Press(pinpad.body.Enter);
            await Task.Delay(50);
            check(pinpad.sends == 1, $"Kiosk repeated submission during PINPAD processing cannot duplicate the request {fee}/{outcome}");
            if (outcome == "cancel")
            {
#if WINDOWS
                await AgeVerificationPreviewPage.CaptureElement((Microsoft.UI.Xaml.UIElement)page.Handler!.PlatformView!, folder, $"kiosk-pinpad-live-fee-{fee}.png");
#endif
                // Cancel is pressed twice on purpose. The dialog must still wait for the
                // terminal's own response and must not complete from either press.
                Press(pinpad.body.Cancel);
                Press(pinpad.body.Cancel);
                await WaitUntil(pinpad.HasSingleRequest);
                check(!dialog.Answer.IsCompleted && !pinpad.body.Cancel.IsEnabled && !artwork.AnimationRunning, $"Kiosk cancellation waits for the PINPAD response and stops contactless activity {fee}");
#if WINDOWS
                await AgeVerificationPreviewPage.CaptureElement((Microsoft.UI.Xaml.UIElement)page.Handler!.PlatformView!, folder, $"kiosk-direct-pinpad-fee-{fee}.png");
#endif
            }
            if (outcome == "uncertain")
            {
                // Status 3 puts the terminal control into the state the uncertain pass treats as
                // bank processing. From then on a Cancel press must send no request and must turn
                // off contactless.
                pinpad.control.Status = 3;
                await WaitUntil(pinpad.IsCancelDisabled);
                Press(pinpad.body.Cancel);
                await Task.Delay(100);
                check(pinpad.control.Requests == 0 && !dialog.Answer.IsCompleted && !artwork.AnimationRunning && !artwork.ContactlessActive,
                    $"Kiosk automatic payment cannot cancel or show active contactless after bank processing starts {fee}");
            }
            var state = outcome == "approved"
                ? OblaRo.Core.JalreraPaymentState.Approved
                : outcome == "cancel" ? OblaRo.Core.JalreraPaymentState.Cancelled : OblaRo.Core.JalreraPaymentState.Uncertain;
            // The same TIMEOUT detail is returned for every outcome. For nonapproval the panel
            // must show it as given, without offering a retry.
            pinpad.response.SetResult(new OblaRo.Core.JalreraPaymentResponse(state, "", "ISOLATED RESPONSE — NO PAYMENT", decimal.Zero, "", "", "", "", "", "", "", decimal.Zero, decimal.Zero, "")
            {
                Detail = OblaRo.Core.JalreraResponseDetail.Create("100001", "TIMEOUT", "", "", "Ok")
            });
            if (outcome == "approved")
            {
                await shown.WaitAsync(TimeSpan.FromSeconds(8));
                check(await dialog.Answer, $"Kiosk automatic approval closes successfully {fee}");
            }
            else
            {
                await WaitUntil(pinpad.IsBackToPayment);
                check(!pinpad.body.Keys.IsVisible && pinpad.sends == 1 && pinpad.body.Information.Text.Contains("TIMEOUT"), $"Kiosk preserves exact response without amount keypad or automatic retry {fee}/{outcome}");
                Press(pinpad.body.Cancel);
                await shown.WaitAsync(TimeSpan.FromSeconds(8));
                check(!await dialog.Answer, $"Kiosk nonapproval returns without reporting payment {fee}/{outcome}");
            }
            // This check holds for all three outcomes, so the animation must stop whichever way
            // the dialog closes.
            check(!artwork.AnimationRunning, $"Closing the kiosk PINPAD stops its animation timer {fee}/{outcome}");
        }
        review.reviews = 0;
        // The dialog is given the order that already holds the pending operation. It must offer no
        // review action, and even a press on the hidden Enter must leave that same operation
        // pending.
        review.saved = new JalreraPaymentDialog(OblaRo.Core.TenderKind.Credit, pending, review.ReviewNotFound, true, decimal.Zero, true, null);
        var savedShown = page.ShowTenderPanelAsync(review.saved);
        await WaitUntil(review.IsSavedLoaded);
        await Task.Delay(250);
        var savedBody = TenderPanelTree(review.saved).OfType<CashPanelLayout>().Single();
        check(review.reviews == 0 && !savedBody.Keys.IsVisible && !savedBody.Keys.IsEnabled, $"Pending kiosk payment has no automatic or manual review action {fee}");
        Press(savedBody.Enter);
        await Task.Delay(250);
        check(review.reviews == 0 && OblaRo.Core.JalreraPayments.Pending(pending)?.Id == operation.Id,
            $"Invoking a hidden review control cannot dispatch a terminal request or change the saved payment {fee}");
        Press(savedBody.Cancel);
        await savedShown.WaitAsync(TimeSpan.FromSeconds(8));
        review.manualSends = 0;
        // Passing false in the kiosk position gives the cashier layout. This pass checks that it
        // keeps its visible amount keypad and shows no kiosk artwork.
        review.manual = new JalreraPaymentDialog(OblaRo.Core.TenderKind.Credit, original, review.SendManual, true, decimal.Zero, false, null);
        var manualShown = page.ShowTenderPanelAsync(review.manual);
        await WaitUntil(review.IsManualLoaded);
        await Task.Delay(150);
        var manualBody = TenderPanelTree(review.manual).OfType<CashPanelLayout>().Single();
        check(review.manualSends == 0 && manualBody.Keys.IsVisible && !TenderPanelTree(review.manual).OfType<KioskPinpadArtwork>().Any(),
            $"Cashier PINPAD retains its existing manual confirmation and artwork {fee}");
        Press(manualBody.Cancel);
        await manualShown.WaitAsync(TimeSpan.FromSeconds(8));
        // The check uses reference equality. Any replacement of the session's current order during
        // the run counts as a change.
        check(ReferenceEquals(original, page.session.Current), $"Direct PINPAD UI fixture changes no saved order or payment {fee}");

        // Polls every 25 ms and gives up after 8 seconds.
        static async Task WaitUntil(Func<bool> ready)
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            while (!ready())
            {
                if (timer.Elapsed > TimeSpan.FromSeconds(8))
                    throw new TimeoutException("Kiosk PINPAD state was not reached: " + ready.Method.Name);
                await Task.Delay(25);
            }
        }
    }
}
