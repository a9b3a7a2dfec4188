/*
 * Holds a diagnostics result's state, report id and SHA-256 value.
 */
namespace OblaRo.RemoteClient;

internal sealed record SupportDiagnosticsReceipt(string State, string ReportId, string Sha256);
