/*
 * Tracks which modifier options are chosen for one product, over a nested catalog where an option
 * can open further groups. The constructor checks and rebuilds the catalog once, filling the
 * key-to-option map and the catalog order, then seeds the selection from defaults or from saved
 * keys. Each change builds a new set, swaps it in and calls Refresh, which rebuilds the ordered
 * key list, the visible steps and the set of options that may be toggled. Validation and
 * confirmation both go through PosModifiers.Validate over the ordered keys.
 */
using System.IO;

namespace OblaRo.Core;

/// <summary>A modifier group shown for selection, with the name of the option that opened it.</summary>
public sealed record PosModifierStep(PosModifierGroup Group, string ParentName);

/// <summary>Represents the state of a recursive modifier selection.</summary>
public sealed class PosModifierSelection
{
    /// <summary>
    /// Maps each option key to its option and the rebuilt group that holds it; only Normalize fills
    /// it, so entries point into the normalized catalog.
    /// </summary>
    private readonly Dictionary<string, (PosModifierGroup Group, PosModifierOption Option)> options =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Option keys in depth-first catalog order: an option's key is added before the keys in its
    /// own subgroups, and Refresh sorts SelectedKeys by it.
    /// </summary>
    private readonly List<string> order = [];
    private HashSet<string> selected = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys of options in groups that are currently shown; Toggle refuses any key outside it.
    /// </summary>
    private HashSet<string> visibleOptions = new(StringComparer.Ordinal);

    public PosModifierSelection(PosModifierCatalog catalog)
        : this(catalog, null)
    {
    }

    public PosModifierSelection(PosModifierCatalog catalog, IReadOnlyList<string>? existingKeys)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        if (catalog.ProductId <= 0) throw new ArgumentException("The modifier product is invalid.", nameof(catalog));
        // These sets and the counter are shared by every Normalize call, so key uniqueness and the
        // group cap apply across the whole tree, not per level.
        var groupKeys = new HashSet<string>(StringComparer.Ordinal);
        var optionKeys = new HashSet<string>(StringComparer.Ordinal);
        var groupCount = 0;
        // Normalize must run before the saved keys are checked, because the lookup of saved keys
        // needs the option map it fills.
        Catalog = catalog with { Groups = Normalize(catalog.Groups, 0) };

        if (existingKeys is null)
        {
            AddDefaults(Catalog.Groups, selected);
        }
        else
        {
            // Saved keys must number at most 256, each must pass ValidKey, and none may repeat
            // under ordinal comparison.
            if (existingKeys.Count > 256 || existingKeys.Any(x => !ValidKey(x)) ||
                existingKeys.Distinct(StringComparer.Ordinal).Count() != existingKeys.Count)
            {
                throw new ArgumentException("The saved modifier selection is invalid.", nameof(existingKeys));
            }

            if (existingKeys.Any(key => !options.ContainsKey(key)))
                throw new InvalidOperationException("A saved modifier is no longer available. Cancel and review this product's configuration.");
            selected = new(existingKeys, StringComparer.Ordinal);
        }

        // Refresh runs first so the visible set exists; a saved child whose parent option is not
        // saved sits in an unvisited group and is rejected.
        Refresh();
        if (existingKeys is not null && selected.Any(key => !visibleOptions.Contains(key)))
            throw new InvalidOperationException("A saved modifier no longer belongs to its selected parent. Cancel and review this product's configuration.");

        IReadOnlyList<PosModifierGroup> Normalize(IReadOnlyList<PosModifierGroup> groups, int depth)
        {
            // A non-empty list at depth 8 throws, so groups may nest at depths 0 to 7; an empty
            // list is allowed at any depth.
            if (groups is null || groups.Count > 64 || groups.Count > 0 && depth >= 8)
                throw Limits();
            var result = new List<PosModifierGroup>(groups.Count);
            foreach (var group in groups)
            {
                // The pre-increment counts groups across the whole tree, so the 65th group
                // anywhere throws.
                if (group is null || ++groupCount > 64 || !ValidKey(group.Key) ||
                    !groupKeys.Add(group.Key) || group.Options is null ||
                    group.Options.Count > 256)
                    throw Limits();
                var normalizedOptions = new List<PosModifierOption>(group.Options.Count);
                foreach (var option in group.Options)
                {
                    // The count check follows the add, so at most 256 options may exist in the
                    // whole catalog.
                    if (option is null || !ValidKey(option.Key) || !optionKeys.Add(option.Key) ||
                        optionKeys.Count > 256)
                        throw Limits();
                    order.Add(option.Key);
                    normalizedOptions.Add(option with { Groups = Normalize(option.Groups, depth + 1) });
                }

                // Options enter the map only after their group is rebuilt, so each entry holds the
                // group whose Options list contains the normalized option.
                var normalized = group with { Options = normalizedOptions.AsReadOnly() };
                foreach (var option in normalized.Options)
                    this.options.Add(option.Key, (normalized, option));
                result.Add(normalized);
            }

            return result.AsReadOnly();
        }
    }

    /// <summary>The immutable normalized modifier hierarchy.</summary>
    public PosModifierCatalog Catalog { get; }

    /// <summary>The selected options, in catalog order.</summary>
    public IReadOnlyList<string> SelectedKeys { get; private set; } = [];

    public bool IsSelected(string optionKey) =>
        optionKey is not null && selected.Contains(optionKey);

    /// <summary>Toggles an option, adding its default descendants or removing all its descendants.</summary>
    public bool Toggle(string optionKey)
    {
        // Null, hidden, unknown or locked keys return false with the selection unchanged.
        if (optionKey is null || !visibleOptions.Contains(optionKey) ||
            !options.TryGetValue(optionKey, out var found) || found.Option.Locked)
        {
            return false;
        }

        var (group, option) = found;
        // Works on a copy so that a refused change leaves the current selection untouched.
        var next = new HashSet<string>(selected, StringComparer.Ordinal);
        if (next.Contains(optionKey))
        {
            // Deselecting removes the option and every key beneath it, at any depth.
            RemoveBranch(option, next);
        }
        else
        {
            if (group.Single)
            {
                // A selected locked sibling cannot be cleared, so switching within a single-choice
                // group is refused.
                if (group.Options.Any(other => other.Key != optionKey && other.Locked && next.Contains(other.Key)))
                    return false;
                foreach (var other in group.Options)
                    if (other.Key != optionKey) RemoveBranch(other, next);
            }
            else if (group.Maximum > 0 && group.Options.Count(other => next.Contains(other.Key)) >= group.Maximum)
            {
                // Reached when Maximum is positive and already met: with Maximum 2 and two options
                // chosen, a third is refused; zero or less means no cap.
                return false;
            }

            next.Add(option.Key);
            // A newly chosen option brings in its default descendants.
            AddDefaults(option.Groups, next);
        }

        selected = next;
        Refresh();
        return true;
    }

    /// <summary>The first validation error, or <see langword="null"/> if the current selection may be confirmed.</summary>
    public string? ValidationMessage
    {
        get
        {
            // Only the three listed exception types become a message; any other exception
            // propagates.
            try { PosModifiers.Validate(Catalog, SelectedKeys); return null; }
            catch (Exception ex) when (ex is ArgumentException or InvalidDataException or InvalidOperationException)
            {
                return ex.Message;
            }
        }
    }

    /// <summary>Validates the selection before returning the selected keys.</summary>
    public IReadOnlyList<string> Confirm()
    {
        PosModifiers.Validate(Catalog, SelectedKeys);
        // Returns a new read-only array rather than the list held in SelectedKeys.
        return Array.AsReadOnly(SelectedKeys.ToArray());
    }

    private void Refresh()
    {
        // Maintain catalog order.
        SelectedKeys = Array.AsReadOnly(order.Where(selected.Contains).ToArray());
        var visible = new List<PosModifierStep>();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        // Top-level groups get an empty parent name.
        Visit(Catalog.Groups, "");
        Steps = visible.AsReadOnly();
        visibleOptions = keys;
        void Visit(IReadOnlyList<PosModifierGroup> groups, string parent)
        {
            foreach (var group in groups)
            {
                visible.Add(new PosModifierStep(group, parent));
                foreach (var option in group.Options)
                {
                    keys.Add(option.Key);
                    // An option's subgroups are visited only while it is selected, so options in
                    // unselected branches are neither shown nor toggleable.
                    if (selected.Contains(option.Key)) Visit(option.Groups, option.Name);
                }
            }
        }
    }

    public IReadOnlyList<PosModifierStep> Steps { get; private set; } = [];

    /// <summary>
    /// Recurses only into default options, so defaults under a non-default option are not added.
    /// </summary>
    private static void AddDefaults(IReadOnlyList<PosModifierGroup> groups, HashSet<string> choices)
    {
        foreach (var group in groups)
            foreach (var option in group.Options)
                if (option.Default)
                {
                    choices.Add(option.Key);
                    AddDefaults(option.Groups, choices);
                }
    }

    /// <summary>
    /// Removes the key and recurses into every child, whether selected or not.
    /// </summary>
    private static void RemoveBranch(PosModifierOption option, HashSet<string> choices)
    {
        choices.Remove(option.Key);
        foreach (var group in option.Groups)
            foreach (var child in group.Options)
                RemoveBranch(child, choices);
    }

    /// <summary>
    /// A key must be non-blank and at most 256 characters long.
    /// </summary>
    private static bool ValidKey(string key) => !string.IsNullOrWhiteSpace(key) && key.Length <= 256;

    private static InvalidDataException Limits() =>
        new("The modifier configuration exceeds the supported limits or contains repeated keys.");
}
