/*
 * Defines the lookup and posting contracts a register works through. These cover product, menu,
 * customer, loyalty, restaurant, kiosk and return catalogs, master-code and operation access
 * checks, and an account-payment gateway and journal pair. A legacy named-order gateway and store
 * pair and readers for completed sales, receipts, eWIC history, register journals and cash-out
 * records complete the set. Gateway and store pairs meet on shared types, so what a gateway yields
 * is what its partner takes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace OblaRo.Core;
/// <summary>
/// Every step is keyed by the same Guid; SaveAccountAttempt and CompleteAccountPayment take an
/// AccountPaymentAttempt, the type the gateway below returns and passes to its prepared callback,
/// while CancelAccountPayment needs only the id.
/// </summary>
public interface IAccountPaymentJournal{IDisposable AcquirePostingLease();AccountPaymentRecord ReadAccountPayment(Guid id);void SaveAccountAttempt(Guid id,AccountPaymentAttempt attempt);void CompleteAccountPayment(Guid id,AccountPaymentAttempt attempt);void CancelAccountPayment(Guid id);}
public interface IAccountPaymentGateway{Task<AccountPaymentAttempt>PublishAccountPaymentAsync(AccountPaymentRecord record,Action<AccountPaymentAttempt>prepared,CancellationToken cancellation=default);Task CancelUnpostedAccountPaymentAsync(AccountPaymentRecord record,Action cancelled,CancellationToken cancellation=default);}
public interface IPosCatalog{Task<PosInstallation>LoadAsync(int station,CancellationToken cancellation=default);
/// <summary>
/// Needs a PosInstallation, which within IPosCatalog only LoadAsync supplies.
/// </summary>
Task<PosProduct>FindAsync(string code,PosInstallation installation,CancellationToken cancellation=default);
Task<IReadOnlyList<PosProduct>>SearchAsync(string query,int? section,CancellationToken cancellation=default);
/// <summary>
/// Returns one page chosen by mode and page number; section is optional here, defaulting to null,
/// while SearchAsync requires the argument.
/// </summary>
Task<PosProductSearchPage>SearchPageAsync(string query,PosProductSearchMode mode,int page,int? section=default,CancellationToken cancellation=default);
Task<IReadOnlyList<PosMenu>>MenuItemsAsync(int menu,bool sectionTouch,CancellationToken cancellation=default);
Task<PosSplitOffer>OfferAsync(int productId,CancellationToken cancellation=default);
Task<PriceCheckItem>CheckPriceAsync(string code,BarcodeRules rules,CancellationToken cancellation=default);}
public interface IPosMenuPageCatalog{Task<PosMenuPage>MenuPageAsync(int menu,bool sectionTouch,int page,CancellationToken cancellation=default);}
public interface IPosProductListCatalog{Task<IReadOnlyList<PosMenu>>MenuItemsAsync(PosProductListSource source,CancellationToken cancellation=default);}
public interface IPosCustomerCatalog{Task<IReadOnlyList<PosCustomer>>FindCustomersAsync(string namePrefix,CancellationToken cancellation=default);}
public interface IPosLoyaltyCatalog{Task<IReadOnlyList<LoyaltyMember>>FindLoyaltyAsync(string input,CancellationToken cancellation=default);
Task<LoyaltySelection>ReadLoyaltyAsync(int memberId,CancellationToken cancellation=default);}
public interface IPosMasterAccess{Task<bool>AuthorizeMasterAsync(string code,CancellationToken cancellation=default);}
public interface IPosOperationAccess{Task<bool>RequiresCodeAsync(PosOperation operation,int occupation,CancellationToken cancellation=default);
Task<bool>AuthorizeAsync(PosOperation operation,string code,CancellationToken cancellation=default);}
/// <summary>
/// SaveNamedOrderAsync returns the LegacyNamedOrderOrigin that
/// ILegacyNamedOrderStore.CompleteOrderSave takes, and ReserveNamedOrderNumberAsync yields an int
/// for a name.
/// </summary>
public interface ILegacyNamedOrderGateway{void ValidateNamedOrderSave(LegacyOrderSaveCommand command);
Task<int>ReserveNamedOrderNumberAsync(string name,CancellationToken cancellation=default);
Task<LegacyNamedOrderOrigin>SaveNamedOrderAsync(LegacyOrderSaveCommand command,CancellationToken cancellation=default);}
/// <summary>
/// BeginOrderSave takes the command, ReadPendingOrderSave reads one back per station, and
/// CompleteOrderSave or AbandonOrderSave each take the command and return a SaleSnapshot; only
/// completion also takes the gateway's origin.
/// </summary>
public interface ILegacyNamedOrderStore:ISaleStore{LegacyOrderSaveCommand ReadPendingOrderSave(int station);void BeginOrderSave(LegacyOrderSaveCommand command);SaleSnapshot CompleteOrderSave(LegacyOrderSaveCommand command,LegacyNamedOrderOrigin saved);SaleSnapshot AbandonOrderSave(LegacyOrderSaveCommand command);}
public interface IPosProductAvailability{Task<bool>IsProductAvailableAsync(int id,CancellationToken cancellation=default);}
public interface IPosReturnCatalog{Task<ReturnReceipt>ReadReceiptAsync(string reference,CancellationToken cancellation=default);
Task<PosProduct>FindProductByIdAsync(int id,CancellationToken cancellation=default);
Task<IReadOnlyDictionary<int,PosProduct>>FindReturnProductsAsync(IReadOnlyList<int> ids,CancellationToken cancellation=default);}
public interface IPosModifierCatalog{Task<PosModifierCatalog>LoadModifiersAsync(int productId,CancellationToken cancellation=default);}
/// <summary>
/// Returns prices keyed by string for a PosModifierCatalog, the type LoadModifiersAsync returns.
/// </summary>
public interface IPosKioskModifierPrices{Task<IReadOnlyDictionary<string,decimal>>LoadKioskExtraUnitPricesAsync(PosModifierCatalog catalog,CancellationToken cancellation=default);}
public interface IRestaurantCatalog{Task<RestaurantCatalogTree>LoadRestaurantCatalogAsync(CancellationToken cancellation=default);
Task<RestaurantProductPage>RestaurantProductsAsync(int department,int section,string query,int page,CancellationToken cancellation=default);
Task<PosProduct>RestaurantProductAsync(int id,CancellationToken cancellation=default);}
public interface IPosKioskMenuCatalog{Task<bool>HasKioskProductsAsync(PosInstallation installation,int? category,CancellationToken cancellation=default);}
public interface IPosKioskCategoryImages{Task<string>KioskCategoryImageAsync(PosInstallation installation,int category,CancellationToken cancellation=default);}
public interface ILocalReceiptReturnStore{ReceiptReturnUsage ReadReceiptReturnUsage(string reference);}
public interface ILocalReceiptSource{Task<ReturnReceipt>ReadAsync(string reference,CancellationToken cancellation=default);}
/// <summary>
/// Reads by station over a from and until pair of DateTimeOffset values, the same range shape the
/// receipt, register journal and cash-out readers below use.
/// </summary>
public interface ICompletedSaleReader{IReadOnlyList<SaleSnapshot>ReadCompleted(int station,DateTimeOffset from,DateTimeOffset until);}
public interface IReceiptDocumentStore{IReadOnlyList<ReceiptDocument>ReadReceiptDocuments(Guid saleId);
IReadOnlyList<ReceiptDocument>ReadCancellationReceipts(int station,DateTimeOffset from,DateTimeOffset until);}
public interface ICommercialReceiptReader{IReadOnlyDictionary<Guid,string>ReadInvoiceNumbers(IReadOnlyList<Guid> sales);}
public interface IKioskDailyOrderNumbers{KioskDailyOrderNumber ReserveKioskOrderNumber(SaleSnapshot sale,DateOnly day);}
public interface IEwicHistoryReader{IReadOnlyList<EwicHistoryItem>ReadEwicHistory(int station,string targetId,int maximum=100);}
public interface IRegisterJournalReader:ICompletedSaleReader{RegisterJournal ReadJournal(int station,DateTimeOffset from,DateTimeOffset until);}
public interface ILocalCashOutStore{
    /// <summary>
    /// RecordPracticeCashOut returns a CashOutRecord for a request, the same type ReadCashOut lists
    /// per station and range.
    /// </summary>
    CashOutRecord RecordPracticeCashOut(CashOutRequest request);
    IReadOnlyList<CashOutRecord>ReadCashOut(int station,DateTimeOffset from,DateTimeOffset until);}
