/*
 * Runs a case-insensitive substring search over one catalog lookup table in Firebird and returns
 * at most 100 choices. The search runs inside a read-only, read-committed transaction. Department
 * and section rows also carry a dictionary of flag values and a tax table. Sections also carry a
 * markup. A second method looks for a paid-out row that is already saved, matching by description
 * or ID. It returns that row's ID only when every saved detail matches the request.
 */
using System.Data;
using System.Globalization;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway : IAccountPaymentGateway, ICatalogItemGateway, ICommercialCloseGateway, ICommercialSaleGateway, IPaidOutGateway, ICommercialRecoveryGateway, ILegacyNamedOrderGateway, IStationMaintenanceGateway
{
    public Task<IReadOnlyList<CatalogItemChoice>> FindCatalogItemChoicesAsync(string field, string prefix, CancellationToken cancellation = default, int? department = null) =>
        SearchCatalogChoices(field, prefix, department, cancellation);

    private async Task<IReadOnlyList<CatalogItemChoice>> SearchCatalogChoices(string field, string prefix, int? department, CancellationToken cancellation)
    {
        // KDS reads CONTDEP, MIX reads MIXMATCH and ADDPLUSTAX reads TWEIGHT; the other accepted
        // fields use their own name as the table. An unknown field throws before any connection is
        // opened.
        string table = field switch
        {
            "DPTO" or "FAMILY" or "KDS" or "VENDOR" or "MIX" or "SELECTION" or "ADDPLUSTAX" => field is "KDS" ? "CONTDEP" : field is "MIX" ? "MIXMATCH" : field == "ADDPLUSTAX" ? "TWEIGHT" : field,
            "SECTION" => "SECTION",
            "CATEGORY" => "CATEGORY",
            _ => throw new ArgumentException("This item field has no lookup list.")
        };
        if (prefix.Length > 60)
        {
            throw new ArgumentException("Use at most sixty search characters.");
        }
        // A department filter is only accepted with SECTION and a positive ID. For example,
        // SECTION with department 0, or DPTO with department 5, throws.
        if (department is not null && (field != "SECTION" || department.Value <= 0))
        {
            throw new ArgumentException("A section filter requires a valid department.");
        }
        await using var db = NewConnection(main);
        await db.OpenAsync(cancellation);
        await using var tx = db.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion });
        string sql = field switch
        {
            "DPTO" => "SELECT FIRST 100 ID,DESCRIP,FOODSTAMP,WIC,TAX1,TAX2,TAX3,TAX4,TAX5,KITCHEN1,KITCHEN2,TAX_TABLE FROM DPTO WHERE UPPER(DESCRIP) CONTAINING @query ORDER BY DESCRIP,ID",
            "SECTION" => "SELECT FIRST 100 S.ID,S.DESCRIP,D.FOODSTAMP,D.WIC,D.TAX1,D.TAX2,D.TAX3,D.TAX4,D.TAX5,D.KITCHEN1,D.KITCHEN2,S.DPTO,S.MARKUPDEF,D.TAX_TABLE FROM SECTION S JOIN DPTO D ON D.ID=S.DPTO WHERE UPPER(S.DESCRIP) CONTAINING @query" + (department is null ? "" : " AND S.DPTO=@department") + " ORDER BY S.DESCRIP,S.ID",
            "MIX" => "SELECT FIRST 100 CODIGO,NOTE FROM MIXMATCH WHERE UPPER(NOTE) CONTAINING @query ORDER BY NOTE,CODIGO",
            _ => $"SELECT FIRST 100 ID,DESCRIP FROM {table} WHERE UPPER(DESCRIP) CONTAINING @query ORDER BY DESCRIP,ID"
        };
        // The condition from CatalogArchive.Active is placed in front of the single " ORDER BY "
        // in the query. Sections pass alias "S" because their query joins DPTO, which has the same
        // column names.
        if (field is "DPTO" or "SECTION" or "CATEGORY" or "FAMILY" or "VENDOR" or "SELECTION")
        {
            string arctive = await CatalogArchive.Active(db, tx, table, field == "SECTION" ? "S" : "", cancellation);
            sql = sql.Replace(" ORDER BY ", " AND " + arctive + " ORDER BY ", StringComparison.Ordinal);
        }
        await using var command = new FbCommand(sql, db, tx) { CommandTimeout = 5 };
        // The text is trimmed and upper-cased to match UPPER(...) CONTAINING. The sixty-character
        // limit is checked before trimming.
        command.Parameters.Add("@query", FbDbType.VarChar, 60).Value = prefix.Trim().ToUpperInvariant();
        if (department is not null)
        {
            command.Parameters.Add("@department", FbDbType.Integer).Value = department.Value;
        }
        var values = new List<CatalogItemChoice>();
        await using (var reader = await command.ExecuteReaderAsync(cancellation))
        {
        while (await reader.ReadAsync(cancellation))
        {
            IReadOnlyDictionary<string, string>? controls = null;
            if (field is "DPTO" or "SECTION")
            {
                var settings = new Dictionary<string, string>(StringComparer.Ordinal);
                // These names are read by position from column 2 onward. KITCHEN reads KITCHEN1
                // (column 9) and BAR reads KITCHEN2 (column 10).
                string[] names = ["FOODSTAMP", "WIC", "TAX1", "TAX2", "TAX3", "TAX4", "TAX5", "KITCHEN", "BAR"];
                for (int index = 0; index < names.Length; index++)
                {
                    settings[names[index]] = Convert.ToInt32(reader.GetValue(index + 2), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                }
                if (field == "SECTION")
                {
                    settings["DPTO"] = reader.GetInt32(11).ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    // Department rows record section "0", while section rows record their owning
                    // department.
                    settings["SECTION"] = "0";
                }
                // TAX_TABLE is column 13 in the section query and column 11 in the department
                // query. A null value becomes "0".
                settings["TAX_TABLE"] = reader.IsDBNull(field == "SECTION" ? 13 : 11) ? "0" : Convert.ToInt32(reader.GetValue(field == "SECTION" ? 13 : 11), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                controls = settings;
            }
            // Markup exists only in the section query (column 12); every other field gets 0.
            values.Add(new(reader.GetInt32(0), reader.GetString(1).Trim(), controls, field == "SECTION" ? reader.GetDecimal(12) : 0m));
        }
        }
        return values;
    }

    /// <summary>
    /// Returns the ID of a saved paid-out row that matches the record in full, or null when no row
    /// has this description or ID.
    /// </summary>
    private async Task<int?> FindSavedPaidOut(FbConnection db, FbTransaction tx, PaidOutRecord record, CancellationToken cancellation)
    {
        PaidOutRequest request = record.Request;
        await using var command = new FbCommand("SELECT FIRST 2 ID,DESCRIP,IDDPTO,DPTO,IDVENDOR,VENDOR,AMOUNT,XDATE,XTIME,CASH,VCHECK,INVOICE FROM PAIDOUT WHERE DESCRIP=@memo OR ID=@id", db, tx) { CommandTimeout = 5 };
        command.Parameters.Add("@memo", FbDbType.VarChar, 100).Value = request.Description;
        // With no database ID yet, the value 0 is used, so in practice only the description can
        // match.
        command.Parameters.Add("@id", FbDbType.Integer).Value = record.DatabaseId ?? 0;
        int? id = null;
        await using (var reader = await command.ExecuteReaderAsync(cancellation))
        {
        if (await reader.ReadAsync(cancellation))
        {
            int existing = reader.GetInt32(0);
            // Any differing detail throws a conflict. Cash must equal the amount, VCHECK must be
            // zero and INVOICE blank. The time is compared as HH:mm:ss text. A second row also
            // throws, for example when the description and the ID match two different rows.
            if (existing <= 0 || (record.DatabaseId is not null && record.DatabaseId != existing) || reader.GetString(1).TrimEnd() != request.Description || reader.GetInt32(2) != request.Department.Id || reader.GetString(3).TrimEnd() != request.Department.Name || reader.GetInt32(4) != request.Vendor.Id || reader.GetString(5).TrimEnd() != request.Vendor.Name || reader.GetDecimal(6) != request.Amount || reader.IsDBNull(7) || reader.GetDateTime(7).Date != request.At.Date || reader.GetString(8).Trim() != request.At.ToString("HH:mm:ss", CultureInfo.InvariantCulture) || reader.GetDecimal(9) != request.Amount || reader.GetDecimal(10) != 0m || reader.GetString(11).Trim().Length != 0 || await reader.ReadAsync(cancellation))
            {
                throw new SaleConflictException("The paid-out receipt ID or operation description has different saved details. Review it before continuing.");
            }
            id = existing;
        }
        }
        return id;
    }
}
