/*
 * Checks that a return built from an earlier receipt still matches that receipt, and works out
 * which receipt rows earlier returns already used. SoldKey gives each sold line a hash of its
 * printed fields, plus its inventory and deli data when present. Fingerprint combines these keys
 * into one hash for the whole receipt. ReturnedRows uses that fingerprint to check a saved usage
 * record, then maps its per-key counts onto rows. Validate checks a return sale's claims against
 * the source lines and the sale's detail lines, and ActiveClaims runs Validate before counting the
 * claims whose lines are not voided.
 */
namespace OblaRo.Core;

public sealed record ReceiptReturnOrigin(
    ReturnReceipt Source,
    IReadOnlyList<ReceiptReturnClaim> Claims);

public sealed record ReceiptReturnUsage(
    string? SourceFingerprint,
    IReadOnlyDictionary<string, int> Returned,
    bool HasUntrackedReturns);

public static class ReceiptReturnTracking
{
    public static string Reference(string value) =>
        ReceiptReturn.Reference(value).ToUpperInvariant();

    /// <summary>
    /// Serializes the value to JSON and returns the SHA-256 of its UTF-8 bytes as hex, so equal
    /// field values always give the same key.
    /// </summary>
    static string Hash(object value) => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(
                System.Text.Json.JsonSerializer.Serialize(value))));

    /// <summary>
    /// G29 drops trailing zeros, so 1.50m and 1.5m both become "1.5" and hash the same.
    /// </summary>
    static string Number(decimal value) =>
        value.ToString("G29", System.Globalization.CultureInfo.InvariantCulture);

    public static string SoldKey(ReceiptSaleLine row)
    {
        var printed = Hash(new
        {
            row.ProductId,
            Barcode = row.Barcode.Trim(),
            Description = row.Description.Trim(),
            Quantity = Number(row.Quantity),
            Price = Number(row.Price),
            Total = Number(row.Total),
            Tax = Number(row.Tax)
        });
        // Rows with no inventory or deli data keep the printed-only hash, so their key matches the
        // printed-only form; other rows get a second hash with Version 2.
        return row.InventoryQuantity is not null || row.SoldDeli is not null
            ? Hash(new
            {
                Version = 2,
                Printed = printed,
                Inventory = row.InventoryQuantity is {} inventory ? Number(inventory) : null,
                Deli = row.SoldDeli
            })
            : printed;
    }

    /// <summary>
    /// Sorting ordinally makes the fingerprint independent of line order, and duplicate keys are
    /// kept.
    /// </summary>
    public static string Fingerprint(ReturnReceipt source) =>
        Hash(source.Lines.Select(SoldKey).OrderBy(x => x, StringComparer.Ordinal).ToArray());

    public static IReadOnlySet<int> ReturnedRows(
        ReturnReceipt source, ReceiptReturnUsage usage)
    {
        if (usage.Returned.Count > 0 && usage.SourceFingerprint is null)
            throw new SaleConflictException(
                "The original receipt identity is missing from its return history.");
        if (usage.HasUntrackedReturns)
            throw new InvalidOperationException(
                "This receipt has an older local return without item tracking. Review its return history before continuing.");
        if (usage.SourceFingerprint is {} saved && saved != Fingerprint(source))
            throw new SaleConflictException(
                "The receipt changed since its previous local return. Review the original receipt before continuing.");
        // Each saved count is used up row by row. With key K returned 2 and three K rows, the
        // first two rows are marked and K ends at 0. With K returned 3 and only two rows, 1 is
        // left over and the check below throws. A key not on the receipt, or a negative count,
        // also leaves a non-zero value.
        var returned = usage.Returned.ToDictionary(x => x.Key, x => x.Value);
        var rows = new HashSet<int>();
        foreach (var row in source.Lines)
        {
            var key = SoldKey(row);
            if (returned.GetValueOrDefault(key) <= 0) continue;
            rows.Add(row.Row); returned[key]--;
        }
        if (returned.Values.Any(x => x != 0))
            throw new SaleConflictException(
                "The saved return history does not match this receipt.");
        return rows;
    }

    public static void Validate(SaleSnapshot sale)
    {
        var origin = sale.Header.ReceiptOrigin;
        if (origin is null) return;
        if (sale.Header.TransactionType != 2 || sale.Header.ReturnReceipt is null
            || Reference(origin.Source.Reference) != Reference(sale.Header.ReturnReceipt)
            || origin.Source.Lines.Select(x => x.Row).Distinct().Count()
                != origin.Source.Lines.Count
            || origin.Claims.Select(x => x.Accepted.LineId).Distinct().Count()
                != origin.Claims.Count)
            throw new SaleConflictException("The return does not match its source receipt.");
        // Claims are checked against this count. A key missing from the receipt gets a default
        // count of 0, so the check below rejects it, and supplied[claim.SoldKey] is then always
        // found.
        var supplied = origin.Source.Lines.GroupBy(SoldKey)
            .ToDictionary(x => x.Key, x => (Row: x.First(), Count: x.Count()));
        if (origin.Claims.GroupBy(x => x.SoldKey).Any(
            x => x.Count() > supplied.GetValueOrDefault(x.Key).Count))
            throw new SaleConflictException("A receipt item was selected more than once.");
        var lines = new Dictionary<Guid, DetailLine>();
        foreach (var row in sale.Lines)
            if (!lines.TryAdd(row.LineId, row))
                throw new SaleConflictException(
                    "The return contains duplicate sale-line identities.");
        foreach (var claim in origin.Claims)
        {
            var row = supplied[claim.SoldKey].Row;
            var quantity = ReceiptReturn.QuantityFor(row, claim.Accepted.Deli);
            // The accepted line must be a type 2 non-draft line with the negated receipt quantity
            // and the units and deli from QuantityFor. Its extended price must be the negated
            // absolute rounded receipt total.
            if (claim.Accepted.Id != row.ProductId || claim.Accepted.Typetrans != 2
                || claim.Accepted.Borrador != 0 || claim.Accepted.Cant != -quantity.Quantity
                || claim.Accepted.Qtymulti != quantity.Units
                || claim.Accepted.Deli != quantity.Deli
                || claim.Accepted.Priceext != -Math.Abs(Pos01Calculator.Numeric(row.Total, 2)))
                throw new SaleConflictException(
                    "The accepted return does not match the original receipt amount.");
            // A claimed line must stay in the sale. Removing it fails, but voiding it is allowed.
            if (!lines.TryGetValue(claim.Accepted.LineId, out var actual))
                throw new SaleConflictException(
                    "Void a receipt item to remove it from the return.");
            // Record equality compares every member. Descrip, Noline, Cparent and Kitchen are
            // copied from the accepted line first, so only those may differ. Voided lines are not
            // checked.
            if (actual.Borrador == 0 && actual with
            {
                Descrip = claim.Accepted.Descrip,
                Noline = claim.Accepted.Noline,
                Cparent = claim.Accepted.Cparent,
                Kitchen = claim.Accepted.Kitchen
            } != claim.Accepted)
                throw new InvalidOperationException(
                    "This item keeps its original receipt quantity and amount. Void it to exclude it from the receipt return.");
        }
    }

    public static IReadOnlyDictionary<string, int> ActiveClaims(SaleSnapshot sale)
    {
        Validate(sale);
        var active = sale.Lines.Where(x => x.Borrador == 0).Select(x => x.LineId).ToHashSet();
        // A null origin gives an empty dictionary.
        return (sale.Header.ReceiptOrigin?.Claims ?? [])
            .Where(x => active.Contains(x.Accepted.LineId))
            .GroupBy(x => x.SoldKey)
            .ToDictionary(x => x.Key, x => x.Count());
    }
}
