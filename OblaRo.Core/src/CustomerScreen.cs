/*
 * Defines immutable records for the customer-facing display: screen lines, advertised specials,
 * and the customer's answer to a checkout request. A checkout result takes effect only after
 * Validate confirms it matches its request and holds consistent payment choices. Cancel builds a
 * cancelled answer that passes the result-side checks.
 */
namespace OblaRo.Core;

/// <summary>Immutable line-shaped customer-display model.</summary>
public sealed record CustomerScreenLine(
    string Description,
    string Quantity,
    decimal CashAmount,
    decimal CreditAmount,
    bool Voided,
    bool Modifier,
    string ImagePath)
{
    public Guid LineId { get; init; }
    public bool EbtEligible { get; init; }
    public bool WicEligible { get; init; }
    public bool ByWeight { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal? RegularUnitPrice { get; init; }
    public decimal TaxAmount { get; init; }
    public bool Special { get; init; }
}

/// <summary>Complete customer-side checkout answer; validated against the request's sale, revision and tender before taking effect.</summary>
public sealed record CustomerScreenCheckoutResult(Guid RequestId, Guid SaleId, long ExpectedRevision, TenderKind Tender, bool Accepted, bool Cancelled, decimal Tip, string SignatureData)
{
    public void Validate(CustomerScreenCheckoutRequest request)
    {
        // The request is validated first, so a malformed request throws before any field is
        // compared.
        request.Validate();
        if (RequestId != request.RequestId || SaleId != request.SaleId || ExpectedRevision != request.ExpectedRevision || Tender != request.Tender)
            throw new InvalidDataException("The customer checkout response does not match the active sale.");
        // Exactly one of Accepted and Cancelled must be true. The tip must lie between 0 and
        // 999,999.99 with at most two decimal places; for example, 1.005 fails because rounding
        // gives 1.00.
        if (Accepted == Cancelled || Tip < 0m || Tip > 999_999.99m || Tip != decimal.Round(Tip, 2))
            throw new InvalidDataException("The customer checkout response is invalid.");
        // A null signature gets the same error as undecodable text.
        string signature = SignatureData ?? throw new InvalidDataException("The customer signature format is invalid.");
        if (Cancelled && (Tip != 0m || signature.Length != 0))
            throw new InvalidDataException("A cancelled customer checkout cannot contain payment choices.");
        // The length cap is checked before decoding, so oversized strings are never decoded.
        if (signature.Length > 350_000) throw new InvalidDataException("The customer signature is too large.");
        if (Accepted && request.SignatureRequired && signature.Length == 0) throw new InvalidDataException("The required customer signature is missing.");
        if (signature.Length > 0)
        {
            // Decoding only proves the text is valid base64; the bytes are discarded.
            try { _ = Convert.FromBase64String(signature); }
            catch (FormatException error) { throw new InvalidDataException("The customer signature format is invalid.", error); }
        }
    }

    public static CustomerScreenCheckoutResult Cancel(CustomerScreenCheckoutRequest request)
        => new(request.RequestId, request.SaleId, request.ExpectedRevision, request.Tender, false, true, 0m, "");
}

public sealed record CustomerScreenSpecial(
    string Name,
    string Offer,
    decimal Price,
    string ImagePath,
    string Kind)
{
    public decimal? RegularUnitPrice { get; init; }
    /// <summary>
    /// Defaults to 1 when an initializer does not set it.
    /// </summary>
    public int OfferQuantity { get; init; } = 1;
    public decimal? OfferTotal { get; init; }
    public bool ByWeight { get; init; }
    public decimal MinimumPurchase { get; init; }
    public int PurchaseLimit { get; init; }
}
