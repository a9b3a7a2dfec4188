/*
 * A SQLite journal records each card pre-authorization that may later take a tip, so the tip
 * settlement can be driven and recovered step by step. Begin inserts a Pending row.
 * RecordPreAuthorization moves it to Ready, Uncertain or Failed. BeginPostAuthorization stores a
 * new POSTAUTH attempt and marks the row PostPending before anything is sent.
 * RecordPostAuthorization checks and saves the terminal's answer, which settles the row, marks it
 * Uncertain or returns it to Ready. Each public operation takes the same lock and opens its own
 * connection, and all writes after table setup run in one transaction per call.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using OblaRo.Connection;
using OblaRo.Core;
using Microsoft.Data.Sqlite;

namespace OblaRo.Wpf;

internal sealed class TipAuthorizationJournal
{
    private readonly string connectionString;
    /// <summary>
    /// Serializes every journal operation made through this instance, so the read-check-write
    /// sequences below never interleave between threads sharing it.
    /// </summary>
    private readonly object gate = new();

    internal TipAuthorizationJournal(string file)
    {
        // The path is made absolute once, so later changes of the working directory cannot point
        // the journal at another file. With pooling off, each Open creates and closes a real
        // connection.
        connectionString = new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(file), Pooling = false }.ToString();
        lock (gate)
        {
            using var open = Open();
            Initialize(open);
        }
    }

    private SqliteConnection Open()
    {
        var open = new SqliteConnection(connectionString);
        open.Open();
        return open;
    }

    private static void Initialize(SqliteConnection db)
    {
        using (var command = db.CreateCommand())
        {
            command.CommandText = """
CREATE TABLE IF NOT EXISTS jalrera_tip_authorization (
  operation_id TEXT PRIMARY KEY,sale_id TEXT NOT NULL,station INTEGER NOT NULL,cashier INTEGER NOT NULL,
  invoice TEXT NOT NULL,ecr_reference TEXT NOT NULL,purchase TEXT NOT NULL,tip TEXT NOT NULL,state TEXT NOT NULL,
  original_reference TEXT NOT NULL,original_authorization TEXT NOT NULL,last_four TEXT NOT NULL,card_type TEXT NOT NULL,
  terminal_json TEXT NOT NULL,created_ticks INTEGER NOT NULL,updated_ticks INTEGER NOT NULL);
CREATE INDEX IF NOT EXISTS jalrera_tip_authorization_state ON jalrera_tip_authorization(station,state,created_ticks);
""";
            command.ExecuteNonQuery();
        }
        using var columns = db.CreateCommand();
        columns.CommandText = "PRAGMA table_info(jalrera_tip_authorization)";
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var reader = columns.ExecuteReader()) while (reader.Read()) names.Add(reader.GetString(1));
        foreach (var name in new[] { "post_operation_id", "post_ecr_reference" })
        {
            if (names.Contains(name)) continue;
            using var add = db.CreateCommand();
            // Existing rows receive an empty string, which Map reads as no POSTAUTH attempt.
            add.CommandText = "ALTER TABLE jalrera_tip_authorization ADD COLUMN " + name + " TEXT NOT NULL DEFAULT ''";
            add.ExecuteNonQuery();
        }
        using var postTable = db.CreateCommand();
        postTable.CommandText = """
CREATE TABLE IF NOT EXISTS jalrera_tip_post_attempt (
  operation_id TEXT PRIMARY KEY,preauth_operation_id TEXT NOT NULL,ecr_reference TEXT NOT NULL UNIQUE,
  request_json TEXT NOT NULL,state TEXT NOT NULL,response_json TEXT NOT NULL DEFAULT '',
  created_ticks INTEGER NOT NULL,updated_ticks INTEGER NOT NULL);
CREATE INDEX IF NOT EXISTS jalrera_tip_post_attempt_parent ON jalrera_tip_post_attempt(preauth_operation_id,created_ticks);
""";
        postTable.ExecuteNonQuery();
    }

    private static void Add(SqliteCommand command, string name, object value) => command.Parameters.AddWithValue(name, value);

    internal void Begin(Guid saleId, int station, JalreraPaymentOperation operation)
    {
        // Stations must be numbered 1 through 99, and the sale id must be non-empty.
        if (saleId == Guid.Empty || station is < 1 or > 99) throw new ArgumentException("The PREAUTH identity is invalid.");
        lock (gate)
        {
            using var db = Open();
            using var transaction = db.BeginTransaction();
            using var command = db.CreateCommand();
            command.Transaction = transaction;
            // The row starts as Pending with a text tip of '0' and empty card fields. If this
            // operation id was already journaled, ON CONFLICT keeps the first row unchanged.
            command.CommandText = """
INSERT INTO jalrera_tip_authorization(operation_id,sale_id,station,cashier,invoice,ecr_reference,purchase,tip,state,
  original_reference,original_authorization,last_four,card_type,terminal_json,created_ticks,updated_ticks)
VALUES($id,$sale,$station,$cashier,$invoice,$ecr,$purchase,'0','Pending','','','','',$terminal,$at,$at)
ON CONFLICT(operation_id) DO NOTHING;
""";
            Add(command, "$id", operation.Id.ToString());
            Add(command, "$sale", saleId.ToString());
            Add(command, "$station", station);
            Add(command, "$cashier", operation.Cashier);
            Add(command, "$invoice", operation.Invoice);
            Add(command, "$ecr", operation.EcrReference);
            // Amounts are stored as invariant two-decimal text, for example 12.5 becomes "12.50",
            // and Map parses them back with the same culture.
            Add(command, "$purchase", operation.Amount.ToString("0.00", CultureInfo.InvariantCulture));
            Add(command, "$terminal", JsonSerializer.Serialize(operation.Terminal));
            Add(command, "$at", operation.CreatedAt.UtcTicks);
            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }

    internal void RecordPreAuthorization(Guid id, JalreraPaymentResponse response)
    {
        // Only an approval makes the row Ready for a tip. Any state other than Approved or
        // Uncertain becomes Failed, which List does not return.
        var state = response.State == JalreraPaymentState.Approved ? "Ready" : response.State == JalreraPaymentState.Uncertain ? "Uncertain" : "Failed";
        UpdateResponse(id, response, state, 0m, true);
    }

    internal SavedTipAuthorization BeginPostAuthorization(Guid id, decimal tip)
    {
        // A tip must be positive and have at most two decimals. For example, 2.50 passes, while
        // 1.005 rounds to 1.00, differs and is rejected.
        if (tip <= 0 || decimal.Round(tip, 2) != tip) throw new ArgumentException("Enter a positive tip with two decimal places or fewer.");
        lock (gate)
        {
            using var db = Open();
            using var transaction = db.BeginTransaction();
            var saved = Read(db, transaction, id) ?? throw new InvalidOperationException("The saved PREAUTH was not found.");
            if (!saved.CanSettle) throw new InvalidOperationException("This PREAUTH cannot be settled again.");
            // A previous attempt blocks a new one unless its saved state is Declined, Cancelled or
            // NotSent. A missing attempt row yields null and also throws.
            if (saved.PostOperationId is Guid existingPost)
            {
                using var existing = db.CreateCommand();
                existing.Transaction = transaction;
                existing.CommandText = "SELECT state FROM jalrera_tip_post_attempt WHERE operation_id=$id AND preauth_operation_id=$parent";
                Add(existing, "$id", existingPost.ToString());
                Add(existing, "$parent", id.ToString());
                if (existing.ExecuteScalar() as string is not ("Declined" or "Cancelled" or "NotSent"))
                    throw new InvalidOperationException("The saved POSTAUTH needs review. Do not send it again.");
            }
            var postId = Guid.NewGuid();
            var reference = TerminalEcrReference.Jalrera(postId);
            var request = new JalreraTipAuthorizationRequest(reference, saved.Invoice, saved.Cashier, saved.Purchase, tip,
                saved.OriginalReference, saved.OriginalAuthorization, saved.EcrReference);
            request.Validate(true);
            var now = DateTimeOffset.UtcNow;
            // The attempt row is written before the parent row changes, in the same transaction.
            // Any later throw leaves the transaction uncommitted, so neither write is kept.
            using (var insert = db.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText = """
INSERT INTO jalrera_tip_post_attempt(operation_id,preauth_operation_id,ecr_reference,request_json,state,response_json,created_ticks,updated_ticks)
VALUES($post,$parent,$reference,$request,'Pending','',$at,$at);
""";
                Add(insert, "$post", postId.ToString());
                Add(insert, "$parent", id.ToString());
                Add(insert, "$reference", reference);
                Add(insert, "$request", JsonSerializer.Serialize(request));
                Add(insert, "$at", now.UtcTicks);
                insert.ExecuteNonQuery();
            }
            using (var command = db.CreateCommand())
            {
                command.Transaction = transaction;
                // The guard on state 'Ready' and text tip '0' makes the update fail if another
                // settlement already claimed this row. A reset tip is written back as '0', so it
                // matches again.
                command.CommandText = """
UPDATE jalrera_tip_authorization SET tip=$tip,state='PostPending',post_operation_id=$post,post_ecr_reference=$reference,updated_ticks=$at
WHERE operation_id=$id AND state='Ready' AND tip='0';
""";
                Add(command, "$tip", tip.ToString("0.00", CultureInfo.InvariantCulture));
                Add(command, "$at", now.UtcTicks); Add(command, "$id", id.ToString()); Add(command, "$post", postId.ToString()); Add(command, "$reference", reference);
                if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("The PREAUTH changed before settlement.");
            }
            transaction.Commit();
            // Returns the read record with the committed changes applied instead of reading the
            // row again.
            return saved with { Tip = tip, State = "PostPending", PostOperationId = postId, PostEcrReference = reference, UpdatedAt = now };
        }
    }

    internal static JalreraPaymentResponse NormalizePostApproval(SavedTipAuthorization expected, JalreraPaymentResponse response)
    {
        // Only approvals are checked. A mismatch never rejects the response; it downgrades it to
        // Uncertain, so the caller will not resend.
        if (response.State != JalreraPaymentState.Approved) return response;
        var mismatches = new List<string>();
        // A provider code on either the response or the saved terminal counts as a mismatch.
        if (response.CodePay is not null || expected.Terminal.CodePay is not null) mismatches.Add("payment provider");
        if (response.Code is not ("000000" or "000002" or "000003")) mismatches.Add("approval code");
        if (response.EcrReference != expected.PostEcrReference) mismatches.Add("POSTAUTH reference");
        // The terminal serial is compared only when the saved terminal has one configured.
        if (expected.Terminal.SerialNumber.Length > 0 && response.TerminalSerial != expected.Terminal.SerialNumber) mismatches.Add("terminal serial");
        // The approved amount must equal the record's Total, be positive and carry no cashback.
        if (response.ApprovedAmount != expected.Total || response.ApprovedAmount <= 0 || response.Cashback != 0) mismatches.Add("approved amount");
        if (mismatches.Count == 0) return response;
        var detail = JalreraResponseDetail.Create("", response.Message, "", "", "").ResponseMessage;
        // For example, a wrong code and a wrong reference give the message "(approval code,
        // POSTAUTH reference)", followed by the terminal message when one is present.
        return response with
        {
            State = JalreraPaymentState.Uncertain,
            Message = "The POSTAUTH approval needs review (" + string.Join(", ", mismatches) + "). Do not send it again." +
                (detail.Length > 0 ? " Terminal message: " + detail : "")
        };
    }

    internal JalreraPaymentResponse RecordPostAuthorization(Guid id, Guid postId, JalreraPaymentResponse response)
    {
        // Only these five final states can be recorded, and the POSTAUTH id must be non-empty.
        if (postId == Guid.Empty || response.State is not (JalreraPaymentState.Approved or JalreraPaymentState.Declined or JalreraPaymentState.Cancelled or JalreraPaymentState.Uncertain or JalreraPaymentState.NotSent))
            throw new ArgumentException("The POSTAUTH response is invalid.");
        lock (gate)
        {
            using var db = Open();
            using var transaction = db.BeginTransaction();
            var saved = Read(db, transaction, id) ?? throw new InvalidOperationException("The saved PREAUTH was not found.");
            // The response is normalized first, so the stored JSON and the replay comparison both
            // use the checked form.
            response = NormalizePostApproval(saved, response);
            using var read = db.CreateCommand();
            read.Transaction = transaction;
            // The attempt must belong to this pre-authorization and carry the reference saved on
            // the parent row.
            read.CommandText = "SELECT response_json FROM jalrera_tip_post_attempt WHERE operation_id=$post AND preauth_operation_id=$parent AND ecr_reference=$reference";
            Add(read, "$post", postId.ToString()); Add(read, "$parent", id.ToString()); Add(read, "$reference", saved.PostEcrReference);
            var stored = read.ExecuteScalar() as string;
            var responseText = JsonSerializer.Serialize(response);
            if (saved.PostOperationId != postId || stored is null)
                throw new InvalidOperationException("The POSTAUTH response does not match its saved intent.");
            // A saved response makes recording repeatable. An identical serialized response is
            // returned again, and a different one is refused. This check comes before the state
            // check, so a repeat after commit still succeeds.
            if (stored.Length > 0) return stored == responseText ? response : throw new InvalidOperationException("The saved POSTAUTH response cannot be replaced.");
            if (saved.State != "PostPending")
                throw new InvalidOperationException("Review the saved POSTAUTH result; do not send another request.");
            // Approved becomes Settled and Uncertain stays Uncertain. Declined, Cancelled and
            // NotSent return the row to Ready with its tip reset, and because the attempt keeps
            // one of those states, BeginPostAuthorization allows another try.
            var state = response.State == JalreraPaymentState.Approved ? "Settled" : response.State == JalreraPaymentState.Uncertain ? "Uncertain" : "Ready";
            var now = DateTimeOffset.UtcNow.UtcTicks;
            using var attempt = db.CreateCommand();
            attempt.Transaction = transaction;
            attempt.CommandText = """
UPDATE jalrera_tip_post_attempt SET state=$state,response_json=$response,updated_ticks=$at
WHERE operation_id=$post AND preauth_operation_id=$parent AND state='Pending' AND response_json='';
""";
            // The attempt stores the response state name, such as "Declined", which is the text
            // BeginPostAuthorization compares against.
            Add(attempt, "$state", response.State.ToString()); Add(attempt, "$response", responseText); Add(attempt, "$at", now);
            Add(attempt, "$post", postId.ToString()); Add(attempt, "$parent", id.ToString());
            // The attempt update matches only a Pending attempt with no response yet. Zero rows
            // means the attempt changed, so the call throws and nothing is committed.
            if (attempt.ExecuteNonQuery() != 1) throw new InvalidOperationException("The POSTAUTH intent changed before its response was saved.");
            using var parent = db.CreateCommand();
            parent.Transaction = transaction;
            parent.CommandText = """
UPDATE jalrera_tip_authorization SET state=$state,tip=CASE WHEN $reset=1 THEN '0' ELSE tip END,updated_ticks=$at
WHERE operation_id=$parent AND post_operation_id=$post AND state='PostPending';
""";
            Add(parent, "$state", state); Add(parent, "$reset", state == "Ready" ? 1 : 0); Add(parent, "$at", now);
            Add(parent, "$parent", id.ToString()); Add(parent, "$post", postId.ToString());
            // The parent must still be PostPending and point at this attempt. Otherwise the
            // attempt update above is discarded with the uncommitted transaction.
            if (parent.ExecuteNonQuery() != 1) throw new InvalidOperationException("The PREAUTH changed before the POSTAUTH response was saved.");
            transaction.Commit();
            return response;
        }
    }

    /// <summary>
    /// A non-null resetTip only sets the tip back to '0'; its value is not stored. When original is
    /// set, the saved card fields are replaced only by non-empty response values, so blank fields
    /// keep what was recorded before.
    /// </summary>
    private void UpdateResponse(Guid id, JalreraPaymentResponse response, string state, decimal? resetTip, bool original)
    {
        lock (gate)
        {
            using var db = Open();
            using var transaction = db.BeginTransaction();
            using var command = db.CreateCommand();
            command.Transaction = transaction;
            // The row is matched by id alone, so this update applies whatever the row's current
            // state is.
            command.CommandText = """
UPDATE jalrera_tip_authorization SET state=$state,tip=CASE WHEN $reset=1 THEN '0' ELSE tip END,
  original_reference=CASE WHEN $original=1 AND $reference<>'' THEN $reference ELSE original_reference END,
  original_authorization=CASE WHEN $original=1 AND $authorization<>'' THEN $authorization ELSE original_authorization END,
  last_four=CASE WHEN $original=1 AND $last<>'' THEN $last ELSE last_four END,
  card_type=CASE WHEN $original=1 AND $card<>'' THEN $card ELSE card_type END,updated_ticks=$at WHERE operation_id=$id;
""";
            Add(command, "$state", state); Add(command, "$reset", resetTip.HasValue ? 1 : 0);
            Add(command, "$reference", response.Reference ?? ""); Add(command, "$authorization", response.Authorization ?? "");
            Add(command, "$last", response.LastFour ?? ""); Add(command, "$card", response.CardType ?? "");
            Add(command, "$original", original ? 1 : 0);
            Add(command, "$at", DateTimeOffset.UtcNow.UtcTicks); Add(command, "$id", id.ToString());
            // Exactly one row must change; a missing journal entry throws before commit.
            if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("The saved PREAUTH journal entry is missing.");
            transaction.Commit();
        }
    }

    internal IReadOnlyList<SavedTipAuthorization> List(int station)
    {
        lock (gate)
        {
            using var db = Open();
            using var command = db.CreateCommand();
            // Pending and Failed rows are left out. Results come newest first by creation time.
            command.CommandText = """
SELECT operation_id,sale_id,station,cashier,invoice,ecr_reference,purchase,tip,state,original_reference,
  original_authorization,last_four,card_type,terminal_json,created_ticks,updated_ticks,post_operation_id,post_ecr_reference
FROM jalrera_tip_authorization WHERE station=$station AND state IN ('Ready','PostPending','Uncertain','Settled')
ORDER BY created_ticks DESC;
""";
            Add(command, "$station", station);
            using var reader = command.ExecuteReader();
            var values = new List<SavedTipAuthorization>();
            while (reader.Read()) values.Add(Map(reader));
            return values;
        }
    }

    /// <summary>
    /// Runs inside the caller's transaction, so later checks and writes in that call see the same
    /// row. Returns null when no row has this id.
    /// </summary>
    private static SavedTipAuthorization? Read(SqliteConnection db, SqliteTransaction tx, Guid id)
    {
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
SELECT operation_id,sale_id,station,cashier,invoice,ecr_reference,purchase,tip,state,original_reference,
  original_authorization,last_four,card_type,terminal_json,created_ticks,updated_ticks,post_operation_id,post_ecr_reference
FROM jalrera_tip_authorization WHERE operation_id=$id;
""";
        Add(command, "$id", id.ToString());
        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// Column ordinals here must match the column order of both SELECT statements. Ticks are
    /// rebuilt as UTC values, and terminal JSON that deserializes to null raises
    /// InvalidDataException.
    /// </summary>
    private static SavedTipAuthorization Map(SqliteDataReader reader) => new(Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)),
        reader.GetInt32(2), reader.GetInt32(3), reader.GetString(4), reader.GetString(5), decimal.Parse(reader.GetString(6), CultureInfo.InvariantCulture),
        decimal.Parse(reader.GetString(7), CultureInfo.InvariantCulture), reader.GetString(8), reader.GetString(9), reader.GetString(10),
        reader.GetString(11), reader.GetString(12), JsonSerializer.Deserialize<JalreraTerminalSettings>(reader.GetString(13)) ?? throw new InvalidDataException("The saved terminal is invalid."),
        new DateTimeOffset(reader.GetInt64(14), TimeSpan.Zero), new DateTimeOffset(reader.GetInt64(15), TimeSpan.Zero))
    {
        // An empty post_operation_id means no POSTAUTH attempt yet.
        PostOperationId = reader.GetString(16) is { Length: > 0 } post ? Guid.Parse(post) : null,
        PostEcrReference = reader.GetString(17)
    };
}
