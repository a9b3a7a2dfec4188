/*
 * Records synchronization attempts in a standalone SQLite file and serves them back as filtered
 * ten-row pages. The writable constructor creates or upgrades the schema, while OpenExisting opens
 * the file read-only and changes no schema; every method then opens its own unpooled connection. A
 * caller starts an attempt with Begin, which returns the row id that Save later updates with a
 * bounded trace and a final state, and ReconcileCatalog closes outstanding attempts in bulk.
 * PreserveSkipped keeps a hashed, protected copy of a skipped queue change in a second table, and
 * Read adapts to files that lack the newer columns.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using OblaRo.Core;
using System.Data;
using System.Security.Cryptography;

namespace OblaRo.Sync;

// Internal diagnostics store. It is deliberately outside of the operational
// queue databases so deleting it cannot modify synchronized data.
public sealed class SyncDebugStore
{
    /// <summary>
    /// path always holds the absolute form of the given path; readOnly decides both whether the
    /// constructor builds the schema and the open mode used by Open.
    /// </summary>
    private readonly string path; private readonly bool readOnly;
    public SyncDebugStore(string path) : this(path, false) { }
    public static SyncDebugStore OpenExisting(string path) => new SyncDebugStore(path, true);
    private SyncDebugStore(string path, bool readOnly)
    {
        // Reading the lazy value runs the SQLite provider initialization once per process, before
        // any connection is created here.
        _ = Native.Value;
        this.path = Path.GetFullPath(path); this.readOnly = readOnly;
        // Only a writable store creates the directory, file and schema; a read-only store needs an
        // existing file, because Open uses ReadOnly mode, which does not create one.
        if (!readOnly)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this.path)!);
            // With pooling off, disposing a connection releases the file, and DefaultTimeout makes
            // a locked database fail after two seconds instead of waiting.
            using var c = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = this.path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false, DefaultTimeout = 2 }.ToString());
        c.Open();
        using var cmd = c.CreateCommand();
        // WAL journaling lets Read proceed while a writer holds the database, and the IF NOT
        // EXISTS clauses leave an existing schema as it is on every construction.
        cmd.CommandText = @"PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS sync_debug (
  id INTEGER PRIMARY KEY,operation TEXT NOT NULL,kind TEXT NOT NULL,table_name TEXT NOT NULL,
  state TEXT NOT NULL,attempt INTEGER NOT NULL,started TEXT NOT NULL,finished TEXT,
  code TEXT NOT NULL DEFAULT '',field TEXT NOT NULL DEFAULT '',details TEXT NOT NULL DEFAULT '[]');
CREATE INDEX IF NOT EXISTS ix_sync_debug_operation ON sync_debug(operation,id);
CREATE TABLE IF NOT EXISTS sync_skipped (
  operation TEXT PRIMARY KEY,payload_hash TEXT NOT NULL,protected_payload BLOB NOT NULL,created_at TEXT NOT NULL);";
        cmd.ExecuteNonQuery();
        // Existing databases from an earlier bootstrap need only additive
        // role and station columns. No synchronized data is changed and
        // every subsequent statement remains inside this explicit transaction.
        using var tx = c.BeginTransaction();
        cmd.Transaction = tx;
        cmd.CommandText = "PRAGMA table_info(sync_debug)";
        var columns = new HashSet<string>();
        // Column 1 of each table_info row is the column name.
        using (var r = cmd.ExecuteReader()) while (r.Read()) columns.Add(r.GetString(1));
        // Older rows receive '' as role and 0 as station, the same values Begin uses by default.
        if (!columns.Contains("role"))
        {
            cmd.CommandText = "ALTER TABLE sync_debug ADD COLUMN role TEXT NOT NULL DEFAULT ''";
            cmd.ExecuteNonQuery();
        }
        if (!columns.Contains("station"))
        {
            cmd.CommandText = "ALTER TABLE sync_debug ADD COLUMN station INTEGER NOT NULL DEFAULT 0";
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        }
    }
    /// <summary>
    /// Each call returns a new connection that the caller disposes.
    /// </summary>
    private SqliteConnection Open()
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder
        { DataSource = path, Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate, Pooling = false, DefaultTimeout = 2 }.ToString());
        c.Open(); return c;
    }

    public long Begin(string operation, string kind, string table="", string role="", int station=0)
    {
        // Bad input is rejected before any connection opens: for example, a 241-character
        // operation, a role of "admin" or a station of -1.
        if (operation.Length is < 1 or > 240 || kind.Length > 40 || table.Length > 63 ||
            role is not ("" or "sclient" or "ssocket") || station < 0) throw new ArgumentException("Invalid diagnostic identity.");
        using var c = Open(); using var tx = c.BeginTransaction(); using var cmd = c.CreateCommand(); cmd.Transaction = tx;
        // MAX is an aggregate, so the SELECT returns one row even when there is no earlier attempt
        // and the insert always happens. With no prior rows the attempt is 1; after attempts 1 and
        // 2 for the same operation and role it is 3, since each role counts separately. RETURNING
        // passes the new id to ExecuteScalar.
        cmd.CommandText = "INSERT INTO sync_debug(operation,kind,table_name,state,attempt,started,role,station) SELECT $op,$kind,$table,'Started',COALESCE(MAX(attempt),0)+1,$at,$role,$station FROM sync_debug WHERE operation=$op AND role=$role RETURNING id";
        cmd.Parameters.AddWithValue("$op",operation); cmd.Parameters.AddWithValue("$kind",kind); cmd.Parameters.AddWithValue("$table",table);
        cmd.Parameters.AddWithValue("$role",role); cmd.Parameters.AddWithValue("$station",station);
        // Timestamps are stored as round-trip ISO 8601 text, which Read parses back.
        cmd.Parameters.AddWithValue("$at",DateTimeOffset.UtcNow.ToString("O"));
        var id=Convert.ToInt64(cmd.ExecuteScalar());
        // The pruning statement below takes no parameters.
        cmd.Parameters.Clear();
        // Diagnostic history may contain a verbose attempt, but its total
        // footprint must not grow with synchronization time.
        // Active, review and skip-pending attempts are protected because the
        // operator still needs their authoritative diagnostic state.
        cmd.CommandText = @"DELETE FROM sync_debug WHERE id IN (
SELECT id FROM sync_debug ORDER BY id DESC LIMIT -1 OFFSET 10000)
AND (state IN ('Committed','Confirmed','Ignored','ProcessedWithOmissions') OR EXISTS(
SELECT 1 FROM sync_debug n WHERE n.operation=sync_debug.operation AND n.id>sync_debug.id))";
        // Rows past the newest 10000 by id are deleted only if their state is final or a newer row
        // exists for the same operation in any role. An older row that is still the latest for its
        // operation and is Started, Prepared, Review, Retry, Skip pending or Skipped stays, so the
        // table can exceed 10000 rows.
        cmd.ExecuteNonQuery();
        // The insert and the prune commit together, so a failure in either leaves the table
        // unchanged.
        tx.Commit();
        return id;
    }

    // Representative catalog records can advance a replayed refresh. Every
    // earlier diagnostic belongs to an identity already represented by the
    // committed cursor and is no longer a retry.
    internal void ReconcileCatalog(string prefix, long committedSequence)
    {
        using var c=Open(); using var cmd=c.CreateCommand();
        // A row matches when its operation starts with prefix and the rest, cast to an integer, is
        // at most committedSequence: for prefix "cat:" and sequence 20, "cat:17" and "cat:20"
        // close but "cat:21" does not. Skip pending becomes Skipped, the other listed states
        // become Confirmed, and Review or final rows keep their state.
        cmd.CommandText="UPDATE sync_debug SET state=CASE WHEN state='Skip pending' THEN 'Skipped' ELSE 'Confirmed' END,finished=$at WHERE substr(operation,1,length($prefix))=$prefix AND CAST(substr(operation,length($prefix)+1) AS INTEGER)<=$seq AND state IN ('Started','Prepared','Retry','Skip pending')";
        cmd.Parameters.AddWithValue("$prefix",prefix); cmd.Parameters.AddWithValue("$seq",committedSequence);
        cmd.Parameters.AddWithValue("$at",DateTimeOffset.UtcNow.ToString("O")); cmd.ExecuteNonQuery();
    }

    public void Save(long id, IReadOnlyList<SyncTraceEntry> details, string state = "Prepared",
        string code = "", string field = "")
    {
        // Started is not accepted here; only Begin sets it.
        if (state is not ("Prepared" or "Committed" or "Confirmed" or "Review" or "Retry" or "Skip pending" or "Skipped" or "Ignored" or "ProcessedWithOmissions") ||
            code.Length > 100 || field.Length > 128) throw new ArgumentException("Invalid diagnostic state.");
        // The budget counts UTF-16 characters in the five text fields of the kept entries, not
        // serialized bytes.
        var bounded = new List<SyncTraceEntry>(); var budget = 128 * 1024;
        // Keep the full ordered explanation bounded rather than losing
        // decisive facts in the middle of a synchronization attempt.
        foreach (var entry in details.Take(1200))
        {
            // Only Message and Statement are truncated; Stage, Table and Field count against the
            // budget at full length.
            var compact = entry with { Message = Limit(entry.Message, 1024), Statement = Limit(entry.Statement, 20000) };
            var needed = compact.Stage.Length + compact.Table.Length + compact.Field.Length + compact.Message.Length + compact.Statement.Length;
            // Entries are kept in order until one no longer fits. For example, with
            // 20000-character statements, six entries use 120000 of 131072 characters, so the
            // seventh is replaced by this marker and the list ends. Entries past the first 1200
            // are dropped with no marker.
            if (needed > budget) { bounded.Add(new("History limit", "", "", "Additional trace detail omitted from this bounded diagnostic entry; the business queue is unchanged.", "")); break; }
            bounded.Add(compact); budget -= needed;
        }
        using var c = Open(); using var cmd = c.CreateCommand();
        // An id with no row updates nothing and raises no error.
        cmd.CommandText = "UPDATE sync_debug SET state=$state,code=$code,field=$field,details=$details,finished=$at WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id); cmd.Parameters.AddWithValue("$state", state);
        cmd.Parameters.AddWithValue("$code",code); cmd.Parameters.AddWithValue("$field",field);
        cmd.Parameters.AddWithValue("$details", JsonSerializer.Serialize(bounded));
        // finished stays null while the attempt is Prepared; every other state stamps it,
        // replacing any earlier value.
        cmd.Parameters.AddWithValue("$at", state == "Prepared" ? DBNull.Value : DateTimeOffset.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    // Keep protected evidence of an unreplicable record separately.
    internal void PreserveSkipped(string operation, SyncQueueChange change)
    {
        var json=JsonSerializer.SerializeToUtf8Bytes(change);
        // The finally block clears the plaintext JSON buffer whether storing succeeds or throws.
        try
        {
            // The hash and the protected copy come from the same serialized bytes, so later calls
            // for this operation compare against exactly what was stored.
            var hash=Convert.ToHexString(SHA256.HashData(json));
        using var c=Open(); using var tx=c.BeginTransaction(); using var cmd=c.CreateCommand(); cmd.Transaction=tx;
        cmd.CommandText="SELECT payload_hash FROM sync_skipped WHERE operation=$op";
        cmd.Parameters.AddWithValue("$op",operation);
        var existing=cmd.ExecuteScalar() as string;
        // A different payload for a stored operation throws before Commit, so the transaction
        // rolls back and the first stored copy remains.
        if(existing is not null && existing!=hash)
            throw new SyncReviewException("A skipped queue record changed. Review the source operation before continuing."){QueueId=change.Id,Table=change.Table};
        // An identical payload stores nothing new, so repeating the call has no further effect.
        if(existing is null)
        {
            cmd.CommandText="INSERT INTO sync_skipped(operation,payload_hash,protected_payload,created_at) VALUES($op,$hash,$payload,$at)";
            cmd.Parameters.AddWithValue("$hash",hash); cmd.Parameters.AddWithValue("$payload",SyncProtectedPayload.Protect(json));
            cmd.Parameters.AddWithValue("$at",DateTimeOffset.UtcNow.ToString("O"));
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    public SyncDebugPage Read(int page, string search = "", string role = "",
        bool errorsOnly = false)
    {
        // The schema probe, the count and the page query run in one read transaction, so the total
        // and the rows come from the same state.
        using var c = Open(); using var tx = c.BeginTransaction(true); using var cmd = c.CreateCommand(); cmd.Transaction = tx;
        // Opening an old, read-only database must still work. Missing columns
        // deliberately contribute no filter or display value.
        cmd.CommandText = "PRAGMA table_info(sync_debug)";
        var columns = new HashSet<string>();
        using (var schema = cmd.ExecuteReader()) while (schema.Read()) columns.Add(schema.GetString(1));
        // Example: an old file without these columns selects '' and 0 instead, so every row passes
        // any role filter.
        string roleText = columns.Contains("role") ? "role" : "''";
        string stationText = columns.Contains("station") ? "station" : "0";
        // A role filter also matches rows with an empty role. errorsOnly keeps the listed states
        // and any row whose trace contains either marker text. A search is a case-insensitive
        // substring match over the text fields and the station.
        const string whereText = " WHERE ($role='' OR {0}=$role OR {0}='') AND ($errors=0 OR " +
            "state IN ('Review','Retry','Skipped','Skip pending','Ignored','ProcessedWithOmissions') OR " +
            "instr(details,'FIELD ABSENT AT DESTINATION')>0 OR instr(details,'NOT RECEIVED')>0) AND " +
            "($find='' OR instr(lower(operation||' '||kind||' '||table_name||' '||code||' '||field||' '||" +
            "details||' '||{1}),lower($find))>0)";
        // Only the column names chosen above are formatted into the SQL; caller input stays in
        // parameters.
        string where = string.Format(whereText, roleText, stationText);
        cmd.Parameters.AddWithValue("$role", role);
        cmd.Parameters.AddWithValue("$errors", errorsOnly ? 1 : 0);
        cmd.Parameters.AddWithValue("$find", Limit(search.Trim(), 240));
        cmd.CommandText = "SELECT COUNT(*) FROM sync_debug" + where; int total = Convert.ToInt32(cmd.ExecuteScalar());
        // Pages hold ten rows. For example, 25 matches give 3 pages, so page 7 becomes 3 and page
        // 0 becomes 1, and with no matches page 1 is still returned. The clamped value is what the
        // result reports.
        page = Math.Clamp(page, 1, Math.Max(1, (total + 9) / 10));
        cmd.CommandText = "SELECT id,operation,kind,table_name,state,attempt,started,finished,code,field,details," +
            roleText + "," + stationText + " FROM sync_debug" + where + " ORDER BY id DESC LIMIT 10 OFFSET $offset";
        // The page query reuses the filter parameters bound for the count.
        cmd.Parameters.AddWithValue("$offset", (page-1)*10);
        var rows = new List<SyncDebugAttempt>();
        // A details value holding JSON null yields an empty trace.
        using var r = cmd.ExecuteReader(); while (r.Read()) rows.Add(new SyncDebugAttempt(
            r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetInt32(5),
            DateTimeOffset.Parse(r.GetString(6), System.Globalization.CultureInfo.InvariantCulture),
            r.IsDBNull(7) ? null : DateTimeOffset.Parse(r.GetString(7), System.Globalization.CultureInfo.InvariantCulture), r.GetString(8), r.GetString(9),
            JsonSerializer.Deserialize<SyncTraceEntry[]>(r.GetString(10)) ?? []) { Role=r.GetString(11), Station=r.GetInt32(12) });
        tx.Commit(); return new SyncDebugPage(rows, page, total);
    }

    /// <summary>
    /// Batteries_V2.Init connects SQLitePCL to its native SQLite library, and Lazy runs it once
    /// even when constructors run concurrently.
    /// </summary>
    private static readonly Lazy<bool> Native = new(() => { SQLitePCL.Batteries_V2.Init(); return true; });
    /// <summary>
    /// Keeps the first maximum UTF-16 code units and returns shorter text unchanged.
    /// </summary>
    private static string Limit(string text, int maximum) => text.Length<=maximum?text:text[..maximum];
}
