/*
 * Turns one recorded sync attempt into readable guidance: a heading, one paragraph chosen by the
 * attempt's kind and state, notes drawn from its detail messages, and a closing reminder. The
 * state paragraph comes from a first-match chain, so any state not listed falls through to the
 * generic review paragraph. Detail notes are found by marker text inside messages, in the same
 * wording as the schema plan's field decisions. The paragraphs are joined into one string
 * separated by blank lines.
 */
using OblaRo.Core;

namespace OblaRo.Sync;

/// Converts stored outcome evidence into an operator action. Raw XML and SQL
/// remain below this summary; Options never has to guess from a rejected status.
public static class SyncTransactionDiagnosis
{
    /// <summary>Plain-language next action recorded with an outcome or failure.</summary>
    public static string Explain(SyncDebugAttempt attempt)
    {
        var lines = new List<string> { "DIAGNOSIS / WHAT TO REVIEW" };
        // Kind is checked before state, so a pairing attempt never gets a state paragraph below,
        // even when its state is Ignored or Retry; only Confirmed changes its text.
        if (attempt.Kind == "Pairing")
            lines.Add(attempt.State == "Confirmed"
                ? "This pairing setup step completed. Check fresh worker status separately to confirm communication."
                : "Open Options > Pair SSocket / SClient. Check the selected request/approval, station identity, server certificate and Windows access. Preserve the existing keys and queues.");
        else if (attempt.State is "Ignored" or "Skipped") lines.Add("Terminal result: ignored. This operation is not automatically executed again. Review the original transaction and the table/field evidence below. Any correction must be a separately authorized new operation.");
        else if (attempt.State == "ProcessedWithOmissions") lines.Add("Processed with omissions: inspect each omitted part below. Do not resend the complete transaction; already confirmed parts must not be duplicated.");
        else if (attempt.State is "Committed" or "Confirmed") lines.Add("Confirmed result recorded. Diagnostic field differences below do not put this operation back in the queue.");
        else if (attempt.State is "Retry" or "Started" or "Prepared" or "Skip pending")
            lines.Add("No terminal confirmation is recorded here. Check server/network availability and the failure code below. Keep the same queued operation and identity; recovery must verify the last durable result before retrying.");
        else lines.Add("Review the reported identity, configuration or data conflict below. This entry is not proof of a completed write. Preserve the original operation and its confirmation evidence.");
        // Selects both omitted-field messages and every message containing NOT RECEIVED, whether
        // it resolved to a default, a type fallback or a retained value. Distinct runs before
        // Take, so repeats of one table, field and message count once toward the cap of 30 notes.
        foreach (var item in attempt.Details
            .Where(x => x.Message.Contains("FIELD ABSENT AT DESTINATION", StringComparison.Ordinal) ||
                        x.Message.Contains("NOT RECEIVED", StringComparison.Ordinal))
            .Select(x => new { x.Table, x.Field, x.Message })
            .Distinct()
            .Take(30))
        {
            // An empty field name gives just the table, for example "SETUP" rather than
            // "SETUP.INVOICE_CLOUD_KEY".
            var subject = item.Table + (item.Field.Length == 0 ? "" : "." + item.Field);
            lines.Add(item.Message.Contains("FIELD ABSENT AT DESTINATION", StringComparison.Ordinal)
                ? subject + ": absent in the receiving database; omitted while compatible fields continue. Review the destination's field definition/version if future operations need it. No automatic column creation or replay."
                : subject + ": not supplied by the origin. Projection selected the recorded default or retained destination value; check the terminal outcome above. Review the originating field mapping if future operations must supply it.");
        }
        // Added at most once, however many details carry the marker; the same holds for the
        // invalid-value note below.
        if (attempt.Details.Any(x => x.Message.Contains("TABLE_MISSING", StringComparison.Ordinal)))
            lines.Add("A business table was absent. Review the receiving installation/version for future transactions; the ignored operation is not automatically replayed.");
        if (attempt.Details.Any(x => x.Message.Contains("INVALID_VALUE", StringComparison.Ordinal) || x.Message.Contains("INVALID_INSTRUCTION", StringComparison.Ordinal)))
            lines.Add("Review the source value/instruction and the named field type or constraint. Keep the historical original; do not alter a confirmed transaction to hide the error.");
        lines.Add("The reporting worker/station and exact table, field, outcome and SQL/XML structure are retained in the evidence below. A history entry is not permission to resend a transaction.");
        return string.Join(Environment.NewLine + Environment.NewLine, lines);
    }
}
