using Microsoft.Data.Sqlite;

namespace OblaRo.Storage.Tests;

public sealed class SyncSqliteSchemaTests
{
    private static SqliteConnection Open(string path)
    {
        // Pooling is off so that disposing the connection releases the file and TempFolder can
        // delete it.
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        db.Open();
        return db;
    }

    private static void Run(SqliteConnection db, string sql)
    {
        using var command = db.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    [Fact]
    public void OlderJournalsAreUpgradedInPlaceAndOnlyOnce()
    {
        using var folder = new TempFolder();
        using var db = Open(folder.File("sync.sqlite"));
        Run(db, """
            CREATE TABLE sale_inbox (id INTEGER PRIMARY KEY, target_id TEXT NOT NULL, number TEXT NOT NULL, UNIQUE(target_id,number));
            CREATE INDEX sale_inbox_target ON sale_inbox(target_id);
            INSERT INTO sale_inbox VALUES(7,'T','03-00000001');
            CREATE TABLE catalog_inbox (operation_id TEXT PRIMARY KEY);
            """);

        SyncSqliteSchema.RemoveBusinessNumberUniqueness(db, "sale_inbox");
        // The second call must do nothing to a table that is already upgraded.
        SyncSqliteSchema.RemoveBusinessNumberUniqueness(db, "sale_inbox");
        // The same business number may now arrive twice; the old row and its index stay.
        Run(db, "INSERT INTO sale_inbox VALUES(8,'T','03-00000001')");
        using (var check = db.CreateCommand())
        {
            // Row 7 surviving and the index still being present show that the upgrade kept
            // existing data and indexes.
            check.CommandText = "SELECT (SELECT COUNT(*) FROM sale_inbox WHERE rowid=7),(SELECT COUNT(*) FROM sqlite_master WHERE name='sale_inbox_target')";
            using var reader = check.ExecuteReader();
            reader.Read();
            Assert.Equal((1L, 1L), (reader.GetInt64(0), reader.GetInt64(1)));
        }

        SyncSqliteSchema.AddReceiptColumn(db, "catalog_inbox");
        // Repeated on purpose: adding the column a second time must not fail.
        SyncSqliteSchema.AddReceiptColumn(db, "catalog_inbox");
        // Succeeds only if the acknowledgement column now exists.
        Run(db, "INSERT INTO catalog_inbox(operation_id,acknowledgement) VALUES('a','{}')");

        // Each upgrade refuses tables it does not accept, including a name carrying SQL, with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => SyncSqliteSchema.AddReceiptColumn(db, "sale_inbox; DROP TABLE x"));
        Assert.Throws<ArgumentException>(() => SyncSqliteSchema.RemoveBusinessNumberUniqueness(db, "catalog_inbox"));
    }
}
