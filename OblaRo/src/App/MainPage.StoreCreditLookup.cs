using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.DatabaseUpgrade;
using OblaRo.Sync;
using OblaRo.Storage;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
#if WINDOWS
using Windows.Devices.Input;
#endif

namespace OblaRo.App;

/// <summary>
/// Looks up a store-credit voucher by scan or typed code; Answer gives the chosen voucher, or null
/// after Cancel or close.
/// </summary>
sealed class StoreCreditLookupPage: PosModalView,IPosBarcodeReceiver
{
    /// <summary>
    /// MaxLength 11 also caps how long a scanned value can be in ReceiveBarcode.
    /// </summary>
    readonly Entry code=new(){MaxLength=11,FontSize=29,MinimumHeightRequest=60,
        TextColor=Colors.White,BackgroundColor=PosTheme.C("#18374F"),Placeholder="01-000001",
        ReturnType=ReturnType.Search};
    readonly Label details=PosTheme.Text("Check the available balance before applying this credit.",20,"#A8C8DE",false);
    readonly PosButton choose,check;
    readonly TaskCompletionSource<StoreCreditVoucher?> answer=
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly CancellationTokenSource lifetime=new();
    readonly Func<string,CancellationToken,Task<StoreCreditVoucher>> lookup;
    StoreCreditVoucher? selected;bool busy,closing;

    public Task<StoreCreditVoucher?> Answer=>answer.Task;

    public StoreCreditLookupPage(Func<string,CancellationToken,Task<StoreCreditVoucher>> lookup,
        string? initial=null)
    {
        this.lookup=lookup;
        var body=new VerticalStackLayout{Padding=24,Spacing=12};
        body.Add(PosTheme.Text("Store Credit",28,"#FFFFFF",true));
        body.Add(PosTheme.Text("Scan or enter the voucher number on the receipt",17,"#A8C8DE",false));
        code.Text=initial??"";
        code.Completed+=(_,_)=>_=Lookup();
        body.Add(code);
        body.Add(details);
        check=new PosButton("Check balance","blue",null,20,()=>_=Lookup());
        check.HeightRequest=57;
        body.Add(check);
        var keyboard=new PosTextKeyboard(code){IsVisible=false};
        body.Add(new PosButton("Keyboard","slate",null,17,()=>{
            keyboard.IsVisible=!keyboard.IsVisible;FocusCode();}){HeightRequest=48});
        body.Add(keyboard);
        var actions=new Grid{ColumnSpacing=10,HeightRequest=57};
        actions.ColumnDefinitions.Add(new(GridLength.Star));
        actions.ColumnDefinitions.Add(new(GridLength.Star));
        choose=new PosButton("Use store credit","green",null,18,
            ()=>{if(!busy&&selected!=null)_=Finish(selected);});
        choose.IsEnabled=false;
        actions.Add(choose);
        actions.Add(new PosButton("Cancel","red",null,18,()=>_=Finish(null)),1,0);
        body.Add(actions);
        // A new entry invalidates any prior lookup until the store explicitly checks it again.
        code.TextChanged+=(_,_)=>{selected=null;choose.IsEnabled=false;};
        SetCard(body,630);
    }

    async Task Lookup()
    {
        if(busy||closing)return;
        // A second scan must not issue another lookup while this one waits.
        busy=true;code.IsEnabled=check.IsEnabled=choose.IsEnabled=false;selected=null;
        try
        {
            var candidate=StoreCredits.Code(code.Text);
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // The lookup is cancelled after 15 seconds, or sooner when the page closes, since
            // lifetime is its parent token.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            var voucher=await lookup(candidate,timeout.Token);
            // After the page closes the result is thrown away so that no control is touched.
            if(closing)return;
            selected=voucher;
            details.Text=$"Voucher {voucher.Code}\nOriginal receipt {voucher.Invoice} · {voucher.IssuedOn:MM/dd/yyyy}\nAvailable balance: ${voucher.ObservedBalance:0.00}";
            // A voucher with a balance of zero or less can be viewed but not applied.
            choose.IsEnabled=voucher.ObservedBalance>0;
        }
        catch(OperationCanceledException)
        {
            if(!closing)details.Text="The balance check timed out. Please try again.";
        }
        // Validation and I/O failures carry a message that is shown to the cashier.
        catch(Exception exception) when(exception is InvalidOperationException or ArgumentException or IOException)
        {
            if(!closing)details.Text=UserFacingMessages.Text(exception.Message);
        }
        catch
        {
            if(!closing)details.Text="The store credit could not be checked. No balance was changed.";
        }
        finally
        {
            busy=false;
            if(!closing)
            {
                code.IsEnabled=check.IsEnabled=true;
                FocusCode();
            }
        }
    }

    void FocusCode()
    {
        // Focus is set on a later dispatcher pass and skipped if the page has closed or a lookup
        // has started.
        Dispatcher.Dispatch(()=>{if(!closing&&!busy)code.Focus();});
    }
    protected override void OnOpened()=>FocusCode();

    public bool ReceiveBarcode(string value)
    {
        // Returning false lets another receiver handle the scan: an empty, too long or
        // control-character value, or a scan during a lookup or close.
        if(busy||closing||value.Length.Equals(0)||value.Length>code.MaxLength
            ||value.Any(char.IsControl))return false;
        code.Text=value;
        _=Lookup();
        return true;
    }

    async Task Finish(StoreCreditVoucher?value)
    {
        if(closing)return;
        // Setting closing first stops a second tap and lets an in-flight lookup see the close.
        closing=true;
        lifetime.Cancel();
        await DismissAsync();
        // The result is set only after the dismiss finishes, so the caller resumes with the page
        // already gone.
        answer.TrySetResult(value);
    }

    protected override void OnClosed()
    {
        // Closing by any other route answers null; if Finish started the close, the answer it sets
        // is kept.
        if(!closing)answer.TrySetResult(null);
        closing=true;
        lifetime.Cancel();
    }
}

/// <summary>Applies WinUI's neutral high-contrast text-control brushes to every POS text entry.</summary>
static class SuperLiteAppearance
{
    internal static void Configure()
    {
#if WINDOWS
        Microsoft.Maui.PropertyMapperExtensions.AppendToMapping<IEntry,Microsoft.Maui.Handlers.IEntryHandler>(
            Microsoft.Maui.Handlers.EntryHandler.Mapper,"SuperLite",(handler,_)=>Paint(handler.PlatformView));
        Microsoft.Maui.PropertyMapperExtensions.AppendToMapping<IEditor,Microsoft.Maui.Handlers.IEditorHandler>(
            Microsoft.Maui.Handlers.EditorHandler.Mapper,"SuperLite",(handler,_)=>Paint(handler.PlatformView));
#endif
    }

#if WINDOWS
    static void Paint(Microsoft.UI.Xaml.Controls.Control native)
    {
        // Runs for every entry and editor, and changes nothing unless super-lite mode is on.
        if(!AppAppearance.IsSuperLite)return;
        var darkest=new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255,0,0,0));
        var lightest=new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255,255,255,255));
        var medium=new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255,128,128,128));
        var background=AppAppearance.Current.ContrastLite?darkest:lightest;
        var foreground=AppAppearance.Current.ContrastLite?lightest:darkest;
        foreach(var suffix in new[]{"","PointerOver","Focused","Disabled"}) {
            // In contrast-lite mode every border is white; otherwise the focused border is black
            // and the others grey.
            native.Resources["TextControlBorderBrush"+suffix]=AppAppearance.Current.ContrastLite?lightest:suffix=="Focused"?darkest:medium;
            native.Resources["TextControlBackground"+suffix]=background;
            native.Resources["TextControlForeground"+suffix]=foreground;
            native.Resources["TextControlPlaceholderForeground"+suffix]=foreground;
        }
        // Setting Background and Foreground directly as well covers a control whose template has
        // already read the resources.
        native.Background=background;
        native.Foreground=foreground;
        native.Resources["TextControlSelectionHighlightColor"]=medium;
    }
#endif
}

/// <summary>A named suspension request.</summary>
/// <param name="Name">The cashier-visible suspension name.</param>
sealed record SuspendRequest(string Name);
