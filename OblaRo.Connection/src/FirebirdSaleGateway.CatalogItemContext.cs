using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway :
    ICatalogItemGateway,
    ICommercialSaleGateway,
    ICommercialCloseGateway,
    IStationMaintenanceGateway,
    IAccountPaymentGateway,
    IPaidOutGateway,
    ICommercialRecoveryGateway,
    ILegacyNamedOrderGateway
{
    public async Task<CatalogItemContext> ReadCatalogItemContextAsync(CatalogItem? item, CancellationToken cancellation)
    {
        // Each pair maps an item field to the table holding its label; KDS, ADDPLUSTAX and MIX
        // read tables whose names differ from the field.
        var references = new (string Field, string Table)[]
        {
            ("DPTO", "DPTO"), ("SECTION", "SECTION"), ("CATEGORY", "CATEGORY"),
            ("FAMILY", "FAMILY"), ("VENDOR", "VENDOR"), ("SELECTION", "SELECTION"),
            ("KDS", "CONTDEP"), ("ADDPLUSTAX", "TWEIGHT"), ("MIX", "MIXMATCH")
        };
        // When the item carries no reference ids (including a null item) no connection is opened
        // and an empty context with a 0 tax percent is returned.
        if (references.All(reference => CatalogItemReferenceRules.LookupId(item, reference.Field) is null))
            return new CatalogItemContext(new Dictionary<string, string>(), 0m);

        await using var connection = NewConnection(main);
        await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted |
                FbTransactionBehavior.RecVersion,
        });

        // Item-driven reference values: one narrow lookup per populated reference
        // of the item rather than a scan of the whole reference table.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        decimal sectionTaxPercent = 0m;
        foreach (var (field, tableName) in references)
        {
            var id = CatalogItemReferenceRules.LookupId(item, field);
            if (id is null) continue;
            // MIX rows are keyed by CODIGO and labelled by NOTE; every other table is keyed by ID
            // and labelled by DESCRIP.
            var column = field == "MIX" ? "NOTE" : "DESCRIP";
            await using var command = new FbCommand(
                "SELECT FIRST 2 " + column + (field == "SECTION" ? ",MARKUPDEF" : "") +
                " FROM " + tableName + " WHERE " + (field == "MIX" ? "CODIGO" : "ID") +
                "=@id", connection, transaction);
            command.CommandTimeout = 5;
            command.Parameters.Add("@id", FbDbType.Integer).Value = id.Value;
            await using var reader = await command.ExecuteReaderAsync(cancellation);
            if (await reader.ReadAsync(cancellation))
            {
                var label = reader.IsDBNull(0) ? null : reader.GetString(0).Trim();
                decimal markup = field == "SECTION" && !reader.IsDBNull(1) ?
                    reader.GetDecimal(1) : 0m;
                // A second row means the id is not unique, so the whole reference is skipped: no
                // label, and for SECTION the tax percent stays 0.
                if (await reader.ReadAsync(cancellation))
                    continue;
                // A NULL label leaves the field out of the dictionary, yet a SECTION row still
                // supplies its markup.
                if (label is not null) values[field] = label;
                if (field == "SECTION") sectionTaxPercent = markup;
            }
        }

        return new CatalogItemContext(values, sectionTaxPercent);
    }

#if LEGACY_SCHEMA // older copy of ReadCatalogItemsPageAsync (FirebirdSaleGateway.CatalogItemsPage.cs); nothing calls it
    public async Task<CatalogItemSearchPage> SearchCatalogItemsAsync(
        string? query, int page, CatalogItemSearch mode, CancellationToken cancellation)
    {
        var sql = CatalogSearchSql.Build(query, page, mode);
        await using var connection = NewConnection(main);
        await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.Concurrency |
                FbTransactionBehavior.Wait,
        });
        // The count and the page share one concurrency snapshot, so the total matches the rows
        // that were paged even while writes go on.
        try
        {
            await using var total = new FbCommand(sql.CountText, connection, transaction);
            total.CommandTimeout = 5;
            sql.AddParameters(total);
            var count = Convert.ToInt64(await total.ExecuteScalarAsync(cancellation));

            await using var command = new FbCommand(sql.PageText, connection, transaction);
            command.CommandTimeout = 5;
            sql.AddParameters(command);
            var items = new List<CatalogItemSummary>();
            await using var reader = await command.ExecuteReaderAsync(cancellation);
            while (await reader.ReadAsync(cancellation))
            {
                // Columns 0, 1 and 3 are read without a NULL check, so the page query must never
                // return NULL there.
                items.Add(new CatalogItemSummary(
                    reader.GetString(0).Trim(),
                    reader.GetString(1).Trim(),
                    reader.GetDecimal(2),
                    reader.GetString(3)));
            }
            return new CatalogItemSearchPage(items, count, sql.Normalized, sql.Page,
                sql.PageSize);
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }

#endif
}
