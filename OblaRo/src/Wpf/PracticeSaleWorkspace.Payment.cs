/*
 * Takes one tender against the current sale while holding a gate, so payments run one at a time.
 * It checks that the sale identity and revision match what the caller reviewed, then validates any
 * customer-screen checkout. It checks the prerequisites of the chosen tender kind through the
 * commercial gateway, then records the tender through the session. If that save throws, the saved
 * active sale is read back from the store, and a tender matching this operation and its values is
 * treated as paid. Any remaining failure goes through ReadBackCompletedSaleAsync before it is
 * rethrown. A CompletedSale is returned only when Settled is true, and null when the payment is
 * saved but the sale is not settled.
 */
using OblaRo.Core;
using OblaRo.Storage;

namespace OblaRo.Wpf;

internal sealed partial class PracticeSaleWorkspace
{
    public async Task<CompletedSale?> PayAsync(
        Guid operation,
        TenderKind kind,
        decimal amount,
        CancellationToken cancellation,
        Action<string>? progress = null,
        Guid? expectedSaleId = null,
        Func<bool>? setCancel = null,
        long? expectedRevision = null,
        CustomerScreenCheckoutRequest? customerRequest = null,
        CustomerScreenCheckoutResult? customerResult = null)
    {
        // WaitAsync is given no token, so the cancellation argument cannot end the wait for the
        // gate.
        await _gate.WaitAsync();
        if (progress is not null)
        {
            // The progress callback is tied to the sale the caller expects, or to the session's
            // current sale when no sale id is given.
            progress = SafePaymentProgress(progress, expectedSaleId ?? (_session?.Current.Header.SaleId ?? Guid.Empty));
        }
        try
        {
            await RequireRegister();
            // The sale id and the revision must be given together or both left out; a sale id
            // without a revision throws here.
            if (expectedSaleId.HasValue != expectedRevision.HasValue)
            {
                throw new ArgumentException("A payment requires both its sale identity and revision.");
            }
            if (expectedSaleId is { } expected)
            {
                if (Current.Header.SaleId != expected)
                {
                    throw new SaleConflictException("The sale changed. Review the payment before continuing.");
                }
                // SingleOrDefault throws if more than one tender already carries this operation
                // id.
                TenderEntry? replayed = Current.Header.Tenders?.Entries.SingleOrDefault(
                    tender => tender.OperationId == operation);
                // A changed revision is accepted only when this operation's tender is already
                // recorded, so that the revision change can be this payment's own earlier save.
                // Example: the caller expects revision 4 and the sale is at 5. Without a tender
                // for this operation the call fails, and with one it goes on.
                if (Current.Header.Revision != expectedRevision!.Value && replayed is null)
                {
                    throw new SaleConflictException("The balance changed. Review the amount before continuing.");
                }
            }
            // The tip returned here is saved with the tender and must match again when a failed
            // save is read back.
            decimal checkoutTip = ValidateCustomerCheckout(
                customerRequest,
                customerResult,
                kind,
                amount);
            if (_original.Installation.PaymentVisibility.Hidden(kind))
            {
                throw new InvalidOperationException("This payment method is hidden in Setup.");
            }
            // tenderConfiguration is set only for Custom tenders, and noInterface only for eWIC.
            string? tenderConfiguration = null;
            bool noInterface = false;
            if (kind == TenderKind.Account)
            {
                if (Current.Header.TransactionType != TransactionType.Sale
                    || Current.Header.Customer?.Id is not > 0)
                {
                    throw new InvalidOperationException(
                        "Choose a customer for this sale before charging an account.");
                }
                if (_commercial is null)
                {
                    throw new InvalidOperationException(
                        "Connect this station before charging customer accounts.");
                }
                // The account read's result is not used here; the charge stops if the read throws
                // or runs past 15 seconds.
                using var account = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await _commercial.Gateway.ReadCustomerAccountAsync(
                    Current.Header.Customer.Id, account.Token);
            }
            else if (kind == TenderKind.Custom)
            {
                if (_commercial is null)
                {
                    throw new InvalidOperationException(
                        "Connect this station before accepting the configured tender.");
                }
                using var configured = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                tenderConfiguration = await _commercial.Gateway.ReadConfiguredTenderAsync(
                    configured.Token);
            }
            else if (kind == TenderKind.Ewic)
            {
                if (_commercial is null)
                {
                    throw new InvalidOperationException(
                        "Connect this station before accepting WIC payments.");
                }
                using var checkInterface = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                int payPort = await _commercial.Gateway.ReadPaymentInterfaceAsync(
                    checkInterface.Token);
                // eWIC is taken here only when no payment interface is configured; otherwise the
                // integrated eWIC workflow must be used.
                if (!ExternalCardPayments.NoInterface(payPort))
                {
                    throw new InvalidOperationException(
                        "PINPAD Payment uses the integrated eWIC workflow. Reopen eWIC from the Main screen.");
                }
                noInterface = true;
            }
            else if (kind is not TenderKind.Cash and not TenderKind.Custom)
            {
                throw new InvalidOperationException(
                    "This payment terminal is not connected. No payment was saved or charged.");
            }

            // This snapshot keeps the sale id for the read-back, because the session may change
            // during the save.
            SaleSnapshot before = Current;
            SaveCustomerSignature(operation, kind, customerRequest, customerResult);
            if (_commercial is not null)
            {
                progress?.Invoke("Preparing receipt…");
                // CancellationToken.None means the caller's token does not stop receipt
                // assignment.
                await _commercial.AssignReceiptAsync(CancellationToken.None);
            }
            progress?.Invoke("Saving payment…");
            try
            {
                await _session.AcceptTenderAsync(
                    operation, kind, amount, noInterface, tenderConfiguration,
                    checkoutTip, customerRequest?.RequestId, customerRequest?.ExpectedRevision);
            }
            catch (Exception exception)
            {
                RecordSaleFailure(
                    "payment.local-confirmation", exception,
                    "Read back the original payment identity before retry.");
                // The flag stays set until the read-back confirms the saved state.
                _recoveryRequired = true;
                try
                {
                    // The save may have committed before the response was
                    // lost; reconcile before anything else is attempted.
                    SaleSnapshot? active = await Task.Run(() => _store!.ReadSavedActiveSale(before.Header.SaleId));
                    if (active is null)
                    {
                        throw new SaleConflictException(
                            "The original active payment could not be read.");
                    }
                    if (active.Header.SaleId != before.Header.SaleId)
                    {
                        throw new SaleConflictException(
                            "The saved sale identity changed. Reopen the workspace.");
                    }
                    // The session is rebuilt from the stored sale, so later steps work from what
                    // was actually saved.
                    ReplaceRecoveredSession(active);
                    if (!Settled)
                    {
                        await PreparePracticeRestaurantGratuityAsync(_session);
                    }
                    _recoveryRequired = false;
                    PublishPaymentResult();
                    TenderEntry? recoveredTender = active.Header.Tenders?.Entries.SingleOrDefault(
                        tender => tender.OperationId == operation);
                    // Every recorded value must match and the tender must not be voided. A tender
                    // with the same operation id but a different amount, for example 20 instead of
                    // 25, falls through, and the original save error is rethrown.
                    if (recoveredTender is not null
                        && recoveredTender.Kind == kind
                        && recoveredTender.Amount == amount
                        && recoveredTender.CustomerTip == checkoutTip
                        && recoveredTender.CustomerCheckoutRequestId == customerRequest?.RequestId
                        && recoveredTender.CustomerCheckoutExpectedRevision == customerRequest?.ExpectedRevision
                        && recoveredTender.VoidedAt is null)
                    {
                        SaveCustomerSignatureBestEffort(operation, kind, customerRequest, customerResult);
                        QueuePaidSaleCompletion();
                        return Settled ? CompletedSale.Read(active) : null;
                    }
                    // The read back does not show this payment; the original
                    // failure is reported.
                }
                catch (Exception readBackException)
                {
                    // Any failure inside the read-back, including the conflicts thrown above,
                    // becomes an IOException and leaves recovery required.
                    _recoveryRequired = true;
                    RecordSaleFailure(
                        "payment.local-readback", readBackException,
                        "Original payment identity retained; local confirmation unavailable.");
                    throw new IOException(
                        "The payment result could not be read. Reopen the workspace before trying again.",
                        readBackException);
                }
                // This rethrows the original save exception, not the read-back's exception.
                throw;
            }
            // This is the normal path, and it queues completion the same way as a confirmed
            // recovery.
            SaveCustomerSignatureBestEffort(operation, kind, customerRequest, customerResult);
            QueuePaidSaleCompletion();
            progress?.Invoke(Settled ? "Payment completed." : "Payment saved.");
            PublishPaymentResult();
            return Settled ? CompletedSale.Read(Current) : null;
        }
        catch (Exception exception)
        {
            // Any exception, including validation errors, is checked against a completed sale
            // first; if one is found, it is returned instead of the error.
            CompletedSale? recovered = await ReadBackCompletedSaleAsync(
                expectedSaleId ?? _session?.Current.Header.SaleId ?? Guid.Empty, exception);
            if (recovered is not null)
            {
                return recovered;
            }
            throw;
        }
        finally
        {
            // The gate is released on every exit from the try block.
            _gate.Release();
        }
    }
}
