/*
 * Declares catalog field, relation, movement-period, sign-layout and sign-theme choices, a gateway
 * that saves or cancels a CatalogItemSave through callbacks, and a Guid-keyed journal with a
 * lease, a read, and prepare and complete steps that take an int assigned id, the type the gateway
 * reports.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace OblaRo.Core;
public enum CatalogFieldKind{Text,Integer,Decimal,Date}
public enum CatalogItemRelationKind{Promotions,Vendors,Modifiers}
public enum CatalogMovementPeriod{Day,Week,Month,Year}
public enum CatalogSignLayout{One,Two,Four,Thermal4x2}
public enum CatalogSignTheme{OnSale,Grocery,Fish,Produce,Meat,Modern}
public interface ICatalogItemGateway{
Task<int>SaveCatalogItemAsync(CatalogItemSave save,Action<int>prepared,CancellationToken cancellation=default);
Task CancelUnsentCatalogItemAsync(CatalogItemSave save,Action cancelled,CancellationToken cancellation=default);}
public interface ICatalogItemJournal{
IDisposable AcquireCatalogItemLease(Guid id);
CatalogItemSave ReadCatalogItemSave(Guid id);
void PrepareCatalogItemSave(Guid id,int assignedId);
void CompleteCatalogItemSave(Guid id,int assignedId);
void CancelCatalogItemSave(Guid id);}
