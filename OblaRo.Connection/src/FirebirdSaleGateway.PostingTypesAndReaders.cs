/*
 * Defines private wrapper types and static helpers for a partial gateway class that works with a
 * Firebird database. The posting and lease wrappers each hold a connection and a transaction and
 * dispose both together. The formatting helpers check values against their field limits before
 * building a typed parameter, and build a plain-text fingerprint of a row. The reader helpers turn
 * DBNull into an empty string, zero or false, trim the text, and throw only where a missing value
 * can't be allowed.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway :
    IAccountPaymentGateway, ICatalogItemGateway, ICommercialCloseGateway, ICommercialSaleGateway,
    IPaidOutGateway, ICommercialRecoveryGateway, ILegacyNamedOrderGateway, IStationMaintenanceGateway
{
    private sealed record InventoryLock(IReadOnlyDictionary<int, decimal> Balances, IReadOnlySet<int> Omitted);
    private sealed class PostingTransaction(FbConnection db, FbTransaction tx) : ICommercialPostingTransaction
    {
        /// <summary>
        /// Set before the await, so a second call throws even if the first commit failed; a commit
        /// on this object is never retried.
        /// </summary>
        private bool attempted;
        public async Task CommitAsync()
        {
            if (attempted) throw new InvalidOperationException("The transaction commit cannot be sent twice.");
            attempted = true;
            try
            {
                await tx.CommitAsync();
            }
            catch (FbException)
            {
                // A driver failure during commit is rethrown as IOException, and because attempted
                // is already true, the caller can't retry through this object.
                throw new IOException("The server confirmation was interrupted. Review this receipt before any further posting.");
            }
        }
        public async ValueTask DisposeAsync()
        {
            // The nested usings dispose the transaction first, then the connection it runs on.
            await using (db)
                await using (tx) { }
        }
    }
    private sealed class ReviewLease(FbConnection db, FbTransaction tx, CommercialPostingReview review) : ICommercialReviewLease
    {
        public CommercialPostingReview Review { get; } = review;
        public async ValueTask DisposeAsync()
        {
            await using (db)
                await using (tx) { }
        }
    }
    private sealed record PlacementPlan(
        RestaurantCatalogPlacement Placement,
        Dictionary<string, List<string[]>> Before,
        Dictionary<string, List<string[]>> After);

    internal sealed record QueuedPartReceipt(DateTimeOffset CommittedAt, FinancialApplyReport Report);

    private sealed class ConfirmedQueueTransaction(FbConnection db, FbTransaction tx) : ICommercialPostingTransaction
    {
        /// <summary>
        /// Commit does no work here, so callers can use the shared interface while this wrapper
        /// only releases resources on disposal.
        /// </summary>
        public Task CommitAsync() => Task.CompletedTask;
        public async ValueTask DisposeAsync()
        {
            await using (db)
                await using (tx) { }
        }
    }

    private sealed record ActiveStationReceipt(StationDeviceSnapshot Snapshot, ReceiptDevice Device)
    {
        public int Station => Snapshot.Station;
    }

    internal static bool SameCanonicalItem(CatalogItem item, CatalogItem expected) =>
        CatalogItemRules.Fingerprint(item) == CatalogItemRules.Fingerprint(expected);
    /// <summary>
    /// Always two decimals with a dot and no group separator, for example 1234.5m gives "1234.50".
    /// </summary>
    internal static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// A null date gives an empty string; otherwise month/day/year in the invariant culture.
    /// </summary>
    internal static string ExpirationSql(DateTime? value) => value?.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) ?? "";
    private static string Text(int index, ref JsonReader reader) =>
        reader.reader.IsDBNull(index) ? "" : Convert.ToString(reader.reader.GetValue(index), CultureInfo.InvariantCulture)!.Trim();
    private static string Text(int i, ref RecordReader r) =>
        r.r.IsDBNull(i) ? "" : Convert.ToString(r.r.GetValue(i), CultureInfo.InvariantCulture)!.Trim();
    private static string Text(int n, ref MoneyReader r) => r.r.IsDBNull(n) ? "" : Convert.ToString(r.r.GetValue(n))!.Trim();
    internal static SaleSqlValue FirebirdVarCharSql(string key, string value, int size)
    {
        // Rejects text longer than the column size or containing a NUL character, for example an
        // 11-character value for size 10.
        if (value.Length > size || value.Contains('\0')) throw new InvalidOperationException("An eWIC value exceeds the existing database field.");
        return new(key, FbDbType.VarChar, value, size, 0, 0);
    }
    internal static SaleSqlValue FirebirdWicNumericSql(string key, decimal value)
    {
        // The value must be in the range 0 to 9999999999.99, which fits ten integer digits plus
        // two decimals, and must not change when passed through Pos01Calculator.Numeric at two
        // places.
        if (value < 0m || value > 9999999999.99m || value != Pos01Calculator.Numeric(value, 2))
            throw new InvalidOperationException("An eWIC amount exceeds the existing database field.");
        return new(key, FbDbType.Decimal, value, 0, 12, 2);
    }
    /// <summary>
    /// Joins the values with the U+001F separator, so [null, 2.50m, "A"] gives "&lt;NULL&gt;",
    /// "2.5" and "A" joined by it; G29 drops trailing zeros, so 2.50 and 2.5 match.
    /// </summary>
    internal static string FinancialFingerprint(IEnumerable<object?> values) =>
        string.Join("\u001f", values.Select(v => v switch
        {
            null or DBNull => "<NULL>",
            DateTime value => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            string value => value,
            _ => Convert.ToDecimal(v, CultureInfo.InvariantCulture).ToString("G29", CultureInfo.InvariantCulture),
        }));

    /// <summary>
    /// Trims only the end, so leading spaces are kept, unlike the overloads that use Trim.
    /// </summary>
    private static string Text(int n, ref IsqlRecordReader r) =>
        r.r.IsDBNull(n) ? "" : r.r.GetString(n).TrimEnd();

    private static void Param(string p, string value, int size, ref SaveCommand a) =>
        a.save.Parameters.Add(p, FbDbType.VarChar, size).Value = value;

    private static string Text(int index, ref CloseClosureRecordReader a)
    {
        return a.reader.IsDBNull(index)
            ? ""
            : Convert.ToString(a.reader.GetValue(index), CultureInfo.InvariantCulture)!.Trim();
    }
    /// <summary>
    /// A null or non-numeric value gives 0.
    /// </summary>
    private static int Number(int index, ref CloseClosureRecordReader a) =>
        int.TryParse(Text(index, ref a), out int value) ? value : 0;

    private static string Text(int i, ref StartupReader r) =>
        r.r.IsDBNull(i) ? "" : r.r.GetString(i).Trim();

    /// <summary>
    /// True only when the value converts to exactly 1; null or any other number gives false.
    /// </summary>
    private static bool Bool(int i, ref StationReader r) =>
        !r.r.IsDBNull(i) && Convert.ToInt32(r.r.GetValue(i)) == 1;

    private static string Text(int i, ref TaxReader r) =>
        r.r.IsDBNull(i) ? "" : r.r.GetString(i).Trim();
    /// <summary>
    /// A null value throws instead of taking a default, because the serial printer settings are
    /// required.
    /// </summary>
    private static int Int(int i, ref TaxReader r) =>
        r.r.IsDBNull(i) ? throw new InvalidDataException("The station's serial printer settings are incomplete.") : Convert.ToInt32(r.r.GetValue(i));
}
