/*
 * Checks a customer's choice of modifier option keys against a product's modifier tree and turns
 * that choice into order detail lines. In the tree, groups hold options and each option can hold
 * further groups. Defaults walks only the default options to build the preset selection. Validate
 * checks both the catalog limits and the selection, and returns the chosen options depth-first
 * with their parent option's key. CreateLines depends on that order, because each option's parent
 * line must already exist when the option is numbered.
 */
using System.Data;

namespace OblaRo.Core;

public sealed record PosModifierOption(
    string Key,
    int ItemId,
    string Code,
    string Name,
    decimal Price,
    decimal Cost,
    int Tax1,
    int Tax2,
    int Tax3,
    bool Default,
    bool Locked,
    string Image,
    IReadOnlyList<PosModifierGroup> Groups);

public sealed record PosModifierGroup(
    string Key,
    int Id,
    string Name,
    int Minimum,
    int Maximum,
    bool Single,
    bool AutoAdvance,
    IReadOnlyList<PosModifierOption> Options)
{
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public short? XtraAdons { get; init; }
}

public sealed record PosModifierCatalog(int ProductId, IReadOnlyList<PosModifierGroup> Groups)
{
    /// <summary>
    /// Validate rejects this catalog because its ProductId is 0.
    /// </summary>
    public static PosModifierCatalog Empty { get; } = new(0, []);
}

public static class PosModifiers
{
    public static IReadOnlyList<string> Defaults(PosModifierCatalog catalog)
    {
        var result = new List<string>();
        // Depth starts at 0, so nine levels (0 to 8) are allowed and a tenth throws. Only the
        // groups under default options are visited.
        void Visit(IReadOnlyList<PosModifierGroup> groups, int depth)
        {
            if (depth > 8) throw new InvalidDataException("The modifier configuration is too deeply nested.");
            foreach (var group in groups)
                foreach (var option in group.Options.Where(x => x.Default))
                {
                    result.Add(option.Key);
                    Visit(option.Groups, depth + 1);
                }
        }
        Visit(catalog.Groups, 0);
        return result.AsReadOnly();
    }

    public static IReadOnlyList<(PosModifierOption Option, string Parent)> Validate(
        PosModifierCatalog catalog,
        IReadOnlyList<string> selected)
    {
        // The selection must hold at most 256 distinct, non-blank keys of up to 256 characters
        // each, for a product with a positive id.
        if (catalog.ProductId <= 0 || selected.Count > 256 || selected.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 256)
            || selected.Distinct(StringComparer.Ordinal).Count() != selected.Count)
            throw new ArgumentException("The modifier selection is invalid.");
        var choices = selected.ToHashSet(StringComparer.Ordinal);
        var accepted = new List<(PosModifierOption Option, string Parent)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        Visit(catalog.Groups, "", 0);
        // Options are visited only under chosen parents, so a key under an unselected option, or
        // one missing from the catalog, never enters seen and fails here.
        if (!seen.SetEquals(choices)) throw new InvalidOperationException("A selected option no longer belongs to this product.");
        return accepted.AsReadOnly();

        void Visit(IReadOnlyList<PosModifierGroup> groups, string parent, int depth)
        {
            if (depth > 8 || groups.Count > 64) throw new InvalidDataException("The modifier configuration exceeds the supported limits.");
            foreach (var group in groups)
            {
                const decimal CashMaximum = 999999.99m;
                // A Maximum of 0 means no upper bound. For example, Minimum 1 with Maximum 0
                // accepts three chosen options, but Minimum 2 with Maximum 1 is a bad
                // configuration.
                if (group.Minimum < 0 || group.Maximum < 0 || (group.Maximum > 0 && group.Minimum > group.Maximum)
                    || (group.Single && group.Minimum > 1) || group.Options.Count > 256
                    || group.Options.Select(x => x.Key).Distinct(StringComparer.Ordinal).Count() != group.Options.Count)
                    throw new InvalidDataException($"Review the selection limits for {group.Name}.");
                var chosen = group.Options.Where(x => choices.Contains(x.Key)).ToArray();
                if (chosen.Length < group.Minimum || group.Single && chosen.Length > 1 || group.Maximum > 0 && chosen.Length > group.Maximum)
                    throw new InvalidOperationException($"Review your choices for {group.Name}.");
                // A locked option must be selected exactly when it is a default, so it can be
                // neither removed nor added.
                foreach (var option in group.Options)
                    if (option.Locked && choices.Contains(option.Key) != option.Default)
                        throw new InvalidOperationException($"The preset option {option.Name} cannot be changed.");
                foreach (var option in chosen)
                {
                    // seen.Add fails if the same key appears twice anywhere in the tree. Price
                    // must equal its Pos01Calculator.Numeric value at 2 places, and each tax flag
                    // must be 0 or 1.
                    if (!seen.Add(option.Key) || option.ItemId <= 0 || option.Price < 0 || option.Price > CashMaximum
                        || option.Cost < 0 || option.Price != Pos01Calculator.Numeric(option.Price, 2)
                        || new[] { option.Tax1, option.Tax2, option.Tax3 }.Any(x => x is < 0 or > 1))
                        throw new InvalidDataException("The modifier configuration is invalid.");
                    accepted.Add((option, parent));
                    Visit(option.Groups, option.Key, depth + 1);
                }
            }
        }
    }

    public static IReadOnlyList<DetailLine> CreateLines(
        DetailLine root,
        int firstNumber,
        PosModifierCatalog catalog,
        IReadOnlyList<string> selected)
    {
        // The root must be this product's line and have a Deli value of 0.
        if (root.Id != catalog.ProductId || root.Deli != 0)
            throw new InvalidOperationException("These modifiers do not belong to this product.");
        var options = Validate(catalog, selected);
        // The root line gets firstNumber as both its Noline and its Nparent, so it is its own
        // parent.
        var parent = root with { Noline = firstNumber, Nparent = firstNumber, ModifierRootId = root.LineId };
        var lines = new List<DetailLine> { parent };
        // Top-level options carry the parent key "", which maps them to the root line.
        var numbers = new Dictionary<string, DetailLine>(StringComparer.Ordinal) { [""] = parent };
        foreach (var (option, parentKey) in options)
        {
            // This lookup succeeds because Validate lists every parent before its children.
            var parentLine = numbers[parentKey];
            // Lines are numbered one after another. With firstNumber 10, the root is 10 and the
            // first two options are 11 and 12. The checked addition throws on overflow. Routing
            // fields such as kitchen and department are copied from the root.
            var line = new DetailLine
            {
                Id = option.ItemId, Barcode = option.Code, Descrip = $"> {option.Name}",
                Price = option.Price, Vprice = option.Price, Price1 = option.Price, Cost = option.Cost,
                Cant = 1m, Qty = 1m, Qtymulti = 1, Totitem = 1, Nosaver = 1, Apladj = 1m,
                Tax1 = option.Tax1, Tax2 = option.Tax2, Tax3 = option.Tax3,
                Typetrans = root.Typetrans, Refund = root.Refund, RestaurantGuest = root.RestaurantGuest,
                Depart = root.Depart, Section = root.Section, Category = root.Category, Kitchen = root.Kitchen,
                Bar = root.Bar, Imagen = option.Image, Noline = checked(firstNumber + lines.Count),
                Nparent = parentLine.Noline, ModifierRootId = root.LineId, ModifierParentId = parentLine.LineId,
                ModifierOptionKey = option.Key
            };
            numbers.Add(option.Key, line);
            lines.Add(line);
        }
        return lines.AsReadOnly();
    }
}
