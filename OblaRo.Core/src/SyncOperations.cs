/*
 * Checks and names the results the server returns for sync operations. A Committed outcome carries
 * no omissions, while the other outcomes must list 1 to 64 well-formed omissions.
 * SyncOperationIgnoredException carries the metadata for a single ignored operation and turns it
 * into an omission with count 1.
 */
using System.Text.Json;

namespace OblaRo.Core;

public sealed record SyncOperationOmission(string Reason,string Table,string Field,int Count);

public static class SyncOperationOutcomes
{
    public const int MaximumOmissions=64;
    public static bool IsReason(string reason)=>reason is
        "TABLE_MISSING" or "DUPLICATE_PK" or "UPDATE_MISSING"
        or "INVALID_INSTRUCTION" or "INVALID_VALUE";
    /// <summary>
    /// Accepts ASCII letters, digits and underscore, up to MaximumOmissions characters. An empty
    /// name passes, which allows the constructor's empty defaults.
    /// </summary>
    public static bool IsName(string name)=>name is not null
        && name.Length<=MaximumOmissions
        && name.All(c=>char.IsAsciiLetterOrDigit(c) || c=='_');
    public static string Status(SyncOperationOutcome outcome)=>outcome switch
    {
        SyncOperationOutcome.Committed=>"Committed",
        SyncOperationOutcome.Ignored=>"Ignored",
        SyncOperationOutcome.ProcessedWithOmissions=>"ProcessedWithOmissions",
        _=>throw new CloseoutQueueConflictException(
            "The server receipt outcome is unsupported.")
    };
    /// <summary>
    /// Only the three strings produced by Status count as terminal; null returns false.
    /// </summary>
    public static bool IsTerminalStatus(string? status)=>status is
        "Committed" or "Ignored" or "ProcessedWithOmissions";
    /// <summary>
    /// For example, Ignored with an empty list throws, and Committed with any list, even an empty
    /// one, also throws.
    /// </summary>
    public static void Validate(SyncOperationOutcome outcome,
        IReadOnlyList<SyncOperationOmission>? omissions)
    {
        if(!Enum.IsDefined(outcome)
            || (outcome==SyncOperationOutcome.Committed
                ? omissions is not null
                : omissions is null || omissions.Count==0 || omissions.Count>MaximumOmissions)
            || omissions is not null
                && omissions.Any(x=>x is null || !IsReason(x.Reason)
                    || !IsName(x.Table) || !IsName(x.Field) || x.Count<1))
            throw new CloseoutQueueConflictException(
                "The server receipt outcome is invalid.");
    }
    /// <summary>
    /// Values count as the same when their JSON serializations match exactly as strings.
    /// </summary>
    public static bool SameReceipt<T>(T left,T right)
        =>JsonSerializer.Serialize(left)==JsonSerializer.Serialize(right);
}

public sealed class SyncOperationIgnoredException:Exception
{
    public string Reason { get; }
    public string Table { get; }
    public string Field { get; }
    public string Stage { get; }
    public SyncOperationIgnoredException(string reason,string table="",
        string field="",string stage="")
        :base("The operation was ignored under the configured synchronization rules.")
    {
        // Bad metadata throws ArgumentException instead of producing an exception that cannot be
        // recorded.
        if(!SyncOperationOutcomes.IsReason(reason)
            || !SyncOperationOutcomes.IsName(table)
            || !SyncOperationOutcomes.IsName(field)
            || !SyncOperationOutcomes.IsName(stage))
            throw new ArgumentException("Unsupported synchronization omission metadata.");
        Reason=reason;Table=table;Field=field;Stage=stage;
    }
    public SyncOperationOmission ToOmission()=>new(Reason,Table,Field,1);
}
