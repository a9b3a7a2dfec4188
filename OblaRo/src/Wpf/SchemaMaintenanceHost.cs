/*
 * Runs one schema maintenance pass over the locally hosted Firebird databases configured as DB,
 * DBSALE and LOGSERVER. It prints a single JSON report to standard output and returns exit code 0
 * (verified or applied), 2 (review required) or 3 (pending). Run takes a setup lease and primary
 * ownership, checks the schema reference file against a pinned SHA-256, and creates a private
 * per-operation evidence folder before handing off to RunCoreAsync. RunCoreAsync verifies each
 * target's connection and on-disk identity, then calls SchemaReferenceReconciler for each local
 * target, re-checking the configuration before, between and after. TargetSummary records collected
 * along the way feed the final Report that Fail builds.
 */
using OblaRo.Core;
using OblaRo.DatabaseUpgrade;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace OblaRo.Wpf;

internal static class SchemaMaintenanceHost
{
    internal static int Run()
    {
        // The whole run has a 20-minute budget; when it expires, awaited work throws
        // OperationCanceledException, which is reported as CANCELLED_OR_TIMEOUT.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(20));
        // The operation id is a GUID in "N" form (32 hex digits, no hyphens), so it can serve
        // directly as the run folder name. The start time uses the round-trip "o" format.
        string operation = Guid.NewGuid().ToString("N"), started = DateTimeOffset.UtcNow.ToString("o");
        // stage names the step in progress so that failure reports can say where the run stopped;
        // runDirectory stays null until the evidence folder exists.
        string stage = "SetupLease", runDirectory = null;
        var targets = new List<TargetSummary>();
        // Setting e.Cancel keeps Ctrl+C from ending the process, so cancellation flows through the
        // token and still produces a report; the handler is removed in finally.
        ConsoleCancelEventHandler cancelled = (_, e) => { e.Cancel = true; cancellation.Cancel(); };
        Console.CancelKeyPress += cancelled;
        // Builds and prints the final report for every outcome, including success. If writing
        // result.json fails, the report is downgraded to Pending with EVIDENCE_WRITE_FAILED and
        // exit code 3. A complete state without a run folder is forced into that same downgrade by
        // the thrown IOException.
        int Fail(string state, string code, int exitCode)
        {
            bool complete = state is "Verified" or "Applied";
            string path = runDirectory == null ? null : Path.Combine(runDirectory, "result.json");
            var report = new Report(1, "1.0.217.407", operation, state, code,
                "343D49A930050662F0B9F1661B196F05295298014DD6E5085473EFDB8143D9C1",
                targets.ToArray(), path, started, DateTimeOffset.UtcNow.ToString("o"), complete);
            try
            {
                if (path != null) WriteNew(path, report);
                else if (complete) throw new IOException("Durable schema evidence is unavailable.");
            }
            catch { report = report with { State = "Pending", Code = "EVIDENCE_WRITE_FAILED", Complete = false, EvidencePath = null }; exitCode = 3; ReportFailure("Evidence", "EVIDENCE_WRITE_FAILED"); }
            // Standard output carries only this JSON line and is flushed before returning, so a
            // caller reading the process output gets the report even on failure.
            Console.Out.WriteLine(JsonSerializer.Serialize(report));
            Console.Out.Flush();
            return exitCode;
        }
        try
        {
            // Every later step runs under the setup lease, ownership and reference stream, because
            // these using declarations stay in scope until Run returns.
            using var setup = SchemaMaintenanceSetupLease.TryOpen();
            if (setup == null) return Fail("Pending", "SETUP_LEASE_UNAVAILABLE", 3);
            stage = "Ownership";
            using var ownership = new CommercialOwnership();
            if (!ownership.IsPrimary) return Fail("Pending", "POS_ACTIVE", 3);
            stage = "Reference";
            // The returned stream stays open with FileShare.Read for the rest of the run, so the
            // reference file cannot be opened for writing while reconciliation reads it by path.
            using var reference = OpenVerifiedReference(out string referencePath);
            stage = "Evidence";
            // The run folder is created only after the lease, ownership and reference checks pass;
            // failures before this point produce a report with a null EvidencePath.
            runDirectory = CreatePrivateRunDirectory(operation);
            WriteNew(Path.Combine(runDirectory, "started.json"),
                new { Format = 1, Operation = operation, Version = "1.0.217.407", Reference = "343D49A930050662F0B9F1661B196F05295298014DD6E5085473EFDB8143D9C1", State = "Preparing", StartedUtc = started, UserSid = CurrentUserSid() });
            stage = "ConfiguredConnection";
            // The lambda lets RunCoreAsync update the local stage variable, so exceptions from
            // inside it are reported with the per-target step name.
            RunCoreAsync(referencePath, runDirectory, targets, v => stage = v, cancellation.Token).GetAwaiter().GetResult();
            // Review outranks pending: if DB needs review and LOGSERVER is pending, the result is
            // ReviewRequired with exit code 2.
            if (targets.Any(t => t.State == "ReviewRequired")) return Fail("ReviewRequired", "SCHEMA_REVIEW_REQUIRED", 2);
            // An empty target list or any target not Verified or Applied gives exit code 3. For
            // example, a remote LOGSERVER leaves its summary Pending, so the run is pending.
            if (targets.Count == 0 || targets.Any(t => t.State is not ("Verified" or "Applied")))
                return Fail("Pending", "TARGET_PREPARATION_PENDING", 3);
            bool applied = targets.Any(t => t.State == "Applied");
            // One Applied target makes the whole run Applied; otherwise all targets are Verified
            // and the run reports Verified. Both return 0.
            return Fail(applied ? "Applied" : "Verified", "SCHEMA_VERIFIED", 0);
        }
        catch (OperationCanceledException) { ReportFailure(stage, "CANCELLED_OR_TIMEOUT"); return Fail("Pending", "CANCELLED_OR_TIMEOUT", 3); }
        catch (Exception ex) { ReportFailure(stage, "MAINTENANCE_FAILED", ex); return Fail("Pending", "MAINTENANCE_FAILED_" + ex.GetType().Name, 3); }
        finally { Console.CancelKeyPress -= cancelled; }
    }

    /// <summary>
    /// Phase one verifies each named target and collects those that are local and reachable. Phase
    /// two reconciles them one by one and writes a per-target summary file. Missing, remote or
    /// unreachable targets are recorded as Pending summaries rather than failing the run.
    /// </summary>
    private static async Task RunCoreAsync(string referencePath, string runDirectory, List<TargetSummary> results, Action<string> stage, CancellationToken cancellation)
    {
        var profilePath = OriginalConnectionProfile.DefaultMsiPath();
        var original = await OriginalLoginConnection.ReadAsync(profilePath, cancellation).ConfigureAwait(false);
        // The configuration is compared against what was read before the first database work, and
        // again before each reconcile and at the end. Any edit to the connection setup during the
        // run therefore aborts it.
        await AssertSameConfiguration(original, cancellation).ConfigureAwait(false);
        var local = new List<LocalTarget>();
        foreach (string name in new[] { "DB", "DBSALE", "LOGSERVER" })
        {
            cancellation.ThrowIfCancellationRequested();
            // A name must match exactly one configured target; zero or duplicate matches are both
            // reported as CONFIGURED_TARGET_MISSING.
            var target = original.Targets.Where(t => t.Name == name).ToArray();
            if (target.Length != 1) { results.Add(Summary(name, "Pending", "CONFIGURED_TARGET_MISSING")); continue; }
            FirebirdTarget configured = target[0];
            if (!InstalledDatabases.LocalHost(configured.Address.Host))
            { results.Add(Summary(name, "Pending", "REMOTE_DATABASE_REQUIRES_ITS_SERVER")); continue; }
            stage("VerifyConnection_" + name);
            var address = configured.Address;
            // Pooling is off, so each verification connection is really closed when disposed.
            // NoDatabaseTriggers keeps connection triggers from running during the check.
            var builder = new FirebirdSql.Data.FirebirdClient.FbConnectionStringBuilder
            {
                DataSource = address.Host, Port = address.Port, Database = address.Database,
                UserID = original.SyncUser, Password = original.SyncPassword, Charset = "WIN1252",
                Pooling = false, ConnectionTimeout = 15, Dialect = 3, NoDatabaseTriggers = true
            };
            string connectionString = builder.ToString();
            try
            {
                await using var db = new FirebirdSql.Data.FirebirdClient.FbConnection(connectionString);
                await db.OpenAsync(cancellation).ConfigureAwait(false);
                // MON$DATABASE_NAME returns the server's own file path for the attached database,
                // which is used as the target's identity instead of the configured alias.
                await using var command = new FirebirdSql.Data.FirebirdClient.FbCommand("SELECT MON$DATABASE_NAME FROM MON$DATABASE", db) { CommandTimeout = 15 };
                string identity = Convert.ToString(await command.ExecuteScalarAsync(cancellation).ConfigureAwait(false), System.Globalization.CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(identity)) throw new InvalidDataException("Database identity unavailable.");
                // The server path must resolve to a file that exists on this machine. It is
                // upper-cased for the identity so that later comparisons and the backup-folder
                // hash ignore case.
                var local1 = InstalledDatabases.LocalPath((identity ?? "").Trim());
                if (!File.Exists(local1)) throw new InvalidDataException("Local database identity unavailable.");
                local.Add(new LocalTarget(name, new MigrationTarget(name, "Firebird", local1.ToUpperInvariant(), connectionString)));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                ReportFailure("VerifyConnection_" + name, "DATABASE_CONNECTION_UNAVAILABLE", ex);
                results.Add(Summary(name, "Pending", "DATABASE_CONNECTION_UNAVAILABLE"));
            }
        }
        // If two names resolve to the same database file, the run stops. Otherwise the same file
        // would be reconciled twice into a single shared backup folder.
        if (local.Select(t => t.Target.Identity).Distinct(StringComparer.OrdinalIgnoreCase).Count() != local.Count)
            throw new InvalidDataException("Configured database identities overlap.");
        foreach (var target in local)
        {
            cancellation.ThrowIfCancellationRequested();
            await AssertSameConfiguration(original, cancellation).ConfigureAwait(false);
            stage("Reconcile_" + target.Name);
            // The backup folder is keyed by a hash of the identity and reused across runs, so
            // repeated runs against the same database share their recovery data.
            string backupDirectory = CreatePrivateBackupDirectory(target.Target.Identity);
            var result = await SchemaReferenceReconciler.EnsureAsync(referencePath, target.Target, backupDirectory, cancellation).ConfigureAwait(false);
            // The result must name the same target and the same pinned reference hash that this
            // run verified.
            if (result.Target != target.Name || !string.Equals(result.ReferenceSha256, "343D49A930050662F0B9F1661B196F05295298014DD6E5085473EFDB8143D9C1", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Schema result identity mismatch.");
            var issues = result.Issues ?? [];
            if (result.AppliedOperations < 0) throw new InvalidDataException("Invalid schema operation count.");
            // Any issue needing review, or a ReviewRequired result, makes the target
            // ReviewRequired. Otherwise a complete result keeps its own state, and an incomplete
            // one becomes Pending.
            string state = issues.Any(issue => issue.RequiresReview) || result.State == "ReviewRequired"
                ? "ReviewRequired" : result.Complete ? result.State : "Pending";
            // Codes are sanitised, de-duplicated and capped at 64 so that the summary stays small.
            string[] codes = issues.Select(i => SafeCode(i.Code)).Distinct().Take(64).ToArray();
            string evidencePath = null;
            if (!String.IsNullOrEmpty(result.EvidencePath))
            {
                evidencePath = InstalledDatabases.LocalPath(result.EvidencePath);
                // The trailing separator stops prefix tricks: with backups at C:\b\AB, a path like
                // C:\b\ABC\x.json does not pass as being inside C:\b\AB\.
                string expected = backupDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!evidencePath.StartsWith(expected, StringComparison.OrdinalIgnoreCase) || !File.Exists(evidencePath))
                    throw new InvalidDataException("Schema evidence is outside its protected operation folder.");
            }
            // A result that claims completion must point to an evidence file that exists inside
            // its backup folder.
            if (result.Complete && evidencePath == null)
                throw new InvalidDataException("Completed schema evidence unavailable.");
            var summary = new TargetSummary(target.Name, state, result.AppliedOperations,
                issues.Length, codes, issues.Length > 64, evidencePath);
            // Each target file is created new inside the run folder; a second summary for the same
            // name in one run would fail rather than overwrite.
            WriteNew(Path.Combine(runDirectory, target.Name + ".json"), summary);
            results.Add(summary);
        }
        await AssertSameConfiguration(original, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// The configuration source itself must be unchanged. The targets it resolves to now, sorted by
    /// name, must also equal the originally read targets element by element, so an added, removed
    /// or edited target fails the check.
    /// </summary>
    private static async Task AssertSameConfiguration(OriginalLoginConnection original, CancellationToken cancellation)
    {
        await original.Source.EnsureUnchangedAsync(cancellation).ConfigureAwait(false);
        var settings = OriginalUserSettings.Read(OriginalConnectionProfile.ProgramDirectory);
        var current = OriginalConnectionProfile.Resolve(original.Source, settings)
            .OrderBy(t => t.Name, StringComparer.Ordinal).ToArray();
        if (!original.Targets.OrderBy(t => t.Name, StringComparer.Ordinal).ToArray().AsSpan().SequenceEqual(current))
            throw new InvalidDataException("Configured targets changed during maintenance.");
    }

    /// <summary>
    /// The file must exist, be between 1 byte and 16 MiB, and have a SHA-256 matching the pin.
    /// Length is checked again on the open handle, since the file could change between FileInfo and
    /// open. On any failure the stream is disposed before rethrowing.
    /// </summary>
    private static FileStream OpenVerifiedReference(out string path)
    {
        if (!Regex.IsMatch("343D49A930050662F0B9F1661B196F05295298014DD6E5085473EFDB8143D9C1", "^[A-Fa-f0-9]{64}$", RegexOptions.CultureInvariant))
            throw new InvalidDataException("Reviewed schema reference pin has not been generated.");
        path = InstalledDatabases.LocalPath(Path.Combine(AppContext.BaseDirectory, "Database", "SchemaReference.json"));
        if (!new FileInfo(path).Exists || new FileInfo(path).Length is <= 0 or > 16 * 1024 * 1024)
            throw new InvalidDataException("Schema reference unavailable.");
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (stream.Length is <= 0 or > 16 * 1024 * 1024)
                throw new InvalidDataException("Schema reference length changed.");
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), "343D49A930050662F0B9F1661B196F05295298014DD6E5085473EFDB8143D9C1", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Schema reference hash mismatch.");
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }

    private static string CreatePrivateRunDirectory(string operation)
        => CreatePrivateDirectory(InstalledDatabases.LocalPath(Path.Combine(AppContext.BaseDirectory, ".updates", "schema", operation)));

    /// <summary>
    /// Hashing the upper-cased identity gives a fixed, path-safe folder name, so the same database
    /// maps to the same backup folder on every run.
    /// </summary>
    private static string CreatePrivateBackupDirectory(string identity)
    {
        string identityHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity.ToUpperInvariant())));
        return CreatePrivateDirectory(InstalledDatabases.LocalPath(Path.Combine(
            AppContext.BaseDirectory, ".updates", "database-backups", "schema", identityHash)), reuseExisting: true);
    }

    /// <summary>
    /// Creates or checks a folder that only the current user, LocalSystem and Administrators may
    /// use. A new folder gets protected rules with no inherited entries. An existing one is
    /// accepted only when reuse is allowed, its owner is one of those accounts, inheritance is
    /// blocked, and it has no Allow rule for any other account.
    /// </summary>
    private static string CreatePrivateDirectory(string path, bool reuseExisting = false)
    {
        using var identity = WindowsIdentity.GetCurrent();
        var owner = identity.User ?? throw new UnauthorizedAccessException("Current Windows identity unavailable.");
        // Distinct removes the duplicate when the current user is itself one of the well-known
        // accounts, so no rule is added twice.
        var allowed = new[] { owner, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) }.Distinct().ToArray();
        if (File.Exists(path)) throw new IOException("Maintenance evidence path is not a directory.");
        if (Directory.Exists(path))
        {
            // Run folders are named by a fresh GUID, so finding one already there means the path
            // is not this run's own.
            if (!reuseExisting) throw new IOException("Maintenance evidence already exists.");
            InstalledDatabases.LocalPath(path);
            var existing = new DirectoryInfo(path).GetAccessControl();
            if (existing.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier existingOwner
                || !allowed.Contains(existingOwner) || !existing.AreAccessRulesProtected
                || existing.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>()
                    .Any(rule => rule.AccessControlType == AccessControlType.Allow && !allowed.Contains((SecurityIdentifier)rule.IdentityReference)))
                throw new UnauthorizedAccessException("Existing schema recovery directory has broader access than permitted.");
            return path;
        }
        var info = Directory.CreateDirectory(path);
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.SetOwner(owner);
        foreach (var sid in allowed)
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        info.SetAccessControl(security);
        InstalledDatabases.LocalPath(path);
        return path;
    }

    /// <summary>
    /// CreateNew refuses an existing file, so evidence is written once and never overwritten.
    /// Flush(true) pushes the bytes to disk before returning. Payloads over 256 KiB are rejected
    /// before the file is created.
    /// </summary>
    private static void WriteNew(string path, object value)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        if (bytes.Length > 256 * 1024) throw new InvalidDataException("Maintenance report exceeds its bound.");
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        stream.Write(bytes); stream.Flush(true);
    }

    /// <summary>
    /// Summaries for targets that never reached reconciliation carry one issue, the given code,
    /// zero applied operations and no evidence path.
    /// </summary>
    private static TargetSummary Summary(string target, string state, string code)
        => new(target, state, 0, 1, [code], false, null);

    private static string CurrentUserSid()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User?.Value;
    }

    /// <summary>
    /// Keeps codes of 1 to 80 letters, digits or underscores. For example, "FK_MISSING" passes,
    /// while "bad code!" or an 81-character code becomes SCHEMA_ISSUE.
    /// </summary>
    private static string SafeCode(string code)
        => code is { Length: > 0 and <= 80 } && Regex.IsMatch(code, "^[A-Za-z0-9_]+$", RegexOptions.CultureInvariant)
            ? code : "SCHEMA_ISSUE";

    /// <summary>
    /// The diagnostic message carries only the code, the sanitised stage, the exception type name
    /// and its HResult in hex, never the exception's own message text.
    /// </summary>
    private static void ReportFailure(string stage, string code, Exception error = null)
        => PaidSaleDiagnostics.Report("Schema maintenance", Guid.Empty, "", "Pending",
            new InvalidOperationException(code + " at " + SafeCode(stage) + "; " + (error == null ? "no provider detail"
                : error.GetType().Name + "; 0x" + error.HResult.ToString("X8"))));

    /// <summary>
    /// Serialised both as the per-target evidence file and inside the final report. IssueCount is
    /// the raw issue count, while IssueCodes holds at most 64 distinct codes.
    /// </summary>
    internal sealed record TargetSummary(string Target, string State, int AppliedOperations,
        int IssueCount, string[] IssueCodes, bool IssueCodesTruncated, string EvidencePath);
    /// <summary>
    /// Format is a fixed 1, and Complete is true only for Verified or Applied states whose
    /// result.json was written.
    /// </summary>
    internal sealed record Report(int Format, string Version, string OperationId, string State,
        string Code, string ReferenceSha256, TargetSummary[] Targets, string EvidencePath,
        string StartedUtc, string FinishedUtc, bool Complete);
    /// <summary>
    /// Pairs the configured name with its verified migration target, whose identity is the
    /// upper-cased local file path.
    /// </summary>
    private sealed record LocalTarget(string Name, MigrationTarget Target);
}
