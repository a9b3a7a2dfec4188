/*
 * Pairs a station with a server in four operator-driven steps: the server is prepared, the station
 * exports a request file, the server turns that request into an approval file, and the station
 * imports the approval. Each step returns a status message for the window to show. Choosing no
 * file or declining a confirmation returns early, before the session is asked to change anything.
 * All work goes through `_session`, which must already be set, and files are written with
 * `SyncBootstrap.AtomicText` as indented JSON.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
using OblaRo.Sync;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow
{
    private async Task<string> PrepareLocalServerAsync(CancellationToken ct)
    {
        // Declining returns at once, so `PrepareServerAsync` is called only after an explicit
        // confirmation.
        if (!await ConfirmPairing("Prepare SSocket server", "Enable the server's local queue and add missing synchronization acknowledgement tables only? Existing business tables, station keys, journals and numbering are preserved.", "Prepare server"))
            return "No changes requested.";
        return await _session!.PrepareServerAsync(ct);
    }

    private async Task<string> ExportStationRequestAsync(CancellationToken ct)
    {
        // The default file name pads the station number to two digits, e.g. station 3 gives
        // "station-03-request".
        var path = ChoosePairingOutput($"station-{_session!.Station:00}-request");
        if (path is null) return "No request exported.";
        var request = await _session!.ExportRequestAsync(ct);
        // The request is fetched only after a path has been chosen, so cancelling the file dialog
        // leaves nothing to write.
        SyncBootstrap.AtomicText(path, JsonSerializer.Serialize(request, new JsonSerializerOptions { WriteIndented = true }), true);
        return $"Public request exported. Open this same option on the server and approve it within 24 hours:\n{path}";
    }

    private async Task<string> ApprovePairingAsync(TextBox host, CancellationToken ct)
    {
        var request = await ImportPairingFile<SyncCloseoutPairingRequest>("Select the station request", ct);
        if (request is null) return "No request selected.";
        // The request is checked against the current UTC time before any prompt appears.
        SyncCloseoutPairing.Validate(request, DateTimeOffset.UtcNow);
        // The trimmed host text is both shown to the operator and passed to `ApproveAsync`, so
        // what is confirmed is what goes into the approval.
        var server = host.Text.Trim();
        var answer = await ConfirmPairing($"Approve station {request.Station:00}", $"Confirm this station belongs to this store.\nClient identity: {request.ClientId}\nStation database: {request.TargetId}\nServer: {server}\nRequest: {request.RequestId}", "Approve station");
        if (!answer) return "No approval issued.";
        var output = ChoosePairingOutput($"station-{request.Station:00}-approval");
        if (output is null) return "No approval issued.";
        // The approval is created only after both the confirmation and the output path, so
        // cancelling either issues nothing.
        var approval = await _session!.ApproveAsync(request, server, ct);
        SyncBootstrap.AtomicText(output, JsonSerializer.Serialize(approval, new JsonSerializerOptions { WriteIndented = true }), true);
        return $"Station approved. Import this encrypted file on the requesting station:\n{output}";
    }

    /// <summary>
    /// Runs on the requesting station: the server's approval is previewed, confirmed by the
    /// operator, then saved as this station's pairing.
    /// </summary>
    private async Task<string> ImportStationApprovalAsync(CancellationToken ct)
    {
        var approval = await ImportPairingFile<SyncCloseoutPairingApproval>("Select the server approval", ct);
        if (approval is null) return "No approval selected.";
        // `PreviewApproval` only reads the settings for display; `ImportApprovalAsync` runs only
        // after the operator confirms host, port, server database and certificate hash.
        var settings = _session!.PreviewApproval(approval);
        if (!await ConfirmPairing("Activate approved pairing", $"Confirm the server:\n{settings.Host}:{settings.Port}\nServer database: {settings.Peer.ServerTargetId}\nCertificate: {settings.ServerCertificateSha256}", "Activate pairing"))
            return "No pairing activated.";
        return await _session!.ImportApprovalAsync(approval, ct);
    }
}
