/*
 * Applies a plan's schema migrations to local SQLite and Firebird databases, checking everything
 * first and changing databases only after backups exist. Run picks the migrations for the
 * installation role and opens each distinct physical database once. For each one it checks
 * integrity, the prerequisite tables and the journal of already-applied checksums, and it
 * test-validates every pending operation against the live schema. Only when every migration target
 * has been matched does it back up each database with pending work, hash the backup and write
 * result.json. It then applies each database's migrations in one transaction and rewrites
 * result.json after each database and at the end, or with the state ReviewRequired when anything
 * throws.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using Microsoft.Data.Sqlite;

namespace OblaRo.DatabaseUpgrade;

public sealed record MigrationColumn(string Name, string Type, int Length = 0, int Scale = 0);
public sealed record MigrationOperation(string Kind, string Table, MigrationColumn[] Columns, string[]? PrimaryKey = null);

public sealed class MigrationEngine
{
    /// <summary>
    /// Optional progress callback; when it is null, the calls that use ?.Invoke report nothing.
    /// </summary>
    private readonly Action<string>? report;
    public MigrationEngine(Action<string>? progress=null) =>report=progress;
    /// <summary>
    /// Streams the file through SHA-256 and returns the 32-byte digest as 64 lowercase hex
    /// characters.
    /// </summary>
    public static string HashFile(string path)
    {
        using var f=File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
    }
    public IReadOnlyList<MigrationEvidence> Run(MigrationPlan plan,string role,
        IReadOnlyList<MigrationTarget> targets,string backupRoot)
    {
        // The role match is exact and case-sensitive: "server" is rejected.
        plan.Validate();if(role is not ("Server" or "Register"))throw new InvalidDataException("Unknown installation role.");
        Directory.CreateDirectory(backupRoot);
        var migrations=plan.Migrations.Where(m=>m.Roles.Contains(role)).ToArray();
        // Fails before any database is opened when no supplied target has the engine and name that
        // a role-relevant migration requires.
        foreach(var migration in migrations)
            foreach(var name in migration.Targets)
                if(!targets.Any(t=>t.Engine==migration.Engine&&t.Name==name))throw new InvalidDataException($"A required local database is unavailable: {name}");
        var pending=new List<(MigrationTarget Target,SchemaMigration[] Migrations)>();
        var matched=new HashSet<(string Id,string Target)>();
        // Targets with the same engine and identity (compared case-insensitively, e.g.
        // "SQLite:a.db" and "sqlite:A.DB") are one database. Only the first target's connection
        // string is used, but a migration matches when it names any target in the group.
        foreach(var group in targets.GroupBy(t=>t.Engine+":"+t.Identity,StringComparer.OrdinalIgnoreCase))
        {
            var target=group.First();
            var relevant=migrations.Where(m=>m.Engine==target.Engine&&
                group.Any(t=>m.Targets.Contains(t.Name))).ToArray();
            if(relevant.Length==0)continue;
            using var db=Open(target);CheckIntegrity(db);
            var missing=new List<SchemaMigration>();
            foreach(var migration in relevant)
            {
                // For a target named "Sync", missing prerequisite tables skip the migration
                // instead of throwing. That pair is then never added to matched, so the check
                // after the loop still throws unless another group supplies it.
                if(!migration.RequiredTables.All(t=>TableExists(db,t))){
                    if(target.Name=="Sync")continue;
                    throw new InvalidDataException($"A migration prerequisite is missing: {target.Name}");
                }
                // Marked as matched before the checksum test, so migrations that were already
                // applied also satisfy the completeness check below.
                foreach(var item in group.Where(t=>migration.Targets.Contains(t.Name)))
                    matched.Add((migration.Id,item.Name));
                var applied=ReadChecksum(db,migration.Id);
                // A journal checksum that differs from the plan's aborts the whole run before any
                // backup or change is made.
                if(applied is not null){if(applied!=migration.Checksum)throw new InvalidDataException($"An applied migration was changed: {migration.Id}");continue;}
                foreach(var op in migration.Operations)ValidateOperation(db,op);
                missing.Add(migration);
            }
            if(missing.Count>0)pending.Add((target,missing.ToArray()));
        }
        // Every (migration, target name) pair must have reached an open database whose
        // prerequisites held.
        foreach(var migration in migrations)
            foreach(var name in migration.Targets)
                if(!matched.Contains((migration.Id,name)))
                    throw new InvalidDataException($"No matching database schema for migration: {migration.Id}");
        var evidence=new List<MigrationEvidence>();
        foreach(var item in pending)
        {
            report?.Invoke($"Backing up {item.Target.Name}...");
            // Names use a zero-based three-digit index, e.g. the second pending Firebird database
            // becomes "001.fbk"; evidence[i] therefore lines up with pending[i].
            var backup=Path.Combine(backupRoot,evidence.Count.ToString("D3")+
                (item.Target.Engine=="SQLite"?".sqlite":".fbk"));
            // Backups are never overwritten, so rerunning into a backupRoot that already holds
            // files fails here.
            if(File.Exists(backup))throw new IOException("A database backup cannot be overwritten.");
            Backup(item.Target,backup);
            if(!File.Exists(backup)||new FileInfo(backup).Length==0)throw new IOException("The database backup is empty.");
            evidence.Add(new(item.Target.Name,item.Target.Engine,item.Target.Identity,backup,HashFile(backup),[]));
        }
        // Saved before any database is changed, so the list of backups survives a crash during the
        // updates.
        SaveEvidence(backupRoot,"BackedUp",evidence);
        try
        {
            for(int i=0;i<pending.Count;i++)
            {
                var item=pending[i];report?.Invoke($"Updating {item.Target.Name} structure...");
                // EnsureJournal commits in its own transaction, so the journal table stays even if
                // this database's migrations roll back.
                using var db=Open(item.Target);EnsureJournal(db);
                using var tx=Begin(db);
                foreach(var migration in item.Migrations)
                {
                    // Re-reads the journal and revalidates each operation inside the transaction,
                    // because the schema may have changed since the first pass.
                    var current=ReadChecksum(db,migration.Id,tx);
                    if(current is not null){if(current!=migration.Checksum)throw new InvalidDataException("Migration checksum conflict.");continue;}
                    foreach(var op in migration.Operations)
                    {
                        ValidateOperation(db,op,tx);
                        Execute(db,MigrationPlan.Sql(op,item.Target.Engine),tx);
                    }
                    // The journal row is written in the same transaction as the schema changes, so
                    // Commit records both or neither.
                    Execute(db,"INSERT INTO GALAXY_SCHEMA_VERSION (MIGRATION_ID,CHECKSUM,APPLIED_AT) VALUES (@id,@hash,@time)",tx,("@id",migration.Id),("@hash",migration.Checksum),("@time",DateTime.UtcNow));
                }
                // If the integrity check fails after the commit, the changes stay applied and the
                // catch block marks the run ReviewRequired.
                tx.Commit();CheckIntegrity(db);
                // Applied is filled in only after a successful commit, by replacing the record
                // with an updated copy.
                evidence[i]=evidence[i] with{Applied=item.Migrations.Select(m=>m.Id).ToArray()};
                SaveEvidence(backupRoot,"Updating",evidence);
            }
            SaveEvidence(backupRoot,"Complete",evidence);
            report?.Invoke(pending.Count==0?"Database versions already current.":"Database structures verified.");
            return evidence;
        }
        catch{SaveEvidence(backupRoot,"ReviewRequired",evidence);throw;}
    }
    private static DbConnection Open(MigrationTarget target)
    {
        // Any engine other than "SQLite" is opened as Firebird.
        DbConnection db=target.Engine=="SQLite"?new SqliteConnection(target.ConnectionString):new FbConnection(target.ConnectionString);
        // A connection that fails to open is disposed before the exception propagates.
        try{db.Open();return db;}catch{db.Dispose();throw;}
    }
    /// <summary>
    /// SQLite BeginTransaction(false) is non-deferred and takes the write lock up front. For
    /// Firebird, NoWait makes a lock conflict fail at once instead of blocking.
    /// </summary>
    private static DbTransaction Begin(DbConnection db)=>db is SqliteConnection sqlite?
        sqlite.BeginTransaction(false):((FbConnection)db).BeginTransaction(new FbTransactionOptions{TransactionBehavior=FbTransactionBehavior.NoWait|FbTransactionBehavior.Write|FbTransactionBehavior.ReadCommitted|FbTransactionBehavior.RecVersion});
    private static DbCommand Command(DbConnection db,string sql,DbTransaction? tx,params (string Name,object Value)[] values)
    {
        // Each command times out after 30 seconds.
        var c=db.CreateCommand();c.CommandText=sql;c.Transaction=tx;c.CommandTimeout=30;
        foreach(var item in values){var p=c.CreateParameter();p.ParameterName=item.Name;p.Value=item.Value;c.Parameters.Add(p);}
        return c;
    }
    private static void Execute(DbConnection db,string sql,DbTransaction? tx=null,params (string Name,object Value)[] values)
    {using var c=Command(db,sql,tx,values);c.ExecuteNonQuery();}
    private static object? Scalar(DbConnection db,string sql,DbTransaction? tx=null,params (string Name,object Value)[] values)
    {using var c=Command(db,sql,tx,values);return c.ExecuteScalar();}
    /// <summary>
    /// SQLite compares against upper(name). Firebird counts only user relations, since system
    /// relations have RDB$SYSTEM_FLAG 1 and a null flag counts as 0.
    /// </summary>
    private static bool TableExists(DbConnection db,string table,DbTransaction? tx=null)=>
        Convert.ToInt64(Scalar(db,db is SqliteConnection?
            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND upper(name)=@name":
            "SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME=@name AND COALESCE(RDB$SYSTEM_FLAG,0)=0",
            tx,("@name",MigrationPlan.Identifier(table))))!=0;
    private static bool ColumnExists(DbConnection db,string table,string column,DbTransaction?tx=null)
    {
        if(db is not SqliteConnection)return Convert.ToInt64(Scalar(db,"SELECT COUNT(*) FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME=@table AND RDB$FIELD_NAME=@field",tx,("@table",MigrationPlan.Identifier(table)),("@field",MigrationPlan.Identifier(column))))!=0;
        using var c=Command(db,"PRAGMA table_info("+MigrationPlan.Q(table)+")",tx);using var r=c.ExecuteReader();
        while(r.Read())if(r.GetString(1).Equals(column,StringComparison.OrdinalIgnoreCase))return true;
        return false;
    }
    private static void ValidateOperation(DbConnection db,MigrationOperation op,DbTransaction?tx=null)
    {
        var exists=TableExists(db,op.Table,tx);
        // Only CreateTable (the table must be absent) and AddColumn (the table present and its
        // first column absent) are checked; other kinds always pass.
        if(op.Kind=="CreateTable"&&exists)throw new InvalidDataException("An unjournaled target table already exists: "+op.Table);
        if(op.Kind=="AddColumn"&&(!exists||ColumnExists(db,op.Table,op.Columns[0].Name,tx)))throw new InvalidDataException($"The existing schema does not match the migration: {op.Table}.{op.Columns[0].Name}");
    }
    private static string? ReadChecksum(DbConnection db,string id,DbTransaction?tx=null)
    {
        // Without a journal table, nothing counts as applied; a missing row also gives null
        // because ExecuteScalar returns null.
        if(!TableExists(db,Journal,tx))return null;
        return Scalar(db,"SELECT CHECKSUM FROM GALAXY_SCHEMA_VERSION WHERE MIGRATION_ID=@id",tx,("@id",id))as string;
    }
    private static void EnsureJournal(DbConnection db)
    {
        if(TableExists(db,Journal))return;
        using var tx=Begin(db);
        // MIGRATION_ID is the primary key, so recording the same migration twice fails inside the
        // transaction.
        Execute(db,"CREATE TABLE GALAXY_SCHEMA_VERSION (MIGRATION_ID VARCHAR(96) DEFAULT '' NOT NULL PRIMARY KEY, CHECKSUM VARCHAR(64) DEFAULT '' NOT NULL, APPLIED_AT TIMESTAMP DEFAULT NULL)",tx);
        tx.Commit();
    }
    private static void CheckIntegrity(DbConnection db)
    {
        // Only SQLite is checked; quick_check returns the single row "ok" when it finds no
        // problems, and Firebird connections pass without a check.
        if(db is SqliteConnection&&!string.Equals(Scalar(db,"PRAGMA quick_check")as string,"ok",StringComparison.Ordinal))throw new InvalidDataException("SQLite integrity check failed.");
    }
    private static void Backup(MigrationTarget target,string path)
    {
        if(target.Engine=="SQLite")
        {
            using var source=(SqliteConnection)Open(target);
            // Pooling is off so the backup file is closed as soon as dest is disposed.
            var builder=new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadWriteCreate,Pooling=false};
            using var dest=new SqliteConnection(builder.ToString());dest.Open();
            // Copies the live source database page by page into the new file, then checks the
            // copy's integrity.
            source.BackupDatabase(dest);CheckIntegrity(dest);
        }
        else
        {
            var backup=new FbBackup{ConnectionString=target.ConnectionString,
                Options=FbBackupFlags.NoGarbageCollect,Verbose=true};
            backup.BackupFiles.Add(new FbBackupFile(path));
            backup.Execute();
        }
    }
    private static void SaveEvidence(string root,string state,IEnumerable<MigrationEvidence> evidence)
    {
        // Writes to result.json.tmp, flushes it to disk, then replaces result.json with it, so
        // readers never see a half-written file.
        var path=Path.Combine(root,"result.json");var temp=path+".tmp";
        using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None))
        {
            JsonSerializer.Serialize(stream,new{State=state,At=DateTimeOffset.UtcNow,Evidence=evidence});
            stream.Flush(true);
        }
        File.Move(temp,path,true);
    }
    private const string Journal="GALAXY_SCHEMA_VERSION";
}
