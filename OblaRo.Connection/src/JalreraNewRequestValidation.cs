/*
 * Checks a caller's ECR reference before anything is sent. One function returns the first problem
 * as text, and the other two either throw it or wrap it in a failed response.
 */
using System.Linq;
using OblaRo.Core;

namespace OblaRo.Connection;

/// <summary>
/// Pre-transport checks for a brand-new JALRERA request's caller-supplied ECR reference.
/// </summary>
public static class JalreraNewRequestValidation
{
    public static string? ReferenceError(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference)) return "The JALRERA ECR reference is missing.";
        // The length counts UTF-16 code units, so characters stored as surrogate pairs count
        // twice.
        if (reference.Length > 16) return "The JALRERA ECR reference exceeds 16 characters.";
        if (reference.Any(char.IsControl)) return "The JALRERA ECR reference contains a control character.";
        return null;
    }

    public static void ValidateReference(string? reference)
    {
        var error = ReferenceError(reference);
        if (error is not null) throw new ArgumentException(error, nameof(reference));
    }

    public static JalreraPaymentResponse? NotSent(string? reference)
    {
        var error = ReferenceError(reference);
        // Null means the reference is acceptable and the caller should go on to send the request.
        if (error is null) return null;
        var message = "Request not sent. " + error;
        return new JalreraPaymentResponse(JalreraPaymentState.Failed, "", message, 0m)
        {
            Detail = JalreraResponseDetail.Create("", message, "", "", transportCode: "NotSent")
        };
    }
}
