/*
 * Declares the station maintenance operations: PINPAD IPv4 import and catalog placement import.
 */
namespace OblaRo.Core;

public interface IStationMaintenanceGateway
{
    /// <summary>
    /// The token defaults only here; the shown implementation takes it without a default.
    /// </summary>
    Task ImportStationPinpadIpv4Async(string address, string expectedSerial, int station, int? cashier, CancellationToken ct = default);
    Task<int> ImportCatalogPlacementAsync(RestaurantCatalogPlacement expected, int? assigned, Func<CancellationToken, Task> backup, Action<int> prepared, Func<CancellationToken, Task> pause, StationMaintenance operation, CancellationToken ct = default);
}
