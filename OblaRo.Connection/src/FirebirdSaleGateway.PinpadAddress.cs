/*
 * Stores a detected IPv4 address as a station's PINPAD address inside one transaction. It can
 * first confirm that the cashier still has station maintenance access. It then locks the station
 * row, matched by serial and a TCP comm type, and leaves it alone when the address is unchanged.
 * Otherwise it updates the row and commits.
 */
using FirebirdSql.Data.FirebirdClient;
using System.Net;
using System.Net.Sockets;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway : IAccountPaymentGateway, ICatalogItemGateway, ICommercialCloseGateway, ICommercialSaleGateway, IPaidOutGateway, ICommercialRecoveryGateway, ILegacyNamedOrderGateway, IStationMaintenanceGateway
{
    public async Task ImportStationPinpadIpv4Async(string address, string expectedSerial, int station, int? cashier, CancellationToken cancellation)
    {
        // TryParse also accepts IPv6 text such as "::1", so the family check is what limits input
        // to IPv4.
        if (!IPAddress.TryParse(address, out IPAddress? value) || value.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new ArgumentException("A detected IPv4 address is required.");
        }
        await using FbConnection db = NewConnection(main);
        await db.OpenAsync(cancellation); await using var tx = await db.BeginTransactionAsync(cancellation);
        // A null cashier skips the access check; otherwise exactly one matching employee row must
        // exist.
        if (cashier is not null && await Count(db, tx, "SELECT COUNT(*) FROM EMPLOYEE WHERE ID=@value AND POS=1", cashier.Value, cancellation) != 1)
            throw new SaleConflictException("This cashier no longer has access to station maintenance.");
        // WITH LOCK holds the matched row for this transaction, so it cannot change between this
        // read and the update below.
        await using (var target = new FbCommand("SELECT IPADDRESS FROM STATION WHERE ID=@station AND TRIM(SNPAX)=@serial AND UPPER(TRIM(COMMTYPE))='TCP' WITH LOCK", db, tx))
        {
            target.Parameters.Add("@station", FbDbType.Integer).Value = station;
            target.Parameters.Add("@serial", FbDbType.VarChar).Value = expectedSerial;
            object? current = await target.ExecuteScalarAsync(cancellation);
            // Null means no row matched the station, the trimmed serial and TCP together.
            if (current is null) throw new SaleConflictException("The station PINPAD serial changed. Reload its settings.");
            if (Convert.ToString(current)?.Trim() == value.ToString()) { await tx.RollbackAsync(cancellation); return; }
        }
        await using var command = new FbCommand("UPDATE STATION SET IPADDRESS=@ip WHERE ID=@station AND TRIM(SNPAX)=@serial AND UPPER(TRIM(COMMTYPE))='TCP'", db, tx);
        command.Parameters.Add("@ip", FbDbType.VarChar, 15).Value = value.ToString();
        command.Parameters.Add("@station", FbDbType.Integer).Value = station;
        command.Parameters.Add("@serial", FbDbType.VarChar).Value = expectedSerial;
        // The update repeats the locked read's filter, so anything other than one affected row is
        // reported as a conflict.
        if (await command.ExecuteNonQueryAsync(cancellation) != 1) throw new SaleConflictException("The station PINPAD serial changed. Reload its settings.");
        await tx.CommitAsync(cancellation);
    }
}
