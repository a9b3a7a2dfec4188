/*
 * Loads a product's nested modifier tree and paged product search results from a Firebird
 * database. GetModifierGroupsAsync reads an item's active modifier groups, then each group's
 * active options, and recurses into options that have their own modifiers, building
 * slash-separated paths from the ids. The visited set and the shared node counter are passed into
 * every recursion level, so cycle, depth and total option limits apply to the whole tree. Both
 * loaders go through Query, which turns each result row into a column dictionary.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdPosCatalog
{
    private async Task<IReadOnlyList<PosModifierGroup>> GetModifierGroupsAsync(
        FbConnection db,
        FbTransaction? tx,
        string xtraAdonsColumn,
        int itemId,
        string path,
        int depth,
        HashSet<int> visited,
        StrongBox<int> nodes,
        CancellationToken cancellation)
    {
        // Depths 0 through 8 are allowed, so nine levels at most. The finally block removes itemId
        // again, so visited holds only the current ancestor chain: the same item may appear in
        // sibling branches, and only a repeat among ancestors counts as a cycle.
        if (depth > 8 || !visited.Add(itemId))
            throw new InvalidDataException("The modifier configuration contains a cycle or too many levels.");
        try
        {
            // xtraAdonsColumn is concatenated right after JUMPGMS, so it must be empty or begin
            // with a comma to keep the column list valid.
            var groupRows = await Query(db, tx,
                "SELECT m.ID,m.DESCRIP,m.MINSELECT,m.MAXSELECT,m.OPTIONBOX,m.JUMPGMS" + xtraAdonsColumn +
                " FROM MODIFIER m JOIN ITEMS_MODI a ON a.IDMODIFIER=m.ID WHERE a.IDITEM=@id " +
                "AND COALESCE(m.XACTIVE,0)=1 ORDER BY m.XSORT,m.ID",
                cancellation, ("id", itemId)).ConfigureAwait(false);
            // Duplicate group ids are rejected because they would produce identical group paths.
            if (groupRows.Count > 64 ||
                groupRows.Select(row => row.Int("ID")).Distinct().Count() != groupRows.Count)
            {
                throw new InvalidDataException("The product's modifier groups are invalid.");
            }

            var groups = new List<PosModifierGroup>();
            foreach (var group in groupRows)
            {
                var groupPath = $"{path}/{group.Int("ID").ToString()}";
                // FIRST 257 reads one row past the 256 limit, so an oversized group is detected
                // without reading all of its rows.
                var options = await Query(db, tx,
                    "SELECT FIRST 257 IDMENU,DESCRIP,CMD,IMG,PRICE,COST,XCHECK,CKAWAL,TAX1,TAX2,TAX3,MODI " +
                    "FROM TOMODIFIER WHERE CODMENU=@id AND COALESCE(XACTIVE,0)=1 ORDER BY XSORT,IDMENU",
                    cancellation, ("id", group.Int("ID"))).ConfigureAwait(false);
                // The counter is cumulative across all groups and levels. For example, two groups
                // of 200 options pass the first group (200) and fail on the second (400 > 256).
                if (options.Count > 256 ||
                    (nodes.Value += options.Count) > 256)
                {
                    throw new InvalidDataException("The product has too many modifier options.");
                }

                var mapped = new List<PosModifierOption>();
                foreach (var option in options)
                {
                    var childPath = $"{groupPath}/{option.Int("IDMENU").ToString()}";
                    // An option flagged MODI = 1 uses its own IDMENU as the item id for the child
                    // lookup.
                    var children = option.Int("MODI") == 1
                        ? await GetModifierGroupsAsync(
                            db, tx, xtraAdonsColumn, option.Int("IDMENU"), childPath, depth + 1, visited, nodes,
                            cancellation).ConfigureAwait(false)
                        : Array.Empty<PosModifierGroup>();
                    // XCHECK counts as true only when it equals 1, while CKAWAL counts as true for
                    // any nonzero value.
                    mapped.Add(new PosModifierOption(
                        childPath,
                        option.Int("IDMENU"), option.Text("CMD"), option.Text("DESCRIP"),
                        option.Number("PRICE"), option.Number("COST"), option.Int("TAX1"),
                        option.Int("TAX2"), option.Int("TAX3"), option.Int("XCHECK") == 1,
                        option.Int("CKAWAL") != 0, option.Text("IMG"), children));
                }
                // XtraAdons is null when the column was not selected, or when its value (including
                // a database null) does not parse as a short.
                groups.Add(new PosModifierGroup(
                    groupPath, group.Int("ID"), group.Text("DESCRIP"), group.Int("MINSELECT"),
                    group.Int("MAXSELECT"), group.Int("OPTIONBOX") != 0,
                    group.Int("JUMPGMS") == 1, mapped.AsReadOnly())
                {
                    XtraAdons = group.Values.TryGetValue("XTRAADONS", out var extra) &&
                        short.TryParse(Convert.ToString(extra, CultureInfo.InvariantCulture),
                            NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedExtra)
                        ? parsedExtra
                        : null
                });
            }
            return groups.AsReadOnly();
        }
        finally { visited.Remove(itemId); }
    }

    private static async Task<List<Row>> Query(
        FbConnection db, FbTransaction? tx, string sql, CancellationToken cancellation,
        params (string Name, object Value)[] parameters)
    {
        // Each command times out after 8 seconds. Parameter names get the "@" prefix here, so
        // callers pass them bare.
        await using var cmd = new FbCommand(sql, db, tx) { CommandTimeout = 8 };
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue("@" + name, value);
        await using var reader = await cmd.ExecuteReaderAsync(cancellation).ConfigureAwait(false);
        var rows = new List<Row>();
        while (await reader.ReadAsync(cancellation).ConfigureAwait(false))
        {
            // Column lookups ignore case. Add throws if a result has two columns with the same
            // name.
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
                values.Add(reader.GetName(i), reader.IsDBNull(i) ? null : reader.GetValue(i));
            rows.Add(new Row(values));
        }
        return rows;
    }

    private async Task<PosProductSearchPage> SearchProductsPageAsync(
        FbConnection db,
        FbTransaction? tx,
        int page,
        string alias,
        string predicate,
        CatalogSearchSql search,
        List<(string Name, object Value)> parameters,
        CancellationToken cancellation)
    {
        // page is zero-based, so page 2 gives SKIP 20. FIRST 11 fetches one extra row to tell
        // whether a next page exists.
        var offset = (page * 10).ToString(CultureInfo.InvariantCulture);
        var itemColumns = ItemColumns;
        var presentationAlias = alias;
        // This fragment sits between the SEARCH_PRESENTATION alias and WHERE, so it must supply
        // its own surrounding spaces. The alias, predicate and order text are inserted verbatim.
        var activeItemFrom = await ActiveItemFrom(db, tx, cancellation).ConfigureAwait(false);
        var rows = await Query(
            db,
            tx,
            $"SELECT FIRST 11 SKIP {offset} {itemColumns},i.REFERENCE AS SEARCH_REFERENCE,{presentationAlias} AS SEARCH_PRESENTATION" +
            $"{activeItemFrom}WHERE {predicate} ORDER BY {search.Order}",
            cancellation,
            parameters.ToArray()).ConfigureAwait(false);
        // Take(10) drops the probe row. Each product gets the row's presentation value as
        // SelectedPresentation.
        return new PosProductSearchPage(
            rows.Take(10)
                .Select(row => new PosProductSearchRow(Product(row) with
                {
                    SelectedPresentation = row.Int("SEARCH_PRESENTATION")
                },
                row.Text("SEARCH_REFERENCE")))
                .ToArray(),
            rows.Count > 10);
    }
}
