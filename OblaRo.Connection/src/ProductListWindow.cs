/*
 * Holds one page of product-list results, and compares expected sale insert rows with rows read
 * back from a database. Compare takes the column types from the first expected row, normalizes the
 * actual cells with them, fingerprints the table, field names and normalized actual rows, then
 * classifies the result as Missing, Matching or Different.
 */
namespace OblaRo.Connection;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;
using OblaRo.Core;

public sealed record ProductListWindowResult(
    int Total,
    int Offset,
    int Page,
    string Filter,
    IReadOnlyList<PosMenu> Items);

public sealed partial record FirebirdPostingComparison(
    CommercialReviewResult Result,
    int Rows,
    string ObservedHash)
{
    public static FirebirdPostingComparison Compare(
        IReadOnlyList<SaleSqlInsert> expected,
        IReadOnlyList<IReadOnlyList<object?>> actual)
    {
        // The schema comes from the first row, so an empty list cannot be compared.
        if (expected.Count == 0)
        {
            throw new ArgumentException("A saved database projection is required.");
        }

        var schema = expected[0].Values;
        if (expected.Any(x => x.Table != expected[0].Table
                              || !x.Values.Select(v => (v.Column, v.Type))
                                     .SequenceEqual(schema.Select(v => (v.Column, v.Type)))))
        {
            throw new ArgumentException("The expected rows must have the same table and fields.");
        }

        // Cells past the schema width become "EXTRA", so extra columns change the hash.
        var actualValues = actual
            .Select(row => row.Select((value, i) => i < schema.Count
                    ? Normalize(value, schema[i].Type)
                    : "EXTRA")
                .ToArray())
            .ToArray();
        var hash = CommercialSaleRules.Fingerprint(new
        {
            expected[0].Table,
            Fields = schema.Select(x => x.Column).ToArray(),
            Rows = actualValues,
        });
        // Row count and order both matter: with 2 expected rows and 3 actual rows the result is
        // Different.
        var match = expected.Count == actual.Count
                    && expected.Select((row, i) => actual[i].Count == schema.Count
                        && row.Values.Select(v => Normalize(v.Value, v.Type))
                            .SequenceEqual(actualValues[i])).All(x => x);
        // No actual rows gives Missing, even when the match test fails.
        return new(
            actual.Count == 0
                ? CommercialReviewResult.Missing
                : match ? CommercialReviewResult.Matching : CommercialReviewResult.Different,
            actual.Count,
            hash);
    }
}
