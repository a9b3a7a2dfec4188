/*
 * Derives the Firebird connections to open from MSI.DAT settings and lets a saved, edited copy
 * replace their addresses. Build decides which targets exist and which are required from the
 * OFFLINE status and the creating flag. ApplyOverrides keeps the original names, order and
 * required flags, and takes only validated addresses from the edited list.
 */
namespace OblaRo.Core;

public sealed record FirebirdTarget(string Name, FirebirdAddress Address, bool Required);

public static class FirebirdConnectionPlan
{
    public static IReadOnlyList<FirebirdTarget> Build(
        MsiConfiguration cfg,
        string folder,
        bool creating = false
    )
    {
        var offline = cfg.Status == "OFFLINE";
        var targets = new List<FirebirdTarget>();
        // Blank paths are skipped, so the plan can hold fewer than five entries; remote entries
        // are resolved against cfg.IpServer.
        void Add(string name, string path, bool required, bool remote = false)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;
            targets.Add(
                new FirebirdTarget(
                    name,
                    FirebirdAddress.Parse(path, folder, remote ? cfg.IpServer : null),
                    required
                )
            );
        }
        // Example: creating while OFFLINE leaves out DB and DBSALE and makes RDB and RDBSALE
        // required; LOGSERVER stays required and is resolved remotely.
        if (!creating || !offline)
        {
            Add("DB", cfg.Database, true);
            Add("DBSALE", cfg.SalesDatabase, true);
        }
        Add("LOGSERVER", cfg.LogServer, !offline || creating, offline);
        Add("RDB", cfg.RemoteDatabase, creating && offline, true);
        Add("RDBSALE", cfg.RemoteSalesDatabase, creating && offline, true);
        return targets.AsReadOnly();
    }

    public static IReadOnlyList<FirebirdTarget> ApplyOverrides(
        IReadOnlyList<FirebirdTarget> original,
        IReadOnlyList<FirebirdTarget>? edited
    )
    {
        // The edited list must have the same length, no null entries or addresses, and unique
        // names; otherwise the whole override is refused.
        if (
            edited is null
            || original.Count != edited.Count
            || edited.Any(x => x is null || x.Address is null)
            || edited.Select(x => x.Name).Distinct().Count() != edited.Count
        )
        {
            throw new FormatException("The saved connections do not match MSI.DAT.");
        }

        return original
            .Select(item =>
            {
                // A name that is in the original but missing from the edited list throws, so a
                // renamed entry is refused even when the counts match.
                var value =
                    edited.SingleOrDefault(x => x.Name == item.Name)
                    ?? throw new FormatException($"Missing connection {item.Name}");
                value.Address.Validate();
                return item with { Address = value.Address };
            })
            .ToArray();
    }
}
