using System.Text.Json;
using Microsoft.Data.Sqlite;
using OblaRo.Core;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore
{
    /// <summary>Connection and sale that a receipt outcome is read for.</summary>
    private record struct CommercialState(SqliteConnection db, Guid saleId);

    /// <summary>
    /// Runs one cashier-initiated change for a station in a single write transaction. Nothing is
    /// committed when the change throws.
    /// </summary>
    private T ExecuteCommercialUserWrite<T>(int station, string operation,
        Func<SqliteConnection, SqliteTransaction, T> write)
    {
        if (station is < 1 or > 99)
            throw new ArgumentOutOfRangeException(nameof(station), $"{operation} needs a station from 1 to 99.");
        using SqliteConnection db = Open();
        using SqliteTransaction tx = db.BeginTransaction();
        T result = write(db, tx);
        tx.Commit();
        return result;
    }

    /// <summary>
    /// True when the separately quoted parts add up exactly to the combined quote.
    /// </summary>
    private static bool Same(SaleTotals combined, IEnumerable<SaleTotals> parts)
    {
        var list = parts.ToArray();
        return list.Sum(x => x.Subtotal) == combined.Subtotal && list.Sum(x => x.Tax) == combined.Tax &&
            list.Sum(x => x.Discount) == combined.Discount && list.Sum(x => x.Deposit) == combined.Deposit &&
            list.Sum(x => x.Total) == combined.Total;
    }

    /// <summary>
    /// Kitchen payment state of a Guest-split check: "Paid" when every member check of the group
    /// is paid, "Unpaid" when none is, otherwise "Partial".
    /// </summary>
    private static string ReadGuestGroupKitchenPaymentState(
        SqliteConnection db, SqliteTransaction? tx, SaleSnapshot source, RestaurantGuestPaymentGroup group)
    {
        RestaurantGuestPaymentGroups.Validate(group);
        var paid = new Dictionary<Guid, bool>();
        using (var command = Command(db, tx,
            "SELECT order_id,state,payload FROM named_order WHERE station=$station AND order_id IN (SELECT value FROM json_each($members))",
            ("$station", source.Header.Station),
            ("$members", JsonSerializer.Serialize(group.MemberOrderIds.Select(x => x.ToString())))))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                var member = JsonSerializer.Deserialize<SaleSnapshot>(reader.GetString(2))
                    ?? throw new InvalidDataException("A Guest check is unavailable.");
                if (member.Header.GuestPaymentGroup is not { } saved || !RestaurantGuestPaymentGroups.SameOrigin(group, saved)
                    || member.Header.Order?.Id.ToString() != reader.GetString(0))
                    throw new InvalidDataException("The Guest check identity changed.");
                paid[member.Header.Order.Id] = reader.GetString(1) == "Completed";
            }
        // The source check counts as paid once it is settled, even before its order row is
        // written as Completed.
        if (source.Header.Order is { } current && group.MemberOrderIds.Contains(current.Id))
            paid[current.Id] = source.Header.CompletedAt is not null ||
                source.Header.Status is "CashSettled" or "TenderSettled" or "Paid";
        int count = group.MemberOrderIds.Count(id => paid.TryGetValue(id, out var value) && value);
        return count == group.MemberOrderIds.Count ? "Paid" : count == 0 ? "Unpaid" : "Partial";
    }
}

public sealed partial class SqliteSaleStore
{
    /// <summary>
    /// Kitchen print work of a station that is due: Pending rows whose retry time has come, and
    /// Started rows, which the caller moves to review. Oldest first; the saved destination and
    /// bytes are returned once BeginRestaurantPrint has fixed them.
    /// </summary>
    public IReadOnlyList<RestaurantPrintWork> ReadRestaurantPrintWork(int station, int maximum)
    {
        if (maximum is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(maximum));
        using var db = Open();
        using var command = Command(db, null, """
            SELECT id,route,payload,payload_hash,state,plan,plan_hash,job_id FROM restaurant_print_work
            WHERE station=$station AND (state='Started' OR state='Pending' AND next_attempt_at<=$now)
            ORDER BY created_at,id LIMIT $maximum
            """, ("$station", station), ("$now", DateTimeOffset.UtcNow.ToString("O")), ("$maximum", maximum));
        using var reader = command.ExecuteReader();
        var result = new List<RestaurantPrintWork>();
        while (reader.Read())
        {
            var payload = reader.GetString(2);
            if (ContentHash(payload) != reader.GetString(3)) throw new InvalidDataException("The kitchen print work changed.");
            var sale = JsonSerializer.Deserialize<SaleSnapshot>(payload) ?? throw new InvalidDataException("The kitchen print work is missing.");
            ReceiptOutputPlan? plan = null;
            if (!reader.IsDBNull(5))
            {
                var text = reader.GetString(5);
                if (reader.IsDBNull(6) || ContentHash(text) != reader.GetString(6)) throw new InvalidDataException("The kitchen print destination changed.");
                plan = JsonSerializer.Deserialize<ReceiptOutputPlan>(text);
            }
            result.Add(new RestaurantPrintWork(reader.GetString(0), sale, (KitchenRoute)reader.GetInt32(1), reader.GetString(4),
                plan?.Device!, plan?.Bytes!, checked((uint)reader.GetInt64(7))));
        }
        return result;
    }

    /// <summary>Kitchen display submissions that are due, oldest first, each checked against its hash.</summary>
    public IReadOnlyList<KitchenDisplaySource> ReadKitchenSources(int maximum)
    {
        if (maximum is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(maximum));
        using var db = Open();
        using var command = Command(db, null, """
            SELECT id,payload,payload_hash FROM kitchen_display_source
            WHERE state='Pending' AND next_attempt_at<=$now ORDER BY created_at,id LIMIT $maximum
            """, ("$now", DateTimeOffset.UtcNow.ToString("O")), ("$maximum", maximum));
        using var reader = command.ExecuteReader();
        var result = new List<KitchenDisplaySource>();
        while (reader.Read())
        {
            var payload = reader.GetString(1);
            var source = ContentHash(payload) == reader.GetString(2)
                ? JsonSerializer.Deserialize<KitchenDisplaySource>(payload) : null;
            if (source is null || source.Id != reader.GetString(0)) throw new InvalidDataException("Kitchen display evidence changed.");
            result.Add(source);
        }
        return result;
    }
}

public sealed partial class SqliteSaleStore
{
    /// <summary>
    /// Stores the sale a restaurant move hands back as the station's current sale, one revision
    /// after the caller's, since the till takes it as current without a separate commit. A move
    /// that left the current sale as it was writes nothing.
    /// </summary>
    private SaleSnapshot SaveRestaurantCursor(SaleSnapshot previous, SaleSnapshot result)
    {
        if (ReferenceEquals(previous, result) || result.Header.SaleId != previous.Header.SaleId) return result;
        var next = result with { Header = result.Header with { Revision = checked(previous.Header.Revision + 1) } };
        using var db = Open();
        using var tx = db.BeginTransaction();
        ApplySnapshot(db, tx, previous, next);
        tx.Commit();
        return next;
    }
}
