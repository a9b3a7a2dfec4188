/*
 * Shows a confirmation card for removing one catalog item and reports the outcome through Answer.
 * The delete goes out as a CatalogItemChange through the save delegate. A result that is neither
 * completed nor queued stays in pending, and the same button then resends that change instead of
 * building a new one. Cancel unsent passes the pending operation id to the cancel delegate. The
 * busy and closing flags order the buttons against each other and against an outside close.
 */
using OblaRo.Core;

namespace OblaRo.App;

/// <summary>Deletion page.</summary>
internal sealed class CatalogDeletePage : PosModalView
{
    private readonly CatalogItemChange initial;
    private readonly Func<CatalogItemChange, Task<CatalogItemSave>> save;
    private readonly Func<Guid, Task> cancel;
    private readonly Label status;
    private readonly PosButton submit;
    private readonly PosButton close;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Answer does not resume inline while
    /// Finish or a finally block is still resetting this page.
    /// </summary>
    private readonly TaskCompletionSource<CatalogItemSave?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds a save that was sent but is not yet completed or queued. Passing one to the
    /// constructor opens the page in check-confirmation mode.
    /// </summary>
    private CatalogItemSave? pending;
    private bool busy;
    private bool closing;

    public Task<CatalogItemSave?> Answer => answer.Task;

    public CatalogDeletePage(CatalogItemChange initial,
        Func<CatalogItemChange, Task<CatalogItemSave>> save,
        Func<Guid, Task> cancel, CatalogItemSave? pending = null)
    {
        this.initial = initial; this.save = save; this.cancel = cancel; this.pending = pending;
        VerticalStackLayout panel = new() { Padding=new Thickness(24), Spacing=15 };
        panel.Add(PosTheme.Text("Delete catalog item",28,"#FFFFFF",true));
        panel.Add(PosTheme.Text(initial.Desired.Text("DESCRIP")+"\nBarcode: "+initial.Desired.Text("BARCODE")+"\nItem number: "+initial.Desired.Id,23,"#BCD9EB",true));
        panel.Add(PosTheme.Text("Remove this item from the product catalog? Its existing receipts and inventory history will remain.",19,"#E6D2D4",false));
        status=PosTheme.Text(pending is null?"Review the selected item before deleting.":"Saved deletion · Check whether it was confirmed.",16,"#9CDDF5",false);
        panel.Add(status);
        Grid actions=new(){ColumnSpacing=8}; for(int i=0;i<3;i++) actions.ColumnDefinitions.Add(new(){Width=GridLength.Star});
        submit=new(pending is null?"Delete item":"Check confirmation","red",null,18,()=>Delete()){HeightRequest=56};
        close=new("Close","slate",null,18,()=>{if(!busy)Finish(null);}){HeightRequest=56};
        actions.Add(submit);actions.Add(new PosButton("Cancel unsent","slate",null,17,()=>Cancel()){HeightRequest=56},1,0);actions.Add(close,2,0);
        panel.Add(actions); SetCard(panel,800);
    }

    private async Task Delete()
    {
        if (busy || closing) return;
        busy=true; submit.IsEnabled=close.IsEnabled=false;
        // A fresh page builds the change from initial with both flags false. Later presses reuse
        // pending.Change, so the same operation is sent again.
        try { pending??=new(initial,null,false,false); status.Text="Deleting and checking this item…"; pending=await save(pending.Change); if(pending.Completed||pending.Queued) await Finish(pending); }
        catch(Exception ex){status.Text=UserFacingMessages.Text(ex.Message);}
        finally{busy=false;submit.IsEnabled=close.IsEnabled=true;submit.Caption=pending is null?"Delete item":"Check confirmation";if(closing)answer.TrySetResult(pending);}
    }

    private async Task Cancel()
    {
        if (busy || closing) return; if(pending is null){await Finish(null);return;} busy=true;
        try{await cancel(pending.Change.OperationId);pending=null;await Finish(null);}catch(Exception ex){status.Text=UserFacingMessages.Text(ex.Message);}finally{busy=false;if(closing)answer.TrySetResult(pending);}
    }

    private async Task Finish(CatalogItemSave? result)
    {
        // Answer is set only after DismissAsync, so awaiting callers see the page already gone.
        if(closing)return; closing=true;
        await DismissAsync();
        answer.TrySetResult(result);
    }
    /// <summary>
    /// A close from outside the page resolves the answer to null unless Finish already started; a
    /// save or cancel still in flight resolves it when that call returns.
    /// </summary>
    protected override void OnClosed()
    {
        if(closing)return;closing=true;if(!busy)answer.TrySetResult(null);
    }
}
