/*
 * Adds a flag column to the MODIFIER table of a local Firebird database at most once per target,
 * and records the outcome in a journal table and in receipt files. EnsureAsync serialises callers
 * per target identity, checks the column and journal, and returns early if the journal already
 * shows completion. Otherwise it takes a verified backup, makes sure the journal table exists, and
 * then re-checks, alters and journals in one transaction. Each attempt gets its own backup folder
 * holding a backup receipt, then a completion receipt or a failure receipt. FindBackup later scans
 * those folders to report the backup belonging to a completed run.
 */
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace OblaRo.DatabaseUpgrade;

public static class ModifierExtraAddonsMigration
{
    public const string Id = "261102-modifier-xtraaddons";
    /// <summary>
    /// Journal and Table are compared against exact relation names in the catalogue, and Field is
    /// the column the migration adds or adopts.
    /// </summary>
    private const string Journal = "GALAXY_SCHEMA_VERSION", Table = "MODIFIER", Field = "XTRAADONS";
    /// <summary>
    /// Builds a new definition on every access, so Checksum and EnsureAsync each derive from a
    /// fresh but equal instance.
    /// </summary>
    private static SchemaMigration Definition => new(
        Id, "Firebird", new[]{"Register"}, new[]{"DB"}, new[]{Table},
        new[]{new MigrationOperation("AddColumn", Table, new[]{new MigrationColumn(Field,"Boolean",0,0)}, null)});
    public static string Checksum => Definition.Checksum;
    /// <summary>
    /// One single-count semaphore per target identity, with case ignored, so concurrent calls in
    /// this process for the same database run one at a time; entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Complete is true only when ReadJournalAsync found a consistent pair of rows; Disposition is
    /// then "Applied" or "Adopted", otherwise null.
    /// </summary>
    private sealed record JournalState(bool Complete, string? Disposition);
    /// <summary>
    /// Shape of backup.json: written before any schema change and read back by FindBackup to prove
    /// which backup belongs to a completed run.
    /// </summary>
    private sealed record BackupRecord(string MigrationId, string Checksum, string TargetIdentity,
        string IntendedDisposition, MigrationEvidence Evidence, DateTimeOffset CreatedAt);

    public static async Task<ModifierExtraAddonsMigrationResult> EnsureAsync(MigrationTarget target, string backupRoot,
        Action<string>? progress = null, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (target.Engine != "Firebird" || target.Name != "DB" || string.IsNullOrWhiteSpace(target.Identity))
            throw new ArgumentException("Modifier preparation requires the original local Firebird DB target.", nameof(target));
        cancellation.ThrowIfCancellationRequested();
        string root = Path.GetFullPath(backupRoot);
        var definition = Definition;
        new MigrationPlan("Versioned", 1, true, new[] { definition }).Validate();
        var gate = Gates.GetOrAdd(target.Identity, static _ => new SemaphoreSlim(1, 1));
        // Waits before entering try, so a cancelled wait throws without reaching the finally block
        // and never releases a slot it did not take.
        await gate.WaitAsync(cancellation);
        // These flags record how far the run got, and the catch block turns them into the failure
        // receipt's outcome.
        string? backupFolder = null; bool backupHandled = false, committing = false, backupConfirmed = false;
        bool localCommitting = false, localCommitConfirmed = false;
        string operation = "Preflight";
        try
        {
            await using var db = new FbConnection(target.ConnectionString); await db.OpenAsync(cancellation);
            // This first read runs outside any transaction and only chooses the early return and
            // the receipt's intended disposition; the schema transaction reads again because the
            // database can change in between.
            bool existed = await CompatibleFieldAsync(db, null, cancellation);
            JournalState journal = await ReadJournalAsync(db, null, definition.Checksum, cancellation);
            if (journal.Complete)
            {
                if (!existed) throw new InvalidDataException("The journaled modifier field is missing; no schema was changed.");
                // On the early path no new backup is taken; the result carries an older verified
                // backup if one is found, or null.
                var journalBackup = FindBackup(root, target, definition.Checksum);
                return Result("AlreadyApplied", journal.Disposition!,
                    journalBackup, target, definition);
            }
            // A random 32-hex-digit suffix gives every attempt a fresh folder, and the prefix
            // matches FindBackup's search pattern.
            string relative = "261102-modifier-xtraaddons-" + Guid.NewGuid().ToString("N");
            backupFolder = Path.Combine(root, relative); Directory.CreateDirectory(backupFolder);
            string backup = Path.Combine(backupFolder, "before.fbk");
            progress?.Invoke("Backing up local modifier schema before preparation.");
            var properties = new FbBackup { ConnectionString = target.ConnectionString,
                Options = FbBackupFlags.NoGarbageCollect, Verbose = true };
            properties.BackupFiles.Add(new FbBackupFile(backup, null));
            operation = "BackupExecute";
            await properties.ExecuteAsync(cancellation); backupHandled = true;
            cancellation.ThrowIfCancellationRequested();
            operation = "BackupHash";
            // A missing or zero-length file counts as a failed backup, so nothing is altered
            // without one.
            if (!File.Exists(backup) || new FileInfo(backup).Length == 0) throw new IOException("The modifier schema backup is empty.");
            var evidence = new MigrationEvidence(target.Name, target.Engine, target.Identity, backup, MigrationEngine.HashFile(backup), Array.Empty<string>());
            var receipt = new BackupRecord(Id, definition.Checksum, target.Identity,
                existed ? "Adopted" : "Applied", evidence, DateTimeOffset.UtcNow);
            operation = "BackupReceipt";
            WriteNew(Path.Combine(backupFolder,"backup.json"),receipt);
            cancellation.ThrowIfCancellationRequested();
            operation = "JournalPreparation";
            // The journal table is created and committed in its own short transaction before the
            // schema transaction, which refuses to continue without it; when the table already
            // exists this transaction is just rolled back.
            await using (var tx = await db.BeginTransactionAsync(new FbTransactionOptions{
                TransactionBehavior=FbTransactionBehavior.Write|FbTransactionBehavior.NoWait|
                    FbTransactionBehavior.ReadCommitted|FbTransactionBehavior.RecVersion}, cancellation))
            {
                if(!await TableExistsAsync(db,tx,Journal,cancellation))
                {
                    await ExecuteAsync(db,tx,"CREATE TABLE GALAXY_SCHEMA_VERSION (MIGRATION_ID VARCHAR(96) DEFAULT '' NOT NULL PRIMARY KEY, CHECKSUM VARCHAR(64) DEFAULT '' NOT NULL, APPLIED_AT TIMESTAMP DEFAULT NULL)",cancellation);
                    localCommitting=true;
                    operation = "JournalCommit";
                    await tx.CommitAsync(cancellation); localCommitConfirmed=true;
                }
                else await tx.RollbackAsync(cancellation);
            }
            cancellation.ThrowIfCancellationRequested();
            operation = "SchemaTransaction";
            await using (var tx = await db.BeginTransactionAsync(new FbTransactionOptions{
                TransactionBehavior=FbTransactionBehavior.Write|FbTransactionBehavior.NoWait|
                    FbTransactionBehavior.ReadCommitted|FbTransactionBehavior.RecVersion}, cancellation))
            {
                // Re-reads the column and journal inside the transaction that will alter and
                // record, so the decision and the change use the same snapshot.
                bool exists=await CompatibleFieldAsync(db,tx,cancellation), adopted=exists;
                JournalState locked=await ReadJournalAsync(db,tx,definition.Checksum,cancellation);
                if(locked.Complete)
                {
                    if(!exists) throw new InvalidDataException("The journaled modifier field is missing; no schema was changed.");
                    await tx.RollbackAsync(cancellation);
                    // Another run finished first; its recorded backup is preferred, falling back
                    // to the backup this call just took.
                    var retained=FindBackup(root,target,definition.Checksum) ?? evidence;
                    return Result("AlreadyApplied",locked.Disposition!,retained,target,definition);
                }
                if(!await TableExistsAsync(db,tx,Journal,cancellation))
                    throw new InvalidDataException("The prepared schema journal is missing; no modifier field was changed.");
                string disposition=adopted?"Adopted":"Applied";
                if(!adopted)
                {
                    progress?.Invoke("Preparing the local modifier flag.");
                    // Runs only when the column is absent; an existing compatible column is kept
                    // as is and journalled as adopted.
                    await ExecuteAsync(db,tx,MigrationPlan.Sql(definition.Operations[0],"Firebird"),cancellation);
                }
                // Re-checks after the ALTER, so a column that does not match the required shape
                // aborts the transaction before anything is journalled.
                if(!await CompatibleFieldAsync(db,tx,cancellation))
                    throw new InvalidDataException("The modifier field preparation was not verified.");
                await InsertJournalAsync(db,tx,Id,definition.Checksum,cancellation);
                // Second row is the migration id plus "-applied" or "-adopted", exactly the ids
                // ReadJournalAsync needs alongside the base row.
                await InsertJournalAsync(db,tx,"261102-modifier-xtraaddons-"+disposition.ToLowerInvariant(),definition.Checksum,cancellation);
                committing=true;
                operation = "Commit";
                // backupConfirmed is set only after CommitAsync returns, which lets the failure
                // receipt tell an unconfirmed commit from one whose completion receipt failed.
                await tx.CommitAsync(cancellation); backupConfirmed=true;
                operation = "CompletionReceipt";
                WriteNew(Path.Combine(backupFolder,"completed.json"),new{Disposition=disposition,MigrationId=Id,Checksum=definition.Checksum,TargetIdentity=target.Identity,Evidence=evidence with{Applied=[Id]},CompletedAt=DateTimeOffset.UtcNow});
                return Result(disposition,disposition,evidence,target,definition);
            }
        }
        catch(Exception exception)
        {
            if(backupFolder!=null)
            {
                try
                {
                    // Example: an exception thrown by CommitAsync leaves committing true and
                    // backupConfirmed false, so the outcome is "CommitUnconfirmed"; a failed
                    // completed.json write after a commit gives "CommitConfirmedEvidencePending".
                    string outcome=backupConfirmed?"CommitConfirmedEvidencePending":committing?"CommitUnconfirmed":localCommitting&&!localCommitConfirmed?"JournalCommitUnconfirmed":"NotCommitted";
                    // Win32Error keeps the low 16 bits of an IOException's HResult, and
                    // FirebirdErrors keeps at most 16 distinct error numbers.
                    WriteNew(Path.Combine(backupFolder,"failure.json"),new{Outcome=outcome,MigrationId=Id,TargetIdentity=target.Identity,Operation=operation,BackupHandled=backupHandled,LocalCommitting=localCommitting,LocalCommitConfirmed=localCommitConfirmed,ExceptionType=exception.GetType().Name,Win32Error=exception is IOException io?io.HResult&0xFFFF:0,FirebirdErrors=exception is FbException fb?fb.Errors.Cast<FbError>().Select(item=>item.Number).Distinct().Take(16).ToArray():Array.Empty<int>(),RecordedAt=DateTimeOffset.UtcNow});
                }
                catch{}
            }
            // Errors from writing the failure receipt are swallowed, so the original exception is
            // always the one rethrown.
            throw;
        }
        finally{gate.Release();}
    }

    /// <summary>
    /// Returns false when the column is absent and true when it matches the required shape; a
    /// mismatch throws instead, so callers never alter or adopt a column of another shape.
    /// </summary>
    private static async Task<bool> CompatibleFieldAsync(FbConnection db, FbTransaction? tx, CancellationToken ct)
    {
        if(!await TableExistsAsync(db,tx,Table,ct))
            throw new InvalidDataException("MODIFIER is missing; this migration cannot create a catalog table.");
        // Nullability and default come from the column entry first and fall back to its domain,
        // the same precedence used when Firebird applies them.
        await using var command = Command(db,tx,@"SELECT f.RDB$FIELD_TYPE, COALESCE(f.RDB$FIELD_SUB_TYPE,0), COALESCE(f.RDB$FIELD_SCALE,0),
  COALESCE(rf.RDB$NULL_FLAG,f.RDB$NULL_FLAG,0), COALESCE(rf.RDB$DEFAULT_SOURCE,f.RDB$DEFAULT_SOURCE),
  f.RDB$COMPUTED_BLR, f.RDB$DIMENSIONS, f.RDB$VALIDATION_BLR
FROM RDB$RELATION_FIELDS rf JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=rf.RDB$FIELD_SOURCE
WHERE rf.RDB$RELATION_NAME='MODIFIER' AND rf.RDB$FIELD_NAME='XTRAADONS'");
        await using var reader = await command.ExecuteReaderAsync(ct);
        if(!await reader.ReadAsync(ct))return false;
        // Requires type code 7 with subtype and scale 0 and a NOT NULL flag of 1. The default must
        // be "DEFAULT 0" or "DEFAULT +0", ignoring case and surrounding whitespace, with no
        // computed source, array dimensions or check constraint.
        bool compatible = Convert.ToInt32(reader.GetValue(0),CultureInfo.InvariantCulture)==7 &&
            Convert.ToInt32(reader.GetValue(1),CultureInfo.InvariantCulture)==0 &&
            Convert.ToInt32(reader.GetValue(2),CultureInfo.InvariantCulture)==0 &&
            Convert.ToInt32(reader.GetValue(3),CultureInfo.InvariantCulture)==1 &&
            !reader.IsDBNull(4) &&
            Regex.IsMatch(reader.GetString(4),@"\A\s*DEFAULT\s+\+?0\s*\z",
                RegexOptions.IgnoreCase|RegexOptions.CultureInvariant) &&
            reader.IsDBNull(5) && (reader.IsDBNull(6)||Convert.ToInt32(reader.GetValue(6),CultureInfo.InvariantCulture)==0) &&
            reader.IsDBNull(7);
        // A second catalogue row is treated as a conflict, the same as an incompatible definition.
        if(await reader.ReadAsync(ct) || !compatible)
            throw new InvalidDataException("MODIFIER.XTRAADONS must be an ordinary SMALLINT DEFAULT 0 NOT NULL; the existing definition and values were preserved.");
        return true;
    }
    /// <summary>
    /// Reads only the base id and its two outcome ids. Example: {base, applied} gives Applied;
    /// {base} alone, {applied, adopted} or all three throw, and a row with another checksum or a
    /// repeated trimmed id throws earlier.
    /// </summary>
    private static async Task<JournalState> ReadJournalAsync(FbConnection db, FbTransaction? tx, string checksum, CancellationToken ct)
    {
        if(!await TableExistsAsync(db,tx,Journal,ct))return new(false,null);
        await using var command = Command(db,tx,"SELECT MIGRATION_ID,CHECKSUM FROM GALAXY_SCHEMA_VERSION WHERE MIGRATION_ID IN (@base,@applied,@adopted)");
        command.Parameters.Add("@base",FbDbType.VarChar).Value=Id;
        command.Parameters.Add("@applied",FbDbType.VarChar).Value=Id+"-applied";
        command.Parameters.Add("@adopted",FbDbType.VarChar).Value=Id+"-adopted";
        var found=new HashSet<string>(StringComparer.Ordinal);
        await using var reader=await command.ExecuteReaderAsync(ct);
        while(await reader.ReadAsync(ct))
        {
            string id=reader.GetString(0).Trim();
            if(reader.IsDBNull(1) || reader.GetString(1).Trim()!=checksum || !found.Add(id))
                throw new InvalidDataException("The original modifier migration journal conflicts; no schema was changed.");
        }
        // No matching rows at all means not yet done, not an error.
        if(found.Count==0)return new(false,null);
        if(!found.Contains(Id)||found.Count!=2||found.Contains(Id+"-applied")==found.Contains(Id+"-adopted"))
            throw new InvalidDataException("The modifier migration outcome is incomplete; original history was preserved.");
        return new(true,found.Contains(Id+"-applied")?"Applied":"Adopted");
    }
    private static async Task<bool> TableExistsAsync(FbConnection db, FbTransaction? tx, string table, CancellationToken ct)
    {
        // Counts only user tables, excluding system relations and views, and reports existence
        // only for a count of exactly one.
        await using var command=Command(db,tx,"SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME=@table AND COALESCE(RDB$SYSTEM_FLAG,0)=0 AND RDB$VIEW_BLR IS NULL");
        command.Parameters.Add("@table",FbDbType.VarChar).Value=table;
        return Convert.ToInt32(await command.ExecuteScalarAsync(ct),CultureInfo.InvariantCulture)==1;
    }
    /// <summary>
    /// Every command runs inside the given transaction, or none for the early reads, with a
    /// 30-second timeout.
    /// </summary>
    private static FbCommand Command(FbConnection db, FbTransaction? tx,string sql)=>new(sql,db,tx){CommandTimeout=30};
    private static async Task ExecuteAsync(FbConnection db,FbTransaction tx,string sql,CancellationToken ct)
    {await using var command=Command(db,tx,sql);await command.ExecuteNonQueryAsync(ct);}
    private static async Task InsertJournalAsync(FbConnection db,FbTransaction tx,string id,string checksum,CancellationToken ct)
    {await using var command=Command(db,tx,"INSERT INTO GALAXY_SCHEMA_VERSION(MIGRATION_ID,CHECKSUM,APPLIED_AT) VALUES(@id,@hash,@time)");command.Parameters.Add("@id",FbDbType.VarChar).Value=id;command.Parameters.Add("@hash",FbDbType.VarChar).Value=checksum;command.Parameters.Add("@time",FbDbType.TimeStamp).Value=DateTime.UtcNow;await command.ExecuteNonQueryAsync(ct);}
    /// <summary>
    /// CreateNew makes each receipt write-once: a second write to the same path throws rather than
    /// overwriting, and Flush(true) pushes the data to disk before returning.
    /// </summary>
    private static void WriteNew<T>(string path,T value){using var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.Read);JsonSerializer.Serialize(stream,value);stream.Flush(true);}
    /// <summary>
    /// Returns the evidence of the first receipt, in ordinal folder order, that matches this
    /// migration, checksum and target and whose before.fbk still hashes to the recorded value;
    /// returns null otherwise.
    /// </summary>
    private static MigrationEvidence? FindBackup(string root, MigrationTarget target, string checksum)
    {
        if(!Directory.Exists(root))return null;
        foreach(string folder in Directory.EnumerateDirectories(root,"261102-modifier-xtraaddons-*",SearchOption.TopDirectoryOnly).Order(StringComparer.Ordinal))
        {
            // Folders that are reparse points are skipped, so only real subfolders of the root are
            // read.
            if((File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0)continue;
            string path=Path.Combine(folder,"backup.json");if(!File.Exists(path))continue;
            try{using var stream=File.OpenRead(path);var live=JsonSerializer.Deserialize<BackupRecord>(stream);
                string expectedBackup=Path.Combine(folder,"before.fbk");
                if(live!=null&&live.MigrationId==Id&&live.Checksum==checksum&&live.TargetIdentity==target.Identity&&live.Evidence!=null
                    && live.Evidence.Name=="DB" && live.Evidence.Engine=="Firebird" && live.Evidence.Identity==target.Identity
                    && Path.GetFullPath(live.Evidence.Backup)==Path.GetFullPath(expectedBackup)
                    && File.Exists(expectedBackup) && MigrationEngine.HashFile(expectedBackup)==live.Evidence.Sha256)
                    return live.Evidence;
            }catch(Exception exception) when(exception is IOException or JsonException or UnauthorizedAccessException or ArgumentException){}
        }
        return null;
    }
    /// <summary>
    /// The `with` expression returns a copy of the evidence whose Applied list holds this
    /// migration's id; a null backup stays null.
    /// </summary>
    private static ModifierExtraAddonsMigrationResult Result(string state,string original,MigrationEvidence? retained,
        MigrationTarget target,SchemaMigration definition)=>new(state,original,target.Identity,Id,definition.Checksum,retained is null?null:retained with{Applied=[Id]});
}
