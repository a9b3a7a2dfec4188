/*
 * Normalizes and checks custom tender names. Name trims the input and rejects it if it is empty,
 * longer than 64 characters or contains control characters. Validate requires every custom entry
 * in a sale to share one name, stored already trimmed, and RequireCurrent also requires that name
 * to equal the configured one.
 */
namespace OblaRo.Core;

/// <summary>Validates administrator-defined tender descriptions.</summary>
public static class ConfiguredTender
{
    public static string Name(string? value)
    {
        var name = value?.Trim();
        // For example, "  Gift  " is returned as "Gift", and null or whitespace-only input throws.
        if (string.IsNullOrEmpty(name) || name.Length > 64 || name.Any(char.IsControl))
            throw new InvalidOperationException("The additional payment method is not configured with a valid name.");
        return name;
    }

    public static void Validate(IEnumerable<SaleLedgerTender> tenders)
    {
        var custom = tenders.Where(x => x.Kind == TenderKind.Custom).ToArray();
        // Calling Name on each stored name makes an invalid one throw here, and the second test
        // rejects a stored name with surrounding whitespace.
        if (custom.Select(x => Name(x.Name)).Distinct(StringComparer.Ordinal).Count() > 1 ||
            custom.Any(x => x.Name != Name(x.Name)))
            throw new InvalidDataException("The sale contains different configurations for its additional tender.");
    }

    public static void RequireManualEntry(string name)
    {
        // The comparison ignores case, so "wic" is refused too.
        if (Name(name).Equals("WIC", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "WIC requires its benefit payment workflow. It cannot be accepted as an additional manual tender.");
    }

    public static void RequireCurrent(IEnumerable<SaleLedgerTender> tenders, string? current)
    {
        var custom = tenders.Where(x => x.Kind == TenderKind.Custom).ToArray();
        // A sale with no custom tenders passes whatever the configured name is, even null.
        if (custom.Length == 0) return;
        Validate(custom);
        current = Name(current);
        if (custom.Any(x => x.Name != current))
            throw new SaleConflictException("The additional payment method changed. Review the saved payment before sending its receipt.");
    }
}
