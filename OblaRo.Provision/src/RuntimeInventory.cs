namespace OblaRo.Provision;

/// <summary>
/// Describes database service engines found on the machine.
/// </summary>
/// <param name="RootDirectory">Engine directory.</param>
/// <param name="Version">Normalized engine version.</param>
/// <param name="Running">Whether the engine is running.</param>
public sealed record RuntimeEngine(string RootDirectory, string Version, bool Running);

/// <summary>
/// Describes the observed database runtime state before an operation.
/// </summary>
/// <param name="Engines">Database service engines found.</param>
/// <param name="HasInstalledInstance">Whether our instance already exists.</param>
/// <param name="PortOccupied">Whether the port already has a listener.</param>
public sealed record RuntimeInventory(
    IReadOnlyList<RuntimeEngine> Engines,
    bool HasInstalledInstance,
    bool PortOccupied);
