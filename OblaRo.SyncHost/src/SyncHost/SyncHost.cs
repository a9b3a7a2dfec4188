/*
 * Runs one long-lived synchronization worker for the role passed on the command line ("sclient" or
 * "ssocket"), started with a connection key. RunAsync loads the protected bootstrap, takes an
 * exclusive per-role lock file, then repeatedly resolves the configuration, validates the role and
 * pairing, and runs RunAll until Ctrl+C, a changed connection key or a changed restart token.
 * RunAll starts concurrent loops sharing one linked cancellation source: a configuration watcher,
 * the restaurant configuration supervisor, RunLegacy and the administration publisher, the TCP
 * closeout server for ssocket, and the closeout client and account cache for paired clients; the
 * first loop to finish cancels the rest. Progress reaches the monitor through atomically written
 * status JSON files and a static journal cache keyed by working directory and role. Failures are
 * mapped to user-facing states, with doubling retry delays.
 */
using OblaRo.Sync;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace OblaRo.SyncHost;

public static partial class SyncHost
{
    /// <summary>
    /// Keyed by working directory plus ":" plus role, so every status writer for the same role
    /// records through one SyncWorkerEvents instance; the concurrent dictionary lets the parallel
    /// loops in RunAll record without extra locking.
    /// </summary>
    static readonly ConcurrentDictionary<string, SyncWorkerEvents> eventJournals = new();

    /// <summary>
    /// Base client queue interval: the normal delay between cycles, the floor of the
    /// QueueRetrySeconds backoff, and the bootstrap reload interval while no sale store is
    /// attached.
    /// </summary>
    internal const int QueuePollSeconds = 2;
    /// <summary>
    /// Reported wherever IsProtectionFailure matches: worker events, closeout and sale status
    /// files, and console output on startup.
    /// </summary>
    internal const string ProtectionFailureMessage = "Windows could not unlock protected synchronization settings. Review synchronization setup for this Windows account. Saved operations are retained; configuration review is required.";
    /// <summary>
    /// Serves account lookups queued in the POS SQLite sale store: each pass reads at most one
    /// pending job, queries Firebird for the account or accounts plus payment settings, and saves
    /// the answer back into the same store. Passes run about once per second; a failed pass waits 8
    /// extra seconds. The two delays sit outside the try block, so host cancellation leaves this
    /// method with OperationCanceledException rather than through the break.
    /// </summary>
    private static async Task RunAccountCache(SyncRuntimeConfiguration configuration, SyncBootstrap initial, CancellationToken cancellation)
    {
        // One gateway serves every lookup of this loop, built once from the resolved DB and DBSALE
        // addresses and credentials.
        var gateway = new FirebirdSaleGateway(configuration.Address("DB"), configuration.Address("DBSALE"), new FirebirdSessionCredentials(configuration.User, configuration.Password));
        var debug = new SyncDebugStore(Path.Combine(initial.WorkingDirectory, "sync-debug.sqlite"));
        // loadedAt starts at MinValue so the first pass reloads the protected bootstrap at once
        // instead of trusting the initial copy.
        var bootstrap = initial; DateTimeOffset loadedAt = DateTimeOffset.MinValue;
        SqliteSaleStore? store = null; string? storePath = null;
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                // Reloading at most every 10 seconds picks up a changed SaleStorePath without
                // reading protected settings on every one-second pass.
                if (DateTimeOffset.UtcNow - loadedAt > TimeSpan.FromSeconds(10)) { bootstrap = SyncBootstrap.LoadProtected(initial.ConnectionKey); loadedAt = DateTimeOffset.UtcNow; }
                if (!string.IsNullOrEmpty(bootstrap.SaleStorePath) && File.Exists(bootstrap.SaleStorePath))
                {
                    // The store is reopened only when the configured path changes; otherwise the
                    // same instance is reused across passes.
                    if (store is null || storePath != bootstrap.SaleStorePath) { store = new SqliteSaleStore(bootstrap.SaleStorePath); storePath = bootstrap.SaleStorePath; }
                    // A null job means nothing is pending, and the pass just waits one second.
                    var job = store.ReadAccountLookup();
                    if (job is not null)
                    {
                        // The debug session id includes the job revision, so each revision of a
                        // lookup gets its own diagnostic record.
                        using var diagnostic = new SyncDebugSession(debug, "account-cache:" + job.Revision, "Account lookup", "DETFACLI", "sclient", configuration.Installation.Configuration.Station);
                        try
                        {
                            // Linked to the host token, so shutdown still stops the reads; the
                            // 12-second limit covers all Firebird calls of one job together.
                            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                            timeout.CancelAfter(TimeSpan.FromSeconds(12));
                            // A positive Customer reads exactly one account and wraps it in a
                            // one-element array; zero or negative falls back to a search by Query.
                            var accounts = job.Customer > 0
                                ? new[] { await gateway.ReadCustomerAccountAsync(job.Customer, timeout.Token) }
                                : await gateway.FindCustomerAccountsAsync(job.Query, timeout.Token);
                            // The payment interface is read for every job, even when the account
                            // read returned nothing.
                            var paymentInterface = await gateway.ReadPaymentInterfaceAsync(timeout.Token);
                            // JALRERA settings are read only for payment interface 3; for any other
                            // interface they are cached as null.
                            var jalreraSettings = paymentInterface == 3 ? await gateway.ReadJalreraSettingsAsync(configuration.Installation.Configuration.Station, timeout.Token) : null;
                            // Accounts and payment settings are stored together, stamped with the
                            // current UTC time.
                            store.SaveAccountLookup(job, accounts, new AccountPaymentSettings(paymentInterface, jalreraSettings, DateTimeOffset.UtcNow));
                            diagnostic.Complete("Cached");
                        }
                        catch (Exception ex) { diagnostic.Failed(ex); throw; }
                    }
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Only protection failures are journaled; other errors, including the 12-second
                // timeout (which is not host cancellation), are dropped after the diagnostic
                // session records them.
                if (IsProtectionFailure(ex)) RecordWorkerEvent(bootstrap, "sclient", "Configuration", 0, ProtectionFailureMessage, "Accounts");
                await Task.Delay(TimeSpan.FromSeconds(8), cancellation);
            }
            await Task.Delay(TimeSpan.FromSeconds(1), cancellation);
        }
    }
    /// <summary>
    /// Doubles the previous delay, clamped to 2..30 seconds: 2→4→8→16→30→30; 0 or 1 gives 2.
    /// </summary>
    internal static int QueueRetrySeconds(int previous) => Math.Min(30, Math.Max(2, previous * 2));
    /// <summary>
    /// A cycle that confirmed progress waits zero time, so a backlog drains without pauses.
    /// </summary>
    internal static TimeSpan QueueCycleDelay(int retrySeconds, bool confirmedProgress) => confirmedProgress ? TimeSpan.Zero : TimeSpan.FromSeconds(retrySeconds);
    /// <summary>
    /// Throws at once when cancelled, even after progress. With progress it yields instead of
    /// returning synchronously, so a busy queue loop still lets other continuations run.
    /// </summary>
    internal static async Task WaitQueueCycleAsync(int retrySeconds, bool progress, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (progress) { await Task.Yield(); return; }
        await Task.Delay(QueueCycleDelay(retrySeconds, false), cancellation);
    }
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this accepts only: ssocket on a station marked
    /// SocketServer, or sclient on a non-socket-server station that is OFFLINE or has closeout
    /// client settings. Example: sclient with Status "ONLINE" and no closeout client throws; any
    /// other role name throws.
    /// </summary>
    internal static void ValidateRole(string role, SyncRuntimeConfiguration configuration, SyncCloseoutConfiguration? closeout)
    {
        var msi = configuration.Installation.Configuration;
        if (role != "sclient" && role != "ssocket"
            || role == "ssocket" && !msi.SocketServer
            || role == "sclient" && (msi.SocketServer || msi.Status != "OFFLINE" && closeout?.Client is null))
            throw new InvalidOperationException("This synchronization role is not enabled in MSI.DAT and its station pairing.");
        // Whichever closeout sides exist are then validated themselves; a null closeout skips
        // both.
        closeout?.Client?.Validate(); closeout?.Server?.Validate();
    }
    /// <summary>
    /// Checks that stored pairings still point at the database this process verified, so queued
    /// work is never sent to or accepted from another destination.
    /// </summary>
    internal static void ValidateQueueTargets(SyncRuntimeConfiguration configuration, SyncBootstrap bootstrap, SyncCloseoutConfiguration? closeout)
    {
        // Nothing to check without client settings and without server peers; a null Server or null
        // closeout makes the comparison false.
        if (closeout?.Client is null && !(closeout?.Server?.Peers.Count > 0)) return;
        var localTarget = SyncDatabasePathCase.TargetId(configuration.Targets);
        // Every server peer must name the local target as its server target.
        if (closeout?.Server is { } server && server.Peers.Any(peer => peer.ServerTargetId != localTarget))
            throw new InvalidDataException("The paired server destination differs from the verified connection. Review synchronization setup; saved operations are retained.");
        // The client peer must match the local target id, this station, and the client id the
        // bootstrap derives for this station.
        if (closeout?.Client is { } client && (client.Peer.TargetId != localTarget || client.Peer.Station != configuration.Installation.Configuration.Station || client.Peer.ClientId != bootstrap.ClientId(configuration.Installation.Configuration.Station)))
            throw new InvalidDataException("The station pairing differs from the verified connection. Review synchronization setup; saved operations are retained.");
    }
    /// <summary>
    /// Runs every enabled loop for one resolved configuration and ends them all together. It
    /// returns normally when a loop ends or lifetime is cancelled, and rethrows the first failure
    /// only after all loops have stopped.
    /// </summary>
    private static async Task RunAll(SyncRuntimeConfiguration configuration, SyncBootstrap bootstrap, string role, SyncCloseoutConfiguration closeout, string restartToken, CancellationToken cancellation)
    {
        ValidateQueueTargets(configuration, bootstrap, closeout);
        // The linked source is shared by all loops; WatchConfiguration cancels it directly to stop
        // the whole group.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        var tasks = new List<Task>();
        // Administration exists only for ssocket and is loaded before any task that reads it
        // starts.
        var administration = role == "ssocket" ? new SyncAdministration(bootstrap.WorkingDirectory) : null;
        administration?.Load();
        Exception? failure = null;
        try
        {
            // WatchConfiguration gets the source itself, not only its token, because it is the
            // loop that cancels the group.
            tasks.Add(WatchConfiguration(bootstrap, restartToken, lifetime));
            tasks.Add(SuperviseRestaurantConfiguration(configuration, bootstrap, role, closeout?.Client, lifetime.Token));
            // RunLegacy always runs for ssocket, and for sclient only when the station is OFFLINE.
            if (role == "ssocket" || configuration.Installation.Configuration.Status == "OFFLINE")
                tasks.Add(RunLegacy(configuration, bootstrap, role, lifetime.Token, administration));
            if (administration is not null) tasks.Add(PublishAdministration(bootstrap, administration, lifetime.Token));
            // The closeout server is wired only for ssocket with server settings; all inboxes are
            // SQLite files in the working directory.
            if (role == "ssocket" && closeout?.Server is { } serverSettings)
            {
                var inbox = new SyncCloseoutInbox(Path.Combine(bootstrap.WorkingDirectory, "closeout-inbox.sqlite"));
                var credentials = new FirebirdSessionCredentials(configuration.User, configuration.Password);
                // One receiver per peer, keyed by ClientId with ordinal comparison; a duplicate
                // ClientId makes ToDictionary throw, so RunAll fails before the server starts. The
                // delegates handed to the server index these dictionaries by peer.ClientId.
                var receivers = serverSettings.Peers.ToDictionary(peer => peer.ClientId, peer =>
                    new SyncCloseoutReceiver(inbox, new FirebirdCloseoutQueueApplier(configuration.Address("DB"), configuration.Address("DBSALE"), credentials, peer.TargetId, peer.ServerTargetId)),
                    StringComparer.Ordinal);
                var saleInbox = new SyncSaleInbox(Path.Combine(bootstrap.WorkingDirectory, "sale-inbox.sqlite"));
                var saleReceivers = serverSettings.Peers.ToDictionary(peer => peer.ClientId, peer =>
                    new SyncSaleReceiver(saleInbox, new FirebirdSaleQueueApplier(configuration.Address("DB"), configuration.Address("DBSALE"), credentials, peer.TargetId, peer.ServerTargetId)),
                    StringComparer.Ordinal);
                var catalogInbox = new SyncCatalogInbox(Path.Combine(bootstrap.WorkingDirectory, "catalog-inbox.sqlite"));
                var catalogSource = new SyncCatalogSnapshot(configuration);
                var catalogPublication = new SyncCatalogPublication(Path.Combine(bootstrap.WorkingDirectory, "catalog-publication.sqlite"), new SyncLogServerDestination(configuration), catalogSource.ReadAsync);
                // Catalog envelopes are applied through a per-peer maintenance gateway bound to
                // that peer's target and server target ids.
                var catalogGateways = serverSettings.Peers.ToDictionary(peer => peer.ClientId, peer => FirebirdSaleGateway.ForQueuedMaintenance(configuration.Address("DB"), configuration.Address("DBSALE"), credentials, peer.TargetId, peer.ServerTargetId));
                // The account callback opens an account inbox per close envelope and requires
                // confirmation for each account payment that is queued and not cancelled; a null
                // payment list counts as empty.
                var server = new SyncCloseoutServer(serverSettings, peer => receivers[peer.ClientId], peer => saleReceivers[peer.ClientId], (peer, envelope, token) => catalogInbox.ReceiveAsync(envelope, catalogGateways[peer.ClientId], token, catalogPublication), administration, (peer, envelope) =>
                {
                    var accounts = new SyncAccountInbox(Path.Combine(bootstrap.WorkingDirectory, "catalog-inbox.accounts.sqlite"));
                    var pendingAccountPayments = envelope.Close.Report.AccountPayments ?? [];
                    foreach (var payment in pendingAccountPayments)
                        if (payment.Queued && !payment.Cancelled) accounts.RequireConfirmed(peer.ClientId, payment.Request);
                }, new SyncRestaurantConfigurationStore(configuration).ExchangeAsync);
                // Separate debug store handle for configuration progress, pointing at the same
                // sync-debug.sqlite file the other loops use.
                var configurationDebug = new SyncDebugStore(Path.Combine(bootstrap.WorkingDirectory, "sync-debug.sqlite"));
                // Last recorded state per operation, used to skip duplicate debug records.
                var configurationOutcomes = new Dictionary<string, string>(StringComparer.Ordinal);
                server.ConfigurationProgress += item =>
                {
                    // A GUID operation id is formatted "D" (hyphenated); without one, a per-client
                    // fallback key is used.
                    var operation = item.OperationId?.ToString("D") ?? item.ClientId + ":restaurant-configuration";
                    // The lock makes the check-then-record sequence atomic across handler
                    // invocations.
                    lock (configurationOutcomes)
                    {
                        // A repeated state for the same operation adds nothing, so it is not
                        // recorded again.
                        if (configurationOutcomes.TryGetValue(operation, out var previous) && previous == item.State) return;
                        try
                        {
                            var id = configurationDebug.Begin(operation, "Restaurant configuration", "SETUP", "ssocket", item.Station);
                            configurationDebug.Save(id, [new("Restaurant configuration", "SETUP", "", item.State, "")],
                                item.State == "Unavailable" ? "Retry" : item.State == "Review" ? "Review" : "Confirmed", item.State);
                            // Updated only after the save succeeds, so a failed write is attempted
                            // again on the next identical event.
                            configurationOutcomes[operation] = item.State;
                        }
                        catch (IOException) { } catch (Microsoft.Data.Sqlite.SqliteException) { }
                    }
                };
                // Writes the port into the status, e.g. "Station queue receiver ready on TCP
                // 5000." for Port 5000.
                server.Listening += () => WriteCloseoutStatus(bootstrap, "ssocket", "Listening", "Station queue receiver ready on TCP " + serverSettings.Port + ".");
                server.SaleProgress += item =>
                {
                    // Station is padded to two digits, e.g. 3 becomes "Station 03 · Applied" for
                    // state Applied.
                    WriteSaleStatus(bootstrap, "ssocket", item.State, $"Station {item.Station:00} · {item.State}");
                    // IO and SQLite failures while recording are ignored so the handler never
                    // throws back into the server.
                    try { saleInbox.RecordEvent(item); } catch (IOException) { } catch (Microsoft.Data.Sqlite.SqliteException) { }
                };
                server.Progress += item =>
                {
                    WriteCloseoutStatus(bootstrap, "ssocket", item.State, $"Station {item.Station:00} · {item.State}");
                    try { inbox.RecordEvent(item); } catch (IOException) { } catch (Microsoft.Data.Sqlite.SqliteException) { }
                };
                WriteCloseoutStatus(bootstrap, "ssocket", "Starting", "Starting the paired closeout receiver.");
                // The server becomes one more task in the group; its exit ends RunAll like any
                // other loop.
                tasks.Add(server.ServeAsync(lifetime.Token));
            }
            // The client side runs whenever closeout client settings exist, for either role.
            if (closeout?.Client is { } settings)
            {
                var station = configuration.Installation.Configuration.Station;
                var credentials = new FirebirdSessionCredentials(configuration.User, configuration.Password);
                // The target id comes from a freshly built gateway; a pairing for another station,
                // client id or database stops RunAll before any client loop starts.
                var targetId = new FirebirdSaleGateway(configuration.Address("DB"), configuration.Address("DBSALE"), credentials).TargetId;
                if (settings.Peer.ClientId != bootstrap.ClientId(station) || settings.Peer.Station != station || settings.Peer.TargetId != targetId)
                    throw new InvalidDataException("The closeout pairing belongs to another station or POS database. Pair this station again.");
                tasks.Add(RunCloseoutClient(configuration, bootstrap, role, settings, lifetime.Token));
                // The account cache runs only alongside a paired closeout client.
                tasks.Add(RunAccountCache(configuration, bootstrap, lifetime.Token));
            }
            // Whichever loop finishes first, by success, failure or cancellation, decides that the
            // group ends.
            var first = await Task.WhenAny(tasks);
            try
            {
                // Awaiting it surfaces its exception; cancellation caused by lifetime (for example
                // by WatchConfiguration) is a normal stop, and anything else becomes the failure.
                await first;
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
            }
        }
        catch (Exception exception)
        {
            // The failure is kept so every loop can be stopped and awaited before it is rethrown.
            failure = exception;
        }
        // Cancels the remaining loops, then awaits each; their own exceptions are discarded so
        // only the first failure is reported.
        lifetime.Cancel();
        foreach (var task in tasks)
        {
            try
            {
                await task;
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        }
        // Rethrows with the original stack trace preserved.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }
    /// <summary>
    /// Checks once per second whether the active connection file or the restart token changed and
    /// cancels the group if so. A missing active file counts as unchanged; an invalid restart token
    /// file throws, which fails this task and so RunAll.
    /// </summary>
    private static async Task WatchConfiguration(SyncBootstrap bootstrap, string restartToken, CancellationTokenSource lifetime)
    {
        while (!lifetime.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(1), lifetime.Token);
            var current = File.Exists(bootstrap.ActivePath)
                ? await File.ReadAllTextAsync(bootstrap.ActivePath, lifetime.Token)
                : bootstrap.ConnectionKey;
            // Only the file text is trimmed; the stored connection key is compared as-is.
            if (current.Trim() != bootstrap.ConnectionKey || ReadRestartToken(bootstrap.WorkingDirectory) != restartToken)
                { lifetime.Cancel(); break; }
        }
    }
    /// <summary>
    /// Returns "" when no token file exists. Files over 128 bytes are rejected before reading,
    /// bounding the read; text that is not a GUID throws InvalidDataException.
    /// </summary>
    private static string ReadRestartToken(string directory)
    {
        var path = Path.Combine(directory, "restart.token");
        if (!File.Exists(path)) return "";
        if (new FileInfo(path).Length > 128) throw new InvalidDataException("The synchronization restart request is invalid.");
        var value = File.ReadAllText(path).Trim();
        if (!Guid.TryParse(value, out _)) throw new InvalidDataException("The synchronization restart request is invalid.");
        // The trimmed text is returned as written, so comparisons are textual: the same GUID
        // rewritten in another letter case counts as a change.
        return value;
    }
    /// <summary>
    /// Client queue loop. Each cycle verifies the installation, periodically reloads and checks the
    /// bootstrap, honors the pause file, then sends station settings, catalog maintenance, sales
    /// (if enabled) and register closes, in that order. Failures set a classified status and back
    /// off with QueueRetrySeconds; host cancellation escapes the loop as an exception.
    /// </summary>
    private static async Task RunCloseoutClient(SyncRuntimeConfiguration configuration, SyncBootstrap initial, string role, SyncCloseoutClientSettings settings, CancellationToken cancellation)
    {
        var bootstrap = initial;
        DateTimeOffset loadedAt = DateTimeOffset.MinValue;
        SqliteSaleStore? store = null; string? storePath = null;
        // Current retry delay in seconds, reset to QueuePollSeconds after any cycle that completes
        // without throwing.
        int delay = QueuePollSeconds;
        var debug = new SyncDebugStore(Path.Combine(initial.WorkingDirectory, "sync-debug.sqlite"));
        while (!cancellation.IsCancellationRequested)
        {
            // Reset each cycle; set only when an operation is acknowledged or a dispatcher reports
            // processed or ignored items.
            var confirmedProgress = false;
            try
            {
                await configuration.Installation.EnsureUnchangedAsync(cancellation);
                // The bootstrap is reloaded every 2 seconds until a store is attached, then every
                // 30.
                if (DateTimeOffset.UtcNow - loadedAt > TimeSpan.FromSeconds(store is null ? QueuePollSeconds : 30))
                {
                    bootstrap = SyncBootstrap.LoadProtected(initial.ConnectionKey); loadedAt = DateTimeOffset.UtcNow;
                    // A reload may change the sale store path, but not the installation key,
                    // fingerprint or working directory; any such change is a configuration
                    // failure.
                    if (bootstrap.InstallationKey != initial.InstallationKey || bootstrap.Fingerprint != initial.Fingerprint || bootstrap.WorkingDirectory != initial.WorkingDirectory)
                        throw new InvalidDataException("The protected closeout installation changed. Verify the POS connection.");
                }
                // The pause file is named after the role, e.g. "sclient.pause", while the status
                // is always written under sclient.
                if (File.Exists(Path.Combine(bootstrap.WorkingDirectory, role + ".pause"))) { WriteCloseoutStatus(bootstrap, "sclient", "Paused", "The station queue is paused."); }
                else if (string.IsNullOrEmpty(bootstrap.SaleStorePath) || !File.Exists(bootstrap.SaleStorePath)) WriteCloseoutStatus(bootstrap, "sclient", "Waiting for POS", "Open the verified POS station to attach its local queue.");
                else
                {
                    // The queue path must be absolute and end in ".sqlite" in any letter case.
                    if (!Path.IsPathFullyQualified(bootstrap.SaleStorePath) || Path.GetExtension(bootstrap.SaleStorePath).ToLowerInvariant() != ".sqlite") throw new InvalidDataException("The configured POS queue file is invalid.");
                    if (store is null || storePath != bootstrap.SaleStorePath) { store = new SqliteSaleStore(bootstrap.SaleStorePath); storePath = bootstrap.SaleStorePath; }
                    // Each station settings operation is marked sending before transmission. A
                    // failure records whether it was a conflict and moves on to the next item;
                    // only host cancellation stops the loop.
                    foreach (var maintenance in store.ReadPendingStationSettingsQueue())
                    {
                        cancellation.ThrowIfCancellationRequested();
                        store.MarkCatalogQueueSending(maintenance.OperationId);
                        using var diagnostic = new SyncDebugSession(debug, maintenance.ClientId + ":" + maintenance.OperationId, "Station settings", "STATION", "sclient", maintenance.Station);
                        try { var acknowledgement = await new SyncCatalogTransport(settings).SendAsync(maintenance, cancellation); store.AcknowledgeCatalogQueue(maintenance, acknowledgement); diagnostic.Complete(SyncOperationOutcomes.Status(acknowledgement.Outcome)); confirmedProgress = true; }
                        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
                        catch (Exception exception) { store.RecordCatalogQueueError(maintenance.OperationId, exception is CloseoutQueueConflictException); diagnostic.Failed(exception); }
                    }
                    // Catalog operations differ: a conflict skips the item, but any other error
                    // aborts the cycle through the outer catch, leaving later items for the next
                    // cycle.
                    foreach (var maintenance in store.ReadPendingCatalogQueue())
                    {
                        cancellation.ThrowIfCancellationRequested();
                        store.MarkCatalogQueueSending(maintenance.OperationId);
                        using var diagnostic = new SyncDebugSession(debug, maintenance.ClientId + ":" + maintenance.OperationId, maintenance.Maintenance?.AccountPayment is null ? "Station maintenance" : "Account payment", maintenance.Table, "sclient", maintenance.Station);
                        try
                        {
                            // The trace records only the payload's field structure.
                            SyncTransactionTrace.Record("Prepared", maintenance.Table, "", "Outbound maintenance field structure. SSocket builds and verifies the destination SQL.", SyncPayloadShape.Describe(maintenance));
                            var acknowledgement = await new SyncCatalogTransport(settings).SendAsync(maintenance, cancellation); store.AcknowledgeCatalogQueue(maintenance, acknowledgement); diagnostic.Complete(SyncOperationOutcomes.Status(acknowledgement.Outcome)); confirmedProgress = true;
                        }
                        catch (Exception exception)
                        {
                            store.RecordCatalogQueueError(maintenance.OperationId, exception is CloseoutQueueConflictException);
                            diagnostic.Failed(exception);
                            if (exception is CloseoutQueueConflictException) continue;
                            throw;
                        }
                    }
                    // Ignored sales count as progress too, so the next cycle starts at once.
                    if (settings.SalesEnabled)
                    {
                        var dispatcher = new CommercialSaleDispatcher(store, new SyncDiagnosticSaleTransport(new SyncSaleTransport(settings), debug));
                        var salesProcessed = await dispatcher.SendPendingAsync(cancellation);
                        confirmedProgress |= salesProcessed > 0 || dispatcher.IgnoredCount > 0;
                        WriteSaleStatus(bootstrap, "sclient", "Ready", salesProcessed == 0 && dispatcher.IgnoredCount == 0 ? "Waiting for queued sales." : $"{salesProcessed} sale(s) processed; {dispatcher.IgnoredCount} ignored under synchronization rules.");
                    }
                    // Register closes are sent every cycle regardless of SalesEnabled.
                    var closeDispatcher = new CommercialCloseoutDispatcher(store, new SyncDiagnosticCloseoutTransport(new SyncCloseoutTransport(settings), debug));
                    var processed = await closeDispatcher.SendPendingAsync(cancellation);
                    confirmedProgress |= processed > 0 || closeDispatcher.IgnoredCount > 0;
                    WriteCloseoutStatus(bootstrap, "sclient", "Ready", processed == 0 && closeDispatcher.IgnoredCount == 0 ? "Waiting for queued register closes." : $"{processed} register close(s) processed; {closeDispatcher.IgnoredCount} ignored under synchronization rules.");
                    // An ONLINE sclient also refreshes the main status, reporting the close count
                    // as changes.
                    if (role == "sclient" && configuration.Installation.Configuration.Status == "ONLINE") WriteStatus(bootstrap, role, "Connected", 0, processed, "Closeout upload is enabled. Catalog replication is disabled in ONLINE mode.");
                }
                // Also reached for paused or waiting cycles, so those keep the base interval.
                delay = QueuePollSeconds;
            }
            catch (Exception exception) when (!cancellation.IsCancellationRequested)
            {
                // A failed cycle never skips the wait, even if earlier items in it were
                // acknowledged.
                confirmedProgress = false;
                var (state, message) = ClassifyQueueFailure(exception);
                WriteCloseoutStatus(bootstrap, "sclient", state, message);
                // The sale message is the protection text, a review hint for "Review" and "Data
                // review" states, or a retry note otherwise.
                if (settings.SalesEnabled) WriteSaleStatus(bootstrap, "sclient", state, IsProtectionFailure(exception) ? ProtectionFailureMessage : "Saved sales are retained. " + (state is "Review" or "Data review" ? "Review the retained sale and its required balance records." : "Waiting to confirm the same operation."));
                // ONLINE uses the central synchronization connection. Setting an invalid
                // closeout state must never disconnect a working OFFLINE back-office
                // connection.
                if (role == "sclient" && configuration.Installation.Configuration.Status == "ONLINE") WriteStatus(bootstrap, role, state, 0, 0, message);
                // Backoff grows 2→4→8→16→30 across consecutive failures.
                delay = QueueRetrySeconds(delay);
            }
            await WaitQueueCycleAsync(delay, confirmedProgress, cancellation);
        }
    }
    /// <summary>
    /// Journals the state on the "Closeout" channel, then writes
    /// "&lt;role&gt;-closeout-status.json" atomically with zero counts and an empty connection key.
    /// IO and access errors on the file are ignored; the journal call sits outside the try.
    /// </summary>
    private static void WriteCloseoutStatus(SyncBootstrap bootstrap, string role, string state, string message)
    {
        RecordWorkerEvent(bootstrap, role, state, 0, message, "Closeout");
        try
        {
            SyncBootstrap.AtomicText(Path.Combine(bootstrap.WorkingDirectory, role + "-closeout-status.json"),
                JsonSerializer.Serialize(new SyncProcessStatus(role, state, 0, 0, message, DateTimeOffset.UtcNow, Environment.ProcessId, "", 0, 0, "")));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Same pattern as WriteCloseoutStatus, using the "Sales" channel and
    /// "&lt;role&gt;-sale-status.json".
    /// </summary>
    private static void WriteSaleStatus(SyncBootstrap bootstrap, string role, string state, string message)
    {
        RecordWorkerEvent(bootstrap, role, state, 0, message, "Sales");
        try { SyncBootstrap.AtomicText(Path.Combine(bootstrap.WorkingDirectory, role + "-sale-status.json"), JsonSerializer.Serialize(new SyncProcessStatus(role, state, 0, 0, message, DateTimeOffset.UtcNow, Environment.ProcessId, "", 0, 0, ""))); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Every 2 seconds reads the ssocket status file and saves administration with its Sequence; a
    /// missing file or a null result saves 0.
    /// </summary>
    private static async Task PublishAdministration(SyncBootstrap bootstrap, SyncAdministration administration, CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                var sclient = File.Exists(bootstrap.StatusPath("ssocket"))
                    ? JsonSerializer.Deserialize<SyncProcessStatus>(File.ReadAllText(bootstrap.StatusPath("ssocket")))
                    : null;
                administration.Save(sclient?.Sequence ?? 0);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
            await Task.Delay(TimeSpan.FromSeconds(2), cancellation);
        }
    }
    /// <summary>
    /// Process entry. Exit codes: 2 for bad arguments, an unloadable bootstrap or a failed monitor
    /// launch; 0 for a normal stop, a held lock or Ctrl+C; 1 for an unexpected fatal error.
    /// </summary>
    public static async Task<int> RunAsync(string role, string[] args)
    {
        // Registers the code page encodings that .NET does not provide by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // No arguments, or "--monitor" first, launches the monitor instead of a worker.
        if (args.Length == 0 || args[0] == "--monitor") return OpenMonitor(role, args);
        // Accepted forms are "--connection <key>" and "--connection <key> --restart".
        var replacing = args.Length == 3 && args[2] == "--restart";
        if (args.Length != 2 && !replacing || args[0] != "--connection")
        {
            Console.WriteLine("Start " + role + " from the verified OblaRo installation.");
            return 2;
        }
        SyncBootstrap bootstrap;
        try { bootstrap = SyncBootstrap.LoadProtected(args[1]); }
        catch (Exception exception)
        {
            Console.Error.WriteLine(IsProtectionFailure(exception) ? ProtectionFailureMessage : "Synchronization connection unavailable. Verify it in OblaRo.");
            return 2;
        }
        try 
        { 
            // Running below normal priority; platforms or accounts that refuse the change are
            // ignored.
            using var process = Process.GetCurrentProcess(); 
            process.PriorityClass = ProcessPriorityClass.BelowNormal; 
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException) { }
        using var cancellation = new CancellationTokenSource();
        // Ctrl+C cancels the token instead of ending the process, so the lock is released and the
        // final status written.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancellation.Cancel(); };
        FileStream? processLock = null;
        try
        {
            // Checked before taking the lock.
            RejectLegacyWorker(bootstrap, role);
            Directory.CreateDirectory(bootstrap.WorkingDirectory);
            // A replacing instance waits up to 35 seconds for the previous holder to release the
            // lock.
            var waitUntil = DateTimeOffset.UtcNow.AddSeconds(35);
            while (processLock is null)
            {
                // FileShare.None makes the lock exclusive per role and directory. Without
                // --restart, a held lock means another worker runs and this one exits 0; with it,
                // the open is retried every 500 ms until the deadline.
                try { processLock = new FileStream(Path.Combine(bootstrap.WorkingDirectory, role + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException)
                {
                    if (!replacing || DateTimeOffset.UtcNow >= waitUntil) return 0;
                    await Task.Delay(500, cancellation.Token);
                }
            }
            // Captured once; any later change to the token file ends this process's run.
            var restartToken = ReadRestartToken(bootstrap.WorkingDirectory);
            // Startup retry delay: 2, 4, 8, 16, then 30 seconds.
            var retrySeconds = 2;
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    // The bootstrap is reloaded on every attempt so setup changes are seen.
                    bootstrap = SyncBootstrap.LoadProtected(args[1]);
                    var configuration = await bootstrap.ResolveAsync(cancellation.Token);
                    var closeout = bootstrap.ReadCloseoutConfiguration();
                    ValidateRole(role, configuration, closeout);
                    await RunAll(configuration, bootstrap, role, closeout, restartToken, cancellation.Token);
                    // RunAll returning normally, for example after a key or token change, ends the
                    // loop and the process returns 0.
                    break;
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception exception)
                {
                    // Startup failures are written to the main status before waiting.
                    var (state, message) = ClassifyStartupFailure(exception);
                    WriteStatus(bootstrap, role, state, 0, 0, message);
                    await Task.Delay(TimeSpan.FromSeconds(retrySeconds), cancellation.Token);
                    retrySeconds = Math.Min(30, retrySeconds * 2);
                    // After each wait, a changed active key or restart token ends the loop; an
                    // invalid token file throws here and reaches the outer catch, exiting with 1.
                    var current = File.Exists(bootstrap.ActivePath) ? File.ReadAllText(bootstrap.ActivePath).Trim() : bootstrap.ConnectionKey;
                    if (current != bootstrap.ConnectionKey || ReadRestartToken(bootstrap.WorkingDirectory) != restartToken)
                        break;
                }
            }
            WriteStatus(bootstrap, role, "Stopped", 0, 0, "Synchronization stopped.");
            return 0;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return 0;
        }
        catch (Exception exception)
        {
            // InvalidOperationException and InvalidDataException carry user-facing text, so their
            // message is shown; other errors get a generic one.
            WriteStatus(bootstrap, role, "Stopped", 0, 0, exception is InvalidOperationException or InvalidDataException ? exception.Message : "Synchronization stopped. Check the configured connection in OblaRo.");
            return 1;
        }
        finally
        {
            // Closing the stream releases the role lock for the next instance.
            processLock?.Dispose();
        }
    }
    /// <summary>
    /// Launches OblaRo.SyncMonitor.exe from the "monitor" folder next to the base directory,
    /// passing the role and any connection key. Returns 2 if the file is missing or the start
    /// fails, else 0 without waiting for the monitor.
    /// </summary>
    private static int OpenMonitor(string role, string[] args)
    {
        var path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "monitor", "OblaRo.SyncMonitor.exe"));
        if (!File.Exists(path)) return 2;
        var info = new ProcessStartInfo(path) { UseShellExecute = false, CreateNoWindow = true };
        info.ArgumentList.Add("--role"); info.ArgumentList.Add(role);
        var index = Array.IndexOf(args, "--connection");
        if (index >= 0 && index + 1 < args.Length) { info.ArgumentList.Add("--connection"); info.ArgumentList.Add(args[index + 1]); }
        try { using var _ = Process.Start(info); return 0; } catch { return 2; }
    }
    /// <summary>
    /// Main status file at StatusPath(role), with sequence, change count, optional table progress
    /// and the connection key. File errors are ignored; the journal call is not guarded.
    /// </summary>
    private static void WriteStatus(SyncBootstrap bootstrap, string role, string state, long sequence, int changes, string message, SyncClientProgress? progress = null)
    {
        RecordWorkerEvent(bootstrap, role, state, sequence, message);
        try
        {
            SyncBootstrap.AtomicText(bootstrap.StatusPath(role), System.Text.Json.JsonSerializer.Serialize(new SyncProcessStatus(role, state, sequence, changes, message, DateTimeOffset.UtcNow, Environment.ProcessId, progress?.Table ?? "", progress?.Completed ?? 0, progress?.Total ?? 0, bootstrap.ConnectionKey)));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Journals on the "Worker" channel unless another channel is given, creating the cached
    /// journal on first use.
    /// </summary>
    private static void RecordWorkerEvent(SyncBootstrap bootstrap, string role, string state, long sequence, string message, string channel = "Worker")
    {
        var events = eventJournals.GetOrAdd(bootstrap.WorkingDirectory + ":" + role,
            _ => new SyncWorkerEvents(bootstrap.WorkingDirectory, role));
        events.Record(state, sequence, message, channel);
    }
    /// <summary>
    /// True only when no review is needed, the connection was available, and at least one change
    /// was applied, skipped or uploaded.
    /// </summary>
    internal static bool CatalogCycleAdvanced(SyncClientResult result) => !result.RequiresReview && !result.ConnectionUnavailable && (result.AppliedChanges > 0 || result.SkippedChanges > 0 || result.UploadedFiles > 0);
    /// <summary>
    /// Matches a CryptographicException, or a COMException whose HResult ignores the low byte and
    /// equals 0x80090000, i.e. any HResult from 0x80090000 to 0x800900FF.
    /// </summary>
    internal static bool IsProtectionFailure(Exception error) => error is System.Security.Cryptography.CryptographicException || error is System.Runtime.InteropServices.COMException com && (com.HResult & unchecked((int)0xffffff00)) == unchecked((int)0x80090000);
    /// <summary>
    /// Checked in order: conflicts → Review, apply stage "Schema" → Schema, stage "Balance" → Data
    /// review, authentication, invalid data or protection errors → Configuration, everything else →
    /// Waiting for connection. Example: a CloseoutQueueApplyException with Stage "Balance" yields
    /// "Data review".
    /// </summary>
    internal static (string State, string Message) ClassifyQueueFailure(Exception error)
    {
        var state = error is CloseoutQueueConflictException or SaleConflictException ? "Review"
            : error is CloseoutQueueApplyException { Stage: "Schema" } ? "Schema"
            : error is CloseoutQueueApplyException { Stage: "Balance" } ? "Data review"
            : error is System.Security.Authentication.AuthenticationException or InvalidDataException || IsProtectionFailure(error) ? "Configuration"
            : "Waiting for connection";
        var message = state switch
        {
            "Review" => "A queued operation needs review. Its contents and saved payments are retained.",
            "Schema" => "The server schema needs review. The same operation remains queued.",
            "Data review" => "A required balance record needs review. The saved operation is retained; independent station settings can continue.",
            "Configuration" => IsProtectionFailure(error) ? ProtectionFailureMessage : "Review the paired station, certificate and verified POS connection.",
            _ => "The operation is not confirmed. The same saved operation will be checked again."
        };
        return (state, message);
    }
    /// <summary>
    /// Invalid data, invalid operation and protection errors need configuration review; any other
    /// error is retried.
    /// </summary>
    internal static (string State, string Message) ClassifyStartupFailure(Exception error)
    {
        var configuration = error is InvalidDataException or InvalidOperationException || IsProtectionFailure(error);
        return (configuration ? "Configuration" : "Retry", IsProtectionFailure(error) ? ProtectionFailureMessage : configuration
            ? "Synchronization settings need review. Saved transactions are retained."
            : "Synchronization will reconnect. Saved transactions are retained.");
    }
    /// <summary>
    /// True when the candidate is not this executable (full paths, case-insensitive) and sits in
    /// the same directory as the MSI path. Example: candidate C:\Pos\old.exe, executable
    /// C:\Sync\host.exe, MSI C:\Pos\MSI.DAT gives true.
    /// </summary>
    internal static bool IsLegacyWorkerPath(string candidate, string executable, string msiPath) =>
        !Path.GetFullPath(candidate).Equals(Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Path.GetDirectoryName(Path.GetFullPath(candidate)), Path.GetDirectoryName(Path.GetFullPath(msiPath)), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Restarts RunRestaurantConfiguration 30 seconds after it ends or fails, so this optional
    /// channel cannot stop the group. A failure is written to the debug store only when its type
    /// name differs from the last recorded one; last changes only after a successful write.
    /// </summary>
    private static async Task SuperviseRestaurantConfiguration(
        SyncRuntimeConfiguration configuration, SyncBootstrap bootstrap, string role,
        SyncCloseoutClientSettings? settings, CancellationToken cancellation)
    {
        var last = "";
        while (!cancellation.IsCancellationRequested)
        {
            try { await RunRestaurantConfiguration(configuration, bootstrap, role, settings, cancellation); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
            catch (Exception exception)
            {
                if (last != exception.GetType().Name)
                {
                    try
                    {
                        var debug = new SyncDebugStore(Path.Combine(bootstrap.WorkingDirectory, "sync-debug.sqlite"));
                        var id = debug.Begin(bootstrap.InstallationKey + ":configuration-supervisor", "Restaurant configuration", "", role, configuration.Installation.Configuration.Station);
                        debug.Save(id, [new("Optional configuration supervisor", "", "", exception.GetType().Name, "")], "Retry", exception.GetType().Name);
                        last = exception.GetType().Name;
                    } catch { }
                }
            }
            try { await Task.Delay(TimeSpan.FromSeconds(30), cancellation); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
        }
    }
    /// <summary>
    /// Event-driven exchange loop: wakes on relevant file changes or a timer, checks identity,
    /// reads local inputs, exchanges them (locally for ssocket, over the paired protocol for
    /// sclient), stores the result and audits the outcome.
    /// </summary>
    private static async Task RunRestaurantConfiguration(
        SyncRuntimeConfiguration configuration, SyncBootstrap bootstrap, string role,
        SyncCloseoutClientSettings? settings, CancellationToken cancellation)
    {
        // Capacity one with DropWrite collapses any burst of file events into a single pending
        // wake-up.
        var signals = System.Threading.Channels.Channel.CreateBounded<bool>(new System.Threading.Channels.BoundedChannelOptions(1)
            { FullMode = System.Threading.Channels.BoundedChannelFullMode.DropWrite, SingleReader = true, SingleWriter = false });
        void Signal() => signals.Writer.TryWrite(true);
        Directory.CreateDirectory(bootstrap.WorkingDirectory);
        using var watcher = new FileSystemWatcher(bootstrap.WorkingDirectory, "restaurant-configuration*")
            { NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite };
        // Only the three exact file names signal; other files matching the filter are ignored.
        watcher.Changed += (_, e) => { if (e.Name is "restaurant-configuration-input.protected" or "restaurant-configuration-applied.protected" or "restaurant-configuration.signal") Signal(); };
        watcher.Created += (_, e) => { if (e.Name is "restaurant-configuration-input.protected" or "restaurant-configuration-applied.protected" or "restaurant-configuration.signal") Signal(); };
        watcher.Renamed += (_, e) => { if (e.Name is "restaurant-configuration-input.protected" or "restaurant-configuration-applied.protected" or "restaurant-configuration.signal") Signal(); };
        // A watcher error signals too, so events it may have lost still cause a fresh check.
        watcher.Error += (_, _) => Signal();
        watcher.EnableRaisingEvents = true;
        // A crash can legitimately leave a protected input, protected outcome and its trigger outside
        // SQLite; publish one current trigger after establishing the watcher so startup can resume.
        Signal();
        // Retry delay in seconds; 0 means no retry is pending.
        var retry = 0;
        // When blocked, the loop waits only for file signals, without any timer.
        var blocked = false;
        // Last audited "operation:outcome:code", used so Audit skips repeats.
        string? lastOutcome = null;
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                using (var wake = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    // Timer rules: blocked waits indefinitely; otherwise a pending retry wakes
                    // after retry seconds, and ssocket also polls every 30 seconds. An sclient
                    // with no retry waits only for signals.
                    if (!blocked && (role == "ssocket" || retry > 0)) wake.CancelAfter(TimeSpan.FromSeconds(retry > 0 ? retry : 30));
                    // A real signal clears blocked; a timer expiry is swallowed and the pass
                    // proceeds.
                    try { await signals.Reader.ReadAsync(wake.Token); blocked = false; }
                    catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { }
                }
                // After waking, pending signals are drained so changes made before this pass do
                // not cause an extra one.
                cancellation.ThrowIfCancellationRequested();
                while (signals.Reader.TryRead(out _));
                await configuration.Installation.EnsureUnchangedAsync(cancellation);
                var station = configuration.Installation.Configuration.Station;
                var targetId = SyncDatabasePathCase.TargetId(configuration.Targets);
                RestaurantConfigurationChannelIdentity local;
                // ssocket uses its own client id and the local target on both sides.
                if (role == "ssocket")
                    local = new(bootstrap.ClientId(station), targetId, targetId, station);
                else
                {
                    // A client without settings has nothing to exchange and returns to waiting
                    // with its flags unchanged.
                    if (settings is null) continue;
                    settings.Validate();
                    // A changed pairing throws InvalidDataException, which blocks the loop until a
                    // file signal.
                    if (settings.Peer.ClientId != bootstrap.ClientId(station)
                        || settings.Peer.TargetId != targetId || settings.Peer.Station != station)
                        throw new InvalidDataException("The original configuration pairing changed.");
                    local = new(settings.Peer.ClientId, targetId, settings.Peer.ServerTargetId, station);
                }
                var channel = new SyncRestaurantConfigurationChannel(bootstrap.WorkingDirectory, local);
                // Without inputs there is nothing to send, so the loop blocks until a file signal.
                if (channel.ReadInputs() is null) { retry = 0; blocked = true; continue; }
                var query = channel.Query();
                SyncRestaurantConfigurationState result;
                if (role == "ssocket")
                {
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                    {
                        // The local exchange gets 15 seconds; its timeout is not host
                        // cancellation, so it reaches the generic catch and backs off.
                        timeout.CancelAfter(TimeSpan.FromSeconds(15));
                        result = await new SyncRestaurantConfigurationStore(configuration).ExchangeLocalServerAsync(
                            bootstrap, query, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), timeout.Token);
                    }
                }
                else result = await SyncRestaurantConfigurationProtocol.ExchangeAsync(settings!, query, cancellation);
                channel.Receive(result);
                // Backoff doubles within 5..300 seconds, plus 0–2 seconds of jitter that feeds the
                // next doubling: e.g. 0 → 5..7, then 6 → 12..14.
                if (result.Status == "Unavailable") { retry = Math.Min(300, Math.Max(5, retry * 2)) + Random.Shared.Next(0, 3);
                    Audit("Retry", result.ErrorCode ?? "configuration_unavailable", query); continue; }
                // A Review status blocks further passes until a file signal.
                retry = 0; blocked = result.Status == "Review";
                Audit(blocked ? "Review" : "Confirmed", result.Status, query);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
            catch (Exception exception)
            {
                // Invalid data and authentication failures block without a timer; other errors
                // back off as above.
                blocked = exception is InvalidDataException or System.Security.Authentication.AuthenticationException;
                retry = blocked ? 0 : Math.Min(300, Math.Max(5, retry * 2)) + Random.Shared.Next(0, 3);
                Audit(blocked ? "Review" : "Retry", exception.GetType().Name, null);
            }
        }
        // The operation key is the baseline observation id, else the QR request id, else a
        // per-client fallback. lastOutcome is set only after a successful write, so a failed write
        // is retried on the next identical outcome.
        void Audit(string outcome, string code, SyncRestaurantConfigurationQuery? query)
        {
            var operation = query?.Baseline?.ObservationId ?? query?.QrRequest?.RequestId ?? bootstrap.ClientId(configuration.Installation.Configuration.Station) + ":restaurant-configuration";
            var audited = operation + ":" + outcome + ":" + code;
            if (audited == lastOutcome) return;
            try
            {
                var debug = new SyncDebugStore(Path.Combine(bootstrap.WorkingDirectory, "sync-debug.sqlite"));
                var id = debug.Begin(operation, "Restaurant configuration", "SETUP", role, configuration.Installation.Configuration.Station);
                debug.Save(id, [new("Independent configuration channel", "SETUP", "", code, "")], outcome, code);
                lastOutcome = audited;
            } catch (IOException) { } catch (Microsoft.Data.Sqlite.SqliteException) { }
        }
    }
}
