/*
 * Reads legacy synchronization SQL text token by token, and writes replication records into the
 * LOGSQL table of a Firebird LOGSERVER database. SyncSqlTokens keeps one forward-moving cursor
 * over its text. Each read skips whitespace first, and End must be called last so that trailing
 * text is rejected. SyncLogServerDestination works in three steps: ValidateAsync checks the
 * table's columns, CommitAsync inserts a batch in one transaction and hands the server-assigned
 * IDs to a callback before committing, and ConfirmAsync rereads those IDs to check that each row
 * still matches its record.
 */
namespace OblaRo.Sync;

internal sealed record SyncCondition(string Field, FirebirdSql.Data.FirebirdClient.FbParameter Parameter);
/// <summary>
/// IsNull is true only for the NULL keyword, with an empty Value. IsQuoted marks string literals,
/// whose Value holds the unescaped text.
/// </summary>
internal readonly record struct SyncLiteral(string Value, bool IsNull, bool IsQuoted);

internal sealed class SyncSqlTokens
{
    private readonly string text;
    /// <summary>
    /// Index of the next unread character; it only ever moves forward.
    /// </summary>
    private int position;
    internal SyncSqlTokens(string text)
    {
        // Input over 2,097,152 characters, or containing a NUL character, is refused before any
        // parsing starts.
        if (text.Length > 2_097_152 || text.Contains('\0'))
            throw new SyncReviewException("The synchronization statement is invalid or too large.");
        this.text = text;
    }
    internal bool Take(string expected)
    {
        Space();
        // The prefix match ignores case, so "select" satisfies Take("SELECT").
        if (!text.AsSpan(position).StartsWith(expected, StringComparison.OrdinalIgnoreCase)) return false;
        int end = position + expected.Length;
        // When the expected token contains letters, the match must end at a word boundary, so
        // Take("NULL") fails on "NULLABLE". Punctuation such as ";" skips this check.
        if (expected.Any(char.IsLetter) && end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) return false;
        // The cursor moves only after a successful match, so a failed Take can be followed by
        // another attempt at the same spot.
        position = end;
        return true;
    }
    internal void Expect(string expected)
    {
        if (!Take(expected)) throw new SyncReviewException("The synchronization statement does not match a supported legacy format.");
    }
    internal string Identifier()
    {
        Space();
        int start = position;
        while (position < text.Length && (char.IsAsciiLetterOrDigit(text[position]) || text[position] == '_')) position++;
        // The run of ASCII letters, digits and underscores may be empty. Either way, its value
        // comes from SyncFirebird.Identifier.
        return SyncFirebird.Identifier(text[start..position]);
    }
    internal SyncLiteral Literal(bool allowUnquotedText = false)
    {
        Space();
        if (position < text.Length && text[position] == '\'')
        {
            position++;
            var value = new System.Text.StringBuilder();
            bool closed = false;
            while (position < text.Length)
            {
                char ch = text[position++];
                if (ch != '\'') { value.Append(ch); continue; }
                // A doubled quote inside a string stands for one quote, so 'it''s' yields it's.
                if (position < text.Length && text[position] == '\'') { value.Append('\''); position++; continue; }
                closed = true;
                break;
            }
            if (!closed) throw new SyncReviewException("A synchronization string literal is not closed.");
            return new(value.ToString(), false, true);
        }
        // NULL is tested after the quote branch, so a quoted 'NULL' stays plain text.
        if (Take("NULL")) return new("", true, false);
        // Bare words are accepted only when the caller allows them. They are read as identifiers,
        // with IsQuoted false.
        if (allowUnquotedText && position < text.Length && char.IsAsciiLetter(text[position])) return new(Identifier(), false, false);
        int beginning = position;
        if (position < text.Length && text[position] is '+' or '-') position++;
        int digits = 0;
        while (position < text.Length && char.IsAsciiDigit(text[position])) { digits++; position++; }
        if (position < text.Length && text[position] == '.')
        {
            position++;
            while (position < text.Length && char.IsAsciiDigit(text[position])) { digits++; position++; }
        }
        // A number needs at least one digit across its integer and fraction parts, so a lone "-"
        // or "." is rejected. TryParse with the invariant culture also requires the text to fit a
        // decimal.
        if (digits == 0 || !decimal.TryParse(text[beginning..position], System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out _))
            throw new SyncReviewException("A synchronization value is not a supported literal.");
        // The original text is returned rather than the parsed value, so "12.50" keeps its
        // trailing zero.
        return new(text[beginning..position], false, false);
    }
    internal void End()
    {
        // One trailing semicolon is optional; after it, only whitespace may remain.
        Take(";");
        Space();
        if (position != text.Length)
            throw new SyncReviewException("Only one supported synchronization statement is allowed per file or predicate.");
    }
    private void Space()
    {
        while (position < text.Length && char.IsWhiteSpace(text[position])) position++;
    }
}

public sealed class SyncLogServerDestination : ISyncLogServerDestination
{
    private SyncRuntimeConfiguration configuration;
    public SyncLogServerDestination(SyncRuntimeConfiguration configuration) => this.configuration = configuration;
    public async Task ValidateAsync(CancellationToken cancellation)
    {
        // Each public method opens its own connection and transaction rather than sharing one.
        await using var db = SyncFirebird.Connection(configuration, "LOGSERVER");
        await db.OpenAsync(cancellation);
        await using var tx = SyncFirebird.Transaction(db, false);
        var columns = await SyncFirebird.ColumnsAsync(db, tx, "LOGSQL", cancellation);
        // All five column names must be present, compared exactly.
        foreach (var required in new[] { "ID", "DATETIME", "SOURCE", "SQL", "XML" })
            if (!columns.Any(x => x.Name == required)) throw new SyncReviewException("A required LOGSERVER field is unavailable.") { Table = "LOGSQL", Field = required };
        var id = columns.Single(x => x.Name == "ID");
        // ID must have type code 7, 8 or 16, a scale of zero, and must not be computed.
        if (id.Type is not (7 or 8 or 16) || id.Scale != 0 || id.Computed)
            throw new SyncReviewException("LOGSQL.ID must be an integer sequence.") { Table = "LOGSQL", Field = "ID" };
    }
    public async Task CommitAsync(IReadOnlyList<SyncLogRecord> records, Action<IReadOnlyList<long>> prepared, CancellationToken cancellation)
    {
        await using var db = SyncFirebird.Connection(configuration, "LOGSERVER");
        await db.OpenAsync(cancellation);
        // Every insert below shares this transaction. An exception before the final commit leaves
        // the batch uncommitted.
        await using var tx = SyncFirebird.Transaction(db, true, reservedTable: "LOGSQL");
        var columns = await SyncFirebird.ColumnsAsync(db, tx, "LOGSQL", cancellation);
        var xml = columns.Single(x => x.Name == "XML");
        var ids = new List<long>();
        await using var maximum = SyncFirebird.Command(db, tx, "SELECT COALESCE(MAX(ID),0) FROM LOGSQL");
        // The highest existing ID, or 0 for an empty table, becomes the floor that every newly
        // assigned ID must exceed.
        long watermark = Convert.ToInt64(await maximum.ExecuteScalarAsync(cancellation), System.Globalization.CultureInfo.InvariantCulture);
        OblaRo.Core.SyncTransactionTrace.Record("Prepared", "LOGSQL", "", "Publish complete catalog records using sequence numbers assigned by the server.", "INSERT INTO LOGSQL(DATETIME,SOURCE,SQL,XML) VALUES(CURRENT_TIMESTAMP,@source,@action,@xml) RETURNING ID");
        foreach (var record in records)
        {
            ValidateRecord(record, xml);
            await using var insert = SyncFirebird.Command(db, tx, "INSERT INTO LOGSQL(DATETIME,SOURCE,SQL,XML) VALUES(CURRENT_TIMESTAMP,@source,@action,@xml) RETURNING ID");
            insert.Parameters.Add("@source", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar, 20).Value = record.Source;
            insert.Parameters.Add("@action", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar, 6).Value = record.Action;
            // A type-261 column with subtype 1 gets a Text parameter; any other column gets
            // VarChar.
            insert.Parameters.Add("@xml", xml.Type == 261 && xml.Subtype == 1 ? FirebirdSql.Data.FirebirdClient.FbDbType.Text : FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = record.Xml;
            object? assignedValue = await insert.ExecuteScalarAsync(cancellation);
            // A null or non-positive returned ID is treated as no sequence at all.
            if (assignedValue is null or DBNull || Convert.ToInt64(assignedValue, System.Globalization.CultureInfo.InvariantCulture) <= 0)
                throw new SyncReviewException("LOGSERVER did not generate a valid sequence.") { Table = "LOGSQL", Field = "ID" };
            long assigned = Convert.ToInt64(assignedValue, System.Globalization.CultureInfo.InvariantCulture);
            // IDs must rise strictly. If the table's maximum is 40 and the insert returns 38, this
            // throws; if it returns 41, the next insert must return more than 41.
            if (assigned <= watermark)
                throw new SyncReviewException("The LOGSERVER generator is behind its published sequence. This batch was rolled back.") { Table = "LOGSQL", Field = "ID" };
            await using var count = SyncFirebird.Command(db, tx, "SELECT COUNT(*) FROM LOGSQL WHERE ID=@id");
            count.Parameters.Add("@id", FirebirdSql.Data.FirebirdClient.FbDbType.BigInt).Value = assigned;
            // Exactly one row may carry the assigned ID; a duplicate would make the later
            // confirmation ambiguous.
            if (Convert.ToInt64(await count.ExecuteScalarAsync(cancellation)) != 1)
                throw new SyncReviewException("LOGSERVER returned an ambiguous sequence.") { Table = "LOGSQL", Field = "ID" };
            ids.Add(assigned); watermark = assigned;
        }
        // The callback receives the IDs in record order before the commit. Cancellation is checked
        // after the callback, and the commit itself runs with CancellationToken.None, so it is not
        // cancelled once started.
        prepared(ids); cancellation.ThrowIfCancellationRequested();
        await tx.CommitAsync(CancellationToken.None);
    }
    public async Task ConfirmAsync(IReadOnlyList<SyncLogRecord> records, IReadOnlyList<long> ids, CancellationToken cancellation)
    {
        await using var db = SyncFirebird.Connection(configuration, "LOGSERVER");
        await db.OpenAsync(cancellation);
        await using var tx = SyncFirebird.Transaction(db, false, "LOGSQL");
        // ids[i] is paired with records[i], so records needs at least as many entries as ids.
        for (int i = 0; i < ids.Count; i++)
        {
            await using var cmd = SyncFirebird.Command(db, tx, "SELECT SOURCE,SQL,XML FROM LOGSQL WHERE ID=@id");
            cmd.Parameters.Add("@id", FirebirdSql.Data.FirebirdClient.FbDbType.BigInt).Value = ids[i];
            await using var read = await cmd.ExecuteReaderAsync(cancellation);
            // The row must exist and have no nulls, and its values, with trailing spaces trimmed,
            // must equal the record. A second row for the same ID also fails.
            if (!await read.ReadAsync(cancellation) || read.IsDBNull(0) || read.IsDBNull(1) || read.IsDBNull(2) || read.GetString(0).TrimEnd() != records[i].Source || read.GetString(1).TrimEnd() != records[i].Action || read.GetString(2).TrimEnd() != records[i].Xml || await read.ReadAsync(cancellation))
                throw new SyncReviewException("The prepared LOGSERVER record is missing or differs. Review retention/rollback evidence before retrying; it was not published twice.") { Table = "LOGSQL", Field = "ID" };
        }
    }
    private static void ValidateRecord(SyncLogRecord record, SyncColumn xml)
    {
        // Source must come back unchanged from SyncFirebird.Identifier and fit the 20-character
        // parameter. Action must be one of three verbs, and the XML column type must be 14, 37 or
        // 261.
        if (SyncFirebird.Identifier(record.Source) != record.Source || record.Source.Length > 20 || record.Action is not ("INSERT" or "UPDATE" or "DELETE") || xml.Type is not (14 or 37 or 261))
            throw new SyncReviewException("The replication record does not fit the existing LOGSQL schema.") { Table = "LOGSQL", Field = "XML" };
        // A type-261 column must have subtype 1. Any XML is capped at 1,000,000 characters, and
        // non-261 columns are also capped at their declared length.
        if (xml.Type == 261 && xml.Subtype != 1 || record.Xml.Length > 1_000_000 || (xml.Type != 261 && record.Xml.Length > xml.Length))
            throw new SyncReviewException("The replication record does not fit the existing LOGSQL schema.") { Table = "LOGSQL", Field = "XML" };
        // Code page 1252 with exception fallbacks makes GetByteCount throw on any character that
        // code page lacks, instead of substituting one.
        var strictEncoding = System.Text.Encoding.GetEncoding(1252, System.Text.EncoderFallback.ExceptionFallback, System.Text.DecoderFallback.ExceptionFallback);
        try { strictEncoding.GetByteCount(record.Xml); }
        catch (System.Text.EncoderFallbackException) { throw new SyncReviewException("The record contains characters that the database cannot store.") { Table = "LOGSQL", Field = "XML" }; }
    }
}
