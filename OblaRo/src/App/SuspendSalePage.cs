/*
 * Collects a name for suspending the current sale and returns it through the Answer task. The name
 * can be typed or entered with the on-screen keyboard. Suspend validates it through
 * SuspendedSaleRules, Auto Generate returns a request with a null name, and Cancel or closing the
 * modal returns null. Every exit path checks the closing flag, so the task completes once.
 */
using OblaRo.Core;
namespace OblaRo.App;
sealed class SuspendSalePage:PosModalView{
/// <summary>
/// RunContinuationsAsynchronously stops code that awaits Answer from running inline inside
/// TrySetResult. The first exit sets closing, which then blocks later finishes and focus requests.
/// </summary>
readonly Entry name;readonly Grid keyboard;readonly Label message;readonly TaskCompletionSource<SuspendRequest> answer=new(TaskCreationOptions.RunContinuationsAsynchronously);bool closing;
public Task<SuspendRequest> Answer=>answer.Task;
public SuspendSalePage(){
var card=new VerticalStackLayout{Spacing=14,Padding=24};
card.Add(PosTheme.Text("Suspend Sale",28,"#FFFFFF",true));
card.Add(PosTheme.Text("Save the items and continue with the next customer.",17,"#C3D9EA"));
name=new(){Placeholder="Customer or sale name",MaxLength=40,FontSize=23,TextColor=Colors.White,PlaceholderColor=PosTheme.C("#9EBBD0"),BackgroundColor=PosTheme.C("#163149")};
card.Add(name);
message=PosTheme.Text("Saved on this station for the current cashier.",14,"#9EBBD0");
card.Add(message);
card.Add(Key("Keyboard","blue",ToggleKeyboard));
keyboard=new(){IsVisible=false,ColumnSpacing=5,RowSpacing=5,HeightRequest=270};
for(int i=0;i<10;i++)keyboard.ColumnDefinitions.Add(new(GridLength.Star));for(int i=0;i<5;i++)keyboard.RowDefinitions.Add(new(GridLength.Star));
// Forty keys fill the first four rows by index, at column i%10 and row i/10, so 'Q' at index 10
// lands at column 0, row 1. The 40-character cap matches MaxLength.
const string chars="1234567890QWERTYUIOPASDFGHJKL-ZXCVBNM,. ";for(int i=0;i<chars.Length;i++){string key=chars[i].ToString();keyboard.Add(Key(key==" "?"␣":key,"slate",()=>{if((name.Text?.Length??0)<40)name.Text+=key;FocusName();}),i%10,i/10);}
var clear=Key("Clear","red",()=>{name.Text="";FocusName();});keyboard.Add(clear,0,4);Grid.SetColumnSpan(clear,3);
var space=Key("Space","slate",()=>{if((name.Text?.Length??0)<40)name.Text+=" ";FocusName();});keyboard.Add(space,3,4);Grid.SetColumnSpan(space,4);
var delete=Key("Delete","purple",()=>{if(name.Text?.Length>0)name.Text=name.Text[..^1];FocusName();});keyboard.Add(delete,7,4);Grid.SetColumnSpan(delete,3);
card.Add(keyboard);
var actions=new Grid{ColumnSpacing=8};actions.ColumnDefinitions.Add(new(GridLength.Star));actions.ColumnDefinitions.Add(new(GridLength.Star));actions.ColumnDefinitions.Add(new(GridLength.Star));
actions.Add(Key("Auto Generate","gold",()=>Finish(new(null))));actions.Add(Key("Suspend","green",Save),1,0);actions.Add(Key("Cancel","red",()=>Finish(null)),2,0);card.Add(actions);
name.Completed+=(_,_)=>Save();SetCard(card,width:780);
}
static GlossyButton Key(string label,string tone,Action action)=>new PosButton(label,tone,null,17,action){HeightRequest=50};
void ToggleKeyboard(){keyboard.IsVisible=!keyboard.IsVisible;FocusName();}
void FocusName()=>Dispatcher.Dispatch(()=>{if(!closing)name.Focus();});
protected override void OnOpened(){base.OnOpened();FocusName();}
/// <summary>
/// An invalid name raises ArgumentException, so the page stays open and shows the mapped message
/// instead of finishing.
/// </summary>
void Save(){try{Finish(new(SuspendedSaleRules.NormalizeName(name.Text??"")));}catch(ArgumentException ex){message.Text=UserFacingMessages.Text(ex.Message);FocusName();}}
/// <summary>
/// The modal is dismissed before the result is published.
/// </summary>
async Task Finish(SuspendRequest? result){if(closing)return;closing=true;await DismissAsync();answer.TrySetResult(result);}
protected override void OnClosed(){base.OnClosed();if(!closing){closing=true;answer.TrySetResult(null);}}
}
