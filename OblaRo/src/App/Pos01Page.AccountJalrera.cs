/*
 * Runs one card payment on an account draft and saves every state change through
 * store.SaveAccountDraft. Interfaces 0 and 1 record a cashier-confirmed card line. Interface 3
 * drives a Jalrera terminal and saves a Pending operation first, so a later call can recover the
 * latest Pending or Uncertain operation instead of starting a new payment. The terminal's
 * response, or a synthetic Uncertain one on failure, updates that operation in place. Only a
 * validated approval adds a card line.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
namespace OblaRo.App;
public sealed partial class Pos01Page : ModalHostPage
{
    async Task<AccountPaymentDraft> RunAccountJalreraAsync(
        AccountPaymentDraft draft,
        AccountPaymentPage page,
        TenderKind kind,
        decimal amount)
    {
        // An unresolved operation skips every settings check below and goes straight to
        // RecoverAsync.
        var existing = draft.Operations
            .LastOrDefault(x => x.State is JalreraPaymentState.Pending or JalreraPaymentState.Uncertain);

        var settings = await Task.Run(store.ReadAccountSettings);

        if (existing is null && settings is null)
        {
            throw new InvalidOperationException(
                "SClient has not cached the station payment settings yet. Search the customer again.");
        }

        // Declining returns the draft unchanged, and confirming saves a card line with no terminal
        // operation.
        if (existing is null && settings.Interface is 0 or 1)
        {
            var confirmed = await page.ConfirmExternalAsync(kind, amount);

            if (!confirmed)
            {
                return draft;
            }

            var cards = (draft.Request.Cards ?? []).Append(
                new AccountCardPayment(Guid.NewGuid(), kind, amount, settings.Interface, null))
                .ToArray();

            return await Task.Run(() => store!.SaveAccountDraft(draft, draft with
            {
                Request = draft.Request with { Cards = cards }
            }));
        }

        if (existing is null && settings.Interface != 3)
        {
            throw new InvalidOperationException(
                "This payment interface is not supported by the installed Windows terminal driver. Select a supported configured interface before collecting the payment.");
        }

        var recovering = existing is not null;

        if (!recovering)
        {
            var terminal = settings!.Terminal
                ?? throw new InvalidOperationException(
                    "The cached PINPAD configuration is missing.");
            // The 15-second limit bounds only terminal resolution, and the payment itself runs
            // with CancellationToken.None.
            using var timeout = new CancellationTokenSource(
                TimeSpan.FromSeconds(15));
            var resolved = await JalreraTerminalLocator.ResolveAsync(
                terminal,
                new Progress<string>(page.Report),
                timeout.Token);
            var paymentId = Guid.NewGuid();
            existing = new JalreraPaymentOperation(
                paymentId,
                "A" + TerminalEcrReference.Jalrera(paymentId, 1),
                kind,
                amount,
                false,
                draft.Request.LocalReceipt,
                cashier.Id,
                resolved,
                DateTimeOffset.UtcNow,
                JalreraPaymentState.Pending,
                null);
            var next = draft with
            {
                Operations = draft.Operations.Append(existing).ToArray()
            };

            // Saving Pending before PayAsync lets the lookup at the top find a run that was
            // interrupted mid-payment.
            draft = await Task.Run(() => store!.SaveAccountDraft(draft, next));
        }

        using var jalreraClient = new JalreraTerminalClient(existing!.Terminal, null);
        JalreraPaymentResponse response;
        page.AttachTerminal(jalreraClient);

        try
        {
            response = recovering
                ? await jalreraClient.RecoverAsync(existing)
                : await jalreraClient.PayAsync(existing, CancellationToken.None);
        }
        catch (Exception)
        {
            // Any failure, including one from RecoverAsync, becomes Uncertain with zero amounts,
            // so no card line is added and the next call recovers this operation.
            response = new JalreraPaymentResponse(
                JalreraPaymentState.Uncertain,
                "",
                "The payment was not confirmed. Use Check payment before trying again.",
                0m,
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                0m,
                0m,
                "");
        }

        var updated = existing with
        {
            State = response.State,
            Response = response
        };

        var cardLines = draft.Request.Cards ?? [];

        if (response.State == JalreraPaymentState.Approved)
        {
            try
            {
                // An approval that fails validation is downgraded to Uncertain, which keeps it
                // recoverable and keeps its amount out of the card lines.
                JalreraPayments.ValidateApproval(existing, response);
            }
            catch (Exception)
            {
                updated = updated with { State = JalreraPaymentState.Uncertain };
            }
        }

        if (updated.State == JalreraPaymentState.Approved)
        {
            // Uses the terminal's approved amount rather than the requested one, and the
            // operation's Id.
            cardLines = cardLines.Append(new AccountCardPayment(
                updated.Id,
                kind,
                response.ApprovedAmount,
                3,
                updated))
                .ToArray();
        }

        // An empty card list is stored as null, and the operation is replaced by Id, so the record
        // saved earlier is updated rather than duplicated.
        var saved = draft with
        {
            Request = draft.Request with
            {
                Cards = cardLines.Count == 0 ? null : cardLines
            },
            Operations = draft.Operations
                .Select(x => x.Id == updated.Id ? updated : x)
                .ToArray()
        };

        draft = await Task.Run(() => store!.SaveAccountDraft(draft, saved));
        page.AttachTerminal(null);
        page.Report(response.Message);

        // The prompt follows the terminal's own Approved state, so it also runs after a validation
        // downgrade, and only when a card is reported inserted.
        if (response.State == JalreraPaymentState.Approved
            && await jalreraClient.CardInsertedAsync() == true)
        {
            page.Report("Please remove your card");

            await jalreraClient.ShowRemoveCardAsync();
        }

        return draft;
    }
}
