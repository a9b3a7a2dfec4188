/*
 * Immutable records bundling what the restaurant WPF screens show: areas, tables, check summaries
 * and the current sale; a catalog tree paired with one product page; and payment amounts,
 * permissions and tickets.
 */
using System.Collections.Generic;
using OblaRo.Core;

namespace OblaRo.Wpf;
internal sealed record RestaurantWorkspaceView(
    IReadOnlyList<RestaurantArea> Areas,
    IReadOnlyList<RestaurantTable> Tables,
    IReadOnlyList<RestaurantCheckSummary> Checks,
    SaleSnapshot Sale);
internal sealed record RestaurantMenuPage(
    RestaurantCatalogTree Tree,
    RestaurantProductPage Page);
internal sealed record RestaurantPaymentView(
    SaleSnapshot Sale,
    decimal CashDue,
    decimal CardDue,
    decimal CashAmount,
    decimal CardAmount,
    bool CanCash,
    bool CanCard,
    bool CanSplit,
    bool CanClear,
    int Parts,
    int SelectedTicket,
    IReadOnlyList<RestaurantPaymentTicket> Tickets,
    bool Uncertain)
{
    /// <summary>
    /// These init-only members sit outside the positional constructor, so a view built without an
    /// object initializer leaves them false or null.
    /// </summary>
    public bool CanContinueCard { get; init; }
    public bool CanSplitByGuest { get; init; }
    public bool CanSwitchGuest { get; init; }
    /// <summary>
    /// Defaults to an empty list when no initializer sets it.
    /// </summary>
    public IReadOnlyList<RestaurantGuestPaymentCheck> GuestChecks { get; init; } = [];
    public string? GuestChecksError { get; init; }
    public RestaurantGuestPaymentGroup? GuestGroup { get; init; }
    public string? GuestSwitchReason { get; init; }
    public bool CanCancelGuestSplit { get; init; }
    public string? GuestCancelReason { get; init; }
}
