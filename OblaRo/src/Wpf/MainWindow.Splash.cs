/*
 * Drives the startup splash. StartSplash cancels any earlier run, bumps the generation and starts
 * PrepareSplash. It shows login when SplashDuration elapses or preparation finishes, whichever is
 * first, but only if the run is still current. PrepareSplash reports service health, reads the
 * login connection and probes the main database, recording _databaseHealthy. It then reads the
 * station's devices and probes the printer and PINPAD in the time left. The file also caches the
 * installation metadata read, styles editors and fills device-setting combo boxes.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using OblaRo.Connection;
using OblaRo.App;
using OblaRo.Core;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow
{
    /// <summary>
    /// The bumped generation makes any older StartSplash still awaiting skip ShowLogin; the token
    /// cancels its preparation.
    /// </summary>
    private void CancelStartup()
    {
        _startupGeneration++;
        _startupCancellation?.Cancel();
        _startupCancellation=null;
    }
    private async void StartSplash()
    {
        // Runs only while the window is open and the splash is showing.
        if(_closing||_splash is null||!_splash.IsVisible)return;
        CancelStartup();
        var generation=_startupGeneration;
        // Linked to the window lifetime, so closing the window also cancels; it is disposed only
        // after ObservePreparation below has seen preparation end.
        using var lifetime=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try
        {
            _startupCancellation=lifetime;
            _splash.StartPreparation();
            _=RemoteDeskIdReader.GetSharedAsync();
            var preparation=PrepareSplash(lifetime.Token);
            // Login is available after the configured delay without requiring
            // or canceling database access. Its readiness remains independent
            // and can arrive before or after the splash begins login.
            await Task.WhenAny(Task.Delay(StartupDeviceHealth.SplashDuration,lifetime.Token),preparation);
            // Login appears only for the current run: not canceled, not closing, generation
            // unchanged and splash still visible.
            if(!lifetime.IsCancellationRequested&&!_closing&&generation==_startupGeneration
                &&_splash.IsVisible)ShowLogin();
            // Waits for preparation to end, ignoring its cancellation, after login is already up.
            await ObservePreparation(preparation);
        }
        catch(OperationCanceledException)when(lifetime.IsCancellationRequested){}
        finally
        {
            // Cleared only if no newer run has replaced this source.
            if(_startupCancellation==lifetime)_startupCancellation=null;
        }
    }
    private async Task PrepareSplash(CancellationToken cancellation)
    {
        var splash=_splash;
        if(splash is null)return;
        // Reset to unknown so a repeated preparation doesn't keep an earlier result.
        _databaseHealthy=null;
        var clock=Stopwatch.StartNew();
        // Service checks are capped at 1.5 seconds. Internet status comes from the operating
        // system's network flag, and every other service gets a provisional "Reading" result until
        // updated below.
        await StartupDeviceHealth.RunHealthAsync(StartupDeviceHealth.Services(),async(check,token)=>
        {
            if(check.Id=="internet")
                return NetworkInterface.GetIsNetworkAvailable()
                    ?new("Online","Windows reports an active network connection.",StationHealthTone.Good)
                    :new StationHealth("Offline","No active network connection is available. Saved work remains local.",StationHealthTone.Working);
            await Task.Yield();
            return new StationHealth("Reading","Checking the saved synchronization configuration.",StationHealthTone.Working);
        },(check,result)=>splash.SetHealth(check,result),TimeSpan.FromSeconds(1.5),cancellation);
        try
        {
            var connection=await OriginalLoginConnection.ReadAsync(_msiPath!,cancellation);
            var targets=FirebirdConnectionPlan.Build(connection.Source.Configuration,Path.GetDirectoryName(connection.Source.FilePath)!);
            // Single throws unless exactly one DB and one DBSALE target exist; the general catch
            // then reports a database failure.
            var main=targets.Single(x=>x.Name=="DB");var sales=targets.Single(x=>x.Name=="DBSALE");
            using(var databaseTimeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // This 5-second limit covers only the database probe, not the device read that
                // follows.
                databaseTimeout.CancelAfter(TimeSpan.FromSeconds(5));
                var database=targets.Where(x=>x.Name=="DB").ToArray();
                var databaseCheck=await new ConnectionHealthChecker().CheckAsync(database,connection.Credentials,databaseTimeout.Token);
                // The database counts as healthy when the checker reports nothing to configure.
                _databaseHealthy=!databaseCheck.CanConfigure;
                // Returning here skips both the device checks and the final 2-second delay, so
                // StartSplash shows login as soon as this failure is reported.
                if(_databaseHealthy!=true){splash.FinishPreparation("Database connection failed · Continue to login and repair");return;}
            }
            var sync=connection.Source.Configuration.Status=="OFFLINE"
                ?new StationHealth("Offline mode","This station is configured for offline synchronization.",StationHealthTone.Working)
                :new StationHealth("Configured","Saved synchronization and database settings were read.",StationHealthTone.Good);
            Dispatcher.Invoke(()=>splash.SetHealth(StartupDeviceHealth.Services().Single(x=>x.Id=="sync"),sync));
            var gateway=new FirebirdSaleGateway(main.Address,sales.Address,connection.Credentials,true);
            var snapshot=await gateway.ReadStationDevicesAsync(connection.Station,cancellation);
            var indicators=StartupDeviceHealth.Indicators(snapshot);
            Dispatcher.Invoke(()=>splash.SetConfiguration(snapshot));
            // Device probes share whatever is left of CheckDuration. For example, with an 8-second
            // duration and 3 seconds already spent, the printer and PINPAD get 5 seconds; with
            // none left, they are skipped.
            var remaining=StartupDeviceHealth.CheckDuration-clock.Elapsed;
            if(remaining>TimeSpan.Zero)
            {
                var pinpad=indicators.FirstOrDefault(x=>x.Id=="pinpad"&&x.IsConfigured);
                // The scanner's serial port opens only after sign-in, so before it only the
                // printer is checked.
                var peripherals=StartupDeviceHealth.RunAsync(
                    [.. indicators.Where(x=>x.Id is "printer"&&x.IsConfigured)],
                    ReadStartupPrinterAsync,
                    (check,result)=>splash.SetHealth(check,result),remaining,cancellation);
                // The printer and PINPAD probes run concurrently and both are awaited.
                var pinpadCheck=pinpad is null?Task.CompletedTask:ReadPinpadAsync(pinpad);
                await Task.WhenAll(peripherals,pinpadCheck);
                Task ReadPinpadAsync(StartupDeviceCheck device)=>StartupDeviceHealth.RunAsync([device],ReadStartupPinpadAsync,
                    (check,result)=>splash.SetHealth(check,result),remaining,cancellation);
            }
            splash.FinishPreparation("Health check complete · Continue at login");
        }
        catch(OperationCanceledException){throw;}
        catch(Exception)
        {
            _databaseHealthy=false;
            splash.FinishPreparation("Database connection failed · Continue to login and repair");
        }
        // Keeps preparation running 2 seconds after the final message, so login appears at the
        // earlier of SplashDuration and finish plus 2 seconds.
        await Task.Delay(TimeSpan.FromSeconds(2),cancellation);
    }
    /// <summary>
    /// The station's own printer check: only a Seiko USB printer is looked up; any other printer
    /// is reported as configured without contacting it.
    /// </summary>
    private static async Task<StationDeviceProbeResult> ReadStartupPrinterAsync(StationDeviceProbeRequest request,CancellationToken cancellation)
    {
        var settings=request.Settings;
        // Only PRINTER 2 on VPORT 0 with a name that isn't a Bluetooth alias is looked up; every
        // other combination returns the configured result at once.
        var name=settings.Text("PRINTERNAME");
        if(settings.Number("PRINTER")!=2||settings.Number("VPORT")!=0||BluetoothPrinterTarget.IsAlias(name))
            return new(true,"Receipt printer configured"){Health=new("Configured","Receipt printer configured. It is contacted when a receipt prints.",StationHealthTone.Neutral)};
        // The token only stops the lookup from starting; once it runs, it finishes regardless.
        var queue=await Task.Run(()=>OblaRo.Devices.SeikoUsbPrinter.Resolve(name,true,false),cancellation);
        return new(true,"Seiko "+queue.Name+" · "+queue.Port);
    }
    /// <summary>
    /// Confirms the configured PINPAD by its identity, as Station / devices does; no payment is
    /// sent. CodePay is confirmed by its serial number on the network.
    /// </summary>
    private static async Task<StationDeviceProbeResult> ReadStartupPinpadAsync(StationDeviceProbeRequest request,CancellationToken cancellation)
    {
        // PROCESSOR 2 is detected over the LAN. Any other processor is located first, then
        // identified with a 1.5-second timeout through its serial port for UART or its address
        // otherwise.
        if(request.Settings.Number("PROCESSOR")==2)return await CodePayTerminalClient.DetectLanAsync(request.Settings,cancellation);
        var found=await JalreraTerminalLocator.ResolveAsync(request.Settings.JalreraSettings(),null,cancellation);
        using var client=new JalreraTerminalClient(found with{TimeoutMilliseconds=1500});
        var identity=client.Identify(found.Communication=="UART"?found.SerialPort:found.Address);
        return identity is null?new(false,"The PINPAD answered without a readable identity.")
            :new(true,identity.Model+" · Serial "+identity.SerialNumber+" · No payment sent.");
    }
    private static async Task ObservePreparation(Task preparation)
    {
        try{await preparation;}catch(OperationCanceledException){}
    }
    /// <summary>
    /// The first call's task is cached, so later calls return it even if _msiPath has since
    /// changed; a null path is read as an empty string.
    /// </summary>
    private Task<MsiInstallation>ReadEntryMetadata()
    {
        if(_entryMetadataRead is not null)return _entryMetadataRead;
        var selectedPath=_msiPath;
        return _entryMetadataRead=Task.Run(()=>MsiInstallation.ReadAsync(selectedPath??""));
    }
    /// <summary>
    /// Uses dynamic resource references so theme changes repaint the editor. A ComboBox also gets a
    /// parsed style: highlighted and selected items use the Selection brushes, the popup is capped
    /// at 320 high, and disabled boxes fade to 0.55 opacity.
    /// </summary>
    internal static void PaintEditor(Control editor)
    {
        editor.SetResourceReference(Control.BackgroundProperty,"Panel");
        editor.SetResourceReference(Control.ForegroundProperty,"Ink");
        editor.SetResourceReference(Control.BorderBrushProperty,"Edge");
        editor.BorderThickness=new(1);
        editor.Padding=new(12,6,12,6);editor.VerticalContentAlignment=VerticalAlignment.Center;
        if(editor is ComboBox combo)combo.Style=(System.Windows.Style)System.Windows.Markup.XamlReader.Parse("""
<Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
       xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="ComboBox">
  <Setter Property="ItemContainerStyle">
    <Setter.Value><Style TargetType="ComboBoxItem">
      <Setter Property="Foreground" Value="{DynamicResource Ink}"/>
      <Setter Property="Background" Value="{DynamicResource Panel}"/>
      <Setter Property="MinHeight" Value="42"/>
      <Setter Property="Padding" Value="12,8"/>
      <Setter Property="HorizontalContentAlignment" Value="Stretch"/>
      <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="ComboBoxItem">
        <Border Background="{TemplateBinding Background}" Padding="{TemplateBinding Padding}">
          <ContentPresenter VerticalAlignment="Center"/>
        </Border>
        <ControlTemplate.Triggers>
          <Trigger Property="IsHighlighted" Value="True">
            <Setter Property="Background" Value="{DynamicResource Selection}"/>
            <Setter Property="Foreground" Value="{DynamicResource SelectionInk}"/>
          </Trigger>
          <Trigger Property="IsSelected" Value="True">
            <Setter Property="Background" Value="{DynamicResource Selection}"/>
            <Setter Property="Foreground" Value="{DynamicResource SelectionInk}"/>
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate></Setter.Value></Setter>
    </Style></Setter.Value>
  </Setter>
  <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="ComboBox">
    <Grid>
      <ToggleButton Focusable="False" ClickMode="Press"
        IsChecked="{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}">
        <ToggleButton.Template><ControlTemplate TargetType="ToggleButton">
          <Border CornerRadius="7" BorderThickness="1" BorderBrush="{DynamicResource Edge}" Background="{DynamicResource Panel}"/>
        </ControlTemplate></ToggleButton.Template>
      </ToggleButton>
      <ContentPresenter Margin="12,6,34,6" VerticalAlignment="Center" IsHitTestVisible="False"
        Content="{TemplateBinding SelectionBoxItem}" ContentTemplate="{TemplateBinding SelectionBoxItemTemplate}"
        ContentTemplateSelector="{TemplateBinding ItemTemplateSelector}"
        ContentStringFormat="{TemplateBinding SelectionBoxItemStringFormat}"/>
      <Path Data="M 1,1 L 6,6 L 11,1" Stroke="{DynamicResource Ink}" StrokeThickness="2"
        StrokeStartLineCap="Round" StrokeEndLineCap="Round" StrokeLineJoin="Round"
        Width="12" Height="7" Stretch="None" Margin="0,0,14,0"
        HorizontalAlignment="Right" VerticalAlignment="Center" IsHitTestVisible="False"/>
      <Popup x:Name="PART_Popup" Placement="Bottom" IsOpen="{TemplateBinding IsDropDownOpen}" AllowsTransparency="True" Focusable="False">
        <Border MinWidth="{Binding ActualWidth,RelativeSource={RelativeSource TemplatedParent}}" MaxHeight="320"
          Background="{DynamicResource Panel}" BorderBrush="{DynamicResource Edge}" BorderThickness="1" CornerRadius="7" Padding="3">
          <ScrollViewer CanContentScroll="True" VerticalScrollBarVisibility="Auto"><ItemsPresenter KeyboardNavigation.DirectionalNavigation="Contained"/></ScrollViewer>
        </Border>
      </Popup>
    </Grid>
    <ControlTemplate.Triggers><Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value="0.55"/></Trigger></ControlTemplate.Triggers>
  </ControlTemplate></Setter.Value></Setter>
</Style>
""");
    }
    private static void BindDeviceChoice(ComboBox box,StationDeviceField field,string? value,int processor)
    {
        // For COMMTYPE, processor 2 keeps only TCP choices, relabeled "TCP · IP / LAN"; other
        // processors drop USB.
        var choices=field.Choices.Where(label=>field.Column!="COMMTYPE"||(processor==2?Code(label)=="TCP":Code(label)!="USB")).Select(label=>new DeviceSettingChoice(Code(label),field.Column=="COMMTYPE"&&processor==2?"TCP · IP / LAN":label)).ToList();
        var selected=choices.FindIndex(choice=>choice.Value==value);
        // A value missing from the list is appended and selected, labeled "Not set" when null. For
        // example, with three choices and "COM7" it becomes index 3. For COMMTYPE nothing is
        // appended and the index stays -1, so nothing is selected.
        if(selected<0&&field.Column!="COMMTYPE"){selected=choices.Count;choices.Add(new(value!,value is null?"Not set":value+" · Existing setting"));}
        box.ItemsSource=choices;box.SelectedIndex=selected;
    }
    /// <summary>
    /// Text before the first space; for example, "TCP · IP" gives "TCP", and a label with no space
    /// is returned whole.
    /// </summary>
    private static string Code(string value)=>value.Split(' ',2)[0];
    /// <summary>
    /// Null when nothing is selected.
    /// </summary>
    private static string? Selected(ComboBox box)=>(box.SelectedItem as DeviceSettingChoice)?.Value;
}
