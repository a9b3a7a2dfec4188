/*
 * Holds the fixed rules for initial data: a byte limit for catalogs, table lists taken from the
 * core catalog policy, which trigger initializes products, and a pattern that flags setting names
 * as secret.
 */
using System.Text.RegularExpressions;

namespace OblaRo.Provision;

public static class InitialDataPolicy
{
    public const int MaximumCatalogBytes = 134217728;
    public static readonly string[] Tables = OblaRo.Core.InitialCatalogPolicy.Tables;
    public static readonly IReadOnlySet<string> TableSet = OblaRo.Core.InitialCatalogPolicy.TableSet;
    public static readonly string[] ProductInitializationTables =
        OblaRo.Core.InitialCatalogPolicy.ProductInitializationTables;
    public static bool IsProductInitializer(string trigger, string table) =>
        trigger == "ITEMS_AI" && table == "ITEMS";
    /// <summary>
    /// The match is case-sensitive and can occur anywhere in the name. For example, "DBPASSWORD"
    /// matches through PASS, and "API_READ_KEY" matches through API.*KEY.
    /// </summary>
    public static bool IsSecret(string name)
    {
        return Regex.IsMatch(name,
            "PWD|PASS|SECRET|TOKEN|API.*KEY|AUTHKEY|EWICUSER|USERSMS",
            RegexOptions.CultureInvariant);
    }
}
