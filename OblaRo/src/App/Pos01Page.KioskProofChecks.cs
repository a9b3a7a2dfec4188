/*
 * Holds small helper classes that a kiosk proof run on Pos01Page uses to drive the kiosk screens
 * and read back what the sale store recorded. Each class bundles references, such as the page, a
 * SqliteSaleStore, a posting or a dialog, with methods that each answer one question: a stored
 * posting, a receipt output, whether a sale is queued, or whether a JavaScript expression on the
 * kiosk web view is true. KioskProofChecks.Check stops the run at the first false condition and
 * otherwise appends the label, so its list holds the passed checks in order. Receipt printing runs
 * from ReceiptOutputScope through ReceiptPrintScope to ReceiptAcknowledgement, while
 * ReceiptPaperScope builds the bytes. The Task<bool> probes on KioskProofRun have the shape of the
 * conditions that OpenStaffMenuAsync hands to Pos01Page.WaitForKiosk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Core;
using OblaRo.Wpf;
using OblaRo.Storage;
using OblaRo.Sync;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
namespace OblaRo.App;
public sealed partial class Pos01Page:ModalHostPage{
/// <summary>
/// Both read methods look up the sale id from the session's current header at call time, so a
/// second call reads the posting for whatever sale is current then, which lets a run compare a
/// posting before and after a step.
/// </summary>
private sealed class PostingReadScope{
internal Pos01Page page;
internal SqliteSaleStore disk;
internal CommercialSalePosting ReadCurrentPosting(){return this.disk.ReadPosting(this.page.session.Current.Header.SaleId);}

internal CommercialSalePosting RereadCurrentPosting(){return this.disk.ReadPosting(this.page.session.Current.Header.SaleId);}
}

private sealed class PaymentFixtureScope{
/// <summary>
/// Counts the review and returns an already completed Failed response with zero amounts and empty
/// strings; it never awaits and ignores the amount, token and dialog.
/// </summary>
internal Task<JalreraPaymentResponse>ReviewNotFound(decimal amount,CancellationToken token,JalreraPaymentDialog dialog)
{int d=this.reviews;this.reviews=d+1;return Task.FromResult(new JalreraPaymentResponse(JalreraPaymentState.Failed,"100023","NOT FOUND",decimal.Zero,"","","","","","","",decimal.Zero,decimal.Zero,""));}

internal bool IsSavedLoaded()
{return this.saved.IsLoaded;}

/// <summary>
/// The counter is raised before the throw, so manualSends records every attempt even though each
/// call fails. Because the method is not async, the exception reaches the caller directly rather
/// than through a faulted task.
/// </summary>
internal Task<JalreraPaymentResponse>SendManual(decimal amount,CancellationToken token,JalreraPaymentDialog dialog)
{int d=this.manualSends;this.manualSends=d+1;throw new InvalidOperationException("No device in fixture");}

internal bool IsManualLoaded()
{return this.manual.IsLoaded;}
internal int reviews; internal JalreraPaymentDialog saved; internal int manualSends; internal JalreraPaymentDialog manual;
}

private sealed class PinpadCancelScope{
/// <summary>
/// Records the call and amount and attaches the preview terminal to the dialog, then returns the
/// pending task of the response source, so the payment stays unresolved until the run completes
/// that source.
/// </summary>
internal Task<JalreraPaymentResponse>SendToPinpad(decimal amount,CancellationToken token,JalreraPaymentDialog current){
++this.sends;this.sentAmount=amount;
current.AttachTerminal(this.control);
return this.response.Task;}

/// <summary>
/// True only after exactly one send and while the cancel button carries the pinpad caption; a
/// second send makes it false.
/// </summary>
internal bool IsWaitingOnPinpad()
{return this.sends==1&&this.body.Cancel.Caption=="Cancel on PINPAD";}

/// <summary>
/// Counts requests seen by the preview terminal control, which is separate from the sends counted
/// by SendToPinpad.
/// </summary>
internal bool HasSingleRequest()
{return this.control.Requests==1;}

internal bool IsCancelDisabled()
{return !this.body.Cancel.IsEnabled;}

/// <summary>
/// Requires both the waiting indicator to be hidden and the cancel caption to have changed back.
/// </summary>
internal bool IsBackToPayment()
{return !this.body.Waiting.IsVisible&&this.body.Cancel.Caption=="Back to payment";}
internal int sends; internal decimal sentAmount; internal KioskPreviewPinpadControl control; internal TaskCompletionSource<JalreraPaymentResponse> response; internal CashPanelLayout body;
}

private sealed class ReceiptOutputScope{
/// <summary>
/// Every read in this scope is keyed by the posting's SaleId. The three ReadReceiptOutput methods
/// run the same query on the Receipt channel and differ only in the point of the run where they are
/// called.
/// </summary>
internal ReceiptOutput ReadSaleOutput()
{return this.disk.ReadReceiptOutput(this.posting.SaleId,ReceiptOutputChannel.Receipt);}

internal IReadOnlyList<ReceiptDocument>ReadDocuments()
{return this.disk.ReadReceiptDocuments(this.posting.SaleId);}

/// <summary>
/// True if the store still has the sale queued or holds a deferred receipt for it; either one is
/// enough.
/// </summary>
internal bool IsQueuedOrDeferred()
{return this.disk.IsCommercialSaleQueued(this.posting.SaleId)||this.disk.HasDeferredReceipt(this.posting.SaleId);}

internal bool HasDeferredDetails()
{return this.disk.HasDeferredDetails(this.posting.SaleId);}

internal ReceiptOutput ReadDeferredOutput()
{return this.disk.ReadReceiptOutput(this.posting.SaleId,ReceiptOutputChannel.Receipt);}

internal ReceiptOutput RereadSaleOutput()
{return this.disk.ReadReceiptOutput(this.posting.SaleId,ReceiptOutputChannel.Receipt);}

internal SqliteSaleStore disk; internal CommercialSalePosting posting; internal Pos01Page page;
}

private sealed class ReceiptPrintScope{
/// <summary>
/// Returns the store's answer for whether output for this plan may start; PrintAsync is meant to
/// follow only a true result.
/// </summary>
internal bool TryBegin()
{return this.receipt.disk.TryBeginReceiptOutput(this.plan);}

internal async Task PrintAsync(){
// The acknowledgement keeps a link back to this scope so Confirm can reach the store and the plan.
var acknowledgement=new ReceiptAcknowledgement{output=this};
try{
// Sends the plan's bytes to the plan's device under the job name "OblaRo " plus the invoice,
// cancelled by the timeout token; the returned job number is kept for confirmation.
acknowledgement.job=await RawReceiptDevice.SendAsync(this.plan.Device,"OblaRo "+this.plan.Invoice,this.plan.Bytes,this.timeout.Token,null);
// Confirmation runs on a thread-pool thread and only after a send that did not throw, so the store
// never confirms output the device refused.
await Task.Run(new Action(acknowledgement.Confirm));
}
catch(Exception ex){
this.receipt.page.RecordPaidSaleEvent(this.receipt.posting,"Receipt device acknowledgement",ex,"Review",this.receipt.disk,"D:\\OblaRo WPF\\src\\OblaRo.App\\Pos01Page.Printing.cs",73,"OutputConfirmedReceipt");throw;}
}
internal bool itemPaper; internal IReadOnlyList<ReceiptDocument> documents; internal ReceiptDevice device; internal bool cardPaper; internal ReceiptDocument[] cardDocuments;
internal ReceiptOutputPlan plan; internal CancellationTokenSource timeout; internal ReceiptOutputScope receipt;
}

private sealed class ReceiptPaperScope{
/// <summary>
/// Item paper comes first and needs exactly one Sale document, since Single throws on none or
/// several. Card papers follow in array order. With both flags false the result is an empty array.
/// </summary>
internal byte[] BuildPaper(){List<byte> l=new List<byte>();if(this.output.itemPaper)l.AddRange(FoxProReceiptPaper.Build(this.output.documents.Single(x=>x.Kind==ReceiptDocumentKind.Sale),this.brand,this.output.device,this.logo,false));if(this.output.cardPaper)foreach(ReceiptDocument cardDocument in this.output.cardDocuments)l.AddRange(FoxProReceiptPaper.Build(cardDocument,this.brand,this.output.device,this.logo,false));return l.ToArray();}

internal ReceiptBranding brand; internal byte[] logo; internal ReceiptPrintScope output;
}

private sealed class ReceiptAcknowledgement{
internal void Confirm()
{this.output.receipt.disk.ConfirmReceiptOutput(this.output.plan, job );}
/// <summary>
/// job stays 0 until PrintAsync assigns the device's job number.
/// </summary>
internal uint job; internal ReceiptPrintScope output;
}

private sealed class KioskProofChecks{
/// <summary>
/// Throws with the label as its message on a false condition; only passing labels are added to
/// checks.
/// </summary>
internal void Check(bool ok,string label)
{if(!ok)throw new InvalidOperationException(label);checks.Add(label);}

/// <summary>
/// Returns a record copy whose image path is the category photo with ".missing" appended, for
/// example "cat.png" becomes "cat.png.missing", leaving the other members unchanged.
/// </summary>
internal PosMenu WithMissingPhoto(PosMenu m){return m with{Image=this.categoryPhoto+".missing"};}

/// <summary>
/// Makes two checks over the visual tree: no element may have a gradient background or a shadow,
/// and at least one Border must be white, either through BackgroundColor or through a solid brush.
/// </summary>
internal void CheckFlatSurface(IVisualTreeElement root,string label)
{Check(Pos01Page.EnumerateVisualTree(root).OfType<VisualElement>().All(x=>x.Background is not GradientBrush && x.Shadow==null),label+" has no gradient or shadow");
Check(Pos01Page.EnumerateVisualTree(root).OfType<Border>().Any(x=>Colors.White.Equals(x.BackgroundColor)||(x.Background is SolidColorBrush b&&Colors.White.Equals(b.Color))),label+" uses the kiosk white surface");}
internal List<string> checks; internal Window owner; internal string categoryPhoto; internal Func<PosMenu,PosMenu> missingPhoto;
}

private sealed class KioskProofRun{
/// <summary>
/// The flag is set before the page is swapped, so ReturnedToRegister can tell this path apart from
/// other page changes.
/// </summary>
internal void ReturnToRegister()
{this.returned=true;this.proof.owner.Page=new MainPage(null,false,null,default,true,null);}

internal void ShowKiosk()
{this.proof.owner.Page=this.page;}

internal bool returned; internal Pos01Page page; internal CartSession cart; internal KioskPreviewCatalog source; internal KioskProofChecks proof;
internal Func<Task<bool>> firstWait; internal Func<Task<bool>> secondWait; internal Func<Task<bool>> thirdWait; internal Func<Task<bool>> fourthWait;

/// <summary>
/// A null script result becomes an empty string, which IsTrueAsync then treats as false.
/// </summary>
internal async Task<string>EvaluateAsync(string script){return await this.page.kioskWeb.EvaluateJavaScriptAsync(script)??"";}

/// <summary>
/// Wrapping in Boolean() turns any JavaScript value into "true" or "false". A found element gives
/// "true", while null, undefined or 0 give "false"; only the exact string "true" passes.
/// </summary>
internal async Task<bool>IsTrueAsync(string expression){return await this.EvaluateAsync("Boolean("+expression+")")=="true";}

internal Task<bool>HasDiningChoices()
{return IsTrueAsync("document.querySelector('.dining-choices button')");}

internal Task<bool>HasProducts()
{return IsTrueAsync("document.querySelectorAll('.product').length > 0");}

/// <summary>
/// The optional chaining makes a missing image give undefined &gt; 0, which is false, rather than a
/// script error.
/// </summary>
internal Task<bool>CategoryPhotoLoaded()
{return IsTrueAsync("document.querySelector('nav .category-photo')?.naturalWidth > 0");}

internal Task<bool>CategoryPhotoHidden()
{return IsTrueAsync("!document.querySelector('nav .category-photo')");}

internal Task<bool>CategoryPhotoLoadedAgain()
{return IsTrueAsync("document.querySelector('nav .category-photo')?.naturalWidth > 0");}

internal Task<bool>CategoryPhotoHiddenAgain()
{return IsTrueAsync("!document.querySelector('nav .category-photo')");}

internal Task<bool>CategoryPhotoRestored()
{return this.IsTrueAsync("document.querySelector('nav .category-photo')?.naturalWidth > 0");}

/// <summary>
/// Passes no category id, so the page is read from the uncategorized catalog.
/// </summary>
internal Task<PosProductSearchPage>ReadCatalogPage(int p,CancellationToken ct)
{return this.page.KioskCatalogPage(default(int?),p,ct);}

internal Task<PosProductSearchPage>ReadCatalogPageAgain(int p,CancellationToken ct)
{return this.page.KioskCatalogPage(default(int?),p,ct);}

internal Task<bool>HasNoCategoryButtons()
{return this.IsTrueAsync("document.querySelectorAll('nav button').length === 0");}

internal Task<bool>HasMealsCategory()
{return this.IsTrueAsync("Array.from(document.querySelectorAll('nav button')).some(b=>b.textContent==='Meals')");}

internal Task<bool>HasThreeModifierSteps()
{return this.IsTrueAsync("document.querySelectorAll('.modifier-progress li').length === 3");}

internal Task<bool>ModifierProductPhotoLoaded()
{return this.IsTrueAsync("document.querySelector('.modifier-product img')?.naturalWidth > 0");}

/// <summary>
/// Reads the heading of the group that carries the data-active attribute, so this follows which
/// modifier step is current.
/// </summary>
internal Task<bool>ToppingsActive()
{return this.IsTrueAsync("document.querySelector('.modifier-group[data-active] .modifier-heading h2').textContent === 'Toppings'");}

internal Task<bool>SauceActive()
{return this.IsTrueAsync("document.querySelector('.modifier-group[data-active] .modifier-heading h2').textContent === 'Sauce'");}

internal Task<bool>ToppingsActiveAgain()
{return this.IsTrueAsync("document.querySelector('.modifier-group[data-active] .modifier-heading h2').textContent === 'Toppings'");}

internal Task<bool>ProductShown()
{return this.IsTrueAsync("document.querySelector('.product')");}

/// <summary>
/// Reads page state directly instead of the web view; menu 10 must be selected and the page must
/// not be busy.
/// </summary>
internal Task<bool>MenuTenSelected()
{return Task.FromResult(this.page.kioskSelectedMenu?.Id==10&&!this.page.kioskBusy);}

internal Task<bool>HasSingleCheckbox()
{return this.IsTrueAsync("document.querySelectorAll('.react-aria-Checkbox').length === 1");}

internal Task<bool>ModifierCardPhotoLoaded()
{return this.IsTrueAsync("document.querySelector('.modifier-card img')?.naturalWidth > 0");}

internal Task<bool>HasSixLines()
{return Task.FromResult(this.cart.Current.Lines.Count==6);}

internal Task<bool>AddDisabled()
{return this.IsTrueAsync("document.querySelector('.product-add')?.disabled");}

/// <summary>
/// Needs the add button to exist and be enabled, and the floating start-over button to be enabled
/// too.
/// </summary>
internal Task<bool>AddEnabled()
{return this.IsTrueAsync("document.querySelector('.product-add') && !document.querySelector('.product-add').disabled && !document.querySelector('.start-over-floating').disabled");}

internal Task<bool>CartOpen()
{return this.IsTrueAsync("document.querySelector('aside.open .cart-back')");}

internal Task<bool>CartPhotosLoaded()
{return this.IsTrueAsync("document.querySelector('.cart-product-photo')?.naturalWidth > 0 && document.querySelector('.order-option-photos img')?.naturalWidth > 0 && !document.querySelector('.cart-clear').disabled");}

internal Task<bool>ClearConfirmShown()
{return this.IsTrueAsync("document.querySelector('.clear-confirm')");}

internal Task<bool>CartClosed()
{return this.IsTrueAsync("!document.querySelector('aside.open') && document.querySelector('.product')");}

internal Task<bool>TipChoiceShown()
{return this.IsTrueAsync("document.querySelector('.tip-choice')");}

internal Task<bool>PayOptionsShown()
{return this.IsTrueAsync("document.querySelector('.pay-options')");}

internal Task<bool>CardReviewShown()
{return this.IsTrueAsync("document.querySelector('.card-review-summary')");}

internal Task<bool>PayOptionsShownAgain()
{return this.IsTrueAsync("document.querySelector('.pay-options')");}

internal Task<bool>TipChoiceShownAgain()
{return this.IsTrueAsync("document.querySelector('.tip-choice')");}

internal Task<bool>EditModifiersShown()
{return this.IsTrueAsync("document.querySelector('aside.open .edit-modifiers')");}

internal Task<bool>EditModifiersEnabled()
{return this.IsTrueAsync("!document.querySelector('.edit-modifiers').disabled");}

internal Task<bool>SaveChangesShown()
{return this.IsTrueAsync("document.querySelector('.modifier-actions .primary')?.textContent==='Save changes'");}

internal Task<bool>EditModifiersShownAgain()
{return this.IsTrueAsync("document.querySelector('aside.open .edit-modifiers')");}

internal Task<bool>EditModifiersEnabledAgain()
{return this.IsTrueAsync("!document.querySelector('.edit-modifiers').disabled");}

internal Task<bool>ModifierInputShown()
{return this.IsTrueAsync("document.querySelector('.modifier-card input')");}

internal Task<bool>EditModifiersShownLast()
{return this.IsTrueAsync("document.querySelector('aside.open .edit-modifiers')");}

internal Task<bool>TipChoiceShownLast()
{return this.IsTrueAsync("document.querySelector('.tip-choice')");}

internal Task<bool>CartOpenWithProducts()
{return this.IsTrueAsync("document.querySelector('aside.open') && document.querySelector('.product')");}

internal Task<bool>ClearConfirmButtonShown()
{return this.IsTrueAsync("document.querySelector('.clear-confirm button:last-child')");}

/// <summary>
/// Checked against the session cart, not the web view, and also requires the kiosk to be idle.
/// </summary>
internal Task<bool>CartEmptyAndIdle()
{return Task.FromResult(this.cart.Current.Lines.Count==0&&!this.page.kioskBusy);}

/// <summary>
/// Passes only when no cart aside exists, the mobile cart button is disabled, and products are
/// still shown.
/// </summary>
internal Task<bool>MobileCartDisabled()
{return this.IsTrueAsync("!document.querySelector('aside') && document.querySelector('.mobile-cart')?.disabled && document.querySelector('.product')");}

internal Task<bool>OptionsShown()
{return this.IsTrueAsync("document.querySelector('.options')");}

internal Task<bool>HasTwoLinesAndIdle()
{return Task.FromResult(this.cart.Current.Lines.Count==2&&!this.page.kioskBusy);}

internal Task<bool>OptionsShownAgain()
{return this.IsTrueAsync("document.querySelector('.options')");}

internal Task<bool>ProductShownAgain()
{return this.IsTrueAsync("document.querySelector('.product')");}

internal async Task OpenStaffMenuAsync(bool rejectFirst=false){
 // Before opening, the page must show no staff menu, which holds while an order is active.
 this.proof.Check(await this.IsTrueAsync("!document.querySelector('.staff-menu')"),"Active order does not expose staff settings");
 this.page.KioskStaff();
 // The cast below relies on this wait having seen a ManagerApprovalPage as the active dialog.
 await Pos01Page.WaitForKiosk(()=>Task.FromResult(this.page.ActiveDialog is ManagerApprovalPage),"staff authorization");
 ManagerApprovalPage auth=(ManagerApprovalPage)this.page.ActiveDialog;
 this.proof.CheckFlatSurface(auth,"Authorization");
 // Single requires the authorization page to contain exactly one Entry.
 var entry=Pos01Page.EnumerateVisualTree(auth).OfType<Entry>().Single();
 // The optional rejection waits for a counted attempt and a visible wrong-password label, then
 // requires the same dialog to stay open and no return to the register.
 if(rejectFirst){entry.Text="incorrect";Pos01Page.ClickVisitButton(auth,"ENTER");await Pos01Page.WaitForKiosk(()=>Task.FromResult(this.source.AuthorizationAttempts>0&&Pos01Page.EnumerateVisualTree(auth).OfType<Label>().Any(x=>x.Text?.Contains("Wrong Password")==true)),"rejected authorization");this.proof.Check(this.page.ActiveDialog==auth&&!this.returned,"A wrong staff key cannot open the menu or log out");}
 // Enters the staff key and submits; the next wait passes only once the settings dialog replaces
 // the authorization page.
 entry.Text="2468";Pos01Page.ClickVisitButton(auth,"ENTER");
 await Pos01Page.WaitForKiosk(()=>Task.FromResult(this.page.ActiveDialog is KioskSettingsDialog),"kiosk menu");
 this.proof.CheckFlatSurface(this.page.ActiveDialog,"Kiosk menu");
 // Each of the seven captions must appear as the text of some button in the settings dialog.
 this.proof.Check(new[]{"Automatic","Landscape","Portrait","Saved order tickets","Register Report","Log out","Return to kiosk"}.All(name=>Pos01Page.EnumerateVisualTree(this.page.ActiveDialog).OfType<Button>().Any(b=>b.Text==name)),"Staff menu exposes all settings and Log out");}

/// <summary>
/// Idle means not busy and no modal open.
/// </summary>
internal Task<bool>IsIdle()
{return Task.FromResult(!this.page.kioskBusy&&!this.page.IsModalOpen);}

/// <summary>
/// A return counts only if ReturnedToRegister ran, the window now shows a MainPage, and the kiosk
/// web view has been released.
/// </summary>
internal Task<bool>ReturnedToRegister()
{return Task.FromResult(returned&&this.proof.owner.Page is MainPage&&this.page.kioskWeb==null);}
}

private sealed partial class AccountPaymentScope{
/// <summary>
/// Reads account payments with no customer filter and the flag set to true; IsUnqueued then keeps
/// records whose operation id the store no longer has queued.
/// </summary>
internal IReadOnlyList<AccountPaymentRecord>ReadAccountPayments()
{return this.disk.ReadAccountPayments(default(Guid?),true);}

internal bool IsUnqueued(AccountPaymentRecord x)
{return !this.disk.IsAccountQueued(x.Request.OperationId);}

/// <summary>
/// Each call creates a new operation id. The account is copied with Invoices replaced by the
/// allocations' invoices in the same order, the two amounts are zero, and the time is DateTime.Now
/// passed through EmployeeClockRules.LocalSecond.
/// </summary>
internal AccountPaymentRequest BuildPaymentRequest(IReadOnlyList<AccountAllocation> allocations)
{return new AccountPaymentRequest(Guid.NewGuid(),this.page.commercialGateway.TargetId,this.page.commercialRegister.Number.RegisterId,this.page.stationNumber,this.page.cashier.Id,this.account with{Invoices=allocations.Select(x=>x.Invoice).ToArray()},allocations,decimal.Zero,decimal.Zero,EmployeeClockRules.LocalSecond(DateTime.Now));}

internal Pos01Page page; internal SqliteSaleStore disk; internal SyncCloseoutClientSettings paired; internal CustomerAccount account; internal Func<AccountPaymentRecord,bool> unqueuedFilter;
}
}
