/*
 * Turns a kiosk modifier selection with per-option quantities into order detail lines, and reads
 * those lines back. Prepare checks a selection against the catalog and resolves counts and regular
 * prices. CreateLines then takes the base rows built by PosModifiers, rescales them to each
 * parent's effective quantity, and adds one extra row for each option chosen more than once. An
 * extra row is recognised only by a ModifierOptionKey made of the reserved prefix plus its base
 * row's LineId. ReadSaved rebuilds and validates the saved tree for one root, and SelectedKeys,
 * RestoreCounts and Resize all start from its result.
 */
using System.Collections.ObjectModel;
using System.IO;

namespace OblaRo.Core;

public static class KioskModifierExtras
{
    /// <summary>
    /// Upper bound for the root product quantity and for a single option's count; a count of 1
    /// means no extra row.
    /// </summary>
    public const int MaximumQuantity = 99;
    /// <summary>
    /// Cap on any one modifier line's quantity after multiplying down the tree.
    /// </summary>
    public const int MaximumLineQuantity = 9999;
    /// <summary>
    /// Reserved ModifierOptionKey prefix for extra rows; Prepare refuses catalogs whose own option
    /// keys begin with it, so the two kinds of row cannot collide.
    /// </summary>
    public const string ExtraKeyPrefix = "@KX:";

    /// <summary>
    /// Checked selection passed from Prepare to CreateLines: Counts has an entry for every resolved
    /// option, while RegularPrices has one only for zero-priced options with a count above 1.
    /// </summary>
    internal sealed record Selection(
        PosModifierCatalog Catalog,
        IReadOnlyList<string> Keys,
        IReadOnlyDictionary<string, int> Counts,
        IReadOnlyDictionary<string, decimal> RegularPrices);

    /// <summary>
    /// Counts may omit an option, which then defaults to 1, but must not name an option outside the
    /// confirmed keys; regularPrices may be null as long as no free option is chosen more than
    /// once.
    /// </summary>
    internal static Selection Prepare(
        PosModifierCatalog catalog,
        IReadOnlyList<string> selected,
        IReadOnlyDictionary<string, int> counts,
        IReadOnlyDictionary<string, decimal> regularPrices)
    {
        ArgumentNullException.ThrowIfNull(counts);
        var valid = new PosModifierSelection(catalog, selected);
        var keys = valid.Confirm();
        var resolved = PosModifiers.Validate(valid.Catalog, keys);
        var available = new Dictionary<string, (PosModifierGroup Group, PosModifierOption Option)>(
            StringComparer.Ordinal);
        // Indexes every option at any depth by key; Dictionary.Add throws if the catalog repeats a
        // key anywhere in the tree.
        void Walk(IEnumerable<PosModifierGroup> groups)
        {
            foreach (var group in groups)
            {
                foreach (var option in group.Options)
                {
                    if (option.Key.StartsWith(ExtraKeyPrefix, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException(
                            "A modifier option uses a reserved kiosk identity.");
                    }
                    available.Add(option.Key, (group, option));
                    Walk(option.Groups);
                }
            }
        }

        Walk(valid.Catalog.Groups);
        var chosen = keys.ToHashSet(StringComparer.Ordinal);
        // More than 256 entries, a null key, or a key outside the confirmed selection rejects the
        // whole counts map before any option is priced.
        if (counts.Count > 256 ||
            counts.Keys.Any(key => key is null || !chosen.Contains(key)))
        {
            throw new ArgumentException(
                "An extra count no longer belongs to a selected option.", nameof(counts));
        }
        var resolvedCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var resolvedPrices = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var (option, _) in resolved)
        {
            var count = counts.TryGetValue(option.Key, out var value) ? value : 1;
            if (count is < 1 or > MaximumQuantity)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(counts), "Choose a whole modifier quantity from 1 to 99.");
            }
            // A count above 1 is allowed only when the option's own group has XtraAdons equal to
            // 1.
            if (count > 1 && available[option.Key].Group.XtraAdons != 1)
            {
                throw new InvalidOperationException(
                    $"Extra quantities are not enabled for {available[option.Key].Group.Name}.");
            }
            resolvedCounts.Add(option.Key, count);
            // Only a free option bought more than once needs a regular price, because its extra
            // units are charged at that price instead of 0.
            if (count > 1 && option.Price == 0m)
            {
                if (regularPrices is null ||
                    !regularPrices.TryGetValue(option.Key, out var regular))
                {
                    throw new InvalidOperationException(
                        $"The regular item price is unavailable for {option.Name}.");
                }
                // The price must lie from 0 to 999999.99 and must be unchanged by
                // Pos01Calculator.Numeric with 2 places.
                if (regular is < 0m or > 999999.99m ||
                    regular != Pos01Calculator.Numeric(regular, 2))
                {
                    throw new InvalidDataException(
                        $"The regular item price is invalid for {option.Name}.");
                }
                resolvedPrices.Add(option.Key, regular);
            }
        }
        return new(
            valid.Catalog,
            keys,
            new ReadOnlyDictionary<string, int>(resolvedCounts),
            new ReadOnlyDictionary<string, decimal>(resolvedPrices));
    }

    /// <summary>
    /// Public entry point: validates through Prepare, then builds the lines, so any rule broken in
    /// Prepare throws before a line is made.
    /// </summary>
    public static IReadOnlyList<DetailLine> CreateLines(
        DetailLine root,
        int firstNumber,
        PosModifierCatalog catalog,
        IReadOnlyList<string> selected,
        IReadOnlyDictionary<string, int> counts,
        IReadOnlyDictionary<string, decimal> regularPrices)
        => CreateLines(
            root,
            firstNumber,
            Prepare(catalog, selected, counts, regularPrices));

    /// <summary>
    /// Returns the root row, then each option in validated order as its base row, followed directly
    /// by its extra row when its count is above 1. Each Noline after the root is firstNumber plus
    /// the row's position in the result.
    /// </summary>
    internal static IReadOnlyList<DetailLine> CreateLines(
        DetailLine root,
        int firstNumber,
        Selection selection)
    {
        // The root must be a non-refund row with equal Cant and Qty and a whole quantity from 1 to
        // 99, because every modifier quantity below is a whole multiple of it.
        if (root.Refund != 0 ||
            root.Cant != root.Qty ||
            root.Cant != decimal.Truncate(root.Cant) ||
            root.Cant is < 1m or > MaximumQuantity)
        {
            throw new InvalidOperationException(
                "Kiosk extras require a whole product quantity from 1 to 99.");
        }
        var baseLines = PosModifiers.CreateLines(
            root,
            firstNumber,
            selection.Catalog,
            selection.Keys);
        var chosen = PosModifiers.Validate(selection.Catalog, selection.Keys);
        // Row 0 of the PosModifiers output is the root; every other row is found again by its
        // option key so it can be rescaled and renumbered.
        var baseByKey = baseLines.Skip(1).ToDictionary(
            row => row.ModifierOptionKey!,
            StringComparer.Ordinal);
        var result = new List<DetailLine> { baseLines[0] };
        var lines = new Dictionary<string, (DetailLine Row, int EffectiveQuantity)>(
            StringComparer.Ordinal)
        {
            // The empty key stands for the root, matching the Parent value of top-level options,
            // and carries the root quantity as the starting multiplier.
            [""] = (baseLines[0], (int)root.Cant)
        };
        foreach (var item in chosen)
        {
            // The lookup needs each parent option to come before its children in the validated
            // order; otherwise it throws.
            var parent = lines[item.Parent];
            var count = selection.Counts[item.Option.Key];
            // Example: root Cant 2 and count 3 give a total of 6; the base row gets 2, the extra
            // row gets 2 × (3 − 1) = 4, and any child of this option is scaled from 6. checked
            // turns int overflow into an OverflowException.
            var total = checked(parent.EffectiveQuantity * count);
            if (total > MaximumLineQuantity)
            {
                throw new InvalidOperationException(
                    $"The combined modifier quantity exceeds 9999 units for {item.Option.Name}.");
            }
            // The base row keeps its LineId but is reattached to the parent's rescaled row, so
            // Nparent and ModifierParentId follow the new numbering.
            var baseRow = WithQuantity(
                baseByKey[item.Option.Key],
                parent.EffectiveQuantity) with
            {
                Noline = checked(firstNumber + result.Count),
                Nparent = parent.Row.Noline,
                ModifierParentId = parent.Row.LineId
            };
            result.Add(baseRow);
            if (count > 1)
            {
                var extraPrice = item.Option.Price == 0m
                    ? selection.RegularPrices[item.Option.Key]
                    : item.Option.Price;
                // The extra row copies the base row with a fresh LineId and hangs under the base
                // row. It is charged at the option price, or at the regular price from Prepare
                // when the option is free, and its key encodes the base row's LineId.
                var extra = WithQuantity(
                    baseByKey[item.Option.Key],
                    checked(parent.EffectiveQuantity * (count - 1))) with
                {
                    LineId = Guid.NewGuid(),
                    Noline = checked(firstNumber + result.Count),
                    Nparent = baseRow.Noline,
                    Descrip = "> Extra " + item.Option.Name,
                    Price = extraPrice,
                    Vprice = extraPrice,
                    Price1 = extraPrice,
                    ModifierParentId = baseRow.LineId,
                    ModifierOptionKey = ExtraKeyPrefix + baseRow.LineId.ToString("N")
                };
                result.Add(extra);
            }
            // Recorded only after the extra row, so children are scaled from the combined total
            // rather than from the base row's own quantity.
            lines.Add(item.Option.Key, (baseRow, total));
        }
        return result.AsReadOnly();
    }

    /// <summary>
    /// A null ModifierOptionKey counts as not an extra.
    /// </summary>
    public static bool IsExtraRow(DetailLine row)
        => row.ModifierOptionKey?.StartsWith(ExtraKeyPrefix, StringComparison.Ordinal)
           == true;

    public static bool TryGetExtraBaseLineId(
        DetailLine row,
        out Guid baseLineId)
    {
        // Parsing alone is not enough: the length, non-empty and round-trip checks accept only the
        // exact text that ToString("N") writes for a non-empty Guid, so any other spelling of the
        // same value fails.
        baseLineId = Guid.Empty;
        return IsExtraRow(row) &&
               row.ModifierOptionKey!.Length == ExtraKeyPrefix.Length + 32 &&
               Guid.TryParseExact(
                   row.ModifierOptionKey[ExtraKeyPrefix.Length..],
                   "N",
                   out baseLineId) &&
               baseLineId != Guid.Empty &&
               row.ModifierOptionKey ==
               ExtraKeyPrefix + baseLineId.ToString("N");
    }

    /// <summary>
    /// Only rows whose Borrador is 0 are considered, and no tree validation is done here.
    /// </summary>
    public static bool HasExtrasForRoot(SaleSnapshot sale, Guid rootId)
        => sale.Lines.Any(row =>
            row.Borrador == 0 &&
            row.ModifierRootId == rootId &&
            IsExtraRow(row));

    /// <summary>
    /// Keys come from the validated tree in Noline order, and extra rows are excluded.
    /// </summary>
    public static IReadOnlyList<string> SelectedKeys(
        SaleSnapshot sale,
        Guid rootId)
        => Array.AsReadOnly(
            ReadSaved(sale, rootId).Bases.Select(row => row.ModifierOptionKey!)
                .ToArray());

    /// <summary>
    /// Returns option key to count for every saved base row, after checking that the saved tree
    /// still matches the given catalog.
    /// </summary>
    public static IReadOnlyDictionary<string, int> RestoreCounts(
        SaleSnapshot sale,
        Guid rootId,
        PosModifierCatalog catalog)
    {
        var saved = ReadSaved(sale, rootId);
        if (saved.Root.Id != catalog.ProductId)
        {
            throw new InvalidOperationException(
                "These modifiers do not belong to this product.");
        }
        var keys = saved.Bases
            .Select(row => row.ModifierOptionKey!)
            .ToArray();
        var selection = new PosModifierSelection(catalog, keys);
        var options = new Dictionary<string, (PosModifierOption Option, string ParentKey)>(
            StringComparer.Ordinal);
        // Maps each catalog option to its parent option key, with "" for top-level options, in the
        // same form as the parents read from the saved rows below.
        void Walk(IEnumerable<PosModifierGroup> groups, string parentKey)
        {
            foreach (var group in groups)
            {
                foreach (var option in group.Options)
                {
                    options.Add(option.Key, (option, parentKey));
                    Walk(option.Groups, option.Key);
                }
            }
        }

        Walk(selection.Catalog.Groups, "");
        var byLine = saved.Bases.ToDictionary(row => row.LineId);
        foreach (var row in saved.Bases)
        {
            // The indexer throws KeyNotFoundException if a saved key is no longer in the catalog.
            var (option, parentKey) = options[row.ModifierOptionKey!];
            // ReadSaved has already ensured that every base row's parent is the root or another
            // base row, so byLine always contains it.
            var actualParent = row.ModifierParentId == rootId
                ? ""
                : byLine[row.ModifierParentId].ModifierOptionKey!;
            // If the catalog now gives an option another item or another parent, the restore stops
            // instead of mapping counts onto different rows.
            if (option.ItemId != row.Id || parentKey != actualParent)
            {
                throw new InvalidOperationException(
                    "A saved modifier's product or parent has changed. Review this item before editing.");
            }
        }
        return new ReadOnlyDictionary<string, int>(saved.Bases.ToDictionary(
            row => row.ModifierOptionKey!,
            row => saved.Counts[row.LineId],
            StringComparer.Ordinal));
    }

    /// <summary>
    /// Scales the root and all its base and extra rows to a new root quantity, and returns the full
    /// line list in its original order with only those rows replaced.
    /// </summary>
    internal static IReadOnlyList<DetailLine> Resize(
        SaleSnapshot sale,
        Guid rootId,
        int quantity)
    {
        if (quantity is < 1 or > MaximumQuantity)
        {
            throw new ArgumentOutOfRangeException(
                nameof(quantity), "Choose a whole quantity from 1 to 99.");
        }
        var saved = ReadSaved(sale, rootId);
        // Roots whose Splitprice contains a slash are refused.
        if (saved.Root.Splitprice.Contains('/'))
        {
            throw new InvalidOperationException(
                "This split-price item does not allow a quantity change.");
        }
        var current = (int)saved.Root.Cant;
        var replacements = new Dictionary<Guid, DetailLine>
        {
            [rootId] = WithQuantity(saved.Root, quantity)
        };
        foreach (var row in saved.Bases.Concat(saved.Extras))
        {
            // Each row must be a whole multiple of the current root quantity. Example: changing
            // the root from 2 to 3 turns a row of 4 (multiple 2) into 6, while a row of 3
            // (multiple 1.5) throws.
            var relative = row.Cant / current;
            var value = relative * quantity;
            if (relative != decimal.Truncate(relative) ||
                value is < 1m or > MaximumLineQuantity ||
                value != decimal.Truncate(value))
            {
                throw new InvalidOperationException(
                    "The combined modifier quantity exceeds 9999 units.");
            }
            replacements.Add(row.LineId, WithQuantity(row, (int)value));
        }
        return Array.AsReadOnly(sale.Lines.Select(
            row => replacements.TryGetValue(row.LineId, out var replacement)
                ? replacement
                : row).ToArray());
    }

    /// <summary>
    /// Writes the same integer to all four quantity fields, which keeps the Cant-equals-Qty checks
    /// in ReadSaved true for rows built here.
    /// </summary>
    private static DetailLine WithQuantity(DetailLine row, int quantity)
        => row with
        {
            Cant = quantity,
            Qty = quantity,
            Totitem = quantity,
            Apladj = quantity
        };

    /// <summary>
    /// Bases are sorted by Noline; Counts maps each base row's LineId to its option count, which is
    /// 1 when the row has no extra.
    /// </summary>
    private sealed record Saved(
        DetailLine Root,
        DetailLine[] Bases,
        DetailLine[] Extras,
        IReadOnlyDictionary<Guid, int> Counts);

    /// <summary>
    /// Validates the saved tree under rootId and returns its rows with per-base counts; any
    /// structural problem throws instead of returning partial data.
    /// </summary>
    private static Saved ReadSaved(SaleSnapshot sale, Guid rootId)
    {
        ArgumentNullException.ThrowIfNull(sale);
        // SingleOrDefault also throws if two matching rows share the id.
        var root = sale.Lines.SingleOrDefault(
                       row => row.LineId == rootId && row.Borrador == 0) ??
                   throw new InvalidOperationException(
                       "This item is no longer in the order.");
        // The root may hold up to 9999 here, a wider range than CreateLines and Resize accept.
        if (rootId == Guid.Empty ||
            root.ModifierRootId != rootId ||
            root.ModifierParentId != Guid.Empty ||
            root.Cant != root.Qty ||
            root.Cant != decimal.Truncate(root.Cant) ||
            root.Cant is < 1m or > MaximumLineQuantity)
        {
            throw new InvalidOperationException(
                "The saved kiosk quantity is invalid.");
        }
        var lines = sale.Lines.Where(
            row => row.Borrador == 0 &&
                   row.ModifierRootId == rootId &&
                   row.LineId != rootId).ToArray();
        if (lines.Length > 512)
        {
            throw new InvalidDataException("The saved modifier tree is too large.");
        }
        var bases = lines.Where(row => !IsExtraRow(row)).ToArray();
        var extras = lines.Where(IsExtraRow).ToArray();
        // Every base needs a key and a parent, base keys and all LineIds must be unique, and each
        // extra's key must encode exactly the base row it hangs under.
        if (bases.Any(row =>
                string.IsNullOrWhiteSpace(row.ModifierOptionKey) ||
                row.ModifierParentId == Guid.Empty) ||
            bases.Select(row => row.ModifierOptionKey).Distinct(
                StringComparer.Ordinal).Count() != bases.Length ||
            lines.Select(row => row.LineId).Distinct().Count() != lines.Length ||
            extras.Any(row =>
                !TryGetExtraBaseLineId(row, out var baseId) ||
                baseId != row.ModifierParentId))
        {
            throw new InvalidDataException(
                "The saved modifier identities are incomplete.");
        }
        var visited = new HashSet<Guid>();
        var counts = new Dictionary<Guid, int>();
        // When any extra row exists, every base row's quantity must equal the units passed down
        // from its parent; without extras, base rows only need a whole quantity from 1 to 9999.
        var strictMultiplication = extras.Length > 0;

        // Depth-first from the root: units is the parent's effective total, and visited catches
        // any row reached twice.
        void Walk(Guid parentId, int units, int depth)
        {
            // Depth 0 is the root's direct children, so at most nine levels of base rows are
            // allowed.
            if (depth > 8)
            {
                throw new InvalidDataException(
                    "The saved modifier tree is too deeply nested.");
            }
            foreach (var row in bases.Where(row => row.ModifierParentId == parentId))
            {
                if (!visited.Add(row.LineId) || row.Cant != row.Qty ||
                    row.Cant is < 1m or > MaximumLineQuantity ||
                    row.Cant != decimal.Truncate(row.Cant) ||
                    (strictMultiplication && row.Cant != units))
                {
                    throw new InvalidDataException(
                        "The saved modifier quantity is inconsistent.");
                }
                var effective = (int)row.Cant;
                var related = extras.Where(extra =>
                    extra.ModifierParentId == row.LineId).ToArray();
                if (related.Length > 1)
                {
                    throw new InvalidDataException("The saved extra quantity is ambiguous.");
                }
                var count = 1;
                if (related.Length == 1)
                {
                    var extra = related[0];
                    // The extra's quantity divided by its base row's must be a whole number from 1
                    // to 98, giving a count from 2 to 99. Example: base 2 and extra 4 give
                    // relative 2, count 3, and children expected at 6.
                    var relative = extra.Cant / effective;
                    if (!visited.Add(extra.LineId) ||
                        extra.Id != row.Id ||
                        extra.Cant is < 1m or > MaximumLineQuantity ||
                        extra.Qty != extra.Cant ||
                        relative != decimal.Truncate(relative) ||
                        relative is < 1m or >= MaximumQuantity)
                    {
                        throw new InvalidDataException(
                            "The saved extra quantity is inconsistent.");
                    }
                    count = checked(1 + (int)relative);
                }
                counts.Add(row.LineId, count);
                var total = checked(effective * count);
                if (total > MaximumLineQuantity)
                {
                    throw new InvalidDataException(
                        "The saved modifier quantity exceeds 9999 units.");
                }
                Walk(row.LineId, total, depth + 1);
            }
        }

        Walk(rootId, (int)root.Cant, 0);
        // A row not reached from the root, such as an orphan, a row in a parent loop, or an extra
        // whose base was never visited, leaves visited short and fails here.
        if (visited.Count != lines.Length)
        {
            throw new InvalidDataException("A saved modifier has no valid parent.");
        }
        return new Saved(
            root,
            bases.OrderBy(row => row.Noline).ToArray(),
            extras,
            counts);
    }
}
