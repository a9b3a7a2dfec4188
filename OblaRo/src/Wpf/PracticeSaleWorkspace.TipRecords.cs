/*
 * Declares nested record types for the workspace, one bundling a tip settlement's outcome.
 */
using OblaRo.Connection;
using OblaRo.Core;
namespace OblaRo.Wpf;

internal sealed partial class PracticeSaleWorkspace
{
    internal sealed partial record SavedReceiptPrinter;

    /// <summary>
    /// Immutable value with record equality, pairing the saved tip authorization with its payment
    /// response and receipt text.
    /// </summary>
    internal sealed record TipSettlementResult(
        SavedTipAuthorization Authorization,
        JalreraPaymentResponse Response,
        string Receipt);
}
