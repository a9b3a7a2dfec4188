using OblaRo.Core;

namespace OblaRo.App;

/// <summary>What the named-orders list asks the sale screen to do with the chosen order.</summary>
internal enum OrderAction { Select, View, New, Recall }

/// <summary>
/// Positional record: equality compares Action and Order by value, not by reference.
/// </summary>
internal sealed record OrderRequest(OrderAction Action, NamedOrderSummary Order);
