/*
 * Turns outbound SQL instruction text into a narrow statement model, then rebuilds it as a
 * parameterized Firebird command from the destination's own schema, and handles the outbox files
 * on disk. Parse accepts only one INSERT into a table allowed for the target, or one inventory
 * procedure call, and CommandAsync turns the parsed literals into parameters. SyncOutbox removes
 * delivered files only after their JSON record and SHA-256 hash agree, decodes instruction bytes
 * and orders instruction files. SyncDurableFiles reads size-bounded JSON records and writes them
 * through a flushed temporary file that then replaces the target.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Sync;

internal sealed record SyncOutboxStatement(
    string Table, string[] Columns, SyncLiteral[] Values, bool Inventory)
{
    internal static SyncOutboxStatement Parse(string sql, string target)
    {
        var text = new SyncSqlTokens(sql);
        if (text.Take("INSERT"))
        {
            text.Expect("INTO");
            string table = text.Identifier();
            // The "RDBSALE" target may only insert into DETSALE; every other target value gets the
            // five header and report tables.
            var allowed = target == "RDBSALE"
                ? new[] { "DETSALE" }
                : new[] { "HEADSALE", "CLOSE_OUT", "HEADDPTO", "PAIDOUT", "DSITRANS" };
            if (!allowed.Contains(table, StringComparer.Ordinal))
            {
                throw new SyncReviewException(
                    "This outbound table is not part of the original SClient sale/report scripts.")
                { Table = table };
            }
            text.Expect("(");
            var columns = new List<string>();
            do
            {
                columns.Add(text.Identifier());
                // The check runs after each add, so the 1025th column is the first one rejected.
                if (columns.Count > 1024) throw new SyncReviewException("Too many outbound fields.");
            } while (text.Take(","));
            text.Expect(")"); text.Expect("VALUES"); text.Expect("(");
            var values = new List<SyncLiteral>();
            do
            {
                values.Add(text.Literal(false));
                if (values.Count > 1024) throw new SyncReviewException("Too many outbound values.");
            } while (text.Take(","));
            text.Expect(")"); text.End();
            // Equal counts keep Columns[i] paired with Values[i], and the duplicate check keeps
            // BuildInsert's ToDictionary from throwing on a repeated key.
            if (columns.Count != values.Count ||
                columns.Distinct(StringComparer.Ordinal).Count() != columns.Count)
            {
                throw new SyncReviewException("An outbound INSERT has mismatched or duplicate fields.")
                { Table = table };
            }
            return new SyncOutboxStatement(table, columns.ToArray(), values.ToArray(), false);
        }
        // Anything that is not an INSERT must be exactly EXECUTE PROCEDURE name(item, qty)
        // followed by end of input.
        text.Expect("EXECUTE"); text.Expect("PROCEDURE");
        string proc = text.Identifier();
        if (target != "RDB" || proc != "ITEM_QTY_LESS")
        {
            throw new SyncReviewException("The outbound procedure is not an original supported inventory operation.");
        }
        text.Expect("("); var item = text.Literal(false); text.Expect(",");
        var qty = text.Literal(false); text.Expect(")"); text.End();
        // Both arguments must be bare, non-null literals because CommandAsync binds Values[0] and
        // Values[1] straight into the procedure's two input parameters.
        if (item.IsNull || qty.IsNull || item.IsQuoted || qty.IsQuoted)
            throw new SyncReviewException("The outbound inventory operation requires numeric literals.");
        // Inventory statements carry no column names; "ITEMS" only labels them, and the Inventory
        // flag makes CommandAsync take the procedure path.
        return new SyncOutboxStatement("ITEMS", Array.Empty<string>(), new[] { item, qty }, true);
    }

    internal SyncSchemaPlan BuildInsert(
        IReadOnlyList<SyncColumn> schema,
        IReadOnlyList<string>? primaryKey = null)
    {
        // A NULL literal becomes a null value, so the plan can tell it apart from a literal's
        // text.
        var source = Columns
            .Select((column, i) => (column, value: Values[i].IsNull ? null : Values[i].Value))
            .ToDictionary(x => x.column, x => x.value, StringComparer.Ordinal);
        // Per-table identity fields come first and the destination primary key is added after
        // them, with repeats dropped; for DETSALE with primary key [NUMINV, ID] the result is
        // NUMINV, NOLINE, ID.
        string[] identity = Table switch
        {
            "HEADSALE" => new[] { "NUMINV" },
            "DETSALE" => new[] { "NUMINV", "NOLINE" },
            "CLOSE_OUT" => new[] { "NUMCLOSE" },
            "DSITRANS" => new[] { "NUMFAC" },
            _ => Array.Empty<string>()
        };
        return SyncSchemaPlan.Create(Table, true, source, schema,
            identity.Concat(primaryKey ?? Array.Empty<string>()).Distinct().ToArray());
    }

    internal async Task<FbCommand> CommandAsync(
        FbConnection connection, FbTransaction transaction, CancellationToken cancellation)
    {
        // The command starts with empty text and is filled in by one of the two branches; the
        // caller owns it only if it is returned.
        var command = SyncFirebird.Command(connection, transaction, "");
        try
        {
            if (Inventory)
            {
                // Reads the input parameters of ITEM_QTY_LESS (parameter type 0) in declared order
                // from the system tables, so each parameter gets the database's real type, scale,
                // precision and length.
                await using var procedure = SyncFirebird.Command(connection, transaction,
                    "SELECT TRIM(p.RDB$PARAMETER_NAME), f.RDB$FIELD_TYPE,COALESCE(f.RDB$FIELD_SUB_TYPE,0),\r\n" +
                    "  COALESCE(f.RDB$FIELD_SCALE,0),COALESCE(f.RDB$FIELD_PRECISION,0),COALESCE(f.RDB$CHARACTER_LENGTH,f.RDB$FIELD_LENGTH)\r\n" +
                    "FROM RDB$PROCEDURE_PARAMETERS p JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=p.RDB$FIELD_SOURCE\r\n" +
                    "WHERE p.RDB$PROCEDURE_NAME='ITEM_QTY_LESS' AND p.RDB$PARAMETER_TYPE=0 ORDER BY p.RDB$PARAMETER_NUMBER");
                var fields = new List<SyncColumn>();
                await using (var reader = await procedure.ExecuteReaderAsync(cancellation))
                    while (await reader.ReadAsync(cancellation))
                        fields.Add(new(reader.GetString(0), Convert.ToInt32(reader.GetValue(1)),
                            Convert.ToInt32(reader.GetValue(2)), Math.Abs(Convert.ToInt32(reader.GetValue(3))),
                            Convert.ToInt32(reader.GetValue(4)), Convert.ToInt32(reader.GetValue(5)), true, false));
                // Exactly two inputs must exist to match the item and quantity literals; otherwise
                // an IOException is raised rather than a review exception.
                if (fields.Count != 2)
                    throw new IOException("The inventory procedure contract is unavailable; preserve the instruction for configuration recovery.");
                for (int p = 0; p < 2; p++)
                    command.Parameters.Add(fields[p].Parameter("@v" + p, Values[p].Value, false, false));
                command.CommandText = "EXECUTE PROCEDURE ITEM_QTY_LESS(@v0,@v1)";
            }
            else
            {
                // The insert SQL is rebuilt from the destination's live column list and primary
                // key, not from the instruction's text.
                var schema = await SyncFirebird.ColumnsAsync(connection, transaction, Table, cancellation);
                var primaryKey = await SyncInsertIdentity.PrimaryKey(
                    connection, transaction, Table, cancellation);
                var plan = BuildInsert(schema, primaryKey);
                plan.AddParameters(command); command.CommandText = plan.InsertSql(Table);
                // Each schema decision and the final SQL are traced, but parameter values are
                // deliberately left out of the trace.
                foreach (var decision in plan.Decisions)
                    SyncTransactionTrace.Record("Schema", Table, decision.Field,
                        decision.Resolution, "");
                SyncTransactionTrace.Record("Prepared", Table, "",
                    "SQL rebuilt from destination fields. Parameter values are not logged.",
                    command.CommandText);
            }
            return command;
        }
        catch
        {
            // Any failure, including cancellation, disposes the unreturned command before the
            // exception is rethrown.
            command.Dispose();
            throw;
        }
    }
}

internal sealed class SyncOutbox
{
    private SyncRuntimeConfiguration configuration;
    private readonly Action<SyncClientProgress> progress;
    public SyncOutbox(
        SyncRuntimeConfiguration configuration,
        Action<SyncClientProgress> progress)
    {
        this.configuration = configuration; this.progress = progress;
    }
    /// <summary>
    /// The confirmation record that sits beside each delivered file, under the same base name with
    /// a .json extension.
    /// </summary>
    private sealed record OutboxState(
        int Version, string SourceName, string Hash, string Target,
        string Status, DateTimeOffset RegisteredAt);
    private static async Task CleanDelivered(
        string directory, string sourceDirectory, CancellationToken cancellation)
    {
        // At most 12 delivered files are handled per call, one after another; the first failure
        // throws and leaves the rest for a later call.
        foreach (string file in Directory.EnumerateFiles(directory, "*.delivered").Take(12))
            await CleanOneDelivered(file, directory, sourceDirectory, cancellation);
    }
    private static async Task CleanOneDelivered(
        string file, string directory, string sourceDirectory, CancellationToken cancellation)
    {
        // A file that is a link or reparse point is refused before it is opened.
        if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
            throw new SyncReviewException("A delivered synchronization file must not be a link.");
        var state = await SyncDurableFiles.ReadJsonAsync<OutboxState>(
            Path.Combine(directory, Path.GetFileNameWithoutExtension(file) + ".json"), cancellation);
        // Only version-1 records with a final Committed or Ignored status are accepted, and
        // SourceName must be a bare file name so Path.Combine cannot leave sourceDirectory.
        if (state.Version != 1 || state.Status is not ("Committed" or "Ignored") ||
            Path.GetFileName(state.SourceName) != state.SourceName)
        {
            throw new SyncReviewException("A delivered synchronization file has no valid confirmation.");
        }
        bool matches;
        // FileShare.None stops other writers while the file is hashed; a file over 2 MiB is
        // treated as a mismatch without being hashed.
        await using (var verify = new FileStream(
            file, FileMode.Open, FileAccess.Read, FileShare.None,
            4096, FileOptions.Asynchronous))
        {
            matches = verify.Length <= 2 * 1024 * 1024 &&
                Convert.ToHexString(await SHA256.HashDataAsync(verify, cancellation)) == state.Hash;
        }
        if (!matches)
        {
            // On mismatch the bytes go back to the source directory only if that name is free;
            // otherwise they stay in place, and the exception is raised either way.
            string source = Path.Combine(sourceDirectory, state.SourceName);
            if (!File.Exists(source)) File.Move(file, source);
            throw new SyncReviewException(
                "A delivered outbound file changed before cleanup. Its bytes were preserved for review.");
        }
        File.Delete(file);
    }

    private static string Decode(byte[] bytes)
    {
        // A UTF-8 byte order mark selects strict UTF-8 for the bytes after the 3-byte mark;
        // invalid sequences throw instead of being replaced.
        if (bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble))
            return new UTF8Encoding(false, true).GetString(
                bytes, 3, bytes.Length - Encoding.UTF8.Preamble.Length);
        // Without a mark, the text is read as code page 1252 through the registered code-pages
        // provider, with exception fallbacks so bytes it cannot map raise an error.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetString(bytes);
    }

    internal static int CompareInstructionFiles(FileInfo left, FileInfo right)
    {
        // .rpdb files sort before all others, then older write times come first, then names
        // compare case-insensitively; for example a.rpdb written later still precedes an earlier
        // b.sql.
        int order = (left.Extension.Equals(".rpdb", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .CompareTo(right.Extension.Equals(".rpdb", StringComparison.OrdinalIgnoreCase) ? 0 : 1);
        if (order == 0) order = left.LastWriteTimeUtc.CompareTo(right.LastWriteTimeUtc);
        return order == 0 ? StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name) : order;
    }
}

internal static class SyncDurableFiles
{
    internal static async Task<T> ReadJsonAsync<T>(string path, CancellationToken cancellation)
    {
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            4096, FileOptions.Asynchronous);
        // An empty record, or one over 16 KiB, is rejected before any parsing.
        if (stream.Length <= 0 || stream.Length > 16 * 1024)
            throw new SyncReviewException("A local synchronization operation record is invalid.");
        try
        {
            // A JSON null result is turned into a JsonException so that it reaches the same review
            // exception as malformed JSON.
            return await JsonSerializer.DeserializeAsync<T>(stream, cancellationToken: cancellation)
                ?? throw new JsonException();
        }
        catch (JsonException) { throw new SyncReviewException("A local synchronization operation record cannot be read. It was preserved for review."); }
    }
    internal static async Task WriteJsonAsync<T>(string path, T value, CancellationToken cancellation)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        // The temporary file is in the target's own directory, so the final move is a rename on
        // the same volume.
        string temporary = Path.Combine(directory, ".sync-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value);
            await using (var stream = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(bytes, cancellation);
                await stream.FlushAsync(cancellation);
                // Flush(true) asks the OS to write its buffers to disk, so the record is stored
                // before it replaces the old one.
                stream.Flush(true);
            }
            // A cancellation that arrives after writing still stops before the move, so the
            // existing record is never replaced by a cancelled write.
            cancellation.ThrowIfCancellationRequested();
            // The finally block deletes the temporary file only when the move did not happen.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
