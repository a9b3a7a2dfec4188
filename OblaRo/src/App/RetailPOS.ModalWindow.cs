/*
 * Builds three modal cards on PosModalView: a read-only order view that switches between an order
 * ticket and a kitchen preview, a name prompt that rejects names already in use, and a paid-out
 * card that records, rechecks or cancels a cash payout through delegates supplied by the caller.
 * The two prompt cards expose an Answer task that is settled once, either by Finish after the card
 * is dismissed or with null from OnClosed when the card closes some other way. A closing flag
 * shared by these paths makes later taps do nothing once dismissal has begun.
 */
using OblaRo.Core;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.App;

sealed class OrderDetailsPage : PosModalView
{
    public OrderDetailsPage(SaleSnapshot order)
    {
        var root = new Grid { Padding=24, RowSpacing=14, RowDefinitions={new(GridLength.Auto),new(GridLength.Auto),new(GridLength.Star),new(GridLength.Auto)}};
        root.Add(PosTheme.Text(order.Header.Order?.Name ?? "Order",27,"#FFFFFF"));
        var report = new PosDocumentPreview(ReceiptPaper.DisplayText(LocalOrderTicket.Format(order)),18);
        var actions = new Grid { ColumnSpacing=10, ColumnDefinitions={new(GridLength.Star),new(GridLength.Star)}, HeightRequest=52};
        // The preview opens with this same order text, so this button restores it after the
        // kitchen preview has replaced it.
        actions.Add(new PosButton("Order details","blue","receipt",18,()=>report.Text=ReceiptPaper.DisplayText(LocalOrderTicket.Format(order))));
        actions.Add(new PosButton("Kitchen preview","purple",null,18,()=>report.Text=ReceiptPaper.DisplayText(KitchenTicket.FormatPreview(order))),1,0);
        root.Add(actions,0,1); root.Add(report,0,2);
        root.Add(new PosButton("Close","slate",null,19,() => _ = DismissAsync()){HeightRequest=55},0,3);
        SetCard(root,790,730);
    }
}

sealed class OrderNamePage : PosModalView
{
    readonly Entry input; readonly Label message;
    public Task<string?> Answer => answer.Task;
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Answer from running inline inside Finish
    /// or OnClosed while the card is still closing.
    /// </summary>
    readonly TaskCompletionSource<string?> answer=new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly HashSet<string> existingNames;
    bool closing;
    public OrderNamePage(IEnumerable<string> existingNames)
    {
        // Matching ignores case, so "Lunch" counts as a duplicate when "lunch" already exists.
        this.existingNames=existingNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var root=new VerticalStackLayout{ Padding=24, Spacing=14 };
        root.Add(PosTheme.Text("Save Order by Name",27,"#FFFFFF"));
        input=new Entry { Placeholder="Order name",MaxLength=20,FontSize=26,TextColor=Colors.White,PlaceholderColor=PosTheme.C("#A8C8DE"),BackgroundColor=PosTheme.C("#18374F"),MinimumHeightRequest=58, ReturnType=ReturnType.Done}; input.Completed += (_,_) => Accept();
        root.Add(input); message=PosTheme.Text("Enter a unique name, up to 20 characters.",16,"#A8C8DE",false); root.Add(message);
        root.Add(new PosTextKeyboard(input));
        var actions=new Grid{ColumnSpacing=10,ColumnDefinitions={new(GridLength.Star),new(GridLength.Star)},HeightRequest=58};
        actions.Add(new PosButton("Save Order","green",null,20,Accept));
        actions.Add(new PosButton("Cancel","red",null,20,() => Finish(null)),1,0);
        root.Add(actions); SetCard(root,680);
    }
    void Accept()
    {
        // Any ArgumentException, whether from the name rules or from the duplicate check below, is
        // shown in the message line and focus returns to the entry, so the card stays open for
        // another try.
        try
        {
            var cleaned=NamedOrderRules.Name(input.Text ?? "");
            if(existingNames.Contains(cleaned)) throw new ArgumentException("This order name already exists. Enter another name.");
            Finish(cleaned);
        }
        catch(ArgumentException ex){ message.Text=UserFacingMessages.Text(ex.Message); FocusName(); }
    }
    /// <summary>
    /// Focus is deferred through the dispatcher and skipped once closing, so a card that is being
    /// dismissed does not take focus back.
    /// </summary>
    void FocusName() => Dispatcher.Dispatch(() => { if(!closing) input.Focus(); });
    protected override void OnOpened() => FocusName();
    /// <summary>
    /// closing is set before the await, so a second Save or Cancel tap during dismissal is ignored,
    /// and the caller only receives the name after the card is gone.
    /// </summary>
    async Task Finish(string? value) { if(closing) return; closing=true; await DismissAsync(); answer.TrySetResult(value); }
    protected override void OnClosed() { if(!closing) { closing=true; answer.TrySetResult(null); } }
}

sealed class PaidOutPage : PosModalView
{
    readonly Func<PaidOutRequest,Task<PaidOutRecord>> save;
    readonly Func<Guid,Task<PaidOutRecord>> cancel;
    readonly TaskCompletionSource<PaidOutRecord?> answer=new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly Label status; readonly PosButton submit,exit;
    /// <summary>
    /// record is replaced by each save or cancel result. attempted is true once a save has been
    /// tried or the card opened on an already saved record, and busy blocks overlapping save and
    /// cancel runs.
    /// </summary>
    PaidOutRecord record; bool attempted,busy,closing;
    public Task<PaidOutRecord?> Answer => answer.Task;
    public PaidOutPage(PaidOutRecord record,bool saved,Func<PaidOutRequest,Task<PaidOutRecord>> save,Func<Guid,Task<PaidOutRecord>> cancel)
    {
        this.record=record; attempted=saved; this.save=save; this.cancel=cancel;
        var root=new VerticalStackLayout{Padding=24,Spacing=15};
        root.Add(PosTheme.Text("Paid Out",28,"#FFFFFF"));
        root.Add(PosTheme.Text("Vendor   "+record.Request.Vendor.Name,22,"#D1E8F7",false));
        root.Add(PosTheme.Text("Department   "+record.Request.Department.Name,20,"#D1E8F7",false));
        root.Add(PosTheme.Text("Cash   $"+record.Request.Amount.ToString("0.00",System.Globalization.CultureInfo.InvariantCulture),34,"#FFFFFF"));
        root.Add(PosTheme.Text("Record cash paid to this vendor. The current sale's items and balance stay unchanged.",17,"#ACCDE1",false));
        status=PosTheme.Text(saved?"Saved operation · Check confirmation before paying again.":"Review the vendor, department and amount before recording.",17,"#88DAFF",false);
        root.Add(status);
        submit=new PosButton(saved?"Check confirmation":"Record paid out","green",null,19,() => Send()){HeightRequest=60}; root.Add(submit);
        root.Add(new PosButton("Cancel unsent paid out","red",null,17,() => Cancel()){HeightRequest=54});
        // Close is ignored while busy. Send also disables this button, but Cancel only sets busy.
        exit=new PosButton("Close","slate",null,18,() => { if(!busy)_=Finish(null); }){HeightRequest=52}; root.Add(exit);
        SetCard(root,580);
    }
    async Task Send()
    {
        if(closing || busy) return;
        // The time is stamped only before the first attempt, so "Check confirmation" retries send
        // the same request with its original At and OperationId.
        if(!attempted) record=record with { Request=record.Request with { At=EmployeeClockRules.LocalSecond(DateTime.Now) } };
        busy=true; submit.IsEnabled=false; exit.IsEnabled=false; attempted=true;
        // A record that is not Completed keeps the card open with a warning, so the operator
        // checks again rather than paying twice.
        try { status.Text="Saving and checking this paid out…"; record=await save(record.Request); if(record.Completed) await Finish(record); else status.Text="Confirmation pending · Keep this operation and do not pay again."; }
        catch(Exception ex) { status.Text="Saved operation requires review. "+UserFacingMessages.Text(ex.Message); submit.Caption="Check confirmation"; }
        finally { busy=false; submit.IsEnabled=true; exit.IsEnabled=true; }
    }
    /// <summary>
    /// If nothing was ever sent, the card closes with null. Otherwise the operator must confirm,
    /// and then the cancel delegate is asked to void the operation by its id.
    /// </summary>
    async Task Cancel()
    {
        if(closing || busy) return;
        if(!attempted) { await Finish(null); return; }
        busy=true;
        try
        {
            var confirm=new PosChoiceDialog("Cancel unsent paid out","Continue only if no cash was handed over, or the vendor has returned it. The connection must prove that this payment was not recorded.",["Check and cancel","Keep saved operation"],"Keep saved operation",false);
            // Any answer other than "Check and cancel" leaves the saved operation untouched, and
            // finally still clears busy.
            await ShowChildDialogAsync(confirm); if(await confirm.Answer != "Check and cancel") return;
            // The record returned by cancel becomes the Answer, so the caller sees the cancelled
            // state rather than null.
            record=await cancel(record.Request.OperationId); await Finish(record);
        }
        catch(Exception ex) { status.Text=UserFacingMessages.Text(ex.Message); }
        finally { busy=false; }
    }
    async Task Finish(PaidOutRecord? result)
    {
        if(closing) return;
        closing=true;
        // Dismissal is awaited before the result is published, the same order OrderNamePage uses.
        await DismissAsync();
        answer.TrySetResult(result);
    }

    protected override void OnClosed()
    {
        // If the pop-up closes another way, never strand the payment flow
        // waiting forever.
        if(closing) return;
        closing=true;
        answer.TrySetResult(null);
    }
}
