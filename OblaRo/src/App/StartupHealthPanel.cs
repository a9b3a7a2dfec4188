/*
 * Shows one health card per startup device check and mirrors each card's state as an Indicator
 * record that PresentationChanged subscribers can read. The constructor seeds every indicator with
 * "Loading setup". SetConfiguration moves configured checks to "Waiting", and Unavailable marks
 * rows still pending as "Not checked". Set creates a card the first time it sees a check id, then
 * restyles its icon, badge, spinner, border and texts from the StationHealth. Arrange spreads the
 * cards over one to three columns whenever the size changes or a card is added.
 */
namespace OblaRo.App;
using OblaRo.App;
using System.Diagnostics;
using Microsoft.Maui.Controls.Shapes;

using APC = OblaRo.Core;

internal sealed class StartupHealthPanel:ContentView{
 readonly Grid devices=new(){ColumnSpacing=10,RowSpacing=10};
 /// <summary>
 /// Keyed by check id. The order of rows.Values decides each card's grid position and the "n of m"
 /// number in the heading.
 /// </summary>
 readonly Dictionary<string,(Border Card,GraphicsView Icon,PeripheralIcon Drawable,Label IconText,Border Badge,ActivityIndicator Progress,Label Title,(Label Status,Label Detail) Text)> rows=new();
 readonly Label heading=PosTheme.Text("Checking station health",13,AppAppearance.Current.Muted,false);
 readonly bool showDetails;
 internal event Action? PresentationChanged;
 internal string PresentationHeading=>heading.Text;
 /// <summary>
 /// Colors are read back from the live controls, not from the stored records. If the card stroke is
 /// not a SolidColorBrush, the border falls back to the status text color.
 /// </summary>
 internal IReadOnlyList<Indicator> PresentationIndicators=>presentation.Values.Select(x=>x with{Color=StartupWebColors.Color(rows[x.Id].Text.Status.TextColor),Border=StartupWebColors.Color(rows[x.Id].Card.Stroke is SolidColorBrush b?b.Color:rows[x.Id].Text.Status.TextColor),Background=StartupWebColors.Color(rows[x.Id].Card.BackgroundColor)}).ToArray();
 /// <summary>
 /// SymbolColor is not a positional value and defaults to an empty string.
 /// </summary>
 internal sealed record Indicator(string Id,string Label,string Icon,string Text,string Tone,bool Checking,string Color,string Border,string Background){public string SymbolColor{get;init;}=""; }
 readonly Dictionary<string,Indicator>presentation=new();
 public StartupHealthPanel(bool showDetails=false){
  this.showDetails=showDetails;
  // Lets touches pass through the panel to whatever lies beneath it.
  InputTransparent=true;
  heading.HorizontalTextAlignment=TextAlignment.Center;
  Content=new VerticalStackLayout{Spacing=10,Children={heading,devices}};
  SizeChanged+=(_,_)=>Arrange();
  foreach(var check in APC.StartupDeviceHealth.AllIndicators())
   Set(check,new("Loading setup","Reading the current station configuration."));
  // Set rewrites the heading on every call, so the heading is restored after the seeding loop. In
  // details mode every row is then immediately overwritten with "Not checked".
  heading.Text=showDetails?"Current station · Device status":"Checking station health";
  if(showDetails)foreach(var check in APC.StartupDeviceHealth.AllIndicators())Set(check,new("Not checked","Open Station / devices to configure or test this device."));
 }
 public void Notice(string text){heading.Text=text;PresentationChanged?.Invoke();}
 /// <summary>
 /// Holds a Stopwatch timestamp taken when the "display" check shows a final result. It is null
 /// while that check is still pending.
 /// </summary>
 internal long? CustomerDisplayResultShownAt{get;private set;}
 internal IReadOnlyDictionary<string,string> PreviewStatuses=>rows.ToDictionary(x=>x.Key,x=>x.Value.Text.Status.Text);
 internal string[] PreviewActiveChecks=>rows.Where(x=>x.Value.Progress.IsRunning).Select(x=>x.Key).ToArray();
 public void SetConfiguration(APC.StationDeviceSnapshot settings)
 {
  // Only the indicators returned for these settings change. The other rows keep their earlier
  // status.
  foreach(var check in APC.StartupDeviceHealth.Indicators(settings))
   Set(check,new APC.StationHealth("Waiting","Waiting for this device's turn in the startup check."));
 }
 public void Unavailable(string text)
 {
  foreach(var check in APC.StartupDeviceHealth.AllIndicators())
   if(rows[check.Id].Text.Status.Text is "Loading setup" or "Waiting" or "Checking" or "Checking setup")
    Set(check,new("Not checked","The startup configuration check did not complete. Review this device in the POS."));
  heading.Text=text;PresentationChanged?.Invoke();
 }
 public void Set(APC.StartupDeviceCheck check,APC.StationHealth state){
  // The card is built only on the first call for an id. Later calls just restyle it.
  if(!rows.TryGetValue(check.Id,out var item)){
   var drawable=new PeripheralIcon(check.Icon);var icon=new GraphicsView{Drawable=drawable,InputTransparent=true,WidthRequest=36,HeightRequest=36,HorizontalOptions=LayoutOptions.Start,VerticalOptions=LayoutOptions.Center};
   var mark=new Label{FontSize=12,FontFamily="OpenSansSemibold",TextColor=Colors.White,HorizontalTextAlignment=TextAlignment.Center,VerticalTextAlignment=TextAlignment.Center};
   var badge=new Border{Content=mark,StrokeThickness=0,StrokeShape=new RoundRectangle{CornerRadius=9},WidthRequest=18,HeightRequest=18,VerticalOptions=LayoutOptions.End,HorizontalOptions=LayoutOptions.End};
   var progress=new ActivityIndicator{Color=AppAppearance.Accent,IsVisible=false,WidthRequest=18,HeightRequest=18,VerticalOptions=LayoutOptions.End,HorizontalOptions=LayoutOptions.End};
   Grid icons=new(){WidthRequest=46,HeightRequest=43,Children={icon,badge,progress}};
   // Without details the status stays on one truncated line. With details it wraps freely
   // (MaxLines -1).
   var statusText=PosTheme.Text("Checking",12,AppAppearance.Current.Muted,false);statusText.MaxLines=showDetails?-1:1;statusText.LineBreakMode=showDetails?LineBreakMode.WordWrap:LineBreakMode.TailTruncation;
   var title=PosTheme.Text(check.Label,13,AppAppearance.Current.Text,true);title.MaxLines=1;title.LineBreakMode=LineBreakMode.TailTruncation;
   Grid text=new(){ColumnSpacing=10,ColumnDefinitions={new ColumnDefinition(GridLength.Auto),new ColumnDefinition(GridLength.Star)}};
   var detail=PosTheme.Text("",12,AppAppearance.Current.Muted,false);detail.IsVisible=showDetails;detail.LineBreakMode=LineBreakMode.WordWrap;text.Add(icons);text.Add(new VerticalStackLayout{Spacing=3,VerticalOptions=LayoutOptions.Center,Children={title,statusText,detail}},1,0);
   var card=new Border{Content=text,Padding=new(12,9),StrokeThickness=1,StrokeShape=new RoundRectangle{CornerRadius=13},BackgroundColor=Color.FromArgb(AppAppearance.Current.PanelBottom)};
   item=(card,icon,drawable,mark,badge,progress,title,(statusText,detail));
   rows.Add(check.Id,item);
   devices.Add(card);Arrange();
  }
  var tone=state.Tone;
  var failed=tone==APC.StationHealthTone.Neutral||tone==APC.StationHealthTone.Warning;
  var ok=state.Tone==APC.StationHealthTone.Good;
  var optional=state.Text=="Not configured";
  var working=state.Tone==APC.StationHealthTone.Neutral&&state.Text is"Checking"or"Checking setup";
  // Flags are tested in the order ok, failed, optional, working. The first that matches picks the
  // color, and the same order picks the badge symbol and the tone string.
  var color=ok?Color.FromArgb("#24C984"):failed?Color.FromArgb("#F85B69"):optional?Color.FromArgb("#F4C542"):working?AppAppearance.Accent:AppAppearance.Muted;
  // Invalidate makes the GraphicsView redraw with the new color. The spinner and the badge are
  // never visible together.
  item.Drawable.Color=item.Text.Status.TextColor=color;item.Icon.Invalidate();item.Progress.IsRunning=item.Progress.IsVisible=working;item.Badge.IsVisible=!working;
  // The optional badge uses dark text for contrast on its yellow background.
  item.IconText.Text=ok?"✓":failed?"×":optional?"!":"·";item.IconText.TextColor=optional?Color.FromArgb("#302500"):Colors.White;item.Badge.BackgroundColor=color;
  // A working card gets a near-opaque stroke and a 10% tint of its color. Other cards get a faint
  // stroke over the panel background.
  item.Card.Stroke=new SolidColorBrush(color.WithAlpha(working ? .95f : .4f));item.Card.BackgroundColor=working?color.WithAlpha(.1f):Color.FromArgb(AppAppearance.Current.PanelBottom);
  item.Title.Text=check.Label;
  item.Text.Status.Text=state.Text;item.Text.Detail.Text=showDetails?state.Detail:"";
  if(check.Id=="display")CustomerDisplayResultShownAt=state.Text is not"Loading setup"and not"Waiting"and not"Checking"and not"Checking setup"?Stopwatch.GetTimestamp():null;
  SemanticProperties.SetDescription(item.Card,check.Label+": "+state.Text+". "+state.Detail);
  // For example, if the check's id is the third of seven keys, the heading reads "Checking 3 of 7
  // · " followed by its label.
  heading.Text=showDetails?"Current station · Device status":working?$"Checking {Array.IndexOf(rows.Keys.ToArray(),check.Id)+1} of {rows.Count} · {check.Label}":"Station health · Information only";
  // The stored colors match the ones just applied to the card, so PresentationIndicators and this
  // record agree.
  presentation[check.Id]=new(check.Id,check.Label,check.Icon,state.Text,ok?"good":failed?"error":optional?"warning":working?"working":"neutral",working,StartupWebColors.Color(color),StartupWebColors.Color(color.WithAlpha(working?.95f:.4f)),StartupWebColors.Color(item.Card.BackgroundColor));
  PresentationChanged?.Invoke();
 }
 void Arrange(){
  // Width is checked before the first layout pass too, and below 450 it gives one column. A width
  // of 450 to 699 gives two columns, and 700 or more gives three.
  var columns=Width>=700?3:Width>=450?2:1;
  devices.ColumnDefinitions.Clear();devices.RowDefinitions.Clear();for(int i=0;i<columns;i++)devices.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
  // Ceiling division: seven cards in three columns gives (7+2)/3 = 3 rows.
  for(int i=0;i<(rows.Count+columns-1)/columns;i++)devices.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
  // Cards are placed row by row: with three columns, index 4 goes to row 1, column 1.
  int index=0;foreach(var item in rows.Values){Grid.SetRow(item.Card,index/columns);Grid.SetColumn(item.Card,index%columns);index++;}
 }
 /// <summary>
 /// Draws a peripheral glyph on a 36×36 design grid scaled to the view's bounds. Set assigns Color
 /// before each invalidation.
 /// </summary>
 internal sealed class PeripheralIcon(string kind):IDrawable{
  string sub=kind;public Color Color { get; set; }=Colors.Gray;
  internal string Kind=>sub;
  public void Draw(ICanvas canvas,RectF bounds){
   // SaveState and RestoreState keep the scale and colors from leaking into later drawing on the
   // same canvas.
   canvas.SaveState();canvas.Scale(bounds.Width/36,bounds.Height/36);canvas.StrokeColor=canvas.FillColor=Color;canvas.StrokeSize=1.8F;
   switch(sub){
    case"internet":canvas.DrawCircle(18,18,14);canvas.DrawEllipse(11,4,14,28);canvas.DrawLine(4,18,32,18);canvas.DrawLine(7,10,29,10);canvas.DrawLine(7,26,29,26);break;
    case"sync":
     canvas.DrawArc(5,5,26,26,25,165,false,false);canvas.DrawArc(5,5,26,26,205,345,false,false);
     canvas.DrawLine(5,13,5,5);canvas.DrawLine(5,5,13,5);canvas.DrawLine(31,23,31,31);canvas.DrawLine(31,31,23,31);break;
    case"printer":
     canvas.DrawRectangle(9,3,18,11);canvas.DrawRoundedRectangle(3,13,30,15,3);canvas.FillColor=Color.FromArgb( AppAppearance.Current.PanelBottom);
     canvas.FillRectangle(8,21,20,12);canvas.DrawRectangle(8,21,20,12);canvas.DrawLine(12,26,24,26);canvas.DrawLine(12,29,22,29);break;
    case"barcode":
     canvas.DrawLine(3,10,3,5);canvas.DrawLine(3,5,9,5);canvas.DrawLine(27,5,33,5);canvas.DrawLine(33,5,33,10);
     // Even x positions draw thicker bars, which gives the barcode varied line weights.
     foreach(int x in new[]{6,9,14,18,21,27,30}){canvas.StrokeSize=x%2==0?2:1;canvas.DrawLine(x,12,x,27);}
     // The stroke size is reset after the bar loop so the lower corner brackets match the upper
     // ones.
     canvas.StrokeSize=1.8F;canvas.DrawLine(3,27,3,32);canvas.DrawLine(3,32,9,32);canvas.DrawLine(27,32,33,32);canvas.DrawLine(33,32,33,27);break;
    case"scale":
     canvas.DrawLine(3,5,33,5);canvas.DrawLine(7,5,10,10);canvas.DrawLine(29,5,26,10);canvas.DrawLine(10,10,26,10);canvas.DrawLine(18,10,18,16);
     canvas.DrawRoundedRectangle(5,16,26,17,3);canvas.DrawCircle(18,24,5);canvas.DrawLine(18,24,21,21);break;
    // Each pass insets its arc by 3 units, so the four arcs nest inside one another.
    case"fingerprint":for(int i=0;i<4;i++)canvas.DrawArc(4+i*3,3+i*3,28-i*6,30-i*5,10,320,false,false);canvas.DrawLine(18,16,18,33);break;
    case"card":
     canvas.DrawRoundedRectangle(7,2,22,32,3);canvas.DrawRectangle(11,6,14,9);
     foreach(int x in new[]{12,18,24})foreach(int y in new[]{21,26,30})canvas.FillCircle(x,y,1);break;
    // Any unrecognised kind falls back to a monitor on a stand.
    default:canvas.DrawRoundedRectangle(2,4,32,22,3);canvas.DrawLine(18,26,18,33);canvas.DrawLine(10,33,26,33);break;
   }canvas.RestoreState();
  }
 }
}
