/*
 * Describes one migrated target: backup, SHA-256 value and applied migration names.
 */
namespace OblaRo.DatabaseUpgrade;
public sealed record MigrationEvidence(string Name, string Engine, string Identity, string Backup, string Sha256, string[] Applied);
