/*
 * Holds the installation request that ProvisionInput.ReadAsync deserializes from JSON; init-only
 * properties keep it fixed after parsing.
 */
namespace OblaRo.Provision;

public sealed class ProvisionRequest
{
    /// <summary>
    /// Missing string properties stay "" rather than null, except StoreName, AdminName and
    /// AdminPin, which stay null.
    /// </summary>
    public string Mode { get; init; } = "";
    public string SeedMode { get; init; } = "";
    public int Station { get; init; }
    public string ProgramDirectory { get; init; } = "";
    public string InstallationDirectory { get; init; } = "";
    public string PartnerId { get; init; } = "";
    public string ServerHost { get; init; } = "";
    /// <summary>
    /// Both ports fall back to 3050 when the JSON omits them.
    /// </summary>
    public int ServerPort { get; init; } = 3050;
    public int LocalPort { get; init; } = 3050;
    public string ServerDatabaseDirectory { get; init; } = "";
    public string User { get; init; } = "";
    public string Password { get; init; } = "";
    public string BundleDirectory { get; init; } = "";
    public bool PrepareOnly { get; init; }
    public bool PreserveExisting { get; init; }
    public bool ReportProgress { get; init; }
    public string StoreName { get; init; }
    public string AdminName { get; init; }
    public string AdminPin { get; init; }
}
