/*
 * Turns a sale snapshot into one kitchen submission per display route that has root lines, and
 * supplies shared JSON and SHA-256 helpers. FromSale resolves the order id and number from
 * explicit arguments first, then the guest group or kitchen origin, then the header, and finally
 * the sale id. Each submission id hashes the store, operation and station, so it stays the same
 * when the same operation is projected again.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OblaRo.Core;

namespace OblaRo.Kitchen;

public static class KitchenJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, and MaxDepth caps nesting at
    /// 32 levels.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web) { MaxDepth = 32 };
    public static string Encode<T>(T value) => JsonSerializer.Serialize(value, Options);
    /// <summary>
    /// A JSON literal null deserializes to null and becomes an InvalidDataException instead of
    /// being returned.
    /// </summary>
    public static T Decode<T>(string value) => JsonSerializer.Deserialize<T>(value, Options) ?? throw new InvalidDataException("The kitchen message is empty.");
    /// <summary>
    /// Returns 64 uppercase hex characters.
    /// </summary>
    public static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}

public static class KitchenIdentity
{
    /// <summary>
    /// Newline separators keep field boundaries apart, so store "a" with source "bc" hashes
    /// differently from "ab" with "c".
    /// </summary>
    public static string TicketId(KitchenSubmission submission)
        => KitchenJson.Hash($"{submission.StoreId}\n{submission.Source}\n{submission.OrderId}\n{submission.Route}");
}

public static class KitchenProjection
{
    public static IReadOnlyList<KitchenSubmission> FromSale(
        SaleSnapshot sale,
        string sourceOperationId,
        string storeId,
        string sourceName,
        string? orderId = null,
        string? orderNumber = null,
        string? paymentState = null)
    {
        var guestGroup = sale.Header.GuestPaymentGroup;
        if (guestGroup != null) RestaurantGuestPaymentGroups.Validate(guestGroup);
        // A guest payment group, validated first, replaces the header's kitchen origin.
        var origin = guestGroup == null
            ? sale.Header.RestaurantKitchenOrigin
            : new RestaurantKitchenOrigin(
                guestGroup.OriginOrderId,
                guestGroup.OriginOrderNumber,
                guestGroup.OriginCheckName,
                guestGroup.OriginCreatedAt);
        origin?.Validate();
        // A legacy order yields ids such as "legacy:{target}:{yyyyMMdd}:{number}".
        orderId ??= origin?.OrderId ?? sale.Header.Order?.Id.ToString()
            ?? (sale.Header.LegacyOrder is { } legacy ? $"legacy:{legacy.TargetId}:{legacy.Date:yyyyMMdd}:{legacy.Number}"
            : sale.Header.SaleId.ToString());
        // The last fallback is the first 8 hex digits of the sale id.
        orderNumber ??= origin?.OrderNumber ?? sale.Header.KioskDailyNumber?.Display
            ?? sale.Header.Order?.Reference ?? sale.Header.LegacyOrder?.Name
            ?? sale.Header.SaleId.ToString("N")[..8];
        var output = new List<KitchenSubmission>();
        foreach (var route in KitchenRoutes.All)
        {
            // Modifiers are searched in this full ordered set, so a modifier is listed under its
            // root even when it has no route flag of its own.
            var orderedLines = sale.Lines.Where(x => x.Borrador == 0 && x.Qty > 0).OrderBy(x => x.Noline).ToArray();
            var routeLines = orderedLines.Where(x => IncludesDisplayRoute(x, route)).ToArray();
            var lines = new List<KitchenLine>();
            // Root items have no parent, an empty or self root id, and no leading '>'.
            foreach (var line in routeLines.Where(x => x.ModifierParentId == Guid.Empty
                && (x.ModifierRootId == Guid.Empty || x.ModifierRootId == x.LineId)
                && !x.Descrip.TrimStart().StartsWith('>')))
            {
                var modifiers = new List<string>();
                if (!string.IsNullOrWhiteSpace(line.Cparent)) modifiers.Add(Clean(line.Cparent));
                foreach (var modifier in orderedLines.Where(x =>
                    x.LineId != line.LineId
                    && (x.ModifierRootId == line.LineId || x.ModifierParentId == line.LineId)))
                {
                    // Quantity 2 and " >Extra cheese" give "2 × Extra cheese".
                    modifiers.Add($"{modifier.Qty:0.####} × {Clean(modifier.Descrip.TrimStart(' ', '>'))}");
                }
                lines.Add(new KitchenLine(
                    line.LineId.ToString(),
                    line.Qty,
                    Clean(line.Descrip),
                    string.Join("\n", modifiers.Distinct()),
                    sale.Header.Restaurant is null ? "" : line.RestaurantGuest == 0 ? "Host" : $"Guest {line.RestaurantGuest}",
                    line.Priority == 1));
            }
            // Routes without root lines add nothing, so the result may be empty.
            if (lines.Count == 0) continue;
            var station = route == KitchenRoute.First ? "Kitchen" : "Bar";
            output.Add(new KitchenSubmission(
                KitchenJson.Hash($"{storeId}\n{sourceOperationId}\n{station}"),
                storeId,
                sourceName,
                sourceOperationId,
                orderId,
                orderNumber,
                sale.Header.Restaurant?.TableName ?? "",
                origin?.CheckName ?? sale.Header.Restaurant?.CheckName ?? "",
                paymentState ?? (sale.Header.Status == "Paid" ? "Paid" : "Unpaid"),
                origin?.CreatedAt ?? sale.Header.CreatedAt,
                station,
                lines));
        }
        return output;
    }

    /// <summary>
    /// A line's display flag, when set, overrides its general Kitchen or Bar flag.
    /// </summary>
    private static bool IncludesDisplayRoute(DetailLine line, KitchenRoute route) => route switch
    {
        KitchenRoute.First => (line.KitchenDisplayKitchen ?? line.Kitchen) == 1,
        KitchenRoute.Second => (line.KitchenDisplayBar ?? line.Bar) == 1,
        _ => throw new ArgumentOutOfRangeException(nameof(route))
    };

    /// <summary>
    /// Control characters except newline become spaces before trimming, so "\tSoup\r" becomes
    /// "Soup".
    /// </summary>
    private static string Clean(string text) => new string(text.Select(c => char.IsControl(c) && c != '\n' ? ' ' : c).ToArray()).Trim();
}
