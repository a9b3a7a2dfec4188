/*
 * Declares persistence for a station's current sale: ISaleStore loads or creates it and commits a
 * next snapshot against the previous one with an operation id, and the archive and suspend
 * contracts build on it.
 */
namespace OblaRo.Core;

public interface ISaleStore
{
    SaleSnapshot LoadOrCreate(int station, int cashier, TaxRates initialRates);
    void Commit(SaleSnapshot previous, SaleSnapshot next, Guid operationId);
}

public interface ISaleArchiveStore : ISaleStore
{
    SaleSnapshot StartNextCashSale(SaleSnapshot settled, SaleSnapshot next);
    SaleSnapshot ReadArchived(Guid saleId);
}

public interface ISuspendedSaleStore : ISaleStore
{
    IReadOnlyList<SuspendedSale> ListSuspended(int station);
    SuspendResult Suspend(SaleSnapshot previous, string name);
    SaleSnapshot Recall(SaleSnapshot previous, Guid suspendedId);
    SuspendedSale FindSuspended(int station, string reference);
}
