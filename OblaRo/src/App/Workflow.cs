/*
 * Two modal views poll sale synchronization data every five seconds and show it ten rows per page,
 * and an abstract base lets tender payment dialogs stay open while checkout runs. The events
 * dialog reads a sale inbox SQLite file in the sync worker's working directory. The queue dialog
 * switches between this station's sale store and that same server inbox. Each dialog starts its
 * timer in OnOpened and stops it in OnClosed. Busy and ended flags keep refreshes from overlapping
 * and from touching controls after the dialog closes. File reads run in Task.Run, and the controls
 * are updated after the await.
 */
using OblaRo.Core;
using OblaRo.Storage;
using OblaRo.Sync;

namespace OblaRo.App;

internal sealed class SyncSaleEventsDialog : PosModalView
{
    private readonly Label status = PosTheme.Text("", 16, "#C4D7E8");
    private readonly VerticalStackLayout rows = new() { Spacing = 10 };
    private readonly PosButton previous, next;
    /// <summary>
    /// The inbox is opened only once its file exists and is then reused on later ticks. The page
    /// number is 1-based.
    /// </summary>
    private SyncSaleInbox? inbox; private IDispatcherTimer? timer; private int page = 1;
    private bool busy, ended;

    public SyncSaleEventsDialog()
    {
        var card = new Grid
        {
            Padding = 22,
            RowSpacing = 10,
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Auto },
            },
        };
        card.Add(PosTheme.Text("SSocket · Sales connections and events", 25, "#FFFFFF", true));
        card.Add(status, 0, 1);
        card.Add(new ScrollView { Content = rows }, 0, 2);
        var buttons = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
            },
        };
        // Previous can push page to 0, but Refresh clamps the request with Math.Max(1, page) and
        // then takes the page number back from the result.
        previous = new PosButton("Previous", "slate", null, 17, () => { page--; Refresh(); }, true, null, null, null, true);
        next = new PosButton("Next", "slate", null, 17, () => { page++; Refresh(); }, true, null, null, null, true);
        buttons.Add(previous);
        buttons.Add(next, 1, 0);
        buttons.Add(new PosButton("Close", "red", null, 17, () => DismissAsync(), true, null, null, null, true), 2, 0);
        card.Add(buttons, 0, 3);
        SetCard(card, 980, 730, false);
    }
    /// <summary>
    /// The first Refresh runs right away and is not awaited. The timer repeats it every five
    /// seconds.
    /// </summary>
    protected override void OnOpened() { Refresh(); timer = Dispatcher.CreateTimer(); timer.Interval = TimeSpan.FromSeconds(5); timer.Tick += Tick; timer.Start(); }
    /// <summary>
    /// Setting ended before the timer stops makes a refresh that is still in flight return without
    /// writing to the controls.
    /// </summary>
    protected override void OnClosed() { ended = true; if (timer != null) { timer.Stop(); timer.Tick -= Tick; } }
    private void Tick(object? s, EventArgs e) => Refresh();
    private async Task Refresh()
    {
        // A tick that arrives while a refresh is running is dropped, not queued.
        if (busy || ended) return; busy=true;
        try {
            var worker = SyncProcessManager.Current; int requested=Math.Max(1,page);
            // With no worker the path is empty, so File.Exists is false, the inbox stays null, and
            // an empty page 1 with Total 0 is returned.
            var server=await Task.Run(()=>{ string path=worker==null?"":Path.Combine(worker.WorkingDirectory,"sale-inbox.sqlite"); if(inbox==null&&File.Exists(path)) inbox=new SyncSaleInbox(path); return inbox?.ReadEvents(requested,10) ?? new SyncCloseoutEventPage(Array.Empty<SyncCloseoutServerEvent>(),1,10,0);});
            if(ended) return;
            // The page number comes from the result because the reader may adjust an out-of-range
            // request. Committed events are drawn green.
            page=server.Page; rows.Clear(); foreach(var r in server.Rows) rows.Add(PosTheme.Text($"{r.At.ToLocalTime():MM/dd/yyyy HH:mm:ss} · Station {r.Station:00} · {r.Address} · {r.State}{(r.OperationId.HasValue?"\nOperation "+r.OperationId:"")}",17,r.State=="Committed"?"#8BEEB0":"#DBEEFF"));
            if(server.Total==0) rows.Add(PosTheme.Text("No sale connection events recorded yet.",18,"#A8C6DB"));
            // With 25 events on page 2, 20 < 25 enables Next. On page 3, 30 < 25 disables it.
            status.Text=$"Page {page} · {server.Total} recent events · 10 per page · Last 500 retained"; previous.IsEnabled=page>1; next.IsEnabled=page*10<server.Total;
        } catch { status.Text="Events are temporarily unavailable. Refreshing automatically."; } finally { busy=false; }
    }
}

internal sealed class SyncSaleQueueDialog : PosModalView
{
    private readonly Label status=PosTheme.Text("",16,"#C4D7E8"); private readonly Label paging=PosTheme.Text("",16,"#A8C6DB");
    private readonly VerticalStackLayout rows=new(){Spacing=7}; private readonly PosButton previous,next;
    /// <summary>
    /// The server flag selects the view: false reads the local sale store, true reads the server
    /// inbox. Both handles open lazily and are then kept.
    /// </summary>
    private SqliteSaleStore? store; private SyncSaleInbox? inbox; private IDispatcherTimer? timer; private int page=1; private bool server,busy,ended;
    public SyncSaleQueueDialog(bool controls=false)
    {
        var card=new Grid{Padding=22,RowSpacing=10,
            RowDefinitions={new RowDefinition{Height=GridLength.Auto},new RowDefinition{Height=GridLength.Auto},new RowDefinition{Height=GridLength.Auto},new RowDefinition{Height=GridLength.Star},new RowDefinition{Height=GridLength.Auto},new RowDefinition{Height=GridLength.Auto}}};
        card.Add(PosTheme.Text("Sales and inventory queue",26,"#FFFFFF",true));
        card.Add(status,0,1);
        var views=new HorizontalStackLayout{Spacing=8};
        views.Add(new PosButton("This station","blue",null,16,()=>{server=false;page=1;Refresh();},true,null,null,null,true));
        // The server-side views are offered only when the sync role is "ssocket".
        if(SyncProcessManager.Role=="ssocket")
        {
            views.Add(new PosButton("Server received","gold",null,16,()=>{server=true;page=1;Refresh();},true,null,null,null,true));
            views.Add(new PosButton("Server events","slate",null,16,()=>ShowChildDialogAsync(new SyncSaleEventsDialog()),true,null,null,null,true));
        }
        card.Add(views,0,2);
        card.Add(new ScrollView{Content=rows},0,3);
        var pager=new Grid{ColumnSpacing=8,ColumnDefinitions={new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Star)}};
        previous=new PosButton("Previous","slate",null,16,()=>{page--;Refresh();},true,null,null,null,true);
        next=new PosButton("Next","slate",null,16,()=>{page++;Refresh();},true,null,null,null,true);
        paging.HorizontalTextAlignment=TextAlignment.Center; paging.VerticalTextAlignment=TextAlignment.Center;
        pager.Add(previous); pager.Add(paging,1,0); pager.Add(next,2,0);
        card.Add(pager,0,4);
        var commands=new Grid{ColumnSpacing=8,ColumnDefinitions={new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Star)}};
        // With controls set, Refresh first asks the sync manager to retry the connection and then
        // reloads the page.
        commands.Add(new PosButton(controls?"Refresh / retry connection":"Refresh","blue","refresh",16,()=>{if(controls)SyncProcessManager.Retry();Refresh();},true,null,null,null,true));
        commands.Add(new PosButton("Close","red",null,17,()=>DismissAsync(),true,null,null,null,true),1,0);
        card.Add(commands,0,5);
        SetCard(card,1020,760,false);
    }
    protected override void OnOpened() { Refresh(); timer=Dispatcher.CreateTimer(); timer.Interval=TimeSpan.FromSeconds(5); timer.Tick+=Tick; timer.Start(); }
    protected override void OnClosed() { ended=true; if(timer!=null){timer.Stop();timer.Tick-=Tick;} }
    private void Tick(object? s,EventArgs e)=>Refresh();
    private async Task Refresh()
    {
        // The view is captured in readServer so one load reads a single source. If the user
        // switches views during the await, the finally block starts another refresh for the new
        // view.
        if(busy||ended)return; busy=true; bool readServer=server; int requested=Math.Max(1,page);
        try {
            var worker=SyncProcessManager.Current;
            var data=await Task.Run(()=>
            {
                // Without a worker, either view shows an empty page with a message instead of
                // failing.
                if(worker==null) return (new CloseoutQueuePage(Array.Empty<CloseoutQueueSummary>(),1,10,0),"No verified synchronization connection.");
                if(readServer)
                {
                    string path=Path.Combine(worker.WorkingDirectory,"sale-inbox.sqlite");
                    if(inbox==null&&File.Exists(path)) inbox=new SyncSaleInbox(path);
                    return (inbox?.ReadSummaries(requested,10)??new CloseoutQueuePage(Array.Empty<CloseoutQueueSummary>(),1,10,0),"SERVER RECEIVED · "+Counts(inbox?.ReadStateCounts()));
                }
                // The store opens only when the worker reports a path and that file exists. Until
                // then this view shows an empty page and "0 records".
                if(store==null) { string? p=worker.SaleStorePath; if(p!=null&&File.Exists(p)) store=new SqliteSaleStore(p); }
                return (store?.ReadSaleDeliverySummaries(requested,10)??new CloseoutQueuePage(Array.Empty<CloseoutQueueSummary>(),1,10,0),"THIS STATION · "+Counts(store?.ReadSaleDeliveryStateCounts()));
            });
            if(ended)return;
            // The sale status line for the chosen view is added below the counts when
            // ReadSaleStatus returns one.
            var page_=data.Item1;page=page_.Page;var saleState=SyncProcessManager.ReadSaleStatus(readServer);status.Text=data.Item2+(saleState==null?"":$"\n{saleState.State} · {saleState.Message}");
            // Ignored and ProcessedWithOmissions rows are muted and marked final. Acknowledged and
            // Committed rows are green, and all other states are amber. Client ids are cut to 12
            // characters. The error line appears only when ErrorCode is non-empty, and Field is
            // appended after a dot when present.
            rows.Clear();foreach(var r in page_.Rows){var panel=new VerticalStackLayout{Padding=12,Spacing=4,BackgroundColor=PosTheme.C("#163149"),Children={PosTheme.Text($"{r.Number} · {StateCaption(r.State)} · Attempts {r.Attempts}",18,r.State is "Ignored" or "ProcessedWithOmissions"?"#A8C6DB":r.State is "Acknowledged" or "Committed"?"#8BEEB0":"#FFD28A",true)}};if(r.State is "Ignored" or "ProcessedWithOmissions")panel.Children.Add(PosTheme.Text(r.State=="Ignored"?"Not applied · Final result · No retry scheduled.":"Applied with omissions · Final result · No retry scheduled.",14,"#A8C6DB"));panel.Children.Add(PosTheme.Text($"{r.UpdatedAt.ToLocalTime():MM/dd/yyyy HH:mm:ss} · Client {r.ClientId[..Math.Min(12,r.ClientId.Length)]}\nOperation {r.OperationId}",14,"#A8C6DB"));if(r.ErrorCode.Length>0) panel.Children.Add(PosTheme.Text($"{r.ErrorCode} · {r.Stage} · {r.Table}{(r.Field.Length==0?"":"."+r.Field)}",15,r.State is "Ignored" or "ProcessedWithOmissions"?"#A8C6DB":"#FFAA72"));rows.Add(panel);}
            if(page_.Total==0)rows.Add(PosTheme.Text("No sales in this queue yet.",18,"#A8C6DB"));
            // With 23 records on page 3 the label reads "21–23 of 23 · Page 3". An empty queue
            // shows "0 records".
            paging.Text=page_.Total==0?"0 records":$"{(page-1)*10+1}–{Math.Min(page*10,page_.Total)} of {page_.Total} · Page {page}";previous.IsEnabled=page>1;next.IsEnabled=page*10<page_.Total;
        } catch { status.Text="The queue is temporarily unavailable. Saved records are preserved; refresh to retry.";
        } finally { busy=false; if(!ended&&readServer!=server) Refresh(); }
    }
    /// <summary>
    /// The two final states are labelled as history. Any other state is shown as it is.
    /// </summary>
    private static string StateCaption(string state)=>state switch{"Ignored"=>"Ignored (history)","ProcessedWithOmissions"=>"Processed with omissions (history)",_=>state};
    /// <summary>
    /// A null or empty count map yields "0 records". Otherwise each state's caption and count are
    /// joined with dots.
    /// </summary>
    private static string Counts(IReadOnlyDictionary<string,int>? counts)=>counts==null||counts.Count==0?"0 records":string.Join(" · ",counts.Select(x=>$"{StateCaption(x.Key)} {x.Value}"));
}

internal abstract class TenderPaymentDialog : PosModalView
{
    internal abstract void ReportCheckoutProgress(string phase);
    /// <summary>
    /// When set, RetainForCheckout keeps the dialog open instead of letting it close as soon as
    /// payment is entered.
    /// </summary>
    internal bool KeepOpenForCheckout { get; set; }
    internal bool CheckoutPending { get; private set; }
    /// <summary>
    /// Closing after a retained checkout goes through the normal dismissal.
    /// </summary>
    internal Task CompleteCheckoutAsync() => DismissAsync();
    /// <summary>
    /// Both checkout flags are cleared before the presentation is reset, so a reused dialog does
    /// not start out retained or pending.
    /// </summary>
    protected void ResetCheckoutForReuse()
    {
        KeepOpenForCheckout = false;
        CheckoutPending = false;
        ResetPresentationForReuse();
    }
    /// <summary>
    /// This returns false and changes nothing when retention is off. Otherwise it marks checkout
    /// pending and reports the phase through the subclass.
    /// </summary>
    protected bool RetainForCheckout(string phase)
    {
        if (!KeepOpenForCheckout) return false;
        CheckoutPending = true;
        ReportCheckoutProgress(phase);
        return true;
    }
}
