/*
 * Declares store contracts for restaurant areas, tables, checks and guests, layered over the
 * named-order and sale stores. Methods that change a sale take the previous SaleSnapshot and
 * return the resulting snapshot or a NamedOrderResult. Area updates and deletes take the previous
 * RestaurantArea, so callers pass the state they last read. The split and guest-payment stores
 * extend IRestaurantSaleStore, while guest check selection stands apart and can be implemented on
 * its own.
 */
namespace OblaRo.Core;

public interface IRestaurantSaleStore : INamedOrderStore, ISaleStore
{
    IReadOnlyList<RestaurantArea> ListRestaurantAreas(int station);
    RestaurantArea CreateRestaurantArea(int station, string name);
    IReadOnlyList<RestaurantTable> ListRestaurantTables(int station);
    RestaurantTable CreateRestaurantTable(int station, string areaId, string name, int seats);
    void UpdateRestaurantArea(int station, RestaurantArea previous, string name);
    void DeleteRestaurantArea(int station, RestaurantArea previous);
    SaleSnapshot ChangeRestaurantTable(SaleSnapshot previous, RestaurantTable expected, RestaurantTable replacement);
    IReadOnlyList<RestaurantCheckSummary> ListRestaurantChecks(int station);
    SaleSnapshot BindRestaurantTable(SaleSnapshot previous, RestaurantTable table, string checkName);
    SaleSnapshot AssignRestaurantGuest(SaleSnapshot previous, Guid lineId, int guest);
    /// <summary>
    /// target is optional and defaults to null.
    /// </summary>
    NamedOrderResult MoveRestaurantLine(SaleSnapshot previous, Guid lineId, RestaurantTable table, NamedOrderLink? target = null);
}

/// <summary>
/// Repeating INamedOrderStore and ISaleStore adds no members, since IRestaurantSaleStore already
/// inherits both.
/// </summary>
public interface IRestaurantSplitStore : IRestaurantSaleStore, INamedOrderStore, ISaleStore
{
    NamedOrderResult CreateRestaurantCheck(SaleSnapshot previous, RestaurantTable table, string name);
    SaleSnapshot TransferRestaurantItems(SaleSnapshot previous, RestaurantSplitSelection selection, RestaurantSplitDestination destination);
}

public interface IRestaurantGuestPaymentStore : IRestaurantSaleStore, INamedOrderStore, ISaleStore
{
    SaleSnapshot RenameRestaurantGuest(SaleSnapshot previous, int guest, string name);
    /// <summary>
    /// selectedGuest may be null.
    /// </summary>
    SaleSnapshot SplitRestaurantGuestChecks(SaleSnapshot previous, int? selectedGuest);
    SaleSnapshot CancelRestaurantGuestChecks(SaleSnapshot previous);
    RestaurantGuestCancelReadiness GetRestaurantGuestCancelReadiness(SaleSnapshot current);
    IReadOnlyList<RestaurantGuestPaymentCheck> ListRestaurantGuestChecks(SaleSnapshot current);
}

public interface IRestaurantGuestSelectionStore
{
    NamedOrderResult SelectRestaurantGuestCheck(SaleSnapshot previous, NamedOrderLink target, RestaurantGuestPaymentGroup group);
}
