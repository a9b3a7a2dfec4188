using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.DatabaseUpgrade.Tests;

public sealed class ReconcileTests : IDisposable
{
    private readonly Scratch scratch = new();
    public void Dispose() => scratch.Dispose();

    /// <summary>
    /// The metadata reader works inside a transaction, so one is opened for it.
    /// </summary>
    private static async Task<SchemaDatabase> ReadAsync(MigrationTarget target)
    {
        await using var db = new FbConnection(target.ConnectionString);
        await db.OpenAsync();
        await using var tx = await db.BeginTransactionAsync();
        return await FirebirdSchemaMetadata.ReadAsync(db, tx, target.Name, default);
    }

    /// <summary>A reference file naming the three databases; DB is given, the others are empty.</summary>
    private string Reference(SchemaDatabase db, string version = "1.0.217.407")
    {
        // A new name on every call, so that several references in one test do not overwrite each
        // other.
        var path = Path.Combine(scratch.Root, "SchemaReference-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, JsonSerializer.Serialize(new SchemaReference
        {
            Format = 1, Version = version,
            Databases = [db, new SchemaDatabase { Target = "DBSALE" }, new SchemaDatabase { Target = "LOGSERVER" }]
        }));
        return path;
    }

    /// <summary>
    /// Copies the NAME column (VARCHAR(20)) under the new name at the next position, so the wanted
    /// column has a type the live schema already uses.
    /// </summary>
    private static SchemaDatabase WithColumn(SchemaDatabase db, string table, string column)
    {
        var tables = db.Tables.Select(t => t.Name != table ? t : t with
        {
            Columns = [.. t.Columns, t.Columns.Single(c => c.Name == "NAME") with { Name = column, Position = t.Columns.Length }]
        });
        return db with { Tables = [.. tables] };
    }

    [Fact]
    public async Task ReconcileAddsMissingPlainColumnsAndTablesAndLeavesDependentOnesForReview()
    {
        var target = scratch.Firebird("DB",
            "CREATE TABLE PLAIN (ID INTEGER, NAME VARCHAR(20))",
            "CREATE TABLE TRIGGERED (ID INTEGER, NAME VARCHAR(20))",
            "CREATE TRIGGER TRIGGERED_BI FOR TRIGGERED BEFORE INSERT AS BEGIN NEW.ID = COALESCE(NEW.ID, 0); END");
        var live = await ReadAsync(target);
        // A copy of PLAIN under another name, so the reference wants a table the database lacks.
        var extra = live.Tables.Single(t => t.Name == "PLAIN") with { Name = "EXTRA" };
        // Wanted: NOTE on PLAIN plus the EXTRA table, which is the 2 operations asserted below.
        var wanted = WithColumn(live, "PLAIN", "NOTE") with { Tables = [.. WithColumn(live, "PLAIN", "NOTE").Tables, extra] };
        var backups = Path.Combine(scratch.Root, "maintenance");

        // A column missing from a table with a trigger needs review: nothing at all is changed.
        var review = await SchemaReferenceReconciler.EnsureAsync(Reference(WithColumn(wanted, "TRIGGERED", "NOTE")), target, backups);
        Assert.Equal("ReviewRequired", review.State);
        Assert.Contains(review.Issues, x => x.Code == "MissingDependentColumn" && x.Table == "TRIGGERED");
        // An unchanged table count shows that even EXTRA, which needs no review, was not created.
        Assert.Equal(live.Tables.Length, (await ReadAsync(target)).Tables.Length);

        var applied = await SchemaReferenceReconciler.EnsureAsync(Reference(wanted), target, backups);
        // A run with nothing left to add reports Verified.
        var verified = await SchemaReferenceReconciler.EnsureAsync(Reference(wanted), target, backups);

        Assert.Equal(("Applied", 2), (applied.State, applied.AppliedOperations));
        Assert.Equal("Verified", verified.State);
        var now = await ReadAsync(target);
        Assert.Contains(now.Tables.Single(t => t.Name == "PLAIN").Columns, c => c.Name == "NOTE");
        Assert.Contains(now.Tables, t => t.Name == "EXTRA");
        // Only the applying run takes a backup; the review run and the verifying run take none.
        Assert.Single(Directory.GetFiles(backups, "before-*.fbk", SearchOption.AllDirectories));
    }

    /// <summary>
    /// Refused in turn: a different release version, DBSALE named twice, LOGSERVER missing.
    /// </summary>
    [Theory]
    [InlineData("1.0.217.406", "DB,DBSALE,LOGSERVER")]
    [InlineData("1.0.217.407", "DB,DBSALE,DBSALE")]
    [InlineData("1.0.217.407", "DB,DBSALE")]
    public void ReferenceMustBeTheReleaseAndNameEachDatabaseOnce(string version, string targets)
    {
        var json = JsonSerializer.Serialize(new SchemaReference
        {
            Format = 1, Version = version,
            Databases = [.. targets.Split(',').Select(x => new SchemaDatabase { Target = x })]
        });
        Assert.Throws<InvalidDataException>(() => SchemaReference.Read(json));
    }
}
