/*
 * Shows a modal item catalog screen that searches items ten rows at a time in four search modes,
 * opens an editor for a selected or new item, and reflects saves in the visible list. Searches and
 * item reads go through injectable delegates that default to the gateway. Each one runs under a
 * 15-second timeout linked to a lifetime token. A shared busy flag locks the controls while a
 * search or edit is awaited. Saves that are only queued are kept by operation id, reapplied to
 * every fetched page, and polled every two seconds until they report completed. Closing cancels
 * the lifetime token and sets a flag that makes any pending await return without touching the
 * view.
 */
using System.Globalization;
using OblaRo.Connection; using OblaRo.Core;
using Microsoft.Maui.Layouts;

namespace OblaRo.App;

sealed class CatalogItemsPage : PosModalView, IPosBarcodeReceiver
{
    /// <summary>
    /// The range text numbers rows as page*PageSize+1, so it assumes each fetched page holds this
    /// many rows. It also caps how many queued saves one confirmation tick checks.
    /// </summary>
    const int PageSize=10;
    readonly FirebirdSaleGateway gateway;
    readonly Func<string,CatalogItemSearch,int,CancellationToken,Task<CatalogItemSearchPage>> readPage;
    readonly Func<int,CancellationToken,Task<CatalogItem?>> readItem;
    /// <summary>
    /// Has no gateway default. When it is null, confirmation polling never starts and queued saves
    /// stay pending until the page closes.
    /// </summary>
    readonly Func<Guid,Task<CatalogItemSave?>>? readSaved;
    /// <summary>
    /// Keyed by the change's operation id, so saving the same operation again replaces its entry
    /// instead of adding one.
    /// </summary>
    readonly Dictionary<Guid,CatalogItemSave> queuedSaves=new();
    IDispatcherTimer? confirmationTimer;
    /// <summary>
    /// Guards against overlapping checks when the timer ticks again while a previous check is still
    /// awaiting readSaved.
    /// </summary>
    bool checkingConfirmation;
    /// <summary>
    /// Captured in OnClosed before the dictionary is cleared, so HasQueuedChanges still reports
    /// pending saves after the page closes.
    /// </summary>
    bool queuedAtClose;
    readonly BarcodeRules barcodeRules;
    readonly Func<CatalogItem?,bool,Task<CatalogItemEditorPage>> editor;
    /// <summary>
    /// Cancelled by Finish and OnClosed. Every request token is linked to it, so closing aborts
    /// in-flight reads.
    /// </summary>
    readonly CancellationTokenSource lifetime=new();
    readonly Entry search; readonly CollectionView items; readonly Label status,range,empty;
    readonly Button find,create,previous,next,close,keyboardButton; readonly Button[] tabs;
    readonly ScrollView tableViewport; readonly ContentView keyboardViewport; readonly Grid resultsStage;
    PosTextKeyboard? keyboard;
    IReadOnlyList<CatalogItemSummary> found=[]; CatalogItemSearch mode=CatalogItemSearch.Barcode;
    /// <summary>
    /// Changed becomes true when a save completes, when the editor reports related changes, or when
    /// a queued save is later confirmed.
    /// </summary>
    bool busy,closing,hasMore; int page; public bool Changed{get;private set;}
    public bool HasQueuedChanges=>queuedAtClose||queuedSaves.Count!=0;
    /// <summary>
    /// The root grid has seven rows: title, mode tabs, search row, status, results, paging and
    /// footer. Only the results row is star-sized, so it absorbs the spare height.
    /// </summary>
    public CatalogItemsPage(FirebirdSaleGateway gateway,Func<CatalogItem?,bool,Task<CatalogItemEditorPage>> editor,Func<int,Task<CatalogBarcodesPage>> barcodes,Func<int,Task<CatalogInventoryPage>> inventory,Func<int,Task<CatalogFamilyPricesPage>> family,Func<int,Task<CatalogDeletePage>> delete,BarcodeRules barcodeRules,Func<int?,Task<CatalogSignsPage>> signs,
        Func<string,CatalogItemSearch,int,CancellationToken,Task<CatalogItemSearchPage>>? readPage=null,Func<int,CancellationToken,Task<CatalogItem?>>? readItem=null,Func<Guid,Task<CatalogItemSave?>>? readSaved=null){this.gateway=gateway;this.editor=editor;this.barcodeRules=barcodeRules;this.readPage=readPage??gateway.ReadCatalogItemsPageAsync;this.readItem=readItem??gateway.ReadCatalogItemAsync;this.readSaved=readSaved;var root=new Grid{Padding=18,RowSpacing=8,BackgroundColor=CatalogItemVisuals.Surface};root.RowDefinitions.Add(new(GridLength.Auto));root.RowDefinitions.Add(new(GridLength.Auto));root.RowDefinitions.Add(new(GridLength.Auto));root.RowDefinitions.Add(new(GridLength.Auto));root.RowDefinitions.Add(new(GridLength.Star));root.RowDefinitions.Add(new(GridLength.Auto));root.RowDefinitions.Add(new(GridLength.Auto));
        root.Add(Label("Items",28,true));
        // The loop index is copied into selected so each tab's handler keeps its own value. Tab
        // position is cast to CatalogItemSearch, and RefreshTabs compares it to (int)mode, so the
        // names must follow the enum order.
        var modes=new Grid{ColumnSpacing=6};string[] names={"UPC / AUX / ID","Starting With","Reference","Containing"};tabs=new Button[names.Length];for(int index=0;index<names.Length;index++){int selected=index;modes.ColumnDefinitions.Add(new(GridLength.Star));var tab=CatalogItemVisuals.Button(names[index],()=>SelectMode((CatalogItemSearch)selected),"neutral",16);tab.MinimumHeightRequest=tab.HeightRequest=46;tab.Padding=new(6,0);tabs[index]=tab;modes.Add(tab,index,0);}root.Add(modes,0,1);
        var searchRow=new Grid{ColumnSpacing=10};searchRow.ColumnDefinitions.Add(new(GridLength.Star));searchRow.ColumnDefinitions.Add(new(new GridLength(160)));
        search=new Entry{Placeholder="UPC, alternate barcode or item ID",MaxLength=60,FontSize=23,MinimumHeightRequest=58,ReturnType=ReturnType.Search,TextColor=CatalogItemVisuals.Ink,PlaceholderColor=CatalogItemVisuals.Muted};var searchBox=CatalogItemVisuals.Input(search);search.FontSize=23;search.MinimumHeightRequest=58;find=CatalogItemVisuals.Button("Search",()=>Find(),"primary",21);find.MinimumHeightRequest=find.HeightRequest=58;searchRow.Add(searchBox);searchRow.Add(find,1,0);root.Add(searchRow,0,2);
        status=Label("Search for an item or create a new item.",15,false,true);status.MaxLines=2;status.LineBreakMode=LineBreakMode.WordWrap;root.Add(status,0,3);
        // The price, markup, balance and case cost headings (columns 3 to 6) are right-aligned to
        // match the row labels, and the edit heading is centred.
        var table=new Grid{RowSpacing=0,WidthRequest=1100};table.RowDefinitions.Add(new(GridLength.Auto));table.RowDefinitions.Add(new(GridLength.Star));var heading=Columns();heading.HeightRequest=38;heading.BackgroundColor=CatalogItemVisuals.Header;string[] names2={"UPC / BARCODE","DESCRIPTION","REFERENCE","PRICE","MARKUP","BALANCE","CASE COST","EDIT"};for(int index=0;index<names2.Length;index++){var lab=Label(names2[index],13,true);lab.TextColor=CatalogItemVisuals.HeaderText;lab.HorizontalTextAlignment=(index>=3&&index<=6)?TextAlignment.End:index==7?TextAlignment.Center:TextAlignment.Start;heading.Add(lab,index,0);}AppAppearance.Preserve(heading);table.Add(heading);
        items=new CollectionView{SelectionMode=SelectionMode.Single,VerticalScrollBarVisibility=ScrollBarVisibility.Always,HorizontalScrollBarVisibility=ScrollBarVisibility.Never};items.ItemTemplate=new DataTemplate(ItemRow);empty=Label("No items to display.",20,false,true);empty.HorizontalOptions=LayoutOptions.Center;empty.VerticalOptions=LayoutOptions.Center;var itemStage=new Grid();itemStage.Add(items);itemStage.Add(empty);table.Add(itemStage,0,1);
        // The table is at least 1100 wide, so a narrower viewport scrolls sideways. Its height
        // follows the viewport so the inner CollectionView does the vertical scrolling.
        tableViewport=new ScrollView{Content=table,Orientation=ScrollOrientation.Horizontal,HorizontalScrollBarVisibility=ScrollBarVisibility.Default,VerticalScrollBarVisibility=ScrollBarVisibility.Never};tableViewport.SizeChanged+=(_,_)=>{table.WidthRequest=Math.Max(1100,tableViewport.Width);if(tableViewport.Height>0)table.HeightRequest=tableViewport.Height;};
        keyboardViewport=new ContentView{IsVisible=false,HeightRequest=250};keyboardViewport.SizeChanged+=(_,_)=>keyboard?.FitToHeight(keyboardViewport.Height);resultsStage=new Grid{RowSpacing=8};resultsStage.RowDefinitions.Add(new(GridLength.Star));resultsStage.RowDefinitions.Add(new(GridLength.Auto));resultsStage.Add(tableViewport,0,0);resultsStage.Add(keyboardViewport,0,1);root.Add(resultsStage,0,4);resultsStage.SizeChanged+=(_,_)=>ResizeKeyboard();
        var paging=new Grid{ColumnSpacing=8};paging.ColumnDefinitions.Add(new(new GridLength(140)));paging.ColumnDefinitions.Add(new(GridLength.Star));paging.ColumnDefinitions.Add(new(new GridLength(140)));
        previous=CatalogItemVisuals.Button("Previous",()=>ChangePage(-1),"neutral",17);previous.HeightRequest=46;next=CatalogItemVisuals.Button("Next",()=>ChangePage(1),"neutral",17);next.HeightRequest=46;range=Label("",16,false,true);range.HorizontalTextAlignment=TextAlignment.Center;paging.Add(previous);paging.Add(range,1,0);paging.Add(next,2,0);root.Add(paging,0,5);
        var footer=new Grid{ColumnSpacing=10};footer.ColumnDefinitions.Add(new(GridLength.Star));footer.ColumnDefinitions.Add(new(GridLength.Star));footer.ColumnDefinitions.Add(new(GridLength.Star));
        // Close is ignored while busy, so a search or edit cannot be abandoned midway through the
        // button.
        keyboardButton=CatalogItemVisuals.Button("Keyboard",()=>ShowKeyboard(!keyboardViewport.IsVisible),"neutral",18);create=CatalogItemVisuals.Button("Add",()=>Edit(null),"primary",19);SemanticProperties.SetDescription(create,"Add a new item");close=CatalogItemVisuals.Button("Close",()=>{if(!busy)Finish();},"red",19);footer.Add(keyboardButton);footer.Add(create,1,0);footer.Add(close,2,0);root.Add(footer,0,6);
        // Any change to the search text drops the shown results, so paging never applies to a
        // query that differs from the text in the box.
        search.Completed+=(_,_)=>Find();search.TextChanged+=(_,_)=>ClearResults();RefreshTabs();RefreshPage();AppAppearance.Preserve(root);SetCard(root,1220,850);}
    Label Label(string text,double size,bool bold=false,bool muted=false){var label=CatalogItemVisuals.Label(text,size,bold,muted);label.VerticalTextAlignment=TextAlignment.Center;label.LineBreakMode=LineBreakMode.TailTruncation;label.MaxLines=1;AppAppearance.Preserve(label);return label;}
    /// <summary>
    /// The header and every row use this layout, which keeps the eight column widths aligned.
    /// </summary>
    static Grid Columns(){var grid=new Grid{Padding=new(10,0),ColumnSpacing=10};grid.ColumnDefinitions.Add(new(new GridLength(165)));grid.ColumnDefinitions.Add(new(new GridLength(2.5,GridUnitType.Star)));grid.ColumnDefinitions.Add(new(new GridLength(140)));grid.ColumnDefinitions.Add(new(new GridLength(85)));grid.ColumnDefinitions.Add(new(new GridLength(85)));grid.ColumnDefinitions.Add(new(new GridLength(85)));grid.ColumnDefinitions.Add(new(new GridLength(95)));grid.ColumnDefinitions.Add(new(new GridLength(50)));return grid;}
    /// <summary>
    /// Rows are filled when their binding context changes instead of through bindings, so recycled
    /// rows are rewritten for each item. A missing reference or on-hand value shows a dash. The
    /// pencil first selects the row, then opens the editor, and does nothing while busy or closing.
    /// </summary>
    View ItemRow(){var row=Columns();row.HeightRequest=56;row.Margin=new(0,0,0,1);var labels=new[]{Label("",16),Label("",18,true),Label("",15),Label("",21,true),Label("",16),Label("",17),Label("",17)};for(int index=0;index<labels.Length;index++){labels[index].HorizontalTextAlignment=index>=3?TextAlignment.End:TextAlignment.Start;row.Add(labels[index],index,0);}var pencil=CatalogItemVisuals.Button("✎",()=>{if(row.BindingContext is CatalogItemSummary selected&&!busy&&!closing){items.SelectedItem=selected;Edit(selected);}},"primary",26);pencil.HeightRequest=pencil.WidthRequest=46;pencil.Padding=0;pencil.VerticalOptions=LayoutOptions.Center;SemanticProperties.SetDescription(pencil,"Edit item");row.Add(pencil,7,0);row.BindingContextChanged+=(_,_)=>{if(row.BindingContext is not CatalogItemSummary selected)return;labels[0].Text=selected.Barcode;labels[1].Text=selected.Description;labels[2].Text=string.IsNullOrEmpty(selected.Reference)?"—":selected.Reference;labels[3].Text=Money(selected.Price);labels[4].Text=ItemMarkup(selected.Price,selected.UnitCost).ToString("0.00",CultureInfo.InvariantCulture)+"%";labels[5].Text=selected.OnHand?.ToString("0.##",CultureInfo.InvariantCulture)??"—";labels[6].Text=Money(selected.CaseCost);SemanticProperties.SetDescription(labels[0],selected.Barcode);SemanticProperties.SetDescription(labels[1],selected.Description);SemanticProperties.SetDescription(labels[2],selected.Reference);SemanticProperties.SetDescription(pencil,"Edit "+selected.Description);};var visual=new VisualStateGroup{Name="CommonStates"};foreach(var(state,color)in new[]{("Normal",CatalogItemVisuals.Panel),("Selected",CatalogItemVisuals.AccentSoft)}){var visualState=new VisualState{Name=state};visualState.Setters.Add(new(){Property=VisualElement.BackgroundColorProperty,Value=color});visual.States.Add(visualState);}AppAppearance.Preserve(row);VisualStateManager.SetVisualStateGroups(row,new(){visual});AppAppearance.ThemeSelection(row);return row;}
    static string Money(decimal? amount)=>amount?.ToString("0.00",CultureInfo.InvariantCulture)??"—";
    /// <summary>
    /// Markup is (price−cost)/cost×100, rounded half up to four decimals, and 0 when cost is
    /// missing or not positive or price is not positive. Example: price 10, cost 3 gives 233.333…,
    /// then 2333333.33…+0.5 is floored to 2333333, and 233.3333 is displayed as 233.33%.
    /// </summary>
    static decimal ItemMarkup(decimal price,decimal? cost)=>cost is>0&&price>0?Math.Floor((price-cost.Value)/cost.Value*100m*10000m+.5m)/10000m:0m;
    /// <summary>
    /// Reselecting the current mode does nothing. Clearing the text already fires ClearResults, and
    /// the status set here replaces the status that call writes.
    /// </summary>
    void SelectMode(CatalogItemSearch selected){if(busy||closing||mode==selected)return;mode=selected;search.Text="";search.Placeholder=mode switch{CatalogItemSearch.Barcode=>"UPC, alternate barcode or item ID",CatalogItemSearch.DescriptionStartsWith=>"Description starts with",CatalogItemSearch.ReferenceStartsWith=>"Reference starts with",_=>"Description contains"};ClearResults();RefreshTabs();status.Text="Enter your search, then press Search.";if(!search.IsReadOnly)search.Focus();}
    void RefreshTabs(){for(int index=0;index<tabs.Length;index++)CatalogItemVisuals.Tab(tabs[index],index==(int)mode);Enable();}
    void ClearResults(){found=[];page=0;hasMore=false;RefreshPage();if(!busy)status.Text="Press Search to display matching items.";}
    /// <summary>
    /// Example: page 2 with 10 items gives first=20 and the text "21–30 · Page 3". The selection is
    /// cleared so a stale row is not highlighted.
    /// </summary>
    void RefreshPage(){int first=page*PageSize;items.SelectedItem=null;items.ItemsSource=found;empty.IsVisible=found.Count==0;range.Text=found.Count==0?$"0 items · Page {page+1}":$"{first+1}–{first+found.Count}   ·   Page {page+1}";Enable();}
    /// <summary>
    /// Previous stops at page 0. Next is allowed only when the last response reported more rows.
    /// </summary>
    void ChangePage(int delta){if(busy||closing)return;int target=page+delta;if(target<0||(delta>0&&!hasMore))return;Find(target);}
    /// <summary>
    /// Previous and Next also depend on the paging state, not only on busy.
    /// </summary>
    void Enable(){find.IsEnabled=create.IsEnabled=search.IsEnabled=items.IsEnabled=close.IsEnabled=!busy;foreach(var tab in tabs)tab.IsEnabled=!busy;keyboardButton.IsEnabled=!busy;previous.IsEnabled=!busy&&page>0;next.IsEnabled=!busy&&hasMore;}
    void Busy(bool value){busy=value;Enable();}
    /// <summary>
    /// The keyboard is created once on first show and reused afterwards. Hiding it only collapses
    /// the viewport.
    /// </summary>
    void ShowKeyboard(bool visible){if(visible&&(busy||closing||search.IsReadOnly))return;if(visible&&keyboard is null)keyboardViewport.Content=keyboard=new PosTextKeyboard(search,false);keyboardViewport.IsVisible=visible;ResizeKeyboard();keyboardButton.Text=visible?"Hide keyboard":"Keyboard";Enable();if(visible)search.Focus();}
    /// <summary>
    /// The target is 55% of the available height, kept between 170 and 250 and never more than what
    /// is available. Example: a stage height of 300 with spacing 8 gives 292, then 160.6, raised to
    /// 170. A stage height of 600 gives 325.6, capped to 250.
    /// </summary>
    void ResizeKeyboard(){if(!keyboardViewport.IsVisible||resultsStage.Height<=0)return;double available=Math.Max(0,resultsStage.Height-resultsStage.RowSpacing);double target=Math.Min(250,Math.Min(available,Math.Max(170,available*.55)));keyboardViewport.HeightRequest=target;keyboard?.FitToHeight(target);}
    /// <summary>
    /// The page field changes only after a successful read, so a failure or timeout keeps the
    /// previous page. Queued saves are reapplied so fetched rows show local changes that the server
    /// has not confirmed yet. A cancellation is reported as a timeout only when the page is not
    /// closing.
    /// </summary>
    async Task Find(int targetPage=0){if(busy||closing)return;ShowKeyboard(false);Busy(true);try{status.Text="Searching…";using var timeout=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);timeout.CancelAfter(TimeSpan.FromSeconds(15));string value=search.Text??"";var response=await readPage(value,mode,targetPage,timeout.Token);if(closing)return;found=response.Items;hasMore=response.HasMore;foreach(var queued in queuedSaves.Values)found=CatalogItemListRefresh.Apply(found,queued);page=targetPage;RefreshPage();status.Text=found.Count==0?"No items match this search.":"Use the pencil to edit an item, or Add to create one.";}catch(OperationCanceledException){if(!closing)status.Text="The search timed out. Try again.";}catch(Exception exception){if(!closing)status.Text=CatalogItemDiagnostics.Describe(exception,"Searching the Items list");}finally{if(!closing){Busy(false);if(!search.IsReadOnly)search.Focus();}}}
    /// <summary>
    /// An existing item is reread in full before editing, and a missing item becomes an error
    /// message. A completed new item triggers a refresh so it appears in server order. A queued
    /// save is tracked for confirmation. The page passed to Find in the last line is the current
    /// result page field, because the editor page is declared inside the try block. Busy is cleared
    /// before that call because Find returns early while busy.
    /// </summary>
    async Task Edit(CatalogItemSummary? selected){if(busy||closing)return;Busy(true);bool refresh=false;try{CatalogItem? item=null;if(selected is not null){using var timeout=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);timeout.CancelAfter(TimeSpan.FromSeconds(15));item=await readItem(selected.Id,timeout.Token) ?? throw new InvalidOperationException("This item is no longer available.");}var page=await editor(item,false);await ShowChildDialogAsync(page);var save=await page.Answer;if(closing)return;if(save is not null&&!save.Cancelled&&(save.Queued||save.Completed)){found=CatalogItemListRefresh.Apply(found,save);RefreshPage();if(save.Completed){Changed=true;refresh=selected is null;status.Text="Item saved · List updated.";}else{queuedSaves[save.Change.OperationId]=save;status.Text="Saved locally · List updated · Synchronization pending.";StartConfirmationChecks();}}if(page.RelatedChanged){Changed=true;refresh=true;}}catch(Exception exception){if(!closing)status.Text=CatalogItemDiagnostics.Describe(exception,"Opening the item editor");}finally{if(!closing){Busy(false);if(!search.IsReadOnly)search.Focus();}}if(refresh&&!closing)await Find(page);}
    /// <summary>
    /// Removing the handler before adding it keeps a single subscription when several saves start
    /// checks on the same reused timer.
    /// </summary>
    void StartConfirmationChecks(){if(readSaved is null||closing)return;confirmationTimer??=Dispatcher.CreateTimer();confirmationTimer.Interval=TimeSpan.FromSeconds(2);confirmationTimer.Tick-=ConfirmationTick;confirmationTimer.Tick+=ConfirmationTick;confirmationTimer.Start();}
    void ConfirmationTick(object? sender,EventArgs args) =>_=CheckConfirmations();
    /// <summary>
    /// Checks pause while a search or edit is busy. At most ten operations are checked per tick,
    /// and the keys are copied first because confirmed entries are removed during the loop. The
    /// timer stops only once no saves remain. The flag is reset in finally, so an early return on
    /// closing still releases it.
    /// </summary>
    async Task CheckConfirmations(){if(closing||busy||checkingConfirmation||readSaved is null)return;checkingConfirmation=true;try{int confirmed=0;foreach(var operation in queuedSaves.Keys.Take(PageSize).ToArray()){var saved=await readSaved(operation);if(closing)return;if(saved?.Completed==true){queuedSaves.Remove(operation);confirmed++;Changed=true;}}if(!busy&&confirmed>0)status.Text=queuedSaves.Count==0?"Synchronization confirmed · List updated.":"Saved locally · Synchronization pending.";if(queuedSaves.Count==0)confirmationTimer?.Stop();}
    catch{if(!closing&&!busy)status.Text="Saved locally · Confirmation unavailable. Check Synchronization.";}
    finally{checkingConfirmation=false;}}
    /// <summary>
    /// Rejects input while busy or closing, and codes outside 1 to 16 characters. Setting the text
    /// clears the old results before the barcode search starts.
    /// </summary>
    public bool ReceiveBarcode(string code){if(busy||closing||code.Length<1||code.Length>16)return false;SelectMode(CatalogItemSearch.Barcode);search.Text=code;_=Find();return true;}
    /// <summary>
    /// The first search runs with the current text, which is empty on open, in barcode mode.
    /// </summary>
    protected override void OnOpened(){search.Focus();_=Find();}
    /// <summary>
    /// Setting closing before the dismissal makes pending awaits in Find, Edit and
    /// CheckConfirmations return without updating the view.
    /// </summary>
    async Task Finish(){if(closing)return;closing=true;lifetime.Cancel();await DismissAsync();}
    /// <summary>
    /// The queued state is recorded before the dictionary is cleared. Closing is set and the token
    /// cancelled here as well, so pending work also stops when the page closes without going
    /// through Finish.
    /// </summary>
    protected override void OnClosed(){if(confirmationTimer is not null){confirmationTimer.Stop();confirmationTimer.Tick-=ConfirmationTick;confirmationTimer=null;}queuedAtClose=queuedSaves.Count!=0;queuedSaves.Clear();closing=true;lifetime.Cancel();items.ItemsSource=null;found=[];keyboardViewport.Content=null;keyboard=null;}
}
