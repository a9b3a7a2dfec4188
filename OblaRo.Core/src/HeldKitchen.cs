/*
 * Builds and re-checks the printable kitchen ticket for a suspended sale. Create renders the bytes
 * for one device and route. Validate rebuilds them from the current ticket and compares them byte
 * for byte.
 */
using System.IO;

namespace OblaRo.Core;

/// <summary>A suspended sale's kitchen ticket, prepared for printing.</summary>
public sealed record HeldKitchenPlan(SuspendedSale Hold, ReceiptDevice Device, byte[] Bytes,
    KitchenRoute Route = KitchenRoute.First);

public sealed record HeldKitchenOutput(HeldKitchenPlan Plan, ReceiptOutputState State, uint JobId);

public static class HeldKitchen
{
    public static HeldKitchenPlan Create(SuspendedSaleTicket ticket, ReceiptDevice device,
        KitchenRoute route = KitchenRoute.First)
    {
        ticket.Validate();
        // A route with no lines for this sale is refused before any bytes are built.
        if (KitchenTicket.Lines(ticket.Sale, route).Count == 0)
            throw new InvalidOperationException("This suspended sale has no items for the selected kitchen.");
        var bytes = KitchenPaper.Build(ticket.Sale, ticket.Hold.Reference + " " + ticket.Hold.Name,
            ticket.Hold.SavedAt, device, route);
        return new HeldKitchenPlan(ticket.Hold, device, bytes, route);
    }

    public static void Validate(HeldKitchenPlan plan, SuspendedSaleTicket ticket)
    {
        // Bytes that are null or outside 1 to 1048576 in length fail the range test. Rebuilding
        // through Create means any change to the sale, device or route since preparation makes the
        // plan invalid. The rebuild can itself throw, as Create does.
        if (plan.Hold != ticket.Hold ||
            plan.Bytes?.Length is not (> 0 and <= 1048576) ||
            !plan.Bytes.SequenceEqual(Create(ticket, plan.Device, plan.Route).Bytes))
            throw new InvalidDataException("The kitchen preparation does not match the suspended sale.");
    }
}
