/*
 * Edits an item description in a modal card with an on-screen keypad. Answer resolves with the
 * trimmed, upper-cased text on Enter, or with null on Cancel or any other close. The keypad
 * buttons call Type and Backspace, which edit around the Entry's cursor and selection and then
 * move the cursor on the dispatcher. The closing flag is shared by these steps: Finish sets it,
 * deferred focus callbacks then skip the Entry, and OnClosed does not resolve Answer a second
 * time.
 */
using System;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Threading.Tasks;

namespace OblaRo.App;

// Prompts for the manual item description and accepts only 50 characters or less.
internal sealed class DescriptionEntryDialog : PosModalView
{
    /// <summary>
    /// Continuations of Answer run asynchronously, so code awaiting the dialog does not run inline
    /// inside Finish.
    /// </summary>
    private readonly TaskCompletionSource<string?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Entry input;
    private readonly Label feedback;
    /// <summary>
    /// Set once by Finish; once set, it blocks further Finish calls and deferred focus work.
    /// </summary>
    private bool closing;
    public Task<string?> Answer => answer.Task;
    public DescriptionEntryDialog(string description)
    {
        var stack = new VerticalStackLayout { Padding=24, Spacing=14 };
        stack.Add(PosTheme.Text("Change Description",27,"#FFFFFF",true));
        input = new Entry { Text=description.Trim(), MaxLength=50, TextColor=Colors.White, BackgroundColor=PosTheme.C("#18374F"), FontSize=26, MinimumHeightRequest=62, ReturnType=ReturnType.Done };
        SemanticProperties.SetDescription(input, "Item description");
        input.Completed += (_,_)=>Accept();
        stack.Add(input); feedback=PosTheme.Text("Up to 50 characters",16,"#A8C8DE"); stack.Add(feedback);
        var keypad=new VerticalStackLayout { Spacing=7 };
        foreach(string row in new[]{"1234567890","QWERTYUIOP","ASDFGHJKL","ZXCVBNM-.'"}){ var grid=new Grid{ ColumnSpacing=6, HeightRequest=53}; foreach(char c in row){ string value=c.ToString(); int col=grid.ColumnDefinitions.Count; grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star)); grid.Add(new PosButton(value,"slate",null,21,()=>Type(value)),col,0);} keypad.Add(grid);}
        var utility=new Grid{ColumnSpacing=8,HeightRequest=52}; utility.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star)); utility.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(3,GridUnitType.Star))); utility.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        utility.Add(new PosButton("Clear","red",null,17,()=>{input.Text="";Focus(0);}),0,0); utility.Add(new PosButton("Space","slate",null,18,()=>Type(" ")),1,0); utility.Add(new PosButton("Del","purple",null,18,Backspace),2,0); keypad.Add(utility);
        var actions=new Grid{ColumnSpacing=10,HeightRequest=58}; actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star)); actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        actions.Add(new PosButton("Enter","green",null,20,Accept),0,0); actions.Add(new PosButton("Cancel","red",null,20,()=>Finish(null)),1,0);
        stack.Add(keypad); stack.Add(actions); SetCard(stack,680);
    }
    private void Type(string value)
    {
        // Both values are clamped to the current text. For "MILK" with the cursor at 2 and a
        // reported selection of 5, selected becomes 2.
        string text=input.Text??""; int start=Math.Clamp(input.CursorPosition,0,text.Length); int selected=Math.Clamp(input.SelectionLength,0,text.Length-start);
        // The selected text counts as replaced. At 50 characters with 3 selected, typing one
        // character gives 48, so it is allowed.
        if(text.Length-selected+value.Length>50) return; input.Text=text.Remove(start,selected).Insert(start,value); Focus(start+value.Length);
    }
    private void Backspace()
    {
        string text=input.Text??""; int start=Math.Clamp(input.CursorPosition,0,text.Length); int selected=Math.Clamp(input.SelectionLength,0,text.Length-start);
        // With no selection, the character before the cursor is removed. For "MILK" with the
        // cursor at 4, "K" goes and the cursor lands at 3. At position 0 nothing is deleted.
        if(selected==0 && start>0){start--; selected=1;} if(selected>0) input.Text=text.Remove(start,selected); Focus(start);
    }
    /// <summary>
    /// Deferred to the dispatcher so the cursor is placed after the Text change is applied.
    /// </summary>
    private void Focus(int position) => Dispatcher.Dispatch(()=>{ if(closing) return; input.Focus(); input.CursorPosition=Math.Min(position,input.Text?.Length??0); input.SelectionLength=0;});
    private void Accept()
    {
        // Whitespace-only input counts as empty; it keeps the dialog open with a message.
        string value=input.Text?.Trim().ToUpperInvariant()??"";
        if(value.Length==0){feedback.Text="Enter an item description.";Focus(0);return;}
        Finish(value);
    }
    /// <summary>
    /// The whole text is selected on open, so the first keypad press replaces it through Type.
    /// </summary>
    protected override void OnOpened() => Dispatcher.Dispatch(()=>{ if(closing) return; input.Focus(); input.CursorPosition=0; input.SelectionLength=input.Text?.Length??0;});
    /// <summary>
    /// The flag is set before awaiting so repeated taps are ignored; the result is published only
    /// after dismissal finishes.
    /// </summary>
    private async Task Finish(string? value) { if(closing) return; closing=true; await DismissAsync(); answer.TrySetResult(value); }
    /// <summary>
    /// A close that did not come through Finish still resolves Answer, with null.
    /// </summary>
    protected override void OnClosed() { if(!closing) answer.TrySetResult(null); }
}
