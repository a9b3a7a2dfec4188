/*
 * Turns raw preauthorization fields into tip rows, checks a tip added to one untipped row, and
 * builds a post-authorization request. Enabled requires both flags to equal 1. Read filters and
 * trims fields, Confirm validates, and Totals sums rows.
 */
using System.Globalization;
using System.Security;

namespace OblaRo.Wpf;

internal sealed record FoxProTipRow(
    string Invoice,
    string MaskedAccount,
    string Reference,
    string Authorization,
    decimal Purchase,
    decimal Tip,
    string PostAuthorization,
    string PostReference
)
{
    public decimal Total => Purchase + Tip;
    /// <summary>
    /// A row can take a tip only while it has none.
    /// </summary>
    public bool CanSelect => Tip == 0;
}

internal sealed record FoxProPostAuthRequest(
    string Invoice,
    string OriginalReference,
    string OriginalAuthorization,
    decimal Purchase,
    decimal Tip
)
{
    public decimal Total => Purchase + Tip;
    /// <summary>
    /// Invariant culture keeps the digits free of local separators: 50.00 purchase plus 7.25 tip
    /// gives "5725".
    /// </summary>
    public string AmountInCents => (Total * 100).ToString("0", CultureInfo.InvariantCulture);
    public string OriginalEcrReferenceXml =>
        "<OrigECRRefNum>" + SecurityElement.Escape(Invoice) + "</OrigECRRefNum>";
}

internal static class FoxProTipAuthorization
{
    public static bool Enabled(int tipAuth, int preauth) => tipAuth == 1 && preauth == 1;

    public static FoxProTipRow? Read(
        string transaction,
        string invoice,
        string maskedAccount,
        string reference,
        string authorization,
        decimal purchaseIncludingTip,
        decimal tip,
        string postAuthorization,
        string postReference
    )
    {
        // The match is exact and case-sensitive after trimming. Any other transaction type yields
        // null.
        if (transaction.Trim() is not "PREAUTH")
            return null;

        // Purchase is stored net of tip: 55.00 including a 5.00 tip becomes Purchase 50.00, so
        // Total restores 55.00.
        return new FoxProTipRow(
            invoice.Trim(),
            maskedAccount.Trim(),
            reference.Trim(),
            authorization.Trim(),
            purchaseIncludingTip - tip,
            tip,
            postAuthorization.Trim(),
            postReference.Trim()
        );
    }

    public static FoxProPostAuthRequest Confirm(FoxProTipRow row, decimal tip)
    {
        if (!row.CanSelect)
            throw new InvalidOperationException("This preauthorization already has a tip.");
        // Accepts 2.50 but rejects 0, negatives and 2.505, which rounds to a different value.
        if (tip <= 0 || decimal.Round(tip, 2) != tip)
            throw new ArgumentException("Enter a positive tip with no more than two decimal places.");
        if (
            string.IsNullOrWhiteSpace(row.Invoice)
            || string.IsNullOrWhiteSpace(row.Reference)
            || string.IsNullOrWhiteSpace(row.Authorization)
        )
            throw new InvalidOperationException("The original preauthorization reference is incomplete.");

        return new FoxProPostAuthRequest(
            row.Invoice,
            row.Reference,
            row.Authorization,
            row.Purchase,
            tip
        );
    }

    public static (decimal Purchase, decimal Tip, decimal Total) Totals(
        IEnumerable<FoxProTipRow> rows
    )
    {
        decimal purchase = 0, tip = 0;
        foreach (var row in rows)
        {
            purchase += row.Purchase;
            tip += row.Tip;
        }

        // An empty sequence gives (0, 0, 0).
        return (purchase, tip, purchase + tip);
    }
}
