/*
 * An IOException that carries optional table, field and stage labels, each defaulting to an empty
 * string.
 */
namespace OblaRo.Core;
public sealed class CloseoutQueueApplyException(string message, string table = "", string field = "", string stage = "") : IOException(message) { public string Table { get; } = table; public string Field { get; } = field; public string Stage { get; } = stage; }
