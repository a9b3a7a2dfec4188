/*
 * Serves one station's exchange of restaurant configuration against the local Firebird database. A
 * caller identity, either a validated closeout peer or the local socket-server bootstrap, is
 * turned into a channel identity and passed to one core routine. That routine checks the schema,
 * then reads the one SETUP row and the station row in a single snapshot transaction. In the same
 * transaction it records any reported floor observation, QR request and applied acknowledgements.
 * It returns the floor document or QR envelope only when the caller's known revision or hash
 * differs. Every write must touch exactly one row, and an identity or stored-data mismatch raises
 * InvalidDataException instead of returning partial state.
 */
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Sync;

/// <summary>
/// Holds only the runtime configuration. Each exchange opens and disposes its own connection, so no
/// database state is kept between calls.
/// </summary>
public sealed class SyncRestaurantConfigurationStore(SyncRuntimeConfiguration configuration)
{
    SyncRuntimeConfiguration runtime = configuration;

    /// <summary>
    /// Validates the peer first, then copies its client, target, server target and station into the
    /// channel identity. The server target is still checked against this installation inside
    /// ExchangeCore.
    /// </summary>
    public async Task<SyncRestaurantConfigurationState> ExchangeAsync(
        SyncCloseoutPeer peer,
        SyncRestaurantConfigurationQuery query,
        long sourceTimestamp,
        CancellationToken cancellation)
    {
        peer.Validate();
        return await ExchangeCore(
                new(
                    peer.ClientId,
                    peer.TargetId,
                    peer.ServerTargetId,
                    peer.Station),
                query,
                sourceTimestamp,
                cancellation);
    }

    public async Task<SyncRestaurantConfigurationState> ExchangeLocalServerAsync(
        SyncBootstrap bootstrap,
        SyncRestaurantConfigurationQuery query,
        long sourceTimestamp,
        CancellationToken cancellation)
    {
        // A bootstrap is accepted only if this installation runs the socket server and the
        // bootstrap's fingerprint, installer path, working directory and target id all equal the
        // running ones. Paths are compared after Path.GetFullPath, so relative and absolute
        // spellings of one location match.
        if (
            !runtime.Installation.Configuration.SocketServer
            || bootstrap.Fingerprint != runtime.Installation.Fingerprint
            || Path.GetFullPath(bootstrap.MsiPath)
                != Path.GetFullPath(runtime.Installation.FilePath)
            || Path.GetFullPath(bootstrap.WorkingDirectory)
                != Path.GetFullPath(runtime.WorkingDirectory)
            || SyncDatabasePathCase.TargetId(bootstrap.Targets)
                != SyncDatabasePathCase.TargetId(runtime.Targets)
        )
        {
            throw new InvalidDataException(
                "The original local server owner changed."
            );
        }

        // The local server answers for its own configured station, so the installation's target id
        // serves as both the target and the server target.
        var station = runtime.Installation.Configuration.Station;
        var owner = SyncDatabasePathCase.TargetId(runtime.Targets);
        return await ExchangeCore(
                new(
                    bootstrap.ClientId(station),
                    owner,
                    owner,
                    station),
                query,
                sourceTimestamp,
                cancellation);
    }

    /// <summary>
    /// Shared by both entry points. It rejects an invalid query, a server target other than this
    /// installation's, or a changed installation before any connection is opened.
    /// </summary>
    async Task<SyncRestaurantConfigurationState> ExchangeCore(
        RestaurantConfigurationChannelIdentity peer,
        SyncRestaurantConfigurationQuery query,
        long sourceTimestamp,
        CancellationToken cancellation)
    {
        SyncRestaurantConfigurationProtocol.Validate(query);
        if (peer.ServerTargetId != SyncDatabasePathCase.TargetId(runtime.Targets))
            throw new InvalidDataException(
                "The original configuration server destination differs."
            );
        await runtime.Installation.EnsureUnchangedAsync(cancellation);
        // The connection is disposed in the outer finally, so it is also released on the early
        // NotConfigured return and on every exception.
        var db = SyncFirebird.Connection(runtime, "DB");
        try
        {
            await db.OpenAsync(cancellation);
            {
                // A read-only transaction first confirms that all the configuration columns exist
                // in SETUP and STATION. If any is missing, the caller gets a NotConfigured state
                // with code schema_not_prepared instead of an SQL error.
                var tx = MetadataTransaction(db, false);
                try
                {
                    var setup = await SyncFirebird.ColumnsAsync(
                            db,
                            tx,
                            "SETUP",
                            cancellation);
                    var station = await SyncFirebird.ColumnsAsync(
                            db,
                            tx,
                            "STATION",
                            cancellation);
                    if (
                        !new[]
                        {
                            "RESTCFG_REV",
                            "RESTCFG_DOC",
                            "RESTCFG_HASH",
                        }.All(n => setup.Any(c => c.Name == n))
                        || !new[]
                        {
                            "QR_REQUEST_HEX",
                            "QR_ENVELOPE_HEX",
                            "QR_REV",
                            "QR_PAYLOAD_HASH",
                            "RESTCFG_BASELINE_ID",
                            "RESTCFG_APPLIED_REV",
                            "RESTCFG_APPLIED_HASH",
                            "QR_APPLIED_REV",
                            "QR_APPLIED_HASH",
                        }.All(n => station.Any(c => c.Name == n))
                    )
                        return Empty("NotConfigured", "schema_not_prepared");
                }
                finally
                {
                    if (tx is not null)
                        await tx.DisposeAsync();
                }
            }

            // Only a query carrying a baseline, QR request or applied report opens a write
            // transaction. A pure poll reads under a read-only snapshot.
            bool write = query.Baseline is not null
                || query.QrRequest is not null
                || query.Applied is not null
                || query.QrApplied is not null;
            var txn = MetadataTransaction(db, write);
            try
            {
                // FIRST 2 lets a second SETUP row be seen, so exactly one row can be required.
                // Zero or two rows both throw.
                var setups = await Rows(
                        db,
                        txn,
                        "SELECT FIRST 2 ID,RESTCFG_REV,RESTCFG_HASH,GRATITUDEFEE,NAMEFEEC FROM SETUP",
                        cancellation);
                if (setups.Count != 1)
                    throw new InvalidDataException(
                        "Restaurant configuration requires the original singular setup."
                    );
                var setup = setups[0];
                // The caller's station row supplies the QR state, the active observation id and
                // the applied acknowledgements used throughout the rest of the exchange.
                var stations = await Rows(
                        db,
                        txn,
                        "SELECT QR_ENABLED,QR_REV,QR_PAYLOAD_HASH,QR_REQUEST_HEX,RESTCFG_BASELINE_ID,RESTCFG_APPLIED_REV,RESTCFG_APPLIED_HASH,QR_APPLIED_REV,QR_APPLIED_HASH FROM STATION WHERE ID=@station",
                        cancellation,
                        ("station", peer.Station)
                    );
                if (stations.Count != 1)
                    throw new InvalidDataException(
                        "The approved station configuration does not exist."
                    );
                var floorState = stations[0];
                // An empty baseline id means no observation has been recorded. Otherwise the
                // referenced GP_REST_BASELINES row must exist once and belong to the same client,
                // target, server target and station.
                string activeObservation = Text(floorState, "RESTCFG_BASELINE_ID");
                string? floorObservationHash = null; DateTime? floorObservationAt = null;
                if (activeObservation.Length > 0)
                {
                    var current = await Rows(db, txn, "SELECT CLIENT_ID,TARGET_ID,SERVER_TARGET_ID,STATION,PAYLOAD_HASH,RECEIVED_AT FROM GP_REST_BASELINES WHERE OBS_ID=@id", cancellation, ("id", activeObservation));
                    if (current.Count != 1) throw new InvalidDataException("The original floor observation is unavailable.");
                    Match(current[0], peer);
                    floorObservationHash = Text(current[0], "PAYLOAD_HASH");
                    // RECEIVED_AT is kept only when the driver returns a DateTime. A null or other
                    // type leaves no time to compare a new observation against.
                    floorObservationAt = current[0].TryGetValue("RECEIVED_AT", out var observed) && observed is DateTime value ? value : null;
                }

                SyncRestaurantBaselineReport? chart = query.Baseline;
                if (chart is not null)
                {
                    // The baseline payload is decoded against its stated hash, and the station
                    // inside it must be the caller's station.
                    var decoded = RestaurantCentralConfiguration.ReadBaseline(chart.PayloadHex, chart.PayloadHash);
                    if (decoded.Station != peer.Station) throw new InvalidDataException("The floor observation belongs to another station.");
                    var existing = await Rows(db, txn, "SELECT CLIENT_ID,TARGET_ID,SERVER_TARGET_ID,STATION,PAYLOAD_HASH FROM GP_REST_BASELINES WHERE OBS_ID=@id", cancellation, ("id", chart.ObservationId));
                    // A known observation id is treated as a replay. It is accepted only if
                    // identity and hash equal the stored row, and nothing is written.
                    if (existing.Count > 0)
                    {
                        if (existing.Count != 1) throw new InvalidDataException("Ambiguous original floor observation.");
                        Match(existing[0], peer);
                        if (!SameHash(Text(existing[0], "PAYLOAD_HASH"), chart.PayloadHash)) throw new InvalidDataException("The original floor observation changed.");
                    }
                    else
                    {
                        // The source timestamp is in Unix milliseconds, so 1000 becomes 00:00:01
                        // UTC on 1 January 1970. The stored time is forced to UTC kind before
                        // comparing. A new observation must be strictly later, so an equal time is
                        // rejected.
                        DateTime observedAt = DateTimeOffset.FromUnixTimeMilliseconds(sourceTimestamp).UtcDateTime;
                        if (floorObservationAt is DateTime current && observedAt <= DateTime.SpecifyKind(current, DateTimeKind.Utc)) throw new InvalidDataException("An older floor observation cannot replace the current source.");
                        // The full payload hex is stored with the peer identity and the decoded
                        // local revision, so later exchanges can verify the row through Match and
                        // its hash.
                        await Execute(db, txn, "INSERT INTO GP_REST_BASELINES(OBS_ID,STATION,CLIENT_ID,TARGET_ID,SERVER_TARGET_ID,LOCAL_REV,PAYLOAD_HASH,PAYLOAD_HEX,RECEIVED_AT) VALUES(@id,@station,@client,@target,@server,@rev,@hash,@hex,@at)", cancellation,
                            ("id", chart.ObservationId), ("station", peer.Station), ("client", peer.ClientId), ("target", peer.TargetId), ("server", peer.ServerTargetId), ("rev", decoded.LocalRevision), ("hash", chart.PayloadHash), ("hex", chart.PayloadHex), ("at", observedAt));
                        // Points the station at the new observation. Because of the <> condition
                        // and Execute's one-row rule, this update must actually change the station
                        // row or the exchange fails.
                        await Execute(db, txn, "UPDATE STATION SET RESTCFG_BASELINE_ID=@id WHERE ID=@station AND RESTCFG_BASELINE_ID<>@id", cancellation, ("id", chart.ObservationId), ("station", peer.Station));
                        // The returned observation id and hash then describe the newly inserted
                        // row instead of the previous one.
                        activeObservation = chart.ObservationId;
                        floorObservationHash = chart.PayloadHash;
                    }
                }

                var provisionedRequest = query.QrRequest;
                if (provisionedRequest is not null)
                {
                    // A QR request must carry exactly the caller's client, target, server target
                    // and station before it is stored or compared.
                    if (
                        provisionedRequest.ClientId != peer.ClientId
                        || provisionedRequest.TargetId != peer.TargetId
                        || provisionedRequest.ServerTargetId != peer.ServerTargetId
                        || provisionedRequest.Station != peer.Station
                    )
                        throw new InvalidDataException(
                            "The original QR request belongs to another approved station."
                        );
                    var encoded = RestaurantCentralConfiguration.Encode(
                        provisionedRequest
                    );
                    var existing = Text(floorState, "QR_REQUEST_HEX");
                    // With no stored request, the new one is written only where QR_REQUEST_HEX is
                    // still empty. A request stored by another exchange in the meantime makes the
                    // one-row check in Execute fail.
                    if (existing.Length == 0)
                        await Execute(
                                db,
                                txn,
                                "UPDATE STATION SET QR_REQUEST_HEX=@hex WHERE ID=@station AND QR_REQUEST_HEX=''",
                                cancellation,
                                ("hex", encoded.Item1),
                                ("station", peer.Station)
                            );
                    else
                    {
                        // When a request is already stored, it is read back from hex with the same
                        // 2_000_000 argument passed to every ReadExact call here. It is validated
                        // and must equal the new request, so the first stored request stays fixed.
                        var decoded =
                            RestaurantCentralConfiguration.ReadExact<RestaurantQrStationRequest>(
                                Convert.FromHexString(existing),
                                2_000_000
                            );
                        RestaurantQrStationProvisioning.Validate(decoded);
                        if (decoded != provisionedRequest)
                            throw new InvalidDataException(
                                "The original station QR receiver is retained for review."
                            );
                    }
                }

                // A floor applied report is recorded only when it names the current central
                // revision and hash and the station's stored applied values differ. Repeated
                // reports of the same revision therefore write nothing, and an empty central hash
                // never matches because SameHash needs two 64-character strings.
                string floorRevision = Text(setup, "RESTCFG_REV");
                string floorHash = Text(setup, "RESTCFG_HASH");
                var floorApplied = query.Applied;
                if (
                    floorApplied is not null
                    && floorApplied.Revision == floorRevision
                    && SameHash(floorApplied.PayloadHash, floorHash)
                    && (
                        !SameHash(
                            Text(floorState, "RESTCFG_APPLIED_HASH"),
                            floorHash
                        )
                        || Text(floorState, "RESTCFG_APPLIED_REV") != floorRevision
                    )
                )
                    await Execute(
                            db,
                            txn,
                            "UPDATE STATION SET RESTCFG_APPLIED_REV=@rev,RESTCFG_APPLIED_HASH=@hash WHERE ID=@station",
                            cancellation,
                            ("rev", floorRevision),
                            ("hash", floorHash),
                            ("station", peer.Station)
                        );
                // The QR acknowledgement follows the same rule, but against the station's own QR
                // revision and hash instead of SETUP.
                string qrRevision = Text(floorState, "QR_REV");
                string qrHash = Text(floorState, "QR_PAYLOAD_HASH");
                var qrApplied = query.QrApplied;
                if (
                    qrApplied is not null
                    && qrApplied.Revision == qrRevision
                    && SameHash(qrApplied.PayloadHash, qrHash)
                    && (
                        !SameHash(
                            Text(floorState, "QR_APPLIED_HASH"),
                            qrHash
                        )
                        || Text(floorState, "QR_APPLIED_REV") != qrRevision
                    )
                )
                    await Execute(
                            db,
                            txn,
                            "UPDATE STATION SET QR_APPLIED_REV=@rev,QR_APPLIED_HASH=@hash WHERE ID=@station",
                            cancellation,
                            ("rev", qrRevision),
                            ("hash", qrHash),
                            ("station", peer.Station)
                        );

                string? floorBody = null;
                string? qrEnvelope = null;
                // The floor body is sent only when a central revision exists and the caller's
                // known revision or hash differs. A missing or malformed known hash fails SameHash
                // and so causes a resend. Example: an equal revision with a hash differing only in
                // letter case counts as unchanged.
                if (
                    floorRevision.Length > 0
                    && (
                        floorRevision != query.KnownRevision
                        || !SameHash(floorHash, query.KnownHash)
                    )
                )
                {
                    // The revision must pass GuidId before its body is loaded.
                    if (!RestaurantCentralConfiguration.GuidId(floorRevision))
                        throw new InvalidDataException(
                            "The central floor revision is invalid."
                        );
                    // The body is fetched separately by the SETUP ID. Parsing it against the
                    // stored hash must yield the same revision, so a body that does not match its
                    // recorded revision and hash is never sent.
                    var current = await Rows(
                            db,
                            txn,
                            "SELECT RESTCFG_DOC FROM SETUP WHERE ID=@id",
                            cancellation,
                            ("id", Convert.ToInt32(setup["ID"]))
                        );
                    if (current.Count != 1)
                        throw new InvalidDataException(
                            "Original floor body missing."
                        );
                    string body = Text(current[0], "RESTCFG_DOC");
                    if (
                        RestaurantCentralConfiguration.Read(body, floorHash).Revision
                        != floorRevision
                    )
                        throw new InvalidDataException(
                            "The central floor revision differs from its saved body."
                        );
                    floorBody = body;
                }
                // The QR envelope is considered only when the station has a QR revision and the
                // caller's known QR revision or hash differs.
                if (
                    qrRevision.Length > 0
                    && (
                        qrRevision != query.KnownQrRevision
                        || !SameHash(qrHash, query.KnownQrHash)
                    )
                )
                {
                    var current = await Rows(
                            db,
                            txn,
                            "SELECT QR_ENVELOPE_HEX FROM STATION WHERE ID=@station",
                            cancellation,
                            ("station", peer.Station)
                        );
                    if (current.Count != 1)
                        throw new InvalidDataException(
                            "Original QR body missing."
                        );
                    string body = Text(current[0], "QR_ENVELOPE_HEX");
                    // The stored envelope hex is decoded against the station's QR hash and then
                    // read as a delivery.
                    var delivery =
                        RestaurantCentralConfiguration.ReadExact<RestaurantQrStationDelivery>(
                            RestaurantCentralConfiguration.Decode(
                                body,
                                qrHash
                            ),
                            2_000_000
                        );
                    // The delivery is matched against the request in this query if there is one,
                    // else the request stored on the station. With neither, the envelope cannot be
                    // checked, so the exchange throws.
                    var saved = provisionedRequest
                        ?? (
                            Text(floorState, "QR_REQUEST_HEX").Length > 0
                                ? RestaurantCentralConfiguration.ReadExact<RestaurantQrStationRequest>(
                                    Convert.FromHexString(
                                        Text(floorState, "QR_REQUEST_HEX")
                                    ),
                                    2_000_000
                                )
                                : null
                        );
                    if (saved is null)
                        throw new InvalidDataException(
                            "The original QR station request is missing."
                        );
                    RestaurantQrStationProvisioning.Match(saved, delivery);
                    // The delivery's embedded identity must name this caller and the current QR
                    // revision before the envelope is returned.
                    if (
                        delivery.Identity.Station != peer.Station
                        || delivery.Identity.ClientId != peer.ClientId
                        || delivery.Identity.TargetId != peer.TargetId
                        || delivery.Identity.ServerTargetId != peer.ServerTargetId
                        || delivery.Identity.Revision != qrRevision
                    )
                        throw new InvalidDataException(
                            "The QR delivery belongs to another station or revision."
                        );
                    if (
                        qrRevision != query.KnownQrRevision
                        || !SameHash(qrHash, query.KnownQrHash)
                    )
                        qrEnvelope = body;
                }

                // Commit ignores the cancellation token, so a cancel arriving after the writes
                // does not abandon the commit.
                await txn.CommitAsync(CancellationToken.None);
                // A missing or null GRATITUDEFEE becomes 0, and a blank NAMEFEEC becomes SERVICE
                // FEE. RestaurantGratuity.Validate runs after the commit, so a failure there still
                // leaves this exchange's writes stored.
                decimal fee = setup.TryGetValue("GRATITUDEFEE", out var rawFee) && rawFee is not null ? Convert.ToDecimal(rawFee, CultureInfo.InvariantCulture) : 0;
                string feeTitle = Text(setup, "NAMEFEEC").Trim();
                if (feeTitle.Length == 0) feeTitle = "SERVICE FEE";
                RestaurantGratuity.Validate(new(fee, 0) { Title = feeTitle });
                // Status is Updated when a body or envelope is returned, NotConfigured when SETUP
                // has no revision, and Unchanged otherwise. QR counts as enabled only when
                // QR_ENABLED equals 1.
                return new(
                        1,
                        floorBody is not null || qrEnvelope is not null
                            ? "Updated"
                            : floorRevision.Length == 0
                                ? "NotConfigured"
                                : "Unchanged",
                        floorRevision,
                        floorHash,
                        floorBody,
                        Number(floorState, "QR_ENABLED") == 1,
                        qrRevision,
                        qrHash,
                        qrEnvelope,
                        activeObservation.Length == 0 ? null : activeObservation,
                        floorObservationHash,
                        null)
                {
                    ServiceChargePercent = fee,
                    ServiceChargeTitle = feeTitle,
                };
            }
            finally
            {
                // The write or read transaction is disposed whether it committed or an exception
                // left it open.
                if (txn is not null)
                    await txn.DisposeAsync();
            }
        }
        finally
        {
            if (db is not null)
                await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Builds a state with empty revisions and hashes, no bodies, no observation and QR disabled,
    /// carrying only the given status and optional code.
    /// </summary>
    public static SyncRestaurantConfigurationState Empty(
        string status,
        string? code = null
    ) => new(1, status, "", "", null, false, "", "", null, null, null, code);

    /// <summary>
    /// Concurrency gives one snapshot of the database for the whole transaction, and NoWait makes a
    /// lock conflict fail at once instead of blocking.
    /// </summary>
    static FbTransaction MetadataTransaction(
        FbConnection db,
        bool write
    ) =>
        db.BeginTransaction(
            new FbTransactionOptions
            {
                TransactionBehavior = (write
                        ? FbTransactionBehavior.Write
                        : FbTransactionBehavior.Read)
                    | FbTransactionBehavior.Concurrency
                    | FbTransactionBehavior.NoWait,
            }
        );

    static void Match(
        Dictionary<string, object?> row,
        RestaurantConfigurationChannelIdentity peer
    )
    {
        // Compares the stored identity columns with the peer. STATION is read through Number, so a
        // missing or null value becomes 0 and matches no real station.
        if (
            Text(row, "CLIENT_ID") != peer.ClientId
            || Text(row, "TARGET_ID") != peer.TargetId
            || Text(row, "SERVER_TARGET_ID") != peer.ServerTargetId
            || Number(row, "STATION") != peer.Station
        )
            throw new InvalidDataException(
                "The original observation belongs to another approved source."
            );
    }

    /// <summary>
    /// Missing columns and database nulls both read as an empty string, so callers test Length
    /// rather than null.
    /// </summary>
    static string Text(Dictionary<string, object?> row, string name) =>
        row.TryGetValue(name, out var value) && value is not null
            ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
            : "";

    /// <summary>
    /// Missing columns and database nulls read as 0. Other values go through Convert.ToInt32 with
    /// the invariant culture.
    /// </summary>
    static int Number(Dictionary<string, object?> row, string name) =>
        row.TryGetValue(name, out var value) && value is not null
            ? Convert.ToInt32(value, CultureInfo.InvariantCulture)
            : 0;

    /// <summary>
    /// Both values must be exactly 64 characters and are compared ignoring case. Two empty strings
    /// are therefore never the same hash.
    /// </summary>
    static bool SameHash(string a, string b) =>
        a.Length == 64
        && b.Length == 64
        && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each parameter name gets an @ prefix. At most two rows are returned and a third throws, so
    /// no lookup here silently takes the first of many. Database nulls become null values keyed by
    /// column name.
    /// </summary>
    static async Task<List<Dictionary<string, object?>>> Rows(
        FbConnection db,
        FbTransaction tx,
        string sql,
        CancellationToken ct,
        params (string, object)[] values
    )
    {
        await using var command = SyncFirebird.Command(db, tx, sql);
        foreach (var value in values)
            command.Parameters.AddWithValue(
                "@" + value.Item1,
                value.Item2
            );
        await using var reader = await command.ExecuteReaderAsync(ct);
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync(ct))
        {
            if (rows.Count >= 2)
                throw new InvalidDataException(
                    "Configuration identity is ambiguous."
                );
            var row = new Dictionary<string, object?>();
            for (int i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i)
                    ? null
                    : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// The hex parameter is bound as FbDbType.Text and other values by inference. Every statement
    /// must affect exactly one row, otherwise IOException is thrown. The conditional updates rely
    /// on this to detect that a row was already changed.
    /// </summary>
    static async Task Execute(
        FbConnection db,
        FbTransaction tx,
        string sql,
        CancellationToken ct,
        params (string, object)[] values
    )
    {
        await using var command = SyncFirebird.Command(db, tx, sql);
        foreach (var value in values)
        {
            if (value.Item1 == "hex")
                command.Parameters.Add(
                        "@" + value.Item1,
                        FbDbType.Text
                    )
                    .Value = value.Item2;
            else
                command.Parameters.AddWithValue("@" + value.Item1, value.Item2);
        }
        if (await command.ExecuteNonQueryAsync(ct) != 1)
            throw new IOException(
                "The original configuration metadata write was not confirmed."
            );
    }
}
