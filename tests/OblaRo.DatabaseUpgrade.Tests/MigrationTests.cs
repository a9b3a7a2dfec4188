using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace OblaRo.DatabaseUpgrade.Tests;

/// <summary>
/// Scratch supplies the root folder and the Firebird databases, and removes them on Dispose.
/// </summary>
public sealed class MigrationTests : IDisposable
{
    private readonly Scratch scratch = new();
    public void Dispose() => scratch.Dispose();

    /// <summary>
    /// Every migration here allows the Server and Register roles and names a single target.
    /// </summary>
    private static SchemaMigration Migration(string id, string engine, string target, params MigrationOperation[] operations) =>
        new(id, engine, ["Server", "Register"], [target], [], operations);

    /// <summary>
    /// Only a "Versioned" plan passes validation; the first invalid plan below differs from this
    /// one only in that name.
    /// </summary>
    private static MigrationPlan Plan(params SchemaMigration[] migrations) => new("Versioned", 1, true, migrations);

    private static MigrationOperation AddText(string table, string column, int length = 40) =>
        new("AddColumn", table, [new MigrationColumn(column, "Text", length)]);

    /// <summary>
    /// result.json in the backup root records how the run ended.
    /// </summary>
    private static string State(string backupRoot) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(backupRoot, "result.json"))).RootElement.GetProperty("State").GetString()!;

    [Fact]
    public void SqliteMigrationsApplyOnceAfterABackupAndAreJournaled()
    {
        var file = Path.Combine(scratch.Root, "LOCAL.sqlite");
        // Without pooling, disposing the connection closes the file, so the engine and the
        // clean-up can copy or delete it.
        var connection = new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString();
        using (var db = new SqliteConnection(connection))
        {
            db.Open();
            using var create = db.CreateCommand();
            create.CommandText = "CREATE TABLE orders(id INTEGER); INSERT INTO orders VALUES (7);";
            create.ExecuteNonQuery();
        }
        // The identity is the upper-cased file path, the same form Resolve gives for Local.
        var target = new MigrationTarget("Local", "SQLite", file.ToUpperInvariant(), connection);
        var plan = Plan(
            Migration("000001-orders-note", "SQLite", "Local", AddText("orders", "note")),
            Migration("000002-tips", "SQLite", "Local", new MigrationOperation("CreateTable", "tips",
                [new MigrationColumn("id", "Integer"), new MigrationColumn("amount", "Decimal", 15, 2)], ["id"])));
        var backups = Path.Combine(scratch.Root, "backup-1");

        var evidence = new MigrationEngine().Run(plan, "Register", [target], backups);

        var applied = Assert.Single(evidence);
        Assert.Equal(["000001-orders-note", "000002-tips"], applied.Applied);
        // The evidence records the SHA-256 of the backup file it names.
        Assert.Equal(MigrationEngine.HashFile(applied.Backup), applied.Sha256);
        Assert.Equal("Complete", State(backups));
        using (var db = new SqliteConnection(connection))
        {
            db.Open();
            using var check = db.CreateCommand();
            check.CommandText = "SELECT note || '|' || (SELECT COUNT(*) FROM tips) || '|' || (SELECT COUNT(*) FROM GALAXY_SCHEMA_VERSION) FROM orders";
            // In SQLite, NULL || '|' is NULL. The result "|0|2" therefore shows that the new
            // column gave the existing row an empty note, that tips is empty, and that the journal
            // holds 2 rows.
            Assert.Equal("|0|2", check.ExecuteScalar());
        }
        // The backup holds the database as it was before the change.
        using (var old = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = applied.Backup, Pooling = false }.ToString()))
        {
            old.Open();
            using var check = old.CreateCommand();
            check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE name='tips'";
            // SQLite COUNT comes back as a 64-bit integer.
            Assert.Equal(0L, check.ExecuteScalar());
        }

        // A second run finds nothing to do; an edited shipped migration stops the run.
        Assert.Empty(new MigrationEngine().Run(plan, "Register", [target], Path.Combine(scratch.Root, "backup-2")));
        // Same id with length 80 instead of 40: the journal sees the content of an applied
        // migration has changed and refuses the run.
        var edited = Plan(Migration("000001-orders-note", "SQLite", "Local", AddText("orders", "note", 80)));
        var error = Assert.Throws<InvalidDataException>(() =>
            new MigrationEngine().Run(edited, "Register", [target], Path.Combine(scratch.Root, "backup-3")));
        Assert.Contains("changed", error.Message);
    }

    [Fact]
    public void FirebirdMigrationTakesAServiceBackupAndAddsTheColumn()
    {
        var target = scratch.Firebird("DB", "CREATE TABLE ITEMS (ID INTEGER)");
        var backups = Path.Combine(scratch.Root, "backup");

        var evidence = new MigrationEngine().Run(Plan(Migration("000001-items-flag", "Firebird", "DB",
            new MigrationOperation("AddColumn", "ITEMS", [new MigrationColumn("FLAG", "Boolean")]))), "Server", [target], backups);

        // A non-empty backup file must exist before the column is counted as added.
        Assert.True(new FileInfo(Assert.Single(evidence).Backup).Length > 0);
        Assert.Equal(1, Convert.ToInt32(Scratch.Scalar(target,
            "SELECT COUNT(*) FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME='ITEMS' AND RDB$FIELD_NAME='FLAG'")));
        Assert.Equal("000001-items-flag", ((string)Scratch.Scalar(target, "SELECT MIGRATION_ID FROM GALAXY_SCHEMA_VERSION")!).Trim());
        Assert.Equal("Complete", State(backups));
    }

    [Fact]
    public async Task SchemaUpdateResolvesTheInstallationsLocalDatabasesAndMigratesThem()
    {
        var db = scratch.Firebird("DB", "CREATE TABLE ITEMS (ID INTEGER)");
        var sale = scratch.Firebird("DBSALE", "CREATE TABLE HEADSALE (ID INTEGER)");
        // Builds "server:database" the way MSI.DAT holds it, with the server in FirebirdAddress's
        // form.
        string Address(MigrationTarget target)
        {
            var builder = new FirebirdSql.Data.FirebirdClient.FbConnectionStringBuilder(target.ConnectionString);
            return new OblaRo.Core.FirebirdAddress(builder.DataSource, builder.Port, builder.Database).Server + ":" + builder.Database;
        }
        var msi = Path.Combine(scratch.Root, "MSI.DAT");
        // This configuration resolves to the Server role, as asserted below.
        File.WriteAllText(msi, $"<DB>{Address(db)}</DB><DBSALE>{Address(sale)}</DBSALE><STATION>1</STATION><STATUS>ONLINE</STATUS><SOCKETSERVER>1</SOCKETSERVER>");
        // LOCAL.sqlite sits in the root, where Resolve looks for the Local target.
        using (var local = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(scratch.Root, "LOCAL.sqlite"), Pooling = false }.ToString()))
        {
            local.Open();
            using var create = local.CreateCommand();
            create.CommandText = "CREATE TABLE settings(id INTEGER)";
            create.ExecuteNonQuery();
        }
        var installation = await OblaRo.Core.MsiInstallation.ReadAsync(msi);
        var profile = new OblaRo.Core.VerifiedInstallationProfile(installation.Fingerprint, "SYSDBA",
            OblaRo.Core.FirebirdConnectionPlan.Build(installation.Configuration, scratch.Root, false));
        var password = new FirebirdSql.Data.FirebirdClient.FbConnectionStringBuilder(db.ConnectionString).Password;
        var context = new InstalledDatabaseContext(installation, profile, InstalledDatabases.Role(installation.Configuration),
            "SYSDBA", password, Path.Combine(scratch.Root, "Sync"));
        var plan = Plan(
            Migration("000001-items-flag", "Firebird", "DB", new MigrationOperation("AddColumn", "ITEMS", [new MigrationColumn("FLAG", "Boolean")])),
            Migration("000002-settings-note", "SQLite", "Local", AddText("settings", "note")));

        // Only targets the plan uses are resolved: DBSALE is configured but not returned.
        var targets = InstalledDatabases.Resolve(scratch.Root, context, plan);
        var evidence = new MigrationEngine().Run(plan, context.Role, targets, Path.Combine(scratch.Root, "backup"));

        Assert.Equal("Server", context.Role);
        Assert.Equal([("DB", "Firebird", db.Identity), ("Local", "SQLite", Path.Combine(scratch.Root, "LOCAL.sqlite").ToUpperInvariant())],
            targets.Select(x => (x.Name, x.Engine, x.Identity)));
        // One evidence entry per target, each listing only its own migration.
        Assert.Equal([["000001-items-flag"], ["000002-settings-note"]], evidence.Select(x => x.Applied));
    }

    [Fact]
    public void RunRefusesUnknownSchemaStatesBeforeAnyBackup()
    {
        var target = scratch.Firebird("DB", "CREATE TABLE TIPS (ID INTEGER)");
        var backups = Path.Combine(scratch.Root, "backup");
        // The table already stands without a journal entry.
        Assert.Throws<InvalidDataException>(() => new MigrationEngine().Run(Plan(Migration("000001-tips", "Firebird", "DB",
            new MigrationOperation("CreateTable", "TIPS", [new MigrationColumn("ID", "Integer")]))), "Server", [target], backups));
        // A migration for a database the installation does not have.
        Assert.Throws<InvalidDataException>(() => new MigrationEngine().Run(Plan(Migration("000001-log", "Firebird", "LOGSERVER",
            AddText("LOGSQL", "NOTE"))), "Server", [target], backups));
        // No result.json means both refusals came before any backup or result was written.
        Assert.False(File.Exists(Path.Combine(backups, "result.json")));
    }

    /// <summary>
    /// Refused in turn: a plan not marked "Versioned"; ids out of order; Firebird engine on the
    /// SQLite Local target; a change to the journal table; AddColumn with two columns; DropTable; a
    /// text length of 0; CreateTable keyed on a Date column.
    /// </summary>
    public static TheoryData<MigrationPlan> InvalidPlans => new()
    {
        new("Ad hoc", 1, true, [Migration("000001-a", "SQLite", "Local", AddText("t", "c"))]),
        Plan(Migration("000002-a", "SQLite", "Local", AddText("t", "c")), Migration("000001-b", "SQLite", "Local", AddText("t", "d"))),
        Plan(Migration("000001-a", "Firebird", "Local", AddText("t", "c"))),
        Plan(Migration("000001-a", "SQLite", "Local", AddText("GALAXY_SCHEMA_VERSION", "c"))),
        Plan(Migration("000001-a", "SQLite", "Local", new MigrationOperation("AddColumn", "t",
            [new MigrationColumn("a", "Integer"), new MigrationColumn("b", "Integer")]))),
        Plan(Migration("000001-a", "SQLite", "Local", new MigrationOperation("DropTable", "t", [new MigrationColumn("a", "Integer")]))),
        Plan(Migration("000001-a", "SQLite", "Local", AddText("t", "c", 0))),
        Plan(Migration("000001-a", "SQLite", "Local", new MigrationOperation("CreateTable", "t",
            [new MigrationColumn("a", "Date")], ["a"]))),
    };

    [Theory, MemberData(nameof(InvalidPlans))]
    public void PlanValidationRefusesAnythingButReviewedAdditiveChanges(MigrationPlan plan) =>
        Assert.Throws<InvalidDataException>(plan.Validate);

    [Fact]
    public async Task ModifierFlagIsAddedOnceWithBackupEvidence()
    {
        var target = scratch.Firebird("DB", "CREATE TABLE MODIFIER (ID INTEGER)");
        var backups = Path.Combine(scratch.Root, "backup");

        // Running it twice must add XTRAADONS only once; the second run reports AlreadyApplied.
        var first = await ModifierExtraAddonsMigration.EnsureAsync(target, backups);
        var second = await ModifierExtraAddonsMigration.EnsureAsync(target, backups);

        Assert.Equal(("Applied", true, true), (first.State, first.Ready, first.BackupEvidenceAvailable));
        Assert.Equal(("AlreadyApplied", true), (second.State, second.Ready));
        Assert.Equal(1, Convert.ToInt32(Scratch.Scalar(target,
            "SELECT COUNT(*) FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME='MODIFIER' AND RDB$FIELD_NAME='XTRAADONS'")));
    }
}
