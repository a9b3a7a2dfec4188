/*
 * Pins a saved terminal payment by sale id, operation id, ECR reference and provider, then checks
 * these again against a fresh sale snapshot before any terminal request. It also formats terminal
 * responses for display and for a JSON evidence record. For and Find build a review from an
 * operation saved on the sale, and Require later confirms that the sale still holds that same
 * operation, or throws SaleConflictException. The presentation methods pass text through Safe, and
 * Evidence caps each text field through Bounded.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed record TerminalPaymentReview(Guid SaleId, Guid OperationId, string EcrReference, TerminalPaymentProvider Provider)
{
    /// <summary>
    /// The provider is CodePay when the terminal settings carry CodePay settings, and Jalrera
    /// otherwise. Require applies the same rule, so a changed terminal setup counts as a conflict.
    /// </summary>
    public static TerminalPaymentReview For(Guid saleId, JalreraPaymentOperation operation) => new(
        saleId,
        operation.Id,
        operation.EcrReference,
        operation.Terminal.CodePay is null ? TerminalPaymentProvider.Jalrera : TerminalPaymentProvider.CodePay);

    public static TerminalPaymentReview? Find(SaleSnapshot sale, Guid operationId)
    {
        // Returns null when the sale has no payment list or no payment with this id.
        // SingleOrDefault throws if two saved payments share the id.
        var payment = sale.Header.JalreraPayments?.SingleOrDefault(x => x.Id == operationId);
        return payment is null ? null : For(sale.Header.SaleId, payment);
    }

    public JalreraPaymentOperation Require(SaleSnapshot sale)
    {
        // Empty ids or a blank reference get the same error as a review that belongs to another
        // sale.
        if (SaleId == Guid.Empty || OperationId == Guid.Empty ||
            string.IsNullOrWhiteSpace(EcrReference) || sale.Header.SaleId != SaleId)
        {
            throw new SaleConflictException(
                "The original payment sale changed. Reopen the saved payment before reviewing it.");
        }

        var operation = sale.Header.JalreraPayments?.SingleOrDefault(x => x.Id == OperationId)
            ?? throw new SaleConflictException(
                "The original saved payment was not found. No terminal request was sent.");
        var expectedProvider = operation.Terminal.CodePay is null
            ? TerminalPaymentProvider.Jalrera
            : TerminalPaymentProvider.CodePay;
        // The reference must match exactly, using the ordinal comparison of string inequality.
        if (operation.EcrReference != EcrReference || Provider != expectedProvider)
        {
            throw new SaleConflictException(
                "The original payment reference or provider changed. No terminal request was sent.");
        }

        return operation;
    }
}

internal sealed record TerminalPaymentReviewResult(
    JalreraPaymentResponse Response,
    CompletedSale? Completion,
    bool Applied);

internal static class TerminalPaymentReviewPresentation
{
    /// <summary>
    /// Structured detail is rebuilt through JalreraResponseDetail so its own display formatting
    /// applies, and the plain message is used only when no detail exists.
    /// </summary>
    public static string ResponseText(JalreraPaymentResponse response) => response.Detail is { } detail
        ? JalreraResponseDetail.Create(
            detail.ResponseCode,
            detail.ResponseMessage,
            detail.HostCode,
            detail.HostMessage,
            detail.TransportCode).DisplayText()
        : Safe(string.IsNullOrWhiteSpace(response.Message)
            ? "No original terminal response is available."
            : response.Message);

    public static string Guidance(JalreraPaymentResponse response)
    {
        var values = new List<string>();
        var message = Safe(response.Message);
        // The plain message is added only for failed responses, and only when the response text
        // does not already contain it, so the same wording is not shown twice.
        if (response.State == JalreraPaymentState.Failed
            && !string.IsNullOrWhiteSpace(message)
            && !ResponseText(response).Contains(message, StringComparison.Ordinal))
            values.Add(message);
        if (!string.IsNullOrWhiteSpace(response.PrintNotice))
            values.Add(Safe(response.PrintNotice!));
        return string.Join('\n', values);
    }

    /// <summary>
    /// Plain text is passed through JalreraResponseDetail.Create as a response message, so it gets
    /// the same handling as structured detail.
    /// </summary>
    public static string Safe(string? text) => JalreraResponseDetail.Create(
        string.Empty, text, string.Empty, string.Empty, string.Empty).ResponseMessage;

    /// <summary>
    /// State and amounts are serialized unchanged. Text fields are capped at 256, 512 or 4096
    /// characters, and Response is null when there is no detail.
    /// </summary>
    public static string Evidence(JalreraPaymentResponse response) => JsonSerializer.Serialize(new
    {
        response.State,
        Code = Bounded(response.Code, 256),
        response.ApprovedAmount,
        response.Tip,
        response.Cashback,
        Reference = Bounded(response.Reference, 512),
        Authorization = Bounded(response.Authorization, 512),
        TerminalSerial = Bounded(response.TerminalSerial, 512),
        EcrReference = Bounded(response.EcrReference, 512),
        Response = response.Detail is { } detail ? new
        {
            detail.ReceivedAt,
            ResponseCode = Bounded(detail.ResponseCode, 256),
            ResponseMessage = Bounded(detail.ResponseMessage, 4096),
            HostCode = Bounded(detail.HostCode, 256),
            HostMessage = Bounded(detail.HostMessage, 4096),
            TransportCode = Bounded(detail.TransportCode, 4096)
        } : null
    });

    internal static string Bounded(string? text, int limit)
    {
        var safe = Safe(text);
        if (safe.Length <= limit)
            return safe;

        // For a limit of 256 and a 300-character text, the result keeps the first 256 characters
        // and adds a note with the length 300 and the hex SHA-256 of the full UTF-8 text. This
        // lets the cut text still be matched to its source, though the result is longer than the
        // limit.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(safe)));
        return $"{safe[..limit]} [truncated; original length {safe.Length}; SHA256 {hash}]";
    }
}

/// <summary>The payment terminal that took a card payment: the Jalrera (POSLink) terminal or CodePay.</summary>
internal enum TerminalPaymentProvider { Jalrera, CodePay }
