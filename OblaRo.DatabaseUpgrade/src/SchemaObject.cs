/*
 * Immutable records describe database schema objects: keys, indexes, triggers, constraints and
 * generic objects, each carrying a definition hash and meant for System.Text.Json serialization.
 * Trigger positions go through a custom converter that accepts any JSON number equal to an
 * in-range whole value and rejects everything else.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OblaRo.DatabaseUpgrade;

public sealed record SchemaKey
{
    public required string Name { get; init; }

    public required string[] Columns { get; init; }

    public required string DefinitionHash { get; init; }
}

public sealed record SchemaIndex
{
    public required string Name { get; init; }

    public required string[] Columns { get; init; }

    public required bool Unique { get; init; }

    public required bool Descending { get; init; }

    public required bool Inactive { get; init; }

    public required string? Expression { get; init; }

    public required string DefinitionHash { get; init; }
}

public sealed record SchemaTrigger
{
    public required string Name { get; init; }

    public required int TriggerType { get; init; }

    /// <summary>
    /// The converter lets a stored position such as 5.0 load as 5 instead of being rejected by the
    /// default integer handling.
    /// </summary>
    [JsonConverter(typeof(SchemaOrdinalConverter))]
    public required int Position { get; init; }

    public required bool Inactive { get; init; }

    public required string[] Columns { get; init; }

    public required string DefinitionHash { get; init; }
}

public sealed record SchemaConstraint
{
    public required string Name { get; init; }

    public required string Kind { get; init; }

    public required string[] Columns { get; init; }

    public required string ReferencedTable { get; init; }

    public required string[] ReferencedColumns { get; init; }

    public required string? UpdateRule { get; init; }

    public required string? DeleteRule { get; init; }

    public required string? MatchOption { get; init; }

    public required string DefinitionHash { get; init; }
}

public sealed record SchemaObject
{
    public required string Kind { get; init; }

    public required string Name { get; init; }

    public required string DefinitionHash { get; init; }

    /// <summary>
    /// The empty-array default means JSON without dependencies still loads, unlike the required
    /// members.
    /// </summary>
    public string[] Dependencies { get; init; } = [];
}

internal sealed class SchemaOrdinalConverter : JsonConverter<int>
{
    public override int Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        // Strings, nulls and other tokens are refused, even when they hold digits.
        if (reader.TokenType is not JsonTokenType.Number)
        {
            throw new JsonException("Schema ordinal must be an integer.");
        }

        // Plain integer literals take this path.
        if (reader.TryGetInt32(out int ordinal))
        {
            return ordinal;
        }

        decimal value;
        // A number such as 7.0 parses as decimal 7, equals its truncation and is in range, so 7 is
        // returned; 7.5 or 3000000000 reach the exception below.
        if (reader.TryGetDecimal(out value)
            && value == decimal.Truncate(value)
            && value >= int.MinValue
            && value <= int.MaxValue)
        {
            return decimal.ToInt32(value);
        }

        throw new JsonException("Schema ordinal must be an exact in-range integer.");
    }

    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
    {
        // Output is always in plain integer form, so a value read as 7.0 is written back as 7.
        writer.WriteNumberValue(value);
    }
}
