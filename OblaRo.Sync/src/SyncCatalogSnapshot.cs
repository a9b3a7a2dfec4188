/*
 * Turns one validated catalog queue envelope into an ordered list of SyncLogRecord actions built
 * from the current Firebird rows. Requests maps the envelope's item change or maintenance parts to
 * table, key, id and action tuples. ReadAsync then reads each tuple inside one read-only,
 * read-committed transaction that holds protected read locks on every requested table, so all rows
 * come from the same committed state. Each row becomes an XML payload through Xml, and DELETE or
 * REPLACE requests emit a WHERE-only delete first. Ambiguous identities, missing rows or oversized
 * payloads throw SyncReviewException, so no partial list is returned.
 */
using System.Collections;
using System.Globalization;
using System.Security;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Sync;

/// <summary>Converts one committed catalog queue envelope into legacy replication actions.</summary>
public sealed class SyncCatalogSnapshot(SyncRuntimeConfiguration configuration)
{
    /// <summary>
    /// Set above the 1000-row REPLACE cap checked in the read loop, so an oversized group yields
    /// its 1001st row and is rejected instead of being silently cut off.
    /// </summary>
    private const int CatalogScanLimit = 1002;

    public async Task<IReadOnlyList<SyncLogRecord>> ReadAsync(CatalogQueueEnvelope envelope, int assigned,
        CancellationToken cancellation)
    {
        CatalogQueueRules.Validate(envelope);
        // Requests are built before the connection opens, so an unsupported relation or placement
        // fails without touching the database.
        IReadOnlyList<Request> requests = Requests(envelope, assigned);
        await using FbConnection db = SyncFirebird.Connection(configuration, "DB");
        await db.OpenAsync(cancellation);
        // Wait with a five-second timeout means a conflicting lock on any listed table delays the
        // read for at most five seconds before the transaction start fails.
        FbTransactionOptions options = new()
        {
            TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted |
                                  FbTransactionBehavior.RecVersion | FbTransactionBehavior.Wait,
            WaitTimeout = TimeSpan.FromSeconds(5),
            LockTables = requests.Select(x => x.Table).Distinct().ToDictionary(x => x,
                _ => FbTransactionBehavior.LockRead | FbTransactionBehavior.Protected)
        };
        await using FbTransaction tx = db.BeginTransaction(options);
        List<SyncLogRecord> records = [];
        int characters = 0;
        foreach (Request request in requests)
        {
            // This WHERE text is carried inside the emitted records as literal text, so values are
            // written inline rather than as parameters.
            string where = "WHERE " + request.Key + "=" + request.Id.ToString(CultureInfo.InvariantCulture);
            // Qualifiers are appended in a fixed order: NUMCLI, then TIPO, then NUMFAC, with
            // single quotes in the invoice doubled. For example, key NUMCLI=42 with an invoice
            // gives "WHERE NUMCLI=42 AND TIPO=… AND NUMFAC='A''1'".
            string qualifier = (request.Customer is { } customer ? " AND NUMCLI=" + customer.ToString(CultureInfo.InvariantCulture) : "") +
                               (request.DocumentType is { } type ? " AND TIPO=" + type.ToString(CultureInfo.InvariantCulture) : "") +
                               (request.Invoice is { } invoice ? " AND NUMFAC='" + invoice.Replace("'", "''", StringComparison.Ordinal) + "'" : "");
            // For example, ITEMS_MODI with IDITEM 7 and child 3 gives "WHERE IDITEM=7 AND
            // IDMODIFIER=3". Any other table carrying a child id is rejected.
            if (request.RestaurantChildId is { } childId)
            {
                string column = request.Table switch { "ITEMS_MODI" => "IDMODIFIER", "TOMODIFIER" => "IDMENU", _ =>
                    throw new SyncReviewException("Unsupported restaurant association identity.") };
                qualifier += " AND " + column + "=" + childId.ToString(CultureInfo.InvariantCulture);
            }
            where += qualifier;

            // An item delete becomes a soft delete only when ITEMS has a DELETED column and the
            // row still exists.
            if (request.Table == "ITEMS" && request.Action == "DELETE" && (await SyncFirebird.ColumnsAsync(db, tx,
                    request.Table, cancellation)).Any(x => x.Name == "DELETED"))
            {
                await using FbCommand archive = SyncFirebird.Command(db, tx, "SELECT \"DELETED\" FROM ITEMS WHERE ID=@id");
                archive.Parameters.AddWithValue("@id", request.Id);
                object? value = await archive.ExecuteScalarAsync(cancellation);
                // ExecuteScalarAsync returns null when no row matches, so a row that is physically
                // gone falls through to the plain DELETE record below.
                if (value is not null)
                {
                    // An existing row must already be marked 1; NULL or any other value means the
                    // archive was not committed and stops the whole batch.
                    if (value is DBNull || Convert.ToInt32(value) != 1)
                        throw new SyncReviewException("The product archive is not confirmed.");
                    records.Add(new SyncLogRecord("ITEMS", "UPDATE", "<DELETED>1</DELETED><WHERE>" + where + "</WHERE>"));
                    continue;
                }
            }
            // REPLACE also starts with a delete of the whole group, so the INSERT records that
            // follow rebuild it from scratch.
            if (request.Action is "DELETE" or "REPLACE")
                records.Add(new SyncLogRecord(request.Table, "DELETE", "<WHERE>" + where + "</WHERE>"));
            if (request.Action == "DELETE") continue;

            IReadOnlyList<SyncColumn> described = await SyncFirebird.ColumnsAsync(db, tx, request.Table, cancellation);
            // Computed columns are never sent, and SETUP and STATION also drop their RESTCFG_ and
            // QR_ columns from the payload.
            SyncColumn[] columns = described.Where(x => !x.Computed && (request.Table is not ("SETUP" or "STATION") ||
                                                                        (!x.Name.StartsWith("RESTCFG_", StringComparison.Ordinal) &&
                                                                         !x.Name.StartsWith("QR_", StringComparison.Ordinal)))).ToArray();
            // The key column must be among the sent columns, otherwise the receiving side could
            // not match the row.
            if (columns.All(x => x.Name != request.Key)) throw new SyncReviewException("The replication identity field is missing.")
                { Table = request.Table, Field = request.Key };
            // The id is bound as a parameter, while the qualifier reuses the literal text built
            // above, so the same rows are selected that the WHERE in the records names.
            await using FbCommand command = SyncFirebird.Command(db, tx,
                "SELECT FIRST " + CatalogScanLimit.ToString(CultureInfo.InvariantCulture) + " " + string.Join(",", columns.Select(x => SyncFirebird.Quote(x.Name))) + " FROM " +
                SyncFirebird.Quote(request.Table) + " WHERE " + SyncFirebird.Quote(request.Key) + "=@id" + qualifier);
            command.Parameters.Add("@id", FbDbType.Integer).Value = request.Id;
            await using FbDataReader reader = await command.ExecuteReaderAsync(cancellation);
            int count = 0;
            while (await reader.ReadAsync(cancellation))
            {
                // REPLACE accepts up to 1000 rows and every other action exactly one. A second row
                // for an UPDATE, or a 1001st row for a REPLACE, throws.
                if (++count > (request.Action == "REPLACE" ? 1000 : 1))
                    throw new SyncReviewException("The replication row identity is ambiguous or its group is too large.") { Table = request.Table };
                List<KeyValuePair<string, object?>> fields = [];
                for (int i = 0; i < columns.Length; i++)
                    fields.Add(new KeyValuePair<string, object?>(columns[i].Name, reader.IsDBNull(i) ? null : reader.GetValue(i)));
                // Only UPDATE payloads embed the WHERE; INSERT and REPLACE rows carry just the
                // field values.
                string xml = Xml(fields, request.Action == "UPDATE" ? where : null);
                characters += xml.Length;
                // A single payload may reach 1,000,000 characters and the whole batch 8,000,000.
                // For example, nine rows of 900,000 characters each fail on the ninth, at
                // 8,100,000.
                if (xml.Length > 1_000_000 || characters > 8_000_000)
                    throw new SyncReviewException("The replication snapshot exceeds its bounded memory budget.") { Table = request.Table };
                records.Add(new SyncLogRecord(request.Table, request.Action == "REPLACE" ? "INSERT" : request.Action, xml));
            }
            // A REPLACE that finds no rows is valid and leaves only the DELETE, which empties the
            // group.
            if (count == 0 && request.Action != "REPLACE")
                throw new SyncReviewException("The committed maintenance row is no longer available for replication.") { Table = request.Table };
        }
        return records;
    }

    /// <summary>
    /// Builds one element per field in the given order and appends an escaped WHERE element when
    /// where is not null.
    /// </summary>
    public static string Xml(IEnumerable<KeyValuePair<string, object?>> fields, string? where)
    {
        string body = string.Concat(fields.Select(field =>
        {
            string name = SyncFirebird.Identifier(field.Key);
            // For example, true gives "1", and a DateTime gives month/day/year with 24-hour time.
            string text = field.Value switch
            {
                null or DBNull => "",
                bool value => value ? "1" : "0",
                DateTime value => value.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                TimeSpan value => value.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture),
                // Binary source columns have no documented text representation. Fail
                // closed rather than persisting provider-specific base64, bytes, or type
                // names as if a legacy client had confirmed the source value.
                byte[] => throw new SyncReviewException("Binary content requires a separate replication format.") { Field = name },
                IFormattable value => value.ToString(null, CultureInfo.InvariantCulture),
                _ => field.Value.ToString() ?? ""
            };
            // Device protocol fields keep their leading spaces; other values are trimmed on both sides.
            string protocol = StationDeviceSettings.Fields.Any(f => f.Column == name && f.Protocol)
                ? text.TrimEnd(' ') : text.Trim();
            // Every field except SNPAX is upper-cased after trimming, so " cola " becomes
            // "<DESCRIP>COLA</DESCRIP>".
            string shown = name == "SNPAX" ? protocol : protocol.ToUpperInvariant();
            return $"<{name}>{SecurityElement.Escape(shown)}</{name}>";
        }));
        // The WHERE text is escaped like field values, so the quotes and comparison text in it
        // survive as XML content.
        return body + (where is null ? "" : "<WHERE>" + SecurityElement.Escape(where) + "</WHERE>");
    }

    public sealed record Request(string Table, string Key, int Id, string Action)
    {
        public int? Customer { get; init; }

        public int? DocumentType { get; init; }

        public string? Invoice { get; init; }

        public int? RestaurantChildId { get; init; }
    }

    /// <summary>
    /// Returns requests in the order they must be replayed. An item change yields a set of requests
    /// chosen by which part is present; a maintenance envelope may add several groups.
    /// </summary>
    public static IReadOnlyList<Request> Requests(CatalogQueueEnvelope envelope, int assigned)
    {
        List<Request> requests = [];
        if (envelope.Change is { } change)
        {
            // An existing item keeps its own id, and a new item uses the id assigned when the
            // queue entry was committed.
            int itemId = change.Before?.Id ?? assigned;
            // Only the first present part among inventory, barcodes, relations and family prices
            // is used; if none is present, the change is treated as a plain item edit.
            if (change.Inventory is not null)
            {
                requests.Add(new Request("ITEMS_BAL", "ID", itemId, "UPDATE"));
                requests.Add(new Request("ITEMS_ADJ", "ID", itemId, "UPDATE"));
            }
            else if (change.Barcodes is not null)
            {
                requests.Add(new Request("ITEMS_AUX", "ID", itemId, "REPLACE"));
            }
            else if (change.Relations is { } relations)
            {
                requests.Add(relations.Kind switch
                {
                    CatalogItemRelationKind.Promotions => new Request("ITEMS_SPECIAL", "ID", itemId, "REPLACE"),
                    CatalogItemRelationKind.Vendors => new Request("ITEMS_IVENDOR", "IDITEM", itemId, "REPLACE"),
                    CatalogItemRelationKind.Modifiers => new Request("ITEMS_MODI", "IDITEM", itemId, "REPLACE"),
                    _ => throw new SyncReviewException("Unsupported replication relation.")
                });
            }
            else if (change.FamilyPrices is { } prices)
            {
                // Price controls arrive in the committed envelope after validation.
                // Replicate the exact validated rows, not only the selected anchor.
                requests.AddRange(prices.Before.Select(x => new Request("ITEMS", "ID", x.Id, "UPDATE")));
            }
            else
            {
                // For example, Delete wins over Before, so a delete of an existing item emits
                // DELETE, never UPDATE.
                requests.Add(new Request("ITEMS", "ID", itemId, change.Delete ? "DELETE" : change.Before is null ? "INSERT" : "UPDATE"));
                // A new item with initial stock also re-reads its balance row after the ITEMS row.
                if (change.InitialStock is not null) requests.Add(new Request("ITEMS_BAL", "ID", itemId, "UPDATE"));
            }
        }
        else if (envelope.Maintenance is { } maintenance)
        {
            if (maintenance.RestaurantCatalog is { } placement)
            {
                // The placement is validated again here because this method is public and can be
                // called without ReadAsync.
                placement.Validate();
                requests.Add(placement.Action switch
                {
                    RestaurantCatalogAction.ShowDepartment => new Request("DPTO", "ID", placement.SubjectId, "UPDATE"),
                    RestaurantCatalogAction.ShowSection => new Request("SECTION", "ID", placement.SubjectId, "UPDATE"),
                    RestaurantCatalogAction.MoveItem => new Request("ITEMS", "ID", placement.SubjectId, "UPDATE"),
                    RestaurantCatalogAction.LinkModifierClass => new Request("ITEMS_MODI", "IDITEM", placement.ParentItemId,
                        "INSERT") { RestaurantChildId = placement.SubjectId },
                    RestaurantCatalogAction.AddModifierItem => new Request("TOMODIFIER", "CODMENU", placement.ModifierClassId,
                        "INSERT") { RestaurantChildId = placement.SubjectId },
                    _ => throw new SyncReviewException("Unsupported restaurant catalog placement.")
                });
            }
            // The account payment group is independent of the restaurant placement, so both can
            // appear in one envelope.
            if (maintenance.AccountPayment is { } account)
            {
                // The payment row is replaced whole; each allocated invoice row is
                // identified by its customer, document type and NUMFAC.
                requests.Add(new Request("DETFACLI", "NUMREC", assigned, "REPLACE")
                {
                    Customer = account.Account.CustomerId,
                    DocumentType = (int)AccountDocumentType.Payment
                });
                // Each allocation uses NUMCLI as the key with the customer id, so the invoice
                // number and type in the qualifier are what single out one row.
                requests.AddRange(account.Allocations.Select(a => new Request("DETFACLI", "NUMCLI", account.Account.CustomerId, "UPDATE")
                {
                    Invoice = a.Invoice.Number,
                    DocumentType = (int)AccountDocumentType.Invoice
                }));
                // The customer balance is re-read last, after the payment and invoice rows it
                // summarises.
                requests.Add(new Request("CUSTOMER_BAL", "ID", account.Account.CustomerId, "UPDATE"));
            }
            // Loyalty, zero price and station settings form one chain: only the first present part
            // adds a request.
            if (maintenance.Loyalty is { } loyalty)
                requests.Add(new Request("LOYALTY_CUS", "ID", assigned, loyalty.Before is null ? "INSERT" : "UPDATE"));
            else if (maintenance.ZeroPrice is { } zero)
                requests.Add(new Request("ITEMS", "ID", zero.ItemId, "UPDATE"));
            else if (maintenance.JalreraAddress is not null || maintenance.DeviceSettings is not null)
                requests.Add(new Request("STATION", "ID", maintenance.Station, "UPDATE"));
        }
        return requests;
    }
}
