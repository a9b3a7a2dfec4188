/*
 * Holds the records for one synchronization run. The runtime configuration carries the MSI
 * installation, its named Firebird targets and credentials, and checks them before use. Status
 * records give progress snapshots per process, and inbox entries pair a sale envelope with its
 * state and any acknowledgement.
 */
using OblaRo.Core;

namespace OblaRo.Sync;

public sealed record SyncRuntimeConfiguration(
  MsiInstallation Installation,
  IReadOnlyList<FirebirdTarget> Targets,
  string User,
  string Password,
  string InstallationDirectory,
  string WorkingDirectory
) {
  public string? InitialReplicaImageDirectory { get; init; }
  public string DataCharset { get; init; } = "WIN1252";
  internal bool SuppressSourceDatabaseTriggers { get; init; }

  /// <summary>
  /// Matches the target name exactly. SingleOrDefault throws if two targets share the name, and a
  /// missing name raises InvalidOperationException.
  /// </summary>
  public FirebirdAddress Address(string targetName) {
    return Targets.SingleOrDefault(x => x.Name == targetName)?.Address
      ?? throw new InvalidOperationException(
        "The " + targetName + " connection is missing from this installation."
      );
  }

  public void Validate() {
    // Only these two character sets pass; the WIN1252 default always does.
    if (DataCharset is not ("WIN1252" or "UTF8")) {
      throw new InvalidDataException("The database connection character set is unsupported.");
    }
    // A picture folder is accepted only if the installation status is OFFLINE, the folder resolves
    // to the installation's JPG subfolder (ignoring case), it exists and IsLocal accepts it.
    if (InitialReplicaImageDirectory is { } folder
      && (Installation.Configuration.Status != "OFFLINE"
        || !Path.GetFullPath(folder).Equals(
          Path.Combine(Path.GetFullPath(InstallationDirectory), "JPG"),
          StringComparison.OrdinalIgnoreCase)
        || !Directory.Exists(folder) || !LocalProductPhotoFile.IsLocal(folder))) {
      throw new InvalidDataException("The initial replica picture folder must belong to this local installation.");
    }
    // The built plan is discarded, so this call counts only for any exception it raises.
    FirebirdConnectionPlan.ApplyOverrides(FirebirdConnectionPlan.Build(
      Installation.Configuration, InstallationDirectory, false), Targets);
    if (string.IsNullOrWhiteSpace(User) || string.IsNullOrEmpty(Password)) {
      throw new InvalidOperationException(
        "Verify the installation connection in OblaRo before starting synchronization."
      );
    }
    // GetDirectoryName returns no trailing separator, so one is trimmed: C:\Obla\ and
    // C:\Obla\MSI.DAT both give C:\Obla.
    if (!Path.GetDirectoryName(Path.GetFullPath(Installation.FilePath))!
      .Equals(Path.GetFullPath(InstallationDirectory).TrimEnd(Path.DirectorySeparatorChar),
        StringComparison.OrdinalIgnoreCase)) {
      throw new InvalidDataException(
        "The synchronization installation folder does not match MSI.DAT."
      );
    }
  }
}

public sealed record SyncProcessStatus(
  string Role,
  string State,
  long Sequence,
  int Changes,
  string Message,
  DateTimeOffset UpdatedAt,
  int ProcessId,
  string Table = "",
  int Completed = 0,
  int Total = 0,
  string ConnectionKey = ""
);

public sealed record SyncSaleInboxEntry(
  CommercialSaleEnvelope Envelope,
  string State,
  CommercialSaleAcknowledgement? Acknowledgement
);
