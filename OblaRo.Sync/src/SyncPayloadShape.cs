using System.Text.Json;
using System.Text.Json.Nodes;

namespace OblaRo.Sync;

/// <summary>
/// The field structure of an outbound payload for the diagnostic trace: every name is kept and
/// every value is replaced by its JSON kind, so no business value reaches the trace.
/// </summary>
public static class SyncPayloadShape
{
    public static string Describe<T>(T payload) =>
        Shape(JsonSerializer.SerializeToNode(payload))?.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) ?? "null";

    private static JsonNode? Shape(JsonNode? node) => node switch
    {
        JsonObject value => new JsonObject(value.Select(x => KeyValuePair.Create(x.Key, Shape(x.Value)))),
        // A list keeps its length but only the shape of its first element.
        JsonArray value => new JsonArray(value.Count == 0 ? [] : [Shape(value[0]), JsonValue.Create("×" + value.Count)]),
        JsonValue value => JsonValue.Create("@" + value.GetValueKind().ToString().ToLowerInvariant()),
        _ => null
    };
}
