using OblaRo.Core;
#if WINDOWS
using Windows.System;
#endif

namespace OblaRo.App;
#if WINDOWS
[WinRT.WinRTExposedType(typeof(WinRT.OblaRo_JALTAVIKVtableClasses.OblaRo_App_AppWinRTTypeDetails))]
    [WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Data.INotifyPropertyChanged")]
#endif
sealed class AgeVerificationPage:PosModalView,IPosBarcodeReceiver{
readonly Microsoft.Maui.Controls.DatePicker calendar;readonly Microsoft.Maui.Controls.Editor scanner;
readonly Microsoft.Maui.Controls.Label resultTitle,resultDetail,scanHint;readonly Microsoft.Maui.Controls.Border result;
readonly GlossyButton approve,manager,manualToggle;readonly Microsoft.Maui.Controls.ProgressBar scanProgress;
readonly Func<string,System.Threading.CancellationToken,Task<bool>>? authorizeMaster;
readonly int minimumAge;
readonly Microsoft.Maui.Dispatching.IDispatcherTimer scanTimer;
long lastScanInput;DateOnly? enteredBirth,expiration,rejectedExpiration;bool scanned,updating,closing,authorizing;
bool manualMode;
#if WINDOWS
Microsoft.UI.Xaml.UIElement?scannerKeyRoot;Microsoft.UI.Xaml.Controls.CalendarDatePicker?calendarNative;
#endif
int diagnosticShrinks,diagnosticChanges,diagnosticMaxSelection;long diagnosticLastKey;double diagnosticMaxGap;
private readonly Microsoft.Maui.Controls.Entry birth=PosTheme.Input("MM/DD/YYYY","",false);
internal override ReactScannerCapture ReactScanner=>new((Microsoft.Maui.Controls.InputView)scanner,()=>!closing&&!authorizing&&!manualMode&&IsEnabled,code=>{
if(closing||authorizing||manualMode||!IsEnabled)return;
ObserveScanKey(code);
// Tab and Return are scanner delimiters. They extend the completion window only while a scan is
// already pending, so a stray delimiter cannot start one.
if(code is 9 or 13&&scanTimer.IsRunning)lastScanInput=System.Diagnostics.Stopwatch.GetTimestamp();
});
readonly TaskCompletionSource<int?>answer=new(TaskCreationOptions.RunContinuationsAsynchronously);
public Task<int?>Answer=>answer.Task;
public DateTimeOffset?ManagerAuthorizedAt{get;private set;}
readonly System.Text.StringBuilder diagnosticKeys=new();
public AgeVerificationPage(string product,int minimumAge,string department="",Func<string,System.Threading.CancellationToken,Task<bool>>? authorizeMaster=null){
this.minimumAge=minimumAge;this.authorizeMaster=authorizeMaster;var today=DateOnly.FromDateTime(DateTime.Today);
var root=new Microsoft.Maui.Controls.VerticalStackLayout{Spacing=10,Padding=20};
var title=new Microsoft.Maui.Controls.Grid{ColumnSpacing=12};
title.ColumnDefinitions.Add(new(Microsoft.Maui.GridLength.Auto));title.ColumnDefinitions.Add(new(Microsoft.Maui.GridLength.Star));title.ColumnDefinitions.Add(new(Microsoft.Maui.GridLength.Auto));
{var icon=new Microsoft.Maui.Controls.Image{Source="pos_id_card.png",WidthRequest=48,HeightRequest=40,Aspect=Microsoft.Maui.Aspect.AspectFit,VerticalOptions=Microsoft.Maui.Controls.LayoutOptions.Center,InputTransparent=true};
Microsoft.Maui.Controls.SemanticProperties.SetDescription(icon,"Identification card");title.Add(icon);}
var heading=PosTheme.Text("Age verification",27,"#FFFFFF",true);heading.VerticalOptions=Microsoft.Maui.Controls.LayoutOptions.Center;title.Add(heading,1,0);
title.Add(Panel(PosTheme.Text($"{minimumAge}+",28,"#8BDDFF",true),"#133750",12),2,0);root.Add(title);
root.Add(PosTheme.Text(product,20,"#FFFFFF",true));
if(department.Length>0)root.Add(PosTheme.Text(department,14,"#AAC5D9",false));
// Shows the latest allowed birth date only for a plausible age of 0 to 130. Otherwise it shows the
// raw number.
root.Add(PosTheme.Text(minimumAge is>=0and<=130?$"Born on or before {PosAgeCheck.BirthDateCutoff(today,minimumAge).ToString("MMMM d, yyyy",System.Globalization.CultureInfo.InvariantCulture)}":$"Minimum age: {minimumAge}",17,"#8BDDFF",true));
var sections=new Microsoft.Maui.Controls.Grid{ColumnSpacing=14};
sections.ColumnDefinitions.Add(new(Microsoft.Maui.GridLength.Star));sections.ColumnDefinitions.Add(new(Microsoft.Maui.GridLength.Star));
// Scanner section
var left=new Microsoft.Maui.Controls.VerticalStackLayout{Spacing=10};
left.Add(PosTheme.Text("Scan identification",19,"#FFFFFF",true));
left.Add(PosTheme.Text("Scan the PDF417 barcode on the back of the customer's ID.",14,"#AAC5D9",false));
scanner=new(){AutoSize=Microsoft.Maui.Controls.EditorAutoSizeOption.Disabled,HeightRequest=64,IsSpellCheckEnabled=false,IsTextPredictionEnabled=false,Keyboard=Microsoft.Maui.Keyboard.Plain};
Microsoft.Maui.Controls.SemanticProperties.SetDescription(scanner,"Scan identification PDF417 barcode");
scanHint=PosTheme.Text("Ready to scan",17,"#8BDDFF",true);scanHint.HorizontalTextAlignment=Microsoft.Maui.TextAlignment.Center;
scanHint.VerticalTextAlignment=Microsoft.Maui.TextAlignment.Center;scanHint.InputTransparent=true;
var scannerArea=new Microsoft.Maui.Controls.Grid();scannerArea.Add(scanner);scannerArea.Add(scanHint);
scanProgress=new(){ProgressColor=PosTheme.C("#52CAFF"),HeightRequest=5,VerticalOptions=Microsoft.Maui.Controls.LayoutOptions.End,Margin=new Microsoft.Maui.Thickness(8,0,8,4),InputTransparent=true,IsVisible=false};
Microsoft.Maui.Controls.SemanticProperties.SetDescription(scanProgress,"Identification scan in progress");
scanProgress.HandlerChanged+=(_,_)=>UpdateNativeProgress();
scannerArea.Add(scanProgress);
left.Add(Panel(scannerArea,"#102B41",8));
left.Add(new PosButton("Scan again","blue","barcode",15,ResetScan,true){HeightRequest=44});
sections.Add(Panel(left,"#0C2336",14));
// Manual date section
var right=new Microsoft.Maui.Controls.VerticalStackLayout{Spacing=10};
right.Add(PosTheme.Text("Date of birth",19,"#FFFFFF",true));
right.Add(PosTheme.Text("Select Manual entry to type a date or open the calendar.",14,"#AAC5D9",false));
birth.MaxLength=10;birth.Keyboard=Microsoft.Maui.Keyboard.Numeric;birth.FontSize=22;birth.HeightRequest=50;birth.IsReadOnly=true;
Microsoft.Maui.Controls.SemanticProperties.SetDescription(birth,"Manual date of birth");
right.Add(birth);
calendar=new(){Date=null,MinimumDate=DateTime.Today.AddYears(-130),MaximumDate=DateTime.Today,Format="MMM d, yyyy",
FontSize=14,MinimumHeightRequest=46,IsEnabled =false};
Microsoft.Maui.Controls.SemanticProperties.SetDescription(calendar,"Choose birth date from calendar");
var actions=new Microsoft.Maui.Controls.Grid{ColumnSpacing=8};
actions.ColumnDefinitions.Add(new(Microsoft.Maui.GridLength.Star));actions.ColumnDefinitions.Add(new(Microsoft.Maui.GridLength.Star));
actions.Add(calendar);
manualToggle=new PosButton("Manual entry","blue",null,13,ToggleManualEntry,false){HeightRequest=46};
actions.Add(manualToggle,1,0);
right.Add(actions);
sections.Add(Panel(right,"#0C2336",14),1,0);root.Add(sections);
// Result area
resultTitle=PosTheme.Text("Check the customer's identification",20,"#FFFFFF",true);
resultDetail=PosTheme.Text("The item will be added after you approve the age check.",15,"#AAC5D9",false);
var resultScroll=new Microsoft.Maui.Controls.ScrollView{Orientation=Microsoft.Maui.ScrollOrientation.Vertical,VerticalScrollBarVisibility=Microsoft.Maui.ScrollBarVisibility.Default,Content=new Microsoft.Maui.Controls.VerticalStackLayout{Spacing=6,Children={resultTitle,resultDetail}}};
result=Panel(resultScroll,"#102B41",16);result.HeightRequest=140;
Microsoft.Maui.Controls.SemanticProperties.SetDescription(result,"Age verification result");
root.Add(result);
// Action buttons
var actionsFooter=new Microsoft.Maui.Controls.Grid{ColumnSpacing=10};
actionsFooter.ColumnDefinitions.Add(new(new Microsoft.Maui.GridLength(0.8,Microsoft.Maui.GridUnitType.Star)));
actionsFooter.ColumnDefinitions.Add(new(Microsoft.Maui.GridLength.Star));
actionsFooter.ColumnDefinitions.Add(new(new Microsoft.Maui.GridLength(1.1,Microsoft.Maui.GridUnitType.Star)));
actionsFooter.Add(new PosButton("Cancel item","red",null,17,()=>Close(null),false){HeightRequest=54});
manager=new PosButton("Manager authorization","gold",null,15,()=>AuthorizeManager(),false){HeightRequest=54,IsEnabled=authorizeMaster!=null};
actionsFooter.Add(manager,1,0);
approve=new PosButton("Approve & add item","green",null,16,()=>Confirm(),false){HeightRequest=54,IsEnabled=false,Opacity=.45};
actionsFooter.Add(approve,2,0);root.Add(actionsFooter);
SetCard(root,730);
// The scanner editor stays almost invisible but still receives focus and keystrokes. The hint
// label on top shows the scan state.
scanner.Opacity=.015;
scanTimer=Dispatcher.CreateTimer();
scanTimer.Interval=TimeSpan.FromMilliseconds(100);
scanTimer.IsRepeating=true;
scanTimer.Tick+=ScanFinished;
// Focus is pulled back to the scanner whenever it is lost, unless manual entry, a manager check or
// closing is in progress.
scanner.Unfocused+=(_,_)=>FocusScanner();
scanner.TextChanged+=(_,e)=>{
if(updating||closing||authorizing||manualMode)return;
ObserveScanText(e.OldTextValue,e.NewTextValue);
// Restart the window on every change so the timeout only elapses after
// 2 s without further input.
if(!HasScanContent(scanner.Text))return;
enteredBirth=expiration=null;SetApproval(false);
lastScanInput=System.Diagnostics.Stopwatch.GetTimestamp();
ShowScanProgress(true);
scanHint.Text="Reading ID…";
scanTimer.Stop();scanTimer.Start();
};
birth.TextChanged+=(_,_)=>{
if(updating||closing)return;scanTimer.Stop();scanned=false;expiration=null;ShowScanProgress(false);
// Accepts 03/15/1990 or 03151990. Anything else leaves enteredBirth null, and Evaluate then shows
// the format hint.
enteredBirth=DateOnly.TryParseExact(birth.Text?.Trim(),
["MM/dd/yyyy","MMddyyyy"],System.Globalization.CultureInfo.InvariantCulture,
System.Globalization.DateTimeStyles.None,out var parsedBirth)?parsedBirth:null;Evaluate();};
birth.Completed+=(_,_)=>Confirm();
calendar.DateSelected+=(_,_)=>{if(updating||closing||calendar.Date is not{} date)return;
scanTimer.Stop();ShowScanProgress(false);scanned=false;expiration=null;
// The text box is filled from the picked date while updating is set, so its own handler does not
// reparse the date and clear it.
enteredBirth=DateOnly.FromDateTime(date);updating=true;birth.Text=date.ToString("MM/dd/yyyy",System.Globalization.CultureInfo.InvariantCulture);updating=false;Evaluate();};
}
static Microsoft.Maui.Controls.Border Panel(Microsoft.Maui.Controls.View content,string color,double padding)=>new()
{Content=content,Padding=padding,BackgroundColor=PosTheme.C(color),Stroke=PosTheme.C("#29465C"),StrokeThickness=1,
StrokeShape=new Microsoft.Maui.Controls.Shapes.RoundRectangle{CornerRadius=12}};
void SetApproval(bool valid){approve.IsEnabled=valid;approve.Opacity=valid?1:.45;}
void ShowScanProgress(bool visible){scanProgress.IsVisible=visible;UpdateNativeProgress();}
void FocusScanner() => Dispatcher.Dispatch(() =>{if(!closing&&!authorizing&&!manualMode&&IsLoaded&&IsEnabled)scanner.Focus();});
/// <summary>
/// Switching to manual entry is refused after an expired scan. Leaving manual mode goes through
/// ResetScan, which clears all entered data.
/// </summary>
void ToggleManualEntry(){if(closing||authorizing||rejectedExpiration!=null)return;if(manualMode){ResetScan();}
else{scanTimer.Stop();ShowScanProgress(false);updating=true;scanner.Text=string.Empty;updating=false;manualMode=true;
scanner.IsEnabled=false;birth.IsReadOnly=false;calendar.IsEnabled=true;manualToggle.Caption="Use scanner";scanHint.Text="Manual entry selected";birth.Focus();}}
void SelectScannerMode(){manualMode=false;scanner.IsEnabled=true;birth.IsReadOnly=true;calendar.IsEnabled=false;
manualToggle.Caption="Manual entry";manualToggle.IsEnabled=rejectedExpiration==null;FocusScanner();}
bool Evaluate(){var today=DateOnly.FromDateTime(DateTime.Today);var age=enteredBirth is{} d?PosAgeCheck.Age(d,today):-1;
// A scanned ID with no expiration date counts as expired, the same as a past one. A manual date
// has scanned false, so only the age test applies to it. An age outside 0 to 130, which includes
// no date (-1), is never valid.
var validBirth=age is>=0and<=130;var expired=rejectedExpiration is not null||scanned&&(expiration is null||expiration<=today);var valid=validBirth&&age>=minimumAge&&!expired;
SetApproval(valid);result.BackgroundColor=PosTheme.C(valid?"#103D33":!expired&&enteredBirth is null?"#102B41":"#4B2029");
result.Stroke=PosTheme.C(valid?"#3AAF8D":!expired&&enteredBirth is null?"#29465C":"#DD6E7C");
resultTitle.Text=expired?"ID expired · Item blocked":!validBirth?"Enter a valid date of birth":age<minimumAge?"Age requirement not met":"Age requirement met";
var detail=validBirth?$"Age: {age} years   ·   Birth date: {enteredBirth!.Value.ToString("MM/dd/yyyy",System.Globalization.CultureInfo.InvariantCulture)}\n":"";
if((rejectedExpiration??expiration) is{} shown)detail+=$"Expiration date: {shown.ToString("MM/dd/yyyy",System.Globalization.CultureInfo.InvariantCulture)}\n";
else if(validBirth)detail+="Manual ID check\n";
resultDetail.Text=detail+(expired?"Scan an unexpired ID or cancel. The item has not been added.":!validBirth?"Use MM/DD/YYYY or choose a date from the calendar.":valid?"Confirm the ID belongs to the customer, then approve.":"The item has not been added.");return valid;}
public bool ReceiveBarcode(string code){
if(closing)return false;
// While a manager check is open, a scan is swallowed (reported as handled) without changing the
// page. Empty or control-only input is also swallowed.
if(authorizing)return true;
if(!HasScanContent(code))return true;
ObserveCompletedScan(code);
// A complete code was received; cancel the pending grace-period timer.
scanTimer.Stop();ShowScanProgress(false);
// updating stays set while the fields are rewritten, so their TextChanged and DateSelected
// handlers do not restart the timer or clear scanned. The finally block resets the flag even if
// parsing throws.
updating=true;try{SelectScannerMode();scanner.Text="";birth.Text="";calendar.Date=null;enteredBirth=expiration=null;scanned=true;
if(!PosIdBarcode.TryRead(code,out var ids,out var error)){SetApproval(false);scanHint.Text="Scan not recognized";result.BackgroundColor=PosTheme.C("#4B2029");result.Stroke=PosTheme.C("#DD6E7C");resultTitle.Text="Unable to read this ID";resultDetail.Text=error;}
else{
// An expiration on or before today is kept in rejectedExpiration. It survives ResetScan, so the
// sale stays blocked and manual entry stays disabled until Clear runs. Only a new unexpired scan
// replaces it.
enteredBirth=ids.BirthDate;expiration=ids.ExpirationDate;rejectedExpiration=expiration<=DateOnly.FromDateTime(DateTime.Today)?expiration:null;
 birth.IsEnabled=rejectedExpiration==null;manualToggle.IsEnabled=rejectedExpiration==null;
 birth.Text=ids.BirthDate.ToString("MM/dd/yyyy",System.Globalization.CultureInfo.InvariantCulture);
 scanHint.Text="ID read successfully";Evaluate();}return true;}
finally{updating=false;}}
static bool HasScanContent(string value)=>!string.IsNullOrEmpty(value)&&value.Any(c=>!char.IsWhiteSpace(c)&&!char.IsControl(c));
/// <summary>
/// Runs every 100 ms while a scan is pending. It stops itself when the page is closing, a manager
/// check is running or the box holds only whitespace or control characters. Otherwise it waits
/// until 2 s have passed since the last input before treating the text as a complete code.
/// </summary>
void ScanFinished(object? sender,EventArgs e){if(closing||authorizing||!HasScanContent(scanner.Text)){scanTimer.Stop();ShowScanProgress(false);return;}
if(System.Diagnostics.Stopwatch.GetElapsedTime(lastScanInput)<TimeSpan.FromSeconds(2))return;var completed=scanner.Text??"";ReceiveBarcode(completed);}
void ResetScan(){if(closing)return;scanTimer.Stop();ShowScanProgress(false);updating=true;scanner.Text=birth.Text=string.Empty;calendar.Date=null;updating=false;SelectScannerMode();enteredBirth=expiration=null;scanned=false;SetApproval(false);scanHint.Text="Ready to scan";resultTitle.Text="Check the customer's identification";resultDetail.Text="Scan the ID or enter its birth date. The item has not been added.";result.BackgroundColor=PosTheme.C("#102B41");result.Stroke=PosTheme.C("#29465C");
// After an expired scan, the reset page shows the blocked state again instead of the neutral
// prompt.
if(rejectedExpiration!=null)Evaluate();
scanner.Focus();}
/// <summary>
/// Evaluate is rerun at confirm time, so a date that has stopped qualifying since the last check,
/// for example because the day changed, cannot be approved.
/// </summary>
async Task Confirm(){if(closing||!Evaluate())return;await Close(PosAgeCheck.Age(enteredBirth!.Value,DateOnly.FromDateTime(DateTime.Today)));}
async Task AuthorizeManager(){if(closing||authorizing||authorizeMaster==null)return;authorizing=true;manager.IsEnabled=false;scanTimer.Stop();ShowScanProgress(false);try{
// The answer is the computed age clamped at 0, or 0 when no birth date is known. Callers can
// therefore receive 0 for a manager override, and ManagerAuthorizedAt is set only on that path.
var approval=new ManagerApprovalPage("Age verification · this item only",authorizeMaster,true);await ShowChildDialogAsync(approval);if(!closing&&await approval.Answer){ManagerAuthorizedAt=DateTimeOffset.UtcNow;await Close(enteredBirth is{} d?Math.Max(0,PosAgeCheck.Age(d,DateOnly.FromDateTime(DateTime.Today))):0);}}finally{authorizing=false;if(!closing){manager.IsEnabled=true;FocusScanner();}}}
protected override void OnOpened(){
// Receive scanner key events at PreviewKeyDown on the native root.
#if WINDOWS
if(Handler?.PlatformView is Microsoft.UI.Xaml.UIElement root){
 scannerKeyRoot=root;root.PreviewKeyDown+=ScannerKey;
}
// Show the expected birth date when the calendar opens.
if(calendar.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.CalendarDatePicker native){
 calendarNative=native;native.Opened+=CalendarOpened;
 PositionCalendar(native);
}
#endif
FocusScanner();
}
void UpdateNativeProgress(){
#if WINDOWS
if(scanProgress.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.ProgressBar native)native.IsIndeterminate=scanProgress.IsVisible;
#endif
}
#if WINDOWS
void PositionCalendar(Microsoft.UI.Xaml.Controls.CalendarDatePicker picker){
// If no date has been entered, the calendar opens on the cutoff birth date for the required age.
// It falls back to 21 when the minimum lies outside 0 to 130.
var birthDate=enteredBirth??PosAgeCheck.BirthDateCutoff(DateOnly.FromDateTime(DateTime.Today),minimumAge is>=0and<=130?minimumAge:21);
// Noon is used so that converting to a DateTimeOffset with a time-zone offset does not shift the
// shown day.
picker.SetDisplayDate(new DateTimeOffset(birthDate.ToDateTime(new TimeOnly(12,0))));}
void ScannerKey(object sender,Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e){
// Ignore native key events while the web presentation is active.
if(UsesReactPresentation||closing||authorizing||manualMode||!IsEnabled)return;
ObserveScanKey((int)e.Key);
if(!scanner.IsFocused)scanner.Focus();
// Return/Tab are physical-scanner delimiters. Suppress their default focus
// movement and extend the pending completion window.
if(e.Key is VirtualKey.Enter or VirtualKey.Tab){e.Handled=true;if(scanTimer.IsRunning)lastScanInput=System.Diagnostics.Stopwatch.GetTimestamp();}
}
#endif
/// <summary>
/// Unsubscribes the timer and native handlers so the page no longer reacts to keys or ticks once it
/// is gone. It is safe to call twice because the references are nulled.
/// </summary>
void Clear(){ClearScanObservation();scanTimer.Stop();scanTimer.Tick-=ScanFinished;ShowScanProgress(false);updating=true;scanner.Text=birth.Text=string.Empty;calendar.Date=null;rejectedExpiration=null;expiration=null;enteredBirth=null;
#if WINDOWS
if(scannerKeyRoot!=null)scannerKeyRoot.PreviewKeyDown-=ScannerKey;scannerKeyRoot=null;
if(calendarNative!=null)calendarNative.Opened-=CalendarOpened;calendarNative=null;
#endif
}
#if WINDOWS
void CalendarOpened(object? sender,object? args){if(!closing&&calendarNative is{}native)PositionCalendar(native);}
#endif
/// <summary>
/// closing is set before anything awaits, so repeated clicks or a late timer tick cannot close
/// twice. The result is published only after the dismiss finishes.
/// </summary>
async Task Close(int? value){if(closing)return;closing=true;Clear();await DismissAsync();answer.TrySetResult(value);}
/// <summary>
/// A close that does not come from Close still completes Answer with null, so an awaiting caller
/// never hangs.
/// </summary>
protected override void OnClosed(){Clear();if(!closing){closing=true;answer.TrySetResult(null);}}
internal Action<object>? ScanObservation{get;set;}
void ClearScanObservation(){diagnosticKeys.Clear();diagnosticChanges=diagnosticShrinks=diagnosticMaxSelection=0;diagnosticLastKey=0;diagnosticMaxGap=0;}
/// <summary>
/// Diagnostics only run when an observer is attached. Only key codes 48 to 90 are recorded, capped
/// at 8192 characters, and the largest gap between keys is tracked in milliseconds.
/// </summary>
void ObserveScanKey(int key){if(ScanObservation==null)return;var now=System.Diagnostics.Stopwatch.GetTimestamp();if(diagnosticLastKey!=0)diagnosticMaxGap=Math.Max(diagnosticMaxGap,System.Diagnostics.Stopwatch.GetElapsedTime(diagnosticLastKey,now).TotalMilliseconds);diagnosticLastKey=now;if(key is>=48and<=90&&diagnosticKeys.Length<8192)diagnosticKeys.Append((char)key);
#if WINDOWS
	if(scanner.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBox native)diagnosticMaxSelection=Math.Max(diagnosticMaxSelection,native.SelectionLength);
#endif
	}
	void ObserveScanText(string oldText,string newText){if(ScanObservation==null)return;diagnosticChanges++;if((newText?.Length??0)<(oldText?.Length??0))diagnosticShrinks++;}
	void ObserveCompletedScan(string text){
	if(ScanObservation==null)return;
	var normalized=text.ToUpperInvariant();
	var filtered=new string([.. normalized.Where(char.IsAsciiLetterOrDigit)]);
	var keys=diagnosticKeys.ToString();
	// Compares the received text with the recorded keystrokes to show whether input was lost,
	// reordered or reversed. The counters are then cleared for the next scan.
	var observation=new{
	When=DateTimeOffset.Now,Length=text.Length,RawDbb=normalized.Contains("DBB",StringComparison.Ordinal),RawDba=normalized.Contains("DBA",StringComparison.Ordinal),
	FilteredDbb=filtered.Contains("DBB",StringComparison.Ordinal),FilteredDba=filtered.Contains("DBA",StringComparison.Ordinal),RawAbd=normalized.Contains("ABD",StringComparison.Ordinal),
	ParserReadable=PosIdBarcode.TryRead(text,out _,out _),KeyLength=keys.Length,KeyDbb=keys.Contains("DBB",StringComparison.Ordinal),KeyDba=keys.Contains("DBA",StringComparison.Ordinal),
	RawEqualsKeystroke=filtered==keys,ReverseEquals=filtered==new string([.. keys.Reverse()]),ValueChanges=diagnosticChanges,Shrinks=diagnosticShrinks,
	MaxSelection=diagnosticMaxSelection,MaxGapMs=Math.Round(diagnosticMaxGap,1)
	};ClearScanObservation();ScanObservation(observation);}
}
