/*
 * Changes the sale's service through SaleServices.Change as a gated state edit.
 */
namespace OblaRo.Core;

public sealed partial class CartSession
{
    public Task ChangeServiceAsync(SaleService service) => MutateStateAsync(sale => SaleServices.Change(sale, service));
}
