namespace OblaRo.App;

using System.Linq;
using Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Storage;

/// <summary>
/// Shows the station device dialog filled with sample values; with a --station-ui-output= argument
/// it also checks the dialog and the close-report flow, then closes the window.
/// </summary>
internal sealed class StationDevicesPreviewPage: ModalHostPage
{
    bool started;

    public StationDevicesPreviewPage()
    {
        BackgroundColor = Color.FromArgb(AppAppearance.Current.Background);
        SetScene(PosTheme.Text("Station device controls · Sample data only", 20, "#F2F6FF", false));
        Loaded += async(_, _) =>
        {
            // Loaded can fire again when the page is re-attached, and the sample dialog must open
            // only once.
            if(started) return;
            started = true;
            // Each field defaults to the code of its first choice, the part before the first
            // space, or to "" for text fields and "0" for the rest.
            var values = StationDeviceSettings.Fields.ToDictionary(field => field.Column, field => field.Choices?.First().Split(' ')[0] ?? (field.Length > 0 ? "" : "0"));
            values["DESCRIP"] = "TEST STATION";
            values["S_BAUD"] = "5";
            values["S_DATA"] = "7";
            values["S_PARITY"] = "1";
            values["S_STOP"] = "0";
            values["SC_FWEIGHT"] = "0.01";
            values["SC_HPREFIX"] = "S144";
            values["S_HPREFIX"] = "S08";
            values["SC_REQUEST"] = $"S{14}\r";
            values["P_DATA"] = "4";
            values["P_PORT"] = "31";
            values["P_FLOW"] = "0";
            // A null value must survive untouched; the save callback fails if DISPLAY1280 shows up
            // in the patch.
            values["DISPLAY1280"] = null;
            values["SNPAX"] = "DEMO001";
            values["IPADDRESS"] = "192.0.2.25";
            values["PPORT"] = "10009";
            values["BAUDRATE"] = "9600";
            values["SERIALPORT"] = "COM5";
            var sample = new StationDeviceSnapshot(1, values);
            // The save callback accepts only a patch where SCANNER becomes "1" and S_FLOW becomes
            // "0", and where P_DATA and DISPLAY1280, which nothing edits, are absent.
            var dialog = new StationDevicesDialog(1, () => Task.FromResult((sample, (StationDeviceEdit)null!)), patch =>
            {
                if(patch.Changes["SCANNER"].Desired != "1" || patch.Changes["S_FLOW"].Desired != "0" || patch.Changes.ContainsKey("P_DATA") || patch.Changes.ContainsKey("DISPLAY1280")) throw new InvalidOperationException("The form changed the field codes or altered untouched legacy/null values.");
                return Task.CompletedTask;
            }, async(kind, draft, stop) =>
            {
                // The pole display test never completes by itself, so it shows that cancelling a
                // running test stops it.
                if(kind == StationDeviceKind.CustomerDisplay)
                {
                    await Task.Delay(Timeout.Infinite, stop);
                    throw new InvalidOperationException("Cancelled fixture continued.");
                }
                if(kind != StationDeviceKind.Scale) throw new InvalidOperationException("Unexpected fixture test.");
                var request = StationDeviceProbe.SerialProfile(new StationDeviceProbeRequest(kind, draft, Array.Empty<string>(), "OblaRo"));
                // Port index 6 and a weight of 0.68 give the scale a fixed successful reading with
                // no hardware attached.
                return StationDeviceProbe.SerialResult(request with{ Port = request.Port with{ PortIndex = 6 } }, new PosLiveWeight(0.68m, DateTimeOffset.UtcNow), false, DateTimeOffset.UtcNow);
            });
            var shown = ShowDialogAsync(dialog);
            var output = Environment.GetCommandLineArgs().FirstOrDefault(argument=>argument.StartsWith("--station-ui-output=",StringComparison.Ordinal));
            if(output!=null)
            {
                var folder=Path.GetFullPath(output["--station-ui-output=".Length..]);
                Directory.CreateDirectory(folder);
                try
                {
                    // Any failure here is written to error.txt in the output folder, and the
                    // window still closes.
                    await dialog.VerifyPreview(folder);
                    Click(dialog,"Exit");
                    await shown;
                    await VerifyReportOutput(folder);
                }
                catch(Exception e)
                {
                    await File.WriteAllTextAsync(Path.Combine(folder, "error.txt"), e.ToString());
                }
                Application.Current!.CloseWindow(Window!);
            }
            // Without an output argument the page waits until the dialog is closed by hand.
            await shown;
        };
    }

    static System.Collections.Generic.IEnumerable<Microsoft.Maui.IVisualTreeElement> Descendants(Microsoft.Maui.IVisualTreeElement view)
    {
        foreach(var child in view.GetVisualChildren())
        {
            yield return child;
            foreach(var nested in Descendants(child)) yield return nested;
        }
    }

    /// <summary>
    /// Single throws when no button or more than one button has this description, so a missing or
    /// ambiguous caption fails the check.
    /// </summary>
    static void Click(PosModalView view,string caption) => ((IButtonController)Descendants(view).OfType<Button>().Single(b=>SemanticProperties.GetDescription(b)==caption)).SendClicked();

    async Task VerifyReportOutput(string folder)
    {
        // An unsupported device kind must come back from the isolated diagnostic as a bounded failure.
        var diagnostic=await StationDeviceProbeWorker.RunAsync(new StationDeviceProbeRequest((StationDeviceKind)999,new StationDeviceSnapshot(1,new Dictionary<string,string?>()),Array.Empty<string>(),"Fixture"),CancellationToken.None);
        if(diagnostic.Passed||!diagnostic.Message.Contains("supported device test")) throw new InvalidOperationException("The isolated diagnostic did not return its bounded result.");

        // A successful print must close the report on its own.
        var success=new PosTextReportPage("Fixture · Register closed", "SAMPLE ONLY\nZ-OUT CLOSE REPORT\nTOTAL 0.00", null, "Print receipt", false,null,() =>Task.FromResult((true,"Simulated queue accepted")),"Exit to login");
        // The five-second limit makes a report that never closes fail the check rather than hang.
        await ShowDialogAsync(success).WaitAsync(TimeSpan.FromSeconds(5));
        if(IsModalOpen) throw new InvalidOperationException("Successful Z output did not return from the report.");

        // A failed print must leave the complete report and its explicit exit visible and usable.
        var failed=new PosTextReportPage("Fixture · Printer error", "SAMPLE ONLY\nZ-OUT CLOSE REPORT\nTOTAL 0.00", null, "Print receipt", false, null, () =>Task.FromResult((false,"Simulated printer unavailable")),"Exit to login");
        var failedView=ShowDialogAsync(failed);
        // The 300 ms wait gives the failed print time to finish before the page checks that the
        // report is still open.
        await Task.Delay(300);
        if(failedView.IsCompleted || !IsModalOpen) throw new InvalidOperationException("Print failure hid its report or removed the exit.");
        Click(failed,"Exit to login");
        await failedView.WaitAsync(TimeSpan.FromSeconds(2));

        // Exiting while a print is still pending must close the report; the late result arrives afterwards.
        var pending=new TaskCompletionSource<(bool Succeeded,string Message)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var waiting=new PosTextReportPage("Fixture · Delayed printer", "SAMPLE ONLY\nZ-OUT CLOSE REPORT\nTOTAL 0.00", null, "Print receipt", false, null, () =>pending.Task,"Exit to login");
        var waitingView=ShowDialogAsync(waiting);
        await Task.Delay(200);
        Click(waiting,"Exit to login");
        await waitingView.WaitAsync(TimeSpan.FromSeconds(2));
        pending.SetResult((true,"Late confirmation for original report"));
        // The short delay lets the late result be handled before the output file is written.
        await Task.Delay(50);
        await File.WriteAllTextAsync(Path.Combine(folder,"report-navigation.json"),"{\"AutomaticSuccess\":\"Passed\",\"ErrorPreviewExit\":\"Passed\",\"ExitDuringDelayedPrint\":\"Passed\",\"HardwareAccess\":false}");
    }
}

/// <summary>A compact settings selector whose choices can be replaced.</summary>
internal sealed class StationSettingPicker: Picker
{
    string[] choices;
    readonly bool showTypeCode;

    /// <summary>
    /// Returns null when nothing is selected or the index is out of range.
    /// </summary>
    public string SelectedCode => SelectedIndex < 0 || SelectedIndex >= choices.Length ? null! : choices[SelectedIndex].Split(' ')[0];

    /// <summary>
    /// An unknown code gives -1, which clears the selection.
    /// </summary>
    public void SelectCode(string code) => SelectedIndex = Array.FindIndex(choices, x => x.Split(' ')[0] == code);

    public StationSettingPicker(StationDeviceField field)
    {
        choices = field.Choices ?? throw new ArgumentException("The selector requires choices.");
        showTypeCode= field.Column is "SCANNER"or"SCALE"or"PRINTER"or"DISPLAY";
        // Only the device-type selectors show the full text; the others show what follows the
        // first '·', or the whole trimmed text when there is none.
        foreach(var choice in choices) Items.Add(showTypeCode? choice : choice[(choice.IndexOf('·')+1)..].Trim());
        FontFamily = "OpenSansRegular"; FontSize = 16; HeightRequest = MinimumHeightRequest = 48; HorizontalOptions = LayoutOptions.Fill;
        TextColor = AppAppearance.Text; TitleColor = AppAppearance.Muted;
        SemanticProperties.SetDescription(this, field.Label);
#if WINDOWS
        HandlerChanged += (_,_)=>StyleNative();
        Loaded += (_,_)=>StyleNative();
#endif
    }

    public void ReplaceChoices(string[] available,string selectedCode)
    {
        // The selection is cleared before the list changes, so an old index never points into the
        // new choices.
        SelectedIndex=-1;
        choices = available;
        Items.Clear();
        foreach(var choice in choices) Items.Add(showTypeCode? choice : choice[(choice.IndexOf('·')+1)..].Trim());
        SelectedIndex = Array.FindIndex(choices, choice => choice.Split(' ')[0] == selectedCode);
    }

#if WINDOWS
    void StyleNative()
    {
        Microsoft.UI.Xaml.Media.SolidColorBrush Brush(Microsoft.Maui.Graphics.Color color)
        {
            return new(Windows.UI.Color.FromArgb(255,(byte)Math.Round(color.Red*255),(byte)Math.Round(color.Green*255),(byte)Math.Round(color.Blue*255)));
        }
        // Styling runs on both HandlerChanged and Loaded and does nothing until the WinUI ComboBox
        // exists.
        if(Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.ComboBox native) return;
        native.Header=null;
        native.PlaceholderText = "Select…";
        native.MinHeight=48; native.Padding=new(12,8,34,8);
        native.HorizontalContentAlignment=Microsoft.UI.Xaml.HorizontalAlignment.Left;
        native.VerticalContentAlignment=Microsoft.UI.Xaml.VerticalAlignment.Center;
        native.CornerRadius=new(8); native.BorderThickness=new(1);
        native.Background=Brush(Microsoft.Maui.Graphics.Color.FromArgb(AppAppearance.Current.PanelTop));
        native.Foreground=Brush(AppAppearance.Text);
        native.BorderBrush=Brush(Microsoft.Maui.Graphics.Color.FromArgb(AppAppearance.Current.Border));
        native.RequestedTheme=AppAppearance.IsLight ? Microsoft.UI.Xaml.ElementTheme.Light : Microsoft.UI.Xaml.ElementTheme.Dark;
    }
#endif
}
