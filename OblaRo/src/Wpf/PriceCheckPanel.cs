/*
 * A modal price-check overlay. The user scans or types a code of up to 17 characters,
 * PosPriceCheck.Prepare checks it against the barcode rules, and the injected lookup delegate is
 * awaited to show the item's name, price and FS/WIC/tax flags. A 15-second deadline is reset by
 * input and by each lookup, and a one-second DispatcherTimer counts it down. The deadline running
 * out, Escape, Cancel and unloading all call Finish(null), while Choose passes the raw text of the
 * last successful lookup through CloseRequested. Finish sets _closing and cancels a token linked
 * to the caller's lifetime, so a lookup that completes afterwards leaves the UI alone.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed class PriceCheckPanel : UserControl, IDisposable
{
    private readonly BarcodeRules _rules;
    /// <summary>
    /// Receives the prepared code and the panel's token; a null result is shown as an invalid
    /// barcode.
    /// </summary>
    private readonly Func<string,CancellationToken,Task<PriceCheckItem?>> _lookup;
    /// <summary>
    /// Linked to the caller's lifetime, so cancelling either that lifetime or this panel (Finish,
    /// Dispose) cancels a running lookup. It is disposed only through ReleaseCancellation.
    /// </summary>
    private readonly CancellationTokenSource _cancellation;
    private readonly CancellationToken _token;
    /// <summary>
    /// The timer only refreshes the display; the real limit is _deadline, so late ticks never
    /// stretch the 15 seconds.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// The 17-character limit here is also what Press and PanelText respect when they add text.
    /// </summary>
    private readonly TextBox _input = new()
    {
        MaxLength = 17, FontSize = 24, FontFamily = Ui.OriginalFont,
        MinHeight = 54
    };
    private readonly TextBlock _description = Ui.Text("Scan a barcode to check its price", 22, true);
    private readonly TextBlock _price = Ui.Text("—", 52, true);
    private readonly TextBlock _flags = Ui.Text("", 16, true);
    private readonly TextBlock _countdown = Ui.Text("15", 24, true, "Muted");
    private readonly TextBlock _placeholder = Ui.Text("Scan or enter barcode", 24, false, "Muted");
    private readonly PosGrid _keypad = Ui.Grid("*,*,*,*", "*,*,*");
    private readonly Button _choose;
    private readonly Button _check;
    private readonly Border _frame;
    private readonly ScrollViewer _viewport;
    /// <summary>
    /// Ids of touch devices currently pressed; while any remain, QueueFocus will not move focus.
    /// </summary>
    private readonly HashSet<int> _touches = [];
    /// <summary>
    /// At most one focus request is pending at a time; QueueFocus returns early while this one is
    /// still Pending.
    /// </summary>
    private DispatcherOperation? _focus;
    private DateTimeOffset _deadline;
    /// <summary>
    /// Raw text of the last successful lookup and the value Choose returns; it is cleared whenever
    /// the text changes outside a lookup, or when a new lookup starts.
    /// </summary>
    private string? _chosen;
    /// <summary>
    /// _closing is set once by Finish or Dispose and gates nearly every handler; _started keeps
    /// Opened from restarting the timer if the panel is loaded again.
    /// </summary>
    private bool _busy, _closing, _started, _disposed, _mouseDown;

    public event Action<string?>? CloseRequested;

    internal PriceCheckPanel(BarcodeRules rules,Func<string,CancellationToken,Task<PriceCheckItem?>> lookup,
        CancellationToken lifetime,bool dimBackground=true)
    {
        _rules = rules;
        _lookup = lookup;
        // A linked source lets the panel cancel its own lookups without cancelling the caller's
        // token.
        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        _token = _cancellation.Token;
        Tag = "FixedScale";
        Focusable = true;
        // Fully transparent when dimming is off, otherwise a translucent dark overlay chosen by
        // appearance mode.
        Background = Ui.Brush(!dimBackground ? "#00000000" : Ui.Appearance.SuperLite ? "#99000000" : "#99030A12");
        StackPanel body=new() { Margin=new(22) };
        PosGrid top=Ui.Grid("Auto","*,Auto",12);
        Ui.Put(top,Ui.Text("Scan Price",26,true),0,0);
        Ui.Put(top,_countdown,0,1);
        Add(top);
        AutomationProperties.SetName(_countdown,"Seconds before returning to the sale");
        Grid inputHost=new() { Children={_input} };
        _placeholder.Margin=new(12,0,12,0);
        // The placeholder shares the input's grid cell, so it must let clicks fall through to the
        // TextBox beneath it.
        _placeholder.IsHitTestVisible=false;
        inputHost.Children.Add(_placeholder);
        Add(inputHost);
        AutomationProperties.SetName(_input,"Scan or enter barcode");
        // With the input method off, typed characters reach the box directly, with no composition
        // step.
        InputMethod.SetIsInputMethodEnabled(_input,false);
        _input.SetResourceReference(Control.BackgroundProperty,"Panel");
        _input.SetResourceReference(Control.ForegroundProperty,"Ink");
        _input.TextChanged+=InputChanged;
        _input.PreviewKeyDown+=InputKey;
        Add(_description);
        _price.TextAlignment=TextAlignment.Center;
        Add(_price);
        _flags.Foreground=Ui.Brush(Ui.Appearance.SuperLite?Ui.Appearance.Text:PaymentVisuals.IsLight?"#126E49":"#7BE0B5");
        Add(_flags);
        PosGrid actions=Ui.Grid("54","*,*",8);
        _check=Key("Check price",Find,"blue");
        Ui.Put(actions,_check,0,0);
        Ui.Put(actions,Key("Keyboard",ToggleKeyboard,"slate"),0,1);
        Add(actions);
        _keypad.Height=230;
        _keypad.Visibility=Visibility.Collapsed;
        // Index i goes to row i/3 and column i%3. For example, "Clear" (index 9) lands at row 3,
        // column 0, and "⌫" (index 11) at row 3, column 2.
        string[] keys={ "7","8","9","4","5","6","1","2","3","Clear","0","⌫" };
        for(int i=0;i<keys.Length;i++)
        {
            string key=keys[i];
            // Copying into a loop-local makes each lambda capture its own caption instead of the
            // shared loop variable.
            Button button=Key(key,()=>Press(key));
            AutomationProperties.SetName(button,key=="⌫"?"Delete last digit":key);
            Ui.Put(_keypad,button,i/3,i%3);
        }
        Add(_keypad);
        PosGrid choices=Ui.Grid("54","*,*",8);
        // Choose does nothing while a lookup runs or before any item has been found.
        _choose=Key("Choose",()=>{ if(!_busy&&_chosen is not null) Finish(_chosen); },"green");
        SetChoose(false);
        Ui.Put(choices,_choose,0,0);
        Ui.Put(choices,Key("Cancel",()=>Finish(null),"red"),0,1);
        Add(choices);
        Border card=new() { Child=body,Padding=new(8),CornerRadius=new(18),
            Background=Ui.Gradient(Ui.Appearance.PanelTop,Ui.Appearance.PanelBottom),BorderThickness=new(1.3),
            BorderBrush=Ui.Brush(Ui.Appearance.Restaurant?"#8EAFF6":Ui.Appearance.SuperLite?Ui.Appearance.ContrastLite?"#FFFFFF":"#000000":PaymentVisuals.IsLight?"#176C9E":"#75CEF2") };
        _frame=new Border{Child=card,Padding=new(14),Width=624};
        _viewport=new ScrollViewer
        {
            Content=_frame,Margin=new(10),HorizontalAlignment=HorizontalAlignment.Center,
            VerticalAlignment=VerticalAlignment.Center,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,CanContentScroll=false,PanningMode=PanningMode.VerticalOnly
        };
        Content=_viewport;
        KeyboardNavigation.SetTabNavigation(this,KeyboardNavigationMode.Cycle);
        SizeChanged+=SizeChangedPanel;
        Loaded+=Opened;Unloaded+=UnloadedPanel;_timer.Tick+=Tick;
        PreviewKeyDown+=PanelKey;PreviewTextInput+=PanelText;
        // Passing true also delivers events that buttons have already handled, so touch and mouse
        // state stays accurate over the keypad.
        AddHandler(PreviewTouchDownEvent,new EventHandler<TouchEventArgs>(PanelTouchDown),true);
        AddHandler(PreviewTouchUpEvent,new EventHandler<TouchEventArgs>(PanelTouchUp),true);
        AddHandler(LostTouchCaptureEvent,new EventHandler<TouchEventArgs>(PanelTouchReleased),true);
        AddHandler(PreviewMouseDownEvent,new MouseButtonEventHandler(PanelMouseDown),true);
        AddHandler(PreviewMouseUpEvent,new MouseButtonEventHandler(PanelMouseUp),true);

        // Each child after the first gets a 12-pixel top margin, which replaces any margin it
        // already had.
        void Add(FrameworkElement child)
        {
            if(body.Children.Count>0) child.Margin=new(0,12,0,0);
            body.Children.Add(child);
        }
    }

    private static Button Key(string caption,Action action,string tone="slate")
    {
        Button button=Ui.Button(caption,action,tone,size:18);
        button.Height=54;
        return button;
    }
    private void Opened(object sender,RoutedEventArgs e)
    {
        // Running once only stops a reload after closing from restarting the countdown.
        if(_started||_closing) return;
        _started=true;
        ResetDeadline();
        _timer.Start();
        SizePanel();
        QueueFocus();
    }
    private void UnloadedPanel(object sender,RoutedEventArgs e) => Finish(null);
    private void SizeChangedPanel(object sender,SizeChangedEventArgs e) => SizePanel();

    /// <summary>
    /// The card width stays between 260 and 624 with a 20-pixel inset. For example, a width of 500
    /// gives 480, and a width of 200 still gives 260. The viewport height is capped so the card
    /// scrolls vertically.
    /// </summary>
    private void SizePanel()
    {
        if(ActualWidth<=0 || ActualHeight<=0) return;
        _frame.Width=Math.Max(260,Math.Min(624,ActualWidth-20));
        _viewport.MaxHeight=Math.Max(200,ActualHeight-20);
    }

    private void SetChoose(bool value)
    {
        _choose.IsEnabled=value;
        // A disabled Choose is also dimmed to 45% opacity so its state is visible.
        _choose.Opacity=value?1:.45;
    }

    private void ResetDeadline()
    {
        _deadline=DateTimeOffset.UtcNow.AddSeconds(15);
        _countdown.Text="15";
    }

    /// <summary>
    /// Paused while a lookup runs; Find resets the deadline when it ends. Ceiling shows 14.2
    /// seconds left as 15, and reaches 0 only once the deadline has passed, which closes the panel
    /// with no choice.
    /// </summary>
    private void Tick(object? sender,EventArgs e)
    {
        if(_busy||_closing) return;
        int remaining=Math.Max(0,(int)Math.Ceiling((_deadline-DateTimeOffset.UtcNow).TotalSeconds));
        _countdown.Text=remaining.ToString(CultureInfo.InvariantCulture);
        if(remaining==0) Finish(null);
    }

    private void InputChanged(object sender,TextChangedEventArgs e)
    {
        _placeholder.Visibility=_input.Text.Length==0?Visibility.Visible:Visibility.Collapsed;
        // Find clears the input while _busy is still true, so the freshly found item stays
        // selectable; any later edit drops it.
        if(!_busy){_chosen=null;SetChoose(false);}
        if(!_closing) ResetDeadline();
    }

    private void InputKey(object sender,KeyEventArgs e)
    {
        // Enter starts a lookup unless Alt, Ctrl or Windows is held; Shift+Enter still counts.
        if(e.Key==System.Windows.Input.Key.Enter&&(Keyboard.Modifiers&(ModifierKeys.Alt|ModifierKeys.Control|ModifierKeys.Windows))==0)
        {
            e.Handled=true;
            Find();
        }
    }

    private void PanelKey(object sender,KeyEventArgs e)
    {
        if(e.Key==System.Windows.Input.Key.Escape)
        {
            e.Handled=true;
            Finish(null);
        }
    }

    /// <summary>
    /// Catches typed or scanned text that arrives while something other than the input has focus,
    /// then appends it and moves focus to the input. Skipped while busy, for empty text, for
    /// control characters and for modifier combinations.
    /// </summary>
    private void PanelText(object sender,TextCompositionEventArgs e)
    {
        if(_closing||_busy||_input.IsKeyboardFocusWithin||string.IsNullOrEmpty(e.Text)
            ||(Keyboard.Modifiers&(ModifierKeys.Alt|ModifierKeys.Control|ModifierKeys.Windows))!=0||e.Text.Any(char.IsControl)) return;
        e.Handled=true;
        // Only the room left is appended. For example, with 15 characters present and 4 arriving,
        // 2 are added.
        int room=_input.MaxLength-_input.Text.Length;
        if(room>0) _input.AppendText(e.Text[..Math.Min(room,e.Text.Length)]);
        _input.Focus();
        _input.CaretIndex=_input.Text.Length;
    }

    private void ToggleKeyboard()
    {
        if(_closing) return;
        _keypad.Visibility=_keypad.Visibility==Visibility.Visible?Visibility.Collapsed:Visibility.Visible;
        QueueFocus();
    }

    /// <summary>
    /// Setting Text raises InputChanged, so each key also resets the deadline and clears the
    /// current choice. Digits stop at 17 characters, and ⌫ on empty text leaves it empty.
    /// </summary>
    private void Press(string key)
    {
        if(_busy||_closing) return;
        _input.Text=key switch
        {
            "Clear"=>"",
            "⌫"=>_input.Text.Length==0?"":_input.Text[..^1],
            _=>_input.Text.Length<17?_input.Text+key:_input.Text
        };
        _input.CaretIndex=_input.Text.Length;
        QueueFocus();
    }

    /// <summary>
    /// Being async void, every failure must be caught inside. The input, keypad and button are
    /// locked while the lookup runs. If Prepare rejects the text, the lookup is skipped and the
    /// invalid-code message is shown.
    /// </summary>
    private async void Find()
    {
        if(_busy||_closing||string.IsNullOrWhiteSpace(_input.Text)) return;
        _busy=true;_chosen=null;SetChoose(false);ResetDeadline();
        _input.IsReadOnly=true;_keypad.IsEnabled=false;_check.IsEnabled=false;
        Ui.SetWorking(_check,true);
        string raw=_input.Text.Trim();
        BarcodeInput prepared=PosPriceCheck.Prepare(raw,_rules);
        _description.Text="Checking price…";_price.Text="—";_flags.Text="";
        try
        {
            PriceCheckItem? item=prepared.Accepted?await _lookup(prepared.Code,_token):null;
            // The panel may have closed during the await; its labels are then left untouched.
            if(_closing) return;
            if(item is null) _description.Text="Invalid barcode or item number: "+raw;
            else
            {
                _description.Text=item.Name;
                _price.Text="$"+Ui.Money(item.Price);
                // Empty flags are dropped; for example, a food-stamp taxable item shows "FS   +
                // TAX".
                _flags.Text=string.Join("   ",new[]{item.Foodstamp?"FS":"",item.Wic?"WIC":"",item.Taxable?"+ TAX":""}
                    .Where(x=>x.Length>0));
                // The trimmed raw text, not the prepared code, is what Choose later returns.
                _chosen=raw;SetChoose(true);
            }
            _input.Clear();
        }
        catch(OperationCanceledException) when(_closing||_token.IsCancellationRequested){ return; }
        catch(Exception)
        {
            // On other failures the input keeps its text, so the same code can be retried.
            if(!_closing) _description.Text="The price could not be read. Check the connection and try again.";
        }
        finally
        {
            _busy=false;
            if(!_closing)
            {
                _input.IsReadOnly=false;_keypad.IsEnabled=true;_check.IsEnabled=true;
                Ui.SetWorking(_check,false);ResetDeadline();QueueFocus();
            }
            else ReleaseCancellation();
        }
    }

    private void PanelTouchDown(object sender,TouchEventArgs e) => _touches.Add(e.TouchDevice.Id);
    private void PanelTouchUp(object sender,TouchEventArgs e)
    {
        _touches.Remove(e.TouchDevice.Id);
        QueueFocus();
    }
    private void PanelTouchReleased(object sender,TouchEventArgs e)
    {
        // A lost capture removes the id only once the device is no longer active; a finger still
        // down stays tracked until its touch-up.
        if(!e.TouchDevice.IsActive) _touches.Remove(e.TouchDevice.Id);
        QueueFocus();
    }
    private void PanelMouseDown(object sender,MouseButtonEventArgs e)
    {
        // Mouse events that carry a stylus device come from touch or pen, which the touch handlers
        // already track.
        if(e.StylusDevice is null&&e.ChangedButton==MouseButton.Left) _mouseDown=true;
    }

    private void PanelMouseUp(object sender,MouseButtonEventArgs e)
    {
        if(e.StylusDevice is null&&e.ChangedButton==MouseButton.Left)
        {
            _mouseDown=false;
            QueueFocus();
        }
    }

    /// <summary>
    /// Focus is set later, at Input priority, and conditions are rechecked at that moment. It is
    /// skipped during a press, a lookup, or when the window is inactive or missing, so focus is not
    /// taken from the user.
    /// </summary>
    private void QueueFocus()
    {
        if(_closing||_focus is { Status:DispatcherOperationStatus.Pending }) return;
        _focus=Dispatcher.BeginInvoke(DispatcherPriority.Input,()=>
        {
            _focus=null;
            if(_closing||_busy||!IsVisible||!IsEnabled||_mouseDown||_touches.Count>0
                ||Mouse.LeftButton==MouseButtonState.Pressed||Window.GetWindow(this)?.IsActive!=true) return;
            _input.Focus();_input.CaretIndex=_input.Text.Length;
        });
    }

    private void Finish(string? value)
    {
        // Finish runs only once and raises CloseRequested once. It cancels before raising so that
        // a pending lookup sees the cancellation.
        if(_closing) return;
        _closing=true;_timer.Stop();_focus?.Abort();_focus=null;_cancellation.Cancel();
        CloseRequested?.Invoke(value);
    }

    private void ReleaseCancellation()
    {
        // The token source may be disposed only after Dispose and when no lookup is running.
        if(_disposed&&!_busy) _cancellation.Dispose();
    }

    public void Dispose()
    {
        if(_disposed) return;
        // Setting _closing here keeps a later Unloaded or tick from raising CloseRequested.
        _disposed=true;_closing=true;_timer.Stop();_timer.Tick-=Tick;
        _focus?.Abort();_focus=null;_cancellation.Cancel();_touches.Clear();CloseRequested=null;
        Loaded-=Opened;Unloaded-=UnloadedPanel;SizeChanged-=SizeChangedPanel;
        _input.TextChanged-=InputChanged;_input.PreviewKeyDown-=InputKey;
        PreviewKeyDown-=PanelKey;PreviewTextInput-=PanelText;
        // New delegate instances still remove the handlers, because delegates compare equal by
        // target and method.
        RemoveHandler(PreviewTouchDownEvent,new EventHandler<TouchEventArgs>(PanelTouchDown));
        RemoveHandler(PreviewTouchUpEvent,new EventHandler<TouchEventArgs>(PanelTouchUp));
        RemoveHandler(LostTouchCaptureEvent,new EventHandler<TouchEventArgs>(PanelTouchReleased));
        RemoveHandler(PreviewMouseDownEvent,new MouseButtonEventHandler(PanelMouseDown));
        RemoveHandler(PreviewMouseUpEvent,new MouseButtonEventHandler(PanelMouseUp));
        ReleaseCancellation();
    }
}
