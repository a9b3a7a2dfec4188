/*
 * Loads one legacy named order from NTABLE rows whose trimmed BYNAME matches the name and whose
 * SERVICE is 7, using the caller's connection and transaction. Each row becomes a detail line with
 * an id derived from a hash, and every row must agree on order number, date, time and exact name.
 * The row fingerprints form an origin, which is validated before the reader closes. The order then
 * goes through kiosk restoration, and modifiers are restored only when no kiosk snapshot comes
 * back.
 */
using System.Data;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway : IAccountPaymentGateway, ICatalogItemGateway,
    ICommercialCloseGateway, ICommercialSaleGateway, IPaidOutGateway,
    ICommercialRecoveryGateway, ILegacyNamedOrderGateway, IStationMaintenanceGateway
{
    public async Task<LegacyNamedOrder?> GetOriginalOrderAsync(
        string? orderTargetId, string name,
        FbConnection db, FbTransaction tx, bool kitchen, CancellationToken cancellation)
    {
        // A null target falls back to TargetId, and the chosen value is used in both the line ids
        // and the origin.
        string selectedOrderTargetId = orderTargetId ?? TargetId;
        // Names must be 1 to 20 characters with no control characters and no surrounding
        // whitespace, to fit the VarChar(20) parameter.
        if (name.Length is < 1 or > 20
            || name.Any(char.IsControl)
            || name != name.Trim())
            throw new ArgumentException("The original order name is invalid.");
        // Fetching 10001 rows lets the loop detect more than 10000 rows instead of silently
        // cutting them off. Ordering by RDB$DB_KEY keeps line numbers and ids stable between
        // loads.
        await using FbCommand query = new(
            """
            SELECT FIRST 10001 NUMTABLE,ID,BARCODE,DESCRIP,CANT,QTY,COST,COSTEXT,PRICE,PRICEEXT,VPRICE,VPRICEEXT,DISCOUNT,
            TAXABLE,TAXRATE,TAXVALUE,NONVAT,VAT,DEPART,SECTION,CATEGORY,VENDOR,DIVISION,ADDPLUSTAX,PARENT,NPARENT,
            XTIME,XDATE,SERVICE,ORDERS,TAX1,TAX2,TAX3,TAX4,TAX5,BYNAME,TAXABLE1,TAXABLE2,TAXABLE3,TAXABLE4,TAXABLE5,
            TAXRATE1,TAXRATE2,TAXRATE3,TAXRATE4,TAXRATE5,EBT,MULTIQTY
            FROM NTABLE WHERE TRIM(BYNAME)=@name AND SERVICE=7 ORDER BY RDB$DB_KEY
            """, db, tx) { CommandTimeout = 5 };
        query.Parameters.Add("@name", FbDbType.VarChar, 20).Value = name;
        await using var reader = await query.ExecuteReaderAsync(cancellation);
        // Columns are looked up by their position in NamedOrderColumns, so that list's order must
        // match the SELECT list.
        Dictionary<string, int> fields = NamedOrderColumns.Split(',')
            .Select((column, i) => (column, i)).ToDictionary(x => x.column, x => x.i);
        object Value(string column) => reader.GetValue(fields[column]);
        List<DetailLine> lines = [];
        List<string> fingerprints = [];
        int? orders = null;
        DateOnly orderDate = default;
        string orderTime = "";
        while (await reader.ReadAsync(cancellation))
        {
            if (lines.Count == 10000)
                throw new InvalidDataException(
                    "The original order has too many item rows.");
            // An XDATE that is not a DateTime, such as NULL, becomes the default date.
            object value = reader.GetValue(fields["XDATE"]);
            DateOnly date = value is DateTime dateTime
                ? DateOnly.FromDateTime(dateTime) : default;
            if (orders is null)
            {
                orders = (int)reader.GetValue(fields["ORDERS"]);
                orderDate = date;
                orderTime = (string)reader.GetValue(fields["XTIME"]);
            }
            // BYNAME is compared exactly here, so a padded value that matched TRIM in SQL is
            // rejected.
            if (orders != (int)reader.GetValue(fields["ORDERS"])
                || orderDate != date
                || orderTime != (string)reader.GetValue(fields["XTIME"])
                || (string)reader.GetValue(fields["BYNAME"]) != name)
                throw new InvalidDataException(
                    "Different original orders share this name. Resolve them in BackOffice before charging this order.");
            fingerprints.Add(NamedRowFingerprint(
                Enumerable.Range(0, fields.Count).Select(reader.GetValue)));
            // The row index keeps ids distinct for identical rows; for example, two equal rows get
            // ".../0" and ".../1".
            var host = $"{selectedOrderTargetId}/NTABLE/{name}/{fingerprints[^1]}/{lines.Count.ToString(CultureInfo.InvariantCulture)}";
            // The first 16 bytes of the SHA-256 hash become the Guid.
            Guid id = new(SHA256.HashData(Encoding.UTF8.GetBytes(host))[..16]);
            lines.Add(DecodeNamedOrderLine(Value, id, lines.Count + 1, kitchen));
        }
        if (lines.Count == 0) return null;
        LegacyNamedOrderOrigin origin = new(
            selectedOrderTargetId, name, orders.Value, orderDate, orderTime,
            CommercialSaleRules.Fingerprint(fingerprints
                .OrderBy(x => x, StringComparer.Ordinal).ToArray()), lines.Count);
        LegacyNamedOrders.ValidateOrigin(origin);
        // The reader is closed before RestoreKioskOrder runs more commands on the same
        // transaction.
        await reader.CloseAsync();
        var order = await RestoreKioskOrder(
            db, tx, new LegacyNamedOrder(origin, lines.AsReadOnly()), kitchen, cancellation);
        return order.KioskSnapshot is null
            ? order with { Lines = LegacyOrderModifiers.Restore(order.Lines) }
            : order;
    }
}
