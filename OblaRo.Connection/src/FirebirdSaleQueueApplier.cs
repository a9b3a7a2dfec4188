/*
 * Applies a queued sale envelope to the main and sales Firebird databases through a gateway, and
 * prepares and checks the GALAXY_SYNC_SALE_ACK table that records acknowledgements for each part.
 * ApplyOrConfirmAsync validates the envelope and its target and verifies the table shape. It then
 * passes this instance to CommercialSaleServerApplier to run the staged parts, reads back the
 * stored Main and Detail reports, and merges them into the returned acknowledgement.
 * EnsureSchemaAsync creates or upgrades the table on each distinct database and then verifies it;
 * VerifySchemaAsync only reads system tables. Every database step opens its own connection from
 * the shared addresses and credentials.
 */
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;
using System.Globalization;
using System.Threading;

namespace OblaRo.Connection;

/// <summary>Applies queued sales on each configured server database and records their acknowledgements.</summary>
public sealed class FirebirdSaleQueueApplier : ISaleQueueApplier, ISaleQueueStageApplier
{
    /// <summary>
    /// The column types and minimum lengths here have to pass the checks in VerifySchemaAsync, and
    /// its primary key is the unique key that method requires.
    /// </summary>
    public const string CreateMarkerSql = """
CREATE TABLE GALAXY_SYNC_SALE_ACK (
  CLIENT_ID CHAR(64) CHARACTER SET ASCII NOT NULL,
  OPERATION_ID CHAR(36) CHARACTER SET ASCII NOT NULL,
  PART SMALLINT NOT NULL,
  CLIENT_TARGET CHAR(64) CHARACTER SET ASCII NOT NULL,
  SERVER_TARGET CHAR(64) CHARACTER SET ASCII NOT NULL,
  PAYLOAD_HASH CHAR(64) CHARACTER SET ASCII NOT NULL,
  NUMINV VARCHAR(11) CHARACTER SET ASCII NOT NULL,
  COMMITTED_AT TIMESTAMP NOT NULL,
  APPLY_REPORT BLOB SUB_TYPE TEXT CHARACTER SET UTF8,
  CONSTRAINT PK_GALAXY_SYNC_SALE_ACK PRIMARY KEY(CLIENT_ID,OPERATION_ID,PART))
""";
    private readonly FirebirdSaleGateway gateway;
    private readonly FirebirdAddress main, sales;
    private readonly FirebirdSessionCredentials credentials;
    /// <summary>
    /// ApplyOrConfirmAsync rejects any envelope whose TargetId differs from this gateway value.
    /// </summary>
    public string TargetId => gateway.TargetId;

    public FirebirdSaleQueueApplier(FirebirdAddress main, FirebirdAddress sales, FirebirdSessionCredentials credentials, string clientTarget, string serverTarget)
    {
        this.main = main; this.sales = sales; this.credentials = credentials;
        gateway = new(main, sales, credentials, clientTarget, serverTarget);
    }

    public async Task<CommercialSaleAcknowledgement> ApplyOrConfirmAsync(CommercialSaleEnvelope envelope, CancellationToken cancellation = default)
    {
        CommercialSaleQueueRules.Validate(envelope);
        if (envelope.TargetId != TargetId) throw new CloseoutQueueConflictException("The sale belongs to another paired destination.");
        await VerifySchemaAsync(cancellation); // SELECT-only current-reader check; exists/missing never DDL.
        var staged = new CommercialSaleServerApplier(this);
        var acknowledgement = await staged.ApplyOrConfirmAsync(envelope, cancellation);
        // The reports are read back from the databases after the staged apply, so the outcome and
        // omissions returned come from what was stored for both parts.
        var applied = (await gateway.ReadQueuedPartReport(envelope, SalePostingPart.Main, cancellation))
            .Merge(await gateway.ReadQueuedPartReport(envelope, SalePostingPart.Detail, cancellation));
        // Keeps the staged acknowledgement but replaces its Outcome and Omissions with the merged
        // report.
        return acknowledgement with { Outcome = applied.Outcome, Omissions = applied.PublicOmissions };
    }

    public async Task<DateTimeOffset> ApplyOrConfirmPartAsync(
        CommercialSaleEnvelope envelope, SalePostingPart part, CancellationToken cancellation)
    {
        try
        {
            // The posting state is MainCommitStarted for the Main part and Completed for any other
            // part; the gateway opens the transaction for that part.
            await using (var transaction = await gateway.BeginPostingAsync(
                envelope.Posting with { State = part == SalePostingPart.Main ? SalePostingState.MainCommitStarted : SalePostingState.Completed }, part, envelope, cancellation))
            {
                // Checking here stops a cancelled request before the commit rather than after it.
                cancellation.ThrowIfCancellationRequested();
                await transaction.CommitAsync();
            }
            // The time returned is read after the commit, from what the queue stored for this
            // part.
            return await gateway.ReadQueuedPartTime(envelope, part, cancellation);
        }
        catch (SaleConflictException ex)
        {
            // Only SaleConflictException is translated, and its message is kept; other exceptions
            // pass through unchanged.
            throw new CloseoutQueueConflictException(ex.Message);
        }
    }

    /// <summary>
    /// Each call builds a new unpooled connection with a 5-second connect timeout; the caller owns
    /// it and disposes it.
    /// </summary>
    private FbConnection Connect(FirebirdAddress address) =>
        new(new FbConnectionStringBuilder
        {
            DataSource = address.Host, Port = address.Port, Database = address.Database,
            UserID = credentials.User, Password = credentials.Password,
            Charset = "NONE", Dialect = 3, ServerType = FbServerType.Default,
            Pooling = false, ConnectionTimeout = 5
        }.ConnectionString);

    /// <summary>Validates the stock balance procedures and the inventory balance schema.</summary>
    public async Task VerifyBalanceProceduresAsync(CancellationToken cancellation = default)
    {
        // Only the main database is checked for these procedures and the ITEMS_BAL table.
        await using var db = Connect(main);
        await db.OpenAsync(cancellation);
        await using var tx = db.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion
        });
        await FirebirdBalanceProcedures.ValidateAsync(db, tx, "ITEM_QTY_LESS", cancellation);
        await FirebirdBalanceProcedures.ValidateAsync(db, tx, "STCREDIT_BAL", cancellation);
        var fields = await FirebirdCompatibleInsert.ReadFieldsAsync(db, tx, "ITEMS_BAL", cancellation);
        // ID must have type code 8 or 16 with scale 0, and BALANCE must have type code 16 with
        // scale 2 or -2 and precision of at least 12; anything else stops preparation.
        if (!fields.Any(x => x.Name == "ID" && x.Type is 8 or 16 && x.Scale == 0) ||
            !fields.Any(x => x.Name == "BALANCE" && x.Type == 16 && Math.Abs(x.Scale) == 2 && x.Precision >= 12))
            throw new CloseoutQueueApplyException("Review the existing inventory balance schema before preparing this server.", "ITEMS_BAL", "ID/BALANCE", "Schema");
    }

    public async Task EnsureSchemaAsync(CancellationToken cancellation = default)
    {
        // Distinct means that when main and sales are the same address, that database is prepared
        // only once.
        foreach (var address in new[] { main, sales }.Distinct())
        {
            try
            {
                await using var db = Connect(address);
                await db.OpenAsync(cancellation);
                bool exists = false;
                // Existence is checked in a read-only transaction that ends before any DDL starts.
                await using (var read = db.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion
                }))
                await using (var counter = new FbCommand(
                    "SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME='GALAXY_SYNC_SALE_ACK'", db, read))
                    exists = Convert.ToInt32(await counter.ExecuteScalarAsync(cancellation), CultureInfo.InvariantCulture) != 0;
                if (exists)
                {
                    // An existing table goes to the upgrade step with the UQ_GALAXY_SYNC_SALE_INV
                    // index name, and the loop moves on to the next database without creating
                    // anything.
                    await FirebirdQueueReceivePolicy.UpgradeMarker(db, "GALAXY_SYNC_SALE_ACK",
                        new[] { "UQ_GALAXY_SYNC_SALE_INV" }, cancellation); continue;
                }
                // Write transaction that waits up to 10 seconds for locks held by other
                // connections.
                await using var tx = db.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.Wait | FbTransactionBehavior.Write,
                    WaitTimeout = TimeSpan.FromSeconds(10)
                });
                await using var create = new FbCommand(CreateMarkerSql, db, tx) { CommandTimeout = 15 };
                await create.ExecuteNonQueryAsync(cancellation);
                cancellation.ThrowIfCancellationRequested();
                // The commit runs with CancellationToken.None so that a commit, once started, is
                // not interrupted; cancellation is only honoured just before it.
                await tx.CommitAsync(CancellationToken.None);
            }
            catch (FbException)
            {
                // A Firebird error ends the loop early, so remaining addresses are not created
                // here; the verification then covers every database.
                await VerifySchemaAsync(cancellation); // competing creator must already match.
                return;
            }
        }
        await VerifySchemaAsync(cancellation);
    }

    /// <summary>Verifies the fixed marker shape through a current snapshot (SELECT only).</summary>
    public async Task VerifySchemaAsync(CancellationToken cancellation = default)
    {
        foreach (var address in new[] { main, sales }.Distinct())
        {
        try
        {
            await using var db = Connect(address);
            await db.OpenAsync(cancellation);
            await using var tx = db.BeginTransaction(new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion
            });
            // Reads each column's type code, using the character length when one exists and the
            // byte length otherwise.
            await using var c = new FbCommand(
                """
                SELECT R.RDB$FIELD_NAME,F.RDB$FIELD_TYPE,COALESCE(F.RDB$CHARACTER_LENGTH,F.RDB$FIELD_LENGTH)
                FROM RDB$RELATION_FIELDS R JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME=R.RDB$FIELD_SOURCE
                WHERE R.RDB$RELATION_NAME='GALAXY_SYNC_SALE_ACK'
                """, db, tx) { CommandTimeout = 10 };
            // System names are space-padded, so they are trimmed before being used as keys.
            var fields = new Dictionary<string, (int Type, int Length)>();
            await using (var r = await c.ExecuteReaderAsync(cancellation))
                while (await r.ReadAsync(cancellation))
                    fields[r.GetString(0).Trim()] = (Convert.ToInt32(r.GetValue(1)), Convert.ToInt32(r.GetValue(2)));
            // CLIENT_ID defined as CHAR(64) passes, while CHAR(32) fails the 64 minimum; NUMINV
            // needs at least 11 and OPERATION_ID at least 36. Extra columns are ignored.
            foreach (var name in new[] { "CLIENT_ID", "OPERATION_ID", "PART", "CLIENT_TARGET", "SERVER_TARGET", "PAYLOAD_HASH", "NUMINV", "COMMITTED_AT", "APPLY_REPORT" })
                if (!fields.TryGetValue(name, out var field) || (name == "APPLY_REPORT" ? field.Type != 261 :
                    name == "PART" ? field.Type != 7 : name == "COMMITTED_AT" ? field.Type != 35 :
                    field.Type is not (14 or 37) || field.Length < (name == "NUMINV" ? 11 : name == "OPERATION_ID" ? 36 : 64)))
                    throw new CloseoutQueueApplyException("Prepare the sale queue acknowledgement tables on both server databases.", "GALAXY_SYNC_SALE_ACK", name, "Schema");
            // The same command is reused to list active unique indexes, with segments ordered by
            // position.
            c.CommandText = """
                SELECT I.RDB$INDEX_NAME,S.RDB$FIELD_NAME FROM RDB$INDICES I
                JOIN RDB$INDEX_SEGMENTS S ON S.RDB$INDEX_NAME=I.RDB$INDEX_NAME
                WHERE I.RDB$RELATION_NAME='GALAXY_SYNC_SALE_ACK' AND I.RDB$UNIQUE_FLAG=1
                AND COALESCE(I.RDB$INDEX_INACTIVE,0)=0 ORDER BY I.RDB$INDEX_NAME,S.RDB$FIELD_POSITION
                """;
            var keys = new Dictionary<string, List<string>>();
            await using (var r = await c.ExecuteReaderAsync(cancellation))
                while (await r.ReadAsync(cancellation))
                {
                    var name = r.GetString(0).Trim();
                    if (!keys.TryGetValue(name, out var v)) keys[name] = v = [];
                    v.Add(r.GetString(1).Trim());
                }
            // Some active unique index must cover exactly CLIENT_ID, OPERATION_ID and PART in that
            // order.
            foreach (var key in new[]
            {
                new[]{"CLIENT_ID","OPERATION_ID","PART"}
                })
                if (keys.Values.All(v => !v.SequenceEqual(key)))
                    throw new CloseoutQueueApplyException("The sale acknowledgement unique keys are missing.", "GALAXY_SYNC_SALE_ACK", "KEY", "Schema");
            // A unique index on NUMINV and PART means the receive-result migration has not run, so
            // sending is blocked.
            if (keys.Values.Any(v => v.SequenceEqual(new[] { "NUMINV", "PART" })))
                throw new CloseoutQueueApplyException("Prepare the receive-result migration before sending sales.", "GALAXY_SYNC_SALE_ACK", "NUMINV/PART", "Schema");
        }
        catch (FbException)
        {
            // Firebird errors from any database become an IOException that leaves the sale
            // pending.
            throw new IOException("The sale queue server databases could not be verified. The sale remains pending.");
        }
        }
    }

}
