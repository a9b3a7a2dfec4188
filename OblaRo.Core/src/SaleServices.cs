namespace OblaRo.Core;

/// <summary>
/// Service choices for Counter, Table service and TO-GO orders.
/// </summary>
public static class SaleServices
{
    public static string Caption(SaleService service) => service switch
    {
        SaleService.Counter => "Counter sale",
        SaleService.ToStay => "TO STAY",
        SaleService.ToGo => "TO GO",
        _ => throw new ArgumentException("Choose Counter sale, To stay or To go.")
    };

    /// <summary>
    /// Changes the service of an open sale before any payment has been accepted.
    /// </summary>
    public static SaleSnapshot Change(SaleSnapshot sale, SaleService service)
    {
        // Called only to reject an undefined service value before any state is checked.
        Caption(service);
        // Only an open sale of type 1 with no eWIC and no cash or tender received can change
        // service. A missing cash or tender record counts as zero received.
        if (sale.Header.TransactionType != 1 || sale.Header.Status != "Open" ||
            sale.Header.EwicSale != 0 ||
            (sale.Header.Cash?.Received ?? 0m) > 0 || (sale.Header.Tenders?.Received ?? 0m) > 0)
            throw new InvalidOperationException("Choose the service before accepting payment for this sale.");
        return sale with { Header = sale.Header with { Service = service } };
    }
}
