/*
 * Recovers sales and register closes whose confirmation to a remote database was left uncertain,
 * meaning the main or detail commit of a sale, or the commit of a close, had started. Preview
 * reads the local record under a posting lease and asks the gateway to review the database, then
 * checks that the review matches the local record. Resolve takes a review an operator approved,
 * reviews the database again under the same lease, and applies the recovery through the journal
 * only when the new observation equals the approved one. A review id that was already applied is
 * replayed by returning the stored result, with no new gateway call.
 */
using System.Text.Json.Serialization;
namespace OblaRo.Core;
public sealed record CommercialRecoveryRecord(CommercialPostingReview Review,int Cashier,DateTimeOffset AppliedAt);
public static class CommercialRecoveryRules{
 /// <summary>
 /// Only the two commit-started states can be reviewed, and ReadSale also calls this method as a
 /// guard so that any other state throws.
 /// </summary>
 public static CommercialReviewPart Part(CommercialSalePosting posting){
  return posting.State switch{
   SalePostingState.MainCommitStarted=>CommercialReviewPart.Main,
   SalePostingState.DetailCommitStarted=>CommercialReviewPart.Detail,
   _=>throw new SaleConflictException("This receipt does not have an uncertain confirmation.")};}
 /// <summary>
 /// The register and the close are fingerprinted together as one tuple, so a change to either one
 /// gives a different hash.
 /// </summary>
 public static string CloseHash(CommercialRegister register,CommercialRegisterClose close){
  return CommercialSaleRules.Fingerprint<(CommercialRegister Register,CommercialRegisterClose Close)>((register,close));}
 /// <summary>
 /// Called with values taken from the local record, so a review produced for another record, target
 /// or part fails here.
 /// </summary>
 public static void Validate(CommercialPostingReview review,Guid id,string target,string number,
  CommercialReviewPart part,string localHash){
  // The review must name this exact operation, part and local fingerprint, and carry a
  // 64-character hex observed hash; Missing must report zero rows and Matching at least one.
  if(review.ReviewId==Guid.Empty||review.EntityId!=id||review.TargetId!=target||review.Number!=number
   ||review.Part!=part||review.LocalHash!=localHash||review.CheckedAt==default
   ||review.ObservedHash.Length!=64||review.ObservedHash.Any(c=>!Uri.IsHexDigit(c))
   ||!Enum.IsDefined(review.Result)||review.Rows<0
   ||(review.Result==CommercialReviewResult.Missing&&review.Rows!=0)
   ||(review.Result==CommercialReviewResult.Matching&&review.Rows==0))
   throw new SaleConflictException("The confirmation review does not belong to this saved operation.");}
 /// <summary>
 /// ReviewId and CheckedAt are not compared, so a fresh review with a new id and time passes when
 /// everything it observed is the same.
 /// </summary>
 public static void RequireSameObservation(CommercialPostingReview approved,CommercialPostingReview fresh){
  if(approved.EntityId!=fresh.EntityId||approved.TargetId!=fresh.TargetId||approved.Number!=fresh.Number
   ||approved.Part!=fresh.Part||approved.LocalHash!=fresh.LocalHash
   ||approved.ObservedHash!=fresh.ObservedHash||approved.Result!=fresh.Result
   ||approved.Rows!=fresh.Rows)
   throw new SaleConflictException("The database changed after the review. Review the saved operation again.");
  // A Different result is refused even when it matches the approved review, so such a record can
  // only be previewed, never resolved.
  if(fresh.Result==CommercialReviewResult.Different)
   throw new SaleConflictException("The existing database record differs from the saved operation. Nothing was replaced or resent.");}
 /// <summary>
 /// Text shown for each result; any result other than Missing or Matching gets the third message.
 /// </summary>
 public static string Describe(CommercialPostingReview review){
  return review.Result switch{
   CommercialReviewResult.Missing=>"The database has no record for this saved operation. Confirming allows the saved operation to be sent again. No payment is collected again.",
   CommercialReviewResult.Matching=>"The saved amounts and all receipt fields match the database. Confirming keeps the existing record and finishes its local confirmation. No payment is collected again.",
   _=>"The database contains a different or duplicate record with this number. Nothing will be replaced or resent. Keep this receipt and contact support."};}}
public sealed class CommercialRecoveryService(ICommercialRecoveryJournal journal,
 ICommercialRecoveryGateway gateway){
 public async Task<CommercialPostingReview> PreviewSaleAsync(Guid id,
  CancellationToken cancellation=default){
  // The journal must also implement ICommercialSaleJournal, or this cast throws, and the lease is
  // held across both the read and the gateway review.
  using var _=((ICommercialSaleJournal)journal).AcquirePostingLease();
  // The gateway lease stays open until validation finishes and is disposed when the method
  // returns.
  var posting=ReadSale(id);await using var lease=await gateway.ReviewSaleAsync(posting,cancellation);
  ValidateSale(posting,lease.Review);return lease.Review;}
 public async Task<CommercialSalePosting> ResolveSaleAsync(CommercialPostingReview approved,
  int cashier,CancellationToken cancellation=default){
  using var _=((ICommercialSaleJournal)journal).AcquirePostingLease();
  // Checked before anything else, so a repeated resolve returns the stored posting without
  // contacting the database.
  if(IsReplay(approved,cashier))return journal.ReadPosting(approved.EntityId);
  // The approved review must still fit the current local record before the database is asked
  // again.
  var posting=ReadSale(approved.EntityId);ValidateSale(posting,approved);
  await using var lease=await gateway.ReviewSaleAsync(posting,cancellation);
  ValidateSale(posting,lease.Review);
  // Makes sure the database has not changed between approval and now.
  CommercialRecoveryRules.RequireSameObservation(approved,lease.Review);
  // This is the last point where cancellation applies, because the next call writes the recovery
  // into the journal.
  cancellation.ThrowIfCancellationRequested();
  return journal.ApplySaleRecovery(posting,approved,cashier);}
 public async Task<CommercialPostingReview> PreviewCloseAsync(Guid id,
  CancellationToken cancellation=default){
  using var _=((ICommercialRegisterJournal)journal).AcquirePostingLease();
  var (register,close)=ReadClose(id);
  await using var lease=await gateway.ReviewCloseAsync(register,close,cancellation);
  ValidateClose(register,close,lease.Review);return lease.Review;}
 public async Task<CommercialRegister> ResolveCloseAsync(CommercialPostingReview approved,
  int cashier,CancellationToken cancellation=default){
  using var _=((ICommercialRegisterJournal)journal).AcquirePostingLease();
  if(IsReplay(approved,cashier))return journal.ReadCommercialRegister(approved.EntityId)!;
  var(register,close)=ReadClose(approved.EntityId);ValidateClose(register,close,approved);
  await using var lease=await gateway.ReviewCloseAsync(register,close,cancellation);
  ValidateClose(register,close,lease.Review);
  CommercialRecoveryRules.RequireSameObservation(approved,lease.Review);
  cancellation.ThrowIfCancellationRequested();
  return journal.ApplyCloseRecovery(register,close,approved,cashier);}
 CommercialSalePosting ReadSale(Guid id){
  var posting=journal.ReadPosting(id)??throw new SaleConflictException("The saved receipt is missing.");
  if(posting.Receipt.TargetId!=gateway.TargetId)
   throw new SaleConflictException("The receipt belongs to another connection.");
  CommercialRecoveryRules.Part(posting);return posting;}
 (CommercialRegister,CommercialRegisterClose)ReadClose(Guid id){
  var register=journal.ReadCommercialRegister(id)??throw new SaleConflictException("The register is missing.");
  // The register must belong to this gateway's target and still be in CommitStarted.
  if(register.Number.TargetId!=gateway.TargetId
   ||register.State!=CommercialRegisterState.CommitStarted)
   throw new SaleConflictException("This register does not have an uncertain confirmation on this connection.");
  return(register,journal.ReadCommercialClose(id));}
 bool IsReplay(CommercialPostingReview approved,int cashier){
  // The cashier must be between 1 and 32767, and the review must be for this gateway's target.
  if(cashier is<1 or>short.MaxValue||approved.TargetId!=gateway.TargetId)
   throw new ArgumentException("A cashier and matching connection are required.");
  var prior=journal.ReadRecovery(approved.ReviewId);
  if(prior==null)return false;
  // The stored review is compared with record equality on every field, so a replay must pass an
  // identical review and the same cashier.
  if(prior.Cashier!=cashier||prior.Review!=approved)
   throw new SaleConflictException("This review was already applied with different details.");
  return true;}
 /// <summary>
 /// The fingerprint is recomputed from the current posting, so any local change since the review
 /// makes Validate fail.
 /// </summary>
 static void ValidateSale(CommercialSalePosting p,CommercialPostingReview r){
  CommercialRecoveryRules.Validate(r,p.SaleId,p.Receipt.TargetId,p.Receipt.Invoice,
   CommercialRecoveryRules.Part(p),CommercialSaleRules.Fingerprint(p));}
 static void ValidateClose(CommercialRegister r,CommercialRegisterClose c,
  CommercialPostingReview review){CommercialRecoveryRules.Validate(
   review,r.Number.RegisterId,r.Number.TargetId,c.Number,CommercialReviewPart.Close,
   CommercialRecoveryRules.CloseHash(r,c));}}
