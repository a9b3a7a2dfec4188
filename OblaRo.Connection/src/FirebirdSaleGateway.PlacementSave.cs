using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway
{
    /// <summary>
    /// Applies a prepared restaurant catalog placement. The current state is rebuilt inside the
    /// write transaction: a state already at the plan's after-hash is a committed earlier attempt,
    /// and any state other than its before-hash is refused.
    /// </summary>
    private async Task<int> SaveRestaurantPlacementAsync(StationMaintenance operation, RestaurantCatalogPlacement placement,
        int? assigned, Action<int> prepared, CancellationToken cancellation)
    {
        // The placement is validated before any connection opens.
        placement.Validate();
        // A previously assigned id must be this placement's result; otherwise the saved attempt
        // belongs to another record.
        if (assigned is not null && assigned.Value != placement.ResultId)
            throw new SaleConflictException("The saved restaurant change identifies another record.");
        await using var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            // A write transaction that waits at most 5 seconds for locks. A lock still held after
            // that surfaces as an FbException and is rethrown as an IOException.
            await using var tx = db.BeginTransaction(new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion | FbTransactionBehavior.Write | FbTransactionBehavior.Wait,
                WaitTimeout = TimeSpan.FromSeconds(5)
            });
            // The cashier is rechecked inside the transaction, so access removed since preparing
            // stops the write.
            if (await Count(db, tx, "SELECT COUNT(*) FROM EMPLOYEE WHERE ID=@value AND POS=1", operation.Cashier, cancellation) != 1)
                throw new SaleConflictException("This cashier no longer has access to station maintenance.");
            // The state is rebuilt from the database in this transaction rather than taken from
            // the prepared placement.
            var plan = await PlacementPlanAsync(db, tx, placement.SubjectId, placement.Action, placement.DepartmentId,
                placement.SectionId, placement.ParentItemId, placement.ModifierClassId, true, placement.Option, cancellation);
            var current = PlacementHash(plan.Before);
            // The after-hash already holds: an earlier attempt committed. The result is reported
            // and nothing is written, so repeating is harmless.
            if (current == placement.AfterHash) { prepared(placement.ResultId); await tx.RollbackAsync(cancellation); return placement.ResultId; }
            if (current != placement.BeforeHash)
                throw new SaleConflictException("The restaurant catalog changed since this change was prepared. Prepare it again.");
            // Exactly one row must change. A missing subject, or a missing MODIFIER row in the
            // INSERT ... SELECT, gives zero.
            await using (var write = PlacementWrite(db, tx, placement))
                if (await write.ExecuteNonQueryAsync(cancellation) != 1)
                    throw new SaleConflictException("The restaurant catalog did not accept exactly one change.");
            // The state is re-read in the same transaction, and commit happens only when it gives
            // the prepared after-hash.
            var after = await PlacementPlanAsync(db, tx, placement.SubjectId, placement.Action, placement.DepartmentId,
                placement.SectionId, placement.ParentItemId, placement.ModifierClassId, true, placement.Option, cancellation);
            if (PlacementHash(after.Before) != placement.AfterHash)
                throw new SaleConflictException("The restaurant change did not produce its prepared result.");
            // prepared runs before the commit. The last cancellation check follows it, and the
            // commit takes no token so it is not cut off midway.
            prepared(placement.ResultId);
            cancellation.ThrowIfCancellationRequested();
            await tx.CommitAsync(CancellationToken.None);
            return placement.ResultId;
        }
        catch (FbException) { throw new IOException("The restaurant change was not confirmed. Check the catalog before repeating it."); }
    }

    /// <summary>The one-row write each placement action makes.</summary>
    private static FbCommand PlacementWrite(FbConnection db, FbTransaction tx, RestaurantCatalogPlacement placement)
    {
        FbCommand command;
        switch (placement.Action)
        {
            case RestaurantCatalogAction.ShowDepartment:
                command = new FbCommand("UPDATE DPTO SET VIEWPOS=1 WHERE ID=@id", db, tx);
                break;
            case RestaurantCatalogAction.ShowSection:
                command = new FbCommand("UPDATE SECTION SET VIEW_POS=1 WHERE ID=@id", db, tx);
                break;
            case RestaurantCatalogAction.MoveItem:
                command = new FbCommand("UPDATE ITEMS SET DPTO=@department,SECTION=@section,USERS=999 WHERE ID=@id", db, tx);
                command.Parameters.Add("@department", FbDbType.Integer).Value = placement.DepartmentId;
                command.Parameters.Add("@section", FbDbType.Integer).Value = placement.SectionId;
                break;
            case RestaurantCatalogAction.LinkModifierClass:
                command = new FbCommand("INSERT INTO ITEMS_MODI(IDITEM,IDMODIFIER,DESCRIP) SELECT @parent,ID,DESCRIP FROM MODIFIER WHERE ID=@id", db, tx);
                command.Parameters.Add("@parent", FbDbType.Integer).Value = placement.ParentItemId;
                break;
            case RestaurantCatalogAction.AddModifierItem:
            {
                // Values() must line up with PlacementOptionColumns by position.
                var values = (placement.Option ?? throw new SaleConflictException("The modifier option is missing.")).Values();
                command = new FbCommand("INSERT INTO TOMODIFIER(" + string.Join(",", PlacementOptionColumns) + ") VALUES(" +
                    string.Join(",", PlacementOptionColumns.Select((_, i) => "@p" + i)) + ")", db, tx);
                for (var i = 0; i < PlacementOptionColumns.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, (object?)values[i] ?? DBNull.Value);
                // This case returns early because its insert has no @id parameter.
                command.CommandTimeout = 5;
                return command;
            }
            default: throw new ArgumentException("Choose a supported restaurant change.");
        }
        // Every other case filters on @id, the placement's subject.
        command.Parameters.Add("@id", FbDbType.Integer).Value = placement.SubjectId;
        command.CommandTimeout = 5;
        return command;
    }

    /// <summary>
    /// A queued placement from a station: the back office is backed up and synchronization
    /// paused before the change is applied through the same checked path.
    /// </summary>
    public async Task<int> ImportCatalogPlacementAsync(RestaurantCatalogPlacement expected, int? assigned, Func<CancellationToken, Task> backup,
        Action<int> prepared, Func<CancellationToken, Task> pause, StationMaintenance operation, CancellationToken ct = default)
    {
        // Backup, then pause, then save. A failing backup or pause throws before any write.
        await backup(ct);
        await pause(ct);
        return await SaveRestaurantPlacementAsync(operation, expected, assigned, prepared, ct);
    }

    /// <summary>
    /// Stores a detected PINPAD address on the station whose PINPAD serial is still the expected
    /// one; an address already stored ends without writing.
    /// </summary>
    private async Task WriteJalreraSettingsAsync(FbConnection db, int station, string expectedSerial, string address,
        CancellationToken cancellation, int? cashier, bool codePay = false)
    {
        // A null address becomes empty and is refused. The 40-character limit matches the
        // VarChar(40) parameter.
        address = (address ?? "").Trim();
        if (address.Length is < 1 or > 40) throw new ArgumentException("A detected PINPAD address is required.");
        await using var tx = await db.BeginTransactionAsync(cancellation);
        // A null cashier skips the access check.
        if (cashier is not null && await Count(db, tx, "SELECT COUNT(*) FROM EMPLOYEE WHERE ID=@value AND POS=1", cashier.Value, cancellation) != 1)
            throw new SaleConflictException("This cashier no longer has access to station maintenance.");
        // For CodePay, both the locked read and the update are limited to PROCESSOR 2 stations.
        var processor = codePay ? " AND PROCESSOR=2" : "";
        // WITH LOCK holds the station row for the compare and the update. No row means the serial
        // changed or, for CodePay, the station is not PROCESSOR 2.
        await using (var target = new FbCommand("SELECT IPADDRESS FROM STATION WHERE ID=@station AND TRIM(SNPAX)=@serial" + processor + " WITH LOCK", db, tx) { CommandTimeout = 5 })
        {
            target.Parameters.Add("@station", FbDbType.Integer).Value = station;
            target.Parameters.Add("@serial", FbDbType.VarChar, 40).Value = expectedSerial.Trim();
            var current = await target.ExecuteScalarAsync(cancellation);
            if (current is null) throw new SaleConflictException("The station PINPAD serial changed. Reload its settings.");
            // The same address is already stored: roll back without writing.
            if (Convert.ToString(current, CultureInfo.InvariantCulture)?.Trim() == address) { await tx.RollbackAsync(cancellation); return; }
        }
        await using var command = new FbCommand("UPDATE STATION SET IPADDRESS=@address WHERE ID=@station AND TRIM(SNPAX)=@serial" + processor, db, tx) { CommandTimeout = 5 };
        command.Parameters.Add("@address", FbDbType.VarChar, 40).Value = address;
        command.Parameters.Add("@station", FbDbType.Integer).Value = station;
        command.Parameters.Add("@serial", FbDbType.VarChar, 40).Value = expectedSerial.Trim();
        // The update repeats the serial filter, and exactly one row must change.
        if (await command.ExecuteNonQueryAsync(cancellation) != 1) throw new SaleConflictException("The station PINPAD serial changed. Reload its settings.");
        await tx.CommitAsync(cancellation);
    }

    /// <summary>The CodePay terminal address lives in the same STATION columns, on a CodePay (PROCESSOR 2) station.</summary>
    private async Task SaveCodePayAddressAsync(int station, string expectedSerial, string address, CancellationToken cancellation, int? cashier)
    {
        try
        {
            await using var db = NewConnection(main);
            await db.OpenAsync(cancellation);
            await WriteJalreraSettingsAsync(db, station, expectedSerial, address, cancellation, cashier, codePay: true);
        }
        catch (FbException)
        {
            throw new IOException("The station CodePay setting was not confirmed. Check its setup before trying again.");
        }
    }
}
