/*
 * Names one database to migrate, its engine, identity and connection string.
 */
namespace OblaRo.DatabaseUpgrade;
public sealed record MigrationTarget(string Name, string Engine, string Identity, string ConnectionString)
{
    public override string ToString() => Name + " (" + Engine + ")";
}
