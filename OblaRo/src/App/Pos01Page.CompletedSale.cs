/*
 * Shows a settled sale as a completed basket, then resets the register for the next sale. In
 * commercial mode it re-reads the saved finalization off the UI thread and stops with a conflict
 * unless revision, station and cashier match the current sale. The display is then built from that
 * saved snapshot. Kiosk mode records the paid order and starts the next saved sale directly. Other
 * modes show a completion dialog in the tender panel and wait for its answer. Register fields are
 * cleared only once that answer is true.
 */
using OblaRo.Core;
using OblaRo.Storage;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    private async Task ShowCompletedSale()
    {
        // The re-entry guard makes a second call return at once while the first is still awaiting.
        // Only the two settled statuses continue.
        if (showingCompletedSale || session == null ||
            session.Current.Header.Status is not ("TenderSettled" or "CashSettled")) return;
        showingCompletedSale = true;
        try
        {
        var sale = session.Current; var saleId = sale.Header.SaleId; var sealedSale = sale;
        if (Commercial)
        {
            // A missing store or a missing finalization is treated the same as a mismatch and
            // throws.
            var verified = store == null ? null
                : await Task.Run(() => store.ReadFinalization(saleId));
            if (verified == null || verified.Snapshot.Header.Revision != sale.Header.Revision ||
                verified.Snapshot.Header.Station != sale.Header.Station ||
                verified.Snapshot.Header.Cashier != sale.Header.Cashier)
                throw new SaleConflictException(
                    "The local paid sale could not be verified. Its saved payment must be preserved.");
            sealedSale = verified.Snapshot;
        }
        // The posting and the cached receipt supply the invoice only when they belong to this sale
        // id; otherwise the invoice falls back to empty.
        var posting = commercialPosting?.SaleId == saleId ? commercialPosting : null;
        var invoice = posting?.Receipt.Invoice
            ?? (commercialReceiptSale == saleId ? commercialReceipt?.Invoice : null) ?? ""; var press = false;
        if (Commercial) QueuePaidSaleWork(saleId, invoice, store);
        // A failure while closing the checkout progress is reported but does not block the
        // handoff.
        try { await EndCheckoutProgress(); }
        catch (Exception cleanup)
        { PaidSaleDiagnostics.Report("Kiosk.PaidCheckoutProgress", saleId, invoice, "Review", cleanup); }
        if (checkoutNotice != null) checkoutNotice.IsVisible = false;
        // The paid basket is a detached presentation value read only from the
        // sealed, durable snapshot. No current line, receipt or register value is
        // resolved or cleared before this handoff is observable.
        var frozen = CompletedSale.Read(sealedSale);
        var savedSale = editing; editing = true; showingCompletedSale = true;
        try
        {
            if (Kiosk)
            {
                // The daily kiosk number is shown when present; otherwise the invoice is shown.
                kioskPaidOrder = (saleId,
                    sealedSale.Header.KioskDailyNumber?.Display ?? invoice,
                    KioskPresentation.Money(frozen.Totals.Total));
                await StartNextSavedSale(saleId, invoice); press = true;
            }
            else
            {
                var presentation = new SaleCompleteDialog(frozen, invoice,
                    !Commercial, () => StartNextSavedSale(saleId, invoice), Commercial ?
                        PrintClick : null!,
                    Commercial ? () => PrintSavedReceipt(saleId) : null!,
                    Commercial ? () => CreateCashDrawerMonitor() : null,
                    embeddedPanel: true, saleId: saleId);
                try
                {
                    await ShowTenderPanelAsync(presentation);
                    // A false answer skips every reset below, while the finally still restores the
                    // flags and focus.
                    press = await presentation.Answer;
                }
                catch (Exception displayFailure)
                {
                    PaidSaleDiagnostics.Report("Kiosk.CompletedSalePresentation", saleId, invoice,
                        "Review", displayFailure);
                    // If the dialog cannot be shown, the next sale starts anyway, so the paid sale
                    // is never left open on screen.
                    await StartNextSavedSale(saleId, invoice); press = true;
                }
            }
            if (!press) return;
            selectedLine = null; verifiedAge = 0; refundNext = false; pendingQuantity = 0;
            buffer = ""; menuNotes.Clear(); commercialReceipt = null; commercialReceiptSale = null;
            commercialPosting = null; commercialPostingError = null; commercialSaleQueued = false;
            commercialDetailsDeferred = false;
            if (Restaurant)
            {
                restaurantGuest = 0;
                restaurantView = "tables";
                restaurantNotice = "Payment saved. Choose the next table.";
                RefreshRestaurantAfterPaidSale(saleId, invoice);
            }
            // If the incremental refresh fails, a full render is tried, and a failure there is
            // only reported.
            try { RebuildRows(); UpdateTotals(); UpdateInput(); Status("Ready · Previous sale saved"); }
            catch (Exception next)
            {
                PaidSaleDiagnostics.Report("Kiosk.NextSalePresentation", saleId, invoice,
                    "Review", next);
                try { Render(); }
                catch (Exception opaque)
                { PaidSaleDiagnostics.Report("Kiosk.NextSaleRender", saleId, invoice,
                    "Review", opaque); }
            }
        }
        finally { showingCompletedSale = false; editing = savedSale; try { FocusCode(); } catch (Exception focusFailure) { PaidSaleDiagnostics.Report("Kiosk.NextSaleInputFocus", saleId, invoice, "Review", focusFailure); } }
        }
        catch { showingCompletedSale = false; throw; }
    }
}
