using OblaRo.Core;

namespace OblaRo.Sync;

/// <summary>
/// The logical POS target id of a set of connections, and the recovery of the database path
/// spelling a pairing was made with when MSI.DAT now names the same files in another letter case.
/// </summary>
public static class SyncDatabasePathCase
{
    /// <summary>
    /// Same fingerprint as FirebirdSaleGateway.TargetId over DB and DBSALE: host upper-cased and
    /// trimmed, database only trimmed, so the path's letter case is part of the identity.
    /// </summary>
    public static string TargetId(IReadOnlyList<FirebirdTarget> targets) =>
        CommercialSaleRules.Fingerprint(new { Main = Identity(Address(targets, "DB")), Sales = Identity(Address(targets, "DBSALE")) });

    /// <summary>
    /// Returns the current targets spelled as the saved ones when both name the same hosts, ports
    /// and databases apart from letter case and the saved spelling gives the logical target id;
    /// otherwise null.
    /// </summary>
    public static IReadOnlyList<FirebirdTarget>? Preserve(IReadOnlyList<FirebirdTarget> current, IReadOnlyList<FirebirdTarget> saved, string logical)
    {
        var result = new List<FirebirdTarget>();
        foreach (var target in current)
        {
            var match = saved.SingleOrDefault(x => x.Name == target.Name);
            if (match is null) { result.Add(target); continue; }
            if (!match.Address.Host.Trim().Equals(target.Address.Host.Trim(), StringComparison.OrdinalIgnoreCase) || match.Address.Port != target.Address.Port ||
                !match.Address.Database.Trim().Equals(target.Address.Database.Trim(), StringComparison.OrdinalIgnoreCase)) return null;
            result.Add(target with { Address = target.Address with { Database = match.Address.Database } });
        }
        return TargetId(result) == logical ? result : null;
    }

    private static FirebirdAddress Address(IReadOnlyList<FirebirdTarget> targets, string name) =>
        targets.SingleOrDefault(x => x.Name == name)?.Address
        ?? throw new InvalidOperationException("The " + name + " connection is missing from this installation.");

    private static object Identity(FirebirdAddress address) => new { Host = address.Host.Trim().ToUpperInvariant(), address.Port, Database = address.Database.Trim() };
}
