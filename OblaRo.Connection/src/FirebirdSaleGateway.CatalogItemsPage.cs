/*
 * Reads one ten-row page of catalog items matching a search, from the main Firebird database
 * inside a read-only, read-committed transaction. The SQL joins a filter and order produced for
 * the query and mode with an active-catalog condition. One extra row is fetched so the caller can
 * tell whether a further page exists.
 */
using OblaRo.Core;
using FirebirdSql.Data.FirebirdClient;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.ExceptionServices;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway : IAccountPaymentGateway, ICatalogItemGateway, ICommercialCloseGateway, ICommercialSaleGateway, IPaidOutGateway, ICommercialRecoveryGateway, ILegacyNamedOrderGateway, IStationMaintenanceGateway {

  public async Task<CatalogItemSearchPage> ReadCatalogItemsPageAsync(string query,
      CatalogItemSearch mode, int page, CancellationToken cancellation = default) {
    // Trimming happens before the length check, so surrounding spaces do not count toward the
    // 60-character limit.
    query = query.Trim().ToUpperInvariant();
    // Capping page at int.MaxValue / 10 keeps page * 10 from overflowing below.
    if (query.Length > 60 || page is < 0 or > (int.MaxValue / 10))
      throw new ArgumentException("The item search or page is invalid.");
    var search = CatalogSearchSql.Create(query, mode);
    await using var db = NewConnection(main);
    await db.OpenAsync(cancellation);
    await using var tx = db.BeginTransaction(new FbTransactionOptions {
      TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion
    });
    // For example, page 3 skips 30 rows.
    var skip = page * 10;
    var skipText = skip.ToString(System.Globalization.CultureInfo.InvariantCulture);
    var flt = search.Predicate;
    var catalog = await CatalogArchive.Active(db, tx, "ITEMS", "i", cancellation);
    // FIRST 11 asks for one row beyond the page size. Only the integer skip is inlined as text,
    // while search values are bound as parameters.
    await using var cmd = new FbCommand(
      $"SELECT FIRST 11 SKIP {skipText} " +
      "i.ID,i.BARCODE,i.DESCRIP,i.PRICE1,i.DPTO,i.SECTION,(SELECT B.BALANCE FROM ITEMS_BAL B WHERE B.ID=i.ID),i.REFERENCE,i.CASECOST,i.MARKUPDEF,i.COST " +
      "FROM ITEMS i WHERE (" + flt + ") AND " + catalog +
      " ORDER BY " + search.Order, db, tx) { CommandTimeout = 10 };
    foreach (var (nm, val) in search.Parameters)
      cmd.Parameters.AddWithValue("@" + nm, val);
    var rows = new List<CatalogItemSummary>();
    await using (var reader = await cmd.ExecuteReaderAsync(cancellation)) {
      while (await reader.ReadAsync(cancellation))
        rows.Add(new CatalogItemSummary(reader.GetInt32(0), reader.GetString(1).Trim(),
          reader.GetString(2).Trim(), reader.GetDecimal(3), reader.GetInt32(4), reader.GetInt32(5),
          reader.IsDBNull(6) ? 0m : reader.GetDecimal(6),
          reader.IsDBNull(7) ? "" : reader.GetString(7).Trim(),
          reader.IsDBNull(8) ? null : reader.GetDecimal(8),
          reader.IsDBNull(9) ? null : reader.GetDecimal(9),
          reader.IsDBNull(10) ? null : reader.GetDecimal(10)));
    }
    // If 11 rows come back, the first 10 are returned and the more-pages flag is true.
    return new CatalogItemSearchPage(rows.Take(10).ToArray(), rows.Count > 10);
  }
}
