/*
 * Tracks the result of applying financial rows: how many rows were applied, tallied omissions, and
 * which row indices were written with which column names. Each report is immutable, so Applied,
 * Omit and Merge return modified copies. Json and Read save and reload a report, and Read rejects
 * saved data that fails its consistency checks. ReplayFields uses the recorded column names to
 * limit the current destination fields when a written row is processed again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CloseoutQueueConflictException = OblaRo.Core.CloseoutQueueConflictException;
using SyncTransactionTrace = OblaRo.Core.SyncTransactionTrace;
using SyncOperationOutcome = OblaRo.Core.SyncOperationOutcome;
using SyncOperationOmission = OblaRo.Core.SyncOperationOmission;
using SyncOperationOutcomes = OblaRo.Core.SyncOperationOutcomes;
namespace OblaRo.Connection;

internal sealed record FinancialApplyReport(int AppliedRows, IReadOnlyList<FinancialOmission> Omissions, IReadOnlyList<int>? WrittenRows = null,
    IReadOnlyDictionary<int, string[]>? WrittenFields = null)
{
    /// <summary>
    /// With no omissions the result is Committed. With omissions it is Ignored when nothing was
    /// applied, otherwise ProcessedWithOmissions; for example, 3 applied rows and 1 omission give
    /// ProcessedWithOmissions.
    /// </summary>
    internal SyncOperationOutcome Outcome => Omissions.Count == 0 ? SyncOperationOutcome.Committed : AppliedRows == 0 ? SyncOperationOutcome.Ignored : SyncOperationOutcome.ProcessedWithOmissions;
    internal IReadOnlyList<SyncOperationOmission>? PublicOmissions => Omissions.Count == 0 ? null : Omissions.Select(x => new SyncOperationOmission(x.Reason, x.Table, x.Field, x.Count)).ToArray();
    internal static FinancialApplyReport Empty => new(0, Array.Empty<FinancialOmission>());
    internal FinancialApplyReport Applied(int rowIndex = -1, SaleSqlInsert? row = null)
    {
        // The map is copied so the previous report's dictionary is never changed; Add throws if
        // rowIndex was already recorded.
        var fields = WrittenFields is null ? new Dictionary<int, string[]>() : new Dictionary<int, string[]>(WrittenFields);
        if (rowIndex >= 0 && row is not null) fields.Add(rowIndex, row.Values.Select(x => x.Column).ToArray());
        // A negative rowIndex counts the row without recording an index, and checked raises
        // OverflowException instead of wrapping.
        return this with { AppliedRows = checked(AppliedRows + 1), WrittenRows = rowIndex < 0 ? WrittenRows : (WrittenRows ?? Array.Empty<int>()).Concat([rowIndex]).ToArray(), WrittenFields = fields.Count == 0 ? null : fields };
    }
    internal IReadOnlyList<FirebirdDestinationField> ReplayFields(int index, IReadOnlyList<FirebirdDestinationField> current)
    {
        // Rows with no recorded names keep the current fields unchanged.
        if (WrittenFields is null || !WrittenFields.TryGetValue(index, out var names)) return current;
        // Throws when any recorded name is now missing, or exists only as a computed field,
        // because the row can no longer be replayed with the same columns.
        if (names.Any(name => current.All(x => x.Name != name || x.Computed)))
            throw new CloseoutQueueConflictException("An acknowledged destination field has changed or is missing.");
        return current.Where(x => names!.Contains(x.Name, StringComparer.Ordinal)).ToArray();
    }

    internal FinancialApplyReport Omit(string reason, string table, string field = "", int count = 1)
    {
        var omissions = Omissions.ToList();
        // Entries with the same reason, table and field share one count, so omitting DUPLICATE_PK
        // on SALE twice gives one entry with Count 2.
        var index = omissions.FindIndex(x => x.Reason == reason && x.Table == table && x.Field == field);
        if (index < 0) omissions.Add(new FinancialOmission(reason, table, field, count));
        else omissions[index] = omissions[index] with { Count = checked(omissions[index].Count + count) };
        // Past 64 entries, the per-field detail is dropped and counts are summed per reason and
        // table.
        if (omissions.Count > 64)
        {
            omissions = omissions.GroupBy(x => (x.Reason, x.Table)).Select(g =>
                new FinancialOmission(g.Key.Reason, g.Key.Table, "", g.Sum(x => x.Count))).ToList();
            SyncTransactionTrace.Record("Schema", table, "", "OMISSION DETAILS GROUPED BY REASON AND TABLE; ALL COUNTS PRESERVED");
        }
        SyncTransactionTrace.Record("Ignored", table, field, reason + " · ORIGINAL PRESERVED IN HISTORY");
        return this with { Omissions = omissions };
    }

    internal FinancialApplyReport Merge(FinancialApplyReport other)
    {
        // Other's omissions go through Omit so matching entries combine and each one is traced.
        var merged = this with { AppliedRows = checked(AppliedRows + other.AppliedRows) };
        foreach (var omitted in other.Omissions)
            merged = merged.Omit(omitted.Reason, omitted.Table, omitted.Field, omitted.Count);
        return merged;
    }

    internal string Json() => JsonSerializer.Serialize(this);
    internal static FinancialApplyReport Read(string json)
    {
        var result = JsonSerializer.Deserialize<FinancialApplyReport>(json) ??
            throw new IOException("The saved receive result is invalid.");
        // Rejects negative counts and more than 64 omissions. WrittenRows must be distinct,
        // non-negative and as many as AppliedRows. Each WrittenFields key must be a written row
        // with valid names. Omission reasons must be one of the four listed.
        if (result.AppliedRows < 0 || result.Omissions is null || result.Omissions.Count > 64 ||
            (result.WrittenRows is not null && (result.WrittenRows.Count != result.AppliedRows || result.WrittenRows.Any(x => x < 0) ||
            result.WrittenRows.Distinct().Count() != result.WrittenRows.Count)) ||
            (result.WrittenFields is not null && result.WrittenFields.Any(x => result.WrittenRows?.Contains(x.Key) != true ||
            x.Value.Length == 0 || x.Value.Any(n => !SyncOperationOutcomes.IsName(n)))) ||
            result.Omissions.Any(x => x.Count <= 0 || x.Reason is not ("TABLE_MISSING" or "DUPLICATE_PK" or "INVALID_VALUE" or "INVALID_INSTRUCTION") ||
                !SyncOperationOutcomes.IsName(x.Table) || !SyncOperationOutcomes.IsName(x.Field)))
            throw new IOException("The saved receive result is invalid.");
        return result;
    }
}
