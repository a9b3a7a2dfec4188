/*
 * Groups payment, order and posting contracts built around SaleSnapshot and CommercialSalePosting.
 * Stores turn a previous snapshot into a new snapshot or a NamedOrderResult, and the commercial
 * sale journal gains per-target queues through its deferred-receipt and deferred-details
 * extensions. A sale outbox and a paid-out gateway and journal pair sit beside them.
 * ZeroPriceChoice is the one type with logic: it checks an entered price and derives its taxed
 * value.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace OblaRo.Core;
public enum CodePayDelivery{NotSent,Received,Unconfirmed}
public enum EwicPaymentState{AuthorizationPending,Authorized,PaymentPending,UncertainAuthorization,UncertainPayment,Approved,Applied,Declined,Cancelled,ReviewCancelled,NotRequired,PartiallyVoided,Voided}
public interface IOriginalSuspensionStore:ISaleStore{SaleSnapshot RecoverOriginalSuspension(SaleSnapshot current,OriginalSuspension source,bool suppressKitchen);}
public interface INamedOrderStore:ISaleStore{IReadOnlyList<NamedOrderSummary>ListOrders(int station);
SaleSnapshot ReadOrder(int station,Guid id,long version);
NamedOrderResult SaveOrder(SaleSnapshot previous,string name=null);
NamedOrderResult OpenOrder(SaleSnapshot previous,Guid id,long version);
NamedOrderResult RecallOrder(SaleSnapshot previous,Guid id,long version);
NamedOrderResult AppendToOrder(SaleSnapshot previous,Guid id,long version);}
public interface INamedKitchenOrderStore:INamedOrderStore{NamedOrderResult SaveOrderForKitchen(SaleSnapshot previous,string name=null);}
public interface ICommercialSaleJournal{IDisposable AcquirePostingLease();
CommercialSalePosting ReadPosting(Guid saleId);
IReadOnlyList<CommercialSalePosting>ReadPendingPostings(string targetId);
CommercialSalePosting StartCommit(CommercialSalePosting current,SalePostingPart part);
CommercialSalePosting ConfirmCommit(CommercialSalePosting current,SalePostingPart part);}
public interface ICommercialPaymentCorrectionStore{SaleSnapshot CancelUnsentPayments(SaleSnapshot current,CommercialSalePosting expected,Guid operationId,int cashier);IReadOnlyList<CommercialPaymentCorrection>ReadPaymentCorrections(Guid saleId);}
public interface ICommercialDeferredReceipts:ICommercialSaleJournal{CommercialSalePosting DeferReceipt(Guid saleId,string targetId);
bool HasDeferredReceipt(Guid saleId);IReadOnlyList<CommercialSalePosting>ReadDeferredReceipts(string targetId,int maximum=20,bool includeReview=false);
void RecordReceiptPostingEvent(ReceiptPostingEvent entry);IReadOnlyList<ReceiptPostingEvent>ReadReceiptPostingEvents(string targetId,int maximum=100);}
public interface ICommercialDeferredDetails:ICommercialSaleJournal{CommercialSalePosting DeferDetails(CommercialSalePosting posting);
bool HasDeferredDetails(Guid saleId);IReadOnlyList<CommercialSalePosting>ReadDeferredDetails(string targetId,int maximum=20,bool includeReview=false);}
public interface ICommercialSaleOutbox{bool IsCommercialSaleQueued(Guid id);
IDisposable AcquireSaleDeliveryLease();IReadOnlyList<CommercialSaleDelivery>ReadPendingSaleDeliveries(int maximum=10);
CommercialSaleDelivery MarkSaleSending(Guid id,long revision);void AcknowledgeSale(CommercialSaleAcknowledgement acknowledgement);
void RecordSaleDeliveryFailure(Guid id,bool review,string code,string table="",string field="",string stage="");}
public interface IPaidOutGateway{Task<int>PublishPaidOutAsync(PaidOutRecord record,Action<int>prepared,CancellationToken cancellation=default);
Task CancelUnpostedPaidOutAsync(PaidOutRecord record,Action cancelled,CancellationToken cancellation=default);}
public interface IPaidOutJournal{IDisposable AcquirePostingLease();
PaidOutRecord ReadPaidOut(Guid id);
void PreparePaidOut(Guid id,int databaseId);
void CompletePaidOut(Guid id,int databaseId);
void CancelPaidOut(Guid id);}
/// <summary>
/// Holds a chosen Price with its taxed Vprice, the first presentation's earlier Price and Vprice,
/// and the product's five tax flags, so the choice carries the values it was derived from.
/// </summary>
public sealed record ZeroPriceChoice(int ItemId,decimal Price,decimal Vprice,decimal PreviousPrice,decimal PreviousVprice,int Tax1,int Tax2,int Tax3,int Tax4,int Tax5){
/// <summary>
/// ValidatePrice runs before anything is built, so a rejected price throws and no record is made;
/// the Previous values come from Presentations[0], so the product needs at least one presentation.
/// </summary>
public static ZeroPriceChoice Create(PosProduct product,TaxRates rates,decimal price){ValidatePrice(price,product.Cost);return new(product.Id,price,WithTax(price,product.Tax1,product.Tax2,product.Tax3,product.Tax4,product.Tax5,rates),product.Presentations[0].Price,product.Presentations[0].Vprice,product.Tax1,product.Tax2,product.Tax3,product.Tax4,product.Tax5);}
/// <summary>
/// Rejects zero or negative prices, prices under the absolute cost (a cost of -3.00 still needs
/// 3.00 or more), prices above 99999.99, and any price that Pos01Calculator.Numeric at two places
/// would change, all with one message.
/// </summary>
public static void ValidatePrice(decimal price,decimal cost){if(price<=0m||price<Math.Abs(cost)||price>99999.99m||price!=Pos01Calculator.Numeric(price,2))throw new InvalidOperationException("Enter a price greater than zero, not below cost, with two decimal places.");}
/// <summary>
/// Adds each rate whose flag is exactly 1, since any other flag value contributes nothing, then
/// scales by one plus that sum as a percentage: flags 1,0,1,0,0 with Rate1 8 and Rate3 2 give 10,
/// so 5.00 becomes 5.50 before Numeric at five places.
/// </summary>
public static decimal WithTax(decimal price,int tax1,int tax2,int tax3,int tax4,int tax5,TaxRates rates){decimal rate=(tax1==1?rates.Rate1:0)+(tax2==1?rates.Rate2:0)+(tax3==1?rates.Rate3:0)+(tax4==1?rates.Rate4:0)+(tax5==1?rates.Rate5:0);return Pos01Calculator.Numeric(price*(1m+rate/100m),5);}}
