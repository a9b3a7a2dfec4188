/*
 * Raises each counter column of the single-row SEQ table, inside the caller's transaction, so it
 * is at least the largest ID of the copied table it is named after. An empty SEQ table leaves
 * everything unchanged, and more than one row is rejected. Each matching column gets one MAX(ID)
 * query and one conditional update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.Sync;

static class FreshReplicaSequences
{
    internal static async Task RaiseCatalogCountersAsync(
        FbConnection local,
        FbTransaction transaction,
        IReadOnlyCollection<string> copiedTables,
        CancellationToken cancellation)
    {
        // Zero rows means there are no counters to raise, so the method returns; several rows
        // throw, because the update below would change every row.
        await using (var count = SyncFirebird.Command(local, transaction, "SELECT COUNT(*) FROM SEQ"))
            switch (Convert.ToInt32(await count.ExecuteScalarAsync(cancellation)))
            {
                case 1: break;
                case 0: return;
                default: throw new SyncReviewException("The new replica sequence row is invalid.");
            }

        var sequenceColumns = await SyncFirebird.ColumnsAsync(local, transaction, "SEQ", cancellation);
        // Only stored integer columns (type codes 7, 8 or 16, scale 0) whose name is one of the
        // copied tables count as counters.
        foreach (var counter in sequenceColumns.Where(
            x => !x.Computed && (x.Type is 7 or 8 or 16) && x.Scale == 0
                 && copiedTables.Contains(x.Name)))
        {
            var sourceColumns = await SyncFirebird.ColumnsAsync(local, transaction, counter.Name, cancellation);
            // A table without an integer ID column is skipped and its counter stays as it is.
            if (!sourceColumns.Any(x => x.Name is "ID" && x.Type is 7 or 8 or 16 && x.Scale == 0))
                continue;

            await using var maximum = SyncFirebird.Command(
                local, transaction, "SELECT COALESCE(MAX(ID),0) FROM " + SyncFirebird.Quote(counter.Name));
            // An empty table gives a null MAX(ID), which COALESCE turns into 0.
            var value = Convert.ToInt64(await maximum.ExecuteScalarAsync(cancellation));
            // The update only raises the counter. With SEQ at 40 and MAX(ID) 57 it writes 57, and
            // with SEQ at 90 it keeps 90. A null counter is compared as 0.
            await using var update = SyncFirebird.Command(
                local, transaction,
                "UPDATE SEQ SET " + SyncFirebird.Quote(counter.Name)
                    + "=@value WHERE COALESCE(" + SyncFirebird.Quote(counter.Name) + ",0)<@value");
            update.Parameters.Add("@value", FbDbType.BigInt).Value = value;
            await update.ExecuteNonQueryAsync(cancellation);
        }
    }
}
