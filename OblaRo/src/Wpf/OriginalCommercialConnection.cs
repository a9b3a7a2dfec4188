/*
 * Holds one station's commercial connection to an installation: its Firebird sale gateway, the
 * expected targets, the local journal and number store paths, and the current synchronization link
 * snapshot. Prepare builds the gateway from the DB and DBSALE targets and performs one blocking
 * pairing refresh before returning. Properties read the link with Volatile.Read and expose a
 * connection key or sale client only while the link is active, issue-free and sales-enabled.
 * ReadNumberSeedAsync prefers the approved client's floors and falls back to Firebird. RecordOnce
 * limits each recovery message to one entry.
 */
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Sync;

namespace OblaRo.Wpf;

internal sealed partial class OriginalCommercialConnection
{
    private readonly MsiInstallation _source;
    private readonly int _station;
    /// <summary>
    /// A copy of the targets taken at construction; pairing checks compare each saved bootstrap
    /// against it.
    /// </summary>
    private readonly IReadOnlyList<FirebirdTarget> _expectedTargets;
    private readonly object _syncStateGate = new();
    /// <summary>
    /// Keys already logged by RecordOnce. Entries are never removed, so each area and message pair
    /// is logged once per connection.
    /// </summary>
    private readonly HashSet<string> _recordedIssues = new(StringComparer.Ordinal);

    private OriginalCommercialConnection(MsiInstallation source, int station, FirebirdSaleGateway gateway,
        IReadOnlyList<FirebirdTarget> targets, SyncBootstrap? sync, bool syncActive, string? issue)
    {
        _source = source;
        _station = station;
        Gateway = gateway;
        _expectedTargets = targets.ToArray();
        // A non-null issue starts the status reason at the recovery wording instead of the
        // not-yet-read wording.
        _syncState = new SyncLinkState(sync, syncActive, issue,
            StatusReason: issue is null
                ? "Synchronization setup has not been read."
                : "Saved synchronization setup could not be verified. Background recovery will retry.");
        ProgramDirectory = OriginalConnectionProfile.ProgramDirectory;
        // The journal name includes the target id and station, so each database and station pair
        // gets its own journal. The number store is one shared file.
        SaleStorePath = Path.Combine(ProgramDirectory, "Data", $"pos01-commercial-{gateway.TargetId}-{station}.sqlite");
        NumberStorePath = Path.Combine(ProgramDirectory, "Data", "commercial-numbers.sqlite");
    }

    public FirebirdSaleGateway Gateway { get; }
    public string ProgramDirectory { get; }
    public string SaleStorePath { get; }
    public string NumberStorePath { get; }
    private SyncLinkState _syncState;
    /// <summary>
    /// Nonzero while a pairing refresh runs; it is set with Interlocked and cleared with
    /// Volatile.Write.
    /// </summary>
    private int _pairingRefresh;
    private string? _pairingRecoveryEventReason;
    private string? _pairingRecoveryEventType;
    /// <summary>
    /// Last reported reason, exception type and time, used to throttle ReportPairingRecoveryFailure
    /// to one report per five minutes.
    /// </summary>
    private DateTimeOffset _pairingRecoveryEventAt;
    public string? PreparationIssue => Volatile.Read(ref _syncState).Issue;
    internal string? PairingStatusReason => Volatile.Read(ref _syncState).StatusReason;

    internal string? VerifiedConnectionKey
    {
        get
        {
            var link = Volatile.Read(ref _syncState);
            // Returns the key only for an active, issue-free link with sales enabled; any other
            // state yields null.
            return link.Issue is null && link.Active && link.KnownClient?.SalesEnabled == true
                ? link.Bootstrap?.ConnectionKey
                : null;
        }
    }

    public void RequireExistingInstallation()
    {
        if (PreparationIssue is not null) RecordOnce("commercial journal", PreparationIssue);
        var exeExists = File.Exists(Path.Combine(ProgramDirectory, "OblaRo.exe")) ||
            File.Exists(Path.Combine(ProgramDirectory, "OblaRo.JALTAVIK.exe"));
        if (!exeExists) RecordOnce("commercial journal", "The legacy executable was not found. The current WPF journal will still be opened.");
        // Returns once the active journal exists; the scan below runs only when it is missing.
        if (File.Exists(SaleStorePath)) return;
        var parent = Path.GetDirectoryName(SaleStorePath)!;
        try
        {
            // The pattern matches this station's journals under any target id, which is how an
            // older journal from another connection is noticed.
            if (Directory.Exists(parent) && Directory.EnumerateFiles(parent, $"pos01-commercial-*-{_station}.sqlite").Any())
                RecordOnce("commercial journal", "An older journal exists for this station. It was preserved and a journal for the active MSI.DAT connection will be used.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            RecordOnce("commercial journal", "Existing local journals could not be inspected. Opening the active local journal will continue.", ex);
        }
    }

    public async Task<CommercialNumberSeed> ReadNumberSeedAsync(CancellationToken cancellation)
    {
        await _source.EnsureUnchangedAsync(cancellation);
        // Floors and opening cash from an approved sales client take priority over reading
        // Firebird.
        var settings = ReadSaleClient();
        if (settings is not null)
            return new CommercialNumberSeed(Gateway.TargetId, _station, settings.InvoiceFloor, settings.CloseoutFloor,
                settings.FixedOpeningCash, DateTimeOffset.UtcNow);
        try
        {
            return await Gateway.ReadNumberSeedAsync(_station, cancellation);
        }
        catch (Exception ex) when (ex is DbException or IOException or UnauthorizedAccessException or InvalidDataException
            or InvalidOperationException or FormatException or OverflowException)
        {
            RecordOnce("commercial numbering", "Firebird could not provide the initial sequence. OblaRo will continue with its durable local high-water marks.", ex);
            // On a read failure the seed starts with zero floors and zero opening cash, leaving
            // numbering to the local high-water marks.
            return new CommercialNumberSeed(Gateway.TargetId, _station, 0, 0, 0m, DateTimeOffset.UtcNow);
        }
    }

    private void RecordOnce(string area, string message, Exception? error = null)
    {
        lock (_recordedIssues)
            if (!_recordedIssues.Add(area + "\n" + message)) return;
        LocalRecoveryEvents.Record(area, message, _station, Gateway.TargetId, error);
    }

    /// <summary>
    /// Builds the commercial connection of a signed-in session: the sale gateway over the DB and
    /// DBSALE targets, then one attempt to load the saved approved pairing. A missing or failed
    /// pairing leaves the link inactive with its status reason, and background recovery retries.
    /// </summary>
    internal static OriginalCommercialConnection Prepare(MsiInstallation source, int station,
        IReadOnlyList<FirebirdTarget> targets, FirebirdSessionCredentials credentials, bool? orderOnline)
    {
        // Single throws when DB or DBSALE is missing or appears twice, so preparation fails before
        // the connection is built.
        var gateway = new FirebirdSaleGateway(targets.Single(t => t.Name == "DB").Address,
            targets.Single(t => t.Name == "DBSALE").Address, credentials, true, orderOnline: orderOnline);
        var connection = new OriginalCommercialConnection(source, station, gateway, targets, null, false, null);
        // Blocks until the first refresh finishes or times out. A false result is ignored, leaving
        // the link inactive with whatever status reason the refresh set.
        connection.TryRefreshApprovedPairingAsync(CancellationToken.None).GetAwaiter().GetResult();
        return connection;
    }

    /// <summary>
    /// The saved sales client of the approved pairing (host, floors, opening cash), or null while
    /// the link has an issue, is inactive or has sales disabled (as VerifiedConnectionKey).
    /// </summary>
    internal SyncCloseoutClientSettings? ReadSaleClient()
    {
        var link = Volatile.Read(ref _syncState);
        return link.Issue is null && link.Active && link.KnownClient?.SalesEnabled == true ? link.KnownClient : null;
    }
}
