/*
 * Reduces a check's expected kitchen submissions and the tickets seen so far to one kitchen stage,
 * and maps that stage to a table fill colour. Resolve matches each submission to exactly one
 * ticket by id, store, order, source and route. It matches each submitted line to exactly one
 * identical ticket item. Any ambiguity or malformed ticket gives null.
 */
using OblaRo.Kitchen;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Wpf;

internal static class RestaurantKitchenProgress
{
    /// <summary>
    /// A table without open checks gets no fill whatever its stage.
    /// </summary>
    internal static string? TableFill(KitchenStage? stage, bool hasOpenChecks) =>
        !hasOpenChecks ? null : stage switch
        {
            KitchenStage.New => "#F2A7A7",
            KitchenStage.Preparing => "#E985B3",
            KitchenStage.Ready or KitchenStage.Delivered => "#20553F",
            _ => null,
        };

    internal static KitchenStage? Resolve(
        IReadOnlyList<KitchenSubmission> expected,
        IReadOnlyList<KitchenTicketSnapshot> tickets)
    {
        if (expected.Count == 0) return null;
        var stages = new List<KitchenStage>();
        var resolvedCurrentKitchen = false;
        foreach (var order in expected)
        {
            var found = tickets.Where(t => t.TicketId == KitchenIdentity.TicketId(order) &&
                t.StoreId == order.StoreId && t.OrderId == order.OrderId &&
                t.Source == order.Source && t.Route == order.Route).ToArray();
            if (found.Length > 1) return null;
            // A missing ticket or missing line counts as still at the current kitchen and pulls
            // the result back to New or Preparing.
            if (found.Length == 0) { resolvedCurrentKitchen = true; continue; }
            var ticket = found[0];
            if (ticket.Revision <= 0 || ticket.Items is null ||
                !Enum.IsDefined(ticket.Stage)) return null;
            var matched = 0;
            foreach (var line in order.Lines)
            {
                var item = ticket.Items.Where(i => i.Line.LineId == line.LineId).ToArray();
                if (item.Length == 0) { resolvedCurrentKitchen = true; continue; }
                if (item.Length != 1 || item[0].Line != line) return null;
                matched++;
            }
            if (matched > 0)
                stages.Add(ticket.Stage == KitchenStage.New && (ticket.Recalled ||
                    ticket.Items.Any(i => i.Prepared))
                        ? KitchenStage.Preparing : ticket.Stage);
        }
        if (stages.Count == 0)
            return null;
        // Example: stages [Ready] plus a missing line give New, while [Preparing] plus a missing
        // line give Preparing.
        if (resolvedCurrentKitchen)
            return stages.Any(s => s is KitchenStage.New or KitchenStage.Ready or KitchenStage.Delivered)
                ? KitchenStage.New : KitchenStage.Preparing;
        // A check can hold several expected orders.
        if (stages.All(s => s == KitchenStage.Delivered)) return KitchenStage.Delivered;
        // With everything found: all Delivered gives Delivered, and a mix of only Ready and
        // Delivered gives Ready. Otherwise any New, Ready or Delivered gives New, for example
        // [Ready, Preparing] gives New, and all Preparing gives Preparing.
        if (stages.All(s => s is KitchenStage.Ready or KitchenStage.Delivered))
            return KitchenStage.Ready;
        return stages.Any(s => s is KitchenStage.New or KitchenStage.Ready or KitchenStage.Delivered)
            ? KitchenStage.New : KitchenStage.Preparing;
    }
}
