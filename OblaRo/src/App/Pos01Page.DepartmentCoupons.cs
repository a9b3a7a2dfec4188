/*
 * Edits the amount of a department-coupon line and saves a receipt whose coupon leaves nothing
 * due. EditDepartmentCoupon takes a price typed into the input buffer, or asks for one in a
 * numeric dialog, and writes it through Write. ConfirmDepartmentCouponBalance checks the register,
 * asks the operator to confirm, assigns the invoice, confirms the balance and then sends the
 * receipt.
 */
using OblaRo.Core;
using OblaRo.Connection;

namespace OblaRo.App;

public sealed partial class Pos01Page
{
    private async Task EditDepartmentCoupon(DetailLine item)
    {
        // Lines with a nonzero Borrador need Price authorization. A refusal returns before the
        // input buffer is cleared.
        if (item.Borrador != 0 && !await Authorize(PosOperation.Price)) return;
        decimal? amount = PosCodeInput.RequestedPrice(buffer);
        // The buffer and pending quantity are cleared right after being read, so typed digits are
        // not applied again to the next action.
        buffer = "";
        pendingQuantity = 0m;
        UpdateInput();
        SelectLine(item.Noline);
        foreach (CartSwipeRow open in swipeRows.Values) open.Close();
        if (amount == null)
        {
            // While the dialog is open, editing stays true so scanner codes and drawer commands
            // are rejected. The finally block clears it even if the dialog throws.
            editing = true;
            try
            {
                NumericEntryDialog entry = new(
                    item.Descrip + " · Department " + item.Depart,
                    Math.Abs(item.Price), PosNumericMode.Price, false,
                    Math.Max(.01m, Math.Abs(item.Cost)),
                    "Department coupon amount", false, 99999999.99m);
                await ShowDialogAsync(entry);
                amount = await entry.Answer;
            }
            finally
            {
                editing = false;
                FocusCode();
            }
        }
        if (amount != null)
        {
            decimal value = amount.Value;
            await Write(income => income.ChangePriceAsync(item.LineId, value));
        }
    }

    private async Task ConfirmDepartmentCouponBalance()
    {
        if (session == null || !await EnsureCommercialRegisterAsync(false)) return;
        if (!await DisplayAlertAsync("Confirm receipt", "The department coupon leaves no balance due. Save this receipt without receiving money?", "Save receipt", "Cancel")) return;
        // The invoice is assigned before the balance is confirmed. The completed-sale view appears
        // only when sending succeeds, but totals refresh either way.
        await AssignCommercialInvoice();
        await session.ConfirmDepartmentCouponBalanceAsync(Guid.NewGuid());
        if (await SendCommercialReceipt()) await ShowCompletedSale();
        UpdateTotals();
    }
}
