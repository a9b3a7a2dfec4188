/*
 * Checks, inside the caller's Firebird transaction, that a catalog item's edited references still
 * point to live rows, and that a linked-record replacement fits the relation table's actual
 * schema. Per-field reference checks run first, then the section-to-department pairing, then the
 * Mix & Match price rule. Each failure raises SaleConflictException with a message meant for the
 * user. The schema check compares the expected column list with the database catalog, then tests
 * every string value against its column's character length.
 */
using System.Globalization;
using OblaRo.Core;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway : IAccountPaymentGateway, ICatalogItemGateway, ICommercialCloseGateway, ICommercialSaleGateway, IPaidOutGateway, ICommercialRecoveryGateway, ILegacyNamedOrderGateway, IStationMaintenanceGateway
{
    private static async Task ValidateCatalogReferencesAsync(CatalogItem item, CatalogItem? before,
        FbConnection db, FbTransaction tx, CancellationToken cancellation)
    {
        foreach (var field in new[] { "DPTO", "SECTION", "CATEGORY", "FAMILY", "VENDOR", "SELECTION", "KDS", "ADDPLUSTAX" })
        {
            // A field is checked only when it differs from before. Department and section are also
            // rechecked whenever CheckSection asks for it, so an unchanged pair is still verified.
            if (!CatalogItemReferenceRules.Changed(item, before, field) &&
                (field is not "DPTO" and not "SECTION" ||
                 !CatalogItemReferenceRules.CheckSection(item, before))) continue;
            // Zero means no reference for the optional fields, so it is accepted. Department and
            // section never take this shortcut and must resolve to an id.
            if (item.Number(field) == 0 && field is not "DPTO" and not "SECTION") continue;
            var resolvedId = CatalogItemReferenceRules.LookupId(item, field) ??
                throw new SaleConflictException("Choose a valid " +
                    CatalogItemRules.Fields.Single(x => x.Name == field).Title.ToLowerInvariant() + ".");
            // The table name comes only from this fixed mapping. Most fields use a table of the
            // same name.
            var table = field switch
            {
                "KDS" => "CONTDEP",
                "ADDPLUSTAX" => "TWEIGHT",
                _ => field
            };
            // Exactly one row must carry the id. A deleted row gives 0 and is rejected, and so is
            // any count above one.
            if (await Count(db, tx, $"SELECT COUNT(*) FROM {table} WHERE ID=@value", resolvedId,
                cancellation) != 1)
                throw new SaleConflictException("The selected " +
                    CatalogItemRules.Fields.Single(x => x.Name == field).Title.ToLowerInvariant() + " is no longer available.");
        }

        if (CatalogItemReferenceRules.CheckSection(item, before))
        {
            await using var validate = new FbCommand("SELECT COUNT(*) FROM SECTION WHERE ID=@id AND DPTO=@department", db, tx);
            // A missing id is sent as NULL, which matches no row, so the count is 0 and the
            // pairing is rejected.
            validate.Parameters.Add("@id", FbDbType.Integer).Value =
                CatalogItemReferenceRules.LookupId(item, "SECTION") ?? (object)DBNull.Value;
            validate.Parameters.Add("@department", FbDbType.Integer).Value =
                CatalogItemReferenceRules.LookupId(item, "DPTO") ?? (object)DBNull.Value;
            if (Convert.ToInt32(await validate.ExecuteScalarAsync(cancellation), CultureInfo.InvariantCulture) != 1)
                throw new SaleConflictException("The selected section no longer belongs to this department.");
        }
        if (CatalogItemReferenceRules.CheckMix(item, before) && item.Number("MIX") != 0)
        {
            // Missing, unpriced or duplicated mix records block the save only when MIX itself was
            // edited, so an untouched stale link does not stop other edits. The price rule below
            // applies either way.
            var protectExisting = CatalogItemReferenceRules.Changed(item, before, "MIX");
            var mix = CatalogItemReferenceRules.LookupId(item, "MIX");
            if (mix is null)
            {
                if (protectExisting)
                    throw new SaleConflictException("Choose a valid Mix & Match.");
            }
            else
            {
                // Reading at most two rows is enough to tell none, one and several matches apart.
                await using var lookup = new FbCommand("SELECT FIRST 2 PRECIO FROM MIXMATCH WHERE CODIGO=@mix", db, tx);
                lookup.CommandTimeout = 5;
                lookup.Parameters.Add("@mix", FbDbType.Integer).Value = mix.Value;
                await using var rows = await lookup.ExecuteReaderAsync(cancellation);
                if (!await rows.ReadAsync(cancellation) || rows.IsDBNull(0))
                {
                    if (protectExisting) throw new SaleConflictException("The selected Mix & Match is no longer available.");
                }
                else
                {
                    var mixPrice = rows.GetDecimal(0);
                    if (await rows.ReadAsync(cancellation))
                    {
                        if (protectExisting)
                            throw new SaleConflictException("The selected Mix & Match is duplicated. Review its catalog record.");
                    }
                    else if (mixPrice != item.Number("PRICE1"))
                        throw new SaleConflictException("Price 1 must match the regular price of the selected Mix & Match (" +
                                                        mixPrice.ToString("0.00", CultureInfo.InvariantCulture) + ").");
                }
            }
        }
    }

    private static async Task ValidateRelationSchemaAsync(CatalogItemRelationsEdit edit,
        FbConnection db, FbTransaction tx, CancellationToken cancellation)
    {
        var relationColumns = (edit.Kind switch
        {
            CatalogItemRelationKind.Promotions => "ID DSTARTING DENDING SPLITPRICE LIMITPUR PRICE MINPUR",
            CatalogItemRelationKind.Vendors => "IDITEM IDVENDOR NAMEVENDOR XDATE COSTVENDOR NOINVOICE BALANCE",
            CatalogItemRelationKind.Modifiers => "IDITEM IDMODIFIER DESCRIP",
            _ => throw new ArgumentException("Choose a supported item relation.")
        }).Split(' ').ToHashSet(StringComparer.Ordinal);
        // Maps each actual column name to its character length, or to null for columns that report
        // no length.
        var snapshotColumns = new Dictionary<string, int?>(StringComparer.Ordinal);
        // The names are trimmed because Firebird stores system names padded with spaces, and
        // untrimmed names would never equal the expected set.
        await using (var schema = new FbCommand(
            "SELECT TRIM(R.RDB$FIELD_NAME),F.RDB$CHARACTER_LENGTH\r\n" +
            "FROM RDB$RELATION_FIELDS R JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME=R.RDB$FIELD_SOURCE\r\n" +
            "WHERE R.RDB$RELATION_NAME=@table", db, tx))
        {
            schema.CommandTimeout = 5;
            schema.Parameters.Add("@table", FbDbType.VarChar, 31).Value = RelationTable(edit.Kind);
            await using (var schemaReader = await schema.ExecuteReaderAsync(cancellation))
            {
                while (await schemaReader.ReadAsync(cancellation))
                    snapshotColumns.Add(RelationText(schemaReader, 0),
                        schemaReader.IsDBNull(1) ? null : RelationInt(schemaReader, 1));
            }
        }
        // Set equality rejects both extra and missing columns, so the rows below are matched
        // against exactly the expected fields.
        if (!relationColumns.SetEquals(snapshotColumns.Keys))
            throw new SaleConflictException(RelationTable(edit.Kind) +
                " has additional or missing fields. Review its schema before replacing linked records.");
        // Only string values are measured. Columns with a null length are skipped by the pattern
        // test.
        foreach (var row in RelationInsertRows(edit.Desired, edit.Kind))
            foreach (var (column, value) in row)
                if (value is string text && snapshotColumns[column] is { } length && text.Length > length)
                    throw new SaleConflictException(RelationTable(edit.Kind) + "." + column +
                        " exceeds this database's text length.");
    }
}
