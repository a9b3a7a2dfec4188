/*
 * Creates the catalog item save table and guards catalog operations with the shared posting lease.
 */
using OblaRo.Core;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace OblaRo.Storage;
public sealed partial class SqliteSaleStore
{
    /// <summary>
    /// The partial unique index allows only one state-0 row per station.
    /// </summary>
    private static void InitializeCatalogItems(SqliteConnection db) => Execute(db,null,"""
    CREATE TABLE IF NOT EXISTS catalog_item_save (
      id TEXT PRIMARY KEY,station INTEGER NOT NULL,cashier INTEGER NOT NULL,state INTEGER NOT NULL,
      payload TEXT NOT NULL,content_hash TEXT NOT NULL,created_ticks INTEGER NOT NULL);
    CREATE UNIQUE INDEX IF NOT EXISTS catalog_item_save_pending ON catalog_item_save(station) WHERE state=0;
    """);

    public IDisposable AcquireCatalogItemLease(Guid id)
    {
        // The lease is shared and not tied to this id.
        if(id==Guid.Empty)throw new ArgumentException("The catalog operation is missing.");
        return AcquirePostingLease();
    }
}
