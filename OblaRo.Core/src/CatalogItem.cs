/*
 * Holds one catalog entry as an immutable, case-sensitive map of field names to string values,
 * plus optional original values; reads parse text numbers in invariant culture, and Set returns a
 * changed copy after checking the name against CatalogItemRules.Fields.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json.Serialization;

namespace OblaRo.Core;

public sealed record CatalogItemField(string Name, string Title, string Group, CatalogFieldKind Kind, int Length = 0, int Scale = 0, bool ReadOnly = false, decimal Maximum = 32767);

public sealed class CatalogItem
{
    public IReadOnlyDictionary<string, string> Values { get; }
    public IReadOnlyDictionary<string, string>? OriginalValues { get; }

    [JsonConstructor]
    public CatalogItem(IReadOnlyDictionary<string, string> values, IReadOnlyDictionary<string, string>? originalValues = null)
    {
        // Copying into a new ordinal dictionary means later changes to the caller's map don't
        // reach this item.
        Values = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(values, StringComparer.Ordinal));
        OriginalValues = originalValues is null ? null : new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(originalValues, StringComparer.Ordinal));
    }
    [JsonIgnore] public int Id => (int)Number("ID");
    public string Text(string name) => Values.TryGetValue(name, out var value) ? value : "";
    /// <summary>
    /// A missing or empty field reads as 0; "12.5" parses to 12.5 in any culture, while non-numeric
    /// text throws.
    /// </summary>
    public decimal Number(string name) => Text(name).Length == 0 ? 0 : decimal.Parse(Text(name), CultureInfo.InvariantCulture);
    public CatalogItem Set(string name, string value)
    {
        // Single throws unless exactly one field has this name, so an unknown name fails before
        // any copy is made.
        _ = CatalogItemRules.Fields.Single(x => x.Name == name);
        var values = Values.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
        values[name] = value;
        // OriginalValues is carried over unchanged, so the copy keeps the same baseline.
        return new CatalogItem(values, OriginalValues);
    }
}
