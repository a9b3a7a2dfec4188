/*
 * Small immutable records for a placement save result and for central areas and tables.
 */
namespace OblaRo.Core;

public sealed record RestaurantCatalogPlacementSave(Guid OperationId, bool Completed, bool Queued, string Summary);
public sealed record RestaurantCentralArea(string Id, string Name, bool Deleted);
public sealed record RestaurantCentralTable(string Id, string AreaId, string Name, int Seats, bool Deleted);
