/*
 * Builds two modal POS dialogs. The price check view takes a code from the barcode scanner through
 * ReceiveBarcode, from typing, or from its own keypad, and passes it through PosPriceCheck.Prepare
 * and then the supplied lookup. It shows the item's name, price and flags. Answer completes with
 * the chosen code, or with null on Cancel, timeout or an outside close. The busy and closing flags
 * gate the handlers so only one lookup runs at a time and nothing updates once closing starts. The
 * printer error dialog shows the failure text above a preview of the saved receipt.
 */
using OblaRo.Core;
using System.Globalization;

namespace OblaRo.App;
internal sealed class PriceCheckPage : PosModalView, IPosBarcodeReceiver {
 /// <summary>
 /// answer runs its continuations asynchronously, so code awaiting Answer does not run inline
 /// inside Finish or OnClosed. cancellation aborts an in-flight lookup when the view closes.
 /// chosenCode holds the raw text of the last successful lookup and is null until one succeeds.
 /// </summary>
 readonly TaskCompletionSource<string?> answer=new(TaskCreationOptions.RunContinuationsAsynchronously); readonly CancellationTokenSource cancellation=new(); readonly Func<string,CancellationToken,Task<PriceCheckItem?>> lookup; readonly BarcodeRules rules; readonly Entry input; readonly Label description,price,flags,countdown; readonly GlossyButton choose; readonly Grid keypad; IDispatcherTimer? timer; DateTimeOffset deadline; string? chosenCode; bool busy,closing;
 public Task<string?> Answer=>answer.Task;
 public bool ReceiveBarcode(string code) {
  // Returning false tells the caller the code was not taken: a lookup is running, closing has
  // begun, or the code is longer than the 17-character field.
  if(busy||closing||code.Length>input.MaxLength) return false;
  input.Text=code;
  _=Find();
  return true;
 }
 public PriceCheckPage(BarcodeRules rules,Func<string,CancellationToken,Task<PriceCheckItem?>> lookup) {
  this.rules=rules; this.lookup=lookup;
  VerticalStackLayout content=new() { Spacing=12,Padding=22 };
  Grid head=new() { ColumnDefinitions={ new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Auto) },ColumnSpacing=12 }; head.Add(PosTheme.Text("Scan Price",26,"#FFFFFF",true)); countdown=PosTheme.Text("15",24,"#76D4FF",true); head.Add(countdown,1,0); content.Children.Add(head);
  input=new Microsoft.Maui.Controls.Entry { Placeholder="Scan or enter barcode",Keyboard=Microsoft.Maui.Keyboard.Numeric,MaxLength=17,TextColor=Colors.White,PlaceholderColor=PosTheme.C("#A8C2D7"),BackgroundColor=PosTheme.C("#153149"),FontSize=24 };
  // Any edit made outside a lookup invalidates the shown result, so Choose cannot return a code
  // that no longer matches the field.
  input.TextChanged+=(_,_)=>{ if(!busy) { chosenCode=null; SetChoose(false); } };
  // Returns focus to the field whenever it is lost outside a lookup.
  input.Unfocused+=(_,_)=>{ if(!busy) FocusCode(); };
  input.Completed+=(_,_)=>_=Find(); content.Children.Add(input);
  description=PosTheme.Text("Scan a barcode to check its price",22,"#FFFFFF",true); price=PosTheme.Text("—",52,"#FFFFFF",true); price.HorizontalTextAlignment=Microsoft.Maui.TextAlignment.Center; flags=PosTheme.Text("",16,"#8CDBB8",true); content.Children.Add(description); content.Children.Add(price); content.Children.Add(flags);
  Grid actions=new() { ColumnDefinitions={ new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Star) },ColumnSpacing=8 }; actions.Add(Button("Check price","blue",()=>_=Find())); actions.Add(Button("Keyboard","slate",ToggleKeyboard),1,0); content.Children.Add(actions);
  keypad=new() { IsVisible=false,ColumnSpacing=5,RowSpacing=5,HeightRequest=230 }; for(int i=0;i<3;i++) keypad.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star)); for(int i=0;i<4;i++) keypad.RowDefinitions.Add(new RowDefinition(GridLength.Star));
  // The twelve keys fill a 3×4 grid row by row: index i goes to column i%3 and row i/3, so Clear
  // (index 9) lands at column 0, row 3. Backspace drops the last character and leaves an empty
  // field empty.
  string[] keys={"7","8","9","4","5","6","1","2","3","Clear","0","⌫"}; for(int i=0;i<keys.Length;i++) { string key=keys[i]; keypad.Add(Button(key,"slate",()=>{ if(busy) return; input.Text=key=="Clear"?"":key=="⌫"? (input.Text?.Length>0?input.Text[..^1]:""):input.Text+key; FocusCode(); }),i%3,i/3); }
  content.Children.Add(keypad);
  Grid final=new() { ColumnDefinitions={ new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Star) },ColumnSpacing=8 };
  choose=Button("Choose","green",()=>{ if(!busy&&chosenCode!=null) _=Finish(chosenCode); }); SetChoose(false); final.Add(choose); final.Add(Button("Cancel","red",()=>_=Finish(null)),1,0); content.Children.Add(final);
  SetCard(content,580);
 }
 static GlossyButton Button(string text,string tone,Action action)=>new PosButton(text,tone,null,18,action,false) { HeightRequest=54 };
 void SetChoose(bool enabled) { choose.IsEnabled=enabled; choose.Opacity=enabled?1:.45; }
 void ToggleKeyboard() { keypad.IsVisible=!keypad.IsVisible; FocusCode(); }
 /// <summary>
 /// Focus is queued on the dispatcher rather than set inline, so it runs after the current event
 /// has finished; it is skipped if closing started in the meantime.
 /// </summary>
 void FocusCode() { Dispatcher.Dispatch(()=>{ if(!closing) input.Focus(); }); }
 /// <summary>
 /// The timer is created once and reused. Removing Tick before adding it keeps a reopened view from
 /// handling each tick twice.
 /// </summary>
 protected override void OnOpened() { base.OnOpened(); deadline=DateTimeOffset.UtcNow.AddSeconds(15); timer??=Dispatcher.CreateTimer(); timer.Interval=TimeSpan.FromSeconds(1); timer.Tick-=Tick; timer.Tick+=Tick; timer.Start(); FocusCode(); }
 /// <summary>
 /// The remaining time is rounded up, so 14.2 s left shows 15, and the view times out only once the
 /// deadline has passed. Ticks are ignored during a lookup, so a slow lookup cannot time the view
 /// out.
 /// </summary>
 void Tick(object? sender,EventArgs e) { if(busy||closing) return; int seconds=Math.Max(0,(int)Math.Ceiling((deadline-DateTimeOffset.UtcNow).TotalSeconds)); countdown.Text=seconds.ToString(CultureInfo.InvariantCulture); if(seconds==0) _=Finish(null); }
 async Task Find() {
  if(busy||closing||string.IsNullOrWhiteSpace(input.Text)) return;
  // Setting busy first blocks a second lookup and stops edits from clearing the result. Only an
  // accepted Prepare result is looked up, using its Code rather than the raw text.
  busy=true; chosenCode=null; SetChoose(false); deadline=DateTimeOffset.UtcNow.AddSeconds(15); string raw=input.Text.Trim(); BarcodeInput prepared=PosPriceCheck.Prepare(raw,rules);
  description.Text="Checking price…"; price.Text="—"; flags.Text="";
  try {
   // closing is rechecked after the await because Cancel or an outside close may have started
   // while the lookup ran.
   PriceCheckItem? item=prepared.Accepted?await lookup(prepared.Code,cancellation.Token):null; if(closing) return;
   // Empty flags are dropped before joining. For example, a taxable food-stamp item priced 3.5
   // shows "$3.50" and "FS   + TAX". Choose will return the trimmed raw text, not the prepared
   // code.
   if(item==null) description.Text="Invalid barcode or item number: "+raw; else { description.Text=item.Name; price.Text="$"+item.Price.ToString("0.00",CultureInfo.InvariantCulture); flags.Text=string.Join("   ",new[]{item.Foodstamp?"FS":"",item.Wic?"WIC":"",item.Taxable?"+ TAX":""}.Where(x=>x.Length>0)); chosenCode=raw; SetChoose(true); }
   // The field is cleared while busy is still true, so TextChanged leaves chosenCode set and the
   // next scan starts from an empty field.
   input.Text="";
  } catch(OperationCanceledException) when(closing) {
  } catch(Exception ex) when(ex is IOException or InvalidOperationException) {
   // Only I/O and invalid-operation failures are shown, as text mapped through UserFacingMessages.
   // A cancellation that happens during closing is swallowed.
   if(!closing) description.Text=UserFacingMessages.Text(ex.Message);
  } finally { busy=false; if(!closing) { deadline=DateTimeOffset.UtcNow.AddSeconds(15); countdown.Text="15"; FocusCode(); } }
 }
 /// <summary>
 /// closing is set before any await, so a second Finish, a late Tick or a late lookup becomes a
 /// no-op. The result is set after DismissAsync, so awaiters of Answer resume only once the view is
 /// dismissed.
 /// </summary>
 async Task Finish(string? value) { if(closing) return; closing=true; timer?.Stop(); cancellation.Cancel(); await DismissAsync(); answer.TrySetResult(value); }
 /// <summary>
 /// Handles a close that did not come through Finish by cancelling the lookup and resolving Answer
 /// to null. TrySetResult does nothing if Finish already set the result.
 /// </summary>
 protected override void OnClosed() { base.OnClosed(); timer?.Stop(); cancellation.Cancel(); if(!closing) { closing=true; answer.TrySetResult(null); } }
}
internal sealed class PrinterErrorPreviewDialog : PosModalView {
 public PrinterErrorPreviewDialog(string invoice,string error,string receipt,bool kitchen=false) {
  Grid content=new() { Padding=22,RowSpacing=12 };
  // There are six rows: the title, the error text (scrollable and capped at 100 units), the
  // invoice line, the receipt preview taking the remaining height, a hint, and Continue.
  content.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); content.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); content.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); content.RowDefinitions.Add(new RowDefinition(GridLength.Star)); content.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); content.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
  Label title=PosTheme.Text(kitchen?"Kitchen printer error":"Printer error",26,"#F2F6FF",true); title.TextColor=AppAppearance.Danger; AppAppearance.Preserve(title); content.Add(title);
  Label message=PosTheme.Text(error,17,"#F2F6FF",false); content.Add(new ScrollView { Content=message,MaximumHeightRequest=100,VerticalScrollBarVisibility=ScrollBarVisibility.Default },0,1);
  content.Add(PosTheme.Text($"Sale saved · {invoice} · Receipt preview",18,"#F2F6FF",true),0,2);
  PosDocumentPreview preview=new(receipt,17); content.Add(new Border { Content=preview,Padding=12,Stroke=PosTheme.C(AppAppearance.Current.Muted),StrokeThickness=1,StrokeShape=new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius=12 } },0,3);
  content.Add(PosTheme.Text("Continue to view the change. Reprint this saved receipt from Ticket after checking the printer.",16,AppAppearance.Current.Muted,false),0,4);
  content.Add(new PosButton("Continue","blue","enter",20,()=>_=DismissAsync(),true,null,null,null,false){ HeightRequest=58 },0,5);
  SetCard(content,860,720,true);
 }
}
