/*
 * Pulls single string assignments from TOML text and checks its table headers using line-based
 * regular expressions, throwing the AmbiguousConfiguration recovery exception on anything
 * duplicated or malformed. StringValue locates the one assignment through Assignments, then cuts
 * out and decodes the quoted literal; ValidateSections checks header lines on its own.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace OblaRo.RemoteClient;

/// <summary>Reads the narrow RustDesk TOML assignments needed without inventing a full TOML parser.</summary>
static class RemoteDeskToml
{
    /// <summary>Finds one exact assignment and rejects duplicate or malformed forms.</summary>
    internal static string StringValue(string source, string key)
    {
        var matches = Assignments(source, key);
        if (matches.Count == 0) return "";
        var value = matches[0].Groups["value"].Value.TrimStart();
        if (value.Length < 2 || value[0] is not ('"' or '\'')) throw Invalid();
        var quote = value[0];
        int end;
        // Finds the closing quote; in double-quoted text a backslash skips the next character, so
        // "a\"b" closes at its last quote. A triple quote closes at once, and the leftover text
        // fails Tail.
        for (end = 1; end < value.Length; end++)
        {
            if (value[end] == quote) break;
            if (quote == '"' && value[end] == '\\') end++;
        }
        if (end >= value.Length || !Tail(value[(end + 1)..])) throw Invalid();
        var literal = value[..(end + 1)];
        if (quote == '\'')
        {
            var raw = literal[1..^1];
            if (raw.Any(c => c < 0x20 && c is not '\t' || c == 0x7F)) throw Invalid();
            return raw;
        }
        // Double-quoted text is decoded with JSON string rules, so an escape that JSON lacks makes
        // the value invalid.
        try { return JsonSerializer.Deserialize<string>(literal) ?? throw Invalid(); }
        catch (JsonException) { throw Invalid(); }
    }

    internal static MatchCollection Assignments(string source, string key)
    {
        var escaped = Regex.Escape(key);
        // Matches the key bare or quoted at a line start, anywhere in the text regardless of
        // table. Anything but = after it fills the invalid group, and a second match, such as the
        // same key under two tables, throws.
        var matches = Regex.Matches(source,
            $"(?m)^[ \\t]*(?:{escaped}|\"{escaped}\"|'{escaped}')(?=[ \\t=]|$)" +
            "(?:[ \\t]*=[ \\t]*(?<value>[^\\r\\n]*)|(?<invalid>[^\\r\\n]*))");
        if (matches.Count > 1 || matches.Cast<Match>().Any(value => value.Groups["invalid"].Success))
            throw Invalid();
        return matches;
    }

    internal static void ValidateSections(string source)
    {
        var tables = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in source.Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith('[')) continue;
            var rest = line[1..].TrimStart();
            // Array-of-tables headers, empty brackets and brackets opening with a digit go
            // unchecked.
            if (rest.Length == 0 || rest[0] is '[' or ']' || char.IsAsciiDigit(rest[0])) continue;
            var match = Regex.Match(raw, @"^[ \t]*\[(?<table>[^\[\]\r\n]+)\][ \t]*(?:#.*)?\r?$");
            if (!match.Success) throw Invalid();
            var path = match.Groups["table"].Value.Trim();
            if (path.StartsWith('"') || path.StartsWith('\''))
                path = StringValue("table = " + path, "table");
            else if (!Regex.IsMatch(path, @"^[A-Za-z0-9_-]+(?:[ \t]*\.[ \t]*[A-Za-z0-9_-]+)*$"))
                throw Invalid();
            // Example: [ a . b ] and [a.b] both normalise to a.b, so the second throws as a
            // duplicate.
            path = Regex.Replace(path, @"[ \t]*\.[ \t]*", ".");
            if (!tables.Add(path)) throw Invalid();
        }
    }

    static bool Tail(string text)
    {
        var trimmed = text.TrimStart();
        return trimmed.Length == 0 || trimmed[0] == '#';
    }
    /// <summary>Malformed or ambiguous TOML is reported as an ambiguous configuration.</summary>
    static RemoteDeskRecoveryException Invalid() => new("AmbiguousConfiguration");
}
