/*
 * Records that carry EBT and eWIC balance results and a tip-adjustable purchase request; the
 * request's Validate throws ArgumentException before an invalid PREAUTH or POSTAUTH request goes
 * further.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed record JalreraEbtBalance(
    decimal? Food,
    decimal? Cash,
    decimal? Farmers,
    string LastFour,
    string Reference,
    string Authorization,
    DateTimeOffset ReadAt)
{
    public Guid InquiryId { get; init; }
    public string EcrReference { get; init; } = "";
    /// <summary>
    /// Stays null unless an object initializer sets it, because null! only silences the nullable
    /// warning.
    /// </summary>
    public JalreraResponseDetail Detail { get; init; } = null!;
}

public sealed record JalreraEwicBalance(
    string Bin,
    string LastFour,
    string Reference,
    string Authorization,
    DateOnly? Expires,
    IReadOnlyList<EwicBenefit> Benefits);

public sealed record JalreraTipAuthorizationRequest(
    string EcrReference,
    string Invoice,
    int Cashier,
    decimal Purchase,
    decimal Tip = 0,
    string OriginalReference = "",
    string OriginalAuthorization = "",
    string OriginalEcrReference = "")
{
    /// <summary>
    /// Purchase plus tip, e.g. 20.00 + 3.50 = 23.50.
    /// </summary>
    public decimal Total => Purchase + Tip;

    public void Validate(bool postAuthorization)
    {
        JalreraNewRequestValidation.ValidateReference(EcrReference);
        // Amounts must have at most two decimals: 10.005 rounds to a different value, so it fails.
        if (string.IsNullOrWhiteSpace(Invoice) ||
            Invoice.Length > 32 ||
            Cashier <= 0 ||
            Purchase <= 0 ||
            Purchase > 999_999.99m ||
            decimal.Round(Purchase, 2) != Purchase ||
            Tip < 0 ||
            Tip > 999_999.99m ||
            decimal.Round(Tip, 2) != Tip ||
            (postAuthorization &&
             (Tip <= 0 ||
              string.IsNullOrWhiteSpace(OriginalReference) ||
              string.IsNullOrWhiteSpace(OriginalAuthorization) ||
              string.IsNullOrWhiteSpace(OriginalEcrReference) ||
              OriginalEcrReference.Length > 32 ||
              OriginalEcrReference.Any(char.IsControl))))
            throw new ArgumentException("The PREAUTH/POSTAUTH request is invalid.");
    }
}
