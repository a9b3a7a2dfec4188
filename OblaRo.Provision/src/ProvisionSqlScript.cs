using System.Text;

namespace OblaRo.Provision;

/// <summary>
/// Writes script.sql into the installation folder: the isql statements that open the new
/// databases of this installation. It holds no credentials.
/// </summary>
public static class ProvisionSqlScript
{
    public static async Task<string> CreateAsync(ProvisionRequest request, ProvisionPaths paths, CancellationToken cancellation)
    {
        var path = Path.Combine(paths.InstallationDirectory, "script.sql");
        ProvisionValidation.AssertMissing(path);
        var text = new StringBuilder("SET SQL DIALECT 3;\r\n");
        foreach (var database in new[] { paths.MainDatabase, paths.SalesDatabase, paths.LogDatabase })
            text.Append("CONNECT '").Append(new OblaRo.Core.FirebirdAddress("127.0.0.1", request.LocalPort, database).Server)
                .Append(':').Append(database.Replace("'", "''", StringComparison.Ordinal)).Append("';\r\n");
        await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await stream.WriteAsync(Encoding.UTF8.GetBytes(text.ToString()), cancellation);
        return path;
    }
}
