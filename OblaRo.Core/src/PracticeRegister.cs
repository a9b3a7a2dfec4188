/*
 * Declares register, review, closeout and clock states, plus contracts for a practice register
 * store and for posting sales and register closes to a commercial target. Sale and close gateways
 * open an ICommercialPostingTransaction that is committed with CommitAsync and disposed
 * asynchronously. Recovery gateways hand out an ICommercialReviewLease exposing a review.
 * Transports send envelopes and return acknowledgements, and every gateway, transport and the
 * queue applier exposes a TargetId.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace OblaRo.Core;
public enum CommercialRegisterState{Open,Closing,CommitStarted,Closed,Verified,DeferredLocalDeposit}
public enum CommercialReviewPart{Main,Detail,Close}
public enum CommercialReviewResult{Missing,Matching,Different}
public enum CloseoutDeliveryState{Ready,Sending,Acknowledged,Review,Ignored}
public enum DepartmentCashDirection{None,In,Out}
public enum EmployeeClockAction{In,Out}
public interface IPracticeRegisterStore{
    PracticeRegister ReadOpenRegister(int station,int cashier);
    PracticeRegister SetOpeningCash(OpeningCashCommand command);
    PracticeRegisterReport ReadRegister(Guid registerId);
    PracticeRegisterReport CloseRegister(CloseRegisterCommand command);
    IReadOnlyList<PracticeRegister> ListRegisters(int station,int cashier);}
public interface ICommercialPostingTransaction:IAsyncDisposable{
    Task CommitAsync();}
public interface ICommercialReviewLease:IAsyncDisposable{
    CommercialPostingReview Review{get;}}
public interface ICommercialSaleGateway{
    string TargetId{get;}
    Task<ICommercialPostingTransaction>BeginAsync(CommercialSalePosting posting,SalePostingPart part,CancellationToken cancellation=default);}
public interface ICommercialSaleTransport{
    string ClientId{get;}
    string TargetId{get;}
    Task<CommercialSaleAcknowledgement>SendAsync(CommercialSaleEnvelope envelope,CancellationToken cancellation=default);}
public interface ICommercialRecoveryGateway{
    string TargetId{get;}
    Task<ICommercialReviewLease>ReviewSaleAsync(CommercialSalePosting posting,CancellationToken cancellation=default);
    Task<ICommercialReviewLease>ReviewCloseAsync(CommercialRegister register,CommercialRegisterClose close,CancellationToken cancellation=default);}
/// <summary>
/// Joins the sale and register journals; each Apply method takes the CommercialPostingReview an
/// ICommercialReviewLease exposes plus the acting cashier and returns the updated posting or
/// register.
/// </summary>
public interface ICommercialRecoveryJournal:ICommercialSaleJournal,ICommercialRegisterJournal{
    CommercialRecoveryRecord ReadRecovery(Guid reviewId);
    CommercialSalePosting ApplySaleRecovery(CommercialSalePosting previous,CommercialPostingReview review,int cashier);
    CommercialRegister ApplyCloseRecovery(CommercialRegister previous,CommercialRegisterClose close,CommercialPostingReview review,int cashier);}
public interface ICommercialCloseGateway{
    string TargetId{get;}
    Task<ICommercialPostingTransaction>BeginCloseAsync(CommercialRegisterClose close,CancellationToken cancellation=default);}
public interface ICommercialCloseoutTransport{
    string ClientId{get;}
    string TargetId{get;}
    Task<CommercialCloseoutAcknowledgement>SendAsync(CommercialCloseoutEnvelope envelope,CancellationToken cancellation=default);}
public interface ICloseoutQueueApplier{
    string TargetId{get;}
    /// <summary>
    /// Takes the same envelope and returns the same acknowledgement type as
    /// ICommercialCloseoutTransport.SendAsync.
    /// </summary>
    Task<CommercialCloseoutAcknowledgement>ApplyOrConfirmAsync(CommercialCloseoutEnvelope envelope,CancellationToken cancellation=default);}
public interface ICommercialDeferredCloses{
    /// <summary>
    /// Deferred closes are listed as register Guids per target and logged with state and reason
    /// strings, and DeferredCloseJournal exposes an ICommercialRegisterJournal for them.
    /// </summary>
    ICommercialRegisterJournal DeferredCloseJournal{get;}
    IReadOnlyList<Guid>ReadReadyDeferredCloses(string targetId);
    void RecordDeferredCloseEvent(Guid registerId,string state,string reason);}
