/*
 * Runs the account-payment flow for this page, refusing to start while the page is busy or the
 * station is not commercial, and holding the editing flag until the finally block refreshes
 * pending operations and restores focus. It first queues unsent account payments to the paired
 * sync peer. It then either resumes a saved draft or looks up a customer and waits for that
 * customer's cached invoices. The payment page's result is printed as a receipt, or reported as
 * ready or saved when no record comes back.
 */
using OblaRo.Core;
using OblaRo.Storage;
namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    async Task AccountPayment()
    {
	    // Returns silently while another edit, load or pending write is in progress, so two flows
	    // never overlap.
	    if(editing || loading || loadingProductList || pendingWrites != 0 || session == null || store == null) return;
	    if(!Commercial) { Status("Open a configured station before accepting account payments.", false); return; }
	    if(!await Authorize(PosOperation.PayAccount)) return;
	    editing = true;
	    try
	    {
	    try
	    {
		    // Only an empty, open sale with no order may be used, and returning here still runs
		    // the finally block.
		    if(session.Current.Lines.Count!=0 || session.Current.Header.Status!="Open" || session.Current.Header.Order!=null) { Status("Finish, suspend or cancel the current sale before accepting an account payment.", false); return; }
		    await SyncProcessManager.EnsureCatalogQueueAsync(commercialGateway!.TargetId, stationNumber);
		    OblaRo.Sync.SyncCloseoutClientSettings paired = SyncProcessManager.CloseoutClient(commercialGateway!.TargetId, stationNumber) ?? throw new InvalidOperationException("Connect this station to its configured SSocket server before accepting account payments.");
		    if(!await EnsureCommercialRegisterAsync(false,true,false)) return;
		    SqliteSaleStore disk=store!;
		    IReadOnlyList<AccountPaymentRecord> pending=await Task.Run(()=>disk.ReadAccountPayments(null,true));
		    // Each stored pending payment that is not already queued is queued under the peer's
		    // client id before the sync process starts.
		    foreach(AccountPaymentRecord old in pending) await Task.Run(()=>{ if(!disk.IsAccountQueued(old.Request.OperationId)) disk.QueueExistingAccountPayment(old.Request.OperationId,paired.Peer.ClientId); });
		    SyncProcessManager.Start(false);
		    AccountPaymentDraft? saved=await Task.Run(disk.ReadAccountDraft);
		    CustomerAccount? account;
		    global::OblaRo.Core.AccountPaymentDraft? restored=saved;
		    if(restored!=null)
		    {
			    // A draft can only be resumed by the cashier and register recorded in it.
			    if(restored.Request.Cashier!=cashier!.Id || restored.Request.RegisterId!=commercialRegister!.Number.RegisterId) throw new InvalidOperationException("Sign in with the original cashier and register to resume this saved account payment.");
			    account=restored.Request.Account;
		    }
		    else
		    {
			    // Each search returns the cached matches at once and also requests a lookup, so
			    // the sync process can refresh the cache.
			    PosLookupDialog<CustomerAccount> lookup=new("Choose account customer","Customer name starts with…",async(term,cancellation)=>(await Task.Run(()=>{ var found=disk.FindCachedAccounts(term); disk.RequestAccountLookup(term); return found; },cancellation)).Select(x=>new LookupItem<CustomerAccount>(x,x.Name,"Balance $"+x.Balance.ToString("0.00"))).ToArray(),"Enter a name and press Search.","Choose","green",64,false,false);
		    await ShowDialogAsync(lookup); CustomerAccount? chosen=await lookup.Answer;
		    if(chosen is null) return;
		    await Task.Run(()=>disk.RequestAccountLookup(string.Empty,chosen.CustomerId));
		    SyncProcessManager.Start(false);
		    account=null;
		    // Polls the cache up to 20 times, 400 ms apart, which is about 8 seconds, for the
		    // requested account to arrive.
		    for(int attempt=0; attempt<20; attempt++)
		    {
			    account=await Task.Run(() => disk!.ReadCachedAccount(chosen!.CustomerId));
			    if(account != null) break;
			    await Task.Delay(400);
		    }
		    account = account ?? throw new InvalidOperationException("The account invoices are not available locally yet. SClient is retrieving them; try this customer again.");
		    if(account.Invoices.Count==0) { await Message("Pay Account", "This customer has no locally outstanding invoices."); return; }
		    }
		    // Each call of the request factory makes a new operation id and keeps only the
		    // allocated invoices on the account. With no installation, every tender option is
		    // hidden.
		    AccountPaymentPage page=new(account,store!,paired.Peer.ClientId,allocations=>new AccountPaymentRequest(Guid.NewGuid(),commercialGateway!.TargetId,commercialRegister!.Number.RegisterId,stationNumber,cashier!.Id,account! with { Invoices=allocations.Select(x=>x.Invoice).ToArray() },allocations,decimal.Zero,decimal.Zero,EmployeeClockRules.LocalSecond(DateTime.Now)),(draft,kind,amount,accountPage)=>RunAccountJalreraAsync(draft,accountPage,kind,amount),posInstallation?.PaymentVisibility??new PosTenderVisibility(false,false,false,false,false,false,false,false,false,false),restored);
		    await ShowDialogAsync(page);
		    AccountPaymentRecord? done=await page.Answer;
		    if(done!=null)
			    await OutputAccountReceipt(done);
		    else
		    {
			    // A draft still on disk means the payment was saved rather than abandoned.
			    AccountPaymentDraft? recovered=await Task.Run(disk.ReadAccountDraft);
			    Status(recovered==null?"Ready":"Account payment saved · Resume it from option 10",false);
		    }
	    }
	    catch(Exception ex) { await Message("Pay Account", ex.Message); }
	    }
	    finally { await RefreshPendingStationOperations();editing=false;FocusCode(); }
    }
}
