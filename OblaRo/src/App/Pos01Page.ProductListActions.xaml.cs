using Microsoft.Maui.Controls;
using OblaRo.Core;
using OblaRo.Connection;
using OblaRo.Storage;
using OblaRo.Sync;
using WebView = Microsoft.Maui.Controls.WebView;
namespace OblaRo.App;
public sealed partial class Pos01Page:ModalHostPage{
void UpdateProductListVisibility()
{
// Prefetch is cancelled when the list is hidden or à la carte browsing takes over, so images are
// not loaded for tiles that are not on screen.
if(!productListOpen||alaCarte.Browsing)CancelProductPrefetch();
ConfigureProductListImages();
QueueSaleState();
RefreshScaleInputScope();
if(productListPanel!=null)
{
productListPanel.SetOpen(productListOpen);
productListPanel.Toolbar.IsVisible=productListOpen;
productListPanel.SetAlaCarteMode(alaCarteOpen,BackAlaCarte,HomeAlaCarte,AlaCarteBackTitle);
}
alaCartePlacement?.SetExpanded(alaCarteOpen);
if(normalRight!=null)normalRight.IsVisible=!productListOpen;
{if(categoryPanel?.Content is MainMenuPanel panel)panel.SetOpen(!productListOpen);}
if(ordinarySaleHeader!=null)ordinarySaleHeader.IsVisible=!productListOpen;
if(ordinaryToolsHeader!=null)ordinaryToolsHeader.IsVisible=!productListOpen;
 UpdateCashHeaderVisibility();
}
void CloseProductList()
{
if(editing||loadingProductList)return;
// With à la carte open, close steps back one level instead of closing the whole list.
if(alaCarteOpen)
{
BackAlaCarte();
return;
}
var returnTimer=System.Diagnostics.Stopwatch.GetTimestamp();
if(productListOpen)UiDiagnostics.Record("Main screen entered");
productListPanel?.HideKeyboard();
menuNotes.Clear();
productListOpen=false;
// A windowed list keeps its filter across closes; only the full list resets it.
if(!productListState.IsWindowed)productListState.SetFilter("");
buffer="";
UpdateInput();
// The menu is rebuilt only when it has left the top-level page state, so returning from an
// unchanged main menu reuses the existing panel.
bool rebuildMenu=menuItems!=null||menuParent!=mainHeadPage||categoryPage!=0||categoryPanel?.Content is not MainMenuPanel;
menuItems=null;
menuParent=mainHeadPage;
categoryPage=0;
if(rebuildMenu)RefreshCategories();
UpdateProductListVisibility();
FocusCode();
UiDiagnostics.Record(rebuildMenu?"Main return menu rebuilt":"Main return menu reused",null,System.Diagnostics.Stopwatch.GetElapsedTime(returnTimer).TotalMilliseconds);
}
async Task ShowProductOrders()
{
if(!active||editing||loading||loadingProductList||pendingWrites!=0||IsModalOpen)return;
buffer="";UpdateInput();productListPanel?.HideKeyboard();await ShowOrders(false);
}
void OpenTrialProductList()
{
if(editing)return;
productListState.Load(TrialProduct.All.Where(x=>x.Group=="PRODUCE LIST").Select(x=>new PosMenu(x.Id,x.Name,x.Barcode,0,0,0,false,"",0,false)).ToArray());
productImages=new Dictionary<string,string>();
productListPanel?.SetImages(productImages);
productListOpen=true;
UpdateProductListVisibility();
}
async Task ChooseProductTile(PosMenu item)
{
if(!active||editing||loading||loadingProductList||IsModalOpen||session==null)return;
// Captured before any await so later checks can detect that the sale changed underneath this
// choice.
var selectedSale=session.Current.Header.SaleId;
var note=menuNotes.Capture(null);
if(catalog==null)
{
var item2=TrialProduct.All.FirstOrDefault(x=>x.Barcode==item.Code);
if(item2!=null)await AddProduct(item2);
return;
}
if(posInstallation==null)return;
try
{
if(alaCarte.Browsing)
{
await ChooseAlaCarteEntry(item);return;
}
// Items without a barcode cannot be found by code, so open their product-list entries.
if(item.Code.Length==0)
{
// These list kinds hold sellable products rather than departments, so an empty code cannot be
// drilled into and opening it as a department would show the wrong list.
if(productListSource?.Kind is PosProductListKind.Section or PosProductListKind.Section or PosProductListKind.LegacyMenu or PosProductListKind.LegacyMenu)
{
Status("This product has no barcode configured. Review it in Items.",false);
return;
}
await OpenProductList(item.Id,false,productListSource==null?null:new PosProductListSource(PosProductListKind.Department,item.Id),null);
return;
}
// Scans are serialized so a tile lookup cannot interleave with another lookup that adds lines to
// the same sale.
await scans.WaitAsync();
try
{
// The sale is compared with the one captured before waiting, so a product is never added to a
// different sale than the one the cashier tapped in.
if(!active||editing||IsModalOpen||session.Current.Header.SaleId!=selectedSale)return;
using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(15));
var catalogProduct=await catalog.FindAsync(item.Code,posInstallation,timeout.Token);
// The check repeats after the lookup because the sale or modal state can change while the catalog
// query is awaited.
if(!active||editing||IsModalOpen||session.Current.Header.SaleId!=selectedSale)
{
Status("Sale changed during lookup · Choose the product again when ready");
return;
}
if(catalogProduct==null)StatusError("Invalid barcode or item number: "+item.Code);
else await AddCatalogProduct(catalogProduct,note);
}
finally {scans.Release();}
}
catch(OperationCanceledException) {StatusError("Product lookup timed out · Choose the product again");}
catch(Exception ex) when(ex is System.IO.IOException or InvalidOperationException)
{await Message("Product unavailable",UserFacingMessages.Text(ex.Message));}
finally {FocusCode();}
}
void LogOff()
{
LogOffAsync();
}
async Task LogOffAsync()
{
if(pendingWrites!=0||editing) {Status("Please wait for the current operation.",false);return;}
// Settled sales are re-read before logging off; if the sale is still settled, log off is refused
// rather than leaving a paid sale behind.
if(Commercial&&session?.Current.Header.Status is "CashSettled" or "TenderSettled")
{
// A dialog closed by the native back action may return before the database
// settles. Re-read the durable sale state and never treat it as abandoned.
await ResolveCheckout();
if(session?.Current.Header.Status is "CashSettled" or "TenderSettled")return;
}
if(catalog!=null&&Pos01Calculator.UnpaidTotals(lines).Total!=0m)
{Status("The balance must be zero before Log Off. Finish or clear the current draft.",false);return;}
if(Commercial&&session!=null&&lines.Count!=0)
{Status("Clear the remaining lines or save the order before changing cashiers.",false);return;}
returnToLogin();
}
void BindKeyboard()
{
// Unbinding first keeps repeated binds from attaching handlers twice.
UnbindKeyboard();
if(Kiosk)return;
if(saleWeb!=null){BindReactSaleKeyboard();return;}
AttachCartDismiss();
if(layoutPreview)return;
#if WINDOWS
var handler=((Microsoft.Maui.IElementHandler)root.Handler)?.PlatformView as Microsoft.UI.Xaml.UIElement;
if(handler!=null)
{
keyboardRoot=handler;
keyboardRoot.PreviewKeyDown+=FormKeyPress;
#endif
BindScanFocus();
// The final true also delivers pointer events already handled by child controls, so any touch
// counts as activity.
#if WINDOWS
handler.AddHandler(Microsoft.UI.Xaml.UIElement.PointerPressedEvent,new Microsoft.UI.Xaml.Input.PointerEventHandler(ActivityPointer),true);
handler.AddHandler(Microsoft.UI.Xaml.UIElement.PointerMovedEvent,new Microsoft.UI.Xaml.Input.PointerEventHandler(ActivityPointer),true);
}
else root.Loaded+=RootLoaded;
#endif

FocusCode();
}
void RootLoaded(object sender,EventArgs args)
{root.Loaded-=RootLoaded;BindKeyboard();}
void UnbindKeyboard()
{
// Bumping the generation invalidates any queued code-focus request from the previous binding.
codeFocusGeneration++;codeFocusQueued=false;scanPointerDown=false;DetachCartDismiss();UnbindScanFocus();
#if WINDOWS
if(keyboardRoot!=null)
{
keyboardRoot.PreviewKeyDown-=FormKeyPress;
// Remove the PointerPressed/PointerMoved handlers added in BindKeyboard, mirroring the
// pattern used for PreviewKeyDown. Otherwise pointer activity delivers to a torn-down
// closure across logout/login.
keyboardRoot.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerPressedEvent,new Microsoft.UI.Xaml.Input.PointerEventHandler(ActivityPointer));
keyboardRoot.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerMovedEvent,new Microsoft.UI.Xaml.Input.PointerEventHandler(ActivityPointer));
keyboardRoot=null;
}
#endif
}
#if WINDOWS
void FormKeyPress(object sender,Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
{
static bool Down(Windows.System.VirtualKey key)=>(Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key)&Windows.UI.Core.CoreVirtualKeyStates.Down)!=0;
RecordActivity();
if(active&&!editing&&!IsModalOpen&&alaCarteOpen)
{
// Escape steps back one à la carte level before the general checks, because this path must work
// even while the product list is open.
if(Window?.Page==this&&e.Key==Windows.System.VirtualKey.Escape)
{e.Handled=true;BackAlaCarte();return;}
}
// Everything below feeds the cashier buffer, so it stops whenever a dialog, editor or the product
// list owns input or this page is not the window's page.
if(!active||editing||IsModalOpen||productListOpen||Window?.Page!=this)return;
// Ctrl/Alt/Win chords belong to Windows and form navigation, not the cashier keypad buffer.
if(Down(Windows.System.VirtualKey.Control)||Down(Windows.System.VirtualKey.Menu)||Down(Windows.System.VirtualKey.LeftWindows)||
Down(Windows.System.VirtualKey.RightWindows))return;
int code=(int)e.Key;
// Key codes 48-57 are the top-row digits; with Shift held they are symbols, so only the unshifted
// key is taken as a digit.
if(code>=48&&code<=57&&!Down(Windows.System.VirtualKey.Shift))
{e.Handled=true;Key(((char)code).ToString());}
else if(code>=96&&code<=105){e.Handled=true;Key(((char)(code-48)).ToString());}
else if(code==13){e.Handled=true;Key("Enter");}
else if(code==8){e.Handled=true;Key("Backspace");}
else if(code==38||code==40){e.Handled=true;MoveSelection(code==38?-1:1);}
else if(code==27){e.Handled=true;}
}
#endif
void StartCustomerDisplay()
{
if(Kiosk||!active||!Commercial||posInstallation==null||customerDisplay!=null)return;
try
{
customerDisplayStartupError=null;
if(Window==null)return;
customerDisplayOwner=CustomerDisplayOwner.For(Window);
var folder=CustomerDisplayClient.Folder(storagePath);
var settings=new CustomerDisplayStationSettings(posInstallation.SeikoCustomerDisplay,posInstallation.ReceiptPrinter?.Name??"",
posInstallation.ReceiptFormat.PrinterModel==2,
CustomerDisplayView.Clean(posInstallation.ReceiptFormat.Branding?.Name??"OblaRo"));
// Remember disabled configuration too, so a later writer can clear the display
// instead of assuming that no declared Seiko station exists.
CustomerDisplayOwner.Remember(folder,settings);
// Enforce configuration changed while the POS stayed open.
if(!settings.Enabled)
{customerDisplayOwner.Disable();return;}
customerDisplay=customerDisplayOwner.Attach(this,folder,posInstallation.ReceiptPrinter?.Name??"",
posInstallation.ReceiptFormat.PrinterModel==2,
CustomerDisplayView.Clean(posInstallation.ReceiptFormat.Branding?.Name??"OblaRo"));
// The display is seeded with the current totals so it does not stay blank until the next line
// change.
UpdateCustomerDisplay(Pos01Calculator.UnpaidTotals(lines));
}
catch(Exception ex){customerDisplayStartupError=UserFacingMessages.Text(ex.Message);}
}
void StopCustomerDisplay()
{
// Release this window only when it already owns the display. Closing a modal must
// not clear another POS window that is now responsible for the transaction.
customerDisplayOwner?.ShowClosed(this,posInstallation?.ReceiptFormat.Branding?.Name??"OblaRo");
customerDisplay=null;
customerDisplayOwner=null;
}
void UpdateCustomerDisplay(SaleTotals totals)
{
if(Kiosk||!active||customerDisplay==null||session==null)return;
try{customerDisplay.Publish(CustomerDisplayView.GraphicSale(session.Current,totals,posInstallation?.ReceiptFormat.Branding?.Name??"OblaRo"));}
catch(Exception)
{
// Customer display communication failure must never affect a sale.
}
}
async Task ShowCustomerDisplay()
{
if(Kiosk)return;
StartCustomerDisplay();
var instance=customerDisplay;
if(instance==null)
{await Message("Customer display","Select printer type 2 · Seiko SII-RP-DSP-A01 in station settings, then reopen the POS.");return;}
var storeName=posInstallation?.ReceiptFormat.Branding?.Name??"OblaRo";
// The captured instance is compared again at save time, because ownership can move to another POS
// window while the dialog is open.
var dialog=new CustomerDisplayDialog(()=>instance.State,()=>
{
// Do not restart a display this window no longer holds.
if(customerDisplay!=instance)return Task.FromResult(false);
customerDisplay=null;
StartCustomerDisplay();
instance=customerDisplay??instance;
return Task.FromResult(customerDisplay is not null&&!customerDisplay.Completion.IsCompleted);
},()=>instance.Publish(CustomerDisplayView.GraphicTest(storeName)));
try{await ShowDialogAsync(dialog);}
finally{UpdateCustomerDisplay(Pos01Calculator.UnpaidTotals(lines));}
}
void StartDetailDispatcher()
{
if(!active || !Commercial || store == null)return;
if(detailDispatcher == null)
{
detailDispatcher=new CommercialDetailDispatcher(store,commercialGateway,(name,elapsed,error)=>UiDiagnostics.Record(name,durationMs:elapsed,error:error));
}
if(receiptDispatcher == null)
{
receiptDispatcher=new CommercialReceiptDispatcher(store,commercialGateway,(name,error)=>UiDiagnostics.Record(name,error:error));
}
}
void StopDetailDispatcher()
{
detailDispatcher?.Dispose();detailDispatcher=null;receiptDispatcher?.Dispose();receiptDispatcher=null;
}
async Task ShowPendingReceiptDetails()
{
if(editing||loading||store==null||!Commercial)return;
if(!await Authorize(PosOperation.Void))return;
editing=true;
var detail=detailDispatcher;
var runningReceipts=receiptDispatcher;
// The background dispatchers are stopped and drained first so they do not publish the same sale
// while it is reviewed here; the finally block always restarts them.
StopDetailDispatcher();
try
{
Status("Checking saved receipt details…");
if(detail!=null)await detail.Completion;
if(runningReceipts!=null)await runningReceipts.Completion;
var disk=store;
var gateway=commercialGateway;
var picker=new PosLookupDialog<CommercialSalePosting>("Pending receipt details","Invoice",(query,_)=>Task.Run<IReadOnlyList<LookupItem<CommercialSalePosting>>>(()=>disk.ReadDeferredDetails(gateway.TargetId,100,true)
.Concat(disk.ReadDeferredReceipts(gateway.TargetId,100,true))
.DistinctBy(p=>p.SaleId)
.Where(p=>string.IsNullOrWhiteSpace(query)||p.Receipt.Invoice.Contains(query.Trim(),StringComparison.OrdinalIgnoreCase))
.Select(p=>new LookupItem<CommercialSalePosting>(p,p.Receipt.Invoice,p.NeedsReview?"Payment saved · Detail confirmation needs review":"Payment saved · Details waiting to finish"))
.ToArray()),"Payments are already saved. Search to review pending details; do not collect payment again.","Review","green",64,true,false);
await ShowDialogAsync(picker);
var selected=await picker.Answer;
if(selected==null)return;
if(selected.NeedsReview)
{
var recovery=new CommercialRecoveryService(disk,gateway);
CommercialPostingReview review;
using(var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(25)))
{
review=await Task.Run(()=>recovery.PreviewSaleAsync(selected.SaleId,timeout.Token));
// Sales needing a manager void adjustment cannot be resolved here, so only the description is
// shown.
if(review.Result==CommercialReviewResult.Different)
{
await Message("Receipt details need review",CommercialRecoveryRules.Describe(review));
return;
}
// The timeout is suspended while the confirmation alert waits on the cashier, then given a fresh
// 25 seconds for the resolve call.
timeout.CancelAfter(Timeout.InfiniteTimeSpan);
if(!await DisplayAlertAsync("Review receipt "+selected.Receipt.Invoice,CommercialRecoveryRules.Describe(review),"Confirm","Keep pending"))return;
timeout.CancelAfter(TimeSpan.FromSeconds(25));
await Task.Run(()=>recovery.ResolveSaleAsync(review,cashier.Id,timeout.Token));
}
}
using var sendTimeout=new CancellationTokenSource(TimeSpan.FromSeconds(25));
// Publishing runs for every selected sale, including ones just resolved, and the result state
// decides which status text appears.
var result=await Task.Run(()=>new CommercialSalePublisher(disk,gateway,null).PublishAsync(selected.SaleId,sendTimeout.Token));
Status(result.State==SalePostingState.MainCommitted?
"Receipt details saved":"Receipt details still need review");
}
catch(Exception ex)
{
UiDiagnostics.Record("Receipt detail review pending",error:ex);
await Message("Receipt details pending","The saved payment and product details are preserved. Try again from Pending receipt details. Do not collect payment again.");
}
finally {editing=false;StartDetailDispatcher();FocusCode();}
}
async Task AddDepartmentCash(PosProduct product,DepartmentCashDirection direction)
{
if(session is null||editing)return;
var header=session.Current.Header;
if(refundNext){Status("Turn off Refund Next Item before entering a cash movement.",false);return;}
if(header.TransactionType!=1||header.EwicSale!=0||header.Order is not null||header.LegacyOrder is not null)
{Status("Finish the return, WIC sale or saved order before entering a cash movement.",false);return;}
// Only cash tenders may already be on the sale.
if(header.Tenders?.Active.Any(x=>x.Kind!=TenderKind.Cash)??false)
{Status("Remove other entered payments before adding a cash movement.",false);return;}
var requested=OblaRo.Core.PosCodeInput.RequestedPrice(buffer);
buffer="";
pendingQuantity=0;
refundNext=false;
UpdateInput();
decimal? value=requested;
if(value is null)
{
editing=true;
try
{
var entry=new NumericEntryDialog(product.Name+" · Department "+product.Department,0m,PosNumericMode.Price,false,.01m,
OblaRo.Core.DepartmentCash.Caption(direction),false,999999.99m,null,false);
await ShowDialogAsync(entry);value=await entry.Answer;
}
finally{editing=false;FocusCode();}
}
if(value is not decimal amount||!await CatalogProductAvailable(product.Id))return;
await Write(async cart=>{await cart.AddAsync(DepartmentCash.Create(product,direction,amount));selectedLine=cart.Current.Lines.Last().Noline;},true);
}
async Task EditDepartmentCash(DetailLine item)
{
// Only existing non-draft lines (Borrador not zero) need price-change authority; draft lines can
// be changed freely.
if(item.Borrador==0&&!await Authorize(PosOperation.Price))return;
var requested=OblaRo.Core.PosCodeInput.RequestedPrice(buffer);
buffer="";
pendingQuantity=0;
UpdateInput();
SelectLine(item.Noline);
foreach(var row in swipeRows.Values)row.Close();
// A price already typed into the buffer is applied directly without opening the dialog.
if(requested is decimal direct){await Write(cart=>cart.ChangePriceAsync(item.LineId,direct));return;}
decimal? result;
editing=true;
try
{
var entry=new NumericEntryDialog(item.Descrip+" · Department "+item.Depart,Math.Abs(item.Price),PosNumericMode.Price,
false,.01m,OblaRo.Core.DepartmentCash.Caption(item.DepartmentCash)+" amount",false,999999.99m,null,false);
await ShowDialogAsync(entry);result=await entry.Answer;
}
finally{editing=false;FocusCode();}
if(result is decimal value)await Write(cart=>cart.ChangePriceAsync(item.LineId,value));
}
async Task ConfirmBalancedDepartmentCash()
{
if(session==null||!await EnsureCommercialRegisterAsync(false,true,false))return;
var totals=OblaRo.Core.DepartmentCash.Summarize([session.Current]);
if(!await DisplayAlertAsync("Confirm cash movements","Cash In: $"+N(totals.Sum(x=>x.In),"0.00")+"\nCash Out: $"+N(totals.Sum(x=>x.Out),"0.00")+"\nBalance: $0.00","Confirm","Cancel"))return;
// Assign the invoice before persisting the balanced cash movements.
await AssignCommercialInvoice();
await session.ConfirmBalancedCashMovementsAsync(Guid.NewGuid());
if(await SendCommercialReceipt())await ShowCompletedSale();
UpdateTotals();
}
async Task AddDepartmentCoupon(PosProduct product)
{
if(session==null||editing)return;
var header=session.Current.Header;
// Coupons are allowed only on a plain sale, transaction type 1, with no return pending, no WIC
// sale and no attached order.
if(refundNext||header.TransactionType!=1||header.EwicSale!=0||header.Order!=null||header.LegacyOrder!=null)
{
Status("Finish the return, WIC sale or saved order before adding a department coupon.",false);
return;
}
pendingQuantity=0;
// A coupon product needs a first presentation with a nonzero price and no deli weight entry.
if(product.Presentations.Count==0||product.Presentations[0].Price==0||product.Deli!=0)
{
buffer="";
UpdateInput();
Status("This coupon item requires a nonzero Price 1 and no weight entry.",false);
return;
}
var requested=OblaRo.Core.PosCodeInput.RequestedPrice(buffer);
buffer="";
UpdateInput();
if(requested==null)
{
editing=true;
try
{
var entry=new NumericEntryDialog(product.Name+" · Department "+product.Department,0m,PosNumericMode.Price,
false,Math.Max(.01m,Math.Abs(product.Cost)),"Department coupon",false,999999.99m,null,false);
await ShowDialogAsync(entry);requested=await entry.Answer;
}
finally {editing=false;FocusCode();}
}
if(requested is not decimal value)return;
if(!await CatalogProductAvailable(product.Id))return;
// The new coupon becomes the selected line, since AddAsync appends it as the last line.
await Write(async cart=>{await cart.AddAsync(OblaRo.Core.DepartmentCoupons.Create(product,value,cart.Current.Header));selectedLine=cart.Current.Lines.Last().Noline;},true);
}
}
