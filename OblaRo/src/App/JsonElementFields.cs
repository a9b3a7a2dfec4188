using System.Text.Json;

namespace OblaRo.App;

/// <summary>Reads the fields of a screen request (the restaurant floor's JSON messages).</summary>
internal static class JsonElementFields
{
    /// <summary>The field as T, or the fallback when the field is missing or null.</summary>
    internal static T Json<T>(this JsonElement message, string name, T fallback) =>
        message.ValueKind == JsonValueKind.Object && message.TryGetProperty(name, out var value)
            && value.ValueKind != JsonValueKind.Null
            ? value.Deserialize<T>() ?? fallback
            : fallback;

    /// <summary>A required field as T; a missing field throws, as GetProperty does.</summary>
    internal static T Json<T>(this JsonElement message, string name) => message.GetProperty(name).Deserialize<T>()!;

    /// <summary>The field itself; a missing field throws, as GetProperty does.</summary>
    internal static JsonElement El(this JsonElement message, string name) => message.GetProperty(name);
}
