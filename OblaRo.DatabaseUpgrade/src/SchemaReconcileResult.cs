namespace OblaRo.DatabaseUpgrade;

/// <summary>Result of typed reconciliation. Audit-only is complete; mutation requires explicit apply.</summary>
public sealed record SchemaReconcileResult(string Target, string State, string ReferenceSha256, int AppliedOperations, SchemaIssue[] Issues, string EvidencePath = "")
{
    /// <summary>
    /// Only these two exact, case-sensitive states count as complete; any other state string,
    /// including null, leaves the result incomplete.
    /// </summary>
    public bool Complete => State is "Verified" or "Applied";
    /// <summary>
    /// No default is set, so this stays null unless an initializer assigns it.
    /// </summary>
    public string OperationId { get; init; }
    public string ReservedJournalPolicy { get; init; } =
        "GALAXY_SCHEMA_VERSION is maintenance evidence, validated separately and created only for an actual schema operation.";
}
