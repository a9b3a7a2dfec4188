/*
 * Charges a sale on the POS page in practice or commercial mode and opens the register on demand
 * before item edits. ChargePractice sends commercial sales to CommercialTender and practice sales
 * not yet in cash tendering to PracticeTender. It accepts cash through the session only for sales
 * already tendering or settled in cash. CommercialTender gathers data for the tender kind, shows a
 * payment dialog, assigns an invoice and writes the tender through Write. Every path shares the
 * editing, loading and pendingWrites guards, and each one clears editing and refocuses code entry
 * when it finishes.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using OblaRo.Core;
using OblaRo.Connection;
using OblaRo.Storage;
using MauiMainThread = Microsoft.Maui.ApplicationModel.MainThread;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// A null amount prompts the user, and exact charges the full amount due in place of any passed
    /// amount.
    /// </summary>
    public async Task ChargePractice(decimal? amount = null, bool exact = false, bool cashPanel = false)
    {
        if (Commercial)
        {
            await CommercialTender(TenderKind.Cash, amount, exact, null, cashPanel);
            return;
        }
        var status = session?.Current.Header.Status;
        if (status is not ("CashTendering" or "CashSettled"))
        {
            await PracticeTender(TenderKind.Cash, amount, exact, cashPanel);
            return;
        }
        // Any other operation in progress, a loaded catalog or a missing session makes the call
        // return silently.
        if (catalog is not null || session is null || editing || loading || pendingWrites != 0) return;
        // Set before the first await, so a second tap while the prompt is open stops at the guard
        // above.
        editing = true;
        try
        {
            // A sale already in CashSettled skips accepting cash and goes straight to reporting
            // its result.
            if (session.Current.Header.Status != "CashSettled")
            {
                // The cash balance already recorded on the header is preferred, and the unpaid
                // line total is used when no balance is recorded.
                var totals = session.Current.Header.Status == "Open"
                    ? OblaRo.Core.Pos01Calculator.UnpaidTotals(lines).Total
                    : session.Current.Header.Cash?.Balance
                      ?? OblaRo.Core.Pos01Calculator.UnpaidTotals(lines).Total;
                // A zero or negative amount due means there is nothing to pay.
                if (totals <= 0)
                {
                    await DisplayAlertAsync("Practice cash", "Add sample items before practicing a cash payment.", "OK");
                    return;
                }
                if (exact)
                    amount = totals;
                if (amount is null)
                {
                    // Cancel yields null, so the pattern fails and the method returns, with
                    // editing still cleared in finally.
                    if ((await DisplayPromptAsync(
                        "Practice cash",
                        $"Amount due: ${N(totals)}. No real payment will be processed.",
                        "Accept",
                        "Cancel",
                        initialValue: N(totals),
                        keyboard: Microsoft.Maui.Keyboard.Numeric)) is not { } entered)
                        return;
                    // Accepts 0.01 to 99,999,999.99 with at most two decimals, so an entry of
                    // "12.345" or "0" is rejected.
                    if (!Parse(entered, 2, .01m, 99_999_999.99m, out var cashAmount))
                    {
                        await DisplayAlertAsync("Invalid cash amount", "Enter a positive amount with at most two decimal places.", "OK");
                        return;
                    }
                    amount = cashAmount;
                }
                // Each acceptance is recorded under a newly generated Guid.
                await session.AcceptCashAsync(Guid.NewGuid(), amount.Value);
                UpdateTotals();
            }
            // After a cash acceptance or on a CashSettled sale, the header is expected to carry
            // cash details.
            var cash = session.Current.Header.Cash!;
            // A positive balance is a partial payment, so a sale due 20 with 15 received shows 5
            // remaining and waits for more cash.
            if (cash.Balance > 0)
            {
                Status($"PRACTICE · Cash ${N(cash.Received)} · Remaining ${N(cash.Balance)} · Saved locally");
                return;
            }
            Status($"PRACTICE COMPLETE · Change ${N(cash.Change)} · No live payment");
            await ShowCompletedSale();
        }
        catch (SaleConflictException)
        {
            // The stored transaction is left as saved, and the user is told to reopen the app.
            await DisplayAlertAsync("Practice sale changed", "Reopen OblaRo before continuing. The saved transaction was not overwritten.", "OK");
        }
        catch (InvalidOperationException error)
        {
            await DisplayAlertAsync("Practice cash unavailable", UserFacingMessages.Text(error.Message), "OK");
        }
        catch
        {
            await DisplayAlertAsync(
                "Unable to save practice payment",
                "The payment was not confirmed. Reopen OblaRo to check the saved state before trying again.",
                "OK");
        }
        finally
        {
            // Runs on every exit, including the early returns after prompts and alerts.
            editing = false;
            FocusCode();
        }
    }

    private async Task<bool> CanEditItemsAsync()
    {
        // A sale settled in cash or by tender is resolved first, before items can be edited.
        if (session?.Current.Header.Status is "CashSettled" or "TenderSettled")
            await ResolveCheckout();
        // Opens the commercial register only when it is not open and no other operation is
        // running.
        if (Commercial
            && commercialRegister?.State != CommercialRegisterState.Open
            && !editing && !loading && pendingWrites == 0)
        {
            editing = true;
            try
            {
                // A false result or an exception blocks item edits and points the user to the
                // retry action.
                if (!await EnsureCommercialRegisterAsync(false, false, false))
                    return false;
            }
            catch
            {
                StatusError("Starting cash could not be confirmed. Use Starting Cash Amount to retry.");
                return false;
            }
            finally
            {
                editing = false;
                FocusCode();
            }
        }
        // In practice mode, when no catalog is loaded, the practice register is prepared once,
        // before the first edit.
        if (catalog is null && !practiceRegisterReady && !editing && !loading && pendingWrites == 0)
        {
            editing = true;
            try
            {
                if (!await EnsurePracticeRegister(false))
                    return false;
            }
            catch
            {
                StatusError("Starting cash could not be confirmed. Use Starting Cash Amount to retry.");
                return false;
            }
            finally
            {
                editing = false;
                FocusCode();
            }
        }
        // The final decision comes from the synchronous CanEditItems check.
        return CanEditItems();
    }

    private async Task CommercialTender(TenderKind kind, decimal? amount = null, bool exact = false,
        int? referenceNumber = null, bool cashPanel = false)
    {
        // Returns with no message when the page is not in commercial mode, is busy, or has no
        // store or session.
        if (!Commercial || store is null || session is null || loading || pendingWrites != 0) return;
        if (posInstallation?.PaymentVisibility.Hidden(kind) ?? false) { Status("This payment method is hidden in Setup.", false); return; }
        if (!HasNewPaymentBalance(kind)) return;
        // Marked as an external card only when a reference number is given and NoInterface accepts
        // it.
        bool externalCard = referenceNumber is int paymentInterface && ExternalCardPayments.NoInterface(paymentInterface);
        try
        {
            string? customName = null;
            if (kind == TenderKind.Custom)
            {
                // The 15-second timeout cancels the read, and the resulting exception is reported
                // by the catch below.
                using var configured = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                customName = await commercialGateway!.ReadConfiguredTenderAsync(configured.Token);
                // An active tender of the same kind with a different description means the
                // configured name changed since it was saved.
                if (session.Current.Header.Tenders?.Active.Any(x => x.Kind == kind && x.Description != customName) == true)
                    throw new SaleConflictException("The configured tender changed. Review the saved payment before continuing.");
            }
            else if (kind == TenderKind.Account)
            {
                // Account charges need transaction type 1 and a customer id above zero.
                if (session.Current.Header.TransactionType != 1 || session.Current.Header.Customer?.Id is not > 0)
                    throw new InvalidOperationException("Choose a customer for this sale before charging an account.");
                using var account = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await commercialGateway!.ReadCustomerAccountAsync(session.Current.Header.Customer.Id, account.Token);
            }
            else if (kind == TenderKind.StoreCredit && session.Current.Header.StoreCredit is null)
            {
                StoreCreditVoucher voucher;
                using var credit = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                // Transaction type 2 reserves a new voucher locally from a gateway seed, and other
                // types scan an existing code.
                if (session.Current.Header.TransactionType == 2)
                {
                    var creditSeed = await commercialGateway!.ReadStoreCreditSeedAsync(stationNumber, credit.Token);
                    // The number store is created lazily, once, off the UI thread.
                    commercialNumbers ??= await Task.Run(() => new CommercialNumberStore(System.IO.Path.Combine(AppContext.BaseDirectory, "Data", "commercial-numbers.sqlite")));
                    voucher = await Task.Run(() => commercialNumbers.ReserveStoreCredit(session.Current.Header, creditSeed));
                }
                else
                {
                    var prompt = new PosInputDialog("Store Credit", "Scan or enter the store credit code.", "Apply", "Cancel", "", 20, Keyboard.Default, "");
                    editing = true;
                    await ShowDialogAsync(prompt);
                    var code = await prompt.Answer;
                    // A blank or cancelled code ends the call without applying any credit.
                    if (string.IsNullOrWhiteSpace(code)) return;
                    voucher = await commercialGateway!.ReadStoreCreditAsync(StoreCredits.Code(code), credit.Token);
                }
                // The voucher is written to the cart before the amount due is computed, so the due
                // reflects it.
                await Write(cart => cart.SelectStoreCreditAsync(voucher), false);
            }
            decimal due = DualPricing.Due(session.Current, kind);
            // With exact, the absolute due is used, so a due of -12.50 gives 12.50; otherwise the
            // passed amount or the due is used.
            decimal value = exact ? Math.Abs(due) : amount ?? due;
            var title = customName ?? TenderCheckout.Caption(kind);
            // Typed input in buffer seeds the dialog only when neither an amount nor exact was
            // given.
            var entry = new PaymentEntryDialog(kind, value, amount is null && !exact ? buffer : null, caption: title,
                sale: session.Current, externalCard: externalCard, cashPanel: cashPanel);
            // The panel is shown inline, and editing is set only for the modal dialog.
            if (cashPanel) await ShowTenderPanelAsync(entry);
            else
            {
                editing = true;
                await ShowDialogAsync(entry);
            }
            var request = await entry.Answer;
            if (request is null) return;
            // The invoice is assigned only after the user confirms, and before the tender is
            // written.
            await AssignCommercialInvoice();
            await Write(cart => cart.AcceptTenderAsync(Guid.NewGuid(), kind, request.Value, externalCard, customName), false);
        }
        catch (Exception exception)
        {
            // Every failure, including timeouts and conflicts, is shown as one message.
            await Message("Unable to apply payment", UserFacingMessages.Text(exception.Message));
        }
        finally { editing = false; FocusCode(); }
    }
}
