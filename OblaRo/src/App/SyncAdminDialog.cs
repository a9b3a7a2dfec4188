/*
 * Shows a live synchronization status dialog for point-of-sale administrators. Refresh combines
 * several sources: the sync status, the server's administration snapshot when this machine runs
 * the SSocket role, and otherwise the local SClient worker's event file. It filters the combined
 * rows by the search text and shows them ten per page. Refresh runs on open, every three seconds
 * from a dispatcher timer, on paging and search edits, and from the Refresh button. Worker
 * resource metrics are read on a background task, and a guard flag keeps those reads from
 * overlapping.
 */
using OblaRo.Sync;
using System.IO;

namespace OblaRo.App;

internal sealed class SyncAdminDialog : PosModalView
{
    private readonly Entry find;
    private readonly Label paging;
    private readonly Label summary, counts, performance;
    private readonly SyncProcessMetrics metrics = new();
    /// <summary>
    /// readingMetrics stops a second metrics read from starting while one is still running; ended
    /// stops late results from writing to the labels after the dialog has closed.
    /// </summary>
    private bool readingMetrics, ended;
    private readonly VerticalStackLayout clientRows, eventRows;
    private readonly PosButton previous, next;
    private IDispatcherTimer? timer;
    /// <summary>
    /// Zero-based page index shared by the client and event lists; Refresh clamps it into range on
    /// every run.
    /// </summary>
    private int page;
    public SyncAdminDialog(bool controls=false)
    {
        summary=PosTheme.Text("",18,"#DBEEFF",true);counts=PosTheme.Text("",15,"#A8C6DB");
        performance=PosTheme.Text("Reading local worker resources…",15,"#DBEEFF");
        clientRows=new VerticalStackLayout{Spacing=5};eventRows=new VerticalStackLayout{Spacing=5};
        find=new Entry{Placeholder="Find computer, station, table or field…",TextColor=Colors.White,PlaceholderColor=PosTheme.C("#A8C6DB"),BackgroundColor=PosTheme.C("#163149"),FontSize=18};
        paging=PosTheme.Text("",15,"#A8C6DB");
        // Rows 0–3 hold the title, summary, counts and search box at auto height, row 4 is the
        // star-sized scrolling list, and rows 5–6 hold the paging footer and the button bar.
        Grid g=new Grid{Padding=20,RowSpacing=9};for(int i=0;i<4;i++)g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        g.RowDefinitions.Add(new RowDefinition(GridLength.Star));g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        g.Add(PosTheme.Text("Synchronization · "+(SyncProcessManager.Role=="ssocket"?"SSocket server":"SClient"),26,"#FFFFFF",true));
        g.Add(summary,0,1);g.Add(counts,0,2);g.Add(find,0,3);
        VerticalStackLayout list=new(){Spacing=10};list.Add(PosTheme.Text("LOCAL WORKER RESOURCES · UPDATED EVERY 3 SECONDS",16,"#77D1F1",true));list.Add(performance);
        list.Add(PosTheme.Text("COMPUTERS",16,"#77D1F1",true));list.Add(clientRows);list.Add(PosTheme.Text("EVENTS · XML / TABLE / FIELD",16,"#77D1F1",true));list.Add(eventRows);
        ScrollView sv=new(){Content=list};g.Add(sv,0,4);
        Grid footer=new(){ColumnSpacing=8};footer.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(120)));footer.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));footer.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(120)));
        previous=new PosButton("Previous","slate",fontSize:16,clicked:()=>{page--;Refresh();});
        next=new PosButton("Next","slate",fontSize:16,clicked:()=>{page++;Refresh();});
        paging.HorizontalTextAlignment=TextAlignment.Center;paging.VerticalTextAlignment=TextAlignment.Center;footer.Add(previous);footer.Add(paging,1,0);footer.Add(next,2,0);g.Add(footer,0,5);
        Grid bottom=new(){ColumnSpacing=7};for(int i=0;i<6;i++)bottom.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        bottom.Add(new PosButton("Z-OUT queue","blue",icon:"receipt",fontSize:16,clicked:()=>ShowChildDialogAsync(new SyncCloseoutQueueDialog(controls))));
        bottom.Add(new PosButton("Sales queue","blue",icon:"receipt",fontSize:16,clicked:()=>ShowChildDialogAsync(new SyncSaleQueueDialog(controls))),1,0);
        bottom.Add(new PosButton("History / Debug","slate","search",16,()=>ShowChildDialogAsync(new SyncDebugDialog())),2,0);
        if(controls)bottom.Add(new PosButton("Queue setup","gold",fontSize:16,clicked:()=>ShowChildDialogAsync(new SyncQueueSetupDialog())),3,0);
        bottom.Add(new PosButton("Refresh","slate","refresh",16,Refresh),4,0);bottom.Add(new PosButton("Close","red",fontSize:17,clicked:()=>DismissAsync()),5,0);
        // Editing the search text returns to the first page, because the filtered result may have
        // fewer pages than the current index.
        g.Add(bottom,0,6);find.TextChanged+=(_,_)=>{page=0;Refresh();};SetCard(g,1100,780);
    }
    /// <summary>
    /// Refreshes once immediately so the dialog is not blank for the first three seconds of the
    /// timer interval.
    /// </summary>
    protected override void OnOpened(){Refresh();timer=Dispatcher.CreateTimer();timer.Interval=TimeSpan.FromSeconds(3);timer.Tick+=Tick;timer.Start();}
    /// <summary>
    /// Detaches and drops the timer so no further Tick reaches Refresh after close.
    /// </summary>
    protected override void OnClosed(){ended=true;if(timer is not null){timer.Stop();timer.Tick-=Tick;timer=null;}}
    private void Tick(object? sender,EventArgs e)=>Refresh();
    private void Refresh()
    {
        // Not awaited, so metrics reading runs alongside the rest of the refresh; the
        // readingMetrics flag makes calls that arrive mid-read do nothing.
        ReadMetrics();
        var status=SyncProcessManager.ReadStatus();
        var now=DateTimeOffset.UtcNow;
        summary.Text=status is null?"Waiting for synchronization status…":
            status.State+" · Sequence "+status.Sequence+"\n"+UserFacingMessages.Text(status.Message);
        var snapshot=SyncProcessManager.Role=="ssocket"?
            SyncProcessManager.ReadAdministration():null;
        // An empty filter matches every row; otherwise it is a case-insensitive substring test,
        // with null text treated as empty.
        string filter=find.Text?.Trim()??"";bool Match(string? text)=>filter.Length==0||(text??"").Contains(filter,StringComparison.OrdinalIgnoreCase);
        var known=snapshot?.Clients??[];
        // Configured stations with no client report get placeholder rows whose LastContact is
        // MinValue, so they show as "Never" contacted and are never counted as fresh.
        var offline=(snapshot?.ConfiguredStations??[])
            .Where(id=>!known.Any(x=>x.Station==id))
            .Select(id=>new SyncConnectedClient("station-"+id,"Configured station","",id,"No SClient report",0,0,"","",
                "No SClient request recorded. Direct ONLINE stations do not run SClient.",0,0,DateTimeOffset.MinValue,0,false));
        var clients=known.Concat(offline).Where(x=>Match(x.Computer+" "+x.Address+" "+x.Station+" "+x.Table+" "+x.Field)).ToArray();
        var events=(snapshot?.Events??[]).Where(x=>Match(x.Computer+" "+x.Address+" "+x.Station+" "+x.Table+" "+x.Field+" "+x.Message)).ToArray();
        // Open sockets are trusted only while the snapshot is under 7 seconds old; an older
        // snapshot counts as no active connections.
        var active=snapshot is not null&&now-snapshot.UpdatedAt<TimeSpan.FromSeconds(7)?snapshot.ActiveConnections:[];
        // Reporting counts clients contacted within 20 seconds, and "connected now" counts
        // distinct non-empty client ids among the active connections.
        counts.Text=snapshot is null?status is null?"":"Last update "+status.UpdatedAt.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss"):
            snapshot.Clients.Count+" known · "+snapshot.Clients.Count(x=>now-x.LastContact<TimeSpan.FromSeconds(20))+" reporting · "+active.Select(x=>x.ClientId).Where(x=>x!="").Distinct().Count()+" connected now · "+active.Count+" open sockets · Sequence "+snapshot.ServerSequence;
        // Worker events are read only when there is no server snapshot, which means this machine
        // is a client with a running worker process.
        var workerEvents=snapshot is null&&SyncProcessManager.Current is {} current?SyncWorkerEvents.Read(Path.Combine(current.WorkingDirectory,"sclient-events.json")).ToArray():[];
        // The page count uses the longer of the client list and the combined event lists, rounded
        // up by tens and at least 1; for example, 23 clients against 5+8 events gives (23+9)/10 =
        // 3 pages.
        int pages=Math.Max(1,(Math.Max(clients.Length,events.Length+workerEvents.Length)+9)/10);page=Math.Clamp(page,0,pages-1);
        clientRows.Clear();eventRows.Clear();
        foreach(var c in clients.Skip(page*10).Take(10))
        {
            bool fresh=now-c.LastContact<TimeSpan.FromSeconds(20);
            // Placeholder rows that were never contacted keep their own state text; real clients
            // silent for 20 seconds or more show "No communication" instead.
            string state=c.LastContact==DateTimeOffset.MinValue?c.State:fresh?c.State:"No communication";
            var box=new VerticalStackLayout{Padding=10,Spacing=3,BackgroundColor=PosTheme.C("#163149")};
            box.Add(PosTheme.Text(c.Computer+" · "+c.Address+" · Station "+c.Station+" · "+state,17,fresh?"#8BEEB0":"#FFAA72",true));
            box.Add(PosTheme.Text("Applied "+c.AppliedSequence+" · Queue "+c.QueueId+" · "+c.Table+(c.Field.Length>0?"."+c.Field:"")+" · Last contact "+(c.LastContact==DateTimeOffset.MinValue?"Never":c.LastContact.ToLocalTime().ToString("HH:mm:ss")), 15,"#DBEEFF"));
            box.Add(PosTheme.Text(UserFacingMessages.Text(c.Message)+(c.Total>0?" · "+c.Completed+"/"+c.Total:""),15,"#AEC9DE"));
            clientRows.Add(box);}
        if(clients.Length==0)clientRows.Add(PosTheme.Text(snapshot is null?"This station reports its progress to the configured server.":"No client requests recorded yet.",16,"#AEC9DE"));
        foreach(var ev in events.Skip(page*10).Take(10))eventRows.Add(PosTheme.Text(ev.At.ToLocalTime().ToString("MM/dd HH:mm:ss")+" · "+ev.Computer+" · "+ev.State+" · Queue "+ev.QueueId+"\n"+ev.Table+(ev.Field.Length>0?"."+ev.Field:"")+"  "+UserFacingMessages.Text(ev.Message),15,"#DBEEFF"));
        // Server events and worker events are each sliced with the same page index, so one page
        // can show up to ten of each.
        foreach(var ev in workerEvents.Skip(page*10).Take(10))
            eventRows.Add(PosTheme.Text(ev.At.ToLocalTime().ToString("MM/dd HH:mm:ss")+" · "+ev.Channel+" · "+ev.State+"\n"+UserFacingMessages.Text(ev.Message),15,"#DBEEFF"));
        // With no event rows on this page, the status message is shown instead, or a default text
        // when there is no status.
        if(eventRows.Count==0)eventRows.Add(PosTheme.Text(UserFacingMessages.Text(status?.Message??"No events recorded."),16,"#AEC9DE"));
        paging.Text="Page "+(page+1)+" of "+pages+" · 10 per page";previous.IsEnabled=page>0;next.IsEnabled=page+1<pages;
    }
    private async Task ReadMetrics()
    {
        if(readingMetrics||ended)return;
        readingMetrics=true;
        try
        {
            // metrics.Read runs on the thread pool; the label is updated only if the dialog is
            // still open.
            string text=await Task.Run(metrics.Read);
            if(!ended)performance.Text=text;
        }
        catch
        {
            if(!ended)performance.Text="Worker resource information is temporarily unavailable.";
        }
        finally
        {
            // Always cleared, even after a failed read, so the next Refresh can try again.
            readingMetrics=false;
        }
    }
}
