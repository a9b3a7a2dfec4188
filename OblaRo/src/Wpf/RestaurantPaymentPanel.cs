/*
 * Shows the payment step for a restaurant sale: a balance header, a tile area and a column of
 * action buttons. The tile area holds either an intro text or tiles for equal-split tickets and
 * Guest checks. The panel takes no payment itself; every button only raises an event for the host.
 * The host pushes state in through Bind, which rebuilds all labels and tiles from a
 * RestaurantPaymentView. SetBusy and ReportFailure change availability, and Enable recomputes
 * every button's IsEnabled from the busy flag and the bound view.
 */
using OblaRo.Core;
using System; using System.Linq;
using System.Windows; using System.Windows.Automation; using System.Windows.Controls;
namespace OblaRo.Wpf; internal sealed class RestaurantPaymentPanel:UserControl { readonly TextBlock _balance=Ui.Text("",12),_note=Ui.Text("",11),_parts=Ui.Text("2",19,true);
 readonly Button _back,_cash,_card,_minus,_plus,_split,_splitByGuest,_clear; readonly WrapPanel _tickets=new(); readonly TextBlock _intro=Ui.Text("Choose Cash or Card.\nUse Split for equal parts, or Split by Guest for separate Guest checks.",14);
 /// <summary>
 /// _view is null before the first Bind and after ReportFailure, which disables every command
 /// except Back. _busy disables Back as well.
 /// </summary>
 readonly ScrollViewer _cover; RestaurantPaymentView? _view; bool _busy;
 public event Action? BackRequested,SplitRequested,SplitByGuestRequested,ClearRequested,CancelGuestSplitRequested,CashRequested,CardRequested; public event Action<NamedOrderLink>? GuestCheckRequested; public event Action<int>? PartsRequested,TicketRequested;
 public Button CashButton=>_cash; public Button CardButton=>_card;
 public RestaurantPaymentPanel(){RestaurantPalette.Apply(this);Tag="FixedScale";FontFamily=new("Segoe UI");Background=RestaurantPalette.Background;
  var root=Ui.Grid("Auto,*,Auto","*",0,18);root.Margin=new(14,14,8,14);
  var header=Ui.Grid("Auto","*,148",10);var title=new StackPanel();title.Children.Add(Ui.Text("Payment",17,true));_balance.Margin=new(0,6,0,0);_balance.Foreground=RestaurantPalette.Muted;title.Children.Add(_balance);Ui.Put(header,title,column:0);
  _back=Command("← Back",()=>BackRequested?.Invoke());_back.Background=Ui.Brush("#00000000");_back.BorderThickness=new(0);Ui.Put(header,_back,column:1);Ui.Put(root,header);
  var paySurface=Ui.Grid("*","*,148",14);paySurface.MinHeight=370;_cover=new ScrollViewer{Content=_tickets,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,PanningMode=PanningMode.VerticalOnly};Ui.Put(paySurface,_cover);
  _intro.TextAlignment=TextAlignment.Center;_intro.VerticalAlignment=VerticalAlignment.Center;_intro.HorizontalAlignment=HorizontalAlignment.Stretch;_intro.Padding=new(18);_intro.Foreground=RestaurantPalette.Muted;Ui.Put(paySurface,_intro);
  var actions=new StackPanel();
  _cash=Command("Cash",()=>CashRequested?.Invoke(),true);_card=Command("Card",()=>CardRequested?.Invoke(),true);AutomationProperties.SetHelpText(_card,"Use the station's existing card-payment workflow.");actions.Children.Add(_cash);actions.Children.Add(_card);
  var tools=Ui.Grid("38,40","*",0,5);tools.Margin=new(5);var quantity=Ui.Grid("*","38,*,38",3);
  // These send Parts±1 without clamping; the 2..99 range is kept only by Enable disabling the
  // buttons at the limits.
  _minus=Command("−",()=>{if(_view is not null)PartsRequested?.Invoke(_view.Parts-1);});_plus=Command("+",()=>{if(_view is not null)PartsRequested?.Invoke(_view.Parts+1);});
  _minus.MinHeight=_plus.MinHeight=38;_minus.Margin=_plus.Margin=new(0);_parts.TextAlignment=TextAlignment.Center;
  Ui.Put(quantity,_minus,column:0);Ui.Put(quantity,_parts,column:1);Ui.Put(quantity,_plus,column:2);Ui.Put(tools,quantity);
  _split=Command("Split",()=>SplitRequested?.Invoke());_split.Margin=new Thickness(0);_split.MinHeight=40;Ui.Put(tools,_split,1);
  actions.Children.Add(new Border{Child=tools,BorderBrush=RestaurantPalette.Edge,BorderThickness=new(1),CornerRadius=new(5),Margin=new(0,0,0,7)});
  _splitByGuest=Command("Split by Guest",()=>SplitByGuestRequested?.Invoke());actions.Children.Add(_splitByGuest);
  // One button with two jobs: while a Guest group exists it cancels the Guest split, otherwise it
  // clears the equal-part tickets.
  _clear=Command("Clear",()=>{if(_view?.GuestGroup is not null)CancelGuestSplitRequested?.Invoke();else ClearRequested?.Invoke();});actions.Children.Add(_clear);
  Ui.Put(paySurface,actions,column:1);Ui.Put(root,paySurface,1,0);_note.Foreground=RestaurantPalette.Muted;Ui.Put(root,_note,2);
  Content=new ScrollViewer{Content=root,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,PanningMode=PanningMode.VerticalOnly};
  // Tiles are resized whenever the scroll area's width changes. Starting busy leaves every
  // control, including Back, disabled until the host calls SetBusy(false).
  _cover.SizeChanged+=(_,_)=>SizeTickets();SetBusy(true);}
 /// <summary>
 /// Ui.Button's slate styling is overridden here, so primary buttons end up blue and the rest
 /// slate.
 /// </summary>
 static Button Command(string title,Action action,bool primary=false){var b=Ui.Button(title,action,"slate",size:12);b.MinHeight=50;b.Margin=new(0,0,0,7);b.Padding=new(10,8,10,8);string kind=primary?"blue":"slate";b.Background=RestaurantPalette.ButtonFill(kind);b.Foreground=RestaurantPalette.ButtonText(kind);b.BorderBrush=RestaurantPalette.ButtonEdge(kind);Ui.SetCornerRadius(b,new(5));return b;}
 public void Bind(RestaurantPaymentView view,bool showCard)
 {_view=view;bool split=view.Sale.Header.RestaurantSplit is not null;var group=view.GuestGroup;bool awaitingGuest=group is not null&&view.Sale.Header.GuestPaymentGroup is null;
  // A negative CashDue is shown as a refund of its absolute value, so -5 becomes "Refund due $"
  // plus the money text of 5. The card balance is appended only when the cash and card amounts
  // differ.
  _balance.Text=awaitingGuest?"Choose an unpaid Guest. Completed Guest receipts are retained.":(view.CashDue<0?"Refund due":"Balance due")+" $"+Ui.Money(Math.Abs(view.CashDue))+" · "+view.Sale.Header.Restaurant?.CheckName+(view.CashAmount!=view.CardAmount?" · Card balance $"+Ui.Money(Math.Abs(view.CardDue)):"");
  // Amounts appear on the buttons only after a split or Guest group exists. Card also shows its
  // amount when cash and card differ. "Continue card" replaces the label entirely when a card flow
  // can be resumed.
  _cash.Content="Cash"+(!awaitingGuest&&(split||group is not null)?"\n$"+Ui.Money(view.CashAmount):"");_card.Content=(view.CanContinueCard?"Continue card":"Card"+(!awaitingGuest&&(split||group is not null||view.CashAmount!=view.CardAmount)?"\n$"+Ui.Money(view.CardAmount):""));
  _card.Visibility=showCard?Visibility.Visible:Visibility.Collapsed;_parts.Text=view.Parts.ToString();_clear.Content=group is null?"Clear":"Cancel split";AutomationProperties.SetName(_clear,group is null?"Clear equal payment tickets":"Cancel Guest split");
  // The intro and the tile area are mutually exclusive. The tiles are rebuilt from scratch on each
  // Bind.
  _intro.Visibility=split||group is not null?Visibility.Collapsed:Visibility.Visible;_cover.Visibility=split||group is not null?Visibility.Visible:Visibility.Collapsed;_tickets.Children.Clear();
  foreach(var ticket in view.Tickets){var labels=new StackPanel{VerticalAlignment=VerticalAlignment.Center};void L(string value,double size,bool bold=false){var t=Ui.Text(value,size,bold);t.TextAlignment=TextAlignment.Center;t.Margin=new(0,0,0,7);labels.Children.Add(t);}
   // A paid ticket shows its paid amount; otherwise it shows the cash due, plus the card due when
   // that differs. The status follows the order Review, then Paid, then Part paid (some amount
   // paid), then Unpaid.
   L("Ticket "+ticket.Number,14,true);L("$"+Ui.Money(ticket.Paid?ticket.PaidAmount:ticket.CashDue),26,true);if(!ticket.Paid&&ticket.CashDue!=ticket.CardDue)L("Card $"+Ui.Money(ticket.CardDue),12);L(ticket.Review?"Review payment":ticket.Paid?"Paid":ticket.PaidAmount>0?"Part paid":"Unpaid",16,true);if(!string.IsNullOrEmpty(ticket.Method))L(ticket.Method,12);if(!ticket.Paid&&ticket.PaidAmount>0)L("Paid $"+Ui.Money(ticket.PaidAmount),12);if(ticket.CashChange!=0)L("Change $"+Ui.Money(ticket.CashChange),12);
   // Tag keeps the ticket so Enable can later decide whether the tile is clickable. The colours
   // follow the same order: review amber, paid green, then selected, then plain.
   var pick=Command("",()=>TicketRequested?.Invoke(ticket.Number));pick.Content=labels;pick.Tag=ticket;pick.MinHeight=165;pick.Margin=new(0,0,10,10);pick.Padding=new(10,16,10,16);pick.Background=Ui.Brush(ticket.Review?"#523516":ticket.Paid?"#163d2b":view.SelectedTicket==ticket.Number?RestaurantPalette.Theme.Selection:RestaurantPalette.Theme.PanelBottom);pick.BorderBrush=Ui.Brush(ticket.Review?"#d59641":ticket.Paid?"#42aa70":view.SelectedTicket==ticket.Number?RestaurantPalette.Theme.ColorsFor("blue").Edge:RestaurantPalette.Theme.Border);pick.BorderThickness=new(view.SelectedTicket==ticket.Number?2:1);Ui.SetCornerRadius(pick,new(8));_tickets.Children.Add(pick);AutomationProperties.SetItemStatus(pick,ticket.Paid?"Paid":ticket.Review?"Review payment":view.SelectedTicket==ticket.Number?"Selected":"Unpaid");}
  // Guest check tiles are added after any ticket tiles, in the same wrap panel.
  if(group is not null)
   RenderGuestChecks(view);
  // The base note follows this order: uncertain card payment, Guest split, no split, then whether
  // the selected ticket is paid. For a Guest split, the switch reason takes precedence over the
  // cancel reason. Any Guest checks error and card unavailability are appended after that. Because
  // the children changed, sizing and enabling are redone at the end.
  var selectedTicket=view.Tickets.FirstOrDefault(x=>x.Number==view.SelectedTicket);_note.Text=view.Uncertain?"A card payment needs review. It is not marked Paid.":group is not null?"Choose a Guest to show only that Guest's items and amount. Each Guest receives a separate receipt.":(!split?"Choose a method, Split for equal parts, or Split by Guest.":(selectedTicket?.Paid==true?"Paid. Select another unpaid ticket.":"Select a ticket, then Cash or Card. Paid appears only after confirmation."));if(group is not null&&view.GuestSwitchReason is not null)_note.Text+=" "+view.GuestSwitchReason;else if(group is not null&&!view.CanCancelGuestSplit&&view.GuestCancelReason is not null)_note.Text+=" "+view.GuestCancelReason;if(!string.IsNullOrEmpty(view.GuestChecksError))_note.Text+=" "+view.GuestChecksError;if(showCard&&!view.CanCard&&!view.CanContinueCard)_note.Text+=" Card payment is unavailable.";SizeTickets();Enable();}
 void RenderGuestChecks(RestaurantPaymentView view)
 {var checks=view.GuestChecks;
  // When no Guest checks are listed but the sale is on a parent order with a Guest payment group,
  // one "Current" check is built from the view's own due amounts so the area is not empty.
  if(checks.Count==0&&view.Sale.Header is{Order:{} parentOrder,GuestPaymentGroup:{} group})
   checks=[new RestaurantGuestPaymentCheck(parentOrder,group.Guest,view.Sale.Header.Restaurant?.CheckName??RestaurantGuestPayments.Caption(group.Guest),view.CashDue,view.CardDue,"Current",Current:true,Available:true){GuestName=RestaurantGuestNaming.Name(view.Sale,group.Guest)}];
  foreach(var check in checks)
  {var labels=new StackPanel{VerticalAlignment=VerticalAlignment.Center};void L(string value,double size,bool bold=false){var t=Ui.Text(value,size,bold);t.TextAlignment=TextAlignment.Center;t.TextWrapping=TextWrapping.Wrap;t.Margin=new(0,0,0,7);labels.Children.Add(t);}
   // A negative Guest index gets a generic caption.
   string guestName=check.Guest<0?"Guest check":RestaurantGuestPayments.Caption(check.Guest);
   string title=check.Guest>=0&&!string.IsNullOrWhiteSpace(check.GuestName)?guestName+" — "+check.GuestName:guestName;
   // The check name is shown only when it adds something, that is when it neither equals the
   // caption nor starts with the caption followed by " - ".
   L(title,20,true);if(check.Name!=guestName&&!check.Name.StartsWith(guestName+" - ",StringComparison.Ordinal))L(check.Name,12);
   // Paid checks show the paid amount, and Unavailable or Closed checks show no amount.
   if(check.State=="Paid")L("$"+Ui.Money(check.PaidAmount),24,true);
   else if(check.State is not "Unavailable" and not "Closed"){L("$"+Ui.Money(check.CashDue),24,true);if(check.CashDue!=check.CardDue)L("Card $"+Ui.Money(check.CardDue),12);}
   L(check.Current?"Selected":check.State,14,true);
   // A click reports the check's Order. The accessible name combines title, check name and state,
   // since the tile content is a plain stack of text.
   var pick=Command("",()=>GuestCheckRequested?.Invoke(check.Order));pick.Content=labels;pick.Tag=check;pick.MinHeight=165;pick.Margin=new(0,0,10,10);pick.Padding=new(10,16,10,16);pick.Background=Ui.Brush(check.State=="Paid"?"#163d2b":check.Current?RestaurantPalette.Theme.Selection:RestaurantPalette.Theme.PanelBottom);pick.BorderBrush=Ui.Brush(check.Current?RestaurantPalette.Theme.ColorsFor("blue").Edge:RestaurantPalette.Theme.Border);pick.BorderThickness=new(check.Current?2:1);Ui.SetCornerRadius(pick,new(8));_tickets.Children.Add(pick);AutomationProperties.SetName(pick,title+", "+check.Name+", "+(check.Current?"Selected":check.State));}}
 public void SetBusy(bool busy){_busy=busy;Enable();}public void ReportFailure(string message){_view=null;_note.Text=message;_busy=false;Enable();}
 /// <summary>
 /// ready needs both not busy and a bound view; Back needs only not busy. Minus and plus work only
 /// before any split, keeping Parts within 2..99. Ticket tiles are enabled when unpaid and not
 /// under review. Guest check tiles are enabled when available and switching is allowed.
 /// </summary>
 void Enable(){var view=_view;bool ready=!_busy&&view is not null;_back.IsEnabled=!_busy;_cash.IsEnabled=ready&&view!.CanCash;_card.IsEnabled=ready&&(view!.CanCard||view.CanContinueCard);_split.IsEnabled=ready&&view!.CanSplit;_splitByGuest.IsEnabled=ready&&view!.CanSplitByGuest;_clear.IsEnabled=ready&&(view!.GuestGroup is not null?view.CanCancelGuestSplit:view.CanClear);_minus.IsEnabled=ready&&view!.Sale.Header.RestaurantSplit is null&&view.GuestGroup is null&&view.Parts>2;_plus.IsEnabled=ready&&view!.Sale.Header.RestaurantSplit is null&&view.GuestGroup is null&&view.Parts<99;foreach(Button b in _tickets.Children)b.IsEnabled=ready&&(b.Tag is RestaurantPaymentTicket{Paid:false,Review:false}||(view!.CanSwitchGuest&&b.Tag is RestaurantGuestPaymentCheck{Available:true}));}
 /// <summary>
 /// Tiles share the width left after a scrollbar's room, at 155 per column with a minimum of 145.
 /// For example, a width of 500 and a scrollbar of 17 leave 483, which gives 3 columns each 151
 /// wide.
 /// </summary>
 void SizeTickets(){double available=Math.Max(145,_cover.ActualWidth-SystemParameters.VerticalScrollBarWidth);int columns=Math.Max(1,(int)(available/155));double width=Math.Max(145,available/columns-10);foreach(FrameworkElement b in _tickets.Children)b.Width=width;}
}
