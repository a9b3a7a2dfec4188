/*
 * Keeps a SQLite journal of account payments, keyed by client and operation id, and moves each
 * payment through restartable states. ReceiveAsync records the envelope on first arrival and posts
 * the payment through the gateway. It then publishes it through the publisher, saving Prepared,
 * Applied and Committed with Update, so a repeated delivery resumes from the saved state or is
 * simply acknowledged. Listed business failures move the row to Review, after which deliveries are
 * refused. RequireConfirmed lets a close check that a payment reached Committed with unchanged
 * details.
 */
using System.Data;
using System.Text.Json;
using OblaRo.Core;
using Microsoft.Data.Sqlite;
namespace OblaRo.Sync;
public sealed class SyncAccountInbox
{
    readonly string path;
    public SyncAccountInbox(string path)
    {
        this.path = path;
        // SQLite cannot create missing folders, so the journal's directory is made first. The lock
        // file and debug store later sit beside the journal.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using SqliteConnection c = Open();
        using SqliteCommand m = c.CreateCommand();
        // Rows are keyed by "client:operation"; attempt stays null until an attempt is known. WAL
        // lets readers continue during a write.
        m.CommandText = "PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS account_inbox(operation TEXT PRIMARY KEY,hash TEXT NOT NULL,payload TEXT NOT NULL,attempt TEXT,state TEXT NOT NULL);";
        m.ExecuteNonQuery();
    }
    SqliteConnection Open()
    {
        // With pooling off, each disposed connection releases the file; DefaultTimeout gives
        // commands two seconds.
        SqliteConnection c = new(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false, DefaultTimeout = 2 }.ToString());
        c.Open();
        return c;
    }
    /// <summary>
    /// Throws unless a Committed row exists for the key and its stored envelope still validates,
    /// still matches the recorded hash, and carries the same payment details.
    /// </summary>
    public void RequireConfirmed(string client, AccountPaymentRequest payment)
    {
        using SqliteConnection c = Open();
        using SqliteCommand m = c.CreateCommand();
        m.CommandText = "SELECT payload,state,hash FROM account_inbox WHERE operation=$op";
        m.Parameters.AddWithValue("$op", client + ":" + payment.OperationId);
        using SqliteDataReader r = m.ExecuteReader();
        if (!r.Read() || r.GetString(1) != "Committed") throw new CloseoutQueueConflictException("An account payment in this close is not confirmed by SSocket.");
        CatalogQueueEnvelope stored = JsonSerializer.Deserialize<CatalogQueueEnvelope>(r.GetString(0))
            ?? throw new InvalidDataException("Invalid account server journal.");
        CatalogQueueRules.Validate(stored);
        if (stored.PayloadHash != r.GetString(2)) throw new CloseoutQueueConflictException("The account server journal changed.");
        // Details are compared by their JSON form, so any field that serializes differently counts
        // as a change.
        if (JsonSerializer.Serialize(stored.Maintenance?.AccountPayment) != JsonSerializer.Serialize(payment))
            throw new CloseoutQueueConflictException("The close contains different account payment details.");
    }
    public async Task<CatalogQueueAcknowledgement> ReceiveAsync(CatalogQueueEnvelope envelope, IAccountPaymentGateway gateway,
        ISyncCatalogPublisher publisher, CancellationToken cancellation)
    {
        CatalogQueueRules.Validate(envelope);
        AccountPaymentRequest payment = envelope.Maintenance?.AccountPayment
            ?? throw new InvalidDataException("Missing account receipt.");
        using FileStream guard = new(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        using SyncDebugSession trace = new(new SyncDebugStore(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,
            "sync-debug.sqlite")), envelope.ClientId + ":" + envelope.OperationId, "Account payment", "DETFACLI", "ssocket",
            envelope.Station);
        // While the FileShare.None lock file is held, another receive on this journal fails to
        // open it, so receives run one at a time. The key has the same form that RequireConfirmed
        // builds.
        string key = envelope.ClientId + ":" + envelope.OperationId;
        string state = "Ready";
        // The envelope's prepared attempt is used only for a new row; an existing row's stored
        // attempt and state replace it.
        AccountPaymentAttempt? attempt = envelope.Maintenance?.AccountPrepared;
        using (SqliteConnection load = Open())
        using (SqliteTransaction transaction = load.BeginTransaction())
        using (SqliteCommand m = load.CreateCommand())
        {
            m.Transaction = transaction;
            m.CommandText = "SELECT hash,attempt,state FROM account_inbox WHERE operation=$op";
            m.Parameters.AddWithValue("$op", key);
            bool found;
            using (SqliteDataReader reader = m.ExecuteReader())
            {
                found = reader.Read();
                if (found)
                {
                    // Redelivery under the same key with a different payload hash is refused
                    // rather than overwriting the row.
                    if (reader.GetString(0) != envelope.PayloadHash)
                        throw new CloseoutQueueConflictException("The account receipt contents changed.");
                    attempt = reader.IsDBNull(1) ? null : JsonSerializer.Deserialize<AccountPaymentAttempt>(reader.GetString(1));
                    state = reader.GetString(2);
                }
            }
            if (!found)
            {
                // New rows start as Ready and are committed before any gateway or publisher call.
                m.CommandText = "INSERT INTO account_inbox VALUES($op,$hash,$payload,$attempt,'Ready')";
                m.Parameters.AddWithValue("$hash", envelope.PayloadHash);
                m.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(envelope));
                m.Parameters.AddWithValue("$attempt", attempt == null ? DBNull.Value : JsonSerializer.Serialize(attempt));
                m.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        // An already committed payment is acknowledged again without calling the gateway or
        // publisher.
        if (state == "Committed" && attempt != null)
        {
            trace.Complete("Confirmed");
            return Acknowledgement();
        }
        if (state == "Review") throw new CloseoutQueueConflictException("This account receipt is retained for review.");
        try
        {
            await publisher.ValidateAsync(cancellation);
            // In Applied state only publication is retried. Otherwise the stored attempt, for
            // example a Prepared one, goes back to the gateway with the payment.
            if (state != "Applied")
            {
                AccountPaymentAttempt applied = await gateway.PublishAccountPaymentAsync(new AccountPaymentRecord(payment, attempt, false), value =>
                {
                    // Persisting Prepared as soon as the gateway reports an attempt keeps that
                    // attempt for the next delivery if the call never returns.
                    Update(key, envelope, "Prepared", value);
                    attempt = value;
                }, cancellation);
                attempt = applied;
                // Applied is saved before publishing, so a publish failure does not send the
                // payment through the gateway again.
                Update(key, envelope, "Applied", attempt);
            }
            // Caught below, which moves the row to Review.
            if (attempt == null) throw new CloseoutQueueConflictException("The account receipt confirmation is missing.");
            SyncTransactionTrace.Record("Applied", "DETFACLI", "NUMREC",
                "Account receipt committed. Confirming its LOGSERVER publication.");
            await publisher.PublishAsync(envelope, attempt.Receipt, cancellation);
            Update(key, envelope, "Committed", attempt);
            trace.Complete("Committed");
        }
        catch (Exception exception) when (exception is SaleConflictException or CloseoutQueueConflictException
            or SyncReviewException or CloseoutQueueApplyException or InvalidDataException)
        {
            // Conflict exceptions pass through unchanged, and the other listed types are wrapped.
            // Table, Field and Stage come from a schema or apply exception, or default to
            // DETFACLI, an empty field and Validation; an InvalidDataException, for instance, gets
            // Stage "Validation".
            CloseoutQueueConflictException review = exception as CloseoutQueueConflictException
                ?? new(exception.Message)
                {
                    Table = (exception as SyncReviewException)?.Table
                        ?? (exception as CloseoutQueueApplyException)?.Table ?? "DETFACLI",
                    Field = (exception as SyncReviewException)?.Field ?? (exception as CloseoutQueueApplyException)?.Field ?? "",
                    Stage = exception is SyncReviewException ? "Schema"
                        : (exception as CloseoutQueueApplyException)?.Stage ?? "Validation"
                };
            Update(key, envelope, "Review", attempt);
            trace.Failed(review);
            throw review;
        }
        catch (Exception exception)
        {
            // Other failures, such as cancellation or network errors, keep the last saved state,
            // so the next delivery resumes from it.
            trace.Failed(exception);
            throw;
        }
        return Acknowledgement();
        // attempt is non-null on both calling paths: the committed branch checks it, and the main
        // path throws when it is null.
        CatalogQueueAcknowledgement Acknowledgement() => new(envelope.ClientId, envelope.TargetId, envelope.OperationId,
            envelope.PayloadHash, attempt!.Receipt) { AccountAttempt = attempt };
    }
    void Update(string key, CatalogQueueEnvelope envelope, string state, AccountPaymentAttempt? attempt)
    {
        using SqliteConnection c = Open();
        using SqliteCommand m = c.CreateCommand();
        // Also matching on the hash means a row whose hash differs is not touched, and the
        // zero-row result becomes an IOException.
        m.CommandText = "UPDATE account_inbox SET state=$state,attempt=$attempt WHERE operation=$op AND hash=$hash";
        m.Parameters.AddWithValue("$state", state);
        m.Parameters.AddWithValue("$attempt", attempt == null ? DBNull.Value : JsonSerializer.Serialize(attempt));
        m.Parameters.AddWithValue("$op", key);
        m.Parameters.AddWithValue("$hash", envelope.PayloadHash);
        if (m.ExecuteNonQuery() != 1) throw new IOException("The account server journal could not save its confirmation.");
    }
}
