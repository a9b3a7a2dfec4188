using OblaRo.Core;

namespace OblaRo.App;

/// <summary>
/// Positional record: equality compares Action and Order by value, not by reference.
/// </summary>
internal sealed record OrderRequest(OrderAction Action, NamedOrderSummary Order);
