using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using OblaRo.Core;
using OblaRo.Storage;
#if WINDOWS
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
#endif
using System.Text.Json;

namespace OblaRo.App;

internal sealed class StationDevicesDialog : PosModalView
{
    private readonly Func<Task<(StationDeviceSnapshot Snapshot,StationDeviceEdit? Edit)>> read;
    private readonly Func<StationDevicePatch,Task> save;
    private readonly Func<StationDeviceKind,StationDeviceSnapshot,CancellationToken,Task<StationDeviceProbeResult>>? test;
    private readonly List<PosButton> testButtons=[];
    private PosButton? pinpadTest;
    private StationDeviceSnapshot? snapshot;
    private CancellationTokenSource? testing;
    private string group="Station";
    private bool busy,closed;
    private readonly Label status=PosTheme.Text("Loading current station… You can exit at any time.",14,"#F2F6FF");
    private readonly Grid fields=new(){RowSpacing=12,ColumnSpacing=18,ColumnDefinitions={new(GridLength.Star),new(GridLength.Star)}};
    private readonly Dictionary<string,View> editors=new(StringComparer.Ordinal),cells=new(StringComparer.Ordinal);
    private readonly Dictionary<string,Grid> groups=new(StringComparer.Ordinal);
    private readonly Dictionary<string,Button> tabButtons=new(StringComparer.Ordinal);
    private readonly PosButton saveButton,reloadButton;

    public StationDevicesDialog(int station,Func<Task<(StationDeviceSnapshot Snapshot,StationDeviceEdit? Edit)>> read,Func<StationDevicePatch,Task> save,Func<StationDeviceKind,StationDeviceSnapshot,CancellationToken,Task<StationDeviceProbeResult>>? test=null)
    {
        this.read=read;this.save=save;this.test=test;
        var title=PosTheme.Text("Station "+station.ToString("00")+" · Devices",24,"#F2F6FF",true);
        var subtitle=PosTheme.Text("Current station from MSI.DAT · Changes are sent in the background and applied between sales.",14,"#F2F6FF");
        const double cardHeight=670;
        var content=new Grid{Padding=20,RowSpacing=12,RowDefinitions={new(GridLength.Auto),new(GridLength.Auto),new(GridLength.Auto),new(GridLength.Star),new(GridLength.Auto),new(GridLength.Auto)}};
        content.Add(title);content.Add(subtitle,0,1);
        var tabs=new Grid{ColumnSpacing=8,RowSpacing=6,ColumnDefinitions={new(GridLength.Star),new(GridLength.Star),new(GridLength.Star)},RowDefinitions={new(GridLength.Auto),new(GridLength.Auto),new(GridLength.Auto)}};
        string[] names=["Station","Scanner / scale","Scale","Printer","Pinpad","Display","Fingerprint"];
        // Seven tabs fill a 3-column grid from left to right: columns i%3, rows i/3.
        for(int i=0;i<names.Length;i++){
            var n=names[i];
            var tab=PosTheme.Button(n==nameof(StationDeviceKind.CustomerDisplay)?"Customer display":n,"slate",14);
            tab.HeightRequest=tab.MinimumHeightRequest=44;tab.Padding=new Thickness(8,5);
            // Each tab captures its own name n, not the loop variable, so each one selects its own
            // group.
            tab.Clicked+=(_,_)=>{group=n;ShowGroup();};
            tabButtons.Add(n,tab);
            tabs.Add(tab,i%3,i/3);
        }
        // This first call only paints the tabs, because no groups exist until Load builds them.
        ShowGroup();
        content.Add(tabs,0,2);
        content.Add(new ScrollView{Content=fields},0,3);
        content.Add(status,0,4);
        reloadButton=new PosButton("Reload","slate","refresh",16,()=>_=Load(),true){HeightRequest=48};
        saveButton=new PosButton("Save / Send","green",null,16,()=>_=Save()){HeightRequest=48,IsEnabled=false};
        var bottom=new Grid{ColumnSpacing=10,ColumnDefinitions={new(GridLength.Star),new(GridLength.Star),new(GridLength.Star)}};
        bottom.Add(reloadButton);bottom.Add(saveButton,1,0);
        bottom.Add(new PosButton("Exit","red",null,16,()=>_=DismissAsync()){HeightRequest=48},2,0);
        content.Add(bottom,0,5);
        SetCard(content,900,cardHeight);
    }

    protected override void OnOpened()=>_=Load();
    /// <summary>
    /// Closing cancels any running test and makes pending loads, saves and tests skip their UI
    /// updates.
    /// </summary>
    protected override void OnClosed(){closed=true;testing?.Cancel();}

    private async Task Load(){
        // Load is refused during a test because it rebuilds the editors the test is reading and
        // filling.
        if(busy||closed||testing!=null)return;
        busy=true;UpdateButtons();status.Text="Reading station settings… Exit remains available.";
        // The editors are recreated on every load, so the old controls, with their handlers, are
        // dropped.
        try{var (loaded,edit)=await read();if(closed)return;snapshot=loaded;editors.Clear();
            var values=new Dictionary<string,string>(snapshot.Values,StringComparer.Ordinal);
            // A pending edit that is neither under review nor ignored is laid over the stored
            // values, so the form shows the queued draft. That merged set becomes the baseline, so
            // Save sends only what differs from the draft.
            if(edit is{Applied:false,State:not("Review"or"Ignored"or"LocalReview"or"LocalIgnored")})foreach(var(column,change)in edit.Patch.Changes)values[column]=change.Desired;
            // From here on the snapshot holds the merged values. Every later comparison uses this
            // snapshot, not the raw read.
            snapshot=new StationDeviceSnapshot(snapshot.Station,values);
            foreach(var field in StationDeviceSettings.Fields){
                var value=snapshot.Values.GetValueOrDefault(field.Column);
                if(field.Column=="KIOSK"){
                    var toggle=new CheckBox{IsChecked=value=="1",Color=AppAppearance.Accent};
                    SemanticProperties.SetDescription(toggle,"Kiosk mode, effective at the next sign-in");
                    editors.Add(field.Column,toggle);
                    continue;
                }
                if(field.Choices!=null){
                    var choices=field.Column=="COMMTYPE"?PinpadChoices(snapshot.Number("PROCESSOR")==2):field.Choices;
                    var picker=new StationSettingPicker(field with{Choices=choices});
                    // A choice matches when its first space-separated word equals the stored code.
                    // For "2 Something", "2" is the match.
                    var index=Array.FindIndex(choices,choice=>choice.Split(' ')[0]==value);
                    // An unknown or unset value is added as an extra item so the current setting
                    // stays selected. COMMTYPE is left out, so an unmatched value there leaves no
                    // selection, and CurrentSettings then keeps the stored value.
                    if(index<0&&field.Column!="COMMTYPE"){picker.Items.Add(value==null?"Not set":value+" · Existing setting");index=picker.Items.Count-1;}
                    // Setting SelectedIndex here runs while busy is still true. That is why the
                    // change handlers below return early during loading instead of cascading.
                    picker.SelectedIndex=index;editors.Add(field.Column,picker);
                    if(field.Column=="COMMTYPE")picker.SelectedIndexChanged+=(_,_)=>UpdatePinpadFields();
                    if(field.Column=="PROCESSOR")picker.SelectedIndexChanged+=(_,_)=>{
                        // This ignores the selection changes made while loading. Only a user's
                        // choice rewrites the port and the pinpad choices.
                        if(busy||closed)return;
                        // Code 2 maps to 2, code 1 to 1, and anything else, including no
                        // selection, to 0.
                        if(editors.GetValueOrDefault("PPORT")is Entry port)port.Text=StationDeviceSettings.PinpadPortForProcessor(port.Text,picker.SelectedCode=="2"?2:picker.SelectedCode=="1"?1:0);
                        // The current COMMTYPE code is passed back in so the selection can survive
                        // the new choice list.
                        if(editors.GetValueOrDefault("COMMTYPE")is StationSettingPicker pinpad)pinpad.ReplaceChoices(PinpadChoices(picker.SelectedCode=="2"),pinpad.SelectedCode);
                        UpdatePinpadFields();
                    };
                    if(field.Column=="SCALE")picker.SelectedIndexChanged+=(_,_)=>{
                        // Only scale code 2 fills the serial preset. Other codes leave the user's
                        // serial values alone.
                        if(busy||closed||picker.SelectedCode!="2")return;
                        Set("SC_BAUD","5");Set("SC_DATA","7");Set("SC_PARITY","2");Set("SC_STOP","0");Set("SC_FLOW","78");
                        // The request string is filled only when the scanner is not type 1.
                        if(!(editors.TryGetValue("SCANNER",out var scanner)&&scanner is StationSettingPicker{SelectedCode:"1"}))Set("SC_REQUEST","W");
                        status.Text="CAS PDII: select its COM port. Live weight uses 9600 / 7 / Even / 1 and W + CR every 400 ms.";
                    };
                    continue;
                }
                // Protocol fields are shown encoded and allow up to 24 characters. Other fields
                // use the field length, or 16 when the length is 0 or less.
                editors.Add(field.Column,new Entry{Text=field.Protocol?StationDeviceSettings.Encode(value??""):value??"",FontSize=16,HeightRequest=46,TextColor=AppAppearance.Text,ClearButtonVisibility=ClearButtonVisibility.WhileEditing,MaxLength=field.Protocol?24:field.Length>0?field.Length:16});
            }
            BuildGroups();ShowGroup();
            status.Text=edit is{Applied:false,State:"Ignored"or"LocalIgnored"}?"Previous change was not applied. Current values reloaded; you can save a correction.":edit is{Applied:false,State:"Review"or"LocalReview"}?"Previous change needs review. Reloaded current values; correct them before saving again.":edit?.Applied==true?"Settings applied to this station.":edit is{State:"Committed"}?"Showing your saved settings · Server confirmed. Exit to apply them at the next empty sale.":edit is{Applied:false}?"Showing saved settings · Synchronization pending. You can keep making changes.":"Only this station can be edited. No device test runs when opening this screen.";
        }catch(Exception ex){if(!closed)status.Text="Settings unavailable · "+UserFacingMessages.Text(ex.Message)+" You can exit and continue selling.";}
        finally{busy=false;if(!closed)UpdateButtons();}
    }

    private void Set(string column,string? value){
        if(!editors.TryGetValue(column,out var editor))return;
        if(editor is Entry entry)entry.Text=value;
        else if(editor is StationSettingPicker picker)picker.SelectCode(value);
        else if(editor is CheckBox toggle)toggle.IsChecked=value=="1";
    }

    private void BuildGroups(){
        // Rebuilding clears the test buttons and cells too. They are recreated below from the
        // current editors.
        fields.Clear();fields.RowDefinitions.Clear();groups.Clear();testButtons.Clear();cells.Clear();fields.RowDefinitions.Add(new(GridLength.Auto));
        foreach(var name in StationDeviceSettings.Fields.Select(f=>f.Section).Distinct()){
            var page=new Grid{RowSpacing=14,ColumnSpacing=20,ColumnDefinitions={new(GridLength.Star),new(GridLength.Star)}};
            var hint=PosTheme.Text(name=="Station"?"Station identity is fixed. Configure and test each device in its own tab. Kiosk mode takes effect at the next sign-in. Merchant and payment processing settings remain in BackOffice.":name=="Scanner / scale"?"Datalogic and NCR use Scanner type 1. Protocol text accepts \\r, \\n, \\t and \\x03.":name==nameof(StationDeviceKind.Scale)?"Find the scale's COM port and verify its live weight. For CAS PDII, use 9600 / 7 / Even / 1.":name==nameof(StationDeviceKind.Printer)?"Seiko type 2 searches its USB printer automatically. Serial settings apply only to Serial COM.":name==nameof(StationDeviceKind.Pinpad)?"JALRERA Find & Test uses its serial number. CodePay uses IP / LAN with SN verification. Select TCP and save the station settings. No payment is sent.":name==nameof(StationDeviceKind.Fingerprint)?"None disables fingerprint access. DP4500 uses automatic USB detection for login, authorized access and employee time clock. No port or reader name is needed.":"Seiko DSP-A01 connects through the printer USB. Detection and reconnection run in the background.");
            page.RowDefinitions.Add(new(GridLength.Auto));page.Add(hint);Grid.SetColumnSpan(hint,2);
            int row=1;
            // Device tabs reserve row 1 for the actions and row 2 for the result. Their fields
            // start at row 3, while the Station tab's fields start at row 1.
            if(name!="Station")
            {
                page.RowDefinitions.Add(new(GridLength.Auto));
                page.RowDefinitions.Add(new(GridLength.Auto));
                row=3;
                var result=PosTheme.Text("Not tested",14,"#F2F6FF");
                var actions=new Grid{ColumnSpacing=8,ColumnDefinitions={new(GridLength.Star),new(GridLength.Star)}};
                var kind=name=="Scanner / scale"?StationDeviceKind.ScannerScale:name==nameof(StationDeviceKind.Scale)?StationDeviceKind.Scale:name==nameof(StationDeviceKind.Printer)?StationDeviceKind.Printer:name==nameof(StationDeviceKind.Pinpad)?StationDeviceKind.Pinpad:name==nameof(StationDeviceKind.Fingerprint)?StationDeviceKind.Fingerprint:StationDeviceKind.CustomerDisplay;
                var cancel=new PosButton("Cancel test","slate",null,15,()=>testing?.Cancel()){HeightRequest=44,IsVisible=false};
                var test=new PosButton(name==nameof(StationDeviceKind.Pinpad)?"Find & Test JALRERA":"Find & Test","green","search",15,()=>_=Test(kind,result,cancel),true){HeightRequest=44};
                if(name==nameof(StationDeviceKind.Pinpad))pinpadTest=test;
                testButtons.Add(test);
                actions.Add(test);actions.Add(cancel,1,0);
                page.Add(actions,0,1);Grid.SetColumnSpan(actions,2);
                page.Add(result,0,2);Grid.SetColumnSpan(result,2);
            }
            var i=0;
            foreach(var f in StationDeviceSettings.Fields.Where(f=>f.Section==name))
            {
                // A field with no editor is skipped without using a cell, so the layout has no
                // gaps.
                if(!editors.TryGetValue(f.Column,out var editor))continue;
                // Fields are laid out two per row. A new row is added on each even index, so with
                // 5 fields the rows run 3, 3, 4, 4, 5.
                var rowIndex=i/2+row;if(i%2==0)page.RowDefinitions.Add(new(GridLength.Auto));
                var box=new VerticalStackLayout{Spacing=6};
                box.Add(PosTheme.Text(f.Label,13,"#F2F6FF"));box.Add(editor);
                page.Add(box,i%2,rowIndex);cells.Add(f.Column,box);i++;
            }
            groups.Add(name,page);fields.Add(page);Grid.SetColumnSpan(page,2);
        }
        // Visibility is applied again because cells were just rebuilt.
        UpdatePinpadFields();
        AppAppearance.Apply(fields);
    }

    /// <summary>
    /// For the code-pay processor (code 2), only the TCP choices are kept, all under one label.
    /// Otherwise every choice except USB is offered.
    /// </summary>
    private static string[] PinpadChoices(bool codePay)=>StationDeviceSettings.Fields.Single(f=>f.Column=="COMMTYPE").Choices!
        .Where(choice=>codePay?choice.StartsWith("TCP ",StringComparison.Ordinal):!choice.StartsWith("USB ",StringComparison.Ordinal))
        .Select(choice=>codePay?"TCP · IP / LAN":choice)
        .ToArray();

    private void UpdatePinpadFields()
    {
        var serial=(editors.GetValueOrDefault("COMMTYPE") as StationSettingPicker)?.SelectedCode;
        var codePay=(editors.GetValueOrDefault("PROCESSOR") as StationSettingPicker)?.SelectedCode=="2";
        if(pinpadTest!=null)pinpadTest.Caption=codePay?"Find / Test CodePay PINPAD":"Find & Test JALRERA";
        foreach(var column in new[]{"IPADDRESS","PPORT","SERIALPORT","BAUDRATE"})
        {
            if(cells.TryGetValue(column,out var cell))
                cell.IsVisible=!((codePay&&(column=="SERIALPORT"||column=="BAUDRATE")))
                    && (serial==null || ((column=="SERIALPORT"||column=="BAUDRATE")?serial=="UART":serial!="UART"));
        }
    }

    private void ShowGroup(){
        foreach(var(name,page)in groups)page.IsVisible=name==group;
        foreach(var(name,tab)in tabButtons){
            var selected=name==group;
            var caption=name==nameof(StationDeviceKind.CustomerDisplay)?"Customer display":name;
            tab.Text=(selected?"●  ":"")+caption;
            PosTheme.PaintButton(tab,selected?"blue":"slate");
            tab.BorderWidth=selected?2:1;if(selected)tab.BorderColor=AppAppearance.Accent;
            SemanticProperties.SetDescription(tab,caption+(selected?", selected":""));
        }
    }

    private async Task Save(){
        if(busy||snapshot==null||closed||testing!=null)return;
        busy=true;UpdateButtons();
        try{
            var desired=CurrentSettings().Values;
            var patch=snapshot.Difference(desired);
            if(patch.Changes.Count==0){status.Text="No changes to save.";return;}
            // Both the patch and the devices it changes are checked before anything is queued. A
            // failure ends in the catch block with nothing saved.
            patch.Validate();new StationDeviceSnapshot(snapshot.Station,desired).ValidateChangedDevices(patch);
            status.Text="Saving to the local queue… Exit remains available.";
            // The baseline moves to the desired values only after save completes. If save fails,
            // the same differences stay pending for the next attempt.
            await save(patch);snapshot=new(snapshot.Station,new Dictionary<string,string>(desired,StringComparer.Ordinal));
            if(!closed)status.Text="Saved locally · Sending in the background. You can keep making changes.";
        }catch(Exception ex){if(!closed)status.Text="Settings not saved · "+UserFacingMessages.Text(ex.Message);}
        finally{busy=false;if(!closed)UpdateButtons();}
    }

    private StationDeviceSnapshot CurrentSettings(){
        var values=new Dictionary<string,string>(snapshot!.Values,StringComparer.Ordinal);
        foreach(var field in StationDeviceSettings.Fields){
            var current=snapshot.Values.GetValueOrDefault(field.Column);
            // The checkbox writes only when its state differs from the stored value. A stored
            // value other than "0" or "1" stays unchanged until the user toggles it.
            if(editors[field.Column] is CheckBox toggle){if(toggle.IsChecked!=(current=="1"))values[field.Column]=toggle.IsChecked?"1":"0";continue;}
            // A picker with no selection writes nothing, so the stored value is kept.
            if(editors[field.Column] is StationSettingPicker picker){var code=picker.SelectedCode;if(code!=null)values[field.Column]=code;continue;}
            if(editors[field.Column] is not Entry entry)continue;
            // The entry is compared with its displayed form, encoded for protocol fields. An
            // untouched field is therefore never normalized and never shows up as a change.
            var expected=field.Protocol?StationDeviceSettings.Encode(current??""):current??"";
            if(entry.Text!=expected)values[field.Column]=StationDeviceSettings.Normalize(field.Column,entry.Text??"");
        }
        return new StationDeviceSnapshot(snapshot.Station,values);
    }

    private async Task Test(StationDeviceKind kind,Label feedback,PosButton cancel)
    {
        if(busy||closed||testing!=null||snapshot==null)return;
        if(test==null){feedback.Text="Preview only · No device is accessed.";return;}
        using var stop=new CancellationTokenSource();
        try{
            testing=stop;UpdateButtons();cancel.IsVisible=true;
            feedback.Text=kind==StationDeviceKind.ScannerScale?"Searching… Scan a barcode and keep the scale steady. This test does not add items to the sale.":"Finding and testing in the background… Exit remains available.";
            // This throws even when the test returned, so a result that arrives after Cancel is
            // discarded and the cancel message is shown.
            var result=await test(kind,CurrentSettings(),stop.Token);stop.Token.ThrowIfCancellationRequested();
            if(closed)return;
            if(result.Passed&&result.Values is{} detected){
                // Every detected value is validated before any is applied. One bad value therefore
                // fills nothing, instead of leaving a partial fill.
                foreach(var(column,value)in detected)StationDeviceSettings.ValidateValue(column,value);
                foreach(var(column,value)in detected)Set(column,value);
            }
            feedback.Text=(result.Passed?"Passed · ":"Check device · ")+result.Message;
            feedback.TextColor=Color.FromArgb(result.Passed?"#79D8AF":"#FFAE86");
        }catch(OperationCanceledException){if(!closed)feedback.Text="Test cancelled. Temporary connections released.";}
        catch(Exception ex){if(!closed)feedback.Text="Test unavailable · "+UserFacingMessages.Text(ex.Message);}
        finally{testing=null;if(!closed){cancel.IsVisible=false;UpdateButtons();}}
    }
    private void UpdateButtons(){var idle=!busy&&testing==null;saveButton.IsEnabled=idle&&snapshot!=null;reloadButton.IsEnabled=idle;foreach(var editor in editors.Values)editor.IsEnabled=idle;foreach(var test in testButtons)test.IsEnabled=idle&&snapshot!=null;}
    /// <summary>
    /// This waits up to 10 seconds for the first load, checking every 50 ms, and throws if it does
    /// not finish.
    /// </summary>
    internal async Task VerifyPreview(string folder)
    {
        var until=DateTimeOffset.UtcNow.AddSeconds(10);
        while(snapshot==null||busy){if(DateTimeOffset.UtcNow>until)throw new TimeoutException("Fixture did not load.");await Task.Delay(50);}
        var observations=new List<object>();
        var scanner=(Picker)editors["SCANNER"];
        // The scanner tab is visited twice so the last pass can confirm the scanner selection
        // survived the tab switches.
        foreach(var name in new[]{"Scanner / scale","Scale","Printer","Pinpad","Display","Scanner / scale"})
        {
            group=name;ShowGroup();await Task.Delay(220);
            foreach(var field in StationDeviceSettings.Fields.Where(f=>f.Section==name&&f.Choices!=null))
            {
                var visible=(Picker)editors[field.Column];
#if WINDOWS
                if(visible.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.ComboBox combo)
                    throw new InvalidOperationException(field.Column+" has no native combo.");
#endif
                // Each native combo must be at least 44 high and 150 wide, enabled, without a
                // header, and show the same index as the form.
#if WINDOWS
                if(combo.ActualHeight<44||combo.ActualWidth<150||combo.Header!=null||combo.SelectedIndex!=visible.SelectedIndex||!combo.IsEnabled)
                    throw new InvalidOperationException(field.Column+" has clipped, disabled or missing selection.");
                observations.Add(new{field.Column,combo.ActualHeight,combo.ActualWidth,visible.SelectedItem});
#endif
            }
#if WINDOWS
            if(name=="Scanner / scale"&&scanner.SelectedIndex==0)
            {
                var combo=(Microsoft.UI.Xaml.Controls.ComboBox)scanner.Handler!.PlatformView!;
                combo.IsDropDownOpen=true;await Task.Delay(100);
                if(!combo.IsDropDownOpen)throw new InvalidOperationException("Scanner dropdown did not open.");
                combo.SelectedIndex=1;combo.IsDropDownOpen=false;await Task.Delay(60);
                if(scanner.SelectedIndex!=1)throw new InvalidOperationException("Native selection did not reach the form.");
            }
#endif
            if(scanner.SelectedIndex!=1)throw new InvalidOperationException("Scanner selection was lost when switching tabs.");
            if(name is"Pinpad"or"Scale")await CapturePreview(folder,name.ToLowerInvariant()+".png");
        }
        var flow=(StationSettingPicker)editors["S_FLOW"];
#if WINDOWS
        ((Microsoft.UI.Xaml.Controls.ComboBox)flow.Handler!.PlatformView!).SelectedIndex=flow.Items.Count-1;
#endif
        if(flow.SelectedCode!="0"||flow.SelectedItem as string!="None (legacy)")throw new InvalidOperationException("Flow code differs from the native option index.");
        var feedback=new Label();
        var cancel=new PosButton("Cancel test","red");
        // This is not awaited, so the locked state can be checked while the test is still running.
        var running=Test(StationDeviceKind.Pinpad,feedback,cancel);
        if(testing==null||saveButton.IsEnabled)throw new InvalidOperationException("The running test did not protect its draft.");
        testing.Cancel();await running;
        if(testing!=null||!saveButton.IsEnabled||!feedback.Text.Contains("cancelled"))throw new InvalidOperationException("The cancelled test did not release the form.");

        // This awaits a full scale test, which must fill the detected scale type and port.
        await Test(StationDeviceKind.Scale,feedback,cancel);
        if(((StationSettingPicker)editors["SCALE"]).SelectedCode!="2"||((StationSettingPicker)editors["SC_PORT"]).SelectedCode!="6")
            throw new InvalidOperationException("A successful diagnostic did not fill its detected settings.");
        await CapturePreview(folder,"scanner.png");
        await Save();
        // After saving, the form must be enabled and show no difference from the new baseline.
        if(!saveButton.IsEnabled||editors.Values.Any(editor=>!editor.IsEnabled)||snapshot!.Difference(CurrentSettings().Values).Changes.Count!=0)
            throw new InvalidOperationException("Save did not retain its values and release the form: "+status.Text);
        await File.WriteAllTextAsync(Path.Combine(folder,"controls.json"),JsonSerializer.Serialize(new
        {
            width=Width,height=Height,armenian="Passed",kiosk="Passed",xStandPrint="Passed",blockedSale="Passed",combos="Passed",
            observations
        },new JsonSerializerOptions{WriteIndented=true}));
    }
    private async Task CapturePreview(string folder,string filename)
    {
#if WINDOWS
        var element=Handler?.PlatformView as Microsoft.UI.Xaml.UIElement ?? throw new InvalidOperationException("Preview surface is unavailable.");
        var bitmap=new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
        await bitmap.RenderAsync(element);
        var pixels=(await bitmap.GetPixelsAsync()).ToArray();
#endif
        using var stream=File.Create(Path.Combine(folder,filename));
#if WINDOWS
        using var random=stream.AsRandomAccessStream();
        var encoder=await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId,random);
#endif
        // The pixels come from RenderTargetBitmap as premultiplied BGRA8 and are written as a PNG
        // at 96 DPI.
#if WINDOWS
        encoder.SetPixelData(BitmapPixelFormat.Bgra8,BitmapAlphaMode.Premultiplied,(uint)bitmap.PixelWidth,(uint)bitmap.PixelHeight,96,96,pixels);
        await encoder.FlushAsync();
#endif
    }
}
