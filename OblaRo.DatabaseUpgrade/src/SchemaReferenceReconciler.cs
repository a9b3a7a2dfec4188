/*
 * Brings one local Firebird database (DB, DBSALE or LOGSERVER) into line with a JSON schema
 * reference, applying only CreateTable and AddColumn operations inside a single transaction and
 * leaving file evidence for each step. EnsureAsync serializes runs per database identity, then
 * reads or creates a pending.json record and freezes the plan and a copy of the reference in a
 * per-operation directory. It takes a Firebird backup, then applies the plan together with a
 * journal row in one transaction. pending.json moves through Prepared, BackedUp, CommitStarted,
 * CommitConfirmed and Complete. A later run classifies an unfinished record from the journal row
 * and a fresh metadata plan, then finishes it, resumes it or stops for review.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using OblaRo.Connection;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;

namespace OblaRo.DatabaseUpgrade;

public static class SchemaReferenceReconciler
{
    /// <summary>
    /// Contents of pending.json. BackupSha256 and BackupFile stay null until the backup stage
    /// records them, and State must be one of the five values ValidatePending accepts.
    /// </summary>
    sealed record Pending(string OperationId, string ReferenceSha256, string TargetIdentity, string PlanSha256, string State, string AttemptDirectory, string? BackupSha256, string? BackupFile = null);
    /// <summary>
    /// Stored once as plan.json. PlanSha256 is the OperationsHash of Operations, and ReadFrozen
    /// recomputes it on reload.
    /// </summary>
    sealed record Frozen(string OperationId, string ReferenceVersion, string ReferenceSha256, string Target, string TargetIdentity, string PlanSha256, SchemaDdlOperation[] Operations);
    /// <summary>
    /// Stored as complete.json. A second completion compares against it field by field instead of
    /// rewriting it.
    /// </summary>
    sealed record Completed(string OperationId, string ReferenceSha256, string TargetIdentity, string PlanSha256, string BackupSha256, int Operations, DateTimeOffset At);
    /// <summary>
    /// Result of ClassifyRecovery. Only CommittedVerified (finish) and ResumeOriginal (redo the
    /// transaction) let EnsureAsync go on; the other three end in a ReviewRequired result.
    /// </summary>
    internal enum SchemaRecoveryDecision { ResumeOriginal, CommittedVerified, CommittedSchemaNeedsReview, JournalMismatch, OutcomeNeedsReview }
    /// <summary>
    /// Reserved journal table. Plan removes it from the expected tables so it is never planned as a
    /// CreateTable; EnsureJournal creates it on its own.
    /// </summary>
    const string Journal = "GALAXY_SCHEMA_VERSION";
    /// <summary>
    /// One semaphore per target identity, compared case-insensitively and never removed, so runs
    /// against the same database in this process wait for each other; schema.lock adds exclusion
    /// across processes.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns Verified when nothing is needed and Applied after a confirmed commit. Returns
    /// ReviewRequired when the plan cannot apply, recovery is ambiguous, or an older reference was
    /// finished instead of the current one. Other failures throw after failure evidence is written.
    /// </summary>
    public static async Task<SchemaReconcileResult> EnsureAsync(string referencePath, MigrationTarget target, string backupRoot, CancellationToken cancellation = default)
    {
        if (target.Engine != "Firebird" || target.Name is not ("DB" or "DBSALE" or "LOGSERVER")) throw new InvalidDataException("Unsupported structural target.");
        referencePath = InstalledDatabases.LocalPath(referencePath);
        // The reference is capped at 16 MiB, and ReadBounded also rejects an empty or missing
        // file.
        var bytes = await ReadBounded(referencePath, 16 * 1024 * 1024, cancellation);
        // Hashes the raw bytes, not the parsed schema, so any byte change in the file gives a
        // different hash and, during recovery, sets priorReference.
        string referenceHash = Hash(bytes);
        var reference = SchemaReference.Read(Encoding.UTF8.GetString(bytes), "1.0.217.407");
        // Single throws when the reference has no entry or several entries for this target.
        var expected = reference.Databases.Single(d => d.Target == target.Name);
        string root = InstalledDatabases.LocalPath(backupRoot);
        Directory.CreateDirectory(root);
        // The gate is awaited before the try, so a cancelled wait throws without reaching the
        // finally that releases it.
        var gate = Gates.GetOrAdd(target.Identity, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellation);
        string? attempt = null;
        Pending? pending = null;
        Frozen? frozen = null;
        bool priorReference = false;
        // stage, commitStarted and commitConfirmed exist for the catch block, which records how
        // far the run got.
        string stage = "Preflight";
        bool commitStarted = false;
        bool commitConfirmed = false;
        string pendingPath = Path.Combine(root, "pending.json");
        // Each call gets a fresh report name, because WriteNewBytes refuses to overwrite an
        // existing file.
        string report = NewReportPath(root);

        // Builds a ReviewRequired result with zero operations and a single flagged issue. It
        // carries the current reference hash even when pending refers to an older one, and writes
        // it to the report.
        SchemaReconcileResult Result(string code, string detail)
        {
            var review = new SchemaReconcileResult(target.Name, "ReviewRequired", referenceHash, 0, new[] { new SchemaIssue(code, "", null, detail, true) }, report) { OperationId = pending?.OperationId };
            WriteReport(report, new { result = review, ReferenceSha256 = pending?.ReferenceSha256, State = pending?.State, DateTimeOffset.UtcNow, details_redacted = false });
            return review;
        }

        try
        {
            // FileShare.None makes a second process fail to open the lock instead of waiting. The
            // lock is held until EnsureAsync leaves this block.
            using var exclusive = new FileStream(InstalledDatabases.LocalPath(Path.Combine(root, "schema.lock")), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // Pooling is off so disposal really closes the connection. NoDatabaseTriggers keeps
            // database-level triggers from running on connect.
            var builder = new FbConnectionStringBuilder(target.ConnectionString) { Pooling = false, NoDatabaseTriggers = true };
            if (!InstalledDatabases.LocalHost(builder.DataSource)) throw new InvalidDataException("Shared structural changes must run on their local server.");
            await using var db = new FbConnection(builder.ToString());
            await db.OpenAsync(cancellation);
            // Confirms the server's own database file name, normalized by LocalPath, equals
            // target.Identity and exists locally before anything is read or changed.
            using (var identity = new FbCommand("SELECT MON$DATABASE_NAME FROM MON$DATABASE", db) { CommandTimeout = 15 })
            {
                string? databaseName = Convert.ToString(await identity.ExecuteScalarAsync(cancellation))?.Trim();
                if (databaseName is null || !InstalledDatabases.LocalPath(databaseName).Equals(target.Identity, StringComparison.OrdinalIgnoreCase)
                    || !File.Exists(databaseName)) throw new InvalidDataException("The structural target identity changed.");
            }

            // workingExpected is the schema that planning and verification use. When resuming, it
            // is replaced by the retained reference so that a newer reference file cannot alter an
            // operation already in flight.
            SchemaDatabase workingExpected = expected;
            bool needsFreshBackup = false;
            // With no pending.json, or with one in state Complete, the run plans afresh from the
            // current reference.
            if (File.Exists(pendingPath))
            {
                var bounded = await ReadBounded(pendingPath, 16 * 1024, cancellation);
                pending = JsonSerializer.Deserialize<Pending>(bounded) ?? throw new InvalidDataException("Invalid structural recovery evidence.");
                ValidatePending(pending, root, target);
                if (pending.State != "Complete")
                {
                    attempt = pending.AttemptDirectory;
                    // ReadFrozen ties plan.json to pending.json, and the next lines check that the
                    // retained reference copy still hashes to the value pending recorded.
                    frozen = await ReadFrozen(pending, target, cancellation);
                    var refBytes = await ReadBounded(Path.Combine(attempt, "reference.json"), 16 * 1024 * 1024, cancellation);
                    if (Hash(refBytes) != pending.ReferenceSha256) throw new InvalidDataException("Retained structural reference differs from its original identity.");
                    var retainedReference = SchemaReference.Read(Encoding.UTF8.GetString(refBytes), frozen.ReferenceVersion);
                    workingExpected = retainedReference.Databases.Single(d => d.Target == target.Name);
                    // When the current reference differs from the retained one, this run only
                    // finishes the old operation and reports ReviewRequired instead of Applied.
                    priorReference = pending.ReferenceSha256 != referenceHash;
                    string? journal = await ReadJournal(db, pending.OperationId, cancellation);
                    var retained = await ReadPlan(db, workingExpected, target.Name, cancellation);
                    // Example: journal row equals the plan hash and the fresh plan is current
                    // gives CommittedVerified. No row and a fresh plan equal to the frozen
                    // operations gives ResumeOriginal.
                    var recovered = ClassifyRecovery(journal, pending.PlanSha256, retained, frozen.Operations);
                    // The earlier transaction committed and the schema matches, so only completion
                    // evidence is written and no DDL runs.
                    if (recovered == SchemaRecoveryDecision.CommittedVerified)
                    {
                        VerifyBackup(pending);
                        commitConfirmed = true;
                        CompleteOriginal(pending, frozen);
                        // complete.json is written before State becomes Complete. A crash in
                        // between leaves pending unfinished, and the next run reaches
                        // CompleteOriginal again, which accepts the existing marker.
                        pending = pending with { State = "Complete" };
                        Write(pendingPath, pending);
                        if (priorReference) return Result("PriorReferenceReconciled", "The original committed reference was verified. The current reference remains pending for a separate maintenance pass.");
                        var completed = new SchemaReconcileResult(target.Name, "Applied", referenceHash, frozen.Operations.Length, retained.Issues, report) { OperationId = pending.OperationId };
                        WriteReport(report, new { result = completed, completed = true, DateTimeOffset.UtcNow, details_redacted = false });
                        return completed;
                    }
                    // Review outcomes leave the database and pending.json untouched, so later runs
                    // keep returning the same review result until the evidence is dealt with.
                    if (recovered != SchemaRecoveryDecision.ResumeOriginal) return Result(recovered == SchemaRecoveryDecision.JournalMismatch ? "OriginalJournalMismatch"
                        : recovered == SchemaRecoveryDecision.CommittedSchemaNeedsReview ? "CommittedSchemaNeedsReview" : "OriginalOutcomeNeedsReview",
                        "The original operation could not be reconciled from its journal and exact retained plan. Its identity and evidence are preserved.");
                    // A Prepared record has no backup yet, so only a recorded backup is verified
                    // here.
                    if (pending.BackupSha256 is not null) VerifyBackup(pending);
                    WriteNewBytes(Path.Combine(attempt, "resume-" + Guid.NewGuid().ToString("N") + ".json"), JsonSerializer.SerializeToUtf8Bytes(new { pending.OperationId, pending.State, pending.BackupSha256, pending.BackupFile, DateTimeOffset.UtcNow }));
                    // A resumed run always takes a new backup, so the backup reflects the database
                    // just before this attempt's transaction; pending then points to the newer
                    // file.
                    needsFreshBackup = true;
                }
            }

            // No resumable operation, so a new plan is built from the current reference.
            if (frozen is null)
            {
                var current = await ReadPlan(db, expected, target.Name, cancellation);
                // Returns Verified when already current and ReviewRequired when the plan cannot
                // apply; neither case creates an operation directory.
                if (!current.CanApply || current.IsCurrent)
                {
                    var unchanged = new SchemaReconcileResult(target.Name, current.IsCurrent ? "Verified" : "ReviewRequired", referenceHash, 0, current.Issues, report);
                    WriteReport(report, new { result = unchanged, DateTimeOffset.UtcNow, details_redacted = false });
                    return unchanged;
                }
                // The identifier must match the pattern checked in ValidatePending and
                // ReadJournal. With 32 hex digits from the Guid it is 49 characters, which fits
                // the 96-character journal key.
                string operationId = "261109-structure-" + Guid.NewGuid().ToString("N");
                attempt = InstalledDatabases.LocalPath(Path.Combine(root, operationId));
                Directory.CreateDirectory(attempt);
                frozen = new Frozen(operationId, reference.Version, referenceHash, target.Name, target.Identity, OperationsHash(current.Operations), current.Operations);
                // The reference copy and plan.json are written before pending.json, so any pending
                // record points at a directory that already holds both.
                WriteNewBytes(Path.Combine(attempt, "reference.json"), bytes);
                WriteNewBytes(Path.Combine(attempt, "plan.json"), JsonSerializer.SerializeToUtf8Bytes(frozen));
                pending = new Pending(operationId, referenceHash, target.Identity, frozen.PlanSha256, "Prepared", attempt, null);
                Write(pendingPath, pending);
            }

            if (pending is null || attempt is null) throw new InvalidDataException("Original structural operation is unavailable.");
            // A backup is taken for a new operation and for every resume.
            if (pending.BackupSha256 is null || needsFreshBackup)
            {
                stage = "Backup";
                string backup = InstalledDatabases.LocalPath(Path.Combine(attempt, "before-" + Guid.NewGuid().ToString("N") + ".fbk"));
                // The backup service reuses the same non-pooled connection string, and the backup
                // file gets a unique name inside the operation directory.
                var service = new FbBackup
                {
                    ConnectionString = builder.ToString(),
                    Options = FbBackupFlags.NoGarbageCollect,
                    Verbose = true
                };
                service.BackupFiles.Add(new FbBackupFile(backup));
                await service.ExecuteAsync(cancellation);
                // A missing or empty backup stops the run before any schema change.
                if (!File.Exists(backup) || new FileInfo(backup).Length == 0) throw new IOException("Structural backup was not created.");
                string backupHash = MigrationEngine.HashFile(backup);
                WriteNewBytes(Path.Combine(attempt, "backup-" + Path.GetFileNameWithoutExtension(backup) + ".json"),
                    JsonSerializer.SerializeToUtf8Bytes(new { pending.OperationId, BackupFile = backup, Sha256 = backupHash, Length = new FileInfo(backup).Length, At = DateTimeOffset.UtcNow }));
                // Recording the backup path and hash moves the operation to BackedUp; a crash
                // after this resumes with this backup verified and then replaced.
                pending = pending with { State = "BackedUp", BackupSha256 = backupHash, BackupFile = backup };
                Write(pendingPath, pending);
            }

            // The whole backup file is re-hashed before any DDL runs.
            VerifyBackup(pending);
            cancellation.ThrowIfCancellationRequested();
            stage = "JournalPreparation";
            // The journal table is created and committed in its own transaction, so the schema
            // transaction below can insert into it.
            await EnsureJournal(db, cancellation);
            stage = "SchemaTransaction";
            // One write transaction holds the journal row and every DDL statement, so they commit
            // or are discarded together.
            await using (var tx = await db.BeginTransactionAsync(WriteOptions(), cancellation))
            {
                // The journal row goes in first. Its primary key rejects a second row with the
                // same operation identifier.
                await InsertJournal(db, tx, pending.OperationId, pending.PlanSha256, cancellation);
                var expectedDatabase = workingExpected;
                // Metadata is re-read inside the transaction, and the plan must equal the frozen
                // one exactly, so drift since planning stops the run before any DDL.
                var actual = await FirebirdSchemaMetadata.ReadAsync(db, tx, target.Name, cancellation);
                var plan = Plan(expectedDatabase, actual);
                if (!plan.CanApply || !SameOperations(plan.Operations, frozen.Operations))
                    throw new InvalidDataException("Schema differs from the original retained plan; no structural operation was applied.");
                foreach (var operation in frozen.Operations)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Any operation kind other than the two allowed ones throws before it
                    // executes, and nothing in the transaction commits.
                    if (operation.Kind is not "CreateTable" and not "AddColumn") throw new InvalidDataException("Unapproved structural operation.");
                    await Execute(db, tx, operation.Sql, cancellation);
                }
                var postExpected = workingExpected;
                actual = await FirebirdSchemaMetadata.ReadAsync(db, tx, target.Name, cancellation);
                // Verifies the result against the same expected schema before committing, still
                // inside the transaction.
                if (!Plan(postExpected, actual).IsCurrent) throw new InvalidDataException("Structural changes did not match the original reference; the transaction will roll back.");
                // CommitStarted is persisted before the commit, so a crash during CommitAsync
                // leaves evidence that the outcome must be decided from the journal.
                pending = pending with { State = "CommitStarted" };
                Write(pendingPath, pending);
                stage = "Commit";
                cancellation.ThrowIfCancellationRequested();
                commitStarted = true;
                await tx.CommitAsync(cancellation);
                commitConfirmed = true;
            }
            pending = pending with { State = "CommitConfirmed" };
            Write(pendingPath, pending);
            stage = "PostCommitVerification";
            // Post-commit checks run outside the transaction. A mismatch throws with
            // commitConfirmed true and leaves pending at CommitConfirmed for the next run to
            // classify.
            string? confirmed = await ReadJournal(db, pending.OperationId, cancellation);
            var verified = await ReadPlan(db, workingExpected, target.Name, cancellation);
            if (confirmed != pending.PlanSha256 || !verified.IsCurrent) throw new InvalidDataException("Committed structural operation needs journal and metadata review.");
            CompleteOriginal(pending, frozen);
            pending = pending with { State = "Complete" };
            Write(pendingPath, pending);
            if (priorReference) return Result("PriorReferenceReconciled", "The original reference was reconciled. The current reference remains pending for a separate maintenance pass.");
            var result = new SchemaReconcileResult(target.Name, "Applied", referenceHash, frozen.Operations.Length, verified.Issues, report) { OperationId = pending.OperationId };
            WriteReport(report, new { result, DateTimeOffset.UtcNow, details_redacted = false });
            return result;
        }
        catch (Exception ex)
        {
            // Failure evidence is written only once an operation directory exists. Errors while
            // writing it are swallowed so the original exception is the one rethrown.
            if (attempt is not null) try
            {
                string failure = Path.Combine(attempt, "failure-" + Guid.NewGuid().ToString("N") + ".json");
                string? operationId = pending?.OperationId;
                string failedStage = stage;
                bool started = commitStarted;
                bool confirmed = commitConfirmed;
                // Examples: a throw during backup gives PreparationFailed; a throw from
                // CommitAsync gives CommitUnconfirmed. A cancellation between saving CommitStarted
                // and setting commitStarted also gives CommitUnconfirmed through the saved state.
                string publicOutcome = confirmed ? "CommitConfirmedReviewRequired" : started || pending?.State == "CommitStarted" ? "CommitUnconfirmed" : "PreparationFailed";
                string errorType = ex.GetType().Name;
                // Records only the exception type name and up to 16 distinct Firebird error
                // numbers, with no message text.
                WriteNewBytes(failure, JsonSerializer.SerializeToUtf8Bytes(new { operationId, stage = failedStage, commitStarted = started, commitConfirmed = confirmed, outcome = publicOutcome, errorType, errorNumbers = ex is FbException fb ? fb.Errors.Cast<FbError>().Select(e => e.Number).Distinct().Take(16).ToArray() : Array.Empty<int>(), DateTimeOffset.UtcNow }));
            }
            catch { }
            throw;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Loads plan.json and refuses it unless every identity field agrees with pending and the
    /// target. The operation list must be non-empty and hash back to PlanSha256.
    /// </summary>
    static async Task<Frozen> ReadFrozen(Pending pending, MigrationTarget target, CancellationToken ct)
    {
        var frozen = JsonSerializer.Deserialize<Frozen>(await ReadBounded(Path.Combine(pending.AttemptDirectory, "plan.json"), 16 * 1024 * 1024, ct))
            ?? throw new InvalidDataException("Original structural plan is missing.");
        if (frozen.OperationId != pending.OperationId || frozen.ReferenceSha256 != pending.ReferenceSha256 || frozen.TargetIdentity != target.Identity
            || frozen.Target != target.Name || frozen.PlanSha256 != pending.PlanSha256 || frozen.Operations is not { Length: > 0 } || OperationsHash(frozen.Operations) != pending.PlanSha256)
            throw new InvalidDataException("Original structural plan identity differs.");
        return frozen;
    }

    /// <summary>
    /// Checks the identifier pattern, both hash formats, the target identity and the state. It also
    /// requires the recorded directory to be exactly root joined with the operation identifier.
    /// </summary>
    static void ValidatePending(Pending value, string root, MigrationTarget target)
    {
        if (value.OperationId is null || !Regex.IsMatch(value.OperationId, "^261109-structure-[a-f0-9]{32}$") || !IsHash(value.ReferenceSha256)
            || !IsHash(value.PlanSha256) || value.TargetIdentity != target.Identity
            || value.State is not ("Prepared" or "BackedUp" or "CommitStarted" or "CommitConfirmed" or "Complete"))
            throw new InvalidDataException("Structural recovery identity is invalid.");
        string expected = InstalledDatabases.LocalPath(Path.Combine(root, value.OperationId));
        if (!string.Equals(InstalledDatabases.LocalPath(value.AttemptDirectory), expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Original structural evidence escaped its protected directory.");
    }

    /// <summary>
    /// Accepts only a non-empty .fbk file placed directly in the operation directory whose current
    /// SHA-256 equals the recorded hash.
    /// </summary>
    static void VerifyBackup(Pending value)
    {
        if (!IsHash(value.BackupSha256) || value.BackupFile is null) throw new InvalidDataException("Original structural backup is unavailable.");
        string backup = InstalledDatabases.LocalPath(value.BackupFile);
        if (!string.Equals(Path.GetDirectoryName(backup), value.AttemptDirectory, StringComparison.OrdinalIgnoreCase)
            || !Path.GetFileName(backup).EndsWith(".fbk", StringComparison.Ordinal) || !File.Exists(backup) || new FileInfo(backup).Length == 0
            || MigrationEngine.HashFile(backup) != value.BackupSha256) throw new InvalidDataException("Original structural backup identity differs.");
    }

    /// <summary>
    /// Repeatable: an existing complete.json is only compared with pending and the plan's operation
    /// count, and a differing one throws.
    /// </summary>
    static void CompleteOriginal(Pending pending, Frozen frozen)
    {
        VerifyBackup(pending);
        string marker = Path.Combine(pending.AttemptDirectory, "complete.json");
        if (File.Exists(marker))
        {
            var existing = JsonSerializer.Deserialize<Completed>(File.ReadAllBytes(InstalledDatabases.LocalPath(marker))) ?? throw new InvalidDataException("Original completion evidence is invalid.");
            if (existing.OperationId != pending.OperationId || existing.ReferenceSha256 != pending.ReferenceSha256 || existing.TargetIdentity != pending.TargetIdentity
                || existing.PlanSha256 != pending.PlanSha256 || existing.BackupSha256 != pending.BackupSha256 || existing.Operations != frozen.Operations.Length)
                throw new InvalidDataException("Original completion evidence differs.");
            return;
        }
        // BackupSha256 is non-null here because VerifyBackup at the top of this method already
        // required a valid hash.
        WriteNewBytes(marker, JsonSerializer.SerializeToUtf8Bytes(new Completed(pending.OperationId, pending.ReferenceSha256, pending.TargetIdentity, pending.PlanSha256, pending.BackupSha256!, frozen.Operations.Length, DateTimeOffset.UtcNow)));
    }

    /// <summary>
    /// Reads metadata in a read-only transaction that is rolled back, so building a plan never
    /// changes the database.
    /// </summary>
    static async Task<SchemaReferencePlan> ReadPlan(FbConnection db, SchemaDatabase expected, string target, CancellationToken ct)
    {
        await using var tx = await db.BeginTransactionAsync(ReadOptions(), ct);
        var plan = Plan(expected, await FirebirdSchemaMetadata.ReadAsync(db, tx, target, ct));
        await tx.RollbackAsync(ct);
        return plan;
    }

    /// <summary>
    /// Both sides' journal tables must pass ValidateJournal. The journal table is removed only from
    /// the expected side before SchemaReferencePlan.Create compares them.
    /// </summary>
    static SchemaReferencePlan Plan(SchemaDatabase expected, SchemaDatabase actual)
    {
        var reserved = expected.Tables.SingleOrDefault(static t => t.Name == Journal);
        if (reserved is not null) ValidateJournal(reserved);
        var actualReserved = actual.Tables.SingleOrDefault(static t => t.Name == Journal);
        if (actualReserved is not null) ValidateJournal(actualReserved);
        return SchemaReferencePlan.Create(expected with { Tables = expected.Tables.Where(static t => t.Name != Journal).ToArray() }, actual);
    }

    /// <summary>
    /// The journal must be a plain table with exactly three columns and no triggers. Only
    /// primary-key and not-null constraints are allowed, with MIGRATION_ID as the sole primary key.
    /// </summary>
    static void ValidateJournal(SchemaTable table)
    {
        if (table.IsView || table.RelationType != 0 || table.ExternalFile is not null || table.Columns.Length != 3 || table.Triggers.Length != 0
            || table.Constraints.Any(static c => c.Kind.Trim() is not ("PRIMARY KEY" or "NOT NULL"))
            || table.PrimaryKeys.Length != 1 || !table.PrimaryKeys[0].Columns.SequenceEqual(["MIGRATION_ID"]))
            throw new InvalidDataException("Reserved structural journal schema differs.");
        // MIGRATION_ID needs at least 96 characters and CHECKSUM at least 64. Both must be
        // not-null, uncomputed, unchecked, non-array columns of type code 37.
        foreach (var pair in new[] { ("MIGRATION_ID", 96), ("CHECKSUM", 64) })
        {
            var column = table.Columns.SingleOrDefault(c => c.Name == pair.Item1);
            if (column is null || column.FieldType != 37 || !(column.CharacterLength >= pair.Item2) || !column.NotNull || column.ComputedSource is not null || column.HasCheck || column.Dimensions != 0)
                throw new InvalidDataException("Reserved structural journal fields differ.");
        }
        // APPLIED_AT must be nullable, uncomputed, unchecked and of type code 35.
        var timestamp = table.Columns.SingleOrDefault(static c => c.Name == "APPLIED_AT");
        if (timestamp is null || timestamp.FieldType != 35 || timestamp.NotNull || timestamp.ComputedSource is not null || timestamp.HasCheck || timestamp.Dimensions != 0)
            throw new InvalidDataException("Reserved structural journal timestamp differs.");
    }

    /// <summary>
    /// Creates the journal only when JournalExists finds no user table of that name. The created
    /// columns meet the minimum lengths ValidateJournal checks.
    /// </summary>
    static async Task EnsureJournal(FbConnection db, CancellationToken ct)
    {
        if (await JournalExists(db, ct)) return;
        await using var tx = await db.BeginTransactionAsync(WriteOptions(), ct);
        await Execute(db, tx, "CREATE TABLE GALAXY_SCHEMA_VERSION (MIGRATION_ID VARCHAR(96) DEFAULT '' NOT NULL PRIMARY KEY,CHECKSUM VARCHAR(64) DEFAULT '' NOT NULL,APPLIED_AT TIMESTAMP DEFAULT NULL)", ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Values go in as parameters; APPLIED_AT is the UTC time of the insert.
    /// </summary>
    static async Task InsertJournal(FbConnection db, FbTransaction tx, string operation, string hash, CancellationToken ct)
    {
        using var command = new FbCommand("INSERT INTO GALAXY_SCHEMA_VERSION (MIGRATION_ID,CHECKSUM,APPLIED_AT) VALUES (@id,@checksum,@time)", db, tx) { CommandTimeout = 15 };
        command.Parameters.Add("@id", FbDbType.VarChar, 96).Value = operation;
        command.Parameters.Add("@checksum", FbDbType.VarChar, 64).Value = hash;
        command.Parameters.Add("@time", FbDbType.TimeStamp).Value = DateTime.UtcNow;
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// A journal row decides alone whether the commit happened. Without one, resuming requires the
    /// fresh plan to be applicable, not current, and equal to the frozen operations; anything else
    /// needs review.
    /// </summary>
    internal static SchemaRecoveryDecision ClassifyRecovery(string? journalHash, string originalHash, SchemaReferencePlan fresh, SchemaDdlOperation[] original)
    {
        if (journalHash is not null)
            return journalHash == originalHash ? fresh.IsCurrent ? SchemaRecoveryDecision.CommittedVerified : SchemaRecoveryDecision.CommittedSchemaNeedsReview : SchemaRecoveryDecision.JournalMismatch;
        return fresh.CanApply && !fresh.IsCurrent && SameOperations(fresh.Operations, original) ? SchemaRecoveryDecision.ResumeOriginal : SchemaRecoveryDecision.OutcomeNeedsReview;
    }

    /// <summary>
    /// Equality of operation lists is equality of their serialized JSON, so both order and every
    /// property value count.
    /// </summary>
    internal static string OperationsHash(SchemaDdlOperation[] operations) => Hash(JsonSerializer.SerializeToUtf8Bytes(operations));
    internal static bool SameOperations(SchemaDdlOperation[] left, SchemaDdlOperation[] right) => OperationsHash(left) == OperationsHash(right);

    /// <summary>
    /// Lowercase hex output matches the pattern IsHash accepts.
    /// </summary>
    static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    static bool IsHash(string? value) => value is not null && Regex.IsMatch(value, "^[a-f0-9]{64}$");

    /// <summary>
    /// The size is checked before and after reading because the file can change in between.
    /// </summary>
    static async Task<byte[]> ReadBounded(string path, int maximum, CancellationToken ct)
    {
        path = InstalledDatabases.LocalPath(path);
        var info = new FileInfo(path);
        if (!info.Exists || info.Length <= 0 || info.Length > maximum) throw new InvalidDataException("Structural evidence size is invalid.");
        var bytes = await File.ReadAllBytesAsync(path, ct);
        if (bytes.Length > maximum) throw new InvalidDataException("Structural evidence exceeded its bound.");
        return bytes;
    }
    /// <summary>
    /// NoWait makes a lock conflict fail at once instead of blocking.
    /// </summary>
    static FbTransactionOptions ReadOptions() => new() { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.NoWait | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion };
    static FbTransactionOptions WriteOptions() => new() { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion };
    static async Task Execute(FbConnection db, FbTransaction tx, string sql, CancellationToken ct)
    {
        using var command = new FbCommand(sql, db, tx) { CommandTimeout = 15 };
        await command.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Counts only non-system relations with the exact reserved name.
    /// </summary>
    static async Task<bool> JournalExists(FbConnection db, CancellationToken ct)
    {
        using var command = new FbCommand("SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME='GALAXY_SCHEMA_VERSION' AND COALESCE(RDB$SYSTEM_FLAG,0)=0", db) { CommandTimeout = 15 };
        return Convert.ToInt32(await command.ExecuteScalarAsync(ct)) == 1;
    }

    /// <summary>
    /// Returns null when the table or the row is missing, or when the stored value is not a string.
    /// </summary>
    static async Task<string?> ReadJournal(FbConnection db, string operation, CancellationToken ct)
    {
        if (!Regex.IsMatch(operation, "^261109-structure-[a-f0-9]{32}$")) throw new InvalidDataException("Invalid structural operation identity.");
        if (!await JournalExists(db, ct)) return null;
        using var command = new FbCommand("SELECT CHECKSUM FROM GALAXY_SCHEMA_VERSION WHERE MIGRATION_ID=@id", db) { CommandTimeout = 15 };
        command.Parameters.Add("@id", FbDbType.VarChar, 96).Value = operation;
        return await command.ExecuteScalarAsync(ct) as string;
    }

    internal static string NewReportPath(string root) => Path.Combine(root, "schema-report-" + Guid.NewGuid().ToString("N") + ".json");
    internal static void WriteReport(string path, object value) => WriteNewBytes(path, JsonSerializer.SerializeToUtf8Bytes(value));
    /// <summary>
    /// CreateNew never overwrites existing evidence, and Flush(true) pushes the bytes to disk
    /// before returning.
    /// </summary>
    static void WriteNewBytes(string path, byte[] value)
    {
        path = InstalledDatabases.LocalPath(path);
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        stream.Write(value);
        stream.Flush(true);
    }
    /// <summary>
    /// Writes to a uniquely named temp file, then moves it over the target, so pending.json is
    /// replaced whole rather than rewritten in place.
    /// </summary>
    static void Write(string path, object value)
    {
        path = InstalledDatabases.LocalPath(path);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".writing";
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, value);
            stream.Flush(true);
        }
        File.Move(temp, path, true);
    }
}
