/*
 * Keeps short-lived output progress text per sale and channel and folds it into a sale's output
 * status, turns JALRERA payment responses into display and guidance text, and appends JALRERA
 * progress phases to daily JSON-lines files. It also draws a terminal picture showing the
 * operation, the amount and a state line. Call Bind for each payment before feeding progress
 * messages through UpdateFromMessage or UpdateState. Each update invalidates the visual, so
 * OnRender repaints with the latest state.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using OblaRo.Core;
using OblaRo.Storage;

namespace OblaRo.Wpf;

internal static class OutputProgress
{
    /// <summary>
    /// Keyed by sale and channel, so a newer text for the same pair replaces the older one along
    /// with its timestamp.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(Guid Sale, ReceiptOutputChannel Channel), Value> Values=new();
    private sealed record Value(string Text,DateTimeOffset At);

    internal static void Set(Guid sale,ReceiptOutputChannel channel,string text)
    {
        Values[(sale,channel)]=new(text,DateTimeOffset.UtcNow);
        // Caps the map at 256 entries by dropping the oldest timestamps. For example, 260 entries
        // cause the 4 oldest to be removed.
        if(Values.Count>256)
        {
            foreach(var old in Values.OrderBy(x=>x.Value.At).Take(Values.Count-256).Select(x=>x.Key).ToArray()) Values.TryRemove(old,out _);
        }
    }

    internal static SaleOutputStatus Apply(Guid sale,SaleOutputStatus status)
    {
        // The latest Receipt text becomes Connection whatever its age.
        if(Values.TryGetValue((sale,ReceiptOutputChannel.Receipt),out var pos))
        {
            status=status with{Connection=pos.Text};
        }
        // Only Receipt or Kitchen entries younger than 30 seconds whose text contains one of three
        // words count as active. The word match is case-sensitive. A match yields, for example,
        // "Kitchen: Sending".
        var active=Values.Where(x=>x.Key.Sale==sale
            && x.Key.Channel is ReceiptOutputChannel.Receipt or ReceiptOutputChannel.Kitchen
            && DateTimeOffset.UtcNow-x.Value.At<TimeSpan.FromSeconds(30)
            && (x.Value.Text.Contains("Sending")||x.Value.Text.Contains("Connecting")
                ||x.Value.Text.Contains("Preparing")))
            .Select(x=>x.Key.Channel.ToString()+": "+x.Value.Text).ToArray();
        // When nothing is active, Kitchen keeps the value the caller passed in.
        if(active.Length!=0) status=status with{Kitchen=string.Join(" · ",active)};
        return status;
    }
}

internal static class JalreraPaymentPresentation
{
    /// <summary>
    /// Returns null when operations is null or no operation has that id.
    /// </summary>
    public static string SavedReference(IEnumerable<JalreraPaymentOperation> operations,Guid operationId)
        => operations?.SingleOrDefault(x=>x.Id==operationId)?.EcrReference;

    public static string FailureText(JalreraPaymentResponse response)
    {
        var text=TerminalText(response);
        var guidance=GuidanceText(response);
        // Guidance goes on its own line only when it is not blank.
        return string.IsNullOrWhiteSpace(guidance)?text:text+"\n"+guidance;
    }

    public static string TerminalText(JalreraPaymentResponse response)
    {
        var message=Safe(response.Message);
        // The fallback is used only when there is no Detail, because a present Detail replaces the
        // message entirely.
        if(string.IsNullOrWhiteSpace(message)) message="PINPAD did not approve the payment.";
        var d=response.Detail;
        return d is null?message:JalreraResponseDetail.Create(
            d.ResponseCode,d.ResponseMessage,d.HostCode,d.HostMessage,d.TransportCode).DisplayText();
    }

    public static string GuidanceText(JalreraPaymentResponse response)
    {
        var message=Safe(response.Message);
        var parts=new List<string>();
        // An approved message is repeated here only if the terminal text does not already contain
        // it, so the two lines do not duplicate each other.
        if(response.State==JalreraPaymentState.Approved
            && !string.IsNullOrWhiteSpace(message)
            && !TerminalText(response).Contains(message,StringComparison.Ordinal))
            parts.Add(message);
        var notice=Safe(response.PrintNotice);
        if(!string.IsNullOrWhiteSpace(notice)) parts.Add(notice);
        return string.Join('\n',parts);
    }

    /// <summary>
    /// Sends the text through the ResponseMessage slot of JalreraResponseDetail.Create, so plain
    /// messages get the same handling as detail messages.
    /// </summary>
    private static string Safe(string message)
        => JalreraResponseDetail.Create("",message,"","","").ResponseMessage;
}

internal static class JalreraStateDiagnostics
{
    /// <summary>
    /// Serializes appends from several threads in this process to the shared daily file.
    /// </summary>
    private static readonly object Gate=new();

    internal static void Record(Guid attempt,string phase,
        OblaRo.Connection.JalreraProgress state=null)
    {
        try
        {
            var folder=PaidSaleDiagnostics.Folder;
            // When state is null, the message and the two flags are written as JSON nulls.
            var line=System.Text.Json.JsonSerializer.Serialize(new{
                at=DateTimeOffset.Now,attempt,phase,message=state?.Message,
                canCancel=state?.CanCancel,cancelRequested=state?.CancelRequested});
            lock(Gate)
            {
                Directory.CreateDirectory(folder);
                // There is one file per local calendar day, and each record is one JSON line.
                File.AppendAllText(Path.Combine(folder,"jalrera-state-"+
                    DateTime.Now.ToString("yyyyMMdd")+".jsonl"),line+Environment.NewLine);
            }
        }catch(IOException){}catch(UnauthorizedAccessException){}
    }
}

internal sealed class JalreraTerminalArtwork:FrameworkElement,IDisposable
{
    private decimal _amount;
    private bool _readySeen;
    /// <summary>
    /// A missing asset makes construction throw instead of rendering a blank terminal.
    /// </summary>
    private readonly ImageSource _terminal=Ui.Bitmap(Path.Combine(AppContext.BaseDirectory,"Assets","jalrera_terminal.png"),1083)
        ?? throw new FileNotFoundException("The JALRERA terminal artwork is missing.");
    private string _operation="SALE · CREDIT",_state="Connecting";
    internal JalreraTerminalArtwork(){IsHitTestVisible=false;}
    internal void Bind(TenderKind kind,decimal amount)
    {
        // A negative amount means a refund, and it is shown as a positive total.
        _readySeen=false;_amount=Math.Abs(amount);
        _operation=(amount<0?"REFUND":"SALE")+" · "+TenderCheckout.Caption(kind).ToUpperInvariant();
        UpdateState("Connecting",false);
    }
    internal void UpdateFromMessage(string message)
    {
        // Exact-text matches decide the contactless and processing cases. The order of checks
        // matters: "Processing with bank" becomes "Waiting PINPAD" before the generic "process"
        // test can make it "Processing".
        var contactless=message=="Waiting for card · Insert, swipe or tap";
        var processing=message.StartsWith("Processing with bank",StringComparison.OrdinalIgnoreCase)
            ||message=="Waiting PINPAD";
        var state=message.Contains("remove",StringComparison.OrdinalIgnoreCase)?"Remove card"
            :message.Contains("cancel",StringComparison.OrdinalIgnoreCase)?"Cancelling"
            :contactless?"Insert · Swipe · Tap"
            :processing?"Waiting PINPAD"
            :message.Contains("process",StringComparison.OrdinalIgnoreCase)||message.Contains("saving",StringComparison.OrdinalIgnoreCase)?"Processing"
            :"Connecting";
        UpdateState(state,contactless);
    }
    internal void UpdateState(string state,bool contactless)
    {
        _state=state;
        // Once set, the ready flag stays set for the rest of the payment even after other
        // messages. Only Bind clears it.
        _readySeen|=contactless;
        InvalidateVisual();
    }
    protected override void OnRender(DrawingContext dc)
    {
        // Drawing uses the 1083×1452 artwork coordinates, scaled uniformly and centered. For
        // example, a 541.5×1452 element gives scale 0.5, left 0 and top 363.
        var scale=Math.Min(ActualWidth/1083,ActualHeight/1452);
        // Skips drawing before layout, when the size is still zero.
        if(scale<=0)return;
        var left=(ActualWidth-1083*scale)/2;var top=(ActualHeight-1452*scale)/2;
        dc.PushTransform(new TranslateTransform(left,top));
        dc.PushTransform(new ScaleTransform(scale,scale));
        dc.DrawImage(_terminal,new Rect(0,0,1083,1452));
        // Paints over the artwork's screen area so the text is drawn on a plain background.
        dc.DrawRectangle(Ui.Brush("#FFFFFF"),null,new Rect(314,140,454,742));
        dc.DrawRectangle(Ui.Brush("#007DA6"),null,new Rect(314,140,454,100));
        Draw(dc,_operation,34,Ui.Brush("#FFFFFF"),new Rect(324,160,434,60));
        Draw(dc,"TOTAL",29,Ui.Brush("#536572"),new Rect(324,280,434,45));
        DrawAmount(dc,new Rect(324,325,434,132));
        if(_readySeen)dc.DrawRoundedRectangle(Ui.Brush("#E1F2F6"),null,new Rect(324,690,434,76),12,12);
        // Four arcs get wider and taller with each i, centered vertically at 560. They turn blue
        // once the ready flag is set.
        for(var i=0;i<4;i++)
        {
            double radius=462+i*38;double height=30+i*26;
            var arc=new StreamGeometry();
            using(var c=arc.Open())
            {
                c.BeginFigure(new Point(radius,560-height),false,false);
                c.BezierTo(new Point(radius+32+i*8,560-height/2),new Point(radius+32+i*8,560+height/2),
                    new Point(radius,560+height),true,true);
            }
            arc.Freeze();
            dc.DrawGeometry(null,new Pen(Ui.Brush(_readySeen?"#007DA6":"#B7C5CB"),13),arc);
        }
        Draw(dc,_state,30,Ui.Brush("#162D3A"),new Rect(324,695,434,65));
        Draw(dc,"Use the PINPAD",25,Ui.Brush("#647581"),new Rect(324,800,434,40));
        // Pops the translate and scale pushed at the start.
        dc.Pop();dc.Pop();
    }
    private void Draw(DrawingContext dc,string value,double size,Brush ink,Rect area,bool bold=false)
    {
        var typeface=new Typeface(Ui.OriginalFont,FontStyles.Normal,bold?FontWeights.Bold:FontWeights.Normal,FontStretches.Normal);
        var text=new FormattedText(value,CultureInfo.GetCultureInfo("en-US"),FlowDirection.LeftToRight,typeface,
            size,ink,VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {TextAlignment=TextAlignment.Center,MaxTextWidth=area.Width,MaxTextHeight=area.Height,MaxLineCount=1,Trimming=TextTrimming.CharacterEllipsis};
        // Horizontal centering comes from TextAlignment and MaxTextWidth, while this offset
        // centers the text vertically.
        dc.DrawText(text,new Point(area.X,area.Y+(area.Height-text.Height)/2));
    }
    public void Dispose(){}
    private void DrawAmount(DrawingContext dc,Rect area)
    {
        var text=new FormattedText(_amount.ToString("$#,##0.00",CultureInfo.InvariantCulture),CultureInfo.InvariantCulture,FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"),FontStyles.Normal,FontWeights.Bold,FontStretches.Normal),108,Brushes.Black,VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // The amount is only ever shrunk to fit, never enlarged. For example, text 868 wide in a
        // 434-wide area gives a scale of 0.5.
        var scale=Math.Min(1,Math.Min(area.Width/text.WidthIncludingTrailingWhitespace,area.Height/text.Height));
        dc.PushTransform(new TranslateTransform(area.X+(area.Width-text.WidthIncludingTrailingWhitespace*scale)/2,
            area.Y+(area.Height-text.Height*scale)/2));
        dc.PushTransform(new ScaleTransform(scale,scale));
        dc.DrawText(text,new Point(0,0));
        dc.Pop();dc.Pop();
    }
}
