/*
 * Immutable records holding one schema finding, optionally flagged for review, and one DDL
 * statement.
 */
namespace OblaRo.DatabaseUpgrade;

public sealed record SchemaIssue(
    string Code,
    string Table,
    string? Object,
    string Detail,
    bool RequiresReview = true);

public sealed record SchemaDdlOperation(
    string Kind,
    string? Table,
    string? Column,
    string Sql);
