/*
 * Validates and rebuilds a second tier of modifier rows under a sale line, where a modifier can
 * carry a whole-number count above one. Prepare checks a new selection and its per-key counts
 * against a PosModifierCatalog. ReadSaved walks saved sale lines back into base rows, extra rows
 * and counts, and VerifyCatalog checks that those bases still match the catalog. A count above one
 * is stored as a single extra row under its base row, with a quantity of (count − 1) times the
 * base quantity. ExtraTemplate builds that extra row with a key under the reserved "@KX:" prefix.
 */
using System.Collections.ObjectModel;

namespace OblaRo.Core;

/// <summary>
/// Optional second Plato tier and per-selection quantities.
/// </summary>
public static class PosModifierExtras
{
    /// <summary>
    /// Upper bound for a per-selection count. A saved extra row's ratio must stay below it, so 1 +
    /// ratio never exceeds it.
    /// </summary>
    private const int MaximumCount = 99;
    /// <summary>
    /// Cap on units once quantities are multiplied by counts, checked in ReadSaved and
    /// MultipliedUnits.
    /// </summary>
    private const int MaximumUnits = 9999;

    /// <summary>
    /// Result of Prepare: the catalog as held by PosModifierSelection, the confirmed keys, the
    /// validated options with their parent keys, a count for every key, and an ordinal-keyed copy
    /// of the regular price map.
    /// </summary>
    internal sealed record Selection(
        PosModifierCatalog Catalog,
        IReadOnlyList<string> Keys,
        IReadOnlyList<(PosModifierOption Option, string ParentKey)> Accepted,
        IReadOnlyDictionary<string, int> Counts,
        IReadOnlyDictionary<string, decimal> RegularPrices);

    /// <summary>
    /// Result of ReadSaved: the root line, the base rows ordered by Noline, the extra rows, and a
    /// count per base LineId, which is 1 when the base has no extra row.
    /// </summary>
    internal sealed record Saved(
        DetailLine Root,
        DetailLine[] Bases,
        DetailLine[] Extras,
        IReadOnlyDictionary<Guid, int> Counts);

    internal static Selection Prepare(
        PosModifierCatalog catalog,
        IReadOnlyList<string> selected,
        IReadOnlyDictionary<string, int> counts,
        IReadOnlyDictionary<string, decimal> regularPrices)
    {
        // The keys come from Confirm, and Validate pairs them with options. Every later check uses
        // these confirmed keys rather than the raw input.
        var owned = new PosModifierSelection(catalog, selected);
        var keys = owned.Confirm();
        var accepted = PosModifiers.Validate(owned.Catalog, keys);
        var groups = new Dictionary<string, PosModifierGroup>(StringComparer.Ordinal);
        // Maps every option key in the tree to its group, so Dictionary.Add throws if a key
        // appears twice. Keys starting with "@KX:" are refused because ExtraTemplate gives extra
        // rows that prefix.
        void Visit(IReadOnlyList<PosModifierGroup> children)
        {
            foreach (var group in children)
                foreach (var option in group.Options)
                {
                    if (option.Key.StartsWith("@KX:", StringComparison.Ordinal))
                        throw new InvalidDataException("A modifier uses a reserved extra identity.");
                    groups.Add(option.Key, group); Visit(option.Groups);
                }
        }
        Visit(owned.Catalog.Groups);
        var selectedSet = keys.ToHashSet(StringComparer.Ordinal);
        // Allows at most 256 counts, each for a confirmed key. A null key is tested before
        // Contains is reached.
        if (counts.Count > 256 || counts.Keys.Any(key => key is null || !selectedSet.Contains(key)))
            throw new ArgumentException("An extra count does not belong to a selected modifier.", nameof(counts));
        var checkedCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var key in keys)
        {
            // Keys with no supplied count default to 1, so an empty counts map means one of each.
            // A count of 3 is accepted only when the option's group has XtraAdons equal to 1.
            var count = counts.TryGetValue(key, out var supplied) ? supplied : 1;
            if (count is < 1 or > MaximumCount)
                throw new ArgumentOutOfRangeException(nameof(counts), "Enter a whole modifier count from 1 to 99.");
            if (count > 1 && groups[key].XtraAdons != 1)
                throw new InvalidOperationException(
                    $"Extra quantities are not enabled for {groups[key].Name}.");
            checkedCounts.Add(key, count);
        }
        // A null price map becomes an empty one. Otherwise the map is copied with ordinal
        // comparison, so later changes to the caller's map don't reach the Selection.
        if (regularPrices is not null && regularPrices.Count > 256)
            throw new ArgumentException("The extra price map is too large.", nameof(regularPrices));
        return new Selection(owned.Catalog, keys, accepted,
            new ReadOnlyDictionary<string, int>(checkedCounts),
            new ReadOnlyDictionary<string, decimal>(regularPrices is null
                ? new Dictionary<string, decimal>(StringComparer.Ordinal)
                : new Dictionary<string, decimal>(regularPrices, StringComparer.Ordinal)));
    }

    /// <summary>
    /// Price for an option's extra row. A positive catalog price wins; otherwise the regular item
    /// price for that key is required.
    /// </summary>
    internal static decimal NewExtraPrice(
        PosModifierOption option,
        IReadOnlyDictionary<string, decimal> regularPrices)
    {
        if (option.Price > 0) return option.Price;
        if (!regularPrices.TryGetValue(option.Key, out var price))
            throw new InvalidOperationException(
                $"The regular item price is unavailable for {option.Name}.");
        // Accepts 0 to 999999.99, and only values that Pos01Calculator.Numeric at two places
        // leaves unchanged.
        if (price is < 0 or > 999999.99m || price != Pos01Calculator.Numeric(price, 2))
            throw new InvalidDataException(
                $"The regular item price is invalid for {option.Name}.");
        return price;
    }

    /// <summary>Whether this root has an additional Plato tier.</summary>
    public static bool HasExtrasForRoot(SaleSnapshot sale, Guid rootId) =>
        KioskModifierExtras.HasExtrasForRoot(sale, rootId);

    /// <summary>Returns the stable catalog key of a row's immediate Plato choice.</summary>
    public static string? TryGetBaseOptionKey(SaleSnapshot sale, Guid selectedLineId) =>
        TryGetBaseOptionKey(sale, selectedLineId, out var key) ? key : null;

    /// <summary>Extra-safe overload that never exposes an automation extra key.</summary>
    public static bool TryGetBaseOptionKey(SaleSnapshot sale, Guid selectedLineId, out string key)
    {
        key = "";
        // SingleOrDefault throws if several Borrador 0 rows share the id. Rows lacking a parent id
        // or a root id give false.
        var line = sale.Lines.SingleOrDefault(line =>
            line.Borrador == 0 && line.LineId == selectedLineId);
        if (line is null || line.ModifierParentId == Guid.Empty || line.ModifierRootId == Guid.Empty)
        {
            return false;
        }
        // An extra row is redirected to its base row. The id from TryGetExtraBaseLineId must equal
        // its parent, and the base must be a non-extra row under the same root, so an extra row's
        // own key is not returned.
        if (KioskModifierExtras.IsExtraRow(line))
        {
            if (!KioskModifierExtras.TryGetExtraBaseLineId(line, out var baseId)
                || line.ModifierParentId != baseId)
            {
                return false;
            }
            var rootId = line.ModifierRootId;
            line = sale.Lines.SingleOrDefault(line =>
                line.Borrador == 0 && line.LineId == baseId
                && line.ModifierRootId == rootId && !KioskModifierExtras.IsExtraRow(line));
        }
        // A missing base row, or a null or empty key, gives false.
        if (line?.ModifierOptionKey is not { Length: > 0 } modifierKey)
        {
            return false;
        }
        key = modifierKey;
        return true;
    }

    /// <summary>Stable selected keys in durable order, excluding automatic extra rows.</summary>
    public static IReadOnlyList<string> SelectedKeys(SaleSnapshot sale, Guid rootId) =>
        Array.AsReadOnly(ReadSaved(sale, rootId).Bases.Select(line => line.ModifierOptionKey).ToArray());

    /// <summary>
    /// Rebuilds the option-key-to-count map for editing. ReadSaved checks the tree and
    /// VerifyCatalog checks it against the current catalog. ToDictionary cannot meet duplicate
    /// keys, because ReadSaved rejects repeated base keys.
    /// </summary>
    public static IReadOnlyDictionary<string, int> RestoreCounts(
        SaleSnapshot sale,
        Guid rootId,
        PosModifierCatalog catalog)
    {
        var saved = ReadSaved(sale, rootId);
        VerifyCatalog(saved, catalog);
        return new ReadOnlyDictionary<string, int>(saved.Bases.ToDictionary(
            line => line.ModifierOptionKey,
            line => saved.Counts[line.LineId],
            StringComparer.Ordinal));
    }

    internal static void VerifyCatalog(Saved saved, PosModifierCatalog catalog)
    {
        // The root line's Id must equal the catalog's product.
        if (saved.Root.Id != catalog.ProductId)
            throw new InvalidOperationException("These modifiers do not belong to this product.");
        var selection = new PosModifierSelection(
            catalog,
            saved.Bases.Select(line => line.ModifierOptionKey).ToArray());
        var options = new Dictionary<string, (PosModifierOption Option, string ParentKey)>(
            StringComparer.Ordinal);
        // Records each option with its parent option's key, using an empty key at the top level.
        // Add throws on a repeated option key.
        void Visit(IReadOnlyList<PosModifierGroup> children, string parent)
        {
            foreach (var group in children)
                foreach (var option in group.Options)
                {
                    options.Add(option.Key, (option, parent));
                    Visit(option.Groups, option.Key);
                }
        }
        Visit(selection.Catalog.Groups, "");
        var basesByLine = saved.Bases.ToDictionary(line => line.LineId);
        foreach (var line in saved.Bases)
        {
            // Indexing throws KeyNotFoundException when a saved key has left the catalog. A base
            // directly under the root expects the top-level parent key; any other base expects its
            // parent base's key. The option's ItemId must also still equal the line's Id.
            var current = options[line.ModifierOptionKey];
            var parentKey = line.ModifierParentId == saved.Root.LineId
                ? "" : basesByLine[line.ModifierParentId].ModifierOptionKey;
            if (current.Option.ItemId != line.Id || current.ParentKey != parentKey)
                throw new InvalidOperationException(
                    "A saved modifier's product or parent has changed. Review this item before editing.");
        }
    }

    internal static Saved ReadSaved(SaleSnapshot sale, Guid rootId)
    {
        // Finds the root by LineId among Borrador 0 rows, and throws if it is absent or
        // duplicated.
        var root = sale.Lines.SingleOrDefault(line => line.LineId == rootId && line.Borrador == 0)
            ?? throw new InvalidOperationException("This product is no longer in the sale.");
        var units = Math.Abs(root.Cant);
        // The root must be its own root and have no parent. Its absolute Cant must lie in (0,
        // 9999.9999] and equal its absolute Qty. Negative roots pass, but every child must later
        // share the root's sign.
        if (rootId == Guid.Empty || root.ModifierRootId != rootId || root.ModifierParentId != Guid.Empty ||
            units is <= 0 or > 9999.9999m || Math.Abs(root.Qty) != units)
            throw new InvalidDataException("The saved product quantity is invalid.");
        var lines = sale.Lines.Where(line => line.Borrador == 0 && line.ModifierRootId == rootId && line.LineId != rootId).ToArray();
        if (lines.Length > 512) throw new InvalidDataException("The saved modifier tree is too large.");
        var bases = lines.Where(line => !KioskModifierExtras.IsExtraRow(line)).ToArray();
        var extras = lines.Where(KioskModifierExtras.IsExtraRow).ToArray();
        // Bases need a non-blank key and a parent, keys and line ids must be unique, and each
        // extra's base line id must equal its parent id.
        if (bases.Any(line => string.IsNullOrWhiteSpace(line.ModifierOptionKey)
                || line.ModifierParentId == Guid.Empty)
            || bases.Select(line => line.ModifierOptionKey)
                .Distinct(StringComparer.Ordinal).Count() != bases.Length
            || lines.Select(line => line.LineId).Distinct().Count() != lines.Length
            || extras.Any(line => !KioskModifierExtras.TryGetExtraBaseLineId(line, out var baseId) || baseId != line.ModifierParentId))
            throw new InvalidDataException("The saved modifier identities are incomplete.");
        // Any extra row makes the tree strict. Quantities must then be whole, and each base must
        // carry exactly the units passed down by its parent.
        var strict = extras.Length != 0;
        if (strict && (units != decimal.Truncate(units) || units > MaximumUnits))
            throw new InvalidDataException("Extra modifiers require a whole saved product quantity.");
        var visited = new HashSet<Guid>();
        var counts = new Dictionary<Guid, int>();
        // Walks the bases parent by parent. Depth runs from 0 to 8, so nine levels at most, and
        // visited rejects a row reached twice.
        void Visit(Guid parent, decimal units, int depth)
        {
            if (depth > 8) throw new InvalidDataException("The saved modifier tree is too deeply nested.");
            foreach (var line in bases.Where(line => line.ModifierParentId == parent))
            {
                var quantity = Math.Abs(line.Cant);
                if (!visited.Add(line.LineId) || quantity is <= 0 or > 9999.9999m
                    || Math.Abs(line.Qty) != quantity || Math.Sign(line.Cant) != Math.Sign(root.Cant)
                    || (strict && (quantity != units || quantity != decimal.Truncate(quantity))))
                    throw new InvalidDataException("The saved modifier quantity is inconsistent.");
                // Allows at most one extra row per base. For example, base quantity 2 with extra
                // Cant 4 gives ratio 2 and count 3. The ratio must be whole and from 1 to 98, so
                // counts run from 2 to 99.
                var children = extras.Where(extra => extra.ModifierParentId == line.LineId).ToArray();
                if (children.Length > 1)
                    throw new InvalidDataException("The saved extra quantity is ambiguous.");
                var count = 1;
                if (children.Length == 1)
                {
                    var extra = children[0];
                    var extraValue = Math.Abs(extra.Cant);
                    var ratio = extraValue / quantity;
                    if (!visited.Add(extra.LineId) || extra.Id != line.Id || Math.Abs(extra.Qty) != extraValue
                        || Math.Sign(extra.Cant) != Math.Sign(root.Cant)
                        || ratio != decimal.Truncate(ratio) || ratio is < 1 or >= MaximumCount
                        || extraValue > MaximumUnits)
                        throw new InvalidDataException("The saved extra quantity is inconsistent.");
                    count = checked(1 + (int)ratio);
                }
                counts.Add(line.LineId, count);
                // Children inherit quantity times count, e.g. 2 × 3 = 6, and in strict mode their
                // own quantity must equal that figure.
                var childUnits = quantity * count;
                if (strict && childUnits > MaximumUnits)
                    throw new InvalidDataException("The saved modifier quantity exceeds 9999 units.");
                Visit(line.LineId, childUnits, depth + 1);
            }
        }
        Visit(rootId, units, 0);
        // A row not reached from the root leaves visited short and is refused, whether it is an
        // orphan or an extra under another extra.
        if (visited.Count != lines.Length)
            throw new InvalidDataException("A saved modifier has no valid parent.");
        // Returns the bases in Noline order, the order SelectedKeys exposes.
        return new Saved(root, bases.OrderBy(line => line.Noline).ToArray(), extras, counts);
    }

    internal static void RequireWholeExtraQuantity(decimal quantity)
    {
        // For example, 3 passes, while 2.5 or 100 fails.
        if (quantity is < 1 or > MaximumCount || quantity != decimal.Truncate(quantity))
            throw new InvalidOperationException(
                "Extra modifiers require a whole product quantity from 1 to 99. " +
                "The saved quantity has not changed.");
    }

    internal static decimal MultipliedUnits(decimal parentUnits, int count, string name)
    {
        // For example, 50 units with count 3 give 150, while 5000 units with count 2 give 10000
        // and throw.
        var result = parentUnits * count;
        if (result > MaximumUnits)
            throw new InvalidOperationException(
                $"The combined modifier quantity exceeds 9999 units for {name}.");
        return result;
    }

    internal static DetailLine ExtraTemplate(DetailLine template, DetailLine basis, decimal price) =>
        template with
        {
            LineId = Guid.NewGuid(),
            Descrip = "> Extra " + template.Descrip.TrimStart('>', ' '),
            ModifierParentId = basis.LineId,
            ModifierOptionKey = "@KX:" + basis.LineId.ToString("N"),
            Nparent = basis.Noline,
            Price = price,
            Vprice = price,
            Price1 = price
        };
}
